/*
 * A desktop widget that shows Codex weekly usage beside live CPU, GPU, RAM, temperature and drive
 * readings. Program.Main handles the command-line switches, keeps one instance per session with a
 * named mutex, and runs a Panel. Panel builds the WPF tree once. Two DispatcherTimers call
 * ReadCodex every minute and ReadPc every three seconds; each read does its blocking work on a
 * pool thread and updates controls after the await, back on the UI thread. Horizon, UsageBar,
 * MeterStrip and HistoryGraph draw themselves in OnRender with brushes from Ink's cache, and
 * GpuMonitor reads GPU load from Windows performance counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace Galrazo {
 /// <summary>
 /// Reads overall GPU load through the Windows PDH API. The query opens on the first Read. The
 /// first successful collection only primes the query, so the second call is the first one that can
 /// return a value. Every PDH call and every handle change happens under gate.
 /// </summary>
 public sealed class GpuMonitor : IDisposable {
  private readonly object gate=new object();
  private IntPtr query, counter;
  /// <summary>
  /// attempted makes the open-and-add step run once only; after a failure the handles stay zero and
  /// every later Read returns null. seeded records that the priming collection has been done.
  /// </summary>
  private bool attempted, seeded;
  [DllImport("pdh.dll",CharSet=CharSet.Unicode)] static extern uint PdhOpenQueryW(string source,UIntPtr data,out IntPtr query);
  [DllImport("pdh.dll",CharSet=CharSet.Unicode)] static extern uint PdhAddEnglishCounterW(IntPtr query,string path,UIntPtr data,out IntPtr counter);
  [DllImport("pdh.dll")] static extern uint PdhCollectQueryData(IntPtr query);
  [DllImport("pdh.dll",CharSet=CharSet.Unicode)] static extern uint PdhGetFormattedCounterArrayW(IntPtr counter,uint format,ref uint bytes,out uint count,IntPtr buffer);
  [DllImport("pdh.dll")] static extern uint PdhCloseQuery(IntPtr query);
  /// <summary>
  /// Mirrors the native item record that the array call writes: a pointer to the instance name, a
  /// status, and the value as a double. Its marshalled size is the stride used to walk the buffer.
  /// </summary>
  struct Item { public IntPtr Name; public uint Status; public double Value; }
  /// <summary>
  /// Groups instance names by their text from "_luid_" on, sums each group, and returns the largest
  /// sum capped at 100. Names without that marker, and NaN, infinite or negative values, are
  /// dropped; null means nothing usable was left. Example: "a_luid_x" 30 and "b_luid_x" 25 share
  /// the key "_luid_x" and make 55, while "c_luid_y" 40 is smaller, so 55 is returned. Keys compare
  /// case-insensitively.
  /// </summary>
  public static double? Aggregate(IEnumerable<KeyValuePair<string,double>> values){var by=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);foreach(var v in values){int i=v.Key.IndexOf("_luid_",StringComparison.OrdinalIgnoreCase);if(i<0||double.IsNaN(v.Value)||double.IsInfinity(v.Value)||v.Value<0)continue;string key=v.Key.Substring(i);double old;by.TryGetValue(key,out old);by[key]=old+v.Value;}return by.Count==0?(double?)null:Math.Min(100,by.Values.Max());}
  /// <summary>
  /// Returns null when the counter cannot be opened, when the call only primed the query, or when
  /// any step fails; exceptions also become null. If adding the counter fails, Dispose closes the
  /// query and zeroes both handles, and since attempted stays true no later call retries.
  /// </summary>
  public double? Read(){lock(gate){try{if(!attempted){attempted=true;if(PdhOpenQueryW(null,UIntPtr.Zero,out query)!=0){return null;}if(PdhAddEnglishCounterW(query,@"\GPU Engine(*)\Utilization Percentage",UIntPtr.Zero,out counter)!=0){Dispose();return null;}}if(query==IntPtr.Zero||counter==IntPtr.Zero||PdhCollectQueryData(query)!=0){return null;}if(!seeded){seeded=true;return null;}
// Two-call pattern: the first call passes no buffer and must return the status that reports a
// required size in bytes. A size of zero or over 32 MiB ends the read. The second call fills the
// unmanaged buffer. count is checked against bytes/size so the loop never reads past the buffer,
// and items with a higher status or no name are skipped.
uint bytes=0,count;if(PdhGetFormattedCounterArrayW(counter,0x200,ref bytes,out count,IntPtr.Zero)!=0x800007D2||bytes==0||bytes>33554432){return null;}var buffer=Marshal.AllocHGlobal((int)bytes);try{if(PdhGetFormattedCounterArrayW(counter,0x200,ref bytes,out count,buffer)!=0){return null;}int size=Marshal.SizeOf(typeof(Item));if(count>bytes/size){return null;}var values=new List<KeyValuePair<string,double>>();for(int i=0;i<count;i++){var item=(Item)Marshal.PtrToStructure(IntPtr.Add(buffer,i*size),typeof(Item));if(item.Status>1||item.Name==IntPtr.Zero)continue;string name=Marshal.PtrToStringUni(item.Name);if(name!=null)values.Add(new KeyValuePair<string,double>(name,item.Value));}
// The finally frees the buffer on every path after allocation, including the early null returns
// inside the try.
return Aggregate(values);}finally{Marshal.FreeHGlobal(buffer);}}catch{return null;}}}
  /// <summary>
  /// Read treats zero handles as unavailable, so after Dispose the monitor keeps returning null.
  /// </summary>
  public void Dispose(){lock(gate){if(query != IntPtr.Zero)PdhCloseQuery(query); query=counter=IntPtr.Zero;}}
 }
 /// <summary>
 /// A brush cache keyed by the theme-mapped color string; each brush is frozen before it is stored
 /// and shared.
 /// </summary>
 public static class Ink {
  static readonly Dictionary<string,SolidColorBrush> cache=new Dictionary<string,SolidColorBrush>();
  /// <summary>
  /// The color goes through Theme.Map before lookup, and each distinct mapped string is parsed only
  /// once. A string that ColorConverter cannot parse throws here.
  /// </summary>
  public static SolidColorBrush Brush(string color){color=Theme.Map(color);SolidColorBrush brush;if(cache.TryGetValue(color,out brush))return brush;brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));brush.Freeze();cache[color]=brush;return brush;}
  /// <summary>
  /// These getters call Brush on every access instead of keeping a brush, so a different result
  /// from Theme.Map shows up the next time they are read.
  /// </summary>
  public static Brush Blue => Brush("#1687FF");
  public static Brush Ice => Brush("#7CC9FF");
  public static Brush White => Brush("#EDF6FF");
  public static Brush Muted => Brush("#7994AD");
  public static Brush Line => Brush("#203C55");
  public static Brush Red => Brush("#FF5B73");
  /// <summary>
  /// Draws at (x,y) as the top-left corner in Bahnschrift; bold means SemiBold, and pixelsPerDip is
  /// fixed at 1.
  /// </summary>
  public static void Text(DrawingContext d,string text,double x,double y,double size,Brush brush,bool bold=false) {
   var f=new FormattedText(text,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Bahnschrift"),FontStyles.Normal,bold?FontWeights.SemiBold:FontWeights.Normal,FontStretches.Normal),size,brush,1);
   d.DrawText(f,new Point(x,y));
  }
 }
 /// <summary>
 /// Decorative backdrop: a glow, fixed stars and a perspective grid whose horizontal lines drift
 /// downward while motion is on. It takes no hit tests, so clicks pass through to the window, which
 /// handles dragging.
 /// </summary>
 public sealed class Horizon : FrameworkElement {
  readonly DispatcherTimer timer;
  double phase;
  bool motion;
  public bool Motion { get { return motion; } set { motion=value; UpdateTimer(); } }
  /// <summary>
  /// Calling Start on a running timer or Stop on a stopped one changes nothing, so every trigger
  /// just re-evaluates the whole condition.
  /// </summary>
  void UpdateTimer(){ var w=Window.GetWindow(this); if(motion && IsLoaded && IsVisible && w!=null && w.WindowState!=WindowState.Minimized) timer.Start(); else timer.Stop(); }
  /// <summary>
  /// Each 200 ms tick adds 0.02 to phase and wraps at 1, so one grid cycle takes 50 ticks, which is
  /// ten seconds.
  /// </summary>
  public Horizon() { IsHitTestVisible=false; timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(200)}; timer.Tick += (s,e)=>{phase=(phase+0.02)%1;InvalidateVisual();}; Loaded += (s,e)=>{UpdateTimer();var w=Window.GetWindow(this);if(w!=null) w.StateChanged+=(o,a)=>UpdateTimer();}; IsVisibleChanged+=(s,e)=>UpdateTimer(); Unloaded+=(s,e)=>timer.Stop(); }
  protected override void OnRender(DrawingContext d) {
   double w=ActualWidth,h=ActualHeight; if(w<=0||h<=0)return;
   d.PushClip(new RectangleGeometry(new Rect(0,0,w,h)));
   var glow=new RadialGradientBrush(); glow.GradientStops.Add(new GradientStop(Color.FromArgb(50,22,135,255),0)); glow.GradientStops.Add(new GradientStop(Color.FromArgb(0,22,135,255),1));
   d.DrawEllipse(glow,null,new Point(w*.56,h*.66),w*.65,h*.52);
   // The fixed seed gives the same star positions on every render, so stars move only when the
   // size changes.
   var r=new Random(357);
   // Every eleventh star (i = 0, 11, 22, 33) is larger and uses the brighter brush.
   for(int i=0;i<38;i++){double x=r.NextDouble()*w,y=8+r.NextDouble()*h*.57,s=i%11==0?.95:.45;d.DrawEllipse(Ink.Brush(i%11==0?"#738FCAFF":"#3E70A6CC"),null,new Point(x,y),s,s);}
   Point[] asterisms={new Point(w*.48,h*.24),new Point(w*.69,h*.55),new Point(w*.87,h*.17)};foreach(var m in asterisms){var p=new Pen(Ink.Brush("#387DB8E8"),.65);d.DrawLine(p,new Point(m.X-2,m.Y),new Point(m.X+2,m.Y));d.DrawLine(p,new Point(m.X,m.Y-2),new Point(m.X,m.Y+2));}
   // y1 puts the horizon at 57% of the height. The mask fades the grid from transparent at its top
   // toward bright near its bottom.
   double y1=h*.57; var p0=new Pen(Ink.Brush("#5A286CA6"),.8); var grad=new LinearGradientBrush(); grad.StartPoint=new Point(0,0); grad.EndPoint=new Point(0,1); grad.GradientStops.Add(new GradientStop(Colors.Transparent,0)); grad.GradientStops.Add(new GradientStop(Colors.Transparent,.49)); grad.GradientStops.Add(new GradientStop(Color.FromArgb(215,255,255,255),.94)); grad.GradientStops.Add(new GradientStop(Color.FromArgb(50,255,255,255),1));
   d.PushOpacityMask(grad);
   // 21 lines fan out from the horizon. Their bottom ends are 70 apart, and each top end sits at
   // 4.5% of that offset from the center. Example: w=400, j=10 gives a bottom x of 900 and a top x
   // of 231.5.
   for(int j=-10;j<=10;j++){double bx=w/2+j*70; d.DrawLine(p0,new Point(w/2+(bx-w/2)*.045,y1),new Point(bx,h+10));}
   // 13 lines are spaced by t to the power 2.4, so they crowd near the horizon. Adding phase moves
   // all of them down, and when phase wraps each line takes the place of the next, which keeps the
   // motion continuous. Example: j=12 with phase 0.5 gives t≈0.96, about 91% of the way from the
   // horizon to the bottom.
   for(int j=0;j<13;j++){double t=(j+phase)/13,yy=y1+Math.Pow(t,2.4)*(h-y1); d.DrawLine(p0,new Point(0,yy),new Point(w,yy));}
   d.Pop();
   d.DrawLine(new Pen(Ink.Brush("#251687FF"),1),new Point(0,y1),new Point(w,y1));
   // Eight small squares sit at steps of 13.7% across the width, with heights set by a sine of the
   // index around 54% of the height.
   for(int i=0;i<8;i++){double x=(i*.137+.07)*w,y=h*.54+Math.Sin(i*3.17)*h*.13;d.DrawRectangle(Ink.Brush(i%2==0?"#5067B8FF":"#253A9AFF"),null,new Rect(x,y,1.5,1.5));}
   d.Pop();
  }
 }
 /// <summary>
 /// A 22-high track of 50 cells, each worth 2 percent of Value. Warning and Available are plain
 /// fields, not dependency properties, so callers must call InvalidateVisual after changing them.
 /// </summary>
 public sealed class UsageBar : FrameworkElement {
  public static readonly DependencyProperty ValueProperty=DependencyProperty.Register("Value",typeof(double),typeof(UsageBar),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
  public double Value { get {return (double)GetValue(ValueProperty);} set{SetValue(ValueProperty,value);} }
  public bool Warning; public bool Available;
  protected override void OnRender(DrawingContext d) {
   double w=ActualWidth; if(w<1)return;
   d.DrawRoundedRectangle(Ink.Brush("#040D17"),new Pen(Ink.Brush("#284B69"),1),new Rect(0,0,w,22),4,4);
   // The track has a 7-unit inset on each side, and each cell leaves a 2-unit gap, so a cell is
   // seg−2 wide.
   double seg=(w-14)/50; var br=Warning?Ink.Red:Ink.Blue;
   // Cell i fills by (Value − 2i)/2, clamped to 0..1. With Value 37, cells 0–17 are full, cell 18
   // is half full and the rest are empty. A partly filled cell is also drawn fainter, with opacity
   // from 0.72 up to 1.
   for(int i=0;i<50;i++){double x=7+i*seg,amt=Math.Min(1,Math.Max(0,(Value-i*2)/2));d.DrawRoundedRectangle(Ink.Brush("#142B40"),null,new Rect(x,5,seg-2,12),1,1);if(Available&&amt>0){d.PushOpacity(.72+.28*amt);d.DrawRoundedRectangle(br,null,new Rect(x,5,(seg-2)*amt,12),1,1);d.DrawRectangle(Ink.Brush(Warning?"#FFFFC0C9":"#FF8DD5FF"),null,new Rect(x,5,(seg-2)*amt,1));d.Pop();}}
  }
 }
 /// <summary>
 /// 20 cells of 5 percent each across the full width; the fill turns red above 90. Like UsageBar,
 /// Available is a field and needs an explicit redraw.
 /// </summary>
 public sealed class MeterStrip : FrameworkElement {
  public static readonly DependencyProperty ValueProperty=DependencyProperty.Register("Value",typeof(double),typeof(MeterStrip),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
  public double Value { get {return (double)GetValue(ValueProperty);} set{SetValue(ValueProperty,value);} }
  public bool Available;
  protected override void OnRender(DrawingContext d) {
   double w=ActualWidth,h=ActualHeight;if(w<1||h<1)return;double gap=w/20;
   // Cell i fills by Value/5 − i, clamped to 0..1. For Value 47, cells 0–8 are full and cell 9 is
   // 40% filled. Each cell is at least 1 wide, even on a narrow strip.
   for(int i=0;i<20;i++){var r=new Rect(i*gap,0,Math.Max(1,gap-1.5),h);d.DrawRoundedRectangle(Ink.Brush("#1C364D"),null,r,1,1);double amt=Math.Min(1,Math.Max(0,Value/5-i));if(Available&&amt>0)d.DrawRoundedRectangle(Value>90?Ink.Red:Ink.Blue,null,new Rect(r.X,0,r.Width*amt,h),1,1);}
  }
 }
 /// <summary>
 /// Plots usage over the week that ends at Reset, a Unix time in seconds. Points and Reset are
 /// fields: the owner sets them and then calls InvalidateVisual.
 /// </summary>
 public sealed class HistoryGraph : FrameworkElement {
  public List<HistoryPoint> Points=new List<HistoryPoint>();
  public long Reset;
  public bool Demo;
  protected override void OnRender(DrawingContext d) {
   double w=ActualWidth,h=ActualHeight;if(w<1||h<1)return;
   d.PushClip(new RectangleGeometry(new Rect(0,0,w,h),2,2));d.DrawRoundedRectangle(Brushes.Transparent,null,new Rect(0,0,w,h),2,2);
   for(int i=0;i<=7;i++)d.DrawLine(new Pen(Ink.Brush("#182E44"),.7),new Point(i*w/7,0),new Point(i*w/7,h));
   for(int i=0;i<=2;i++)d.DrawLine(new Pen(Ink.Brush("#182E44"),.7),new Point(0,i*h/2),new Point(w,i*h/2));
   // 604800 seconds is seven days, so the x axis runs from one week before the reset up to the
   // reset.
   long start=Reset-604800;
   // Null points, rows outside that week and non-finite usage are dropped. The rest are sorted by
   // time so that segment breaks compare true neighbours.
   var rows=Points.Where(p=>p!=null&&p.At>=start&&p.At<=Reset&&!double.IsNaN(p.Used)&&!double.IsInfinity(p.Used)).OrderBy(p=>p.At).ToArray();
   // This early return pops the clip itself, because the final Pop below is skipped.
   if(rows.Length==0){Ink.Text(d,"History starts with live data",8,h/2-5,9,Ink.Muted);d.Pop();return;}
   // Maps time to x and usage, clamped to 0..100, to y with a 3-unit inset on each side; 100
   // percent is at the top. Example: with w=400 and h=84, a point halfway through the week at 50%
   // lands at (200, 42).
   Func<HistoryPoint,Point> map=p=>new Point(3+((p.At-start)/604800.0)*Math.Max(0,w-6),3+(1-Math.Max(0,Math.Min(100,p.Used))/100)*Math.Max(0,h-6));
   // A gap of more than 30 minutes or a drop in usage starts a new segment.
   var segments=new List<List<Point>>(); List<Point> current=null; HistoryPoint prev=null;
   // The 0.001 margin keeps float noise from counting as a drop. Example: 40 then 42 twenty
   // minutes later stay in one segment, but 10 after 42 begins a new one.
   foreach(var p in rows){ if(prev==null||p.At-prev.At>1800||p.Used+.001<prev.Used){current=new List<Point>();segments.Add(current);} current.Add(map(p));prev=p; }
   var area=new LinearGradientBrush(Color.FromArgb(90,22,135,255),Colors.Transparent,new Point(0,0),new Point(0,1));
   foreach(var seg in segments) {
    // A lone point cannot form a line, so it is drawn as a dot.
    if(seg.Count==1){d.DrawEllipse(Ink.Blue,null,seg[0],1.5,1.5);continue;}
    var line=new StreamGeometry(); using(var c=line.Open()){c.BeginFigure(seg[0],false,false);c.PolyLineTo(seg.Skip(1).ToArray(),true,false);}line.Freeze();
    // The fill runs down to the bottom edge at the segment's first and last x, closing the area
    // under the line.
    var fill=new StreamGeometry(); using(var c=fill.Open()){c.BeginFigure(new Point(seg[0].X,h),true,true);c.LineTo(seg[0],true,false);c.PolyLineTo(seg.Skip(1).ToArray(),true,false);c.LineTo(new Point(seg[seg.Count-1].X,h),true,false);}fill.Freeze();
    d.DrawGeometry(area,null,fill);d.DrawGeometry(null,new Pen(Ink.Blue,2),line);
   }
   // The newest row gets a halo and a dot; rows cannot be empty here because of the early return.
   var last=map(rows[rows.Length-1]);d.DrawEllipse(Ink.Brush("#451687FF"),null,last,6,6);d.DrawEllipse(Ink.Ice,null,last,2.5,2.5);d.Pop();
  }
 }
 /// <summary>
 /// The main window: creates and joins every part of the widget. All sizes are in a 400-wide
 /// design, scaled to the width that HardwareLayout allows; mini mode keeps only the usage row.
 /// </summary>
 public sealed class Panel {
  /// <summary>
  /// Heights of the fixed parts, in design units; the temperature row and drive area take their
  /// sizes from HardwareLayout.
  /// </summary>
  const double HeaderHeight=30,UsageHeight=64,DetailsHeight=302;
  readonly Window window;readonly string root,capturing;readonly bool smoke;readonly LocalStore store;readonly UpdateService updates;readonly PcMonitor monitor=new PcMonitor();readonly DesktopFeatures features;
  readonly Grid design=new Grid{Width=400};readonly StackPanel main=new StackPanel(),settings=new StackPanel{Margin=new Thickness(12,4,12,0)},share=new StackPanel{Margin=new Thickness(12,4,12,0)},others=new StackPanel(),drives=new StackPanel();
  readonly Horizon horizon=new Horizon();readonly UsageBar bar=new UsageBar{Height=22};readonly HistoryGraph graph=new HistoryGraph{Height=84};readonly MeterStrip cpu=new MeterStrip{Height=12},gpu=new MeterStrip{Height=12},ram=new MeterStrip{Height=12};
  /// <summary>
  /// closing cancels any update check or download still running when the window closes.
  /// </summary>
  readonly DispatcherTimer codexTimer=new DispatcherTimer{Interval=TimeSpan.FromMinutes(1)},pcTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(3)};readonly CancellationTokenSource closing=new CancellationTokenSource();
  readonly TextBlock percent,reset,credits,tokens,status,cpuText,gpuText,ramText,temperature,settingsNote,shareNote;readonly FrameworkElement header,usageRow,details,temperatureRow,drivesPart;readonly ScrollViewer driveScroll;readonly Button download,install;
  /// <summary>
  /// codexBusy and pcBusy drop a tick that arrives while a read is still running. codexRead and
  /// pcRead gate Finish. refresh gathers one delegate per toggle to resync its check mark. hot
  /// records whether any temperature is known.
  /// </summary>
  CodexRpc codex;PcSnapshot pc;UpdateRelease release;UIElement view;Action refresh=delegate{};bool hot,codexBusy,pcBusy,codexRead,pcRead,closed;int pcTicks;
  Preferences Settings=>store.Settings;
  public Window Window=>window;
  /// <summary>
  /// Builds the whole tree once: settings and share sit inside main beside the home parts, and
  /// Relayout decides which of them are visible.
  /// </summary>
  public Panel(string root,bool capture,bool smoke,string[] args){
   // Settings and share captures start on those views; every other run starts on the main view.
   this.root=root;this.smoke=smoke;capturing=capture?args.First(a=>a.StartsWith("--capture")):null;view=capturing=="--capture-settings"?settings:capturing=="--capture-share"?share:(UIElement)main;
   // Preferences and readings are kept in a data folder under root, and UpdateService works in the
   // store's folder.
   store=new LocalStore(Path.Combine(root,"data"));updates=new UpdateService(store.Folder);updates.Prune();
   window=new Window{Title=Product.Title,WindowStyle=WindowStyle.None,WindowStartupLocation=WindowStartupLocation.Manual,Topmost=Settings.AlwaysOnTop,Width=Settings.Width,Height=Settings.Height,FontFamily=new FontFamily("Bahnschrift"),Content=design};
   // Paint binds the background to a window resource keyed by the color, instead of setting a
   // brush directly.
   DesktopFeatures.StyleFrame(window);Paint(window,Control.BackgroundProperty,"080F1A");horizon.Motion=Settings.Motion;
   // The Settings and Share buttons switch back and forth: a second press returns to the main
   // view.
   var title=Text("Team 357 · Codex Usage",13);title.VerticalAlignment=VerticalAlignment.Center;var buttons=Row(Command("Settings",null,()=>Show(view==settings?main:settings)),Command("Share",null,()=>Show(view==share?main:share)),Command("–",null,()=>DesktopFeatures.Minimize(window)),Command("×",null,window.Close));buttons.HorizontalAlignment=HorizontalAlignment.Right;
   header=new Grid{Height=HeaderHeight,Margin=new Thickness(12,4,12,0),Children={title,buttons}};
   percent=Text("Reading…",15);percent.HorizontalAlignment=HorizontalAlignment.Right;reset=Text("",10,"7994AD");
   usageRow=new StackPanel{Height=UsageHeight,Margin=new Thickness(12,6,12,0),Children={new Grid{Children={Text("Codex weekly allowance",13),percent}},new Border{Height=22,Margin=new Thickness(0,4,0,4),Child=bar},reset}};
   credits=Text("",11,"7994AD");tokens=Text("",11,"7994AD");status=Text("",11,"7994AD");status.TextWrapping=TextWrapping.Wrap;status.MaxHeight=30;cpuText=Text("CPU —",11);gpuText=Text("GPU —",11);ramText=Text("RAM —",11);
   details=new StackPanel{Height=DetailsHeight,Margin=new Thickness(12,0,12,0),Children={new StackPanel{Height=100,Children={others,credits,tokens,status}},Text("This week",10,"7994AD"),new Border{Height=84,Margin=new Thickness(0,2,0,10),Child=graph},Meter(cpuText,cpu),Meter(gpuText,gpu),Meter(ramText,ram)}};
   temperature=Text("",12);temperature.VerticalAlignment=VerticalAlignment.Center;temperatureRow=new Border{Height=HardwareLayout.TemperatureHeight,Padding=new Thickness(12,0,12,0),Child=temperature};
   driveScroll=new ScrollViewer{Content=drives};drivesPart=new StackPanel{Margin=new Thickness(12,0,12,0),Children={new Border{Height=HardwareLayout.DriveHeadingHeight,Child=Text("Drives",11,"7994AD")},driveScroll}};
   settingsNote=Text("",11,"F9BC78");settingsNote.TextWrapping=TextWrapping.Wrap;shareNote=Text("",11,"F9BC78");shareNote.TextWrapping=TextWrapping.Wrap;
   // Download and Install stay disabled until a newer release is found and downloaded. Install
   // starts the installer and closes the widget.
   download=Command("Download",settingsNote,DownloadUpdate);download.IsEnabled=false;install=Command("Install",settingsNote,()=>{Start(updates.Installer(release));window.Close();});install.IsEnabled=false;
   // Each toggle goes through Change, which saves the preferences and lays the window out again,
   // so Mini mode applies at once.
   foreach(var part in new UIElement[]{Text("Settings",15),Toggle("Mini mode",()=>Settings.Mini,v=>Settings.Mini=v),Toggle("Temperatures in °F",()=>Settings.Fahrenheit,v=>{Settings.Fahrenheit=v;ShowTemperature();}),Toggle("Always on top",()=>Settings.AlwaysOnTop,SetTop),Toggle("Day theme",()=>Settings.LightTheme,SetTheme),Toggle("Background motion",()=>Settings.Motion,v=>{Settings.Motion=v;horizon.Motion=v;}),
    Text("Installation: "+Installation.Detect(root),11,"7994AD"),Row(Command("Create desktop shortcut",settingsNote,()=>{Installation.Shortcut(Installation.DesktopLink,root);settingsNote.Text="The desktop shortcut is ready.";}),Command("Show shortcut",settingsNote,()=>Start(Installation.ShowShortcut(Installation.DesktopLink))),Command("Uninstall",settingsNote,()=>{Start(Installation.Uninstaller(root));window.Close();})),
    Text("Version "+Product.Version,11,"7994AD"),Row(Command("Check for updates",settingsNote,CheckUpdate),download,install),settingsNote,Command("Back",null,()=>Show(main))})settings.Children.Add(part);
   // Each share button opens the link for its name through the shell; a failure shows in
   // shareNote.
   var message=Text(Sharing.Message,12);message.TextWrapping=TextWrapping.Wrap;var links=Row();foreach(string name in new[]{"Email","WhatsApp","LinkedIn","X","Page"})links.Children.Add(Command(name,shareNote,()=>Start(new System.Diagnostics.ProcessStartInfo(Sharing.Link(name)){UseShellExecute=true})));
   foreach(var part in new UIElement[]{Text("Share the utility",15),message,links,shareNote,Command("Back",null,()=>Show(main))})share.Children.Add(part);
   // This order is the top-to-bottom order in the window.
   foreach(var part in new UIElement[]{header,usageRow,details,temperatureRow,drivesPart,settings,share})main.Children.Add(part);
   // Horizon is added first so it draws behind main; both sit inside the scaled design grid.
   design.Children.Add(horizon);design.Children.Add(main);
   // --capture-day forces the day theme without changing the saved setting.
   Theme.Apply(window,Settings.LightTheme||capturing=="--capture-day");
   // With no saved position (−1 in either coordinate), the window goes 16 units in from the
   // bottom-right corner of the work area.
   var area=DesktopFeatures.WorkArea(window);bool saved=Settings.Left!=-1&&Settings.Top!=-1;window.Left=saved?Settings.Left:area.Right-window.Width-16;window.Top=saved?Settings.Top:area.Bottom-window.Height-16;Relayout();
   // Desktop features are left out for captures and smoke runs. Their three callbacks open
   // settings and flip theme or always-on-top through Change, so they save just as the checkboxes
   // do.
   if(!capture&&!smoke)features=new DesktopFeatures(window,root,()=>Show(settings),()=>Change(SetTheme,!Settings.LightTheme),()=>Change(SetTop,!Settings.AlwaysOnTop));
   // DragMove returns when the button is released, so Keep then pulls the window back inside the
   // work area and saves where it landed.
   window.MouseLeftButtonDown+=delegate{window.DragMove();Keep();};
   pcTimer.Tick+=delegate{ReadPc();};codexTimer.Tick+=delegate{ReadCodex();};
   // Readings start only after Loaded, and the first of each runs at once instead of waiting for
   // its timer.
   window.Loaded+=delegate{Relayout();ReadPc();ReadCodex();pcTimer.Start();codexTimer.Start();};
   // Every capture but the live one shows the panel as it first opens, once it is drawn.
   window.ContentRendered+=delegate{if(capturing!=null&&capturing!="--capture-live")window.Dispatcher.BeginInvoke(new Action(Capture),DispatcherPriority.ApplicationIdle);};
   // closed stops late results from touching the controls.
   window.Closed+=delegate{closed=true;pcTimer.Stop();codexTimer.Stop();closing.Cancel();if(features!=null)features.Dispose();monitor.Dispose();if(codex!=null)codex.Dispose();};
  }
  /// <summary>
  /// Registers one brush per hex under Color_&lt;hex&gt; and binds the property by resource
  /// reference, so replacing that resource updates every element that uses it.
  /// </summary>
  void Paint(FrameworkElement element,DependencyProperty property,string hex){string key="Color_"+hex;if(!window.Resources.Contains(key))window.Resources[key]=Ink.Brush("#"+hex);element.SetResourceReference(property,key);}
  /// <summary>
  /// Text is trimmed with an ellipsis unless a caller turns wrapping on.
  /// </summary>
  TextBlock Text(string text,double size,string color="EDF6FF"){var block=new TextBlock{Text=text,FontSize=size,TextTrimming=TextTrimming.CharacterEllipsis};Paint(block,TextBlock.ForegroundProperty,color);return block;}
  static WrapPanel Row(params UIElement[] items){var row=new WrapPanel();foreach(var item in items)row.Children.Add(item);return row;}
  /// <summary>
  /// A button whose failure shows its message in note; without a note it goes to the program's
  /// handler.
  /// </summary>
  Button Command(string text,TextBlock note,Action click){var button=new Button{Content=text,FontSize=11,Padding=new Thickness(7,2,7,2),Margin=new Thickness(4,3,0,3)};Paint(button,Control.ForegroundProperty,"EDF6FF");Paint(button,Control.BackgroundProperty,"102B42");Paint(button,Control.BorderBrushProperty,"1B3D5B");button.Click+=delegate{if(note==null){click();return;}note.Text="";try{click();}catch(Exception error){note.Text=error.Message;}};return button;}
  /// <summary>
  /// The box re-reads get on every refresh, so changes made elsewhere, such as from the desktop
  /// features, show up in it.
  /// </summary>
  CheckBox Toggle(string text,Func<bool> get,Action<bool> set){var box=new CheckBox{Content=text,FontSize=12,IsChecked=get(),Margin=new Thickness(0,3,0,3)};Paint(box,Control.ForegroundProperty,"EDF6FF");box.Click+=delegate{Change(set,box.IsChecked==true);};refresh+=()=>box.IsChecked=get();return box;}
  Grid Meter(TextBlock text,MeterStrip strip){text.VerticalAlignment=VerticalAlignment.Center;strip.Margin=new Thickness(130,0,0,0);return new Grid{Height=28,Children={text,strip}};}
  /// <summary>
  /// Only the returned Process handle is disposed; the started program keeps running.
  /// </summary>
  static void Start(System.Diagnostics.ProcessStartInfo info){using(System.Diagnostics.Process.Start(info)){}}
  static Visibility Shown(bool visible){return visible?Visibility.Visible:Visibility.Collapsed;}
  /// <summary>
  /// The value is set, saved, every toggle is resynced, and then the layout is recalculated, so
  /// size changes such as mini mode take effect.
  /// </summary>
  void Change(Action<bool> set,bool value){set(value);store.Save();refresh();Relayout();}
  void SetTop(bool top){Settings.AlwaysOnTop=top;window.Topmost=top;}
  /// <summary>
  /// Custom-drawn elements keep what they last drew, so each is told to render again with the new
  /// colors.
  /// </summary>
  void SetTheme(bool light){Settings.LightTheme=light;Theme.Apply(window,light);foreach(var drawn in new UIElement[]{horizon,bar,graph,cpu,gpu,ram})drawn.InvalidateVisual();}
  void Show(UIElement next){view=next;Relayout();}
  void Relayout(){
   // HardwareLayout sizes the window from the saved width, the work area, the number of drive
   // rows, and whether temperatures are shown.
   var area=DesktopFeatures.WorkArea(window);var layout=HardwareLayout.Calculate(Settings.Width,area.Width,area.Height,drives.Children.Count,hot);bool home=view==main,mini=home&&Settings.Mini;
   // Mini mode applies only on the main view: it hides the header and details and keeps the usage
   // row. Settings and share always show in full.
   header.Visibility=Shown(!mini);usageRow.Visibility=Shown(home);details.Visibility=Shown(home&&!mini);temperatureRow.Visibility=Shown(home&&!mini&&hot);drivesPart.Visibility=Shown(home&&!mini&&drives.Children.Count>0);settings.Visibility=Shown(view==settings);share.Visibility=Shown(view==share);
   driveScroll.Height=Math.Max(0,layout.DriveHeight-HardwareLayout.DriveHeadingHeight);driveScroll.VerticalScrollBarVisibility=layout.ScrollDrives?ScrollBarVisibility.Auto:ScrollBarVisibility.Hidden;
   // The design is 400 wide and is scaled by layout.Width/400. Example: a width of 300 gives scale
   // 0.75, so a 498-unit design height becomes a window 373.5 high. In mini mode the design is
   // UsageHeight+6, which is 70 units.
   double scale=layout.Width/400;design.Height=mini?UsageHeight+6:layout.DesignHeight;design.LayoutTransform=new ScaleTransform(scale,scale);window.Width=layout.Width;window.Height=design.Height*scale;
   // Sizes in mini mode are never saved, so leaving mini mode restores the full size.
   if(!mini&&(Settings.Width!=layout.Width||Settings.Height!=layout.Height)){Settings.Width=layout.Width;Settings.Height=layout.Height;store.Save();}
   // Only a shown window knows its screen; until then the saved position stands as it is.
   if(window.IsLoaded)Keep();
  }
  /// <summary>
  /// Keeps the window inside the work area of its screen and saves its position when it moved.
  /// </summary>
  void Keep(){var area=DesktopFeatures.WorkArea(window);window.Left=Math.Max(area.Left,Math.Min(window.Left,area.Right-window.Width));window.Top=Math.Max(area.Top,Math.Min(window.Top,area.Bottom-window.Height));if(Settings.Left!=window.Left||Settings.Top!=window.Top){Settings.Left=window.Left;Settings.Top=window.Top;store.Save();}}
  /// <summary>
  /// Tries each candidate path in turn, and the first one that starts a client is used; a failing
  /// candidate is ignored. Only when none works does the caller see the message.
  /// </summary>
  static CodexRpc Connect(){foreach(string path in CodexLocator.Candidates())try{return new CodexRpc(path);}catch{}throw new FileNotFoundException("Codex was not found on this PC. Install Codex and sign in, and the widget will connect.");}
  /// <summary>
  /// Runs on the UI thread: the Codex calls happen on a pool thread, and the controls are updated
  /// after the await.
  /// </summary>
  async void ReadCodex(){
   if(codexBusy||closed)return;codexBusy=true;UsageSnapshot usage=null;TokenActivity activity=null;string error=null;
   // Codex's own answers keep the client; anything else (no answer, a stopped process) starts a
   // new one on the next reading.
   await Task.Run(()=>{try{if(codex==null)codex=Connect();usage=codex.Usage();activity=codex.Tokens();}catch(Exception e){error=e.Message;if(codex!=null&&!(e is CodexRpcError||e is CodexSignInRequired||e is MissingWeeklyQuota)){codex.Dispose();codex=null;}}});
   // If the window closed during the read, nothing is drawn and the client is disposed here.
   codexBusy=false;if(closed){if(codex!=null)codex.Dispose();return;}
   // Warning turns the bar red at 90 percent used or more; with no usage the bar is drawn empty.
   bar.Available=usage!=null;bar.Warning=usage!=null&&usage.Weekly.Used>=90;bar.Value=usage==null?0:usage.Weekly.Used;bar.InvalidateVisual();
   percent.Text=usage==null?"Unavailable":usage.Weekly.Used.ToString("0.#")+"% used";reset.Text=usage==null?"":"Resets "+Time(usage.Weekly.Reset);
   // The list of other quotas is rebuilt from scratch on each read, one line per quota.
   others.Children.Clear();if(usage!=null)foreach(var quota in usage.Others)others.Children.Add(Text(quota.Label+" · "+Span(quota.Minutes)+" window · "+quota.Used.ToString("0.#")+"% used",11));
   // The credits line appears only when Resets is known, and the expiry is added when it is
   // present.
   credits.Text=usage==null||usage.Resets==null?"":"Reset credits: "+usage.Resets+(usage.ResetExpiry==null?"":" · first expires "+Time(usage.ResetExpiry.Value));
   tokens.Text=activity==null?"Token activity unavailable":"Tokens · lifetime "+Count(activity.Lifetime)+" · peak day "+Count(activity.PeakDaily)+(activity.LatestDay==null?"":" · "+activity.LatestDay.Value.ToString("d MMM")+": "+Count(activity.LatestTokens));
   // On failure the error text replaces the update time and is shown in red.
   status.Text=error??"Updated "+DateTime.Now.ToString("HH:mm");Paint(status,TextBlock.ForegroundProperty,error==null?"7994AD":"FF5B73");
   // Each successful reading is stored, the graph is redrawn from what store.Current returns for
   // it, and the weekly percent is passed on to the desktop features.
   if(usage!=null){store.Add(usage);graph.Points=store.Current(usage);graph.Reset=usage.Weekly.Reset;graph.InvalidateVisual();if(features!=null)features.Update(usage.Weekly.Used);}
   codexRead=true;Finish();
  }
  async void ReadPc(){
   // Drives are read on every tenth call, counting from the first (ticks 0, 10, 20…), so at three
   // seconds a tick they refresh about every 30 seconds. CPU, GPU and RAM refresh on every call.
   if(pcBusy||closed)return;pcBusy=true;bool withDrives=pcTicks++%10==0;var snapshot=await Task.Run(()=>monitor.Read(withDrives));pcBusy=false;if(closed)return;
   // The RAM percent is 100 × used / total; it is null when used is unknown or total is zero.
   // Example: 6 of 16 GiB gives 37.5.
   Level(cpu,cpuText,"CPU",snapshot.Cpu);Level(gpu,gpuText,"GPU",snapshot.Gpu);Level(ram,ramText,"RAM",snapshot.RamUsed.HasValue&&snapshot.RamTotal>0?100*snapshot.RamUsed/snapshot.RamTotal:null);
   // When RAM is known, the percent text is replaced with the amounts in GiB.
   if(ram.Available)ramText.Text="RAM "+snapshot.RamUsed.Value.ToString("0.0")+" / "+snapshot.RamTotal.ToString("0.0")+" GiB";
   pc=snapshot;ShowTemperature();
   if(withDrives){drives.Children.Clear();foreach(var drive in snapshot.Drives)drives.Children.Add(DriveRow(drive));}
   // A second reading is needed only for the live capture; pcTicks is 1 after the first read.
   Relayout();pcRead=pcTicks>1||capturing!="--capture-live";Finish();
  }
  /// <summary>
  /// An unknown value leaves the strip unfilled and shows a dash.
  /// </summary>
  static void Level(MeterStrip strip,TextBlock text,string name,double? value){strip.Available=value.HasValue;strip.Value=value??0;strip.InvalidateVisual();text.Text=name+" "+(value.HasValue?value.Value.ToString("0")+"%":"—");}
  /// <summary>
  /// hot becomes false when neither temperature is known, and that hides the row on the next
  /// Relayout.
  /// </summary>
  void ShowTemperature(){if(pc==null)return;var known=new List<string>();if(pc.CpuTemperature.HasValue)known.Add("CPU "+TemperatureDisplay.Format(pc.CpuTemperature.Value,Settings.Fahrenheit));if(pc.GpuTemperature.HasValue)known.Add("GPU "+TemperatureDisplay.Format(pc.GpuTemperature.Value,Settings.Fahrenheit));temperature.Text="Temperature · "+string.Join(" · ",known);hot=known.Count>0;}
  UIElement DriveRow(DriveReading drive){
   var size=Text(Size(drive.Free)+" free of "+Size(drive.Total),11,"7994AD");size.HorizontalAlignment=HorizontalAlignment.Right;var row=new Grid{Children={Text(drive.Name+"  "+drive.Label,12),size}};
   var button=new Button{Content=row,Height=HardwareLayout.DriveRowHeight,Background=Brushes.Transparent,BorderThickness=new Thickness(0),HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Center,Cursor=Cursors.Hand,ToolTip="Open in Explorer"};
   // The drive opens in Explorer only when DriveNavigation.Ready reports that it is ready.
   button.Click+=delegate{if(DriveNavigation.Ready(drive.Name))Start(DriveNavigation.Explorer(drive.Name));};return button;
  }
  /// <summary>
  /// Divides by 2^30 and rounds to whole units, labelled GB.
  /// </summary>
  static string Size(long bytes){return (bytes/1073741824.0).ToString("0")+" GB";}
  static string Time(long unix){return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("ddd d MMM, HH:mm");}
  /// <summary>
  /// Picks the largest unit that divides evenly: 10080 gives 7-day, 300 gives 5-hour, and 90 gives
  /// 90-minute.
  /// </summary>
  static string Span(int minutes){return minutes%1440==0?minutes/1440+"-day":minutes%60==0?minutes/60+"-hour":minutes+"-minute";}
  /// <summary>
  /// Scales to one decimal place: 1,250,000 becomes 1.3M and 999 stays 999; null becomes a dash.
  /// </summary>
  static string Count(long? tokens){if(tokens==null)return "—";double n=tokens.Value;return n>=1e9?(n/1e9).ToString("0.#")+"B":n>=1e6?(n/1e6).ToString("0.#")+"M":n>=1e3?(n/1e3).ToString("0.#")+"K":n.ToString("0");}
  /// <summary>
  /// Only a release newer than Product.Version is kept; otherwise release is null and Download
  /// stays disabled.
  /// </summary>
  async void CheckUpdate(){try{settingsNote.Text="Checking for updates…";var found=await updates.Check(closing.Token);release=found.IsNewerThan(Product.Version)?found:null;download.IsEnabled=release!=null;settingsNote.Text=release==null?"This is the latest version.":"Version "+release.Version.ToString(3)+" is available.";}catch(Exception error){settingsNote.Text=error.Message;}}
  /// <summary>
  /// On failure the Download button is enabled again so the download can be retried.
  /// </summary>
  async void DownloadUpdate(){try{download.IsEnabled=false;settingsNote.Text="Downloading version "+release.Version.ToString(3)+"…";await updates.Download(release,closing.Token);install.IsEnabled=true;settingsNote.Text="Version "+release.Version.ToString(3)+" is ready to install.";}catch(Exception error){download.IsEnabled=true;settingsNote.Text=error.Message;}}
  /// <summary>
  /// Smoke runs end once the first Codex and PC readings are in; live captures wait for the second
  /// PC reading, the first that has a CPU percentage.
  /// </summary>
  void Finish(){if(!codexRead||!pcRead)return;if(capturing=="--capture-live")Capture();else if(smoke)window.Close();}
  void Capture(){
   // The bitmap matches the window in device pixels: a 300 × 373.5 window at 150% scaling gives
   // 450 × 561 pixels after rounding up.
   if(closed)return;window.UpdateLayout();var dpi=VisualTreeHelper.GetDpi(window);var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth*dpi.DpiScaleX),(int)Math.Ceiling(window.ActualHeight*dpi.DpiScaleY),dpi.PixelsPerInchX,dpi.PixelsPerInchY,PixelFormats.Pbgra32);bitmap.Render(window);
   // The file is named after the switch without its leading dashes, for example capture-live.png,
   // in root. The window then closes, which ends the run.
   var png=new System.Windows.Media.Imaging.PngBitmapEncoder();png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));using(var file=File.Create(Path.Combine(root,capturing.TrimStart('-')+".png")))png.Save(file);window.Close();
  }
 }
 /// <summary>
 /// The entry point: it handles the maintenance switches, the single-instance guard, and the WPF
 /// application loop.
 /// </summary>
 public static class Program {
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr FindWindow(string cls,string title); [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd); [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd,int cmd);
  /// <summary>
  /// Writes at most 8192 characters; a failure while writing is ignored, so logging never raises an
  /// error of its own.
  /// </summary>
  static void LogError(string root,Exception error){try{string text=error.ToString();File.WriteAllText(Path.Combine(root,"last-error.txt"),text.Substring(0,Math.Min(text.Length,8192)));}catch{}}
  [STAThread] public static void Main(string[] args) {
   string root=AppDomain.CurrentDomain.BaseDirectory;
   try{
   // --stop-existing only signals the running copy and then exits.
   if(args.Contains("--stop-existing")){Product.Signal(Product.StopEvent);return;}
   if(args.Contains("--self-test")){Tests.Run(args.Length>1?args[1]:Path.Combine(root,"self-test.txt"));return;}
   bool capture=args.Contains("--capture")||args.Contains("--capture-live")||args.Contains("--capture-settings")||args.Contains("--capture-day")||args.Contains("--capture-share");
   bool smoke=args.Contains("--smoke"); bool first=true; Mutex mutex=null;
   // Only normal runs take the mutex. A second copy first signals the show event; if that fails,
   // it looks for the window by either title and brings it forward, then exits.
   if(!capture&&!smoke){mutex=new Mutex(true,"Local\\Galrazo.ControlPanel.Desktop",out first);if(!first){if(!Product.Signal(Product.ShowEvent)){IntPtr hwnd=FindWindow(null,Product.Title);if(hwnd==IntPtr.Zero)hwnd=FindWindow(null,"Team 357 Control Panel");if(hwnd!=IntPtr.Zero){ShowWindow(hwnd,9);SetForegroundWindow(hwnd);}}mutex.Dispose();return;}}
   var app=new Application();app.ShutdownMode=ShutdownMode.OnMainWindowClose;
   // An unhandled UI exception is logged and reported, and the app shuts down with exit code 1.
   app.DispatcherUnhandledException += (s,e)=>{LogError(root,e.Exception);e.Handled=true;MessageBox.Show("The widget hit a problem. Please reopen it. Details were saved to last-error.txt.","Team 357");app.Shutdown(1);};
   var panel=new Panel(root,capture,smoke,args); app.Run(panel.Window);
   // The mutex is released only after Run returns, so a new copy can take it once this one has
   // closed.
   if(mutex!=null){mutex.ReleaseMutex();mutex.Dispose();}
   }catch(Exception error){ LogError(root,error); Environment.ExitCode=1; }
 }
}
}
