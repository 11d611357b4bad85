/*
 * Gathers desktop-side helpers: product constants and a cross-process signal, window frame and
 * tray integration, light-theme color remapping, share-link building, and temperature formatting
 * and polling. DesktopFeatures owns a tray icon and two named events; another process calls
 * Product.Signal with ShowEvent or StopEvent, and thread-pool waits turn those signals into
 * dispatcher calls that show or close the window. Theme.Map follows the static Light flag, which
 * Theme.Apply sets before it rebuilds the window's Color_ resources. TemperatureMonitor connects
 * to nvml.dll and a WMI sensor namespace on its first due Read, caches readings for 30 seconds,
 * and copies them into each PcSnapshot passed in.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using WinForms=System.Windows.Forms;

namespace Galrazo {
 public static class Product {
  public const string Title="Team 357 — Codex Usage Utility";
  public const string Version="0.4.15";
  /// <summary>
  /// The Local\ prefix keeps both event names inside the current session's namespace, so only
  /// processes in the same logon session reach them.
  /// </summary>
  public const string ShowEvent=@"Local\Galrazo.ControlPanel.Show";
  public const string StopEvent=@"Local\Galrazo.ControlPanel.Stop";
  /// <summary>
  /// Returns true only when an event with this name already exists and was set; OpenExisting throws
  /// when no instance has created it, and that or any other failure yields false.
  /// </summary>
  public static bool Signal(string name){
   try{using(var e=EventWaitHandle.OpenExisting(name)){e.Set();}return true;}catch{return false;}
  }
 }

 public sealed class DesktopFeatures : IDisposable {
  [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd,int attribute,ref int value,int size);
  /// <summary>
  /// Converts the device-pixel working area of the monitor holding the window into WPF units
  /// through TransformFromDevice; at 150% scaling a 1920 by 1040 area becomes 1280 by about 693.
  /// Before the window has a presentation source, the primary work area from SystemParameters is
  /// used instead.
  /// </summary>
  public static Rect WorkArea(Window window){
   PresentationSource source=PresentationSource.FromVisual(window);
   if(source==null||source.CompositionTarget==null)return SystemParameters.WorkArea;
   var area=WinForms.Screen.FromHandle(new WindowInteropHelper(window).Handle).WorkingArea;
   var transform=source.CompositionTarget.TransformFromDevice;
   var point=transform.Transform(new Point(area.Left,area.Top));
   var size=transform.Transform(new Vector(area.Width,area.Height));
   return new Rect(point.X,point.Y,size.X,size.Y);
  }
  /// <summary>
  /// Resizing is disabled at once, but the DWM calls wait for SourceInitialized because the window
  /// handle does not exist before then; each attribute id is passed with the value held in dark,
  /// none or rounded, and any exception is swallowed so styling cannot stop the window from
  /// opening.
  /// </summary>
  public static void StyleFrame(Window window){
   window.ResizeMode=ResizeMode.NoResize;
   window.SourceInitialized+=delegate{try{IntPtr h=new WindowInteropHelper(window).Handle;int dark=1,none=-2,rounded=3;DwmSetWindowAttribute(h,20,ref dark,4);DwmSetWindowAttribute(h,34,ref none,4);DwmSetWindowAttribute(h,33,ref rounded,4);}catch{}};
  }
  /// <summary>
  /// disposed is read by thread-pool callbacks and queued dispatcher work so both stop acting after
  /// Dispose; showWait and stopWait must be unregistered before show and stop are disposed.
  /// </summary>
  readonly Window window;readonly WinForms.NotifyIcon tray;readonly EventWaitHandle show,stop;readonly RegisteredWaitHandle showWait,stopWait;bool disposed;
  /// <summary>
  /// The icon file must exist in folder, or the Icon constructor throws before either named event
  /// is created.
  /// </summary>
  public DesktopFeatures(Window owner,string folder,Action settings,Action toggleTheme,Action toggleTop){
   window=owner;
   tray=new WinForms.NotifyIcon{Icon=new System.Drawing.Icon(Path.Combine(folder,"galrazo.ico")),Text="Team 357 · Codex Usage Utility",Visible=true};
   var menu=new WinForms.ContextMenuStrip();
   // Menu actions are queued with BeginInvoke to run later on the window's dispatcher; Settings
   // calls Show first so the settings action runs against a visible window.
   menu.Items.Add("Show usage",null,delegate{Show();});menu.Items.Add("Always on top",null,delegate{window.Dispatcher.BeginInvoke(toggleTop);});menu.Items.Add("Switch day / night",null,delegate{window.Dispatcher.BeginInvoke(toggleTheme);});menu.Items.Add("Settings",null,delegate{Show();window.Dispatcher.BeginInvoke(settings);});menu.Items.Add(new WinForms.ToolStripSeparator());menu.Items.Add("Exit",null,delegate{window.Dispatcher.BeginInvoke(new Action(window.Close));});
   tray.ContextMenuStrip=menu;tray.DoubleClick+=delegate{Show();};
   // AutoReset means each Set releases one wait and then clears itself, so one signal yields one
   // callback; constructing with a name opens the existing event if another instance already made
   // it.
   show=new EventWaitHandle(false,EventResetMode.AutoReset,Product.ShowEvent);
   stop=new EventWaitHandle(false,EventResetMode.AutoReset,Product.StopEvent);
   // With executeOnlyOnce false and an infinite timeout, the registration fires on a thread-pool
   // thread for every signal until Unregister; Show marshals to the dispatcher itself.
   showWait=ThreadPool.RegisterWaitForSingleObject(show,delegate{Show();},null,-1,false);
   // The disposed and shutdown checks run once before queuing and again on the dispatcher, because
   // Dispose or shutdown can begin between the two.
   stopWait=ThreadPool.RegisterWaitForSingleObject(stop,delegate{if(!disposed&&!window.Dispatcher.HasShutdownStarted)window.Dispatcher.BeginInvoke(new Action(delegate{if(!disposed&&!window.Dispatcher.HasShutdownStarted)window.Close();}));},null,-1,false);
  }
  /// <summary>
  /// ShowInTaskbar is set first so the minimized window still has a taskbar button to restore from.
  /// </summary>
  public static void Minimize(Window window){window.ShowInTaskbar=true;window.WindowState=WindowState.Minimized;}
  public void Show(){
   if(disposed||window.Dispatcher.HasShutdownStarted)return;
   // Restores Normal state after Show and before Activate, so a minimized window comes back in
   // front.
   window.Dispatcher.BeginInvoke(new Action(delegate{if(disposed||window.Dispatcher.HasShutdownStarted)return;window.ShowInTaskbar=true;window.Show();window.WindowState=WindowState.Normal;window.Activate();}));
  }
  /// <summary>
  /// The 0.# format keeps at most one decimal: 42 shows as 42 and 12.34 as 12.3; the text is only
  /// assigned when it changed.
  /// </summary>
  public void Update(double used){string label="Team 357 · Codex "+used.ToString("0.#")+"% used";if(tray.Text!=label)tray.Text=label;}
  /// <summary>
  /// Repeated calls return early; hiding the icon before disposing it removes it from the
  /// notification area.
  /// </summary>
  public void Dispose(){if(disposed)return;disposed=true;showWait.Unregister(null);stopWait.Unregister(null);show.Dispose();stop.Dispose();tray.Visible=false;tray.ContextMenuStrip.Dispose();tray.Icon.Dispose();tray.Dispose();}
 }

 public static class Theme {
  public static bool Light;
  /// <summary>
  /// Dark mode returns hex unchanged; in light mode, known palette colors are swapped through the
  /// fixed table, matched case-insensitively.
  /// </summary>
  public static string Map(string hex){
   if(!Light)return hex;
   switch(hex.ToUpperInvariant()){
    case "#080F1A":return "#EDF4FB";case "#0A1522":return "#F6FAFE";case "#0D1C2C":return "#FFFFFF";case "#101F30":case "#091728":case "#102B42":case "#1B3653":return "#E2EEFA";case "#1B3D5B":return "#CDE3F8";case "#15558F":return "#B6D8F5";case "#145597":return "#C0DCF7";case "#040D17":return "#DCEAF7";case "#142B40":case "#1C364D":case "#193148":case "#182E44":case "#0C1C2B":return "#CDDFEF";
    case "#1687FF":return "#066DD4";case "#FF5B73":return "#BB234A";case "#F9BC78":return "#925307";case "#507895":return "#3D6586";
   }
   // Unlisted colors are parsed, so a malformed string throws here; translucent colors pass
   // through, colors whose every channel is below 160 get the first fallback, those with red at
   // least 160 and green at least 180 get the second, and the rest the third. #808080 peaks at
   // 128, so it takes the first.
   var c=(System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);if(c.A<255)return hex;if(Math.Max(c.R,Math.Max(c.G,c.B))<160)return "#9CBAD3";if(c.R>=160&&c.G>=180)return "#123E66";return "#3D6586";
  }
  /// <summary>
  /// Light is set before the rebuild so code reading it during Ink.Brush sees the new mode; keys
  /// are copied to an array first because the loop assigns into the same dictionary. Key
  /// Color_1687FF becomes "#1687FF".
  /// </summary>
  public static void Apply(Window window,bool light){Light=light;foreach(string key in window.Resources.Keys.OfType<string>().Where(k=>k.StartsWith("Color_")).ToArray())window.Resources[key]=Ink.Brush("#"+key.Substring(6));}
 }

 public static class Sharing {
  public const string Url="https://galrazo.example/utility-lab/";
  public const string Message="Explore the free Team 357 Codex Usage Utility: weekly allowance, token activity, and local CPU, GPU, RAM and drive space. Find downloads at Team 357 Utility Lab.";
  /// <summary>
  /// Url is escaped once for query parameters; the Email and WhatsApp links carry the message plus
  /// the URL, and any name other than the five cases throws ArgumentException.
  /// </summary>
  public static string Link(string service){string encoded=Uri.EscapeDataString(Url);switch(service){
   case "Email":return "mailto:?subject="+Uri.EscapeDataString("Team 357 Codex Usage Utility")+"&body="+Uri.EscapeDataString(Message+"\r\n\r\n"+Url);
   case "WhatsApp":return "https://wa.me/?text="+Uri.EscapeDataString(Message+" "+Url);
   case "LinkedIn":return "https://www.linkedin.com/sharing/share-offsite/?url="+encoded;
   case "X":return "https://twitter.com/intent/tweet?text="+Uri.EscapeDataString("Free Team 357 Codex Usage Utility: weekly allowance, tokens and PC health.")+"&url="+encoded;
   case "Page":return Url;default:throw new ArgumentException("Unknown share destination.");
  }}
 }

 public static class TemperatureDisplay {
  /// <summary>
  /// 100 °C gives 100*9/5+32 = 212, and -40 maps to -40 on both scales.
  /// </summary>
  public static double Convert(double celsius,bool fahrenheit){return fahrenheit?celsius*9/5+32:celsius;}
  /// <summary>
  /// Rounds to a whole number after conversion, so 45 °C shows as "113 °F" in Fahrenheit.
  /// </summary>
  public static string Format(double celsius,bool fahrenheit){return Convert(celsius,fahrenheit).ToString("0")+(fahrenheit?" °F":" °C");}
 }

 public sealed class TemperatureMonitor : IDisposable {
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Simple();
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Count(out uint count);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Handle(uint index,out IntPtr device);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Temperature(IntPtr device,uint type,out uint value);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr LoadLibraryEx(string file,IntPtr reserved,uint flags);
  [DllImport("kernel32.dll",CharSet=CharSet.Ansi)]static extern IntPtr GetProcAddress(IntPtr module,string name);
  [DllImport("kernel32.dll")]static extern bool FreeLibrary(IntPtr module);
  /// <summary>
  /// attempted limits Connect to one try; next is the earliest UTC time a refresh may run; gate
  /// serializes Read and Dispose, and cpu and gpu hold the cached readings between refreshes.
  /// </summary>
  IntPtr library;Simple shutdown;Temperature temperature;bool initialized,attempted,disposed;string provider;double?cpu,gpu;DateTime next=DateTime.MinValue;readonly System.Collections.Generic.List<IntPtr> devices=new System.Collections.Generic.List<IntPtr>();readonly object gate=new object();
  /// <summary>
  /// Returns null when the export is missing, which lets Connect require all five functions before
  /// using any.
  /// </summary>
  T Export<T>(string name)where T:class{IntPtr p=GetProcAddress(library,name);return p==IntPtr.Zero?null:Marshal.GetDelegateForFunctionPointer(p,typeof(T))as T;}
  void Connect(){
   attempted=true;
   try{
    string path=Path.Combine(Environment.SystemDirectory,@"nvml.dll");
    // The library is loaded by full path from the system directory, and only when the file is
    // present.
    if(File.Exists(path))library=LoadLibraryEx(path,IntPtr.Zero,0x1100);
    // Initialization counts only when every export resolved and init returned 0; at most 16 device
    // handles are kept, and indices whose handle lookup fails are skipped.
    if(library!=IntPtr.Zero){var init=Export<Simple>("nvmlInit_v2");shutdown=Export<Simple>("nvmlShutdown");var count=Export<Count>("nvmlDeviceGetCount_v2");var handle=Export<Handle>("nvmlDeviceGetHandleByIndex_v2");temperature=Export<Temperature>("nvmlDeviceGetTemperature");if(init!=null&&shutdown!=null&&count!=null&&handle!=null&&temperature!=null&&init()==0){initialized=true;uint n;if(count(out n)==0)for(uint i=0;i<Math.Min(n,16u);i++){IntPtr d;if(handle(i,out d)==0)devices.Add(d);}}}
   }catch{}
   // Each namespace is probed with a sensor query; the first that answers without throwing becomes
   // provider and break stops the probe, while a missing namespace throws and the next one is
   // tried.
   foreach(string ns in new[]{@"root\LibreHardwareMonitor",@"root\OpenHardwareMonitor"})try{using(var searcher=new System.Management.ManagementObjectSearcher(ns,"SELECT Name FROM Sensor",new System.Management.EnumerationOptions{Timeout=TimeSpan.FromSeconds(2),ReturnImmediately=false}))using(var result=searcher.Get()){provider=ns;break;}}catch{}
  }
  /// <summary>
  /// Refreshes at most every 30 seconds and otherwise copies the cached values, so the first due
  /// call also pays the connection cost while holding the lock.
  /// </summary>
  public void Read(PcSnapshot snapshot){
   lock(gate){
    if(disposed)return;
    if(DateTime.UtcNow>=next){
     // Both readings are cleared before each refresh so a source that now fails reports
     // unavailable rather than a stale value.
     next=DateTime.UtcNow.AddSeconds(30);cpu=null;gpu=null;if(!attempted)Connect();
     // The GPU reading is the hottest device; results above 130 or with a nonzero status are
     // ignored.
     if(initialized)foreach(var device in devices)try{uint value;if(temperature(device,0,out value)==0&&value<=130)gpu=gpu.HasValue?Math.Max(gpu.Value,value):value;}catch{}
     // The CPU reading is the hottest sensor that IsCpuSensor accepts; query failures leave it
     // null.
     if(provider!=null)try{using(var searcher=new System.Management.ManagementObjectSearcher(provider,"SELECT Identifier, Value FROM Sensor WHERE SensorType = 'Temperature'",new System.Management.EnumerationOptions{Timeout=TimeSpan.FromSeconds(2),ReturnImmediately=false}))using(var result=searcher.Get())foreach(System.Management.ManagementObject sensor in result)using(sensor){
       string id=Convert.ToString(sensor["Identifier"]).ToLowerInvariant();double value=Convert.ToDouble(sensor["Value"]);
       if(sensor["Value"]!=null&&IsCpuSensor(id,value)){cpu=cpu.HasValue?Math.Max(cpu.Value,value):value;}
      }}catch{}
    }
    snapshot.CpuTemperature=cpu;snapshot.GpuTemperature=gpu;
   }
  }
  /// <summary>
  /// Needs a CPU-vendor prefix, a temperature path segment and a finite value from -20 to 130:
  /// "/intelcpu/0/temperature/0" at 58 passes, "/lpc/temperature/0" does not.
  /// </summary>
  public static bool IsCpuSensor(string id,double value){return(id.StartsWith("/intelcpu/")||id.StartsWith("/amdcpu/"))&&id.Contains("/temperature/")&&!double.IsNaN(value)&&!double.IsInfinity(value)&&value>=-20&&value<=130;}
  /// <summary>
  /// Holding gate keeps Dispose from running during a Read; later Reads return at once because
  /// disposed is set, and clearing devices drops the handles.
  /// </summary>
  public void Dispose(){lock(gate){disposed=true;try{if(initialized&&shutdown!=null)shutdown();}catch{}initialized=false;if(library!=IntPtr.Zero)FreeLibrary(library);library=IntPtr.Zero;devices.Clear();}}
 }

 public enum InstallationState {
  Installed,
  NeedsRepair,
  Portable,
  PrivateCopy
 }
}
