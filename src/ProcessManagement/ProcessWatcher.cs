/*
 * Detects when a known game starts or stops by polling the OS process list, and raises GameStarted
 * and GameStopped. UpdateLibrary builds a case-insensitive map from process and executable names
 * to games. Start records the processes already running as a baseline and starts a timer that
 * calls PollProcesses. While no game is current, each poll compares a full process scan with that
 * baseline, passes new names to HandleProcessStarted and stops games whose processes vanished.
 * While a game is current, the poll only asks whether that game's processes still exist. The sets
 * and CurrentGame are guarded by _lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ElneTo.Common;

namespace ElneTo.ProcessManagement {
    public class ProcessWatcher : IDisposable {
        private Timer _pollTimer;
        private List<DetectedGame> _library;
        /// <summary>
        /// Maps each process or executable name to its game. UpdateLibrary rebuilds it whole, and
        /// where two games share a name the one later in the list wins.
        /// </summary>
        private readonly Dictionary<string, DetectedGame> _processToGameMap;
        /// <summary>
        /// Process names from the last full scan, the baseline the next scan is compared with to
        /// find starts and stops.
        /// </summary>
        private readonly HashSet<string> _runningProcesses;

        // Track active game titles to avoid repeated starts for same session
        private readonly HashSet<string> _activeGames;
        /// <summary>
        /// Title to the time GameStarted was last raised for it, read by HandleProcessStarted to
        /// treat a relaunch within 60 seconds as the same session.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastNotifiedTimes;

        /// <summary>
        /// Backing field for CurrentGame. A non-null value switches PollProcesses from the full
        /// scan to the per-game check.
        /// </summary>
        private DetectedGame _currentGame;

        // Events
        public event Action<DetectedGame> GameStarted;
        public event Action<DetectedGame> GameStopped;
        /// <summary>
        /// Both accessors take _lock. Callers that already hold it re-enter without blocking, since
        /// C# locks are reentrant.
        /// </summary>
        public DetectedGame CurrentGame { get { lock(_lock){ return _currentGame; } } private set { lock(_lock){ _currentGame = value; } } }

        private readonly object _lock = new object();

        public ProcessWatcher() {
            _processToGameMap = new Dictionary<string, DetectedGame>(StringComparer.OrdinalIgnoreCase);
            _runningProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _activeGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _lastNotifiedTimes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        }

        /// Called when library is refreshed. Thread-safe.
        public void UpdateLibrary(List<DetectedGame> games) {
            // The map is cleared and rebuilt under the lock so a poll never sees it half built.
            // Null, empty and ProcessFilter-ignored names are left out. Each game is also keyed by
            // its executable's file name without extension, so a path ending in game.exe adds the
            // key game.
            lock (_lock) {
                _library = games;
                _processToGameMap.Clear();
                foreach (var game in games) {
                    foreach (string p in game.ProcessNames) {
                        if (!string.IsNullOrEmpty(p) && !ProcessFilter.IsIgnoredExecutableOrProcess(p))
                            _processToGameMap[p] = game;
                    }
                    if (!string.IsNullOrEmpty(game.ExecutablePath)) {
                        string exe = Path.GetFileNameWithoutExtension(game.ExecutablePath);
                        if (!string.IsNullOrEmpty(exe) && !ProcessFilter.IsIgnoredExecutableOrProcess(exe))
                            _processToGameMap[exe] = game;
                    }
                }
            }
        }

        public void Start() {
            try {
                // Baseline of what ran before watching began, so the first poll does not report
                // long-running processes as game starts. If enumeration throws, the baseline stays
                // empty and the first poll treats every process as new.
                Process[] currentProcs = Process.GetProcesses();
                try {
                    lock (_lock) {
                        // ProcessName throws for a process that exited after enumeration, so that
                        // entry is skipped.
                        foreach (var p in currentProcs) { try { _runningProcesses.Add(p.ProcessName); } catch {} }
                    }
                } finally {
                    // Each Process object holds an OS handle, so all are disposed even if
                    // collecting names failed.
                    foreach (var p in currentProcs) { try { p.Dispose(); } catch {} }
                }
            } catch {}

            // The first tick comes after 5 seconds, then one every 5 seconds until
            // AdjustPollInterval changes the interval.
            int interval = 5000;
            _pollTimer = new Timer(PollProcesses, null, interval, interval);
        }

        private void AdjustPollInterval() {
            try {
                lock (_lock) {
                    // Returns quietly once Stop has cleared the timer.
                    if (_pollTimer == null) return;
                    // The interval is 3 seconds while a game is current and 5 otherwise. Change
                    // resets the due time as well, so the next tick is a full interval from now.
                    int nextInterval = CurrentGame != null ? 3000 : 5000;
                    _pollTimer.Change(nextInterval, nextInterval);
                }
            } catch {}
        }

        /// <summary>
        /// Queries the OS for each of the game's process names, then for its executable name, and
        /// returns true on the first with a live instance. A lookup that throws counts as not
        /// running, and every returned Process is disposed, including on the early return.
        /// </summary>
        private bool IsGameProcessRunning(DetectedGame game) {
            if (game == null) return false;
            foreach (string procName in game.ProcessNames) {
                if (string.IsNullOrEmpty(procName) || ProcessFilter.IsIgnoredExecutableOrProcess(procName)) continue;
                Process[] procs = null;
                try {
                    procs = Process.GetProcessesByName(procName);
                    if (procs != null && procs.Length > 0) {
                        return true;
                    }
                } catch {} finally {
                    if (procs != null) for (int i = 0; i < procs.Length; i++) { try { procs[i].Dispose(); } catch {} }
                }
            }
            if (!string.IsNullOrEmpty(game.ExecutablePath)) {
                string exeName = Path.GetFileNameWithoutExtension(game.ExecutablePath);
                if (!string.IsNullOrEmpty(exeName) && !ProcessFilter.IsIgnoredExecutableOrProcess(exeName)) {
                    Process[] procs = null;
                    try {
                        procs = Process.GetProcessesByName(exeName);
                        if (procs != null && procs.Length > 0) {
                            return true;
                        }
                    } catch {} finally {
                        if (procs != null) for (int i = 0; i < procs.Length; i++) { try { procs[i].Dispose(); } catch {} }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Timer callback. Any exception is caught and logged rather than escaping the timer
        /// thread.
        /// </summary>
        private void PollProcesses(object state) {
            try {
                // Read once, so the unlocked IsGameProcessRunning call works on one fixed game.
                DetectedGame currentGame = CurrentGame;
                if (currentGame != null) {
                    if (IsGameProcessRunning(currentGame)) {
                        return;
                    }
                    
                    lock (_lock) {
                        // Another path may have changed or cleared the current game while the
                        // check ran unlocked. Only the game that was checked is stopped here.
                        if (CurrentGame != currentGame) return;
                        CurrentGame = null;
                        _activeGames.Remove(currentGame.Title);
                        
                        // Its names leave the baseline so that, on a relaunch, the next full scan
                        // sees them as new and calls HandleProcessStarted.
                        foreach (string p in currentGame.ProcessNames) {
                            if (!string.IsNullOrEmpty(p)) _runningProcesses.Remove(p);
                        }
                        if (!string.IsNullOrEmpty(currentGame.ExecutablePath)) {
                            _runningProcesses.Remove(Path.GetFileNameWithoutExtension(currentGame.ExecutablePath));
                        }
                        AdjustPollInterval();
                    }
                    // Raised after the lock is released. The full scan waits for the next tick,
                    // now at the 5-second interval.
                    TriggerGameStopped(currentGame);
                    return;
                }

                // Full scan of all live process names except those ProcessFilter ignores. A
                // process that exits mid-enumeration is skipped.
                var currentRunning = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Process[] procs = Process.GetProcesses();
                try {
                    for (int i = 0; i < procs.Length; i++) {
                        try {
                            string name = procs[i].ProcessName;
                            if (!ProcessFilter.IsIgnoredExecutableOrProcess(name)) {
                                currentRunning.Add(name);
                            }
                        } catch {}
                    }
                } finally {
                    for (int i = 0; i < procs.Length; i++) {
                        try { procs[i].Dispose(); } catch {}
                    }
                }

                // Names missing from the baseline are new. The lock is released before each
                // HandleProcessStarted call, because that method raises GameStarted outside the
                // lock.
                foreach (var name in currentRunning) {
                    bool wasRunning = false;
                    lock (_lock) { wasRunning = _runningProcesses.Contains(name); }
                    if (!wasRunning) {
                        HandleProcessStarted(name);
                    }
                }

                lock (_lock) {
                    // Names in the baseline but absent from this scan have stopped. They are
                    // collected first because the set cannot be changed while it is being
                    // enumerated.
                    var stoppedProcesses = new List<string>();
                    foreach (var name in _runningProcesses) {
                        if (!currentRunning.Contains(name)) {
                            stoppedProcesses.Add(name);
                        }
                    }
                    
                    foreach (var name in stoppedProcesses) {
                        _runningProcesses.Remove(name);
                        
                        DetectedGame stoppedGame;
                        // The first vanished name mapped to an active game ends that game: its
                        // title leaves _activeGames, it stops being current, and GameStopped is
                        // raised. Later vanished names of the same game find the title gone and
                        // raise nothing.
                        if (_processToGameMap.TryGetValue(name, out stoppedGame)) {
                            if (_activeGames.Contains(stoppedGame.Title)) {
                                _activeGames.Remove(stoppedGame.Title);
                                if (CurrentGame != null && CurrentGame.Title == stoppedGame.Title) {
                                    CurrentGame = null;
                                }
                                TriggerGameStopped(stoppedGame);
                            }
                        }
                    }

                    // Ensure current game is actually running by checking if ANY of its ProcessNames are running
                    if (CurrentGame != null) {
                        // This is checked against this scan's names, not a new OS query. The
                        // executable name is tried only when no process name matched.
                        bool anyRunning = false;
                        foreach (string p in CurrentGame.ProcessNames) {
                            if (!string.IsNullOrEmpty(p) && currentRunning.Contains(p)) {
                                anyRunning = true;
                                break;
                            }
                        }
                        if (!anyRunning && !string.IsNullOrEmpty(CurrentGame.ExecutablePath)) {
                            string exe = Path.GetFileNameWithoutExtension(CurrentGame.ExecutablePath);
                            if (!string.IsNullOrEmpty(exe) && currentRunning.Contains(exe)) {
                                anyRunning = true;
                            }
                        }
                        if (!anyRunning) {
                            var oldGame = CurrentGame;
                            CurrentGame = null;
                            _activeGames.Remove(oldGame.Title);
                            TriggerGameStopped(oldGame);
                        }
                    }

                    // The baseline becomes exactly this scan, which also replaces names
                    // HandleProcessStarted added one by one. The interval is then set for whether
                    // a game is now current.
                    _runningProcesses.Clear();
                    foreach (var p in currentRunning) _runningProcesses.Add(p);
                    AdjustPollInterval();
                }
            } catch (Exception ex) {
                Logger.Warn("Error in PollProcesses: " + ex.Message);
            }
        }

        private void HandleProcessStarted(string processName) {
            // Records the name whatever happens. Only a name that maps to a game whose title is
            // not active makes that game current. GameStarted is raised after the lock is
            // released.
            if (string.IsNullOrEmpty(processName) || ProcessFilter.IsIgnoredExecutableOrProcess(processName)) return;

            DetectedGame matchedGame = null;
            bool sameSession = false;

            lock (_lock) {
                _runningProcesses.Add(processName);

                if (!_processToGameMap.TryGetValue(processName, out matchedGame)) {
                    return;
                }

                if (_activeGames.Contains(matchedGame.Title)) {
                    return;
                }

                DateTime lastTime;
                if (_lastNotifiedTimes.TryGetValue(matchedGame.Title, out lastTime)) {
                    // Example: a start raised at time T and a relaunch seen at T+40s gives 40 <
                    // 60, so no GameStarted is raised. The stored time stays at T, so a relaunch
                    // at T+70s counts as a new start.
                    if ((DateTime.Now - lastTime).TotalSeconds < 60) {
                        // A relaunch this soon goes on as the same session: watched, but not started again.
                        sameSession = true;
                    }
                }

                // The game is marked active and made current even in the same session, so its
                // later exit is still detected and GameStopped is still raised.
                _activeGames.Add(matchedGame.Title);
                if (!sameSession)
                    _lastNotifiedTimes[matchedGame.Title] = DateTime.Now;
                CurrentGame = matchedGame;
                AdjustPollInterval();
            }

            if (!sameSession)
                TriggerGameStarted(matchedGame);
        }

        private void TriggerGameStarted(DetectedGame game) {
            Logger.Info(string.Format("ProcessWatcher: Game STARTED -> {0} ({1})", game.Title, game.Launcher));
            // The handler is copied to a local so an unsubscribe between the check and the call
            // cannot null it. A throwing handler is logged and swallowed so polling carries on.
            var handler = GameStarted;
            if (handler != null) {
                try { handler(game); }
                catch (Exception ex) { Logger.Error("Error in GameStarted handler", ex); }
            }
        }

        private void TriggerGameStopped(DetectedGame game) {
            Logger.Info(string.Format("ProcessWatcher: Game STOPPED -> {0}", game.Title));
            // Same pattern as TriggerGameStarted, here for GameStopped.
            var handler = GameStopped;
            if (handler != null) {
                try { handler(game); }
                catch (Exception ex) { Logger.Error("Error in GameStopped handler", ex); }
            }
        }

        public void Stop() {
            // Clearing the field makes a later AdjustPollInterval return without touching the
            // disposed timer. A later Start creates a new timer.
            if (_pollTimer != null) {
                try { _pollTimer.Dispose(); } catch {}
                _pollTimer = null;
            }
        }

        public void Dispose() { Stop(); }
    }
}
