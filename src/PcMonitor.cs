/*
 * Takes one reading of CPU load, GPU load, temperatures, physical memory and, on request, fixed
 * and removable drives. CPU load comes from the change in system times since the previous Read.
 * The same instance must therefore be read repeatedly, and its first call leaves Cpu null.
 */
namespace Galrazo
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;

    public sealed class DriveReading { public string Name, Label; public long Free, Total; }
    public sealed class PcSnapshot
    {
        public double? Cpu, Gpu, CpuTemperature, GpuTemperature, RamUsed;
        public double RamTotal;
        public List<DriveReading> Drives = new List<DriveReading>();
    }
    public sealed class PcMonitor : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)] struct FileTime { public uint Low, High; public ulong Value { get { return ((ulong)High<<32)|Low; } } }
        [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out FileTime idle,out FileTime kernel,out FileTime user);
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Auto)] class Mem { public uint Length=(uint)Marshal.SizeOf(typeof(Mem)); public uint Load; public ulong TotalPhys,AvailPhys,TotalPage,AvailPage,TotalVirtual,AvailVirtual,Extended; }
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Auto)] static extern bool GlobalMemoryStatusEx([In,Out] Mem status);
        readonly GpuMonitor gpu=new GpuMonitor(); readonly TemperatureMonitor temperatures=new TemperatureMonitor(); ulong lastIdle,lastTotal;
        public PcSnapshot Read(bool includeDrives)
        {
            var snap=new PcSnapshot();
            FileTime idle,kernel,user;
            if (GetSystemTimes(out idle,out kernel,out user))
            {
                ulong total=kernel.Value+user.Value;
                // Kernel time includes idle time, so load is one minus the idle delta over the
                // total delta. With 250 idle of 1000 total this gives 75, which is clamped to the
                // range 0..100.
                if (lastTotal!=0 && total>lastTotal) { double percent=100.0*(1-(double)(idle.Value-lastIdle)/(total-lastTotal)); snap.Cpu=Math.Max(0,Math.Min(100,percent)); }
                lastIdle=idle.Value; lastTotal=total;
            }
            snap.Gpu=gpu.Read();
            temperatures.Read(snap);
            Mem memory=new Mem();
            // Length must be filled in before the call. Sizes are converted to GiB by dividing by
            // 2^30.
            if (GlobalMemoryStatusEx(memory)) { snap.RamTotal=memory.TotalPhys/1073741824.0; snap.RamUsed=(memory.TotalPhys-memory.AvailPhys)/1073741824.0; }
            if (includeDrives) foreach (var drive in DriveInfo.GetDrives())
            {
                // Names lose their trailing backslash, so C:\ becomes C:. A drive that throws
                // while being queried is skipped.
                try { if (drive.IsReady && (drive.DriveType==DriveType.Fixed || drive.DriveType==DriveType.Removable)) snap.Drives.Add(new DriveReading { Name=drive.Name.TrimEnd('\\'), Label=drive.VolumeLabel, Free=drive.AvailableFreeSpace, Total=drive.TotalSize }); } catch { }
            }
            return snap;
        }
        public void Dispose() { gpu.Dispose(); temperatures.Dispose(); }
    }
}
