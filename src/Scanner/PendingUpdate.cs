/*
 * SteamManifestState holds fields read from an app manifest and works out whether the installed
 * game still has an update or preload pending, and how many bytes remain. PendingUpdate is a
 * display record whose Status text depends on Kind and Paused.
 */
using System;
using ElneTo.Common;

namespace ElneTo.Scanner
{
    // ========================================================================
    // SteamManifestState (ACF)
    // ========================================================================
    public class SteamManifestState
    {
        public string AppId;
        public string Name;
        public string BuildId;
        public string TargetBuildId;
        public int StateFlags;
        public long BytesToDownload;
        public long BytesDownloaded;

        /// <summary>
        /// Bit values tested against StateFlags with a bitwise AND; several can be set at the same
        /// time.
        /// </summary>
        public const int UpdateRequired = 2;
        public const int FullyInstalled = 4;
        public const int UpdateRunning = 256;
        public const int UpdatePaused = 512;
        public const int UpdateStarted = 1024;

        // True when the game is installed but Steam still has bytes left to pull (preload / auto-update).
        public bool NeedsUpdate
        {
            get
            {
                // For example, StateFlags 1028 (4|1024) shares the 1024 bit with the mask, so the
                // result is true without looking at builds or bytes.
                if ((StateFlags & (UpdateRequired | UpdateRunning | UpdatePaused | UpdateStarted)) != 0) return true;
                // A target of "0" or empty is ignored; BuildId "100" with TargetBuildId "101"
                // counts as needing an update.
                if (!string.IsNullOrEmpty(TargetBuildId) && TargetBuildId != "0" && !string.IsNullOrEmpty(BuildId) &&
                    TargetBuildId != BuildId) return true;
                // Last resort: 500 bytes downloaded of 1000 gives true, while 0 bytes to download
                // gives false.
                return BytesToDownload > 0 && BytesDownloaded < BytesToDownload;
            }
        }

        public bool Paused
        {
            get { return (StateFlags & UpdatePaused) != 0; }
        }

        public long BytesRemaining
        {
            // Clamped at zero, so 1200 downloaded of 1000 reports 0 rather than a negative number.
            get { return Math.Max(0, BytesToDownload - BytesDownloaded); }
        }
    }

    // ========================================================================
    // PendingUpdate
    // ========================================================================
    public class PendingUpdate
    {
        public string Key;
        public string Title;
        public string Launcher;
        public string AppId;
        public string Kind; // "update" or "preload"
        public long BytesRemaining;
        public bool Paused;
        public string NotesTitle;
        public string NotesUrl;
        public string NotesSource;
        public long NotesTs;

        public string Status
        {
            get
            {
                // Any Kind other than these two, including null, falls through to the patch-notes
                // text.
                if (Kind == "preload") return Paused ? "Preload paused in Steam" : "Preload ready in Steam";
                if (Kind == "update") return Paused ? "Update paused in Steam" : "Update waiting in Steam";
                return "Patch notes posted";
            }
        }
    }

}
