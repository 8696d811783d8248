using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenroRio
{
    /// <summary>
    /// The window's copy of itself, on 127.0.0.1.
    /// </summary>
    /// <remarks>
    /// Serves the bundled page, passes what it asks of the server on to the
    /// server, and keeps what came back. When the server cannot be reached,
    /// kept answers are served instead, and a title kept on this computer
    /// plays from disk.
    /// </remarks>
    internal sealed class Local
    {
        /// <summary>Posters fetched ahead of anything asking, at most, in one round.</summary>
        private const int WarmMost = 4000;

        /// <summary>Bytes fetched ahead of anything asking, at most, in one round.</summary>
        private const long WarmBytes = 300L * 1024 * 1024;

        /// <summary>The cookie the page carries the key in.</summary>
        internal const string KeyCookie = "welberen-desk";

        /// <summary>An answer kept at most this long.</summary>
        private const int CacheMax = 8 * 1024 * 1024;

        /// <summary>
        /// Full path of the bundled page's folder with any trailing separator removed. Static
        /// appends exactly one separator before its prefix test, so a trailing one here would break
        /// that match.
        /// </summary>
        private readonly string ui;
        private readonly Account account;
        private readonly Offline offline;
        private readonly string cacheDir;
        /// <summary>
        /// The raised MaxJsonLength lets large title pages and sprite lists deserialize. It is used
        /// only inside KeepNow, which always runs under keepGate.
        /// </summary>
        private readonly JavaScriptSerializer keepJson = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Static, so every Keep call in the process runs one at a time, including those Adopt
        /// queues on the thread pool. Their writes to a keep folder and to about.json therefore
        /// never interleave.
        /// </summary>
        private static readonly object keepGate = new object();

        /// <summary>A title's own page.</summary>
        private static readonly Regex PageOf = new Regex(@"^/api/(movies|shows)/(\d+)$");

        /// <summary>
        /// Where to append what happened, for diagnosing one machine. Unset in
        /// normal use, so this does nothing and costs nothing.
        /// </summary>
        private static readonly string LogFile = Environment.GetEnvironmentVariable("FENRORIO_LOG");
        /// <summary>
        /// Serializes appends to the log file, because connections are served on many threads at
        /// once.
        /// </summary>
        private static readonly object logGate = new object();

        /// <summary>A poster named in a list.</summary>
        private static readonly Regex PosterIn = new Regex(@"""poster"":""(/img/[^""\\]+)""");
        /// <summary>
        /// Browser headers that Upstream does not copy across as they are. Content-Type, Accept,
        /// User-Agent, If-Modified-Since and Range are set again through HttpWebRequest properties,
        /// because that class refuses them through Headers.Add. Cookie, and with it the local key,
        /// never travels upstream, and the session header is set by Upstream itself.
        /// </summary>
        private static readonly HashSet<string> NotForwarded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Host", "Connection", "Keep-Alive", "Proxy-Connection", "Cookie", "Origin", "Referer", "Upgrade", "TE",
            "Transfer-Encoding", "Content-Length", "Content-Type", "Accept", "User-Agent", "Range",
            "If-Modified-Since", "Expect", "Date", "X-Welberen-Session", "Sec-Fetch-Site", "Sec-Fetch-Mode",
            "Sec-Fetch-Dest", "Sec-Fetch-User", "Sec-Ch-Ua", "Sec-Ch-Ua-Mobile", "Sec-Ch-Ua-Platform"
        };

        private static readonly HashSet<string> NotReturned = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Transfer-Encoding", "Connection", "Keep-Alive", "Set-Cookie", "Strict-Transport-Security",
            "Alt-Svc", "Content-Security-Policy", "X-Frame-Options", "Access-Control-Allow-Origin",
            "Access-Control-Allow-Credentials"
        };

        /// <summary>
        /// One parsed request head. Target is the path and query exactly as sent, Path is the part
        /// before the first '?', and Query keeps the '?' itself, or is empty when there is none.
        /// </summary>
        private sealed class Req
        {
            internal string Method, Target, Path, Query;
            internal readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

            /// <summary>
            /// Returns the first header with this name, compared without case, or null. Later
            /// duplicates are never seen.
            /// </summary>
            internal string Header(string name)
            {
                foreach (var h in Headers)
                    if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)) return h.Value;
                return null;
            }

            /// <summary>
            /// Content-Length as a number, or 0 when it is missing or unparsable. A negative value
            /// comes back as it is, and every caller treats anything at or below zero as no body.
            /// </summary>
            internal long Length
            {
                get { long n; return long.TryParse(Header("Content-Length"), out n) ? n : 0; }
            }
        }

        internal int Port { get; private set; }
        /// <summary>
        /// Made fresh in the constructor, so a key from an earlier run is refused.
        /// </summary>
        internal string Key { get; private set; }
        internal string Origin { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>Whether the server is there to answer, not whether a request just did.</summary>
        internal bool Online { get { return account.SignedIn && account.Reachable && !Offline.Forced; } }

        /// <summary>
        /// Does nothing unless the log environment variable named a file. Each line gets a
        /// millisecond time stamp, and any failure to write is swallowed, so logging never breaks a
        /// request.
        /// </summary>
        internal static void Log(string line)
        {
            if (string.IsNullOrEmpty(LogFile)) return;
            try { lock (logGate) File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine); }
            catch (Exception) { }
        }

        /// <summary>Asks the server for one answer with no page waiting on it, and keeps it.</summary>
        internal byte[] Fetch(string target)
        {
            // Null, with nothing cached, when offline is forced or no one is signed in. Callers
            // count only non-null results as fetched.
            if (Offline.Forced || !account.SignedIn) return null;
            try
            {
                var up = (HttpWebRequest)WebRequest.Create(account.Base + target);
                up.Method = "GET";
                up.AllowAutoRedirect = false;
                // Reuses the last User-Agent the page sent through Proxy, so background fetches
                // look like the page's own, and falls back to Account.Agent before the page has
                // asked anything.
                up.UserAgent = offline.Agent ?? Account.Agent;
                up.Timeout = 30000;
                up.ReadWriteTimeout = 60000;
                up.Headers["X-Welberen-Session"] = account.Session;
                using (var res = (HttpWebResponse)up.GetResponse())
                {
                    string type = res.ContentType ?? "";
                    // Only a 200 with a JSON or image type is kept. Because && binds tighter than
                    // ||, this reads as "not OK, or neither JSON nor image".
                    if (res.StatusCode != HttpStatusCode.OK || !type.StartsWith("application/json") && !type.StartsWith("image/")) return null;
                    var kept = new MemoryStream();
                    using (var from = res.GetResponseStream())
                    {
                        var buf = new byte[65536];
                        int r;
                        while ((r = from.Read(buf, 0, buf.Length)) > 0)
                        {
                            // A body over CacheMax (8 MiB) is dropped partway through and nothing
                            // is cached. A 9 MB poster, for example, returns null.
                            if (kept.Length + r > CacheMax) return null;
                            kept.Write(buf, 0, r);
                        }
                    }
                    byte[] body = kept.ToArray();
                    // Cached before returning, so HasCached is true for this target from now on.
                    ToCache(target, type, body);
                    return body;
                }
            }
            catch (WebException we)
            {
                // Error statuses arrive as a WebException that still carries the response. That
                // response is closed here so its connection is released.
                var res = we.Response as HttpWebResponse;
                if (res != null) res.Close();
                return null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Keeps beside a downloaded file what its title's pages need to open
        /// without the server: the page, its pictures and the file's own answers.
        /// </summary>
        internal void Keep(int id, Dictionary<string, object> about)
        {
            // Every failure inside is logged with the file id and swallowed, so a caller on the
            // download path or the thread pool is never thrown at.
            lock (keepGate)
            {
                try { KeepNow(id, about); }
                catch (Exception e) { Log("KEEP " + id + " failed: " + e.Message); }
            }
        }

        private void KeepNow(int id, Dictionary<string, object> about)
        {
            string dir = offline.DirOf(id);
            // Acts only for a download whose folder already exists, and otherwise leaves no trace.
            if (!Directory.Exists(dir)) return;
            string keep = Path.Combine(dir, "keep");
            Directory.CreateDirectory(keep);
            var known = offline.ReadJson(Path.Combine(dir, "about.json"));
            // The caller's description is used only if it names a positive movie or show.
            // Otherwise the about.json written by an earlier run supplies it, and with neither
            // present, only the file's own two answers are kept.
            if (about == null || Num(about, "movie") <= 0 && Num(about, "show") <= 0) about = known;
            int movie = about == null ? 0 : (int)Num(about, "movie");
            int show = about == null ? 0 : (int)Num(about, "show");
            // Movie wins over show when both are set, and with neither there is no title page or
            // trailer to keep.
            string page = movie > 0 ? "/api/movies/" + movie : show > 0 ? "/api/shows/" + show : null;
            // The file's offline and sprite answers are kept even for a file with no title.
            var targets = new List<string> { "/api/files/" + id + "/offline", "/api/files/" + id + "/sprite" };
            if (page != null)
            {
                targets.Add(page);
                targets.Add(page + "/trailer");
            }
            int fetched = 0;
            foreach (string t in targets)
            {
                // The title's page is asked for again, for what it says now.
                if ((t == page || !HasCached(t)) && Fetch(t) != null) fetched++;
                // Pinned whether or not this fetch worked, so an answer cached earlier still
                // reaches the keep folder. Pin does nothing when nothing is cached.
                Pin(t, keep);
            }

            var pictures = new List<string>();
            Dictionary<string, object> info = null;
            // Read back from the cache rather than from Fetch's result, so a page that failed to
            // refresh still yields the copy kept before.
            string json = page == null ? null : Cached(page);
            if (json != null)
            {
                try { info = keepJson.Deserialize<Dictionary<string, object>>(json); } catch (Exception) { }
            }
            string title = null, poster = null;
            if (info != null)
            {
                title = Str(info, "title");
                poster = Str(info, "poster");
                AddImage(pictures, poster);
                AddImage(pictures, Str(info, "backdrop"));
                // At most 12 cast entries, and for movies 20 collection and 20 related entries.
                // AddImages counts entries rather than pictures added, so entries with no picture
                // or a duplicate one still use up the limit.
                AddImages(pictures, List(info, "cast"), "profile", 12);
                if (movie > 0)
                {
                    AddImages(pictures, List(info, "collection"), "poster", 20);
                    AddImages(pictures, List(info, "related"), "poster", 20);
                }
                else
                {
                    // Shows keep every season's poster. The episode scan below finds the season
                    // holding this file by matching fileId against id.
                    foreach (object s in List(info, "seasons"))
                    {
                        var season = s as Dictionary<string, object>;
                        if (season == null) continue;
                        AddImage(pictures, Str(season, "poster"));
                        var episodes = List(season, "episodes");
                        bool ours = false;
                        foreach (object e in episodes)
                        {
                            var episode = e as Dictionary<string, object>;
                            if (episode != null && (int)Num(episode, "fileId") == id) ours = true;
                        }
                        // Stills only for the season this file is in.
                        if (ours) AddImages(pictures, episodes, "still", 60);
                    }
                }
            }
            // Sprite frame URLs are added only while the total list stays under 160, so a long
            // sprite fills whatever room the title's pictures left. Only site-relative paths
            // starting with "/" are taken.
            string sprite = Cached("/api/files/" + id + "/sprite");
            if (sprite != null)
            {
                try
                {
                    var frames = keepJson.Deserialize<Dictionary<string, object>>(sprite);
                    foreach (object u in List(frames, "urls"))
                    {
                        if (pictures.Count >= 160) break;
                        var url = u as string;
                        if (url != null && url.StartsWith("/")) pictures.Add(url);
                    }
                }
                catch (Exception) { }
            }
            foreach (string picture in pictures)
            {
                // Pictures already cached are not fetched again but are still pinned, so a picture
                // shared by two titles ends up in both keep folders.
                if (!HasCached(picture) && Fetch(picture) != null) fetched++;
                Pin(picture, keep);
            }

            // about.json is rewritten from scratch. Title and poster fall back to the values in
            // the earlier about.json when the page could not be read, and "page" is the dashboard
            // route for the movie or show, or null.
            var record = new Dictionary<string, object>();
            if (movie > 0) record["movie"] = movie;
            if (show > 0) record["show"] = show;
            record["title"] = title ?? (known == null ? null : Str(known, "title"));
            record["poster"] = poster ?? (known == null ? null : Str(known, "poster"));
            record["page"] = movie > 0 ? "/dashboard/film/" + movie : show > 0 ? "/dashboard/show/" + show : null;
            // A failed write is ignored. Adopt skips only folders that have an about.json, so such
            // a folder stays eligible for adoption.
            try { File.WriteAllText(Path.Combine(dir, "about.json"), keepJson.Serialize(record)); } catch (Exception) { }
            Log("KEEP " + id + " " + (page ?? "(no page)") + ": " + pictures.Count + " pictures, " + fetched + " fetched");
        }

        /// <summary>
        /// A title's page names the files it is made of; one kept here that
        /// has no title yet is kept under this one.
        /// </summary>
        private void Adopt(string path, byte[] page)
        {
            // Runs on the thread pool after Proxy caches a title page, and any failure ends it
            // quietly.
            try
            {
                // Only /api/movies/{n} and /api/shows/{n} qualify, and group 2 is the title number
                // handed to Keep.
                var m = PageOf.Match(path);
                if (!m.Success) return;
                bool movies = m.Groups[1].Value == "movies";
                int title = int.Parse(m.Groups[2].Value);
                string text = null;
                foreach (string dir in Directory.GetDirectories(offline.Root))
                {
                    int id;
                    // Skips folders that are not a number, folders whose about.json already names
                    // a title, and ids that offline does not report as downloaded.
                    if (!int.TryParse(Path.GetFileName(dir), out id) || File.Exists(Path.Combine(dir, "about.json")) || !offline.Has(id)) continue;
                    // Decoded at most once, and only if some folder needs checking.
                    if (text == null) text = Encoding.UTF8.GetString(page);
                    // A movie page is matched on the literal {"id":N,"filename": of one of its
                    // files. A show page is matched on "fileId":N followed by a comma or closing
                    // brace, so file 12 does not match "fileId":123.
                    bool named = movies
                        ? text.Contains("{\"id\":" + id + ",\"filename\":")
                        : Regex.IsMatch(text, "\"fileId\":" + id + "[,}]");
                    // Keep writes about.json for this folder, so later title pages skip it.
                    if (named) Keep(id, new Dictionary<string, object> { { movies ? "movie" : "show", title } });
                }
            }
            catch (Exception) { }
        }

        /// <summary>Copies a cached answer into a kept title's folder, where clearing the cache does not reach.</summary>
        private void Pin(string target, string keep)
        {
            try
            {
                // The keep copy takes the same hashed file name as the cache, which is how
                // KeptFile finds it again.
                string file = CacheName(target);
                if (!File.Exists(file)) return;
                string pinned = Path.Combine(keep, Path.GetFileName(file));
                File.Copy(file, pinned, true);
                // The content type travels with the copy, so FromCache can serve the kept file
                // with its right type.
                if (File.Exists(file + ".type")) File.Copy(file + ".type", pinned + ".type", true);
            }
            catch (Exception) { }
        }

        private static void AddImage(List<string> list, string path)
        {
            // Only paths under /img/ are added, each once. Null, external URLs and repeats are
            // ignored.
            if (path != null && path.StartsWith("/img/") && !list.Contains(path)) list.Add(path);
        }

        /// <summary>
        /// Takes the picture under key from the first "most" dictionary entries of items and skips
        /// entries that are not dictionaries.
        /// </summary>
        private static void AddImages(List<string> list, ArrayList items, string key, int most)
        {
            int n = 0;
            foreach (object item in items)
            {
                if (n >= most) break;
                var d = item as Dictionary<string, object>;
                if (d == null) continue;
                AddImage(list, Str(d, key));
                n++;
            }
        }

        /// <summary>Fetches the library's posters ahead, now and then, while the server is there.</summary>
        internal void StartWarming()
        {
            // Waits 30 seconds before the first round, then sleeps 6 hours after a completed
            // round, or 10 minutes after one that stopped early, threw, or found the server away.
            var t = new Thread(() =>
            {
                // As a background thread it never keeps the process alive.
                Thread.Sleep(30000);
                while (true)
                {
                    bool done = false;
                    try { done = Warm(); } catch (Exception) { }
                    Thread.Sleep(done ? TimeSpan.FromHours(6) : TimeSpan.FromMinutes(10));
                }
            }) { IsBackground = true, Name = "welberen-warm", Priority = ThreadPriority.BelowNormal };
            t.Start();
        }

        private bool Warm()
        {
            // Returns false while offline, so the next try comes in 10 minutes rather than 6
            // hours.
            if (!Online) return false;
            var wanted = new List<string>();
            var seen = new HashSet<string>();
            // Posters come only from list answers already cached. The lists themselves are not
            // fetched here.
            foreach (string list in new[] { "/api/movies", "/api/shows", "/api/others" })
            {
                string json = Cached(list);
                if (json == null) continue;
                foreach (Match m in PosterIn.Matches(json))
                {
                    string poster = m.Groups[1].Value;
                    // seen removes posters shared between lists, and only posters not yet cached
                    // are wanted.
                    if (seen.Add(poster) && !HasCached(poster)) wanted.Add(poster);
                    if (wanted.Count >= WarmMost) break;
                }
            }
            // Nothing to fetch counts as done.
            if (wanted.Count == 0) return true;
            Log("WARM " + wanted.Count + " posters to fetch");
            long bytes = 0;
            int got = 0, failures = 0;
            foreach (string poster in wanted)
            {
                // A round stops when the server goes away, when more than 300 MiB has been
                // fetched, or after 20 failures in a row. A success resets the failure count.
                if (!Online || bytes > WarmBytes || failures >= 20) break;
                byte[] b = Fetch(poster);
                if (b == null) failures++;
                else
                {
                    failures = 0;
                    got++;
                    bytes += b.Length;
                    // The pause between posters is 50 ms when the route is "lan" and 400 ms
                    // otherwise.
                    Thread.Sleep(account.RouteName == "lan" ? 50 : 400);
                }
            }
            Log("WARM done: " + got + " of " + wanted.Count + " posters, " + bytes / 1024 + " KB");
            // Done when every wanted poster arrived, or when the byte budget ran out. A round cut
            // short by failures is retried in 10 minutes.
            return got == wanted.Count || bytes > WarmBytes;
        }

        /// <summary>
        /// The value as a string, or null when the dictionary is null, the key is missing, or the
        /// value is another type.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v)) return null;
            return v as string;
        }

        /// <summary>
        /// JSON numbers as double. Missing, null, true/false and string values all give 0, so
        /// "movie":"5" counts as no movie.
        /// </summary>
        private static double Num(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null || v is bool || v is string) return 0;
            try { return Convert.ToDouble(v); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// JavaScriptSerializer gives JSON arrays as ArrayList. Anything else, or a missing key,
        /// gives an empty list, so callers can loop without checks.
        /// </summary>
        private static ArrayList List(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || !(v is ArrayList)) return new ArrayList();
            return (ArrayList)v;
        }

        internal Local(string ui, Account account, Offline offline, string cacheDir)
        {
            this.offline = offline;
            // Resolved and trimmed once, for Static's containment test.
            this.ui = Path.GetFullPath(ui).TrimEnd(Path.DirectorySeparatorChar);
            this.account = account;
            this.cacheDir = cacheDir;
            // The cache folder exists before any request is served, so ToCache can write into it
            // without checking.
            Directory.CreateDirectory(cacheDir);
            var bytes = new byte[24];
            // 24 random bytes become a 32-character key. '+' and '/' are swapped for '-' and '_'
            // and padding is trimmed, so it can sit in a cookie value without escaping.
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(bytes);
            Key = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            // These ServicePointManager settings apply to the whole process, so Account's own
            // requests get them too.
            ServicePointManager.DefaultConnectionLimit = 64;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            ServicePointManager.Expect100Continue = false;
        }

        /// <summary>Takes a port and answers. The port is kept: it is the Host and the Origin the cookie names.</summary>
        internal void Start(string profile)
        {
            // A port kept between runs, so the browser's memory of what you
            // have seen is not thrown away every time. Two profiles on one
            // machine get their own.
            int hash = 0;
            // A 16-bit hash of the profile name, since + binds tighter than &. For profile "a"
            // (97), hash is 97 and the first port is 47810 + 97 % 90 = 47817.
            foreach (char c in profile) hash = hash * 31 + c & 0xffff;
            // Starting ports fall between 47810 and 47899, and up to 40 ports from there are tried
            // in turn.
            int first = 47810 + hash % 90;
            for (int p = first; p < first + 40; p++)
            {
                try
                {
                    // Bound only to loopback, so other machines cannot connect.
                    listener = new TcpListener(IPAddress.Loopback, p);
                    listener.Start(64);
                    Port = p;
                    break;
                }
                catch (SocketException) { listener = null; }
            }
            // With all 40 taken, the system picks a free port, and the browser's stored data for
            // the old origin is not reached.
            if (listener == null)
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start(64);
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            // Accepting runs on its own background thread, so Start returns at once with Port
            // already set.
            var t = new Thread(Accept) { IsBackground = true, Name = "welberen-local" };
            t.Start();
        }

        private TcpListener listener;

        /// <summary>
        /// Each connection gets its own background thread. Any exception other than a
        /// SocketException, such as the listener being stopped, ends the loop.
        /// </summary>
        private void Accept()
        {
            while (true)
            {
                TcpClient c;
                // A failed accept, such as a client that reset before it was taken, loses only that one.
                try { c = listener.AcceptTcpClient(); } catch (SocketException) { continue; } catch (Exception) { break; }
                var th = new Thread(() => Serve(c)) { IsBackground = true };
                th.Start();
            }
        }

        /// <summary>
        /// Exactly one request is served per connection: every reply says Connection: close, and
        /// the using closes the client. Any exception just drops the connection.
        /// </summary>
        private void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    // NoDelay sends the small head writes at once instead of holding them back.
                    c.NoDelay = true;
                    var net = c.GetStream();
                    var q = ReadHead(net);
                    if (q == null) return;
                    if (q.Header("Host") != "127.0.0.1:" + Port || !HasKey(q))
                    {
                        Send(net, 403, "text/plain", Encoding.UTF8.GetBytes("Not for you."), null);
                        return;
                    }
                    // Bodies are read only by Content-Length, so a chunked request is refused with
                    // 411 before any handler tries to read it.
                    if (q.Header("Transfer-Encoding") != null)
                    {
                        Send(net, 411, "text/plain", Encoding.UTF8.GetBytes("Length required."), null);
                        return;
                    }
                    Route(q, net);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Cookie parts are split on ';' and trimmed, and one must equal name=Key exactly. A
        /// missing Cookie header means no access.
        /// </summary>
        private bool HasKey(Req q)
        {
            string cookie = q.Header("Cookie");
            if (cookie == null) return false;
            foreach (var part in cookie.Split(';'))
                if (part.Trim() == KeyCookie + "=" + Key) return true;
            return false;
        }

        /// <summary>
        /// Returns null on end of stream, on a head over 64 KiB, or on a request line with fewer
        /// than three parts. Serve then closes the connection without answering.
        /// </summary>
        private static Req ReadHead(Stream s)
        {
            var head = new MemoryStream();
            int prev = 0, b;
            // The blank line closing the request, taken one byte at a time:
            // browsers do not send a body on GET, and a request too large
            // for anything to care about is never real.
            while (prev != 0x0d0a0d0a)
            {
                b = s.ReadByte();
                if (b < 0) return null;
                head.WriteByte((byte)b);
                if (head.Length > 64 * 1024) return null;
                // prev holds the last four bytes read, and older ones shift out of the int. It
                // equals 0x0d0a0d0a exactly when CR LF CR LF has just arrived.
                prev = prev << 8 | b;
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var rl = lines[0].Split(' ');
            if (rl.Length < 3) return null;
            // The method is upper-cased so every later comparison with "GET", "POST" or "HEAD" is
            // exact.
            var q = new Req { Method = rl[0].ToUpperInvariant(), Target = rl[1] };
            int cut = q.Target.IndexOf('?');
            q.Path = cut < 0 ? q.Target : q.Target.Substring(0, cut);
            q.Query = cut < 0 ? "" : q.Target.Substring(cut);
            for (int i = 1; i < lines.Length; i++)
            {
                int k = lines[i].IndexOf(':');
                if (k > 0) q.Headers.Add(new KeyValuePair<string, string>(lines[i].Substring(0, k).Trim(), lines[i].Substring(k + 1).Trim()));
            }
            return q;
        }

        /// <summary>
        /// Reads exactly Content-Length bytes, or nothing when it is zero or less. Over 16 MiB, or
        /// a stream that ends early, throws an IOException that Serve swallows.
        /// </summary>
        private static byte[] ReadBody(Stream s, Req q)
        {
            long n = q.Length;
            if (n <= 0) return new byte[0];
            if (n > 16 * 1024 * 1024) throw new IOException("too big to hold");
            var b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = s.Read(b, got, (int)n - got);
                if (r <= 0) throw new IOException("cut short");
                got += r;
            }
            return b;
        }

        /// <summary>
        /// Always writes Content-Length, no-store caching and Connection: close. extra must end
        /// with its own CRLF, because it is put into the head as it is.
        /// </summary>
        private static void Send(Stream s, int status, string type, byte[] body, string extra)
        {
            var h = new StringBuilder();
            h.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reason(status)).Append("\r\n");
            if (type != null) h.Append("Content-Type: ").Append(type).Append("\r\n");
            h.Append("Content-Length: ").Append(body == null ? 0 : body.Length).Append("\r\n");
            h.Append("Cache-Control: no-store\r\n");
            if (extra != null) h.Append(extra);
            h.Append("Connection: close\r\n\r\n");
            var hb = Encoding.ASCII.GetBytes(h.ToString());
            s.Write(hb, 0, hb.Length);
            if (body != null && body.Length > 0) s.Write(body, 0, body.Length);
        }

        private static void SendJson(Stream s, int status, string json)
        {
            // A null json is sent as "{}".
            Send(s, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json ?? "{}"), null);
        }

        /// <summary>
        /// Codes not listed get the generic reason "Status". Browsers go by the number.
        /// </summary>
        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 204: return "No Content";
                case 206: return "Partial Content";
                case 302: return "Found";
                case 304: return "Not Modified";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 416: return "Range Not Satisfiable";
                case 411: return "Length Required";
                case 503: return "Service Unavailable";
                default: return "Status";
            }
        }

        /// <summary>
        /// Checks run in order. The local state, sign-out, saved files and playback sessions are
        /// handled before the general /api/ branch would send them to the server.
        /// </summary>
        private void Route(Req q, NetworkStream net)
        {
            string p = q.Path;

            // The empty path is included alongside "/", and both go to the dashboard.
            if (p == "/" || p == "") { Send(net, 302, null, null, "Location: /dashboard\r\n"); return; }

            // Served here rather than forwarded, because the server need not be there.
            if (p == "/_desk/state")
            {
                // A fresh serializer is made per request, so this path never shares keepJson with
                // a Keep running elsewhere.
                SendJson(net, 200, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "signedIn", account.SignedIn },
                    { "email", account.Email },
                    { "machine", account.Machine },
                    { "route", account.RouteName }
                }));
                return;
            }

            if ((p == "/_desk/signout" || p == "/_relay/signout") && q.Method == "POST")
            {
                // The body is read and thrown away before answering.
                ReadBody(net, q);
                account.SignOut();
                SendJson(net, 200, "{\"ok\":true}");
                return;
            }

            // A download kept on this computer opens from disk.
            if (p.StartsWith("/_desk/dl/") && account.SignedIn) { Saved(q, net); return; }

            // Starting playback goes through Play, which can answer for a downloaded file with no
            // server at all.
            if (p == "/api/playback/sessions" && q.Method == "POST" && account.SignedIn)
            {
                Play(q, net);
                return;
            }

            // Every session path is reported to offline.Closed. One that Offline.Ours does not
            // recognize falls through to the /api/ branch below and reaches the server.
            if (p.StartsWith("/api/playback/sessions/") && account.SignedIn)
            {
                // The page reports its ending; a session made here goes no further.
                offline.Closed(p);
                if (Offline.Ours(p)) { ReadBody(net, q); Send(net, 204, null, null, null); return; }
            }

            // The same paths take the signed-out form when no one is signed in, so the page can
            // still show sign-in.
            if (p.StartsWith("/api/") || p.StartsWith("/img/"))
            {
                if (account.SignedIn) Proxy(q, net, null);
                else SignedOut(q, net);
                return;
            }

            if (p.StartsWith("/_relay/"))
            {
                // The body is drained, and every other /_relay/ path is refused with a NOT_IN_APP
                // problem.
                ReadBody(net, q);
                SendJson(net, 403, Account.Problem("NOT_IN_APP", "Open welberen.tv/account/ in your browser for this."));
                return;
            }

            // Everything else is read from the bundled page folder.
            Static(q, net);
        }

        /// <summary>
        /// The form before there is an account: every request the page
        /// makes, since nothing else loads without one.
        /// </summary>
        private void SignedOut(Req q, NetworkStream net)
        {
            string p = q.Path;
            // Only the method and target are logged, never the body with its credentials.
            Log(q.Method + " " + q.Target + " signed-out");
            string lang = q.Header("Accept-Language");
            if (p == "/api/account/me")
            {
                // A fixed "no user" answer, so the page shows its sign-in form without the server.
                SendJson(net, 200, "{\"accountsEnabled\":true,\"mailConfigured\":true,\"user\":null,\"relayed\":false,\"machine\":null}");
                return;
            }
            if (q.Method == "POST")
            {
                int status;
                string body = Encoding.UTF8.GetString(ReadBody(net, q));
                // Maps the page's account paths to relay route names. Any other POST path gives
                // null and ends in 401, except register.
                string route = p == "/api/account/login" ? "signin"
                    : p == "/api/account/email-code/verify" ? "code-signin"
                    : p == "/api/account/email-code" ? "email-code"
                    : p == "/api/account/forgot" ? "forgot"
                    : null;
                if (route == "signin" || route == "code-signin")
                {
                    // Both sign-in forms go through account.SignIn, which gives the status. A null
                    // answer becomes a 503 RELAY_UNREACHABLE problem.
                    string json = account.SignIn(route, body, lang, out status);
                    if (json == null)
                    {
                        status = 503;
                        json = Account.Problem("RELAY_UNREACHABLE", "welberen.tv did not answer. Check the internet connection.");
                    }
                    SendJson(net, status, json);
                    return;
                }
                if (route != null)
                {
                    // The code request and the forgot request are relayed as they are to
                    // Account.Relay under /_relay/ with the page's language. A null answer becomes
                    // the same 503 problem.
                    string json = Account.Call("POST", Account.Relay + "/_relay/" + route, body, null, out status, lang, 20000);
                    if (json == null)
                    {
                        status = 503;
                        json = Account.Problem("RELAY_UNREACHABLE", "welberen.tv did not answer. Check the internet connection.");
                    }
                    SendJson(net, status, json);
                    return;
                }
                if (p == "/api/account/register")
                {
                    SendJson(net, 400, Account.Problem("NOT_IN_APP", "Ask for an account at welberen.tv, then sign in here."));
                    return;
                }
            }
            // Any other request, GET or POST, gets 401 SIGN_IN_REQUIRED without its body being
            // read.
            SendJson(net, 401, Account.Problem("SIGN_IN_REQUIRED", "Sign in."));
        }

        private void Proxy(Req q, NetworkStream net, byte[] body)
        {
            // The event stream is never kept, even when it answers 200 with JSON.
            bool events = q.Path == "/api/events";
            bool poll = Poll(q);
            bool prog = q.Path == "/api/progress" && q.Method == "POST";
            // A body up to 16 MiB is held in memory, so it can be sent again on a retry. A larger
            // one stays on the socket and is streamed by Copy, which can happen only once.
            if (body == null) body = q.Length > 0 && q.Length <= 16L * 1024 * 1024 ? ReadBody(net, q) : null;
            var agent = q.Header("User-Agent");
            if (agent != null) offline.Agent = agent;   // used again for what is fetched with no page asking

            // With the server known to be away, an answer already kept here
            // is read back at once rather than waiting on it.
            bool idempotent = q.Method == "GET" && !poll && q.Header("Range") == null;
            // When the server is already known to be away and a kept answer exists, it is served
            // at once. If reading it fails, the request still goes on to the server below.
            if (idempotent && !account.Reachable && HasCached(q.Target))
            {
                account.ProbeSoon();   // learned of where they are, for next time, without making this one wait for it
                if (FromCache(q, net)) { Log(q.Method + " " + q.Target + " cache (offline)"); return; }
            }

            // A body has to be there on a second try.
            bool replayable = body != null || q.Length == 0;
            string session = account.Session;
            HttpWebResponse res = null;
            bool lan = false;
            // At most two attempts. account.Base is read again each time, so the second attempt
            // uses whatever Base holds after LanFailed. lan is true whenever Base differs from
            // account.Url.
            for (int attempt = 0; attempt < 2 && res == null; attempt++)
            {
                string bas = account.Base;
                lan = bas != account.Url;
                try
                {
                    if (Offline.Forced) throw new WebException("offline, as asked (FENRORIO_OFFLINE)");
                    // Long polls get the short connect timeout and no read timeout, so the
                    // held-open request is not cut off while it waits.
                    var up = Upstream(q, bas, session, events || poll);
                    // A kept answer is there to fall back on, so this waits less.
                    if (idempotent && HasCached(q.Target)) { up.Timeout = 20000; up.ReadWriteTimeout = 60000; }

                    // The body is streamed with a fixed length and no buffering. It is written
                    // from memory when held, and otherwise copied straight from the browser's
                    // socket.
                    if (q.Length > 0)
                    {
                        up.ContentLength = q.Length;
                        up.AllowWriteStreamBuffering = false;
                        using (var rs = up.GetRequestStream())
                        {
                            if (body != null) rs.Write(body, 0, body.Length);
                            else Copy(net, rs, q.Length);
                        }
                    }
                    // Error statuses still count as an answer and are passed to the browser. Only
                    // a failure with no response at all is thrown on to the catch.
                    try { res = (HttpWebResponse)up.GetResponse(); }
                    catch (WebException we)
                    {
                        res = we.Response as HttpWebResponse;
                        if (res == null) throw;     // only the connection failed
                    }
                }
                catch (Exception)
                {
                    // A failure over LAN with a replayable body moves on to the second attempt.
                    // Every other failure stops the loop with res left null.
                    res = null;
                    if (lan) { account.LanFailed(); if (replayable) continue; }
                    break;              // the connection failed before the server was reached
                }
            }

            // A 502, a 504, or a 503 that is not the server's own JSON comes
            // from the relay, not the machine: the machine did not answer.
            if (res != null && !lan && MachineAway(res))
            {
                Log(q.Method + " " + q.Target + " relay " + (int)res.StatusCode + ": the machine is away");
                res.Close();
                res = null;
            }

            // No usable answer marks the server unreachable, so the next plain GETs go straight to
            // the cache.
            if (res == null)
            {
                account.Reachable = false;
                if (!lan) account.LanFailed();
                // A progress report the server never got is handed to offline.Saw and answered as
                // not recorded but kept, so the page does not fail the update.
                if (prog && body != null) { offline.Saw(body, false); SendJson(net, 200, "{\"recorded\":false,\"kept\":true}"); return; }
                if (idempotent && FromCache(q, net)) { Log(q.Method + " " + q.Target + " cache"); return; }
                // A failed long poll waits 15 seconds before its 503, so the page does not reopen
                // it at once in a tight loop.
                if (poll) Thread.Sleep(15000);   // a failing event stream is not re-opened in a loop
                Log(q.Method + " " + q.Target + " MISS 503");
                // Reached when nothing was kept: the page gets a 503 OFFLINE problem.
                SendJson(net, 503, Account.Problem("OFFLINE", "No connection to your Welberen server right now."));
                return;
            }
            // Any answer, even an error status, counts as the server being reachable.
            account.Reachable = true;
            Log(q.Method + " " + q.Target + " " + (int)res.StatusCode + (lan ? " lan" : " relay"));
            // A progress report the server took without a 5xx is passed to offline.Saw as
            // recorded. Every other request asks offline.FlushSoon.
            if (prog && body != null && (int)res.StatusCode < 500) offline.Saw(body, true);
            else offline.FlushSoon();
            // The session is the one captured before the attempts, so it is the session this
            // request actually used that is ended.
            if ((int)res.StatusCode == 401 && q.Path == "/api/account/me") account.Ended(session);

            using (res)
            {
                var hdr = new StringBuilder();
                // The server's own status line and headers are sent back, including its
                // Content-Length, less those in NotReturned, and always followed by Connection:
                // close.
                hdr.Append("HTTP/1.1 ").Append((int)res.StatusCode).Append(' ').Append(res.StatusDescription).Append("\r\n");
                foreach (string name in res.Headers.AllKeys)
                    if (!NotReturned.Contains(name)) hdr.Append(name).Append(": ").Append(res.Headers[name]).Append("\r\n");
                hdr.Append("Connection: close\r\n\r\n");
                var hb = Encoding.ASCII.GetBytes(hdr.ToString());
                net.Write(hb, 0, hb.Length);
                // HEAD gets only the head.
                if (q.Method == "HEAD") return;

                string type = res.ContentType ?? "";
                // Kept only for a 200 to a plain GET, not the event stream, with a JSON or image
                // type and a declared length within 8 MiB. An unknown length is -1 and passes this
                // test, and the loop below enforces the cap.
                bool keep = res.StatusCode == HttpStatusCode.OK && idempotent && !events
                    && (type.StartsWith("application/json") || type.StartsWith("image/")) && res.ContentLength <= CacheMax;
                var kept = keep ? new MemoryStream() : null;
                using (var from = res.GetResponseStream())
                {
                    var buf = new byte[65536];
                    int r;
                    while ((r = from.Read(buf, 0, buf.Length)) > 0)
                    {
                        // The browser gets each chunk as it arrives. Passing the cap only drops
                        // the kept copy, and the stream to the browser goes on.
                        net.Write(buf, 0, r);
                        if (kept != null)
                        {
                            if (kept.Length + r > CacheMax) kept = null;
                            else kept.Write(buf, 0, r);
                        }
                    }
                }
                // An account answer with "user":null ends the session and is not cached, so a
                // signed-out account state is never replayed while offline.
                if (kept != null && q.Path == "/api/account/me" && Encoding.UTF8.GetString(kept.ToArray()).Contains("\"user\":null"))
                {
                    account.Ended(session);
                    kept = null;        // a sign-out is never served back later
                }
                if (kept != null)
                {
                    byte[] bytes = kept.ToArray();
                    // Cached under the request's full target, query included, so it matches only
                    // the same target asked again.
                    ToCache(q, type, bytes);
                    // A title's own page names the files it is made of, and
                    // those kept here without a title yet are kept under it.
                    if (PageOf.IsMatch(q.Path)) ThreadPool.QueueUserWorkItem(delegate { Adopt(q.Path, bytes); });
                }
            }
        }

        /// <summary>
        /// Builds the upstream request from the browser's: same method and target, no redirects
        /// followed, and a keep-alive connection.
        /// </summary>
        private HttpWebRequest Upstream(Req q, string bas, string session, bool events)
        {
            var up = (HttpWebRequest)WebRequest.Create(bas + q.Target);
            up.Method = q.Method;
            up.AllowAutoRedirect = false;
            up.KeepAlive = true;
            up.AutomaticDecompression = DecompressionMethods.None;   // the browser gets the server's own bytes back
            // Long polls and events get 30 seconds to answer and no read timeout. Other requests
            // get 180 seconds to answer and 300 seconds between reads.
            up.Timeout = events ? 30000 : 180000;
            up.ReadWriteTimeout = events ? -1 : 300000;
            up.Headers["X-Welberen-Session"] = session;
            foreach (var h in q.Headers)
            {
                if (NotForwarded.Contains(h.Key)) continue;
                // A header HttpWebRequest rejects is skipped, and the rest of the request still
                // goes.
                try { up.Headers.Add(h.Key, h.Value); } catch (Exception) { }
            }
            string v;
            if ((v = q.Header("Content-Type")) != null) up.ContentType = v;
            if ((v = q.Header("Accept")) != null) up.Accept = v;
            if ((v = q.Header("User-Agent")) != null) up.UserAgent = v;
            if ((v = q.Header("If-Modified-Since")) != null)
            {
                DateTime when;
                // An unparsable date is dropped, and the request simply goes without the
                // condition.
                if (DateTime.TryParse(v, out when)) up.IfModifiedSince = when;
            }
            if ((v = q.Header("Range")) != null) AddRange(up, v);
            return up;
        }

        /// <summary>
        /// Only a single byte range is passed on. "bytes=-500" asks for the last 500 bytes,
        /// "bytes=100-" asks from 100 to the end, and "bytes=100-199" asks for those 100 bytes.
        /// Multiple ranges or other units send no Range at all.
        /// </summary>
        private static void AddRange(HttpWebRequest up, string range)
        {
            if (!range.StartsWith("bytes=") || range.IndexOf(',') >= 0) return;
            var parts = range.Substring(6).Split('-');
            if (parts.Length != 2) return;
            long a, b;
            if (parts[0] == "" && long.TryParse(parts[1], out b)) up.AddRange(-b);
            else if (long.TryParse(parts[0], out a) && parts[1] == "") up.AddRange(a);
            else if (long.TryParse(parts[0], out a) && long.TryParse(parts[1], out b)) up.AddRange(a, b);
        }

        /// <summary>
        /// Copies exactly n bytes in 64 KiB reads, and throws if the source ends first, so a short
        /// body never goes out as complete.
        /// </summary>
        private static void Copy(Stream from, Stream to, long n)
        {
            var buf = new byte[64 * 1024];
            while (n > 0)
            {
                int r = from.Read(buf, 0, (int)Math.Min(buf.Length, n));
                if (r <= 0) throw new IOException("cut short");
                to.Write(buf, 0, r);
                n -= r;
            }
        }

        private void Play(Req q, NetworkStream net)
        {
            // The body is read once here, and passed on to Proxy so it is not read twice from the
            // socket.
            byte[] body = ReadBody(net, q);
            int id = offline.FileIdIn(body);
            // A file that is not downloaded goes to the server like any other request.
            if (id <= 0 || !offline.Has(id)) { Proxy(q, net, body); return; }

            // The server is asked first; the copy on this computer answers
            // when it cannot be reached or says anything but yes or no.
            int code = 0;
            string got = null;
            if (!Offline.Forced)
            {
                try
                {
                    // The server gets 15 seconds each to answer and to send, so a slow server
                    // falls back to the local copy quickly.
                    var ask = Upstream(q, account.Base, account.Session, false);
                    ask.Timeout = 15000;
                    ask.ReadWriteTimeout = 15000;
                    ask.ContentLength = body.Length;
                    using (var rs = ask.GetRequestStream()) rs.Write(body, 0, body.Length);
                    HttpWebResponse res;
                    try { res = (HttpWebResponse)ask.GetResponse(); }
                    catch (WebException we) { res = we.Response as HttpWebResponse; if (res == null) throw; }
                    using (res)
                    using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    {
                        code = (int)res.StatusCode;
                        got = r.ReadToEnd();
                    }
                    // Any answer, even an error, marks the server reachable. A failure to connect
                    // marks it unreachable and reports the LAN route failed.
                    account.Reachable = true;
                }
                catch (Exception)
                {
                    account.Reachable = false;
                    account.LanFailed();
                }
            }
            Log("PLAY " + id + " server " + code);
            // A 200 is passed through offline.Online, and a 401 is passed on as it is. Any other
            // status, or no answer, starts the session locally with offline.Made and answers 200.
            if (got != null && (code == 200 || code == 401)) { SendJson(net, code, code == 200 ? offline.Online(id, got) : got); return; }
            SendJson(net, 200, offline.Made(id, body));
        }

        /// <summary>
        /// Serves a file kept for offline playback, with the ranges a video
        /// element asks for to seek.
        /// </summary>
        private void Saved(Req q, NetworkStream net)
        {
            // The path takes the form /_desk/dl/{id}/film or /_desk/dl/{id}/subs/{name}.vtt.
            // Anything else finds no file and gets a 404.
            string[] rest = q.Path.Substring("/_desk/dl/".Length).Split('/');
            int id;
            string file = null, type = null;
            if (rest.Length >= 2 && int.TryParse(rest[0], out id))
            {
                if (rest.Length == 2 && rest[1] == "film") { file = offline.FilmOf(id); if (file != null) type = VideoType(file); }
                // A name with a shape that cannot lead out of the file's directory.
                else if (rest.Length == 3 && rest[1] == "subs" && Regex.IsMatch(rest[2], @"^[\w-]+\.vtt$"))
                    { string path = Path.Combine(offline.DirOf(id), rest[2]); if (File.Exists(path)) { file = path; type = "text/vtt; charset=utf-8"; } }
            }
            Log(q.Method + " " + q.Path + " " + (q.Header("Range") ?? "") + (file == null ? " MISSING" : " disk"));
            // Only GET and HEAD read a kept file, and every other method gets the same 404 as a
            // missing one.
            if (file == null || (q.Method != "GET" && q.Method != "HEAD"))
            {
                Send(net, 404, "text/plain", Encoding.UTF8.GetBytes("Not on this computer."), null);
                return;
            }
            SendFile(q, net, file, type);
        }

        /// <summary>
        /// Chosen by extension alone. Unknown extensions are served as octet-stream.
        /// </summary>
        private static string VideoType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".mp4": return "video/mp4";
                case ".m4v": return "video/x-m4v";
                case ".mov": return "video/quicktime";
                case ".webm": return "video/webm";
                case ".mkv": return "video/x-matroska";
                case ".avi": return "video/x-msvideo";
                case ".ts": return "video/mp2t";
                default: return "application/octet-stream";
            }
        }

        private static void SendFile(Req q, NetworkStream net, string file, string type)
        {
            // The sharing mode lets the file go on being written, or be deleted, while it is
            // served.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // For an empty file end is -1 and len is 0, so a request with no range gets a 200
                // with no body.
                long size = fs.Length, start = 0, end = size - 1;
                bool partial = false;
                string range = q.Header("Range");
                if (range != null && range.StartsWith("bytes=") && range.IndexOf(',') < 0)
                {
                    var parts = range.Substring(6).Split('-');
                    long v;
                    // A suffix range counts back from the end. For size 1000, "bytes=-300" serves
                    // 700 to 999, and a suffix larger than the file starts at 0.
                    if (parts.Length == 2 && parts[0] == "" && long.TryParse(parts[1], out v)) { start = Math.Max(0, size - v); partial = true; }
                    else if (parts.Length == 2 && long.TryParse(parts[0], out v)) { start = v; if (parts[1] != "" && long.TryParse(parts[1], out v)) end = Math.Min(v, size - 1); partial = true; }
                    if (start >= size || start > end) { Send(net, 416, null, null, "Content-Range: bytes */" + size + "\r\n"); return; }
                }
                long len = end - start + 1;
                var hdr = new StringBuilder();
                hdr.Append(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
                hdr.Append("Content-Type: ").Append(type).Append("\r\n");
                hdr.Append("Content-Length: ").Append(len).Append("\r\n");
                hdr.Append("Accept-Ranges: bytes\r\n");
                if (partial) hdr.Append("Content-Range: bytes ").Append(start).Append('-').Append(end).Append('/').Append(size).Append("\r\n");
                hdr.Append("Cache-Control: no-store\r\nConnection: close\r\n\r\n");
                var hb = Encoding.ASCII.GetBytes(hdr.ToString());
                net.Write(hb, 0, hb.Length);
                if (q.Method == "HEAD") return;
                // HEAD returned above before seeking, so only GET reaches here, and Copy sends
                // exactly len bytes.
                fs.Seek(start, SeekOrigin.Begin);
                Copy(fs, net, len);
            }
        }

        /// <summary>
        /// The name is the lower-case hex SHA-1 of the machine name, a space and the target: 40
        /// characters with no extension. Two machines never share an entry for the same target.
        /// </summary>
        private string CacheName(string target)
        {
            using (var h = SHA1.Create())
            {
                var d = h.ComputeHash(Encoding.UTF8.GetBytes((account.Machine ?? "") + " " + target));
                return Path.Combine(cacheDir, BitConverter.ToString(d).Replace("-", "").ToLowerInvariant());
            }
        }

        private string CacheName(Req q) { return CacheName(q.Target); }

        /// <summary>A kept answer, as text, or null.</summary>
        internal string Cached(string target) { try { var f = KeptFile(target); return f == null ? null : File.ReadAllText(f, Encoding.UTF8); } catch (Exception) { return null; } }
        internal bool HasCached(string target) { return KeptFile(target) != null; }

        /// <summary>The cache's own copy, or else one kept beside a title saved for offline playback.</summary>
        private string KeptFile(string target)
        {
            string file = CacheName(target);
            if (File.Exists(file)) return file;
            string name = Path.GetFileName(file);
            try
            {
                foreach (string dir in Directory.GetDirectories(offline.Root))
                {
                    string kept = Path.Combine(dir, "keep", name);
                    if (File.Exists(kept)) return kept;
                }
            }
            catch (Exception) { }
            return null;
        }

        private void ToCache(Req q, string type, byte[] body) { ToCache(q.Target, type, body); }

        /// <summary>
        /// Stored by what was asked for, under this machine's own name.
        /// </summary>
        internal void ToCache(string target, string type, byte[] body)
        {
            // Written to a file of its own first, so two writers never leave
            // one half-written.
            try
            {
                // The body goes to a uniquely named temporary file first. The .type file is
                // written before the move, so a reader can briefly see the new type with the old
                // body.
                string file = CacheName(target);
                string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(tmp, body);
                File.WriteAllText(file + ".type", type);
                // File.Move does not overwrite, so the old entry is deleted first.
                if (File.Exists(file)) File.Delete(file);
                // A writer that loses the race to another finds the target back; its own file goes.
                try { File.Move(tmp, file); } catch (IOException) { File.Delete(tmp); }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Serves a kept answer as a 200 with its stored type, or JSON when the type file is
        /// missing, and adds the offline marker header. Any failure returns false, so the caller
        /// can go on to other handling.
        /// </summary>
        private bool FromCache(Req q, Stream net)
        {
            try
            {
                string file = KeptFile(q.Target);
                if (file == null) return false;
                string type = File.Exists(file + ".type") ? File.ReadAllText(file + ".type") : "application/json";
                Send(net, 200, type, File.ReadAllBytes(file), "X-Welberen-Offline: 1\r\n");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Path patterns, plus wait=, since= or after= anywhere in the query, mark a request the
        /// server holds open. Such requests are never cached or answered from the cache, and they
        /// get the long timeouts.
        /// </summary>
        private static bool Poll(Req q)
        {
            // Long polls: requests the server holds open until it has something to say.
            string p = q.Path, qu = q.Query;
            return p == "/api/events" || p == "/api/cast/listen" || p == "/api/chats/wait"
                || p.EndsWith("/clock") || p.EndsWith("/autosub")
                || qu.Contains("wait=") || qu.Contains("since=") || qu.Contains("after=");
        }

        /// <summary>
        /// Decides whether an answer came from the relay because the machine did not answer. 502
        /// and 504 always count. 503 counts only when its body is not JSON, since the server's own
        /// 503 is JSON.
        /// </summary>
        private static bool MachineAway(HttpWebResponse res)
        {
            int code = (int)res.StatusCode;
            if (code == 502 || code == 504) return true;
            if (code == 503) return !(res.ContentType ?? "").StartsWith("application/json");
            return false;
        }

        private void Static(Req q, NetworkStream net)
        {
            // Any method other than GET or HEAD gets a bare 404.
            if (q.Method != "GET" && q.Method != "HEAD") { Send(net, 404, null, null, null); return; }
            // The path is unescaped first, so %2e%2e is resolved as ".." by GetFullPath before the
            // prefix test below.
            string rel = Uri.UnescapeDataString(q.Path), file = null;
            if (rel.Length > 1)
            {
                // GetFullPath resolves ".." before the prefix test. The trailing separator stops a
                // sibling folder whose name starts with the UI folder's name from matching.
                string local = Path.GetFullPath(Path.Combine(ui, rel.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
                if (local.StartsWith(ui + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(local)) file = local;
            }
            // A dashboard route, or any path with no extension that names no real file, gets
            // index.html.
            if (file == null && (rel == "/dashboard" || rel.StartsWith("/dashboard/") || Path.GetExtension(rel) == ""))
                file = Path.Combine(ui, "index.html");
            if (file == null) { Send(net, 404, "text/plain", Encoding.UTF8.GetBytes("Not here."), null); return; }

            var body = File.ReadAllBytes(file);
            var h = new StringBuilder();
            h.Append("HTTP/1.1 200 OK\r\nContent-Type: ").Append(MimeOf(file)).Append("\r\n");
            h.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            // Files under /assets/ may be cached for a year. Everything else, index.html included,
            // is checked again each time.
            h.Append(rel.StartsWith("/assets/") ? "Cache-Control: max-age=31536000, immutable\r\n" : "Cache-Control: no-cache\r\n");
            h.Append("Connection: close\r\n\r\n");
            var hb = Encoding.ASCII.GetBytes(h.ToString());
            net.Write(hb, 0, hb.Length);
            if (q.Method == "GET") net.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Chosen by extension alone. Anything unlisted is served as octet-stream.
        /// </summary>
        internal static string MimeOf(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": case ".mjs": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": case ".webmanifest": case ".map": return "application/json";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".webp": return "image/webp";
                case ".gif": return "image/gif";
                case ".ico": return "image/x-icon";
                case ".woff2": return "font/woff2";
                case ".woff": return "font/woff";
                case ".txt": return "text/plain; charset=utf-8";
                default: return "application/octet-stream";
            }
        }
    }
}
