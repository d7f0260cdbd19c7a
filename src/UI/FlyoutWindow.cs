/*
 * Drives the tray popup panel. It sizes the window and places it near the taskbar on the cursor's
 * screen, builds the state object the flyout.html page renders, and turns page actions into calls
 * on App. The panel hides itself when it loses focus or when the user closes it. The time of that
 * hide stops a tray click that caused the deactivation from reopening it at once. Two fields track
 * OAuth sign-in progress; the sign-in callbacks update them and BuildState reports them. StoryJson
 * is also used by the digest window, so stories have the same shape on both pages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ElneTo.Common;
using ElneTo.Network;
using ElneTo.Protocol;

namespace ElneTo.UI
{
    // The tray panel, with a "Since you last played" section.
    public class FlyoutWindow : WebWindow
    {
        /// <summary>
        /// Default logical size in unscaled pixels, used when the panel size setting matches none
        /// of the named sizes.
        /// </summary>
        private const int LogicalWidth = 360;
        private const int LogicalHeight = 600;

        /// <summary>
        /// Set while an OAuth sign-in runs and cleared by its completion callback; _pairMsg holds
        /// the latest progress or result text for the page.
        /// </summary>
        private bool _pairBusy;
        private string _pairMsg;
        /// <summary>
        /// Starts at MinValue, so the first toggle is never blocked by the 300 ms check.
        /// </summary>
        private DateTime _hiddenAt = DateTime.MinValue;

        public FlyoutWindow() : base("flyout.html", WindowKind.Popup, new Size(LogicalWidth, LogicalHeight))
        {
        }

        public void ToggleNearTray()
        {
            if (Visible) { HideFlyout(); return; }
            // The panel was hidden a few ms before this click landed — do not
            // reopen it.
            if ((DateTime.Now - _hiddenAt).TotalMilliseconds < 300) return;
            ShowNearTray();
        }

        public void ShowNearTray()
        {
            EnsureAlive();
            var cursor = Cursor.Position;
            var screen = Screen.FromPoint(cursor);
            var wa = screen.WorkingArea;
            var bounds = screen.Bounds;
            // All sizes scale with the DPI factor at the cursor's monitor; at a scale of 1.5 the
            // margin is 18 pixels.
            float scale = Native.ScaleAt(cursor);
            int margin = (int)(12 * scale);

            var logical = SizeFor(App.Instance.Config.Current.PanelSize);
            // The scaled panel is clamped to the working area minus both margins. At 1.5, "large"
            // becomes 810 by 1110; on a working area 1040 pixels high, the height becomes 1040 -
            // 36 = 1004.
            int w = Math.Min((int)(logical.Width * scale), wa.Width - 2 * margin);
            int h = Math.Min((int)(logical.Height * scale), wa.Height - 2 * margin);
            // Set size before Location.
            Size = new Size(w, h);

            // The default anchor is the bottom-right corner of the working area. A working area
            // inset from the screen bounds shows which side the taskbar is on, and the anchor
            // moves to that side.
            int x = wa.Right - w - margin, y = wa.Bottom - h - margin;
            if (wa.Left > bounds.Left) x = wa.Left + margin;               // taskbar on the left
            if (wa.Top > bounds.Top) y = wa.Top + margin;                  // taskbar on top
            // With a side taskbar, the panel is centred on the cursor's height and clamped to stay
            // within the working area margins.
            if (wa.Right < bounds.Right || wa.Left > bounds.Left)          // vertical taskbar
                y = Math.Max(wa.Top + margin, Math.Min(cursor.Y - h / 2, wa.Bottom - h - margin));
            Location = new Point(x, y);

            // The page receives fresh state before the window becomes visible.
            PushState();
            base.Show();
            Activate();
            Native.SetForegroundWindow(Handle);      // a tray menu can hold the foreground
            if (View != null) View.Focus();
        }

        // Logical panel size for the configured panel size setting.
        public static Size SizeFor(string panelSize)
        {
            // A null or unrecognised setting gives the default 360 by 600 size.
            switch (panelSize)
            {
                case "compact": return new Size(320, 560);
                case "wide": return new Size(460, 680);
                case "large": return new Size(540, 740);
                default: return new Size(LogicalWidth, LogicalHeight);
            }
        }

        public void HideFlyout()
        {
            // Hiding an already hidden panel does nothing, so the hide time and the hidePanels
            // message are recorded only on a real hide.
            if (!Visible) return;
            Hide();
            _hiddenAt = DateTime.Now;
            PushMessage("hidePanels", new Dictionary<string, object>());
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // Any deactivation, such as a click on another window, hides the panel.
            HideFlyout();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the panel and keeps the window. Other close reasons, such as
            // application exit, go on to the base handler.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideFlyout();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override object BuildState()
        {
            var app = App.Instance;
            var cfg = app.Config.Current;
            var snap = app.News.Current;
            var library = app.Library;

            var headlines = new List<object>();
            // Headlines are added in snapshot order, stopping at 8.
            foreach (var s in snap.Headlines)
            {
                headlines.Add(StoryJson(s, app.Config.IsStorySeen(s)));
                if (headlines.Count >= 8) break;
            }

            // The most recent games with news since they were last played.
            var since = new List<object>();
            // Each entry from SinceLastPlayed(4) becomes a game with its patch and article counts
            // and its last-played time converted by App.ToMs.
            foreach (var kv in app.SinceLastPlayed(4))
                since.Add(new Dictionary<string, object>
                {
                    ["title"] = kv.Key.Title,
                    ["patches"] = kv.Value.PatchCount,
                    ["articles"] = kv.Value.ArticleCount,
                    ["lastPlayed"] = App.ToMs(kv.Value.LastPlayed)
                });

            object playing = null;
            var cur = app.CurrentGame;
            if (cur != null)
            {
                var dg = app.GetDigest(cur);
                playing = new Dictionary<string, object>
                {
                    ["title"] = cur.Title,
                    ["newCount"] = dg.Total
                };
            }

            var releases = new List<object>();
            // Releases are filtered against the library only when the setting is on; otherwise an
            // empty list is sent. The same list goes under both the releases and comingUp keys.
            if (cfg.ShowComingUp)
                foreach (var r in ReleaseFilterHelper.FilterComingUpForLibrary(snap.Releases, library, 7, 3, 0))
                    releases.Add(new Dictionary<string, object>
                    {
                        ["title"] = r.GameTitle,
                        ["days"] = r.DaysRemaining,
                        ["date"] = r.DateString,
                        ["url"] = r.Url,
                        ["type"] = r.Type,
                        ["isLibraryMatch"] = true
                    });

            var lastGame = app.LastPlayedGame();
            string lastTitle = lastGame != null ? lastGame.Title : null;
            // lastGamePlaying needs both a running game and a last-played game; ProtocolManager
            // decides whether they are the same game.
            bool lastPlaying = cur != null && lastGame != null &&
                ProtocolManager.IsGamePlaying(cur, lastGame);

            // syncOk is null until a sync time exists, which separates never synced from a failed
            // sync.
            return new Dictionary<string, object>
            {
                ["theme"] = app.ThemeName(),
                ["colorTheme"] = cfg.ColorTheme ?? "cyber-blue",
                ["fontId"] = cfg.FontId ?? "geist",
                ["paired"] = cfg.IsPaired,
                ["pairState"] = app.PairState(),
                ["isUserAccount"] = SiteApiClient.IsUserToken(cfg.Token),
                ["userDisplayName"] = cfg.UserDisplayName,
                ["oauthProviders"] = app.OAuthProviders,
                ["pairBusy"] = _pairBusy,
                ["pairMsg"] = _pairMsg,
                ["syncing"] = app.Syncing,
                ["syncOk"] = cfg.LastSyncAt.HasValue ? (object)cfg.LastSyncOk : null,
                ["syncMsg"] = cfg.LastSyncMessage,
                ["syncAgo"] = App.ToMs(cfg.LastSyncAt),
                ["gameCount"] = library.Count,
                ["playing"] = playing,
                ["since"] = since,
                ["updates"] = MainWindow.UpdatesJson(app.PendingUpdates),
                ["headlines"] = headlines,
                ["unread"] = app.News.UnreadCount(),
                ["refreshing"] = snap.Refreshing,
                ["refreshedAgo"] = App.ToMs(snap.RefreshedAt),
                ["releases"] = releases,
                ["comingUp"] = releases,
                ["showComingUp"] = cfg.ShowComingUp,
                ["comingUpLibraryOnly"] = cfg.ComingUpLibraryOnly,
                ["lastGame"] = lastTitle,
                ["lastGamePlaying"] = lastPlaying,
                ["games"] = app.BuildGamesList(),
                ["launchers"] = App.BuildLaunchersList(library),
                ["meta"] = MetaLookupHelper.ForInstalledGames(library)
            };
        }

        /// <summary>
        /// Shared story shape for the flyout and digest pages. rawTitle falls back to the display
        /// title when there is no raw title, and seen comes from the caller's config lookup.
        /// </summary>
        public static Dictionary<string, object> StoryJson(NewsStory s, bool seen)
        {
            return new Dictionary<string, object>
            {
                ["title"] = s.Title,
                ["rawTitle"] = s.RawTitle ?? s.Title,
                ["url"] = s.Url,
                ["source"] = s.SourceName,
                ["ts"] = s.TimestampMs,
                ["game"] = s.GameTitle,
                ["patch"] = s.IsPatchNote,
                ["image"] = s.ImageUrl,
                ["seen"] = seen
            };
        }

        protected override void OnAction(string action, Dictionary<string, object> msg)
        {
            var app = App.Instance;
            // Most actions hide the panel before opening another window or link. sync,
            // openLauncher, markAllRead and the two settings toggles leave it open; the toggles
            // also refresh the app and this page.
            switch (action)
            {
                case "close":
                case "escape":
                    HideFlyout();
                    break;
                case "startOAuthLogin":
                    // The provider defaults to google when the page sends none. The busy flag and
                    // opening message are pushed before the sign-in starts.
                    var provider = Str(msg, "provider") ?? "google";
                    _pairBusy = true;
                    _pairMsg = "Opening your browser to sign in…";
                    PushState();
                    // The first callback ends the attempt, clearing the busy flag and showing its
                    // result text. The second only updates the progress text while the attempt
                    // continues.
                    app.StartOAuthLogin(provider,
                        (ok, text, kind) => { _pairBusy = false; _pairMsg = text; PushState(); },
                        note => { _pairMsg = note; PushState(); });
                    break;
                case "sync":
                    app.StartScan(true);
                    break;
                case "openSettings":
                    HideFlyout();
                    app.ShowSettings(null);
                    break;
                case "pair":
                    HideFlyout();
                    app.ShowSettings("account");
                    break;
                case "openFeed":
                    HideFlyout();
                    OpenWebLink(app.Config.Current.SiteUrl);
                    break;
                case "launchLast":
                    HideFlyout();
                    app.LaunchLast();
                    break;
                case "openDigest":
                    HideFlyout();
                    app.ShowDigest(Str(msg, "game"));
                    break;
                case "updateGame":
                    HideFlyout();
                    app.UpdateGame(Str(msg, "key"));
                    break;
                case "openNotes":
                    HideFlyout();
                    app.OpenUpdateNotes(Str(msg, "key"));
                    break;
                case "openMain":
                    HideFlyout();
                    app.ShowMain(Str(msg, "page"));
                    break;
                case "launchGame":
                    HideFlyout();
                    app.LaunchGame(Str(msg, "key"));
                    break;
                case "openLauncher":
                    LauncherDispatcher.OpenLauncher(Str(msg, "key"));
                    break;
                case "openDriverLink":
                    HideFlyout();
                    DriverLinkHelper.OpenDriverLink(Str(msg, "key"));
                    break;
                case "markAllRead":
                    app.MarkAllRead();
                    break;
                case "openMeta":
                    HideFlyout();
                    OpenWebLink(Str(msg, "url"));
                    break;
                case "openRelease":
                    HideFlyout();
                    var coUrl = Str(msg, "url");
                    // Only a non-empty web link is opened; anything else falls back to the
                    // calendar page.
                    if (!string.IsNullOrEmpty(coUrl) && SiteApiClient.IsWebLink(coUrl))
                        OpenWebLink(coUrl);
                    else
                        app.OpenCalendarPage();
                    break;
                case "openCalendar":
                    HideFlyout();
                    app.OpenCalendarPage();
                    break;
                case "setComingUpLibraryOnly":
                    app.Config.SetComingUpLibraryOnly(Bool(msg, "on"));
                    app.RefreshUi();
                    PushState();
                    break;
                case "togglePin":
                    app.Config.TogglePin(Str(msg, "game"));
                    app.RefreshUi();
                    PushState();
                    break;
                case "quit":
                    // quit hands shutdown to App without hiding the panel first.
                    app.Quit();
                    break;
            }
        }
    }
}
