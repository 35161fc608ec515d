/*
 * Backs a WPF options panel hosted in a Popup: it turns the state of its checkboxes, radio
 * buttons, combo boxes, slider and text boxes into an EBookConversionOptions object and raises
 * OptionsApplied with it. LoadOptions writes an options object into the controls while
 * _isInitializing is set, and ApplyCurrentOptions reads them back, so both must keep the same
 * index-to-value mappings. Option controls call ApplyCurrentOptions through a guard on that flag.
 * License level decides which controls are enabled, suffixed or ignored, and UpdateFormatSupport
 * hides controls that do not fit the output format.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Media;
using System.Diagnostics;
using Selmelia.Utilities;
using System.Windows.Media.Animation;
using System;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Selmelia.Views
{
    public partial class EBookConversionOptionsPopup : UserControl
    {
        /// <summary>
        /// Starts true and is cleared only in the finally blocks of LoadOptions and btnReset_Click.
        /// Every handler wrapped in the guard below therefore does nothing until LoadOptions has
        /// run once. LoadOptions sets it again while it writes controls, so programmatic changes do
        /// not each raise OptionsApplied.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Raised by ApplyCurrentOptions with a newly constructed options object on each call, so
        /// every notification carries its own instance.
        /// </summary>
        public event EventHandler<EBookConversionOptionsEventArgs> OptionsApplied;
        /// <summary>
        /// Holds the layout last applied by UserControl_SizeChanged, so the compact or normal
        /// switch runs only when the mode flips; it starts false, matching the normal layout.
        /// </summary>
        private bool isCompactMode = false;
        /// <summary>
        /// Set after the first Unloaded event has applied the options and never cleared, so later
        /// unloads of the same instance do not apply again.
        /// </summary>
        private bool _optionsAppliedOnUnload = false;
        /// <summary>
        /// Maps the base key from a section label's Tag to that TextBlock and its resource key. It
        /// is filled by CacheSectionLabels and read by SetControlAvailability. Keys compare without
        /// case, so "layout style" and "Layout Style" reach the same entry.
        /// </summary>
        private readonly Dictionary<string, SectionLabelInfo> _sectionLabels = new Dictionary<string, SectionLabelInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Remembers each content control's text without any license suffix, so repeated calls to
        /// SetControlAvailability append the suffix to the original text instead of stacking it
        /// onto text that already carries it.
        /// </summary>
        private readonly Dictionary<ContentControl, string> _controlBaseText = new Dictionary<ContentControl, string>();

        // Format sets used to decide visibility
        private readonly HashSet<string> _compressionFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // ebook outputs
            "EPUB", "MOBI", "AZW3", "PDF", "DOCX", "FB2"
        };

        /// <summary>
        /// Together with the font embedding set below, this is read only by UpdateFormatSupport.
        /// Both hold the same four formats, so DOCX and FB2 get the compression controls but not
        /// the hyperlink or font embedding ones. Lookups ignore case, so "pdf" matches.
        /// </summary>
        private readonly HashSet<string> _formatsWithHyperlinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "EPUB", "MOBI", "AZW3", "PDF"
        };

        // treat the same formats as having optional embedded fonts
        private readonly HashSet<string> _formatsWithFontEmbedding = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "EPUB", "MOBI", "AZW3", "PDF"
        };

        /// <summary>
        /// Wires every option control to OptionChanged and registers Loaded, Unloaded and
        /// SizeChanged handlers. No option values are set here, so the controls keep their XAML
        /// state until LoadOptions is called.
        /// </summary>
        public EBookConversionOptionsPopup()
        {
            // Must run first: it creates the named controls that every subscription below
            // dereferences, and those fields are null before it.
            InitializeComponent();
            Unloaded += EBookConversionOptionsPopup_Unloaded;
            
            // Add event handlers
            rbQualityBasic.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            // As in the line above, each lambda forwards to OptionChanged only when
            // _isInitializing is false. It has no effect before the first LoadOptions completes,
            // or while LoadOptions or a reset is writing values.
            rbQualityStandard.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbQualityHigh.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbLayoutStyle.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbFontHandling.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbFontSize.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbLineHeight.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            // Radio buttons subscribe only to Checked, because choosing a new one raises Checked
            // on it and that alone is enough to rebuild the options. The checkboxes below
            // subscribe to both Checked and Unchecked, since either change alters a value.
            rbJustifyOriginal.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbJustifyLeft.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbJustifyFull.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbEpub2.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbEpub3.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbTocStart.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbTocEnd.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkAddToc.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkAddToc.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkPreserveHyperlinks.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkPreserveHyperlinks.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkOptimizeImages.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkOptimizeImages.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEmbedFonts.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEmbedFonts.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkIncludeMeta.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkIncludeMeta.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkSmartPunctuation.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkSmartPunctuation.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkRemoveParagraphSpacing.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkRemoveParagraphSpacing.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkDisableFontRescaling.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkDisableFontRescaling.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkLinearizeTables.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkLinearizeTables.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEnableHeuristics.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEnableHeuristics.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkKeepLigatures.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkKeepLigatures.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbChapterNone.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbChapterPage.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbChapterRule.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            rbChapterBoth.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkPrettyPrint.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkPrettyPrint.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            
            // Add EPUB format event handlers
            chkEPUBInlineTOC.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEPUBInlineTOC.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEPUBNoSVGCover.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEPUBNoSVGCover.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEPUBPreserveCoverRatio.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEPUBPreserveCoverRatio.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEPUBFlatten.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkEPUBFlatten.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            
            // Add MOBI/AZW3 format event handlers
            chkMobiTOCAtStart.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkMobiTOCAtStart.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkMobiNoInlineTOC.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkMobiNoInlineTOC.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            
            // Add PDF format event handlers
            chkPdfAddPageNumbers.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkPdfAddPageNumbers.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkPdfPreserveCoverRatio.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkPdfPreserveCoverRatio.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkPdfNoCover.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkPdfNoCover.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            
            // Add DOCX format event handlers
            chkDocxNoCover.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkDocxNoCover.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkDocxNoTOC.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkDocxNoTOC.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            
            // Add Output options event handlers
            chkReplaceOriginalPopup.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            chkReplaceOriginalPopup.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            // Unlike most handlers, this body runs even while _isInitializing is set; only the
            // final OptionChanged call is guarded. LoadOptions checking this box therefore still
            // fills the folder and shows its panel.
            chkCustomSavePopup.Checked += (s, e) => {
                // Load the default directory from settings when no path is set
                if (string.IsNullOrWhiteSpace(txtCustomSaveDirectoryPopup.Text)) {
                    // Fills a blank path from the saved default folder. Any failure while reading
                    // settings is swallowed and the box stays blank; a blank saved default also
                    // leaves it blank.
                    try {
                        var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                        if (!string.IsNullOrWhiteSpace(settings.DefaultCustomSaveDirectory)) {
                            txtCustomSaveDirectoryPopup.Text = settings.DefaultCustomSaveDirectory;
                        }
                    } catch {}
                }
                // Runs after the path may have been filled, so the folder panel fades in with its
                // text already present.
                UpdateCustomSaveState();
                if (!_isInitializing) OptionChanged(s, e);
            };
            // Hides the folder panel but keeps the typed path, so checking the box again shows the
            // same path without consulting the settings default.
            chkCustomSavePopup.Unchecked += (s, e) => {
                UpdateCustomSaveState();
                if (!_isInitializing) OptionChanged(s, e);
            };
            // Neither handler is guarded by _isInitializing. The text handler only ever unchecks
            // custom save, and the browse button only sets the text.
            txtCustomSaveDirectoryPopup.TextChanged += txtCustomSaveDirectoryPopup_TextChanged;
            btnBrowseCustomSaveDirectoryPopup.Click += btnBrowseCustomSaveDirectoryPopup_Click;
            
            // Add compression and target size event handlers
            chkUseCustomCompression.Checked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
            // Exclusivity is recomputed on every toggle regardless of _isInitializing, so the
            // other checkbox and the quality radios are locked or unlocked at once, including
            // during LoadOptions.
            chkUseCustomCompression.Unchecked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
            // The percentage label is updated even during loading. The int cast truncates, so a
            // slider value of 72.6 shows "72%" and ApplyCurrentOptions stores 72.
            sldCompressionLevel.ValueChanged += (s, e) => {
                lblCompressionLevel.Text = $"{(int)sldCompressionLevel.Value}%";
                if (!_isInitializing) OptionChanged(s, e);
            };
            chkOptimizeTargetSize.Checked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
            chkOptimizeTargetSize.Unchecked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
            // Fires on every keystroke, so typing "1500" builds and raises options four times,
            // with targets 1, 15, 150 and 1500.
            txtTargetSizeKB.TextChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            cbTargetSizeUnit.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            
            // Add PDF specific event handlers
            cbPdfPageSize.SelectionChanged += (s, e) => {
                // Index 5 is the Custom entry, matching case 5 in ApplyCurrentOptions and
                // LoadOptions; only then is the custom size field shown.
                pnlPdfCustomSize.Visibility = cbPdfPageSize.SelectedIndex == 5 ? Visibility.Visible : Visibility.Collapsed;
                if (!_isInitializing) OptionChanged(s, e);
            };
            
            // Loaded handlers run in subscription order. Labels are cached and license
            // availability applied first, then expander animations are attached, then exclusivity
            // is recomputed.
            Loaded += EBookConversionOptionsPopup_Loaded;
            
            // Attach animations to all Expanders
            Loaded += (s, e) => {
                // Any exception from attaching animations is ignored, so the panel still loads
                // without them.
                try {
                    ExpanderAnimations.AttachToDescendants(this);
                } catch {}
            };
            // Because this runs after EBookConversionOptionsPopup_Loaded, the checked state of the
            // two size options has the final say. UpdateFeatureAvailability enables the optimize
            // checkbox on license alone; this call disables it again if compression is checked.
            Loaded += (s, e) => UpdateCompressionOptimizeExclusivity();
            SizeChanged += UserControl_SizeChanged;
        }
        
        /// <summary>
        /// Keeps custom compression and target-size optimization mutually exclusive, and locks the
        /// quality radios while either is on. Example: with compression checked and optimize
        /// unchecked, compression stays enabled, optimize is disabled at 0.6 opacity, and all three
        /// quality radios are disabled at 0.45. If both end up checked, for instance from
        /// LoadOptions, both checkboxes are disabled. A license level below 1 disables optimize
        /// even when compression is off.
        /// </summary>
        private void UpdateCompressionOptimizeExclusivity()
        {
            // Controls are looked up by name. The method returns early if either checkbox is not
            // found, while missing quality radios are simply skipped.
            var compressCheck = this.FindName("chkUseCustomCompression") as CheckBox;
            var optimizeCheck = this.FindName("chkOptimizeTargetSize") as CheckBox;
            var rbBasic = this.FindName("rbQualityBasic") as RadioButton;
            var rbStandard = this.FindName("rbQualityStandard") as RadioButton;
            var rbHigh = this.FindName("rbQualityHigh") as RadioButton;
            if (compressCheck == null || optimizeCheck == null) return;
            
            bool compressOn = compressCheck.IsChecked == true;
            bool optimizeOn = optimizeCheck.IsChecked == true;
            
            // Determine if quality should be locked
            bool qualityLocked = compressOn || optimizeOn;

            // Logic: If one is checked, the other is disabled
            compressCheck.IsEnabled = !optimizeOn;
            // Each checkbox is disabled only by the other one being checked, never by its own
            // state. Apart from the license rule below, the user can therefore always untick
            // whichever one is on.
            optimizeCheck.IsEnabled = !compressOn;

            // Target size optimization requires license level 1
            if (LicenseGuard.GetLevel() < 1) optimizeCheck.IsEnabled = false;
            
            // Visual feedback for disabled state (opacity)
            compressCheck.Opacity = compressCheck.IsEnabled ? 1.0 : 0.45;
            // The two disabled opacities differ: 0.45 for compression and 0.6 for optimize. The
            // 0.6 value is the same one used for license-locked controls in
            // SetControlAvailability.
            optimizeCheck.Opacity = optimizeCheck.IsEnabled ? 1.0 : 0.6; // Light lock look

            // Lock Quality Settings if either is active
            if (rbBasic != null) { rbBasic.IsEnabled = !qualityLocked; rbBasic.Opacity = qualityLocked ? 0.45 : 1.0; }
            if (rbStandard != null) { rbStandard.IsEnabled = !qualityLocked; rbStandard.Opacity = qualityLocked ? 0.45 : 1.0; }
            if (rbHigh != null) { rbHigh.IsEnabled = !qualityLocked; rbHigh.Opacity = qualityLocked ? 0.45 : 1.0; }
        }

        /// <summary>
        /// Shows or collapses the element with the given XAML name. An unknown name, or an object
        /// that is not a UIElement, is ignored, so a renamed control silently stops being toggled.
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
        /// Follows the same pattern as SetControlVisibility but acts only on Expander instances;
        /// anything else with that name is left alone.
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
        /// Returns the first Expander, in depth-first visual order, whose string Header contains
        /// the key regardless of case. Non-string headers never match. A header that already
        /// carries a license suffix still matches, because only containment is checked.
        /// </summary>
        private Expander FindExpanderByHeader(string headerKey)
        {
            return FindVisualChildren<Expander>(this)
                .FirstOrDefault(exp => 
                {
                    var header = exp.Header as string;
                    return header != null && header.Contains(headerKey, StringComparison.OrdinalIgnoreCase);
                });
        }
        
        /// <summary>
        /// Shows only the controls and the single format expander that fit outputFormat. Example:
        /// "FB2" shows the compression and quality controls but hides the hyperlink and font
        /// controls and all four format expanders. "azw3" shows everything plus the MOBI/AZW3
        /// expander. A null or blank format returns with visibility unchanged, and an unknown one
        /// hides every format-dependent control.
        /// </summary>
        public void UpdateFormatSupport(string outputFormat)
        {
            if (string.IsNullOrWhiteSpace(outputFormat)) return;
            bool supportsCompression = _compressionFormats.Contains(outputFormat);
            bool supportsHyperlinks = _formatsWithHyperlinks.Contains(outputFormat);
            bool supportsFontEmbedding = _formatsWithFontEmbedding.Contains(outputFormat);

            // Global quality and compression controls
            SetControlVisibility("chkUseCustomCompression", supportsCompression);
            // The quality radios and their header are hidden along with the compression controls,
            // so formats outside the compression set show no quality choice at all.
            SetControlVisibility("spCustomCompressionControls", supportsCompression);
            SetControlVisibility("chkOptimizeTargetSize", supportsCompression);
            SetControlVisibility("spTargetSizeControls", supportsCompression);
            SetControlVisibility("lblQualityHeader", supportsCompression);
            SetControlVisibility("rbQualityBasic", supportsCompression);
            SetControlVisibility("rbQualityStandard", supportsCompression);
            SetControlVisibility("rbQualityHigh", supportsCompression);
            
            // Advanced options
            SetControlVisibility("chkPreserveHyperlinks", supportsHyperlinks);
            // Font handling and font embedding share one flag, so they appear and disappear
            // together.
            SetControlVisibility("cbFontHandling", supportsFontEmbedding);
            SetControlVisibility("chkEmbedFonts", supportsFontEmbedding);

            // Format-specific expanders
            bool isEpub = outputFormat.Equals("EPUB", StringComparison.OrdinalIgnoreCase);
            // MOBI and AZW3 share one flag and therefore one expander.
            bool isMobi = outputFormat.Equals("MOBI", StringComparison.OrdinalIgnoreCase) ||
                          outputFormat.Equals("AZW3", StringComparison.OrdinalIgnoreCase);
            bool isPdf = outputFormat.Equals("PDF", StringComparison.OrdinalIgnoreCase);
            bool isDocx = outputFormat.Equals("DOCX", StringComparison.OrdinalIgnoreCase);

            // Expanders are found by header text rather than by name. If no header contains the
            // key, nothing is found and that expander's visibility stays as it was.
            var epubExpander = FindExpanderByHeader("EPUB Format");
            if (epubExpander != null) epubExpander.Visibility = isEpub ? Visibility.Visible : Visibility.Collapsed;

            var mobiExpander = FindExpanderByHeader("MOBI/AZW3");
            if (mobiExpander != null) mobiExpander.Visibility = isMobi ? Visibility.Visible : Visibility.Collapsed;

            var pdfExpander = FindExpanderByHeader("PDF Format");
            if (pdfExpander != null) pdfExpander.Visibility = isPdf ? Visibility.Visible : Visibility.Collapsed;

            var docxExpander = FindExpanderByHeader("DOCX Format");
            if (docxExpander != null) docxExpander.Visibility = isDocx ? Visibility.Visible : Visibility.Collapsed;
            
            // Update state if compression is visible
             if (supportsCompression) UpdateCompressionOptimizeExclusivity();
        }
        
        // Helper to refresh parent expander when child visibility changes
        private void RefreshParentExpander(DependencyObject child)
        {
            // Walks up the visual tree to the nearest Expander. The loop steps to the parent
            // before testing, so child itself is never checked. Nothing happens if there is no
            // such ancestor or if it is collapsed.
            DependencyObject parent = child;
            Expander expander = null;
            
            // Find parent Expander
            while (parent != null)
            {
                parent = VisualTreeHelper.GetParent(parent);
                if (parent is Expander exp)
                {
                    expander = exp;
                    break;
                }
            }
            
            if (expander == null || !expander.IsExpanded) return;

            // Get content control
            var content = expander.Content as FrameworkElement;
            if (content == null) return;

            // Correct scroll compensation: capture outer ScrollViewer and its offset
            ScrollViewer parentScroll = null;
            // Captures the offset of the nearest ScrollViewer above the expander before
            // collapsing. Collapsing shrinks the scroll extent and can move the view, so the
            // offset is put back once the expander is open again.
            double savedScrollOffset = 0;
            DependencyObject walker = expander;
            while (walker != null)
            {
                walker = VisualTreeHelper.GetParent(walker);
                if (walker is ScrollViewer sv)
                {
                    parentScroll = sv;
                    savedScrollOffset = sv.VerticalOffset;
                    break;
                }
            }

            // Get animation speed from settings (or default)
            double speed = 1.0;
            bool reduceMotion = false;
            // Speed multiplies every duration and is accepted only strictly between 0 and 10.
            // Example: 2.0 makes the collapse last 520 ms for height and 440 ms for opacity, while
            // 0 or 12 leaves 1.0. A failed settings load keeps speed 1.0 and allows motion.
            try 
            {
                var s = UserSettings.LoadSettings();
                if (s != null) {
                    if (s.AnimationSpeed > 0 && s.AnimationSpeed < 10) speed = s.AnimationSpeed;
                    reduceMotion = s.ReduceMotion;
                }
            } catch {}

            // With reduced motion, the expander is closed and reopened in the same call. This
            // forces its content to be laid out again without any animation.
            if (reduceMotion)
            {
                // Instant refresh — collapse then re-expand + scroll compensation
                expander.IsExpanded = false;
                expander.IsExpanded = true;
                parentScroll?.ScrollToVerticalOffset(savedScrollOffset);
                return;
            }
            
            // Get actual height
            double originalHeight = content.ActualHeight > 0 ? content.ActualHeight : content.RenderSize.Height;
            // The animation starts from the measured height, then falls back to RenderSize, then
            // to 100 when both are below 1. An unmeasured panel therefore still animates down from
            // a visible size instead of from 0.
            if (originalHeight < 1) originalHeight = 100;

            // Smooth collapse with quadratic ease in
            var collapseHeightAnim = new DoubleAnimation
            {
                From = originalHeight,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(260 * speed),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // Opacity finishes 40 ms before height at speed 1.0, so the content is already
            // invisible during the last part of the collapse.
            var collapseOpacityAnim = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(220 * speed),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            
            // Use close/open approach for seamless reset
            collapseHeightAnim.Completed += (s, e) =>
            {
                // Clear state completely
                content.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                // Passing null removes both animations, and ClearValue drops any local MaxHeight,
                // so the content is back to its unconstrained height before reopening. Without
                // this, the held end value of 0 would keep it at zero height after the expander
                // opens again.
                content.BeginAnimation(UIElement.OpacityProperty, null);
                content.ClearValue(FrameworkElement.MaxHeightProperty);
                content.Opacity = 1;
                
                // Collapse
                expander.IsExpanded = false;
                
                // Reopen after a short delay
                var reopenTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(80)
                };
                // The timer stops itself on its first tick, so it reopens the expander exactly
                // once, about 80 ms after collapsing.
                reopenTimer.Tick += (ts, te) =>
                {
                    reopenTimer.Stop();
                    expander.IsExpanded = true;

                    // Scroll compensation: restore outer ScrollViewer offset.
                    // Wait for layout to settle before scrolling.
                    if (parentScroll != null) {
                        // Deferred through the dispatcher at Render priority instead of running
                        // inline, so the saved offset is applied after the current tick ends and
                        // the reopened content has had a chance to lay out.
                        Dispatcher.BeginInvoke(new Action(() => {
                            parentScroll.ScrollToVerticalOffset(savedScrollOffset);
                        }), System.Windows.Threading.DispatcherPriority.Render);
                    }
                };
                reopenTimer.Start();
            };
            
            // Apply animations temporarily then cleanup handles state
            content.BeginAnimation(FrameworkElement.MaxHeightProperty, collapseHeightAnim);
            // Both animations target the content, not the expander. Only the height animation's
            // Completed event drives the reset and the reopen.
            content.BeginAnimation(UIElement.OpacityProperty, collapseOpacityAnim);
        }

        /// <summary>
        /// Applies options once, on the first unload, so closing the panel some way other than the
        /// close button still reports the user's last choices.
        /// </summary>
        private void EBookConversionOptionsPopup_Unloaded(object sender, RoutedEventArgs e)
        {
            // Automatically apply options when popup is closed (if not explicitly closed)
            if (!_optionsAppliedOnUnload)
            {
                ApplyCurrentOptions();
                _optionsAppliedOnUnload = true;
            }
        }

        /// <summary>
        /// Translates key through the shared LocalizationManager and formats it only when arguments
        /// are passed. A translation containing braces is therefore returned unchanged when called
        /// with no arguments.
        /// </summary>
        private string T(string key, params object[] args)
        {
            var translated = Selmelia.Utilities.LocalizationManager.Instance.Translate(key);
            return args != null && args.Length > 0 ? string.Format(translated, args) : translated;
        }

        /// <summary>
        /// Rebuilds _sectionLabels from the visual tree and translates each label in place. A label
        /// qualifies only if it is SemiBold and its Tag contains a pipe. A Tag such as "Layout
        /// Style|LayoutKey" yields base key "Layout Style" and resource key "LayoutKey". A Tag with
        /// two pipes splits into three parts and is skipped. A later label with the same base key
        /// replaces an earlier one. Any exception ends the scan, keeping whatever was cached so
        /// far.
        /// </summary>
        private void CacheSectionLabels()
        {
            _sectionLabels.Clear();
            try
            {
                var sectionTextBlocks = FindVisualChildren<TextBlock>()
                    .Where(tb => tb.FontWeight == FontWeights.SemiBold && (tb.Tag as string)?.Contains("|") == true)
                    .ToList();

                foreach (var textBlock in sectionTextBlocks)
                {
                    var parts = ((string)textBlock.Tag).Split('|');
                    if (parts.Length != 2) continue;
                    var baseKey = parts[0];
                    var resourceKey = parts[1];

                    _sectionLabels[baseKey] = new SectionLabelInfo
                    {
                        Label = textBlock,
                        ResourceKey = resourceKey
                    };

                    // The text is replaced with the translation at cache time, so the Tag, not the
                    // XAML Text, decides what the label shows.
                    textBlock.Text = Selmelia.Utilities.LocalizationManager.Instance.Translate(resourceKey);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lazily yields every descendant of type T in depth-first pre-order, a parent before its
        /// children, starting from this control by default. It sees only what VisualTreeHelper
        /// reports as children at the moment of enumeration.
        /// </summary>
        private IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj = null) where T : DependencyObject
        {
            if (depObj == null) depObj = this;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T result) yield return result;

                foreach (T descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Pairs a section label with the resource key used to translate it again whenever a
        /// license suffix is added or removed.
        /// </summary>
        private sealed class SectionLabelInfo
        {
            public TextBlock Label { get; init; }
            public string ResourceKey { get; init; }
        }

        /// <summary>
        /// Enables or locks one control by license level and decorates its section label and
        /// content. Example: with requiredLevel 2 at level 1, the control is disabled at 0.6
        /// opacity and gets the requirement tooltip, and the suffix is appended to both the
        /// translated label and the cached base content. At level 2, the plain texts return and the
        /// tooltip is cleared. A ComboBox is not a ContentControl, so for combo boxes only the
        /// label changes.
        /// </summary>
        private void SetControlAvailability(Control control, string labelKey, int requiredLevel, string baseContentKey)
        {
            int currentLevel = LicenseGuard.GetLevel();
            bool isUnlocked = currentLevel >= requiredLevel;
            string suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);

            if (!string.IsNullOrEmpty(labelKey) && _sectionLabels.TryGetValue(labelKey, out var info) && info.Label != null)
            {
                var translated = T(info.ResourceKey);
                // A blank translation falls back to the raw resource key, so the label never ends
                // up empty.
                if (string.IsNullOrWhiteSpace(translated))
                {
                    translated = info.ResourceKey;
                }

                info.Label.Text = isUnlocked ? translated : translated + suffix;
                info.Label.Opacity = isUnlocked ? 1.0 : 0.6;
            }

            control.IsEnabled = isUnlocked;
            control.Opacity = isUnlocked ? 1.0 : 0.6;

            if (control is ContentControl cc)
            {
                // Content is always replaced with a string, so a control whose content was not a
                // string gets the translated key text instead.
                string cachedText = GetOrCacheBaseContent(cc, baseContentKey);
                cc.Content = isUnlocked ? cachedText : cachedText + suffix;
            }

            control.ToolTip = isUnlocked ? null : LicenseTierLocalization.GetRequirementTooltip(requiredLevel);
        }

        /// <summary>
        /// Returns the cached suffix-free text, computing it on first use. Existing string content
        /// wins, then the translation of contentKey, then contentKey itself, then an empty string.
        /// An empty cached value is not trusted and is recomputed on the next call.
        /// </summary>
        private string GetOrCacheBaseContent(ContentControl control, string contentKey)
        {
            if (_controlBaseText.TryGetValue(control, out var value) && !string.IsNullOrEmpty(value))
                return value;

            // Use the current content the first time the control is seen
            string baseText = control.Content as string;

            // If current Content is empty, use the resource key
            if (string.IsNullOrWhiteSpace(baseText) && !string.IsNullOrWhiteSpace(contentKey))
            {
                var translated = T(contentKey);
                baseText = string.IsNullOrWhiteSpace(translated) ? contentKey : translated;
            }

            baseText ??= string.Empty;
            _controlBaseText[control] = baseText;
            return baseText;
        }

        /// <summary>
        /// Applies license gating first to individual controls, then to whole expanders by header
        /// text. Level 1 unlocks layout, fonts, table of contents and the basic advanced
        /// checkboxes. Level 2 is needed for justification, EPUB version, heuristics, ligatures and
        /// every format-specific option.
        /// </summary>
        private void UpdateFeatureAvailability()
        {
            SetControlAvailability(cbLayoutStyle, "Layout Style", 1, "Layout Style");
            SetControlAvailability(cbFontHandling, "Font Handling", 1, "Font Handling");
            SetControlAvailability(cbFontSize, "Base Font Size", 1, "Base Font Size");
            SetControlAvailability(cbLineHeight, "Line Height", 1, "Line Height");
            SetControlAvailability(chkAddToc, "Table of Contents", 1, "Table of Contents");
            // Both TOC radios share one label key, so the label is written twice with the same
            // result.
            SetControlAvailability(rbTocStart, "TOC Placement", 1, "TOC Placement");
            SetControlAvailability(rbTocEnd, "TOC Placement", 1, "TOC Placement");
            SetControlAvailability(chkPreserveHyperlinks, "Preserve Hyperlinks", 1, "Preserve Hyperlinks");
            SetControlAvailability(chkOptimizeImages, "Optimize Images", 1, "Optimize Images");
            SetControlAvailability(chkEmbedFonts, "Embed Fonts", 1, "Embed Fonts");
            SetControlAvailability(chkIncludeMeta, "Include Metadata", 1, "Include Metadata");
            SetControlAvailability(chkSmartPunctuation, "Smart Punctuation", 1, "Smart Punctuation");
            SetControlAvailability(chkRemoveParagraphSpacing, "Remove Paragraph Spacing", 1, "Remove Paragraph Spacing");
            SetControlAvailability(chkDisableFontRescaling, "Disable Font Rescaling", 1, "Disable Font Rescaling");
            SetControlAvailability(chkLinearizeTables, "Linearize Tables", 1, "Linearize Tables");
            SetControlAvailability(rbJustifyOriginal, "Text Justification", 2, "Text Justification");
            SetControlAvailability(rbJustifyLeft, "Text Justification", 2, "Text Justification");
            SetControlAvailability(rbJustifyFull, "Text Justification", 2, "Text Justification");
            SetControlAvailability(rbEpub2, "EPUB Version", 2, "EPUB Version");
            SetControlAvailability(rbEpub3, "EPUB Version", 2, "EPUB Version");
            SetControlAvailability(chkEnableHeuristics, "Enable Heuristics", 2, "Enable Heuristics");
            SetControlAvailability(chkKeepLigatures, "Keep Ligatures", 2, "Keep Ligatures");
            SetControlAvailability(chkEPUBInlineTOC, "EPUB Inline TOC", 2, "EPUB Inline TOC");
            SetControlAvailability(chkEPUBNoSVGCover, "EPUB No SVG Cover", 2, "EPUB No SVG Cover");
            SetControlAvailability(chkEPUBPreserveCoverRatio, "EPUB Preserve Cover Ratio", 2, "EPUB Preserve Cover Ratio");
            SetControlAvailability(chkEPUBFlatten, "EPUB Flatten", 2, "EPUB Flatten");
            SetControlAvailability(chkMobiTOCAtStart, "MOBI TOC At Start", 2, "MOBI TOC At Start");
            SetControlAvailability(chkMobiNoInlineTOC, "MOBI No Inline TOC", 2, "MOBI No Inline TOC");
            SetControlAvailability(chkPdfAddPageNumbers, "PDF Add Page Numbers", 2, "PDF Add Page Numbers");
            SetControlAvailability(chkPdfPreserveCoverRatio, "PDF Preserve Cover Ratio", 2, "PDF Preserve Cover Ratio");
            SetControlAvailability(chkPdfNoCover, "PDF No Cover", 2, "PDF No Cover");
            SetControlAvailability(chkDocxNoCover, "DOCX No Cover", 2, "DOCX No Cover");
            SetControlAvailability(chkDocxNoTOC, "DOCX No TOC", 2, "DOCX No TOC");

            if (chkOptimizeTargetSize != null)
            {
                // An empty label key skips the label update; only the checkbox's own content gets
                // the suffix.
                SetControlAvailability(chkOptimizeTargetSize, "", 1, "Optimize to Target File Size");
            }

            foreach (var expander in FindVisualChildren<Expander>())
            {
                var header = expander.Header?.ToString()?.Trim();
                if (string.IsNullOrWhiteSpace(header)) continue;

                // Any suffix added by a previous run is stripped before matching and then added
                // again as needed. Running this a second time, for example after a reset, does not
                // stack suffixes.
                header = Selmelia.Utilities.LicenseTierLocalization.RemoveRequirementSuffix(header);

                int needed = 0;
                // The first matching branch wins. Because "Format Options" is tested before the
                // format-specific names, every format expander lands in that branch; all of them
                // require level 2 either way. Headers that match nothing are skipped.
                if (header.Contains("Appearance")) needed = 1;
                else if (header.Contains("Format Options")) needed = 2;
                else if (header.Contains("Table of Contents Options")) needed = 1;
                else if (header.Contains("Advanced")) needed = 2;
                else if (header.Contains("EPUB Format Options")) needed = 2;
                else if (header.Contains("MOBI/AZW3 Format Options")) needed = 2;
                else if (header.Contains("PDF Format Options")) needed = 2;
                else if (header.Contains("DOCX Format Options")) needed = 2;
                else continue;

                int currentLevel = LicenseGuard.GetLevel();
                if (currentLevel < needed)
                {
                    expander.Header = header + Selmelia.Utilities.LicenseTierLocalization.GetRequirementSuffix(needed);
                    expander.Opacity = 0.6;
                    expander.ToolTip = Selmelia.Utilities.LicenseTierLocalization.GetRequirementTooltip(needed);
                    // Only direct Control children of a Panel content are locked here. Controls
                    // nested in inner panels keep the state SetControlAvailability gave them.
                    if (expander.Content is Panel panel)
                    {
                        foreach (var ctrl in panel.Children.OfType<Control>())
                        {
                            ctrl.IsEnabled = false;
                            ctrl.Opacity = 0.6;
                            ctrl.ToolTip = Selmelia.Utilities.LicenseTierLocalization.GetRequirementTooltip(needed);
                        }
                    }
                }
                else
                {
                    expander.Header = header;
                    expander.Opacity = 1.0;
                    expander.ToolTip = null;
                    // Because this runs after the per-control calls above, it enables each direct
                    // Control child regardless of what SetControlAvailability set for it.
                    if (expander.Content is Panel panel)
                    {
                        foreach (var ctrl in panel.Children.OfType<Control>())
                        {
                            ctrl.IsEnabled = true;
                            ctrl.Opacity = 1.0;
                            ctrl.ToolTip = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Configures the hosting Popup, then caches labels and applies license gating. When the
        /// parent is not a Popup, only the last two steps run.
        /// </summary>
        private void EBookConversionOptionsPopup_Loaded(object sender, RoutedEventArgs e)
        {
            // Configure parent popup
            var popup = this.Parent as Popup;
            if (popup != null)
            {
                popup.StaysOpen = true;  // Critical - prevents popup from closing
                // The popup is centred over the window that contains this control.
                // PositionPopupToRight later reads this placement target.
                popup.PlacementTarget = Window.GetWindow(this);
                popup.Placement = PlacementMode.Center;
                
                // Ensure parent window is NOT topmost so popup can appear on top
                var popupParentWindow = Window.GetWindow(this);
                if (popupParentWindow != null)
                {
                    popupParentWindow.Topmost = false;
                }
                
                // Track mouse clicks outside the popup
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    // Because StaysOpen is true, the popup is closed here instead. A press counts
                    // as outside only when its original source is a Panel, Window or Border, and
                    // its position relative to this control lies outside 0 to ActualWidth or 0 to
                    // ActualHeight. Example: a press at (-5, 40) on a Border closes it, while a
                    // press whose original source is a TextBlock is ignored wherever it lands.
                    window.PreviewMouseDown += (s, args) =>
                    {
                        // Only close popup if click is outside its bounds
                        if (args.OriginalSource is Panel || args.OriginalSource is Window || args.OriginalSource is Border)
                        {
                            var clickPoint = args.GetPosition(this);
                            if (clickPoint.X < 0 || clickPoint.Y < 0 || 
                                clickPoint.X > this.ActualWidth || clickPoint.Y > this.ActualHeight)
                            {
                                popup.IsOpen = false;
                            }
                        }
                    };
                }
            }
            // Labels must be cached before availability is applied, because SetControlAvailability
            // reads _sectionLabels to add or remove suffixes.
            CacheSectionLabels();
            UpdateFeatureAvailability();
        }

        /// <summary>
        /// Compact mode applies when either dimension drops below 100. Example: 80 by 300 switches
        /// to compact, and growing back to 120 by 300 switches to normal. Size changes that keep
        /// the same mode do nothing.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Check for compact mode when the control is resized
            bool newCompactMode = e.NewSize.Width < 100 || e.NewSize.Height < 100;
            
            if (newCompactMode != isCompactMode)
            {
                isCompactMode = newCompactMode;
                
                if (isCompactMode)
                {
                    SwitchToCompactMode();
                }
                else
                {
                    SwitchToNormalMode();
                }
            }
        }
        
        // Switch to compact mode - reduce sizes and spacing
        private void SwitchToCompactMode()
        {
            // Set the overall popup size
            this.Width = 400;
            
            // Reduce internal padding
            ((System.Windows.Controls.Border)this.Content).Padding = new Thickness(8);
            
            // Reduce font sizes for all labels and text
            foreach (var textBlock in FindVisualChildren<TextBlock>(this))
            {
                // The cast above requires this control's Content to be a Border, or an
                // InvalidCastException is thrown. Every TextBlock larger than 12 is clamped to 12;
                // smaller ones keep their size.
                if (textBlock.FontSize > 12)
                {
                    textBlock.FontSize = 12;
                }
            }
            
            // Switch all horizontal StackPanels to vertical for better compactness in narrow view
            var horizontalPanel1 = rbQualityBasic.Parent as StackPanel;
            // Each radio group's parent StackPanel is flipped only while it is still horizontal,
            // so repeated calls leave the layout unchanged. The radios get a 5 px left margin in
            // place of the wider horizontal spacing.
            if (horizontalPanel1 != null && horizontalPanel1.Orientation == Orientation.Horizontal)
            {
                horizontalPanel1.Orientation = Orientation.Vertical;
                // Use a small left margin only
                rbQualityBasic.Margin = new Thickness(5, 0, 0, 0);
                rbQualityStandard.Margin = new Thickness(5, 0, 0, 0);
                rbQualityHigh.Margin = new Thickness(5, 0, 0, 0);
            }
            
            var horizontalPanel2 = rbJustifyOriginal.Parent as StackPanel;
            if (horizontalPanel2 != null && horizontalPanel2.Orientation == Orientation.Horizontal)
            {
                horizontalPanel2.Orientation = Orientation.Vertical;
                // Use a small left margin only
                rbJustifyOriginal.Margin = new Thickness(5, 0, 0, 0);
                rbJustifyLeft.Margin = new Thickness(5, 0, 0, 0);
                rbJustifyFull.Margin = new Thickness(5, 0, 0, 0);
            }
            
            var horizontalPanel3 = rbEpub2.Parent as StackPanel;
            if (horizontalPanel3 != null && horizontalPanel3.Orientation == Orientation.Horizontal)
            {
                horizontalPanel3.Orientation = Orientation.Vertical;
                // Use a small left margin only
                rbEpub2.Margin = new Thickness(5, 0, 0, 0);
                rbEpub3.Margin = new Thickness(5, 0, 0, 0);
            }
            
            var horizontalPanel4 = rbTocStart.Parent as StackPanel;
            if (horizontalPanel4 != null && horizontalPanel4.Orientation == Orientation.Horizontal)
            {
                horizontalPanel4.Orientation = Orientation.Vertical;
                // Use a small left margin only
                rbTocStart.Margin = new Thickness(5, 0, 0, 0);
                rbTocEnd.Margin = new Thickness(5, 0, 0, 0);
            }
            
            // Position popup to appear to the right of the button
            PositionPopupToRight();
        }
        
        // Switch back to normal mode
        private void SwitchToNormalMode()
        {
            // Restore overall popup size
            this.Width = 400;
            
            // Restore internal padding
            ((System.Windows.Controls.Border)this.Content).Padding = new Thickness(15);
            
            // Restore original font sizes where needed
            foreach (var textBlock in FindVisualChildren<TextBlock>(this))
            {
                // Only a TextBlock named Title gets an explicit size back (16). Other text clamped
                // to 12 in compact mode keeps that size.
                if (textBlock.Name == "Title")
                {
                    textBlock.FontSize = 16;
                }
            }
            
            // Switch vertical StackPanels back to horizontal for normal view
            var verticalPanel1 = rbQualityBasic.Parent as StackPanel;
            // Reverses the compact flip for the same four radio groups and restores 10 px side
            // margins, again only when the panel is currently vertical.
            if (verticalPanel1 != null && verticalPanel1.Orientation == Orientation.Vertical)
            {
                verticalPanel1.Orientation = Orientation.Horizontal;
                // Restore original margins
                rbQualityBasic.Margin = new Thickness(10, 0, 10, 0);
                rbQualityStandard.Margin = new Thickness(10, 0, 10, 0);
                rbQualityHigh.Margin = new Thickness(10, 0, 10, 0);
            }
            
            var verticalPanel2 = rbJustifyOriginal.Parent as StackPanel;
            if (verticalPanel2 != null && verticalPanel2.Orientation == Orientation.Vertical)
            {
                verticalPanel2.Orientation = Orientation.Horizontal;
                // Restore original margins
                rbJustifyOriginal.Margin = new Thickness(10, 0, 10, 0);
                rbJustifyLeft.Margin = new Thickness(10, 0, 10, 0);
                rbJustifyFull.Margin = new Thickness(10, 0, 10, 0);
            }
            
            var verticalPanel3 = rbEpub2.Parent as StackPanel;
            if (verticalPanel3 != null && verticalPanel3.Orientation == Orientation.Vertical)
            {
                verticalPanel3.Orientation = Orientation.Horizontal;
                // Restore original margins
                rbEpub2.Margin = new Thickness(10, 0, 10, 0);
                rbEpub3.Margin = new Thickness(10, 0, 10, 0);
            }
            
            var verticalPanel4 = rbTocStart.Parent as StackPanel;
            if (verticalPanel4 != null && verticalPanel4.Orientation == Orientation.Vertical)
            {
                verticalPanel4.Orientation = Orientation.Horizontal;
                // Restore original margins
                rbTocStart.Margin = new Thickness(10, 0, 10, 0);
                rbTocEnd.Margin = new Thickness(10, 0, 10, 0);
            }
        }
        
        // Position the popup to the right of the button when in compact mode
        private void PositionPopupToRight()
        {
            // Moves the popup to the right of its placement target and centres it vertically
            // against the window. Example: a window 800 high and a control 500 high give a
            // vertical offset of 150. The horizontal offset of -10 pulls the popup 10 px back
            // toward the target.
            var popup = this.Parent as Popup;
            if (popup != null)
            {
                // Get the placement target (window) and set popup to appear at the right
                var window = Window.GetWindow(popup.PlacementTarget);
                if (window != null)
                {
                    // Set popup position to appear at the right side of the screen
                    popup.Placement = PlacementMode.Right;
                    popup.HorizontalOffset = -10;
                    popup.VerticalOffset = (window.ActualHeight - this.ActualHeight) / 2; // Center vertically
                }
            }
        }

        /// <summary>
        /// Selects the first item whose content text equals value exactly, or the first item when
        /// none matches. Example: if no item reads "7", a margin of 7 selects the first item and
        /// the loaded value is not kept. An empty combo box keeps its selection. Items must be
        /// ComboBoxItem, because the foreach casts each one.
        /// </summary>
        private void SetComboBoxByValue(ComboBox comboBox, string value)
        {
            foreach (ComboBoxItem item in comboBox.Items)
            {
                if (item.Content.ToString() == value)
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
            
            // If value not found, select the first item
            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }



        /// <summary>
        /// Shared by all control events. The argument is typed object, so one method fits routed,
        /// selection and slider value arguments alike. Every change rebuilds the whole options
        /// object.
        /// </summary>
        private void OptionChanged(object sender, object e)
        {
            ApplyCurrentOptions();
        }

        /// <summary>
        /// Builds a fresh EBookConversionOptions from the current control state and raises
        /// OptionsApplied. Quality, device profile, output folder and compression are always read.
        /// Layout, typography, format and advanced values are read only at license level 1 or
        /// higher; at level 0 a fixed default set is used whatever the controls show. Any exception
        /// inside ends the method without raising the event.
        /// </summary>
        public void ApplyCurrentOptions()
        {
            // Create options object
            var options = new EBookConversionOptions();
            
            // Quality falls through to High whenever neither Basic nor Standard is checked,
            // including when no quality radio is checked at all.
            try
            {
                // Apply conversion quality
                if (rbQualityBasic.IsChecked == true)
                    options.Quality = EBookConversionOptions.QualityLevel.Basic;
                else if (rbQualityStandard.IsChecked == true)
                    options.Quality = EBookConversionOptions.QualityLevel.Standard;
                else
                    options.Quality = EBookConversionOptions.QualityLevel.High;
                
                // Apply device output profile
                switch (cbDeviceProfile.SelectedIndex)
                {
                    // Combo indexes map one-to-one to profiles and must stay in step with
                    // LoadOptions. No selection (-1) or an index past 7 gives Default.
                    case 0: options.DeviceOutputProfile = EBookConversionOptions.OutputProfile.Default; break;
                    case 1: options.DeviceOutputProfile = EBookConversionOptions.OutputProfile.Kindle; break;
                    case 2: options.DeviceOutputProfile = EBookConversionOptions.OutputProfile.KindlePaperwhite; break;
                    case 3: options.DeviceOutputProfile = EBookConversionOptions.OutputProfile.KindleOasis; break;
                    case 4: options.DeviceOutputProfile = EBookConversionOptions.OutputProfile.KindleScribe; break;
                    case 5: options.DeviceOutputProfile = EBookConversionOptions.OutputProfile.Nook; break;
                    case 6: options.DeviceOutputProfile = EBookConversionOptions.OutputProfile.Kobo; break;
                    case 7: options.DeviceOutputProfile = EBookConversionOptions.OutputProfile.iPad; break;
                    default: options.DeviceOutputProfile = EBookConversionOptions.OutputProfile.Default; break;
                }

                // Apply layout options
                if (LicenseGuard.GetLevel() >= 1)
                {
                    // The index mapping mirrors LoadOptions. An unknown index, including -1 for no
                    // selection, gives Auto.
                    switch (cbLayoutStyle.SelectedIndex)
                    {
                        case 0: options.Layout = EBookConversionOptions.LayoutStyle.Auto; break;
                        case 1: options.Layout = EBookConversionOptions.LayoutStyle.PreserveOriginal; break;
                        case 2: options.Layout = EBookConversionOptions.LayoutStyle.OptimizeReading; break;
                        case 3: options.Layout = EBookConversionOptions.LayoutStyle.OptimizeForKindle; break;
                        case 4: options.Layout = EBookConversionOptions.LayoutStyle.OptimizeForTablet; break;
                        case 5: options.Layout = EBookConversionOptions.LayoutStyle.Magazine; break;
                        case 6: options.Layout = EBookConversionOptions.LayoutStyle.Compact; break;
                        default: options.Layout = EBookConversionOptions.LayoutStyle.Auto; break;
                    }
                    
                    // Apply font handling
                    if (cbFontHandling.SelectedIndex == 0)
                        options.Fonts = EBookConversionOptions.FontHandling.KeepOriginal;
                    else if (cbFontHandling.SelectedIndex == 1)
                        options.Fonts = EBookConversionOptions.FontHandling.UseSystem;
                    else
                        options.Fonts = EBookConversionOptions.FontHandling.OptimizeForScreen;
                        
                    // Apply font size
                    switch (cbFontSize.SelectedIndex)
                    {
                        // Index 0 and any unknown index give 0, meaning automatic size; index 3,
                        // for example, gives 16.
                        case 0: options.BaseFontSize = 0; break; // Auto
                        case 1: options.BaseFontSize = 12; break;
                        case 2: options.BaseFontSize = 14; break;
                        case 3: options.BaseFontSize = 16; break;
                        case 4: options.BaseFontSize = 18; break;
                        case 5: options.BaseFontSize = 20; break;
                        case 6: options.BaseFontSize = 22; break;
                        case 7: options.BaseFontSize = 24; break;
                        default: options.BaseFontSize = 0; break;
                    }
                    
                    // Apply line height (as percentage)
                    switch (cbLineHeight.SelectedIndex)
                    {
                        // Values are percentages: index 2 gives 140. Unknown indexes give 120, the
                        // same fallback LoadOptions uses for unmatched values.
                        case 0: options.LineHeight = 100; break;
                        case 1: options.LineHeight = 120; break;
                        case 2: options.LineHeight = 140; break;
                        case 3: options.LineHeight = 160; break;
                        case 4: options.LineHeight = 180; break;
                        case 5: options.LineHeight = 200; break;
                        default: options.LineHeight = 120; break;
                    }
                    
                    // Apply margins - with null checks
                    int leftMargin, rightMargin, topMargin, bottomMargin;
                    // A missing selection falls back to "5". Text that does not parse leaves the
                    // margin at 0, because TryParse zeroes its out value. An item reading "10"
                    // yields 10.
                    int.TryParse((cbMarginLeft.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "5", out leftMargin);
                    int.TryParse((cbMarginRight.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "5", out rightMargin);
                    int.TryParse((cbMarginTop.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "5", out topMargin);
                    int.TryParse((cbMarginBottom.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "5", out bottomMargin);
                    options.MarginLeft = leftMargin;
                    options.MarginRight = rightMargin;
                    options.MarginTop = topMargin;
                    options.MarginBottom = bottomMargin;
                    
                    // Apply justification
                    if (rbJustifyOriginal.IsChecked == true)
                        options.Justification = EBookConversionOptions.TextJustification.Original;
                    else if (rbJustifyLeft.IsChecked == true)
                        options.Justification = EBookConversionOptions.TextJustification.Left;
                    else
                        options.Justification = EBookConversionOptions.TextJustification.Justify;

                    // Apply TOC settings
                    if (rbTocStart.IsChecked == true)
                        options.TocPlacement = EBookConversionOptions.TOCPlacement.Start;
                    else
                        options.TocPlacement = EBookConversionOptions.TOCPlacement.End;
                        
                    // Apply EPUB Settings
                    if (rbEpub2.IsChecked == true)
                        options.EpubVersion = EBookConversionOptions.EPUBVersion.EPUB2;
                    else
                        options.EpubVersion = EBookConversionOptions.EPUBVersion.EPUB3;
                    
                    // Apply MOBI Settings
                    if (rbMobiOld.IsChecked == true)
                        options.MobiFileType = "old";
                    else if (rbMobiNew.IsChecked == true)
                        options.MobiFileType = "new";
                    else
                        options.MobiFileType = "both";

                    // Apply PDF Settings
                    switch (cbPdfPageSize.SelectedIndex)
                    {
                        // The index order differs from the DOCX list below: here A4 is index 0,
                        // there Letter is. Custom copies the custom size text exactly as typed.
                        case 0: options.PdfPageSize = EBookConversionOptions.PDFPageSize.A4; break;
                        case 1: options.PdfPageSize = EBookConversionOptions.PDFPageSize.A5; break;
                        case 2: options.PdfPageSize = EBookConversionOptions.PDFPageSize.A6; break;
                        case 3: options.PdfPageSize = EBookConversionOptions.PDFPageSize.Letter; break;
                        case 4: options.PdfPageSize = EBookConversionOptions.PDFPageSize.Legal; break;
                        case 5: 
                            options.PdfPageSize = EBookConversionOptions.PDFPageSize.Custom;
                            options.PdfCustomSize = txtPdfCustomSize.Text;
                            break;
                        default: options.PdfPageSize = EBookConversionOptions.PDFPageSize.A4; break;
                    }

                    // Apply DOCX Settings
                    string docxSize;
                    // Page sizes are stored as lowercase strings. LoadOptions lowercases before
                    // comparing, so a stored "A4" still selects index 1.
                    switch (cbDocxPageSize.SelectedIndex)
                    {
                        case 0: docxSize = "letter"; break;
                        case 1: docxSize = "a4"; break;
                        case 2: docxSize = "a5"; break;
                        case 3: docxSize = "a6"; break;
                        case 4: docxSize = "legal"; break;
                        default: docxSize = "letter"; break;
                    }
                    options.DocxPageSize = docxSize;

                    // Apply advanced options
                    options.AddTOC = chkAddToc.IsChecked == true;
                    // Each option is true only when IsChecked is exactly true, so an indeterminate
                    // (null) state counts as false.
                    options.PreserveHyperlinks = chkPreserveHyperlinks.IsChecked == true;
                    options.OptimizeImages = chkOptimizeImages.IsChecked == true;
                    options.EmbedFonts = chkEmbedFonts.IsChecked == true;
                    options.IncludeMeta = chkIncludeMeta.IsChecked == true;
                    options.SmartPunctuation = chkSmartPunctuation.IsChecked == true;
                    options.RemoveParagraphSpacing = chkRemoveParagraphSpacing.IsChecked == true;
                    options.DisableFontRescaling = chkDisableFontRescaling.IsChecked == true;
                    options.LinearizeTables = chkLinearizeTables.IsChecked == true;
                    options.EnableHeuristics = chkEnableHeuristics.IsChecked == true;
                    options.KeepLigatures = chkKeepLigatures.IsChecked == true;
                    options.EPUBInlineTOC = chkEPUBInlineTOC.IsChecked == true;
                    options.EPUBNoSVGCover = chkEPUBNoSVGCover.IsChecked == true;
                    options.EPUBPreserveCoverAspectRatio = chkEPUBPreserveCoverRatio.IsChecked == true;
                    options.EPUBFlatten = chkEPUBFlatten.IsChecked == true;
                    
                    // MOBI/AZW3 Settings
                    options.MobiTOCAtStart = chkMobiTOCAtStart.IsChecked == true;
                    options.MobiNoInlineTOC = chkMobiNoInlineTOC.IsChecked == true;
                    
                    // PDF Settings
                    options.PdfAddPageNumbers = chkPdfAddPageNumbers.IsChecked == true;
                    options.PdfPreserveCoverAspectRatio = chkPdfPreserveCoverRatio.IsChecked == true;
                    options.PdfNoCover = chkPdfNoCover.IsChecked == true;
                    
                    // DOCX Settings
                    options.DocxNoCover = chkDocxNoCover.IsChecked == true;
                    // In the chapter marking that follows, Both is chosen whenever none of the
                    // other three radios is checked.
                    options.DocxNoTOC = chkDocxNoTOC.IsChecked == true;
                    
                    // Apply chapter marking
                    if (rbChapterNone.IsChecked == true)
                        options.ChapterMarking = EBookConversionOptions.ChapterMark.None;
                    else if (rbChapterPage.IsChecked == true)
                        options.ChapterMarking = EBookConversionOptions.ChapterMark.PageBreak;
                    else if (rbChapterRule.IsChecked == true)
                        options.ChapterMarking = EBookConversionOptions.ChapterMark.Rule;
                    else
                        options.ChapterMarking = EBookConversionOptions.ChapterMark.Both;
                        
                    // Apply diagnostics
                    options.PrettyPrint = chkPrettyPrint.IsChecked == true;
                }
                else
                {
                    // Defaults if Tier 0 (Defaults Lock)
                    options.Layout = EBookConversionOptions.LayoutStyle.Auto;
                    // This branch leaves justification, EPUB version, MOBI file type, PDF and DOCX
                    // page sizes, heuristics, ligatures and every format-specific flag at whatever
                    // a new EBookConversionOptions holds.
                    options.Fonts = EBookConversionOptions.FontHandling.KeepOriginal;
                    options.BaseFontSize = 0;
                    options.LineHeight = 120;
                    options.MarginLeft = 5;
                    options.MarginRight = 5;
                    options.MarginTop = 5;
                    options.MarginBottom = 5;
                    options.TocPlacement = EBookConversionOptions.TOCPlacement.Start;
                    options.AddTOC = true;
                    options.PreserveHyperlinks = true;
                    options.OptimizeImages = true;
                    options.EmbedFonts = false;
                    options.IncludeMeta = true;
                    options.SmartPunctuation = false;
                    options.RemoveParagraphSpacing = false;
                    options.DisableFontRescaling = false;
                    options.LinearizeTables = false;
                    options.ChapterMarking = EBookConversionOptions.ChapterMark.PageBreak;
                    options.PrettyPrint = false;
                }

                // Apply Output Options (Tier 0 - Basic folders/save settings)
                options.ReplaceOriginal = chkReplaceOriginalPopup.IsChecked == true;
                
                // The folder is sent only when custom save is checked and the text is not empty.
                // Otherwise an empty string is sent, never null.
                if (chkCustomSavePopup.IsChecked == true && !string.IsNullOrEmpty(txtCustomSaveDirectoryPopup.Text))
                {
                    options.CustomSaveDirectory = txtCustomSaveDirectoryPopup.Text;
                }
                else
                {
                    options.CustomSaveDirectory = "";
                }
                
                // Apply compression options
                options.UseCustomCompression = chkUseCustomCompression.IsChecked == true;
                // Compression values are read even when UpdateFormatSupport has hidden the
                // controls, so a hidden but checked option is still reported.
                options.CompressionLevel = (int)sldCompressionLevel.Value;
                options.OptimizeToTargetSize = chkOptimizeTargetSize.IsChecked == true;
                // Text that is not a whole number, such as "12.5" or "abc", gives a target of 0.
                if (int.TryParse(txtTargetSizeKB.Text, out int targetSize))
                {
                    options.TargetSizeKB = targetSize;
                }
                else
                {
                    options.TargetSizeKB = 0;
                }
                // With no ComboBoxItem selected, the unit keeps its constructed value; a selected
                // item with null content gives "MB". The event is raised only after every field is
                // set.
                if (cbTargetSizeUnit.SelectedItem is ComboBoxItem unitItem)
                {
                    options.TargetSizeUnit = unitItem.Content?.ToString() ?? "MB";
                }

                // Trigger event to notify parent of options change
                OptionsApplied?.Invoke(this, new EBookConversionOptionsEventArgs(options));
            }
            catch (Exception)
            {
                // Don't let errors crash the app, just ignore them
            }
        }

        /// <summary>
        /// Unchecking custom save for a blank path raises its Unchecked handler. That handler hides
        /// the folder panel and, once loading has finished, already applies options once. The
        /// explicit call below applies them again before the popup closes.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // If CustomSave is checked but directory is empty, uncheck it
            if (string.IsNullOrWhiteSpace(txtCustomSaveDirectoryPopup.Text))
            {
                chkCustomSavePopup.IsChecked = false;
            }
            
            // Apply options then close
            ApplyCurrentOptions();
            var popup = this.Parent as Popup;
            if (popup != null) popup.IsOpen = false;
        }

        /// <summary>
        /// Loads a default-constructed options object, re-applies license gating, then reports the
        /// result. LoadOptions clears _isInitializing in its own finally, so the flag is already
        /// false while UpdateFeatureAvailability runs. That method changes enabled state, text and
        /// tooltips, not checked state or selection.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Reset all controls to their default values
            _isInitializing = true;
            try
            {
                var defaults = new EBookConversionOptions();
                LoadOptions(defaults);
                
                // Update availability of gated sections
                UpdateFeatureAvailability();
            }
            finally
            {
                _isInitializing = false;
            }

            // Apply the reset options
            ApplyCurrentOptions();
        }

        /// <summary>
        /// Writes an options object into the controls with guarded change events suppressed, and
        /// must remain the inverse of ApplyCurrentOptions. Enum values with no matching case leave
        /// the current selection, while unmatched numbers and strings fall back to a fixed item. It
        /// does not raise OptionsApplied itself.
        /// </summary>
        public void LoadOptions(EBookConversionOptions options)
        {
             _isInitializing = true;
             try
             {
                 // Apply Quality and Layout
                 switch (options.Quality)
                 {
                     // There is no default case, so an undefined quality value leaves whichever
                     // radio was checked before.
                     case EBookConversionOptions.QualityLevel.Basic: rbQualityBasic.IsChecked = true; break;
                     case EBookConversionOptions.QualityLevel.Standard: rbQualityStandard.IsChecked = true; break;
                     case EBookConversionOptions.QualityLevel.High: rbQualityHigh.IsChecked = true; break;
                 }
    
                 switch (options.Layout)
                 {
                     case EBookConversionOptions.LayoutStyle.Auto: cbLayoutStyle.SelectedIndex = 0; break;
                     case EBookConversionOptions.LayoutStyle.PreserveOriginal: cbLayoutStyle.SelectedIndex = 1; break;
                     case EBookConversionOptions.LayoutStyle.OptimizeReading: cbLayoutStyle.SelectedIndex = 2; break;
                     case EBookConversionOptions.LayoutStyle.OptimizeForKindle: cbLayoutStyle.SelectedIndex = 3; break;
                     case EBookConversionOptions.LayoutStyle.OptimizeForTablet: cbLayoutStyle.SelectedIndex = 4; break;
                     case EBookConversionOptions.LayoutStyle.Magazine: cbLayoutStyle.SelectedIndex = 5; break;
                     case EBookConversionOptions.LayoutStyle.Compact: cbLayoutStyle.SelectedIndex = 6; break;
                 }

                 // Unlike layout and fonts, the device profile has a default case that selects
                 // index 0.
                 switch (options.DeviceOutputProfile)
                 {
                     case EBookConversionOptions.OutputProfile.Default: cbDeviceProfile.SelectedIndex = 0; break;
                     case EBookConversionOptions.OutputProfile.Kindle: cbDeviceProfile.SelectedIndex = 1; break;
                     case EBookConversionOptions.OutputProfile.KindlePaperwhite: cbDeviceProfile.SelectedIndex = 2; break;
                     case EBookConversionOptions.OutputProfile.KindleOasis: cbDeviceProfile.SelectedIndex = 3; break;
                     case EBookConversionOptions.OutputProfile.KindleScribe: cbDeviceProfile.SelectedIndex = 4; break;
                     case EBookConversionOptions.OutputProfile.Nook: cbDeviceProfile.SelectedIndex = 5; break;
                     case EBookConversionOptions.OutputProfile.Kobo: cbDeviceProfile.SelectedIndex = 6; break;
                     case EBookConversionOptions.OutputProfile.iPad: cbDeviceProfile.SelectedIndex = 7; break;
                     default: cbDeviceProfile.SelectedIndex = 0; break;
                 }
    
                 switch (options.Fonts)
                 {
                     case EBookConversionOptions.FontHandling.KeepOriginal: cbFontHandling.SelectedIndex = 0; break;
                     case EBookConversionOptions.FontHandling.UseSystem: cbFontHandling.SelectedIndex = 1; break;
                     case EBookConversionOptions.FontHandling.OptimizeForScreen: cbFontHandling.SelectedIndex = 2; break;
                 }
                 
                 // Only the exact sizes offered map to an item. Example: 15 selects index 0
                 // (Auto), which ApplyCurrentOptions later reports as 0, not 15.
                 if (options.BaseFontSize == 0) cbFontSize.SelectedIndex = 0; // Auto
                 else if (options.BaseFontSize == 12) cbFontSize.SelectedIndex = 1;
                 else if (options.BaseFontSize == 14) cbFontSize.SelectedIndex = 2;
                 else if (options.BaseFontSize == 16) cbFontSize.SelectedIndex = 3;
                 else if (options.BaseFontSize == 18) cbFontSize.SelectedIndex = 4;
                 else if (options.BaseFontSize == 20) cbFontSize.SelectedIndex = 5;
                 else if (options.BaseFontSize == 22) cbFontSize.SelectedIndex = 6;
                 else if (options.BaseFontSize == 24) cbFontSize.SelectedIndex = 7;
                 else cbFontSize.SelectedIndex = 0; // Default to Auto
                 
                 // Same pattern for line height
                 if (options.LineHeight == 100) cbLineHeight.SelectedIndex = 0;
                 else if (options.LineHeight == 120) cbLineHeight.SelectedIndex = 1;
                 else if (options.LineHeight == 140) cbLineHeight.SelectedIndex = 2;
                 else if (options.LineHeight == 160) cbLineHeight.SelectedIndex = 3;
                 else if (options.LineHeight == 180) cbLineHeight.SelectedIndex = 4;
                 else if (options.LineHeight == 200) cbLineHeight.SelectedIndex = 5;
                 else cbLineHeight.SelectedIndex = 1; // Default to 120%
                 
                 // Apply Margins
                 SetComboBoxByValue(cbMarginLeft, options.MarginLeft.ToString());
                 // Margins are matched by item text, so a value round-trips only when it appears
                 // in the list.
                 SetComboBoxByValue(cbMarginRight, options.MarginRight.ToString());
                 SetComboBoxByValue(cbMarginTop, options.MarginTop.ToString());
                 SetComboBoxByValue(cbMarginBottom, options.MarginBottom.ToString());
                 switch (options.Justification)
                 {
                     case EBookConversionOptions.TextJustification.Original: rbJustifyOriginal.IsChecked = true; break;
                     case EBookConversionOptions.TextJustification.Left: rbJustifyLeft.IsChecked = true; break;
                     case EBookConversionOptions.TextJustification.Justify: rbJustifyFull.IsChecked = true; break;
                 }

                 switch (options.EpubVersion)
                 {
                     case EBookConversionOptions.EPUBVersion.EPUB2: rbEpub2.IsChecked = true; break;
                     case EBookConversionOptions.EPUBVersion.EPUB3: rbEpub3.IsChecked = true; break;
                 }
                 
                 switch (options.TocPlacement)
                 {
                     case EBookConversionOptions.TOCPlacement.Start: rbTocStart.IsChecked = true; break;
                     case EBookConversionOptions.TOCPlacement.End: rbTocEnd.IsChecked = true; break;
                 }

                 // Any MobiFileType other than "old" or "new", including null, selects Both. The
                 // comparison is case-sensitive.
                 if (options.MobiFileType == "old") rbMobiOld.IsChecked = true;
                 else if (options.MobiFileType == "new") rbMobiNew.IsChecked = true;
                 else rbMobiBoth.IsChecked = true;

                 // The Custom case also sets the field visible directly. This covers the case
                 // where index 5 was already selected, so no SelectionChanged is raised. An
                 // undefined page size leaves the previous selection.
                 switch (options.PdfPageSize)
                 {
                     case EBookConversionOptions.PDFPageSize.A4: cbPdfPageSize.SelectedIndex = 0; break;
                     case EBookConversionOptions.PDFPageSize.A5: cbPdfPageSize.SelectedIndex = 1; break;
                     case EBookConversionOptions.PDFPageSize.A6: cbPdfPageSize.SelectedIndex = 2; break;
                     case EBookConversionOptions.PDFPageSize.Letter: cbPdfPageSize.SelectedIndex = 3; break;
                     case EBookConversionOptions.PDFPageSize.Legal: cbPdfPageSize.SelectedIndex = 4; break;
                     case EBookConversionOptions.PDFPageSize.Custom: 
                         cbPdfPageSize.SelectedIndex = 5; 
                         txtPdfCustomSize.Text = options.PdfCustomSize;
                         pnlPdfCustomSize.Visibility = Visibility.Visible;
                         break;
                 }

                 // Apply DOCX Options
                 string docxPs = options.DocxPageSize.ToLower();
                 // Unmatched sizes select Letter, the same default ApplyCurrentOptions uses.
                 if (docxPs == "letter") cbDocxPageSize.SelectedIndex = 0;
                 else if (docxPs == "a4") cbDocxPageSize.SelectedIndex = 1;
                 else if (docxPs == "a5") cbDocxPageSize.SelectedIndex = 2;
                 else if (docxPs == "a6") cbDocxPageSize.SelectedIndex = 3;
                 else if (docxPs == "legal") cbDocxPageSize.SelectedIndex = 4;
                 else cbDocxPageSize.SelectedIndex = 0;

                 // Advanced Options
                 chkAddToc.IsChecked = options.AddTOC;
                 // Assigning a plain bool to IsChecked never produces the indeterminate state.
                 chkPreserveHyperlinks.IsChecked = options.PreserveHyperlinks;
                 chkOptimizeImages.IsChecked = options.OptimizeImages;
                 chkEmbedFonts.IsChecked = options.EmbedFonts;
                 chkIncludeMeta.IsChecked = options.IncludeMeta;
                 chkSmartPunctuation.IsChecked = options.SmartPunctuation;
                 chkRemoveParagraphSpacing.IsChecked = options.RemoveParagraphSpacing;
                 chkDisableFontRescaling.IsChecked = options.DisableFontRescaling;
                 chkLinearizeTables.IsChecked = options.LinearizeTables;
                 chkEnableHeuristics.IsChecked = options.EnableHeuristics;
                 chkKeepLigatures.IsChecked = options.KeepLigatures;
                 chkEPUBInlineTOC.IsChecked = options.EPUBInlineTOC;
                 chkEPUBNoSVGCover.IsChecked = options.EPUBNoSVGCover;
                 chkEPUBPreserveCoverRatio.IsChecked = options.EPUBPreserveCoverAspectRatio;
                 chkEPUBFlatten.IsChecked = options.EPUBFlatten;
                 
                 chkMobiTOCAtStart.IsChecked = options.MobiTOCAtStart;
                 chkMobiNoInlineTOC.IsChecked = options.MobiNoInlineTOC;
                 
                 chkPdfAddPageNumbers.IsChecked = options.PdfAddPageNumbers;
                 chkPdfPreserveCoverRatio.IsChecked = options.PdfPreserveCoverAspectRatio;
                 chkPdfNoCover.IsChecked = options.PdfNoCover;
                 
                 chkDocxNoCover.IsChecked = options.DocxNoCover;
                 chkDocxNoTOC.IsChecked = options.DocxNoTOC;
                 
                 // Apply Output Options
                 chkReplaceOriginalPopup.IsChecked = options.ReplaceOriginal;
                 // The checkbox is set before the text. Checking it while the box is still blank
                 // makes its Checked handler fill in the saved default folder, which the next line
                 // then overwrites with the loaded path. Loading an empty path unchecks the box
                 // and empties the text.
                 bool hasCustom = !string.IsNullOrEmpty(options.CustomSaveDirectory);
                 chkCustomSavePopup.IsChecked = hasCustom;
                 txtCustomSaveDirectoryPopup.Text = options.CustomSaveDirectory ?? string.Empty;
                 
                 // Apply chapter marking and diagnostics
                 rbChapterNone.IsChecked = (options.ChapterMarking == EBookConversionOptions.ChapterMark.None);
                 // Each chapter radio gets its own comparison result, so one is checked for a
                 // defined value and none for an undefined one.
                 rbChapterPage.IsChecked = (options.ChapterMarking == EBookConversionOptions.ChapterMark.PageBreak);
                 rbChapterRule.IsChecked = (options.ChapterMarking == EBookConversionOptions.ChapterMark.Rule);
                 rbChapterBoth.IsChecked = (options.ChapterMarking == EBookConversionOptions.ChapterMark.Both);
                 chkPrettyPrint.IsChecked = options.PrettyPrint;

                 // Apply Compression Options
                 chkUseCustomCompression.IsChecked = options.UseCustomCompression;
                 // Setting the slider raises ValueChanged, which already writes the label with
                 // truncation. The next line rewrites the label from the stored integer.
                 sldCompressionLevel.Value = options.CompressionLevel;
                 lblCompressionLevel.Text = $"{options.CompressionLevel}%";
                 chkOptimizeTargetSize.IsChecked = options.OptimizeToTargetSize;
                 txtTargetSizeKB.Text = options.TargetSizeKB.ToString();
                 // A null unit is treated as "MB". A unit with no matching item leaves the
                 // previous selection.
                 string tu = options.TargetSizeUnit ?? "MB";
                 foreach (ComboBoxItem item in cbTargetSizeUnit.Items)
                 {
                     if (item.Content.ToString() == tu)
                     {
                         cbTargetSizeUnit.SelectedItem = item;
                         break;
                     }
                 }
                 // Called explicitly because the Checked and Unchecked handlers fire only when a
                 // value actually changes, so the lock state would otherwise go stale when both
                 // checkboxes keep their values.
                 UpdateCompressionOptimizeExclusivity();
             }
             finally
             {
                 _isInitializing = false;
             }
         }

         /// <summary>
         /// Uses the Windows Forms folder dialog. Cancelling leaves the path untouched, and picking
         /// a folder only sets the text; it does not tick custom save.
         /// </summary>
         private void btnBrowseCustomSaveDirectoryPopup_Click(object sender, RoutedEventArgs e)
         {
             using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
             {
                 if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                 {
                     txtCustomSaveDirectoryPopup.Text = dialog.SelectedPath;
                 }
             }
         }

         /// <summary>
         /// Clearing the path unchecks custom save, which then hides the panel; typing a path never
         /// checks it. This also runs during LoadOptions, since it has no _isInitializing guard.
         /// </summary>
         private void txtCustomSaveDirectoryPopup_TextChanged(object sender, TextChangedEventArgs e)
         {
             // Disable Custom Save when the path is cleared
             if (string.IsNullOrWhiteSpace(txtCustomSaveDirectoryPopup.Text))
             {
                 if (chkCustomSavePopup.IsChecked == true)
                 {
                     chkCustomSavePopup.IsChecked = false;
                 }
             }
         }

         /// <summary>
         /// Shows or hides the custom save panel to match the checkbox, reading animation settings
         /// fresh on each call. With speed 1.5, the fade-in lasts 300 ms and the fade-out 225 ms. A
         /// null settings object or an out-of-range speed gives 1.0 and allows motion.
         /// </summary>
         private void UpdateCustomSaveState()
         {
             bool isChecked = chkCustomSavePopup.IsChecked == true;
             var settings = UserSettings.LoadSettings();
             bool reduceMotion = settings?.ReduceMotion ?? false;
             // When settings is null, the lifted comparison is false, so the conditional picks 1.0
             // without reading settings.AnimationSpeed.
             double speed = settings?.AnimationSpeed > 0 && settings.AnimationSpeed < 10
                 ? settings.AnimationSpeed
                 : 1.0;

             if (isChecked)
             {
                 // The panel is made visible before the fade-in starts, so the animation is seen
                 // from its first frame.
                 spCustomSavePopup.Visibility = Visibility.Visible;
                 if (reduceMotion)
                 {
                     spCustomSavePopup.Opacity = 1;
                 }
                 else
                 {
                     var fadeInAnim = new DoubleAnimation
                     {
                         From = 0,
                         To = 1,
                         Duration = TimeSpan.FromMilliseconds(200 * speed),
                         EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                     };
                     spCustomSavePopup.BeginAnimation(UIElement.OpacityProperty, fadeInAnim);
                 }
             }
             else
             {
                 if (reduceMotion)
                 {
                     spCustomSavePopup.Opacity = 0;
                     spCustomSavePopup.Visibility = Visibility.Collapsed;
                 }
                 else
                 {
                     var fadeOutAnim = new DoubleAnimation
                     {
                         From = 1,
                         To = 0,
                         Duration = TimeSpan.FromMilliseconds(150 * speed),
                         EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                     };
                     // Visibility is collapsed only after the fade-out completes, so the panel
                     // keeps its layout space while it fades.
                     fadeOutAnim.Completed += (s, e) =>
                     {
                         spCustomSavePopup.Visibility = Visibility.Collapsed;
                     };
                     spCustomSavePopup.BeginAnimation(UIElement.OpacityProperty, fadeOutAnim);
                 }
             }
         }
    }
}
