/*
 * Finds games installed through one launcher by reading per-game subkeys under two machine-wide
 * registry paths. Each subkey with a gameName becomes a DetectedGame whose id, app id and launch
 * URI come from the gameID value, and whose process name and executable path come from the exe and
 * path values. A set of seen ids spans both paths, so a game listed under both is returned once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElneTo.Common;
using Microsoft.Win32;

namespace ElneTo.Scanner {
    public class GogScanner : IGameScanner {
        public string LauncherName { get { return "gog"; } }

        public List<DetectedGame> ScanGames() {
            var list = new List<DetectedGame>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The 32-bit registry view is read first, so its entry wins when both views list the
            // same id.
            string[] paths = new string[] {
                @"SOFTWARE\WOW6432Node\GOG.com\Games",
                @"SOFTWARE\GOG.com\Games"
            };

            foreach (var p in paths) {
                // Each path has its own try, so an error under one still lets the other be read.
                // An error partway through a path drops only the remaining subkeys of that path.
                try {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(p)) {
                        if (key == null) continue;

                        var subKeyNames = key.GetSubKeyNames();
                        foreach (var subKeyName in subKeyNames) {
                            using (RegistryKey subKey = key.OpenSubKey(subKeyName)) {
                                if (subKey == null) continue;

                                object gameIdObj = subKey.GetValue("gameID");
                                // The subkey name is used as the id when the gameID value is
                                // missing.
                                string gameId = gameIdObj != null ? gameIdObj.ToString() : subKeyName;

                                if (seenIds.Contains(gameId)) continue;

                                object gameNameObj = subKey.GetValue("gameName");
                                // Entries without gameName are skipped before their id is
                                // recorded, so they do not block a later entry with the same id.
                                if (gameNameObj == null) continue;
                                string gameName = gameNameObj.ToString();

                                object pathObj = subKey.GetValue("path");
                                string installPath = pathObj != null ? pathObj.ToString() : "";

                                object exeObj = subKey.GetValue("exe");
                                string exe = exeObj != null ? exeObj.ToString() : "";

                                seenIds.Add(gameId);

                                var g = new DetectedGame {
                                    Id = "gog-" + gameId,
                                    Title = gameName,
                                    Launcher = "gog",
                                    AppId = gameId,
                                    InstallPath = installPath,
                                    LaunchUri = "goggalaxy://openGameView/" + gameId
                                };

                                // The process name comes from exe alone, while ExecutablePath is
                                // set only when path plus exe points to an existing file.
                                if (!string.IsNullOrEmpty(exe)) {
                                    g.ProcessNames.Add(Path.GetFileNameWithoutExtension(exe));
                                    if (!string.IsNullOrEmpty(installPath)) {
                                        string fullExe = Path.Combine(installPath, exe);
                                        if (File.Exists(fullExe)) {
                                            g.ExecutablePath = fullExe;
                                        }
                                    }
                                }

                                list.Add(g);
                            }
                        }
                    }
                } catch (Exception ex) {
                    Logger.Warn("Error scanning GOG games registry: " + ex.Message);
                }
            }

            Logger.Info("GOG scan found " + list.Count + " games.");
            return list;
        }
    }
}
