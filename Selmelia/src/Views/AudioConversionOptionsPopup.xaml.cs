/*
 * A WPF user control that edits an AudioConversionOptions object and reports it to its owner
 * through the OptionsApplied event. The constructor routes almost every control's change event to
 * OptionChanged, which does nothing while _isInitializing is true. LoadOptions sets that flag,
 * pushes an options object into the controls and then clears the flag. ApplyCurrentOptions reads
 * the controls back into the same object, skipping some fields below certain LicenseGuard levels,
 * and raises the event. UpdateFormatSupport shows or collapses sections for an output format,
 * while UpdateFeatureAvailability and UpdateCompressionOptimizeExclusivity set which controls are
 * enabled. On Loaded the control sets up its parent Popup and loads defaults if nothing was loaded
 * yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class AudioConversionOptionsPopup : UserControl
    {
        // Event to notify parent window when options are applied
        public event EventHandler<AudioConversionOptionsEventArgs> OptionsApplied;

        // Current options selected
        private AudioConversionOptions _currentOptions;

        // Localize user-facing strings for this popup
        private string T(string key, params object[] args)
        {
            // The key is translated first, and string.Format runs only when arguments are passed.
            // A translated string that contains braces is therefore returned untouched by a call
            // such as T("Mono"), while T(key, 5) fills any {0} placeholder with 5.
            var s = LocalizationManager.Instance.Translate(key);
            return (args != null && args.Length > 0) ? string.Format(s, args) : s;
        }

        // Flag to prevent events during initialization
        private bool _isInitializing = true;

        // Store section labels for easier access
        private Dictionary<string, TextBlock> _sectionLabels = new Dictionary<string, TextBlock>();

        // Output formats that support the compression and quality controls
        private readonly HashSet<string> _compressionFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MP3", "AAC", "OGG", "OPUS", "WMA", "M4A", "FLAC", "ALAC", "WAV", "AIFF", "APE", "WV", "AMR", "AC3",
            "MKA", "DTS", "TTA", "MPC", "RA", "AU", "CAF", "W64", "AIF", "AIFC"
        };

        // Lossy output formats (bitrate settings apply)
        private readonly HashSet<string> _lossyFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MP3", "AAC", "M4A", "OPUS", "OGG", "WMA", "AMR", "AC3", "DTS", "MPC", "RA"
        };

        // Output formats that can carry metadata tags
        private readonly HashSet<string> _formatsWithMetadata = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MP3", "FLAC", "M4A", "OGG", "WMA", "WAV", "AAC", "OPUS", "ALAC", "APE", "MKA", "AIFF", "AIF", "AIFC",
            "CAF", "W64"
        };

        // Output formats that can embed album art
        private readonly HashSet<string> _formatsWithAlbumArt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MP3", "M4A", "FLAC", "OGG", "WMA", "AAC", "OPUS", "APE"
        };

        // Output formats that support fast start
        private readonly HashSet<string> _formatsWithFastStart = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "M4A", "MP4"
        };

        /// <summary>
        /// Wires every control to OptionChanged. _isInitializing starts out true, so changes raised
        /// during construction are ignored. The flag only turns false once LoadOptions has run,
        /// either called by the owner or from the Loaded handler.
        /// </summary>
        public AudioConversionOptionsPopup()
        {
            // Must run before the handler wiring below, because it assigns the named control
            // fields from the XAML; before this call they are still null.
            InitializeComponent();

            // Add event handlers for panel options
            rbQualityLow.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            // Each lambda checks _isInitializing itself, and OptionChanged checks it again, so
            // programmatic changes made by LoadOptions never raise OptionsApplied.
            rbQualityMedium.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbQualityHigh.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            // The channel radio buttons are disabled below level 2 by UpdateFeatureAvailability,
            // and ApplyCurrentOptions only reads them at level 2 or above.
            rbChannelOriginal.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbChannelMono.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbChannelStereo.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            // Add event handlers for basic sample rate control
            cbSampleRate.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            // Both Checked and Unchecked are wired, because a CheckBox raises only one of them per
            // change.
            chkCustomBitrate.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkCustomBitrate.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbBitrate.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); }; // Add bitrate event handler

            // Add event handlers for compression controls
            chkUseCustomCompression.Checked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
            // The exclusivity update runs even while initializing, so when LoadOptions sets
            // IsChecked, the enabled states of the other mode and of the quality presets follow
            // immediately.
            chkUseCustomCompression.Unchecked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
            // The percentage label is refreshed on every value change, including changes made
            // during LoadOptions. For example, a value of 42.8 is shown as "42%" because the cast
            // truncates.
            sldCompressionLevel.ValueChanged += (s, e) => {
                // Update display text
                lblCompressionLevel.Text = $"{(int)sldCompressionLevel.Value}%";
                if (!_isInitializing) OptionChanged(s, e);
            };

            // Add event handlers for target file size controls
            chkOptimizeTargetSize.Checked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
            chkOptimizeTargetSize.Unchecked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
            // Fires on every keystroke. ApplyCurrentOptions parses this text with int.TryParse, so
            // partial or non-numeric input is stored as 0.
            txtTargetSizeKB.TextChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbTargetSizeUnit.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkTargetAllowResize.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkTargetAllowResize.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            // Add event handlers for volume adjustment controls
            chkNormalizeAudio.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkNormalizeAudio.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            chkNoiseReduction.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkNoiseReduction.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            // The volume slider is applied only at license level 1 or above. Below that,
            // VolumeLevel keeps whatever LoadOptions loaded.
            chkAdjustVolume.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkAdjustVolume.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            sliderVolume.ValueChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            // Add event handlers for metadata controls
            chkPreserveMetadata.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkPreserveMetadata.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            chkEmbedAlbumArt.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEmbedAlbumArt.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            // Add event handlers for format-specific controls
            cbMp3Encoding.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbAacProfile.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            // Optional controls are looked up by name. If the name is absent or the element has a
            // different type, the pattern match fails and no handler is attached. LoadOptions and
            // ApplyCurrentOptions repeat the same lookups, so each of these controls is handled
            // the same way everywhere.
            if (FindName("cbFlacLevel") is ComboBox flacLevel)
            {
                flacLevel.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (FindName("cbWavBitDepth") is ComboBox wavBitDepth)
            {
                wavBitDepth.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (FindName("chkOpusVbr") is CheckBox opusVbr)
            {
                opusVbr.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                opusVbr.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (FindName("cbOpusApplication") is ComboBox opusApplication)
            {
                opusApplication.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (FindName("chkVorbisQuality") is CheckBox vorbisQuality)
            {
                vorbisQuality.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                vorbisQuality.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (FindName("sliderVorbisQuality") is Slider vorbisSlider)
            {
                vorbisSlider.ValueChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            // Fast start is only made visible for formats in _formatsWithFastStart, but its value
            // is still read whenever the control exists.
            if (FindName("chkFastStart") is CheckBox fastStart)
            {
                fastStart.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                fastStart.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }

            // Add event handlers for trimming controls
            chkTrimAudio.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkTrimAudio.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            // Trim start and end are passed through as raw text. No parsing or validation happens
            // here.
            txtTrimStart.TextChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            txtTrimEnd.TextChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            // Add event handlers for fade effects
            chkApplyFade.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkApplyFade.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbFadeIn.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbFadeOut.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            // Add event handlers for speed and pitch controls
            chkAdjustSpeed.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkAdjustSpeed.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            sliderSpeed.ValueChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            chkAdjustPitch.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkAdjustPitch.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            sliderPitch.ValueChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            // Add event handlers for equalizer and compression controls
            chkApplyEqualizer.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkApplyEqualizer.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            sliderBass.ValueChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            sliderMid.ValueChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            sliderTreble.ValueChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            chkCompressAudio.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkCompressAudio.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbCompressionRatio.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbCompressionThreshold.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };

            // Add event handlers for stereo widening
            chkStereoWidening.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkStereoWidening.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            sliderStereoWidth.ValueChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            
            // Add handler for replace original checkbox
            chkReplaceOriginal.Checked += (sender, e) => OptionChanged(sender, e);
            chkReplaceOriginal.Unchecked += (sender, e) => OptionChanged(sender, e);
            
            // Add safe file options in the export section
            chkCustomSave.Checked += (sender, e) => {
                // Attempt to set the default save directory if user hasn't provided one
                if (string.IsNullOrWhiteSpace(txtCustomSaveDirectory.Text))
                {
                    // Any failure while loading settings is swallowed. The text box then stays
                    // blank and the box stays checked until the user closes the popup or clears
                    // the text.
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
                UpdateCustomSaveState();
                if (!_isInitializing) OptionChanged(sender, e);
            };
            // Unchecking hides the directory panel through UpdateCustomSaveState. The directory
            // text itself is kept, and ApplyCurrentOptions still stores it.
            chkCustomSave.Unchecked += (sender, e) => { UpdateCustomSaveState(); if (!_isInitializing) OptionChanged(sender, e); };
            // This handler is not guarded by _isInitializing. Blank text unchecks chkCustomSave
            // even while LoadOptions is running.
            txtCustomSaveDirectory.TextChanged += txtCustomSaveDirectory_TextChanged;

            // Add event handlers for trim silence controls
            if (FindName("chkTrimSilence") is CheckBox trimSilence)
            {
                trimSilence.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                trimSilence.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (FindName("cbTrimSilenceThreshold") is ComboBox trimThreshold)
            {
                trimThreshold.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            
            // Add event handlers for Sox resampler controls
            if (FindName("chkSoxResampler") is CheckBox soxResampler)
            {
                soxResampler.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                soxResampler.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }

            // Apply licensing-based enabling/disabling after controls exist
            this.Loaded += AudioConversionOptionsPopup_Loaded;
            this.Loaded += (_, __) => {
                // Failures while attaching expander animations are swallowed, so the remaining
                // Loaded handlers still run.
                try {
                    Selmelia.Utilities.ExpanderAnimations.AttachToDescendants(this);
                } catch { }
            };
            this.Loaded += (_, __) => UpdateCompressionOptimizeExclusivity();
        }

        /// <summary>
        /// Keeps the two size modes from being switched on together by disabling whichever one is
        /// not checked. Neither is ever unchecked here. At license level 0, the target-size box is
        /// disabled in every case. For example, with custom compression checked at level 1, chkComp
        /// stays enabled at opacity 1.0, chkOpt is disabled at 0.6, and all three quality presets
        /// are disabled at 0.45. If both are checked, as loaded options can make them, both end up
        /// disabled.
        /// </summary>
        private void UpdateCompressionOptimizeExclusivity()
        {
            var chkComp = this.FindName("chkUseCustomCompression") as CheckBox;
            var chkOpt = this.FindName("chkOptimizeTargetSize") as CheckBox;
            var rbLowX = this.FindName("rbQualityLow") as RadioButton;
            var rbMedX = this.FindName("rbQualityMedium") as RadioButton;
            var rbHighX = this.FindName("rbQualityHigh") as RadioButton;
            // Without both checkboxes there is nothing to arbitrate. The quality radio buttons are
            // optional and are null-checked one by one below.
            if (chkComp == null || chkOpt == null) return;

            // IsChecked is a nullable bool, so an indeterminate (null) state counts as unchecked.
            bool comp = chkComp.IsChecked == true;
            bool opt = chkOpt.IsChecked == true;
            bool anyActive = comp || opt;

            // If one is active, disable the other
            chkComp.IsEnabled = !opt;
            chkOpt.IsEnabled = !comp;

            // Enforce Pro+ for Optimize to Target Size
            if (LicenseGuard.GetLevel() < 1)
                chkOpt.IsEnabled = false;

            // Visual feedback for disabled state
            chkComp.Opacity = chkComp.IsEnabled ? 1.0 : 0.45;
            chkOpt.Opacity = chkOpt.IsEnabled ? 1.0 : 0.6;

            // Quality presets should be disabled if either compression mode is active
            if (rbLowX != null) { rbLowX.IsEnabled = !anyActive; rbLowX.Opacity = anyActive ? 0.45 : 1.0; }
            if (rbMedX != null) { rbMedX.IsEnabled = !anyActive; rbMedX.Opacity = anyActive ? 0.45 : 1.0; }
            if (rbHighX != null) { rbHighX.IsEnabled = !anyActive; rbHighX.Opacity = anyActive ? 0.45 : 1.0; }
        }

        /// <summary>
        /// Collapsed removes the element from layout, not only from view. A name that is not found,
        /// or that is not a UIElement, is ignored.
        /// </summary>
        private void SetControlVisibility(string controlName, bool isVisible)
        {
            var control = this.FindName(controlName) as UIElement;
            if (control != null)
            {
                control.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Acts only when the named element is an Expander. Any other element, or a missing name,
        /// is left alone.
        /// </summary>
        private void SetExpanderVisibility(string expanderName, bool isVisible)
        {
            var expander = this.FindName(expanderName) as Expander;
            if (expander != null)
            {
                expander.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns the first Expander, in depth-first visual-tree order, whose Header is a string
        /// containing headerKey. The match is case-sensitive. Expanders with non-string headers are
        /// skipped, and null is returned when none match.
        /// </summary>
        private Expander FindExpanderByHeader(string headerKey)
        {
            return this.FindVisualChildren<Expander>()
                .FirstOrDefault(exp => exp.Header is string st && st.Contains(headerKey));
        }

        /// <summary>
        /// Called by the owner with an output format name, which is matched case-insensitively
        /// against the format sets. A blank name changes nothing. For example, "FLAC" hides the
        /// Bitrate expander because it is not lossy, shows both metadata checkboxes, and shows the
        /// format-specific expander with only spFlacOptions. "MP4" hides the compression and
        /// quality controls but shows the format-specific expander for chkFastStart alone.
        /// </summary>
        public void UpdateFormatSupport(string outputFormat)
        {
            if (string.IsNullOrWhiteSpace(outputFormat)) return;

            bool supportsCompression = _compressionFormats.Contains(outputFormat);
            bool isLossyFormat = _lossyFormats.Contains(outputFormat);
            bool supportsMetadata = _formatsWithMetadata.Contains(outputFormat);
            bool supportsAlbumArt = _formatsWithAlbumArt.Contains(outputFormat);
            bool supportsFastStart = _formatsWithFastStart.Contains(outputFormat);

            // These calls only change visibility. Checked states and values stay as they were, and
            // ApplyCurrentOptions still reads them while hidden.
            SetControlVisibility("chkUseCustomCompression", supportsCompression);
            SetControlVisibility("spCustomCompressionControls", supportsCompression);
            SetControlVisibility("chkOptimizeTargetSize", supportsCompression);
            SetControlVisibility("spTargetSizeControls", supportsCompression);
            SetControlVisibility("lblQualityHeader", supportsCompression);
            SetControlVisibility("rbQualityLow", supportsCompression);
            SetControlVisibility("rbQualityMedium", supportsCompression);
            SetControlVisibility("rbQualityHigh", supportsCompression);

            // Only lossy formats get the Bitrate expander. For example, "OPUS" shows it and "WAV"
            // collapses it.
            var bitrateExpander = FindExpanderByHeader("Bitrate");
            if (bitrateExpander != null)
            {
                bitrateExpander.Visibility = isLossyFormat ? Visibility.Visible : Visibility.Collapsed;
            }

            var metadataExpander = FindExpanderByHeader("Metadata");
            if (metadataExpander != null)
            {
                // The metadata expander stays visible if the format supports either metadata tags
                // or album art. Each checkbox inside is then shown or collapsed on its own.
                metadataExpander.Visibility = (supportsMetadata || supportsAlbumArt)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            SetControlVisibility("chkPreserveMetadata", supportsMetadata);
            SetControlVisibility("chkEmbedAlbumArt", supportsAlbumArt);

            bool isMp3 = outputFormat.Equals("MP3", StringComparison.OrdinalIgnoreCase);
            bool isAacFamily = outputFormat.Equals("AAC", StringComparison.OrdinalIgnoreCase) ||
                               outputFormat.Equals("M4A", StringComparison.OrdinalIgnoreCase);
            bool isFlac = outputFormat.Equals("FLAC", StringComparison.OrdinalIgnoreCase);
            bool isWav = outputFormat.Equals("WAV", StringComparison.OrdinalIgnoreCase);
            bool isOpus = outputFormat.Equals("OPUS", StringComparison.OrdinalIgnoreCase);
            // "Vorbis" counts here but is in none of the sets above. For "Vorbis", the
            // compression, bitrate and metadata sections collapse, while the format-specific
            // expander shows spVorbisOptions.
            bool isVorbisFamily = outputFormat.Equals("OGG", StringComparison.OrdinalIgnoreCase) ||
                                   outputFormat.Equals("Vorbis", StringComparison.OrdinalIgnoreCase);

            var formatExpander = FindExpanderByHeader("Format-Specific");
            if (formatExpander != null)
            {
                bool anyFormatSection = isMp3 || isAacFamily || isFlac || isWav || isOpus || isVorbisFamily || supportsFastStart;
                formatExpander.Visibility = anyFormatSection ? Visibility.Visible : Visibility.Collapsed;
            }

            SetControlVisibility("spMp3Options", isMp3);
            SetControlVisibility("spAacOptions", isAacFamily);
            SetControlVisibility("spFlacOptions", isFlac);
            SetControlVisibility("spWavOptions", isWav);
            SetControlVisibility("spOpusOptions", isOpus);
            SetControlVisibility("spVorbisOptions", isVorbisFamily);
            SetControlVisibility("chkFastStart", supportsFastStart);

            // Exclusivity is recomputed only when the compression controls were just made visible,
            // so their enabled state matches the current checkboxes.
            if (supportsCompression)
            {
                UpdateCompressionOptimizeExclusivity();
            }
        }

        /// <summary>
        /// Runs each time the control is loaded. When hosted in a Popup, StaysOpen = true stops the
        /// popup from closing by itself, and closing on outside clicks is done by the window
        /// handler added below.
        /// </summary>
        private void AudioConversionOptionsPopup_Loaded(object sender, RoutedEventArgs e)
        {
            var parent = this.Parent;

            if (parent is Popup popup)
            {
                popup.StaysOpen = true;
                // The popup is centred over the window that contains this control.
                popup.PlacementTarget = Window.GetWindow(this);
                popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;

                // Ensure owner window stays focused and popup doesn't steal focus
                var ownerWindow = Window.GetWindow(this);
                if (ownerWindow is Window hostWindow)
                {
                    // Only the host window's Topmost flag is cleared. The popup itself is left as
                    // it is.
                    hostWindow.Topmost = false; // Don't make popup topmost, let owner window be focused
                }
                // Add a click handler directly to the window to handle outside clicks
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    // Closes the popup when a mouse-down in the window lands on a Panel, Window or
                    // Border and falls outside this control's bounds. For example, on a 400x300
                    // control, a click at (-10, 50) has X < 0 and closes it. Clicks whose original
                    // source is any other element, such as a Button, are ignored wherever they
                    // land.
                    window.PreviewMouseDown += (s, args) =>
                    {
                        // Only handle clicks on the window itself or on panel containers, not on content
                        if ((args.OriginalSource is System.Windows.Controls.Panel) ||
                            (args.OriginalSource is System.Windows.Window) ||
                            (args.OriginalSource is Border))
                        {
                            // The position is relative to this control, so (0,0) is its top-left
                            // corner and ActualWidth/ActualHeight mark the far edges.
                            var pos = args.GetPosition(this);
                            if (pos.X < 0 || pos.Y < 0 ||
                                pos.X > this.ActualWidth || pos.Y > this.ActualHeight)
                            {
                                popup.IsOpen = false;
                            }
                        }
                    };
                }
            }

            // Cache all section labels for easier access
            CacheSectionLabels();

            // Update feature availability based on license level
            UpdateFeatureAvailability();

            // Defaults are loaded only when the owner has not already called LoadOptions, so
            // owner-supplied options are not overwritten. This call is also what clears
            // _isInitializing if the owner never loads options.
            if (_currentOptions == null)
            {
                _currentOptions = new AudioConversionOptions();
                LoadOptions(_currentOptions);
            }
        }

        /// <summary>
        /// Indexes every SemiBold TextBlock by its normalized text, so UpdateFeatureAvailability
        /// can find section labels by name. For example, "Channel Mode:" becomes "Channel Mode",
        /// and "Sample Rate (Hz):" becomes "Sample Rate". The dictionary keeps object references,
        /// so entries still work after their Text is rewritten. Duplicate keys keep the last label
        /// found.
        /// </summary>
        private void CacheSectionLabels()
        {
            try
            {
                // ToList takes a snapshot of the lazy tree walk before the loop runs.
                foreach (var label in this.FindVisualChildren<TextBlock>()
                    .Where(tb => tb.FontWeight == FontWeights.SemiBold)
                    .ToList())
                {
                    string labelText = label.Text;

                    // Remove any colon at the end for easier lookup
                    if (labelText.EndsWith(":"))
                    {
                        labelText = labelText.Substring(0, labelText.Length - 1);
                    }

                    // Also store versions without parentheses
                    if (labelText.Contains("("))
                    {
                        labelText = labelText.Split('(')[0].Trim();
                    }

                    // Any exception stops the loop, but entries added before it stay in the cache.
                    _sectionLabels[labelText] = label;
                }
            }
            catch (Exception)
            {
                // Silently fail if controls aren't found
            }
        }

        /// <summary>
        /// Lazily walks the visual tree depth-first, yielding each matching element before its
        /// descendants. With no argument it starts from this control, which itself is never
        /// yielded. For a tree A to [B to [C], D], the order is B, C, D. Non-matching elements are
        /// still descended into.
        /// </summary>
        private IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj = null) where T : DependencyObject
        {
            if (depObj == null) depObj = this;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                if (child != null && child is T t)
                {
                    yield return t;
                }

                foreach (T childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }

        /// <summary>
        /// Walks up the visual parents, starting with current itself. Returns the nearest Expander,
        /// or null once the root is passed.
        /// </summary>
        private Expander FindAncestorExpander(DependencyObject current)
        {
            while (current != null)
            {
                if (current is Expander exp) return exp;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        // Helper method to set a control's availability based on license level
        private void SetControlAvailability(Control control, int requiredLevel, string baseText)
        {
            // Below the required level, the control is disabled, dimmed to 0.6, given the
            // requirement suffix and tooltip, and has mouse and key input swallowed in the preview
            // phase. At or above the level, the plain text, full opacity and no tooltip are
            // restored.
            if (LicenseGuard.GetLevel() < requiredLevel)
            {
                control.IsEnabled = false;
                control.Opacity = 0.6;

                string reqSuffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);

                // For ContentControls (CheckBox, RadioButton, Button, etc.)
                if (control is ContentControl contentControl)
                {
                    // For ContentControls, any XAML content is replaced with plain text: the base
                    // text plus the suffix returned for requiredLevel.
                    contentControl.Content = baseText + reqSuffix;
                }

                control.ToolTip = LicenseTierLocalization.GetRequirementTooltip(requiredLevel);
                // Block interactions smoothly while preserving tooltips on hover
                control.PreviewMouseDown += (s, e) => { e.Handled = true; };
                control.PreviewKeyDown += (s, e) => { e.Handled = true; };
            }
            else
            {
                control.IsEnabled = true;
                control.Opacity = 1.0;
                if (control is ContentControl contentControl)
                {
                    contentControl.Content = baseText;
                }
                control.ToolTip = null;
            }
        }

        // Recursive method to disable all children in a container
        private void DisableChildren(UIElement root, string tooltip)
        {
            // Recursively disables every Control in the visual subtree under root, giving each the
            // same tooltip. Non-Control elements such as panels and TextBlocks are not changed,
            // but their children are still visited.
            if (root == null) return;
            if (root is Control ctrl)
            {
                ctrl.IsEnabled = false;
                ctrl.Opacity = 0.6;
                ctrl.ToolTip = tooltip;
                // Marking preview input as handled stops it before it reaches the control or its
                // descendants.
                ctrl.PreviewMouseDown += (s, e) => { e.Handled = true; };
                ctrl.PreviewKeyDown += (s, e) => { e.Handled = true; };
            }

            int childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is UIElement childElement)
                {
                    DisableChildren(childElement, tooltip);
                }
            }
        }

        /// <summary>
        /// Applies license gating to section labels, the channel radios, the sample rate box, each
        /// Expander (matched by header substring) and the target-size checkbox. It runs from Loaded
        /// and from LoadOptions, so a later run must undo an earlier one.
        /// </summary>
        private void UpdateFeatureAvailability()
        {
            // First set section headers text directly
            if (_sectionLabels.TryGetValue("Audio Enhancements", out var enhanceLabel))
            {
                // Level 1 is the threshold for the enhancements label. Below it, the translated
                // text gets the requirement suffix.
                const int req = 1; // Pro
                var baseText = T("Audio Enhancements:");
                enhanceLabel.Text = (LicenseGuard.GetLevel() < req)
                    ? (baseText + LicenseTierLocalization.GetRequirementSuffix(req))
                    : baseText;
            }
            if (_sectionLabels.TryGetValue("Channel Mode", out var channelLabel))
            {
                // Level 2 is the threshold for the channel label, matching the three channel radio
                // buttons below.
                const int req = 2; // Premium
                var baseText = T("Channel Mode:");
                channelLabel.Text = (LicenseGuard.GetLevel() < req)
                    ? (baseText + LicenseTierLocalization.GetRequirementSuffix(req))
                    : baseText;
            }
            // The sample-rate label always shows the translated text with no suffix, at every
            // level.
            if (_sectionLabels.TryGetValue("Sample Rate", out var sampleLabel))
            {
                var baseText = T("Sample Rate:");
                sampleLabel.Text = baseText;
            }

            // Set control availability for specific controls
            SetControlAvailability(rbChannelOriginal, 2, T("Original")); // Premium
            SetControlAvailability(rbChannelMono, 2, T("Mono")); // Premium
            SetControlAvailability(rbChannelStereo, 2, T("Stereo")); // Premium
            // Allow selecting original sample rate (index 0) for all tiers
            if (cbSampleRate != null)
            {
                cbSampleRate.IsEnabled = true;
                cbSampleRate.Opacity = 1.0;
                cbSampleRate.ToolTip = null;
            }

            // Now handle the expanders
            foreach (var header in this.FindVisualChildren<Expander>())
            {
                // Header is matched through its ToString text. The branches are checked in order,
                // so a header containing several of the names takes the first matching branch.
                var headerContent = header.Header.ToString().Trim();

                // Stem Splitting - Pro
                if (headerContent.Contains("Stem Splitting"))
                {
                    const int req = 1; // Pro
                    int mw = LicenseGuard.GetLevel();
                    var label = T("Stem Splitting");
                    if (mw < req)
                    {
                        // This branch rebuilds the header from the translated name. Running it
                        // again replaces the header instead of adding a second suffix.
                        header.Header = label + LicenseTierLocalization.GetRequirementSuffix(req);
                        header.Opacity = 0.6;
                        var tip = LicenseTierLocalization.GetRequirementTooltip(req);
                        header.ToolTip = tip;

                        // Disable content
                        if (header.Content is UIElement content)
                        {
                            DisableChildren(content, tip);
                        }
                    }
                    else
                    {
                        header.Header = label;
                        header.Opacity = 1.0;
                        header.ToolTip = null;

                        // Re-enable children
                        if (header.Content is Panel content)
                        {
                            // Only direct Control children of a Panel content are re-enabled here.
                            // Deeper descendants are left as they are.
                            foreach (var child in content.Children.OfType<Control>())
                            {
                                child.IsEnabled = true;
                                child.Opacity = 1.0;
                                child.ToolTip = null;
                            }
                        }
                    }
                }

                // Bitrate Settings - No license needed
                else if (headerContent.Contains("Bitrate Settings"))
                {
                    // Bitrate settings are open at every level. The header and direct child
                    // controls are reset to enabled.
                    var label = T("Bitrate Settings");
                    header.Header = label;
                    header.Opacity = 1.0;
                    header.ToolTip = null;

                    // Ensure controls are enabled
                    if (header.Content is Panel content)
                    {
                        foreach (var child in content.Children.OfType<Control>())
                        {
                            child.IsEnabled = true;
                            child.Opacity = 1.0;
                            child.ToolTip = null;
                        }
                    }
                }

                // Volume Adjustment - Pro
                else if (headerContent.Contains("Volume Adjustment"))
                {
                    const int req = 1; // Pro
                    int mw = LicenseGuard.GetLevel();
                    var label = T("Volume Adjustment");
                    if (mw < req)
                    {
                        header.Header = label + LicenseTierLocalization.GetRequirementSuffix(req);
                        header.Opacity = 0.6;
                        var tip = LicenseTierLocalization.GetRequirementTooltip(req);
                        header.ToolTip = tip;

                        // Disable content
                        if (header.Content is UIElement content)
                        {
                            DisableChildren(content, tip);
                        }
                    }
                    else
                    {
                        header.Header = label;
                        header.Opacity = 1.0;
                        header.ToolTip = null;

                        // Re-enable children
                        if (header.Content is Panel content)
                        {
                            foreach (var child in content.Children.OfType<Control>())
                            {
                                child.IsEnabled = true;
                                child.Opacity = 1.0;
                                child.ToolTip = null;
                            }
                        }
                    }
                }

                // Metadata Options - No license needed
                else if (headerContent.Contains("Metadata Options"))
                {
                    // Metadata options are shown ungated here. ApplyCurrentOptions, however, only
                    // stores PreserveMetadata and EmbedAlbumArt at level 2.
                    var label = T("Metadata Options");
                    header.Header = label;
                    header.Opacity = 1.0;
                    header.ToolTip = null;

                    // Ensure controls are enabled
                    if (header.Content is Panel content)
                    {
                        foreach (var child in content.Children.OfType<Control>())
                        {
                            child.IsEnabled = true;
                            child.Opacity = 1.0;
                            child.ToolTip = null;
                        }
                    }
                }

                // Format-Specific Options - Pro
                else if (headerContent.Contains("Format-Specific Options"))
                {
                    // Format-specific options need level 1 here. ApplyCurrentOptions still stores
                    // MP3 encoding and AAC profile only at level 2, while the FLAC, WAV, Opus and
                    // Vorbis values are stored at any level.
                    const int req = 1; // Pro
                    int mw = LicenseGuard.GetLevel();
                    var label = T("Format-Specific Options");
                    if (mw < req)
                    {
                        header.Header = label + LicenseTierLocalization.GetRequirementSuffix(req);
                        header.Opacity = 0.6;
                        var tip = LicenseTierLocalization.GetRequirementTooltip(req);
                        header.ToolTip = tip;

                        // Disable content
                        if (header.Content is UIElement content)
                        {
                            DisableChildren(content, tip);
                        }
                    }
                    else
                    {
                        header.Header = label;
                        header.Opacity = 1.0;
                        header.ToolTip = null;

                        // Re-enable children
                        if (header.Content is Panel content)
                        {
                            foreach (var child in content.Children.OfType<Control>())
                            {
                                // Keep format selection locked for Pro users
                                if (child is ComboBox cb) continue;
                                child.IsEnabled = true;
                                child.Opacity = 1.0;
                                child.ToolTip = null;
                            }
                        }
                    }
                }

                // Trim Audio - No license needed
                else if (headerContent.Contains("Trim Audio"))
                {
                    // Keeps the header's current text but strips any requirement suffix, so
                    // repeated calls cannot stack suffixes.
                    var clean = LicenseTierLocalization.RemoveRequirementSuffix(headerContent);
                    header.Header = clean;
                    header.Opacity = 1.0;
                    header.ToolTip = null;

                    // Ensure controls are enabled
                    if (header.Content is Panel content)
                    {
                        foreach (var child in content.Children.OfType<Control>())
                        {
                            child.IsEnabled = true;
                            child.Opacity = 1.0;
                            child.ToolTip = null;
                        }
                    }
                }

                // Audio Enhancements - Pro
                else if (headerContent.Contains("Audio Enhancements") ||
                    headerContent.Contains("Audio Effects") ||
                    headerContent.Contains("Advanced Audio Effects"))
                {
                    const int req = 1; // Pro
                    int mw = LicenseGuard.GetLevel();
                    // Headers are reused minus any earlier suffix, so the original wording of each
                    // of the three matched names is kept.
                    var clean = LicenseTierLocalization.RemoveRequirementSuffix(headerContent);
                    if (mw < req)
                    {
                        header.Header = clean + LicenseTierLocalization.GetRequirementSuffix(req);
                        header.Opacity = 0.6;
                        var tip = LicenseTierLocalization.GetRequirementTooltip(req);
                        header.ToolTip = tip;

                        // Disable content
                        if (header.Content is UIElement content)
                        {
                            DisableChildren(content, tip);
                        }
                    }
                    else
                    {
                        header.Header = clean;
                        header.Opacity = 1.0;
                        header.ToolTip = null;

                        // Re-enable children
                        if (header.Content is Panel content)
                        {
                            foreach (var child in content.Children.OfType<Control>())
                            {
                                child.IsEnabled = true;
                                child.Opacity = 1.0;
                                child.ToolTip = null;
                            }
                        }
                    }
                }

                // All other sections require Premium
                else
                {
                    // Any expander not matched above needs level 2. For example, at level 1 such a
                    // section gets the level-2 suffix, 0.6 opacity and disabled content. Its
                    // header tooltip is not set in this branch.
                    const int req = 2; // Premium
                    int mw = LicenseGuard.GetLevel();
                    var clean = LicenseTierLocalization.RemoveRequirementSuffix(headerContent);
                    if (mw < req)
                    {
                        header.Header = clean + LicenseTierLocalization.GetRequirementSuffix(req);
                        header.Opacity = 0.6;

                        // Disable content
                        if (header.Content is UIElement content)
                        {
                            DisableChildren(content, "Unlock this section with Pro.");
                        }
                    }
                    else
                    {
                        header.Header = clean;
                        header.Opacity = 1.0;

                        // Re-enable children
                        if (header.Content is Panel content)
                        {
                            foreach (var child in content.Children.OfType<Control>())
                            {
                                child.IsEnabled = true;
                                child.Opacity = 1.0;
                            }
                        }
                    }
                }
            }

            // Specifically handle target size checkbox
            SetControlAvailability(chkOptimizeTargetSize, 1, T("Optimize to Target File Size"));
        }

        /// <summary>
        /// LoadOptions runs with the guard on, so resetting the controls raises no events.
        /// ApplyCurrentOptions then reads the defaults back from the controls and raises
        /// OptionsApplied once.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Reset to default options
            var defaultOptions = new AudioConversionOptions();
            LoadOptions(defaultOptions);

            // Apply the default options
            ApplyCurrentOptions();
        }

        /// <summary>
        /// Makes the given object the live options instance without copying it. ApplyCurrentOptions
        /// later writes into the same object, so the caller's instance changes too. Null is
        /// replaced by defaults. The finally block clears _isInitializing even if a parse below
        /// throws.
        /// </summary>
        public void LoadOptions(AudioConversionOptions options)
        {
            _isInitializing = true;
            try
            {
                _currentOptions = options ?? new AudioConversionOptions();

                // Set quality level
                switch (_currentOptions.Quality)
                {
                    case AudioConversionOptions.QualityLevel.Low:
                        rbQualityLow.IsChecked = true;
                        break;
                    case AudioConversionOptions.QualityLevel.Medium:
                        rbQualityMedium.IsChecked = true;
                        break;
                    case AudioConversionOptions.QualityLevel.High:
                        rbQualityHigh.IsChecked = true;
                        break;
                }

                // Set channel mode
                switch (_currentOptions.Channels)
                {
                    case AudioConversionOptions.ChannelMode.Original:
                        rbChannelOriginal.IsChecked = true;
                        break;
                    case AudioConversionOptions.ChannelMode.Mono:
                        rbChannelMono.IsChecked = true;
                        break;
                    case AudioConversionOptions.ChannelMode.Stereo:
                        rbChannelStereo.IsChecked = true;
                        break;
                }

                // Set sample rate
                if (_currentOptions.SampleRate == "none" || _currentOptions.SampleRate == "Original (No Change)")
                {
                    cbSampleRate.SelectedIndex = 0; // "Original (No Change)" is the first item
                }
                else
                {
                    // Find the matching sample rate in the combo box
                    foreach (ComboBoxItem item in cbSampleRate.Items)
                    {
                        if (item.Content.ToString() == _currentOptions.SampleRate)
                        {
                            cbSampleRate.SelectedItem = item;
                            break;
                        }
                    }
                }

                // Set bitrate options
                chkCustomBitrate.IsChecked = _currentOptions.UseCustomBitrate;

                // Find the matching bitrate in the combo box
                foreach (ComboBoxItem item in cbBitrate.Items)
                {
                    // The int is compared as text, so 192 only matches an item whose content is
                    // exactly "192".
                    if (item.Content.ToString() == _currentOptions.Bitrate.ToString())
                    {
                        cbBitrate.SelectedItem = item;
                        break;
                    }
                }

                // Set compression options
                chkUseCustomCompression.IsChecked = _currentOptions.UseCustomCompression;
                // The label is also set explicitly. Setting the slider to its current value raises
                // no ValueChanged, so the label would not update otherwise.
                sldCompressionLevel.Value = _currentOptions.CompressionLevel;
                lblCompressionLevel.Text = $"{_currentOptions.CompressionLevel}%";
                chkOptimizeTargetSize.IsChecked = _currentOptions.OptimizeToTargetSize;
                txtTargetSizeKB.Text = _currentOptions.TargetSizeKB.ToString();

                // A null unit defaults to "MB". An unknown unit leaves the previous selection.
                string unit = _currentOptions.TargetSizeUnit ?? "MB";
                foreach (ComboBoxItem item in cbTargetSizeUnit.Items)
                {
                    if (item.Content.ToString() == unit)
                    {
                        cbTargetSizeUnit.SelectedItem = item;
                        break;
                    }
                }

                chkTargetAllowResize.IsChecked = _currentOptions.AllowResizeDuringTargetSize;

                // Set volume adjustment options
                chkNormalizeAudio.IsChecked = _currentOptions.NormalizeAudio;
                chkNoiseReduction.IsChecked = _currentOptions.ApplyNoiseReduction;
                chkAdjustVolume.IsChecked = _currentOptions.AdjustVolume;
                sliderVolume.Value = _currentOptions.VolumeLevel;

                // Set metadata options
                chkPreserveMetadata.IsChecked = _currentOptions.PreserveMetadata;
                chkEmbedAlbumArt.IsChecked = _currentOptions.EmbedAlbumArt;

                // Set format-specific options
                foreach (ComboBoxItem item in cbMp3Encoding.Items)
                {
                    // Prefix match: "VBR" selects the first item whose content starts with "VBR".
                    // Mp3EncodingType must not be null, because StartsWith throws on null.
                    if (item.Content.ToString().StartsWith(_currentOptions.Mp3EncodingType))
                    {
                        cbMp3Encoding.SelectedItem = item;
                        break;
                    }
                }

                foreach (ComboBoxItem item in cbAacProfile.Items)
                {
                    if (item.Content.ToString() == _currentOptions.AacProfile)
                    {
                        cbAacProfile.SelectedItem = item;
                        break;
                    }
                }

                if (FindName("cbFlacLevel") is ComboBox flacLevel)
                {
                    foreach (ComboBoxItem item in flacLevel.Items)
                    {
                        int value;
                        // Items whose content is not an integer are skipped, not thrown on.
                        if (int.TryParse(item.Content.ToString(), out value) && value == _currentOptions.FlacCompressionLevel)
                        {
                            flacLevel.SelectedItem = item;
                            break;
                        }
                    }
                }

                if (FindName("cbWavBitDepth") is ComboBox wavBitDepth)
                {
                    foreach (ComboBoxItem item in wavBitDepth.Items)
                    {
                        // Bit depth and Opus application are matched case-insensitively. No match
                        // keeps the previous selection.
                        if (string.Equals(item.Content.ToString(), _currentOptions.WavBitDepth, StringComparison.OrdinalIgnoreCase))
                        {
                            wavBitDepth.SelectedItem = item;
                            break;
                        }
                    }
                }

                if (FindName("chkOpusVbr") is CheckBox opusVbr)
                {
                    opusVbr.IsChecked = _currentOptions.OpusVbr;
                }

                if (FindName("cbOpusApplication") is ComboBox opusApplication)
                {
                    foreach (ComboBoxItem item in opusApplication.Items)
                    {
                        if (string.Equals(item.Content.ToString(), _currentOptions.OpusApplication, StringComparison.OrdinalIgnoreCase))
                        {
                            opusApplication.SelectedItem = item;
                            break;
                        }
                    }
                }

                if (FindName("chkVorbisQuality") is CheckBox vorbisQuality)
                {
                    vorbisQuality.IsChecked = _currentOptions.UseVorbisQuality;
                }

                if (FindName("sliderVorbisQuality") is Slider vorbisSlider)
                {
                    vorbisSlider.Value = _currentOptions.VorbisQuality;
                }

                // Set trim silence options
                if (FindName("chkTrimSilence") is CheckBox trimSilence)
                {
                    trimSilence.IsChecked = _currentOptions.TrimSilence;
                }
                if (FindName("cbTrimSilenceThreshold") is ComboBox trimThreshold)
                {
                    foreach (ComboBoxItem item in trimThreshold.Items)
                    {
                        // Every threshold item must parse as an integer, or int.Parse throws. The
                        // finally block still clears the flag, but the remaining controls are not
                        // loaded.
                        if (int.Parse(item.Content.ToString()) == _currentOptions.TrimSilenceThresholdDb)
                        {
                            trimThreshold.SelectedItem = item;
                            break;
                        }
                    }
                }

                // Set Sox resampler options
                if (FindName("chkSoxResampler") is CheckBox soxResampler)
                {
                    soxResampler.IsChecked = _currentOptions.UseSoxResampler;
                }

                if (FindName("chkFastStart") is CheckBox fastStart)
                {
                    fastStart.IsChecked = _currentOptions.EnableFastStart;
                }

                // Set trimming options
                chkTrimAudio.IsChecked = _currentOptions.TrimAudio;
                txtTrimStart.Text = _currentOptions.TrimStart;
                txtTrimEnd.Text = _currentOptions.TrimEnd;

                // Set fade effects options
                chkApplyFade.IsChecked = _currentOptions.ApplyFade;
                foreach (ComboBoxItem item in cbFadeIn.Items)
                {
                    // The same integer-only rule applies to both fade lists. Durations are
                    // compared as whole numbers.
                    if (int.Parse(item.Content.ToString()) == _currentOptions.FadeInDuration)
                    {
                        cbFadeIn.SelectedItem = item;
                        break;
                    }
                }

                foreach (ComboBoxItem item in cbFadeOut.Items)
                {
                    if (int.Parse(item.Content.ToString()) == _currentOptions.FadeOutDuration)
                    {
                        cbFadeOut.SelectedItem = item;
                        break;
                    }
                }

                // Set speed and pitch options
                chkAdjustSpeed.IsChecked = _currentOptions.AdjustSpeed;
                sliderSpeed.Value = _currentOptions.SpeedFactor;
                chkAdjustPitch.IsChecked = _currentOptions.AdjustPitch;
                sliderPitch.Value = _currentOptions.PitchSemitones;

                // Set equalizer and compression options
                chkApplyEqualizer.IsChecked = _currentOptions.ApplyEqualizer;
                sliderBass.Value = _currentOptions.BassLevel;
                sliderMid.Value = _currentOptions.MidLevel;
                sliderTreble.Value = _currentOptions.TrebleLevel;

                chkCompressAudio.IsChecked = _currentOptions.CompressAudio;
                foreach (ComboBoxItem item in cbCompressionRatio.Items)
                {
                    // Only the part before ':' is compared, with a 0.1 tolerance. For example,
                    // item "4:1" gives 4.0 and matches a stored ratio of 4 or 4.05.
                    if (Math.Abs(double.Parse(item.Content.ToString().Split(':')[0]) - _currentOptions.CompressionRatio) < 0.1)
                    {
                        cbCompressionRatio.SelectedItem = item;
                        break;
                    }
                }

                foreach (ComboBoxItem item in cbCompressionThreshold.Items)
                {
                    if (int.Parse(item.Content.ToString()) == _currentOptions.CompressionThreshold)
                    {
                        cbCompressionThreshold.SelectedItem = item;
                        break;
                    }
                }

                // Set stereo widening options
                chkStereoWidening.IsChecked = _currentOptions.StereoWidening;
                sliderStereoWidth.Value = _currentOptions.StereoWidth;

                // Set SoundFont options
                txtSoundFontPath.Text = _currentOptions.SoundFontPath;
                
                // Set replace original option
                chkReplaceOriginal.IsChecked = _currentOptions.ReplaceOriginal;

                // Set export options
                chkCustomSave.IsChecked = _currentOptions.UseCustomSaveDirectory;
                // When this replaces non-blank text with blank, the TextChanged handler unchecks
                // the box that was just checked.
                txtCustomSaveDirectory.Text = _currentOptions.CustomSaveDirectory;
                
                // Update availability based on license level
                UpdateFeatureAvailability();

                // Update exclusivity state and quality state
                UpdateCompressionOptimizeExclusivity();
            }
            finally
            {
                _isInitializing = false;
            }
        }

        private void OptionChanged(object sender, object e)
        {
            // This second check covers callers that have no guard of their own: the
            // replace-original handlers and the two browse buttons.
            if (_isInitializing)
                return;

            ApplyCurrentOptions();
        }

        /// <summary>
        /// Copies the control states into _currentOptions in place and then raises OptionsApplied.
        /// Fields gated by license level are not touched below their level. At level 0, for
        /// example, Channels, volume, trim and fades keep the values from the last LoadOptions,
        /// whatever the disabled controls show.
        /// </summary>
        private void ApplyCurrentOptions()
        {
            if (_currentOptions == null)
                _currentOptions = new AudioConversionOptions();

            // Quality level
            if (rbQualityLow.IsChecked == true)
                _currentOptions.Quality = AudioConversionOptions.QualityLevel.Low;
            else if (rbQualityMedium.IsChecked == true)
                _currentOptions.Quality = AudioConversionOptions.QualityLevel.Medium;
            else
                _currentOptions.Quality = AudioConversionOptions.QualityLevel.High;

            // Premium exclusive options: only apply when available
            if (LicenseGuard.GetLevel() >= 2)
            {
                // Channel mode
                if (rbChannelOriginal.IsChecked == true)
                    _currentOptions.Channels = AudioConversionOptions.ChannelMode.Original;
                else if (rbChannelMono.IsChecked == true)
                    _currentOptions.Channels = AudioConversionOptions.ChannelMode.Mono;
                else
                    _currentOptions.Channels = AudioConversionOptions.ChannelMode.Stereo;

                // Metadata and embedded options (Premium)
                _currentOptions.PreserveMetadata = chkPreserveMetadata.IsChecked == true;
                _currentOptions.EmbedAlbumArt = chkEmbedAlbumArt.IsChecked == true;

                // Format-specific pieces (Premium)
                if (cbMp3Encoding.SelectedItem is ComboBoxItem mp3EncodingItem)
                {
                    // Tested in the order CBR, VBR, ABR against the item text. If none of them
                    // appears, the previous Mp3EncodingType stays.
                    string encoding = mp3EncodingItem.Content.ToString();
                    if (encoding.Contains("CBR")) _currentOptions.Mp3EncodingType = "CBR";
                    else if (encoding.Contains("VBR")) _currentOptions.Mp3EncodingType = "VBR";
                    else if (encoding.Contains("ABR")) _currentOptions.Mp3EncodingType = "ABR";
                }
                if (cbAacProfile.SelectedItem is ComboBoxItem aacProfileItem)
                {
                    _currentOptions.AacProfile = aacProfileItem.Content.ToString();
                }

                // Speed/pitch (Premium)
                _currentOptions.AdjustSpeed = chkAdjustSpeed.IsChecked == true;
                _currentOptions.SpeedFactor = sliderSpeed.Value;
                _currentOptions.AdjustPitch = chkAdjustPitch.IsChecked == true;
                // The int cast truncates toward zero. For example, 3.7 becomes 3 and -2.5 becomes
                // -2.
                _currentOptions.PitchSemitones = (int)sliderPitch.Value;
            }

            // Pro+ options
            if (LicenseGuard.GetLevel() >= 1)
            {
                // Volume adjustments
                _currentOptions.NormalizeAudio = chkNormalizeAudio.IsChecked == true;
                _currentOptions.ApplyNoiseReduction = chkNoiseReduction.IsChecked == true;
                _currentOptions.AdjustVolume = chkAdjustVolume.IsChecked == true;
                _currentOptions.VolumeLevel = (int)sliderVolume.Value;

                // Trimming (Pro+)
                _currentOptions.TrimAudio = chkTrimAudio.IsChecked == true;
                _currentOptions.TrimStart = txtTrimStart.Text;
                _currentOptions.TrimEnd = txtTrimEnd.Text;

                // Fades (Pro+)
                _currentOptions.ApplyFade = chkApplyFade.IsChecked == true;
                if (cbFadeIn.SelectedItem is ComboBoxItem fadeInItem)
                    _currentOptions.FadeInDuration = int.Parse(fadeInItem.Content.ToString());
                if (cbFadeOut.SelectedItem is ComboBoxItem fadeOutItem)
                    _currentOptions.FadeOutDuration = int.Parse(fadeOutItem.Content.ToString());

                // Equalizer and compression (Pro+)
                _currentOptions.ApplyEqualizer = chkApplyEqualizer.IsChecked == true;
                _currentOptions.BassLevel = (int)sliderBass.Value;
                _currentOptions.MidLevel = (int)sliderMid.Value;
                _currentOptions.TrebleLevel = (int)sliderTreble.Value;

                // Stereo widening (Pro+)
                _currentOptions.StereoWidening = chkStereoWidening.IsChecked == true;
                // Rounded to one decimal place. For example, a slider value of 1.26 is stored as
                // 1.3.
                _currentOptions.StereoWidth = Math.Round(sliderStereoWidth.Value, 1);
            }
            // Sample rate: Free should store "none" for original
            if (cbSampleRate.SelectedIndex == 0)
            {
                _currentOptions.SampleRate = "none";
            }
            else
            {
                if (cbSampleRate.SelectedItem is ComboBoxItem sampleRateItem)
                {
                    _currentOptions.SampleRate = sampleRateItem.Content.ToString();
                }
                else
                {
                    _currentOptions.SampleRate = "none"; // Fallback to original
                }
            }

            // Custom bitrate checkbox
            _currentOptions.UseCustomBitrate = chkCustomBitrate.IsChecked == true;

            // Selected bitrate, falling back to 128 kbps
            if (cbBitrate.SelectedItem is ComboBoxItem bitrateItem && int.TryParse(bitrateItem.Content.ToString(), out int bitrate))
            {
                _currentOptions.Bitrate = bitrate;
            }
            else
            {
                _currentOptions.Bitrate = 128;
            }

            // Custom compression options
            _currentOptions.UseCustomCompression = chkUseCustomCompression.IsChecked == true;
            // Truncated like the label: 42.8 is stored as 42.
            _currentOptions.CompressionLevel = (int)sldCompressionLevel.Value;
            _currentOptions.OptimizeToTargetSize = chkOptimizeTargetSize.IsChecked == true;

            // Update target size info from active target size controls
            if (int.TryParse(txtTargetSizeKB.Text, out int targetSize))
            {
                _currentOptions.TargetSizeKB = targetSize;
            }
            else
            {
                _currentOptions.TargetSizeKB = 0;
            }

            // With no unit selected, TargetSizeUnit keeps its previous value.
            if (cbTargetSizeUnit.SelectedItem is ComboBoxItem unitItem)
            {
                _currentOptions.TargetSizeUnit = unitItem.Content?.ToString() ?? "MB";
            }

            _currentOptions.AllowResizeDuringTargetSize = chkTargetAllowResize.IsChecked == true;

            // Equalizer and compression options
            _currentOptions.CompressAudio = chkCompressAudio.IsChecked == true;
            if (cbCompressionRatio.SelectedItem is ComboBoxItem comboBoxItemRatio)
            {
                string selectedRepresentation = comboBoxItemRatio.Content.ToString();
                // Handle different possible formats: "1:1", "2:1", etc.
                _currentOptions.CompressionRatio = double.Parse(selectedRepresentation.Split(':')[0]);
            }

            if (cbCompressionThreshold.SelectedItem is ComboBoxItem comboBoxItemThreshold)
                _currentOptions.CompressionThreshold = int.Parse(comboBoxItemThreshold.Content.ToString());

            // SoundFont path
            _currentOptions.SoundFontPath = txtSoundFontPath.Text;

            // The FLAC level is stored only when the selected item parses as an integer. Otherwise
            // the previous level stays.
            if (FindName("cbFlacLevel") is ComboBox flacLevel && flacLevel.SelectedItem is ComboBoxItem flacItem)
            {
                if (int.TryParse(flacItem.Content.ToString(), out int level))
                {
                    _currentOptions.FlacCompressionLevel = level;
                }
            }

            if (FindName("cbWavBitDepth") is ComboBox wavBitDepth && wavBitDepth.SelectedItem is ComboBoxItem wavItem)
            {
                _currentOptions.WavBitDepth = wavItem.Content.ToString();
            }

            if (FindName("chkOpusVbr") is CheckBox opusVbr)
            {
                _currentOptions.OpusVbr = opusVbr.IsChecked == true;
            }

            if (FindName("cbOpusApplication") is ComboBox opusApplication && opusApplication.SelectedItem is ComboBoxItem opusItem)
            {
                _currentOptions.OpusApplication = opusItem.Content.ToString();
            }

            if (FindName("chkVorbisQuality") is CheckBox vorbisQuality)
            {
                _currentOptions.UseVorbisQuality = vorbisQuality.IsChecked == true;
            }

            if (FindName("sliderVorbisQuality") is Slider vorbisSlider)
            {
                _currentOptions.VorbisQuality = (int)vorbisSlider.Value;
            }

            // Trim Silence options
            if (FindName("chkTrimSilence") is CheckBox trimSilence)
            {
                _currentOptions.TrimSilence = trimSilence.IsChecked == true;
            }
            // Silence-threshold items must parse as integers, as in LoadOptions.
            if (FindName("cbTrimSilenceThreshold") is ComboBox trimThreshold && trimThreshold.SelectedItem is ComboBoxItem threshItem)
            {
                _currentOptions.TrimSilenceThresholdDb = int.Parse(threshItem.Content.ToString());
            }

            // Sox resampler options
            if (FindName("chkSoxResampler") is CheckBox soxResampler)
            {
                _currentOptions.UseSoxResampler = soxResampler.IsChecked == true;
            }

            if (FindName("chkFastStart") is CheckBox fastStart)
            {
                _currentOptions.EnableFastStart = fastStart.IsChecked == true;
            }

            // Apply replace original checkbox
            _currentOptions.ReplaceOriginal = chkReplaceOriginal.IsChecked == true;

            // Apply custom export directory selection
            _currentOptions.UseCustomSaveDirectory = chkCustomSave.IsChecked == true;
            // The directory text is stored even when UseCustomSaveDirectory is false.
            _currentOptions.CustomSaveDirectory = txtCustomSaveDirectory.Text;

            // Raise the event
            OptionsApplied?.Invoke(this, new AudioConversionOptionsEventArgs(_currentOptions));
        }

        /// <summary>
        /// With a blank directory, unchecking the box first raises Unchecked, which already applies
        /// the options. ApplyCurrentOptions then runs again, so OptionsApplied can be raised twice
        /// before the popup closes.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtCustomSaveDirectory.Text))
            {
                chkCustomSave.IsChecked = false;
            }

            ApplyCurrentOptions();

            // Close the popup properly
            var parentPopup = this.Parent as Popup;
            // If the control is not hosted directly in a Popup, the options are applied but
            // nothing is closed.
            if (parentPopup != null)
            {
                parentPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// The chosen path is written both to the text box and to _currentOptions. If
        /// _isInitializing is still true, OptionChanged returns early, so the path is stored but no
        /// event is raised.
        /// </summary>
        private void btnBrowseSoundFont_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // The filter string is passed through T without arguments, so its '|' and ';'
            // separators reach the dialog unchanged, except for any changes made by the
            // translation.
            openFileDialog.Filter = T("SoundFont Files (*.sf2;*.sf3)|*.sf2;*.sf3|All files (*.*)|*.*");
            openFileDialog.Title = T("Select a SoundFont");

            if (openFileDialog.ShowDialog() == true)
            {
                txtSoundFontPath.Text = openFileDialog.FileName;

                // Directly update the current options for immediate preview
                if (_currentOptions == null)
                    _currentOptions = new AudioConversionOptions();

                _currentOptions.SoundFontPath = openFileDialog.FileName;

                // Trigger the OptionChanged event to update the preview
                OptionChanged(sender, e);
            }
        }

        private void btnBrowseCustomSaveDirectory_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder dialog, disposed by the using block. OptionChanged is
            // called explicitly because the text box's own TextChanged handler never applies
            // options.
            using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtCustomSaveDirectory.Text = folderBrowserDialog.SelectedPath;
                    OptionChanged(sender, e);
                }
            }
        }

        /// <summary>
        /// The only rule here: blank text unchecks custom save. Unchecking raises
        /// chkCustomSave.Unchecked, which hides the panel and applies the options.
        /// </summary>
        private void txtCustomSaveDirectory_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtCustomSaveDirectory.Text))
            {
                if (chkCustomSave.IsChecked == true)
                {
                    chkCustomSave.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Shows or hides the custom-save panel with a fade. Settings are read on every call.
        /// Reduce motion skips the animation, and animSpeed scales the duration. A speed outside
        /// (0, 10), or missing settings, gives 1.0. For example, a speed of 2 gives a 400 ms
        /// fade-in and a 300 ms fade-out.
        /// </summary>
        private void UpdateCustomSaveState()
        {
            bool isChecked = chkCustomSave.IsChecked == true;
            
            // Check Reduce motion setting
            var settingsData = Selmelia.Utilities.UserSettings.LoadSettings();
            bool reduceMotion = settingsData?.ReduceMotion ?? false;
            double animSpeed = settingsData?.AnimationSpeed is double s && s > 0 && s < 10 ? s : 1.0;
            
            if (isChecked)
            {
                // The panel is made visible before the fade-in starts, so the animation can be
                // seen.
                spCustomSave.Visibility = Visibility.Visible;
                
                if (reduceMotion)
                {
                    spCustomSave.Opacity = 1.0;
                    return;
                }

                // Fades from 0 to 1 with ease-out. The animation then holds opacity at 1.
                var anim = new DoubleAnimation { From = 0.0, To = 1.0, Duration = TimeSpan.FromMilliseconds(200 * animSpeed), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                spCustomSave.BeginAnimation(UIElement.OpacityProperty, anim);
            }
            else
            {
                if (reduceMotion)
                {
                    spCustomSave.Opacity = 0.0;
                    spCustomSave.Visibility = Visibility.Collapsed;
                    return;
                }

                var anim = new DoubleAnimation { From = 1.0, To = 0.0, Duration = TimeSpan.FromMilliseconds(150 * animSpeed), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                // The panel is collapsed only after the fade-out finishes. Collapsing it earlier
                // would cut the animation off.
                anim.Completed += (s, e) => spCustomSave.Visibility = Visibility.Collapsed;
                spCustomSave.BeginAnimation(UIElement.OpacityProperty, anim);
            }
        }
    }
}
