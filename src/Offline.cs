using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenroRio
{
    /// Everything downloaded on this computer, a folder per title.
    ///
    ///  <root>\<mediaFileId>\
    ///  │  session.json   the saved rendition
    ///  │  .done   size of the finished file, written last (absent = unfinished)
    ///  │  .vtt manifest.json   the server's own files, verbatim
    ///  └  <the film>
    internal sealed class Offline
    {
        internal static readonly string[] Video =
            { ".mkv", ".mp4", ".m4v", ".avi", ".mov", ".webm", ".ts", ".wmv", ".mpg", ".mpeg" };

        /// How long after a title is watched it is removed. Any other setting
        /// ("off") keeps it.
        static readonly Dictionary<string, long> AfterMs = new Dictionary<string, long>
        {
            { "now", 0 }, { "1h", 3600000 }, { "24h", 86400000 }, { "3d", 259200000 },
            { "1w", 604800000 }, { "1m", 2592000000 },
        };

        static readonly Regex SessionId = new Regex("^/api/playback/sessions/([^/]+)(/close)?$");

        /// Developer proof that the network is really gone: set FENRORIO_OFFLINE=1
        /// and the connection test starts refusing. Not offered in the app.
        internal static readonly bool Forced =
            Environment.GetEnvironmentVariable("FENRORIO_OFFLINE") == "1";

        readonly string root;
        readonly Account account;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly object gate = new object();

        readonly Dictionary<string, Dictionary<string, object>> positions;
        readonly Dictionary<string, KeyValuePair<int, DateTime>> open = new Dictionary<string, KeyValuePair<int, DateTime>>();
        string autoDelete;

        int flushing;
        readonly System.Threading.Timer sweepTimer;

        /// The agent the app announces to the server with, so an offline save names
        /// itself the same way an online one does.
        internal volatile string Agent;

        /// Raised when the sweep has removed a downloaded title.
        internal event Action Changed;
        int sweeping;

        internal Offline(string root, Account account)
        {
            this.root = root;
            this.account = account;
            Directory.CreateDirectory(root);
            positions = ReadPositions();
            autoDelete = ReadSetting();
            // Periodic rather than only on startup, so "a month after watching"
            // does not wait for the next launch.
            sweepTimer = new System.Threading.Timer(delegate { Sweep(); }, null, 60000, 600000);
        }

        internal string Root { get { return root; } }

        internal string DirOf(int id) { return Path.Combine(root, id.ToString()); }

        /// The video file in a saved copy, or null if there isn't a finished one.
        internal string FilmOf(int id)
        {
            string dir = DirOf(id);
            if (!File.Exists(Path.Combine(dir, ".done"))) return null;

            string biggest = null;
            long size = -1, expect = -1;
            try
            {
                // If .done cannot be parsed, expect stays 0 and the match below only fires for an
                // empty file, so the largest video is used.
                long.TryParse(File.ReadAllText(Path.Combine(dir, ".done")).Trim(), out expect);
                foreach (string f in Directory.GetFiles(dir))
                {
                    if (Array.IndexOf(Video, Path.GetExtension(f).ToLowerInvariant()) < 0) continue;
                    long length = new FileInfo(f).Length;
                    // A file whose length matches the size in .done is the finished copy and wins
                    // at once; otherwise the largest video file is the fallback.
                    if (length == expect) return f;
                    if (length > size) { biggest = f; size = length; }
                }
            }
            catch (Exception) { }
            return biggest;
        }

        internal bool Has(int id) { return FilmOf(id) != null; }

        /// The title a /session body is about, or 0.
        internal int FileIdIn(byte[] body)
        {
            try
            {
                Dictionary<string, object> r = json.Deserialize<Dictionary<string, object>>(
                    Encoding.UTF8.GetString(body));
                return Int(r, "mediaFileId");
            }
            catch (Exception) { return 0; }
        }

        /// The server's answer to /session, saved with the title; a file session
        /// is pointed at the copy this computer holds.
        internal string Online(int id, string answer)
        {
            try
            {
                Dictionary<string, object> s = json.Deserialize<Dictionary<string, object>>(answer);
                // Only a ready answer is saved, so session.json always holds a playable rendition.
                if (Str(s, "state") != "ready") return answer;

                File.WriteAllText(Path.Combine(DirOf(id), "session.json"), answer);
                if (Str(s, "protocol") != "file") return answer;

                // Only file sessions are redirected to the local copy; other protocols pass
                // through after being saved.
                s["url"] = "/_desk/dl/" + id + "/film";
                // Remembering the server session id lets the sweep treat this title as playing
                // until it is closed.
                lock (gate) open[Str(s, "sessionId") ?? ""] = new KeyValuePair<int, DateTime>(id, DateTime.UtcNow);
                return json.Serialize(s);
            }
            catch (Exception) { return answer; }
        }

        /// What /session answers without the server: a direct session over the
        /// saved copy, built from the saved session and manifest.json. The body is
        /// the player's preference, of which only startAt is used.
        internal string Made(int id, byte[] body)
        {
            string dir = DirOf(id), film = FilmOf(id);

            Dictionary<string, object> s = ReadJson(Path.Combine(dir, "session.json")) ?? new Dictionary<string, object>();
            Dictionary<string, object> m = ReadJson(Path.Combine(dir, "manifest.json")) ?? new Dictionary<string, object>();
            Dictionary<string, object> pref = null;
            try { pref = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)); }
            catch (Exception) { }

            // The desk- prefix lets Ours tell locally made sessions from the server's; ticks keep
            // ids unique per open.
            string sid = "desk-" + id + "-" + DateTime.UtcNow.Ticks;
            s.Remove("castKey");
            s["sessionId"] = sid;
            s["state"] = "ready";
            s["tier"] = "direct";
            s["reason"] = "Playing the copy saved on this computer.";
            s["protocol"] = "file";
            s["url"] = "/_desk/dl/" + id + "/film";
            s["mediaFileId"] = id;
            if (Str(s, "filename") == null) s["filename"] = Str(m, "filename") ?? Path.GetFileName(film);
            if (Str(s, "displayTitle") == null) s["displayTitle"] = Path.GetFileNameWithoutExtension(film);

            double durSec = Num(s, "durationSec");
            if (durSec <= 0) durSec = Num(m, "durationSec");
            s["durationSec"] = durSec > 0 ? (object)durSec : null;

            // An explicit startAt of 0 or more wins; a missing one falls back to the saved resume
            // point.
            double at = pref != null && pref.ContainsKey("startAt") ? Num(pref, "startAt") : -1;
            s["startPositionSec"] = at >= 0 ? at : ResumeAt(id, durSec);

            if (!s.ContainsKey("video") || !(s["video"] is Dictionary<string, object>))
                s["video"] = new Dictionary<string, object>
                    { { "codec", null }, { "width", null }, { "height", null }, { "fps", null } };
            // Audio tracks are emptied, so the player offers no track switching on the saved copy.
            s["audioTracks"] = new ArrayList();
            s["subtitleTracks"] = SavedTracks(id, s, m);
            if (!s.ContainsKey("chapters") || !(s["chapters"] is ArrayList)) s["chapters"] = new ArrayList();

            foreach (string k in new[] { "next", "prev" })
            {
                Dictionary<string, object> t = s.ContainsKey(k) ? s[k] as Dictionary<string, object> : null;
                // Next and previous links survive only when that title is also held here, since
                // there is no server to play it from.
                if (t != null && !Has(Int(t, "fileId"))) s[k] = null;
            }

            try { s["sizeBytes"] = new FileInfo(film).Length; } catch (Exception) { s["sizeBytes"] = 0; }
            if (!s.ContainsKey("bitrateBps")) s["bitrateBps"] = null;

            lock (gate) open[sid] = new KeyValuePair<int, DateTime>(id, DateTime.UtcNow);
            return json.Serialize(s);
        }

        /// The subtitle tracks that were downloaded with the title, taken from the
        /// saved session or else the manifest, and kept only where the .vtt file
        /// is there.
        ArrayList SavedTracks(int id, Dictionary<string, object> s, Dictionary<string, object> manifest)
        {
            object a;
            ArrayList list = s.TryGetValue("subtitleTracks", out a) ? a as ArrayList : null;
            if (list == null) { object b; list = manifest.TryGetValue("subtitles", out b) ? b as ArrayList : null; }
            ArrayList kept = new ArrayList();
            if (list == null) return kept;

            foreach (object o in list)
            {
                Dictionary<string, object> t = o as Dictionary<string, object>;
                string sid = t == null ? null : Str(t, "id");
                // A track is listed only when its .vtt file exists in the title's folder.
                if (sid == null || !File.Exists(Path.Combine(DirOf(id), sid + ".vtt"))) continue;

                Dictionary<string, object> c = new Dictionary<string, object>(t);
                if (!c.ContainsKey("streamIndex")) c["streamIndex"] = null;
                if (!c.ContainsKey("codec")) c["codec"] = "webvtt";
                c["isBitmap"] = false;
                c["deliverable"] = true;
                c["reason"] = null;
                if (!c.ContainsKey("isForced")) c["isForced"] = false;
                if (!c.ContainsKey("isDefault")) c["isDefault"] = false;
                c["url"] = "/_desk/dl/" + id + "/subs/" + sid + ".vtt";
                kept.Add(c);
            }
            return kept;
        }

        /// Where to start: the saved position less a few seconds, or the beginning
        /// when it is near either end.
        double ResumeAt(int id, double dur)
        {
            lock (gate)
            {
                Dictionary<string, object> p;
                if (!positions.TryGetValue(id.ToString(), out p)) return 0;
                double at = Num(p, "sec");
                // Positions under 30 s or past 90% of the duration restart from 0; otherwise back
                // up 8 s, e.g. 600 s resumes at 592 s.
                if (at < 30 || (dur > 0 && at >= dur * 0.9)) return 0;
                return Math.Max(0, at - 8);
            }
        }

        /// A session was closed. If it was one of the open ones, the sweep may
        /// have skipped its title as still playing, so it runs again.
        internal void Closed(string path)
        {
            Match m = SessionId.Match(path);
            if (!m.Success) return;
            bool was;
            lock (gate) was = open.Remove(m.Groups[1].Value);

            if (was) ThreadPool.QueueUserWorkItem(delegate { Sweep(); });
        }

        internal static bool Ours(string path)
        {
            Match m = SessionId.Match(path);
            // Matches both a session path and its /close path, as long as the id was made here.
            return m.Success && m.Groups[1].Value.StartsWith("desk-");
        }

        // ---------------------------------------------------------- progress

        /// Everything the player sent, whether or not the network took it.
        internal void Saw(byte[] body, bool sent)
        {
            Dictionary<string, object> r;
            try { r = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)); }
            catch (Exception) { return; }

            int id = Int(r, "mediaFileId");
            if (id <= 0) return;

            bool held = Has(id);

            // The server has taken this position and the title is not on this
            // computer, so there is nothing to keep here.
            if (sent && !held)
            {
                lock (gate) if (positions.Remove(id.ToString())) WritePositions();
                return;
            }

            double sec = Num(r, "positionSec");
            double dur = Num(r, "durationSec");

            if (dur <= 0)
            {
                Dictionary<string, object> m = ReadJson(Path.Combine(DirOf(id), "manifest.json"));
                if (m != null) dur = Num(m, "durationSec");
            }

            long now = Now();
            lock (gate)
            {
                Dictionary<string, object> p;
                if (!positions.TryGetValue(id.ToString(), out p)) positions[id.ToString()] = p = new Dictionary<string, object>();
                p["sec"] = sec;
                p["dur"] = dur;
                p["at"] = now;
                p["pending"] = !sent;
                // watchedAt is set once, the first time a held title passes 90%; later, lower
                // positions do not clear it, e.g. 5400 s runs qualify from 4860 s.
                if (held && dur > 0 && sec >= dur * 0.9 && Num(p, "watchedAt") <= 0) p["watchedAt"] = now;
                WritePositions();
            }
            // A position that reached the server means the network is back, so anything left
            // pending is sent now.
            if (sent) FlushSoon();
        }

        internal void FlushSoon()
        {
            lock (gate)
            {
                bool any = false;
                foreach (Dictionary<string, object> p in positions.Values)
                    if (p.ContainsKey("pending") && (bool)p["pending"]) { any = true; break; }
                if (!any) return;
            }
            // Only one flush runs at a time; a second caller returns and leaves its positions
            // pending for that flush or the next.
            if (Interlocked.Exchange(ref flushing, 1) == 1) return;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try { Flush(); } finally { Interlocked.Exchange(ref flushing, 0); }
            });
        }

        /// Sends every pending position, stopping at the first that cannot reach
        /// the server. A position that has not changed since it was sent is no
        /// longer pending, and is forgotten if the title is not held here.
        void Flush()
        {
            List<KeyValuePair<string, Dictionary<string, object>>> due = new List<KeyValuePair<string, Dictionary<string, object>>>();
            lock (gate)
            {
                foreach (KeyValuePair<string, Dictionary<string, object>> kv in positions)
                    if (kv.Value.ContainsKey("pending") && (bool)kv.Value["pending"])
                        due.Add(new KeyValuePair<string, Dictionary<string, object>>(kv.Key, new Dictionary<string, object>(kv.Value)));
            }

            foreach (KeyValuePair<string, Dictionary<string, object>> kv in due)
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["mediaFileId"] = int.Parse(kv.Key);
                body["positionSec"] = Num(kv.Value, "sec");
                double d = Num(kv.Value, "dur");
                body["durationSec"] = d > 0 ? (object)d : null;
                body["ageMs"] = Math.Max(0, Now() - (long)Num(kv.Value, "at"));

                int s = Post("/api/progress", json.Serialize(body));
                // Status 0 means no answer at all; any HTTP status, including an error, counts as
                // reached and clears the entry.
                if (s == 0) return; // still offline; the next flush tries the lot

                lock (gate)
                {
                    Dictionary<string, object> p;
                    // Only clear pending when "at" is unchanged since the snapshot; a newer
                    // position saved during the post stays pending for the next flush.
                    if (positions.TryGetValue(kv.Key, out p) && Num(p, "at") == Num(kv.Value, "at"))
                    {
                        p["pending"] = false;
                        if (!Has(int.Parse(kv.Key))) positions.Remove(kv.Key);
                    }
                    WritePositions();
                }
            }
        }

        int Post(string path, string body)
        {
            // Nothing is sent while offline is forced or nobody is signed in.
            if (Forced || !account.SignedIn) return 0;
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(account.Base + path);
                r.Method = "POST";
                r.UserAgent = Agent ?? Account.Agent;
                r.Timeout = 20000;
                r.ReadWriteTimeout = 20000;
                r.Headers["X-Welberen-Session"] = account.Session;
                byte[] b = Encoding.UTF8.GetBytes(body);
                r.ContentType = "application/json";
                r.ContentLength = b.Length;
                using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
                try
                {
                    using (HttpWebResponse w = (HttpWebResponse)r.GetResponse()) return (int)w.StatusCode;
                }
                catch (WebException e)
                {
                    HttpWebResponse w = e.Response as HttpWebResponse;
                    if (w == null) return 0;
                    using (w) return (int)w.StatusCode;
                }
            }
            catch (Exception) { return 0; }
        }

        // ---------------------------------------------------------- removal

        internal string AutoDelete
        {
            get { lock (gate) return autoDelete; }
            set
            {
                lock (gate)
                {
                    // Any unknown value, including null, becomes "off", which no AfterMs entry
                    // matches, so nothing is removed.
                    autoDelete = value != null && AfterMs.ContainsKey(value) ? value : "off";
                    try
                    {
                        Dictionary<string, object> d = new Dictionary<string, object>();
                        d["autoDelete"] = autoDelete;
                        File.WriteAllText(Path.Combine(root, "settings.json"), json.Serialize(d));
                    }
                    catch (Exception) { }
                }
                // Sweeps at once so a shorter delay takes effect without waiting for the timer.
                ThreadPool.QueueUserWorkItem(delegate { Sweep(); });
            }
        }

        /// When a title was watched to the end, and when it will be removed for
        /// that (0 for both if nothing is due).
        internal void Watched(int id, out long watchedAt, out long leavesAt)
        {
            watchedAt = 0;
            leavesAt = 0;
            lock (gate)
            {
                Dictionary<string, object> p;
                if (!positions.TryGetValue(id.ToString(), out p)) return;
                watchedAt = (long)Num(p, "watchedAt");
                long after;
                // No leave time is given while autoDelete is "off", even if the title was watched.
                if (watchedAt > 0 && AfterMs.TryGetValue(autoDelete, out after)) leavesAt = watchedAt + after;
            }
        }

        // ---------------------------------------------------------- tidying up

        internal void Forget(int id)
        {
            lock (gate)
            {
                Dictionary<string, object> p;
                if (!positions.TryGetValue(id.ToString(), out p)) return;
                // A position still waiting to be sent is the only copy of how far
                // this got; keep it until it has been sent.
                if (p.ContainsKey("pending") && (bool)p["pending"]) p.Remove("watchedAt");
                else positions.Remove(id.ToString());
                WritePositions();
            }
        }

        internal void Sweep()
        {
            // Overlapping sweeps from the timer, Closed and the setting change are dropped rather
            // than queued.
            if (Interlocked.Exchange(ref sweeping, 1) == 1) return;
            bool removed = false;
            try
            {
                // What to remove is decided under the lock; the directories are
                // deleted outside it, so opening a session is never stuck behind a
                // copy being swept out.
                List<int> gone = new List<int>();
                long now = Now(), after;
                lock (gate)
                {
                    // Returning here still runs the finally, so the sweeping flag is always
                    // cleared.
                    if (!AfterMs.TryGetValue(autoDelete, out after)) return;
                    foreach (KeyValuePair<string, Dictionary<string, object>> kv in positions)
                    {
                        long w = (long)Num(kv.Value, "watchedAt");
                        int id = int.Parse(kv.Key);
                        // A title with a session opened in the last 12 hours is skipped as still
                        // playing; Closed triggers another sweep when that session ends.
                        if (w > 0 && w + after <= now && !Playing(id)) gone.Add(id);
                    }
                }
                foreach (int id in gone)
                {
                    // Skips titles whose copy is already gone or unfinished, so a partial download
                    // is never deleted for being watched.
                    if (!Has(id)) continue;
                    // A copy that could not be deleted keeps its watched mark, so a later sweep tries again.
                    try { Directory.Delete(DirOf(id), true); removed = true; }
                    catch (Exception) { continue; }
                    // Forget keeps a position still pending so the server can still receive it
                    // after the copy is deleted.
                    Forget(id);
                }
            }
            finally { Interlocked.Exchange(ref sweeping, 0); }
            // Raised outside the lock and only when at least one directory was really removed.
            if (removed && Changed != null) Changed();
        }

        /// <summary>
        /// Caller must hold gate; open is read without locking here.
        /// </summary>
        bool Playing(int id)
        {
            foreach (KeyValuePair<int, DateTime> o in open.Values)
                if (o.Key == id && (DateTime.UtcNow - o.Value).TotalHours < 12) return true;
            return false;
        }

        // ---------------------------------------------------------- files

        Dictionary<string, Dictionary<string, object>> ReadPositions()
        {
            Dictionary<string, Dictionary<string, object>> loaded =
                new Dictionary<string, Dictionary<string, object>>();
            Dictionary<string, object> all = ReadJson(Path.Combine(root, "positions.json"));
            if (all == null) return loaded;
            foreach (KeyValuePair<string, object> kv in all)
            {
                Dictionary<string, object> p = kv.Value as Dictionary<string, object>;
                int i;
                // Entries whose key is not an integer id are dropped, since Sweep and Flush parse
                // every key with int.Parse.
                if (p != null && int.TryParse(kv.Key, out i)) loaded[kv.Key] = p;
            }
            return loaded;
        }

        void WritePositions()
        {
            try
            {
                string to = Path.Combine(root, "positions.json");
                // Written to a temporary file first so a failed write leaves the previous
                // positions.json intact.
                File.WriteAllText(to + ".tmp", json.Serialize(positions));
                if (File.Exists(to)) File.Delete(to);
                File.Move(to + ".tmp", to);
            }
            catch (Exception) { }
        }

        string ReadSetting()
        {
            Dictionary<string, object> s = ReadJson(Path.Combine(root, "settings.json"));
            string v = s == null ? null : Str(s, "autoDelete");
            return v != null && AfterMs.ContainsKey(v) ? v : "off";
        }

        internal Dictionary<string, object> ReadJson(string file)
        {
            try { return File.Exists(file) ? json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, in UTC, matching the stored "at" and "watchedAt"
        /// values.
        /// </summary>
        static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

        static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v as string : null; }
        static double Num(Dictionary<string, object> d, string k)
        {
            // Booleans and strings read as 0 instead of being converted, so "true" or text never
            // becomes a number.
            object v; if (!d.TryGetValue(k, out v) || v == null || v is bool || v is string) return 0;
            try { return Convert.ToDouble(v); } catch (Exception) { return 0; }
        }
        static int Int(Dictionary<string, object> d, string k) { return (int)Num(d, k); }
    }
}
