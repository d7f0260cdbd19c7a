/*
 * Opens the desktop game launchers and reports whether each one looks installed. A static table
 * maps a case-insensitive key to URIs for opening, downloads and settings. OpenLauncher,
 * OpenSettings and OpenDownloads pick a URI from it and hand it to LaunchUri, which checks it
 * against the anchored allowlist here or ProtocolManager.IsValidLauncherUri before starting it
 * through the shell. The key "riot" is handled apart: its executable is located by
 * GetRiotClientExePath and started directly, and finding that file is also its install test.
 * Install detection for the other keys uses a supplied game library, registered URI schemes,
 * registry keys and one folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using ElneTo.Common;

namespace ElneTo.Protocol
{
    /// <summary>
    /// External launchers — open only, never intrude.
    /// </summary>
    public static class LauncherDispatcher
    {
        /// <summary>
        /// Keyed case-insensitively, so "Steam" and "steam" find the same entry. Battle.net and
        /// Riot use their bare scheme for all three URIs and have HasDirectSettingsUri false; the
        /// Riot URIs are never launched by OpenSettings or OpenDownloads, which divert "riot" to
        /// OpenLauncher.
        /// </summary>
        private static readonly Dictionary<string, LauncherInfo> Launchers = new Dictionary<string, LauncherInfo>(StringComparer.OrdinalIgnoreCase)
        {
            { "steam", new LauncherInfo { Id = "steam", DisplayName = "Steam", OpenUri = "steam://open/main", DownloadsUri = "steam://open/downloads", SettingsUri = "steam://settings/downloads", HasDirectSettingsUri = true, AutoDownloadInstructions = "In Steam: Settings › Downloads › Enable \"Allow downloads during gameplay\" and verify \"Automatically update games\" is active." } },
            { "epic", new LauncherInfo { Id = "epic", DisplayName = "Epic Games Launcher", OpenUri = "com.epicgames.launcher://", DownloadsUri = "com.epicgames.launcher://store/download", SettingsUri = "com.epicgames.launcher://settings", HasDirectSettingsUri = true, AutoDownloadInstructions = "In Epic Games: Settings › Check \"Allow Auto-Updates\" and ensure automatic updates are checked for your games." } },
            { "ubisoft", new LauncherInfo { Id = "ubisoft", DisplayName = "Ubisoft Connect", OpenUri = "uplay://", DownloadsUri = "uplay://downloads", SettingsUri = "uplay://settings", HasDirectSettingsUri = true, AutoDownloadInstructions = "In Ubisoft Connect: Settings › Downloads › Check \"Enable automatic game updates\" and background downloads." } },
            { "battlenet", new LauncherInfo { Id = "battlenet", DisplayName = "Battle.net", OpenUri = "battlenet://", DownloadsUri = "battlenet://", SettingsUri = "battlenet://", HasDirectSettingsUri = false, AutoDownloadInstructions = "In Battle.net: App Settings › Game Install/Update › Under \"Automatic Updates\", select \"Apply latest updates and download future patch data\"." } },
            { "ea", new LauncherInfo { Id = "ea", DisplayName = "EA App", OpenUri = "origin2://", DownloadsUri = "origin2://", SettingsUri = "origin2://settings", HasDirectSettingsUri = true, AutoDownloadInstructions = "In EA App: Settings › Download › Toggle ON \"Update game automatically\" and \"Enable background downloads\"." } },
            { "gog", new LauncherInfo { Id = "gog", DisplayName = "GOG GALAXY", OpenUri = "goggalaxy://openGalaxy", DownloadsUri = "goggalaxy://openView/downloads", SettingsUri = "goggalaxy://openView/settings", HasDirectSettingsUri = true, AutoDownloadInstructions = "In GOG GALAXY: Settings › Installing & updating › Check \"Automatically update games\"." } },
            { "riot", new LauncherInfo { Id = "riot", DisplayName = "Riot Games", OpenUri = "riotclient://", DownloadsUri = "riotclient://", SettingsUri = "riotclient://", HasDirectSettingsUri = false, AutoDownloadInstructions = "In Riot Client: Verify games and automatic updates." } }
        };

        private static readonly Regex[] AllowedSettingsLinks = new Regex[]
        {
            new Regex(@"^steam://settings/downloads/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^steam://open/downloads/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^steam://open/main/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^com\.epicgames\.launcher://settings/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^com\.epicgames\.launcher://store/download/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^com\.epicgames\.launcher://?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^uplay://settings/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^uplay://downloads/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^uplay://?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^battlenet://?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^origin2://settings/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^origin2://?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^goggalaxy://openView/settings/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^goggalaxy://openView/downloads/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"^goggalaxy://openGalaxy/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
        };

        /// <summary>
        /// Gate for OpenLauncher. It holds the same seven keys as Launchers, so a key added to the
        /// table also has to be added here before OpenLauncher will open it.
        /// </summary>
        private static readonly HashSet<string> AllowedLaunchers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "steam", "battlenet", "epic", "ea", "ubisoft", "gog", "riot"
        };

        /// <summary>
        /// Accepts a URI only if it is 1 to 200 characters long, has no leading or trailing
        /// whitespace, contains only printable ASCII outside the rejected set, and matches one
        /// allowlist pattern in full. Null, empty or overlong input returns false at once.
        /// </summary>
        public static bool IsValidSettingsUri(string uri)
        {
            if (string.IsNullOrEmpty(uri) || uri.Length > 200)
            {
                return false;
            }
            if (uri != uri.Trim())
            {
                return false;
            }
            foreach (char ch in uri)
            {
                // Rejects space and control characters (<= ' '), both quote characters, backslash,
                // backtick, < > | ^, and anything above '~' (126), which covers DEL and all
                // non-ASCII characters.
                if (ch <= ' ' || ch == '"' || ch == '\'' || ch == '\\' || ch == '`' || ch == '<' || ch == '>' || ch == '|' || ch == '^' || ch > 126)
                {
                    return false;
                }
            }
            // The character screen runs first, so a pattern only ever sees plain ASCII; the first
            // matching pattern returns true.
            foreach (Regex allowed in AllowedSettingsLinks)
            {
                if (allowed.IsMatch(uri))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the table entry for a key in any case, or null for a null, empty or unknown key;
        /// no trimming is done, so " steam" is unknown.
        /// </summary>
        public static LauncherInfo GetInfo(string launcherKey)
        {
            if (string.IsNullOrEmpty(launcherKey))
            {
                return null;
            }
            LauncherInfo info;
            return Launchers.TryGetValue(launcherKey.ToLowerInvariant(), out info) ? info : null;
        }

        /// <summary>
        /// Live view of the table's values, not a copy; Dictionary does not promise an order.
        /// </summary>
        public static IEnumerable<LauncherInfo> AllLaunchers
        {
            get { return Launchers.Values; }
        }

        /// <summary>
        /// Case-insensitive membership test on AllowedLaunchers; null or empty gives false.
        /// </summary>
        public static bool IsAllowedLauncher(string key)
        {
            return !string.IsNullOrEmpty(key) && AllowedLaunchers.Contains(key);
        }

        /// <summary>
        /// Full path to RiotClientServices.exe when installed.
        /// </summary>
        public static string GetRiotClientExePath()
        {
            // 1) Riot's own install manifest
            try
            {
                // Tries four sources in order and returns the first candidate that exists on disk.
                // Each source has its own try/catch, so a missing, unreadable or malformed source
                // just moves on to the next. The first source is the JSON manifest under the
                // common application data folder.
                string installsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Riot Games\RiotClientInstalls.json");
                if (File.Exists(installsPath))
                {
                    Dictionary<string, object> json = JsonHelper.DeserializeObject(File.ReadAllText(installsPath));
                    if (json != null)
                    {
                        object defaultPath;
                        // rc_default is preferred over rc_live; forward slashes in the stored path
                        // become backslashes before the existence check.
                        if (json.TryGetValue("rc_default", out defaultPath) && defaultPath != null)
                        {
                            string candidate = defaultPath.ToString().Replace('/', '\\');
                            if (File.Exists(candidate))
                            {
                                return candidate;
                            }
                        }
                        object livePath;
                        if (json.TryGetValue("rc_live", out livePath) && livePath != null)
                        {
                            string candidate = livePath.ToString().Replace('/', '\\');
                            if (File.Exists(candidate))
                            {
                                return candidate;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // 2) HKLM Path
            try
            {
                // The machine-wide registry value comes next; the per-user key below repeats the
                // same Path handling.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Riot Games, Inc\RiotClient"))
                {
                    if (key != null)
                    {
                        object pathObj = key.GetValue("Path");
                        if (pathObj != null)
                        {
                            // Path may hold the folder or the full executable path. Trailing
                            // backslashes are trimmed so both forms work: for C:\Riot Games\Riot
                            // Client\ the folder is kept and RiotClientServices.exe is appended.
                            string path = pathObj.ToString().TrimEnd('\\');
                            if (path.EndsWith("RiotClientServices.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                            {
                                return path;
                            }
                            string exe = Path.Combine(path, "RiotClientServices.exe");
                            if (File.Exists(exe))
                            {
                                return exe;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // 3) Per-user
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Riot Games\RiotClient"))
                {
                    if (key != null)
                    {
                        object pathObj = key.GetValue("Path");
                        if (pathObj != null)
                        {
                            string path = pathObj.ToString().TrimEnd('\\');
                            if (path.EndsWith("RiotClientServices.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                            {
                                return path;
                            }
                            string exe = Path.Combine(path, "RiotClientServices.exe");
                            if (File.Exists(exe))
                            {
                                return exe;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // 4) Default install paths
            string[] defaults = new string[]
            {
                Path.Combine(Environment.GetEnvironmentVariable("SystemDrive") + "\\", @"Riot Games\Riot Client\RiotClientServices.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Riot Games\Riot Client\RiotClientServices.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Riot Games\Riot Client\RiotClientServices.exe")
            };
            // Last resort: fixed install folders on the system drive, under Program Files and
            // under local application data. If SystemDrive is unset, null + "\\" leaves just "\\",
            // so the first candidate resolves against the root of the current drive.
            foreach (string candidate in defaults)
            {
                try
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch
                {
                }
            }
            // Null means no source yielded an existing file; IsLauncherInstalled and OpenLauncher
            // treat that as not installed.
            return null;
        }

        /// <summary>
        /// Riot is decided only by finding its executable; the library is ignored for it. For the
        /// other keys, a non-null library entry whose Launcher matches the key case-insensitively
        /// settles it as installed before any registry probing. Unknown keys fall through to false.
        /// </summary>
        public static bool IsLauncherInstalled(string launcherKey, List<DetectedGame> library = null)
        {
            if (string.IsNullOrEmpty(launcherKey))
            {
                return false;
            }

            string key = launcherKey.ToLowerInvariant();
            if (key == "riot")
            {
                return GetRiotClientExePath() != null;
            }
            if (library != null)
            {
                foreach (DetectedGame game in library)
                {
                    if (game == null)
                    {
                        continue;
                    }
                    if (string.Equals(game.Launcher, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            // Each case is a chain of probes joined by ||, so the first hit skips the rest. Only
            // the first Steam probe also looks under HKEY_CURRENT_USER; every other HasRegistryKey
            // call checks HKEY_LOCAL_MACHINE alone. EA also accepts the "origin" scheme and the
            // Origin keys.
            switch (key)
            {
                case "steam":
                    return HasProtocol("steam") || HasRegistryKey(@"Software\Valve\Steam", true) || HasRegistryKey(@"SOFTWARE\Valve\Steam") || HasRegistryKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
                case "battlenet":
                    return HasProtocol("battlenet") || HasRegistryKey(@"SOFTWARE\WOW6432Node\Blizzard Entertainment\Battle.net") || HasRegistryKey(@"SOFTWARE\Blizzard Entertainment\Battle.net") || HasRegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Battle.net") || HasRegistryKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Battle.net");
                case "epic":
                    return HasProtocol("com.epicgames.launcher") || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher")) || HasRegistryKey(@"SOFTWARE\WOW6432Node\Epic Games\EpicGamesLauncher");
                case "ea":
                    return HasProtocol("origin2") || HasProtocol("origin") || HasRegistryKey(@"SOFTWARE\WOW6432Node\Electronic Arts\EA Desktop") || HasRegistryKey(@"SOFTWARE\Electronic Arts\EA Desktop") || HasRegistryKey(@"SOFTWARE\WOW6432Node\Origin") || HasRegistryKey(@"SOFTWARE\Origin");
                case "ubisoft":
                    return HasProtocol("uplay") || HasRegistryKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher") || HasRegistryKey(@"SOFTWARE\Ubisoft\Launcher");
                case "gog":
                    return HasProtocol("goggalaxy") || HasRegistryKey(@"SOFTWARE\WOW6432Node\GOG.com\GalaxyClient") || HasRegistryKey(@"SOFTWARE\GOG.com\GalaxyClient");
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when HKEY_CLASSES_ROOT has a subkey named after the scheme; the handler it points
        /// to is not examined. Any registry exception counts as absent.
        /// </summary>
        private static bool HasProtocol(string scheme)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(scheme))
                {
                    return key != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With checkCurrentUser the per-user hive is tried first, then the machine hive. The key
        /// only has to exist, and its values are not read. An exception in either lookup ends the
        /// probe with false.
        /// </summary>
        private static bool HasRegistryKey(string path, bool checkCurrentUser = false)
        {
            try
            {
                if (checkCurrentUser)
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path))
                    {
                        if (key != null) return true;
                    }
                }
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                {
                    if (key != null)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Rejects keys outside AllowedLaunchers before anything else. Riot is started directly as
        /// its executable through the shell; every other key opens its OpenUri via LaunchUri, which
        /// validates the URI again.
        /// </summary>
        public static bool OpenLauncher(string launcherKey)
        {
            if (!IsAllowedLauncher(launcherKey))
            {
                Logger.Warn("Security / invalid: OpenLauncher rejected untrusted key: " + launcherKey);
                return false;
            }

            string key = launcherKey.ToLowerInvariant();
            if (key == "riot")
            {
                string riotExe = GetRiotClientExePath();
                if (string.IsNullOrEmpty(riotExe) || !File.Exists(riotExe))
                {
                    return false;
                }
                try
                {
                    Logger.Info("Opening Riot Client: " + riotExe);
                    ProcessStartInfo psi = new ProcessStartInfo(riotExe);
                    psi.UseShellExecute = true;
                    // The returned Process, which may be null with shell execute, is disposed at
                    // once; the launcher is not waited on or tracked.
                    using (Process.Start(psi))
                    {
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not open Riot Client: " + ex.Message);
                    return false;
                }
            }

            LauncherInfo info = GetInfo(key);
            if (info == null || string.IsNullOrEmpty(info.OpenUri))
            {
                return false;
            }
            return LaunchUri(info.OpenUri);
        }

        /// <summary>
        /// Riot is diverted to OpenLauncher, which starts its executable. There is no
        /// AllowedLaunchers check here, but GetInfo only returns table entries and LaunchUri still
        /// validates the URI. An empty SettingsUri falls back to OpenUri.
        /// </summary>
        public static bool OpenSettings(string launcherKey)
        {
            if (string.Equals(launcherKey, "riot", StringComparison.OrdinalIgnoreCase)) return OpenLauncher(launcherKey);
            LauncherInfo info = GetInfo(launcherKey);
            if (info == null)
            {
                return false;
            }
            return LaunchUri(!string.IsNullOrEmpty(info.SettingsUri) ? info.SettingsUri : info.OpenUri);
        }

        /// <summary>
        /// Same shape as OpenSettings, using DownloadsUri with OpenUri as the fallback.
        /// </summary>
        public static bool OpenDownloads(string launcherKey)
        {
            if (string.Equals(launcherKey, "riot", StringComparison.OrdinalIgnoreCase)) return OpenLauncher(launcherKey);
            LauncherInfo info = GetInfo(launcherKey);
            if (info == null)
            {
                return false;
            }
            return LaunchUri(!string.IsNullOrEmpty(info.DownloadsUri) ? info.DownloadsUri : info.OpenUri);
        }

        /// <summary>
        /// Final gate for every URI launch in this class: a URI passes if either the local
        /// allowlist or ProtocolManager.IsValidLauncherUri accepts it, so loosening either check
        /// widens what can be started. Accepted URIs are handed to the shell to open with their
        /// registered handler.
        /// </summary>
        public static bool LaunchUri(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }
            if (!IsValidSettingsUri(uri) && !ProtocolManager.IsValidLauncherUri(uri))
            {
                Logger.Warn("Blocked invalid or untrusted launcher URI: " + uri);
                return false;
            }

            try
            {
                // StackTrace(1, false) skips this method's own frame and leaves out file
                // information. Line breaks are replaced with " <- " so the caller chain fits on
                // one log line.
                Logger.Info("Opening launcher target: " + uri + " | from: " + new StackTrace(1, false).ToString().Replace("\r", "").Replace("\n", " <- ").Trim());
                ProcessStartInfo psi = new ProcessStartInfo(uri);
                psi.UseShellExecute = true;
                using (Process.Start(psi))
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not open launcher URI " + uri + ": " + ex.Message);
                return false;
            }
        }
    }
}
