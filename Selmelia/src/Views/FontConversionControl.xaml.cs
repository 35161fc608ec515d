/*
 * Provides a WPF panel that collects font files by drag-and-drop or a file dialog, keeps them in
 * an observable list, and converts each one to a chosen format through
 * ConversionRetryOrchestrator. Dropped files first pass through FileTypeRouter, so only files
 * routed to this tab reach LoadFiles, which filters them by extension and duplicate path and then
 * refreshes the preview, list and convert buttons. Options live in one FontConversionOptions
 * object that is seeded from UserSettings, edited through a modal popup, and written back on each
 * apply and at the start of every run. btnConvert_Click runs the batch one file at a time: it
 * builds an output path per file, reports overall progress, records history and removes each
 * converted file from the list. isProcessing and conversionCts are the shared run state: they
 * block new files while a batch runs and turn the convert button into a cancel button.
 */
using Selmelia.Modules;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Selmelia.Utilities;
using static Selmelia.Utilities.LocalizationManager;

namespace Selmelia.Views
{
    /// <summary>
    /// Interaction logic for FontConversionControl.xaml
    /// </summary>
    public partial class FontConversionControl : UserControl
    {
        /// <summary>
        /// Backing list bound to lvFontFiles. The display helpers read its Count to choose between
        /// the single-file preview (0 or 1 item) and the list view (2 or more).
        /// </summary>
        private readonly ObservableCollection<FontFileItem> fontFiles = new ObservableCollection<FontFileItem>();
        /// <summary>
        /// Upper-case format names offered in cbToFormat, built once in the constructor. Typed
        /// combo text must match one of these before it is saved as the last-used format.
        /// </summary>
        private readonly List<string> conversionTargets;
        /// <summary>
        /// Dot-prefixed input extensions, compared case-insensitively, that LoadFiles accepts.
        /// </summary>
        private readonly HashSet<string> supportedExtensions;

        /// <summary>
        /// Non-null only while a batch runs. btnConvert_Click uses its presence to choose between
        /// starting a run and cancelling the current one, and its finally block disposes and clears
        /// it.
        /// </summary>
        private CancellationTokenSource? conversionCts;
        /// <summary>
        /// True for the whole of a conversion run. The drag handlers, the click-to-browse handler
        /// and auto-convert in LoadFiles all check it, so files can't be added mid-run.
        /// </summary>
        private bool isProcessing;
        /// <summary>
        /// Holds the layout last applied, so UserControl_SizeChanged rewrites the layout only when
        /// the control crosses the compact threshold.
        /// </summary>
        private bool isCompactMode;
        /// <summary>
        /// Cycles 0–3 on each timer tick to animate the trailing dots on the convert buttons.
        /// </summary>
        private int dotCount;
        /// <summary>
        /// Ticks every 350 ms between StartProcessingAnimation and StopProcessingAnimation.
        /// </summary>
        private readonly DispatcherTimer conversionTimer = new DispatcherTimer();
        /// <summary>
        /// Position of the selected item in fontFiles, or -1 when nothing is selected.
        /// lvFontFiles_SelectionChanged keeps it up to date.
        /// </summary>
        private int selectedIndex = -1;
        /// <summary>
        /// The single options object read by BuildOutputPath and passed to the converter. The
        /// options popup replaces it wholesale, while the ReplaceOriginal checkbox and the target
        /// combo write into its fields.
        /// </summary>
        private FontConversionOptions conversionOptionsSettings = new FontConversionOptions();

        public FontConversionControl()
        {
            // InitializeComponent must run first because every following line touches named XAML
            // elements.
            InitializeComponent();

            conversionTargets = BuildConversionTargets();
            supportedExtensions = BuildSupportedExtensions();

            // Because the collection is bound, adding or removing items updates the list view with
            // no further calls.
            lvFontFiles.ItemsSource = fontFiles;
            cbToFormat.SelectionChanged += cbToFormat_SelectionChanged;
            cbToFormat.LostKeyboardFocus += cbToFormat_LostKeyboardFocus;

            foreach (var target in conversionTargets)
            {
                cbToFormat.Items.Add(target);
            }

            // The settings snapshot seeds the options object. TargetFormat is stored without a dot
            // and in lower case, but btnConvert_Click overwrites it from the combo text before
            // each run.
            var initialSettings = UserSettings.LoadSettings();
            conversionOptionsSettings = new FontConversionOptions
            {
                TargetFormat = (initialSettings.DefaultFontFileType ?? "WOFF2").Trim('.').ToLowerInvariant(),
                ReplaceOriginal = initialSettings.FontReplaceOriginal,
                UseCustomSaveDirectory = initialSettings.FontUseCustomSaveDirectory,
                CustomSaveDirectory = initialSettings.FontCustomSaveDirectory ?? string.Empty,
                OptimizeForWeb = initialSettings.FontOptimizeForWeb,
                EnableVerboseLogging = initialSettings.FontEnableVerboseLogging,
                EmitJsonLog = initialSettings.FontEmitJsonLog,
                MinifyJsonLog = initialSettings.FontMinifyJsonLog,
                ThreadCount = initialSettings.FontThreadCount,
                Woff2Quality = initialSettings.FontWoff2Quality,
                RecursiveScan = initialSettings.FontRecursiveScan
            };
            string defaultTarget;
            // "Last Used" is a sentinel value for the saved default. It defers to
            // LastUsedFontFileType and falls back to WOFF2 when that is empty; any other non-blank
            // value is used as stored.
            if (initialSettings.DefaultFontFileType == "Last Used")
            {
                defaultTarget = string.IsNullOrEmpty(initialSettings.LastUsedFontFileType) ? "WOFF2" : initialSettings.LastUsedFontFileType;
            }
            else
            {
                defaultTarget = string.IsNullOrWhiteSpace(initialSettings.DefaultFontFileType) ? "WOFF2" : initialSettings.DefaultFontFileType;
            }
            // The match ignores case, so a saved "woff2" still selects "WOFF2". An unknown value
            // falls back to the first entry in conversionTargets.
            if (conversionTargets.Contains(defaultTarget, StringComparer.OrdinalIgnoreCase))
            {
                cbToFormat.Text = defaultTarget;
            }
            else
            {
                cbToFormat.Text = conversionTargets.Count > 0 ? conversionTargets.First() : "WOFF2";
            }

            // These calls set up the empty-state layout: the checkbox reflects the loaded options,
            // the preview shows the drop prompt, and both convert buttons start disabled because
            // the list is empty.
            ApplyOptionsToMainUi();
            UpdateSupportedFormatsText();
            UpdateFileListVisibility();
            UpdateFileSummary();

            // The interval is set here, but the timer only starts in StartProcessingAnimation.
            conversionTimer.Interval = TimeSpan.FromMilliseconds(350);
            conversionTimer.Tick += ConversionTimer_Tick;
        }

