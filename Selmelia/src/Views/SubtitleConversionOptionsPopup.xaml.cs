/*
 * Lets the user edit a private copy of subtitle conversion options. LoadOptions clones the
 * caller's options into _options and fills the checkboxes, text boxes and encoding combo from it.
 * Close reads the controls back into _options, raises OptionsApplied with a fresh clone, then
 * raises RequestClose. Reset swaps in defaults and raises only OptionsApplied. The
 * custom-directory checkbox enables the path box and browse button, prefills the path from user
 * settings and fades the path panel. License gating is applied to the three cleanup checkboxes,
 * and the timing controls are reset to their base text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Globalization;
using Selmelia.Modules;
using Selmelia.Utilities;
using WinForms = System.Windows.Forms;

namespace Selmelia.Views
{
    public partial class SubtitleConversionOptionsPopup : UserControl
    {
        /// <summary>
        /// Raised by both close and reset, each time with a new clone, so a handler that changes
        /// its copy does not change _options.
        /// </summary>
        public event EventHandler<SubtitleConversionOptionsEventArgs>? OptionsApplied;
        /// <summary>
        /// Raised only from SaveAndClose, after OptionsApplied; the control never hides itself.
        /// </summary>
        public event EventHandler? RequestClose;

        /// <summary>
        /// Working copy: LoadOptions and reset replace it, and UpdateOptionsFromUi changes it in
        /// place.
        /// </summary>
        private SubtitleConversionOptions _options = new();
        /// <summary>
        /// The comparer ignores case, so "srt" matches "SRT" in UpdateFormatSupport.
        /// </summary>
        private readonly HashSet<string> _formatsWithStyling = new(StringComparer.OrdinalIgnoreCase)
        {
            "SSA",
            "ASS",
            "TTML",
            "VTT",
            "WebVTT",
            "SRT"
        };
        private TextBlock? _timingHeaderText;
        private TextBlock? _timeShiftLabelText;
        /// <summary>
        /// Captured once in the constructor from the markup so that UpdateTimingLock can put the
        /// original labels back.
        /// </summary>
        private string _timingHeaderBase = string.Empty;
        private string _timeShiftLabelBase = string.Empty;
        private string _cleanupHeaderBase = string.Empty;
        /// <summary>
        /// Found by name, so it is null when no such element exists; every use checks for null.
        /// </summary>
        private CheckBox? _replaceOriginalCheckBox;

        public SubtitleConversionOptionsPopup()
        {
            InitializeComponent();
            _timingHeaderText = FindName("txtTimingHeader") as TextBlock;
            _timeShiftLabelText = FindName("txtTimeShiftLabel") as TextBlock;
            _replaceOriginalCheckBox = FindName("chkReplaceOriginal") as CheckBox;
            // The fallback text applies when the named element is missing or its text is null.
            _timingHeaderBase = _timingHeaderText?.Text ?? "Timing";
            _timeShiftLabelBase = _timeShiftLabelText?.Text ?? "Shift (seconds):";
            string? cleanupBase = (FindName("expCleanup") as Expander)?.Header as string;
            _cleanupHeaderBase = cleanupBase ?? "Cleanup";
            // Expander animations are attached once the control has loaded, when its descendants
            // exist; any exception is swallowed so loading still finishes.
            Loaded += (_, _) => { try { Utilities.ExpanderAnimations.AttachToDescendants(this); } catch { } };
            btnClose.Click += btnClose_Click;
            btnReset.Click += btnReset_Click;
            btnBrowse.Click += btnBrowse_Click;
            chkCustomDirectory.Checked += ToggleCustomDirectory;
            chkCustomDirectory.Unchecked += ToggleCustomDirectory;
            txtCustomDirectory.TextChanged += txtCustomDirectory_TextChanged;
            // Applies license gating before any options are loaded.
            UpdateFeatureAvailability();
        }

        public void LoadOptions(SubtitleConversionOptions? options)
        {
            // Cloning keeps edits off the caller's object until they are applied; null gives
            // default options.
            _options = options != null ? Clone(options) : new SubtitleConversionOptions();
            ApplyOptionsToUi();
        }

        /// <summary>
        /// Copies property by property, so a property missing here is reset to its default on every
        /// load, reset and apply.
        /// </summary>
        private static SubtitleConversionOptions Clone(SubtitleConversionOptions options)
            => new()
            {
                TargetFormat = options.TargetFormat,
                ReplaceOriginal = options.ReplaceOriginal,
                UseCustomSaveDirectory = options.UseCustomSaveDirectory,
                CustomSaveDirectory = options.CustomSaveDirectory,
                OutputEncoding = options.OutputEncoding,
                NormalizeTimings = options.NormalizeTimings,
                MergeOverlapping = options.MergeOverlapping,
                StripFormatting = options.StripFormatting,
                RemoveHearingImpairedText = options.RemoveHearingImpairedText,
                CapitalizeSentences = options.CapitalizeSentences,
                TimeShiftSeconds = options.TimeShiftSeconds
            };

        private void ApplyOptionsToUi()
        {
            chkNormalize.IsChecked = _options.NormalizeTimings;
            chkMerge.IsChecked = _options.MergeOverlapping;
            chkStripFormatting.IsChecked = _options.StripFormatting;
            chkRemoveCaptions.IsChecked = _options.RemoveHearingImpairedText;
            chkCapitalize.IsChecked = _options.CapitalizeSentences;
            if (_replaceOriginalCheckBox != null)
            {
                _replaceOriginalCheckBox.IsChecked = _options.ReplaceOriginal;
            }
            chkCustomDirectory.IsChecked = _options.UseCustomSaveDirectory;
            txtCustomDirectory.Text = _options.CustomSaveDirectory ?? string.Empty;
            // Uses the current culture, which ParseTimeShift tries first; "0.##" keeps at most two
            // decimals, e.g. 3 shows as "3" and 1.234 as "1.23".
            txtTimeShift.Text = _options.TimeShiftSeconds.ToString("0.##");
            if (cbEncoding != null)
            {
                // A blank encoding is shown as "utf-8".
                cbEncoding.SelectedValue = string.IsNullOrWhiteSpace(_options.OutputEncoding)
                    ? "utf-8"
                    : _options.OutputEncoding;
            }

            // Called directly with null arguments, which the handler ignores, to sync enablement,
            // path prefill and panel visibility with the loaded checkbox.
            ToggleCustomDirectory(null!, null!);
            // May uncheck cleanup options that were just loaded if the license level is too low
            // for them.
            UpdateFeatureAvailability();
        }

        /// <summary>
        /// Does nothing if the name is not found or is not a UIElement.
        /// </summary>
        private void SetControlVisibility(string controlName, bool isVisible)
        {
            if (FindName(controlName) is UIElement element)
            {
                element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A blank format leaves visibility as it is; a format outside the set collapses the
        /// strip-formatting box, though its checked state is still saved.
        /// </summary>
        public void UpdateFormatSupport(string outputFormat)
        {
            if (string.IsNullOrWhiteSpace(outputFormat))
            {
                return;
            }

            bool supportsStyling = _formatsWithStyling.Contains(outputFormat);
            SetControlVisibility("chkStripFormatting", supportsStyling);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Turns off a custom directory that has no path; unchecking raises Unchecked, so
            // ToggleCustomDirectory runs before the save.
            if (string.IsNullOrWhiteSpace(txtCustomDirectory.Text))
            {
                chkCustomDirectory.IsChecked = false;
            }

            SaveAndClose();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            _options = new SubtitleConversionOptions();
            ApplyOptionsToUi();
            // Defaults take effect at once through OptionsApplied, but the popup stays open.
            OptionsApplied?.Invoke(this, new SubtitleConversionOptionsEventArgs(Clone(_options)));
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is disposed on exit; if it is cancelled, the path stays unchanged.
            using var dialog = new WinForms.FolderBrowserDialog();
            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                txtCustomDirectory.Text = dialog.SelectedPath;
            }
        }

        private void ToggleCustomDirectory(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) state counts as off.
            bool useCustom = chkCustomDirectory.IsChecked ?? false;
            // When the option is enabled with an empty path, the default from user settings is
            // copied in; a failure to load settings is ignored and the box stays empty.
            if (useCustom && string.IsNullOrWhiteSpace(txtCustomDirectory.Text))
            {
                try
                {
                    var s = UserSettings.LoadSettings();
                    if (!string.IsNullOrWhiteSpace(s.DefaultCustomSaveDirectory))
                    {
                        txtCustomDirectory.Text = s.DefaultCustomSaveDirectory;
                    }
                }
                catch { }
            }
            txtCustomDirectory.IsEnabled = useCustom;
            btnBrowse.IsEnabled = useCustom;
            UpdateCustomSaveState();
        }

        private void txtCustomDirectory_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void UpdateCustomSaveState()
        {
            bool showChildren = chkCustomDirectory.IsChecked == true;
            // Settings are reloaded on every toggle to choose between a fade and an instant
            // change.
            var s = UserSettings.LoadSettings();
            bool reduce = s?.ReduceMotion ?? false;
            double factor = 1.0;
            // Only a speed strictly between 0 and 10 scales the fades; e.g. 2 gives a 400 ms
            // fade-in and a 300 ms fade-out, while any other value keeps 1.
            if (s?.AnimationSpeed is double rv && rv > 0 && rv < 10)
            {
                factor = s.AnimationSpeed;
            }
            else
            {
                factor = 1.0;
            }
            if (showChildren)
            {
                spCustomDirectory.Visibility = Visibility.Visible;
                if (!reduce)
                {
                    var fade = new DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200 * factor),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    spCustomDirectory.BeginAnimation(OpacityProperty, fade);
                }
                else
                {
                    // Clears any held animation first, because an animated Opacity would otherwise
                    // take precedence over the local value set next.
                    spCustomDirectory.BeginAnimation(OpacityProperty, null);
                    spCustomDirectory.Opacity = 1;
                }
            }
            else
            {
                if (!reduce)
                {
                    var fade = new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(150 * factor),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };
                    // The panel is collapsed only when the fade ends, so it stays visible while
                    // fading out.
                    fade.Completed += (s, e) =>
                    {
                        spCustomDirectory.Visibility = Visibility.Collapsed;
                    };
                    spCustomDirectory.BeginAnimation(OpacityProperty, fade);
                }
                else
                {
                    spCustomDirectory.Opacity = 0;
                    spCustomDirectory.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Order matters: controls are copied into _options before the event, and closing comes
        /// last.
        /// </summary>
        private void SaveAndClose()
        {
            UpdateOptionsFromUi();
            OptionsApplied?.Invoke(this, new SubtitleConversionOptionsEventArgs(Clone(_options)));
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateOptionsFromUi()
        {
            _options.NormalizeTimings = chkNormalize.IsChecked ?? false;
            _options.MergeOverlapping = chkMerge.IsChecked ?? false;
            _options.StripFormatting = chkStripFormatting.IsChecked ?? false;
            _options.RemoveHearingImpairedText = chkRemoveCaptions.IsChecked ?? false;
            _options.CapitalizeSentences = chkCapitalize.IsChecked ?? false;
            _options.ReplaceOriginal = _replaceOriginalCheckBox?.IsChecked ?? false;
            _options.UseCustomSaveDirectory = chkCustomDirectory.IsChecked ?? false;
            _options.CustomSaveDirectory = txtCustomDirectory.Text ?? string.Empty;
            // Text that cannot be parsed is saved as 0.
            _options.TimeShiftSeconds = ParseTimeShift(txtTimeShift.Text);
            // A missing combo or a non-string selection saves "utf-8".
            _options.OutputEncoding = (cbEncoding?.SelectedValue as string) ?? "utf-8";
        }

        /// <summary>
        /// Tries the current culture, then the invariant culture; under a comma-decimal culture
        /// "1,5" and "1.5" both give 1.5, because Float does not allow group separators. Text
        /// neither culture accepts gives 0.
        /// </summary>
        private static double ParseTimeShift(string input)
        {
            if (double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out var value))
            {
                return value;
            }

            if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return 0;
        }

        private string T(string key) => LocalizationManager.Instance.Translate(key);

        private void UpdateFeatureAvailability()
        {
            // Returns early while the checkbox field is still null.
            if (chkStripFormatting == null)
            {
                return;
            }
            // The translated label replaces the checkbox content whether the control ends up
            // locked or unlocked.
            SetControlAvailability(chkStripFormatting, 0, T("Strip styling tags"));
            SetControlAvailability(chkRemoveCaptions, 0, T("Remove hearing-impaired cues"));
            SetControlAvailability(chkCapitalize, 0, T("Capitalize sentences"));
            UpdateCleanupHeaderState();
            UpdateTimingLock();
        }

        private void UpdateCleanupHeaderState()
        {
            _ = FindName("expCleanup") as Expander;
        }

        private void SetChildrenEnabled(DependencyObject parent, bool enabled)
        {
            if (parent == null) return;
            if (parent is UIElement fe) fe.IsEnabled = enabled;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                SetChildrenEnabled(child, enabled);
            }
        }

        /// <summary>
        /// Always restores the unlocked state: base labels, full opacity, no tooltips and an
        /// editable time-shift box.
        /// </summary>
        private void UpdateTimingLock()
        {
            if (_timingHeaderText != null)
            {
                _timingHeaderText.Text = _timingHeaderBase;
                _timingHeaderText.Opacity = 1;
                _timingHeaderText.ToolTip = null;
            }
            if (_timeShiftLabelText != null)
            {
                _timeShiftLabelText.Text = _timeShiftLabelBase;
                _timeShiftLabelText.Opacity = 1;
            }
            if (txtTimeShift != null)
            {
                txtTimeShift.IsEnabled = true;
                txtTimeShift.Opacity = 1;
                txtTimeShift.ToolTip = null;
            }
        }

        /// <summary>
        /// When the license level is below requiredLevel, the control is disabled, dimmed to 0.6,
        /// given a requirement suffix and tooltip, and unchecked so a locked feature is not saved
        /// as on; otherwise all of this is undone.
        /// </summary>
        private void SetControlAvailability(Control control, int requiredLevel, string baseContent)
        {
            if (control == null)
            {
                return;
            }

            if (LicenseGuard.GetLevel() < requiredLevel)
            {
                control.IsEnabled = false;
                control.Opacity = 0.6;
                if (control is ContentControl cc)
                {
                    cc.Content = baseContent + LicenseTierLocalization.GetRequirementSuffix(requiredLevel);
                }
                control.ToolTip = LicenseTierLocalization.GetRequirementTooltip(requiredLevel);
                if (control is CheckBox cb && cb.IsChecked == true)
                {
                    cb.IsChecked = false;
                }
            }
            else
            {
                control.IsEnabled = true;
                control.Opacity = 1.0;
                if (control is ContentControl cc)
                {
                    cc.Content = baseContent;
                }
                control.ToolTip = null;
            }
        }
    }
}
