/*
 * Drives the app the way a user would, through its windows' pages and through child processes, and
 * checks what comes back. Each test builds a Sandbox and writes settings, library or registry
 * values into it before App is constructed, so the app reads them on start. App is disposed in
 * finally, so a failed assertion still closes its windows. Messages go in through
 * Pages.PostFromPage. Results come out through the state a window last pushed, read with
 * Pages.State, which waits until a given check holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElneTo.Common;
using ElneTo.Scanner;
using ElneTo.Setup;
using ElneTo.UI;
using Xunit;

namespace ElneTo.Tests
{
    /// <summary>Starting games from the windows, the hardware scan and its drivers list, meta sites, and the self-update check.</summary>
    public class LaunchAndDeviceTests
    {
        [Fact]
        public void LaunchGameStartsTheGameAndAnUnknownKeyIsRefused()
        {
            using (var box = new Sandbox())
            {
                // customScanFolders below points at this parent folder, not at the game's own
                // folder.
                string games = box.Dir("games");
                string folder = box.Dir("games/Celeste");
                // MarkerProgram compiles a program that writes ran.txt beside itself, so the
                // launch is proved by that file appearing rather than by any process handle.
                string exe = Sandbox.MarkerProgram(folder, "Celeste");
                string ran = Path.Combine(folder, "ran.txt");
                // The library is saved before App starts, so the launch key can be found in it.
                LibraryStore.Save(box.Data, new List<DetectedGame>
                {
                    new DetectedGame { Id = "custom-celeste", Title = "Celeste", Launcher = "custom", InstallPath = folder, ExecutablePath = exe }
                });
                // AppSettings turns off the start-up prompts and points the site at loopback port
                // 1. The extra text is spliced in before the closing brace, so it must begin with
                // a comma.
                box.AppSettings("http://127.0.0.1:1", ",\"customScanFolders\":[" + JsonHelper.Serialize(games) + "]");
                var app = new App(false, false);
                try
                {
                    app.ShowMain();
                    MainWindow main = Pages.Open<MainWindow>();
                    Pages.PostFromPage(main, "{\"action\":\"launchGame\",\"key\":\"custom-celeste\"}");
                    // WaitFor polls every 100 ms for up to 20 s, because the game runs in its own
                    // process.
                    Assert.True(Sandbox.WaitFor(() => File.Exists(ran)));

                    Pages.PostFromPage(main, "{\"action\":\"launchGame\",\"key\":\"custom-missing\"}");
                    // The toast's title carries the refused key, and State waits until the pushed
                    // state is for that key rather than for an earlier toast.
                    Dictionary<string, object> toast = Pages.State(Pages.Open<ToastWindow>(), s => "custom-missing".Equals(s["title"]));
                    Assert.Equal("Couldn't start the game", toast["kicker"]);
                    Assert.Equal("Game not found in library.", toast["line"]);
                }
                finally
                {
                    app.Dispose();
                }
            }
        }

        private static void PrintHardwareScan()
        {
            foreach (HardwareDevice d in HardwareScanner.Scan())
            {
                Console.WriteLine(d.Encode());
            }
        }

        [Fact]
        public void HardwareScanGivesDevicesWithDriverVersionsAndForgetHardwareEmptiesTheDriversList()
        {
            using (var box = new Sandbox())
            {
                // Mono keeps registry keys as folders, so these class and enum paths become
                // directories under the sandbox's machine folder.
                const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\";
                const string EnumKey = @"SYSTEM\CurrentControlSet\Enum\";
                // This class entry links to its device through DeviceInstanceID. The mouse below
                // links the other way, through a Driver value that names its class entry.
                box.Registry(true, ClassKey + @"{4d36e968-e325-11ce-bfc1-08002be10318}\0000", "DriverDesc", "NVIDIA GeForce RTX 4070",
                             "ProviderName", "NVIDIA", "DriverVersion", "32.0.15.7684", "DriverDate", "2-11-2025", "DeviceInstanceID", @"PCI\VEN_10DE&DEV_2786\4&1");
                box.Registry(true, EnumKey + @"PCI\VEN_10DE&DEV_2786\4&1\Control", "ActiveService", "nvlddmkm");
                box.Registry(true, EnumKey + @"USB\VID_046D&PID_C08B\1", "FriendlyName", "G502 HERO Gaming Mouse", "Class", "Mouse",
                             "Driver", @"{4d36e96f-e325-11ce-bfc1-08002be10318}\0001");
                box.Registry(true, EnumKey + @"USB\VID_046D&PID_C08B\1\Control", "ActiveService", "mouhid");
                box.Registry(true, ClassKey + @"{4d36e96f-e325-11ce-bfc1-08002be10318}\0001", "DriverVersion", "10.0.2.7", "DriverDate", "3-4-2024", "ProviderName", "Logitech");
                // The scan runs in a child process because this process keeps the registry it read
                // first and would not see these values.
                string output = box.RunInChild(typeof(LaunchAndDeviceTests), nameof(PrintHardwareScan));
                string[] found = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Each line is kind:vendor:name:driver version:date, with spaces written as %20.
                // In the expected values, 32.0.15.7684 becomes 576.84: the digits of 15 and 7684
                // run together, the last five are kept, and a point goes before the last two. An
                // M-D-YYYY date becomes YYYY-MM-DD with zero padding, and the mouse's name gains
                // its provider in front. The OS line appears with no registry entry written for
                // it.
                Assert.Equal(new[] { "gpu:nvidia:NVIDIA%20GeForce%20RTX%204070:576.84:2025-02-11",
                                     "mouse:logitech:Logitech%20G502%20HERO%20Gaming%20Mouse:10.0.2.7:2024-03-04",
                                     "os:windows:Windows" }, found);

                // The scanned lines are stored as the hardwareDevices setting, so the app starts
                // with a known drivers list.
                box.AppSettings("http://127.0.0.1:1", ",\"hardwareDevices\":" + JsonHelper.Serialize(new List<string>(found)));
                var app = new App(false, false);
                try
                {
                    app.ShowMain();
                    Assert.NotEmpty((List<object>)Pages.State(Pages.Open<MainWindow>(), s => true)["drivers"]);

                    // clearHardware is posted from the settings window's hardware page. MainWindow
                    // is then shown again so it pushes fresh state.
                    app.ShowSettings("hardware");
                    Pages.PostFromPage(Pages.Open<SettingsWindow>(), "{\"action\":\"clearHardware\"}");
                    app.ShowMain();
                    // The check inside State waits for an empty drivers list, because an earlier
                    // push may still show the old devices.
                    Assert.Empty((List<object>)Pages.State(Pages.Open<MainWindow>(), s => ((List<object>)s["drivers"]).Count == 0)["drivers"]);
                }
                finally
                {
                    app.Dispose();
                }
            }
        }

        [Fact]
        public void QuickPanelOffersMetaSitesOnlyOnceACallOfDutyTitleIsInTheLibrary()
        {
            using (var box = new Sandbox())
            {
                string games = box.Dir("games");
                // Only one folder game exists at first, so the panel's state reaches gameCount 1
                // with no meta entries.
                File.WriteAllText(Path.Combine(box.Dir("games/Celeste"), "Celeste.exe"), "x");
                box.AppSettings("http://127.0.0.1:1", ",\"customScanFolders\":[" + JsonHelper.Serialize(games) + "]");
                var app = new App(false, false);
                try
                {
                    app.ShowFlyout();
                    FlyoutWindow flyout = Pages.Open<FlyoutWindow>();
                    Assert.Empty((List<object>)Pages.State(flyout, s => 1.Equals(s["gameCount"]))["meta"]);

                    // A second game folder is written after the panel is open. The sync message
                    // makes the app rescan, and State waits for gameCount 2.
                    File.WriteAllText(Path.Combine(box.Dir("games/Call of Duty Black Ops 6"), "cod.exe"), "x");
                    Pages.PostFromPage(flyout, "{\"action\":\"sync\"}");
                    var meta = (List<object>)Pages.State(flyout, s => 2.Equals(s["gameCount"]))["meta"];
                    // Exactly one meta entry is expected, and its sites must come in this fixed
                    // order.
                    var sites = (List<object>)((Dictionary<string, object>)Assert.Single(meta))["sites"];
                    Assert.Equal(new object[] { "https://wzstats.gg", "https://truegamedata.com", "https://codmunity.gg" },
                                 sites.ConvertAll(s => ((Dictionary<string, object>)s)["url"]));
                }
                finally
                {
                    app.Dispose();
                }
            }
        }

        [Fact]
        public void UpdateCheckRefusesAnUnsignedNewerInstallerAndDeletesTheDownload()
        {
            using (var box = new Sandbox())
            {
                string offered = box.Dir("offered");
                // pad.bin holds 120000 zero bytes and is embedded as a resource, so the installer
                // is at least that large.
                File.WriteAllBytes(Path.Combine(offered, "pad.bin"), new byte[120000]);
                Sandbox.Compile(offered, "MelleVexSetup", "[assembly: System.Reflection.AssemblyProduct(\"ElneTo Companion\")]\n" +
                        "[assembly: System.Reflection.AssemblyTitle(\"ElneTo Companion Setup\")]\n" +
                        "[assembly: System.Reflection.AssemblyFileVersion(\"99.0.0.0\")]\nclass S { static void Main() { } }",
                        "-resource:\"" + Path.Combine(offered, "pad.bin") + "\"");
                // These variables are process-wide, so their old values are saved here and put
                // back in finally. The assembly runs tests one at a time, so no other test sees
                // them in the meantime.
                string[] names = { "WN_TEST_UPDATE_DIR", "WN_DEV_UPDATE_SITE", "XDG_DATA_HOME" };
                string[] before = Array.ConvertAll(names, Environment.GetEnvironmentVariable);
                Environment.SetEnvironmentVariable("WN_TEST_UPDATE_DIR", offered);
                Environment.SetEnvironmentVariable("WN_DEV_UPDATE_SITE", "https://127.0.0.1:1");
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(box.Home, ".local", "share"));
                try
                {
                    string stamp, status;
                    // A refused update returns null and hands back the stamp it was given,
                    // unchanged.
                    Assert.Null(Updater.FindUpdate("http://127.0.0.1:1", "last", out stamp, out status));
                    Assert.Equal("The update on the site isn't signed by ElneTo, so it wasn't installed.", status);
                    Assert.Equal("last", stamp);
                    // The downloaded installer is deleted, which leaves the update folder under
                    // XDG_DATA_HOME empty.
                    Assert.Empty(Directory.GetFiles(Path.Combine(box.Home, ".local", "share", "ElneTo", "update")));

                    // Without the dev site override, the http site address itself is refused
                    // before any download.
                    Environment.SetEnvironmentVariable("WN_DEV_UPDATE_SITE", null);
                    Assert.Null(Updater.FindUpdate("http://127.0.0.1:1", "last", out stamp, out status));
                    Assert.Equal("Updates need an https site address.", status);
                }
                finally
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        Environment.SetEnvironmentVariable(names[i], before[i]);
                    }
                }
            }
        }
    }
}
