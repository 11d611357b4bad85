/*
 * Checks single-letter drive names, opens a drive root in Windows Explorer, and reports whether a
 * fixed or removable drive is ready.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Galrazo {
  public static class DriveNavigation {
    public static string Root(string name) {
      if (string.IsNullOrEmpty(name)) throw new ArgumentException("Missing drive.");
      var clean = name.TrimEnd('\\');
      // "d:" and "d:\" both become "D:\". Names such as "C:\Temp" or "1:" throw ArgumentException.
      if (clean.Length != 2 || clean[1] != ':' || !((clean[0] >= 'A' && clean[0] <= 'Z') || (clean[0] >= 'a' && clean[0] <= 'z'))) throw new ArgumentException("Invalid drive root.");
      return char.ToUpperInvariant(clean[0]) + ":\\";
    }
    public static ProcessStartInfo Explorer(string name) { var root = Root(name); return new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), root) { UseShellExecute = true }; }
    public static bool Ready(string name) {
      // Any exception, including Root's ArgumentException for a bad name, yields false.
      try { var drive = new DriveInfo(Root(name)); return drive.IsReady && (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable); }
      catch { return false; }
    }
  }
}
