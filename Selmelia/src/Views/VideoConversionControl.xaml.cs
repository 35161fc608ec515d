/*
 * Drives the preview player and the conversion flow of a video conversion view. It plays and
 * pauses a MediaElement, learns the clip's duration, and lets a slider scrub through it. Playback
 * and scrubbing share state through _isVideoPlaying, _isSliderDragging, _knownVideoDuration and
 * _videoPlaybackTimer. The order matters: MediaOpened sets the slider range, the playback timer
 * moves the thumb only while no drag is active, and a drag always runs PreviewMouseDown, then
 * PreviewMouseMove, then PreviewMouseUp. The Convert button starts a background conversion with a
 * CancellationTokenSource, or cancels the one that is running, and then resets the view. The rest
 * switches between the file list and the preview and shows two animated modal popups.
 */
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;
using Point = System.Windows.Point;
using Colors = System.Windows.Media.Colors;
using DragEventArgs = System.Windows.DragEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Cursors = System.Windows.Input.Cursors;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using ListView = System.Windows.Controls.ListView;
using ComboBox = System.Windows.Controls.ComboBox;
using Button = System.Windows.Controls.Button;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using FontStyle = System.Windows.FontStyle;
using FontStyles = System.Windows.FontStyles;
using FontWeights = System.Windows.FontWeights;
using FontWeight = System.Windows.FontWeight;

namespace Selmelia.Views
{
    public partial class VideoConversionControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Deletes the temporary file named by _tempLoopPreviewPath, if there is one, and clears
        /// the field so a second call does nothing. A failed delete is swallowed and the path is
        /// still cleared, so the file is not tried again.
        /// </summary>
        private void CleanupTempLoopPreview()
        {
            if (_tempLoopPreviewPath != null)
            {
                try { File.Delete(_tempLoopPreviewPath); } catch { }
                _tempLoopPreviewPath = null;
            }
        }

        /// <summary>
        /// Treats end of media as a full stop rather than a pause, so the slider rewinds to zero
        /// and the loop-preview state is torn down.
        /// </summary>
        public void mediaPreview_MediaEnded(object? sender, RoutedEventArgs e)
        {
            StopVideoPlayback();
        }

        /// <summary>
        /// Resets all playback state in one place: it stops the element, clears the playing and
        /// looping flags, restores the play glyph, rewinds the slider, stops the position timer and
        /// frame animation, and removes the temp loop file. Stop is wrapped in a try because this
        /// may run when the element has no usable source.
        /// </summary>
        private void StopVideoPlayback()
        {
            try { mediaPreview.Stop(); } catch { }
            _isVideoPlaying = false;
            _isLoopingFormat = false;
            // The glyph is set directly rather than through AnimateVideoPlayPauseIcon, so it
            // changes at once even when motion is enabled.
            txtVideoPlayPauseIcon.Text = "\uE768";
            // Rewinding to zero also means the next play starts without a seek, because
            // btnVideoPlayPause_Click only seeks when the saved slider value is above zero.
            sliderVideoPosition.Value = 0;
            _videoPlaybackTimer.Stop();
            StopFrameAnimation();
            CleanupTempLoopPreview();
        }

        /// <summary>
        /// The duration and slider range are read only after the element reports that the media has
        /// opened.
        /// </summary>
        public void mediaPreview_MediaOpened(object? sender, RoutedEventArgs e)
        {
            InitializeVideoPreview();
        }

        /// <summary>
        /// On a load failure the element is cleared and hidden along with its controls, so handlers
        /// that check mediaPreview.Source for null, such as the play button, then do nothing.
        /// </summary>
        public void mediaPreview_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
        {
            try { mediaPreview.Stop(); } catch { }
            mediaPreview.Source = null;
            mediaPreview.Visibility = Visibility.Collapsed;
            videoControls.Visibility = Visibility.Collapsed;
            _isVideoPlaying = false;

            // Guaranteed fallback — show static preview so user is never left staring at a black panel
            if (!string.IsNullOrEmpty(selectedFilePath) && File.Exists(selectedFilePath))
            {
                // Falls back only when the selected path still names an existing file; otherwise
                // no preview is drawn here.
                DisplayStaticPreview(selectedFilePath);
            }
        }

