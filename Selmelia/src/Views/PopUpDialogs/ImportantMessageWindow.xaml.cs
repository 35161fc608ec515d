/*
 * Fills a notice window from an ImportantMessageInfo. Blank title or button texts fall back to
 * translated defaults, the header icon is coloured by severity, and a link button appears only for
 * an absolute http or https address. Opening fades and scales the window in. A close request is
 * cancelled in OnClosing and replayed by CloseWithAnimation after a fade-out, with
 * _allowImmediateClose letting that final Close through. When the user's ReduceMotion setting is
 * on, both animations are skipped.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;
using static Selmelia.Utilities.AppUpdater;

namespace Selmelia.Views.PopUpDialogs
{
    public partial class ImportantMessageWindow : Window
    {
        private static readonly Color InfoColor = (Color)ColorConverter.ConvertFromString("#5DADE2");
        private static readonly Color WarningColor = (Color)ColorConverter.ConvertFromString("#FFB347");
        private static readonly Color CriticalColor = (Color)ColorConverter.ConvertFromString("#FF6B6B");
        private static readonly Color SuccessColor = (Color)ColorConverter.ConvertFromString("#58D68D");

        /// <summary>
        /// Stays null unless the constructor accepted the message URL, in which case
        /// LinkButton_Click opens nothing.
        /// </summary>
        private readonly string _url;
        /// <summary>
        /// Set just before the final Close so OnClosing lets it through instead of cancelling it
        /// again.
        /// </summary>
        private bool _allowImmediateClose;
        /// <summary>
        /// True while the fade-out runs and guards CloseWithAnimation against starting twice;
        /// OnClosing does not cancel a close request that arrives during that time, so the window
        /// then closes at once.
        /// </summary>
        private bool _isClosing;

        public ImportantMessageWindow(ImportantMessageInfo message)
        {
            InitializeComponent();

            // A null message is tolerated: each access uses ?. and IsNullOrWhiteSpace is true for
            // null, so the Trim calls only run on non-blank text.
            HeaderText.Text = string.IsNullOrWhiteSpace(message?.Title)
                ? TranslateOrFallback("Important Selmelia notice", "Important Selmelia notice")
                : message.Title.Trim();
            MessageText.Text = message?.DisplayMessage?.Trim() ?? string.Empty;
            OkButton.Content = string.IsNullOrWhiteSpace(message?.ButtonText)
                ? TranslateOrFallback("Close", "Close")
                : message.ButtonText.Trim();

            ApplySeverity(message?.Severity);

            if (TryGetSafeUrl(message?.Url, out var safeUrl))
            {
                _url = safeUrl;
                LinkButton.Content = string.IsNullOrWhiteSpace(message?.UrlButtonText)
                    ? TranslateOrFallback("Learn More", "Learn More")
                    : message.UrlButtonText.Trim();
                LinkButton.Visibility = Visibility.Visible;
            }

            Loaded += (_, _) => BeginFadeIn();
            Closing += OnClosing;
        }

        /// <summary>
        /// Returns the fallback when there is no LocalizationManager instance or the translation
        /// comes back null or blank; every call in this class passes the same English text as both
        /// key and fallback.
        /// </summary>
        private static string TranslateOrFallback(string key, string fallback)
        {
            var translated = LocalizationManager.Instance?.Translate(key);
            return string.IsNullOrWhiteSpace(translated)
                ? fallback
                : translated;
        }

        /// <summary>
        /// Accepts only trimmed absolute URIs with the http or https scheme. A bare host name fails
        /// the absolute check, and any other scheme, such as file or mailto, is rejected. The
        /// stored value is the Uri's normalized ToString form, not the raw input.
        /// </summary>
        private static bool TryGetSafeUrl(string url, out string safeUrl)
        {
            safeUrl = null;
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            safeUrl = uri.ToString();
            return true;
        }

        private void ApplySeverity(string severity)
        {
            // Null becomes "info"; matching ignores case and surrounding spaces, so " Warning "
            // selects the warning branch, and any unknown value falls through to the info style.
            var normalized = (severity ?? "info").Trim().ToLowerInvariant();
            Color color;
            string icon;
            switch (normalized)
            {
                // Critical and error share one style, and warning uses the same icon glyph with a
                // different colour.
                case "critical":
                case "error":
                    color = CriticalColor;
                    icon = "\uE7BA";
                    break;
                case "warning":
                    color = WarningColor;
                    icon = "\uE7BA";
                    break;
                case "success":
                    color = SuccessColor;
                    icon = "\uE73E";
                    break;
                default:
                    color = InfoColor;
                    icon = "\uE946";
                    break;
            }

            HeaderIcon.Text = icon;
            HeaderIcon.Foreground = new SolidColorBrush(color);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_allowImmediateClose || _isClosing)
            {
                return;
            }

            // Cancelling keeps the window open long enough for the fade-out; CloseWithAnimation
            // calls Close again once it is allowed.
            e.Cancel = true;
            CloseWithAnimation();
        }

        private void BeginFadeIn()
        {
            var reduceMotion = UserSettings.LoadSettings().ReduceMotion;
            if (reduceMotion)
            {
                // Sets the end state directly, so the window is fully visible and full size with
                // no animation.
                Opacity = 1;
                RootScale.ScaleX = 1;
                RootScale.ScaleY = 1;
                return;
            }

            Opacity = 0;
            RootScale.ScaleX = 0.9;
            RootScale.ScaleY = 0.9;

            var durationMs = 220;
            var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // One scale animation drives both axes, so the window grows evenly from 90%.
            BeginAnimation(OpacityProperty, animation);
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        private void CloseWithAnimation()
        {
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;
            var reduceMotion = UserSettings.LoadSettings().ReduceMotion;
            if (reduceMotion)
            {
                _allowImmediateClose = true;
                // Reset so the flags match a finished close; _allowImmediateClose is what makes
                // OnClosing pass this Close.
                _isClosing = false;
                Close();
                return;
            }

            var durationMs = 180;
            // Starts from the current opacity and scale, so closing during the fade-in continues
            // from where it is instead of jumping.
            var animation = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            var scaleAnimation = new DoubleAnimation(RootScale.ScaleX, 0.9, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // Only the opacity animation triggers the close; the scale animations have the same
            // 180 ms duration, so they finish together.
            animation.Completed += (_, __) =>
            {
                _allowImmediateClose = true;
                _isClosing = false;
                Close();
            };

            BeginAnimation(OpacityProperty, animation);
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        private void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_url))
            {
                try
                {
                    // UseShellExecute hands the URL to the system's default handler; without it
                    // Process.Start would try to run the URL as an executable file.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _url,
                        UseShellExecute = true
                    });
                }
                catch
                {
                    // Never throw from this UI if a browser is unavailable.
                }
            }

            // The window closes after a link click whether or not the browser started.
            CloseWithAnimation();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }
    }
}
