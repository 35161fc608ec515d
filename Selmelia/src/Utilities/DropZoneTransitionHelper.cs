using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Fades in the conversion tabs' drop areas: the hint or status text, and the preview that
    /// replaces it. With Reduce Motion on, the changes happen at once.
    /// </summary>
    public static class DropZoneTransitionHelper
    {
        private static readonly Duration FadeDuration = new(TimeSpan.FromMilliseconds(200));

        /// <summary>
        /// Shows the text block with the text; a hidden block fades in.
        /// </summary>
        public static void ShowText(TextBlock target, string text)
        {
            if (target == null)
            {
                return;
            }

            bool wasHidden = target.Visibility != Visibility.Visible;
            target.Text = text;
            target.Visibility = Visibility.Visible;
            if (wasHidden)
            {
                FadeIn(target);
            }
        }

        /// <summary>
        /// Makes the element visible and fades it in from transparent.
        /// </summary>
        public static void FadeIn(UIElement element)
        {
            if (element == null)
            {
                return;
            }

            element.Visibility = Visibility.Visible;
            if (IsReduceMotionOn())
            {
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = 1;
                return;
            }

            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, FadeDuration));
        }

        public static void FadeToText(TextBlock target, string text, UIElement elementToHide, Action? onFadeOutComplete = null)
        {
            FadeToText(target, text, new[] { elementToHide }, onFadeOutComplete);
        }

        /// <summary>
        /// Fades the previews out and collapses them, runs the callback (e.g. to release the
        /// preview source), then shows the text.
        /// </summary>
        public static void FadeToText(TextBlock target, string text, UIElement[] elementsToHide, Action? onFadeOutComplete = null)
        {
            void Finish()
            {
                foreach (var element in elementsToHide ?? Array.Empty<UIElement>())
                {
                    if (element != null)
                    {
                        element.BeginAnimation(UIElement.OpacityProperty, null);
                        element.Visibility = Visibility.Collapsed;
                        element.Opacity = 1;
                    }
                }

                onFadeOutComplete?.Invoke();
                ShowText(target, text);
            }

            var visible = Array.FindAll(elementsToHide ?? Array.Empty<UIElement>(), e => e != null && e.Visibility == Visibility.Visible);
            if (visible.Length == 0 || IsReduceMotionOn())
            {
                Finish();
                return;
            }

            int remaining = visible.Length;
            foreach (var element in visible)
            {
                var fadeOut = new DoubleAnimation(element.Opacity, 0, FadeDuration);
                fadeOut.Completed += (_, _) =>
                {
                    if (--remaining == 0)
                    {
                        Finish();
                    }
                };
                element.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        private static bool IsReduceMotionOn()
        {
            try
            {
                return UserSettings.LoadSettings()?.ReduceMotion == true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
