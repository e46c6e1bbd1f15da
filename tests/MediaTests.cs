/*
 * Checks the stabilizer and the compressor end to end by running the bundled ffmpeg on short clips
 * that Support.Clip generates in a fresh temp folder. Each test deletes that folder in its finally
 * block. The tests that produce files decode the result and read its properties back through
 * ffmpeg or Inspect. They also count the folder's files to prove that refused or cancelled runs
 * wrote nothing. The last test calls the static argument builder and hardware chooser directly,
 * with a stub probe in place of real GPUs, so it needs no ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EasyEditor.Tests {
    public class MediaTests {
        /// <summary>
        /// A 320x240 test pattern at 25 frames per second, cropped to 280x200 with an offset that
        /// swings up to 15 pixels each way on the sine and cosine of the frame number, so every
        /// frame moves and the stabilizer has motion to remove.
        /// </summary>
        const string Shaky = "testsrc=size=320x240:rate=25,crop=280:200:20+15*sin(n):20+15*cos(n*1.3)";

        [Fact]
        public void StabilizerWritesANewDecodableMp4WithItsAudio() {
            string folder = Support.TempFolder();
            try {
                string source = Support.Clip(folder, "shaky.mov", Shaky, 3), dest = Path.Combine(folder, "steady.mp4");
                var log = new List<string>(); var progress = new List<int>();
                var stabilizer = new ClipStabilizer(log.Add) { Progress = progress.Add };
                // After this run the stabilizer must report not busy, must have sent 100 as its
                // last progress value, and must leave only the source and the new file in the
                // folder.
                stabilizer.Run(Support.Ffmpeg, source, dest, 2);
                Support.Decodes(dest);
                // Given only an input, ffmpeg prints the stream details to standard error, so
                // finding an AAC audio stream there shows that the sound was carried over.
                Assert.Contains("Audio: aac", Support.Run(Support.Ffmpeg, "-hide_banner", "-i", dest).Error);
                Assert.Equal(new[] { "Stabilized copy saved: " + dest }, log);
                Assert.Equal(100, progress.Last());
                Assert.False(stabilizer.Busy);
                Assert.Equal(new[] { source, dest }.OrderBy(x => x), Directory.GetFiles(folder).OrderBy(x => x));
                // Writing over the source is refused.
                Assert.Throws<InvalidOperationException>(() => stabilizer.Run(Support.Ffmpeg, source, source, 1));
                // /bin/echo stands in for an engine without vid.stab. The message must match
                // exactly, and the next assertion shows that no other.mp4 was left behind.
                Assert.Equal("FFmpeg with vid.stab is required. Choose its executable to enable file mode.", Assert.Throws<InvalidOperationException>(() => stabilizer.Run("/bin/echo", source, Path.Combine(folder, "other.mp4"), 1)).Message);
                Assert.Equal(2, Directory.GetFiles(folder).Length);
                // FindEngine returns a given path that exists, and falls back to the bundled
                // tools/ffmpeg.exe when it does not.
                Assert.Equal(source, ClipStabilizer.FindEngine(source));
                Assert.Equal(Support.Ffmpeg, ClipStabilizer.FindEngine(Path.Combine(folder, "missing.exe")));
                Assert.Equal(Support.Ffmpeg, VideoCompressor.FindEngine());
            } finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void StoppingTheStabilizerLeavesNoFiles() {
            string folder = Support.TempFolder();
            try {
                // Ten seconds makes the run long enough to still be working when the first
                // progress report arrives.
                string source = Support.Clip(folder, "shaky.mp4", Shaky, 10), dest = Path.Combine(folder, "steady.mp4");
                ClipStabilizer stabilizer = null; Exception second = null;
                // On the first progress report, the callback starts a second run on the same
                // object and records what it throws. That run must be refused while the first is
                // active. The callback then asks the first run to stop.
                stabilizer = new ClipStabilizer(x => { }) { Progress = p => { second = Record.Exception(() => stabilizer.Run(Support.Ffmpeg, source, dest, 0)); stabilizer.Stop(); } };
                // Stop surfaces from the outer Run as an OperationCanceledException rather than a
                // normal return.
                Assert.Throws<OperationCanceledException>(() => stabilizer.Run(Support.Ffmpeg, source, dest, 0));
                Assert.Equal("Stabilization is already running.", second.Message);
                Assert.Equal(new[] { source }, Directory.GetFiles(folder));
                // After cancelling, nothing matching the ee-stabilize- prefix may remain in the
                // system temp folder.
                Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "ee-stabilize-*"));
                Assert.False(stabilizer.Busy);
            } finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void ConverterMakesFullCopiesAndPreviewsOnTheCpu() {
            string folder = Support.TempFolder();
            try {
                string source = Support.Clip(folder, "talk.mov", "testsrc2=size=320x240:rate=25", 12);
                var compressor = new VideoCompressor();
                // A CPU run with no fallback. Before and After are the byte sizes of the source
                // and the output.
                var full = compressor.Run(Support.Ffmpeg, source, Path.Combine(folder, "full.mp4"), new CompressionOptions { Quality = 1, Hardware = CompressionHardware.Cpu }, false);
                Support.Decodes(full.Output);
                Assert.Equal("CPU", full.EncoderUsed);
                Assert.False(full.CpuFallback);
                Assert.Equal(new FileInfo(source).Length, full.Before);
                Assert.Equal(new FileInfo(full.Output).Length, full.After);
                var messages = new List<string>();
                // The handler is attached only now, so the messages list holds just the preview
                // run's reports.
                compressor.Progress = (percent, text) => messages.Add(text);
                string preview = VideoCompressor.NewOutput(folder, source, true);
                Assert.Equal(Path.Combine(folder, "talk_preview.mp4"), preview);
                // Auto must end up on the CPU here, announced by a message. A preview encodes only
                // an 8-second sample of the 12-second clip.
                var sample = compressor.Run(Support.Ffmpeg, source, preview, new CompressionOptions { Hardware = CompressionHardware.Auto }, true);
                Assert.Equal(8, sample.SampleSeconds);
                Assert.True(sample.CpuFallback);
                Assert.Equal("CPU", sample.EncoderUsed);
                Assert.Contains("GPU unavailable for this format; using CPU.", messages);
                Assert.Equal("Completed", messages.Last());
                // A small tolerance around 8 seconds allows for the container's timing.
                Assert.InRange(compressor.Inspect(Support.Ffmpeg, preview).Duration, 7.9, 8.2);
                // talk.mov, full.mp4 and talk_preview.mp4.
                Assert.Equal(3, Directory.GetFiles(folder).Length);
            } finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void ConverterScalesTo720pAndRefusesWhatItMustNotWrite() {
            string folder = Support.TempFolder();
            try {
                string source = Support.Clip(folder, "big.mp4", "testsrc2=size=1920x1080:rate=25", 1);
                var compressor = new VideoCompressor();
                // Resolution 2 brings 1920x1080 down to 1280x720, as the next lines check.
                var result = compressor.Run(Support.Ffmpeg, source, VideoCompressor.NewOutput(folder, source, false), new CompressionOptions { Resolution = 2, Hardware = CompressionHardware.Cpu }, false);
                var media = compressor.Inspect(Support.Ffmpeg, result.Output);
                Assert.Equal(new[] { 1280, 720 }, new[] { media.Width, media.Height });
                // With the first output now on disk, NewOutput returns a numbered name instead of
                // one already taken.
                Assert.Equal(Path.Combine(folder, "big_compressed_2.mp4"), VideoCompressor.NewOutput(folder, source, false));
                var cpu = new CompressionOptions { Hardware = CompressionHardware.Cpu };
                // The existing output and the source itself are both refused as destinations.
                Assert.StartsWith("Choose a new output filename.", Assert.Throws<InvalidOperationException>(() => compressor.Run(Support.Ffmpeg, source, result.Output, cpu, false)).Message);
                Assert.StartsWith("Choose a new output filename.", Assert.Throws<InvalidOperationException>(() => compressor.Run(Support.Ffmpeg, source, source, cpu, false)).Message);
                Assert.Equal("Save the compressed video as MP4.", Assert.Throws<InvalidOperationException>(() => compressor.Run(Support.Ffmpeg, source, Path.Combine(folder, "copy.mkv"), cpu, false)).Message);
                // Extra output flags tag the clip with BT.2020 primaries and the PQ (SMPTE 2084)
                // transfer, which the compressor treats as HDR and refuses.
                string hdr = Support.Clip(folder, "hdr.mp4", "testsrc2=size=320x240:rate=25", 1, "-color_primaries", "bt2020", "-color_trc", "smpte2084", "-colorspace", "bt2020nc");
                Assert.StartsWith("This is HDR footage.", Assert.Throws<InvalidOperationException>(() => compressor.Run(Support.Ffmpeg, hdr, Path.Combine(folder, "hdr_copy.mp4"), cpu, false)).Message);
                // big.mp4, the one compressed copy and hdr.mp4 are the only files, so none of the
                // refused runs created a file.
                Assert.Equal(3, Directory.GetFiles(folder).Length);
                Assert.False(compressor.Busy);
            } finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void EncoderArgumentsAndHardwareChoice() {
            // Quality 1 with Speed 1 on the CPU yields x264 at preset medium and CRF 23, with four
            // threads and 8-bit 4:2:0 output.
            Assert.Equal(new[] { "-c:v", "libx264", "-preset", "medium", "-crf", "23", "-threads", "4", "-pix_fmt", "yuv420p" },
                VideoCompressor.EncodingArguments(new CompressionOptions { Quality = 1, Speed = 1 }, CompressionHardware.Cpu));
            var hevc = VideoCompressor.EncodingArguments(new CompressionOptions { Quality = 2, Hevc = true }, CompressionHardware.Cpu);
            // The positions follow the x264 layout above: index 1 is the codec and index 5 the
            // quality value, now 30 for quality 2. Index 10 is an extra x265 option past the ten
            // x264 arguments.
            Assert.Equal(new[] { "libx265", "30", "-x265-params" }, new[] { hevc[1], hevc[5], hevc[10] });
            // The AMD B-frame quantizer flag is added for H.264 but left out for HEVC.
            Assert.Contains("-qp_b", VideoCompressor.EncodingArguments(new CompressionOptions(), CompressionHardware.Amd));
            Assert.DoesNotContain("-qp_b", VideoCompressor.EncodingArguments(new CompressionOptions { Hevc = true }, CompressionHardware.Amd));
            // Index 3 holds the preset value, and Speed 2 maps to NVENC preset p6.
            Assert.Equal("p6", VideoCompressor.EncodingArguments(new CompressionOptions { Speed = 2 }, CompressionHardware.Nvidia)[3]);
            // Auto must be resolved by ChooseHardware before arguments are built. An out-of-range
            // quality, or an undefined Hardware value in the options, also throws whatever
            // hardware is passed.
            Assert.Throws<ArgumentException>(() => VideoCompressor.EncodingArguments(new CompressionOptions(), CompressionHardware.Auto));
            Assert.Throws<ArgumentException>(() => VideoCompressor.EncodingArguments(new CompressionOptions { Quality = 3 }, CompressionHardware.Cpu));
            Assert.Throws<ArgumentException>(() => VideoCompressor.EncodingArguments(new CompressionOptions { Hardware = (CompressionHardware)9 }, CompressionHardware.Cpu));
            var probed = new List<CompressionHardware>();
            // A Cpu choice returns at once without calling the probe, as the probe list checked
            // below shows.
            Assert.Equal(CompressionHardware.Cpu, VideoCompressor.ChooseHardware(CompressionHardware.Cpu, h => { probed.Add(h); return true; }));
            // Auto probes in order and stops at the first success. Nvidia fails and Intel passes,
            // so only those two are recorded.
            Assert.Equal(CompressionHardware.Intel, VideoCompressor.ChooseHardware(CompressionHardware.Auto, h => { probed.Add(h); return h == CompressionHardware.Intel; }));
            Assert.Equal(new[] { CompressionHardware.Nvidia, CompressionHardware.Intel }, probed.ToArray());
            // An explicit GPU that the probe rejects falls back to Cpu, even though the probe
            // would accept Intel.
            Assert.Equal(CompressionHardware.Cpu, VideoCompressor.ChooseHardware(CompressionHardware.Amd, h => h == CompressionHardware.Intel));
            // An undefined hardware value is rejected.
            Assert.Throws<ArgumentException>(() => VideoCompressor.ChooseHardware((CompressionHardware)7, h => true));
        }
    }
}
