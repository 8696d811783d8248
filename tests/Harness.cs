using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenroRio.Tests {
  // What every test shares: its own data folder (XDG_DATA_HOME), the Welberen stand-in server as
  // the proxy for everything but the loopback, and its certificate trusted.
  static class Setup {
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static Setup() {
      Environment.SetEnvironmentVariable("FENRORIO_TEST", "1");
      ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) =>
        cert != null && cert.Subject == "CN=welberen.tv";
    }

    internal static string Temp() {
      var d = Path.Combine(Path.GetTempPath(), "fenrorio-" + Guid.NewGuid().ToString("N").Substring(0, 8));
      Directory.CreateDirectory(d);
      return d;
    }

    // A fresh data folder for the program.
    internal static string Data() {
      var d = Temp();
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", d);
      return d;
    }

    internal static int FreePort() {
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }

    internal static void Until(Func<bool> done, int ms = 10000, string what = "condition") {
      var end = DateTime.UtcNow.AddMilliseconds(ms);
      while (!done()) {
        if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
        Thread.Sleep(50);
      }
    }

    // The stand-in as the proxy for every request that is not for the loopback.
    internal static Welberen.Server Stand(string library = null, string updates = null) {
      var s = new Welberen.Server(library ?? Temp(), "home",
        new Dictionary<string, string> { { "ann@example.com", "secret" } }, updates, Bin);
      s.Start();
      WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + s.Port, true, new[] { @"^127\.0\.0\.1$", "^localhost$" });
      return s;
    }

    // A request to the window's loopback server, with its key cookie unless told otherwise.
    internal static HttpWebResponse Ask(string url, string method = "GET", string body = null, string cookie = null,
        string range = null, string host = null) {
      var r = (HttpWebRequest)WebRequest.Create(url);
      r.Method = method;
      r.Proxy = null;
      r.AllowAutoRedirect = false;
      if (cookie != null) r.Headers["Cookie"] = cookie;
      if (host != null) r.Host = host;
      if (range != null) r.AddRange(long.Parse(range));
      if (body != null) {
        var b = Encoding.UTF8.GetBytes(body);
        r.ContentType = "application/json";
        using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
      }
      try { return (HttpWebResponse)r.GetResponse(); }
      catch (WebException e) { if (e.Response == null) throw; return (HttpWebResponse)e.Response; }
    }

    internal static string Text(HttpWebResponse r) {
      using (r) using (var rd = new StreamReader(r.GetResponseStream())) return rd.ReadToEnd();
    }
  }

  // A window made and run as Program.Main does, its page played through the WebView2 stand-in's
  // debugging port.
  sealed class Window : IDisposable {
    internal readonly string Data, Profile;
    internal MainWindow Form;
    internal WebView2 Web;
    readonly ManualResetEvent ended = new ManualResetEvent(false);
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    TcpClient tool;
    StreamWriter to;
    Control own;

    internal Window(string profile = "test", string data = null) {
      Profile = profile;
      Data = data ?? Setup.Data();
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
      int port = Setup.FreePort();
      Environment.SetEnvironmentVariable("FENRORIO_DEBUG_PORT", port.ToString());
      var before = Application.OpenForms.OfType<MainWindow>().ToList();
      Exception failed = null;
      var thread = new Thread(() => {
        try {
          // Mono's WinForms posts every SynchronizationContext.Post to one control, made on the
          // first thread that ran a window; each window's thread gets it made anew.
          var marshal = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
          if (marshal != null) { own = new Control(); own.CreateControl(); marshal.SetValue(null, own); }
          Program.Main(new[] { profile });
        } catch (Exception e) { failed = e; }
        finally { ended.Set(); }
      });
      thread.SetApartmentState(ApartmentState.STA);
      thread.IsBackground = true;
      thread.Start();
      Setup.Until(() => {
        if (failed != null) throw new Exception("the program failed", failed);
        return Application.OpenForms.OfType<MainWindow>().Any(f => !before.Contains(f));
      }, 20000, "the window");
      Form = Application.OpenForms.OfType<MainWindow>().First(f => !before.Contains(f));
      Web = Form.Controls.OfType<WebView2>().First();
      Setup.Until(() => {
        try { tool = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; }
      }, 20000, "the debugging port");
      to = new StreamWriter(tool.GetStream()) { AutoFlush = true, NewLine = "\n" };
      var from = new StreamReader(tool.GetStream());
      new Thread(() => {
        try { string l; while ((l = from.ReadLine()) != null) lines.Add(l); } catch (Exception) { }
      }) { IsBackground = true }.Start();
      // Mono drops the handle of a form that hides its taskbar button while it loads (offscreen)
      // and, unlike Windows, makes none anew: the window's thread makes it here, and the page is
      // asked for again.
      if (own != null && !(bool)own.Invoke(new Func<bool>(() => Form.IsHandleCreated))) {
        own.Invoke(new Func<IntPtr>(() => Form.Handle));
        var at = (Uri)own.Invoke(new Func<Uri>(() => Web.Source));
        if (at != null) Send("navigate " + at.AbsoluteUri);
      }
      try { Setup.Until(() => On(() => Web.CoreWebView2 != null && Web.CoreWebView2.DocumentTitle == "Welberen"), 20000, "the page"); }
      catch (TimeoutException) { throw new TimeoutException("page " + On(() => Web.Source + " [" + (Web.CoreWebView2 == null ? "no core" : Web.CoreWebView2.DocumentTitle) + "] " + Form.Text + " " + Form.Visible)); }
    }

    internal T On<T>(Func<T> f) { return (T)Form.Invoke(f); }
    internal void On(Action a) { Form.Invoke(a); }

    internal string Origin { get { return On(() => Web.Source.GetLeftPart(UriPartial.Authority)); } }
    internal string Key {
      get { return On(() => Web.CoreWebView2.CookieManager.GetCookiesAsync(Origin).Result.First(c => c.Name == "welberen-desk").Value); }
    }
    internal string Cookie { get { return "welberen-desk=" + Key; } }

    // What the page does, as the stand-in's debugging port takes it.
    internal void Send(string line) { to.WriteLine(line); }

    // A key pressed while the window has the focus.
    internal void Press(Keys key) {
      var down = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
      On(() => { down.Invoke(Form, new object[] { new KeyEventArgs(key) }); });
    }

    // The next line the program wrote back that matches.
    internal string Next(Func<string, bool> match, int ms = 10000) {
      var end = DateTime.UtcNow.AddMilliseconds(ms);
      string l, seen = "";
      while (lines.TryTake(out l, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds))) {
        if (match(l)) return l;
        seen += "\n" + l;
      }
      throw new TimeoutException("no line from the program matched; passed by:" + seen);
    }

    // The close button, answered in the dialog it opens with the button of that text.
    bool closed;
    internal void Close(string answer = "Close") {
      closed = answer == "Close";
      // The title buttons never take the focus, so PerformClick passes them by: the click is raised as
      // a press of the mouse raises it.
      var click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
      Form.BeginInvoke(new Action(() => click.Invoke(Form.Controls.OfType<Button>().First(b => b.Text == "✕"), new object[] { EventArgs.Empty })));
      Form box = null;
      Setup.Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Welberen" && !(f is MainWindow))) != null,
        10000, "the close prompt");
      Setup.Until(() => (bool)box.Invoke(new Func<bool>(() => box.Visible)), 10000, "the close prompt shown");
      box.Invoke(new Action(() => box.Controls.OfType<Button>().First(b => b.Text == answer).PerformClick()));
    }

    public void Dispose() {
      if (!closed && !ended.WaitOne(0)) Close();
      Assert.True(ended.WaitOne(20000), "the program did not end");
      if (tool != null) tool.Close();
    }
  }
}

