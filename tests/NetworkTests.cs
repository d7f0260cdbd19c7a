using System;
using System.Collections.Generic;
using System.IO;
using ElneTo.Common;
using ElneTo.Config;
using ElneTo.Network;
using Xunit;

namespace ElneTo.Tests
{
    /// <summary>The site jobs against the site stand-in: --sync and the news refresh.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Writes settings.json afresh with one custom scan folder, the parent of the Celeste
        /// folder, so any game folder made beside Celeste is scanned too. moreSettings is pasted
        /// after the array and must start with a comma.
        /// </summary>
        private static void CelesteFolder(Sandbox box, string site, string token, string moreSettings = "")
        {
            string games = box.Dir("games/Celeste");
            File.WriteAllText(Path.Combine(games, "Celeste.exe"), "x");
            box.Settings("{\"siteUrl\":" + JsonHelper.Serialize(site) + ",\"token\":" + JsonHelper.Serialize(token)
                         + ",\"customScanFolders\":[" + JsonHelper.Serialize(Path.GetDirectoryName(games)) + "]" + moreSettings + "}");
        }

        [Fact]
        public void SyncSendsTheScannedGamesWithTheirPlayTimesButNotTheIgnoredOnes()
        {
            using (var site = new SiteServer())
            using (var box = new Sandbox())
            {
                string code = site.NewPairingCode();
                CelesteFolder(box, site.Url, code, ",\"ignoredGames\":[\"Hades\"],\"lastPlayedAt\":{\"Celeste\":\"2026-12-01T20:30:00Z\"}");
                // Hades is made after the settings but sits in the same scanned folder, so only
                // the ignoredGames entry keeps it out of the sync.
                File.WriteAllText(Path.Combine(box.Dir("games/Hades"), "Hades.exe"), "x");

                string output;
                Assert.Equal(0, box.Run(out output, "--sync"));

                // "1 game" shows that the ignored folder is not counted, not just hidden on the
                // site.
                Assert.Contains("OK: Sent 1 game", output);
                string library = site.LibraryPage(code);
                Assert.Contains("Celeste (custom), last played 2026-12-01 20:30:00Z", library);
                Assert.DoesNotContain("Hades", library);
                var settings = box.SavedSettings();
                Assert.Equal(true, settings["lastSyncOk"]);
                Assert.NotNull(settings["lastSyncAt"]);
            }
        }

        [Fact]
        public void SyncFailsWithTheReasonAndRecordsARemovedPairing()
        {
            using (var site = new SiteServer())
            using (var box = new Sandbox())
            {
                string output;
                CelesteFolder(box, site.Url, "");
                Assert.Equal(1, box.Run(out output, "--sync"));
                Assert.Contains("FAILED: Not paired yet.", output);

                // This code has the right form but the site never issued it. The site answers as
                // for a removed pairing, and that is saved as token_revoked.
                CelesteFolder(box, site.Url, "wn_comp_" + new string('a', 24));
                Assert.Equal(1, box.Run(out output, "--sync"));
                Assert.Contains("FAILED: Your pairing was removed on the site", output);
                var settings = box.SavedSettings();
                Assert.Equal(false, settings["lastSyncOk"]);
                Assert.Equal("token_revoked", settings["lastSyncError"]);

                // A fresh, valid code sent to a port nothing listens on, so only reaching the site
                // can fail.
                CelesteFolder(box, "http://127.0.0.1:1", site.NewPairingCode());
                Assert.Equal(1, box.Run(out output, "--sync"));
                Assert.Contains("FAILED: Couldn't reach ElneTo.", output);
            }
        }

        [Fact]
        public void NewsRefreshGivesHeadlinesDigestCountsAndUnread()
        {
            using (var site = new SiteServer())
            using (var box = new Sandbox())
            {
                box.Settings("{\"siteUrl\":" + JsonHelper.Serialize(site.Url) + "}");
                var config = new ConfigManager();
                var cs2 = new DetectedGame { Id = "steam-730", Title = "Counter-Strike 2", Launcher = "steam", AppId = "730" };
                var celeste = new DetectedGame { Id = "custom-celeste", Title = "Celeste", Launcher = "custom" };
                // 100 hours back is where the digest starts counting, so news from the last 100
                // hours counts for this game.
                config.Current.SetLastPlayed(cs2.Title, DateTime.Now.AddHours(-100));
                config.Current.HeadlinesSeenUpTo = 1;
                config.Save();

                using (var news = new NewsCache(config, new SiteApiClient()))
                {
                    news.SetLibrary(new List<DetectedGame> { cs2, celeste });
                    int changes = 0, settled = 0;
                    // settled counts only the changes raised while no refresh is running; changes
                    // counts all of them.
                    news.Changed += () => { if (!news.Current.Refreshing) settled++; changes++; };
                    // The second Refresh comes while the first one is running and is queued, not
                    // dropped, so four changes are raised in all.
                    news.Refresh(true);
                    news.Refresh(true);
                    Assert.True(Sandbox.WaitFor(() => changes == 4));   // two fetches, each raising on start and end

                    // Since last played (100 h): one patch (30 h) and two articles (20 h, 54 h); the settings guide is left out.
                    GameDigest digest = news.DigestFromCache(cs2);
                    Assert.True(digest.HasSiteFile);
                    Assert.Equal(1, digest.PatchCount);
                    Assert.Equal(2, digest.ArticleCount);
                    Assert.Equal(3, digest.Total);
                    // Celeste has no site key, so there is no site file for it and its counts stay
                    // zero.
                    Assert.True(news.DigestFromCache(celeste).PatchCount == 0 && !news.DigestFromCache(celeste).HasSiteFile);

                    List<NewsStory> headlines = news.Current.Headlines;
                    Assert.Equal(5, headlines.Count);
                    for (int i = 1; i < headlines.Count; i++)
                        Assert.True(headlines[i - 1].TimestampMs >= headlines[i].TimestampMs);
                    Assert.Equal(5, news.UnreadCount());
                    // Marking the newest headline as seen lowers the unread count by exactly one,
                    // from 5 to 4.
                    config.MarkStoryAsSeen(headlines[0].Url);
                    Assert.Equal(4, news.UnreadCount());
                    Assert.Equal(1, settled);   // the queued second fetch keeps it refreshing until it is done

                    Assert.NotEmpty(news.Current.Releases);
                    Assert.True(File.Exists(Path.Combine(box.Data, "news-cache.json")));
                }
                // Kept for the next start and for offline use.
                using (var saved = new NewsCache(config, new SiteApiClient()))
                {
                    // There is no Refresh here, so the five headlines come from the
                    // news-cache.json saved above.
                    saved.SetLibrary(new List<DetectedGame> { cs2, celeste });
                    Assert.Equal(5, saved.Current.Headlines.Count);
                }
            }
        }
    }
}
