/*
 * Wraps Win32, shell and DWM calls that size, place and style the HTML windows and that sense the
 * desktop's state. DPI values become scale factors by dividing by 96. The wrapper methods catch
 * failures from the native calls and fall back to a default such as the system DPI, the primary
 * screen, or false. Process DPI awareness applies to windows created after it is set, so
 * EnableDpiAwareness belongs early in startup.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ElneTo.UI
{
    // Win32, per-monitor-DPI sizing, and DWM styling for the HTML windows.
    internal static class Native
    {
        /// <summary>
        /// These are extended styles and messages for non-activating topmost tool windows.
        /// MA_NOACTIVATE is the WM_MOUSEACTIVATE reply that keeps a click from activating the
        /// window.
        /// </summary>
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_TOPMOST = 0x00000008;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        public const int CS_DROPSHADOW = 0x00020000;
        public const int WM_MOUSEACTIVATE = 0x0021;
        public const int MA_NOACTIVATE = 3;

        [DllImport("user32.dll")]
        static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")]
        static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("shcore.dll")]
        static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        [DllImport("shell32.dll")]
        static extern int SHQueryUserNotificationState(out int state);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr handle);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Two ints in declaration order, matching the Win32 POINT that is passed by value to
        /// MonitorFromPoint.
        /// </summary>
        struct POINT { public int X, Y; }

        // Best-effort: keep this process at its real resolution under DPI scaling
        public static void EnableDpiAwareness()
        {
            // If the per-monitor call returns false, or throws because the entry point is absent
            // on older Windows, SetProcessDPIAware gives system-wide awareness instead. A failure
            // of that call is ignored too.
            try
            {
                // Per-monitor v2 (managed code is not process-DPI-aware by default)
                if (SetProcessDpiAwarenessContext(new IntPtr(-4)))
                    return;
            }
            catch { }
            try { SetProcessDPIAware(); } catch { }
        }

        // DPI of the monitor under a physical-pixel screen point
        public static float ScaleAt(Point screenPoint)
        {
            try
            {
                uint dx, dy;
                var hmon = MonitorFromPoint(new POINT { X = screenPoint.X, Y = screenPoint.Y }, 2); // NEAREST
                // Success needs an S_OK result and a nonzero DPI. For example, 144 DPI gives a
                // scale of 1.5.
                if (GetDpiForMonitor(hmon, 0, out dx, out dy) == 0 && dx > 0)
                    return dx / 96f;
            }
            catch { }
            // The fallback is the DPI reported by a Graphics for the desktop, used when the
            // monitor query fails or throws.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                return g.DpiX / 96f;
        }

        // Foreground window's screen
        public static Screen ForegroundScreen()
        {
            try
            {
                var fg = GetForegroundWindow();
                // A zero handle or any exception falls back to the primary screen.
                if (fg != IntPtr.Zero) return Screen.FromHandle(fg);
            }
            catch { }
            return Screen.PrimaryScreen;
        }

        // Raise a window to the topmost z-band without activating it
        public static void RaiseTopMost(IntPtr hwnd)
        {
            // HWND_TOPMOST; SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW
            try { SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x53); }
            catch { }
        }

        // DPI of the monitor hosting a window (GetDpiForWindow, Win10 1607+)
        public static float ScaleOf(Control c)
        {
            try
            {
                uint dpi = GetDpiForWindow(c.Handle);
                // A zero result, or an exception such as a missing entry point, falls back to
                // ScaleAt with the control's Location.
                if (dpi > 0) return dpi / 96f;
            }
            catch { }
            return ScaleAt(c.Location);
        }

        // Round corners + native shadow (Win11), dark title bar (Win10 1809+)
        public static void StyleWindow(IntPtr hwnd, bool rounded, bool darkTitleBar)
        {
            try
            {
                // The returned HRESULTs are ignored here, so an attribute the system rejects is
                // simply not applied.
                if (rounded)
                {
                    int round = 2;   // DWMWCP_ROUND
                    DwmSetWindowAttribute(hwnd, 33, ref round, 4);   // DWMWA_WINDOW_CORNER_PREFERENCE
                    int noBorder = unchecked((int)0xFFFFFFFE);   // DWMWA_COLOR_NONE - drop white border
                    DwmSetWindowAttribute(hwnd, 34, ref noBorder, 4);   // DWMWA_BORDER_COLOR
                }
                if (darkTitleBar)
                {
                    int on = 1;   // DWMWA_USE_IMMERSIVE_DARK_MODE
                    // The result of the newer attribute is checked, so the older attribute number
                    // is tried only when the newer one fails.
                    if (DwmSetWindowAttribute(hwnd, 20, ref on, 4) != 0)
                        DwmSetWindowAttribute(hwnd, 19, ref on, 4);   // DWMWA_USE_IMMERSIVE_DARK_MODE before 1903
                    // Match the page background so the title bar blends in.
                    int caption = ColorRef(Color.FromArgb(12, 17, 34)); // --bg-0
                    DwmSetWindowAttribute(hwnd, 35, ref caption, 4);    // DWMWA_CAPTION_COLOR
                    int text = ColorRef(Color.FromArgb(226, 232, 240)); // --text
                    DwmSetWindowAttribute(hwnd, 36, ref text, 4);       // DWMWA_TEXT_COLOR
                    // When rounded and darkTitleBar are both set, this later border-colour write
                    // replaces the no-border value set above.
                    int hairline = ColorRef(Color.FromArgb(28, 52, 74));
                    DwmSetWindowAttribute(hwnd, 34, ref hairline, 4);   // DWMWA_BORDER_COLOR
                }
            }
            catch { }
        }

        /// <summary>
        /// Packs a colour into a Win32 COLORREF with red in the low byte: (12, 17, 34) becomes 12 +
        /// 17 x 256 + 34 x 65536 = 2232588.
        /// </summary>
        static int ColorRef(Color c) { return c.R | (c.G << 8) | (c.B << 16); }

        // Windows light/dark app-color preference
        public static bool WindowsUsesLightTheme()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    // A missing key, a missing value or a non-integer value all count as dark, so
                    // the method returns false.
                    object v = k == null ? null : k.GetValue("AppsUseLightTheme");
                    return v is int && (int)v == 1;
                }
            }
            catch { return false; }
        }

        // Exclusive-fullscreen D3D only
        public static bool IsExclusiveFullScreen()
        {
            try
            {
                int state;
                // A non-zero HRESULT means the state is unknown, and the method then returns
                // false.
                if (SHQueryUserNotificationState(out state) == 0)
                    return state == 3; // QUNS_RUNNING_D3D_FULL_SCREEN
            }
            catch { }
            return false;
        }

        // Busy, D3D full screen, or presentation mode
        public static bool IsFullScreenBusy()
        {
            try
            {
                int state;
                // This covers state 3 from IsExclusiveFullScreen plus states 2 and 4, so it is
                // true whenever that method is true and in more cases besides.
                if (SHQueryUserNotificationState(out state) == 0)
                    return state == 2 || state == 3 || state == 4; // BUSY | D3D_FULL_SCREEN | PRESENTATION_MODE
            }
            catch { }
            return false;
        }
    }
}
