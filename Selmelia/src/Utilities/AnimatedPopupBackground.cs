/*
 * Adds an attached property that, when set true on a Border, can replace its plain popup
 * background with an animated HTML theme drawn by a WebView2 behind the Border's content. Each
 * Border gets a lazily created state object, stored in a private attached property. The state
 * object's Loaded, Unloaded and SizeChanged handlers and App.ThemeChanged call UpdateAsync.
 * UpdateAsync reads the "AnimatedBackgroundEffect" application resource and goes animated only
 * when it starts with "WebView:". ShowWebBackgroundAsync creates the WebView2 core, navigates to
 * the theme HTML and fades the web layer in once navigation succeeds; updateVersion and a pending
 * key drop or replay stale requests. A non-WebView effect, empty HTML, an exception during setup
 * or a failed navigation unwraps the Border back to its original child, padding and border
 * thickness.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Selmelia.Utilities.Theming;

namespace Selmelia.Utilities;

public static class AnimatedPopupBackground
{
    /// <summary>
    /// Attached bool that defaults to false; every change is routed to OnIsEnabledChanged.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(AnimatedPopupBackground),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Private attached slot holding the per-Border state, so each Border keeps its own wrapper
    /// layers, WebView and flags across enable and disable toggles.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(AnimatedPopupBackgroundState),
            typeof(AnimatedPopupBackground),
            new PropertyMetadata(null));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only Border targets are handled; setting the property on any other element has no
        // effect.
        if (d is not Border border) return;

        if ((bool)e.NewValue)
        {
            // GetState reuses existing state and Attach returns early when already attached, so
            // enabling twice subscribes events only once.
            GetState(border).Attach();
            return;
        }

        // Disabling detaches and then clears the slot, so a later enable builds a fresh state
        // object.
        if (border.GetValue(StateProperty) is AnimatedPopupBackgroundState state)
        {
            state.Detach();
            border.ClearValue(StateProperty);
        }
    }

    private static AnimatedPopupBackgroundState GetState(Border border)
    {
        if (border.GetValue(StateProperty) is AnimatedPopupBackgroundState existing)
        {
            return existing;
        }

        var state = new AnimatedPopupBackgroundState(border);
        border.SetValue(StateProperty, state);
        return state;
    }

    /// <summary>
    /// Per-Border controller that wraps the Border's child in a grid of layers (web view, solid
    /// cover, tint overlay, content) and switches between the solid look and a loaded web theme.
    /// </summary>
    private sealed class AnimatedPopupBackgroundState
    {
        /// <summary>
        /// One duration shared by the solid cover fading out and the overlay fading in.
        /// </summary>
        private const double FadeInMilliseconds = 750;
        /// <summary>
        /// Wait used only on the deferred path (Loaded or Attach); after it the update is dropped
        /// if the Border unloaded, a newer update started or the configured key changed.
        /// </summary>
        private const int InitialWebThemeDelayMilliseconds = 260;

        private readonly Border border;
        /// <summary>
        /// loadedWebTheme is the key whose page finished navigating successfully, activeWebTheme
        /// the key being navigated to or shown, and pendingWebThemeKey a key requested while
        /// initialization was running, replayed in ShowWebBackgroundAsync's finally block.
        /// </summary>
        private string loadedWebTheme = string.Empty;
        private string activeWebTheme = string.Empty;
        private string pendingWebThemeKey = string.Empty;
        /// <summary>
        /// Saved on first wrap and put back by RestoreSolidSurface.
        /// </summary>
        private UIElement? originalChild;
        private Thickness originalPadding;
        private Grid? hostGrid;
        private Grid? webViewHost;
        private WebView2CompositionControl? webView;
        private Border? fallbackCover;
        private Border? overlay;
        private Border? contentHost;
        /// <summary>
        /// Incremented by every UpdateAsync and by Unloaded; an update compares its captured value
        /// after awaiting to detect that it was superseded. Unchecked so wraparound cannot throw.
        /// </summary>
        private int updateVersion;
        private bool isAttached;
        /// <summary>
        /// True while border.Child is hostGrid rather than the original child.
        /// </summary>
        private bool isWrapped;
        private Thickness originalBorderThickness;
        private bool webThemeHostMappingConfigured;
        private bool webThemeInitializing;
        private bool webThemePageLoaded;
        private bool webThemeNavigationPending;

        public AnimatedPopupBackgroundState(Border border)
        {
            this.border = border;
        }

        public void Attach()
        {
            if (isAttached) return;

            // The flag is set before subscribing so a repeated Attach cannot add the handlers
            // twice.
            isAttached = true;
            border.Loaded += Border_Loaded;
            border.Unloaded += Border_Unloaded;
            border.SizeChanged += Border_SizeChanged;

            // Loaded will not fire for a Border that is already loaded, so the load work runs here
            // directly.
            if (border.IsLoaded)
            {
                SubscribeThemeChanged();
                UpdateRoundedClip();
                _ = UpdateAsync(deferWebTheme: true);
            }
        }

        public void Detach()
        {
            if (!isAttached) return;

            isAttached = false;
            border.Loaded -= Border_Loaded;
            border.Unloaded -= Border_Unloaded;
            border.SizeChanged -= Border_SizeChanged;
            // Detach also drops the theme subscription and unwraps, leaving the Border with its
            // original child and brushes.
            App.ThemeChanged -= Update;
            RestoreSolidSurface();
        }

        private void Border_Loaded(object sender, RoutedEventArgs e)
        {
            SubscribeThemeChanged();
            UpdateRoundedClip();
            _ = UpdateAsync(deferWebTheme: true);
        }

        private void Border_Unloaded(object sender, RoutedEventArgs e)
        {
            App.ThemeChanged -= Update;
            // Bumping the version makes any UpdateAsync waiting on the initial delay return.
            // HideLoadedTheme keeps the wrapper and the loaded page, so a later show can skip
            // navigation.
            unchecked { updateVersion++; }
            HideLoadedTheme();
        }

        private void Border_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRoundedClip();
        }

        private void SubscribeThemeChanged()
        {
            // Remove-then-add keeps exactly one subscription even though Loaded can fire more than
            // once.
            App.ThemeChanged -= Update;
            App.ThemeChanged += Update;
        }

        private void Update()
        {
            // Theme changes take the non-deferred path and load the web theme without the initial
            // delay.
            _ = UpdateAsync();
        }

        private async Task UpdateAsync(bool deferWebTheme = false)
        {
            if (!border.IsLoaded) return;

            // Captured version used after the await to tell whether a newer update or an unload
            // happened meanwhile.
            var currentUpdate = unchecked(++updateVersion);
            var effect = "None";
            if (Application.Current.Resources.Contains("AnimatedBackgroundEffect") &&
                Application.Current.Resources["AnimatedBackgroundEffect"] is string configuredEffect)
            {
                effect = configuredEffect;
            }

            // A missing or non-string resource leaves effect as "None", which, like any other
            // value without the case-insensitive "WebView:" prefix, unwraps to the solid surface.
            if (!effect.StartsWith("WebView:", StringComparison.OrdinalIgnoreCase))
            {
                RestoreSolidSurface();
                return;
            }

            // For example "WebView:Waves" gives the key "Waves".
            var themeKey = effect.Substring("WebView:".Length);

            // Wrapping happens before the delay so the solid cover is already in place while
            // waiting.
            EnsureAnimatedSurface();
            if (deferWebTheme)
            {
                PrepareLoadingSurface();
                await Task.Delay(InitialWebThemeDelayMilliseconds);
                if (!border.IsLoaded || currentUpdate != updateVersion || !IsCurrentWebThemeKey(themeKey))
                {
                    return;
                }
            }

            await ShowWebBackgroundAsync(themeKey);
        }

        private async Task ShowWebBackgroundAsync(string themeKey)
        {
            // The HTML is built with the Border's largest corner radius; null or whitespace HTML
            // means no usable theme, so the solid surface is restored.
            var themeHtml = AnimatedThemeWebContent.BuildThemeHtml(themeKey, cornerRadius: GetInnerWebCornerRadius());
            if (string.IsNullOrWhiteSpace(themeHtml))
            {
                RestoreSolidSurface();
                return;
            }

            EnsureAnimatedSurface();
            EnsureWebViewSurface();

            // A navigation for this same key is already running; its NavigationCompleted handler
            // will show it.
            if (webThemeNavigationPending &&
                string.Equals(activeWebTheme, themeKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // This key is already active and its page is loaded, so it is re-shown immediately
            // without a fade.
            if (string.Equals(activeWebTheme, themeKey, StringComparison.OrdinalIgnoreCase) &&
                webView?.CoreWebView2 != null &&
                webThemePageLoaded &&
                string.Equals(loadedWebTheme, themeKey, StringComparison.OrdinalIgnoreCase))
            {
                ShowLoadedTheme(animate: false);
                return;
            }

            // The page for this key is loaded but was hidden (HideLoadedTheme cleared
            // activeWebTheme), so it fades back in without navigating again.
            if (webThemePageLoaded &&
                webView?.CoreWebView2 != null &&
                string.Equals(loadedWebTheme, themeKey, StringComparison.OrdinalIgnoreCase))
            {
                activeWebTheme = themeKey;
                ShowLoadedTheme(animate: true);
                return;
            }

            // Only one initialization runs at a time; the latest request overwrites the pending
            // key and is replayed in the finally block.
            if (webThemeInitializing)
            {
                pendingWebThemeKey = themeKey;
                return;
            }

            PrepareLoadingSurface();

            try
            {
                webThemeInitializing = true;
                // The environment and core are created once per WebView control;
                // RestoreSolidSurface discards the control, so the next animated update creates
                // and initializes a new one.
                if (webView!.CoreWebView2 == null)
                {
                    var environment = await AnimatedThemeWebContent.CreateEnvironmentAsync();
                    // Each await can outlive the request: an unloaded Border abandons the work,
                    // and a changed configuration queues the current key, or restores if it is no
                    // longer a WebView effect, for the finally block to handle.
                    if (!border.IsLoaded)
                    {
                        return;
                    }

                    if (!IsCurrentWebThemeKey(themeKey))
                    {
                        QueueCurrentWebThemeOrRestore();
                        return;
                    }

                    await webView.EnsureCoreWebView2Async(environment);
                }

                if (!border.IsLoaded)
                {
                    return;
                }

                if (!IsCurrentWebThemeKey(themeKey))
                {
                    QueueCurrentWebThemeOrRestore();
                    return;
                }

                // Context menus, dev tools and the status bar are turned off on the background
                // page.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Host mapping is attempted until it succeeds for this control;
                // RestoreSolidSurface resets the flag along with the control.
                if (!webThemeHostMappingConfigured)
                {
                    webThemeHostMappingConfigured =
                        AnimatedThemeWebContent.TryConfigureHostMapping(webView.CoreWebView2);
                }

                try
                {
                    // Best effort: any exception from setting the default background color is
                    // ignored and navigation still goes ahead.
                    webView.DefaultBackgroundColor =
                        System.Drawing.Color.Transparent;
                }
                catch
                {
                }

                NavigateWebTheme(themeKey, themeHtml);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                webThemePageLoaded = false;
                webThemeNavigationPending = false;
                loadedWebTheme = string.Empty;
                RestoreSolidSurface();
            }
            catch (Exception)
            {
                webThemePageLoaded = false;
                webThemeNavigationPending = false;
                loadedWebTheme = string.Empty;
                RestoreSolidSurface();
            }
            finally
            {
                // Runs on every exit, including the early returns. A pending key is replayed
                // unless it already equals both the active and the loaded key; for example, a
                // pending "B" while "A" is active starts a new ShowWebBackgroundAsync for "B".
                webThemeInitializing = false;
                if (!string.IsNullOrEmpty(pendingWebThemeKey))
                {
                    var pendingKey = pendingWebThemeKey;
                    pendingWebThemeKey = string.Empty;
                    if (!string.Equals(pendingKey, activeWebTheme, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(pendingKey, loadedWebTheme, StringComparison.OrdinalIgnoreCase))
                    {
                        _ = ShowWebBackgroundAsync(pendingKey);
                    }
                }
            }
        }

        /// <summary>
        /// Idempotent: the first call wraps the Border; later calls only reapply chrome, margins,
        /// corner radii and the clip to the existing layers.
        /// </summary>
        private void EnsureAnimatedSurface()
        {
            if (isWrapped)
            {
                ApplyAnimatedChrome();
                if (webViewHost is not null)
                {
                    webViewHost.Margin = new Thickness(0);
                }

                if (overlay is not null)
                {
                    overlay.CornerRadius = border.CornerRadius;
                }

                if (fallbackCover is not null)
                {
                    fallbackCover.CornerRadius = border.CornerRadius;
                }

                UpdateRoundedClip();
                return;
            }

            // The original child is removed from the Border before being placed in contentHost,
            // since a WPF element can have only one parent.
            originalChild = border.Child;
            originalPadding = border.Padding;
            originalBorderThickness = border.BorderThickness;
            border.Child = null;

            // The web layer starts collapsed and transparent; PrepareLoadingSurface and
            // ShowLoadedTheme reveal it.
            webViewHost = new Grid
            {
                Visibility = Visibility.Collapsed,
                Opacity = 0,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            // Solid cover drawn with the popup brush through a resource reference, so theme brush
            // changes apply; it hides the web layer while a page loads.
            fallbackCover = new Border
            {
                CornerRadius = border.CornerRadius,
                IsHitTestVisible = false,
                Opacity = 1
            };
            fallbackCover.SetResourceReference(Border.BackgroundProperty, "PopupBackgroundBrush");

            // Tint layer above the web content, transparent until ShowLoadedTheme gives it the
            // overlay brush.
            overlay = new Border
            {
                CornerRadius = border.CornerRadius,
                IsHitTestVisible = false,
                Background = Brushes.Transparent,
                Opacity = 0
            };

            // Because border.Padding is zeroed below, the original padding moves here to keep the
            // content where it was.
            contentHost = new Border
            {
                Padding = originalPadding,
                SnapsToDevicePixels = true
            };

            if (originalChild is not null)
            {
                contentHost.Child = originalChild;
            }

            hostGrid = new Grid
            {
                ClipToBounds = true,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            hostGrid.SizeChanged += (_, _) => UpdateRoundedClip();

            // Children are added in z-order: web layer at the bottom, then cover, then overlay,
            // with the original content on top.
            hostGrid.Children.Add(webViewHost);
            hostGrid.Children.Add(fallbackCover);
            hostGrid.Children.Add(overlay);
            hostGrid.Children.Add(contentHost);

            border.Child = hostGrid;
            border.Padding = new Thickness(0);
            ApplyAnimatedChrome();
            border.SetResourceReference(Border.BackgroundProperty, "PopupBackgroundBrush");

            isWrapped = true;
            UpdateRoundedClip();
        }

        /// <summary>
        /// Creates the WebView control once; it is only parented when webViewHost exists, that is,
        /// after EnsureAnimatedSurface.
        /// </summary>
        private void EnsureWebViewSurface()
        {
            if (webView is not null)
            {
                return;
            }

            webView = new WebView2CompositionControl
            {
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Margin = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            webViewHost?.Children.Add(webView);
        }

        private void NavigateWebTheme(string themeKey, string themeHtml)
        {
            if (webView?.CoreWebView2 == null)
            {
                return;
            }

            PrepareLoadingSurface();

            var coreWebView = webView.CoreWebView2;
            // The handler removes itself on first call, so each navigation is handled once.
            EventHandler<CoreWebView2NavigationCompletedEventArgs>? navigationCompleted = null;
            navigationCompleted = (_, args) =>
            {
                coreWebView.NavigationCompleted -= navigationCompleted;
                // Completion is ignored if another theme became active or the configured key
                // changed; in those cases webThemeNavigationPending is left unchanged.
                if (!string.Equals(activeWebTheme, themeKey, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!IsCurrentWebThemeKey(themeKey))
                {
                    return;
                }

                webThemeNavigationPending = false;

                if (!border.IsLoaded)
                {
                    return;
                }

                // A failed navigation clears the loaded state and unwraps to the solid surface.
                if (!args.IsSuccess)
                {
                    webThemePageLoaded = false;
                    loadedWebTheme = string.Empty;
                    RestoreSolidSurface();
                    return;
                }

                webThemePageLoaded = true;
                loadedWebTheme = themeKey;
                ShowLoadedTheme(animate: true);
            };

            // State is set before subscribing and navigating so the pending-navigation guard in
            // ShowWebBackgroundAsync sees this request.
            activeWebTheme = themeKey;
            webThemePageLoaded = false;
            loadedWebTheme = string.Empty;
            webThemeNavigationPending = true;
            coreWebView.NavigationCompleted += navigationCompleted;
            // The HTML is sent with runtime scripts injected and a frame-rate limit resolved from
            // the current settings.
            coreWebView.NavigateToString(AnimatedThemeWebContent.InjectRuntimeScripts(themeHtml, AnimatedThemeFrameRate.ResolveLimit(App.CurrentSettings)));
        }

        private bool IsCurrentWebThemeKey(string themeKey)
        {
            return string.Equals(GetCurrentWebThemeKey(), themeKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the key after "WebView:" or an empty string when the effect is missing, not a
        /// string or not a WebView effect.
        /// </summary>
        private string GetCurrentWebThemeKey()
        {
            if (Application.Current.Resources.Contains("AnimatedBackgroundEffect") &&
                Application.Current.Resources["AnimatedBackgroundEffect"] is string configuredEffect &&
                configuredEffect.StartsWith("WebView:", StringComparison.OrdinalIgnoreCase))
            {
                return configuredEffect.Substring("WebView:".Length);
            }

            return string.Empty;
        }

        /// <summary>
        /// Used when an await finished after the configuration changed: either remembers the new
        /// key for the finally block or unwraps when no WebView effect remains.
        /// </summary>
        private void QueueCurrentWebThemeOrRestore()
        {
            var currentThemeKey = GetCurrentWebThemeKey();
            if (string.IsNullOrEmpty(currentThemeKey))
            {
                RestoreSolidSurface();
                return;
            }

            pendingWebThemeKey = currentThemeKey;
        }

        /// <summary>
        /// Loading look: the cover is opaque and visible, the overlay transparent, and the WebView
        /// hidden rather than collapsed so it keeps its layout size. BeginAnimation(null) removes
        /// any running fade, which would otherwise override the local Opacity set next.
        /// </summary>
        private void PrepareLoadingSurface()
        {
            border.SetResourceReference(Border.BackgroundProperty, "PopupBackgroundBrush");

            if (overlay is not null)
            {
                overlay.Background = Brushes.Transparent;
                overlay.BeginAnimation(UIElement.OpacityProperty, null);
                overlay.Opacity = 0;
            }

            if (fallbackCover is not null)
            {
                fallbackCover.SetResourceReference(Border.BackgroundProperty, "PopupBackgroundBrush");
                fallbackCover.BeginAnimation(UIElement.OpacityProperty, null);
                fallbackCover.Opacity = 1;
                fallbackCover.Visibility = Visibility.Visible;
            }

            if (webView is not null)
            {
                webView.Visibility = Visibility.Hidden;
            }

            if (webViewHost is not null)
            {
                webViewHost.BeginAnimation(UIElement.OpacityProperty, null);
                webViewHost.Opacity = 1;
                webViewHost.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Drops the Border's own outline while wrapped; the original thickness is saved and
        /// restored by RestoreSolidSurface.
        /// </summary>
        private void ApplyAnimatedChrome()
        {
            border.SnapsToDevicePixels = true;
            border.UseLayoutRounding = true;
            border.BorderBrush = Brushes.Transparent;
            border.BorderThickness = new Thickness(0);
        }

        /// <summary>
        /// If the Border was never wrapped, only the resource-referenced brushes are reapplied.
        /// </summary>
        private void RestoreSolidSurface()
        {
            HideLoadedTheme();

            if (!isWrapped)
            {
                border.SetResourceReference(Border.BackgroundProperty, "PopupBackgroundBrush");
                border.SetResourceReference(Border.BorderBrushProperty, "NavigationItemHoverBrush");
                return;
            }

            // The child is detached from contentHost first so it can be parented to the Border
            // again.
            if (contentHost is not null)
            {
                contentHost.Child = null;
            }

            border.Child = originalChild;
            border.Padding = originalPadding;
            border.BorderThickness = originalBorderThickness;
            border.Clip = null;
            border.SetResourceReference(Border.BackgroundProperty, "PopupBackgroundBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "NavigationItemHoverBrush");
            // Dropping every layer and the WebView means the next animated update rebuilds the
            // wrapper and reinitializes a new control.
            hostGrid = null;
            webViewHost = null;
            webView = null;
            fallbackCover = null;
            overlay = null;
            contentHost = null;
            isWrapped = false;
            webThemeHostMappingConfigured = false;
            webThemePageLoaded = false;
            loadedWebTheme = string.Empty;
        }

        private void ShowLoadedTheme(bool animate)
        {
            if (webView is null || webViewHost is null)
            {
                return;
            }

            border.SetResourceReference(Border.BackgroundProperty, "PopupBackgroundBrush");
            overlay?.SetResourceReference(Border.BackgroundProperty, "PopupAnimatedOverlayBrush");
            webView.Visibility = Visibility.Visible;
            webViewHost.Visibility = Visibility.Visible;

            try
            {
                // Fire-and-forget script telling the page it is visible; synchronous exceptions
                // are ignored.
                _ = webView.CoreWebView2?.ExecuteScriptAsync(AnimatedThemeWebContent.BuildVisibilityScript(hidden: false));
            }
            catch
            {
            }

            webViewHost.BeginAnimation(UIElement.OpacityProperty, null);
            webViewHost.Opacity = 1;

            // Without animation the cover and overlay jump straight to their final opacities.
            if (!animate)
            {
                if (fallbackCover is not null)
                {
                    fallbackCover.BeginAnimation(UIElement.OpacityProperty, null);
                    fallbackCover.Opacity = 0;
                    fallbackCover.Visibility = Visibility.Collapsed;
                }

                if (overlay is not null)
                {
                    overlay.BeginAnimation(UIElement.OpacityProperty, null);
                    overlay.Opacity = 1;
                }

                return;
            }

            // The cover fades out while the overlay fades in, each starting from its current
            // opacity clamped to 0..1; a cover left at 0.4 fades 0.4 to 0 over 750 ms.
            if (fallbackCover is not null)
            {
                fallbackCover.Visibility = Visibility.Visible;
                var fallbackFade = new DoubleAnimation
                {
                    From = Math.Max(0, Math.Min(1, fallbackCover.Opacity)),
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(FadeInMilliseconds),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };
                fallbackFade.Completed += (_, _) =>
                {
                    // The cover is collapsed only if its opacity really ended near zero, so it
                    // stays visible if it was reset to 1 in the meantime.
                    if (fallbackCover is not null && fallbackCover.Opacity <= 0.01)
                    {
                        fallbackCover.Visibility = Visibility.Collapsed;
                    }
                };
                fallbackCover.BeginAnimation(UIElement.OpacityProperty, fallbackFade);
            }

            if (overlay is not null)
            {
                var animation = new DoubleAnimation
                {
                    From = Math.Max(0, Math.Min(1, overlay.Opacity)),
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(FadeInMilliseconds),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                overlay.BeginAnimation(UIElement.OpacityProperty, animation);
            }

        }

        /// <summary>
        /// Hides the web layer and restores the opaque cover but keeps loadedWebTheme and
        /// webThemePageLoaded, so the same page can be shown again without navigating; only
        /// activeWebTheme is cleared.
        /// </summary>
        private void HideLoadedTheme()
        {
            if (webView is null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(activeWebTheme) && webView.CoreWebView2 != null)
            {
                try
                {
                    _ = webView.CoreWebView2.ExecuteScriptAsync(AnimatedThemeWebContent.BuildVisibilityScript(hidden: true));
                }
                catch
                {
                }
            }

            webViewHost?.BeginAnimation(UIElement.OpacityProperty, null);
            if (webViewHost is not null)
            {
                webViewHost.Opacity = 0;
                webViewHost.Visibility = Visibility.Collapsed;
            }

            if (fallbackCover is not null)
            {
                fallbackCover.BeginAnimation(UIElement.OpacityProperty, null);
                fallbackCover.SetResourceReference(Border.BackgroundProperty, "PopupBackgroundBrush");
                fallbackCover.Opacity = 1;
                fallbackCover.Visibility = Visibility.Visible;
            }

            if (overlay is not null)
            {
                overlay.BeginAnimation(UIElement.OpacityProperty, null);
                overlay.Opacity = 0;
                overlay.Background = Brushes.Transparent;
            }

            webThemeNavigationPending = false;
            activeWebTheme = string.Empty;
        }

        /// <summary>
        /// Skipped before layout gives hostGrid a size; also called from the Border's and
        /// hostGrid's SizeChanged handlers.
        /// </summary>
        private void UpdateRoundedClip()
        {
            if (hostGrid is null || hostGrid.ActualWidth <= 0 || hostGrid.ActualHeight <= 0)
            {
                return;
            }

            var maxRadius = GetMaxCornerRadius();

            if (overlay is not null)
            {
                overlay.CornerRadius = border.CornerRadius;
            }

            if (fallbackCover is not null)
            {
                fallbackCover.CornerRadius = border.CornerRadius;
            }

            // One radius, the largest of the four corners, is used for the whole clip; corners 8,
            // 8, 0, 0 clip all four corners at 8.
            hostGrid.Clip = new RectangleGeometry(
                new Rect(0, 0, hostGrid.ActualWidth, hostGrid.ActualHeight),
                maxRadius,
                maxRadius);
        }

        private double GetMaxCornerRadius()
        {
            return Math.Max(
                Math.Max(border.CornerRadius.TopLeft, border.CornerRadius.TopRight),
                Math.Max(border.CornerRadius.BottomRight, border.CornerRadius.BottomLeft));
        }

        /// <summary>
        /// Currently the same as the outer largest corner radius.
        /// </summary>
        private double GetInnerWebCornerRadius()
        {
            return GetMaxCornerRadius();
        }
    }
}
