using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using ElneTo.Common;
using ElneTo.Config;
using ElneTo.Network;
using ElneTo.Protocol;
using ElneTo.Scanner;
using ElneTo.Setup;
using ElneTo.UI;

namespace ElneTo
{
    internal static class Program
    {
        private const string MutexName = "ElneToCompanionMutex_SingleInstance";

        [STAThread]
        private static int Main(string[] args)
        {
            // A null args array is replaced by an empty one, so every later args.Length check and
            // Array search works without a null test.
            return Run(args ?? new string[0]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string[] args)
        {
            // Bring forward any folders still on the old location.
            LegacyNames.MigrateDataFolders();
            Native.EnableDpiAwareness();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Logger.Info("ElneTo Companion " + App.Version + " starting. Args: " + string.Join(" ", args));

            // Only the first argument selects a mode. With no arguments it is empty, matches
            // neither the URI prefix nor any switch case, and control falls through to the normal
            // start.
            var first = args.Length > 0 ? args[0].Trim() : "";

            // Handle a protocol URI launch — works even when the app is closed.
            if (first.StartsWith("elneto://", StringComparison.OrdinalIgnoreCase))
            {
                if (InstanceBridge.TrySend("uri:" + first))
                    return 0; // the running instance will handle it

                // No instance took the URI, so it is handled here against the library loaded from
                // the configured data folder, and the process exits without starting the tray UI.
                var dataFolder = new ConfigManager().DataFolder;
                var library = LibraryStore.Load(dataFolder);
                var result = ProtocolManager.Handle(first, library);
                // A failure that carries a message is shown in a box; a failure with an empty
                // message only sets exit code 1.
                if (!result.Ok && !string.IsNullOrEmpty(result.Message))
                    MessageBox.Show(result.Message, "ElneTo Companion",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return result.Ok ? 0 : 1;
            }

            switch (first.ToLowerInvariant())
            {
                case "--register-protocol":
                    ProtocolManager.RegisterProtocol(null);
                    return 0;
                case "--unregister-protocol":
                    ProtocolManager.UnregisterProtocol();
                    return 0;
                case "--uninstall":
                    // The uninstaller is looked for beside the running executable; a null
                    // directory leaves just the bare file name. When no file exists, the Windows
                    // apps settings page is opened instead.
                    var unins = Path.Combine(Path.GetDirectoryName(SelfInstall.CurrentExe) ?? "",
                                             "unins000.exe");
                    if (File.Exists(unins))
                        Process.Start(new ProcessStartInfo(unins) { UseShellExecute = true });
                    else
                        Process.Start(new ProcessStartInfo("ms-settings:appsfeatures")
                                            { UseShellExecute = true });
                    return 0;
                case "--test-scan":
                    // Prints every detected game to the console. It passes null where --sync
                    // passes the config's IsLauncherEnabled, and it removes no ignored titles.
                    foreach (var g in new GameDetector().DetectAllGames(
                                 new ConfigManager().Current.CustomScanFolders, null))
                        Console.WriteLine($"- [{g.Launcher.ToUpperInvariant()}] {g.Title} (AppId: {g.AppId}, Link: {g.LaunchUri})");
                    return 0;
                case "--sync":
                    var cfgSync = new ConfigManager();
                    // Headless sync: detect games with the config's launcher check, drop ignored
                    // titles, attach stored last-played times and upload. The result is recorded
                    // in the config before it is printed, and the exit code is 0 or 1.
                    var gamesSync = new GameDetector().DetectAllGames(
                        cfgSync.Current.CustomScanFolders, cfgSync.Current.IsLauncherEnabled);
                    gamesSync.RemoveAll(g => cfgSync.Current.IsGameIgnored(g.Title));
                    foreach (var g in gamesSync) g.LastPlayed = cfgSync.Current.GetLastPlayed(g.Title);
                    var syncRes = new SiteApiClient().SyncGames(cfgSync.Current.SiteUrl, cfgSync.Current.Token, gamesSync);
                    cfgSync.RecordSync(syncRes);
                    Console.WriteLine((syncRes.Ok ? "OK: " : "FAILED: ") + syncRes.Message);
                    return syncRes.Ok ? 0 : 1;
            }

            var startHidden = Array.Exists(args, a =>
                string.Equals(a, "--updated", StringComparison.OrdinalIgnoreCase));

            LegacyNames.MigrateEntries();

            using (var mutex = new Mutex(true, MutexName, out bool createdNew))
            {
                // Already running: ask it to show (--open <key> jumps straight
                // to that in-app page instead).
                var openIdx = Array.FindIndex(args,
                    a => string.Equals(a, "--open", StringComparison.OrdinalIgnoreCase));
                // Only the value after --open is used, lowercased: "--open Library" sends
                // "open:library", while a trailing --open with no value sends "show".
                var openMsg = openIdx >= 0 && openIdx + 1 < args.Length
                    ? "open:" + args[openIdx + 1].ToLowerInvariant() : "show";

                // Mono keeps named mutexes inside one process: there, a running instance is told by its pipe answering.
                if (createdNew && !startHidden && Type.GetType("Mono.Runtime") != null && InstanceBridge.TrySend(openMsg)) return 0;
                // If WaitOne returns true, or the mutex was abandoned, this process now owns the
                // mutex, so both count as a fresh start. A 10-second timeout keeps createdNew
                // false.
                if (!createdNew && startHidden)
                {
                    // Auto-update restarts the app over itself — give the old
                    // instance a few seconds to finish exiting before concluding
                    // there is already one running in the tray.
                    try { createdNew = mutex.WaitOne(10000); }
                    catch (AbandonedMutexException) { createdNew = true; }
                }
                // Another instance holds the mutex, so the request is forwarded and this process
                // exits with 0 whether or not the forward worked.
                if (!createdNew)
                {
                    var startupLaunch = Array.Exists(args, a =>
                        string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
                    if (!InstanceBridge.TrySend(openMsg) && !startupLaunch)
                    {
                        // The first instance never answered.
                        // --tray launches stay silent so sign-in is not blocked.
                        MessageBox.Show(
                            "ElneTo Companion is already running but is not responding.\n\n" +
                            "Close it from Task Manager (or sign out of Windows), then start it again.",
                            "ElneTo Companion", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return 0;
                }

                var fromStartup = Array.Exists(args, a =>
                    string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));

                // Both handlers only log, so unhandled errors are recorded but not shown to the
                // user.
                Application.ThreadException += (s, e) =>
                {
                    Logger.Error("Unhandled UI error", e.Exception);
                };
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    Logger.Error("Unhandled error", e.ExceptionObject as Exception);
                };

                using (var app = new App(fromStartup, startHidden))
                    Application.Run(app);

                // Reached only when this process owns the mutex, either from creating it or from
                // the wait above, so ReleaseMutex is never called on a mutex held elsewhere.
                mutex.ReleaseMutex();
            }
            return 0;
        }
    }
}
