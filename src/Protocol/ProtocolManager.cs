using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using ElneTo.Common;
using ElneTo.Scanner;
using ElneTo.Setup;
using Microsoft.Win32;

namespace ElneTo.Protocol
{
    /// <summary>
    /// The elneto:// link (registered per user) and starting games: elneto://launch/&lt;key&gt; starts a game
    /// of the library through its launcher's own link, or its exe for games found in the user's folders.
    /// </summary>
    public static class ProtocolManager
    {
        private const string Scheme = "elneto";
        private const string ClassKey = @"Software\Classes\" + Scheme;
        private const string LaunchPrefix = Scheme + "://launch/";

        // Exactly the launch links the scanners build; nothing else is ever handed to the shell.
        private static readonly Regex AllowedLaunchLink = new Regex("^(?:" + string.Join("|",
            @"steam://rungameid/\d+",
            @"com\.epicgames\.launcher://apps/[A-Za-z0-9._%:\-]+\?action=launch&silent=true",
            @"com\.epicgames\.launcher://",
            @"goggalaxy://openGameView/[A-Za-z0-9]+",
            @"battlenet://[A-Za-z0-9_]+",
            @"riotclient://rso-auth/\?product=[A-Za-z0-9._\-]+",
            @"uplay://launch/\d+/0",
            @"origin2://game/launch\?offerId=[A-Za-z0-9._:%\-]+",
            @"ms-gamepass://") + @")\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Quoting the exe and "%1" passes the whole link to the app as one argument.
        /// IsRegisteredToThisExe compares against this same string, so a change here makes existing
        /// registrations read as stale until they are registered again. A null exe means the
        /// running exe.
        /// </summary>
        private static string CommandFor(string exe)
        {
            return "\"" + (exe ?? SelfInstall.CurrentExe) + "\" \"%1\"";
        }

        /// <summary>
        /// Failures are only logged and never thrown, so call IsRegisteredToThisExe to learn
        /// whether registration took effect.
        /// </summary>
        public static void RegisterProtocol(string exe = null)
        {
            try
            {
                // Under HKCU the link is per user and needs no admin rights. The empty value name
                // is the key's default value.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassKey))
                {
                    key.SetValue("", "URL:ElneTo Companion");
                    // The presence of this value, even though it is empty, is what marks the key
                    // as a URL scheme handler.
                    key.SetValue("URL Protocol", "");
                    using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                    {
                        command.SetValue("", CommandFor(exe));
                    }
                }
                Logger.Info("Registered the " + Scheme + ":// link for " + (exe ?? SelfInstall.CurrentExe));
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not register the " + Scheme + ":// link: " + ex.Message);
            }
        }

        public static void UnregisterProtocol()
        {
            try
            {
                // With false, a missing key does not throw, so unregistering twice is harmless.
                Registry.CurrentUser.DeleteSubKeyTree(ClassKey, false);
                Logger.Info("Removed the " + Scheme + ":// link.");
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not remove the " + Scheme + ":// link: " + ex.Message);
            }
        }

        public static bool IsRegisteredToThisExe(string exe = null)
        {
            try
            {
                using (RegistryKey command = Registry.CurrentUser.OpenSubKey(ClassKey + @"\shell\open\command"))
                {
                    // Any error while reading reports false rather than throwing.
                    return command != null && string.Equals(command.GetValue("") as string, CommandFor(exe), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Acts on an elneto:// link: elneto://launch/&lt;key&gt; starts that game of the library.</summary>
        public static LaunchResult Handle(string uri, List<DetectedGame> library)
        {
            string key = null;
            if (uri.StartsWith(LaunchPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string rest = uri.Substring(LaunchPrefix.Length);
                int query = rest.IndexOfAny(new[] { '?', '#' });
                key = Uri.UnescapeDataString((query >= 0 ? rest.Substring(0, query) : rest).Trim('/')).Trim();
            }
            if (string.IsNullOrEmpty(key))
            {
                Logger.Warn("Security / invalid: refused link " + uri);
                return LaunchResult.Fail(null, "That ElneTo link isn't one this app can open.");
            }
            DetectedGame game = ResolveGame(library, key);
            if (game == null)
            {
                Logger.Warn("Link asked for a game that isn't in the library: " + key);
                return LaunchResult.Fail(key, key + " is not in the game library on this PC. Scan your games and try again.");
            }
            return LaunchFromApp(game);
        }

        /// <summary>The library game whose Id is <paramref name="key"/>, else the one with that title.</summary>
        public static DetectedGame ResolveGame(List<DetectedGame> library, string key)
        {
            // An Id match anywhere in the list wins over a title match. Among equal matches, the
            // first in list order is taken.
            return library.Find(delegate(DetectedGame g) { return string.Equals(g.Id, key, StringComparison.OrdinalIgnoreCase); })
                   ?? library.Find(delegate(DetectedGame g) { return string.Equals(g.Title, key, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>Starts a game through its launcher link, or its own exe when it has no launcher.</summary>
        public static LaunchResult LaunchFromApp(DetectedGame game)
        {
            // The link is preferred even when an exe exists. A link outside the allow-list falls
            // back to the exe.
            bool viaLink = IsValidLauncherUri(game.LaunchUri);
            if (!viaLink && !HasExe(game))
            {
                return LaunchResult.Fail(game.Title, "There's no safe way to start this game from here. Start it from its launcher.");
            }
            string target = viaLink ? game.LaunchUri : game.ExecutablePath;
            try
            {
                Logger.Info("Starting " + game.Title + ": " + target);
                var psi = new ProcessStartInfo(target) { UseShellExecute = true };
                if (!viaLink)
                {
                    // The working directory is the exe's folder, so games that load files by
                    // relative path find them. Links get no folder.
                    psi.WorkingDirectory = Path.GetDirectoryName(target);
                }
                // Disposing only releases the Process handle and the game keeps running.
                // Process.Start can return null when the shell hands off to an existing process,
                // and using accepts null.
                using (Process.Start(psi))
                {
                }
                return new LaunchResult
                {
                    Ok = true,
                    Title = game.Title,
                    Message = viaLink ? "Starting it through " + GameDetector.LauncherDisplayName(game.Launcher) + "…" : "Starting it…"
                };
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not start " + game.Title + " (" + target + "): " + ex.Message);
                return LaunchResult.Fail(game.Title, "It didn't start: " + ex.Message);
            }
        }

        public static bool CanLaunch(DetectedGame game)
        {
            return IsValidLauncherUri(game.LaunchUri) || HasExe(game);
        }

        /// <summary>True when <paramref name="running"/> is <paramref name="game"/> (same Id, else same title).</summary>
        public static bool IsGamePlaying(DetectedGame running, DetectedGame game)
        {
            if (running == null)
            {
                return false;
            }
            // Ids are compared only when both games have one; otherwise titles decide.
            if (!string.IsNullOrEmpty(running.Id) && !string.IsNullOrEmpty(game.Id))
            {
                return string.Equals(running.Id, game.Id, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(running.Title, game.Title, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True only for a launch link of the exact shape a scanner builds.</summary>
        public static bool IsValidLauncherUri(string uri)
        {
            // The pattern ends in \z rather than $, so a trailing newline cannot slip through.
            // IgnoreCase makes scheme casing irrelevant.
            return !string.IsNullOrEmpty(uri) && AllowedLaunchLink.IsMatch(uri);
        }

        private static bool HasExe(DetectedGame game)
        {
            // The exe's existence is checked at call time, so CanLaunch can change as files come
            // and go.
            return !string.IsNullOrEmpty(game.ExecutablePath) && File.Exists(game.ExecutablePath);
        }
    }
}
