using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace FenroRio.Tests {
  // The window's own jobs, its page played through the WebView2 stand-in's debugging port.
  public class WindowTests {
    static Button Title(Window w, string text) { return w.On(() => w.Form.Controls.OfType<Button>().First(b => b.Text == text)); }

    [Fact]
    public void TheLogoShowsUntilThePageIsReady() {
      var stand = Setup.Stand();
      try {
        using (var w = new Window()) {
          Assert.Contains(Application.OpenForms.Cast<Form>().ToList(), f => f is Splash);
          Assert.True(w.On(() => w.Form.Right) <= SystemInformation.VirtualScreen.Left);
          w.Send("post ready");
          Setup.Until(() => w.On(() => w.Form.Left) >= 0, 5000, "the reveal");
          Setup.Until(() => !Application.OpenForms.Cast<Form>().Any(f => f is Splash), 5000, "the logo gone");
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void ThePlaceIsSavedRestoredAndKeptOnAScreen() {
      var stand = Setup.Stand();
      try {
        string data;
        Rectangle was;
        using (var w = new Window()) {
          data = w.Data;
          w.Send("post ready");
          Setup.Until(() => w.On(() => w.Form.Left) >= 0, 5000, "the reveal");
          was = w.On(() => w.Form.Bounds);
        }
        var place = Path.Combine(data, "Welberen", "Desktop", "window.txt");
        Assert.Equal(was.X + "," + was.Y + "," + was.Width + "," + was.Height + ",normal", File.ReadAllText(place));
        File.WriteAllText(place, "-50000,10,900,700,normal");
        using (var w = new Window(data: data)) {
          w.Send("post ready");
          var area = Screen.PrimaryScreen.WorkingArea;
          Setup.Until(() => w.On(() => w.Form.Bounds) == new Rectangle(area.X + (area.Width - 900) / 2, area.Y + (area.Height - 700) / 2, 900, 700),
            5000, "the centred place");
        }
        File.Delete(place);
        using (var w = new Window(data: data)) {
          int width = w.On(() => w.Form.Width), inner = w.On(() => w.Web.Width);
          w.Send("post size:" + (inner * 2) + ",200," + inner + ",200");
          w.Send("post ready");
          var area = Screen.PrimaryScreen.WorkingArea;
          Setup.Until(() => w.On(() => w.Form.Left) >= 0, 5000, "the reveal");
          Assert.Equal(Math.Min(area.Width, inner * 2 + (width - inner)), w.On(() => w.Form.Width));
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void FullscreenHidesTheTitleButtonsAndClosingAsksFirst() {
      var stand = Setup.Stand();
      try {
        using (var w = new Window()) {
          w.Send("post ready");
          w.Send("fullscreen 1");
          Setup.Until(() => !w.On(() => Title(w, "✕").Visible), 5000, "the buttons hidden");
          w.Send("fullscreen 0");
          Setup.Until(() => w.On(() => Title(w, "✕").Visible), 5000, "the buttons back");
          w.Close("Cancel");
          Setup.Until(() => !Application.OpenForms.Cast<Form>().Any(f => f.Text == "Welberen" && !(f is MainWindow)), 5000, "the prompt gone");
          Assert.False(w.On(() => w.Form.IsDisposed));
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void BrightnessStepsAreAnsweredToThePage() {
      var stand = Setup.Stand();
      try {
        using (var w = new Window()) {
          var monitor = Path.Combine(w.Data, "stand-in-monitor.txt");
          File.WriteAllText(monitor, "47");
          w.Send("post bright:up");
          Assert.Equal("{\"t\":\"bright\",\"level\":60}", w.Next(l => l.Contains("bright")));
          Assert.Equal("60", File.ReadAllText(monitor));
          File.WriteAllText(monitor, "0");
          w.Send("post bright:down");
          Assert.Equal("{\"t\":\"bright\",\"level\":0}", w.Next(l => l.Contains("bright")));
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void LinksOutsideThePagesLeaveTheWindowAndItsOwnStayIn() {
      var stand = Setup.Stand();
      try {
        using (var w = new Window()) {
          w.Send("navigate https://example.com/a");
          w.Send("open " + w.Origin + "/api/x?y=1");
          w.Send("open " + w.Origin + "/dashboard/film/1");
          Setup.Until(() => w.On(() => w.Web.Source.AbsolutePath) == "/dashboard/film/1", 5000, "the page in place");
          w.Send("navigate " + w.Origin + "/img/1.png");
          w.Send("post ready");
          Setup.Until(() => w.On(() => w.Form.Left) >= 0, 5000, "the reveal");
          Assert.Equal("/dashboard/film/1", w.On(() => w.Web.Source.AbsolutePath));
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void TheWebViewFollowsItsRules() {
      var stand = Setup.Stand();
      Environment.SetEnvironmentVariable("FENRORIO_MUTE", "1");
      try {
        using (var w = new Window()) {
          w.Send("permission ClipboardRead");
          Assert.Equal("permission Allow", w.Next(l => l.StartsWith("permission")));
          w.Send("permission MultipleAutomaticDownloads");
          Assert.Equal("permission Allow", w.Next(l => l.StartsWith("permission")));
          w.Send("permission Camera");
          Assert.Equal("permission Deny", w.Next(l => l.StartsWith("permission")));
          w.Send("menu editable");
          Assert.Equal("menu shown", w.Next(l => l.StartsWith("menu")));
          w.Send("menu plain");
          Assert.Equal("menu handled", w.Next(l => l.StartsWith("menu")));
          Assert.True(w.On(() => w.Web.CoreWebView2.IsMuted));
          Assert.EndsWith(" FenroRio/0.2", w.On(() => w.Web.CoreWebView2.Settings.UserAgent));
        }
      } finally { Environment.SetEnvironmentVariable("FENRORIO_MUTE", null); stand.Stop(); }
    }

    [Fact]
    public void TheLogosFramesComeFromTheSplashFolder() {
      var frames = Splash.Frames(100);
      Assert.Single(frames);
      Assert.Equal(new Size(100, 100), frames[0].Size);
      var folder = Path.Combine(Setup.Bin, "splash");
      Directory.Move(folder, folder + ".away");
      try {
        Assert.Null(Splash.Frames(100));
        Assert.Equal(0, Splash.AnimationMs());
      } finally { Directory.Move(folder + ".away", folder); }
    }
  }
}
