// Stand-in for the two servers FenroRio talks to and that can't be had here: the relay at
// https://welberen.tv (sign-in, email codes, the desktop updates, and the user's machine under
// /m/<machine>/) and the user's own Welberen machine behind it, serving a library folder.
//
// It is an HTTP proxy on a loopback port: CONNECT to welberen.tv:443 is answered with TLS under a
// certificate for welberen.tv that it makes with openssl in its own folder; every other host is
// refused. Email codes cannot be mailed: each one issued is printed to the console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Welberen {
  public sealed class Server {
    static readonly string[] Video = { ".mkv", ".mp4", ".m4v", ".avi", ".mov", ".webm", ".ts", ".wmv", ".mpg", ".mpeg" };

    readonly string library, updates, machine;
    readonly Dictionary<string, string> users;
    readonly X509Certificate2 certificate;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly object gate = new object();
    readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
    readonly Dictionary<string, string> codes = new Dictionary<string, string>();
    readonly List<TcpClient> clients = new List<TcpClient>();
    TcpListener listener;
    int opened;

    // Where each title was last played to, by file id, as the player posted it.
    public readonly Dictionary<int, double> Progress = new Dictionary<int, double>();
    public int Port { get; private set; }

    public Server(string library, string machine, IDictionary<string, string> users, string updates, string folder) {
      this.library = library; this.machine = machine; this.updates = updates;
      this.users = new Dictionary<string, string>(users, StringComparer.OrdinalIgnoreCase);
      certificate = Certificate(folder);
    }

    public static int Main(string[] args) {
      string library = ".", machine = "home", updates = null;
      int port = 0;
      var users = new Dictionary<string, string>();
      for (int i = 0; i + 1 < args.Length; i += 2) {
        string v = args[i + 1];
        if (args[i] == "--library") library = v;
        else if (args[i] == "--machine") machine = v;
        else if (args[i] == "--updates") updates = v;
        else if (args[i] == "--port") port = int.Parse(v);
        else if (args[i] == "--user" && v.IndexOf(':') > 0) users[v.Substring(0, v.IndexOf(':'))] = v.Substring(v.IndexOf(':') + 1);
        else { Console.Error.WriteLine("usage: Welberen.exe --library DIR --user email:password [--machine ID] [--updates DIR] [--port N]"); return 2; }
      }
      var server = new Server(library, machine, users, updates, AppDomain.CurrentDomain.BaseDirectory);
      server.Start(port);
      Console.WriteLine("Welberen stand-in: proxy on 127.0.0.1:" + server.Port + ", certificate " +
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "welberen.tv.crt"));
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }

    // Made once with openssl and kept beside the program.
    static X509Certificate2 Certificate(string folder) {
      string pfx = Path.Combine(folder, "welberen.tv.pfx");
      lock (typeof(Server)) {
        if (!File.Exists(pfx)) {
          string key = Path.Combine(folder, "welberen.tv.key"), crt = Path.Combine(folder, "welberen.tv.crt");
          Openssl("req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=welberen.tv -addext subjectAltName=DNS:welberen.tv" +
            " -addext basicConstraints=critical,CA:TRUE -keyout \"" + key + "\" -out \"" + crt + "\"");
          Openssl("pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:welberen -inkey \"" + key + "\" -in \"" + crt + "\" -out \"" + pfx + "\"");
        }
      }
      return new X509Certificate2(pfx, "welberen", X509KeyStorageFlags.Exportable);
    }

    static void Openssl(string args) {
      using (var p = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true })) {
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new IOException("openssl " + args + " failed");
      }
    }

    // Takes the port again after a stop, so the machine can go away and come back.
    public void Start(int port = 0) {
      listener = new TcpListener(IPAddress.Loopback, port == 0 ? Port : port);
      listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      listener.Start(64);
      Port = ((IPEndPoint)listener.LocalEndpoint).Port;
      var l = listener;
      new Thread(() => Accept(l)) { IsBackground = true, Name = "welberen-stand-in" }.Start();
    }

    // Goes away: no new connection is taken and the open ones are cut.
    public void Stop() {
      listener.Stop();
      lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); }
    }

    void Accept(TcpListener l) {
      while (true) {
        TcpClient c;
        try { c = l.AcceptTcpClient(); } catch (Exception) { return; }
        lock (clients) clients.Add(c);
        new Thread(() => Serve(c)) { IsBackground = true }.Start();
      }
    }

    sealed class Request {
      internal string Method, Path, Query = "";
      internal readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      internal byte[] Body = new byte[0];
      internal string Header(string n) { string v; return Headers.TryGetValue(n, out v) ? v : null; }
    }

    void Serve(TcpClient c) {
      try {
        using (c) {
          Stream s = c.GetStream();
          var q = Read(s);
          if (q == null) return;
          if (q.Method != "CONNECT" || q.Path != "welberen.tv:443") {
            Write(s, 403, "text/plain", Encoding.UTF8.GetBytes("Only welberen.tv is served here."), null);
            return;
          }
          var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
          s.Write(head, 0, head.Length);
          using (var tls = new SslStream(s)) {
            tls.AuthenticateAsServer(certificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
            // One request a connection: every answer closes it.
            q = Read(tls);
            if (q != null) Answer(q, tls);
          }
        }
      } catch (Exception) { }
      finally { lock (clients) clients.Remove(c); }
    }

    static Request Read(Stream s) {
      var head = new StringBuilder();
      int b;
      while (!head.ToString().EndsWith("\r\n\r\n")) {
        if ((b = s.ReadByte()) < 0) return null;
        head.Append((char)b);
      }
      var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
      var first = lines[0].Split(' ');
      var q = new Request { Method = first[0], Path = first[1] };
      int cut = q.Path.IndexOf('?');
      if (cut >= 0) { q.Query = q.Path.Substring(cut + 1); q.Path = q.Path.Substring(0, cut); }
      foreach (var l in lines.Skip(1)) {
        int k = l.IndexOf(':');
        if (k > 0) q.Headers[l.Substring(0, k).Trim()] = l.Substring(k + 1).Trim();
      }
      int n;
      if (int.TryParse(q.Header("Content-Length"), out n) && n > 0) {
        q.Body = new byte[n];
        for (int got = 0, r; got < n; got += r)
          if ((r = s.Read(q.Body, got, n - got)) <= 0) return null;
      }
      return q;
    }

    static void Write(Stream s, int status, string type, byte[] body, string extra) {
      var h = new StringBuilder("HTTP/1.1 " + status + " " + ((HttpStatusCode)status) + "\r\n");
      if (type != null) h.Append("Content-Type: " + type + "\r\n");
      h.Append("Content-Length: " + (body == null ? 0 : body.Length) + "\r\n" + (extra ?? "") + "Connection: close\r\n\r\n");
      var hb = Encoding.ASCII.GetBytes(h.ToString());
      s.Write(hb, 0, hb.Length);
      if (body != null) s.Write(body, 0, body.Length);
      s.Flush();
    }

    void Json(Stream s, int status, object doc) {
      Write(s, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.Serialize(doc)), null);
    }

    static Dictionary<string, object> Problem(string code, string message) {
      return new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } } };
    }

    Dictionary<string, object> Body(Request q) {
      try { return json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(q.Body)) ?? new Dictionary<string, object>(); }
      catch (Exception) { return new Dictionary<string, object>(); }
    }

    static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v as string : null; }

    void Answer(Request q, Stream s) {
      string p = q.Path, mine = "/m/" + machine;
      if (p.StartsWith("/_relay/") && q.Method == "POST") { Relay(q, s, p.Substring(8)); return; }
      if (p == "/desktop/latest" || p.StartsWith("/desktop/")) { Desktop(q, s); return; }
      if (p.StartsWith(mine + "/")) { Machine(q, s, p.Substring(mine.Length)); return; }
      Json(s, 404, Problem("NOT_FOUND", "No such machine or page."));
    }

    // ------------------------------------------------------------------ relay

    void Relay(Request q, Stream s, string what) {
      var b = Body(q);
      string email = Str(b, "email") ?? "";
      if (what == "email-code") {
        if (users.ContainsKey(email)) {
          string code;
          using (var r = RandomNumberGenerator.Create()) { var x = new byte[4]; r.GetBytes(x); code = (BitConverter.ToUInt32(x, 0) % 1000000).ToString("D6"); }
          lock (gate) codes[email.ToLowerInvariant()] = code;
          Console.WriteLine("email code for " + email + ": " + code);
        }
        Json(s, 200, new Dictionary<string, object> { { "ok", true } });
        return;
      }
      if (what == "forgot") { Json(s, 200, new Dictionary<string, object> { { "ok", true } }); return; }
      bool good = false;
      string known;
      if (what == "signin") good = users.TryGetValue(email, out known) && known == Str(b, "password");
      else if (what == "code-signin")
        lock (gate) {
          string code;
          good = codes.TryGetValue(email.ToLowerInvariant(), out code) && code == Str(b, "code");
          if (good) codes.Remove(email.ToLowerInvariant());
        }
      else { Json(s, 404, Problem("NOT_FOUND", "No such relay call.")); return; }
      if (!good) { Json(s, 401, Problem("INVALID_CREDENTIALS", "The email or password is wrong.")); return; }
      string session = machine + "." + Guid.NewGuid().ToString("N");
      lock (gate) sessions[session] = email;
      Json(s, 200, new Dictionary<string, object> {
        { "session", session }, { "url", "https://welberen.tv/m/" + machine },
        { "user", new Dictionary<string, object> { { "email", email } } } });
    }

    // The newest FenroRio-<version>.zip of the updates folder.
    void Desktop(Request q, Stream s) {
      var zips = updates == null || !Directory.Exists(updates) ? new List<string>()
        : Directory.GetFiles(updates, "FenroRio-*.zip").ToList();
      if (q.Path != "/desktop/latest") {
        string file = zips.FirstOrDefault(z => "/desktop/" + Path.GetFileName(z) == q.Path);
        if (file == null) Json(s, 404, Problem("NOT_FOUND", "No such file."));
        else Write(s, 200, "application/zip", File.ReadAllBytes(file), null);
        return;
      }
      Version v;
      var newest = zips.Select(z => new { z, v = Version.TryParse(Path.GetFileNameWithoutExtension(z).Substring(9), out v) ? v : null })
        .Where(x => x.v != null).OrderByDescending(x => x.v).FirstOrDefault();
      if (newest == null) { Json(s, 404, Problem("NOT_FOUND", "No desktop version is offered.")); return; }
      string hash;
      using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(newest.z))).Replace("-", "").ToLowerInvariant();
      Json(s, 200, new Dictionary<string, object> {
        { "version", newest.v.ToString() }, { "url", "https://welberen.tv/desktop/" + Path.GetFileName(newest.z) }, { "sha256", hash } });
    }

    // ---------------------------------------------------------------- machine

    // A video file of the library: at the top a movie, in a sub-folder an episode of that show.
    sealed class Title {
      internal int Id;
      internal string File, Name, Show;
    }

    // Ids come from the file's place in the library, so they are the same for the same folder.
    static int IdOf(string relative) {
      uint h = 2166136261;
      foreach (char ch in relative.Replace('\\', '/')) h = (h ^ ch) * 16777619;
      return (int)(h % 900000) + 100000;
    }

    List<Title> Titles() {
      var all = new List<Title>();
      if (!Directory.Exists(library)) return all;
      Func<string, string, Title> title = (f, show) => new Title {
        File = f, Show = show, Name = Path.GetFileNameWithoutExtension(f),
        Id = IdOf((show == null ? "" : show + "/") + Path.GetFileName(f)) };
      foreach (var f in Directory.GetFiles(library).OrderBy(x => x, StringComparer.Ordinal))
        if (Video.Contains(Path.GetExtension(f).ToLowerInvariant())) all.Add(title(f, null));
      foreach (var d in Directory.GetDirectories(library).OrderBy(x => x, StringComparer.Ordinal))
        foreach (var f in Directory.GetFiles(d).OrderBy(x => x, StringComparer.Ordinal))
          if (Video.Contains(Path.GetExtension(f).ToLowerInvariant())) all.Add(title(f, Path.GetFileName(d)));
      return all;
    }

    static string PictureOf(Title t) {
      foreach (var ext in new[] { ".jpg", ".png" }) {
        string f = Path.Combine(Path.GetDirectoryName(t.File), t.Name + ext);
        if (File.Exists(f)) return f;
      }
      return null;
    }

    static string Poster(Title t) { return PictureOf(t) == null ? null : "/img/" + t.Id + Path.GetExtension(PictureOf(t)); }

    // The subtitles beside a video, as <name>.<lang>.vtt, by language.
    static Dictionary<string, string> Subtitles(Title t) {
      var subs = new Dictionary<string, string>();
      foreach (var f in Directory.GetFiles(Path.GetDirectoryName(t.File), t.Name + ".*.vtt")) {
        string lang = Path.GetFileNameWithoutExtension(f).Substring(t.Name.Length + 1);
        if (Regex.IsMatch(lang, @"^[\w-]+$")) subs[lang] = f;
      }
      return subs;
    }

    void Machine(Request q, Stream s, string p) {
      string session = q.Header("X-Welberen-Session"), email = null;
      bool known;
      lock (gate) known = session != null && sessions.TryGetValue(session, out email);
      if (p == "/api/health") { Json(s, 200, new Dictionary<string, object> { { "machine", machine }, { "lanUrls", new ArrayList() } }); return; }
      if (!known) {
        Json(s, 401, p == "/api/account/me" ? (object)new Dictionary<string, object> { { "user", null } }
          : Problem("SIGN_IN_REQUIRED", "Sign in."));
        return;
      }
      if (p == "/api/account/me") { Json(s, 200, new Dictionary<string, object> { { "user", new Dictionary<string, object> { { "email", email } } } }); return; }
      if (p == "/api/account/logout" && q.Method == "POST") {
        lock (gate) sessions.Remove(session);
        Json(s, 200, new Dictionary<string, object> { { "ok", true } });
        return;
      }
      var titles = Titles();
      var movies = titles.Where(t => t.Show == null).ToList();
      var shows = titles.Where(t => t.Show != null).GroupBy(t => t.Show).ToList();
      Func<Title, Dictionary<string, object>> item = t => new Dictionary<string, object> { { "id", t.Id }, { "title", t.Name }, { "poster", Poster(t) } };
      Func<IGrouping<string, Title>, Dictionary<string, object>> showItem = g => new Dictionary<string, object> {
        { "id", IdOf(g.Key + "/") }, { "title", g.Key }, { "poster", g.Select(Poster).FirstOrDefault(x => x != null) } };
      Match m;
      if (p == "/api/movies") { Json(s, 200, movies.Select(item).ToList()); return; }
      if (p == "/api/shows") { Json(s, 200, shows.Select(showItem).ToList()); return; }
      if (p == "/api/others") { Json(s, 200, new ArrayList()); return; }
      if ((m = Regex.Match(p, @"^/api/movies/(\d+)$")).Success) {
        var t = movies.FirstOrDefault(x => x.Id == int.Parse(m.Groups[1].Value));
        if (t == null) { Json(s, 404, Problem("NOT_FOUND", "No such movie.")); return; }
        var page = item(t);
        page["backdrop"] = Poster(t);
        page["cast"] = new ArrayList();
        page["related"] = movies.Where(x => x != t).Select(item).ToList();
        page["files"] = new[] { new Dictionary<string, object> { { "id", t.Id }, { "filename", Path.GetFileName(t.File) } } };
        Json(s, 200, page);
        return;
      }
      if ((m = Regex.Match(p, @"^/api/shows/(\d+)$")).Success) {
        var g = shows.FirstOrDefault(x => IdOf(x.Key + "/") == int.Parse(m.Groups[1].Value));
        if (g == null) { Json(s, 404, Problem("NOT_FOUND", "No such show.")); return; }
        var page = showItem(g);
        page["seasons"] = new[] { new Dictionary<string, object> { { "number", 1 }, { "poster", null }, { "episodes",
          g.Select(t => new Dictionary<string, object> { { "fileId", t.Id }, { "title", t.Name }, { "still", Poster(t) } }).ToList() } } };
        Json(s, 200, page);
        return;
      }
      if ((m = Regex.Match(p, @"^/img/(\d+)\.(jpg|png)$")).Success) {
        var t = titles.FirstOrDefault(x => x.Id == int.Parse(m.Groups[1].Value));
        string f = t == null ? null : PictureOf(t);
        if (f == null) { Json(s, 404, Problem("NOT_FOUND", "No such picture.")); return; }
        Write(s, 200, f.EndsWith(".png") ? "image/png" : "image/jpeg", File.ReadAllBytes(f), null);
        return;
      }
      if ((m = Regex.Match(p, @"^/api/files/(\d+)/(offline|sprite|film|subs/([\w-]+)\.vtt)$")).Success) {
        var t = titles.FirstOrDefault(x => x.Id == int.Parse(m.Groups[1].Value));
        if (t == null) { Json(s, 404, Problem("NOT_FOUND", "No such file.")); return; }
        var subs = Subtitles(t);
        string what = m.Groups[2].Value, lang = m.Groups[3].Value;
        if (what == "sprite") Json(s, 200, new Dictionary<string, object> { { "urls", new ArrayList() } });
        else if (what == "offline") Json(s, 200, new Dictionary<string, object> {
          { "filename", Path.GetFileName(t.File) }, { "sizeBytes", new FileInfo(t.File).Length }, { "durationSec", null },
          { "url", "/api/files/" + t.Id + "/film" }, { "subtitles", Tracks(t, subs) } });
        else if (what == "film") Ranged(q, s, t.File, "video/" + Path.GetExtension(t.File).TrimStart('.'));
        else if (subs.ContainsKey(lang)) Ranged(q, s, subs[lang], "text/vtt; charset=utf-8");
        else Json(s, 404, Problem("NOT_FOUND", "No such subtitle."));
        return;
      }
      if (p == "/api/playback/sessions" && q.Method == "POST") {
        var b = Body(q);
        object id; b.TryGetValue("mediaFileId", out id);
        var t = titles.FirstOrDefault(x => id != null && x.Id == Convert.ToInt32(id));
        if (t == null) { Json(s, 404, Problem("NOT_FOUND", "No such file.")); return; }
        object at; b.TryGetValue("startAt", out at);
        double start;
        lock (gate) start = at != null ? Convert.ToDouble(at) : Progress.TryGetValue(t.Id, out start) ? start : 0;
        Json(s, 200, new Dictionary<string, object> {
          { "sessionId", "s" + Interlocked.Increment(ref opened) }, { "state", "ready" }, { "protocol", "file" },
          { "url", "/api/files/" + t.Id + "/film" }, { "mediaFileId", t.Id }, { "filename", Path.GetFileName(t.File) },
          { "displayTitle", t.Name }, { "startPositionSec", start }, { "subtitleTracks", Tracks(t, Subtitles(t)) } });
        return;
      }
      if (Regex.IsMatch(p, @"^/api/playback/sessions/[^/]+/close$")) { Write(s, 204, null, null, null); return; }
      if (p == "/api/progress" && q.Method == "POST") {
        var b = Body(q);
        object id, sec;
        if (b.TryGetValue("mediaFileId", out id) && b.TryGetValue("positionSec", out sec) && id != null && sec != null)
          lock (gate) Progress[Convert.ToInt32(id)] = Convert.ToDouble(sec);
        Json(s, 200, new Dictionary<string, object> { { "recorded", true } });
        return;
      }
      Json(s, 404, Problem("NOT_FOUND", "Nothing here."));
    }

    static ArrayList Tracks(Title t, Dictionary<string, string> subs) {
      var list = new ArrayList();
      foreach (var kv in subs)
        list.Add(new Dictionary<string, object> { { "id", kv.Key }, { "label", kv.Key }, { "language", kv.Key },
          { "url", "/api/files/" + t.Id + "/subs/" + kv.Key + ".vtt" } });
      return list;
    }

    // A file, or the one byte range asked for.
    static void Ranged(Request q, Stream s, string file, string type) {
      var all = File.ReadAllBytes(file);
      var range = Regex.Match(q.Header("Range") ?? "", @"^bytes=(\d*)-(\d*)$");
      if (!range.Success) { Write(s, 200, type, all, "Accept-Ranges: bytes\r\n"); return; }
      long size = all.Length, start, end = size - 1;
      if (range.Groups[1].Value == "") start = Math.Max(0, size - long.Parse(range.Groups[2].Value));
      else {
        start = long.Parse(range.Groups[1].Value);
        if (range.Groups[2].Value != "") end = Math.Min(end, long.Parse(range.Groups[2].Value));
      }
      if (start >= size || start > end) { Write(s, 416, null, null, "Content-Range: bytes */" + size + "\r\n"); return; }
      var part = new byte[end - start + 1];
      Array.Copy(all, start, part, 0, part.Length);
      Write(s, 206, type, part, "Accept-Ranges: bytes\r\nContent-Range: bytes " + start + "-" + end + "/" + size + "\r\n");
    }
  }
}
