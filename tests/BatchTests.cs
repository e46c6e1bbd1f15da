/*
 * Tests the clip-cut and transition batches against in-memory fakes of the host timeline. Track
 * holds In/Out frame pairs and applies trims, ripple shifts and clip selection the way the host
 * does. Timeline holds clips and the transitions inserted between them. Cut and Run wrap the batch
 * calls and turn the resulting state into strings, so each assertion compares a single value. Run
 * also writes a journal into a temporary folder, reads back the event names and deletes the folder
 * even when the batch throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace EasyEditor.Tests {
    public class BatchTests {
        // hh:mm:ss:ff at 25 frames per second.
        static string Tc(int frames) { return string.Format("{0:00}:{1:00}:{2:00}:{3:00}", frames / 90000, frames / 1500 % 60, frames / 25 % 60, frames % 25); }

        // One track of clips, given as In and Out frames, as Clip In/Out Cut drives it in EDIUS.
        sealed class Track : IClipCutHost {
            /// <summary>
            /// Each entry is a two-element [In, Out] array in frames. Trim changes these arrays in
            /// place, so the tests read the final state from here.
            /// </summary>
            public readonly List<int[]> Clips = new List<int[]>();
            /// <summary>
            /// Selected indexes the clip the batch is on. Cursor is the playhead frame: Go and Step
            /// set it, and Trim reads it.
            /// </summary>
            public int Selected, Cursor;
            public bool Ripple;
            /// <summary>
            /// Bounds are read in pairs, so Track(0, 100, 100, 250) makes the clips 0-100 and
            /// 100-250.
            /// </summary>
            public Track(params int[] bounds) { for (int i = 0; i < bounds.Length; i += 2) Clips.Add(new[] { bounds[i], bounds[i + 1] }); }
            /// <summary>
            /// In and Out are reported as 25 fps timecodes through Tc. An Out of 250 frames reads
            /// "00:00:10:00", and 3725 frames would read "00:02:29:00".
            /// </summary>
            public ClipSnapshot Read() { var c = Clips[Selected]; return new ClipSnapshot { Name = "Clip " + Selected, In = Tc(c[0]), Out = Tc(c[1]), Ripple = Ripple }; }
            public void Mark() { }
            public void Go(bool end) { Cursor = Clips[Selected][end ? 1 : 0]; }
            public string Position() { return Tc(Cursor); }
            /// <summary>
            /// Moves the playhead by a signed frame count and returns the new timecode, which the
            /// batch can compare with the one before it.
            /// </summary>
            public string Step(int frames) { Cursor += frames; return Tc(Cursor); }
            public void Trim(bool head, bool ripple) {
                // The shift is the distance the trim removes. For a head trim it is Cursor minus
                // In; for a tail trim it is Out minus Cursor. Clip 0-100 with the cursor at 10
                // gives a head shift of 10.
                var c = Clips[Selected]; int shift = head ? Cursor - c[0] : c[1] - Cursor;
                // Only a non-ripple head trim moves In. A rippled head trim and every tail trim
                // shorten Out by the shift, so rippled clips keep their start and close up to the
                // left: 0-100 trimmed at 10 becomes 0-90.
                if (head && !ripple) c[0] = Cursor; else c[1] -= shift;
                // Ripple moves every later clip left by the same shift, so a following 100-200
                // becomes 90-190.
                if (ripple) foreach (var later in Clips.Skip(Selected + 1)) { later[0] -= shift; later[1] -= shift; }
            }
            public void SetRipple(bool value) { Ripple = value; }
            /// <summary>
            /// On the last clip this does nothing, which is what makes the batch at 181 stop after
            /// two clips.
            /// </summary>
            public void Next() { if (Selected + 1 < Clips.Count) Selected++; }
            public void Check() { }
        }

        /// <summary>
        /// The result is the batch's returned count followed by each clip's In-Out. The progress
        /// callback records "done/total" so the test can check how often it was called.
        /// </summary>
        static string Cut(Track track, int frames, int count, bool bothEnds, bool ripple, List<string> progress = null) {
            var options = new ClipCutOptions { Frames = frames, Count = count, BothEnds = bothEnds, Ripple = ripple };
            return ClipCutBatch.Run(options, track, (done, total) => { if (progress != null) progress.Add(done + "/" + total); }) + ": " + string.Join(" ", track.Clips.Select(c => c[0] + "-" + c[1]));
        }

        [Fact]
        public void ClipCutTrimsEachClipAndFollowsTheTrack() {
            var progress = new List<string>();
            // Both ends without ripple: 0-100 loses 10 frames at the head (10-100), then 10 at the
            // tail (10-90); 100-250 becomes 110-240 the same way.
            Assert.Equal("2: 10-90 110-240", Cut(new Track(0, 100, 100, 250), 10, 2, true, false, progress));
            Assert.Equal(new[] { "1/2", "2/2" }, progress);
            var rippled = new Track(0, 100, 100, 200);
            // Tail only with ripple: 0-100 becomes 0-90 and pulls the next clip to 90-190, whose
            // own tail trim gives 90-180.
            Assert.Equal("2: 0-90 90-180", Cut(rippled, 10, 2, false, true));
            Assert.True(rippled.Ripple);
            // Both ends with ripple: the first clip goes 0-90 then 0-80, and the second clip is
            // pulled to 80-180. Its own two trims then give 80-160.
            Assert.Equal("2: 0-80 80-160", Cut(new Track(0, 100, 100, 200), 10, 2, true, true));
            // Next keeps the last clip selected, so the batch ends early.
            Assert.Equal("2: 0-90 100-190", Cut(new Track(0, 100, 100, 200), 10, 5, false, false));
        }

        [Fact]
        public void ClipCutStopsAtClipsItCannotTrimSafely() {
            var shortBoth = new Track(0, 15);
            Assert.Equal("The clip is too short to trim both ends. Batch stopped; review EDIUS before retrying.", Assert.Throws<InvalidOperationException>(() => Cut(shortBoth, 10, 1, true, false)).Message);
            Assert.Equal(new[] { 0, 15 }, shortBoth.Clips[0]);
            Assert.StartsWith("The clip is too short for this frame count.", Assert.Throws<InvalidOperationException>(() => Cut(new Track(50, 58), 10, 1, false, false)).Message);
            // The first clip is trimmed (110-190, checked at 192). Next then selects 0-50, which
            // lies to the left, so the batch stops.
            var backwards = new Track(100, 200, 0, 50);
            Assert.StartsWith("The next clip is not to the right on the same track.", Assert.Throws<InvalidOperationException>(() => Cut(backwards, 10, 2, true, false)).Message);
            Assert.Equal(new[] { 110, 190 }, backwards.Clips[0]);
            Assert.Throws<ArgumentException>(() => Cut(new Track(0, 100), 0, 1, true, false));
        }

        [Fact]
        public void TimecodesOrderAndSingleFrameSteps() {
            // The value is the total seconds times 1000 plus the frame: 1*3600 + 2*60 + 3 = 3723
            // seconds, and 3723*1000 + 4 = 3723004. The semicolon drop-frame separator is
            // accepted.
            Assert.Equal(3723004, ClipCutBatch.Order("01:02:03;04"));
            // A one-digit hour field is refused, and so is minute 60 at 200.
            Assert.Throws<InvalidOperationException>(() => ClipCutBatch.Order("1:02:03:04"));
            Assert.Throws<InvalidOperationException>(() => ClipCutBatch.Order("00:60:00:00"));
            // At 25 fps, frame 24 rolls over to the next second's frame 0, so the step at 202 is
            // one frame back. Frame 20 to the next second at 204 is not one frame.
            Assert.True(ClipCutBatch.SingleFrame("00:00:00:10", "00:00:00:11", 1));
            Assert.True(ClipCutBatch.SingleFrame("00:00:01:00", "00:00:00:24", -1));
            Assert.False(ClipCutBatch.SingleFrame("00:00:00:10", "00:00:00:12", 1));
            Assert.False(ClipCutBatch.SingleFrame("00:00:00:20", "00:00:01:00", 1));
            // Drop-frame: the minute skips frames 0 and 1, but not every tenth minute.
            Assert.True(ClipCutBatch.SingleFrame("00:00:59;29", "00:01:00;02", 1));
            // Minute 10 keeps frames 00 and 01, so 09:59;29 to 10:00;02 spans more than one frame.
            Assert.False(ClipCutBatch.SingleFrame("00:09:59;29", "00:10:00;02", 1));
        }

        // A timeline of clips and the transitions applied between them, as the Transition Studio sees it.
        sealed class Timeline : ITransitionHost {
            /// <summary>
            /// A clip is stored as a ClipSnapshot and a transition as its name string. Read tells
            /// them apart by type.
            /// </summary>
            public readonly List<object> Items = new List<object>();
            public readonly List<string> Applied = new List<string>();
            public int Selected;
            /// <summary>
            /// When set, this name is inserted in place of the requested one, so the readback after
            /// Apply disagrees (used at 258).
            /// </summary>
            public string Shows;
            /// <summary>
            /// Clips are named A, B, C... by pair index, which the expected "&gt; Clip A" texts
            /// rely on.
            /// </summary>
            public Timeline(params int[] bounds) { for (int i = 0; i < bounds.Length; i += 2) Items.Add(new ClipSnapshot { Name = "Clip " + (char)('A' + i / 2), In = Tc(bounds[i]), Out = Tc(bounds[i + 1]) }); }
            public void Check() { }
            public TransitionSelection Read() { var clip = Items[Selected] as ClipSnapshot; return new TransitionSelection { Clip = clip, Effect = clip == null ? (string)Items[Selected] : null }; }
            /// <summary>
            /// The selection is clamped to the list, so moving past either end keeps the edge item
            /// selected.
            /// </summary>
            public void Move(bool right) { Selected = Math.Max(0, Math.Min(Items.Count - 1, Selected + (right ? 1 : -1))); }
            /// <summary>
            /// The transition is inserted right after the selected item, so moving right next lands
            /// on it before the following clip.
            /// </summary>
            public void Apply(string name, ClipSnapshot target) { Applied.Add(name + " > " + target.Name); Items.Insert(Selected + 1, Shows ?? name); }
        }

        static readonly string[] Presets = { "Dissolve", "Wipe", "Push" };

        /// <summary>
        /// The journal is given its own temporary folder. The finally block reads the events and
        /// deletes the folder even when the batch throws, though a throw still propagates and no
        /// events are returned.
        /// </summary>
        static List<string> Run(Timeline timeline, string[] effects, List<string> log, out int done, bool requireFirst = false) {
            string path = Path.Combine(Support.TempFolder(), "journal.jsonl");
            var events = new List<string>();
            try { done = TransitionStudioBatch.Run(effects, Presets, timeline, requireFirst, (d, t) => { }, log.Add, new TransitionJournal(path)); }
            finally {
                // Each journal line is a JSON object. Only its "event" field is kept.
                if (File.Exists(path)) events = File.ReadAllLines(path).Select(l => (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l)["event"]).ToList();
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
            return events;
        }

        [Fact]
        public void OrderedTransitionsAreAppliedInOrderAndVerified() {
            var timeline = new Timeline(0, 100, 100, 200, 200, 300);
            var log = new List<string>(); int done;
            var events = Run(timeline, new[] { "Dissolve", "Wipe" }, log, out done);
            Assert.Equal(2, done);
            Assert.Equal(new[] { "Dissolve > Clip A", "Wipe > Clip B" }, timeline.Applied);
            Assert.Equal(new[] { "Cut 1: Dissolve — verified in EDIUS", "Cut 2: Wipe — verified in EDIUS" }, log);
            // Each cut journals pending, sent and verified between a single start and complete.
            Assert.Equal(new[] { "start", "pending", "sent", "verified", "pending", "sent", "verified", "complete" }, events);
            // At the last clip the list stops early, without repeating.
            var two = new Timeline(0, 100, 100, 200);
            // Two clips hold one cut, so only one of the three presets is applied, and the run
            // still completes.
            Assert.Equal("complete", Run(two, Presets, log, out done).Last());
            Assert.Equal(1, done);
            Assert.Single(two.Applied);
        }

        [Fact]
        public void OrderedTransitionsStopAtAGapAWrongTransitionOrAWrongStart() {
            var log = new List<string>(); int done = 0;
            // The second clip starts at 120, leaving a 20-frame gap after the first.
            var gap = new Timeline(0, 100, 120, 200);
            Assert.Equal("There is a gap after this clip. Close the gap first.", Assert.Throws<InvalidOperationException>(() => Run(gap, new[] { "Wipe" }, log, out done)).Message);
            Assert.Empty(gap.Applied);
            var wrong = new Timeline(0, 100, 100, 200) { Shows = "Push" };
            Assert.Equal("Expected transition 'Dissolve', EDIUS shows 'Push'. Batch stopped.", Assert.Throws<InvalidOperationException>(() => Run(wrong, new[] { "Dissolve" }, log, out done)).Message);
            // With requireFirst, a first clip that starts at frame 50 rather than 0 is refused.
            Assert.Throws<InvalidOperationException>(() => Run(new Timeline(50, 100, 100, 200), new[] { "Wipe" }, log, out done, true));
            var onTransition = new Timeline(0, 100) { Selected = 0 };
            // A transition placed first and selected makes Read return an effect, so the batch
            // refuses to start.
            onTransition.Items.Insert(0, "Push");
            Assert.Equal("Select ONE VIDEO clip, not the transition 'Push'.", Assert.Throws<InvalidOperationException>(() => Run(onTransition, new[] { "Wipe" }, log, out done)).Message);
            // None of the failing runs wrote a log line.
            Assert.Empty(log);
        }

        [Fact]
        public void TransitionPlansNeedEachPresetListedOnce() {
            // The plan keeps the requested order, not the preset order.
            Assert.Equal(new[] { "Wipe", "Dissolve" }, TransitionStudioBatch.Plan(new[] { "Wipe", "Dissolve" }, Presets));
            Assert.Throws<ArgumentException>(() => TransitionStudioBatch.Plan(null, Presets));
            Assert.Throws<ArgumentException>(() => TransitionStudioBatch.Plan(new string[0], Presets));
            Assert.Throws<ArgumentException>(() => TransitionStudioBatch.Plan(new[] { " " }, Presets));
            Assert.Throws<InvalidOperationException>(() => TransitionStudioBatch.Plan(new[] { "Sepia" }, Presets));
            // A preset list that names the same preset twice is refused.
            Assert.Throws<InvalidOperationException>(() => TransitionStudioBatch.Plan(new[] { "Wipe" }, new[] { "Wipe", "Wipe" }));
        }
    }
}
