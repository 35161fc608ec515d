using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Selmelia.Views
{
    /// <summary>
    /// Short opacity animations shared by the tool windows (metadata, file inspector, hash,
    /// batch rename).
    /// </summary>
    internal static class ToolAnimations
    {
        public static void FadeIn(UIElement element, double durationMs = 220d)
        {
            if (element == null) return;
            element.Visibility = Visibility.Visible;
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(durationMs)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        }

        /// <summary>
        /// Fades the element out, runs swap (which changes its content), then fades it back in.
        /// </summary>
        public static void FadeSwap(UIElement element, Action swap, double outMs = 130d, double inMs = 200d)
        {
            if (element == null) { swap?.Invoke(); return; }
            var fadeOut = new DoubleAnimation(element.Opacity, 0, TimeSpan.FromMilliseconds(outMs));
            fadeOut.Completed += (_, _) =>
            {
                swap?.Invoke();
                FadeIn(element, inMs);
            };
            element.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        public static void SetTextAnimated(TextBlock textBlock, string text)
        {
            if (textBlock == null) return;
            if (string.Equals(textBlock.Text, text, StringComparison.Ordinal)) return;
            FadeSwap(textBlock, () => textBlock.Text = text, 100d, 160d);
        }

        /// <summary>
        /// Hides from and shows to, fading between them.
        /// </summary>
        public static void CrossFade(UIElement from, UIElement to, double durationMs = 180d)
        {
            if (from != null && from.Visibility == Visibility.Visible)
            {
                var fadeOut = new DoubleAnimation(from.Opacity, 0, TimeSpan.FromMilliseconds(durationMs));
                fadeOut.Completed += (_, _) =>
                {
                    // A later cross-fade may have shown it again meanwhile.
                    if (from.Opacity == 0) from.Visibility = Visibility.Collapsed;
                };
                from.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }

            if (to != null)
                FadeIn(to, durationMs);
        }
    }
}
