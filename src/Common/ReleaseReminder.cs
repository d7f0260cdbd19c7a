using System;

namespace ElneTo.Common
{
    /// <summary>An upcoming release from the site's calendar.</summary>
    public class ReleaseReminder
    {
        public string GameTitle;
        public string DateString;
        public DateTime ExactDate;
        public int DaysRemaining;
        public string ImageUrl;
        public string Url;
        public string Type;
    }
}
