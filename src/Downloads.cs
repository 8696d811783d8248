using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace FenroRio
{
    /// <summary>
    /// The page's download messages: saving titles for offline playback into
    /// Offline's folders, listing them, removing them and the auto-delete
    /// setting. Messages are "dl:save:&lt;fileId&gt;[:movie|show:&lt;id&gt;]",
    /// "dl:remove:&lt;fileId&gt;", "dl:list" and "dl:auto:&lt;setting&gt;".
    /// </summary>
    internal sealed class Downloads
    {
        private readonly CoreWebView2 core;
        private readonly Offline offline;
        private readonly Local local;
        private readonly SynchronizationContext window;
        /// <summary>
        /// JavaScriptSerializer refuses output past its default length limit; this lifts it so a
        /// long list still serializes.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>The saves under way, by file id; a removal stops one.</summary>
        private readonly Dictionary<int, Saving> saving = new Dictionary<int, Saving>();

        private sealed class Saving
        {
            internal volatile bool Stopped;
            internal Thread Thread;
        }

        internal Downloads(CoreWebView2 core, Offline offline, Local local)
        {
            this.core = core;
            this.offline = offline;
            this.local = local;
            // The context of the thread that makes this object; Post sends through it, and sends
            // on the caller's own thread when there is none.
            window = SynchronizationContext.Current;
            // The sweep removed a title: the page gets the new list unasked.
            offline.Changed += delegate { Post(List()); };
        }

        /// <summary>True for a message taken here.</summary>
        internal bool OnPage(string m)
        {
            if (m == null || !m.StartsWith("dl:")) return false;
            string[] parts = m.Split(':');
            int id = 0;
            // A save or remove whose id is not a number is not taken: "dl:save:abc" returns false
            // and is left to other handlers.
            if (parts.Length >= 3 && (parts[1] == "save" || parts[1] == "remove") && !int.TryParse(parts[2], out id)) return false;
            if (parts[1] == "save" && parts.Length >= 3)
            {
                int title;
                Dictionary<string, object> about = null;
                // "dl:save:12:show:7" gives about {show: 7}; any other kind or a non-numeric id
                // leaves about null, and only the file is saved.
                if (parts.Length >= 5 && (parts[3] == "movie" || parts[3] == "show") && int.TryParse(parts[4], out title))
                    about = new Dictionary<string, object> { { parts[3], title } };
                Save(id, about);
                return true;
            }
            if (parts[1] == "remove" && parts.Length >= 3)
            {
                Remove(id);
                return true;
            }
            if (parts[1] == "list") { Post(List()); return true; }
            if (parts[1] == "auto" && parts.Length >= 3)
            {
                offline.AutoDelete = parts[2];
                Post(List());
                return true;
            }
            return false;
        }

        private void Save(int id, Dictionary<string, object> about)
        {
            var s = new Saving();
            lock (saving)
            {
                // A second save of a title already saving is ignored.
                if (saving.ContainsKey(id)) return;
                // The entry stays until the save thread's finally removes it, so a later save of
                // the same id can start again.
                saving[id] = s;
            }
            s.Thread = new Thread(delegate()
            {
                string failed = null;
                try { failed = SaveNow(id, about, s); }
                catch (Exception e) { failed = e.Message; }
                finally { lock (saving) saving.Remove(id); }
                // A stopped save reports nothing; Remove posts the list instead.
                if (s.Stopped) return;
                var done = new Dictionary<string, object> { { "t", "dl" }, { "id", id }, { "state", failed == null ? "done" : "failed" } };
                if (failed != null) done["reason"] = failed;
                Post(json.Serialize(done));
            }) { IsBackground = true, Name = "welberen-dl-" + id };
            s.Thread.Start();
        }

        /// <summary>Null when saved, else why not. A partial film stays for the next try.</summary>
        private string SaveNow(int id, Dictionary<string, object> about, Saving s)
        {
            string dir = offline.DirOf(id), target = "/api/files/" + id + "/offline";
            Directory.CreateDirectory(dir);
            // The manifest of an earlier try serves when the server does not answer, so the film
            // can still say why it failed.
            byte[] manifest = local.Fetch(target);
            if (manifest != null) File.WriteAllBytes(Path.Combine(dir, "manifest.json"), manifest);
            var m = offline.ReadJson(Path.Combine(dir, "manifest.json"));
            object filename = null, url = null;
            if (m != null) { m.TryGetValue("filename", out filename); m.TryGetValue("url", out url); }
            if (!(filename is string) || !(url is string)) return "No offline copy of this title could be had from your Welberen server.";

            // Only the last part of the server's filename is used, so "a/b.mkv" is written as
            // "b.mkv" inside the title's folder.
            string film = Path.Combine(dir, Path.GetFileName((string)filename));
            // The bytes already on disk become the range start, so a broken save resumes instead
            // of starting over.
            long have = File.Exists(film) ? new FileInfo(film).Length : 0;
            HttpWebResponse res = Get((string)url, have);
            if (res == null) return "Your Welberen server did not answer.";
            long total;
            using (res)
            {
                int code = (int)res.StatusCode;
                // Past the end of the partial file: it is already whole.
                if (code == 416) total = have;
                else if (code == 206 || code == 200)
                {
                    // A 200 means the range was ignored and the whole film comes again: the count
                    // restarts and FileMode.Create empties the file.
                    if (code == 200) have = 0;
                    // A 206 after 1000 bytes with 500 to come gives a total of 1500; an unknown
                    // length gives -1.
                    total = res.ContentLength < 0 ? -1 : have + res.ContentLength;
                    using (var from = res.GetResponseStream())
                    using (var to = new FileStream(film, code == 206 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete))
                    {
                        var buf = new byte[65536];
                        var every = System.Diagnostics.Stopwatch.StartNew();
                        Progress(id, have, total);
                        int r;
                        try
                        {
                            // A read or write error ends the copy without failing here; when the
                            // length is known, the check after the copy turns the shortfall into
                            // the retry message.
                            while ((r = from.Read(buf, 0, buf.Length)) > 0)
                            {
                                if (s.Stopped) return "Stopped.";
                                to.Write(buf, 0, r);
                                have += r;
                                // Progress goes at most every half second, plus once before and
                                // once after the copy.
                                if (every.ElapsedMilliseconds >= 500) { Progress(id, have, total); every.Restart(); }
                            }
                        }
                        catch (IOException) { }
                        catch (WebException) { }
                    }
                    // With no length given, whatever arrived is taken as whole.
                    if (total < 0) total = have;
                    Progress(id, have, total);
                }
                else return code == 503 ? "Your Welberen server is away." : "Your Welberen server answered " + code + ".";
            }
            if (have < total) return "The film was cut short; the next try goes on from here.";

            var subtitles = m.ContainsKey("subtitles") ? m["subtitles"] as ArrayList : null;
            if (subtitles != null)
            {
                foreach (object o in subtitles)
                {
                    var t = o as Dictionary<string, object>;
                    object sid, surl;
                    // An entry without an id or a string url is skipped, but one that cannot be
                    // fetched fails the whole save, with the film kept.
                    if (t == null || !t.TryGetValue("id", out sid) || !t.TryGetValue("url", out surl) || sid == null || !(surl is string)) continue;
                    using (HttpWebResponse sub = Get((string)surl, 0))
                    {
                        if (sub == null || sub.StatusCode != HttpStatusCode.OK) return "A subtitle could not be saved.";
                        // The id is cut to a file name as well, so the subtitle lands in the
                        // title's folder.
                        using (var from = sub.GetResponseStream())
                        using (var to = File.Create(Path.Combine(dir, Path.GetFileName(sid.ToString()) + ".vtt")))
                            from.CopyTo(to);
                    }
                }
            }
            // Written last: the copy is finished.
            File.WriteAllText(Path.Combine(dir, ".done"), have.ToString());
            // The title's page and pictures are kept beside it, so they open with the machine away.
            if (about != null) local.Keep(id, about);
            return null;
        }

        /// <summary>
        /// Asks the window's own loopback server with its key, so the session, the route and
        /// the offline answers stay Local's. Null when it did not answer.
        /// </summary>
        private HttpWebResponse Get(string url, long from)
        {
            try
            {
                var r = (HttpWebRequest)WebRequest.Create(local.Origin + url);
                r.UserAgent = offline.Agent ?? Account.Agent;
                // A redirect comes back as the response itself and ends as "answered 3xx" rather
                // than being followed.
                r.AllowAutoRedirect = false;
                r.Timeout = 30000;
                r.ReadWriteTimeout = 60000;
                r.Headers["Cookie"] = Local.KeyCookie + "=" + local.Key;
                if (from > 0) r.AddRange(from);
                // HttpWebRequest throws on error statuses such as 416 and 503; the response inside
                // the exception is returned so the caller still sees the code.
                try { return (HttpWebResponse)r.GetResponse(); }
                catch (WebException e) { return e.Response as HttpWebResponse; }
            }
            catch (Exception) { return null; }
        }

        private void Progress(int id, long received, long total)
        {
            Post(json.Serialize(new Dictionary<string, object>
            {
                { "t", "dl" }, { "id", id }, { "state", "saving" }, { "received", received }, { "total", total }
            }));
        }

        private void Remove(int id)
        {
            Saving s;
            lock (saving) saving.TryGetValue(id, out s);
            // Stopped is volatile, so the save thread sees it at its next chunk without the lock.
            if (s != null) s.Stopped = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The save lets go of its files before the folder goes.
                if (s != null) s.Thread.Join(30000);
                try { if (Directory.Exists(offline.DirOf(id))) Directory.Delete(offline.DirOf(id), true); }
                catch (Exception e) { Local.Log("REMOVE " + id + " failed: " + e.Message); }
                offline.Forget(id);
                Post(List());
            });
        }

        private string List()
        {
            var items = new ArrayList();
            // Only folders named by a number count as titles.
            foreach (string dir in Directory.GetDirectories(offline.Root))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(dir), out id)) continue;
                var about = offline.ReadJson(Path.Combine(dir, "about.json")) ?? new Dictionary<string, object>();
                long bytes = 0, watchedAt, leavesAt;
                // A file that goes away mid-count leaves the size partial rather than dropping the
                // title.
                try { foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) bytes += new FileInfo(f).Length; }
                catch (Exception) { }
                offline.Watched(id, out watchedAt, out leavesAt);
                object title, poster, page;
                about.TryGetValue("title", out title);
                about.TryGetValue("poster", out poster);
                about.TryGetValue("page", out page);
                items.Add(new Dictionary<string, object>
                {
                    { "id", id }, { "title", title }, { "poster", poster }, { "page", page }, { "bytes", bytes },
                    { "done", offline.Has(id) }, { "watchedAt", watchedAt }, { "leavesAt", leavesAt }
                });
            }
            return json.Serialize(new Dictionary<string, object>
            {
                { "t", "dl-list" }, { "autoDelete", offline.AutoDelete }, { "items", items }
            });
        }

        /// <summary>Everything goes to the page on the window's thread.</summary>
        private void Post(string message)
        {
            // A failure to post, such as after the view is gone, is dropped.
            SendOrPostCallback send = delegate { try { core.PostWebMessageAsJson(message); } catch (Exception) { } };
            if (window != null) window.Post(send, null);
            else send(null);
        }
    }
}
