using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FenroRio {
  internal static class Program {
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int RegisterWindowMessage(String name);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int pid);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SetCurrentProcessExplicitAppUserModelID(String id);

    internal static String DataDir() {
      String d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welberen", "Desktop");
      Directory.CreateDirectory(d);
      return d;
    }

    [STAThread] internal static void Main(String[] args) {
      // Gives the process the app's identity for the taskbar.
      try { SetCurrentProcessExplicitAppUserModelID("tv.welberen.desktop"); } catch (Exception) { }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      String profile = args.Length > 0 && args[0].Length > 0 ? args[0] : "default";
      // One window per profile: a second start asks the running one to show itself.
      bool first;
      // Local\ keeps the lock per session; holding it until Run returns is what makes later starts
      // see first as false.
      using (Mutex mutex = new Mutex(true, "Local\\FenroRio" + Scope(profile), out first)) {
        if (!first) {
          // -1 lets any process take the foreground, so the running window may bring itself
          // forward when it gets the message.
          AllowSetForegroundWindow(-1);
          // 0xFFFF is HWND_BROADCAST, so every top-level window gets the registered message.
          PostMessage((IntPtr)0xFFFF, Program.ShowMessage(profile), IntPtr.Zero, IntPtr.Zero);
          return;
        }
        // Runs before any window exists, so files are not in use while being replaced.
        if (Updater.InstallPending(true)) return;   // replacing files right now: start again right away
        Updater.Start();
        Application.Run(new MainWindow(profile));
        // Keeps the mutex alive for the whole run of the window.
        GC.KeepAlive(mutex);
      }
      // Runs after the mutex is released, so a new start is not refused while the install
      // finishes.
      Updater.InstallPending(false);              // replacement after closing
    }

    // The message a second start broadcasts to bring the running window forward.
    internal static int ShowMessage(String profile) { return RegisterWindowMessage("FenroRioShow" + Scope(profile)); }
    // The installed app has one lock and message per user; the test instance narrows them
    // to its profile, so it can run alongside.
    private static String Scope(String profile) {
      return Environment.GetEnvironmentVariable("FENRORIO_TEST") == "1" ? "-" + MainWindow.Safe(profile) : "";
    }

    // The folder the page is served from: FENRORIO_UI when set and it holds a page,
    // otherwise `ui` next to the program.
    internal static String UiFolder() {
      // The override is skipped when unset or when it lacks index.html; null means neither folder
      // holds a page.
      foreach (String c in new String[] { Environment.GetEnvironmentVariable("FENRORIO_UI"),
          Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui") })
        if (!String.IsNullOrEmpty(c) && File.Exists(Path.Combine(c, "index.html"))) return c;
      return null;
    }
  }
}
