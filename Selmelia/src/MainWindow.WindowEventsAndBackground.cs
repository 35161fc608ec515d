/*
 * Handles the main window's lifecycle events (activation, load, first render and resize), the
 * restore and opening animations, fading of sidebar buttons near the scroll edges, the title and
 * tier text, and the fixed window size under an application scale. The animated background comes
 * from the "AnimatedBackgroundEffect" application resource. A key prefixed "WebView:" is shown
 * through a WebView2 page, and any other key is passed to the native AnimatedBackgroundControl. On
 * the web path, ShowWebAnimatedBackgroundAsync reuses a page that is already loaded, queues the
 * request while initialization is in flight, or creates the environment and calls
 * NavigateWebTheme. The fields _activeWebTheme, _loadedWebTheme, _webThemePageLoaded,
 * _webThemeNavigationPending, _webThemeInitializing and _pendingWebThemeKey track that progress,
 * and HideWebAnimatedBackground resets most of them. Pointer moves and accent messages from the
 * page are throttled before they are forwarded or applied.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using ImageSource = System.Windows.Media.ImageSource;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using UserControl = System.Windows.Controls.UserControl;
using Selmelia.Utilities;
using Selmelia.Utilities.Theming;
using Selmelia;

namespace Selmelia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Plays the 220 ms restore animation only when _isMinimized is set. Any activation while
        /// the window is minimized first forces it back to Normal.
        /// </summary>
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            // Restore from minimized state if needed (safety check)
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            
            // Animate window when restored from minimized state (only if was minimized)
            if (_isMinimized)
            {
                // The flag is cleared before the _isAnimating check, so an activation skipped
                // because an animation is still running does not replay the restore on the next
                // activation.
                _isMinimized = false;
                
                // Prevent animation from interrupting itself
                if (_isAnimating)
                    return;

                // _isAnimating stays true until the opacity animation completes. The scale
                // animation has the same 220 ms duration, so that completion marks both as
                // finished.
                _isAnimating = true;
                _lastAnimationTime = DateTimeOffset.Now;

                // Set initial state for window - shrink and fade in
                _windowScaleTransform.ScaleX = 0.8;
                _windowScaleTransform.ScaleY = 0.8;
                // These starting values match the animations' explicit From values, so the window
                // does not flash at full size between here and BeginAnimation.
                this.Opacity = 0.0;

                // Create animations
                DoubleAnimation scaleAnimation = new DoubleAnimation(0.8, 1.0, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
                };

                DoubleAnimation opacityAnimation = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
                };

                // Clear existing animations to prevent competition
                this.BeginAnimation(OpacityProperty, null);
                // Passing null removes any running animation, so the new ones start cleanly from
                // 0.8 and 0.0 instead of handing off from a half-finished timeline.
                _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);

                // Clear the animation flag after completion
                opacityAnimation.Completed += (s, args) =>
                {
                    _isAnimating = false;
                };

                // Apply animations
                this.BeginAnimation(OpacityProperty, opacityAnimation);
                // One DoubleAnimation instance drives both ScaleX and ScaleY, which keeps the
                // window's aspect ratio fixed throughout the animation.
                _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
            }
        }

        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            // No special handling needed - taskbar and window stay in sync
        }
        
        /// <summary>
        /// Unsubscribes itself, so this handler computes the sidebar edge fade only once, after the
        /// first render, when the layout sizes are known.
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            ContentRendered -= MainWindow_ContentRendered;
            try
            {
                // Any exception is swallowed so a layout problem cannot break window startup.
                UpdateSidebarEdgeFade();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Dims sidebar controls near the scroll viewport top/bottom edges (macOS-style soft clip).
        /// Only the nearest button to an edge fades; opacity ramps over <see cref="SidebarEdgeFadeSize"/>.
        /// </summary>
        private void UpdateSidebarEdgeFade()
        {
            try
            {
                // Returns without changing any opacity when either named element is missing.
                ScrollViewer scroll = SidebarScroll;
                StackPanel panel = SidebarPanel;
                if (scroll == null || panel == null)
                {
                    return;
                }

                double viewportHeight = scroll.ViewportHeight;
                // The 0.5 px tolerance absorbs fractional layout rounding. For example, a
                // ScrollableHeight of 0.3 counts as not scrollable, so every button stays at full
                // opacity.
                bool scrollable = scroll.ScrollableHeight > 0.5;
                // Only clip toward a direction that still has more content; at the very top we do not
                // fade the first tab (“Convert”), and at the very bottom we do not fade the last controls.
                bool canClipTop = scrollable && viewportHeight > 1.0 && scroll.VerticalOffset > 0.5;
                // The bottom edge can clip only while the offset is more than 0.5 px short of the
                // end. At the end of the scroll range only the top band can fade buttons.
                bool canClipBottom = scrollable && viewportHeight > 1.0
                                     && scroll.VerticalOffset < scroll.ScrollableHeight - 0.5;

                // Only direct Button children of the panel are faded. Other child types keep
                // whatever opacity they already have.
                foreach (Button button in panel.Children.OfType<Button>())
                {
                    // Leave the active/highlighted button at full opacity.
                    if (!ReferenceEquals(button, _activeHighlightButton))
                    {
                        // Resetting to 1.0 here restores buttons that were faded earlier, once
                        // scrolling has stopped clipping them or they have no layout height.
                        if ((!canClipTop && !canClipBottom) || button.ActualHeight <= 0)
                        {
                            button.Opacity = 1.0;
                        }
                        else
                        {
                            Point relativeTop;
                            try
                            {
                                // TransformToAncestor throws when the scroll viewer is not an
                                // ancestor of the button, for example when the button is detached.
                                // That case falls back to full opacity.
                                relativeTop = button.TransformToAncestor(scroll).Transform(new Point(0, 0));
                            }
                            catch
                            {
                                button.Opacity = 1.0;
                                continue;
                            }

                            // Fade by the vertical position of the button center, using a 22px band at each edge.
                            double centerYInViewport = relativeTop.Y + button.ActualHeight / 2.0;
                            double fade = 1.0;

                            if (canClipTop && centerYInViewport < SidebarEdgeFadeSize)
                            {
                                fade = Math.Min(fade, Math.Clamp(centerYInViewport / SidebarEdgeFadeSize, 0.0, 1.0));
                            }

                            if (canClipBottom && centerYInViewport > viewportHeight - SidebarEdgeFadeSize)
                            {
                                // Math.Min keeps the stronger fade when a short viewport puts a
                                // button inside both bands at once.
                                fade = Math.Min(fade, Math.Clamp((viewportHeight - centerYInViewport) / SidebarEdgeFadeSize, 0.0, 1.0));
                            }

                            button.Opacity = fade;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// On load: strips window styling, applies blur, runs the first-run check, shows either the
        /// guided tour or the scroll hint, plays the opening animation once, reports a staged
        /// update, and then re-pushes the sidebar highlight.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Remove window styling to prevent DWM borders/outlines
            WindowBlurHelper.RemoveWindowStyling(this);

            // Apply the selected theme's saved blur preference. Initial startup loads
            // App.CurrentSettings before this window exists, so blur cannot rely only on
            // the ThemeChanged event that fires during theme application.
            ApplyWindowBlurFromTheme();



            // Check if this is the first run and show guided tour
            CheckFirstRun();

            // Load settings once so despatched tour/hint logic does not reload from disk.
            var settings = App.CurrentSettings ?? UserSettings.LoadSettings();

            // Check if guided tour has been completed
            if (!settings.GuidedTourCompleted)
            {
                // Show guided tour for first-time users
                StartGuidedTour();
            }
            else
            {
                // Only show the sidebar scroll hint popup for returning users.
                // New users see it at the end of the guided tour.
                EnsureSidebarScrollHintShown(settings);
            }

            // Animate window opening if this is the first load at normal size
            if (_isFirstLoad)
            {
                // Cleared first so the opening animation runs only once for this window instance.
                _isFirstLoad = false;

                // Set initial state
                _windowScaleTransform.ScaleX = 0.95;
                _windowScaleTransform.ScaleY = 0.95;

                // Create animations
                DoubleAnimation opacityAnimation = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(300))
                {
                    EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
                };

                DoubleAnimation scaleAnimationX = new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(300))
                {
                    EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
                };

                DoubleAnimation scaleAnimationY = new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(300))
                {
                    EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
                };

                // Apply animations
                this.BeginAnimation(OpacityProperty, opacityAnimation);
                _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimationX);
                _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimationY);
            }

            // Check if there's a staged update from background check
            if (Application.Current.Properties.Contains("PendingUpdate"))
            {
                // Only a value of type UpdateInfo stored under "PendingUpdate" produces the status
                // message. NewVersion is passed to T as an extra argument.
                if (Application.Current.Properties["PendingUpdate"] is Selmelia.Utilities.AppUpdater.UpdateInfo update)
                {
                    SetStatus(T("New version available! Click 'Check for Updates' in Settings to update.", update.NewVersion));
                }
            }

            // Posted at Loaded priority so it runs after the current layout pass. When no tab was
            // saved it falls back to "ImageConversion", normalized by NormalizeNavigationModule.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // Force WPF to push the initial sidebar highlight to the screen on every app open/restart.
                string lastTab = NormalizeNavigationModule(settings.LastActiveTab ?? "ImageConversion");
                EnsureSidebarButtonVisible(lastTab);
            }));
        }

        /// <summary>
        /// Settings are read from disk only when no preloaded settings are passed in. The hint is
        /// skipped if its flag is already persisted or the sidebar scroll viewer is missing.
        /// </summary>
        private void EnsureSidebarScrollHintShown(SettingsData? preloadedSettings = null)
        {
            SettingsData settings = preloadedSettings ?? UserSettings.LoadSettings();
            if (settings.SidebarScrollHintShown)
            {
                return;
            }

            if (SidebarScroll == null)
            {
                return;
            }

            ShowSidebarScrollHintPopup(settings);
        }

        /// <summary>
        /// Reuses the guided tour popup with Skip hidden, centred on the sidebar and raised 150 px,
        /// after waiting for any open tour window to close.
        /// </summary>
        private async void ShowSidebarScrollHintPopup(SettingsData settings)
        {
            // Close any existing tour window first and wait for UI transition to complete
            await CloseCurrentTourWindowAsync();

            var popupContent = new Views.GuidedTourPopup();

            popupContent.MessageTextBlock.Text = T("Scroll down in the sidebar to see more conversion categories.");
            popupContent.NextButton.Content = T("Got it");
            popupContent.SkipButton.Visibility = Visibility.Collapsed;

            _currentTourWindow = ShowGuidedTourWindow(popupContent, SidebarScroll!,
                xOffset: 0, yOffset: -150, System.Windows.Controls.Primitives.PlacementMode.Center);

            // The Next, Skip and Previous handlers all do the same work: drop the window
            // reference, persist SidebarScrollHintShown so the hint never returns, and fade the
            // main window back in.
            popupContent.NextClicked += async (s, ev) =>
            {
                _currentTourWindow = null;
                settings.SidebarScrollHintShown = true;
                UserSettings.SaveSettings(settings);
                await FadeInMainWindow();
            };
            popupContent.SkipClicked += async (s, ev) =>
            {
                _currentTourWindow = null;
                settings.SidebarScrollHintShown = true;
                UserSettings.SaveSettings(settings);
                await FadeInMainWindow();
            };
            popupContent.PreviousClicked += async (s, ev) =>
            {
                _currentTourWindow = null;
                settings.SidebarScrollHintShown = true;
                UserSettings.SaveSettings(settings);
                await FadeInMainWindow();
            };
        }

        /// <summary>
        /// Public method to update window title when license changes
        /// </summary>
        public void UpdateWindowTitle(string licenseType)
        {
            string baseTitle = T("Selmelia");
            // "Pro" gives the title "Selmelia Pro" (after translation) and "Enterprise" gives the
            // bare name. Any other value, null included, falls to the discard arm and shows
            // "Free".
            string? tierName = licenseType switch
            {
                "Basic" => T("Basic"),
                "Pro" => T("Pro"),
                "Enterprise" => null,
                _ => T("Free")
            };
            string newTitle = tierName == null ? baseTitle : $"{baseTitle} {tierName}";
            this.Title = newTitle;
            if (AppTitleName != null)
            {
                // The name and tier go to separate text elements. The tier text becomes empty for
                // Enterprise.
                AppTitleName.Text = baseTitle;
            }
            if (AppTitleTier != null)
            {
                AppTitleTier.Text = tierName ?? string.Empty;
            }
            if (_notifyIcon != null)
            {
                // The tray icon text gets the same combined title as the window.
                _notifyIcon.Text = newTitle;
            }
        }

        /// <summary>
        /// Apply the fixed compact window size and keep the saved settings in sync with it
        /// </summary>
        private void ApplySavedWindowSize()
        {
            // Always uses the compact size and ignores any saved size. Settings are written back
            // only when they differ, which avoids a disk write on every call.
            var settings = UserSettings.LoadSettings();
            // Set base window size (will be scaled via LayoutTransform)
            this.Width = CompactWindowWidth;
            this.Height = CompactWindowHeight;

            // Update saved settings if they differ (ensures consistency)
            if (settings.WindowWidth != CompactWindowWidth || settings.WindowHeight != CompactWindowHeight)
            {
                settings.WindowWidth = CompactWindowWidth;
                settings.WindowHeight = CompactWindowHeight;
                UserSettings.SaveSettings(settings);
            }
        }

        /// <summary>
        /// Handle window size changes to adjust UI dynamically
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Adjust status bar text position when window is resized
            UpdateStatusTextMargin();
            // The clip is a fixed-size RectangleGeometry, so it has to be rebuilt at every resize
            // to match the new actual size.
            UpdateRoundedWindowClip();
        }

        private void UpdateRoundedWindowClip()
        {
            // Skips the call before the first layout, while the actual sizes are still zero.
            if (MainContentClipRoot == null ||
                MainContentClipRoot.ActualWidth <= 0 ||
                MainContentClipRoot.ActualHeight <= 0)
            {
                return;
            }

            // Defaults to 15 when the resource is missing or is not a CornerRadius. Only TopLeft
            // is read, so all four clip corners share that radius.
            double innerRadius = 15.0;
            object cornerResource = TryFindResource("WindowCornerRadius");
            if (cornerResource is CornerRadius cornerRadius)
            {
                innerRadius = Math.Max(0, cornerRadius.TopLeft);
            }

            if (MainBorder != null)
            {
                double borderInset = Math.Max(
                    MainBorder.BorderThickness.Left,
                    MainBorder.BorderThickness.Top);
                // The radius shrinks by the thicker of the left and top borders so the clip
                // follows the border's inner curve. For example, a radius of 15 with a 2 px border
                // gives 13, and the result never drops below 0.
                innerRadius = Math.Max(0, innerRadius - borderInset);
            }

            MainContentClipRoot.Clip = new RectangleGeometry(
                new Rect(0, 0, MainContentClipRoot.ActualWidth, MainContentClipRoot.ActualHeight),
                innerRadius,
                innerRadius);
        }

        /// <summary>
        /// Adjust status text margin to center it accounting for scrollbar width.
        /// The scrollbar occupies space on the right, so we shift the margin
        /// to center the remaining content-area segment.
        /// </summary>
        private void UpdateStatusTextMargin()
        {
            // Sets a fixed 2 px right margin on the status canvas, then recentres the text within
            // it.
            statusClipCanvas.Margin = new Thickness(
                0,
                0,
                2,
                0);
            CenterStatusText();
        }

        public void ApplyApplicationScale(double scale)
        {
            // A zero, negative or NaN scale falls back to 1.0.
            if (scale <= 0 || double.IsNaN(scale))
            {
                scale = 1.0;
            }

            if (ShadowBorder != null)
            {
                // The shadow border is always reset, so the scale is applied only once, on
                // ScaledContentRoot.
                ShadowBorder.LayoutTransform = Transform.Identity;
            }

            if (ScaledContentRoot != null)
            {
                // Scales within 0.001 of 1 use Identity, which avoids an extra transform for
                // values that differ only by rounding.
                ScaledContentRoot.LayoutTransform = Math.Abs(scale - 1.0) < 0.001
                    ? Transform.Identity
                    : new ScaleTransform(scale, scale);
            }

            // For example, a scale of 1.25 makes the window 1.25 times the compact width and
            // height.
            double scaledWidth = CompactWindowWidth * scale;
            double scaledHeight = CompactWindowHeight * scale;

            // Preserve the scaled footprint even on windows that ignore transparent render bounds.
            MinWidth = 0;
            // The limits are opened first so the new Width and Height are not coerced by the
            // previous range. Min and max are then pinned to the scaled size, which stops the user
            // from resizing the window.
            MinHeight = 0;
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
            Width = scaledWidth;
            Height = scaledHeight;
            MinWidth = MaxWidth = scaledWidth;
            MinHeight = MaxHeight = scaledHeight;
        }

        /// <summary>
        /// Update animated background when theme changes
        /// </summary>
        private void UpdateAnimatedBackground()
        {
            // Use FindName to get the generated field
            var animatedBackground = this.FindName("AnimatedBackground") as Selmelia.Utilities.AnimatedBackgroundControl;
            
            // Returns when the named element cannot be found or is not an
            // AnimatedBackgroundControl.
            if (animatedBackground == null)
            {
                return;
            }

            // Read the configured effect key from resources.
            string effectKey = "None";
            // The key stays "None" when the resource is missing or is not a string.
            if (Application.Current.Resources.Contains("AnimatedBackgroundEffect"))
            {
                var effectResource = Application.Current.Resources["AnimatedBackgroundEffect"] as string;
                if (effectResource != null)
                {
                    effectKey = effectResource;
                }
            }

            // A key such as "WebView:X" stops and collapses the native control and passes "X" on.
            // The prefix test ignores case. The returned task is discarded because failures are
            // handled inside.
            if (effectKey.StartsWith("WebView:", StringComparison.OrdinalIgnoreCase))
            {
                animatedBackground.SetEffect("None");
                animatedBackground.Visibility = Visibility.Collapsed;
                _ = ShowWebAnimatedBackgroundAsync(effectKey.Substring("WebView:".Length));
                return;
            }

            // Any non-web key hides the web layer and clears its active theme before the native
            // effect starts.
            HideWebAnimatedBackground();
            animatedBackground.Visibility = Visibility.Visible;
            animatedBackground.SetEffect(effectKey);
        }

        public void PreloadCurrentAnimatedTheme()
        {
            // Runs at once when called on the UI thread, and otherwise posts the update at Loaded
            // priority.
            if (Dispatcher.CheckAccess())
            {
                UpdateAnimatedBackground();
                return;
            }

            Dispatcher.BeginInvoke(new Action(UpdateAnimatedBackground), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Clearing the loaded markers stops ShowWebAnimatedBackgroundAsync from reusing the
        /// current page. It therefore navigates again and re-injects scripts with the current limit
        /// from GetAnimatedThemeFpsLimit.
        /// </summary>
        public void ReloadCurrentAnimatedThemeForFpsLimit()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ReloadCurrentAnimatedThemeForFpsLimit), DispatcherPriority.Loaded);
                return;
            }

            _webThemePageLoaded = false;
            _loadedWebTheme = string.Empty;
            _webThemeNavigationPending = false;
            UpdateAnimatedBackground();
        }

        private async Task ShowWebAnimatedBackgroundAsync(string themeKey)
        {
            if (AnimatedWebBackground == null)
            {
                return;
            }

            AnimatedWebBackgroundHost.Visibility = Visibility.Visible;

            // The same theme is already navigating, so its NavigationCompleted handler will finish
            // the job.
            if (_webThemeNavigationPending &&
                string.Equals(_activeWebTheme, themeKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The theme is already active and loaded, so it is only faded back in without
            // navigating again.
            if (string.Equals(_activeWebTheme, themeKey, StringComparison.OrdinalIgnoreCase) &&
                AnimatedWebBackground.CoreWebView2 != null &&
                _webThemePageLoaded &&
                string.Equals(_loadedWebTheme, themeKey, StringComparison.OrdinalIgnoreCase))
            {
                ShowLoadedWebTheme();
                return;
            }

            // The loaded page matches even though another key, or none, is marked active, as after
            // HideWebAnimatedBackground. The page is adopted without navigating again.
            if (_webThemePageLoaded &&
                AnimatedWebBackground.CoreWebView2 != null &&
                string.Equals(_loadedWebTheme, themeKey, StringComparison.OrdinalIgnoreCase))
            {
                _activeWebTheme = themeKey;
                ShowLoadedWebTheme();
                return;
            }

            // Only the latest key requested during initialization is kept. The finally block of
            // the running call replays it.
            if (_webThemeInitializing)
            {
                _pendingWebThemeKey = themeKey;
                return;
            }

            // Before the window has loaded, the request is posted at Loaded priority and comes
            // back in through QueueWebAnimatedBackground.
            if (!this.IsLoaded)
            {
                Dispatcher.BeginInvoke(new Action(() => QueueWebAnimatedBackground(themeKey)), DispatcherPriority.Loaded);
                return;
            }

            // The loading surface covers the area and the host drops to opacity 0 before any
            // navigation. Empty or whitespace HTML hides the web layer instead.
            PrepareWebThemeLoadingSurface();
            string themeHtml = AnimatedThemeWebContent.BuildThemeHtml(themeKey, 0);
            if (string.IsNullOrWhiteSpace(themeHtml))
            {
                HideWebAnimatedBackground();
                return;
            }

            try
            {
                // The flag is set inside the try block so the finally block always clears it, even
                // on failure.
                _webThemeInitializing = true;

                if (AnimatedWebBackground.CoreWebView2 == null)
                {
                    // The environment is created once and cached for later calls.
                    _webThemeEnvironment ??= await AnimatedThemeWebContent.CreateEnvironmentAsync();

                    // The resource may change during an await. A stale key hands over to the
                    // current web key, or hides the layer if there is none.
                    if (!IsCurrentWebThemeKey(themeKey))
                    {
                        QueueCurrentWebThemeOrHide();
                        return;
                    }

                    await AnimatedWebBackground.EnsureCoreWebView2Async(_webThemeEnvironment);
                }

                if (!IsCurrentWebThemeKey(themeKey))
                {
                    QueueCurrentWebThemeOrHide();
                    return;
                }

                // Turns off the default context menu, dev tools and status bar on the background
                // page.
                AnimatedWebBackground.CoreWebView2!.Settings.AreDefaultContextMenusEnabled = false;
                AnimatedWebBackground.CoreWebView2.Settings.AreDevToolsEnabled = false;
                AnimatedWebBackground.CoreWebView2.Settings.IsStatusBarEnabled = false;

                // The mapping is attempted again on each call until TryConfigureHostMapping
                // returns true.
                if (!_webThemeHostMappingConfigured)
                {
                    _webThemeHostMappingConfigured = AnimatedThemeWebContent.TryConfigureHostMapping(AnimatedWebBackground.CoreWebView2);
                }

                EnsureWebThemeMessageHandler(AnimatedWebBackground.CoreWebView2);

                // NPM theme canvases already paint a color-matched surface. Keeping WebView's
                // host background fully transparent prevents a second black default layer
                // from showing through around startup or around transparent canvas edges.
                try
                {
                    AnimatedWebBackground.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                }
                catch
                {
                }

                // The result of navigation is handled later by the one-shot handler inside
                // NavigateWebTheme.
                NavigateWebTheme(themeKey, themeHtml);
            }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
            {
                // A missing WebView2 runtime and any other failure take the same path: the load
                // markers are reset and the web layer is hidden. The finally block still runs
                // afterwards.
                _webThemePageLoaded = false;
                _webThemeNavigationPending = false;
                _loadedWebTheme = string.Empty;
                HideWebAnimatedBackground();
            }
            catch (Exception)
            {
                _webThemePageLoaded = false;
                _webThemeNavigationPending = false;
                _loadedWebTheme = string.Empty;
                HideWebAnimatedBackground();
            }
            finally
            {
                // The queued key is replayed unless it is already both active and loaded. For
                // example, pending "A" with active "A" but nothing loaded still triggers a replay.
                _webThemeInitializing = false;

                if (!string.IsNullOrEmpty(_pendingWebThemeKey))
                {
                    string pending = _pendingWebThemeKey;
                    _pendingWebThemeKey = string.Empty;

                    if (!string.Equals(pending, _activeWebTheme, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(pending, _loadedWebTheme, StringComparison.OrdinalIgnoreCase))
                    {
                        _ = ShowWebAnimatedBackgroundAsync(pending);
                    }
                }
            }
        }

        /// <summary>
        /// Lets a dispatcher Action start the async method and discard its task.
        /// </summary>
        private void QueueWebAnimatedBackground(string themeKey)
        {
            _ = ShowWebAnimatedBackgroundAsync(themeKey);
        }

        /// <summary>
        /// Records the key as active, marks it unloaded and pending, then subscribes and navigates.
        /// The completion handler removes itself after one call.
        /// </summary>
        private void NavigateWebTheme(string themeKey, string themeHtml)
        {
            if (AnimatedWebBackground?.CoreWebView2 == null)
            {
                return;
            }

            PrepareWebThemeLoadingSurface();
            var coreWebView = AnimatedWebBackground.CoreWebView2;
            EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>? navigationCompleted = null;
            navigationCompleted = (sender, args) =>
            {
                coreWebView.NavigationCompleted -= navigationCompleted;

                // Results are ignored if another theme became active, or the resource changed,
                // while the page was loading.
                if (!string.Equals(_activeWebTheme, themeKey, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!IsCurrentWebThemeKey(themeKey))
                {
                    // Do not mark a stale theme as loaded.
                    return;
                }

                _webThemeNavigationPending = false;
                // A failed navigation clears the loaded markers and hides the web layer.
                if (!args.IsSuccess)
                {
                    _webThemePageLoaded = false;
                    _loadedWebTheme = string.Empty;
                    HideWebAnimatedBackground();
                    return;
                }

                _webThemePageLoaded = true;
                _loadedWebTheme = themeKey;
                ShowLoadedWebTheme();
            };

            _activeWebTheme = themeKey;
            _webThemePageLoaded = false;
            _loadedWebTheme = string.Empty;
            _webThemeNavigationPending = true;
            coreWebView.NavigationCompleted += navigationCompleted;
            // The FPS limit is injected into the HTML with the runtime scripts before it is loaded
            // as a string.
            coreWebView.NavigateToString(
                AnimatedThemeWebContent.InjectRuntimeScripts(themeHtml, GetAnimatedThemeFpsLimit()));
        }

        /// <summary>
        /// Any exception while resolving the configured limit falls back to
        /// ResolveAutomaticLimit(60).
        /// </summary>
        private int GetAnimatedThemeFpsLimit()
        {
            try
            {
                return Selmelia.Utilities.Theming.AnimatedThemeFrameRate.ResolveLimit(
                    App.CurrentSettings ?? UserSettings.LoadSettings());
            }
            catch (Exception)
            {
                return Selmelia.Utilities.Theming.AnimatedThemeFrameRate.ResolveAutomaticLimit(60);
            }
        }

        private void EnsureWebThemeMessageHandler(Microsoft.Web.WebView2.Core.CoreWebView2? coreWebView)
        {
            // A single field tracks attachment, so the message handler is added at most once, to
            // the first non-null CoreWebView2 passed in.
            if (coreWebView == null || _webThemeMessageHandlerAttached)
            {
                return;
            }

            coreWebView.WebMessageReceived += CoreWebView_WebMessageReceived;
            _webThemeMessageHandlerAttached = true;
        }

        /// <summary>
        /// Accepts only a JSON object whose "type" equals "themeAccent" (ignoring case) and that
        /// has a "color" property, and only while the active web theme supports a dynamic accent.
        /// Malformed JSON or a non-string value throws and is swallowed.
        /// </summary>
        private void CoreWebView_WebMessageReceived(object? sender,
            Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                using var message = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
                var root = message.RootElement;
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
                    !root.TryGetProperty("type", out var typeElement))
                {
                    return;
                }

                if (!string.Equals(typeElement.GetString(), "themeAccent", StringComparison.OrdinalIgnoreCase) ||
                    !AnimatedThemeWebContent.SupportsDynamicAccent(_activeWebTheme) ||
                    !root.TryGetProperty("color", out var colorElement))
                {
                    return;
                }

                string? color = colorElement.GetString();
                if (!string.IsNullOrWhiteSpace(color))
                {
                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    // Accents are applied at most once per 48 ms. Messages inside that window are
                    // dropped, not deferred.
                    if ((now - _lastDynamicAccentApplied).TotalMilliseconds < 48)
                    {
                        return;
                    }

                    _lastDynamicAccentApplied = now;
                    Selmelia.Utilities.Theming.ThemeResourceApplier.ApplyAnimatedAccent(
                        Application.Current,
                        color);
                }
            }
            catch
            {
            }
        }

        private bool IsCurrentWebThemeKey(string themeKey)
        {
            return string.Equals(GetCurrentWebThemeKey(), themeKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the text after the "WebView:" prefix. It returns empty when the resource is
        /// absent, is not a string, or names a native effect.
        /// </summary>
        private string GetCurrentWebThemeKey()
        {
            if (Application.Current.Resources.Contains("AnimatedBackgroundEffect"))
            {
                string? effectKey = Application.Current.Resources["AnimatedBackgroundEffect"] as string;
                if (effectKey != null && effectKey.StartsWith("WebView:", StringComparison.OrdinalIgnoreCase))
                {
                    return effectKey.Substring("WebView:".Length);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Used when a load went stale: it queues the current web key for the finally block to
        /// replay, or hides the layer when the current effect is not a web one.
        /// </summary>
        private void QueueCurrentWebThemeOrHide()
        {
            string currentThemeKey = GetCurrentWebThemeKey();
            if (string.IsNullOrEmpty(currentThemeKey))
            {
                HideWebAnimatedBackground();
                return;
            }

            _pendingWebThemeKey = currentThemeKey;
        }

        private void PrepareWebThemeLoadingSurface()
        {
            if (AnimatedWebLoadingSurface != null)
            {
                // Any running opacity animation is removed first, because an active animation
                // would otherwise override the local value set next.
                AnimatedWebLoadingSurface.BeginAnimation(OpacityProperty, null);
                AnimatedWebLoadingSurface.Opacity = 1.0;
                AnimatedWebLoadingSurface.Visibility = Visibility.Visible;
            }

            AnimatedWebBackgroundHost.BeginAnimation(OpacityProperty, null);
            AnimatedWebBackgroundHost.Opacity = 0.0;
            AnimatedWebBackgroundHost.Visibility = Visibility.Visible;
        }

        private void MainWindow_MouseMove(object? sender, MouseEventArgs e)
        {
            ForwardWebThemePointer(e);
        }

        /// <summary>
        /// Forwards the pointer only while the web layer is visible and the theme accepts pointer
        /// input, at most once per 16 ms. The position is taken relative to the web control and
        /// passed with its size.
        /// </summary>
        private void ForwardWebThemePointer(MouseEventArgs e)
        {
            if (AnimatedWebBackground == null ||
                AnimatedWebBackground.CoreWebView2 == null ||
                AnimatedWebBackgroundHost.Visibility != Visibility.Visible ||
                !AnimatedThemeWebContent.SupportsPointerInput(_activeWebTheme))
            {
                return;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            if ((now - _lastWebThemePointerForward).TotalMilliseconds < 16)
            {
                return;
            }

            double width = AnimatedWebBackground.ActualWidth;
            double height = AnimatedWebBackground.ActualHeight;
            if (width <= 1 || height <= 1)
            {
                return;
            }

            Point p = e.GetPosition(AnimatedWebBackground);
            // The timestamp is updated only once a script will be sent, so a skipped event for a
            // zero-size control does not restart the throttle.
            _lastWebThemePointerForward = now;
            try
            {
                AnimatedWebBackground.CoreWebView2.ExecuteScriptAsync(
                    AnimatedThemeWebContent.BuildPointerScript(p.X, p.Y, width, height));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes the host visible, sends the page the visibility script built with false, fades the
        /// host in over 320 ms, and hides the loading surface.
        /// </summary>
        private void ShowLoadedWebTheme()
        {
            AnimatedWebBackgroundHost.Visibility = Visibility.Visible;
            try
            {
                AnimatedWebBackground.CoreWebView2.ExecuteScriptAsync(
                    AnimatedThemeWebContent.BuildVisibilityScript(false));
            }
            catch
            {
            }
            AnimatedWebBackgroundHost.BeginAnimation(OpacityProperty, null);

            // Starts from the current opacity clamped to the range 0 to 1, so an interrupted fade
            // continues from where it stopped.
            DoubleAnimation fadeIn = new DoubleAnimation(
                Math.Max(0, Math.Min(1.0, AnimatedWebBackgroundHost.Opacity)),
                1.0,
                TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
            };

            AnimatedWebBackgroundHost.BeginAnimation(OpacityProperty, fadeIn);
            HideWebThemeLoadingSurface(false);
        }

        /// <summary>
        /// Sends the page the visibility script built with true if a theme was active, then
        /// collapses the host and resets its opacity. _webThemePageLoaded and _loadedWebTheme are
        /// left as they are, so a later request for the same key can reuse the page.
        /// </summary>
        private void HideWebAnimatedBackground()
        {
            if (AnimatedWebBackground == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(_activeWebTheme) && AnimatedWebBackground.CoreWebView2 != null)
            {
                try
                {
                    AnimatedWebBackground.CoreWebView2.ExecuteScriptAsync(
                        AnimatedThemeWebContent.BuildVisibilityScript(true));
                }
                catch
                {
                }
            }

            AnimatedWebBackgroundHost.Visibility = Visibility.Collapsed;
            AnimatedWebBackgroundHost.BeginAnimation(OpacityProperty, null);
            AnimatedWebBackgroundHost.Opacity = 1.0;
            HideWebThemeLoadingSurface(true);
            // With the active key cleared, a navigation still in flight finds the mismatch in its
            // completion handler and ignores its result.
            _webThemeNavigationPending = false;
            _pendingWebThemeKey = string.Empty;
            _activeWebTheme = string.Empty;
        }
    }
}
