/*
 * A WinForms launcher that, once its window is shown, fetches a JSON manifest, compares its
 * version with the one recorded next to the executable, and either starts the game or downloads a
 * new copy. Check runs on the UI thread up to the download, which then continues asynchronously.
 * The completion handler passes the temporary file to Install, which verifies its SHA-256, swaps
 * it in with a backup and records the version, before StartGame runs it. Failures go through Fail,
 * which clears the busy flag and offers Retry and, when an executable already exists, Play
 * offline.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DefendConquerLauncher {
  /// <summary>
  /// Target of JavaScriptSerializer; the property names are spelled as the manifest's JSON keys.
  /// </summary>
  public class Manifest {
    public string version { get; set; }
    public string url { get; set; }
    public string sha256 { get; set; }
  }

  public class Launcher : Form {
    private const string ManifestUrl = "https://game-updates.example/v2/version.json";
    private const string GameFile = "DefendConquer.exe";
    private readonly Label label = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button retry = new Button();
    private readonly Button play = new Button();
    private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Set by Check and cleared only in Fail, so extra Retry clicks during a check or download
    /// return at once.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Keeps a reference to the running async download; the completion handler disposes it and
    /// clears this field.
    /// </summary>
    private WebClient _downloadClient;

    public Launcher() {
      Text = "Defend & Conquer - Launcher";
      Width = 475;
      Height = 185;
      StartPosition = FormStartPosition.CenterScreen;
      Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      label.Left = 20; label.Top = 18; label.Width = 420; label.Height = 35; label.Text = "Checking for updates...";
      progress.Left = 20; progress.Top = 62; progress.Width = 420; progress.Height = 22;
      retry.Left = 245; retry.Top = 98; retry.Width = 95; retry.Text = "Retry"; retry.Visible = false; retry.Click += (s,e) => Check();
      play.Left = 345; play.Top = 98; play.Width = 95; play.Text = "Play offline"; play.Visible = false; play.Click += (s,e) => StartGame();
      Controls.Add(label); Controls.Add(progress); Controls.Add(retry); Controls.Add(play);
      Shown += (s,e) => Check();
    }

    /// <summary>
    /// DoEvents lets the label repaint, because Check makes blocking network calls on the UI
    /// thread.
    /// </summary>
    private void Status(string message) { label.Text = message; Application.DoEvents(); }
    private void Fail(string message) {
      busy = false; progress.Style = ProgressBarStyle.Blocks;
      Status(message); retry.Visible = true;
      play.Visible = File.Exists(Path.Combine(root, GameFile));
    }

    private void Check() {
      if (busy) return;
      busy = true; retry.Visible = false; play.Visible = false; progress.Value = 0; Status("Checking for updates...");
      try {
        // OR-ing adds TLS 1.2 while keeping any protocols that are already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (var client = new WebClient()) {
          client.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store";
          client.Encoding = Encoding.UTF8;
          // The tick-count query string and the no-cache header both ask for a fresh manifest
          // instead of a cached copy.
          string json = client.DownloadString(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks);
          // Strips a leading byte-order mark, which would otherwise come before the opening brace.
          var manifest = new JavaScriptSerializer().Deserialize<Manifest>(json.TrimStart('\uFEFF'));
          if (manifest == null || string.IsNullOrWhiteSpace(manifest.version) || string.IsNullOrWhiteSpace(manifest.url) || string.IsNullOrWhiteSpace(manifest.sha256)) throw new Exception("Invalid update manifest");
          Uri download;
          // The URL must be absolute https on one fixed host and one fixed path; anything else
          // throws before a download starts.
          if (!Uri.TryCreate(manifest.url, UriKind.Absolute, out download) || download.Scheme != "https" || !string.Equals(download.Host, "game-updates.example", StringComparison.OrdinalIgnoreCase) || download.AbsolutePath != "/v2/DefendConquer.exe") throw new Exception("Update URL not trusted");
          if (manifest.sha256.Length != 64 || !Regex.IsMatch(manifest.sha256, "^[0-9a-fA-F]{64}$")) throw new Exception("Invalid SHA-256");
          Version release, installed;
          if (!Version.TryParse(manifest.version, out release)) throw new Exception("Invalid release version");
          string versionFile = Path.Combine(root, "installed-version.txt");
          // A missing or unparsable file counts as 0.0.0. A file holding "1.2" against release
          // "1.2.0" still downloads, because Version treats the unset build as -1.
          if (!Version.TryParse(File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "0.0.0", out installed)) installed = new Version(0,0,0);
          string game = Path.Combine(root, GameFile);
          // The download is skipped only when the executable exists and installed >= release, so a
          // missing executable forces a download.
          if (File.Exists(game) && installed >= release) { Status("Up to date. Starting game..."); StartGame(); return; }
          Status("Downloading version " + manifest.version + "...");
          string tmp = Path.Combine(root, GameFile + ".download");
          try {
            if (File.Exists(tmp)) File.Delete(tmp);
            var downloader = new WebClient();
            // Clamped to 0..100 because ProgressBar.Value throws outside its default range.
            downloader.DownloadProgressChanged += (s,e) => { progress.Value = Math.Max(0,Math.Min(100,e.ProgressPercentage)); label.Text = "Downloading update... " + e.ProgressPercentage + "%"; };
            downloader.DownloadFileCompleted += (s,e) => {
              downloader.Dispose();
              _downloadClient = null;
              if (e.Error != null || e.Cancelled) { Fail("Download failed: " + (e.Error == null ? "cancelled" : e.Error.Message)); return; }
              try { Install(tmp, game, versionFile, manifest); Status("Updated. Starting game..."); StartGame(); }
              catch (Exception update) { Fail("Update failed: " + update.Message); }
            };
            // Returns immediately; busy stays true until the completion handler runs Fail or
            // StartGame.
            downloader.DownloadFileAsync(download, tmp);
            _downloadClient = downloader;
          } catch {
            if (File.Exists(tmp)) File.Delete(tmp);
            throw;
          }
        }
      } catch (Exception ex) { Fail("Update check failed: " + ex.Message); }
    }

    private void Install(string tmp, string game, string versionFile, Manifest m) {
      string actual;
      // Formats the hash as lowercase hex without dashes, the same form as the 64-character
      // manifest value.
      using (var sha = SHA256.Create()) using (var stream = File.OpenRead(tmp)) actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
      // A mismatch deletes the download and leaves the installed game untouched.
      if (!string.Equals(actual, m.sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(tmp); throw new Exception("Checksum mismatch; old game preserved"); }
      string backup = game + ".bak";
      if (File.Exists(backup)) File.Delete(backup);
      try {
        // Replace moves the old executable to the backup path; on a first install Move is used and
        // no backup is made.
        if (File.Exists(game)) File.Replace(tmp, game, backup, true);
        else File.Move(tmp, game);
        // The version is recorded only after the executable is in place.
        File.WriteAllText(versionFile, m.version, Encoding.ASCII);
      } catch {
        // Puts the backup back when one exists; errors during this restore are swallowed so the
        // original exception is the one rethrown.
        if (File.Exists(backup)) { try { if (File.Exists(game)) File.Delete(game); File.Move(backup, game); } catch { } }
        throw;
      }
    }

    private void StartGame() {
      string game = Path.Combine(root, GameFile);
      if (!File.Exists(game)) { Fail("Game executable not installed."); return; }
      try {
        // The working directory is the launcher's folder; the launcher closes once the process has
        // started.
        Process.Start(new ProcessStartInfo(game) { WorkingDirectory = root, UseShellExecute = true });
        Close();
      } catch (Exception ex) { Fail("Could not launch game: " + ex.Message); }
    }

    [STAThread]
    public static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Launcher()); }
  }
}