        /// <summary>
        /// Fills _knownVideoDuration, the slider Maximum and the time label from NaturalDuration,
        /// either at once or by polling until it appears.
        /// </summary>
        private void InitializeVideoPreview()
        {
            // Try for duration immediately
            if (mediaPreview.NaturalDuration.HasTimeSpan)
            {
                _knownVideoDuration = mediaPreview.NaturalDuration.TimeSpan;
                sliderVideoPosition.Maximum = _knownVideoDuration.Value.TotalSeconds;
                // The m\:ss format prints minutes and seconds, so a 75-second clip shows 0:00 /
                // 1:15.
                txtVideoTime.Text = $"0:00 / {_knownVideoDuration.Value:m\\:ss}";
            }
            else
            {
                // For Windows codec-dependent files, polling is required as NaturalDuration is sometimes delayed
                // after MediaOpened even if the source loads onto the surface.
                var pollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                // Counts ticks so that polling ends. With 100 ms ticks and a cutoff of more than
                // 50, it gives up on the 51st tick, about 5.1 seconds after starting.
                int pollCount = 0;
                pollTimer.Tick += (s, args) =>
                {
                    pollCount++;
                    // Stopping inside the tick is the only way this local timer ends. On success
                    // it sets the same three values as the immediate path.
                    if (mediaPreview.NaturalDuration.HasTimeSpan)
                    {
                        pollTimer.Stop();
                        _knownVideoDuration = mediaPreview.NaturalDuration.TimeSpan;
                        sliderVideoPosition.Maximum = _knownVideoDuration.Value.TotalSeconds;
                        txtVideoTime.Text = $"0:00 / {_knownVideoDuration.Value:m\\:ss}";
                    }
                    else if (pollCount > 50) // gave it 5 seconds, stop polling
                    {
                        pollTimer.Stop();
                        // On timeout _knownVideoDuration keeps its earlier value and the slider
                        // Maximum is not changed. The label shows --:-- until a later read, such
                        // as the one in sliderVideoPosition_PreviewMouseDown, fills the duration
                        // in.
                        txtVideoTime.Text = "0:00 / --:--";
                    }
                };
                pollTimer.Start();
            }
        }



        /// <summary>
        /// Runs while playing, since the timer starts on play and stops on pause or stop, and
        /// copies the element's position into the slider and label. It is skipped during a drag so
        /// the timer does not pull the thumb away from the mouse.
        /// </summary>
        private void VideoPlaybackTimer_Tick(object? sender, EventArgs e)
        {
            if (!_isSliderDragging)
            {
                // Setting Value raises sliderVideoPosition_ValueChanged, but that handler seeks
                // only while _isSliderDragging is true, so this update does not feed back into a
                // seek.
                sliderVideoPosition.Value = mediaPreview.Position.TotalSeconds;
                string total = _knownVideoDuration.HasValue ? _knownVideoDuration.Value.ToString("m\\:ss") : "--:--";
                txtVideoTime.Text = $"{mediaPreview.Position:m\\:ss} / {total}";
            }
        }

        private void btnVideoPlayPause_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to play when no source is loaded, for instance after
            // mediaPreview_MediaFailed has cleared it.
            if (mediaPreview.Source == null) return;

