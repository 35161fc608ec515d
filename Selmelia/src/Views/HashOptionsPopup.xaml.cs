/*
 * Shows hash-option checkboxes, turns their states into a HashOptions value and reports it to the
 * host through OptionsApplied whenever a box changes, on reset, and again on close. LoadOptions
 * and ResetToDefaults replace the stored options and push them into the checkboxes while
 * _isLoading is set, so that write-back doesn't raise change events of its own. SetInlineMode
 * strips the chrome, header and buttons so the control can sit inside another layout, and the live
 * handlers then carry every change. Reset also plays a short opacity fade unless reduce-motion is
 * on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class HashOptionsPopup : UserControl
    {
        /// <summary>
        /// Raised on every live checkbox change, once per reset, and on close, each time with a
        /// freshly built options object.
        /// </summary>
        public event EventHandler<HashOptionsEventArgs>? OptionsApplied;
        public event EventHandler? RequestClose;

        /// <summary>
        /// Replaced as a whole by load, reset and live changes rather than edited field by field.
        /// </summary>
        private HashOptions _currentOptions = new HashOptions();
        /// <summary>
        /// Set only while ApplyOptionsToUi writes checkbox states, so the Checked/Unchecked
        /// handlers ignore those programmatic changes.
        /// </summary>
        private bool _isLoading;

        public HashOptionsPopup()
        {
            InitializeComponent();
            AttachLiveApplyHandlers();
        }

        /// <summary>
        /// NaN sizes let the parent layout size the control. Hiding ButtonPanel removes Close and
        /// Reset, so in this mode the host gets changes only from live events.
        /// </summary>
        public void SetInlineMode()
        {
            Width = double.NaN;
            Height = double.NaN;
            MinWidth = 0;
            MinHeight = 0;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Top;

            PopupChrome.Width = double.NaN;
            PopupChrome.Height = double.NaN;
            PopupChrome.HorizontalAlignment = HorizontalAlignment.Stretch;
            PopupChrome.VerticalAlignment = VerticalAlignment.Top;
            AnimatedPopupBackground.SetIsEnabled(PopupChrome, false);
            PopupChrome.CornerRadius = new CornerRadius(0);
            PopupChrome.BorderThickness = new Thickness(0);
            PopupChrome.Padding = new Thickness(0);
            PopupChrome.Background = Brushes.Transparent;
            PopupChrome.BorderBrush = Brushes.Transparent;

            OptionsHeader.Visibility = Visibility.Collapsed;
            ButtonPanel.Visibility = Visibility.Collapsed;
        }

        public void LoadOptions(HashOptions options)
        {
            // A null argument falls back to default options.
            _currentOptions = options?.Clone() ?? new HashOptions();
            ApplyOptionsToUi();
        }

        private void ApplyOptionsToUi()
        {
            // Each IsChecked write raises Checked or Unchecked. Without this flag, loading would
            // fire OptionsApplied once per box, with half-updated options.
            _isLoading = true;
            try
            {
                chkMd5.IsChecked = _currentOptions.ShowMd5;
                chkSha1.IsChecked = _currentOptions.ShowSha1;
                chkSha256.IsChecked = _currentOptions.ShowSha256;
                chkSha384.IsChecked = _currentOptions.ShowSha384;
                chkSha512.IsChecked = _currentOptions.ShowSha512;
                chkCrc32.IsChecked = _currentOptions.ShowCrc32;
                chkUppercase.IsChecked = _currentOptions.UppercaseOutput;
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Reads the checkboxes again rather than _currentOptions, then asks the host to close,
            // so the final options arrive before the close request.
            OptionsApplied?.Invoke(this, new HashOptionsEventArgs(CollectOptions()));
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            ResetToDefaults();
        }

        public void ResetToDefaults()
        {
            // ApplyOptionsToUi suppresses per-box events, so ApplyLiveOptions then sends a single
            // OptionsApplied for the whole reset.
            _currentOptions = new HashOptions();
            ApplyOptionsToUi();
            AnimateOptionsRefresh();
            ApplyLiveOptions();
        }

        private void AttachLiveApplyHandlers()
        {
            foreach (var checkbox in new[] { chkMd5, chkSha1, chkSha256, chkSha384, chkSha512, chkCrc32, chkUppercase })
            {
                checkbox.Checked += LiveOption_Changed;
                checkbox.Unchecked += LiveOption_Changed;
            }
        }

        private void LiveOption_Changed(object sender, RoutedEventArgs e)
        {
            ApplyLiveOptions();
        }

        private void ApplyLiveOptions()
        {
            if (_isLoading) return;
            _currentOptions = CollectOptions();
            OptionsApplied?.Invoke(this, new HashOptionsEventArgs(_currentOptions.Clone()));
        }

        private HashOptions CollectOptions()
        {
            // Comparing with true treats an unset (null) checkbox state as false.
            return new HashOptions
            {
                ShowMd5 = chkMd5.IsChecked == true,
                ShowSha1 = chkSha1.IsChecked == true,
                ShowSha256 = chkSha256.IsChecked == true,
                ShowSha384 = chkSha384.IsChecked == true,
                ShowSha512 = chkSha512.IsChecked == true,
                ShowCrc32 = chkCrc32.IsChecked == true,
                UppercaseOutput = chkUppercase.IsChecked == true
            };
        }

        private void AnimateOptionsRefresh()
        {
            if (OptionsContentPanel is null || IsReduceMotionEnabled())
                return;

            // Clears any running fade so a second reset starts again from 0.72 instead of
            // resuming.
            OptionsContentPanel.BeginAnimation(OpacityProperty, null);
            OptionsContentPanel.Opacity = 0.72;

            var fade = new System.Windows.Media.Animation.DoubleAnimation(0.72, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            // Removing the finished animation and setting 1 locally stops the animation clock from
            // holding Opacity.
            fade.Completed += (_, _) =>
            {
                OptionsContentPanel.BeginAnimation(OpacityProperty, null);
                OptionsContentPanel.Opacity = 1;
            };
            OptionsContentPanel.BeginAnimation(OpacityProperty, fade);
        }

        private static bool IsReduceMotionEnabled()
        {
            // If reading settings throws, motion is treated as allowed.
            try { return App.CurrentSettings?.ReduceMotion == true; }
            catch { return false; }
        }
    }
}
