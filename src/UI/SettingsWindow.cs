/*
 * Runs the settings page and its two-way traffic with the HTML side. BuildState reads the app
 * configuration, game library, pairing status and hardware data, and turns them into one
 * dictionary that the page renders. The page sends actions back to OnAction. Most actions change
 * the configuration, save it, maybe start a rescan, and then fall through to one PushState at the
 * end so the page shows the new values. Some fields live across pushes: the pairing message, the
 * busy flags and the cached QR code. The section to open, the pasted token and the success flag
 * are each handed to the page in one build only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ElneTo.Common;
using ElneTo.Config;
using ElneTo.Network;
using ElneTo.Protocol;
using ElneTo.Scanner;
using ElneTo.Setup;
using Microsoft.Win32;

namespace ElneTo.UI
{
    /// <summary>The settings window - a small HTML page rendered by WebView2, with a native folder
    /// picker and pairing-token clipboard for the few things a web page can't do by itself.</summary>
    public class SettingsWindow : WebWindow
    {
        /// <summary>
        /// Set by OpenAt and cleared by the next BuildState, so the page jumps to this section once
        /// and later refreshes leave the user where they are.
        /// </summary>
        private string _section;       // section to open - used once for a "Settings > ..." jump
        /// <summary>
        /// True while a pairing or OAuth sign-in is running. The completion callback clears it;
        /// progress notes leave it set.
        /// </summary>
        private bool _pairBusy;
        /// <summary>
        /// The QR code is reused only while _qrToken still matches the current token and _qrAt is
        /// under four minutes old. Otherwise BuildState passes null instead of the code.
        /// </summary>
        private string _qrCode;        // a one-time code for the QR pairing link
        private string _qrToken;       // the token the code belongs to
        private DateTime _qrAt;        // when it was made
        /// <summary>
        /// Guards makeQr so that a second click cannot queue another network request while one is
        /// still running.
        /// </summary>
        private bool _qrBusy;          // creating a code (a network call off the UI thread)
        /// <summary>
        /// Message text and its kind, such as "info" or "warn", shown in the pairing area. They
        /// stay across pushes until an action replaces or clears them.
        /// </summary>
        private string _pairMsg;
        private string _pairMsgKind;
        private bool _pairOk;
        /// <summary>
        /// A token read from the clipboard. It is sent to the page in the next state build and then
        /// dropped.
        /// </summary>
        private string _pasted;

        /// <summary>
        /// Hosts settings.html in a framed window of 1040 by 720 logical pixels.
        /// </summary>
        public SettingsWindow()
            : base("settings.html", WindowKind.Framed, new Size(1040, 720))
        {
            Text = "ElneTo Companion – Settings";
            Activated += (s, e) => PushState();      // refresh launcher/folder numbers on every open
        }

        /// <summary>
        /// The section is stored before the push, so whichever state build runs next carries it.
        /// That may be the one from Activated during ShowAndFocus or the explicit push after it.
        /// </summary>
        public void OpenAt(string section)
        {
            _section = section;
            ShowAndFocus();
            PushState();
        }

        /// <summary>
        /// Builds the full page state on every push. All lookups are repeated each time, so the
        /// page always reflects the current configuration and library.
        /// </summary>
        protected override object BuildState()
        {
            App app = App.Instance;
            AppConfig cfg = app.Config.Current;
            List<DetectedGame> library = app.Library;

            // Counts games per launcher id, ignoring case. A game with no launcher is counted
            // under the empty key. TryGetValue leaves n at 0 for a new key, so the first game
            // stores 1.
            Dictionary<string, int> perLauncher = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (DetectedGame g in library)
            {
                int n;
                perLauncher.TryGetValue(g.Launcher ?? "", out n);
                perLauncher[g.Launcher ?? ""] = n + 1;
            }
            List<object> launchers = new List<object>();
            // Only ids from GameDetector.LauncherIds get a row. Games counted under any other id
            // still add to gameCount but appear in no launcher row.
            foreach (string id in GameDetector.LauncherIds)
            {
                int count;
                perLauncher.TryGetValue(id, out count);
                launchers.Add(new Dictionary<string, object>
                {
                    { "id", id },
                    { "name", GameDetector.LauncherDisplayName(id) },
                    { "enabled", cfg.IsLauncherEnabled(id) },
                    { "count", count }
                });
            }

            // Ignored games that are no longer in the library can't be unignored from the per-game
            // list, so they get their own chip section with a clear (x).
            List<string> ignored = new List<string>(cfg.IgnoredGames ?? new List<string>());
            // Ignored titles are copied from the configuration before sorting, so the stored list
            // keeps its order.
            ignored.Sort(StringComparer.OrdinalIgnoreCase);

            List<object> games = new List<object>();
            // The library is copied before sorting by title, so app.Library itself is not
            // reordered.
            List<DetectedGame> sorted = new List<DetectedGame>(library);
            sorted.Sort(delegate(DetectedGame a, DetectedGame b)
            {
                return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            });
            foreach (DetectedGame g in sorted)
            {
                games.Add(new Dictionary<string, object>
                {
                    { "title", g.Title },
                    { "launcher", GameDetector.LauncherDisplayName(g.Launcher) },
                    { "muted", cfg.IsGameMuted(g.Title) },
                    { "ignored", cfg.IsGameIgnored(g.Title) }
                });
            }

            // How auto-sync does its work is only knowable on this machine, so it comes from here.
            string tokenNow = cfg.Token ?? "";
            // Tokens longer than 12 characters are shown as a type label plus their last four
            // characters. For example, a 20-character user token becomes "wn_usr_••••••••"
            // followed by its final four characters. Shorter tokens, including an empty one, are
            // passed through unchanged.
            bool isUser = SiteApiClient.IsUserToken(tokenNow);
            string masked = tokenNow.Length > 12
                ? ((isUser ? "wn_usr_••••••••" : "wn_comp_••••••••") + tokenNow.Substring(tokenNow.Length - 4))
                : tokenNow;

            List<object> launcherSettingsList = new List<object>();
            foreach (LauncherInfo li in LauncherDispatcher.AllLaunchers)
            {
                launcherSettingsList.Add(new Dictionary<string, object>
                {
                    { "id", li.Id },
                    { "name", li.DisplayName },
                    { "hasSettings", li.HasDirectSettingsUri },
                    { "instructions", li.AutoDownloadInstructions }
                });
            }
            // Missing panel size, color theme and font fall back to "normal", "cyber-blue" and
            // "geist". The QR link gets the cached code only under the four-minute, same-token
            // rule; otherwise null is passed in its place.
            Dictionary<string, object> state = new Dictionary<string, object>
            {
                { "theme", app.ThemeName() },
                { "themeSetting", cfg.Theme },
                { "version", App.Version },
                { "panelSize", cfg.PanelSize ?? "normal" },
                { "colorTheme", cfg.ColorTheme ?? "cyber-blue" },
                { "fontId", cfg.FontId ?? "geist" },
                { "themeUpdatedAt", cfg.ThemeUpdatedAt },
                { "paired", cfg.IsPaired },
                { "pairState", app.PairState() },
                { "tokenMasked", masked },
                { "isUserAccount", isUser },
                { "userDisplayName", cfg.UserDisplayName },
                { "oauthProviders", app.OAuthProviders },
                { "qrPairUrl", SiteApiClient.QrPairUrl(cfg.SiteUrl, tokenNow,
                    _qrToken == tokenNow && (DateTime.UtcNow - _qrAt).TotalMinutes < 4 ? _qrCode : null) },
                { "qrBusy", _qrBusy },
                { "pairBusy", _pairBusy },
                { "pairMsg", _pairMsg },
                { "pairMsgKind", _pairMsgKind },
                { "pairOk", _pairOk },
                { "clipboardToken", App.ClipboardToken() != null },
                { "siteUrl", cfg.SiteUrl },
                { "syncing", app.Syncing },
                { "syncOk", cfg.LastSyncAt.HasValue && cfg.LastSyncOk },
                { "syncMsg", cfg.LastSyncMessage },
                { "syncAgo", App.ToMs(cfg.LastSyncAt) },
                { "gameCount", library.Count },
                { "autoSync", cfg.AutoSync },
                { "launchers", launchers },
                { "folders", cfg.CustomScanFolders },
                { "notifications", cfg.NotificationsEnabled },
                { "quietFullscreen", cfg.QuietDuringFullscreen },
                { "popupSeconds", cfg.PopupSeconds },
                { "gameOverlay", cfg.GameOverlay },
                { "overlayCorner", cfg.OverlayCorner },
                { "overlayScope", cfg.OverlayScope },
                { "overlayMaxPerHour", cfg.OverlayMaxPerHour },
                { "hardwareBrands", HardwareNames(cfg.HardwareBrands) },
                { "hardwareDevices", DeviceNames(cfg.HardwareDevices) },
                { "hardwareScanned", cfg.HardwareScannedAt.HasValue },
                { "hardwareAgo", App.ToMs(cfg.HardwareScannedAt) },
                { "hardwareScanning", app.HardwareScanning },
                { "games", games },
                { "ignoredGames", ignored },
                { "protocolOn", !cfg.ProtocolDisabled && ProtocolManager.IsRegisteredToThisExe(null) },
                { "remindAutoDownloads", cfg.RemindAutoDownloads },
                { "launcherSettingsList", launcherSettingsList },
                { "startup", ConfigManager.IsStartupRegistered() },
                { "showComingUp", cfg.ShowComingUp },
                { "comingUpLibraryOnly", cfg.ComingUpLibraryOnly },
                { "autoUpdate", cfg.AutoUpdate },
                { "updateStatus", app.UpdateStatus },
                { "updateBusy", app.UpdateBusy }
            };

            // These two values are delivered once and then cleared, so a refresh caused by
            // Activated does not repeat the jump or paste the token again.
            if (_section != null) { state["section"] = _section; _section = null; }
            if (_pasted != null) { state["pastedToken"] = _pasted; _pasted = null; }
            // Only the flag resets here. _pairMsg stays visible until a later action changes it.
            _pairOk = false;   // success/failure is reported once
            return state;
        }

        /// <summary>Kind and name of each stored device, for display.</summary>
        private static List<object> DeviceNames(List<string> encoded)
        {
            // A null list gives an empty result. Entries that HardwareDevice.Decode cannot turn
            // into a device are skipped rather than shown.
            List<object> list = new List<object>();
            if (encoded == null) return list;
            foreach (string e in encoded)
            {
                HardwareDevice d = HardwareDevice.Decode(e);
                if (d == null) continue;
                list.Add(new Dictionary<string, object>
                {
                    { "kind", HardwareScanner.KindLabel(d.Kind) },
                    { "name", d.Name }
                });
            }
            return list;
        }

        private static List<object> HardwareNames(List<string> ids)
        {
            // Pairs each stored brand id with its display name. A null list gives an empty result.
            List<object> list = new List<object>();
            if (ids == null) return list;
            foreach (string id in ids)
                list.Add(new Dictionary<string, object>
                {
                    { "id", id },
                    { "name", HardwareScanner.DisplayName(id) }
                });
            return list;
        }

        /// <summary>
        /// Every case that ends in break reaches the PushState at the end. Cases that return skip
        /// it: escape closes the window, and the OAuth and QR cases push on their own before and
        /// after their asynchronous work.
        /// </summary>
        protected override void OnAction(string action, Dictionary<string, object> msg)
        {
            App app = App.Instance;
            AppConfig cfg = app.Config.Current;
            switch (action)
            {
                case "escape":
                    Close();
                    return;

                case "startOAuthLogin":
                {
                    // With no provider in the message, sign-in uses "google".
                    string p = Str(msg, "provider") ?? "google";
                    _pairBusy = true;
                    _pairMsg = "Opening your browser to sign in…";
                    _pairMsgKind = "info";
                    // Pushed before the sign-in starts, so the page shows the busy state and
                    // message right away.
                    PushState();
                    // The first callback reports the final result and clears the busy flag. The
                    // second only updates the message with progress notes, so the page stays busy
                    // while it runs.
                    app.StartOAuthLogin(p,
                        delegate(bool ok, string text, string kind)
                        {
                            _pairBusy = false;
                            _pairOk = ok;
                            _pairMsg = text;
                            _pairMsgKind = kind;
                            PushState();
                        },
                        delegate(string note)
                        {
                            _pairMsg = note;
                            _pairMsgKind = "info";
                            PushState();
                        });
                    return;
                }

                case "openPairPage":
                    app.OpenPairPage();
                    return;

                case "makeQr":
                {
                    // Creating a one-time code is a network call; never block the page while it runs.
                    string site = cfg.SiteUrl;
                    string tok = cfg.Token ?? "";
                    // QR codes are made only for user tokens, and only one request runs at a time.
                    if (!SiteApiClient.IsUserToken(tok) || _qrBusy) return;
                    _qrBusy = true;
                    PushState();
                    // The site and token were captured before queuing. _qrToken records the token
                    // the code was made for, so if the user re-pairs meanwhile, BuildState will
                    // not show the stale code.
                    ThreadPool.QueueUserWorkItem(delegate(object state)
                    {
                        string code = SiteApiClient.CreateQrCode(site, tok);
                        // Results are applied on the UI thread through app.OnUi, so these fields
                        // and PushState are touched from that thread only.
                        app.OnUi(delegate
                        {
                            _qrBusy = false;
                            _qrCode = code;
                            _qrToken = tok;
                            _qrAt = DateTime.UtcNow;
                            // A failed request still stores a null code and a new timestamp, so no
                            // QR code is shown, and a warning is added.
                            if (code == null)
                            {
                                _pairMsg = "Couldn't make a phone code. Check your connection and try again.";
                                _pairMsgKind = "warn";
                            }
                            PushState();
                        });
                    });
                    return;
                }

                case "pasteToken":
                    // When a token is found, the old message is cleared and the token reaches the
                    // page through pastedToken in the next build.
                    _pasted = App.ClipboardToken();
                    if (_pasted == null)
                    {
                        _pairMsg = "There's no pairing code on your clipboard yet. Copy it on the site first.";
                        _pairMsgKind = "warn";
                    }
                    else
                        _pairMsg = null;
                    break;

                case "setToken":
                    // Busy state is not pushed here; the PushState after the switch shows it. The
                    // callback clears it and pushes the result.
                    _pairBusy = true;
                    _pairMsg = "Checking the code with ElneTo…";
                    _pairMsgKind = "info";
                    app.PairWith(Str(msg, "token"), delegate(bool ok, string text, string kind)
                    {
                        _pairBusy = false;
                        _pairMsg = text;
                        _pairMsgKind = kind;
                        _pairOk = ok;
                        PushState();
                    });
                    break;

                case "clearToken":
                    // Unpairing only happens after the user confirms with Yes. Choosing No leaves
                    // the token and message as they were.
                    if (MessageBox.Show(this, "Unpair this PC? The site keeps the games it already has, " +
                        "but new games won't be sent until you pair again.",
                        "Unpair", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        app.Unpair();
                        _pairMsg = null;
                    }
                    break;

                case "sync":
                    // Both sync and rescan start the same scan with true. Configuration changes
                    // below use false.
                    app.StartScan(true);
                    break;

                case "rescan":
                    app.StartScan(true);
                    break;

                case "setAutoSync":
                    cfg.AutoSync = Bool(msg, "on");
                    app.Config.Save();
                    break;

                case "setSiteUrl":
                {
                    string url = (Str(msg, "url") ?? "").Trim().TrimEnd('/');
                    if (url.Length == 0) url = SiteApiClient.DefaultSiteUrl;
                    // HTTPS only.
                    if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        || !SiteApiClient.IsWebLink(url))
                    {
                        // When the address is rejected, the stored SiteUrl is left unchanged.
                        MessageBox.Show(this, "The site address must start with https://",
                            "Site address", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                    }
                    // The normalized address is saved, then news is refreshed so it loads from the
                    // new site.
                    cfg.SiteUrl = SiteApiClient.NormalizeSiteUrl(url);
                    app.Config.Save();
                    app.News.Refresh(true);
                    break;
                }

                case "setLauncher":
                    // Turning a launcher on or off changes what is found, so a rescan follows the
                    // save.
                    cfg.SetLauncherEnabled(Str(msg, "id"), Bool(msg, "on"));
                    app.Config.Save();
                    app.StartScan(false);
                    break;

                case "addFolder":
                {
                    using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                    {
                        dlg.Description = "Pick a folder that holds games (each game in its own folder).";
                        dlg.ShowNewFolderButton = false;   // this dialog is for adding an existing folder
                        // A folder is added only when the dialog returns OK, the path exists and
                        // the path is not already listed, ignoring case. Duplicates therefore
                        // never enter the list.
                        if (dlg.ShowDialog(this) == DialogResult.OK &&
                            Directory.Exists(dlg.SelectedPath) &&
                            !cfg.CustomScanFolders.Exists(delegate(string f)
                            {
                                return string.Equals(f, dlg.SelectedPath, StringComparison.OrdinalIgnoreCase);
                            }))
                        {
                            cfg.CustomScanFolders.Add(dlg.SelectedPath);
                            app.Config.Save();
                            app.StartScan(false);
                        }
                    }
                    break;
                }

                case "removeFolder":
                    // Removes every entry matching the path, ignoring case. A path not in the list
                    // removes nothing, but the configuration is still saved and a rescan still
                    // runs.
                    cfg.CustomScanFolders.RemoveAll(delegate(string f)
                    {
                        return string.Equals(f, Str(msg, "path"), StringComparison.OrdinalIgnoreCase);
                    });
                    app.Config.Save();
                    app.StartScan(false);
                    break;

                case "setNotifications":
                    cfg.NotificationsEnabled = Bool(msg, "on");
                    app.Config.Save();
                    break;

                case "setQuiet":
                    cfg.QuietDuringFullscreen = Bool(msg, "on");
                    app.Config.Save();
                    break;

                case "setPopupSeconds":
                    // Clamped to 3 through 30 seconds, with 8 as the default when the value is
                    // missing. For example, 50 becomes 30 and 1 becomes 3.
                    cfg.PopupSeconds = Math.Max(3, Math.Min(30, Int(msg, "n", 8)));
                    app.Config.Save();
                    break;

                case "setGameOverlay":
                    cfg.GameOverlay = Bool(msg, "on");
                    app.Config.Save();
                    break;

                case "setOverlayCorner":
                    // The corner string is normalized by AppConfig before storing, so the toast's
                    // corner checks get a known value.
                    cfg.OverlayCorner = AppConfig.NormalizeOverlayCorner(Str(msg, "v"));
                    app.Config.Save();
                    break;

                case "setOverlayScope":
                    // Any value other than "all" is stored as "playing".
                    cfg.OverlayScope = Str(msg, "v") == "all" ? "all" : "playing";
                    app.Config.Save();
                    break;

                case "setOverlayMax":
                    // Clamped to 1 through 10 overlays per hour, with 3 as the default.
                    cfg.OverlayMaxPerHour = Math.Max(1, Math.Min(10, Int(msg, "n", 3)));
                    app.Config.Save();
                    break;

                case "testOverlay":
                    app.ShowSampleOverlay();
                    break;

                case "scanHardware":
                    app.StartHardwareScan(true);
                    break;

                case "openDriverNews":
                    app.OpenDriverNews();
                    break;

                case "clearHardware":
                    // The lists are replaced with empty ones rather than nulled, and the scan time
                    // is reset. BuildState then reports no scan, and the static device cache is
                    // cleared too.
                    cfg.HardwareBrands = new List<string>();
                    cfg.HardwareDevices = new List<string>();
                    cfg.HardwareScannedAt = null;
                    HardwareScanner.LastDevices = null;
                    app.Config.Save();
                    break;

                case "setMuted":
                    // Muting goes through ConfigManager and is not followed by a rescan, unlike
                    // the ignore cases below.
                    app.Config.SetGameMuted(Str(msg, "title"), Bool(msg, "muted"));
                    break;

                case "setIgnored":
                    // Ignoring or unignoring changes the library contents, so a rescan follows.
                    app.Config.SetGameIgnored(Str(msg, "title"), Bool(msg, "ignored"));
                    app.StartScan(false);
                    break;

                case "unignore":
                    app.Config.SetGameIgnored(Str(msg, "title"), false);
                    app.StartScan(false);
                    break;

                case "testPopup":
                    app.ShowSamplePopup();
                    break;

                case "setProtocol":
                    // The stored flag and the protocol registration are changed together, then
                    // saved. BuildState reports the protocol as on only when it is not disabled
                    // and is registered to this executable.
                    if (Bool(msg, "on"))
                    {
                        cfg.ProtocolDisabled = false;
                        ProtocolManager.RegisterProtocol(null);
                    }
                    else
                    {
                        cfg.ProtocolDisabled = true;
                        ProtocolManager.UnregisterProtocol();
                    }
                    app.Config.Save();
                    break;

                case "setRemindAutoDownloads":
                    cfg.RemindAutoDownloads = Bool(msg, "on");
                    app.Config.Save();
                    break;

                case "openLauncherSettings":
                    LauncherDispatcher.OpenSettings(Str(msg, "launcher"));
                    break;

                case "openLauncher":
                    LauncherDispatcher.OpenLauncher(Str(msg, "launcher"));
                    break;

                case "setStartup":
                    app.Config.SetLaunchOnStartup(Bool(msg, "on"));
                    break;

                case "setAutoUpdate":
                    cfg.AutoUpdate = Bool(msg, "on");
                    app.Config.Save();
                    break;

                case "checkUpdate":
                    app.CheckForUpdate(true);
                    break;

                case "uninstall":
                    try
                    {
                        // Runs unins000.exe from the program's own folder if it exists; otherwise
                        // it opens the Windows apps settings page. The using blocks release the
                        // process handles at once, and any failure is logged.
                        string dir = Path.GetDirectoryName(SelfInstall.CurrentExe) ?? "";
                        string unins = Path.Combine(dir, "unins000.exe");
                        if (File.Exists(unins))
                            using (Process.Start(new ProcessStartInfo(unins) { UseShellExecute = true })) { }
                        else
                            using (Process.Start(new ProcessStartInfo("ms-settings:appsfeatures")
                            {
                                UseShellExecute = true
                            })) { }
                    }
                    catch (Exception ex) { Logger.Error("Uninstall start failed", ex); }
                    break;

                case "setTheme":
                {
                    string t = Str(msg, "v");
                    // Only "system" is kept as given; any other value becomes "dark". RefreshUi
                    // then applies the theme to the open windows.
                    cfg.Theme = t == "system" ? "system" : "dark";
                    app.Config.Save();
                    app.RefreshUi();
                    break;
                }

                case "setPanelSize":
                    app.Config.SetPanelSize(Str(msg, "v"));
                    break;

                case "setShowComingUp":
                    app.Config.SetShowComingUp(Bool(msg, "on"));
                    // Hiding it removes what's already on screen, not just future pop-ups.
                    app.RefreshUi();
                    break;

                case "setComingUpLibraryOnly":
                    app.Config.SetComingUpLibraryOnly(Bool(msg, "on"));
                    app.RefreshUi();
                    break;

                case "setColorTheme":
                {
                    string name = Str(msg, "colorTheme");
                    // Empty or missing names are ignored, so the current color theme stays. The
                    // same applies to the font below.
                    if (!string.IsNullOrEmpty(name)) app.SetColorTheme(name, true);
                    break;
                }

                case "setFont":
                {
                    string id = Str(msg, "fontId");
                    if (!string.IsNullOrEmpty(id)) app.SetFont(id, true);
                    break;
                }

                case "syncTheme":
                    app.SyncThemeWithSite();
                    break;

                case "openSite":
                    OpenWebLink(cfg.SiteUrl);
                    break;

                case "openLogs":
                    try
                    {
                        // Explorer's /select option opens the log folder with the file
                        // highlighted. Nothing happens when there is no log file, and errors are
                        // swallowed.
                        string log = Logger.LogFilePath;
                        if (log != null && File.Exists(log))
                            using (Process.Start("explorer.exe", "/select,\"" + log + "\"")) { }
                    }
                    catch { }
                    break;
            }
            // Reached by every case that breaks, and by any action name not listed above, so the
            // page always gets fresh state after such a message.
            PushState();
        }
    }
}
