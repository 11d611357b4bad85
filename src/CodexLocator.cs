/*
 * Builds a list of up to 12 full paths to existing codex.exe files by probing, in a fixed order,
 * the folders of running processes with two given names, fixed folders under local application
 * data, global npm and pnpm package trees, editor extension folders, and then each PATH entry.
 * Every probe feeds the shared result list through Add, which keeps only existing files that are
 * not reparse points. AddDesktop checks fixed resources subpaths in a folder and in its app-*
 * subfolders, while AddTree walks subfolders to a bounded depth. Earlier probes survive the
 * duplicate removal and the cap, so the probing order sets priority.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galrazo {
  public static class CodexLocator {
    public static List<string> Candidates() {
      var result = new List<string>();
      // Several processes running from one folder are probed only once; the comparison ignores
      // case, as Windows paths do.
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      foreach (string name in new[] { "ChatGPT", "Codex" }) {
        System.Diagnostics.Process[] processes;
        // Listing processes can fail, so that name is skipped rather than ending the search.
        try { processes = System.Diagnostics.Process.GetProcessesByName(name); } catch { continue; }
        foreach (System.Diagnostics.Process process in processes) {
          using (process) {
            // Reading MainModule can throw, for example when access is denied, so such processes
            // are skipped.
            try {
              string directory = Path.GetDirectoryName(process.MainModule.FileName);
              if (seen.Add(directory))
                AddDesktop(result, directory);
            } catch {}
          }
        }
      }

      string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      foreach (string folder in new[] {
        Path.Combine(local, "Programs", "Codex"),
        Path.Combine(local, "Programs", "ChatGPT"),
        Path.Combine(local, "OpenAI", "Codex"),
        Path.Combine(local, "OpenAI", "ChatGPT")
      }) AddDesktop(result, folder);

      // Depth 3 checks the folder itself plus up to three levels of subfolders.
      AddTree(result, Path.Combine(local, "OpenAI", "Codex", "bin"), 3);

      string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      foreach (string folder in Directories(Path.Combine(roaming, "npm", "node_modules", "@openai"), "codex*"))
        AddTree(result, folder, 5);

      // Every subfolder of the pnpm global folder is treated as a root, and both its scoped
      // package folders and its .pnpm store entries are searched; store entries get the deeper
      // limit of 7.
      foreach (string root in Directories(Path.Combine(local, "pnpm", "global"), "*")) {
        foreach (string folder in Directories(Path.Combine(root, "node_modules", "@openai"), "codex*"))
          AddTree(result, folder, 5);
        foreach (string folder in Directories(Path.Combine(root, "node_modules", ".pnpm"), "@openai+codex*"))
          AddTree(result, folder, 7);
      }

      string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      foreach (string editor in new[] { ".vscode", ".vscode-insiders", ".cursor" }) {
        string extensions = Path.Combine(userProfile, editor, "extensions");
        foreach (string folder in Directories(extensions, "openai.chatgpt-*")) {
          AddTree(result, Path.Combine(folder, "bin"), 3);
          AddTree(result, Path.Combine(folder, "vendor"), 3);
        }
      }

      string path = Environment.GetEnvironmentVariable("PATH") ?? "";
      // PATH entries are split on the Windows separator, and surrounding whitespace and quotes are
      // removed.
      foreach (string folder in path.Split(';')) {
        string cleaned = folder.Trim().Trim('"');
        // Slashes are normalised and trailing backslashes dropped first, so
        // "C:/x/Microsoft/WindowsApps/" is skipped as well.
        if (string.IsNullOrWhiteSpace(cleaned) ||
            cleaned.Replace('/', '\\').TrimEnd('\\').EndsWith(@"\Microsoft\WindowsApps", StringComparison.OrdinalIgnoreCase))
          continue;
        try {
          string file = Path.Combine(cleaned, "codex.exe");
          // A PATH folder that has a resources subfolder is probed as an install folder; otherwise
          // only codex.exe directly inside it is checked.
          if (Directory.Exists(Path.Combine(cleaned, "resources"))) AddDesktop(result, cleaned);
          else Add(result, file);
        } catch {}
      }

      // Distinct keeps the first occurrence, so the higher-priority source wins before the 12-item
      // cap.
      return result.Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
    }

    public static IEnumerable<string> DesktopCandidates(string folder) {
      return new[] {
        Path.Combine(folder, "resources", "codex.exe"),
        Path.Combine(folder, "app", "resources", "codex.exe"),
        Path.Combine(folder, "resources", "codex", "codex.exe")
      };
    }

    static void AddDesktop(List<string> result, string folder) {
      if (string.IsNullOrEmpty(folder)) return;
      foreach (string candidate in DesktopCandidates(folder)) Add(result, candidate);
      // Version folders come newest first, as ordered by Directories.
      foreach (string version in Directories(folder, "app-*"))
        foreach (string candidate in DesktopCandidates(version)) Add(result, candidate);
    }

    static void Add(List<string> result, string file) {
      try {
        // GetFullPath normalises the path so that the final case-insensitive Distinct can match
        // duplicates.
        if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
          result.Add(Path.GetFullPath(file));
      } catch {}
    }

    static string[] Directories(string folder, string pattern) {
      // Newest first by last write time, at most 24; a missing or unreadable folder yields an
      // empty array, so callers need no existence check.
      try { return Directory.GetDirectories(folder, pattern).OrderByDescending(Directory.GetLastWriteTimeUtc).Take(24).ToArray(); }
      catch { return new string[0]; }
    }

    static void AddTree(List<string> result, string folder, int depth) {
      // The 24 limit counts every result already gathered, not just this tree, so later walks stop
      // early once the list is full.
      if (depth < 0 || result.Count >= 24) return;
      Add(result, Path.Combine(folder, "codex.exe"));
      foreach (string child in Directories(folder, "*")) {
        // Reparse-point subfolders are not followed, which keeps junction loops from recursing.
        try { if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) AddTree(result, child, depth - 1); }
        catch {}
      }
    }
  }
}
