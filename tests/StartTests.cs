using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace FenroRio.Tests {
  // The program's start: the window, its page served from its own loopback server, and the rules
  // that keep that server to the page.
  public class StartTests {
    [Fact]
    public void TheWindowServesAndNavigatesToItsPageWithTheKeyCookie() {
      var stand = Setup.Stand();
      try {
        using (var w = new Window()) {
        Assert.Equal("/dashboard", w.On(() => w.Web.Source.AbsolutePath));
        Assert.StartsWith("http://127.0.0.1:", w.Origin);
        var page = Setup.Ask(w.Origin + "/dashboard", cookie: w.Cookie);
        Assert.Equal(200, (int)page.StatusCode);
        Assert.Contains("<title>Welberen</title>", Setup.Text(page));
        }
      } finally { stand.Stop(); }
    }
  }
}

namespace FenroRio.Tests {
  public class LocalServerTests {
    static string Raw(string origin, string target, string cookie, string host = null) {
      var u = new Uri(origin);
      using (var c = new System.Net.Sockets.TcpClient(u.Host, u.Port)) {
        c.ReceiveTimeout = 10000;
        var s = c.GetStream();
        var head = System.Text.Encoding.ASCII.GetBytes("GET " + target + " HTTP/1.1\r\nHost: " + (host ?? u.Authority) +
          "\r\n" + (cookie == null ? "" : "Cookie: " + cookie + "\r\n") + "\r\n");
        s.Write(head, 0, head.Length);
        return new StreamReader(s).ReadLine();
      }
    }

    [Fact]
    public void TheLoopbackServerKeepsToThePageAndItsKey() {
      var d = new Desk();
      string key = Local.KeyCookie + "=" + d.Local.Key;
      Assert.Equal("HTTP/1.1 200 OK", Raw(d.Local.Origin, "/index.html", key));
      // The program's own folder is beside ui: nothing of it is served.
      Assert.Equal("HTTP/1.1 404 Not Found", Raw(d.Local.Origin, "/..%2FFenroRio.exe.config", key));
      Assert.Equal("HTTP/1.1 403 Forbidden", Raw(d.Local.Origin, "/dashboard", null));
      Assert.Equal("HTTP/1.1 403 Forbidden", Raw(d.Local.Origin, "/dashboard", key, "localhost:" + d.Local.Port));
      // An accept that fails once, here for want of a free file handle, leaves the server answering.
      using (var c = new System.Net.Sockets.TcpClient()) {
        var limit = new long[2];
        getrlimit(NoFile, limit);
        long was = limit[0];
        // The lowest free handle becomes the limit, so the next handle asked for is refused.
        using (var free = File.OpenRead("/dev/null")) limit[0] = (long)free.SafeFileHandle.DangerousGetHandle();
        setrlimit(NoFile, limit);
        try { c.Connect(IPAddress.Loopback, d.Local.Port); Thread.Sleep(300); }
        finally { limit[0] = was; setrlimit(NoFile, limit); }
      }
      Assert.Equal("HTTP/1.1 200 OK", Raw(d.Local.Origin, "/index.html", key));
    }

    const int NoFile = 7;   // RLIMIT_NOFILE on Linux
    [DllImport("libc")] static extern int getrlimit(int resource, long[] limit);
    [DllImport("libc")] static extern int setrlimit(int resource, long[] limit);
  }
}
