/*
 * A WPF user control that lists recorded conversions, filtered by a type combo box and filled in
 * pages as the user scrolls. Once loaded, it reloads history from disk, filters it on a worker
 * thread into allFilteredItems, and shows the first 16 entries in visibleItems. A handler on the
 * list's inner ScrollViewer appends 50 more whenever the view nears the bottom. Context-menu
 * handlers open file locations in Explorer, remove an entry or show a before/after popup for
 * images, while toolbar buttons write a text report or clear the history. Closing is only
 * signalled through CloseRequested, so the host removes the control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text;
using Selmelia.Utilities;  

namespace Selmelia.Views
{
    public partial class ConversionHistoryPopup : UserControl
    {
        /// <summary>
        /// Raised by the close button and after clearing history; the host must subscribe for the
        /// popup to go away.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Full result of the current filter, null until the first load finishes; visibleItems
        /// holds its first loadedItemsCount entries, and loadedItemsCount never exceeds its count.
        /// </summary>
        private List<ConversionHistoryItem> allFilteredItems;
        /// <summary>
        /// Entries appended per scroll-triggered load; the first page size of 16 is set separately
        /// in LoadHistoryAsync.
        /// </summary>
        private const int BatchSize = 50;
        private int loadedItemsCount = 0;
        private ObservableCollection<ConversionHistoryItem> visibleItems;

        /// <summary>
        /// Passes the translation through string.Format only when arguments are given, so text
        /// without arguments keeps any braces literally; e.g. T("Save History Error", ex.Message)
        /// fills the message into the template's placeholder.
        /// </summary>
        private string T(string key, params object[] args)
        {
            string translated = LocalizationManager.Instance.Translate(key);
            return args != null && args.Length > 0 ? string.Format(translated, args) : translated;
        }

        /// <summary>
        /// Falls back to "Free" when the license is invalid or reading it throws.
        /// </summary>
        private string _currentLicenseType = "Free";

        /// <summary>
        /// Unlike the other constructor, this one also hooks MouseDown so clicks outside the list
        /// clear the selection.
        /// </summary>
        public ConversionHistoryPopup()
        {
            InitializeComponent();

            // Any exception while reading the license, such as Application.Current not being App,
            // leaves the type as "Free".
            try
            {
                var licenseManager = ((App)Application.Current).LicenseManager;
                _currentLicenseType = licenseManager.CurrentLicense.IsValid ?
                                      licenseManager.CurrentLicense.LicenseType : "Free";
            }
            catch (Exception)
            {
                _currentLicenseType = "Free";
            }
            // Loading waits for Loaded so the named controls and the list's visual tree, needed to
            // find its ScrollViewer, exist.
            Loaded += async (s, e) =>
            {
                await LoadHistoryAsync();
            };
            this.MouseDown += ConversionHistoryPopup_MouseDown;
        }

        /// <summary>
        /// Preselects a filter from a type name before the first load; a null or empty name keeps
        /// the combo's current index.
        /// </summary>
        public ConversionHistoryPopup(string conversionType)
        {
            InitializeComponent();

            try
            {
                var licenseManager = ((App)Application.Current).LicenseManager;
                _currentLicenseType = licenseManager.CurrentLicense.IsValid ?
                                      licenseManager.CurrentLicense.LicenseType : "Free";
            }
            catch (Exception)
            {
                _currentLicenseType = "Free";
            }
            Loaded += async (s, e) =>
            {
                if (!string.IsNullOrEmpty(conversionType))
                {
                    // Changing the index raises SelectionChanged, whose handler loads only when
                    // IsLoaded is true; the awaited call below does the load regardless.
                    cbFilterType.SelectedIndex = GetIndexForType(conversionType);
                }
                await LoadHistoryAsync();
            };
        }

        /// <summary>
        /// Disables saving, clearing and filtering, empties the list and appends a translated note
        /// to the header; each call appends the note again.
        /// </summary>
        private void SetupFreeLicenseUI()
        {
            if (btnSaveHistory != null)
                btnSaveHistory.IsEnabled = false;

            if (btnClearHistory != null)
                btnClearHistory.IsEnabled = false;

            if (cbFilterType != null)
                cbFilterType.IsEnabled = false;

            if (lvHistory != null)
                lvHistory.ItemsSource = new ObservableCollection<ConversionHistoryItem>();

            if (ConversionHeader != null)
            {
                ConversionHeader.Text = ConversionHeader.Text + " (" + T("Available with Basic Or Pro license") + ")";
            }
        }

        /// <summary>
        /// Case-insensitive mapping: "pro" or "Enterprise" gives 2, "Basic" gives 1, anything else
        /// (e.g. "Free") gives 0.
        /// </summary>
        private int GetLicenseLevel()
        {
            if (_currentLicenseType.Equals("Pro", StringComparison.OrdinalIgnoreCase) ||
                _currentLicenseType.Equals("Enterprise", StringComparison.OrdinalIgnoreCase))
                return 2;

            if (_currentLicenseType.Equals("Basic", StringComparison.OrdinalIgnoreCase))
                return 1;

            return 0;
        }

        /// <summary>
        /// Returned indexes must match the combo items' order and the filterKeys array in
        /// LoadHistoryAsync; null or unknown names give 0, meaning no filter. E.g. "3D Models"
        /// lowercases to "3d models" and returns 5.
        /// </summary>
        private int GetIndexForType(string conversionType)
        {
            string lowerType = conversionType?.ToLower() ?? "";
            switch (lowerType)
            {
                case "image": return 1;
                case "video": return 2;
                case "audio": return 3;
                case "document":
                case "documents": return 4;
                case "model":
                case "3d model":
                case "3d models":
                case "models":
                case "3d": return 5;
                case "ebook":
                case "ebooks": return 6;
                case "subtitle":
                case "captions":
                case "subtitles":
                case "caption": return 7;
                case "fonts":
                case "font": return 8;
                case "archives":
                case "archive": return 9;
                case "enhancement":
                case "enhancements": return 10;
                default: return 0;
            }
        }

        /// <summary>
        /// Not awaited by the event handlers, so every failure is caught here and shown as an empty
        /// list.
        /// </summary>
        private async Task LoadHistoryAsync()
        {
            try
            {
                // Returns quietly if the XAML parts are not yet created.
                if (cbFilterType == null || lvHistory == null)
                    return;

                // Runs on the UI thread before Task.Run, so only the filtering happens off-thread.
                ConversionHistory.ReloadFromDisk();

                allFilteredItems = await Task.Run(() =>
                {
                    var all = ConversionHistory.GetAllItems() ?? new ObservableCollection<ConversionHistoryItem>();
                    int selectedIndex = 0;
                    // The combo box belongs to the UI thread, so its index is read through the
                    // Dispatcher; the UI thread is awaiting rather than blocking, so the call can
                    // complete.
                    this.Dispatcher.Invoke(() => selectedIndex = cbFilterType.SelectedIndex);
                    // Position i here matches combo index i; index 0 is null, meaning all entries.
                    string[] filterKeys = {
                        null, "image", "video", "audio", "document", "model", "ebook", "subtitle", "font", "archive", "enhancements"
                    };

                    if (selectedIndex < 0 || selectedIndex >= filterKeys.Length || filterKeys[selectedIndex] == null)
                        return all.ToList();

                    // This filter uses OperationType instead of ConversionType: any entry with a
                    // non-empty OperationType other than "Conversion".
                    if (filterKeys[selectedIndex] == "enhancements")
                        return all.Where(item => !string.IsNullOrEmpty(item.OperationType) &&
                                                item.OperationType != "Conversion")
                                  .ToList();

                    string filterKey = filterKeys[selectedIndex];
                    // Exact match on the lowercased ConversionType, so "Document" matches the
                    // "document" key but "Documents" does not.
                    return all.Where(item => (item.ConversionType ?? "").ToLower() == filterKey)
                              .ToList();
                });

                // E.g. 40 matches show 16 now; the other 24 come in one later batch, since a batch
                // is capped by what remains.
                loadedItemsCount = Math.Min(16, allFilteredItems.Count);
                visibleItems = new ObservableCollection<ConversionHistoryItem>(
                    allFilteredItems.Take(loadedItemsCount)
                );
                // A fresh collection replaces the old one on every load, discarding earlier scroll
                // progress.
                lvHistory.ItemsSource = visibleItems;
                // Called after each load; the removal before adding keeps the handler from being
                // attached twice, and if no ScrollViewer is found yet nothing is attached.
                AttachScrollViewerHandlers();

            }
            catch (Exception)
            {
                // allFilteredItems keeps whatever it held before the failure.
                lvHistory.ItemsSource = new ObservableCollection<ConversionHistoryItem>();
            }
        }

        private void AttachScrollViewerHandlers()
        {
            var scrollViewer = GetScrollViewer(lvHistory);
            if (scrollViewer != null)
            {
                scrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
                scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
            }
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found, starting with the element
        /// itself.
        /// </summary>
        private ScrollViewer GetScrollViewer(DependencyObject depObj)
        {
            if (depObj is ScrollViewer) return depObj as ScrollViewer;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                var result = GetScrollViewer(child);
                if (result != null) return result;
            }
            return null;
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var sv = sender as ScrollViewer;
            // Within 10 units of the bottom; if the loaded rows don't fill the view,
            // ScrollableHeight is 0 and 0 >= -10, so every ScrollChanged loads another batch.
            if (sv != null && sv.VerticalOffset >= sv.ScrollableHeight - 10)
            {
                LoadMoreHistory();
            }
        }

        private void LoadMoreHistory()
        {
            // E.g. with 130 matches and 16 loaded, successive calls bring the count to 66, 116,
            // then 130, and further calls return here.
            if (loadedItemsCount >= allFilteredItems.Count) return;

            int itemsToLoad = Math.Min(BatchSize, allFilteredItems.Count - loadedItemsCount);
            // Skip takes the current count as its argument now, so raising loadedItemsCount on the
            // next line does not shift the lazily enumerated batch.
            var moreItems = allFilteredItems.Skip(loadedItemsCount).Take(itemsToLoad);
            loadedItemsCount += itemsToLoad;

            foreach (var item in moreItems)
            {
                visibleItems.Add(item);
            }
        }


        #region Event Handlers

        /// <summary>
        /// Writes a UTF-8 text report; any failure, including file errors, is caught below and
        /// shown in a message box.
        /// </summary>
        private void btnSaveHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Zero-size borderless window owned by the main window, used as the dialog's
                // owner; it is shown before the dialog and always closed in the finally block.
                Window dummy = new Window
                {
                    Width = 0,
                    Height = 0,
                    WindowStyle = WindowStyle.None,
                    ShowInTaskbar = false,
                    Topmost = false,
                    ResizeMode = ResizeMode.NoResize,
                    Owner = Application.Current.MainWindow
                };

                try
                {
                    string txtFilter = T("Text files (*.txt)");
                    string allFilter = T("All files (*.*)");
                    var dialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = $"{txtFilter}|*.txt|{allFilter}|*.*",
                        DefaultExt = "txt",
                        Title = T("Save Conversion History"),
                        FileName = T("Conversion History")
                    };

                    dummy.Show();

                    if (dialog.ShowDialog(dummy) == true)
                    {
                        // Reads every stored entry rather than allFilteredItems, so the report
                        // ignores the current filter.
                        var items = ConversionHistory.GetAllItems()
                                    ?? new ObservableCollection<ConversionHistoryItem>();
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine(T("Conversion History Report"));
                        // The separator line also goes through T as a translation key.
                        sb.AppendLine(T("--------------------------------"));
                        sb.AppendLine();

                        foreach (var item in items)
                        {
                            sb.AppendLine($"{T("Date")}: {item.TimestampFormatted}");
                            sb.AppendLine($"{T("File")}: {item.FileName}");
                            sb.AppendLine($"{T("Type")}: {item.ConversionType}");
                            sb.AppendLine($"{T("Conversion")}: {item.ConversionDisplay}");
                            sb.AppendLine($"{T("Original Size")}: {item.OriginalSizeFormatted}");
                            sb.AppendLine($"{T("New Size")}: {item.NewSizeFormatted}");
                            sb.AppendLine($"{T("Status")}: {item.Status}");
                            if (item.WasReplaced)
                                sb.AppendLine(T("Original File Replaced"));
                            if (!string.IsNullOrEmpty(item.ErrorMessage))
                                sb.AppendLine($"{T("Error")}: {item.ErrorMessage}");
                            sb.AppendLine($"{T("Original Path")}: {item.OriginalPath}");
                            sb.AppendLine($"{T("Output Path")}: {item.OutputPath}");
                            sb.AppendLine();
                            sb.AppendLine(T("--------------------------------"));
                            sb.AppendLine();
                        }

                        // Replaces any existing file at the chosen path.
                        File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);

                        var main = Application.Current.MainWindow as MainWindow;
                        if (main != null)
                            main.SetStatus(T("Conversion History Saved", Path.GetFileName(dialog.FileName)));
                    }
                }
                finally
                {
                    dummy.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    T("Save History Error", ex.Message),
                    T("Save Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Shows a modal popup comparing the two paths, fading and scaling in on load and animating
        /// out before it actually closes.
        /// </summary>
        private void BeforeAfterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (lvHistory.SelectedItem is ConversionHistoryItem selectedItem)
            {
                string originalPath = selectedItem.OriginalPath;
                string outputPath = selectedItem.OutputPath;
                var popup = new BeforeAfterPopup(originalPath, outputPath);
                popup.Owner = Window.GetWindow(this);
                popup.Topmost = false;

                popup.Opacity = 0;
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                if (popup.Content is FrameworkElement content)
                {
                    content.RenderTransform = scaleTransform;
                    content.RenderTransformOrigin = new Point(0.5, 0.5);
                }

                // Declared before assignment so the lambda can unsubscribe itself.
                CancelEventHandler closingHandler = null;
                closingHandler = (s, args) =>
                {
                    // The first close while visible is cancelled and the handler removed, so the
                    // Close called when the fade completes goes through; at opacity 0 closing
                    // proceeds at once.
                    if (popup.Opacity > 0)
                    {
                        args.Cancel = true;
                        popup.Closing -= closingHandler;
                        var animateOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                        animateOut.Completed += (_, __) => popup.Close();
                        var scaleOut = new DoubleAnimation(1, 0.9, TimeSpan.FromMilliseconds(150));
                        popup.BeginAnimation(OpacityProperty, animateOut);
                        scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
                        scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut);
                    }
                };
                popup.Closing += closingHandler;

                popup.Loaded += (s, args) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleIn = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                    popup.BeginAnimation(OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
                };

                // Blocks until the popup is closed.
                popup.ShowDialog();
            }
        }

        /// <summary>
        /// The before/after item is shown only when the selected entry's original or output path
        /// has an image extension.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (lvHistory.SelectedItem is ConversionHistoryItem selectedItem)
            {
                // Lowercased so ".JPG" matches; the list is exact, so ".tif" does not.
                string originalExt = Path.GetExtension(selectedItem.OriginalPath)?.ToLower();
                string outputExt = Path.GetExtension(selectedItem.OutputPath)?.ToLower();
                bool isImageFile = IsImageExtension(originalExt) || IsImageExtension(outputExt);
                BeforeAfterMenuItem.Visibility = isImageFile ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                BeforeAfterMenuItem.Visibility = Visibility.Collapsed;
            }
        }

        private bool IsImageExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return false;
            string[] imageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp" };
            return Array.IndexOf(imageExtensions, extension) >= 0;
        }

        private void lvHistory_LostFocus(object sender, RoutedEventArgs e)
        {
            lvHistory.SelectedItem = null;
        }

        /// <summary>
        /// Walks up from the clicked element; clicks outside the list clear the selection.
        /// </summary>
        private void ConversionHistoryPopup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            if (!IsElementInListView(originalSource))
            {
                lvHistory.SelectedItem = null;
            }
        }

        /// <summary>
        /// Follows visual parents until it reaches lvHistory or runs out.
        /// </summary>
        private bool IsElementInListView(DependencyObject element)
        {
            while (element != null)
            {
                if (element == lvHistory)
                {
                    return true;
                }
                element = VisualTreeHelper.GetParent(element);
            }
            return false;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void cbFilterType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips SelectionChanged events raised before Loaded; the Loaded handler performs the
            // first load. The reload is not awaited.
            if (IsLoaded)
            {
                LoadHistoryAsync();
            }
        }

        private void OpenOriginalLocation_Click(object sender, RoutedEventArgs e)
        {
            if (lvHistory.SelectedItem is ConversionHistoryItem selectedItem)
            {
                OpenFolderAndSelectFile(selectedItem.OriginalPath);
            }
        }

        private void OpenOutputLocation_Click(object sender, RoutedEventArgs e)
        {
            if (lvHistory.SelectedItem is ConversionHistoryItem selectedItem)
            {
                OpenFolderAndSelectFile(selectedItem.OutputPath);
            }
        }

        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if (lvHistory.SelectedItem is ConversionHistoryItem selectedItem)
            {
                ConversionHistory.RemoveItem(selectedItem);
                // Reloads from disk, resetting the list to its first page.
                LoadHistoryAsync();
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// An existing file opens Explorer with that file selected; otherwise its folder opens if
        /// it exists, else a warning names the directory.
        /// </summary>
        private void OpenFolderAndSelectFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return;

            if (File.Exists(filePath))
            {
                Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
                return;
            }
            // For a root path this is null; Directory.Exists returns false for null, so the
            // warning is shown.
            string directory = Path.GetDirectoryName(filePath);
            if (Directory.Exists(directory))
            {
                Process.Start("explorer.exe", directory);
                return;
            }

            MessageBox.Show(
                T("DirectoryNotFound", directory),
                T("DirectoryNotFoundTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
        }

        /// <summary>
        /// Clears stored history, starts a reload without awaiting it, reports status on the main
        /// window, then asks the host to close.
        /// </summary>
        private void btnClearHistory_Click(object sender, RoutedEventArgs e)
        {
            ConversionHistory.ClearHistory();
            LoadHistoryAsync();

            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.SetStatus(T("Conversion history cleared."));
            }

            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
