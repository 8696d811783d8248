// Stand-in for the Microsoft.Web.WebView2.Core types FenroRio calls, for systems where the Edge
// WebView2 runtime (a renderer) does not run. There is no script engine: a navigation fetches
// the page over HTTP with the cookie manager's cookies and reads its <title>; the page's own part
// (its messages, its navigations, its requests) is played through the remote-debugging port, one
// text line a command (see WebView2.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2PermissionKind {
    UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead,
    MultipleAutomaticDownloads, FileReadWrite, Autoplay, LocalFonts, MidiSystemExclusiveMessages, WindowManagement
  }

  public enum CoreWebView2PermissionState { Default, Allow, Deny }

  public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }

  public class CoreWebView2Environment { internal CoreWebView2Environment() { } }

  public class CoreWebView2CreationProperties {
    public string UserDataFolder { get; set; }
    public string AdditionalBrowserArguments { get; set; }
  }

  public class CoreWebView2Settings {
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in";
  }

  public class CoreWebView2Cookie {
    internal CoreWebView2Cookie(string name, string value, string domain, string path) {
      Name = name; Value = value; Domain = domain; Path = path;
    }
    public string Name { get; }
    public string Value { get; set; }
    public string Domain { get; }
    public string Path { get; }
    public bool IsHttpOnly { get; set; }
    public CoreWebView2CookieSameSiteKind SameSite { get; set; }
  }

  // Keeps the cookies in a file of the user data folder, so they are there at the next start.
  public class CoreWebView2CookieManager {
    readonly string file;
    readonly List<CoreWebView2Cookie> cookies = new List<CoreWebView2Cookie>();

    internal CoreWebView2CookieManager(string folder) {
      if (folder == null) return;
      file = System.IO.Path.Combine(folder, "cookies.txt");
      if (!File.Exists(file)) return;
      foreach (var line in File.ReadAllLines(file)) {
        var f = line.Split('\t');
        if (f.Length < 6) continue;
        cookies.Add(new CoreWebView2Cookie(f[0], f[1], f[2], f[3]) {
          IsHttpOnly = f[4] == "1",
          SameSite = (CoreWebView2CookieSameSiteKind)Enum.Parse(typeof(CoreWebView2CookieSameSiteKind), f[5])
        });
      }
    }

    public CoreWebView2Cookie CreateCookie(string name, string value, string Domain, string Path) {
      return new CoreWebView2Cookie(name, value, Domain, Path);
    }

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie) {
      lock (cookies) {
        cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
        cookies.Add(cookie);
        if (file == null) return;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        var lines = new List<string>();
        foreach (var c in cookies)
          lines.Add(string.Join("\t", c.Name, c.Value, c.Domain, c.Path, c.IsHttpOnly ? "1" : "0", c.SameSite));
        File.WriteAllLines(file, lines);
      }
    }

    /// <summary>
    /// A null uri throws here, where WebView2 returns every cookie of the profile.
    /// </summary>
    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) {
      return Task.FromResult(For(new Uri(uri)));
    }

    // The cookies a request to the address carries: the host is the cookie's domain or under
    // it, and the path starts with the cookie's path.
    internal List<CoreWebView2Cookie> For(Uri u) {
      lock (cookies) {
        return cookies.FindAll(c => {
          string d = c.Domain.TrimStart('.');
          return (u.Host == d || u.Host.EndsWith("." + d)) && u.AbsolutePath.StartsWith(c.Path);
        });
      }
    }
  }

  public class CoreWebView2ContextMenuTarget {
    internal CoreWebView2ContextMenuTarget(bool editable) { IsEditable = editable; }
    public bool IsEditable { get; }
  }

  public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs {
    internal CoreWebView2ContextMenuRequestedEventArgs(bool editable) { ContextMenuTarget = new CoreWebView2ContextMenuTarget(editable); }
    public CoreWebView2ContextMenuTarget ContextMenuTarget { get; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
    internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind) { PermissionKind = kind; }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public CoreWebView2PermissionState State { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    readonly string message;
    internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
    /// <summary>
    /// Every message comes back as text here, where WebView2 throws ArgumentException for a message
    /// that was not posted as a string.
    /// </summary>
    public string TryGetWebMessageAsString() { return message; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2 {
    readonly WinForms.WebView2 view;
    readonly List<string> scripts = new List<string>();

    internal CoreWebView2(WinForms.WebView2 view, string folder) {
      this.view = view;
      CookieManager = new CoreWebView2CookieManager(folder);
    }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public CoreWebView2CookieManager CookieManager { get; }
    public bool IsMuted { get; set; }
    public string DocumentTitle { get; internal set; } = "";
    public bool ContainsFullScreenElement { get; internal set; }

    public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<object> DocumentTitleChanged;
    public event EventHandler<object> ContainsFullScreenElementChanged;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

    /// <summary>
    /// The script is only kept and never run; WebView2 runs it in every new document. The id
    /// returned here is the count of kept scripts.
    /// </summary>
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
      lock (scripts) scripts.Add(javaScript);
      return Task.FromResult(scripts.Count.ToString());
    }

    public void Navigate(string uri) {
      var e = new CoreWebView2NavigationStartingEventArgs(uri);
      NavigationStarting?.Invoke(this, e);
      if (!e.Cancel) view.Load(new Uri(uri));
    }

    public void PostWebMessageAsJson(string webMessageAsJson) { view.ToTool(webMessageAsJson); }

    internal void TitleIs(string title) {
      DocumentTitle = title;
      DocumentTitleChanged?.Invoke(this, null);
    }

    internal void Message(string text) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(text)); }

    internal void NewWindow(string uri) { NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri)); }

    internal void FullScreen(bool on) {
      ContainsFullScreenElement = on;
      ContainsFullScreenElementChanged?.Invoke(this, null);
    }

    internal CoreWebView2PermissionState Permission(CoreWebView2PermissionKind kind) {
      var e = new CoreWebView2PermissionRequestedEventArgs(kind);
      PermissionRequested?.Invoke(this, e);
      return e.State;
    }

    internal bool Menu(bool editable) {
      var e = new CoreWebView2ContextMenuRequestedEventArgs(editable);
      ContextMenuRequested?.Invoke(this, e);
      return e.Handled;
    }
  }
}
