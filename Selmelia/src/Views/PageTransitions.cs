/*
 * Fades the host out, swaps its Content once the fade-out completes, then fades it back in over
 * the same duration.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Selmelia.Views
{
    /// <summary>
    /// Swaps the content of a page host (the tutorial's Frame) with a short fade.
    /// </summary>
    internal static class PageTransitions
    {
        public static void NavigateWithAnimation(ContentControl host, object page, double durationMs = 150d)
        {
            // A null host is ignored.
            if (host == null) return;

            // Starting from the current opacity lets a call made during a running fade continue
            // from where it is instead of jumping.
            var fadeOut = new DoubleAnimation(host.Opacity, 0, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += (_, _) =>
            {
                // The page becomes visible only after the fade-out has finished; the fade-in then
                // runs from 0 to 1.
                host.Content = page;
                host.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(durationMs))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                });
            };
            host.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
    }
}
