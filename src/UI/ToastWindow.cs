using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ElneTo.Common;

namespace ElneTo.UI
{
    /// <summary>One toast button, e.g. Open setup / More updates / Skip / View on ElneTo / Later.</summary>
    public class ToastButton
    {
        public string Id;
        public string Text;
        public string Icon;
        public ToastButton(string id, string text, string icon) { Id = id; Text = text; Icon = icon; }
    }

    /// <summary>Everything a toast needs to show itself.</summary>
    public class ToastSpec
    {
        public string Kicker;        // small label e.g. "GAME DETECTED"
        public string Title;         // game title
        public string Line;          // sub-line, e.g. "Steam · 164 news available"
        public string Image;         // game art URL (optional)
        public string Tone;          // kicker colour
        public int Patches;
        public int Articles;
        public bool FirstTime;
        public bool Overlay;         // the slim in-game banner instead of the card
        public int Seconds = 8;
        public List<ToastButton> Buttons = new List<ToastButton>();
        /// <summary>Called with the clicked button's id.</summary>
        public Action<string> OnButton;
        public string Kind = "message";
    }

    /// <summary>The non-modal notification toast: bottom-right or a corner game overlay.</summary>
    public class ToastWindow : WebWindow
    {
        // Logical (96-dpi) width and height of the card; scaled by the monitor's DPI per show.
        private const int LogicalWidth = 460;
        private const int LogicalHeight = 172;

        private ToastSpec _spec;
        private ToastSpec _pending;
        private int _targetX;
        // The overlay is a slim banner - never part of the panel-size setting.
        public const int OverlayWidth = 380;
        public const int OverlayHeight = 92;

        private readonly Timer _slide = new Timer { Interval = 12 };
        private readonly Timer _safety = new Timer();   // hides a toast whose page stopped responding

        public ToastWindow()
            : base("toast.html", WindowKind.Toast, new Size(LogicalWidth, LogicalHeight))
        {
            _slide.Tick += delegate
            {
                // Eases in: each 12 ms tick covers a third of the remaining distance, but at least
                // 4 px so the tail doesn't crawl. From 300 px away the steps are 100, 66, 44 and
                // so on.
                int step = Math.Max(4, (Left - _targetX) / 3);
                // Snap onto the target instead of overshooting it; this is also the only place the
                // slide stops itself.
                if (Left - step <= _targetX)
                {
                    Left = _targetX;
                    _slide.Stop();
                }
                else
                    Left -= step;
            };
            // Safety net: if the page is no longer ready, hide rather than linger forever.
            _safety.Tick += delegate
            {
                // A ready page closes itself through the timeout action, so this only acts once
                // the page has gone quiet. While the page stays ready, the timer keeps running.
                if (IsReady) return;
                _safety.Stop();
                Logger.Warn("A pop-up's page stopped answering; hiding it.");
                HideToast();
            };
        }

