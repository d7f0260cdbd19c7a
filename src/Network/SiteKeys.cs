using System;
using System.Text.RegularExpressions;

namespace ElneTo.Network
{
    /// <summary>
    /// The site keeps news and patch files for a fixed set of games, named by a lower-case slug key
    /// (data/&lt;key&gt;.json, data/&lt;key&gt;-patches.json), plus the headline rules its pages use.
    /// </summary>
    public static class SiteKeys
    {
        // First match wins, so a specific game comes before its franchise. Patterns run on the title
        // lower-cased with punctuation turned into spaces ("Counter-Strike 2" -> "counter strike 2");
        // the key is the slug of the name the site files the game under ("counter-strike-2").
        private static readonly string[,] Games =
        {
            { @"call of duty|warzone|black ops|modern warfare", "Call of Duty: Warzone" },
            { @"battlefield 6|bf6", "Battlefield 6" },
            { @"battlefield 2042|bf2042", "Battlefield 2042" },
            { @"battlefield", "Battlefield" },
            { @"counter strike|cs2|cs go", "Counter-Strike 2" },
            { @"dota 2", "Dota 2" },
            { @"apex legends", "Apex Legends" },
            { @"valorant", "VALORANT" },
            { @"overwatch", "Overwatch 2" },
            { @"diablo (iv|4)", "Diablo IV" },
            { @"diablo (iii|3)", "Diablo III" },
            { @"diablo (ii|2)", "Diablo II: Resurrected" },
            { @"baldur s gate 3|baldurs gate 3", "Baldur's Gate 3" },
            { @"cyberpunk 2077", "Cyberpunk 2077" },
            { @"helldivers 2", "Helldivers 2" },
            { @"destiny 2", "Destiny 2" },
            { @"elden ring", "Elden Ring" },
            { @"fortnite", "Fortnite" },
            { @"world of warcraft classic", "World of Warcraft Classic" },
            { @"world of warcraft", "World of Warcraft" },
            { @"warcraft (iii|3)", "Warcraft III: Reforged" },
            { @"starcraft (ii|2)", "StarCraft II" },
            { @"starcraft", "StarCraft Remastered" },
            { @"heroes of the storm", "Heroes of the Storm" },
            { @"hearthstone", "Hearthstone" },
            { @"league of legends", "League of Legends" },
            { @"legends of runeterra|runeterra", "Legends of Runeterra" },
            { @"teamfight tactics", "Teamfight Tactics" },
            { @"grand theft auto|gta", "Grand Theft Auto" },
            { @"monster hunter|mh wilds|mh world", "Monster Hunter" },
            { @"resident evil|biohazard", "Resident Evil" },
            { @"forza", "Forza" },
            { @"witcher", "The Witcher" },
            { @"zelda", "The Legend of Zelda" },
            { @"final fantasy", "Final Fantasy" },
            { @"dragon quest", "Dragon Quest" },
            { @"tomb raider", "Tomb Raider" },
            { @"god of war", "God of War" },
            { @"persona", "Persona" },
            { @"pokemon|pokémon", "Pokemon" },
            { @"state of decay", "State of Decay" },
            { @"kingdom hearts", "Kingdom Hearts" },
        };

        private static readonly Regex[] KeyPatterns = BuildPatterns();

        private static readonly Regex PatchWords = new Regex(
            @"\b(?:patch(?:es)?|patch ?notes|hot ?fix(?:es)?|updates?|changelog|change ?log|release notes|bug ?fixes|balance changes|ptr)\b|\bv\d+(?:\.\d+)+\b|\b\d+\.\d+\.\d+\b",
            RegexOptions.IgnoreCase);

        // What the site's game pages leave out: store deals, giveaways, guides, leaks and click-bait.
        private static readonly Regex PageDrops = new Regex(
            @"\b(?:sales?|deals?|discount(?:ed|s)?|\d+% off|giveaways?|free to keep|sponsored|guides?|how to|tier lists?|best\b.{0,40}\b(?:loadouts?|builds?|settings|classes|weapons|guns)|tips and tricks|walkthrough|redeem codes?|codes? \(|quiz|leak(?:s|ed)?|rumou?r(?:s|ed)?|everything we know|should you buy)\b",
            RegexOptions.IgnoreCase);

        /// <summary>The site key of a game the site keeps files for, else null.</summary>
        public static string KeyForTitle(string title)
        {
            string t = Regex.Replace(title.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim();
            for (int i = 0; i < KeyPatterns.Length; i++)
            {
                if (KeyPatterns[i].IsMatch(t))
                    return SiteApiClient.Slugify(Games[i, 1]);
            }
            return null;
        }

        private static Regex[] BuildPatterns()
        {
            var list = new Regex[Games.GetLength(0)];
            for (int i = 0; i < list.Length; i++)
                list[i] = new Regex(@"(?<![\p{L}\p{N}])(?:" + Games[i, 0] + @")(?![\p{L}\p{N}])");
            return list;
        }

        /// <summary>True when a headline reads like patch notes (patch, hotfix, update, changelog, a version number...).</summary>
        public static bool LooksLikePatchNotes(string title)
        {
            return PatchWords.IsMatch(title);
        }

        /// <summary>True when the site's game page shows this headline from a news file (it drops deals, guides, leaks).</summary>
        public static bool PageKeepsHeadline(string title)
        {
            return !PageDrops.IsMatch(title);
        }

        /// <summary>The site's page for one game.</summary>
        public static string GamePageUrl(string site, string title)
        {
            string baseUrl = (string.IsNullOrEmpty(site) ? SiteApiClient.DefaultSiteUrl : site).TrimEnd('/');
            return baseUrl + "/?game=" + Uri.EscapeDataString(title);
        }
    }
}
