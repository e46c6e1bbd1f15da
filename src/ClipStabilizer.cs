using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EasyEditor {
    /// <summary>
    /// The Stabilizer page's file mode: two-pass vid.stab motion analysis through ffmpeg, written
    /// as a new H.264 MP4. The source is never overwritten.
    /// </summary>
    public sealed class ClipStabilizer {
        readonly object gate = new object();
        readonly Action<string> log;
        // The engine runs through a VideoCompressor of its own for each Run; its Exec kills the
        // engine and throws OperationCanceledException once Stop has reached it.
        volatile VideoCompressor current;
        public bool Busy { get; private set; }
        public Action<int> Progress;

        public ClipStabilizer(Action<string> log) {
            this.log = log;
        }

        public void Stop() {
            var running = current;
            if (running != null)
                running.Stop();
        }

        public static string FindEngine(string preferred) {
            if (!string.IsNullOrEmpty(preferred) && File.Exists(preferred))
                return preferred;
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "ffmpeg.exe");
            if (File.Exists(bundled))
                return bundled;
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)) {
                try {
                    string candidate = Path.Combine(folder.Trim('"'), "ffmpeg.exe");
                    if (File.Exists(candidate))
                        return candidate;
                } catch (ArgumentException) {
                }
            }
            return "";
        }

        /// <summary>
        /// Makes one argument of ProcessStartInfo.Arguments by the Windows rules: wrapped in double
        /// quotes, with the backslashes before an embedded quote or the closing quote doubled. Mono
        /// splits Arguments shell-style, and inside double quotes it keeps single quotes and reads
        /// these escapes the same way.
        /// </summary>
        public static string Quote(string argument) {
            var quoted = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument) {
                if (c == '\\') {
                    slashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return quoted.Append('\\', slashes * 2).Append('"').ToString();
        }

        // A path inside a filter option: forward slashes, and the colon escaped for both the
        // option parser and the filtergraph parser.
        static string FilterPath(string path) {
            return path.Replace('\\', '/').Replace(":", "\\\\:");
        }

        /// <summary>
        /// level 0 Gentle, 1 Balanced, 2 Strong: a stronger level smooths over a longer window of
        /// frames.
        /// </summary>
        public void Run(string ffmpeg, string source, string dest, int level) {
            lock (gate) {
                if (Busy)
                    throw new InvalidOperationException("Stabilization is already running.");
                Busy = true;
                current = new VideoCompressor();
            }
            string transforms = null, temp = null;
            try {
                if (level < 0 || level > 2)
                    throw new ArgumentException("Choose Gentle, Balanced or Strong.");
                source = Path.GetFullPath(source);
                dest = Path.GetFullPath(dest);
                if (string.Equals(source, dest, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Choose a new output filename. The original video is never overwritten.");
                string filters = current.Exec(ffmpeg, new[] { "-hide_banner", "-nostdin", "-filters" }, 0, true);
                if (!filters.Contains("vidstabdetect") || !filters.Contains("vidstabtransform"))
                    throw new InvalidOperationException("FFmpeg with vid.stab is required. Choose its executable to enable file mode.");
                var media = current.Inspect(ffmpeg, source);
                if (media.Hdr)
                    throw new InvalidOperationException("This is HDR footage. File mode is for 8-bit SDR video.");
                transforms = Path.Combine(Path.GetTempPath(), "ee-stabilize-" + Guid.NewGuid().ToString("N") + ".trf");
                temp = Path.Combine(Path.GetDirectoryName(dest), ".ee-stabilize-" + Guid.NewGuid().ToString("N") + ".mp4");
                // Each pass reports half of the progress.
                int pass = 0;
                current.Progress = (percent, text) => { if (Progress != null) Progress(pass * 50 + percent / 2); };
                current.Exec(ffmpeg, new[] { "-hide_banner", "-nostdin", "-i", source, "-map", "0:v:0",
                    "-vf", "vidstabdetect=shakiness=6:result=" + FilterPath(transforms), "-progress", "pipe:1", "-nostats", "-f", "null", "-" }, media.Duration, false);
                pass = 1;
                var args = new List<string> { "-hide_banner", "-nostdin", "-n", "-i", source, "-map", "0:v:0", "-map", "0:a?",
                    "-vf", "vidstabtransform=input=" + FilterPath(transforms) + ":smoothing=" + new[] { 10, 20, 40 }[level] + ",scale=trunc(iw/2)*2:trunc(ih/2)*2" };
                args.AddRange(VideoCompressor.EncodingArguments(new CompressionOptions { Quality = 0, Speed = 1 }, CompressionHardware.Cpu));
                args.AddRange(new[] { "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", temp });
                current.Exec(ffmpeg, args, media.Duration, false);
                if (!File.Exists(temp) || new FileInfo(temp).Length < 256)
                    throw new InvalidOperationException("No valid stabilized output was created.");
                if (File.Exists(dest))
                    File.Replace(temp, dest, null);
                else
                    File.Move(temp, dest);
                temp = null;
                if (Progress != null)
                    Progress(100);
                log("Stabilized copy saved: " + dest);
            } finally {
                foreach (string file in new[] { transforms, temp }.Where(f => f != null && File.Exists(f))) {
                    try { File.Delete(file); } catch { }
                }
                lock (gate) { Busy = false; current = null; }
            }
        }
    }
}
