using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;
using Microsoft.Win32;
namespace EasyEditor {
/// <summary>
/// Main handles the three report and activation modes first and returns before any mutex or event
/// is created, so these modes work while the editor is already open. Every other launch goes
/// through the per-user single-instance check below.
/// </summary>
static class EditorProgram {
 [STAThread]
 static int Main( string[] args ) {
  Application.EnableVisualStyles();
  Application.SetCompatibleTextRenderingDefault( false );
  try {
   // Each command-line mode needs exactly two arguments. With any other count, the arguments fall
   // through to the normal window launch.
   if( args.Length==2 && args[0]=="--customer-name-report" ) {
    Product.AtomicWrite( args[1], Encoding.UTF8.GetBytes( CustomerDetails.Read() ) );
    return 0;
   }
   if( args.Length==2 && args[0]=="--activate" ) {
    // The text of the file named by args[1] is stored together with Machine.Id(). If either call
    // throws, the outer catch writes startup-error.txt and returns 1.
    Licensing.Store( File.ReadAllText( args[1] ), Machine.Id() );
    return 0;
   }
   if( args.Length==2 && args[0]=="--compatibility-report" ) {
    Product.AtomicWrite( args[1], Encoding.UTF8.GetBytes( CompatibilityReport.Create() ) );
    return 0;
   }
   using( Mutex global=new Mutex( false,"Local\\EasyEditor2_Running" ) ) {
   // Putting the user name in the mutex name lets each Windows user on the machine run their own
   // single copy.
   using( Mutex mutex=new Mutex( false,"Local\\EasyEditor2_"+Environment.UserName ) ) {
    bool first;
    // WaitOne(0) tests ownership without blocking. An AbandonedMutexException still hands
    // ownership to this thread, so a copy that exited without releasing the mutex does not block
    // the next launch.
    try { first=mutex.WaitOne( 0 ); }
    catch( AbandonedMutexException ) { first=true; }
    if( !first ) {
     // A second launch with --converter asks the running copy to open the converter and then exits
     // with 0. A second --render-preview cannot render, so it fails like other command-line errors.
     if( args.Length==1 && args[0]=="--converter" ) { ConverterLaunchSignal.Send(); }
     if( args.Length>=2 && args[0]=="--render-preview" ) { throw new InvalidOperationException( "Easy AI Editor 2.0 is already open. Close it, then render the preview." ); }
     return 0;
    }
    // Only the first instance creates this auto-reset event, and it exists only while this block
    // runs. A later ConverterLaunchSignal.Send can set it only during that window.
    using( EventWaitHandle converterRequests=new EventWaitHandle( false,EventResetMode.AutoReset,ConverterLaunchSignal.Name ) ) {
    EventHandler converter=null;
    // The constructor receives false only in render-preview mode.
    using( EditorForm form=new EditorForm( args.Length<2 || args[0]!="--render-preview" ) ) {
     form.ConverterRequests=converterRequests;
     if( args.Length>=2 && args[0]=="--render-preview" ) {
     form.Show();
     // An optional third argument names the page shown before capture.
     if( args.Length==3 ) { form.PreviewPage( args[2] ); }
     // DoEvents lets the freshly shown form handle pending layout and paint messages before
     // DrawToBitmap captures it.
     Application.DoEvents();
     // The capture covers the full form size and is saved as PNG to args[1]. The method then
     // returns 0, and the using blocks dispose the form without ever starting a message loop.
     using( Bitmap bitmap=new Bitmap( form.Width,form.Height ) ) {
      form.DrawToBitmap( bitmap,new Rectangle( Point.Empty,form.Size ) );
      bitmap.Save( args[1],System.Drawing.Imaging.ImageFormat.Png );
     }
     return 0;
     }
     // For --converter on a first launch, the handler opens the integrated converter once the form
     // is first shown.
     if( args.Length==1 && args[0]=="--converter" ) { form.Shown+=converter=delegate { form.OpenIntegratedConverter(); }; }
     Application.Run( form );
    }
    }
    return 0;
   }
   }
  } catch( Exception ex ) {
   // Any launch with arguments reports the error in startup-error.txt beside the executable, so
   // scripted runs get a file instead of a dialog. A plain launch shows the message in a box. Both
   // paths return 1.
   if( args.Length>0 ) {
    File.WriteAllText( Path.Combine( AppDomain.CurrentDomain.BaseDirectory,"startup-error.txt" ),ex.ToString() );
    return 1;
   }
   MessageBox.Show( ex.Message,"Easy AI Editor 2.0" );
   return 1;
  }
 }
}
/// <summary>
/// The child controls and their bounds are captured once, in the constructor. Every Layout call
/// starts from those saved bounds, so resizing repeatedly never compounds earlier changes. Cards
/// built on an AccentPanel use the simpler stacked hero layout.
/// </summary>
public sealed class ResponsiveCard {
 readonly Panel panel; readonly List<Item> items; readonly bool hero;
 public ResponsiveCard( Panel value ) { panel=value; hero=value is AccentPanel; items=value.Controls.Cast<Control>().Select( c=>new Item{ Control=c,Original=c.Bounds } ).ToList(); }
 /// <summary>
 /// Scales a design-time pixel value by Theme.UiScale. For example, 16 at a scale of 1.5 becomes
 /// 24.
 /// </summary>
 static int P( int value ) { return (int)Math.Round( value*Theme.UiScale ); }
 /// <summary>
 /// Measures the word-wrapped text at the given width (at least 1) and adds 5 scaled pixels. The
 /// result is never below 23 scaled pixels.
 /// </summary>
 static int TextHeight( Control c,int width ) { return Math.Max( P( 23 ),TextRenderer.MeasureText( c.Text,c.Font,new Size( Math.Max( 1,width ),int.MaxValue ),TextFormatFlags.TextBoxControl|TextFormatFlags.WordBreak|TextFormatFlags.NoPadding ).Height+P( 5 ) ); }
 class Item { public Control Control; public Rectangle Original; }
 /// <summary>
 /// Order is top*1000+left, so sorting by it reads the controls row by row, left to right.
 /// </summary>
 class Group { public Item Main; public Item Caption; public int Order; }
 static bool Field( Control c ) { return c is TextBoxBase||c is NumericUpDown||c is DarkSelect||c is ListBox; }
 /// <summary>
 /// The tests run in sequence and the first match wins. For example, a CheckBox whose text contains
 /// "no repeat" gets 11, not 12. Controls matching none of the tests get 20+Order, so they keep
 /// reading order after every known control.
 /// </summary>
 static int StudioOrder( Group g ) {
  string t=g.Main.Control.Text,name=g.Main.Control.AccessibleName??""; if( t=="Load EDIUS folder" ) return 0;
  if( t=="Load selected presets" ) return 1; if( t=="Check starting clip" ) return 2; if( name=="Available transition presets" ) return 3; if( t.StartsWith( "Add selected" ) ) return 4;
  if( t.StartsWith( "Add all" ) ) return 5; if( name=="Ordered transition queue" ) return 6; if( t=="↑" ) return 7; if( t=="↓" ) return 8; if( t=="Remove" ) return 9; if( t=="Clear" ) return 10;
  if( t.Contains( "no repeat" )||t.Contains( "NO REPEAT" )||t.Contains( "cuts verified" ) ) return 11; if( g.Main.Control is CheckBox ) return 12; if( g.Main.Control is ProgressBar ) return 13;
  if( t=="Start ordered transitions" ) return 14; if( t=="Stop / F8" ) return 15; if( t=="Save session log" ) return 16; return 20+g.Order;
 }
 public void Layout( int width ) {
  panel.SuspendLayout();
  try {
   // With width 400 at scale 1: pad is 16, usable width w is 368 and the first row starts at y=14.
   // The value w never drops below 200 scaled pixels, even when the panel is narrower.
   panel.Width=width; int pad=P( 16 ),gap=P( 10 ),w=Math.Max( P( 200 ),width-pad*2 ),y=P( 14 );
   if( hero ) {
    foreach( var item in items.OrderBy( x=>x.Original.Top ).ThenBy( x=>x.Original.Left ) ) {
     var c=item.Control; c.SetBounds( pad,y,w,c is TimelineArt ? P( 80 ):TextHeight( c,w ) ); y+=c.Height+gap;
    }
   } else {
    // The first two controls, taken in collection order, are stacked full width with a 6-pixel
    // gap. All remaining controls are grouped below them.
    var first=items.Take( 2 ).ToArray(); foreach( var item in first ) { var c=item.Control; c.SetBounds( pad,y,w,TextHeight( c,w ) ); y+=c.Height+P( 6 ); }
    y+=gap; var rest=items.Skip( 2 ).ToList(); var used=new HashSet<Control>(); var groups=new List<Group>();
    foreach( var item in rest.OrderBy( x=>x.Original.Top ).ThenBy( x=>x.Original.Left ) ) {
     if( used.Contains( item.Control ) ) continue; Item caption=null;
     // A field's caption is an unused Label whose left edge is within 3 pixels of the field's and
     // whose bottom sits 0 to 34 pixels above it. If several match, the lowest one wins.
     if( Field( item.Control ) ) caption=rest.Where( x=>x.Control is Label&&!used.Contains( x.Control )&&Math.Abs( x.Original.Left-item.Original.Left )<4&&item.Original.Top>=x.Original.Bottom&&item.Original.Top-x.Original.Bottom<35 ).OrderByDescending( x=>x.Original.Top ).FirstOrDefault();
     // Because the loop runs top to bottom, a label reaches this point before its field. Skipping
     // it here keeps it free, so the field can claim it as its caption.
     if( item.Control is Label&&rest.Any( x=>Field( x.Control )&&!used.Contains( x.Control )&&Math.Abs( x.Original.Left-item.Original.Left )<4&&x.Original.Top>=item.Original.Bottom&&x.Original.Top-item.Original.Bottom<35 ) ) continue;
     used.Add( item.Control ); if( caption!=null) used.Add( caption.Control ); groups.Add( new Group{ Main=item,Caption=caption,Order=item.Original.Top*1000+item.Original.Left } );
    }
    var studio=first.Length>0&&first[0].Control.Text=="Transition Studio"; if( studio) groups=groups.OrderBy( StudioOrder ).ToList();
    // The next delegate closes the current row: it moves y past the tallest item plus the gap and
    // resets the cursor. On an empty row it does nothing, so extra calls are harmless.
    int cursor=pad,rowHeight=0; Action next=delegate{ if( rowHeight>0 ) { y+=rowHeight+gap; cursor=pad; rowHeight=0; } };
    foreach( var group in groups ) {
     var control=group.Main.Control;
     bool full=control is ListBox||control is TextBoxBase||control is Label||control is ProgressBar||control is CheckBox||control is DataGridView||control is TimelineArt||group.Main.Original.Width>=300;
     int uw=w;
     // Example: a button originally 100 wide whose text measures 60 gets max(80, 100, 60+36) =
     // 100, capped at w.
     if( !full ) { int measuredWidth=TextRenderer.MeasureText( control.Text,control.Font ).Width+P( 36 ); uw=Math.Min( w,Math.Max( P( control is NumericUpDown ? 150:control is DarkSelect ? 220:80 ),Math.Max( P( group.Main.Original.Width ),measuredWidth ) ) ); }
     // A full-width control always starts a fresh row. Any other control wraps when it would pass
     // width-pad.
     if( full||cursor+uw>width-pad ) next();
     int top=y; if( group.Caption!=null ) { int ch=TextHeight( group.Caption.Control,uw ); group.Caption.Control.SetBounds( cursor,top,uw,ch ); top+=ch+P( 4 ); }
     int uh=control is ListBox ? P( 155 ):control is RichTextBox ? P( 150 ):(control is TextBox&&((TextBox)control).Multiline ? P( Math.Max( 85,group.Main.Original.Height ) ):(control is DataGridView ? P( 280 ):(control is Label ? TextHeight( control,uw ):(control is ProgressBar ? P( 9 ):(control is TimelineArt ? P( 100 ):P( control is Button ? 44:(control is CheckBox ? 36:40 )))))));
     if( control is DataGridView ) { var grid=(DataGridView)control; grid.RowTemplate.Height=P( 32 ); grid.ColumnHeadersHeight=P( 40 ); }
     control.SetBounds( cursor,top,uw,uh );
     if( control is Label ) ((Label)control).AutoEllipsis=false;
     // Measuring from y rather than top makes the row height include the caption.
     rowHeight=Math.Max( rowHeight,top-y+uh ); cursor+=uw+gap; if( full ) next();
    }
    // Non-hero cards return here. The finally block still resumes layout.
    next(); panel.Height=y+pad; return;
   }
   panel.Height=y+pad;
  } finally { panel.ResumeLayout(); }
 }
}
public static class EditorWindowPreferences {
 const string Key="Software\\EasyEditor2\\Window";
 /// <summary>
 /// If the registry key is missing, the form keeps its bounds. Any read or conversion error is
 /// swallowed.
 /// </summary>
 public static void Restore( Form form ) {
  try { using( RegistryKey k=Registry.CurrentUser.OpenSubKey( Key ) ) {
   if( k==null) return;
   // Saved geometry is stored in unscaled canvas dimensions. Convert it once to the
   // current display scale so high-DPI/4K users get the same relative window.
   float scale=Theme.UiScale;
   int width=(int)Math.Round( Convert.ToInt32( k.GetValue( "Width",540 ) )*scale ),height=(int)Math.Round( Convert.ToInt32( k.GetValue( "Height",900 ) )*scale );
   var saved=new Rectangle( Convert.ToInt32( k.GetValue( "X",form.Left ) ),Convert.ToInt32( k.GetValue( "Y",form.Top ) ),width,height );
   // The size is clamped between MinimumSize and the working area of the screen holding the saved
   // rectangle. The position is then pulled inside that area. Example: with an area from 0 to 1920
   // and width 600, a saved left of 1800 becomes 1320.
   var area=Screen.FromRectangle( saved ).WorkingArea; width=Math.Min( area.Width,Math.Max( form.MinimumSize.Width,width ) ); height=Math.Min( area.Height,Math.Max( form.MinimumSize.Height,height ) );
   form.Bounds=new Rectangle( Math.Min( area.Right-width,Math.Max( area.Left,saved.Left ) ),Math.Min( area.Bottom-height,Math.Max( area.Top,saved.Top ) ),width,height );
  } } catch {}
 }
 public static void Save( Form form ) {
  // When the window is minimized or maximized, RestoreBounds supplies its normal-state rectangle.
  // Only the size is divided by UiScale, matching Restore, which multiplies only the size.
  try { Rectangle r=form.WindowState==FormWindowState.Normal?form.Bounds:form.RestoreBounds; using( RegistryKey k=Registry.CurrentUser.CreateSubKey( Key ) ) {
   k.SetValue( "Width",(int)Math.Round( r.Width/Theme.UiScale ),RegistryValueKind.DWord );
   k.SetValue( "Height",(int)Math.Round( r.Height/Theme.UiScale ),RegistryValueKind.DWord );
   k.SetValue( "X",r.Left,RegistryValueKind.DWord );
   k.SetValue( "Y",r.Top,RegistryValueKind.DWord );
  } } catch {}
 }
}
static class ConverterLaunchSignal {
 /// <summary>
 /// The user name in the name pairs the event with that user's single-instance mutex.
 /// </summary>
 internal static string Name { get { return "Local\\EasyEditor2_Converter_"+Environment.UserName; } }
 /// <summary>
 /// If no running copy has created the event, the open fails and the exception is swallowed, so
 /// Send then does nothing.
 /// </summary>
 internal static void Send() { try { using( EventWaitHandle signal=EventWaitHandle.OpenExisting( Name ) ) { signal.Set(); } } catch( WaitHandleCannotBeOpenedException ) { } }
}
public enum DemoMode { Ready=0,Active=1,Expired=2,Blocked=3 }
interface IDemoStore { DemoRecord[] Read(); void Write( DemoRecord record ); }
interface IDemoClock { DateTime UtcNow { get; } long UptimeTicks { get; } }
public enum CompressionHardware { Cpu=0,Nvidia=1,Intel=2,Amd=3,Auto=4 }
interface IEditorAccess { EditorAccessStatus Read( string pc ); EditorAccessStatus Start( string pc ); }
interface IOnlineEditorAccess { }
/// <summary>
/// Holds only an RSA modulus and exponent in the RSAKeyValue XML form, with no private parameters.
/// </summary>
public static class KeyIdentity { public const string PublicXml="<RSAKeyValue><Modulus>ydn4z3UkGuvuAycFAhNKAyeim43JAv5K0EJf36NTWpQTSuEwgjlk+7TghHG94cIwPnRhZZsB2Qywmip3X22QFvHQAWMbmimxTjwXcG9d6+KyjNxdx7xfTAbuxQQIBIDUNMmppj0KCB36Jv4GTXV0ZC33m2Jh/cAC5NuCpbfZgIuExPJxM1q2m6M0gamF09iAfxtRNlV7vEYDPE1A83BuiM5Xk7zgEy5lOAgLHJ2uc7D0JnpA0QYp0IM9FcZizQ0d8asWE16HkG3xjlfEGmMq2NJLUlm9PPTT03kQC0erzF42lRMk5qwzpHjjO10yjSih07QdIaN49otaCSLgOcvlhzJ5QPonX+pB71qZYtW9PCSUBZdR8R4wgltLkgF4TtAZNav3NaqzkSFtWGahM3rF2pyZSRW1QXQz1/iU3/gSO+8JFcW0pIKl7VcoPG/bqtWrfKP0jybsT87FaOffZz6KG6R1gSDh6Llxu90q//rRAPUmm+N9byn1lhmNJUsyil5d</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; }
public interface IClipCutHost { ClipSnapshot Read(); void Mark(); void Go( bool end ); string Position(); string Step( int frames ); void Trim( bool head,bool ripple ); void SetRipple( bool value ); void Next(); void Check(); }
public interface ITransitionHost { void Check(); TransitionSelection Read(); void Move( bool right ); void Apply( string name,ClipSnapshot target ); }
}
