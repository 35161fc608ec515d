/*
 * Part of the main window that runs the custom minimize and shutdown fades, shows and hides the
 * conversion options button by fading it and resizing its slot, steps through a guided tour of
 * popups, and hooks the native message loop once the window handle exists. The animation methods
 * read UserSettings on each call, skip straight to the end state when ReduceMotion is set, and use
 * AnimationSpeed to stretch or shorten each duration. The button animation and the tour each keep
 * their own fields to drop re-entrant calls and late completions: a target-visibility and
 * animating pair for the button, and a step index and transition flag for the tour.
 * _windowScaleTransform must already be assigned before any animation method runs, because each
 * one starts by clearing animations on it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using WpfApplication = System.Windows.Application;
using Selmelia.Utilities;
using Selmelia.Views;
using System.Windows.Interop;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Wpf;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Exception = System.Exception;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;

namespace Selmelia
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // Custom messages for system tray communication
        private const int WM_USER = 0x0400;
        /// <summary>
        /// Private message id in the WM_USER range, so it cannot clash with system messages; it
        /// works out to 0x0401.
        /// </summary>
        private const int WM_RESTORE_FROM_TRAY = WM_USER + 1;
        /// <summary>
        /// Looks up the localized template for the key and runs string.Format only when arguments
        /// are given, so with no arguments, as in T("Finish"), the translated text is returned
        /// unchanged even if it contains braces.
        /// </summary>
        private string T(string key, params object[] args)
        {
            var template = LocalizationManager.Instance.Translate(key);
            return args == null || args.Length == 0 ? template : string.Format(template, args);
        }

        #region Tour state & logic
        /// <summary>
        /// Rebuilt on each StartGuidedTour call; it holds the steps in display order and is indexed
        /// by _currentTourStepIndex.
        /// </summary>
        private List<GuidedTourStep> _guidedTourSteps;
        /// <summary>
        /// Ranges from 0 to _guidedTourSteps.Count; the value Count means the tour is over and
        /// sends ShowNextTourStep into its completion branch.
        /// </summary>
        private int _currentTourStepIndex = 0;
        private Window _currentTourWindow = null; // Track the current tour window
        /// <summary>
        /// Set for the whole of ShowNextTourStep, so a second call that arrives while the previous
        /// popup is still being closed returns at once.
        /// </summary>
        private bool _isTourTransitioning = false; // Add a flag to prevent control clicks during transition

        // Track custom window scale transform
        private System.Windows.Media.ScaleTransform _windowScaleTransform;

        // Store the window handle for resizing logic
        private IntPtr _windowHandle;
        #endregion

        // Native Win32 resize constants
        private const int WM_NCHITTEST = 0x0084;
        /// <summary>
        /// Hit-test codes a WM_NCHITTEST handler can return to tell Windows which edge or corner is
        /// under the cursor, which makes that border act as a native resize handle.
        /// </summary>
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;
        /// <summary>
        /// System command ids carried in the wParam of WM_SYSCOMMAND, which is how restore and
        /// minimize requests arrive.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_RESTORE = 0xF120;
        private const int SC_MINIMIZE = 0xF020;

        /// <summary>
        /// The native handle exists only once the source is initialized, so this is the earliest
        /// point where the message hook can be attached.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Get the window handle
            _windowHandle = new WindowInteropHelper(this).Handle;

            // Hook into Windows messages for resizing
            HwndSource source = HwndSource.FromHwnd(_windowHandle);
            // From here on, WndProc sees each message sent to this window's handle before WPF
            // handles it.
            source.AddHook(WndProc);
        }

        #region Window animation state

        // Prevent multiple animations from stacking (debouncing)
        private bool _isAnimating = false;
        private const int ANIMATION_COOLDOWN_MS = 400; // 0.4 seconds cooldown

        #endregion

        #region Window animations for open/close/open

        private bool _webThemeInitializing;
        private CoreWebView2Environment _webThemeEnvironment;
        private bool _webThemeHostMappingConfigured;
        private bool _webThemePageLoaded;
        private bool _webThemeNavigationPending;
        private bool _webThemeMessageHandlerAttached;

        // Performs the custom minimize animation with debouncing to prevent rapid clicks
        private void PerformMinimizeAnimation()
        {
            // Debounce: a second minimize request while the fade is still running is dropped
            // instead of restarting the animation.
            if (_isAnimating) return;

            _isAnimating = true;
            // Marked as minimized before the fade starts, so the flag is already true during the
            // fade and is not tied to the final state change.
            _isMinimized = true;

            // Stop any running animations so handoff chains cleanly
            this.BeginAnimation(UIElement.OpacityProperty, null);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            // Settings are reloaded on every call, so a change to ReduceMotion or AnimationSpeed
            // applies to the next animation without a restart.
            var settings = UserSettings.LoadSettings();
            bool reduceMotion = settings.ReduceMotion;
            // AnimationSpeed multiplies the durations, so larger values are slower. For example,
            // 2.0 gives 180 × 2 = 360 ms, and any value outside the open range 0 to 10, such as 0
            // or 12, falls back to 1.0, which gives 180 ms.
            double speed = settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10 ? settings.AnimationSpeed : 1.0;

            // Reduced motion skips the animation: the window becomes invisible and is minimized at
            // once, and the guard flag is cleared right away because no Completed event will
            // follow.
            if (reduceMotion)
            {
                this.Opacity = 0;
                WindowState = WindowState.Minimized;
                _isAnimating = false;
                return;
            }

            var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(180 * speed))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // Scales down to 80% over the same time as the fade, so the shrink and the fade end
            // together.
            var scaleDown = new DoubleAnimation(1.0, 0.8, TimeSpan.FromMilliseconds(180 * speed))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // Only the opacity animation's Completed event drives the state change, which is safe
            // because both animations share the same duration.
            fadeOut.Completed += (s, e) =>
            {
                // Call WindowState.Minimized after animation completes
                _isAnimating = false;
                // Animations hold their end values by default, so the window stays at opacity 0
                // and scale 0.8 after minimizing, and the restore path has to bring both back.
                WindowState = WindowState.Minimized;
            };

            this.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown);
        }

        // Fades the window out before shutdown
        public void FadeOutForShutdown(Action onComplete)
        {
            // Stop any running animations so handoff chains cleanly
            this.BeginAnimation(UIElement.OpacityProperty, null);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            // There is no _isAnimating guard here, so a shutdown fade replaces a minimize fade
            // that is still running instead of waiting for it.
            var settings = UserSettings.LoadSettings();
            bool reduceMotion = settings.ReduceMotion;
            double speed = settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10 ? settings.AnimationSpeed : 1.0;

            if (reduceMotion)
            {
                this.Opacity = 0;
                // With reduced motion the callback runs synchronously, before this method returns.
                onComplete?.Invoke();
                return;
            }

            var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(250 * speed))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // The scale goes only to 95% over 250 ms, a gentler shrink than the 80% used by
            // minimize.
            var scaleDown = new DoubleAnimation(1.0, 0.95, TimeSpan.FromMilliseconds(250 * speed))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            fadeOut.Completed += (s, e) =>
            {
                onComplete?.Invoke();
            };

            this.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown);
        }

        // Animate the visibility of the Conversion Options button
        public void FadeConversionOptionsButton(bool show)
        {
            // Return early if already animating towards the same state
            if (_conversionOptionsButtonTargetVisible == show && _conversionOptionsButtonAnimating)
                return;

            // Speed is limited to the same 0 to 10 range as the window animations. The opacity
            // fade uses 300 × speed ms and the slot resize uses 220 × speed ms, so at speed 1.5
            // they take 450 ms and 330 ms.
            var settings  = UserSettings.LoadSettings();
            bool reduceMotion = settings.ReduceMotion;
            double speed = settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10 ? settings.AnimationSpeed : 1.0;
            double fadeMilliseconds = 300 * speed;
            double slotMilliseconds = ConversionOptionsSlotAnimationMilliseconds * speed;
            double expandedSlotWidth = GetConversionOptionsExpandedSlotWidth();
            double currentSlotWidth = GetCurrentConversionOptionsSlotWidth(expandedSlotWidth);
            // The button counts as fully shown only when it is visible, at opacity 0.99 or more,
            // and its slot is within 0.5 px of the expanded width. Any in-between state goes
            // through the animated path.
            bool currentlyVisible = btnConversionOptions.Visibility == Visibility.Visible && btnConversionOptions.Opacity >= 0.99 && Math.Abs(currentSlotWidth - expandedSlotWidth) < 0.5;
            // The hidden test mirrors the shown test against the collapsed spacer width of 2 px,
            // so a slot at 2.3 px with opacity 0 and the button collapsed counts as hidden.
            bool currentlyHidden = btnConversionOptions.Visibility != Visibility.Visible && btnConversionOptions.Opacity <= 0.01 && Math.Abs(currentSlotWidth - ConversionOptionsCollapsedSpacerWidth) < 0.5;

            // Records the latest request before any animation starts. The Completed handlers
            // compare against this value, so a fade that finishes after the direction has been
            // reversed does not apply its own end state.
            _conversionOptionsButtonTargetVisible = show;
            // Removes any running width animation so the slot's local Width can be set directly.
            // The current width was already captured above.
            ConversionOptionsSlot.BeginAnimation(FrameworkElement.WidthProperty, null);

            if (show)
            {
                // Already fully shown, so the end state is reapplied with no animation.
                if (currentlyVisible)
                {
                    ConversionOptionsSlot.Width = expandedSlotWidth;
                    btnConversionOptions.Visibility = Visibility.Visible;
                    btnConversionOptions.Opacity = 1;
                    btnConversionOptions.IsHitTestVisible = true;
                    return;
                }

                btnConversionOptions.BeginAnimation(UIElement.OpacityProperty, null);
                // The slot grows from its current width but never from below the 2 px collapsed
                // spacer.
                ConversionOptionsSlot.Width = Math.Max(ConversionOptionsCollapsedSpacerWidth, currentSlotWidth);
                btnConversionOptions.Visibility = Visibility.Visible;
                // Made visible and clickable at the start of the fade-in, so the button can be
                // clicked while it is still appearing.
                btnConversionOptions.IsHitTestVisible = true;

                if (reduceMotion)
                {
                    _conversionOptionsButtonAnimating = false;
                    ConversionOptionsSlot.Width = expandedSlotWidth;
                    btnConversionOptions.Opacity = 1;
                    return;
                }

                var fadeInAnimation = new DoubleAnimation(btnConversionOptions.Opacity, 1, TimeSpan.FromMilliseconds(fadeMilliseconds))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                _conversionOptionsButtonAnimating = true;
                fadeInAnimation.Completed += (_, _) =>
                {
                    _conversionOptionsButtonAnimating = false;
                    // Applies the end state only if no hide request arrived during the fade;
                    // otherwise the hide path owns the button's state.
                    if (_conversionOptionsButtonTargetVisible == true)
                    {
                        ConversionOptionsSlot.Width = expandedSlotWidth;
                        btnConversionOptions.Visibility = Visibility.Visible;
                        btnConversionOptions.Opacity = 1;
                        btnConversionOptions.IsHitTestVisible = true;
                    }
                };

                // The slot animation starts from the width just set above, so reversing a
                // half-finished collapse continues from where the slot is instead of jumping.
                var growAnimation = new DoubleAnimation(ConversionOptionsSlot.Width, expandedSlotWidth, TimeSpan.FromMilliseconds(slotMilliseconds))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                btnConversionOptions.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
                ConversionOptionsSlot.BeginAnimation(FrameworkElement.WidthProperty, growAnimation);
            }
            else
            {
                if (currentlyHidden)
                {
                    ConversionOptionsSlot.Width = ConversionOptionsCollapsedSpacerWidth;
                    btnConversionOptions.Visibility = Visibility.Collapsed;
                    btnConversionOptions.Opacity = 0;
                    btnConversionOptions.IsHitTestVisible = false;
                    return;
                }

                btnConversionOptions.BeginAnimation(UIElement.OpacityProperty, null);
                ConversionOptionsSlot.Width = currentSlotWidth;
                // Clicks are turned off as soon as hiding starts, so a fading button cannot be
                // clicked.
                btnConversionOptions.IsHitTestVisible = false;

                if (reduceMotion)
                {
                    _conversionOptionsButtonAnimating = false;
                    ConversionOptionsSlot.Width = ConversionOptionsCollapsedSpacerWidth;
                    btnConversionOptions.Opacity = 0;
                    btnConversionOptions.Visibility = Visibility.Collapsed;
                    return;
                }

                var fadeOutAnimation = new DoubleAnimation(btnConversionOptions.Opacity, 0, TimeSpan.FromMilliseconds(fadeMilliseconds))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                _conversionOptionsButtonAnimating = true;
                fadeOutAnimation.Completed += (_, _) =>
                {
                    _conversionOptionsButtonAnimating = false;
                    // Collapses the button only if no show request arrived during the fade-out.
                    if (_conversionOptionsButtonTargetVisible == false)
                    {
                        ConversionOptionsSlot.Width = ConversionOptionsCollapsedSpacerWidth;
                        btnConversionOptions.Visibility = Visibility.Collapsed;
                        btnConversionOptions.Opacity = 0;
                        btnConversionOptions.IsHitTestVisible = false;
                    }
                };

                // The shrink eases in and out, unlike the grow, which only eases out. Both take
                // the slot animation duration.
                var shrinkAnimation = new DoubleAnimation(ConversionOptionsSlot.Width, ConversionOptionsCollapsedSpacerWidth, TimeSpan.FromMilliseconds(slotMilliseconds))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };

                btnConversionOptions.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
                ConversionOptionsSlot.BeginAnimation(FrameworkElement.WidthProperty, shrinkAnimation);
            }
        }

        /// <summary>
        /// The result is cached after the first successful lookup. It prefers the cached value,
        /// then the slot's laid-out width, then the button's desired size measured with no size
        /// limit, and falls back to 28 px when the measurement is not wider than the spacer. For
        /// example, before layout the ActualWidth is 0, so a measured width of 32 is cached and
        /// returned.
        /// </summary>
        private double GetConversionOptionsExpandedSlotWidth()
        {
            // A pattern test on the nullable, so it is false while nothing is cached and also when
            // the cached value is 2 px or less.
            if (_conversionOptionsExpandedSlotWidth is > ConversionOptionsCollapsedSpacerWidth)
                return _conversionOptionsExpandedSlotWidth.Value;

            if (ConversionOptionsSlot.ActualWidth > ConversionOptionsCollapsedSpacerWidth)
            {
                _conversionOptionsExpandedSlotWidth = ConversionOptionsSlot.ActualWidth;
                return _conversionOptionsExpandedSlotWidth.Value;
            }

            btnConversionOptions.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double measured = btnConversionOptions.DesiredSize.Width;
            if (measured <= ConversionOptionsCollapsedSpacerWidth)
                measured = 28;

            _conversionOptionsExpandedSlotWidth = measured;
            return measured;
        }

        /// <summary>
        /// An explicit Width wins, since NaN means Auto. Otherwise the laid-out width is used if
        /// layout has run, and before the first layout the expanded width is assumed.
        /// </summary>
        private double GetCurrentConversionOptionsSlotWidth(double expandedSlotWidth)
        {
            if (!double.IsNaN(ConversionOptionsSlot.Width))
                return ConversionOptionsSlot.Width;

            if (ConversionOptionsSlot.ActualWidth > 0)
                return ConversionOptionsSlot.ActualWidth;

            return expandedSlotWidth;
        }

        // Restore Application Title Margin to default position
        private void RestoreApplicationTitleMargin()
        {
            // Slide back to original position
            var slideAnimation = new System.Windows.Media.Animation.ThicknessAnimation
            {
                From = ApplicationTitle.Margin,
                To = new Thickness(10, 0, 9, 0),
                Duration = TimeSpan.FromMilliseconds(300)
            };
            ApplicationTitle.BeginAnimation(FrameworkElement.MarginProperty, slideAnimation);
        }

        #endregion

        #region Guided tour

        // Builds the list of tour steps and shows the first one
        private void StartGuidedTour()
        {
            // Falls back to the whole sidebar panel when it has no Button children, so the steps
            // that use sidebarTarget always have an anchor.
            var firstSidebarButton = SidebarPanel.Children.OfType<Button>().FirstOrDefault();
            UIElement sidebarTarget = firstSidebarButton != null ? firstSidebarButton : SidebarPanel;

            // Nine steps. Several of them share sidebarTarget and differ only in their offsets,
            // which are passed unchanged to ShowGuidedTourWindow.
            _guidedTourSteps = new List<GuidedTourStep>
            {
                new GuidedTourStep
                {
                    Target = btnConversionOptions,
                    Message = T("Click this button to view conversion options for each tab."),
                    HorizontalOffset = 0,
                    VerticalOffset = -65,
                    Placement = PlacementMode.Center
                },
                new GuidedTourStep
                {
                    Target = btnHistory,
                    Message = T("Click this button to access conversion history."),
                    HorizontalOffset = 0,
                    VerticalOffset = -65,
                    Placement = PlacementMode.Center
                },
                new GuidedTourStep
                {
                    Target = btnPin,
                    Message = T("Click this button to make the application stay on top of everything."),
                    HorizontalOffset = 0,
                    VerticalOffset = -65,
                    Placement = PlacementMode.Center
                },
                new GuidedTourStep
                {
                    Target = sidebarTarget,
                    Message = T("Click this button for enhancements."),
                    HorizontalOffset = 316,
                    VerticalOffset = -55,
                    Placement = PlacementMode.Center
                },
                new GuidedTourStep
                {
                    Target = sidebarTarget,
                    Message = T("Click the icons to go to different tabs."),
                    HorizontalOffset = 0,
                    VerticalOffset = 0,
                    Placement = PlacementMode.Center
                },
                new GuidedTourStep
                {
                    Target = SidebarScroll,
                    Message = T("Scroll down in the sidebar to see more conversion categories."),
                    HorizontalOffset = 0,
                    VerticalOffset = -150,
                    Placement = PlacementMode.Center
                },
                new GuidedTourStep
                {
                    Target = sidebarTarget,
                    Message = T("Drag and drop any file formats to automatically be brought to the correct tab."),
                    HorizontalOffset = 315,
                    VerticalOffset = 50,
                    Placement = PlacementMode.Center
                },
                new GuidedTourStep
                {
                    Target = sidebarTarget,
                    Message = T("Right click the Preview box to remove the file."),
                    HorizontalOffset = 315,
                    VerticalOffset = 50,
                    Placement = PlacementMode.Center
                },
                new GuidedTourStep
                {
                    Target = btnSupport,
                    Message = T("If you have any questions, send a message."),
                    HorizontalOffset = 0,
                    VerticalOffset = -65,
                    Placement = PlacementMode.Center
                }
            };

            // Resetting the index lets a repeated tour start again from the first step.
            _currentTourStepIndex = 0;
            ShowNextTourStep();
        }

        // Closes the current tour window and shows the step at the current index
        private async void ShowNextTourStep()
        {
            // A call made while the previous popup is still closing is ignored, not queued.
            if (_isTourTransitioning) return;

            _isTourTransitioning = true;
            try
            {
                // The old popup is closed before the index is checked, so the finished and skipped
                // paths also leave no window open.
                await CloseCurrentTourWindowAsync();

                // Reached both after the last step's button and through Skip, so skipping also
                // records the tour as completed.
                if (_currentTourStepIndex >= _guidedTourSteps.Count)
                {
                    var completedSettings = UserSettings.LoadSettings();
                    completedSettings.GuidedTourCompleted = true;
                    UserSettings.SaveSettings(completedSettings);
                    return;
                }

                var step = _guidedTourSteps[_currentTourStepIndex];

                // Showing the scroll step counts as having shown the sidebar scroll hint, and
                // settings are saved only the first time this happens.
                if (SidebarScroll != null && step.Target == SidebarScroll)
                {
                    var scrollSettings = UserSettings.LoadSettings();
                    if (!scrollSettings.SidebarScrollHintShown)
                    {
                        scrollSettings.SidebarScrollHintShown = true;
                        UserSettings.SaveSettings(scrollSettings);
                    }
                }

                var popup = new GuidedTourPopup();
                popup.MessageTextBlock.Text = step.Message;

                // The last step relabels the Next button; its click still goes through
                // NextClicked, which moves the index to Count and ends the tour.
                if (_currentTourStepIndex == _guidedTourSteps.Count - 1)
                {
                    popup.NextButton.Content = T("Finish");
                }

                // The same button acts as Skip on the first step and as Previous on the later
                // ones, and the Tag records which role it has.
                if (_currentTourStepIndex > 0)
                {
                    popup.SkipButton.Content = T("Previous");
                    popup.SkipButton.Tag = "Previous";
                }
                else
                {
                    popup.SkipButton.Content = T("Skip");
                    popup.SkipButton.Tag = "Skip";
                }

                popup.NextClicked += (s, e) =>
                {
                    // By the time the user clicks, this call has finished and its finally block
                    // has cleared the transition flag, so the recursive call is not rejected.
                    _currentTourStepIndex++;
                    ShowNextTourStep();
                };

                popup.SkipClicked += (s, e) =>
                {
                    // Jumping the index to Count reuses the completion branch instead of adding a
                    // separate skip path.
                    _currentTourStepIndex = _guidedTourSteps.Count;
                    ShowNextTourStep();
                };

                popup.PreviousClicked += (s, e) =>
                {
                    // Guards the first step so the index cannot become negative.
                    if (_currentTourStepIndex > 0)
                    {
                        _currentTourStepIndex--;
                        ShowNextTourStep();
                    }
                };

                // Kept so the next call can close this popup before it shows another one.
                _currentTourWindow = ShowGuidedTourWindow(popup, step.Target, step.HorizontalOffset, step.VerticalOffset, step.Placement);
            }
            finally
            {
                // Runs even after the completion return or an exception, so the tour cannot be
                // left locked.
                _isTourTransitioning = false;
            }
        }

        #endregion

        /// <summary>
        /// Set to true by the minimize animation as soon as it starts.
        /// </summary>
        private bool _isMinimized = false;

        private const double CompactWindowWidth = 410;
        private const double CompactWindowHeight = 360;
        /// <summary>
        /// Width the slot keeps while the button is hidden; the visible and hidden tests compare
        /// widths against it within 0.5 px.
        /// </summary>
        private const double ConversionOptionsCollapsedSpacerWidth = 2;
        private const double ConversionOptionsSlotAnimationMilliseconds = 220;
        /// <summary>
        /// Null until GetConversionOptionsExpandedSlotWidth first finds a width wider than the
        /// spacer.
        /// </summary>
        private double? _conversionOptionsExpandedSlotWidth;

        private NotifyIcon _notifyIcon;
        private DispatcherTimer _fadeTimer;
        private DispatcherTimer _scrollTimer;
        private DispatcherTimer _ellipsisTimer;
        private string _progressMessageTemplate;

        private bool _isSidebarExtended = true;
        private bool _isNavigatingTransition = false;
        private UserControl _pendingNavigationTarget;
        private Action _pendingNavigationCallback;
        private Button _selectedNavButton;
        /// <summary>
        /// Null before the first FadeConversionOptionsButton call, so the early-return check cannot
        /// match on that call.
        /// </summary>
        private bool? _conversionOptionsButtonTargetVisible;
        /// <summary>
        /// True only while a fade of the conversion options button is running; it is cleared by the
        /// fade's Completed handler or by the reduced-motion path.
        /// </summary>
        private bool _conversionOptionsButtonAnimating;
        private const double SidebarEdgeFadeSize = 22;
        private bool _statusRenderHooked;
        private UpdateNotificationBanner _updateNotificationBanner;
        private Button _activeHighlightButton;
        private const double DefaultSidebarStride = 56;
        

        private System.Windows.Point _dragStartPoint;

        // Window activation message constants
        private const int WM_ACTIVATE = 0x0006;
        /// <summary>
        /// Values found in the low word of WM_ACTIVATE's wParam, telling activation by a click
        /// apart from other activation.
        /// </summary>
        private const int WA_ACTIVE = 1;
        private const int WA_CLICKACTIVE = 2; 
    }
}
