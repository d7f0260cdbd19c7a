/*
 * Talks to the site over HTTPS: it pairs and signs in with tokens, syncs the detected game list
 * and theme, and downloads data files that it turns into news digests and release reminders. Every
 * network call goes through Send. Send follows redirects itself and reports status, body and error
 * text instead of throwing, and callers read those results with regexes or JsonHelper. Two token
 * shapes decide the route: wn_comp_ plus 24 lowercase hex and wn_usr_ plus 32 lowercase hex, and
 * each gets its own endpoint and header. A site sign-in uses CreateHandshakeSession for a session
 * code, GetOAuthLoginUrl to build the login address with it, and PollHandshake to ask whether it
 * finished. ParseStories, BuildDigest and ParseReleaseReminders do no network work and only
 * reshape parsed data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ElneTo.Common;

namespace ElneTo.Network
{
    /// <summary>
    /// Has no fields, so the instance methods keep no state between calls and every result depends
    /// only on the arguments and the site's reply.
    /// </summary>
    public class SiteApiClient
    {
        /// <summary>
        /// Used whenever a caller passes a null or empty site address, and as the fallback in
        /// FetchDataFile.
        /// </summary>
        public const string DefaultSiteUrl = "https://app.elneto.example";
        public const string DownloadUrl = "https://downloads.elneto.example/MelleVexSetup.exe";
        /// <summary>
        /// Sent as the User-Agent header on every request Send makes.
        /// </summary>
        public const string UserAgent = "MelleVex/1.0";

        static SiteApiClient()
        {
            // The |= adds TLS 1.2 to the enabled protocols and keeps whatever was already set. Any
            // exception is swallowed so that loading the type cannot fail here.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        public static string NormalizeSiteUrl(string url)
        {
            // A null, empty or whitespace-only address becomes the default site.
            if (string.IsNullOrWhiteSpace(url)) return DefaultSiteUrl;
            url = url.Trim().TrimEnd('/');
            Uri u;
            if (Uri.TryCreate(url, UriKind.Absolute, out u))
            {
                string h = u.Host.ToLowerInvariant();
                if (h == "elneto.example" || h == "www.elneto.example") return SiteApiClient.DefaultSiteUrl;
            }
            // Any other text comes back trimmed, even when it is not a valid absolute address.
            return url;
        }

        /// <summary>
        /// Trims before matching and anchors both ends, so only an exact companion or user token
        /// passes. Uppercase hex fails, and so does any extra text.
        /// </summary>
        public static bool IsValidToken(string token) =>
            !string.IsNullOrWhiteSpace(token) &&
            Regex.IsMatch(token.Trim(), @"^(wn_comp_[0-9a-f]{24}|wn_usr_[0-9a-f]{32})$");

        /// <summary>
        /// True only for the 32-hex user form. Callers use this to choose the auth endpoints and
        /// the X-User-Token header.
        /// </summary>
        public static bool IsUserToken(string token) =>
            !string.IsNullOrWhiteSpace(token) &&
            Regex.IsMatch(token.Trim(), @"^wn_usr_[0-9a-f]{32}$");

        /// <summary>
        /// Pull a recognised ElneTo token out of any pasted text: a full site address with
        /// ?pair= in it, a fragment/path, or the bare code. This is why users never see a token
        /// format — they paste the address the website provided, we extract the long token.
        /// </summary>
        public static string ExtractToken(string text)
        {
            // Returns null for null or empty text, and also when no token appears anywhere in it.
            if (string.IsNullOrEmpty(text)) return null;
            // User tokens are searched first, so text holding both kinds yields the user token.
            // With no anchors, wn_usr_ followed by 40 hex gives only the first 32.
            Match m = Regex.Match(text, @"wn_usr_[0-9a-f]{32}");
            if (m.Success) return m.Value;
            // Matching is case-sensitive and the text is not trimmed or decoded, so an uppercase
            // or percent-encoded token is not found.
            m = Regex.Match(text, @"wn_comp_[0-9a-f]{24}");
            return m.Success ? m.Value : null;
        }

        /// <summary>The address a phone opens to confirm a QR sign-in: the site pairing URL with the token and code.</summary>
        public static string QrPairUrl(string siteUrl, string token, string qrCode = null)
        {
            // A null or empty site address falls back to the default, and trailing slashes are
            // removed before the path is appended.
            string baseUrl = (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/');
            // With a user token, the address carries the QR code and not the token. Without a code
            // the result is an empty string, not null.
            if (IsUserToken(token))
            {
                if (!string.IsNullOrEmpty(qrCode))
                    return $"{baseUrl}/?auth_code={qrCode}";
                return "";
            }
            // Any token that is not a user token, including null (sent as an empty value), takes
            // this path. The token is escaped into the query.
            return $"{baseUrl}/?pair={Uri.EscapeDataString(token ?? "")}&auto_import=1";
        }

        /// <summary>Create a new 64-char QR login code for the desktop app.</summary>
        public static string CreateQrCode(string siteUrl, string token)
        {
            // Companion tokens and malformed input return null without any request being made.
            if (!IsUserToken(token)) return null;
            string ep = (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/') + "/api/auth?action=qr_code";
            // Send puts the user token in the X-User-Token header, and the body is an empty JSON
            // object.
            Send("POST", ep, token, "{}", 10000, out int status, out string body, out _);
            if (status != 200 || string.IsNullOrEmpty(body)) return null;
            // Only a "code" field holding exactly 64 lowercase hex characters is accepted. Any
            // other status or reply shape gives null.
            var m = Regex.Match(body, @"""code""\s*:\s*""([0-9a-f]{64})""");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>The website's pairing page (a phone or another computer can open it).</summary>
        public static string PairPageUrl(string siteUrl) =>
            (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/') + "/?pair=companion";

        /// <summary>
        /// The companion sync endpoint used by SyncGames for companion tokens and by CheckPairing
        /// for both token kinds.
        /// </summary>
        private static string Endpoint(string siteUrl) =>
            (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/') + "/api/companion-sync";

        /// <summary>Build the anonymous list of { title, launcher, id } for the site to match against its own public data.</summary>
        public static List<SyncedGameItem> BuildSyncList(List<DetectedGame> games)
        {
            var list = new List<SyncedGameItem>();
            // A null list gives an empty list, not null.
            if (games == null) return list;
            // Ids are compared case-insensitively, so "steam-x" and "Steam-X" count as the same
            // game and only the first one is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in games)
            {
                // Null entries and blank titles are skipped.
                if (g == null || string.IsNullOrWhiteSpace(g.Title)) continue;
                string title = g.Title.Trim();
                // Titles shorter than two characters after trimming are dropped, and longer ones
                // are cut to 80 characters.
                if (title.Length < 2) continue;
                if (title.Length > 80) title = title.Substring(0, 80);
                // A missing launcher becomes "custom". Any other launcher is lowercased.
                string launcher = !string.IsNullOrEmpty(g.Launcher) ? g.Launcher.ToLowerInvariant() : "custom";
                // With no Id, one is built from the launcher and the title. For example, "steam"
                // and "Half-Life 2: Episode One" give "steam-half-life-2-episode-one".
                string id = string.IsNullOrEmpty(g.Id) ? launcher + "-" + Slugify(title) : g.Id;
                // Each run of characters outside letters, digits and . _ : - collapses to a single
                // hyphen.
                id = Regex.Replace(id, @"[^A-Za-z0-9._:\-]+", "-");
                if (id.Length > 80) id = id.Substring(0, 80);
                // The duplicate check runs after the id is cut to 80 characters, so two ids that
                // differ only beyond that length collide, and the later one is dropped.
                if (!seen.Add(id)) continue;
                string appId = g.AppId;
                if (!string.IsNullOrEmpty(appId))
                {
                    // Unlike the id, disallowed characters in the app id are removed rather than
                    // replaced.
                    appId = Regex.Replace(appId, @"[^A-Za-z0-9._:\-]+", "");
                    if (appId.Length > 60) appId = appId.Substring(0, 60);
                    // An app id that is emptied by cleaning, or is the literal "unknown", is not
                    // sent.
                    if (appId.Length == 0 || appId == "unknown") appId = null;
                }
                // The sync list wants Unix-epoch milliseconds.
                long? lastPlayedMs = g.LastPlayed.HasValue
                    ? (long?)(g.LastPlayed.Value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds
                    : null;
                // LaunchUri is kept only when ProtocolManager.IsValidLauncherUri accepts it, and
                // is null otherwise.
                list.Add(new SyncedGameItem
                {
                    Id = id,
                    Title = title,
                    Launcher = launcher,
                    AppId = appId,
                    LaunchUri = ElneTo.Protocol.ProtocolManager.IsValidLauncherUri(g.LaunchUri) ? g.LaunchUri : null,
                    LastPlayedMs = lastPlayedMs,
                });
                // Stops after the 600th kept item, so the site never receives more than 600 games.
                if (list.Count >= 600) break;
            }
            return list;
        }

        public SyncResponse SyncGames(string siteUrl, string token, List<DetectedGame> games,
                                      string colorTheme = null, string fontId = null, long themeUpdatedAt = 0)
        {
            var resp = new SyncResponse();
            // A null or empty token returns missing_token without any request being sent.
            if (string.IsNullOrEmpty(token)) { resp.Error = "missing_token"; resp.Message = "Not paired yet. Pair with the site to send your games."; return resp; }
            // A whitespace-only token passes the check above, trims to empty, and then fails as
            // invalid_token_format.
            string tok = token.Trim();
            if (!IsValidToken(tok)) { resp.Error = "invalid_token_format"; resp.Message = "That pairing code doesn't look right. It starts with wn_comp_ followed by 24 letters and numbers."; return resp; }

            // The list is built before the request so that its Count can stand in for the total
            // when the reply carries no count.
            var syncedGames = BuildSyncList(games);
            // The hosted /api/* routes read the token from the X-Companion-Token / X-User-Token header.
            string url, body;
            // User tokens post to the auth endpoint with a bare dictionary body. Companion tokens
            // post a SyncPayload that also repeats the token inside the body.
            if (IsUserToken(tok))
            {
                url = (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/') + "/api/auth?action=sync_games";
                var d = new Dictionary<string, object> { ["games"] = syncedGames };
                // Theme fields are added only when they are set, so an empty colour, an empty font
                // or a zero timestamp is left out rather than sent blank.
                if (!string.IsNullOrEmpty(colorTheme)) d["colorTheme"] = colorTheme;
                if (!string.IsNullOrEmpty(fontId)) d["fontId"] = fontId;
                if (themeUpdatedAt > 0) d["themeUpdatedAt"] = themeUpdatedAt;
                body = JsonHelper.Serialize(d);
            }
            else
            {
                url = Endpoint(siteUrl);
                body = JsonHelper.Serialize(new SyncPayload { Token = tok, Games = syncedGames, ColorTheme = colorTheme, FontId = fontId, ThemeUpdatedAt = themeUpdatedAt });
            }
            // Send also puts the trimmed token in the matching header. The 15-second limit covers
            // the connection and each read or write.
            Send("POST", url, tok, body, 15000, out int status, out string json, out string netError);
            // Every outcome, including a network failure, becomes a SyncResponse here. This method
            // does not throw for a failed request.
            return InterpretSyncReply(status, json, netError, syncedGames.Count);
        }

        // ----------------- Website login (OAuth-like device code) -----------------

        /// <summary>Asks the site for a fresh sign-in code. The Error field is set if we couldn't start it.</summary>
        public static HandshakeStart CreateHandshakeSession(string siteUrl)
        {
            // Providers starts as an empty list, so callers can read it even when Error is set.
            var res = new HandshakeStart { Providers = new List<string>() };
            try
            {
                string url = (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/') + "/api/auth?action=handshake_create";
                // Sent with no token, because the sign-in has no identity yet.
                Send("POST", url, null, "{}", 8000, out int status, out string body, out _);
                if (status == 200 && !string.IsNullOrEmpty(body))
                {
                    // The session code must be exactly 40 lowercase hex characters, and the
                    // confirmation code exactly four digits.
                    var mS = Regex.Match(body, @"""session""\s*:\s*""([0-9a-f]{40})""");
                    if (mS.Success) res.Session = mS.Groups[1].Value;
                    var mC = Regex.Match(body, @"""confirm""\s*:\s*""(\d{4})""");
                    if (mC.Success) res.Confirm = mC.Groups[1].Value;
                    // Takes the text up to the first ] and then each quoted run of lowercase
                    // letters. For example, ["google","discord"] gives google and discord, while
                    // names with digits or capitals are skipped.
                    var mP = Regex.Match(body, @"""providers""\s*:\s*\[([^\]]*)\]");
                    if (mP.Success) foreach (Match m in Regex.Matches(mP.Groups[1].Value, @"""([a-z]+)"""))
                            res.Providers.Add(m.Groups[1].Value);
                    // Success needs only a session. The confirmation code and providers may still
                    // be missing.
                    if (res.Session != null) return res;
                }
                // A 200 reply without a session falls through to the last branch and reads "error
                // 200". A status of 0 means Send got no HTTP response at all.
                if (status == 429) res.Error = "Too many sign-in attempts from this address. Try again in an hour.";
                else if (status == 503) res.Error = "Accounts aren't available on the site right now. You can still pair with a code.";
                else if (status == 0) res.Error = "Couldn't reach ElneTo. Check your internet connection.";
                else res.Error = "The site couldn't start the sign-in (error " + status + ").";
            }
            catch (Exception ex) { res.Error = "Couldn't start the sign-in: " + ex.Message; }
            // On failure the result can still hold any providers that were parsed before Error was
            // set.
            return res;
        }

        /// <summary>Providers the site has wired up. Null if unreachable.</summary>
        public static List<string> FetchProviders(string siteUrl)
        {
            // Sent without a token.
            Send("GET", (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/') + "/api/auth?action=providers", null, null, 8000, out int status, out string body, out _);
            // Returns null for a network failure, a non-200 status, an empty body or a reply
            // without a providers array. An empty array gives an empty list.
            if (status != 200 || string.IsNullOrEmpty(body)) return null;
            var m = Regex.Match(body, @"""providers""\s*:\s*\[([^\]]*)\]");
            if (!m.Success) return null;
            var list = new List<string>();
            foreach (Match p in Regex.Matches(m.Groups[1].Value, @"""([a-z]+)"""))
                list.Add(p.Groups[1].Value);
            return list;
        }

        /// <summary>The site login address for a provider, tied to our sign-in session.</summary>
        public static string GetOAuthLoginUrl(string siteUrl, string provider, string sessionCode)
        {
            string s = (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/');
            // The provider is escaped into the query and must not be null, because
            // Uri.EscapeDataString throws on null.
            string u = $"{s}/api/auth?action=login&provider={Uri.EscapeDataString(provider)}";
            // The session parameter is added only when a code is given.
            if (!string.IsNullOrEmpty(sessionCode)) u += "&session=" + Uri.EscapeDataString(sessionCode);
            return u;
        }

        /// <summary>Ask the site once whether this sign-in session has completed.</summary>
        public static AuthHandshakeResult PollHandshake(string siteUrl, string sessionCode)
        {
            // All flags stay false on a network failure, an unexpected status, a 200 whose status
            // is neither completed nor pending, or any exception. A null session code makes
            // EscapeDataString throw, and the catch below absorbs it.
            var r = new AuthHandshakeResult();
            try
            {
                string url = $"{(string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/')}/api/auth?action=handshake_poll&session={Uri.EscapeDataString(sessionCode)}";
                Send("GET", url, null, null, 5000, out int status, out string body, out _);
                if (status == 200 && !string.IsNullOrEmpty(body))
                {
                    // The status test is a plain substring match, so it only matches when there is
                    // no whitespace around the colon.
                    if (body.Contains("\"status\":\"completed\""))
                    {
                        // A completed reply without a well-formed user token still sets Ok, but
                        // Token is null.
                        var mToken = Regex.Match(body, @"""token""\s*:\s*""(wn_usr_[0-9a-f]{32})""");
                        var mName = Regex.Match(body, @"""displayName""\s*:\s*""([^""]+)""");
                        r.Ok = true; r.Token = mToken.Success ? mToken.Groups[1].Value : null;
                        // Falls back to "Gamer" when the reply has no displayName.
                        r.DisplayName = mName.Success ? mName.Groups[1].Value : "Gamer";
                    }
                    else if (body.Contains("\"status\":\"pending\"")) r.Pending = true;
                }
                else if (status == 404 || status == 400) r.Expired = true;
            }
            catch { }
            return r;
        }

        public static SyncResponse InterpretSyncReply(int status, string body, string netError, int sentCount)
        {
            var res = new SyncResponse { HttpStatus = status };
            Dictionary<string, object> d = null;
            // A site-level 404/HTML page isn't our JSON sync service; don't try to reason about it.
            bool looksHtml = body != null && body.TrimStart().StartsWith("<");
            if (!string.IsNullOrEmpty(body) && !looksHtml)
            {
                // A body that cannot be parsed leaves d null. The branches below then treat it the
                // same as a missing body.
                try { d = JsonHelper.DeserializeObject(body); } catch { d = null; }
            }
            // The site's own error code is used when the reply is JSON, even when the status is
            // not 200.
            string err = d != null ? Get(d, "error") : null;

            // Success needs all three: status 200, a JSON object, and an ok field that is a real
            // boolean true. A string "true" does not count.
            if (status == 200 && d != null && GetBool(d, "ok"))
            {
                object cObj;
                // The count is used only when it parses as an int. Any other type falls back to
                // the number of games sent.
                int count = (d.TryGetValue("count", out cObj) && cObj is int) ? (int)cObj : sentCount;
                res.Ok = true;
                res.Count = count;
                // The short keys win over the long ones when both are present.
                res.ColorTheme = Get(d, "theme") ?? Get(d, "colorTheme");
                res.FontId = Get(d, "font") ?? Get(d, "fontId");
                object tuObj;
                // themeUpdatedAt is read through ToString, so numbers and numeric strings are both
                // accepted. Unparseable values leave the field unset.
                if (d.TryGetValue("themeUpdatedAt", out tuObj) && tuObj != null && long.TryParse(tuObj.ToString(), out long tu))
                    res.ThemeUpdatedAt = tu;

                // A count of 1 gives "Sent 1 game to ElneTo", and 3 gives "Sent 3 games to
                // ElneTo".
                res.Message = $"Sent {count} game{(count == 1 ? "" : "s")} to ElneTo";
                return res;
            }

            res.Ok = false;
            // Branches are checked in order. An error of token_revoked overrides a 400 or any
            // other status not caught earlier.
            if (status == 0)
            { res.Error = "network_error"; res.Message = "Couldn't reach ElneTo. Check your internet connection; the app will try again later."; if (!string.IsNullOrEmpty(netError)) Logger.Warn("Sync network error: " + netError); }
            else if (status == 401 || status == 403 || err == "token_revoked")
            { res.Error = "token_revoked"; res.Message = "Your pairing was removed on the site, so nothing was sent. Pair again to keep syncing."; }
            else if (status == 404)
            { res.Error = "not_found"; res.Message = "The site's sync address wasn't found (error 404). Nothing was sent. Check the site address in Settings."; }
            else if (status == 429)
            { res.Error = "too_many"; res.Message = "The site is limiting syncs right now (too many this hour). Nothing was sent; try again later."; }
            else if (status == 200 && d == null)
            { res.Error = "not_sync_service"; res.Message = "The site answered with a web page instead of the sync service. Nothing was sent. Check the site address in Settings."; }
            else if (status >= 500)
            { res.Error = "server_error"; res.Message = $"The site had a problem (error {status}). Nothing was sent; try again later."; }
            else
            {
                // The remaining cases include a 200 JSON reply without ok true. For example,
                // {"ok":false} with no error becomes http_200, and the site's message is used when
                // it sends one.
                res.Error = err ?? ("http_" + status);
                string m = d != null ? Get(d, "message") : null;
                res.Message = !string.IsNullOrEmpty(m) ? ("The site refused the sync: " + m) : $"The site refused the sync (error {status}). Nothing was sent.";
            }
            // Every failure branch logs a warning, including calls made from CheckPairing.
            Logger.Warn($"Sync failed: HTTP {status}, {res.Error}");
            return res;
        }

        public PairStatus CheckPairing(string siteUrl, string token)
        {
            var st = new PairStatus();
            // IsValidToken trims first, so a token with surrounding spaces passes and is trimmed
            // before sending. A null token is rejected here without a request.
            if (!IsValidToken(token)) { st.Error = "invalid_token_format"; st.Message = "That pairing code doesn't look right. It starts with wn_comp_ followed by 24 letters and numbers."; return st; }
            // User tokens also use the companion status endpoint, and Send picks the header from
            // the token's shape.
            Send("GET", Endpoint(siteUrl) + "?action=status", token.Trim(), null, 10000, out int status, out string json, out string netError);
            Dictionary<string, object> d = null;
            // Uses the same HTML and parse guards as InterpretSyncReply, so d is null for a web
            // page or bad JSON.
            if (!string.IsNullOrEmpty(json) && !json.TrimStart().StartsWith("<"))
            {
                try { d = JsonHelper.DeserializeObject(json); } catch { }
            }
            if (status == 200 && d != null && GetBool(d, "ok"))
            {
                st.Ok = true;
                object cObj;
                if (d.TryGetValue("count", out cObj) && cObj is int) st.Count = (int)cObj;
                // A lastSync value that cannot be parsed is stored as 0.
                if (d.TryGetValue("lastSync", out cObj) && cObj != null) { long ls; long.TryParse(cObj.ToString(), out ls); st.LastSync = ls; }
                st.ColorTheme = Get(d, "theme") ?? Get(d, "colorTheme");
                st.FontId     = Get(d, "font")  ?? Get(d, "fontId");
                if (d.TryGetValue("themeUpdatedAt", out cObj) && cObj != null) { long tu; long.TryParse(cObj.ToString(), out tu); st.ThemeUpdatedAt = tu; }
                st.Message = "Paired with ElneTo";
                return st;
            }
            // Failures reuse the sync error mapping with a count of 0.
            var interpreted = InterpretSyncReply(status, json, netError, 0);
            st.Error = interpreted.Error;
            // Phrases about nothing being sent are removed because a status check sends nothing.
            // For example, the 404 message becomes "The site's sync address wasn't found (error
            // 404). Check the site address in Settings."
            st.Message = interpreted.Error == "token_revoked"
                ? "The site doesn't know this pairing code (it was removed or mistyped). Make a new one with Pair this browser."
                : interpreted.Message.Replace("Nothing was sent. ", "").Replace("Nothing was sent; ", "").Replace(", so nothing was sent", "");
            return st;
        }

        /// <summary>
        /// Push the desktop app's chosen colour theme and font to the account.
        /// Returns true when the site accepted it.
        /// </summary>
        public bool PushTheme(string siteUrl, string token, string colorTheme, string fontId, long themeUpdatedAt)
        {
            // IsValidToken already rejects null and empty tokens. No request is made for a
            // malformed one.
            if (string.IsNullOrEmpty(token) || !IsValidToken(token)) return false;
            try
            {
                string url = (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/')
                           + "/api/companion-sync?action=theme";
                // The token travels in the body as well as in the header Send adds.
                string body = JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "token", token.Trim() }, { "colorTheme", colorTheme },
                    { "fontId", fontId }, { "themeUpdatedAt", themeUpdatedAt },
                });
                Send("POST", url, token.Trim(), body, 8000, out int status, out _, out _);
                // Only a 200 counts as accepted. The reply body is ignored.
                return status == 200;
            }
            catch (Exception ex) { Logger.Warn("PushTheme error: " + ex.Message); return false; }
        }

        // ----------------- public news / patch feed -----------------

        /// <summary>
        /// HTTP request with redirects followed manually, so we can refuse any other site and the body
        /// is read as UTF-8 explicitly (for a hosted page GetResponseStream would guess the wrong
        /// codec and titles would come out mojibaked).
        /// </summary>
        private static void Send(string method, string url, string token, string jsonBody, int timeoutMs,
                                 out int status, out string body, out string netError)
        {
            // Reset first, so a status of 0 always means no HTTP response was received, and
            // netError carries the reason when one is known.
            status = 0; body = null; netError = null;
            try
            {
                string cur = url;
                // Hops 0 to 3 allow at most three redirects, so at most four requests are made.
                for (int hop = 0; hop <= 3; hop++)
                {
                    var req = (HttpWebRequest)WebRequest.Create(cur);
                    req.Method = method;
                    req.Timeout = timeoutMs;
                    req.ReadWriteTimeout = timeoutMs;
                    req.UserAgent = SiteApiClient.UserAgent;
                    req.Accept = "application/json";
                    req.AllowAutoRedirect = false;
                    req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    // A token that starts with "dpapi:", in any letter case, is never sent. The
                    // request goes out without a token header.
                    if (!string.IsNullOrEmpty(token) && !token.StartsWith("dpapi:", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsUserToken(token))
                            req.Headers.Add("X-User-Token", token);
                        else
                            req.Headers.Add("X-Companion-Token", token);
                    }

                    // The body is sent again with the same method on every hop, because each hop
                    // builds a new request.
                    if (jsonBody != null)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
                        req.ContentType = "application/json; charset=utf-8";
                        req.ContentLength = bytes.Length;
                        using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                    }

                    HttpWebResponse resp;
                    // Error statuses arrive as a WebException that carries the response. Failures
                    // with no response, such as a timeout or a failed lookup, end with status 0
                    // and the exception message.
                    try { resp = (HttpWebResponse)req.GetResponse(); }
                    catch (WebException wex)
                    {
                        // 4xx/5xx surface here.
                        resp = wex.Response as HttpWebResponse;
                        if (resp == null) { netError = wex.Message; return; }
                    }

                    using (resp)
                    {
                        int code = (int)resp.StatusCode;
                        string loc = (code >= 300 && code < 400) ? resp.Headers["Location"] : null;
                        Uri target;
                        // A 3xx redirect is followed only when it has a Location header, is not on
                        // the last hop, and points to an HTTPS site host. A relative Location is
                        // resolved against the current address.
                        if (loc != null && hop < 3 && Uri.TryCreate(new Uri(cur), loc, out target) && IsOwnHost(target))
                        { cur = target.AbsoluteUri; continue; }   // keep the method when redirecting

                        // A redirect that is not followed is returned as its own 3xx status
                        // together with its body.
                        status = code;
                        // If reading the body fails, the status is kept and the body stays null.
                        try { body = ReadBody(resp); } catch { }
                        return;
                    }
                }
            }
            catch (Exception ex) { netError = ex.Message; }
        }

        private static string ReadBody(HttpWebResponse resp)
        {
            // The body is always decoded as UTF-8, whatever charset the response declares.
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        private static bool IsOwnHost(Uri u)
        {
            // Plain http is refused, so a redirect from HTTPS down to http is never followed.
            if (u.Scheme != Uri.UriSchemeHttps) return false;
            string h = u.Host.ToLowerInvariant();
            // A custom site address whose host is not in this list never has its redirects
            // followed.
            return h == "app.elneto.example" || h == "elneto.example" || h == "www.elneto.example";
        }

        /// <summary>Fetch a JSON data file off the site (read-only — no token involved).</summary>
        public Dictionary<string, object> FetchDataFile(string siteUrl, string fileName)
        {
            string baseUrl = (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/');
            // fileName is appended without escaping.
            string url = baseUrl + "/data/" + fileName;
            Send("GET", url, null, null, 8000, out int status, out string body, out _);
            // Accepts only a 200 response whose body is non-empty, not HTML and parses as JSON.
            // Anything else moves on to the fallback.
            if (status == 200 && !string.IsNullOrEmpty(body) && !body.TrimStart().StartsWith("<"))
            {
                try { return JsonHelper.DeserializeObject(body); } catch { }
            }

            // If another site address is set, quietly fall back to the default site.
            if (!baseUrl.Equals(DefaultSiteUrl, StringComparison.OrdinalIgnoreCase))
            {
                string fallback = DefaultSiteUrl + "/data/" + fileName;
                Send("GET", fallback, null, null, 8000, out status, out body, out _);
                if (status == 200 && !string.IsNullOrEmpty(body) && !body.TrimStart().StartsWith("<"))
                {
                    try { return JsonHelper.DeserializeObject(body); } catch { }
                }
            }
            // Null means both the configured site and the default, if tried, failed.
            return null;
        }

        public Dictionary<string, object> RequestGameFile(string siteUrl, string title)
        {
            // Empty titles and titles over 80 characters return null without a request.
            if (string.IsNullOrEmpty(title) || title.Length > 80) return null;
            // Only letters, digits, spaces and : ' & . , ! + - ( ) are allowed. For example,
            // "Half-Life 2" passes and "Game/Name" returns null.
            if (!Regex.IsMatch(title, @"^[\p{L}\p{N} :'&.,!+\-()]+$")) return null;
            
            string baseUrl = (string.IsNullOrEmpty(siteUrl) ? DefaultSiteUrl : siteUrl).TrimEnd('/');
            string escaped = Uri.EscapeDataString(title);
            string url = baseUrl + "/api/track-game?title=" + escaped;

            // There is no fallback to the default site here, unlike FetchDataFile.
            Send("GET", url, null, null, 8000, out int status, out string body, out _);
            if (status == 200 && !string.IsNullOrEmpty(body) && !body.TrimStart().StartsWith("<"))
            {
                try { return JsonHelper.DeserializeObject(body); } catch { }
            }
            return null;
        }

        // ---------------- interpretation (pure logic, no IO — unit testable) ----------------

        /// <summary>
        /// Parse a news or patch data file object into NewsStory rows. Defensive by design: items
        /// without a real http(s) link or a readable title are skipped, numbers are coerced, and a
        /// malformed file simply yields an empty list (never a crash).
        /// </summary>
        public static List<NewsStory> ParseStories(Dictionary<string, object> data, bool isPatchFile, string gameTitle)
        {
            var result = new List<NewsStory>();
            if (data == null) return result;
            object listObj;
            // Returns an empty list when "items" is missing or is not a parsed JSON array.
            if (!data.TryGetValue("items", out listObj) || !(listObj is List<object>)) return result;
            long nowMs = NowMs();
            foreach (object o in (List<object>)listObj)
            {
                var m = o as Dictionary<string, object>;
                if (m == null) continue;
                // Titles are cleaned to at most 220 characters. A title that is blank after
                // cleaning skips the item.
                string title = Clean(Get(m, "title"), 220);
                string raw   = Clean(Get(m, "rawTitle"), 220);
                string url   = Get(m, "url");
                if (string.IsNullOrEmpty(title)) continue;
                // Items whose link is not absolute http or https are dropped.
                if (!IsWebLink(url)) continue;

                long ts = 0;
                object tsObj;
                // The timestamp is read through ToString. A value that cannot be parsed stays 0
                // and the item is dropped below.
                if (m.TryGetValue("timestamp", out tsObj) && tsObj != null) long.TryParse(tsObj.ToString(), out ts);
                // Values below 1000000000000 are treated as seconds, so a ten-digit value is
                // multiplied by 1000.
                if (ts > 0 && ts < 1000000000000L) ts *= 1000;            // accept seconds too
                // Anything more than one hour past the current UTC time is dropped, as is a
                // missing or non-positive timestamp.
                if (ts <= 0 || ts > nowMs + 3600000L) continue;           // no timestamp / future stamps are lies

                // Headlines are kept only on the patch file, when they look like patch notes,
                // or when the page filter keeps them.
                bool isPatchStory = SiteKeys.LooksLikePatchNotes(title);
                // Outside the patch file, an item is kept only when its title looks like patch
                // notes or SiteKeys.PageKeepsHeadline accepts it.
                if (!isPatchFile && !isPatchStory && !SiteKeys.PageKeepsHeadline(title)) continue;

                string image = Get(m, "image");
                // IsPatchNote comes from the title test and not from isPatchFile, so a patch-file
                // item without a patch-like title counts as news in BuildDigest.
                result.Add(new NewsStory
                {
                    Id = Get(m, "id") ?? url,
                    Title = title,
                    RawTitle = !string.IsNullOrEmpty(raw) ? raw : title,
                    Summary = Clean(Get(m, "summary") ?? Get(m, "text"), 240),
                    Url = url,
                    ImageUrl = (IsWebLink(image) && image.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) ? image : null,
                    SourceName = Clean(Get(m, "source"), 40) ?? (isPatchFile ? "Official" : "News"),
                    Timestamp = ts,
                    IsPatchNote = isPatchStory,
                    GameTitle = gameTitle,
                });
            }
            return result;
        }

        /// <summary>
        /// Roll the digest up per game: everything from the game's site file(s) since it was last
        /// played, deduped by link, with patch notes split out ahead of general news.
        /// </summary>
        public static GameDigest BuildDigest(DetectedGame game, DateTime? lastPlayed,
                                             List<NewsStory> news, List<NewsStory> patches)
        {
            // game must not be null, because its Title and Id are read directly. HasSiteFile is
            // true when either list is non-null, even if that list is empty.
            var d = new GameDigest
            {
                GameTitle = game.Title,
                GameId = game.Id,
                SiteKey = SiteKeys.KeyForTitle(game.Title),
                LastPlayed = lastPlayed,
                HasSiteFile = (news != null) || (patches != null),
            };

            // With no last-played date, the window starts 14 days before now.
            DateTime since = lastPlayed.HasValue ? lastPlayed.Value : DateTime.Now.AddDays(-14);
            // Converted to Unix milliseconds to match NewsStory.Timestamp as ParseStories sets it.
            long sinceMs = (long)(since.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var all = new List<NewsStory>();
            if (patches != null) all.AddRange(patches);
            if (news != null) all.AddRange(news);
            // Sorted newest first, so when links repeat, the newest copy is the one kept.
            all.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));

            foreach (var s in all)
            {
                // A story stamped exactly at the cutoff is kept.
                if (s.Timestamp < sinceMs) continue;
                // Links are compared case-insensitively across both lists together.
                if (!seen.Add(s.Url)) continue;
                // The bucket comes from IsPatchNote, not from which list the story arrived in.
                if (s.IsPatchNote)
                {
                    d.PatchCount++;
                    // The counts include every story that matches, but the lists are capped at 15
                    // patches and 25 articles.
                    if (d.RecentPatches.Count < 15) d.RecentPatches.Add(s);
                }
                else
                {
                    d.ArticleCount++;
                    if (d.RecentArticles.Count < 25) d.RecentArticles.Add(s);
                }
            }
            return d;
        }

        /// <summary>
        /// Turn the site's release list into release reminders.
        /// Within <paramref name="days"/> of today, exact dates only, https-only art links.
        /// </summary>
        public List<ReleaseReminder> ParseReleaseReminders(Dictionary<string, object> data, int days)
        {
            var result = new List<ReleaseReminder>();
            if (data == null) return result;
            object listObj;
            // Returns an empty list when "games" is missing or is not a parsed JSON array.
            if (!data.TryGetValue("games", out listObj) || !(listObj is List<object>)) return result;
            DateTime today = DateTime.Today;

            foreach (object o in (List<object>)listObj)
            {
                var m = o as Dictionary<string, object>;
                if (m == null) continue;
                string title = Clean(Get(m, "title"), 80);
                string iso = Get(m, "isoDate");
                if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(iso)) continue;
                object apx;
                // Skipped only when "approximate" is a real boolean true. A string "true" does not
                // skip it.
                if (m.TryGetValue("approximate", out apx) && apx is bool && (bool)apx) continue; // guesswork isn't a countdown
                DateTime when;
                // Only exact yyyy-MM-dd dates parse. Any other format drops the entry.
                if (!DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out when)) continue;
                // Counted in whole days from local today. For example, with days set to 7, a
                // release seven days away is kept and one eight days away is dropped.
                int daysRemaining = (when.Date - today).Days;
                // A release today gives 0 and is kept. A negative days value keeps nothing.
                if (daysRemaining < 0 || daysRemaining > days) continue;

                string image = Get(m, "imageUrl");
                string page = Get(m, "sourceUrl");
                string steam = Get(m, "steamUrl");
                // A Steam link wins over the source page, and each must pass IsWebLink. Otherwise
                // Url is null.
                string where = (!string.IsNullOrEmpty(steam) && IsWebLink(steam)) ? steam
                             : ((!string.IsNullOrEmpty(page) && IsWebLink(page)) ? page : null);
                string kind = Get(m, "type");
                result.Add(new ReleaseReminder
                {
                    GameTitle = title,
                    DateString = Get(m, "date") ?? iso,
                    ExactDate = when,
                    DaysRemaining = daysRemaining,
                    ImageUrl = image != null && image.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? image : null,
                    Url = where,
                    Type = kind,
                });
            }
            // The reminders are sorted so the soonest release comes first.
            result.Sort((a, b) => a.DaysRemaining.CompareTo(b.DaysRemaining));
            return result;
        }

        public static bool IsWebLink(string url)
        {
            // Null, empty, or 2000 characters and over are rejected.
            if (string.IsNullOrEmpty(url) || url.Length >= 2000) return false;
            Uri u;
            // Requires an absolute address with an http or https scheme, so relative paths and
            // other schemes fail.
            return Uri.TryCreate(url, UriKind.Absolute, out u) &&
                   (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
        }

        /// <summary>
        /// The current UTC time in Unix milliseconds, used by ParseStories to reject future
        /// timestamps.
        /// </summary>
        private static long NowMs() =>
            (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        /// <summary>
        /// Returns the value's ToString, so numbers and booleans come back as text. A boolean true
        /// becomes "True". A missing key or null value gives null.
        /// </summary>
        private static string Get(Dictionary<string, object> d, string key)
        {
            object v;
            return (d.TryGetValue(key, out v) && v != null) ? v.ToString() : null;
        }
        /// <summary>
        /// True only for a real boolean true. Strings and numbers give false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v is bool && (bool)v;
        }
        /// <summary>
        /// Collapses each whitespace run to a single space and trims. Null, empty or
        /// whitespace-only input gives null.
        /// </summary>
        private static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = Regex.Replace(s, "\\s+", " ").Trim();
            // Keeps max-1 characters plus an ellipsis, so the result never exceeds max. For
            // example, "abcdefgh" with a max of 5 becomes "abcd…".
            if (s.Length > max) s = s.Substring(0, max - 1).TrimEnd() + "…";
            return s.Length == 0 ? null : s;
        }

        /// <summary>Turn game titles into stable, URL-safe ids.</summary>
        public static string Slugify(string text)
        {
            // Null or empty gives "". A title made only of symbols also ends up "", which makes
            // BuildSyncList produce ids like "steam-".
            if (string.IsNullOrEmpty(text)) return "";
            string s = text.ToLowerInvariant();
            // Everything except a-z, digits, whitespace and hyphens is removed, including accented
            // letters and punctuation.
            s = Regex.Replace(s, @"[^a-z0-9\s-]", "");
            // Hyphens already in the text are not merged. For example, "a - b" becomes "a---b".
            s = Regex.Replace(s, @"\s+", "-");
            return s.Trim('-');
        }
    }
}
