/*
 * Finds games installed through one launcher by reading its JSON manifest files (*.item).
 * GetManifestsDirectory locates the manifests folder, first under the common application-data
 * folder and then through a registry value. ScanGames parses each file into a DetectedGame with
 * id, launch URI, process name and, when the file exists on disk, the full executable path.
 * Failures are logged rather than thrown, so a missing folder or bad files give a shorter or empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElneTo.Common;
using Microsoft.Win32;

namespace ElneTo.Scanner {
    public class EpicScanner : IGameScanner {
        public string LauncherName { get { return "epic"; } }

        /// <summary>
        /// Returns an empty list, not null, when no manifests folder can be found, so the result
        /// can always be iterated.
        /// </summary>
        public List<DetectedGame> ScanGames() {
            var list = new List<DetectedGame>();
            string manifestsDir = GetManifestsDirectory();
            if (string.IsNullOrEmpty(manifestsDir) || !Directory.Exists(manifestsDir)) {
                Logger.Info("Epic Games manifests directory not found.");
                return list;
            }

            // The outer try covers listing the folder. The inner try per file means a malformed or
            // unreadable manifest drops only that one entry, and games already added are kept.
            try {
                string[] files = Directory.GetFiles(manifestsDir, "*.item");
                foreach (var file in files) {
                    try {
                        string text = File.ReadAllText(file);
                        var dict = JsonHelper.DeserializeObject(text);
                        if (dict == null) continue;

                        object displayNameObj, appNameObj, installLocObj, launchExeObj;
                        // A manifest without a DisplayName is skipped. The other three fields fall
                        // back to empty strings, so the later checks use IsNullOrEmpty.
                        if (!dict.TryGetValue("DisplayName", out displayNameObj) || displayNameObj == null) continue;
                        string title = displayNameObj.ToString();

                        string appName = dict.TryGetValue("AppName", out appNameObj) && appNameObj != null ? appNameObj.ToString() : "";
                        string installLocation = dict.TryGetValue("InstallLocation", out installLocObj) && installLocObj != null ? installLocObj.ToString() : "";
                        string launchExe = dict.TryGetValue("LaunchExecutable", out launchExeObj) && launchExeObj != null ? launchExeObj.ToString() : "";

                        // Skip Unreal Engine or other non-game items
                        if (title.StartsWith("Unreal Engine", StringComparison.OrdinalIgnoreCase) || title.Contains("Prerequisites") || title.Contains("Plugin")) {
                            continue;
                        }

                        // Used only when AppName is empty: a title such as "Foo: Bar Baz" becomes
                        // "foo:-bar-baz" and then "foo-bar-baz", giving the id "epic-foo-bar-baz".
                        // With AppName present, the id is "epic-" plus AppName and the launch URI
                        // opens that app; without it, the URI only opens the launcher.
                        string safeIdName = title.ToLowerInvariant().Replace(" ", "-").Replace(":", "");
                        var game = new DetectedGame {
                            Id = "epic-" + (string.IsNullOrEmpty(appName) ? safeIdName : appName),
                            Title = title,
                            Launcher = "epic",
                            AppId = appName,
                            InstallPath = installLocation,
                            LaunchUri = string.IsNullOrEmpty(appName) ? "com.epicgames.launcher://" : "com.epicgames.launcher://apps/" + appName + "?action=launch&silent=true"
                        };

                        // The process name is the file name without extension, so "Bin\Game.exe"
                        // gives "Game". It is kept even when the executable itself is not found.
                        // Path.Combine returns launchExe unchanged if it is already rooted.
                        if (!string.IsNullOrEmpty(launchExe)) {
                            game.ProcessNames.Add(Path.GetFileNameWithoutExtension(launchExe));
                            if (!string.IsNullOrEmpty(installLocation)) {
                                string exe = Path.Combine(installLocation, launchExe);
                                if (File.Exists(exe)) {
                                    game.ExecutablePath = exe;
                                }
                            }
                        }

                        list.Add(game);
                    } catch (Exception exFile) {
                        Logger.Warn("Failed to parse Epic manifest " + file + ": " + exFile.Message);
                    }
                }
            } catch (Exception ex) {
                Logger.Warn("Failed scanning Epic Games: " + ex.Message);
            }

            Logger.Info("Epic Games scan found " + list.Count + " games.");
            return list;
        }

        private string GetManifestsDirectory() {
            // The default location is the manifests folder under the common application-data
            // folder.
            string defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data\Manifests");
            if (Directory.Exists(defaultPath)) return defaultPath;

            // Try registry fallback
            try {
                // The fallback reads AppDataPath from the 32-bit registry view and appends
                // Manifests. Any registry error is swallowed, and null is returned when neither
                // folder exists.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Epic Games\EpicGamesLauncher")) {
                    if (key != null) {
                        object pathObj = key.GetValue("AppDataPath");
                        if (pathObj != null) {
                            string p = Path.Combine(pathObj.ToString(), "Manifests");
                            if (Directory.Exists(p)) return p;
                        }
                    }
                }
            } catch { }
            return null;
        }
    }
}
