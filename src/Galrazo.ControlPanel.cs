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
 public sealed class GpuMonitor : IDisposable {
  private readonly object gate=new object();
  private IntPtr query, counter;
  private bool attempted, seeded;
  [DllImport("pdh.dll",CharSet=CharSet.Unicode)] static extern uint PdhOpenQueryW(string source,UIntPtr data,out IntPtr query);
  [DllImport("pdh.dll",CharSet=CharSet.Unicode)] static extern uint PdhAddEnglishCounterW(IntPtr query,string path,UIntPtr data,out IntPtr counter);
  [DllImport("pdh.dll")] static extern uint PdhCollectQueryData(IntPtr query);
  [DllImport("pdh.dll",CharSet=CharSet.Unicode)] static extern uint PdhGetFormattedCounterArrayW(IntPtr counter,uint format,ref uint bytes,out uint count,IntPtr buffer);
  [DllImport("pdh.dll")] static extern uint PdhCloseQuery(IntPtr query);
  struct Item { public IntPtr Name; public uint Status; public double Value; }
  /// <summary>
  /// Instance names are grouped by the text from "_luid_" onward, so engines of one adapter are
  /// summed and the busiest adapter wins, capped at 100. Engines at 30 and 50 on one adapter and 60
  /// on another give 80. NaN, infinite and negative values and names without "_luid_" are skipped;
  /// null means nothing usable.
  /// </summary>
  public static double? Aggregate(IEnumerable<KeyValuePair<string,double>> values){var by=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);foreach(var v in values){int i=v.Key.IndexOf("_luid_",StringComparison.OrdinalIgnoreCase);if(i<0||double.IsNaN(v.Value)||double.IsInfinity(v.Value)||v.Value<0)continue;string key=v.Key.Substring(i);double old;by.TryGetValue(key,out old);by[key]=old+v.Value;}return by.Count==0?(double?)null:Math.Min(100,by.Values.Max());}
  /// <summary>
  /// The first successful collection only seeds the counter, because rate counters need two
  /// samples; the first Read after a successful open therefore always returns null.
  /// </summary>
  public double? Read(){lock(gate){try{if(!attempted){attempted=true;if(PdhOpenQueryW(null,UIntPtr.Zero,out query)!=0){return null;}if(PdhAddEnglishCounterW(query,@"\GPU Engine(*)\Utilization Percentage",UIntPtr.Zero,out counter)!=0){Dispose();return null;}}if(query==IntPtr.Zero||counter==IntPtr.Zero||PdhCollectQueryData(query)!=0){return null;}if(!seeded){seeded=true;return null;}
// The first call passes no buffer only to learn the size; any result other than the "more data"
// status, or a size of zero or over 32 MiB, aborts before allocating.
uint bytes=0,count;if(PdhGetFormattedCounterArrayW(counter,0x200,ref bytes,out count,IntPtr.Zero)!=unchecked((uint)-2147481646)||bytes==0||bytes>33554432){return null;}var buffer=Marshal.AllocHGlobal((int)bytes);try{if(PdhGetFormattedCounterArrayW(counter,0x200,ref bytes,out count,buffer)!=0){return null;}int size=Marshal.SizeOf(typeof(Item));if(count>bytes/size){return null;}var values=new List<KeyValuePair<string,double>>();for(int i=0;i<count;i++){var item=(Item)Marshal.PtrToStructure(IntPtr.Add(buffer,i*size),typeof(Item));if(item.Status>1||item.Name==IntPtr.Zero)continue;string name=Marshal.PtrToStringUni(item.Name);if(name!=null)values.Add(new KeyValuePair<string,double>(name,item.Value));}
return Aggregate(values);}finally{Marshal.FreeHGlobal(buffer);}}catch{return null;}}}
  public void Dispose(){lock(gate){if(query != IntPtr.Zero)PdhCloseQuery(query); query=counter=IntPtr.Zero;}}
 }
 public static class Ink {
  static readonly Dictionary<string,SolidColorBrush> cache=new Dictionary<string,SolidColorBrush>();
  /// <summary>
  /// Brushes are frozen and cached by the mapped colour string, so the same colour always returns
  /// the same shared instance, which can then be used from any thread.
  /// </summary>
  public static SolidColorBrush Brush(string color){color=Theme.Map(color);SolidColorBrush brush;if(cache.TryGetValue(color,out brush))return brush;brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));brush.Freeze();cache[color]=brush;return brush;}
  public static Brush Blue => Brush("#1687FF");
  public static Brush Ice => Brush("#7CC9FF");
  public static Brush White => Brush("#EDF6FF");
  public static Brush Muted => Brush("#7994AD");
  public static Brush Line => Brush("#203C55");
  public static Brush Red => Brush("#FF5B73");
  public static void Text(DrawingContext d,string text,double x,double y,double size,Brush brush,bool bold=false) {
   var f=new FormattedText(text,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Bahnschrift"),FontStyles.Normal,bold?FontWeights.SemiBold:FontWeights.Normal,FontStretches.Normal),size,brush,1);
   d.DrawText(f,new Point(x,y));
  }
 }
 public sealed class Horizon : FrameworkElement {
  readonly DispatcherTimer timer;
  double phase;
  bool motion;
  public bool Motion { get { return motion; } set { motion=value; UpdateTimer(); } }
  /// <summary>
  /// The timer runs only while motion is on and the element is loaded, visible and in a window that
  /// is not minimized.
  /// </summary>
  void UpdateTimer(){ var w=Window.GetWindow(this); if(motion && IsLoaded && IsVisible && w!=null && w.WindowState!=WindowState.Minimized) timer.Start(); else timer.Stop(); }
  public Horizon() { IsHitTestVisible=false; timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(200)}; timer.Tick += (s,e)=>{phase=(phase+0.02)%1;InvalidateVisual();}; Loaded += (s,e)=>{UpdateTimer();var w=Window.GetWindow(this);if(w!=null) w.StateChanged+=(o,a)=>UpdateTimer();}; IsVisibleChanged+=(s,e)=>UpdateTimer(); Unloaded+=(s,e)=>timer.Stop(); }
  protected override void OnRender(DrawingContext d) {
   double w=ActualWidth,h=ActualHeight; if(w<=0||h<=0)return;
   d.PushClip(new RectangleGeometry(new Rect(0,0,w,h)));
   var glow=new RadialGradientBrush(); glow.GradientStops.Add(new GradientStop(Color.FromArgb(50,22,135,255),0)); glow.GradientStops.Add(new GradientStop(Color.FromArgb(0,22,135,255),1));
   d.DrawEllipse(glow,null,new Point(w*.56,h*.66),w*.65,h*.52);
   // A fixed seed makes the star layout the same on every render, so the periodic repaint animates
   // only the grid, not the stars.
   var r=new Random(357);
   for(int i=0;i<38;i++){double x=r.NextDouble()*w,y=8+r.NextDouble()*h*.57,s=i%11==0?.95:.45;d.DrawEllipse(Ink.Brush(i%11==0?"#738FCAFF":"#3E70A6CC"),null,new Point(x,y),s,s);}
   Point[] asterisms={new Point(w*.48,h*.24),new Point(w*.69,h*.55),new Point(w*.87,h*.17)};foreach(var m in asterisms){var p=new Pen(Ink.Brush("#387DB8E8"),.65);d.DrawLine(p,new Point(m.X-2,m.Y),new Point(m.X+2,m.Y));d.DrawLine(p,new Point(m.X,m.Y-2),new Point(m.X,m.Y+2));}
   double y1=h*.57; var p0=new Pen(Ink.Brush("#5A286CA6"),.8); var grad=new LinearGradientBrush(); grad.StartPoint=new Point(0,0); grad.EndPoint=new Point(0,1); grad.GradientStops.Add(new GradientStop(Colors.Transparent,0)); grad.GradientStops.Add(new GradientStop(Colors.Transparent,.49)); grad.GradientStops.Add(new GradientStop(Color.FromArgb(215,255,255,255),.94)); grad.GradientStops.Add(new GradientStop(Color.FromArgb(50,255,255,255),1));
   d.PushOpacityMask(grad);
   for(int j=-10;j<=10;j++){double bx=w/2+j*70; d.DrawLine(p0,new Point(w/2+(bx-w/2)*.045,y1),new Point(bx,h+10));}
   // Phase moves the 13 horizontal lines down; the 2.4 power bunches them near the horizon and
   // spreads them toward the bottom.
   for(int j=0;j<13;j++){double t=(j+phase)/13,yy=y1+Math.Pow(t,2.4)*(h-y1); d.DrawLine(p0,new Point(0,yy),new Point(w,yy));}
   d.Pop();
   d.DrawLine(new Pen(Ink.Brush("#251687FF"),1),new Point(0,y1),new Point(w,y1));
   for(int i=0;i<8;i++){double x=(i*.137+.07)*w,y=h*.54+Math.Sin(i*3.17)*h*.13;d.DrawRectangle(Ink.Brush(i%2==0?"#5067B8FF":"#253A9AFF"),null,new Rect(x,y,1.5,1.5));}
   // This Pop matches the clip pushed at the start of the method; the earlier Pop removes the
   // opacity mask.
   d.Pop();
  }
 }
 public sealed class UsageBar : FrameworkElement {
  public static readonly DependencyProperty ValueProperty=DependencyProperty.Register("Value",typeof(double),typeof(UsageBar),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
  public double Value { get {return (double)GetValue(ValueProperty);} set{SetValue(ValueProperty,value);} }
  public bool Warning; public bool Available;
  protected override void OnRender(DrawingContext d) {
   double w=ActualWidth; if(w<1)return;
   d.DrawRoundedRectangle(Ink.Brush("#040D17"),new Pen(Ink.Brush("#284B69"),1),new Rect(0,0,w,22),4,4);
   double seg=(w-14)/50; var br=Warning?Ink.Red:Ink.Blue;
   // Each of the 50 segments covers 2 percentage points; Value 51 fills 25 segments fully and the
   // 26th half.
   for(int i=0;i<50;i++){double x=7+i*seg,amt=Math.Min(1,Math.Max(0,(Value-i*2)/2));d.DrawRoundedRectangle(Ink.Brush("#142B40"),null,new Rect(x,5,seg-2,12),1,1);if(Available&&amt>0){d.PushOpacity(.72+.28*amt);d.DrawRoundedRectangle(br,null,new Rect(x,5,(seg-2)*amt,12),1,1);d.DrawRectangle(Ink.Brush(Warning?"#FFFFC0C9":"#FF8DD5FF"),null,new Rect(x,5,(seg-2)*amt,1));d.Pop();}}
  }
 }
 public sealed class MeterStrip : FrameworkElement {
  public static readonly DependencyProperty ValueProperty=DependencyProperty.Register("Value",typeof(double),typeof(MeterStrip),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
  public double Value { get {return (double)GetValue(ValueProperty);} set{SetValue(ValueProperty,value);} }
  public bool Available;
  protected override void OnRender(DrawingContext d) {
   double w=ActualWidth,h=ActualHeight;if(w<1||h<1)return;double gap=w/20;
   // Each of the 20 cells covers 5 points; Value 37 fills 7 cells and 40% of the eighth. Values
   // above 90 turn the fill red.
   for(int i=0;i<20;i++){var r=new Rect(i*gap,0,Math.Max(1,gap-1.5),h);d.DrawRoundedRectangle(Ink.Brush("#1C364D"),null,r,1,1);double amt=Math.Min(1,Math.Max(0,Value/5-i));if(Available&&amt>0)d.DrawRoundedRectangle(Value>90?Ink.Red:Ink.Blue,null,new Rect(r.X,0,r.Width*amt,h),1,1);}
  }
 }
 public sealed class HistoryGraph : FrameworkElement {
  public List<HistoryPoint> Points=new List<HistoryPoint>();
  public long Reset;
  public bool Demo;
  protected override void OnRender(DrawingContext d) {
   double w=ActualWidth,h=ActualHeight;if(w<1||h<1)return;
   d.PushClip(new RectangleGeometry(new Rect(0,0,w,h),2,2));d.DrawRoundedRectangle(Brushes.Transparent,null,new Rect(0,0,w,h),2,2);
   for(int i=0;i<=7;i++)d.DrawLine(new Pen(Ink.Brush("#182E44"),.7),new Point(i*w/7,0),new Point(i*w/7,h));
   for(int i=0;i<=2;i++)d.DrawLine(new Pen(Ink.Brush("#182E44"),.7),new Point(0,i*h/2),new Point(w,i*h/2));
   // 604800 seconds is one week, so the graph spans the week that ends at Reset and older or later
   // points are dropped.
   long start=Reset-604800;
   var rows=Points.Where(p=>p!=null&&p.At>=start&&p.At<=Reset&&!double.IsNaN(p.Used)&&!double.IsInfinity(p.Used)).OrderBy(p=>p.At).ToArray();
   if(rows.Length==0){Ink.Text(d,"History starts with live data",8,h/2-5,9,Ink.Muted);d.Pop();return;}
   // X and Y keep a 3-pixel margin on each side; usage is clamped to 0..100, so 50% on a
   // 106-pixel-high graph lands at y 53.
   Func<HistoryPoint,Point> map=p=>new Point(3+((p.At-start)/604800.0)*Math.Max(0,w-6),3+(1-Math.Max(0,Math.Min(100,p.Used))/100)*Math.Max(0,h-6));
   // A gap of more than 30 minutes or a drop in usage starts a new segment.
   var segments=new List<List<Point>>(); List<Point> current=null; HistoryPoint prev=null;
   // Points arrive sorted by time, so prev is always the earlier sample; the .001 tolerance keeps
   // rounding noise from splitting a line.
   foreach(var p in rows){ if(prev==null||p.At-prev.At>1800||p.Used+.001<prev.Used){current=new List<Point>();segments.Add(current);} current.Add(map(p));prev=p; }
   var area=new LinearGradientBrush(Color.FromArgb(90,22,135,255),Colors.Transparent,new Point(0,0),new Point(0,1));
   foreach(var seg in segments) {
    // A lone point has no line to draw, so it gets a small dot instead.
    if(seg.Count==1){d.DrawEllipse(Ink.Blue,null,seg[0],1.5,1.5);continue;}
    var line=new StreamGeometry(); using(var c=line.Open()){c.BeginFigure(seg[0],false,false);c.PolyLineTo(seg.Skip(1).ToArray(),true,false);}line.Freeze();
    var fill=new StreamGeometry(); using(var c=fill.Open()){c.BeginFigure(new Point(seg[0].X,h),true,true);c.LineTo(seg[0],true,false);c.PolyLineTo(seg.Skip(1).ToArray(),true,false);c.LineTo(new Point(seg[seg.Count-1].X,h),true,false);}fill.Freeze();
    d.DrawGeometry(area,null,fill);d.DrawGeometry(null,new Pen(Ink.Blue,2),line);
   }
   var last=map(rows[rows.Length-1]);d.DrawEllipse(Ink.Brush("#451687FF"),null,last,6,6);d.DrawEllipse(Ink.Ice,null,last,2.5,2.5);d.Pop();
  }
 }
 public static class Program {
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr FindWindow(string cls,string title); [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd); [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd,int cmd);
  /// <summary>
  /// The saved text is cut to 8192 characters, and any failure to write is ignored so logging can
  /// never throw.
  /// </summary>
  static void LogError(string root,Exception error){try{string text=error.ToString();File.WriteAllText(Path.Combine(root,"last-error.txt"),text.Substring(0,Math.Min(text.Length,8192)));}catch{}}
  [STAThread] public static void Main(string[] args) {
   string root=AppDomain.CurrentDomain.BaseDirectory;
   try{
   if(args.Contains("--stop-existing")){Product.Signal("Local\\Galrazo.ControlPanel.Stop");return;}
   if(args.Contains("--self-test")){Tests.Run(args.Length>1?args[1]:Path.Combine(root,"self-test.txt"));return;}
   // Capture and smoke runs skip the single-instance mutex, so they can run beside a normal
   // instance.
   bool capture=args.Contains("--capture")||args.Contains("--capture-live")||args.Contains("--capture-settings")||args.Contains("--capture-day")||args.Contains("--capture-share");
   bool smoke=args.Contains("--smoke"); bool first=true; Mutex mutex=null;
   // A second instance first asks the running one to show itself through a named signal; only if
   // that fails does it look for the window by title and restore it (9 restores a minimized
   // window).
   if(!capture&&!smoke){mutex=new Mutex(true,"Local\\Galrazo.ControlPanel.Desktop",out first);if(!first){if(!Product.Signal("Local\\Galrazo.ControlPanel.Show")){IntPtr hwnd=FindWindow(null,"Team 357 — Codex Usage Utility");if(hwnd==IntPtr.Zero)hwnd=FindWindow(null,"Team 357 Control Panel");if(hwnd!=IntPtr.Zero){ShowWindow(hwnd,9);SetForegroundWindow(hwnd);}}mutex.Dispose();return;}}
   var app=new Application();app.ShutdownMode=ShutdownMode.OnMainWindowClose;
   // Unhandled UI exceptions are written to a file and the app exits with code 1 instead of
   // crashing without a message.
   app.DispatcherUnhandledException += (s,e)=>{LogError(root,e.Exception);e.Handled=true;MessageBox.Show("The widget hit a problem. Please reopen it. Details were saved to last-error.txt.","Team 357");app.Shutdown(1);};
   var panel=new Panel(root,capture,smoke,args); app.Run(panel.Window);
   // The mutex is released only after the window closes, so a new launch during the session is
   // treated as a second instance.
   if(mutex!=null){mutex.ReleaseMutex();mutex.Dispose();}
   }catch(Exception error){ LogError(root,error); Environment.ExitCode=1; }
 }
}
}
