/*
 * Finds games in user-chosen folders by treating each immediate subfolder, or the folder itself
 * when no subfolder yields a game, as one install. ScanFolders drives the loop, and
 * ScanDirectoryForGame gathers executables through FindExes, scores them and passes the winner to
 * TitleFromExe. A title comes first from the version resources of the chosen executable and its
 * top-level siblings, then from the executable or folder name. Each title candidate goes through
 * CleanTitle and is accepted only if IsUsefulTitle passes. Errors inside one folder are logged or
 * swallowed, so the remaining folders are still scanned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using ElneTo.Common;          

namespace ElneTo.Scanner
{

    public class CustomFolderScanner
    {
        public List<DetectedGame> ScanFolders(List<string> folderPaths)
        {
            var games = new List<DetectedGame>();
            // A null or empty list gives an empty result, not null.
            if (folderPaths == null || folderPaths.Count == 0) return games;

            foreach (var root in folderPaths)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                try
                {
                    // The count before this root lets the fallback below react only to this root's
                    // subfolders, not to games found under earlier roots.
                    int before = games.Count;
                    foreach (var sub in Directory.GetDirectories(root))
                    {
                        var g = ScanDirectoryForGame(sub);
                        if (g != null) games.Add(g);
                    }
                    
                    // This covers a root that is itself a game folder, such as one whose
                    // executables sit directly inside it while its subfolders hold only data.
                    if (games.Count == before)
                    {
                        var g = ScanDirectoryForGame(root);
                        if (g != null) games.Add(g);
                    }
                }
                catch (Exception ex)
                {
                    // A failure such as an unreadable root skips only that root.
                    Logger.Warn(string.Format("Failed scanning custom folder {0}: {1}", root, ex.Message));
                }
            }

            Logger.Info(string.Format("Custom folders scan found {0} games.", games.Count));
            return games;
        }

        /// <summary>
        /// This is an unanchored match, so any file name that contains one of these fragments
        /// anywhere is treated as a helper and excluded.
        /// </summary>
        private static readonly Regex HelperExe = new Regex(
            "unins|setup|install|redist|vc_?redist|dxweb|directx|dotnet|crash|report|helper|updater|update|patcher|" +
            "config|settings|benchmark|editor|server|dedicated|anticheat|easyanticheat|battleye|be_service|eac|" +
            "cefprocess|webhelper|ue4prereq|prereq|touchup|quicksfv|7z|winrar",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The pattern is anchored to the whole title, so a title that is only an engine, runtime
        /// or vendor name is rejected, and the search moves on to the next source.
        /// </summary>
        private static readonly Regex GenericProduct = new Regex(
            @"^(unreal engine.*|ue4|ue5|unity( player)?|unityplayer|bootstrap.*|game|launcher|application|microsoft.*|windows.*|steam.*|godot.*|nw\.js|electron|cryengine|source engine)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private DetectedGame ScanDirectoryForGame(string dir)
        {
            try
            {
                // Trimming separators first means a path that ends in a slash still yields its
                // last folder name.
                string folderName = Path.GetFileName(dir.TrimEnd('\\', '/'));
                if (string.IsNullOrEmpty(folderName) || GameDetector.IsBlacklistedTitle(folderName)) return null;

                var exes = FindExes(dir, 3);
                if (exes.Count == 0) return null;

                string best = null;
                long bestScore = long.MinValue;
                // Every non-helper name is kept once, not just the winner's, and the list becomes
                // ProcessNames.
                var procNames = new List<string>();
                foreach (var exe in exes)
                {
                    string procName = Path.GetFileNameWithoutExtension(exe);
                    if (HelperExe.IsMatch(procName) || ProcessFilter.IsIgnoredExecutableOrProcess(procName)) continue;
                    if (!procNames.Contains(procName)) procNames.Add(procName);

                    long size; try { size = new FileInfo(exe).Length; } catch { size = 0; }
                    // Worked example: a 50 MB Game-Win64-Shipping.exe in a subfolder scores
                    // 52,428,800 + 4,294,967,296 = 4,347,396,096. A 200 MB top-level Game.exe
                    // scores 209,715,200 + 1,048,576 = 210,763,776, so the Shipping build wins. An
                    // unreadable size counts as 0.
                    long score = size;
                    if (procName.IndexOf("Shipping", StringComparison.OrdinalIgnoreCase) >= 0) score += 4294967296L;
                    if (procName.IndexOf("launcher", StringComparison.OrdinalIgnoreCase) >= 0) score -= 1073741824L;
                    
                    if (string.Equals(Path.GetDirectoryName(exe), dir, StringComparison.OrdinalIgnoreCase)) score += 1048576L;
                    // Because the comparison is strict, ties keep the earlier file. FindExes lists
                    // a folder's own files before recursing, so shallower files come first.
                    if (score > bestScore) { bestScore = score; best = exe; }
                }
                // This is reached when every executable was filtered out as a helper or ignored
                // process.
                if (best == null) return null;

                string title = TitleFromExe(best, dir, folderName);
                if (string.IsNullOrEmpty(title) || GameDetector.IsBlacklistedTitle(title)) return null;

                // Example: "Half-Life 2: Episode One" becomes "half-life-2-episode-one". A title
                // with no ASCII letters or digits yields an empty id and is dropped.
                string id = Regex.Replace(title.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
                if (id.Length == 0) return null;

                return new DetectedGame
                {
                    Id = "custom-" + id,
                    Title = title,
                    Launcher = "custom",
                    AppId = id,
                    InstallPath = dir,
                    ExecutablePath = best,
                    LaunchUri = null,
                    ProcessNames = procNames
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Depth 3 searches the folder plus three levels below it. Errors in any directory are
        /// ignored, so the results are partial rather than failing.
        /// </summary>
        private static List<string> FindExes(string dir, int depth)
        {
            var found = new List<string>();
            try { found.AddRange(Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly)); } catch { }
            if (depth <= 0) return found;
            try
            {
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    string s = Path.GetFileName(sub).ToLowerInvariant();
                    if (s.StartsWith("_") || s == "redist" || s == "redistributables" || s == "directx" || s == "support") continue;
                    // An "engine" folder is entered only when it sits directly under the top-level
                    // call's folder, where depth is still 3.
                    if (s == "engine" && depth < 3) continue;              
                    found.AddRange(FindExes(sub, depth - 1));
                    // The cap is checked only after each whole subtree, so the list can exceed 60
                    // by one subtree's worth of files.
                    if (found.Count > 60) break;                         
                }
            }
            catch { }
            return found;
        }

        public static string TitleFromExe(string exePath, string gameDir, string folderName)
        {
            // The chosen executable goes first, so its version info outranks that of its siblings.
            var candidates = new List<string> { exePath };
            if (!string.IsNullOrEmpty(gameDir))
            {
                try
                {
                    foreach (var sib in Directory.GetFiles(gameDir, "*.exe", SearchOption.TopDirectoryOnly))
                    {
                        if (string.Equals(sib, exePath, StringComparison.OrdinalIgnoreCase)) continue;
                        if (HelperExe.IsMatch(Path.GetFileNameWithoutExtension(sib))) continue;
                        candidates.Add(sib);
                    }
                }
                catch { }
            }

            foreach (var e in candidates)
            {
                try
                {
                    var vi = FileVersionInfo.GetVersionInfo(e);
                    // For each file, ProductName is tried before FileDescription.
                    string t = CleanTitle(vi.ProductName);
                    if (IsUsefulTitle(t)) return t;
                    t = CleanTitle(vi.FileDescription);
                    if (IsUsefulTitle(t)) return t;
                }
                catch { }
            }

            string fromExe = TitleFromFileName(Path.GetFileNameWithoutExtension(exePath));
            string fromFolder = CleanTitle((folderName ?? "").Replace("_", " ").Replace(".", " "));
            // Multi-word names are preferred, the executable's before the folder's. For example,
            // "MyGame-Win64-Shipping" becomes "My Game".
            if (IsUsefulTitle(fromExe) && fromExe.Contains(" ")) return fromExe;
            if (IsUsefulTitle(fromFolder) && fromFolder.Contains(" ")) return fromFolder;
            if (IsUsefulTitle(fromExe)) return fromExe;
            // The cleaned folder name is returned even when it failed IsUsefulTitle. The raw name
            // is used only when cleaning left nothing.
            return fromFolder ?? folderName;
        }

        public static string TitleFromFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Removes a trailing "Shipping" together with an optional platform or graphics tag
            // before it.
            string s = Regex.Replace(name, @"[-_ ]?(Win64|Win32|WinGDK|x64|x86|64bit|32bit|DX11|DX12|Vulkan)?[-_ ]?Shipping$", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"[-_ ]?(Win64|Win32|x64|x86|DX11|DX12|64|launcher)$", "", RegexOptions.IgnoreCase);
            s = s.Replace("_", " ").Replace("-", " ").Replace(".", " ");
            // Inserts spaces at lower-to-upper case changes, before runs of two or more digits,
            // and at acronym ends. For example, "HTMLGame2077" becomes "HTML Game 2077", while
            // "HL2" stays unchanged.
            s = Regex.Replace(s, @"(?<=[a-z])(?=[A-Z])|(?<=[A-Za-z])(?=\d{2,})|(?<=[A-Z])(?=[A-Z][a-z])", " ");
            return CleanTitle(s);
        }

        private static string CleanTitle(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Replace("™", "").Replace("®", "").Replace("©", "");
            // Only one trailing generic word is removed, and only when whitespace precedes it.
            s = Regex.Replace(s, @"\s+(launcher|game|client|executable|application)$", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s.Length == 0 ? null : s;
        }

        private static bool IsUsefulTitle(string t)
        {
            if (string.IsNullOrEmpty(t)) return false;
            // A useful title is 2 to 80 characters long, is not a generic product name, and
            // contains at least one ASCII letter.
            if (t.Length < 2 || t.Length > 80) return false;
            if (GenericProduct.IsMatch(t)) return false;
            if (!Regex.IsMatch(t, "[A-Za-z]")) return false;
            return true;
        }
    }
}