        /// <summary>
        /// Updates the target format ComboBox to reflect the latest default setting.
        /// </summary>
        public void UpdateDefaultFormat()
        {
            // Rereads settings, so a default changed elsewhere takes effect without recreating the
            // control.
            var settings = UserSettings.LoadSettings();
            string defaultTarget;
            if (settings.DefaultFontFileType == "Last Used")
            {
                defaultTarget = string.IsNullOrEmpty(settings.LastUsedFontFileType) ? "WOFF2" : settings.LastUsedFontFileType;
            }
            else
            {
                // Unlike the constructor, a blank or unmatched value leaves the combo's current
                // text unchanged.
                defaultTarget = settings.DefaultFontFileType;
            }
            // List.Contains here uses the default case-sensitive comparison against the upper-case
            // targets, so only an exact upper-case name such as "WOFF2" is applied.
            if (!string.IsNullOrEmpty(defaultTarget) && conversionTargets.Contains(defaultTarget))
            {
                cbToFormat.Text = defaultTarget;
            }
        }

        /// <summary>
        /// Looks up the localized template for key and applies string.Format only when arguments
        /// are passed. For example, T("{0} fonts loaded", 3) yields the translated text with 3
        /// filled in, while T("Convert") returns the translation untouched.
        /// </summary>
        private string T(string key, params object[] args)
        {
            string template = LocalizationManager.Instance.Translate(key);
            return args != null && args.Length > 0 ? string.Format(template, args) : template;
        }

        private static List<string> BuildConversionTargets()
        {
            var targets = new List<string>();
            // Format names are upper-cased for display, so "woff2" becomes "WOFF2". If
            // FontProcessor reports none, the fixed four-entry list keeps the combo usable.
            foreach (var format in FontProcessor.GetSupportedFormats())
            {
                targets.Add(format.ToUpperInvariant());
            }

            return targets.Count > 0
                ? targets
                : new List<string> { "TTF", "OTF", "WOFF", "WOFF2" };
        }

        private static HashSet<string> BuildSupportedExtensions()
        {
            var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var format in FontProcessor.GetSupportedInputFormats())
            {
                // Formats come back without a dot, so one is prepended to match Path.GetExtension
                // output: "ttf" becomes ".ttf".
                extensions.Add("." + format);
            }

            // Falls back to the four common font extensions when FontProcessor reports no input
            // formats.
            if (extensions.Count == 0)
            {
                extensions.UnionWith(new[] { ".ttf", ".otf", ".woff", ".woff2" });
            }

            return extensions;
        }

        private void UpdateSupportedFormatsText()
        {
            // Returns quietly if the named XAML element is not available.
            if (txtSupported is null)
            {
                return;
            }

            txtSupported.Text = T("Supported: TTF, OTF, WOFF, WOFF2");
        }


