/*
 * Runs an App inside a Sandbox and follows one settings action from page message to saved config
 * and back to the state pushed to the page. A second test checks that OpenWebLink logs and skips a
 * link whose scheme is not a web one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElneTo.Common;
using ElneTo.UI;
using Xunit;

namespace ElneTo.Tests
{
    /// <summary>The windows under Xvfb, through the WebView2 stand-in: page messages in, state out.</summary>
    public class WindowTests
    {
        [Fact]
        public void SettingsActionReachesAppAndTheStatePushedBackReflectsIt()
        {
            using (var box = new Sandbox())
            {
                box.AppSettings("http://127.0.0.1:1");
                var app = new App(false, false);
                try
                {
                    app.ShowSettings("notifications");
                    SettingsWindow settings = Pages.Open<SettingsWindow>();
                    Assert.True(settings.Visible && settings.IsReady);
                    // Waits for the first push, so the starting value is known to be true before
                    // the message turns it off.
                    Assert.Contains("\"notifications\":true", Pages.Pump(() => Pages.LastPushed(settings), s => s.Contains("\"notifications\"")));

                    Pages.PostFromPage(settings, "{\"action\":\"setNotifications\",\"on\":false}");

                    Assert.Contains("\"notifications\":false", Pages.Pump(() => Pages.LastPushed(settings), s => s.Contains("\"notifications\":false")));
                    // The change must reach both the settings file on disk and the in-memory
                    // config that App uses.
                    var saved = box.SavedSettings();
                    Assert.Equal(false, saved["notificationsEnabled"]);
                    Assert.False(app.Config.Current.NotificationsEnabled);
                }
                finally
                {
                    app.Dispose();
                }
            }
        }

        [Fact]
        public void OpenWebLinkRefusesALinkThatIsNotAWebPage()
        {
            using (var box = new Sandbox())
            {
                WebWindow.OpenWebLink("file:///etc/passwd");
                // The log line is the only outcome checked, so its wording must match exactly.
                Assert.Contains("Not a web link, not opened: file:///etc/passwd", File.ReadAllText(Logger.LogFilePath));
            }
        }
    }
}
