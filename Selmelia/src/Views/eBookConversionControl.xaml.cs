/*
 * Collects eBook files by drag-and-drop or a file dialog, lets the user pick a target format and
 * options, and converts the queued files one at a time. The constructor builds the conversion
 * options from saved user settings, and the options popup writes edits back through
 * SaveOptionsToSettings. LoadFiles filters incoming paths into the ebookFiles collection, whose
 * count decides whether the list or the preview is shown and whether Convert is enabled.
 * btnConvert_Click also acts as the cancel button. While a CancellationTokenSource exists, a click
 * only cancels. Otherwise it makes sure the converter module is present, then runs
 * ProcessEBookFileAsync over a snapshot of the queue and reports progress to the main window. The
 * isConverting flag is shared with the drag, drop and click handlers so that no files can be added
 * during a run.
 */
using Selmelia.Modules;
using Selmelia.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Selmelia.Views
{
    public partial class eBookConversionControl : UserControl
    {
        /// <summary>
        /// Looks the key up through LocalizationManager and calls string.Format only when arguments
        /// are passed. Callers that pass Array.Empty&lt;object&gt;() therefore get the translated
        /// text back untouched, even if it contains braces. When arguments are given, each
        /// placeholder index in the translation must have a matching argument, or string.Format
        /// throws a FormatException.
        /// </summary>
        private string T(string key, params object[] args)
        {
            var text = Selmelia.Utilities.LocalizationManager.Instance.Translate(key);
            return args is { Length: > 0 } ? string.Format(text, args) : text;
        }
        /// <summary>
        /// Holds the settings passed to EBookConverter.ConvertAsync for every file. The constructor
        /// replaces it with an instance filled from saved settings, and the OptionsApplied handler
        /// in ShowOptionsPopup swaps in the popup's instance wholesale.
        /// </summary>
        private EBookConversionOptions conversionOptions = new EBookConversionOptions();
        /// <summary>
        /// Input extensions are kept lower-case with a leading dot. LoadFiles lower-cases each
        /// path's extension and uses a case-sensitive Contains, so new entries must follow the same
        /// form. The list also builds the open-dialog filter, for example "*.epub;*.pdf".
        /// </summary>
        private readonly List<string> supportedInputFormats = new List<string>
        {
            ".azw", ".azw3", ".azw4", ".cbz", ".cbr", ".cb7", ".cbc", ".chm", ".djvu",
            ".docx", ".doc", ".epub", ".fb2", ".fbz", ".html", ".htmlz", ".htlz", ".lit",
            ".lrf", ".mobi", ".odt", ".pdf", ".pdb", ".pml", ".rb", ".rtf", ".snb",
            ".tcr", ".txt", ".txtz", ".prc", ".opf", ".md", ".markdown", ".cbt", ".cba", ".lrx"
        };
        /// <summary>
        /// Target formats are shown upper-case in cbToFormat. btnConvert_Click lower-cases the
        /// chosen one, and ProcessEBookFileAsync prefixes a dot, so "EPUB" becomes the extension
        /// ".epub".
        /// </summary>
        private readonly List<string> supportedOutputFormats = new List<string>
        {
            "EPUB", "MOBI", "AZW3", "PDF", "TXT", "DOCX", "HTML", "HTMLZ",
            "FB2", "PDB", "RTF", "PML", "RB", "SNB", "TCR", "TXTZ"
        };
        /// <summary>
        /// Copied from supportedOutputFormats in the constructor and bound as cbToFormat's
        /// ItemsSource. The preferred-format lookups test membership against this list without
        /// regard to case.
        /// </summary>
        private readonly List<string> allowedConversionFormats;
        /// <summary>
        /// The queue bound to lvEbookFiles. More than one entry shows the list instead of the
        /// preview, zero entries disable Convert, and a conversion run removes each file once it
        /// converts successfully.
        /// </summary>
        private ObservableCollection<EBookFileItem> ebookFiles = new ObservableCollection<EBookFileItem>();
        /// <summary>
        /// Drives the dot animation on the Convert button. StartConversionAnimation creates it and
        /// StopConversionAnimation stops it and sets it back to null.
        /// </summary>
        private DispatcherTimer conversionTimer;
        /// <summary>
        /// Number of dots shown after "Converting", cycling 0, 1, 2, 3, 0.
        /// </summary>
        private int dotCount = 0;
        /// <summary>
        /// Non-null only from the start of a conversion run until the end of its finally block.
        /// btnConvert_Click checks it to treat a click during a run as a cancel request.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = null;
        /// <summary>
        /// True for the length of a run. The drag handlers, the drop handler and the
        /// click-to-browse handler check it and refuse new files while it is set.
        /// </summary>
        private bool isConverting = false;
        private int selectedIndex = -1;
        /// <summary>
        /// Captured at the end of the constructor, before any animation replaces them, so
        /// ResetConversionButtonAnimated can restore the button's look and label after a run.
        /// </summary>
        private Brush _originalConvertButtonBackground;
        private string _originalConvertButtonText;

        /// <summary>
        /// True when the control is narrower than 400 px. It is decided on Loaded and on every
        /// SizeChanged, and it controls the drop-area padding and whether the custom-save row may
        /// be shown.
        /// </summary>
        private bool isCompactMode = false;
        /// <summary>
        /// InitializeComponent has to run first so the named elements exist. Each enum setting is
        /// read with Enum.TryParse and falls back to a fixed default when the stored string is null
        /// or unrecognised, so a damaged settings value gives defaults instead of an exception.
        /// TryParse also accepts numeric strings, so a stored "3" parses even if no member has that
        /// value.
        /// </summary>
        public eBookConversionControl()
        {
            InitializeComponent();
            allowedConversionFormats = new List<string>(supportedOutputFormats);
            // Deferred to Loaded because ActualWidth is still 0 inside the constructor. It uses
            // the same 400 px threshold as UserControl_SizeChanged.
            Loaded += (s, e) =>
            {
                isCompactMode = ActualWidth < 400;
                UpdateFileListVisibility();
            };
            var initialSettings = UserSettings.LoadSettings();
            // Replaces the instance from the field initializer, so every option starts from
            // EBookConversionOptions' own defaults before the saved values are applied.
            conversionOptions = new EBookConversionOptions();
            // SaveOptionsToSettings stores enum values with ToString, so a name saved there parses
            // back here to the same member.
            if (Enum.TryParse<EBookConversionOptions.QualityLevel>(initialSettings.EBookConversionQuality, out var quality))
                conversionOptions.Quality = quality;
            else
                conversionOptions.Quality = EBookConversionOptions.QualityLevel.Standard;
            if (Enum.TryParse<EBookConversionOptions.LayoutStyle>(initialSettings.EBookConversionLayout, out var layout))
                conversionOptions.Layout = layout;
            else
                conversionOptions.Layout = EBookConversionOptions.LayoutStyle.Auto;
            if (Enum.TryParse<EBookConversionOptions.FontHandling>(initialSettings.EBookConversionFonts, out var fonts))
                conversionOptions.Fonts = fonts;
            else
                conversionOptions.Fonts = EBookConversionOptions.FontHandling.KeepOriginal;
            if (Enum.TryParse<EBookConversionOptions.EPUBVersion>(initialSettings.EBookEpubVersion, out var epubVersion))
                conversionOptions.EpubVersion = epubVersion;
            else
                conversionOptions.EpubVersion = EBookConversionOptions.EPUBVersion.EPUB2;
            if (Enum.TryParse<EBookConversionOptions.TOCPlacement>(initialSettings.EBookTocPlacement, out var toc))
                conversionOptions.TocPlacement = toc;
            else
                conversionOptions.TocPlacement = EBookConversionOptions.TOCPlacement.Start;
            if (Enum.TryParse<EBookConversionOptions.TextJustification>(initialSettings.EBookJustification, out var justification))
                conversionOptions.Justification = justification;
            else
                conversionOptions.Justification = EBookConversionOptions.TextJustification.Original;
            // Booleans and numbers are copied from settings as they are, with no range checks, so
            // whatever the settings file holds reaches the converter.
            conversionOptions.PreserveHyperlinks = initialSettings.EBookPreserveHyperlinks;
            conversionOptions.OptimizeImages = initialSettings.EBookOptimizeImages;
            conversionOptions.EmbedFonts = initialSettings.EBookEmbedFonts;
            conversionOptions.AddTOC = initialSettings.EBookAddTOC;
            conversionOptions.IncludeMeta = initialSettings.EBookIncludeMeta;
            conversionOptions.BaseFontSize = initialSettings.EBookBaseFontSize;
            conversionOptions.LineHeight = initialSettings.EBookLineHeight;
            conversionOptions.MarginLeft = initialSettings.EBookMarginLeft;
            conversionOptions.MarginRight = initialSettings.EBookMarginRight;
            conversionOptions.MarginTop = initialSettings.EBookMarginTop;
            conversionOptions.MarginBottom = initialSettings.EBookMarginBottom;
            conversionOptions.SmartPunctuation = initialSettings.EBookSmartPunctuation;
            conversionOptions.RemoveParagraphSpacing = initialSettings.EBookRemoveParagraphSpacing;
            conversionOptions.DisableFontRescaling = initialSettings.EBookDisableFontRescaling;
            conversionOptions.LinearizeTables = initialSettings.EBookLinearizeTables;
            if (Enum.TryParse<EBookConversionOptions.OutputProfile>(initialSettings.EBookDeviceOutputProfile, out var devProfile))
                conversionOptions.DeviceOutputProfile = devProfile;
            else
                conversionOptions.DeviceOutputProfile = EBookConversionOptions.OutputProfile.Default;
            conversionOptions.MobiFileType = initialSettings.EBookMobiFileType;
            conversionOptions.MobiTOCAtStart = initialSettings.EBookMobiTOCAtStart;
            conversionOptions.MobiNoInlineTOC = initialSettings.EBookMobiNoInlineTOC;
            if (Enum.TryParse<EBookConversionOptions.PDFPageSize>(initialSettings.EBookPdfPageSize, out var pdfSize))
                conversionOptions.PdfPageSize = pdfSize;
            else
                conversionOptions.PdfPageSize = EBookConversionOptions.PDFPageSize.A4;
            conversionOptions.PdfCustomSize = initialSettings.EBookPdfCustomSize;
            conversionOptions.PdfAddPageNumbers = initialSettings.EBookPdfAddPageNumbers;
            conversionOptions.PdfPreserveCoverAspectRatio = initialSettings.EBookPdfPreserveCoverAspectRatio;
            conversionOptions.PdfNoCover = initialSettings.EBookPdfNoCover;
            conversionOptions.DocxPageSize = initialSettings.EBookDocxPageSize;
            conversionOptions.DocxNoCover = initialSettings.EBookDocxNoCover;
            conversionOptions.DocxNoTOC = initialSettings.EBookDocxNoTOC;
            conversionOptions.EnableHeuristics = initialSettings.EBookEnableHeuristics;
            conversionOptions.KeepLigatures = initialSettings.EBookKeepLigatures;
            conversionOptions.EPUBInlineTOC = initialSettings.EBookEPUBInlineTOC;
            conversionOptions.EPUBNoSVGCover = initialSettings.EBookEPUBNoSVGCover;
            conversionOptions.EPUBPreserveCoverAspectRatio = initialSettings.EBookEPUBPreserveCoverAspectRatio;
            conversionOptions.EPUBFlatten = initialSettings.EBookEPUBFlatten;
            if (Enum.TryParse<EBookConversionOptions.ChapterMark>(initialSettings.EBookChapterMarking, out var mark))
                conversionOptions.ChapterMarking = mark;
            else
                conversionOptions.ChapterMarking = EBookConversionOptions.ChapterMark.PageBreak;
            conversionOptions.PrettyPrint = initialSettings.EBookPrettyPrint;

            // The checkbox, not conversionOptions.ReplaceOriginal, is what ProcessEBookFileAsync
            // reads, so its initial state comes straight from the saved setting.
            chkReplaceOriginal.IsChecked = initialSettings.EBookReplaceOriginal;
            // A saved default folder turns custom save on and fills both the textbox and the
            // option. Without one, the custom-save row starts hidden.
            if (!string.IsNullOrEmpty(initialSettings.DefaultCustomSaveDirectory))
            {
                txtSaveDirectory.Text = initialSettings.DefaultCustomSaveDirectory;
                conversionOptions.CustomSaveDirectory = initialSettings.DefaultCustomSaveDirectory;
                chkCustomSave.IsChecked = true;
            }
            else
            {
                chkCustomSave.IsChecked = false;
                spCustomSave.Visibility = Visibility.Collapsed;
            }
            // The source is bound before a selection is made, so SelectedItem and SelectedIndex
            // have items to refer to.
            cbToFormat.ItemsSource = allowedConversionFormats;
            string preferredFormat;
            // "Last Used" is a sentinel meaning the previous session's choice. When nothing has
            // been recorded yet, it falls back to EPUB.
            if (initialSettings.DefaultEBookFileType == "Last Used")
            {
                preferredFormat = string.IsNullOrEmpty(initialSettings.LastUsedEBookFileType) ? "EPUB" : initialSettings.LastUsedEBookFileType;
            }
            else
            {
                preferredFormat = initialSettings.DefaultEBookFileType;
            }
            // A preferred format that is not in the list, or is empty, leaves the first entry
            // selected instead, which is EPUB given the list order.
            if (!string.IsNullOrEmpty(preferredFormat) && allowedConversionFormats.Contains(preferredFormat, StringComparer.OrdinalIgnoreCase))
                cbToFormat.SelectedItem = preferredFormat;
            else if (allowedConversionFormats.Any())
                cbToFormat.SelectedIndex = 0;
            // The handler is attached only after the initial selection, so building the control
            // does not write LastUsedEBookFileType back to settings.
            cbToFormat.SelectionChanged += CbToFormat_SelectionChanged;
            lvEbookFiles.ItemsSource = ebookFiles;
            // Convert stays disabled until LoadFiles queues at least one file.
            btnConvert.IsEnabled = false;
            _originalConvertButtonBackground = btnConvert.Background;
            // Content.ToString() saves the button's label text so it can be put back after the
            // Cancel and Converting labels.
            _originalConvertButtonText = btnConvert.Content.ToString();
        }
        /// <summary>
        /// Reads the settings again and reselects the preferred format, so a default changed
        /// elsewhere can take effect without recreating the control. Unlike the constructor, it
        /// leaves the current selection alone when the preferred format is not available. A change
        /// of selection raises CbToFormat_SelectionChanged, which records it as the last used
        /// format.
        /// </summary>
        public void UpdateDefaultFormat()
        {
            var settings = UserSettings.LoadSettings();
            string preferredFormat;
            if (settings.DefaultEBookFileType == "Last Used")
            {
                preferredFormat = string.IsNullOrEmpty(settings.LastUsedEBookFileType) ? "EPUB" : settings.LastUsedEBookFileType;
            }
            else
            {
                preferredFormat = settings.DefaultEBookFileType;
            }
            if (!string.IsNullOrEmpty(preferredFormat) && allowedConversionFormats.Contains(preferredFormat, StringComparer.OrdinalIgnoreCase))
                cbToFormat.SelectedItem = preferredFormat;
        }
        /// <summary>
        /// Builds a borderless, transparent modal window entirely in code. On Loaded it fades in
        /// and scales up from 0.9 to 1, Close fades it out over 150 ms, and Upgrade hands the
        /// window to CheckoutPurchaseLauncher. ShowDialog blocks, so when ProcessEBookFileAsync
        /// calls this after a successful file, the conversion loop waits until the popup closes.
        /// Any exception, such as a missing resource key from FindResource, is swallowed so the
        /// popup cannot end a conversion.
        /// </summary>
        private void ThankYouPopup()
        {
            try
            {
                var owner = Window.GetWindow(this);
                // Starting at opacity 0 keeps the window invisible until the Loaded animation
                // fades it in.
                var popupWindow = new Window
                {
                    Owner = owner,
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
                var popupContainer = new Grid
                {
                    Margin = new Thickness(20)
                };
                var popupBorder = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };
                var mainStack = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };
                // Replace only inserts the line break when the translated text contains that exact
                // English phrase. Other translations are shown unchanged.
                var headerText = new TextBlock
                {
                    Text = T("Are you enjoying Selmelia? Upgrade to unlock more features, support development, and help keep future updates coming.", Array.Empty<object>()).Replace("support development, and", "support development,\nand"),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                mainStack.Children.Add(headerText);
                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var closeButton = new Button
                {
                    Content = T("Close", Array.Empty<object>()),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                // The window is closed only in the animation's Completed handler, so the 150 ms
                // fade runs to the end before the window disappears.
                closeButton.Click += delegate
                {
                    var closeAnimation1 = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(150.0));
                    closeAnimation1.Completed += delegate
                    {
                        popupWindow.Close();
                    };
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, closeAnimation1);
                };
                var upgradeButton = new Button
                {
                    Content = T("Upgrade", Array.Empty<object>()),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                upgradeButton.Click += delegate
                {
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");
                };
                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                mainStack.Children.Add(buttonPanel);
                popupBorder.Child = mainStack;
                popupContainer.Children.Add(popupBorder);
                popupWindow.Content = popupContainer;
                // The scale is centred at (0.5, 0.5) so the content grows from the middle rather
                // than from the top-left corner.
                var scale = new ScaleTransform(0.9, 0.9);
                popupContainer.RenderTransform = scale;
                popupContainer.RenderTransformOrigin = new Point(0.5, 0.5);
                popupWindow.Loaded += delegate
                {
                    var opacityAnimation = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(200.0));
                    var scaleAnimation = new DoubleAnimation(0.9, 1.0, TimeSpan.FromMilliseconds(200.0));
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Below 400 px wide this switches to the compact layout. It hides the title, file info,
        /// options, custom-save row and main Convert button, and shows CompactButtonPanel with the
        /// same enabled state as btnConvert. Widening to 400 px or more restores the full layout,
        /// but shows the custom-save row only if its checkbox is checked. For example, a width of
        /// 399 is compact and 400 is full.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width < 400)
            {
                isCompactMode = true;
                TitlePanel.Visibility = Visibility.Collapsed;
                txtFileInfo.Visibility = Visibility.Collapsed;
                OptionsPanel.Visibility = Visibility.Collapsed;
                spCustomSave.Visibility = Visibility.Collapsed;
                btnConvert.Visibility = Visibility.Collapsed;
                CompactButtonPanel.Visibility = Visibility.Visible;
                CompactButtonPanel.IsEnabled = btnConvert.IsEnabled;
                DropArea.Height = 180;
                DropArea.MaxWidth = 350;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 10, 0, 10);
                FormatPanel.Margin = new Thickness(0, 0, 0, 10);
            }
            else
            {
                isCompactMode = false;
                TitlePanel.Visibility = Visibility.Visible;
                txtFileInfo.Visibility = Visibility.Visible;
                OptionsPanel.Visibility = Visibility.Visible;
                if (chkCustomSave.IsChecked == true)
                    spCustomSave.Visibility = Visibility.Visible;
                btnConvert.Visibility = Visibility.Visible;
                CompactButtonPanel.Visibility = Visibility.Collapsed;
                DropArea.Height = 220;
                DropArea.MaxWidth = 400;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 0, 0, 20);
                FormatPanel.Margin = new Thickness(0, 0, 0, 15);
            }
            // Called again because the preview padding in UpdateFileListVisibility depends on the
            // isCompactMode value set just above.
            UpdateFileListVisibility();
        }
        /// <summary>
        /// Saves the chosen format as LastUsedEBookFileType, then works out whether Convert should
        /// be enabled. LoadFiles and lvEbookFiles_SelectionChanged also call it directly with null
        /// arguments, which it never reads. For example, with book.epub selected, a target of EPUB
        /// gives "epub" == "epub" and disables Convert, while MOBI enables it.
        /// </summary>
        private void CbToFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem can be null when nothing is selected. In that case nothing is saved and
            // only the button state is updated.
            if (cbToFormat.SelectedItem is string selectedFormat)
            {
                var settings = UserSettings.LoadSettings();
                settings.LastUsedEBookFileType = selectedFormat;
                UserSettings.SaveSettings(settings);
            }
            if (lvEbookFiles.SelectedItem is EBookFileItem selectedFile)
            {
                // The extension is lower-cased and its dot removed so it can be compared with the
                // lower-cased combo text.
                string fileFormat = Path.GetExtension(selectedFile.FilePath).ToLower().TrimStart('.');
                string targetFormat = (cbToFormat.SelectedItem as string)?.ToLower();
                btnConvert.IsEnabled = fileFormat != targetFormat && ebookFiles.Count > 0;
                return;
            }
            // With no list selection, any queued file is enough to enable Convert.
            btnConvert.IsEnabled = ebookFiles.Count > 0;
        }
        /// <summary>
        /// Refuses all drops during a conversion. Otherwise it offers Copy only when the drag
        /// carries files. Setting Handled stops further routing of the event.
        /// </summary>
        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            if (isConverting)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
        /// <summary>
        /// Marks the event handled. No visual drag state is kept, so there is nothing to undo here.
        /// </summary>
        private void DropArea_DragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }
        /// <summary>
        /// Repeats the DragEnter decision because WPF asks for the allowed effects again on every
        /// drag-over, and the answer must match.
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
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
        /// <summary>
        /// Declared async void because it is an event handler, so exceptions after the await are
        /// not returned to any caller. FileTypeRouter splits the dropped paths into buckets keyed
        /// by tab name. Archives in the "_ExtractAndRoute" bucket are extracted and routed by the
        /// main window first. Files for other tabs are queued there, and the tab with the most
        /// files is remembered. If any eBook files were dropped, they load here and the tab does
        /// not change; otherwise the main window switches to the remembered tab.
        /// </summary>
        public async void DropArea_Drop(object sender, DragEventArgs e)
        {
            // Set before any await so the routed event is marked handled while it is still being
            // dispatched.
            e.Handled = true;
            if (isConverting) return;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

                var routedFiles = FileTypeRouter.RouteFiles(files, "EBookConversion", extractArchives: true);

                if (routedFiles.TryGetValue("_ExtractAndRoute", out var archiveFilesToExtract) && archiveFilesToExtract.Count > 0)
                {
                    if (Application.Current.MainWindow is MainWindow mainWindowExtract)
                    {
                        await mainWindowExtract.ExtractAndRouteArchivesAsync(archiveFilesToExtract);
                    }
                }

                string firstMatchedTab = null;
                int maxFilesForTab = 0;

                foreach (var kvp in routedFiles)
                {
                    if (kvp.Key == "EBookConversion" || kvp.Key == "_ExtractAndRoute")
                        continue;

                    if (kvp.Value.Count > 0)
                    {
                        if (Application.Current.MainWindow is MainWindow mainWindow)
                        {
                            mainWindow.QueueFilesForTab(kvp.Key, kvp.Value);
                        }
                        // The strict > means the bucket reached first keeps a tie. For example,
                        // buckets of two and five files switch to the one with five, and two
                        // buckets of three keep whichever came first in the dictionary's
                        // enumeration.
                        if (kvp.Value.Count > maxFilesForTab)
                        {
                            maxFilesForTab = kvp.Value.Count;
                            firstMatchedTab = kvp.Key;
                        }
                    }
                }

                if (routedFiles.TryGetValue("EBookConversion", out var eBookFiles) && eBookFiles.Count > 0)
                {
                    LoadFiles(eBookFiles.ToArray());

                    // LoadFiles has already shown the last added file. This replaces that with the
                    // first file in the queue.
                    if (ebookFiles.Count > 0)
                    {
                        UpdateFileInfoDisplay(ebookFiles[0]);
                    }
                }
                else if (firstMatchedTab != null)
                {
                    if (Application.Current.MainWindow is MainWindow mainWindow)
                    {
                        mainWindow.SwitchToTab(firstMatchedTab);
                    }
                }
            }
        }
        /// <summary>
        /// Opens the file dialog only when zero or one file is queued. With more than one file,
        /// which is when UpdateFileListVisibility shows the list, clicks here do nothing.
        /// </summary>
        private void DropArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isConverting) return;
            if (ebookFiles.Count > 1)
            {
                return;
            }
            var dlg = new OpenFileDialog();
            // Builds a single filter entry of the form label|*.azw;*.azw3;... from the supported
            // input extensions.
            dlg.Filter = T("eBook Files", Array.Empty<object>()) + "|" + string.Join(";", supportedInputFormats.Select(ext => "*" + ext));
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == true)
            {
                LoadFiles(dlg.FileNames);
            }
        }
        /// <summary>
        /// Disables the drop area and arms a one-shot 0.5 s timer that re-enables it. The timer is
        /// started on both exit paths, so the area always comes back. On a free license, trying to
        /// hold more than one file in total shows the upgrade popup and adds nothing; for example,
        /// a free user with one file queued who drops another gets the popup and an unchanged
        /// queue. Paths that do not exist are skipped silently, unsupported extensions are
        /// collected for a message, and paths already queued are skipped.
        /// </summary>
        public void LoadFiles(string[] filePaths)
        {
            // Looks the drop area up by name at run time. Every use is null-checked, so the method
            // still works if no element by that name is found.
            var dropAreaElement = FindName("DropArea") as UIElement;
            if (dropAreaElement != null)
            {
                dropAreaElement.IsEnabled = false;
            }
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(0.5)
            };
            // The timer stops itself on its first tick, so it re-enables the drop area exactly
            // once.
            timer.Tick += (sender, e) =>
            {
                if (dropAreaElement != null)
                {
                    dropAreaElement.IsEnabled = true;
                }
                timer.Stop();
            };
            if (LicenseGuard.IsFree)
            {
                if (filePaths.Length > 1 || ebookFiles.Count > 0)
                {
                    ShowMultiFileConversionPopup();
                    timer.Start();
                    return;
                }
            }
            var unsupportedNames = new List<string>();
            int added = 0;
            EBookFileItem lastAdded = null;
            foreach (var filePath in filePaths)
            {
                // Paths that no longer exist are dropped without being reported in the
                // unsupported-files message.
                if (!File.Exists(filePath)) continue;
                string ext = Path.GetExtension(filePath).ToLower();
                if (!supportedInputFormats.Contains(ext))
                {
                    unsupportedNames.Add(Path.GetFileName(filePath));
                    continue;
                }
                // Duplicates are detected by exact string equality of the full path.
                if (ebookFiles.Any(f => f.FilePath == filePath))
                    continue;
                added++;
                // The size is read once, at load time, and kept as OriginalSize for the history
                // entry.
                long size = new FileInfo(filePath).Length;
                var fileItem = new EBookFileItem
                {
                    FileName = Path.GetFileName(filePath),
                    FilePath = filePath,
                    FileExtension = ext,
                    OriginalSize = size,
                    IsProcessed = false,
                    NewSize = "-"
                };
                ebookFiles.Add(fileItem);
                lastAdded = fileItem;
            }
            // Selecting the last added item raises lvEbookFiles_SelectionChanged, which also
            // refreshes the info line and the drop-area text.
            if (added > 0 && lastAdded != null)
            {
                int layoutIndex = ebookFiles.IndexOf(lastAdded);
                if (layoutIndex >= 0)
                    lvEbookFiles.SelectedIndex = layoutIndex;
                UpdateFileInfoDisplay(lastAdded);
                // The drop-area text and the status are updated only while that text element is
                // visible.
                if (txtDropArea.Visibility == Visibility.Visible)
                {
                    if (ebookFiles.Count == 1)
                    {
                        var statusMsg = T("Loaded: {0}", lastAdded.FileName);
                        DropZoneTransitionHelper.ShowText(txtDropArea, statusMsg);
                        SetStatus(statusMsg);
                    }
                    else
                    {
                        var statusMsg = T("{0} eBook files loaded", ebookFiles.Count);
                        var progressMsg = T("{0} eBooks loaded", ebookFiles.Count);
                        DropZoneTransitionHelper.ShowText(txtDropArea, statusMsg);
                        SetStatus(progressMsg);
                    }
                }
            }
            UpdateFileListVisibility();
            // Set after the load message, so the skipped-file notice is the status left showing.
            if (unsupportedNames.Count > 0)
            {
                string msg = unsupportedNames.Count == 1
                    ? T("The file {0} has an unsupported format and was skipped.", unsupportedNames[0])
                    : T("{0} files had unsupported formats and were skipped.", unsupportedNames.Count);
                SetStatus(msg);
            }
            // Applies the rule that the target format must differ from the source format, after
            // the count-based enabling in UpdateFileListVisibility.
            CbToFormat_SelectionChanged(null, null);
            // With auto-convert on, the run starts at once. btnConvert_Click executes
            // synchronously until its first await, then returns here, and the timer is started
            // while the conversion carries on.
            if (UserSettings.LoadSettings().AutoConvertOnDrop && ebookFiles.Count > 0)
            {
                btnConvert_Click(null, null);
            }
            timer.Start();
        }
        /// <summary>
        /// More than one file shows the list and fits its columns. Otherwise the preview is shown,
        /// with 16 px padding in the full layout and none in compact. Convert is enabled for any
        /// non-empty queue, without the format check, so callers that need that check call
        /// CbToFormat_SelectionChanged afterwards.
        /// </summary>
        private void UpdateFileListVisibility()
        {
            if (ebookFiles.Count > 1)
            {
                previewContent.Visibility = Visibility.Collapsed;
                lvEbookFiles.Visibility = Visibility.Visible;
                DropArea.Padding = new Thickness(0);
                AutoResizeColumns();
            }
            else
            {
                previewContent.Visibility = Visibility.Visible;
                lvEbookFiles.Visibility = Visibility.Collapsed;
                DropArea.Padding = isCompactMode ? new Thickness(0) : new Thickness(16);
            }
            btnConvert.IsEnabled = ebookFiles.Count > 0;
            CompactButtonPanel.IsEnabled = ebookFiles.Count > 0;
        }
        /// <summary>
        /// Runs at Loaded priority so DropArea.ActualWidth reflects the layout after the list
        /// becomes visible. The size column is fixed at 75 and the name column gets the rest minus
        /// 10; for example, a width of 400 gives 315. A width of 0 falls back to 400. If the result
        /// is 100 or less, which means a width of 185 or less, the name column keeps its current
        /// width.
        /// </summary>
        private void AutoResizeColumns()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lvEbookFiles.View is GridView gridView && gridView.Columns.Count >= 2)
                {
                    double sizeColumnWidth = 75;
                    gridView.Columns[1].Width = sizeColumnWidth;
                    double availableWidth = DropArea.ActualWidth > 0 ? DropArea.ActualWidth : 400;
                    double filenameColumnWidth = availableWidth - sizeColumnWidth - 10;
                    if (filenameColumnWidth > 100)
                    {
                        gridView.Columns[0].Width = filenameColumnWidth;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        /// <summary>
        /// A null selection, as happens when the queue is cleared, is ignored. Otherwise the info
        /// line, the drop-area text and the Convert state are refreshed for the chosen file.
        /// </summary>
        private void lvEbookFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lvEbookFiles.SelectedItem is EBookFileItem selectedFile)
            {
                selectedIndex = lvEbookFiles.SelectedIndex;
                UpdateFileInfoDisplay(selectedFile);
                DropZoneTransitionHelper.ShowText(txtDropArea, T("Selected: {0}", selectedFile.FileName));
                CbToFormat_SelectionChanged(null, null);
            }
        }
        /// <summary>
        /// Removes the selected file, then selects the first remaining one or resets the view when
        /// none are left. The status message uses the removed item, which is still held in
        /// selectedFile.
        /// </summary>
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            if (lvEbookFiles.SelectedItem is EBookFileItem selectedFile)
            {
                ebookFiles.Remove(selectedFile);
                UpdateFileListVisibility();
                if (ebookFiles.Count > 0)
                {
                    lvEbookFiles.SelectedIndex = 0;
                }
                else
                {
                    ResetUI();
                }
                SetStatus(T("Removed file: {0}", selectedFile.FileName));
            }
        }
        /// <summary>
        /// ResetUI empties the whole queue.
        /// </summary>
        private void RemoveAllFiles_Click(object sender, RoutedEventArgs e)
        {
            ResetUI();
            SetStatus(T("Removed all files", Array.Empty<object>()));
        }
        /// <summary>
        /// Same as RemoveFile_Click for a selected file. With no selection, it clears everything
        /// instead.
        /// </summary>
        private void RemoveRightClick(object sender, RoutedEventArgs e)
        {
            if (lvEbookFiles.SelectedItem is EBookFileItem selectedFile)
            {
                ebookFiles.Remove(selectedFile);
                UpdateFileListVisibility();
                if (ebookFiles.Count > 0)
                {
                    lvEbookFiles.SelectedIndex = 0;
                }
                else
                {
                    ResetUI();
                }
                SetStatus(T("Removed file: {0}", selectedFile.FileName));
            }
            else
            {
                ResetUI();
                SetStatus(T("eBook cleared.", Array.Empty<object>()));
            }
        }
        /// <summary>
        /// Shows one line per file, such as "book.pdf | &lt;FileSize&gt; ➡️ ---" before conversion.
        /// The new size appears only after ProcessEBookFileAsync sets IsProcessed. A null file
        /// shows placeholders in every field.
        /// </summary>
        private void UpdateFileInfoDisplay(EBookFileItem file)
        {
            if (file != null)
            {
                string newSize = file.IsProcessed ? file.NewSize : "---";
                txtFileInfo.Text = $"{file.FileName} | {file.FileSize} ➡️ {newSize}";
            }
            else
            {
                txtFileInfo.Text = "File: --- | Current Size: --- ➡️ New Size: ---";
            }
        }
        /// <summary>
        /// Uses 1024-based units with one decimal and never shows raw bytes. For example, 512 gives
        /// "0.5 KB", 1,536 gives "1.5 KB" and 5,242,880 gives "5.0 MB". Anything of 1024 MB or more
        /// is shown in GB.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            double kb = bytes / 1024.0;
            if (kb < 1024)
                return $"{kb:F1} KB";
            double mb = kb / 1024.0;
            if (mb < 1024)
                return $"{mb:F1} MB";
            double gb = mb / 1024.0;
            return $"{gb:F1} GB";
        }
        private void chkCustomSave_Checked(object sender, RoutedEventArgs e)
        {
            // The folder row stays hidden in the compact layout, as UserControl_SizeChanged hides it.
            if (!isCompactMode) spCustomSave.Visibility = Visibility.Visible;
            // Fills the textbox with the saved default folder only if it is empty, so a path the
            // user already typed or browsed to is kept.
            var settings = UserSettings.LoadSettings();
            if (string.IsNullOrEmpty(txtSaveDirectory.Text) && !string.IsNullOrEmpty(settings.DefaultCustomSaveDirectory))
            {
                txtSaveDirectory.Text = settings.DefaultCustomSaveDirectory;
            }
        }
        /// <summary>
        /// Only hides the row. The path in txtSaveDirectory is kept, so checking the box again
        /// shows it unchanged.
        /// </summary>
        private void chkCustomSave_Unchecked(object sender, RoutedEventArgs e)
        {
            spCustomSave.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Uses the Windows Forms folder dialog, disposed by the using block. Cancelling leaves the
        /// textbox as it was. The chosen folder is not saved to settings here; only the options
        /// popup does that.
        /// </summary>
        private void btnBrowseSaveDirectory_Click(object sender, RoutedEventArgs e)
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                var result = fbd.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    txtSaveDirectory.Text = fbd.SelectedPath;
                }
            }
        }
        /// <summary>
        /// Adds _1, _2, and so on to the original base name until no file exists at that path. For
        /// example, with book.epub and book_1.epub both present, the result is book_2.epub. The
        /// suffix is never stacked, so book_1_1 cannot occur. A path that is already free is
        /// returned unchanged.
        /// </summary>
        private string GetUniqueOutputPath(string desiredPath)
        {
            string directory = Path.GetDirectoryName(desiredPath);
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(desiredPath);
            string extension = Path.GetExtension(desiredPath);
            int counter = 1;
            string newPath = desiredPath;
            while (File.Exists(newPath))
            {
                newPath = Path.Combine(directory, $"{fileNameWithoutExt}_{counter}{extension}");
                counter++;
            }
            return newPath;
        }
        /// <summary>
        /// Delegates to ThemedSaveLocationDialog. ProcessEBookFileAsync reads the result's
        /// WasCancelled, IsSuccess and Path, in that order.
        /// </summary>
        private SaveLocationResult GetSafeOutputPath(string originalPath, string fileName)
        {
            return ThemedSaveLocationDialog.GetSafeOutputPath(originalPath, fileName);
        }
        /// <summary>
        /// Every 500 ms the label cycles "Converting", "Converting.", "Converting..",
        /// "Converting...". It runs right after AnimateConversionButtonToCancel, so on btnConvert
        /// this text replaces the Cancel label, while the compact button keeps Cancel.
        /// </summary>
        private void StartConversionAnimation()
        {
            dotCount = 0;
            btnConvert.Content = T("Converting", Array.Empty<object>());
            conversionTimer = new DispatcherTimer();
            conversionTimer.Interval = TimeSpan.FromMilliseconds(500);
            conversionTimer.Tick += (s, e) =>
            {
                dotCount = (dotCount + 1) % 4;
                btnConvert.Content = T("Converting", Array.Empty<object>()) + new string('.', dotCount);
            };
            conversionTimer.Start();
        }
        /// <summary>
        /// Puts a fixed "Convert" label back at once. ResetConversionButtonAnimated later replaces
        /// it with the label saved in the constructor.
        /// </summary>
        private void StopConversionAnimation()
        {
            if (conversionTimer != null)
            {
                conversionTimer.Stop();
                conversionTimer = null;
            }
            btnConvert.Content = T("Convert", Array.Empty<object>());
        }
        /// <summary>
        /// Both the main and compact buttons are switched, because either one may be visible
        /// depending on the layout.
        /// </summary>
        private void AnimateConversionButtonToCancel()
        {
            AnimateButtonToCancel(btnConvert, T("Cancel", Array.Empty<object>()));
            AnimateButtonToCancel(CompactButtonPanel, T("Cancel", Array.Empty<object>()));
        }
        /// <summary>
        /// A new, unfrozen brush is assigned so its Color can be animated; brushes taken from
        /// resources may be frozen and cannot be. The grey fallback is used when CancelButtonBrush
        /// is missing or is not a solid brush. The animation has no From value, so it starts from
        /// the new brush's current color.
        /// </summary>
        private void AnimateButtonToCancel(Button button, string cancelText)
        {
            if (button == null) return;
            var cancelColor = (Application.Current.Resources["CancelButtonBrush"] as SolidColorBrush)?.Color ?? Color.FromRgb(84, 110, 122);
            var animBrush = new SolidColorBrush();
            button.Background = animBrush;
            var colorAnimation = new ColorAnimation
            {
                To = cancelColor,
                Duration = TimeSpan.FromMilliseconds(300)
            };
            animBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            button.Content = cancelText;
        }
        /// <summary>
        /// A frozen brush is cloned first, because a frozen brush cannot be animated. The method
        /// waits 300 ms, matching the animation, and then ClearValue removes the local Background
        /// so the style's value applies again. A background that is not a solid brush is not
        /// animated, but is still cleared after the delay.
        /// </summary>
        private async Task ResetButtonAnimated(Button button, Brush originalBackground, string originalText)
        {
            if (button == null) return;

            var originalColor = (originalBackground as SolidColorBrush)?.Color ?? Colors.Transparent;

            if (button.Background is SolidColorBrush currentSolid)
            {
                var targetBrush = currentSolid.IsFrozen ? currentSolid.Clone() : currentSolid;
                button.Background = targetBrush;

                var colorAnimation = new ColorAnimation
                {
                    To = originalColor,
                    Duration = TimeSpan.FromMilliseconds(300)
                };
                targetBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }

            await Task.Delay(300);
            button.ClearValue(Button.BackgroundProperty);
            button.Content = originalText;
        }
        /// <summary>
        /// The two resets are awaited one after another, so the compact button starts after the
        /// main one and the whole reset takes about 600 ms.
        /// </summary>
        private async Task ResetConversionButtonAnimated()
        {
            await ResetButtonAnimated(btnConvert, _originalConvertButtonBackground, _originalConvertButtonText);
            await ResetButtonAnimated(CompactButtonPanel, _originalConvertButtonBackground, _originalConvertButtonText);
        }
        /// <summary>
        /// Declared async void as a click handler. It is also called directly from LoadFiles with
        /// null arguments. It either cancels the run in progress or validates the input, makes the
        /// converter available, and processes each queued file in order. Each status path that
        /// returns early does so before any run state is set, so no cleanup is needed on those
        /// paths.
        /// </summary>
        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            // A click during a run only requests cancellation. The token reaches the file being
            // converted, and the loop stops at its next check.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                SetStatus(T("Cancelling conversion...", Array.Empty<object>()));
                return;
            }
            if (ebookFiles.Count == 0)
            {
                SetStatus(T("No eBook files to convert.", Array.Empty<object>()));
                return;
            }
            // Trimmed and lower-cased, so "EPUB" becomes "epub" for building the extension and
            // comparing formats.
            var toFormat = (cbToFormat.SelectedItem as string)?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(toFormat))
            {
                SetStatus(T("Select a target format.", Array.Empty<object>()));
                return;
            }
            // When the converter is missing, a bundled archive is extracted if there is one;
            // otherwise the module is downloaded. If either step fails, the run stops with a
            // status message.
            if (!EbookConverterUtility.IsEbookConverterInstalled())
            {
                if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.EbookConverter))
                {
                    SetStatus(T("Preparing eBook converter for first use...", Array.Empty<object>()));
                    if (!await HeadlessModuleExtractor.TryExtractBundledModuleWithPopupAsync(ModuleManager.ModuleType.EbookConverter))
                    {
                        SetStatus(T("Failed to prepare eBook converter. Please try again.", Array.Empty<object>()));
                        return;
                    }
                }
                else
                {
                    SetStatus(T("eBook converter not installed. Downloading...", Array.Empty<object>()));
                    if (!await ModuleDownloadHelper.DownloadModuleWithBannerAsync(
                        Window.GetWindow(this),
                        ModuleManager.ModuleType.EbookConverter,
                        T("eBook Converter", Array.Empty<object>()),
                        T("eBook conversion requires additional files", Array.Empty<object>())))
                    {
                        SetStatus(T("eBook conversion requires additional files. Operation canceled.", Array.Empty<object>()));
                        return;
                    }
                }
            }
            var toConvert = ebookFiles.ToList();
            bool? customSave = chkCustomSave.IsChecked;
            // Custom save needs a folder. Without one the run does not start.
            if (customSave == true && string.IsNullOrEmpty(txtSaveDirectory.Text))
            {
                SetStatus(T("Please select a save directory.", Array.Empty<object>()));
                return;
            }
            isConverting = true;
            // Convert stays enabled during the run because it now works as the Cancel button.
            btnConvert.IsEnabled = true;
            AnimateConversionButtonToCancel();
            StartConversionAnimation();
            lvEbookFiles.IsEnabled = false;
            _cancellationTokenSource = new CancellationTokenSource();
            int totalFiles = ebookFiles.Count;
            int successfulConversions = 0;
            var failedInfo = new List<(string FileName, string Error, string FilePath, string TargetFormat, string AiReport)>();
            bool userCancelled = false;
            bool saveLocationCancelled = false;
            try
            {
                // A snapshot is taken because successful files are removed from ebookFiles inside
                // the loop. Enumerating the ObservableCollection itself while changing it would
                // throw.
                var filesToProcess = new List<EBookFileItem>(ebookFiles);
                foreach (EBookFileItem file in filesToProcess)
                {
                    // The token is checked before each file, so a cancel made between files stops
                    // the loop before the next file starts.
                    var cancellationToken = _cancellationTokenSource.Token;
                    if (cancellationToken.IsCancellationRequested)
                    {
                        userCancelled = true;
                        break;
                    }

                    // Update progress to show we're starting this file
                    int filePercentage = (int)Math.Round((successfulConversions * 100.0) / totalFiles);
                    SetProgressStatus(T("Converting... {0}%", filePercentage));

                    // Capture outer counter so the progress lambda always sees the
                    // committed-file count from BEFORE this file started.
                    int capturedSuccess = successfulConversions;
                    // ConvertAsync reports 0–100 per file. Convert to overall percent:
                    //   overall = (committedSuccess * 100 + filePct) / totalFiles
                    var progress = new Progress<double>(pct =>
                    {
                        double filePct = ConversionProgress.NormalizePercent(pct);
                        int overallPct;
                        if (totalFiles == 1)
                        {
                            // For a single file, the file percentage is the overall percentage.
                            overallPct = ConversionProgress.NormalizeRoundedPercent(filePct);
                        }
                        else
                        {
                            // Worked example: with 4 files, 1 already successful and the current
                            // file at 50%, the result is (100 + 50) / 4 = 37.5, which Math.Round's
                            // round-half-to-even turns into 38. Failed files add nothing to
                            // capturedSuccess.
                            overallPct = (int)Math.Round((capturedSuccess * 100.0 + filePct) / totalFiles);
                        }
                        SetProgressStatus(T("Converting... {0}%", overallPct));
                    });
                    // isCancelled here means the save-location dialog was dismissed. A token
                    // cancellation comes back as a plain failure and is picked up by the token
                    // check below.
                    var (success, isCancelled, aiReport) = await ProcessEBookFileAsync(file, toFormat, _cancellationTokenSource.Token, progress);
                    // Stops the whole run. The queue is kept, and ResetUI is skipped further down.
                    if (isCancelled)
                    {
                        saveLocationCancelled = true;
                        break;
                    }
                    // Check before counting: if cancelled right after the file finishes,
                    // the file must not be removed and left visually as pending.
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        userCancelled = true;
                        break;
                    }
                    // Successful files leave the queue. Failed files stay and are recorded for the
                    // failure popup.
                    if (success)
                    {
                        successfulConversions++;
                        ebookFiles.Remove(file);
                    }
                    else
                    {
                        // The message from ProcessEBookFileAsync goes into the Error slot, and
                        // AiReport is left null.
                        failedInfo.Add((file.FileName, aiReport, file.FilePath, toFormat, null));
                    }
                    // Recalculate with updated success count
                    int newPercentage = (int)Math.Round((successfulConversions * 100.0) / totalFiles);
                    SetProgressStatus(T("Converting... {0}%", newPercentage));
                }
                // The messages are checked in order: save-location cancel first, then any user
                // cancel, then the success count, for example "Converted 3 of 4 eBook files
                // successfully."
                if (saveLocationCancelled)
                {
                    SetStatus(T("Conversion canceled - no save location selected.", Array.Empty<object>()));
                }
                else if (userCancelled || _cancellationTokenSource?.Token.IsCancellationRequested == true)
                {
                    SetStatus(T("Conversion canceled.", Array.Empty<object>()));
                }
                else
                {
                    SetStatus(T("Converted {0} of {1} eBook files successfully.", successfulConversions, totalFiles));
                }
                // Only a save-location cancel keeps the queue. A finished or user-cancelled run
                // clears every remaining entry, failed ones included.
                if (!saveLocationCancelled)
                {
                    ResetUI();
                }
            }
            catch (Exception ex)
            {
                SetStatus(T("Error during conversion: {0}", ex.Message));
            }
            finally
            {
                // Restores the UI, then waits for the roughly 600 ms button reset before disposing
                // the token source. Until then _cancellationTokenSource is still set, so a click
                // during that time takes the cancel branch. The failure popup appears last, and
                // only for runs that were not cancelled.
                StopConversionAnimation();
                isConverting = false;
                lvEbookFiles.IsEnabled = true;
                if (ebookFiles.Count > 0)
                {
                    UpdateFileListVisibility();
                    lvEbookFiles.SelectedIndex = 0;
                }
                btnConvert.IsEnabled = ebookFiles.Count > 0;
                await ResetConversionButtonAnimated();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
                if (!userCancelled && !saveLocationCancelled && failedInfo.Count > 0)
                {
                    BugReportHelper.ShowConversionFailurePopup(this, failedInfo);
                }
            }
        }
        /// <summary>
        /// Chooses the output path in one of three ways, gives it a unique name, and converts. On
        /// success it records a history entry, may show the upgrade popup, and deletes the original
        /// when replacing. It returns (success, isCancelled, message). isCancelled is true only
        /// when the save-location dialog was cancelled; a token cancellation returns false with a
        /// message, and the caller detects it through the token.
        /// </summary>
        private async Task<(bool success, bool isCancelled, string aiErrorReport)> ProcessEBookFileAsync(EBookFileItem file, string toFormat, CancellationToken cancellationToken, IProgress<double> progress = null)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // toFormat is already lower-case, so "mobi" becomes ".mobi".
                string outExt = "." + toFormat.ToLower();
                // This reads chkReplaceOriginal, which the constructor loads from settings, so the
                // checkbox's current state decides whether the original is replaced.
                bool replaceOriginal = chkReplaceOriginal.IsChecked == true;
                string outputPath;
                // Replace mode keeps the source folder and name with the new extension. Custom
                // save uses the chosen folder. Otherwise ThemedSaveLocationDialog decides, and may
                // ask the user.
                if (replaceOriginal)
                {
                    outputPath = Path.ChangeExtension(file.FilePath, outExt);
                }
                else if (chkCustomSave.IsChecked == true && !string.IsNullOrEmpty(txtSaveDirectory.Text))
                {
                    string fileName = Path.GetFileNameWithoutExtension(file.FilePath) + outExt;
                    outputPath = Path.Combine(txtSaveDirectory.Text, fileName);
                }
                else
                {
                    string dir = Path.GetDirectoryName(file.FilePath);
                    string outFileName = Path.GetFileNameWithoutExtension(file.FilePath) + outExt;
                    var safeResult = GetSafeOutputPath(dir, outFileName);
                    if (safeResult.WasCancelled)
                    {
                        return (false, true, null);
                    }
                    if (!safeResult.IsSuccess)
                    {
                        return (false, false, "Unable to resolve a writable save location.");
                    }
                    outputPath = safeResult.Path;
                }
                // Checked again because the save-location step may have waited for the user.
                cancellationToken.ThrowIfCancellationRequested();
                // When the path already exists, a numbered name is used. This includes the source
                // file itself in replace mode when its extension already matches the target, so
                // the source is never overwritten.
                outputPath = GetUniqueOutputPath(outputPath);
                bool success;
                string errorMessage = null;
                // Exceptions from the converter, including a cancellation raised inside it, become
                // a failure message here. The history and deletion branch is then skipped.
                try
                {
                    var result = await EBookConverter.ConvertAsync(file.FilePath, outputPath, conversionOptions, cancellationToken, progress);
                    success = result.success;
                    errorMessage = result.message;
                }
                catch (Exception ex)
                {
                    success = false;
                    errorMessage = "EBook conversion failed: " + ex.Message;
                }
                // Success also requires the output file to exist on disk, so a run reported as
                // successful that left no file is treated as a failure.
                if (success && File.Exists(outputPath))
                {
                    long newSize = new FileInfo(outputPath).Length;
                    string sizeStr = FormatBytes(newSize);
                    file.NewSize = sizeStr;
                    file.IsProcessed = true;
                    UpdateFileInfoDisplay(file);
                    // FromFormat and ToFormat are upper-case without dots, for example PDF and
                    // EPUB, and WasReplaced records whether replace mode was on.
                    ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                    {
                        FileName = file.FileName,
                        OriginalPath = file.FilePath,
                        OutputPath = outputPath,
                        OriginalSize = file.OriginalSize,
                        NewSize = newSize,
                        TimeStamp = DateTime.Now,
                        ConversionType = "eBook",
                        FromFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                        ToFormat = toFormat.ToUpper(),
                        WasReplaced = replaceOriginal,
                        Status = "Success"
                    });
                    // The free check goes through the app's LicenseManager with null-conditional
                    // access, so a missing manager or license counts as not free.
                    // UpgradePromptManager decides whether the popup is shown.
                    bool isFree = ((App)Application.Current).LicenseManager?.CurrentLicense?.LicenseType == "Free";
                    if (UpgradePromptManager.ShouldShowAfterConversion(isFree))
                    {
                        ThankYouPopup();
                    }
                    // The original is deleted only after a confirmed output, and never when both
                    // paths are the same. If the delete fails, the file is reported as failed even
                    // though the output was written, so it stays in the queue.
                    if (replaceOriginal)
                    {
                        try
                        {
                            if (File.Exists(file.FilePath) && file.FilePath != outputPath)
                            {
                                File.Delete(file.FilePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            return (false, false, "Error replacing original file: " + ex.Message);
                        }
                    }
                    return (true, false, null);
                }
                else
                {
                    return (false, false, errorMessage ?? "Conversion failed.");
                }
            }
            catch (OperationCanceledException)
            {
                return (false, false, "Conversion canceled by user.");
            }
            catch (Exception ex)
            {
                return (false, false, "EBook conversion failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Shows EBookConversionOptionsPopup in a borderless modal window with the same
        /// fade-and-scale entrance as the other popups. btnClose fades it out and shrinks it back
        /// to 0.9 before closing. Any exception is swallowed. ShowDialog blocks until the window
        /// closes.
        /// </summary>
        public void ShowOptionsPopup()
        {
            try
            {
                var owner = Window.GetWindow(this);
                var optionsWindow = new Window
                {
                    Owner = owner,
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

                var optionsPopup = new EBookConversionOptionsPopup();
                var scale = new ScaleTransform(0.9, 0.9);
                optionsPopup.RenderTransform = scale;
                optionsPopup.RenderTransformOrigin = new Point(0.5, 0.5);
                // The popup edits are copied back only through OptionsApplied, which replaces the
                // options and persists them. The panel's save checkboxes decide at conversion time,
                // so the popup starts from them and hands its choices back to them.
                conversionOptions.ReplaceOriginal = chkReplaceOriginal.IsChecked == true;
                conversionOptions.CustomSaveDirectory = chkCustomSave.IsChecked == true ? txtSaveDirectory.Text : "";
                optionsPopup.LoadOptions(conversionOptions);

                // Filter fields based on initially selected format
                if (cbToFormat != null && cbToFormat.SelectedItem != null)
                {
                    // Passes the current target format name, such as "EPUB", to the popup.
                    optionsPopup.UpdateFormatSupport(cbToFormat.SelectedItem.ToString());
                }
                // Replaces the options object as a whole, saves it, and then copies the replace
                // and custom-folder choices back into the panel's checkboxes and textbox.
                optionsPopup.OptionsApplied += (s, args) =>
                {
                    conversionOptions = args.Options;
                    SaveOptionsToSettings();
                    chkReplaceOriginal.IsChecked = conversionOptions.ReplaceOriginal;
                    chkCustomSave.IsChecked = !string.IsNullOrEmpty(conversionOptions.CustomSaveDirectory);
                    if (chkCustomSave.IsChecked == true) txtSaveDirectory.Text = conversionOptions.CustomSaveDirectory;
                };
                optionsPopup.btnClose.Click += (s, e) =>
                {
                    var closeAnimation = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(150));
                    closeAnimation.Completed += (_, __) => optionsWindow.Close();
                    optionsWindow.BeginAnimation(UIElement.OpacityProperty, closeAnimation);
                    var scaleAnimation = new DoubleAnimation(1.0, 0.9, TimeSpan.FromMilliseconds(150));
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };
                optionsWindow.Content = optionsPopup;
                optionsWindow.Loaded += (s, e) =>
                {
                    var opacityAnimation = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(200));
                    var scaleAnimation = new DoubleAnimation(0.9, 1.0, TimeSpan.FromMilliseconds(200));
                    optionsWindow.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };
                optionsWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Loads, changes and saves the settings, so settings this method does not touch keep their
        /// values. Enums are stored as their names, which the constructor parses back. An empty
        /// CustomSaveDirectory clears DefaultCustomSaveDirectory, so custom save starts off at the
        /// next launch.
        /// </summary>
        private void SaveOptionsToSettings()
        {
            var currentSettings = UserSettings.LoadSettings();
            currentSettings.EBookConversionQuality = conversionOptions.Quality.ToString();
            currentSettings.EBookConversionLayout = conversionOptions.Layout.ToString();
            currentSettings.EBookConversionFonts = conversionOptions.Fonts.ToString();
            currentSettings.EBookEpubVersion = conversionOptions.EpubVersion.ToString();
            currentSettings.EBookTocPlacement = conversionOptions.TocPlacement.ToString();
            currentSettings.EBookJustification = conversionOptions.Justification.ToString();
            currentSettings.EBookReplaceOriginal = conversionOptions.ReplaceOriginal;
            currentSettings.DefaultCustomSaveDirectory = conversionOptions.CustomSaveDirectory;
            currentSettings.EBookPreserveHyperlinks = conversionOptions.PreserveHyperlinks;
            currentSettings.EBookOptimizeImages = conversionOptions.OptimizeImages;
            currentSettings.EBookEmbedFonts = conversionOptions.EmbedFonts;
            currentSettings.EBookAddTOC = conversionOptions.AddTOC;
            currentSettings.EBookIncludeMeta = conversionOptions.IncludeMeta;
            currentSettings.EBookBaseFontSize = conversionOptions.BaseFontSize;
            currentSettings.EBookLineHeight = conversionOptions.LineHeight;
            currentSettings.EBookMarginLeft = conversionOptions.MarginLeft;
            currentSettings.EBookMarginRight = conversionOptions.MarginRight;
            currentSettings.EBookMarginTop = conversionOptions.MarginTop;
            currentSettings.EBookMarginBottom = conversionOptions.MarginBottom;
            currentSettings.EBookSmartPunctuation = conversionOptions.SmartPunctuation;
            currentSettings.EBookRemoveParagraphSpacing = conversionOptions.RemoveParagraphSpacing;
            currentSettings.EBookDisableFontRescaling = conversionOptions.DisableFontRescaling;
            currentSettings.EBookLinearizeTables = conversionOptions.LinearizeTables;
            currentSettings.EBookDeviceOutputProfile = conversionOptions.DeviceOutputProfile.ToString();
            currentSettings.EBookMobiFileType = conversionOptions.MobiFileType;
            currentSettings.EBookMobiTOCAtStart = conversionOptions.MobiTOCAtStart;
            currentSettings.EBookMobiNoInlineTOC = conversionOptions.MobiNoInlineTOC;
            currentSettings.EBookPdfPageSize = conversionOptions.PdfPageSize.ToString();
            currentSettings.EBookPdfCustomSize = conversionOptions.PdfCustomSize;
            currentSettings.EBookPdfAddPageNumbers = conversionOptions.PdfAddPageNumbers;
            currentSettings.EBookPdfPreserveCoverAspectRatio = conversionOptions.PdfPreserveCoverAspectRatio;
            currentSettings.EBookPdfNoCover = conversionOptions.PdfNoCover;
            currentSettings.EBookDocxPageSize = conversionOptions.DocxPageSize;
            currentSettings.EBookDocxNoCover = conversionOptions.DocxNoCover;
            currentSettings.EBookDocxNoTOC = conversionOptions.DocxNoTOC;
            currentSettings.EBookEnableHeuristics = conversionOptions.EnableHeuristics;
            currentSettings.EBookKeepLigatures = conversionOptions.KeepLigatures;
            currentSettings.EBookEPUBInlineTOC = conversionOptions.EPUBInlineTOC;
            currentSettings.EBookEPUBNoSVGCover = conversionOptions.EPUBNoSVGCover;
            currentSettings.EBookEPUBPreserveCoverAspectRatio = conversionOptions.EPUBPreserveCoverAspectRatio;
            currentSettings.EBookEPUBFlatten = conversionOptions.EPUBFlatten;
            currentSettings.EBookChapterMarking = conversionOptions.ChapterMarking.ToString();
            currentSettings.EBookPrettyPrint = conversionOptions.PrettyPrint;
            UserSettings.SaveSettings(currentSettings);
        }
        /// <summary>
        /// Empties the queue and restores the drop prompt and preview, with both Convert buttons
        /// disabled. txtFileInfo and the drop-area padding are left as they are.
        /// </summary>
        private void ResetUI()
        {
            ebookFiles.Clear();
            DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop your eBooks here or click to browse", Array.Empty<object>()));
            previewContent.Visibility = Visibility.Visible;
            lvEbookFiles.Visibility = Visibility.Collapsed;
            btnConvert.IsEnabled = false;
            CompactButtonPanel.IsEnabled = false;
        }
        /// <summary>
        /// Forwards to the main window only when it is a MainWindow. Otherwise the message is
        /// dropped without notice.
        /// </summary>
        private void SetStatus(string message)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.SetStatus(message);
            }
        }
        /// <summary>
        /// Forwards progress text in the same way as SetStatus, and is dropped without notice if
        /// the main window is not a MainWindow.
        /// </summary>
        private void SetProgressStatus(string message)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.SetProgressStatus(message);
            }
        }
        /// <summary>
        /// Built the same way as ThankYouPopup, but with the multi-file licence message. LoadFiles
        /// calls it for free licenses and starts its re-enable timer only after this modal window
        /// closes, so the drop area stays disabled until 0.5 s after the popup is dismissed.
        /// </summary>
        private void ShowMultiFileConversionPopup()
        {
            try
            {
                var owner = Window.GetWindow(this);
                var popupWindow = new Window
                {
                    Owner = owner,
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
                var popupContainer = new Grid
                {
                    Margin = new Thickness(20)
                };
                var popupBorder = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };
                var mainStack = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };
                // The translation key contains an en dash in "Multi–file", so a translation entry
                // must use that exact key to match.
                var headerText = new TextBlock
                {
                    Text = T("Multi–file conversion is only available with Basic or Pro license.", Array.Empty<object>()),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                mainStack.Children.Add(headerText);
                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var closeButton = new Button
                {
                    Content = T("Close", Array.Empty<object>()),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                closeButton.Click += delegate
                {
                    var closeAnimation1 = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(150.0));
                    closeAnimation1.Completed += delegate
                    {
                        popupWindow.Close();
                    };
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, closeAnimation1);
                };
                var upgradeButton = new Button
                {
                    Content = T("Upgrade", Array.Empty<object>()),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                // Hands this popup and the owning window to CheckoutPurchaseLauncher, which fades
                // the popup out before opening the upgrade page.
                upgradeButton.Click += delegate
                {
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");
                };
                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                mainStack.Children.Add(buttonPanel);
                popupBorder.Child = mainStack;
                popupContainer.Children.Add(popupBorder);
                popupWindow.Content = popupContainer;
                var scale = new ScaleTransform(0.9, 0.9);
                popupContainer.RenderTransform = scale;
                popupContainer.RenderTransformOrigin = new Point(0.5, 0.5);
                popupWindow.Loaded += delegate
                {
                    var opacityAnimation = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(200.0));
                    var scaleAnimation = new DoubleAnimation(0.9, 1.0, TimeSpan.FromMilliseconds(200.0));
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }
    }
}
