using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Applies the app-wide UI scale to top-level popup windows (dialogs, modals, tooltips-in-a-window).
    ///
    /// WPF windows don't inherit LayoutTransform from their Owner, so popups opened via `new Window()`
    /// would render at 100% while the main window scales cleanly. This helper hooks every Window's Loaded
    /// event app-wide and, if the user's scale setting isn't 1.0, wraps the hosted content in a ScaleTransform
    /// and keeps the scaled window inside the work area.
    ///
    /// MainWindow manages its own scaling (inside MainWindow.xaml.cs) — we skip it here.
    /// Windows with SizeToContent="Manual" are also skipped.
    /// </summary>
    public static partial class PopupScaleHelper
    {
        public static void Register()
        {
            // Class-handler registration fires for every Window instance, present or future, because
            // class handlers are dispatched up the UIElement.Loaded chain and Window derives from it.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
        }

        /// <summary>
        /// The class handler fires for every Loaded raised on a Window, including repeated loads,
        /// so each branch sets LayoutTransform outright and never multiplies onto an existing one.
        /// </summary>
        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Window window) return;

            // MainWindow handles its own scaling
            if (window is MainWindow) return;

            // Only scale auto-sized windows. Manually sized ones might have content that
            // assumes the original size and we can't safely change their inner content.
            if (window.SizeToContent == SizeToContent.Manual) return;

            // Only handle windows that host framework-level content; some (like chrome-less custom
            // popups) might use a different content host.
            if (window.Content is not FrameworkElement content) return;

            double scale = GetScale();
            // A tolerance of 0.001 treats values like 0.9999 from settings as exactly 100%.
            if (Math.Abs(scale - 1.0) < 0.001)
            {
                // Back at 100% — unwind any previously-applied transform so we don't double-apply
                if (content.LayoutTransform is ScaleTransform)
                {
                    content.LayoutTransform = Transform.Identity;
                }
                // Defer fitting until after the layout pass settles the natural size
                window.Dispatcher.BeginInvoke(new Action(() => FitAndClamp(window, content, 1.0)), DispatcherPriority.Loaded);
                return;
            }

            // LayoutTransform and not RenderTransform, so the scaled size feeds measure and the
            // SizeToContent window grows to match.
            content.LayoutTransform = new ScaleTransform(scale, scale);

            // Deferred to Loaded priority so ActualWidth and ActualHeight hold the scaled size
            // when FitAndClamp reads them.
            window.Dispatcher.BeginInvoke(new Action(() => FitAndClamp(window, content, scale)), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// After the layout settles, shrink the scale if the window would overflow the work area.
        /// Then clamp position so the window stays inside the work area (no half-off-screen popups
        /// on small monitors or when the scale pushes a reasonably-sized window past the edges).
        /// </summary>
        private static void FitAndClamp(Window window, FrameworkElement content, double scale)
        {
            // Work area of the monitor the owner is on (or primary if no owner). DIP coords.
            var workArea = GetOwnerWorkAreaDip(window);

            // Forces a layout pass so the measured size reflects the transform just set.
            window.UpdateLayout();

            // If the scaled window exceeds the work area, shrink the transform so it fits.
            double naturalW = window.ActualWidth;
            double naturalH = window.ActualHeight;

            // 96% of the work area leaves a small margin; on a 1920 x 1040 DIP work area the
            // target is 1843.2 x 998.4.
            double targetW = workArea.Width * 0.96;
            double targetH = workArea.Height * 0.96;

            if (naturalW > 0 && naturalH > 0)
            {
                if (naturalW > targetW || naturalH > targetH)
                {
                    // Shrink the transform rather than grow further — keeps modals a sensible size
                    // on small monitors instead of swallowing the whole screen.
                    double shrink = Math.Min(targetW / naturalW, targetH / naturalH);
                    // Floored at 0.1 so an enormous window is never scaled to zero or a negative
                    // size.
                    double newScale = Math.Max(0.1, scale * shrink);
                    if (Math.Abs(newScale - 1.0) < 0.001)
                    {
                        content.LayoutTransform = Transform.Identity;
                    }
                    else
                    {
                        content.LayoutTransform = new ScaleTransform(newScale, newScale);
                    }

                    // Measured again so centering and clamping use the shrunken size.
                    window.UpdateLayout();
                    naturalW = window.ActualWidth;
                    naturalH = window.ActualHeight;
                }
            }

            // Center on owner when StartupLocation is CenterOwner; otherwise keep the position WPF chose.
            var owner = window.Owner;
            double left, top;
            if (window.WindowStartupLocation == WindowStartupLocation.CenterOwner && owner != null)
            {
                left = owner.Left + (owner.ActualWidth - naturalW) / 2.0;
                top = owner.Top + (owner.ActualHeight - naturalH) / 2.0;
            }
            else
            {
                left = window.Left;
                top = window.Top;
            }

            // Clamp into the work area so a bigger-than-screen window at least has its title bar on
            // screen (user can drag it to see the rest).
            double maxLeft = workArea.Right - naturalW;
            double maxTop = workArea.Bottom - naturalH;

            // When the window is still wider than the work area, it is pinned to the left edge so
            // the title bar and its left part stay visible.
            window.Left = maxLeft < workArea.Left
                ? workArea.Left
                : Math.Max(workArea.Left, Math.Min(left, maxLeft));
            window.Top = maxTop < workArea.Top
                ? workArea.Top
                : Math.Max(workArea.Top, Math.Min(top, maxTop));
        }

        /// <summary>
        /// Work area of the monitor the owner (or the window itself) is on, in DIPs; the primary
        /// work area while no window handle exists yet.
        /// </summary>
        internal static Rect GetOwnerWorkAreaDip(Window window)
        {
            var reference = window.Owner ?? window;
            var handle = new System.Windows.Interop.WindowInteropHelper(reference).Handle;
            if (handle == IntPtr.Zero)
            {
                return SystemParameters.WorkArea;
            }

            var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(reference);
            return new Rect(area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY,
                            area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
        }

        private static double GetScale()
        {
            try
            {
                double scale = UserSettings.LoadSettings().ApplicationScale;
                // Zero, negative or NaN settings, and any load failure, fall back to 100%.
                return scale <= 0 || double.IsNaN(scale) ? 1.0 : scale;
            }
            catch
            {
                return 1.0;
            }
        }
    }
}
