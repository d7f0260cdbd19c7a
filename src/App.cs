/*
 * Runs the tray companion as a Windows Forms application context. It loads settings and the saved
 * game library, wires the process, library and news watchers to UI refreshes, and owns the popups
 * and windows it creates. Background work (library scans with site sync, hardware scans, sign-in
 * polling and update checks) runs on thread-pool threads and returns through OnUi, which marshals
 * onto the thread that built the hidden control. The library and per-session digests sit behind
 * one lock, and volatile flags keep scans, hardware scans and update checks from overlapping.
 * RefreshUi is the single fan-out point that pushes state to the tray and the open windows, and
 * most state changes end by calling it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

using ElneTo.Common;
using ElneTo.Config;
using ElneTo.Network;
using ElneTo.Protocol;
using ElneTo.ProcessManagement;
using ElneTo.Scanner;
using ElneTo.Setup;
using ElneTo.UI;

namespace ElneTo
{
    /// <summary>
    /// Publishes itself through Instance in the constructor, so static helpers such as
    /// BuildGamesList can reach the live config and session digests.
    /// </summary>
    public class App : ApplicationContext
    {
        public readonly ConfigManager Config;
        public readonly SiteApiClient Client;
        public readonly NewsCache News;

        private readonly GameDetector _detector;
        private readonly ProcessWatcher _watcher;
        private readonly LibraryWatcher _libraryWatcher;
        /// <summary>
        /// Hidden control created in the constructor; its handle ties InvokeRequired and
        /// BeginInvoke to the constructing thread, which is how OnUi finds the UI thread.
        /// </summary>
        private readonly Control _ui;
        private readonly TrayController _tray;

        /// <summary>
        /// Stay null when the WebView2 runtime is missing; ShowToast checks for that, and the Show
        /// methods check _webViewOk before touching the flyout.
        /// </summary>
        private FlyoutWindow _flyout;
        private ToastWindow _toast;
        /// <summary>
        /// Created on first use and set back to null by their FormClosed handlers, so a closed
        /// window is rebuilt on the next Show call.
        /// </summary>
        private SettingsWindow _settings;
        private DigestWindow _digest;
        private MainWindow _main;
        private WelcomeWindow _welcome;

        /// <summary>
        /// Thread-pool timers, so their callbacks never run on the UI thread and must go through
        /// OnUi for anything visual.
        /// </summary>
        private System.Threading.Timer _rescanTimer;
        private System.Threading.Timer _updateTimer;
        /// <summary>
        /// Text returned by UpdateStatus; null means the default "You're on version" line.
        /// </summary>
        private volatile string _updateStatus;
        private volatile bool _updating;
        /// <summary>
        /// Installer path found by CheckForUpdate and held until ApplyPendingUpdate sees no game
        /// running; cleared just before the installer is started.
        /// </summary>
        private string _pendingUpdateSetup;

        /// <summary>
        /// Replaced wholesale by each scan under _lock; readers take a copy through Library instead
        /// of touching this list.
        /// </summary>
        private List<DetectedGame> _library = new List<DetectedGame>();
        /// <summary>
        /// Digests captured when a game started, keyed by title ignoring case; GetDigest prefers
        /// them over cached news until a News.Changed event clears them.
        /// </summary>
        private readonly Dictionary<string, GameDigest> _sessionDigests = new Dictionary<string, GameDigest>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _library and _sessionDigests, and makes the check-and-set of _syncing in
        /// StartScan a single step.
        /// </summary>
        private readonly object _lock = new object();
        private volatile bool _syncing;
        /// <summary>
        /// Set when an announcement had to wait (fullscreen, or outside the overlay scope); fed to
        /// the tray badge and cleared when the flyout is toggled or everything is marked read.
        /// </summary>
        private volatile bool _attention;
        private readonly bool _webViewOk;
        /// <summary>
        /// Unix milliseconds of the last hardware-scan link that produced a prompt;
        /// HandleHardwareScanLink uses it for a one-minute throttle.
        /// </summary>
        private long _lastHardwareScanRequestMs;
        private volatile bool _hardwareScanning;
        /// <summary>
        /// Keeps MaybePromptHardwareScan from arming a second timer while one is already waiting to
        /// fire.
        /// </summary>
        private bool _hardwarePromptQueued;
        /// <summary>
        /// Starts with a single default entry and is replaced only by non-empty lists from the
        /// site; StartOAuthLogin checks the chosen provider against it.
        /// </summary>
        private volatile List<string> _oauthProviders = new List<string> { "steam" };
        /// <summary>
        /// Times at which overlay cards were shown; PopupMode drops entries older than an hour, so
        /// the count left is the per-hour total. Locked on itself, not on _lock.
        /// </summary>
        private readonly Queue<DateTime> _overlayShown = new Queue<DateTime>();
        /// <summary>
        /// Replaced as a whole by CheckGameUpdates; readers use PendingUpdates or FindPendingUpdate
        /// on whichever list is current.
        /// </summary>
        private volatile List<PendingUpdate> _pendingUpdates = new List<PendingUpdate>();
        /// <summary>
        /// CheckGameUpdates does nothing until the first scan has finished, so update detection
        /// waits for a freshly scanned library.
        /// </summary>
        private volatile bool _scannedOnce;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked so only one update check runs at a time.
        /// </summary>
        private int _checkingUpdates;

        public static App Instance { get; private set; }
        public static string Version
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }

        /// <summary>
        /// Order matters here: Instance and the marshaling control come first because later steps
        /// and event handlers reach OnUi and static helpers, handlers are attached before the
        /// watchers and news cache start so early events are not missed, and the first scan is
        /// queued only once the objects it uses exist.
        /// </summary>
        public App(bool startedWithWindows, bool justUpdated)
        {
            Instance = this;
            _ui = new Control();
            _ui.CreateControl();

            Config = new ConfigManager();
            AppConfig cfg = Config.Current;
            // The saved flag is overwritten with what is actually registered, so the registration
            // decides, not the config file.
            cfg.LaunchOnStartup = ConfigManager.IsStartupRegistered();

            // On a first run, while the welcome is not done, launching with Windows is switched on
            // by default.
            if (!cfg.WelcomeDone && !cfg.LaunchOnStartup)
            {
                Config.SetLaunchOnStartup(true);
                cfg.LaunchOnStartup = true;
            }

            if (cfg.LaunchOnStartup)
            {
                Config.SetLaunchOnStartup(true);
            }

            // Zero means the marker was never set: seed it three days back, 3 × 24 × 60 × 60 ×
            // 1000 = 259,200,000 ms before now, so older headlines start out behind the marker.
            if (cfg.HeadlinesSeenUpTo == 0)
            {
                cfg.HeadlinesSeenUpTo = NowMs() - (3L * 24 * 60 * 60 * 1000);
                Config.Save();
            }

            // Registers the link protocol again when it is not tied to this executable, unless the
            // user turned protocol handling off.
            if (!cfg.ProtocolDisabled && !ProtocolManager.IsRegisteredToThisExe())
            {
                ProtocolManager.RegisterProtocol();
            }

            // The last saved library lets the watchers and news cache work with known games before
            // the first scan finishes.
            _library = LibraryStore.Load(Config.DataFolder);
            SteamArt.Init(Config.DataFolder);

            Client = new SiteApiClient();
            News = new NewsCache(Config, Client);
            News.SetLibrary(_library);
            // Multicast handlers run in subscription order: session digests are dropped first,
            // then the UI refreshes and game updates are rechecked against the new news.
            News.Changed += ClearSessionDigests;
            News.Changed += RefreshUi;
            News.Changed += CheckGameUpdates;

            _detector = new GameDetector();
            _watcher = new ProcessWatcher();
            _watcher.UpdateLibrary(_library);
            _watcher.GameStarted += g => OnGameStarted(g);
            // When a game stops, an installer held back during play may now run, and pending
            // updates are rechecked.
            _watcher.GameStopped += g => { RefreshUi(); OnUi(ApplyPendingUpdate); CheckGameUpdates(); };

            _libraryWatcher = new LibraryWatcher();
            _libraryWatcher.GameUpdated += OnGameUpdatedOnDisk;
            _libraryWatcher.LibraryChanged += OnLibraryChangedDetected;
            _libraryWatcher.Start(_library, cfg.CustomScanFolders);

            _tray = new TrayController(this);

            // WebView2 presence is checked once here; without it no flyout or toast window exists
            // and window requests that check _webViewOk fall back to the download prompt.
            _webViewOk = WebHost.RuntimeVersion() != null;
            if (_webViewOk)
            {
                _flyout = new FlyoutWindow();
                _flyout.Prewarm();
                _toast = new ToastWindow();
                _toast.Prewarm();
            }
            else
            {
                Logger.Warn("Microsoft Edge WebView2 Runtime is missing.");
                PromptForWebView2();
            }

            // Windows theme and colour changes trigger a UI refresh; the handler is removed again
            // in Dispose.
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            // Requests from another launch of the app (links, show, quit, open commands) arrive
            // through OnBridgeMessage.
            InstanceBridge.Listen(OnBridgeMessage);

            _watcher.Start();
            News.Start();

            // Without WebView2 the welcome is skipped and WelcomeDone stays false, so it is
            // offered again on the next start.
            if (!cfg.WelcomeDone && _webViewOk)
            {
                ShowWelcome();
            }

            LoadOAuthProviders();
            // The first scan is queued right away on a pool thread; the timer below repeats it
            // every six hours.
            StartScan(false);

            // If a tick lands while a scan is running, StartScan's _syncing check turns it into a
            // no-op.
            _rescanTimer = new System.Threading.Timer(delegate(object s) { StartScan(false); },
                null, TimeSpan.FromHours(6), TimeSpan.FromHours(6));

            // First check two minutes after start, then every twelve hours; CheckForUpdate itself
            // returns early when AutoUpdate is off.
            _updateTimer = new System.Threading.Timer(delegate(object s) { CheckForUpdate(false); },
                null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(12));

            if (justUpdated)
            {
                ShowToast(new ToastSpec
                {
                    Kicker = "Updated",
                    Tone = "ok",
                    Title = "ElneTo Companion " + Version,
                    Line = "You're on the newest version.",
                    Seconds = 6
                });
            }

            RefreshUi();
            Logger.Info("ElneTo Companion " + Version + " is running" +
                        (startedWithWindows ? " (started with Windows)." : "."));
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while a scan swaps in a new
        /// list.
        /// </summary>
        public List<DetectedGame> Library
        {
            get { lock (_lock) { return new List<DetectedGame>(_library); } }
        }

        public bool Syncing
        {
            get { return _syncing; }
        }

        public DetectedGame CurrentGame
        {
            get { return _watcher.CurrentGame; }
        }

        public string ThemeName()
        {
            if (Config.Current.Theme == "system" && Native.WindowsUsesLightTheme())
            {
                return "light";
            }
            return "dark";
        }

        /// <summary>
        /// Three states for the UI: none when unpaired, revoked when the last sync failed with a
        /// revoked token, and ok otherwise, including after other sync errors.
        /// </summary>
        public string PairState()
        {
            AppConfig cfg = Config.Current;
            if (!cfg.IsPaired)
            {
                return "none";
            }
            if (cfg.LastSyncError == "token_revoked")
            {
                return "revoked";
            }
            return "ok";
        }

        /// <summary>
        /// Runs the action on the UI thread: directly when already there, otherwise queued with
        /// BeginInvoke without waiting for it. After the control is disposed actions are dropped,
        /// and exceptions from BeginInvoke, such as when the handle is gone during shutdown, are
        /// swallowed.
        /// </summary>
        public void OnUi(Action a)
        {
            if (_ui.IsDisposed)
            {
                return;
            }
            if (_ui.InvokeRequired)
            {
                try { _ui.BeginInvoke(a); } catch { }
            }
            else
            {
                a();
            }
        }

        /// <summary>
        /// Unix epoch milliseconds in UTC, the unit used for read markers, theme stamps, news
        /// timestamps and throttles.
        /// </summary>
        private static long NowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// A null time maps to 0. ToUniversalTime treats an unspecified kind as local time, so
        /// local and unspecified values both shift by the local offset.
        /// </summary>
        public static long ToMs(DateTime? dt)
        {
            if (!dt.HasValue)
            {
                return 0;
            }
            return (long)(dt.Value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Callable from any thread. On the UI thread it recomputes the unread count and badge,
        /// then asks each open window to pull fresh state. The tray's third flag is true only when
        /// paired and PairState is not ok, which by PairState's rules means revoked.
        /// </summary>
        public void RefreshUi()
        {
            OnUi(delegate
            {
                int unread = News.UnreadCount();
                _tray.Update(unread, _attention, PairState() != "ok" && Config.Current.IsPaired);
                if (_flyout != null) { _flyout.PushState(); }
                if (_settings != null && !_settings.IsDisposed) { _settings.PushState(); }
                if (_digest != null && !_digest.IsDisposed) { _digest.PushState(); }
                if (_main != null && !_main.IsDisposed) { _main.PushState(); }
                if (_welcome != null && !_welcome.IsDisposed) { _welcome.PushState(); }
            });
        }

        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category == UserPreferenceCategory.General || e.Category == UserPreferenceCategory.Color)
            {
                RefreshUi();
            }
        }

        /// <summary>
        /// One scan at a time: the check and set of _syncing happen together under _lock, and a
        /// request made while scanning is dropped, not queued. userInitiated forces a site sync
        /// when paired and decides whether a result toast appears.
        /// </summary>
        public void StartScan(bool userInitiated)
        {
            lock (_lock)
            {
                if (_syncing)
                {
                    return;
                }
                _syncing = true;
            }
            RefreshUi();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _) { RunScan(userInitiated); });
        }

        /// <summary>
        /// Runs on a pool thread. Detects games, removes ignored titles, publishes the new list to
        /// the store, watchers and news cache, then syncs when paired. The finally clears _syncing
        /// and marks the first scan done before news is refreshed and the UI told, so both see the
        /// finished state even after an exception.
        /// </summary>
        private void RunScan(bool userInitiated)
        {
            SyncResponse resp = null;
            int found = 0;
            try
            {
                AppConfig cfg = Config.Current;
                List<DetectedGame> games = _detector.DetectAllGames(cfg.CustomScanFolders, cfg.IsLauncherEnabled);

                if (cfg.IgnoredGames != null && cfg.IgnoredGames.Count > 0)
                {
                    games.RemoveAll(delegate(DetectedGame g)
                    {
                        return cfg.IsGameIgnored(g.Title);
                    });
                }

                found = games.Count;

                // Swapped under the lock; copies already handed out by Library keep the old list.
                lock (_lock)
                {
                    _library = games;
                }
                LibraryStore.Save(Config.DataFolder, games);
                _watcher.UpdateLibrary(games);
                _libraryWatcher.UpdateLibrary(games);
                News.SetLibrary(games);

                cfg.LastScanTime = DateTime.Now;
                Config.Save();

                // Example with AutoSync on: same hash and a successful sync 10 hours ago means no
                // send; the same case 25 hours ago, or any case after a failed sync, sends. A
                // user-initiated scan sends whenever paired.
                if (cfg.IsPaired)
                {
                    string hash = LibraryHash(games);
                    bool changed = hash != cfg.LastSyncHash;
                    bool overdue = !cfg.LastSyncAt.HasValue || (DateTime.Now - cfg.LastSyncAt.Value) > TimeSpan.FromHours(24)
                                   || !cfg.LastSyncOk;
                    if (userInitiated || (cfg.AutoSync && (changed || overdue)))
                    {
                        // Last-played times are copied from config at send time so the site
                        // receives the newest values.
                        foreach (DetectedGame g in games) g.LastPlayed = cfg.GetLastPlayed(g.Title);
                        resp = Client.SyncGames(cfg.SiteUrl, cfg.Token, games, cfg.ColorTheme, cfg.FontId, cfg.ThemeUpdatedAt);
                        // Config.RecordSync is handed the outcome whether or not it succeeded.
                        Config.RecordSync(resp);
                        if (resp.Ok)
                        {
                            // The hash is stored only on success, so after a failure the next scan
                            // sees a changed or overdue library and tries again.
                            cfg.LastSyncHash = hash;
                            // The site's theme is taken only when its timestamp is newer than the
                            // local one, the same rule SyncThemeWithSite applies.
                            if (!string.IsNullOrEmpty(resp.ColorTheme) && resp.ThemeUpdatedAt > cfg.ThemeUpdatedAt)
                            {
                                cfg.ColorTheme = resp.ColorTheme;
                                if (!string.IsNullOrEmpty(resp.FontId))
                                {
                                    cfg.FontId = resp.FontId;
                                }
                                cfg.ThemeUpdatedAt = resp.ThemeUpdatedAt;
                            }
                            Config.Save();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure leaves resp null, which ReportScan treats as nothing having been sent.
                Logger.Error("Scan failed", ex);
            }
            finally
            {
                _syncing = false;
                _scannedOnce = true;
            }

            // News is force-refreshed after every scan, including failed ones, so newly found
            // titles get their news.
            News.Refresh(true);
            RefreshUi();

            if (userInitiated)
            {
                OnUi(delegate { ReportScan(resp, found); });
            }

            // The one-time hardware prompt is considered after each scan, on the UI thread.
            OnUi(MaybePromptHardwareScan);
        }

        /// <summary>
        /// Picks the newest story from the last two days, or up to an hour ahead, whose title plus
        /// summary names a maintenance phrase, then appends the first date or time phrase found.
        /// Example: a story one hour old titled "Scheduled maintenance on Mar 5th" yields "Servers:
        /// maintenance announced (Mar 5th)". A null list or no match gives null.
        /// </summary>
        public static string MaintenanceLine(IEnumerable<NewsStory> stories, long nowMs)
        {
            if (stories == null)
            {
                return null;
            }
            NewsStory best = null;
            foreach (NewsStory s in stories)
            {
                // Stories without a positive timestamp cannot be placed in the window and are
                // skipped.
                if (s == null || s.Timestamp <= 0)
                {
                    continue;
                }
                long age = nowMs - s.Timestamp;
                // Allowed age runs from -3,600,000 ms (an hour ahead) to 172,800,000 ms (two days
                // old).
                if (age > 2L * 24 * 60 * 60 * 1000 || age < -(60L * 60 * 1000))
                {
                    continue;
                }
                string text = ((s.Title ?? "") + " " + (s.Summary ?? "")).Trim();
                if (!MaintenanceWords.IsMatch(text))
                {
                    continue;
                }
                if (best == null || s.Timestamp > best.Timestamp)
                {
                    best = s;
                }
            }
            if (best == null)
            {
                return null;
            }
            Match when = MaintenanceWhen.Match(((best.Title ?? "") + " " + (best.Summary ?? "")).Trim());
            return "Servers: maintenance announced" + (when.Success ? " (" + when.Groups[1].Value.Trim() + ")" : "");
        }

        public bool HardwareScanning
        {
            get { return _hardwareScanning; }
        }

        /// <summary>
        /// Runs on the UI thread, queued by RunScan. Asks only once and only after the welcome is
        /// done, 15 seconds after the scan; a Windows Forms timer is used so the tick also fires on
        /// the UI thread.
        /// </summary>
        private void MaybePromptHardwareScan()
        {
            AppConfig cfg = Config.Current;
            if (cfg.HardwarePromptDone || _hardwarePromptQueued || !cfg.WelcomeDone)
            {
                return;
            }
            _hardwarePromptQueued = true;
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 15000;
            t.Tick += delegate(object s, EventArgs e)
            {
                // Stopped and disposed on the first tick so the timer fires exactly once.
                t.Stop();
                t.Dispose();
                // While a fullscreen app is busy the prompt is not marked done; resetting the
                // queue flag lets the next scan try again.
                if (Config.Current.HardwarePromptDone || Native.IsFullScreenBusy())
                {
                    _hardwarePromptQueued = false;
                    return;
                }
                // Marked done before the toast is shown, so dismissing or ignoring it still counts
                // as the one ask.
                Config.Current.HardwarePromptDone = true;
                Config.Save();
                ShowToast(new ToastSpec
                {
                    Kicker = "Driver news",
                    Seconds = 20,
                    Title = "Show news for your drivers?",
                    Line = "One quick look at which brands your PC uses (graphics, mouse, monitor…). Only once, never in the background.",
                    Buttons =
                    {
                        new ToastButton("scan", "Scan", "scan"),
                        new ToastButton("no", "No thanks", "close")
                    },
                    OnButton = delegate(string id)
                    {
                        if (id == "scan")
                        {
                            StartHardwareScan(true);
                        }
                    }
                });
            };
            t.Start();
        }

        /// <summary>
        /// The flag turns a second request into a no-op while a scan runs. Results replace the
        /// stored brands, encoded devices and scan time and also mark the prompt done. With
        /// openSite the driver news page opens afterwards on the UI thread, even when the scan
        /// failed, using whatever was stored before.
        /// </summary>
        public void StartHardwareScan(bool openSite)
        {
            if (_hardwareScanning)
            {
                return;
            }
            _hardwareScanning = true;
            RefreshUi();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    List<Scanner.HardwareDevice> found = Scanner.HardwareScanner.Scan();
                    AppConfig cfg = Config.Current;
                    cfg.HardwareBrands = Scanner.HardwareScanner.BrandsOf(found);
                    cfg.HardwareDevices = found.ConvertAll(delegate(Scanner.HardwareDevice d) { return d.Encode(); });
                    cfg.HardwareScannedAt = DateTime.Now;
                    cfg.HardwarePromptDone = true;
                    Config.Save();
                }
                catch (Exception ex)
                {
                    Logger.Error("Hardware scan failed", ex);
                }
                finally
                {
                    _hardwareScanning = false;
                }
                RefreshUi();
                if (openSite)
                {
                    OnUi(delegate { OpenDriverNews(); });
                }
            });
        }

        /// <summary>
        /// Prefers the per-device link; falls back to the brand link, which may carry an empty
        /// list, when no devices were stored.
        /// </summary>
        public void OpenDriverNews()
        {
            AppConfig cfg = Config.Current;
            if (cfg.HardwareDevices != null && cfg.HardwareDevices.Count > 0)
            {
                WebWindow.OpenWebLink(DeviceNewsUrl(cfg.SiteUrl, cfg.HardwareDevices));
                return;
            }
            WebWindow.OpenWebLink(DriverNewsUrl(cfg.SiteUrl, cfg.HardwareBrands));
        }

        /// <summary>
        /// Builds a fragment link on the configured site, or on the default site when none is set.
        /// Entries that do not decode are dropped and duplicates count once: three entries where
        /// one fails to decode and two encode the same device give a single token.
        /// </summary>
        public static string DeviceNewsUrl(string site, List<string> encoded)
        {
            string baseUrl = (string.IsNullOrEmpty(site) ? SiteApiClient.DefaultSiteUrl : site).TrimEnd('/');
            // Re-encode through HardwareDevice so only clean tokens survive, capped at 40.
            List<string> tokens = new List<string>();
            if (encoded != null)
            {
                foreach (string raw in encoded)
                {
                    Scanner.HardwareDevice d = Scanner.HardwareDevice.Decode(raw);
                    if (d == null)
                    {
                        continue;
                    }
                    string tok = d.Encode();
                    if (!tokens.Contains(tok) && tokens.Count < 40)
                    {
                        tokens.Add(tok);
                    }
                }
            }
            return baseUrl + "/#wn-dev=" + string.Join(",", tokens.ToArray());
        }

        /// <summary>
        /// Keeps only ids listed in HardwareScanner.BrandIds, in input order and without
        /// duplicates; a null or all-unknown list leaves the fragment value empty.
        /// </summary>
        public static string DriverNewsUrl(string site, List<string> ids)
        {
            string baseUrl = (string.IsNullOrEmpty(site) ? SiteApiClient.DefaultSiteUrl : site).TrimEnd('/');
            List<string> clean = new List<string>();
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    if (Array.IndexOf(Scanner.HardwareScanner.BrandIds, id) >= 0 && !clean.Contains(id))
                    {
                        clean.Add(id);
                    }
                }
            }
            return baseUrl + "/#wn-hw=" + string.Join(",", clean.ToArray());
        }

        /// <summary>
        /// Skips the toast while the flyout or the settings window is visible, since RefreshUi
        /// already pushes the new state to them. A null response means nothing was sent: unpaired
        /// users get a pairing prompt, paired users get no toast.
        /// </summary>
        private void ReportScan(SyncResponse resp, int found)
        {
            if (_flyout != null && _flyout.Visible)
            {
                return;
            }
            if (_settings != null && !_settings.IsDisposed && _settings.Visible)
            {
                return;
            }
            if (resp == null)
            {
                if (!Config.Current.IsPaired)
                {
                    ShowToast(new ToastSpec
                    {
                        Kicker = "Scan finished",
                        Title = "Found " + found + " game" + (found == 1 ? "" : "s") + " on this PC",
                        Line = "Pair with ElneTo to send them to the site.",
                        Buttons = { new ToastButton("pair", "Pair now", "link") },
                        OnButton = delegate(string id) { ShowSettings("account"); }
                    });
                }
                return;
            }
            if (resp.Ok)
            {
                ShowToast(new ToastSpec
                {
                    Kicker = "Synced",
                    Tone = "ok",
                    Title = resp.Message,
                    Line = "They're waiting under “Found on your PC” on the site, ready to add.",
                    Buttons = { new ToastButton("site", "Open the site", "external") },
                    OnButton = delegate(string id) { WebWindow.OpenWebLink(Config.Current.SiteUrl); }
                });
            }
            else
            {
                // A revoked token points back to pairing; any other error offers a retry, which
                // runs a user-initiated scan.
                bool revoked = resp.Error == "token_revoked";
                ShowToast(new ToastSpec
                {
                    Kicker = "Sync failed",
                    Tone = revoked ? "bad" : "warn",
                    Title = revoked ? "Pairing was removed on the site" : "Your games weren't sent",
                    Line = resp.Message,
                    Seconds = 12,
                    Buttons = { revoked
                        ? new ToastButton("pair", "Pair again", "link")
                        : new ToastButton("retry", "Try again", "sync") },
                    OnButton = delegate(string id)
                    {
                        if (id == "pair") { ShowSettings("account"); }
                        else { StartScan(true); }
                    }
                });
            }
        }

        /// <summary>
        /// Fingerprints what a sync would send: id, title and launch URI of each sync item, sorted
        /// ordinally so list order does not matter, joined by newlines and hashed with SHA-1 into
        /// 40 lowercase hex characters. Equal hashes let RunScan skip an unchanged library.
        /// </summary>
        private static string LibraryHash(List<DetectedGame> games)
        {
            List<string> items = new List<string>();
            foreach (SyncedGameItem it in SiteApiClient.BuildSyncList(games))
            {
                items.Add(it.Id + "|" + it.Title + "|" + it.LaunchUri);
            }
            items.Sort(StringComparer.Ordinal);
            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
            {
                byte[] data = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", items.ToArray())));
                return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// done receives success, a message and a tone (ok, warn or bad). The token format is
        /// checked locally first; the site check runs on a pool thread and its result is applied on
        /// the UI thread. Network and rate-limit errors use the warn tone, others bad.
        /// </summary>
        public void PairWith(string pasted, Action<bool, string, string> done)
        {
            // Accept either the full message copied from the site or just the token.
            string token = SiteApiClient.ExtractToken(pasted) ?? (pasted ?? "").Trim();
            if (!SiteApiClient.IsValidToken(token))
            {
                done(false, string.IsNullOrEmpty(token)
                    ? "Paste the pairing code from the site first."
                    : "That doesn't look like a pairing code. It starts with wn_comp_ followed by 24 letters and numbers.",
                    "bad");
                return;
            }
            string site = Config.Current.SiteUrl;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                PairStatus status = Client.CheckPairing(site, token);
                OnUi(delegate
                {
                    if (status.Ok)
                    {
                        // Sync state is reset so the next scan sees a changed library and sends
                        // it; the site's theme is taken when it returns one.
                        AppConfig cfg = Config.Current;
                        cfg.Token = token;
                        cfg.LastSyncError = null;
                        cfg.LastSyncOk = false;
                        cfg.LastSyncMessage = null;
                        cfg.LastSyncHash = null;
                        if (!string.IsNullOrEmpty(status.ColorTheme))
                        {
                            cfg.ColorTheme = status.ColorTheme;
                            if (!string.IsNullOrEmpty(status.FontId))
                            {
                                cfg.FontId = status.FontId;
                            }
                            if (status.ThemeUpdatedAt > 0)
                            {
                                cfg.ThemeUpdatedAt = status.ThemeUpdatedAt;
                            }
                        }
                        Config.Save();
                        done(true, "Paired! Sending your games to ElneTo now…", "ok");
                        // User-initiated so the library is sent regardless of AutoSync and the
                        // outcome is toasted.
                        StartScan(true);
                    }
                    else
                    {
                        done(false, status.Message, status.Error == "network_error" || status.Error == "too_many" ? "warn" : "bad");
                    }
                });
            });
        }

        /// <summary>
        /// Stamps ThemeUpdatedAt with now so this choice wins the newer-timestamp comparison
        /// against the site. The push runs on a pool thread and reads the cfg fields when it runs,
        /// so a quick second change sends the latest values.
        /// </summary>
        public void SetColorTheme(string colorTheme, bool syncToSite = true)
        {
            if (string.IsNullOrEmpty(colorTheme))
            {
                return;
            }
            AppConfig cfg = Config.Current;
            cfg.ColorTheme = colorTheme;
            cfg.ThemeUpdatedAt = NowMs();
            Config.Save();
            RefreshUi();

            if (syncToSite && cfg.IsPaired)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (object _)
                {
                    Client.PushTheme(cfg.SiteUrl, cfg.Token, cfg.ColorTheme, cfg.FontId, cfg.ThemeUpdatedAt);
                });
            }
        }

        /// <summary>
        /// Same flow as SetColorTheme; font and colour share one timestamp, so a font change also
        /// makes the local colour theme count as newer than the site's.
        /// </summary>
        public void SetFont(string fontId, bool syncToSite = true)
        {
            if (string.IsNullOrEmpty(fontId))
            {
                return;
            }
            AppConfig cfg = Config.Current;
            cfg.FontId = fontId;
            cfg.ThemeUpdatedAt = NowMs();
            Config.Save();
            RefreshUi();

            if (syncToSite && cfg.IsPaired)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (object _)
                {
                    Client.PushTheme(cfg.SiteUrl, cfg.Token, cfg.ColorTheme, cfg.FontId, cfg.ThemeUpdatedAt);
                });
            }
        }

        /// <summary>
        /// The newer timestamp wins in either direction: site values are adopted when its stamp is
        /// greater, local values are pushed when ours is greater, and equal stamps do nothing. Only
        /// adopted values are saved and refreshed, since a push changes nothing locally.
        /// </summary>
        public void SyncThemeWithSite()
        {
            AppConfig cfg = Config.Current;
            if (!cfg.IsPaired) return;

            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object _)
            {
                PairStatus status = Client.CheckPairing(cfg.SiteUrl, cfg.Token);
                if (status != null && status.Ok)
                {
                    bool changed = false;
                    if (!string.IsNullOrEmpty(status.ColorTheme) && status.ThemeUpdatedAt > cfg.ThemeUpdatedAt)
                    {
                        cfg.ColorTheme = status.ColorTheme;
                        if (!string.IsNullOrEmpty(status.FontId))
                        {
                            cfg.FontId = status.FontId;
                        }
                        cfg.ThemeUpdatedAt = status.ThemeUpdatedAt;
                        changed = true;
                    }
                    else if (cfg.ThemeUpdatedAt > status.ThemeUpdatedAt)
                    {
                        Client.PushTheme(cfg.SiteUrl, cfg.Token, cfg.ColorTheme, cfg.FontId, cfg.ThemeUpdatedAt);
                    }
                    if (changed)
                    {
                        Config.Save();
                        RefreshUi();
                    }
                }
            });
        }

        public List<string> OAuthProviders
        {
            get { return _oauthProviders; }
        }

        /// <summary>
        /// Fetched in the background; a null or empty answer keeps the current list.
        /// </summary>
        public void LoadOAuthProviders()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                List<string> p = SiteApiClient.FetchProviders(Config.Current.SiteUrl);
                if (p != null && p.Count > 0)
                {
                    _oauthProviders = p;
                    RefreshUi();
                }
            });
        }

        /// <summary>
        /// Browser sign-in: create a handshake session, confirm the provider is enabled, open the
        /// login page, then poll for a token. done gets success, message and tone; note, when
        /// given, receives the check code the browser page should show.
        /// </summary>
        public void StartOAuthLogin(string provider, Action<bool, string, string> done, Action<string> note = null)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                AppConfig cfg = Config.Current;
                HandshakeStart start = SiteApiClient.CreateHandshakeSession(cfg.SiteUrl);
                if (start == null || string.IsNullOrEmpty(start.Session))
                {
                    string why = start != null && start.Error != null ? start.Error : "Could not start the sign-in.";
                    OnUi(delegate { done(false, why, "bad"); });
                    return;
                }
                if (start.Providers != null && start.Providers.Count > 0)
                {
                    _oauthProviders = start.Providers;
                    RefreshUi();
                }
                // Provider names are compared lowercased against the list, which may have just
                // been replaced by the session reply.
                string pick = (provider ?? "").ToLowerInvariant();
                if (_oauthProviders.IndexOf(pick) < 0)
                {
                    OnUi(delegate
                    {
                        done(false,
                             "That sign-in option isn't switched on yet. Pick another one, or pair with a code.",
                             "warn");
                    });
                    return;
                }
                string loginUrl = SiteApiClient.GetOAuthLoginUrl(cfg.SiteUrl, pick, start.Session);
                string confirm = start.Confirm;
                OnUi(delegate
                {
                    WebWindow.OpenWebLink(loginUrl);
                    if (note != null && confirm != null)
                    {
                        note("Finish signing in in your browser. The page should show check code " + confirm + ".");
                    }
                });
                // 150 polls two seconds apart give 300 seconds, about five minutes, before giving
                // up; an expired session stops the loop sooner.
                for (int i = 0; i < 150; i++)
                {
                    Thread.Sleep(2000);
                    AuthHandshakeResult poll = SiteApiClient.PollHandshake(cfg.SiteUrl, start.Session);
                    if (poll.Expired)
                    {
                        break;
                    }
                    if (poll.Ok && !string.IsNullOrEmpty(poll.Token))
                    {
                        // The token is stored on the UI thread and sync state reset as in
                        // PairWith, so the following scan sends the library.
                        OnUi(delegate
                        {
                            AppConfig c = Config.Current;
                            c.Token = poll.Token;
                            c.UserDisplayName = poll.DisplayName;
                            c.LastSyncError = null;
                            c.LastSyncOk = false;
                            c.LastSyncMessage = null;
                            c.LastSyncHash = null;
                            Config.Save();
                            StartScan(true);
                            done(true, "Signed in as " + (poll.DisplayName ?? "Gamer") + ". Sending your games now…", "ok");
                            RefreshUi();
                        });
                        return;
                    }
                }
                OnUi(delegate { done(false, "The sign-in wasn't finished in time. Try again.", "warn"); });
            });
        }

        /// <summary>
        /// Also clears LastSyncAt, so after pairing again the first scan counts as overdue.
        /// </summary>
        public void Unpair()
        {
            AppConfig cfg = Config.Current;
            cfg.Token = null;
            cfg.UserDisplayName = null;
            cfg.LastSyncError = null;
            cfg.LastSyncOk = false;
            cfg.LastSyncMessage = null;
            cfg.LastSyncHash = null;
            cfg.LastSyncAt = null;
            Config.Save();
            RefreshUi();
        }

        public void OpenPairPage()
        {
            WebWindow.OpenWebLink(SiteApiClient.PairPageUrl(Config.Current.SiteUrl));
        }

        /// <summary>
        /// Returns the token found in clipboard text, or null; clipboard access can throw, for
        /// example when another process holds it, and that also yields null.
        /// </summary>
        public static string ClipboardToken()
        {
            try
            {
                return Clipboard.ContainsText() ? SiteApiClient.ExtractToken(Clipboard.GetText()) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The digest captured at game start wins while it exists; otherwise one is built from the
        /// news cache. The lock covers only the dictionary lookup.
        /// </summary>
        public GameDigest GetDigest(DetectedGame game)
        {
            lock (_lock)
            {
                GameDigest d;
                if (_sessionDigests.TryGetValue(game.Title, out d))
                {
                    return d;
                }
            }
            return News.DigestFromCache(game);
        }

        /// <summary>
        /// Searches a copy of the library, ignoring case, and returns the first match or null.
        /// </summary>
        public DetectedGame FindGame(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return null;
            }
            foreach (DetectedGame g in Library)
            {
                if (string.Equals(g.Title, title, StringComparison.OrdinalIgnoreCase))
                {
                    return g;
                }
            }
            return null;
        }

        /// <summary>
        /// Games with a recorded last-played time, newest first, each with its digest; games with
        /// no new items are skipped and the loop stops once max results are collected. Example: max
        /// 2 with A (today, 3 items), B (yesterday, 0) and C (last week, 1) gives A then C.
        /// </summary>
        public List<KeyValuePair<DetectedGame, GameDigest>> SinceLastPlayed(int max)
        {
            AppConfig cfg = Config.Current;
            List<DetectedGame> withTime = new List<DetectedGame>();
            foreach (DetectedGame g in Library)
            {
                if (cfg.GetLastPlayed(g.Title).HasValue)
                {
                    withTime.Add(g);
                }
            }
            withTime.Sort(delegate(DetectedGame a, DetectedGame b)
            {
                // Both lookups have values, since only games with a recorded time were added.
                DateTime ta = cfg.GetLastPlayed(a.Title).Value;
                return cfg.GetLastPlayed(b.Title).Value.CompareTo(ta);
            });
            List<KeyValuePair<DetectedGame, GameDigest>> result = new List<KeyValuePair<DetectedGame, GameDigest>>();
            foreach (DetectedGame g in withTime)
            {
                GameDigest d = GetDigest(g);
                if (d.Total > 0)
                {
                    result.Add(new KeyValuePair<DetectedGame, GameDigest>(g, d));
                }
                if (result.Count >= max)
                {
                    break;
                }
            }
            return result;
        }

        public void MarkStorySeen(string url)
        {
            Config.MarkStoryAsSeen(url);
            RefreshUi();
        }

        /// <summary>
        /// Marks up to the later of the newest headline and now, so headlines dated in the future
        /// are covered too: a headline 1,000 ms ahead of now sets the marker to its own time.
        /// Clears the attention badge as well.
        /// </summary>
        public void MarkAllRead()
        {
            long newestKnown = 0;
            foreach (NewsStory s in News.Current.Headlines)
            {
                if (s.TimestampMs > newestKnown)
                {
                    newestKnown = s.TimestampMs;
                }
            }
            Config.MarkAllSeen(Math.Max(newestKnown, NowMs()));
            _attention = false;
            RefreshUi();
        }

        /// <summary>
        /// The strict comparison keeps the first game found when two share a time; null when no
        /// game has a recorded time.
        /// </summary>
        public DetectedGame LastPlayedGame()
        {
            AppConfig cfg = Config.Current;
            DetectedGame best = null;
            DateTime bestAt = DateTime.MinValue;
            foreach (DetectedGame g in Library)
            {
                DateTime? at = cfg.GetLastPlayed(g.Title);
                if (at.HasValue && at.Value > bestAt)
                {
                    best = g;
                    bestAt = at.Value;
                }
            }
            return best;
        }

        private void ClearSessionDigests()
        {
            lock (_lock)
            {
                _sessionDigests.Clear();
            }
        }

        /// <summary>
        /// Keys that do not resolve to a library game are logged and reported, not launched.
        /// </summary>
        public bool LaunchGame(string key)
        {
            DetectedGame g = ProtocolManager.ResolveGame(Library, key);
            if (g == null)
            {
                Logger.Warn("Security / invalid: launchGame rejected unknown game key: " + key);
                ShowLaunchResult(LaunchResult.Fail(key, "Game not found in library."));
                return false;
            }
            LaunchGame(g);
            return true;
        }

        public void LaunchGame(DetectedGame game)
        {
            if (game == null)
            {
                ShowLaunchResult(LaunchResult.Fail(null, "No game picked."));
                return;
            }
            LaunchResult res = ProtocolManager.LaunchFromApp(game);
            ShowLaunchResult(res);
        }

        /// <summary>
        /// The stored last title is used only to word the failure message when that game is no
        /// longer in the library.
        /// </summary>
        public void LaunchLast()
        {
            DetectedGame g = LastPlayedGame();
            if (g != null)
            {
                LaunchGame(g);
                return;
            }
            string name = Config.Current.LastPlayedGameTitle;
            ShowLaunchResult(LaunchResult.Fail(name, name + " isn't in the game list anymore. Try Sync now."));
        }

        /// <summary>
        /// A successful launch without a message stays silent; other results are toasted, failures
        /// for 10 seconds and successes for 5.
        /// </summary>
        private void ShowLaunchResult(LaunchResult res)
        {
            if (res == null || (res.Ok && string.IsNullOrEmpty(res.Message)))
            {
                return;
            }
            ShowToast(new ToastSpec
            {
                Kicker = res.Ok ? "Play" : "Couldn't start the game",
                Tone = res.Ok ? "ok" : "warn",
                Title = res.Title ?? (res.Ok ? "Starting your game" : "Nothing was started"),
                Line = res.Message,
                Seconds = res.Ok ? 5 : 10
            });
        }

        /// <summary>
        /// Fetches a fresh digest, falling back to the cache on error, keeps it for the session,
        /// then records the start time. firstTime must be read before SetLastPlayed overwrites it.
        /// Art is resolved only when there is news to show, and the popup goes to the UI thread.
        /// </summary>
        private void OnGameStarted(DetectedGame game)
        {
            GameDigest digest;
            try
            {
                digest = News.FetchDigestNow(game);
            }
            catch (Exception ex)
            {
                Logger.Error("Digest failed", ex);
                digest = News.DigestFromCache(game);
            }

            string art = digest.Total > 0 ? SteamArt.Resolve(game.Launcher, game.AppId) : null;

            bool firstTime = !Config.Current.GetLastPlayed(game.Title).HasValue;
            lock (_lock)
            {
                _sessionDigests[game.Title] = digest;
            }
            Config.Current.SetLastPlayed(game.Title, DateTime.Now);
            Config.Save();

            OnUi(delegate
            {
                RefreshUi();
                ShowGamePopup(game, digest, firstTime, art);
            });
        }

        /// <summary>
        /// Nothing appears when notifications are off, the game is muted or there is no news. In
        /// wait mode only the attention badge is raised; in overlay mode a small card is drawn over
        /// the game; otherwise the full game toast with Open and Mute buttons is shown.
        /// </summary>
        private void ShowGamePopup(DetectedGame game, GameDigest digest, bool firstTime, string art)
        {
            AppConfig cfg = Config.Current;
            if (!cfg.NotificationsEnabled || cfg.IsGameMuted(game.Title) || digest.Total == 0)
            {
                return;
            }

            string mode = PopupMode();
            if (mode == "wait")
            {
                _attention = true;
                RefreshUi();
                return;
            }

            string title = game.Title;
            List<NewsStory> stories = new List<NewsStory>(digest.RecentPatches);
            stories.AddRange(digest.RecentArticles);
            // Patches and articles are scanned together for a maintenance notice; in overlay mode
            // it only changes the card heading, in the toast it becomes the line.
            string maintenance = MaintenanceLine(stories, ToMs(DateTime.UtcNow));

            if (mode == "overlay")
            {
                ShowOverlayCard(maintenance != null ? "Server maintenance announced" : "Since you last played",
                                title, DigestLine(digest.PatchCount, digest.ArticleCount, firstTime), art);
                return;
            }

            ToastSpec spec = new ToastSpec
            {
                Kind = "game",
                Kicker = "Since you last played",
                Title = title,
                Image = art,
                Patches = digest.PatchCount,
                Articles = digest.ArticleCount,
                FirstTime = firstTime,
                Line = maintenance,
                Seconds = cfg.PopupSeconds,
                OnButton = delegate(string id)
                {
                    if (id == "open")
                    {
                        ShowDigest(title);
                    }
                    else if (id == "mute")
                    {
                        Config.SetGameMuted(title, true);
                        ShowToast(new ToastSpec
                        {
                            Kicker = "Muted",
                            Title = title,
                            Line = "No more pop-ups for this game. Turn them back on in Settings › Notifications.",
                            Seconds = 5
                        });
                        RefreshUi();
                    }
                }
            };
            spec.Buttons.Add(new ToastButton("open", "Open", "news"));
            spec.Buttons.Add(new ToastButton("mute", "Mute this game", "bellOff"));
            ShowToast(spec);
        }

        /// <summary>
        /// show when quiet mode is off or nothing fullscreen is busy; wait when the overlay is off,
        /// no game is detected, the app is in exclusive fullscreen, or the hourly cap is reached;
        /// overlay otherwise. The cap is at least 1: with OverlayMaxPerHour at 3 and three cards in
        /// the last hour, the fourth waits.
        /// </summary>
        private string PopupMode()
        {
            AppConfig cfg = Config.Current;
            if (!cfg.QuietDuringFullscreen || !Native.IsFullScreenBusy())
            {
                return "show";
            }
            if (!cfg.GameOverlay || CurrentGame == null || Native.IsExclusiveFullScreen())
            {
                return "wait";
            }
            DateTime cutoff = DateTime.Now.AddHours(-1);
            lock (_overlayShown)
            {
                while (_overlayShown.Count > 0 && _overlayShown.Peek() < cutoff)
                {
                    _overlayShown.Dequeue();
                }
                return _overlayShown.Count < Math.Max(1, cfg.OverlayMaxPerHour) ? "overlay" : "wait";
            }
        }

        /// <summary>
        /// Recording the time here is what PopupMode counts against the hourly cap; callers of this
        /// method must have gone through PopupMode first.
        /// </summary>
        private void ShowOverlayCard(string kicker, string title, string line, string image)
        {
            lock (_overlayShown)
            {
                _overlayShown.Enqueue(DateTime.Now);
            }
            ShowToast(new ToastSpec
            {
                Overlay = true,
                Kicker = kicker,
                Title = title,
                Line = line,
                Image = image,
                Tone = "ok",
                Seconds = Config.Current.PopupSeconds
            });
        }

        /// <summary>
        /// With scope all every fresh update is shown; otherwise only the running game's. Hidden
        /// ones raise the attention badge and are not marked dispatched, so they return as fresh on
        /// a later check. One update gets its own card with launcher and notes title; several share
        /// a card listing titles.
        /// </summary>
        private void AnnounceOverGame(List<PendingUpdate> fresh)
        {
            AppConfig cfg = Config.Current;
            DetectedGame playing = CurrentGame;
            List<PendingUpdate> shown = cfg.OverlayScope == "all"
                ? fresh
                : fresh.FindAll(delegate(PendingUpdate u)
                  {
                      return playing != null && string.Equals(u.Title, playing.Title, StringComparison.OrdinalIgnoreCase);
                  });
            if (shown.Count < fresh.Count)
            {
                _attention = true;
                RefreshUi();
            }
            if (shown.Count == 0)
            {
                return;
            }
            foreach (PendingUpdate u in shown)
            {
                Config.RecordUpdateDispatched(u.Key);
            }
            if (shown.Count == 1)
            {
                PendingUpdate u = shown[0];
                string line = u.NotesTitle != null ? "“" + u.NotesTitle + "”" : u.Status;
                ShowOverlayCard("Patch notes · " + GameDetector.LauncherDisplayName(u.Launcher), u.Title, line, SteamArt.Resolve(u.Launcher, u.AppId));
                return;
            }
            List<string> titles = shown.ConvertAll(delegate(PendingUpdate u) { return u.Title; });
            ShowOverlayCard("Patch notes",
                            shown.Count + " of your games have updates",
                            string.Join(", ", titles.ToArray()), null);
        }

        /// <summary>
        /// Example: 1 patch and 4 articles, not first time, gives "1 patch note and 4 articles
        /// since last time"; 0 patches and 2 articles on a first play gives "2 articles in 2
        /// weeks".
        /// </summary>
        public static string DigestLine(int patches, int articles, bool firstTime)
        {
            List<string> bits = new List<string>();
            if (patches > 0)
            {
                bits.Add(patches + (patches == 1 ? " patch note" : " patch notes"));
            }
            if (articles > 0)
            {
                bits.Add(articles + (articles == 1 ? " article" : " articles"));
            }
            return string.Join(" and ", bits.ToArray()) + (firstTime ? " in 2 weeks" : " since last time");
        }

        /// <summary>
        /// Preview card: art is resolved on a pool thread and the toast shown on the UI thread; it
        /// bypasses PopupMode and the hourly cap.
        /// </summary>
        public void ShowSampleOverlay()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                string art = SteamArt.Resolve("steam", "2807960");
                OnUi(delegate
                {
                    ShowToast(new ToastSpec
                    {
                        Overlay = true,
                        Kicker = "Patch notes · Steam",
                        Title = "Battlefield 6 (sample)",
                        Line = "“Season 1 update: balance changes and fixes”",
                        Image = art,
                        Tone = "ok",
                        Seconds = Config.Current.PopupSeconds
                    });
                });
            });
        }

        /// <summary>
        /// Preview of the full game toast with fixed counts; its buttons do nothing.
        /// </summary>
        public void ShowSamplePopup()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                string art = SteamArt.Resolve("steam", "2807960");
                OnUi(delegate
                {
                    ToastSpec spec = new ToastSpec
                    {
                        Kind = "game",
                        Kicker = "Since you last played",
                        Title = "Battlefield 6 (sample)",
                        Image = art,
                        Patches = 3,
                        Articles = 6,
                        Seconds = Config.Current.PopupSeconds,
                        OnButton = delegate (string id) { }
                    };
                    spec.Buttons.Add(new ToastButton("open", "Open", "news"));
                    spec.Buttons.Add(new ToastButton("mute", "Mute this game", "bellOff"));
                    ShowToast(spec);
                });
            });
        }

        /// <summary>
        /// Raised by LibraryWatcher for installed files that changed. Refreshes news, then toasts
        /// on the UI thread. The patch link escapes the title, so "Some Game" becomes
        /// ?game=Some%20Game&amp;filter=patches. With reminders on and a known launcher, the line
        /// carries that launcher's auto-download instructions.
        /// </summary>
        private void OnGameUpdatedOnDisk(DetectedGame game, string details)
        {
            if (game == null) return;
            Logger.Info("Patch detected on disk for: " + game.Title);
            News.Refresh(true);
            OnUi(delegate
            {
                LauncherInfo info = LauncherDispatcher.GetInfo(game.Launcher);
                string site = Config.Current.SiteUrl;
                string patchUrl = string.Format("{0}/?game={1}&filter=patches",
                    (string.IsNullOrEmpty(site) ? SiteApiClient.DefaultSiteUrl : site).TrimEnd('/'),
                    Uri.EscapeDataString(game.Title));

                ToastSpec spec = new ToastSpec
                {
                    Kicker = (info != null ? info.DisplayName + " · " : "") + "Game Updated",
                    Tone = "ok",
                    Title = string.Format("{0} was just updated", game.Title),
                    Line = Config.Current.RemindAutoDownloads && info != null
                        ? info.AutoDownloadInstructions
                        : "Official patch notes and changelogs are available.",
                    Seconds = 10
                };

                // The settings button appears only when the launcher has a direct settings link;
                // any other button id opens the patch page.
                if (info != null && info.HasDirectSettingsUri)
                {
                    spec.Buttons.Add(new ToastButton("settings", "Update Settings", "gear"));
                }
                spec.Buttons.Add(new ToastButton("patch", "Read Patch Notes", "external"));

                spec.OnButton = delegate(string id)
                {
                    if (id == "settings" && info != null)
                    {
                        LauncherDispatcher.OpenSettings(game.Launcher);
                    }
                    else
                    {
                        WebWindow.OpenWebLink(patchUrl);
                    }
                };
                ShowToast(spec);
            });
        }

        /// <summary>
        /// A copy, so callers can keep it while CheckGameUpdates swaps in a new list.
        /// </summary>
        public List<PendingUpdate> PendingUpdates
        {
            get { return new List<PendingUpdate>(_pendingUpdates); }
        }

        public PendingUpdate FindPendingUpdate(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            foreach (PendingUpdate u in _pendingUpdates)
            {
                if (u.Key == key)
                {
                    return u;
                }
            }
            return null;
        }

        /// <summary>
        /// Waits for a finished first scan and a completed news refresh. Interlocked.Exchange makes
        /// it single-flight: a call while a check runs returns at once. The result replaces the
        /// pending list before announcing, and the flag resets in finally even after a failure.
        /// </summary>
        private void CheckGameUpdates()
        {
            NewsSnapshot snap = News.Current;
            if (!_scannedOnce || snap == null || snap.Refreshing || !snap.RefreshedAt.HasValue)
            {
                return;
            }
            if (Interlocked.Exchange(ref _checkingUpdates, 1) == 1)
            {
                return;
            }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    List<PendingUpdate> found = UpdateDetector.Find(
                        Library, News.Current, Config.Current,
                        UpdateDetector.ReadSteamManifests(), NowMs());
                    _pendingUpdates = found;
                    RefreshUi();
                    OnUi(delegate { AnnounceUpdates(found); });
                }
                catch (Exception ex)
                {
                    Logger.Error("Update check failed", ex);
                }
                finally
                {
                    Interlocked.Exchange(ref _checkingUpdates, 0);
                }
            });
        }

        /// <summary>
        /// Only keys not yet dispatched count as fresh. In show mode they are marked dispatched
        /// before the toast, so each is announced once; in wait mode nothing is marked and they
        /// stay fresh for the next check.
        /// </summary>
        private void AnnounceUpdates(List<PendingUpdate> found)
        {
            AppConfig cfg = Config.Current;
            List<PendingUpdate> fresh = found.FindAll(delegate(PendingUpdate u)
            {
                return !Config.IsUpdateDispatched(u.Key);
            });
            if (fresh.Count == 0 || !cfg.NotificationsEnabled)
            {
                return;
            }
            string mode = PopupMode();
            if (mode == "wait")
            {
                _attention = true;
                RefreshUi();
                return;
            }
            if (mode == "overlay")
            {
                AnnounceOverGame(fresh);
                return;
            }
            foreach (PendingUpdate u in fresh)
            {
                Config.RecordUpdateDispatched(u.Key);
            }
            Logger.Info("Updates waiting: " + string.Join(", ",
                fresh.ConvertAll(delegate(PendingUpdate u) { return u.Title + " (" + u.Launcher + ", " + u.Kind + ")"; }).ToArray()));

            // Line example: notes title "Hotfix" with 1.2 GB left gives "“Hotfix”  ·  1.2 GB to
            // download"; no notes on a real update gives "No patch notes yet." followed by the
            // size. Toasts last at least 12 seconds.
            if (fresh.Count == 1)
            {
                PendingUpdate u = fresh[0];
                LauncherInfo info = LauncherDispatcher.GetInfo(u.Launcher);
                string size = UpdateDetector.FormatSize(u.BytesRemaining);
                ToastSpec spec = new ToastSpec
                {
                    Kicker = (info != null ? info.DisplayName : GameDetector.LauncherDisplayName(u.Launcher)) + " · " + u.Status,
                    Tone = "ok",
                    Title = u.Title,
                    Line = (u.NotesTitle != null ? "“" + u.NotesTitle + "”" : (u.Kind == "notes" ? "" : "No patch notes yet."))
                           + (size != null ? (u.NotesTitle != null ? "  ·  " : "  ") + size + " to download" : ""),
                    Image = SteamArt.Resolve(u.Launcher, u.AppId),
                    Seconds = Math.Max(12, cfg.PopupSeconds)
                };
                if (info != null)
                {
                    spec.Buttons.Add(new ToastButton("update", u.Kind == "notes" ? "Open " + info.DisplayName : "Update", "external"));
                }
                if (u.NotesUrl != null)
                {
                    spec.Buttons.Add(new ToastButton("notes", "Patch notes", "news"));
                }
                // Buttons look the update up again by key at click time; if the list was replaced
                // and the key is gone, the click does nothing.
                string key = u.Key;
                spec.OnButton = delegate (string id)
                {
                    if (id == "update") { UpdateGame(key); }
                    else if (id == "notes") { OpenUpdateNotes(key); }
                };
                ShowToast(spec);
            }
            else
            {
                // Up to three titles, then a count: five updates give "A, B, C + 2 more". The
                // heading says updates when any entry is more than patch notes.
                List<string> names = new List<string>();
                for (int i = 0; i < fresh.Count && i < 3; i++)
                {
                    names.Add(fresh[i].Title);
                }
                string sample = string.Join(", ", names.ToArray()) + (fresh.Count > 3 ? " + " + (fresh.Count - 3) + " more" : "");
                int waiting = fresh.FindAll(delegate(PendingUpdate u) { return u.Kind != "notes"; }).Count;
                ToastSpec spec = new ToastSpec
                {
                    Kicker = waiting > 0 ? "Updates waiting" : "New patch notes",
                    Title = fresh.Count + " games have " + (waiting > 0 ? "updates" : "new patch notes"),
                    Line = sample,
                    Tone = "ok",
                    Seconds = Math.Max(12, cfg.PopupSeconds)
                };
                spec.Buttons.Add(new ToastButton("all", "See all", "news"));
                spec.OnButton = delegate (string id) { ShowMain(); };
                ShowToast(spec);
            }
        }

        /// <summary>
        /// Opens the launcher's downloads view; if that fails, a toast asks the user to open the
        /// launcher themselves.
        /// </summary>
        public void UpdateGame(string key)
        {
            PendingUpdate u = FindPendingUpdate(key);
            if (u == null)
            {
                return;
            }
            if (!LauncherDispatcher.OpenDownloads(u.Launcher))
            {
                ShowToast(new ToastSpec
                {
                    Kicker = "Update",
                    Tone = "warn",
                    Title = "Couldn't open " + GameDetector.LauncherDisplayName(u.Launcher),
                    Line = "Open it yourself to update " + u.Title + ".",
                    Seconds = 8
                });
            }
        }

        public void OpenUpdateNotes(string key)
        {
            PendingUpdate u = FindPendingUpdate(key);
            if (u != null && u.NotesUrl != null)
            {
                WebWindow.OpenWebLink(u.NotesUrl);
            }
        }

        /// <summary>
        /// A non-user scan, so it is dropped if one is already running and shows no result toast.
        /// </summary>
        private void OnLibraryChangedDetected()
        {
            Logger.Info("Smart Auto-Sync: Multi-launcher library change detected across PC launchers. Scanning and syncing...");
            StartScan(false);
        }

        public string UpdateStatus
        {
            get { return _updateStatus ?? ("You're on version " + Version + "."); }
        }

        public bool UpdateBusy
        {
            get { return _updating; }
        }

        /// <summary>
        /// One check at a time through _updating. Timer checks respect AutoUpdate, user checks do
        /// not. When not running from the installed location only a status message is set. A user
        /// check passes a null stamp instead of the saved one. A found installer is kept in
        /// _pendingUpdateSetup and applied at once if no game runs, otherwise when one stops.
        /// </summary>
        public void CheckForUpdate(bool userInitiated)
        {
            if (_updating)
            {
                return;
            }
            AppConfig cfg = Config.Current;
            if (!userInitiated && !cfg.AutoUpdate)
            {
                return;
            }
            _updating = true;
            _updateStatus = "Checking for updates…";
            RefreshUi();

            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    if (!SelfInstall.IsRunningInstalled)
                    {
                        _updateStatus = "Updates install once the app is set up (start it from the Start menu).";
                        if (userInitiated)
                        {
                            OnUi(delegate
                            {
                                ShowToast(new ToastSpec
                                {
                                    Kicker = "Updates",
                                    Tone = "warn",
                                    Title = "Can't update from here",
                                    Line = _updateStatus,
                                    Seconds = 8
                                });
                            });
                        }
                        return;
                    }
                    string stamp;
                    string status;
                    string setup = Updater.FindUpdate(
                        cfg.SiteUrl, userInitiated ? null : cfg.UpdateStamp, out stamp, out status);
                    // The stamp is saved only when no installer came back and the stamp changed; a
                    // found installer leaves the saved stamp as it was.
                    if (setup == null && stamp != null && stamp != cfg.UpdateStamp)
                    {
                        cfg.UpdateStamp = stamp;
                        Config.Save();
                    }
                    _updateStatus = status;
                    if (setup == null)
                    {
                        if (userInitiated)
                        {
                            OnUi(delegate
                            {
                                ShowToast(new ToastSpec
                                {
                                    Kicker = "Updates",
                                    Tone = "ok",
                                    Title = "Check finished",
                                    Line = status,
                                    Seconds = 6
                                });
                            });
                        }
                        return;
                    }
                    if (userInitiated)
                    {
                        OnUi(delegate
                        {
                            ShowToast(new ToastSpec
                            {
                                Kicker = "Updates",
                                Tone = "ok",
                                Title = "Update found",
                                Line = "Installing it now, the app restarts in a moment.",
                                Seconds = 6
                            });
                        });
                    }
                    _pendingUpdateSetup = setup;
                    _updateStatus = status + " It installs as soon as no game is running.";
                    OnUi(ApplyPendingUpdate);
                }
                catch (Exception ex)
                {
                    Logger.Error("Update failed", ex);
                    _updateStatus = "The update didn't work. It will try again later.";
                    if (userInitiated)
                    {
                        OnUi(delegate
                        {
                            ShowToast(new ToastSpec
                            {
                                Kicker = "Updates",
                                Tone = "warn",
                                Title = "Update check failed",
                                Line = "Couldn't reach the site. Check your connection and try again.",
                                Seconds = 8
                            });
                        });
                    }
                }
                finally
                {
                    _updating = false;
                    RefreshUi();
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread and waits while a game is running. The path is cleared before the
        /// installer starts, so a failed start is not retried until a later check finds the update
        /// again; a successful start quits the app.
        /// </summary>
        private void ApplyPendingUpdate()
        {
            string setup = _pendingUpdateSetup;
            if (setup == null)
            {
                return;
            }
            if (CurrentGame != null)
            {
                return;
            }
            _pendingUpdateSetup = null;
            if (Updater.StartInstaller(setup))
            {
                Quit();
            }
            else
            {
                _updateStatus = "The update couldn't be installed. It will try again later.";
            }
        }

        public static bool IsScanLink(string uri)
        {
            if (string.IsNullOrEmpty(uri) || uri.Length <= "elneto".Length + 3)
            {
                return false;
            }
            string rest = uri.Substring("elneto".Length + 3).Trim('/');
            return rest.Equals("scan", StringComparison.OrdinalIgnoreCase)
                || rest.StartsWith("scan?", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same shape as IsScanLink, for "hardware-scan" with or without a query.
        /// </summary>
        public static bool IsHardwareScanLink(string uri)
        {
            if (string.IsNullOrEmpty(uri) || uri.Length <= "elneto".Length + 3)
            {
                return false;
            }
            string rest = uri.Substring("elneto".Length + 3).Trim('/');
            return rest.Equals("hardware-scan", StringComparison.OrdinalIgnoreCase)
                || rest.StartsWith("hardware-scan?", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ignored while a fullscreen app is busy and honoured at most once per 60,000 ms; the
        /// rescan starts only if the user presses Scan.
        /// </summary>
        private void HandleHardwareScanLink()
        {
            if (Native.IsFullScreenBusy())
            {
                return;
            }
            long now = NowMs();
            if (now - _lastHardwareScanRequestMs < 60 * 1000)
            {
                return;
            }
            _lastHardwareScanRequestMs = now;
            ShowToast(new ToastSpec
            {
                Kicker = "Driver news",
                Title = "Rescan your hardware for driver news?",
                Line = "Updates your installed driver list and checks for news.",
                Seconds = 15,
                Buttons =
                {
                    new ToastButton("scan", "Scan", "scan"),
                    new ToastButton("dismiss", "Not now", "close")
                },
                OnButton = delegate(string id)
                {
                    if (id == "scan")
                    {
                        StartHardwareScan(true);
                    }
                }
            });
        }

        /// <summary>
        /// Handled on the UI thread. uri: payloads are checked for scan and hardware-scan links
        /// first; any other link goes to ProtocolManager.Handle against a library copy.
        /// "open:settings:account" opens settings at "account" because the nine characters
        /// "settings" plus separator are skipped; plain "open:settings" opens the default section.
        /// Unknown messages are ignored.
        /// </summary>
        private void OnBridgeMessage(string msg)
        {
            OnUi(delegate
            {
                if (msg.StartsWith("uri:", StringComparison.Ordinal) && IsScanLink(msg.Substring(4)))
                {
                    StartScan(true);
                    return;
                }
                if (msg.StartsWith("uri:", StringComparison.Ordinal) && IsHardwareScanLink(msg.Substring(4)))
                {
                    HandleHardwareScanLink();
                    return;
                }
                if (msg.StartsWith("uri:", StringComparison.Ordinal))
                {
                    LaunchResult res = ProtocolManager.Handle(msg.Substring(4), Library);
                    ShowLaunchResult(res);
                    return;
                }
                if (msg == "show")
                {
                    ShowFlyout();
                    return;
                }
                if (msg == "quit")
                {
                    Quit();
                    return;
                }
                if (msg.StartsWith("open:", StringComparison.Ordinal))
                {
                    string what = msg.Substring(5);
                    if (what.StartsWith("settings"))
                    {
                        ShowSettings(what.Length > 9 ? what.Substring(9) : null);
                    }
                    else if (what == "digest")
                    {
                        ShowDigest(null);
                    }
                    else if (what == "main")
                    {
                        ShowMain();
                    }
                    else if (what == "welcome")
                    {
                        ShowWelcome();
                    }
                    else if (what == "popup")
                    {
                        ShowSamplePopup();
                    }
                    else if (what == "update")
                    {
                        CheckForUpdate(true);
                    }
                }
            });
        }

        /// <summary>
        /// Toggling counts as the user having looked, so the attention badge is cleared.
        /// </summary>
        public void ToggleFlyout()
        {
            if (!_webViewOk)
            {
                PromptForWebView2();
                return;
            }
            _attention = false;
            _flyout.ToggleNearTray();
            RefreshUi();
        }

        public void ShowFlyout()
        {
            if (!_webViewOk)
            {
                PromptForWebView2();
                return;
            }
            _flyout.ShowNearTray();
        }

        /// <summary>
        /// A no-op without WebView2, so callers need no check of their own.
        /// </summary>
        public void ShowToast(ToastSpec spec)
        {
            if (_toast == null)
            {
                return;
            }
            _toast.ShowToast(spec);
        }

        /// <summary>
        /// Reuses the open window or builds a new one; FormClosed clears the field so the next call
        /// rebuilds it.
        /// </summary>
        public void ShowSettings(string section)
        {
            if (!_webViewOk)
            {
                PromptForWebView2();
                return;
            }
            if (_settings == null || _settings.IsDisposed)
            {
                _settings = new SettingsWindow();
                _settings.FormClosed += delegate { _settings = null; };
            }
            _settings.OpenAt(section);
        }

        public void ShowDigest(string gameTitle)
        {
            if (!_webViewOk)
            {
                PromptForWebView2();
                return;
            }
            if (_digest == null || _digest.IsDisposed)
            {
                _digest = new DigestWindow();
                _digest.FormClosed += delegate { _digest = null; };
            }
            _digest.ShowGame(gameTitle);
        }

        /// <summary>
        /// Hides the flyout, reuses or rebuilds the window, sets the target page only when one is
        /// given so an earlier target stays, then pushes state after showing.
        /// </summary>
        public void ShowMain(string page = null)
        {
            if (!_webViewOk)
            {
                PromptForWebView2();
                return;
            }
            if (_flyout != null)
            {
                _flyout.HideFlyout();
            }
            if (_main == null || _main.IsDisposed)
            {
                _main = new MainWindow();
                _main.FormClosed += delegate { _main = null; };
            }
            if (!string.IsNullOrEmpty(page))
            {
                _main.TargetPage = page;
            }
            _main.ShowAndFocus();
            _main.PushState();
        }

        /// <summary>
        /// Feeds the live library, running game, news snapshot, pending updates and config into the
        /// static builder.
        /// </summary>
        public List<object> BuildGamesList()
        {
            return BuildGamesList(Library, CurrentGame, News != null ? News.Current : null, PendingUpdates,
                                  Config != null ? Config.Current : null);
        }

        /// <summary>
        /// Takes config from the live instance when there is one; with null config, pin state is
        /// false and last-played comes from the game itself.
        /// </summary>
        public static List<object> BuildGamesList(List<DetectedGame> library, DetectedGame running,
                                                  NewsSnapshot snap, List<PendingUpdate> pending)
        {
            return BuildGamesList(library, running, snap, pending, Instance != null && Instance.Config != null ? Instance.Config.Current : null);
        }

        /// <summary>
        /// One row per non-null game for the window UI, sorted pinned first, then by newest news
        /// timestamp descending, then by title ignoring case. A null library gives an empty list.
        /// </summary>
        public static List<object> BuildGamesList(List<DetectedGame> library, DetectedGame running,
                                                  NewsSnapshot snap, List<PendingUpdate> pending, AppConfig config)
        {
            List<object> empty = new List<object>();
            if (library == null)
            {
                return empty;
            }
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (DetectedGame g in library)
            {
                if (g == null)
                {
                    continue;
                }
                // Id when present, otherwise the title, so games without an id still get a key.
                string key = !string.IsNullOrEmpty(g.Id) ? g.Id : g.Title;
                bool canLaunch = ProtocolManager.CanLaunch(g);
                bool playing = ProtocolManager.IsGamePlaying(running, g);
                bool pinned = config != null && config.IsGamePinned(g.Title);
                DateTime? lp = config != null ? config.GetLastPlayed(g.Title) : g.LastPlayed;
                long lastPlayed = lp.HasValue ? ToMs(lp.Value) : 0;

                string siteKey = SiteKeys.KeyForTitle(g.Title);
                List<NewsStory> sNews = null;
                List<NewsStory> sPatch = null;
                if (snap != null && siteKey != null)
                {
                    if (snap.NewsByKey != null) { snap.NewsByKey.TryGetValue(siteKey, out sNews); }
                    if (snap.PatchesByKey != null) { snap.PatchesByKey.TryGetValue(siteKey, out sPatch); }
                }

                int patchCount = 0;
                int newCount = 0;
                if (snap != null)
                {
                    // With a live instance the session-aware digest is used; without one a digest
                    // is built from the snapshot's lists for this game.
                    GameDigest d = Instance != null ? Instance.GetDigest(g) : SiteApiClient.BuildDigest(g, g.LastPlayed, sNews, sPatch);
                    if (d != null)
                    {
                        patchCount = d.PatchCount;
                        newCount = d.Total;
                    }
                }

                PendingUpdate pu = null;
                if (pending != null)
                {
                    foreach (PendingUpdate u in pending)
                    {
                        if (u == null)
                        {
                            continue;
                        }
                        // Matches by app id together with launcher, or by title ignoring case; the
                        // first match wins.
                        if ((!string.IsNullOrEmpty(g.AppId) && string.Equals(u.AppId, g.AppId, StringComparison.OrdinalIgnoreCase) 
                             && string.Equals(u.Launcher, g.Launcher, StringComparison.OrdinalIgnoreCase))
                            || string.Equals(u.Title, g.Title, StringComparison.OrdinalIgnoreCase))
                        {
                            pu = u;
                            break;
                        }
                    }
                }
                bool hasUpdate = pu != null && (pu.Kind == "update" || pu.Kind == "preload");

                // Example: pending notes at timestamp 100 titled "Hotfix" and a patch story at 200
                // give timestamp 200 with the story's title. An update without notes keeps its
                // status as the label only if no story has a positive timestamp.
                long newestTs = 0;
                string newestLabel = null;
                if (pu != null)
                {
                    if (pu.NotesTs > newestTs)
                    {
                        newestTs = pu.NotesTs;
                        newestLabel = !string.IsNullOrEmpty(pu.NotesTitle) ? pu.NotesTitle : pu.Status;
                    }
                    else if (hasUpdate && newestTs == 0)
                    {
                        newestLabel = pu.Status;
                    }
                }
                if (sPatch != null)
                {
                    foreach (NewsStory s in sPatch)
                    {
                        if (s != null && s.TimestampMs > newestTs)
                        {
                            newestTs = s.TimestampMs;
                            newestLabel = s.Title;
                        }
                    }
                }
                if (sNews != null)
                {
                    foreach (NewsStory s in sNews)
                    {
                        if (s != null && s.TimestampMs > newestTs)
                        {
                            newestTs = s.TimestampMs;
                            newestLabel = s.Title;
                        }
                    }
                }
                if (newestLabel == null && hasUpdate && pu != null)
                {
                    newestLabel = pu.Status;
                }

                Dictionary<string, object> dict = new Dictionary<string, object>
                {
                    { "key", key },
                    { "title", g.Title },
                    { "launcher", g.Launcher },
                    { "canLaunch", canLaunch },
                    { "playing", playing },
                    { "pinned", pinned },
                    { "lastPlayed", lastPlayed },
                    { "newCount", newCount },
                    { "patchCount", patchCount },
                    { "hasUpdate", hasUpdate },
                    { "updateKey", pu != null ? pu.Key : null },
                    { "newestTs", newestTs },
                    { "newestLabel", newestLabel }
                };
                rows.Add(dict);
            }
            // The casts match the types stored in each row: bool for pinned, long for newestTs,
            // string for title.
            rows.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b)
            {
                bool pa = (bool)a["pinned"];
                bool pb = (bool)b["pinned"];
                if (pa != pb)
                {
                    return pa ? -1 : 1;
                }
                long ta = (long)a["newestTs"];
                long tb = (long)b["newestTs"];
                int cmp = tb.CompareTo(ta);
                if (cmp != 0)
                {
                    return cmp;
                }
                return string.Compare((string)a["title"], (string)b["title"], StringComparison.OrdinalIgnoreCase);
            });

            List<object> res = new List<object>();
            foreach (Dictionary<string, object> d in rows)
            {
                res.Add(d);
            }
            return res;
        }

        /// <summary>
        /// A fixed list in a fixed order; keys and names are parallel arrays and must keep the same
        /// length and order.
        /// </summary>
        public static List<object> BuildLaunchersList(List<DetectedGame> library)
        {
            string[] keys = { "steam", "battlenet", "epic", "ea", "ubisoft", "gog", "riot" };
            string[] names = { "Steam", "Battle.net", "Epic", "EA", "Ubisoft", "GOG", "Riot" };
            List<object> res = new List<object>();
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                bool installed = LauncherDispatcher.IsLauncherInstalled(key, library);
                Dictionary<string, object> row = new Dictionary<string, object>
                {
                    { "key", key },
                    { "name", names[i] },
                    { "installed", installed }
                };
                res.Add(row);
            }
            return res;
        }

        public void OpenCalendarPage()
        {
            string baseUrl = (Config.Current.SiteUrl ?? SiteApiClient.DefaultSiteUrl).TrimEnd('/');
            WebWindow.OpenWebLink(baseUrl + "/?view=calendar");
        }

        /// <summary>
        /// Closing the welcome by any means sets WelcomeDone, so it is not shown at startup again
        /// and the first-run startup default no longer applies.
        /// </summary>
        public void ShowWelcome()
        {
            if (_welcome == null || _welcome.IsDisposed)
            {
                _welcome = new WelcomeWindow();
                _welcome.FormClosed += delegate
                {
                    _welcome = null;
                    if (!Config.Current.WelcomeDone)
                    {
                        Config.Current.WelcomeDone = true;
                        Config.Save();
                    }
                };
            }
            _welcome.ShowAndFocus();
        }

        /// <summary>
        /// WelcomeDone is set before closing, so the FormClosed handler finds nothing to save; then
        /// a user-initiated scan runs and the flyout opens.
        /// </summary>
        public void FinishWelcome()
        {
            Config.Current.WelcomeDone = true;
            Config.Save();
            if (_welcome != null && !_welcome.IsDisposed)
            {
                _welcome.Close();
            }
            StartScan(true);
            ShowFlyout();
        }

        private bool _webViewPrompted;

        /// <summary>
        /// The flag blocks a second dialog while the modal one is open, since its message loop can
        /// still process other requests; it is cleared afterwards, so a later request prompts
        /// again.
        /// </summary>
        private void PromptForWebView2()
        {
            if (_webViewPrompted)
            {
                return;
            }
            _webViewPrompted = true;
            DialogResult res = MessageBox.Show(
                "ElneTo Companion needs Microsoft Edge WebView2 to show its windows. It's free and comes with Windows 10 and 11, but it's missing on this PC." +
                "\n\nOpen Microsoft's download page now?",
                "ElneTo Companion", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (res == DialogResult.Yes)
            {
                WebWindow.OpenWebLink(WebHost.RuntimeDownloadUrl);
            }
            _webViewPrompted = false;
        }

        /// <summary>
        /// Ends the message loop run for this application context.
        /// </summary>
        public void Quit()
        {
            ExitThread();
        }

        /// <summary>
        /// The static SystemEvents handler is removed because a static event keeps its subscriber
        /// alive. Timers go first so no tick starts new work, then watchers, news, tray and
        /// windows; errors from disposing windows are ignored.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
                if (_rescanTimer != null)
                {
                    _rescanTimer.Dispose();
                }
                if (_updateTimer != null)
                {
                    _updateTimer.Dispose();
                }
                _watcher.Dispose();
                _libraryWatcher.Dispose();
                News.Dispose();
                _tray.Dispose();
                Form[] all = { _flyout, _toast, _settings, _digest, _welcome, _main };
                foreach (Form f in all)
                {
                    if (f != null && !f.IsDisposed)
                    {
                        try { f.Dispose(); } catch { }
                    }
                }
                _ui.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Whole phrases, ignoring case; the text must contain one of these phrases, not just the
        /// word maintenance.
        /// </summary>
        private static readonly Regex MaintenanceWords = new Regex(
            @"\b(?:scheduled maintenance|server downtime|maintenance window|server maintenance|servers offline|downtime announced|planned maintenance|hotfix maintenance|outage window|servers are down for maintenance|under maintenance)\b",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 takes the first of: a month name with a day ("Mar 5th"), a clock time with am/pm
        /// or a zone ("9am", "14:00 UTC"), or today, tomorrow or tonight.
        /// </summary>
        private static readonly Regex MaintenanceWhen = new Regex(
            @"\b((?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]* \d{1,2}(?:st|nd|rd|th)?|\d{1,2}(?::\d{2})?\s*(?:am|pm|utc|est|pst|gmt|cet|bst)\b|\b(?:today|tomorrow|tonight)\b)",
            RegexOptions.IgnoreCase);
    }
}
