/*
 * Decides how a file is shown in the drop area: as a muted, paused media element, as a
 * frame-by-frame animation copied into one WriteableBitmap, or as a single extracted still. A
 * checkerboard is drawn behind files found to carry alpha. Every new request, and the multi-file
 * summary, bumps the shared _previewRequestVersion, and each async step compares its captured
 * value after an await so that stale results are dropped. ClearPreview empties the previous
 * preview before a new one starts. The same part also builds the upgrade popup, converts a target
 * size to bytes and asks FFprobe for a duration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Selmelia.Modules;
using Selmelia.Utilities;
using System.Diagnostics;
using System.Media;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.IO;
using System.Windows.Media.Imaging;
using static Selmelia.Utilities.ConversionProgress;

namespace Selmelia.Views
{
    public partial class VideoConversionControl : UserControl
    {
        private static readonly HashSet<string> RemovedCodecTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "HEVC", "H.265", "H265", "265", "H.264", "H264", "VP9", "VP-9", "AV1"
        };

        /// <summary>
        /// Compared against Path.GetExtension output, which keeps the leading dot, so entries carry
        /// the dot and match in any letter case.
        /// </summary>
        private static readonly HashSet<string> PreviewSupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".m4v", ".mov", ".3gp", ".3g2", ".wmv", ".wma", ".asf", ".avi", ".mpg", ".mpeg", ".m2v",
            ".ts", ".mts", ".m2ts", ".m2t", ".mkv", ".gif"
        };

        private static readonly HashSet<string> StaticPreviewExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".webm", ".mkv", ".flv", ".ogv", ".ogg"
        };

        /// <summary>
        /// In DisplayPreview these are tried as frame animations first and are always kept off the
        /// media element path, even if they are also in PreviewSupportedExtensions, as .gif is.
        /// </summary>
        private static readonly HashSet<string> LoopingFormatExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".gif", ".webp", ".apng"
        };

        /// <summary>
        /// Only these extensions trigger the alpha probe; any other file gets a transparent
        /// background without being probed.
        /// </summary>
        private static readonly HashSet<string> PotentiallyTransparentExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".webm", ".mov", ".mkv", ".gif", ".webp", ".apng"
        };

        /// <summary>
        /// A request counter, not a count of previews: a continuation whose captured value no
        /// longer matches has been superseded and must not touch the UI.
        /// </summary>
        private int _previewRequestVersion;
        /// <summary>
        /// Built once and frozen, so the one instance is shared by every preview.
        /// </summary>
        private static readonly Brush TransparencyCheckerBrush = CreateTransparencyCheckerBrush();

        /// <summary>
        /// Shows filePath in the drop area: files the media element plays open paused on their
        /// first frame (MOV only while MOV previews are on), GIF/WebP/APNG play frame by frame,
        /// and everything else, or everything once animated previews are off, shows a still
        /// frame. A newer call wins; older, slower calls drop their results.
        /// </summary>
        private async void DisplayPreview(string filePath)
        {
            // Bumped before the first await, so any earlier call still waiting sees a mismatch on
            // its next check.
            int version = ++_previewRequestVersion;
            ClearPreview();

            // The version is already bumped here, so older pending calls stay discarded even when
            // this one only shows the message.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                DropZoneTransitionHelper.ShowText(txtDropArea, T("File not found"));
                return;
            }

            string extension = Path.GetExtension(filePath);
            var settings = UserSettings.LoadSettings();
            // A missing settings object counts as previews on.
            bool animatedPreviewsOff = settings?.DisableAllPreviews ?? false;

            // Only files that really carry alpha get the checkerboard behind them.
            bool hasAlpha = PotentiallyTransparentExtensions.Contains(extension) && await HasAlphaChannelAsync(filePath);
            // The alpha probe can finish after a newer file was chosen; without this check the old
            // file's background would overwrite the new preview.
            if (version != _previewRequestVersion) return;
            previewContent.Background = hasAlpha ? TransparencyCheckerBrush : Brushes.Transparent;

            // With previews off, a GIF skips this branch and, because looping extensions are
            // excluded below, ends up as a still frame.
            if (LoopingFormatExtensions.Contains(extension) && !animatedPreviewsOff)
            {
                // The lambda lets the helper test for staleness while it decodes. A true result
                // means the animation now owns imagePreview; otherwise control falls through and
                // reaches the still frame.
                if (await AnimatedPreviewFrames.TryStartAnimationAsync(filePath, () => version == _previewRequestVersion, StartFrameAnimation))
                    return;
            }

            bool isMov = extension.Equals(".mov", StringComparison.OrdinalIgnoreCase);
            // Example: a .mov with DisableMovPreview set fails the last condition and goes to
            // DisplayStaticPreview, as does any extension that SupportsPreviewPlayback rejects.
            if (!animatedPreviewsOff && SupportsPreviewPlayback(filePath) && !LoopingFormatExtensions.Contains(extension)
                && !(isMov && (settings?.DisableMovPreview ?? false)))
            {
                // The duration, slider range and time text are reset so that the previous file's
                // values do not show while the new media opens.
                _knownVideoDuration = null;
                sliderVideoPosition.Maximum = 0;
                txtVideoTime.Text = "0:00 / --:--";
                mediaPreview.IsMuted = true;
                mediaPreview.Source = new Uri(filePath);
                // Play then Pause, with scrubbing on, draws the first frame without playing.
                mediaPreview.Play();
                mediaPreview.Pause();
                // The drop text is hidden only on this path; the player controls become visible
                // with the media.
                txtDropArea.Visibility = Visibility.Collapsed;
                DropZoneTransitionHelper.FadeIn(mediaPreview);
                videoControls.Visibility = Visibility.Visible;
                return;
            }

            // Also reached when animated previews are off for every file type.
            DisplayStaticPreview(filePath);
        }

        /// <summary>
        /// Shows one still frame of the file in imagePreview, or its name when FFmpeg cannot decode
        /// it. Also the fallback when the media element fails to open a file.
        /// </summary>
        private async void DisplayStaticPreview(string filePath)
        {
            // Reads the counter without bumping it, so this call shares the current DisplayPreview
            // request and yields to any newer one.
            int version = _previewRequestVersion;
            var still = await AnimatedPreviewFrames.ExtractStillAsync(filePath);
            if (version != _previewRequestVersion) return;

            // A null still means the frame could not be extracted, so the file name is shown
            // instead of an empty drop area.
            if (still == null)
            {
                DropZoneTransitionHelper.ShowText(txtDropArea, T("Loaded: {0}", Path.GetFileName(filePath)));
                return;
            }

            imagePreview.Source = still;
            DropZoneTransitionHelper.FadeIn(imagePreview);
            txtDropArea.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// With several files the list takes the drop area, so the preview stops and only the
        /// count is shown.
        /// </summary>
        private void ShowVideoMultiFileSummary()
        {
            // Bumped so that a single-file preview still decoding or probing drops its result
            // instead of covering the summary.
            ++_previewRequestVersion;
            ClearPreview();
            DropZoneTransitionHelper.ShowText(txtDropArea, T("{0} video files loaded", videoFiles.Count));
        }

        /// <summary>
        /// Stops playback and empties and hides the media and image previews and the player controls.
        /// </summary>
        private void ClearPreview()
        {
            // Both preview surfaces and the player controls end collapsed with no source, the
            // starting state every display path builds on.
            StopVideoPlayback();
            mediaPreview.Source = null;
            mediaPreview.Visibility = Visibility.Collapsed;
            videoControls.Visibility = Visibility.Collapsed;
            imagePreview.Source = null;
            imagePreview.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Plays the decoded frames of a looping format in imagePreview through one
        /// WriteableBitmap, so each tick only copies pixels.
        /// </summary>
        private void StartFrameAnimation(List<BitmapSource> frames, string tempDir)
        {
            // The frame folder is kept so that StopFrameAnimation can delete it later.
            _animFrameTempDir = tempDir;
            _isLoopingFormat = true;
            _animFrames = frames;
            _frameAnimIndex = 0;
            // Needs a non-empty frames list; the bitmap is sized from the first frame and reused
            // for every later one.
            _animWriteableBitmap = AnimatedPreviewFrames.CreateFrameBitmap(frames[0]);
            imagePreview.Source = _animWriteableBitmap;
            DropZoneTransitionHelper.FadeIn(imagePreview);
            txtDropArea.Visibility = Visibility.Collapsed;

            // The tick passes _frameAnimIndex by ref, so the helper advances the field itself and
            // the position survives between ticks.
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

        /// <summary>
        /// Draws a 16×16 tile: light grey fill, with darker 8×8 squares at top-left and
        /// bottom-right, giving a two-by-two checker.
        /// </summary>
        private static Brush CreateTransparencyCheckerBrush()
        {
            var tiles = new DrawingGroup();
            tiles.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)), null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
            var dark = new GeometryGroup();
            dark.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8)));
            dark.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
            tiles.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)), null, dark));
            // Absolute viewport units keep the squares at 8 px whatever the size of the preview;
            // relative units would stretch the tile to the element.
            var brush = new DrawingBrush(tiles) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute };
            // Freezing makes the brush immutable, which lets the single static instance be shared.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Shows a modal, borderless prompt centred on the owning window. Any exception is
        /// swallowed, so on failure no popup appears and the caller is not told.
        /// </summary>
        private void ShowUpgradeRequiredPopup(string featureName)
        {
            try
            {
                var mainWindow = Window.GetWindow(this);
                // Opacity starts at 0 and is animated up in Loaded, so the window never flashes
                // fully drawn. AllowsTransparency in WPF needs WindowStyle.None, which is set here
                // too.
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
                    Opacity = 0,
                    Topmost = false
                };

                // Create a container with margin
                var container = new Grid { Margin = new Thickness(20) };

                // Popup border
                var border = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (System.Windows.Media.Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                // The message and button row are stacked vertically inside the border's padding.
                var stackPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                // Message text
                var messageText = new TextBlock
                {
                    Text = T("{0} is only available with a Basic or Pro license.", featureName),
                    Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                stackPanel.Children.Add(messageText);

                // Buttons panel
                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };

                // Close button
                var closeButton = new Button
                {
                    Content = T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                // The window closes only in the animation's Completed handler, so the 150 ms
                // fade-out finishes before the dialog returns.
                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };

                // Upgrade button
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
                    // Both the popup and its owner are handed over, so the helper can fade the
                    // popup out before opening the upgrade page.
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, mainWindow, "https://shop.example");
                };

                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                stackPanel.Children.Add(buttonPanel);

                border.Child = stackPanel;
                container.Children.Add(border);
                popupWindow.Content = container;

                // Add fade and scale animations
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                // The 0.5, 0.5 origin makes the scale-in grow from the centre rather than the
                // top-left corner.
                container.RenderTransform = scaleTransform;
                container.RenderTransformOrigin = new Point(0.5, 0.5);

                popupWindow.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    // One animation instance drives both ScaleX and ScaleY, so the two axes grow
                    // together from 0.9 to 1 in 200 ms.
                    var scaleIn = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
                };

                // ShowDialog blocks the caller until one of the buttons closes the window.
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        // Convert target size value to bytes based on unit
        private long ConvertTargetSizeToBytes(int targetSize, string unit)
        {
            // Binary units with exact, case-sensitive matches. Any other unit, including null or
            // lower case such as "mb", falls to the default and is read as MB.
            switch (unit)
            {
                case "KB":
                    // The long literal makes the multiplication 64-bit. Example: 5 GB is 5 ×
                    // 1073741824 = 5368709120, which is beyond the int range.
                    return targetSize * 1024L;
                case "MB":
                    return targetSize * 1024L * 1024L;
                case "GB":
                    return targetSize * 1024L * 1024L * 1024L;
                default:
                    return targetSize * 1024L * 1024L; // Default to MB
            }
        }

        // Get video duration in seconds using FFprobe
        private double GetVideoDuration(string inputPath)
        {
            try
            {
                // The arguments print only the container duration as a bare number, with no key or
                // section wrapper, so the whole output can be parsed directly.
                string ffprobePath = VideoProcessor.FindFFprobePath();
                
                // Create process info
                var processInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{inputPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // Start the FFprobe process
                using (var process = ExternalProcessManager.Start(processInfo, "FFprobe video duration"))
                {
                    // Read the output
                    string output = process.StandardOutput.ReadToEnd();
                    // Standard output is read to the end before waiting, so the process is not
                    // left blocked on a full output pipe.
                    process.WaitForExit();
                    
                    // Try to parse the duration
                    if (double.TryParse(output.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double duration))
                    {
                        // Any thrown error or failed parse returns 0, so callers cannot tell a
                        // zero-length file from a failed query.
                        return duration;
                    }
                }
            }
            catch (Exception)
            {
            }
            
            // Return 0 if we couldn't determine the duration
            return 0;
        }
    }
}
