/*
 * Builds the main editor window: a top bar with the licence badge and tool selector, a footer with
 * the primary and stop buttons, and a scrolling stack of cards that ShowPage throws away and
 * rebuilds for each tool page. Button handlers hand slow work to StartWorker, mostly through
 * RunEdit, which runs it on a background thread. Shared flags block page changes and second
 * operations while work runs: operationPending, effectsLoading and the runner and stabilizer Busy
 * states. Log carries messages from any thread to the status label and to the activity box on
 * pages that create one. A one-second timer re-reads access, and losing access stops work and
 * later moves the window to the Licence page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.InteropServices;

namespace EasyEditor
{
    /// <summary>
    /// Single-window shell. It also owns the lifetime of the converter window it opens and of the
    /// F8 hotkey it registers.
    /// </summary>
    public sealed class EditorForm : Form
    {
        /// <summary>
        /// sidebar holds the brand, licence badge and tool selector. body hosts the scrolling card
        /// stack that each page fills.
        /// </summary>
        Panel sidebar, body;
        DarkSelect toolSelect; Button primaryAction, globalStop, transitionStart;
        /// <summary>
        /// syncingTool is raised around code that sets the selector itself, so its change handler
        /// does not start a second ShowPage. pageBuilding stops FitCards from running while a page
        /// is half built. layoutChrome re-fits the footer and header controls to the current
        /// widths.
        /// </summary>
        string activePage = "Studio"; bool syncingTool; bool pageBuilding; Action layoutChrome;
        /// <summary>
        /// Holds one wrapper per top-level card of the current page. It is cleared and refilled on
        /// every ShowPage.
        /// </summary>
        readonly List<ResponsiveCard> responsiveCards = new List<ResponsiveCard>();
        FlowLayoutPanel stack; Label title, subtitle, status, licenseBadge, connectionBadge;
        RichTextBox activity;
        /// <summary>
        /// effectsLoading also serves as the busy flag for preset loading, starting-clip checks and
        /// timeline calibration, not only for effect lists. operationPending is set by RunEdit and
        /// some handlers, and StartWorker's finally block clears it on the UI thread.
        /// </summary>
        Runner runner; ClipStabilizer clipStabilizer; Profile profile; bool effectsLoading; bool operationPending;
        /// <summary>
        /// Written by the UI thread in StopAll and read by the worker thread inside the calibration
        /// wait predicate, hence volatile.
        /// </summary>
        volatile bool cancelFocusCapture;
        /// <summary>
        /// machine stays empty when reading the PC ID fails. hardwareError then holds the reason,
        /// and the Licence page shows it in place of the ID.
        /// </summary>
        string machine = "", hardwareError = ""; LicenseInfo license;
        Dictionary<string, Button> nav = new Dictionary<string, Button>();
        bool fittingCards; CompressorForm compressorWindow;
        /// <summary>
        /// Polled without waiting in AccessTick. When it is signalled and nothing is running, the
        /// window comes forward and opens the converter.
        /// </summary>
        internal System.Threading.EventWaitHandle ConverterRequests;
        readonly IEditorAccess accessService;
        /// <summary>
        /// access is the last status read from accessService. demoDetail and demoStart point at
        /// controls on the current demo card. Those controls are disposed on every page change, so
        /// users check IsDisposed before touching them.
        /// </summary>
        EditorAccessStatus access; System.Windows.Forms.Timer demoTimer; Label demoDetail; bool expiryNotice; bool demoStarting; Button demoStart;

        /// <summary>
        /// The public constructor supplies the default EditorAccess service. The internal overload
        /// accepts any IEditorAccess, for example an online one.
        /// </summary>
        public EditorForm(bool rememberWindow = true) : this(rememberWindow, new EditorAccess())
        {
        }

        /// <summary>
        /// Order matters here. UiScale is set before the first Px call. The runner and stabilizer
        /// exist before any page can use them. RefreshLicence fills access before ShowPage, because
        /// DemoCard and the Studio hero read access.Demo.
        /// </summary>
        internal EditorForm(bool rememberWindow, IEditorAccess service)
        {
            accessService = service;
            Theme.ReadableUi = true;
            // Scale comes from the desktop DPI and never drops below 1. At 144 DPI it is 1.5, so
            // Px(540) becomes 810.
            using (var measure = Graphics.FromHwnd(IntPtr.Zero))
                Theme.UiScale = Math.Max(1f, measure.DpiX / 96f);
            var workingArea = Screen.PrimaryScreen.WorkingArea;
            // Height is 900 scaled pixels, capped to fit the working area with a 40-pixel margin.
            // At scale 1 on a 700-pixel working area it becomes 660.
            Theme.Form(this, "Easy AI Editor 2.0", Px(540), Math.Min(Px(900), workingArea.Height - Px(40)));
            MinimumSize = new Size(Px(410), Px(560)); KeyPreview = true;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(workingArea.Left + Px(20), workingArea.Top + Px(20));
            // Restore runs after the default placement, so a saved placement wins over the
            // top-left default.
            if (rememberWindow) EditorWindowPreferences.Restore(this);
            // The selector lists these names in this order. ShowPage picks the builder by exact
            // string comparison, and any name it does not match falls through to Profiles.
            var pages = new[] { "Studio", "Effects", "Transitions", "Clip In/Out Cut", "Stabilizer", "Timeline cleanup", "Project & sequence", "Speed & freeze", "Export & panels", "Licence", "Profiles", "AI Video Convertor" };
            sidebar = new Panel { Dock = DockStyle.Top, Height = Px(115), BackColor = Theme.Side };
            Controls.Add(sidebar);
            var brandImage = IconArt.AppBitmap(64); var brand = new PictureBox { Location = new Point(Px(15), Px(10)), Size = new Size(Px(42), Px(42)), Image = brandImage, SizeMode = PictureBoxSizeMode.Zoom };
            // The PictureBox does not own its Image, so the bitmap is disposed together with the
            // control. It is held here, because Mono's PictureBox drops its Image before Disposed.
            brand.Disposed += delegate { brandImage.Dispose(); };
            sidebar.Controls.Add(brand);
            var name = Theme.Label("EASY AI EDITOR 2.0", Px(67), Px(10), Px(330), Px(30), 18, Theme.Cyan, FontStyle.Bold);
            sidebar.Controls.Add(name);
            licenseBadge = Theme.Label("CHECKING LICENCE", Px(68), Px(43), Px(340), Px(22), 11.5f, Theme.Muted, FontStyle.Regular); sidebar.Controls.Add(licenseBadge);
            toolSelect = Theme.Combo(pages, Px(15), Px(73), Px(470)); toolSelect.Height = Px(36);
            toolSelect.StableAccessibleName = "Choose editing tool"; toolSelect.AccessibleName = "Choose editing tool";
            toolSelect.UseToolIcons();
            sidebar.Controls.Add(toolSelect);
            // The guard skips selector changes made by ShowPage itself. Only user choices rebuild
            // the page.
            toolSelect.SelectedIndexChanged += delegate { if (!syncingTool) ShowPage(pages[toolSelect.SelectedIndex]); };
            var footer = new Panel { Dock = DockStyle.Bottom, Height = Px(103), BackColor = Theme.Side };
            Controls.Add(footer);
            primaryAction = Theme.Button("Start transitions", Px(15), Px(9), Px(240), true); primaryAction.Height = Px(43);
            // The footer button only forwards a click to the Transitions page's start button. On
            // every other page transitionStart is null or disposed, so the click does nothing.
            primaryAction.Click += delegate { if (transitionStart != null && !transitionStart.IsDisposed) transitionStart.PerformClick(); };
            footer.Controls.Add(primaryAction);
            globalStop = Theme.Button("STOP / F8", Px(270), Px(9), Px(235), false); globalStop.Height = Px(43);
            globalStop.ForeColor = Theme.Red;
            globalStop.Click += delegate { StopAll(); }; footer.Controls.Add(globalStop);
            status = Theme.Label("Starting Easy Editor...", Px(15), Px(61), Px(470), Px(35), 11.5f, Theme.Muted, FontStyle.Regular);
            footer.Controls.Add(status);
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            Controls.Add(right);
            // Bringing the Fill panel to the front makes docking place it last. It then takes only
            // the space left between the top and bottom panels.
            right.BringToFront();
            var header = new Panel { Dock = DockStyle.Top, Height = Px(82) };
            right.Controls.Add(header);
            title = Theme.Label("Your editing, accelerated.", Px(15), Px(12), Px(475), Px(33), 20, null, FontStyle.Bold);
            subtitle = Theme.Label("Choose a tool above. Resize this window to fit your workspace.", Px(15), Px(49), Px(475), Px(28), 11.5f, Theme.Muted, FontStyle.Regular);
            header.Controls.Add(title); header.Controls.Add(subtitle);
            // This label is a 1x1 placeholder and is never added to a container here. Studio
            // replaces it with a visible badge, and Connect writes to whichever label is current.
            connectionBadge = Theme.Label("EDIUS X / 11 / NOT CONNECTED", 0, 0, 1, 1, 11.5f, Theme.Muted, FontStyle.Regular);
            body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Px(10), 0, Px(10), Px(10)) }; right.Controls.Add(body);
            body.BringToFront();
            stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Bg };
            body.Controls.Add(stack);
            // Worked example at scale 1 with a 540-pixel footer: w is 510. On Transitions the
            // primary button is 250 wide, and Stop starts at 275 with width 250. On other pages
            // Stop starts at 15 and spans all 510.
            layoutChrome = delegate { toolSelect.Width = Math.Max(Px(250), sidebar.ClientSize.Width - Px(30)); int w = footer.ClientSize.Width - Px(30); primaryAction.Visible = activePage == "Transitions"; primaryAction.Width = (w - Px(10)) / 2; globalStop.Left = primaryAction.Visible ? primaryAction.Right + Px(10) : Px(15); globalStop.Width = primaryAction.Visible ? primaryAction.Width : w; status.Width = w; title.Width = header.ClientSize.Width - Px(30); subtitle.Width = title.Width; };
            sidebar.Resize += delegate { layoutChrome(); }; footer.Resize += delegate { layoutChrome(); }; header.Resize += delegate { layoutChrome(); };
            // Cards are refitted on both Resize and Layout. FitCards' own guard prevents re-entry
            // when a card's layout raises another stack Layout.
            stack.Resize += delegate { FitCards(); }; stack.Layout += delegate { FitCards(); }; layoutChrome();
            // The saved delay is clamped to 150–3000 ms, the same range the Profiles page allows.
            // A hand-edited value of 50 becomes 150.
            profile = Profile.Load(); profile.Delay = Math.Max(150, Math.Min(3000, profile.Delay));
            runner = new Runner(profile, Log);
            runner.AccessGuard = RequireAccess;
            clipStabilizer = new ClipStabilizer(Log);
            // A failed hardware read does not stop startup. It leaves machine empty, and Activate
            // and Copy PC ID check for that.
            try { machine = Machine.Id(); } catch (Exception ex) { hardwareError = ex.Message; }
            RefreshLicence();
            // An expired or blocked demo opens straight on the Licence page. Any other state opens
            // on Studio.
            ShowPage(access.Demo != null && (access.Demo.Mode == DemoMode.Expired || access.Demo.Mode == DemoMode.Blocked) ? "Licence" : "Studio");
            Log(HasAccess ? "Ready. Open a project and connect to EDIUS X / 11." : AccessText);
            StartAccessMonitor();
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // Closing while anything runs cancels the close and sends a stop. The user closes
                // again once work ends, and only a successful close saves the window placement.
                if (operationPending || effectsLoading || runner.Busy || clipStabilizer.Busy || (compressorWindow != null && compressorWindow.IsRunning))
                {
                    StopAll(); e.Cancel = true;
                    MessageBox.Show(this, "Stop requested. Wait for the current operation to finish, then close the app.", "Easy AI Editor 2.0");
                }
                else if (rememberWindow) EditorWindowPreferences.Save(this);
            };
            // Registration waits for Shown so that Handle exists. Id 82 must match the WndProc
            // check and the unregister call. If registration fails, only the on-screen Stop
            // buttons remain.
            Shown += delegate { if (!Native.RegisterHotKey(Handle, 82, 0x4000, 0x77)) Log("F8 is in use by another app. The Stop button remains available."); };
            FormClosed += delegate { Native.UnregisterHotKey(Handle, 82); };
        }

        /// <summary>
        /// Sets cancelFocusCapture first so a pending timeline calibration ends, then stops the
        /// runner and the stabilizer. It asks any open converter window to stop as well.
        /// </summary>
        void StopAll()
        {
            cancelFocusCapture = true;
            runner.Stop(); clipStabilizer.Stop();
            if (compressorWindow != null && !compressorWindow.IsDisposed) compressorWindow.RequestStop();
        }

        /// <summary>
        /// Uses Math.Round's default midpoint-to-even rounding. At scale 1.25, Px(10) gives 12
        /// because 12.5 rounds to even, while Px(15) gives 19.
        /// </summary>
        static int Px(int n) { return (int)Math.Round(n * Theme.UiScale); }

        /// <summary>
        /// Both flags guard this method. pageBuilding skips it during a rebuild, and fittingCards
        /// stops card layout from re-entering it.
        /// </summary>
        void FitCards()
        {
            if (pageBuilding || fittingCards) return;
            fittingCards = true;
            try
            {
                // Leaves room for a vertical scrollbar and 8 spare pixels, with a floor of 240
                // scaled pixels. At scale 1, a 520-wide stack with a 17-pixel scrollbar gives 495.
                int width = Math.Max(Px(240), stack.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - Px(8));
                foreach (ResponsiveCard card in responsiveCards) card.Layout(width);
            }
            finally { fittingCards = false; }
        }

        protected override void WndProc(ref Message m)
        {
            // Stops everything only for the message carrying hotkey id 82, as registered on Shown.
            // Every message still goes to the base handler.
            if (m.Msg == 0x0312 && m.WParam.ToInt32() == 82) StopAll();
            base.WndProc(ref m);
        }

        void RefreshLicence() { RefreshAccess(); }

        /// <summary>
        /// Callable from any thread. Off the UI thread it queues itself through BeginInvoke and
        /// returns at once. Once the form is disposed, messages are dropped. The status label keeps
        /// only the latest text, while the activity box appends timestamped lines.
        /// </summary>
        void Log(string text)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), text); return; }
            status.Text = text;
            if (activity != null && !activity.IsDisposed)
            {
                activity.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
                activity.ScrollToCaret();
            }
        }

        /// <summary>
        /// Cards use unscaled pixel positions and are at least 580 wide. The heading is child 0 and
        /// the description is child 1, and several pages resize or keep Controls[1] on that basis.
        /// Cards appear in the stack in call order.
        /// </summary>
        CardPanel Card(string heading, string description, int height)
        {
            var card = new CardPanel { Height = height, Width = Math.Max(580, stack.ClientSize.Width - 22), Margin = new Padding(0, 0, 0, 14) };
            card.Controls.Add(Theme.Label(heading, 20, 15, card.Width - 40, 27, 13, null, FontStyle.Bold));
            card.Controls.Add(Theme.Label(description, 20, 47, card.Width - 40, 40, 9f, Theme.Muted, FontStyle.Regular));
            stack.Controls.Add(card);
            return card;
        }

        void AddCommand(Panel card, string id, int x, int y, int width = 180, bool primary = false, string scope = null)
        {
            // The label comes from the Commands registry. A destructive command gets a
            // confirmation text naming its scope, or "currently selected clips" when no scope is
            // given. Scope selection and the command run inside the same runner action.
            Button b = Theme.Button(Commands.Get(id).Label, x, y, width, primary);
            card.Controls.Add(b);
            b.Click += delegate { RunEdit(delegate { if (scope != null) runner.SelectScope(scope); runner.Command(id); }, Commands.Get(id).Destructive ? Commands.Get(id).Label + " • " + (scope ?? "currently selected clips") : null); };
        }

        /// <summary>
        /// Refuses to start while any operation runs. It then checks access, which may switch to
        /// the Licence page, and asks for confirmation when deletion text is given.
        /// operationPending is raised before the thread starts and cleared by StartWorker.
        /// </summary>
        void RunEdit(Action action, string deletion = null)
        {
            if (operationPending || effectsLoading || runner.Busy || clipStabilizer.Busy) { Log("An operation is already running. Use Stop or F8."); return; }
            if (!EnsureAccess()) return;
            if (deletion != null && MessageBox.Show(this, deletion + "?\n\nReview the active EDIUS sequence and selection first. This affects timeline edits, not source media files.", "Easy AI Editor 2.0", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            operationPending = true; StartWorker(delegate { runner.Run(action); });
        }

        /// <summary>
        /// Any exception from the action is logged, not thrown. The finally block queues a
        /// UI-thread reset of operationPending and re-enables the nav buttons, but only while the
        /// form is still alive.
        /// </summary>
        void StartWorker(Action action)
        {
            var t = new Thread(delegate() { try { action(); } catch (Exception ex) { Log(ex.Message); } finally { if (!IsDisposed) BeginInvoke((Action)(delegate { operationPending = false; foreach (Button b in nav.Values) b.Enabled = true; })); } });
            // Background threads do not keep the process alive after the window closes.
            t.IsBackground = true; t.SetApartmentState(ApartmentState.MTA); t.Start();
        }

        /// <summary>
        /// Runs the connection on the UI thread and returns silently while the runner is busy.
        /// After success the badge may already be disposed by a page change, hence the check.
        /// </summary>
        void Connect()
        {
            if (runner.Busy) return;
            try
            {
                runner.Connect();
                if (connectionBadge.IsDisposed) return;
                connectionBadge.Text = "EDIUS " + runner.Session.Version + "  /  CONNECTED";
                connectionBadge.ForeColor = Theme.Cyan;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                connectionBadge.Text = "EDIUS X / 11  /  NOT CONNECTED";
                connectionBadge.ForeColor = Theme.Muted;
            }
        }

        /// <summary>
        /// Entry point for outside callers. It is subject to the same busy refusal as a selector
        /// change.
        /// </summary>
        public void PreviewPage(string page) { ShowPage(page); }

        void ShowPage(string page)
        {
            // While work runs, the page does not change. The selector is put back on the current
            // page with its handler suppressed.
            if (operationPending || runner.Busy || clipStabilizer.Busy || effectsLoading)
            {
                syncingTool = true;
                toolSelect.SelectedIndex = Array.IndexOf(toolSelect.Choices, activePage);
                syncingTool = false;
                Log("Finish or stop the current operation before changing pages.");
                return;
            }
            pageBuilding = true;
            stack.SuspendLayout(); responsiveCards.Clear();
            // The array snapshot is needed because disposing a child removes it from the
            // collection being walked. Clear alone would leave the old controls undisposed.
            foreach (Control item in stack.Controls.Cast<Control>().ToArray()) item.Dispose();
            // Page-specific references are dropped here. Only the Profiles and Transitions pages
            // set activity again, and only Transitions sets transitionStart.
            stack.Controls.Clear(); activity = null; transitionStart = null; activePage = page;
            syncingTool = true; toolSelect.SelectedIndex = Array.IndexOf(toolSelect.Choices, page); syncingTool = false;
            primaryAction.Visible = page == "Transitions"; layoutChrome();
            foreach (var pair in nav)
            {
                pair.Value.BackColor = pair.Key == page ? Color.FromArgb(37, 52, 77) : Theme.Side;
                pair.Value.ForeColor = pair.Key == page ? Theme.Cyan : Theme.Muted;
            }
            // Studio keeps its slogan as the title. Every other page shows its own name, and only
            // Licence and Profiles get their own subtitle.
            title.Text = page == "Studio" ? "Your editing, accelerated." : page;
            subtitle.Text = page == "Licence" ? "Free 24-hour demo or lifetime activation. One PC."
                : page == "Profiles" ? "Adjust timing and shortcuts for your EDIUS layout."
                : "Easy AI Editor 2.0  /  EDIUS X / 11 companion";

            if (page == "Studio") Studio();
            else if (page == "Effects") Effects();
            else if (page == "Transitions") Transitions();
            else if (page == "Clip In/Out Cut") ClipCut();
            else if (page == "Stabilizer") Stabilizer();
            else if (page == "Timeline cleanup") Cleanup();
            else if (page == "Project & sequence") Projects();
            else if (page == "Speed & freeze") Speed();
            else if (page == "Export & panels") Export();
            else if (page == "Licence") Licence();
            else if (page == "AI Video Convertor") CompressorPage();
            else Profiles();
            // Each top-level control in the stack is cast to Panel, so page builders add only
            // panel-based cards and heroes.
            foreach (Panel card in stack.Controls) responsiveCards.Add(new ResponsiveCard(card));
            // pageBuilding is cleared before FitCards, otherwise the final fit would be skipped.
            pageBuilding = false;
            stack.ResumeLayout(); FitCards();
        }

        void Studio()
        {
            var hero = new AccentPanel { Height = 139, Width = Math.Max(580, stack.ClientSize.Width - 22), Margin = new Padding(0, 0, 0, 14) };
            hero.Controls.Add(Theme.Label("MAKE THE CUT.", 22, 18, 360, 40, 25, null, FontStyle.Bold));
            hero.Controls.Add(Theme.Label("Your footage. Your rhythm.", 24, 64, 360, 24, 11f, Theme.Muted, FontStyle.Regular));
            // The bottom line shows the licensed customer when a lifetime licence exists.
            // Otherwise it shows the remaining demo time when access is allowed, and a demo prompt
            // when it is not.
            hero.Controls.Add(Theme.Label(license == null ? (HasAccess ? "Free demo / " + Remaining(access.Demo.Remaining) : "Try the free 24-hour demo below.") : "Licensed to " + license.Customer + "  /  Lifetime", 24, 105, 380, 23, 9, Theme.Cyan, FontStyle.Regular));
            var art = new TimelineArt { Hero = true, Size = new Size(290, 110), Location = new Point(hero.Width - 310, 16), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            hero.Controls.Add(art); stack.Controls.Add(hero);
            DemoCard();
            var connect = Card("Ready when you are", "Open an EDIUS X / 11 project, then connect. Editing runs on the active sequence.", 132);
            Button b = Theme.Button("Connect to EDIUS", 20, 85, 190, true); connect.Controls.Add(b);
            b.Click += delegate { Connect(); };
            // A fresh badge is created on each Studio build, so it reflects the current session.
            // Connect later updates this one.
            connectionBadge = Theme.Label(runner.Session == null ? "EDIUS X / 11  /  NOT CONNECTED" : "EDIUS " + runner.Session.Version + "  /  CONNECTED", 229, 94, 380, 20, 8.5f, runner.Session == null ? Theme.Muted : Theme.Cyan, FontStyle.Regular);
            connect.Controls.Add(connectionBadge);
            var workflow = Card("Everyday essentials", "Keep your next move one click away.", 135);
            AddCommand(workflow, "newSequence", 20, 85, 174, true); AddCommand(workflow, "save", 204, 85, 160); AddCommand(workflow, "undo", 374, 85, 120);
            Button frame = Theme.Button("Frame cut", 510, 85, 150); Theme.AddIcon(frame, "Clip In/Out Cut", 24); frame.Click += delegate { ShowPage("Clip In/Out Cut"); }; workflow.Controls.Add(frame);
            var support = Card("Compatibility preview", "EDIUS 11.5.1: ordered transitions and frame cutting live-tested. EDIUS X and other 11 builds: untested preview. English menus/default shortcuts expected.", 158);
            Button preview = Theme.Button("Save compatibility report", 20, 100, 255);
            support.Controls.Add(preview);
            // Writes the report on a worker thread through AtomicWrite. It is refused while any
            // operation runs, and it makes no timeline edits.
            preview.Click += delegate {
                if (operationPending || runner.Busy || clipStabilizer.Busy || effectsLoading) { Log("Wait for the current operation to finish."); return; }
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Compatibility report (*.md)|*.md", FileName = "Easy-Editor-Compatibility.md" })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        string path = dialog.FileName;
                        StartWorker(delegate {
                            Product.AtomicWrite(path, System.Text.Encoding.UTF8.GetBytes(CompatibilityReport.Create()));
                            Log("Compatibility report saved. No timeline edits were made.");
                        });
                    }
            };
        }

        /// <summary>
        /// The effect list is filled from the connected session on a worker thread. effectsLoading
        /// disables all four action buttons until the load finishes.
        /// </summary>
        void Effects()
        {
            var library = Card("Same chosen effect → selected clips", "This page applies the chosen effect to the selected clips together. For a different transition at each cut, use Different transitions per cut below.", 443);
            Button folder = Theme.Button("Load Effect folder", 20, 94, 230, true);
            Button selected = Theme.Button("Read EDIUS selection", 265, 94, 230);
            library.Controls.Add(folder); library.Controls.Add(selected);
            Theme.AddIcon(folder, "Effects", 24);
            var list = new ListBox { Location = new Point(20, 146), Size = new Size(610, 177), BackColor = Theme.Side, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Font(10), HorizontalScrollbar = true, AccessibleName = "EDIUS effect choices" };
            library.Controls.Add(list);
            var detail = Theme.Label("Choose an effect from the loaded list, or use the selection in EDIUS.", 20, 333, 610, 27, 9, Theme.Muted);
            library.Controls.Add(detail);
            Button add = Theme.Button("Add to Timeline", 20, 378, 230, true); Theme.AddIcon(add, "Effects", 24); add.Enabled = false;
            library.Controls.Add(add);
            Button direct = Theme.Button("Add EDIUS selection", 265, 378, 230);
            library.Controls.Add(direct);
            Button stop = Theme.Button("Stop / F8", 510, 378, 120);
            library.Controls.Add(stop);
            stop.Click += delegate { runner.Stop(); };
            list.SelectedIndexChanged += delegate { add.Enabled = list.SelectedIndex >= 0 && !effectsLoading; detail.Text = list.SelectedItem == null ? "Choose an effect, or use the selection in EDIUS." : "Chosen: " + Convert.ToString(list.SelectedItem); };
            // onlySelected chooses between effects selected in the session and all visible
            // effects. Both paths connect first.
            Action<bool> load = delegate(bool onlySelected) {
                if (operationPending || runner.Busy || clipStabilizer.Busy || effectsLoading) { Log("Wait for the current operation to finish."); return; }
                effectsLoading = true; folder.Enabled = selected.Enabled = add.Enabled = direct.Enabled = false;
                StartWorker(delegate {
                    try {
                        runner.Connect();
                        string[] names = (onlySelected ? runner.Session.SelectedEffects() : runner.Session.VisibleEffects()).ToArray();
                        // List updates are queued to the UI thread. The disposal check covers the
                        // form closing before the queued update runs.
                        BeginInvoke((Action)(delegate {
                            if (list.IsDisposed) return;
                            list.Items.Clear(); list.Items.AddRange(names);
                            if (names.Length > 0) list.SelectedIndex = 0;
                            detail.Text = names.Length + " effects loaded. The EDIUS folder must stay open.";
                            Log(names.Length == 0 ? "No effects found. Open an Effect folder and select its presets in EDIUS." : "Effects loaded. Choose one and click Add to Timeline.");
                        }));
                    }
                    finally { BeginInvoke((Action)(delegate { effectsLoading = false; if (!folder.IsDisposed) { folder.Enabled = selected.Enabled = direct.Enabled = true; add.Enabled = list.SelectedIndex >= 0; } })); }
                });
            };
            folder.Click += delegate { load(false); }; selected.Click += delegate { load(true); };
            // The chosen name is read on the UI thread before the worker starts, so later list
            // changes cannot affect the running edit.
            add.Click += delegate { if (effectsLoading) { Log("Wait for the effect list to finish loading."); return; } if (list.SelectedItem == null) { Log("Choose an effect first."); return; } string name = Convert.ToString(list.SelectedItem); RunEdit(delegate { runner.AddEffectFromPanel(name); }, null); };
            // Passing null asks the runner to use whatever is already selected in the session in
            // place of a named effect.
            direct.Click += delegate { if (effectsLoading) { Log("Wait for the effect list to finish loading."); return; } RunEdit(delegate { runner.AddEffectFromPanel(null); }, null); };

            var queue = Card("Different transitions at each cut", "Open a transition folder in EDIUS, select ONE starting video clip, then load and arrange the presets on the Transitions page. Each checked preset goes to the next cut; the list stops without repeating.", 169);
            // Enlarges the description label, child 1, to fit the longer text.
            queue.Controls[1].Height = 65;
            Button ordered = Theme.Button("Different transitions per cut", 20, 115, 330, true); Theme.AddIcon(ordered, "Transitions", 24);
            queue.Controls.Add(ordered);
            ordered.Click += delegate { ShowPage("Transitions"); };
        }

        /// <summary>
        /// The numeric controls start from the saved profile, clamped to their ranges. refresh
        /// keeps the diagram, summary and preset highlight in step with every input. Start saves
        /// the inputs back to the profile before running.
        /// </summary>
        void ClipCut()
        {
            var header = new AccentPanel { Height = 108, Width = Math.Max(580, stack.ClientSize.Width - 22), Margin = new Padding(0, 0, 0, 14) };
            header.Controls.Add(Theme.Label("PRECISION. ON REPEAT.", 22, 18, 400, 35, 21, null, FontStyle.Bold));
            header.Controls.Add(Theme.Label("Set your frames. Keep the moments that matter.", 24, 61, 400, 27, 9.5f, Theme.Muted, FontStyle.Regular));
            var diagram = new TimelineArt { Size = new Size(300, 108), Location = new Point(header.Width - 320, 0), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            header.Controls.Add(diagram); stack.Controls.Add(header);
            var card = Card("Automatic Clip In / Out Cut", "Select the first clip in EDIUS. The batch trims it, then follows clips to the right on the same track. Linked audio follows EDIUS's group/link setting.", 420);
            card.Controls.Add(Theme.Label("FRAMES PER END", 20, 94, 160, 20, 8.5f, Theme.Muted, FontStyle.Bold));
            NumericUpDown frames = Theme.Number(20, 120, 1, 10000, Math.Max(1, Math.Min(10000, profile.CutFrames))); frames.Width = 142;
            frames.AccessibleName = "Frames to trim per end";
            card.Controls.Add(frames);
            card.Controls.Add(Theme.Label("CUT MODE", 191, 94, 240, 20, 8.5f, Theme.Muted, FontStyle.Bold));
            DarkSelect mode = Theme.Combo(new[] { "In + Out · both ends", "Out only · end of clip" }, 191, 120, 240);
            mode.SelectedIndex = profile.CutBothEnds ? 0 : 1; card.Controls.Add(mode);
            card.Controls.Add(Theme.Label("CLIPS COUNT", 469, 94, 160, 20, 8.5f, Theme.Muted, FontStyle.Bold));
            NumericUpDown count = Theme.Number(469, 120, 1, 1000, Math.Max(1, Math.Min(1000, profile.CutCount))); count.Width = 142;
            count.AccessibleName = "Number of clips to trim"; card.Controls.Add(count);
            var presets = new List<Button>();
            foreach (int n in new[] { 10, 20, 30, 40 })
            {
                int value = n;
                // Preset buttons sit 151 pixels apart, at x = 20, 171, 322 and 473 for 10, 20, 30
                // and 40 frames.
                Button b = Theme.Button(n + " frames", 20 + presets.Count * 151, 174, 142, false); b.Height = 46;
                Theme.AddIcon(b, "Clip In/Out Cut", 28);
                b.Click += delegate { frames.Value = value; };
                presets.Add(b); card.Controls.Add(b);
            }
            card.Controls.Add(Theme.Label("COMMAND DELAY (ms)", 20, 239, 180, 20, 8.5f, Theme.Muted, FontStyle.Bold));
            NumericUpDown delay = Theme.Number(20, 266, 150, 3000, Math.Max(150, Math.Min(3000, profile.CutDelay))); delay.Width = 142;
            delay.Increment = 50; delay.AccessibleName = "Command delay in milliseconds"; card.Controls.Add(delay);
            CheckBox ripple = new CheckBox { Text = "Ripple · close the gaps", Location = new Point(191, 265), Size = new Size(245, 29), Checked = profile.CutRipple, ForeColor = Theme.Text, Font = Theme.Font(9.5f) };
            card.Controls.Add(ripple);
            card.Controls.Add(Theme.Label("Higher delay = slower commands", 469, 263, 190, 40, 8.5f, Theme.Muted));
            Label summary = Theme.Label("", 20, 309, 625, 25, 9.5f, Theme.Cyan, FontStyle.Bold);
            card.Controls.Add(summary);
            ProgressBar progress = new ProgressBar { Location = new Point(20, 344), Size = new Size(595, 7), Maximum = (int)count.Value, Style = ProgressBarStyle.Continuous };
            card.Controls.Add(progress);
            Action refresh = delegate {
                diagram.Frames = (int)frames.Value; diagram.BothEnds = mode.SelectedIndex == 0; diagram.Invalidate();
                // Example: 20 frames, both ends, 5 clips, ripple off gives "20f IN + 20f OUT  /  5
                // clips  /  Ripple OFF". With one clip the plural "s" is dropped.
                summary.Text = frames.Value + "f " + (mode.SelectedIndex == 0 ? "IN + " + frames.Value + "f OUT" : "OUT ONLY") + "  /  " + count.Value + " clip" + (count.Value == 1 ? "" : "s") + "  /  Ripple " + (ripple.Checked ? "ON" : "OFF");
                // A preset is highlighted only when its text matches the current frame value. A
                // custom value such as 25 highlights none of them.
                foreach (Button p in presets) { bool selected = p.Text == frames.Value + " frames"; p.BackColor = selected ? Color.FromArgb(66, 53, 65) : Color.FromArgb(32, 44, 66); p.FlatAppearance.BorderSize = selected ? 1 : 0; p.FlatAppearance.BorderColor = Color.FromArgb(255, 164, 104); }
            };
            frames.ValueChanged += delegate { refresh(); };
            mode.SelectedIndexChanged += delegate { refresh(); };
            count.ValueChanged += delegate { refresh(); };
            ripple.CheckedChanged += delegate { refresh(); };
            refresh();
            Button begin = Theme.Button("Start automatic cut", 20, 365, 260, true);
            Theme.AddIcon(begin, "Clip In/Out Cut", 24);
            Button stop = Theme.Button("Stop / F8", 295, 365, 140);
            Button calibrate = Theme.Button("Set timeline point", 450, 365, 165);
            card.Controls.Add(begin); card.Controls.Add(stop); card.Controls.Add(calibrate);
            stop.Click += delegate { runner.Stop(); };
            // Borrows effectsLoading as the busy flag so that Start and page changes wait.
            // cancelFocusCapture is reset on the worker before the wait, so an earlier Stop does
            // not end this one.
            calibrate.Click += delegate {
                if (runner.Busy || effectsLoading || clipStabilizer.Busy) return;
                effectsLoading = true; calibrate.Enabled = false;
                StartWorker(delegate {
                    try
                    {
                        cancelFocusCapture = false;
                        runner.Connect(); Log("Move onto EMPTY space in the timeline top header now. Captures immediately; Stop / F8 cancels (30 second limit).");
                        // The wait ends once the predicate returns true, which happens after Stop,
                        // after the form is disposed, or while the key shares the hotkey's key
                        // code and reads as held.
                        runner.Session.WaitForTimelinePoint(profile, delegate { return cancelFocusCapture || IsDisposed || (Native.GetAsyncKeyState(0x77) & 0x8000) != 0; });
                        Log("Timeline point saved. Select the first clip and show Information before Start.");
                    }
                    finally { BeginInvoke((Action)(delegate { effectsLoading = false; if (!calibrate.IsDisposed) calibrate.Enabled = true; })); }
                });
            };
            begin.Click += delegate {
                if (effectsLoading) { Log("Wait for timeline calibration to finish."); return; }
                // Options are captured on the UI thread and also saved to the profile, so the next
                // visit starts with the same values.
                ClipCutOptions options = new ClipCutOptions { Frames = (int)frames.Value, Count = (int)count.Value, Delay = (int)delay.Value, BothEnds = mode.SelectedIndex == 0, Ripple = ripple.Checked };
                profile.CutFrames = options.Frames; profile.CutCount = options.Count; profile.CutDelay = options.Delay; profile.CutBothEnds = options.BothEnds; profile.CutRipple = options.Ripple; profile.Save();
                progress.Value = 0; progress.Maximum = options.Count;
                // Progress updates are queued to the UI thread and skipped once the bar is
                // disposed. Example confirmation: 10 frames, both ends, 5 clips gives "Trim 10
                // frames from each end of up to 5 clips?".
                RunEdit(delegate { runner.AutoClipCut(options, delegate(int done, int total) { BeginInvoke((Action)(delegate { if (!progress.IsDisposed) { progress.Value = done; summary.Text = done + " / " + total + " clips verified"; } })); }); }, "Trim " + options.Frames + " frames from " + (options.BothEnds ? "each end" : "the Out end") + " of up to " + options.Count + " clips");
            };
            Card("Before the first cut · compatibility preview", "Set the timeline point once. Select ONE plain clip at 100% speed and open Information in EDIUS. Use normal mode with Full Screen Preview off. Keep the timeline uncovered. Set group/link and track sync-lock as needed. Test a duplicate sequence first; the batch sets sequence In/Out marks and the chosen Ripple mode. Undo each trim separately.", 137);
        }

        void Stabilizer()
        {
            var card = Card("Stabilize a video clip", "Creates a new H.264 MP4 copy using two-pass motion analysis. Import the saved copy into EDIUS. Original media is never overwritten. File mode is for 8-bit SDR video.", 331);
            TextBox input = Theme.TextBox(20, 94, 432); input.ReadOnly = true; card.Controls.Add(input);
            Button browse = Theme.Button("Choose video", 465, 91, 165);
            card.Controls.Add(browse); browse.Click += delegate { using (OpenFileDialog d = new OpenFileDialog { Filter = "Video files|*.mp4;*.mov;*.mxf;*.avi;*.mts;*.m2ts;*.mkv|All files|*.*"}) if (d.ShowDialog(this) == DialogResult.OK) input.Text = d.FileName; };
            card.Controls.Add(Theme.Label("Smoothing strength", 20, 139, 230, 24, 9, Theme.Muted));
            DarkSelect strength = Theme.Combo(new[] { "Gentle", "Balanced", "Strong" }, 20, 169, 235); strength.SelectedIndex = 1; card.Controls.Add(strength);
            Button save = Theme.Button("Save stabilized copy", 20, 218, 235, true); card.Controls.Add(save);
            Button engine = Theme.Button("Choose processing engine", 275, 218, 250);
            card.Controls.Add(engine);
            // The stored engine path is re-resolved on every visit. An empty result means no
            // engine was found, and the status label and the save check both test Length.
            profile.FfmpegPath = ClipStabilizer.FindEngine(profile.FfmpegPath);
            Label engineStatus = Theme.Label(profile.FfmpegPath.Length > 0 ? "Video processing engine ready" : "FFmpeg with vid.stab is required. Choose its executable to enable file mode.", 20, 271, 610, 40, 9, profile.FfmpegPath.Length > 0 ? Theme.Cyan : Theme.Muted);
            card.Controls.Add(engineStatus);
            engine.Click += delegate { using (OpenFileDialog d = new OpenFileDialog { Filter = "FFmpeg executable (ffmpeg*.exe)|ffmpeg*.exe|Executable files (*.exe)|*.exe" })
                if (d.ShowDialog(this) == DialogResult.OK) { profile.FfmpegPath = d.FileName; profile.Save(); engineStatus.Text = "Processing engine selected. Compatibility is checked before rendering."; } };
            // Checks run in order: no running job, access, an existing source file, then a usable
            // engine. Each failure logs and stops before the save dialog opens.
            save.Click += delegate {
                if (operationPending || runner.Busy || clipStabilizer.Busy) { Log("An operation is already running."); return; }
                if (!EnsureAccess()) return;
                if (!File.Exists(input.Text)) { Log("Choose a source video first."); return; }
                string source = input.Text, ffmpeg = ClipStabilizer.FindEngine(profile.FfmpegPath); int level = strength.SelectedIndex;
                if (ffmpeg.Length == 0) { Log("Choose a compatible FFmpeg processing engine first."); return; }
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Stabilized MP4 (*.mp4)|*.mp4", FileName = Path.GetFileNameWithoutExtension(source) + "_stabilized.mp4", OverwritePrompt = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        string dest = dialog.FileName; profile.FfmpegPath = ffmpeg; profile.Save(); clipStabilizer.Progress = delegate(int p) { Log("Stabilizing video: " + p + "%  /  Stop: F8"); };
                        // RequireAccess re-checks on the worker and throws if access is gone, and
                        // StartWorker logs that. A stop surfaces as OperationCanceledException and
                        // gets its own message.
                        StartWorker(delegate { try { RequireAccess(); clipStabilizer.Run(ffmpeg, source, dest, level); } catch (OperationCanceledException) { Log("Stabilization stopped. Original video was not changed."); } });
                    }
            };
            Card("How to choose strength", "Gentle preserves more intentional handheld movement. Balanced is a useful starting point. Strong smooths a longer motion window and may crop more. Inspect the output before replacing a timeline clip.", 112);
            var preview = Card("Apply inside EDIUS · preview", "This optional timeline connection still needs validation on your EDIUS layout. Clip-file mode above can be used independently of the timeline connection.", 151);
            Button check = Theme.Button("Check Stabilizer availability", 20, 100, 278, true);
            preview.Controls.Add(check);
            check.Click += delegate {
                if (operationPending || runner.Busy || clipStabilizer.Busy) return;
                // operationPending is raised here and cleared by StartWorker's finally, which
                // blocks other actions during the check.
                check.Enabled = false; operationPending = true;
                StartWorker(delegate {
                    try {
                        runner.Connect();
                        bool found = runner.Session.CheckStabilizer();
                        Log(found ? "Stabilizer found in EDIUS VideoFilters." : "Stabilizer was not visible. Select VideoFilters in the Effect palette.");
                    } finally { if (!IsDisposed) BeginInvoke((Action)(delegate { if (!check.IsDisposed) check.Enabled = true; })); }
                });
            };
            var panel = Card("Choose the clips to stabilize", "Select shaky clips in EDIUS. Avoid adding Stabilizer twice to the same clip.", 188);
            DarkSelect scope = Theme.Combo(new[] { "Selected clips", "Selected track clips", "All timeline clips" }, 20, 91, 260);
            panel.Controls.Add(scope);
            Button add = Theme.Button("Apply Stabilizer", 20, 137, 260, true);
            panel.Controls.Add(add);
            // The scope text is read on the UI thread before the worker starts.
            add.Click += delegate { string sc = scope.Text; RunEdit(delegate { runner.SelectScope(sc); runner.Check(); runner.Session.AddStabilizer(); Log("Stabilizer command sent. Wait for EDIUS motion analysis, then preview the result."); }, null); };
            var fine = Card("Fine-tune the result", "Select one stabilized clip to adjust smoothness, auto trimming/crop, rotation and rolling-shutter correction in EDIUS.", 147);
            Button settings = Theme.Button("Open Stabilizer settings", 20, 98, 280);
            fine.Controls.Add(settings);
            settings.Click += delegate { RunEdit(delegate { runner.Check(); runner.Session.OpenStabilizerSettings(); }, null); };
            Card("Keep the shot looking natural", "Stronger correction can crop the frame. Blur and severe shake may remain. Use EDIUS's before/after preview to judge each shot.", 108);
        }

        void Cleanup()
        {
            // Transition removal asks for confirmation naming the chosen scope.
            var remove = Card("Remove transitions", "Choose All timeline, select track headers for Selected track, or select ONE transition block for Selected transition. Removes video transitions and audio crossfades. EDIUS settings can change sequence timing.", 206);
            DarkSelect transitionScope = Theme.Combo(new[] { "All timeline clips", "Selected track clips", "Selected transition" }, 20, 120, 280);
            transitionScope.AccessibleName = "Transition removal scope";
            remove.Controls.Add(transitionScope);
            Button transitions = Theme.Button("Remove transitions", 20, 165, 280, true);
            remove.Controls.Add(transitions);
            transitions.Click += delegate { string sc = transitionScope.Text; RunEdit(delegate { runner.RemoveTransitions(sc); }, "Remove transitions • " + sc); };
            var remover = Card("Clean your timeline", "Choose scope first. For Selected track, select the track headers in EDIUS. Source files stay on disk.", 254);
            DarkSelect scope = Theme.Combo(new[] { "Selected clips", "Selected track clips", "All timeline clips" }, 20, 90, 250);
            remover.Controls.Add(scope);
            string[] ids = { "audio", "video", "both", "rippleDelete" };
            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i];
                // Buttons are placed three per row. Index 3 (rippleDelete) wraps to x = 20 and y =
                // 187. The two that remove both parts or ripple-delete are shown in red.
                Button b = Theme.Button(Commands.Get(id).Label, 20 + (i % 3) * 207, 139 + i / 3 * 48, 195); b.ForeColor = id == "both" || id == "rippleDelete" ? Theme.Red : Theme.Text; remover.Controls.Add(b);
                b.Click += delegate { string sc = scope.Text; RunEdit(delegate { runner.CleanupCommand(id, sc); }, Commands.Get(id).Label + " • " + sc); };
            }
            var links = Card("Audio / video links", "For Link, select both video and audio components in EDIUS. Unlink separates an existing pair.", 135);
            AddCommand(links, "unlink", 20, 86, 235); AddCommand(links, "link", 268, 86, 220);
            var history = Card("Recover your last edit", "EDIUS Undo affects the most recent edit. A batch can require more than one Undo.", 135);
            AddCommand(history, "undo", 20, 86, 180, true); AddCommand(history, "redo", 215, 86, 180);
        }

        /// <summary>
        /// Each button maps straight to a registry command through AddCommand, with no scope and no
        /// extra checks.
        /// </summary>
        void Projects()
        {
            var seq = Card("A fresh sequence", "Creates a new sequence inside the current EDIUS project.", 137);
            AddCommand(seq, "newSequence", 20, 86, 230, true);
            var project = Card("Project essentials", "Project dialogs open in EDIUS. Choose the file and confirm there.", 184);
            AddCommand(project, "save", 20, 86, 180, true); AddCommand(project, "saveAs", 215, 86, 200);
            AddCommand(project, "open", 20, 132, 180); AddCommand(project, "newProject", 215, 132, 200);
        }

        /// <summary>
        /// Speed, freeze and transport commands go through AddCommand. Any command marked
        /// destructive in the registry still asks for confirmation.
        /// </summary>
        void Speed()
        {
            var speed = Card("Speed & direction", "Open EDIUS Speed settings to choose forward/reverse and the exact percentage.", 136);
            AddCommand(speed, "speed", 20, 86, 260, true);
            var freeze = Card("Hold the moment", "Select a clip and place the timeline cursor before applying a freeze.", 184);
            AddCommand(freeze, "freeze", 20, 86, 245); AddCommand(freeze, "still", 280, 86, 230);
            AddCommand(freeze, "freezeBefore", 20, 132, 245); AddCommand(freeze, "freezeAfter", 280, 132, 230);
            var transport = Card("Playback controls", "Navigate the active sequence without changing its media.", 184);
            AddCommand(transport, "play", 20, 86, 190, true); AddCommand(transport, "stop", 225, 86, 140);
            AddCommand(transport, "previousFrame", 20, 132, 190); AddCommand(transport, "nextFrame", 225, 132, 190);
        }

        /// <summary>
        /// Export and panel commands go through AddCommand. Their labels and confirmation come from
        /// the Commands registry.
        /// </summary>
        void Export()
        {
            var deliver = Card("Export your story", "Choose H.264, H.265 or supported NVIDIA exporters in the EDIUS export dialog. Availability depends on your EDIUS build and hardware.", 185);
            AddCommand(deliver, "export", 20, 91, 230, true); AddCommand(deliver, "batch", 267, 91, 230); AddCommand(deliver, "disc", 20, 137, 230);
            var panels = Card("Your editing workspace", "Commands are resolved from EDIUS menus. If a menu differs, assign its shortcut in Profiles.", 184);
            AddCommand(panels, "effectPanel", 20, 86, 242); AddCommand(panels, "informationPanel", 278, 86, 242);
            AddCommand(panels, "normalMode", 20, 132, 242); AddCommand(panels, "multicam", 278, 132, 242);
        }

        /// <summary>
        /// With a lifetime licence the name field and its save button are locked. Without one, the
        /// name is read from stored customer details and can be saved.
        /// </summary>
        void Licence()
        {
            DemoCard();
            var card = Card(license == null ? "Activate this PC" : "Lifetime licence active", license == null ? "Enter the customer name and send this PC ID to your seller. The signed licence sets the final licensed name." : "Licensed to " + license.Customer + ". This licence has no expiry date.", 338);
            card.Controls.Add(Theme.Label("CUSTOMER NAME", 20, 91, 250, 22, 9, Theme.Muted, FontStyle.Bold));
            TextBox customer = Theme.TextBox(20, 119, 420); customer.MaxLength = 120; customer.AccessibleName = "Customer name"; customer.Text = license == null ? CustomerDetails.Read() : license.Customer; customer.ReadOnly = license != null; card.Controls.Add(customer);
            Button saveCustomer = Theme.Button("Save customer name", 455, 116, 175); saveCustomer.Enabled = license == null; card.Controls.Add(saveCustomer);
            saveCustomer.Click += delegate { try { CustomerDetails.Save(customer.Text); customer.Text = CustomerDetails.Read(); Log("Customer name saved. Send this name and your PC ID to the seller."); } catch (Exception ex) { Log(ex.Message); } };
            card.Controls.Add(Theme.Label("THIS PC ID", 20, 168, 250, 22, 9, Theme.Muted, FontStyle.Bold));
            // When the PC ID could not be read, the box shows the hardware error text in its
            // place.
            TextBox id = Theme.TextBox(20, 195, 610, 70, true); id.ReadOnly = true; id.Text = machine.Length == 0 ? hardwareError : Machine.Display(machine); id.Font = Theme.Font(10, FontStyle.Bold); card.Controls.Add(id);
            Button copy = Theme.Button("Copy PC ID", 20, 283, 180, true); card.Controls.Add(copy);
            // Copying is skipped when no PC ID exists. Without a licence, the typed name is saved
            // first so it matches what is sent.
            copy.Click += delegate { if (machine.Length > 0) { try { if (license == null) CustomerDetails.Save(customer.Text); Clipboard.SetText(Machine.Display(machine)); Log("PC ID copied. Share the customer name with your seller too."); } catch (Exception ex) { Log(ex.Message); } } };
            card.Controls.Add(Theme.Label("Lifetime  /  1 PC  /  Offline activation", 220, 290, 370, 25, 9, Theme.Cyan));
            var key = Card("Enter your activation key", "Paste the complete EE2 key, or import the licence file supplied by your seller.", 247);
            TextBox token = Theme.TextBox(20, 91, 610, 82, true); token.ScrollBars = ScrollBars.Vertical; token.MaxLength = 12000; key.Controls.Add(token);
            Button activate = Theme.Button("Activate lifetime licence", 20, 187, 240, true); key.Controls.Add(activate);
            activate.Click += delegate { Activate(token.Text); };
            Button import = Theme.Button("Import licence file", 278, 187, 230); key.Controls.Add(import);
            import.Click += delegate { using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Easy Editor licence (*.ee2lic)|*.ee2lic|Text files (*.txt)|*.txt" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) try { var info = new FileInfo(dialog.FileName); if (info.Length > 12000) throw new Exception("Invalid licence file size."); Activate(File.ReadAllText(dialog.FileName)); } catch (Exception ex) { Log(ex.Message); } };
            Card("Moving to a different PC?", "Ask your seller for a replacement licence. A Windows reinstall or motherboard change can change your PC ID. Offline keys cannot be remotely revoked.", 111);
        }

        /// <summary>
        /// A PC ID is required before storing. After storing, the licence is re-read and the
        /// Licence page rebuilt to show it. Any failure is both logged and shown in a message box.
        /// </summary>
        void Activate(string token)
        {
            try
            {
                if (machine.Length == 0) throw new InvalidOperationException(hardwareError);
                Licensing.Store(token, machine); RefreshLicence();
                // Saving the customer name here is best effort, and its failure does not undo
                // activation.
                try { CustomerDetails.Save(license.Customer); } catch { }
                ShowPage("Licence"); Log("Lifetime licence activated for " + license.Customer + " on this PC.");
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                MessageBox.Show(this, ex.Message, "Easy AI Editor 2.0", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        void Profiles()
        {
            var timing = Card("Command timing", "Increase delay for slower systems. Changes apply to future commands.", 135);
            timing.Controls.Add(Theme.Label("Delay (milliseconds)", 20, 91, 210, 25, 9, Theme.Muted));
            NumericUpDown delay = Theme.Number(236, 87, 150, 3000, Math.Max(150, Math.Min(3000, profile.Delay)));
            timing.Controls.Add(delay);
            // Every change is saved at once. The range 150–3000 matches the clamp applied at
            // startup.
            delay.ValueChanged += delegate { profile.Delay = (int)delay.Value; profile.Save(); };
            var bindings = Card("Keyboard profile", "Defaults follow EDIUS X / 11. Override a shortcut only when your EDIUS keyboard layout differs. Syntax: ^ Ctrl, % Alt, + Shift; e.g. ^+n or %{DELETE}.", 420);
            DataGridView grid = new DataGridView { Location = new Point(20, 94), Size = new Size(610, 252), AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Theme.Side, BorderStyle = BorderStyle.None, EnableHeadersVisualStyles = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Font = Theme.Font(9) };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Side; grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Cyan;
            grid.DefaultCellStyle.BackColor = Theme.Card; grid.DefaultCellStyle.ForeColor = Theme.Text; grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(49, 65, 94); grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Command", ReadOnly = true, FillWeight = 65 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Shortcut override", FillWeight = 35 });
            // One row per registered command, with the command id kept in the row Tag. The
            // override cell shows the saved keys or stays blank.
            foreach (Command cmd in Commands.All) { Binding b = profile.Bindings.FirstOrDefault(x => x.Id == cmd.Id); int index = grid.Rows.Add(cmd.Label, b == null ? "" : b.Keys); grid.Rows[index].Tag = cmd.Id; }
            bindings.Controls.Add(grid);
            Button save = Theme.Button("Save keyboard profile", 20, 365, 240, true); bindings.Controls.Add(save);
            // EndEdit commits a cell still being typed in. Any override longer than 100 characters
            // or containing control characters aborts the whole save. Blank cells are left out, so
            // those commands fall back to defaults.
            save.Click += delegate { grid.EndEdit(); List<Binding> list = new List<Binding>(); foreach (DataGridViewRow row in grid.Rows) { string keys = Convert.ToString(row.Cells[1].Value).Trim(); if (keys.Length > 100 || keys.Any(char.IsControl)) { Log("Shortcut override is invalid."); return; } if (keys.Length > 0) list.Add(new Binding { Id = (string)row.Tag, Keys = keys }); } profile.Bindings = list; profile.Save(); Log("Keyboard profile saved. Blank overrides use EDIUS defaults."); };
            var panel = Card("Activity", "Connection and command feedback for this session.", 230);
            // While this page is shown, Log also appends to this box.
            activity = new RichTextBox { Location = new Point(20, 88), Size = new Size(610, 120), ReadOnly = true, BackColor = Theme.Side, ForeColor = Theme.Muted, BorderStyle = BorderStyle.None, Font = Theme.Font(9) };
            panel.Controls.Add(activity);
        }

        void Transitions()
        {
            var transition = Card("Transition Studio", "Select ONE starting video clip in EDIUS and open a transition folder. Choose presets and arrange their order. Keep the Effect palette uncovered.", 570);
            Button folder = Theme.Button("Load EDIUS folder", 20, 95, 199, true); Button selected = Theme.Button("Load selected presets", 230, 95, 216); Button check = Theme.Button("Check starting clip", 460, 95, 170);
            transition.Controls.AddRange(new Control[] { folder, selected, check });
            transition.Controls.Add(Theme.Label("EDIUS FOLDER", 20, 145, 295, 22, 9, Theme.Muted, FontStyle.Bold));
            transition.Controls.Add(Theme.Label("YOUR ORDER · EACH PRESET ONCE", 335, 145, 310, 22, 9, Theme.Cyan, FontStyle.Bold));
            // Source allows multiple selection. The queue keeps a single selection so the up and
            // down buttons move one item.
            ListBox source = new ListBox { Location = new Point(20, 173), Size = new Size(295, 181), BackColor = Theme.Side, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Font(10), SelectionMode = SelectionMode.MultiExtended, HorizontalScrollbar = true, AccessibleName = "Available transition presets" };
            ListBox queue = new ListBox { Location = new Point(335, 173), Size = new Size(295, 181), BackColor = Theme.Side, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Font(10), HorizontalScrollbar = true, AccessibleName = "Ordered transition queue" };
            transition.Controls.AddRange(new Control[] { source, queue });
            Button add = Theme.Button("Add selected →", 20, 368, 151, true); Button addAll = Theme.Button("Add all →", 181, 368, 134); Button up = Theme.Button("↑", 335, 368, 47); Button down = Theme.Button("↓", 390, 368, 47); Button remove = Theme.Button("Remove", 445, 368, 91); Button clear = Theme.Button("Clear", 544, 368, 86);
            transition.Controls.AddRange(new Control[] { add, addAll, up, down, remove, clear });
            Label summary = Theme.Label("Queue empty · stops when the list ends · no repeat", 20, 420, 620, 25, 9, Theme.Cyan);
            transition.Controls.Add(summary);
            CheckBox first = new CheckBox { Text = "Require first clip at timeline start", Location = new Point(20, 453), Size = new Size(400, 27), ForeColor = Theme.Text, Font = Theme.Font(9) }; transition.Controls.Add(first);
            ProgressBar progress = new ProgressBar { Location = new Point(20, 491), Size = new Size(610, 7), Style = ProgressBarStyle.Continuous }; transition.Controls.Add(progress);
            Button start = Theme.Button("Start ordered transitions", 20, 515, 270, true); Button stop = Theme.Button("Stop / F8", 305, 515, 140); Button saveLog = Theme.Button("Save session log", 460, 515, 170);
            transition.Controls.AddRange(new Control[] { start, stop, saveLog });
            // Lets the footer's primary button start this page's run.
            transitionStart = start; Theme.AddIcon(start, "Transitions", 24);
            stop.ForeColor = Theme.Red; stop.Click += delegate { StopAll(); };
            Func<bool> busy = delegate { return operationPending || runner.Busy || clipStabilizer.Busy || effectsLoading; };
            // Example: 4 queued presets gives "4 presets → up to 4 cuts · STOP WHEN LIST ENDS · NO
            // REPEAT".
            Action refresh = delegate { summary.Text = queue.Items.Count + " presets → up to " + queue.Items.Count + " cuts · STOP WHEN LIST ENDS · NO REPEAT"; };
            Action addSelected = delegate {
                if (busy()) return;
                // The Contains check keeps each preset in the queue once. Add all replaces the
                // queue with the full source list.
                foreach (string item in source.SelectedItems) if (!queue.Items.Contains(item)) queue.Items.Add(item);
                refresh();
            };
            add.Click += delegate { addSelected(); };
            source.DoubleClick += delegate { addSelected(); };
            addAll.Click += delegate { if (busy()) return; queue.Items.Clear(); queue.Items.AddRange(source.Items.Cast<object>().ToArray()); refresh(); };
            Action<int> move = delegate(int delta) {
                if (busy()) return;
                // Example: moving index 2 up removes it and reinserts it at index 1, and the
                // selection follows. Moves past either end are ignored.
                int from = queue.SelectedIndex, to = from + delta;
                if (from < 0 || to < 0 || to >= queue.Items.Count) return;
                object item = queue.Items[from]; queue.Items.RemoveAt(from); queue.Items.Insert(to, item); queue.SelectedIndex = to;
            };
            up.Click += delegate { move(-1); }; down.Click += delegate { move(1); };
            remove.Click += delegate { if (busy()) return; int index = queue.SelectedIndex; if (index >= 0) queue.Items.RemoveAt(index); refresh(); };
            clear.Click += delegate { if (busy()) return; queue.Items.Clear(); refresh(); };
            Action<bool> load = delegate(bool onlySelected) {
                if (busy()) { Log("Finish or stop the current operation first."); return; }
                effectsLoading = true; folder.Enabled = selected.Enabled = check.Enabled = false; Log("Reading EDIUS transition presets...");
                StartWorker(delegate {
                    try {
                        // Queries the studio capabilities before reading preset names, on the same
                        // worker thread.
                        runner.Connect(); runner.Session.StudioCall("studio-capabilities", "", null);
                        string[] names = (onlySelected ? runner.Session.SelectedEffects() : runner.Session.VisibleEffects()).ToArray();
                        BeginInvoke((Action)(delegate { if (source.IsDisposed) return; source.Items.Clear(); source.Items.AddRange(names); Log(names.Length + " presets loaded. Add selected presets or Add all to your queue."); }));
                    }
                    finally { BeginInvoke((Action)(delegate { effectsLoading = false; if (!folder.IsDisposed) folder.Enabled = selected.Enabled = check.Enabled = true; })); }
                });
            };
            folder.Click += delegate { load(false); }; selected.Click += delegate { load(true); };
            check.Click += delegate {
                if (busy()) return;
                effectsLoading = true; check.Enabled = false;
                StartWorker(delegate { try { runner.Connect(); runner.CheckTransitionStart(); } finally { BeginInvoke((Action)(delegate { effectsLoading = false; if (!check.IsDisposed) check.Enabled = true; })); } });
            };
            start.Click += delegate {
                if (busy()) { Log("Finish or stop the current operation first."); return; }
                // The plan is copied from the queue on the UI thread and saved to the profile, so
                // later queue edits do not change the running batch.
                string[] plan = queue.Items.Cast<string>().ToArray();
                if (plan.Length == 0) { Log("Add transition presets to Your Order first."); return; }
                bool requireFirst = first.Checked;
                profile.Effects = plan; profile.Save(); progress.Maximum = plan.Length; progress.Value = 0;
                // Each callback shows the last verified preset, plan[done - 1]. For (2, 3) it
                // reads "2/3 cuts verified · last:" followed by the second preset.
                RunEdit(delegate { runner.OrderedCuts(plan, requireFirst, delegate(int done, int total) { BeginInvoke((Action)(delegate { if (progress.IsDisposed) return; progress.Value = done; summary.Text = done + "/" + total + " cuts verified · last: " + plan[done - 1]; })); }); }, null);
            };
            var logPanel = Card("Session activity", "Each transition is read back from EDIUS before success is counted.", 196);
            activity = new RichTextBox { Location = new Point(20, 88), Size = new Size(610, 89), ReadOnly = true, BackColor = Theme.Side, ForeColor = Theme.Muted, BorderStyle = BorderStyle.None, Font = Theme.Font(9) };
            logPanel.Controls.Add(activity);
            // The saved file holds the on-screen activity plus the path of the runner's transition
            // journal. Write failures are logged.
            saveLog.Click += delegate { if (busy()) return; using (SaveFileDialog save = new SaveFileDialog { Filter = "Session log (*.txt)|*.txt", FileName = "Easy-Editor-Transition-Log.txt" }) if (save.ShowDialog(this) == DialogResult.OK) try { File.WriteAllText(save.FileName, activity.Text + Environment.NewLine + "Journal: " + runner.TransitionLogPath, System.Text.Encoding.UTF8); Log("Session log saved."); } catch (Exception ex) { Log(ex.Message); } };
            var diagnostics = Card("One preset per cut", "For a whole sequence, select its first video clip. For a section, select that section's first video clip. The final clip gets no fade-out. Gaps and failed verification stop the batch. EDIUS controls duration, handles and Fixed/overlap behavior. No timeline-point calibration is needed for this page.", 153);
            diagnostics.Controls[1].Height = 91;
        }

        /// <summary>
        /// Keeps at most one converter window. Its AccessAllowed callback re-reads the access
        /// service on each call. An open window is re-enabled and brought forward.
        /// </summary>
        void OpenCompressor()
        {
            if (!EnsureAccess()) return;
            if (compressorWindow == null || compressorWindow.IsDisposed)
            {
                compressorWindow = new CompressorForm();
                compressorWindow.AccessAllowed = delegate { return accessService.Read(machine).Allowed; };
                compressorWindow.Show(this);
            }
            else { compressorWindow.SetAccess(true); compressorWindow.Activate(); }
        }

        void CompressorPage()
        {
            var launch = Card("Smaller videos. Original safe.", "Compress a single video or a whole folder into new MP4 copies. This works with exported files and does not change the EDIUS timeline.", 210);
            Button open = Theme.Button("Open AI Video Convertor", 20, 110, 330, true);
            Theme.AddIcon(open, "AI Video Convertor", 24);
            launch.Controls.Add(open);
            open.Click += delegate { OpenCompressor(); };
            Card("Preview before the full batch", "Try an 8-second sample first. Compare its quality and estimated full size. The estimate varies with the content of the rest of the video.", 150);
            Card("Choose quality, format and resolution", "Auto, CPU, NVIDIA, Intel Quick Sync or AMD hardware modes. High quality, Balanced or Smaller file. H.264 for broad compatibility; H.265 for newer players. Keep original resolution or cap at 1080p / 720p. HDR files are rejected to prevent incorrect SDR colours.", 190);
            Card("Size depends on your source", "High-quality compression can still lose picture detail. Already-compressed videos can get larger. The result list shows actual before/after sizes; originals and existing output files are never overwritten.", 175);
        }

        /// <summary>
        /// Both properties are null-safe before the first access read.
        /// </summary>
        internal bool HasAccess { get { return access != null && access.Allowed; } }
        internal string AccessText { get { return access != null ? access.Message : "Checking access..."; } }

        /// <summary>
        /// The badge shows one of three states: lifetime, demo running, or not allowed with the
        /// reason. The demo card's detail and button are updated only while that card exists.
        /// </summary>
        void RefreshAccess()
        {
            access = accessService.Read(machine);
            license = access.Lifetime;
            if (license != null) { licenseBadge.Text = "LIFETIME  /  SINGLE PC"; licenseBadge.ForeColor = Theme.Cyan; }
            else if (access.Demo != null && access.Demo.Allowed) { licenseBadge.Text = "FREE DEMO  /  " + Remaining(access.Demo.Remaining); licenseBadge.ForeColor = Theme.Cyan; }
            else { licenseBadge.Text = access.Demo != null && access.Demo.Mode == DemoMode.Expired ? "DEMO EXPIRED  /  ACTIVATE" : access.Demo != null && access.Demo.Mode == DemoMode.Blocked ? "DEMO BLOCKED  /  ACTIVATE" : "FREE DEMO  /  ACTIVATION"; licenseBadge.ForeColor = Theme.Purple; }
            if (demoDetail != null && !demoDetail.IsDisposed) demoDetail.Text = DemoDescription();
            if (demoStart != null && !demoStart.IsDisposed && access.Demo != null) { demoStart.Enabled = access.Demo.Mode == DemoMode.Ready && !demoStarting; demoStart.Text = access.Demo.Allowed ? "Demo running" : access.Demo.Mode == DemoMode.Ready ? "Start free 24-hour demo" : access.Demo.Mode == DemoMode.Expired ? "Demo expired" : "Demo unavailable"; }
        }
        /// <summary>
        /// Hours are total hours, not wrapped at 24. A span of 25 h 3 min 7 s gives "25:03:07
        /// left".
        /// </summary>
        static string Remaining(TimeSpan time) { return Math.Max(0, (int)time.TotalHours).ToString("00") + ":" + time.Minutes.ToString("00") + ":" + time.Seconds.ToString("00") + " left"; }
        string DemoDescription()
        {
            if (access == null || access.Demo == null) return AccessText;
            DemoStatus d = access.Demo;
            if (!d.Allowed) return d.Message;
            // The expiry time is shown in local time.
            return "Time left: " + Remaining(d.Remaining) + ". Ends " + d.ExpiresUtc.ToLocalTime().ToString("dd MMM yyyy, h:mm tt") + ".\nAfter 24 hours, tools lock until lifetime activation.";
        }
        /// <summary>
        /// On failure it rebuilds the Licence page and logs the reason.
        /// </summary>
        bool EnsureAccess() { RefreshLicence(); if (HasAccess) return true; ShowPage("Licence"); Log(AccessText); return false; }
        /// <summary>
        /// Used by worker threads and as the runner's guard, so it throws in place of touching the
        /// UI.
        /// </summary>
        void RequireAccess() { EditorAccessStatus status = accessService.Read(machine); if (!status.Allowed) throw new InvalidOperationException(status.Message); }
        /// <summary>
        /// Not shown once a lifetime licence exists. It stores its detail label and start button so
        /// RefreshAccess can update them every tick.
        /// </summary>
        void DemoCard()
        {
            if (license != null) return;
            DemoStatus demo = access.Demo;
            CardPanel card = Card(demo != null && demo.Allowed ? "24-hour free demo is active" : "Try Easy AI Editor 2.0 free", DemoDescription(), 172);
            card.Controls[1].Height = 65; demoDetail = (Label)card.Controls[1];
            bool ready = demo != null && demo.Mode == DemoMode.Ready;
            Button start = Theme.Button(ready ? "Start free 24-hour demo" : demo != null && demo.Allowed ? "Demo running" : "Demo unavailable", 20, 120, 290, true);
            demoStart = start; start.Enabled = ready && !demoStarting;
            card.Controls.Add(start);
            start.Click += delegate { StartDemo(); };
        }
        internal void StartDemo()
        {
            // demoStarting stops a second request while one is in flight.
            if (demoStarting) return;
            if (CloudTrialConfig.Enabled && accessService is IOnlineEditorAccess)
            {
                demoStarting = true; if (demoStart != null) demoStart.Enabled = false;
                Log("Connecting to the online trial server...");
                // The online start runs on the thread pool so the window stays responsive. Its
                // result is queued back to the UI thread unless the form is already disposed.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate { EditorAccessStatus result = accessService.Start(machine); if (!IsDisposed) BeginInvoke((Action)delegate { CompleteDemoStart(result); }); });
            }
            else CompleteDemoStart(accessService.Start(machine));
        }
        /// <summary>
        /// RefreshLicence re-reads access right after the result is stored. The pending expiry
        /// notice is cleared, and the page switches to Studio or Licence.
        /// </summary>
        void CompleteDemoStart(EditorAccessStatus result)
        {
            demoStarting = false; access = result;
            RefreshLicence(); expiryNotice = false; ShowPage(access.Allowed ? "Studio" : "Licence");
            Log(access.Allowed ? "Free demo active. The original server deadline is shown above; restarting does not reset it." : AccessText);
        }
        void StartAccessMonitor()
        {
            // Ticks once a second on the UI thread. The timer is stopped and disposed when the
            // form closes.
            demoTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            demoTimer.Tick += delegate { AccessTick(); };
            demoTimer.Start();
            FormClosed += delegate { demoTimer.Stop(); demoTimer.Dispose(); };
        }
        internal void AccessTick()
        {
            // The previous access state is kept so that the change from allowed to denied can be
            // detected after the refresh.
            bool allowed = HasAccess;
            RefreshLicence();
            // Converter requests are taken only when nothing runs, so a request stays pending
            // until then.
            if (ConverterRequests != null && !operationPending && !effectsLoading && !runner.Busy && !clipStabilizer.Busy && ConverterRequests.WaitOne(0))
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                OpenIntegratedConverter();
            }
            if (compressorWindow != null && !compressorWindow.IsDisposed) compressorWindow.SetAccess(HasAccess);
            // Losing access stops all work at once. ShowPage refuses while work runs, so the page
            // switch waits for a later idle tick through expiryNotice.
            if (allowed && !HasAccess) { StopAll(); expiryNotice = true; Log(AccessText); }
            if (expiryNotice && !operationPending && !effectsLoading && !runner.Busy && !clipStabilizer.Busy) { ShowPage("Licence"); Log(AccessText); expiryNotice = false; }
        }

        /// <summary>
        /// Switches to the converter page, then opens the window. OpenCompressor may instead
        /// redirect to Licence when access is denied.
        /// </summary>
        public void OpenIntegratedConverter()
        {
            ShowPage("AI Video Convertor");
            OpenCompressor();
        }
    }
}
