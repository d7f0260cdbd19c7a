/*
 * Decides whether a release-calendar title refers to a game in the user's library, and uses that
 * test to pick upcoming releases. Both titles are normalized to lowercase words and then compared
 * three ways in turn: by whole-word containment, by a shared franchise tag, and by overlap of
 * significant keywords. The first library entry that passes any test makes the title a match.
 * FilterComingUpForLibrary applies the test to releases inside a day window, sorts them by days
 * remaining and keeps the first few.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ElneTo.Common;

namespace ElneTo.UI
{
    /// <summary>
    /// Filters the site's global release calendar so "Coming up" in the Releases tab only
    /// shows games the user actually owns.
    /// </summary>
    public static class ReleaseFilterHelper
    {
        /// <summary>
        /// These are matched case-insensitively. GetKeyWords drops them, along with words of two
        /// letters or fewer and all-digit words, before shared keywords are counted.
        /// </summary>
        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "a", "an", "of", "in", "and", "or", "for", "on", "at", "to", "by", "with", "from",
            "edition", "remake", "remastered", "dlc", "expansion", "season", "pack", "game", "retold",
            "part", "chapter", "vol", "volume", "episode"
        };

        /// <summary>
        /// The site's release calendar filtered to upcoming releases (DaysRemaining minDays..maxDays)
        /// for games the library actually owns, ordered soonest first, capped at maxCount.
        /// </summary>
        public static List<ReleaseReminder> FilterComingUpForLibrary(
            List<ReleaseReminder> releases, List<DetectedGame> library, int maxDays = 7, int maxCount = 3, int minDays = 0)
        {
            var result = new List<ReleaseReminder>();
            // Null inputs or an empty library give an empty list, never null.
            if (releases == null || library == null || library.Count == 0) return result;

            // Keep only the releases in range that the library owns, soonest first.
            var candidates = new List<ReleaseReminder>();
            foreach (var r in releases)
            {
                if (r == null) continue;
                // Both bounds are inclusive. With the defaults of 0 and 7, a release 7 days out is
                // kept and one 8 days out is dropped.
                if (r.DaysRemaining < minDays || r.DaysRemaining > maxDays) continue;
                if (IsLibraryMatch(r.GameTitle, library))
                    candidates.Add(r);
            }
            // List.Sort is not stable, so releases with equal DaysRemaining may not keep their
            // calendar order.
            candidates.Sort((a, b) => a.DaysRemaining.CompareTo(b.DaysRemaining));
            for (int i = 0; i < candidates.Count && i < maxCount; i++)
                result.Add(candidates[i]);
            return result;
        }

        /// <summary>
        /// True when a calendar game title plausibly refers to a game in the user's library.
        /// </summary>
        public static bool IsLibraryMatch(string releaseTitle, List<DetectedGame> library)
        {
            if (string.IsNullOrEmpty(releaseTitle) || library == null || library.Count == 0) return false;
            string rn = Normalize(releaseTitle);
            if (rn.Length == 0) return false;

            foreach (var dg in library)
            {
                if (dg == null || string.IsNullOrEmpty(dg.Title)) continue;
                string libN = Normalize(dg.Title);
                if (libN.Length == 0) continue;

                // Whole-title equality or containment either direction.
                if (rn.Equals(libN, StringComparison.OrdinalIgnoreCase)) return true;
                // Padding both strings with spaces limits containment to whole words: 'doom' is
                // found in 'doom eternal', but 'war' is not found in 'warzone'.
                if ((" " + rn + " ").IndexOf(" " + libN + " ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (" " + libN + " ").IndexOf(" " + rn + " ", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                // Shared franchise/brand tag.
                string libBrand = ExtractFranchise(libN);
                string relBrand = ExtractFranchise(rn);
                if (!string.IsNullOrEmpty(libBrand) && !string.IsNullOrEmpty(relBrand) &&
                    libBrand.Equals(relBrand, StringComparison.OrdinalIgnoreCase))
                    return true;

                // Keyword overlap fallback -- one shared keyword of 5+ chars, or two shared
                // keywords of any length.
                var libKw = GetKeyWords(libN);
                var relKw = GetKeyWords(rn);
                int common = 0;
                foreach (var kw in libKw)
                {
                    if (relKw.Contains(kw))
                    {
                        // Keywords are compared per library entry, and common restarts at 0 for
                        // each one. For example, 'space' alone is enough to match, while 'red' and
                        // 'sky' must both be shared.
                        if (kw.Length >= 5) return true;
                        common++;
                    }
                }
                if (common >= 2) return true;
            }
            return false;
        }

        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Every run of characters other than letters and digits becomes one space, so
            // 'Space-Game: Part II!' becomes 'space game part ii'.
            return Regex.Replace(s, @"[^\p{L}\p{N}]+", " ").Trim().ToLowerInvariant();
        }

        private static string ExtractFranchise(string normalized)
        {
            // Checks run in order and the first hit wins. Contains is case-sensitive here, so this
            // relies on the lowercase input from Normalize, which also keeps accented letters such
            // as the é in pokémon.
            if (normalized.Contains("call of duty") || normalized.Contains("warzone") ||
                normalized.Contains("modern warfare") || normalized.Contains("black ops"))
                return "cod";
            // The word-boundary pattern matches gta only as a separate word, not inside a longer
            // one.
            if (normalized.Contains("grand theft auto") || Regex.IsMatch(normalized, @"\bgta\b"))
                return "gta";
            if (normalized.Contains("monster hunter") || normalized.Contains("mh wilds") || normalized.Contains("mh world"))
                return "monsterhunter";
            if (normalized.Contains("resident evil") || normalized.Contains("biohazard"))
                return "residentevil";
            if (normalized.Contains("battlefield")) return "battlefield";
            if (normalized.Contains("forza")) return "forza";
            if (normalized.Contains("witcher")) return "witcher";
            if (normalized.Contains("overwatch")) return "overwatch";
            if (normalized.Contains("zelda")) return "zelda";
            if (normalized.Contains("final fantasy")) return "ff";
            if (normalized.Contains("dragon quest")) return "dragonquest";
            if (normalized.Contains("tomb raider")) return "tombraider";
            if (normalized.Contains("god of war")) return "gow";
            if (Regex.IsMatch(normalized, @"\bpersona\b")) return "persona";
            if (normalized.Contains("pokemon") || normalized.Contains("pokémon")) return "pokemon";
            if (normalized.Contains("state of decay")) return "stateofdecay";
            if (normalized.Contains("kingdom hearts")) return "kingdomhearts";
            return null;
        }

        private static HashSet<string> GetKeyWords(string normalized)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (w.Length <= 2) continue;
                if (StopWords.Contains(w)) continue;
                // All-digit words such as '2' or '2077' are dropped, so sequel numbers and years
                // never count as shared keywords.
                if (Regex.IsMatch(w, @"^\d+$")) continue;
                result.Add(w);
            }
            return result;
        }
    }
}
