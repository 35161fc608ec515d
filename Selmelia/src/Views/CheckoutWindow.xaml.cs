/*
 * Hosts a purchase page in an embedded WebView2 browser and checks each completed navigation for
 * an order-confirmation page. When it finds one, it reads a license key from that page with a
 * script and activates it through the app's license manager. Loaded schedules the open animation
 * at idle priority, and the browser starts only once that animation finishes; if browser startup
 * throws, the window shrinks to a smaller fallback panel with external-browser buttons. Bool flags
 * shared with the close path keep the window open while activation runs, and one cancellation
 * source stops pending activation waits when the window closes. Size and position come from the
 * user's scale setting, limited so the window fits the owner's work area.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;
using static Selmelia.Utilities.LicenseManager;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace Selmelia.Views
{
    public partial class CheckoutWindow : Window {
        /// <summary>
        /// Opened in the default browser by the fallback panel's install button.
        /// </summary>
        private const string WebViewRuntimeUrl =
            "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        /// <summary>
        /// Unscaled window size in device-independent units while the browser is shown;
        /// ApplyScaleAndLayout multiplies these by the chosen scale.
        /// </summary>
        private const double BaseWindowWidth = 1280;
        private const double BaseWindowHeight = 720;
        /// <summary>
        /// Smaller unscaled size used once the fallback panel replaces the browser.
        /// </summary>
        private const double RuntimeFallbackWindowWidth = 530;
        private const double RuntimeFallbackWindowHeight = 360;

        private readonly string _checkoutUrl;
        /// <summary>
        /// May be null; it is used only as the tier name shown when the activated license reports
        /// no type.
        /// </summary>
        private readonly string _expectedTier;
        /// <summary>
        /// Ensures the browser is initialized and navigated at most once.
        /// </summary>
        private bool _checkoutStarted;
        /// <summary>
        /// Set on the first confirmation page so later navigations never start a second activation.
        /// </summary>
        private bool _handledOrder;
        /// <summary>
        /// True while activation runs; Closing and CloseWithAnimation refuse to close unless
        /// _allowCloseDuringFinalization is also set.
        /// </summary>
        private bool _isFinalizing;
        /// <summary>
        /// Set only after a successful activation, so the window's own animated close can get
        /// through while finalizing.
        /// </summary>
        private bool _allowCloseDuringFinalization;
        /// <summary>
        /// Stops a second close animation from starting and lets Closing accept a close that
        /// arrives mid-animation.
        /// </summary>
        private bool _isClosingWithAnimation;
        /// <summary>
        /// Set by CompleteClose so its final close skips every check in Closing.
        /// </summary>
        private bool _allowImmediateClose;
        /// <summary>
        /// Shared by key capture and the post-activation delay; cancelled on close and disposed in
        /// Closed.
        /// </summary>
        private readonly CancellationTokenSource _activationCts = new();

        public CheckoutWindow(string checkoutUrl, string expectedTier = null) {
            InitializeComponent();

            _checkoutUrl = checkoutUrl ?? throw new ArgumentNullException(nameof(checkoutUrl));
            _expectedTier = expectedTier;

            // SourceInitialized fires before the window is first shown, so size and position are
            // set before it appears.
            SourceInitialized += CheckoutWindow_SourceInitialized;
            Loaded += CheckoutWindow_Loaded;
            Closing += CheckoutWindow_Closing;
            Closed += CheckoutWindow_Closed;
        }

        public LicenseInfo ActivatedLicense { get; private set; }

        /// <summary>
        /// False both before any activation (null) and when activation returned an invalid license.
        /// </summary>
        public bool LicenseWasActivated =>
            ActivatedLicense?.IsValid == true;

        /// <summary>
        /// Formats only when arguments are passed, so a translated text containing braces is
        /// returned unchanged by plain calls.
        /// </summary>
        private string T(string key, params object[] args) {
            var value = LocalizationManager.Instance.Translate(key);
            return args == null || args.Length == 0 ? value : string.Format(value, args);
        }

        private void CheckoutWindow_SourceInitialized(object sender, EventArgs e) {
            ApplyScaleAndLayout(false);
        }

        private void CheckoutWindow_Loaded(object sender, RoutedEventArgs e) {
            // The task is discarded because StartCheckoutAsync catches its own failures; the
            // browser starts only after the open animation completes.
            Dispatcher.BeginInvoke(
                new Action(() => BeginOpenAnimation(() => _ = StartCheckoutAsync())),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private async Task StartCheckoutAsync() {
            if (_checkoutStarted)
                return;

            _checkoutStarted = true;

            try {
                WebViewHost.Visibility = Visibility.Visible;
                webView.Visibility = Visibility.Visible;

                // The browser profile lives under local app data; the folder is created before the
                // environment is asked to use it.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Selmelia",
                    "WebView2");

                Directory.CreateDirectory(userDataFolder);

                var environment = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: userDataFolder);

                // Event handlers are attached only after this, because CoreWebView2 is null until
                // initialization completes.
                await webView.EnsureCoreWebView2Async(environment);

                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                webView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

                webView.CoreWebView2.Navigate(_checkoutUrl);
            }
            catch (WebView2RuntimeNotFoundException) {
                // Both a missing runtime and any other startup failure switch to the fallback
                // panel.
                ShowRuntimeMissingFallback();
            }
            catch (Exception) {
                ShowRuntimeMissingFallback();
            }
        }

        /// <summary>
        /// Lets only absolute https and about: addresses load; http, file, custom schemes and
        /// unparseable addresses are cancelled. An empty address is left alone.
        /// </summary>
        private void CoreWebView2_NavigationStarting(
            object sender,
            CoreWebView2NavigationStartingEventArgs e) {
            if (string.IsNullOrWhiteSpace(e.Uri))
                return;

            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) {
                if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(uri.Scheme, "about", StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
            }

            e.Cancel = true;
        }

        /// <summary>
        /// No popup window is ever created; https targets are loaded in this view instead, and
        /// anything else is dropped.
        /// </summary>
        private void CoreWebView2_NewWindowRequested(
            object sender,
            CoreWebView2NewWindowRequestedEventArgs e) {
            e.Handled = true;

            if (!string.IsNullOrWhiteSpace(e.Uri)
                && Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
                webView.CoreWebView2.Navigate(e.Uri);
            }
        }

        private async void CoreWebView2_NavigationCompleted(
            object sender,
            CoreWebView2NavigationCompletedEventArgs e) {
            try {
                // Checks the address the view currently shows rather than anything in the event
                // arguments.
                await TryHandleOrderReceived(webView.Source);
            }
            catch (Exception) {
                // ShowManualActivationMessage is invoked inside TryHandleOrderReceived.
            }
        }

        /// <summary>
        /// Needs both parts, case-insensitively: a path containing "order-received" and a query
        /// containing "key=wc_order_". For example /checkout/order-received/42/?key=wc_order_x
        /// matches, while the same path without that query does not.
        /// </summary>
        private static bool IsOrderReceived(Uri uri) {
            if (uri == null)
                return false;

            return uri.AbsolutePath.IndexOf(
                       "order-received",
                       StringComparison.OrdinalIgnoreCase) >= 0
                   && uri.Query.IndexOf(
                       "key=wc_order_",
                       StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private async Task TryHandleOrderReceived(Uri uri) {
            if (_handledOrder || !IsOrderReceived(uri))
                return;

            // These flags are set before the first await, so a navigation that completes during
            // activation returns early, and the close button stays disabled until the finally
            // block.
            _handledOrder = true;
            _isFinalizing = true;
            CloseButton.IsEnabled = false;

            SetStatus(T("Finalizing your purchase..."));

            try {
                var activationKey = await CaptureLicenseKeyAsync(_activationCts.Token);
                if (string.IsNullOrWhiteSpace(activationKey)) {
                    ShowManualActivationMessage();
                    return;
                }

                if (_activationCts.IsCancellationRequested)
                    return;

                // Assumes the running application object is App.
                var app = (App)Application.Current;
                var licenseInfo = await app.LicenseManager.ActivateLicense(activationKey);
                if (licenseInfo.IsValid) {
                    ActivatedLicense = licenseInfo;
                    // Tier shown falls back from the license's own type to the expected tier and
                    // then to "Pro", and is translated before insertion.
                    var tier = string.IsNullOrWhiteSpace(licenseInfo.LicenseType)
                        ? (_expectedTier ?? "Pro")
                        : licenseInfo.LicenseType;
                    SetStatus(T("Your {0} license is now active!", T(tier)));

                    // Short pause so the success message can be read; closing the window cancels
                    // it, which lands in the OperationCanceledException catch.
                    await Task.Delay(900, _activationCts.Token);
                    // Must be set before CloseWithAnimation, which otherwise returns early while
                    // _isFinalizing is true.
                    _allowCloseDuringFinalization = true;
                    CloseWithAnimation(true);
                    return;
                }

                // Shows the service's error, or a generic one, with the manual-activation
                // instruction on the next line.
                var failureMessage = string.IsNullOrWhiteSpace(licenseInfo.ErrorMessage)
                    ? T("License activation failed. Please try again.")
                    : licenseInfo.ErrorMessage;

                SetStatus(
                    $"{failureMessage}{Environment.NewLine}" +
                    T("Couldn't confirm automatically. Your license key was emailed to you - paste it under License Key and click Activate."));
            }
            catch (OperationCanceledException) {
                // Window closed.
            }
            catch (Exception) {
                ShowManualActivationMessage();
            }
            finally {
                // On success, finalizing stays true and the close button stays disabled because
                // the window is closing itself; every other outcome makes the window closable
                // again.
                if (!LicenseWasActivated) {
                    _isFinalizing = false;
                    CloseButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Tries three times and waits 450 ms after each miss, so a page without the key returns
        /// null after about 1350 ms of waiting plus script time.
        /// </summary>
        private async Task<string> CaptureLicenseKeyAsync(CancellationToken cancellationToken) {
            // Returns the trimmed text of the first element with that class, or null when none
            // exists.
            const string script = "(function(){var e=document.querySelector('.selmelia-license-key');return e?e.textContent.trim():null;})()";

            for (int attempt = 0; attempt < 3; attempt++) {
                cancellationToken.ThrowIfCancellationRequested();

                var result = await webView.CoreWebView2.ExecuteScriptAsync(script);
                // ExecuteScriptAsync returns JSON, so a string arrives quoted and a null result
                // arrives as "null", which deserializes to null.
                var key = JsonConvert.DeserializeObject<string>(result);
                if (!string.IsNullOrWhiteSpace(key))
                    return key.Trim();

                await Task.Delay(450, cancellationToken);
            }

            return null;
        }

        private void ShowManualActivationMessage() {
            SetStatus(
                T("Couldn't confirm automatically. Your license key was emailed to you - paste it under License Key and click Activate."));
        }

        /// <summary>
        /// Hides the browser and its footer button, shows the fallback panel and clears any status
        /// text.
        /// </summary>
        private void ConfigureRuntimeMissingFallback() {
            webView.Visibility = Visibility.Collapsed;
            WebViewHost.Visibility = Visibility.Collapsed;
            FooterOpenBrowserButton.Visibility = Visibility.Collapsed;
            FallbackPanel.Visibility = Visibility.Visible;

            SetStatus(string.Empty);
        }

        private void ShowRuntimeMissingFallback() {
            ConfigureRuntimeMissingFallback();
            // Resizes to the smaller fallback dimensions and re-centers.
            ApplyScaleAndLayout(true);
        }

        private void InstallRuntimeButton_Click(object sender, RoutedEventArgs e) {
            if (OpenExternalUrl(WebViewRuntimeUrl))
                CloseWithAnimation();
        }

        private void OpenBrowserButton_Click(object sender, RoutedEventArgs e) {
            if (OpenExternalUrl(_checkoutUrl))
                CloseWithAnimation();
        }

        private void FooterOpenBrowserButton_Click(object sender, RoutedEventArgs e) {
            if (OpenExternalUrl(_checkoutUrl))
                CloseWithAnimation();
        }

        /// <summary>
        /// Shell execution opens the URL with the system's default handler; on failure the message
        /// is shown and false keeps the window open.
        /// </summary>
        private bool OpenExternalUrl(string url) {
            try {
                Process.Start(new ProcessStartInfo {
                    FileName = url,
                    UseShellExecute = true
                });

                return true;
            }
            catch (Exception) {
                SetStatus(T("Unable to open purchase page."));
                return false;
            }
        }

        private void SetStatus(string message) {
            StatusText.Text = message;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed) {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            CloseWithAnimation();
        }

        /// <summary>
        /// A close request takes one of four paths, depending on the close flags checked in order
        /// below.
        /// </summary>
        private void CheckoutWindow_Closing(object sender, CancelEventArgs e) {
            if (_allowImmediateClose) {
                _activationCts.Cancel();
                return;
            }

            // Any close request during activation, such as Alt+F4, is refused.
            if (_isFinalizing && !_allowCloseDuringFinalization) {
                e.Cancel = true;
                return;
            }

            // A close that did not come through the animation is cancelled and replayed through
            // it; CompleteClose later closes with _allowImmediateClose set.
            if (!_isClosingWithAnimation) {
                e.Cancel = true;
                CloseWithAnimation();
                return;
            }

            // Reached when a close arrives while the close animation is still running; it goes
            // ahead and stops pending activation waits.
            _activationCts.Cancel();
        }

        private void CheckoutWindow_Closed(object sender, EventArgs e) {
            try {
                // Errors from disposing the browser are ignored so the token source below is still
                // disposed.
                webView.Dispose();
            }
            catch {
            }

            _activationCts.Dispose();
        }

        /// <summary>
        /// Fades from 0 to 1 and scales from 0.90 to 1 over 190 ms; with reduced motion both are
        /// set at once and onCompleted runs immediately.
        /// </summary>
        private void BeginOpenAnimation(Action onCompleted) {
            if (ShouldReduceMotion()) {
                Opacity = 1;
                OpenScale.ScaleX = 1;
                OpenScale.ScaleY = 1;
                onCompleted?.Invoke();
                return;
            }

            Opacity = 0;
            OpenScale.ScaleX = 0.90;
            OpenScale.ScaleY = 0.90;

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var duration = TimeSpan.FromMilliseconds(190);

            var opacity = new DoubleAnimation(0, 1, duration);
            var scale = new DoubleAnimation(0.90, 1, duration) { EasingFunction = ease };

            // The callback hangs off the opacity animation only, and this flag keeps it to a
            // single call.
            bool invoked = false;
            opacity.Completed += (s, e) => {
                if (invoked) return;
                invoked = true;
                onCompleted?.Invoke();
            };

            OpenScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            OpenScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
            BeginAnimation(OpacityProperty, opacity);
        }

        private void CloseWithAnimation(bool? dialogResult = null) {
            if (_isFinalizing && !_allowCloseDuringFinalization)
                return;

            if (_isClosingWithAnimation)
                return;

            _isClosingWithAnimation = true;
            CloseButton.IsEnabled = false;
            FooterOpenBrowserButton.IsEnabled = false;

            // Cancels the shared token so any pending key capture or success delay stops.
            if (!_isFinalizing || _allowCloseDuringFinalization)
                _activationCts.Cancel();

            if (ShouldReduceMotion()) {
                CompleteClose(dialogResult);
                return;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var duration = TimeSpan.FromMilliseconds(150);

            // Starts from the current opacity and scale, so closing during the open animation
            // continues smoothly from where it is.
            var opacity = new DoubleAnimation(Opacity, 0, duration);
            var scale = new DoubleAnimation(OpenScale.ScaleX, 0.90, duration) { EasingFunction = ease };

            bool completed = false;
            opacity.Completed += (_, __) => {
                if (completed) return;
                completed = true;
                CompleteClose(dialogResult);
            };

            OpenScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            OpenScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
            BeginAnimation(OpacityProperty, opacity);
        }

        private void CompleteClose(bool? dialogResult) {
            // Set first, so the close caused by setting DialogResult or calling Close passes
            // straight through Closing.
            _allowImmediateClose = true;

            if (dialogResult.HasValue) {
                try { DialogResult = dialogResult.Value; }
                catch (InvalidOperationException) { Close(); } // no DialogResult target -> plain close
            }
            else {
                Close();
            }
        }

        private static bool ShouldReduceMotion() {
            // A failure to load settings is treated as motion allowed.
            try { return UserSettings.LoadSettings()?.ReduceMotion == true; }
            catch { return false; }
        }

        /// <summary>
        /// Centers on the owner, or on the work area if there is none, then keeps the window inside
        /// the work area. Example: work area 0 to 1920 wide, Width 1280, owner Left 1500 and
        /// ActualWidth 800 give left 1260, but maxLeft is 640, so Left becomes 640. A window wider
        /// than the work area is pinned to its left edge.
        /// </summary>
        private void CenterAndClamp(Rect workArea) {
            double left;
            double top;

            if (Owner != null) {
                left = Owner.Left + (Owner.ActualWidth - Width) / 2;
                top = Owner.Top + (Owner.ActualHeight - Height) / 2;
            }
            else {
                left = workArea.Left + (workArea.Width - Width) / 2;
                top = workArea.Top + (workArea.Height - Height) / 2;
            }

            double maxLeft = workArea.Right - Width;
            double maxTop = workArea.Bottom - Height;

            Left = (maxLeft < workArea.Left)
                ? workArea.Left
                : Math.Max(workArea.Left, Math.Min(left, maxLeft));

            Top = (maxTop < workArea.Top)
                ? workArea.Top
                : Math.Max(workArea.Top, Math.Min(top, maxTop));
        }


        /// <summary>
        /// Picks a scale and sizes the window to it. Example: setting 1.25, work area 1536 by 816,
        /// base 1280 by 720: fit is min(1.128, 1.065) = 1.065, below the cap of 1.25, so the window
        /// becomes about 1364 by 767.
        /// </summary>
        private void ApplyScaleAndLayout(bool fallback) {
            double uiScale;
            try {
                uiScale = UserSettings.LoadSettings()?.ApplicationScale ?? 1.0;
            } catch {
                uiScale = 1.0;
            }
            // Non-positive or NaN settings fall back to 1.
            if (uiScale <= 0 || double.IsNaN(uiScale)) uiScale = 1.0;

            double baseWidth  = fallback ? RuntimeFallbackWindowWidth  : BaseWindowWidth;
            double baseHeight = fallback ? RuntimeFallbackWindowHeight : BaseWindowHeight;

            var workArea = PopupScaleHelper.GetOwnerWorkAreaDip(this);

            // Settings below 1 are raised to 1, so the window shrinks below base size only when
            // the work area requires it.
            double cap = Math.Max(uiScale, 1.0);
            double fitScale = Math.Min(workArea.Width * 0.94 / baseWidth, workArea.Height * 0.94 / baseHeight);
            double finalScale = (fitScale > 0 && fitScale < cap) ? fitScale : cap;
            if (finalScale <= 0 || double.IsNaN(finalScale)) finalScale = 1.0;

            // Scales within 0.001 of 1 use no transform.
            PopupRoot.LayoutTransform = Math.Abs(finalScale - 1.0) < 0.001
                ? Transform.Identity
                : new ScaleTransform(finalScale, finalScale);

            ResizeWindow(baseWidth * finalScale, baseHeight * finalScale);
            CenterAndClamp(workArea);
        }

        /// <summary>
        /// Old limits are cleared first so the new size is not clamped by them; the final pinning
        /// makes the window a fixed size.
        /// </summary>
        private void ResizeWindow(double width, double height) {
            MinWidth = 0;
            MinHeight = 0;
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;

            Width = width;
            Height = height;

            MinWidth = MaxWidth = width;
            MinHeight = MaxHeight = height;
        }
    }
}
