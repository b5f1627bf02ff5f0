/*
 * Drives the launcher's form in-process for each scenario by setting its private install root
 * through reflection, then runs it with Application.Run until it closes. Before each run a test
 * writes an installed game and version file into a fresh temp folder and writes a manifest and
 * game file into the server's folder. Run hooks the Retry button's visibility to script the
 * failure path and reads the status label as the form closes. Tests then check the label, the
 * button states and the files left on disk.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DefendConquerLauncher;
using Xunit;

// Each job runs through the real Launcher, as Main runs it, against the stand-in update server
// (stubs/update-server, started before the tests) with a fresh folder as the install folder.
public class LauncherJobs : IDisposable {
  const string Url = "https://game-updates.example/v2/DefendConquer.exe";
  const string Zeros = "0000000000000000000000000000000000000000000000000000000000000000";
  /// <summary>
  /// Four levels up from the test output folder; files written here are what the server serves.
  /// </summary>
  static readonly string Www = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/update-server/www/v2");
  static readonly byte[] Game = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DefendConquer.exe"));
  /// <summary>
  /// Three bytes that differ from Game, so a test can tell whether the install was replaced.
  /// </summary>
  static readonly byte[] Old = { 1, 2, 3 };
  /// <summary>
  /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose deletes
  /// recursively.
  /// </summary>
  readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

  public void Dispose() => Directory.Delete(dir, true);
  string In(string name) => Path.Combine(dir, name);
  /// <summary>
  /// Lowercase hex without dashes, e.g. bytes AB 01 give "AB-01", then "ab01".
  /// </summary>
  static string Sha(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

  // Publishes a release on the stand-in server; a null version removes the manifest.
  static void Publish(string version, string sha, string url = Url, bool serveGame = true) {
    // With serveGame false, the manifest still points at a file the server no longer has, so the
    // download fails.
    if (serveGame) File.WriteAllBytes(Path.Combine(Www, "DefendConquer.exe"), Game); else File.Delete(Path.Combine(Www, "DefendConquer.exe"));
    // A null version removes the manifest, so the check gets a 404.
    if (version == null) File.Delete(Path.Combine(Www, "version.json"));
    else File.WriteAllText(Path.Combine(Www, "version.json"), new JavaScriptSerializer().Serialize(new Manifest { version = version, url = url, sha256 = sha }));
  }

  void Installed(byte[] game, string version) { File.WriteAllBytes(In("DefendConquer.exe"), game); File.WriteAllText(In("installed-version.txt"), version); }

  bool GameStarted() {
    // The game writes its marker relative to its working directory, so this only succeeds if it
    // ran in the install folder. It polls up to 100 times at 100 ms, about 10 seconds.
    for (int i = 0; i < 100 && !File.Exists(In("game-started.txt")); i++) System.Threading.Thread.Sleep(100);
    return File.Exists(In("game-started.txt"));
  }

  // Runs the launcher until it closes. The first time Retry is shown, onFail gets Retry and Play
  // offline; without it, or on a later failure, the launcher is closed. A watchdog closes a hung run.
  (string label, bool retry, bool play, bool closedItself) Run(Action<Button, Button> onFail = null) {
    var launcher = new Launcher();
    // Private field names must match Launcher's fields; otherwise GetField returns null and the
    // next call throws.
    FieldInfo Field(string name) => typeof(Launcher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
    // Set before Application.Run, so the launcher's first check already uses the temp folder.
    Field("root").SetValue(launcher, dir);
    Button retry = (Button)Field("retry").GetValue(launcher), play = (Button)Field("play").GetValue(launcher);
    // closedItself stays true unless the watchdog fires.
    var result = (label: "", retry: false, play: false, closedItself: true);
    retry.VisibleChanged += (s, e) => {
      // BeginInvoke runs the handler after the visibility change completes. Clearing onFail first
      // makes a second failure close the form.
      if (retry.Visible) launcher.BeginInvoke((Action)(() => { var then = onFail ?? ((r, p) => launcher.Close()); onFail = null; then(retry, play); }));
    };
    var watchdog = new Timer { Interval = 30000, Enabled = true };
    watchdog.Tick += (s, e) => { result.closedItself = false; launcher.Close(); };
    // Reads the label and buttons while the form still exists, and stops the watchdog so it cannot
    // fire afterwards.
    launcher.FormClosing += (s, e) => {
      watchdog.Dispose();
      (result.label, result.retry, result.play) = (((Label)Field("label").GetValue(launcher)).Text, retry.Visible, play.Visible);
    };
    Application.Run(launcher);
    return result;
  }

  [Fact]
  public void UpToDateStartsInstalledGameWithoutDownloading() {
    Installed(Game, "1.0.0");
    Publish("1.0.0", Sha(Game));
    var run = Run();
    Assert.Equal(("Up to date. Starting game...", true), (run.label, run.closedItself));
    Assert.True(GameStarted());
    // No backup or partial download is left when nothing was updated.
    Assert.False(File.Exists(In("DefendConquer.exe.bak")) || File.Exists(In("DefendConquer.exe.download")));
  }

  [Fact]
  public void UpdateInstallsNewerGameKeepsBackupAndStartsIt() {
    Installed(Old, "1.0.0");
    Publish("1.1.0", Sha(Game));
    var run = Run();
    Assert.Equal(("Updated. Starting game...", true), (run.label, run.closedItself));
    Assert.Equal(Game, File.ReadAllBytes(In("DefendConquer.exe")));
    Assert.Equal(Old, File.ReadAllBytes(In("DefendConquer.exe.bak")));
    Assert.Equal("1.1.0", File.ReadAllText(In("installed-version.txt")));
    Assert.True(GameStarted());
  }

  [Fact]
  public void ChecksumMismatchKeepsOldGame() {
    Installed(Old, "1.0.0");
    Publish("1.1.0", Zeros);
    var run = Run();
    Assert.Equal(("Update failed: Checksum mismatch; old game preserved", true, true), (run.label, run.retry, run.play));
    Assert.Equal(Old, File.ReadAllBytes(In("DefendConquer.exe")));
    Assert.Equal("1.0.0", File.ReadAllText(In("installed-version.txt")));
    // The rejected download is removed, not left beside the game.
    Assert.False(File.Exists(In("DefendConquer.exe.download")));
  }

  /// <summary>
  /// A null sha gives an invalid manifest. A non-https URL, another host or another path is
  /// untrusted. A null version leaves no manifest and yields the 404 message.
  /// </summary>
  [Theory]
  [InlineData("1.1.0", null, Url, "Invalid update manifest")]
  [InlineData("1.1.0", Zeros, "http://game-updates.example/v2/DefendConquer.exe", "Update URL not trusted")]
  [InlineData("1.1.0", Zeros, "https://other.example/v2/DefendConquer.exe", "Update URL not trusted")]
  [InlineData("1.1.0", Zeros, "https://game-updates.example/v1/DefendConquer.exe", "Update URL not trusted")]
  [InlineData("1.1.0", "00000000", Url, "Invalid SHA-256")]
  [InlineData("one", Zeros, Url, "Invalid release version")]
  [InlineData(null, Zeros, Url, "The remote server returned an error: (404) Not Found.")]
  public void BadManifestFailsWithItsReason(string version, string sha, string url, string reason) {
    Publish(version, sha, url);
    var run = Run();
    // After a failed check only Retry is offered, not Play offline.
    Assert.Equal(("Update check failed: " + reason, true, false), (run.label, run.retry, run.play));
  }

  [Fact]
  public void RetryRunsTheCheckAgain() {
    Publish(null, null);
    // Nothing is installed, so the second check downloads and installs.
    var run = Run((retry, play) => { Publish("1.0.0", Sha(Game)); retry.PerformClick(); });
    Assert.Equal(("Updated. Starting game...", true), (run.label, run.closedItself));
    Assert.True(GameStarted());
  }

  [Fact]
  public void PlayOfflineStartsInstalledGameAfterFailedDownload() {
    Installed(Game, "1.0.0");
    Publish("1.1.0", Sha(Game), serveGame: false);
    var run = Run((retry, play) => play.PerformClick());
    // Only the prefix is checked, since the rest is the download error's own message.
    Assert.StartsWith("Download failed: ", run.label);
    Assert.True(run.retry && run.play && run.closedItself && GameStarted());
  }
}
