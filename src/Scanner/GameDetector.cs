/*
 * Combines the per-launcher scanners and a custom-folder scanner into one list of games.
 * DetectAllGames runs each enabled scanner in a fixed order, then the custom folders, and passes
 * every result through AddIfUnique. AddIfUnique drops junk titles and keeps only the first game
 * for each normalized title. After merging, EnrichKnownProcessNames adds extra process names for a
 * set of recognized titles. The static helpers give display names for launcher ids and hold the
 * title normalization and blacklist rules used for that filtering.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ElneTo.Common;

namespace ElneTo.Scanner {
    public class GameDetector {
        /// <summary>
        /// Scan order matters: duplicates are dropped by title, so an earlier scanner's entry wins
        /// over a later one's.
        /// </summary>
        private readonly List<IGameScanner> _scanners;
        private readonly CustomFolderScanner _customScanner;

        /// <summary>Launcher ids in scan order.</summary>
        public static readonly string[] LauncherIds = new string[] {
            "steam","epic","gog","battlenet","riot","ubisoft","ea","xbox"
        };

        public GameDetector() {
            // Listed in the same order as LauncherIds. Each scanner is created once per detector
            // and reused on every DetectAllGames call.
            _scanners = new List<IGameScanner> {
                new SteamScanner(),
                new EpicScanner(),
                new GogScanner(),
                new BattleNetScanner(),
                new RiotScanner(),
                new UbisoftScanner(),
                new EaScanner(),
                new XboxScanner()
            };
            _customScanner = new CustomFolderScanner();
        }

        /// <summary>
        /// Matching ignores case. An unknown id is returned unchanged, and a null id reaches the
        /// default case and returns null.
        /// </summary>
        public static string LauncherDisplayName(string id) {
            switch ((id ?? "").ToLowerInvariant()) {
                case "steam":     return "Steam";
                case "epic":      return "Epic Games";
                case "gog":       return "GOG Galaxy";
                case "battlenet": return "Battle.net";
                case "riot":      return "Riot Games";
                case "ubisoft":   return "Ubisoft Connect";
                case "ea":        return "EA app";
                case "xbox":      return "Xbox / PC Game Pass";
                case "custom":    return "Your folders";
                default:          return id;
            }
        }

        /// <summary>
        /// Detects games from the enabled launchers and, when given, from <paramref name="customFolders"/>.
        /// </summary>
        public List<DetectedGame> DetectAllGames(List<string> customFolders = null, Func<string, bool> launcherEnabled = null) {
            var all = new List<DetectedGame>();
            var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var scanner in _scanners) {
                // A null launcherEnabled enables every scanner. Otherwise it is asked with the
                // scanner's LauncherName, such as "epic".
                if (launcherEnabled != null && !launcherEnabled(scanner.LauncherName)) continue;
                // A scanner that throws is logged and skipped, and games from the other scanners
                // are still returned.
                try {
                    var games = scanner.ScanGames();
                    foreach (var g in games) {
                        AddIfUnique(g, all, seenTitles);
                    }
                } catch (Exception ex) {
                    Logger.Error("Scanner '" + scanner.LauncherName + "' threw exception", ex);
                }
            }

            // Custom folders run after all launchers, so a folder game whose normalized title
            // matches a launcher game is dropped.
            if (customFolders != null && customFolders.Count > 0) {
                try {
                    var customGames = _customScanner.ScanFolders(customFolders);
                    foreach (var g in customGames) {
                        AddIfUnique(g, all, seenTitles);
                    }
                } catch (Exception ex) {
                    Logger.Error("Custom folders scanner threw exception", ex);
                }
            }

            // Runs on the deduplicated list, so the titles here are already normalized.
            EnrichKnownProcessNames(all);

            Logger.Info("Total unique games detected: " + all.Count);
            return all;
        }

        /// <summary>True for internal launcher/OS junk titles we must never show as "detected".</summary>
        public static bool IsBlacklistedTitle(string title) {
            // Null, empty or whitespace-only titles count as junk, as does anything under two
            // characters after normalization.
            if (string.IsNullOrWhiteSpace(title)) return true;
            string n = NormalizeTitle(title);
            if (n.Length < 2) return true;
            // The regex is anchored at both ends and ignores case, so it only rejects whole
            // titles: "Saved Games" matches ^saved? ?games?$, while "Saved Games Deluxe" does not.
            // The single spaces in the patterns work because NormalizeTitle has already collapsed
            // whitespace.
            if (BlacklistTitleRegex.IsMatch(n)) return true;
            string low = n.ToLowerInvariant();
            if (low == "gamesave" || low == "game save" || low == "game saves" || low == "gamesaves" ||
                low == "save" || low == "saves" || low == "savegame" || low == "savegames" ||
                low == "saved games" || low == "savedgames" || low == "saved game" ||
                low == "wgs" || low == "pgs" || low == "backup" || low == "backups" ||
                low == "screenshots" || low == "cache" || low == "shadercache" || low == "redist" ||
                low == "crashdumps" || low == "staging") {
                return true;
            }
            return false;
        }

        private static readonly Regex BlacklistTitleRegex = new Regex(
            @"^(game ?)?saves?$|^saved? ?games?$|^(wgs|pgs|backup|backups|temp|tools|screenshots|cache|shadercache|redist|crashdumps?|dumps?|engine|support|staging|bin|binaries|config|settings|common|windows|program files)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Rejects null, untitled and junk games, then uses the normalized title as the dedup key.
        /// The set ignores case, so "Foo Bar™" and "foo  bar" both compare as "foo bar" and only
        /// the first is kept.
        /// </summary>
        private void AddIfUnique(DetectedGame game, List<DetectedGame> list, HashSet<string> seenTitles) {
            if (game == null || string.IsNullOrEmpty(game.Title)) return;
            if (IsBlacklistedTitle(game.Title)) return;

            string norm = NormalizeTitle(game.Title);
            if (IsBlacklistedTitle(norm)) return;
            if (seenTitles.Contains(norm)) return;

            seenTitles.Add(norm);
            // The stored game's title is replaced by its normalized form, which is what callers
            // and EnrichKnownProcessNames see.
            game.Title = norm;
            list.Add(game);
        }

        public static string NormalizeTitle(string title) {
            if (string.IsNullOrEmpty(title)) return "";
            string n = title.Replace("™", "").Replace("®", "").Replace("©", "");
            return Regex.Replace(n, @"\s+", " ").Trim();
        }

        private void EnrichKnownProcessNames(List<DetectedGame> games) {
            // Only the first matching branch applies to each game, since the tests form an else-if
            // chain. The tests are substring checks on the lowercased title, except the two short
            // abbreviations, which must equal the whole title. Names the launcher scanner already
            // added are kept.
            foreach (var g in games) {
                string lower = g.Title.ToLowerInvariant();
                if (lower.Contains("warzone") || lower.Contains("call of duty")) {
                    AddProcess(g, "cod");
                    AddProcess(g, "ModernWarfare");
                } else if (lower.Contains("battlefield 6") || lower == "bf6") {
                    AddProcess(g, "BF6");
                } else if (lower.Contains("battlefield 2042") || lower == "bf2042") {
                    AddProcess(g, "BF2042");
                } else if (lower.Contains("counter-strike") || lower.Contains("cs2") || lower.Contains("cs:go")) {
                    AddProcess(g, "cs2");
                    AddProcess(g, "csgo");
                } else if (lower.Contains("dota 2")) {
                    AddProcess(g, "dota2");
                } else if (lower.Contains("apex legends")) {
                    AddProcess(g, "r5apex");
                    AddProcess(g, "r5apex_dx12");
                } else if (lower.Contains("valorant")) {
                    AddProcess(g, "VALORANT");
                    AddProcess(g, "VALORANT-Win64-Shipping");
                } else if (lower.Contains("overwatch")) {
                    AddProcess(g, "Overwatch");
                } else if (lower.Contains("diablo iv") || lower.Contains("diablo 4")) {
                    AddProcess(g, "Diablo IV");
                } else if (lower.Contains("baldurs gate 3") || lower.Contains("baldur's gate 3")) {
                    AddProcess(g, "bg3");
                    AddProcess(g, "bg3_dx11");
                } else if (lower.Contains("cyberpunk 2077")) {
                    AddProcess(g, "Cyberpunk2077");
                } else if (lower.Contains("helldivers 2")) {
                    AddProcess(g, "helldivers2");
                } else if (lower.Contains("destiny 2")) {
                    AddProcess(g, "destiny2");
                } else if (lower.Contains("elden ring")) {
                    AddProcess(g, "eldenring");
                } else if (lower.Contains("fortnite")) {
                    AddProcess(g, "FortniteClient-Win64-Shipping");
                    AddProcess(g, "FortniteLauncher");
                }
            }
        }

        /// <summary>
        /// Adds proc unless an equal name, ignoring case, is already present, so repeated calls
        /// create no duplicates.
        /// </summary>
        private void AddProcess(DetectedGame g, string proc) {
            foreach (var p in g.ProcessNames) {
                if (string.Equals(p, proc, StringComparison.OrdinalIgnoreCase)) return;
            }
            g.ProcessNames.Add(proc);
        }
    }
}