        /// <summary>
        /// Shows the options editor as a modal, borderless window centred on the owner. ShowDialog
        /// blocks until the popup closes itself through RequestClose, and any exception while
        /// building or showing it is caught, so the panel stays usable.
        /// </summary>
        public void ShowOptionsPopup()
        {
            try
            {
                var mainWindow = Window.GetWindow(this);
                var popupWindow = new Window
                {
                    Owner = mainWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0
                };

                var popup = new FontConversionOptionsPopup
                {
                    MinWidth = 420d,
                    MinHeight = 360d
                };

                // The popup fills its fields from the current options object.
                popup.LoadOptions(conversionOptionsSettings);

                var scaleTransform = new ScaleTransform(0.9, 0.9);
                popup.RenderTransform = scaleTransform;
                popup.RenderTransformOrigin = new Point(0.5, 0.5);

                // Applying replaces the shared options object, mirrors ReplaceOriginal onto the
                // main checkbox and writes the options to user settings at once, so they are kept
                // even if no conversion follows.
                popup.OptionsApplied += (s, e) =>
                {
                    conversionOptionsSettings = e.Options;
                    ApplyOptionsToMainUi();
                    PersistOptionsToSettings();
                };

                // Closing goes through the animation helper so the window fades out before it is
                // closed.
                popup.RequestClose += (_, _) => ClosePopupWithAnimation(popupWindow, scaleTransform);

                popupWindow.Content = popup;

                // The window is created fully transparent at 90% scale. On Loaded, opacity and
                // both scale axes animate together over 200 ms so the popup grows into place.
                popupWindow.Loaded += (_, _) =>
                {
                    var fadeAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleUp = new DoubleAnimation(0.9, 1.0, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleUp);
                };
                popupWindow.ShowDialog();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs a 160 ms fade and shrink. The window is closed only in the fade's Completed
        /// handler, because closing at once would cut the animation off.
        /// </summary>
        private static void ClosePopupWithAnimation(Window popupWindow, ScaleTransform scaleTransform)
        {
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(160));
            fadeOut.Completed += (_, _) => popupWindow.Close();

            popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);

            // Scale Down
            var scaleDown = new DoubleAnimation(1.0, 0.9, TimeSpan.FromMilliseconds(160));
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown);
        }

        /// <summary>
        /// Loads the current settings, overwrites only the font option fields and saves, so
        /// unrelated settings keep their stored values. The target format is not stored here; the
        /// combo handlers save it through LastUsedFontFileType.
        /// </summary>
        private void PersistOptionsToSettings()
        {
            var settings = UserSettings.LoadSettings();
            settings.FontReplaceOriginal = conversionOptionsSettings.ReplaceOriginal;
            settings.FontUseCustomSaveDirectory = conversionOptionsSettings.UseCustomSaveDirectory;
            settings.FontCustomSaveDirectory = conversionOptionsSettings.CustomSaveDirectory;
            settings.FontOptimizeForWeb = conversionOptionsSettings.OptimizeForWeb;
            settings.FontEnableVerboseLogging = conversionOptionsSettings.EnableVerboseLogging;
            settings.FontEmitJsonLog = conversionOptionsSettings.EmitJsonLog;
            settings.FontMinifyJsonLog = conversionOptionsSettings.MinifyJsonLog;
            settings.FontThreadCount = conversionOptionsSettings.ThreadCount;
            settings.FontWoff2Quality = conversionOptionsSettings.Woff2Quality;
            settings.FontRecursiveScan = conversionOptionsSettings.RecursiveScan;
            UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// Only ReplaceOriginal has a control on the main panel; the other options are edited
        /// solely in the popup. SyncOptionsFromUi copies the value back.
        /// </summary>
        private void ApplyOptionsToMainUi()
        {
            chkReplaceOriginal.IsChecked = conversionOptionsSettings.ReplaceOriginal;
        }

        private void ConversionTimer_Tick(object? sender, EventArgs e)
        {
            // The modulo keeps the count between 0 and 3. Successive ticks show one, two, then
            // three dots, then the bare word again.
            dotCount = (dotCount + 1) % 4;
            var baseText = T("Converting");
            var dots = new string('.', dotCount);
            btnConvert.Content = baseText + dots;
            btnCompactConvert.Content = baseText + dots;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The compact layout applies when either dimension is below its threshold; for
            // example, 500×480 is compact because the height is under 520.
            bool shouldBeCompact = e.NewSize.Width < 420 || e.NewSize.Height < 520;

            // Returning early when the mode is unchanged avoids reapplying margins and visibility
            // on every resize event.
            if (shouldBeCompact == isCompactMode)
            {
                return;
            }

            isCompactMode = shouldBeCompact;

            if (isCompactMode)
            {
                txtFileInfo.Visibility = Visibility.Collapsed;
                OptionsPanel.Visibility = Visibility.Collapsed;
                txtSupported.Visibility = Visibility.Collapsed;
                btnConvert.Visibility = Visibility.Collapsed;
                btnCompactConvert.Visibility = Visibility.Visible;
                // The compact button takes over the convert button's enabled state because only
                // one of the two is visible at a time.
                btnCompactConvert.IsEnabled = btnConvert.IsEnabled;

                DropArea.Height = 180;
                DropArea.MaxWidth = 350;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 10, 0, 10);
                FormatPanel.Margin = new Thickness(0, 0, 0, 10);
            }
            else
            {
                txtFileInfo.Visibility = Visibility.Visible;
                OptionsPanel.Visibility = Visibility.Visible;
                txtSupported.Visibility = Visibility.Visible;
                btnConvert.Visibility = Visibility.Visible;
                btnCompactConvert.Visibility = Visibility.Collapsed;

                DropArea.Height = 220;
                DropArea.MaxWidth = 400;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 0, 0, 20);
                FormatPanel.Margin = new Thickness(0, 0, 0, 15);
            }
            // Called last because it sets DropArea.Padding again from isCompactMode and the file
            // count, overriding the padding set above.
            UpdateFileListVisibility();
        }
        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            // While a batch runs, drops are refused and the cursor shows no-drop.
            if (isProcessing)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Only file drops get the copy effect; any other data format is shown as not accepted.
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

        private void DropArea_DragLeave(object sender, DragEventArgs e)
        {
            // Marking the event handled stops it from bubbling further; no visual state needs
            // resetting.
            e.Handled = true;
        }

        private void DropArea_DragOver(object sender, DragEventArgs e)
        {
            // DragOver fires repeatedly while the pointer moves, and the effect it sets is what
            // the cursor shows, so the DragEnter checks are repeated here.
            if (isProcessing)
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

        private void DropArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isProcessing)
            {
                return;
            }

            // Don't open the file dialog while the file list is shown
            if (fontFiles.Count > 1) return;

            // Multiselect lets one browse add several files. The filter also offers .json, and any
            // chosen file whose extension isn't in supportedExtensions is skipped later by
            // LoadFiles.
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Font Files|*.ttf;*.otf;*.woff;*.woff2;*.json|All Files|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                LoadFiles(dialog.FileNames);
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler. Handled is set first, so parent
        /// elements don't process the drop again even when it is rejected below.
        /// </summary>
        public async void DropArea_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;

            if (isProcessing)
            {
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Null or empty file arrays are ignored.
                if (files is not null && files.Length > 0)
                {
                    // RouteFiles returns a map from tab name to the files meant for that tab. The
                    // "_ExtractAndRoute" key collects archives that must be unpacked before they
                    // can be routed.
                    var routedFiles = FileTypeRouter.RouteFiles(files, "FontConversion", extractArchives: true);

                    // Handle archive extraction first
                    if (routedFiles.TryGetValue("_ExtractAndRoute", out var archiveMatches) && archiveMatches.Count > 0)
                    {
                        // Archive handling and cross-tab queuing both need the application's main
                        // window to be a MainWindow. Otherwise archives aren't extracted and files
                        // for other tabs aren't queued.
                        if (System.Windows.Application.Current.MainWindow is MainWindow mainWin)
                        {
                            // Awaited before anything else is routed, so the main window
                            // dispatches archive contents before this handler queues the remaining
                            // files.
                            await mainWin.ExtractAndRouteArchivesAsync(archiveMatches);
                        }
                    }

                    // Route non-matching files to other tabs, track where the most went
                    string? bestRoutedTab = null;
                    int bestCount = 0;
                    foreach (var route in routedFiles)
                    {
                        if (!route.Key.Equals("FontConversion", StringComparison.OrdinalIgnoreCase) && route.Key != "_ExtractAndRoute" && route.Value.Count > 0)
                        {
                            if (System.Windows.Application.Current.MainWindow is MainWindow mainWin)
                                mainWin.QueueFilesForTab(route.Key, route.Value);
                            // The strict greater-than keeps the first tab met on a tie; if two
                            // tabs each get three files, the first one stays bestRoutedTab.
                            if (route.Value.Count > bestCount)
                            {
                                bestCount = route.Value.Count;
                                bestRoutedTab = route.Key;
                            }
                        }
                    }

                    // Load FontConversion-routed files normally
                    if (routedFiles.TryGetValue("FontConversion", out var matchingFiles) && matchingFiles.Count > 0)
                    {
                        // Files meant for this tab take priority. The view switches to another tab
                        // only when none of the dropped files belong here.
                        LoadFiles(matchingFiles.ToArray());
                    }
                    else if (bestRoutedTab != null)
                    {
                        // No matching files here; switch to where the files actually went
                        if (System.Windows.Application.Current.MainWindow is MainWindow mainWin)
                            mainWin.SwitchToTab(bestRoutedTab);
                    }
                }
            }
        }

        /// <summary>
        /// Adds files to the list, enforces the free-license limit of one loaded file and refreshes
        /// the view. It may start a conversion itself when AutoConvertOnDrop is set. Null or empty
        /// input returns before the drop area is touched.
        /// </summary>
        public void LoadFiles(string[] filePaths)
        {
            if (filePaths is null || filePaths.Length == 0)
            {
                return;
            }

            // Disable the DropArea briefly to indicate processing
            DispatcherTimer? dropAreaTimer = null;
            if (DropArea is not null)
            {
                // Every return after this point starts the re-enable timer, so the drop area is
                // disabled for half a second and then re-enabled on each of those paths.
                DropArea.IsEnabled = false;
                dropAreaTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(0.5)
                };
                dropAreaTimer.Tick += (sender, args) =>
                {
                    DropArea.IsEnabled = true;
                    dropAreaTimer.Stop();
                };
            }

            // License check: free users can only have 1 file loaded total
            if (LicenseGuard.IsFree)
            {
                // Counts paths that exist on disk and aren't already loaded, comparing paths
                // case-insensitively. For example, one loaded file plus one new existing path
                // gives 2, which exceeds the limit and shows the upgrade popup without adding
                // anything.
                int candidateCount = filePaths.Count(path =>
                    File.Exists(path) && !fontFiles.Any(existing => string.Equals(existing.FilePath, path, StringComparison.OrdinalIgnoreCase)));
                if (fontFiles.Count + candidateCount > 1)
                {
                    ShowMultiFileConversionPopup();
                    dropAreaTimer?.Start();
                    return;
                }
            }

            // Read once, before the loop, only for the AutoConvertOnDrop flag used at the end.
            var settings = UserSettings.LoadSettings();

            int added = 0;
            FontFileItem? lastAdded = null;
            foreach (var path in filePaths)
            {
                // Each path must be non-blank, exist, carry a supported extension and not already
                // be in the list. A failed check skips only that path.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    continue;
                }

                var extension = Path.GetExtension(path);
                if (!supportedExtensions.Contains(extension))
                {
                    continue;
                }

                if (fontFiles.Any(m => string.Equals(m.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var info = new FileInfo(path);
                // The extension is stored upper-case without its dot, so ".woff" becomes "WOFF".
                // OriginalSize keeps the raw byte count for history, while FileSize holds the
                // display text.
                var item = new FontFileItem
                {
                    FileName = Path.GetFileName(path),
                    FilePath = path,
                    FileSize = FormatSize(info.Length),
                    Extension = extension.TrimStart('.').ToUpperInvariant(),
                    OriginalSize = info.Length
                };

                fontFiles.Add(item);
                added++;
                lastAdded = item;
            }

            // When nothing qualified, the view and status are left as they were.
            if (added == 0)
            {
                dropAreaTimer?.Start();
                return;
            }

            // The last file added becomes the selection and is scrolled into view. With a single
            // file the drop area names it; otherwise it shows the file count.
            if (lastAdded != null)
            {
                DisplayFontInfo(lastAdded);
                txtFileInfo.Text = $"{lastAdded.FileName} | {lastAdded.Extension} | {lastAdded.FileSize}";
                lvFontFiles.SelectedItem = lastAdded;
                lvFontFiles.ScrollIntoView(lastAdded);

                if (fontFiles.Count == 1)
                {
                    DropZoneTransitionHelper.ShowText(txtDropArea, T("Loaded: {0}", lastAdded.FileName));
                }
                else
                {
                    ShowFontMultiFileSummary();
                }
            }

            // Both buttons are enabled directly here, then UpdateFileListVisibility sets them
            // again from the file count.
            btnConvert.IsEnabled = true;
            btnCompactConvert.IsEnabled = true;
            UpdateFileListVisibility();
            UpdateFileSummary();
            SetStatus(T("{0} fonts loaded", fontFiles.Count));

            // Auto-conversion calls the click handler directly. The isProcessing check keeps a
            // load during a run from reaching the handler's cancel branch.
            if (settings.AutoConvertOnDrop && !isProcessing)
            {
                btnConvert_Click(this, new RoutedEventArgs());
            }

            dropAreaTimer?.Start();
        }

        private void lvFontFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Records the index of the newly selected item, or -1 when the selection is cleared,
            // then refreshes the preview text.
            if (lvFontFiles.SelectedItem is FontFileItem item)
            {
                selectedIndex = fontFiles.IndexOf(item);
                DisplayFontInfo(item);
            }
            else
            {
                selectedIndex = -1;
            }

            UpdateFileSummary();
        }

        /// <summary>
        /// Chooses one of three displays: the count summary whenever two or more files are loaded,
        /// whatever item is passed; the drop prompt when item is null; otherwise the file's name,
        /// size and format in the preview.
        /// </summary>
        private void DisplayFontInfo(FontFileItem? item)
        {
            if (fontFiles.Count > 1)
            {
                ShowFontMultiFileSummary();
                return;
            }

            if (item is null)
            {
                txtFontInfo.Visibility = Visibility.Collapsed;
                DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop your font files here or click to browse"));
                return;
            }

            txtFontInfo.Text = $"{item.FileName}\n{item.FileSize} | {item.Extension}";
            DropZoneTransitionHelper.FadeIn(txtFontInfo);
            // The drop prompt is hidden so the faded-in file details take its place.
            txtDropArea.Visibility = Visibility.Collapsed;

            if (txtFileInfo is not null)
            {
                txtFileInfo.Text = $"{item.FileName} | {item.Extension} | {item.FileSize}";
            }
        }

        /// <summary>
        /// Returns the summary text it displayed. When no files are loaded, it resets to the empty
        /// state and returns an empty string.
        /// </summary>
        private string ShowFontMultiFileSummary()
        {
            if (fontFiles.Count == 0)
            {
                txtFontInfo.Visibility = Visibility.Collapsed;
                DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop your font files here or click to browse"));
                if (txtFileInfo is not null)
                {
                    txtFileInfo.Text = T("File: --- | Format: --- | Size: ---");
                }
                return string.Empty;
            }

            string summary = T("{0} font files loaded", fontFiles.Count);
            DropZoneTransitionHelper.ShowText(txtDropArea, summary);
            txtFontInfo.Visibility = Visibility.Collapsed;
            if (txtFileInfo is not null)
            {
                txtFileInfo.Text = summary;
            }
            return summary;
        }

        /// <summary>
        /// Serves as both start and cancel. While conversionCts exists, a click only requests
        /// cancellation; the running loop sees it before its next file, and the token passed to the
        /// converter carries it into the current file.
        /// </summary>
        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            if (conversionCts is not null)
            {
                conversionCts.Cancel();
                SetStatus(T("Cancelling conversion..."));
                return;
            }

            if (fontFiles.Count == 0)
            {
                SetStatus(T("No font files to convert."));
                return;
            }

            // Uses the combo's text, so a typed format works. Surrounding spaces and dots are
            // removed: " .woff2 " becomes "woff2". A null text falls back to WOFF2.
            var targetExtension = (cbToFormat.Text ?? "WOFF2").Trim().Trim('.');
            if (string.IsNullOrWhiteSpace(targetExtension))
            {
                SetStatus(T("Select a target format."));
                return;
            }

            // Stops before any state changes when the custom-directory option is on but no
            // directory is set.
            if (conversionOptionsSettings.UseCustomSaveDirectory && string.IsNullOrWhiteSpace(conversionOptionsSettings.CustomSaveDirectory))
            {
                SetStatus(T("Please choose a save directory in the options popup."));
                return;
            }

            isProcessing = true;
            conversionCts = new CancellationTokenSource();
            StartProcessingAnimation();
            // Both buttons stay enabled during the run so a second click reaches the cancel branch
            // above. The list is disabled so the selection can't change mid-run.
            btnConvert.IsEnabled = true;
            btnCompactConvert.IsEnabled = true;
            lvFontFiles.IsEnabled = false;

            // The options are finalized and saved before the loop, so every file in this batch
            // uses the same checkbox value and target format.
            conversionOptionsSettings.TargetFormat = targetExtension.ToLowerInvariant();
            SyncOptionsFromUi();
            PersistOptionsToSettings();

            // The loop iterates a snapshot because successful items are removed from fontFiles
            // inside it.
            var filesToProcess = fontFiles.ToList();
            int totalFiles = filesToProcess.Count;
            int successCount = 0;
            bool wasCancelled = false;
            bool saveDialogCancelled = false;
            // Each failure keeps the file name, message, source path and target format for the
            // failure popup; this method always leaves the last field null.
            var failedFiles = new List<(string FileName, string ErrorMessage, string FilePath, string? TargetFormat, string? FullError)>();

            try
            {
                foreach (var item in filesToProcess)
                {
                    if (conversionCts.IsCancellationRequested)
                    {
                        wasCancelled = true;
                        break;
                    }

                    // Progress before each file counts only successes; with 2 successes out of 5
                    // files, it shows 40%.
                    int percent = (int)Math.Round(successCount * 100d / totalFiles);
                    SetProgressStatus(T("Converting... {0}%", percent));

                    // Cancelling the save dialog stops the whole batch, while a path that can't be
                    // built fails only this file.
                    var (ok, outputPath, cancelled) = BuildOutputPath(item.FilePath, conversionOptionsSettings.TargetFormat);
                    if (cancelled)
                    {
                        saveDialogCancelled = true;
                        break;
                    }
                    if (!ok || string.IsNullOrWhiteSpace(outputPath))
                    {
                        failedFiles.Add((item.FileName, T("Unable to determine a valid save location."), item.FilePath, conversionOptionsSettings.TargetFormat, null));
                        continue;
                    }

                    // The success count is copied because the lambda would otherwise capture the
                    // shared variable, which changes after this file finishes.
                    int capturedSuccess = successCount;
                    var progressHandler = new Progress<double>(filePercent =>
                    {
                        var normalizedFilePercent = ConversionProgress.NormalizePercent(filePercent);
                        // Overall progress blends finished files with this file's share. With 2
                        // done of 5 and this file at 50%, the result is (200 + 50) / 5 = 50. A
                        // single-file batch reports the file's own normalized percent.
                        int overallPercent = totalFiles == 1
                            ? ConversionProgress.NormalizeRoundedPercent(normalizedFilePercent)
                            : (int)Math.Round(((capturedSuccess * 100d) + normalizedFilePercent) / totalFiles);
                        SetProgressStatus(T("Converting... {0}%", overallPercent));
                    });

                    // Each file is awaited in turn, so files convert one after another. The token
                    // is passed so the orchestrator can observe a cancel.
                    var convertResult = await ConversionRetryOrchestrator.ConvertFontWithRetryAsync(
                        item.FilePath,
                        outputPath,
                        conversionOptionsSettings,
                        progressHandler,
                        conversionCts.Token);
                    // Prefers the path the orchestrator reports it actually wrote, falling back to
                    // the path requested.
                    var resolvedOutputPath = !string.IsNullOrWhiteSpace(convertResult.ResolvedOutputPath)
                        ? convertResult.ResolvedOutputPath!
                        : outputPath;
                    var result = new FontConversionResult
                    {
                        Success = convertResult.Success,
                        OutputPath = resolvedOutputPath,
                        ErrorMessage = convertResult.FinalError ?? string.Empty,
                        OutputSizeBytes = convertResult.Success && File.Exists(resolvedOutputPath) ? new FileInfo(resolvedOutputPath).Length : 0,
                        TargetFormat = conversionOptionsSettings.TargetFormat
                    };

                    // Success also requires the output file to exist. A reported success with no
                    // file on disk takes the failure branch, and its blank message becomes
                    // "Unknown error".
                    if (result.Success && File.Exists(result.OutputPath))
                    {
                        successCount++;
                        if (conversionOptionsSettings.ReplaceOriginal)
                        {
                            // The original is deleted only after the new file is confirmed on
                            // disk.
                            TryReplaceOriginal(item.FilePath, result.OutputPath);
                        }

                        // History records the file actually written, also after a replace, since the
                        // new file has its own name and the original is deleted.
                        var historyPath = result.OutputPath;
                        LogFontConversionHistory(
                            item,
                            historyPath,
                            conversionOptionsSettings.TargetFormat,
                            conversionOptionsSettings.ReplaceOriginal);
                        // Removing converted items means that a run cancelled partway leaves only
                        // the unconverted and failed files in the list.
                        fontFiles.Remove(item);
                    }
                    else
                    {
                        // Blank error text is replaced so the failure popup always has a message.
                        string? errorMessage = !string.IsNullOrWhiteSpace(result.ErrorMessage) ? result.ErrorMessage : "Unknown error";
                        failedFiles.Add((item.FileName, errorMessage, item.FilePath, conversionOptionsSettings.TargetFormat, null));
                    }
                }

                // Save-dialog cancellation is reported ahead of token cancellation. In both cases
                // the list keeps the files not yet converted.
                if (saveDialogCancelled)
                {
                    SetStatus(T("Conversion canceled - no save location selected."));
                }
                else if (wasCancelled)
                {
                    SetStatus(T("Font conversion canceled."));
                }
                else
                {
                    if (failedFiles.Count == 0)
                    {
                        SetStatus(T("Converted {0} font(s) successfully.", successCount));
                        // Any finished, uncancelled run clears the list, failed files included;
                        // those then appear only in the failure popup.
                        ResetUI();
                    }
                    else
                    {
                        SetStatus(T("Converted {0} of {1} font(s).", successCount, totalFiles));
                        ResetUI();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Thrown when the token is cancelled inside the converter. It is treated the same
                // as a cancel seen between files.
                wasCancelled = true;
                SetStatus(T("Font conversion canceled."));
            }
            catch (Exception ex)
            {
                // An unexpected exception ends the batch and is recorded as one failure entry with
                // a placeholder name and path.
                failedFiles.Add(("Unknown", "Font conversion failed: " + ex.Message, "Unknown", conversionOptionsSettings.TargetFormat, null));
                SetStatus(T("Error during conversion: {0}", ex.Message));
            }
            finally
            {
                // Runs on every exit path and restores the idle state. Clearing conversionCts is
                // what switches the button back from cancel to start.
                StopProcessingAnimation();
                isProcessing = false;
                lvFontFiles.IsEnabled = true;
                conversionCts?.Dispose();
                conversionCts = null;
                UpdateFileListVisibility();
                UpdateFileSummary();
            }

            // Show failure popup
            if (!wasCancelled && !saveDialogCancelled && failedFiles.Count > 0)
            {
                // The popup is suppressed for cancelled runs, even when some files had already
                // failed.
                BugReportHelper.ShowConversionFailurePopup(this, failedFiles);
            }
        }

        /// <summary>
        /// Resetting dotCount means the first tick after the start shows one dot.
        /// </summary>
        private void StartProcessingAnimation()
        {
            conversionTimer.Start();
            dotCount = 0;
            btnConvert.Content = T("Converting");
            if (btnCompactConvert is not null)
            {
                btnCompactConvert.Content = T("Converting");
            }
        }

        /// <summary>
        /// The timer is stopped first so no later tick overwrites the restored label.
        /// </summary>
        private void StopProcessingAnimation()
        {
            conversionTimer.Stop();
            btnConvert.Content = T("Convert");
            if (btnCompactConvert is not null)
            {
                btnCompactConvert.Content = T("Convert");
            }
        }

        private void UpdateFileListVisibility()
        {
            // The list view replaces the single-file preview only from two files up. Padding is 16
            // in normal mode with 0 or 1 file, and 0 otherwise.
            if (fontFiles.Count > 1)
            {
                previewContent.Visibility = Visibility.Collapsed;
                lvFontFiles.Visibility = Visibility.Visible;
                DropArea.Padding = new Thickness(0);
                AutoResizeColumns();
            }
            else
            {
                previewContent.Visibility = Visibility.Visible;
                lvFontFiles.Visibility = Visibility.Collapsed;
                DropArea.Padding = isCompactMode ? new Thickness(0) : new Thickness(16);
            }

            // The convert buttons follow the file count, so an empty list can't start a run.
            bool hasFiles = fontFiles.Count > 0;
            btnConvert.IsEnabled = hasFiles;
            if (btnCompactConvert is not null)
            {
                btnCompactConvert.IsEnabled = hasFiles;
            }
        }

        private void AutoResizeColumns()
        {
            // Deferred to Loaded priority so layout has run and DropArea.ActualWidth is measured;
            // 400 is assumed while it is still 0.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lvFontFiles.View is GridView gridView && gridView.Columns.Count >= 3)
                {
                    double typeWidth = 70;
                    double sizeWidth = 60;
                    gridView.Columns[1].Width = typeWidth;
                    gridView.Columns[2].Width = sizeWidth;
                    // The name width is the drop area width minus the fixed columns and 10 of
                    // slack: 400 − 70 − 60 − 10 = 260. A width of 240 or less leaves the name
                    // column as it was.
                    double nameWidth = (DropArea.ActualWidth > 0 ? DropArea.ActualWidth : 400) - typeWidth - sizeWidth - 10;
                    if (nameWidth > 100)
                    {
                        gridView.Columns[0].Width = nameWidth;
                    }
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Prefers the selected item and falls back to the first file. DisplayFontInfo still shows
        /// the count summary when several files are loaded.
        /// </summary>
        private void UpdateFileSummary()
        {
            if (fontFiles.Count == 0)
            {
                DisplayFontInfo(null);
                return;
            }

            var item = (lvFontFiles.SelectedItem as FontFileItem) ?? fontFiles.FirstOrDefault();
            DisplayFontInfo(item);
        }

        /// <summary>
        /// Uses 1024-based units with one decimal in the current culture: 512 gives "512 B", 1536
        /// gives "1.5 KB" and 3,145,728 gives "3.0 MB". Sizes of a gigabyte or more are still shown
        /// in MB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes + " B";
            }

            var kb = bytes / 1024.0;
            if (kb < 1024)
            {
                return kb.ToString("F1") + " KB";
            }

            return (kb / 1024.0).ToString("F1") + " MB";
        }

        /// <summary>
        /// Saves an item picked from the list as the last-used format; typed text is handled on
        /// focus loss instead.
        /// </summary>
        private void cbToFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbToFormat.SelectedItem is string format &&
                !string.IsNullOrWhiteSpace(format))
            {
                var settings = UserSettings.LoadSettings();
                settings.LastUsedFontFileType = format;
                UserSettings.SaveSettings(settings);
            }
        }

        private void cbToFormat_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Typed text is upper-cased and saved only when it names a known target, so "woff" is
            // stored as "WOFF" while an unknown name is ignored.
            string format = cbToFormat.Text?.Trim().ToUpperInvariant() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(format) &&
                conversionTargets.Contains(format, StringComparer.OrdinalIgnoreCase))
            {
                var settings = UserSettings.LoadSettings();
                settings.LastUsedFontFileType = format;
                UserSettings.SaveSettings(settings);
            }
        }

        /// <summary>
        /// Copies the one main-panel option back into the options object; the counterpart of
        /// ApplyOptionsToMainUi.
        /// </summary>
        private void SyncOptionsFromUi()
        {
            conversionOptionsSettings.ReplaceOriginal = chkReplaceOriginal.IsChecked ?? false;
        }

        /// <summary>
        /// Returns ok with a unique path, cancelled when the user dismisses the save dialog, or
        /// neither when the dialog fails. Destinations are tried in order: beside the original when
        /// replacing, then the custom directory, else the save dialog.
        /// </summary>
        private (bool ok, string outputPath, bool cancelled) BuildOutputPath(string inputPath, string targetExtension)
        {
            var outputName = Path.GetFileNameWithoutExtension(inputPath);
            string? cleaned = targetExtension?.Trim();
            string? cleanedExt = cleaned?.Trim('.');
            string normalizedExtension = cleanedExt?.ToLowerInvariant()!;
            if (string.IsNullOrWhiteSpace(normalizedExtension))
            {
                normalizedExtension = "woff2";
            }

            // Keeps the input's base name with the new extension; C:\fonts\Sans.ttf with "WOFF2"
            // gives Sans.woff2.
            string fileName = outputName + "." + normalizedExtension;

            if (conversionOptionsSettings.ReplaceOriginal)
            {
                var original = Path.Combine(Path.GetDirectoryName(inputPath) ?? string.Empty, fileName);
                // Even when replacing, an existing file of the new name is not overwritten. A
                // numbered name is chosen, and TryReplaceOriginal deletes the original later.
                return (true, GetUniqueOutputPath(original), false);
            }

            if (conversionOptionsSettings.UseCustomSaveDirectory && !string.IsNullOrWhiteSpace(conversionOptionsSettings.CustomSaveDirectory))
            {
                var custom = Path.Combine(conversionOptionsSettings.CustomSaveDirectory, fileName);
                return (true, GetUniqueOutputPath(custom), false);
            }

            // The dialog is reached only when neither replace nor a custom directory applies, so
            // such a batch prompts once per file.
            var saveResult = Selmelia.Utilities.ThemedSaveLocationDialog.GetSafeOutputPath(
                Path.GetDirectoryName(inputPath) ?? string.Empty, fileName);
            
            if (saveResult.WasCancelled)
            {
                return (false, string.Empty, true);
            }
            
            if (!saveResult.IsSuccess)
            {
                return (false, string.Empty, false);
            }
            
            return (true, GetUniqueOutputPath(saveResult.Path), false);
        }

        /// <summary>
        /// Returns the path unchanged when it is free; otherwise it appends " (1)", " (2)" and so
        /// on, so a taken Sans.woff2 gives Sans (1).woff2. After 9,999 taken names, a 32-character
        /// hex GUID suffix is used.
        /// </summary>
        private static string GetUniqueOutputPath(string desiredPath)
        {
            if (string.IsNullOrWhiteSpace(desiredPath))
            {
                return desiredPath;
            }

            var directory = Path.GetDirectoryName(desiredPath) ?? string.Empty;
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(desiredPath);
            var extension = Path.GetExtension(desiredPath);

            if (!File.Exists(desiredPath))
            {
                return desiredPath;
            }

            for (int i = 1; i < 10_000; i++)
            {
                var candidate = Path.Combine(directory, $"{fileNameWithoutExt} ({i}){extension}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return Path.Combine(directory, $"{fileNameWithoutExt}_{Guid.NewGuid():N}{extension}");
        }

        /// <summary>
        /// Deletes the source only when it differs from the output path, ignoring case, so the file
        /// just written is never removed. A failed delete is caught, and the conversion still
        /// counts as a success.
        /// </summary>
        private static void TryReplaceOriginal(string originalPath, string newPath)
        {
            try
            {
                if (!string.Equals(originalPath, newPath, StringComparison.OrdinalIgnoreCase) && File.Exists(originalPath))
                {
                    File.Delete(originalPath);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Records one successful conversion. NewSize is read from disk and is 0 if the output is
        /// gone, and any error while writing history is caught so it can't abort the batch.
        /// </summary>
        private void LogFontConversionHistory(FontFileItem item, string outputPath, string targetFormat, bool replaced)
        {
            try
            {
                var historyItem = new ConversionHistoryItem
                {
                    Timestamp = DateTime.Now,
                    FileName = item.FileName,
                    OriginalPath = item.FilePath,
                    OutputPath = outputPath,
                    FromFormat = item.Extension,
                    ToFormat = targetFormat.ToUpperInvariant(),
                    OriginalSize = item.OriginalSize,
                    NewSize = File.Exists(outputPath) ? new FileInfo(outputPath).Length : 0,
                    ConversionType = "Font",
                    WasReplaced = replaced,
                    Status = "Success"
                };

                ConversionHistory.AddHistoryItem(historyItem);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Clears all files and restores the empty-state texts. Both convert buttons stay disabled
        /// until LoadFiles adds a file.
        /// </summary>
        private void ResetUI()
        {
            fontFiles.Clear();
            previewContent.Visibility = Visibility.Visible;
            lvFontFiles.Visibility = Visibility.Collapsed;
            txtFontInfo.Visibility = Visibility.Collapsed;
            DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop your font files here or click to browse"));
            txtFileInfo.Text = T("File: --- | Format: --- | Size: ---");
            btnConvert.IsEnabled = false;
            btnCompactConvert.IsEnabled = false;
        }
        /// <summary>
        /// Shows a "Full version only" popup when free user tries to add or convert multiple files.
        /// </summary>
        private void ShowMultiFileConversionPopup()
        {
            // Builds the same borderless fade-and-scale window as the options popup, but entirely
            // in code. Theme brushes and the button style are fetched by key, and any lookup or
            // display exception is caught.
            try
            {
                var mainWindow = Window.GetWindow(this);
                var popupWindow = new Window
                {
                    Owner = mainWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0
                };
                popupWindow.Topmost = false;

                var mainGrid = new Grid { Margin = new Thickness(20) };
                var border = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)System.Windows.Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)System.Windows.Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var panel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                var textBlock = new TextBlock
                {
                    Text = T("Multi-file conversion is only available with Basic or Pro license."),
                    Foreground = (Brush)System.Windows.Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                panel.Children.Add(textBlock);

                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var closeButton = new Button
                {
                    Content = T("Close"),
                    Style = (Style)System.Windows.Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                // Close fades out over 150 ms and closes the window when the fade completes.
                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (_, _) => popupWindow.Close();
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };

                var upgradeButton = new Button
                {
                    Content = T("Upgrade"),
                    Style = (Style)System.Windows.Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                // Upgrade passes the popup and this control's window to CheckoutPurchaseLauncher.
                upgradeButton.Click += (s, e) => CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");

                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                panel.Children.Add(buttonPanel);
                border.Child = panel;
                mainGrid.Children.Add(border);

                // The grid starts at 90% scale; on Loaded it grows to full size while the window
                // fades in over 200 ms.
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                mainGrid.RenderTransform = scaleTransform;
                mainGrid.RenderTransformOrigin = new Point(0.5, 0.5);
                popupWindow.Content = mainGrid;

                popupWindow.Loaded += (_, _) =>
                {
                    var fadeAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleUp = new DoubleAnimation(0.9, 1.0, TimeSpan.FromMilliseconds(200));
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleUp);
                };

                popupWindow.ShowDialog();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Forwards to the main window's status bar. When the application's main window isn't a
        /// MainWindow, the message is dropped.
        /// </summary>
        private void SetStatus(string message)
        {
            if (System.Windows.Application.Current.MainWindow is MainWindow main)
            {
                main.SetStatus(message);
            }
        }

        /// <summary>
        /// Forwards progress text in the same way for the progress line used during a run.
        /// </summary>
        private void SetProgressStatus(string message)
        {
            if (System.Windows.Application.Current.MainWindow is MainWindow main)
            {
                main.SetProgressStatus(message);
            }
        }

        /// <summary>
        /// Removes the selected file and does nothing when nothing is selected. In the single-file
        /// preview the list is hidden, but LoadFiles has set its selection, so this action still
        /// finds the file.
        /// </summary>
        private void RemovePreview_Click(object sender, RoutedEventArgs e)
        {
            if (this.lvFontFiles.SelectedItem is FontFileItem item)
            {
                this.fontFiles.Remove(item);
                this.UpdateFileListVisibility();
                this.UpdateFileSummary();
            }
        }

        /// <summary>
        /// Removes the selected file from the list view. The refresh calls switch back to the
        /// preview once one file remains.
        /// </summary>
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            if (this.lvFontFiles.SelectedItem is FontFileItem item)
            {
                this.fontFiles.Remove(item);
                this.UpdateFileListVisibility();
                this.UpdateFileSummary();
            }
        }

        /// <summary>
        /// ResetUI clears the list again and also restores the drop prompt and disables the convert
        /// buttons.
        /// </summary>
        private void RemoveAllFiles_Click(object sender, RoutedEventArgs e)
        {
            this.fontFiles.Clear();
            this.ResetUI();
        }
    }
}