            // _isVideoPlaying is the single toggle flag; this handler flips it and starts or stops
            // _videoPlaybackTimer to match.
            if (!_isVideoPlaying)
            {
                // Save slider position before playing
                double savedPosition = sliderVideoPosition.Value;

                // Unmute for playback
                mediaPreview.IsMuted = false;
                // Play starts before the seek. The seek to the saved slider value waits one 50 ms
                // tick and re-checks _isVideoPlaying, so a pause within that window cancels it.
                mediaPreview.Play();
                _isVideoPlaying = true;
                AnimateVideoPlayPauseIcon("\uE769"); // Pause icon
                _videoPlaybackTimer.Start();

                // Seek to saved position via short timer if media is ready
                if (savedPosition > 0 && mediaPreview.NaturalDuration.HasTimeSpan)
                {
                    // If the slider is at 0 or the duration is still unknown, no seek is made and
                    // playback starts wherever the element's position already is.
                    var seekTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                    seekTimer.Tick += (s, args) =>
                    {
                        seekTimer.Stop();
                        if (_isVideoPlaying && mediaPreview.NaturalDuration.HasTimeSpan)
                        {
                            // For example, a slider left at 42.5 moves playback to 42.5 seconds
                            // once the tick fires.
                            mediaPreview.Position = TimeSpan.FromSeconds(savedPosition);
                        }
                    };
                    seekTimer.Start();
                }
            }
            else
            {
                // Pause keeps the position, and the slider value stays where it is and becomes the
                // seek target the next time play is pressed.
                mediaPreview.Pause();
                _isVideoPlaying = false;
                AnimateVideoPlayPauseIcon("\uE768"); // Play icon
                _videoPlaybackTimer.Stop();
            }
        }

        /// <summary>
        /// Swaps the play/pause glyph with a 100 ms fade out and a 100 ms fade in, or instantly
        /// when the ReduceMotion setting is on. Settings are loaded on every call.
        /// </summary>
        private void AnimateVideoPlayPauseIcon(string newIcon)
        {
            if (Selmelia.Utilities.UserSettings.LoadSettings().ReduceMotion)
            {
                txtVideoPlayPauseIcon.Text = newIcon;
                return;
            }
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100));
            fadeOut.Completed += (s, args) =>
            {
                // The glyph changes only at zero opacity, in the fade-out's Completed handler, so
                // the swap itself is not seen. A second call during the fade replaces the opacity
                // animation on the same property.
                txtVideoPlayPauseIcon.Text = newIcon;
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100));
                txtVideoPlayPauseIcon.BeginAnimation(OpacityProperty, fadeIn);
            };
            txtVideoPlayPauseIcon.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Seeks only while a drag is in progress. Value changes from VideoPlaybackTimer_Tick or
        /// from a reset to zero pass through without touching the position.
        /// </summary>
        private void sliderVideoPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isSliderDragging)
            {
                try
                {
                    // Setting Position can throw when the media is not in a seekable state. The
                    // error is dropped and the label still updates from the slider value.
                    mediaPreview.Position = TimeSpan.FromSeconds(sliderVideoPosition.Value);
                }
                catch { }
                string total = _knownVideoDuration.HasValue ? _knownVideoDuration.Value.ToString("m\\:ss") : "--:--";
                txtVideoTime.Text = $"{TimeSpan.FromSeconds(sliderVideoPosition.Value):m\\:ss} / {total}";
            }
        }

        /// <summary>
        /// Starts a drag. It sets _isSliderDragging, mutes so scrubbing is silent, captures the
        /// mouse so move and up events keep arriving outside the slider, and jumps the thumb to the
        /// click point. Handled is set so the Slider's own click handling does not also move the
        /// thumb.
        /// </summary>
        private void sliderVideoPosition_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _isSliderDragging = true;
            mediaPreview.IsMuted = true;

            // Check for duration if we still don't have it
            if (mediaPreview.NaturalDuration.HasTimeSpan && !_knownVideoDuration.HasValue)
            {
                _knownVideoDuration = mediaPreview.NaturalDuration.TimeSpan;
                sliderVideoPosition.Maximum = _knownVideoDuration.Value.TotalSeconds;
            }

            if (sender is Slider slider)
            {
                slider.CaptureMouse();
                if (slider.Maximum > 0)
                {
                    Point clickPosition = e.GetPosition(slider);
                    // Maps the click's X coordinate linearly across the slider's width, then
                    // clamps the value to the range. For example, a click at 150 on a 300-wide
                    // slider with range 0 to 120 gives 0.5 * 120 = 60 seconds.
                    double ratio = clickPosition.X / slider.ActualWidth;
                    double newValue = ratio * (slider.Maximum - slider.Minimum) + slider.Minimum;
                    slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, newValue));
                    try
                    {
                        mediaPreview.Position = TimeSpan.FromSeconds(slider.Value);
                    }
                    catch { }
                    string total = _knownVideoDuration.HasValue ? _knownVideoDuration.Value.ToString("m\\:ss") : "--:--";
                    txtVideoTime.Text = $"{TimeSpan.FromSeconds(slider.Value):m\\:ss} / {total}";
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Continues a drag only while the left button is held. If the button is released
        /// elsewhere, the drag state stays until PreviewMouseUp.
        /// </summary>
        private void sliderVideoPosition_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_isSliderDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                if (sender is Slider slider)
                {
                    if (slider.Maximum > 0)
                    {
                        Point position = e.GetPosition(slider);
                        // The ratio is clamped to 0..1 before scaling, because with mouse capture
                        // the pointer can move left of or past the slider. A pointer at X = -40
                        // gives ratio 0, and so the value Minimum.
                        double ratio = Math.Max(0, Math.Min(1, position.X / slider.ActualWidth));
                        double newValue = ratio * (slider.Maximum - slider.Minimum) + slider.Minimum;
                        slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, newValue));
                        try
                        {
                            mediaPreview.Position = TimeSpan.FromSeconds(slider.Value);
                        }
                        catch { }
                        string total = _knownVideoDuration.HasValue ? _knownVideoDuration.Value.ToString("m\\:ss") : "--:--";
                        txtVideoTime.Text = $"{TimeSpan.FromSeconds(slider.Value):m\\:ss} / {total}";
                    }
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends a drag: it releases capture, applies the final position once more, updates the
        /// label and unmutes. The flag is cleared even when no drag was active.
        /// </summary>
        private void sliderVideoPosition_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isSliderDragging)
            {
                (sender as Slider)?.ReleaseMouseCapture();

                try
                {
                    mediaPreview.Position = TimeSpan.FromSeconds(sliderVideoPosition.Value);
                }
                catch { }

                string total = _knownVideoDuration.HasValue ? _knownVideoDuration.Value.ToString("m\\:ss") : "--:--";
                txtVideoTime.Text = $"{TimeSpan.FromSeconds(sliderVideoPosition.Value):m\\:ss} / {total}";

                // Stutter fix: while muted, MediaElement stops rendering frames after a Position change.
                // Play briefly to decode+render the new frame, then pause before unmuting.
                if (!_isVideoPlaying)
                {
                    // The brief Play happens only when paused; during playback the new frame
                    // appears on its own.
                    mediaPreview.Play();
                    var frameUpdateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                    frameUpdateTimer.Tick += (s, args) =>
                    {
                        frameUpdateTimer.Stop();
                        // Re-checks the flag because the user may have pressed play within the 100
                        // ms, and pausing then would stop the playback they just started.
                        if (!_isVideoPlaying) mediaPreview.Pause();
                    };
                    frameUpdateTimer.Start();
                }

                // Unmuting happens here, before the frame timer fires.
                mediaPreview.IsMuted = false;
            }
            _isSliderDragging = false;
        }

        /// <summary>
        /// Picks the largest binary unit that keeps the number below 1024 and shows one decimal
        /// place. For example, 1536 bytes gives 1.5 KB and 5,242,880 gives 5.0 MB; anything from
        /// 1024 GB up stays in GB.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            if (bytes < 1024)
                return T("{0} B", bytes);

            double kb = bytes / 1024.0;
            if (kb < 1024)
                return T("{0:F1} KB", kb);

            double mb = kb / 1024.0;
            if (mb < 1024)
                return T("{0:F1} MB", mb);

            double gb = mb / 1024.0;
            return T("{0:F1} GB", gb);
        }

        /// <summary>
        /// Passes both arguments unchanged to ThemedSaveLocationDialog.GetSafeOutputPath and
        /// returns its result.
        /// </summary>
        private SaveLocationResult GetSafeOutputPath(string originalPath, string fileName)
        {
            return ThemedSaveLocationDialog.GetSafeOutputPath(originalPath, fileName);
        }

        /// <summary>
        /// Serves as both start and cancel. While _cancellationTokenSource is set, a click only
        /// requests cancellation and returns, and the running call's finally block does the
        /// cleanup. Exceptions from the conversion are caught by the try below.
        /// </summary>
        public async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            // Check if already processing - if so, cancel (regardless of mode)
            if (_cancellationTokenSource != null)
            {
                // Cancel only signals the token; ProcessVideoConvertAsync decides when to stop, so
                // the status keeps the cancelling text until it returns.
                _cancellationTokenSource.Cancel();
                SetStatus(T("Cancelling conversion..."));
                return;
            }

            // Check if in enhancement mode
            if (_isEnhancementMode)
            {
                // Enhancement mode hands the whole click to ProcessVideoEnhancementAsync and skips
                // the list check, the format check and the token setup below.
                await ProcessVideoEnhancementAsync();
                return;
            }

            if (videoFiles.Count == 0)
            {
                SetStatus(T("No videos to convert."));
                return;
            }

            // The format name is trimmed and lower-cased, so " MP4 " becomes "mp4". A selection
            // that is not a string yields null and stops here.
            string toFormat = (cbToFormat.SelectedItem as string)?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(toFormat))
            {
                SetStatus(T("Select a target format."));
                return;
            }

            // Set processing state and disable list view
            isProcessing = true;
            AnimateConversionButtonToCancel();
            lvVideoFiles.IsEnabled = false;

            // Create cancellation token source for the conversion
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();

            // The token source is created before any await, so a second click during the
            // conversion finds it and cancels instead of starting another run.
            StartProcessingAnimation(btnConvert, T("Converting"));
            try
            {
                // The conversion runs on a thread-pool thread. Its boolean result means the
                // save-location prompt was dismissed, and that case is reported ahead of token
                // cancellation.
                bool saveAsCanceled = await Task.Run(() => ProcessVideoConvertAsync(toFormat, _cancellationTokenSource.Token));
                if (saveAsCanceled)
                {
                    SetStatus(T("Conversion canceled - no save location selected."));
                }
                else if (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    SetStatus(T("Conversion canceled."));
                }
                else
                {
                    SetStatus(T("Converted videos successfully."));
                }
            }
            catch (Exception ex)
            {
                SetStatus(T("Error: {0}", ex.Message));
            }
            finally
            {
                // Cleanup runs in order: animation and flags, then the awaited button reset, then
                // disposal. A click during the reset animation still finds a non-null source and
                // only calls Cancel on it.
                StopProcessingAnimation(btnConvert, "Convert");
                isProcessing = false;
                lvVideoFiles.IsEnabled = true;

                // Animate button back to normal
                await ResetConversionButtonAnimated();

                // Clean up cancellation token
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;

                // Reset to initial drag-and-drop UI: clear list, hide list view,
                // show the drag-and-drop prompt again, and reset the selected format dropdown.
                videoFiles.Clear();
                // The list is cleared on every outcome (success, cancel or error), so files must
                // be added again for another run.
                UpdateFileListVisibility();
                ResetUI();
            }
        }

        /// <summary>
        /// Shows the list view for two or more files and the single preview for zero or one. It
        /// enables the Convert button and the compact button panel only when there are files.
        /// </summary>
        private void UpdateFileListVisibility()
        {
            // Show the file list for several files, otherwise the preview
            if (videoFiles.Count > 1)
            {
                previewContent.Visibility = Visibility.Collapsed;
                lvVideoFiles.Visibility = Visibility.Visible;
                DropArea.Padding = new Thickness(0);
                AutoResizeColumns();
            }
            else
            {
                // Show preview content
                previewContent.Visibility = Visibility.Visible;
                lvVideoFiles.Visibility = Visibility.Collapsed;
                // isCompactMode changes the padding only in the preview layout; the list layout
                // always uses zero.
                DropArea.Padding = isCompactMode ? new Thickness(0) : new Thickness(16);
            }

            // Ensure Convert button and Options button are enabled/disabled correctly
            bool hasFiles = videoFiles.Count > 0;
            btnConvert.IsEnabled = hasFiles;
            CompactButtonPanel.IsEnabled = hasFiles;
        }

        /// <summary>
        /// Queued at Loaded priority so it runs after layout has given DropArea a real width. The
        /// size column gets a fixed 75 and the name column takes the rest minus 10.
        /// </summary>
        private void AutoResizeColumns()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lvVideoFiles.View is GridView gridView && gridView.Columns.Count >= 2)
                {
                    // Fixed size for size
                    double sizeWidth = 75;
                    gridView.Columns[1].Width = sizeWidth;

                    // Filename takes remaining space
                    double availableWidth = (DropArea.ActualWidth > 0 ? DropArea.ActualWidth : 400) - sizeWidth - 10;
                    // With DropArea 500 wide the name column gets 500 - 75 - 10 = 415. Before
                    // layout the width falls back to 400, giving 315. If the result is 100 or
                    // less, the name column keeps its current width.
                    if (availableWidth > 100)
                    {
                        gridView.Columns[0].Width = availableWidth;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Builds and shows a modal borderless popup with a message and two buttons, which fades
        /// and scales in on load. Any exception while building or showing it is swallowed, so the
        /// caller carries on.
        /// </summary>
        private void ThankYouPopup()
        {
            try
            {
                var owner = Window.GetWindow(this);
                // Opacity starts at 0, so the window stays invisible until the Loaded animation
                // runs. AllowsTransparency requires WindowStyle.None, which is set with it.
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

                var popupGrid = new Grid { Margin = new Thickness(20) };

                var popupBorder = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };
                var messagePanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };
                var messageText = new TextBlock
                {
                    Text = T("Are you enjoying Selmelia? Upgrade to unlock more features, support development, and help keep future updates coming.").Replace("support development, and", "support development,\nand"),
                    Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center
                };
                messagePanel.Children.Add(messageText);

                var buttonPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };

                var confirmButton = new System.Windows.Controls.Button
                {
                    Content = T("Close"),
                    Style = (Style)System.Windows.Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                // Close fades the window out over 150 ms and closes it in the animation's
                // Completed handler, which lets ShowDialog return.
                confirmButton.Click += (s, e) =>
                {
                    var fadeOutAnimation = new System.Windows.Media.Animation.DoubleAnimation(
                        1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOutAnimation.Completed += (_, __) => popupWindow.Close();

                    popupWindow.BeginAnimation(
                        System.Windows.Window.OpacityProperty,
                        fadeOutAnimation);
                };
                // Despite its variable name this is the Upgrade button. It passes the popup and
                // the parent window to CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade.
                var cancelButton = new System.Windows.Controls.Button
                {
                    Content = T("Upgrade"),
                    Style = (Style)System.Windows.Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                cancelButton.Click += (s, e) =>
                {
                    var parentWindow = System.Windows.Window.GetWindow(this);
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, parentWindow, "https://store.example");
                };

                buttonPanel.Children.Add(confirmButton);
                buttonPanel.Children.Add(cancelButton);

                messagePanel.Children.Add(buttonPanel);
                popupBorder.Child = messagePanel;
                popupGrid.Children.Add(popupBorder);

                popupWindow.Content = popupGrid;

                // Setup animation transform
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                // The scale transform sits on the inner grid, not the window, and the 0.5,0.5
                // origin makes it grow from the centre.
                popupGrid.RenderTransform = scaleTransform;
                popupGrid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

                // Fade-in and scale-in animation
                popupWindow.Loaded += (s, e) =>
                {
                    var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation(
                        0, 1, TimeSpan.FromMilliseconds(200));

                    var scaleInAnimation = new System.Windows.Media.Animation.DoubleAnimation(
                        0.9, 1, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(
                        System.Windows.Window.OpacityProperty,
                        fadeInAnimation);
                    // One DoubleAnimation instance drives both ScaleX and ScaleY, so they stay in
                    // step from 0.9 to 1 over 200 ms, alongside the opacity fade.
                    scaleTransform.BeginAnimation(
                        ScaleTransform.ScaleXProperty,
                        scaleInAnimation);
                    scaleTransform.BeginAnimation(
                        ScaleTransform.ScaleYProperty,
                        scaleInAnimation);
                };

                // Blocks until the popup is closed by one of its buttons.
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows the options editor in a modal popup over the main window, seeded with the current
        /// videoOptions. Each OptionsApplied event replaces videoOptions and saves them, separately
        /// from closing.
        /// </summary>
        public void ShowOptionsPopup()
        {
            try
            {
                var owner = System.Windows.Application.Current.MainWindow;
                var optionsWindow = new Window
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

                var optionsPanel = new VideoConversionOptionsPopup();

                // Setup animation transform
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                optionsPanel.RenderTransform = scaleTransform;
                optionsPanel.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

                // Options load first. Format support is updated only when a target format is
                // selected; otherwise the popup keeps its own default.
                optionsPanel.LoadOptions(videoOptions);

                if (cbToFormat != null && cbToFormat.SelectedItem != null)
                {
                    optionsPanel.UpdateFormatSupport(cbToFormat.SelectedItem.ToString());
                }

                optionsPanel.OptionsApplied += (sender, args) =>
                {
                    // Assigned from the event args each time Apply is raised, so the last apply
                    // before closing wins.
                    videoOptions = args.Options;
                    SaveOptionsToSettings();
                };

                // Closing fades out and shrinks back to 0.9 over 150 ms, and the window closes in
                // the fade's Completed handler, which ends ShowDialog.
                optionsPanel.btnClose.Click += (s, e) =>
                {
                    // Fade-out and scale-out animation before closing
                    var fadeOutAnimation = new System.Windows.Media.Animation.DoubleAnimation(
                        1, 0, TimeSpan.FromMilliseconds(150));

                    fadeOutAnimation.Completed += (_, __) => optionsWindow.Close();

                    optionsWindow.BeginAnimation(
                        System.Windows.Window.OpacityProperty,
                        fadeOutAnimation);

                    // Scale-out animation
                    var scaleOutAnimation = new System.Windows.Media.Animation.DoubleAnimation(
                        1, 0.9, TimeSpan.FromMilliseconds(150));
                    scaleTransform.BeginAnimation(
                        ScaleTransform.ScaleXProperty,
                        scaleOutAnimation);
                    scaleTransform.BeginAnimation(
                        ScaleTransform.ScaleYProperty,
                        scaleOutAnimation);
                };

                optionsWindow.Content = optionsPanel;

                // Fade-in and scale-in animation
                optionsWindow.Loaded += (s, e) =>
                {
                    var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation(
                        0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleInAnimation = new System.Windows.Media.Animation.DoubleAnimation(
                        0.9, 1, TimeSpan.FromMilliseconds(200));
                    optionsWindow.BeginAnimation(
                        System.Windows.Window.OpacityProperty,
                        fadeInAnimation);
                    scaleTransform.BeginAnimation(
                        ScaleTransform.ScaleXProperty,
                        scaleInAnimation);
                    scaleTransform.BeginAnimation(
                        ScaleTransform.ScaleYProperty,
                        scaleInAnimation);
                };

                // Failures during setup or while the dialog is open are swallowed, and the caller
                // is not told.
                optionsWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }
    }
}
