/*
 * Shows a window that does not take focus, pinned above an owner window, which first offers a
 * download and then shows progress, status and a final success or failure state. ShowAboveWindow
 * subscribes to the owner's move, resize, state and close events, so the banner follows the owner,
 * hides while the owner is minimized and closes when the owner closes. CloseImmediately removes
 * those subscriptions. The decision leaves through ResultTask, which resolves once: SetResult
 * supplies the caller's value, and cancel, owner close or window close resolve it false. The
 * status methods move themselves onto the UI thread, so worker-thread download code can call them
 * directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace Selmelia.Views
{
    public partial class DownloadBanner : Window
    {
        /// <summary>
        /// Cancelled only by the cancel button. Callers get its token through GetCancellationToken,
        /// and it is disposed in OnClosed.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Every completion goes through TrySetResult, so whichever path finishes first sets the
        /// outcome and later attempts do nothing.
        /// </summary>
        private TaskCompletionSource<bool> _tcs;
        /// <summary>
        /// Set by HideWithAnimation so a repeated hide does nothing, and so restoring the owner
        /// during the hide animation does not show the banner again.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// Holds the owner whose events are subscribed in ShowAboveWindow and released in
        /// CloseImmediately. While it is null, the banner is never repositioned.
        /// </summary>
        private Window _ownerWindow;

        /// <summary>
        /// Raised only after the download button has switched the banner to progress mode, so
        /// handlers see the progress panel already visible.
        /// </summary>
        public event EventHandler DownloadRequested;

        /// <summary>
        /// Stays pending until a result is set, and becomes false on cancel, owner close or window
        /// close if nothing set it earlier.
        /// </summary>
        public Task<bool> ResultTask => _tcs.Task;

        public DownloadBanner()
        {
            InitializeComponent();
            _cts = new CancellationTokenSource();
            _tcs = new TaskCompletionSource<bool>();
            
            this.ShowActivated = false; // Don't steal focus while drawing

            // We need to position it AFTER it's rendered so we know its actual exact height 
            // to push it up perfectly without clipping
            this.Loaded += (s, e) => PositionAboveOwner();
            // Ensure it tracks height changes during animation
            this.SizeChanged += (s, e) => PositionAboveOwner();
        }

        public void ShowAboveWindow(Window owner, string moduleName, string subtitle)
        {
            _ownerWindow = owner;
            if (_ownerWindow != null)
            {
                this.Owner = _ownerWindow;
            }

            txtTitle.Text = moduleName;
            txtSubtitle.Text = subtitle;

            // Default to prompt state
            PromptPanel.Visibility = Visibility.Visible;
            ProgressPanel.Visibility = Visibility.Collapsed;

            // Before the first render ActualHeight is 0, so this call returns early and the real
            // placement happens in the Loaded and SizeChanged handlers.
            PositionAboveOwner();

            if (_ownerWindow != null)
            {
                _ownerWindow.LocationChanged += OwnerWindow_PositionChanged;
                _ownerWindow.SizeChanged += OwnerWindow_SizeChanged;
                _ownerWindow.StateChanged += OwnerWindow_StateChanged;
                _ownerWindow.Closed += OwnerWindow_Closed;
            }

            this.Show();

            // With ReduceMotion on, the final visible state (opacity 1, no vertical offset) is
            // applied directly instead of playing ShowAnimation.
            var settings = Utilities.UserSettings.LoadSettings();
            if (settings.ReduceMotion)
            {
                BannerBorder.Opacity = 1;
                SlideTransform.Y = 0;
            }
            else
            {
                var showAnim = this.FindResource("ShowAnimation") as Storyboard;
                showAnim?.Begin(this);
            }
        }

        public void EnterDownloadMode()
        {
            // Invoke blocks the calling thread until the panels have switched.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => EnterDownloadMode()));
                return;
            }

            PromptPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            // Placeholder subtitle until an UpdateStatus call replaces it.
            txtSubtitle.Text = "Queued...";
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            EnterDownloadMode();
            DownloadRequested?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateProgress(double progress)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => UpdateProgress(progress)));
                return;
            }

            // Use a smooth animation instead of a snap jump
            var anim = new DoubleAnimation(progress, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Each call starts a new 250 ms ease-out animation toward the value and replaces any
            // running one. The text shows the target at once, formatted with F0, so 42.6 reads
            // "43%".
            ProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, anim);
            txtPercent.Text = $"{progress:F0}%";
        }

        public void UpdateStatus(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => UpdateStatus(message)));
                return;
            }
            txtSubtitle.Text = message;
        }

        public void MarkCompleted(string successMessage)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => MarkCompleted(successMessage)));
                return;
            }
            // Reuses UpdateProgress so the bar animates to full and the text reads 100%.
            UpdateProgress(100);
            txtSubtitle.Text = successMessage;
            IconText.Text = "\uE73E"; // Checkmark
        }

        public void MarkFailed(string errorMessage)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => MarkFailed(errorMessage)));
                return;
            }
            txtSubtitle.Text = errorMessage;
            // Progress is left where it stopped, so the bar still shows how far the download got.
            IconText.Text = "\uE783"; // Error icon
        }

        public void SetResult(bool success)
        {
            // Ignored if cancel or an owner close already set the result.
            _tcs.TrySetResult(success);
        }

        public CancellationToken GetCancellationToken()
        {
            return _cts.Token;
        }

        public async Task AutoCloseAfterDelayAsync(int milliseconds = 2000)
        {
            await Task.Delay(milliseconds);
            // The continuation after Delay may run off the UI thread, so hiding is dispatched when
            // needed.
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => HideWithAnimation());
            }
            else
            {
                HideWithAnimation();
            }
        }

        private void PositionAboveOwner()
        {
            // While the owner is minimized, OwnerWindow_StateChanged keeps the banner hidden, so
            // no placement is done.
            if (_ownerWindow == null || _ownerWindow.WindowState == WindowState.Minimized) return;
            if (this.ActualHeight == 0) return; // Wait until rendered

            double ownerLeft = _ownerWindow.Left;
            double ownerTop = _ownerWindow.Top;
            double ownerWidth = _ownerWindow.ActualWidth;

            double bannerWidth = ownerWidth - 20;

            // The resulting width equals the owner's ActualWidth, and the banner is left-aligned
            // with the owner.
            this.Width = bannerWidth + 20;

            this.Left = ownerLeft;

            // We place the banner so that its bottom overlaps the top of the Module Card by 5px
            // The module card top is 10px from ownerTop
            this.Top = ownerTop + 10 - this.ActualHeight + 5; // +5 for the overlap area

            // With owner Top 100 and banner height 60, Top is 100 + 10 − 60 + 5 = 55. With owner
            // Top 20 it would be −25, which is clamped to 5.
            if (this.Top < 0) this.Top = 5;
            if (this.Left < 0) this.Left = 5;
        }

        private void OwnerWindow_PositionChanged(object sender, EventArgs e) => PositionAboveOwner();
        private void OwnerWindow_SizeChanged(object sender, SizeChangedEventArgs e) => PositionAboveOwner();

        private void OwnerWindow_StateChanged(object sender, EventArgs e)
        {
            // Normal and Maximized both show the banner again unless it is closing.
            if (_ownerWindow?.WindowState == WindowState.Minimized)
            {
                // Hidden rather than closed, so restoring the owner can show the banner again.
                this.Hide();
            }
            else if (!_isClosing)
            {
                this.Show();
                PositionAboveOwner();
            }
        }

        private void OwnerWindow_Closed(object sender, EventArgs e)
        {
            // Resolves the decision as false before closing, so awaiting callers are released.
            _tcs.TrySetResult(false);
            CloseImmediately();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling also signals any download code that observes the token, even after the
            // prompt stage.
            _cts?.Cancel();
            // In the new flow, clicking X during the prompt means decline
            _tcs.TrySetResult(false);
            HideWithAnimation();
        }

        public void HideWithAnimation()
        {
            // Makes repeated hides harmless, for example a cancel click after
            // AutoCloseAfterDelayAsync has started hiding.
            if (_isClosing) return;
            _isClosing = true;

            var settings = Utilities.UserSettings.LoadSettings();
            if (settings.ReduceMotion)
            {
                CloseImmediately();
                return;
            }

            // The window closes only when the storyboard completes. Without the resource, it
            // closes at once.
            var hideAnim = this.FindResource("HideAnimation") as Storyboard;
            if (hideAnim != null)
            {
                hideAnim.Completed += (s, e) =>
                {
                    CloseImmediately();
                };
                hideAnim.Begin(this);
            }
            else
            {
                CloseImmediately();
            }
        }

        private void CloseImmediately()
        {
            // Unsubscribing stops the owner's events from calling into a closed banner.
            if (_ownerWindow != null)
            {
                _ownerWindow.LocationChanged -= OwnerWindow_PositionChanged;
                _ownerWindow.SizeChanged -= OwnerWindow_SizeChanged;
                _ownerWindow.StateChanged -= OwnerWindow_StateChanged;
                _ownerWindow.Closed -= OwnerWindow_Closed;
            }
            // Any exception from Close is ignored.
            try { this.Close(); } catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            _cts?.Dispose();
            // Fallback for any other close route: awaiting callers still receive false.
            _tcs.TrySetResult(false); // Force exit if closed abruptly
            base.OnClosed(e);
        }
    }
}
