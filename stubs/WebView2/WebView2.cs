// Stand-in for the Microsoft.Web.WebView2.WinForms control FenroRio shows its page in, for
// systems where the Edge WebView2 runtime does not run. The control paints the address and title
// it holds. With --remote-debugging-port=N in the creation properties it listens on 127.0.0.1:N
// for text lines, each acted on the window's thread as the page would:
//   post <text>          the page posts a message (WebMessageReceived)
//   navigate <url>       the page navigates (NavigationStarting, then the page is fetched)
//   open <url>           the page asks for a new window (NewWindowRequested)
//   fullscreen 1|0       the page enters or leaves its own fullscreen element
//   permission <kind>    the page asks for a permission; the state is written back
//   menu editable|plain  a context menu is asked for; whether it was handled is written back
// Every PostWebMessageAsJson of the program is written back to the connected tool as a line.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    Uri source;
    StreamWriter tool;

    public WebView2() { SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true); }

    public CoreWebView2CreationProperties CreationProperties { get; set; }
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

    public Uri Source {
      get { return source; }
      set {
        if (CoreWebView2 != null) CoreWebView2.Navigate(value.AbsoluteUri);
        else source = value;
      }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
      if (CoreWebView2 != null) return Task.FromResult(0);
      var p = CreationProperties ?? new CoreWebView2CreationProperties();
      CoreWebView2 = new CoreWebView2(this, p.UserDataFolder);
      var port = Regex.Match(p.AdditionalBrowserArguments ?? "", @"--remote-debugging-port=(\d+)");
      if (port.Success) {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(port.Groups[1].Value));
        listener.Start();
        new Thread(() => Listen(listener)) { IsBackground = true, Name = "webview2-debug" }.Start();
      }
      return Task.FromResult(0);
    }

    // Fetches the page off the window's thread, then takes its title on it.
    internal void Load(Uri u) {
      source = u;
      Invalidate();
      var core = CoreWebView2;
      ThreadPool.QueueUserWorkItem(delegate {
        string title = "";
        try {
          var r = (HttpWebRequest)WebRequest.Create(u);
          r.UserAgent = core.Settings.UserAgent;
          r.AllowAutoRedirect = false;
          var cookies = core.CookieManager.For(u);
          if (cookies.Count > 0)
            r.Headers["Cookie"] = string.Join("; ", cookies.ConvertAll(c => c.Name + "=" + c.Value));
          HttpWebResponse res;
          try { res = (HttpWebResponse)r.GetResponse(); }
          catch (WebException e) { res = e.Response as HttpWebResponse; if (res == null) throw; }
          using (res)
          using (var rd = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) {
            var m = Regex.Match(rd.ReadToEnd(), @"<title>([^<]*)</title>", RegexOptions.IgnoreCase);
            if (m.Success) title = WebUtility.HtmlDecode(m.Groups[1].Value.Trim());
          }
        } catch (Exception) { }
        OnWindow(delegate { core.TitleIs(title); Invalidate(); });
      });
    }

    internal void ToTool(string line) {
      var w = tool;
      if (w == null) return;
      try { lock (w) w.WriteLine(line); } catch (IOException) { } catch (ObjectDisposedException) { }
    }

    void OnWindow(Action a) {
      try { if (!IsDisposed) BeginInvoke(a); } catch (InvalidOperationException) { }
    }

    void Listen(TcpListener listener) {
      while (true) {
        TcpClient c;
        try { c = listener.AcceptTcpClient(); } catch (Exception) { return; }
        new Thread(() => Serve(c)) { IsBackground = true }.Start();
      }
    }

    void Serve(TcpClient c) {
      using (c) {
        var s = c.GetStream();
        var w = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        tool = w;
        try {
          using (var rd = new StreamReader(s, Encoding.UTF8)) {
            string line;
            while ((line = rd.ReadLine()) != null) {
              int sp = line.IndexOf(' ');
              string word = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1);
              OnWindow(delegate { Command(word, arg); });
            }
          }
        } catch (IOException) { }
        if (tool == w) tool = null;
      }
    }

    void Command(string word, string arg) {
      var core = CoreWebView2;
      switch (word) {
        case "post": core.Message(arg); break;
        case "navigate": core.Navigate(arg); break;
        case "open": core.NewWindow(arg); break;
        case "fullscreen": core.FullScreen(arg == "1"); break;
        case "permission":
          CoreWebView2PermissionKind kind;
          if (!Enum.TryParse(arg, out kind)) kind = CoreWebView2PermissionKind.UnknownPermission;
          ToTool("permission " + core.Permission(kind));
          break;
        case "menu": ToTool("menu " + (core.Menu(arg == "editable") ? "handled" : "shown")); break;
      }
    }

    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.Clear(BackColor);
      string text = (source == null ? "" : source.AbsoluteUri) + "\n" + (CoreWebView2 == null ? "" : CoreWebView2.DocumentTitle);
      TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, Color.Gainsboro,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
  }
}
