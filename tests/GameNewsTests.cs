/*
 * Runs a full App against a local SiteServer inside a Sandbox folder, with games faked by copying
 * /bin/sleep under random names into a scan folder. Each test writes its settings and files first,
 * then constructs App and waits through Pages.Pump or Pages.State until the scan, news or window
 * state it needs has arrived. After that it checks the window state or posts page messages as the
 * page would. One test runs its App in a child process through Sandbox.RunInChild and checks the
 * row it prints and the log file. Another skips the site and supplies news-cache.json itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ElneTo.Common;
using ElneTo.Config;
using ElneTo.Network;
using ElneTo.UI;
using Xunit;

namespace ElneTo.Tests
{
    /// <summary>The library's news as the windows and pop-ups give it: the digest, the game-started pop-up, pending updates and releases coming up.</summary>
    public class GameNewsTests
    {
        private static ConfigManager Settings(Sandbox box, string site)
        {
            // Besides the site URL, the settings name the sandbox's games folder as a custom scan
            // folder. The path goes through JsonHelper.Serialize so it lands as a quoted JSON
            // string.
            box.AppSettings(site, ",\"customScanFolders\":[" + JsonHelper.Serialize(box.Dir("games")) + "]");
            return new ConfigManager();
        }

        /// <summary>A game folder the scan names after its title; its exe is a copy of sleep under a name no other program uses.</summary>
        private static string Game(Sandbox box, string title)
        {
            // Eight GUID bytes each pick one of seven letters by byte % 7, so a byte of 10 gives
            // index 3, 'v'. That allows 7^8 = 5,764,801 names for the fake games.
            string name = new string(Guid.NewGuid().ToByteArray().Take(8).Select(b => "kmqvwxz"[b % 7]).ToArray());
            string exe = Path.Combine(box.Dir("games/" + title), name + ".exe");
            // The copy is a working sleep program, so starting it with "60" keeps a game process
            // alive for up to a minute. File.Copy throws if a file of that name is already there.
            File.Copy("/bin/sleep", exe);
            return exe;
        }

        private static List<Dictionary<string, object>> Rows(object list)
        {
            // State lists are expected as List<object> of dictionaries. ToList forces the cast, so
            // a list of any other shape fails here with InvalidCastException.
            return ((List<object>)list).Cast<Dictionary<string, object>>().ToList();
        }

        private static List<string> Titles(object list)
        {
            return Rows(list).Select(r => (string)r["title"]).ToList();
        }

        private static void WaitForScanAndNews(App app, string title)
        {
            // Both conditions must hold at once: the scan has found the title, and the news store
            // has an entry under SiteKeys.KeyForTitle for it. The Assert fails the test if Pump
            // returns false.
            Assert.True(Pages.Pump(() => app.FindGame(title) != null && app.News.Current.NewsByKey.ContainsKey(SiteKeys.KeyForTitle(title)), ok => ok));
        }

        [Fact]
        public void DigestWindowCountsThePatchNotesAndArticlesSinceTheGameWasLastPlayed()
        {
            using (var site = new SiteServer())
            using (var box = new Sandbox())
            {
                Game(box, "Counter-Strike 2");
                Game(box, "Hollow Knight");
                Game(box, "Overwatch 2");
                ConfigManager config = Settings(box, site.Url);
                // Counter-Strike 2 gets a last play 100 hours ago and Overwatch 2 one now, while
                // Hollow Knight has none. The digest's "since" and counts below are checked
                // against these times.
                DateTime lastPlayed = DateTime.Now.AddHours(-100);
                config.Current.SetLastPlayed("Counter-Strike 2", lastPlayed);
                config.Current.SetLastPlayed("Overwatch 2", DateTime.Now);
                config.Save();
                var app = new App(false, false);
                try
                {
                    WaitForScanAndNews(app, "Counter-Strike 2");
                    WaitForScanAndNews(app, "Overwatch 2");
                    app.ShowDigest(null);
                    // No game is chosen before this, yet the state must already select
                    // Counter-Strike 2 once "selected" is set.
                    Dictionary<string, object> state = Pages.State(Pages.Open<DigestWindow>(), s => s["selected"] != null);

                    var selected = (Dictionary<string, object>)state["selected"];
                    Assert.Equal("Counter-Strike 2", selected["title"]);
                    // "since" must equal App.ToMs of the seeded last-played time exactly, in epoch
                    // milliseconds.
                    Assert.Equal(App.ToMs(lastPlayed), selected["since"]);
                    Assert.Equal(new[] { "Counter-Strike 2 Update: Anubis clipping fixes and sub-tick changes" }, Titles(selected["patches"]));
                    Assert.Equal(2, Rows(selected["articles"]).Count);
                    List<Dictionary<string, object>> games = Rows(state["games"]);
                    Assert.Equal(new[] { "Counter-Strike 2", "Hollow Knight", "Overwatch 2" }, Titles(state["games"]));
                    // The counts are compared with 1.Equals and 2.Equals on the boxed values,
                    // which holds only for boxed ints. A count boxed as a long 1 would fail.
                    Assert.True(1.Equals(games[0]["patches"]) && 2.Equals(games[0]["articles"]));
                    Assert.True(0.Equals(games[1]["patches"]) && 0.Equals(games[1]["articles"]));

                    // Hollow Knight has no site file and is still being fetched when Overwatch 2, which has one, is picked.
                    DigestWindow digest = Pages.Open<DigestWindow>();
                    Pages.PostFromPage(digest, "{\"action\":\"selectGame\",\"title\":\"Hollow Knight\"}");
                    Pages.PostFromPage(digest, "{\"action\":\"selectGame\",\"title\":\"Overwatch 2\"}");
                    // The predicate accepts whatever state Pages.State gives. Overwatch 2 must
                    // already be the selection with loading false, although Hollow Knight's
                    // selection was posted first.
                    selected = (Dictionary<string, object>)Pages.State(digest, s => true)["selected"];
                    Assert.Equal("Overwatch 2", selected["title"]);
                    Assert.Equal(false, selected["loading"]);
                }
                finally
                {
                    // Disposing in finally shuts the App down even when an assertion fails, before
                    // the using blocks dispose the sandbox and then the site server.
                    app.Dispose();
                }
            }
        }

        [Fact]
        public void AStartedGameGivesTheSinceYouLastPlayedPopupAndAMutedOneOnlyRecordsItsPlayTime()
        {
            using (var site = new SiteServer())
            using (var box = new Sandbox())
            {
                string cs2 = Game(box, "Counter-Strike 2");
                string overwatch = Game(box, "Overwatch 2");
                ConfigManager config = Settings(box, site.Url);
                config.Current.SetLastPlayed("Counter-Strike 2", DateTime.Now.AddHours(-100));
                config.SetGameMuted("Overwatch 2", true);
                var app = new App(false, false);
                var running = new List<Process>();
                try
                {
                    WaitForScanAndNews(app, "Overwatch 2");
                    ToastWindow toast = Pages.Open<ToastWindow>();

                    // This is taken before either process starts, so a last-played time recorded
                    // for this run is at or after it.
                    DateTime started = DateTime.Now;
                    running.Add(Process.Start(new ProcessStartInfo(overwatch, "60") { UseShellExecute = false }));
                    // Pump returns its last value, and the second comparison fails the test if
                    // that value is still earlier than the start.
                    Assert.True(Pages.Pump(() => app.Config.Current.GetLastPlayed("Overwatch 2"), at => at >= started) >= started);
                    running[0].Kill();
                    // The muted game's exit must clear CurrentGame before the second game starts,
                    // so the two runs don't overlap.
                    Assert.Null(Pages.Pump(() => app.CurrentGame, g => g == null));
                    // This checks the raw JSON last pushed to the toast: the muted game must not
                    // have produced a game pop-up, though its play time was recorded above.
                    Assert.DoesNotContain("\"kind\":\"game\"", Pages.LastPushed(toast));

                    running.Add(Process.Start(new ProcessStartInfo(cs2, "60") { UseShellExecute = false }));
                    Dictionary<string, object> popup = Pages.State(toast, s => "game".Equals(s["kind"]));
                    Assert.Equal("Since you last played", popup["kicker"]);
                    Assert.Equal("Counter-Strike 2", popup["title"]);
                    // Counter-Strike 2 has a seeded last-played time, and firstTime must be false.
                    // The 1 patch and 2 articles match what the digest test expects for the same
                    // 100-hour gap.
                    Assert.True(1.Equals(popup["patches"]) && 2.Equals(popup["articles"]) && false.Equals(popup["firstTime"]));
                    Assert.True(toast.Visible);
                    // The game whose pop-up showed also has its play time recorded, as the muted
                    // one did.
                    Assert.True(app.Config.Current.GetLastPlayed("Counter-Strike 2") >= started);
                }
                finally
                {
                    // Only processes still running are killed. Each one is disposed either way,
                    // and then the App is disposed.
                    foreach (Process p in running)
                    {
                        if (!p.HasExited)
                        {
                            p.Kill();
                        }
                        p.Dispose();
                    }
                    app.Dispose();
                }
            }
        }

        /// <summary>Runs in a child process (see <see cref="Sandbox.RunInChild"/>): the update the main window lists, then its Update action.</summary>
        private static void UpdateFromTheUpdatesPage()
        {
            var app = new App(false, false);
            try
            {
                app.ShowMain("updates");
                MainWindow main = Pages.Open<MainWindow>();
                // Waits for a state with at least one update and takes the first row.
                Dictionary<string, object> update = Rows(Pages.State(main, s => Rows(s["updates"]).Count > 0)["updates"])[0];
                // The row goes to standard output as one line of JSON. The parent test takes the
                // first output line starting with "{", so other output before it does no harm.
                Console.WriteLine(JsonHelper.Serialize(update));
                // The key goes through JsonHelper.Serialize, so it sits in the message as a quoted
                // JSON string.
                Pages.PostFromPage(main, "{\"action\":\"updateGame\",\"key\":" + JsonHelper.Serialize(update["key"]) + "}");
            }
            finally
            {
                app.Dispose();
            }
        }

        [Fact]
        public void APendingSteamUpdateIsListedAndItsUpdateOpensSteamDownloads()
        {
            using (var site = new SiteServer())
            using (var box = new Sandbox())
            {
                string steam = box.Dir("steam");
                // The manifest describes app 730 at build 100 with build 101 as its target; the
                // expected key "steam:730:101" carries both numbers after the launcher name.
                File.WriteAllText(Path.Combine(box.Dir("steam/steamapps"), "appmanifest_730.acf"),
                    "\"AppState\"\n{\n\t\"appid\"\t\t\"730\"\n\t\"name\"\t\t\"Counter-Strike 2\"\n\t\"StateFlags\"\t\t\"6\"\n\t\"buildid\"\t\t\"100\"\n"
                    + "\t\"TargetBuildID\"\t\t\"101\"\n\t\"BytesToDownload\"\t\t\"1610612736\"\n\t\"BytesDownloaded\"\t\t\"536870912\"\n}\n");
                // Records the sandbox steam folder as SteamPath under Software\Valve\Steam; its
                // steamapps folder holds the manifest written above.
                box.Registry(false, @"Software\Valve\Steam", "SteamPath", steam);
                File.WriteAllText(Path.Combine(box.Data, "steam-art.json"), "{\"730\":false}");
                // Only the settings written here matter. The returned ConfigManager goes unused,
                // as the App is built in the child.
                Settings(box, site.Url);

                // RunInChild returns the child's output, which holds the update row printed by
                // UpdateFromTheUpdatesPage.
                string output = box.RunInChild(typeof(GameNewsTests), nameof(UpdateFromTheUpdatesPage));

                var update = JsonHelper.DeserializeObject(output.Split('\n').First(l => l.StartsWith("{")));
                Assert.Equal("steam:730:101", update["key"]);
                Assert.Equal("Counter-Strike 2", update["title"]);
                Assert.Equal("Update waiting in Steam", update["status"]);
                // "1.0 GB" matches the bytes still to fetch: 1,610,612,736 − 536,870,912 =
                // 1,073,741,824, which is 1024³.
                Assert.Equal("1.0 GB", update["size"]);
                // The notes are the same patch title the digest test expects for this game.
                Assert.Equal("Counter-Strike 2 Update: Anubis clipping fixes and sub-tick changes", update["notes"]);
                string log = File.ReadAllText(Logger.LogFilePath);
                Assert.Contains("Updates waiting: Counter-Strike 2 (steam, update)", log);
                Assert.Contains("Could not open launcher URI steam://open/downloads", log);
                Assert.Single(log.Split('\n'), l => l.Contains("Opening launcher target:"));
            }
        }

        [Fact]
        public void ComingUpKeepsTheLibrarysReleasesWithinItsDaysAndTheReleasesTabAddsOthersWhenLibraryOnlyIsOff()
        {
            using (var box = new Sandbox())
            {
                Game(box, "Overwatch 2");
                Settings(box, "http://127.0.0.1:1");
                // Builds one release entry due a given number of days from today. The title is
                // pasted in without escaping, so it must hold no quote or backslash.
                Func<string, int, string> release = (title, days) => "{\"title\":\"" + title + "\",\"isoDate\":\""
                    + DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\"}";
                // refreshedAt is the current time and news and patches are empty. That leaves only
                // the four releases, written in the order 20, 4, 14 and 0 days ahead.
                File.WriteAllText(Path.Combine(box.Data, "news-cache.json"), "{\"refreshedAt\":" + JsonHelper.Serialize(DateTime.Now)
                    + ",\"news\":{},\"patches\":{},\"releases\":{\"games\":[" + release("Overwatch 2: Season 23", 20) + "," + release("Marathon", 4)
                    + "," + release("Overwatch 2: Season 22", 14) + "," + release("Overwatch 2: Season 21", 0) + "]}}");
                var app = new App(false, false);
                try
                {
                    app.ShowMain("releases");
                    MainWindow main = Pages.Open<MainWindow>();
                    Dictionary<string, object> state = Pages.State(main, s => Rows(s["comingUp"]).Count > 0);
                    // Coming Up keeps the library's releases at 0 and 14 days and drops the one at
                    // 20, so its window reaches day 14 but not day 20. Marathon is not in the
                    // library and is left out.
                    Assert.Equal(new[] { "Overwatch 2: Season 21", "Overwatch 2: Season 22" }, Titles(state["comingUp"]));
                    // The releases tab lists all three Overwatch 2 seasons in date order (0, 14,
                    // then 20 days), though the file gives them as 20, 14, 0.
                    Assert.Equal(new[] { "Overwatch 2: Season 21", "Overwatch 2: Season 22", "Overwatch 2: Season 23" }, Titles(state["releases"]));

                    // Turns library-only off as the page would.
                    Pages.PostFromPage(main, "{\"action\":\"setComingUpLibraryOnly\",\"on\":false}");

                    state = Pages.State(main, s => false.Equals(s["comingUpLibraryOnly"]));
                    Assert.Equal(new[] { "Overwatch 2: Season 21", "Overwatch 2: Season 22" }, Titles(state["comingUp"]));
                    // Coming Up is unchanged, but the releases tab now adds Marathon. It comes
                    // after the library's releases, although Marathon is due in 4 days.
                    Assert.Equal(new[] { "Overwatch 2: Season 21", "Overwatch 2: Season 22", "Overwatch 2: Season 23", "Marathon" }, Titles(state["releases"]));
                    // The toggle is also kept in the settings, not only in the page state.
                    Assert.False(app.Config.Current.ComingUpLibraryOnly);
                }
                finally
                {
                    app.Dispose();
                }
            }
        }
    }
}
