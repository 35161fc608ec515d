using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Smooth scroll behavior for ScrollViewers.
    /// Uses the attached property pattern for easy integration.
    /// </summary>
    public static class SmoothScrollBehavior
    {
        // === CONFIGURATION (hardcoded values) ===

        /// <summary>
        /// Bitmap caching option. Disabled by default.
        /// Enable only after testing for performance issues.
        /// </summary>
        public static bool IsBitmapCachingEnabled { get; set; } = false;

        private static readonly BitmapCache _bitmapCache = new BitmapCache
        {
            EnableClearType = false,
            SnapsToDevicePixels = false,
            RenderAtScale = 1.0
        };

        /// <summary>
        /// Maximum number of frames per second.
        /// 0 = unlimited.
        /// Default: 0.
        /// </summary>
        public static int FpsLimit { get; set; } = 0; // 0 = unlimited


        /// <summary>
        /// Monitor refresh rate (detected by DetectMonitorRefreshRate).
        /// Stays at 60Hz if detection fails.
        /// </summary>
        public static int MonitorRefreshRate { get; private set; } = 60;

        /// <summary>
        /// Detects monitor refresh rate.
        /// </summary>
        public static void DetectMonitorRefreshRate()
        {
            try
            {
                DEVMODE devMode = new DEVMODE();
                devMode.dmSize = (short)System.Runtime.InteropServices.Marshal.SizeOf(devMode);
                // A mode number of -1 asks for the current settings of the display the null device
                // name selects. dmSize must be set first so the API knows the struct size.
                if (EnumDisplaySettings(null, -1, ref devMode)) // ENUM_CURRENT_SETTINGS
                {
                    MonitorRefreshRate = devMode.dmDisplayFrequency;
                    // Some drivers report 0 or 1 for "hardware default". Only values of 0 or below
                    // fall back to 60, so 1 is kept as it is.
                    if (MonitorRefreshRate <= 0)
                        MonitorRefreshRate = 60; // Return to 60Hz if not detected
                }
            }
            catch
            {
                MonitorRefreshRate = 60; // 60Hz on error
            }
        }

        // Win32 API
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnumDisplaySettings")]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// The field order and sizes must match the native ANSI DEVMODE up to dmDisplayFrequency.
        /// Moving or resizing any field shifts the frequency read on line 84.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct DEVMODE
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
        }

        // === GLOBAL CONTROL (default: disabled) ===
        private static bool _isGloballyEnabled = false;

        /// <summary>
        /// Global smooth scroll toggle. Default: false.
        /// </summary>
        public static bool IsGloballyEnabled
        {
            get => _isGloballyEnabled;
            set
            {
                // This only acts on a real change, so setting the same value again never re-hooks
                // or wipes the enabled list.
                if (_isGloballyEnabled != value)
                {
                    _isGloballyEnabled = value;
                    if (value)
                    {
                        // Hook ScrollViewer load events
                        HookPopupEvents();
                    }
                    else
                    {
                        // Disabling also removes the handlers from all enabled ScrollViewers.
                        UnhookPopupEvents();
                        // The class handler cannot be removed, so the per-viewer handlers have to
                        // be detached here. Otherwise viewers already enabled would keep
                        // animating.
                        DisableAllScrollViewers();
                    }
                }
            }
        }

        /// <summary>
        /// Removes smooth scroll from all active ScrollViewers and stops animations.
        /// </summary>
        private static void DisableAllScrollViewers()
        {
            // The handlers are detached while the lock is held, and the list is cleared only
            // afterwards. A dead weak reference is skipped, because its viewer no longer exists to
            // hold handlers.
            lock (_lock)
            {
                foreach (var weakRef in _enabledScrollViewers)
                {
                    if (weakRef.TryGetTarget(out var sv))
                    {
                        sv.PreviewMouseWheel -= ScrollViewer_PreviewMouseWheel;
                        sv.PreviewMouseDown -= ScrollViewer_PreviewMouseDown;
                        sv.PreviewKeyDown -= ScrollViewer_PreviewKeyDown;
                        sv.ScrollChanged -= ScrollViewer_ScrollChanged;
                        sv.Unloaded -= ScrollViewer_Unloaded;

                        // Also clear the state
                        SetScrollState(sv, null);
                    }
                }
                // The animating list is cleared as well. The Rendering hook stays attached until
                // OnRendering next runs, finds the list empty and removes it.
                _enabledScrollViewers.Clear();
                _animatingScrollers.Clear();
            }
        }

        #region Attached Properties

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static readonly DependencyProperty SmoothnessProperty =
            DependencyProperty.RegisterAttached(
                "Smoothness",
                typeof(double),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(DefaultSmoothness));

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        public static double GetSmoothness(DependencyObject obj) => (double)obj.GetValue(SmoothnessProperty);
        public static void SetSmoothness(DependencyObject obj, double value) => obj.SetValue(SmoothnessProperty, value);

        #endregion

        #region Configuration

        /// <summary>
        /// Base smoothness factor. Lower values (0.05-0.15) = smoother/slower, higher (0.2-0.4) = faster.
        /// </summary>
        private const double DefaultSmoothness = 0.1;

        /// <summary>
        /// Threshold below which we should consider the animation complete.
        /// </summary>
        private const double VelocityThreshold = 0.5;

        /// <summary>
        /// Distance from target below which we snap to target.
        /// </summary>
        private const double SnapThreshold = 0.5;

        /// <summary>
        /// Multiplier for wheel delta input.
        /// </summary>
        private const double ScrollMultiplier = 0.5;

        /// <summary>
        /// Maximum velocity cap to avoid runaway inertia after rapid repeated wheel ticks.
        /// </summary>
        private const double MaxVelocity = 1200;

        #endregion

        #region Internal State

        private class SmoothScrollState
        {
            public double TargetOffset { get; set; }
            public double CurrentVelocity { get; set; }
            public bool IsAnimating { get; set; }
            public TimeSpan LastRenderTime { get; set; }
            public bool HasRenderBaseline { get; set; }
            public WeakReference<ScrollViewer> ScrollViewerRef { get; set; } = null!;
        }

        /// <summary>
        /// This flag records the popup check from load time. It is stored on the viewer and never
        /// read back in this class.
        /// </summary>
        private static readonly DependencyProperty IsPopupScrollViewerProperty =
            DependencyProperty.RegisterAttached(
                "IsPopupScrollViewer",
                typeof(bool),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(false));

        private static readonly DependencyProperty ScrollStateProperty =
            DependencyProperty.RegisterAttached(
                "ScrollState",
                typeof(SmoothScrollState),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(null));

        /// <summary>
        /// This list is touched only under _lock. OnRendering walks it backwards so that RemoveAt
        /// during the walk does not skip entries.
        /// </summary>
        private static readonly List<ScrollViewer> _animatingScrollers = new List<ScrollViewer>();
        private static bool _isRenderingHooked = false;
        private static readonly object _lock = new object();

        // Tracks the ScrollViewers that have smooth scroll enabled.
        private static readonly List<WeakReference<ScrollViewer>> _enabledScrollViewers = new List<WeakReference<ScrollViewer>>();
        private static bool _popupHooksRegistered = false;

        private static bool GetIsPopupScrollViewer(DependencyObject obj) => (bool)obj.GetValue(IsPopupScrollViewerProperty);
        private static void SetIsPopupScrollViewer(DependencyObject obj, bool value) => obj.SetValue(IsPopupScrollViewerProperty, value);
        private static SmoothScrollState? GetScrollState(DependencyObject obj) => (SmoothScrollState?)obj.GetValue(ScrollStateProperty);
        private static void SetScrollState(DependencyObject obj, SmoothScrollState? value) => obj.SetValue(ScrollStateProperty, value);

        /// <summary>
        /// Pop-up filtering: Prevents smoothing from being applied if the ScrollViewer was created within a pop-up.
        /// </summary>
        private static void HookPopupEvents()
        {
            // Class handlers can't be unregistered, so registering twice would make
            // OnScrollViewerLoaded run twice for each load.
            if (_popupHooksRegistered) return;
            _popupHooksRegistered = true;

            // An event that works for all ScrollViewers (including the popup)
            EventManager.RegisterClassHandler(typeof(ScrollViewer), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnScrollViewerLoaded));
        }

        private static void UnhookPopupEvents()
        {
            // EventManager.RegisterClassHandler cannot be removed, but it is checked via the _isGloballyEnabled flag when it fires.
        }

        /// <summary>
        /// Called when a new ScrollViewer is formed. Determines if it is located inside a pop-up.
        /// </summary>
        private static void OnScrollViewerLoaded(object sender, RoutedEventArgs e)
        {
            // The class handler outlives a global disable, so this flag is the only thing that
            // turns it off.
            if (!_isGloballyEnabled) return;

            var sv = sender as ScrollViewer;
            if (sv == null) return;

            // If a smooth scroll state has already been created, exit.
            if (GetScrollState(sv) != null) return;

            // Popup filtering: Check the visual tree up to Popup.
            bool isInPopup = IsScrollViewerInsidePopup(sv);

            SetIsPopupScrollViewer(sv, isInPopup);

            if (isInPopup)
            {
                // Invisible to smooth scrolling
                return;
            }

            // Normal ScrollViewer - apply smooth scroll
            EnableSmoothScroll(sv);
        }

        /// <summary>
        /// Checks if the ScrollViewer is in a Popup using Visual and Logical tree criteria.
        /// </summary>
        private static bool IsScrollViewerInsidePopup(ScrollViewer scrollViewer)
        {
            // 1. Visual Tree Check
            DependencyObject? parent = scrollViewer;
            while (parent != null)
            {
                if (parent is Popup)
                    return true;

                // Content container for Popup in WPF
                if (parent.GetType().Name == "PopupRoot")
                    return true;

                parent = VisualTreeHelper.GetParent(parent);
            }

            // 2. Logical Tree Check
            parent = scrollViewer;
            while (parent != null)
            {
                if (parent is Popup)
                    return true;

                if (parent.GetType().Name == "PopupRoot")
                    return true;

                parent = LogicalTreeHelper.GetParent(parent);
            }

            return false;
        }

        /// <summary>
        /// Finds all child elements of the specified type in the visual tree.
        /// </summary>
        private static List<T> FindAllVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
        {
            var results = new List<T>();
            if (parent == null) return results;

            // This is a breadth-first walk, so nested ScrollViewers are also collected, each after
            // its ancestors.
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(parent);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current is T typedChild)
                {
                    results.Add(typedChild);
                }

                int childCount = VisualTreeHelper.GetChildrenCount(current);
                for (int i = 0; i < childCount; i++)
                {
                    queue.Enqueue(VisualTreeHelper.GetChild(current, i));
                }
            }

            return results;
        }

        // === API METHODS ===

        /// <summary>
        /// Sets IsEnabled for all ScrollViewers in the tree.
        /// </summary>
        public static void SetIsEnabledForTree(DependencyObject root, bool enabled)
        {
            if (root == null) return;

            var scrollViewers = FindAllVisualChildren<ScrollViewer>(root);
            foreach (var sv in scrollViewers)
            {
                // Pop-up contents cannot be affected by the global smooth scroll. Therefore, skip them.
                if (IsScrollViewerInsidePopup(sv))
                    continue;

                if (!enabled)
                {
                    SetIsEnabled(sv, false);
                }
                else
                {
                    // If IsEnabled is set but the state was cleared, reset it and apply it again.
                    if (GetIsEnabled(sv) && GetScrollState(sv) == null)
                    {
                        SetIsEnabled(sv, false);
                    }
                    SetIsEnabled(sv, true);
                }
            }
        }

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer scrollViewer) return;

            bool isEnabled = (bool)e.NewValue;

            // Automatically enabled when ScrollViewer is enabled using IsEnabled
            if (isEnabled && !_isGloballyEnabled)
            {
                // Enabling any single viewer turns on global mode. From then on, every
                // ScrollViewer that loads outside a popup gets smoothing too.
                IsGloballyEnabled = true;
            }

            if (isEnabled)
            {
                EnableSmoothScroll(scrollViewer);
            }
            else
            {
                DisableSmoothScroll(scrollViewer);
            }
        }

        private static void EnableSmoothScroll(ScrollViewer scrollViewer)
        {

            // The target starts at the current offset, so the first wheel tick moves relative to
            // where the view already is.
            var state = new SmoothScrollState
            {
                TargetOffset = scrollViewer.VerticalOffset,
                CurrentVelocity = 0,
                IsAnimating = false,
                HasRenderBaseline = false,
                ScrollViewerRef = new WeakReference<ScrollViewer>(scrollViewer)
            };

            SetScrollState(scrollViewer, state);

            // Mouse wheel event
            scrollViewer.PreviewMouseWheel += ScrollViewer_PreviewMouseWheel;
            // EnableSmoothScroll does not check for an existing state. Calling it twice on one
            // viewer attaches each handler twice and adds a second list entry.
            scrollViewer.PreviewMouseDown += ScrollViewer_PreviewMouseDown;
            scrollViewer.PreviewKeyDown += ScrollViewer_PreviewKeyDown;
            scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
            scrollViewer.Unloaded += ScrollViewer_Unloaded;

            // Record the active ScrollViewer.
            lock (_lock)
            {
                _enabledScrollViewers.Add(new WeakReference<ScrollViewer>(scrollViewer));
            }
        }

        private static void DisableSmoothScroll(ScrollViewer scrollViewer)
        {
            // Remove events
            scrollViewer.PreviewMouseWheel -= ScrollViewer_PreviewMouseWheel;
            scrollViewer.PreviewMouseDown -= ScrollViewer_PreviewMouseDown;
            scrollViewer.PreviewKeyDown -= ScrollViewer_PreviewKeyDown;
            scrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
            scrollViewer.Unloaded -= ScrollViewer_Unloaded;

            // Stop animation
            StopAnimation(scrollViewer);

            // Remove state
            SetScrollState(scrollViewer, null);

            // Remove the record and any dead references
            lock (_lock)
            {
                // Every entry for this viewer is removed, and dead references are pruned at the
                // same time.
                _enabledScrollViewers.RemoveAll(weakRef =>
                    !weakRef.TryGetTarget(out var sv) || sv == scrollViewer);
            }
        }

        private static void ScrollViewer_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                // Disabling on Unload clears the state. If the viewer loads again,
                // OnScrollViewerLoaded sees a null state and enables it again when global mode is
                // on.
                DisableSmoothScroll(sv);
            }
        }

        private static void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer) return;
            // A wheel event that a deeper Preview handler already consumed is left alone.
            if (e.Handled) return;

            var state = GetScrollState(scrollViewer);
            if (state == null) return;

            // Popup check: If the ScrollViewer under the mouse is within a popup, skip the ScrollViewer on the main page.
            ScrollViewer? popupSv = FindPopupScrollViewerUnderMouse(e);
            // The event is not marked handled here, so default scrolling still applies to the
            // popup list.
            if (popupSv != null)
            {
                // Mouse in popup ScrollViewer - ignore the event
                return;
            }

            // Internal nested scrollable check
            if (IsMouseOverNestedScrollable(e, scrollViewer))
            {
                // The child list keeps the wheel and scrolls natively, and the outer view does not
                // move.
                return;
            }

            // If there is nothing to scroll, leave it to the default.
            if (scrollViewer.ScrollableHeight <= 0)
                return;

            // Update the target offset (if there is no animation, use the instantaneous value as the base point)
            if (!state.IsAnimating)
            {
                // When idle, the target restarts from the live offset so that stale targets from
                // earlier drags are not used. During an animation, ticks add onto the pending
                // target.
                state.TargetOffset = scrollViewer.VerticalOffset;
            }

            // Target update
            ApplySmoothScroll(scrollViewer, state, e.Delta);

            // Marking the event handled here suppresses WPF's own wheel scrolling, which would
            // otherwise also move the view.
            e.Handled = true;
        }

        private static void ApplySmoothScroll(ScrollViewer scrollViewer, SmoothScrollState state, int wheelDelta)
        {
            // Wheel delta is usually ±120         
            double delta = wheelDelta * ScrollMultiplier;

            // Accumulate velocity, but preserve the input direction.
            if (Math.Sign(delta) == Math.Sign(state.CurrentVelocity) || Math.Abs(state.CurrentVelocity) < VelocityThreshold)
            {
                // A new input with the same sign, or one arriving when velocity is near zero, adds
                // to the velocity. Example: two quick ticks of +120 give 60 and then 120.
                state.CurrentVelocity += delta;
            }
            else
            {
                // When reversing direction, soften the current momentum.
                state.CurrentVelocity = state.CurrentVelocity * 0.3 + delta;
            }

            // With ScrollMultiplier 0.5, the 1200 cap is reached after 20 quick same-direction
            // ticks.
            state.CurrentVelocity = Math.Clamp(state.CurrentVelocity, -MaxVelocity, MaxVelocity);

            // Update target
            double newTarget = state.TargetOffset - (state.CurrentVelocity * 0.5);

            // Boundary checks
            newTarget = Math.Clamp(newTarget, 0, scrollViewer.ScrollableHeight);
            state.TargetOffset = newTarget;

            // Start animation if it is not running
            if (!state.IsAnimating)
            {
                StartAnimation(scrollViewer, state);
            }
        }

        private static void StartAnimation(ScrollViewer scrollViewer, SmoothScrollState state)
        {
            state.IsAnimating = true;
            // The baseline is cleared so the first frame only records a time. Without this, the
            // time gap since the last animation would count as one huge frame.
            state.HasRenderBaseline = false;

            // Apply bitmap caching (if enabled)
            if (IsBitmapCachingEnabled)
            {
                scrollViewer.CacheMode = _bitmapCache;
            }

            lock (_lock)
            {
                // The check for Contains keeps a viewer in the list once, so it is not stepped
                // twice per frame.
                if (!_animatingScrollers.Contains(scrollViewer))
                {
                    _animatingScrollers.Add(scrollViewer);
                    EnsureRenderingHooked();
                }
            }
        }

        /// <summary>
        /// Returns the parent element by safely handling both Visual and non-Visual elements.
        /// Avoids VisualTreeHelper errors for FrameworkContentElement/ContentElement.
        /// </summary>
        private static DependencyObject? GetSafeParent(DependencyObject? element)
        {
            if (element == null) return null;

            // 1. Visual tree parent for Visual or 3D visual elements
            if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
            {
                // VisualTreeHelper.GetParent throws for ContentElements such as Run. This is why a
                // Visual check comes first.
                return VisualTreeHelper.GetParent(element);
            }

            // 2. FrameworkContentElement / ContentElement only has a logical parent
            if (element is FrameworkContentElement fce)
            {
                return fce.Parent;
            }

            // 3. In other cases, use LogicalTreeHelper
            return LogicalTreeHelper.GetParent(element);
        }

        /// <summary>
        /// Checks the tree under the mouse. Returns the ScrollViewer under the mouse if it is inside a popup, otherwise null.
        /// </summary>
        private static ScrollViewer? FindPopupScrollViewerUnderMouse(MouseWheelEventArgs e)
        {
            // Get mouse target
            var originalSource = e.OriginalSource as DependencyObject;
            if (originalSource == null) return null;

            // Find the parent ScrollViewer from the target.
            ScrollViewer? foundSv = null;
            DependencyObject? current = originalSource;

            while (current != null)
            {
                // The walk stops at the nearest ScrollViewer, which may be the main one rather
                // than one inside a popup.
                if (current is ScrollViewer sv)
                {
                    foundSv = sv;
                    break;
                }
                current = GetSafeParent(current);
            }

            if (foundSv == null) return null;

            // Check whether the found ScrollViewer has a popup parent
            current = foundSv;
            while (current != null)
            {
                if (current is Popup)
                {
                    return foundSv; // This is a popup scrollviewer!
                }

                if (current.GetType().Name == "PopupRoot")
                {
                    return foundSv;
                }

                current = GetSafeParent(current);
            }

            return null;
        }

        private static void ScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Stop smoothing if the user clicks the mouse (e.g., scrollbar interaction)
            StopAnimation(sender as ScrollViewer);
        }

        private static void ScrollViewer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PageUp, PageDown, Up, Down, Home, End
            if (e.Key == Key.PageUp || e.Key == Key.PageDown ||
                e.Key == Key.Up || e.Key == Key.Down ||
                e.Key == Key.Home || e.Key == Key.End)
            {
                StopAnimation(sender as ScrollViewer);
            }
        }

        private static void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer) return;

            var state = GetScrollState(scrollViewer);
            if (state == null) return;

            // Update target if scrolled externally (e.g., scrollbar drag)
            if (!state.IsAnimating)
            {
                // While animating, the target is left alone. The offset changes caused by
                // UpdateScroll itself must not overwrite the pending target.
                state.TargetOffset = scrollViewer.VerticalOffset;
            }
        }

        private static void StopAnimation(ScrollViewer? scrollViewer)
        {
            if (scrollViewer == null) return;

            var state = GetScrollState(scrollViewer);
            if (state == null) return;

            state.IsAnimating = false;
            state.CurrentVelocity = 0;
            // The target is reset to the live offset, so a later SmoothScrollBy starts from where
            // the view actually stopped.
            state.TargetOffset = scrollViewer.VerticalOffset;

            // Remove bitmap caching
            if (IsBitmapCachingEnabled)
            {
                scrollViewer.CacheMode = null;
            }

            // StopAnimation is also called from OnRendering while _lock is held. Monitor locks are
            // reentrant, so this does not deadlock.
            lock (_lock)
            {
                if (_animatingScrollers.Remove(scrollViewer))
                {
                    CleanupRenderingHookIfNeeded();
                }
            }
        }

        /// <summary>
        /// Checks if the mouse is over a different scrollable control than the parent ScrollViewer.
        /// </summary>
        private static bool IsMouseOverNestedScrollable(MouseWheelEventArgs e, ScrollViewer parentScrollViewer)
        {
            var originalSource = e.OriginalSource as DependencyObject;
            if (originalSource == null) return false;

            // Walk up from the source of the event until we find a scrollable and non-parent control.
            DependencyObject? current = originalSource;
            // The walk stops at the parent viewer. A scrollable control outside it does not count.
            while (current != null && current != parentScrollViewer)
            {
                // Check directly for a ScrollViewer or scrollable controls that contain ScrollViewers (ListBox, etc.).
                if (current is ScrollViewer sv && sv != parentScrollViewer && sv.ScrollableHeight > 0)
                {
                    return true;
                }

                // ListBox, ListView, DataGrid, TreeView etc. check for internal ScrollViewer.
                if (current is ListBox listBox)
                {
                    // The control's own template viewer may not sit on the path from the source,
                    // so the first ScrollViewer found depth-first is checked.
                    var innerSv = FindVisualChild<ScrollViewer>(listBox);
                    if (innerSv != null && innerSv.ScrollableHeight > 0)
                        return true;
                }

                if (current is ListView listView)
                {
                    var innerSv = FindVisualChild<ScrollViewer>(listView);
                    if (innerSv != null && innerSv.ScrollableHeight > 0)
                        return true;
                }

                if (current is DataGrid dataGrid)
                {
                    var innerSv = FindVisualChild<ScrollViewer>(dataGrid);
                    if (innerSv != null && innerSv.ScrollableHeight > 0)
                        return true;
                }

                if (current is TreeView treeView)
                {
                    var innerSv = FindVisualChild<ScrollViewer>(treeView);
                    if (innerSv != null && innerSv.ScrollableHeight > 0)
                        return true;
                }

                current = GetSafeParent(current);
            }

            return false;
        }

        /// <summary>
        /// Searches the visual tree recursively for an element of the specified type.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) return null;

            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                    return typedChild;

                var found = FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }

            return null;
        }

        private static void EnsureRenderingHooked()
        {
            if (!_isRenderingHooked)
            {
                CompositionTarget.Rendering += OnRendering;
                _isRenderingHooked = true;
            }
        }

        /// <summary>
        /// Removes the CompositionTarget.Rendering event if there are no animators left.
        /// </summary>
        private static void CleanupRenderingHookIfNeeded()
        {
            if (_animatingScrollers.Count == 0 && _isRenderingHooked)
            {
                CompositionTarget.Rendering -= OnRendering;
                _isRenderingHooked = false;
            }
        }

        private static void OnRendering(object? sender, EventArgs e)
        {
            // RenderingTime is used instead of wall-clock time so that steps match the frames
            // actually composed. A zero time leads to the deltaSeconds <= 0 skip.
            var renderingTime = (e as RenderingEventArgs)?.RenderingTime ?? TimeSpan.Zero;

            lock (_lock)
            {
                for (int i = _animatingScrollers.Count - 1; i >= 0; i--)
                {
                    var scrollViewer = _animatingScrollers[i];
                    var state = GetScrollState(scrollViewer);

                    if (state == null || !state.IsAnimating)
                    {
                        _animatingScrollers.RemoveAt(i);
                        continue;
                    }

                    UpdateScroll(scrollViewer, state, renderingTime);
                }

                // The Rendering hook is dropped once no viewer is animating, so idle frames cost
                // nothing.
                CleanupRenderingHookIfNeeded();
            }
        }

        private static void UpdateScroll(ScrollViewer scrollViewer, SmoothScrollState state, TimeSpan renderingTime)
        {
            if (!state.HasRenderBaseline)
            {
                state.HasRenderBaseline = true;
                state.LastRenderTime = renderingTime;
                return;
            }

            double deltaSeconds = (renderingTime - state.LastRenderTime).TotalSeconds;
            state.LastRenderTime = renderingTime;

            // The same RenderingTime can be raised more than once per frame. A zero delta would
            // otherwise apply a step of zero.
            if (deltaSeconds <= 0.0)
            {
                return;
            }

            // Frame time is capped at 0.1 s. After a long stall, a frame moves at most as far as
            // six 60 Hz frames would.
            deltaSeconds = Math.Min(deltaSeconds, 0.1);

            // Calculate distance
            double currentOffset = scrollViewer.VerticalOffset;
            double targetOffset = state.TargetOffset;
            double distance = targetOffset - currentOffset;

            // Snap & Stop if close enough
            if (Math.Abs(distance) < SnapThreshold)
            {
                scrollViewer.ScrollToVerticalOffset(targetOffset);
                StopAnimation(scrollViewer);
                return;
            }

            // Exponential easing (frame-rate independent smoothing)
            double smoothness = GetSmoothness(scrollViewer);
            // The range 0.02 to 0.5 bounds the fraction of the remaining distance covered per 60
            // Hz frame.
            smoothness = Math.Clamp(smoothness, 0.02, 0.5); // overshoot prevention

            // Calibrated for 60Hz.
            double easingFactor = 1.0 - Math.Pow(1.0 - smoothness, deltaSeconds * 60.0);

            double move = distance * easingFactor;

            // Decay the current velocity over time.
            state.CurrentVelocity *= Math.Pow(0.85, deltaSeconds * 60.0);

            // Compute and clamp
            double newOffset = currentOffset + move;
            newOffset = Math.Clamp(newOffset, 0, scrollViewer.ScrollableHeight);

            scrollViewer.ScrollToVerticalOffset(newOffset);
        }

        #endregion

        #region Public API (for programmatic control)

        /// <summary>
        /// Smoothly scrolls to a specific offset programmatically.
        /// </summary>
        public static void SmoothScrollTo(ScrollViewer? scrollViewer, double targetOffset)
        {
            if (scrollViewer == null) return;

            var state = GetScrollState(scrollViewer);
            if (state == null)
            {
                // Scrolling directly if smoothing is disabled
                scrollViewer.ScrollToVerticalOffset(targetOffset);
                return;
            }

            // The velocity is reset to zero, so a following wheel tick starts fresh instead of
            // adding onto earlier momentum.
            state.TargetOffset = Math.Clamp(targetOffset, 0, scrollViewer.ScrollableHeight);
            state.CurrentVelocity = 0; // Reset velocity for programmatic scroll

            StartAnimation(scrollViewer, state);
        }

        /// <summary>
        /// Smoothly scrolls by a delta amount.
        /// </summary>
        public static void SmoothScrollBy(ScrollViewer? scrollViewer, double delta)
        {
            if (scrollViewer == null) return;

            var state = GetScrollState(scrollViewer);
            if (state == null)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + delta);
                return;
            }

            // The change builds on the pending target, not the live offset, so repeated calls
            // during an animation add up.
            double newTarget = state.TargetOffset + delta;
            newTarget = Math.Clamp(newTarget, 0, scrollViewer.ScrollableHeight);
            state.TargetOffset = newTarget;

            StartAnimation(scrollViewer, state);
        }

        /// <summary>
        /// Refreshes the state when the container size of ScrollViewer changes.
        /// </summary>
        public static void RefreshState(ScrollViewer? scrollViewer)
        {
            if (scrollViewer == null) return;

            var state = GetScrollState(scrollViewer);
            if (state == null) return;

            // Keep the target offset within the new scrollable range.
            state.TargetOffset = Math.Clamp(state.TargetOffset, 0, scrollViewer.ScrollableHeight);
        }

        #endregion
    }
}
