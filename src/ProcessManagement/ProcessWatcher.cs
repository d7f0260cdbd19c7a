namespace ElneTo.ProcessManagement {
    public class ProcessWatcher : System.IDisposable {
        private System.Threading.Timer _pollTimer;
        private System.Collections.Generic.List<ElneTo.Common.DetectedGame> _library;
        private readonly System.Collections.Generic.Dictionary<string, ElneTo.Common.DetectedGame> _processToGameMap;
        private readonly System.Collections.Generic.HashSet<string> _runningProcesses;

        // Track active game titles to avoid repeated starts for same session
        private readonly System.Collections.Generic.HashSet<string> _activeGames;
        private readonly System.Collections.Generic.Dictionary<string, System.DateTime> _lastNotifiedTimes;

        private ElneTo.Common.DetectedGame _currentGame;

        // Events
        public event System.Action<ElneTo.Common.DetectedGame> GameStarted;
        public event System.Action<ElneTo.Common.DetectedGame> GameStopped;
        public ElneTo.Common.DetectedGame CurrentGame { get { lock(_lock){ return _currentGame; } } private set { lock(_lock){ _currentGame = value; } } }

        private readonly object _lock = new object();

        public ProcessWatcher() {
            _processToGameMap = new System.Collections.Generic.Dictionary<string, ElneTo.Common.DetectedGame>(System.StringComparer.OrdinalIgnoreCase);
            _runningProcesses = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            _activeGames = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            _lastNotifiedTimes = new System.Collections.Generic.Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
        }

        /// Called when library is refreshed. Thread-safe.
        public void UpdateLibrary(System.Collections.Generic.List<ElneTo.Common.DetectedGame> games) {
            lock (_lock) {
                _library = games;
                _processToGameMap.Clear();
                foreach (var game in games) {
                    foreach (string p in game.ProcessNames) {
                        if (!string.IsNullOrEmpty(p) && !ElneTo.Common.ProcessFilter.IsIgnoredExecutableOrProcess(p))
                            _processToGameMap[p] = game;
                    }
                    if (!string.IsNullOrEmpty(game.ExecutablePath)) {
                        string exe = System.IO.Path.GetFileNameWithoutExtension(game.ExecutablePath);
                        if (!string.IsNullOrEmpty(exe) && !ElneTo.Common.ProcessFilter.IsIgnoredExecutableOrProcess(exe))
                            _processToGameMap[exe] = game;
                    }
                }
            }
        }

        public void Start() {
            try {
                System.Diagnostics.Process[] currentProcs = System.Diagnostics.Process.GetProcesses();
                try {
                    lock (_lock) {
                        foreach (var p in currentProcs) { try { _runningProcesses.Add(p.ProcessName); } catch {} }
                    }
                } finally {
                    foreach (var p in currentProcs) { try { p.Dispose(); } catch {} }
                }
            } catch {}

            int interval = 5000;
            _pollTimer = new System.Threading.Timer(PollProcesses, null, interval, interval);
        }

        private void AdjustPollInterval() {
            try {
                lock (_lock) {
                    if (_pollTimer == null) return;
                    int nextInterval = CurrentGame != null ? 3000 : 5000;
                    _pollTimer.Change(nextInterval, nextInterval);
                }
            } catch {}
        }

        private bool IsGameProcessRunning(ElneTo.Common.DetectedGame game) {
            if (game == null) return false;
            foreach (string procName in game.ProcessNames) {
                if (string.IsNullOrEmpty(procName) || ElneTo.Common.ProcessFilter.IsIgnoredExecutableOrProcess(procName)) continue;
                System.Diagnostics.Process[] procs = null;
                try {
                    procs = System.Diagnostics.Process.GetProcessesByName(procName);
                    if (procs != null && procs.Length > 0) {
                        return true;
                    }
                } catch {} finally {
                    if (procs != null) for (int i = 0; i < procs.Length; i++) { try { procs[i].Dispose(); } catch {} }
                }
            }
            if (!string.IsNullOrEmpty(game.ExecutablePath)) {
                string exeName = System.IO.Path.GetFileNameWithoutExtension(game.ExecutablePath);
                if (!string.IsNullOrEmpty(exeName) && !ElneTo.Common.ProcessFilter.IsIgnoredExecutableOrProcess(exeName)) {
                    System.Diagnostics.Process[] procs = null;
                    try {
                        procs = System.Diagnostics.Process.GetProcessesByName(exeName);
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

        private void PollProcesses(object state) {
            try {
                ElneTo.Common.DetectedGame currentGame = CurrentGame;
                if (currentGame != null) {
                    if (IsGameProcessRunning(currentGame)) {
                        return;
                    }
                    
                    lock (_lock) {
                        if (CurrentGame != currentGame) return;
                        CurrentGame = null;
                        _activeGames.Remove(currentGame.Title);
                        
                        foreach (string p in currentGame.ProcessNames) {
                            if (!string.IsNullOrEmpty(p)) _runningProcesses.Remove(p);
                        }
                        if (!string.IsNullOrEmpty(currentGame.ExecutablePath)) {
                            _runningProcesses.Remove(System.IO.Path.GetFileNameWithoutExtension(currentGame.ExecutablePath));
                        }
                        AdjustPollInterval();
                    }
                    TriggerGameStopped(currentGame);
                    return;
                }

                var currentRunning = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcesses();
                try {
                    for (int i = 0; i < procs.Length; i++) {
                        try {
                            string name = procs[i].ProcessName;
                            if (!ElneTo.Common.ProcessFilter.IsIgnoredExecutableOrProcess(name)) {
                                currentRunning.Add(name);
                            }
                        } catch {}
                    }
                } finally {
                    for (int i = 0; i < procs.Length; i++) {
                        try { procs[i].Dispose(); } catch {}
                    }
                }

                foreach (var name in currentRunning) {
                    bool wasRunning = false;
                    lock (_lock) { wasRunning = _runningProcesses.Contains(name); }
                    if (!wasRunning) {
                        HandleProcessStarted(name);
                    }
                }

                lock (_lock) {
                    var stoppedProcesses = new System.Collections.Generic.List<string>();
                    foreach (var name in _runningProcesses) {
                        if (!currentRunning.Contains(name)) {
                            stoppedProcesses.Add(name);
                        }
                    }
                    
                    foreach (var name in stoppedProcesses) {
                        _runningProcesses.Remove(name);
                        
                        ElneTo.Common.DetectedGame stoppedGame;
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
                        bool anyRunning = false;
                        foreach (string p in CurrentGame.ProcessNames) {
                            if (!string.IsNullOrEmpty(p) && currentRunning.Contains(p)) {
                                anyRunning = true;
                                break;
                            }
                        }
                        if (!anyRunning && !string.IsNullOrEmpty(CurrentGame.ExecutablePath)) {
                            string exe = System.IO.Path.GetFileNameWithoutExtension(CurrentGame.ExecutablePath);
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

                    _runningProcesses.Clear();
                    foreach (var p in currentRunning) _runningProcesses.Add(p);
                    AdjustPollInterval();
                }
            } catch (System.Exception ex) {
                ElneTo.Common.Logger.Warn("Error in PollProcesses: " + ex.Message);
            }
        }

        private void HandleProcessStarted(string processName) {
            if (string.IsNullOrEmpty(processName) || ElneTo.Common.ProcessFilter.IsIgnoredExecutableOrProcess(processName)) return;

            ElneTo.Common.DetectedGame matchedGame = null;
            bool sameSession = false;

            lock (_lock) {
                _runningProcesses.Add(processName);

                if (!_processToGameMap.TryGetValue(processName, out matchedGame)) {
                    return;
                }

                if (_activeGames.Contains(matchedGame.Title)) {
                    return;
                }

                System.DateTime lastTime;
                if (_lastNotifiedTimes.TryGetValue(matchedGame.Title, out lastTime)) {
                    if ((System.DateTime.Now - lastTime).TotalSeconds < 60) {
                        // A relaunch this soon goes on as the same session: watched, but not started again.
                        sameSession = true;
                    }
                }

                _activeGames.Add(matchedGame.Title);
                if (!sameSession)
                    _lastNotifiedTimes[matchedGame.Title] = System.DateTime.Now;
                CurrentGame = matchedGame;
                AdjustPollInterval();
            }

            if (!sameSession)
                TriggerGameStarted(matchedGame);
        }

        private void TriggerGameStarted(ElneTo.Common.DetectedGame game) {
            ElneTo.Common.Logger.Info(string.Format("ProcessWatcher: Game STARTED -> {0} ({1})", game.Title, game.Launcher));
            var handler = GameStarted;
            if (handler != null) {
                try { handler(game); }
                catch (System.Exception ex) { ElneTo.Common.Logger.Error("Error in GameStarted handler", ex); }
            }
        }

        private void TriggerGameStopped(ElneTo.Common.DetectedGame game) {
            ElneTo.Common.Logger.Info(string.Format("ProcessWatcher: Game STOPPED -> {0}", game.Title));
            var handler = GameStopped;
            if (handler != null) {
                try { handler(game); }
                catch (System.Exception ex) { ElneTo.Common.Logger.Error("Error in GameStopped handler", ex); }
            }
        }

        public void Stop() {
            if (_pollTimer != null) {
                try { _pollTimer.Dispose(); } catch {}
                _pollTimer = null;
            }
        }

        public void Dispose() { Stop(); }
    }
}
