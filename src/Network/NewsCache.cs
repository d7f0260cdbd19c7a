/*
 * Keeps the site's news, patch and release files for the detected library and turns them into a
 * NewsSnapshot that callers read through Current. The constructor loads news-cache.json and builds
 * a first snapshot. Start runs a timer that calls Refresh, and Refresh hands one background worker
 * to RunRefresh and FetchAll. FetchAll fetches outside the lock, merges the results under it,
 * rebuilds, saves and raises Changed. Every shared field is guarded by _lock, and Changed fires on
 * a thread-pool thread, not the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using ElneTo.Common;
using ElneTo.Config;

namespace ElneTo.Network
{
    /// <summary>
    /// News, patch notes and release dates for the library's games, fetched from the site's data
    /// files in the background and kept in news-cache.json so they show at once and offline.
    /// </summary>
    public class NewsCache : IDisposable
    {
        /// <summary>
        /// A non-forced Refresh does nothing while the last fetch that reached the site is younger
        /// than this, so most ten-minute timer ticks return at once.
        /// </summary>
        private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(10);
        /// <summary>
        /// The day count passed to ParseReleaseReminders on every Build.
        /// </summary>
        private const int ReleaseDays = 45;

        private readonly ConfigManager _config;
        private readonly SiteApiClient _client;
        private readonly object _lock = new object();
        private readonly string _file;

        // The site's files as last fetched, by key: re-parsed whenever the snapshot is rebuilt.
        private Dictionary<string, object> _news = new Dictionary<string, object>();
        private Dictionary<string, object> _patches = new Dictionary<string, object>();
        /// <summary>
        /// Starts null, unlike the other two, until Load or a fetch supplies it; Build passes it on
        /// even when null.
        /// </summary>
        private Dictionary<string, object> _releases;
        /// <summary>
        /// Set only when at least one file came back, so an offline pass leaves the news stale and
        /// the next tick tries again.
        /// </summary>
        private DateTime? _refreshedAt;
        private bool _refreshing;

        private List<DetectedGame> _library = new List<DetectedGame>();
        private NewsSnapshot _current;
        private Timer _timer;
        /// <summary>
        /// True while a RunRefresh worker is alive; _again records a forced Refresh asked for
        /// meanwhile, so exactly one more pass follows.
        /// </summary>
        private bool _busy;
        private bool _again;
        private bool _disposed;

        public event Action Changed;

        public NewsCache(ConfigManager config, SiteApiClient client)
        {
            _config = config;
            _client = client;
            _file = Path.Combine(config.DataFolder, "news-cache.json");
            // The library is still empty here, so this first snapshot has no headlines until
            // SetLibrary rebuilds it.
            Load();
            _current = Build();
        }

        public NewsSnapshot Current
        {
            // Snapshots are replaced whole under the lock, so a reader holds one consistent build.
            get { lock (_lock) { return _current; } }
        }

        public void SetLibrary(List<DetectedGame> games)
        {
            lock (_lock)
            {
                // The list is copied, so the caller's later edits do not reach Build or a running
                // FetchAll.
                _library = new List<DetectedGame>(games);
                _current = Build();
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                // A second Start, or one after Dispose, does nothing; the zero due time makes the
                // first check run at once.
                if (_timer == null && !_disposed)
                    _timer = new Timer(_ => Refresh(false), null, TimeSpan.Zero, CheckEvery);
            }
        }

        /// <summary>Fetch again in the background: at once when forced, else only when the news is stale.</summary>
        public void Refresh(bool force)
        {
            lock (_lock)
            {
                if (_disposed) return;
                if (!force && _refreshedAt.HasValue && DateTime.Now - _refreshedAt.Value < StaleAfter) return;
                if (_busy)
                {
                    // A non-forced request during a pass is dropped; a forced one is queued behind
                    // it.
                    if (force) _again = true;
                    return;
                }
                _busy = true;
            }
            ThreadPool.QueueUserWorkItem(_ => RunRefresh());
        }

        private void RunRefresh()
        {
            while (true)
            {
                try { FetchAll(); }
                catch (Exception ex) { Logger.Error("News refresh failed", ex); }
                lock (_lock)
                {
                    // _busy is cleared in the same lock that reads _again, so a forced Refresh
                    // arriving now either queues a pass or starts a new worker, never neither.
                    if (!_again || _disposed)
                    {
                        _busy = false;
                        return;
                    }
                    _again = false;
                }
            }
        }

        private void FetchAll()
        {
            List<DetectedGame> library;
            lock (_lock)
            {
                // The snapshot is marked refreshing and published before the slow requests start,
                // so the UI can show it.
                _refreshing = true;
                _current = Build();
                // SetLibrary swaps in a new list rather than changing this one, so iterating it
                // outside the lock is stable.
                library = _library;
            }
            RaiseChanged();

            var news = new Dictionary<string, object>();
            var patches = new Dictionary<string, object>();
            bool reached = false;
            // Titles that map to the same key, such as two Battlefield games, are fetched once.
            var keys = new HashSet<string>();
            string site = _config.Current.SiteUrl;
            foreach (DetectedGame g in library)
            {
                string key = SiteKeys.KeyForTitle(g.Title);
                if (key == null || !keys.Add(key)) continue;
                var n = _client.FetchDataFile(site, key + ".json");
                // reached turns true as soon as any one file arrives, even if all the others fail.
                if (n != null) { news[key] = n; reached = true; }
                var p = _client.FetchDataFile(site, key + "-patches.json");
                if (p != null) { patches[key] = p; reached = true; }
            }
            Dictionary<string, object> releases = _client.FetchDataFile(site, "releases.json");
            if (releases != null) reached = true;

            lock (_lock)
            {
                // A file that didn't come keeps its last copy, so one failed request doesn't blank a game.
                foreach (var kv in news) _news[kv.Key] = kv.Value;
                foreach (var kv in patches) _patches[kv.Key] = kv.Value;
                if (releases != null) _releases = releases;
                // For example, if only releases.json answers, the time still moves forward while
                // the games' old news is kept.
                if (reached) _refreshedAt = DateTime.Now;
                _refreshing = _again;   // a queued forced fetch follows at once
                _current = Build();
            }
            // An offline pass does not rewrite the file.
            if (reached) Save();
            Logger.Info("News refreshed: " + news.Count + " news and " + patches.Count + " patch files" +
                        (reached ? "." : " (site unreachable, showing the saved news)."));
            RaiseChanged();
        }

        /// <summary>Headlines not read yet (read one by one, or all up to HeadlinesSeenUpTo).</summary>
        public int UnreadCount()
        {
            int count = 0;
            // The count uses the current snapshot, so it changes only after a rebuild.
            foreach (NewsStory s in Current.Headlines)
            {
                if (!_config.IsStorySeen(s)) count++;
            }
            return count;
        }

        /// <summary>What changed for a game since it was last played, from the news already fetched.</summary>
        public GameDigest DigestFromCache(DetectedGame game)
        {
            // Read once, so both lookups come from the same build.
            NewsSnapshot snap = Current;
            string key = SiteKeys.KeyForTitle(game.Title);
            List<NewsStory> news = null, patches = null;
            if (key != null)
            {
                snap.NewsByKey.TryGetValue(key, out news);
                snap.PatchesByKey.TryGetValue(key, out patches);
            }
            return SiteApiClient.BuildDigest(game, _config.Current.GetLastPlayed(game.Title), news, patches);
        }

        /// <summary>
        /// The digest from the site's files fetched right now (blocking; call off the UI thread). A game
        /// the site has no key for is asked for by title; when the site can't be reached the cached news serves.
        /// </summary>
        public GameDigest FetchDigestNow(DetectedGame game)
        {
            string site = _config.Current.SiteUrl;
            string key = SiteKeys.KeyForTitle(game.Title);
            List<NewsStory> news = null, patches = null;
            if (key != null)
            {
                var n = _client.FetchDataFile(site, key + ".json");
                var p = _client.FetchDataFile(site, key + "-patches.json");
                // When only one of the two files arrives, the other list stays null rather than
                // falling back to the cache.
                if (n == null && p == null) return DigestFromCache(game);
                if (n != null) news = SiteApiClient.ParseStories(n, false, game.Title);
                if (p != null) patches = SiteApiClient.ParseStories(p, true, game.Title);
            }
            else
            {
                var file = _client.RequestGameFile(site, game.Title);
                // A reply without an "items" entry gives no news and no patches.
                if (file != null && file.ContainsKey("items")) news = SiteApiClient.ParseStories(file, false, game.Title);
            }
            return SiteApiClient.BuildDigest(game, _config.Current.GetLastPlayed(game.Title), news, patches);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Later Refresh and Start calls stop; a running worker ends after its current pass
                // instead of looping.
                _disposed = true;
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void RaiseChanged()
        {
            // The delegate is copied first, so a handler removed between the check and the call
            // cannot make it null.
            Action handler = Changed;
            if (handler != null) handler();
        }

        // Called under _lock. Parses the kept files for the library's games into a new snapshot.
        private NewsSnapshot Build()
        {
            var snap = new NewsSnapshot
            {
                RefreshedAt = _refreshedAt,
                Refreshing = _refreshing,
            };
            var keys = new HashSet<string>();
            // Case-insensitive URL set across all games: a story found in both files, or under two
            // games, is listed once, and the patch copy wins because it is added first.
            var seenUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DetectedGame g in _library)
            {
                string key = SiteKeys.KeyForTitle(g.Title);
                if (key == null || !keys.Add(key)) continue;
                var stories = new List<NewsStory>();
                object file;
                if (_patches.TryGetValue(key, out file))
                {
                    snap.PatchesByKey[key] = SiteApiClient.ParseStories(file as Dictionary<string, object>, true, g.Title);
                    stories.AddRange(snap.PatchesByKey[key]);
                }
                if (_news.TryGetValue(key, out file))
                {
                    snap.NewsByKey[key] = SiteApiClient.ParseStories(file as Dictionary<string, object>, false, g.Title);
                    stories.AddRange(snap.NewsByKey[key]);
                }
                foreach (NewsStory s in stories)
                {
                    if (seenUrls.Add(s.Url)) snap.Headlines.Add(s);
                }
            }
            // Newest first.
            snap.Headlines.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
            snap.Releases = _client.ParseReleaseReminders(_releases, ReleaseDays);
            return snap;
        }

        private void Load()
        {
            if (!File.Exists(_file)) return;
            try
            {
                Dictionary<string, object> d = JsonHelper.DeserializeObject(File.ReadAllText(_file));
                // Keys are read in order, so a failure partway leaves the earlier fields loaded
                // and the later ones at their starting values.
                _refreshedAt = DateTime.Parse((string)d["refreshedAt"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                _news = (Dictionary<string, object>)d["news"];
                _patches = (Dictionary<string, object>)d["patches"];
                _releases = (Dictionary<string, object>)d["releases"];
            }
            catch (Exception ex) { Logger.Warn("News cache unreadable, starting empty: " + ex.Message); }
        }

        private void Save()
        {
            try
            {
                string json;
                lock (_lock)
                {
                    // Serialized under the lock so a merge in FetchAll cannot change the
                    // dictionaries mid-write; the disk write happens after the lock is released.
                    json = JsonHelper.Serialize(new Dictionary<string, object>
                    {
                        { "refreshedAt", _refreshedAt },
                        { "news", _news },
                        { "patches", _patches },
                        { "releases", _releases },
                    });
                }
                File.WriteAllText(_file, json);
            }
            catch (Exception ex) { Logger.Warn("News cache not saved: " + ex.Message); }
        }
    }
}
