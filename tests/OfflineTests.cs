/*
 * Tests a Desk (Account, Offline and Local without a window) by asking its loopback server and
 * checking answers and files. Answers fetched while the server is up are kept and served with
 * X-Welberen-Offline: 1 once it stops, or at once when FENRORIO_OFFLINE forces it. A title held
 * through Desk.Hold plays from local URLs with byte ranges, while progress made offline is queued
 * in positions.json and sent once the server is reached again. Other tests cover sign-out on a
 * forgotten account, about.json and posters kept beside a held title, and poster warming.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace FenroRio.Tests {
  // The machine's answers passed on and kept, titles held here played, and progress kept while
  // the machine is away.
  public class OfflineTests {
    [Fact]
    public void KeptAnswersServeWhileTheMachineIsAway() {
      byte[] film;
      var stand = Setup.Stand(Library.Make(out film));
      try {
        var d = new Desk();
        d.SignIn();
        // A long poll is asked once while online so that its 503 later comes from being offline
        // and not from the path itself.
        Assert.Equal(200, (int)d.Ask("/api/movies?wait=1").StatusCode);
        var live = d.Ask("/api/movies");
        Assert.Null(live.Headers["X-Welberen-Offline"]);
        Assert.Contains("\"title\":\"Film\"", Setup.Text(live));
        stand.Stop();
        var kept = d.Ask("/api/movies");
        Assert.Equal("1", kept.Headers["X-Welberen-Offline"]);
        Assert.Contains("\"title\":\"Film\"", Setup.Text(kept));
        // /api/others was never asked while online, so nothing is kept for it and the answer
        // carries OFFLINE instead.
        Assert.Contains("OFFLINE", Setup.Text(d.Ask("/api/others")));
        // A long poll is never answered from what was kept.
        Assert.Equal(503, (int)d.Ask("/api/movies?wait=1").StatusCode);
      } finally { stand.Stop(); }
    }

    // FENRORIO_OFFLINE is read once per program, so it is read in a domain of its own.
    static void Forced() {
      // Runs inside the new domain over the same data folder, so the fresh Desk finds the answers
      // kept by the outer one; the header and body are passed back as one string through SetData.
      var d = new Desk((string)AppDomain.CurrentDomain.GetData("data"));
      var r = d.Ask("/api/movies");
      AppDomain.CurrentDomain.SetData("offline", r.Headers["X-Welberen-Offline"] + " " + Setup.Text(r));
    }

    [Fact]
    public void ForcedOfflineServesWhatWasKeptWithoutAsking() {
      byte[] film;
      var stand = Setup.Stand(Library.Make(out film));
      try {
        var d = new Desk();
        d.SignIn();
        // Asked once online so /api/movies is kept before offline is forced.
        d.Text("/api/movies");
        // Set before the domain is made so that domain's first and only read sees it; the server
        // keeps running, so the "1" header shows nothing was asked of it.
        Environment.SetEnvironmentVariable("FENRORIO_OFFLINE", "1");
        var domain = AppDomain.CreateDomain("offline", null, new AppDomainSetup { ApplicationBase = Setup.Bin });
        try {
          domain.SetData("data", d.Data);
          domain.DoCallBack(Forced);
          var got = (string)domain.GetData("offline");
          Assert.StartsWith("1 [", got);
          Assert.Contains("\"title\":\"Film\"", got);
        } finally {
          // Cleared here because the variable is process-wide.
          Environment.SetEnvironmentVariable("FENRORIO_OFFLINE", null);
          AppDomain.Unload(domain);
        }
      } finally { stand.Stop(); }
    }

    [Fact]
    public void AnAccountTheMachineNoLongerKnowsEnds() {
      var stand = Setup.Stand();
      try {
        var d = new Desk();
        d.SignIn();
        int status;
        // Signs out on the server directly, behind the Desk's back; the next call through Local
        // gets 401, which ends the local account and deletes its p.dat.
        Account.Call("POST", d.Account.Base + "/api/account/logout", "{}", d.Account.Session, out status);
        Assert.Equal(401, (int)d.Ask("/api/account/me").StatusCode);
        Assert.False(d.Account.SignedIn);
        Assert.False(File.Exists(Path.Combine(d.Data, "accounts", "p.dat")));
      } finally { stand.Stop(); }
    }

    [Fact]
    public void AHeldTitlePlaysFromHereAndItsProgressWaitsForTheMachine() {
      byte[] film;
      var stand = Setup.Stand(Library.Make(out film));
      try {
        var d = new Desk();
        int id = d.SignIn();
        d.Hold(id, film);
        // Even online, a held title's session points at the local copy and writes session.json
        // beside it.
        var online = d.Text("/api/playback/sessions", "POST", "{\"mediaFileId\":" + id + "}");
        Assert.Contains("\"url\":\"/_desk/dl/" + id + "/film\"", online);
        Assert.True(File.Exists(Path.Combine(d.Offline.DirOf(id), "session.json")));
        Assert.Contains("\"recorded\":true", d.Text("/api/progress", "POST", "{\"mediaFileId\":" + id + ",\"positionSec\":100}"));
        Assert.Equal(100, stand.Progress[id]);

        stand.Stop();
        // Offline, progress is not recorded but kept, marked pending.
        Assert.Contains("\"recorded\":false,\"kept\":true", d.Text("/api/progress", "POST", "{\"mediaFileId\":" + id + ",\"positionSec\":600}"));
        Assert.Contains("\"pending\":true", File.ReadAllText(Path.Combine(d.Offline.Root, "positions.json")));
        var made = d.Text("/api/playback/sessions", "POST", "{\"mediaFileId\":" + id + "}");
        Assert.Contains("\"sessionId\":\"desk-" + id, made);
        // 592 is eight seconds short of the 600 kept while offline.
        Assert.Contains("\"startPositionSec\":592", made);
        Assert.Contains("\"url\":\"/_desk/dl/" + id + "/subs/en.vtt\"", made);
        // The film is 700000 bytes, so a range from 699000 returns the last 1000 with 206.
        var part = d.Ask("/_desk/dl/" + id + "/film", range: "699000");
        Assert.Equal(206, (int)part.StatusCode);
        Assert.Equal(1000, part.ContentLength);
        part.Close();
        // 700000 is one past the last byte, 699999, so the range cannot be met: 416.
        Assert.Equal(416, (int)d.Ask("/_desk/dl/" + id + "/film", range: "700000").StatusCode);
        string sid = System.Text.RegularExpressions.Regex.Match(made, "\"sessionId\":\"([^\"]+)\"").Groups[1].Value;
        Assert.Equal(204, (int)d.Ask("/api/playback/sessions/" + sid + "/close", "POST", "{}").StatusCode);

        // Back: the next answer that reaches the machine sends what was kept.
        stand.Start();
        d.Text("/api/shows");
        // Polled because the kept 600 is expected to arrive only after the /api/shows answer.
        Setup.Until(() => { lock (stand.Progress) return stand.Progress[id] == 600; }, 10000, "the kept progress");
      } finally { stand.Stop(); }
    }

    [Fact]
    public void AHeldTitlesPageAndPicturesAreKeptBesideIt() {
      byte[] film;
      var stand = Setup.Stand(Library.Make(out film));
      try {
        var d = new Desk();
        int id = d.SignIn();
        d.Hold(id, film);
        // Opening a held title's page writes about.json with its movie id and poster path and
        // caches the poster; polled since the file may appear after the answer.
        d.Text("/api/movies/" + id);
        var about = Path.Combine(d.Offline.DirOf(id), "about.json");
        Setup.Until(() => File.Exists(about), 10000, "about.json");
        Assert.Contains("\"movie\":" + id, File.ReadAllText(about));
        Assert.Contains("\"poster\":\"/img/" + id + ".png\"", File.ReadAllText(about));
        Assert.True(d.Local.HasCached("/img/" + id + ".png"));
      } finally { stand.Stop(); }
    }

    [Fact]
    public void WarmingFetchesTheListedPostersAhead() {
      byte[] film;
      var stand = Setup.Stand(Library.Make(out film));
      try {
        var d = new Desk();
        int id = d.SignIn();
        d.Text("/api/movies");
        // Listing alone does not fetch posters.
        Assert.False(d.Local.HasCached("/img/" + id + ".png"));
        // One round, as StartWarming runs it once the machine is there.
        Assert.True((bool)typeof(Local).GetMethod("Warm", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d.Local, null));
        Assert.True(d.Local.HasCached("/img/" + id + ".png"));
      } finally { stand.Stop(); }
    }
  }
}
