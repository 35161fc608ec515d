using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Tray balloon notifications for the headless context-menu start, which has no window of its
    /// own. Notifications show only after RegisterActivation; elsewhere (the CLI) the calls do
    /// nothing, so no Windows Forms type is loaded there.
    /// </summary>
    internal static class ToastNotificationHelper
    {
        private static readonly object _lock = new();
        private static bool _activated;
        private static bool _balloonShown;

        /// <summary>
        /// Turns notifications on for this process. Only on Windows, where the tray exists.
        /// </summary>
        public static void RegisterActivation()
        {
            lock (_lock)
            {
                _activated = OperatingSystem.IsWindows();
            }
        }

        /// <summary>
        /// Shows a conversion failure; the file name, when known, is the title.
        /// </summary>
        public static void ShowConversionError(string? inputPath, string message)
        {
            string title = string.IsNullOrWhiteSpace(inputPath)
                ? "Selmelia"
                : "Selmelia - " + Path.GetFileName(inputPath);
            Show(title, message, isError: true);
        }

        /// <summary>
        /// Shows a status or error note. A module name marks a note about a missing module.
        /// </summary>
        public static void ShowInfo(string message, bool isError = false, string? moduleName = null)
        {
            string title = string.IsNullOrWhiteSpace(moduleName) ? "Selmelia" : "Selmelia - " + moduleName;
            Show(title, message, isError);
        }

        /// <summary>
        /// Keeps the process, and with it the tray icon, alive while a balloon is on screen, up to
        /// the given time, then removes the icon.
        /// </summary>
        public static async Task WaitForBalloonAsync(int timeoutMilliseconds)
        {
            bool shown;
            lock (_lock)
            {
                shown = _balloonShown;
            }

            if (!shown)
            {
                return;
            }

            await Task.Delay(Math.Max(0, timeoutMilliseconds));
            lock (_lock)
            {
                TrayBalloon.Dispose();
                _balloonShown = false;
            }
        }

        private static void Show(string title, string message, bool isError)
        {
            lock (_lock)
            {
                if (!_activated || string.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                try
                {
                    TrayBalloon.Show(title, message, isError);
                    _balloonShown = true;
                }
                catch (Exception)
                {
                    // A notification that cannot be shown is dropped; the exit code still reports
                    // the outcome.
                }
            }
        }

        /// <summary>
        /// The Windows Forms part, kept in its own class so that it is only loaded once a balloon
        /// is really shown.
        /// </summary>
        private static class TrayBalloon
        {
            private static System.Windows.Forms.NotifyIcon? _icon;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Show(string title, string message, bool isError)
            {
                if (_icon == null)
                {
                    _icon = new System.Windows.Forms.NotifyIcon
                    {
                        Icon = LoadAppIcon(),
                        Text = "Selmelia",
                        Visible = true
                    };
                }

                // Balloon text is limited to 255 characters by the shell.
                string text = message.Length > 255 ? message.Substring(0, 252) + "..." : message;
                _icon.ShowBalloonTip(
                    10000,
                    title,
                    text,
                    isError ? System.Windows.Forms.ToolTipIcon.Error : System.Windows.Forms.ToolTipIcon.Info);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Dispose()
            {
                if (_icon != null)
                {
                    _icon.Visible = false;
                    _icon.Dispose();
                    _icon = null;
                }
            }

            private static System.Drawing.Icon LoadAppIcon()
            {
                try
                {
                    string? processPath = Environment.ProcessPath;
                    if (!string.IsNullOrEmpty(processPath))
                    {
                        var icon = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
                        if (icon != null)
                        {
                            return icon;
                        }
                    }
                }
                catch (Exception)
                {
                    // Falls back to the system icon below.
                }

                return System.Drawing.SystemIcons.Application;
            }
        }
    }
}
