/*
 * A WPF user control that edits a working copy of font conversion options and passes a new copy to
 * listeners when it closes. LoadOptions clones the incoming options into _currentOptions and
 * pushes them into the checkboxes, text boxes and slider. The close button reads the controls back
 * through CollectOptionsFromUi, raises OptionsApplied with another clone, and then raises
 * RequestClose in every case. Reset swaps in defaults. The helper methods keep dependent controls
 * in step: the custom save panel fades in or out, the minify option is turned off without JSON
 * logging, and the quality label follows the slider.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Modules;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>
    /// Event args for font conversion options
    /// </summary>
    public class FontConversionOptionsEventArgs : EventArgs
    {
        public FontConversionOptionsEventArgs(FontConversionOptions options)
        {
            Options = options;
        }

        public FontConversionOptions Options { get; }
    }

    /// <summary>
    /// Popup tab for configuring font conversion options
    /// </summary>
    public partial class FontConversionOptionsPopup : UserControl
    {
        public event EventHandler<FontConversionOptionsEventArgs>? OptionsApplied;
        public event EventHandler? RequestClose;

        /// <summary>
        /// Starts as defaults so the controls have values before LoadOptions is called.
        /// CollectOptionsFromUi copies TargetFormat from here, since no control edits that
        /// property.
        /// </summary>
        private FontConversionOptions _currentOptions = new FontConversionOptions();
        /// <summary>
        /// Formats that show the web optimization checkbox. The ignore-case comparer lets
        /// UpdateFormatSupport match "woff" as well as "WOFF".
        /// </summary>
        private readonly HashSet<string> _webFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WOFF", "WOFF2", "EOT"
        };

        public FontConversionOptionsPopup()
        {
            InitializeComponent();

            Loaded += (_, _) =>
            {
                // Exceptions from the expander animations are swallowed so the availability update
                // below still runs.
                try { Selmelia.Utilities.ExpanderAnimations.AttachToDescendants(this); } catch { }
                UpdateFeatureAvailability();
            };

            // Wire up button click events
            btnClose.Click += btnClose_Click;
            btnReset.Click += btnReset_Click;
            btnBrowse.Click += btnBrowse_Click;

            // Wire up checkbox events for enabling/disabling related controls
            chkUseCustomSave.Checked += (_, _) => UpdateCustomSaveState();
            chkUseCustomSave.Unchecked += (_, _) => UpdateCustomSaveState();
            txtCustomSave.TextChanged += txtCustomSave_TextChanged;
            chkJsonLog.Checked += (_, _) => UpdateJsonLoggingState();
            chkJsonLog.Unchecked += (_, _) => UpdateJsonLoggingState();
            sldWoff2Quality.ValueChanged += (_, _) => UpdateQualityLabel();

            // Run once at construction so the panel, the minify checkbox and the label match the
            // starting control state before any event fires.
            UpdateCustomSaveState();
            UpdateJsonLoggingState();
            UpdateQualityLabel();
        }

    // ===== Licensing availability & suffix =====
    private void SetControlAvailability(System.Windows.Controls.Control control, int requiredLevel, string baseContent)
    {
        if (control == null) return;
        // If the license level is below requiredLevel, the control is disabled, dimmed to 0.6,
        // given the requirement suffix and given a tooltip. Otherwise all of these are restored.
        var ok = Selmelia.Utilities.LicenseGuard.GetLevel() >= requiredLevel;
        if (!ok)
        {
            control.IsEnabled = false;
            control.Opacity = 0.6;
            var suffix = Selmelia.Utilities.LicenseTierLocalization.GetRequirementSuffix(requiredLevel);
            // Only content controls get label text. Because the content is rebuilt from
            // baseContent each time, repeated calls never stack the suffix.
            if (control is System.Windows.Controls.ContentControl cc) cc.Content = baseContent + suffix;
            control.ToolTip = Selmelia.Utilities.LicenseTierLocalization.GetRequirementTooltip(requiredLevel);
        }
        else
        {
            control.IsEnabled = true;
            control.Opacity = 1.0;
            if (control is System.Windows.Controls.ContentControl cc) cc.Content = baseContent;
            control.ToolTip = null;
        }
    }

    /// <summary>
    /// Sets IsEnabled on parent and on every visual descendant, walking the visual tree depth first
    /// through recursion.
    /// </summary>
    private void SetChildrenEnabled(DependencyObject parent, bool enabled)
    {
        if (parent == null) return;
        if (parent is System.Windows.UIElement el) el.IsEnabled = enabled;
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            SetChildrenEnabled(child, enabled);
        }
    }

    /// <summary>
    /// Runs on Loaded. The strings passed here replace whatever content the checkboxes had.
    /// </summary>
    private void UpdateFeatureAvailability()
    {
        SetControlAvailability(chkVerboseLogs, 0, "Enable verbose logging");
        SetControlAvailability(chkRecursiveScan, 0, "Recursive scan");
        SetControlAvailability(chkJsonLog, 0, "Emit JSON log file");
        SetControlAvailability(chkJsonMinify, 0, "Minify JSON output");
    }

        /// <summary>
        /// Load options into UI controls
        /// </summary>
        public void LoadOptions(FontConversionOptions options)
        {
            // Cloning keeps edits in the popup from touching the caller's object. A null argument
            // falls back to defaults.
            _currentOptions = options != null ? Clone(options) : new FontConversionOptions();
            ApplyOptionsToUi();
        }

        private void ApplyOptionsToUi()
        {
            chkOptimizeForWeb.IsChecked = _currentOptions.OptimizeForWeb;
            chkReplaceOriginal.IsChecked = _currentOptions.ReplaceOriginal;
            chkUseCustomSave.IsChecked = _currentOptions.UseCustomSaveDirectory;
            txtCustomSave.Text = _currentOptions.CustomSaveDirectory ?? string.Empty;
            chkVerboseLogs.IsChecked = _currentOptions.EnableVerboseLogging;
            chkJsonLog.IsChecked = _currentOptions.EmitJsonLog;
            chkJsonMinify.IsChecked = _currentOptions.MinifyJsonLog;
            chkRecursiveScan.IsChecked = _currentOptions.RecursiveScan;
            // Zero or negative counts display as "0", which is also what GetValidatedThreadCount
            // returns for such input.
            txtThreadCount.Text = _currentOptions.ThreadCount > 0
                ? _currentOptions.ThreadCount.ToString(CultureInfo.InvariantCulture)
                : "0";
            // Clamped to 0..11, so a stored value of 15 loads as 11 and -2 loads as 0.
            sldWoff2Quality.Value = Math.Clamp(_currentOptions.Woff2Quality, 0, 11);

            // Setting IsChecked above only raises Checked or Unchecked when the value actually
            // changes, so these explicit calls cover the unchanged case.
            UpdateCustomSaveState();
            UpdateJsonLoggingState();
            UpdateQualityLabel();
        }

        private void SetControlVisibility(string controlName, bool isVisible)
        {
            // Looks up the element by its XAML name. Names that are not found, or that are not UI
            // elements, are ignored.
            if (FindName(controlName) is UIElement element)
            {
                element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A null or blank format leaves visibility as it is. For example, "woff2" shows the
        /// optimize checkbox, the slider and the quality label, while "TTF" collapses all three.
        /// </summary>
        public void UpdateFormatSupport(string? outputFormat)
        {
            if (string.IsNullOrWhiteSpace(outputFormat))
            {
                return;
            }

            var supportsWeb = _webFormats.Contains(outputFormat);
            var isWoff2 = outputFormat.Equals("WOFF2", StringComparison.OrdinalIgnoreCase);

            SetControlVisibility("chkOptimizeForWeb", supportsWeb);
            SetControlVisibility("sldWoff2Quality", isWoff2);
            SetControlVisibility("txtQualityValue", isWoff2);
        }

        private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Double-check that custom save is properly enabled/disabled before collecting options
            if (string.IsNullOrWhiteSpace(txtCustomSave.Text))
            {
                // Unchecking here raises Unchecked, which hides the custom save panel before the
                // options are read.
                chkUseCustomSave.IsChecked = false;
            }

            try
            {
                // The collected result becomes the working copy. Listeners get a separate clone,
                // so later edits in the popup do not reach them.
                _currentOptions = CollectOptionsFromUi();
                OptionsApplied?.Invoke(this, new FontConversionOptionsEventArgs(Clone(_currentOptions)));
            }
            catch (Exception)
            {
            }
            finally
            {
                // Because this sits in finally, the popup asks to close even when collecting the
                // options or an OptionsApplied handler throws. The exception itself is discarded.
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
        }

        private void btnReset_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Defaults replace the whole working copy, TargetFormat included. Nothing is raised
            // until Close.
            _currentOptions = new FontConversionOptions();
            ApplyOptionsToUi();
        }

        private void btnBrowse_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Opens the Windows Forms folder dialog. Any exception from showing it is
                // swallowed.
                var folderDialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Select custom font output folder"
                };

                using (var dialog = folderDialog)
                {
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        txtCustomSave.Text = dialog.SelectedPath;
                        // Ensure the checkbox is checked when a path is successfully selected
                        if (chkUseCustomSave.IsChecked != true)
                        {
                            chkUseCustomSave.IsChecked = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private FontConversionOptions CollectOptionsFromUi()
        {
            // Builds a new object from control state. A null IsChecked counts as false, the path
            // is trimmed, the thread count is validated, and the slider value is rounded, so 7.6
            // becomes 8.
            return new FontConversionOptions
            {
                TargetFormat = _currentOptions.TargetFormat,
                OptimizeForWeb = chkOptimizeForWeb.IsChecked == true,
                ReplaceOriginal = chkReplaceOriginal.IsChecked == true,
                UseCustomSaveDirectory = chkUseCustomSave.IsChecked == true,
                CustomSaveDirectory = (txtCustomSave.Text ?? string.Empty).Trim(),
                EnableVerboseLogging = chkVerboseLogs.IsChecked == true,
                EmitJsonLog = chkJsonLog.IsChecked == true,
                MinifyJsonLog = chkJsonMinify.IsChecked == true,
                RecursiveScan = chkRecursiveScan.IsChecked == true,
                ThreadCount = GetValidatedThreadCount(txtThreadCount.Text),
                Woff2Quality = (int)Math.Round(sldWoff2Quality.Value)
            };
        }

        /// <summary>
        /// Copies the options property by property. Any property not listed here takes its default
        /// value in the copy.
        /// </summary>
        private static FontConversionOptions Clone(FontConversionOptions options)
        {
            return new FontConversionOptions
            {
                TargetFormat = options.TargetFormat,
                OptimizeForWeb = options.OptimizeForWeb,
                ReplaceOriginal = options.ReplaceOriginal,
                UseCustomSaveDirectory = options.UseCustomSaveDirectory,
                CustomSaveDirectory = options.CustomSaveDirectory,
                EnableVerboseLogging = options.EnableVerboseLogging,
                EmitJsonLog = options.EmitJsonLog,
                MinifyJsonLog = options.MinifyJsonLog,
                RecursiveScan = options.RecursiveScan,
                ThreadCount = options.ThreadCount,
                Woff2Quality = options.Woff2Quality
            };
        }

        private void txtCustomSave_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
        }

        private void UpdateCustomSaveState()
        {
            var useCustom = chkUseCustomSave.IsChecked == true;

            // Settings are loaded on every call, so the current ReduceMotion and AnimationSpeed
            // values apply. A missing speed, or one outside the open range 0 to 10, falls back to
            // 1.0. With a speed of 2.0, the fade-in takes 400 ms and the fade-out 300 ms.
            var loadedSettings = Selmelia.Utilities.UserSettings.LoadSettings();
            var reduceMotion = loadedSettings?.ReduceMotion ?? false;
            var sliderValue = loadedSettings?.AnimationSpeed;
            var animationSpeed = (sliderValue.HasValue && sliderValue.Value > 0 && sliderValue.Value < 10)
                ? sliderValue.Value
                : 1.0;

            if (useCustom)
            {
                spCustomSave.Visibility = System.Windows.Visibility.Visible;
                if (reduceMotion)
                {
                    spCustomSave.Opacity = 1.0;
                }
                else
                {
                    var opacityAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0.0,
                        To = 1.0,
                        Duration = TimeSpan.FromMilliseconds(200 * animationSpeed),
                        EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                        {
                            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                        }
                    };
                    // The animation starts from 0 each time, so the panel fades in again even if
                    // it was already visible.
                    spCustomSave.BeginAnimation(System.Windows.UIElement.OpacityProperty, opacityAnimation);
                }
            }
            else
            {
                if (reduceMotion)
                {
                    spCustomSave.Opacity = 0.0;
                    spCustomSave.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    var opacityAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1.0,
                        To = 0.0,
                        Duration = TimeSpan.FromMilliseconds(150 * animationSpeed),
                        EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                        {
                            EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
                        }
                    };
                    // Visibility collapses only once the fade-out finishes, so the panel stays
                    // visible while it fades.
                    opacityAnimation.Completed += (s, e) =>
                    {
                        spCustomSave.Visibility = System.Windows.Visibility.Collapsed;
                    };
                    spCustomSave.BeginAnimation(System.Windows.UIElement.OpacityProperty, opacityAnimation);
                }
            }
        }

        private void UpdateJsonLoggingState()
        {
            var emitJsonLog = chkJsonLog.IsChecked == true;

            // Minify only applies when JSON logging is on. With logging off, the checkbox is
            // disabled, dimmed and unchecked, and turning logging back on does not restore the
            // earlier minify choice.
            chkJsonMinify.IsEnabled = emitJsonLog;
            chkJsonMinify.Opacity = emitJsonLog ? 1.0 : 0.5;
            if (!emitJsonLog)
            {
                chkJsonMinify.IsChecked = false;
            }
        }

        private void UpdateQualityLabel()
        {
            // Rounds the same way CollectOptionsFromUi does, so the label shows the value that
            // will be saved.
            txtQualityValue.Text = ((int)Math.Round(sldWoff2Quality.Value)).ToString(CultureInfo.InvariantCulture);
        }

        private static int GetValidatedThreadCount(string rawValue)
        {
            // Parses an invariant-culture integer. Non-numeric, zero or negative input gives 0,
            // and values above 64 are capped, so "100" becomes 64 and "8" stays 8.
            if (int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                && parsed > 0)
            {
                return Math.Min(parsed, 64);
            }

            return 0;
        }
    }
}
