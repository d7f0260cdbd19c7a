/*
 * Holds one fetched state of news: refresh time and flags, news and patch stories grouped by key,
 * headlines and release reminders, which UpdateDetector reads for patch notes and upcoming
 * releases.
 */
using System;
using System.Collections.Generic;
using ElneTo.Common;

namespace ElneTo.Network {
    public class NewsSnapshot {
        public DateTime? RefreshedAt;
        public bool Refreshing;
        public bool Offline;
        public Dictionary<string, List<NewsStory>> NewsByKey = new Dictionary<string, List<NewsStory>>();
        public Dictionary<string, List<NewsStory>> PatchesByKey = new Dictionary<string, List<NewsStory>>();
        public List<NewsStory> Headlines = new List<NewsStory>();
        public List<ReleaseReminder> Releases = new List<ReleaseReminder>();
    }
}
