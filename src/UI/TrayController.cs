/*
 * Shows the app's notification-area icon and its right-click menu. The brand icon comes from the
 * embedded app.ico or, failing that, the file beside the executable. Update turns counts and flags
 * into a badge state and a tooltip, and SetIcon redraws the icon only when that state changes,
 * disposing the image it replaces. The menu is built once, and its Opening handler refreshes the
 * play and sign-in items each time it is shown. Left click toggles the quick panel, and Dispose
 * releases the menu, the tray icon and the current image.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ElneTo.Common;

namespace ElneTo.UI
{
    /// <summary>
    /// The notification-area icon. Adds an unread or problem badge to the brand icon (built once per state
    /// change), keeps a dark right-click menu and toggles the quick panel on left click.
    /// </summary>
    public class TrayController : IDisposable
    {
        /// <summary>
        /// Cached 32-pixel brand icon, loaded on first read and kept for the process lifetime;
        /// SetIcon falls back to it and never disposes it.
        /// </summary>
        private static Icon _appIcon;
        public static Icon AppIcon
        {
            get
            {
                if (_appIcon == null)
                {
                    // When neither source loads, the stock application icon is used, so this
                    // property never returns null.
                    _appIcon = LoadIcon(32) ?? SystemIcons.Application;
                }

                return _appIcon;
            }
        }

        /// <summary>
        /// The brand icon at a chosen size, preferring the embedded <c>app.ico</c> and falling back to the
        /// <c>app.ico</c> next to the executable.
        /// </summary>
        public static Icon LoadIcon(int size)
        {
            // Any failure reading the embedded resource is swallowed so the file next to the
            // executable still gets a try.
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                {
                    if (stream != null)
                    {
                        return new Icon(stream, size, size);
                    }
                }
            }
            catch
            {
            }

            try
            {
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                if (File.Exists(file))
                {
                    return new Icon(file, size, size);
                }
            }
            catch
            {
            }

            // Null means neither source loaded; callers fall back to AppIcon.
            return null;
        }

        private readonly NotifyIcon _icon;
        private Icon _current;
        private string _currentKey;
        private readonly App _app;
        private readonly ContextMenuStrip _menu;
        private ToolStripMenuItem _playItem;
        private ToolStripMenuItem _signInItem;

        public TrayController(App app)
        {
            _icon = new NotifyIcon { Text = "ElneTo Companion", Visible = true };
            // Runs right after _icon exists, because SetIcon assigns _icon.Icon; it only touches
            // icon fields, so the menu and _app are not needed yet.
            SetIcon(false, false);
            _app = app;
            _menu = BuildMenu(app);
            // Only the left button toggles the panel; the right button opens the ContextMenuStrip
            // attached below.
            _icon.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    app.ToggleFlyout();
                }
            };
            _icon.ContextMenuStrip = _menu;
        }

        private ContextMenuStrip BuildMenu(App app)
        {
            var menu = new ContextMenuStrip
            {
                ShowImageMargin = false,
                Font = new Font("Segoe UI", 9.5f),
                Renderer = new DarkMenuRenderer(),
                BackColor = Color.FromArgb(10, 14, 23),
                ForeColor = Color.FromArgb(226, 232, 240),
            };

            // Disabled title row; DarkMenuRenderer paints disabled text in the accent blue.
            var header = new ToolStripMenuItem("ElneTo Companion  v" + App.Version) { Enabled = false };
            menu.Items.Add(header);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("Open ElneTo window", () => app.ShowMain(null)));
            menu.Items.Add(Item("Open my feed on the site", () => WebWindow.OpenWebLink(app.Config.Current.SiteUrl)));
            menu.Items.Add(Item("Quick panel", () => app.ShowFlyout()));
            // Kept in a field so the Opening handler can hide it and rename it.
            _playItem = Item("Play last game", () => app.LaunchLast());
            menu.Items.Add(_playItem);
            menu.Items.Add(Item("What changed since I last played", () => app.ShowDigest(null)));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("Scan my games and sync now", () => app.StartScan(true)));
            _signInItem = Item("Sign in or pair with the site", () => app.ShowSettings("account"));
            menu.Items.Add(_signInItem);
            menu.Items.Add(Item("Settings", () => app.ShowSettings(null)));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("Check for updates", () => app.CheckForUpdate(true)));
            menu.Items.Add(Item("Quit", () => app.Quit()));

            // Runs each time the menu opens, so the items reflect the current game and pairing
            // state.
            menu.Opening += (s, e) =>
            {
                var lastGame = app.LastPlayedGame();
                // Falls back to the title stored in config when LastPlayedGame returns null.
                var lastTitle = lastGame != null ? lastGame.Title : app.Config.Current.LastPlayedGameTitle;
                var game = app.CurrentGame;
                // Hidden while a game is running or when no title is known.
                _playItem.Visible = game == null && !string.IsNullOrEmpty(lastTitle);
                // Titles over 28 characters are cut to 27 plus an ellipsis: a 30-character title
                // shows as 28 characters. A null title yields "Play ", but the item is hidden
                // then.
                _playItem.Text = "Play " + (lastTitle != null && lastTitle.Length > 28 ? lastTitle.Substring(0, 27) + "…" : lastTitle);
                _signInItem.Text = app.Config.Current.IsPaired ? "Sign-in and pairing" : "Sign in or pair with the site";
            };
            return menu;
        }

        private static ToolStripMenuItem Item(string text, Action click)
        {
            var item = new ToolStripMenuItem(text);
            // Exceptions from a menu action are logged, not passed to the WinForms message loop.
            item.Click += (s, e) =>
            {
                try { click(); }
                catch (Exception x) { Logger.Warn("Tray menu: " + x.Message); }
            };
            return item;
        }

        public void Update(int unread, bool attention, bool problem)
        {
            // Unread stories or attention show the dot; problem picks the rose badge colour over
            // blue.
            SetIcon(unread > 0 || attention, problem);

            var label = "ElneTo Companion";
            // A pairing problem takes precedence over the unread count in the tooltip.
            if (problem)
            {
                label += "\nPairing needs attention";
            }
            else if (unread > 0)
            {
                // For example, 1 gives "1 new story" and 150 gives "99+ new stories".
                label += "\n" + (unread > 99 ? "99+" : unread.ToString()) + " new " + (unread == 1 ? "story" : "stories");
            }

            // NotifyIcon rejects tooltip text longer than 63 characters, so longer text is cut.
            _icon.Text = label.Length > 63 ? label.Substring(0, 63) : label;
        }

        private void SetIcon(bool dot, bool problem)
        {
            // One of four keys ("", "d", "p", "dp"); an unchanged key with an existing icon skips
            // the redraw.
            var key = (dot ? "d" : "") + (problem ? "p" : "");
            if (key == _currentKey && _current != null)
            {
                return;
            }

            // System small-icon width, for example 16 at standard scaling.
            var size = SystemInformation.SmallIconSize.Width;
            Icon next;
            if (!dot && !problem)
            {
                // Cloned so _current is a separate object that can later be disposed without
                // destroying the shared AppIcon.
                next = LoadIcon(size) ?? (Icon)AppIcon.Clone();
            }
            else
            {
                // Brand icon with a status badge in the corner.
                var brand = LoadIcon(size);
                var source = brand ?? AppIcon;
                using (var bmp = new Bitmap(size, size))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawIcon(source, new Rectangle(0, 0, size, size));
                    // Badge diameter is 42% of the icon but at least 6: 16 gives 6.72, 32 gives
                    // 13.44.
                    var d = Math.Max(6f, size * 0.42f);
                    // Top-right corner, inset half a pixel from the right edge.
                    var badge = new RectangleF(size - d - 0.5f, 0, d, d);
                    var color = problem ? Color.FromArgb(251, 113, 133) : Color.FromArgb(56, 189, 248);
                    using (var ring = new SolidBrush(Color.FromArgb(7, 10, 19)))
                    {
                        // A dark ring 1.2 pixels wider on each side is painted first so the badge
                        // stands apart from the artwork.
                        g.FillEllipse(ring, RectangleF.Inflate(badge, 1.2f, 1.2f));
                    }

                    using (var brush = new SolidBrush(color))
                    {
                        g.FillEllipse(brush, badge);
                    }

                    // GetHicon creates an unmanaged handle that Icon.FromHandle does not own; the
                    // clone is taken before Native.DestroyIcon frees it.
                    var ptr = bmp.GetHicon();
                    next = (Icon)Icon.FromHandle(ptr).Clone();
                    Native.DestroyIcon(ptr);
                }

                // The freshly loaded brand icon was only a drawing source; AppIcon is shared and
                // left alone.
                if (brand != null)
                {
                    brand.Dispose();
                }
            }

            // The new icon is handed to the NotifyIcon before the old one is disposed, so the tray
            // never holds a disposed icon.
            var old = _current;
            _icon.Icon = next;
            _current = next;
            _currentKey = key;
            if (old != null && !ReferenceEquals(old, next))
            {
                try { old.Dispose(); } catch { }
            }
        }

        public void Dispose()
        {
            _menu.Dispose();
            // Hidden before disposal so the icon leaves the notification area at once.
            _icon.Visible = false;
            _icon.Dispose();
            if (_current != null)
            {
                _current.Dispose();
            }
        }

        private class DarkMenuRenderer : ToolStripProfessionalRenderer
        {
            public DarkMenuRenderer() : base(new DarkColors())
            {
                // Square menu corners instead of the professional renderer's rounded ones.
                RoundedEdges = false;
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Enabled items are white when selected and light grey otherwise; disabled items
                // such as the header use the accent blue.
                e.TextColor = e.Item.Enabled
                    ? (e.Item.Selected ? Color.White : Color.FromArgb(226, 232, 240))
                    : Color.FromArgb(0, 128, 255);
                base.OnRenderItemText(e);
            }
        }

        private class DarkColors : ProfessionalColorTable
        {
            /// <summary>
            /// Palette for the dark menu; the image margin colours equal the background so no strip
            /// shows.
            /// </summary>
            public override Color ToolStripDropDownBackground { get { return Color.FromArgb(10, 14, 23); } }
            public override Color MenuBorder { get { return Color.FromArgb(0, 80, 160); } }
            public override Color MenuItemBorder { get { return Color.FromArgb(0, 128, 255); } }
            public override Color MenuItemSelected { get { return Color.FromArgb(0, 70, 140); } }
            public override Color MenuItemSelectedGradientBegin { get { return Color.FromArgb(0, 70, 140); } }
            public override Color MenuItemSelectedGradientEnd { get { return Color.FromArgb(0, 70, 140); } }
            public override Color SeparatorDark { get { return Color.FromArgb(31, 41, 55); } }
            public override Color SeparatorLight { get { return Color.FromArgb(31, 41, 55); } }
            public override Color ImageMarginGradientBegin { get { return Color.FromArgb(10, 14, 23); } }
            public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(10, 14, 23); } }
            public override Color ImageMarginGradientEnd { get { return Color.FromArgb(10, 14, 23); } }
        }
    }
}
