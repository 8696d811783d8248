using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenroRio {
  // One remembered Welberen account: the session, the relay base it was signed in with
  // ("https://welberen.tv/m/<machine>"), and the private addresses the machine has been seen at.
  //
  // The profile lives in a file of its own, encrypted with DPAPI for the current user.
  //
  // Saving is behind `gate`: the probe timer and the sign-in request can both write the profile.
  internal sealed class Account {
    private readonly string file;
    private readonly object gate = new object();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private string lanUrl;
    // Every private address the server has reported for this machine; `lanUrl` is the one
    // that last answered.
    private List<string> lanUrls = new List<string>();
    // null: work through the relay. Non-null: the machine was just seen at that address,
    // and that is where traffic goes.
    private volatile string route;
    internal volatile bool Reachable = true;
    private Timer probeTimer;
    private long lastKick;
    private int probing;

    internal const string Relay = "https://welberen.tv";
    // Sent as the User-Agent on every request.
    internal const string Agent = "FenroRio/0.2 (Windows)";

    internal string Session { get; private set; }
    internal string Url { get; private set; }
    internal string Email { get; private set; }
    internal bool SignedIn { get { return Session != null; } }
    // The address every request actually goes to: the LAN one while the machine has been
    // seen there, otherwise the one it was signed in with.
    internal string Base { get { string r = route; return r != null ? r : Url; } }
    // For Settings: "lan" the machine answers on the local network, "relay" traffic goes
    // through the relay, "offline" the machine is unreachable, "none" not signed in.
    internal string RouteName { get { return !SignedIn ? "none" : (!Reachable ? "offline" : (route == null ? "relay" : "lan")); } }

    /// <summary>
    /// Anchored at both ends and limited to the relay host, so a base that points anywhere else is
    /// refused at load, sign-in and adoption alike.
    /// </summary>
    private static readonly Regex RelayBase =
      new Regex(@"^https://welberen\.tv/m/([a-z0-9][a-z0-9-]*)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Accepts only plain http to an RFC 1918 address with an explicit port and no path; anything
    /// else the server reports is ignored.
    /// </summary>
    private static readonly Regex Private =
      new Regex(@"^http://(10\.|192\.168\.|172\.(1[6-9]|2\d|3[01])\.)[\d.]+:\d+$");
    /// <summary>
    /// Extra DPAPI entropy: a blob protected without these exact bytes will not unprotect here, and
    /// Load then clears the profile.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("fenrorio-account-1");

    internal Account(string file) { this.file = file; Load(); }

    // The machine id of the relay base the profile was signed in with, in lower case: the
    // key the LAN answers for.
    internal string Machine {
      get {
        Match m = Url == null ? null : RelayBase.Match(Url);
        return m != null && m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
      }
    }

    #region load / save

    private void Load() {
      try {
        if (!File.Exists(file)) return;
        Dictionary<String, Object> doc = json.Deserialize<Dictionary<String, Object>>(
          Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy,
            DataProtectionScope.CurrentUser)));
        Session = doc["session"] as String;
        Url = doc["url"] as String;
        Object o;
        Email = doc.TryGetValue("email", out o) ? o as String : null;
        lanUrl = doc.TryGetValue("lanUrl", out o) ? o as String : null;
        if (doc.TryGetValue("lanUrls", out o) && o is ArrayList)
          foreach (Object x in (ArrayList)o) if (x is String) lanUrls.Add((String)x);
        // A profile without a session or with a base outside the relay is dropped in memory only;
        // the file stays until the next save or sign-out.
        if (Session == null || Url == null || !RelayBase.IsMatch(Url)) Clear(false);
      } catch (Exception) { Clear(false); }
    }

    private void Save() {
      lock (gate) {
        Dictionary<String, Object> doc = new Dictionary<String, Object>();
        doc["session"] = Session; doc["url"] = Url; doc["email"] = Email; doc["lanUrl"] = lanUrl;
        doc["lanUrls"] = lanUrls;
        byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(doc)),
          Entropy, DataProtectionScope.CurrentUser);
        // The folder may not exist yet on a first save.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, blob);
      }
    }

    private void Clear(bool write) {
      Session = null; Url = null; Email = null; lanUrl = null;
      lanUrls = new List<string>();
      // The cached LAN route belongs to the old machine and must not outlive the profile.
      route = null;
      if (write) { try { File.Delete(file); } catch (Exception) { } }
    }

    #endregion

    #region sign in / profiles

    // Signed out, but a session is offered: its machine id is the part before the first dot.
    // The machine is asked who the session belongs to, and the session is kept only if it
    // answers with a user.
    internal bool Adopt(string session, string email) {
      // Never replaces a signed-in account; an empty session has no machine id to find.
      if (SignedIn || String.IsNullOrEmpty(session)) return false;
      int dot = session.IndexOf('.');
      // A leading dot would give an empty machine id, which the relay pattern rejects anyway.
      if (dot <= 0) return false;
      String candidate = Relay + "/m/" + session.Substring(0, dot).ToLowerInvariant();
      if (!RelayBase.IsMatch(candidate)) return false;   // only the relay addresses
      int status;
      String me = Call("GET", candidate + "/api/account/me", null, session, out status);
      // A 200 alone is not enough; the body must carry a user object.
      if (status != 200 || me == null || me.IndexOf("\"user\":{", StringComparison.Ordinal) < 0) return false;
      // A caller-supplied email wins over the one the machine reports.
      Session = session; Url = candidate; Email = email ?? EmailIn(me);
      Save();
      StartProbing();
      return true;
    }

    private String EmailIn(String meBody) {
      try {
        Dictionary<String, Object> me = json.Deserialize<Dictionary<String, Object>>(meBody);
        Dictionary<String, Object> user = me["user"] as Dictionary<String, Object>;
        return user == null ? null : user["email"] as String;
      } catch (Exception) { return null; }
    }

    // Signs in through the relay's `_relay/<what>`: on success the session and base are kept
    // and only the user is handed back. Failures are a problem object.
    internal String SignIn(String what, String requestBody, String language, out int status) {
      String reply = Call("POST", Relay + "/_relay/" + what, requestBody, null, out status, language);
      // Non-200 replies, and null for no answer, are handed back unchanged for the caller to show.
      if (status != 200 || reply == null) return reply;
      Dictionary<String, Object> doc;
      try { doc = json.Deserialize<Dictionary<String, Object>>(reply); }
      catch (Exception) { status = 502; return Problem("SERVER_TOO_OLD", "The relay's answer was not understood."); }
      String session = doc.ContainsKey("session") ? doc["session"] as String : null;
      String url = doc.ContainsKey("url") ? doc["url"] as String : null;
      if (String.IsNullOrEmpty(session) || url == null || !RelayBase.IsMatch(url)) {
        status = 502;
        return Problem("SERVER_TOO_OLD", "Your Welberen server is too old for this app. Update it in Settings.");
      }
      // Lower-cased so Machine and the LAN health match compare like with like.
      Session = session; Url = url.ToLowerInvariant();
      Dictionary<String, Object> user = doc.ContainsKey("user") ? doc["user"] as Dictionary<String, Object> : null;
      Email = user != null && user.ContainsKey("email") ? user["email"] as String : null;
      // Addresses learned for a previous machine must not be probed for the new one.
      lanUrl = null;
      lanUrls = new List<string>();
      route = null;
      Reachable = true;
      Save();
      StartProbing();
      // The session and base stay in this process; only the user object goes back to the caller.
      Dictionary<String, Object> answer = new Dictionary<String, Object>();
      answer["user"] = user;
      return json.Serialize(answer);
    }

    internal void SignOut() {
      String session = Session, baseUrl = Base;
      // Logout is tried on the current route; its outcome is ignored and the profile is cleared
      // regardless.
      if (session != null && baseUrl != null) { int status; Call("POST", baseUrl + "/api/account/logout", "{}", session, out status); }
      if (probeTimer != null) probeTimer.Dispose();
      probeTimer = null; Clear(true);
    }

    // The session has ended: forget the profile, unless it already holds another session.
    internal void Ended(String session) {
      // A late end for an older session must not wipe a newer sign-in.
      if (session != null && session == Session) Clear(true);
    }

    internal static String Problem(String code, String message) {
      return new JavaScriptSerializer().Serialize(new Dictionary<String, Object>() {
        { "error", new Dictionary<String, Object>() { { "code", code }, { "message", message } } } });
    }

    #endregion

    #region http

    internal static String Call(String method, String url, String body, String session, out int status, String language = null, int timeoutMs = 20000) {
      status = 0;
      // Returns null with status 0, the same as an unreachable host.
      if (Offline.Forced) return null;   // forced offline: no network at all
      try {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        r.Method = method;
        r.UserAgent = Agent;
        r.Timeout = timeoutMs; r.ReadWriteTimeout = timeoutMs;
        // Redirects are returned as is, so a session header is never carried to another host.
        r.AllowAutoRedirect = false;
        r.Accept = "application/json";
        r.Headers["X-Welberen-Client"] = "native";
        if (session != null) r.Headers["X-Welberen-Session"] = session;
        if (!String.IsNullOrEmpty(language)) r.Headers["Accept-Language"] = language;
        if (body != null) {
          byte[] bytes = Encoding.UTF8.GetBytes(body);
          r.ContentType = "application/json"; r.ContentLength = bytes.Length;
          using (Stream s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)r.GetResponse(); }
        catch (WebException e) { resp = e.Response as HttpWebResponse; if (resp == null) return null; }
        using (resp) using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
          status = (int)resp.StatusCode;
          return rd.ReadToEnd();
        }
      } catch (Exception) { return null; }
    }

    #endregion

    #region routing

    // Probes once right away and then every minute: whether the machine answers at all,
    // and whether it answers on the local network, which decides between the two routes.
    internal void StartProbing() {
      if (probeTimer != null) probeTimer.Dispose();
      // Due time 0 runs the first probe immediately on a pool thread.
      probeTimer = new Timer(delegate { Probe(); }, null, 0, 60000);
    }

    // The LAN route just failed: go back to the relay at once and probe again.
    internal void LanFailed() {
      route = null;
      ThreadPool.QueueUserWorkItem(delegate { Probe(); });
    }

    // An extra probe on request, at most one every 15 seconds.
    internal void ProbeSoon() {
      long now = DateTime.UtcNow.Ticks;
      // 150,000,000 ticks of 100 ns each is 15 seconds.
      if (now - Interlocked.Read(ref lastKick) < 150000000) return;   // 15 s
      // Check and store are separate, so two callers at the same instant can both queue; the
      // probing flag then turns the second away.
      Interlocked.Exchange(ref lastKick, now);
      ThreadPool.QueueUserWorkItem(delegate { Probe(); });
    }

    // One probe at a time. Asks the current base for its health, falls back to the relay
    // when the LAN route fails, then looks for a private address that answers for this machine.
    private void Probe() {
      // Overlapping triggers (timer, LanFailed, ProbeSoon) are dropped, not queued.
      if (Interlocked.Exchange(ref probing, 1) == 1) return;
      try {
        // Snapshots taken once, so a sign-out during the probe cannot mix values from two
        // profiles.
        String session = Session, baseUrl = Url, machine = Machine;
        if (session == null || baseUrl == null) return;
        int status;
        String body = Call("GET", Base + "/api/health", null, session, out status, null, 8000);
        // The route that worked just failed: try the relay before concluding anything.
        if (body == null && route != null) {
          route = null;
          body = Call("GET", baseUrl + "/api/health", null, session, out status, null, 8000);
        }
        // A 4xx still means the machine answers; only no answer or 5xx counts as offline.
        Reachable = body != null && status > 0 && status < 500;
        if (status == 200) Learn(body);
        // Every address this machine has been seen at, the last one that answered first.
        // It has to name this machine in its health, or another device's server would be taken
        // for ours.
        List<String> candidates = new List<String>();
        if (lanUrl != null) candidates.Add(lanUrl);
        foreach (String a in lanUrls) if (!candidates.Contains(a)) candidates.Add(a);
        String found = null;
        foreach (String lan in candidates) {
          // Sent without the session so it never reaches an address not yet proven to be this
          // machine; the short timeout keeps dead addresses cheap.
          String h = Call("GET", lan + "/api/health", null, null, out status, null, 1500);
          if (status == 200 && h != null && machine != null
            && h.IndexOf("\"machine\":\"" + machine + "\"", StringComparison.OrdinalIgnoreCase) >= 0) { found = lan; break; }
        }
        // A sign-out or another sign-in meanwhile: these answers belong to the old profile.
        if (session != Session) return;
        // Null when no address answered, which moves traffic back to the relay.
        route = found;
        if (found != null) Reachable = true;    // answering on the LAN proves it reachable
        if (found != null && found != lanUrl) { lanUrl = found; Save(); }
      } catch (Exception) { }
      finally { Interlocked.Exchange(ref probing, 0); }
    }

    // Remembers the private addresses the server reports in its health.
    private void Learn(String health) {
      try {
        Dictionary<String, Object> doc = json.Deserialize<Dictionary<String, Object>>(health);
        Object raw;
        if (!doc.TryGetValue("lanUrls", out raw) || !(raw is ArrayList)) return;
        List<String> seen = new List<String>();
        foreach (Object o in (ArrayList)raw) {
          String url = ((o as String) ?? "").TrimEnd('/');
          if (Private.IsMatch(url)) seen.Add(url);
        }
        // An empty report keeps the known list; an unchanged one skips the write.
        if (seen.Count == 0 || String.Join(",", seen) == String.Join(",", lanUrls)) return;
        lanUrls = seen;
        // A remembered `lanUrl` the server no longer reports is dropped.
        if (lanUrl != null && !seen.Contains(lanUrl)) lanUrl = null;
        Save();
      } catch (Exception) { }
    }

    #endregion
  }
}
