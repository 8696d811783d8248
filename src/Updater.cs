using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenroRio {
  // Finds a newer version on the relay, stages it in the data folder's update\ once its SHA-256
  // matches, and installs it over the program's folder when no window is using the files.
  internal static class Updater {
    private static int started;

    private static String Folder() { return Path.Combine(Program.DataDir(), "update"); }

    // Asks the relay once, off the window's thread; any failure leaves nothing pending.
    internal static void Start() {
      if (Interlocked.Exchange(ref started, 1) == 1) return;
      new Thread(delegate() {
        try { Check(); } catch (Exception) { }
      }) { IsBackground = true, Name = "welberen-update" }.Start();
    }

    private static void Check() {
      int status;
      String body = Account.Call("GET", Account.Relay + "/desktop/latest", null, null, out status);
      if (status != 200 || body == null) return;
      Dictionary<String, Object> latest = new JavaScriptSerializer().Deserialize<Dictionary<String, Object>>(body);
      Version offered;
      if (!Version.TryParse(latest["version"] as String ?? "", out offered)
        || offered <= Assembly.GetExecutingAssembly().GetName().Version) return;
      Uri url;
      // Only the relay's own files are taken.
      if (!Uri.TryCreate(latest["url"] as String ?? "", UriKind.Absolute, out url)
        || !url.AbsoluteUri.StartsWith(Account.Relay + "/")) return;
      String dir = Folder(), name = Path.GetFileName(url.AbsolutePath), part = Path.Combine(dir, name + ".part");
      Directory.CreateDirectory(dir);
      HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
      r.UserAgent = Account.Agent;
      r.Timeout = 30000; r.ReadWriteTimeout = 60000;
      using (HttpWebResponse res = (HttpWebResponse)r.GetResponse())
      using (Stream from = res.GetResponseStream())
      using (FileStream to = File.Create(part))
        from.CopyTo(to);
      String hash;
      using (SHA256 sha = SHA256.Create()) using (FileStream f = File.OpenRead(part))
        hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
      if (!String.Equals(hash, latest["sha256"] as String, StringComparison.OrdinalIgnoreCase)) { File.Delete(part); return; }
      // Only a checked file gets a .zip name: that is what is pending.
      foreach (String old in Directory.GetFiles(dir, "*.zip")) File.Delete(old);
      File.Move(part, Path.Combine(dir, name));
    }

    // Installs a pending update over the program's folder; true once installed. With restart, the
    // program is started again with the same arguments.
    internal static bool InstallPending(bool restart) {
      String app = AppDomain.CurrentDomain.BaseDirectory;
      // Files set aside by an earlier install are no longer in use.
      foreach (String old in Directory.GetFiles(app, "*.old", SearchOption.AllDirectories)) {
        try { File.Delete(old); } catch (Exception) { }
      }
      String zip = Directory.Exists(Folder()) ? Directory.GetFiles(Folder(), "*.zip").FirstOrDefault() : null;
      if (zip == null) return false;
      try {
        using (ZipArchive a = ZipFile.OpenRead(zip)) {
          foreach (ZipArchiveEntry e in a.Entries) {
            if (e.Name == "") continue;
            String to = Path.GetFullPath(Path.Combine(app, e.FullName));
            if (!to.StartsWith(app)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            if (File.Exists(to)) {
              // A file in use cannot be deleted, but it can be renamed aside.
              try { File.Delete(to); }
              catch (Exception) {
                if (File.Exists(to + ".old")) File.Delete(to + ".old");
                File.Move(to, to + ".old");
              }
            }
            e.ExtractToFile(to);
          }
        }
      } catch (Exception) {
        try { File.Delete(zip); } catch (Exception) { }
        return false;
      }
      File.Delete(zip);
      if (restart) {
        String[] args = Environment.GetCommandLineArgs();
        Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location,
          String.Join(" ", args.Skip(1).Select(x => "\"" + x + "\""))) { UseShellExecute = false });
      }
      return true;
    }
  }
}
