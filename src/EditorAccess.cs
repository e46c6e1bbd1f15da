/*
 * Decides whether this PC may use the editor, either through an RSA-signed lifetime licence or a
 * 24-hour demo. The PC ID is a SHA-256 hash of the Windows MachineGuid and the firmware UUID.
 * Licensing checks a token against that ID and stores it encrypted for the current user. For the
 * demo, DemoLicensing takes a named mutex, and DemoEngine reads records from a machine-wide file
 * and a per-user registry value through DemoStore, merges them, advances elapsed time from wall
 * clock and boot uptime, and writes the result back to both. EditorAccess and EditorEntitlement
 * try the licence first, then CloudTrial when CloudTrialConfig.Enabled is set, otherwise the local
 * demo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace EasyEditor
{
    // PC identity. Hardware is required, never replaced with a
    // predictable fallback that a customer could copy to another computer.
    public static class Machine
    {
        // Protected app state can survive system drive replacement, so use a
        // dedicated stable field from this PC's existing firmware/WMI data.
        public static string TrialHardwareId()
        {
            // The zero UUID is a valid read but is not unique across VMs.
            // Fail instead of inventing a fallback.
            string raw = null;
            // Queries WMI with a 5-second timeout and keeps only the first row's UUID; the break
            // still disposes that row through the inner using.
            var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(5), ReturnImmediately = false };
            using (var s = new System.Management.ManagementObjectSearcher(@"root\CIMV2", "SELECT UUID FROM Win32_ComputerSystemProduct", options))
            using (var all = s.Get())
                foreach (System.Management.ManagementObject o in all) { using (o) { raw = Convert.ToString(o["UUID"]); break; } }
            Guid uuid;
            // An unparseable UUID and the all-'f' value are rejected along with the empty one.
            if (!Guid.TryParse(raw, out uuid) || uuid == Guid.Empty ||
                uuid.ToString("N") == new string('f', 32)) throw new InvalidOperationException("Hardware identity is unavailable. Check Windows WMI.");
            // The result is 64 uppercase hex characters (32 hash bytes with hyphens stripped), the
            // form Normalize accepts. Its prefix differs from the one in Id, so the two hashes
            // differ even for the same UUID.
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes("EASY-EDITOR-2|trial-hardware-v1|" + uuid.ToString("N")))).Replace("-", "");
        }
        /// <summary>
        /// Accepts a pasted ID in any case, with or without the EE2- prefix, hyphens or whitespace.
        /// For example, " ee2-abcd-…" is trimmed, uppercased, stripped of the prefix and
        /// separators, and must then be exactly 64 hex characters. Null becomes empty and so throws
        /// FormatException.
        /// </summary>
        public static string Normalize(string id)
        {
            string s = (id ?? "").Trim().ToUpperInvariant();
            if (s.StartsWith("EE2-")) s = s.Substring(4);
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[-\s]", "");
            if (!System.Text.RegularExpressions.Regex.IsMatch(s, "^[A-F0-9]{64}$")) throw new FormatException("Paste the complete PC ID shown in Easy AI Editor 2.0.");
            return s;
        }
        /// <summary>
        /// Splits the normalized 64 characters into 16 groups of four behind the prefix, e.g.
        /// "ABCD1234…" becomes "EE2-ABCD-1234-…". Normalize turns this form back into the plain ID.
        /// </summary>
        public static string Display(string id) { id = Normalize(id); return "EE2-" + string.Join("-", Enumerable.Range(0, 16).Select(i => id.Substring(i * 4, 4)).ToArray()); }
        /// <summary>
        /// Binds the ID to both the Windows installation and the firmware, and throws if either
        /// value is missing. The 64-bit registry view makes a 32-bit process read the same
        /// MachineGuid as a 64-bit one.
        /// </summary>
        public static string Id()
        {
            string machineGuid;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) machineGuid = key == null ? null : key.GetValue("MachineGuid") as string;
            if (string.IsNullOrWhiteSpace(machineGuid)) throw new InvalidOperationException("Windows PC identity could not be read.");
            string raw = null;
            var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(5), ReturnImmediately = false };
            using (var s = new System.Management.ManagementObjectSearcher(@"root\CIMV2", "SELECT UUID FROM Win32_ComputerSystemProduct", options))
            using (var all = s.Get())
                foreach (System.Management.ManagementObject o in all) { using (o) { raw = Convert.ToString(o["UUID"]); break; } }
            Guid uuid;
            if (!Guid.TryParse(raw, out uuid) || uuid == Guid.Empty || uuid.ToString("N") == new string('f', 32)) throw new InvalidOperationException("PC hardware identity could not be read. Check the Windows WMI service, then retry.");
            // MachineGuid is trimmed and uppercased before hashing, so case or spacing differences
            // in the registry value do not change the ID.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes("EASY-EDITOR-2|" + machineGuid.Trim().ToUpperInvariant() + "|" + uuid.ToString("N")))).Replace("-", "");
        }
    }
    // Customer name kept in the user's registry. It does not
    // bypass licence verification.
    public static class CustomerDetails
    {
        public const string RegistryPath = @"Software\EasyEditor2";
        public static string Normalize(string name)
        {
            name = (name ?? "").Trim();
            // These are the same limits Licensing.Verify applies to the customer name inside a
            // key.
            if (name.Length < 1 || name.Length > 120 || name.Any(char.IsControl)) throw new ArgumentException("Enter a customer name with 1–120 printable characters.");
            return name;
        }
        public static string Read()
        {
            // Returns an empty string when the key is missing, when the value is missing (the
            // default empty string fails Normalize, and the exception is caught), or when the
            // stored name is invalid.
            try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath)) return key == null ? "" : Normalize(Convert.ToString(key.GetValue("CustomerName", ""))); }
            catch { return ""; }
        }
        public static void Save(string name)
        {
            name = Normalize(name);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue("CustomerName", name, RegistryValueKind.String);
        }
    }

    // Signed customer key. The private key remains offline; this public
    // key can only verify and therefore cannot create valid licences.
    public sealed class LicenseInfo { public string Customer, MachineId, Serial, IssuedUtc; }
    public static class Licensing
    {
        /// <summary>
        /// A token has the form "EE2.&lt;payload&gt;.&lt;signature&gt;", both base64url. Whitespace
        /// is removed first, so line-wrapped keys still work. The method returns false rather than
        /// throwing. Only a bad signature or a different PC get their own error text; every other
        /// failure keeps the generic message.
        /// </summary>
        public static bool Verify(string token, string machine, out LicenseInfo info, out string error)
        {
            info = null; error = "Invalid activation key.";
            try
            {
                // The length cap runs before any regex or decoding work.
                if (token == null || token.Length > 12000) return false;
                string[] p = System.Text.RegularExpressions.Regex.Replace(token, @"\s", "").Split('.');
                if (p.Length != 3 || p[0] != "EE2") return false;
                byte[] payload, sig = Product.UnB64(p[2]);
                payload = Product.UnB64(p[1]);
                // The signature must be exactly 384 bytes, the size a 3072-bit RSA key produces.
                if (payload.Length > 4096 || sig.Length != 384) return false;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key from being saved into a machine key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString("<RSAKeyValue><Modulus>ydn4z3UkGuvuAycFAhNKAyeim43JAv5K0EJf36NTWpQTSuEwgjlk+7TghHG94cIwPnRhZZsB2Qywmip3X22QFvHQAWMbmimxTjwXcG9d6+KyjNxdx7xfTAbuxQQIBIDUNMmppj0KCB36Jv4GTXV0ZC33m2Jh/cAC5NuCpbfZgIuExPJxM1q2m6M0gamF09iAfxtRNlV7vEYDPE1A83BuiM5Xk7zgEy5lOAgLHJ2uc7D0JnpA0QYp0IM9FcZizQ0d8asWE16HkG3xjlfEGmMq2NJLUlm9PPTT03kQC0erzF42lRMk5qwzpHjjO10yjSih07QdIaN49otaCSLgOcvlhzJ5QPonX+pB71qZYtW9PCSUBZdR8R4wgltLkgF4TtAZNav3NaqzkSFtWGahM3rF2pyZSRW1QXQz1/iU3/gSO+8JFcW0pIKl7VcoPG/bqtWrfKP0jybsT87FaOffZz6KG6R1gSDh6Llxu90q//rRAPUmm+N9byn1lhmNJUsyil5d</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                    // The signature is checked over the raw payload bytes before any field is
                    // parsed, so unsigned content is never interpreted.
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig)) { error = "Activation key signature is invalid."; return false; }
                }
                // throwOnInvalid is true, so malformed UTF-8 throws, and the outer catch turns
                // that into false.
                var utf8 = new System.Text.UTF8Encoding(false, true);
                string[] b = utf8.GetString(payload).Split('\n');
                // The payload holds seven newline-separated fields: product id, "LIFETIME", bound
                // PC ID, base64url customer name, serial, issue time, and a trailing "1".
                if (b.Length != 7 || b[0] != Product.Id || b[1] != "LIFETIME" || b[6] != "1") return false;
                string boundMachine = Machine.Normalize(b[2]);
                // Both sides are normalized, so a key that carries the display form of the ID
                // still matches.
                if (boundMachine != Machine.Normalize(machine)) { error = "This activation key belongs to a different PC."; return false; }
                Guid serial; DateTime issued;
                // The serial must be 32 hex digits with no hyphens. The issue time must be
                // round-trip ("o") format that parses as UTC, which in practice means a trailing
                // "Z".
                if (!Guid.TryParseExact(b[4], "N", out serial) || !DateTime.TryParseExact(b[5], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out issued) || issued.Kind != DateTimeKind.Utc) return false;
                string customer = utf8.GetString(Product.UnB64(b[3]));
                if (customer.Length < 1 || customer.Length > 120 || customer.Any(char.IsControl)) return false;
                // Serial and IssuedUtc keep the exact strings from the payload.
                info = new LicenseInfo { Customer = customer, MachineId = boundMachine, Serial = b[4], IssuedUtc = b[5] };
                error = ""; return true;
            }
            catch { return false; }
        }
        public static string LicensePath { get { return Path.Combine(Product.DataDir, "activation.dat"); } }
        public static string Read()
        {
            // Decrypts with DPAPI for the current user. Any failure, such as a missing file,
            // another user's file or corrupt bytes, yields an empty string, which Verify rejects.
            try { return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(LicensePath), Product.Entropy, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }
        public static void Store(string token, string machine)
        {
            LicenseInfo info; string error;
            // The key is verified before writing, so a rejected key never replaces a stored one.
            if (!Verify(token, machine, out info, out error)) throw new InvalidOperationException(error);
            Product.AtomicWrite(LicensePath, ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(token.Trim()), Product.Entropy, DataProtectionScope.CurrentUser));
        }
    }

    /// <summary>
    /// Remaining is computed from consumed time, not from ExpiresUtc. Allowed is true only in
    /// Active mode.
    /// </summary>
    public sealed class DemoStatus
    {
        public DemoMode Mode;
        public DateTime StartedUtc, ExpiresUtc;
        public TimeSpan Remaining;
        public string Message;
        public bool Allowed { get { return Mode == DemoMode.Active; } }
    }
    /// <summary>
    /// All numbers are ticks. Start and Last are UTC wall-clock values, Elapsed is demo time
    /// consumed, and Uptime is the boot uptime at the last write. Copy is shallow, which is enough
    /// for these value fields.
    /// </summary>
    internal sealed class DemoRecord { internal string Pc; internal long Start; internal long Last, Elapsed, Uptime; internal bool Blocked; internal DemoRecord Copy() { return (DemoRecord)MemberwiseClone(); } }

    internal sealed class DemoClock : IDemoClock
    {
        [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
        /// <summary>
        /// GetTickCount64 counts milliseconds since boot, and multiplying by 10000 gives 100-ns
        /// ticks; checked makes an overflow throw instead of wrapping.
        /// </summary>
        public long UptimeTicks { get { return checked((long)GetTickCount64() * 10000L); } }
    }
    internal sealed class DemoStore : IDemoStore
    {
        /// <summary>
        /// This entropy differs from Product.Entropy, so a licence blob and a demo blob cannot be
        /// swapped.
        /// </summary>
        static readonly byte[] entropy = System.Text.Encoding.UTF8.GetBytes(Product.Id + "|demo-24h-v1");
        internal readonly string PathName; internal readonly string RegistryPath;
        internal DemoStore(string path, string registry) { PathName = path; RegistryPath = registry; }
        /// <summary>
        /// Serializes the record as "1|pc|start|last|elapsed|uptime|0 or 1". LocalMachine scope
        /// lets any user on this PC decrypt the shared file.
        /// </summary>
        internal static byte[] Encode(DemoRecord r)
        {
            string text = string.Join("|", new[] { "1", r.Pc,
                r.Start.ToString(CultureInfo.InvariantCulture), r.Last.ToString(CultureInfo.InvariantCulture),
                r.Elapsed.ToString(CultureInfo.InvariantCulture), r.Uptime.ToString(CultureInfo.InvariantCulture), r.Blocked?"1":"0" });
            return ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(text), entropy, DataProtectionScope.LocalMachine);
        }
        internal static DemoRecord Decode(byte[] bytes)
        {
            // Every size, field-count, version or flag mismatch throws. So do Normalize and
            // long.Parse failures, and DemoEngine turns all of these into Blocked.
            if (bytes == null || bytes.Length > 4096) throw new InvalidDataException();
            string text = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.LocalMachine));
            string[] p = text.Split('|'); if (p.Length != 7 || p[0] != "1" || (p[6] != "0" && p[6] != "1")) throw new InvalidDataException();
            return new DemoRecord { Pc = Machine.Normalize(p[1]), Start = long.Parse(p[2], CultureInfo.InvariantCulture), Last = long.Parse(p[3], CultureInfo.InvariantCulture), Elapsed = long.Parse(p[4], CultureInfo.InvariantCulture), Uptime = long.Parse(p[5], CultureInfo.InvariantCulture), Blocked = p[6] == "1" };
        }
        /// <summary>
        /// Returns zero, one or two records. A registry value that is not binary throws instead of
        /// being skipped.
        /// </summary>
        public DemoRecord[] Read()
        {
            var records = new List<DemoRecord>();
            if (File.Exists(PathName)) records.Add(Decode(File.ReadAllBytes(PathName)));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                if (key != null) { object raw = key.GetValue("Record"); if (raw != null) { byte[] bytes = raw as byte[]; if (bytes == null) throw new InvalidDataException(); records.Add(Decode(bytes)); } }
            return records.ToArray();
        }
        /// <summary>
        /// The same blob goes to the file first, then to the registry, so both copies agree after a
        /// successful write.
        /// </summary>
        public void Write(DemoRecord record)
        {
            byte[] blob = Encode(record);
            Product.AtomicWrite(PathName, blob);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue("Record", blob, RegistryValueKind.Binary);
        }
    }
    internal sealed class DemoEngine
    {
        internal static readonly long Duration = TimeSpan.FromHours(24).Ticks;
        readonly IDemoStore store;
        readonly IDemoClock clock;
        internal DemoEngine(IDemoStore s, IDemoClock c) { store = s; clock = c; }
        /// <summary>
        /// With start false, the demo is only read unless it already exists, in which case it may
        /// still be updated. With start true, a first record is created.
        /// </summary>
        internal DemoStatus Check(string machine, bool start)
        {
            try
            {
                machine = Machine.Normalize(machine);
                DateTime utcDate = clock.UtcNow.ToUniversalTime();
                long now = utcDate.Ticks;
                if (now <= 0) throw new InvalidDataException();
                long uptime = clock.UptimeTicks;
                if (uptime < 0) throw new InvalidDataException();
                DemoRecord[] records = store.Read();
                if (records.Length == 0)
                {
                    // With no history and no request to start, the status is Ready with the full
                    // 24 hours, and nothing is written.
                    if (!start) return new DemoStatus { Mode = DemoMode.Ready, Remaining = TimeSpan.FromHours(24), Message = "Start your free 24-hour demo. No key required." };
                    // Persist before first edit, otherwise deleting the state file creates a fresh demo.
                    DemoRecord stored = new DemoRecord { Pc = machine, Start = now, Last = now, Elapsed = 0, Uptime = uptime };
                    store.Write(stored);
                    return Status(stored, now);
                }
                // Every copy must name this PC and hold consistent values. The upper bounds keep
                // Start + Duration and the DateTime constructors in Status from overflowing. Any
                // mismatch blocks the demo.
                foreach (DemoRecord r in records)
                    if (r.Pc != machine || r.Start <= 0 || r.Last < r.Start || r.Elapsed < 0 || r.Elapsed > Duration || r.Uptime < 0 ||
                        r.Start > DateTime.MaxValue.Ticks - Duration || r.Last > DateTime.MaxValue.Ticks)
                        throw new InvalidDataException();
                // Merges the copies pessimistically: the latest Last (ties go to the larger
                // Elapsed), the earliest Start, the largest Elapsed, and Blocked if either copy is
                // blocked. Deleting one copy therefore cannot reset usage.
                DemoRecord selected = records.OrderByDescending(x => x.Last).ThenByDescending(x => x.Elapsed).First().Copy();
                selected.Start = records.Min(x => x.Start);
                selected.Elapsed = records.Max(x => x.Elapsed);
                selected.Blocked = records.Any(x => x.Blocked);
                // Credit elapsed boot/editing time even when the exact reset
                // phase is unknown. This is conservative: lost time is never
                // returned to the free allowance.
                long elapsed = selected.Elapsed;
                // The uptime gain is added only while uptime has not fallen, i.e. within the same
                // boot. Example: Elapsed 2h, stored uptime 10h, current uptime 13h gives 5h. After
                // a reboot nothing is added here.
                if (uptime >= selected.Uptime) elapsed = Math.Min(Duration, elapsed + Math.Min(Duration, uptime - selected.Uptime));
                // Elapsed is never below wall-clock time since Start, capped at 24h. Example:
                // Start 20h ago with Elapsed 5h gives 20h.
                elapsed = Math.Max(elapsed, Math.Min(Duration, Math.Max(0, now - selected.Start)));
                selected.Elapsed = elapsed;
                if (now < selected.Last - TimeSpan.FromMinutes(2).Ticks) selected.Blocked = true;
                // Writes when starting, when only one copy exists (so the missing one is
                // restored), when blocked or expired, or at least 30 seconds after the last write.
                // Other checks skip disk and registry writes.
                bool edit = start || records.Length < 2 || selected.Blocked || selected.Elapsed >= Duration || now - selected.Last >= TimeSpan.FromSeconds(30).Ticks;
                // Last never moves backwards, even inside the two-minute tolerance.
                if (edit) { selected.Last = Math.Max(now, selected.Last); selected.Uptime = uptime; store.Write(selected); }
                return Status(selected, now);
            }
            catch { return new DemoStatus { Mode = DemoMode.Blocked, Message = "Demo history could not be verified. Activate a lifetime licence or contact your seller." }; }
        }
        static DemoStatus Status(DemoRecord r, long now)
        {
            var s = new DemoStatus { StartedUtc = new DateTime(r.Start, DateTimeKind.Utc), ExpiresUtc = new DateTime(r.Start + Duration, DateTimeKind.Utc), Remaining = TimeSpan.FromTicks(Math.Max(0, Duration - r.Elapsed)) };
            // Blocked takes precedence over Expired, and Expired over Active.
            s.Mode = r.Blocked ? DemoMode.Blocked : r.Elapsed >= Duration ? DemoMode.Expired : DemoMode.Active;
            s.Message = s.Mode == DemoMode.Active ? "Free demo is running. Original files stay yours." : s.Mode == DemoMode.Expired ? "Your 24-hour free demo has ended. Activate a lifetime licence to continue." : "The PC clock moved backwards. Demo access is locked; use a lifetime licence or contact your seller.";
            return s;
        }
    }
    public static class DemoLicensing
    {
        internal static string HistoryPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EasyEditor2", "demo24.dat"); } }
        internal static string HistoryRegistry { get { return @"Software\EasyEditor2\Demo24"; } }
        public static DemoStatus Check(string pc, bool start = false)
        {
            try
            {
                // The mutex name uses the first 24 characters of the normalized ID; the Local\
                // prefix scopes it to the current session.
                using (var mutex = new Mutex(false, @"Local\EasyEditor2_Demo24_" + Machine.Normalize(pc).Substring(0, 24)))
                {
                    bool owned = false;
                    // Waits up to 5 seconds. An abandoned mutex counts as acquired. A timeout
                    // throws, which the outer catch reports as Blocked.
                    try { try { owned = mutex.WaitOne(5000); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException(); return new DemoEngine(new DemoStore(HistoryPath, HistoryRegistry), new DemoClock()).Check(pc, start); }
                    finally { if (owned) mutex.ReleaseMutex(); }
                }
            }
            catch { return new DemoStatus { Mode = DemoMode.Blocked, Message = "Demo history is busy or unavailable. Retry, or activate your lifetime licence." }; }
        }
    }
    internal sealed class EditorAccessStatus
    {
        /// <summary>
        /// Access is granted by a verified lifetime licence or an Active demo; the message prefers
        /// the licence.
        /// </summary>
        internal LicenseInfo Lifetime; internal DemoStatus Demo; internal bool Allowed { get { return Lifetime != null || (Demo != null && Demo.Allowed); } }
        internal string Message { get { return Lifetime == null ? (Demo == null ? "Activate this PC or start a free demo." : Demo.Message) : "Lifetime licence active."; } }
    }
    internal sealed class EditorAccess : IEditorAccess, IOnlineEditorAccess
    {
        public EditorAccessStatus Read(string pc)
        {
            LicenseInfo info; string error;
            if (!string.IsNullOrEmpty(pc) && Licensing.Verify(Licensing.Read(), pc, out info, out error)) return new EditorAccessStatus { Lifetime = info };
            // An empty PC ID yields a Blocked status without touching demo storage.
            return new EditorAccessStatus { Demo = string.IsNullOrEmpty(pc) ? new DemoStatus{Mode=DemoMode.Blocked,Message="PC identity could not be read. Check Windows WMI and retry."} : (CloudTrialConfig.Enabled ? CloudTrial.Read(pc) : DemoLicensing.Check(pc, false)) };
        }
        public EditorAccessStatus Start(string pc)
        {
            EditorAccessStatus current = Read(pc);
            // A licensed PC returns before any demo is started.
            if (current.Lifetime != null) return current;
            return new EditorAccessStatus { Demo = CloudTrialConfig.Enabled ? CloudTrial.Start(pc) : DemoLicensing.Check(pc, true) };
        }
    }
    public static class EditorEntitlement
    {
        public static void Require(string pc)
        {
            LicenseInfo info; string error;
            // A stored licence that verifies for this PC ends the check before any demo logic
            // runs.
            if (Licensing.Verify(Licensing.Read(), pc, out info, out error)) return;
            // With the cloud trial enabled, the decision is left entirely to
            // CloudTrial.RequireWorker.
            if (CloudTrialConfig.Enabled) { CloudTrial.RequireWorker(pc); return; }
            // Read checks the demo with start false, so this never creates a first demo record;
            // denial throws with the status message.
            EditorAccessStatus status = new EditorAccess().Read(pc);
            if (!status.Allowed) throw new InvalidOperationException(status.Message);
        }
    }
}
