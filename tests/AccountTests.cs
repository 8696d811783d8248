using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace FenroRio.Tests {
  // Signing in through the relay, the profile, the route and sign-out, through the window's
  // loopback server.
  public class AccountTests {
    [Fact]
    public void SigningInAndOutGoesThroughTheRelay() {
      var stand = Setup.Stand();
      try {
        var d = new Desk();
        // Before sign-in the desk refuses register with 400, guarded data with SIGN_IN_REQUIRED,
        // and a direct relay call with NOT_IN_APP. A wrong password comes back from the relay as
        // 401 INVALID_CREDENTIALS.
        Assert.Equal(400, (int)d.Ask("/api/account/register", "POST", "{}").StatusCode);
        Assert.Contains("SIGN_IN_REQUIRED", Setup.Text(d.Ask("/api/movies")));
        Assert.Contains("NOT_IN_APP", Setup.Text(d.Ask("/_relay/signin", "POST", "{}")));
        var wrong = d.Ask("/api/account/login", "POST", "{\"email\":\"ann@example.com\",\"password\":\"nope\"}");
        Assert.Equal(401, (int)wrong.StatusCode);
        Assert.Contains("INVALID_CREDENTIALS", Setup.Text(wrong));
        d.SignIn();
        Assert.Contains("\"signedIn\":true,\"email\":\"ann@example.com\",\"machine\":\"home\"", d.Text("/_desk/state"));
        string session = d.Account.Session;
        // Signing in writes the profile to accounts/p.dat, and signing out must delete it again.
        Assert.True(File.Exists(Path.Combine(d.Data, "accounts", "p.dat")));

        d.Text("/_desk/signout", "POST", "{}");
        Assert.False(File.Exists(Path.Combine(d.Data, "accounts", "p.dat")));
        // The machine no longer knows the session.
        Assert.False(new Desk().Account.Adopt(session, null));
      } finally { stand.Stop(); }
    }

    [Fact]
    public void ARelayThatDoesNotAnswerIsSaidSo() {
      var stand = Setup.Stand();
      // The relay is stopped before use, so the login finds nothing listening. The desk must then
      // answer 503 RELAY_UNREACHABLE, not pass on a relay error.
      stand.Stop();
      var r = new Desk().Ask("/api/account/login", "POST", "{\"email\":\"ann@example.com\",\"password\":\"secret\"}");
      Assert.Equal(503, (int)r.StatusCode);
      Assert.Contains("RELAY_UNREACHABLE", Setup.Text(r));
    }

    [Fact]
    public void AnEmailCodeSignsIn() {
      var stand = Setup.Stand();
      var console = Console.Out;
      var said = new StringWriter();
      try {
        Console.SetOut(said);
        var d = new Desk();
        Assert.Equal(200, (int)d.Ask("/api/account/email-code", "POST", "{\"email\":\"ann@example.com\"}").StatusCode);
        string code = Regex.Match(said.ToString(), @"ann@example\.com: (\d{6})").Groups[1].Value;
        var wrong = d.Ask("/api/account/email-code/verify", "POST", "{\"email\":\"ann@example.com\",\"code\":\"x\"}");
        Assert.Equal(401, (int)wrong.StatusCode);
        wrong.Close();
        var right = d.Ask("/api/account/email-code/verify", "POST", "{\"email\":\"ann@example.com\",\"code\":\"" + code + "\"}");
        Assert.Equal(200, (int)right.StatusCode);
        right.Close();
        Assert.True(d.Account.SignedIn);
      } finally { Console.SetOut(console); stand.Stop(); }
    }

    [Fact]
    public void TheProfileSurvivesARestartUnlessItsBaseIsOutsideTheRelay() {
      var stand = Setup.Stand();
      try {
        var d = new Desk();
        d.SignIn();
        // A second Desk over the same data folder must read the saved profile back, still signed
        // in as the same email.
        var again = new Desk(d.Data);
        Assert.True(again.Account.SignedIn);
        Assert.Equal("ann@example.com", again.Account.Email);

        // Adopt keeps a session the machine knows, and refuses one it does not.
        Assert.True(new Desk().Account.Adopt(d.Account.Session, null));
        Assert.False(new Desk().Account.Adopt("home.unknown", null));

        // This writes a profile protected for the current user, whose url points to a host other
        // than the relay. Loading it must not count as signed in.
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(
          "{\"session\":\"home.x\",\"url\":\"https://elsewhere.example/m/home\"}"),
          Encoding.UTF8.GetBytes("fenrorio-account-1"), DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(d.Data, "accounts", "p.dat"), blob);
        Assert.False(new Account(Path.Combine(d.Data, "accounts", "p.dat")).SignedIn);
      } finally { stand.Stop(); }
    }

    [Fact]
    public void TheRouteFollowsTheMachine() {
      var stand = Setup.Stand();
      try {
        var d = new Desk();
        d.SignIn();
        // Reachable is forced false first, so the wait can pass only after a probe succeeds. After
        // Stop, a new round of probing must turn it false and report the route as offline.
        d.Account.Reachable = false;
        d.Account.StartProbing();
        Setup.Until(() => d.Account.Reachable, 10000, "the probe");
        Assert.Contains("\"route\":\"relay\"", d.Text("/_desk/state"));
        stand.Stop();
        d.Account.StartProbing();
        Setup.Until(() => !d.Account.Reachable, 10000, "the probe");
        Assert.Contains("\"route\":\"offline\"", d.Text("/_desk/state"));
      } finally { stand.Stop(); }
    }
  }
}
