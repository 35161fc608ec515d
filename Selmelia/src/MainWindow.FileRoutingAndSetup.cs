/*
 * Hosts guided-tour popups, the pin (always-on-top) toggle, a window procedure for minimize and
 * restore-from-tray messages, file routing between tabs, and the main window's startup and
 * teardown. Each tour popup gets its own borderless owned window, placed against a target control
 * in device-independent screen units and tracked in _currentTourWindow until
 * CloseCurrentTourWindowAsync fades it out. Dropped or extracted files are grouped by tab name in
 * _pendingFiles, and a tab takes its group once through GetPendingFiles. The constructor restores
 * saved size, scale, last tab and pin state, and subscribes handlers to static App and
 * LocalizationManager events. MainWindow_Unloaded removes those subscriptions again.
 */
using Selmelia.Modules;
using Selmelia.Utilities;
using Selmelia.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using System.ComponentModel;
using System.Management;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Xml.Linq;
using System.Windows.Media.Effects;
using WinForms = System.Windows.Forms;

namespace Selmelia
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Positions the guided tour window relative to the target control according to the placement mode
        /// </summary>
        private void PositionGuidedTourWindow(Window tourWindow, UIElement target, double horizontalOffset, double verticalOffset, PlacementMode placement)
        {
            // Returns without moving anything when there is nothing to place or the tour window is
            // not shown. The SizeChanged and LocationChanged hooks call this again later.
            if (tourWindow == null || target == null || !tourWindow.IsVisible)
                return;

            // PointToScreen belongs to Visual, so the target is used through that type.
            Visual visual = target;
            if (visual == null)
                return;

            Size targetSize = target.RenderSize;
            // A collapsed or not yet laid out target has no rectangle to align with, so the window
            // stays where it is.
            if (targetSize.Width <= 0 || targetSize.Height <= 0)
                return;

            FrameworkElement content = tourWindow.Content as FrameworkElement;
            // Measuring with infinite space fills DesiredSize with the content's natural size.
            // That size is the fallback before the window has been laid out and its ActualWidth is
            // still 0.
            content?.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // Uses the laid-out window size when there is one, and the measured content size
            // otherwise. If both are 0 the method stops below.
            double popupWidth = tourWindow.ActualWidth > 0 ? tourWindow.ActualWidth : (content?.DesiredSize.Width ?? 0);
            double popupHeight = tourWindow.ActualHeight > 0 ? tourWindow.ActualHeight : (content?.DesiredSize.Height ?? 0);

            if (popupWidth <= 0 || popupHeight <= 0)
                return;

            // PointToScreen returns device pixels, so both corners are converted to DIPs next.
            // Window.Left and Window.Top are expressed in DIPs.
            Point targetTopLeft = visual.PointToScreen(new Point(0, 0));
            Point targetBottomRight = visual.PointToScreen(new Point(targetSize.Width, targetSize.Height));

            // For example, at 150% display scaling a device point of (300, 150) becomes (200,
            // 100).
            targetTopLeft = TransformScreenPointFromDevice(targetTopLeft);
            targetBottomRight = TransformScreenPointFromDevice(targetBottomRight);

            var targetRect = new Rect(targetTopLeft, targetBottomRight);

            double left;
            double top;

            // Example for Top: a target at left 100 with width 200 and a popup 120 wide gives left
            // = 100 + (200 - 120) / 2 = 140. Top is the target's top minus the popup height, so
            // the popup's bottom edge touches the target. The other modes mirror this on their own
            // axis.
            switch (placement)
            {
                case PlacementMode.Top:
                    left = targetRect.Left + ((targetRect.Width - popupWidth) / 2);
                    top = targetRect.Top - popupHeight;
                    break;
                case PlacementMode.Bottom:
                    left = targetRect.Left + ((targetRect.Width - popupWidth) / 2);
                    top = targetRect.Bottom;
                    break;
                case PlacementMode.Left:
                    left = targetRect.Left - popupWidth;
                    top = targetRect.Top + ((targetRect.Height - popupHeight) / 2);
                    break;
                case PlacementMode.Right:
                    left = targetRect.Right;
                    top = targetRect.Top + ((targetRect.Height - popupHeight) / 2);
                    break;
                case PlacementMode.Center:
                    left = targetRect.Left + ((targetRect.Width - popupWidth) / 2);
                    top = targetRect.Top + ((targetRect.Height - popupHeight) / 2);
                    break;
                // Any other PlacementMode puts the popup below the target, aligned to its left
                // edge.
                default:
                    left = targetRect.Left;
                    top = targetRect.Bottom;
                    break;
            }

            // The offsets are added after placement, so they shift the popup in DIPs the same way
            // in every mode.
            tourWindow.Left = left + horizontalOffset;
            tourWindow.Top = top + verticalOffset;
        }
        
        /// <summary>
        /// Opens a popup in its own borderless window owned by this one, placed against the target
        /// (and kept there while the main window moves), fading and scaling in from 0.94. The
        /// returned window is what CloseCurrentTourWindowAsync later fades out.
        /// </summary>
        private Window ShowGuidedTourWindow(FrameworkElement popup, UIElement target, double xOffset, double yOffset, PlacementMode placement)
        {
            // The 0.94 start matches the value CloseCurrentTourWindowAsync scales back to when it
            // finds this same ScaleTransform on the content.
            var scale = new ScaleTransform(0.94, 0.94);
            popup.RenderTransform = scale;
            popup.RenderTransformOrigin = new Point(0.5, 0.5);

            // Owner makes the popup an owned window of the main window. Copying Topmost keeps it
            // from falling behind a pinned main window. Opacity starts at 0 until the Loaded
            // animation runs.
            var tourWindow = new Window
            {
                Owner = this,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = Topmost,
                Opacity = 0,
                Content = popup
            };

            // A local function gives LocationChanged a handler that can be removed again when the
            // window closes. Delegates made from the same local function and closure compare
            // equal.
            void Reposition(object sender, EventArgs e) => PositionGuidedTourWindow(tourWindow, target, xOffset, yOffset, placement);

            // Placement and the fade and scale-in wait for Loaded, when the window has a size, so
            // the first visible frame is already in place.
            tourWindow.Loaded += (s, e) =>
            {
                Reposition(s, e);
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
                var scaleIn = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(150))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                tourWindow.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
            };
            // With SizeToContent the window can grow or shrink with its content, and it is
            // re-aligned each time.
            tourWindow.SizeChanged += Reposition;
            // Follows the main window when it is dragged.
            LocationChanged += Reposition;
            // Unhooks from the main window's event so a closed popup is no longer positioned or
            // referenced by it.
            tourWindow.Closed += (s, e) => LocationChanged -= Reposition;

            tourWindow.Show();
            return tourWindow;
        }

        /// <summary>
        /// Ends a standalone hint: fades out any tour popup still open over the window and brings
        /// the window back to full opacity.
        /// </summary>
        private async Task FadeInMainWindow()
        {
            // ToList takes a snapshot because closing windows changes OwnedWindows during the
            // loop. Each window is assigned to _currentTourWindow because
            // CloseCurrentTourWindowAsync only closes that field. The awaits run one 150 ms fade
            // after another.
            foreach (var owned in OwnedWindows.OfType<Window>().Where(w => w.Content is GuidedTourPopup).ToList())
            {
                _currentTourWindow = owned;
                await CloseCurrentTourWindowAsync();
            }

            // Animates from whatever dimmed opacity the window has. The finished animation keeps
            // holding 1.0.
            if (Opacity < 1.0)
            {
                BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(Opacity, 1.0, TimeSpan.FromMilliseconds(200)));
            }
        }

        /// <summary>
        /// Converts device pixels to DIPs using this window's composition target. When the window
        /// has no presentation source yet, or anymore, the point comes back unchanged.
        /// </summary>
        private Point TransformScreenPointFromDevice(Point screenPoint)
        {
            var presentationSource = PresentationSource.FromVisual(this);
            var compositionTarget = presentationSource?.CompositionTarget;
            return compositionTarget?.TransformFromDevice.Transform(screenPoint) ?? screenPoint;
        }
        
        /// <summary>
        /// Closes the current guided tour window with animation
        /// </summary>
        private Task CloseCurrentTourWindowAsync()
        {
            // With no open popup this completes at once, so repeated calls are harmless.
            if (_currentTourWindow == null)
                return Task.CompletedTask;

            var tourWindow = _currentTourWindow;
            // The field is cleared before the fade starts. A new popup can then be stored right
            // away, and a second call does not fade the same window again.
            _currentTourWindow = null;
            var completion = new TaskCompletionSource<bool>();

            if (tourWindow.Content is FrameworkElement fe)
            {
                // Turning off hit testing keeps clicks during the fade from reaching the popup's
                // buttons.
                fe.IsHitTestVisible = false;
            }

            var easing = new CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };

            // Fade out
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(
                tourWindow.Opacity,
                0,
                TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = easing
            };

            // Close runs in try/finally so the returned task completes even if Close throws.
            // Callers such as FadeInMainWindow can then move on.
            void OnFadeOutComplete(object? sender, EventArgs args)
            {
                try
                {
                    tourWindow.Close();
                }
                finally
                {
                    completion.TrySetResult(true);
                }
            }

            fadeOut.Completed += OnFadeOutComplete;

            // Also scale down slightly when closing
            if (tourWindow.Content is FrameworkElement contentElement)
            {
                contentElement.IsHitTestVisible = false;

                // Animate scale if the content has a scale transform
                if (contentElement.RenderTransform is ScaleTransform st)
                {
                    // Starting from the current ScaleX avoids a jump when a popup is closed while
                    // its scale-in is still running.
                    var scaleOut = new DoubleAnimation(
                        st.ScaleX,
                        0.94,
                        TimeSpan.FromMilliseconds(150))
                    {
                        EasingFunction = easing
                    };

                    st.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
                    st.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut);
                }
            }

            // The task completes when the opacity animation finishes. The scale animations have
            // the same 150 ms length.
            tourWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            return completion.Task;
        }
        
        // Check if this is first run and show tutorial if needed
        private void CheckFirstRun()
        {
            // Nothing happens here once FirstRunCompleted is true in the stored settings.
            var settings = UserSettings.LoadSettings();
            if (!settings.FirstRunCompleted)
            {
                // Show the tutorial window
                var tutorialWindow = new TutorialWindow();
                tutorialWindow.Owner = this;
                // ShowDialog blocks until the tutorial closes. Only then does the App re-read
                // settings from disk.
                tutorialWindow.ShowDialog();

                if (System.Windows.Application.Current is App app)
                {
                    app.ReloadSettingsFromDisk();
                }

            }
        }
        
        private void btnPin_Click(object sender, RoutedEventArgs e)
        {
            // The new Topmost value drives both the icon overlay and the saved setting below.
            Topmost = !Topmost;
            ApplyPinHighlightFromTheme(animate: true);

            // Loads the stored settings fresh and changes only AlwaysOnTop, which the constructor
            // reads back on the next start.
            var settings = UserSettings.LoadSettings();
            settings.AlwaysOnTop = Topmost;
            UserSettings.SaveSettings(settings);
        }

        private void HandleThemeChangedForPin()
        {
            // Invoke runs the update synchronously on the UI thread from whichever thread raised
            // ThemeChanged, since PinIconFilled is a UI element.
            Dispatcher.Invoke(() =>
            {
                ApplyPinHighlightFromTheme(animate: true);
            });
        }

        /// <summary>
        /// Disables Mica/Acrylic blur and window styling on the main window. Runs on the UI thread after theme changes.
        /// </summary>
        private void ApplyWindowBlurFromTheme()
        {
            // When called from another thread, the work is re-posted at Loaded priority and this
            // call returns before it runs.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ApplyWindowBlurFromTheme), DispatcherPriority.Loaded);
                return;
            }

            try
            {
                // Mica / acrylic must not run on the main window; secondary windows opt in separately.
                WindowBlurHelper.DisableBlur(this);
                WindowBlurHelper.RemoveWindowStyling(this); // Remove borders and styling
            }
            catch (Exception ex)
            {
            }
        }

        private void ApplyPinHighlightFromTheme(bool animate = true)
        {
            // Without the filled pin icon element there is nothing to show or hide.
            if (PinIconFilled == null)
            {
                return;
            }

            // The filled icon is fully visible exactly when the window is pinned, and hidden
            // otherwise.
            double targetOpacity = Topmost ? 1.0 : 0.0;

            if (animate)
            {
                // No From value is set, so the animation starts from the current opacity. Toggling
                // twice quickly reverses smoothly instead of jumping.
                var animation = new DoubleAnimation
                {
                    To = targetOpacity,
                    Duration = PinHighlightDuration,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };

                PinIconFilled.BeginAnimation(UIElement.OpacityProperty, animation);
            }
            else
            {
                // Direct assignment is used by the constructor, where no animation is holding the
                // property yet.
                PinIconFilled.Opacity = targetOpacity;
            }
        }

        // Window procedure to handle messages from other instances
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_SYSCOMMAND message helps catch window commands like minimize/maximize from the title bar
            if (msg == WM_SYSCOMMAND)
            {
                // The system uses the low four bits of the command value, so they are masked off
                // before comparing. For example, 0xF022 becomes 0xF020.
                int command = wParam.ToInt32() & 0xFFF0;
                
                // Check if it's a minimize command
                if (command == SC_MINIMIZE)
                {
                    // Instead of letting Windows minimize the window, we do our custom animation
                    PerformMinimizeAnimation();
                    handled = true; // Mark as handled so Windows doesn't perform its default minimize
                    // The zero result together with handled = true keeps the default window
                    // procedure from acting on the message.
                    return IntPtr.Zero;
                }
                else if (command == SC_RESTORE)
                {
                    // Track that we're restoring
                    _isMinimized = true;
                }
            }
            
            // WM_RESTORE_FROM_TRAY message from a new instance
            if (msg == WM_RESTORE_FROM_TRAY)
            {
                RestoreFromSystemTray();
                // Marked handled so the custom message is not passed on.
                handled = true;
                return IntPtr.Zero;
            }
            
            // Every other message passes through unhandled with a zero result.
            return IntPtr.Zero;
        }
        
        // Helper method to get X coordinate from lParam
        private int GetXLParam(IntPtr lParam)
        {
            // The low 16 bits are cast to short so negative coordinates on monitors left of or
            // above the primary one keep their sign. For example, 0xFFF6 becomes -10.
            return (short)(lParam.ToInt32() & 0xFFFF);
        }
        
        // Helper method to get Y coordinate from lParam
        private int GetYLParam(IntPtr lParam)
        {
            // The high 16 bits, shifted down and sign-extended the same way. For example, lParam
            // 0x00C8FFF6 gives x = -10 and y = 200.
            return (short)(lParam.ToInt32() >> 16);
        }
        
        // Restore from system tray without animation
        private void RestoreFromSystemTray()
        {
            // Only acts while the tray icon is showing. Otherwise the message changes nothing. The
            // tray icon is then hidden again.
            if (_notifyIcon != null && _notifyIcon.Visible)
            {
                // Simply show the window and make it normal
                this.Show();
                this.WindowState = WindowState.Normal;
                _notifyIcon.Visible = false;
                
                // Even without animation, we should bring the window to foreground
                this.Activate();
            }
        }
        
        // Method to route files from drag-and-drop to the corresponding tab
        public void RouteFilesToTab(string tabName, List<string> filePaths)
        {
            // Store the files dropped for initialization when the tab is loaded
            if (!_pendingFiles.ContainsKey(tabName))
            {
                // The list is created on first use, and later calls for the same tab append to it.
                _pendingFiles[tabName] = new List<string>();
            }
            
            _pendingFiles[tabName].AddRange(filePaths);
            // The files stay queued until GetPendingFiles takes them for that tab.
            SwitchToTab(tabName);
        }
        
        /// <summary>Adds files to the pending queue for a tab without switching.</summary>
        public void QueueFilesForTab(string tabName, List<string> filePaths)
        {
            // Works like RouteFilesToTab without changing the visible tab. Duplicate paths are
            // kept, so a file dropped twice is queued twice.
            if (!_pendingFiles.ContainsKey(tabName))
                _pendingFiles[tabName] = new List<string>();
            _pendingFiles[tabName].AddRange(filePaths);
        }

        // Method to switch to a specific tab by name
        public void SwitchToTab(string tabName)
        {
            // Look for the button in the main sidebar
            foreach (var child in SidebarPanel.Children)
            {
                // Buttons are matched by the string form of their Tag, and the first match wins.
                // If no sidebar button has that tag, nothing is switched and any queued files stay
                // pending.
                if (child is Button button && button.Tag?.ToString() == tabName)
                {
                    NavigationButton_Click(button, new RoutedEventArgs());
                    return;
                }
            }
        }

        /// <summary>
        /// Navigate to the Settings control and switch to the specified module (e.g. "Streaming").
        /// </summary>
        public void NavigateToSettingsModule(string moduleName)
        {
            // Only highlights the Settings button rather than running its click navigation. The
            // content is then navigated directly so the module can be selected after the
            // transition.
            foreach (var child in SidebarPanel.Children)
            {
                if (child is Button button && button.Tag?.ToString() == "Settings")
                {
                    SelectSidebarButton(button);
                    break;
                }
            }

            // Read before navigating because MainContent.Content changes during navigation. When
            // Settings is already showing, the conversion options button is already hidden and is
            // not faded again.
            bool isCurrentlyOnSettings = MainContent.Content is SettingsControl;

            // A new SettingsControl is built on every call, even when one is already displayed.
            SettingsControl settingsControl = new SettingsControl();
            NavigateContent(settingsControl, () =>
            {
                if (!isCurrentlyOnSettings)
                {
                    FadeConversionOptionsButton(false);
                }
                if (!string.IsNullOrEmpty(moduleName))
                {
                    settingsControl.NavigateToModule(moduleName);
                }
            });
        }
        
        // Method to handle file for auto-repair
        public void RouteFileToRepairTab(string filePath)
        {
        }

        // Method to get pending files for a tab
        public List<string> GetPendingFiles(string tabName)
        {
            // Taking the files removes the entry, so a second call for the same tab returns null
            // until more files are queued. Callers must handle null.
            if (_pendingFiles.TryGetValue(tabName, out var files))
            {
                // Clear the pending files for this tab
                _pendingFiles.Remove(tabName);
                return files;
            }
            return null;
        }

        /// <summary>
        /// Extracts archive files and routes their contents to appropriate tabs
        /// </summary>
        public async Task ExtractAndRouteArchivesAsync(List<string> archivePaths)
        {
            // Archives are extracted one after another. An exception from extraction propagates to
            // the caller before anything is queued.
            var allExtractedFiles = new List<string>();

            // Extract all archives
            foreach (var archivePath in archivePaths)
            {
                var extractedFiles = await ArchiveProcessor.ExtractToTempAsync(archivePath);
                allExtractedFiles.AddRange(extractedFiles);
            }

            // When nothing was extracted, there is no popup and no tab switch.
            if (allExtractedFiles.Count == 0)
                return;

            // Check license for free users
            try
            {
                // On a Free license, more than one extracted file shows the popup and queues
                // nothing. For example, one archive holding 3 images does this, while a single
                // extracted file goes through. A missing license manager or license lets routing
                // proceed. Any exception in this check ends the method without routing.
                var app = (App)System.Windows.Application.Current;
                var licenseManager = app.LicenseManager;
                if (licenseManager?.CurrentLicense != null)
                {
                    var licenseType = licenseManager.CurrentLicense.LicenseType;
                    if (licenseType == "Free" && allExtractedFiles.Count > 1)
                    {
                        // Show popup for free users
                        ShowMultiFileConversionPopup();
                        return; // Don't process files for free users
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently ignore
                return;
            }

            // Route extracted files to their respective tabs
            var routedFiles = FileTypeRouter.RouteFiles(allExtractedFiles.ToArray(), "");

            // Find the tab with the most files to switch to it
            string bestTabName = null;
            int maxFileCount = 0;

            // Every non-empty group is queued, and the view switches to the largest one. Because
            // the comparison is strict, a tie keeps the group enumerated first. For example, with
            // 3 images, 5 videos and 5 audio files, whichever of video or audio comes first wins.
            foreach (var kvp in routedFiles)
            {
                if (kvp.Value.Count > 0 && !string.IsNullOrEmpty(kvp.Key))
                {
                    QueueFilesForTab(kvp.Key, kvp.Value);
                    
                    if (kvp.Value.Count > maxFileCount)
                    {
                        maxFileCount = kvp.Value.Count;
                        bestTabName = kvp.Key;
                    }
                }
            }

            // Switch to the tab with the most files
            if (bestTabName != null)
            {
                SwitchToTab(bestTabName);
            }
        }
        
        // Show the multi-file conversion feature popup for free users
        private void ShowMultiFileConversionPopup()
        {
            try
            {
                // A modal window centered on the main window. Transparency lets the rounded border
                // show, and opacity stays 0 until Loaded.
                var popupWindow = new Window
                {
                    Owner = this,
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
                
                // Create outer container with padding for shadow space
                var outerContainer = new Grid
                {
                    Margin = new Thickness(20)
                };
                
                // Create animated border
                var border = new Utilities.AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (SolidColorBrush)System.Windows.Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (SolidColorBrush)System.Windows.Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };
                
                // Create content container
                var contentPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };
                
                // Message text
                var text = new System.Windows.Controls.TextBlock
                {
                    Text = T("Multi–file conversion is only available with Basic or Pro license."),
                    Foreground = (SolidColorBrush)System.Windows.Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center
                };
                contentPanel.Children.Add(text);
                
                // Button panel
                var buttonPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                
                // Close button
                var closeButton = new Button
                {
                    Content = T("Close"),
                    Style = (Style)System.Windows.Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                // Fades out over 150 ms and then closes, which makes ShowDialog return.
                closeButton.Click += (s, e) => 
                {
                    // Fade out animation before closing
                    var fadeAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(150)
                    };
                    fadeAnimation.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
                };
                
                // Upgrade button
                var upgradeButton = new Button
                {
                    Content = T("Upgrade"),
                    Style = (Style)System.Windows.Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                // Hands the popup and this window to CheckoutPurchaseLauncher, which takes over
                // closing the popup.
                upgradeButton.Click += (s, e) =>
                {
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(
                        popupWindow,
                        this,
                        "https://upgrade.example");
                };
                
                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                contentPanel.Children.Add(buttonPanel);
                
                border.Child = contentPanel;
                outerContainer.Children.Add(border);
                
                // Apply scale transform for animation
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                // The scale applies to the whole container, margin included, around its center,
                // from 0.9 up to 1.0 on Loaded.
                outerContainer.RenderTransform = scaleTransform;
                outerContainer.RenderTransformOrigin = new Point(0.5, 0.5);
                
                popupWindow.Content = outerContainer;

                // Animate in when window is loaded
                popupWindow.Loaded += (s, e) =>
                {
                    var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };

                    var scaleAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0.9,
                        To = 1.0,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };

                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeInAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };
                
                // ShowDialog blocks, so ExtractAndRouteArchivesAsync only returns after the popup
                // is dismissed.
                popupWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Silently ignore
            }
        }

        // Property for binding the sidebar width
        public double SidebarWidth
        {
            // Backed by a dependency property, so bindings see changes without PropertyChanged.
            get { return (double)GetValue(SidebarWidthProperty); }
            set { SetValue(SidebarWidthProperty, value); }
        }
        
        // Property for binding the sidebar extended state (for collapse/expand)
        public bool IsSidebarExtended
        {
            get { return _isSidebarExtended; }
            set
            {
                // Notifies only on a real change. ToggleSidebarIcon is also raised because its
                // value is computed from this property.
                if (_isSidebarExtended != value)
                {
                    _isSidebarExtended = value;
                    OnPropertyChanged(nameof(IsSidebarExtended));
                    OnPropertyChanged(nameof(ToggleSidebarIcon));
                }
            }
        }
        
        // Property for the sidebar toggle icon
        public string ToggleSidebarIcon => IsSidebarExtended ? "\uE76B" : "\uE76C";

        // Maps retired module names to their current tab, defaulting to Image Conversion
        private static string NormalizeNavigationModule(string module)
        {
            // For example, "CodeCreation" gives "Tools", and null or whitespace gives
            // "ImageConversion". Any other name, including unknown ones, comes back unchanged.
            switch (module)
            {
                case "MeasurementConversion":
                    return "Tools";
                case "CodeCreation":
                    return "Tools";
                default:
                    return string.IsNullOrWhiteSpace(module) ? "ImageConversion" : module;
            }
        }

        private static bool ShouldShowConversionOptionsButton(string module)
        {
            // Normalizing first lets retired names behave like their current tab. For example,
            // "MeasurementConversion" becomes "Tools", which gives false, while null becomes
            // "ImageConversion", which gives true.
            module = NormalizeNavigationModule(module);
            return module != "Settings" && module != "Tools";
        }
        
        // Animation flag
        private bool _isFirstLoad = true;
        
        // Animation handling - throttling and debouncing
        private DateTimeOffset _lastAnimationTime = DateTimeOffset.MinValue;
        private string _loadedWebTheme = string.Empty;
        private string _activeWebTheme = string.Empty;
        private string _pendingWebThemeKey = string.Empty;
        /// <summary>
        /// MinValue makes the time elapsed since this stamp very large before anything is first
        /// recorded.
        /// </summary>
        private DateTimeOffset _lastDynamicAccentApplied = DateTimeOffset.MinValue;
        private DateTimeOffset _lastWebThemePointerForward = DateTimeOffset.MinValue;
        
        // File routing
        private Dictionary<string, List<string>> _pendingFiles = new Dictionary<string, List<string>>();
        
        // Controls
        private int _ellipsisFrame = 3;
        /// <summary>
        /// Each tab control is created once with the window. The constructor chooses the restored
        /// tab from these same instances.
        /// </summary>
        private ImageConversionControl _imageConversionControl = new ImageConversionControl();
        private ModelConversionControl _modelConversionControl = new ModelConversionControl();
        private VideoConversionControl _videoConversionControl = new VideoConversionControl();
        private AudioConversionControl _audioConversionControl = new AudioConversionControl();
        private DocumentConversionControl _documentConversionControl = new DocumentConversionControl();
        private SubtitleConversionControl _subtitleConversionControl = new SubtitleConversionControl();
        private ArchiveConversionControl _archiveConversionControl = new ArchiveConversionControl();
        private eBookConversionControl _eBookConversionControl = new eBookConversionControl();
        private FontConversionControl _fontConversionControl = new FontConversionControl();
        
        private ToolsControl _toolsControl = new ToolsControl();
        
        // Track category for each button (fallback if Tag is lost)
        private readonly Dictionary<Button, SidebarCategory> _buttonCategoryMap = new Dictionary<Button, SidebarCategory>();
        private double _sidebarItemStride = -1;

        public MainWindow()
        {
            // The main window's default here is no resizing at all.
            InitializeComponent();
            ResizeMode = ResizeMode.NoResize; // Disable maximize/minimize buttons
            
            // Add handler for window unloaded to prevent memory leaks
            LocalizationManager.LanguageChanged += LocalizationManager_LanguageChanged;
            Unloaded += MainWindow_Unloaded;
            // The rounded clip is recomputed whenever the content root changes size.
            MainContentClipRoot.SizeChanged += (_, _) => UpdateRoundedWindowClip();
            
            // Initialize scale transform for animations
            _windowScaleTransform = new System.Windows.Media.ScaleTransform(1.0, 1.0);
            // The window-wide scale transform, centered, is what ResetAnimationState and the
            // minimize animation work on. ResetAnimationState runs right after and sets Opacity
            // back to 1.0 and the scale to 1.
            RenderTransform = _windowScaleTransform;
            RenderTransformOrigin = new Point(0.5, 0.5);
            Opacity = 0;
            
            // Force a reset of any existing transforms or opacity changes
            ResetAnimationState();
            
            // Handle window loading
            Loaded += MainWindow_Loaded;
            
            // Handle window content rendered to disable custom shadow layer
            ContentRendered += MainWindow_ContentRendered;
            
            // Visual feedback when focused/unfocused is handled by window styles
            Activated += MainWindow_Activated;
            Deactivated += MainWindow_Deactivated;
            
            // Makes this window the binding source, so XAML can bind to SidebarWidth,
            // IsSidebarExtended and ToggleSidebarIcon.
            DataContext = this;

            ApplySavedWindowSize();
            
            // Load default scale from settings on startup
            try
            {
                // Each settings block has its own try, so a failure in one keeps that feature at
                // its default without skipping the others.
                var scaleSettings = UserSettings.LoadSettings();
                ApplyApplicationScale(scaleSettings.ApplicationScale);
            }
            catch { }

            RefreshSidebarFromSettings();
            if (SidebarPanel != null)
            {
                SidebarPanel.SizeChanged += (s, e) => InvalidateSidebarItemStride();
            }
            if (SidebarScroll != null)
            {
                SidebarScroll.ScrollChanged += (s, e) => UpdateSidebarEdgeFade();
                SidebarScroll.SizeChanged += (s, e) => UpdateSidebarEdgeFade();
            }

            // Smooth inertial wheel on the sidebar stack
            try
            {
                var sidebarSettings = UserSettings.LoadSettings();
                ApplySidebarSmoothScroll(sidebarSettings.EffectiveSmoothScroll);
            }
            catch { }

            try
            {
                var appearanceSettings = UserSettings.LoadSettings();

                // Restore the last active tab
                string initialTab = NormalizeNavigationModule(appearanceSettings.LastActiveTab ?? "ImageConversion");
                // Unknown tab names fall back to the image control. If loading throws, the catch
                // shows the image control and leaves both Topmost and the options button
                // untouched.
                UserControl initialControl = initialTab switch
                {
                    "ImageConversion" => _imageConversionControl,
                    "ModelConversion" => _modelConversionControl,
                    "VideoConversion" => _videoConversionControl,
                    "AudioConversion" => _audioConversionControl,
                    "DocumentConversion" => _documentConversionControl,
                    "SubtitleConversion" => _subtitleConversionControl,
                    "ArchiveConversion" => _archiveConversionControl,
                    "eBookConversion" => _eBookConversionControl,
                    "FontConversion" => _fontConversionControl,
                    "Tools" => _toolsControl,
                    _ => _imageConversionControl
                };

                MainContent.Content = initialControl;
                FadeConversionOptionsButton(ShouldShowConversionOptionsButton(initialTab));
                
                // Restore the Always on Top state
                Topmost = appearanceSettings.AlwaysOnTop;
            }
            catch
            {
                // Default to Image Conversion if loading fails
                MainContent.Content = _imageConversionControl;
            }

            SizeChanged += MainWindow_SizeChanged;
            // Passing true for handledEventsToo means mouse moves still arrive when a child
            // control has already handled them.
            AddHandler(UIElement.PreviewMouseMoveEvent, new System.Windows.Input.MouseEventHandler(MainWindow_MouseMove), true);
            StateChanged += MainWindow_StateChanged;
            InitializeNotifyIcon();

            UpdateStatusTextMargin();
            // App.ThemeChanged is static, so these handlers would keep the window referenced until
            // MainWindow_Unloaded removes them. Each handler is also called once directly below so
            // the first frame matches the current theme.
            App.ThemeChanged += UpdateAnimatedBackground;
            App.ThemeChanged += HandleThemeChangedForPin;
            App.ThemeChanged += ApplyWindowBlurFromTheme;
            App.ThemeChanged += UpdateRoundedWindowClip;

            UpdateAnimatedBackground();
            // No animation at startup. The pin overlay simply takes the restored Topmost state.
            ApplyPinHighlightFromTheme(animate: false);
            UpdateRoundedWindowClip();
            ApplyWindowBlurFromTheme();
            RefreshWindowTitleFromLicense();
        }

        /// <summary>
        /// Reverses the constructor's subscriptions. RemoveHandler with a new delegate still works
        /// because delegates for the same method and target compare equal.
        /// </summary>
        private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe from events to prevent memory leaks
            LocalizationManager.LanguageChanged -= LocalizationManager_LanguageChanged;
            Unloaded -= MainWindow_Unloaded;
            ContentRendered -= MainWindow_ContentRendered;
            RemoveHandler(UIElement.PreviewMouseMoveEvent, new System.Windows.Input.MouseEventHandler(MainWindow_MouseMove));
            App.ThemeChanged -= UpdateAnimatedBackground;
            App.ThemeChanged -= HandleThemeChangedForPin;
            App.ThemeChanged -= ApplyWindowBlurFromTheme;
            App.ThemeChanged -= UpdateRoundedWindowClip;
            
            // Stop scroll and fade timers so no stray ticks occur after teardown.
            if (_scrollTimer != null)
            {
                // Each timer is stopped, unhooked and nulled so no tick runs after teardown, and a
                // second pass skips it.
                _scrollTimer.Stop();
                _scrollTimer.Tick -= ScrollTimer_Tick;
                _scrollTimer = null;
            }
            if (_fadeTimer != null)
            {
                _fadeTimer.Stop();
                _fadeTimer.Tick -= FadeTimer_Tick;
                _fadeTimer = null;
            }
            
            // Stop ellipsis animation
            StopEllipsisAnimation();
        }

        private void LocalizationManager_LanguageChanged()
        {
            // Invoke moves the title refresh onto the UI thread from whichever thread raised the
            // event.
            Dispatcher.Invoke(RefreshWindowTitleFromLicense);
        }

        /// <summary>
        /// Updates the system taskbar/Alt+Tab title from the current primary license so tier labels stay accurate after checkout tokens apply while the app is running.
        /// </summary>
        private void RefreshWindowTitleFromLicense()
        {
            try
            {
                // The hard cast throws if the current application is not App, and the catch then
                // shows the Free title. A missing license or an empty type name also counts as
                // "Free".
                var app = (App)System.Windows.Application.Current;
                string tier = app?.LicenseManager?.CurrentLicense?.LicenseType;
                if (string.IsNullOrWhiteSpace(tier))
                {
                    tier = "Free";
                }

                UpdateWindowTitle(tier);
            }
            catch
            {
                UpdateWindowTitle("Free");
            }
        }

        // Method to reset animation state completely
        private void ResetAnimationState()
        {
            // Clears the animation flags before the visual reset so later minimize or restore
            // logic starts clean.
            _isAnimating = false;
            _isMinimized = false;
            
            // Reset transform values
            _windowScaleTransform.ScaleX = 1.0;
            // Base values are set before the animations are removed. Once an animation is cleared
            // the property shows its base value, so this order leaves opacity 1.0 and scale 1 with
            // no snap to stale values.
            _windowScaleTransform.ScaleY = 1.0;
            
            // Reset opacity
            Opacity = 1.0;
            
            // ALWAYS remove any active animations
            BeginAnimation(UIElement.OpacityProperty, null);
            // BeginAnimation with null removes any running or held animation on that property.
            _windowScaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
            _windowScaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        }
    }
}
