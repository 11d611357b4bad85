/*
 * Decides whether the running folder is a per-user install, a portable copy, a packaged private
 * copy, or an install that needs repair. It does this by checking the path, whether Setup is
 * present, and a per-user uninstall registry entry. It also builds Explorer and uninstaller start
 * info and writes Start Menu or desktop shortcuts through the WScript.Shell COM object. Every
 * created shortcut is read back and compared with the expected target before the shell is told to
 * refresh.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Galrazo {
  public static class Installation {
    public const string AppName = "Team 357 Codex Usage Utility", ExeName = "Galrazo Codex Usage Utility.exe";
    public const string SetupName = "Galrazo Setup.exe";
    public const string ShortcutIconName = "galrazo-shortcut-rounded.ico";
    /// <summary>
    /// This is a per-user uninstall entry under HKEY_CURRENT_USER. Registered compares its
    /// InstallLocation and UninstallString with the folder.
    /// </summary>
    public const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Galrazo.CodexUsageUtility";
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern int GetCurrentPackageFullName(ref uint length, StringBuilder name);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern void SHChangeNotify(uint eventId, uint flags, string item1, IntPtr item2);
    public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrazo", "Codex Usage Utility"); } }
    public static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Team 357 Codex Usage Utility.lnk"); } }
    public static bool SamePath(string left, string right) {
      // Both paths are made full, trailing backslashes are dropped, and case is ignored. Any
      // exception, such as a null or empty path, gives false, so a missing shortcut target never
      // matches.
      try { var a = Path.GetFullPath(left).TrimEnd('\\'); return a.Equals(Path.GetFullPath(right).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
      catch { return false; }
    }
    public static bool IsPrivateCopy(string folder) { return Path.GetFullPath(folder).IndexOf("\\AppData\\Local\\Packages\\", StringComparison.OrdinalIgnoreCase) >= 0; }
    /// <summary>
    /// The buffer length is zero and the buffer is null, and a result of 122 is what is taken to
    /// mean the process is packaged.
    /// </summary>
    static bool PackagedProcess() { uint length = 0; return GetCurrentPackageFullName(ref length, null) == 122; }
    /// <summary>
    /// The order matters: a packaged path wins over location, and location wins over Setup's
    /// presence. The existence check is passed in, so the decision can run without touching the
    /// disk.
    /// </summary>
    public static InstallationState Detect(string folder, string installedRoot, Func<string, bool> exists) {
      if (IsPrivateCopy(folder)) return InstallationState.PrivateCopy;
      if (!SamePath(folder, installedRoot)) return InstallationState.Portable;
      if (!exists(Path.Combine(folder, SetupName))) return InstallationState.NeedsRepair;
      return InstallationState.Installed;
    }
    static bool Registered(string folder) {
      try {
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath)) {
          if (key == null) return false;
          var location = Convert.ToString(key.GetValue("InstallLocation"));
          var uninstall = Convert.ToString(key.GetValue("UninstallString"));
          // Convert.ToString turns a missing value into an empty string, and SamePath rejects
          // that. The uninstall command must also name this folder's Setup.
          return SamePath(location, folder) && !string.IsNullOrWhiteSpace(uninstall) && uninstall.IndexOf(Path.Combine(folder, SetupName), StringComparison.OrdinalIgnoreCase) >= 0;
        }
      } catch { return false; }
    }
    public static InstallationState Detect(string folder) {
      if (PackagedProcess()) return InstallationState.PrivateCopy;
      var state = Detect(folder, Root, File.Exists);
      // A state other than Installed passes through as it is. Installed is lowered to NeedsRepair
      // when the registry entry does not match.
      if (state != InstallationState.Installed || !Registered(folder)) return state == InstallationState.Installed ? InstallationState.NeedsRepair : state;
      return InstallationState.Installed;
    }
    public static bool IsInstalled(string folder) { return Detect(folder) == InstallationState.Installed; }
    public static ProcessStartInfo Uninstaller(string folder) {
      if (!IsInstalled(folder)) throw new InvalidOperationException("This is a portable copy. Use Setup to install the utility first.");
      // The working directory is the parent of the install folder, so Setup does not start inside
      // the folder it removes.
      return new ProcessStartInfo(Path.Combine(folder, SetupName), "--uninstall") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)) };
    }
    public static string ShortcutTarget(string path) {
      if (!File.Exists(path)) return null;
      object shell = null, link = null;
      // Opening the existing .lnk through CreateShortcut only reads it. Any failure gives null,
      // and the finally block releases both COM objects.
      try { var type = Type.GetTypeFromProgID("WScript.Shell"); shell = Activator.CreateInstance(type); link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        return Convert.ToString(link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null));
      } catch { return null; } finally { if (link != null) Marshal.FinalReleaseComObject(link); if (shell != null) Marshal.FinalReleaseComObject(shell); }
    }
    public static bool IsOurShortcut(string path, string root) { return SamePath(ShortcutTarget(path), Path.Combine(root, ExeName)); }
    public static ProcessStartInfo ShowShortcut(string path) {
      if (!File.Exists(path) || !string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase)) throw new IOException("Create the desktop shortcut first, then try Show shortcut.");
      // /select makes Explorer open the folder with the shortcut highlighted.
      return new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "/select,\"" + Path.GetFullPath(path) + "\"") { UseShellExecute = true };
    }
    public static void Shortcut(string path, string root) {
      path = Path.GetFullPath(path); root = Path.GetFullPath(root);
      // This is captured before saving so the notification can report an update rather than a
      // creation.
      var existing = File.Exists(path);
      var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Team 357 Codex Usage Utility.lnk");
      // A private or packaged copy may still write shortcuts elsewhere, but not over the installed
      // desktop or Start Menu link.
      if ((SamePath(path, DesktopLink) || SamePath(path, startMenu)) && (IsPrivateCopy(root) || PackagedProcess())) throw new InvalidOperationException("Open Setup from Windows File Explorer to create the desktop shortcut. This test copy cannot replace your installed shortcut.");
      var exe = Path.Combine(root, ExeName);
      if (!File.Exists(exe)) throw new IOException("The utility executable is missing. Run Setup to repair the installation.");
      if (!Directory.Exists(Path.GetDirectoryName(path))) throw new IOException("Windows could not find the shortcut folder. Check that your desktop folder is available.");
      if (File.Exists(path)) {
        var target = ShortcutTarget(path);
        // An existing link is overwritten only if it points to this folder's executable or Setup.
        // A link whose target can't be read counts as foreign.
        var ownShortcut = SamePath(target, exe) || SamePath(target, Path.Combine(root, SetupName));
        if (!ownShortcut) throw new IOException("A different shortcut already uses this name. Rename it before creating the Team 357 shortcut.");
      }
      object shell = null, link = null;
      try {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        shell = Activator.CreateInstance(type);
        link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        var linkType = link.GetType();
        linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
        linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { root });
        linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(root, ShortcutIconName) });
        linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Codex usage, tokens, and computer status" });
        linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
      } finally {
        if (link != null) Marshal.FinalReleaseComObject(link);
        if (shell != null) Marshal.FinalReleaseComObject(shell);
      }
      // Reading the link back catches a save that silently failed or stored a different target.
      if (!IsOurShortcut(path, root)) throw new IOException("Windows did not save a working shortcut. Check that the desktop folder is writable, then try again.");
      // This reports the item as updated or created (0x2000 or 2), by path with a flush (0x1005),
      // so the desktop refreshes its icon.
      SHChangeNotify(existing ? 0x2000u : 2u, 0x1005u, path, IntPtr.Zero);
      // The containing folder is also notified with the same flags.
      SHChangeNotify(0x1000u, 0x1005u, Path.GetDirectoryName(path), IntPtr.Zero);
    }
  }
}
