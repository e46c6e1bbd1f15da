using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// Forms, registry and ffmpeg runs share one process and one display: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyEditor.Tests {
    static class Support {
        public static string Folder { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string Editor { get { return Path.Combine(Folder, "Easy AI Editor 2.0.exe"); } }
        public static string Ffmpeg { get { return Path.Combine(Folder, "tools", "ffmpeg.exe"); } }

        public static string TempFolder() {
            string folder = Path.Combine(Path.GetTempPath(), "ee-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Puts back the customer name that a test replaced; with none saved before, the value is removed.
        public static void RestoreCustomerName(string saved) {
            if (saved.Length > 0) { CustomerDetails.Save(saved); return; }
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CustomerDetails.RegistryPath, true)) key?.DeleteValue("CustomerName", false);
        }

        // Runs a program to its end. Mono starts a managed .exe by itself, as Windows does.
        public static (int Code, string Output, string Error) Run(string file, params string[] args) {
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(ClipStabilizer.Quote))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info)) {
                var output = process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(120000), file + " did not finish");
                return (process.ExitCode, output.Result, error);
            }
        }

        // A generated clip from ffmpeg's lavfi sources, with a sine tone as its audio.
        public static string Clip(string folder, string name, string video, double seconds, params string[] extra) {
            string path = Path.Combine(folder, name);
            var args = new[] { "-hide_banner", "-v", "error", "-f", "lavfi", "-i", video, "-f", "lavfi", "-i", "sine=frequency=440",
                "-t", seconds.ToString(CultureInfo.InvariantCulture), "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac" }.Concat(extra).Concat(new[] { path }).ToArray();
            var run = Run(Ffmpeg, args);
            Assert.True(run.Code == 0, run.Error);
            return path;
        }

        // Decodes the whole file; ffmpeg fails on the first broken frame.
        public static void Decodes(string path) {
            var run = Run(Ffmpeg, "-v", "error", "-xerror", "-i", path, "-f", "null", "-");
            Assert.True(run.Code == 0, run.Error);
        }
    }
}
