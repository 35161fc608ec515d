/*
 * Backs a WPF options panel for image conversion. It maps an ImageConversionOptions instance onto
 * named controls, reads the controls back, writes them to UserSettings and raises OptionsApplied
 * after each save. LoadOptions fills the controls, either from the options passed in or from saved
 * settings, while _isInitializing is set, so the change handlers wired in the constructor refresh
 * labels but skip SaveCurrentOptions until loading ends. UpdateFormatSupport and
 * UpdateInputFormatSupport show or hide sections for the chosen formats. UpdateFeatureAvailability
 * and UpdateCompressionOptimizeExclusivity enable or dim controls by license level and by which
 * compression path is on. The panel runs inside a Popup, or as a modal window through
 * ShowAsWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>
    /// Image-specific conversion options popup. Contains all image conversion settings.
    /// </summary>
    public partial class ImageConversionOptionsPopup : UserControl
    {
        /// <summary>
        /// The options being edited, holding the values last loaded or last read back from the
        /// controls. It starts as null despite the null! annotation, and stays null until
        /// LoadOptions or SaveCurrentOptions assigns it, which is why SaveCurrentOptions checks for
        /// null first. The same instance is handed to OptionsApplied subscribers.
        /// </summary>
        private ImageConversionOptions _currentOptions = null!;
        /// <summary>
        /// True while code sets controls itself: the constructor body, LoadOptions and
        /// btnReset_Click. Every change handler checks it, so filling many controls does not
        /// trigger one save per control. Label updates inside those handlers still run. LoadOptions
        /// and btnReset_Click clear it in a finally block, so an exception cannot leave saving
        /// switched off.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Raised at the end of every SaveCurrentOptions call with _currentOptions. The close
        /// handlers raise it once more after their own save, so a subscriber can receive it more
        /// than once for a single close.
        /// </summary>
        public event EventHandler<ImageConversionOptionsEventArgs>? OptionsApplied;

        // Format capabilities
        private static readonly HashSet<string> _compressionFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "JPEG", "JPG", "WEBP", "AVIF", "JXL", "HEIC", "HEIF", "PNG", "BMP", "TIFF", "TIF", "GIF", "APNG", "ICO", "CUR", "TGA", "JP2", "J2K", "DDS" };
        /// <summary>
        /// Every format set uses StringComparer.OrdinalIgnoreCase, so "jpeg" and "JPEG" match alike
        /// when UpdateFormatSupport tests the output format name. This set decides whether
        /// chkHighColorFidelity is shown.
        /// </summary>
        private static readonly HashSet<string> _formatsWithChromaSubsampling = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "JPEG", "JPG", "WEBP", "AVIF", "JXL", "HEIC", "HEIF", "JP2", "J2K" };
        /// <summary>
        /// Output formats for which the HDRI Tools expander (expHdrTools) is made visible.
        /// </summary>
        private static readonly HashSet<string> _hdrFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "EXR", "HDR", "TIFF", "TIF", "AVIF", "JXL", "RGBE" };
        private static readonly HashSet<string> _animatedFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "GIF", "APNG", "WEBP" };
        /// <summary>
        /// Output formats for which chkTransparency is made visible. ICO and DDS are members, so
        /// the checkbox stays visible even when their special blocks hide the compression controls.
        /// </summary>
        private static readonly HashSet<string> _formatsWithTransparency = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "PNG", "WEBP", "TIFF", "TIF", "GIF", "APNG", "AVIF", "JXL", "ICO", "CUR", "EXR", "HEIC", "HEIF", "TGA", "JP2", "J2K", "DDS" };
        /// <summary>
        /// Output formats for which chkPreserveMetadata is made visible.
        /// </summary>
        private static readonly HashSet<string> _formatsWithMetadata = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "JPEG", "JPG", "PNG", "TIFF", "TIF", "WEBP", "AVIF", "JXL", "HEIC", "HEIF", "JP2", "J2K", "EXR" };

        /// <summary>
        /// The constructor wires every change handler and then sets the initial dependent state,
        /// with _isInitializing held true for the whole body. Controls looked up with FindName are
        /// optional: when a name is absent from the markup, its handler is not attached. Controls
        /// used directly as fields, such as rbQualityLow or cbResizeMode, must exist or the
        /// constructor throws.
        /// </summary>
        public ImageConversionOptionsPopup()
        {
            _isInitializing = true;
            InitializeComponent();

            // Apply animated expander transitions (header-only toggle + smooth height) to every Expander in this popup
            this.Loaded += (s, e) =>
            {
                // Loaded fires again whenever the control re-enters the visual tree, so this
                // attach step runs on every load. Any exception it raises is swallowed, so a
                // failed animation hookup does not stop the panel from opening.
                try
                {
                    // attach handlers to nested expanders in this popup
                    ExpanderAnimations.AttachToDescendants(this);
                }
                catch { }
            };

            // Wire up controls for change tracking
            if (FindName("chkUseCustomCompression") is System.Windows.Controls.CheckBox chkComp)
                chkComp.Click += (s, e) =>
                {
                    // The custom-compression and optimize-to-size checkboxes change each other's
                    // enabled state, so exclusivity is recomputed on every click before the save
                    // reads their values.
                    UpdateCompressionOptimizeExclusivity();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            if (FindName("sldCompressionLevel") is System.Windows.Controls.Slider sldComp && FindName("lblCompressionLevel") is System.Windows.Controls.TextBlock lblComp)
            {
                sldComp.ValueChanged += (s, e) =>
                {
                    // The label shows the slider value cut to an integer, so 72.6 becomes "72%".
                    // The label updates even during initialization; only the save is skipped.
                    lblComp.Text = ((int)sldComp.Value) + "%";
                    if (!_isInitializing) SaveCurrentOptions();
                };
            }
            if (FindName("chkOptimizeTargetSize") is System.Windows.Controls.CheckBox chkTarget)
                chkTarget.Click += (s, e) =>
                {
                    // Same exclusivity refresh as the custom compression box, because either box
                    // can lock the other.
                    UpdateCompressionOptimizeExclusivity();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            if (FindName("chkTargetAllowResize") is System.Windows.Controls.CheckBox chkAllowResize)
                chkAllowResize.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("txtTargetSizeKB") is TextBox txtTarget)
            {
                // Text boxes save on LostFocus rather than on each keystroke, so a half-typed
                // number is not stored. PreviewTextInput limits typed characters to digits.
                txtTarget.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
                txtTarget.PreviewTextInput += NumericTextBox_PreviewTextInput;
            }
            // Choosing a unit saves at once; SaveCurrentOptions stores the item's displayed text
            // as TargetSizeUnit.
            if (FindName("cbTargetSizeUnit") is ComboBox cbUnit)
                cbUnit.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("sldResizePercent") is Slider sldPct && FindName("lblResizePercent") is TextBlock lblPct)
            {
                sldPct.ValueChanged += (s, e) =>
                {
                    // Same integer-truncated percentage label as the compression slider;
                    // SaveCurrentOptions clamps the stored value separately to 10–200.
                    lblPct.Text = ((int)sldPct.Value) + "%";
                    if (!_isInitializing) SaveCurrentOptions();
                };
            }

            // Wire up save handlers - only on Checked (not Unchecked)
            rbQualityLow.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            rbQualityMedium.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            rbQualityHigh.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            rbQualityLossless.Checked += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            // Changing the resize mode first swaps which dimension panel is visible, then saves.
            // SaveCurrentOptions maps the selected index to a ResizeMode, while the panel switch
            // uses the item's text.
            cbResizeMode.SelectionChanged += (s, e) => { UpdateResizePanelsVisibility(); if (!_isInitializing) SaveCurrentOptions(); };
            txtCustomWidth.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            txtCustomHeight.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            txtMaxDimension.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            txtCustomWidth.KeyDown += TextBox_KeyDown;   // Enter key clears focus
            txtCustomHeight.KeyDown += TextBox_KeyDown;
            txtMaxDimension.KeyDown += TextBox_KeyDown;
            txtCustomWidth.PreviewTextInput += NumericTextBox_PreviewTextInput;
            txtCustomHeight.PreviewTextInput += NumericTextBox_PreviewTextInput;
            txtMaxDimension.PreviewTextInput += NumericTextBox_PreviewTextInput;
            // An index of -1 (no selection) is skipped here and in SaveCurrentOptions, so it is
            // never cast into a ColorHandling or CompressionOptimization value.
            cbColorMode.SelectionChanged += (s, e) => { if (!_isInitializing && cbColorMode.SelectedIndex >= 0) SaveCurrentOptions(); };
            cbOptimization.SelectionChanged += (s, e) => { if (!_isInitializing && cbOptimization.SelectedIndex >= 0) SaveCurrentOptions(); };
            chkPreserveMetadata.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkSharpenImage.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            chkTransparency.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            // This checkbox only triggers a save. SaveCurrentOptions takes UseHardwareAcceleration
            // from the EnableGPUAcceleration setting, not from this checkbox.
            if (FindName("chkGPUAccel") is CheckBox chkGPU)
                chkGPU.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("cbResizeFilter") is ComboBox cbFilter)
                cbFilter.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("cbGifDithering") is ComboBox cbDither)
                cbDither.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("txtGifMaxColors") is TextBox txtGifC)
            {
                txtGifC.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
                txtGifC.PreviewTextInput += NumericTextBox_PreviewTextInput;
            }
            if (FindName("txtGifLoop") is TextBox txtGifL)
            {
                txtGifL.LostFocus += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
                txtGifL.PreviewTextInput += NumericTextBox_PreviewTextInput;
            }
            // Shown only for formats in _formatsWithChromaSubsampling; its value is stored as
            // HighColorFidelity.
            if (FindName("chkHighColorFidelity") is CheckBox chkHDR)
                chkHDR.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            // HDR pipeline controls
            if (FindName("chkEnableHdrPipeline") is CheckBox chkHdrPipeline)
                chkHdrPipeline.Click += (s, e) =>
                {
                    // Toggling the pipeline refreshes the exposure, highlight and gamma labels
                    // before saving.
                    UpdateHdrSliderLabels();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            if (FindName("cbHdrToneMapping") is ComboBox cbToneMap)
                cbToneMap.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("cbHdrOutputIntent") is ComboBox cbOutputIntent)
                cbOutputIntent.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("sldHdrExposure") is Slider sldExposure)
                sldExposure.ValueChanged += (s, e) =>
                {
                    // Each HDR slider rewrites all three labels on every value change, not only
                    // its own.
                    UpdateHdrSliderLabels();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            if (FindName("sldHdrHighlights") is Slider sldHighlights)
                sldHighlights.ValueChanged += (s, e) =>
                {
                    UpdateHdrSliderLabels();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            if (FindName("sldHdrGamma") is Slider sldGamma)
                sldGamma.ValueChanged += (s, e) =>
                {
                    UpdateHdrSliderLabels();
                    if (!_isInitializing) SaveCurrentOptions();
                };
            if (FindName("chkHdrPrefer16Bit") is CheckBox chkPrefer16)
                chkPrefer16.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            // DDS controls save like the others; SaveCurrentOptions reads the combo through its
            // item Tag, not its index.
            if (FindName("cbDdsCompression") is ComboBox cbDds)
                cbDds.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("chkDdsGenerateMipmaps") is CheckBox chkDdsMip)
                chkDdsMip.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("chkDdsResizePowerOfTwo") is CheckBox chkDdsPot)
                chkDdsPot.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            // The preset sets the combo selection, whose SelectionChanged handler saves at once.
            // Setting IsChecked in code does not raise Click, so the mipmap and power-of-two
            // values reach storage only through the save that follows the preset.
            if (FindName("btnDdsGameReady") is Button btnDdsPreset)
                btnDdsPreset.Click += (s, e) =>
                {
                    ApplyDdsGameReadyPreset();
                    if (!_isInitializing) SaveCurrentOptions();
                };

            // All nine ICO size checkboxes and the BMP compatibility box share one save handler;
            // any name missing from the markup is skipped.
            foreach (var icoName in new[] { "chkIcoSize16", "chkIcoSize20", "chkIcoSize24", "chkIcoSize32",
                                            "chkIcoSize40", "chkIcoSize48", "chkIcoSize64",
                                            "chkIcoSize128", "chkIcoSize256", "chkIcoBmpCompat" })
            {
                if (FindName(icoName) is CheckBox chkIcoBox)
                    chkIcoBox.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            }

            // Vector export controls appear only for vector input (see UpdateInputFormatSupport),
            // but they save whenever they change.
            if (FindName("cbVectorDpi") is ComboBox cbVectorDpi)
                cbVectorDpi.SelectionChanged += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("chkVectorExportAreaDrawing") is CheckBox chkVectorExportAreaDrawing)
                chkVectorExportAreaDrawing.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };
            if (FindName("chkVectorPlainSvg") is CheckBox chkVectorPlainSvg)
                chkVectorPlainSvg.Click += (s, e) => { if (!_isInitializing) SaveCurrentOptions(); };

            // Checking custom save fills an empty directory box from the stored default directory
            // before the panel fades in and the options are saved. A directory already typed is
            // kept.
            chkCustomSave.Checked += (s, e) =>
            {
                var sData = UserSettings.LoadSettings();
                if (string.IsNullOrEmpty(txtSaveDirectory.Text) && !string.IsNullOrEmpty(sData.DefaultCustomSaveDirectory))
                {
                    txtSaveDirectory.Text = sData.DefaultCustomSaveDirectory;
                }
                UpdateCustomSaveState();
                if (!_isInitializing) SaveCurrentOptions();
            };
            // Unchecking only hides the panel and saves; the directory text is left in place.
            chkCustomSave.Unchecked += (s, e) =>
            {
                UpdateCustomSaveState();
                if (!_isInitializing) SaveCurrentOptions();
            };
            // Editing the directory does not save by itself. The TextChanged handler only unchecks
            // custom save when the box is cleared, and that uncheck is what saves.
            txtSaveDirectory.TextChanged += txtSaveDirectory_TextChanged;
            btnBrowseSaveDirectory.Click += btnBrowseSaveDirectory_Click;

            // Initialize dimension panel visibility
            this.Loaded += ImageConversionOptionsPopup_Loaded;

            // Initialize compression/optimize exclusivity state
            UpdateCompressionOptimizeExclusivity();

            // Initialize HDR labels
            UpdateHdrSliderLabels();

            // Saving is switched on only after all wiring and initial state are done. LoadOptions
            // and btnReset_Click raise the flag again while they fill controls.
            _isInitializing = false;
        }

        // HDRI Pipeline Labels
        private void UpdateHdrSliderLabels()
        {
            // Formats the three HDR labels from the current slider values; each slider and label
            // pair is skipped if either control is missing. Exposure shows one decimal with an
            // explicit plus for zero and positive values, so 2 becomes "+2.0 EV" and -0.5 becomes
            // "-0.5 EV".
            if (FindName("sldHdrExposure") is Slider sldExposure)
            {
                if (FindName("lblHdrExposure") is TextBlock lblExposure)
                {
                    // Negative values already carry a minus sign from the number format, so only
                    // the plus is added.
                    string sign = sldExposure.Value >= 0 ? "+" : "";
                    lblExposure.Text = $"{sign}{sldExposure.Value:0.0} EV";
                }
            }
            if (FindName("sldHdrHighlights") is Slider sldHighlights)
            {
                if (FindName("lblHdrHighlights") is TextBlock lblHighlights)
                {
                    // Highlights show one decimal and a multiplier sign, so 1.2 becomes "1.2x".
                    // Gamma below shows two decimals, so 2.2 becomes "2.20".
                    lblHighlights.Text = $"{sldHighlights.Value:0.0}x";
                }
            }
            if (FindName("sldHdrGamma") is Slider sldGamma)
            {
                if (FindName("lblHdrGamma") is TextBlock lblGamma)
                {
                    lblGamma.Text = $"{sldGamma.Value:0.00}";
                }
            }
        }

        /// <summary>
        /// Recomputes the enabled state and dimming of both compression paths and the four quality
        /// presets from the current checkbox states. It returns without changes if any of its four
        /// required controls is missing. Setting IsChecked in code does not raise Click, so
        /// LoadOptions, the constructor and reset call this after setting the boxes.
        /// </summary>
        private void UpdateCompressionOptimizeExclusivity()
        {
            if (FindName("chkUseCustomCompression") is not CheckBox chkComp ||
                FindName("sldCompressionLevel") is not Slider sldComp ||
                FindName("chkOptimizeTargetSize") is not CheckBox chkOpt ||
                FindName("spCustomCompressionControls") is not StackPanel spComp)
                return;

            // Custom compression and optimize-to-target-size exclude each other.
            bool optimizeTargetActive = chkOpt.IsChecked == true;
            // Tracing the cases: with custom on and optimize off, the optimize box is disabled,
            // the level slider is enabled and the presets are dimmed. With optimize on and custom
            // off, the custom box and the slider are disabled and the presets are dimmed. With
            // both off, both boxes are enabled, the slider is disabled and the presets are
            // enabled.
            bool customCompressionActive = chkComp.IsChecked == true;

            // Quality presets are locked while either path is active.
            bool presetLocked = customCompressionActive || optimizeTargetActive;
            // If both flags arrive set from saved settings, each box disables the other and the
            // slider panel stays disabled, since the custom level also needs optimize to be off.
            bool customLevelActive = customCompressionActive && !optimizeTargetActive;

            if (optimizeTargetActive)
            {
                chkComp.IsEnabled = false;
            }
            else
            {
                chkComp.IsEnabled = true;
            }

            if (customCompressionActive)
            {
                chkOpt.IsEnabled = false;
            }
            else
            {
                chkOpt.IsEnabled = true;
            }

            // Optimize to target size requires a licensed tier.
            if (LicenseGuard.GetLevel() < 1)
            {
                // Below license level 1 the optimize box is disabled even when custom compression
                // is off. This runs after the exclusivity assignment, so it overrides that result.
                // The box's checked state is not changed.
                chkOpt.IsEnabled = false;
            }

            // Apply visual state to compression checkbox
            if (!chkComp.IsEnabled)
            {
                // Opacity follows the final enabled state computed above, including the license
                // override.
                chkComp.Opacity = 0.45;
            }
            else
            {
                chkComp.Opacity = 1.0;
            }

            // Apply visual state to optimize checkbox
            if (!chkOpt.IsEnabled)
            {
                chkOpt.Opacity = 0.6;
            }
            else
            {
                chkOpt.Opacity = 1.0;
            }

            // The slider and its panel are usable only when custom compression is on and optimize
            // is off; otherwise the panel is dimmed to 0.45.
            sldComp.IsEnabled = customLevelActive;
            spComp.IsEnabled = customLevelActive;
            spComp.Opacity = customLevelActive ? 1.0 : 0.45;

            // Each preset button is disabled and dimmed while either compression path is active;
            // buttons missing from the markup are skipped.
            if (FindName("rbQualityLow") is RadioButton rbLow)
            {
                rbLow.IsEnabled = !presetLocked;
                rbLow.Opacity = presetLocked ? 0.45 : 1.0;
            }
            if (FindName("rbQualityMedium") is RadioButton rbMed)
            {
                rbMed.IsEnabled = !presetLocked;
                rbMed.Opacity = presetLocked ? 0.45 : 1.0;
            }
            if (FindName("rbQualityHigh") is RadioButton rbHigh)
            {
                rbHigh.IsEnabled = !presetLocked;
                rbHigh.Opacity = presetLocked ? 0.45 : 1.0;
            }
            if (FindName("rbQualityLossless") is RadioButton rbLossless)
            {
                rbLossless.IsEnabled = !presetLocked;
                rbLossless.Opacity = presetLocked ? 0.45 : 1.0;
            }
        }

        /// <summary>
        /// Collapses rather than hides, so a hidden control takes no layout space. Names that are
        /// not found are ignored, and any UIElement is accepted.
        /// </summary>
        private void SetControlVisibility(string controlName, Boolean isVisible)
        {
            if (FindName(controlName) is UIElement element)
            {
                element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Acts only when the named element is an Expander; an element of another type under that
        /// name is left unchanged.
        /// </summary>
        private void SetExpanderVisibility(string expanderName, bool isVisible)
        {
            if (FindName(expanderName) is Expander exp)
            {
                exp.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows or hides option groups for an output format name, such as "PNG". Order matters:
        /// the general pass from the format sets runs first, then the ICO and DDS blocks hide the
        /// compression controls and presets again. For example, "DDS" is in _compressionFormats, so
        /// the first pass shows them and the DDS block then collapses them. Blank input returns
        /// without changing anything. Only visibility is set here; enabled state comes from the
        /// exclusivity call at the end.
        /// </summary>
        public void UpdateFormatSupport(string outputFormat)
        {
            if (string.IsNullOrWhiteSpace(outputFormat)) return;

            bool supportsCompression = _compressionFormats.Contains(outputFormat);
            bool supportsChromaSubsampling = _formatsWithChromaSubsampling.Contains(outputFormat);
            bool supportsHDR = _hdrFormats.Contains(outputFormat);
            bool supportsTransparency = _formatsWithTransparency.Contains(outputFormat);
            bool supportsMetadata = _formatsWithMetadata.Contains(outputFormat);

            // Toggle UI sections based on dictionaries
            SetControlVisibility("chkUseCustomCompression", supportsCompression);
            SetControlVisibility("spCustomCompressionControls", supportsCompression);
            SetControlVisibility("chkOptimizeTargetSize", supportsCompression);
            SetControlVisibility("spTargetSizeControls", supportsCompression);

            // Image Quality presets only apply to lossy/quality-based formats.
            SetControlVisibility("lblQualityHeader", supportsCompression);
            SetControlVisibility("rbQualityLow", supportsCompression);
            SetControlVisibility("rbQualityMedium", supportsCompression);
            SetControlVisibility("rbQualityHigh", supportsCompression);
            SetControlVisibility("rbQualityLossless", supportsCompression);

            // The ICO and DDS blocks do not override this checkbox, so it follows
            // _formatsWithChromaSubsampling alone.
            SetControlVisibility("chkHighColorFidelity", supportsChromaSubsampling);
            SetExpanderVisibility("expHdrTools", supportsHDR);

            // ICO format — show ICO-specific settings; hide irrelevant options
            bool isIco = outputFormat.Equals("ICO", StringComparison.OrdinalIgnoreCase);
            // The ICO expander is collapsed for every other format, so switching away from ICO
            // hides it again.
            SetExpanderVisibility("expIcoSettings", isIco);
            if (isIco)
            {
                SetControlVisibility("chkUseCustomCompression", false);
                SetControlVisibility("spCustomCompressionControls", false);
                SetControlVisibility("chkOptimizeTargetSize", false);
                SetControlVisibility("spTargetSizeControls", false);

                // ICO uses PNG compression inside each frame — quality presets are irrelevant.
                SetControlVisibility("lblQualityHeader", false);
                SetControlVisibility("rbQualityLow", false);
                SetControlVisibility("rbQualityMedium", false);
                SetControlVisibility("rbQualityHigh", false);
                SetControlVisibility("rbQualityLossless", false);
            }

            // DDS format — show DDS settings; hide compression controls and quality presets
            bool isDds = outputFormat.Equals("DDS", StringComparison.OrdinalIgnoreCase);
            // As with ICO, the DDS expander is collapsed for every non-DDS format.
            SetExpanderVisibility("expDdsSettings", isDds);
            if (isDds)
            {
                SetControlVisibility("chkUseCustomCompression", false);
                SetControlVisibility("spCustomCompressionControls", false);
                SetControlVisibility("chkOptimizeTargetSize", false);
                SetControlVisibility("spTargetSizeControls", false);

                // DDS uses BCn block compression — quality presets are irrelevant
                SetControlVisibility("lblQualityHeader", false);
                SetControlVisibility("rbQualityLow", false);
                SetControlVisibility("rbQualityMedium", false);
                SetControlVisibility("rbQualityHigh", false);
                SetControlVisibility("rbQualityLossless", false);
            }

            // Restore the standard quality labels.
            ApplyDdsQualityLabels(false);
            // Transparency and metadata depend only on their sets. For example, DDS is in
            // _formatsWithTransparency, so the transparency box still shows while the DDS block
            // hides compression.
            SetControlVisibility("chkTransparency", supportsTransparency);
            SetControlVisibility("chkPreserveMetadata", supportsMetadata);

            // Exclusivity is recomputed only when the compression controls stay visible; when they
            // are hidden, they keep whatever enabled state they last had.
            if (supportsCompression && !isIco && !isDds) UpdateCompressionOptimizeExclusivity();
        }

        // DDS-aware labels for the Image Quality radio group.
        // In DDS mode each preset is suffixed with the BCn format it maps to.
        private void ApplyDdsQualityLabels(bool isDds)
        {
            // Labels are rebuilt from translation keys on each call instead of being appended to
            // the current text, so repeated calls never stack suffixes. The format names in
            // parentheses are literal text; only "Uncompressed" is translated.
            if (FindName("lblQualityHeader") is TextBlock lblHeader)
                lblHeader.Text = isDds ? T("Compression:") : T("Image Quality:");

            if (FindName("rbQualityLow") is RadioButton rbLow)
                rbLow.Content = isDds ? T("Low") + " (DXT1)" : T("Low");
            if (FindName("rbQualityMedium") is RadioButton rbMed)
                rbMed.Content = isDds ? T("Medium") + " (DXT5)" : T("Medium");
            if (FindName("rbQualityHigh") is RadioButton rbHigh)
                rbHigh.Content = isDds ? T("High") + " (DXT5 HQ)" : T("High");
            if (FindName("rbQualityLossless") is RadioButton rbLossless)
                rbLossless.Content = isDds ? T("Lossless") + " (" + T("Uncompressed") + ")" : T("Lossless");
        }

        /// <summary>
        /// Game-ready DDS export preset:
        /// BCn auto, mipmaps on, POT resize on.
        /// </summary>
        private void ApplyDdsGameReadyPreset()
        {
            // Only sets controls. The button handler saves right after, and SaveCurrentOptions
            // stores these as ordinary DDS settings, not as a preset flag.
            SelectDdsCompressionFormat(ImageConversionOptions.DdsCompressionFormatOption.Auto);
            if (FindName("chkDdsGenerateMipmaps") is CheckBox chkMip)
                chkMip.IsChecked = true;
            if (FindName("chkDdsResizePowerOfTwo") is CheckBox chkPot)
                chkPot.IsChecked = true;
        }

        /// <summary>
        /// Selects the combo item whose Tag equals the enum name, ignoring case, so Auto matches a
        /// Tag of "auto". The loop casts every item to ComboBoxItem, so the combo must hold only
        /// such items. With no match, the first item is selected; with no combo, nothing changes.
        /// </summary>
        private void SelectDdsCompressionFormat(ImageConversionOptions.DdsCompressionFormatOption format)
        {
            if (FindName("cbDdsCompression") is not ComboBox cb)
                return;

            foreach (ComboBoxItem item in cb.Items)
            {
                // A null Tag compares as null and never equals an enum name, so such items are
                // skipped.
                if (string.Equals(item.Tag?.ToString(), format.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    cb.SelectedItem = item;
                    return;
                }
            }

            cb.SelectedIndex = 0; // Auto
        }

        /// <summary>
        /// The inverse of SelectDdsCompressionFormat: it parses the selected item's Tag as an enum
        /// name, ignoring case. No combo, no selection, a null Tag or a Tag that does not parse all
        /// give Auto. Enum.TryParse also accepts numeric text, so a Tag of "1" would give the
        /// member whose value is 1.
        /// </summary>
        private ImageConversionOptions.DdsCompressionFormatOption GetSelectedDdsCompressionFormat()
        {
            if (FindName("cbDdsCompression") is ComboBox cb && cb.SelectedItem is ComboBoxItem item)
            {
                if (Enum.TryParse<ImageConversionOptions.DdsCompressionFormatOption>(
                        item.Tag?.ToString(),
                        ignoreCase: true,
                        out var format))
                {
                    return format;
                }
            }

            return ImageConversionOptions.DdsCompressionFormatOption.Auto;
        }

        /// <summary>
        /// Called when the input format changes — shows/hides the Vector Settings expander
        /// based on whether the loaded file is a vector format (SVG, EPS, AI).
        /// </summary>
        public void UpdateInputFormatSupport(string inputFormat)
        {
            // Leading dots are trimmed and the rest upper-cased, so ".svg", "svg" and "SVG" all
            // count as vector. Any other non-blank format collapses the expander; a blank one
            // leaves it unchanged.
            if (string.IsNullOrWhiteSpace(inputFormat)) return;
            string fmt = inputFormat.TrimStart('.').ToUpper();
            bool isVector = fmt == "SVG" || fmt == "EPS" || fmt == "AI";
            SetExpanderVisibility("expVectorSettings", isVector);
        }

        /// <summary>
        /// Looks up the translation and applies string.Format only when arguments are passed, so a
        /// translated text with literal braces comes back unchanged when called without arguments.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            string value = LocalizationManager.Instance.Translate(key);
            return args == null || args.Length == 0 ? value : string.Format(value, args);
        }

        /// <summary>
        /// Locks or unlocks one control by comparing the license level with requiredLevel. The
        /// Content rewrite applies only to ContentControls such as CheckBox. A ComboBox is not a
        /// ContentControl, so for cbColorMode and cbOptimization only enabled state, opacity and
        /// tooltip change, and baseContent has no effect. Callers pass the unsuffixed text each
        /// time, so the unlocked branch restores a clean label instead of growing suffixes.
        /// </summary>
        private void SetControlAvailability(System.Windows.Controls.Control control, int requiredLevel, string baseContent)
        {
            if (LicenseGuard.GetLevel() < requiredLevel)
            {
                control.IsEnabled = false;
                control.Opacity = 0.6;

                // The suffix is appended to the base text handed in by the caller, not to the
                // current Content, so repeated calls replace rather than stack it.
                string requirement = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);
                if (control is System.Windows.Controls.ContentControl cc)
                {
                    cc.Content = baseContent + requirement;
                }

                control.ToolTip = LicenseTierLocalization.GetRequirementTooltip(requiredLevel);
            }
            else
            {
                control.IsEnabled = true;
                control.Opacity = 1.0;

                if (control is System.Windows.Controls.ContentControl cc)
                {
                    cc.Content = baseContent;
                }

                control.ToolTip = null;
            }
        }

        /// <summary>
        /// Adds or removes the license suffix on a section label. On the first call the label's
        /// text, minus one trailing colon, is cached in Tag. For example, "Resize:" is stored as
        /// "Resize", and a locked call then writes "Resize" plus the suffix plus ":". Later calls
        /// rebuild from Tag, so suffixes never accumulate. A null label is ignored, and a
        /// non-string Tag causes the text to be re-read.
        /// </summary>
        private void UpdateSectionHeader(TextBlock label, int requiredLevel)
        {
            if (label == null) return;

            int currentLevel = LicenseGuard.GetLevel();
            string baseText = label.Tag as string;
            if (string.IsNullOrWhiteSpace(baseText))
            {
                baseText = label.Text ?? string.Empty;
                if (baseText.EndsWith(":"))
                {
                    baseText = baseText.Substring(0, baseText.Length - 1);
                }
                label.Tag = baseText;
            }

            // Locked headers are dimmed to 0.6 but stay enabled; the label only signals the
            // requirement.
            label.Opacity = currentLevel >= requiredLevel ? 1.0 : 0.6;

            if (currentLevel < requiredLevel)
            {
                label.Text = baseText + LicenseTierLocalization.GetRequirementSuffix(requiredLevel) + ":";
            }
            else
            {
                label.Text = baseText + ":";
            }
        }

        /// <summary>
        /// Gates a whole expander section. The header text is cached in Tag on first use, taken
        /// from the header or else from fallbackHeader. The expander itself stays enabled, so a
        /// locked section can still be opened and its dimmed content seen. Only sectionContent is
        /// disabled. Null arguments return without changes.
        /// </summary>
        private void ApplyLicenseGateToSection(Expander expander, FrameworkElement sectionContent, int requiredLevel, string fallbackHeader)
        {
            if (expander == null || sectionContent == null)
                return;

            var baseHeader = expander.Tag as string;
            if (string.IsNullOrWhiteSpace(baseHeader))
            {
                baseHeader = expander.Header?.ToString();
                if (string.IsNullOrWhiteSpace(baseHeader))
                {
                    baseHeader = fallbackHeader;
                }

                expander.Tag = baseHeader;
            }

            var currentLevel = LicenseGuard.GetLevel();
            var hasAccess = currentLevel >= requiredLevel;
            var requirement = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);

            // The header is rebuilt from the cached base on each call, so toggling access adds or
            // removes exactly one suffix.
            expander.Header = hasAccess ? baseHeader : $"{baseHeader}{requirement}";
            expander.IsEnabled = true;
            expander.Opacity = hasAccess ? 1.0 : 0.75;
            expander.ToolTip = hasAccess ? null : LicenseTierLocalization.GetRequirementTooltip(requiredLevel);

            sectionContent.IsEnabled = hasAccess;
            sectionContent.Opacity = hasAccess ? 1.0 : 0.45;
        }

        /// <summary>
        /// On Enter, logical focus is moved off the box, which raises its LostFocus and so its save
        /// handler. Marking the key handled stops it from bubbling up to parent elements.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Clear keyboard focus from this TextBox so the box leaves its edit state.
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope((TextBox)sender), null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only accepts digit characters in numeric TextBoxes; blocks letters, decimals, and symbols.
        /// </summary>
        private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Any non-digit in the composed text rejects all of it, so "12a" is blocked entirely,
            // while an empty text passes. Only typed input is filtered here; the save paths still
            // parse with int.TryParse and fall back when the text is not a number.
            var text = e.Text;
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i]))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Picks the dimension panel from the selected item's displayed text, not its index, after
        /// removing any license suffix. The match is case-insensitive against the three English
        /// captions, so items must keep those texts. Any other text, for example the original-size
        /// item, collapses all three panels. With no selection it returns without touching the
        /// panels or the expander.
        /// </summary>
        private void UpdateResizePanelsVisibility()
        {
            if (cbResizeMode.SelectedItem == null)
                return;

            // The cast requires cbResizeMode to hold ComboBoxItem entries with non-null Content.
            string modeStr = ((ComboBoxItem)cbResizeMode.SelectedItem).Content.ToString()!;

            // Strip any license requirement suffix from the text
            modeStr = LicenseTierLocalization.RemoveRequirementSuffix(modeStr);

            if (modeStr.Equals("Custom Dimensions", StringComparison.OrdinalIgnoreCase))
            {
                gridCustomDimensions.Visibility = Visibility.Visible;
                gridMaxDimension.Visibility = Visibility.Collapsed;
                if (FindName("spResizePercent") is FrameworkElement spPct)
                    spPct.Visibility = Visibility.Collapsed;
            }
            else if (modeStr.Equals("Fit to Maximum Dimension", StringComparison.OrdinalIgnoreCase))
            {
                gridCustomDimensions.Visibility = Visibility.Collapsed;
                gridMaxDimension.Visibility = Visibility.Visible;
                if (FindName("spResizePercent") is FrameworkElement spPct)
                    spPct.Visibility = Visibility.Collapsed;
            }
            else if (modeStr.Equals("Resize by Percentage", StringComparison.OrdinalIgnoreCase))
            {
                gridCustomDimensions.Visibility = Visibility.Collapsed;
                gridMaxDimension.Visibility = Visibility.Collapsed;
                if (FindName("spResizePercent") is FrameworkElement spPct)
                    spPct.Visibility = Visibility.Visible;
            }
            else
            {
                gridCustomDimensions.Visibility = Visibility.Collapsed;
                gridMaxDimension.Visibility = Visibility.Collapsed;
                if (FindName("spResizePercent") is FrameworkElement spPct)
                    spPct.Visibility = Visibility.Collapsed;
            }

            // Refresh parent expander so its height animation re-fits to new content size.
            RefreshParentExpander(cbResizeMode);
        }

        /// <summary>
        /// Runs on every load, so license gating and HDR labels are re-read each time the panel
        /// opens. The placement changes apply only when the direct parent is a Popup. Under
        /// ShowAsWindow the parent is a Window, so that branch is skipped while the rest still
        /// runs.
        /// </summary>
        private void ImageConversionOptionsPopup_Loaded(object sender, RoutedEventArgs e)
        {
            // Keep the popup open when interacting with our internal controls
            if (this.Parent is System.Windows.Controls.Primitives.Popup popup)
            {
                // StaysOpen keeps the popup open while the user clicks inside it; btnClose_Click
                // closes it by setting IsOpen to false.
                popup.StaysOpen = true;
                // Center over the main application window instead of under the button
                popup.PlacementTarget = System.Windows.Window.GetWindow(this);
                popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            }

            UpdateFeatureAvailability();

            // Ensure HDR slider labels are populated on first open
            UpdateHdrSliderLabels();
        }

        /// <summary>
        /// Fills every control under the initializing flag. With null options, a new instance is
        /// filled from saved settings, so the first save writes the same values back. Even with
        /// options passed in, the DDS, vector and ICO values, the model combos and the edge
        /// controls come from saved settings, and UseHardwareAcceleration always does. It ends by
        /// refreshing panels, license gating and HDR labels.
        /// </summary>
        public void LoadOptions(ImageConversionOptions? options)
        {
            _isInitializing = true;
            try
            {
            _currentOptions = options ?? new ImageConversionOptions();

            // Settings are loaded once here and reused by every later section of this method.
            var sData = UserSettings.LoadSettings();

            // Without passed options, take the saved image settings (DDS, vector and ICO are read
            // from them below either way), so the first save writes the same values back.
            if (options == null)
            {
                // Each enum string is parsed ignoring case. On failure the field keeps its
                // ImageConversionOptions default, so a stored "high" sets High, while an empty or
                // unknown string changes nothing.
                if (Enum.TryParse(sData.DefaultImageQuality, true, out ImageConversionOptions.QualityLevel quality)) _currentOptions.Quality = quality;
                if (Enum.TryParse(sData.DefaultImageResizeMode, true, out ImageConversionOptions.ResizeMode resize)) _currentOptions.Resize = resize;
                if (Enum.TryParse(sData.DefaultImageColorMode, true, out ImageConversionOptions.ColorHandling colorMode)) _currentOptions.ColorMode = colorMode;
                if (Enum.TryParse(sData.DefaultImageOptimization, true, out ImageConversionOptions.CompressionOptimization optimization)) _currentOptions.Optimization = optimization;
                if (Enum.TryParse(sData.ImageResizeFilter, true, out ImageConversionOptions.ResizeFilter scaleFilter)) _currentOptions.ScaleFilter = scaleFilter;
                if (Enum.TryParse(sData.ImageGifDithering, true, out ImageConversionOptions.GifDither gifDither)) _currentOptions.GifDithering = gifDither;
                if (Enum.TryParse(sData.ImageHdrToneMapping, true, out ImageConversionOptions.HdrToneMappingMode toneMapping)) _currentOptions.HdrToneMapping = toneMapping;
                if (Enum.TryParse(sData.ImageHdrOutputIntent, true, out ImageConversionOptions.HdrOutputIntent hdrOutput)) _currentOptions.HdrOutput = hdrOutput;
                _currentOptions.ReplaceOriginal = sData.ReplaceOriginalImage;
                _currentOptions.UseCustomSaveDirectory = sData.UseCustomSaveDirectory;
                _currentOptions.CustomSaveDirectory = sData.DefaultCustomSaveDirectory;
                _currentOptions.CustomWidth = sData.ImageCustomWidth;
                _currentOptions.CustomHeight = sData.ImageCustomHeight;
                _currentOptions.MaxDimension = sData.ImageMaxDimension;
                _currentOptions.ResizePercentage = sData.ImageResizePercentage;
                _currentOptions.PreserveMetadata = sData.PreserveImageMetadata;
                _currentOptions.ApplySharpen = sData.ApplyImageSharpen;
                _currentOptions.EnableTransparency = sData.EnableImageTransparency;
                _currentOptions.UseCustomCompression = sData.UseCustomImageCompression;
                _currentOptions.CompressionLevel = sData.ImageCompressionLevel;
                _currentOptions.OptimizeToTargetSize = sData.ImageOptimizeToTargetSize;
                _currentOptions.AllowResizeDuringTargetSize = sData.ImageAllowTargetResize;
                _currentOptions.TargetSizeKB = sData.ImageTargetSizeKB;
                _currentOptions.GifMaxColors = sData.ImageGifMaxColors;
                _currentOptions.GifLoopCount = sData.ImageGifLoopCount;
                _currentOptions.ApngPlays = sData.ImageApngPlays;
                _currentOptions.HighColorFidelity = sData.ImageHighColorFidelity;
                _currentOptions.EnableHdrProcessing = sData.ImageEnableHdrProcessing;
                _currentOptions.HdrExposure = sData.ImageHdrExposure;
                _currentOptions.HdrHighlightCompression = sData.ImageHdrHighlightCompression;
                _currentOptions.HdrGamma = sData.ImageHdrGamma;
                _currentOptions.HdrPrefer16Bit = sData.ImageHdrPrefer16Bit;
            }

            // Set radio buttons
            switch (_currentOptions.Quality)
            {
                // A Quality value outside these four leaves the radio buttons as they were.
                case ImageConversionOptions.QualityLevel.Low: rbQualityLow.IsChecked = true; break;
                case ImageConversionOptions.QualityLevel.Medium: rbQualityMedium.IsChecked = true; break;
                case ImageConversionOptions.QualityLevel.High: rbQualityHigh.IsChecked = true; break;
                case ImageConversionOptions.QualityLevel.Lossless: rbQualityLossless.IsChecked = true; break;
            }

            // Set Resize Mode
            switch (_currentOptions.Resize)
            {
                // The index mapping matches SaveCurrentOptions: 0 is Original, 1 CustomDimensions,
                // 2 FitToMax and 3 ByPercentage. Only the boxes for the active mode are filled;
                // the others keep their previous text.
                case ImageConversionOptions.ResizeMode.Original: cbResizeMode.SelectedIndex = 0; break;
                case ImageConversionOptions.ResizeMode.CustomDimensions:
                    cbResizeMode.SelectedIndex = 1;
                    // A zero or negative dimension shows an empty box, which SaveCurrentOptions
                    // reads back as 0.
                    txtCustomWidth.Text = _currentOptions.CustomWidth > 0 ? _currentOptions.CustomWidth.ToString() : "";
                    txtCustomHeight.Text = _currentOptions.CustomHeight > 0 ? _currentOptions.CustomHeight.ToString() : "";
                    break;
                case ImageConversionOptions.ResizeMode.FitToMax:
                    cbResizeMode.SelectedIndex = 2;
                    // A non-positive maximum shows "1024", the same fallback SaveCurrentOptions
                    // uses.
                    txtMaxDimension.Text = _currentOptions.MaxDimension > 0 ? _currentOptions.MaxDimension.ToString() : "1024";
                    break;
                case ImageConversionOptions.ResizeMode.ByPercentage:
                    cbResizeMode.SelectedIndex = 3;
                    if (FindName("sldResizePercent") is Slider sldPct && FindName("lblResizePercent") is TextBlock lblPct)
                    {
                        // Clamped to the 10–200 range that SaveCurrentOptions also applies, so 5
                        // shows as 10 and 250 as 200.
                        sldPct.Value = Math.Max(10, Math.Min(200, _currentOptions.ResizePercentage));
                        lblPct.Text = ((int)sldPct.Value) + "%";
                    }
                    break;
            }

            // Set Color & Optimization
            cbColorMode.SelectedIndex = (int)_currentOptions.ColorMode;
            // Enum values are used directly as item indexes here and in SaveCurrentOptions, so
            // each combo's items must follow the enum's numeric order.
            cbOptimization.SelectedIndex = (int)_currentOptions.Optimization;

            // Set Advanced Settings
            chkPreserveMetadata.IsChecked = _currentOptions.PreserveMetadata;
            chkSharpenImage.IsChecked = _currentOptions.ApplySharpen;
            chkTransparency.IsChecked = _currentOptions.EnableTransparency;
            chkReplaceOriginal.IsChecked = _currentOptions.ReplaceOriginal;
            // Checking chkCustomSave here raises Checked, which may fill an empty directory box
            // from the stored default and starts the fade-in. Its save is skipped. The next line
            // then overwrites the directory text with the options value.
            chkCustomSave.IsChecked = _currentOptions.UseCustomSaveDirectory;
            txtSaveDirectory.Text = string.IsNullOrEmpty(_currentOptions.CustomSaveDirectory) ? "" : _currentOptions.CustomSaveDirectory;

            // Force GPU acceleration to stay synced globally
            _currentOptions.UseHardwareAcceleration = UserSettings.LoadSettings().EnableGPUAcceleration;

            if (FindName("cbResizeFilter") is ComboBox cbFilter)
            {
                cbFilter.SelectedIndex = (int)_currentOptions.ScaleFilter;
            }
            if (FindName("chkUseCustomCompression") is CheckBox chkComp)
            {
                // Setting IsChecked here does not raise Click, so exclusivity is re-applied
                // explicitly once both boxes are set.
                chkComp.IsChecked = _currentOptions.UseCustomCompression;
            }
            if (FindName("sldCompressionLevel") is Slider sldComp && FindName("lblCompressionLevel") is TextBlock lblComp)
            {
                // Clamped to 0–100, the same range used when saving.
                sldComp.Value = Math.Max(0, Math.Min(100, _currentOptions.CompressionLevel));
                lblComp.Text = ((int)sldComp.Value) + "%";
            }
            if (FindName("chkOptimizeTargetSize") is CheckBox chkTarget)
            {
                chkTarget.IsChecked = _currentOptions.OptimizeToTargetSize;
            }
            if (FindName("chkTargetAllowResize") is CheckBox chkAllowResize)
            {
                chkAllowResize.IsChecked = _currentOptions.AllowResizeDuringTargetSize;
            }
            if (FindName("txtTargetSizeKB") is TextBox txtTarget)
            {
                // Negative target sizes show as 0.
                txtTarget.Text = Math.Max(0, _currentOptions.TargetSizeKB).ToString();
            }
            if (FindName("cbTargetSizeUnit") is ComboBox cbUnit)
            {
                // The unit is matched against each item's displayed text, defaulting to "MB" when
                // unset. If no item has that text, the current selection stays.
                var unit = _currentOptions.TargetSizeUnit ?? "MB";
                foreach (ComboBoxItem item in cbUnit.Items)
                {
                    if (item.Content.ToString() == unit)
                    {
                        cbUnit.SelectedItem = item;
                        break;
                    }
                }
            }
            UpdateCompressionOptimizeExclusivity(); // re-apply exclusivity after load
            if (FindName("cbGifDithering") is ComboBox cbDither) cbDither.SelectedIndex = (int)_currentOptions.GifDithering;
            // Max colors show clamped to 2–256, so 1 becomes 2 and 300 becomes 256. A loop count
            // below 0 shows as 0. These are the same clamps used when saving.
            if (FindName("txtGifMaxColors") is TextBox txtGifC) txtGifC.Text = Math.Max(2, Math.Min(256, _currentOptions.GifMaxColors)).ToString();
            if (FindName("txtGifLoop") is TextBox txtGifL) txtGifL.Text = Math.Max(0, _currentOptions.GifLoopCount).ToString();
            if (FindName("chkHighColorFidelity") is CheckBox chkHDR) chkHDR.IsChecked = _currentOptions.HighColorFidelity;

            // HDR pipeline loading
            if (FindName("chkEnableHdrPipeline") is CheckBox chkHdrPipeline) chkHdrPipeline.IsChecked = _currentOptions.EnableHdrProcessing;
            if (FindName("cbHdrToneMapping") is ComboBox cbToneMap)
                cbToneMap.SelectedIndex = (int)_currentOptions.HdrToneMapping;
            if (FindName("cbHdrOutputIntent") is ComboBox cbOutputIntent)
                cbOutputIntent.SelectedIndex = (int)_currentOptions.HdrOutput;
            // Clamp ranges: exposure -5 to 5, highlights 0.2 to 3.0, gamma 1.6 to 2.6. A stored
            // gamma of 3.0 therefore shows as 2.6 and is written back as 2.6 on the next save.
            // Setting these raises ValueChanged, which refreshes labels but does not save.
            if (FindName("sldHdrExposure") is Slider sldExp)
                sldExp.Value = Math.Clamp(_currentOptions.HdrExposure, -5.0, 5.0);
            if (FindName("sldHdrHighlights") is Slider sldHigh)
                sldHigh.Value = Math.Clamp(_currentOptions.HdrHighlightCompression, 0.2, 3.0);
            if (FindName("sldHdrGamma") is Slider sldGam)
                sldGam.Value = Math.Clamp(_currentOptions.HdrGamma, 1.6, 2.6);
            if (FindName("chkHdrPrefer16Bit") is CheckBox chkPrefer16) chkPrefer16.IsChecked = _currentOptions.HdrPrefer16Bit;

            // DDS loading
            if (!string.IsNullOrEmpty(sData.ImageDdsCompressionFormat) &&
                Enum.TryParse<ImageConversionOptions.DdsCompressionFormatOption>(sData.ImageDdsCompressionFormat, true, out var dds))
            {
                // The stored format replaces the incoming one only when it parses. The mipmap and
                // power-of-two flags are taken from settings without condition.
                _currentOptions.DdsCompressionFormat = dds;
            }
            _currentOptions.DdsGenerateMipmaps = sData.ImageDdsGenerateMipmaps;
            _currentOptions.DdsResizeToPowerOfTwo = sData.ImageDdsResizeToPowerOfTwo;

            // Selecting the item raises SelectionChanged, whose save is skipped under the flag.
            SelectDdsCompressionFormat(_currentOptions.DdsCompressionFormat);
            if (FindName("chkDdsGenerateMipmaps") is CheckBox chkDdsMip)
                chkDdsMip.IsChecked = _currentOptions.DdsGenerateMipmaps;
            if (FindName("chkDdsResizePowerOfTwo") is CheckBox chkDdsPot)
                chkDdsPot.IsChecked = _currentOptions.DdsResizeToPowerOfTwo;

            // Vector export loading
            _currentOptions.VectorDpi = sData.ImageVectorDpi;
            _currentOptions.VectorExportAreaDrawing = sData.ImageVectorExportAreaDrawing;
            _currentOptions.VectorPlainSvg = sData.ImageVectorPlainSvg;
            if (FindName("cbVectorDpi") is ComboBox cbVectorDpi)
            {
                // DPI is matched by Tag text, so 300 matches a Tag of "300". With no match the
                // combo keeps its current item, and the next save stores that item's DPI instead.
                string previewDpiTag = _currentOptions.VectorDpi.ToString();
                foreach (ComboBoxItem item in cbVectorDpi.Items)
                {
                    if (item.Tag?.ToString() == previewDpiTag)
                    {
                        cbVectorDpi.SelectedItem = item;
                        break;
                    }
                }
            }
            if (FindName("chkVectorExportAreaDrawing") is CheckBox chkVectorExportAreaDrawing)
                chkVectorExportAreaDrawing.IsChecked = _currentOptions.VectorExportAreaDrawing;
            if (FindName("chkVectorPlainSvg") is CheckBox chkVectorPlainSvg)
                chkVectorPlainSvg.IsChecked = _currentOptions.VectorPlainSvg;

            // ICO loading
            _currentOptions.IcoSize16             = sData.IcoSize16;
            // ICO sizes always come from settings, whatever options were passed in.
            _currentOptions.IcoSize20             = sData.IcoSize20;
            _currentOptions.IcoSize24             = sData.IcoSize24;
            _currentOptions.IcoSize32             = sData.IcoSize32;
            _currentOptions.IcoSize40             = sData.IcoSize40;
            _currentOptions.IcoSize48             = sData.IcoSize48;
            _currentOptions.IcoSize64             = sData.IcoSize64;
            _currentOptions.IcoSize128            = sData.IcoSize128;
            _currentOptions.IcoSize256            = sData.IcoSize256;
            _currentOptions.IcoUseBmpForSmallSizes = sData.IcoUseBmpForSmallSizes;
            if (FindName("chkIcoSize16") is CheckBox chkIco16) chkIco16.IsChecked = _currentOptions.IcoSize16;
            if (FindName("chkIcoSize20") is CheckBox chkIco20) chkIco20.IsChecked = _currentOptions.IcoSize20;
            if (FindName("chkIcoSize24") is CheckBox chkIco24) chkIco24.IsChecked = _currentOptions.IcoSize24;
            if (FindName("chkIcoSize32") is CheckBox chkIco32) chkIco32.IsChecked = _currentOptions.IcoSize32;
            if (FindName("chkIcoSize40") is CheckBox chkIco40) chkIco40.IsChecked = _currentOptions.IcoSize40;
            if (FindName("chkIcoSize48") is CheckBox chkIco48) chkIco48.IsChecked = _currentOptions.IcoSize48;
            if (FindName("chkIcoSize64") is CheckBox chkIco64) chkIco64.IsChecked = _currentOptions.IcoSize64;
            if (FindName("chkIcoSize128") is CheckBox chkIco128) chkIco128.IsChecked = _currentOptions.IcoSize128;
            if (FindName("chkIcoSize256") is CheckBox chkIco256) chkIco256.IsChecked = _currentOptions.IcoSize256;
            if (FindName("chkIcoBmpCompat") is CheckBox chkIcoBmp) chkIcoBmp.IsChecked = _currentOptions.IcoUseBmpForSmallSizes;

            // Model combo boxes
            if (FindName("cbUpscaleModel") is ComboBox cbUpscale)
            {
                // Model choices are not part of ImageConversionOptions. They are restored from
                // settings, defaulting to "Fast" and "U2Net" when unset, and their own
                // SelectionChanged handlers write them straight back to settings outside
                // initialization.
                string savedUpscale = sData.UpscaleModel ?? "Fast";
                foreach (ComboBoxItem cbi in cbUpscale.Items)
                {
                    if (cbi.Tag?.ToString() == savedUpscale)
                    {
                        cbUpscale.SelectedItem = cbi;
                        break;
                    }
                }
            }
            if (FindName("cbRemBgModel") is ComboBox cbRemBg)
            {
                string savedRemBg = sData.RemBgModel ?? "U2Net";
                foreach (ComboBoxItem cbi in cbRemBg.Items)
                {
                    if (cbi.Tag?.ToString() == savedRemBg)
                    {
                        cbRemBg.SelectedItem = cbi;
                        break;
                    }
                }
            }

            // Edge refinement controls
            if (FindName("chkAutoEdgeRefinement") is CheckBox chkAutoRefine)
            {
                // Edge refinement values also live only in settings and are saved by their own
                // handlers, not by SaveCurrentOptions.
                chkAutoRefine.IsChecked = sData.RemBgAutoEdgeRefinement;
            }
            if (FindName("sliderFeathering") is Slider sldFeath)
            {
                // The slider handlers return while initializing, before touching their labels, so
                // the labels are written here directly.
                sldFeath.Value = sData.RemBgEdgeFeathering;
                var txtFeath = FindName("txtFeatheringValue") as TextBlock;
                if (txtFeath != null) txtFeath.Text = $"{sData.RemBgEdgeFeathering} px";
            }
            if (FindName("sliderSharpening") is Slider sldSharp)
            {
                sldSharp.Value = sData.RemBgEdgeSharpening;
                var txtSharp = FindName("txtSharpeningValue") as TextBlock;
                if (txtSharp != null) txtSharp.Text = $"{sData.RemBgEdgeSharpening}%";
            }
            if (FindName("chkEdgeSmoothing") is CheckBox chkSmooth)
            {
                chkSmooth.IsChecked = sData.RemBgEdgeSmoothing;
            }
            if (FindName("chkMatteCleanup") is CheckBox chkMatte)
            {
                chkMatte.IsChecked = sData.RemBgMatteCleanup;
            }

            // Update panel visibility
            UpdateResizePanelsVisibility();
            // Panel visibility depends on the resize mode just selected, and gating reads the
            // newly selected color and optimization item texts.
            UpdateFeatureAvailability();
            UpdateHdrSliderLabels();
            }
            finally { _isInitializing = false; }
        }

        /// <summary>
        /// Applies license gating across the panel. It reads the current level once and each
        /// feature's required tier from FeatureAccessPolicy. Controls below their tier are
        /// disabled, dimmed and given a suffix and tooltip; those at or above are restored. Calling
        /// it again after a level change therefore undoes earlier locks. Resize controls are never
        /// gated.
        /// </summary>
        private void UpdateFeatureAvailability()
        {
            var level = LicenseGuard.GetLevel();

            // Feature requirements from centralized config
            int colorRequirement = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.ImageColorOptimization);
            int edgeRequirement = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.ImageEdgeRefinement);
            int hdrRequirement = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.ImageHdr);
            int transparencyRequirement = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.ImageTransparency);
            int upscaleQualityRequirement = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.UpscaleQuality);
            int removeBackgroundRequirement = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.RemoveBackground);

            // Resize controls are reset to enabled on every call, clearing any earlier disabled
            // state.
            cbResizeMode.IsEnabled = true;
            cbResizeMode.Opacity = 1.0;
            cbResizeMode.ToolTip = null;
            gridCustomDimensions.IsEnabled = true;
            gridCustomDimensions.Opacity = 1.0;
            gridMaxDimension.IsEnabled = true;
            gridMaxDimension.Opacity = 1.0;

            // Tier 0 never locks, so this call only brings the header into the "base:" form.
            UpdateSectionHeader(lblResizeHeader, 0);

            ApplyLicenseGateToSection(expColorOptimization, spColorOptimizationContent, colorRequirement, T("Color & Optimization"));
            // The base text comes from the selected item's text, or from the translated fallback
            // when nothing is selected; as a ComboBox is not a ContentControl, that text is not
            // written onto the control.
            SetControlAvailability(cbColorMode, colorRequirement, (cbColorMode.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? T("Color Mode"));
            SetControlAvailability(cbOptimization, colorRequirement, (cbOptimization.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? T("Optimization"));
            UpdateSectionHeader(lblColorModeHeader, colorRequirement);
            UpdateSectionHeader(lblOptimizationHeader, colorRequirement);

            // Tier 0 keeps metadata always available and restores its plain label.
            SetControlAvailability(chkPreserveMetadata, 0, T("Preserve Metadata"));
            SetControlAvailability(chkTransparency, transparencyRequirement, T("Transparency"));

            // The whole HDR section is gated; its expander stays openable, while spHdrSection is
            // disabled below the tier.
            ApplyLicenseGateToSection(expHdrTools, spHdrSection, hdrRequirement, T("HDRI Tools"));

            // Optimize to target size
            if (FindName("chkOptimizeTargetSize") is CheckBox chkProFilesize)
                SetControlAvailability(chkProFilesize, colorRequirement, T("Optimize to Target File Size"));

            // Upscale quality — Quality model locked behind its tier
            if (FindName("cbUpscaleModel") is ComboBox cbUpscale)
            {
                // Only the item tagged "Quality" is gated; other items are left as they are. Its
                // content is rebuilt from GetUpscaleModelBaseText each time, so the suffix never
                // stacks.
                foreach (ComboBoxItem cbi in cbUpscale.Items)
                {
                    var model = cbi.Tag?.ToString() ?? "";
                    if (model.Equals("Quality", StringComparison.OrdinalIgnoreCase))
                    {
                        var qBy = level >= upscaleQualityRequirement;
                        var baseText = GetUpscaleModelBaseText(cbi);
                        if (!qBy)
                        {
                            cbi.IsEnabled = false;
                            cbi.Content = baseText + LicenseTierLocalization.GetRequirementSuffix(upscaleQualityRequirement);
                            cbi.ToolTip = LicenseTierLocalization.GetRequirementTooltip(upscaleQualityRequirement);
                        }
                        else
                        {
                            cbi.IsEnabled = true;
                            cbi.Content = baseText;
                            cbi.ToolTip = null;
                        }
                    }
                }
            }

            // Remove background model selection locked behind its tier
            if (FindName("cbRemBgModel") is ComboBox cbRemBg)
            {
                // The remove-background combo is locked as a whole, not item by item.
                var rmOk = level >= removeBackgroundRequirement;
                cbRemBg.IsEnabled = rmOk;
                cbRemBg.Opacity = rmOk ? 1.0 : 0.6;
                cbRemBg.ToolTip = rmOk ? null : LicenseTierLocalization.GetRequirementTooltip(removeBackgroundRequirement);
            }

            // All edge refinement controls share one tier. The sliders have no caption, so only
            // their enabled state and opacity change.
            if (FindName("chkAutoEdgeRefinement") is CheckBox chkAutoEdge)
                SetControlAvailability(chkAutoEdge, edgeRequirement, T("Auto Edge Refinement"));
            if (FindName("sliderFeathering") is Slider sldFeath)
            {
                bool eOk = level >= edgeRequirement;
                sldFeath.IsEnabled = eOk;
                sldFeath.Opacity = eOk ? 1.0 : 0.6;
            }
            if (FindName("sliderSharpening") is Slider sldSharp)
            {
                bool eOk = level >= edgeRequirement;
                sldSharp.IsEnabled = eOk;
                sldSharp.Opacity = eOk ? 1.0 : 0.6;
            }
            if (FindName("chkEdgeSmoothing") is CheckBox chkSmooth)
                SetControlAvailability(chkSmooth, edgeRequirement, T("Edge Smoothing"));
            if (FindName("chkMatteCleanup") is CheckBox chkMatte)
                SetControlAvailability(chkMatte, edgeRequirement, T("Matte Cleanup"));
        }

        /// <summary>
        /// Treats the Tag as a translation key, so a "Quality" tag yields T("Quality"). Only when
        /// the Tag is blank does it fall back to the current content with any license suffix
        /// removed.
        /// </summary>
        private string GetUpscaleModelBaseText(ComboBoxItem item)
        {
            var key = item.Tag?.ToString();
            if (!string.IsNullOrWhiteSpace(key))
            {
                return T(key);
            }

            return LicenseTierLocalization.RemoveRequirementSuffix((item.Content?.ToString() ?? string.Empty));
        }

        /// <summary>
        /// Reads every control into _currentOptions, copies a subset into freshly loaded settings,
        /// saves, and raises OptionsApplied. It reads hidden and disabled controls too, so values
        /// survive format switches. Controls missing from the markup leave their fields unchanged,
        /// and when no quality button is checked the quality falls back to High.
        /// </summary>
        private void SaveCurrentOptions()
        {
            // _currentOptions is unset when the popup is shown without calling LoadOptions. In that
            // case the first save builds fresh options from the controls.
            if (_currentOptions == null) _currentOptions = new ImageConversionOptions();

            // Read values from UI
            if (rbQualityLow.IsChecked == true) _currentOptions.Quality = ImageConversionOptions.QualityLevel.Low;
            else if (rbQualityMedium.IsChecked == true) _currentOptions.Quality = ImageConversionOptions.QualityLevel.Medium;
            else if (rbQualityLossless.IsChecked == true) _currentOptions.Quality = ImageConversionOptions.QualityLevel.Lossless;
            else _currentOptions.Quality = ImageConversionOptions.QualityLevel.High;

            // The index mapping mirrors LoadOptions. With index -1 or above 3, Resize and its
            // dimensions keep their previous values.
            if (cbResizeMode.SelectedIndex == 0) _currentOptions.Resize = ImageConversionOptions.ResizeMode.Original;
            else if (cbResizeMode.SelectedIndex == 1)
            {
                _currentOptions.Resize = ImageConversionOptions.ResizeMode.CustomDimensions;
                int w = 0, h = 0;
                // A blank or non-numeric box stores 0, so "" gives 0 and "800" gives 800. A number
                // too large for int fails to parse and also stores 0.
                if (!string.IsNullOrWhiteSpace(txtCustomWidth.Text) && int.TryParse(txtCustomWidth.Text, out w))
                    _currentOptions.CustomWidth = w;
                else _currentOptions.CustomWidth = 0;

                if (!string.IsNullOrWhiteSpace(txtCustomHeight.Text) && int.TryParse(txtCustomHeight.Text, out h))
                    _currentOptions.CustomHeight = h;
                else _currentOptions.CustomHeight = 0;
            }
            else if (cbResizeMode.SelectedIndex == 2)
            {
                _currentOptions.Resize = ImageConversionOptions.ResizeMode.FitToMax;
                int m = 1024;
                // A value of "0" parses but fails the m > 0 test, so it stores 1024, as a blank
                // box does.
                if (!string.IsNullOrWhiteSpace(txtMaxDimension.Text) && int.TryParse(txtMaxDimension.Text, out m) && m > 0)
                    _currentOptions.MaxDimension = m;
                else _currentOptions.MaxDimension = 1024;
            }
            else if (cbResizeMode.SelectedIndex == 3)
            {
                _currentOptions.Resize = ImageConversionOptions.ResizeMode.ByPercentage;
                // The slider value is clamped to 10–200 and then truncated, so 150.7 is stored as
                // 150.
                if (FindName("sldResizePercent") is Slider sldPct)
                    _currentOptions.ResizePercentage = (int)Math.Max(10, Math.Min(200, sldPct.Value));
            }

            if (cbColorMode.SelectedIndex >= 0)
                _currentOptions.ColorMode = (ImageConversionOptions.ColorHandling)cbColorMode.SelectedIndex;

            if (cbOptimization.SelectedIndex >= 0)
                _currentOptions.Optimization = (ImageConversionOptions.CompressionOptimization)cbOptimization.SelectedIndex;

            _currentOptions.PreserveMetadata = chkPreserveMetadata.IsChecked == true;
            _currentOptions.ApplySharpen = chkSharpenImage.IsChecked == true;
            _currentOptions.EnableTransparency = chkTransparency.IsChecked == true;
            _currentOptions.UseHardwareAcceleration = UserSettings.LoadSettings().EnableGPUAcceleration;
            if (FindName("cbResizeFilter") is ComboBox cbFilter)
            {
                // With no selection, index -1 is raised to 0, the first enum value.
                _currentOptions.ScaleFilter = (ImageConversionOptions.ResizeFilter)Math.Max(0, cbFilter.SelectedIndex);
            }
            if (FindName("chkUseCustomCompression") is CheckBox chkComp)
            {
                _currentOptions.UseCustomCompression = chkComp.IsChecked == true;
            }
            if (FindName("sldCompressionLevel") is Slider sldComp)
            {
                _currentOptions.CompressionLevel = (int)Math.Max(0, Math.Min(100, sldComp.Value));
            }
            if (FindName("chkOptimizeTargetSize") is CheckBox chkTarget)
            {
                _currentOptions.OptimizeToTargetSize = chkTarget.IsChecked == true;
            }
            if (FindName("txtTargetSizeKB") is TextBox txtTarget)
            {
                // Text that does not parse, such as an empty box, keeps the previous TargetSizeKB;
                // negative results are raised to 0.
                if (int.TryParse(txtTarget.Text, out int ts)) _currentOptions.TargetSizeKB = Math.Max(0, ts);
            }
            if (FindName("cbTargetSizeUnit") is ComboBox cbUnit)
            {
                if (cbUnit.SelectedItem is ComboBoxItem cbItem)
                {
                    // Stores the item's displayed text, so the unit items must read exactly as
                    // LoadOptions expects when it matches them.
                    _currentOptions.TargetSizeUnit = cbItem.Content?.ToString() ?? "MB";
                }
            }
            if (FindName("chkTargetAllowResize") is CheckBox chkAllowResize)
            {
                _currentOptions.AllowResizeDuringTargetSize = chkAllowResize.IsChecked == true;
            }
            if (FindName("cbGifDithering") is ComboBox cbDither) _currentOptions.GifDithering = (ImageConversionOptions.GifDither)Math.Max(0, cbDither.SelectedIndex);
            // "1" is stored as 2 and "999" as 256; text that does not parse keeps the previous
            // value.
            if (FindName("txtGifMaxColors") is TextBox txtGifC && int.TryParse(txtGifC.Text, out int gc)) _currentOptions.GifMaxColors = Math.Max(2, Math.Min(256, gc));
            if (FindName("txtGifLoop") is TextBox txtGifL && int.TryParse(txtGifL.Text, out int gl)) _currentOptions.GifLoopCount = Math.Max(0, gl);
            if (FindName("chkHighColorFidelity") is CheckBox chkHDR) _currentOptions.HighColorFidelity = chkHDR.IsChecked == true;

            // HDR pipeline saving
            if (FindName("chkEnableHdrPipeline") is CheckBox chkHdrPipeline) _currentOptions.EnableHdrProcessing = chkHdrPipeline.IsChecked == true;
            if (FindName("cbHdrToneMapping") is ComboBox cbToneMap)
                _currentOptions.HdrToneMapping = (ImageConversionOptions.HdrToneMappingMode)Math.Max(0, cbToneMap.SelectedIndex);
            if (FindName("cbHdrOutputIntent") is ComboBox cbOutputIntent)
                _currentOptions.HdrOutput = (ImageConversionOptions.HdrOutputIntent)Math.Max(0, cbOutputIntent.SelectedIndex);
            // Slider values are rounded to two decimals, so 1.23456 is stored as 1.23.
            if (FindName("sldHdrExposure") is Slider sldExp)
                _currentOptions.HdrExposure = Math.Round(sldExp.Value, 2);
            if (FindName("sldHdrHighlights") is Slider sldHigh)
                _currentOptions.HdrHighlightCompression = Math.Round(sldHigh.Value, 2);
            if (FindName("sldHdrGamma") is Slider sldGam)
                _currentOptions.HdrGamma = Math.Round(sldGam.Value, 2);
            if (FindName("chkHdrPrefer16Bit") is CheckBox chkPrefer16) _currentOptions.HdrPrefer16Bit = chkPrefer16.IsChecked == true;

            _currentOptions.DdsCompressionFormat = GetSelectedDdsCompressionFormat();
            if (FindName("chkDdsGenerateMipmaps") is CheckBox chkDdsMip) _currentOptions.DdsGenerateMipmaps = chkDdsMip.IsChecked == true;
            if (FindName("chkDdsResizePowerOfTwo") is CheckBox chkDdsPot) _currentOptions.DdsResizeToPowerOfTwo = chkDdsPot.IsChecked == true;
            // The preset flag is always cleared. The preset button only sets controls, and their
            // values are stored as ordinary DDS settings.
            _currentOptions.DdsGameReadyPreset = false;

            if (FindName("chkIcoSize16") is CheckBox chkIco16) _currentOptions.IcoSize16 = chkIco16.IsChecked == true;
            if (FindName("chkIcoSize20") is CheckBox chkIco20) _currentOptions.IcoSize20 = chkIco20.IsChecked == true;
            if (FindName("chkIcoSize24") is CheckBox chkIco24) _currentOptions.IcoSize24 = chkIco24.IsChecked == true;
            if (FindName("chkIcoSize32") is CheckBox chkIco32) _currentOptions.IcoSize32 = chkIco32.IsChecked == true;
            if (FindName("chkIcoSize40") is CheckBox chkIco40) _currentOptions.IcoSize40 = chkIco40.IsChecked == true;
            if (FindName("chkIcoSize48") is CheckBox chkIco48) _currentOptions.IcoSize48 = chkIco48.IsChecked == true;
            if (FindName("chkIcoSize64") is CheckBox chkIco64) _currentOptions.IcoSize64 = chkIco64.IsChecked == true;
            if (FindName("chkIcoSize128") is CheckBox chkIco128) _currentOptions.IcoSize128 = chkIco128.IsChecked == true;
            if (FindName("chkIcoSize256") is CheckBox chkIco256) _currentOptions.IcoSize256 = chkIco256.IsChecked == true;
            if (FindName("chkIcoBmpCompat") is CheckBox chkIcoBmp) _currentOptions.IcoUseBmpForSmallSizes = chkIcoBmp.IsChecked == true;

            // DPI changes only when the selected item's Tag is a string that parses as an int;
            // otherwise the loaded value stays.
            if (FindName("cbVectorDpi") is ComboBox cbVectorDpi &&
                cbVectorDpi.SelectedItem is ComboBoxItem selectedDpiItem &&
                selectedDpiItem.Tag is string dpiTag &&
                int.TryParse(dpiTag, out int dpiValue))
            {
                _currentOptions.VectorDpi = dpiValue;
            }
            if (FindName("chkVectorExportAreaDrawing") is CheckBox chkVectorExportAreaDrawing)
                _currentOptions.VectorExportAreaDrawing = chkVectorExportAreaDrawing.IsChecked == true;
            if (FindName("chkVectorPlainSvg") is CheckBox chkVectorPlainSvg)
                _currentOptions.VectorPlainSvg = chkVectorPlainSvg.IsChecked == true;            _currentOptions.ReplaceOriginal = chkReplaceOriginal.IsChecked == true;
            // Written whether or not the directory is empty; btnClose_Click and the directory
            // TextChanged handler uncheck custom save when the box is blank.
            _currentOptions.UseCustomSaveDirectory = chkCustomSave.IsChecked == true;
            _currentOptions.CustomSaveDirectory = txtSaveDirectory.Text;

            // Save to user settings so it persists between app restarts
            var sData = UserSettings.LoadSettings();
            // Settings are reloaded from storage on each save and only the listed fields
            // overwritten, so values saved elsewhere, such as model choices, edge refinement and
            // the GPU flag, are kept.
            sData.DefaultImageQuality = _currentOptions.Quality.ToString();
            sData.DefaultImageColorMode = _currentOptions.ColorMode.ToString();
            sData.ReplaceOriginalImage = _currentOptions.ReplaceOriginal;
            sData.UseCustomSaveDirectory = _currentOptions.UseCustomSaveDirectory;
            sData.DefaultCustomSaveDirectory = _currentOptions.CustomSaveDirectory;
            sData.DefaultImageResizeMode = _currentOptions.Resize.ToString();
            sData.ImageCustomWidth = _currentOptions.CustomWidth;
            sData.ImageCustomHeight = _currentOptions.CustomHeight;
            sData.ImageMaxDimension = _currentOptions.MaxDimension;
            sData.ImageResizePercentage = _currentOptions.ResizePercentage;
            sData.PreserveImageMetadata = _currentOptions.PreserveMetadata;
            sData.ApplyImageSharpen = _currentOptions.ApplySharpen;

            // At level 1 or above, optimization and custom compression are stored; below level 1
            // those stored values stay as they were. The target size fields are written in both
            // branches.
            if (LicenseGuard.GetLevel() >= 1)
            {
                sData.DefaultImageOptimization = _currentOptions.Optimization.ToString();
                sData.UseCustomImageCompression = _currentOptions.UseCustomCompression;
                sData.ImageCompressionLevel = _currentOptions.CompressionLevel;
                sData.ImageOptimizeToTargetSize = _currentOptions.OptimizeToTargetSize;
                sData.ImageAllowTargetResize = _currentOptions.AllowResizeDuringTargetSize;
                sData.ImageTargetSizeKB = _currentOptions.TargetSizeKB;
            }
            else
            {
                sData.ImageOptimizeToTargetSize = _currentOptions.OptimizeToTargetSize;
                sData.ImageAllowTargetResize = _currentOptions.AllowResizeDuringTargetSize;
                sData.ImageTargetSizeKB = _currentOptions.TargetSizeKB;
            }
            // Transparency is stored only at level 2 or above. Below that the stored value stays,
            // although _currentOptions still carries the checkbox state.
            if (LicenseGuard.GetLevel() >= 2)
            {
                sData.EnableImageTransparency = _currentOptions.EnableTransparency;
            }

            sData.ImageResizeFilter = _currentOptions.ScaleFilter.ToString();
            sData.ImageGifDithering = _currentOptions.GifDithering.ToString();
            sData.ImageGifMaxColors = _currentOptions.GifMaxColors;
            sData.ImageGifLoopCount = _currentOptions.GifLoopCount;
            // ApngPlays has no control in this panel. It is written back from _currentOptions,
            // which holds the loaded value, or the ImageConversionOptions default after a reset.
            sData.ImageApngPlays = _currentOptions.ApngPlays;
            sData.ImageHighColorFidelity = _currentOptions.HighColorFidelity;

            // Save HDR pipeline settings
            sData.ImageEnableHdrProcessing = _currentOptions.EnableHdrProcessing;
            sData.ImageHdrToneMapping = _currentOptions.HdrToneMapping.ToString();
            sData.ImageHdrOutputIntent = _currentOptions.HdrOutput.ToString();
            sData.ImageHdrExposure = _currentOptions.HdrExposure;
            sData.ImageHdrHighlightCompression = _currentOptions.HdrHighlightCompression;
            sData.ImageHdrGamma = _currentOptions.HdrGamma;
            sData.ImageHdrPrefer16Bit = _currentOptions.HdrPrefer16Bit;
            sData.ImageDdsCompressionFormat = _currentOptions.DdsCompressionFormat.ToString();
            sData.ImageDdsGenerateMipmaps = _currentOptions.DdsGenerateMipmaps;
            sData.ImageDdsResizeToPowerOfTwo = _currentOptions.DdsResizeToPowerOfTwo;

            sData.ImageVectorDpi = _currentOptions.VectorDpi;
            sData.ImageVectorExportAreaDrawing = _currentOptions.VectorExportAreaDrawing;
            sData.ImageVectorPlainSvg = _currentOptions.VectorPlainSvg;

            sData.IcoSize16              = _currentOptions.IcoSize16;
            sData.IcoSize20              = _currentOptions.IcoSize20;
            sData.IcoSize24              = _currentOptions.IcoSize24;
            sData.IcoSize32              = _currentOptions.IcoSize32;
            sData.IcoSize40              = _currentOptions.IcoSize40;
            sData.IcoSize48              = _currentOptions.IcoSize48;
            sData.IcoSize64              = _currentOptions.IcoSize64;
            sData.IcoSize128             = _currentOptions.IcoSize128;
            sData.IcoSize256             = _currentOptions.IcoSize256;
            sData.IcoUseBmpForSmallSizes = _currentOptions.IcoUseBmpForSmallSizes;

            // A failed write goes only to debug output and is not rethrown. OptionsApplied is
            // still raised, so the current options reach subscribers even when they were not
            // stored.
            try { UserSettings.SaveSettings(sData); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); }

            OptionsApplied?.Invoke(this, new ImageConversionOptionsEventArgs(_currentOptions));
        }

        /// <summary>
        /// An empty directory box turns custom save off; that uncheck raises Unchecked, which saves
        /// on its own. The method then saves again, closes the popup when hosted in one, and raises
        /// OptionsApplied once more, beyond the event SaveCurrentOptions already raised.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Without a directory, custom save location is turned off
            if (string.IsNullOrWhiteSpace(txtSaveDirectory.Text))
                chkCustomSave.IsChecked = false;

            SaveCurrentOptions();

            // Close the popup
            if (this.Parent is System.Windows.Controls.Primitives.Popup popup)
                popup.IsOpen = false;

            OptionsApplied?.Invoke(this, new ImageConversionOptionsEventArgs(_currentOptions));
        }

        /// <summary>
        /// Opens image-specific options in a floating window
        /// </summary>
        public static void ShowAsWindow(System.Windows.Window owner, ImageConversionOptions? options = null)
        {
            // Hosts the panel in a modal, borderless, transparent window sized to its content and
            // centered on the owner. LoadOptions runs before the content is assigned. The later
            // Loaded event then finds a Window parent, so the popup placement code is skipped.
            var optionsControl = new ImageConversionOptionsPopup();
            var dialogWindow = new System.Windows.Window
            {
                Owner = owner,
                WindowStyle = System.Windows.WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Topmost = false
            };

            optionsControl.LoadOptions(options);

            // Override click handler to close window instead of popup
            optionsControl.btnClose.Click -= optionsControl.btnClose_Click;
            // The replacement saves, closes the dialog window and raises OptionsApplied, mirroring
            // btnClose_Click; it does not turn off custom save when the directory box is empty.
            optionsControl.btnClose.Click += (s, e) =>
            {
                optionsControl.SaveCurrentOptions();
                dialogWindow.Close();
                optionsControl.OptionsApplied?.Invoke(optionsControl, new ImageConversionOptionsEventArgs(optionsControl._currentOptions));
            };

            dialogWindow.Content = optionsControl;
            // ShowDialog blocks until the window closes, and the method returns nothing; the
            // chosen values are stored by SaveCurrentOptions.
            dialogWindow.ShowDialog();
        }

        /// <summary>
        /// Resets controls to defaults under the initializing flag, so no per-control saves occur,
        /// and then refreshes dependent state. Once the flag is cleared, _currentOptions is
        /// replaced with a new instance and saved once. Fields without a control here, such as
        /// ApngPlays, therefore take ImageConversionOptions defaults.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            _isInitializing = true;
            try
            {
                // Reset UI to defaults visually without saving yet
                rbQualityMedium.IsChecked = true;
                cbResizeMode.SelectedIndex = 0;
                txtCustomWidth.Text = "1920";
                txtCustomHeight.Text = "1080";
                txtMaxDimension.Text = "1024";
                cbColorMode.SelectedIndex = 0;
                cbOptimization.SelectedIndex = 0;
                chkPreserveMetadata.IsChecked = true;
                chkSharpenImage.IsChecked = false;
                chkTransparency.IsChecked = true;
                chkReplaceOriginal.IsChecked = false;
                // Unchecking under the flag still runs UpdateCustomSaveState, so the directory
                // panel fades out, but no save occurs.
                chkCustomSave.IsChecked = false;
                txtSaveDirectory.Text = "";
                if (FindName("chkGPUAccel") is CheckBox chkGPU) chkGPU.IsChecked = true; // Always-on
                if (FindName("chkUseCustomCompression") is CheckBox chkComp) chkComp.IsChecked = false;
                if (FindName("sldCompressionLevel") is Slider sldComp && FindName("lblCompressionLevel") is TextBlock lblComp)
                {
                    sldComp.Value = 75;
                    lblComp.Text = "75%";
                }
                if (FindName("chkOptimizeTargetSize") is CheckBox chkTarget) chkTarget.IsChecked = false;
                if (FindName("txtTargetSizeKB") is TextBox txtTarget) txtTarget.Text = "0";
                if (FindName("chkTargetAllowResize") is CheckBox chkAllowResize) chkAllowResize.IsChecked = false;
                if (FindName("cbResizeFilter") is ComboBox cbFilter) cbFilter.SelectedIndex = 0;
                if (FindName("sldResizePercent") is Slider sldPct && FindName("lblResizePercent") is TextBlock lblPct)
                {
                    sldPct.Value = 100;
                    lblPct.Text = "100%";
                }
                // Dithering resets to the second item in its list, not the first like the other
                // combos.
                if (FindName("cbGifDithering") is ComboBox cbDither) cbDither.SelectedIndex = 1;
                if (FindName("txtGifMaxColors") is TextBox txtGifC) txtGifC.Text = "256";
                if (FindName("txtGifLoop") is TextBox txtGifL) txtGifL.Text = "0";
                if (FindName("chkHighColorFidelity") is CheckBox chkHDR) chkHDR.IsChecked = false;
                if (FindName("chkEnableHdrPipeline") is CheckBox chkHdrPipeline) chkHdrPipeline.IsChecked = true;
                if (FindName("cbHdrToneMapping") is ComboBox cbToneMap) cbToneMap.SelectedIndex = 0;
                if (FindName("cbHdrOutputIntent") is ComboBox cbOutputIntent) cbOutputIntent.SelectedIndex = 0;
                if (FindName("sldHdrExposure") is Slider sldExp) sldExp.Value = 0.0;
                if (FindName("sldHdrHighlights") is Slider sldHigh) sldHigh.Value = 1.2;
                if (FindName("sldHdrGamma") is Slider sldGam) sldGam.Value = 2.2;
                if (FindName("chkHdrPrefer16Bit") is CheckBox chkPrefer16) chkPrefer16.IsChecked = true;

                // Same DDS defaults that the game-ready preset applies.
                SelectDdsCompressionFormat(ImageConversionOptions.DdsCompressionFormatOption.Auto);
                if (FindName("chkDdsGenerateMipmaps") is CheckBox chkDdsMip) chkDdsMip.IsChecked = true;
                if (FindName("chkDdsResizePowerOfTwo") is CheckBox chkDdsPot) chkDdsPot.IsChecked = true;

                if (FindName("chkIcoSize16")     is CheckBox chkIco16)   chkIco16.IsChecked  = true;
                if (FindName("chkIcoSize20")     is CheckBox chkIco20)   chkIco20.IsChecked  = false;
                if (FindName("chkIcoSize24")     is CheckBox chkIco24)   chkIco24.IsChecked  = false;
                if (FindName("chkIcoSize32")     is CheckBox chkIco32)   chkIco32.IsChecked  = true;
                if (FindName("chkIcoSize40")     is CheckBox chkIco40)   chkIco40.IsChecked  = false;
                if (FindName("chkIcoSize48")     is CheckBox chkIco48)   chkIco48.IsChecked  = true;
                if (FindName("chkIcoSize64")     is CheckBox chkIco64)   chkIco64.IsChecked  = true;
                if (FindName("chkIcoSize128")    is CheckBox chkIco128)  chkIco128.IsChecked = false;
                if (FindName("chkIcoSize256")    is CheckBox chkIco256)  chkIco256.IsChecked = true;
                if (FindName("chkIcoBmpCompat")  is CheckBox chkIcoBmp)  chkIcoBmp.IsChecked = true;

                if (FindName("chkAutoEdgeRefinement") is CheckBox chkAutoEdge) chkAutoEdge.IsChecked = true;
                if (FindName("sliderFeathering") is Slider sldFeath) 
                {
                    sldFeath.Value = 0;
                    // The slider handlers return early while the flag is set, so the value labels
                    // are written here by hand.
                    if (FindName("txtFeatheringValue") is TextBlock t) t.Text = "0 px";
                }
                if (FindName("sliderSharpening") is Slider sldSharp)
                {
                    sldSharp.Value = 0;
                    if (FindName("txtSharpeningValue") is TextBlock t) t.Text = "0%";
                }
                if (FindName("chkEdgeSmoothing") is CheckBox chkSmooth) chkSmooth.IsChecked = false;
                if (FindName("chkMatteCleanup") is CheckBox chkMatte) chkMatte.IsChecked = false;

                // These refreshes are needed because programmatic checks do not raise Click and
                // the flagged handlers do nothing beyond label updates.
                UpdateCompressionOptimizeExclusivity();
                UpdateResizePanelsVisibility();
                UpdateFeatureAvailability();
                UpdateHdrSliderLabels();
            }
            finally { _isInitializing = false; }
            
            // Force save to settings
            _currentOptions = new ImageConversionOptions();
            // Runs after the finally block, so the flag is false and the save reads the reset
            // controls into the new instance and stores them.
            SaveCurrentOptions();
        }

        /// <summary>
        /// Uses the Windows Forms folder dialog; cancelling leaves the text unchanged. A chosen
        /// path does not check custom save by itself and is stored at the next save.
        /// </summary>
        private void btnBrowseSaveDirectory_Click(object sender, RoutedEventArgs e)
        {
            using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtSaveDirectory.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        private void txtSaveDirectory_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // If user clears the text box, uncheck the custom save flag.
            if (string.IsNullOrWhiteSpace(txtSaveDirectory.Text))
            {
                // Only a checked box is unchecked; that raises Unchecked, which hides the panel
                // and saves.
                if (chkCustomSave.IsChecked == true)
                    chkCustomSave.IsChecked = false;
            }
        }

        /// <summary>
        /// Fades the custom-save panel in or out, or switches it at once when reduce motion is on.
        /// AnimationSpeed multiplies the durations only when it lies strictly between 0 and 10;
        /// otherwise 1.0 is used. A speed of 2.0 gives a 400 ms fade-in and a 300 ms fade-out.
        /// </summary>
        private void UpdateCustomSaveState()
        {
            bool isChecked = chkCustomSave.IsChecked ?? false;
            var sData = UserSettings.LoadSettings();
            bool reduceMotion = sData?.ReduceMotion ?? false;
            // A null settings object makes the pattern fail, so the speed falls back to 1.0.
            double animSpeed = sData?.AnimationSpeed is > 0 and < 10 ? sData!.AnimationSpeed : 1.0;
            
            if (isChecked)
            {
                // The panel is made visible before the fade starts, so the animation from 0 is
                // seen.
                spCustomSave.Visibility = Visibility.Visible;
                if (reduceMotion)
                {
                    spCustomSave.Opacity = 1;
                }
                else
                {
                    var animIn = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(200 * animSpeed), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                    spCustomSave.BeginAnimation(UIElement.OpacityProperty, animIn);
                }
            }
            else
            {
                if (reduceMotion)
                {
                    spCustomSave.Opacity = 0;
                    spCustomSave.Visibility = Visibility.Collapsed;
                }
                else
                {
                    var animOut = new DoubleAnimation { From = 1, To = 0, Duration = TimeSpan.FromMilliseconds(150 * animSpeed), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                    // The panel collapses only after the fade finishes, so it keeps its layout
                    // space while fading out.
                    animOut.Completed += (s, e) => spCustomSave.Visibility = Visibility.Collapsed;
                    spCustomSave.BeginAnimation(UIElement.OpacityProperty, animOut);
                }
            }
        }

        /// <summary>
        /// Writes the model choice straight to settings, apart from SaveCurrentOptions and
        /// OptionsApplied. It is skipped during initialization, so the selection set by LoadOptions
        /// is not written back. Items with a null Tag are ignored.
        /// </summary>
        private void cbUpscaleModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            if (cbUpscaleModel.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                var s = UserSettings.LoadSettings();
                s.UpscaleModel = item.Tag.ToString()!;
                UserSettings.SaveSettings(s);
            }
        }

        /// <summary>
        /// Same direct save as the upscale model, for the remove-background model.
        /// </summary>
        private void cbRemBgModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            if (cbRemBgModel.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                var s = UserSettings.LoadSettings();
                s.RemBgModel = item.Tag.ToString()!;
                UserSettings.SaveSettings(s);
            }
        }

        /// <summary>
        /// Updates the label and stores the value at once, truncated to an int, so 3.7 becomes 3
        /// px. Each change loads and saves the full settings.
        /// </summary>
        private void sliderFeathering_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            if (txtFeatheringValue != null)
                txtFeatheringValue.Text = $"{(int)sliderFeathering.Value} px";
            
            var s = UserSettings.LoadSettings();
            s.RemBgEdgeFeathering = (int)sliderFeathering.Value;
            UserSettings.SaveSettings(s);
        }

        /// <summary>
        /// Same immediate save as feathering, shown as a truncated percentage.
        /// </summary>
        private void sliderSharpening_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            if (txtSharpeningValue != null)
                txtSharpeningValue.Text = $"{(int)sliderSharpening.Value}%";
            
            var s = UserSettings.LoadSettings();
            s.RemBgEdgeSharpening = (int)sliderSharpening.Value;
            UserSettings.SaveSettings(s);
        }

        /// <summary>
        /// Saves smoothing straight to settings on each change outside initialization.
        /// </summary>
        private void chkEdgeSmoothing_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            var s = UserSettings.LoadSettings();
            s.RemBgEdgeSmoothing = chkEdgeSmoothing.IsChecked == true;
            UserSettings.SaveSettings(s);
        }

        /// <summary>
        /// Saves matte cleanup straight to settings on each change outside initialization.
        /// </summary>
        private void chkMatteCleanup_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            var s = UserSettings.LoadSettings();
            s.RemBgMatteCleanup = chkMatteCleanup.IsChecked == true;
            UserSettings.SaveSettings(s);
        }

        private void chkAutoEdgeRefinement_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            var s = UserSettings.LoadSettings();
            if (FindName("chkAutoEdgeRefinement") is CheckBox chk)
            {
                // Settings are loaded first, but written only when the checkbox is found.
                s.RemBgAutoEdgeRefinement = chk.IsChecked == true;
                UserSettings.SaveSettings(s);
            }
        }

        // Smooth expander-height reflow on resize-mode changes.
        private void RefreshParentExpander(DependencyObject child)
        {
            // Walks up the visual tree to the nearest Expander. The loop starts with the parent,
            // so the child itself is never matched. It returns when there is no expander, when it
            // is collapsed, or when its content is not a FrameworkElement.
            DependencyObject current = child;
            Expander? expander = null;
            while (current != null)
            {
                current = VisualTreeHelper.GetParent(current);
                if (current is Expander parentExpander) { expander = parentExpander; break; }
            }
            if (expander == null || !expander.IsExpanded) return;

            if (expander.Content is not FrameworkElement content) return;

            ScrollViewer? parentScroll = null;
            double savedScrollOffset = 0;
            // Finds the nearest ScrollViewer above the expander and records its offset, so
            // collapsing and reopening does not leave the scroll position moved.
            DependencyObject? sc = expander;
            while (sc != null)
            {
                sc = VisualTreeHelper.GetParent(sc);
                if (sc is ScrollViewer sv) { parentScroll = sv; savedScrollOffset = sv.VerticalOffset; break; }
            }

            double animSpeed = 1.0;
            bool reduceMotion = false;
            // Errors while reading settings are ignored, leaving speed 1.0 with animation enabled.
            try
            {
                var s2 = UserSettings.LoadSettings();
                if (s2 != null && s2.AnimationSpeed > 0 && s2.AnimationSpeed < 10)
                    animSpeed = s2.AnimationSpeed;
                reduceMotion = s2?.ReduceMotion ?? false;
            }
            catch { }

            if (reduceMotion)
            {
                // Toggling IsExpanded forces the content to lay out again without animation; the
                // scroll offset is restored at once.
                expander.IsExpanded = false;
                expander.IsExpanded = true;
                parentScroll?.ScrollToVerticalOffset(savedScrollOffset);
                return;
            }

            // The start height comes from ActualHeight, or else RenderSize. An unmeasured value
            // below 1 uses 100, so the animation has a visible range.
            double currentHeight = content.ActualHeight > 0 ? content.ActualHeight : content.RenderSize.Height;
            if (currentHeight < 1) currentHeight = 100;

            // At speed 1.0 height shrinks over 260 ms and opacity over 220 ms; at 1.5 these become
            // 390 ms and 330 ms.
            var hideAnim = new DoubleAnimation
            {
                From = currentHeight,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(260 * animSpeed),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            var opacityAnim = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(220 * animSpeed),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            hideAnim.Completed += (s, e) =>
            {
                // Passing null removes each animation so the local values below take effect.
                // Without this, the animated MaxHeight of 0 and opacity of 0 would keep the
                // content hidden.
                content.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                content.BeginAnimation(UIElement.OpacityProperty, null);
                content.ClearValue(FrameworkElement.MaxHeightProperty);
                content.Opacity = 1;

                // The expander is collapsed and reopened after an 80 ms timer, so it opens again
                // measured against the new content size.
                expander.IsExpanded = false;

                var reopenTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                reopenTimer.Tick += (ts, te) =>
                {
                    reopenTimer.Stop();
                    expander.IsExpanded = true;
                    if (parentScroll != null)
                    {
                        // Loaded priority runs after layout, so the offset is restored against the
                        // re-expanded size.
                        Dispatcher.BeginInvoke(new Action(() =>
                            parentScroll.ScrollToVerticalOffset(savedScrollOffset)),
                            System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                };
                reopenTimer.Start();
            };

            // Both animations start together; only hideAnim's completion drives the cleanup and
            // reopen.
            content.BeginAnimation(FrameworkElement.MaxHeightProperty, hideAnim);
            content.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
        }
    }
}
