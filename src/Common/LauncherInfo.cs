namespace ElneTo.Common
{
    /// <summary>A store launcher and the links that open its pages.</summary>
    public class LauncherInfo
    {
        public string Id;
        public string DisplayName;
        public string OpenUri;
        public string DownloadsUri;
        public string SettingsUri;
        /// <summary>
        /// False where SettingsUri only repeats the launcher's root link.
        /// </summary>
        public bool HasDirectSettingsUri;
        public string AutoDownloadInstructions;
    }
}
