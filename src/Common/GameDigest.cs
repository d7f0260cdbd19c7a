/*
 * Per-game summary of what appeared since the game was last played; Total sums the PatchCount and
 * ArticleCount fields and does not look at the lengths of the story lists.
 */
using System;
using System.Collections.Generic;

namespace ElneTo.Common
{
    /// <summary>What changed for one game since it was last played.</summary>
    public class GameDigest
    {
        public string GameTitle;
        public string GameId;
        public string SiteKey;
        public DateTime? LastPlayed;
        public bool HasSiteFile;
        public int PatchCount;
        public int ArticleCount;
        public List<NewsStory> RecentPatches = new List<NewsStory>();
        public List<NewsStory> RecentArticles = new List<NewsStory>();

        public int Total
        {
            get { return PatchCount + ArticleCount; }
        }
    }
}
