/*
 * A Windows Forms window queues video files and compresses them into copies in an output folder,
 * one at a time on a background thread, through a shared VideoCompressor. Adding files by button,
 * folder or drag-and-drop fills both a path list and a grid whose row tags hold the same full
 * paths. The worker finds each file's row again by that tag. Run locks the options and toolbar,
 * and the worker's finally block unlocks them. Progress, status and results from the worker reach
 * the controls through Ui, which queues each update with BeginInvoke. An optional access check is
 * consulted before a run and again before each file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace EasyEditor;
public sealed class CompressorForm : Form
{
    /// <summary>
    /// One engine serves every run; its Progress callback is wired in the constructor, and Stop is
    /// called from the UI thread while engine.Run blocks on the worker thread.
    /// </summary>
    readonly VideoCompressor engine=new VideoCompressor();
    /// <summary>
    /// Holds full paths with no case-insensitive duplicates. Each entry matches the Tag of exactly
    /// one grid row, which is how RemoveSelected and the worker find rows.
    /// </summary>
    readonly System.Collections.Generic.List<string> files=new System.Collections.Generic.List<string>();
    DataGridView grid;TextBox output;
    /// <summary>
    /// A null delegate counts as allowed. CanEncode calls it before a run starts and before each
    /// queued file.
    /// </summary>
    public Func<bool> AccessAllowed;
    /// <summary>
    /// Once set, it stays set until SetAccess(true). It also keeps Start and Preview disabled when
    /// the worker's finally block restores the controls.
    /// </summary>
    bool accessRevoked=false;
    public bool IsRunning=>running;
    public void RequestStop(){stopRequested=true;engine.Stop();}
    public void SetAccess(bool allowed){if(IsDisposed) return;accessRevoked=!allowed;if(!allowed){RequestStop();state.Text="Demo ended. Activate Easy AI Editor to continue.";}start.Enabled=preview.Enabled=allowed&&!running;}
    bool CanEncode(){return !accessRevoked&&(AccessAllowed==null||AccessAllowed());}
    /// <summary>
    /// stopRequested is volatile because the UI thread writes it and the worker thread polls it
    /// between files. lastOutput is written by the worker and read by the Open result button.
    /// </summary>
    TextBox enginePath;ComboBox quality,codec,resolution,speed,hardware;Label state,summary;ProgressBar progress;FlowLayoutPanel toolbar;Button start,preview,stop;bool running;volatile bool stopRequested;string lastOutput="";
    public CompressorForm()
    {
        Text="Easy AI Video Convertor 1.1";Icon=IconArt.Create();BackColor=Theme.Bg;ForeColor=Theme.Text;Font=new Font("Segoe UI",11);Size=new Size(1200,980);MinimumSize=new Size(1120,900);StartPosition=FormStartPosition.CenterParent;AutoScaleMode=AutoScaleMode.None;
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,Padding=new Padding(22),BackColor=Theme.Bg};Controls.Add(root);
        // The 0 entry is never used, because row 4 (the grid) takes a 100 percent style and fills
        // whatever height the seven fixed rows leave.
        int[] heights={110,62,64,106,0,70,98,70};for(int i=0;i<8;i++)root.RowStyles.Add(i==4?new RowStyle(SizeType.Percent,100):new RowStyle(SizeType.Absolute,heights[i]));
        var head=new Panel{Dock=DockStyle.Fill};head.Controls.Add(new PictureBox{Image=IconArt.AppBitmap(72),SizeMode=PictureBoxSizeMode.Zoom,Size=new Size(64,64),Location=new Point(0,9)});head.Controls.Add(new Label{Text="EASY AI VIDEO CONVERTOR",ForeColor=Theme.Cyan,Font=new Font("Segoe UI",23,FontStyle.Bold),Location=new Point(77,3),AutoSize=true});head.Controls.Add(new Label{Text="Smaller copies. Your originals stay safe.",ForeColor=Theme.Muted,Location=new Point(80,53),AutoSize=true});root.Controls.Add(head);
        toolbar=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};root.Controls.Add(toolbar);
        // These handlers touch files and grid directly. The toolbar is disabled for the whole run,
        // so they cannot change the queue mid-run.
        AddButton(toolbar,"+ Add videos",(s,e)=>ChooseFiles());AddButton(toolbar,"+ Add folder",(s,e)=>ChooseFolder());AddButton(toolbar,"Remove selected",(s,e)=>RemoveSelected());AddButton(toolbar,"Clear",(s,e)=>{files.Clear();grid.Rows.Clear();summary.Text="Add a video to begin.";});
        var outRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3};outRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,155));outRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));outRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,115));outRow.Controls.Add(new Label{Text="Save copies to",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft});output=Box();output.AccessibleName="Compressed output folder";output.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),"Easy Compressed");outRow.Controls.Add(output);var ob=Btn("Browse…");ob.Click+=(s,e)=>{using(var d=new FolderBrowserDialog()) if(d.ShowDialog(this)==DialogResult.OK)output.Text=d.SelectedPath;};outRow.Controls.Add(ob);root.Controls.Add(outRow);
        var opts=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=5,RowCount=2};opts.RowStyles.Add(new RowStyle(SizeType.Absolute,34));opts.RowStyles.Add(new RowStyle(SizeType.Absolute,60));for(int i=0;i<5;i++)opts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));
        // The item order in hardware must match the enum array in Run, and codec index 1 is read
        // as HEVC there.
        quality=Select(new[]{"High quality","Balanced","Smaller file"});codec=Select(new[]{"H.264 (MP4)","H.265 (HEVC)"});resolution=Select(new[]{"Original","1080p max","720p max"});speed=Select(new[]{"Fast","Balanced","Slow / best"});hardware=Select(new[]{"Auto (GPU / CPU)","CPU processor","NVIDIA NVENC","Intel Quick Sync","AMD Radeon"});var controls=new ComboBox[]{quality,codec,resolution,speed,hardware};var titles=new[]{"QUALITY","FORMAT","RESOLUTION","ENCODE SPEED","PROCESS WITH"};
        for(int i=0;i<5;i++){opts.Controls.Add(new Label{Text=titles[i],ForeColor=Theme.Muted,Dock=DockStyle.Fill,TextAlign=ContentAlignment.BottomLeft},i,0);controls[i].AccessibleName=titles[i];opts.Controls.Add(controls[i],i,1);}root.Controls.Add(opts);
        grid=new DataGridView{Dock=DockStyle.Fill,BackgroundColor=Theme.Side,BorderStyle=BorderStyle.None,AllowUserToAddRows=false,AllowUserToDeleteRows=false,ReadOnly=true,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false,EnableHeadersVisualStyles=false};grid.ColumnHeadersDefaultCellStyle.BackColor=Theme.Card;grid.ColumnHeadersDefaultCellStyle.ForeColor=Theme.Text;grid.DefaultCellStyle.BackColor=Theme.Side;grid.DefaultCellStyle.ForeColor=Theme.Text;grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(42,67,85);grid.ColumnHeadersHeight=40;grid.RowTemplate.Height=38;grid.Columns.Add("file","VIDEO");grid.Columns.Add("before","ORIGINAL");grid.Columns.Add("after","COPY");grid.Columns.Add("status","STATUS");grid.Columns.Add("encoder","USED");grid.Columns[0].FillWeight=180;grid.Columns[3].FillWeight=165;root.Controls.Add(grid);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Padding=new Padding(0,9,0,0)};start=AddButton(actions,"Start compression",(s,e)=>Run(false),true);preview=AddButton(actions,"8-sec preview + estimate",(s,e)=>Run(true));stop=AddButton(actions,"Stop",(s,e)=>{stopRequested=true;engine.Stop();state.Text="Stopping… please wait.";});stop.Enabled=false;AddButton(actions,"Open result",(s,e)=>{if(File.Exists(lastOutput)) Process.Start(new ProcessStartInfo(lastOutput){UseShellExecute=true});});root.Controls.Add(actions);
        var status=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3};status.RowStyles.Add(new RowStyle(SizeType.Absolute,15));status.RowStyles.Add(new RowStyle(SizeType.Absolute,36));status.RowStyles.Add(new RowStyle(SizeType.Absolute,45));progress=new ProgressBar{Dock=DockStyle.Fill};state=new Label{Text="Ready. Add videos or drop files here.",Dock=DockStyle.Fill,ForeColor=Theme.Cyan};summary=new Label{Text="High quality can still change picture detail. Preview before sharing. Size reduction varies by source.",Dock=DockStyle.Fill,ForeColor=Theme.Muted};status.Controls.Add(progress);status.Controls.Add(state);status.Controls.Add(summary);root.Controls.Add(status);
        var engineRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,Padding=new Padding(0,12,0,0)};engineRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,155));engineRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));engineRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,115));engineRow.Controls.Add(new Label{Text="Video engine",Dock=DockStyle.Fill});enginePath=Box();enginePath.Text=VideoCompressor.FindEngine();enginePath.AccessibleName="Video engine path";engineRow.Controls.Add(enginePath);var browse=Btn("Choose…");browse.Click+=(s,e)=>{using(var d=new OpenFileDialog{Filter="Video engine (ffmpeg.exe)|ffmpeg.exe"}) if(d.ShowDialog(this)==DialogResult.OK)enginePath.Text=d.FileName;};engineRow.Controls.Add(browse);root.Controls.Add(engineRow);
        // Drops are refused while running, and AddFiles checks running again. The Progress
        // callback goes through Ui so control updates land on the UI thread. Closing during a run
        // is cancelled and turned into a stop request, so the user must close again once the
        // worker finishes.
        AllowDrop=true;DragEnter+=(s,e)=>{if(!running&&e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;};DragDrop+=(s,e)=>AddFiles((string[])e.Data.GetData(DataFormats.FileDrop));engine.Progress=(n,text)=>Ui(()=>{progress.Value=n;state.Text=text;});FormClosing+=(s,e)=>{if(running){stopRequested=true;engine.Stop();state.Text="Stopping… close again after completion.";e.Cancel=true;}};
    }
    /// <summary>
    /// Every list starts at index 0, so SelectedIndex is never -1 when Run reads it.
    /// </summary>
    static ComboBox Select(string[] a){var c=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,BackColor=Theme.Side,ForeColor=Theme.Text,FlatStyle=FlatStyle.Flat,Margin=new Padding(0,6,12,14)};c.Items.AddRange(a);c.SelectedIndex=0;return c;}
    static TextBox Box()=>new TextBox{Dock=DockStyle.Fill,BackColor=Theme.Side,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle,Margin=new Padding(0,10,10,7)};
    static Button Btn(string t){var b=new Button{Text=t,AutoSize=true,MinimumSize=new Size(75,44),BackColor=Theme.Card,ForeColor=Theme.Text,FlatStyle=FlatStyle.Flat,Margin=new Padding(0,0,10,5)};b.FlatAppearance.BorderSize=0;return b;}
    static Button AddButton(Control p,string text,EventHandler action,bool main=false){var b=Btn(text);if(main){b.BackColor=Theme.Cyan;b.ForeColor=Theme.Bg;b.Font=new Font("Segoe UI",11,FontStyle.Bold);}b.Click+=action;p.Controls.Add(b);return b;}
    /// <summary>
    /// The comparison lowercases the extension, so "clip.MP4" is accepted like "clip.mp4".
    /// </summary>
    static bool Supported(string p)=>new[]{".mp4",".mov",".mkv",".avi",".mxf",".mts",".m2ts",".webm",".wmv",".mpeg",".mpg"}.Contains(Path.GetExtension(p).ToLowerInvariant());
    void ChooseFiles(){using(var d=new OpenFileDialog{Multiselect=true,Filter="Video files|*.mp4;*.mov;*.mkv;*.avi;*.mxf;*.mts;*.m2ts;*.webm;*.wmv;*.mpg;*.mpeg|All files|*.*"}) if(d.ShowDialog(this)==DialogResult.OK)AddFiles(d.FileNames);}
    /// <summary>
    /// Directory.GetFiles without a search option lists only the folder's top level; subfolders are
    /// not scanned.
    /// </summary>
    void ChooseFolder(){using(var d=new FolderBrowserDialog()) if(d.ShowDialog(this)==DialogResult.OK) AddFiles(Directory.GetFiles(d.SelectedPath).Where(Supported));}
    /// <summary>
    /// A path is skipped if it is missing or unsupported, or if it already exists ignoring case
    /// after GetFullPath. For example, "c:\v\A.mp4" after "C:\V\a.mp4" adds nothing. The queued
    /// count is shown even when nothing new was added.
    /// </summary>
    void AddFiles(System.Collections.Generic.IEnumerable<string> paths){if(running)return;foreach(var p in paths)if(File.Exists(p)&&Supported(p)){string full=Path.GetFullPath(p);if(!files.Any(f=>string.Equals(f,full,StringComparison.OrdinalIgnoreCase))){files.Add(full);grid.Rows.Add(Path.GetFileName(full),VideoCompressor.Size(new FileInfo(full).Length),"—","Ready");grid.Rows[grid.Rows.Count-1].Tag=full;}}state.Text=files.Count+" videos queued.";}
    /// <summary>
    /// Each selected row's Tag is used to drop the matching path from files, keeping the list and
    /// grid in step.
    /// </summary>
    void RemoveSelected(){if(running)return;foreach(DataGridViewRow r in grid.SelectedRows){files.Remove((string)r.Tag);grid.Rows.Remove(r);}}
    /// <summary>
    /// Posts the action asynchronously and drops it if the form is disposed or has no handle.
    /// InvalidOperationException is swallowed for the case where the handle goes away between the
    /// check and BeginInvoke.
    /// </summary>
    void Ui(Action a){if(!IsDisposed&&IsHandleCreated)try{BeginInvoke(a);}catch(InvalidOperationException){}}

    void Run(bool sample)
    {
        // A failed access check calls SetAccess(false), which revokes access, requests a stop and
        // shows the demo-ended message.
        if(running)return;if(!CanEncode()){SetAccess(false);return;}
        if(files.Count==0){state.Text="Add at least one video first.";return;}
        string ff=enginePath.Text.Trim(),folder=output.Text.Trim();
        if(!File.Exists(ff)){state.Text="Choose ffmpeg.exe in Video engine, or reinstall the complete setup.";return;}
        // CreateDirectory also builds missing parent folders and does nothing if the folder
        // exists. Any failure is shown and the run is abandoned before any UI is locked.
        try{Directory.CreateDirectory(folder);}catch(Exception ex){state.Text="Output folder: "+ex.Message;return;}
        var o=new CompressionOptions{Quality=quality.SelectedIndex,Hevc=codec.SelectedIndex==1,Resolution=resolution.SelectedIndex,Speed=speed.SelectedIndex,Hardware=new[]{CompressionHardware.Auto,CompressionHardware.Cpu,CompressionHardware.Nvidia,CompressionHardware.Intel,CompressionHardware.Amd}[hardware.SelectedIndex]};
        // A preview encodes one file: the first selected row's path, or else the first queued
        // file. A full run takes a snapshot array, so queue edits cannot affect the worker.
        string[] queue=sample?new[]{grid.SelectedRows.Count>0?(string)grid.SelectedRows[0].Tag:files[0]}:files.ToArray();
        // Everything the worker depends on is locked here, on the UI thread, before the thread
        // starts. The finally block at the end of the worker posts the matching unlock, which also
        // runs after the early returns for stop or cancel.
        stopRequested=false;running=true;toolbar.Enabled=false;start.Enabled=preview.Enabled=false;stop.Enabled=true;foreach(var c in new Control[]{quality,codec,resolution,speed,hardware,output,enginePath})c.Enabled=false;
        // Stop and access are checked before each file, so the current encode finishes unless
        // engine.Stop cancels it. OperationCanceledException ends the whole run, while any other
        // exception marks that row Failed and moves on. The saving for a row is
        // 100*(1-After/Before); for example, 200 MB reduced to 50 MB shows "75.0% smaller". Totals
        // accumulate across files for the summary. IsBackground keeps the thread from holding the
        // process open.
        new Thread(()=>{long before=0,after=0;int done=0,failed=0;try{foreach(string file in queue){if(stopRequested||!CanEncode()){Ui(()=>state.Text="Stopped. Completed copies kept; remaining videos skipped.");return;}string dest=VideoCompressor.NewOutput(folder,file,sample);Ui(()=>{state.Text="Reading "+Path.GetFileName(file);progress.Value=0;});try{var r=engine.Run(ff,file,dest,o,sample);before+=r.Before;after+=r.After;done++;lastOutput=r.Output;Ui(()=>{var row=grid.Rows.Cast<DataGridViewRow>().First(x=>(string)x.Tag==file);row.Cells[2].Value=VideoCompressor.Size(r.After);row.Cells[4].Value=r.EncoderUsed+(r.CpuFallback?" (fallback)":"");row.Cells[3].Value=sample?"Preview saved":(r.After<r.Before?(100.0*(1-(double)r.After/r.Before)).ToString("0.0")+"% smaller":"Saved · larger than source");summary.Text=sample?"Used "+r.EncoderUsed+(r.CpuFallback?" (GPU unavailable; CPU fallback)":"")+" · Sample: "+VideoCompressor.Size(r.After)+" · Estimated full size: ~"+VideoCompressor.Size(r.EstimatedFullBytes)+" (approximate; scene content varies)":"Used "+r.EncoderUsed+(r.CpuFallback?" (GPU unavailable; CPU fallback)":"")+" · Total "+VideoCompressor.Size(before)+" → copies "+VideoCompressor.Size(after);});}catch(OperationCanceledException){Ui(()=>state.Text="Stopped. Originals are safe; unfinished copy removed.");return;}catch(Exception ex){failed++;var message=ex.Message;Ui(()=>{grid.Rows.Cast<DataGridViewRow>().First(x=>(string)x.Tag==file).Cells[3].Value="Failed";summary.Text=message;});}}Ui(()=>{state.Text=done+" completed, "+failed+" failed. Originals unchanged.";progress.Value=100;});}
        finally{Ui(()=>{running=false;toolbar.Enabled=true;start.Enabled=preview.Enabled=!accessRevoked;stop.Enabled=false;foreach(var c in new Control[]{quality,codec,resolution,speed,hardware,output,enginePath})c.Enabled=true;});}}){IsBackground=true}.Start();
    }
}
