/*
 * Builds three modal license popups in code and drives the image preview in the drop area for this
 * control. Each popup is a borderless, transparent window owned by the control's window. It fades
 * and scales in on Loaded, blocks in ShowDialog, and fades out before closing. Previews start from
 * a list selection and go to DisplayPreview, which tries animated frames, then a direct WPF
 * decode, then a converted temporary PNG. A shared version counter lets only the newest request
 * update the UI, and StopFrameAnimation releases any playing animation before the preview is
 * replaced or cleared.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Selmelia.Modules;
using Selmelia.Utilities;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Selmelia.Views
{
    public partial class ImageConversionControl : UserControl
    {
        /// <summary>
        /// Builds the whole popup in code and then blocks in ShowDialog until the window closes.
        /// Any exception during construction or display is caught and dropped, so a missing
        /// resource key (FindResource throws for one) means the popup simply does not appear.
        /// </summary>
        private void ShowMultiFileConversionPopup()
        {
            try
            {
                var owner = Window.GetWindow(this);
                // WPF requires WindowStyle.None together with AllowsTransparency, and with the
                // transparent background only the rounded border stays visible. Opacity starts at
                // 0 so nothing flashes before the Loaded fade-in. SizeToContent lets the text and
                // buttons decide the size, and CenterOwner centres the popup on the window that
                // hosts this control.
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

                // The 20-unit margin leaves transparent room around the border inside the window,
                // so the border is not flush against the window's edges.
                var mainGrid = new Grid { Margin = new Thickness(20) };

                // The background and border brushes are application resources looked up once when
                // the popup is built.
                var popupBorder = new Utilities.AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var contentPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                var messageText = new TextBlock
                {
                    Text = T("Multi–file conversion is only available with Basic or Pro license."),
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

                // Fades opacity from 1 to 0 over 150 ms and closes only when that animation
                // completes, because closing at once would cut the fade off. Closing is what ends
                // ShowDialog.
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

                // The popup is not closed in this handler. The popup window and the owning window
                // are both passed to CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade along
                // with the upgrade address.
                upgradeButton.Click += (s, e) =>
                {
                    Views.CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://upgrade-shop.example");
                };

                // Children are added in display order: the message sits above the button row, and
                // Close sits to the left of Upgrade.
                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                contentPanel.Children.Add(messageText);
                contentPanel.Children.Add(buttonPanel);
                popupBorder.Child = contentPanel;
                mainGrid.Children.Add(popupBorder);
                popupWindow.Content = mainGrid;

                // The grid starts at 90% size, scaled around its centre (origin 0.5, 0.5). The
                // Loaded animation grows it to 100% while the window fades in, so the popup seems
                // to open out from its middle.
                var scaleTransform = new System.Windows.Media.ScaleTransform(0.9, 0.9);
                mainGrid.RenderTransform = scaleTransform;
                mainGrid.RenderTransformOrigin = new Point(0.5, 0.5);

                // The animations start on Loaded, once the window and its content exist. Both take
                // 200 ms, and one DoubleAnimation instance drives ScaleX and ScaleY so the two
                // axes stay in step.
                popupWindow.Loaded += (s, e) =>
                {
                    var fadeInPopup = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var slideInPopup = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeInPopup);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, slideInPopup);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, slideInPopup);
                };

                // ShowDialog makes the popup modal to its owner, so the calling code resumes only
                // after the popup has closed.
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Uses the same window and animation setup as the multi-file popup. It adds a second line
        /// of text and a third button that opens an external background-removal page.
        /// </summary>
        private void ShowQuickRemovePopup()
        {
            try
            {
                var owner = Window.GetWindow(this);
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

                var mainGrid = new Grid { Margin = new Thickness(20) };

                var popupBorder = new Utilities.AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var contentPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                var messageText = new TextBlock
                {
                    Text = T("{0} is only available with a Basic or Pro license.", T("Background Removal")),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 5),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };

                var quickRemoveText = new TextBlock
                {
                    Text = T("Or try QuickRemove — a free, offline, high quality background removal tool!"),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 14,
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
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);
                };

                var quickRemoveButton = new Button
                {
                    Content = T("Try QuickRemove"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 120,
                    Height = 30,
                    Margin = new Thickness(5)
                };

                // UseShellExecute = true lets the shell hand the http address to the default
                // browser; on .NET Core and later, Process.Start with a URL fails without it. A
                // launch failure is caught, so the popup still fades out and closes afterwards.
                quickRemoveButton.Click += (s, e) =>
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://bg-tool.example") { UseShellExecute = true });
                    }
                    catch (Exception)
                    {
                    }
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
                    Views.CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://upgrade-shop.example");
                };

                // Buttons appear left to right as Close, Upgrade, QuickRemove. This follows the
                // order they are added here, not the order they were created.
                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                buttonPanel.Children.Add(quickRemoveButton);
                contentPanel.Children.Add(messageText);
                contentPanel.Children.Add(quickRemoveText);
                contentPanel.Children.Add(buttonPanel);
                popupBorder.Child = contentPanel;
                mainGrid.Children.Add(popupBorder);
                popupWindow.Content = mainGrid;

                var scaleTransform = new System.Windows.Media.ScaleTransform(0.9, 0.9);
                mainGrid.RenderTransform = scaleTransform;
                mainGrid.RenderTransformOrigin = new Point(0.5, 0.5);

                popupWindow.Loaded += (s, e) =>
                {
                    var fadeInPopup = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var slideInPopup = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeInPopup);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, slideInPopup);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, slideInPopup);
                };

                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Works like the other license popups, but the caller supplies featureName, which fills
        /// the {0} slot of the format passed to T. Exceptions are caught and dropped here as well.
        /// </summary>
        private void ShowUpgradeRequiredPopup(string featureName)
        {
            try
            {
                var owner = Window.GetWindow(this);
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

                var mainGrid = new Grid { Margin = new Thickness(20) };

                var popupBorder = new Utilities.AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var contentPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                var messageText = new TextBlock
                {
                    Text = T("{0} is only available with a Basic or Pro license.", featureName),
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
                    Views.CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://upgrade-shop.example");
                };

                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                contentPanel.Children.Add(messageText);
                contentPanel.Children.Add(buttonPanel);
                popupBorder.Child = contentPanel;
                mainGrid.Children.Add(popupBorder);
                popupWindow.Content = mainGrid;

                var scaleTransform = new System.Windows.Media.ScaleTransform(0.9, 0.9);
                mainGrid.RenderTransform = scaleTransform;
                mainGrid.RenderTransformOrigin = new Point(0.5, 0.5);

                popupWindow.Loaded += (s, e) =>
                {
                    var fadeInPopup = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var slideInPopup = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeInPopup);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, slideInPopup);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, slideInPopup);
                };

                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops any frame animation first, so its timer and extracted frames are released before
        /// the preview is cleared. The count comes from imageFiles; for example, 12 loaded files
        /// fill the {0} of the summary format with 12. The message is returned as well as shown.
        /// </summary>
        private string ShowImageMultiFileSummary()
        {
            StopFrameAnimation();
            var message = T("{0} image files loaded", imageFiles.Count);
            DropZoneTransitionHelper.ShowText(txtDropArea, message);
            imgPreview.Source = null;
            imgPreview.Visibility = Visibility.Collapsed;
            return message;
        }

        private void lvImageFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skip if we're in the middle of processing
            if (isProcessing)
                return;
                
            // Skip if small palette preview is visible - preserve the user's work
            if (_isPaletteResultsVisible)
                return;

            // A selected item previews that file and records its index in selectedIndex. With no
            // selection, more than one loaded file shows the count summary, and zero or one file
            // fades back to the browse prompt.
            var selected = lvImageFiles.SelectedItem as ImageFileItem;
            if (selected != null)
            {
                selectedIndex = lvImageFiles.SelectedIndex;
                DisplayPreview(selected.FilePath);
            }
            else if (imageFiles.Count > 1)
            {
                ShowImageMultiFileSummary();
            }
            else
            {
                // The old image is cleared in the callback passed to FadeToText, not before the
                // call.
                DropZoneTransitionHelper.FadeToText(
                    txtDropArea,
                    T("Drop your Images here or click to browse"),
                    new UIElement[] { imgPreview },
                    () => imgPreview.Source = null);
            }
        }

        /// <summary>
        /// imgPreview's direct parent is checked as a Panel first, then as a Border; any other
        /// parent type is left untouched. After that, the drop area gets its themed background
        /// back.
        /// </summary>
        private void PreparePreviewSurface()
        {
            if (imgPreview.Parent is Panel parentPanel)
            {
                parentPanel.Background = Brushes.Transparent;
            }
            else if (imgPreview.Parent is Border parentBorder)
            {
                parentBorder.Background = Brushes.Transparent;
            }

            RestoreDropAreaBackground();
        }

        private void RestoreDropAreaBackground()
        {
            if (DropArea != null)
            {
                // SetResourceReference makes the background follow later changes to
                // PrimaryBackgroundBrush, unlike a brush looked up once and assigned.
                DropArea.SetResourceReference(Border.BackgroundProperty, "PrimaryBackgroundBrush");
            }
        }

        /// <summary>
        /// Hides the image and shows the message in the drop area. DisplayPreview uses this for
        /// missing files and for previews that could not be produced.
        /// </summary>
        private void ShowPreviewMessage(string message)
        {
            imgPreview.Source = null;
            imgPreview.Visibility = Visibility.Collapsed;
            DropZoneTransitionHelper.ShowText(txtDropArea, message);
        }

        /// <summary>
        /// Uniform stretch with StretchDirection.Both lets the image both shrink and grow to fill
        /// the area while keeping its aspect ratio; scalingMode controls how that resampling looks.
        /// Still previews and the animated WriteableBitmap both come through here.
        /// </summary>
        private void ApplyPreviewSource(ImageSource source, BitmapScalingMode scalingMode)
        {
            imgPreview.Source = source;
            imgPreview.Stretch = System.Windows.Media.Stretch.Uniform;
            imgPreview.StretchDirection = StretchDirection.Both;

            DropZoneTransitionHelper.FadeIn(imgPreview);
            txtDropArea.Visibility = Visibility.Collapsed;

            RenderOptions.SetBitmapScalingMode(imgPreview, scalingMode);
        }

        private void UpdateSelectedImageFileInfo()
        {
            if (lvImageFiles.SelectedItem is ImageFileItem item && txtFileInfo != null)
            {
                // The arrow and the new size are added only once the item is processed, giving
                // "name | size | ➡️ new size"; otherwise the text is "name | size".
                var newSizePart = item.IsProcessed ? " | ➡️ " + item.NewSize : "";
                txtFileInfo.Text = $"{item.FileName} | {item.FileSize}{newSizePart}";
            }
        }

        /// <summary>
        /// CacheOption.OnLoad reads the whole file during EndInit, so the file is not held open
        /// afterwards. This matters because the temporary preview PNG is deleted right after this
        /// returns. IgnoreImageCache forces a fresh read of a path that was loaded before. Freeze
        /// lets the bitmap created inside Task.Run be used on the UI thread. new Uri(filePath)
        /// needs an absolute path.
        /// </summary>
        private static BitmapSource LoadBitmapSourceFromPath(string filePath)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(filePath);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        // ========== RASTERIZED PREVIEW FOR UNSUPPORTED FORMATS ==========
        // Converts the image to a temp PNG for WPF display
        private async Task<BitmapSource?> TryCreateRasterizedPreviewAsync(string filePath)
        {
            // Each call writes to its own GUID-named file inside one shared temp folder, so
            // overlapping previews never write to the same file. The folder is created if it is
            // missing.
            var tempDir = Path.Combine(Path.GetTempPath(), "Selmelia_Preview");
            Directory.CreateDirectory(tempDir);
            var previewPath = Path.Combine(tempDir, $"static_{Guid.NewGuid():N}.png");

            try
            {
                // FitToMax with MaxDimension 1600 bounds the preview size. Transparency is kept,
                // while metadata, sharpening, hardware acceleration and HDR processing are
                // switched off for the preview.
                var previewOptions = new ImageConversionOptions
                {
                    Quality = ImageConversionOptions.QualityLevel.High,
                    Resize = ImageConversionOptions.ResizeMode.FitToMax,
                    MaxDimension = 1600,
                    ColorMode = ImageConversionOptions.ColorHandling.KeepOriginal,
                    PreserveMetadata = false,
                    ApplySharpen = false,
                    EnableTransparency = true,
                    UseHardwareAcceleration = false,
                    EnableHdrProcessing = false
                };

                var (success, _) = await ImageProcessor.ConvertImageAsync(
                    filePath, previewPath, previewOptions);

                // A reported success is not enough on its own: the PNG must also exist and be
                // non-empty before it is decoded.
                if (!success || !File.Exists(previewPath))
                    return null;

                var fileSize = new FileInfo(previewPath).Length;
                if (fileSize <= 0)
                    return null;

                // The bitmap is fully read into memory here, so the finally block can delete the
                // file afterwards.
                return LoadBitmapSourceFromPath(previewPath);
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns and the catch. A failed delete
                // is ignored and leaves the file in the temp folder.
                try { if (File.Exists(previewPath)) File.Delete(previewPath); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Shows filePath in the drop area. Animated GIF/WebP/(A)PNG files play frame by frame
        /// unless animated previews are turned off; other images are decoded by WPF, and formats
        /// WPF cannot read go through the rasterized PNG preview. A newer call wins: results of an
        /// older, slower call are dropped through _previewRequestVersion.
        /// </summary>
        private async void DisplayPreview(string filePath)
        {
            // Each call takes a new number, and the number is checked against
            // _previewRequestVersion after the awaits. For example, if calls 5 and 6 arrive
            // quickly and call 5's slow decode finishes last, 5 no longer matches 6, so call 5
            // returns without touching the preview.
            int version = ++_previewRequestVersion;
            StopFrameAnimation();

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                ShowPreviewMessage(T("File not found"));
                return;
            }

            string extension = Path.GetExtension(filePath);
            // The preview surface is prepared before any of the branches that may show an image.
            PreparePreviewSurface();

            // Settings are loaded on each call, and a null result counts as previews enabled. The
            // version check and StartFrameAnimation are passed to TryStartAnimationAsync. When it
            // returns true the animation is in place and this call ends; otherwise the code falls
            // through to a still image.
            if (AnimatedImageExtensions.Contains(extension) && !(UserSettings.LoadSettings()?.DisableAllPreviews ?? false))
            {
                if (await AnimatedPreviewFrames.TryStartAnimationAsync(filePath, () => version == _previewRequestVersion, StartFrameAnimation))
                    return;
            }

            BitmapSource? source = null;
            // Extensions in RasterizedPreviewExtensions skip the direct WPF decode. For every
            // other extension, a decode that throws leaves source null, and ??= then falls back to
            // conversion.
            if (!RasterizedPreviewExtensions.Contains(extension))
            {
                try { source = await Task.Run(() => LoadBitmapSourceFromPath(filePath)); } catch { source = null; }
            }
            source ??= await TryCreateRasterizedPreviewAsync(filePath);
            // Checked once, after the last await and before any UI change, so a superseded request
            // shows neither an image nor an error message.
            if (version != _previewRequestVersion) return;

            if (source == null)
            {
                ShowPreviewMessage(T("Preview not available for {0}", Path.GetFileName(filePath)));
                return;
            }

            // Small images, such as icons and pixel art, are enlarged without smoothing so they stay crisp.
            var scalingMode = source.PixelWidth <= 256 && source.PixelHeight <= 256
                ? BitmapScalingMode.NearestNeighbor
                : BitmapScalingMode.HighQuality;
            // Both sides must be 256 or less. A 256×256 icon uses NearestNeighbor, while a 300×200
            // image uses HighQuality because one side is over the limit.
            ApplyPreviewSource(source, scalingMode);
        }

        /// <summary>
        /// Plays the decoded frames in imgPreview through one WriteableBitmap, so each tick only
        /// copies pixels instead of swapping the image source.
        /// </summary>
        private void StartFrameAnimation(List<BitmapSource> frames, string tempDir)
        {
            // The animation state lives in fields so that StopFrameAnimation and the timer
            // callback can reach it. frames must hold at least one item, because frames[0] seeds
            // the bitmap.
            _animFrameTempDir = tempDir;
            _animFrames = frames;
            _frameAnimIndex = 0;
            _animWriteableBitmap = AnimatedPreviewFrames.CreateFrameBitmap(frames[0]);
            ApplyPreviewSource(_animWriteableBitmap, BitmapScalingMode.HighQuality);

            // The lambda reads the fields on each tick, so it always uses the current frames and
            // bitmap. _frameAnimIndex is passed by ref so that the helper's advance carries over
            // to the next tick.
            _frameAnimTimer = AnimatedPreviewFrames.CreateFrameTimer(
                () => AnimatedPreviewFrames.ShowNextFrame(_animFrames, ref _frameAnimIndex, _animWriteableBitmap));
            // A hidden tab keeps the frames but does not tick; IsVisibleChanged restarts the timer.
            if (IsVisible) _frameAnimTimer.Start();
        }

        /// <summary>
        /// Stops the frame animation, drops its frames and deletes the extracted frame folder.
        /// Safe to call when nothing is playing.
        /// </summary>
        private void StopFrameAnimation() => AnimatedPreviewFrames.StopFrameAnimation(
            ref _frameAnimTimer, ref _animFrames, ref _frameAnimIndex, ref _animWriteableBitmap, ref _animFrameTempDir);

        private string FormatBytes(long bytes)
        {
            // Binary steps of 1024: 1536 bytes reads "1.5 KB"; anything from 1024 GB up stays in GB.
            if (bytes < 1024)
                return T("{0} B", bytes);
            double kb = bytes / 1024.0;
            if (kb < 1024)
                return T("{0:F1} KB", kb);
            // Each step divides by 1024 again; for example, 5,242,880 bytes gives 5120 KB, which
            // is still at least 1024, so the result reads "5.0 MB".
            double mb = kb / 1024.0;
            if (mb < 1024)
                return T("{0:F1} MB", mb);
            // No unit above GB exists here, so 2 TB (2,199,023,255,552 bytes) reads "2048.0 GB".
            return T("{0:F1} GB", mb / 1024.0);
        }
    }
}
