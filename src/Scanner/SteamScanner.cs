/*
 * Builds the Steam part of the game library. It finds the Steam root through the registry and
 * reads extra library roots from libraryfolders.vdf. It then parses each appmanifest_*.acf file
 * with regular expressions into a DetectedGame, dropping tools by app id and name. Manifests come
 * first; uninstall registry entries then add only app ids not already seen. Duplicate app ids are
 * settled by order, so the first library listed wins, and the main Steam root is always first.
 * GetSteamPath and GetLibraryFolders are internal static and need no instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ElneTo.Common;

namespace ElneTo.Scanner
{
    public class SteamScanner : IGameScanner
    {
        public string LauncherName => "steam";

        // Patterns for Steam items that are NOT games
        private static readonly HashSet<string> IgnoredAppIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "228980", // Steamworks Common Redistributables
            "250820", // SteamVR
            "1070560", // Steam Linux Runtime
            "1391110", // Steam Linux Runtime - Soldier
            "1628350", // Steam Linux Runtime - Sniper
            "894760", // Proton 3.16 BattlEye
            "1493710", // Proton Experimental
            "2180100"  // Proton Hotfix
        };

        public List<DetectedGame> ScanGames()
        {
            var games = new List<DetectedGame>();
            // Case-insensitive set shared with ScanRegistryUninstall; it deduplicates across
            // libraries and sources.
            var seenAppIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string steamPath = GetSteamPath();
            if (string.IsNullOrEmpty(steamPath) || !Directory.Exists(steamPath))
            {
                Logger.Info("Steam install path not found in registry.");
                return games;
            }

            var libraryFolders = GetLibraryFolders(steamPath);
            foreach (var libFolder in libraryFolders)
            {
                try
                {
                    string appsDir = Path.Combine(libFolder, "steamapps");
                    if (!Directory.Exists(appsDir)) continue;

                    // Only manifests directly inside each library's steamapps folder are read.
                    var manifests = Directory.GetFiles(appsDir, "appmanifest_*.acf");
                    foreach (var manifestFile in manifests)
                    {
                        try
                        {
                            var game = ParseManifest(manifestFile, libFolder);
                            if (game != null && !seenAppIds.Contains(game.AppId) && !IgnoredAppIds.Contains(game.AppId))
                            {
                                seenAppIds.Add(game.AppId);
                                games.Add(game);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A bad manifest is logged and skipped; the other manifests in the
                            // same library still load.
                            Logger.Warn($"Failed to parse Steam manifest {manifestFile}: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Failed to scan Steam library {libFolder}: {ex.Message}");
                }
            }

            // Registry Uninstall fallback (HKLM uninstall keys "Steam App <AppId>")
            ScanRegistryUninstall(games, seenAppIds);

            Logger.Info($"Steam scan found {games.Count} games.");
            return games;
        }

        // Returned as an absolute path, or null if Steam's install path cannot be found in the registry (HKLM or HKCU).
        internal static string GetSteamPath()
        {
            // Tries HKCU SteamPath first, then InstallPath under HKLM, in the native key and then
            // the WOW6432Node key. The first value naming an existing directory wins, and a
            // registry error at any step only moves on to the next.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (key != null)
                    {
                        var val = key.GetValue("SteamPath");
                        if (val != null)
                        {
                            // Forward slashes are converted, so the returned path always uses
                            // backslashes.
                            string path = val.ToString().Replace('/', '\\');
                            if (Directory.Exists(path)) return path;
                        }
                    }
                }
            }
            catch { }

            foreach (string subKey in new[] { @"SOFTWARE\Valve\Steam", @"SOFTWARE\WOW6432Node\Valve\Steam" })
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(subKey))
                    {
                        if (key != null)
                        {
                            var val = key.GetValue("InstallPath");
                            if (val != null)
                            {
                                string path = val.ToString().Replace('/', '\\');
                                if (Directory.Exists(path)) return path;
                            }
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        // Absolute path list starting with the root Steam path, then extra library roots parsed from steamapps\\libraryfolders.vdf.
        internal static List<string> GetLibraryFolders(string mainSteamPath)
        {
            // The main root is always first; when libraryfolders.vdf is absent, only the main root
            // is returned.
            var list = new List<string> { mainSteamPath };
            string vdfPath = Path.Combine(mainSteamPath, @"steamapps\libraryfolders.vdf");
            if (!File.Exists(vdfPath)) return list;

            try
            {
                string content = File.ReadAllText(vdfPath);
                
                // Typical pattern:
                // "path"		"D:\\SteamLibrary"
                var pathMatches = Regex.Matches(content, @"""path""\s+""([^""]+)""", RegexOptions.IgnoreCase);
                // A line "path" "D:\\SteamLibrary" captures D:\\SteamLibrary, and the doubled
                // backslashes are collapsed to D:\SteamLibrary.
                foreach (Match m in pathMatches)
                {
                    if (m.Groups.Count > 1)
                    {
                        string path = m.Groups[1].Value.Replace("\\\\", "\\");
                        // Duplicates are detected by exact string comparison, and paths that are
                        // not existing directories are dropped.
                        if (Directory.Exists(path) && !list.Contains(path))
                        {
                            list.Add(path);
                        }
                    }
                }

                // Also parse older library definitions where each library path is keyed by a number
                var legacyMatches = Regex.Matches(content, @"""\d+""\s+""([^""]+)""", RegexOptions.IgnoreCase);
                // Any numeric key followed by a quoted value matches; values that are not existing
                // directories are discarded by the check below.
                foreach (Match m in legacyMatches)
                {
                    if (m.Groups.Count > 1)
                    {
                        string path = m.Groups[1].Value.Replace("\\\\", "\\");
                        if (Directory.Exists(path) && !list.Contains(path))
                        {
                            list.Add(path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not parse libraryfolders.vdf: " + ex.Message);
            }

            return list;
        }

        private DetectedGame ParseManifest(string manifestPath, string libraryRoot)
        {
            // Read and parse errors are not caught here, so they reach the per-manifest catch in
            // ScanGames.
            string content = File.ReadAllText(manifestPath);

            string appIdStr = ExtractKey(content, "appid");
            string name = ExtractKey(content, "name");
            string installDir = ExtractKey(content, "installdir");

            // A manifest missing appid or name yields no game.
            if (string.IsNullOrEmpty(appIdStr) || string.IsNullOrEmpty(name)) return null;

            // Skip tools and Steamworks redists by name
            if (name.StartsWith("Steamworks", StringComparison.OrdinalIgnoreCase) || 
                name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase) || 
                name.StartsWith("Steam Linux", StringComparison.OrdinalIgnoreCase))
            {
                // Tools are also filtered by name prefix, which covers ids that are not in
                // IgnoredAppIds.
                return null;
            }

            string installPath = null;
            if (!string.IsNullOrEmpty(installDir))
            {
                // For example, installdir "Game" in library D:\Lib gives
                // D:\Lib\steamapps\common\Game. InstallPath stays null when that folder does not
                // exist.
                string fullInstallPath = Path.Combine(libraryRoot, @"steamapps\common", installDir);
                if (Directory.Exists(fullInstallPath))
                {
                    installPath = fullInstallPath;
                }
            }

            var game = new DetectedGame
            {
                Id = "steam-" + appIdStr,
                Title = name,
                Launcher = "steam",
                AppId = appIdStr,
                InstallPath = installPath,
                LaunchUri = $"steam://rungameid/{appIdStr}"
            };

            // Add executable process names if we can find executables in standard top-level
            if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath))
            {
                try
                {
                    // Only executables in the top level of the install folder are used; subfolders
                    // are not searched.
                    var exes = Directory.GetFiles(installPath, "*.exe", SearchOption.TopDirectoryOnly);
                    foreach (var exe in exes)
                    {
                        if (!ProcessFilter.IsIgnoredExecutableOrProcess(Path.GetFileName(exe)))
                        {
                            game.ProcessNames.Add(Path.GetFileNameWithoutExtension(exe));
                            // The first accepted executable, in the order GetFiles returns,
                            // becomes ExecutablePath. LibraryWatcher.ResolveWatchPath watches it
                            // ahead of the manifest.
                            if (string.IsNullOrEmpty(game.ExecutablePath)) game.ExecutablePath = exe;
                        }
                    }
                }
                catch { }
            }

            return game;
        }

        /// <summary>
        /// Adds entries from uninstall keys named "Steam App &lt;id&gt;" under both HKLM registry
        /// views. A failing root is skipped silently, together with its remaining subkeys.
        /// </summary>
        private void ScanRegistryUninstall(List<DetectedGame> games, HashSet<string> seenAppIds)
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
                            if (subName.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Steam App 440" gives app id "440".
                                string appId = subName.Substring("Steam App ".Length).Trim();
                                if (seenAppIds.Contains(appId) || IgnoredAppIds.Contains(appId)) continue;

                                using (var subKey = key.OpenSubKey(subName))
                                {
                                    if (subKey == null) continue;
                                    object displayNameVal = subKey.GetValue("DisplayName");
                                    // Entries without a DisplayName are skipped, and their id is
                                    // left unmarked.
                                    if (displayNameVal == null) continue;

                                    string displayName = displayNameVal.ToString();
                                    object installLocVal = subKey.GetValue("InstallLocation");
                                    // InstallLocation may be absent, and InstallPath is then null.
                                    string installLoc = installLocVal != null ? installLocVal.ToString() : null;

                                    seenAppIds.Add(appId);
                                    // Registry-only games get no process names and no
                                    // ExecutablePath, because no executable scan runs for them.
                                    games.Add(new DetectedGame
                                    {
                                        Id = "steam-" + appId,
                                        Title = displayName,
                                        Launcher = "steam",
                                        AppId = appId,
                                        InstallPath = installLoc,
                                        LaunchUri = $"steam://rungameid/{appId}"
                                    });
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        private string ExtractKey(string content, string keyName)
        {
            // key matches: "keyName"		"value"
            var match = Regex.Match(content, @"""" + keyName + @"""\s+""([^""]+)""", RegexOptions.IgnoreCase);
            if (match.Success && match.Groups.Count > 1)
            {
                return match.Groups[1].Value;
            }
            return null;
        }
    }
}
