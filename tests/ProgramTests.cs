/*
 * Drives the editor's window, layout helper, command-line modes and bridge as a user or caller
 * would, on a machine where the Windows PC identity cannot be read. The window tests show an
 * EditorForm and pump messages with Application.DoEvents. They find controls through the recursive
 * Find helper by type and by text or accessible name. The command-line test runs the editor
 * executable through Support.Run. It also calls Main in-process by reflection while another thread
 * holds the single-instance mutex, and restores the customer name it overwrote.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EasyEditor.Tests {
    public class ProgramTests {
        /// <summary>
        /// A depth-first search in child order: each child is tested before its own children, the
        /// first match wins, and the result is null when nothing matches.
        /// </summary>
        static T Find<T>(Control root, Func<T, bool> match) where T : Control {
            foreach (Control child in root.Controls) {
                if (child is T found && match(found)) return found;
                var inner = Find(child, match);
                if (inner != null) return inner;
            }
            return null;
        }

        [Fact]
        public void MainWindowOpensOnTheLicencePageAndBuildsEveryPage() {
            using (var form = new EditorForm(false)) {
                form.Show();
                // Lets the form handle its pending layout and paint messages before the controls
                // are searched.
                Application.DoEvents();
                var tool = Find<DarkSelect>(form, x => x.StableAccessibleName == "Choose editing tool");
                // No PC identity here: the demo is blocked, so the window opens on the Licence page.
                Assert.Equal("Licence", tool.Text);
                // These texts show the window reporting the unreadable PC identity and the F8
                // hotkey already taken, instead of failing to open.
                Assert.NotNull(Find<TextBox>(form, x => x.Text == "Windows PC identity could not be read."));
                Assert.NotNull(Find<Label>(form, x => x.Text == "F8 is in use by another app. The Stop button remains available."));
                Assert.Equal(12, tool.Choices.Length);
                foreach (string page in tool.Choices) {
                    // Each of the twelve pages must open, become the selected tool and have at
                    // least one card or accent panel.
                    form.PreviewPage(page);
                    Application.DoEvents();
                    Assert.Equal(page, tool.Text);
                    Assert.NotNull(Find<Panel>(form, x => x is CardPanel || x is AccentPanel));
                }
                form.Close();
            }
        }

        [Fact]
        public void PagesStayPutWhileTheStabilizerCheckRuns() {
            using (var form = new EditorForm(false)) {
                form.Show();
                form.PreviewPage("Stabilizer");
                Application.DoEvents();
                var tool = Find<DarkSelect>(form, x => x.StableAccessibleName == "Choose editing tool");
                var check = Find<Button>(form, x => x.Text == "Check Stabilizer availability");
                // Starts the availability check. Switching pages is ignored while the check runs.
                check.PerformClick();
                // The check's worker ends on the UI thread, so it is still running until messages are pumped.
                form.PreviewPage("Studio");
                Assert.Equal("Stabilizer", tool.Text);
                while (!check.Enabled) Application.DoEvents();
                Application.DoEvents();
                form.PreviewPage("Studio");
                Assert.Equal("Studio", tool.Text);
                form.Close();
            }
        }

        [Fact]
        public void ResponsiveCardPutsCaptionsAboveFieldsAndWideControlsOnTheirOwnRows() {
            // A scale of 1 keeps the pixel sizes given below unchanged.
            Theme.UiScale = 1;
            var card = new CardPanel { Width = 660, Height = 300 };
            card.Controls.Add(Theme.Label("Heading", 20, 15, 620, 27));
            card.Controls.Add(Theme.Label("Description", 20, 47, 620, 40));
            var caption = Theme.Label("DELAY", 20, 94, 160, 20);
            var number = Theme.Number(20, 120, 150, 3000, 350);
            var button = Theme.Button("Save", 200, 120, 120);
            var list = new ListBox { Location = new Point(20, 170), Size = new Size(300, 100) };
            card.Controls.AddRange(new Control[] { caption, number, button, list });
            // Laid out at 400 wide, narrower than the card's 660, so the caption moves above its
            // field and the list takes its own row.
            new ResponsiveCard(card).Layout(400);
            Assert.Equal(number.Left, caption.Left);
            Assert.True(caption.Bottom <= number.Top);
            // The list is full width, below the row of the field and the button.
            Assert.Equal(new Rectangle(16, list.Top, 368, list.Height), list.Bounds);
            Assert.True(list.Top >= Math.Max(number.Bottom, button.Bottom));
            Assert.True(card.Height >= list.Bottom);
        }

        [Fact]
        public void CommandLineModesWriteTheirFiles() {
            // The current customer name is read first so that the finally block can put it back.
            string folder = Support.TempFolder(), saved = CustomerDetails.Read();
            try {
                string report = Path.Combine(folder, "report.md");
                Assert.Equal(0, Support.Run(Support.Editor, "--compatibility-report", report).Code);
                Assert.Contains("- Open EDIUS X (10) or EDIUS 11 and a project first.", File.ReadAllText(report));

                CustomerDetails.Save("  Test Studio Ltd  ");
                string name = Path.Combine(folder, "name.txt");
                // The name was saved with surrounding spaces and must come back trimmed.
                Assert.Equal(0, Support.Run(Support.Editor, "--customer-name-report", name).Code);
                Assert.Equal("Test Studio Ltd", File.ReadAllText(name));

                string key = Path.Combine(folder, "key.txt"), error = Path.Combine(Support.Folder, "startup-error.txt");
                File.WriteAllText(key, "EE2.not.a-key");
                // Removing the old error file makes the check below read only what this activation
                // wrote.
                File.Delete(error);
                // A malformed key fails with exit code 1, records the exception type in
                // startup-error.txt and writes no licence file.
                Assert.Equal(1, Support.Run(Support.Editor, "--activate", key).Code);
                Assert.Contains("InvalidOperationException", File.ReadAllText(error));
                Assert.False(File.Exists(Licensing.LicensePath));

                string picture = Path.Combine(folder, "preview.png");
                Assert.Equal(0, Support.Run(Support.Editor, "--render-preview", picture, "Clip In/Out Cut").Code);
                using (var image = Image.FromFile(picture)) Assert.True(image.Width > 300 && image.Height > 300);

                // With the editor already open for this user, the preview fails instead of exiting 0 with no file.
                string second = Path.Combine(folder, "second.png");
                // Main is non-public, so reflection calls it in this process and hands back its
                // exit code.
                var main = typeof(EditorForm).Assembly.GetType("EasyEditor.EditorProgram").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                using (var open = new ManualResetEvent(false))
                using (var done = new ManualResetEvent(false)) {
                    // A mutex belongs to the thread that takes it, so a separate thread creates
                    // the mutex and later releases it. The open event signals that the mutex is
                    // held before Main runs, and done keeps it held until Main has returned.
                    var editor = new Thread(() => { using (var mutex = new Mutex(true, "Local\\EasyEditor2_" + Environment.UserName)) { open.Set(); done.WaitOne(); mutex.ReleaseMutex(); } });
                    editor.Start(); open.WaitOne();
                    try { Assert.Equal(1, main.Invoke(null, new object[] { new[] { "--render-preview", second } })); }
                    finally { done.Set(); editor.Join(); }
                }
                Assert.False(File.Exists(second));
                Assert.Contains("already open", File.ReadAllText(error));
            } finally {
                Support.RestoreCustomerName(saved);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheBridgeStopsAtThePcIdentityAndReportsIt() {
            // UiBridge starts the real bridge from beside this assembly; stabilize needs the licence
            // check, which stops at Machine.Id() here.
            var error = Assert.Throws<InvalidOperationException>(() => UiBridge.Run("stabilize", ""));
            Assert.Equal("Windows PC identity could not be read.", error.Message);
            // Started directly with no arguments, the bridge exits with code 1, writes its message
            // to standard error and writes nothing to standard output.
            var run = Support.Run(Path.Combine(Support.Folder, "Easy Editor Bridge.exe"));
            Assert.Equal(1, run.Code);
            Assert.Equal("Launch effects through Easy Editor 2.0.", run.Error.Trim());
            Assert.Equal("", run.Output);
        }
    }
}
