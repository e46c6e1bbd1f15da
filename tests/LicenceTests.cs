/*
 * Tests licence and demo checks: customer name storage, rejection of activation keys that fail to
 * parse or verify, verification of signed online demo leases and how they describe elapsed time,
 * and the local demo engine. Lease tests sign JSON with a freshly generated RSA key and pass its
 * public XML, so only the field checks decide the outcome. The local demo tests drive DemoEngine
 * through a fake Store and Clock, which control write failures, wall-clock time and uptime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace EasyEditor.Tests {
    public class LicenceTests {
        /// <summary>
        /// The two ids differ, so passing one in place of the other is detectable, as at 502.
        /// </summary>
        const string Pc = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";
        const string Device = "FEDCBA9876543210FEDCBA9876543210FEDCBA9876543210FEDCBA9876543210";

        [Fact]
        public void CustomerNameIsSavedAndReadBackWithinTheRules() {
            // The current name is read first and restored in finally, so the test leaves the
            // stored name as it found it.
            string saved = CustomerDetails.Read();
            try {
                // Surrounding spaces are trimmed before saving.
                CustomerDetails.Save("  Rivera Films  ");
                Assert.Equal("Rivera Films", CustomerDetails.Read());
                // A blank name, one over 120 characters and one with a line break are each
                // refused, and the previous name stays stored.
                foreach (string bad in new[] { "   ", new string('x', 121), "Line\nbreak" }) {
                    Assert.Throws<ArgumentException>(() => CustomerDetails.Save(bad));
                    Assert.Equal("Rivera Films", CustomerDetails.Read());
                }
            } finally {
                Support.RestoreCustomerName(saved);
            }
        }

        [Fact]
        public void ActivationKeysThatDoNotVerifyAreRefusedAndNothingIsStored() {
            LicenseInfo info; string error;
            // The payload is seven newline-joined fields, encoded with the product's base64
            // variant.
            string payload = Product.B64(Encoding.UTF8.GetBytes(string.Join("\n", new[] { Product.Id, "LIFETIME", Pc, Product.B64(Encoding.UTF8.GetBytes("Name")), Guid.NewGuid().ToString("N"), DateTime.UtcNow.ToString("o"), "1" })));
            // The signature has a plausible length but was never produced by signing, so only
            // signature verification can reject this key.
            string forged = "EE2." + payload + "." + Product.B64(new byte[384]);
            // Each token fails before the signature check: wrong prefix, too short a signature, an
            // illegal character, and an overlong token. All give the same message and a null info.
            foreach (string token in new[] { "garbage", "EE3." + payload + "." + Product.B64(new byte[384]), "EE2." + payload + ".c2ln", "EE2.a+b.c", new string('A', 12001) }) {
                Assert.False(Licensing.Verify(token, Pc, out info, out error));
                Assert.Equal("Invalid activation key.", error);
                Assert.Null(info);
            }
            Assert.False(Licensing.Verify(forged, Pc, out info, out error));
            Assert.Equal("Activation key signature is invalid.", error);
            // Store rejects the same key with the same message and writes nothing, so the licence
            // file stays absent and Read returns "".
            Assert.Equal("Activation key signature is invalid.", Assert.Throws<InvalidOperationException>(() => Licensing.Store(forged, Pc)).Message);
            Assert.False(File.Exists(Licensing.LicensePath));
            Assert.Equal("", Licensing.Read());
        }

        /// <summary>
        /// The change is applied before signing, so the altered lease still carries a valid
        /// signature and only Verify's field checks can reject it.
        /// </summary>
        static string Lease(RSA key, Dictionary<string, object> fields, Action<Dictionary<string, object>> change = null) {
            var data = new Dictionary<string, object>(fields);
            if (change != null) change(data);
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));
            byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
        }

        /// <summary>
        /// Expiry is the start plus 86400 seconds (one day), or 0 when no start is given.
        /// </summary>
        static Dictionary<string, object> Fields(string status, long server, long started, long leaseUntil) {
            return new Dictionary<string, object> { { "v", 1 }, { "product", "EASY-EDITOR-2" }, { "pc_id", Pc }, { "device_id", Device }, { "nonce", "n1" },
                { "status", status }, { "server_utc", server }, { "started_utc", started }, { "expires_utc", started == 0 ? 0 : started + 86400 }, { "lease_until_utc", leaseUntil } };
        }

        [Fact]
        public void OnlineDemoLeasesAreVerifiedAndDescribedOverElapsedTime() {
            using (var key = new RSACryptoServiceProvider(2048)) {
                string xml = key.ToXmlString(false);
                // Server time is fixed, and the demo started one hour before it.
                long server = 1800000000, started = server - 3600;
                // The PC id is passed prefixed and in lower case and still matches, so Verify
                // compares normalized ids.
                var active = CloudLease.Verify(Lease(key, Fields("active", server, started, server + 300)), xml, "ee2-" + Pc.ToLowerInvariant(), Device, "n1");
                var now = active.Describe(0);
                Assert.Equal(DemoMode.Active, now.Mode);
                // At zero elapsed time, 86400 - 3600 seconds leave 23 hours.
                Assert.Equal(TimeSpan.FromHours(23), now.Remaining);
                Assert.Equal(CloudLease.Epoch.AddSeconds(started + 86400), now.ExpiresUtc);
                // Describe takes elapsed ticks, so 100 seconds take 100 seconds off the remaining
                // time.
                Assert.Equal(TimeSpan.FromHours(23) - TimeSpan.FromSeconds(100), active.Describe(100 * TimeSpan.TicksPerSecond).Remaining);
                // Past the lease window the demo needs the server again; past the expiry it has ended.
                Assert.Equal(DemoMode.Ready, active.Describe(300 * TimeSpan.TicksPerSecond).Mode);
                Assert.Equal(DemoMode.Expired, active.Describe(23 * TimeSpan.TicksPerHour).Mode);
                // A negative elapsed time is treated as Blocked.
                Assert.Equal(DemoMode.Blocked, active.Describe(-1).Mode);

                Assert.Equal(DemoMode.Expired, CloudLease.Verify(Lease(key, Fields("expired", server, server - 86400, server)), xml, Pc, Device, "n1").Describe(0).Mode);
                Assert.Equal(DemoMode.Blocked, CloudLease.Verify(Lease(key, Fields("blocked", server, started, server)), xml, Pc, Device, "n1").Describe(0).Mode);
                // An unavailable status is reported as Blocked, with the seller-disabled message.
                var unavailable = CloudLease.Verify(Lease(key, Fields("unavailable", server, 0, server)), xml, Pc, Device, "n1").Describe(0);
                Assert.Equal(DemoMode.Blocked, unavailable.Mode);
                Assert.Equal("Free demos are currently disabled by the seller.", unavailable.Message);
                Assert.Equal(DemoMode.Ready, CloudLease.Verify(Lease(key, Fields("not_started", server, 0, server)), xml, Pc, Device, "n1").Describe(0).Mode);
            }
        }

        [Fact]
        public void OnlineDemoLeasesForAnotherRequestOrOutsideTheirWindowAreRefused() {
            using (var key = new RSACryptoServiceProvider(2048))
            using (var other = new RSACryptoServiceProvider(2048)) {
                string xml = key.ToXmlString(false);
                long server = 1800000000;
                // The lease runs 300 seconds past server time; 504 and 505 move it just outside
                // that window.
                var fields = Fields("active", server, server - 60, server + 300);
                // A different nonce is refused, and so is swapping the PC and device ids at 502.
                Assert.Equal("Trial server response belongs to another request or PC.", Assert.Throws<InvalidOperationException>(() => CloudLease.Verify(Lease(key, fields), xml, Pc, Device, "n2")).Message);
                Assert.Equal("Trial server response belongs to another request or PC.", Assert.Throws<InvalidOperationException>(() => CloudLease.Verify(Lease(key, fields), xml, Device, Device, "n1")).Message);
                // A lease signed with a key other than the one whose XML is passed is refused.
                Assert.Equal("Trial server signature was not accepted.", Assert.Throws<InvalidOperationException>(() => CloudLease.Verify(Lease(other, fields), xml, Pc, Device, "n1")).Message);
                Assert.Throws<FormatException>(() => CloudLease.Verify(Lease(key, fields, d => d["lease_until_utc"] = server + 301), xml, Pc, Device, "n1"));
                Assert.Throws<FormatException>(() => CloudLease.Verify(Lease(key, fields, d => d["lease_until_utc"] = server - 1), xml, Pc, Device, "n1"));
                // With a start of server - 60, the expected expiry is server + 86340, so server +
                // 86400 is rejected.
                Assert.Throws<FormatException>(() => CloudLease.Verify(Lease(key, fields, d => d["expires_utc"] = server + 86400), xml, Pc, Device, "n1"));
                // A number sent as a string is rejected, and so is an unknown status at 508.
                Assert.Throws<FormatException>(() => CloudLease.Verify(Lease(key, fields, d => d["server_utc"] = "1800000000"), xml, Pc, Device, "n1"));
                Assert.Throws<FormatException>(() => CloudLease.Verify(Lease(key, Fields("paused", server, 0, server)), xml, Pc, Device, "n1"));
            }
        }

        [Fact]
        public void WithoutAPcIdentityTheDemoIsBlocked() {
            // An empty PC id denies access and blocks the demo.
            var status = new EditorAccess().Read("");
            Assert.False(status.Allowed);
            Assert.Equal(DemoMode.Blocked, status.Demo.Mode);
            Assert.Equal("PC identity could not be read. Check Windows WMI and retry.", status.Message);
        }

        /// <summary>
        /// Only the latest record is kept, and it is stored as a copy. Broken makes writes throw,
        /// simulating a failed store.
        /// </summary>
        sealed class Store : IDemoStore {
            public readonly List<DemoRecord> Records = new List<DemoRecord>();
            public bool Broken;
            public DemoRecord[] Read() { return Records.ToArray(); }
            public void Write(DemoRecord record) { if (Broken) throw new IOException(); Records.Clear(); Records.Add(record.Copy()); }
        }
        /// <summary>
        /// Both clocks are settable, so a test can move wall time and uptime independently.
        /// </summary>
        sealed class Clock : IDemoClock {
            public DateTime UtcNow { get; set; }
            public long UptimeTicks { get; set; }
        }

        [Fact]
        public void LocalDemoStoresItsStartAndCountsTheLongerOfUptimeAndWallClock() {
            var store = new Store();
            var clock = new Clock { UtcNow = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), UptimeTicks = TimeSpan.TicksPerHour };
            var demo = new DemoEngine(store, clock);
            // Checking without starting reports Ready and stores nothing.
            Assert.Equal(DemoMode.Ready, demo.Check(Pc, false).Mode);
            Assert.Empty(store.Records);
            store.Broken = true;
            // Starting while the store cannot be written reports Blocked; once writes succeed, the
            // start time is stored as the current ticks.
            Assert.Equal(DemoMode.Blocked, demo.Check(Pc, true).Mode);
            store.Broken = false;
            Assert.Equal(DemoMode.Active, demo.Check(Pc, true).Mode);
            Assert.Equal(clock.UtcNow.Ticks, store.Records[0].Start);
            // Two hours of uptime in one minute of wall clock: the uptime is credited.
            clock.UptimeTicks += 2 * TimeSpan.TicksPerHour; clock.UtcNow = clock.UtcNow.AddMinutes(1);
            Assert.Equal(TimeSpan.FromHours(22), demo.Check(Pc, false).Remaining);
            // After a reboot the uptime restarts; five hours of wall clock since the start are the floor.
            clock.UptimeTicks = 0; clock.UtcNow = clock.UtcNow.AddHours(5);
            Assert.Equal(TimeSpan.FromHours(19) - TimeSpan.FromMinutes(1), demo.Check(Pc, false).Remaining);
            clock.UtcNow = clock.UtcNow.AddHours(20);
            // More than 25 hours of wall clock since the start exceed the day, so the demo has
            // expired.
            Assert.Equal(DemoMode.Expired, demo.Check(Pc, false).Mode);
        }

        [Fact]
        public void LocalDemoBlocksAClockSetBackAndAnotherPcsRecord() {
            var store = new Store();
            var clock = new Clock { UtcNow = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc) };
            var demo = new DemoEngine(store, clock);
            // This starts the demo at the current clock time.
            demo.Check(Pc, true);
            clock.UtcNow = clock.UtcNow.AddMinutes(-1);
            // A clock set back one minute is still tolerated, but three minutes back at 562 block
            // the demo.
            Assert.Equal(DemoMode.Active, demo.Check(Pc, false).Mode);
            clock.UtcNow = clock.UtcNow.AddMinutes(-2);
            Assert.Equal(DemoMode.Blocked, demo.Check(Pc, false).Mode);
            clock.UtcNow = clock.UtcNow.AddHours(1);
            // The demo remains Blocked after the clock moves forward past the start again.
            Assert.Equal(DemoMode.Blocked, demo.Check(Pc, false).Mode);
            // The stored record belongs to Pc, so checking with another id is blocked with this
            // message.
            var other = demo.Check(Device, false);
            Assert.Equal(DemoMode.Blocked, other.Mode);
            Assert.Equal("Demo history could not be verified. Activate a lifetime licence or contact your seller.", other.Message);
        }
    }
}
