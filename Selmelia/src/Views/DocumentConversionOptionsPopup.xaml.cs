/*
 * Backs a WPF document-conversion options panel, which can be hosted in a Popup, by moving
 * settings between one ConversionOptions object and its controls. LoadOptions copies an options
 * object into the controls through PopulateUIFromOptions. After that, most control edits run
 * OptionChanged, which reads every control back through ApplyOptionsFromUI and raises
 * OptionsApplied. Closing or resetting runs ApplyCurrentOptions, which also turns off features
 * above the current license tier and saves the result to user settings. The shared _isInitializing
 * flag stops code-driven control updates from starting that read-back. UpdateFormatSupport and the
 * license helpers show, hide, dim or disable sections by output format and tier.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Modules;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class ConversionOptionsPopup : UserControl
    {
        /// <summary>
        /// Raised in two cases. OptionChanged raises it after each single edit, with no license
        /// gating or saving. ApplyCurrentOptions raises it on close or reset, after gating and
        /// saving. Both pass the popup's working conversionOptions object.
        /// </summary>
        public event EventHandler<ConversionOptionsEventArgs> OptionsApplied;
        /// <summary>
        /// The one working options object. LoadOptions and btnReset_Click replace it,
        /// ApplyOptionsFromUI and several handlers change it in place, and PopulateUIFromOptions
        /// reads it into the controls.
        /// </summary>
        private ConversionOptions conversionOptions = new ConversionOptions();
        /// <summary>
        /// True while controls are being set from code, during InitializeComponent and
        /// PopulateUIFromOptions. Handlers check it and skip OptionChanged. Reading the UI back
        /// while it is half populated would overwrite fields of conversionOptions that haven't been
        /// copied into the controls yet.
        /// </summary>
        private bool _isInitializing;

        /// <summary>
        /// Section header TextBlocks, keyed by their text with any trailing colon and tier suffix
        /// removed; for example "Document Splitting:" is stored under "Document Splitting".
        /// CacheSectionLabels fills it on Loaded and UpdateSectionHeader reads it.
        /// </summary>
        private readonly Dictionary<string, TextBlock> _sectionLabels = new();
        /// <summary>
        /// Output formats for which UpdateFormatSupport shows the compression, target-size and
        /// quality-preset controls. Matching ignores case but needs the bare name with no leading
        /// dot.
        /// </summary>
        private readonly HashSet<string> _compressionFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            "PDF", "DOCX", "PPTX", "XLSX", "ODT", "ODP", "ODS", "DOC", "XLS", "PPT", "DOTX", "XLTX", "POTX", "OTT", "OTS", "OTP"
        };

        /// <summary>
        /// Output formats for which the security expander is shown.
        /// </summary>
        private readonly HashSet<string> _formatsWithEncryption = new(StringComparer.OrdinalIgnoreCase)
        {
            "PDF"
        };

        /// <summary>
        /// Output formats for which the document splitting expander is shown.
        /// </summary>
        private readonly HashSet<string> _formatsWithSplitting = new(StringComparer.OrdinalIgnoreCase)
        {
            "PDF", "DOCX", "EPUB", "DOC"
        };

        /// <summary>
        /// Output formats for which the preserve-hyperlinks checkbox is shown.
        /// </summary>
        private readonly HashSet<string> _formatsWithHyperlinks = new(StringComparer.OrdinalIgnoreCase)
        {
            "PDF", "DOCX", "HTML", "EPUB", "MOBI", "HTM", "XHTML", "RTF", "DOC", "ODT", "OTT", "DOTX"
        };

        /// <summary>
        /// Output formats for which the optimize-images checkbox is shown.
        /// </summary>
        private readonly HashSet<string> _formatsWithEmbeddedImages = new(StringComparer.OrdinalIgnoreCase)
        {
            "PDF", "DOCX", "XLSX", "PPTX", "EPUB", "ODT", "ODP", "ODS", "RTF", "HTML", "HTM", "DOC", "XLS", "PPT", "DOTX", "XLTX", "POTX", "OTT", "OTS", "OTP", "XHTML"
        };

        /// <summary>
        /// Output formats for which the table handling combo is shown.
        /// </summary>
        private readonly HashSet<string> _formatsWithTables = new(StringComparer.OrdinalIgnoreCase)
        {
            "PDF", "DOCX", "HTML", "XLSX", "CSV", "ODT", "ODS", "HTM", "RTF", "DOC", "XLS", "XHTML", "OTT", "DOTX", "OTS", "XLTX"
        };

        /// <summary>
        /// Spreadsheet output formats that show the formula and all-sheets options.
        /// </summary>
        private readonly HashSet<string> _excelFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            "XLSX", "XLS", "XLSM", "CSV", "ODS", "XLTX", "OTS"
        };

        private readonly HashSet<string> _templateFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            "DOTX", "XLTX", "POTX", "OTT", "OTS", "OTP"
        };

        /// <summary>
        /// Output formats for which the accessibility expander is shown.
        /// </summary>
        private readonly HashSet<string> _formatsWithAccessibility = new(StringComparer.OrdinalIgnoreCase)
        {
            "PDF"
        };

        /// <summary>
        /// Output formats for which the column layout combo is shown.
        /// </summary>
        private readonly HashSet<string> _formatsWithColumnLayout = new(StringComparer.OrdinalIgnoreCase)
        {
            "PDF"
        };

        /// <summary>
        /// Placeholder shown in txtCdaStylesheetPath when no custom path is set. ApplyOptionsFromUI
        /// compares the box text with this exact string to store an empty path, so the displayed
        /// text and the comparison share this one constant.
        /// </summary>
        private const string NoCustomStylesheetText = "No custom stylesheet selected";

        /// <summary>
        /// _isInitializing is set around InitializeComponent, so handlers that check it, such as
        /// cbSplitType_SelectionChanged, do nothing if raised while XAML assigns initial values.
        /// The three Loaded handlers run in the order they are added: popup and license-label
        /// setup, ExpanderAnimations attachment (any exception ignored), then the compression
        /// exclusivity refresh.
        /// </summary>
        public ConversionOptionsPopup()
        {
            _isInitializing = true;
            InitializeComponent();
            _isInitializing = false;

            // The named control fields are assigned by InitializeComponent, so wiring has to come
            // after it.
            SetupOptionHandlers();
            Loaded += ConversionOptionsPopup_Loaded;
            // Attaching expander animations is wrapped in an empty catch, so a failure there
            // leaves the expanders working without animation and doesn't stop the other Loaded
            // handlers.
            Loaded += (s, e) => { try { Selmelia.Utilities.ExpanderAnimations.AttachToDescendants(this); } catch { } };
            Loaded += (s, e) => { UpdateCompressionOptimizeExclusivity(); };
        }

        /// <summary>
        /// Keeps Custom Compression and Optimize Target Size mutually exclusive and disables the
        /// quality presets while either one is on. Example: with Custom Compression checked, the
        /// target-size box is disabled and dimmed to 0.6, and all three presets are dimmed to 0.45.
        /// Unchecking it re-enables both, but below the Basic tier the target-size box stays
        /// disabled. Called on Loaded, on every toggle of either checkbox, and after format and
        /// option updates.
        /// </summary>
        private void UpdateCompressionOptimizeExclusivity()
        {
            var chkUse = FindName("chkUseCustomCompression") as CheckBox;
            var chkOpt = FindName("chkOptimizeTargetSize") as CheckBox;
            // Quality preset radio buttons (BASIC / STANDARD / HIGH)
            var rbBasic = FindName("rbQualityBasic") as RadioButton;
            var rbStandard = FindName("rbQualityStandard") as RadioButton;
            var rbHigh = FindName("rbQualityHigh") as RadioButton;
            // Only the two checkboxes are required. If either is missing nothing changes; a
            // missing radio is just skipped below.
            if (chkUse == null || chkOpt == null) return;

            bool useChecked = chkUse.IsChecked == true;
            bool optChecked = chkOpt.IsChecked == true;
            bool anyActive = useChecked || optChecked;

            // Disable the opposite toggle while the other is checked.
            chkUse.IsEnabled = !optChecked;
            chkOpt.IsEnabled = !useChecked;
            // Target Size optimization requires at least a Basic license
            if (LicenseGuard.GetLevel() < LicenseGuard.Levels.Basic)
                chkOpt.IsEnabled = false;

            // Opacity is set after the license check, so a target-size box disabled by license is
            // dimmed too.
            chkUse.Opacity = chkUse.IsEnabled ? 1.0 : 0.45;
            chkOpt.Opacity = chkOpt.IsEnabled ? 1.0 : 0.6;

            // Quality presets don't apply while Custom Compression or Target Size
            // optimization is driving quality — disable and dim them both ways.
            if (rbBasic != null) { rbBasic.IsEnabled = !anyActive; rbBasic.Opacity = anyActive ? 0.45 : 1.0; }
            if (rbStandard != null) { rbStandard.IsEnabled = !anyActive; rbStandard.Opacity = anyActive ? 0.45 : 1.0; }
            if (rbHigh != null) { rbHigh.IsEnabled = !anyActive; rbHigh.Opacity = anyActive ? 0.45 : 1.0; }
        }

        /// <summary>
        /// Shows or collapses any element found by name. A name FindName can't resolve is ignored,
        /// so no exception is raised for it.
        /// </summary>
        private void SetControlVisibility(string controlName, bool isVisible)
        {
            if (FindName(controlName) is UIElement control)
            {
                control.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same as SetControlVisibility, but acts only when the name resolves to an Expander.
        /// </summary>
        private void SetExpanderVisibility(string expanderName, bool isVisible)
        {
            if (FindName(expanderName) is Expander expander)
            {
                expander.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns the first Expander in the visual tree whose Header is a string containing
        /// headerKey, ignoring case, or null. Headers that are not strings never match. Because it
        /// matches by containment, a header with a tier suffix appended still matches.
        /// </summary>
        private Expander FindExpanderByHeader(string headerKey)
        {
            return FindVisualChildren<Expander>().FirstOrDefault(exp =>
            {
                var hdr = exp.Header as string;
                if (hdr == null) return false;
                return hdr.Contains(headerKey, StringComparison.OrdinalIgnoreCase);
            });
        }

        public void UpdateInputFormatSupport(string inputFormat)
        {
            if (string.IsNullOrWhiteSpace(inputFormat))
                return;

            inputFormat = inputFormat.TrimStart('.').ToUpperInvariant();
        }

        /// <summary>
        /// Shows only the controls that apply to outputFormat. Each set lookup ignores case, so
        /// "pdf" and "PDF" match, but a leading dot is not stripped here. A blank format leaves all
        /// visibility unchanged. Example: for "DOCX", the compression, splitting, hyperlink, image
        /// and table entries are requested visible and the security and accessibility expanders
        /// collapsed. DOCX-only entries such as chkPreserveDocxStyles are shown and PDF-only ones
        /// collapsed.
        /// </summary>
        public void UpdateFormatSupport(string outputFormat)
        {
            if (string.IsNullOrWhiteSpace(outputFormat))
                return;

            bool supportsCompression = _compressionFormats.Contains(outputFormat);
            bool supportsEncryption = _formatsWithEncryption.Contains(outputFormat);
            bool supportsSplitting = _formatsWithSplitting.Contains(outputFormat);
            bool supportsHyperlinks = _formatsWithHyperlinks.Contains(outputFormat);
            bool supportsEmbeddedImages = _formatsWithEmbeddedImages.Contains(outputFormat);
            bool supportsTables = _formatsWithTables.Contains(outputFormat);
            bool isExcelFormat = _excelFormats.Contains(outputFormat);
            bool supportsAccessibility = _formatsWithAccessibility.Contains(outputFormat);
            bool supportsColumnLayout = _formatsWithColumnLayout.Contains(outputFormat);

            // PDF and DOCX also switch controls of their own beyond what the format sets cover.
            bool isPdfFormat = outputFormat.Equals("PDF", StringComparison.OrdinalIgnoreCase);
            bool isDocxFormat = outputFormat.Equals("DOCX", StringComparison.OrdinalIgnoreCase);

            SetControlVisibility("chkUseCustomCompression", supportsCompression);
            SetControlVisibility("spCustomCompressionControls", supportsCompression);
            SetControlVisibility("chkOptimizeTargetSize", supportsCompression);
            SetControlVisibility("spTargetSizeControls", supportsCompression);
            SetControlVisibility("lblQualityHeader", supportsCompression);
            SetControlVisibility("rbQualityBasic", supportsCompression);
            SetControlVisibility("rbQualityStandard", supportsCompression);
            SetControlVisibility("rbQualityHigh", supportsCompression);

            SetExpanderVisibility("expanderSecurity", supportsEncryption);

            SetExpanderVisibility("expanderSplitting", supportsSplitting);

            SetControlVisibility("chkPreserveHyperlinks", supportsHyperlinks);

            SetControlVisibility("chkOptimizeImages", supportsEmbeddedImages);
            // Image extraction and web optimization are offered only for PDF output.
            SetControlVisibility("chkExtractImages", isPdfFormat);
            SetControlVisibility("chkOptimizeForWeb", isPdfFormat);

            if (FindName("cbTableHandling") is ComboBox cmbTable)
            {
                cmbTable.Visibility = supportsTables ? Visibility.Visible : Visibility.Collapsed;
            }

            SetControlVisibility("chkDetectPdfTables", isPdfFormat);
            SetControlVisibility("chkPreservePdfBookmarks", isPdfFormat);

            SetControlVisibility("chkPreserveExcelFormulas", isExcelFormat);
            SetControlVisibility("chkProcessAllSheets", isExcelFormat);

            SetControlVisibility("chkPreserveDocxStyles", isDocxFormat);
            // Comment extraction is offered for both DOCX and PDF output.
            SetControlVisibility("chkExtractComments", isDocxFormat || isPdfFormat);

            SetControlVisibility("cmbColorSpace", isPdfFormat);
            SetControlVisibility("cmbPdfCompliance", isPdfFormat);
            SetControlVisibility("cmbColumnLayout", supportsColumnLayout);

            SetExpanderVisibility("expanderAccessibility", supportsAccessibility);

            // The Advanced Processing expander stays visible only if at least one direct child of
            // its content panel is Visible, so this check must follow all the toggles above.
            // Hidden children count as not visible, the same as Collapsed ones. If the content
            // isn't a Panel, the expander's visibility is left as it is.
            if (FindExpanderByHeader("Advanced Processing") is Expander advExpander)
            {
                if (advExpander.Content is Panel panel)
                {
                    bool anyChild = false;
                    foreach (UIElement child in panel.Children)
                    {
                        if (child.Visibility == Visibility.Visible)
                        {
                            anyChild = true;
                            break;
                        }
                    }

                    advExpander.Visibility = anyChild ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // If compression supported, ensure exclusivity state reflects current undercontrols
            if (supportsCompression)
            {
                // Re-run so the newly shown compression and preset controls reflect the current
                // checkbox states and license. When compression is unsupported they stay collapsed
                // and are not touched.
                UpdateCompressionOptimizeExclusivity();
            }
        }

        /// <summary>
        /// Fills the CDA stylesheet combo from CdaStylesheetCatalog. Each item shows the display
        /// name, keeps the stylesheet Id in Tag for later matching, and uses the description as its
        /// tooltip. A combo that already has items is left alone, so repeated PopulateUIFromOptions
        /// calls don't add duplicates.
        /// </summary>
        private void PopulateCdaStylesheetCombo()
        {
            if (cbCdaStylesheet == null) return;
            if (cbCdaStylesheet.Items.Count > 0) return; // Already populated
            foreach (var s in CdaStylesheetCatalog.GetStylesheets())
            {
                cbCdaStylesheet.Items.Add(new ComboBoxItem
                {
                    Content = s.DisplayName,
                    Tag = s.Id,
                    ToolTip = s.Description
                });
            }
        }

        /// <summary>
        /// Selects the item whose Tag equals stylesheetId, ignoring case. If the id is blank or no
        /// Tag matches, the first item is selected. Example: with items tagged A, B and C, id "b"
        /// selects B and id "z" selects A.
        /// </summary>
        private void SelectCdaStylesheet(string stylesheetId)
        {
            if (cbCdaStylesheet == null || cbCdaStylesheet.Items.Count == 0) return;
            ComboBoxItem target = null;
            foreach (ComboBoxItem item in cbCdaStylesheet.Items)
            {
                // The first item is kept as the fallback during the same pass, so a failed search
                // needs no second loop.
                if (target == null) target = item; // fallback to first
                if (!string.IsNullOrWhiteSpace(stylesheetId)
                    && string.Equals(item.Tag as string, stylesheetId, StringComparison.OrdinalIgnoreCase))
                {
                    cbCdaStylesheet.SelectedItem = item;
                    return;
                }
            }
            cbCdaStylesheet.SelectedItem = target;
        }

        /// <summary>
        /// Wires change handlers in code. Most call OptionChanged only when _isInitializing is
        /// clear. The compression checkboxes refresh exclusivity regardless of the flag, and the
        /// slider always updates its percent label, so these visual states stay correct during
        /// PopulateUIFromOptions too. Each control is null-checked, so a control absent from the
        /// markup only skips its own wiring.
        /// </summary>
        private void SetupOptionHandlers()
        {
            // The password checkbox uses named handlers because, besides OptionChanged, they show
            // or hide spPasswordOptions.
            if (chkPasswordProtected != null)
            {
                chkPasswordProtected.Checked += chkPasswordProtected_Checked;
                chkPasswordProtected.Unchecked += chkPasswordProtected_Unchecked;
            }
            if (chkAllowModifying != null)
            {
                chkAllowModifying.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkAllowModifying.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkAllowAnnotations != null)
            {
                chkAllowAnnotations.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkAllowAnnotations.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (cbColorSpace != null)
                cbColorSpace.SelectionChanged += (s, e) => { if(!_isInitializing) OptionChanged(s, e); };
            if (cbImageResolution != null)
                cbImageResolution.SelectionChanged += (s, e) => { if(!_isInitializing) OptionChanged(s, e); };
            if (cbPdfCompliance != null)
                cbPdfCompliance.SelectionChanged += (s, e) => { if(!_isInitializing) OptionChanged(s, e); };
            if (chkPdfLinearize != null)
            {
                chkPdfLinearize.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkPdfLinearize.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkCdaAutoStylesheet != null)
            {
                chkCdaAutoStylesheet.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkCdaAutoStylesheet.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (cbCdaStylesheet != null)
                cbCdaStylesheet.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            if (chkForcePdfAForCda != null)
            {
                chkForcePdfAForCda.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkForcePdfAForCda.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (btnBrowseCdaStylesheet != null) btnBrowseCdaStylesheet.Click += BtnBrowseCdaStylesheet_Click;
            if (btnClearCdaStylesheet != null) btnClearCdaStylesheet.Click += BtnClearCdaStylesheet_Click;
            if (cbTableHandling != null)
                cbTableHandling.SelectionChanged += (s, e) => { if(!_isInitializing) OptionChanged(s, e); };
            if (cbTextDirection != null)
                cbTextDirection.SelectionChanged += (s, e) => { if(!_isInitializing) OptionChanged(s, e); };
            if (cbColumnLayout != null)
                cbColumnLayout.SelectionChanged += (s, e) => { if(!_isInitializing) OptionChanged(s, e); };
            if (chkDetectPdfTables != null)
            {
                chkDetectPdfTables.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkDetectPdfTables.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkPdfBookmarks != null)
            {
                chkPdfBookmarks.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkPdfBookmarks.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkPreserveFormulas != null)
            {
                chkPreserveFormulas.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkPreserveFormulas.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkProcessAllSheets != null)
            {
                chkProcessAllSheets.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkProcessAllSheets.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkPreserveDocxStyles != null)
            {
                chkPreserveDocxStyles.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkPreserveDocxStyles.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkExtractComments != null)
            {
                chkExtractComments.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkExtractComments.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkContinueOnError != null)
            {
                chkContinueOnError.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkContinueOnError.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkCreateErrorLog != null)
            {
                chkCreateErrorLog.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkCreateErrorLog.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkAccessibilityEnabled != null)
            {
                chkAccessibilityEnabled.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkAccessibilityEnabled.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (cbAccessibilityStandard != null)
                cbAccessibilityStandard.SelectionChanged += (s, e) => { if(!_isInitializing) OptionChanged(s, e); };
            if (chkTaggedPdf != null)
            {
                chkTaggedPdf.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkTaggedPdf.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkAltText != null)
            {
                chkAltText.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkAltText.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkReadingOrder != null)
            {
                chkReadingOrder.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkReadingOrder.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (cbFileNaming != null)
                cbFileNaming.SelectionChanged += (s, e) => { if(!_isInitializing) OptionChanged(s, e); };
            if (cbDuplicateHandling != null)
                cbDuplicateHandling.SelectionChanged += (s, e) => { if(!_isInitializing) OptionChanged(s, e); };
            if (chkCreateSubfolders != null)
            {
                chkCreateSubfolders.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkCreateSubfolders.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (chkShowProgress != null)
            {
                chkShowProgress.Checked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
                chkShowProgress.Unchecked += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            // Once the custom metadata panel loads, its visibility is recomputed so it matches
            // cbMetadataHandling's selection.
            if (spCustomMetadata != null)
                spCustomMetadata.Loaded += (s, e) => UpdateMetadataOptionsVisibility();
            // This handler only unchecks Custom Save when the box is emptied; typing a path does
            // not call OptionChanged.
            if (txtSaveDirectory != null)
                txtSaveDirectory.TextChanged += txtSaveDirectory_TextChanged;
            // Compression controls wiring
            if (chkUseCustomCompression != null)
            {
                chkUseCustomCompression.Checked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
                chkUseCustomCompression.Unchecked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
            }
            if (sldCompressionLevel != null)
            {
                // The label shows the slider value cut to an int, so 72.6 shows as "72%", matching
                // the (int) cast ApplyOptionsFromUI stores.
                sldCompressionLevel.ValueChanged += (s, e) =>
                {
                    if (lblCompressionLevel != null)
                        lblCompressionLevel.Text = $"{(int)sldCompressionLevel.Value}%";
                    if (!_isInitializing) OptionChanged(s, e);
                };
            }
            if (chkOptimizeTargetSize != null)
            {
                chkOptimizeTargetSize.Checked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
                chkOptimizeTargetSize.Unchecked += (s, e) => { UpdateCompressionOptimizeExclusivity(); if (!_isInitializing) OptionChanged(s, e); };
            }
            if (txtTargetSizeKB != null)
            {
                // Every keystroke triggers a read-back. Text that doesn't parse as an int is
                // stored as a target size of 0.
                txtTargetSizeKB.TextChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            if (cbTargetSizeUnit != null)
            {
                cbTargetSizeUnit.SelectionChanged += (s, e) => { if (!_isInitializing) OptionChanged(s, e); };
            }
            // Called from the constructor, so the Pro gates here run before Loaded.
            // UpdateFeatureAvailability applies the tier-specific gates later, on Loaded.
            ApplyLicenseRestrictions();

        }


        /// <summary>
        /// Copies every control's state into conversionOptions, skipping any control that is null.
        /// Enum options are set by casting the combo's SelectedIndex, so each combo's item order
        /// must match its enum's declaration order. conversionOptions and its CustomMetadata
        /// dictionary are recreated if missing, so later writes can't hit null.
        /// </summary>
        private void ApplyOptionsFromUI()
        {
            if (conversionOptions == null) conversionOptions = new ConversionOptions();
            if (conversionOptions.CustomMetadata == null)
                conversionOptions.CustomMetadata = new Dictionary<string, string>();

            // If no preset radio is checked, Quality keeps its previous value.
            if (rbQualityBasic != null && rbQualityBasic.IsChecked == true)
                conversionOptions.Quality = ConversionOptions.DocumentQuality.Low;
            else if (rbQualityStandard != null && rbQualityStandard.IsChecked == true)
                conversionOptions.Quality = ConversionOptions.DocumentQuality.Medium;
            else if (rbQualityHigh != null && rbQualityHigh.IsChecked == true)
                conversionOptions.Quality = ConversionOptions.DocumentQuality.High;
            if (chkPreserveHyperlinks != null)
                conversionOptions.PreserveHyperlinks = chkPreserveHyperlinks.IsChecked == true;

            if (chkOptimizeImages != null)
                conversionOptions.OptimizeImages = chkOptimizeImages.IsChecked == true;

            if (chkExtractImages != null)
                conversionOptions.ExtractImagesToFolder = chkExtractImages.IsChecked == true;

            // Map compression controls to options
            if (chkUseCustomCompression != null)
                conversionOptions.UseCustomCompression = chkUseCustomCompression.IsChecked == true;
            if (sldCompressionLevel != null)
                conversionOptions.CompressionLevelCustom = (int)sldCompressionLevel.Value;
            if (chkOptimizeTargetSize != null)
                conversionOptions.OptimizeToTargetSize = chkOptimizeTargetSize.IsChecked == true;
            // Text that fails int.TryParse, including empty text, stores 0 rather than keeping the
            // old value.
            if (txtTargetSizeKB != null && int.TryParse(txtTargetSizeKB.Text, out var ts))
                conversionOptions.TargetSizeKB = ts;
            else if (txtTargetSizeKB != null)
                conversionOptions.TargetSizeKB = 0;
            // The unit is the selected item's Content text. With no ComboBoxItem selected the
            // previous unit is kept, and null Content falls back to "MB".
            if (cbTargetSizeUnit != null && cbTargetSizeUnit.SelectedItem is ComboBoxItem unitItem)
                conversionOptions.TargetSizeUnit = unitItem.Content?.ToString() ?? "MB";

            // The split type comes straight from the combo index: 0 is none, 1 by page and 3 by
            // heading, per the inline notes. Both booleans are derived from the same index.
            if (cbSplitType != null)
            {
                conversionOptions.SplitDocumentEnabled = cbSplitType.SelectedIndex > 0;
                conversionOptions.SplitDocument = (ConversionOptions.SplitType)cbSplitType.SelectedIndex;
                conversionOptions.SplitByPages = cbSplitType.SelectedIndex == 1; // ByPage
                conversionOptions.SplitByHeadings = cbSplitType.SelectedIndex == 3; // ByHeading
            }
            // Both page-count fields get the same value. Unlike the target size box, an unparsable
            // entry leaves them unchanged.
            if (txtPageInterval != null && int.TryParse(txtPageInterval.Text, out int interval))
            {
                conversionOptions.PagesPerDocument = interval;
                conversionOptions.SplitPageInterval = interval;
            }
            
            // Combo index 0 means heading level 1, so index 2 gives level 3. Both heading fields
            // get the same value.
            if (cbHeadingLevel != null)
            {
                conversionOptions.HeadingLevelToSplit = cbHeadingLevel.SelectedIndex + 1;
                conversionOptions.SplitHeadingLevel = cbHeadingLevel.SelectedIndex + 1;
            }
            if (txtCustomPattern != null)
            {
                conversionOptions.SplitCustomPattern = txtCustomPattern.Text;
            }

            if (txtDocTitle != null)
                conversionOptions.DocumentTitle = txtDocTitle.Text;
            if (txtDocAuthor != null)
                conversionOptions.DocumentAuthor = txtDocAuthor.Text;
            if (txtDocSubject != null)
                conversionOptions.DocumentSubject = txtDocSubject.Text;
            if (txtDocKeywords != null)
                conversionOptions.DocumentKeywords = txtDocKeywords.Text;

            // Index 0 preserves metadata; 1 and 2 do not. With 2 (custom), CustomMetadata is
            // rebuilt from the four text boxes, which were read just above, skipping empty ones.
            // Example: title "Report", empty author, subject "Q3" and empty keywords give {Title:
            // Report, Subject: Q3}.
            if (cbMetadataHandling != null)
            {
                conversionOptions.Metadata = (ConversionOptions.MetadataHandling)cbMetadataHandling.SelectedIndex;
                conversionOptions.PreserveMetadata = cbMetadataHandling.SelectedIndex == 0;
                
                if (cbMetadataHandling.SelectedIndex == 2)
                {
                    // Clearing first means an entry removed from its text box doesn't linger from
                    // an earlier custom read-back.
                    conversionOptions.CustomMetadata.Clear();
                    if (!string.IsNullOrEmpty(conversionOptions.DocumentTitle))
                        conversionOptions.CustomMetadata["Title"] = conversionOptions.DocumentTitle;
                    if (!string.IsNullOrEmpty(conversionOptions.DocumentAuthor))
                        conversionOptions.CustomMetadata["Author"] = conversionOptions.DocumentAuthor;
                    if (!string.IsNullOrEmpty(conversionOptions.DocumentSubject))
                        conversionOptions.CustomMetadata["Subject"] = conversionOptions.DocumentSubject;
                    if (!string.IsNullOrEmpty(conversionOptions.DocumentKeywords))
                        conversionOptions.CustomMetadata["Keywords"] = conversionOptions.DocumentKeywords;
                }
            }

            if (chkPasswordProtected != null)
                conversionOptions.PasswordProtected = chkPasswordProtected.IsChecked == true;

            if (txtUserPassword != null)
                conversionOptions.UserPassword = txtUserPassword.Password;

            // Encryption and the combos that follow use the same index-to-enum cast as above.
            if (cbEncryption != null)
                conversionOptions.Encryption = (ConversionOptions.EncryptionLevel)cbEncryption.SelectedIndex;

            if (chkAllowPrinting != null)
                conversionOptions.AllowPrinting = chkAllowPrinting.IsChecked == true;

            if (chkAllowCopying != null)
                conversionOptions.AllowCopying = chkAllowCopying.IsChecked == true;

            if (chkAllowModifying != null)
                conversionOptions.AllowModifying = chkAllowModifying.IsChecked == true;

            if (chkAllowAnnotations != null)
                conversionOptions.AllowAnnotations = chkAllowAnnotations.IsChecked == true;

            if (cbColorSpace != null)
                conversionOptions.DocumentColorSpace = (ConversionOptions.ColorSpace)cbColorSpace.SelectedIndex;

            if (cbImageResolution != null)
                conversionOptions.ImageDpi = (ConversionOptions.ImageResolution)cbImageResolution.SelectedIndex;

            if (cbPdfCompliance != null)
                conversionOptions.PdfStandard = (ConversionOptions.PdfCompliance)cbPdfCompliance.SelectedIndex;

            // CDA stylesheet options
            if (chkCdaAutoStylesheet != null)
                conversionOptions.AutoDetectCdaStylesheet = chkCdaAutoStylesheet.IsChecked == true;

            // The stylesheet id comes from the selected item's Tag. A non-string Tag falls back to
            // "hl7-classic", and with no ComboBoxItem selected the previous id is kept. The path
            // box below maps the placeholder text back to an empty path, so the placeholder is
            // never stored as a file path.
            if (cbCdaStylesheet != null && cbCdaStylesheet.SelectedItem is ComboBoxItem cdaStyleItem)
            {
                conversionOptions.PreferredCdaStylesheetId = cdaStyleItem.Tag as string ?? "hl7-classic";
            }

            // Custom XSL stylesheet path
            if (txtCdaStylesheetPath != null)
                conversionOptions.CustomCdaStylesheetPath = string.Equals(txtCdaStylesheetPath.Text, NoCustomStylesheetText, StringComparison.Ordinal)
                    ? string.Empty
                    : txtCdaStylesheetPath.Text;

            if (chkForcePdfAForCda != null)
                conversionOptions.ForcePdfAForCda = chkForcePdfAForCda.IsChecked == true;

            if (chkPdfLinearize != null)
                conversionOptions.PdfLinearize = chkPdfLinearize.IsChecked == true;

            if (cbTableHandling != null)
                conversionOptions.TableHandling = (ConversionOptions.TableExtractionMode)cbTableHandling.SelectedIndex;

            if (cbTextDirection != null)
                conversionOptions.DocumentTextDirection = (ConversionOptions.TextDirection)cbTextDirection.SelectedIndex;

            if (cbColumnLayout != null)
                conversionOptions.ColumnLayout = (ConversionOptions.ColumnDetection)cbColumnLayout.SelectedIndex;

            if (chkDetectPdfTables != null)
                conversionOptions.DetectPdfTables = chkDetectPdfTables.IsChecked == true;

            if (chkPdfBookmarks != null)
                conversionOptions.EnablePdfBookmarks = chkPdfBookmarks.IsChecked == true;

            if (chkPreserveFormulas != null)
                conversionOptions.PreserveExcelFormulas = chkPreserveFormulas.IsChecked == true;

            if (chkProcessAllSheets != null)
                conversionOptions.ProcessAllSheets = chkProcessAllSheets.IsChecked == true;

            if (chkPreserveDocxStyles != null)
                conversionOptions.PreserveDocxStyles = chkPreserveDocxStyles.IsChecked == true;

            if (chkExtractComments != null)
                conversionOptions.ExtractDocxComments = chkExtractComments.IsChecked == true;

            if (chkContinueOnError != null)
                conversionOptions.ContinueOnError = chkContinueOnError.IsChecked == true;

            if (chkCreateErrorLog != null)
                conversionOptions.CreateErrorLog = chkCreateErrorLog.IsChecked == true;

            if (chkAccessibilityEnabled != null)
                conversionOptions.AccessibilityEnabled = chkAccessibilityEnabled.IsChecked == true;

            if (cbAccessibilityStandard != null)
                conversionOptions.AccessibilityLevel = (ConversionOptions.AccessibilityStandard)cbAccessibilityStandard.SelectedIndex;

            if (chkTaggedPdf != null)
                conversionOptions.GenerateTaggedPdf = chkTaggedPdf.IsChecked == true;

            if (chkAltText != null)
                conversionOptions.AddAltText = chkAltText.IsChecked == true;

            if (chkReadingOrder != null)
                conversionOptions.OptimizeReadingOrder = chkReadingOrder.IsChecked == true;

            if (cbFileNaming != null)
                conversionOptions.FileNaming = (ConversionOptions.NamingPattern)cbFileNaming.SelectedIndex;

            if (cbDuplicateHandling != null)
                conversionOptions.DuplicateFiles = (ConversionOptions.DuplicateHandling)cbDuplicateHandling.SelectedIndex;

            if (chkCreateSubfolders != null)
                conversionOptions.CreateSubfolders = chkCreateSubfolders.IsChecked == true;

            if (chkShowProgress != null)
                conversionOptions.ShowProgressDetails = chkShowProgress.IsChecked == true;

            if (chkReplaceOriginal != null)
                conversionOptions.ReplaceOriginal = chkReplaceOriginal.IsChecked == true;

            if (chkCustomSave != null)
                conversionOptions.UseCustomSaveDirectory = chkCustomSave.IsChecked == true;
            // The directory text is copied whatever the checkbox state. After it,
            // OverwriteExisting is always set to false, replacing any loaded value on every
            // read-back.
            if (txtSaveDirectory != null)
                conversionOptions.CustomSaveDirectory = txtSaveDirectory.Text;

            // Document conversions don't overwrite by default
            conversionOptions.OverwriteExisting = false;
        }

        /// <summary>
        /// Copies conversionOptions into the controls. _isInitializing is held for the whole copy
        /// and cleared in finally, so an exception can't leave it set. Handlers fired by these
        /// assignments don't read the half-filled UI back over options not yet copied. Because
        /// handlers such as cbSplitType_SelectionChanged return early meanwhile, the split,
        /// metadata and compression visibility is recomputed after the flag is cleared.
        /// </summary>
        private void PopulateUIFromOptions()
        {
            _isInitializing = true;
            try
            {
                if (conversionOptions == null) conversionOptions = new ConversionOptions();

            // Each radio is set from an equality test, so a Quality that is none of Low, Medium
            // and High unchecks all three.
            if (rbQualityBasic != null)
                rbQualityBasic.IsChecked = conversionOptions.Quality == ConversionOptions.DocumentQuality.Low;
            if (rbQualityStandard != null)
                rbQualityStandard.IsChecked = conversionOptions.Quality == ConversionOptions.DocumentQuality.Medium;
            if (rbQualityHigh != null)
                rbQualityHigh.IsChecked = conversionOptions.Quality == ConversionOptions.DocumentQuality.High;
            if (chkUseCustomCompression != null)
                chkUseCustomCompression.IsChecked = conversionOptions.UseCustomCompression;
            if (sldCompressionLevel != null)
            {
                // The label is also set here directly, because the slider's ValueChanged handler
                // doesn't fire when the value is already equal.
                sldCompressionLevel.Value = conversionOptions.CompressionLevelCustom;
                if (lblCompressionLevel != null) lblCompressionLevel.Text = $"{conversionOptions.CompressionLevelCustom}%";
            }
            if (chkOptimizeTargetSize != null)
                chkOptimizeTargetSize.IsChecked = conversionOptions.OptimizeToTargetSize;
            if (txtTargetSizeKB != null)
                txtTargetSizeKB.Text = conversionOptions.TargetSizeKB.ToString();
            // The unit is matched by exact, case-sensitive Content text. If no item matches, the
            // combo keeps its current selection.
            if (cbTargetSizeUnit != null)
            {
                var unit = conversionOptions.TargetSizeUnit ?? "MB";
                foreach (ComboBoxItem item in cbTargetSizeUnit.Items)
                    if (item.Content?.ToString() == unit) { cbTargetSizeUnit.SelectedItem = item; break; }
            }

            if (chkPreserveHyperlinks != null)
                chkPreserveHyperlinks.IsChecked = conversionOptions.PreserveHyperlinks;

            if (chkOptimizeImages != null)
                chkOptimizeImages.IsChecked = conversionOptions.OptimizeImages;

            if (chkExtractImages != null)
                chkExtractImages.IsChecked = conversionOptions.ExtractImagesToFolder;

            // CDA stylesheet options
            if (cbSplitType != null)
                PopulateCdaStylesheetCombo();
            if (chkCdaAutoStylesheet != null)
                chkCdaAutoStylesheet.IsChecked = conversionOptions.AutoDetectCdaStylesheet;
            if (chkForcePdfAForCda != null)
                chkForcePdfAForCda.IsChecked = conversionOptions.ForcePdfAForCda;
            // This depends on the combo being filled by PopulateCdaStylesheetCombo just above,
            // since SelectCdaStylesheet returns early on an empty combo.
            if (cbCdaStylesheet != null)
                SelectCdaStylesheet(conversionOptions.PreferredCdaStylesheetId);
            // An empty or whitespace path shows the placeholder, which ApplyOptionsFromUI turns
            // back into an empty string.
            if (txtCdaStylesheetPath != null)
                txtCdaStylesheetPath.Text = string.IsNullOrWhiteSpace(conversionOptions.CustomCdaStylesheetPath) ? NoCustomStylesheetText : conversionOptions.CustomCdaStylesheetPath;
            
            // Split options
            cbSplitType.SelectedIndex = conversionOptions.SplitDocumentEnabled ? (int)conversionOptions.SplitDocument : 0;
            
            // Only PagesPerDocument is shown here. SplitPageInterval gets the same value on the
            // next read-back.
            if (txtPageInterval != null)
                txtPageInterval.Text = conversionOptions.PagesPerDocument.ToString();
            
            // Maps the heading level back to a zero-based index and clamps it into the combo's
            // range. Example: with six items, level 3 selects index 2, level 0 clamps to 0 and
            // level 9 clamps to 5.
            if (cbHeadingLevel != null)
            {
                var maxIndex = Math.Max(0, cbHeadingLevel.Items.Count - 1);
                var index = conversionOptions.HeadingLevelToSplit - 1;
                cbHeadingLevel.SelectedIndex = Math.Max(0, Math.Min(index, maxIndex));
            }
            
            if (txtCustomPattern != null)
                txtCustomPattern.Text = conversionOptions.SplitCustomPattern ?? string.Empty;

            // Metadata options
            if (cbMetadataHandling != null)
                cbMetadataHandling.SelectedIndex = (int)conversionOptions.Metadata;
            
            if (txtDocTitle != null)
                txtDocTitle.Text = conversionOptions.DocumentTitle ?? string.Empty;
            if (txtDocAuthor != null)
                txtDocAuthor.Text = conversionOptions.DocumentAuthor ?? string.Empty;
            if (txtDocSubject != null)
                txtDocSubject.Text = conversionOptions.DocumentSubject ?? string.Empty;
            if (txtDocKeywords != null)
                txtDocKeywords.Text = conversionOptions.DocumentKeywords ?? string.Empty;

            if (chkPasswordProtected != null)
                chkPasswordProtected.IsChecked = conversionOptions.PasswordProtected;

            if (txtUserPassword != null)
                txtUserPassword.Password = conversionOptions.UserPassword ?? string.Empty;

            // Combo indices are set from the enum's integer value, the reverse of the casts in
            // ApplyOptionsFromUI, so both depend on the same item order.
            if (cbEncryption != null)
                cbEncryption.SelectedIndex = (int)conversionOptions.Encryption;

            if (chkAllowPrinting != null)
                chkAllowPrinting.IsChecked = conversionOptions.AllowPrinting;

            if (chkAllowCopying != null)
                chkAllowCopying.IsChecked = conversionOptions.AllowCopying;

            if (chkAllowModifying != null)
                chkAllowModifying.IsChecked = conversionOptions.AllowModifying;

            if (chkAllowAnnotations != null)
                chkAllowAnnotations.IsChecked = conversionOptions.AllowAnnotations;

            if (cbColorSpace != null)
                cbColorSpace.SelectedIndex = (int)conversionOptions.DocumentColorSpace;

            if (cbImageResolution != null)
                cbImageResolution.SelectedIndex = (int)conversionOptions.ImageDpi;

            if (cbPdfCompliance != null)
                cbPdfCompliance.SelectedIndex = (int)conversionOptions.PdfStandard;

            if (chkPdfLinearize != null)
                chkPdfLinearize.IsChecked = conversionOptions.PdfLinearize;

            if (cbTableHandling != null)
                cbTableHandling.SelectedIndex = (int)conversionOptions.TableHandling;

            if (cbTextDirection != null)
                cbTextDirection.SelectedIndex = (int)conversionOptions.DocumentTextDirection;

            if (cbColumnLayout != null)
                cbColumnLayout.SelectedIndex = (int)conversionOptions.ColumnLayout;

            if (chkDetectPdfTables != null)
                chkDetectPdfTables.IsChecked = conversionOptions.DetectPdfTables;

            if (chkPdfBookmarks != null)
                chkPdfBookmarks.IsChecked = conversionOptions.EnablePdfBookmarks;

            if (chkPreserveFormulas != null)
                chkPreserveFormulas.IsChecked = conversionOptions.PreserveExcelFormulas;

            if (chkProcessAllSheets != null)
                chkProcessAllSheets.IsChecked = conversionOptions.ProcessAllSheets;

            if (chkPreserveDocxStyles != null)
                chkPreserveDocxStyles.IsChecked = conversionOptions.PreserveDocxStyles;

            if (chkExtractComments != null)
                chkExtractComments.IsChecked = conversionOptions.ExtractDocxComments;

            if (chkContinueOnError != null)
                chkContinueOnError.IsChecked = conversionOptions.ContinueOnError;

            if (chkCreateErrorLog != null)
                chkCreateErrorLog.IsChecked = conversionOptions.CreateErrorLog;

            if (chkAccessibilityEnabled != null)
                chkAccessibilityEnabled.IsChecked = conversionOptions.AccessibilityEnabled;

            if (cbAccessibilityStandard != null)
                cbAccessibilityStandard.SelectedIndex = (int)conversionOptions.AccessibilityLevel;

            if (chkTaggedPdf != null)
                chkTaggedPdf.IsChecked = conversionOptions.GenerateTaggedPdf;

            if (chkAltText != null)
                chkAltText.IsChecked = conversionOptions.AddAltText;

            if (chkReadingOrder != null)
                chkReadingOrder.IsChecked = conversionOptions.OptimizeReadingOrder;

            if (cbFileNaming != null)
                cbFileNaming.SelectedIndex = (int)conversionOptions.FileNaming;

            if (cbDuplicateHandling != null)
                cbDuplicateHandling.SelectedIndex = (int)conversionOptions.DuplicateFiles;

            if (chkCreateSubfolders != null)
                chkCreateSubfolders.IsChecked = conversionOptions.CreateSubfolders;

            if (chkShowProgress != null)
                chkShowProgress.IsChecked = conversionOptions.ShowProgressDetails;

            if (chkReplaceOriginal != null)
                chkReplaceOriginal.IsChecked = conversionOptions.ReplaceOriginal;

            if (chkCustomSave != null)
                chkCustomSave.IsChecked = conversionOptions.UseCustomSaveDirectory;
            if (txtSaveDirectory != null)
                txtSaveDirectory.Text = conversionOptions.CustomSaveDirectory ?? string.Empty;

            }
            finally
            {
                _isInitializing = false;
            }
            UpdateSplitOptionsVisibility();
            UpdateMetadataOptionsVisibility();
            UpdateCompressionOptimizeExclusivity();
        }

        /// <summary>
        /// Unlike ApplyCurrentOptions, this applies no license limits and saves nothing. Listeners
        /// can therefore receive options above the current tier until the popup is closed or reset.
        /// </summary>
        private void OptionChanged(object sender, EventArgs e)
        {
            // Apply changes from the UI, but don't close the popup just yet.
            // The closing logic is handled by btnClose_Click.
            ApplyOptionsFromUI();
            OptionsApplied?.Invoke(this, new ConversionOptionsEventArgs(conversionOptions));
        }

        /// <summary>
        /// The final apply, used on close and reset. It reads the UI, downgrades whatever the
        /// current license tier doesn't allow, saves the result to UserSettings, then raises
        /// OptionsApplied. Gating comes before saving, so disallowed values never reach the stored
        /// settings. Below Basic, OCR is turned off and metadata forced to Preserve. Below Pro,
        /// security, splitting and accessibility are switched off, and color space and DPI choices
        /// above the allowed range reset to Auto.
        /// </summary>
        private void ApplyCurrentOptions()
        {
            ApplyOptionsFromUI();
            int appliedLevel = LicenseGuard.GetLevel();
            if (appliedLevel < LicenseGuard.Levels.Basic)
            {
                conversionOptions.OcrEnabled = false;
            }

            // Each Pro-only option is forced to off or None, so a Pro value read back from the
            // controls can't survive a save at a lower tier.
            if (appliedLevel < LicenseGuard.Levels.Pro)
            {
                conversionOptions.SecurityEnabled = false;
                conversionOptions.PasswordProtected = false;
                conversionOptions.Encryption = ConversionOptions.EncryptionLevel.None;
                conversionOptions.SplitDocumentEnabled = false;
                conversionOptions.SplitDocument = ConversionOptions.SplitType.None;
                conversionOptions.AccessibilityEnabled = false;
                conversionOptions.AccessibilityLevel = ConversionOptions.AccessibilityStandard.None;
                conversionOptions.GenerateTaggedPdf = false;
                conversionOptions.AddAltText = false;
                conversionOptions.OptimizeReadingOrder = false;
                // Any color space that comes after RGB in the enum resets to Auto below Pro.
                if (conversionOptions.DocumentColorSpace > ConversionOptions.ColorSpace.RGB)
                {
                    conversionOptions.DocumentColorSpace = ConversionOptions.ColorSpace.Auto;
                }

                // Anything past the "300 DPI" combo entry (index 2; 600 and 1200) is Pro-only,
                // matching the disabled combo indices 3 and up. ImageDpi holds the combo index, so
                // reordering the combo items changes which choices get gated.
                if ((int)conversionOptions.ImageDpi > 2)
                {
                    conversionOptions.ImageDpi = ConversionOptions.ImageResolution.Auto;
                }
            }

            if (appliedLevel < LicenseGuard.Levels.Basic)
            {
                conversionOptions.PreserveMetadata = true;
                conversionOptions.Metadata = ConversionOptions.MetadataHandling.Preserve;
            }

            // Settings are loaded fresh and updated field by field, so stored fields not listed
            // here keep their saved values. This class sets no control value for Compression,
            // Layout, Fonts or OptimizeForWeb, so they carry whatever the loaded options held.
            var s = UserSettings.LoadSettings();
            // Conversion - Quality Preset
            s.ConversionQuality = conversionOptions.Quality.ToString();
            // Conversion Advanced
            s.ConversionCompression = (int)conversionOptions.Compression;
            // Layout, Fonts, Quality, split type and metadata are stored by enum name, while
            // Compression and most other enums are stored as ints. Each setting has to be read
            // back in the form it was written.
            s.ConversionLayout = conversionOptions.Layout.ToString();
            s.ConversionFonts = conversionOptions.Fonts.ToString();
            s.PreserveHyperlinks = conversionOptions.PreserveHyperlinks;
            s.OptimizeImages = conversionOptions.OptimizeImages;
            s.ExtractImagesToFolder = conversionOptions.ExtractImagesToFolder;
            s.ConversionPdfCompliance = (int)conversionOptions.PdfStandard;
            s.DocumentCdaAutoDetectStylesheet = conversionOptions.AutoDetectCdaStylesheet;
            s.DocumentPreferredCdaStylesheetId = conversionOptions.PreferredCdaStylesheetId;
            s.DocumentCustomCdaStylesheetPath = conversionOptions.CustomCdaStylesheetPath;
            s.DocumentForcePdfAForCda = conversionOptions.ForcePdfAForCda;
            // Document Splitting
            s.ConversionSplitDocumentEnabled = conversionOptions.SplitDocumentEnabled;
            s.ConversionSplitDocument = conversionOptions.SplitDocument.ToString();
            s.ConversionPagesPerDocument = conversionOptions.PagesPerDocument;
            s.ConversionSplitHeadingLevel = conversionOptions.SplitHeadingLevel;
            s.ConversionSplitCustomPattern = conversionOptions.SplitCustomPattern;
            // Metadata
            s.ConversionMetadata = conversionOptions.Metadata.ToString();
            s.ConversionDocumentTitle = conversionOptions.DocumentTitle;
            s.ConversionDocumentAuthor = conversionOptions.DocumentAuthor;
            s.ConversionDocumentSubject = conversionOptions.DocumentSubject;
            s.ConversionDocumentKeywords = conversionOptions.DocumentKeywords;
            // Output
            s.DocumentReplaceOriginal = conversionOptions.ReplaceOriginal;
            s.UseCustomSaveDirectory = conversionOptions.UseCustomSaveDirectory;
            // The remembered default directory is overwritten only by a non-empty path. Clearing
            // the box keeps the old default, which chkCustomSave_Checked can prefill later.
            if (!string.IsNullOrEmpty(conversionOptions.CustomSaveDirectory))
                s.DefaultCustomSaveDirectory = conversionOptions.CustomSaveDirectory;
            // Compression Controls
            s.DocumentUseCustomCompression = conversionOptions.UseCustomCompression;
            s.DocumentCompressionLevelCustom = conversionOptions.CompressionLevelCustom;
            s.DocumentOptimizeToTargetSize = conversionOptions.OptimizeToTargetSize;
            s.DocumentTargetSizeKB = conversionOptions.TargetSizeKB;
            // A null unit falls back to "MB", the same default ApplyOptionsFromUI and
            // PopulateUIFromOptions use.
            s.DocumentTargetSizeUnit = conversionOptions.TargetSizeUnit ?? "MB";
            // Security
            s.DocumentPasswordProtected = conversionOptions.PasswordProtected;
            s.DocumentUserPassword = conversionOptions.UserPassword ?? "";
            s.DocumentEncryption = (int)conversionOptions.Encryption;
            s.DocumentAllowPrinting = conversionOptions.AllowPrinting;
            s.DocumentAllowCopying = conversionOptions.AllowCopying;
            s.DocumentAllowModifying = conversionOptions.AllowModifying;
            s.DocumentAllowAnnotations = conversionOptions.AllowAnnotations;
            // Advanced Processing
            s.DocumentColorSpace = (int)conversionOptions.DocumentColorSpace;
            s.DocumentImageDpi = (int)conversionOptions.ImageDpi;
            s.DocumentPdfLinearize = conversionOptions.PdfLinearize;
            s.DocumentTableHandling = (int)conversionOptions.TableHandling;
            s.DocumentTextDirection = (int)conversionOptions.DocumentTextDirection;
            s.DocumentColumnLayout = (int)conversionOptions.ColumnLayout;
            s.DocumentDetectPdfTables = conversionOptions.DetectPdfTables;
            s.DocumentEnablePdfBookmarks = conversionOptions.EnablePdfBookmarks;
            s.DocumentPreserveExcelFormulas = conversionOptions.PreserveExcelFormulas;
            s.DocumentProcessAllSheets = conversionOptions.ProcessAllSheets;
            s.DocumentPreserveDocxStyles = conversionOptions.PreserveDocxStyles;
            s.DocumentExtractDocxComments = conversionOptions.ExtractDocxComments;
            s.DocumentContinueOnError = conversionOptions.ContinueOnError;
            s.DocumentCreateErrorLog = conversionOptions.CreateErrorLog;
            s.DocumentOptimizeForWeb = conversionOptions.OptimizeForWeb;
            // Accessibility
            s.DocumentAccessibilityEnabled = conversionOptions.AccessibilityEnabled;
            s.DocumentAccessibilityLevel = (int)conversionOptions.AccessibilityLevel;
            s.DocumentGenerateTaggedPdf = conversionOptions.GenerateTaggedPdf;
            s.DocumentAddAltText = conversionOptions.AddAltText;
            s.DocumentOptimizeReadingOrder = conversionOptions.OptimizeReadingOrder;
            // Batch Processing
            s.DocumentFileNaming = (int)conversionOptions.FileNaming;
            s.DocumentDuplicateHandling = (int)conversionOptions.DuplicateFiles;
            s.DocumentCreateSubfolders = conversionOptions.CreateSubfolders;
            s.DocumentShowProgressDetails = conversionOptions.ShowProgressDetails;
            UserSettings.SaveSettings(s);

            OptionsApplied?.Invoke(this, new ConversionOptionsEventArgs(conversionOptions));
        }

        /// <summary>
        /// Replaces the working options (null becomes a new default ConversionOptions) and pushes
        /// them into the controls. This raises no OptionsApplied event and saves nothing.
        /// </summary>
        public void LoadOptions(ConversionOptions options)
        {
            conversionOptions = options ?? new ConversionOptions();
            PopulateUIFromOptions();
        }

        /// <summary>
        /// An empty save directory turns Custom Save off before the final apply, so a checked box
        /// with no path isn't saved. ApplyCurrentOptions then gates, saves and notifies.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtSaveDirectory.Text))
            {
                chkCustomSave.IsChecked = false;
            }
            ApplyCurrentOptions();
            // Parent is a Popup only when this control is the popup's direct child; otherwise
            // nothing is closed here.
            if (Parent is Popup p) p.IsOpen = false;
        }

        /// <summary>
        /// Handles split type changes from the user. Index 0 or no selection hides all split
        /// options and clears the split flags. Any other index shows the panel and only the
        /// sub-panel for that type: page interval, heading level or custom pattern. It returns
        /// early during initialization or if any panel is missing. It then refreshes the enclosing
        /// expander so its height fits, and OptionChanged reads the whole UI back, setting the same
        /// split fields again from the combo.
        /// </summary>
        private void cbSplitType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || cbSplitType == null) return;
            if (spSplitOptions == null || spPageInterval == null || spHeadingLevel == null || spCustomPattern == null) return;
            if (cbSplitType.SelectedIndex <= 0)
            {
                spSplitOptions.Visibility = Visibility.Collapsed;
                conversionOptions.SplitDocumentEnabled = false;
                conversionOptions.SplitDocument = ConversionOptions.SplitType.None;
                conversionOptions.SplitByPages = false;
                conversionOptions.SplitByHeadings = false;
            }
            else
            {
                spSplitOptions.Visibility = Visibility.Visible;
                conversionOptions.SplitDocumentEnabled = true;
                
                // Hide all sub-options first
                spPageInterval.Visibility = Visibility.Collapsed;
                spHeadingLevel.Visibility = Visibility.Collapsed;
                spCustomPattern.Visibility = Visibility.Collapsed;

                // Then show the relevant one
                switch ((ConversionOptions.SplitType)cbSplitType.SelectedIndex)
                {
                    case ConversionOptions.SplitType.ByPage:
                        spPageInterval.Visibility = Visibility.Visible;
                        break;
                    case ConversionOptions.SplitType.ByHeading:
                        spHeadingLevel.Visibility = Visibility.Visible;
                        break;
                    case ConversionOptions.SplitType.Custom:
                        spCustomPattern.Visibility = Visibility.Visible;
                        break;
                }

                // SplitDocument is taken from the index even for types without a case above; for
                // those the split panel shows with every sub-panel hidden.
                conversionOptions.SplitDocument = (ConversionOptions.SplitType)cbSplitType.SelectedIndex;
                conversionOptions.SplitByPages = conversionOptions.SplitDocument == ConversionOptions.SplitType.ByPage;
                conversionOptions.SplitByHeadings = conversionOptions.SplitDocument == ConversionOptions.SplitType.ByHeading;
            }
            RefreshParentExpander(cbSplitType);
            OptionChanged(sender, e);
        }

        /// <summary>
        /// Maps the metadata combo: 0 is preserve, 1 strip and 2 custom; any other index leaves
        /// both fields unchanged. It then shows or hides the custom fields, refreshes the expander
        /// and reads everything back through OptionChanged, which writes the same fields again from
        /// the combo.
        /// </summary>
        private void cbMetadataHandling_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            if (cbMetadataHandling == null) return;
            switch (cbMetadataHandling.SelectedIndex)
            {
                case 0:
                    conversionOptions.PreserveMetadata = true;
                    conversionOptions.Metadata = ConversionOptions.MetadataHandling.Preserve;
                    break;
                case 1:
                    conversionOptions.PreserveMetadata = false;
                    conversionOptions.Metadata = ConversionOptions.MetadataHandling.Strip;
                    break;
                case 2:
                    conversionOptions.PreserveMetadata = false;
                    conversionOptions.Metadata = ConversionOptions.MetadataHandling.Custom;
                    break;
            }
            UpdateMetadataOptionsVisibility();
            RefreshParentExpander(cbMetadataHandling);
            OptionChanged(sender, e);
        }

        /// <summary>
        /// When Custom Save is turned on with an empty path box, the DefaultCustomSaveDirectory
        /// stored by ApplyCurrentOptions is filled in first, so the panel opens with a path. A
        /// non-empty box is left alone.
        /// </summary>
        private void chkCustomSave_Checked(object sender, RoutedEventArgs e)
        {
            var settings = UserSettings.LoadSettings();
            if (string.IsNullOrEmpty(txtSaveDirectory.Text) &&
                !string.IsNullOrEmpty(settings.DefaultCustomSaveDirectory))
            {
                txtSaveDirectory.Text = settings.DefaultCustomSaveDirectory;
            }
            UpdateCustomSaveState();
            OptionChanged(sender, e);
        }

        private void chkCustomSave_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateCustomSaveState();
            OptionChanged(sender, e);
        }

        /// <summary>
        /// Emptying the path box, or leaving only whitespace, unchecks Custom Save. While the box
        /// has text, nothing happens here.
        /// </summary>
        private void txtSaveDirectory_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtSaveDirectory.Text))
            {
                if (chkCustomSave.IsChecked == true)
                {
                    chkCustomSave.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Fades the custom save panel in or out. The animation speed from settings multiplies both
        /// durations and is reset to 1.0 when it falls outside (0, 10); speed 2 gives 400 ms to
        /// show and 300 ms to hide. The panel is made visible before fading in but collapsed only
        /// after the fade-out completes, so the fade can be seen. With ReduceMotion the final state
        /// is set at once.
        /// </summary>
        private void UpdateCustomSaveState()
        {
            var isChecked = chkCustomSave.IsChecked == true;
            var settings = UserSettings.LoadSettings();
            var reduceMotion = settings?.ReduceMotion ?? false;
            var speed = settings?.AnimationSpeed ?? 1.0;
            if (speed <= 0 || speed >= 10) speed = 1.0;
            if (isChecked)
            {
                spCustomSave.Visibility = Visibility.Visible;
                if (reduceMotion) { spCustomSave.Opacity = 1; return; }
                var anim = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(200 * speed),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                spCustomSave.BeginAnimation(OpacityProperty, anim);
            }
            else
            {
                if (reduceMotion) { spCustomSave.Opacity = 0; spCustomSave.Visibility = Visibility.Collapsed; return; }
                var anim = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(150 * speed),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                anim.Completed += (s, e) => { spCustomSave.Visibility = Visibility.Collapsed; };
                spCustomSave.BeginAnimation(OpacityProperty, anim);
            }
        }

        /// <summary>
        /// Copies the chosen folder into both the text box and the options. OptionChanged runs even
        /// if the dialog is cancelled, and then just re-reads the unchanged UI.
        /// </summary>
        private void btnBrowseSaveDirectory_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtSaveDirectory.Text = dialog.SelectedPath;
                    conversionOptions.CustomSaveDirectory = dialog.SelectedPath;
                }
            }
            OptionChanged(sender, e);
        }

        /// <summary>
        /// Only an accepted dialog changes the path and notifies; cancelling leaves everything as
        /// it was. The filter lists XSL and XSLT files first, with all files as a fallback.
        /// </summary>
        private void BtnBrowseCdaStylesheet_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Filter = "XSL Stylesheet (*.xsl;*.xslt)|*.xsl;*.xslt|All Files (*.*)|*.*";
                dialog.Title = "Select CDA Stylesheet";
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    conversionOptions.CustomCdaStylesheetPath = dialog.FileName;
                    if (txtCdaStylesheetPath != null)
                        txtCdaStylesheetPath.Text = dialog.FileName;
                    OptionChanged(sender, e);
                }
            }
        }

        /// <summary>
        /// Clearing stores an empty path and restores the placeholder text, which
        /// ApplyOptionsFromUI also maps to an empty path.
        /// </summary>
        private void BtnClearCdaStylesheet_Click(object sender, RoutedEventArgs e)
        {
            conversionOptions.CustomCdaStylesheetPath = string.Empty;
            if (txtCdaStylesheetPath != null)
                txtCdaStylesheetPath.Text = NoCustomStylesheetText;
            OptionChanged(sender, e);
        }

        /// <summary>
        /// Index-based twin of the visibility logic in cbSplitType_SelectionChanged, used after
        /// PopulateUIFromOptions while that handler was suppressed. It changes visibility only and
        /// writes no options. Its case numbers must stay in step with the SplitType values used
        /// there.
        /// </summary>
        private void UpdateSplitOptionsVisibility()
        {
            if (cbSplitType.SelectedIndex == 0)
            {
                spSplitOptions.Visibility = Visibility.Collapsed;
            }
            else
            {
                spSplitOptions.Visibility = Visibility.Visible;
                
                // Hide all sub-options first
                spPageInterval.Visibility = Visibility.Collapsed;
                spHeadingLevel.Visibility = Visibility.Collapsed;
                spCustomPattern.Visibility = Visibility.Collapsed;

                // Then show the relevant one
                switch (cbSplitType.SelectedIndex)
                {
                    case 1: // ByPage
                        spPageInterval.Visibility = Visibility.Visible;
                        break;
                    case 3: // ByHeading
                        spHeadingLevel.Visibility = Visibility.Visible;
                        break;
                    case 4: // Custom
                        spCustomPattern.Visibility = Visibility.Visible;
                        break;
                }
            }
        }

        /// <summary>
        /// Shows the custom metadata fields only when the metadata combo is on index 2 (custom); a
        /// null combo counts as not custom. When shown, a re-measure is queued at Background
        /// priority, after the current layout work. The metadata expander is refreshed only if
        /// visibility actually changed, so repeated calls don't make it collapse and reopen.
        /// </summary>
        private void UpdateMetadataOptionsVisibility()
        {
            if (spCustomMetadata == null) return;

            var targetVisibility = (cbMetadataHandling?.SelectedIndex == 2) ? Visibility.Visible : Visibility.Collapsed;
            bool visibilityChanged = spCustomMetadata.Visibility != targetVisibility;
            spCustomMetadata.Visibility = targetVisibility;

            if (targetVisibility == Visibility.Visible)
            {
                Dispatcher?.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    spCustomMetadata.InvalidateMeasure();
                    spCustomMetadata.UpdateLayout();
                }));
            }

            if (visibilityChanged)
            {
                RefreshExpanderContent(expanderMetadata);
            }
        }

        /// <summary>
        /// Forces an open, loaded expander to re-measure. Its cached height is invalidated, then it
        /// is closed and laid out synchronously. It is reopened at Background priority after
        /// pending layout work, with the cache invalidated again so the reopen uses the new content
        /// size. Closed or not-yet-loaded expanders are left alone.
        /// </summary>
        private void RefreshExpanderContent(Expander expander)
        {
            if (expander == null || !expander.IsLoaded || !expander.IsExpanded) return;
            ExpanderAnimations.InvalidateCachedHeight(expander);
            expander.IsExpanded = false;
            expander.UpdateLayout();
            Dispatcher?.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                ExpanderAnimations.InvalidateCachedHeight(expander);
                expander.IsExpanded = true;
            }));
        }

        /// <summary>
        /// When hosted in a Popup, sets the popup to stay open and centers it on the owning window.
        /// It also resets that window's Topmost and closes the popup when a click in the window
        /// lands outside this control. It then caches section labels and applies the tier-based
        /// header and control gates, which search the visual tree.
        /// </summary>
        private void ConversionOptionsPopup_Loaded(object sender, RoutedEventArgs e)
        {
            var parent = Parent;
            
            // Configure popup behavior if it is one
            if (parent is Popup popup)
            {
                // StaysOpen is true so the popup doesn't close on its own; the PreviewMouseDown
                // handler below decides when an outside click closes it.
                popup.StaysOpen = true;
                popup.PlacementTarget = Window.GetWindow(this);
                popup.Placement = PlacementMode.Center;
                
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    window.Topmost = false; // Reset first to avoid stuck topmost
                }

                // Handle click outside to close
                if (Window.GetWindow(this) is Window parentWindow)
                {
                    // Only clicks whose source is a Panel, Window or Border are tested, so clicks
                    // on other element types never close the popup. The position is then checked
                    // against this control's bounds: with ActualWidth 500, a click at X = 520 or X
                    // = -5 closes it.
                    parentWindow.PreviewMouseDown += (s, args) =>
                    {
                        // Check if click was outside the popup content
                        if (args.OriginalSource is Panel || args.OriginalSource is Window || args.OriginalSource is System.Windows.Controls.Border)
                        {
                            var point = args.GetPosition(this);
                            if (point.X < 0 || point.Y < 0 || point.X > ActualWidth || point.Y > ActualHeight)
                            {
                                popup.IsOpen = false;
                            }
                        }
                    };
                }
            }

            CacheSectionLabels();
            UpdateFeatureAvailability();
        }

        /// <summary>
        /// Indexes every SemiBold TextBlock in the visual tree by its normalized text, for
        /// UpdateSectionHeader. Keys drop one trailing colon and any tier suffix, so a header
        /// already showing a suffix is stored under its base name. If two labels give the same key,
        /// the later one in tree order wins. Any exception is swallowed, keeping whatever was
        /// cached so far.
        /// </summary>
        private void CacheSectionLabels()
        {
            try
            {
                _sectionLabels.Clear();
                foreach (var tb in FindVisualChildren<TextBlock>()
                    .Where(tb => tb.FontWeight == FontWeights.SemiBold)
                    .ToList())
                {
                    var key = (tb.Text ?? string.Empty);
                    if (key.EndsWith(":")) key = key.Substring(0, key.Length - 1);
                    key = LicenseTierLocalization.RemoveRequirementSuffix(key).TrimEnd();
                    _sectionLabels[key] = tb;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Depth-first, pre-order walk of the visual tree below depObj (this control by default).
        /// It lazily yields every descendant of type T, including matches nested inside other
        /// matches.
        /// </summary>
        private IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj = null) where T : DependencyObject
        {
            if (depObj == null) depObj = this;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T t) yield return t;
                foreach (var childOfChild in FindVisualChildren<T>(child)) yield return childOfChild;
            }
        }

        /// <summary>
        /// Applies tier-based availability. hasProAccess needs the highest of the split,
        /// accessibility and security tiers; if they are 2, 2 and 3, a user at level 2 lacks it.
        /// hasBasicAccess uses the OCR tier. Section headers, several checkboxes and combos, the
        /// target-size checkbox and the medical, batch and advanced sections are dimmed and
        /// disabled to match. Everything runs in one try block, so an exception at any step
        /// silently skips all later gates.
        /// </summary>
        private void UpdateFeatureAvailability()
        {
            int documentOcrRequiredLevel = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.DocumentOcr);
            int documentSplitReqLevel = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.DocumentSplit);
            int documentAccessReqLevel = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.DocumentAccessibility);
            int documentSecureReqLevel = FeatureAccessPolicy.GetRequiredTier(SelmeliaFeature.DocumentSecurity);
            bool hasProAccess = LicenseGuard.GetLevel() >= Math.Max(documentSplitReqLevel, Math.Max(documentAccessReqLevel, documentSecureReqLevel));
            bool hasBasicAccess = LicenseGuard.GetLevel() >= documentOcrRequiredLevel;


            try
            {
                UpdateSectionHeader("Layout Style", hasBasicAccess, documentOcrRequiredLevel);
                // Font Handling uses the overload whose suffix defaults to the Pro level.
                UpdateSectionHeader("Font Handling", hasProAccess);
                UpdateSectionHeader("Document Splitting", hasProAccess, documentSplitReqLevel);
                UpdateSectionHeader("Metadata Handling", hasBasicAccess, documentOcrRequiredLevel);

                chkPreserveHyperlinks.IsEnabled = hasBasicAccess;
                chkPreserveHyperlinks.Opacity = hasBasicAccess ? 1.0 : 0.6;
                chkPreserveHyperlinks.ToolTip = hasBasicAccess ? null : "Upgrade to Basic license to preserve hyperlinks";

                chkOptimizeImages.IsEnabled = hasBasicAccess;
                chkOptimizeImages.Opacity = hasBasicAccess ? 1.0 : 0.6;
                chkOptimizeImages.ToolTip = hasBasicAccess ? null : "Upgrade to Basic license to optimize images";

                chkExtractImages.IsEnabled = hasBasicAccess;
                chkExtractImages.Opacity = hasBasicAccess ? 1.0 : 0.6;
                chkExtractImages.ToolTip = hasBasicAccess ? null : "Upgrade to Basic license to extract images";

                cbSplitType.IsEnabled = hasProAccess;
                cbSplitType.Opacity = hasProAccess ? 1.0 : 0.6;
                cbSplitType.ToolTip = hasProAccess ? null : "Upgrade to Pro license to enable document splitting options";

                cbMetadataHandling.IsEnabled = hasBasicAccess;
                cbMetadataHandling.Opacity = hasBasicAccess ? 1.0 : 0.6;
                cbMetadataHandling.ToolTip = hasBasicAccess ? null : LicenseTierLocalization.GetRequirementTooltip(documentOcrRequiredLevel);

                // Target Size optimization uses the OCR tier
                if (FindName("chkOptimizeTargetSize") is CheckBox optSizeCheckBox)
                    SetControlAvailability(optSizeCheckBox, documentOcrRequiredLevel, "Optimize to Target File Size");

        // Medical Document Options use the security tier
        var medicalExpander = FindName("expanderMedical") as Expander;
        if (medicalExpander != null)
        {
          var medicalContent = FindName("spMedicalContent") as StackPanel;
          if (medicalContent != null)
            ApplyLicenseGateToSection(medicalExpander, medicalContent, documentSecureReqLevel, "Medical Document Options");
        }

            // Batch Processing (uses the OCR tier)
                var batchExpander = FindName("expanderBatchProcessing") as Expander;
                if (batchExpander != null)
                {
                    var batchContent = FindName("spBatchProcessingContent") as StackPanel;
                    if (batchContent != null)
                        ApplyLicenseGateToSection(batchExpander, batchContent, documentOcrRequiredLevel, "Batch Processing Options");
                }

                // Advanced Processing (uses the OCR tier)
                var advExpander = FindName("expanderAdvancedProcessing") as Expander;
                if (advExpander != null)
                {
                    var advContent = FindName("spAdvancedProcessingContent") as StackPanel;
                    if (advContent != null)
                        ApplyLicenseGateToSection(advExpander, advContent, documentOcrRequiredLevel, "Advanced Processing");
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shortcut that uses the Pro tier's suffix when the section is disabled.
        /// </summary>
        private void UpdateSectionHeader(string sectionName, bool enabled)
        {
            UpdateSectionHeader(sectionName, enabled, LicenseGuard.Levels.Pro);
        }

        /// <summary>
        /// Rewrites a cached section header: enabled headers become "Name:", disabled ones "Name"
        /// plus the tier suffix, dimmed to 0.6. The current text is normalized first, removing the
        /// trailing colon and any old suffix, so repeated calls replace the suffix rather than
        /// stacking it. A name not in the cache, for example before CacheSectionLabels has run, is
        /// ignored.
        /// </summary>
        private void UpdateSectionHeader(string sectionName, bool enabled, int requiredLevel)
        {
            if (_sectionLabels.TryGetValue(sectionName, out var tb))
            {
                string suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);
                tb.Opacity = enabled ? 1.0 : 0.6;

                var baseHeader = tb.Text ?? string.Empty;
                if (baseHeader.EndsWith(":")) baseHeader = baseHeader.Substring(0, baseHeader.Length - 1);
                baseHeader = LicenseTierLocalization.RemoveRequirementSuffix(baseHeader).TrimEnd();

                tb.Text = enabled ? baseHeader + ":" : baseHeader + suffix;
            }
        }

        /// <summary>
        /// Disables a control and appends the required license tier suffix when the
        /// current user tier is below the required level.
        /// </summary>
        private void SetControlAvailability(Control control, int requiredLevel, string baseContent)
        {
            if (control == null) return;

            // Content is replaced with baseContent in both branches, so any text the markup set is
            // overwritten. Controls that are not ContentControls only get their enabled state,
            // opacity and tooltip changed.
            if (LicenseGuard.GetLevel() < requiredLevel)
            {
                control.IsEnabled = false;
                control.Opacity = 0.6;
                var suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);
                if (control is ContentControl cc)
                    cc.Content = baseContent + suffix;
                control.ToolTip = LicenseTierLocalization.GetRequirementTooltip(requiredLevel);
            }
            else
            {
                control.IsEnabled = true;
                control.Opacity = 1.0;
                if (control is ContentControl cc)
                    cc.Content = baseContent;
                control.ToolTip = null;
            }
        }

        /// <summary>
        /// Applies license gating to an expander and its content panel.
        /// When <paramref name="requiredLevel"/> is above the current user tier the header
        /// gets the requirement suffix, the content is disabled and the tooltip shows the required license.
        /// </summary>
        private void ApplyLicenseGateToSection(Expander expander, FrameworkElement sectionContent, int requiredLevel, string fallbackHeader)
        {
            if (expander == null || sectionContent == null) return;

            // Preserve the base header in Tag so repeated calls don't stack suffixes
            var baseHeader = expander.Tag as string;
            if (string.IsNullOrWhiteSpace(baseHeader))
            {
                baseHeader = expander.Header?.ToString();
                // A missing or blank header falls back to the supplied name, so the cached base
                // header is never blank.
                if (string.IsNullOrWhiteSpace(baseHeader)) baseHeader = fallbackHeader;
                expander.Tag = baseHeader;
            }

            // The expander itself stays enabled so a locked section can still be opened to see
            // what it holds. Only its content is disabled and dimmed to 0.45, while the header is
            // dimmed to 0.75.
            var hasAccess = LicenseGuard.GetLevel() >= requiredLevel;
            var suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);
            expander.Header = hasAccess
                ? baseHeader
                : baseHeader + suffix;
            expander.IsEnabled = true;
            expander.Opacity = hasAccess ? 1.0 : 0.75;
            expander.ToolTip = hasAccess
                ? null
                : LicenseTierLocalization.GetRequirementTooltip(requiredLevel);

            sectionContent.IsEnabled = hasAccess;
            sectionContent.Opacity = hasAccess ? 1.0 : 0.45;
        }


        /// <summary>
        /// Resets to the defaults ConversionOptions takes from a new SettingsData and shows them.
        /// ApplyCurrentOptions then reads them back from the controls and overwrites the saved
        /// settings. The order matters: populating first is what lets ApplyCurrentOptions read the
        /// defaults from the UI.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Use centralized method to reset options to settings defaults
            conversionOptions = new ConversionOptions(new SettingsData());
            
            // Update UI from settings defaults
            PopulateUIFromOptions();
            
            // Apply defaults
            ApplyCurrentOptions();
        }

        /// <summary>
        /// Disables features in UI elements based on the current license level.
        /// </summary>
        private void ApplyLicenseRestrictions()
        {
            // Helper to traverse children recursively without LINQ allocations
            void TraverseDescendants(DependencyObject parent, Action<Control> action)
            {
                // Calls action on every Control in the visual subtree below parent, depth-first;
                // parent itself is not passed to action.
                if (parent == null || action == null) return;
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                    if (child is Control c) action(c);
                    TraverseDescendants(child, action);
                }
            }

            // Read once, so every gate below uses the same tier.
            bool isProUser = LicenseGuard.IsProOrHigher;

            // Locks or unlocks one expander as a whole. Locking appends the Pro suffix to the
            // header after removing any old suffix, dims it, and disables every descendant
            // control. Each control gets a generic tooltip unless it already has a non-empty
            // string tooltip. Unlocking restores the header and re-enables all descendants,
            // clearing only tooltips that start with "Upgrade to Pro". Exceptions are swallowed
            // per expander, so one failure doesn't stop the others.
            void ProcessProExpander(Expander expander, string baseHeaderKey)
            {
                if (expander == null) return;
                
                try 
                {
                    // The header is read through ToString and written back as a string, so a
                    // non-string header is replaced by its text.
                    var currentHeader = expander.Header?.ToString() ?? string.Empty;
                    // Remove existing suffix if present to get clean base header
                    var cleanHeader = LicenseTierLocalization.RemoveRequirementSuffix(currentHeader);

                    if (!isProUser)
                    {
                        expander.Header = cleanHeader + LicenseTierLocalization.GetRequirementSuffix(LicenseGuard.Levels.Pro);
                        expander.Opacity = 0.6;
                        expander.ToolTip = "Upgrade to Pro to enable these options";
                        
                        // Disable inner controls recursively
                        if (expander.Content is DependencyObject content)
                        {
                            TraverseDescendants(content, ctrl =>
                            {
                                ctrl.IsEnabled = false;
                                ctrl.Opacity = 0.6;
                                // Don't override tooltip if it already has one specific info
                                if (string.IsNullOrEmpty(ctrl.ToolTip as string))
                                    ctrl.ToolTip = "Upgrade to Pro to enable";
                            });
                        }
                    }
                    else
                    {
                        // Restore clean header
                        expander.Header = cleanHeader;
                        expander.Opacity = 1.0;
                        expander.ToolTip = null;

                        // Re-enable inner controls
                        if (expander.Content is DependencyObject content)
                        {
                            TraverseDescendants(content, ctrl =>
                            {
                                ctrl.IsEnabled = true;
                                ctrl.Opacity = 1.0;
                                // Restore tooltip if it was our generic lock message
                                if (ctrl.ToolTip is string tip && tip.StartsWith("Upgrade to Pro"))
                                    ctrl.ToolTip = null;
                            });
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Document security
            var secExpander = FindName("expanderSecurity") as Expander;
            ProcessProExpander(secExpander, "Security & Protection");

            // Document splitting
            var splitExpander = FindName("expanderSplitting") as Expander;
            ProcessProExpander(splitExpander, "Document Splitting");

            // Document accessibility
            var accessExpander = FindName("expanderAccessibility") as Expander;
            ProcessProExpander(accessExpander, "Accessibility & Compliance");

            // Document conversion: color space (indices 2+ Pro only)
            var cbCSpace = FindName("cbColorSpace") as ComboBox;
            // Color space items from index 2 on are disabled below Pro and get a "Pro feature"
            // tooltip. At Pro or above, the tooltip is removed only if it is exactly that text.
            if (cbCSpace != null && cbCSpace.Items.Count > 2)
            {
                for (int i = 2; i < cbCSpace.Items.Count; i++)
                {
                    if (cbCSpace.Items[i] is ComboBoxItem item)
                    {
                        item.IsEnabled = isProUser;
                        if (!isProUser) item.ToolTip = "Pro feature";
                        else if (item.ToolTip as string == "Pro feature") item.ToolTip = null;
                    }
                }
            }

            // Document conversion: image DPI (indices 3+ Pro only)
            var cbImgRes = FindName("cbImageResolution") as ComboBox;
            // DPI items are gated the same way from index 3 on, the range ApplyCurrentOptions
            // resets to Auto below Pro (ImageDpi > 2).
            if (cbImgRes != null && cbImgRes.Items.Count > 3)
            {
                for (int i = 3; i < cbImgRes.Items.Count; i++)
                {
                    if (cbImgRes.Items[i] is ComboBoxItem item)
                    {
                        item.IsEnabled = isProUser;
                        if (!isProUser) item.ToolTip = "Pro feature";
                        else if (item.ToolTip as string == "Pro feature") item.ToolTip = null;
                    }
                }
            }
        }

        /// <summary>
        /// The password sub-panel is shown even during initialization, so a loaded
        /// PasswordProtected value reveals its fields; only the OptionChanged call is suppressed.
        /// </summary>
        private void chkPasswordProtected_Checked(object sender, RoutedEventArgs e)
        {
            var passwordOptions = FindName("spPasswordOptions") as StackPanel;
            if (passwordOptions != null)
                passwordOptions.Visibility = Visibility.Visible;
            
            if (!_isInitializing) OptionChanged(sender, e);
        }

        /// <summary>
        /// Hiding the panel doesn't clear the password fields; ApplyOptionsFromUI still reads
        /// UserPassword from the box.
        /// </summary>
        private void chkPasswordProtected_Unchecked(object sender, RoutedEventArgs e)
        {
            var passwordOptions = FindName("spPasswordOptions") as StackPanel;
            if (passwordOptions != null)
                passwordOptions.Visibility = Visibility.Collapsed;
                
            if (!_isInitializing) OptionChanged(sender, e);
        }

        /// <summary>
        /// Resizes the nearest Expander above child after its content changed, by animating it
        /// closed and reopening it. It walks visual parents to the first Expander; if there is
        /// none, or it is collapsed, nothing happens. The nearest ScrollViewer above that expander
        /// has its vertical offset saved and restored after reopening, so the view doesn't jump.
        /// </summary>
        private void RefreshParentExpander(DependencyObject child)
        {
            // Find the nearest parent Expander
            DependencyObject parent = child;
            Expander expander = null;
            while (parent != null)
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                if (parent is Expander exp)
                {
                    expander = exp;
                    break;
                }
            }
            
            // If we found an expanded expander, animate it shut and then open again to refresh its dimensions
            if (expander != null && expander.IsExpanded)
            {
                var content = expander.Content as FrameworkElement;
                if (content == null) return;

                // Attempt to locate a ScrollViewer parent so we can restore scroll position after the animation
                System.Windows.Controls.ScrollViewer parentScroll = null;
                double savedScrollOffset = 0;
                DependencyObject ancestor = expander;
                while (ancestor != null)
                {
                    ancestor = System.Windows.Media.VisualTreeHelper.GetParent(ancestor);
                    if (ancestor is System.Windows.Controls.ScrollViewer sv)
                    {
                        parentScroll = sv;
                        savedScrollOffset = sv.VerticalOffset;
                        break;
                    }
                }

                // A speed outside (0, 10) falls back to 1.0. If loading settings throws, the
                // defaults stay, meaning normal speed with animation.
                double spd = 1.0;
                bool reduceMotion = false;
                try
                {
                    var settings = UserSettings.LoadSettings();
                    if (settings != null && settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10)
                        spd = settings.AnimationSpeed;
                    reduceMotion = settings?.ReduceMotion ?? false;
                }
                catch { }

                if (reduceMotion)
                {
                    // Skip animations for reduced motion users — snap state directly
                    expander.IsExpanded = false;
                    expander.IsExpanded = true;
                    parentScroll?.ScrollToVerticalOffset(savedScrollOffset);
                    return;
                }

                // MaxHeight is animated from the measured height; if layout reports under 1 px,
                // 100 is used so the collapse still has a visible range. At speed 1.5 the collapse
                // takes 390 ms and the fade 330 ms, so the content is fully transparent for the
                // last 60 ms.
                var currentHeight = content.ActualHeight > 0 ? content.ActualHeight : content.RenderSize.Height;
                if (currentHeight < 1) currentHeight = 100;

                var collapseAnim = new DoubleAnimation
                {
                    From = currentHeight,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(260 * spd),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };

                var fadeAnim = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(220 * spd),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };

                // Keep track of what to do after the first close animation
                collapseAnim.Completed += (s, e) =>
                {
                    // Passing null to BeginAnimation removes the animations. Clearing MaxHeight
                    // and resetting Opacity to 1 let the content measure freely when the expander
                    // reopens; otherwise it would stay held at the animation's final MaxHeight of
                    // 0.
                    content.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                    content.BeginAnimation(UIElement.OpacityProperty, null);
                    content.ClearValue(FrameworkElement.MaxHeightProperty);
                    content.Opacity = 1;

                    expander.IsExpanded = false;

                    // After a short delay, re-open the expander
                    var reopenTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(80)
                    };
                    
                    // The reopen delay is a fixed 80 ms, not scaled by speed. The timer stops
                    // itself on its first tick, so the expander is reopened only once.
                    reopenTimer.Tick += (ts, te) =>
                    {
                        reopenTimer.Stop();
                        expander.IsExpanded = true;

                        // After the expander expands again, restore the scroll position
                        if (parentScroll != null)
                        {
                            // The scroll restore is queued at Loaded priority, which runs after
                            // the layout caused by reopening, so the offset applies to the final
                            // content height.
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                            {
                                parentScroll.ScrollToVerticalOffset(savedScrollOffset);
                            }));
                        }
                    };
                    reopenTimer.Start();
                };

                // Both animations start together; the collapse's Completed handler drives the rest
                // of the sequence.
                content.BeginAnimation(FrameworkElement.MaxHeightProperty, collapseAnim);
                content.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
            }
        }
    }
}