namespace FenroRio.Tests {
  // A library for the stand-in: one film with its poster and an English subtitle, one show.
  static class Library {
    internal static string Make(out byte[] film) {
      var lib = Setup.Temp();
      film = new byte[700000];
      new Random(7).NextBytes(film);
      File.WriteAllBytes(Path.Combine(lib, "Film.mp4"), film);
      File.WriteAllText(Path.Combine(lib, "Film.en.vtt"), "WEBVTT\n\n00:00.000 --> 00:01.000\nHello\n");
      File.WriteAllBytes(Path.Combine(lib, "Film.png"), File.ReadAllBytes(Path.Combine(Setup.Bin, "splash", "000.png")));
      Directory.CreateDirectory(Path.Combine(lib, "Show"));
      File.WriteAllBytes(Path.Combine(lib, "Show", "Episode 1.mkv"), new byte[1000]);
      return lib;
    }

    // Signs the window's account in through its loopback server; the film's id.
    internal static int SignIn(string origin, string cookie) {
      var r = Setup.Ask(origin + "/api/account/login", "POST", "{\"email\":\"ann@example.com\",\"password\":\"secret\"}", cookie);
      Assert.Equal(200, (int)r.StatusCode);
      r.Close();
      var movies = Setup.Text(Setup.Ask(origin + "/api/movies", cookie: cookie));
      var id = System.Text.RegularExpressions.Regex.Match(movies, "\"id\":(\\d+)");
      return id.Success ? int.Parse(id.Groups[1].Value) : 0;
    }
  }
}

namespace FenroRio.Tests {
  // Account, Offline and Local joined as MainWindow.Start joins them, in a data folder of their own.
  sealed class Desk {
    internal readonly string Data;
    internal readonly Account Account;
    internal readonly Offline Offline;
    internal readonly Local Local;

    internal Desk(string data = null) {
      Data = data ?? Setup.Temp();
      Account = new Account(Path.Combine(Data, "accounts", "p.dat"));
      if (Account.SignedIn) Account.StartProbing();
      Offline = new Offline(Path.Combine(Data, "downloads", "p"), Account);
      Local = new Local(Path.Combine(Setup.Bin, "ui"), Account, Offline, Path.Combine(Data, "cache", "p"));
      Local.Start(Guid.NewGuid().ToString("N"));
    }

    internal HttpWebResponse Ask(string path, string method = "GET", string body = null, string range = null) {
      return Setup.Ask(Local.Origin + path, method, body, Local.KeyCookie + "=" + Local.Key, range);
    }

    internal string Text(string path, string method = "GET", string body = null) { return Setup.Text(Ask(path, method, body)); }

    // Signs in; the film's id.
    internal int SignIn() { return Library.SignIn(Local.Origin, Local.KeyCookie + "=" + Local.Key); }

    // The film held here as a finished save leaves it.
    internal void Hold(int id, byte[] film) {
      var dir = Offline.DirOf(id);
      Directory.CreateDirectory(dir);
      File.WriteAllBytes(Path.Combine(dir, "manifest.json"), Local.Fetch("/api/files/" + id + "/offline"));
      File.WriteAllBytes(Path.Combine(dir, "Film.mp4"), film);
      File.WriteAllText(Path.Combine(dir, "en.vtt"), "WEBVTT\n");
      File.WriteAllText(Path.Combine(dir, ".done"), film.Length.ToString());
    }
  }
}
