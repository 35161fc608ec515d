/*
 * Edits batch-rename numbering, find and case options, either as a popup or inline, and reports
 * them to a host through events. LoadOptions copies and normalizes the supplied options, then
 * writes them into the controls while a loading flag holds back the change handlers. After that,
 * every text, check or selection change rebuilds a normalized options object and raises
 * OptionsApplied with a copy. Pattern, find and replace text have no controls here and are carried
 * over from the last held options. Closing raises OptionsApplied and then RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Modules;
using Selmelia.Modules.FileRenaming;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>Raised when the user applies batch-rename options.</summary>
    public sealed class BatchRenameOptionsEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the reference as given; ApplyLiveOptions passes a clone and btnClose_Click passes
        /// a freshly collected object.
        /// </summary>
        public BatchRenameOptionsEventArgs(BatchRenameOptions options)
        {
            Options = options;
        }

        public BatchRenameOptions Options { get; }
    }

    public partial class BatchRenameOptionsPopup : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// True while ApplyOptionsToUi writes into the controls, so the TextChanged, Checked and
        /// SelectionChanged events this triggers do not raise OptionsApplied with half-updated
        /// values.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// Last loaded or collected options; CollectOptions reads Pattern, FindText and ReplaceText
        /// from here because no control edits them.
        /// </summary>
        private BatchRenameOptions _currentOptions = new BatchRenameOptions();

        public event EventHandler<BatchRenameOptionsEventArgs>? OptionsApplied;

        public event EventHandler? RequestClose;

        public BatchRenameOptionsPopup()
        {
            InitializeComponent();
            txtNumberingHeader.Text = T("Numbering") + " {num}";

            // Value is the string stored in CaseTransform, and Display is the translated label.
            cbCaseTransform.ItemsSource = new List<CaseTransformItem>
            {
                new CaseTransformItem { Value = "None", Display = T("Keep as typed") },
                new CaseTransformItem { Value = "lower", Display = T("lowercase") },
                new CaseTransformItem { Value = "UPPER", Display = T("UPPERCASE") },
                new CaseTransformItem { Value = "Title", Display = T("Title Case") }
            };

            AttachLiveApplyHandlers();

            Loaded += (_, _) =>
            {
                // Exceptions from attaching expander animations are swallowed so that a failure
                // there does not break loading.
                try { ExpanderAnimations.AttachToDescendants(this); }
                catch { }
            };
        }

        /// <summary>
        /// NaN sizes let the host's layout size the control, and the chrome, header and buttons are
        /// removed; with ButtonPanel hidden, changes reach the host only through live
        /// OptionsApplied events.
        /// </summary>
        public void SetInlineMode()
        {
            Width = double.NaN;
            Height = double.NaN;
            MinWidth = 0;
            MinHeight = 0;
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            VerticalAlignment = System.Windows.VerticalAlignment.Top;

            PopupChrome.Width = double.NaN;
            PopupChrome.Height = double.NaN;
            PopupChrome.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            PopupChrome.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            AnimatedPopupBackground.SetIsEnabled(PopupChrome, false);
            PopupChrome.CornerRadius = new CornerRadius(0);
            PopupChrome.BorderThickness = new Thickness(0);
            PopupChrome.Padding = new Thickness(0);
            PopupChrome.Background = Brushes.Transparent;
            PopupChrome.BorderBrush = Brushes.Transparent;

            OptionsHeader.Visibility = System.Windows.Visibility.Collapsed;
            ButtonPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        public void LoadOptions(BatchRenameOptions options)
        {
            // Cloning keeps later edits off the caller's object, and null yields defaults;
            // Normalize runs before display so the controls show corrected values.
            _currentOptions = options?.Clone() ?? new BatchRenameOptions();
            _currentOptions.Normalize();
            ApplyOptionsToUi();
        }

        private void ApplyOptionsToUi()
        {
            _isLoading = true;
            try
            {
                txtNumberStart.Text = _currentOptions.NumberStart.ToString(System.Globalization.CultureInfo.InvariantCulture);
                txtNumberStep.Text = _currentOptions.NumberStep.ToString(System.Globalization.CultureInfo.InvariantCulture);
                txtNumberPadding.Text = _currentOptions.NumberPadding.ToString(System.Globalization.CultureInfo.InvariantCulture);

                chkUseRegex.IsChecked = _currentOptions.UseRegex;
                chkCaseSensitive.IsChecked = _currentOptions.CaseSensitiveFind;
                chkLowercaseExt.IsChecked = _currentOptions.LowercaseExtension;

                // Picks the item whose Value equals CaseTransform exactly, so an unknown value
                // such as "upper" falls back to the first item, "None".
                var items = cbCaseTransform.ItemsSource as List<CaseTransformItem>;
                cbCaseTransform.SelectedItem = items?.Find(item => item.Value == _currentOptions.CaseTransform)
                    ?? (items != null && items.Count > 0 ? items[0] : null);
            }
            finally
            {
                // Resetting in finally means a throwing control cannot leave live updates switched
                // off for good.
                _isLoading = false;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // The final options go out before the close request, so the host has them before the
            // popup is dismissed.
            OptionsApplied?.Invoke(this, new BatchRenameOptionsEventArgs(CollectOptions()));
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            ResetToDefaults();
        }

        /// <summary>Reset the Batch Rename popup back to its built-in defaults and apply them.</summary>
        public void ResetToDefaults()
        {
            // Events stay suppressed while the defaults are shown, so the single ApplyLiveOptions
            // call at the end raises one OptionsApplied with collected, normalized defaults.
            _currentOptions = new BatchRenameOptions();
            ApplyOptionsToUi();
            AnimateOptionsRefresh();
            ApplyLiveOptions();
        }

        private void AttachLiveApplyHandlers()
        {
            txtNumberStart.TextChanged += LiveOption_Changed;
            txtNumberStep.TextChanged += LiveOption_Changed;
            txtNumberPadding.TextChanged += LiveOption_Changed;
            chkUseRegex.Checked += LiveOption_Changed;
            chkUseRegex.Unchecked += LiveOption_Changed;
            chkCaseSensitive.Checked += LiveOption_Changed;
            chkCaseSensitive.Unchecked += LiveOption_Changed;
            chkLowercaseExt.Checked += LiveOption_Changed;
            chkLowercaseExt.Unchecked += LiveOption_Changed;
            cbCaseTransform.SelectionChanged += LiveOption_Changed;
        }

        /// <summary>
        /// Text, check and selection change arguments all derive from RoutedEventArgs, so this one
        /// handler serves every control.
        /// </summary>
        private void LiveOption_Changed(object? sender, RoutedEventArgs e)
        {
            ApplyLiveOptions();
        }

        private void ApplyLiveOptions()
        {
            if (_isLoading)
                return;

            _currentOptions = CollectOptions();
            // Handlers get a clone, so keeping or changing the event's options cannot alter
            // _currentOptions.
            OptionsApplied?.Invoke(this, new BatchRenameOptionsEventArgs(_currentOptions.Clone()));
        }

        private BatchRenameOptions CollectOptions()
        {
            // Blank or non-numeric text falls back to start 1, step 1 and padding 2; for example,
            // "abc" typed as the step gives 1. Normalize then applies whatever limits
            // BatchRenameOptions defines.
            var options = new BatchRenameOptions
            {
                Pattern = _currentOptions.Pattern,
                FindText = _currentOptions.FindText,
                ReplaceText = _currentOptions.ReplaceText,
                NumberStart = ParseInt(txtNumberStart.Text, 1),
                NumberStep = ParseInt(txtNumberStep.Text, 1),
                NumberPadding = ParseInt(txtNumberPadding.Text, 2),
                UseRegex = chkUseRegex.IsChecked == true,
                CaseSensitiveFind = chkCaseSensitive.IsChecked == true
            };

            // No selection yields "None".
            options.CaseTransform = (cbCaseTransform.SelectedItem as CaseTransformItem)?.Value ?? "None";
            options.LowercaseExtension = chkLowercaseExt.IsChecked == true;
            options.Normalize();
            return options;
        }

        /// <summary>
        /// Parses with the invariant culture, allowing a sign and surrounding whitespace; a value
        /// out of int range such as "99999999999" fails to parse and returns the fallback.
        /// </summary>
        private static int ParseInt(string? text, int fallback)
        {
            return int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : fallback;
        }

        private sealed class CaseTransformItem
        {
            public string Value { get; set; } = "None";

            public string Display { get; set; } = string.Empty;

            /// <summary>
            /// Returns the translated label, which the combo box can show as the item's text.
            /// </summary>
            public override string ToString()
            {
                return Display;
            }
        }

        /// <summary>
        /// Dips the options panel to 0.72 opacity and eases it back to 1 over 180 ms. Clearing any
        /// running animation first makes repeated resets restart from 0.72. On completion the
        /// animation is removed and Opacity is set to 1, so later local values are not masked by a
        /// held animation value.
        /// </summary>
        private void AnimateOptionsRefresh()
        {
            if (OptionsContentPanel == null || IsReduceMotionEnabled())
                return;

            OptionsContentPanel.BeginAnimation(OpacityProperty, null);
            OptionsContentPanel.Opacity = 0.72;

            var animation = new DoubleAnimation(0.72, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            animation.Completed += (_, _) =>
            {
                OptionsContentPanel.BeginAnimation(OpacityProperty, null);
                OptionsContentPanel.Opacity = 1;
            };

            OptionsContentPanel.BeginAnimation(OpacityProperty, animation);
        }

        private static bool IsReduceMotionEnabled()
        {
            // Any exception while reading settings counts as reduce motion being off.
            try { return App.CurrentSettings?.ReduceMotion == true; }
            catch { return false; }
        }

        private string T(string key)
        {
            return LocalizationManager.Instance.Translate(key);
        }
    }
}
