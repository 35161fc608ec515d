/*
 * Shows the current update highlights, bound through DataContext from UpdateHighlightsProvider,
 * with a version line and with summary and fixes blocks that are collapsed when empty. Opening and
 * closing use fade and scale animations like ImportantMessageWindow but with no ReduceMotion
 * check. A close request is cancelled once and repeated after the fade-out.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views.PopUpDialogs
{
    public partial class UpdateHighlightsWindow : Window
    {
        private bool _allowImmediateClose;
        private bool _isClosing;

        /// <param name="version">Optional version to display. When empty, the version from the highlight data is used.</param>
        public UpdateHighlightsWindow(string version = null)
        {
            InitializeComponent();

            // Becomes the DataContext so the window's bindings read the highlight fields; the
            // checks below only decide which blocks are visible.
            var content = UpdateHighlightsProvider.GetCurrentHighlights();
            DataContext = content;

            // A non-blank version argument wins; otherwise the highlight data's version is used,
            // and when both are blank the version line is collapsed.
            var displayVersion = !string.IsNullOrWhiteSpace(version)
                ? version
                : content.Version;

            if (!string.IsNullOrWhiteSpace(displayVersion))
            {
                VersionText.Text = $"Version {displayVersion}";
            }
            else
            {
                VersionText.Visibility = Visibility.Collapsed;
            }

            // Toggle visibility of blocks.
            SummaryText.Visibility = string.IsNullOrWhiteSpace(content.Summary) ? Visibility.Collapsed : Visibility.Visible;
            SecondarySummaryText.Visibility = string.IsNullOrWhiteSpace(content.SecondarySummary) ? Visibility.Collapsed : Visibility.Visible;
            // The fixes section shows only when the list has at least one entry.
            FixesSection.Visibility = content.Fixes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            Loaded += (_, _) => BeginFadeIn();
            Closing += OnClosing;
        }
        
        /// <summary>
        /// Only _allowImmediateClose is tested, so every close request before the fade-out finishes
        /// is cancelled, and repeated requests while it runs are absorbed by the _isClosing guard
        /// in CloseWithAnimation.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_allowImmediateClose)
            {
                return;
            }

            e.Cancel = true;
            CloseWithAnimation();
        }

        private void BeginFadeIn()
        {
            Opacity = 0;
            // Starts at 92% scale, matching the from-value of the scale animation below, so there
            // is no jump on the first frame.
            RootScale.ScaleX = 0.92;
            RootScale.ScaleY = 0.92;

            var durationMs = 220;
            var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            var scaleAnimation = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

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
            var durationMs = 180;
            var animation = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // Shrinks to 90%, a little below the 92% the window opened at, starting from the
            // current scale so an interrupted fade-in continues smoothly.
            var scaleAnimation = new DoubleAnimation(RootScale.ScaleX, 0.9, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // Close runs only after the opacity animation completes, with _allowImmediateClose set
            // first so OnClosing lets it through.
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

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }
    }
}
