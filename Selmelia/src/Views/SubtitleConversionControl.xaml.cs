/*
 * Collects subtitle files from drag-and-drop or a file dialog, shows a single-file preview or a
 * multi-file list, and converts the queued files one by one into the format picked in the combo
 * box. Drops go through FileTypeRouter first: archives are extracted by the main window, files for
 * other tabs are queued there, and only subtitle paths reach LoadFiles. LoadFiles filters by
 * extension and duplicates, reads line counts on a background thread and adds items to the
 * observable collection bound to the list. btnConvert_Click copies that collection, builds an
 * output path per file, hands each file to the retry orchestrator, logs history and removes
 * converted items. conversionCts and isProcessing are the shared run state: while a run is active,
 * drops are refused and the convert button cancels. conversionOptions is loaded from user settings
 * and written back by PersistOptionsToSettings whenever the options or the format change.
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
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Selmelia.Views
{
    public partial class SubtitleConversionControl : UserControl
    {
        /// <summary>
        /// Non-null only while a conversion run is active: created just before the loop and
        /// disposed and set back to null in its finally block. btnConvert_Click checks for it
        /// first, so a click during a run cancels instead of starting a second run.
        /// </summary>
        private CancellationTokenSource? conversionCts;
        /// <summary>
        /// True from the start of a run until its finally block. The drag handlers and the
        /// drop-area click check it, and UpdateFileListVisibility keeps both convert buttons
        /// disabled while it is set.
        /// </summary>
        private bool isProcessing;
        /// <summary>
        /// Last layout applied by UserControl_SizeChanged. It lets that handler skip sizes that
        /// keep the same mode, and it picks the drop-area padding in UpdateFileListVisibility.
        /// </summary>
        private bool isCompactMode = false;
        /// <summary>
        /// Number of dots after the "Converting" text on the buttons, cycling 0 to 3.
        /// </summary>
        private int dotCount = 0;
        /// <summary>
        /// Bound as the list view's ItemsSource. Converted items are removed one at a time, and
        /// ResetUI clears the whole list.
        /// </summary>
        private readonly ObservableCollection<SubtitleFileItem> subtitleFiles = new();
        /// <summary>
        /// Case-insensitive, so "MOVIE.SRT" is accepted. LoadFiles drops any path whose extension
        /// is not in this set.
        /// </summary>
        private readonly HashSet<string> supportedExtensions = BuildSupportedExtensions();
        /// <summary>
        /// Display names for the target combo box. The first entry is the fallback for unknown or
        /// empty format text.
        /// </summary>
        private readonly List<string> targetFormats = BuildTargetFormats();
        /// <summary>
        /// Replaced as a whole by LoadSettings and by the options popup. TargetFormat is also set
        /// on format changes and again from the combo text when a run starts.
        /// </summary>
        private SubtitleConversionOptions conversionOptions = new();
        /// <summary>
        /// Drives the dot animation on the convert buttons while a run is active; started and
        /// stopped by the processing-animation helpers.
        /// </summary>
        private readonly DispatcherTimer conversionTimer = new();
        /// <summary>
        /// Captured once after InitializeComponent, before any run recolours the button. It is
        /// restored to both the main and the compact convert button.
        /// </summary>
        private Brush? _originalConvertButtonBackground;
        private string? _originalConvertButtonText;

        public SubtitleConversionControl()
        {
            // Must run before anything else here, because the named elements used below are null
            // until the XAML is loaded.
            InitializeComponent();

            // Binding to the observable collection makes adds and removes show up in the list
            // without a manual refresh.
            lvSubtitleFiles.ItemsSource = subtitleFiles;

            // The combo is filled before LoadSettings so the format text it sets matches an
            // existing item.
            foreach (string format in targetFormats)
            {
                cbTargetFormat.Items.Add(format);
            }

            // With the collection still empty, UpdateFileListVisibility shows the preview and
            // disables both convert buttons, and UpdateFileSummary shows the placeholder text.
            LoadSettings();
            UpdateFileListVisibility();
            UpdateFileSummary();

            // At 320 ms per tick, the four dot states repeat about every 1.28 seconds.
            conversionTimer.Interval = TimeSpan.FromMilliseconds(320);
            conversionTimer.Tick += ConversionTimer_Tick;
            _originalConvertButtonBackground = btnConvert.Background;
            // Falls back to "Convert" when the button has no content, so the reset never writes
            // null text.
            _originalConvertButtonText = btnConvert.Content?.ToString() ?? "Convert";
        }

        /// <summary>
        /// The order matters, because the first entry ("SRT") is the fallback used by LoadSettings
        /// and cbTargetFormat_LostKeyboardFocus.
        /// </summary>
        private static List<string> BuildTargetFormats()
        {
            return new List<string>
            {
                "SRT",
                "WebVTT",
                "ASS",
                "SUB",
                "TXT"
            };
        }

        /// <summary>
        /// Accepts input-only formats such as .ssa, .sbv, .ttml and .dfxp, which are not in the
        /// target list. The media extensions offered by the file dialog are not here.
        /// </summary>
        private static HashSet<string> BuildSupportedExtensions()
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".srt", ".ssa", ".ass", ".vtt", ".sub", ".sbv", ".ttml", ".dfxp"
            };
        }

        /// <summary>
        /// Builds conversionOptions from saved settings, using defaults for null fields. For
        /// example, a stored ".SRT" becomes TargetFormat "srt". btnConvert_Click overwrites
        /// TargetFormat from the combo text before each run.
        /// </summary>
        private void LoadSettings()
        {
            SettingsData settings = UserSettings.LoadSettings();

            conversionOptions = new SubtitleConversionOptions
            {
                TargetFormat = (settings.DefaultSubtitleFileType ?? "SRT").Trim('.').ToLowerInvariant(),
                ReplaceOriginal = settings.SubtitleReplaceOriginal,
                UseCustomSaveDirectory = settings.SubtitleUseCustomSaveDirectory,
                CustomSaveDirectory = settings.SubtitleCustomSaveDirectory ?? string.Empty,
                OutputEncoding = settings.SubtitleOutputEncoding ?? "utf-8",
                NormalizeTimings = settings.SubtitleNormalizeTimings,
                MergeOverlapping = settings.SubtitleMergeOverlapping,
                StripFormatting = settings.SubtitleStripFormatting,
                RemoveHearingImpairedText = settings.SubtitleRemoveHearingImpairedText,
                CapitalizeSentences = settings.SubtitleCapitalizeSentences,
                TimeShiftSeconds = settings.SubtitleTimeShiftSeconds
            };

            string selectedFormat;
            // "Last Used" is a stored choice rather than a format. It resolves to
            // LastUsedSubtitleFileType, or to "SRT" when that is empty.
            if (settings.DefaultSubtitleFileType == "Last Used")
            {
                selectedFormat = string.IsNullOrEmpty(settings.LastUsedSubtitleFileType) ? "SRT" : settings.LastUsedSubtitleFileType;
            }
            else
            {
                // Upper-casing lets the case-insensitive check below accept stored values such as
                // "webvtt", which becomes "WEBVTT" and matches the "WebVTT" entry.
                selectedFormat = (settings.DefaultSubtitleFileType ?? "SRT").ToUpperInvariant();
            }

            // Any stored value that is not a known target format, such as "XYZ", falls back to
            // "SRT".
            if (!targetFormats.Contains(selectedFormat, StringComparer.OrdinalIgnoreCase))
            {
                selectedFormat = targetFormats.First();
            }

            cbTargetFormat.Text = selectedFormat;
        }

        /// <summary>
        /// Reloads the settings from storage and overwrites only the last-used format and the
        /// subtitle fields, so other settings keep their stored values. It is called after the
        /// options popup applies, on format changes, on focus loss and at the start of each run.
        /// </summary>
        private void PersistOptionsToSettings()
        {
            SettingsData settings = UserSettings.LoadSettings();
            // The combo text is saved upper-cased, for example "WebVTT" becomes "WEBVTT". Null
            // text falls back to "SRT".
            string selectedFormat = cbTargetFormat.Text?.Trim().ToUpperInvariant() ?? "SRT";

            settings.LastUsedSubtitleFileType = selectedFormat;
            settings.SubtitleReplaceOriginal = conversionOptions.ReplaceOriginal;
            settings.SubtitleUseCustomSaveDirectory = conversionOptions.UseCustomSaveDirectory;
            settings.SubtitleCustomSaveDirectory = conversionOptions.CustomSaveDirectory ?? string.Empty;
            settings.SubtitleOutputEncoding = conversionOptions.OutputEncoding ?? "utf-8";
            settings.SubtitleNormalizeTimings = conversionOptions.NormalizeTimings;
            settings.SubtitleMergeOverlapping = conversionOptions.MergeOverlapping;
            settings.SubtitleStripFormatting = conversionOptions.StripFormatting;
            settings.SubtitleRemoveHearingImpairedText = conversionOptions.RemoveHearingImpairedText;
            settings.SubtitleCapitalizeSentences = conversionOptions.CapitalizeSentences;
            settings.SubtitleTimeShiftSeconds = conversionOptions.TimeShiftSeconds;

            UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// Re-applies the stored default format to the combo only. conversionOptions is left
        /// unchanged. Unlike LoadSettings, the Contains check here uses the list's default
        /// case-sensitive comparison, so only an exact entry such as "WebVTT" updates the combo;
        /// "webvtt" leaves it as it was.
        /// </summary>
        public void UpdateDefaultFormat()
        {
            SettingsData settings = UserSettings.LoadSettings();

            string selectedFormat;
            if (settings.DefaultSubtitleFileType == "Last Used")
            {
                selectedFormat = string.IsNullOrEmpty(settings.LastUsedSubtitleFileType) ? "SRT" : settings.LastUsedSubtitleFileType;
            }
            else
            {
                selectedFormat = settings.DefaultSubtitleFileType;
            }

            if (!string.IsNullOrEmpty(selectedFormat) && targetFormats.Contains(selectedFormat))
            {
                cbTargetFormat.Text = selectedFormat;
            }
        }

        /// <summary>
        /// Looks up the localized text for the key and runs string.Format only when arguments are
        /// passed, so a key without arguments comes back unformatted even if it contains braces.
        /// </summary>
        private string T(string key, params object[] args)
        {
            string value = LocalizationManager.Instance.Translate(key);
            return args != null && args.Length > 0 ? string.Format(value, args) : value;
        }

        /// <summary>
        /// Opens the options editor in a borderless, transparent, modal window centred on the
        /// owner. The window starts at zero opacity and 90% scale, and animates in once loaded.
        /// OptionsApplied replaces conversionOptions and saves it at once, so the new options apply
        /// even if the popup is closed another way. Any exception is swallowed, so a failure simply
        /// shows no popup.
        /// </summary>
        public void ShowOptionsPopup()
        {
            try
            {
                Window owner = Window.GetWindow(this);
                var popupWindow = new Window
                {
                    Owner = owner,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0
                };

                var optionsPopup = new SubtitleConversionOptionsPopup();
                optionsPopup.LoadOptions(conversionOptions);

                // Starting at 0.9 matches the first frame of the grow animation, so the content
                // does not jump from full size.
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                optionsPopup.RenderTransform = scaleTransform;
                optionsPopup.RenderTransformOrigin = new Point(0.5, 0.5);

                optionsPopup.OptionsApplied += (s, e) =>
                {
                    conversionOptions = e.Options;
                    PersistOptionsToSettings();
                };

                optionsPopup.RequestClose += (_, __) =>
                {
                    ClosePopupWithAnimation(popupWindow, scaleTransform);
                };

                popupWindow.Content = optionsPopup;

                // The animations start in Loaded, after the window exists, so the fade-in runs
                // from the zero opacity set above.
                popupWindow.Loaded += (_, __) =>
                {
                    var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scale = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(OpacityProperty, fade);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
                };

                // Blocks this call until ClosePopupWithAnimation closes the window.
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        private void btnSubtitleOptions_Click(object sender, RoutedEventArgs e)
        {
            ShowOptionsPopup();
        }

        /// <summary>
        /// Fades and shrinks the popup over 160 ms. Close is called only when the fade completes,
        /// so the window stays visible until it has faded out.
        /// </summary>
        private static void ClosePopupWithAnimation(Window popupWindow, ScaleTransform scaleTransform)
        {
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(160));
            fadeOut.Completed += (_, __) => popupWindow.Close();
            popupWindow.BeginAnimation(OpacityProperty, fadeOut);

            var scaleDown = new DoubleAnimation(1, 0.9, TimeSpan.FromMilliseconds(160));
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown);
        }

        /// <summary>
        /// dotCount goes 0→1→2→3→0, giving "Converting", "Converting.", "Converting..",
        /// "Converting..." on both buttons. The base text is translated again on every tick.
        /// </summary>
        private void ConversionTimer_Tick(object? sender, EventArgs e)
        {
            dotCount = (dotCount + 1) % 4;
            string baseText = T("Converting");
            string dots = new string('.', dotCount);

            btnConvert.Content = baseText + dots;
            btnCompactConvert.Content = baseText + dots;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Compact when the width is under 420 or the height is under 520. For example, 500×500
            // is compact because the height is below 520.
            bool isSmall = e.NewSize.Width < 420 || e.NewSize.Height < 520;
            // Returns early when the mode is unchanged, so ordinary resizes do not reapply the
            // layout.
            if (isSmall == isCompactMode)
                return;

            isCompactMode = isSmall;

            if (isSmall)
            {
                // 小窗口模式
                txtFileInfo.Visibility = Visibility.Collapsed;
                OptionsPanel.Visibility = Visibility.Collapsed;
                txtSupported.Visibility = Visibility.Collapsed;
                btnConvert.Visibility = Visibility.Collapsed;
                btnCompactConvert.Visibility = Visibility.Visible;
                // The compact button copies the main button's enabled state, which was kept up to
                // date while the compact button was hidden.
                btnCompactConvert.IsEnabled = btnConvert.IsEnabled;

                DropArea.Height = 180;
                DropArea.MaxWidth = 350;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 10, 0, 10);
                FormatPanel.Margin = new Thickness(0, 0, 0, 10);
            }
            else
            {
                // 正常模式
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

            // Reapplies the drop-area padding and the list or preview choice, because the padding
            // depends on isCompactMode.
            UpdateFileListVisibility();
        }

        /// <summary>
        /// While a run is active, every drag shows the no-drop cursor. Otherwise only file drops
        /// get the copy effect. Marking the event handled keeps other handlers from changing the
        /// effect.
        /// </summary>
        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            if (isProcessing)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Only marks the event handled; there is no highlight state to undo.
        /// </summary>
        private void DropArea_DragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Repeats the DragEnter check because WPF asks for the effect again on every mouse move
        /// over the area.
        /// </summary>
        private void DropArea_DragOver(object sender, DragEventArgs e)
        {
            if (isProcessing)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Opens the file picker only when no run is active and at most one file is loaded. With
        /// two or more files the click does nothing, so more files can only be added by dropping.
        /// </summary>
        private void DropArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isProcessing)
            {
                return;
            }

            if (subtitleFiles.Count > 1)
            {
                return;
            }

            // The picker also offers media files, but LoadFiles keeps only supportedExtensions, so
            // media files chosen here are skipped.
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter =
                    "Subtitle Files|*.srt;*.ass;*.ssa;*.vtt;*.sub;*.sbv;*.ttml;*.dfxp|" +
                    "Media Files (for transcription)|*.mp4;*.mkv;*.avi;*.mov;*.wmv;*.flv;*.webm;*.mpg;*.mpeg;*.mp3;*.wav;*.flac;*.ogg;*.m4a;*.aac;*.wma;*.opus|" +
                    "All Supported|*.srt;*.ass;*.ssa;*.vtt;*.sub;*.sbv;*.ttml;*.dfxp;*.mp4;*.mkv;*.avi;*.mov;*.wmv;*.flv;*.webm;*.mpg;*.mpeg;*.mp3;*.wav;*.flac;*.ogg;*.m4a;*.aac;*.wma;*.opus|" +
                    "All Files|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                LoadFiles(openFileDialog.FileNames);
            }
        }

        /// <summary>
        /// Handles drops over the area. The router returns file lists keyed by tab name, plus
        /// "_ExtractAndRoute" for archives. The event is marked handled first, so it is handled
        /// even when the drop is ignored.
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
                string[]? droppedFiles = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (droppedFiles == null || droppedFiles.Length == 0)
                {
                    return;
                }

                // Route all dropped files to their correct tabs
                var routedFiles = FileTypeRouter.RouteFiles(droppedFiles, "SubtitleConversion", extractArchives: true);

                // Handle extraction of compressed archives
                if (routedFiles.TryGetValue("_ExtractAndRoute", out List<string>? archiveFiles) && archiveFiles.Count > 0)
                {
                    // Archives are extracted and routed by the main window, and this is awaited
                    // before the other tabs' files are queued.
                    var mainWin = Application.Current.MainWindow as MainWindow;
                    if (mainWin != null)
                    {
                        await mainWin.ExtractAndRouteArchivesAsync(archiveFiles);
                    }
                }

                // Route files to other tabs
                string? targetTab = null;
                // Tracks the tab that got the most files, to switch to it when no subtitles were
                // dropped. For example, Video 3 and Audio 1 picks Video. On a tie the first tab
                // found wins, because the comparison is strict.
                int maxCount = 0;

                foreach (var kvp in routedFiles)
                {
                    if (string.Equals(kvp.Key, "SubtitleConversion", StringComparison.OrdinalIgnoreCase) ||
                        kvp.Key == "_ExtractAndRoute")
                    {
                        continue;
                    }

                    if (kvp.Value.Count > 0)
                    {
                        var mainWin = Application.Current.MainWindow as MainWindow;
                        if (mainWin != null)
                        {
                            // Each other tab gets its files queued whether or not it becomes the
                            // tab that is switched to.
                            mainWin.QueueFilesForTab(kvp.Key, kvp.Value);
                        }

                        if (kvp.Value.Count > maxCount)
                        {
                            maxCount = kvp.Value.Count;
                            targetTab = kvp.Key;
                        }
                    }
                }

                // Handle SubtitleConversion files
                if (routedFiles.TryGetValue("SubtitleConversion", out List<string>? subtitleFiles) && subtitleFiles.Count > 0)
                {
                    // The local list shadows the subtitleFiles field inside this block, and
                    // LoadFiles adds to the field. Dropped subtitles keep the user on this tab;
                    // otherwise the busiest other tab is shown.
                    LoadFiles(subtitleFiles.ToArray());
                }
                else if (targetTab is not null)
                {
                    var mainWin = Application.Current.MainWindow as MainWindow;
                    if (mainWin != null)
                    {
                        mainWin.SwitchToTab(targetTab);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the given paths to the list. The drop area is disabled at once, and every exit
        /// after that starts a 0.5 s timer to re-enable it, so rapid repeated drops are not taken.
        /// </summary>
        public async void LoadFiles(string[] filePaths)
        {
            if (filePaths == null || filePaths.Length == 0)
            {
                return;
            }

            DispatcherTimer? dropAreaTimer = null;
            if (DropArea != null)
            {
                DropArea.IsEnabled = false;
                // The timer stops itself on its first tick, so it re-enables the area only once.
                dropAreaTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
                dropAreaTimer.Tick += (sender, args) =>
                {
                    DropArea.IsEnabled = true;
                    dropAreaTimer.Stop();
                };
            }


            // 免费版检测
            if (LicenseGuard.IsFree)
            {
                // On the free tier, counts existing paths that are not already listed, checking
                // existence and duplicates only, not extension. If the list plus these would be
                // more than one file, nothing is added and the upgrade popup is shown. For
                // example, one loaded file plus one new file makes two and is refused.
                int newFileCount = filePaths.Count(path => 
                    File.Exists(path) && 
                    !subtitleFiles.Any(existing => 
                        String.Equals(existing.FilePath, path, StringComparison.OrdinalIgnoreCase)));

                if (subtitleFiles.Count + newFileCount > 1)
                {
                    ShowMultiFileConversionPopup();
                    dropAreaTimer?.Start();
                    return;
                }
            }

            int addedCount = 0;
            SubtitleFileItem? lastAddedItem = null;

            // Skips blank, missing and unsupported paths, and paths already listed (compared
            // case-insensitively), so dropping the same file twice adds it once.
            foreach (string path in filePaths)
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    continue;
                }

                string extension = Path.GetExtension(path);
                if (!supportedExtensions.Contains(extension))
                {
                    continue;
                }

                bool alreadyExists = subtitleFiles.Any(m =>
                    String.Equals(m.FilePath, path, StringComparison.OrdinalIgnoreCase));

                if (alreadyExists)
                {
                    continue;
                }

                FileInfo fileInfo = new FileInfo(path);
                // Parsing runs on the thread pool and is awaited per file. Files are read one
                // after another while the UI stays responsive, and each item is added back on the
                // UI thread. A failed parse shows "---".
                var metadata = await Task.Run<SubtitleMetadata?>(() => GetSubtitleMetadata(path));
                string lineCount = metadata?.LineCount ?? "---";

                var item = new SubtitleFileItem
                {
                    FileName = Path.GetFileName(path),
                    FilePath = path,
                    FileSize = FormatSize(fileInfo.Length),
                    Extension = extension.TrimStart('.').ToUpperInvariant(),
                    OriginalSize = fileInfo.Length,
                    LineCount = lineCount
                };

                subtitleFiles.Add(item);
                addedCount++;
                lastAddedItem = item;
            }

            // When nothing new was added, the existing preview and list are left unchanged.
            if (addedCount == 0)
            {
                dropAreaTimer?.Start();
                return;
            }

            // The last added file becomes the selection. DisplayPreview switches to the multi-file
            // summary when more than one file is listed.
            if (lastAddedItem != null)
            {
                DisplayPreview(lastAddedItem);
                lvSubtitleFiles.SelectedItem = lastAddedItem;
                lvSubtitleFiles.ScrollIntoView(lastAddedItem);

                // One file shows "Loaded: name". Otherwise ShowSubtitleMultiFileSummary updates
                // the display itself and also returns the summary, which is then shown again here.
                DropZoneTransitionHelper.ShowText(
                    txtDropArea,
                    subtitleFiles.Count == 1
                        ? T("Loaded: {0}", lastAddedItem.FileName)
                        : ShowSubtitleMultiFileSummary());
            }

            btnConvert.IsEnabled = true;
            btnCompactConvert.IsEnabled = true;
            UpdateFileListVisibility();
            UpdateFileSummary();
            SetStatus(T("{0} subtitles loaded", subtitleFiles.Count));

            // Auto-convert is read fresh from settings on every load and is skipped while a run is
            // active.
            if (UserSettings.LoadSettings().AutoConvertOnDrop && !isProcessing)
            {
                btnConvert_Click(this, new RoutedEventArgs());
            }

            dropAreaTimer?.Start();
        }

        /// <summary>
        /// Counts subtitle text lines across all parsed entries and formats the total with
        /// separators, for example 1234 becomes "1,234" in an English culture. Any read or parse
        /// exception returns null. It runs on a background thread and touches no UI.
        /// </summary>
        private SubtitleMetadata? GetSubtitleMetadata(string path)
        {
            try
            {
                var parser = new SubtitlesParser.Classes.Parsers.SubParser();
                using var stream = File.OpenRead(path);
                var items = parser.ParseStream(stream);
                int totalLines = items.Sum(item => item.Lines?.Count ?? 0);
                return new SubtitleMetadata
                {
                    LineCount = totalLines.ToString("N0")
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A selected item gets its preview. With nothing selected, an empty list shows the
        /// placeholder and a list of several files shows the summary. UpdateFileSummary then
        /// refreshes the preview from the selection or the first item.
        /// </summary>
        private void lvSubtitleFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lvSubtitleFiles.SelectedItem is SubtitleFileItem item)
            {
                DisplayPreview(item);
            }
            else if (subtitleFiles.Count == 0)
            {
                txtSubtitleInfo.Visibility = Visibility.Collapsed;
                DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop your subtitle files here or click to browse"));
                txtFileInfo.Text = T("File: --- | Format: --- | Lines: ---");
            }
            else if (subtitleFiles.Count > 1)
            {
                ShowSubtitleMultiFileSummary();
            }

            UpdateFileSummary();
        }

        /// <summary>
        /// Updates the drop area and the info line for several files and returns the text shown.
        /// With no files, it restores the placeholder and returns an empty string.
        /// </summary>
        private string ShowSubtitleMultiFileSummary()
        {
            if (subtitleFiles.Count == 0)
            {
                txtSubtitleInfo.Visibility = Visibility.Collapsed;
                DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop your subtitle files here or click to browse"));
                txtFileInfo.Text = T("File: --- | Format: --- | Lines: ---");
                return string.Empty;
            }

            string summary = T("{0} subtitle files loaded", subtitleFiles.Count);
            DropZoneTransitionHelper.ShowText(txtDropArea, summary);
            txtSubtitleInfo.Visibility = Visibility.Collapsed;
            txtFileInfo.Text = T("{0} subtitle files loaded", subtitleFiles.Count);
            return summary;
        }

        /// <summary>
        /// Shows one file's details in place of the drop prompt. UpdateFileSummary passes null when
        /// the list is empty, which takes the placeholder branch. With more than one file, the
        /// summary is always shown, whatever item is passed.
        /// </summary>
        private void DisplayPreview(SubtitleFileItem item)
        {
            if (subtitleFiles.Count > 1)
            {
                ShowSubtitleMultiFileSummary();
                return;
            }

            if (item == null)
            {
                txtSubtitleInfo.Visibility = Visibility.Collapsed;
                DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop subtitle files here or click to browse"));
                txtFileInfo.Text = T("File: --- | Format: --- | Lines: ---");
                return;
            }

            // Two lines inside the drop area, for example "a.srt" then "SRT | 2.0 KB | Lines:
            // 1,234". The info line below gets the same data on one line.
            txtSubtitleInfo.Text = $"{item.FileName}\n{item.Extension} | {item.FileSize} | {T("Lines")}: {item.LineCount}";
            DropZoneTransitionHelper.FadeIn(txtSubtitleInfo);
            txtDropArea.Visibility = Visibility.Collapsed;
            txtFileInfo.Text = $"{item.FileName} | {item.Extension} | {item.FileSize} | {T("Lines")}: {item.LineCount}";
        }

        /// <summary>
        /// Serves as both start and cancel: while conversionCts exists, a click only requests
        /// cancellation and the running loop stops at its next check.
        /// </summary>
        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            // 如果正在转换，执行取消操作
            if (conversionCts != null)
            {
                conversionCts.Cancel();
                SetStatus(T("Cancelling conversion..."));
                return;
            }

            if (subtitleFiles.Count == 0)
            {
                SetStatus(T("No subtitle files to convert."));
                return;
            }

            // The raw combo text becomes the target, for example "WebVTT", which is lower-cased
            // below to "webvtt" and mapped to the "vtt" extension in BuildOutputPath.
            string targetExtension = (cbTargetFormat.Text ?? "SRT").Trim();
            if (string.IsNullOrWhiteSpace(targetExtension))
            {
                SetStatus(T("Select a target format."));
                return;
            }

            // A custom-directory setting without a directory stops the run before any state
            // changes.
            if (conversionOptions.UseCustomSaveDirectory && string.IsNullOrWhiteSpace(conversionOptions.CustomSaveDirectory))
            {
                SetStatus(T("Please choose a save directory in the options popup."));
                return;
            }

            // The run state is set before the first await, so a second click during the run
            // reaches the cancel branch.
            isProcessing = true;
            conversionCts = new CancellationTokenSource();
            AnimateConversionButtonToCancel();
            StartProcessingAnimation();

            lvSubtitleFiles.IsEnabled = false;

            conversionOptions.TargetFormat = targetExtension.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(conversionOptions.OutputEncoding))
            {
                conversionOptions.OutputEncoding = "utf-8";
            }

            // Saved before the loop, so settings reflect this run's options even if it is
            // cancelled.
            PersistOptionsToSettings();

            // Converted items are removed from subtitleFiles inside the loop, so the loop walks
            // this copy instead.
            List<SubtitleFileItem> filesToConvert = subtitleFiles.ToList();
            int totalFiles = filesToConvert.Count;
            int successCount = 0;
            bool wasCancelled = false;
            bool saveDialogCancelled = false;
            // Collected failures go to the failure popup after the run. ErrorKey is always null at
            // each place this file adds an entry.
            List<(string FileName, string Error, string FilePath, string TargetFormat, string? ErrorKey)> failedFiles = new();

            try
            {
                foreach (SubtitleFileItem item in filesToConvert)
                {
                    // Cancellation is checked between files. Inside a file, the token goes to the
                    // orchestrator, and a cancel there arrives as OperationCanceledException.
                    if (conversionCts.IsCancellationRequested)
                    {
                        wasCancelled = true;
                        break;
                    }

                    // 更新进度
                    int percent = (int)Math.Round((successCount * 100d) / totalFiles);
                    SetProgressStatus(T("Converting... {0}%", percent));

                    (bool resolved, string outputPath, bool saveDialogClosed) = BuildOutputPath(item.FilePath, conversionOptions.TargetFormat);
                    if (saveDialogClosed)
                    {
                        saveDialogCancelled = true;
                        break;
                    }

                    if (!resolved || string.IsNullOrWhiteSpace(outputPath))
                    {
                        failedFiles.Add((item.FileName, T("Unable to determine a valid save location."), item.FilePath, conversionOptions.TargetFormat, null));
                        continue;
                    }

                    // Copying the count pins it for this file's progress callbacks. Progress<T>
                    // posts them to the UI thread later, when successCount may already have
                    // changed.
                    int capturedSuccess = successCount;
                    var sharedProgress = new Progress<double>(filePercent =>
                    {
                        double safeFilePercent = ConversionProgress.NormalizePercent(filePercent);
                        int overallPercent;
                        if (totalFiles == 1)
                        {
                            overallPercent = ConversionProgress.NormalizeRoundedPercent(safeFilePercent);
                        }
                        else
                        {
                            // Blends finished files with the current file's percent. For example,
                            // 4 files with 2 done and the current file at 50% gives (200 + 50) / 4
                            // = 62.5, which Math.Round's default to-even rounding makes 62.
                            overallPercent = (int)Math.Round((capturedSuccess * 100d + safeFilePercent) / totalFiles);
                        }
                        SetProgressStatus(T("Converting... {0}%", overallPercent));
                    });

                    RetryConversionResult retryResult = await ConversionRetryOrchestrator.ConvertSubtitleWithRetryAsync(
                        item.FilePath,
                        outputPath,
                        conversionOptions,
                        sharedProgress,
                        conversionCts.Token);

                    // Uses the output path reported by the orchestrator when there is one, and the
                    // requested path otherwise.
                    string resolvedOutputPath = !string.IsNullOrWhiteSpace(retryResult.ResolvedOutputPath)
                        ? retryResult.ResolvedOutputPath
                        : outputPath;

                    var result = new SubtitleConversionResult
                    {
                        Success = retryResult.Success,
                        OutputPath = resolvedOutputPath,
                        ErrorMessage = retryResult.FinalError ?? string.Empty,
                        OutputBytes = retryResult.Success && File.Exists(resolvedOutputPath) ? new FileInfo(resolvedOutputPath).Length : 0
                    };

                    // Success also needs the output file to exist on disk; otherwise the file
                    // counts as failed.
                    if (result.Success && File.Exists(result.OutputPath))
                    {
                        successCount++;

                        if (conversionOptions.ReplaceOriginal)
                        {
                            // The original is deleted only after the new file exists, and
                            // TryReplaceOriginal leaves it alone when both paths are the same.
                            TryReplaceOriginal(item.FilePath, result.OutputPath);
                        }

                        // History records the file actually written as the output, including
                        // when the original was replaced, since the new file has its own name.
                        string historyOutputPath = result.OutputPath;
                        LogSubtitleConversionHistory(item, historyOutputPath, conversionOptions.TargetFormat, conversionOptions.ReplaceOriginal, result.OutputBytes);

                        // Removing converted items means a cancelled run leaves only unconverted
                        // files listed. The completed branches below clear the rest through
                        // ResetUI.
                        subtitleFiles.Remove(item);
                    }
                    else
                    {
                        string message = !string.IsNullOrWhiteSpace(result.ErrorMessage)
                            ? result.ErrorMessage
                            : "Unknown error";
                        failedFiles.Add((item.FileName, message, item.FilePath, conversionOptions.TargetFormat, null));
                    }
                }

                // Status order: a closed save dialog first, then a cancel, then full or partial
                // success.
                if (saveDialogCancelled)
                {
                    SetStatus(T("Subtitle conversion canceled - no save location selected."));
                }
                else if (wasCancelled)
                {
                    SetStatus(T("Subtitle conversion canceled."));
                }
                else if (failedFiles.Count == 0)
                {
                    SetStatus(T("Converted {0} subtitle(s) successfully.", successCount));
                    ResetUI();
                }
                else
                {
                    SetStatus(T("Converted {0} of {1} subtitle(s).", successCount, totalFiles));
                    ResetUI();
                }
            }
            catch (OperationCanceledException)
            {
                wasCancelled = true;
                SetStatus(T("Subtitle conversion canceled."));
            }
            catch (Exception ex)
            {
                failedFiles.Add(("Unknown File", "Conversion failed: " + ex.Message, "", conversionOptions.TargetFormat, null));
                SetStatus(T("Error during conversion: {0}", ex.Message));
            }
            finally
            {
                // Always restores the idle state. conversionCts is disposed and cleared last,
                // after the awaited button reset, so the next click starts a new run.
                StopProcessingAnimation();
                isProcessing = false;
                lvSubtitleFiles.IsEnabled = true;
                await ResetConversionButtonAnimated();
                conversionCts?.Dispose();
                conversionCts = null;

                UpdateFileListVisibility();
                UpdateFileSummary();
            }

            // The failure popup appears only when the run was neither cancelled nor stopped at the
            // save dialog.
            if (!wasCancelled && !saveDialogCancelled && failedFiles.Count > 0)
            {
                BugReportHelper.ShowConversionFailurePopup(this, failedFiles);
            }
        }

        /// <summary>
        /// Sets the text at once, because the first timer tick only arrives after 320 ms.
        /// </summary>
        private void StartProcessingAnimation()
        {
            conversionTimer.Start();
            dotCount = 0;
            btnConvert.Content = T("Converting");
            btnCompactConvert.Content = T("Converting");
        }

        private void StopProcessingAnimation()
        {
            conversionTimer.Stop();
        }

        private void AnimateConversionButtonToCancel()
        {
            string cancelText = T("Cancel");

            // 动画化主转换按钮
            AnimateButtonToCancel(btnConvert, cancelText);

            // 动画化紧凑模式按钮
            AnimateButtonToCancel(btnCompactConvert, cancelText);
        }

        /// <summary>
        /// Uses the "CancelButtonBrush" resource colour when it is a solid brush, or a grey-brown
        /// fallback. With ReduceMotion on, the colour is set at once. Otherwise a fresh brush
        /// animates from its default transparent colour to the cancel colour over 200 ms.
        /// </summary>
        private void AnimateButtonToCancel(Button button, string cancelText)
        {
            if (button == null)
                return;

            var cancelResource = Application.Current.Resources["CancelButtonBrush"];
            Color cancelColor = (cancelResource as SolidColorBrush)?.Color
                              ?? Color.FromRgb(84, 110, 122); // 备用灰褐色

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                button.Background = new SolidColorBrush(cancelColor);
                button.Content = cancelText;
                return;
            }

            var brush = new SolidColorBrush();
            button.Background = brush;

            var colorAnimation = new ColorAnimation
            {
                To = cancelColor,
                Duration = TimeSpan.FromMilliseconds(200)
            };
            brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            button.Content = cancelText;
        }

        /// <summary>
        /// Resets the main button, then the compact one. Each awaits its own 200 ms animation, so
        /// the reset takes about 400 ms when motion is not reduced.
        /// </summary>
        private async Task ResetConversionButtonAnimated()
        {
            await ResetButtonAnimated(btnConvert, _originalConvertButtonBackground, _originalConvertButtonText);
            await ResetButtonAnimated(btnCompactConvert, _originalConvertButtonBackground, _originalConvertButtonText);
        }

        /// <summary>
        /// Only a solid original brush is animated back, with the wait done through a
        /// TaskCompletionSource completed by the animation. The original brush object is then
        /// reassigned in place of the animated one. In every branch, the button ends enabled only
        /// if files remain.
        /// </summary>
        private async Task ResetButtonAnimated(Button button, Brush? originalBackground, string? originalText)
        {
            if (button == null)
                return;

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                button.Background = originalBackground;
                button.Content = originalText;
                button.IsEnabled = subtitleFiles.Count > 0;
                return;
            }

            if (originalBackground is SolidColorBrush origSolidBrush)
            {
                var brush = new SolidColorBrush();
                button.Background = brush;

                var colorAnimation = new ColorAnimation
                {
                    To = origSolidBrush.Color,
                    Duration = TimeSpan.FromMilliseconds(200)
                };

                var tcs = new TaskCompletionSource<bool>();
                colorAnimation.Completed += (s, e) => tcs.TrySetResult(true);

                brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);

                await tcs.Task;
                button.Background = originalBackground;
            }
            else
            {
                button.Background = originalBackground;
            }

            button.Content = originalText;
            button.IsEnabled = subtitleFiles.Count > 0;
        }

        /// <summary>
        /// More than one file shows the list and hides the preview. Zero or one file shows the
        /// preview, padded unless compact. The buttons are enabled only when files exist and no run
        /// is active.
        /// </summary>
        private void UpdateFileListVisibility()
        {
            if (subtitleFiles.Count > 1)
            {
                // 多个文件 → 显示表格，隐藏预览
                previewContent.Visibility = Visibility.Collapsed;
                lvSubtitleFiles.Visibility = Visibility.Visible;
                DropArea.Padding = new Thickness(0);
                AutoResizeColumns();
            }
            else
            {
                // 单个文件或没有文件 → 显示预览，隐藏表格
                previewContent.Visibility = Visibility.Visible;
                lvSubtitleFiles.Visibility = Visibility.Collapsed;
                DropArea.Padding = isCompactMode ? new Thickness(0) : new Thickness(16);
            }

            bool hasItems = subtitleFiles.Count > 0;
            btnConvert.IsEnabled = hasItems && !isProcessing;
            btnCompactConvert.IsEnabled = hasItems && !isProcessing;
        }

        /// <summary>
        /// Deferred to Loaded priority so DropArea.ActualWidth is measured first, with 400 used
        /// when it is zero. The size column gets 75 and the name column gets the width minus 85, so
        /// 400 gives 315. The name column is left as it is when the result would be 100 or less.
        /// </summary>
        private void AutoResizeColumns()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (lvSubtitleFiles.View is GridView gridView && gridView.Columns.Count >= 2)
                {
                    // 设置尺寸列宽度
                    double sizeColumnWidth = 75;
                    gridView.Columns[1].Width = sizeColumnWidth;

                    // 文件名列占满剩余宽度
                    double dropAreaWidth = DropArea.ActualWidth > 0 ? DropArea.ActualWidth : 400;
                    double fileNameColumnWidth = dropAreaWidth - sizeColumnWidth - 10;

                    if (fileNameColumnWidth > 100)
                    {
                        gridView.Columns[0].Width = fileNameColumnWidth;
                    }
                }
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Uses the selected item, or else the first item. With an empty list this passes null,
        /// which DisplayPreview handles.
        /// </summary>
        private void UpdateFileSummary()
        {
            SubtitleFileItem? summaryItem = lvSubtitleFiles.SelectedItem as SubtitleFileItem ?? subtitleFiles.FirstOrDefault();
            DisplayPreview(summaryItem!);
        }

        /// <summary>
        /// Uses 1024-based steps with one decimal place: 1023 gives "1023 B", 1536 gives "1.5 KB"
        /// and 1,572,864 gives "1.5 MB". The decimal separator follows the current culture.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";

            double kb = bytes / 1024.0;
            if (kb < 1024)
                return $"{kb:F1} KB";

            double mb = kb / 1024.0;
            if (mb < 1024)
                return $"{mb:F1} MB";

            return $"{mb / 1024.0:F1} GB";
        }

        /// <summary>
        /// Stores the lower-cased format as the target and saves the display name as the default
        /// type, replacing a stored "Last Used" choice. PersistOptionsToSettings then saves again,
        /// with the last-used type taken from the combo text.
        /// </summary>
        private void cbTargetFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbTargetFormat.SelectedItem is string selectedFormat && !string.IsNullOrWhiteSpace(selectedFormat))
            {
                conversionOptions.TargetFormat = selectedFormat.Trim('.').ToLowerInvariant();

                SettingsData settings = UserSettings.LoadSettings();
                settings.DefaultSubtitleFileType = selectedFormat;
                UserSettings.SaveSettings(settings);

                PersistOptionsToSettings();
            }
        }

        /// <summary>
        /// Empty or unknown typed text goes back to "SRT" when focus leaves the combo. The options
        /// are saved in every case.
        /// </summary>
        private void cbTargetFormat_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            string? currentText = cbTargetFormat.Text?.Trim();
            string fallback = targetFormats.FirstOrDefault() ?? "SRT";

            if (string.IsNullOrWhiteSpace(currentText))
            {
                cbTargetFormat.Text = fallback;
            }
            else if (!targetFormats.Contains(currentText, StringComparer.OrdinalIgnoreCase))
            {
                cbTargetFormat.Text = fallback;
            }

            PersistOptionsToSettings();
        }

        /// <summary>
        /// Returns (resolved, path, dialog closed). Replace-original writes beside the input.
        /// Otherwise a custom directory is used when set. Otherwise the save dialog is shown. Every
        /// resolved path passes through GetUniqueOutputPath so existing files are never
        /// overwritten.
        /// </summary>
        private (bool Success, string OutputPath, bool DialogCancelled) BuildOutputPath(string inputPath, string targetExtension)
        {
            // Maps the target to a file extension. For example, "webvtt" gives "vtt" and "ssa"
            // gives "ass", while an unlisted value is only trimmed of spaces and dots.
            string normalizedExtension = targetExtension switch
            {
                "srt" => "srt",
                "vtt" or "webvtt" => "vtt",
                "ass" or "ssa" => "ass",
                "sub" => "sub",
                "txt" => "txt",
                _ => (targetExtension?.Trim().Trim('.') ?? "srt")
            };

            string outputFileName = Path.GetFileNameWithoutExtension(inputPath) + "." + normalizedExtension;

            // With replace on, converting "a.srt" to SRT builds "a.srt", which already exists, so
            // the unique path becomes "a (1).srt". The original can then be deleted, because the
            // two paths differ.
            if (conversionOptions.ReplaceOriginal)
            {
                string? directory = Path.GetDirectoryName(inputPath);
                string basePath = Path.Combine(directory ?? string.Empty, outputFileName);
                return (true, GetUniqueOutputPath(basePath), false);
            }

            if (conversionOptions.UseCustomSaveDirectory && !string.IsNullOrWhiteSpace(conversionOptions.CustomSaveDirectory))
            {
                string customDirectory = conversionOptions.CustomSaveDirectory;
                try
                {
                    // Errors creating the directory are ignored here, and the path is returned
                    // either way.
                    Directory.CreateDirectory(customDirectory);
                }
                catch
                {
                }

                string basePath = Path.Combine(customDirectory, outputFileName);
                return (true, GetUniqueOutputPath(basePath), false);
            }

            // The dialog opens in the input's folder with the converted name filled in. Closing it
            // is reported apart from other failures, so the caller can stop the batch.
            SaveLocationResult dialogResult = ThemedSaveLocationDialog.GetSafeOutputPath(Path.GetDirectoryName(inputPath) ?? string.Empty, outputFileName);
            
            if (dialogResult.WasCancelled)
            {
                return (false, string.Empty, true);
            }
            
            if (!dialogResult.IsSuccess)
            {
                return (false, string.Empty, false);
            }

            return (true, GetUniqueOutputPath(dialogResult.Path), false);
        }

        /// <summary>
        /// Returns the path unchanged when it is blank or free. Otherwise it tries "name (1).ext",
        /// "name (2).ext" and so on up to 9999, then falls back to a GUID suffix.
        /// </summary>
        private static string GetUniqueOutputPath(string desiredPath)
        {
            if (string.IsNullOrWhiteSpace(desiredPath) || !File.Exists(desiredPath))
            {
                return desiredPath;
            }

            string directory = Path.GetDirectoryName(desiredPath) ?? string.Empty;
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(desiredPath);
            string ext = Path.GetExtension(desiredPath);

            for (int i = 1; i < 10000; i++)
            {
                string candidate = Path.Combine(directory, $"{fileNameWithoutExt} ({i}){ext}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return Path.Combine(directory, $"{fileNameWithoutExt}_{Guid.NewGuid():N}{ext}");
        }

        /// <summary>
        /// Deletes the original only when it still exists and is not the output file. Any exception
        /// is swallowed, which leaves both files in place.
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
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records one successful conversion. Exceptions are swallowed, so a history failure never
        /// turns a finished conversion into a failed one. ToFormat is upper-cased, so "webvtt" is
        /// stored as "WEBVTT".
        /// </summary>
        private void LogSubtitleConversionHistory(SubtitleFileItem item, string outputPath, string targetFormat, bool replaced, long newSize)
        {
            try
            {
                ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                {
                    Timestamp = DateTime.Now,
                    FileName = item.FileName,
                    OriginalPath = item.FilePath,
                    OutputPath = outputPath,
                    FromFormat = item.Extension,
                    ToFormat = targetFormat.ToUpperInvariant(),
                    OriginalSize = item.OriginalSize,
                    NewSize = newSize,
                    ConversionType = "Subtitle",
                    WasReplaced = replaced,
                    Status = "Success"
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Empties the list and restores the prompt and placeholder text. The later button reset
        /// also leaves the buttons disabled, because it checks the now-empty list.
        /// </summary>
        private void ResetUI()
        {
            subtitleFiles.Clear();
            previewContent.Visibility = Visibility.Visible;
            lvSubtitleFiles.Visibility = Visibility.Collapsed;
            DropZoneTransitionHelper.ShowText(
                txtDropArea,
                T("Drop subtitle files here or click to browse"));
            txtSubtitleInfo.Visibility = Visibility.Collapsed;
            txtFileInfo.Text = T("File: --- | Format: --- | Lines: ---");

            btnConvert.IsEnabled = false;
            btnCompactConvert.IsEnabled = false;
        }

        /// <summary>
        /// Builds the free-tier notice in code as a modal, borderless popup with the same grow and
        /// fade-in as the options popup. Close fades out over 150 ms before closing, and Upgrade
        /// hands the window to CheckoutPurchaseLauncher. A missing resource throws and is
        /// swallowed, so no popup appears.
        /// </summary>
        private void ShowMultiFileConversionPopup()
        {
            try
            {
                Window owner = Window.GetWindow(this);
                var popupWindow = new Window
                {
                    Owner = owner,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Topmost = false
                };

                var container = new Grid
                {
                    Margin = new Thickness(20)
                };

                var border = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var stackPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                var messageText = new TextBlock
                {
                    Text = T("Multi-file conversion is only available with Basic or Pro license."),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };

                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var closeButton = new Button
                {
                    Content = T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };

                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (_, __) => popupWindow.Close();
                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);
                };

                var upgradeButton = new Button
                {
                    Content = T("Upgrade"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };

                upgradeButton.Click += (s, e) =>
                {
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(
                        popupWindow,
                        Window.GetWindow(this),
                        "https://upgrade.example");
                };

                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);

                stackPanel.Children.Add(messageText);
                stackPanel.Children.Add(buttonPanel);

                border.Child = stackPanel;
                container.Children.Add(border);

                var scaleTransform = new ScaleTransform(0.9, 0.9);
                container.RenderTransform = scaleTransform;
                container.RenderTransformOrigin = new Point(0.5, 0.5);

                popupWindow.Content = container;

                popupWindow.Loaded += (_, __) =>
                {
                    var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scale = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(Window.OpacityProperty, fade);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
                };

                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes only the list's selected item, then refreshes the layout and preview. With
        /// nothing selected it does nothing.
        /// </summary>
        private void RemovePreview_Click(object sender, RoutedEventArgs e)
        {
            if (lvSubtitleFiles.SelectedItem is SubtitleFileItem item)
            {
                subtitleFiles.Remove(item);
                UpdateFileListVisibility();
                UpdateFileSummary();
            }
        }

        /// <summary>
        /// Same behaviour as RemovePreview_Click, wired to a different control.
        /// </summary>
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            if (lvSubtitleFiles.SelectedItem is SubtitleFileItem item)
            {
                subtitleFiles.Remove(item);
                UpdateFileListVisibility();
                UpdateFileSummary();
            }
        }

        /// <summary>
        /// ResetUI clears the collection again, disables the convert buttons and restores the
        /// placeholder.
        /// </summary>
        private void RemoveAllFiles_Click(object sender, RoutedEventArgs e)
        {
            subtitleFiles.Clear();
            ResetUI();
        }

        /// <summary>
        /// Forwards to the main window's status bar. When the main window is not a MainWindow, the
        /// message is dropped.
        /// </summary>
        private void SetStatus(string message)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.SetStatus(message);
            }
        }

        /// <summary>
        /// Same forwarding as SetStatus, for progress text during a run.
        /// </summary>
        private void SetProgressStatus(string message)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.SetProgressStatus(message);
            }
        }

        /// <summary>
        /// Holds the formatted line count from a background parse. It defaults to "---", the same
        /// text LoadFiles shows when parsing fails.
        /// </summary>
        private sealed class SubtitleMetadata
        {
            public string LineCount { get; set; } = "---";
        }
    }
}
