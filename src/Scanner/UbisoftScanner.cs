/*
 * Builds the Ubisoft part of the game library from two registry sources. The launcher's Installs
 * key comes first, taking each title from the last folder name of InstallDir. Uninstall keys named
 * "Uplay Install <id>" come next, adding only ids not already seen. Both share a case-insensitive
 * id set. ScanExecutables fills process names and ExecutablePath from the top level of each
 * install folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using ElneTo.Common;

namespace ElneTo.Scanner
{
    public class UbisoftScanner : IGameScanner
    {
        public string LauncherName => "ubisoft";

        public List<DetectedGame> ScanGames()
        {
            var games = new List<DetectedGame>();
            // Case-insensitive; shared with ScanUninstallRegistry so that an id found in both
            // sources is listed once.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Ubisoft Installs registry key (Authoritative)
            try
            {
                // Only the 32-bit registry view under HKLM is read for the Installs key.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs"))
                {
                    if (key != null)
                    {
                        foreach (var subName in key.GetSubKeyNames())
                        {
                            using (var subKey = key.OpenSubKey(subName))
                            {
                                if (subKey == null) continue;
                                object dirVal = subKey.GetValue("InstallDir");
                                if (dirVal == null) continue;

                                // Trailing separators are trimmed first: "C:\Games\Some Game\"
                                // gives "Some Game", whereas without the trim GetFileName would
                                // return an empty string and the entry would be skipped.
                                string installDir = dirVal.ToString().TrimEnd('\\', '/');
                                string dirName = Path.GetFileName(installDir);
                                if (string.IsNullOrEmpty(dirName)) continue;

                                // The subkey name is the game id, and it is marked seen before the
                                // executable scan runs.
                                seenIds.Add(subName);
                                var game = new DetectedGame
                                {
                                    Id = "ubi-" + subName,
                                    Title = dirName,
                                    Launcher = "ubisoft",
                                    AppId = subName,
                                    InstallPath = installDir,
                                    LaunchUri = $"uplay://launch/{subName}/0"
                                };
                                
                                ScanExecutables(game, installDir);
                                games.Add(game);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Error scanning Ubisoft Installs registry: " + ex.Message);
            }

            // 2. Uninstall keys fallback
            ScanUninstallRegistry(games, seenIds);

            Logger.Info($"Ubisoft scan found {games.Count} games.");
            return games;
        }

        /// <summary>
        /// Fallback pass over uninstall keys under both HKLM views; a failing root is skipped
        /// silently.
        /// </summary>
        private void ScanUninstallRegistry(List<DetectedGame> games, HashSet<string> seenIds)
        {
            string[] uninstallRoots = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
            foreach (var root in uninstallRoots)
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (key == null) continue;
                        foreach (var subName in key.GetSubKeyNames())
                        {
                            if (subName.StartsWith("Uplay Install ", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Uplay Install 57" gives id "57".
                                string id = subName.Substring("Uplay Install ".Length).Trim();
                                if (seenIds.Contains(id)) continue;

                                using (var subKey = key.OpenSubKey(subName))
                                {
                                    if (subKey == null) continue;
                                    object displayNameVal = subKey.GetValue("DisplayName");
                                    if (displayNameVal == null) continue;

                                    string displayName = displayNameVal.ToString();
                                    object installLocVal = subKey.GetValue("InstallLocation");
                                    // Missing InstallLocation becomes an empty string, and
                                    // ScanExecutables then returns without adding anything.
                                    string installLoc = installLocVal != null ? installLocVal.ToString() : "";

                                    seenIds.Add(id);
                                    var game = new DetectedGame
                                    {
                                        Id = "ubi-" + id,
                                        Title = displayName,
                                        Launcher = "ubisoft",
                                        AppId = id,
                                        InstallPath = installLoc,
                                        LaunchUri = $"uplay://launch/{id}/0"
                                    };

                                    ScanExecutables(game, installLoc);
                                    games.Add(game);
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds every accepted top-level executable as a process name without its extension, and
        /// stores the first one as ExecutablePath. A missing or empty directory adds nothing, and
        /// errors are swallowed.
        /// </summary>
        private void ScanExecutables(DetectedGame game, string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try
            {
                var exes = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                foreach (var exe in exes)
                {
                    var fileName = Path.GetFileName(exe);
                    // Executables whose names start with "Uplay" are skipped before the shared
                    // ProcessFilter check.
                    if (fileName.StartsWith("Uplay", StringComparison.OrdinalIgnoreCase)) continue;
                    if (ProcessFilter.IsIgnoredExecutableOrProcess(fileName)) continue;

                    game.ProcessNames.Add(Path.GetFileNameWithoutExtension(exe));
                    if (string.IsNullOrEmpty(game.ExecutablePath)) game.ExecutablePath = exe;
                }
            }
            catch { }
        }
    }
}
