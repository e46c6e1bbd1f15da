/*
 * Drives a running EDIUS editor from outside its process. KeyInjector turns shortcut strings into
 * SendInput key sequences. Runner wraps each user operation in Run, which connects an
 * EdiusSession, runs the work and logs a completion or stop message. Long operations poll
 * Runner.Check between steps, so the cancel flag or a held F8 key raises
 * OperationCanceledException. Transition batches go through TransitionStudioBatch, which talks to
 * EDIUS through StudioHost's StudioCall requests, checks each inserted transition by moving the
 * selection and reading it back, and journals every step to a JSON-lines file. Smaller static
 * helpers validate effect lists, gate EDIUS major versions, build a compatibility report and read
 * navigation command ids from the EDIUS executable; Native holds the shared Win32 declarations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace EasyEditor {
/// <summary>
/// Turns a shortcut string into a complete press-and-release sequence and sends it in one SendInput
/// call, so the modifiers wrap the main key.
/// </summary>
public static class KeyInjector {
    const ushort VK_CONTROL = 0x11, VK_MENU = 0x12, VK_SHIFT = 0x10;
    /// <summary>
    /// Builds one keyboard INPUT record: Type 1 is a keyboard input, flag 0x2 marks a key release,
    /// and flag 0x1 marks the extended key flag.
    /// </summary>
    internal static Native.KeyInput Key(ushort vk, bool up) {
        // Virtual keys 0x21 to 0x2E cover Page Up through Delete, which includes the arrow keys in
        // the name table below; they get the extended flag so they are not read as numeric-keypad
        // keys.
        bool extended = (vk >= 0x21 && vk <= 0x2E);
        return new Native.KeyInput { Type = 1, Data = new Native.InputUnion { Keyboard = new Native.KeyboardInput
            { Vk = vk, Flags = (uint)((up ? 0x2 : 0) | (extended ? 0x1 : 0)) } } };
    }
    // Modifier prefixes: ^ Ctrl, % Alt, + Shift; {NAME [n]} names a key.
    internal static Native.KeyInput[] Plan(string text) {
        // Rejects blank input and anything over 100 characters before parsing starts.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 100) { throw new ArgumentException("Invalid shortcut."); }
        var mods = new List<ushort>(); int i = 0;
        // Reads the leading modifier prefixes in order and drops repeats, so "^^n" presses Ctrl
        // only once.
        while (i < text.Length && "^%+".IndexOf(text[i]) >= 0) {
            ushort vk = text[i] == '^' ? VK_CONTROL : text[i] == '%' ? VK_MENU : VK_SHIFT;
            if (!mods.Contains(vk)) mods.Add(vk); i++;
        }
        string chord = text.Substring(i);
        ushort main; int repeat = 1;
        // A braced chord names a key and may give a repeat count: "%{DELETE 3}" yields Alt down,
        // three Delete down/up pairs, then Alt up, which is 8 inputs.
        if (chord.StartsWith("{") && chord.EndsWith("}")) {
            string[] token = chord.Substring(1, chord.Length - 2).Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            if (token.Length == 0 || token.Length > 2) { throw new ArgumentException("Invalid named shortcut."); }
            if (token.Length == 2) {
                // The repeat count must parse as an integer from 1 to 200; a second token that is
                // not a number is rejected here.
                if (!int.TryParse(token[1], out repeat) || repeat < 1 || repeat > 200) { throw new ArgumentException("Invalid shortcut repeat count."); }
            }
            string name = token[0].ToUpperInvariant();
            var names = new Dictionary<string, ushort> { {"DELETE",0x2E},{"DEL",0x2E},{"ENTER",0x0D},{"RETURN",0x0D},{"ESC",0x1B},{"ESCAPE",0x1B},{"LEFT",0x25},{"UP",0x26},{"RIGHT",0x27},{"DOWN",0x28},{"HOME",0x24},{"END",0x23},{"PGUP",0x21},{"PGDN",0x22},{"TAB",0x09},{"SPACE",0x20},{"BACKSPACE",0x08} };
            // Function keys map linearly from 0x70, so F1 becomes 0x70 and "F5" becomes 0x70 + 5 -
            // 1 = 0x74. Names outside the table and F1 to F24 throw.
            int fn; if (names.ContainsKey(name)) main = names[name];
            else if (name.StartsWith("F") && int.TryParse(name.Substring(1), out fn) && fn >= 1 && fn <= 24) main = (ushort)(0x70 + fn - 1);
            else { throw new ArgumentException("Unsupported named shortcut: " + name); }
        } else {
            // An unbraced chord must be exactly one character, which is then resolved through the
            // active keyboard layout.
            if (chord.Length != 1) { throw new ArgumentException("Enter one shortcut chord, e.g. ^+n or %{DELETE}."); }
            // VkKeyScan returns the virtual key in the low byte and the layout's required
            // Shift/Ctrl/Alt bits in the high byte, or -1 when no key produces the character.
            short scan = Native.VkKeyScan(chord[0]);
            if (scan == -1) { throw new ArgumentException("This character is not supported by the current keyboard layout."); }
            main = (ushort)(scan & 0xFF);
            // Modifiers the layout needs for this character are added after the user's own
            // prefixes, unless those prefixes already include them.
            int layoutMods = (scan >> 8) & 0xFF;
            if ((layoutMods & 1) != 0 && !mods.Contains(VK_SHIFT)) mods.Add(VK_SHIFT);
            if ((layoutMods & 2) != 0 && !mods.Contains(VK_CONTROL)) mods.Add(VK_CONTROL);
            if ((layoutMods & 4) != 0 && !mods.Contains(VK_MENU)) mods.Add(VK_MENU);
        }
        // The order is all modifiers down, the main key pressed and released repeat times, then
        // the modifiers released in reverse. For "^+n" that is Ctrl, Shift, N, N-up, Shift-up,
        // Ctrl-up.
        var keys = new List<Native.KeyInput>();
        foreach (ushort vk in mods) keys.Add(Key(vk, false));
        for (int press = 0; press < repeat; press++) { keys.Add(Key(main, false)); keys.Add(Key(main, true)); }
        foreach (ushort vk in mods.AsEnumerable().Reverse()) keys.Add(Key(vk, true));
        return keys.ToArray();
    }
    /// <summary>
    /// Runs the full parse only for its exceptions, so a shortcut can be checked without sending
    /// anything.
    /// </summary>
    public static void Validate(string text) { Plan(text); }
    public static void Send(string text) {
        // Refuses to send while Shift, Ctrl or Alt is physically held (bit 0x8000 of
        // GetAsyncKeyState), because a held key would combine with the injected chord.
        foreach (int modifier in new[] { VK_SHIFT, VK_CONTROL, VK_MENU })
            if ((Native.GetAsyncKeyState(modifier) & 0x8000) != 0) throw new InvalidOperationException("Release Ctrl, Alt and Shift before starting an editing command.");
        Native.KeyInput[] keys = Plan(text);
        // SendInput returns how many events it inserted; a shorter count means part of the
        // sequence may have gone through.
        if (Native.SendInput((uint)keys.Length, keys, Marshal.SizeOf(typeof(Native.KeyInput))) != keys.Length) {
            // Never leave a modifier stuck after a partial input failure.
            var release = new[] { Key(VK_SHIFT, true), Key(VK_CONTROL, true), Key(VK_MENU, true) };
            Native.SendInput((uint)release.Length, release, Marshal.SizeOf(typeof(Native.KeyInput)));
            // SendInput can be blocked when the target runs at a higher integrity level, which is
            // why the message points to matching EDIUS's privilege level.
            throw new InvalidOperationException("Windows did not accept the shortcut. Match EDIUS's privilege level and retry.");
        }
    }
}
/// <summary>
/// Holds the session and profile for one user operation at a time, and gives every step a shared
/// cancellation check and delay.
/// </summary>
public class Runner {
    /// <summary>
    /// AccessGuard is optional: Run calls it before connecting, and Connect hands it to the session
    /// as its AccessCheck.
    /// </summary>
    public Profile Profile; public EdiusSession Session; public bool Busy; public Action<string> Log; public Action AccessGuard;
    /// <summary>
    /// Stop can set this flag while an operation runs; volatile makes the new value visible to the
    /// code that polls it through Check.
    /// </summary>
    volatile bool cancelled;
    /// <summary>
    /// Operations set this to report their own result; Run clears it at the start and logs it, or a
    /// generic message when it is still null.
    /// </summary>
    string CompletionMessage;
    public string TransitionLogPath;
    public Runner(Profile p, Action<string> log) { Profile = p; Log = log; }
    public void Stop() { cancelled = true; Log("Stop requested. Any command already sent may still finish."); }
    public void Connect() {
        Session = EdiusSession.Connect(); Session.InputProfile = Profile; Session.AccessCheck = AccessGuard;
        Log("Connected to " + Session.Family + " " + Session.Version + (EdiusBuild.HasLiveCutEvidence(Session.Version) ? "" : " · untested build / preview"));
    }
    public void Check() {
        // Cancels when Stop was requested or when F8 (virtual key 0x77) is currently held, and
        // then lets the session run its own guard.
        if (cancelled || (Native.GetAsyncKeyState(0x77) & 0x8000) != 0) throw new OperationCanceledException();
        Session.Guard();
    }
    /// <summary>
    /// Resolution order: cleanup ids go to the cleanup request; a command with a profile binding
    /// must use its shortcut; anything else tries the native id, then the menu, and only then falls
    /// back to a shortcut.
    /// </summary>
    public void Command(string id) {
        Check();
        // Cleanup ids always act on "Selected clips" and skip the delay at the end of Command.
        if (TimelineCleanupPlan.Supports(id)) { CleanupCommand(id,"Selected clips"); return; }
        Command c = Commands.Get(id); string shortcut = Profile.Key(c);
        bool assigned = Profile.Bindings.Any(b => b.Id == id);
        if (assigned) {
            if (String.IsNullOrWhiteSpace(shortcut)) throw new InvalidOperationException("Assign a shortcut for " + c.Label + " in Profiles.");
            Session.Keys(shortcut);
        } else if (!Session.InvokeId(c.NativeId) && !Session.InvokeMenu(c.Menu)) {
            if (String.IsNullOrWhiteSpace(shortcut)) throw new InvalidOperationException("Command not found in this EDIUS build: " + c.Label + ". Assign its EDIUS shortcut in Profiles.");
            Session.Keys(shortcut);
        }
        // Every command path that reaches here waits the profile delay, so EDIUS can process the
        // command before the next step.
        Thread.Sleep(Profile.Delay);
    }
    /// <summary>
    /// Only one operation runs at a time. Each run resets the cancel flag, so a Stop issued before
    /// Run starts has no effect. Cancellation is logged as a stop; other exceptions still reach the
    /// caller, and Busy is cleared in every case.
    /// </summary>
    public void Run(Action work) {
        if (Busy) throw new InvalidOperationException("An operation is already running.");
        Busy = true; cancelled = false; CompletionMessage = null;
        try { if (AccessGuard != null) AccessGuard(); Connect(); work(); Log(CompletionMessage ?? "Commands sent. Check the result in EDIUS."); }
        catch (OperationCanceledException) { Log("Stopped. Use Undo in EDIUS for changes already applied."); }
        finally { Busy = false; }
    }
    public void SelectScope(string scope) {
        // "+a" and "^a" are sent as shortcuts for the two scopes; any other scope sends nothing,
        // but the delay still runs.
        if (scope == "All timeline clips") Session.Keys("+a");
        else if (scope == "Selected track clips") Session.Keys("^a");
        Thread.Sleep(Profile.Delay);
    }
    /// <summary>
    /// A positive length picks a per-length command id, so 2 seconds becomes "duration2"; otherwise
    /// the point chooses between the in and out transition commands.
    /// </summary>
    public void BatchTransition(string scope,string point,int seconds) { SelectScope(scope); Command(seconds>0?"duration"+seconds:point=="In point"?"transitionIn":"transitionOut"); }
    /// <summary>
    /// Steps through edit points with Ctrl+Right and stops early when the recorder timecode does
    /// not change, which marks the last edit point.
    /// </summary>
    public void RandomCuts(string[] pool,int count,bool fromStart,Action<int,int> progress) {
        if (pool.Length==0) throw new InvalidOperationException("Scan and select transition presets first.");
        var available = Session.VisibleEffects();
        // Every preset in the pool must be visible in the effect panel before any key is sent.
        if (pool.Any(x=>!available.Contains(x))) throw new InvalidOperationException("Some checked presets are not visible. Reopen their Effect folder and scan again.");
        var random=new Random();
        string previous=null;
        if(fromStart)Session.Keys("{HOME}");
        Thread.Sleep(Profile.Delay);
        for(int i=0;i<count;i++){
            Check();string before=Session.Timecode();Session.Keys("^{RIGHT}");Thread.Sleep(Profile.Delay);
            string after=Session.Timecode();
            if(after==before){Log("Reached the final edit point.");return;}
            // With more than one preset, the previous choice is excluded, so the same transition
            // is never picked twice in a row.
            string[] candidates=pool.Length<=1?pool:pool.Where(x=>x!=previous).ToArray();string choice=candidates[random.Next(candidates.Length)];
            Session.DefaultEffect(choice);Thread.Sleep(Profile.Delay);Command("transition");previous=choice;
            Log("Cut "+(i+1)+": "+choice);progress(i+1,count);
        }
    }
    /// <summary>
    /// Ordered cuts reuse the verified StudioCuts path; fromStart becomes its requireFirst flag.
    /// </summary>
    public void OrderedCuts(string[] effects,bool fromStart,Action<int,int> progress) { StudioCuts(effects,fromStart,progress); }
    public void AddEffectFromPanel(string chosen){
        Check();
        // The panel operation gets a cancel test that also watches F8, and its return value
        // becomes the run's completion message.
        CompletionMessage=Session.AddPanelEffect(chosen,()=>cancelled || (Native.GetAsyncKeyState(0x77)&0x8000)!=0);
    }
    /// <summary>
    /// The studio-read reply for a clip has five fields, with the kind first; fields 1 to 3 are
    /// logged as name, in and out.
    /// </summary>
    public void CheckTransitionStart(){ Session.StudioCall("studio-capabilities","",null); String[] read=Session.StudioCall("studio-read","",null); if(read.Length!=5||read[0]!="clip")throw new InvalidOperationException("Select ONE starting VIDEO clip in EDIUS."); Log("Starting clip ready: "+read[1]+" | "+read[2]+" → "+read[3]); }
    public void StudioCuts(string[] effects,bool requireFirst,Action<int,int> progress){
        Check();
        // Asks for studio capabilities before reading the effect list, with a cancel test that
        // watches only the Stop flag.
        Session.StudioCall("studio-capabilities","",()=>cancelled);
        var visible=Session.VisibleEffects().ToArray();
        // Each batch writes a new journal under DataDir\TransitionStudio\sessions, named by its
        // UTC start time down to ten-millionths of a second, so the files sort by start time.
        TransitionLogPath=Path.Combine(Product.DataDir,"TransitionStudio","sessions",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")+".jsonl");
        var journal=new TransitionJournal(TransitionLogPath);
        // The host's cancel test also watches F8, so a held key can stop the studio requests while
        // they wait.
        int done=TransitionStudioBatch.Run(effects,visible,new StudioHost(Session,Check,()=>cancelled || (Native.GetAsyncKeyState(0x77)&0x8000)!=0),requireFirst,progress,Log,journal);
        // Fewer verified cuts than listed presets means the batch ran out of clips before the list
        // ended.
        CompletionMessage=(done==effects.Length?"Preset list finished. ":"Final clip reached. ")+done+"/"+effects.Length+" cuts verified. Stopped; no repeat.";
    }
    /// <summary>
    /// The cleanup request gets the id and scope on separate lines; Single() throws unless the
    /// reply has exactly one line, which becomes the completion message.
    /// </summary>
    public void CleanupCommand(string id,string scope){ Check(); string[] read = Session.StudioCall("cleanup-command", id + "\n" + scope,()=>cancelled || (Native.GetAsyncKeyState(0x77)&0x8000)!=0); CompletionMessage = read.Single(); }
    /// <summary>
    /// SelectionPath runs before any request is sent, so an unsupported scope can fail before EDIUS
    /// changes anything.
    /// </summary>
    public void RemoveTransitions(string scope){ Check(); TransitionCleanupPlan.SelectionPath(scope); string[] read=Session.StudioCall("cleanup-remove-transitions",scope,()=>cancelled || (Native.GetAsyncKeyState(0x77)&0x8000)!=0); CompletionMessage=read.Single(); }
    public void AutoClipCut(ClipCutOptions options,Action<int,int> progress){
        // Options are validated before the host is built; the returned count is the number of
        // clips ClipCutBatch.Run reports as cut.
        options.Validate();var host=new EdiusClipCutHost(this,options.Delay);int cuts=ClipCutBatch.Run(options,host,progress);
        CompletionMessage=cuts==options.Count?"Frame cut finished: "+cuts+" clips verified.":"Reached the final clip. Stopped after "+cuts+" of "+options.Count+" clips.";
    }
}
public static class TransitionOrder {
    /// <summary>
    /// Accepts 1 to 1000 non-blank names, keeps their order and duplicates, and returns them as an
    /// array.
    /// </summary>
    public static string[] Plan(IEnumerable<string> effects){
        if(effects==null)throw new ArgumentException("Choose transition effects first.");
        var order=effects.ToArray();
        if(order.Length==0)throw new ArgumentException("Check at least one transition in the ordered list.");
        if(order.Length>1000 || order.Any(string.IsNullOrWhiteSpace))throw new ArgumentException("The transition list is invalid.");
        return order;
    }
    /// <summary>
    /// Calls check before asking for the next cut and again before applying, so cancellation is
    /// seen on both sides of the move. The loop ends when nextCut returns false, and the result is
    /// the number of names applied.
    /// </summary>
    public static int Apply(IEnumerable<string> effects,Func<bool> nextCut,Action<string> apply,Action check,Action<int,int> progress){
        var order=Plan(effects);
        int done=0;
        foreach(var name in order){
            check();
            if(!nextCut())break;
            check();apply(name);done++;progress(done,order.Length);
        }
        return done;
    }
}
public static class EdiusBuild {
    /// <summary>
    /// Only major versions 10 and 11 are accepted; Family throws for any other version.
    /// </summary>
    public static bool Accepted(int major) { return major == 10 || major == 11; }
    public static string Family(int major){ if(!Accepted(major))throw new ArgumentException("This preview targets EDIUS X (10) and EDIUS 11."); return major==10?"EDIUS X":"EDIUS 11"; }
    /// <summary>
    /// Compares the full version string exactly; any other build, even 11.5.1 with a different last
    /// number, counts as untested.
    /// </summary>
    public static bool HasLiveCutEvidence(string version) {
        // Only this EDIUS 11.5.1 build has been live-tested.
        return version == "11.5.1.22362";
    }
    public static string Evidence(string version) {
        return HasLiveCutEvidence(version) ? "Custom frame-cut modes live-tested on generated clips; other features require their own checks." : "Untested build: connection support is a preview. Run on a test sequence before production use.";
    }
    /// <summary>
    /// A saved major of 0 is accepted only when EDIUS 11 is running. Saved 10 with actual 11
    /// throws, and so does saved 0 with actual 10.
    /// </summary>
    public static void Calibration(int savedMajor,int actualMajor){ if(savedMajor!=actualMajor&&!(savedMajor==0&&actualMajor==11))throw new InvalidOperationException("EDIUS version changed. Set the timeline point again for "+Family(actualMajor)+"."); }
}
public static class CompatibilityReport {
    /// <summary>
    /// Builds a Markdown text report: app and Windows details, the two default EDIUS install paths,
    /// then a read-only check of the live connection.
    /// </summary>
    public static string Create() {
        var x = new StringBuilder();
        x.AppendLine("# Easy Editor 2.0 · compatibility report");
        x.AppendLine();
        x.AppendLine("Application build: " + FileVersionInfo.GetVersionInfo(typeof(CompatibilityReport).Assembly.Location).FileVersion);
        x.AppendLine("Report UTC: " + DateTime.UtcNow.ToString("u"));
        x.AppendLine("Windows: " + Environment.OSVersion.VersionString + " / 64-bit: " + Environment.Is64BitOperatingSystem);
        x.AppendLine();
        x.AppendLine("## Installed editor files");
        // Only the default Program Files locations for EDIUS X and EDIUS 11 are checked; installs
        // elsewhere are reported as not found.
        foreach (string root in new[] {Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Grass Valley","EDIUS X","EDIUS.exe"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Grass Valley","EDIUS 11","EDIUS.exe")}) {
            if (File.Exists(root)) { var info=FileVersionInfo.GetVersionInfo(root); x.AppendLine("- "+info.ProductName+" "+info.FileVersion+": installed; "+EdiusBuild.Evidence(info.FileVersion)); }
            else { x.AppendLine("- "+Path.GetFileName(Path.GetDirectoryName(root))+": executable not found at default location."); }
        }
        x.AppendLine();
        // Any failure while connecting or reading controls becomes one line with its message, so
        // the report is still returned.
        x.AppendLine("## Current connection (read-only)"); try {
            var s = EdiusSession.Connect();
            x.AppendLine("- " + s.Family + " " + s.Version + " connected."); x.AppendLine("- Timeline, canvas and New Sequence control found.");
            // Each label is paired with a timeline control id; the line reports whether that
            // control exists and whether it is enabled.
            foreach(var item in new[]{Tuple.Create("Ripple mode",55044),Tuple.Create("Delete",54611),Tuple.Create("Undo",55008),Tuple.Create("Default transition",54672)}){ IntPtr h=Native.Child(s.Timeline,item.Item2); x.AppendLine("- "+item.Item1+": "+(h==IntPtr.Zero?"not visible":Native.IsWindowEnabled(h)?"visible / enabled":"visible / disabled for current selection")); }
            x.AppendLine("- Recorder timecode: " + s.Timecode());
            x.AppendLine("- Build evidence: "+EdiusBuild.Evidence(s.Version));
        } catch (Exception ex) { x.AppendLine("- " + ex.Message); }
        x.AppendLine();
        x.AppendLine("This report checks detection and visible controls. It does not apply an effect, trim a clip or certify every feature or EDIUS build.");
        return x.ToString();
    }
}
public static class PanelEffectPlan {
    /// <summary>
    /// A chosen name replaces the EDIUS selection. Every requested name must appear exactly once in
    /// the loaded folder list, so a missing or duplicated name throws, and a null list rejects
    /// every name.
    /// </summary>
    public static string[] Resolve(IEnumerable<string> available,IEnumerable<string> selected,string chosen){
        var listed=(available??new string[0]).ToArray();
        var requested=String.IsNullOrWhiteSpace(chosen)?(selected??new string[0]).ToArray():new[]{chosen};
        if(requested.Length==0)throw new InvalidOperationException("Select an effect in EDIUS first, or load the folder and choose an effect here.");
        // Caps the request at 100 names of at most 512 characters each, with no control
        // characters.
        if(requested.Length>100 || requested.Any(n=>String.IsNullOrWhiteSpace(n)||n.Length>512||n.Any(char.IsControl)))throw new InvalidOperationException("The selected effect names are invalid.");
        foreach(var name in requested){ if(listed.Count(n=>n==name)!=1)throw new InvalidOperationException("Effect is missing or not unique in the open folder: "+name+". Reopen that folder and load it again."); }
        return requested;
    }
}
public static class TransitionCommands {
    delegate bool NameCallback(IntPtr module, IntPtr type, IntPtr name, IntPtr param);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [DllImport("kernel32.dll")] static extern bool FreeLibrary(IntPtr module);
    [DllImport("kernel32.dll", EntryPoint="EnumResourceNamesW")] static extern bool EnumResourceNames(IntPtr module, IntPtr type, NameCallback callback, IntPtr param);
    [DllImport("kernel32.dll", EntryPoint="FindResourceW")] static extern IntPtr FindResource(IntPtr module, IntPtr name, IntPtr type);
    [DllImport("kernel32.dll")] static extern uint SizeofResource(IntPtr module, IntPtr resource);
    [DllImport("kernel32.dll")] static extern IntPtr LoadResource(IntPtr module, IntPtr resource);
    [DllImport("kernel32.dll")] static extern IntPtr LockResource(IntPtr resource);
    /// <summary>
    /// Distinct() lets the same id found in several tables count once; no id, or two different ids,
    /// throws before any command is sent.
    /// </summary>
    public static ushort Resolve(IEnumerable<ushort> ids) { var found = ids.Distinct().ToArray(); if (found.Length != 1) throw new InvalidOperationException("This EDIUS build has no unique clip-navigation command. No timeline command was sent."); return found[0]; }
    /// <summary>
    /// Reads the EDIUS executable's resources to find the command id bound to the right or left
    /// navigation key, without running it.
    /// </summary>
    public static ushort Find(string executable, bool right) {
        // Flag 2 loads the file as a data file only, so its resources can be read and none of its
        // code runs.
        var ids = new HashSet<ushort>(); IntPtr module = LoadLibraryEx(executable, IntPtr.Zero, 2);
        if (module == IntPtr.Zero) throw new InvalidOperationException("EDIUS keyboard resources could not be read.");
        try {
            // Enumerates every resource of type 9 and returns true from each callback, so
            // enumeration always continues.
            EnumResourceNames(module, new IntPtr(9), (m,t,n,p) => {
                IntPtr r=FindResource(m,n,t); uint size=SizeofResource(m,r);
                // Only resources of a plausible size that divides into 8-byte records are parsed.
                if(size==0||size>1000000||size%8!=0)return true;
                IntPtr data=LockResource(LoadResource(m,r)); if(data==IntPtr.Zero)return true;
                // Each 8-byte record is read as a flag word, a key word and a command id at offset
                // 4. A record counts when its flags masked with 29 equal 17 and its key is 39 or
                // 37, the RIGHT and LEFT codes in KeyInjector's name table.
                for(int off=0;off<(int)size;off+=8){ ushort flag=(ushort)Marshal.ReadInt16(data,off),key=(ushort)Marshal.ReadInt16(data,off+2); if((flag&29)==17&&key==(right?39:37))ids.Add((ushort)Marshal.ReadInt16(data,off+4)); }
                return true;
            }, IntPtr.Zero);
        } finally { FreeLibrary(module); }
        return Resolve(ids);
    }
}
/// <summary>
/// A studio read fills exactly one of the two fields: Clip for a video clip, or Effect for a
/// transition.
/// </summary>
public sealed class TransitionSelection { public ClipSnapshot Clip; public string Effect; }
public sealed class TransitionJournal {
    public string PathName { get;private set; }
    /// <summary>
    /// Creates the sessions folder up front, so the first Write does not fail on a missing
    /// directory.
    /// </summary>
    public TransitionJournal(string path){ PathName=path; Directory.CreateDirectory(Path.GetDirectoryName(path)); }
    // Each entry is flushed to disk before Write returns.
    public void Write(string kind,object detail){ var row=new Dictionary<string,object>{{"time",DateTime.UtcNow.ToString("o")},{"event",kind},{"detail",detail}}; var bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(row)+"\n"); using(var file=new FileStream(PathName,FileMode.Append,FileAccess.Write,FileShare.Read)){file.Write(bytes,0,bytes.Length);file.Flush(true);} }
}
public static class TransitionStudioBatch {
    /// <summary>
    /// Each chosen preset must be at most 512 characters, free of control characters, and present
    /// exactly once in the visible list, so a preset is never ambiguous when applied.
    /// </summary>
    public static string[] Plan(IEnumerable<string> chosen,IEnumerable<string> visible){
        var order=TransitionOrder.Plan(chosen);var effects=visible.ToArray();
        foreach(string name in order) if(name.Length>512||name.Any(char.IsControl)||effects.Count(x=>x==name)!=1)throw new InvalidOperationException("Preset missing, invalid or ambiguous: "+name+". Reopen its EDIUS folder and load again.");
        return order;
    }
    /// <summary>
    /// Reads the current selection and requires a clip whose Out sorts after its In under
    /// ClipCutBatch.Order.
    /// </summary>
    static ClipSnapshot Clip(ITransitionHost host){host.Check();TransitionSelection selection=host.Read();if(selection.Clip==null)throw new InvalidOperationException("Select ONE VIDEO clip, not the transition '"+selection.Effect+"'.");if(ClipCutBatch.Order(selection.Clip.Out)<=ClipCutBatch.Order(selection.Clip.In))throw new InvalidOperationException("The selected clip has no usable duration.");return selection.Clip;}
    /// <summary>
    /// Moves up to four times in one direction, skipping transition objects, until a clip is
    /// selected; after four misses the batch stops.
    /// </summary>
    static ClipSnapshot Move(ITransitionHost host,bool right){for(int i=0;i<4;i++){host.Check();host.Move(right);TransitionSelection selection=host.Read();if(selection.Clip!=null)return selection.Clip;}throw new InvalidOperationException("Clip navigation stayed on transition objects. Batch stopped.");}
    public static int Run(string[] chosen,string[] visible,ITransitionHost host,bool requireFirst,Action<int,int> progress,Action<string> log,TransitionJournal journal){
        string[] order=Plan(chosen,visible);int done=0;ClipSnapshot current=null;
        // With requireFirst, the selected clip must start at order 0, the start of the timeline.
        host.Check();ClipSnapshot start=Clip(host);if(requireFirst&&ClipCutBatch.Order(start.In)!=0)throw new InvalidOperationException("Select the first clip, or turn off Require first clip at timeline start.");
        Action<string,object> record=(kind,data)=>{if(journal!=null)journal.Write(kind,data);};
        record("start",new{effects=order});
        // For each preset: find the clip, confirm the next clip is adjacent, apply, then step onto
        // the new transition to read back its name. A move that returns the same clip means the
        // timeline ended, so the loop breaks and the batch counts as complete.
        try{foreach(string name in order){
            // The first pass reads the selected clip; later passes move right from the last
            // verified clip, past its new transition.
            host.Check();ClipSnapshot before=current==null?Clip(host):Move(host,true);if(current!=null&&before.Same(current))break;
            ClipSnapshot target=Move(host,true);if(before.Same(target))break;
            if(ClipCutBatch.Order(target.In)<=ClipCutBatch.Order(before.In))throw new InvalidOperationException("The next clip did not move right. Select one track and retry.");
            // Moving left must return exactly to the clip being edited, or the transition would
            // land on another clip.
            if(!Move(host,false).Same(before))throw new InvalidOperationException("The intended single clip could not be restored.");
            // The next clip must start no later than this clip's Out, so a gap stops the batch.
            if(ClipCutBatch.Order(target.In)>ClipCutBatch.Order(before.Out))throw new InvalidOperationException("There is a gap after this clip. Close the gap first.");
            // The "pending" entry is written before Apply and "sent" after it, so an interrupted
            // run shows whether the request went out.
            host.Check();record("pending",new{index=done+1,effect=name,clip=before});host.Apply(name,before);record("sent",new{index=done+1,effect=name});current=Clip(host);
            if(current.Name!=before.Name||current.In!=before.In)throw new InvalidOperationException("The target clip changed while adding the transition.");
            // One step right must land on a transition whose name matches the preset just applied;
            // a clip or another name stops the batch.
            host.Check();host.Move(true);TransitionSelection inserted=host.Read();if(inserted.Clip!=null||inserted.Effect!=name)throw new InvalidOperationException("Expected transition '"+name+"', EDIUS shows '"+(inserted.Effect??(inserted.Clip==null?"":inserted.Clip.Name))+"'. Batch stopped.");
            host.Move(false);if(!Clip(host).Same(current))throw new InvalidOperationException("Clip selection changed after transition verification.");
            done++;record("verified",new{index=done,effect=name});log("Cut "+done+": "+name+" — verified in EDIUS");progress(done,order.Length);
        }record("complete",new{done=done,required=order.Length,reason=done==order.Length?"list_finished":"timeline_ended"});return done;}
        catch(Exception exception){record("stopped",new{done=done,message=exception.Message});throw;}
    }
}
/// <summary>
/// Adapts an EdiusSession to ITransitionHost. Every call runs the check first, and the cancel test
/// passed to the session can interrupt waiting requests.
/// </summary>
public sealed class StudioHost : ITransitionHost {
    readonly EdiusSession session; readonly Action check; readonly Func<bool> cancel;
    public StudioHost(EdiusSession s,Action c,Func<bool> cancelled){session=s;check=c;cancel=cancelled;}
    public void Check(){check();}
    /// <summary>
    /// A reply of two fields starting "transition" is a transition name; five fields starting
    /// "clip" are name, in, out and duration. Any other shape throws.
    /// </summary>
    public TransitionSelection Read(){Check();var r=session.StudioCall("studio-read","",cancel);if(r.Length==2&&r[0]=="transition")return new TransitionSelection{Effect=r[1]};if(r.Length==5&&r[0]=="clip")return new TransitionSelection{Clip=new ClipSnapshot{Name=r[1],In=r[2],Out=r[3],Duration=r[4]}};throw new InvalidOperationException("EDIUS returned incomplete selection information.");}
    public void Move(bool right){Check();session.StudioCall(right?"studio-next":"studio-previous","",cancel);}
    /// <summary>
    /// Sends the preset name and the target clip's name, in and out as four newline-joined values,
    /// each the Product.B64 encoding of its UTF-8 bytes.
    /// </summary>
    public void Apply(string name,ClipSnapshot target){Check();string data=String.Join("\n",new[]{name,target.Name,target.In,target.Out}.Select(value=>Product.B64(Encoding.UTF8.GetBytes(value))));session.StudioCall("studio-apply",data,cancel);}
}
/// <summary>
/// The Win32 calls (user32) that read and drive EDIUS, the start's F8 hotkey and the key injector.
/// </summary>
public static class Native {
    public delegate bool EnumProc(IntPtr window, IntPtr parameter);
    [StructLayout(LayoutKind.Sequential)] public struct ScreenPoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] public struct WindowRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] public struct GuiInfo { public int Size; public uint Flags; public IntPtr Active, Focus, Capture, MenuOwner, MoveSize, Caret; public WindowRect CaretRect; }
    [StructLayout(LayoutKind.Sequential)] public struct KeyboardInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }
    [StructLayout(LayoutKind.Sequential)] struct MouseInput { public int X, Y; public uint Data, Flags, Time; public IntPtr Extra; }
    // The mouse member makes the union as large as MOUSEINPUT, so KeyInput has the INPUT size that
    // SendInput requires: 28 bytes in a 32-bit process, 40 in a 64-bit one.
    [StructLayout(LayoutKind.Explicit)] public struct InputUnion { [FieldOffset(0)] MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
    /// <summary>
    /// Type selects the union member; KeyInjector always sets 1 and fills only Keyboard.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct KeyInput { public uint Type; public InputUnion Data; }
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll", SetLastError=true)] public static extern uint SendInput(uint count, KeyInput[] inputs, int size);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] public static extern short VkKeyScan(char character);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc callback, IntPtr parameter);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr window, EnumProc callback, IntPtr parameter);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] public static extern bool IsWindowEnabled(IntPtr window);
    [DllImport("user32.dll")] public static extern bool IsChild(IntPtr parent, IntPtr window);
    [DllImport("user32.dll")] public static extern IntPtr GetMenu(IntPtr window);
    [DllImport("user32.dll")] public static extern IntPtr GetSubMenu(IntPtr menu, int position);
    [DllImport("user32.dll")] public static extern int GetMenuItemCount(IntPtr menu);
    [DllImport("user32.dll")] public static extern uint GetMenuItemID(IntPtr menu, int position);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] public static extern int GetMenuString(IntPtr menu, uint item, StringBuilder text, int max, uint flags);
    [DllImport("user32.dll")] public static extern uint GetMenuState(IntPtr menu, uint item, uint flags);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] public static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
    /// <summary>
    /// The SendMessageTimeout form for WM_GETTEXT: the text is written into the StringBuilder.
    /// </summary>
    [DllImport("user32.dll", CharSet=CharSet.Unicode, EntryPoint="SendMessageTimeoutW")] public static extern IntPtr ReadText(IntPtr window, uint message, IntPtr capacity, StringBuilder text, uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll")] public static extern bool GetGUIThreadInfo(uint thread, ref GuiInfo info);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr window, out WindowRect rect);
    [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(ScreenPoint point);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out ScreenPoint point);
    [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] public static extern void mouse_event(uint flags, uint x, uint y, uint data, UIntPtr extra);
    [DllImport("user32.dll")] public static extern int GetDlgCtrlID(IntPtr window);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr window, int id);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder name, int max);
    /// <summary>
    /// Every descendant of window that match accepts, in enumeration order.
    /// </summary>
    public static List<IntPtr> Children(IntPtr window, Func<IntPtr,bool> match) {
        var found = new List<IntPtr>();
        // The callback always returns true, so enumeration covers every descendant, not just up to
        // the first match.
        EnumProc callback = (h, p) => { if (match(h)) found.Add(h); return true; };
        EnumChildWindows(window, callback, IntPtr.Zero);
        // Keeps the delegate reachable until EnumChildWindows returns, so the garbage collector
        // cannot reclaim it while native code still calls it.
        GC.KeepAlive(callback);
        return found;
    }
    /// <summary>
    /// The first descendant with this control id, at any depth; IntPtr.Zero when there is none.
    /// </summary>
    public static IntPtr Child(IntPtr window, int id) { return Children(window, h => GetDlgCtrlID(h) == id).FirstOrDefault(); }
    /// <summary>
    /// Reads up to 256 characters of the window class name; a failed read gives "".
    /// </summary>
    public static string Class(IntPtr window) { var name = new StringBuilder(256); return GetClassName(window, name, name.Capacity) > 0 ? name.ToString() : ""; }
    /// <summary>
    /// GetWindowText cannot read another process's controls, so WM_GETTEXT (0x000D) is sent with
    /// abort-if-hung (2) and a 2 s wait. Returns "" when the text cannot be read.
    /// </summary>
    public static string Text(IntPtr window) {
        var text = new StringBuilder(1024); IntPtr length;
        // A zero return means the send failed or timed out, and that case gives "".
        return ReadText(window, 0x000D, (IntPtr)text.Capacity, text, 2, 2000u, out length) == IntPtr.Zero ? "" : text.ToString();
    }
    /// <summary>
    /// Describes which window holds keyboard focus on the timeline's GUI thread and where it sits
    /// relative to the timeline, as in "Focus=&lt;handle&gt; &lt;class&gt; inside timeline".
    /// </summary>
    public static string FocusDescription(IntPtr timeline) {
        uint pid;
        // GetGUIThreadInfo requires Size to be set to the struct size before the call.
        var info = new GuiInfo { Size = Marshal.SizeOf(typeof(GuiInfo)) };
        // GetWindowThreadProcessId returns the id of the thread that owns the timeline window,
        // which is the thread whose focus is read; the process id output is unused.
        if (!GetGUIThreadInfo(GetWindowThreadProcessId(timeline, out pid), ref info)) return "Focus=unreadable";
        return "Focus=" + info.Focus + " " + Class(info.Focus) + " " + (info.Focus == timeline ? "timeline" : IsChild(timeline, info.Focus) ? "inside timeline" : "elsewhere");
    }
}
}
