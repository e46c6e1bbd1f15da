/*
 * Runs an online, server-timed 24-hour demo and checks it locally. Read reports status from the
 * in-memory signed lease and, once a cached session exists, queues a background check at most
 * every 60 seconds. Start makes the same request on the calling thread. Fetch posts the device and
 * PC identifiers with a fresh nonce over HTTPS, has CloudLease.Verify check the RSA-signed reply,
 * and stores that reply with the uptime at send time in a ProtectedData cache file. RequireWorker
 * re-reads that cache from another process, confirms the recorded owner process, re-verifies the
 * reply and rejects a session that is not allowed. All shared fields are guarded by sync, and
 * network allows one request at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EasyEditor
{
  internal static class CloudTrial
  {
    /// <summary>
    /// Guards lease, receivedUp, nextCheck, loaded, hasHistory, busy and lastError, which
    /// background Fetch calls write while Read reads them.
    /// </summary>
    private static readonly object sync = new object();
    /// <summary>
    /// A single permit, so a user-started Start waits for a queued background check instead of
    /// running beside it.
    /// </summary>
    private static readonly SemaphoreSlim network = new SemaphoreSlim(1, 1);
    private static readonly IDemoClock clock = new DemoClock();
    private static CloudLease lease;
    /// <summary>
    /// Uptime ticks saved with the lease; Read passes clock.UptimeTicks minus this value to
    /// Describe, so the wall clock plays no part in elapsed time.
    /// </summary>
    private static long receivedUp;
    private static DateTime nextCheck = DateTime.MinValue;
    /// <summary>
    /// loaded makes the cache-file check run once, hasHistory keeps Read from contacting the server
    /// before any session exists, and busy stops a second check being queued while one is pending.
    /// </summary>
    private static bool loaded, hasHistory, busy;
    /// <summary>
    /// Non-empty after a failed Fetch and cleared by a successful one; Read uses it to pick the
    /// reconnect message.
    /// </summary>
    private static string lastError = "";
    private static readonly Lazy<string> device = new Lazy<string>(Machine.TrialHardwareId);
    /// <summary>
    /// Both Protect in Fetch and Unprotect in RequireWorker must pass these same bytes, or the
    /// cache cannot be read back.
    /// </summary>
    private static readonly byte[] entropy = Encoding.UTF8.GetBytes("EASY-EDITOR-2|online-demo-v1");
    private static string CachePath
    {
      get { return Path.Combine(Product.DataDir, "online-demo-session.dat"); }
    }

    /// <summary>
    /// Never waits on the network: it answers from memory and at most queues a background check.
    /// </summary>
    internal static DemoStatus Read(string pc)
    {
      // Without a key no reply can be verified, so every call reports Blocked.
      if (String.IsNullOrEmpty(CloudTrialConfig.PublicKeyXml))
      {
        return new DemoStatus
        {
          Mode = DemoMode.Blocked,
          Message = "The trial server is not configured in this build. Contact the seller.",
        };
      }
      lock (sync)
      {
        if (!loaded)
        {
          hasHistory = File.Exists(CachePath);
          loaded = true;
        }
        if (hasHistory && !busy && DateTime.UtcNow >= nextCheck)
        {
          busy = true;
          // nextCheck is moved forward before queuing, so calls within the next 60 seconds do not
          // queue again even after busy is cleared.
          nextCheck = DateTime.UtcNow.AddSeconds(60);
          ThreadPool.QueueUserWorkItem(_ => Fetch(pc, false));
        }
        if (lease != null)
        {
          DemoStatus current = lease.Describe(clock.UptimeTicks - receivedUp);
          // Allowed, expired and blocked results are returned as they are; any other result, such
          // as Ready once LeaseUntil has passed, falls through to the generic Ready status.
          if (current.Allowed || current.Mode == DemoMode.Expired || current.Mode == DemoMode.Blocked)
          {
            return current;
          }
        }
        // The message goes to a recorded error first, then to a request in progress, then to the
        // first-run offer.
        return new DemoStatus
        {
          Mode = DemoMode.Ready,
          Message = lastError.Length > 0
            ? "Internet verification is needed. Reconnect and click Start demo; saved server expiry will not reset."
            : (busy
              ? "Connecting to your seller's trial server..."
              : "Start a free 24-hour demo. Internet checking sends PC/device identifiers to trial-server.example; no source footage is uploaded."),
        };
      }
    }

    /// <summary>
    /// Failures are not thrown; Fetch records them in lastError, and the status returned by Read
    /// shows them in its message.
    /// </summary>
    internal static DemoStatus Start(string pc)
    {
      Fetch(pc, true);
      return Read(pc);
    }

    /// <summary>
    /// The start flag picks the "start" or "check" endpoint. Every exception, including a rejected
    /// signature or an identifier mismatch, is caught and stored in lastError, with the next check
    /// pushed 60 seconds out. The existing lease stays in place.
    /// </summary>
    private static void Fetch(string pc, bool start)
    {
      network.Wait();
      try
      {
        // A new nonce is made for each request, and Verify requires the signed payload to echo it,
        // so a signed reply to an earlier request is not accepted.
        string nonce = Guid.NewGuid().ToString("N");
        string deviceId = device.Value;
        Uri uri = new Uri(CloudTrialConfig.ApiUrl + (start ? "start" : "check"));
        if (uri.Scheme != "https") throw new InvalidOperationException("HTTPS is required.");
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(new
        {
          device = deviceId,
          pc = Machine.Normalize(pc),
          nonce = nonce,
        }));
        // Adds TLS 1.2 to the enabled protocols without removing any that are already set.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        request.Method = "POST";
        request.ContentType = "application/json";
        request.UserAgent = "EasyAIEditor/2.0";
        request.Timeout = 8000; request.ReadWriteTimeout = 8000;
        // With redirects off, a redirect reply comes back as a non-200 status and throws on the
        // status check below.
        request.AllowAutoRedirect = false;
        request.ContentLength = body.Length;
        // Taken before the reply arrives and later saved as receivedUp, so the round trip already
        // counts as elapsed lease time.
        long sent = clock.UptimeTicks;
        using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        string json;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        {
          if (response.StatusCode != HttpStatusCode.OK) throw new IOException();
          using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
          {
            StringBuilder output = new StringBuilder();
            char[] chunk = new char[2048];
            int read;
            while ((read = reader.Read(chunk, 0, chunk.Length)) > 0)
            {
              output.Append(chunk, 0, read);
              // Matches Verify's 20000-character limit. The check runs after each 2048-character
              // chunk, so at most one chunk beyond the limit is buffered.
              if (output.Length > 20000) throw new InvalidDataException();
            }
            json = output.ToString();
          }
        }
        // Verification comes before any caching or lease change, so a rejected reply leaves the
        // previous state untouched.
        CloudLease verified = CloudLease.Verify(
          json,
          CloudTrialConfig.PublicKeyXml,
          pc,
          deviceId,
          nonce);
        long nowUp = sent;
        string cacheText;
        // The process id and start time let RequireWorker tell that the cache belongs to a running
        // instance; a later process that reuses the id has a different start time.
        using (Process current = Process.GetCurrentProcess())
        {
          cacheText = serializer.Serialize(new
          {
            response = json,
            pc_id = pc,
            device = deviceId,
            nonce = nonce,
            uptime = nowUp,
            owner_pid = current.Id,
            owner_start = current.StartTime.ToUniversalTime().Ticks,
          });
        }
        // The file is written before memory is updated; if the write throws, the catch records the
        // error and the old lease is kept.
        Product.AtomicWrite(CachePath, ProtectedData.Protect(
          Encoding.UTF8.GetBytes(cacheText),
          entropy,
          DataProtectionScope.CurrentUser));
        lock (sync)
        {
          lease = verified; receivedUp = nowUp; hasHistory = true;
          loaded = true; lastError = "";
          nextCheck = DateTime.UtcNow.AddSeconds(60);
        }
      }
      catch (Exception ex)
      {
        lock (sync)
        {
          lastError = ex.Message;
          nextCheck = DateTime.UtcNow.AddSeconds(60);
        }
      }
      finally
      {
        // Cleared in finally for every outcome so Read can queue the next check; the release lets
        // a waiting Start proceed.
        lock (sync) busy=false;
        network.Release();
      }
    }

    /// <summary>
    /// Throws unless the cached session still verifies. Every failure is replaced by one generic
    /// error, including a missing or oversized file, an Unprotect failure, a missing key, an exited
    /// owner process or an elapsed lease.
    /// </summary>
    internal static void RequireWorker(string pc)
    {
      try
      {
        JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 30000, RecursionLimit = 12 };
        byte[] cache = File.ReadAllBytes(CachePath);
        if (cache.Length > 40000) throw new InvalidDataException();
        var data = js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(
          ProtectedData.Unprotect(cache, entropy, DataProtectionScope.CurrentUser)));
        // GetProcessById throws when no process has that id, and the catch turns this into the
        // generic error.
        using (Process owner = Process.GetProcessById(Convert.ToInt32(data["owner_pid"])))
        {
          string expected = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "Easy AI Editor 2.0.exe"));
          // The owner must have the recorded start time and run the main executable from this
          // application's base directory, compared case-insensitively.
          if (owner.StartTime.ToUniversalTime().Ticks != Convert.ToInt64(data["owner_start"]) ||
              !String.Equals(Path.GetFullPath(owner.MainModule.FileName), expected,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException();
        }
        CloudLease verified = CloudLease.Verify(Convert.ToString(data["response"]),
          CloudTrialConfig.PublicKeyXml, pc, Convert.ToString(data["device"]),
          Convert.ToString(data["nonce"]));
        // Elapsed time is measured against the uptime stored in the cache; if the clock now reads
        // lower than that value, Describe returns Blocked.
        DemoStatus status = verified.Describe(clock.UptimeTicks - Convert.ToInt64(data["uptime"]));
        if (!status.Allowed) throw new InvalidOperationException(status.Message);
      }
      catch
      {
        throw new InvalidOperationException("Trial verification is required. Open Easy AI Editor, connect to the internet and check your demo or lifetime activation.");
      }
    }
  }

  /// <summary>
  /// Holds the fields of one signed server payload; all times are Unix seconds.
  /// </summary>
  internal sealed class CloudLease
  {
    internal static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    internal string Status, Pc, Device, Nonce;
    internal long Server, Started, Expires, LeaseUntil;

    /// <summary>
    /// Accepts only whole JSON numbers. Strings and booleans are rejected even when convertible.
    /// For 5.5, ToInt64 gives 6 while the decimal is 5.5, so it throws; for 5.0 both sides equal 5,
    /// so it is accepted.
    /// </summary>
    private static long Number(Dictionary<string, object> data, string key)
    {
      object raw;
      if (!data.TryGetValue(key, out raw) || raw is string || raw is bool) throw new FormatException();
      long value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
      if (Convert.ToDecimal(raw, CultureInfo.InvariantCulture) != value) throw new FormatException();
      return value;
    }
    private static string Text(Dictionary<string, object> data, string key)
    {
      object raw;
      if (!data.TryGetValue(key, out raw) || !(raw is string)) throw new FormatException();
      return (string)raw;
    }
    /// <summary>
    /// Order matters: size limits, then the envelope, then the RSA check on the raw payload bytes,
    /// and only then parsing and binding the payload to this request. Each failure throws and no
    /// lease is returned.
    /// </summary>
    internal static CloudLease Verify(string json, string publicXml,
      string pc, string device, string nonce)
    {
      if (String.IsNullOrWhiteSpace(publicXml) || json == null || json.Length > 20000)
        throw new InvalidOperationException("Trial server response is invalid.");
      JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 20000, RecursionLimit = 10 };
      var envelope = js.Deserialize<Dictionary<string, object>>(json);
      byte[] payload = Convert.FromBase64String(Text(envelope, "payload"));
      byte[] signature = Convert.FromBase64String(Text(envelope, "signature"));
      // 256 bytes is the signature length of the 2048-bit key that is required below.
      if (payload.Length > 10000 || signature.Length != 256) throw new FormatException();
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
      {
        // Keeps the imported public key from being persisted in a key container.
        rsa.PersistKeyInCsp = false;
        rsa.FromXmlString(publicXml);
        // VerifyData on this provider checks a PKCS#1 v1.5 signature over the SHA-256 hash of the
        // payload.
        if (rsa.KeySize != 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
          throw new InvalidOperationException("Trial server signature was not accepted.");
      }
      // The UTF-8 decoder is created with throwOnInvalid set, so malformed bytes throw instead of
      // being replaced.
      var data = js.Deserialize<Dictionary<string, object>>(
        new UTF8Encoding(false, true).GetString(payload));
      // Binds the payload to this product, this PC, this device and this request's nonce;
      // identifiers are compared in their normalized form.
      if (Number(data, "v") != 1 || Text(data, "product") != "EASY-EDITOR-2" ||
          Text(data, "pc_id") != Machine.Normalize(pc) ||
          Text(data, "device_id") != Machine.Normalize(device) ||
          Text(data, "nonce") != nonce)
        throw new InvalidOperationException("Trial server response belongs to another request or PC.");
      CloudLease lease = new CloudLease
      {
        Status = Text(data, "status"), Pc = Text(data, "pc_id"),
        Device = Text(data, "device_id"), Nonce = nonce,
        Server = Number(data, "server_utc"), Started = Number(data, "started_utc"),
        Expires = Number(data, "expires_utc"), LeaseUntil = Number(data, "lease_until_utc")
      };
      // Server time must be positive and below a fixed cap, and LeaseUntil must fall within 300
      // seconds after it. For Server = 1000, LeaseUntil must be between 1000 and 1300.
      if (lease.Server <= 0 || lease.Server > 253402214400L || lease.LeaseUntil < lease.Server ||
          lease.LeaseUntil > lease.Server + 300L)
        throw new FormatException();
      if (lease.Status == "active" || lease.Status == "expired" || lease.Status == "blocked")
      {
        // A started demo must have begun no later than Server and last exactly 86400 seconds. For
        // Started = 1000, Expires must be 87400.
        if (lease.Started <= 0 || lease.Started > lease.Server || lease.Expires != lease.Started + 86400L)
          throw new FormatException();
        // For an active lease with Server 5000 and Expires 87400, LeaseUntil must be above 5000,
        // at most 5300 and at most 87400.
        if (lease.Status == "active" && (lease.Expires <= lease.Server ||
            lease.LeaseUntil <= lease.Server || lease.LeaseUntil > lease.Expires)) throw new FormatException();
        if (lease.Status == "expired" && lease.Server < lease.Expires) throw new FormatException();
      }
      else if (lease.Status == "not_started" || lease.Status == "unavailable")
      {
        // A demo that has not started, or is unavailable, carries zero start and expiry.
        if (lease.Started != 0 || lease.Expires != 0) throw new FormatException();
      }
      else throw new FormatException();
      // Only active leases get a verification window; every other status requires LeaseUntil to
      // equal Server.
      if (lease.Status != "active" && lease.LeaseUntil != lease.Server) throw new FormatException();
      return lease;
    }

    /// <summary>
    /// elapsedTicks counts 100 ns ticks since the lease was received, and is compared with offsets
    /// from Server. For Server 5000, LeaseUntil 5300 and Expires 87400: after 200 s it is Active
    /// with 82200 s remaining, from 300 s it is Ready, and from 82400 s it is Expired.
    /// </summary>
    internal DemoStatus Describe(long elapsedTicks)
    {
      if (elapsedTicks < 0)
      {
        return new DemoStatus { Mode = DemoMode.Blocked,
          Message = "Reconnect to the trial server to verify this session." };
      }
      double elapsed = elapsedTicks / 10000000.0;
      if (Status == "active")
      {
        if (elapsed >= Expires - Server)
        {
          return new DemoStatus { Mode = DemoMode.Expired,
            Message = "Your server-timed 24-hour demo has ended. Activate your lifetime licence." };
        }
        if (elapsed >= LeaseUntil - Server)
        {
          return new DemoStatus { Mode = DemoMode.Ready,
            Message = "Internet verification is required. Reconnect and click Start demo to continue the remaining trial." };
        }
        return new DemoStatus {
          Mode = DemoMode.Active, StartedUtc = Epoch.AddSeconds(Started),
          ExpiresUtc = Epoch.AddSeconds(Expires),
          Remaining = TimeSpan.FromSeconds(Math.Max(0, (Expires - Server) - elapsed)),
          Message = "Online 24-hour demo active. Internet checking is required; your videos stay on this PC."
        };
      }
      // expired maps to Expired, blocked and unavailable to Blocked, and not_started to Ready.
      DemoMode mode = Status == "expired" ? DemoMode.Expired :
        (Status == "blocked" || Status == "unavailable" ? DemoMode.Blocked : DemoMode.Ready);
      return new DemoStatus
      {
        Mode = mode,
        Message = Status == "expired"
          ? "Your server-timed 24-hour demo has ended. Activate your lifetime licence."
          : (Status == "blocked" ? "The seller has blocked this demo. Contact your seller or activate a lifetime licence."
          : (Status == "unavailable" ? "Free demos are currently disabled by the seller."
          : "Start a free 24-hour demo. Internet checking sends only this PC's identifiers to your seller; no source footage is uploaded."))
      };
    }
  }

  /// <summary>
  /// Fetch appends "start" or "check" to ApiUrl, and Verify checks every reply against
  /// PublicKeyXml.
  /// </summary>
  internal static class CloudTrialConfig
  {
    internal const string ApiUrl = "https://trial-server.example/wp-json/ee2-trial/v1/";
    internal const string PublicKeyXml = "<RSAKeyValue><Modulus>pkE76jHGWbPD6DwvZPyvoMSCh/mq5SXVU7pkVgzO0j36inNeQcOgQQfeSiZGoeVY4fdH42IaSWD7yCoeCjEroc1VsAFY77c0qbRcqhe0MQux+FQ22ZP6NOvshTX3E9xAKSQdTcQvxr1DYNZ2L0eo1Sj2pcr/PXb+dDk/ZS3CbjMSaH/igBomtXjmTeYi8M0yS03dlPzd2/x8ycA172/lXWqYAxGvaTc5klDkgULSvKX464QDBGfNl20ayZEAI+pTF8xecn+9wlevx3dhIDRnqZcv895x6F2F+Z6xVlU/wGHb2niooY0l18czZvO8nM1k6odfq64oLvRC0U9lrf6knQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    internal static readonly bool Enabled = true;
  }
}
