/*
 * Handles how image files get into, and out of, this conversion control, and puts the drop area
 * back into a clean state. Files arrive by drag-and-drop or by a file dialog. Drops are first
 * sorted by category: archives are sent off for extraction, other categories are queued for other
 * tabs, and only this tab's images reach LoadFiles. LoadFiles filters by existence, extension and
 * duplicate path into the shared imageFiles collection, then sets the preview, selection and
 * status. UpdateFileListVisibility picks the palette results, the file list or the single preview
 * from imageFiles.Count and _isPaletteResultsVisible, and enables the convert buttons. The
 * isProcessing and isUpscaling flags block new input while work runs; ResetUI clears them along
 * with the collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Selmelia.Views
{
    public partial class ImageConversionControl : UserControl
    {
        /// <summary>
        /// Animates a swap of the small mode icon (✨ ↔ 🚀).
        /// Fades out 120ms (EaseIn), swaps sprite, fades in 120ms (EaseOut).
        /// </summary>
        private void AnimateIconChange(string newIcon)
        {
            // Stays true for the whole fade-out plus fade-in and is cleared only in the fade-in's
            // Completed handler below.
            _isIconAnimating = true;
            // Passing null removes any running opacity animation, so the fade-out starts cleanly
            // instead of competing with an earlier clock.
            txtEnhancementIcon.BeginAnimation(UIElement.OpacityProperty, null);

            // The ease-out curve is used for the fade-in (fast then settling) and the ease-in
            // curve for the fade-out (slow then accelerating).
            var easeOut = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            var easeIn = new QuadraticEase { EasingMode = EasingMode.EaseIn };

            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(120),
                EasingFunction = easeIn
            };
            // The glyph is swapped only once opacity has reached 0, so the change itself is never
            // visible.
            fadeOut.Completed += (_, _) =>
            {
                txtEnhancementIcon.Text = newIcon;
                // The fade-out's held end value would override a local value, so the animation is
                // removed before Opacity is set to 0 for the fade-in start.
                txtEnhancementIcon.BeginAnimation(UIElement.OpacityProperty, null);
                txtEnhancementIcon.Opacity = 0;
                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(120),
                    EasingFunction = easeOut
                };
                fadeIn.Completed += (_2, _3) =>
                {
                    // Removing the finished clock and setting a plain Opacity of 1 leaves a local
                    // value, so later direct opacity changes take effect.
                    txtEnhancementIcon.BeginAnimation(UIElement.OpacityProperty, null);
                    txtEnhancementIcon.Opacity = 1;
                    _isIconAnimating = false;
                };
                txtEnhancementIcon.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            };
            txtEnhancementIcon.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Acts only when the list has a selected item; with no selection the click does nothing.
        /// The item captured here is still used for the status text after it has been removed.
        /// </summary>
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            if (lvImageFiles.SelectedItem is ImageFileItem item)
            {
                imageFiles.Remove(item);
                // Layout is recomputed from the new count first; for example, going from 2 files
                // to 1 hides the list and shows the single preview.
                UpdateFileListVisibility();
                UpdateConversionOptions();

                if (imageFiles.Count > 0)
                {
                    // Selection jumps to the first file, not to the removed file's neighbour.
                    lvImageFiles.SelectedIndex = 0;
                }
                else
                {
                    // Removing the last file falls back to the full reset, which restores the drop
                    // prompt and disables conversion.
                    ResetUI();
                }
                SetStatus(T("Removed file: {0}", item.FileName));
            }
        }

        private void RemoveAllFiles_Click(object sender, RoutedEventArgs e)
        {
            // ResetUI empties imageFiles itself, so no separate clear is needed here.
            ResetUI();
            SetStatus(T("Removed all files"));
        }

        /// <summary>
        /// Returns the control to its empty state: it stops the frame animation, hides palette
        /// results, empties imageFiles, clears the busy flags and timer, and restores the button
        /// labels and backgrounds.
        /// </summary>
        private void ResetUI()
        {
            StopFrameAnimation();
            HidePaletteResults();
            imageFiles.Clear();
            UpdateConversionOptions();
            lvImageFiles.Visibility = Visibility.Collapsed;

            previewContent.Visibility = Visibility.Visible;

            // The preview image source is cleared through the callback passed to the transition
            // helper, not directly here.
            Selmelia.Utilities.DropZoneTransitionHelper.FadeToText(txtDropArea, T("Drop your Images here or click to browse"), imgPreview, () => imgPreview.Source = null);

            txtFileInfo.Text = T("File: --- | Current Size: --- ➡️ New Size: ---");
            RestoreDropAreaBackground();
            btnConvert.IsEnabled = false;
            if (btnCompactConvert != null) btnCompactConvert.IsEnabled = false;
            lvImageFiles.IsEnabled = true;
            // Clearing both busy flags re-enables the drag and drop handlers below, which refuse
            // input while either is set.
            isProcessing = false;
            isUpscaling = false;
            // The timer is stopped and the field nulled, so later code sees no conversion timer at
            // all.
            if (conversionTimer != null)
            {
                conversionTimer.Stop();
                conversionTimer = null;
            }

            // The label depends on mode: "Process" in enhancement mode, otherwise the text kept in
            // _originalConvertButtonText. ClearValue removes any local background so the style's
            // background applies again.
            string defaultButtonText = _isEnhancementMode ? T("Process") : _originalConvertButtonText;
            if (btnCompactConvert != null)
            {
                btnCompactConvert.ClearValue(Control.BackgroundProperty);
                btnCompactConvert.Content = defaultButtonText;
            }
            if (btnConvert != null)
            {
                btnConvert.ClearValue(Control.BackgroundProperty);
                btnConvert.Content = defaultButtonText;
            }
        }

        /// <summary>
        /// A lighter reset than ResetUI: it clears the animation, palette results and button
        /// backgrounds, re-enables the list and fades back to the prompt, but leaves imageFiles,
        /// the busy flags and the button labels untouched.
        /// </summary>
        private void ResetConversionUIState()
        {
            StopFrameAnimation();
            HidePaletteResults();
            btnConvert.ClearValue(Control.BackgroundProperty);

            if (btnCompactConvert != null)
            {
                btnCompactConvert.ClearValue(Control.BackgroundProperty);
            }

            lvImageFiles.IsEnabled = true;
            Selmelia.Utilities.DropZoneTransitionHelper.FadeToText(txtDropArea, T("Drop your Images here or click to browse"), imgPreview, () => imgPreview.Source = null);
        }

        /// <summary>
        /// With no files it only shows the prompt. Otherwise it clamps selectedIndex to a valid
        /// index (for example 5 with 3 files, or -1, both become 0), selects it, previews that file
        /// and re-applies the layout.
        /// </summary>
        private void RestorePreviewAfterCancellation()
        {
            if (imageFiles.Count == 0)
            {
                Selmelia.Utilities.DropZoneTransitionHelper.FadeToText(txtDropArea, T("Drop your Images here or click to browse"), imgPreview, () => imgPreview.Source = null);
                return;
            }

            int previewIndex = selectedIndex;
            if (previewIndex < 0 || previewIndex >= imageFiles.Count)
            {
                previewIndex = 0;
            }

            lvImageFiles.SelectedIndex = previewIndex;
            ImageFileItem item = imageFiles[previewIndex];
            DisplayPreview(item.FilePath);
            txtDropArea.Visibility = Visibility.Collapsed;
            UpdateFileListVisibility();
        }

        private void UpdateFileListVisibility()
        {
            // Palette results take priority whenever they are visible and at least one file is
            // loaded; the early return skips the list/preview choice below.
            if (_isPaletteResultsVisible && imageFiles.Count > 0)
            {
                previewContent.Visibility = Visibility.Collapsed;
                lvImageFiles.Visibility = Visibility.Collapsed;
                paletteResultsContent.Visibility = Visibility.Visible;
                DropArea.Padding = new Thickness(0);
                // Enable conversion when palette results are visible
                bool hasPaletteFiles = imageFiles.Count > 0;
                btnConvert.IsEnabled = hasPaletteFiles;
                if (btnCompactConvert != null) btnCompactConvert.IsEnabled = hasPaletteFiles;
                return;
            }

            paletteResultsContent.Visibility = Visibility.Collapsed;

            // Two or more files show the list; zero or one file shows the single preview. For
            // example, with 2 files the list becomes visible, padding drops to 0 and the columns
            // are resized.
            if (imageFiles.Count > 1)
            {
                previewContent.Visibility = Visibility.Collapsed;
                lvImageFiles.Visibility = Visibility.Visible;

                DropArea.Padding = new Thickness(0);

                AutoResizeColumns();
            }
            else
            {
                previewContent.Visibility = Visibility.Visible;
                lvImageFiles.Visibility = Visibility.Collapsed;

                // In compact mode, keep padding at 0 for full-bleed preview
                // In normal mode, use 16px padding for nice spacing
                DropArea.Padding = isCompactMode ? new Thickness(0) : new Thickness(16);
            }
            // The convert buttons are enabled whenever at least one file is present, whichever
            // layout is shown.
            bool hasFiles = imageFiles.Count > 0;
            btnConvert.IsEnabled = hasFiles;
            if (btnCompactConvert != null) btnCompactConvert.IsEnabled = hasFiles;
        }
        /// <summary>
        /// The resize is queued at Loaded priority so DropArea.ActualWidth reflects the finished
        /// layout. For example, a width of 600 gives 600-75-10=515 to the filename column. An
        /// unmeasured width of 0 falls back to 400, giving 315. A width of 180 gives 95, which
        /// fails the &gt;100 check and leaves column 0 unchanged.
        /// </summary>
        private void AutoResizeColumns()
        {
            // Delay to ensure layout completes
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lvImageFiles.View is GridView gridView && gridView.Columns.Count >= 2)
                {
                    // 1. Give Status Column (Index 1) a fixed width
                    gridView.Columns[1].Width = 75;

                    // 2. Give Filename Column (Index 0) the remaining space
                    var available = (DropArea.ActualWidth > 0 ? DropArea.ActualWidth : 400) - gridView.Columns[1].Width - 10;
                    if (available > 100) // Safety check
                    {
                        gridView.Columns[0].Width = available;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        /// <summary>
        /// Refuses any drag while converting or upscaling; otherwise it offers Copy only when the
        /// payload carries file paths.
        /// </summary>
        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            // Prevent drag during conversion/processing.
            if (isProcessing || isUpscaling)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void DropArea_DragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Re-evaluated on every move, so a busy state that begins during the drag switches the
        /// cursor to "no drop" right away.
        /// </summary>
        private void DropArea_DragOver(object sender, DragEventArgs e)
        {
            if (isProcessing || isUpscaling)
            {
                e.Effects = DragDropEffects.None;
            }
            else
            {
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// This is an async void event handler, so the code after the awaited archive extraction
        /// runs later on the UI thread.
        /// </summary>
        public async void DropArea_Drop(object sender, DragEventArgs e)
        {
            if (isProcessing || isUpscaling)
            {
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);

                // Captured at drop time, before the awaited extraction, so the replace decision
                // reflects what was on screen when the user dropped.
                bool replacePaletteOutput = _isPaletteResultsVisible;

                // Route all dragged files across categories.
                var routedFiles = Selmelia.Utilities.FileTypeRouter.RouteFiles(droppedFiles, "ImageConversion", true);

                // Extract archives and re-route extracted files.
                if (routedFiles.TryGetValue("_ExtractAndRoute", out var archiveFiles) && archiveFiles.Count > 0)
                {
                    // Extracted files are handed to the main window to route; nothing comes back
                    // into this method.
                    if (Application.Current.MainWindow is MainWindow mainWin)
                        await mainWin.ExtractAndRouteArchivesAsync(archiveFiles);
                }

                // Queue and switch to the tab with the most routed files.
                string? topTabKey = null;
                int topCount = 0;
                // Each other non-empty category is queued for its tab, and the largest one is
                // tracked. On a tie the first key enumerated wins, because the comparison is
                // strict.
                foreach (var kvp in routedFiles)
                {
                    if (kvp.Key == "ImageConversion" || kvp.Key == "_ExtractAndRoute") continue;
                    if (kvp.Value.Count > 0)
                    {
                        if (Application.Current.MainWindow is MainWindow mainWin)
                            mainWin.QueueFilesForTab(kvp.Key, kvp.Value);
                        if (kvp.Value.Count > topCount) { topCount = kvp.Value.Count; topTabKey = kvp.Key; }
                    }
                }

                // Load images in this tab.
                if (routedFiles.TryGetValue("ImageConversion", out var imageFilesList) && imageFilesList.Count > 0)
                {
                    // When palette results were showing, the old palette and images are cleared
                    // first, so the drop replaces them instead of appending.
                    if (replacePaletteOutput)
                        ClearPaletteAndLoadedImagesForReplacement();
                    LoadFiles(imageFilesList.ToArray());
                }
                else if (topTabKey != null)
                {
                    if (Application.Current.MainWindow is MainWindow mainWin)
                        mainWin.SwitchToTab(topTabKey);
                }
            }
        }

        /// <summary>
        /// Click-to-browse works only when not processing, when no palette results are shown and
        /// when at most one file is loaded; with several files a click does nothing.
        /// </summary>
        private void DropArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isProcessing)
            {
                return;
            }
            if (_isPaletteResultsVisible)
            {
                return;
            }
            if (imageFiles.Count > 1)
            {
                return;
            }

            OpenFileDialog openFileDialog = new OpenFileDialog();
            // The filter string pairs labels with patterns, giving an image entry and an all-files
            // entry. Files picked under "All Files" are still filtered by supportedExtensions in
            // LoadFiles.
            openFileDialog.Filter = T("Image Files") + "|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.apng;*.tiff;*.tif;*.webp;*.jfif;*.svg;*.avif;*.heic;*.heif;*.hdr;*.ico;*.cur;*.jpe;*.psd;*.tga;*.eps;*.raw;*.cr2;*.orf;*.arw;*.jp2;*.j2k;*.exr;*.dng;*.nef;*.jxr;*.flif;*.dds;*.djvu;*.djv" + "|" + T("All Files") + "|*.*";
            openFileDialog.Multiselect = true;
            if (openFileDialog.ShowDialog() == true)
            {
                LoadFiles(openFileDialog.FileNames);
            }
        }

        /// <summary>
        /// Same as RemoveFile_Click when a row is selected; with no selected item it resets the
        /// whole control instead.
        /// </summary>
        private void RemovePreview_Click(object sender, RoutedEventArgs e)
        {
            if (lvImageFiles.SelectedItem is ImageFileItem item)
            {
                imageFiles.Remove(item);
                UpdateFileListVisibility();
                UpdateConversionOptions();

                if (imageFiles.Count > 0)
                {
                    lvImageFiles.SelectedIndex = 0;
                }
                else
                {
                    ResetUI();
                }
                SetStatus(T("Removed file: {0}", item.FileName));
            }
            else
            {
                ResetUI();
                SetStatus(T("Preview cleared."));
            }
        }

        /// <summary>
        /// Shared entry point for drops, the file dialog and external callers. The drop area is
        /// disabled for half a second so repeated drops or clicks are absorbed, and both return
        /// paths start the timer that re-enables it.
        /// </summary>
        public void LoadFiles(string[] filePaths)
        {
            HidePaletteResults();

            var dropArea = this.FindName("DropArea") as UIElement;

            if (dropArea != null)
            {
                dropArea.IsEnabled = false;
            }
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(0.5)
            };
            timer.Tick += (sender, e) =>
            {
                if (dropArea != null)
                {
                    dropArea.IsEnabled = true;
                }
                timer.Stop();
            };

            // Check for multi-file/batch in free mode
            if (Utilities.LicenseGuard.IsFree)
            {
                // In free mode, loading is blocked when more than one path arrives, or when files
                // are already loaded and any new existing path is offered. For example,
                // re-dropping the one loaded file passes (it is later skipped as a duplicate),
                // while dropping a different file shows the popup and loads nothing.
                bool hasNewFiles = filePaths.Any(f => File.Exists(f) && !imageFiles.Any(i => i.FilePath == f));
                if (filePaths.Length > 1 || (imageFiles.Count > 0 && hasNewFiles))
                {
                    ShowMultiFileConversionPopup();
                    timer.Start();
                    return;
                }
            }

            bool isFirstLoad = true;
            List<string> unsupportedFiles = new List<string>();
            int loadedFilesCount = 0;
            ImageFileItem? lastAdded = null;

            foreach (string filePath in filePaths)
            {
                if (File.Exists(filePath))
                {
                    // The extension is lowercased before the supportedExtensions lookup. Paths
                    // that don't exist are skipped silently and are not reported as unsupported.
                    string extension = Path.GetExtension(filePath).ToLower();
                    if (!supportedExtensions.Contains(extension))
                    {
                        unsupportedFiles.Add(Path.GetFileName(filePath));
                        continue;
                    }
                    // Duplicates are detected by exact ordinal comparison of the path strings.
                    if (!imageFiles.Any(f => f.FilePath == filePath))
                    {
                        loadedFilesCount++;
                        // The raw byte count is kept in OriginalSize, and FileSize holds the
                        // formatted text for display.
                        long fileSize = new FileInfo(filePath).Length;
                        ImageFileItem item = new ImageFileItem
                        {
                            FileName = Path.GetFileName(filePath),
                            FileSize = FormatBytes(fileSize),
                            FilePath = filePath,
                            FileExtension = extension,
                            OriginalSize = fileSize,
                            IsProcessed = false,
                            NewSize = "-"
                        };
                        imageFiles.Add(item);
                        lastAdded = item;
                        if (isFirstLoad)
                        {
                            isFirstLoad = false;
                        }
                    }
                }
            }

            // Preview and selection go to the last newly added file. New items have IsProcessed
            // false, so the new-size field shows "---".
            if (loadedFilesCount > 0 && lastAdded != null)
            {
                DisplayPreview(lastAdded.FilePath);
                string newSize = lastAdded.IsProcessed ? lastAdded.NewSize : "---";
                txtFileInfo.Text = $"{lastAdded.FileName} | {lastAdded.FileSize} ➡️ {newSize}";

                int newIndex = imageFiles.IndexOf(lastAdded);
                if (newIndex >= 0) lvImageFiles.SelectedIndex = newIndex;

                // The status counts the whole collection, not just this batch; for example, 2
                // loaded plus 3 new reads "5 images loaded".
                if (imageFiles.Count == 1)
                {
                    SetStatus(T("Loaded: {0}", lastAdded.FileName));
                }
                else
                {
                    ShowImageMultiFileSummary();
                    string status = T("{0} images loaded", imageFiles.Count);
                    SetStatus(status);
                }
            }

            UpdateFileListVisibility();
            UpdateConversionOptions();

            // This is set after the loaded status, so a skipped-file message replaces it.
            if (unsupportedFiles.Count > 0)
            {
                string message = unsupportedFiles.Count == 1
                    ? T("The file {0} has an unsupported format and was skipped.", unsupportedFiles[0])
                    : T("{0} files had unsupported formats and were skipped.", unsupportedFiles.Count);

                SetStatus(message);
            }

            // Settings are read on every call. Auto-convert runs whenever any file is loaded, even
            // if this call added none.
            if (Utilities.UserSettings.LoadSettings().AutoConvertOnDrop && imageFiles.Count > 0)
            {
                ConvertImages();
            }

            timer.Start();
        }
        /// <summary>
        /// Builds a borderless, transparent modal prompt centred on the owning window. ShowDialog
        /// blocks until it closes, and any exception, such as a missing resource key in
        /// FindResource, is swallowed so the prompt simply doesn't appear.
        /// </summary>
        private void ThankYouPopup()
        {
            try
            {
                var parentWindow = Window.GetWindow(this);
                // Starting at opacity 0 on a transparent window avoids a flash before the Loaded
                // fade-in runs.
                var popupWindow = new Window
                {
                    Owner = parentWindow,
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
                var mainGrid = new Grid
                {
                    Margin = new Thickness(20)
                };

                var popupBorder = new Selmelia.Utilities.AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var popupContent = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                var messageText = new TextBlock
                {
                    Text = T("Are you enjoying Selmelia? Upgrade to unlock more features, support development, and help keep future updates coming.").Replace("support development, and", "support development,\nand"),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };

                var buttonsPanel = new StackPanel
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
                // The window fades out over 150ms and closes only when that fade finishes.
                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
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
                    // Hands the popup, its owner window and a store address to the launcher, which
                    // handles the fade-out and opening.
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");
                };

                buttonsPanel.Children.Add(closeButton);
                buttonsPanel.Children.Add(upgradeButton);
                popupContent.Children.Add(messageText);
                popupContent.Children.Add(buttonsPanel);
                popupBorder.Child = popupContent;
                mainGrid.Children.Add(popupBorder);
                popupWindow.Content = mainGrid;
                // Scaling from the centre at 0.9 makes the content grow from its middle into full
                // size as it fades in.
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                mainGrid.RenderTransform = scaleTransform;
                mainGrid.RenderTransformOrigin = new Point(0.5, 0.5);
                popupWindow.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    // One animation instance drives both ScaleX and ScaleY, so the content scales
                    // evenly over the same 200ms as the fade.
                    var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };

                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }
    }
}
