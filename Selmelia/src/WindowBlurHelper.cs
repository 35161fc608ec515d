using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Selmelia
{
    /// <summary>
    /// DWM switches for the main window: no system backdrop (Mica/Acrylic) and no DWM-drawn
    /// rounded corners or border, so only the window's own XAML chrome is visible. Calls before
    /// the window has a handle, or on Windows versions without these attributes, do nothing.
    /// </summary>
    internal static class WindowBlurHelper
    {
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
        private const int DWMWCP_DONOTROUND = 1;
        private const int DWMSBT_NONE = 1;
        private const uint DWMWA_COLOR_NONE = 0xFFFFFFFE;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref uint value, int size);

        public static void DisableBlur(Window window)
        {
            IntPtr hwnd = GetHandle(window);
            if (hwnd == IntPtr.Zero) return;

            int backdrop = DWMSBT_NONE;
            DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int));
        }

        public static void RemoveWindowStyling(Window window)
        {
            IntPtr hwnd = GetHandle(window);
            if (hwnd == IntPtr.Zero) return;

            int corner = DWMWCP_DONOTROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
            uint border = DWMWA_COLOR_NONE;
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref border, sizeof(uint));
        }

        private static IntPtr GetHandle(Window window)
        {
            return window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
        }
    }
}
