/*
 * Finds EA app and Origin games from four registry locations under HKLM, then from Origin's
 * LocalContent folder. One case-insensitive set of offer IDs makes each ID give at most one game.
 * Registry entries come first and carry an install path and executables. LocalContent adds only
 * IDs the registry did not report, with a title taken from a manifest and no install path.
 * Failures are isolated per registry location, per LocalContent folder and per executable listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using ElneTo.Common;

namespace ElneTo.Scanner
{

    public class EaScanner : IGameScanner
    {
        public string LauncherName
        {
            get { return "ea"; }
        }

        public List<DetectedGame> ScanGames()
        {
            var games = new List<DetectedGame>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Covers the 32-bit and native views of both the Origin and the EA Core keys; a subkey
            // name already seen under an earlier path is skipped.
            string[] registryPaths = new[]
            {
                @"SOFTWARE\WOW6432Node\Origin Games",
                @"SOFTWARE\Origin Games",
                @"SOFTWARE\WOW6432Node\Electronic Arts\EA Core\Installed Games",
                @"SOFTWARE\Electronic Arts\EA Core\Installed Games"
            };

            foreach (var path in registryPaths)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                    {
                        if (key == null) continue;

                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                            {
                                if (subKey == null) continue;

                                // Accepts either spelling of the value and strips trailing
                                // slashes, so C:\Games\Foo\ becomes C:\Games\Foo and the fallback
                                // title from Path.GetFileName is Foo rather than empty.
                                object pathObj = subKey.GetValue("Install Dir") ?? subKey.GetValue("InstallDir");
                                string installDir = pathObj != null ? pathObj.ToString().TrimEnd('\\', '/') : "";

                                // Skipped before the ID is recorded, so LocalContent can still
                                // report this offer later.
                                if (string.IsNullOrEmpty(installDir)) continue;

                                object dpObj = subKey.GetValue("DisplayName");
                                string title = dpObj != null ? dpObj.ToString() : Path.GetFileName(installDir);

                                if (string.IsNullOrEmpty(title)) continue;

                                // The subkey name is the offer ID used in Id, AppId and the launch
                                // URI query.
                                string offerId = subKeyName;

                                if (seenIds.Contains(offerId)) continue;
                                seenIds.Add(offerId);

                                var game = new DetectedGame
                                {
                                    Id = $"ea-{offerId}",
                                    Title = title,
                                    Launcher = "ea",
                                    AppId = offerId,
                                    InstallPath = installDir,
                                    LaunchUri = $"origin2://game/launch?offerId={offerId}"
                                };

                                ScanExecutables(game, installDir);
                                games.Add(game);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Error scanning EA/Origin registry: {ex.Message}");
                }
            }

            // Must run after the registry loop so seenIds holds every registry offer ID.
            ScanLocalContent(games, seenIds);

            Logger.Info($"EA App scan found {games.Count} games.");
            return games;
        }

        /// <summary>
        /// Each subfolder name is taken as an offer ID. A folder counts only if it holds at least
        /// one .mfst file, and the first one returned is read.
        /// </summary>
        private void ScanLocalContent(List<DetectedGame> games, HashSet<string> seenIds)
        {
            try
            {
                string localContentPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Origin\LocalContent");

                if (!Directory.Exists(localContentPath)) return;

                var dirs = Directory.GetDirectories(localContentPath);
                foreach (var dir in dirs)
                {
                    try
                    {
                        string offerId = Path.GetFileName(dir);
                        if (!seenIds.Contains(offerId))
                        {
                            var manifests = Directory.GetFiles(dir, "*.mfst");
                            if (manifests.Length > 0)
                            {
                                string content = File.ReadAllText(manifests[0]);
                                string title = offerId;

                                // Takes the text after the first title= up to the next & or the
                                // end, then URL-decodes it, so title=My%20Game&x=1 gives My Game.
                                // The 6 skips the length of title=. Without a match the offer ID
                                // stays as the title.
                                int titleIndex = content.IndexOf("title=", StringComparison.OrdinalIgnoreCase);
                                if (titleIndex >= 0)
                                {
                                    int endIndex = content.IndexOf('&', titleIndex);
                                    if (endIndex < 0) endIndex = content.Length;
                                    string encoded = content.Substring(titleIndex + 6, endIndex - (titleIndex + 6));
                                    title = Uri.UnescapeDataString(encoded);
                                }

                                seenIds.Add(offerId);
                                games.Add(new DetectedGame
                                {
                                    Id = $"ea-{offerId}",
                                    Title = title,
                                    Launcher = "ea",
                                    AppId = offerId,
                                    LaunchUri = $"origin2://game/launch?offerId={offerId}"
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Error reading Origin LocalContent {dir}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Error scanning Origin LocalContent: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds each top-level .exe that ProcessFilter accepts by its file name with extension,
        /// storing it without the extension. The first accepted file becomes ExecutablePath. A
        /// listing error leaves the game as it is.
        /// </summary>
        private void ScanExecutables(DetectedGame game, string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

            try
            {
                var exes = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                foreach (var exe in exes)
                {
                    string exeName = Path.GetFileNameWithoutExtension(exe);
                    if (!ProcessFilter.IsIgnoredExecutableOrProcess(Path.GetFileName(exe)))
                    {
                        game.ProcessNames.Add(exeName);
                        if (string.IsNullOrEmpty(game.ExecutablePath))
                        {
                            game.ExecutablePath = exe;
                        }
                    }
                }
            }
            catch { }
        }
    }
}
