using System;
using System.Runtime.InteropServices;

namespace ZeroDrag.Native
{
    // The acrylic window frame needs DWM, which WPF can't reach without P/Invoke.
    internal static class Dwm
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
        private const int DWMWCP_ROUND = 2;
        private const int DWMSBT_TRANSIENTWINDOW = 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS
        {
            public int Left, Right, Top, Bottom;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        /// <summary>
        /// Rounds the window and draws the acrylic title bar. The backdrop itself needs
        /// Windows 11 22H2+; older systems keep a normal dark frame. Returns whether
        /// the acrylic backdrop was applied.
        /// </summary>
        public static bool TryEnableAcrylic(IntPtr hwnd)
        {
            try
            {
                int one = 1;
                int radius = DWMWCP_ROUND;
                // Dark mode and rounded corners are set on every build; the return codes are
                // ignored, so older systems just keep their normal frame.
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref one, 4);
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref radius, 4);

                // Build 22621 is the first build that has the system backdrop attribute, so older
                // builds return false here without extending the frame.
                if (Win32.WindowsBuild < 22621) return false;

                // negative margins extend the frame over the whole client area, so DWM draws
                // the backdrop behind WPF content.
                MARGINS m = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                DwmExtendFrameIntoClientArea(hwnd, ref m);

                int kind = DWMSBT_TRANSIENTWINDOW;
                // The result reports only whether the backdrop attribute itself was accepted.
                return DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref kind, 4) == 0;
            }
            catch
            {
                // Any exception from the DWM calls counts as no acrylic, so callers only ever see
                // a true or false.
                return false;
            }
        }
    }
}
