/*
 * Unit tests of pure rules, run in this process with no Sandbox. They cover the JsonHelper reader
 * and writer, ProtocolManager's launch allow-list, and the SiteKeys helpers that map titles to
 * site keys and sort headlines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElneTo.Common;
using ElneTo.Config;
using ElneTo.Network;
using ElneTo.Protocol;
using Xunit;

namespace ElneTo.Tests
{
    /// <summary>The rules the jobs rest on: the JSON the site and the settings are kept in, the settings file, the launch allow-list and the news keys.</summary>
    public class RulesTests
    {
        [Fact]
        public void JsonReadsNestedObjectsArraysAndNumbersAndWritesThemBack()
        {
            string json = "{\"games\":[{\"id\":\"steam-730\",\"n\":7,\"big\":12345678901234,\"r\":1.5,\"ok\":true,\"none\":null}],"
                        + "\"name\":\"Caf\\u00e9 \\\"quoted\\\"\\n\",\"nested\":{\"list\":[1,[2,3]]}}";

            // Numbers come back typed by their text: 7 as int, a value too big for int as long,
            // and 1.5 as double. true and null come back as bool and null.
            Dictionary<string, object> d = JsonHelper.DeserializeObject(json);

            var game = (Dictionary<string, object>)((List<object>)d["games"])[0];
            Assert.Equal(7, game["n"]);
            Assert.Equal(12345678901234L, game["big"]);
            Assert.Equal(1.5, game["r"]);
            Assert.Equal(true, game["ok"]);
            Assert.Null(game["none"]);
            Assert.Equal("Café \"quoted\"\n", d["name"]);
            Assert.Equal(3, ((List<object>)((List<object>)((Dictionary<string, object>)d["nested"])["list"])[1])[1]);

            // A Serialize then DeserializeObject round trip keeps the escaped quotes and the
            // newline.
            Assert.Equal(d["name"], JsonHelper.DeserializeObject(JsonHelper.Serialize(d))["name"]);
            Assert.Equal(json.Replace("\\u00e9", "é"), JsonHelper.Serialize(d));
            // Properties of SyncedGameItem are written in camelCase.
            string item = JsonHelper.Serialize(new SyncedGameItem { LaunchUri = "steam://rungameid/730", LastPlayedMs = 5 });
            Assert.Contains("\"launchUri\":\"steam://rungameid/730\"", item);
            Assert.Contains("\"lastPlayedMs\":5", item);
        }

        [Fact]
        public void LaunchLinksOutsideTheAllowListAreRefused()
        {
            Assert.True(ProtocolManager.IsValidLauncherUri("steam://rungameid/730"));
            Assert.True(ProtocolManager.IsValidLauncherUri("com.epicgames.launcher://apps/Fortnite?action=launch&silent=true"));
            // An otherwise valid link with shell text appended is refused, and so are a non-launch
            // path and the file and https schemes.
            Assert.False(ProtocolManager.IsValidLauncherUri("steam://rungameid/730 & calc.exe"));
            Assert.False(ProtocolManager.IsValidLauncherUri("steam://install/730"));
            Assert.False(ProtocolManager.IsValidLauncherUri("file:///C:/Windows/System32/cmd.exe"));
            Assert.False(ProtocolManager.IsValidLauncherUri("https://example.com/game.exe"));

            var game = new DetectedGame { Id = "x", Title = "X", Launcher = "steam", LaunchUri = "cmd://evil" };
            // CanLaunch checks the game's LaunchUri, and LaunchFromApp refuses the same game with
            // Ok false.
            Assert.False(ProtocolManager.CanLaunch(game));
            Assert.False(ProtocolManager.LaunchFromApp(game).Ok);
        }

        [Fact]
        public void SiteKeysNameTheGamesTheSiteKeepsFilesFor()
        {
            Assert.Equal("counter-strike-2", SiteKeys.KeyForTitle("Counter-Strike 2"));
            // Two titles of one series share a single key, while a title with no site files gets
            // null.
            Assert.Equal(SiteKeys.KeyForTitle("Call of Duty: Warzone"), SiteKeys.KeyForTitle("Call of Duty: Black Ops 6"));
            Assert.Null(SiteKeys.KeyForTitle("Celeste"));

            Assert.True(SiteKeys.LooksLikePatchNotes("VALORANT Patch Notes 10.04"));
            Assert.False(SiteKeys.LooksLikePatchNotes("VALORANT Champions recap: the final in five plays"));

            // A settings-guide headline is dropped from a game's page, while a season news
            // headline is kept.
            Assert.False(SiteKeys.PageKeepsHeadline("Best Counter-Strike 2 settings for high frame rates"));
            Assert.True(SiteKeys.PageKeepsHeadline("Counter-Strike 2 Premier season two starts"));
            // GamePageUrl appends a game query to the base URL, with the space percent-encoded.
            Assert.Equal("https://site.example/?game=Counter-Strike%202", SiteKeys.GamePageUrl("https://site.example/", "Counter-Strike 2"));
        }
    }
}
