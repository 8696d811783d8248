/*
 * Checks that the program, run as a child mono process for profile "updating", finds a newer zip
 * on the server and stages it in its update folder without installing it. The next start installs
 * the staged files and removes the zip, then ends and starts the program again. The built program
 * is copied to a temp folder first so the install replaces files there. A second test places a
 * pending zip while a Window runs in-process and expects it installed into Setup.Bin once the
 * window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace FenroRio.Tests {
  // A newer version found on the relay, staged, and installed when no window uses the files.
  public class UpdaterTests {
    static Process Run(string app, string data, string home, int proxy, int debug) {
      var p = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "FenroRio.exe") + "\" updating") {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
      p.EnvironmentVariables["XDG_DATA_HOME"] = data;
      p.EnvironmentVariables["HOME"] = home;
      p.EnvironmentVariables["http_proxy"] = p.EnvironmentVariables["https_proxy"] = "http://127.0.0.1:" + proxy;
      p.EnvironmentVariables["no_proxy"] = "127.0.0.1,localhost";
      p.EnvironmentVariables["FENRORIO_DEBUG_PORT"] = debug.ToString();
      return Process.Start(p);
    }

    /// <summary>
    /// True when a TCP connection to the port succeeds.
    /// </summary>
    static bool Listening(int port) {
      try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; }
    }

    [Fact]
    public void ANewerVersionIsStagedThenInstalledAtTheNextStart() {
      // A copy of the built program, so the install has a folder of its own to replace files in.
      var app = Setup.Temp();
      // && binds tighter than ||: FenroRio files other than tests, plus anything with WebView2 in
      // the name or ending in .so.
      foreach (var f in Directory.GetFiles(Setup.Bin).Where(f => f.Contains("FenroRio.") && !f.Contains("Tests") || f.Contains("WebView2") || f.EndsWith(".so")))
        File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
      foreach (var d in new[] { "ui", "splash" }) {
        Directory.CreateDirectory(Path.Combine(app, d));
        foreach (var f in Directory.GetFiles(Path.Combine(Setup.Bin, d))) File.Copy(f, Path.Combine(app, d, Path.GetFileName(f)));
      }
      var updates = Setup.Temp();
      // new.txt with "0.3" is the marker that proves the install; the config copy gives the zip a
      // real program file to replace.
      using (var zip = ZipFile.Open(Path.Combine(updates, "FenroRio-0.3.0.zip"), ZipArchiveMode.Create)) {
        using (var w = new StreamWriter(zip.CreateEntry("new.txt").Open())) w.Write("0.3");
        zip.CreateEntryFromFile(Path.Combine(app, "FenroRio.exe.config"), "FenroRio.exe.config");
      }
      var stand = Setup.Stand(updates: updates);
      string data = Setup.Temp(), home = Setup.Temp();
      // The child trusts the stand-in's certificate as the README's start does.
      var sync = new ProcessStartInfo("cert-sync", "--user --quiet \"" + Path.Combine(Setup.Bin, "welberen.tv.crt") + "\"") { UseShellExecute = false };
      sync.EnvironmentVariables["HOME"] = home;
      Process.Start(sync).WaitForExit();
      int debug = Setup.FreePort();
      var pending = Path.Combine(data, "Welberen", "Desktop", "update", "FenroRio-0.3.0.zip");
      Process first = null, second = null;
      try {
        first = Run(app, data, home, stand.Port, debug);
        // The first start stages the zip but leaves the folder untouched while it runs.
        Setup.Until(() => File.Exists(pending), 30000, "the pending update");
        Assert.False(File.Exists(Path.Combine(app, "new.txt")));
        // Killed so that no process holds the files when the next start installs.
        first.Kill();
        first.WaitForExit();

        second = Run(app, data, home, stand.Port, debug);
        // The installing start must end on its own; the program it starts again then opens the
        // same debug port.
        Assert.True(second.WaitForExit(30000), "the installing start did not end");
        Assert.Equal("0.3", File.ReadAllText(Path.Combine(app, "new.txt")));
        Assert.False(File.Exists(pending));
        // Started again, for the same profile.
        Setup.Until(() => Listening(debug), 30000, "the program started again");
        Assert.True(Directory.Exists(Path.Combine(data, "Welberen", "Desktop", "profiles", "updating")));
      } finally {
        stand.Stop();
        foreach (var p in new[] { first, second }) if (p != null && !p.HasExited) p.Kill();
        // Matches any process whose command line names the copied folder, including the restarted
        // program that first and second do not track.
        Process.Start("pkill", "-f \"" + app + "\"").WaitForExit();
      }
    }

    [Fact]
    public void AnUpdateThatBecomesPendingWhileTheWindowIsOpenIsInstalledWhenItCloses() {
      var stand = Setup.Stand();
      try {
        // The in-process window installs into the test's own folder, so the marker is deleted
        // first so a leftover from an earlier run cannot pass.
        string marker = Path.Combine(Setup.Bin, "installed-at-close.txt");
        File.Delete(marker);
        using (var w = new Window()) {
          var dir = Path.Combine(w.Data, "Welberen", "Desktop", "update");
          Directory.CreateDirectory(dir);
          using (var zip = ZipFile.Open(Path.Combine(dir, "FenroRio-0.3.0.zip"), ZipArchiveMode.Create))
          using (var s = new StreamWriter(zip.CreateEntry("installed-at-close.txt").Open())) s.Write("0.3");
          // Staged while the window is open, it must not be installed before the close.
          Assert.False(File.Exists(marker));
          w.Close();
        }
        Assert.True(File.Exists(marker));
        File.Delete(marker);
      } finally { stand.Stop(); }
    }
  }
}
