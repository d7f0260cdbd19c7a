using System;
using System.IO;
using ElneTo.Config;
using Microsoft.Win32;

namespace ElneTo.Common
{
    /// <summary>Brings forward what the app left behind under its old name (MelleVex).</summary>
    public static class LegacyNames
    {
        private const string OldName = "MelleVex";
        private const string NewName = "ElneTo";

        /// <summary>
        /// Moves %LOCALAPPDATA%\MelleVex to %LOCALAPPDATA%\ElneTo when only the old folder exists.
        /// Called on every WebHost.LocalRoot read, so it stays cheap and never logs (the logger asks
        /// for LocalRoot itself).
        /// </summary>
        public static void MigrateDataFolders()
        {
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string oldDir = Path.Combine(local, OldName);
                string newDir = Path.Combine(local, NewName);
                if (Directory.Exists(oldDir) && !Directory.Exists(newDir))
                {
                    Directory.Move(oldDir, newDir);
                }
            }
            catch
            {
            }
        }

        /// <summary>Replaces the old startup (Run) entry with the new one.</summary>
        public static void MigrateEntries()
        {
            try
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(ConfigManager.RunKey, true))
                {
                    if (run == null || run.GetValue(OldName) == null)
                    {
                        return;
                    }
                    run.DeleteValue(OldName, false);
                }
                ConfigManager.WriteStartupEntry(true);
                Logger.Info("Moved the old startup entry to the new name.");
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not move the old startup entry: " + ex.Message);
            }
        }
    }
}
