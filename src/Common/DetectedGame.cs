/*
 * Plain data record that an IGameScanner fills for each installed game it finds; ProcessNames
 * starts empty rather than null, so callers can add to it directly.
 */
using System;
using System.Collections.Generic;

namespace ElneTo.Common
{
    /// <summary>One installed game found by a scanner.</summary>
    public class DetectedGame
    {
        public string Id;
        public string Title;
        public string Launcher;
        public string AppId;
        public string InstallPath;
        public string ExecutablePath;
        public string LaunchUri;
        public DateTime? LastPlayed;
        public List<string> ProcessNames = new List<string>();
    }
}
