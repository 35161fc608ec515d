/*
 * Adds an opt-in fade at the top and bottom edges of a ScrollViewer, driven by attached
 * properties. Enabling the feature hooks the viewer's load, unload, scroll and size events and
 * records it in a weak-reference list. Each of those events leads to UpdateFade, either directly
 * or through a dispatcher post. UpdateFade works out the fade heights from the vertical offset,
 * then takes one of two paths. With an animated theme it masks the content host and redraws
 * Expander borders on a chrome canvas; otherwise it sizes and colors two gradient rectangles. A
 * static theme-changed event re-queues every tracked, still-enabled viewer, and template parts are
 * looked up by name on each pass.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Attached behavior that overlays a soft gradient fade on the top/bottom edges
    /// of a scrollable container, signalling that the content is still scrolling
    /// and more content lives off-screen.
    ///
    /// The fade uses the template parts PART_TopFadeOverlay / PART_BottomFadeOverlay,
    /// or an opacity mask on PART_ContentFadeHost when an animated theme is active.
    /// </summary>
    public static class ScrollEdgeFadeBehavior
    {
        /// <summary>
        /// Within 0.5 px of either end, the viewer counts as sitting at that end. For example, a
        /// ScrollableHeight of 0.4 gives no fade at all, and an offset of 0.3 shows no top fade.
        /// </summary>
        private const double ScrollThreshold = 0.5; // pixels of slack before showing a fade

        // Tracked instances so we can recompute fades from a single re-render signal
        // (e.g. after the user changes theme).
        private static readonly List<WeakReference<ScrollViewer>> ActiveScrollViewers = new();
        /// <summary>
        /// Guards every read and write of ActiveScrollViewers. The weak references mean the list
        /// does not keep viewers alive, and Track, Untrack and RefreshAll each prune entries whose
        /// target has been collected.
        /// </summary>
        private static readonly object ActiveScrollViewersLock = new();

        /// <summary>
        /// Only ScrollViewer targets react to this property; on any other element it is stored but
        /// ignored. The default is false.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(ScrollEdgeFadeBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Sets the largest fade height in device-independent pixels, 28 by default. UpdateFade
        /// treats values below 1 as 1.
        /// </summary>
        public static readonly DependencyProperty EdgeSizeProperty =
            DependencyProperty.RegisterAttached(
                "EdgeSize",
                typeof(double),
                typeof(ScrollEdgeFadeBehavior),
                new PropertyMetadata(28.0, OnSettingsChanged));

        /// <summary>
        /// Names a resource found through TryFindResource from the viewer. It only counts when it
        /// resolves to a SolidColorBrush with a non-zero alpha; otherwise ResolveFadeColor falls
        /// back.
        /// </summary>
        public static readonly DependencyProperty FadeBrushKeyProperty =
            DependencyProperty.RegisterAttached(
                "FadeBrushKey",
                typeof(string),
                typeof(ScrollEdgeFadeBehavior),
                new PropertyMetadata("ContentBackgroundBrush", OnSettingsChanged));

        /// <summary>
        /// When set, the scroll viewer's built-in fade overlays and content mask are hidden,
        /// allowing callers that paint their own edge fades to take over.
        /// </summary>
        public static readonly DependencyProperty SuppressBuiltInFadeProperty =
            DependencyProperty.RegisterAttached(
                "SuppressBuiltInFade",
                typeof(bool),
                typeof(ScrollEdgeFadeBehavior),
                new PropertyMetadata(false, OnSettingsChanged));

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        public static double GetEdgeSize(DependencyObject obj) => (double)obj.GetValue(EdgeSizeProperty);
        public static void SetEdgeSize(DependencyObject obj, double value) => obj.SetValue(EdgeSizeProperty, value);

        public static string GetFadeBrushKey(DependencyObject obj) => (string)obj.GetValue(FadeBrushKeyProperty);
        public static void SetFadeBrushKey(DependencyObject obj, string value) => obj.SetValue(FadeBrushKeyProperty, value);

        public static bool GetSuppressBuiltInFade(DependencyObject obj) => (bool)obj.GetValue(SuppressBuiltInFadeProperty);
        public static void SetSuppressBuiltInFade(DependencyObject obj, bool value) => obj.SetValue(SuppressBuiltInFadeProperty, value);

        /// <summary>
        /// The property system calls this only when the value actually changes, so a true/false
        /// pair subscribes and unsubscribes the same four handlers once each.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer scrollViewer)
                return;

            if ((bool)e.NewValue)
            {
                // Hooks App.ThemeChanged once for the whole process, on the first enable anywhere.
                EnsureThemeChangedSubscription();
                TrackScrollViewer(scrollViewer);
                // Unloaded untracks the viewer, so Loaded must track it again when the viewer
                // comes back into the tree.
                scrollViewer.Loaded += ScrollViewer_Loaded;
                scrollViewer.Unloaded += ScrollViewer_Unloaded;
                scrollViewer.ScrollChanged += ScrollViewer_Changed;
                // SizeChanged and ScrollChanged share one handler: both argument types derive from
                // EventArgs, so delegate contravariance lets ScrollViewer_Changed serve both.
                scrollViewer.SizeChanged += ScrollViewer_Changed;
                // Posted rather than run at once, so the template parts and the layout sizes exist
                // before the first measurement.
                QueueUpdate(scrollViewer);
            }
            else
            {
                UntrackScrollViewer(scrollViewer);
                scrollViewer.Loaded -= ScrollViewer_Loaded;
                scrollViewer.Unloaded -= ScrollViewer_Unloaded;
                scrollViewer.ScrollChanged -= ScrollViewer_Changed;
                scrollViewer.SizeChanged -= ScrollViewer_Changed;
                // Clears the mask and the chrome, and collapses both rectangles, so a disabled
                // viewer shows no leftover fade.
                HideOverlays(scrollViewer);
            }
        }

        /// <summary>
        /// EdgeSize, FadeBrushKey and SuppressBuiltInFade only take effect while IsEnabled is true.
        /// Each change posts its own update; the posts are not merged.
        /// </summary>
        private static void OnSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer scrollViewer && GetIsEnabled(scrollViewer))
                QueueUpdate(scrollViewer);
        }

        private static void ScrollViewer_Loaded(object? sender, RoutedEventArgs e)
        {
            if (sender is not ScrollViewer sv) return;
            TrackScrollViewer(sv);
            QueueUpdate(sv);
        }

        private static void ScrollViewer_Unloaded(object? sender, RoutedEventArgs e)
        {
            if (sender is not ScrollViewer sv) return;
            UntrackScrollViewer(sv);
        }

        /// <summary>
        /// Runs synchronously and never animates color, so scrolling and resizing only resize the
        /// fades and never start color tweens.
        /// </summary>
        private static void ScrollViewer_Changed(object? sender, EventArgs e)
        {
            if (sender is ScrollViewer sv)
                UpdateFade(sv, false);
        }

        /// <summary>
        /// Re-renders the fade for every tracked scroll viewer.
        /// Call this after the user changes the app theme so the overlay
        /// color (and hidden-state detection) stays in sync with the new
        /// background.
        /// </summary>
        public static void RefreshAll()
        {
            // The public entry always requests color animation; ApplyOverlay still drops it when
            // ReduceMotion is on.
            RefreshAll(animateColor: true);
        }

        /// <summary>
        /// Takes a snapshot of live, enabled viewers under the lock, and queues their updates after
        /// the lock is released. This keeps update work from running while the lock is held.
        /// </summary>
        private static void RefreshAll(bool animateColor)
        {
            var snapshot = new List<ScrollViewer>();

            lock (ActiveScrollViewersLock)
            {
                // Walks the list backwards so that RemoveAt does not shift entries that have not
                // been visited yet.
                for (var i = ActiveScrollViewers.Count - 1; i >= 0; i--)
                {
                    // Drops collected viewers and viewers whose IsEnabled has since turned false.
                    if (!ActiveScrollViewers[i].TryGetTarget(out var sv) || !GetIsEnabled(sv))
                    {
                        ActiveScrollViewers.RemoveAt(i);
                        continue;
                    }

                    snapshot.Add(sv);
                }
            }

            // Defer to dispatcher so we run after any pending layout pass.
            foreach (var sv in snapshot)
                QueueUpdate(sv, animateColor);
        }

        /// <summary>
        /// Loaded priority sits below Render, DataBind and Normal, so the work runs after pending
        /// layout and offsets and ActualHeight are current. Each call posts a separate operation.
        /// </summary>
        private static void QueueUpdate(ScrollViewer scrollViewer, bool animateColor = false)
        {
            scrollViewer.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() => UpdateFade(scrollViewer, animateColor)));
        }

        private static void UpdateFade(ScrollViewer scrollViewer, bool animateColor)
        {
            // Suppression is checked first and overrides both fade paths.
            if (GetSuppressBuiltInFade(scrollViewer))
            {
                HideOverlays(scrollViewer);
                return;
            }

            var contentFadeHost = FindContentFadeHost(scrollViewer);
            var top = FindOverlay(scrollViewer, "PART_TopFadeOverlay");
            var bottom = FindOverlay(scrollViewer, "PART_BottomFadeOverlay");
            var chromeOverlay = FindChromeOverlay(scrollViewer);

            // With no rectangle and no content host in the template there is nothing to draw; a
            // chrome canvas alone is not enough.
            if (contentFadeHost == null && top == null && bottom == null)
                return;

            var offset = scrollViewer.VerticalOffset;
            var scrollableHeight = scrollViewer.ScrollableHeight;

            // Example with ScrollableHeight 300 and EdgeSize 28: at offset 0 only the bottom
            // fades, 28 px. At offset 290 the top fades 28 px and the bottom min(28, 10) = 10 px.
            // At offset 300 only the top fades.
            var hasContent = scrollableHeight > ScrollThreshold;
            var canScrollUp = hasContent && offset > ScrollThreshold;
            var canScrollDown = hasContent && offset < scrollableHeight - ScrollThreshold;

            // An EdgeSize of 0 or below is raised to 1 px, so a visible fade never has zero
            // height.
            var maxEdge = Math.Max(1.0, GetEdgeSize(scrollViewer));

            // Both edges fade over at most the distance the scroll viewer still has left to
            // travel in that direction.
            var topSize = canScrollUp ? Math.Min(maxEdge, offset) : 0;
            var bottomSize = canScrollDown ? Math.Min(maxEdge, scrollableHeight - offset) : 0;

            // The mask path needs both an animated theme and PART_ContentFadeHost. Without the
            // host, an animated theme still falls through to the rectangle path.
            if (ShouldUseOpacityMask(scrollViewer) && contentFadeHost != null)
            {
                ApplyContentOpacityMask(contentFadeHost, topSize, bottomSize);
                // Collapsed here so that only the mask produces the fade while it is active.
                CollapseOverlay(top);
                CollapseOverlay(bottom);
                UpdateUnmaskedExpanderChrome(scrollViewer, chromeOverlay, topSize, bottomSize);
                return;
            }

            // Removes any mask or chrome left by an earlier animated-theme pass, because the theme
            // can switch between calls.
            ClearUnmaskedExpanderChrome(chromeOverlay);
            ClearContentOpacityMask(contentFadeHost);

            // If the target fade color is fully transparent, hide both edges.
            var solid = ResolveFadeColor(scrollViewer);
            // A fade size of zero makes ApplyOverlay collapse the rectangles, so a transparent
            // color hides them instead of drawing an invisible gradient.
            if (solid.A == 0)
            {
                topSize = 0;
                bottomSize = 0;
            }

            ApplyOverlay(top, topSize, solid, fromTop: true, animateColor);
            ApplyOverlay(bottom, bottomSize, solid, fromTop: false, animateColor);
        }

        /// <summary>
        /// Passes size 0, so ApplyOverlay collapses each rectangle before its Fill or Height is
        /// touched.
        /// </summary>
        private static void HideOverlays(ScrollViewer scrollViewer)
        {
            ClearContentOpacityMask(FindContentFadeHost(scrollViewer));
            ClearUnmaskedExpanderChrome(FindChromeOverlay(scrollViewer));

            var top = FindOverlay(scrollViewer, "PART_TopFadeOverlay");
            var bottom = FindOverlay(scrollViewer, "PART_BottomFadeOverlay");

            ApplyOverlay(top, 0, Colors.Transparent, fromTop: true, animateColor: false);
            ApplyOverlay(bottom, 0, Colors.Transparent, fromTop: false, animateColor: false);
        }

        private static void CollapseOverlay(Rectangle? overlay)
        {
            if (overlay == null)
                return;

            overlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A size of 0.001 or less only collapses the rectangle, leaving its Height and Fill as
        /// they were. Otherwise a new brush replaces the Fill on every call, and the old Fill is
        /// passed along so a color animation can start from it.
        /// </summary>
        private static void ApplyOverlay(Rectangle? overlay, double size, Color color, bool fromTop, bool animateColor)
        {
            if (overlay == null)
                return;

            if (size <= 0.001)
            {
                overlay.Visibility = Visibility.Collapsed;
                return;
            }

            overlay.Height = size;

            // Animates only when the caller asked and ReduceMotion is not set.
            var wantsAnimation = animateColor && ShouldAnimateColor();

            var appliedBrush = overlay.Fill as LinearGradientBrush;
            overlay.Fill = BuildGradient(color, fromTop, appliedBrush, wantsAnimation);

            overlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds three stops: the full color at the edge, 45% of its alpha halfway, and zero alpha
        /// at the inner end. For example, alpha 255 gives (byte)114.75 = 114 at the middle stop.
        /// For the bottom overlay the start and end points are swapped, so stop 0 still sits on the
        /// outer edge.
        /// </summary>
        private static LinearGradientBrush BuildGradient(Color color, bool fromTop, LinearGradientBrush? previousBrush, bool animateColor)
        {
            var soft = Color.FromArgb(0, color.R, color.G, color.B);
            var half = Color.FromArgb((byte)(color.A * 0.45), color.R, color.G, color.B);

            var targetColors = new[] { color, half, soft };

            Color[]? fromColors = null;
            // Reading a stop's Color returns its current effective value, so a tween cut off
            // mid-way restarts from the color on screen. A previous Fill with fewer than three
            // stops gives no animation.
            if (animateColor && previousBrush is { GradientStops.Count: >= 3 })
            {
                fromColors = new[]
                {
                    previousBrush.GradientStops[0].Color,
                    previousBrush.GradientStops[1].Color,
                    previousBrush.GradientStops[2].Color,
                };
            }

            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, fromTop ? 0 : 1),
                EndPoint = new Point(0, fromTop ? 1 : 0),
                GradientStops =
                {
                    new GradientStop(targetColors[0], 0.0),
                    new GradientStop(targetColors[1], 0.5),
                    new GradientStop(targetColors[2], 1.0)
                }
            };

            // The brush is left unfrozen because BeginAnimation must change its stops.
            if (fromColors != null)
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(180));

                // Ease-out quadratic cross-fade from the previous gradient colors.
                var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };

                // Each stop animates on its own, and stops whose color is unchanged are skipped.
                for (int si = 0; si < brush.GradientStops.Count; si++)
                {
                    if (fromColors[si] == targetColors[si]) continue;
                    brush.GradientStops[si].BeginAnimation(
                        GradientStop.ColorProperty,
                        new ColorAnimation
                        {
                            From = fromColors[si],
                            To = targetColors[si],
                            Duration = duration,
                            EasingFunction = ease,
                        });
                }
            }

            return brush;
        }

        /// <summary>
        /// Builds a vertical alpha mask relative to the host's bounds: transparent at each fading
        /// edge and opaque black inward. For example, a host 400 high with a 28 px top fade and a
        /// 10 px bottom fade gives stops at 0, 0.07, 0.975 and 1.
        /// </summary>
        private static void ApplyContentOpacityMask(FrameworkElement contentFadeHost, double topSize, double bottomSize)
        {
            if (contentFadeHost == null)
                return;

            var totalHeight = Math.Max(0, contentFadeHost.ActualHeight);
            // A host of 1 px or less, or no fade on either side, removes the mask instead of
            // building one.
            if (totalHeight <= 1 || (topSize <= 0.001 && bottomSize <= 0.001))
            {
                ClearContentOpacityMask(contentFadeHost);
                return;
            }

            var safeHeight = Math.Max(1, totalHeight);
            var requestedTotal = Math.Max(0, topSize) + Math.Max(0, bottomSize);
            // When the two fades together exceed the host height, both shrink in proportion. For a
            // host 40 high with 28 + 28 requested, the scale is 40/56, giving 20 each, so
            // topOffset and bottomStart both land on 0.5.
            if (requestedTotal > safeHeight)
            {
                var scale = safeHeight / requestedTotal;
                topSize *= scale;
                bottomSize *= scale;
            }

            var topOffset = Clamp(topSize / totalHeight, 0, 1);
            var bottomStart = Clamp(1.0 - (bottomSize / totalHeight), 0, 1);
            // If the stops still cross, both move to their midpoint so the gradient offsets stay
            // in order.
            if (bottomStart < topOffset)
                topOffset = bottomStart = (topOffset + bottomStart) / 2.0;

            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                MappingMode = BrushMappingMode.RelativeToBoundingBox,
            };

            // A side with no fade gets a single black stop at its end, which keeps that edge fully
            // opaque.
            if (topSize > 0.001)
            {
                brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
                brush.GradientStops.Add(new GradientStop(Colors.Black, topOffset));
            }
            else
            {
                brush.GradientStops.Add(new GradientStop(Colors.Black, 0));
            }

            if (bottomSize > 0.001)
            {
                brush.GradientStops.Add(new GradientStop(Colors.Black, bottomStart));
                brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            }
            else
            {
                brush.GradientStops.Add(new GradientStop(Colors.Black, 1));
            }

            // The mask is never animated, so it can be frozen.
            if (brush.CanFreeze) brush.Freeze();
            contentFadeHost.OpacityMask = brush;
        }

        private static void ClearContentOpacityMask(FrameworkElement? contentFadeHost)
        {
            if (contentFadeHost != null)
                contentFadeHost.OpacityMask = null;
        }

        /// <summary>
        /// Picks the fade color in a fixed order. Under an animated theme with key
        /// PopupBackgroundBrush, PopupAnimatedOverlayBrush comes first. Next comes the configured
        /// key. Under an animated theme the fallbacks are then PopupAnimatedOverlayBrush,
        /// WindowBackgroundBrush with alpha raised to at least 184, and AnimatedThemeFallbackBrush.
        /// Transparent is returned last, and UpdateFade reads that as "hide".
        /// </summary>
        private static Color ResolveFadeColor(ScrollViewer scrollViewer)
        {
            var key = GetFadeBrushKey(scrollViewer);
            var animated = IsAnimatedThemeActive(scrollViewer);

            if (animated
                && string.Equals(key, "PopupBackgroundBrush", StringComparison.Ordinal)
                && TryResolveSolidColor(scrollViewer, "PopupAnimatedOverlayBrush", out var popupOverlay)
                && popupOverlay.A > 0)
                return popupOverlay;

            if (TryResolveSolidColor(scrollViewer, key, out var primary) && primary.A > 0)
                return primary;

            if (animated)
            {
                if (TryResolveSolidColor(scrollViewer, "PopupAnimatedOverlayBrush", out var popupFallback) && popupFallback.A > 0)
                    return popupFallback;
                if (TryResolveSolidColor(scrollViewer, "WindowBackgroundBrush", out var windowColor) && windowColor.A > 0)
                    return BoostMinimumAlpha(windowColor, 184);
                if (TryResolveSolidColor(scrollViewer, "AnimatedThemeFallbackBrush", out var secondary) && secondary.A > 0)
                    return secondary;
            }

            return Colors.Transparent;
        }

        /// <summary>
        /// Null or blank keys, missing resources and resources that are not a SolidColorBrush all
        /// return false, with color left Transparent.
        /// </summary>
        private static bool TryResolveSolidColor(ScrollViewer scrollViewer, string? key, out Color color)
        {
            color = Colors.Transparent;

            if (string.IsNullOrWhiteSpace(key))
                return false;

            if (scrollViewer.TryFindResource(key) is not SolidColorBrush brush)
                return false;

            color = brush.Color;
            return true;
        }

        /// <summary>
        /// Example: alpha 100 becomes 184, while alpha 200 is returned unchanged; RGB is kept in
        /// both cases.
        /// </summary>
        private static Color BoostMinimumAlpha(Color color, byte minimumAlpha)
        {
            return color.A >= minimumAlpha
                ? color
                : Color.FromArgb(minimumAlpha, color.R, color.G, color.B);
        }

        /// <summary>
        /// An animated theme is present when the string resource AnimatedBackgroundEffect is
        /// non-blank and not "None", compared case-insensitively. A non-string resource, or any
        /// exception during lookup, counts as not animated.
        /// </summary>
        private static bool IsAnimatedThemeActive(FrameworkElement element)
        {
            try
            {
                if (element.TryFindResource("AnimatedBackgroundEffect") is string effect
                    && !string.IsNullOrWhiteSpace(effect)
                    && !string.Equals(effect, "None", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        private static bool ShouldUseOpacityMask(ScrollViewer scrollViewer)
        {
            return IsAnimatedThemeActive(scrollViewer);
        }

        /// <summary>
        /// Animation stays on when settings are null or reading them throws; only an explicit
        /// ReduceMotion of true turns it off.
        /// </summary>
        private static bool ShouldAnimateColor()
        {
            try
            {
                return App.CurrentSettings?.ReduceMotion != true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// ApplyTemplate makes the parts exist even before the first layout. A missing template, a
        /// missing name or a part of the wrong type yields null.
        /// </summary>
        private static Rectangle? FindOverlay(ScrollViewer scrollViewer, string name)
        {
            scrollViewer.ApplyTemplate();
            return scrollViewer.Template?.FindName(name, scrollViewer) as Rectangle;
        }

        private static Canvas? FindChromeOverlay(ScrollViewer scrollViewer)
        {
            scrollViewer.ApplyTemplate();
            return scrollViewer.Template?.FindName("PART_UnmaskedChromeOverlay", scrollViewer) as Canvas;
        }

        private static FrameworkElement? FindContentFadeHost(ScrollViewer scrollViewer)
        {
            scrollViewer.ApplyTemplate();
            return scrollViewer.Template?.FindName("PART_ContentFadeHost", scrollViewer) as FrameworkElement;
        }

        /// <summary>
        /// Rebuilds the chrome canvas from scratch on each call. It adds one hit-test-invisible
        /// Border per visible Expander that overlaps the canvas, placed at the Expander's bounds in
        /// canvas coordinates, with opacity following the edge fade at its position.
        /// </summary>
        private static void UpdateUnmaskedExpanderChrome(
            ScrollViewer scrollViewer,
            Canvas? chromeOverlay,
            double topFadeSize,
            double bottomFadeSize)
        {
            if (chromeOverlay == null)
                return;

            // Cleared before the checks below, so a pass that bails out early still removes stale
            // borders.
            chromeOverlay.Children.Clear();

            if (!IsAnimatedThemeActive(scrollViewer))
                return;

            var contentHost = FindContentFadeHost(scrollViewer);
            if (contentHost == null)
                return;

            var chromeHeight = Math.Max(0, chromeOverlay.ActualHeight);
            if (chromeHeight <= 1)
                return;

            foreach (var expander in FindVisualDescendants<Expander>(contentHost))
            {
                if (!expander.IsVisible || expander.ActualWidth <= 0 || expander.ActualHeight <= 0)
                    continue;

                Rect bounds;
                try
                {
                    // TransformToVisual throws when the two elements share no visual ancestor;
                    // such an Expander is skipped.
                    bounds = expander.TransformToVisual(chromeOverlay).TransformBounds(
                        new Rect(0, 0, expander.ActualWidth, expander.ActualHeight));
                }
                catch
                {
                    continue;
                }

                // Skips Expanders lying wholly outside the canvas; partly visible ones are kept.
                if (bounds.Right < 0
                    || bounds.Left > chromeOverlay.ActualWidth
                    || bounds.Bottom < 0
                    || bounds.Top > chromeHeight)
                    continue;

                var border = new Border
                {
                    Width = Math.Max(0, bounds.Width),
                    Height = Math.Max(0, bounds.Height),
                    Background = Brushes.Transparent,
                    BorderBrush = expander.BorderBrush,
                    BorderThickness = expander.BorderThickness,
                    CornerRadius = ResolvePanelCornerRadius(expander),
                    IsHitTestVisible = false,
                    Opacity = ResolveChromeOpacity(bounds, chromeHeight, topFadeSize, bottomFadeSize),
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true,
                };

                Canvas.SetLeft(border, bounds.Left);
                Canvas.SetTop(border, bounds.Top);
                chromeOverlay.Children.Add(border);
            }
        }

        /// <summary>
        /// Depth-first, lazy walk of the visual tree. It also descends into matches, so nested
        /// Expanders each get a border too.
        /// </summary>
        private static IEnumerable<T> FindVisualDescendants<T>(DependencyObject? root)
            where T : DependencyObject
        {
            if (root == null)
                yield break;

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typedChild)
                    yield return typedChild;
                foreach (var descendant in FindVisualDescendants<T>(child))
                    yield return descendant;
            }
        }

        private static void ClearUnmaskedExpanderChrome(Canvas? chromeOverlay)
        {
            chromeOverlay?.Children.Clear();
        }

        /// <summary>
        /// Uses the PanelCornerRadius resource when it is a CornerRadius, and 8 otherwise,
        /// including when the lookup throws.
        /// </summary>
        private static CornerRadius ResolvePanelCornerRadius(FrameworkElement element)
        {
            try
            {
                if (element.TryFindResource("PanelCornerRadius") is CornerRadius radius)
                    return radius;
            }
            catch
            {
            }

            return new CornerRadius(8);
        }

        /// <summary>
        /// Fades unmasked Expander chrome with the content fade that is about to cover
        /// it, so scrolled-off sections follow the same cue as the live mask. A panel
        /// crossing both edges uses the stronger cue so it does not brighten midway.
        /// </summary>
        private static double ResolveChromeOpacity(Rect bounds, double viewportHeight, double topFadeSize, double bottomFadeSize)
        {
            // Opacity depends only on the panel's center, clamped into the viewport. With viewport
            // 400 and a top fade of 28, a center at 14 gives 0.5. With a bottom fade of 10, a
            // center at 395 gives (400 - 395) / 10 = 0.5.
            var center = Clamp(bounds.Top + (bounds.Height * 0.5), 0, viewportHeight);
            var opacity = 1.0;

            if (topFadeSize > 0.001 && center < topFadeSize)
                opacity = Math.Min(opacity, Clamp(center / topFadeSize, 0, 1));

            if (bottomFadeSize > 0.001 && center > viewportHeight - bottomFadeSize)
                opacity = Math.Min(opacity, Clamp((viewportHeight - center) / bottomFadeSize, 0, 1));

            return opacity;
        }

        /// <summary>
        /// NaN and infinity map to min, so a bad division gives the low bound rather than spreading
        /// NaN.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return min;
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Set once and never reset; the subscription lasts for the life of the process.
        /// </summary>
        private static bool _themeChangedSubscribed;

        private static void EnsureThemeChangedSubscription()
        {
            if (_themeChangedSubscribed)
                return;

            App.ThemeChanged += OnAppThemeChanged;
            _themeChangedSubscribed = true;
        }

        private static void OnAppThemeChanged()
        {
            RefreshAll(animateColor: true);
        }

        /// <summary>
        /// Adds the viewer at most once, compared by reference, and prunes dead entries while
        /// scanning. A viewer already present returns early.
        /// </summary>
        private static void TrackScrollViewer(ScrollViewer scrollViewer)
        {
            lock (ActiveScrollViewersLock)
            {
                for (var i = ActiveScrollViewers.Count - 1; i >= 0; i--)
                {
                    if (!ActiveScrollViewers[i].TryGetTarget(out var existing))
                    {
                        ActiveScrollViewers.RemoveAt(i);
                        continue;
                    }

                    if (ReferenceEquals(existing, scrollViewer))
                        return;
                }

                ActiveScrollViewers.Add(new WeakReference<ScrollViewer>(scrollViewer));
            }
        }

        /// <summary>
        /// Removes every entry for this viewer and every dead entry in a single backward pass.
        /// </summary>
        private static void UntrackScrollViewer(ScrollViewer scrollViewer)
        {
            lock (ActiveScrollViewersLock)
            {
                for (var i = ActiveScrollViewers.Count - 1; i >= 0; i--)
                {
                    if (!ActiveScrollViewers[i].TryGetTarget(out var existing)
                        || ReferenceEquals(existing, scrollViewer))
                    {
                        ActiveScrollViewers.RemoveAt(i);
                    }
                }
            }
        }
    }
}
