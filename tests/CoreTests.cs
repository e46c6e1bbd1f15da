/*
 * Tests standalone helpers: profile persistence, the runner's guards, key input plans, cleanup
 * command plans, effect-name resolution, product encoding and atomic writes, PC ids, the command
 * table and host build checks. Most tests call static methods directly with recording lambdas in
 * place of host calls. The profile test overwrites the real profile file, so it backs the file up
 * first and restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace EasyEditor.Tests {
    public class CoreTests {
        [Fact]
        public void ProfileKeepsTheDelayAndTheKeyboardProfile() {
            // The saved bytes are written back afterwards, or the file is deleted when none
            // existed before.
            byte[] saved = File.Exists(Profile.PathName) ? File.ReadAllBytes(Profile.PathName) : null;
            try {
                var profile = new Profile { Delay = 900, Bindings = { new Binding { Id = "save", Keys = "^+{F2}" }, new Binding { Id = "undo", Keys = "" } } };
                profile.Save();
                var loaded = Profile.Load();
                Assert.Equal(900, loaded.Delay);
                // A binding wins, even an empty one; without one the command's default applies.
                Assert.Equal("^+{F2}", loaded.Key(Commands.Get("save")));
                Assert.Equal("", loaded.Key(Commands.Get("undo")));
                Assert.Equal("^y", loaded.Key(Commands.Get("redo")));
                // Truncated XML makes Load fall back to the default delay of 350 rather than
                // throwing.
                File.WriteAllText(Profile.PathName, "<Profile><Delay>oops");
                Assert.Equal(350, Profile.Load().Delay);
            } finally {
                if (saved != null) File.WriteAllBytes(Profile.PathName, saved); else File.Delete(Profile.PathName);
            }
        }

        [Fact]
        public void AnEdiusCommandWithoutEdiusStopsAtConnectAndFreesTheRunner() {
            var log = new List<string>();
            var runner = new Runner(new Profile(), log.Add);
            bool ran = false;
            // With no host running, Run throws before it invokes the action.
            var error = Assert.Throws<InvalidOperationException>(() => runner.Run(() => ran = true));
            Assert.StartsWith("Open EDIUS X (10) or EDIUS 11 and a project first.", error.Message);
            Assert.False(ran);
            // Busy is cleared again after the failed run, so the runner can be used again.
            Assert.False(runner.Busy);
            // The access guard runs first, and a second run is refused while one is busy.
            runner.AccessGuard = () => throw new InvalidOperationException("Demo ended.");
            Assert.Equal("Demo ended.", Assert.Throws<InvalidOperationException>(() => runner.Run(() => ran = true)).Message);
            // Setting Busy directly simulates an operation already in progress.
            runner.Busy = true;
            Assert.Equal("An operation is already running.", Assert.Throws<InvalidOperationException>(() => runner.Run(() => ran = true)).Message);
            Assert.False(ran);
            Assert.Empty(log);
        }

        [Fact]
        public void KeyPlansPressModifiersAroundTheRepeatedKey() {
            // Ctrl and Shift are pressed once around the key, and the repeat count 2 yields two
            // press/release pairs of Right.
            var plan = KeyInjector.Plan("^+{RIGHT 2}");
            Assert.Equal(new ushort[] { 0x11, 0x10, 0x27, 0x27, 0x27, 0x27, 0x10, 0x11 }, plan.Select(k => k.Data.Keyboard.Vk).ToArray());
            // Down, down, then each Right down/up with the extended flag, then the modifiers up.
            Assert.Equal(new uint[] { 0, 0, 1, 3, 1, 3, 2, 2 }, plan.Select(k => k.Data.Keyboard.Flags).ToArray());
            Assert.All(plan, k => Assert.Equal(1u, k.Type));
            // A repeated modifier is pressed only once, and key names in braces are accepted in
            // lower case.
            Assert.Equal(new ushort[] { 0x12, 0x7A, 0x7A, 0x12 }, KeyInjector.Plan("%%{f11}").Select(k => k.Data.Keyboard.Vk).ToArray());
            // Enter is not extended, so its press and release carry only 0 and 2.
            Assert.Equal(new uint[] { 0, 2 }, KeyInjector.Plan("{ENTER}").Select(k => k.Data.Keyboard.Flags).ToArray());
            // Refused specs: empty, a modifier alone, empty braces, unknown keys, repeat counts of
            // 0 or above 200, an extra number, bare letters, and text over 100 characters.
            foreach (string bad in new[] { "", "^", "{}", "{F25}", "{WHATEVER}", "{RIGHT 0}", "{RIGHT 201}", "{RIGHT 2 3}", "ab", new string('x', 101) })
                Assert.Throws<ArgumentException>(() => KeyInjector.Plan(bad));
            // SendInput accepts only the size of a real INPUT.
            Assert.Equal(IntPtr.Size == 8 ? 40 : 28, Marshal.SizeOf(typeof(Native.KeyInput)));
        }

        [Fact]
        public void CleanupPlansPreflightBothPathsAndSelectBeforeTheCommand() {
            var calls = new List<string>();
            TimelineCleanupPlan.Run("rippleDelete", "Selected track clips", p => calls.Add("preflight " + p), p => calls.Add("send " + p), () => calls.Add("check"));
            // The check runs before preflight, and both paths are preflighted before anything is
            // sent. The select path is sent before the command, with a check before each send.
            Assert.Equal(new[] { "check", "preflight edit/ripple delete", "preflight edit/select/selected track", "check", "send edit/select/selected track", "check", "send edit/ripple delete" }, calls);
            calls.Clear();
            TransitionCleanupPlan.Run("Selected transition", p => calls.Add("preflight " + p), p => calls.Add("send " + p), () => calls.Add("check"));
            Assert.Equal(new[] { "check", "preflight edit/delete parts/transition/all", "check", "send edit/delete parts/transition/all" }, calls);
            calls.Clear();
            // A path EDIUS lacks stops the plan before anything is sent.
            Assert.Throws<InvalidOperationException>(() => TransitionCleanupPlan.Run("All timeline clips", p => { if (p.StartsWith("edit/select")) throw new InvalidOperationException(); }, p => calls.Add(p), () => { }));
            Assert.Empty(calls);
            // Link works only on the current selection, so the whole-timeline scope is refused
            // with this message.
            Assert.Equal("This command uses the current selection.", Assert.Throws<ArgumentException>(() => TimelineCleanupPlan.Run("link", "All timeline clips", calls.Add, calls.Add, () => { })).Message);
            Assert.Throws<ArgumentException>(() => TimelineCleanupPlan.Run("export", "Selected clips", calls.Add, calls.Add, () => { }));
            Assert.Throws<ArgumentException>(() => TimelineCleanupPlan.Run("both", "Selected transition", calls.Add, calls.Add, () => { }));
            Assert.Throws<ArgumentException>(() => TransitionCleanupPlan.Run("Selected clips", calls.Add, calls.Add, () => { }));
            Assert.Empty(calls);
        }

        [Fact]
        public void PanelEffectsResolveToOneListedNameEach() {
            // Mosaic is listed twice, which makes that name ambiguous at 365.
            var listed = new[] { "Blur", "Glow", "Mosaic", "Glow 2", "Mosaic" };
            // A typed name wins over the chosen list; a blank typed name falls back to the list,
            // as at 363.
            Assert.Equal(new[] { "Blur" }, PanelEffectPlan.Resolve(listed, new[] { "Glow" }, "Blur"));
            Assert.Equal(new[] { "Glow", "Glow 2" }, PanelEffectPlan.Resolve(listed, new[] { "Glow", "Glow 2" }, " "));
            Assert.Throws<InvalidOperationException>(() => PanelEffectPlan.Resolve(listed, null, null));
            Assert.Throws<InvalidOperationException>(() => PanelEffectPlan.Resolve(listed, null, "Mosaic"));
            Assert.Throws<InvalidOperationException>(() => PanelEffectPlan.Resolve(listed, null, "Sepia"));
            // A tab inside a name is refused even when that name is listed.
            Assert.Throws<InvalidOperationException>(() => PanelEffectPlan.Resolve(new[] { "A\tB" }, new[] { "A\tB" }, null));
        }

        [Fact]
        public void ProductEncodingAndAtomicWrite() {
            // Lengths 0 to 5 cover every remainder modulo 3, so every padding case is exercised
            // and no '=' may appear.
            for (int length = 0; length < 6; length++) {
                byte[] data = Enumerable.Range(250, length).Select(i => (byte)i).ToArray();
                string text = Product.B64(data);
                Assert.DoesNotContain("=", text);
                if (length > 0) Assert.Equal(data, Product.UnB64(text));
            }
            // 0xFBFF splits into the 6-bit groups 62, 63 and 60, which map to '-', '_' and '8' in
            // the URL-safe alphabet.
            Assert.Equal("-_8", Product.B64(new byte[] { 0xFB, 0xFF }));
            // The decoder refuses empty input, '+', padding and spaces.
            foreach (string bad in new[] { "", "a+b", "ab==", "a b" }) Assert.Throws<FormatException>(() => Product.UnB64(bad));
            string folder = Support.TempFolder(), path = Path.Combine(folder, "sub", "file.dat");
            Product.AtomicWrite(path, new byte[] { 1 });
            Product.AtomicWrite(path, new byte[] { 2, 3 });
            Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes(path));
            // After the second write only the target file remains in the folder, with the newer
            // contents.
            Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PcIdsCommandsAndEdiusBuilds() {
            string id = "ee2-" + string.Concat(Enumerable.Repeat("ab12 ", 16));
            // The prefix and spaces are dropped and the rest is upper-cased, leaving 64
            // hexadecimal characters.
            Assert.Equal(string.Concat(Enumerable.Repeat("AB12", 16)), Machine.Normalize(id));
            Assert.Equal("EE2-" + string.Join("-", Enumerable.Repeat("AB12", 16)), Machine.Display(id));
            // Too few digits are refused, and 394 refuses characters that are not hexadecimal.
            Assert.Throws<FormatException>(() => Machine.Normalize("EE2-AB12"));
            Assert.Throws<FormatException>(() => Machine.Normalize(new string('G', 64)));
            Assert.Equal(53253, Commands.Get("save").NativeId);
            // Every command id is unique, so Get can resolve each one unambiguously.
            Assert.Equal(Commands.All.Length, Commands.All.Select(c => c.Id).Distinct().Count());
            Assert.Throws<InvalidOperationException>(() => Commands.Get("nothing"));
            Assert.True(EdiusBuild.Accepted(10) && EdiusBuild.Accepted(11) && !EdiusBuild.Accepted(12));
            Assert.Equal("EDIUS X", EdiusBuild.Family(10));
            Assert.Throws<ArgumentException>(() => EdiusBuild.Family(9));
            // Only this exact build counts as evidence; the next build number does not.
            Assert.True(EdiusBuild.HasLiveCutEvidence("11.5.1.22362"));
            Assert.False(EdiusBuild.HasLiveCutEvidence("11.5.1.22363"));
            // The pairs (0, 11) and (10, 10) pass, while (0, 10) and (10, 11) throw.
            EdiusBuild.Calibration(0, 11);
            EdiusBuild.Calibration(10, 10);
            Assert.Throws<InvalidOperationException>(() => EdiusBuild.Calibration(0, 10));
            Assert.Throws<InvalidOperationException>(() => EdiusBuild.Calibration(10, 11));
        }
    }
}
