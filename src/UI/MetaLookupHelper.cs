using System;
using System.Collections.Generic;
using System.Diagnostics;
using ElneTo.Common;

namespace ElneTo.UI
{
    /// <summary>
    /// Maps supported games to their dedicated meta/weapon-tier sites.
    /// For now only supports Call of Duty: Warzone (the three major tier sites).
    /// </summary>
    public static class MetaLookupHelper
    {
        /// <summary>
        /// This list instance is shared by every lookup. ForInstalledGames removes duplicates by
        /// reference, so lookups must keep returning this same instance and not a copy.
        /// </summary>
        public static readonly List<MetaSite> WarzoneMetaSites = new List<MetaSite>
        {
            new MetaSite("WZStats",        "https://wzstats.gg",        "Warzone meta weapon rankings & loadouts"),
            new MetaSite("TrueGameData",   "https://truegamedata.com",  "Weapon stats, damage charts & TTK calculator"),
            new MetaSite("CODMunity",      "https://codmunity.gg",      "Community loadouts & top tier attachments")
        };

        /// <summary>
        /// Keys compare case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, List<MetaSite>> GameMetaSites =
            new Dictionary<string, List<MetaSite>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Call of Duty: Warzone", WarzoneMetaSites }
            };

        /// <summary>
        /// Returns the meta site list for the given game title (or null if not supported).
        /// Matches are fuzzy/case-insensitive on common titles.
        /// </summary>
        public static List<MetaSite> GetMetaSitesForGame(string gameTitle)
        {
            if (string.IsNullOrEmpty(gameTitle)) return null;

            // The keyword check runs before the dictionary. Any title naming one of these series
            // gets the Warzone sites, even when the title isn't in the dictionary.
            if (gameTitle.IndexOf("Call of Duty", StringComparison.OrdinalIgnoreCase) >= 0 ||
                gameTitle.IndexOf("Warzone",     StringComparison.OrdinalIgnoreCase) >= 0 ||
                gameTitle.IndexOf("Black Ops",   StringComparison.OrdinalIgnoreCase) >= 0 ||
                gameTitle.IndexOf("Modern Warfare", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return WarzoneMetaSites;
            }

            foreach (var kv in GameMetaSites)
            {
                // Containment is tested both ways, so a short title that appears inside a key
                // matches too. For example, "Warzone" appears inside "Call of Duty: Warzone".
                if (gameTitle.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    kv.Key.IndexOf(gameTitle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return kv.Value;
                }
            }

            return null;
        }

        /// <summary>All currently supported meta games.</summary>
        public static Dictionary<string, List<MetaSite>> GetAllSupportedMetaGames() =>
            GameMetaSites;

        /// <summary>
        /// Builds the payload for the Meta Lookup tab: one section per game in the player's
        /// library that has a dedicated meta site (currently Call of Duty and its games).
        /// Each entry is clickable and opens in the browser.
        /// </summary>
        public static List<object> ForInstalledGames(List<DetectedGame> library)
        {
            var sections = new List<object>();
            // HashSet of List compares by reference, so every title that maps to the same list
            // instance yields only one section.
            var seen = new HashSet<List<MetaSite>>(); // don't repeat the same tier set for COD
            if (library != null)
            {
                foreach (var dg in library)
                {
                    var gameSites = GetMetaSitesForGame(dg.Title);
                    if (gameSites == null || !seen.Add(gameSites)) continue;

                    // Find the canonical game title that matched (for display name)
                    string dispTitle = dg.Title;
                    // The dictionary key whose value is this same instance becomes the section
                    // name. If no key has it, the library's own title stays.
                    foreach (var kv in GameMetaSites)
                    {
                        if (kv.Value == gameSites) dispTitle = kv.Key;
                    }

                    var e = new List<object>();
                    foreach (var s in gameSites)
                        e.Add(new Dictionary<string, object> {
                            { "name", s.Name },
                            { "url", s.Url },
                            { "desc", s.Description }
                        });
                    sections.Add(new Dictionary<string, object> {
                        { "game", dispTitle },
                        { "sites", e }
                    });
                }
            }
            return sections;
        }

        /// <summary>Opens the meta site (or any URL) in the user's default browser.</summary>
        public static void OpenMetaSite(string url)
        {
            // A null or empty URL is ignored.
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                Logger.Info("Opening meta link: " + url);
                // UseShellExecute hands the URL to the shell, which opens it with the registered
                // handler.
                var psi = new ProcessStartInfo(url) { UseShellExecute = true };
                // The Process object is disposed straight away; the using statement tolerates a
                // null return from Process.Start.
                using (var _ = Process.Start(psi)) { }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so a click never throws into the caller.
                Logger.Error("Could not open meta site in browser: " + url, ex);
            }
        }
    }
}
