using System;
using System.IO;
using System.Net;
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
