using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FenroRio {
  // The logo shown while the page loads behind it: the frames of the `splash` folder beside the
  // program, played once, the last one held.
  sealed class Splash : Form {
    const int FrameMs = 40;
    static readonly string[] Pictures = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

    readonly Bitmap[] frames;
    readonly Timer timer;
    int at;

    static string[] Files() {
      var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "splash");
      if (!Directory.Exists(dir)) return new string[0];
      return Directory.GetFiles(dir)
        .Where(f => Pictures.Contains(Path.GetExtension(f).ToLowerInvariant()))
        .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
    }

    // Each frame scaled to px by px; null when the folder or its frames are missing.
    internal static Bitmap[] Frames(int px) {
      var files = Files();
      if (files.Length == 0) return null;
      try {
        return files.Select(f => {
          using (var image = Image.FromFile(f)) return new Bitmap(image, px, px);
        }).ToArray();
      } catch (Exception) { return null; }
    }

    // One pass of the animation.
    internal static long AnimationMs() { return (long)Files().Length * FrameMs; }

    internal Splash(Bitmap[] frames, Rectangle area) {
      this.frames = frames;
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      BackColor = Color.FromArgb(7, 8, 10);
      DoubleBuffered = true;
      var size = frames[0].Size;
      Bounds = new Rectangle(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2,
        size.Width, size.Height);
      timer = new Timer { Interval = FrameMs };
      timer.Tick += delegate {
        // Played once: the last frame stays.
        if (at < this.frames.Length - 1) { at++; Invalidate(); } else timer.Stop();
      };
      Shown += delegate { timer.Start(); };
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      e.Graphics.DrawImage(frames[at], 0, 0, frames[at].Width, frames[at].Height);
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        timer.Dispose();
        foreach (var f in frames) f.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
