/*
 * Runs the program's command-line jobs in a separate mono process inside a Sandbox and checks its
 * exit code, its output and the files it leaves. Launcher installs are faked with files and
 * Mono-style registry values written before the run, since the child reads them when it starts.
 * One test calls ProtocolManager in this process instead, because it needs only an in-memory
 * library.
 */
using System.IO;
using ElneTo.Common;
using ElneTo.Protocol;
using Xunit;

namespace ElneTo.Tests
{
    /// <summary>The command-line jobs of Program, run as a user would in a private sandbox.</summary>
    public class ProgramJobsTests
    {
        /// <summary>
        /// Builds a fake launcher install: an exe under common/installDir and an
        /// appmanifest_&lt;appId&gt;.acf naming the app, its name and its install folder, with
        /// StateFlags 4.
        /// </summary>
        private static void SteamApp(string steamApps, string appId, string name, string installDir, string exe)
        {
            Directory.CreateDirectory(Path.Combine(steamApps, "common", installDir));
            File.WriteAllText(Path.Combine(steamApps, "common", installDir, exe), "x");
            File.WriteAllText(Path.Combine(steamApps, "appmanifest_" + appId + ".acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"" + appId + "\"\n\t\"name\"\t\t\"" + name + "\"\n\t\"installdir\"\t\t\"" + installDir + "\"\n\t\"StateFlags\"\t\t\"4\"\n}\n");
        }

        [Fact]
        public void TestScanListsLauncherAndFolderGamesWithTheirLinks()
        {
            using (var box = new Sandbox())
            {
                string steam = box.Dir("steam");
                string apps = box.Dir("steam/steamapps");
                SteamApp(apps, "730", "Counter-Strike 2", "Counter-Strike Global Offensive", "cs2.exe");
                // A redistributables package is added both as a launcher app and, below, as a
                // scan-folder game, and the output must list it under neither.
                SteamApp(apps, "228980", "Steamworks Common Redistributables", "Steamworks Shared", "vcredist_x64.exe");
                // This path value is per-user, so it goes under HOME rather than under the machine
                // folder.
                box.Registry(false, @"Software\Valve\Steam", "SteamPath", steam);

                string gog = box.Dir("gog/The Witcher");
                File.WriteAllText(Path.Combine(gog, "witcher.exe"), "x");
                // The entry's path and exe values point at the file written just above, and its
                // gameID becomes the view link checked below.
                box.Registry(true, @"SOFTWARE\WOW6432Node\GOG.com\Games\1207658924",
                             "gameID", "1207658924", "gameName", "The Witcher Enhanced Edition", "path", gog, "exe", "witcher.exe");

                string games = box.Dir("games");
                Directory.CreateDirectory(Path.Combine(games, "Celeste"));
                File.WriteAllText(Path.Combine(games, "Celeste", "Celeste.exe"), "x");
                Directory.CreateDirectory(Path.Combine(games, "Steamworks Common Redistributables"));
                File.WriteAllText(Path.Combine(games, "Steamworks Common Redistributables", "vcredist_x64.exe"), "x");
                box.Settings("{\"customScanFolders\":[" + JsonHelper.Serialize(games) + "]}");

                // The install folder ends in a slash, and the expected output still takes the
                // title from the folder's name.
                box.Registry(true, @"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs\4311", "InstallDir", box.Dir("ubisoft/Anno 1800") + "/");
                // This uninstall entry has only a display name and a publisher. The expected
                // output lists it under a launcher with its own fixed AppId.
                box.Registry(true, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Call of Duty MW2CR",
                             "DisplayName", "Call of Duty: Modern Warfare 2 Campaign Remastered", "Publisher", "Activision");
                // The path is absolute and outside the sandbox, so finally removes it however the
                // run ends.
                string agent = Directory.CreateDirectory("/usr/share/Battle.net/Agent").FullName;   // Mono's CommonApplicationData
                File.WriteAllText(Path.Combine(agent, "product.db"),
                    "\n\x0bwow_classic\x12\x0bwow_classic\x1a\x0033C:\\Program Files (x86)\\World of Warcraft\\_classic_\\");
                string output;
                try
                {
                    // --test-scan must exit with 0. Both stdout and stderr land in output.
                    Assert.Equal(0, box.Run(out output, "--test-scan"));
                }
                finally
                {
                    Directory.Delete("/usr/share/Battle.net", true);
                }

                Assert.Contains("[STEAM] Counter-Strike 2 (AppId: 730, Link: steam://rungameid/730)", output);
                Assert.Contains("[GOG] The Witcher Enhanced Edition", output);
                Assert.Contains("goggalaxy://openGameView/1207658924", output);
                Assert.Contains("[CUSTOM] Celeste", output);
                Assert.DoesNotContain("Redistributables", output);
                Assert.Contains("[UBISOFT] Anno 1800 (AppId: 4311, Link: uplay://launch/4311/0)", output);
                Assert.Contains("[BATTLENET] World of Warcraft Classic (AppId: wow_classic, Link: battlenet://WOW_CLASSIC)", output);
                Assert.DoesNotContain("[BATTLENET] World of Warcraft (", output);
                Assert.DoesNotContain("Overwatch", output);
                Assert.Contains("[BATTLENET] Call of Duty: Modern Warfare 2 Campaign Remastered (AppId: lazarus, Link: battlenet://LAZARUS)", output);
            }
        }

        [Fact]
        public void RegisterProtocolPointsTheLinkAtThisExeAndUnregisterRemovesIt()
        {
            using (var box = new Sandbox())
            {
                string output;
                // The child registers under HKCU in the sandbox HOME, so RegistryFile can find the
                // values file Mono wrote.
                Assert.Equal(0, box.Run(out output, "--register-protocol"));
                string command = box.RegistryFile(@"Software\Classes\elneto\shell\open\command");
                // The command is stored XML-escaped, so the expected text is escaped the same way
                // before the search. It quotes both the exe path and %1.
                Assert.Contains(System.Security.SecurityElement.Escape("\"" + Sandbox.ProgramExe + "\" \"%1\""), File.ReadAllText(command));

                Assert.Equal(0, box.Run(out output, "--unregister-protocol"));
                // Unregistering removes the key's values file altogether.
                Assert.False(File.Exists(command));
            }
        }

        [Fact]
        public void LaunchLinkStartsTheStoredGameWithNoInstanceRunning()
        {
            using (var box = new Sandbox())
            {
                string folder = box.Dir("games/Celeste");
                string exe = Sandbox.MarkerProgram(folder, "Celeste");
                var game = new DetectedGame { Id = "custom-celeste", Title = "Celeste", Launcher = "custom", InstallPath = folder, ExecutablePath = exe };
                // The library is stored in the sandbox data folder, which the child finds through
                // WN_LOCAL_DIR.
                ElneTo.Scanner.LibraryStore.Save(box.Data, new System.Collections.Generic.List<DetectedGame> { game });

                string output;
                // Sandbox sets USER from the sandbox folder's name, so the child finds no running
                // instance and handles the link itself. Output becomes the failure message if the
                // marker never appears.
                Assert.Equal(0, box.Run(out output, "elneto://launch/custom-celeste"));
                Assert.True(Sandbox.WaitFor(() => File.Exists(Path.Combine(folder, "ran.txt"))), output);
            }
        }

        [Fact]
        public void LaunchLinkForAGameNotInTheLibraryIsRefused()
        {
            var library = new System.Collections.Generic.List<DetectedGame>
            {
                new DetectedGame { Id = "steam-730", Title = "Counter-Strike 2", Launcher = "steam", AppId = "730", LaunchUri = "steam://rungameid/730" }
            };

            // The library holds only steam-730, so a link for any other id is refused.
            LaunchResult result = ProtocolManager.Handle("elneto://launch/steam-440", library);

            Assert.False(result.Ok);
            Assert.Contains("not in", result.Message);
            // ResolveGame also matches by title and returns the same object, not a copy.
            Assert.Same(library[0], ProtocolManager.ResolveGame(library, "Counter-Strike 2"));
        }

        [Fact]
        public void UninstallStartsTheUninstallerBesideTheExe()
        {
            using (var box = new Sandbox())
            {
                string installed = box.Dir("installed");
                string exe = Path.Combine(installed, "ElneTo.exe");
                // The program is copied next to the unins000 marker, so "beside the exe" means
                // beside this copy.
                File.Copy(Sandbox.ProgramExe, exe);
                Sandbox.MarkerProgram(installed, "unins000");

                string output;
                // This Run overload takes the exe to run, here the copy rather than ProgramExe.
                Assert.Equal(0, box.Run(exe, out output, "--uninstall"));
                Assert.True(Sandbox.WaitFor(() => File.Exists(Path.Combine(installed, "ran.txt"))), output);
            }
        }
    }
}
