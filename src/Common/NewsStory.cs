namespace ElneTo.Common
{
    /// <summary>One news or patch-note item from a site data file.</summary>
    public class NewsStory
    {
        public string Id;
        public string Title;
        public string RawTitle;
        public string Summary;
        public string Url;
        public string ImageUrl;
        public string SourceName;
        public bool IsPatchNote;
        public string GameTitle;

        /// <summary>Unix-epoch milliseconds.</summary>
        public long Timestamp;

        /// <summary>The same value as <see cref="Timestamp"/>.</summary>
        public long TimestampMs
        {
            get { return Timestamp; }
            set { Timestamp = value; }
        }
    }
}
