/*
 * Runs the desktop window end to end: most tests start Setup.Stand, open a Window, send it page
 * messages and key presses, then check form state read through On, stopping the stand in finally
 * even when an assertion fails. The common thread is the reveal: the form starts parked left of
 * every screen behind a splash logo and moves onto a screen after the page posts ready or a
 * timeout runs out. Tests that change environment variables or the current folder restore them in
 * finally, so later tests see the defaults. The off-screen case runs in its own AppDomain and
 * hands its findings back as one string.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace FenroRio.Tests {
  // The window's own jobs, its page played through the WebView2 stand-in's debugging port.
  public class WindowTests {
    /// <summary>
    /// First throws when no button carries this caption, so a renamed title button fails the test
    /// instead of silently passing a visibility check.
    /// </summary>
    static Button Title(Window w, string text) { return w.On(() => w.Form.Controls.OfType<Button>().First(b => b.Text == text)); }

    [Fact]
    public void TheLogoShowsUntilThePageIsReady() {
      var stand = Setup.Stand();
      try {
        using (var w = new Window()) {
          Assert.Contains(Application.OpenForms.Cast<Form>().ToList(), f => f is Splash);
          // Before ready, the right edge sits at or left of the virtual screen's left edge, so the
          // form is parked beyond every monitor rather than hidden.
          Assert.True(w.On(() => w.Form.Right) <= SystemInformation.VirtualScreen.Left);
          w.Send("post ready");
          // The reveal shows as Left turning non-negative; the logo may close after the reveal, so
          // it gets its own wait.
          Setup.Until(() => w.On(() => w.Form.Left) >= 0, 5000, "the reveal");
          Setup.Until(() => !Application.OpenForms.Cast<Form>().Any(f => f is Splash), 5000, "the logo gone");
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void WithoutReadyTheWindowShowsAfterTwelveSeconds() {
      var stand = Setup.Stand();
      try {
        var since = Stopwatch.StartNew();
        using (var w = new Window()) {
          Setup.Until(() => w.On(() => w.Form.Left) >= 0, 20000, "the reveal");
          // The 20000 ms wait bounds the reveal from above and this check bounds it from below:
          // with no ready posted, it must not fire before 12 s, counted from before construction.
          Assert.True(since.ElapsedMilliseconds >= 12000);
        }
      } finally { stand.Stop(); }
    }

    // FENRORIO_OFFSCREEN is read once per program, so its window runs in a domain of its own. The
    // close prompt reveals the window first, so once it shows the reveal has run.
    static void Offscreen() {
      var stand = Setup.Stand();
      try {
        // Both values are declared outside the using so that they outlive Dispose.
        string data, seen;
        using (var w = new Window()) {
          data = w.Data;
          w.Send("post ready");
          w.Close("Cancel");
          // Each part prints a bool, so a window that stayed hidden yields False four times in the
          // string the test expects.
          seen = "logo " + Application.OpenForms.Cast<Form>().Any(f => f is Splash) + ", taskbar " + w.On(() => w.Form.ShowInTaskbar)
            + ", on a screen " + w.On(() => w.Form.Right > SystemInformation.VirtualScreen.Left);
        }
        // SetData is the way back to the calling domain, and window.txt is checked after disposal
        // because the place test finds the file only once the window is gone.
        AppDomain.CurrentDomain.SetData("seen", seen + ", place " + File.Exists(Path.Combine(data, "Welberen", "Desktop", "window.txt")));
      } finally { stand.Stop(); }
    }

    [Fact]
    public void OffscreenTheWindowIsNeverShownAndSavesNoPlace() {
      // The variable is set before the domain exists, so that the new domain's first Window reads
      // it fresh.
      Environment.SetEnvironmentVariable("FENRORIO_OFFSCREEN", "1");
      // ApplicationBase points at the test binaries, so the new domain loads the same assemblies.
      var domain = AppDomain.CreateDomain("offscreen", null, new AppDomainSetup { ApplicationBase = Setup.Bin });
      // Offscreen is static, so the callback carries no instance across domains, and the variable
      // is cleared in finally so that a failure cannot leak it into other tests.
      try { domain.DoCallBack(Offscreen); }
      finally { Environment.SetEnvironmentVariable("FENRORIO_OFFSCREEN", null); }
      // The data is read before Unload, because it lives in the other domain.
      Assert.Equal("logo False, taskbar False, on a screen False, place False", (string)domain.GetData("seen"));
      AppDomain.Unload(domain);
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
        // The saved place is x,y,width,height,state; a form at 10,20 sized 800 by 600 saves
        // "10,20,800,600,normal".
        Assert.Equal(was.X + "," + was.Y + "," + was.Width + "," + was.Height + ",normal", File.ReadAllText(place));
        // An x of -50000 lies left of any screen, so the saved place is dropped and 900 by 700 is
        // centred in the primary working area: on a 1920 by 1040 area at 0,0 that gives 510,170.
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
          // The expected width is the doubled inner width plus the frame around the web view,
          // clamped to the working area: with a form of 1000 and an inner width of 980, that is
          // 1960 + 20 = 1980, which becomes 1920 on a 1920-wide area.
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
          // The page entering element fullscreen hides the title buttons just as the window's own
          // fullscreen does.
          w.Send("fullscreen 1");
          Setup.Until(() => !w.On(() => Title(w, "✕").Visible), 5000, "the buttons hidden");
          // Escape is the page's own while it holds its fullscreen element.
          w.Press(Keys.Escape);
          // The buttons stay hidden, which shows that the window ignored the Escape.
          Assert.False(w.On(() => Title(w, "✕").Visible));
          w.Send("fullscreen 0");
          Setup.Until(() => w.On(() => Title(w, "✕").Visible), 5000, "the buttons back");
          // F11 is the window's own fullscreen, so with no page element holding fullscreen, Escape
          // leaves it.
          w.Press(Keys.F11);
          Assert.False(w.On(() => Title(w, "✕").Visible));
          w.Press(Keys.Escape);
          Assert.True(w.On(() => Title(w, "✕").Visible));
          w.Close("Cancel");
          // The prompt is a form titled Welberen other than MainWindow; once it is gone, a form
          // that is not disposed proves that Cancel kept the window open.
          Setup.Until(() => !Application.OpenForms.Cast<Form>().Any(f => f.Text == "Welberen" && !(f is MainWindow)), 5000, "the prompt gone");
          Assert.False(w.On(() => w.Form.IsDisposed));
        }
      } finally { stand.Stop(); }
    }

    // Maximising needs a window manager: jwm, with no panel, runs for this test alone, because a
    // manager keeps windows from the off-screen place the others are parked in.
    [Fact]
    public void AKeptMaximisedPlaceTogglesAndFullscreenFillsTheScreen() {
      var stand = Setup.Stand();
      var config = Path.Combine(Setup.Temp(), "jwmrc");
      var started = config + ".started";
      // The marker file is touched by jwm's StartupCommand, so waiting for it, rather than for the
      // process, means the manager is running before the window opens.
      File.WriteAllText(config, "<?xml version=\"1.0\"?>\n<JWM><StartupCommand>touch " + started + "</StartupCommand></JWM>\n");
      // Started directly and killed and awaited in finally, so it cannot outlive this test and
      // keep managing the windows that later tests park off-screen.
      var manager = Process.Start(new ProcessStartInfo("jwm", "-f " + config) { UseShellExecute = false });
      try {
        Setup.Until(() => File.Exists(started), 10000, "the window manager");
        var data = Setup.Data();
        Directory.CreateDirectory(Path.Combine(data, "Welberen", "Desktop"));
        // The max state keeps 100,100,900,700 as the bounds to restore to, which the toggles below
        // check twice.
        File.WriteAllText(Path.Combine(data, "Welberen", "Desktop", "window.txt"), "100,100,900,700,max");
        using (var w = new Window(data: data)) {
          w.Send("post ready");
          var area = Screen.PrimaryScreen.WorkingArea;
          Setup.Until(() => w.On(() => w.Form.WindowState == FormWindowState.Maximized && w.Form.Bounds == area), 5000, "the kept maximised state");
          w.Send("post max");
          Setup.Until(() => w.On(() => w.Form.WindowState == FormWindowState.Normal && w.Form.Bounds == new Rectangle(100, 100, 900, 700)), 5000, "restored");
          w.Send("post max");
          Setup.Until(() => w.On(() => w.Form.WindowState == FormWindowState.Maximized && w.Form.Bounds == area), 5000, "maximised");
          w.Send("post max");
          Setup.Until(() => w.On(() => w.Form.WindowState == FormWindowState.Normal && w.Form.Bounds == new Rectangle(100, 100, 900, 700)), 5000, "restored again");
          w.Press(Keys.F11);
          // Fullscreen fills the screen's full bounds, not the working area, with the title
          // buttons hidden.
          Setup.Until(() => w.On(() => w.Form.WindowState == FormWindowState.Maximized && w.Form.Bounds == Screen.PrimaryScreen.Bounds
            && !Title(w, "✕").Visible), 5000, "fullscreen");
          // Leaving sets the state twice, which Mono's X11 driver does not follow in order: only the
          // title buttons coming back are awaited.
          w.Press(Keys.Escape);
          Setup.Until(() => w.On(() => Title(w, "✕").Visible), 5000, "fullscreen left");
        }
      } finally { manager.Kill(); manager.WaitForExit(); stand.Stop(); }
    }

    [Fact]
    public void BrightnessStepsAreAnsweredToThePage() {
      var stand = Setup.Stand();
      try {
        using (var w = new Window()) {
          var monitor = Path.Combine(w.Data, "stand-in-monitor.txt");
          // The window steps the brightness kept in this file: up from 47 answers 60 and writes 60
          // back.
          File.WriteAllText(monitor, "47");
          w.Send("post bright:up");
          Assert.Equal("{\"t\":\"bright\",\"level\":60}", w.Next(l => l.Contains("bright")));
          Assert.Equal("60", File.ReadAllText(monitor));
          // Down from 0 answers 0.
          File.WriteAllText(monitor, "0");
          w.Send("post bright:down");
          Assert.Equal("{\"t\":\"bright\",\"level\":0}", w.Next(l => l.Contains("bright")));
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void LinksOutsideThePagesLeaveTheWindowAndItsOwnStayIn() {
      var stand = Setup.Stand();
      // Mono's shell execute first runs the address itself as a program found under the current
      // folder (its xdg-open fallback never runs), so the system's browser here is a script at each
      // address's path that notes what it was opened as.
      var browser = Setup.Temp();
      // These four must reach the browser; the ftp address also gets a script but must not be
      // opened, so a fifth line would fail the comparison.
      var outside = new[] { "https://example.com/a", "https://stream.example/api/x?y=1", "mailto:ann@example.com",
        "https://stream.example/img/1.png" };
      foreach (var url in outside.Concat(new[] { "ftp://example.com/f" })) {
        var script = browser + "/" + url.Replace("//", "/");
        Directory.CreateDirectory(Path.GetDirectoryName(script));
        // Each script appends the path it was run as to opened, with the folder prefix stripped.
        File.WriteAllText(script, "#!/bin/sh\necho \"${0#" + browser + "/}\" >> " + browser + "/opened\n");
        Process.Start(new ProcessStartInfo("chmod", "+x \"" + script + "\"") { UseShellExecute = false }).WaitForExit();
      }
      var was = Environment.CurrentDirectory;
      // The folder is switched so the address runs as one of the scripts, and is restored in
      // finally.
      Environment.CurrentDirectory = browser;
      try {
        using (var w = new Window()) {
          w.Send("navigate ftp://example.com/f");
          w.Send("navigate https://example.com/a");
          // The window's own origin does not keep an address in: /api and /img go to the browser
          // while /dashboard loads in place.
          w.Send("open " + w.Origin + "/api/x?y=1");
          w.Send("navigate mailto:ann@example.com");
          w.Send("open " + w.Origin + "/dashboard/film/1");
          Setup.Until(() => w.On(() => w.Web.Source.AbsolutePath) == "/dashboard/film/1", 5000, "the page in place");
          w.Send("navigate " + w.Origin + "/img/1.png");
          var opened = Path.Combine(browser, "opened");
          // The order in which the browser receives them is not fixed, so the lines are compared
          // sorted.
          Setup.Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length >= 4, 5000, "the browser");
          Assert.Equal(outside.OrderBy(u => u), File.ReadAllLines(opened).OrderBy(u => u));
          Assert.Equal("/dashboard/film/1", w.On(() => w.Web.Source.AbsolutePath));
        }
      } finally { Environment.CurrentDirectory = was; stand.Stop(); }
    }

    [Fact]
    public void TheWebViewFollowsItsRules() {
      var stand = Setup.Stand();
      // The variable is set before the Window is built, and IsMuted confirms it took effect.
      Environment.SetEnvironmentVariable("FENRORIO_MUTE", "1");
      try {
        using (var w = new Window()) {
          w.Send("permission ClipboardRead");
          // ClipboardRead and MultipleAutomaticDownloads are allowed while Camera is denied.
          Assert.Equal("permission Allow", w.Next(l => l.StartsWith("permission")));
          w.Send("permission MultipleAutomaticDownloads");
          Assert.Equal("permission Allow", w.Next(l => l.StartsWith("permission")));
          w.Send("permission Camera");
          Assert.Equal("permission Deny", w.Next(l => l.StartsWith("permission")));
          w.Send("menu editable");
          // An editable target gets the menu and plain content has it handled, so no menu shows.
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
      // One 100 by 100 frame is expected from the splash folder.
      var frames = Splash.Frames(100);
      Assert.Single(frames);
      Assert.Equal(new Size(100, 100), frames[0].Size);
      var folder = Path.Combine(Setup.Bin, "splash");
      // With the folder gone, Frames gives null and the animation lasts 0 ms; the folder is moved
      // back in finally because the window tests show the logo from it.
      Directory.Move(folder, folder + ".away");
      try {
        Assert.Null(Splash.Frames(100));
        Assert.Equal(0, Splash.AnimationMs());
      } finally { Directory.Move(folder + ".away", folder); }
    }
  }
}
