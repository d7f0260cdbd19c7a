/*
 * Runs the program inside a Sandbox, either as an in-process App or as a separate executable, and
 * checks start-up and account behaviour. Page messages go in through Pages.PostFromPage, and
 * results are polled with Pages.Pump until a condition holds. Three tests cover the welcome page's
 * finish followed by a second start, handing a window request from a second process to a running
 * one through the shared log, and a settings page that goes through rejected, unknown and real
 * pairing codes, a sign-in and an unpair against a SiteServer. Each App is disposed in a finally,
 * so a failed assertion does not leave it open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ElneTo.Common;
using ElneTo.Config;
using ElneTo.UI;
using Microsoft.Win32;
using Xunit;

namespace ElneTo.Tests
{
    /// <summary>Starting the program (first run, a second start) and the account: pairing, sign-in, unpairing.</summary>
    public class StartAndAccountTests
    {
        /// <summary>
        /// Polls until the state last pushed to the window contains part, then asserts on what came
        /// back so the test fails if it never appeared, and returns that state for further checks
        /// by the caller.
        /// </summary>
        private static string Pushed(WebWindow window, string part)
        {
            string state = Pages.Pump(() => Pages.LastPushed(window), s => s.Contains(part));
            Assert.Contains(part, state);
            return state;
        }

        /// <summary>Clicks a button of the question box <paramref name="caption"/> once it is up, as the user would.</summary>
        private static void AnswerQuestion(string caption, string button)
        {
            // A Windows Forms timer ticks on the UI thread, so the click comes from the message
            // loop while the box is up; callers must arm it before the action that opens the box.
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form question = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == caption && f.Visible);
                // Ampersands are stripped because a mnemonic marker such as "&Yes" would otherwise
                // not match "Yes".
                Button answer = question == null ? null : question.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
                if (answer != null)
                {
                    // Disposing before clicking stops further ticks, so the button is pressed only
                    // once.
                    timer.Dispose();
                    answer.PerformClick();
                }
            };
            timer.Start();
        }

        [Fact]
        public void FirstRunWelcomeFinishesIntoTheFirstScanAndThePanelAndIsNotShownAgain()
        {
            using (var box = new Sandbox())
            {
                box.Settings("{\"protocolDisabled\":true,\"hardwarePromptDone\":true,\"siteUrl\":\"http://127.0.0.1:1\"}");
                // Records whether a startup entry already existed, so the finally below only
                // removes a Run value that this test caused.
                bool startupBefore = ConfigManager.IsStartupRegistered();
                try
                {
                    var app = new App(false, false);
                    try
                    {
                        WelcomeWindow welcome = Pages.Open<WelcomeWindow>();
                        Assert.True(welcome.Visible);
                        // Waits for any sync started at launch to end, so the scan time read next
                        // is the baseline that the finish action must change.
                        Pages.Pump(() => app.Syncing, busy => !busy);
                        DateTime? scannedBefore = app.Config.Current.LastScanTime;

                        Pages.PostFromPage(welcome, "{\"action\":\"finish\"}");

                        Assert.True(welcome.IsDisposed);
                        Assert.Equal(true, box.SavedSettings()["welcomeDone"]);
                        // Pump keeps reading until the scan time differs from the baseline;
                        // NotEqual then fails if it never moved.
                        Assert.NotEqual(scannedBefore, Pages.Pump(() => app.Config.Current.LastScanTime, at => at != scannedBefore));
                        Assert.Contains(Application.OpenForms.OfType<FlyoutWindow>(), panel => panel.Visible);
                    }
                    finally
                    {
                        app.Dispose();
                    }

                    // A second App over the same sandbox reads the saved welcomeDone flag, so no
                    // visible welcome window may appear.
                    app = new App(false, false);
                    try
                    {
                        Assert.DoesNotContain(Application.OpenForms.OfType<WelcomeWindow>(), w => w.Visible);
                    }
                    finally
                    {
                        app.Dispose();
                    }
                }
                finally
                {
                    if (!startupBefore)
                    {
                        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                        {
                            if (run != null)
                            {
                                // Passing false keeps cleanup from throwing when the value is
                                // absent.
                                run.DeleteValue("ElneTo", false);
                            }
                        }
                    }
                }
            }
        }

        [Fact]
        public void SecondStartWithOpenHandsTheWindowToTheRunningInstanceAndExits()
        {
            using (var box = new Sandbox())
            {
                box.AppSettings("http://127.0.0.1:1");
                // An empty pages folder: the only trace a window leaves in the log is its page failing to load.
                string pages = box.Dir("pages");
                ProcessStartInfo psi = box.StartInfo(Sandbox.ProgramExe);
                // Output is not redirected, so the child cannot stall on pipes that nothing reads.
                psi.RedirectStandardOutput = psi.RedirectStandardError = false;
                psi.EnvironmentVariables["WN_UI_DIR"] = pages;
                string log = Path.Combine(box.Data, "elneto.log");
                Func<string> logText = () => File.Exists(log) ? File.ReadAllText(log) : "";
                Process first = Process.Start(psi);
                try
                {
                    // The log text is the failure message, so a timeout shows what the process did
                    // write.
                    Assert.True(Sandbox.WaitFor(() => logText().Contains(" is running.")), logText());
                    Assert.DoesNotContain("settings.html", logText());

                    string output;
                    // The second start must exit 0. The settings page failure must then show up in
                    // the log while the first process keeps running, which shows the request
                    // reached it.
                    Assert.Equal(0, box.Run(out output, "--open", "settings"));

                    Assert.True(Sandbox.WaitFor(() => logText().Contains("The page settings.html did not load.")), logText());
                    Assert.False(first.HasExited);
                }
                finally
                {
                    // Kill throws InvalidOperationException once the process has exited; ignoring
                    // it lets the wait and dispose still run.
                    try { first.Kill(); } catch (InvalidOperationException) { }
                    first.WaitForExit(10000);
                    first.Dispose();
                }
            }
        }

        [Fact]
        public void PairingSignInAndUnpairThroughTheSettingsPage()
        {
            using (var site = new SiteServer())
            using (var box = new Sandbox())
            {
                // A dummy executable in games/Celeste gives the custom scan folder one game to
                // report.
                File.WriteAllText(Path.Combine(box.Dir("games/Celeste"), "Celeste.exe"), "x");
                // The second argument is appended to the settings JSON, which is why it starts
                // with a comma.
                box.AppSettings(site.Url, ",\"customScanFolders\":[" + JsonHelper.Serialize(box.Dir("games")) + "],\"lastPlayedAt\":{\"Celeste\":\"2026-12-01T20:30:00Z\"}");
                var app = new App(false, false);
                try
                {
                    app.ShowSettings("account");
                    SettingsWindow settings = Pages.Open<SettingsWindow>();

                    Pages.PostFromPage(settings, "{\"action\":\"setToken\",\"token\":\"hello\"}");
                    Pushed(settings, "That doesn't look like a pairing code.");
                    // This code is well formed, but the site never issued it, so it must be
                    // refused and paired must stay false.
                    Pages.PostFromPage(settings, "{\"action\":\"setToken\",\"token\":\"wn_comp_" + new string('a', 24) + "\"}");
                    Assert.Contains("\"paired\":false", Pushed(settings, "The site doesn't know this pairing code"));

                    string code = site.NewPairingCode();
                    Pages.PostFromPage(settings, "{\"action\":\"setToken\",\"token\":\"" + code + "\"}");
                    Assert.Contains("\"paired\":true", Pushed(settings, "Paired!"));
                    Assert.Equal(code, box.SavedSettings()["token"]);
                    // After pairing, the library reaches the site, and its page must list the
                    // custom-folder game with the last played time taken from settings.
                    Assert.Contains("Celeste (custom), last played 2026-12-01 20:30:00Z", Pages.Pump(() => site.LibraryPage(code),
                                                                                                 page => page.Contains("last played")));

                    Pages.PostFromPage(settings, "{\"action\":\"startOAuthLogin\",\"provider\":\"steam\"}");
                    // The sign-in URL is recovered from the "Could not open <url>: " log line; the
                    // capture runs from the site address up to the first whitespace.
                    string login = Pages.Pump(() => Regex.Match(File.ReadAllText(Logger.LogFilePath), "Could not open (" + Regex.Escape(site.Url) + "/api/auth\\S+): ").Groups[1].Value,
                                              url => url.Length > 0);
                    Assert.Contains("provider=steam&session=", login);
                    // Fetching the captured URL completes the login on the site, after which the
                    // settings page must report the signed-in user.
                    new WebClient().DownloadString(login);
                    Assert.Contains("\"userDisplayName\":\"Steam player\"", Pushed(settings, "Signed in as Steam player"));
                    Assert.StartsWith("wn_usr_", (string)box.SavedSettings()["token"]);

                    // Armed before clearToken because the unpair asks the "Unpair" question and
                    // waits for an answer.
                    AnswerQuestion("Unpair", "Yes");
                    Pages.PostFromPage(settings, "{\"action\":\"clearToken\"}");
                    Assert.Contains("\"userDisplayName\":null", Pushed(settings, "\"paired\":false"));
                    // Unpairing must drop the token from the saved settings, not just from the
                    // page state.
                    Assert.Null(box.SavedSettings()["token"]);
                }
                finally
                {
                    app.Dispose();
                }
            }
        }
    }
}
