/*
 * Re-encodes a video into a new MP4 by running an external ffmpeg process, either the whole clip
 * or an 8-second preview from its middle. Run is the entry point. It claims Busy under a lock,
 * checks options and paths, calls Inspect to parse duration, frame size and HDR markers from the
 * engine's text, and then calls ResolveHardware to trial-encode three frames on each candidate
 * encoder. The real encode writes a hidden temporary file in the output folder and retries once on
 * CPU if a hardware encoder fails. The result is then test-decoded and only afterwards moved to
 * the requested name. Stop sets a volatile flag that Exec polls every 150 ms, and Check turns that
 * flag into OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EasyEditor {
    public sealed class VideoCompressor {
        /// <summary>
        /// Guards Busy and the reset of cancelled, so two concurrent Run calls cannot both pass the
        /// Busy test.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Volatile because Stop is called from another thread while Exec's wait loop reads this
        /// flag.
        /// </summary>
        volatile bool cancelled;
        public bool Busy { get; private set; }
        /// <summary>
        /// Called from Run on the caller's thread and also from the process output handlers, where
        /// it runs inside Exec's sync lock.
        /// </summary>
        public Action<int,string> Progress;

        /// <summary>
        /// Prefers tools\ffmpeg.exe under the application base directory and otherwise returns
        /// whatever ClipStabilizer.FindEngine gives for an empty argument. The path is not checked
        /// here; Inspect throws FileNotFoundException when it does not exist.
        /// </summary>
        public static string FindEngine() {
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "ffmpeg.exe");
            if (File.Exists(bundled))
                return bundled;
            return ClipStabilizer.FindEngine("");
        }

        /// <summary>
        /// Only sets the flag, and Exec kills the running process within about 150 ms. Run clears
        /// the flag when it starts, so a Stop issued before Run has no effect.
        /// </summary>
        public void Stop() {
            cancelled = true;
        }

        void Check() {
            if (cancelled)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Stdout and stderr share one handler that appends both to a single log. In probe mode no
        /// progress is parsed, a 30-second limit applies and a nonzero exit code is ignored, so
        /// Inspect gets the text either way. Otherwise a nonzero exit throws
        /// InvalidOperationException, which the callers treat as an encoder failure.
        /// </summary>
        internal string Exec(string engine, IEnumerable<string> args, double seconds, bool probe, int timeoutSeconds = 0) {
            var log = new StringBuilder();
            var sync = new object();
            int pct = -1;
            using (var p = new Process()) {
                p.StartInfo.FileName = engine;
                p.StartInfo.Arguments = string.Join(" ", args.Select(ClipStabilizer.Quote).ToArray());
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                DataReceivedEventHandler h = delegate(object s, DataReceivedEventArgs e) {
                    if (e.Data == null)
                        return;
                    lock (sync) {
                        log.AppendLine(e.Data);
                        // Bounds memory on long runs. Past 80000 characters the oldest text is
                        // dropped, keeping the last 60000, which still holds the tail used in
                        // error messages.
                        if (log.Length > 80000)
                            log.Remove(0, log.Length - 60000);
                        // Lines from "-progress pipe:1" look like "out_time_us=N", and 12 is the
                        // prefix length. Values that do not parse are skipped.
                        if (!probe && e.Data.StartsWith("out_time_us=")) {
                            long us;
                            if (long.TryParse(e.Data.Substring(12), out us) && seconds > 0) {
                                // For example, us = 30,000,000 and seconds = 120 give 30 / 120 *
                                // 100 = 25. The clamp to 0–99 leaves 100 for Run to report after
                                // verification.
                                int nextPercent = Math.Max(0, Math.Min(99, (int)(us / 1000000.0 / seconds * 100)));
                                // Reports only when the whole percent changes, so the callback
                                // does not fire for every progress line.
                                if (nextPercent != pct) {
                                    pct = nextPercent;
                                    if (Progress != null)
                                        Progress(nextPercent, "Compressing video… " + nextPercent + "%");
                                }
                            }
                        }
                    }
                };
                p.OutputDataReceived += h;
                p.ErrorDataReceived += h;
                p.Start();
                // Both pipes are read asynchronously, so the engine cannot stall on a full output
                // buffer.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                Stopwatch watch = Stopwatch.StartNew();
                while (!p.WaitForExit(150)) {
                    // Kills the process on Stop, on the 30-second probe limit, or on
                    // timeoutSeconds. After the kill, Check throws cancellation if Stop caused it;
                    // otherwise a timeout InvalidOperationException is raised.
                    if (cancelled || (probe && watch.Elapsed.TotalSeconds > 30) || (timeoutSeconds > 0 && watch.Elapsed.TotalSeconds > timeoutSeconds)) {
                        try { p.Kill(); } catch { }
                        p.WaitForExit();
                        Check();
                        throw new InvalidOperationException("The video engine did not respond within the time limit.");
                    }
                }
                // The parameterless wait also lets the asynchronous readers finish, so the log is
                // complete before it is read.
                p.WaitForExit();
                // A Stop that arrives just as the process ends still surfaces as cancellation.
                Check();
                string result;
                lock (sync) { result = log.ToString(); }
                if (!probe && p.ExitCode != 0)
                    throw new InvalidOperationException("Video processing failed. " + result.Substring(Math.Max(0, result.Length - 1400)));
                return result;
            }
        }

        public CompressionMedia Inspect(string engine, string input) {
            if (!File.Exists(engine))
                throw new FileNotFoundException("The video engine is missing. Reinstall the complete setup or choose ffmpeg.exe.");
            if (!File.Exists(input))
                throw new FileNotFoundException("Source video not found.", input);
            // Passes no output file, so the engine just prints stream information, which the
            // regexes below parse.
            string info = Exec(engine, new[] { "-hide_banner", "-nostdin", "-i", input }, 0, true, 0);
            // For example, "Duration: 00:01:30.50" gives 0*3600 + 1*60 + 30.5 = 90.5 seconds.
            Match dur = Regex.Match(info, @"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
            // Takes the first width-by-height pair of 2–5 digits on the first "Video:" line, e.g.
            // 1920x1080.
            Match video = Regex.Match(info, @"Video:[^\r\n]*?\b(\d{2,5})x(\d{2,5})\b");
            if (!dur.Success || !video.Success)
                throw new InvalidOperationException("This file has no readable video stream and duration.");
            // Marks the source as HDR when the probe text names the PQ (smpte2084) or HLG
            // (arib-std-b67) transfer anywhere.
            return new CompressionMedia {
                Duration = int.Parse(dur.Groups[1].Value) * 3600 + int.Parse(dur.Groups[2].Value) * 60 + double.Parse(dur.Groups[3].Value, CultureInfo.InvariantCulture),
                Width = int.Parse(video.Groups[1].Value), Height = int.Parse(video.Groups[2].Value), Bytes = new FileInfo(input).Length,
                Hdr = info.Contains("smpte2084") || info.Contains("arib-std-b67")
            };
        }

        /// <summary>
        /// For source "clip.mov" with sample false, this tries clip_compressed.mp4, then
        /// clip_compressed_2.mp4, _3 and so on. Existence is only checked at call time, and Run
        /// checks again.
        /// </summary>
        public static string NewOutput(string folder, string source, bool sample) {
            string baseName = Path.GetFileNameWithoutExtension(source) + (sample ? "_preview" : "_compressed");
            string path = Path.Combine(folder, baseName + ".mp4");
            int no = 2;
            while (File.Exists(path)) {
                path = Path.Combine(folder, baseName + "_" + no + ".mp4");
                no++;
            }
            return path;
        }
        /// <summary>
        /// Uses decimal megabytes, e.g. 2,500,000 bytes gives "2.50 MB".
        /// </summary>
        public static string Size(long bytes) { return (bytes / 1000000.0).ToString("0.00", CultureInfo.InvariantCulture) + " MB"; }
        public static string HardwareName(CompressionHardware h) {
            switch (h) {
                case CompressionHardware.Nvidia: return "NVIDIA NVENC";
                case CompressionHardware.Intel: return "Intel Quick Sync";
                case CompressionHardware.Amd: return "AMD AMF";
                case CompressionHardware.Auto: return "Auto";
                default: return "CPU";
            }
        }
        public static string EncoderName(CompressionHardware h, bool hevc) {
            string suffix = hevc ? "hevc" : "h264";
            switch (h) {
                case CompressionHardware.Nvidia: return suffix + "_nvenc";
                case CompressionHardware.Intel: return suffix + "_qsv";
                case CompressionHardware.Amd: return suffix + "_amf";
                // Auto and Cpu both map to the software encoders, but EncodingArguments rejects
                // Auto before this is reached.
                default: return hevc ? "libx265" : "libx264";
            }
        }
        /// <summary>
        /// Cpu returns without probing. Auto tries Nvidia, then Intel, then Amd, and an explicit
        /// choice tries only itself. When every probe fails the result is Cpu, and undefined enum
        /// values throw.
        /// </summary>
        public static CompressionHardware ChooseHardware(CompressionHardware requested, Func<CompressionHardware, bool> probe) {
            if (!Enum.IsDefined(typeof(CompressionHardware), requested))
                throw new ArgumentException("Invalid hardware selection.");
            if (requested == CompressionHardware.Cpu)
                return CompressionHardware.Cpu;
            var order = requested == CompressionHardware.Auto
                ? new[] { CompressionHardware.Nvidia, CompressionHardware.Intel, CompressionHardware.Amd }
                : new[] { requested };
            foreach (CompressionHardware h in order)
                if (probe(h))
                    return h;
            return CompressionHardware.Cpu;
        }
        /// <summary>
        /// The returned list always starts with "-c:v". Run's CPU retry relies on that to find and
        /// replace this block.
        /// </summary>
        public static string[] EncodingArguments(CompressionOptions o, CompressionHardware h) {
            o.Validate();
            if (h == CompressionHardware.Auto || !Enum.IsDefined(typeof(CompressionHardware), h))
                throw new ArgumentException("Resolve Auto before encoding.");
            // Quality 0–2 picks the constant-quality value, where lower means higher quality.
            // Quality 1 with H.264 gives "23", passed as cq, global_quality, qp or crf depending
            // on the encoder.
            int[] cpu = o.Hevc ? new[] { 20, 26, 30 } : new[] { 18, 23, 28 };
            string q = cpu[o.Quality].ToString(CultureInfo.InvariantCulture);
            var args = new List<string> { "-c:v", EncoderName(h, o.Hevc) };
            if (h == CompressionHardware.Nvidia) {
                // Speed 0–2 picks a preset from fastest to slowest.
                args.AddRange(new[] { "-preset", new[] { "p2", "p4", "p6" }[o.Speed], "-rc", "vbr", "-cq", q, "-b:v", "0", "-pix_fmt", "yuv420p" });
            } else if (h == CompressionHardware.Intel) {
                args.AddRange(new[] { "-preset", new[] { "veryfast", "medium", "slow" }[o.Speed], "-global_quality", q, "-look_ahead", "0", "-pix_fmt", "nv12" });
            } else if (h == CompressionHardware.Amd) {
                args.AddRange(new[] { "-usage", "transcoding", "-quality", new[] { "speed", "balanced", "quality" }[o.Speed], "-rc", "cqp", "-qp_i", q, "-qp_p", q, "-pix_fmt", "nv12" });
                // The B-frame qp is added only for H.264 on AMD.
                if (!o.Hevc)
                    args.AddRange(new[] { "-qp_b", q });
            } else {
                // The CPU path caps threads at 4, and for HEVC also sets the x265 pool size and
                // frame threads.
                args.AddRange(new[] { "-preset", new[] { "veryfast", "medium", "slow" }[o.Speed], "-crf", q, "-threads", "4", "-pix_fmt", "yuv420p" });
                if (o.Hevc)
                    args.AddRange(new[] { "-x265-params", "pools=4:frame-threads=2:log-level=error" });
            }
            return args.ToArray();
        }

        /// <summary>
        /// Gpu with Hardware Cpu is promoted to an Nvidia request. Each candidate encodes three
        /// frames from the same start with the same filter to a null output, within 15 seconds. A
        /// failed trial returns false, but Check runs first, so a Stop during the trial becomes
        /// cancellation instead of a silent skip.
        /// </summary>
        CompressionHardware ResolveHardware(string engine, string input, double start, string vf, CompressionOptions options, out bool fallback) {
            var requested = options.Gpu && options.Hardware == CompressionHardware.Cpu ? CompressionHardware.Nvidia : options.Hardware;
            var chosen = ChooseHardware(requested, h => {
                Check();
                if (Progress != null)
                    Progress(0, "Checking " + HardwareName(h) + " for this video…");
                try {
                    var trial = new List<string> { "-hide_banner", "-nostdin", "-v", "error", "-ss", start.ToString("0.###", CultureInfo.InvariantCulture),
                        "-i", input, "-map", "0:v:0", "-vf", vf, "-an", "-frames:v", "3" };
                    trial.AddRange(EncodingArguments(options, h));
                    trial.AddRange(new[] { "-f", "null", "-" });
                    Exec(engine, trial, 0, false, 15);
                    return true;
                } catch (OperationCanceledException) {
                    throw;
                } catch (InvalidOperationException) {
                    Check();
                    return false;
                }
            });
            // Fallback means some hardware was requested but no trial succeeded.
            fallback = chosen == CompressionHardware.Cpu && requested != CompressionHardware.Cpu;
            if (fallback && Progress != null)
                Progress(0, "GPU unavailable for this format; using CPU.");
            return chosen;
        }

        public CompressionResult Run(string engine, string input, string output, CompressionOptions o, bool sample) {
            // The Busy test and the reset of cancelled happen under gate, so a Stop from an
            // earlier run is cleared before work begins.
            lock (gate) {
                if (Busy)
                    throw new InvalidOperationException("Compression is already running.");
                Busy = true;
                cancelled = false;
            }
            // Stays null until a temp path exists, and is set back to null after the move, so
            // finally deletes only leftovers.
            string temp = null;
            try {
                o.Validate();
                input = Path.GetFullPath(input);
                output = Path.GetFullPath(output);
                // Full paths are compared case-insensitively, and any existing output file is
                // refused.
                if (string.Equals(input, output, StringComparison.OrdinalIgnoreCase) || File.Exists(output))
                    throw new InvalidOperationException("Choose a new output filename. Existing videos are never overwritten.");
                if (!string.Equals(Path.GetExtension(output), ".mp4", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Save the compressed video as MP4.");
                if (!Directory.Exists(Path.GetDirectoryName(output)))
                    throw new InvalidOperationException("Choose an existing output folder.");
                if (Progress != null)
                    Progress(0, "Reading video information…");
                var media = Inspect(engine, input);
                if (media.Duration <= 0)
                    throw new InvalidOperationException("Invalid video duration.");
                if (media.Hdr)
                    throw new InvalidOperationException("This is HDR footage. This version exports SDR only; use an HDR-aware exporter to preserve its colours.");
                Check();
                // A 100-second source gives an 8-second preview starting at 46. A 5-second source
                // gives 5 seconds starting at 0.
                double seconds = sample ? Math.Min(8, media.Duration) : media.Duration;
                double start = sample ? Math.Max(0, (media.Duration - seconds) / 2) : 0;
                temp = Path.Combine(Path.GetDirectoryName(output), ".ee-compress-" + Guid.NewGuid().ToString("N") + ".mp4");
                // -n makes the engine refuse to overwrite an existing file.
                var args = new List<string> { "-hide_banner", "-nostdin", "-n" };
                if (sample) {
                    // -ss before -i seeks the input, and -t after -i limits the encoded length.
                    args.Add("-ss"); args.Add(start.ToString("0.###", CultureInfo.InvariantCulture));
                }
                args.AddRange(new[] { "-i", input });
                if (sample) {
                    args.Add("-t"); args.Add(seconds.ToString("0.###", CultureInfo.InvariantCulture));
                }
                // Rounds each dimension down to even, e.g. 1921x1081 becomes 1920x1080.
                string vf = "scale=trunc(iw/2)*2:trunc(ih/2)*2";
                if (o.Resolution > 0) {
                    // Resolution 1 caps at 1920x1080 and 2 at 1280x720 (height*16/9 for width).
                    // Sources are only shrunk, aspect ratio is kept, and the result stays even.
                    int height = o.Resolution == 1 ? 1080 : 720;
                    vf = "scale=w='min(iw,"+(height*16/9)+")':h='min(ih,"+height+")':force_original_aspect_ratio=decrease:force_divisible_by=2";
                }
                bool fallback;
                var hardware = ResolveHardware(engine, input, start, vf, o, out fallback);
                // Takes the first video stream and every audio stream; the "?" lets files without
                // audio pass.
                args.AddRange(new[] { "-map", "0:v:0", "-map", "0:a?", "-map_metadata", "0", "-vf", vf });
                args.AddRange(EncodingArguments(o, hardware));
                if (o.Hevc)
                    args.AddRange(new[] { "-tag:v", "hvc1" });
                // Progress goes to stdout, where Exec's handler turns out_time_us lines into
                // percentages.
                args.AddRange(new[] { "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", temp });
                if (Progress != null)
                    Progress(0, "Using " + HardwareName(hardware) + (fallback ? " (GPU fallback)" : "") + "…");
                try {
                    Exec(engine, args, seconds, false, 0);
                } catch (InvalidOperationException) {
                    // A CPU failure is final. A hardware failure retries once on CPU, and a second
                    // failure propagates.
                    if (hardware == CompressionHardware.Cpu)
                        throw;
                    Check();
                    // The partial temp file must go because -n would refuse to write over it.
                    if (File.Exists(temp))
                        File.Delete(temp);
                    hardware = CompressionHardware.Cpu;
                    fallback = true;
                    if (Progress != null)
                        Progress(0, "GPU encoding stopped; restarting safely on CPU…");
                    // The encoder block runs from "-c:v" up to "-tag:v" for HEVC or "-c:a"
                    // otherwise. It is swapped for the CPU arguments while every other argument
                    // stays the same.
                    int encoderStart = args.IndexOf("-c:v");
                    int encoderEnd = args.IndexOf(o.Hevc ? "-tag:v" : "-c:a");
                    args.RemoveRange(encoderStart, encoderEnd - encoderStart);
                    args.InsertRange(encoderStart, EncodingArguments(o, hardware));
                    Exec(engine, args, seconds, false, 0);
                }
                Check();
                // Anything under 256 bytes is treated as no output.
                if (!File.Exists(temp) || new FileInfo(temp).Length < 256)
                    throw new InvalidOperationException("No valid compressed output was created.");
                // Decodes the first 0.2 seconds with -xerror, so a corrupt file makes Exec throw
                // before the move.
                Exec(engine, new[] { "-nostdin", "-v", "error", "-xerror", "-i", temp, "-t", "0.2", "-f", "null", "-" }, 0, false, 0);
                Check();
                // The output is moved into place only after it passes verification; its absence
                // was checked at the start.
                File.Move(temp, output);
                temp = null;
                long after = new FileInfo(output).Length;
                if (Progress != null)
                    Progress(100, "Completed");
                // Example estimate: an 8-second preview of 2,000,000 bytes from a 120-second
                // source gives 2,000,000 / 8 * 120 = 30,000,000 bytes.
                return new CompressionResult { Input = input, Output = output, Before = media.Bytes, After = after, Duration = media.Duration,
                    SampleSeconds = sample ? seconds : 0, EstimatedFullBytes = sample ? (long)(after / seconds * media.Duration) : after,
                    EncoderUsed = HardwareName(hardware), CpuFallback = fallback };
            } finally {
                // On failure or cancellation the temp file is removed, and delete errors are
                // swallowed so the original exception survives.
                if (temp != null && File.Exists(temp)) {
                    try { File.Delete(temp); } catch { }
                }
                // Clears Busy under the same lock Run used to set it.
                lock (gate) { Busy = false; }
            }
        }
    }

    /// <summary>
    /// Quality, Resolution and Speed each range 0–2, with 0 for Resolution meaning no cap.
    /// </summary>
    public sealed class CompressionOptions {
        public int Quality, Resolution, Speed;
        public bool Hevc, Gpu;
        public CompressionHardware Hardware;

        // EncodingArguments indexes its arrays with Quality, Resolution and Speed.
        public void Validate() {
            // Rejects out-of-range indices and undefined Hardware values before any array lookup
            // or process start.
            if (Quality < 0 || Quality > 2 || Resolution < 0 || Resolution > 2 || Speed < 0 || Speed > 2 || !Enum.IsDefined(typeof(CompressionHardware), Hardware))
                throw new ArgumentException("Invalid compression options.");
        }
    }

    /// <summary>
    /// Filled by Inspect from the probe text: Duration in seconds, Width and Height of the first
    /// video stream, and Bytes as the source file size.
    /// </summary>
    public sealed class CompressionMedia {
        public double Duration;
        public int Width, Height;
        public long Bytes;
        public bool Hdr;
    }

    /// <summary>
    /// Before and After are file sizes in bytes. For full runs SampleSeconds is 0 and
    /// EstimatedFullBytes equals After.
    /// </summary>
    public sealed class CompressionResult {
        public string Input, Output, EncoderUsed;
        public long Before, After, EstimatedFullBytes;
        public double Duration, SampleSeconds;
        public bool CpuFallback;
    }
}
