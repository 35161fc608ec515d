/*
 * Lets the user edit a VideoConversionOptions object through the controls of this WPF user control
 * and hands the result back. LoadOptions copies an options object into the controls while
 * _isInitializing is set, so their change handlers stay quiet. After that, almost every user edit
 * calls SaveCurrentOptions, which reads the controls back into _currentOptions, writes them to
 * user settings and raises OptionsApplied. On Loaded the control sets up its parent Popup, caches
 * tagged section headings and applies license-tier gating, which disables items, appends
 * requirement suffixes and sets tooltips. UpdateFormatSupport shows or hides option groups
 * according to format sets kept in fields. Custom compression and target-size mode exclude each
 * other and lock the quality presets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;
using System.Windows.Controls.Primitives;

namespace Selmelia.Views
{
    /// <summary>
    /// Allows selection of video compression levels
    /// </summary>
    public partial class VideoConversionOptionsPopup : UserControl
    {
        /// <summary>
        /// Raised at the end of each SaveCurrentOptions call, after the options have been written
        /// to user settings. The event args carry _currentOptions, so subscribers receive the
        /// complete current state and not only the field that changed.
        /// </summary>
        public event EventHandler<VideoConversionOptionsEventArgs> OptionsApplied;
        /// <summary>
        /// Set by LoadOptions, where null becomes a default instance, replaced with defaults by
        /// btnReset_Click, and created on demand by SaveCurrentOptions if still null. The Loaded
        /// handler refills the advanced fields from it only when it is non-null.
        /// </summary>
        private VideoConversionOptions _currentOptions;
        /// <summary>
        /// True while LoadOptions or btnReset_Click assign control values in code. The change
        /// handlers check it so that these assignments do not each cause a save, a settings write
        /// and an OptionsApplied event. Both methods clear it in a finally block.
        /// </summary>
        private bool _isInitializing = false;
        /// <summary>
        /// Maps the section name taken from a heading's Tag (the part before '|') to that heading
        /// and its resource key. Lookups ignore case. CacheSectionLabels fills it and
        /// UpdateSectionHeader reads it.
        /// </summary>
        private readonly Dictionary<string, SectionLabelInfo> _sectionLabels = new Dictionary<string, SectionLabelInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the suffix-free text of each control passed to SetControlAvailability. Later calls
        /// rebuild the content from this text, so license suffixes are not appended again on every
        /// refresh.
        /// </summary>
        private readonly Dictionary<Control, string> _controlBaseContent = new Dictionary<Control, string>();
        /// <summary>
        /// Output formats, compared without regard to case, for which UpdateFormatSupport shows the
        /// custom compression, target-size and quality preset controls.
        /// </summary>
        private readonly HashSet<string> _compressionFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MP4", "AVI", "MKV", "WEBM", "MOV", "FLV", "WMV", "MPEG", "M4V", "MPG", "3GP", "OGV", "TS", "ASF", "VOB", "MPEG2", "DIVX", "RMVB", "F4V", "MTS", "M2TS", "RM", "OGM", "DV", "3G2", "MJPEG", "GIF", "WEBP", "APNG"
        };
        /// <summary>
        /// Formats for which UpdateFormatSupport shows the fast-start checkbox.
        /// </summary>
        private readonly HashSet<string> _formatsWithFastStart = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MP4", "MOV", "M4V", "3GP"
        };
        /// <summary>
        /// Formats for which UpdateFormatSupport shows the preserve-metadata checkbox.
        /// </summary>
        private readonly HashSet<string> _formatsWithMetadata = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MP4", "MKV", "AVI", "MOV", "WEBM", "FLV", "WMV", "M4V", "3GP", "OGV", "MPG", "MPEG", "TS", "MTS", "M2TS", "ASF", "VOB", "DIVX", "OGM", "RMVB", "F4V", "RM"
        };
        /// <summary>
        /// Formats for which UpdateFormatSupport shows the two-pass checkbox. It lists the same
        /// entries as _formatsWithCodecChoice.
        /// </summary>
        private readonly HashSet<string> _formatsWithTwoPass = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MP4", "MKV", "AVI", "MOV", "WEBM", "FLV", "WMV", "M4V", "3GP", "OGV", "MPG", "MPEG", "TS", "MTS", "M2TS", "ProRes", "DNxHD", "DNxHR", "XAVC", "ASF", "VOB", "MPEG2", "DIVX", "RMVB", "F4V", "RM", "OGM", "DV", "3G2", "MJPEG", "AMV", "Y4M", "ROQ", "SMK", "IVF", "M2T"
        };
        /// <summary>
        /// Formats for which UpdateFormatSupport shows the video and audio codec combo boxes and
        /// the expander whose header contains "Advanced".
        /// </summary>
        private readonly HashSet<string> _formatsWithCodecChoice = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MP4", "MKV", "AVI", "MOV", "WEBM", "FLV", "WMV", "M4V", "3GP", "OGV", "MPG", "MPEG", "TS", "MTS", "M2TS", "ProRes", "DNxHD", "DNxHR", "XAVC", "ASF", "VOB", "MPEG2", "DIVX", "RMVB", "F4V", "RM", "OGM", "DV", "3G2", "MJPEG", "AMV", "Y4M", "ROQ", "SMK", "IVF", "M2T"
        };

        /// <summary>
        /// Subscribes the change handlers and the Loaded handlers. The control values themselves
        /// come later, from LoadOptions and from the Loaded handler.
        /// </summary>
        public VideoConversionOptionsPopup()
        {
            // Must run first, because it creates the named controls that the subscriptions below
            // dereference.
            InitializeComponent();

            // Resolution has a named handler because a change there also shows or hides the custom
            // size grid and replays the enclosing expander's animation before saving.
            cbResolution.SelectionChanged += CbResolution_SelectionChanged;
            // Only Checked is handled for the quality radio buttons. Choosing another button
            // checks it, so each switch gives a single save and not one for the button losing its
            // check as well.
            rbQualityLow.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            rbQualityMedium.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            rbQualityHigh.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            // Every selection change rebuilds all options from the controls, not only the changed
            // field, and then persists and raises OptionsApplied. This applies to each of the
            // combo box handlers below.
            cbVideoCodec.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            cbAudioCodec.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            cbFrameRate.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            cbPixelFormat.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            cbNvencPreset.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            cbNvencTune.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            cbAudioChannels.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            cbSampleRate.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            
            // These three controls are looked up by name and subscribed only when the lookup
            // returns the expected type. SaveCurrentOptions and LoadOptions still use the
            // cbRotation, chkMirrorH and chkMirrorV fields directly.
            if (this.FindName("cbRotation") is ComboBox cbRotation) cbRotation.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (this.FindName("chkMirrorH") is CheckBox chkMirrorH) chkMirrorH.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (this.FindName("chkMirrorV") is CheckBox chkMirrorV) chkMirrorV.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            // Checkboxes use Click, which is raised by user toggling and not when code assigns
            // IsChecked. The _isInitializing check is kept anyway.
            chkFastStart.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkPreserveMetadata.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkTwoPass.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkCopyVideo.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkCopyAudio.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            // TextChanged fires on every keystroke, so typing a value saves once per character.
            // Text that does not parse as an integer leaves the earlier stored value in place,
            // because SaveCurrentOptions uses TryParse.
            txtCRF.TextChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            txtCQ.TextChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            txtGop.TextChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            // The exclusivity update runs even during initialization, so the enabled states of the
            // presets and of the target-size box follow the new check state before any save.
            chkUseCustomCompression.Click += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) SaveCurrentOptions(); };
            // The label is refreshed even during initialization. The cast truncates the value, so
            // a slider value of 42.7 shows "42%".
            sldCompressionLevel.ValueChanged += (s, e) => { lblCompressionLevel.Text = $"{(int)sldCompressionLevel.Value}%"; if (!_isInitializing) SaveCurrentOptions(); };
            chkOptimizeTargetSize.Click += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) SaveCurrentOptions(); };
            txtTargetSizeKB.TextChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            cbTargetSizeUnit.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkTargetAllowResize.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkDeinterlace.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkDenoise.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            cbGifDithering.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            txtGifMaxColors.TextChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            txtGifLoop.TextChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            cbGifFrameRate.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            txtApngLoopCount.TextChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            cbVideoUpscaleModel.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            sliderBrightness.ValueChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            sliderContrast.ValueChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            sliderSaturation.ValueChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            // This handler calls SaveCurrentOptions without checking _isInitializing. Click is not
            // raised by code assigning IsChecked.
            chkReplaceOriginalPopup.Click += (s, e) =>
            {
                SaveCurrentOptions();
            };

            // When the box becomes checked with an empty path, the path is filled from the stored
            // default directory, if one is set, before the panel is shown.
            chkCustomSave.Checked += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtCustomSaveDirectory.Text))
                {
                    // Errors while loading settings are ignored, which leaves the path empty.
                    try
                    {
                        var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                        if (!string.IsNullOrWhiteSpace(settings.DefaultCustomSaveDirectory))
                        {
                            txtCustomSaveDirectory.Text = settings.DefaultCustomSaveDirectory;
                        }
                    }
                    catch { }
                }

                // Shows the directory panel and fades it in, or sets it visible at once when
                // motion is reduced.
                UpdateCustomSaveState();

                if (!_isInitializing)
                {
                    SaveCurrentOptions();
                }
            };

            // Fades the directory panel out and collapses it. The path text itself is kept.
            chkCustomSave.Unchecked += (s, e) =>
            {
                UpdateCustomSaveState();

                if (!_isInitializing)
                {
                    SaveCurrentOptions();
                }
            };

            // Clearing the path text unchecks chkCustomSave, and that runs the Unchecked handler
            // above.
            txtCustomSaveDirectory.TextChanged += txtCustomSaveDirectory_TextChanged;

            // Loaded handlers run in the order they were added: Popup setup, heading cache and
            // license gating first, then expander animations, then exclusivity.
            Loaded += VideoConversionOptionsPopup_Loaded;

            // Exceptions from attaching the expander animations are swallowed, so the popup still
            // loads without them.
            Loaded += (s, e) =>
            {
                try
                {
                    Selmelia.Utilities.ExpanderAnimations.AttachToDescendants(this);
                }
                catch { }
            };

            // Runs after VideoConversionOptions Popup_Loaded, so the enabled state set here for
            // chkOptimizeTargetSize replaces the one that UpdateFeatureAvailability gave it.
            Loaded += (s, e) =>
            {
                // Apply initial radio/checkbox enabled state after template loads
                UpdateCompressionOptimizeExclusivity();
            };
        }

        /// <summary>
        /// Handler for the Loaded event to ensure proper Popup initialization
        /// </summary>
        private void VideoConversionOptionsPopup_Loaded(object sender, RoutedEventArgs e)
        {
            // Configure the parent Popup if available
            if (Parent is System.Windows.Controls.Primitives.Popup popup)
            {
                // StaysOpen keeps the Popup open when the user clicks outside it. btnClose_Click
                // closes it by setting IsOpen to false.
                popup.StaysOpen = true;
                // Window.GetWindow returns null when the control is not inside a window.
                popup.PlacementTarget = Window.GetWindow(this);
                popup.Placement = PlacementMode.Center; // Center over the owning window
            }

            // Runs before UpdateFeatureAvailability, because UpdateSectionHeader reads from
            // _sectionLabels, and the headings can only be found once the visual tree exists at
            // Loaded.
            CacheSectionLabels();
            UpdateFeatureAvailability();
            
            // Load values from LoadOptions if available
            if (_currentOptions != null)
            {
                chkReplaceOriginalPopup.IsChecked = _currentOptions.ReplaceOriginal;
                chkCustomSave.IsChecked = _currentOptions.UseCustomSaveDirectory;
                txtCustomSaveDirectory.Text = _currentOptions.CustomSaveDirectory ?? string.Empty;
                chkCopyVideo.IsChecked = _currentOptions.CopyVideo;
                chkCopyAudio.IsChecked = _currentOptions.CopyAudio;
                txtCRF.Text = _currentOptions.CRF.ToString();
                txtCQ.Text = _currentOptions.CQ.ToString();
                txtGop.Text = _currentOptions.GopSize.ToString();

                // Helper logic to select items in combo boxes based on inner Content
                string pxFmt = string.IsNullOrWhiteSpace(_currentOptions.PixelFormat) ? "Automatic" : _currentOptions.PixelFormat;
                // A blank pixel format maps to the "Automatic" item. SaveCurrentOptions stores
                // "Automatic" back as an empty string.
                SelectComboItemByContent(cbPixelFormat, pxFmt);

                string preset = string.IsNullOrEmpty(_currentOptions.NvencPreset) ? "Automatic" : _currentOptions.NvencPreset;
                SelectComboItemByContent(cbNvencPreset, preset);

                string tune = string.IsNullOrEmpty(_currentOptions.NvencTune) ? "Automatic" : _currentOptions.NvencTune;
                SelectComboItemByContent(cbNvencTune, tune);

                // SelectAudioChannels turns the stored count into the matching item text.
                SelectAudioChannels(_currentOptions.AudioChannels);

                // 0 means keep the source rate and selects "Original". Any other rate, for example
                // 48000, is matched as the text "48000".
                string rate = _currentOptions.AudioSampleRate == 0 ? "Original" : _currentOptions.AudioSampleRate.ToString();
                SelectComboItemByContent(cbSampleRate, rate);
            }
        }

        /// <summary>
        /// Helper to select a combo box item by matching its Content string
        /// </summary>
        private void SelectComboItemByContent(ComboBox combo, string content)
        {
            // Leaves the selection unchanged when combo is null, when content is empty or when no
            // item matches. The match compares the whole text and ignores case, and the first
            // matching item wins.
            if (combo == null || string.IsNullOrEmpty(content)) return;
            // The foreach casts each item to ComboBoxItem, so every item must be a ComboBoxItem or
            // the cast throws.
            foreach (ComboBoxItem item in combo.Items)
            {
                var c = item.Content?.ToString();
                if (string.Equals(c, content, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Helper to select combo box item based on audio channels count integer
        /// </summary>
        private void SelectAudioChannels(int channels)
        {
            // Only 1, 2 and 6 channels have their own items. Any other count, including 0, selects
            // "Original". SaveCurrentOptions performs the reverse mapping.
            string targetContent = channels switch
            {
                1 => "Mono (1)",
                2 => "Stereo (2)",
                6 => "5.1 (6)",
                _ => "Original"
            };
            SelectComboItemByContent(cbAudioChannels, targetContent);
        }

        /// <summary>
        /// Handler for browse directory button click
        /// </summary>
        private void btnBrowseCustomSaveDirectory_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms folder dialog is disposed by the using block. Only an OK result changes
            // anything.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtCustomSaveDirectory.Text = dialog.SelectedPath;
                    // The path is set before the box is checked, so the Checked handler finds a
                    // non-empty path and does not replace it with the stored default.
                    chkCustomSave.IsChecked = true;

                    // The chosen folder becomes the stored default that chkCustomSave.Checked
                    // later uses to fill an empty path. Errors from loading or saving settings are
                    // ignored.
                    try
                    {
                        var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                        settings.DefaultCustomSaveDirectory = dialog.SelectedPath;
                        Selmelia.Utilities.UserSettings.SaveSettings(settings);
                    }
                    catch { }

                    // If the box was unchecked before, checking it has already saved once through
                    // the Checked handler, so this is a second save with the same values.
                    if (!_isInitializing)
                    {
                        SaveCurrentOptions();
                    }
                }
            }
        }

        /// <summary>
        /// Handler for custom directory textbox text changes
        /// </summary>
        private void txtCustomSaveDirectory_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Automatically uncheck the custom save checkbox when the path is cleared
            if (string.IsNullOrWhiteSpace(txtCustomSaveDirectory.Text))
            {
                // Unchecking raises the Unchecked handler, which hides the panel and saves.
                if (chkCustomSave.IsChecked == true)
                {
                    chkCustomSave.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Updates the enabled state and animations for custom save directory fields
        /// </summary>
        private void UpdateCustomSaveState()
        {
            // Settings are loaded again on each call, so changes to motion preferences apply the
            // next time the box is toggled.
            bool isActive = chkCustomSave.IsChecked == true;
            var settings = UserSettings.LoadSettings();
            bool reduceMotion = settings?.ReduceMotion ?? false;
            // AnimationSpeed is used as a duration multiplier only when it lies strictly between 0
            // and 10. Otherwise, including when settings is null, the multiplier is 1.0. For
            // example, a speed of 2 makes the fade-in last 400 ms.
            double speedMult = settings?.AnimationSpeed > 0 && settings.AnimationSpeed < 10 ? settings.AnimationSpeed : 1.0;

            if (isActive)
            {
                spCustomSave.Visibility = Visibility.Visible;
                if (reduceMotion)
                {
                    // With reduced motion the panel is shown at full opacity at once, with no
                    // animation.
                    spCustomSave.Opacity = 1.0;
                }
                else
                {
                    var fadeIn = new DoubleAnimation
                    {
                        From = 0.0,
                        To = 1.0,
                        Duration = TimeSpan.FromMilliseconds(200 * speedMult),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    // The fade starts at From = 0, so it begins from transparent whatever opacity
                    // the panel had before.
                    spCustomSave.BeginAnimation(OpacityProperty, fadeIn);
                }
            }
            else
            {
                if (reduceMotion)
                {
                    spCustomSave.Opacity = 0.0;
                    spCustomSave.Visibility = Visibility.Collapsed;
                }
                else
                {
                    var fadeOut = new DoubleAnimation
                    {
                        From = 1.0,
                        To = 0.0,
                        Duration = TimeSpan.FromMilliseconds(150 * speedMult),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };
                    // Collapse is delayed until the fade completes, so the panel stays visible
                    // while it fades out.
                    fadeOut.Completed += (s, e) =>
                    {
                        spCustomSave.Visibility = Visibility.Collapsed;
                    };
                    // With the multiplier at 1.0 the fade-out takes 150 ms, which is shorter than
                    // the 200 ms fade-in.
                    spCustomSave.BeginAnimation(OpacityProperty, fadeOut);
                }
            }
        }

        /// <summary>
        /// Translates a key through LocalizationManager and uses the key itself when the
        /// translation is blank. string.Format runs only when arguments are passed, so keys that
        /// contain braces but have no arguments are returned unchanged.
        /// </summary>
        private string T(string key, params object[] args)
        {
            string value = LocalizationManager.Instance.Translate(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                value = key;
            }

            if (args == null || args.Length == 0)
            {
                return value;
            }

            // For example, T("{0} items", 3) formats the translated pattern with 3. Placeholders
            // numbered beyond the arguments make string.Format throw a FormatException.
            return string.Format(value, args);
        }

        /// <summary>
        /// Walks the visual tree depth-first, yielding each match before its descendants, and
        /// starts from this control when no root is given. Results are produced lazily, so the tree
        /// is read as it is at the moment of enumeration.
        /// </summary>
        private IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj = null) where T : DependencyObject
        {
            if (depObj == null) depObj = this;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                // The walk also continues below elements that match, so nested matches are yielded
                // as well.
                if (child != null && child is T)
                    yield return (T)child;

                foreach (T childOfChild in FindVisualChildren<T>(child))
                    yield return childOfChild;
            }
        }

        /// <summary>
        /// Rebuilds the heading cache from SemiBold TextBlocks whose Tag has the form
        /// "section|resourceKey". A Tag of "Frame Rate|key", for example, stores the heading under
        /// "Frame Rate" and shows the translation of "key".
        /// </summary>
        private void CacheSectionLabels()
        {
            // Cleared first, so headings that are no longer in the tree do not stay in the cache.
            _sectionLabels.Clear();
            try
            {
                // ToList takes a snapshot before any Text is changed. Tags that split into
                // anything other than two parts are skipped.
                foreach (var tb in FindVisualChildren<TextBlock>().Where(tb => tb.FontWeight == FontWeights.SemiBold && (tb.Tag as string)?.Contains("|") == true).ToList())
                {
                    var parts = ((string)tb.Tag).Split('|');
                    if (parts.Length == 2)
                    {
                        // A second heading with the same section name replaces the first.
                        _sectionLabels[parts[0]] = new SectionLabelInfo
                        {
                            Label = tb,
                            ResourceKey = parts[1]
                        };
                        tb.Text = LocalizationManager.Instance.Translate(parts[1]);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rewrites a cached heading from its translated base text. Below the required level it
        /// appends the tier suffix and dims the heading to 0.6. Since the text is rebuilt from the
        /// base each time, suffixes do not pile up.
        /// </summary>
        private void UpdateSectionHeader(string sectionName, int requiredLevel)
        {
            // Unknown section names, and entries whose label is null, are ignored.
            if (_sectionLabels.TryGetValue(sectionName, out var info) && info.Label != null)
            {
                string baseText = LocalizationManager.Instance.Translate(info.ResourceKey);
                // Falls back to the resource key when the translation is blank, as T does.
                if (string.IsNullOrWhiteSpace(baseText))
                {
                    baseText = info.ResourceKey;
                }

                // With requiredLevel 0, the suffix appears only if GetLevel returns a value below
                // 0.
                if (LicenseGuard.GetLevel() < requiredLevel)
                {
                    var suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);
                    info.Label.Text = baseText + suffix;
                    info.Label.Opacity = 0.6;
                }
                else
                {
                    info.Label.Text = baseText;
                    info.Label.Opacity = 1.0;
                }
            }
        }

        /// <summary>
        /// Gates a single control: below requiredLevel it is disabled, dimmed to 0.6 and given an
        /// upgrade tooltip, and at or above it is restored. Only ContentControls have their text
        /// rebuilt with the suffix.
        /// </summary>
        private void SetControlAvailability(Control control, int requiredLevel, string baseContent)
        {
            int level = LicenseGuard.GetLevel();
            var suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);

            // For example, base "Denoise" with level 0 and a requirement of 2 gives the content
            // "Denoise" plus the level-2 suffix, disabled.
            if (control is ContentControl cc)
            {
                string originalContent = GetBaseContent(cc, baseContent);
                cc.Content = level < requiredLevel ? originalContent + suffix : originalContent;
            }

            bool enabled = level >= requiredLevel;
            control.IsEnabled = enabled;
            control.Opacity = enabled ? 1.0 : 0.6;
            // The Basic message is used only when requiredLevel is 1. Every other level gets the
            // Pro message.
            control.ToolTip = enabled ? null : (requiredLevel == 1 ? T("Upgrade to Basic license to use this feature") : T("Upgrade to Pro license to use this feature"));
        }

        /// <summary>
        /// Returns a control's suffix-free text. Text supplied by the caller wins and is cached.
        /// Otherwise the cached text is used. Otherwise the current Content is captured as it
        /// stands and cached.
        /// </summary>
        private string GetBaseContent(ContentControl control, string providedBaseContent)
        {
            if (!string.IsNullOrWhiteSpace(providedBaseContent))
            {
                _controlBaseContent[control] = providedBaseContent;
                return providedBaseContent;
            }

            // An empty cached string is treated as missing, so the Content is read again.
            if (_controlBaseContent.TryGetValue(control, out var cached) && !string.IsNullOrEmpty(cached))
            {
                return cached;
            }

            var raw = control.Content?.ToString() ?? string.Empty;
            _controlBaseContent[control] = raw;
            return raw;
        }

        /// <summary>
        /// Applies an enabled state and a matching opacity to every Control below parent, recursing
        /// through the whole visual subtree, including the insides of Controls.
        /// </summary>
        private void SetChildrenEnabled(DependencyObject parent, bool enabled)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is Control c)
                {
                    c.IsEnabled = enabled;
                    c.Opacity = enabled ? 1.0 : 0.6;
                }
                SetChildrenEnabled(child, enabled);
            }
        }

        /// <summary>
        /// Gates an expander's content and marks its header. Only headers that are strings are
        /// handled; other headers are left untouched.
        /// </summary>
        private void UpdateExpanderAvailability(Expander expander, int requiredLevel)
        {
            var headerStr = expander.Header as string;
            if (headerStr != null)
            {
                // The existing suffix is removed first, so repeated calls rebuild the header from
                // clean text.
                var cleanHeader = LicenseTierLocalization.RemoveRequirementSuffix(headerStr);
                bool enabled = LicenseGuard.GetLevel() >= requiredLevel;
                var suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);
                expander.Header = enabled ? cleanHeader : (cleanHeader + suffix);
                expander.Opacity = enabled ? 1.0 : 0.6;
                // The expander itself stays enabled, so its header can still be toggled, while
                // SetChildrenEnabled disables or enables the controls inside its content.
                expander.IsEnabled = true;

                if (expander.Content is DependencyObject depChild)
                {
                    SetChildrenEnabled(depChild, enabled);
                }

                // As in SetControlAvailability, level 1 gets the Basic message and every other
                // level gets the Pro message.
                expander.ToolTip = enabled ? null : (requiredLevel == 1 ? T("Upgrade to Basic license to use these options") : T("Upgrade to Pro license to use these options"));
            }
        }

        /// <summary>
        /// Applies license gating to the whole popup. Each try block swallows its own exceptions,
        /// so a failure in one block skips the rest of that block only. Tooltips elsewhere in this
        /// file treat level 1 as Basic and level 2 as Pro.
        /// </summary>
        private void UpdateFeatureAvailability()
        {
            int level = LicenseGuard.GetLevel();
            int resReq = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.VideoHighResolution);
            int codecReq = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.VideoAdvancedCodecs);
            int proCodecReq = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.VideoProCodecs);
            int filterReq = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.VideoFilters);
            int advReq = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.VideoAdvancedEncoding);

            bool advEnabled = level >= advReq;
            // The custom size grid uses the lowest of the three tiers. For example, with resReq 1,
            // codecReq 2 and filterReq 2, level 1 enables the grid.
            bool enableResolutionCustom = level >= System.Math.Min(resReq, System.Math.Min(codecReq, filterReq));

            // These heading levels are fixed here and do not come from FeatureAccessPolicy.
            UpdateSectionHeader("Resolution", 0);
            UpdateSectionHeader("Video Codec", 0);
            UpdateSectionHeader("Audio Codec", 2);
            UpdateSectionHeader("Frame Rate", 1);

            try
            {
                // The combo box stays usable; gating is applied to its items one by one.
                cbResolution.IsEnabled = true;
                cbResolution.Opacity = 1.0;
                cbResolution.ToolTip = null;

                foreach (var item in cbResolution.Items)
                {
                    if (item is ComboBoxItem cbi)
                    {
                        // The suffix is removed before matching and before rebuilding the text, so
                        // running this again does not stack suffixes.
                        var rawContent = LicenseTierLocalization.RemoveRequirementSuffix(cbi.Content?.ToString() ?? "");
                        // High resolutions are detected by substrings of the text, so "1440p
                        // (2K)", "2160p (4K)" and the custom entry all count as high resolution.
                        bool isHighRes = rawContent.Contains("1440p") || rawContent.Contains("2K") || 
                                         rawContent.Contains("2160p") || rawContent.Contains("4K") || 
                                         rawContent.Contains("Custom Resolution");
                        if (isHighRes && level < resReq)
                        {
                            cbi.IsEnabled = false;
                            cbi.Content = rawContent + LicenseTierLocalization.GetRequirementSuffix(resReq);
                            cbi.ToolTip = LicenseTierLocalization.GetRequirementTooltip(resReq);
                        }
                        else
                        {
                            cbi.IsEnabled = true;
                            cbi.Content = rawContent;
                            cbi.ToolTip = null;
                        }
                    }
                }

                gridCustomResolution.IsEnabled = enableResolutionCustom;
                gridCustomResolution.Opacity = enableResolutionCustom ? 1.0 : 0.6;

                cbVideoCodec.IsEnabled = true;
                cbVideoCodec.Opacity = 1.0;
                cbVideoCodec.ToolTip = null;

                foreach (var item in cbVideoCodec.Items)
                {
                    if (item is ComboBoxItem cbi)
                    {
                        var rawContent = LicenseTierLocalization.RemoveRequirementSuffix(cbi.Content?.ToString() ?? "");
                        // Items that match neither codec list need level 0. For example, an H.264
                        // item stays enabled whenever the level is 0 or above.
                        int codecRequired = 0;
                        if (rawContent.Contains("H.265") || rawContent.Contains("HEVC") || rawContent.Contains("VP9") || rawContent.Contains("AV1"))
                            codecRequired = codecReq;
                        else if (rawContent.Contains("ProRes") || rawContent.Contains("DNxHD") || rawContent.Contains("DNxHR"))
                            codecRequired = proCodecReq;

                        if (level < codecRequired)
                        {
                            cbi.IsEnabled = false;
                            cbi.Content = rawContent + LicenseTierLocalization.GetRequirementSuffix(codecRequired);
                            cbi.ToolTip = LicenseTierLocalization.GetRequirementTooltip(codecRequired);
                        }
                        else
                        {
                            cbi.IsEnabled = true;
                            cbi.Content = rawContent;
                            cbi.ToolTip = null;
                        }
                    }
                }

                // The audio codec requirement is fixed at 2 in this code and is not read from
                // FeatureAccessPolicy.
                if (level < 2) // Pro is 2
                {
                    cbAudioCodec.IsEnabled = false;
                    cbAudioCodec.Opacity = 0.6;
                    cbAudioCodec.ToolTip = T("Upgrade to Pro license to change audio codec");
                }
                else
                {
                    cbAudioCodec.IsEnabled = true;
                    cbAudioCodec.Opacity = 1.0;
                    cbAudioCodec.ToolTip = null;
                }

                // Frame rate choice uses the high-resolution tier, not a tier of its own.
                if (level < resReq)
                {
                    cbFrameRate.IsEnabled = false;
                    cbFrameRate.Opacity = 0.6;
                    cbFrameRate.ToolTip = LicenseTierLocalization.GetRequirementTooltip(resReq);
                }
                else
                {
                    cbFrameRate.IsEnabled = true;
                    cbFrameRate.Opacity = 1.0;
                    cbFrameRate.ToolTip = null;
                }

                // With a requirement of 0 these calls mostly set the translated base text. The
                // controls are disabled only if the level is below 0.
                SetControlAvailability(chkFastStart, 0, T("Optimize for Web Streaming (Fast Start)"));
                SetControlAvailability(chkPreserveMetadata, 0, T("Preserve Video Metadata"));
                SetControlAvailability(chkTwoPass, advReq, T("Use Two-Pass Encoding (Better Quality, Slower)"));

                SetControlAvailability(chkDeinterlace, filterReq, T("Deinterlace"));
                SetControlAvailability(chkDenoise, filterReq, T("Denoise"));

                // The sliders are not ContentControls, so they are gated directly instead of
                // through SetControlAvailability.
                sliderBrightness.IsEnabled = level >= filterReq;
                sliderBrightness.Opacity = sliderBrightness.IsEnabled ? 1.0 : 0.6;
                sliderContrast.IsEnabled = level >= filterReq;
                sliderContrast.Opacity = sliderContrast.IsEnabled ? 1.0 : 0.6;
                sliderSaturation.IsEnabled = level >= filterReq;
                sliderSaturation.Opacity = sliderSaturation.IsEnabled ? 1.0 : 0.6;

                // Gates a control by the advanced-encoding tier. Null controls are skipped.
                void Gate(Control c)
                {
                    if (c == null) return;
                    c.IsEnabled = advEnabled;
                    c.Opacity = advEnabled ? 1.0 : 0.6;
                    c.ToolTip = advEnabled ? null : T("Upgrade to Pro license to use this feature");
                }

                Gate(chkCopyVideo);
                Gate(chkCopyAudio);
                Gate(txtCRF);
                Gate(txtCQ);
                Gate(txtGop);
                Gate(cbPixelFormat);
                Gate(cbNvencPreset);
                Gate(cbNvencTune);
                Gate(cbAudioChannels);
                Gate(cbSampleRate);

                // UpdateCompressionOptimizeExclusivity sets this control's IsEnabled again later,
                // using its own level check.
                SetControlAvailability(chkOptimizeTargetSize, resReq, T("Optimize to Target File Size"));
            }
            catch (Exception) { }

            try
            {
                // Upscale items tagged "Quality" are always enabled here, with their text rebuilt
                // from the tag translation.
                foreach (var item in cbVideoUpscaleModel.Items)
                {
                    if (item is ComboBoxItem cbi && (cbi.Tag?.ToString() ?? "").Equals("Quality", StringComparison.OrdinalIgnoreCase))
                    {
                        var baseText = GetUpscaleModelBaseText(cbi);
                        cbi.IsEnabled = true;
                        cbi.Content = baseText;
                        cbi.ToolTip = null;
                    }
                }
            }
            catch (Exception) { }

            try
            {
                // Every expander in the tree requires level 2 unless its Tag parses as an integer.
                // For example, a Tag of "1" makes it a Basic feature.
                foreach (var exp in FindVisualChildren<Expander>())
                {
                    int req = 2;
                    if (exp.Tag != null && int.TryParse(exp.Tag.ToString(), out int tagReq))
                    {
                        req = tagReq;
                    }
                    UpdateExpanderAvailability(exp, req);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uses the item's Tag as a translation key, which T turns back into the tag text when no
        /// translation exists. Without a Tag it uses the Content with any suffix removed.
        /// </summary>
        private string GetUpscaleModelBaseText(ComboBoxItem item)
        {
            var tag = item.Tag?.ToString();
            if (!string.IsNullOrWhiteSpace(tag))
            {
                return T(tag);
            }

            var rawContent = item.Content?.ToString() ?? string.Empty;
            return LicenseTierLocalization.RemoveRequirementSuffix(rawContent);
        }

        /// <summary>
        /// Handler for resolution dropdown selection changed
        /// </summary>
        private void CbResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Custom mode is detected by the text "Custom Resolution" in the item; the selected
            // item is cast to ComboBoxItem.
            if (cbResolution.SelectedItem != null && ((ComboBoxItem)cbResolution.SelectedItem).Content.ToString().Contains("Custom Resolution"))
            {
                gridCustomResolution.Visibility = Visibility.Visible;
            }
            else
            {
                gridCustomResolution.Visibility = Visibility.Collapsed;
            }

            // Replays the enclosing expander's collapse and re-expand after the custom grid's
            // visibility changes.
            RefreshParentExpander(cbResolution);

            if (!_isInitializing)
            {
                SaveCurrentOptions();
            }
        }

        /// <summary>
        /// Finds the nearest Expander above the child. When there is none, or it is collapsed,
        /// nothing happens.
        /// </summary>
        private void RefreshParentExpander(DependencyObject child)
        {
            DependencyObject parent = child;
            Expander expander = null;

            while (parent != null)
            {
                parent = VisualTreeHelper.GetParent(parent);
                if (parent is Expander exp)
                {
                    expander = exp;
                    break;
                }
            }

            if (expander != null && expander.IsExpanded)
            {
                // Animate collapsing and expanding
                var content = expander.Content as FrameworkElement;
                if (content != null)
                {
                    // Find the parent ScrollViewer to preserve scroll position
                    ScrollViewer parentScroll = null;
                    // The offset of the nearest ScrollViewer above the expander is saved, so the
                    // view can be put back after the re-expand.
                    double savedScrollOffset = 0;
                    DependencyObject scrollSearch = expander;
                    while (scrollSearch != null)
                    {
                        scrollSearch = VisualTreeHelper.GetParent(scrollSearch);
                        if (scrollSearch is ScrollViewer sv)
                        {
                            parentScroll = sv;
                            savedScrollOffset = sv.VerticalOffset;
                            break;
                        }
                    }

                    // Defaults used when settings cannot be loaded or hold a speed outside the
                    // range 0 to 10.
                    double speedMult = 1.0;
                    bool reduceMotion = false;
                    try
                    {
                        var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                        if (settings != null)
                        {
                            if (settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10)
                                speedMult = settings.AnimationSpeed;
                            reduceMotion = settings.ReduceMotion;
                        }
                    }
                    catch { }

                    // With reduced motion the expander is toggled off and on at once and the
                    // scroll position is restored, with no animation.
                    if (reduceMotion)
                    {
                        expander.IsExpanded = false;
                        expander.IsExpanded = true;
                        parentScroll?.ScrollToVerticalOffset(savedScrollOffset);
                        return;
                    }

                    // Takes the current height from ActualHeight, then from RenderSize, and uses
                    // 100 when both are below 1 pixel, so the animation always has a height to
                    // start from.
                    double currentHeight = content.ActualHeight > 0 ? content.ActualHeight : content.RenderSize.Height;
                    if (currentHeight < 1) currentHeight = 100;

                    // Animating MaxHeight down to 0 squeezes the content. With a multiplier of 0.5
                    // this takes 130 ms, and the 220 ms opacity fade takes 110 ms, so the fade
                    // ends first.
                    var heightAnim = new DoubleAnimation
                    {
                        From = currentHeight,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(260 * speedMult),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };

                    var opacityAnim = new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(220 * speedMult),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };

                    // Removing both animations and clearing MaxHeight stops the content from
                    // staying at height 0 or opacity 0 once the expander is opened again.
                    heightAnim.Completed += (s, e) =>
                    {
                        // Clear animations and values so re-expanding works correctly
                        content.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                        content.BeginAnimation(UIElement.OpacityProperty, null);
                        content.ClearValue(FrameworkElement.MaxHeightProperty);
                        content.Opacity = 1;

                        // Collapses the expander after its content has been squeezed to nothing.
                        expander.IsExpanded = false;

                        // Use DispatcherTimer for reliable delayed re-expand
                        var reopenTimer = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromMilliseconds(80)
                        };
                        reopenTimer.Tick += (ts, te) =>
                        {
                            reopenTimer.Stop();
                            expander.IsExpanded = true;
                            // Restore scroll after expand animation
                            if (parentScroll != null)
                                parentScroll.Dispatcher.BeginInvoke(
                                    new Action(() => parentScroll.ScrollToVerticalOffset(savedScrollOffset)),
                                    System.Windows.Threading.DispatcherPriority.Loaded);
                        };
                        // The timer stops itself on its first tick, so the expander is re-opened
                        // only once.
                        reopenTimer.Start();
                    };

                    // Both animations start together and use the same content element.
                    content.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
                    content.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
                }
            }
        }

        /// <summary>
        /// Load options into the controls
        /// </summary>
        public void LoadOptions(VideoConversionOptions options)
        {
            // Set before any control is touched, so the handlers do not save partial states. The
            // finally block clears it even if an assignment throws.
            _isInitializing = true;
            try
            {
                // A null argument is replaced with a default VideoConversionOptions.
                _currentOptions = options ?? new VideoConversionOptions();

                // A Quality value outside these three cases leaves the radio buttons as they were.
                switch (_currentOptions.Quality)
                {
                    case VideoConversionOptions.QualityLevel.Low: rbQualityLow.IsChecked = true; break;
                    case VideoConversionOptions.QualityLevel.Medium: rbQualityMedium.IsChecked = true; break;
                    case VideoConversionOptions.QualityLevel.High: rbQualityHigh.IsChecked = true; break;
                }

                // Custom mode selects the "Custom Resolution" item, fills in width and height, and
                // shows the grid directly.
                if (_currentOptions.CustomResolution)
                {
                    foreach (ComboBoxItem item in cbResolution.Items)
                    {
                        if (item.Content.ToString().Contains("Custom Resolution"))
                        {
                            cbResolution.SelectedItem = item;
                            break;
                        }
                    }
                    txtCustomWidth.Text = _currentOptions.Width.ToString();
                    txtCustomHeight.Text = _currentOptions.Height.ToString();
                    gridCustomResolution.Visibility = Visibility.Visible;
                }
                else
                {
                    // A preset not listed below leaves targetStr empty, and Contains("") is true,
                    // so the loop then selects the first item.
                    string targetStr = "";
                    if (_currentOptions.ResolutionPreset == VideoConversionOptions.ResolutionType.Original)
                        targetStr = "Keep Original Resolution";
                    else if (_currentOptions.ResolutionPreset == VideoConversionOptions.ResolutionType.SD)
                        targetStr = "480p (SD)";
                    else if (_currentOptions.ResolutionPreset == VideoConversionOptions.ResolutionType.HD)
                        targetStr = "720p (HD)";
                    else if (_currentOptions.ResolutionPreset == VideoConversionOptions.ResolutionType.FullHD)
                        targetStr = "1080p (Full HD)";
                    else if (_currentOptions.ResolutionPreset == VideoConversionOptions.ResolutionType.QHD)
                        targetStr = "1440p (2K)";
                    else if (_currentOptions.ResolutionPreset == VideoConversionOptions.ResolutionType.UHD)
                        targetStr = "2160p (4K)";

                    foreach (ComboBoxItem item in cbResolution.Items)
                    {
                        if (item.Content.ToString().Contains(targetStr))
                        {
                            cbResolution.SelectedItem = item;
                            break;
                        }
                    }
                    gridCustomResolution.Visibility = Visibility.Collapsed;
                }

                // Selects the first item whose text contains the stored codec name, so "H.264"
                // matches an item such as "H.264 (AVC)".
                for (int i = 0; i < cbVideoCodec.Items.Count; i++)
                {
                    if (((ComboBoxItem)cbVideoCodec.Items[i]).Content.ToString().Contains(_currentOptions.VideoCodec))
                    {
                        cbVideoCodec.SelectedIndex = i;
                        break;
                    }
                }

                // Audio codecs use the same first-match substring rule.
                for (int i = 0; i < cbAudioCodec.Items.Count; i++)
                {
                    if (((ComboBoxItem)cbAudioCodec.Items[i]).Content.ToString().Contains(_currentOptions.AudioCodec))
                    {
                        cbAudioCodec.SelectedIndex = i;
                        break;
                    }
                }

                // 0 selects "Keep Original". Any other rate, for example 30, is matched as a
                // prefix "30 fps" of the item text.
                string targetRateStr = _currentOptions.FrameRate == 0 ? "Keep Original" : $"{_currentOptions.FrameRate} fps";
                foreach (ComboBoxItem item in cbFrameRate.Items)
                {
                    if (item.Content.ToString().StartsWith(targetRateStr))
                    {
                        cbFrameRate.SelectedItem = item;
                        break;
                    }
                }

                // These checkbox and slider assignments do not raise the Click handlers; slider
                // changes are held back by _isInitializing.
                chkFastStart.IsChecked = _currentOptions.OptimizeForStreaming;
                chkPreserveMetadata.IsChecked = _currentOptions.PreserveMetadata;
                chkTwoPass.IsChecked = _currentOptions.UseTwoPassEncoding;
                chkDeinterlace.IsChecked = _currentOptions.Deinterlace;
                chkDenoise.IsChecked = _currentOptions.Denoise;
                sliderBrightness.Value = _currentOptions.Brightness;
                sliderContrast.Value = _currentOptions.Contrast;
                sliderSaturation.Value = _currentOptions.Saturation;

                chkReplaceOriginalPopup.IsChecked = _currentOptions.ReplaceOriginal;
                chkCustomSave.IsChecked = _currentOptions.UseCustomSaveDirectory;
                txtCustomSaveDirectory.Text = _currentOptions.CustomSaveDirectory ?? string.Empty;
                chkCopyVideo.IsChecked = _currentOptions.CopyVideo;
                chkCopyAudio.IsChecked = _currentOptions.CopyAudio;
                txtCRF.Text = _currentOptions.CRF.ToString();
                txtCQ.Text = _currentOptions.CQ.ToString();
                txtGop.Text = _currentOptions.GopSize.ToString();

                SelectComboItemByContent(cbPixelFormat, string.IsNullOrWhiteSpace(_currentOptions.PixelFormat) ? "Automatic" : _currentOptions.PixelFormat);
                SelectComboItemByContent(cbNvencPreset, string.IsNullOrEmpty(_currentOptions.NvencPreset) ? "Automatic" : _currentOptions.NvencPreset);
                SelectComboItemByContent(cbNvencTune, string.IsNullOrEmpty(_currentOptions.NvencTune) ? "Automatic" : _currentOptions.NvencTune);
                SelectAudioChannels(_currentOptions.AudioChannels);
                SelectComboItemByContent(cbSampleRate, _currentOptions.AudioSampleRate == 0 ? "Original" : _currentOptions.AudioSampleRate.ToString());

                SelectComboItemByContent(cbRotation, string.IsNullOrWhiteSpace(_currentOptions.Rotation) ? "None" : _currentOptions.Rotation);
                chkMirrorH.IsChecked = _currentOptions.MirrorH;
                chkMirrorV.IsChecked = _currentOptions.MirrorV;

                // Hardware acceleration is taken from the global settings, not from the options
                // that were passed in.
                _currentOptions.UseHardwareAcceleration = Selmelia.Utilities.UserSettings.LoadSettings().EnableGPUAcceleration;
                chkUseCustomCompression.IsChecked = _currentOptions.UseCustomCompression;
                // Setting the slider raises ValueChanged, which formats the label too. The label
                // is also set explicitly here from the integer value.
                sldCompressionLevel.Value = _currentOptions.CompressionLevelCustom;
                lblCompressionLevel.Text = $"{_currentOptions.CompressionLevelCustom}%";
                chkOptimizeTargetSize.IsChecked = _currentOptions.OptimizeToTargetSize;
                txtTargetSizeKB.Text = _currentOptions.TargetSizeKB.ToString();
                // A null unit selects "MB". Unit items are matched by exact text.
                string targetUnitStr = _currentOptions.TargetSizeUnit ?? "MB";
                foreach (ComboBoxItem item in cbTargetSizeUnit.Items)
                {
                    if (item.Content.ToString() == targetUnitStr)
                    {
                        cbTargetSizeUnit.SelectedItem = item;
                        break;
                    }
                }
                chkTargetAllowResize.IsChecked = _currentOptions.AllowResizeDuringTargetSize;

                // The dithering enum value is used directly as the item index, so the enum order
                // and the item order must match.
                cbGifDithering.SelectedIndex = (int)_currentOptions.GifDithering;
                txtGifMaxColors.Text = _currentOptions.GifMaxColors.ToString();
                txtGifLoop.Text = _currentOptions.GifLoopCount.ToString();

                // Maps the GIF frame rate to an item position, for example 15 to index 2. Rates
                // not listed fall back to index 0, the same as 0.
                int gifRateIndex = _currentOptions.GifFrameRate switch
                {
                    0 => 0,
                    10 => 1,
                    15 => 2,
                    20 => 3,
                    24 => 4,
                    30 => 5,
                    _ => 0
                };
                if (this.cbGifFrameRate != null)
                {
                    cbGifFrameRate.SelectedIndex = gifRateIndex;
                }

                txtApngLoopCount.Text = _currentOptions.ApngLoopCount.ToString();
                // Upscale models are matched against the item Tag with exact, case-sensitive text.
                foreach (ComboBoxItem item in cbVideoUpscaleModel.Items)
                {
                    if (item.Tag?.ToString() == _currentOptions.UpscaleModel)
                    {
                        cbVideoUpscaleModel.SelectedItem = item;
                        break;
                    }
                }

                // Gating runs after all values are placed, so suffixes, enabled states and preset
                // locking reflect both the license and the loaded check states.
                UpdateFeatureAvailability();
                UpdateCompressionOptimizeExclusivity();
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Save current UI state into current options
        /// </summary>
        private void SaveCurrentOptions()
        {
            // Created on demand, so a save triggered before LoadOptions has a target object.
            if (_currentOptions == null)
            {
                _currentOptions = new VideoConversionOptions();
            }

            _currentOptions.ReplaceOriginal = chkReplaceOriginalPopup.IsChecked ?? false;
            _currentOptions.UseCustomSaveDirectory = chkCustomSave.IsChecked == true;
            // A directory is stored only when custom saving is checked and the path is not blank;
            // otherwise it is an empty string.
            _currentOptions.CustomSaveDirectory = (_currentOptions.UseCustomSaveDirectory && !string.IsNullOrWhiteSpace(txtCustomSaveDirectory.Text)) ? txtCustomSaveDirectory.Text : string.Empty;

            // If no preset is checked, Quality keeps its earlier value.
            if (rbQualityLow.IsChecked == true) _currentOptions.Quality = VideoConversionOptions.QualityLevel.Low;
            else if (rbQualityMedium.IsChecked == true) _currentOptions.Quality = VideoConversionOptions.QualityLevel.Medium;
            else if (rbQualityHigh.IsChecked == true) _currentOptions.Quality = VideoConversionOptions.QualityLevel.High;

            if (cbResolution.SelectedItem is ComboBoxItem resItem)
            {
                string val = resItem.Content?.ToString() ?? string.Empty;
                // Cuts the text at its first "(", so "720p (HD) (Available in Pro)" becomes
                // "720p", which the checks below still recognise.
                if (val.Contains("(Available in Pro)"))
                {
                    val = val.Substring(0, val.IndexOf("(")).Trim();
                }

                // In custom mode, width and height are updated only when they parse, and
                // ResolutionPreset keeps its earlier value.
                if (val.Contains("Custom Resolution"))
                {
                    _currentOptions.CustomResolution = true;
                    if (int.TryParse(txtCustomWidth.Text, out int w)) _currentOptions.Width = w;
                    if (int.TryParse(txtCustomHeight.Text, out int h)) _currentOptions.Height = h;
                }
                else
                {
                    _currentOptions.CustomResolution = false;
                    // The checks run in order, and any text matching none of them becomes
                    // Original.
                    if (val.Contains("480p")) _currentOptions.ResolutionPreset = VideoConversionOptions.ResolutionType.SD;
                    else if (val.Contains("720p")) _currentOptions.ResolutionPreset = VideoConversionOptions.ResolutionType.HD;
                    else if (val.Contains("1080p")) _currentOptions.ResolutionPreset = VideoConversionOptions.ResolutionType.FullHD;
                    else if (val.Contains("1440p") || val.Contains("2K")) _currentOptions.ResolutionPreset = VideoConversionOptions.ResolutionType.QHD;
                    else if (val.Contains("2160p") || val.Contains("4K")) _currentOptions.ResolutionPreset = VideoConversionOptions.ResolutionType.UHD;
                    else _currentOptions.ResolutionPreset = VideoConversionOptions.ResolutionType.Original;
                }
            }

            if (cbVideoCodec.SelectedItem is ComboBoxItem vidItem)
            {
                string val = vidItem.Content?.ToString() ?? "Automatic";
                if (val.Contains("(Available in Pro)"))
                {
                    val = val.Substring(0, val.IndexOf("(")).Trim();
                }

                // Item text is reduced to a canonical name: HEVC is stored as "H.265" and DNxHR as
                // "DNxHD". Text that matches none of these leaves VideoCodec unchanged.
                if (val.Contains("Automatic")) _currentOptions.VideoCodec = "Automatic";
                else if (val.Contains("H.264")) _currentOptions.VideoCodec = "H.264";
                else if (val.Contains("H.265") || val.Contains("HEVC")) _currentOptions.VideoCodec = "H.265";
                else if (val.Contains("VP9")) _currentOptions.VideoCodec = "VP9";
                else if (val.Contains("AV1")) _currentOptions.VideoCodec = "AV1";
                else if (val.Contains("ProRes")) _currentOptions.VideoCodec = "ProRes";
                else if (val.Contains("DNxHD") || val.Contains("DNxHR")) _currentOptions.VideoCodec = "DNxHD";
            }

            if (cbAudioCodec.SelectedItem is ComboBoxItem audItem)
            {
                string val = audItem.Content?.ToString() ?? "Automatic";
                if (val.Contains("(Available in Pro)"))
                {
                    val = val.Substring(0, val.IndexOf("(")).Trim();
                }

                // Text that matches none of these names leaves AudioCodec unchanged.
                if (val.Contains("Automatic")) _currentOptions.AudioCodec = "Automatic";
                else if (val.Contains("AAC")) _currentOptions.AudioCodec = "AAC";
                else if (val.Contains("MP3")) _currentOptions.AudioCodec = "MP3";
                else if (val.Contains("Opus")) _currentOptions.AudioCodec = "Opus";
                else if (val.Contains("FLAC")) _currentOptions.AudioCodec = "FLAC";
                else if (val.Contains("PCM")) _currentOptions.AudioCodec = "PCM";
            }

            if (cbFrameRate.SelectedItem is ComboBoxItem rateItem)
            {
                string val = rateItem.Content?.ToString() ?? "Keep Original";
                if (val.Contains("(Available in Pro)"))
                {
                    val = val.Substring(0, val.IndexOf("(")).Trim();
                }

                // Otherwise the first word is parsed as the rate, so "60 fps" gives 60. A first
                // word that is not an integer leaves FrameRate unchanged.
                if (val.Contains("Keep Original")) _currentOptions.FrameRate = 0;
                else
                {
                    string num = val.Split(' ')[0];
                    if (int.TryParse(num, out int fr)) _currentOptions.FrameRate = fr;
                }
            }

            // A null IsChecked (the indeterminate state) falls back to true for fast start and
            // metadata, and to false for the other checkboxes.
            _currentOptions.OptimizeForStreaming = chkFastStart.IsChecked ?? true;
            _currentOptions.PreserveMetadata = chkPreserveMetadata.IsChecked ?? true;
            _currentOptions.UseTwoPassEncoding = chkTwoPass.IsChecked ?? false;
            // Read from settings again on every save, so the popup never changes this flag itself.
            _currentOptions.UseHardwareAcceleration = Selmelia.Utilities.UserSettings.LoadSettings().EnableGPUAcceleration;
            _currentOptions.Deinterlace = chkDeinterlace.IsChecked ?? false;
            _currentOptions.Denoise = chkDenoise.IsChecked ?? false;
            // Slider values are truncated to integers, so 12.9 is stored as 12.
            _currentOptions.Brightness = (int)sliderBrightness.Value;
            _currentOptions.Contrast = (int)sliderContrast.Value;
            _currentOptions.Saturation = (int)sliderSaturation.Value;

            // Advanced encoding parameters
            if (cbPixelFormat.SelectedItem is ComboBoxItem pxFmt)
            {
                string val = pxFmt.Content?.ToString() ?? "";
                // "Automatic" is stored as an empty string, the reverse of the mapping used when
                // loading.
                _currentOptions.PixelFormat = (val == "Automatic") ? "" : val;
            }
            
            if (cbNvencPreset.SelectedItem is ComboBoxItem pset)
            {
                // Preset and tune use the same rule: "Automatic" is stored as an empty string.
                _currentOptions.NvencPreset = (pset.Content?.ToString() == "Automatic") ? "" : (pset.Content?.ToString() ?? "");
            }

            if (cbNvencTune.SelectedItem is ComboBoxItem tune)
            {
                _currentOptions.NvencTune = (tune.Content?.ToString() == "Automatic") ? "" : (tune.Content?.ToString() ?? "");
            }

            // Text that does not parse keeps the earlier value. CRF, CQ and GOP are not
            // range-checked here.
            if (int.TryParse(txtCRF.Text, out int crf))
            {
                _currentOptions.CRF = crf;
            }

            if (int.TryParse(txtCQ.Text, out int cq))
            {
                _currentOptions.CQ = cq;
            }

            if (int.TryParse(txtGop.Text, out int gop))
            {
                _currentOptions.GopSize = gop;
            }

            if (cbAudioChannels.SelectedItem is ComboBoxItem chanItem)
            {
                string val = chanItem.Content?.ToString() ?? "Original";
                // Reverses SelectAudioChannels: "Mono" gives 1, "Stereo" gives 2, "5.1" gives 6,
                // and anything else gives 0.
                _currentOptions.AudioChannels = val.Contains("Mono") ? 1 :
                                                val.Contains("Stereo") ? 2 :
                                                val.Contains("5.1") ? 6 : 0;
            }

            if (cbSampleRate.SelectedItem is ComboBoxItem sampleItem)
            {
                string val = sampleItem.Content?.ToString() ?? "Original";
                // "Original" does not parse, so it gives 0. "44100" gives 44100.
                _currentOptions.AudioSampleRate = int.TryParse(val, out int hz) ? hz : 0;
            }

            // The rotation's item text is stored as it is, and "None" is used when nothing is
            // selected.
            if (cbRotation.SelectedItem is ComboBoxItem rotItem)
            {
                _currentOptions.Rotation = rotItem.Content?.ToString() ?? "None";
            }
            else
            {
                _currentOptions.Rotation = "None";
            }
            _currentOptions.MirrorH = chkMirrorH.IsChecked ?? false;
            _currentOptions.MirrorV = chkMirrorV.IsChecked ?? false;
            _currentOptions.UseCustomCompression = chkUseCustomCompression.IsChecked ?? false;
            _currentOptions.CompressionLevelCustom = (int)sldCompressionLevel.Value;
            _currentOptions.OptimizeToTargetSize = chkOptimizeTargetSize.IsChecked ?? false;
            // The number is stored as typed, whatever unit is selected; the unit is stored
            // separately below.
            if (int.TryParse(txtTargetSizeKB.Text, out int tgtSize))
                _currentOptions.TargetSizeKB = tgtSize;
            if (cbTargetSizeUnit.SelectedItem is ComboBoxItem unitItem)
                _currentOptions.TargetSizeUnit = unitItem.Content?.ToString() ?? "MB";
            _currentOptions.AllowResizeDuringTargetSize = chkTargetAllowResize.IsChecked ?? false;
            // A SelectedIndex of -1 (no selection) maps to the first enum value.
            _currentOptions.GifDithering = (VideoConversionOptions.GifDitherMode)(cbGifDithering.SelectedIndex >= 0 ? cbGifDithering.SelectedIndex : 0);
            if (int.TryParse(txtGifMaxColors.Text, out int maxColors))
            {
                // Clamped to the range 2 to 256, so 500 becomes 256 and 1 becomes 2.
                _currentOptions.GifMaxColors = Math.Max(2, Math.Min(256, maxColors));
            }
            if (int.TryParse(txtGifLoop.Text, out int gifLoop))
            {
                // Negative loop counts are raised to 0.
                _currentOptions.GifLoopCount = Math.Max(0, gifLoop);
            }
            if (cbGifFrameRate.SelectedItem is ComboBoxItem gfrItem)
            {
                string str = gfrItem.Content?.ToString() ?? "Original";
                if (str == "Original")
                {
                    _currentOptions.GifFrameRate = 0;
                }
                else
                {
                    // "15 fps" gives 15. Text whose first word does not parse leaves the rate
                    // unchanged.
                    string numPart = str.Split(' ')[0];
                    if (int.TryParse(numPart, out int gfr))
                        _currentOptions.GifFrameRate = gfr;
                }
            }
            if (int.TryParse(txtApngLoopCount.Text, out int loop))
            {
                _currentOptions.ApngLoopCount = Math.Max(0, loop);
            }
            // Only items with a Tag set the model; an item without a Tag keeps the earlier value.
            if (this.cbVideoUpscaleModel != null && this.cbVideoUpscaleModel.SelectedItem is ComboBoxItem upscItem)
            {
                if (upscItem.Tag != null)
                {
                    _currentOptions.UpscaleModel = upscItem.Tag.ToString();
                }
            }

            // Settings are written before the event is raised. A settings failure is swallowed
            // inside PersistOptionsToSettings, so subscribers are still notified.
            PersistOptionsToSettings();
            OptionsApplied?.Invoke(this, new VideoConversionOptionsEventArgs(_currentOptions));
        }

        /// <summary>
        /// Persists the current options to user settings
        /// </summary>
        private void PersistOptionsToSettings()
        {
            // Loads the whole settings object, overwrites the video fields and saves it back, once
            // per call. Any exception is swallowed, which leaves stored settings as they were.
            try
            {
                var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                settings.VideoQuality = _currentOptions.Quality.ToString();
                // The bitrate fields are copied from _currentOptions as they are; no control in
                // this popup assigns them.
                settings.VideoUseCustomBitrate = _currentOptions.UseCustomBitrate;
                settings.VideoCustomVideoBitrate = _currentOptions.VideoBitrate;
                settings.VideoCustomAudioBitrate = _currentOptions.AudioBitrate;
                settings.VideoCustomResolution = _currentOptions.CustomResolution;
                settings.VideoResolutionPreset = _currentOptions.ResolutionPreset.ToString();
                settings.VideoCustomWidth = _currentOptions.Width;
                settings.VideoCustomHeight = _currentOptions.Height;
                settings.VideoCodec = _currentOptions.VideoCodec;
                settings.AudioCodec = _currentOptions.AudioCodec;
                settings.VideoFrameRate = _currentOptions.FrameRate;
                settings.VideoOptimizeForStreaming = _currentOptions.OptimizeForStreaming;
                settings.VideoPreserveMetadata = _currentOptions.PreserveMetadata;
                settings.VideoUseTwoPassEncoding = _currentOptions.UseTwoPassEncoding;
                // This writes back the same GPU value that SaveCurrentOptions has just read from
                // settings.
                settings.EnableGPUAcceleration = _currentOptions.UseHardwareAcceleration;
                settings.VideoDeinterlace = _currentOptions.Deinterlace;
                settings.VideoDenoise = _currentOptions.Denoise;
                settings.VideoBrightness = _currentOptions.Brightness;
                settings.VideoContrast = _currentOptions.Contrast;
                settings.VideoSaturation = _currentOptions.Saturation;

                settings.VideoReplaceOriginal = _currentOptions.ReplaceOriginal;
                settings.VideoUseCustomSaveDirectory = _currentOptions.UseCustomSaveDirectory;
                settings.VideoCustomSaveDirectory = _currentOptions.CustomSaveDirectory ?? string.Empty;
                settings.VideoCopyVideo = _currentOptions.CopyVideo;
                settings.VideoCopyAudio = _currentOptions.CopyAudio;
                settings.VideoPixelFormat = _currentOptions.PixelFormat;
                settings.VideoNvencPreset = _currentOptions.NvencPreset;
                settings.VideoNvencTune = _currentOptions.NvencTune;
                settings.VideoCRF = _currentOptions.CRF;
                settings.VideoCQ = _currentOptions.CQ;
                settings.VideoGopSize = _currentOptions.GopSize;
                settings.VideoAudioChannels = _currentOptions.AudioChannels;
                settings.VideoAudioSampleRate = _currentOptions.AudioSampleRate;
                settings.VideoRotation = _currentOptions.Rotation;
                settings.VideoMirrorH = _currentOptions.MirrorH;
                settings.VideoMirrorV = _currentOptions.MirrorV;
                settings.VideoUseCustomCompression = _currentOptions.UseCustomCompression;
                settings.VideoCompressionLevel = _currentOptions.CompressionLevelCustom;
                settings.VideoOptimizeToTargetSize = _currentOptions.OptimizeToTargetSize;
                settings.VideoTargetSizeKB = _currentOptions.TargetSizeKB;
                settings.VideoTargetSizeUnit = _currentOptions.TargetSizeUnit ?? "MB";
                settings.VideoGifDithering = (int)_currentOptions.GifDithering;
                settings.VideoGifMaxColors = _currentOptions.GifMaxColors;
                settings.VideoGifLoopCount = _currentOptions.GifLoopCount;
                settings.VideoGifFrameRate = _currentOptions.GifFrameRate;
                settings.VideoApngLoopCount = _currentOptions.ApngLoopCount;
                // A null model is stored as "Fast", the value btnReset_Click selects.
                settings.VideoUpscaleModel = _currentOptions.UpscaleModel ?? "Fast";

                Selmelia.Utilities.UserSettings.SaveSettings(settings);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Updates enabled state of custom compression and optimize target size controls
        /// </summary>
        private void UpdateCompressionOptimizeExclusivity()
        {
            // Controls are looked up by name, and the method returns early without changes if
            // either checkbox is missing.
            var chkCustom = this.FindName("chkUseCustomCompression") as CheckBox;
            var chkTarget = this.FindName("chkOptimizeTargetSize") as CheckBox;
            var rbLow = this.FindName("rbQualityLow") as RadioButton;
            var rbMedium = this.FindName("rbQualityMedium") as RadioButton;
            var rbHigh = this.FindName("rbQualityHigh") as RadioButton;

            if (chkCustom == null || chkTarget == null)
                return;

            bool isCustomEnabled = chkCustom.IsChecked ?? false;
            bool isTargetEnabled = chkTarget.IsChecked ?? false;
            // Presets are locked when either advanced mode is active. For example, checking custom
            // compression disables the target-size box and all three presets.
            bool locked = isCustomEnabled || isTargetEnabled;

            // Each mode disables the other's checkbox while it is checked, so at most one can be
            // turned on through the UI.
            chkCustom.IsEnabled = !isTargetEnabled;
            chkTarget.IsEnabled = !isCustomEnabled;

            // Target-size mode is also disabled below license level 1, whatever the state of
            // custom compression.
            if (LicenseGuard.GetLevel() < 1)
                chkTarget.IsEnabled = false;

            // A disabled custom-compression box is dimmed to 0.45, while a disabled target-size
            // box uses the 0.6 dimming used by license gating.
            chkCustom.Opacity = chkCustom.IsEnabled ? 1.0 : 0.45;
            chkTarget.Opacity = chkTarget.IsEnabled ? 1.0 : 0.6;

            // Lock all quality presets whenever advanced settings are active
            if (rbLow != null)
            {
                // The presets keep their check state while locked, so the chosen preset stays
                // stored.
                rbLow.IsEnabled = !locked;
                rbLow.Opacity = locked ? 0.45 : 1.0;
            }
            if (rbMedium != null)
            {
                rbMedium.IsEnabled = !locked;
                rbMedium.Opacity = locked ? 0.45 : 1.0;
            }
            if (rbHigh != null)
            {
                rbHigh.IsEnabled = !locked;
                rbHigh.Opacity = locked ? 0.45 : 1.0;
            }
        }

        /// <summary>
        /// Helper method to set control visibility by name
        /// </summary>
        private void SetControlVisibility(string controlName, bool isVisible)
        {
            // Names that are not found, or that do not refer to a UIElement, are ignored.
            if (FindName(controlName) is UIElement element)
            {
                element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Helper method to find Expander by Header string key
        /// </summary>
        private Expander FindExpanderByHeader(string headerKey)
        {
            // Returns the first expander, in tree order, whose header is a string containing the
            // key (case-sensitive). Headers that carry a license suffix still match, because the
            // test is Contains.
            return this.FindVisualChildren<Expander>().FirstOrDefault(exp =>
            {
                if (exp.Header is string h && h.Contains(headerKey)) return true;
                return false;
            });
        }

        /// <summary>
        /// Updates visibility of controls based on target output format support
        /// Public method to dynamically adjust the popup layout when the output file extension changes
        /// </summary>
        public void UpdateFormatSupport(string outputFormat)
        {
            // A null or blank format leaves every visibility unchanged.
            if (string.IsNullOrWhiteSpace(outputFormat))
                return;

            // Lookups ignore case. For example, "gif" shows the compression and quality controls
            // but hides fast start, metadata, two-pass, both codec combo boxes and the Advanced
            // expander, and it shows the GIF options.
            bool isCompressionFormat = _compressionFormats.Contains(outputFormat);
            bool isFastStartFormat = _formatsWithFastStart.Contains(outputFormat);
            bool isMetadataFormat = _formatsWithMetadata.Contains(outputFormat);
            bool isTwoPassFormat = _formatsWithTwoPass.Contains(outputFormat);
            bool isCodecChoiceFormat = _formatsWithCodecChoice.Contains(outputFormat);

            // Toggle compression settings
            SetControlVisibility("chkUseCustomCompression", isCompressionFormat);
            // The compression group and the target-size group are hidden and shown together.
            SetControlVisibility("spCustomCompressionControls", isCompressionFormat);
            SetControlVisibility("chkOptimizeTargetSize", isCompressionFormat);
            SetControlVisibility("spTargetSizeControls", isCompressionFormat);
            
            // Quality header and presets
            SetControlVisibility("lblQualityHeader", isCompressionFormat);
            SetControlVisibility("rbQualityLow", isCompressionFormat);
            SetControlVisibility("rbQualityMedium", isCompressionFormat);
            SetControlVisibility("rbQualityHigh", isCompressionFormat);

            // Toggle GIF/APNG options
            bool isGifFormat = outputFormat.Equals("GIF", StringComparison.OrdinalIgnoreCase);
            // Only exactly "GIF" shows the GIF options, and only exactly "APNG" shows the APNG
            // options, ignoring case.
            if (this.expGifOptions != null)
            {
                this.expGifOptions.Visibility = isGifFormat ? Visibility.Visible : Visibility.Collapsed;
            }

            bool isApngFormat = outputFormat.Equals("APNG", StringComparison.OrdinalIgnoreCase);
            expApngOptions.Visibility = isApngFormat ? Visibility.Visible : Visibility.Collapsed;

            // Toggle internal container properties
            SetControlVisibility("chkFastStart", isFastStartFormat);
            // These visibilities must be set before the check below, which reads them.
            SetControlVisibility("chkPreserveMetadata", isMetadataFormat);
            SetControlVisibility("chkTwoPass", isTwoPassFormat);

            // The additional-options expander is hidden when none of the direct children of its
            // content panel is visible. Nested elements are not examined.
            if (expAdditionalOptions != null && expAdditionalOptions.Content is Panel additionalPanel)
            {
                bool anyVisible = false;
                foreach (UIElement child in additionalPanel.Children)
                {
                    if (child.Visibility == Visibility.Visible)
                    {
                        anyVisible = true;
                        break;
                    }
                }
                expAdditionalOptions.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            // The codec combo boxes are looked up by name, and each is changed only when found.
            var cbVideoCodec = this.FindName("cbVideoCodec") as ComboBox;
            var cbAudioCodec = this.FindName("cbAudioCodec") as ComboBox;
            if (cbVideoCodec != null)
            {
                cbVideoCodec.Visibility = isCodecChoiceFormat ? Visibility.Visible : Visibility.Collapsed;
            }
            if (cbAudioCodec != null)
            {
                cbAudioCodec.Visibility = isCodecChoiceFormat ? Visibility.Visible : Visibility.Collapsed;
            }

            // The expander is found by its header text, not by a field.
            var advancedEncodingExp = this.FindExpanderByHeader("Advanced");
            if (advancedEncodingExp != null)
            {
                advancedEncodingExp.Visibility = isCodecChoiceFormat ? Visibility.Visible : Visibility.Collapsed;
            }

            // Exclusivity is refreshed only when the compression controls are visible.
            if (isCompressionFormat)
            {
                UpdateCompressionOptimizeExclusivity();
            }
        }

        /// <summary>
        /// Handles GPU video upscale model choice changes
        /// </summary>
        private void cbVideoUpscaleModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Follows the same _isInitializing rule as the handlers added in the constructor.
            if (_isInitializing)
                return;
            SaveCurrentOptions();
        }

        /// <summary>
        /// Handler for reset button click - restores defaults and saves them
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // A fresh default object replaces the current one, and the controls are then reset to
            // match it.
            _currentOptions = new VideoConversionOptions();

            // Held while the controls are reset, so only the single save at the end runs.
            _isInitializing = true;
            try
            {
                rbQualityMedium.IsChecked = true;

                // Each default item is found by a substring of its text, and the first match is
                // selected.
                foreach (ComboBoxItem item in cbResolution.Items)
                {
                    if (item.Content.ToString().Contains("Keep Original"))
                    {
                        cbResolution.SelectedItem = item;
                        break;
                    }
                }

                foreach (ComboBoxItem item in cbVideoCodec.Items)
                {
                    if (item.Content.ToString().Contains("Automatic"))
                    {
                        cbVideoCodec.SelectedItem = item;
                        break;
                    }
                }

                foreach (ComboBoxItem item in cbAudioCodec.Items)
                {
                    if (item.Content.ToString().Contains("Automatic"))
                    {
                        cbAudioCodec.SelectedItem = item;
                        break;
                    }
                }

                foreach (ComboBoxItem item in cbFrameRate.Items)
                {
                    if (item.Content.ToString().Contains("Keep Original"))
                    {
                        cbFrameRate.SelectedItem = item;
                        break;
                    }
                }

                // Fast start and metadata default to on. Two-pass and the filters default to off,
                // and the sliders to 0.
                chkFastStart.IsChecked = true;
                chkPreserveMetadata.IsChecked = true;
                chkTwoPass.IsChecked = false;
                chkDeinterlace.IsChecked = false;
                chkDenoise.IsChecked = false;
                sliderBrightness.Value = 0;
                sliderContrast.Value = 0;
                sliderSaturation.Value = 0;

                gridCustomResolution.Visibility = Visibility.Collapsed;
                // Default custom size text is 1920×1080, even though the grid is hidden.
                txtCustomWidth.Text = "1920";
                txtCustomHeight.Text = "1080";

                chkReplaceOriginalPopup.IsChecked = false;
                chkCustomSave.IsChecked = false;
                txtCustomSaveDirectory.Text = string.Empty;
                chkCopyVideo.IsChecked = false;
                chkCopyAudio.IsChecked = false;
                // Defaults are written as text, and the final SaveCurrentOptions parses them into
                // CRF 23, CQ 22 and GOP 0.
                txtCRF.Text = "23";
                txtCQ.Text = "22";
                txtGop.Text = "0";

                SelectComboItemByContent(cbPixelFormat, "Automatic");
                SelectComboItemByContent(cbNvencPreset, "Automatic");
                SelectComboItemByContent(cbNvencTune, "Automatic");
                // 0 channels selects "Original".
                SelectAudioChannels(0);
                SelectComboItemByContent(cbSampleRate, "Original");

                SelectComboItemByContent(cbRotation, "None");
                chkMirrorH.IsChecked = false;
                chkMirrorV.IsChecked = false;

                if (this.cbVideoUpscaleModel != null)
                {
                    foreach (ComboBoxItem item in this.cbVideoUpscaleModel.Items)
                    {
                        if (item.Tag?.ToString() == "Fast")
                        {
                            this.cbVideoUpscaleModel.SelectedItem = item;
                            break;
                        }
                    }
                }

                // Gating is applied again so that suffixes and enabled states match the reset
                // items.
                UpdateFeatureAvailability();
            }
            finally
            {
                _isInitializing = false;
            }

            // A single save after the flag is cleared reads all controls into the new defaults,
            // persists them and raises OptionsApplied. Controls not touched above, such as the
            // compression, target-size and GIF fields, are read back as they stand.
            SaveCurrentOptions();
        }

        /// <summary>
        /// Close button click handler
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Reset custom directory if checked but no folder was selected
            if (string.IsNullOrWhiteSpace(txtCustomSaveDirectory.Text))
            {
                // Unchecking raises the Unchecked handler, which already saves once before the
                // explicit save below.
                chkCustomSave.IsChecked = false;
            }

            // Save final state before closing
            SaveCurrentOptions();

            // Closing has an effect only when the direct parent is a Popup.
            if (Parent is System.Windows.Controls.Primitives.Popup popup)
            {
                popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Pairs a cached section heading with the resource key it was tagged with, so
        /// UpdateSectionHeader can rebuild the text; both are set once at creation.
        /// </summary>
        private sealed class SectionLabelInfo
        {
            public TextBlock Label { get; init; }
            public string ResourceKey { get; init; }
        }
    }
}
