namespace ElneTo.Network {
    public class NewsSnapshot {
        public System.Nullable<System.DateTime> RefreshedAt;
        public bool Refreshing;
        public bool Offline;
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ElneTo.Common.NewsStory>> NewsByKey = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ElneTo.Common.NewsStory>>();
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ElneTo.Common.NewsStory>> PatchesByKey = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ElneTo.Common.NewsStory>>();
        public System.Collections.Generic.List<ElneTo.Common.NewsStory> Headlines = new System.Collections.Generic.List<ElneTo.Common.NewsStory>();
        public System.Collections.Generic.List<ElneTo.Common.ReleaseReminder> Releases = new System.Collections.Generic.List<ElneTo.Common.ReleaseReminder>();
    }
}
