/*
 * Drives another application's window through Microsoft Active Accessibility and holds this
 * program's command and settings data. EffectAccess walks the accessibility tree under a window
 * handle and wraps list items as EffectEntry objects, which can be selected, located on screen and
 * read. It also reads a checkbox state and a control name. Commands is a fixed table of commands
 * with default keys, menu paths and numeric ids. Profile stores user settings as XML in the data
 * directory and resolves a command's keys, preferring a saved Binding over the default.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Accessibility;
using IOPath = System.IO.Path;

namespace EasyEditor
{
    /// <summary>
    /// Owner together with Child identifies one item: Child is either a child id under Owner, or 0,
    /// meaning Owner itself.
    /// </summary>
    public sealed class EffectEntry
    {
        internal IAccessible Owner;
        internal object Child;
        public string Name;
        public int State;
        /// <summary>
        /// Bit 2 is the accessibility "selected" state flag, captured when the entry was read.
        /// </summary>
        public bool Selected { get { return (State & 2) != 0; } }
        /// <summary>
        /// Value and Description return "" on null or on any exception, so reading them never
        /// throws.
        /// </summary>
        public string Value { get { try { return Owner.get_accValue(Child) ?? ""; } catch { return ""; } } }
        public string Description { get { try { return Owner.get_accDescription(Child) ?? ""; } catch { return ""; } } }
        /// <summary>
        /// Flag 2 asks the item to take the selection.
        /// </summary>
        public void Select() { Owner.accSelect(2, Child); }
        /// <summary>
        /// Returns the centre of the item's screen rectangle. For l = 100, t = 40, w = 80 and h =
        /// 20 the result is (140, 50). A zero size means the item is scrolled out of view, so it
        /// throws.
        /// </summary>
        public Point Point()
        {
            int l, t, w, h;
            Owner.accLocation(out l, out t, out w, out h, Child);
            if (w <= 0 || h <= 0) throw new InvalidOperationException("Effect is not visible: " + Name + ". Scroll its folder into view.");
            return new Point(l + w / 2, t + h / 2);
        }
    }

    public static class EffectAccess
    {
        [DllImport("oleacc.dll")]
        static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint objectId, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IAccessible obj);
        [DllImport("oleacc.dll")]
        static extern int AccessibleChildren([MarshalAs(UnmanagedType.Interface)] IAccessible parent, int start, int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] object[] children, out int obtained);

        /// <summary>
        /// Role and state values arrive as variants; anything that fails to convert becomes 0,
        /// which never matches a role test.
        /// </summary>
        static int Number(object obj)
        {
            try { return Convert.ToInt32(obj); }
            catch { return 0; }
        }

        /// <summary>
        /// Searches depth first, from depth 0 to 5, reading at most 3000 children per node. List
        /// items (role 34) with non-blank names, or any name when includeEmpty is set, are
        /// collected without descending into them; other nested objects are searched. A COM error
        /// on one child skips only that child.
        /// </summary>
        static void Walk(IAccessible owner, List<EffectEntry> list, int depth, bool includeEmpty = false)
        {
            if (depth > 5) return;
            int count = Math.Min(owner.accChildCount, 3000);
            if (count <= 0) return;
            object[] raw = new object[count];
            int obtained;
            // The return code is ignored, and obtained bounds the loop so only filled slots are
            // read.
            AccessibleChildren(owner, 0, count, raw, out obtained);
            for (int i = 0; i < obtained; i++)
            {
                // An AccessibleChildren slot is either a nested
                // IAccessible object or a child id referring to the
                // property-owning parent.
                IAccessible child = raw[i] as IAccessible;
                IAccessible target = child ?? owner;
                // A nested object is queried on itself with id 0; a simple element is queried on
                // its parent with its own id.
                object id = child == null ? raw[i] : (object)0;
                try
                {
                    int role = Number(target.get_accRole(id));
                    string name = target.get_accName(id);
                    int state = Number(target.get_accState(id));
                    if (role == 34 && (includeEmpty || !String.IsNullOrWhiteSpace(name)))
                    {
                        list.Add(new EffectEntry { Owner = target, Child = id, Name = name ?? "", State = state });
                    }
                    else if (child != null) Walk(child, list, depth + 1, includeEmpty);
                }
                catch (COMException) { }
            }
        }

        /// <summary>
        /// Throws when the window has no accessible client object; otherwise returns the entries in
        /// tree order, possibly none.
        /// </summary>
        public static List<EffectEntry> Read(IntPtr listHandle, bool includeEmpty = false)
        {
            Guid iid = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71"); // IAccessible
            const uint OBJID_CLIENT = 0xFFFFFFFC;
            IAccessible accessible;
            int result = AccessibleObjectFromWindow(listHandle, OBJID_CLIENT, ref iid, out accessible);
            if (result < 0 || accessible == null) throw new InvalidOperationException("EDIUS effect list is not accessible in this layout.");
            var output = new List<EffectEntry>();
            Walk(accessible, output, 0, includeEmpty);
            return output;
        }

        /// <summary>
        /// Role 44 is a check button. An unavailable control (state bit 0x01) throws rather than
        /// reporting a guessed value; otherwise the result is the checked bit 0x10. label is used
        /// only in error messages.
        /// </summary>
        public static bool Checked(IntPtr handle,
          string label = "EDIUS Ripple control")
        {
            Guid iid = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
            const uint OBJID_CLIENT = 0xFFFFFFFC;
            IAccessible accessible;
            if (handle == IntPtr.Zero ||
                AccessibleObjectFromWindow(handle, OBJID_CLIENT, ref iid,
                  out accessible) < 0 || accessible == null)
                throw new InvalidOperationException(label + " is unavailable.");
            if (Number(accessible.get_accRole(0)) != 44)
                throw new InvalidOperationException(label + " is not a readable checkbox.");
            int state = Number(accessible.get_accState(0));
            if ((state & 0x01) != 0)
                throw new InvalidOperationException(label + " is disabled.");
            return (state & 0x10) != 0;
        }

        /// <summary>
        /// Unlike Checked, it returns "" instead of throwing when the handle is zero or no
        /// accessible object is available.
        /// </summary>
        public static string ControlName(IntPtr handle)
        {
            Guid iid = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
            const uint OBJID_CLIENT = 0xFFFFFFFC;
            IAccessible accessible;
            if (handle == IntPtr.Zero ||
                AccessibleObjectFromWindow(handle, OBJID_CLIENT, ref iid,
                  out accessible) < 0 || accessible == null)
                return "";
            return accessible.get_accName(0) ?? "";
        }
    }

    public class Command
    {
        public string Id, Label, Shortcut, Menu;
        public int NativeId;
        public bool Destructive;
        public Command() { }
        /// <summary>
        /// menu, native and destructive default to "", 0 and false, so most table rows pass only an
        /// id, a label and a key.
        /// </summary>
        public Command(string id, string label, string key, string menu = "", int native = 0, bool destructive = false)
        {
            Id = id; Label = label; Shortcut = key; Menu = menu; NativeId = native; Destructive = destructive;
        }
    }

    public static class Commands
    {
        /// <summary>
        /// Ids must stay unique and stable: Get uses Single, and Profile.Key matches saved bindings
        /// by Id, so renaming an id orphans existing bindings.
        /// </summary>
        public static readonly Command[] All = new[]{
            new Command("newSequence","New sequence","^+n","",53260),
            new Command("save","Save project","^s","",53253),
            new Command("open","Open project","^o","",53252),
            new Command("newProject","New project","^n","File/New Project"),
            new Command("saveAs","Save project as","^+s","File/Save As"),
            new Command("undo","Undo","^z","",55008),
            new Command("redo","Redo","^y","",55009),
            new Command("audio","Delete audio","%a","",0,true),
            new Command("video","Delete video","%v","",0,true),
            new Command("both","Delete clips","{DELETE}","",54611,true),
            new Command("rippleDelete","Ripple delete","%{DELETE}","",54608,true),
            new Command("removeFx","Remove transitions","%t","",0,true),
            new Command("unlink","Unlink audio / video","%y"),
            new Command("link","Link audio / video","y"),
            new Command("transition","Default transition at cursor","^p","",54672),
            new Command("transitionOut","Transition at selected clip Out","%p"),
            new Command("transitionIn","Transition at selected clip In","%+p"),
            new Command("duration1","Transition · 1 second","%1"),
            new Command("duration2","Transition · 2 seconds","%2"),
            new Command("duration3","Transition · 3 seconds","%3"),
            new Command("duration4","Transition · 4 seconds","%4"),
            new Command("duration5","Transition · 5 seconds","%5"),
            new Command("speed","Speed / reverse settings","%e","Clip/Time Effect/Speed"),
            new Command("freeze","Freeze frame settings","","Clip/Time Effect/Freeze Frame/Setup"),
            new Command("freezeBefore","Freeze before cursor","","Clip/Time Effect/Freeze Frame/Before Cursor"),
            new Command("freezeAfter","Freeze after cursor","","Clip/Time Effect/Freeze Frame/After Cursor"),
            new Command("still","Create still image","^t"),
            new Command("play","Play / pause","{ENTER}","",54017),
            new Command("stop","Stop","","",54016),
            new Command("previousFrame","Previous frame","{LEFT}","",54021),
            new Command("nextFrame","Next frame","{RIGHT}","",54022),
            new Command("markFocused","Mark selected clip range","z"),
            new Command("goIn","Go to In point","+i"),
            new Command("goOut","Go to Out point","+o"),
            new Command("nextClip","Select next clip on track","%{RIGHT}"),
            new Command("rippleMode","Toggle ripple mode","r"),
            new Command("trimIn","Trim clip In","n","",0,true),
            new Command("trimOut","Trim clip Out","m","",0,true),
            new Command("rippleTrimIn","Ripple trim clip In","%n","",0,true),
            new Command("rippleTrimOut","Ripple trim clip Out","%m","",0,true),
            new Command("export","Export panel","{F11}","File/Export/Print to File"),
            new Command("batch","Batch export","","File/Export/Batch Export"),
            new Command("disc","DVD / Blu-ray export","","File/Export/Burn to disc"),
            new Command("effectPanel","Show Effect palette","","View/Window/Effect"),
            new Command("informationPanel","Show Information palette","","View/Window/Information"),
            new Command("normalMode","Normal mode","","Mode/Normal Mode"),
            new Command("multicam","Multicam mode","","Mode/Multicam Mode"),
            new Command("cut","Add cut point","c","",-1)
        };
        /// <summary>
        /// Throws InvalidOperationException when no command or more than one command has the id.
        /// </summary>
        public static Command Get(string id) { return All.Single(c => c.Id == id); }
    }

    /// <summary>
    /// A saved key override for the command with the same Id; the public parameterless constructor
    /// lets XmlSerializer create it.
    /// </summary>
    public class Binding { public string Id, Keys; public Binding() { } }
    /// <summary>
    /// Field initializers are the defaults, both for a fresh profile and for any element missing
    /// from the saved XML.
    /// </summary>
    public class Profile
    {
        public int Delay = 350;
        public List<Binding> Bindings = new List<Binding>();
        public string[] Effects = new string[0];
        public string FfmpegPath = "";
        public int CutFrames = 10, CutCount = 1, CutDelay = 200;
        public bool CutBothEnds = true;
        public bool CutRipple = false;
        public int TimelinePointX = -1, TimelinePointY = -1;
        public int TimelineWidth = 0, TimelineHeight = 0;
        public int TimelineEdiusMajor = 0;
        public static string PathName { get { return IOPath.Combine(Product.DataDir, "profile.xml"); } }
        /// <summary>
        /// Any failure, such as a missing, unreadable or malformed file, silently returns defaults,
        /// which a later Save writes over the file.
        /// </summary>
        public static Profile Load()
        {
            try { using (var file = File.OpenRead(PathName)) return (Profile)new XmlSerializer(typeof(Profile)).Deserialize(file); }
            catch { return new Profile(); }
        }
        public void Save()
        {
            // Serializing to memory first means AtomicWrite gets complete bytes, and a
            // serialization error leaves the existing file untouched.
            using (var ms = new MemoryStream())
            {
                new XmlSerializer(typeof(Profile)).Serialize(ms, this);
                Product.AtomicWrite(PathName, ms.ToArray());
            }
        }
        /// <summary>
        /// The first binding with a matching Id wins, even when its Keys is empty or null; without
        /// a binding the command's default Shortcut is used.
        /// </summary>
        public string Key(Command c) { var b = Bindings.FirstOrDefault(x => x.Id == c.Id); return b == null ? c.Shortcut : b.Keys; }
    }
}
