using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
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
        internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "ElneTo";
        private const int MaxRemembered = 500;

        private readonly object _sync = new object();

        public ConfigManager()
        {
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
            Dictionary<string, object> d;
            try
            {
                d = JsonHelper.DeserializeObject(File.ReadAllText(SettingsPath));
            }
            catch (Exception ex)
            {
                Logger.Warn("settings.json could not be read, using the defaults: " + ex.Message);
                return cfg;
            }
            if (d == null)
            {
                Logger.Warn("settings.json holds no settings, using the defaults.");
                return cfg;
            }
            foreach (FieldInfo f in typeof(AppConfig).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v;
                if (!d.TryGetValue(char.ToLowerInvariant(f.Name[0]) + f.Name.Substring(1), out v) || v == null)
                {
                    continue;
                }
                try
                {
                    f.SetValue(cfg, ConvertTo(v, f.FieldType));
                }
                catch (Exception ex)
                {
                    Logger.Warn("Setting " + f.Name + " could not be read, using the default: " + ex.Message);
                }
            }
            return cfg;
        }

        private static object ConvertTo(object v, Type type)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(DateTime))
            {
                return DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (t == typeof(List<string>))
            {
                return ((List<object>)v).FindAll(delegate(object o) { return o != null; })
                    .ConvertAll(delegate(object o) { return o.ToString(); });
            }
            if (t == typeof(Dictionary<string, DateTime>))
            {
                var map = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)v)
                {
                    map[kv.Key] = (DateTime)ConvertTo(kv.Value, typeof(DateTime));
                }
                return map;
            }
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            lock (_sync)
            {
                try
                {
                    Directory.CreateDirectory(DataFolder);
                    string tmp = SettingsPath + ".tmp";
                    File.WriteAllText(tmp, JsonHelper.Serialize(Current));
                    File.Copy(tmp, SettingsPath, true);
                    File.Delete(tmp);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not save the settings: " + ex.Message);
                }
            }
        }

        public void RecordSync(SyncResponse resp)
        {
            if (resp == null)
            {
                return;
            }
            Current.LastSyncAt = DateTime.Now;
            Current.LastSyncOk = resp.Ok;
            Current.LastSyncMessage = resp.Message;
            Current.LastSyncError = resp.Ok ? null : resp.Error;
            Save();
        }

        public bool IsStorySeen(NewsStory story)
        {
            if (story == null)
            {
                return false;
            }
            return (story.TimestampMs > 0 && story.TimestampMs <= Current.HeadlinesSeenUpTo)
                   || AppConfig.Contains(Current.SeenStoryUrls, story.Url);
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
            SetIn(Current.MutedGames, title, muted);
            Save();
        }

        public void SetGameIgnored(string title, bool ignored)
        {
            SetIn(Current.IgnoredGames, title, ignored);
            Save();
        }

        public void TogglePin(string title)
        {
            SetIn(Current.PinnedGames, title, !Current.IsGamePinned(title));
            Save();
        }

        public void SetPanelSize(string size)
        {
            Current.PanelSize = size == "compact" || size == "wide" || size == "large" ? size : "normal";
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

        private static void SetIn(List<string> list, string title, bool on)
        {
            if (string.IsNullOrEmpty(title))
            {
                return;
            }
            list.RemoveAll(delegate(string s) { return string.Equals(s, title, StringComparison.OrdinalIgnoreCase); });
            if (on)
            {
                list.Add(title);
            }
        }

        // Adds a value to a remembered list (oldest dropped past the cap); false when nothing changed.
        private static bool Remember(List<string> list, string value)
        {
            if (string.IsNullOrEmpty(value) || AppConfig.Contains(list, value))
            {
                return false;
            }
            list.Add(value);
            if (list.Count > MaxRemembered)
            {
                list.RemoveRange(0, list.Count - MaxRemembered);
            }
            return true;
        }
    }
}
