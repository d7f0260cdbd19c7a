/*
 * Decides which library games have an update to show. Steam games are judged from their local
 * appmanifest files: ReadSteamManifests finds these in every library folder and ParseSteamManifest
 * turns each into a SteamManifestState. Other games, and Steam games without a matching manifest,
 * count only when NewestPatchNotes finds a recent patch-note story in the NewsSnapshot. Find
 * combines these per game into PendingUpdate entries, uses IsUpcoming to tell a pre-load from an
 * update, and sorts the result. FormatSize renders byte counts for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ElneTo.Common;
using ElneTo.Network;

namespace ElneTo.Scanner {
    public static class UpdateDetector {
        /// <summary>
        /// Age limit in days for patch notes to count as an update on their own. In Find, 3 days is
        /// 259,200,000 ms.
        /// </summary>
        public const int NotesDays = 3;

        // ---- Steam manifest parsing -------------------------------------------------

        public static SteamManifestState ParseSteamManifest(string acf) {
            // Returns null for empty text or when no appid is found, so ReadSteamManifests drops
            // such a manifest. Missing numeric fields read as 0 through Num, and missing text
            // fields as null.
            if (string.IsNullOrEmpty(acf)) return null;
            string appid = Value(acf, "appid");
            if (string.IsNullOrEmpty(appid)) return null;
            return new SteamManifestState {
                AppId = appid,
                Name = Value(acf, "name"),
                BuildId = Value(acf, "buildid"),
                TargetBuildId = Value(acf, "TargetBuildID"),
                StateFlags = (int) Num(Value(acf, "StateFlags")),
                BytesToDownload = Num(Value(acf, "BytesToDownload")),
                BytesDownloaded = Num(Value(acf, "BytesDownloaded"))
            };
        }

        /// Reads every installed app's manifest from every Steam library folder.
        public static List<SteamManifestState> ReadSteamManifests() {
            // A file that fails to read is logged and skipped. A failure while locating Steam or
            // its folders is logged and returns what was gathered so far, so the result is never
            // null.
            var list = new List<SteamManifestState>();
            try {
                string steamPath = SteamScanner.GetSteamPath();
                if (string.IsNullOrEmpty(steamPath)) return list;
                foreach (string lib in SteamScanner.GetLibraryFolders(steamPath)) {
                    string steamApps = Path.Combine(lib, "steamapps");
                    if (!Directory.Exists(steamApps)) continue;
                    foreach (string acf in Directory.GetFiles(steamApps, "appmanifest_*.acf")) {
                        try {
                            SteamManifestState m = ParseSteamManifest(File.ReadAllText(acf));
                            if (m != null) list.Add(m);
                        } catch (Exception e) {
                            Logger.Warn("Could not read " + Path.GetFileName(acf) + ": " + e.Message);
                        }
                    }
                }
            } catch (Exception ex) {
                Logger.Warn("Steam update check failed: " + ex.Message);
            }
            return list;
        }

        // ---- the check itself -------------------------------------------------------

        public static List<PendingUpdate> Find(List<DetectedGame> library, NewsSnapshot news, AppConfig cfg, List<SteamManifestState> steam, long nowMs) {
            // A null library gives an empty list. A game is skipped if it lacks a title or
            // launcher, if cfg mutes or ignores the title or disables the launcher, or if its
            // launcher and title pair already appeared (ignoring case). A null cfg filters
            // nothing.
            var output = new List<PendingUpdate>();
            if (library == null) return output;

            var bySteamId = new Dictionary<string, SteamManifestState>(StringComparer.OrdinalIgnoreCase);
            // Manifests indexed by app id. A later manifest with the same id replaces an earlier
            // one.
            if (steam != null) foreach (SteamManifestState m in steam) { if (m != null && !string.IsNullOrEmpty(m.AppId)) bySteamId[m.AppId] = m; }

            long freshCutoff = nowMs - NotesDays * 24L * 60 * 60 * 1000;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (DetectedGame g in library) {
                if (g == null || string.IsNullOrEmpty(g.Title) || string.IsNullOrEmpty(g.Launcher)) continue;
                if (cfg != null && (cfg.IsGameMuted(g.Title) || cfg.IsGameIgnored(g.Title) || !cfg.IsLauncherEnabled(g.Launcher))) continue;
                if (!seen.Add(g.Launcher + "|" + g.Title)) continue;

                NewsStory notes = NewestPatchNotes(g.Title, news);
                SteamManifestState sm = null;
                // The Steam path needs the launcher to be exactly "steam" (a case-sensitive
                // comparison) and a manifest for the app id. Anything else falls to the notes
                // path.
                bool isSteam = g.Launcher == "steam" && !string.IsNullOrEmpty(g.AppId) && bySteamId.TryGetValue(g.AppId, out sm);

                PendingUpdate u = null;
                if (isSteam) {
                    // A Steam game with a manifest but no pending update gets no entry, however
                    // fresh its notes. For the key, app 440 with buildid 100 and TargetBuildID 0
                    // gives steam:440:100+, and with TargetBuildID 105 gives steam:440:105.
                    if (sm.NeedsUpdate) {
                        u = new PendingUpdate {
                            // a release date still ahead makes the pending download a pre-load
                            Kind = IsUpcoming(g.Title, news) ? "preload" : "update",
                            // key on target, so pausing doesn't pop the card back up
                            Key = "steam:" + g.AppId + ":" + (string.IsNullOrEmpty(sm.TargetBuildId) || sm.TargetBuildId == "0" ? (sm.BuildId + "+") : sm.TargetBuildId),
                            BytesRemaining = sm.BytesRemaining, Paused = sm.Paused
                        };
                        // only attach notes from the last two weeks
                        if (notes != null && notes.TimestampMs < nowMs - 14L * 24 * 60 * 60 * 1000) notes = null;
                    }
                } else {
                    // no local download signal: patch notes released in the last few days is what counts
                    if (notes != null && notes.TimestampMs >= freshCutoff && !string.IsNullOrEmpty(notes.Url)) {
                        // The key is the notes URL, so a newer story produces a different key.
                        u = new PendingUpdate { Kind = "notes", Key = "notes:" + notes.Url };
                    }
                }

                if (u == null) continue;
                // Notes fields are filled whenever notes survived the filters above, Steam entries
                // included.
                u.Title = g.Title; u.Launcher = g.Launcher; u.AppId = g.AppId;
                if (notes != null) { u.NotesTitle = notes.Title; u.NotesUrl = notes.Url; u.NotesSource = notes.SourceName; u.NotesTs = notes.TimestampMs; }
                output.Add(u);
            }

            // Ordered update, then preload, then notes (Rank 0, 1, 2); within each kind, by title
            // ignoring case. Any other kind ranks with notes.
            output.Sort(delegate(PendingUpdate a, PendingUpdate b) {
                int ra = Rank(a.Kind); int rb = Rank(b.Kind);
                if (ra != rb) return ra.CompareTo(rb);
                return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            });
            return output;
        }

        static int Rank(string kind) { return kind == "update" ? 0 : (kind == "preload" ? 1 : 2); }

        /// The newest patch-note story attached to a game, or null. Stories come from the per-game
        /// patch feed and from patch-note headlines whose game matches the title.
        public static NewsStory NewestPatchNotes(string title, NewsSnapshot news) {
            // Each candidate needs a URL that SiteApiClient.IsWebLink accepts. The largest
            // TimestampMs wins, and on a tie the first found stays because the comparison is
            // strict. Headlines match by title ignoring case or by sharing the title's site key.
            // With a null key, the patch feed is skipped and only exact-title headlines match.
            if (news == null || string.IsNullOrEmpty(title)) return null;
            string key = SiteKeys.KeyForTitle(title);
            NewsStory best = null;
            Action<NewsStory> take = delegate(NewsStory s) {
                if (s != null && !string.IsNullOrEmpty(s.Url) && SiteApiClient.IsWebLink(s.Url) && (best == null || s.TimestampMs > best.TimestampMs)) best = s;
            };
            List<NewsStory> list;
            if (key != null && news.PatchesByKey != null && news.PatchesByKey.TryGetValue(key, out list)) { foreach (NewsStory s in list) take(s); }
            if (news.Headlines != null) foreach (NewsStory s in news.Headlines) {
                if (s != null && s.IsPatchNote && !string.IsNullOrEmpty(s.GameTitle)
                    && (string.Equals(s.GameTitle, title, StringComparison.OrdinalIgnoreCase) || (key != null && string.Equals(SiteKeys.KeyForTitle(s.GameTitle), key, StringComparison.OrdinalIgnoreCase)))) take(s);
            }
            return best;
        }

        /// A release date still ahead means there is no patch to install yet -- it is a pre-load.
        public static bool IsUpcoming(string title, NewsSnapshot news) {
            // Only reminders with DaysRemaining above 0 count, so a release due today or already
            // past is not upcoming. A reminder matches by title ignoring case or by the same site
            // key.
            if (news == null || news.Releases == null || string.IsNullOrEmpty(title)) return false;
            string key = SiteKeys.KeyForTitle(title);
            foreach (ReleaseReminder r in news.Releases) {
                if (r == null || r.DaysRemaining <= 0 || string.IsNullOrEmpty(r.GameTitle)) continue;
                if (string.Equals(r.GameTitle, title, StringComparison.OrdinalIgnoreCase)) return true;
                if (key != null && string.Equals(SiteKeys.KeyForTitle(r.GameTitle), key, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static string FormatSize(long bytes) {
            // Sizes of zero or less give null. The value is divided by 1024 until it is below 1024
            // or reaches TB. GB and TB keep one decimal, and smaller units none. For example,
            // 1,500,000 bytes becomes 1464.8 KB, then 1.43 MB, shown as 1 MB, while 5,368,709,120
            // bytes shows as 5.0 GB.
            if (bytes <= 0) return null;
            double v = bytes; string[] units = { "B", "KB", "MB", "GB", "TB" }; int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString(i >= 3 ? "0.0" : "0", CultureInfo.InvariantCulture) + " " + units[i];
        }

        static string Value(string acf, string key) {
            // Takes the first "key" "value" pair anywhere in the text, matching the key ignoring
            // case and escaping it for the regex. The value is whatever lies between the next pair
            // of quotes, and nesting in the manifest is not considered.
            var m = Regex.Match(acf, "\"" + Regex.Escape(key) + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        static long Num(string s) {
            long v;
            // Empty text, unparsable text and values beyond the long range all give 0.
            return string.IsNullOrEmpty(s) || !long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? 0 : v;
        }
    }
}
