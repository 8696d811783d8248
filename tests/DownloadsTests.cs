/*
 * Drives a running Window by sending "post dl:..." lines to its debugging port, then waits for
 * matching lines the program writes back and checks the files left on disk. Every test serves a
 * library from Library.Make through Setup.Stand and signs in to get the film's id. It stops that
 * server in a finally block so a failed assertion still frees its port. The tests cover a
 * completed save and its offline playback, a failed save resumed from a partial file, listing and
 * removal, and the auto-delete sweep.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FenroRio.Tests {
  // Saving titles for offline playback, as the page asks the window for it.
  public class DownloadsTests {
    /// <summary>
    /// The folder a save is expected in:
    /// &lt;data&gt;/Welberen/Desktop/downloads/&lt;profile&gt;/&lt;id&gt;; for the default profile
    /// "test" and id 5 that ends in downloads/test/5.
    /// </summary>
    static string Folder(Window w, int id) {
      return Path.Combine(w.Data, "Welberen", "Desktop", "downloads", w.Profile, id.ToString());
    }

    [Fact]
    public void ASavedTitleHoldsItsFilesAndPlaysWithTheMachineAway() {
      byte[] film;
      var stand = Setup.Stand(Library.Make(out film));
      try {
        using (var w = new Window()) {
          int id = Library.SignIn(w.Origin, w.Cookie);
          // The ":movie:<id>" part is what later shows up as "movie" in about.json and lets the
          // list carry the title; the save in the sweep test omits it.
          w.Send("post dl:save:" + id + ":movie:" + id);
          // Next drops every line that does not match, so waiting for "saving" before "done" also
          // checks their order: a "done" arriving first would be skipped and the second wait would
          // time out.
          w.Next(l => l.Contains("\"state\":\"saving\""));
          w.Next(l => l.Contains("\"state\":\"done\""));
          var dir = Folder(w, id);
          Assert.Equal(film, File.ReadAllBytes(Path.Combine(dir, "Film.mp4")));
          Assert.Contains("\"filename\":\"Film.mp4\"", File.ReadAllText(Path.Combine(dir, "manifest.json")));
          Assert.StartsWith("WEBVTT", File.ReadAllText(Path.Combine(dir, "en.vtt")));
          // .done holds the saved byte count, 700000 for the film Library.Make writes.
          Assert.Equal(film.Length.ToString(), File.ReadAllText(Path.Combine(dir, ".done")));
          Assert.Contains("\"movie\":" + id, File.ReadAllText(Path.Combine(dir, "about.json")));
          Assert.NotEmpty(Directory.GetFiles(Path.Combine(dir, "keep")));

          // With the server stopped, the window still answers a playback session for the saved
          // title, with an id of the form desk-<id>-.
          stand.Stop();
          var session = Setup.Text(Setup.Ask(w.Origin + "/api/playback/sessions", "POST", "{\"mediaFileId\":" + id + "}", w.Cookie));
          Assert.Contains("\"sessionId\":\"desk-" + id + "-", session);
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void ASaveFailsWithTheMachineAwayAndResumesFromWhatIsThere() {
      byte[] film;
      var stand = Setup.Stand(Library.Make(out film));
      try {
        using (var w = new Window()) {
          int id = Library.SignIn(w.Origin, w.Cookie);
          stand.Stop();
          // The server is already stopped, so this save must fail, report a reason and leave no
          // .done marker.
          w.Send("post dl:save:" + id);
          Assert.Contains("\"reason\":", w.Next(l => l.Contains("\"state\":\"failed\"")));
          Assert.False(File.Exists(Path.Combine(Folder(w, id), ".done")));

          // What an earlier try left: its first bytes are kept, not fetched again.
          stand.Start();
          // 1000 zero bytes stand for a partly saved file; the film itself is random bytes, so
          // zeros surviving in the result prove they were not fetched again.
          File.WriteAllBytes(Path.Combine(Folder(w, id), "Film.mp4"), new byte[1000]);
          w.Send("post dl:save:" + id);
          w.Next(l => l.Contains("\"state\":\"done\""));
          var saved = File.ReadAllBytes(Path.Combine(Folder(w, id), "Film.mp4"));
          Assert.Equal(new byte[1000], saved.Take(1000).ToArray());
          // The rest must be the film from byte 1000 on, so the save continued from the file's
          // existing length.
          Assert.Equal(film.Skip(1000).ToArray(), saved.Skip(1000).ToArray());
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void TheListNamesASavedTitleUntilItIsRemoved() {
      byte[] film;
      var stand = Setup.Stand(Library.Make(out film));
      try {
        using (var w = new Window()) {
          int id = Library.SignIn(w.Origin, w.Cookie);
          w.Send("post dl:save:" + id + ":movie:" + id);
          w.Next(l => l.Contains("\"state\":\"done\""));
          w.Send("post dl:list");
          var list = w.Next(l => l.Contains("\"t\":\"dl-list\""));
          Assert.Contains("\"id\":" + id + ",\"title\":\"Film\"", list);
          Assert.Contains("\"done\":true", list);
          // Removing answers with a fresh list, without a separate dl:list, and deletes the
          // title's folder.
          w.Send("post dl:remove:" + id);
          list = w.Next(l => l.Contains("\"t\":\"dl-list\""));
          Assert.DoesNotContain("\"id\":" + id, list);
          Assert.False(Directory.Exists(Folder(w, id)));
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void AutoDeleteSweepsAWatchedTitleAndTellsThePage() {
      byte[] film;
      var stand = Setup.Stand(Library.Make(out film));
      try {
        using (var w = new Window()) {
          int id = Library.SignIn(w.Origin, w.Cookie);
          w.Send("post dl:save:" + id);
          w.Next(l => l.Contains("\"state\":\"done\""));
          // Reports 95 of 100 seconds played, the state the test name calls watched.
          Setup.Ask(w.Origin + "/api/progress", "POST", "{\"mediaFileId\":" + id + ",\"positionSec\":95,\"durationSec\":100}", w.Cookie).Close();
          w.Send("post dl:auto:off");
          Assert.Contains("\"autoDelete\":\"off\"", w.Next(l => l.Contains("\"t\":\"dl-list\"")));
          // Half a second gives a sweep time to run if "off" failed to stop it; the folder must
          // still be there.
          System.Threading.Thread.Sleep(500);
          Assert.True(Directory.Exists(Folder(w, id)));
          w.Send("post dl:auto:now");
          // The first list only echoes the new setting, so the sweep's removal is checked in the
          // list that follows it.
          w.Next(l => l.Contains("\"t\":\"dl-list\"") && l.Contains("\"autoDelete\":\"now\""));
          // The sweep's own list, unasked.
          var swept = w.Next(l => l.Contains("\"t\":\"dl-list\""));
          Assert.DoesNotContain("\"id\":" + id, swept);
          Assert.False(Directory.Exists(Folder(w, id)));
        }
      } finally { stand.Stop(); }
    }
  }
}
