/*
 * Produces the dashboard window's whole page state as one nested dictionary of values, lists and
 * dictionaries, and turns action strings sent back by main.html into calls on App.Instance, its
 * Config, or the launcher and driver helpers. BuildState reads headlines, per-game news, pending
 * updates, release rows, games, launchers and drivers from the shared App singleton, so each
 * snapshot reflects that state at the moment of the call. OnAction changes that state. For the two
 * settings actions it writes Config before asking for a new snapshot, so the next BuildState sees
 * the new values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ElneTo.Common;
using ElneTo.Network;
using ElneTo.Protocol;
using ElneTo.Scanner;

namespace ElneTo.UI
{
    /// <summary>The framed, standard-cursor work window.</summary>
    public class MainWindow : WebWindow
    {
        /// <summary>
        /// The page main.html should open on the next state snapshot. Read-and-reset by
        /// BuildState, so it is delivered exactly once.
        /// </summary>
        public string TargetPage { get; set; }

        public MainWindow() : base("main.html", WindowKind.Framed, new Size(1100, 760))
        {
            Text = "ElneTo Companion";
        }

        /// <summary>Pending-update payload for the page.</summary>
        public static List<object> UpdatesJson(List<PendingUpdate> list)
        {
            // hasNotes is derived from NotesUrl, but the URL itself is not sent. The page
            // identifies an update by key, which the openNotes action in OnAction passes back to
            // app.OpenUpdateNotes.
            var result = new List<object>();
            foreach (var u in list)
            {
                // A null result from LauncherDispatcher.GetInfo makes canUpdate false and falls
                // back to GameDetector.LauncherDisplayName for the launcher name.
                var li = LauncherDispatcher.GetInfo(u.Launcher);
                result.Add(new Dictionary<string, object>
                {
                    { "key", u.Key },
                    { "title", u.Title },
                    { "kind", u.Kind },
                    { "status", u.Status },
                    { "launcher", li != null ? li.DisplayName : GameDetector.LauncherDisplayName(u.Launcher) },
                    { "canUpdate", li != null },
                    { "size", UpdateDetector.FormatSize(u.BytesRemaining) },
                    { "notes", u.NotesTitle },
                    { "notesSource", u.NotesSource },
                    { "notesTs", u.NotesTs },
                    { "hasNotes", u.NotesUrl != null }
                });
            }
            return result;
        }

        // The whole dashboard state — main.js renders its tabs from this one snapshot.
        protected override object BuildState()
        {
            var app = App.Instance;
            var s = app.Config.Current;
            var snap = app.News.Current;
            var lib = app.Library;

            // First 40 headlines
            var stories = new List<object>();
            // The count is checked after each Add, so at most 40 stories are included, in
            // Headlines order, each with its seen flag from Config.
            foreach (var story in snap.Headlines)
            {
                stories.Add(FlyoutWindow.StoryJson(story, app.Config.IsStorySeen(story)));
                if (stories.Count >= 40) break;
            }

            // News since each game was last played
            var since = new List<object>();
            foreach (var kv in app.SinceLastPlayed(8))
                since.Add(new Dictionary<string, object>
                {
                    { "title", kv.Key.Title },
                    { "patches", kv.Value.PatchCount },
                    { "articles", kv.Value.ArticleCount },
                    { "lastPlayed", App.ToMs(kv.Value.LastPlayed) }
                });

            // playing stays null when no game is current, so the page receives null rather than an
            // empty object. newCount is the digest total for the current game.
            object playing = null;
            var cur = app.CurrentGame;
            if (cur != null)
            {
                var d = app.GetDigest(cur);
                playing = new Dictionary<string, object> { { "title", cur.Title }, { "newCount", d.Total } };
            }

            var releases = new List<object>();
            var comingUp = new List<object>();
            // With ShowComingUp off, releases and comingUp are both sent as empty lists.
            if (s.ShowComingUp)
            {
                var libraryMatches = new List<ReleaseReminder>();
                var comingUpExtras = new List<ReleaseReminder>();
                foreach (var r in snap.Releases)
                {
                    // Only releases 0 to 45 days out, both ends inclusive, are considered. Each
                    // one is sorted by whether it matches a library title.
                    if (r.DaysRemaining < 0 || r.DaysRemaining > 45) continue;
                    if (ReleaseFilterHelper.IsLibraryMatch(r.GameTitle, lib))
                        libraryMatches.Add(r);
                    else
                        comingUpExtras.Add(r);
                }

                // Library matches always come first, and other releases are appended only when
                // ComingUpLibraryOnly is off. The cap of 8 applies to the combined list: for
                // example, 3 matches and 10 others yield the 3 matches followed by the first 5
                // others.
                var releasesForTab = new List<ReleaseReminder>();
                releasesForTab.AddRange(libraryMatches);
                if (!s.ComingUpLibraryOnly)
                    releasesForTab.AddRange(comingUpExtras);

                foreach (var r in releasesForTab)
                {
                    // Running the match again gives true for rows from libraryMatches and false
                    // for the rest, because IsLibraryMatch depends only on the title and the
                    // library.
                    bool isMatch = ReleaseFilterHelper.IsLibraryMatch(r.GameTitle, lib);
                    releases.Add(new Dictionary<string, object>
                    {
                        { "title", r.GameTitle },
                        { "days", r.DaysRemaining },
                        { "date", r.DateString },
                        { "url", r.Url },
                        { "type", r.Type },
                        { "isLibraryMatch", isMatch }
                    });
                    if (releases.Count >= 8) break;
                }

                // comingUp is built separately from releases: library-owned releases 0 to 14 days
                // out, soonest first, at most 5, whatever ComingUpLibraryOnly says. isLibraryMatch
                // is fixed to true because the filter keeps only matches.
                foreach (var r in ReleaseFilterHelper.FilterComingUpForLibrary(snap.Releases, lib, 14, 5, 0))
                    comingUp.Add(new Dictionary<string, object>
                    {
                        { "title", r.GameTitle },
                        { "days", r.DaysRemaining },
                        { "date", r.DateString },
                        { "url", r.Url },
                        { "type", r.Type },
                        { "isLibraryMatch", true }
                    });
            }

            // TargetPage is delivered exactly once — read and reset here.
            var lastGame = app.LastPlayedGame();
            // Every BuildState call consumes the value, so later snapshots carry a null targetPage
            // until TargetPage is set again.
            string tp = TargetPage;
            TargetPage = null;

            // New-posts count = sum of the per-game new counts in the games list.
            var games = app.BuildGamesList();
            // Entries that are not dictionaries, or that have no newCount, add nothing, and
            // Convert.ToInt32 accepts any boxed numeric type. Example: games with newCount 3 and 2
            // plus one without the key give 5.
            int newPostsCount = 0;
            foreach (var g in games)
            {
                var gd = g as Dictionary<string, object>;
                if (gd != null && gd.ContainsKey("newCount"))
                    newPostsCount += Convert.ToInt32(gd["newCount"]);
            }

            // colorTheme and fontId fall back to cyber-blue and geist when the config value is
            // null. lastGame is sent as a title string or null.
            return new Dictionary<string, object>
            {
                { "theme", app.ThemeName() },
                { "colorTheme", s.ColorTheme ?? "cyber-blue" },
                { "fontId", s.FontId ?? "geist" },
                { "paired", s.IsPaired },
                { "syncing", app.Syncing },
                { "gameCount", lib.Count },
                { "updates", UpdatesJson(app.PendingUpdates) },
                { "playing", playing },
                { "since", since },
                { "headlines", stories },
                { "unread", app.News.UnreadCount() },
                { "refreshing", snap.Refreshing },
                { "refreshedAgo", App.ToMs(snap.RefreshedAt) },
                { "releases", releases },
                { "comingUp", comingUp },
                { "newPostsCount", newPostsCount },
                { "showComingUp", s.ShowComingUp },
                { "comingUpLibraryOnly", s.ComingUpLibraryOnly },
                { "lastGame", lastGame != null ? lastGame.Title : null },
                { "version", App.Version },
                { "targetPage", tp },
                { "games", games },
                { "launchers", App.BuildLaunchersList(lib) },
                { "drivers", DriverLinkHelper.BuildDriversList(HardwareScanner.GetLastDevices()) },
                { "hardwareScanning", app.HardwareScanning }
            };
        }

        protected override void OnAction(string action, Dictionary<string, object> msg)
        {
            var app = App.Instance;
            // Action names not listed here match no case and are ignored.
            switch (action)
            {
                case "escape":             // Esc -> close the window
                    Close();
                    break;
                case "launchGame":
                    app.LaunchGame(Str(msg, "key"));
                    break;
                case "openLauncher":
                    LauncherDispatcher.OpenLauncher(Str(msg, "key"));
                    break;
                case "openDriverLink":
                    DriverLinkHelper.OpenDriverLink(Str(msg, "key"));
                    break;
                case "scanHardware":
                case "scanDrivers":
                    app.StartHardwareScan(false);
                    break;
                case "openUrl":
                {
                    // Only safe web links are opened
                    var url = Str(msg, "url");
                    // The story is marked seen only when its link passes IsWebLink and is opened.
                    // An empty or rejected URL does nothing.
                    if (!string.IsNullOrEmpty(url) && SiteApiClient.IsWebLink(url))
                    {
                        OpenWebLink(url);
                        app.MarkStorySeen(url);
                    }
                    break;
                }
                case "updateGame":
                    app.UpdateGame(Str(msg, "key"));
                    break;
                case "openNotes":
                    app.OpenUpdateNotes(Str(msg, "key"));
                    break;
                case "openDigest":
                    app.ShowDigest(Str(msg, "game"));
                    break;
                case "openFeed":
                    OpenWebLink(app.Config.Current.SiteUrl);
                    break;
                case "launchLast":
                    app.LaunchLast();
                    break;
                case "sync":
                    app.StartScan(true);
                    break;
                case "openSettings":
                    app.ShowSettings(null);
                    break;
                case "markAllRead":
                    app.MarkAllRead();
                    break;
                case "openRelease":
                {
                    // A release row's own link
                    var url = Str(msg, "url");
                    // When the row's URL is empty or fails IsWebLink, the calendar page opens
                    // instead, so the click still leads somewhere.
                    if (!string.IsNullOrEmpty(url) && SiteApiClient.IsWebLink(url))
                        OpenWebLink(url);
                    else
                        app.OpenCalendarPage(); // no usable/safe URL on this row
                    break;
                }
                case "openCalendar":
                    // The site's calendar page
                    app.OpenCalendarPage();
                    break;
                case "setComingUpLibraryOnly":
                    // Changes which Releases tab rows are shown
                    app.Config.SetComingUpLibraryOnly(Bool(msg, "on"));
                    app.RefreshUi();
                    PushState();
                    break;
                case "togglePin":
                    // The same order as above applies: the pin is toggled in Config before the UI
                    // refresh and the state push.
                    app.Config.TogglePin(Str(msg, "game"));
                    app.RefreshUi();
                    PushState();
                    break;
            }
        }
    }
}
