/*
 * Drives the main window's status line, its modal popups and the update banner. SetStatus shows a
 * message with a short flash, then starts one of two timers: a fade timer, or, when the text is
 * wider than statusClipCanvas, a scroll timer that pans the text, updates an edge fade mask every
 * frame and then schedules the fade. SetProgressStatus keeps text on screen at full opacity and
 * animates the first "..." with a 420 ms ticker. Each status write first cancels the other modes
 * through the shared timers, _progressMessageTemplate and _ellipsisFrame. History and support
 * popups are owned, borderless dialogs that fade and scale in and out.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;
using Selmelia.Views;

namespace Selmelia
{
    public partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {
        #region Web theme loading surface
        /// <summary>
        /// Removes the loading surface from view, either at once or with a 320 ms fade. Does
        /// nothing if the surface does not exist.
        /// </summary>
        private void HideWebThemeLoadingSurface(bool collapseImmediately = false)
        {
            if (AnimatedWebLoadingSurface == null) return;

            // Clears any running or held opacity animation first, so the local Opacity values set
            // below take effect instead of being masked by an animation's held value.
            AnimatedWebLoadingSurface.BeginAnimation(UIElement.OpacityProperty, null);

            if (collapseImmediately)
            {
                AnimatedWebLoadingSurface.Visibility = Visibility.Collapsed;
                AnimatedWebLoadingSurface.Opacity = 0;
                return;
            }

            // Only a target value is given, so the fade starts from whatever opacity the surface
            // has now and eases in toward 0.
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // Collapses only after the fade ends, so the surface stays hit-testable and in layout
            // until it is fully transparent.
            fadeOut.Completed += (_, __) =>
            {
                AnimatedWebLoadingSurface.Visibility = Visibility.Collapsed;
                AnimatedWebLoadingSurface.Opacity = 0;
            };
            AnimatedWebLoadingSurface.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
        #endregion

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name; does nothing when no handler is attached.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Opens the history popup filtered by the kind of conversion on screen, as reported by
        /// GetCurrentTabType.
        /// </summary>
        private void btnHistory_Click(object sender, RoutedEventArgs e)
        {
            // Get current tab type
            string tabType = GetCurrentTabType();
            ShowHistoryPopup(tabType);
        }

        /// <summary>
        /// Builds a borderless, transparent window centred over this one and owned by it, but does
        /// not show it; the caller sets Content and shows it.
        /// </summary>
        private Window CreateModalWindow()
        {
            var window = new Window
            {
                Owner = this,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Topmost = false
            };

            return window;
        }

        private void btnSupport_Click(object sender, RoutedEventArgs e)
        {
            ShowSupportPopup();
        }
        /// <summary>
        /// Rechecks the license only when the settings view is the current content; otherwise
        /// nothing happens.
        /// </summary>
        public void RefreshLicenseDisplay()
        {
            var settingsControl = MainContent.Content as Selmelia.Views.SettingsControl;
            if (settingsControl != null)
            {
                settingsControl.CheckLicense();
            }
        }
        /// <summary>
        /// Shows the support popup as a modal window. The window starts at opacity 0 and the
        /// control at 90% scale around its centre. They animate to full size and opacity on Loaded,
        /// and back down when the control asks to close.
        /// </summary>
        public void ShowSupportPopup()
        {
            var supportWindow = new Window
            {
                Owner = this,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Opacity = 0,  // Start invisible for animation
                Topmost = false
            };

            var supportControl = new SupportPopup();

            // Add scale transform for animation
            var scaleTransform = new System.Windows.Media.ScaleTransform(0.9, 0.9);
            supportControl.RenderTransform = scaleTransform;
            supportControl.RenderTransformOrigin = new Point(0.5, 0.5);

            // Close request: opacity and scale both run for 150 ms from fixed start values, so the
            // exit looks the same even if the entrance animation was interrupted.
            supportControl.CloseRequested += (s, e) =>
            {
                // Fade out animation
                var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                var scaleOut = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 1,
                    To = 0.9,
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                // The window is closed only when the fade finishes, which ends the modal
                // ShowDialog call below.
                fadeOut.Completed += (_, __) => supportWindow.Close();
                supportWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleOut);
                scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleOut);
            };

            supportWindow.Content = supportControl;

            // Fade in animation
            supportWindow.Loaded += (s, e) =>
            {
                // Runs after the window is loaded, so the 200 ms entrance plays on a window that
                // already has its size and position. Until then it is invisible at opacity 0.
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(200)
                };

                var scaleIn = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0.9,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(200)
                };

                // One scale animation drives both axes, so the control grows uniformly from 0.9 to
                // 1.
                supportWindow.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleIn);
                scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleIn);
            };

            // Blocks this method until the popup closes through its fade-out.
            supportWindow.ShowDialog();
        }
        /// <summary>
        /// Maps the selected tab or current view to a conversion-type name. Header text is checked
        /// first with case-sensitive substring tests in a fixed order. For example, "Audio Files"
        /// gives "Audio", and a header containing both "Video" and "Image" gives "Video". If no tab
        /// control named MainTabControl is found, the header is "" and only the content check
        /// applies.
        /// </summary>
        private string GetCurrentTabType()
        {
            // Find the currently visible conversion control; the tabs are hosted in MainContent
            var mainTabControl = this.FindName("MainTabControl") as TabControl;
            var selectedTab = mainTabControl?.SelectedItem as TabItem;

            string tabHeader = selectedTab?.Header?.ToString() ?? "";

            // Map tab headers to conversion types
            if (tabHeader.Contains("Video")) return "Video";
            if (tabHeader.Contains("Image")) return "Image";
            if (tabHeader.Contains("Audio")) return "Audio";
            if (tabHeader.Contains("Document")) return "Document";
            if (tabHeader.Contains("eBook")) return "eBook";
            if (tabHeader.Contains("Archive")) return "Archive";

            // Check content as backup
            var content = selectedTab?.Content ?? MainContent.Content;
            if (content is VideoConversionControl) return "Video";
            if (content is ImageConversionControl) return "Image";
            if (content is AudioConversionControl) return "Audio";
            if (content is DocumentConversionControl) return "Document";
            if (content is SubtitleConversionControl) return "Subtitle";
            if (content is eBookConversionControl) return "eBook";
            if (content is ArchiveConversionControl) return "Archive";
            if (content is ToolsControl) return "Tools";

            return "All";
        }
        /// <summary>
        /// Same window setup and animations as the support popup, but the content is a history
        /// popup built for the given conversion type.
        /// </summary>
        private void ShowHistoryPopup(string conversionType)
        {
            var historyWindow = new Window
            {
                Owner = this,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Opacity = 0,  // Start invisible for animation
                Topmost = false
            };

            // Create the popup with filtered history
            var historyPopup = new ConversionHistoryPopup(conversionType);

            // Add scale transform for animation
            var scaleTransform = new System.Windows.Media.ScaleTransform(0.9, 0.9);
            historyPopup.RenderTransform = scaleTransform;
            historyPopup.RenderTransformOrigin = new Point(0.5, 0.5);

            // Handle popup close
            historyPopup.CloseRequested += (s, e) =>
            {
                // Fade out animation
                var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                var scaleOut = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 1,
                    To = 0.9,
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                // Closing waits for the 150 ms fade to finish, so the dialog returns only after
                // the exit animation.
                fadeOut.Completed += (_, __) => historyWindow.Close();
                historyWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleOut);
                scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleOut);
            };

            historyWindow.Content = historyPopup;

            // Fade in animation
            historyWindow.Loaded += (s, e) =>
            {
                // Fade in animation
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(200)
                };

                // Scale goes from 0.9 to 1 on both axes while opacity goes from 0 to 1, over the
                // same 200 ms.
                var scaleIn = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0.9,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(200)
                };

                historyWindow.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleIn);
                scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleIn);
            };

            // Show as dialog
            historyWindow.ShowDialog();
        }
        /// <summary>
        /// Forwards the options button to whichever conversion control MainContent currently holds.
        /// If the content matches none of these types, such as settings or tools, the click does
        /// nothing.
        /// </summary>
        private void btnConversionOptions_Click(object sender, RoutedEventArgs e)
        {
            // Call ShowOptionsPopup on the current conversion control if it's a Document conversion
            if (MainContent.Content is DocumentConversionControl documentControl)
            {
                documentControl.ShowOptionsPopup();
            }
            // Check if current content is subtitle conversion control
            else if (MainContent.Content is SubtitleConversionControl subtitleControl)
            {
                subtitleControl.ShowOptionsPopup();
            }
            // Check if current content is ebook conversion control
            else if (MainContent.Content is eBookConversionControl ebookControl)
            {
                ebookControl.ShowOptionsPopup();
            }
            // Check if current content is image conversion control
            else if (MainContent.Content is ImageConversionControl imageControl)
            {
                imageControl.ShowOptionsPopup();
            }
            // Check if current content is model conversion control
            else if (MainContent.Content is ModelConversionControl modelControl)
            {
                modelControl.ShowOptionsPopup();
            }
            // Check if current content is video conversion control
            else if (MainContent.Content is VideoConversionControl videoControl)
            {
                videoControl.ShowOptionsPopup();
            }
            // Check if current content is audio conversion control
            else if (MainContent.Content is AudioConversionControl audioControl)
            {
                audioControl.ShowOptionsPopup();
            }
            // Check if current content is archive conversion control
            else if (MainContent.Content is ArchiveConversionControl archiveControl)
            {
                archiveControl.ShowOptionsPopup();
            }
            // Check if current content is Font control
            else if (MainContent.Content is FontConversionControl fontControl)
            {
                fontControl.ShowOptionsPopup();
            }
        }

        /// <summary>
        /// Shows a regular message. It stops the ellipsis ticker, any pending scroll and any pan
        /// offset, then flashes the text and chooses between a plain fade and a scroll-then-fade
        /// based on measured width.
        /// </summary>
        public void SetStatus(string message)
        {
            // any non-progress write should end the `...` ticker
            StopEllipsisAnimation();
            // cancel any active scroll
            StopScrollTimer();
            // reset panning
            txtStatusTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            // X is reset after the animation is removed, because while an animation holds X the
            // local value would have no effect.
            txtStatusTranslate.X = 0;

            // Setting Text replaces any Runs left from a progress message.
            txtStatus.Text = message;
            txtStatus.Opacity = 1;
            // Centring runs after the text changes, so the new width is the one measured.
            CenterStatusText();

            // Quick flash to draw eye
            var flash = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2)
            };
            // Runs 1 to 0 and back in 150 ms each way, twice, so the text blinks two times over
            // 600 ms and ends at opacity 1.
            txtStatus.BeginAnimation(UIElement.OpacityProperty, flash);

            // reset the fade timer
            if (_fadeTimer != null)
            {
                _fadeTimer.Stop();
                // The handler is removed before it is added again below, so one message never
                // leaves FadeTimer_Tick attached twice.
                _fadeTimer.Tick -= FadeTimer_Tick;
            }
            _fadeTimer ??= new DispatcherTimer();

            // Decide: pan if overflow
            txtStatus.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double textWidth = txtStatus.DesiredSize.Width;
            double clipWidth = statusClipCanvas.ActualWidth;

            // A clip width of 0, as before the canvas has been laid out, counts as fitting, so the
            // message takes the 5 s fade path instead of scrolling.
            if (textWidth > clipWidth && clipWidth > 0)
            {
                // doesn’t fit - start a short dwell, then scroll + fade, then fade & clear
                if (_scrollTimer == null)
                {
                    _scrollTimer = new DispatcherTimer();
                }
                // Waits 1.5 s before panning, so the start of the text can be read first.
                // StopScrollTimer above removed the handler, so this += attaches it exactly once.
                _scrollTimer.Interval = TimeSpan.FromSeconds(1.5);
                _scrollTimer.Tick += ScrollTimer_Tick;
                _scrollTimer.Start();
            }
            else
            {
                // A message that fits stays for 5 s before FadeTimer_Tick fades it.
                _fadeTimer.Interval = TimeSpan.FromSeconds(5);
                _fadeTimer.Tick += FadeTimer_Tick;
                _fadeTimer.Start();
            }
        }
        /// <summary>
        /// Places the text inside the clip canvas. For example, with a 300 px clip and 200 px text,
        /// Left is (300 − 200) / 2 = 50. Text as wide as or wider than the clip, or a clip not yet
        /// laid out, is pinned at Left 0, which is where a pan starts.
        /// </summary>
        private void CenterStatusText()
        {
            // measure text width using the same font
            txtStatus.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double textWidth = txtStatus.DesiredSize.Width;

            double clipWidth = statusClipCanvas.ActualWidth;

            // centers if it fits inside the clip; otherwise set 0 so the scroll animation can take over
            if (clipWidth > 0 && textWidth < clipWidth)
            {
                Canvas.SetLeft(txtStatus, (clipWidth - textWidth) / 2.0);
            }
            else
            {
                Canvas.SetLeft(txtStatus, 0);
            }

            // The mask depends on Left, so it is refreshed every time the text moves.
            UpdateStatusFadeMask();
        }

        /// <summary>
        /// Attaches or detaches the per-frame mask update. The _statusRenderHooked flag makes
        /// repeated calls harmless, so the handler is never attached twice or removed when absent.
        /// </summary>
        private void SetStatusRenderHook(bool on)
        {
            if (on && !_statusRenderHooked)
            { CompositionTarget.Rendering += StatusRender_Tick; _statusRenderHooked = true; }
            else if (!on && _statusRenderHooked)
            { CompositionTarget.Rendering -= StatusRender_Tick; _statusRenderHooked = false; }
        }

        /// <summary>
        /// CompositionTarget.Rendering fires once per rendered frame, so during a pan the mask
        /// follows the animated offset frame by frame.
        /// </summary>
        private void StatusRender_Tick(object? sender, EventArgs e) => UpdateStatusFadeMask();

        /// <summary>
        /// Fades the text edges according to how much text is clipped on each side. For example,
        /// with a 200 px clip, 300 px text, Left 0 and offset −50, the text spans −50 to 250, so 50
        /// px are hidden on each side. Each side's opacity is min(1, 50/18) = 1, so both outer
        /// stops get alpha 0.
        /// </summary>
        private void UpdateStatusFadeMask()
        {
            if (fadeStopLeftOuter == null || statusClipCanvas == null || txtStatus == null) return;

            double clipWidth = statusClipCanvas.ActualWidth;
            // A zero width stops the method before 18 / clipWidth below can divide by zero.
            if (clipWidth <= 0) return;

            // keep gradient spanning the current clip width
            if (statusFadeBrush != null)
                statusFadeBrush.EndPoint = new System.Windows.Point(clipWidth, 0);

            // text geometry
            txtStatus.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double textWidth = txtStatus.DesiredSize.Width;
            double baseLeft = Canvas.GetLeft(txtStatus);
            // Canvas.GetLeft returns NaN when Left was never set, which counts as 0 here.
            if (double.IsNaN(baseLeft)) baseLeft = 0;

            // During a pan, this is the current animated value, not the base value.
            double tx = txtStatusTranslate.X;   // panning offset
            double displayedStart = baseLeft + tx;
            double displayedEnd = baseLeft + tx + textWidth;

            // how much text is hidden to the left/right
            double hiddenLeft = Math.Max(0, -displayedStart);
            double hiddenRight = Math.Max(0, displayedEnd - clipWidth);

            // map hidden amount to opacity
            double leftOuterOpacity = Math.Min(1.0, hiddenLeft / 18.0);
            // 18 px of hidden text reaches the full fade. For example, 9 px hidden gives 0.5,
            // which becomes alpha round(127.5) = 128 below.
            double rightInnerOpacity = Math.Min(1.0, hiddenRight / 18.0);

            // The edge zone is 18 px as a fraction of the clip, capped at 0.45 so the inner stops
            // never cross. For example, a 30 px clip gives 0.6, capped to 0.45; a 200 px clip
            // gives 0.09.
            double fadeZone = Math.Min(0.45, 18.0 / clipWidth);
            fadeStopLeftInner.Offset = fadeZone;
            fadeStopRightInner.Offset = 1.0 - fadeZone;

            // Alpha is the inverse of the opacity computed above: nothing hidden gives 255, so the
            // edge stays fully shown, and 18 px or more hidden gives 0.
            byte leftOuterAlpha = (byte)Math.Round(255 * (1.0 - leftOuterOpacity));
            byte rightInnerAlpha = (byte)Math.Round(255 * (1.0 - rightInnerOpacity));
            fadeStopLeftOuter.Color = System.Windows.Media.Color.FromArgb(leftOuterAlpha, 0, 0, 0);
            fadeStopRightOuter.Color = System.Windows.Media.Color.FromArgb(rightInnerAlpha, 0, 0, 0);
        }

        /// <summary>
        /// Fires once, after the dwell, and pans an overflowing message so its far end comes into
        /// view. Duration is overflow / 40 s, clamped to 1.5–5 s. For example, 400 px of text in a
        /// 200 px clip gives 200 / 40 = 5 s; 40 px of overflow gives 1 s, raised to 1.5 s.
        /// </summary>
        private void ScrollTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot. This also detaches the render hook, which
            // is reattached below once the pan is set up.
            StopScrollTimer();

            // measure full text width
            txtStatus.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double textWidth = txtStatus.DesiredSize.Width;
            double clipWidth = statusClipCanvas.ActualWidth;

            double overflow = textWidth - clipWidth;
            // Width is measured again because the window may have been resized during the dwell.
            if (overflow <= 0)
            {
                // fits now (e.g. after a resize), clear cleanly
                ScheduleFadeOut(5);
                return;
            }

            // slides toward -overflow (or +overflow if the status direction is RTL)
            double direction = txtStatus.FlowDirection == FlowDirection.RightToLeft ? 1.0 : -1.0;
            // Left-to-right text moves left by the overflow, which brings its end to the right
            // edge of the clip; right-to-left text moves the other way.
            double travel = overflow * direction;

            // auto speed
            double durationSec = Math.Max(1.5, Math.Min(5.0, overflow / 40.0));

            // The animation keeps its end value after it completes, so the text stays scrolled
            // until the fade's Completed handler or the next status write resets X.
            var anim = new DoubleAnimation(0, travel, TimeSpan.FromSeconds(durationSec))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            // fade when the scroll finishes
            anim.Completed += (s, args) =>
            {
                // stop mask updates
                SetStatusRenderHook(false);
                // Push one final mask frame at the stopped position so the left fade
                // matches what’s actually on screen before we start fading opacity.
                UpdateStatusFadeMask();

                ScheduleFadeOut(2);
            };

            // drive the fade mask while panning
            SetStatusRenderHook(true);

            // animate visual offset ONLY
            txtStatusTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, anim);
        }

        /// <summary>
        /// Restarts the shared fade timer with a new delay, removing the handler before adding it
        /// back so FadeTimer_Tick runs once per tick.
        /// </summary>
        private void ScheduleFadeOut(double delaySec)
        {
            if (_fadeTimer != null)
            {
                _fadeTimer.Stop();
                _fadeTimer.Tick -= FadeTimer_Tick;
            }

            _fadeTimer ??= new DispatcherTimer();

            _fadeTimer.Interval = TimeSpan.FromSeconds(delaySec);
            _fadeTimer.Tick += FadeTimer_Tick;
            _fadeTimer.Start();
        }
        /// <summary>
        /// Stops a pending scroll and the per-frame mask updates. A pan already in progress is not
        /// stopped here; callers clear the TranslateTransform animation themselves.
        /// </summary>
        private void StopScrollTimer()
        {
            if (_scrollTimer != null)
            {
                _scrollTimer.Stop();
                _scrollTimer.Tick -= ScrollTimer_Tick;
            }
            SetStatusRenderHook(false);
        }
        /// <summary>
        /// Shows progress text that stays visible, with no flash, scroll or auto-fade, until the
        /// next status write. The ticker state is updated first so RenderProgressMessage draws the
        /// current frame.
        /// </summary>
        public void SetProgressStatus(string message)
        {
            // progress text uses the animated ellipsis ticker rather than the regular-message scroll/fade
            UpdateProgressEllipsis(message);

            // kill any active scroll + offset
            StopScrollTimer();

            // Clears any pan left from a scrolled message and puts the text back at offset 0.
            txtStatusTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            txtStatusTranslate.X = 0;

            // no auto-fade: stay visible at full opacity, centered
            txtStatus.BeginAnimation(UIElement.OpacityProperty, null);
            // Opacity is set after the opacity animation is removed, so it is not overridden by a
            // held flash or fade value. Rendering comes before centring so the measured width
            // includes the ticker.
            RenderProgressMessage(message);
            txtStatus.Opacity = 1;
            CenterStatusText();

            // ensure fade timer doesn’t fire
            if (_fadeTimer != null)
            {
                _fadeTimer.Stop();
                // Stopped and detached, so a fade scheduled by an earlier SetStatus cannot hide
                // the progress text.
                _fadeTimer.Tick -= FadeTimer_Tick;
            }
        }
        /// <summary>
        /// Starts or keeps the ticker for messages that contain "...". Other messages stop it and
        /// clear the template. A message that follows another "..." message keeps the current
        /// frame, so repeated updates do not restart the dot cycle.
        /// </summary>
        private void UpdateProgressEllipsis(string message)
        {
            // only animate messages that contain a literal "..." ticker. Anything else
            // (file names, paths, custom progress text) passes through untouched.
            if (string.IsNullOrEmpty(message) || !message.Contains("..."))
            {
                StopEllipsisAnimation();
                return;
            }

            bool wasEllipsisBase = !string.IsNullOrEmpty(_progressMessageTemplate);
            _progressMessageTemplate = message;

            // first time we see the literal base, pin to the static "..." frame so the
            // reporter can push repeated same-message updates
            // without restarting the cycle from 1
            if (!wasEllipsisBase)
            {
                _ellipsisFrame = 3;
            }

            if (_ellipsisTimer == null)
            {
                // The timer is created only once per ticker session; StopEllipsisAnimation drops
                // it, so the next session builds a new one.
                _ellipsisTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(420)
                };
                _ellipsisTimer.Tick += EllipsisTimer_Tick;
            }

            // Start is skipped when the timer is already running, so the 420 ms interval keeps its
            // rhythm across repeated updates.
            if (!_ellipsisTimer.IsEnabled)
            {
                _ellipsisTimer.Start();
            }
        }
        /// <summary>
        /// Splits the message at its first "..." and shows 1–3 dots, padding with transparent dots
        /// so the width stays fixed. For example, "Converting... 3/10" at frame 1 gives the Runs
        /// "Converting", ".", ".." in transparent, and " 3/10". Any later "..." stays in the tail
        /// as plain text.
        /// </summary>
        private void RenderProgressMessage(string message)
        {
            int ellipsisIndex = string.IsNullOrEmpty(message) ? -1 : message.IndexOf("...", StringComparison.Ordinal);
            if (ellipsisIndex < 0)
            {
                // no ticker — plain text, no inlines
                txtStatus.Text = message;
                return;
            }

            string head = message.Substring(0, ellipsisIndex);
            string tail = message.Substring(ellipsisIndex + 3);
            // clamp dot count to 1..3
            int dots = Math.Clamp(_ellipsisFrame, 1, 3);

            // Inlines are rebuilt from scratch each frame so Runs from the previous frame do not
            // build up.
            txtStatus.Inlines.Clear();

            // head (may be empty when the message starts with "...")
            if (head.Length > 0)
            {
                txtStatus.Inlines.Add(new Run(head));
            }

            // visible dots
            txtStatus.Inlines.Add(new Run(new string('.', dots)));

            // padding dots (transparent) so the layout width never changes between frames.
            // without this the Canvas re-centers txtStatus when "..." becomes ".." and the text shifts
            if (dots < 3)
            {
                InlineCollection inlineCollection = txtStatus.Inlines;
                Run padRun = new Run(new string('.', 3 - dots))
                {
                    Foreground = System.Windows.Media.Brushes.Transparent
                };
                inlineCollection.Add(padRun);
            }

            if (tail.Length > 0)
            {
                txtStatus.Inlines.Add(new Run(tail));
            }
        }
        /// <summary>
        /// Advances the frame 1 → 2 → 3 → 1 and redraws. Frames start at 3, so the first tick shows
        /// one dot. If the template was cleared, the ticker stops instead.
        /// </summary>
        private void EllipsisTimer_Tick(object? sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_progressMessageTemplate))
            {
                StopEllipsisAnimation();
                return;
            }

            _ellipsisFrame++;
            if (_ellipsisFrame > 3)
                _ellipsisFrame = 1;
            RenderProgressMessage(_progressMessageTemplate);
        }
        /// <summary>
        /// Detaches and drops the timer, clears the template and resets the frame to 3. The next
        /// "..." message then starts fresh at the full three-dot frame.
        /// </summary>
        private void StopEllipsisAnimation()
        {
            if (_ellipsisTimer != null)
            {
                _ellipsisTimer.Stop();
                _ellipsisTimer.Tick -= EllipsisTimer_Tick;
                _ellipsisTimer = null;
            }
            _progressMessageTemplate = null;
            _ellipsisFrame = 3;
        }
        /// <summary>
        /// True while a banner reference is held. Hiding, dismissing or closing the banner clears
        /// it.
        /// </summary>
        public bool HasVisibleUpdateNotification => _updateNotificationBanner != null;

        /// <summary>
        /// Shows the update banner above the window.
        /// bannerState selects the banner's view:
        ///   UpdateAvailable  — plain update notice
        ///   Downloading      — download progress
        ///   Installing       — install progress
        /// </summary>
        internal void ShowUpdateNotification(
            Selmelia.Utilities.AppUpdater.UpdateInfo updateInfo,
            Selmelia.Utilities.UpdateBannerState bannerState = Selmelia.Utilities.UpdateBannerState.UpdateAvailable,
            double progressPercent = 0)
        {
            // Returns without doing anything when there is no update. The banner is created once,
            // with its three handlers attached at creation; later calls pass the new state and
            // progress to the same instance.
            if (updateInfo == null || !updateInfo.UpdateAvailable) return;

            if (_updateNotificationBanner == null)
            {
                _updateNotificationBanner = new Selmelia.Views.UpdateNotificationBanner();
                _updateNotificationBanner.BannerClicked += UpdateNotificationBanner_BannerClicked;
                _updateNotificationBanner.BannerDismissed += UpdateNotificationBanner_BannerDismissed;
                _updateNotificationBanner.Closed += UpdateNotificationBanner_Closed;
            }

            // Pass bannerState through; the banner decides
            // which visual state to show
            _updateNotificationBanner.ShowAboveWindow(this, updateInfo, bannerState, progressPercent);
        }

        public void HideUpdateNotification()
        {
            // The handlers are removed before the banner hides, so events raised while it hides do
            // not reach this window or the App. Any exception from hiding is ignored, and the
            // reference is cleared in every case.
            if (_updateNotificationBanner != null)
            {
                try
                {
                    _updateNotificationBanner.BannerClicked -= UpdateNotificationBanner_BannerClicked;
                    _updateNotificationBanner.BannerDismissed -= UpdateNotificationBanner_BannerDismissed;
                    _updateNotificationBanner.Closed -= UpdateNotificationBanner_Closed;
                    _updateNotificationBanner.HideWithAnimation();
                }
                catch { }

                _updateNotificationBanner = null;
            }
        }

        private void UpdateNotificationBanner_BannerClicked(object? sender, EventArgs e)
        {
            // Clicks are forwarded to the App, when Application.Current is the App type; the
            // banner reference is kept.
            if (Application.Current is App app)
            {
                app.HandleUpdateNotificationClicked();
            }
        }

        private void UpdateNotificationBanner_BannerDismissed(object? sender, EventArgs e)
        {
            // The reference is cleared before the App is told. A later Closed event from this
            // banner then finds the field null and skips its cleanup.
            _updateNotificationBanner = null;
            if (Application.Current is App app)
            {
                app.HandleUpdateNotificationDismissed(false);
            }
        }
        /// <summary>
        /// When the banner closes, all three handlers are detached and the reference is dropped, so
        /// the next ShowUpdateNotification builds a new banner.
        /// </summary>
        private void UpdateNotificationBanner_Closed(object? sender, EventArgs e)
        {
            if (_updateNotificationBanner != null)
            {
                _updateNotificationBanner.BannerClicked -= UpdateNotificationBanner_BannerClicked;
                _updateNotificationBanner.BannerDismissed -= UpdateNotificationBanner_BannerDismissed;
                _updateNotificationBanner.Closed -= UpdateNotificationBanner_Closed;
                _updateNotificationBanner = null;
            }
        }
        #region Event Handlers

        /// <summary>
        /// Fades the status text from 1 to 0 over 1 s, then stops the timer so it acts once per
        /// scheduling. The text is not cleared; it stays at opacity 0 until the next write replaces
        /// the opacity animation.
        /// </summary>
        private void FadeTimer_Tick(object? sender, EventArgs e)
        {
            DoubleAnimation fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromSeconds(1)));
            fadeOut.Completed += (s, args) =>
            {
                // resets the horizontal pan so the status banner is centred on restart
                txtStatusTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
                // Resetting the pan only after the fade ends keeps a scrolled message from jumping
                // back to centre while it is still visible.
                txtStatusTranslate.X = 0;
            };
            txtStatus.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            _fadeTimer?.Stop();
        }
        #endregion
    }
}