        /// <summary>The toast must never steal the foreground - it floats over fullscreen games.</summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        // Also refuse WM_MOUSEACTIVATE so clicks don't activate the window.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_MOUSEACTIVATE)
            {
                m.Result = (IntPtr)Native.MA_NOACTIVATE;   // dispatch the click without activating
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>Show a toast - the system notification (bottom-right) or, for
        /// <see cref="ToastSpec.Overlay"/> game notifications, a slim banner in a corner of the
        /// monitor the game is on.</summary>
        public void ShowToast(ToastSpec spec)
        {
            // Before the page loads, only the newest request is kept; OnPageReady replays it.
            if (!IsReady) { _pending = spec; EnsureAlive(); return; }
            _spec = spec;
            // Give the page its own display time, counted as at least 5 s, plus 15 s of grace: 8 s
            // gives 23000 ms and 0 gives 20000 ms. Stop then Start restarts the countdown for each
            // new toast.
            _safety.Interval = Math.Max(5, spec.Seconds) * 1000 + 15000;
            _safety.Stop();
            _safety.Start();
            if (spec.Overlay) { ShowOverlay(spec); return; }
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Scale is read near the bottom-right corner, the spot where the card lands.
            float scale = Native.ScaleAt(new Point(work.Right - 10, work.Bottom - 10));   // DIPs -> pixels
            Size sz = SizeFor(App.Instance.Config.Current.PanelSize);
            // At 150% the default 460×172 card becomes 690×258 with a 21 px margin.
            int w = (int)(sz.Width * scale), h = (int)(sz.Height * scale), margin = (int)(14 * scale);
            Size = new Size(w, h);
            _targetX = work.Right - w - margin;
            int y = work.Bottom - h - margin;
            PushState();
            // A newly shown card starts just past the right edge and slides to _targetX. An
            // already visible one is replaced in place without sliding.
            if (!Visible)
            {
                Location = new Point(work.Right, y);
                Show();
                _slide.Start();
            }
            else
                Location = new Point(_targetX, y);
        }

        private void ShowOverlay(ToastSpec spec)
        {
            // Over the fullscreen game, on that monitor, in the chosen corner.
            Rectangle mon = Native.ForegroundScreen().Bounds;
            float scale = Native.ScaleAt(new Point(mon.Left + mon.Width / 2, mon.Top + mon.Height / 2));
            int w = (int)(OverlayWidth * scale), h = (int)(OverlayHeight * scale);
            int margin = (int)(18 * scale);
            string corner = App.Instance.Config.Current.OverlayCorner ?? "top-right";
            // A value ending in "left" docks left, otherwise right. One starting with "bottom"
            // docks low, otherwise high, so an unknown value lands top-right.
            int x = corner.EndsWith("left") ? mon.Left + margin : mon.Right - w - margin;
            int y = corner.StartsWith("bottom") ? mon.Bottom - h - margin : mon.Top + margin;
            // A slide-in still running from a card toast would otherwise keep moving Left.
            _slide.Stop();
            Size = new Size(w, h);
            Location = new Point(x, y);
            PushState();
            if (!Visible) Show();          // ShowWithoutActivation keeps the game focused
            Native.RaiseTopMost(Handle);   // re-assert over a fullscreen window
        }

        /// <summary>The toast's size for the chosen panel-size setting (web pages can't resize a native window).</summary>
        public static Size SizeFor(string panelSize)
        {
            // Logical sizes, scaled by the caller; a null or unknown setting gets the default
            // 460×172.
            switch (panelSize)
            {
                case "compact": return new Size(400, 164);
                case "wide": return new Size(540, 180);
                case "large": return new Size(620, 190);
                default: return new Size(LogicalWidth, LogicalHeight);
            }
        }

        protected override void OnPageReady()
        {
            // Cleared before replaying, so a second not-ready pass stores the spec afresh instead
            // of replaying this one again.
            if (_pending != null) { ToastSpec p = _pending; _pending = null; ShowToast(p); }
        }

        private void HideToast()
        {
            _slide.Stop();
            _safety.Stop();
            Hide();
            _spec = null;
        }

        protected override object BuildState()
        {
            // With no toast showing, the page gets an empty spec and no buttons.
            ToastSpec s = _spec ?? new ToastSpec();
            List<object> btns = new List<object>();
            foreach (ToastButton b in s.Buttons)
                btns.Add(new Dictionary<string, object> { { "id", b.Id }, { "text", b.Text }, { "icon", b.Icon } });
            return new Dictionary<string, object>
            {
                { "theme", App.Instance.ThemeName() },
                { "colorTheme", App.Instance.Config.Current.ColorTheme ?? "cyber-blue" },
                { "fontId", App.Instance.Config.Current.FontId ?? "geist" },
                { "kind", s.Kind },
                { "kicker", s.Kicker },
                { "title", s.Title },
                { "line", s.Line },
                { "image", s.Image },
                { "tone", s.Tone },
                { "patches", s.Patches },
                { "articles", s.Articles },
                { "firstTime", s.FirstTime },
                { "seconds", s.Seconds },
                { "buttons", btns },
                { "overlay", s.Overlay }
            };
        }

        protected override void OnAction(string action, Dictionary<string, object> msg)
        {
            // Captured first because HideToast clears _spec. The callback runs after hiding, so a
            // toast it shows in response is not hidden straight away.
            ToastSpec spec = _spec;
            if (action == "close" || action == "timeout" || action == "escape")
                HideToast();
            else if (action == "button")
            {
                HideToast();
                if (spec != null && spec.OnButton != null) spec.OnButton(Str(msg, "id"));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _slide.Dispose(); _safety.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
