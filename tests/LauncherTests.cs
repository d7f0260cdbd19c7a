/*
 * Checks three launcher-side behaviours: the library watcher noticing a changed game file, the
 * settings window opening launcher pages, and the tray menu's Play item. The first test drives
 * LibraryWatcher directly and counts its events in local variables. The other two start App from a
 * Sandbox's settings, so registry values and settings must be in place before App is constructed.
 * App is disposed in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElneTo.Common;
using ElneTo.Scanner;
using ElneTo.UI;
using Microsoft.Win32;
using Xunit;

namespace ElneTo.Tests
{
    /// <summary>The launchers' side: games changing on disk, the launchers' own pages, the tray's Play item.</summary>
    public class LauncherTests
    {
        [Fact]
        public void AGameFileWrittenOnDiskIsAnUpdateAndTheRegularCheckAsksForARescan()
        {
            using (var box = new Sandbox())
            {
                string exe = Path.Combine(box.Dir("games/Celeste"), "Celeste.exe");
                File.WriteAllText(exe, "x");
                var game = new DetectedGame { Id = "custom-celeste", Title = "Celeste", Launcher = "custom", ExecutablePath = exe };
                using (var watcher = new LibraryWatcher())
                {
                    var updated = new List<string>();
                    int changed = 0;
                    // Each GameUpdated call is recorded as title plus reason, so the assertions
                    // check both which game changed and why.
                    watcher.GameUpdated += (g, why) => updated.Add(g.Title + ": " + why);
                    watcher.LibraryChanged += () => changed++;
                    watcher.Start(new List<DetectedGame> { game });

                    watcher.CheckForChanges();   // what the 90-second check runs
                    Assert.Empty(updated);
                    // The first check raises LibraryChanged once, even though nothing changed on
                    // disk and no game is reported as updated.
                    Assert.Equal(1, changed);

                    // Moving the write time a minute ahead makes the file differ from what Start
                    // recorded. The next check then reports the game as updated and raises
                    // LibraryChanged a second time.
                    File.SetLastWriteTimeUtc(exe, DateTime.UtcNow.AddMinutes(1));
                    watcher.CheckForChanges();
                    Assert.Equal(new List<string> { "Celeste: Just updated on disk" }, updated);
                    Assert.Equal(2, changed);
                }
            }
        }

        [Fact]
        public void SettingsOpenTheLaunchersOwnPagesRiotThroughItsClientAndRefuseAnUnknownLauncher()
        {
            using (var box = new Sandbox())
            {
                string riot = box.Dir("Riot Client");
                Sandbox.MarkerProgram(riot, "RiotClientServices");
                box.AppSettings("http://127.0.0.1:1");
                // This key is written in the test process's own registry, not through
                // Sandbox.Registry, so finally deletes the whole key tree.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Riot Games\RiotClient");
                key.SetValue("Path", riot);
                var app = new App(false, false);
                try
                {
                    app.ShowSettings(null);
                    SettingsWindow settings = Pages.Open<SettingsWindow>();
                    // Three requests are sent. The first asks for a launcher settings page whose
                    // link has no handler here. The second names a launcher key outside the
                    // allowed set. The third reaches a launcher by starting its client program
                    // from the registered folder.
                    Pages.PostFromPage(settings, "{\"action\":\"openLauncherSettings\",\"launcher\":\"steam\"}");
                    Pages.PostFromPage(settings, "{\"action\":\"openLauncher\",\"launcher\":\"cmd\"}");
                    Pages.PostFromPage(settings, "{\"action\":\"openLauncherSettings\",\"launcher\":\"riot\"}");

                    // The outcomes of the first two requests are read back from the log file.
                    string log = File.ReadAllText(Logger.LogFilePath);
                    Assert.Contains("Could not open launcher URI steam://settings/downloads", log);
                    Assert.Contains("OpenLauncher rejected untrusted key: cmd", log);
                    // The log is passed as the failure message, so a missed launch shows what was
                    // logged.
                    Assert.True(Sandbox.WaitFor(() => File.Exists(Path.Combine(riot, "ran.txt"))), log);
                }
                finally
                {
                    app.Dispose();
                    key.Dispose();
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Riot Games");
                }
            }
        }

        [Fact]
        public void TheTraysPlayItemNamesAndStartsTheLastPlayedGameStillInTheLibrary()
        {
            using (var box = new Sandbox())
            {
                string games = box.Dir("games");
                string pollen = box.Dir("games/Pollen Pilot");
                Sandbox.MarkerProgram(pollen, "Pollen Pilot");
                Sandbox.MarkerProgram(box.Dir("games/Honey Heist"), "Honey Heist");
                // The ignored game is also named as the last played title and has the later time,
                // so the Play item must skip it and fall back to the other game.
                box.AppSettings("http://127.0.0.1:1", ",\"customScanFolders\":[" + JsonHelper.Serialize(games) + "],\"ignoredGames\":[\"Honey Heist\"]," +
                                "\"lastPlayedAt\":{\"Pollen Pilot\":\"2026-12-01T20:00:00Z\",\"Honey Heist\":\"2026-12-02T20:00:00Z\"}," +
                                "\"lastPlayedGameTitle\":\"Honey Heist\"");
                var app = new App(false, false);
                try
                {
                    // Pump waits until the library has filled. The count must be exactly one
                    // because the ignored game is left out.
                    Assert.True(Pages.Pump(() => app.Library.Count, n => n > 0) == 1);
                    // The tray controller and its menu are private fields, so they are reached by
                    // reflection.
                    object tray = typeof(App).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
                    var menu = (ContextMenuStrip)typeof(TrayController).GetField("_menu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
                    menu.Show(0, 0);
                    ToolStripItem play = menu.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith("Play "));
                    Assert.Equal("Play Pollen Pilot", play.Text);
                    play.PerformClick();
                    menu.Close();

                    // A click only starts the game, so the marker file is awaited.
                    Assert.True(Sandbox.WaitFor(() => File.Exists(Path.Combine(pollen, "ran.txt"))));
                }
                finally
                {
                    app.Dispose();
                }
            }
        }
    }
}
