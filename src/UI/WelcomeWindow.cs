/*
 * Builds the state handed to welcome.html (theme, colour theme and font with fallbacks, version,
 * sync flag and library size) and sends the page's "finish" action to App.FinishWelcome, leaving
 * every other action to WebWindow.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ElneTo.UI
{
    /// <summary>The first-run window; finishing it starts the first scan and opens the quick panel.</summary>
    public class WelcomeWindow : WebWindow
    {
        public WelcomeWindow() : base("welcome.html", WindowKind.Framed, new Size(720, 560))
        {
            Text = "Welcome to ElneTo Companion";
        }

        protected override object BuildState()
        {
            var app = App.Instance;
            var cfg = app.Config.Current;
            // Each value is read when BuildState runs, so the page sees the library count and sync
            // flag as they were at that call.
            return new Dictionary<string, object>
            {
                { "theme", app.ThemeName() },
                { "colorTheme", cfg.ColorTheme ?? "cyber-blue" },
                { "fontId", cfg.FontId ?? "geist" },
                { "version", App.Version },
                { "syncing", app.Syncing },
                { "gameCount", app.Library.Count }
            };
        }

        protected override void OnAction(string action, Dictionary<string, object> msg)
        {
            if (action == "finish")
            {
                App.Instance.FinishWelcome();
                // The return keeps "finish" from also reaching base.OnAction.
                return;
            }
            base.OnAction(action, msg);
        }
    }
}
