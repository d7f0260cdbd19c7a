/*
 * Finds games installed through the Battle.net launcher in two passes that share one list of games
 * and one case-insensitive set of titles already taken. The product.db pass runs first, so its
 * entries claim their titles before the uninstall-registry pass looks at display names. Registry
 * entries are kept only when tied to the launcher by publisher or install path, and are then
 * mapped to a product code by title. Errors in either pass are logged or swallowed, so a scan
 * returns whatever it could gather.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ElneTo.Common;

namespace ElneTo.Scanner
{

    public class BattleNetScanner : IGameScanner
    {

        /// <summary>
        /// Keys are the product codes searched for in product.db, and values are the titles matched
        /// as substrings of registry display names; lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> ProductTitles =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "zeus", "Call of Duty: Warzone" },
            { "odin", "Call of Duty: Modern Warfare" },
            { "viper", "Call of Duty: Black Ops 4" },
            { "lazarus", "Call of Duty: Modern Warfare 2 Campaign Remastered" },
            { "fen", "Diablo IV" },
            { "osi", "Diablo II: Resurrected" },
            { "d3", "Diablo III" },
            { "pro", "Overwatch 2" },
            { "wow", "World of Warcraft" },
            { "wow_classic", "World of Warcraft Classic" },
            { "w3", "Warcraft III: Reforged" },
            { "s1", "StarCraft Remastered" },
            { "s2", "StarCraft II" },
            { "hero", "Heroes of the Storm" },
            { "wtcg", "Hearthstone" }
        };

        /// <summary>
        /// Codes with no entry here, such as wow_classic and lazarus, give a product.db game with
        /// no process names.
        /// </summary>
        private static readonly Dictionary<string, string> KnownProductExes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "zeus", "cod.exe" },
            { "odin", "ModernWarfare.exe" },
            { "viper", "BlackOps4.exe" },
            { "fen", "Diablo IV.exe" },
            { "osi", "D2R.exe" },
            { "d3", "Diablo III64.exe" },
            { "pro", "Overwatch.exe" },
            { "wow", "Wow.exe" },
            { "w3", "Warcraft III.exe" },
            { "s1", "StarCraft.exe" },
            { "s2", "SC2_x64.exe" },
            { "hero", "HeroesOfTheStorm_x64.exe" },
            { "wtcg", "Hearthstone.exe" }
        };

        public string LauncherName
        {
            get { return "battlenet"; }
        }

        public List<DetectedGame> ScanGames()
        {
            var games = new List<DetectedGame>();
            var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Order matters: a registry entry whose display name equals a title already added from
            // product.db is skipped.
            ScanProductDb(games, seenTitles);
            ScanUninstallRegistry(games, seenTitles);

            Logger.Info($"Battle.net scan found {games.Count} games.");
            return games;
        }

        /// <summary>
        /// Treats product.db as plain text and reports every code that appears as a whole word, so
        /// wow is not found inside wow_classic, because the underscore is a word character.
        /// </summary>
        private void ScanProductDb(List<DetectedGame> games, HashSet<string> seenTitles)
        {
            try
            {
                string productDbPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Battle.net\Agent\product.db");

                if (!File.Exists(productDbPath))
                    return;

                byte[] bytes = File.ReadAllBytes(productDbPath);
                // The UTF-8 decoder replaces invalid byte sequences instead of throwing, so
                // readable strings in the binary file stay searchable.
                string content = Encoding.UTF8.GetString(bytes);

                foreach (var kvp in ProductTitles)
                {
                    string key = kvp.Key;            
                    string title = kvp.Value;        

                    if (seenTitles.Contains(title)) continue;

                    if (Regex.IsMatch(content, @"\b" + Regex.Escape(key) + @"\b", RegexOptions.IgnoreCase))
                    {
                        seenTitles.Add(title);

                        var game = new DetectedGame
                        {
                            Id = $"bnet-{key}",
                            Title = title,
                            Launcher = "battlenet",
                            AppId = key,
                            LaunchUri = $"battlenet://{key.ToUpperInvariant()}"
                        };

                        if (KnownProductExes.TryGetValue(key, out string knownExe))
                        {
                            game.ProcessNames.Add(Path.GetFileNameWithoutExtension(knownExe));
                        }

                        games.Add(game);
                    }
                }
            }
            catch (Exception ex)
            {
                // A read or regex failure ends this pass but keeps games already added, and the
                // registry pass still runs.
                Logger.Warn($"Error scanning Battle.net product.db: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads both the native and the WOW6432Node uninstall keys; a failure opening one key is
        /// swallowed and the other is still tried, while a failure on one entry is logged and skips
        /// only that entry.
        /// </summary>
        private void ScanUninstallRegistry(List<DetectedGame> games, HashSet<string> seenTitles)
        {
            string[] uninstallKeys = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var kPath in uninstallKeys)
            {
                try
                {
                    using (var rk = Registry.LocalMachine.OpenSubKey(kPath))
                    {
                        if (rk == null) continue;

                        foreach (var subName in rk.GetSubKeyNames())
                        {
                            try
                            {
                                using (var sub = rk.OpenSubKey(subName))
                                {
                                    if (sub == null) continue;

                                    object dnObj = sub.GetValue("DisplayName");
                                    if (dnObj == null) continue;

                                    string displayName = dnObj.ToString();
                                
                                    string publisher = sub.GetValue("Publisher")?.ToString() ?? "";
                                    string installLoc = sub.GetValue("InstallLocation")?.ToString() ?? "";

                                    // An entry is kept if its publisher contains either of the two
                                    // names checked or its install location contains Battle.net;
                                    // when both values are missing, the entry is dropped.
                                    if (!(publisher.IndexOf("Blizzard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          publisher.IndexOf("Activision", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          installLoc.IndexOf("Battle.net", StringComparison.OrdinalIgnoreCase) >= 0))
                                    {
                                        continue;
                                    }

                                    // Drops the launcher's own entry and any other whose name
                                    // mentions it.
                                    if (displayName.IndexOf("Battle.net", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        continue; 
                                    }

                                    // An app listed under both registry keys with the same display
                                    // name is reported once.
                                    if (seenTitles.Contains(displayName)) continue;
                                    seenTitles.Add(displayName);

                                    // Picks the code whose title is the longest substring of the
                                    // display name: a name containing the wow_classic title also
                                    // contains the wow title, but wow_classic wins (25 vs 17
                                    // characters) whatever the dictionary order. With no match,
                                    // appId stays unknown.
                                    string appId = "unknown";
                                    foreach (var kvp in ProductTitles)
                                    {
                                        if (displayName.IndexOf(kvp.Value, StringComparison.OrdinalIgnoreCase) >= 0 &&
                                            (appId == "unknown" || kvp.Value.Length > ProductTitles[appId].Length))
                                        {
                                            appId = kvp.Key;
                                        }
                                    }

                                    // Unmatched entries get an Id from the lower-cased name with
                                    // spaces turned to hyphens, so "My Game" gives bnet-my-game,
                                    // and no launch URI.
                                    var game = new DetectedGame
                                    {
                                        Id = $"bnet-{(appId != "unknown" ? appId : displayName.ToLowerInvariant().Replace(" ", "-"))}",
                                        Title = displayName,
                                        Launcher = "battlenet",
                                        AppId = appId,
                                        InstallPath = installLoc,
                                        LaunchUri = appId != "unknown" ? $"battlenet://{appId.ToUpperInvariant()}" : null
                                    };

                                
                                    // Every top-level .exe becomes a process name, and the first
                                    // one listed becomes ExecutablePath. A folder error is ignored
                                    // and keeps the names added before it; the game is added
                                    // either way.
                                    if (!string.IsNullOrEmpty(installLoc) && Directory.Exists(installLoc))
                                    {
                                        try
                                        {
                                            var exes = Directory.GetFiles(installLoc, "*.exe", SearchOption.TopDirectoryOnly);
                                            foreach (var exe in exes)
                                            {
                                                game.ProcessNames.Add(Path.GetFileNameWithoutExtension(exe));
                                                if (string.IsNullOrEmpty(game.ExecutablePath))
                                                    game.ExecutablePath = exe;
                                            }
                                        }
                                        catch { }
                                    }

                                    games.Add(game);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn($"Error reading Battle.net uninstall entry {subName}: {ex.Message}");
                            }
                        }
                    }
                }
                catch { }
            }
        }
    }
}
