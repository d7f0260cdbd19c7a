/*
 * Holds every user setting and piece of remembered state as public fields. JsonHelper.Serialize
 * writes the fields by their camelCase names and JsonHelper.Fill reads them back, so each field
 * initializer is the default for a member that is missing or null in the saved file. Title and id
 * lists are matched ignoring case through Contains, and SetIn keeps at most one entry per value
 * whatever its casing. The instance methods here only change memory; ConfigManager loads one
 * AppConfig into Current and saves it.
 */
using System;
using System.Collections.Generic;
using ElneTo.Network;

namespace ElneTo.Common
{
    /// <summary>The user's settings and the app's remembered state, kept in settings.json.</summary>
    public class AppConfig
    {
        // site and pairing
        public string SiteUrl = SiteApiClient.DefaultSiteUrl;
        /// <summary>
        /// IsPaired is computed from this value on each read through SiteApiClient.IsValidToken; no
        /// separate paired flag is stored.
        /// </summary>
        public string Token;
        public string UserDisplayName;
        public bool AutoSync = true;
        public DateTime? LastSyncAt;
        public bool LastSyncOk;
        public string LastSyncError;
        public string LastSyncMessage;
        public string LastSyncHash;
        public DateTime? LastScanTime;

        // scanning
        public List<string> CustomScanFolders = new List<string>();
        public List<string> IgnoredGames = new List<string>();
        /// <summary>
        /// Holds the ids of disabled launchers rather than enabled ones, so an id never seen before
        /// counts as enabled in IsLauncherEnabled.
        /// </summary>
        public List<string> DisabledLaunchers = new List<string>();

        // look
        public string Theme = "dark";
        public string ColorTheme;
        public string FontId;
        public long ThemeUpdatedAt;
        public string PanelSize = "normal";

        // notifications
        public bool NotificationsEnabled = true;
        public bool QuietDuringFullscreen = true;
        public int PopupSeconds = 8;
        public bool GameOverlay = true;
        /// <summary>
        /// The default matches the fallback of NormalizeOverlayCorner, which maps any unknown value
        /// to top-right.
        /// </summary>
        public string OverlayCorner = "top-right";
        public string OverlayScope = "playing";
        public int OverlayMaxPerHour = 3;
        public bool RemindAutoDownloads;
        public bool ShowComingUp = true;
        public bool ComingUpLibraryOnly = true;
        public List<string> MutedGames = new List<string>();
        public List<string> PinnedGames = new List<string>();

        // news already seen, updates already announced
        public long HeadlinesSeenUpTo;
        public List<string> SeenStoryUrls = new List<string>();
        public List<string> DispatchedUpdates = new List<string>();

        // driver news
        public List<string> HardwareBrands = new List<string>();
        public List<string> HardwareDevices = new List<string>();
        public DateTime? HardwareScannedAt;
        public bool HardwarePromptDone;

        // app
        public bool WelcomeDone;
        public bool LaunchOnStartup;
        public bool ProtocolDisabled;
        public bool AutoUpdate = true;
        public string UpdateStamp;

        // play history
        public string LastPlayedGameTitle;
        /// <summary>
        /// Keyed by title ignoring case. Fill replaces this instance on load, so JsonHelper
        /// rebuilds it with the same comparer.
        /// </summary>
        public Dictionary<string, DateTime> LastPlayedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public bool IsPaired
        {
            get { return SiteApiClient.IsValidToken(Token); }
        }

        public bool IsLauncherEnabled(string id)
        {
            return !Contains(DisabledLaunchers, id);
        }

        public void SetLauncherEnabled(string id, bool on)
        {
            SetIn(DisabledLaunchers, id, !on);
        }

        public bool IsGameMuted(string title)
        {
            return Contains(MutedGames, title);
        }

        public bool IsGameIgnored(string title)
        {
            return Contains(IgnoredGames, title);
        }

        public bool IsGamePinned(string title)
        {
            return Contains(PinnedGames, title);
        }

        public DateTime? GetLastPlayed(string title)
        {
            DateTime at;
            return LastPlayedAt.TryGetValue(title, out at) ? at : (DateTime?)null;
        }

        public void SetLastPlayed(string title, DateTime at)
        {
            // The indexer adds or overwrites, and an existing key keeps its stored casing: with
            // "Foo" present, setting "foo" updates the time under "Foo".
            LastPlayedAt[title] = at;
            LastPlayedGameTitle = title;
        }

        /// <summary>One of top-right, top-left, bottom-right, bottom-left; top-right for anything else.</summary>
        public static string NormalizeOverlayCorner(string corner)
        {
            // Null becomes empty, then spaces and case are dropped: " Bottom-Left " gives
            // "bottom-left", while "center" or null give "top-right".
            string c = (corner ?? "").Trim().ToLowerInvariant();
            switch (c)
            {
                case "top-left":
                case "bottom-right":
                case "bottom-left":
                    return c;
                default:
                    return "top-right";
            }
        }

        internal static bool Contains(List<string> list, string value)
        {
            return list.Exists(delegate(string s) { return string.Equals(s, value, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>Puts <paramref name="value"/> in the list (on) or takes it out (off), ignoring case.</summary>
        internal static void SetIn(List<string> list, string value, bool on)
        {
            // Every case variant is removed before the add, so the list holds at most one entry
            // for the value: ["Foo", "FOO"] with "foo" on becomes ["foo"], and with it off becomes
            // [].
            list.RemoveAll(delegate(string s) { return string.Equals(s, value, StringComparison.OrdinalIgnoreCase); });
            if (on)
            {
                list.Add(value);
            }
        }
    }
}
