using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElneTo.Common;
using ElneTo.UI;
using Xunit;

namespace ElneTo.Tests
{
    /// <summary>The windows under Xvfb, through the WebView2 stand-in: page messages in, state out.</summary>
    public class WindowTests
    {
        private static T Pump<T>(Func<T> value, Func<T, bool> done)
        {
            var until = DateTime.Now.AddSeconds(20);
            T v = value();
            while (!done(v) && DateTime.Now < until)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
                v = value();
            }
            return v;
        }

        /// <summary>Types a message into the stand-in's one-line box and presses Enter, as the page would post it.</summary>
        private static void PostFromPage(WebWindow window, string json)
        {
            TextBox input = window.View.Controls.OfType<TextBox>().Single(t => !t.ReadOnly);
            input.Text = json;
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                           .Invoke(input, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        private static string LastPushed(WebWindow window)
        {
            return window.View.Controls.OfType<RichTextBox>().Single().Text;
        }

        [Fact]
        public void SettingsActionReachesAppAndTheStatePushedBackReflectsIt()
        {
            using (var box = new Sandbox())
            {
                box.Settings("{\"welcomeDone\":true,\"protocolDisabled\":true,\"hardwarePromptDone\":true,\"siteUrl\":\"http://127.0.0.1:1\"}");
                var app = new App(false, false);
                try
                {
                    app.ShowSettings("notifications");
                    SettingsWindow settings = Pump(() => Application.OpenForms.OfType<SettingsWindow>().FirstOrDefault(), w => w != null && w.IsReady);
                    Assert.True(settings.Visible && settings.IsReady);
                    Assert.Contains("\"notifications\":true", Pump(() => LastPushed(settings), s => s.Contains("\"notifications\"")));

                    PostFromPage(settings, "{\"action\":\"setNotifications\",\"on\":false}");

                    Assert.Contains("\"notifications\":false", Pump(() => LastPushed(settings), s => s.Contains("\"notifications\":false")));
                    var saved = JsonHelper.DeserializeObject(File.ReadAllText(Path.Combine(box.Data, "settings.json")));
                    Assert.Equal(false, saved["notificationsEnabled"]);
                    Assert.False(app.Config.Current.NotificationsEnabled);
                }
                finally
                {
                    app.Dispose();
                }
            }
        }

        private class Reader : WebWindow
        {
            public Reader() : base("settings.html", WindowKind.Framed, new System.Drawing.Size(100, 100)) { }
            public static string S(Dictionary<string, object> m, string k) { return Str(m, k); }
            public static bool B(Dictionary<string, object> m, string k) { return Bool(m, k); }
            public static int I(Dictionary<string, object> m, string k, int fallback) { return Int(m, k, fallback); }
        }

        [Fact]
        public void MessageFieldsThatAreMissingOrOfTheWrongTypeReadAsTheirFallback()
        {
            var msg = JsonHelper.DeserializeObject("{\"on\":\"true\",\"off\":false,\"yes\":true,\"n\":12,\"text\":\"12\",\"bad\":\"twelve\",\"none\":null,\"list\":[1]}");

            Assert.True(Reader.B(msg, "yes"));
            Assert.False(Reader.B(msg, "on"));
            Assert.False(Reader.B(msg, "off"));
            Assert.False(Reader.B(msg, "missing"));
            Assert.Equal(12, Reader.I(msg, "n", 5));
            Assert.Equal(12, Reader.I(msg, "text", 5));
            Assert.Equal(5, Reader.I(msg, "bad", 5));
            Assert.Equal(5, Reader.I(msg, "missing", 5));
            Assert.Equal(5, Reader.I(msg, "list", 5));
            Assert.Equal("12", Reader.S(msg, "n"));
            Assert.Null(Reader.S(msg, "none"));
            Assert.Null(Reader.S(null, "n"));
        }

        [Fact]
        public void OpenWebLinkRefusesAnythingButHttpAndHttps()
        {
            using (var box = new Sandbox())
            {
                foreach (string link in new[] { "file:///etc/passwd", "javascript:alert(1)", "steam://rungameid/730", "C:\\Windows\\notepad.exe", "" })
                {
                    WebWindow.OpenWebLink(link);
                }
                WebWindow.OpenWebLink("http://127.0.0.1:1/news");
                string log = File.ReadAllText(Logger.LogFilePath);
                Assert.Equal(5, log.Split('\n').Count(l => l.Contains("Not a web link, not opened")));
                Assert.DoesNotContain("Not a web link, not opened: http://127.0.0.1:1/news", log);
            }
        }
    }
}
