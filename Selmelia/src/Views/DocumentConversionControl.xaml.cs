/*
 * Runs the document conversion tab. Files arrive by drag-and-drop, by the browse dialog or through
 * the public LoadFiles, and collect in documentFiles, which lvDocumentFiles displays. Whenever
 * that collection or the list selection changes, the target-format combo box is rebuilt from the
 * current input extension. btnConvert_Click takes a snapshot of the list. It then either merges an
 * all-image selection into one PDF or HTML file, or converts each file in turn through
 * ProcessDocumentFileAsync and removes each success from the live list. The fields
 * conversionOptions, isConverting and _cancellationTokenSource are shared by every step, and they
 * let the same button either start a run or cancel it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Linq;
using Selmelia.Modules;
using Selmelia.Utilities;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelia.Views
{
    public partial class DocumentConversionControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Built from the saved settings in the constructor, and replaced by a new instance
        /// whenever the options popup raises OptionsApplied. Every conversion path reads it to
        /// choose the output location, the replace-original behaviour and image extraction.
        /// </summary>
        private ConversionOptions conversionOptions;
        /// <summary>
        /// Set while SyncQuickOptionToggles writes chkReplaceOriginal. The Checked and Unchecked
        /// handlers then skip their work, so a change made by code is not treated as a user change
        /// and saved again.
        /// </summary>
        private bool isUpdatingQuickOptions;
        /// <summary>
        /// The trimmed, case-insensitively de-duplicated form of DefaultFormatOrder, built once in
        /// the constructor. It is the full candidate list when no files are loaded or when the
        /// inputs are not all images.
        /// </summary>
        private readonly List<string> allOutputFormats;
        /// <summary>
        /// The order in which target formats appear in the combo box. PDF comes first, so the
        /// "select index 0" fallbacks pick PDF whenever filtering keeps it.
        /// </summary>
        private static readonly string[] DefaultFormatOrder = new[]
        {
            "PDF",
            "Extract Images","PNG","JPG","JPEG","DOCX","DOC","DOCM","DOTX","ODT","ODS","ODP","ODG","ODF","RTF","TXT","HTML","HTM","XHTML","MHTML","MARKDOWN","MD","RST","ASCIIDOC","TEXTILE","WIKI","ORG","LOG","CFG","INI","CONF","CONFIG","PROPERTIES","CSV","TSV","JSON","XML","YAML","YML","TOML","RSS","ATOM","OPML","BIB","TEX","LATEX","LTX","XLSX","XLS","XLSM","XLSB","XLTX","PPTX","PPT","PPTM","POTX","PPS","PPSX","CDA","HL7","FHIR","FASTA","FASTQ","VCF","PAGES","NUMBERS","KEY","KML","GEOJSON","EPUB","MOBI","AZW","AZW3","FB2","PDB","BMP","GIF","TIFF","WEBP"
        };

        /// <summary>
        /// A pseudo-format rather than a file extension. Selecting it sends each file to image
        /// extraction instead of conversion, and it skips the same-extension and
        /// supported-conversion checks.
        /// </summary>
        private const string ExtractImagesFormat = "Extract Images";

        /// <summary>
        /// Used throughout to recognise the pseudo-format, whether it comes from the combo box,
        /// from lowercased user input or from stored settings.
        /// </summary>
        private static bool IsExtractImagesFormat(string format)
        {
            // A null or blank format can never mean image extraction, so callers may pass an
            // unselected combo value directly.
            if (string.IsNullOrWhiteSpace(format))
            {
                return false;
            }

            // The match is case-insensitive and accepts the short alias "Images". That is why
            // btnConvert_Click can lowercase the selection to "extract images" and still be routed
            // correctly.
            return format.Equals(ExtractImagesFormat, StringComparison.OrdinalIgnoreCase)
                || format.Equals("Images", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps either spelling of the extraction pseudo-format to the exact label shown in the
        /// combo box, so a stored alias still finds its item.
        /// </summary>
        private static string NormalizeStoredFormat(string storedFormat)
        {
            // Every other value, including null or empty, is returned unchanged for the caller's
            // own lookup.
            if (!IsExtractImagesFormat(storedFormat))
            {
                return storedFormat;
            }

            return ExtractImagesFormat;
        }

        /// <summary>
        /// Non-null exactly while a run is in progress. It is created just before the run starts,
        /// and it is disposed and cleared in the finally block of btnConvert_Click. A click that
        /// finds it set requests cancellation instead of starting another run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Checked by the drag, drop and browse handlers so that no files can be added while a
        /// conversion is running.
        /// </summary>
        private bool isConverting = false;
        /// <summary>
        /// This and the next three fields capture the brush and text of both convert buttons in the
        /// constructor. ResetButtonAnimated restores the text from them after the temporary Cancel
        /// appearance.
        /// </summary>
        private System.Windows.Media.Brush _originalConvertButtonBackground;
        private string _originalConvertButtonText;
        private System.Windows.Media.Brush _originalCompactConvertButtonBackground;
        private string _originalCompactConvertButtonText;
        /// <summary>
        /// True when the control is narrower than 400 pixels. UpdateFileListVisibility reads it to
        /// decide whether the drop area gets padding.
        /// </summary>
        private bool isCompactMode;
        /// <summary>
        /// The only targets offered when every loaded file is an image. PDF and HTML are also the
        /// two targets for which ShouldCombineImages merges several images into one output.
        /// </summary>
        private static readonly List<string> ImageToDocumentTargets = new List<string>
        {
            "PDF",
            "HTML",
            "TXT"
        };
        /// <summary>
        /// The entries carry leading dots and compare case-insensitively, to match the extensions
        /// stored on DocumentFileItem. The set decides image-only handling and which extensions the
        /// browse dialog leaves out.
        /// </summary>
        private static readonly HashSet<string> ImageInputExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif", ".webp", ".ico", ".svg", ".djvu", ".djv"
        };
        
        // Localization helper: looks up translated string by key and formats with optional arguments
        private string T(string key, params object[] args)
        {
            // The key is always translated. string.Format runs only when arguments are supplied,
            // so a translated text containing literal braces is safe to use without arguments.
            var translated = LocalizationManager.Instance.Translate(key);
            // Format placeholders such as {0} must exist in the translated text for each argument
            // that is passed.
            if (args == null || args.Length == 0)
                return translated;
            return string.Format(translated, args);
        }

        // Add supported extensions list for document files
        private readonly List<string> supportedExtensions = new List<string>
        {
            // Documents
            ".doc", ".docx", ".docm", ".dot", ".dotx", ".xls", ".xlsx", ".xlsm", ".xlsb", ".xlt", ".xltx", ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".pot", ".potx", ".odt", ".ods", ".odp", ".odg", ".odf", ".ott", ".ots", ".otp", ".pages", ".numbers", ".key",
            
            // Text
            ".txt", ".text", ".rtf", ".md", ".markdown", ".mdown", ".mkd", ".rst", ".asciidoc", ".adoc", ".textile", ".wiki", ".mediawiki", ".creole", ".twiki", ".org",
            
            // Web
            ".html", ".htm", ".xhtml", ".mhtml", ".xml", ".rss", ".atom", ".opml",
            
            // Data
            ".csv", ".tsv", ".json", ".yaml", ".yml", ".toml", ".ini", ".cfg", ".conf", ".config", ".properties", ".props", ".policy",
            
            // Scientific
            ".tex", ".latex", ".ltx", ".sty", ".cls", ".bib", ".log", ".nfo", ".note", ".notes", ".cda", ".hl7", ".fhir", ".fasta", ".fastq", ".vcf",
            
            // E-books
            ".fb2", ".pdb", ".opf", ".ncx",
            
            // Contact & Calendar
            ".vcard", ".vcf", ".ics", ".ical", ".vcs",
            
            // Maps & Geospatial
            ".kml", ".kmz", ".gpx", ".tcx", ".fit", ".geojson", ".shp",
            
            // Database
            ".sqlite", ".mdb", ".accdb",
            
            // CAD
            ".dxf",
            
            // PDF
            ".pdf",
            
            // Images
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif", ".webp", ".ico", ".svg", ".djvu", ".djv"
        };

        // Add fields to track loaded files
        private ObservableCollection<DocumentFileItem> documentFiles = new ObservableCollection<DocumentFileItem>();
        /// <summary>
        /// Starts at -1, meaning no list row has been selected yet.
        /// lvDocumentFiles_SelectionChanged updates it.
        /// </summary>
        private int selectedIndex = -1;

        /// <summary>
        /// Wires up the control: it captures the original button looks, loads the settings into
        /// conversionOptions, fills and preselects the format combo box, and binds the file list.
        /// The order of these steps matters, as the following comments explain.
        /// </summary>
        public DocumentConversionControl()
        {
            // Must run first, because every named control used below is created by it.
            InitializeComponent();
            // Assigned before UpdateTargetFormats runs, because the combo filter falls back to
            // this list when no explicit formats are passed.
            allOutputFormats = BuildAllFormats();
            
            // Read before any animation replaces Background with a local animated brush, so the
            // reset has the designer-set look to return to.
            _originalConvertButtonBackground = btnConvert.Background;
            _originalConvertButtonText = btnConvert.Content.ToString();
            // The compact button is read only when it exists, because its original look is needed
            // only for the reset animation.
            if (CompactButtonPanel != null)
            {
                _originalCompactConvertButtonBackground = CompactButtonPanel.Background;
                _originalCompactConvertButtonText = CompactButtonPanel.Content.ToString();
            }

            // ActualWidth is still zero while the constructor runs. The first compact-mode
            // decision therefore waits for Loaded, and UserControl_SizeChanged keeps it current
            // afterwards.
            this.Loaded += (s, e) =>
            {
                // The same 400-pixel threshold as in UserControl_SizeChanged.
                isCompactMode = this.ActualWidth < 400;
                UpdateFileListVisibility();
            };
            
            // Settings are loaded once here. Later changes are saved by separate load-modify-save
            // calls, not through this instance.
            var settings = UserSettings.LoadSettings();
            this.conversionOptions = new ConversionOptions(settings);
            // Shows the saved replace-original choice while the guard flag stops the checkbox
            // handlers from saving it again.
            SyncQuickOptionToggles();
            // With no files loaded, the combo box receives every format, so the saved choice below
            // can be found.
            UpdateTargetFormats();
            string formatToSelect;
            // "Last Used" is a marker value. It means the last saved selection, or PDF if nothing
            // was stored yet. For example, if the stored value is "Images", it becomes
            // "PDF"-independent "Extract Images" after normalisation and that item is selected.
            if (settings.DefaultDocumentFileType == "Last Used")
            {
                formatToSelect = string.IsNullOrEmpty(settings.LastUsedDocumentFileType) ? "PDF" : settings.LastUsedDocumentFileType;
            }
            else
            {
                formatToSelect = settings.DefaultDocumentFileType;
            }
            // Converts the "Images" alias into the exact combo label before the lookup.
            formatToSelect = NormalizeStoredFormat(formatToSelect);
            if (!string.IsNullOrEmpty(formatToSelect))
            {
                // The case-insensitive search returns the combo's own string instance, so setting
                // SelectedItem matches an existing item. A stored "pdf" therefore selects "PDF".
                string foundFormat = (cbToFormat.ItemsSource as IEnumerable<string>)?.FirstOrDefault(s => s.Equals(formatToSelect, StringComparison.OrdinalIgnoreCase));
                if (foundFormat != null)
                {
                    // This runs before SelectionChanged is subscribed below, so the initial choice
                    // is not saved back as the last-used format.
                    cbToFormat.SelectedItem = foundFormat;
                }
                else
                {
                    // If format not found, select first format
                    cbToFormat.SelectedIndex = 0;
                }
            }
            else
            {
                // If no format to select, select first format
                cbToFormat.SelectedIndex = 0;
            }
            
            // Make ComboBox editable to allow typing
            cbToFormat.IsEditable = true;
            // Keeps the drop-down open while the user types into the editable box.
            cbToFormat.StaysOpenOnEdit = true;
            
            // Add event handler for format selection changed
            cbToFormat.SelectionChanged += CbToFormat_SelectionChanged;
            
            // Binding the ObservableCollection lets Add, Remove and Clear on documentFiles update
            // the list view directly.
            lvDocumentFiles.ItemsSource = documentFiles;
            // Stays disabled until LoadFiles or UpdateFileListVisibility finds at least one file.
            btnConvert.IsEnabled = false;
            
        }

        /// <summary>
        /// Reapplies the default-format setting when another part of the application asks for it. A
        /// fresh copy of the settings is loaded so recent saves are honoured.
        /// </summary>
        public void UpdateDefaultFormat()
        {
            // Unlike the constructor, a format that is not in the current combo list leaves the
            // existing selection untouched.
            var settings = UserSettings.LoadSettings();
            string formatToSelect;
            if (settings.DefaultDocumentFileType == "Last Used")
            {
                formatToSelect = string.IsNullOrEmpty(settings.LastUsedDocumentFileType) ? "PDF" : settings.LastUsedDocumentFileType;
            }
            else
            {
                formatToSelect = settings.DefaultDocumentFileType;
            }
            formatToSelect = NormalizeStoredFormat(formatToSelect);
            if (!string.IsNullOrEmpty(formatToSelect))
            {
                // The lookup covers only the current, possibly filtered, ItemsSource, so a default
                // that the loaded file cannot convert to is ignored.
                string foundFormat = (cbToFormat.ItemsSource as IEnumerable<string>)?.FirstOrDefault(s => s.Equals(formatToSelect, StringComparison.OrdinalIgnoreCase));
                if (foundFormat != null)
                {
                    // Because the SelectionChanged handler is attached by now, this selection is
                    // also written back as the last-used format.
                    cbToFormat.SelectedItem = foundFormat;
                }
            }
        }

        /// <summary>
        /// Switches between the compact and full layouts at a width of 400 pixels. It then
        /// refreshes the list-versus-preview state, because the padding depends on isCompactMode.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // For example, a width of 399.5 selects compact mode and a width of exactly 400
            // selects the full layout.
            if (e.NewSize.Width < 400)
            {
                // Compact mode for small screens
                isCompactMode = true;
                // Compact mode hides the title, the info line, both options panels and the main
                // convert button. It shows only the compact button, which takes over the convert
                // action.
                TitlePanel.Visibility = Visibility.Collapsed;
                txtFileInfo.Visibility = Visibility.Collapsed;
                // Hide expander or options panel
                OptionsPanel.Visibility = Visibility.Collapsed;
                ConversionOptionsPanel.Visibility = Visibility.Collapsed;
                btnConvert.Visibility = Visibility.Collapsed;
                // The compact button copies the main button's current enabled state, so hiding the
                // main button does not make conversion available or unavailable.
                CompactButtonPanel.Visibility = Visibility.Visible;
                // Sync compact button enabled state with main convert button
                CompactButtonPanel.IsEnabled = btnConvert.IsEnabled;
                // The compact drop area is 180 pixels high and at most 350 wide. The full layout
                // below uses 220 and 400.
                DropArea.Height = 180;
                DropArea.MaxWidth = 350;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 10, 0, 10);
                FormatPanel.Margin = new Thickness(0, 0, 0, 10);
            }
            else
            {
                // Returning to the full layout restores every element that compact mode hid.
                isCompactMode = false;
                // Show all elements for larger screens
                TitlePanel.Visibility = Visibility.Visible;
                txtFileInfo.Visibility = Visibility.Visible;
                OptionsPanel.Visibility = Visibility.Visible;
                ConversionOptionsPanel.Visibility = Visibility.Visible;
                btnConvert.Visibility = Visibility.Visible;
                CompactButtonPanel.Visibility = Visibility.Collapsed;
                DropArea.Height = 220;
                DropArea.MaxWidth = 400;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 0, 0, 20);
                FormatPanel.Margin = new Thickness(0, 0, 0, 15);
            }

            // Runs last so the drop-area padding matches the mode that was just chosen.
            UpdateFileListVisibility();
        }

        /// <summary>
        /// Rebuilds the combo from two inputs: the extension of the selected or first file, which
        /// decides what to filter out, and the candidate list for the current files.
        /// </summary>
        private void UpdateTargetFormats()
        {
            var inputExtension = GetCurrentInputExtension();
            var selectionFormats = GetFormatsForCurrentSelection();
            UpdateComboboxWithFormats(inputExtension, selectionFormats);
        }

        /// <summary>
        /// Filters the candidate formats against one input extension, then restores the previous
        /// selection if it survives. When formats is null, allOutputFormats is used.
        /// </summary>
        private void UpdateComboboxWithFormats(string inputExtension, IEnumerable<string> formats = null)
        {
            // An empty input extension means no files are loaded. Every candidate is then kept.
            var normalizedInput = string.IsNullOrEmpty(inputExtension) ? string.Empty : inputExtension.ToLower();
            // Example with input ".docx": "DOCX" becomes ".docx" and is dropped as identical,
            // "PDF" becomes ".pdf" and is kept only if DocumentProcessor reports the conversion as
            // supported, and "Extract Images" is always kept.
            var filteredFormats = (formats ?? allOutputFormats)
                .ToList()
                .Where(fmt =>
                {
                    // The extraction pseudo-format is never checked against DocumentProcessor,
                    // because it is not an extension.
                    if (IsExtractImagesFormat(fmt))
                    {
                        return true;
                    }

                    // Format names are turned into dotted lowercase extensions so they compare
                    // with the stored file extension.
                    var normalizedFormat = "." + fmt.ToLower();

                    if (string.IsNullOrEmpty(normalizedInput))
                    {
                        return true;
                    }

                    // Comparing the format with the input's own extension is what keeps a
                    // same-format conversion out of the list.
                    return !normalizedFormat.Equals(normalizedInput, StringComparison.OrdinalIgnoreCase) &&
                           DocumentProcessor.IsConversionSupported(normalizedInput, normalizedFormat);
                })
                .ToList();

            // Read before ItemsSource is replaced, so the user's choice can be reselected from the
            // new list.
            var previousSelection = cbToFormat.SelectedItem as string;
            // Assigning a new list here also triggers CbToFormat_SelectionChanged whenever the
            // selection changes as a result. That saves the last-used format and recomputes the
            // convert button.
            cbToFormat.ItemsSource = filteredFormats;

            // The earlier choice is kept only if the new list still offers it, compared
            // case-insensitively.
            if (!string.IsNullOrEmpty(previousSelection) && filteredFormats.Contains(previousSelection, StringComparer.OrdinalIgnoreCase))
            {
                cbToFormat.SelectedItem = previousSelection;
            }
            else if (filteredFormats.Any())
            {
                // Falls back to the first remaining format, which is PDF whenever PDF passed the
                // filter.
                cbToFormat.SelectedIndex = 0;
            }
            else
            {
                // No supported target exists for this input, so nothing is selected, and
                // btnConvert_Click will then ask the user to choose a format.
                cbToFormat.SelectedItem = null;
            }
        }

        /// <summary>
        /// Copies the replace-original option from conversionOptions onto its checkbox without
        /// running the Checked and Unchecked handlers.
        /// </summary>
        private void SyncQuickOptionToggles()
        {
            // Before conversionOptions exists there is nothing to show, so the checkbox keeps its
            // XAML default.
            if (conversionOptions == null)
            {
                return;
            }

            // The flag is cleared in finally, so an exception while setting IsChecked cannot leave
            // the handlers permanently muted.
            isUpdatingQuickOptions = true;
            try
            {
                // The checkbox is checked for null before use.
                if (chkReplaceOriginal != null)
                {
                    chkReplaceOriginal.IsChecked = conversionOptions.ReplaceOriginal;
                }
            }
            finally
            {
                isUpdatingQuickOptions = false;
            }
        }

        /// <summary>
        /// Saves only the replace-original choice. It loads the full settings, changes one field
        /// and saves, so every other setting keeps its stored value.
        /// </summary>
        private void PersistReplaceOriginalPreference()
        {
            if (conversionOptions == null)
            {
                return;
            }

            // A fresh load avoids overwriting settings that other views saved since this control
            // started.
            var settings = UserSettings.LoadSettings();
            settings.DocumentReplaceOriginal = conversionOptions.ReplaceOriginal;
            UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// Produces the master format list from DefaultFormatOrder. Blank entries are removed, the
        /// rest are trimmed, and case-insensitive duplicates are collapsed, so " pdf" and "PDF"
        /// would both yield one "PDF" entry.
        /// </summary>
        private static List<string> BuildAllFormats()
        {
            return DefaultFormatOrder
                .Where(fmt => !string.IsNullOrWhiteSpace(fmt))
                .Select(fmt => fmt.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Chooses the candidate target list from the kind of files loaded. New lists are returned,
        /// so callers never hold the shared static or instance lists.
        /// </summary>
        private List<string> GetFormatsForCurrentSelection()
        {
            // With no files loaded, every format is offered.
            if (documentFiles.Count == 0)
            {
                return new List<string>(allOutputFormats);
            }

            // One non-image file is enough to fall back to the full list. For example, two .png
            // files and one .docx give all formats, while two .png files give only PDF, HTML and
            // TXT.
            var allImages = documentFiles.All(f => IsImageInput(f.FileExtension));
            if (allImages)
            {
                return new List<string>(ImageToDocumentTargets);
            }

            // A mixed or document-only selection gets the full list. Per-file support is then
            // filtered by UpdateComboboxWithFormats.
            return new List<string>(allOutputFormats);
        }

        /// <summary>
        /// Decides whether an extension belongs to an image, accepting it with or without the
        /// leading dot.
        /// </summary>
        private static bool IsImageInput(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return false;
            }

            // "PNG" and ".Png" both become ".png" before the set lookup. Null or blank input
            // returns false above.
            var normalized = extension.StartsWith(".") ? extension.ToLowerInvariant() : "." + extension.ToLowerInvariant();
            return ImageInputExtensions.Contains(normalized);
        }

        /// <summary>
        /// Picks the extension that drives combo filtering: the selected list row first, then the
        /// first loaded file, then an empty string meaning no filter.
        /// </summary>
        private string GetCurrentInputExtension()
        {
            // The selected row wins, so the combo box follows whatever file the user clicked.
            if (lvDocumentFiles.SelectedItem is DocumentFileItem selectedFile)
            {
                return selectedFile.FileExtension;
            }

            // Without a selection, the first file stands in for the whole list.
            if (documentFiles.Count > 0)
            {
                return documentFiles[0].FileExtension;
            }

            // Empty is the signal UpdateComboboxWithFormats uses to keep every format.
            return string.Empty;
        }

        // Save selected document file type
        private void CbToFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every non-null selection is saved as the last-used format. That includes selections
            // made by code, such as the fallback to the first item after filtering.
            var selectedFormat = cbToFormat.SelectedItem as string;
            // A null selection, for example after filtering removes every item, leaves the stored
            // value as it was.
            if (selectedFormat != null)
            {
                var settings = UserSettings.LoadSettings();
                settings.LastUsedDocumentFileType = selectedFormat;
                UserSettings.SaveSettings(settings);
            }

            // Update convert button state based on whether input and output formats are the same
            if (lvDocumentFiles.SelectedItem is DocumentFileItem selectedFile)
            {
                // The input extension is compared without its dot, because combo items are bare
                // names. For "report.PDF" this gives "pdf", which makes a "PDF" target equal.
                var inputExtension = Path.GetExtension(selectedFile.FilePath).ToLower().TrimStart('.');
                // The selected format is lowercased as well, so the comparison is effectively
                // case-insensitive.
                var outputExtension = (cbToFormat.SelectedItem as string)?.ToLower();

                // Extraction is allowed even when the input and output names would otherwise
                // match.
                if (IsExtractImagesFormat(outputExtension))
                {
                    // The handler returns early so the same-format rule below does not apply to
                    // extraction.
                    btnConvert.IsEnabled = documentFiles.Count > 0;
                    return;
                }

                // Disable convert button if input and output formats are the same
                btnConvert.IsEnabled = (inputExtension != outputExtension) && documentFiles.Count > 0;
            }
            else
            {
                // With no list row selected there is no input extension to compare, so only the
                // file count matters.
                btnConvert.IsEnabled = documentFiles.Count > 0;
            }
        }

        /// <summary>
        /// Sets the drag cursor on entry: no drop while converting, and a copy cursor only for file
        /// drops.
        /// </summary>
        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            // During a conversion every drag is refused, so no files can join the running batch.
            if (isConverting)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            // Only file lists from the shell are accepted. Text and other payloads show the
            // no-drop cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Marked handled so parent elements do not react to the drag leaving.
        /// </summary>
        private void DropArea_DragLeave(object sender, DragEventArgs e)
        {
            // Only marks the event as handled, so parent elements do not process it.
            e.Handled = true;
        }

        /// <summary>
        /// Handle drag over event to provide visual feedback during drag operations.
        /// </summary>
        private void DropArea_DragOver(object sender, DragEventArgs e)
        {
            if (isConverting)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Handle file drop events and routing to appropriate conversion tabs.
        /// </summary>
        public async void DropArea_Drop(object sender, DragEventArgs e)
        {
            // Marked handled before the conversion check, so a drop ignored during a conversion
            // does not reach parent handlers either.
            e.Handled = true;
            // A drop during a conversion is discarded entirely, including files meant for other
            // tabs.
            if (isConverting) return;
            
            // Nothing happens unless the payload is a file list.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // FileTypeRouter groups the dropped paths by destination tab name. The key
                // "_ExtractAndRoute" holds archives and "DocumentConversion" holds this tab's
                // files.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                
                // Route files to appropriate conversion tabs
                var routedFiles = FileTypeRouter.RouteFiles(files, "DocumentConversion", extractArchives: true);
                
                // Process archives first
                if (routedFiles.TryGetValue("_ExtractAndRoute", out var archiveFiles) && archiveFiles.Count > 0)
                {
                    // Archive handling needs the main window, so it is skipped when the main
                    // window is not a MainWindow.
                    var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                    if (mainWindow != null)
                    {
                        // Awaited before anything else, so extracted archive contents are routed
                        // before this tab loads its own files.
                        await mainWindow.ExtractAndRouteArchivesAsync(archiveFiles);
                    }
                }
                
                // Process other tab types
                string? busiestTab = null;
                // Tracks which other tab received the most files, to switch to it when this tab
                // gets none.
                int busiestTabFileCount = 0;
                
                // Each remaining group belongs to another tab and is queued there.
                foreach (var kvp in routedFiles)
                {
                    var tabName = kvp.Key;
                    var tabFiles = kvp.Value;
                    
                    // This tab's own files and the archive group are handled elsewhere. Empty
                    // groups are ignored.
                    if (tabName == "DocumentConversion" || tabName == "_ExtractAndRoute" || tabFiles.Count == 0)
                        continue;
                    
                    // Queue files for background conversion
                    var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                    // Without a MainWindow the files for other tabs are not queued, but they are
                    // still counted below.
                    if (mainWindow != null)
                    {
                        // Files are handed over for the other tab to process. This tab keeps its
                        // own view.
                        mainWindow.QueueFilesForTab(tabName, tabFiles);
                    }
                    
                    // Track the non-document tab that received the most files
                    if (tabFiles.Count > busiestTabFileCount)
                    {
                        // Ties keep the first tab reached in the dictionary's enumeration order.
                        busiestTabFileCount = tabFiles.Count;
                        busiestTab = tabName;
                    }
                }
                
                // Process DocumentConversion files normally
                if (routedFiles.TryGetValue("DocumentConversion", out var documentFiles) && documentFiles.Count > 0)
                {
                    // The local documentFiles here is the routed path list, which hides the field
                    // of the same name in this block. LoadFiles adds the paths to the real
                    // collection.
                    LoadFiles(documentFiles.ToArray());
                }
                else if (busiestTab != null)
                {
                    // Switch to the non-document tab with the most files
                    var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                    if (mainWindow != null)
                    {
                        // The view switches only when nothing was meant for this tab, so a mixed
                        // drop stays on the document tab.
                        mainWindow.SwitchToTab(busiestTab);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the browse dialog when the drop area is clicked and no conversion is running.
        /// </summary>
        private void DropArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The click does nothing during a conversion, matching the drag handlers.
            if (isConverting) return;
            
            // Check if single file mode and we already have files
            if (documentFiles.Count > 1) return;
            
            // The dialog is modal and runs on the UI thread.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Exclude image extensions from document conversion tab
            var documentOnlyExtensions = supportedExtensions.Where(ext => !ImageInputExtensions.Contains(ext)).ToList();
            // Builds a pattern such as "*.doc;*.docx;...". Image extensions are left out, so
            // images reach this tab only by drop or by a direct LoadFiles call.
            string filter = string.Join(";", documentOnlyExtensions.Select(ext => "*" + ext));
            // The label part of the filter is translated and the pattern is inserted through its
            // {0} placeholder, so a translation must keep both the "|" and the placeholder.
            openFileDialog.Filter = string.Format(T("Document Files|{0}"), filter);
            openFileDialog.Multiselect = true;

            // ShowDialog returns a nullable bool, and only an explicit true means the user
            // confirmed.
            if (openFileDialog.ShowDialog() == true)
            {
                // Multiselect allows several files at once. LoadFiles applies the license and
                // extension checks.
                LoadFiles(openFileDialog.FileNames);
            }
        }

        /// <summary>
        /// Adds paths to documentFiles and refreshes the view. It disables the drop area for half a
        /// second, enforces the single-file limit for the free license, skips missing, unsupported
        /// and already loaded paths, selects the last added file, refilters formats, recomputes the
        /// button state, and may start a conversion straight away.
        /// </summary>
        public void LoadFiles(string[] filePaths)
        {
            // Disable drop area for 0.5 seconds before re-enabling
            var dropAreaControl = this.FindName("DropArea") as System.Windows.UIElement;
            // Disabling the drop area blocks a repeated drop or click while this load is being
            // processed.
            if (dropAreaControl != null)
            {
                dropAreaControl.IsEnabled = false;
            }
            
            // The timer re-enables the drop area 0.5 seconds after it is started. It is started on
            // both exits of this method: the license branch and the end.
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(0.5);
            // Tick runs on the UI thread, so touching the control here needs no marshalling.
            timer.Tick += (sender, e) =>
            {
                if (dropAreaControl != null)
                {
                    dropAreaControl.IsEnabled = true;
                }
                // Stopping inside the first tick makes the timer fire only once.
                timer.Stop();
            };

            // Check license before loading multiple files
            if (LicenseGuard.IsFree && (documentFiles.Count + filePaths.Length) > 1)
            {
                // The check counts files already loaded, so one loaded file plus one new path
                // gives 2. The popup is then shown and nothing is added.
                ShowMultiFileConversionPopup();
                timer.Start();
                return;
            }
                        
            // Collects only unsupported file names. Paths that no longer exist are skipped without
            // any message.
            var unsupportedFiles = new List<string>();
            int successCount = 0;
            DocumentFileItem? lastFile = null;
            // Each path is handled independently, so one bad path does not stop the rest of the
            // load.
            foreach (var filePath in filePaths)
            {
                // Missing paths are dropped silently and are not counted as unsupported.
                if (File.Exists(filePath))
                {
                    // Lowercased to match the lowercase entries in supportedExtensions. The stored
                    // FileExtension keeps this form.
                    var extension = Path.GetExtension(filePath).ToLower();
                    // The check uses the full supported list, including images, even though the
                    // browse filter leaves images out.
                    if (!supportedExtensions.Contains(extension))
                    {
                        unsupportedFiles.Add(Path.GetFileName(filePath));
                        continue;
                    }
                    
                    // Check if file is already loaded
                    if (documentFiles.Any(f => f.FilePath == filePath))
                        continue;
                        
                    // Counts newly added files only. Duplicates and rejects do not affect the
                    // selection and messages below.
                    successCount++;
                    // The original size is captured at load time and later shown and stored in the
                    // conversion history.
                    var fileSize = new FileInfo(filePath).Length;
                    
                    // Add to file list
                    var fileItem = new DocumentFileItem
                    {
                        FileName = Path.GetFileName(filePath),
                        FilePath = filePath,
                        FileExtension = extension,
                        OriginalSize = fileSize,
                        IsProcessed = false,
                        NewSize = "-"
                    };
                    // Adding to the bound collection makes the new row appear in lvDocumentFiles
                    // at once.
                    documentFiles.Add(fileItem);
                    lastFile = fileItem;
                }
            }

            // Only a load that added something changes the selection and the drop-area text.
            if (successCount > 0 && lastFile != null)
            {
                // Selecting the last added file fires lvDocumentFiles_SelectionChanged, which
                // refilters formats for that file's extension.
                var index = documentFiles.IndexOf(lastFile);
                if (index >= 0)
                {
                    lvDocumentFiles.SelectedIndex = index;
                }
                // Updates the info line even if the selection event did not run, for example when
                // the list is hidden.
                UpdateFileInfoDisplay(lastFile);
                
                // Display drag and drop text as this is a successful load
                if (txtDropArea.Visibility == Visibility.Visible)
                {
                    // With exactly one file the name is shown. With more, only the count is shown.
                    if (documentFiles.Count == 1)
                    {
                        var fileName = lastFile.FileName;
                        // These status texts are built directly, without going through T.
                        var loadedMessage = "Loaded: " + fileName;
                        DropZoneTransitionHelper.ShowText(txtDropArea, loadedMessage);
                        SetStatus(loadedMessage);
                    }
                    else
                    {
                        // The drop area and the status bar use slightly different wording for the
                        // same count.
                        var countMessage = $"{documentFiles.Count} document files loaded";
                        var statusMessage = $"{documentFiles.Count} documents loaded";
                        DropZoneTransitionHelper.ShowText(txtDropArea, countMessage);
                        SetStatus(statusMessage);
                    }
                }
            }
            
            // Refreshed after all additions so the list-or-preview choice, the button state and
            // the format filter see the final collection.
            UpdateFileListVisibility();
            UpdateTargetFormats();
            
            // Show warning for unsupported files
            if (unsupportedFiles.Count > 0)
            {
                // One skipped file is named. Several are summarised by count, for example "3 files
                // had unsupported formats and were skipped."
                var message = unsupportedFiles.Count == 1
                    ? "The file " + unsupportedFiles[0] + " has an unsupported format and was skipped."
                    : $"{unsupportedFiles.Count} files had unsupported formats and were skipped.";
                SetStatus(message);
            }
            
            // Recomputes the convert button with the same-format rule. It must run after
            // UpdateFileListVisibility, which enables the button whenever any file exists.
            CbToFormat_SelectionChanged(null, null);

            // Auto-convert if enabled and files are loaded
            var autoConvert = UserSettings.LoadSettings().AutoConvertOnDrop;
            // The setting is read fresh on each load. Auto-convert also runs when this call added
            // nothing but files were already loaded.
            if (autoConvert && documentFiles.Count > 0)
            {
                // Calls the click handler directly. Being async void, it returns at its first
                // await and the rest of this method continues.
                btnConvert_Click(null, null);
            }
            
            // Re-enable drop area after a short delay
            timer.Start();
        }
        
        /// <summary>
        /// Shows the modal notice about the multi-file restriction, with Close and Upgrade buttons.
        /// Any exception, such as a missing style resource, is swallowed so that LoadFiles can
        /// still return normally.
        /// </summary>
        private void ShowMultiFileConversionPopup()
        {
            try
            {
                // The popup is owned by the hosting window, so it centres over it and stays in
                // front of it.
                var parentWindow = Window.GetWindow(this);
                // The window starts fully transparent and borderless. The Loaded handler below
                // fades it in, so it never appears at full opacity before animating.
                var popupWindow = new Window
                {
                    Owner = parentWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Topmost = false
                };
                
                                var mainGrid = new Grid
                {
                    Margin = new Thickness(20)
                };
                
                // FindResource throws when a key is missing. That exception ends up in the empty
                // catch, and no popup is shown.
                var border = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };
                
                var contentStack = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };
                
                
                var titleText = new TextBlock
                {
                    Text = T("Multi–file conversion is only available with Basic or Pro license."),
                    Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                contentStack.Children.Add(titleText);

                // Create button panel for side-by-side buttons
                var buttonPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                
                
                // Create Close button
                var closeButton = new Button
                {
                    Content = T("Close"),
                    Style = (Style)System.Windows.Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                
                closeButton.Click += (s, e) =>
                {
                    // The 150 ms fade runs to completion before Close, so the popup disappears
                    // smoothly instead of vanishing.
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    // Close is called from the animation's Completed event rather than right after
                    // BeginAnimation.
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };
                
                // Create Upgrade button
                var upgradeButton = new Button
                {
                    Content = T("Upgrade"),
                    Style = (Style)System.Windows.Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                
                upgradeButton.Click += (s, e) =>
                {
                    // The helper receives the popup and the host window and fades the popup before
                    // the upgrade step.
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");
                };
                
                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                contentStack.Children.Add(buttonPanel);
                
                // Set stack panel as border child
                border.Child = contentStack;
                
                // Add border to grid
                mainGrid.Children.Add(border);
                
                // Set grid as popup window content
                popupWindow.Content = mainGrid;
                
                // Create and start scale animation similar to scrollbar style effects
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                // Scaling from 0.9 to 1 around the centre gives a zoom-in effect without moving
                // the popup.
                mainGrid.RenderTransform = scaleTransform;
                mainGrid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                
                // Apply animations when window loads
                popupWindow.Loaded += (s, e) =>
                {
                    // Both animations last 200 ms so the fade and the zoom finish together.
                    var opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                    
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };
                
                // ShowDialog blocks until the popup closes, so LoadFiles continues only after the
                // user dismisses it.
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Shows the file list when more than one file is loaded, and the single-file preview
        /// otherwise. It also enables both convert buttons whenever any file exists.
        /// </summary>
        private void UpdateFileListVisibility()
        {
            // A single file uses the preview area. Only two or more files switch to the table.
            if (documentFiles.Count > 1)
            {
                previewContent.Visibility = Visibility.Collapsed;
                lvDocumentFiles.Visibility = Visibility.Visible;
                
                // Remove padding when showing file list for maximum table space
                DropArea.Padding = new Thickness(0);
                
                // Auto-resize columns when showing file list
                AutoResizeColumns();
            }
            else
            {
                previewContent.Visibility = Visibility.Visible;
                lvDocumentFiles.Visibility = Visibility.Collapsed;
                
                // Add padding when showing drop area for better spacing
                DropArea.Padding = isCompactMode ? new Thickness(0) : new Thickness(16);
            }
            
            // This ignores the same-format rule, so callers that need that rule run
            // CbToFormat_SelectionChanged afterwards, as LoadFiles does.
            btnConvert.IsEnabled = documentFiles.Count > 0;
            // The compact button follows the same count-based rule.
            CompactButtonPanel.IsEnabled = documentFiles.Count > 0;
        }

        /// <summary>
        /// Sizes the two list columns: a fixed 75-pixel size column, with the name column taking
        /// the remaining width.
        /// </summary>
        private void AutoResizeColumns()
        {
            // Use Dispatcher to ensure UI is updated before measuring
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The work is deferred to Loaded priority so the list has been laid out and
                // DropArea.ActualWidth is current. Fewer than two columns means there is nothing
                // to size.
                if (lvDocumentFiles.View is GridView gridView && gridView.Columns.Count >= 2)
                {
                    // File size column - fixed width
                    var sizeColumnWidth = 75;
                    // The size column is the second column, index 1, and gets a fixed width.
                    gridView.Columns[1].Width = sizeColumnWidth;
                    
                    // File name column - fill remaining space
                    var availableWidth = DropArea.ActualWidth > 0 ? DropArea.ActualWidth : 400;
                    // Example: a 400-pixel drop area gives 400 - 75 - 10 = 315 for the name
                    // column. A width of 0 is treated as 400.
                    var nameColumnWidth = availableWidth - sizeColumnWidth - 10; // 10 for margins
                    // Widths of 100 or less leave the name column's current width in place, so a
                    // very narrow layout does not make it unreadable.
                    if (nameColumnWidth > 100)
                    {
                        gridView.Columns[0].Width = nameColumnWidth;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Follows the user's row choice: it updates the info line and the drop text, refilters
        /// formats for that file and recomputes the button. A cleared selection is ignored.
        /// </summary>
        private void lvDocumentFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Handle selection in drop area mode
            if (lvDocumentFiles.SelectedItem is DocumentFileItem selectedFile)
            {
                // Recorded along with the other selection-dependent updates.
                selectedIndex = lvDocumentFiles.SelectedIndex;
                UpdateFileInfoDisplay(selectedFile);
                DropZoneTransitionHelper.ShowText(txtDropArea, "Selected: " + selectedFile.FileName);
                // The format list must be refiltered before the button check below, which compares
                // against the newly chosen format.
                UpdateTargetFormats();

                // Update convert button state based on selected file
                CbToFormat_SelectionChanged(null, null);
            }
        }

        /// <summary>
        /// Removes the selected file from the context-menu action, then either selects the first
        /// remaining file or resets the view when none are left.
        /// </summary>
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            if (lvDocumentFiles.SelectedItem is DocumentFileItem selectedFile)
            {
                // Removal clears the selection, which the selection handler ignores. The follow-up
                // steps below do the refresh instead.
                documentFiles.Remove(selectedFile);
                UpdateFileListVisibility();
                UpdateTargetFormats();
                
                // Update selection and UI after removal
                if (documentFiles.Count > 0)
                {
                    // Selecting index 0 fires the selection handler again, which refilters formats
                    // for the new file.
                    lvDocumentFiles.SelectedIndex = 0;
                    UpdateFileInfoDisplay(documentFiles[0]);
                }
                else
                {
                    ResetUI();
                }

                // selectedFile still holds the removed item, so its name is available for the
                // message.
                SetStatus("Removed file: " + selectedFile.FileName);
            }
        }

        /// <summary>
        /// Clears every file through ResetUI, then restores the placeholder info line, which
        /// ResetUI does not touch.
        /// </summary>
        private void RemoveAllFiles_Click(object sender, RoutedEventArgs e)
        {
            // ResetUI empties documentFiles, so the placeholder text below refers to an empty
            // list.
            ResetUI();
            txtFileInfo.Text = T("File: --- | Current Size: --- ➡️ New Size: ---");
            SetStatus(T("Removed all files"));
        }

        /// <summary>
        /// Same as RemoveFile_Click when a row is selected. Without a selection it clears the whole
        /// view, which covers a right-click on the single-file preview.
        /// </summary>
        private void RemoveRightClick(object sender, RoutedEventArgs e)
        {
            // Remove the selected file when right-clicking on preview
            if (lvDocumentFiles.SelectedItem is DocumentFileItem selectedFile)
            {
                // The same removal sequence as RemoveFile_Click.
                documentFiles.Remove(selectedFile);
                UpdateFileListVisibility();
                UpdateTargetFormats();
                
                // Update selection and UI after removal
                if (documentFiles.Count > 0)
                {
                    lvDocumentFiles.SelectedIndex = 0;
                    UpdateFileInfoDisplay(documentFiles[0]);
                }
                else
                {
                    ResetUI();
                }
                
                SetStatus("Removed file: " + selectedFile.FileName);
            }
            else
            {
                // With no selected row, the right-click clears all files instead.
                ResetUI();
                SetStatus(T("Document cleared."));
            }
        }

        /// <summary>
        /// Writes "name | current size ➡️ new size" to the info line. The new size stays "---"
        /// until a conversion marks the file processed.
        /// </summary>
        private void UpdateFileInfoDisplay(DocumentFileItem file)
        {
            if (file != null)
            {
                // A processed file with a null NewSize shows an empty new-size field rather than
                // "---".
                var fileSize = file.IsProcessed ? (file.NewSize ?? "") : "---";
                txtFileInfo.Text = $"{file.FileName} | {file.FileSize} ➡️ {fileSize}";
            }
            else
            {
                txtFileInfo.Text = T("File: --- | Current Size: --- ➡️ New Size: ---");
            }
        }

        /// <summary>
        /// Turns a byte count into a one-decimal size in binary units. For example, 1536 gives "1.5
        /// KB", 5242880 gives "5.0 MB", and anything under 1024 bytes is still shown in KB, such as
        /// 512 giving "0.5 KB".
        /// </summary>
        private string FormatBytes(long bytes)
        {
            // Each step divides by 1024, and the decimal separator follows the current culture.
            var kb = bytes / 1024.0;
            if (kb < 1024) return $"{kb:F1} KB";
            var mb = kb / 1024.0;
            if (mb < 1024) return $"{mb:F1} MB";
            var gb = mb / 1024.0;
            return $"{gb:F1} GB";
        }


        /// <summary>
        /// Applies a user tick immediately to conversionOptions and saves it. The guard flag skips
        /// the change when SyncQuickOptionToggles set the checkbox.
        /// </summary>
        private void chkReplaceOriginal_Checked(object sender, RoutedEventArgs e)
        {
            // Muted during programmatic syncs, and before options exist.
            if (isUpdatingQuickOptions || conversionOptions == null)
            {
                return;
            }

            // The option object is updated first, so the saved value matches what the next
            // conversion uses.
            conversionOptions.ReplaceOriginal = true;
            PersistReplaceOriginalPreference();
        }

        /// <summary>
        /// The mirror of the Checked handler, for clearing the option.
        /// </summary>
        private void chkReplaceOriginal_Unchecked(object sender, RoutedEventArgs e)
        {
            if (isUpdatingQuickOptions || conversionOptions == null)
            {
                return;
            }

            conversionOptions.ReplaceOriginal = false;
            PersistReplaceOriginalPreference();
        }

        /// <summary>
        /// Gets a unique output filepath to increment new files, when the file name already exists
        /// </summary>
        /// <param name="desiredPath"></param>
        /// <returns></returns>
        private string GetUniqueOutputPath(string desiredPath)
        {
            // Splits the wanted path once, so each candidate keeps the original folder, base name
            // and extension.
            var directory = System.IO.Path.GetDirectoryName(desiredPath);
            var fileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(desiredPath);
            var extension = System.IO.Path.GetExtension(desiredPath);

            // Numbering starts at 1, so the first alternative is "name_1.ext".
            int counter = 1;
            string output = desiredPath;

            // Example: if "report.pdf" exists, "report_1.pdf" is tried, then "report_2.pdf". The
            // suffix always goes onto the original base name, so names never become
            // "report_1_2.pdf".
            while (File.Exists(output))
            {
                // Only existing files are checked, so a directory with the candidate name does not
                // count as a clash.
                output = System.IO.Path.Combine(directory, $"{fileNameWithoutExt}_{counter}{extension}");
                counter++;
            }

            return output;
        }

        /// <summary>
        /// Gets a safe output path, either next to the source or user-chosen
        /// </summary>
        /// <param name="originalPath"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private SaveLocationResult GetSafeOutputPath(string originalPath, string fileName)
        {
            // Delegates to the themed save dialog. Callers read WasCancelled, IsSuccess and Path
            // from the result.
            return ThemedSaveLocationDialog.GetSafeOutputPath(originalPath, fileName);
        }

        
        /// <summary>
        /// Animates the button to show the cancel state with a fade transition.
        /// </summary>
        /// <param name="button">Button to animate</param>
        /// <param name="cancelText">Cancel text to display</param>
        private void AnimateButtonToCancel(Button? button, string cancelText)
        {
            // Turns a convert button into its Cancel look. A null button is ignored.
            if (button == null) return;
            
            // The cancel colour comes from the application resources when CancelButtonBrush is a
            // SolidColorBrush.
            var cancelBrushResource = System.Windows.Application.Current.Resources["CancelButtonBrush"] as System.Windows.Media.SolidColorBrush;
            // A fixed fallback colour is used when the resource is missing or is not a solid
            // brush.
            var cancelColor = cancelBrushResource?.Color ?? System.Windows.Media.Color.FromRgb(84, 110, 122);
            // A new unfrozen brush is set as a local value, because a frozen brush from a style
            // cannot be animated.
            var buttonBrush = new System.Windows.Media.SolidColorBrush();
            // The brush must be assigned before animating, so the animation is visible on the
            // button.
            button.Background = buttonBrush;
            var fadeAnimation = new System.Windows.Media.Animation.ColorAnimation
            {
                To = cancelColor,
                Duration = TimeSpan.FromMilliseconds(300)
            };

            // The colour fades over 300 ms.
            buttonBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, fadeAnimation);
            // The text changes at once, while the colour is still fading.
            button.Content = cancelText;
        }
        
        /// <summary>
        /// Resets the convert button to its original state with a smooth transition animation.
        /// </summary>
        private async Task ResetButtonAnimated(Button? button, System.Windows.Media.Brush originalBackground, string originalText)
        {
            // Fades a button back from the Cancel look, then removes the local background and
            // restores the saved text. A null button is skipped.
            if (button == null) return;
            
            // A saved background that is not a solid colour is faded toward Transparent before
            // being cleared.
            var originalColor = (originalBackground as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Transparent;
            
            // Get the current background brush (should be the button's local brush)
            var buttonBrush = button.Background as System.Windows.Media.SolidColorBrush;
            
            if (buttonBrush != null)
            {
                // Frozen brushes cannot be animated, so a clone replaces the button's background
                // first.
                var animBrush = buttonBrush.IsFrozen ? buttonBrush.Clone() : buttonBrush;
                button.Background = animBrush;

                // Start color transition back to original
                var returnAnimation = new System.Windows.Media.Animation.ColorAnimation
                {
                    To = originalColor,
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                // The return fade also lasts 300 ms, matching the delay below.
                animBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, returnAnimation);
            }
            // Waits for the fade to finish before clearing the value, so the colour does not jump.
            await Task.Delay(300);
            // Clearing the local value brings back the style or XAML background instead of keeping
            // the animated brush.
            button.ClearValue(Button.BackgroundProperty);
            button.Content = originalText;
        }
        
        /// <summary>
        /// Animates the convert button to cancel state while conversion is running.
        /// </summary>
        private void AnimateConversionButtonToCancel()
        {
            // Both buttons are animated whichever layout is visible, so switching modes mid-run
            // still shows Cancel.
            AnimateButtonToCancel(btnConvert, T("Cancel"));
            AnimateButtonToCancel(CompactButtonPanel, T("Cancel"));
        }
        
        /// <summary>
        /// Resets the convert button to its original state after conversion completes or is cancelled.
        /// </summary>
        private async Task ResetConversionButtonAnimated()
        {
            // The two resets run one after the other, so restoring both buttons takes about 600
            // ms.
            await ResetButtonAnimated(btnConvert, _originalConvertButtonBackground, _originalConvertButtonText);
            await ResetButtonAnimated(CompactButtonPanel, _originalCompactConvertButtonBackground, _originalCompactConvertButtonText);
        }

        /// <summary>
        /// Starts a conversion run or cancels the one in progress. It validates the target and the
        /// save options, switches the button to Cancel, runs either a combined image batch or the
        /// per-file loop, reports the result, restores the UI in finally, and finally offers the
        /// error report.
        /// </summary>
        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            // A live token source means a run is in progress, so this click is treated as Cancel.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                SetStatus(T("Cancelling conversion..."));
                return; // Just cancel, don't reset yet - let the conversion loop finish
            }
            
            // Also protects the auto-convert call from LoadFiles when no file was loaded.
            if (documentFiles.Count == 0)
            {
                SetStatus(T("No document files to convert."));
                return;
            }

            // The target is normalised to trimmed lowercase, for example "PDF" becomes "pdf".
            // "Extract Images" becomes "extract images" and is still recognised.
            var toFormat = (cbToFormat.SelectedItem as string)?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(toFormat))
            {
                SetStatus(T("Select a target format."));
                return;
            }

            // The snapshot is iterated because successful files are removed from documentFiles
            // during the run.
            var filesSnapshot = documentFiles.ToList();

            if (conversionOptions != null)
            {
                // The visible checkbox is taken as the final word on replace-original for this
                // run, and it is saved.
                conversionOptions.ReplaceOriginal = chkReplaceOriginal.IsChecked == true;
                PersistReplaceOriginalPreference();

                // Ensure custom save directory is selected if enabled
                if (conversionOptions.UseCustomSaveDirectory && string.IsNullOrWhiteSpace(conversionOptions.CustomSaveDirectory))
                {
                    SetStatus(T("Please select a custom save directory in Options before converting."));
                    return;
                }
                
                // Validate custom save directory is accessible if enabled
                if (conversionOptions.UseCustomSaveDirectory)
                {
                    try
                    {
                        // CreateDirectory succeeds when the folder already exists. A failure stops
                        // the run before any file is touched.
                        Directory.CreateDirectory(conversionOptions.CustomSaveDirectory);
                    }
                    catch (Exception dirEx)
                    {
                        SetStatus(T("Cannot access custom save directory: {0}", dirEx.Message));
                        return;
                    }
                }
            }
            
            // Set converting flag and set up UI state
            isConverting = true;
            // Created before the first await, so a click during the run reaches the cancel branch
            // above.
            _cancellationTokenSource = new CancellationTokenSource();
            
            // Animate button to cancel state
            AnimateConversionButtonToCancel();

            // Disable ListView during conversion
            lvDocumentFiles.IsEnabled = false;

            // The file count at the start is the denominator for every progress figure.
            var totalFiles = documentFiles.Count;
            int successCount = 0;
            int repairedCount = 0;
            // Each failure records the file name, the error text, the source path, the target and
            // a detected-format slot. BugReportHelper receives the list.
            var conversionErrors = new List<(string fileName, string error, string filePath, string toFormat, string detectedFormat)>();
            var saveLocationCancelled = false;
            var combinedImages = false;
            var wasCancelled = false;

            // Everything from here runs inside try, so the finally block restores the UI even
            // after an exception.
            try
            {
                // Two or more images going to PDF or HTML are merged into one output instead of
                // being converted one by one.
                if (ShouldCombineImages(toFormat, filesSnapshot))
                {
                    combinedImages = true;
                    // Reports the image count and the uppercase target before the merge starts.
                    SetStatus($"Combining {filesSnapshot.Count} images into a single {toFormat.ToUpperInvariant()} file...");

                    // The batch is given no cancellation token. Only cancelling the save dialog
                    // stops it early.
                    var imageBatchOutcome = await ProcessImageBatchAsync(filesSnapshot, toFormat);
                    if (imageBatchOutcome.cancelComplete)
                    {
                        // A cancelled save dialog leaves all files loaded, because ResetUI is
                        // skipped later.
                        saveLocationCancelled = true;
                    }
                    else if (imageBatchOutcome.success)
                    {
                        // One merged output counts as success for every image in the snapshot.
                        successCount = filesSnapshot.Count;
                        foreach (var handled in filesSnapshot)
                        {
                            documentFiles.Remove(handled);
                        }
                    }
                    else
                    {
                        // A failed merge is reported as one entry covering all images.
                        conversionErrors.Add(("Image batch", imageBatchOutcome.error, "Multiple Images", toFormat, null));
                    }
                }

                // The per-file loop runs only when the images were not merged.
                if (!combinedImages)
                {
                    // Iterates a copy, so removing items from the live list cannot disturb the
                    // loop.
                    foreach (var file in filesSnapshot.ToList())
                    {
                        // Checked before each file. A cancel during a file also reaches that
                        // file's conversion through the token.
                        if (_cancellationTokenSource.Token.IsCancellationRequested)
                            break;

                        // Extensions are already lowercase from LoadFiles. This keeps the
                        // comparison safe for files added by other paths.
                        var fromFormat = file.FileExtension.ToLower();

                        // Extraction skips the conversion-support check, which applies only to
                        // real target extensions.
                        if (!IsExtractImagesFormat(toFormat))
                        {
                            var targetExtension = "." + toFormat.ToLower();

                            // Check if conversion is supported
                            if (!DocumentProcessor.IsConversionSupported(fromFormat, targetExtension))
                            {
                                // An unsupported pair is recorded and the file stays in the list,
                                // while the loop moves on to the next file.
                                conversionErrors.Add((file.FileName, $"Conversion from {fromFormat} to {targetExtension} is not supported.", file.FilePath, targetExtension, null));
                                SetStatus($"Conversion from {fromFormat} to {targetExtension} is not supported for {file.FileName}");
                                continue;
                            }
                        }

                        // Progress counts successes only. For example, 4 files with 1 converted
                        // shows 25%, and failed files never raise it.
                        var progress = (int)Math.Round((successCount * 100.0) / totalFiles);
                        SetProgressStatus(T("Converting... {0}%", progress));

                        // Copied so the progress callback uses the count from when this file
                        // started, not a later value.
                        var capturedSuccess = successCount;
                        // Progress<double> is created on the UI thread and posts its callbacks
                        // back there, so SetProgressStatus runs safely.
                        var progressReporter = new System.Progress<double>(pct =>
                        {
                            var normalized = ConversionProgress.NormalizePercent(pct);
                            int overall;
                            // A single file reports its own percentage directly.
                            if (totalFiles == 1)
                            {
                                overall = ConversionProgress.NormalizeRoundedPercent(normalized);
                            }
                            else
                            {
                                // Example: 4 files, 1 done, current file at 50% gives (100 + 50) /
                                // 4 = 37.5, which Math.Round turns into 38.
                                overall = (int)Math.Round((capturedSuccess * 100.0 + normalized) / totalFiles);
                            }

                            SetProgressStatus(T("Converting... {0}%", overall));
                        });

                        // The shared token lets the Cancel click stop a conversion that is already
                        // running.
                        var convertResult = await ProcessDocumentFileAsync(file, toFormat, _cancellationTokenSource.Token, progressReporter);

                        // A cancelled save dialog ends the whole run. The remaining files are not
                        // converted.
                        if (convertResult.cancelComplete)
                        {
                            saveLocationCancelled = true;
                            break;
                        }

                        // Only successes increase the count and leave the list. Failed files stay
                        // for another attempt until ResetUI runs.
                        if (convertResult.success)
                        {
                            successCount++;
                            if (convertResult.inputWasRepaired)
                                repairedCount++;

                            // Removes the row from the live list. The snapshot being iterated is
                            // unaffected.
                            documentFiles.Remove(file);
                        }
                        else if (!string.IsNullOrEmpty(convertResult.error))
                        {
                            // Failures with an empty error text are not recorded.
                            conversionErrors.Add((file.FileName, convertResult.error, file.FilePath, toFormat, null));
                        }

                        // Update progress after conversion
                        var newProgress = (int)Math.Round((successCount * 100.0) / totalFiles);
                        SetProgressStatus(T("Converting... {0}%", newProgress));
                    }
                }

                // The save-dialog cancel takes priority over a token cancel in the status message.
                if (saveLocationCancelled)
                {
                    SetStatus(T("Conversion canceled - no save location selected."));
                }
                else if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
                {
                    SetStatus(T("Conversion canceled."));
                }
                else
                {
                    // Show completion status
                    var status = $"Converted {successCount} of {totalFiles} document files successfully.";
                    // The repaired count comes from the retry orchestrator's InputWasRepaired
                    // flag.
                    if (repairedCount > 0)
                        status += $" ({repairedCount} Repaired)";
                    SetStatus(status);
                }

                // Return to the normal document UI unless the save location was cancelled
                if (!saveLocationCancelled)
                {
                    // ResetUI clears the whole list, including files that failed or were skipped.
                    // Only a save-dialog cancel keeps them loaded.
                    ResetUI();
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception ends the loop. The error is recorded under a placeholder
                // file name.
                SetStatus("Error during conversion: " + ex.Message);
                // The full exception text, with its stack trace, goes into the error report.
                conversionErrors.Add(("Unknown File", ex.ToString(), "", toFormat, null));
            }
            finally
            {
                // Ensure UI is reset regardless of outcome
                isConverting = false;
                // The list is unlocked again even when the run failed.
                lvDocumentFiles.IsEnabled = true;

                // Files remain after an exception or a save-dialog cancel, and the first one is
                // then shown.
                if (documentFiles.Count > 0)
                {
                    lvDocumentFiles.SelectedIndex = 0;
                    UpdateFileInfoDisplay(documentFiles[0]);
                }
                // The count-based enable state is restored after the run.
                btnConvert.IsEnabled = documentFiles.Count > 0;
                // Awaited inside finally, so the button shows Cancel for about 600 ms more after
                // the run ends.
                await ResetConversionButtonAnimated();
                // Read before Dispose, because the token source cannot be used after disposal.
                wasCancelled = _cancellationTokenSource.IsCancellationRequested;
                // Setting the field to null afterwards is what lets the next click start a new
                // run.
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            // Show bug report popup if there were conversion errors
            if (!wasCancelled && conversionErrors.Count > 0)
            {
                // The error report appears only for runs that were not cancelled by the user.
                BugReportHelper.ShowConversionFailurePopup(this, conversionErrors);
            }
        }

        /// <summary>
        /// Decides whether to merge: true only for two or more files, a PDF or HTML target, and
        /// every file an image. For example, three .jpg files to "pdf" merge, while one .jpg or two
        /// .jpg to "txt" do not.
        /// </summary>
        private bool ShouldCombineImages(string toFormat, List<DocumentFileItem> files)
        {
            // A single image takes the normal per-file path.
            if (files == null || files.Count < 2)
            {
                return false;
            }

            // The target is compared case-insensitively, although btnConvert_Click already
            // lowercases it.
            var targetIsPdf = string.Equals(toFormat, "pdf", StringComparison.OrdinalIgnoreCase);
            var targetIsHtml = string.Equals(toFormat, "html", StringComparison.OrdinalIgnoreCase);

            if (!targetIsPdf && !targetIsHtml)
            {
                return false;
            }

            // One non-image file disables merging for the whole batch.
            return files.All(f => IsImageInput(f.FileExtension));
        }

        /// <summary>
        /// Merges the images into one file. It returns success, a save-dialog-cancel flag, the
        /// output path and an error text, and records one history entry for the batch.
        /// </summary>
        private async Task<(bool success, bool cancelComplete, string outputPath, string error)> ProcessImageBatchAsync(List<DocumentFileItem> imageFiles, string toFormat)
        {
            try
            {
                // Returns an error for a null or empty list instead of throwing.
                if (imageFiles == null || imageFiles.Count == 0)
                {
                    return (false, false, string.Empty, "No files to process.");
                }

                // The target extension is built from the lowercase format name, for example
                // ".pdf".
                var targetExtension = "." + toFormat.ToLowerInvariant();
                // The output goes next to the first image, or to My Documents if that path has no
                // folder part.
                var baseDirectory = Path.GetDirectoryName(imageFiles[0].FilePath);
                if (string.IsNullOrWhiteSpace(baseDirectory))
                {
                    baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }

                // Example: "scan1.png" and "scan2.png" become "scan1_combined.pdf".
                var baseName = Path.GetFileNameWithoutExtension(imageFiles[0].FileName);
                if (string.IsNullOrWhiteSpace(baseName))
                {
                    baseName = "Images";
                }

                // Only a real batch of two or more gets the "_combined" suffix.
                if (imageFiles.Count > 1)
                {
                    baseName += "_combined";
                }

                var outputName = baseName + targetExtension;

                // Order of choice: a custom folder wins, then replace-original writes beside the
                // first image, and otherwise the user picks through the save dialog.
                bool useCustomDir = conversionOptions != null && conversionOptions.UseCustomSaveDirectory && !string.IsNullOrWhiteSpace(conversionOptions.CustomSaveDirectory);
                bool replaceOriginal = conversionOptions != null && conversionOptions.ReplaceOriginal;
                string outputPath;

                // The folder is created here too, because this method can be reached without the
                // checks in btnConvert_Click.
                if (useCustomDir)
                {
                    try
                    {
                        Directory.CreateDirectory(conversionOptions.CustomSaveDirectory);
                    }
                    catch (Exception dirEx)
                    {
                        return (false, false, string.Empty, "Unable to use custom save directory: " + dirEx.Message);
                    }

                    outputPath = Path.Combine(conversionOptions.CustomSaveDirectory, outputName);
                }
                else if (replaceOriginal)
                {
                    // In this path replace-original only selects the source folder. The source
                    // images are not deleted here.
                    outputPath = Path.Combine(baseDirectory, outputName);
                }
                else
                {
                    // The dialog receives the folder and the proposed file name. A cancel returns
                    // the cancelComplete flag to the caller.
                    var saveLocation = GetSafeOutputPath(baseDirectory, outputName);
                    if (saveLocation.WasCancelled)
                    {
                        // Both flags false except cancelComplete, so the caller stops without
                        // recording an error.
                        return (false, true, string.Empty, string.Empty);
                    }

                    if (!saveLocation.IsSuccess)
                    {
                        return (false, false, string.Empty, "Unable to resolve save location.");
                    }

                    outputPath = saveLocation.Path;
                }

                // Any chosen path is made unique, so an existing file is never overwritten.
                outputPath = GetUniqueOutputPath(outputPath);

                // The images are passed in list order, with no progress reporter and a token that
                // cannot be cancelled.
                var (success, error) = await DocumentProcessor.CombineImagesAsync(
                    imageFiles.Select(f => f.FilePath).ToArray(),
                    outputPath,
                    conversionOptions,
                    null,
                    CancellationToken.None);

                // Success also requires the output file to exist, so a false success report still
                // counts as a failure.
                if (!success || !File.Exists(outputPath))
                {
                    return (false, false, string.Empty, error ?? "Image conversion failed.");
                }

                // History records the summed input sizes against the size of the single merged
                // output.
                var totalOriginalSize = imageFiles.Sum(f => f.OriginalSize);
                var newSize = new FileInfo(outputPath).Length;

                // One history item stands for the whole batch and records the first image as its
                // source.
                Selmelia.Utilities.ConversionHistory.AddHistoryItem(new Selmelia.Utilities.ConversionHistoryItem
                {
                    FileName = $"{imageFiles.Count} images",
                    OriginalPath = imageFiles[0].FilePath,
                    OutputPath = outputPath,
                    OriginalSize = totalOriginalSize,
                    NewSize = newSize,
                    TimeStamp = DateTime.Now,
                    ConversionType = "Document",
                    FromFormat = "IMAGES",
                    ToFormat = toFormat.ToUpperInvariant(),
                    WasReplaced = false,
                    Status = "Success"
                });

                return (true, false, outputPath, string.Empty);
            }
            catch (Exception ex)
            {
                return (false, false, string.Empty, "Error while combining images: " + ex.Message);
            }
        }

        /// <summary>
        /// Converts one file, or extracts its images. It resolves the output path, checks that the
        /// folder is writable, prepares the optional image folder, runs the retry orchestrator,
        /// records history, may show the upgrade prompt, and deletes the original when replacing.
        /// </summary>
        private async Task<(bool success, bool cancelComplete, string error, bool inputWasRepaired)> ProcessDocumentFileAsync(DocumentFileItem file, string toFormat, CancellationToken cancellationToken, IProgress<double> progress = null)
        {
            try
            {
                // An early cancel check avoids opening a save dialog for a run that was already
                // cancelled.
                if (cancellationToken.IsCancellationRequested)
                    return (false, false, "Conversion cancelled.", false);

                // Extraction writes next to the source, unless a custom folder is set and
                // replace-original is off.
                if (IsExtractImagesFormat(toFormat))
                {
                    // The default extraction folder is the source file's own folder.
                    var extractDirectory = Path.GetDirectoryName(file.FilePath);
                    if (conversionOptions != null)
                    {
                        var replaceOriginalExtract = conversionOptions.ReplaceOriginal;
                        var useCustomExtractDirectory = conversionOptions.UseCustomSaveDirectory && !string.IsNullOrWhiteSpace(conversionOptions.CustomSaveDirectory);
                        // With replace-original on, the custom folder is ignored for extraction.
                        if (!replaceOriginalExtract && useCustomExtractDirectory)
                        {
                            extractDirectory = conversionOptions.CustomSaveDirectory;
                        }
                    }

                    // The token and the progress reporter are passed on, so extraction can be
                    // cancelled and can show progress.
                    var extractResult = await DocumentProcessor.ExtractImagesFromDocumentAsync(
                        file.FilePath,
                        extractDirectory,
                        conversionOptions,
                        progress,
                        cancellationToken);

                    if (extractResult.success)
                    {
                        // Extraction produces several image files, so the new size is shown as
                        // "N/A" and stored as 0 in history.
                        file.NewSize = "N/A";
                        file.IsProcessed = true;
                        UpdateFileInfoDisplay(file);

                        Selmelia.Utilities.ConversionHistory.AddHistoryItem(new Selmelia.Utilities.ConversionHistoryItem
                        {
                            FileName = file.FileName,
                            OriginalPath = file.FilePath,
                            OutputPath = extractResult.outputPath,
                            OriginalSize = file.OriginalSize,
                            NewSize = 0,
                            TimeStamp = DateTime.Now,
                            ConversionType = "Images Extraction",
                            FromFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                            ToFormat = "IMAGES",
                            WasReplaced = false,
                            Status = "Success"
                        });

                        return (true, false, string.Empty, false);
                    }

                    // The error returned by extraction is used as-is, with a generic text when it
                    // is null.
                    return (false, false, extractResult.error ?? "Image extraction failed.", false);
                }

                // For example, "docx" becomes ".docx".
                var targetExtension = "." + toFormat.ToLower();
                string outputPath;
                // Order of choice here: replace-original wins, then a custom folder, and otherwise
                // the save dialog.
                bool replaceOriginal = conversionOptions.ReplaceOriginal;
                bool useCustomDirectory = conversionOptions.UseCustomSaveDirectory;

                if (replaceOriginal)
                {
                    // Replace mode writes beside the source with the new extension, for example
                    // "a.docx" to "a.pdf".
                    outputPath = Path.ChangeExtension(file.FilePath, targetExtension);
                }
                else if (useCustomDirectory && !string.IsNullOrEmpty(conversionOptions.CustomSaveDirectory))
                {
                    // The custom folder is created on demand. A failure becomes an error result
                    // instead of an exception.
                    try
                    {
                        Directory.CreateDirectory(conversionOptions.CustomSaveDirectory);
                    }
                    catch (Exception dirEx)
                    {
                        return (false, false, "Custom save directory unavailable: " + dirEx.Message, false);
                    }

                    // The output keeps the source base name and takes the new extension.
                    var outFile = Path.GetFileNameWithoutExtension(file.FilePath) + targetExtension;
                    outputPath = Path.Combine(conversionOptions.CustomSaveDirectory, outFile);
                }
                else
                {
                    var outDir = Path.GetDirectoryName(file.FilePath);
                    var outName = Path.GetFileNameWithoutExtension(file.FilePath) + targetExtension;
                    // A cancel in the dialog returns cancelComplete, which ends the whole run in
                    // btnConvert_Click.
                    var saveLocation = GetSafeOutputPath(outDir, outName);
                    if (saveLocation.WasCancelled)
                    {
                        return (false, true, string.Empty, false);
                    }

                    if (!saveLocation.IsSuccess)
                    {
                        return (false, false, "Unable to resolve a writable save location.", false);
                    }

                    outputPath = saveLocation.Path;
                }

                // If the target name is taken, a numeric suffix is added, so replace mode also
                // avoids clobbering an existing file of the target type.
                outputPath = GetUniqueOutputPath(outputPath);

                // The writability probe runs before the conversion, so a permission problem is
                // reported at once instead of after a long run.
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir))
                {
                    try
                    {
                        if (!Directory.Exists(outputDir))
                        {
                            Directory.CreateDirectory(outputDir);
                        }

                        // The probe file name is made unique with a GUID, and the empty file is
                        // deleted straight after writing.
                        var testFile = Path.Combine(outputDir, ".selmelia_write_test_" + Guid.NewGuid().ToString("N"));
                        try
                        {
                            File.WriteAllText(testFile, "");
                            File.Delete(testFile);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            return (false, false, "Cannot write to output directory: " + outputDir + ". Permission denied.", false);
                        }
                        catch (IOException ioEx)
                        {
                            return (false, false, $"Cannot access output directory: {outputDir}. {ioEx.Message}", false);
                        }
                    }
                    catch (Exception dirEx)
                    {
                        return (false, false, $"Output directory error: {dirEx.Message}", false);
                    }
                }

                // Stays null unless the options ask for images to be extracted alongside the
                // conversion.
                string? imageFolderPath = null;
                // The image folder goes next to the output, for example "C:\out\report.pdf" gives
                // "C:\out\report_images".
                if (conversionOptions.ExtractImagesToFolder)
                {
                    var outputFolder = Path.GetDirectoryName(outputPath);
                    var baseName = Path.GetFileNameWithoutExtension(outputPath);
                    // An existing folder of that name is reused rather than given a new unique
                    // name.
                    imageFolderPath = Path.Combine(outputFolder, baseName + "_images");
                    if (!Directory.Exists(imageFolderPath))
                    {
                        Directory.CreateDirectory(imageFolderPath);
                    }
                }

                // Set image extraction path if extracting images
                if (conversionOptions.ExtractImagesToFolder && !string.IsNullOrEmpty(imageFolderPath))
                {
                    // The path is written onto the shared conversionOptions object that the
                    // orchestrator receives below.
                    conversionOptions.ImageExtractionPath = imageFolderPath;
                }

                // The last cancel check before the conversion itself starts.
                if (cancellationToken.IsCancellationRequested)
                {
                    return (false, false, "Conversion cancelled.", false);
                }

                // The orchestrator may retry, repair the input or change the output, and it
                // reports what it actually produced.
                var conversionResult = await ConversionRetryOrchestrator.ConvertDocumentWithRetryAsync(
                    file.FilePath,
                    outputPath,
                    conversionOptions,
                    progress,
                    cancellationToken);
                var success = conversionResult.Success;
                // On failure the orchestrator's retry log becomes the error text shown to the
                // user.
                var error = success ? null : conversionResult.RetryLog;
                var inputWasRepaired = conversionResult.InputWasRepaired;
                // The path the orchestrator reports wins over the planned path for the existence
                // check, the size and history.
                var actualOutputPath = !string.IsNullOrWhiteSpace(conversionResult.ResolvedOutputPath)
                    ? conversionResult.ResolvedOutputPath
                    : outputPath;
                // History records the extension actually produced, which can differ from the
                // requested format.
                var resultExtension = !string.IsNullOrWhiteSpace(conversionResult.ResolvedTargetExtension)
                    ? conversionResult.ResolvedTargetExtension.TrimStart('.')
                    : toFormat;

                // A reported success whose output file is missing still counts as a failure.
                if (!success || !File.Exists(actualOutputPath))
                {
                    return (false, false, error, false);
                }

                // The size is read from the actual output, then formatted for the list with
                // FormatBytes.
                var newSize = new FileInfo(actualOutputPath).Length;
                file.NewSize = FormatBytes(newSize);
                file.IsProcessed = true;
                UpdateFileInfoDisplay(file);

                Selmelia.Utilities.ConversionHistory.AddHistoryItem(new Selmelia.Utilities.ConversionHistoryItem
                {
                    FileName = file.FileName,
                    OriginalPath = file.FilePath,
                    OutputPath = actualOutputPath,
                    OriginalSize = file.OriginalSize,
                    NewSize = newSize,
                    TimeStamp = DateTime.Now,
                    ConversionType = "Document",
                    FromFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                    ToFormat = resultExtension.ToUpperInvariant(),
                    WasReplaced = replaceOriginal,
                    Status = "Success"
                });

                // The free-license check reads the application's license manager. A missing
                // manager or license counts as not free.
                var app = (App)System.Windows.Application.Current;
                var licenseManager = app.LicenseManager;
                // Only the exact license type "Free" counts.
                var isFreeModel = licenseManager?.CurrentLicense?.LicenseType == "Free";

                // Show thanks popup if using free model (only once per session)
                if (UpgradePromptManager.ShouldShowAfterConversion(isFreeModel))
                {
                    // The popup is modal, so this method waits here until the user closes it.
                    ThankYouPopup();
                }
                
                // Delete original file if replace is enabled
                if (replaceOriginal)
                {
                    try
                    {
                        // The original is deleted only when it still exists and differs from the
                        // output path.
                        if (File.Exists(file.FilePath) && file.FilePath != actualOutputPath)
                        {
                            File.Delete(file.FilePath);
                        }
                    }
                    catch (Exception)
                    {
                        // Don't fail the conversion if the original can't be deleted
                        return (true, false, string.Empty, inputWasRepaired);
                    }
                }

                // The repaired flag is returned so btnConvert_Click can count repaired inputs.
                return (true, false, string.Empty, inputWasRepaired);
            }
            catch (Exception ex)
            {
                // Any unexpected exception becomes a failure result with its message, so the loop
                // in btnConvert_Click continues with the next file.
                return (false, false, ex.Message, false);
            }
        }
        /// <summary>
        /// Shows the modal upgrade prompt after a conversion, built the same way as the multi-file
        /// popup, with the same fade and zoom and the same swallowed exceptions.
        /// </summary>
        private void ThankYouPopup()
        {
            try
            {
                var parentWindow = Window.GetWindow(this);
                var popupWindow = new Window
                {
                    Owner = parentWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Topmost = false
                };
                
                                var mainGrid = new Grid
                {
                    Margin = new Thickness(20)
                };
                
                var border = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };
                
                var contentStack = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };
                
                
                // The line break is inserted by an exact text replacement, so it only appears when
                // the translated text contains that English phrase unchanged.
                var titleText = new TextBlock
                {
                    Text = T("Are you enjoying Selmelia? Upgrade to unlock more features, support development, and help keep future updates coming.").Replace("support development, and", "support development,\nand"), // For extra line breaks
                    Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                contentStack.Children.Add(titleText);

                // Create button panel for side-by-side buttons
                var buttonPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                
                
                // Create Close button
                var closeButton = new Button
                {
                    Content = T("Close"),
                    Style = (Style)System.Windows.Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                
                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };
                
                // Create Upgrade button
                var upgradeButton = new Button
                {
                    Content = T("Upgrade"),
                    Style = (Style)System.Windows.Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                
                upgradeButton.Click += (s, e) =>
                {
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");
                };
                
                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                contentStack.Children.Add(buttonPanel);
                
                // Set stack panel as border child
                border.Child = contentStack;
                
                // Add border to grid
                mainGrid.Children.Add(border);
                
                // Set grid as popup window content
                popupWindow.Content = mainGrid;
                
                // Create and start scale animation similar to scrollbar style effects
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                mainGrid.RenderTransform = scaleTransform;
                mainGrid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                
                // Apply animations when window loads
                popupWindow.Loaded += (s, e) =>
                {
                    var opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                    
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };
                
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the conversion options popup modally. It is preloaded with the current options and
        /// told the selected target format. Applied options replace conversionOptions and are
        /// synced to the checkbox and saved.
        /// </summary>
        public void ShowOptionsPopup()
        {
            try
            {
                var parentWindow = Window.GetWindow(this);
                var optionsWindow = new Window
                {
                    Owner = parentWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Topmost = false
                };
                
                // The popup control sits inside a borderless transparent window, so the window
                // itself is invisible and only the control is shown.
                var popup = new ConversionOptionsPopup();
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                popup.RenderTransform = scaleTransform;
                popup.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                // The popup starts from the options currently in use.
                popup.LoadOptions(conversionOptions);

                // Pass available formats to options popup so it can disable incompatible ones
                if (cbToFormat != null && cbToFormat.SelectedItem != null)
                {
                    // Tells the popup which target format is selected, so it can adjust which
                    // options apply.
                    popup.UpdateFormatSupport(cbToFormat.SelectedItem.ToString());
                }

                // Applying can happen before Close, and each apply replaces the options used by
                // the next conversion.
                popup.OptionsApplied += (s, e) =>
                {
                    // The reference is swapped for the popup's object rather than copied field by
                    // field.
                    conversionOptions = e.Options;
                    SyncQuickOptionToggles();
                    PersistReplaceOriginalPreference();
                };

                // Close runs the fade and shrink together. The window closes when the 150 ms fade
                // completes.
                popup.btnClose.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (_, __) => optionsWindow.Close();
                    optionsWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);

                    // The scale-down mirrors the opening zoom.
                    var scaleDown = new DoubleAnimation(1, 0.9, TimeSpan.FromMilliseconds(150));
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown);
                };

                optionsWindow.Content = popup;
                
                // Apply animations when window loads
                optionsWindow.Loaded += (s, e) =>
                {
                    var opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                    
                    optionsWindow.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };

                // Blocks until the window closes.
                optionsWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the tab to its empty state: no files, the drop prompt, the preview instead of
        /// the list, disabled buttons, and the full format list again.
        /// </summary>
        private void ResetUI()
        {
            // Clearing the bound collection empties the list view at once.
            documentFiles.Clear();
            DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop your Documents here or click to browse"));
            previewContent.Visibility = Visibility.Visible;
            lvDocumentFiles.Visibility = Visibility.Collapsed;
            btnConvert.IsEnabled = false;
            // With the list now empty, UpdateTargetFormats below offers every format again.
            CompactButtonPanel.IsEnabled = false;
            
            // Restore format dropdown to all formats
            UpdateTargetFormats();
        }

        /// <summary>
        /// Status text is forwarded to the main window. If the main window is not a MainWindow, the
        /// message is dropped.
        /// </summary>
        private void SetStatus(string message)
        {
            // A pattern match guards against a null or different main window.
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.SetStatus(message);
            }
        }
        
        /// <summary>
        /// Updates the status text to show conversion progress
        /// </summary>
        /// <param name="message">Progress message to display</param>
        private void SetProgressStatus(string message)
        {
            // Progress text goes through the main window's own progress display, in the same way
            // as SetStatus.
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.SetProgressStatus(message);
            }
        }
    }
}
