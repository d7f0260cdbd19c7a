/*
 * Shows, for one selected library game, the patch notes and articles that appeared since it was
 * last played, plus a merged patch history. Beside it is a list of all games ranked by how much is
 * new. ShowGame and the selectGame action set the selection, and LoadFresh may fetch a missing
 * digest on the thread pool. PushState rebuilds the page from BuildState each time. BuildState
 * reads the selection, the background result and the pending flag together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using ElneTo.Common;
using ElneTo.Network;

namespace ElneTo.UI
{
    // "What changed since you last played" — a per-game digest.
    public class DigestWindow : WebWindow
    {
        /// <summary>
        /// Title of the game on show. It may name no library game, in which case BuildState sends
        /// no selection.
        /// </summary>
        private string _selected;
        /// <summary>
        /// Digest fetched in the background for the current selection. When set, it replaces the
        /// stored digest in BuildState, and it is cleared whenever the selection changes.
        /// </summary>
        private GameDigest _fresh;
        /// <summary>
        /// True from the start of a background fetch until its result is applied to the matching
        /// selection.
        /// </summary>
        private bool _loading;

        public DigestWindow() : base("digest.html", WindowKind.Framed, new Size(760, 560))
        {
            Text = "ElneTo – What changed since you last played";
        }

        public void ShowGame(string title)
        {
            // An empty or unknown title falls back to DefaultGame, which returns null for an empty
            // library.
            var app = App.Instance;
            if (string.IsNullOrEmpty(title) || app.FindGame(title) == null)
                title = DefaultGame();
            _selected = title;
            _fresh = null;
            ShowAndFocus();
            // LoadFresh runs before PushState, so the first state already carries the loading
            // flag.
            LoadFresh();
            PushState();
        }

        private string DefaultGame()
        {
            // Fallback order: the game being played, then the first entry from SinceLastPlayed(1),
            // then the configured last-played title if it is still in the library, then the first
            // library entry.
            var app = App.Instance;
            if (app.CurrentGame != null)
                return app.CurrentGame.Title;
            var recent = app.SinceLastPlayed(1);
            if (recent.Count > 0)
                return recent[0].Key.Title;
            var last = app.Config.Current.LastPlayedGameTitle;
            if (app.FindGame(last) != null)
                return last;
            var lib = app.Library;
            return lib.Count > 0 ? lib[0].Title : null;
        }

        /// <summary>
        /// When the stored digest has no site file for the selected game, fetch
        /// it directly in the background instead of showing nothing.
        /// </summary>
        private void LoadFresh()
        {
            var app = App.Instance;
            var game = app.FindGame(_selected);
            _loading = false;
            if (game == null || app.GetDigest(game).HasSiteFile)
                return;
            _loading = true;
            // The title is captured so that a result arriving after the user picked another game
            // is dropped rather than overwriting that game's view.
            var title = _selected;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                GameDigest digest = null;
                // A failed fetch is logged and leaves digest null, so _fresh stays null and
                // BuildState keeps using the stored digest.
                try { digest = app.News.FetchDigestNow(game); }
                catch (Exception ex) { Logger.Error("Digest fetch failed", ex); }
                app.OnUi(() =>
                {
                    if (_selected != title)
                        return;
                    _loading = false;
                    _fresh = digest;
                    PushState();
                });
            });
        }

        protected override object BuildState()
        {
            var app = App.Instance;
            var list = new List<object>();
            var lib = app.Library;
            // Digests are computed once per game and keyed by title, so the sort comparison never
            // calls GetDigest. If a title repeats, the later game's digest is kept.
            var digests = new Dictionary<string, GameDigest>();
            foreach (var g in lib)
                digests[g.Title] = app.GetDigest(g);
            // Sorts by new item count, highest first, with ties ordered by title ignoring case.
            // For example, "beta" with 5, "Gamma" with 2 and "alpha" with 5 sort as alpha, beta,
            // Gamma.
            lib.Sort((a, b) =>
            {
                var cmp = digests[b.Title].Total.CompareTo(digests[a.Title].Total);
                return cmp != 0 ? cmp : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            });
            foreach (var g in lib)
            {
                var d = digests[g.Title];
                list.Add(new Dictionary<string, object>
                {
                    ["title"] = g.Title,
                    ["patches"] = d.PatchCount,
                    ["articles"] = d.ArticleCount
                });
            }

            object selected = null;
            var sel = app.FindGame(_selected);
            if (sel != null)
            {
                var d = _fresh ?? digests[sel.Title];
                var patches = new List<object>();
                foreach (var s in d.RecentPatches)
                    patches.Add(FlyoutWindow.StoryJson(s, app.Config.IsStorySeen(s)));
                var arts = new List<object>();
                foreach (var s in d.RecentArticles)
                    arts.Add(FlyoutWindow.StoryJson(s, app.Config.IsStorySeen(s)));

                var snap = app.News.Current;
                var key = SiteKeys.KeyForTitle(sel.Title);
                // Both stay null when the title has no site key or the key is missing from the
                // snapshot, since TryGetValue sets its out value to null on a miss.
                List<NewsStory> byKey = null, byPatches = null;
                if (key != null)
                {
                    snap.NewsByKey.TryGetValue(key, out byKey);
                    snap.PatchesByKey.TryGetValue(key, out byPatches);
                }
                var allPatches = new List<NewsStory>();
                var seenUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Keeps only patch notes that have a web URL, skipping any URL already added
                // (compared ignoring case). Patch lists are fed first, so their copy of a
                // duplicate story wins over the news and headline copies.
                Action<NewsStory> addPatch = s =>
                {
                    if (s == null || string.IsNullOrEmpty(s.Url) || !SiteApiClient.IsWebLink(s.Url)) return;
                    if (!s.IsPatchNote)
                        return;
                    if (seenUrls.Add(s.Url))
                        allPatches.Add(s);
                };
                if (byPatches != null)
                    foreach (var s in byPatches)
                        addPatch(s);
                if (byKey != null)
                    foreach (var s in byKey)
                        addPatch(s);
                // A headline joins the history when its game title equals the selected one or maps
                // to the same site key.
                if (snap.Headlines != null)
                    foreach (var s in snap.Headlines)
                    {
                        if (s == null || !s.IsPatchNote || string.IsNullOrEmpty(s.GameTitle))
                            continue;
                        if (string.Equals(s.GameTitle, sel.Title, StringComparison.OrdinalIgnoreCase) ||
                            (key != null && string.Equals(SiteKeys.KeyForTitle(s.GameTitle), key, StringComparison.OrdinalIgnoreCase)))
                            addPatch(s);
                    }
                // Sorted newest first, then cut to 15; for example, 20 merged patches leave the
                // newest 15.
                allPatches.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
                if (allPatches.Count > 15)
                    allPatches = allPatches.GetRange(0, 15);
                var patchJson = new List<object>();
                foreach (var s in allPatches)
                    patchJson.Add(FlyoutWindow.StoryJson(s, app.Config.IsStorySeen(s)));

                // loading is true only while a fetch is pending and the digest in use has no
                // recent patches or articles. firstTime marks a game with no recorded last play.
                selected = new Dictionary<string, object>
                {
                    ["title"] = sel.Title,
                    ["since"] = App.ToMs(d.LastPlayed),
                    ["firstTime"] = !d.LastPlayed.HasValue,
                    ["patches"] = patches,
                    ["articles"] = arts,
                    ["hasFile"] = d.HasSiteFile,
                    ["loading"] = _loading && d.RecentPatches.Count + d.RecentArticles.Count == 0,
                    ["patchHistory"] = patchJson
                };
            }

            var cfg = app.Config.Current;
            return new Dictionary<string, object>
            {
                ["theme"] = app.ThemeName(),
                ["colorTheme"] = cfg.ColorTheme ?? "cyber-blue",
                ["fontId"] = cfg.FontId ?? "geist",
                ["games"] = list,
                ["selected"] = selected
            };
        }

        protected override void OnAction(string action, Dictionary<string, object> msg)
        {
            switch (action)
            {
                case "escape":
                    Close();
                    break;
                case "selectGame":
                    // The title is not checked here. One that is not in the library makes
                    // LoadFresh return at once and BuildState send a null selection.
                    _selected = Str(msg, "title");
                    _fresh = null;
                    LoadFresh();
                    PushState();
                    break;
                case "openGamePage":
                    OpenWebLink(SiteKeys.GamePageUrl(App.Instance.Config.Current.SiteUrl,
                                                     Str(msg, "title")));
                    break;
            }
        }
    }
}
