/*
 * Hosts a WebView2 page in a borderless window that draws its own caption buttons, resize edges,
 * fullscreen mode and close prompt. At startup the window is parked off every screen and a logo
 * splash is shown while the page loads behind it. The page reports readiness, its size, drags and
 * video playback through web messages, and Reveal then moves the window to its remembered or
 * fitted place. Navigation is confined to a local loopback server, and everything else is handed
 * to the system browser. The window's place and maximized state are saved to a text file on close
 * and read back on the next start.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FenroRio {
  sealed class MainWindow : Form {
    /// <summary>
    /// When set, the window is never shown and no place is saved, although the page still loads and
    /// renders.
    /// </summary>
    internal static readonly bool Offscreen =
      Environment.GetEnvironmentVariable("FENRORIO_OFFSCREEN") == "1";
    /// <summary>
    /// The splash stays up at least this long once the page is ready, and the window is revealed
    /// after the upper limit even if the page never reports ready.
    /// </summary>
    const int SplashAtLeastMs = 1000;
    const int SplashAtMostMs = 12000;

    /// <summary>
    /// Injected into every document. A left mousedown in the top 56 CSS pixels that is not on an
    /// interactive element posts 'drag', or 'max' on a double click. Every 500 ms it posts
    /// 'playing:1' or 'playing:0', but only when the state changes; a video counts when it is wider
    /// than 60 % of the viewport. It posts 'size:' with the scroll extents and viewport 400 ms
    /// after load. It also styles the scrollbars and counts fetches that are still pending, so
    /// 'ready' is posted once.
    /// </summary>
    const string PageScript =
      "(function () {\r\n" +
      "  var post = function (m) { try { window.chrome.webview.postMessage(m); } catch (e) {} };\r\n" +
      "  var active = 'a,button,input,select,textarea,label,video,iframe,[role=button],[role=link],[role=tab],[role=slider],[contenteditable],[tabindex]';\r\n" +
      "  document.addEventListener('mousedown', function (e) {\r\n" +
      "    if (e.button !== 0 || e.clientY > 56) return;\r\n" +
      "    if (e.target.closest && e.target.closest(active)) return;\r\n" +
      "    post(e.detail >= 2 ? 'max' : 'drag');\r\n" +
      "  }, true);\r\n" +
      "  var was = null;\r\n" +
      "  setInterval(function () {\r\n" +
      "    var v = document.querySelector('video');\r\n" +
      "    var big = v && v.getBoundingClientRect().width > window.innerWidth * 0.6;\r\n" +
      "    var now = big ? 'playing:1' : 'playing:0';\r\n" +
      "    if (now !== was) { was = now; post(now); }\r\n" +
      "  }, 500);\r\n" +
      "  window.addEventListener('load', function () {\r\n" +
      "    setTimeout(function () {\r\n" +
      "      var d = document.documentElement, b = document.body;\r\n" +
      "      post('size:' + Math.max(d.scrollWidth, b ? b.scrollWidth : 0) + ',' + Math.max(d.scrollHeight, b ? b.scrollHeight : 0) + ',' + window.innerWidth + ',' + window.innerHeight);\r\n" +
      "    }, 400);\r\n" +
      "  });\r\n" +
      "  var css = '::-webkit-scrollbar{width:10px;height:10px}::-webkit-scrollbar-track{background:transparent}' +\r\n" +
      "    '::-webkit-scrollbar-thumb{background:#2a2c31;border-radius:5px;border:2px solid transparent;background-clip:padding-box}' +\r\n" +
      "    '::-webkit-scrollbar-thumb:hover{background-color:#3a3d44}';\r\n" +
      "  var add = function () { var st = document.createElement('style'); st.textContent = css; (document.head || document.documentElement).appendChild(st); };\r\n" +
      "  if (document.head) add(); else document.addEventListener('DOMContentLoaded', add);\r\n" +
      "  // Ready: no request still out and every picture on the screen drawn, for 300 ms in a row (the\r\n" +
      "  // gap between data arriving and its pictures being asked for is shorter). 10 s at most. The\r\n" +
      "  // window waits behind the logo for this, once (Alex, 2026-10-11).\r\n" +
      "  var busy = 0, f = window.fetch;\r\n" +
      "  if (f) window.fetch = function () {\r\n" +
      "    busy++;\r\n" +
      "    var done = function () { busy--; };\r\n" +
      "    var p = f.apply(this, arguments);\r\n" +
      "    p.then(done, done);\r\n" +
      "    return p;\r\n" +
      "  };\r\n" +
      "  var start = Date.now(), calm = 0;\r\n" +
      "  var tick = setInterval(function () {\r\n" +
      "    if (document.readyState !== 'complete' || !document.body) return;\r\n" +
      "    var waiting = busy > 0, im = document.images, w = window.innerWidth, h = window.innerHeight;\r\n" +
      "    for (var i = 0; i < im.length && !waiting; i++) {\r\n" +
      "      var r = im[i].getBoundingClientRect();\r\n" +
      "      if (r.width > 0 && r.bottom > 0 && r.top < h && r.right > 0 && r.left < w && !im[i].complete) waiting = true;\r\n" +
      "    }\r\n" +
      "    calm = waiting ? 0 : calm + 1;\r\n" +
      "    if (calm >= 3 || Date.now() - start > 10000) { clearInterval(tick); post('ready'); }\r\n" +
      "  }, 100);\r\n" +
      "})();";

    readonly WebView2 web;
    readonly ChromeButton closeButton;
    readonly ChromeButton maxButton;
    readonly ChromeButton minButton;
    readonly string profile;
    readonly int showMessage;
    /// <summary>
    /// The window state to return to when fullscreen ends.
    /// </summary>
    FormWindowState beforeFull;
    /// <summary>
    /// full is the app's own fullscreen, playing hides the caption buttons during large video, and
    /// sized makes only the first size report count.
    /// </summary>
    bool full, playing, sized;
    /// <summary>
    /// Set once the user has confirmed, or when closing after a startup failure, so a later
    /// FormClosing does not ask again.
    /// </summary>
    bool closeAsked;
    Downloads downloads;
    Account account;
    Local local;

    // Everything below is physical pixels; one design pixel is 1 at 100 %, 1.5 at 150 %, 2 at 200 %.
    readonly int Edge;
    /// <summary>
    /// Taken from the screen DPI at startup and never below 1, so a display under 96 DPI does not
    /// shrink anything.
    /// </summary>
    readonly float scale;

    // The logo shows and the site loads behind it, until the page reports ready or 12 s are up;
    // then the window appears in its place, already sized.
    Splash splash;
    /// <summary>
    /// Started when the splash appears, and used by RevealSoon to keep the logo up for its minimum
    /// time.
    /// </summary>
    readonly Stopwatch splashFor;
    bool revealed;
    /// <summary>
    /// Where the window will appear when revealed. It is filled from the restored place by
    /// OutOfSight and may be replaced by the page's size report.
    /// </summary>
    Rectangle target;
    bool targetMax;

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

    /// <summary>
    /// The order matters: RestorePlace sets Bounds and state, and OutOfSight then copies them into
    /// target before parking the window off screen.
    /// </summary>
    internal MainWindow(string profile) {
      web = new WebView2();
      closeButton = new ChromeButton();
      maxButton = new ChromeButton();
      minButton = new ChromeButton();
      this.profile = profile;
      showMessage = Program.ShowMessage(profile);
      // At 150 % the DPI is 144, so scale is 1.5.
      using (var g = Graphics.FromHwnd(IntPtr.Zero))
        scale = Math.Max(1f, g.DpiX / 96f);
      // At scale 1.5, Px(5) = Math.Round(7.5) = 8.
      Edge = Px(5);
      splashFor = new Stopwatch();
      Text = "Welberen";
      BackColor = Color.FromArgb(7, 8, 10);
      FormBorderStyle = FormBorderStyle.None;
      Padding = new Padding(Edge);
      MinimumSize = new Size(Px(480), Px(360));
      StartPosition = FormStartPosition.Manual;
      // The environment path is tried before the icon beside the executable; a missing or
      // unreadable file falls through to the next one.
      foreach (var path in new[] {
        Environment.GetEnvironmentVariable("FENRORIO_ICON"),
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "welberen.ico") }) {
        try {
          if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
          Icon = new Icon(path);
          break;
        } catch (Exception) { }
      }
      RestorePlace();
      OutOfSight();

      web.Dock = DockStyle.Fill;
      // The same colour as the form, so no different background flashes before the page paints.
      web.DefaultBackgroundColor = BackColor;
      // Keep rendering while the window is off every screen or covered.
      web.CreationProperties = new CoreWebView2CreationProperties {
        UserDataFolder = Path.Combine(Program.DataDir(), "profiles", Safe(profile)),
        AdditionalBrowserArguments = "--disable-features=CalculateNativeWinOcclusion" +
          " --disable-backgrounding-occluded-windows" + DebugPortArgument()
      };
      Controls.Add(web);

      // A close button of our own, because the frame is off: close and nothing else.
      closeButton.Text = "✕";
      closeButton.Font = new Font("Segoe UI", 11f);
      closeButton.ForeColor = Color.FromArgb(242, 240, 238);
      closeButton.BackColor = BackColor;
      closeButton.FlatStyle = FlatStyle.Flat;
      closeButton.FlatAppearance.BorderSize = 0;
      closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(196, 43, 28);
      closeButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(150, 30, 20);
      // Maximize and minimize use Segoe MDL2 Assets, the shell's own glyphs.
      closeButton.Size = new Size(Px(46), Px(34));
      closeButton.TabStop = false; closeButton.Cursor = Cursors.Hand;
      closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      closeButton.Click += delegate { Close(); };
      Controls.Add(closeButton); closeButton.BringToFront();
      // The maximize glyph is set in PlaceClose because it depends on the window state.
      maxButton.Font = new Font("Segoe MDL2 Assets", 9f);
      maxButton.ForeColor = closeButton.ForeColor; maxButton.BackColor = BackColor;
      maxButton.FlatStyle = FlatStyle.Flat; maxButton.FlatAppearance.BorderSize = 0;
      maxButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 47, 52);
      maxButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(60, 63, 69);
      maxButton.Size = closeButton.Size;
      maxButton.TabStop = false; maxButton.Cursor = Cursors.Hand;
      maxButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      maxButton.Click += delegate { ToggleMax(); };
      Controls.Add(maxButton); maxButton.BringToFront();

      // Minimize, styled like maximize.
      minButton.Font = maxButton.Font; minButton.Text = "\uE921";
      minButton.ForeColor = closeButton.ForeColor; minButton.BackColor = BackColor;
      minButton.FlatStyle = FlatStyle.Flat; minButton.FlatAppearance.BorderSize = 0;
      minButton.FlatAppearance.MouseOverBackColor = maxButton.FlatAppearance.MouseOverBackColor;
      minButton.FlatAppearance.MouseDownBackColor = maxButton.FlatAppearance.MouseDownBackColor;
      minButton.Size = closeButton.Size;
      minButton.TabStop = false; minButton.Cursor = Cursors.Hand;
      minButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      minButton.Click += delegate { WindowState = FormWindowState.Minimized; };
      Controls.Add(minButton); minButton.BringToFront();
      // Places the buttons once now; after this, every Resize places them again.
      PlaceClose();
      Resize += delegate { PlaceClose(); };

      KeyPreview = true;
      KeyDown += OnKey;
      // Only a user close asks for confirmation. Other close reasons and repeated closes skip the
      // dialog, but every close that is not cancelled saves the place.
      FormClosing += delegate(object s, FormClosingEventArgs e) {
        if (e.CloseReason == CloseReason.UserClosing && !closeAsked) {
          if (!AskClose()) { e.Cancel = true; return; }
          closeAsked = true;
        }
        SavePlace();
      };
      // ShowSplash runs first, so the stopwatch and the 12 s limit start before any WebView2
      // setup.
      Load += async delegate {
        // The logo first, then the page behind it.
        ShowSplash();
        await Start();
      };
    }

    /// <summary>
    /// Copies the current place into target and moves the window left of the virtual screen by its
    /// width plus 100 pixels. When the place is maximized, the parked window takes the working-area
    /// size so the page lays out at that size.
    /// </summary>
    void OutOfSight() {
      target = Bounds;
      targetMax = WindowState == FormWindowState.Maximized;
      WindowState = FormWindowState.Normal;
      var size = targetMax ? Screen.FromRectangle(target).WorkingArea.Size : target.Size;
      var left = SystemInformation.VirtualScreen;
      Bounds = new Rectangle(left.Left - size.Width - 100, left.Top, size.Width, size.Height);
    }

    void ShowSplash() {
      // 12 s at the most measured from the logo, however long preparation takes.
      splashFor.Start();
      // This timer runs in every case, even offscreen or with no splash, so Reveal is always
      // reached.
      var most = new Timer { Interval = SplashAtMostMs };
      most.Tick += delegate { most.Dispose(); Reveal(); };
      most.Start();
      // In offscreen runs, only the taskbar entry is hidden; the timer still ends the wait.
      if (Offscreen) { ShowInTaskbar = false; return; }
      var frames = Splash.Frames(Px(178));
      // Without frames no logo is shown, and the window still waits behind the scenes.
      if (frames == null) return;
      splash = new Splash(frames, Screen.FromRectangle(target).WorkingArea);
      splash.Show();
    }

    /// <summary>
    /// For example, if the animation took 1500 ms, the minimum is max(1000, 1750) = 1750 ms; with
    /// 600 ms already elapsed, the timer waits 1150 ms.
    /// </summary>
    void RevealSoon() {
      // At least one second of logo and one whole animation, counted from when the logo appeared.
      long left = Math.Max(SplashAtLeastMs, Splash.AnimationMs() + 250) - splashFor.ElapsedMilliseconds;
      if (left <= 0) { Reveal(); return; }
      var t = new Timer { Interval = (int)left };
      t.Tick += delegate { t.Dispose(); Reveal(); };
      t.Start();
    }

    // FENRORIO_DEBUG_PORT opens Chromium's remote debugging on that port.
    static string DebugPortArgument() {
      int port;
      var raw = Environment.GetEnvironmentVariable("FENRORIO_DEBUG_PORT");
      // Only ports 1025 to 65535 count. "9222" gives " --remote-debugging-port=9222", while "80",
      // "abc" or an unset variable give an empty string.
      return int.TryParse(raw, out port) && port > 1024 && port < 65536
        ? " --remote-debugging-port=" + port
        : "";
    }

    /// <summary>
    /// Runs at most once. It is reached from the 12 s timer, RevealSoon, AskClose and startup
    /// failures, whichever comes first.
    /// </summary>
    void Reveal() {
      if (revealed || IsDisposed) return;
      revealed = true;
      if (Offscreen) {
        // The offscreen render smoke never shows a window.
        if (splash != null) { splash.Close(); splash.Dispose(); splash = null; }
        return;
      }
      // Moving from the parked place to target is what makes the window visible; MaximizedBounds
      // is set first so maximizing keeps the taskbar uncovered.
      Bounds = target;
      if (targetMax) {
        MaximizedBounds = Screen.FromRectangle(target).WorkingArea;
        WindowState = FormWindowState.Maximized;
      }
      PlaceClose();
      Activate();
      if (splash != null) { splash.Close(); splash.Dispose(); splash = null; }
    }

    /// <summary>
    /// Rounds to the nearest pixel: at 1.5, Px(46) = 69 and Px(34) = 51.
    /// </summary>
    int Px(int design) { return (int)Math.Round(design * scale); }

    const int DialogW = 340, DialogH = 150, DialogPad = 24;

    // The same ring as the web app's buttons: a gap back to the dialog, the colour outside it.
    sealed class PillButton : Button {
      /// <summary>
      /// Fill is drawn at rest, Hover while the mouse is over or pressed, and Ring around the pill
      /// only while focused.
      /// </summary>
      internal Color Fill, Hover, Ring;
      bool over, down;

      internal PillButton() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
          | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand;
      }

      protected override bool ShowFocusCues { get { return false; } }

      protected override void OnMouseEnter(EventArgs e) { over = true; Invalidate(); base.OnMouseEnter(e); }
      protected override void OnMouseLeave(EventArgs e) { over = false; down = false; Invalidate(); base.OnMouseLeave(e); }
      protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
      protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
      protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
      protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

      /// <summary>
      /// Two half circles with a diameter equal to the height, joined by CloseFigure into straight
      /// top and bottom edges.
      /// </summary>
      static GraphicsPath Pill(RectangleF r) {
        float d = r.Height;
        var path = new GraphicsPath();
        path.AddArc(r.X, r.Y, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        path.CloseFigure();
        return path;
      }

      /// <summary>
      /// Clearing to the parent's colour lets the rounded ends blend into the dialog.
      /// </summary>
      protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // At a height of 40 pixels, Height / 18 is about 2.2, so the band is about 2.2 pixels; the
        // floor of 2 applies to short buttons.
        float ring = Math.Max(2f, Height / 18f);
        var outer = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        var inner = outer;
        inner.Inflate(-ring - 1, -ring - 1);
        // When focused, the full pill is filled with Ring and the fill pill is shrunk by ring + 1
        // on each side, leaving a Ring band around it.
        if (Focused) using (var path = Pill(outer))
        using (var brush = new SolidBrush(Ring))
          g.FillPath(brush, path);
        using (var path = Pill(Focused ? inner : outer))
        using (var brush = new SolidBrush(over || down ? Hover : Fill))
          g.FillPath(brush, path);
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
          TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
      }
    }

    // A ChromeButton never takes the focus: no focus cues and never the default button.
    sealed class ChromeButton : Button {
      /// <summary>
      /// Not selectable, so clicking a caption button does not take focus away from the web view.
      /// </summary>
      internal ChromeButton() { SetStyle(ControlStyles.Selectable, false); }
      protected override bool ShowFocusCues { get { return false; } }
      /// <summary>
      /// Always reports false, so the button is never drawn as the default button.
      /// </summary>
      public override void NotifyDefault(bool value) { base.NotifyDefault(false); }
    }

    /// <summary>
    /// Returns true only when Close is chosen; Cancel, Escape or closing the dialog otherwise
    /// return false.
    /// </summary>
    bool AskClose() {
      // The window may still be parked off screen, so it is revealed first and the dialog can
      // centre on it.
      Reveal();
      // The white of the web app, warmed towards cream so it does not burn.
      Color text = Color.FromArgb(242, 241, 239);
      Color accent = Color.FromArgb(253, 186, 8);
      // A borderless dialog in the web app's colours.
      using (var box = new Form {
        FormBorderStyle = FormBorderStyle.None,
        StartPosition = FormStartPosition.CenterParent,
        ShowInTaskbar = false,
        BackColor = Color.FromArgb(27, 29, 34),
        ClientSize = new Size(Px(DialogW), Px(DialogH)),
        Text = "Welberen"
      }) {
        var title = new Label();
        title.Text = "Close Welberen?"; title.ForeColor = text;
        title.Font = new Font("Segoe UI Semibold", 13f);
        title.AutoSize = true;
        title.Location = new Point(Px(DialogPad), Px(22));
        box.Controls.Add(title);
        var sub = new Label();
        sub.Text = "You can open it again from the Start menu.";
        sub.ForeColor = Color.FromArgb(150, 152, 158);
        sub.Font = new Font("Segoe UI", 9.5f);
        sub.AutoSize = true;
        sub.Location = new Point(Px(DialogPad + 1), Px(56));
        box.Controls.Add(sub);
        // The accent-filled button gets a ring in the text colour, and the grey button gets an
        // accent ring, so the ring always contrasts with the fill.
        Func<string, Color, Color, Color, PillButton> pillFor =
          delegate(string words, Color fill, Color fore, Color hover) {
            return new PillButton {
              Text = words,
              Font = new Font("Segoe UI Semibold", 10f),
              ForeColor = fore, Fill = fill, Hover = hover,
              Ring = fill == accent ? text : accent,
              Size = new Size(Px(112), Px(40)),
            };
          };
        PillButton cancel = pillFor("Cancel", Color.FromArgb(45, 47, 52), text,
            Color.FromArgb(60, 63, 69)),
          close = pillFor("Close", accent, Color.FromArgb(17, 17, 17), Color.FromArgb(255, 205, 64));
        // At 100 %: row = 150 − 24 − 40 = 86, Cancel sits at x = 340 − 24 − 112 = 204, and Close
        // sits at 204 − 10 − 112 = 82, left of Cancel.
        int row = box.ClientSize.Height - Px(DialogPad) - cancel.Height, gap = Px(10);
        cancel.Location = new Point(box.ClientSize.Width - Px(DialogPad) - cancel.Width, row);
        close.Location = new Point(cancel.Left - gap - close.Width, row);
        cancel.DialogResult = DialogResult.Cancel; close.DialogResult = DialogResult.OK;
        box.Controls.Add(close); box.Controls.Add(cancel);
        // Escape cancels, and focus starts on Cancel so a stray Enter does not close the app.
        box.CancelButton = cancel;
        box.Shown += delegate { cancel.Focus(); };
        // The corner preference needs the handle, so it is applied when the handle is created;
        // failure leaves square corners.
        box.HandleCreated += delegate {
          int pref = 2; // round corners, the same as the native frame
          try { DwmSetWindowAttribute(box.Handle, 33, ref pref, 4); } catch (Exception) { }
        };
        bool yes = box.ShowDialog(this) == DialogResult.OK;
        // Disposing the box leaves the fonts its labels and buttons were given.
        foreach (Control c in box.Controls) c.Font.Dispose();
        return yes;
      }
    }

    /// <summary>
    /// Replaces each character that is not allowed in a file name with '_', so "a:b" becomes "a_b".
    /// The profile name is used this way for the data, cache, download and account paths.
    /// </summary>
    internal static string Safe(string name) {
      foreach (char x in Path.GetInvalidFileNameChars()) name = name.Replace(x, '_');
      return name;
    }

    async Task Start() {
      // Settings and events need CoreWebView2, which exists only after this succeeds; on failure
      // the app reveals itself, explains and closes without asking.
      try { await web.EnsureCoreWebView2Async(); }
      catch (Exception e) {
        Reveal();
        MessageBox.Show(this,
          "Welberen needs Microsoft Edge WebView2, which could not start:\n\n" + e.Message,
          "Welberen", MessageBoxButtons.OK, MessageBoxIcon.Error);
        closeAsked = true; Close(); return;
      }
      var core = web.CoreWebView2;
      // No status bar and no browser shortcuts.
      core.Settings.IsStatusBarEnabled = false;
      if (Environment.GetEnvironmentVariable("FENRORIO_MUTE") == "1") core.IsMuted = true;
      core.Settings.AreBrowserAcceleratorKeysEnabled = false;
      // Only editable targets keep the built-in menu, which leaves cut, copy and paste in text
      // fields.
      core.ContextMenuRequested += delegate(object s, CoreWebView2ContextMenuRequestedEventArgs e) {
        if (!e.ContextMenuTarget.IsEditable) e.Handled = true;
      };
      // Clipboard reads and multiple downloads are allowed; every other permission is refused.
      core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) {
        var kind = e.PermissionKind;
        e.State = (kind == CoreWebView2PermissionKind.MultipleAutomaticDownloads ||
          kind == CoreWebView2PermissionKind.ClipboardRead) ? CoreWebView2PermissionState.Allow
          : CoreWebView2PermissionState.Deny;
      };
      core.Settings.AreDevToolsEnabled =
        Debugger.IsAttached || Environment.GetEnvironmentVariable("FENRORIO_DEVTOOLS") == "1";
      // Appends a marker to the default user agent instead of replacing it.
      core.Settings.UserAgent = core.Settings.UserAgent + " FenroRio/0.2";

      // Null means no UI folder was found, and the window closes without ever navigating.
      var ui = Program.UiFolder();
      if (ui == null) {
        Reveal();
        MessageBox.Show(this,
          "Welberen's screens are missing from its folder. Install Welberen again.",
          "Welberen", MessageBoxButtons.OK, MessageBoxIcon.Error);
        closeAsked = true; Close(); return;
      }

      // Adoption is attempted before probing, so a session taken over from the profile is probed
      // like a saved one.
      account = new Account(Path.Combine(Program.DataDir(), "accounts", Safe(profile) + ".dat"));
      // Not signed in yet: take over a session the site left in this profile.
      if (!account.SignedIn)
        await Adopt(core);
      if (account.SignedIn) account.StartProbing();
      var offline = new Offline(Path.Combine(Program.DataDir(), "downloads", Safe(profile)), account);
      local = new Local(ui, account, offline,
        Path.Combine(Program.DataDir(), "cache", Safe(profile)));
      // The server is started before the cookie is made, because the cookie carries local.Key and
      // the page's origin uses local.Port.
      local.Start(profile);
      local.StartWarming();
      // The local server's key, handed to the page as a cookie only it can send back.
      var key = core.CookieManager.CreateCookie(
        Local.KeyCookie, local.Key, "127.0.0.1", "/");
      key.IsHttpOnly = true; key.SameSite = CoreWebView2CookieSameSiteKind.Strict;
      core.CookieManager.AddOrUpdateCookie(key);
      // The page reports dragging, maximizing, video playback, its size and when it is ready.
      await core.AddScriptToExecuteOnDocumentCreatedAsync(
        "window.__fenroRio = 2;\n" + PageScript);

      downloads = new Downloads(core, offline, local);
      // Downloads sees each message first, and OnPage gets only what it declines; a message that
      // is not a string is dropped.
      core.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e) {
        string m = null;
        try { m = e.TryGetWebMessageAsString(); } catch (Exception) { return; }
        if (downloads.OnPage(m)) return;
        OnPage(m);
      };
      // An empty page title, or one equal to the app name, leaves the app name as the title.
      core.DocumentTitleChanged += delegate { Text = (string.IsNullOrEmpty(core.DocumentTitle) || core.DocumentTitle == "Welberen") ? "Welberen" : core.DocumentTitle; };
      // The page's own fullscreen drives the app fullscreen in both directions.
      core.ContainsFullScreenElementChanged += delegate { SetFull(core.ContainsFullScreenElement); };
      // Nothing opens another window: an address of ours stays here, anything else leaves through
      // the system's own browser.
      core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
        // Always handled, so no second WebView window is ever created.
        e.Handled = true;
        string inside = Inside(e.Uri);
        if (inside != null) core.Navigate(inside);
        else OpenOutside(Outside(e.Uri));
      };
      // The same rule for this window's own navigations: anything outside the loopback pages is
      // refused here and opened in the system's browser instead.
      core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
        // Allowed addresses continue; a loopback address outside the dashboard is cancelled here
        // and opened on the public site through Outside.
        if (Inside(e.Uri) != null) return;
        e.Cancel = true;
        OpenOutside(Outside(e.Uri));
      };
      // Navigation starts only after every handler and the cookie are in place.
      web.Source = new Uri(local.Origin + "/dashboard");
    }

    // Only about, data and blob addresses and the dashboard pages this window serves on the
    // loopback stay inside.
    string Inside(string url) {
      Uri u;
      // Returns the address unchanged when it may stay, or null; relative or unparsable addresses
      // are refused.
      if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return null;
      if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return url;
      // Before local exists, only about, data and blob addresses pass.
      if (local == null || u.Scheme != "http" || u.Host != "127.0.0.1"
        || u.Port != local.Port) return null;
      string path = u.AbsolutePath;
      if (path != "/" && path != "/dashboard" && !path.StartsWith("/dashboard/")) return null;
      return url;
    }

    /// <summary>
    /// An address on our own loopback port keeps its path, query and fragment but moves to the
    /// site's https origin, so /watch?id=3#t stays /watch?id=3#t there. Any other address is
    /// returned unchanged.
    /// </summary>
    string Outside(string url) {
      Uri u;
      if (local != null && Uri.TryCreate(url, UriKind.Absolute, out u)
        && u.Host == "127.0.0.1" && u.Port == local.Port)
        return "https://stream.example" + u.PathAndQuery + u.Fragment;
      return url;
    }

    // A session cookie the site left in this profile signs the account in.
    async Task Adopt(CoreWebView2 core) {
      // The last cookie with that name wins. Any failure leaves the account signed out, and
      // startup goes on.
      try {
        var cookies = await core.CookieManager.GetCookiesAsync("https://stream.example/");
        string session = null;
        foreach (var c in cookies) if (c.Name == "__Host-welberen") session = c.Value;
        if (session == null) return;
        // Run off the UI thread so adoption does not block the window.
        await Task.Run(() => account.Adopt(session, null));
      } catch (Exception) { }
    }

    /// <summary>
    /// Ignores null and unknown messages. Drag and maximize are ignored while the app is
    /// fullscreen.
    /// </summary>
    void OnPage(string m) {
      if (m == null) return;
      // Mouse capture is released first, and the message is then sent to the window itself, so a
      // press in the page's top strip moves the window.
      if (m == "drag" && !full) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); return; }
      if (m == "max" && !full) { ToggleMax(); return; }
      // The page's ready report only shortens the wait, and the minimum splash time still applies.
      if (m == "ready") { RevealSoon(); return; }
      if (m == "bright:up" || m == "bright:down") {
        // A brightness step is answered to the page with the new level.
        bool up = m == "bright:up";
        Brightness.Step(up, delegate(int level) {
          // Back on the window's thread before talking to the page.
          BeginInvoke(new Action(delegate {
            try {
              web.CoreWebView2.PostWebMessageAsJson(
                "{\"t\":\"bright\",\"level\":" + level + "}");
            } catch (Exception) { }
          }));
        });
        return;
      }
      if (m.StartsWith("playing:")) {
        // Any 'playing:' value other than 'playing:1' counts as not playing.
        playing = m == "playing:1";
        PlaceClose();
        return;
      }
      // The page reports its size once. Unless a place was saved or the window is maximized, the
      // window grows to fit the page, centred on its screen.
      if (m.StartsWith("size:") && !sized) {
        // Set before any check, so only the first report counts even when it is rejected.
        sized = true;
        // A saved place wins, and a maximized window, revealed or still intended, is not resized.
        if (File.Exists(PlaceFile())
          || (revealed ? WindowState != FormWindowState.Normal : targetMax)) return;
        var parts = m.Substring(5).Split(',');
        int pw, ph, vw, vh;
        if (parts.Length < 4
          || !int.TryParse(parts[0], out pw) || !int.TryParse(parts[1], out ph)
          || !int.TryParse(parts[2], out vw) || !int.TryParse(parts[3], out vh)
          || vw <= 0 || vh <= 0) return;
        // Converts CSS pixels to physical pixels: a 1270-pixel web view with a viewport of 1016
        // CSS pixels gives f = 1.25.
        double f = (double)web.Width / vw;
        var area = revealed ? Screen.FromControl(this).WorkingArea
          : Screen.FromRectangle(target).WorkingArea;
        // The window only grows, up to the working area. With f = 1, a page width of 1600, Edge 5
        // and a 1920-wide area, w = 1610 and x = (1920 − 1610) / 2 = 155.
        int w = Math.Min(area.Width, Math.Max(Width, (int)(pw * f) + 2 * Edge));
        int h = Math.Min(area.Height, Math.Max(Height, (int)(ph * f) + 2 * Edge));
        var r = new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        if (revealed) Bounds = r;
        // Still parked: it grows leftwards, so its right edge stays off every screen.
        else { target = r; Bounds = new Rectangle(Right - w, Top, w, h); }
      }
    }

    /// <summary>
    /// Ignored in fullscreen; otherwise it maximizes to the working area of the current screen, or
    /// restores.
    /// </summary>
    void ToggleMax() {
      if (full) return;
      MaximizedBounds = Screen.FromControl(this).WorkingArea;
      WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }

    void PlaceClose() {
      // Close to the corner when maximised, inside the resize edge when restored.
      int inset = WindowState == FormWindowState.Maximized ? Px(2) : Edge + Px(6);
      closeButton.Location = new Point(ClientSize.Width - closeButton.Width - inset, inset);
      // The caption buttons hide in fullscreen and during large video, and the three buttons
      // always share one visibility.
      closeButton.Visible = !full && !playing;
      // The buttons are laid out right to left: close, then maximize, then minimize.
      maxButton.Location = new Point(closeButton.Left - maxButton.Width, inset);
      maxButton.Text = WindowState == FormWindowState.Maximized ? "\uE923" : "\uE922";
      maxButton.Visible = closeButton.Visible;
      minButton.Location = new Point(maxButton.Left - minButton.Width, inset);
      minButton.Visible = closeButton.Visible;
      // Restored windows keep a resize edge; maximized and fullscreen windows have none.
      Padding = WindowState == FormWindowState.Maximized || full
        ? Padding.Empty : new Padding(Edge);
      Corners();
    }

    /// <summary>
    /// Caches the last applied corner style, so Corners calls DWM only when the style changes.
    /// </summary>
    bool squared;
    void Corners() {
      bool square = WindowState == FormWindowState.Maximized || full;
      // Before the handle exists nothing is applied; OnHandleCreated applies it later.
      if (!IsHandleCreated || square == squared) return;
      squared = square;
      int pref = square ? 1 /*DWMWCP_DONOTROUND*/ : 2 /*DWMWCP_ROUND*/;
      int border = square ? -2 /*transparent*/ : -1 /*default*/;
      try {
        DwmSetWindowAttribute(Handle, 33, ref pref, 4);
        DwmSetWindowAttribute(Handle, 34, ref border, 4);
      } catch (Exception) { }
    }

    // WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU: Windows minimizes a borderless window by itself.
    protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.Style |= 0x000B0000; return cp; } }
    /// <summary>
    /// The cache is reset so Corners reapplies the style that fits the current state to the new
    /// handle.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      int pref = 2; // round the corners like any other window
      try { DwmSetWindowAttribute(Handle, 33, ref pref, 4); } catch (Exception) { }
      squared = false; Corners();
      // Relaunch.Set is called with true for each new handle and with false when it is destroyed,
      // so the registration follows the handle.
      Relaunch.Set(Handle, profile, true);
    }
    protected override void OnHandleDestroyed(EventArgs e) {
      Relaunch.Set(Handle, profile, false);
      base.OnHandleDestroyed(e);
    }
    /// <summary>
    /// A zero showMessage disables the bring-forward path.
    /// </summary>
    protected override void WndProc(ref Message m) {
      // Another instance asks this window to come forward.
      if (showMessage != 0 && m.Msg == showMessage) {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show(); Activate();
        // If Windows refuses the foreground change, switching TopMost on and off still raises the
        // window above the others.
        if (!SetForegroundWindow(Handle)) { TopMost = true; TopMost = false; }
        return;
      }
      // The default handling runs first, and only the edge bands below replace its result; the
      // page area keeps the default.
      base.WndProc(ref m);
      if (m.Msg != 0x84 || full) return;
      if (WindowState == FormWindowState.Maximized) return;
      // No frame, so the edges are hit-tested here for resizing.
      var p = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
      // The grab band is two pixels wider than the padding; at 150 % Edge is 8, so the band is 10
      // pixels.
      int t = Edge + 2;
      bool l = p.X < t, r = p.X >= ClientSize.Width - t, top = p.Y < t, btm = p.Y >= ClientSize.Height - t;
      // Corners are tested before sides, so a point in a corner gets the corner result and not a
      // side result.
      if (top && l) { m.Result = (IntPtr)13; return; }
      if (top && r) { m.Result = (IntPtr)14; return; }
      if (btm && l) { m.Result = (IntPtr)16; return; }
      if (btm && r) { m.Result = (IntPtr)17; return; }
      if (l) { m.Result = (IntPtr)10; return; }
      if (r) { m.Result = (IntPtr)11; return; }
      if (top) { m.Result = (IntPtr)12; return; }
      if (btm) { m.Result = (IntPtr)15; return; }
    }

    /// <summary>
    /// Silently drops anything unparsable or outside http, https and mailto, as well as any launch
    /// failure.
    /// </summary>
    static void OpenOutside(string url) {
      Uri u;
      if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
      if (u.Scheme != "https" && u.Scheme != "http" && u.Scheme != "mailto") return;
      try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch (Exception) { }
    }

    // F11 toggles fullscreen; Escape leaves it unless the page holds its own fullscreen element.
    void OnKey(object sender, KeyEventArgs e) {
      // KeyPreview lets the form see these keys before its child controls.
      if (e.KeyCode == Keys.F11) { SetFull(!full); e.Handled = true; return; }
      // When the page holds a fullscreen element, Escape is left to the page, and its exit then
      // ends the app fullscreen through ContainsFullScreenElementChanged.
      if (e.KeyCode == Keys.Escape && full
        && web.CoreWebView2 != null && !web.CoreWebView2.ContainsFullScreenElement) {
        SetFull(false); e.Handled = true;
      }
    }

    /// <summary>
    /// Does nothing if the state does not change, so beforeFull is not overwritten by a second
    /// call.
    /// </summary>
    void SetFull(bool on) {
      if (on == full) return;
      full = on;
      if (on) {
        beforeFull = WindowState;
        WindowState = FormWindowState.Normal; // maximized windows do not spill onto other screens
        // The whole screen bounds, taskbar included, become the maximized area.
        MaximizedBounds = Screen.FromControl(this).Bounds;
        WindowState = FormWindowState.Maximized;
      } else {
        WindowState = FormWindowState.Normal;
        // Going back to Normal before restoring the working area makes a later maximize avoid the
        // taskbar again.
        MaximizedBounds = Screen.FromControl(this).WorkingArea;
        WindowState = beforeFull;
      }
      PlaceClose();
    }

    /// <summary>
    /// Holds one line in the form "x,y,w,h,max" or "x,y,w,h,normal" in physical pixels.
    /// </summary>
    string PlaceFile() { return Path.Combine(Program.DataDir(), "window.txt"); }
    void RestorePlace() {
      // The default x of -30000 lies off every screen, so with no file the window is centred at
      // 1280 × 800 design pixels.
      var r = new Rectangle(-30000, 0, Px(1280), Px(800));
      bool max = false;
      try {
        // A missing or malformed file throws and is ignored, keeping whatever was parsed before
        // the error.
        var f = File.ReadAllText(PlaceFile()).Split(',');
        r = new Rectangle(int.Parse(f[0]), int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]));
        max = f.Length > 4 && f[4] == "max";
      } catch (Exception) { }
      bool onScreen = false;
      foreach (var s in Screen.AllScreens) if (s.WorkingArea.IntersectsWith(r)) onScreen = true;
      // A place that touches no working area is centred on the primary screen and clipped to its
      // size.
      if (!onScreen) {
        var area = Screen.PrimaryScreen.WorkingArea;
        int w = Math.Min(r.Width, area.Width), h = Math.Min(r.Height, area.Height);
        r = new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
      }
      Bounds = r;
      MaximizedBounds = Screen.FromRectangle(r).WorkingArea; // never cover the taskbar
      if (max) WindowState = FormWindowState.Maximized;
    }
    /// <summary>
    /// Saves even when the window was never revealed; in that case target stands for the place the
    /// user would have seen.
    /// </summary>
    void SavePlace() {
      // A render-smoke run moves nothing the user will get back.
      if (Offscreen) return;
      try {
        // Leaving fullscreen first restores the state from before it, so that state is the one
        // saved.
        if (full) SetFull(false);
        // Restored size and state, so maximized starts still restore to a real window.
        var b = revealed
          ? (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds) : target;
        // A maximized or minimized window saves RestoreBounds, and a minimized one is saved as
        // normal.
        bool max = revealed
          ? WindowState == FormWindowState.Maximized : targetMax;
        File.WriteAllText(PlaceFile(),
          string.Format("{0},{1},{2},{3},{4}", b.X, b.Y, b.Width, b.Height,
            max ? "max" : "normal"));
      } catch (Exception) { }
    }
  }
}
