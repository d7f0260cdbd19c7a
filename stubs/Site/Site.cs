// Stand-in for the ElneTo site (https://app.elneto.example), which cannot be reached here.
// A small HTTP server on 127.0.0.1 that does the real work on the endpoints SiteApiClient calls:
// pairing codes, game sync, theme sync, a plain sign-in (any provider name it lists signs in at once
// as "<Provider> player"), one-time phone codes, and the news, patch and release files of a data folder.
// It is not the site: no accounts behind the providers, no rate limits, state in memory.
// Data files hold relative times, turned into real ones when served: items' "ageHours" -> "timestamp"
// (epoch ms), releases' "inDays" -> "isoDate"/"date"; an item without "url" links to this server's game page.
// Run: mono Site.exe <port> <dataFolder>     then point settings.json "siteUrl" at http://127.0.0.1:<port>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElneTo.Site
{
    public class Account
    {
        public string DisplayName;
        public List<Dictionary<string, object>> Games = new List<Dictionary<string, object>>();
        public long LastSync;
        public string Theme;
        public string Font;
        public long ThemeUpdatedAt;
    }

    public class Session
    {
        public string Confirm;
        public DateTime Created;
        public string Token;
        public string DisplayName;
    }

    public static class Program
    {
        private static readonly string[] Providers = { "steam", "discord", "google" };
        private static readonly TimeSpan SessionLife = TimeSpan.FromMinutes(10), QrLife = TimeSpan.FromMinutes(5);
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private static readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private static readonly Dictionary<string, KeyValuePair<string, DateTime>> _qrCodes =
            new Dictionary<string, KeyValuePair<string, DateTime>>();
        private static string _dataDir;

        public static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: mono Site.exe <port> <dataFolder>"); return 2; }
            int port = int.Parse(args[0]);
            _dataDir = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"ElneTo site stand-in on http://127.0.0.1:{port}/ serving {_dataDir}");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status;
            try { status = Route(ctx, req.Url.AbsolutePath, req.QueryString["action"] ?? ""); }
            catch (Exception ex) { status = Reply(ctx, 500, new { ok = false, error = "server_error", message = ex.Message }); }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.Url.PathAndQuery} -> {status}");
        }

        private static int Route(HttpListenerContext ctx, string path, string action)
        {
            var req = ctx.Request;
            bool post = req.HttpMethod == "POST";
            if (path == "/") return Page(ctx);
            if (path.StartsWith("/data/") && req.HttpMethod == "GET") return DataFile(ctx, path.Substring(6));
            if (path == "/api/track-game" && req.HttpMethod == "GET")
            {
                string key = KeyFor(req.QueryString["title"]);
                return Reply(ctx, 200, key != null ? Load(key + ".json", BaseUrl(ctx))
                                                   : new Dictionary<string, object> { ["items"] = new object[0] });
            }
            if (path == "/api/companion-sync")
            {
                if (action == "" && post) return Sync(ctx, ReadBody(req));
                if (action == "status" && req.HttpMethod == "GET") return Status(ctx);
                if (action == "theme" && post) return Theme(ctx, ReadBody(req));
            }
            if (path == "/api/auth")
            {
                if (action == "providers") return Reply(ctx, 200, new { ok = true, providers = Providers });
                if (action == "handshake_create" && post) return CreateSession(ctx);
                if (action == "login") return Login(ctx, req.QueryString["provider"], req.QueryString["session"]);
                if (action == "handshake_poll") return Poll(ctx, req.QueryString["session"] ?? "");
                if (action == "qr_code" && post) return QrCode(ctx);
                if (action == "sync_games" && post) return Sync(ctx, ReadBody(req));
            }
            return Text(ctx, 404, "text/plain", "Not found");
        }

        // ---------------- companion sync ----------------

        private static int Sync(HttpListenerContext ctx, Dictionary<string, object> body)
        {
            if (body == null) return Reply(ctx, 400, new { ok = false, error = "bad_request", message = "The body is not JSON." });
            lock (Gate)
            {
                Account a = Find(ctx, body);
                if (a == null) return Revoked(ctx);
                var games = new List<Dictionary<string, object>>();
                foreach (var g in (body.TryGetValue("games", out object list) ? list as object[] : null) ?? new object[0])
                {
                    if (!(g is Dictionary<string, object> d) || !(d.TryGetValue("title", out object title) && title is string)) continue;
                    var kept = new Dictionary<string, object>();
                    foreach (string f in new[] { "id", "title", "launcher", "appId", "launchUri", "lastPlayedMs" })
                        kept[f] = d.TryGetValue(f, out object v) ? v : null;
                    games.Add(kept);
                }
                a.Games = games;
                a.LastSync = NowMs();
                StoreTheme(a, body);
                return Reply(ctx, 200, new { ok = true, count = a.Games.Count, theme = a.Theme, font = a.Font,
                                             themeUpdatedAt = a.ThemeUpdatedAt });
            }
        }

        private static int Status(HttpListenerContext ctx)
        {
            lock (Gate)
            {
                Account a = Find(ctx, null);
                if (a == null) return Revoked(ctx);
                return Reply(ctx, 200, new { ok = true, count = a.Games.Count, lastSync = a.LastSync, theme = a.Theme,
                                             font = a.Font, themeUpdatedAt = a.ThemeUpdatedAt });
            }
        }

        private static int Theme(HttpListenerContext ctx, Dictionary<string, object> body)
        {
            if (body == null) return Reply(ctx, 400, new { ok = false, error = "bad_request", message = "The body is not JSON." });
            lock (Gate)
            {
                Account a = Find(ctx, body);
                if (a == null) return Revoked(ctx);
                StoreTheme(a, body);
                return Reply(ctx, 200, new { ok = true, theme = a.Theme, font = a.Font, themeUpdatedAt = a.ThemeUpdatedAt });
            }
        }

        /// <summary>The newer choice wins: a theme sent with a later time than the stored one replaces it.</summary>
        private static void StoreTheme(Account a, Dictionary<string, object> body)
        {
            string theme = Str(body, "colorTheme");
            long at = body.TryGetValue("themeUpdatedAt", out object t) && t != null
                ? Convert.ToInt64(t, CultureInfo.InvariantCulture) : 0;
            if (string.IsNullOrEmpty(theme) || at <= a.ThemeUpdatedAt) return;
            a.Theme = theme;
            a.Font = Str(body, "fontId") ?? a.Font;
            a.ThemeUpdatedAt = at;
        }

        private static string TokenOf(HttpListenerRequest req, Dictionary<string, object> body) =>
            req.Headers["X-Companion-Token"] ?? req.Headers["X-User-Token"] ?? (body != null ? Str(body, "token") : null);

        private static Account Find(HttpListenerContext ctx, Dictionary<string, object> body)
        {
            string token = TokenOf(ctx.Request, body);
            return token != null && _accounts.TryGetValue(token.Trim(), out Account a) ? a : null;
        }

        private static int Revoked(HttpListenerContext ctx) =>
            Reply(ctx, 401, new { ok = false, error = "token_revoked", message = "This site doesn't know that pairing code." });

        // ---------------- sign-in ----------------

        private static int CreateSession(HttpListenerContext ctx)
        {
            lock (Gate)
            {
                string id = Hex(20);
                var s = new Session { Confirm = RandomNumber(10000).ToString("D4"), Created = DateTime.UtcNow };
                _sessions[id] = s;
                return Reply(ctx, 200, new { ok = true, session = id, confirm = s.Confirm, providers = Providers });
            }
        }

        private static Session LiveSession(string id)
        {
            if (id == null || !_sessions.TryGetValue(id, out Session s)) return null;
            if (DateTime.UtcNow - s.Created < SessionLife) return s;
            _sessions.Remove(id);
            return null;
        }

        private static int Login(HttpListenerContext ctx, string provider, string sessionId)
        {
            if (Array.IndexOf(Providers, provider) < 0) return Html(ctx, 400, "Sign-in", "<p>Unknown sign-in provider.</p>");
            lock (Gate)
            {
                Session s = LiveSession(sessionId);
                if (s == null)
                    return Html(ctx, 404, "Sign-in", "<p>This sign-in link has expired. Start again from ElneTo Companion.</p>");
                if (s.Token == null)
                {
                    s.Token = "wn_usr_" + Hex(16);
                    s.DisplayName = char.ToUpperInvariant(provider[0]) + provider.Substring(1) + " player";
                    _accounts[s.Token] = new Account { DisplayName = s.DisplayName };
                }
                return Html(ctx, 200, "Signed in", $"<p>Signed in as <b>{Enc(s.DisplayName)}</b> with {Enc(provider)}.</p>" +
                    $"<p>Check code <b>{s.Confirm}</b>. ElneTo Companion picks up the sign-in by itself; you can close this tab.</p>");
            }
        }

        private static int Poll(HttpListenerContext ctx, string sessionId)
        {
            lock (Gate)
            {
                Session s = LiveSession(sessionId);
                if (s == null) return Reply(ctx, 404, new { ok = false, error = "unknown_session" });
                if (s.Token == null) return Reply(ctx, 200, new { ok = true, status = "pending" });
                _sessions.Remove(sessionId);   // the token is handed out once
                return Reply(ctx, 200, new { ok = true, status = "completed", token = s.Token, displayName = s.DisplayName });
            }
        }

        private static int QrCode(HttpListenerContext ctx)
        {
            lock (Gate)
            {
                string token = ctx.Request.Headers["X-User-Token"];
                if (token == null || !_accounts.ContainsKey(token)) return Revoked(ctx);
                string code = Hex(32);
                _qrCodes[code] = new KeyValuePair<string, DateTime>(token, DateTime.UtcNow);
                return Reply(ctx, 200, new { ok = true, code });
            }
        }

        // ---------------- pages ----------------

        private static int Page(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string pair = q["pair"], authCode = q["auth_code"], game = q["game"];
            lock (Gate)
            {
                if (pair == "companion")
                {
                    string code = "wn_comp_" + Hex(12);
                    _accounts[code] = new Account();
                    return Html(ctx, 200, "Pair ElneTo Companion", $"<p>Your pairing code:</p><p><code>{code}</code></p>" +
                        "<p>Paste it into ElneTo Companion (Settings, Pair). It sends your installed games here.</p>");
                }
                if (pair != null)
                {
                    if (!_accounts.TryGetValue(pair, out Account a))
                        return Html(ctx, 404, "Pairing", "<p>This site doesn't know that pairing code.</p>");
                    return Html(ctx, 200, "Your library", GameList(a));
                }
                if (authCode != null)
                {
                    if (!_qrCodes.TryGetValue(authCode, out var hit) || DateTime.UtcNow - hit.Value > QrLife
                        || !_accounts.ContainsKey(hit.Key))
                        return Html(ctx, 404, "Phone sign-in", "<p>This code has expired. Make a new one in ElneTo Companion.</p>");
                    _qrCodes.Remove(authCode);
                    Account a = _accounts[hit.Key];
                    return Html(ctx, 200, "Phone sign-in",
                                $"<p>Signed in as <b>{Enc(a.DisplayName)}</b> on this device.</p>" + GameList(a));
                }
            }
            if (game != null) return GamePage(ctx, game, q["filter"] == "patches");
            return Html(ctx, 200, "ElneTo site stand-in", "<p><a href=\"/?pair=companion\">Pair ElneTo Companion</a></p>");
        }

        private static string GameList(Account a)
        {
            var html = new StringBuilder($"<p>{a.Games.Count} game(s) synced");
            if (a.LastSync > 0) html.Append(" at " + Epoch(a.LastSync).ToLocalTime().ToString("g"));
            html.Append(".</p><ul>");
            foreach (var g in a.Games)
            {
                html.Append($"<li>{Enc(Str(g, "title"))} ({Enc(Str(g, "launcher"))})");
                if (g["lastPlayedMs"] != null) html.Append(", last played " + Epoch(Convert.ToInt64(g["lastPlayedMs"])).ToString("u"));
                html.Append("</li>");
            }
            return html + "</ul>";
        }

        private static int GamePage(HttpListenerContext ctx, string title, bool patchesOnly)
        {
            string key = KeyFor(title);
            if (key == null) return Html(ctx, 404, title, "<p>This site keeps no news for that game yet.</p>");
            var items = new List<Dictionary<string, object>>();
            foreach (string file in patchesOnly ? new[] { key + "-patches.json" } : new[] { key + "-patches.json", key + ".json" })
            {
                if (!File.Exists(Path.Combine(_dataDir, file))) continue;
                foreach (object item in (object[])Load(file, BaseUrl(ctx))["items"]) items.Add((Dictionary<string, object>)item);
            }
            items.Sort((x, y) => Convert.ToInt64(y["timestamp"]).CompareTo(Convert.ToInt64(x["timestamp"])));
            var html = new StringBuilder();
            foreach (var i in items)
            {
                html.Append($"<h3 id=\"{Enc(Str(i, "id"))}\">{Enc(Str(i, "title"))}</h3><p>{Enc(Str(i, "summary"))}</p>");
                html.Append($"<p><small>{Enc(Str(i, "source"))}, {Epoch(Convert.ToInt64(i["timestamp"])).ToLocalTime():g}</small></p>");
            }
            return Html(ctx, 200, title + (patchesOnly ? " patch notes" : " news"), html.ToString());
        }

        // ---------------- data files ----------------

        private static int DataFile(HttpListenerContext ctx, string name)
        {
            if (!Regex.IsMatch(name, @"^[A-Za-z0-9._-]+\.json$") || !File.Exists(Path.Combine(_dataDir, name)))
                return Text(ctx, 404, "text/plain", "Not found");
            return Reply(ctx, 200, Load(name, BaseUrl(ctx)));
        }

        /// <summary>A data file with its relative times made real and its missing links pointed at the game page.</summary>
        private static Dictionary<string, object> Load(string file, string baseUrl)
        {
            var d = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(_dataDir, file)));
            string game = Str(d, "title");
            long now = NowMs();
            foreach (object o in (d.TryGetValue("items", out object items) ? items as object[] : null) ?? new object[0])
            {
                if (!(o is Dictionary<string, object> item)) continue;
                if (item.TryGetValue("ageHours", out object age))
                {
                    item["timestamp"] = now - (long)(Convert.ToDouble(age, CultureInfo.InvariantCulture) * 3600000);
                    item.Remove("ageHours");
                }
                if (!item.ContainsKey("url") && game != null)
                    item["url"] = $"{baseUrl}/?game={Uri.EscapeDataString(game)}#{Str(item, "id")}";
            }
            foreach (object o in (d.TryGetValue("games", out object games) ? games as object[] : null) ?? new object[0])
            {
                if (!(o is Dictionary<string, object> rel) || !rel.TryGetValue("inDays", out object inDays)) continue;
                DateTime when = DateTime.Today.AddDays(Convert.ToInt32(inDays, CultureInfo.InvariantCulture));
                rel["isoDate"] = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                rel["date"] = when.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
                rel.Remove("inDays");
            }
            return d;
        }

        /// <summary>The key of the news file kept for a title: the file whose "title" matches, else the title's slug.</summary>
        private static string KeyFor(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return null;
            foreach (string path in Directory.GetFiles(_dataDir, "*.json"))
            {
                string key = Path.GetFileNameWithoutExtension(path);
                if (key.EndsWith("-patches") || key == "releases") continue;
                var d = Json.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
                if (d != null && string.Equals(Str(d, "title"), title.Trim(), StringComparison.OrdinalIgnoreCase)) return key;
            }
            string slug = Regex.Replace(Regex.Replace(title.ToLowerInvariant(), @"[^a-z0-9\s-]", "").Trim(), @"\s+", "-");
            return slug.Length > 0 && File.Exists(Path.Combine(_dataDir, slug + ".json")) ? slug : null;
        }

        // ---------------- plumbing ----------------

        private static Dictionary<string, object> ReadBody(HttpListenerRequest req)
        {
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                try { return Json.DeserializeObject(r.ReadToEnd()) as Dictionary<string, object>; }
                catch (ArgumentException) { return null; }
            }
        }

        private static int Reply(HttpListenerContext ctx, int status, object body) =>
            Text(ctx, status, "application/json; charset=utf-8", Json.Serialize(body));

        private static int Html(HttpListenerContext ctx, int status, string title, string body) =>
            Text(ctx, status, "text/html; charset=utf-8",
                 $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{Enc(title)}</title></head>" +
                $"<body style=\"font-family:sans-serif;max-width:40em;margin:2em auto\"><h1>{Enc(title)}</h1>{body}</body></html>");

        private static int Text(HttpListenerContext ctx, int status, string type, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
            return status;
        }

        private static string BaseUrl(HttpListenerContext ctx) => ctx.Request.Url.GetLeftPart(UriPartial.Authority);
        private static string Str(Dictionary<string, object> d, string key) =>
            d.TryGetValue(key, out object v) && v != null ? v.ToString() : null;
        private static string Enc(string s) => WebUtility.HtmlEncode(s ?? "");
        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        private static DateTime Epoch(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;

        private static byte[] RandomBytes(int count)
        {
            byte[] b = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        private static string Hex(int bytes) => BitConverter.ToString(RandomBytes(bytes)).Replace("-", "").ToLowerInvariant();
        private static int RandomNumber(int below) => (int)(BitConverter.ToUInt32(RandomBytes(4), 0) % (uint)below);
    }
}
