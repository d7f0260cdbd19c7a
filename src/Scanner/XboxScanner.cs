/*
 * Builds a list of installed Xbox and Game Pass titles from two sources: folders under an
 * XboxGames directory at the root of each ready fixed drive, and per-user AppModel package
 * registry keys whose names contain one of a few publisher substrings. ScanGames runs the drive
 * pass first and the registry pass second. Both passes share one case-insensitive title set, so a
 * registry display name that matches a folder name already found is skipped. Folder entries also
 * get process names and an executable path from ScanXboxExecutables. Failures in each stage are
 * caught, so whatever was found so far is still returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using ElneTo.Common;

namespace ElneTo.Scanner
{
    public class XboxScanner : IGameScanner
    {
        public string LauncherName { get { return "xbox"; } }

        public List<DetectedGame> ScanGames()
        {
            List<DetectedGame> games = new List<DetectedGame>();
            // Both passes check this set before adding and then add to it. Titles that differ only
            // by case count as one game.
            HashSet<string> seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Runs first so the richer folder entries win over registry entries for the same
            // title. Registry entries get no InstallPath, process names or executable.
            ScanXboxGamesDrives(games, seenTitles);
            ScanAppModelRegistry(games, seenTitles);

            Logger.Info(string.Format("Xbox/Game Pass scan found {0} games.", games.Count));
            return games;
        }

        private void ScanXboxGamesDrives(List<DetectedGame> games, HashSet<string> seenTitles)
        {
            DriveInfo[] drives;
            try
            {
                // If drives cannot be listed, the drive pass adds nothing, but the registry pass
                // still runs.
                drives = DriveInfo.GetDrives();
            }
            catch
            {
                return;
            }

            foreach (DriveInfo drive in drives)
            {
                // Drives that are not ready and non-fixed drives such as removable or network
                // drives are skipped before any path is touched.
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                    continue;

                string xboxGamesPath = Path.Combine(drive.RootDirectory.FullName, "XboxGames");
                if (Directory.Exists(xboxGamesPath))
                {
                    try
                    {
                        // One try covers the whole folder loop for this drive. An exception stops
                        // the remaining folders on this drive only; other drives are still
                        // scanned.
                        var subdirs = Directory.GetDirectories(xboxGamesPath);
                        foreach (var dir in subdirs)
                        {
                            string folderName = Path.GetFileName(dir);
                            if (string.IsNullOrEmpty(folderName) || seenTitles.Contains(folderName))
                                continue;

                            if (GameDetector.IsBlacklistedTitle(folderName))
                                continue;

                            // Check if it is actually a game folder (contains Content or MicrosoftGame.config or appxmanifest.xml)
                            bool hasContent = Directory.Exists(Path.Combine(dir, "Content"));
                            bool hasManifest = File.Exists(Path.Combine(dir, "MicrosoftGame.config")) || File.Exists(Path.Combine(dir, "appxmanifest.xml"));
                            bool hasExes = false;
                            try
                            {
                                // If listing fails, hasExes stays false. The folder can still
                                // qualify through a Content folder or a manifest file.
                                hasExes = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly).Length > 0;
                            }
                            catch { }

                            if (hasContent || hasManifest || hasExes)
                            {
                                // The title is recorded before the executable scan, so a later
                                // failure there cannot cause the same folder name to be added
                                // twice.
                                seenTitles.Add(folderName);

                                // Only spaces are replaced. For example, "Forza Horizon 5" becomes
                                // "forza-horizon-5", which gives the Id "xbox-forza-horizon-5".
                                string normalized = folderName.ToLowerInvariant().Replace(" ", "-");
                                var game = new DetectedGame
                                {
                                    Id = "xbox-" + normalized,
                                    Title = folderName,
                                    Launcher = "xbox",
                                    AppId = normalized,
                                    InstallPath = dir,
                                    LaunchUri = "ms-gamepass://" // Opens Game Pass / Xbox app
                                };

                                ScanXboxExecutables(game, dir);
                                games.Add(game);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Error scanning XboxGames drive: " + ex.Message);
                    }
                }
            }
        }

        private void ScanAppModelRegistry(List<DetectedGame> games, HashSet<string> seenTitles)
        {
            try
            {
                // If this per-user key is missing, the method returns and adds nothing.
                using (RegistryKey repoKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages"))
                {
                    if (repoKey == null)
                        return;

                    string[] packageNames = repoKey.GetSubKeyNames();
                    foreach (string pkgName in packageNames)
                    {
                        // Skip the Xbox platform packages themselves
                        bool isPlatform = pkgName.IndexOf("Microsoft.Xbox", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          pkgName.IndexOf("Microsoft.GamingServices", StringComparison.OrdinalIgnoreCase) >= 0;

                        // Filter for major AAA Game Pass publishers
                        bool isGamePass = !isPlatform &&
                                          (pkgName.IndexOf("XboxGameStudios", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          pkgName.IndexOf("Bethesda", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          pkgName.IndexOf("PlaygroundGames", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          pkgName.IndexOf("Mojang", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          pkgName.IndexOf("Obsidian", StringComparison.OrdinalIgnoreCase) >= 0);

                        // Platform packages are rejected even when their names also contain a
                        // publisher substring, because isPlatform is checked first.
                        if (!isGamePass)
                            continue;

                        using (RegistryKey pkgKey = repoKey.OpenSubKey(pkgName))
                        {
                            if (pkgKey == null) continue;

                            object displayNameObj = pkgKey.GetValue("DisplayName");
                            string displayName = displayNameObj != null ? displayNameObj.ToString() : "";

                            // Names starting with "@{" are unresolved indirect resource strings,
                            // not readable titles, so they are skipped like empty names.
                            if (string.IsNullOrEmpty(displayName) || displayName.StartsWith("@{") || seenTitles.Contains(displayName))
                                continue;

                            seenTitles.Add(displayName);
                            string normalized = displayName.ToLowerInvariant().Replace(" ", "-");

                            // AppId keeps the full package key name rather than the normalized
                            // title, unlike the folder-based entries.
                            var game = new DetectedGame
                            {
                                Id = "xbox-" + normalized,
                                Title = displayName,
                                Launcher = "xbox",
                                AppId = pkgName,
                                LaunchUri = "ms-gamepass://"
                            };

                            games.Add(game);
                        }
                    }
                }
            }
            catch
            {
                // Fail silently if registry scan isn't permitted
            }
        }

        private void ScanXboxExecutables(DetectedGame game, string dir)
        {
            string contentSubDir = Path.Combine(dir, "Content");
            // The Content subfolder is preferred when present; otherwise the game folder's own top
            // level is searched.
            string scanDir = Directory.Exists(contentSubDir) ? contentSubDir : dir;

            try
            {
                string[] exes = Directory.GetFiles(scanDir, "*.exe", SearchOption.TopDirectoryOnly);
                foreach (var exe in exes)
                {
                    string exeName = Path.GetFileName(exe);
                    // Executables whose names start with gamelaunchhelper or crashpad are excluded
                    // from both the process names and the executable path.
                    if (!exeName.StartsWith("gamelaunchhelper", StringComparison.OrdinalIgnoreCase) &&
                        !exeName.StartsWith("crashpad", StringComparison.OrdinalIgnoreCase))
                    {
                        game.ProcessNames.Add(Path.GetFileNameWithoutExtension(exe));
                        // The first accepted file in the order GetFiles returns becomes
                        // ExecutablePath. That order is not guaranteed to be sorted.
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
