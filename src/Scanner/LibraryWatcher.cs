/*
 * Watches a game library for on-disk changes and reports games whose tracked file has been
 * rewritten. For each game it stores the last-write time and size of one file, chosen by
 * ResolveWatchPath, in a baseline. Non-recursive FileSystemWatchers on launcher and custom folders
 * feed a 3-second debounce timer, and a 90-second poll timer acts as a backstop. Both timers lead
 * to CheckForChanges, which compares each baseline with the file, raises GameUpdated per changed
 * game and then raises LibraryChanged. Start must run before any check can find anything, because
 * it calls UpdateLibrary first to build the baselines. All shared state is guarded by _lock, and
 * events are raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ElneTo.Common;

namespace ElneTo.Scanner
{
    /// <summary>
    /// Baseline for one game's tracked file, stored in _diskStates under GameId; Title and Launcher
    /// are set only when the entry is first created.
    /// </summary>
    public class GameDiskState
    {
        public string GameId { get; set; }
        public string Title { get; set; }
        public string Launcher { get; set; }
        public string WatchPath { get; set; }
        public DateTime LastWriteUtc { get; set; }
        public long FileSize { get; set; }
    }

    public class LibraryWatcher : IDisposable
    {
        /// <summary>
        /// Guards _diskStates, _currentLibrary, _debounceTimer and _disposed, since watcher events
        /// and timer callbacks arrive on other threads.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<FileSystemWatcher> _watchers;
        /// <summary>
        /// Keys compare case-insensitively, so ids that differ only in letter case share one
        /// baseline.
        /// </summary>
        private readonly Dictionary<string, GameDiskState> _diskStates;
        /// <summary>
        /// Created on the first file system event and then re-armed with Change instead of being
        /// recreated.
        /// </summary>
        private Timer _debounceTimer;
        private Timer _pollTimer;
        private List<DetectedGame> _currentLibrary;
        private bool _disposed;

        /// <summary>
        /// Raised at the end of every CheckForChanges pass that gets past its early return, even
        /// when no game was updated.
        /// </summary>
        public event Action LibraryChanged;
        public event Action<DetectedGame, string> GameUpdated; // game, reason

        public LibraryWatcher()
        {
            _watchers = new List<FileSystemWatcher>();
            _diskStates = new Dictionary<string, GameDiskState>(StringComparer.OrdinalIgnoreCase);
        }

        public void Start(List<DetectedGame> initialLibrary, List<string> customFolders = null)
        {
            // Baselines are built before the watchers and the poll timer exist, so the first check
            // already has something to compare against.
            UpdateLibrary(initialLibrary);
            SetupWatchers(customFolders);

            // Safety polling every 90 seconds
            _pollTimer = new Timer(PollCheck, null, TimeSpan.FromSeconds(90), TimeSpan.FromSeconds(90));
        }

        public void UpdateLibrary(List<DetectedGame> library)
        {
            lock (_lock)
            {
                // The list is copied, so later edits to the caller's list do not change what is
                // checked; null becomes an empty list, and checks then iterate nothing.
                _currentLibrary = library != null ? new List<DetectedGame>(library) : new List<DetectedGame>();

                foreach (var g in _currentLibrary)
                {
                    if (g == null || string.IsNullOrEmpty(g.Id)) continue;

                    // A game with no resolvable existing file gets no baseline, and
                    // CheckForChanges never reports it.
                    string path = ResolveWatchPath(g);
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        try
                        {
                            var fi = new FileInfo(path);
                            // Existing entries are re-baselined, so a write that happened before
                            // this call is absorbed instead of reported. Entries for games dropped
                            // from the library stay in the dictionary but are never visited,
                            // because checks iterate _currentLibrary only.
                            if (!_diskStates.ContainsKey(g.Id))
                            {
                                _diskStates[g.Id] = new GameDiskState
                                {
                                    GameId = g.Id,
                                    Title = g.Title,
                                    Launcher = g.Launcher,
                                    WatchPath = path,
                                    LastWriteUtc = fi.LastWriteTimeUtc,
                                    FileSize = fi.Length
                                };
                            }
                            else
                            {
                                _diskStates[g.Id].WatchPath = path;
                                _diskStates[g.Id].LastWriteUtc = fi.LastWriteTimeUtc;
                                _diskStates[g.Id].FileSize = fi.Length;
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Picks the first existing file in this priority order: the executable, then the app
        /// manifest beside the library, then InstallPath itself if it names a file. Returns null
        /// when none of these exists.
        /// </summary>
        private static string ResolveWatchPath(DetectedGame g)
        {
            if (g == null) return null;

            // 1. Explicit ExecutablePath
            if (!string.IsNullOrEmpty(g.ExecutablePath) && File.Exists(g.ExecutablePath))
            {
                return g.ExecutablePath;
            }

            // 2. Steam ACF file located under InstallPath parent/steamapps
            if (string.Equals(g.Launcher, "steam", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(g.InstallPath) && !string.IsNullOrEmpty(g.AppId))
            {
                try
                {
                    // Two levels up from the install folder, e.g. D:\Lib\steamapps\common\Game
                    // gives D:\Lib\steamapps, so the path tried is
                    // D:\Lib\steamapps\appmanifest_<AppId>.acf.
                    var parentDir = Directory.GetParent(g.InstallPath)?.Parent;
                    if (parentDir != null)
                    {
                        string possibleAcf = Path.Combine(parentDir.FullName, "appmanifest_" + g.AppId + ".acf");
                        if (File.Exists(possibleAcf))
                        {
                            return possibleAcf;
                        }
                    }
                }
                catch { }
            }

            // 3. Fallback to install path if it's a file
            if (!string.IsNullOrEmpty(g.InstallPath) && File.Exists(g.InstallPath))
            {
                return g.InstallPath;
            }

            return null;
        }

        private void SetupWatchers(List<string> customFolders)
        {
            // The roots set is case-insensitive, so the same folder given twice gets only one
            // watcher. Each root is found inside its own try, so a failure finding one does not
            // stop the others.
            var watchRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Default roots: Steam, Epic, Battle.net, GOG
            try
            {
                string steamPath = null;
                try
                {
                    // Only the HKCU SteamPath value is read here, without the slash conversion or
                    // the HKLM fallback that SteamScanner.GetSteamPath uses.
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                    {
                        if (key != null) steamPath = key.GetValue("SteamPath") as string;
                    }
                }
                catch {}

                if (!string.IsNullOrEmpty(steamPath) && Directory.Exists(steamPath))
                {
                    string steamapps = Path.Combine(steamPath, "steamapps");
                    if (Directory.Exists(steamapps)) watchRoots.Add(steamapps);
                }
            }
            catch { }

            try
            {
                string epicManifest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data\Manifests");
                if (Directory.Exists(epicManifest)) watchRoots.Add(epicManifest);
            }
            catch { }

            try
            {
                string bnetAgent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Battle.net\Agent");
                if (Directory.Exists(bnetAgent)) watchRoots.Add(bnetAgent);
            }
            catch { }

            try
            {
                string gogGalaxy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"GOG.com\Galaxy");
                if (Directory.Exists(gogGalaxy)) watchRoots.Add(gogGalaxy);
            }
            catch { }

            if (customFolders != null)
            {
                foreach (var f in customFolders)
                {
                    // Custom folders that do not exist at Start time are skipped, and they are not
                    // picked up if created later.
                    if (!string.IsNullOrEmpty(f) && Directory.Exists(f)) watchRoots.Add(f);
                }
            }

            foreach (var root in watchRoots)
            {
                try
                {
                    // Without subdirectories, only entries directly inside the root raise events.
                    // Any change there only schedules a check; the check itself compares each
                    // game's own tracked file.
                    var fsw = new FileSystemWatcher(root)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                        IncludeSubdirectories = false,
                        EnableRaisingEvents = true
                    };

                    fsw.Changed += OnFileSystemEvent;
                    fsw.Created += OnFileSystemEvent;
                    fsw.Deleted += OnFileSystemEvent;
                    fsw.Renamed += (s, e) => OnFileSystemEvent(s, e);

                    _watchers.Add(fsw);
                    Logger.Info("LibraryWatcher: Watching launcher directory: " + root);
                }
                catch (Exception ex)
                {
                    // A root that cannot be watched is logged and skipped; the poll timer still
                    // covers games whose files live there.
                    Logger.Warn("LibraryWatcher: Could not watch " + root + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Debounce: each event pushes the check 3 s into the future, with no repeat. Events at 0
        /// s, 1 s and 2 s therefore produce a single check at 5 s.
        /// </summary>
        private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
        {
            lock (_lock)
            {
                // After Dispose, late events arm no new timer.
                if (_disposed) return;

                if (_debounceTimer == null)
                {
                    _debounceTimer = new Timer(_ => CheckForChanges(), null, 3000, Timeout.Infinite);
                }
                else
                {
                    _debounceTimer.Change(3000, Timeout.Infinite);
                }
            }
        }

        private void PollCheck(object state)
        {
            // The periodic check catches changes in folders that are not watched, or whose events
            // were lost.
            CheckForChanges();
        }

        /// <summary>
        /// Public, so callers can force a check; it runs on the caller's thread.
        /// </summary>
        public void CheckForChanges()
        {
            var updatedGames = new List<DetectedGame>();

            lock (_lock)
            {
                // Before UpdateLibrary has run, _currentLibrary is null and the check does
                // nothing.
                if (_disposed || _currentLibrary == null) return;

                foreach (var g in _currentLibrary)
                {
                    if (g == null || string.IsNullOrEmpty(g.Id)) continue;
                    // Only games that got a baseline in UpdateLibrary are compared.
                    if (_diskStates.TryGetValue(g.Id, out var state))
                    {
                        if (!string.IsNullOrEmpty(state.WatchPath) && File.Exists(state.WatchPath))
                        {
                            try
                            {
                                // With a stored time T, a file written at T+4 s is ignored, while
                                // one written at T+6 s is reported. Size is stored but never
                                // compared, so a change in size alone is not reported.
                                var fi = new FileInfo(state.WatchPath);
                                // Check write time difference (buffered by 5 seconds to avoid repeated hits)
                                if (fi.LastWriteTimeUtc > state.LastWriteUtc.AddSeconds(5))
                                {
                                    // Moving the baseline forward keeps the same write from being
                                    // reported again on the next pass.
                                    state.LastWriteUtc = fi.LastWriteTimeUtc;
                                    state.FileSize = fi.Length;
                                    updatedGames.Add(g);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }

            // Notify outside lock
            foreach (var g in updatedGames)
            {
                // Handlers run without _lock held, so slow handlers do not stall watcher events or
                // timers. Each handler's exception is caught and logged, so one failure does not
                // stop the remaining notifications.
                Logger.Info($"LibraryWatcher: Game updated on disk: {g.Title} ({g.Launcher})");
                try
                {
                    GameUpdated?.Invoke(g, "Just updated on disk");
                }
                catch (Exception ex)
                {
                    Logger.Warn("Error notifying GameUpdated: " + ex.Message);
                }
            }

            try
            {
                LibraryChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Warn("Error notifying LibraryChanged: " + ex.Message);
            }
        }

        /// <summary>
        /// _disposed is set before the timers go away, so a callback that is already queued returns
        /// early. Calling Dispose again is harmless, because the fields are nulled and the watcher
        /// list is cleared.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                if (_debounceTimer != null)
                {
                    _debounceTimer.Dispose();
                    _debounceTimer = null;
                }
                if (_pollTimer != null)
                {
                    _pollTimer.Dispose();
                    _pollTimer = null;
                }
                foreach (var w in _watchers)
                {
                    try
                    {
                        w.EnableRaisingEvents = false;
                        w.Dispose();
                    }
                    catch { }
                }
                _watchers.Clear();
            }
        }
    }
}
