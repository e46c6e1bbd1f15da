/*
 * Drives a timeline editor from outside. The two cleanup plans turn a command id and a scope into
 * path strings, and ClipCutBatch trims frames off the ends of a run of clips through IClipCutHost,
 * checking the cursor timecode and a clip snapshot before and after every key press.
 * EdiusClipCutHost carries out those host calls as key presses on a runner's session and verifies
 * every single frame step. UiBridge starts a separate bridge executable, and BridgeProgram is that
 * executable's entry point; it writes "OK", base64 lines and "END", which UiBridge parses back.
 * The rest builds the dark WinForms controls, fonts and blank icons.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EasyEditor {
    /// <summary>
    /// Maps timeline cleanup command ids and scopes to path strings. Run preflights every path
    /// before any is sent, so a bad path stops the plan before the timeline changes.
    /// </summary>
    public static class TimelineCleanupPlan {
        /// <summary>
        /// Accepts exactly the ids that CommandPath handles, so a caller can test an id here
        /// instead of catching the exception CommandPath throws.
        /// </summary>
        public static bool Supports(string id) { return new[]{"audio","video","both","rippleDelete","unlink","link","undo","redo"}.Contains(id); }
        public static string CommandPath(string id) {
            switch(id) {
                case "audio": return "edit/delete parts/delete audio clip";
                case "video": return "edit/delete parts/delete video clip";
                case "both": return "edit/delete";
                case "rippleDelete": return "edit/ripple delete";
                case "unlink": return "clip/link/group/unlink";
                case "link": return "clip/link/group/link";
                case "undo": return "edit/undo";
                case "redo": return "edit/redo";
                default: throw new ArgumentException("Unsupported timeline cleanup command.");
            }
        }
        /// <summary>
        /// "Selected clips" returns null, which means the current selection is used and no
        /// selection path is sent. The two wider scopes reuse the transition plan's selection
        /// paths, so both plans select the same way.
        /// </summary>
        public static string SelectionPath(string scope) {
            if(scope=="Selected clips") return null;
            if(scope=="Selected track clips"||scope=="All timeline clips") return TransitionCleanupPlan.SelectionPath(scope);
            throw new ArgumentException("Choose a valid media cleanup scope.");
        }
        /// <summary>
        /// CommandPath runs first, so an unknown id fails before the scope is checked. The order
        /// is: check, preflight the command and any selection path, then check again. Next comes
        /// the selection followed by another check, and the command is sent last. That way the
        /// command only acts on the newly made selection.
        /// </summary>
        public static void Run(string id, string scope, Action<string> preflight, Action<string> send, Action check) {
            var command=CommandPath(id); var selection=SelectionPath(scope);
            // Link, unlink, undo and redo only accept the "Selected clips" scope. Any wider scope
            // is rejected before anything is checked or sent.
            if((id=="link"||id=="unlink"||id=="undo"||id=="redo")&&selection!=null) throw new ArgumentException("This command uses the current selection.");
            check(); preflight(command); if(selection!=null) preflight(selection); check();
            if(selection!=null) { send(selection); check(); }
            send(command);
        }
    }

    /// <summary>
    /// Same preflight-then-send shape as TimelineCleanupPlan.Run, but with one fixed removal path
    /// and its own scope names.
    /// </summary>
    public static class TransitionCleanupPlan {
        public const string RemovePath = "edit/delete parts/transition/all";
        public static string SelectionPath(string scope) {
            if(scope=="Selected transition") return null;
            if(scope=="Selected track clips") return "edit/select/selected track";
            if(scope=="All timeline clips") return "edit/select/all tracks";
            throw new ArgumentException("Choose a valid transition cleanup scope.");
        }
        /// <summary>
        /// Example: scope "All timeline clips" preflights RemovePath and "edit/select/all tracks",
        /// sends the selection, checks, then sends RemovePath. Scope "Selected transition" sends
        /// only RemovePath.
        /// </summary>
        public static void Run(string scope, Action<string> preflight, Action<string> command, Action check) {
            var selection = SelectionPath(scope);
            check(); preflight(RemovePath); if(selection!=null) preflight(selection); check();
            if(selection!=null) { command(selection); check(); }
            command(RemovePath);
        }
    }

    /// <summary>
    /// Settings for one ClipCutBatch.Run. Frames is how many frames are cut at each trimmed end,
    /// Count is the most clips to process, and Delay is the pause in milliseconds after each key
    /// press.
    /// </summary>
    public sealed class ClipCutOptions {
        public int Frames = 10;
        public int Count = 1;
        public int Delay = 350;
        public bool BothEnds = true;
        public bool Ripple;
        /// <summary>
        /// The defaults (10 frames, 1 clip, 350 ms) fall inside these ranges. Run calls this first,
        /// so an out-of-range value stops the batch before any key is sent.
        /// </summary>
        public void Validate() {
            if(Frames < 1 || Frames > 10000 || Count < 1 || Count > 1000 || Delay < 150 || Delay > 3000)
                throw new ArgumentException("Choose 1–10,000 frames, 1–1,000 clips and 150–3,000 ms delay.");
        }
    }

    /// <summary>
    /// A clip's name and In/Out/Duration timecode strings as the host reads them, plus whether
    /// ripple mode is on.
    /// </summary>
    public sealed class ClipSnapshot {
        public string Name; public string In; public string Out; public string Duration; public bool Ripple;
        /// <summary>
        /// Identity is name plus In and Out only, compared as raw strings. Duration and Ripple are
        /// ignored, and a null other is never the same.
        /// </summary>
        public bool Same(ClipSnapshot other) {
            return other != null && Name == other.Name && In == other.In && Out == other.Out;
        }
    }

    /// <summary>
    /// Trims a fixed number of frames from one or both ends of consecutive clips. After every move
    /// it checks the new timecode against the expected one, and any mismatch throws and ends the
    /// batch.
    /// </summary>
    public static class ClipCutBatch {
        /// <summary>
        /// Packs a timecode into a sortable number as seconds*1000 + frame. Example: "00:01:02;05"
        /// gives (0*60+1)*60+2 = 62 seconds, so 62005. Either ':' or ';' may separate the frame
        /// field. Because a frame is at most 119, it never spills into the seconds part.
        /// </summary>
        public static long Order(string time) {
            var match = System.Text.RegularExpressions.Regex.Match(time ?? "","^(\\d{2}):(\\d{2}):(\\d{2})[:;](\\d{2,3})$");
            if(!match.Success) throw new InvalidOperationException("A readable EDIUS timecode is required.");
            int h = int.Parse(match.Groups[1].Value), m = int.Parse(match.Groups[2].Value), s = int.Parse(match.Groups[3].Value), f = int.Parse(match.Groups[4].Value);
            if(h > 23 || m > 59 || s > 59 || f > 119) throw new InvalidOperationException("Invalid EDIUS timecode.");
            return (((h * 60L + m) * 60L + s) * 1000L) + f;
        }
        /// <summary>
        /// Every failed expectation goes through here. The exception message tells the user the
        /// batch has stopped.
        /// </summary>
        static void Need(bool condition, string message) {
            if(!condition) throw new InvalidOperationException(message + ". Batch stopped; review EDIUS before retrying.");
        }
        /// <summary>
        /// Tells whether after is exactly one frame past before in the given direction. A negative
        /// direction swaps the two so that start is always the earlier timecode. Frame and second
        /// parts come back out of the Order encoding.
        /// </summary>
        public static bool SingleFrame(string before, string after, int direction) {
            long start = Order(direction > 0 ? before : after);
            long end = Order(direction > 0 ? after : before);
            long sb = start / 1000, eb = end / 1000; int sf = (int)(start % 1000), ef = (int)(end % 1000);
            // Within the same second the frame must go up by exactly one.
            if(sb == eb) return ef == sf + 1;
            if(eb != sb + 1) return false;
            // Crossing into the next second, frame 0 is accepted only after one of these listed
            // final frame values.
            if(ef == 0) return new[]{23, 24, 29, 47, 49, 59, 99, 119}.Contains(sf);
            // Otherwise only at a minute boundary that is not a multiple of ten minutes, where the
            // frame may jump 29→2, 59→4 or 119→8. Example: "00:00:59;29" to "00:01:00;02" gives
            // start 59029 and end 60002. Then eb=60, which passes the minute test, and 29→2
            // matches.
            if(eb % 60 != 0 || eb % 600 == 0) return false;
            return (sf == 29 && ef == 2) || (sf == 59 && ef == 4) || (sf == 119 && ef == 8);
        }
        /// <summary>
        /// Marks the focused clip and confirms that the In and Out jumps land on the snapshot's
        /// boundaries. A single forward step is allowed when the Out jump stops one frame short.
        /// </summary>
        static void Mark(IClipCutHost host, ClipSnapshot clip) {
            host.Check(); host.Mark(); host.Go(false); Need(host.Position() == clip.In, "The marked range does not match one selected clip");
            host.Go(true); if (host.Position() != clip.Out) host.Step(1); Need(host.Position() == clip.Out, "The Out boundary could not be verified");
        }
        /// <summary>
        /// Moves to one clip boundary and verifies it. Only the Out end gets the one-frame
        /// correction that Mark also uses.
        /// </summary>
        static void At(IClipCutHost host, ClipSnapshot clip, bool end) {
            host.Go(end); if (end && host.Position() != clip.Out) host.Step(1); Need(host.Position()==(end?clip.Out:clip.In),"EDIUS did not reach the clip boundary");
        }
        /// <summary>
        /// Returns how many clips were trimmed, which is fewer than Count when the host could not
        /// move to another clip. Ripple mode is set once before the loop and checked by the host.
        /// </summary>
        public static int Run(ClipCutOptions options, IClipCutHost host, Action<int,int> progress) {
            options.Validate(); int done = 0; ClipSnapshot previous = null;
            host.Check(); host.SetRipple(options.Ripple);
            for(int index = 0; index < options.Count; index++) {
                host.Check();
                var clip=host.Read();
                // After Next, a snapshot equal to the previous result means the selection did not
                // move, which ends the batch quietly. Otherwise the new clip must begin at or
                // after the last trimmed Out.
                if(previous!=null) { if(clip.Same(previous)) break; Need(Order(clip.In)>=Order(previous.Out),"The next clip is not to the right on the same track"); }
                Need(Order(clip.Out)>Order(clip.In),"The selected clip has no usable duration");
                // head is the cut point Frames before Out and must lie strictly inside the clip.
                // Example: In 00:00:01:00, Out 00:00:01:20 and 10 frames give head 00:00:01:10.
                Mark(host, clip); var head=host.Step(-options.Frames); Need(Order(head)>Order(clip.In)&&Order(head)<Order(clip.Out),"The clip is too short for this frame count");
                if(options.BothEnds) {
                    // tail is Frames after In and must stay before head. With the 20-frame clip
                    // above and both ends on, tail equals head, so the clip is reported as too
                    // short.
                    At(host, clip, false); var tail=host.Step(options.Frames); Need(Order(tail)<Order(head)&&Order(tail)>Order(clip.In),"The clip is too short to trim both ends");
                    // Re-reading right before the trim makes sure nothing changed the selection or
                    // moved the cursor since tail was measured.
                    host.Check(); Need(host.Read().Same(clip)&&host.Position()==tail,"The clip selection or cursor changed"); host.Trim(true, options.Ripple);
                    // With ripple the clip keeps its In and its Out moves in to head, which equals
                    // old Out minus Frames. Without ripple, In becomes tail and Out stays. The
                    // verified snapshot replaces clip for the Out trim.
                    var afterIn=host.Read(); Need(afterIn.Name==clip.Name&&afterIn.In==(options.Ripple?clip.In:tail)&&afterIn.Out==(options.Ripple?head:clip.Out),"The In trim result could not be verified"); clip=afterIn;
                    // head is measured again on the shortened clip, because a ripple trim has
                    // moved its Out.
                    Mark(host, clip); head=host.Step(-options.Frames); Need(Order(head)>Order(clip.In),"The remaining clip is too short");
                }
                host.Check(); Need(host.Read().Same(clip)&&host.Position()==head,"The clip selection or cursor changed"); host.Trim(false, options.Ripple);
                // The Out trim must leave In unchanged and Out exactly at head. This result
                // becomes the reference for the next clip's same-clip and ordering tests.
                var after=host.Read(); Need(after.Name==clip.Name&&after.In==clip.In&&after.Out==head,"The Out trim result could not be verified"); previous=after;
                done++; progress(done,options.Count);
                // There is no Next after the last clip, so the cursor stays on the final trimmed
                // clip.
                if(index+1<options.Count) { host.Check(); host.Next(); }
            }
            return done;
        }
    }

    /// <summary>
    /// Carries out IClipCutHost calls as key presses on the runner's session. Each key runs the
    /// runner's check first and then waits the configured delay.
    /// </summary>
    sealed class EdiusClipCutHost : IClipCutHost {
        readonly Runner runner; readonly int delay;
        public EdiusClipCutHost(Runner runner,int delay) { this.runner=runner; this.delay=delay; }
        /// <summary>
        /// The command id is looked up in Commands, and the runner's profile turns it into the key
        /// sequence to send.
        /// </summary>
        void Key(string id) { Check(); var c=Commands.Get(id); runner.Session.Keys(runner.Profile.Key(c)); System.Threading.Thread.Sleep(delay); }
        public void Check() { runner.Check(); }
        public ClipSnapshot Read() { Check(); return runner.Session.ReadClip(); }
        public void Mark() { Key("markFocused"); }
        public void Go(bool end) { Key(end?"goOut":"goIn"); }
        public string Position() { Check(); return runner.Session.Timecode(); }
        /// <summary>
        /// Moves one frame per key press and validates each step with SingleFrame against the
        /// position just before it. Returns the final timecode; frames 0 returns the current
        /// position without sending a key.
        /// </summary>
        public string Step(int frames) {
            var before = Position(); var direction = Math.Sign(frames);
            for(int i = 0; i < Math.Abs(frames); i++) {
                Key(direction > 0 ? "nextFrame" : "previousFrame"); var now=Position();
                if(!ClipCutBatch.SingleFrame(before,now,direction)) throw new InvalidOperationException("Frame navigation did not move exactly one frame. No further cuts were sent.");
                before=now;
            }
            return before;
        }
        public void Trim(bool head, bool ripple) { Key(head ? (ripple?"rippleTrimIn":"trimIn") : (ripple?"rippleTrimOut":"trimOut")); }
        /// <summary>
        /// Toggles the ripple key only when the snapshot's flag differs from the wanted value, then
        /// reads again. A toggle that did not take effect throws rather than pressing again.
        /// </summary>
        public void SetRipple(bool value) { if(Read().Ripple!=value) { Key("rippleMode"); if(Read().Ripple!=value) throw new InvalidOperationException("Ripple mode did not change. Frame cut stopped."); } }
        public void Next() { Key("nextClip"); }
    }

    /// <summary>
    /// Runs one bridge operation in a child process and returns its decoded output lines.
    /// </summary>
    public static class UiBridge {
        /// <summary>
        /// Set to true by BridgeProgram in the bridge process.
        /// </summary>
        public static bool WorkerMode;
        /// <summary>
        /// Example of the answer: stdout "OK", "aGk=", "END" with exit code 0 returns {"hi"}.
        /// cancel is polled about every 100 ms while the bridge runs.
        /// </summary>
        public static string[] Run(string operation, string argument, Func<bool> cancel = null) {
            // The bridge must sit in the application's base directory.
            var exe = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Easy Editor Bridge.exe");
            if(!System.IO.File.Exists(exe)) throw new InvalidOperationException("The EDIUS bridge is missing. Extract the complete Customer package.");
            // The argument travels as base64 of its UTF-8 bytes. An empty argument is replaced by
            // one space, so the second command-line argument is never empty and BridgeProgram's
            // two-argument check holds.
            var info=new System.Diagnostics.ProcessStartInfo { FileName=exe, Arguments=operation+" "+Product.B64(System.Text.Encoding.UTF8.GetBytes(argument.Length==0?" ":argument)), UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true };
            // Read diagnostics while the bridge is running so a full stdout/stderr pipe cannot
            // make the still-live worker look timed out.
            var lines=new System.Collections.Generic.List<string>(); var errors=new System.Text.StringBuilder(); var sync=new object(); var complete=false;
            using(var process=new System.Diagnostics.Process { StartInfo=info }) {
                // "END" marks a complete answer and is not stored. At most 4000 lines are kept,
                // and stderr stops growing once it reaches 4000 characters.
                process.OutputDataReceived += (s,e) => { if(e.Data!=null) { lock(sync) { if(e.Data=="END") complete=true; else if(lines.Count<4000) lines.Add(e.Data); } } };
                process.ErrorDataReceived += (s,e) => { if(e.Data!=null) { lock(sync) { if(errors.Length<4000) errors.AppendLine(e.Data); } } };
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                var deadline=System.Diagnostics.Stopwatch.StartNew();
                while(!process.WaitForExit(100)) {
                    // Cancellation and the 12-second limit both kill the bridge. Cancellation is
                    // checked again after the kill so it gets its own exception type.
                    if((cancel != null && cancel()) || deadline.ElapsedMilliseconds > 12000) {
                        try{process.Kill();}catch{} process.WaitForExit(1000);
                        if(cancel!=null&&cancel()) throw new OperationCanceledException();
                        throw new InvalidOperationException("EDIUS's effect controls did not respond within 12 seconds. Check EDIUS before retrying. Clip-file Stabilizer mode remains available.");
                    }
                }
                var drain=System.Diagnostics.Stopwatch.StartNew();
                // The process can exit before the asynchronous readers have delivered the last
                // lines, so this waits up to one more second for "END".
                while(drain.ElapsedMilliseconds<1000) { lock(sync) { if(complete) break; } System.Threading.Thread.Sleep(10); }
                lock(sync) {
                    // The first line is the plain "OK" status. The bridge's stderr text becomes
                    // the error message when there is any.
                    if(process.ExitCode!=0||lines.Count==0||lines[0]!="OK") throw new InvalidOperationException(errors.Length>0?errors.ToString().Trim():"EDIUS effect operation failed. Check the Effect palette and active clip selection.");
                    if(!complete) throw new InvalidOperationException("The EDIUS bridge response was incomplete. Reinstall the complete matching Easy Editor update.");
                    var result=new System.Collections.Generic.List<string>();
                    // Every line after "OK" is base64 of UTF-8 text and is decoded back to a
                    // string.
                    for(int i=1;i<lines.Count;i++) result.Add(System.Text.Encoding.UTF8.GetString(Product.UnB64(lines[i])));
                    return result.ToArray();
                }
            }
        }
    }
    static class BridgeProgram {
        /// <summary>
        /// Entry point of the bridge executable. It reads the operation and the base64 argument,
        /// runs it against a connected session and writes the reply protocol that UiBridge.Run
        /// parses.
        /// </summary>
        [System.MTAThread]
        static int Main(string[] args) {
            try {
                // Exactly an operation name and one encoded argument are expected, matching how
                // UiBridge.Run builds the command line.
                if(args.Length != 2) throw new InvalidOperationException("Launch effects through Easy Editor 2.0.");
                UiBridge.WorkerMode=true;
                var op = args[0];
                var argument = System.Text.Encoding.UTF8.GetString(Product.UnB64(args[1]));
                // The listed read and report operations skip this up-front entitlement check.
                // Every other operation is checked before connecting.
                if(op!="visible"&&op!="selected"&&op!="check"&&op!="diagnostic"&&op!="clip"&&op!="applied"&&op!="ordered-clip"&&op!="ordered-name"&&op!="studio-read"&&op!="studio-capabilities"&&op!="cleanup-report") EditorEntitlement.Require(Machine.Id());
                var s=EdiusSession.Connect();
                // The session keeps a callback that repeats the entitlement check for this
                // machine's id.
                var bridgeMachineId=Machine.Id(); s.AccessCheck=()=>EditorEntitlement.Require(bridgeMachineId);
                // Bind every send and read to the EDIUS instance verified by the parent.
                if(argument.StartsWith("PID:", StringComparison.Ordinal)) {
                    // Expected form is "PID:<number>\n<rest>". A newline before index 5 means no
                    // digits after "PID:", and that fails the same as a mismatched process id.
                    // Example: "PID:4120\nAll timeline clips" requires pid 4120 and leaves "All
                    // timeline clips".
                    var newline = argument.IndexOf('\n');
                    int expected;
                    if(newline < 5 || !int.TryParse(argument.Substring(4, newline - 4), out expected) || expected != s.Pid)
                        throw new InvalidOperationException("EDIUS restarted or changed. Reconnect before continuing.");
                    argument = argument.Substring(newline + 1);
                }
                var output=new string[0];
                if(op=="cleanup-command") {
                    // The argument carries the command id and the scope on two lines.
                    var cleanupParts=argument.Split('\n'); if(cleanupParts.Length!=2) throw new InvalidOperationException("Missing cleanup command or scope.");
                    // The cancel callback reports whether key code 0x77 is held down, using the
                    // high bit (0x8000) of the async key state.
                    s.CleanupCommand(cleanupParts[0],cleanupParts[1],()=>(Native.GetAsyncKeyState(0x77)&0x8000)!=0);
                    output=new[]{Commands.Get(cleanupParts[0]).Label+" sent for "+cleanupParts[1]+". Check EDIUS; Undo is available for edits."};
                }
                else if(op=="cleanup-report") output=s.CleanupReport();
                else if(op=="cleanup-remove-transitions") { s.RemoveTimelineTransitions(argument,()=>(Native.GetAsyncKeyState(0x77)&0x8000)!=0); output=new[]{"Remove transitions sent for "+argument+". Check the timeline; Undo is available in EDIUS."}; }
                else if(op.StartsWith("studio-", StringComparison.Ordinal)) output=s.StudioOperation(op, argument);
                else if(op=="diagnostic") output=new[]{"Main="+s.Main+" "+Native.Class(s.Main), "Timeline="+s.Timeline+" "+Native.Class(s.Timeline), "Canvas="+s.Canvas+" "+Native.Class(s.Canvas), "Time="+s.Timecode(), Native.FocusDescription(s.Timeline)}.Concat(s.Windows.Select(w=>"Window="+w+" "+Native.Class(w)+" "+Native.Text(w))).Concat(s.MenuPaths().Where(p=>p.Contains("effect")||p.Contains("focus")||p.Contains("edit point")||p.Contains("start")||p.Contains("transition"))).ToArray();
                else if(op=="ordered-name") output=new[]{s.OrderedTransitionName()};
                else if(op=="ordered-out") s.AddOrderedTransition(argument,null);
                else if(op=="ordered-clip") { var clip=s.OrderedClip(argument=="skip"); if(clip!=null) output=new[]{clip.Name, clip.In, clip.Out, clip.Duration, (clip.Ripple?"on":"off")}; }
                else if(op=="add-panel") output=new[]{s.AddPanelEffect(string.IsNullOrWhiteSpace(argument) ? null : argument,null)};
                else if(op=="applied") output=s.AppliedEffectRows();
                else if(op=="clipdiagnostic") output=s.ClipReadDiagnostic();
                else if(op=="clip") { var c=s.ReadClip(); output=new[]{c.Name, c.In, c.Out, c.Duration, (c.Ripple?"on":"off")}; }
                else if(op=="visible") output=s.VisibleEffects().ToArray();
                else if(op=="selected") output=s.SelectedEffects().ToArray();
                else if(op=="check") output=new[]{s.CheckStabilizer()?"yes":"no"};
                else if(op=="stabilize") s.AddStabilizer();
                else if(op=="settings") s.OpenStabilizerSettings();
                else if(op=="default") s.DefaultEffect(argument);
                else throw new InvalidOperationException("Unsupported effect operation.");
                // The success reply is "OK", then each output line as base64 of its UTF-8 bytes,
                // then "END". Operations that set no output send only "OK" and "END".
                System.Console.WriteLine("OK");
                foreach(var line in output) System.Console.WriteLine(Product.B64(System.Text.Encoding.UTF8.GetBytes(line)));
                System.Console.WriteLine("END");
                return 0;
            } catch(Exception ex) { System.Console.Error.WriteLine(ex.Message); return 1; }
        }
    }

    /// <summary>
    /// Shared colors, fonts and control factories for the dark UI.
    /// </summary>
    public static class Theme {
        public static Color Bg = Color.FromArgb(11,16,31), Side=Color.FromArgb(15,22,40), Card=Color.FromArgb(22,31,50), Line=Color.FromArgb(40,53,77), Text=Color.FromArgb(239,244,255), Muted=Color.FromArgb(155,170,194), Cyan=Color.FromArgb(51,225,199), Purple=Color.FromArgb(165,137,255), Red=Color.FromArgb(255,119,143);
        public static float UiScale = 1;
        public static bool ReadableUi;
        /// <summary>
        /// Converts points to pixels at 4/3 and applies UiScale; ReadableUi raises any size below
        /// 11.5 to 11.5. Example: size 10 at UiScale 1.5 gives 20 px, or 23 px with ReadableUi.
        /// Each call creates a new Font.
        /// </summary>
        public static Font Font(float size=10, FontStyle style=FontStyle.Regular) { return new Font("Segoe UI",(ReadableUi ? Math.Max(11.5f,size) : size)*4f/3f*UiScale,style,GraphicsUnit.Pixel); }
        public static Label Label(string text,int x,int y,int w,int h,float size=10,Color? color=null,FontStyle style=FontStyle.Regular) { return new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),ForeColor=color??Text,Font=Font(size,style),BackColor=Color.Transparent,AutoEllipsis=true,UseMnemonic=false}; }
        public static Button Button(string text,int x,int y,int w=180,bool primary=false) { return new Button{Text=text,Location=new Point(x,y),Size=new Size(w,36),Font=Font(9.5f,FontStyle.Bold),ForeColor=primary?Bg:Text,BackColor=primary?Cyan:Color.FromArgb(32,44,66),FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,UseVisualStyleBackColor=false,UseMnemonic=false,FlatAppearance={BorderSize=0,MouseOverBackColor=primary?Color.FromArgb(110,244,223):Color.FromArgb(48,62,90)}}; }
        /// <summary>
        /// The icon bitmap is disposed together with the button.
        /// </summary>
        public static void AddIcon(Button button,string kind,int size=24) { var art=IconArt.Symbol(kind,size); button.Image=art; button.ImageAlign=ContentAlignment.MiddleLeft; button.TextImageRelation=TextImageRelation.ImageBeforeText; button.Padding=new Padding(8,0,8,0); button.Disposed+=(s,e)=>art.Dispose(); }
        public static TextBox TextBox(int x,int y,int w,int h=30,bool multi=false) { return new TextBox{Location=new Point(x,y),Size=new Size(w,h),Multiline=multi,Font=Font(10),ForeColor=Text,BackColor=Side,BorderStyle=BorderStyle.FixedSingle}; }
        public static DarkSelect Combo(string[] values,int x,int y,int w=240) { return new DarkSelect(values){Location=new Point(x,y),Width=w}; }
        public static NumericUpDown Number(int x,int y,int min,int max,int value) { return new NumericUpDown{Location=new Point(x,y),Size=new Size(100,28),Minimum=min,Maximum=max,Value=value,BackColor=Side,ForeColor=Text,Font=Font(10),BorderStyle=BorderStyle.FixedSingle}; }
        /// <summary>
        /// Form auto-scaling is off, so width and height are applied as given and also become the
        /// minimum size.
        /// </summary>
        public static void Form(Form f,string title,int width,int height) { f.Text=title;f.AutoScaleMode=AutoScaleMode.None;f.Size=new Size(width,height);f.MinimumSize=new Size(width,height);f.StartPosition=FormStartPosition.CenterScreen;f.BackColor=Bg;f.ForeColor=Text;f.Font=Font(10);f.Icon=IconArt.Create(); }
    }
    public class AccentPanel : Panel {
        public AccentPanel() { DoubleBuffered=true; }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // The gradient runs at a 10-degree angle, and a 2-pixel accent line is drawn along the
            // bottom edge.
            using (var gradient=new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,Color.FromArgb(30,49,75),Color.FromArgb(42,31,74),10f)) e.Graphics.FillRectangle(gradient,ClientRectangle);
            using (var pen=new Pen(Color.FromArgb(42,190,177),2)) e.Graphics.DrawLine(pen,0,Height-1,Width,Height-1);
        }
    }
    public class CardPanel : Panel {
        public CardPanel() { DoubleBuffered=true; BackColor=Theme.Card; }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // Width-1 and Height-1 keep the one-pixel border inside the client area.
            using (var pen=new Pen(Theme.Line)) e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);
        }
    }
    /// <summary>
    /// A small timeline drawn over AccentPanel's gradient: clips on a track, and unless Hero is set,
    /// the part that Clip In/Out Cut trims at the Out end, and at the In end too when BothEnds.
    /// </summary>
    public sealed class TimelineArt : Control {
        public bool Hero, BothEnds = true;
        public int Frames = 10;
        public TimelineArt() { SetStyle(ControlStyles.SupportsTransparentBackColor|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint|ControlStyles.ResizeRedraw,true); BackColor=Color.Transparent; }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // The clips occupy a 28-pixel band centered vertically with 10-pixel side margins, and
            // the track bar is drawn 6 pixels below it.
            int x=10, w=Width-20, y=Height/2-14, h=28;
            using (var track=new SolidBrush(Theme.Line)) e.Graphics.FillRectangle(track,x,y+h+6,w,3);
            if (Hero) {
                // Three clips and a playhead.
                int[] widths={w*3/10,w*4/10,w-w*7/10}; Color[] colors={Theme.Cyan,Theme.Purple,Theme.Cyan};
                for (int i=0, left=x; i<3; left+=widths[i], i++) using (var clip=new SolidBrush(colors[i])) e.Graphics.FillRectangle(clip,left+2,y,widths[i]-4,h);
                using (var head=new Pen(Theme.Red,2)) e.Graphics.DrawLine(head,x+w*55/100,y-8,x+w*55/100,y+h+12);
                return;
            }
            // The trimmed width grows with the frame count, up to a quarter of the clip.
            int cut=6+w*Math.Min(Math.Max(Frames,1),100)/400, inCut=BothEnds?cut:0; string label=Frames+"f";
            using (var clip=new SolidBrush(Theme.Cyan)) e.Graphics.FillRectangle(clip,x+inCut,y,w-inCut-cut,h);
            using (var trim=new SolidBrush(Color.FromArgb(150,Theme.Red))) using (var font=Theme.Font(8f,FontStyle.Bold)) using (var text=new SolidBrush(Theme.Text)) {
                var size=TextRenderer.MeasureText(label,font);
                // The label is centered above each red trim block.
                foreach (int left in BothEnds?new[]{x,x+w-cut}:new[]{x+w-cut}) {
                    e.Graphics.FillRectangle(trim,left,y,cut,h);
                    e.Graphics.DrawString(label,font,text,left+cut/2-size.Width/2,y-size.Height-2);
                }
            }
        }
    }
    /// <summary>
    /// The drawn art is not in this source: each picture is a blank, transparent placeholder of the
    /// requested size. Callers own and dispose what they get.
    /// </summary>
    public static class IconArt {
        public static Bitmap AppBitmap(int size) { return new Bitmap(size,size,System.Drawing.Imaging.PixelFormat.Format32bppArgb); }
        public static Bitmap Symbol(string kind,int size) { return AppBitmap(size); }
        /// <summary>
        /// A 32 x 32 icon of that blank picture in the classic ICO layout: the directory, a
        /// BITMAPINFOHEADER of double height, the 32-bit pixels and the AND mask.
        /// </summary>
        public static Icon Create() {
            // Example: 32x32 at 4 bytes per pixel is 4096 pixel bytes. The AND mask has one bit
            // per pixel, which is 4 bytes per row, so 128 bytes.
            const int size=32; int pixels=size*size*4, mask=size*4;
            var stream=new System.IO.MemoryStream(); var w=new System.IO.BinaryWriter(stream);
            w.Write((short)0); w.Write((short)1); w.Write((short)1);
            // The image data starts at offset 22, which is the 6-byte directory header plus one
            // 16-byte entry.
            w.Write((byte)size); w.Write((byte)size); w.Write((short)0); w.Write((short)1); w.Write((short)32); w.Write(40+pixels+mask); w.Write(22);
            w.Write(40); w.Write(size); w.Write(size*2); w.Write((short)1); w.Write((short)32); w.Write(0); w.Write(pixels+mask); w.Write(0L); w.Write(0L);
            // Zero pixels are fully transparent, and every mask bit is set.
            w.Write(new byte[pixels]); for (int i=0; i<mask; i++) w.Write((byte)0xFF);
            stream.Position=0; return new Icon(stream);
        }
    }
    /// <summary>
    /// A dropdown made of a flat button and a context menu. It raises SelectedIndexChanged only
    /// when the index actually changes.
    /// </summary>
    public sealed class DarkSelect : UserControl {
        readonly string[] values;
        readonly Button button;
        readonly ContextMenuStrip menu;
        int selected;
        public string StableAccessibleName;
        /// <summary>
        /// Returns a copy, so callers cannot change the stored choices, which were also copied in
        /// the constructor.
        /// </summary>
        public string[] Choices { get { return (string[])values.Clone(); } }
        public void UseToolIcons() {
            menu.ShowImageMargin=true;
            // The item images made here are disposed in Dispose.
            foreach(ToolStripMenuItem item in menu.Items) item.Image=IconArt.Symbol(item.Text,(int)(22*Theme.UiScale));
        }
        public event EventHandler SelectedIndexChanged;
        public int SelectedIndex {
            get { return selected; }
            set {
                if(value<0||value>=values.Length) throw new ArgumentOutOfRangeException("value");
                bool changed=selected!=value;
                // StableAccessibleName is read only when an index is set, so a name assigned later
                // takes effect at the next selection.
                selected=value;Text=values[value];button.Text=values[value]+"   ▾";AccessibleName=StableAccessibleName??values[value];
                if(changed&&SelectedIndexChanged!=null) SelectedIndexChanged(this,EventArgs.Empty);
            }
        }
        public DarkSelect(string[] choices) {
            if(choices==null||choices.Length==0) throw new ArgumentException("A dropdown needs at least one choice.","choices");
            values=(string[])choices.Clone();Height=32;BackColor=Theme.Side;ForeColor=Theme.Text;AccessibleRole=AccessibleRole.ComboBox;
            button=Theme.Button("",1,1,100,false);button.Dock=DockStyle.Fill;button.TextAlign=ContentAlignment.MiddleLeft;
            button.BackColor=Theme.Side;button.Padding=new Padding(8,0,5,0);button.Font=Theme.Font(9.5f,FontStyle.Regular);Controls.Add(button);
            menu=new ContextMenuStrip{BackColor=Theme.Side,ForeColor=Theme.Text,ShowImageMargin=false,ShowCheckMargin=false,Font=Theme.Font(10),
                Renderer=new DarkMenuRenderer()};
            // Each handler uses its own copy of the index, because every closure would otherwise
            // share the single loop variable.
            for(int i=0;i<values.Length;i++) {int index=i;var item=new ToolStripMenuItem(values[i]){ForeColor=Theme.Text,BackColor=Theme.Side};item.Click+=(sender,args)=>SelectedIndex=index;menu.Items.Add(item);}
            // The initial SelectedIndex=0 fills in the button text without raising the event,
            // since selected already starts at 0.
            button.ContextMenuStrip=menu;button.Click+=(s,e)=>menu.Show(this,new Point(0,Height));SelectedIndex=0;
        }
        protected override void Dispose(bool disposing) {
            if (disposing && menu!=null) {
                foreach (ToolStripItem item in menu.Items) if (item.Image!=null) item.Image.Dispose();
                menu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
    public sealed class DarkMenuRenderer : ToolStripProfessionalRenderer {
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
            // Selected items get a lighter fill; all others use the side color.
            using (var brush=new SolidBrush(e.Item.Selected?Color.FromArgb(42,58,82):Theme.Side)) e.Graphics.FillRectangle(brush,new Rectangle(Point.Empty,e.Item.Size));
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor=Theme.Text; base.OnRenderItemText(e); }
    }
}
