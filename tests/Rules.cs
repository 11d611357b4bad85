/*
 * Checks rules that need no server: strict update manifest parsing and download verification,
 * install state detection, window layout, drive roots, finding codex.exe, and RPC error wording.
 * Folder gives a test its own uniquely named temp folder, so tests never share files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

// The Codex and locator tests set process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galrazo.UnitTests {
  public class Rules {
    static string Folder() { string folder = Path.Combine(Path.GetTempPath(), "galrazo-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }
    /// <summary>
    /// Every field is valid by default, so a bad case overrides one field. Schema and bytes go in
    /// unquoted, which lets a case pass a quoted string such as "+5".
    /// </summary>
    static string Manifest(string schema = "1", string platform = "windows-x64", string version = "1.2.3", string hash = null, string bytes = "5") {
      return "{\"schemaVersion\":" + schema + ",\"platform\":\"" + platform + "\",\"version\":\"" + version + "\",\"sha256\":\"" + (hash ?? new string('a', 64)) + "\",\"bytes\":" + bytes + "}";
    }

    [Fact]
    public void UpdateManifestIsParsedStrictlyAndTheDownloadVerified() {
      var release = UpdateRelease.Parse(Manifest(version: "0.5.0"));
      Assert.Equal(new Version(0, 5, 0), release.Version);
      // Versions compare part by part as numbers: 0.5.0 is newer than 0.4.15, while an equal or
      // higher installed version is not older.
      Assert.True(release.IsNewerThan("0.4.15"));
      Assert.False(release.IsNewerThan("0.5.0"));
      Assert.False(release.IsNewerThan("1.0.0"));
      // Each rejected manifest differs from a good one in one way: a later schema, another
      // platform, a leading zero, a two-part version, a short hash, a size that is zero, over
      // MaxBytes, negative or quoted, missing fields, or text that is not JSON.
      foreach (string bad in new[] { Manifest(schema: "2"), Manifest(platform: "windows-arm64"), Manifest(version: "1.02.3"), Manifest(version: "1.2"),
        Manifest(hash: "abc"), Manifest(bytes: "0"), Manifest(bytes: (UpdateRelease.MaxBytes + 1).ToString()), Manifest(bytes: "-5"), Manifest(bytes: "\"+5\""), "{}", "not json" })
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(bad));
      string file = Path.Combine(Folder(), "setup.exe");
      File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5 });
      string hash;
      // BitConverter gives upper-case hex pairs joined by dashes, and removing the dashes leaves
      // the 64-character digest.
      using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
      UpdateRelease.Parse(Manifest(hash: hash)).Verify(file);
      // A matching hash with the wrong size (6 against 5 bytes) must fail, and so must the right
      // size with the default all-'a' hash.
      Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Manifest(hash: hash, bytes: "6")).Verify(file));
      Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Manifest()).Verify(file));
    }

    [Fact]
    public void InstallationStateFollowsFolderAndSetup() {
      string root = Folder();
      // Detect gets a folder, the install root and a file-exists test. A folder under
      // AppData\Local\Packages is a private copy. Any other folder that is not the root is
      // portable. The root is Installed only when SetupName exists there, and otherwise it needs
      // repair.
      Assert.Equal(InstallationState.PrivateCopy, Installation.Detect(@"C:\Users\me\AppData\Local\Packages\app\Galrazo", root, path => true));
      Assert.Equal(InstallationState.Portable, Installation.Detect(Folder(), root, path => true));
      Assert.Equal(InstallationState.NeedsRepair, Installation.Detect(root, root, path => false));
      Assert.Equal(InstallationState.Installed, Installation.Detect(root, root, path => path == Path.Combine(root, Installation.SetupName)));
      string notLink = Path.Combine(root, "shortcut.txt");
      File.WriteAllText(notLink, "");
      // ShowShortcut throws IOException for a file that is not a .lnk and for a .lnk that does not
      // exist.
      Assert.Throws<IOException>(() => Installation.ShowShortcut(notLink));
      Assert.Throws<IOException>(() => Installation.ShowShortcut(Path.Combine(root, "missing.lnk")));
    }

    [Fact]
    public void LayoutClampsWidthAndScrollsDrivesWhenHeightRunsOut() {
      // Width is clamped: 900 gives 520 and 100 gives 400. On a screen 300 wide, 448 becomes 300,
      // so the screen width wins over the 400 minimum.
      Assert.Equal(520, HardwareLayout.Calculate(900, 1920, 1080, 3, true).Width);
      Assert.Equal(400, HardwareLayout.Calculate(100, 1920, 1080, 3, true).Width);
      Assert.Equal(300, HardwareLayout.Calculate(448, 300, 1080, 3, false).Width);
      var roomy = HardwareLayout.Calculate(400, 1920, 1080, 3, false);
      Assert.False(roomy.ScrollDrives);
      // With room to spare, the drives take the heading plus one row each, three rows here, and do
      // not scroll.
      Assert.Equal(HardwareLayout.DriveHeadingHeight + 3 * HardwareLayout.DriveRowHeight, roomy.DriveHeight);
      // On a screen 480 high, the drive area shrinks and scrolls so that the whole layout fits
      // within 480.
      var tight = HardwareLayout.Calculate(400, 1920, 480, 3, true);
      Assert.True(tight.ScrollDrives);
      Assert.True(tight.DriveHeight < roomy.DriveHeight);
      Assert.True(tight.Height <= 480);
    }

    [Fact]
    public void DriveRootAcceptsOnlyADriveLetter() {
      // Root turns a drive letter, with or without trailing backslashes, into an upper-case
      // letter, a colon and one backslash.
      Assert.Equal(@"C:\", DriveNavigation.Root("c:"));
      Assert.Equal(@"D:\", DriveNavigation.Root(@"D:\\"));
      Assert.Equal(@"E:\", DriveNavigation.Root(@"e:\"));
      // Empty, null, a letter without a colon, a digit as the drive and a full path each throw
      // ArgumentException.
      foreach (string bad in new[] { "", null, "C", "1:", @"C:\Windows" })
        Assert.Throws<ArgumentException>(() => DriveNavigation.Root(bad));
      // Ready returns false for a digit drive rather than throwing.
      Assert.False(DriveNavigation.Ready("1:"));
    }

    [Fact]
    public void LocatorFindsCodexOnceThroughSeveralSources() {
      // Creates an empty codex.exe at Programs\Codex\resources under the temp folder, which then
      // serves as XDG_DATA_HOME.
      string data = Folder(), install = Path.Combine(data, "Programs", "Codex"), file = Path.Combine(install, "resources", "codex.exe");
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      File.WriteAllText(file, "");
      // The old values are saved so that finally restores them even when the assertion fails. A
      // null old value removes the variable.
      string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), oldPath = Environment.GetEnvironmentVariable("PATH");
      try {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // A PATH folder with a resources subfolder is searched as a desktop install too.
        Environment.SetEnvironmentVariable("PATH", "\"" + install + "\";" + oldPath);
        // The file can be reached through both XDG_DATA_HOME and the quoted PATH entry, yet it
        // must be listed exactly once.
        Assert.Single(CodexLocator.Candidates(), path => path == Path.GetFullPath(file));
      } finally {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
        Environment.SetEnvironmentVariable("PATH", oldPath);
      }
    }

    [Fact]
    public void RpcErrorsDescribeSignInBeforeTheirCode() {
      // On account/read, codes 403, 429 and 401 all count as a sign-in failure and share one
      // message, whatever the server text is, including null.
      foreach (var error in new[] { new CodexRpcError(403, "account/read", "Not logged in"), new CodexRpcError(429, "account/read", "Token expired"), new CodexRpcError(401, "account/read", null) }) {
        Assert.True(error.Authentication);
        Assert.Equal("Codex could not use its saved ChatGPT sign-in.", error.Message);
      }
      // For other methods the code picks the message: -32601 names the unsupported method, 429
      // mentions rate limiting and 403 mentions permissions.
      Assert.Contains("does not support account/usage/read", new CodexRpcError(-32601, "account/usage/read", "method not found").Message);
      Assert.Contains("limiting requests", new CodexRpcError(429, "account/rateLimits/read", "slow down").Message);
      Assert.Contains("permissions", new CodexRpcError(403, "account/rateLimits/read", "forbidden").Message);
      // Any other code falls back to a message that names the method and the code and says it will
      // retry.
      var other = new CodexRpcError(-32000, "account/rateLimits/read", "boom");
      Assert.False(other.Authentication);
      Assert.Equal("Codex could not complete account/rateLimits/read (error -32000). Retrying automatically.", other.Message);
    }
  }
}
