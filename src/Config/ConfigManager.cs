/*
 * Owns the loaded AppConfig and its file, settings.json in WebHost.LocalRoot. The constructor
 * loads the file once into Current; the setters change Current and then call Save, which rewrites
 * the whole object through JsonHelper.Serialize. A change made directly on Current therefore stays
 * in memory until the next Save. The start-with-Windows setting lives in the per-user Run registry
 * key, and the saved flag is read back from there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElneTo.Common;
using ElneTo.Network;
using ElneTo.Setup;
using ElneTo.UI;
using Microsoft.Win32;

namespace ElneTo.Config
{
    /// <summary>Loads and saves the settings (settings.json in the data folder). Every setter saves.</summary>
    public class ConfigManager
    {
        /// <summary>
        /// Internal so that LegacyNames.MigrateEntries can open the same Run key.
        /// </summary>
        internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "ElneTo";

        private readonly object _sync = new object();

        public ConfigManager()
        {
            // DataFolder must be set before Load, because SettingsPath is built from it.
            DataFolder = WebHost.LocalRoot;
            Current = Load();
        }

        public AppConfig Current { get; private set; }

        public string DataFolder { get; private set; }

        private string SettingsPath
        {
            get { return Path.Combine(DataFolder, "settings.json"); }
        }

        private AppConfig Load()
        {
            var cfg = new AppConfig();
            if (!File.Exists(SettingsPath))
            {
                return cfg;
            }
            try
            {
                // Blank or non-object text makes DeserializeObject return null, and Fill then
                // fails on its first field; malformed JSON throws during parsing. Both happen
                // before any field is set, so the catch leaves every default in place.
                JsonHelper.Fill(cfg, JsonHelper.DeserializeObject(File.ReadAllText(SettingsPath)));
            }
            catch (Exception ex)
            {
                Logger.Warn("settings.json could not be read, using the defaults: " + ex.Message);
            }
            return cfg;
        }

        public void Save()
        {
            lock (_sync)
            {
                try
                {
                    Directory.CreateDirectory(DataFolder);
                    // The whole file is rewritten from Current each time; the lock keeps two Save
                    // calls from writing it at once.
                    File.WriteAllText(SettingsPath, JsonHelper.Serialize(Current));
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not save the settings: " + ex.Message);
                }
            }
        }

        public void RecordSync(SyncResponse resp)
        {
            Current.LastSyncAt = DateTime.Now;
            Current.LastSyncOk = resp.Ok;
            Current.LastSyncMessage = resp.Message;
            // A successful sync clears the earlier error, so no stale error sits beside LastSyncOk
            // set to true.
            Current.LastSyncError = resp.Ok ? null : resp.Error;
            Save();
        }

        public bool IsStorySeen(NewsStory story)
        {
            // A story is seen when it is at or before the threshold or its URL was marked on its
            // own: with HeadlinesSeenUpTo at 1000, a story stamped 900 is seen, and one stamped
            // 1200 is seen only if its URL is in SeenStoryUrls.
            return story.Timestamp <= Current.HeadlinesSeenUpTo || AppConfig.Contains(Current.SeenStoryUrls, story.Url);
        }

        public void MarkStoryAsSeen(string url)
        {
            if (Remember(Current.SeenStoryUrls, url))
            {
                Save();
            }
        }

        /// <summary>Everything published up to <paramref name="ms"/> (Unix-epoch milliseconds) counts as seen.</summary>
        public void MarkAllSeen(long ms)
        {
            // Math.Max keeps the threshold from moving back, so 5000 followed by 3000 leaves 5000.
            // Once the URL list is emptied, a story above the threshold counts as unseen until it
            // is marked again.
            Current.HeadlinesSeenUpTo = Math.Max(Current.HeadlinesSeenUpTo, ms);
            Current.SeenStoryUrls.Clear();
            Save();
        }

        public bool IsUpdateDispatched(string key)
        {
            return AppConfig.Contains(Current.DispatchedUpdates, key);
        }

        public void RecordUpdateDispatched(string key)
        {
            if (Remember(Current.DispatchedUpdates, key))
            {
                Save();
            }
        }

        public void SetGameMuted(string title, bool muted)
        {
            AppConfig.SetIn(Current.MutedGames, title, muted);
            Save();
        }

        public void SetGameIgnored(string title, bool ignored)
        {
            AppConfig.SetIn(Current.IgnoredGames, title, ignored);
            Save();
        }

        public void TogglePin(string title)
        {
            AppConfig.SetIn(Current.PinnedGames, title, !Current.IsGamePinned(title));
            Save();
        }

        public void SetPanelSize(string size)
        {
            Current.PanelSize = size;
            Save();
        }

        public void SetShowComingUp(bool on)
        {
            Current.ShowComingUp = on;
            Save();
        }

        public void SetComingUpLibraryOnly(bool on)
        {
            Current.ComingUpLibraryOnly = on;
            Save();
        }

        public void SetLaunchOnStartup(bool on)
        {
            WriteStartupEntry(on);
            // The flag is read back from the registry instead of copied from on, so a failed write
            // leaves it showing the real state.
            Current.LaunchOnStartup = IsStartupRegistered();
            Save();
        }

        /// <summary>True when the per-user Run entry that starts the app with Windows is there.</summary>
        public static bool IsStartupRegistered()
        {
            try
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    // A missing key, a missing value, a non-string value or an empty string all
                    // count as not registered.
                    return run != null && !string.IsNullOrEmpty(run.GetValue(RunValue) as string);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Writes (or removes) the Run entry: this exe with --tray.</summary>
        internal static void WriteStartupEntry(bool on)
        {
            try
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (on)
                    {
                        // The path is quoted so that a folder with spaces still parses as a single
                        // command.
                        run.SetValue(RunValue, "\"" + SelfInstall.CurrentExe + "\" --tray");
                    }
                    else
                    {
                        run.DeleteValue(RunValue, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not change the start-with-Windows entry: " + ex.Message);
            }
        }

        // Adds a value to a remembered list; false when nothing changed.
        private static bool Remember(List<string> list, string value)
        {
            // Values are compared ignoring case, so "URL" and "url" are one entry, and the second
            // Remember returns false and causes no save.
            if (AppConfig.Contains(list, value))
            {
                return false;
            }
            list.Add(value);
            return true;
        }
    }
}
