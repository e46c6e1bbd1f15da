/*
 * Drives a running EDIUS editor from outside its process, using Win32 window messages, simulated
 * mouse clicks, keystrokes and UI Automation. Connect finds the single accepted EDIUS process and
 * records its window handles. Most later calls start with Guard, which throws once the main window
 * has a different owner or the main window or the timeline is disabled, as happens while a modal
 * dialog is open. Menu commands are found by walking the main menu into normalized lowercase paths
 * and sending WM_COMMAND with the matched id. Palette effects are chosen by clicking their list
 * entries and then driving the context menu. Many public methods pass their work to UiBridge.Run
 * unless UiBridge.WorkerMode is set, and run the automation here only in that mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;

namespace EasyEditor {
    /// <summary>
    /// Holds handles and identity for one connected EDIUS process. The public fields are shared
    /// state that Connect fills and the remaining methods read.
    /// </summary>
    public class EdiusSession {
        /// <summary>
        /// Standard Win32 message numbers. WM_GETTEXT reads a control's text, and WM_COMMAND
        /// carries a menu, control or accelerator command id in its wParam.
        /// </summary>
        private const uint WmGetText = 0x000D;
        private const uint WmCommand = 0x0111;
        /// <summary>
        /// LVM_ENSUREVISIBLE scrolls a SysListView32 so that the item at the index passed in wParam
        /// comes into view.
        /// </summary>
        private const uint LvmEnsureVisible = 0x1013;
        /// <summary>
        /// SMTO_ABORTIFHUNG makes SendMessageTimeout return at once with zero if the target thread
        /// is hung, instead of waiting for the full timeout.
        /// </summary>
        private const uint SmtoAbortIfHung = 0x0002;
        private const uint MfByPosition = 0x0400;
        /// <summary>
        /// Combines MF_GRAYED (1) and MF_DISABLED (2), so a non-zero AND with GetMenuState means
        /// the item cannot currently be chosen.
        /// </summary>
        private const uint MfGrayedOrDisabled = 0x0003;
        /// <summary>
        /// Sets the high word of the WM_COMMAND wParam to 1, which marks the command as coming from
        /// an accelerator rather than a menu.
        /// </summary>
        private const uint AcceleratorNotification = 0x10000;
        /// <summary>
        /// mouse_event flags for button down and up. No move or absolute flag is used, so each
        /// click lands wherever the cursor already is, and callers call SetCursorPos first.
        /// </summary>
        private const uint MouseLeftDown = 0x0002;
        private const uint MouseLeftUp = 0x0004;
        private const uint MouseRightDown = 0x0008;
        private const uint MouseRightUp = 0x0010;

        /// <summary>
        /// Process id of the connected EDIUS. Guard compares the main window's owner against it,
        /// and StudioCall passes it on.
        /// </summary>
        public int Pid;
        public int MajorVersion;
        /// <summary>
        /// The first visible top-level EDIUS window that has a menu bar, or the process's
        /// MainWindowHandle when none has one. Menu walks and menu commands use this window.
        /// </summary>
        public IntPtr Main;
        /// <summary>
        /// The first visible EDIUS window that contains a child with control id 53260. Focus
        /// checks, size checks and cleanup commands target it.
        /// </summary>
        public IntPtr Timeline;
        /// <summary>
        /// Set by Connect to the timeline child with id 59904, or to the one with id 59648 when the
        /// first is missing. Connect fails when neither exists.
        /// </summary>
        public IntPtr Canvas;
        /// <summary>
        /// Visible top-level EDIUS windows collected once by Connect, in EnumWindows order. Each
        /// lookup that loops over it stops at the first window that matches.
        /// </summary>
        public List<IntPtr> Windows;
        public string Version;
        /// <summary>
        /// Profile that holds the saved timeline click point. Focus uses it only when
        /// TimelinePointX is non-negative, and CaptureTimelinePoint replaces it.
        /// </summary>
        public Profile InputProfile;
        /// <summary>
        /// Optional callback that Guard runs before its own window checks. An exception it throws
        /// stops the operation in progress.
        /// </summary>
        public Action AccessCheck;

        public string Family {
            get {
                return EdiusBuild.Family(MajorVersion);
            }
        }

        /// <summary>
        /// Requires exactly one EDIUS process whose main module major version EdiusBuild.Accepted
        /// allows. It then records the process's visible windows and picks the main, timeline and
        /// focus-control windows from them, throwing when any of them cannot be found.
        /// </summary>
        public static EdiusSession Connect() {
            var candidates = new List<Process>();
            foreach (Process process in Process.GetProcessesByName("EDIUS")) {
                try {
                    // Reading MainModule can throw, for example across Windows privilege levels.
                    // The empty catch just skips such a process, which makes it count as absent in
                    // the error message below.
                    if (EdiusBuild.Accepted(process.MainModule.FileVersionInfo.FileMajorPart)) {
                        candidates.Add(process);
                    }
                } catch {
                }
            }
            // Zero and several candidates both fail. With two instances open, later window lookups
            // could mix handles from different processes.
            if (candidates.Count != 1) {
                throw new InvalidOperationException(candidates.Count == 0
                    ? "Open EDIUS X (10) or EDIUS 11 and a project first. Use the same Windows privilege level for both apps."
                    : "More than one supported EDIUS instance is open. Keep one editor instance open.");
            }
            Process editor = candidates[0];
            var session = new EdiusSession {
                Pid = editor.Id,
                MajorVersion = editor.MainModule.FileVersionInfo.FileMajorPart,
                Version = editor.MainModule.FileVersionInfo.FileVersion,
                Windows = new List<IntPtr>()
            };
            // EnumWindows visits top-level windows only. Just the visible ones owned by this Pid
            // are kept; returning true continues the enumeration.
            Native.EnumWindows(new Native.EnumProc((h, p) => {
                uint pid;
                Native.GetWindowThreadProcessId(h, out pid);
                if (pid == session.Pid && Native.IsWindowVisible(h)) {
                    session.Windows.Add(h);
                }
                return true;
            }), IntPtr.Zero);
            // Floating palettes have no menu bar, so the first window that has one is taken as the
            // main window.
            session.Main = session.Windows.FirstOrDefault(h => Native.GetMenu(h) != IntPtr.Zero);
            if (session.Main == IntPtr.Zero) {
                session.Main = editor.MainWindowHandle;
            }
            // The timeline is recognized by a specific child control rather than by its title or
            // class. Without it, no later focus or command step can work.
            session.Timeline = session.Windows.FirstOrDefault(h => Native.Child(h, 53260) != IntPtr.Zero);
            if (session.Timeline == IntPtr.Zero) {
                throw new InvalidOperationException("Timeline could not be identified. Show the EDIUS timeline with its New Sequence toolbar button.");
            }
            // The two ids are tried in order because one or the other may be present. If both are
            // missing, Connect throws.
            session.Canvas = Native.Child(session.Timeline, 59904);
            if (session.Canvas == IntPtr.Zero) {
                session.Canvas = Native.Child(session.Timeline, 59648);
            }
            if (session.Canvas == IntPtr.Zero) {
                throw new InvalidOperationException("Timeline focus control is unavailable in this layout.");
            }
            return session;
        }

        /// <summary>
        /// Runs before most actions. Besides the AccessCheck callback, it catches a main window
        /// that now belongs to another process, and main or timeline windows that Windows has
        /// disabled because a modal dialog owns them.
        /// </summary>
        public void Guard() {
            if (AccessCheck != null) {
                AccessCheck();
            }
            uint pid;
            Native.GetWindowThreadProcessId(Main, out pid);
            // Any one of the three conditions throws, so callers never send input while a dialog
            // is blocking EDIUS.
            if (pid != Pid || !Native.IsWindowEnabled(Main) || !Native.IsWindowEnabled(Timeline)) {
                throw new InvalidOperationException("EDIUS changed or has a dialog open. Close the dialog and reconnect.");
            }
        }

        /// <summary>
        /// Presses and releases the left button at the current cursor position. Callers position
        /// the cursor first and confirm the target with WindowFromPoint.
        /// </summary>
        private static void LeftClick() {
            Native.mouse_event(MouseLeftDown, 0u, 0u, 0u, UIntPtr.Zero);
            Native.mouse_event(MouseLeftUp, 0u, 0u, 0u, UIntPtr.Zero);
        }

        private static void RightClick() {
            Native.mouse_event(MouseRightDown, 0u, 0u, 0u, UIntPtr.Zero);
            Native.mouse_event(MouseRightUp, 0u, 0u, 0u, UIntPtr.Zero);
        }

        /// <summary>
        /// Asks the GUI thread that owns the timeline which window has keyboard focus. The result
        /// is true when that window is the timeline or any of its descendants.
        /// </summary>
        private bool TimelineHasFocus() {
            uint pid;
            uint thread = Native.GetWindowThreadProcessId(Timeline, out pid);
            // GetGUIThreadInfo requires the structure size to be set before the call. If the call
            // fails, Focus remains zero, and IsChild then returns false.
            var info = new Native.GuiInfo { Size = Marshal.SizeOf(typeof(Native.GuiInfo)) };
            Native.GetGUIThreadInfo(thread, ref info);
            return info.Focus == Timeline || Native.IsChild(Timeline, info.Focus);
        }

        /// <summary>
        /// Returns at once if EDIUS is the foreground process and the timeline already has focus.
        /// Otherwise, when a point is saved, it clicks that point relative to the timeline's
        /// current position, after checking that the size, bounds and visibility still match what
        /// was captured. It throws if focus is still missing afterwards.
        /// </summary>
        public void Focus() {
            // A negative TimelinePointX means no point is saved, and then both the calibration
            // call and the click are skipped.
            if (InputProfile != null && InputProfile.TimelinePointX >= 0) {
                EdiusBuild.Calibration(InputProfile.TimelineEdiusMajor, MajorVersion);
            }
            Guard();
            uint foregroundPid;
            Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out foregroundPid);
            // The fast path moves no pointer and sends no click.
            if (foregroundPid == Pid && TimelineHasFocus()) {
                return;
            }
            // Guard runs again just before the pointer is moved, in case a dialog opened during
            // the foreground check.
            Guard();
            if (InputProfile != null && InputProfile.TimelinePointX >= 0) {
                Native.WindowRect rect;
                Native.GetWindowRect(Timeline, out rect);
                // The saved offsets are only meaningful for the same timeline size. A resized
                // timeline could put the offset on a different control.
                if (rect.Right - rect.Left != InputProfile.TimelineWidth || rect.Bottom - rect.Top != InputProfile.TimelineHeight) {
                    throw new InvalidOperationException("The timeline size changed. Set the timeline point again.");
                }
                // X is already known to be non-negative at this point. With a 900×300 timeline, X
                // 900 or Y 300 is rejected because valid values end at 899 and 299.
                if (InputProfile.TimelinePointX >= InputProfile.TimelineWidth || InputProfile.TimelinePointY < 0 || InputProfile.TimelinePointY >= InputProfile.TimelineHeight) {
                    throw new InvalidOperationException("The saved timeline point is invalid. Set it again.");
                }
                // Example: a timeline at (100, 200) with a saved offset of (50, 10) is clicked at
                // screen point (150, 210).
                var point = new Native.ScreenPoint { X = rect.Left + InputProfile.TimelinePointX, Y = rect.Top + InputProfile.TimelinePointY };
                IntPtr hit = Native.WindowFromPoint(point);
                if (hit != Timeline && !Native.IsChild(Timeline, hit)) {
                    throw new InvalidOperationException("The saved timeline point is covered by another window. Uncover it or set the point again.");
                }
                // The cursor is moved first because LeftClick uses the current position. The 100
                // ms pause gives EDIUS time to move focus before it is checked.
                Native.SetCursorPos(point.X, point.Y);
                LeftClick();
                Thread.Sleep(100);
            }
            // Runs on both paths. Without a saved point this is the only way out besides the early
            // return, so an unset point produces this message.
            if (!TimelineHasFocus()) {
                throw new InvalidOperationException("Set the timeline point first: move the pointer onto an empty timeline header during the countdown. Turn Full Screen Preview off while running the batch.");
            }
        }

        /// <summary>
        /// Saves the current cursor position as an offset inside the timeline, together with the
        /// timeline's size and the EDIUS major version, then persists the profile and makes it the
        /// active InputProfile.
        /// </summary>
        public void CaptureTimelinePoint(Profile profile) {
            Guard();
            Native.ScreenPoint cursor;
            Native.GetCursorPos(out cursor);
            IntPtr hit = Native.WindowFromPoint(cursor);
            if (hit != Timeline && !Native.IsChild(Timeline, hit)) {
                throw new InvalidOperationException("Move the pointer onto the EDIUS timeline's empty top header.");
            }
            Native.WindowRect rect;
            Native.GetWindowRect(Timeline, out rect);
            int offsetY = cursor.Y - rect.Top;
            // Only the top 36 pixels of the timeline window are accepted, and not over a window
            // whose class contains Button. A cursor 15 px below the top qualifies, while 36 px
            // does not.
            if (offsetY < 0 || offsetY >= 36 || Native.Class(hit).IndexOf("Button", StringComparison.OrdinalIgnoreCase) >= 0) {
                throw new InvalidOperationException("Choose EMPTY space in the timeline's top header, away from buttons and clips.");
            }
            // Width and height are stored so that Focus can reject the point after the timeline is
            // resized.
            profile.TimelineEdiusMajor = MajorVersion;
            profile.TimelinePointX = cursor.X - rect.Left;
            profile.TimelinePointY = offsetY;
            profile.TimelineWidth = rect.Right - rect.Left;
            profile.TimelineHeight = rect.Bottom - rect.Top;
            profile.Save();
            InputProfile = profile;
        }

        /// <summary>
        /// Polls the cursor every 40 ms for at most 30 seconds. It captures as soon as the pointer
        /// rests in the timeline's top 36-pixel band away from a button. The cancel callback and
        /// Guard are checked on every pass, so cancelling or opening a dialog ends the wait at
        /// once.
        /// </summary>
        public void WaitForTimelinePoint(Profile profile, Func<bool> cancelled) {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 30000L) {
                if (cancelled()) {
                    throw new OperationCanceledException();
                }
                // Guard runs in the loop, so a dialog opened while waiting throws instead of being
                // polled for the rest of the 30 seconds.
                Guard();
                Native.ScreenPoint cursor;
                Native.GetCursorPos(out cursor);
                IntPtr hit = Native.WindowFromPoint(cursor);
                Native.WindowRect rect;
                Native.GetWindowRect(Timeline, out rect);
                if (hit == Timeline || Native.IsChild(Timeline, hit)) {
                    // Applies the same band and button test that CaptureTimelinePoint enforces.
                    // CaptureTimelinePoint reads the cursor again, though, so a move between the
                    // two reads can still make it throw.
                    if (cursor.Y >= rect.Top && cursor.Y < rect.Top + 36 && Native.Class(hit).IndexOf("Button", StringComparison.OrdinalIgnoreCase) < 0) {
                        CaptureTimelinePoint(profile);
                        return;
                    }
                }
                Thread.Sleep(40);
            }
            throw new InvalidOperationException("Timeline point was not captured. Click Set timeline point, then move onto EMPTY space in the timeline's top header. Keep both apps visible.");
        }

        /// <summary>
        /// Keystrokes always go through Focus first, so they reach the timeline or an exception is
        /// raised before anything is typed.
        /// </summary>
        public void Keys(string keys) {
            Focus();
            KeyInjector.Send(keys);
        }

        /// <summary>
        /// Finds the first window that contains a child with this control id and sends its owner
        /// window a WM_COMMAND for that id. Returns true once EDIUS accepts the command, false when
        /// no window has the control, and throws when the control is disabled or EDIUS does not
        /// answer within 2 s.
        /// </summary>
        public bool InvokeId(int id) {
            // Non-positive ids return false before any focus change or click.
            if (id <= 0) {
                return false;
            }
            Focus();
            Thread.Sleep(100);
            // Windows are tried in their Connect order, and only the first window that contains
            // the control receives the command.
            foreach (IntPtr window in Windows) {
                IntPtr control = Native.Child(window, id);
                if (control == IntPtr.Zero) {
                    continue;
                }
                if (!Native.IsWindowEnabled(control)) {
                    throw new InvalidOperationException("This command is disabled in EDIUS. Select suitable clips or open the correct panel.");
                }
                IntPtr result;
                // SendMessageTimeout returns zero on timeout, on a hung target or on failure. All
                // three are reported the same way.
                if (Native.SendMessageTimeout(window, WmCommand, (IntPtr)id, IntPtr.Zero, SmtoAbortIfHung, 2000u, out result) == IntPtr.Zero) {
                    throw new InvalidOperationException("EDIUS did not respond to the command.");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Normalizes a menu label for comparison: keeps the text before a tab (the shortcut
        /// column), drops &amp; mnemonic markers, trims it, strips trailing dots and lowercases it.
        /// Example: "&amp;Delete Parts...\tCtrl+D" becomes "delete parts".
        /// </summary>
        private static string Clean(string value) {
            string text = value.Split('\t')[0].Replace("&", "").Trim();
            return text.TrimEnd('.').ToLowerInvariant();
        }

        /// <summary>
        /// Recursively collects each command item under a menu as (slash-joined cleaned path,
        /// command id, parent menu handle). The parent handle is kept so that GetMenuState can
        /// later check the item in its own menu.
        /// </summary>
        private void ReadMenu(IntPtr menu, string prefix, List<Tuple<string, uint, IntPtr>> output, int depth) {
            // Stops descending below twelve levels, which bounds the recursion even if a menu
            // structure loops back on itself.
            if (depth > 12) {
                return;
            }
            // Items are read by position. GetMenuItemCount returns -1 on failure, which simply
            // makes the loop run zero times.
            for (int index = 0; index < Native.GetMenuItemCount(menu); index++) {
                var buffer = new StringBuilder(512);
                Native.GetMenuString(menu, (uint)index, buffer, buffer.Capacity, MfByPosition);
                string label = Clean(buffer.ToString());
                // Separators and items whose cleaned label is empty contribute no path and are
                // skipped.
                if (label.Length == 0) {
                    continue;
                }
                string path = prefix.Length == 0 ? label : prefix + "/" + label;
                IntPtr subMenu = Native.GetSubMenu(menu, index);
                if (subMenu != IntPtr.Zero) {
                    ReadMenu(subMenu, path, output, depth + 1);
                } else {
                    uint id = Native.GetMenuItemID(menu, index);
                    // GetMenuItemID yields 0xFFFFFFFF for submenu entries or on failure. Those
                    // values and id 0 are excluded, so only invokable commands are listed.
                    if (id != 0u && id != uint.MaxValue) {
                        output.Add(Tuple.Create(path, id, menu));
                    }
                }
            }
        }

        /// <summary>
        /// Returns every cleaned leaf path of the main menu in menu order. Identical labels in the
        /// same place produce duplicate entries.
        /// </summary>
        public List<string> MenuPaths() {
            var items = new List<Tuple<string, uint, IntPtr>>();
            ReadMenu(Native.GetMenu(Main), "", items, 0);
            return items.Select(x => x.Item1).ToList();
        }

        /// <summary>
        /// Cleans each segment of the requested path the same way as the menu labels, so
        /// "Edit/Select/All..." matches "edit/select/all". Returns false for an empty path or for
        /// zero or several matches, throws when the item is disabled or EDIUS does not respond, and
        /// returns true once the command is sent to the main window.
        /// </summary>
        public bool InvokeMenu(string path) {
            if (string.IsNullOrWhiteSpace(path)) {
                return false;
            }
            var items = new List<Tuple<string, uint, IntPtr>>();
            ReadMenu(Native.GetMenu(Main), "", items, 0);
            string target = string.Join("/", path.Split('/').Select(Clean).ToArray());
            List<Tuple<string, uint, IntPtr>> matches = items.Where(x => x.Item1 == target).ToList();
            // Ambiguous paths return false instead of choosing one of the matches.
            if (matches.Count != 1) {
                return false;
            }
            Tuple<string, uint, IntPtr> item = matches[0];
            // A flags argument of 0 means MF_BYCOMMAND, so the item is looked up by id within its
            // own parent menu.
            if ((Native.GetMenuState(item.Item3, item.Item2, 0u) & MfGrayedOrDisabled) != 0u) {
                throw new InvalidOperationException("This EDIUS command is currently disabled.");
            }
            Guard();
            IntPtr result;
            // Guard runs just before sending so that a dialog opened during the menu walk blocks
            // the command.
            if (Native.SendMessageTimeout(Main, WmCommand, (IntPtr)item.Item2, IntPtr.Zero, SmtoAbortIfHung, 2000u, out result) == IntPtr.Zero) {
                throw new InvalidOperationException("EDIUS did not respond.");
            }
            return true;
        }

        /// <summary>
        /// Reads the text of the main window's child 10008 with a 2 s WM_GETTEXT. Throws when the
        /// control is missing, the message fails, or the text is empty.
        /// </summary>
        public string Timecode() {
            IntPtr control = Native.Child(Main, 10008);
            if (control == IntPtr.Zero) {
                throw new InvalidOperationException("Recorder timecode is unavailable. Show the Recorder preview.");
            }
            var buffer = new StringBuilder(128);
            IntPtr length;
            // wParam limits the copy to the 128-character buffer, terminator included, so longer
            // text comes back cut off. A returned length of zero is treated as a failure.
            if (Native.ReadText(control, WmGetText, (IntPtr)buffer.Capacity, buffer, SmtoAbortIfHung, 2000u, out length) == IntPtr.Zero || length.ToInt64() == 0L) {
                throw new InvalidOperationException("EDIUS Recorder timecode could not be read. No further transitions were sent.");
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Searches child windows that have dialog id 1 or a class containing Tab. It returns the
        /// first UI Automation tab item, among that control's direct children, whose name exactly
        /// equals the given name, or null.
        /// </summary>
        private AutomationElement FindTab(IntPtr window, string name) {
            foreach (IntPtr tabs in Native.Children(window, c => Native.GetDlgCtrlID(c) == 1 || Native.Class(c).IndexOf("Tab", StringComparison.OrdinalIgnoreCase) >= 0)) {
                AutomationElement tab = AutomationElement.FromHandle(tabs).FindFirst(TreeScope.Children, new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem),
                    new PropertyCondition(AutomationElement.NameProperty, name)));
                if (tab != null) {
                    return tab;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the effect list control (child 59652), trying three ways in turn. First the
        /// control as it already is. Then after selecting an "Effect" tab and waiting 150 ms. Then
        /// after sending the 56576 command to a window whose enabled control of that id is named
        /// "Show Effect View" and waiting 250 ms. Throws when all three fail.
        /// </summary>
        private IntPtr EffectList() {
            Guard();
            foreach (IntPtr window in Windows) {
                IntPtr list = Native.Child(window, 59652);
                if (list != IntPtr.Zero) {
                    return list;
                }
            }
            // Reached only when no window has the list yet. Selecting the tab may create it, so
            // the lookup runs again after a pause.
            foreach (IntPtr window in Windows) {
                AutomationElement tab = FindTab(window, "Effect");
                object pattern;
                if (tab != null && tab.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) {
                    ((SelectionItemPattern)pattern).Select();
                    Thread.Sleep(150);
                    IntPtr list = Native.Child(window, 59652);
                    if (list != IntPtr.Zero) {
                        return list;
                    }
                }
            }
            // The command is sent only when the control's name reads Show Effect View, so it is
            // not sent to a control that shows any other name.
            foreach (IntPtr window in Windows) {
                IntPtr toggle = Native.Child(window, 56576);
                if (toggle != IntPtr.Zero && Native.IsWindowEnabled(toggle) && EffectAccess.ControlName(toggle).Equals("Show Effect View", StringComparison.OrdinalIgnoreCase)) {
                    IntPtr result;
                    if (Native.SendMessageTimeout(window, WmCommand, (IntPtr)56576, IntPtr.Zero, SmtoAbortIfHung, 2000u, out result) == IntPtr.Zero) {
                        throw new InvalidOperationException("EDIUS could not show the effect view.");
                    }
                    Thread.Sleep(250);
                    IntPtr list = Native.Child(window, 59652);
                    if (list != IntPtr.Zero) {
                        return list;
                    }
                }
            }
            throw new InvalidOperationException("Open View > Window > Effect in EDIUS, select the Effect tab and a folder, and turn off Hide Effect View. Then load again.");
        }

        private AutomationElement EffectRoot() {
            return AutomationElement.FromHandle(EffectList());
        }

        /// <summary>
        /// Collects enabled, on-screen, non-blank-named UI Automation list items. It looks under
        /// every child of the root's window that has a List class or the dialog id 59650, 5303 or
        /// 5304, optionally only items whose name equals the given one. Results from all matching
        /// lists are concatenated.
        /// </summary>
        private List<AutomationElement> Items(AutomationElement root, string name = null) {
            var items = new List<AutomationElement>();
            IntPtr rootHandle = (IntPtr)root.Current.NativeWindowHandle;
            foreach (IntPtr list in Native.Children(rootHandle, c => Native.Class(c).IndexOf("List", StringComparison.OrdinalIgnoreCase) >= 0 || Native.GetDlgCtrlID(c) == 59650 || Native.GetDlgCtrlID(c) == 5303 || Native.GetDlgCtrlID(c) == 5304)) {
                Condition condition;
                if (name != null) {
                    condition = new AndCondition(
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem),
                        new PropertyCondition(AutomationElement.NameProperty, name));
                } else {
                    condition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);
                }
                foreach (AutomationElement item in AutomationElement.FromHandle(list).FindAll(TreeScope.Descendants, condition)) {
                    // Off-screen items are excluded, so scrolled-away entries are not returned.
                    if (!item.Current.IsOffscreen && item.Current.IsEnabled && !string.IsNullOrWhiteSpace(item.Current.Name)) {
                        items.Add(item);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Unlike Items, this reads only the effect list's direct list-item children and keeps
        /// off-screen entries, filtering only on enabled and non-blank name.
        /// </summary>
        private List<AutomationElement> PaletteItems() {
            AutomationElementCollection all = EffectRoot().FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem));
            var items = new List<AutomationElement>();
            foreach (AutomationElement item in all) {
                if (item.Current.IsEnabled && !string.IsNullOrWhiteSpace(item.Current.Name)) {
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>
        /// Names of all entries that EffectAccess.Read reports in the effect list. Outside worker
        /// mode the "visible" operation of UiBridge.Run supplies them instead.
        /// </summary>
        public List<string> VisibleEffects() {
            if (!UiBridge.WorkerMode) {
                return UiBridge.Run("visible", "", null).ToList();
            }
            return EffectAccess.Read(EffectList(), false).Select(e => e.Name).ToList();
        }

        /// <summary>
        /// Same source as VisibleEffects, but keeps only entries flagged Selected, in list order.
        /// </summary>
        public List<string> SelectedEffects() {
            if (!UiBridge.WorkerMode) {
                return UiBridge.Run("selected", "", null).ToList();
            }
            return EffectAccess.Read(EffectList(), false).Where(e => e.Selected).Select(e => e.Name).ToList();
        }

        /// <summary>
        /// Works on the first window that has an Effect tab: selects the tab, finds a tree item
        /// named VideoFilters in a Tree-class child, expands it if collapsed and selects it. Only
        /// that window is tried; it either returns or throws.
        /// </summary>
        public void OpenVideoFilters() {
            Guard();
            foreach (IntPtr window in Windows) {
                AutomationElement tab = FindTab(window, "Effect");
                if (tab == null) {
                    continue;
                }
                object pattern;
                if (tab.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) {
                    ((SelectionItemPattern)pattern).Select();
                } else {
                    throw new InvalidOperationException("Open the Effect tab in EDIUS manually.");
                }
                // The pauses after selecting the tab and the folder let EDIUS rebuild the palette
                // before the next lookup.
                Thread.Sleep(250);
                AutomationElement folder = null;
                foreach (IntPtr tree in Native.Children(window, c => Native.Class(c).IndexOf("Tree", StringComparison.OrdinalIgnoreCase) >= 0)) {
                    folder = AutomationElement.FromHandle(tree).FindFirst(TreeScope.Descendants, new AndCondition(
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TreeItem),
                        new PropertyCondition(AutomationElement.NameProperty, "VideoFilters")));
                    if (folder != null) {
                        break;
                    }
                }
                if (folder == null) {
                    throw new InvalidOperationException("Expand the Effect tree and select VideoFilters in EDIUS, then retry.");
                }
                // Expanding is optional. The folder is selected whether or not it supports
                // expanding, but it must support selection.
                if (folder.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out pattern)) {
                    var expander = (ExpandCollapsePattern)pattern;
                    if (expander.Current.ExpandCollapseState == ExpandCollapseState.Collapsed) {
                        expander.Expand();
                    }
                }
                if (folder.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) {
                    ((SelectionItemPattern)pattern).Select();
                } else {
                    throw new InvalidOperationException("Select VideoFilters in EDIUS manually.");
                }
                Thread.Sleep(300);
                return;
            }
            throw new InvalidOperationException("Show the EDIUS Effect palette first.");
        }

        /// <summary>
        /// True when the VideoFilters folder lists an entry named exactly Stabilizer. Outside
        /// worker mode, the first field returned for "check" must be "yes".
        /// </summary>
        public bool CheckStabilizer() {
            if (!UiBridge.WorkerMode) {
                return UiBridge.Run("check", "", null).FirstOrDefault() == "yes";
            }
            OpenVideoFilters();
            return VisibleEffects().Contains("Stabilizer");
        }

        /// <summary>
        /// Opens VideoFilters and then uses the Stabilizer entry's context menu to choose Add to
        /// Timeline.
        /// </summary>
        public void AddStabilizer() {
            if (!UiBridge.WorkerMode) {
                UiBridge.Run("stabilize", "", null);
                return;
            }
            OpenVideoFilters();
            EffectMenu("Stabilizer", "Add to Timeline");
        }

        /// <summary>
        /// Finds the first window that has an Information tab, selects it, and double-clicks the
        /// single on-screen list item named Stabilizer. Throws unless exactly one such item is
        /// visible and EDIUS can be brought to the foreground.
        /// </summary>
        public void OpenStabilizerSettings() {
            if (!UiBridge.WorkerMode) {
                UiBridge.Run("settings", "", null);
                return;
            }
            Guard();
            foreach (IntPtr window in Windows) {
                AutomationElement root = AutomationElement.FromHandle(window);
                // This searches all descendants, unlike FindTab, so a tab item nested deeper than
                // a tab control's direct children is found too.
                AutomationElement tab = root.FindFirst(TreeScope.Descendants, new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem),
                    new PropertyCondition(AutomationElement.NameProperty, "Information")));
                if (tab == null) {
                    continue;
                }
                object pattern;
                if (tab.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) {
                    ((SelectionItemPattern)pattern).Select();
                }
                Thread.Sleep(200);
                AutomationElementCollection found = root.FindAll(TreeScope.Descendants, new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem),
                    new PropertyCondition(AutomationElement.NameProperty, "Stabilizer")));
                var visible = new List<AutomationElement>();
                foreach (AutomationElement item in found) {
                    if (!item.Current.IsOffscreen) {
                        visible.Add(item);
                    }
                }
                // Zero or several visible Stabilizer rows both throw, so the settings of an
                // unintended instance are never opened.
                if (visible.Count != 1) {
                    throw new InvalidOperationException("Select one stabilized clip in EDIUS. Its Information palette must show exactly one Stabilizer effect.");
                }
                System.Windows.Point clickPoint;
                if (!visible[0].TryGetClickablePoint(out clickPoint)) {
                    throw new InvalidOperationException("Stabilizer settings cannot be opened in this layout.");
                }
                // The click must reach EDIUS. If SetForegroundWindow leaves another process in
                // front, the method throws before moving the pointer.
                Native.SetForegroundWindow(window);
                uint foregroundPid;
                Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out foregroundPid);
                if (foregroundPid != Pid) {
                    throw new InvalidOperationException("EDIUS could not receive focus.");
                }
                Native.SetCursorPos((int)clickPoint.X, (int)clickPoint.Y);
                // Two left clicks 65 ms apart at the item's clickable point form a double-click.
                // The UI Automation point is in screen coordinates and is truncated to whole
                // pixels.
                for (int click = 0; click < 2; click++) {
                    LeftClick();
                    Thread.Sleep(65);
                }
                return;
            }
            throw new InvalidOperationException("Show the Information palette in EDIUS first.");
        }

        /// <summary>
        /// Uses the named effect's context menu to choose Set as Default Effect, or passes the name
        /// to the "default" operation of UiBridge.Run outside worker mode.
        /// </summary>
        public void DefaultEffect(string name) {
            if (!UiBridge.WorkerMode) {
                UiBridge.Run("default", name, null);
                return;
            }
            EffectMenu(name, "Set as Default Effect");
        }

        /// <summary>
        /// Looks through EDIUS's visible top-level popup-menu windows (class "#32768") for a menu
        /// item whose name equals the given one. Returns the first that is on screen and enabled,
        /// or null.
        /// </summary>
        private AutomationElement FindPopupItem(string name) {
            var popups = new List<IntPtr>();
            Native.EnumWindows(new Native.EnumProc((h, p) => {
                uint pid;
                Native.GetWindowThreadProcessId(h, out pid);
                // Context menus appear as separate top-level windows, which is why the search uses
                // EnumWindows instead of the stored Windows list.
                if (pid == Pid && Native.IsWindowVisible(h) && Native.Class(h) == "#32768") {
                    popups.Add(h);
                }
                return true;
            }), IntPtr.Zero);
            foreach (IntPtr popup in popups) {
                AutomationElementCollection items = AutomationElement.FromHandle(popup).FindAll(TreeScope.Descendants, new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.MenuItem),
                    new PropertyCondition(AutomationElement.NameProperty, name)));
                foreach (AutomationElement item in items) {
                    if (!item.Current.IsOffscreen && item.Current.IsEnabled) {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Selects one named effect by clicking it, then right-clicks it and walks a
        /// slash-separated menu path. The final item is invoked through UI Automation or clicked.
        /// Each stage is checked: a unique entry, an uncovered point, and a selection that holds
        /// only this effect. A failure throws before the menu is used.
        /// </summary>
        private void EffectMenu(string name, string menuName) {
            Guard();
            IntPtr list = EffectList();
            // Names are compared exactly, so duplicate or missing entries throw here before any
            // pointer movement.
            List<EffectEntry> matches = EffectAccess.Read(list, false).Where(e => e.Name == name).ToList();
            if (matches.Count != 1) {
                throw new InvalidOperationException("Effect is not uniquely available: " + name + ". Keep its Effect folder open.");
            }
            EffectEntry entry = matches[0];
            List<EffectEntry> entries = EffectAccess.Read(list, false);
            if (Native.Class(list) == "SysListView32") {
                IntPtr result;
                // For a standard list view, the entry is scrolled into view by its index in a
                // fresh read. The reply is not checked, and the 100 ms pause lets the scroll
                // settle.
                Native.SendMessageTimeout(list, LvmEnsureVisible, (IntPtr)entries.FindIndex(e => e.Name == name), IntPtr.Zero, SmtoAbortIfHung, 2000u, out result);
                Thread.Sleep(100);
            }
            System.Drawing.Point point = entry.Point();
            // WindowFromPoint confirms that nothing covers the entry; a click there would
            // otherwise land in another window.
            IntPtr hit = Native.WindowFromPoint(new Native.ScreenPoint { X = point.X, Y = point.Y });
            if (hit != list && !Native.IsChild(list, hit)) {
                throw new InvalidOperationException("Keep the Effect palette uncovered and the chosen preset visible.");
            }
            Native.SetCursorPos(point.X, point.Y);
            LeftClick();
            Thread.Sleep(150);
            // The click must leave exactly this one entry selected. An extra or different
            // selection throws, so the context menu is never opened for the wrong effect.
            string[] selected = EffectAccess.Read(list, false).Where(e => e.Selected).Select(e => e.Name).ToArray();
            if (selected.Length != 1 || selected[0] != name) {
                throw new InvalidOperationException("The chosen preset could not be selected uniquely. No transition was added.");
            }
            // The right-click happens at the same point, so the context menu belongs to the entry
            // just selected.
            Native.SetCursorPos(point.X, point.Y);
            RightClick();
            AutomationElement item = null;
            string[] steps = menuName.Split('/');
            foreach (string step in steps) {
                item = null;
                // Each menu level is polled up to 12 times at 75 ms, about 0.9 s, because popups
                // appear asynchronously.
                for (int attempt = 0; attempt < 12 && item == null; attempt++) {
                    Thread.Sleep(75);
                    item = FindPopupItem(step);
                }
                if (item == null) {
                    break;
                }
                // Intermediate levels are clicked at their centre to open the submenu. For "Add to
                // Timeline/Out", Add to Timeline is clicked and Out is left for the final invoke.
                if (step != steps.Last()) {
                    var bounds = item.Current.BoundingRectangle;
                    Native.SetCursorPos((int)(bounds.Left + bounds.Width / 2d), (int)(bounds.Top + bounds.Height / 2d));
                    LeftClick();
                    Thread.Sleep(150);
                }
            }
            // When a level never appears, Escape closes the open menu, but only if EDIUS is in
            // front so the key does not reach another app.
            if (item == null) {
                uint foregroundPid;
                Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out foregroundPid);
                if (foregroundPid == Pid) {
                    KeyInjector.Send("{ESC}");
                }
                throw new InvalidOperationException(menuName + " was not available for " + name + ". Check the English EDIUS Effect palette and clip selection.");
            }
            object pattern;
            // InvokePattern is preferred; a centre click is the fallback for items that do not
            // expose it.
            if (item.TryGetCurrentPattern(InvokePattern.Pattern, out pattern)) {
                ((InvokePattern)pattern).Invoke();
                return;
            }
            var itemBounds = item.Current.BoundingRectangle;
            Native.SetCursorPos((int)(itemBounds.Left + itemBounds.Width / 2d), (int)(itemBounds.Top + itemBounds.Height / 2d));
            LeftClick();
        }

        /// <summary>
        /// Returns the Transition name field from the Information list (child 5304), taken from the
        /// entry's value or, when that is empty, from text after a "Value: " prefix in its
        /// description. Returns "" when no list or entry has one.
        /// </summary>
        public string OrderedTransitionName() {
            if (!UiBridge.WorkerMode) {
                return UiBridge.Run("ordered-name", "", null).Single();
            }
            // Called for its checks only: it selects the Information tab and throws unless exactly
            // one item is selected. Its returned clip is ignored.
            OrderedClip(true);
            foreach (IntPtr window in Windows) {
                IntPtr list = Native.Child(window, 5304);
                if (list == IntPtr.Zero) {
                    continue;
                }
                EffectEntry entry = EffectAccess.Read(list, false).FirstOrDefault(e => e.Name.Equals("Transition name", StringComparison.OrdinalIgnoreCase));
                if (entry != null) {
                    // Substring(7) drops the seven characters of "Value: ", so "Value: Dissolve"
                    // yields "Dissolve".
                    return entry.Value.Length > 0 ? entry.Value : entry.Description.StartsWith("Value: ") ? entry.Description.Substring(7) : "";
                }
            }
            return "";
        }

        /// <summary>
        /// Reads the single selected timeline item. Returns null when allowTransition is true and
        /// the Information rows show a transition; otherwise returns a clip snapshot from ReadClip,
        /// or throws.
        /// </summary>
        public ClipSnapshot OrderedClip(bool allowTransition = false) {
            if (!UiBridge.WorkerMode) {
                // Outside worker mode, "skip" asks the operation to allow transitions. An empty
                // result then means a transition, and five fields map to name, in, out, duration
                // and a ripple flag that is true only for "on".
                string[] fields = UiBridge.Run("ordered-clip", allowTransition ? "skip" : "", null);
                if (fields.Length == 0 && allowTransition) {
                    return null;
                }
                if (fields.Length != 5) {
                    throw new InvalidOperationException("Single clip information is incomplete.");
                }
                return new ClipSnapshot { Name = fields[0], In = fields[1], Out = fields[2], Duration = fields[3], Ripple = fields[4] == "on" };
            }
            Guard();
            // Only the first window whose Information tab can be selected is used; it is selected
            // and given 150 ms to refresh.
            foreach (IntPtr window in Windows) {
                AutomationElement tab = FindTab(window, "Information");
                object pattern;
                if (tab != null && tab.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) {
                    ((SelectionItemPattern)pattern).Select();
                    Thread.Sleep(150);
                    break;
                }
            }
            IntPtr[] counters = Windows.Select(w => Native.Child(w, 5434)).Where(h => h != IntPtr.Zero).ToArray();
            // Exactly one counter control must exist across all windows, and its trimmed text must
            // be exactly "1/1"; anything else means the selection is not the single item required.
            if (counters.Length != 1 || Native.Text(counters[0]).Trim() != "1/1") {
                throw new InvalidOperationException("Select ONE video clip on the intended timeline track. Ordered transitions advance from that clip; do not select the whole timeline.");
            }
            // Transitions are recognized by a "Transition name |" row in the diagnostic dump of
            // the Information lists.
            if (allowTransition && ClipReadDiagnostic().Any(row => row.StartsWith("Transition name |", StringComparison.OrdinalIgnoreCase))) {
                return null;
            }
            return ReadClip();
        }

        /// <summary>
        /// Takes a snapshot of the selected clip, applies the named effect through Add to
        /// Timeline/Out, waits 300 ms, and snapshots again. Throws if the clip's name or In point
        /// changed, since the edit then hit something other than the intended clip.
        /// </summary>
        public void AddOrderedTransition(string name, Func<bool> cancelled = null) {
            if (!UiBridge.WorkerMode) {
                UiBridge.Run("ordered-out", name, cancelled);
                return;
            }
            ClipSnapshot before = OrderedClip(false);
            EffectMenu(name, "Add to Timeline/Out");
            Thread.Sleep(300);
            ClipSnapshot after = OrderedClip(false);
            // Out and Duration are not compared; only Name and In identify the clip here.
            if (after.Name != before.Name || after.In != before.In) {
                throw new InvalidOperationException("The target clip changed while adding " + name + ". Inspect EDIUS before continuing.");
            }
        }

        /// <summary>
        /// Returns "Name | Value | Description" rows from the first window's applied-effects list
        /// (child 5303), or an empty array when no window has that list.
        /// </summary>
        public string[] AppliedEffectRows() {
            Guard();
            foreach (IntPtr window in Windows) {
                IntPtr list = Native.Child(window, 5303);
                if (list != IntPtr.Zero) {
                    return EffectAccess.Read(list, true).Select(row => row.Name + " | " + row.Value + " | " + row.Description).ToArray();
                }
            }
            return new string[0];
        }

        /// <summary>
        /// Chooses effect names through PanelEffectPlan.Resolve, optionally clicks a single chosen
        /// effect so it is the only selection, and sends the 56579 command to the window that holds
        /// that button. It reports success by comparing applied-effect row counts before and after.
        /// </summary>
        public string AddPanelEffect(string chosen, Func<bool> cancelled = null) {
            if (!UiBridge.WorkerMode) {
                return UiBridge.Run("add-panel", chosen ?? "", cancelled).Single();
            }
            Guard();
            List<EffectEntry> entries = EffectAccess.Read(EffectList(), false);
            // Resolve receives every listed name, the currently selected names and the requested
            // name. Its result is the selection that must be active before the command is sent.
            string[] names = PanelEffectPlan.Resolve(entries.Select(x => x.Name), entries.Where(x => x.Selected).Select(x => x.Name), chosen);
            string[] rowsBefore = AppliedEffectRows();
            // A click happens when a name was requested or only one name resolved. Otherwise the
            // user's existing multi-selection is used unchanged.
            if (!string.IsNullOrWhiteSpace(chosen) || names.Length == 1) {
                // Single throws if the name is missing from the list or appears more than once, so
                // an ambiguous effect is never clicked.
                EffectEntry entry = entries.Single(x => x.Name == names[0]);
                IntPtr list = EffectList();
                if (Native.Class(list) == "SysListView32") {
                    IntPtr result;
                    Native.SendMessageTimeout(list, LvmEnsureVisible, (IntPtr)entries.IndexOf(entry), IntPtr.Zero, SmtoAbortIfHung, 2000u, out result);
                    Thread.Sleep(100);
                }
                System.Drawing.Point point = entry.Point();
                IntPtr hit = Native.WindowFromPoint(new Native.ScreenPoint { X = point.X, Y = point.Y });
                if (hit != list && !Native.IsChild(list, hit)) {
                    throw new InvalidOperationException("Keep the chosen effect visible and the Effect palette uncovered, then retry.");
                }
                Native.SetCursorPos(point.X, point.Y);
                LeftClick();
                Thread.Sleep(250);
                string[] picked = EffectAccess.Read(EffectList(), false).Where(x => x.Selected).Select(x => x.Name).ToArray();
                if (picked.Length != 1 || picked[0] != names[0]) {
                    throw new InvalidOperationException("EDIUS did not select the chosen effect. No Add to Timeline command was sent.");
                }
            }
            // The command goes to the first window that contains the 56579 button, and the button
            // must be enabled.
            IntPtr owner = IntPtr.Zero;
            IntPtr addButton = IntPtr.Zero;
            foreach (IntPtr window in Windows) {
                IntPtr button = Native.Child(window, 56579);
                if (button != IntPtr.Zero) {
                    owner = window;
                    addButton = button;
                    break;
                }
            }
            if (addButton == IntPtr.Zero || !Native.IsWindowEnabled(addButton)) {
                throw new InvalidOperationException("Add to Timeline is disabled in EDIUS. Select suitable timeline clips (video/audio/mixer), then choose a compatible effect.");
            }
            Guard();
            string[] selection = EffectAccess.Read(EffectList(), false).Where(x => x.Selected).Select(x => x.Name).ToArray();
            // The selection is checked again right before sending, in the same order as the
            // resolved names, so a selection changed in between stops the command.
            if (!selection.SequenceEqual(names)) {
                throw new InvalidOperationException("The EDIUS effect selection changed. No Add to Timeline command was sent.");
            }
            IntPtr sent;
            if (Native.SendMessageTimeout(owner, WmCommand, (IntPtr)56579, IntPtr.Zero, SmtoAbortIfHung, 2000u, out sent) == IntPtr.Zero) {
                throw new InvalidOperationException("EDIUS did not respond to Add to Timeline. Inspect EDIUS before retrying.");
            }
            Thread.Sleep(350);
            string[] rowsAfter = AppliedEffectRows();
            // Confirmed only with a non-empty baseline that grew. For example 3 rows before and 5
            // after is confirmed; with 0 rows before, the weaker "sent" message is always
            // returned.
            bool confirmed = rowsBefore.Length > 0 && rowsAfter.Length > rowsBefore.Length;
            if (!confirmed) {
                return "Add to Timeline sent: " + string.Join(", ", names) + ". Check the selected clips in EDIUS before applying again.";
            }
            return "Add to Timeline: " + string.Join(", ", names) + ". Information shows additional effect entries.";
        }

        /// <summary>
        /// Runs Guard, then forwards the operation to UiBridge.Run with the argument prefixed by a
        /// "PID:" line; Pid 4312 and argument "x" become "PID:4312\nx".
        /// </summary>
        public string[] StudioCall(string operation, string argument, Func<bool> cancel = null) {
            Guard();
            return UiBridge.Run(operation, "PID:" + Pid + "\n" + argument, cancel);
        }

        /// <summary>
        /// Sends the timeline the command id that TransitionCommands.Find returns for this EDIUS
        /// executable and direction, then waits 180 ms for the selection to move.
        /// </summary>
        public void StudioNavigate(bool right) {
            Guard();
            ushort command = TransitionCommands.Find(Process.GetProcessById(Pid).MainModule.FileName, right);
            IntPtr result;
            if (Native.SendMessageTimeout(Timeline, WmCommand, (IntPtr)command, IntPtr.Zero, SmtoAbortIfHung, 2000u, out result) == IntPtr.Zero) {
                throw new InvalidOperationException("EDIUS did not respond to clip navigation.");
            }
            Thread.Sleep(180);
        }

        /// <summary>
        /// Returns the selected clip when one is selected; otherwise it returns a selection that
        /// holds only the transition name read from the Information palette.
        /// </summary>
        public TransitionSelection StudioRead() {
            ClipSnapshot clip = OrderedClip(true);
            if (clip != null) {
                return new TransitionSelection { Clip = clip };
            }
            return new TransitionSelection { Effect = OrderedTransitionName() };
        }

        /// <summary>
        /// Dispatches string-named Transition Studio operations to the methods above and encodes
        /// each result as a string array. Unknown names throw.
        /// </summary>
        public string[] StudioOperation(string operation, string argument) {
            if (operation == "studio-capabilities") {
                string executable = Process.GetProcessById(Pid).MainModule.FileName;
                // The first element is the command id for the right direction and the second for
                // the left.
                return new[] { TransitionCommands.Find(executable, true).ToString(), TransitionCommands.Find(executable, false).ToString() };
            }
            if (operation == "studio-read") {
                TransitionSelection selection = StudioRead();
                if (selection.Clip != null) {
                    // Clip results carry name, In, Out and Duration; the ripple flag is not
                    // included.
                    return new[] { "clip", selection.Clip.Name, selection.Clip.In, selection.Clip.Out, selection.Clip.Duration };
                }
                return new[] { "transition", selection.Effect };
            }
            if (operation == "studio-next" || operation == "studio-previous") {
                StudioNavigate(operation == "studio-next");
                return new string[0];
            }
            if (operation == "studio-apply") {
                // Expects exactly four newline-separated fields, in order: effect name, clip name,
                // In and Out.
                string[] parts = argument.Split('\n');
                if (parts.Length != 4) {
                    throw new InvalidOperationException("Missing target clip snapshot.");
                }
                for (int index = 0; index < 4; index++) {
                    // Each field is passed through Product.UnB64 and decoded as UTF-8 before it is
                    // compared.
                    parts[index] = Encoding.UTF8.GetString(Product.UnB64(parts[index]));
                }
                ClipSnapshot clip = OrderedClip(false);
                if (clip.Name != parts[1] || clip.In != parts[2] || clip.Out != parts[3]) {
                    throw new InvalidOperationException("The selected clip changed before applying the preset. Nothing was added.");
                }
                AddOrderedTransition(parts[0], null);
                return new string[0];
            }
            throw new InvalidOperationException("Unknown Transition Studio operation.");
        }

        /// <summary>
        /// Same depth-limited walk and label cleaning as ReadMenu, but records each command item as
        /// a CleanupMenu with its path, id and parent menu.
        /// </summary>
        private void CleanupMenus(IntPtr menu, string prefix, List<CleanupMenu> entries, int depth) {
            if (depth > 12) {
                return;
            }
            for (int index = 0; index < Native.GetMenuItemCount(menu); index++) {
                var buffer = new StringBuilder(512);
                Native.GetMenuString(menu, (uint)index, buffer, buffer.Capacity, MfByPosition);
                string label = Clean(buffer.ToString());
                if (label.Length == 0) {
                    continue;
                }
                string path = prefix.Length == 0 ? label : prefix + "/" + label;
                IntPtr subMenu = Native.GetSubMenu(menu, index);
                if (subMenu != IntPtr.Zero) {
                    CleanupMenus(subMenu, path, entries, depth + 1);
                } else {
                    uint id = Native.GetMenuItemID(menu, index);
                    if (id != 0u && id != uint.MaxValue) {
                        entries.Add(new CleanupMenu { Path = path, Id = id, Parent = menu });
                    }
                }
            }
        }

        /// <summary>
        /// Guard runs before the walk so that a dialog-blocked EDIUS throws instead of returning a
        /// menu list.
        /// </summary>
        private List<CleanupMenu> CleanupMenuEntries() {
            Guard();
            var entries = new List<CleanupMenu>();
            CleanupMenus(Native.GetMenu(Main), "", entries, 0);
            return entries;
        }

        /// <summary>
        /// Requires exactly one command at the cleaned path. Otherwise it throws, and nothing has
        /// been sent to EDIUS.
        /// </summary>
        private CleanupMenu CleanupMatch(string path) {
            CleanupMenu[] matches = CleanupMenuEntries().Where(x => x.Path == path).ToArray();
            if (matches.Length != 1) {
                throw new InvalidOperationException("This EDIUS build has no unique cleanup command: " + path + ". No shortcut fallback was sent.");
            }
            return matches[0];
        }

        /// <summary>
        /// Brings the timeline to the front and clicks its header, 18 px below the top, at points
        /// 120, 200, 280, 360 and 440 px in from the right edge. It stops at the first click that
        /// gives the timeline keyboard focus.
        /// </summary>
        private void CleanupFocus() {
            Guard();
            Native.SetForegroundWindow(Timeline);
            Thread.Sleep(120);
            Native.WindowRect rect;
            Native.GetWindowRect(Timeline, out rect);
            // A minimum width of 600 px keeps all five probe points, the farthest 440 px in,
            // inside the timeline.
            if (rect.Right - rect.Left < 600) {
                throw new InvalidOperationException("Widen the EDIUS timeline before cleanup.");
            }
            bool focused = false;
            for (int offset = 120; offset < 500; offset += 80) {
                var point = new Native.ScreenPoint { X = rect.Right - offset, Y = rect.Top + 18 };
                IntPtr hit = Native.WindowFromPoint(point);
                // && binds before ||, so a point passes either when it hits the timeline itself or
                // when it hits a descendant with id 50 whose class does not contain Button.
                if (hit == Timeline || Native.IsChild(Timeline, hit) && Native.GetDlgCtrlID(hit) == 50 && Native.Class(hit).IndexOf("Button", StringComparison.OrdinalIgnoreCase) < 0) {
                    Native.SetCursorPos(point.X, point.Y);
                    LeftClick();
                    Thread.Sleep(100);
                    if (TimelineHasFocus()) {
                        focused = true;
                        break;
                    }
                }
            }
            if (!focused) {
                throw new InvalidOperationException("Keep the empty right side of the EDIUS timeline header visible, then retry cleanup.");
            }
        }

        /// <summary>
        /// Resolves the menu path, focuses the timeline and sends the command as an
        /// accelerator-style WM_COMMAND to the timeline, then waits 300 ms and checks for a dialog.
        /// </summary>
        private void CleanupSend(string path) {
            Guard();
            CleanupMenu entry = CleanupMatch(path);
            CleanupFocus();
            IntPtr result;
            // OR-ing in 0x10000 turns id 0x8123 into wParam 0x18123: the same command id in the
            // low word, with the accelerator source in the high word.
            if (Native.SendMessageTimeout(Timeline, WmCommand, (IntPtr)(entry.Id | AcceleratorNotification), IntPtr.Zero, SmtoAbortIfHung, 2000u, out result) == IntPtr.Zero) {
                throw new InvalidOperationException("EDIUS did not respond to cleanup.");
            }
            Thread.Sleep(300);
            // The closing Guard throws if the command opened a dialog or disabled EDIUS, so the
            // next step in a plan does not run into it.
            Guard();
        }

        /// <summary>
        /// Lists main-menu command paths under a "delete parts/transition" branch or starting with
        /// "edit/select/", each with its id. The patterns are lowercase because Clean lowercases
        /// every label.
        /// </summary>
        public string[] CleanupReport() {
            return CleanupMenuEntries()
                .Where(x => x.Path.Contains("delete parts/transition") || x.Path.StartsWith("edit/select/"))
                .Select(x => x.Path + " | " + x.Id)
                .ToArray();
        }

        /// <summary>
        /// For the "Selected transition" scope it first requires that the selection is a named
        /// transition. It then lets TransitionCleanupPlan drive the cleanup with three callbacks: a
        /// path check that throws unless the command is unique, CleanupSend, and a checkpoint that
        /// honours cancellation and runs Guard.
        /// </summary>
        public void RemoveTimelineTransitions(string scope, Func<bool> cancel) {
            // Called with the scope before anything else; its return value is not used here.
            TransitionCleanupPlan.SelectionPath(scope);
            if (scope == "Selected transition") {
                TransitionSelection selection = StudioRead();
                if (selection.Clip != null || string.IsNullOrWhiteSpace(selection.Effect)) {
                    throw new InvalidOperationException("Select ONE transition block in EDIUS, or choose Selected track / All timeline clips to remove transitions in bulk.");
                }
            }
            // The checkpoint throws OperationCanceledException when the cancel callback returns
            // true, and otherwise runs Guard.
            TransitionCleanupPlan.Run(scope, path => { CleanupMatch(path); }, CleanupSend, () => {
                if (cancel != null && cancel()) {
                    throw new OperationCanceledException();
                }
                Guard();
            });
        }

        /// <summary>
        /// Same callbacks as RemoveTimelineTransitions, handed to TimelineCleanupPlan together with
        /// the command id and scope.
        /// </summary>
        public void CleanupCommand(string id, string scope, Func<bool> cancel) {
            TimelineCleanupPlan.Run(id, scope, path => { CleanupMatch(path); }, CleanupSend, () => {
                if (cancel != null && cancel()) {
                    throw new OperationCanceledException();
                }
                Guard();
            });
        }

        /// <summary>
        /// Builds a clip snapshot from the Information list rows Clip Name, TL In, TL Out, TL
        /// Duration and Speed, plus the ripple control's checked state. Throws if the edit control
        /// is unavailable, a field is missing or blank, or the speed is not 100%.
        /// </summary>
        public ClipSnapshot ReadClip() {
            if (!UiBridge.WorkerMode) {
                string[] fields = UiBridge.Run("clip", "", null);
                if (fields.Length != 5) {
                    throw new InvalidOperationException("Clip information is incomplete.");
                }
                return new ClipSnapshot { Name = fields[0], In = fields[1], Out = fields[2], Duration = fields[3], Ripple = fields[4] == "on" };
            }
            Guard();
            // Timeline child 54611 must exist and be enabled before any rows are read.
            IntPtr editControl = Native.Child(Timeline, 54611);
            if (editControl == IntPtr.Zero || !Native.IsWindowEnabled(editControl)) {
                throw new InvalidOperationException("Select one editable clip in EDIUS and open its Information palette first.");
            }
            // Keys compare case-insensitively. A later row with the same name overwrites an
            // earlier one, including rows from earlier windows.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (IntPtr window in Windows) {
                IntPtr list = Native.Child(window, 5304);
                if (list == IntPtr.Zero) {
                    continue;
                }
                foreach (EffectEntry entry in EffectAccess.Read(list, false)) {
                    string value = entry.Value;
                    if (value.Length == 0 && entry.Description.StartsWith("Value: ", StringComparison.Ordinal)) {
                        value = entry.Description.Substring(7);
                    }
                    values[entry.Name] = value;
                }
                // Reading stops after the first window whose rows, together with those gathered so
                // far, include TL In.
                if (values.ContainsKey("TL In")) {
                    break;
                }
            }
            foreach (string field in new[] { "Clip Name", "TL In", "TL Out", "TL Duration", "Speed" }) {
                if (!values.ContainsKey(field) || string.IsNullOrWhiteSpace(values[field])) {
                    throw new InvalidOperationException("Show the English Information palette with one selected clip (TL In / TL Out / Duration). Missing: " + field + ". Read fields: " + string.Join(", ", values.Keys));
                }
            }
            // Both "100.00%" and "100,00%" are accepted, so either a decimal point or a decimal
            // comma in the palette passes.
            if (values["Speed"] != "100.00%" && values["Speed"] != "100,00%" && values["Speed"] != "100%") {
                throw new InvalidOperationException("Automatic frame cut currently requires a clip at 100% speed.");
            }
            // Ripple is read from timeline child 55044 through EffectAccess.Checked, not from the
            // Information palette.
            bool ripple = EffectAccess.Checked(Native.Child(Timeline, 55044), "EDIUS Ripple control");
            return new ClipSnapshot { Name = values["Clip Name"], In = values["TL In"], Out = values["TL Out"], Duration = values["TL Duration"], Ripple = ripple };
        }

        /// <summary>
        /// Dumps every window's Information list (child 5304) as a "List &lt;handle&gt;
        /// &lt;class&gt;" header followed by "Name | Value | Description" rows. It runs without
        /// Guard, and OrderedClip scans it for a transition row.
        /// </summary>
        public string[] ClipReadDiagnostic() {
            var rows = new List<string>();
            foreach (IntPtr window in Windows) {
                IntPtr list = Native.Child(window, 5304);
                if (list == IntPtr.Zero) {
                    continue;
                }
                rows.Add("List " + list + " " + Native.Class(list));
                foreach (EffectEntry entry in EffectAccess.Read(list, false)) {
                    rows.Add(entry.Name + " | " + entry.Value + " | " + entry.Description);
                }
            }
            return rows.ToArray();
        }

        /// <summary>
        /// A command item found in the main menu: its cleaned slash-joined path, its command id,
        /// and the handle of the menu that directly contains it.
        /// </summary>
        private sealed class CleanupMenu {
            public string Path;
            public uint Id;
            public IntPtr Parent;
        }
    }
}
