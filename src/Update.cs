/*
 * Checks for, downloads, verifies and launches an installer update. Check fetches a small JSON
 * manifest, and UpdateRelease.Parse turns it into a version, an exact byte count and a SHA-256
 * hash. Download streams the installer into a partial file in an update-cache folder, verifies it,
 * renames it to the installer path, passes it to WindowsDownloadTrust.Save and verifies it again.
 * Installer re-verifies before returning launch information, so callers use the same release
 * through Check, Download and then Installer. Both transfers go through Fetch, which rejects
 * redirects, any status other than 200 and oversized bodies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Galrazo {
  public sealed class UpdateRelease {
    public const string BaseUrl = "https://galrazo.example/utility-lab/codex-usage-utility/downloads/";
    public const string ManifestUrl = BaseUrl + "windows-latest.json";
    /// <summary>
    /// 100 MiB, or 104,857,600 bytes, is the largest byte count a manifest may declare.
    /// </summary>
    public const long MaxBytes = 100L * 1024 * 1024;

    public readonly Version Version;
    public readonly long Bytes;
    public readonly string Sha256;

    UpdateRelease(Version version, long bytes, string hash) { Version = version; Bytes = bytes; Sha256 = hash; }
    /// <summary>
    /// Only the version varies, so 1.4.0 yields a name ending in "Setup-1.4.0.exe" under BaseUrl.
    /// </summary>
    public string Url { get { return BaseUrl + "Galrazo-Codex-Usage-Utility-Setup-" + Version.ToString(3) + ".exe"; } }

    /// <summary>
    /// new Version throws on a malformed string; a missing component counts as -1, so 1.4.0 is
    /// newer than "1.4".
    /// </summary>
    public bool IsNewerThan(string installed) { return Version.CompareTo(new Version(installed)) > 0; }

    public static UpdateRelease Parse(string json) {
      try {
        // The 16384 cap matches the limit Check passes to Fetch.
        if (json == null || json.Length > 16384) throw new FormatException();
        var serializer = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 8 };
        // The dictionary indexer throws on a missing key, and the catch below turns that into the
        // generic error.
        var data = serializer.DeserializeObject(json) as Dictionary<string, object>;
        if (data == null || Convert.ToString(data["schemaVersion"], CultureInfo.InvariantCulture) != "1" ||
            Convert.ToString(data["platform"]) != "windows-x64") throw new FormatException();
        string version = Convert.ToString(data["version"]);
        string hash = Convert.ToString(data["sha256"]);
        // Each version part is 0 or 1 to 9999 with no leading zero, so "1.12.0" passes while
        // "01.2.3" and "1.2" fail; the hash must be exactly 64 hex digits.
        if (!Regex.IsMatch(version ?? "", @"\A(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\z") ||
            !Regex.IsMatch(hash ?? "", @"\A[0-9a-fA-F]{64}\z")) throw new FormatException();
        long bytes;
        // NumberStyles.None rejects signs, whitespace and separators, and the value must lie
        // between 1 and MaxBytes.
        if (!long.TryParse(Convert.ToString(data["bytes"], CultureInfo.InvariantCulture), NumberStyles.None,
                           CultureInfo.InvariantCulture, out bytes) || bytes < 1 || bytes > MaxBytes) throw new FormatException();
        // The hash is lowercased to match the lowercase hex that Verify computes.
        return new UpdateRelease(new Version(version), bytes, hash.ToLowerInvariant());
      } catch (Exception ex) when (!(ex is OutOfMemoryException)) {
        throw new InvalidDataException("The update information could not be verified. Try again later.");
      }
    }

    public void Verify(string file) {
      var info = new FileInfo(file);
      // The size and reparse-point checks run before hashing, so a wrong file fails without being
      // read.
      if (!info.Exists || info.Length != Bytes || (info.Attributes & FileAttributes.ReparsePoint) != 0)
        throw new InvalidDataException("The update download is incomplete. Nothing was installed.");
      using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read))
      using (SHA256 sha = SHA256.Create()) {
        // BitConverter yields "AB-CD-..."; removing the dashes and lowercasing gives the same
        // 64-character form that Parse stores.
        string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        if (actual != Sha256) throw new InvalidDataException("The update failed its integrity check. Nothing was installed.");
      }
    }
  }

  public sealed class UpdateService {
    readonly string folder;

    public string InstallerPath { get { return Path.Combine(folder, "Galrazo Update Setup.exe"); } }
    string PartialPath { get { return Path.Combine(folder, "download.part"); } }

    public UpdateService(string dataFolder) {
      folder = Path.Combine(Path.GetFullPath(dataFolder), "update-cache");
    }

    /// <summary>
    /// Refuses to write when the cache folder, or either cache file, is a reparse point.
    /// </summary>
    void PrepareFolder() {
      Directory.CreateDirectory(folder);
      if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
        throw new IOException("The update folder is not a regular local folder.");
      foreach (string path in new[] { PartialPath, InstallerPath })
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
          throw new IOException("The update cache contains a redirected file.");
    }

    /// <summary>
    /// Best effort: files older than 14 days are deleted, and any error is ignored.
    /// </summary>
    public void Prune() {
      try {
        if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return;
        foreach (string path in new[] { PartialPath, InstallerPath })
          if (File.Exists(path) && File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-14)) File.Delete(path);
      } catch { }
    }

    static async Task Fetch(string url, Stream target, long limit, CancellationToken cancellation) {
      // This setting is process-wide and affects every later request in the process.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
        // The linked token fires on caller cancellation or after 20 s for the manifest, or 90 s
        // for any other URL.
        timeout.CancelAfter(url == UpdateRelease.ManifestUrl ? 20000 : 90000);
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        // With redirects off and the ResponseUri check below, a response from any other address is
        // rejected.
        request.AllowAutoRedirect = false;
        request.UseDefaultCredentials = false;
        request.UserAgent = "Galrazo-Codex-Usage-Utility/" + Product.Version;
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        // Registering Abort lets the timeout interrupt GetResponseAsync, which takes no token.
        using (timeout.Token.Register(request.Abort)) {
          timeout.Token.ThrowIfCancellationRequested();
          using (HttpWebResponse response = (HttpWebResponse)(await request.GetResponseAsync().ConfigureAwait(false))) {
            // ContentLength is -1 when unknown and passes this test; the running total below still
            // enforces the limit.
            if (response.StatusCode != HttpStatusCode.OK || response.ResponseUri.AbsoluteUri != url || response.ContentLength > limit)
              throw new InvalidDataException("The update server returned an unexpected download. Nothing was installed.");
            using (Stream source = response.GetResponseStream()) {
              var buffer = new byte[32768];
              long total = 0;
              int read;
              while ((read = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0) {
                total += read;
                // With the manifest limit of 16384, receiving a 16385th byte throws before that
                // chunk is written.
                if (total > limit) throw new InvalidDataException("The update download exceeded its expected size.");
                await target.WriteAsync(buffer, 0, read, timeout.Token).ConfigureAwait(false);
              }
            }
          }
        }
      }
    }

    public async Task<UpdateRelease> Check(CancellationToken cancellation) {
      using (var json = new MemoryStream()) {
        await Fetch(UpdateRelease.ManifestUrl, json, 16384, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        return UpdateRelease.Parse(Encoding.UTF8.GetString(json.ToArray()));
      }
    }

    public async Task<string> Download(UpdateRelease release, CancellationToken cancellation) {
      PrepareFolder();
      try {
        // FileMode.Create truncates any leftover partial file.
        using (var file = new FileStream(PartialPath, FileMode.Create, FileAccess.Write, FileShare.None, 32768, true))
          await Fetch(release.Url, file, release.Bytes, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        // Only a file of the exact size and hash is moved to the installer path.
        release.Verify(PartialPath);
        // File.Move fails if the target exists, so the old installer is deleted first.
        if (File.Exists(InstallerPath)) File.Delete(InstallerPath);
        File.Move(PartialPath, InstallerPath);
        await Task.Run(() => WindowsDownloadTrust.Save(InstallerPath, release.Url), cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        // Hashing again after Save runs catches any change to the file before its path is
        // returned.
        release.Verify(InstallerPath);
        return InstallerPath;
      } catch {
        // On any failure, including cancellation, no installer is left behind; the bare throw
        // keeps the original exception.
        try { if (File.Exists(InstallerPath)) File.Delete(InstallerPath); } catch { }
        throw;
      } finally {
        // The partial file is removed whether or not the download succeeded.
        try { if (File.Exists(PartialPath)) File.Delete(PartialPath); } catch { }
      }
    }

    public ProcessStartInfo Installer(UpdateRelease release) {
      // Re-verifies right before launch because the cached file may have changed since Download.
      release.Verify(InstallerPath);
      return new ProcessStartInfo(InstallerPath) { UseShellExecute = true };
    }
  }
}
