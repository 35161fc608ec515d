/*
 * Shows a progress banner for a one-time setup step, placed so it overlaps the top edge of an
 * owner window and follows that window as it moves, resizes, minimizes and closes. A caller shows
 * it with ShowAboveWindow and reports through UpdateProgress, UpdateStatus, MarkCompleted or
 * MarkFailed from any thread. It reads GetCancellationToken to observe the Cancel button, and ends
 * the banner with HideWithAnimation or AutoCloseAfterDelayAsync. The _isClosing flag keeps closing
 * to a single pass, and CloseImmediately detaches the owner handlers before the window closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Selmelia.Views
{
    public partial class FirstTimeSetupBanner : Window
    {
        /// <summary>
        /// Created in the constructor, cancelled by the Cancel button and disposed in OnClosed.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set on the first HideWithAnimation call; it makes later calls no-ops and stops a
        /// restored owner from showing the banner again.
        /// </summary>
        private bool _isClosing;
        private Window? _ownerWindow;

        public FirstTimeSetupBanner()
        {
            InitializeComponent();
            _cts = new CancellationTokenSource();
            // The banner appears without taking keyboard focus from the owner window.
            ShowActivated = false;

            // PositionAboveOwner skips work while ActualHeight is 0, so these layout events redo
            // the placement once the real height is known.
            Loaded += (s, e) =>
            {
                PositionAboveOwner();
            };

            SizeChanged += (s, e) =>
            {
                PositionAboveOwner();
            };
        }

        /// <summary>
        /// Shows the popup above the specified window
        /// </summary>
        public void ShowAboveWindow(Window owner, string toolName)
        {
            _ownerWindow = owner;
            if (_ownerWindow != null)
            {
                Owner = _ownerWindow;
            }

            // The title is built from a translated format string with the tool name substituted
            // for {0}.
            txtTitle.Text = string.Format(Utilities.EmailSender.T("First-time Setup: {0}"), toolName);
            txtSubtitle.Text = Utilities.EmailSender.T("Preparing for first use (one-time)");

            PositionAboveOwner();

            if (_ownerWindow != null)
            {
                // These subscriptions are removed in CloseImmediately; each ShowAboveWindow call
                // adds one more set.
                _ownerWindow.LocationChanged += OwnerWindow_PositionChanged;
                _ownerWindow.SizeChanged += OwnerWindow_SizeChanged;
                _ownerWindow.StateChanged += OwnerWindow_StateChanged;
                _ownerWindow.Closed += OwnerWindow_Closed;
            }

            Show();

            // Play slide-in animation
            var s = Utilities.UserSettings.LoadSettings();
            // With reduced motion the storyboard is skipped, and the banner's opacity and slide
            // offset are set straight to their shown values.
            if (s.ReduceMotion)
            {
                BannerBorder.Opacity = 1;
                SlideTransform.Y = 0;
                return;
            }
            var storyboard = FindResource("ShowAnimation") as Storyboard;
            storyboard?.Begin(this);
        }

        /// <summary>
        /// Updates the progress bar with smooth animation
        /// </summary>
        public void UpdateProgress(double progress)
        {
            // Marshals synchronously to the UI thread so worker threads can report progress; the
            // same pattern guards each public updater below.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateProgress(progress));
                return;
            }

            // Animates from whatever value the bar currently shows, so a new call during a running
            // animation takes over smoothly. For example, 42.6 eases in over 250 ms while the
            // label reads 43% at once.
            var animation = new DoubleAnimation(progress, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            ProgressBar.BeginAnimation(ProgressBar.ValueProperty, animation);
            txtPercent.Text = $"{progress:F0}%";
        }

        /// <summary>
        /// Updates the subtitle message
        /// </summary>
        public void UpdateStatus(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateStatus(message));
                return;
            }
            txtSubtitle.Text = message;
        }

        /// <summary>
        /// Marks the operation as completed
        /// </summary>
        public void MarkCompleted(string successMessage)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => MarkCompleted(successMessage));
                return;
            }

            // Forces the bar and label to 100% even if the last reported value was lower;
            // MarkFailed leaves the progress as it was.
            UpdateProgress(100);
            txtSubtitle.Text = successMessage;
            IconText.Text = "\uE73E"; // Checkmark
        }

        /// <summary>
        /// Marks the operation as failed
        /// </summary>
        public void MarkFailed(string errorMessage)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => MarkFailed(errorMessage));
                return;
            }

            txtSubtitle.Text = errorMessage;
            IconText.Text = "\uE783"; // Warning icon
        }

        /// <summary>
        /// Gets the cancellation token for this operation
        /// </summary>
        public System.Threading.CancellationToken GetCancellationToken()
        {
            return _cts!.Token;
        }

        /// <summary>
        /// Automatically closes the banner after a delay
        /// </summary>
        public async Task AutoCloseAfterDelayAsync(int milliseconds = 1500)
        {
            // After the delay the continuation may not be on the UI thread, hence the dispatcher
            // check.
            await Task.Delay(milliseconds);
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(HideWithAnimation);
                return;
            }

            HideWithAnimation();
        }

        private void PositionAboveOwner()
        {
            // There is nothing to place against while there is no owner or the owner is minimized.
            if (_ownerWindow == null || _ownerWindow.WindowState == WindowState.Minimized)
            {
                return;
            }

            if (ActualHeight == 0)
            {
                return;
            }

            // The result makes the banner as wide as the owner, left-aligned with it, and ending
            // 15 px below the owner's top edge: an owner Top of 200 and a banner height of 80 give
            // Top 135. Negative Top or Left values are pulled back to 5.
            var left = _ownerWindow.Left + 10;
            var top = _ownerWindow.Top + 10;

            double availableWidth = _ownerWindow.ActualWidth - 20;

            Width = availableWidth + 20;
            Left = left - 10;
            Top = top - ActualHeight + 5;

            if (Top < 0) Top = 5;
            if (Left < 0) Left = 5;
        }

        private void OwnerWindow_PositionChanged(object? sender, EventArgs e)
        {
            PositionAboveOwner();
        }

        private void OwnerWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PositionAboveOwner();
        }

        private void OwnerWindow_StateChanged(object? sender, EventArgs e)
        {
            // Hiding keeps the window alive so it can return when the owner is restored, unless
            // closing has already begun.
            if (_ownerWindow?.WindowState == WindowState.Minimized)
            {
                Hide();
            }
            else if (_ownerWindow != null && !_isClosing)
            {
                Show();
                PositionAboveOwner();
            }
        }

        private void OwnerWindow_Closed(object? sender, EventArgs e)
        {
            CloseImmediately();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Signals the token handed out by GetCancellationToken, then starts the close.
            _cts?.Cancel();
            HideWithAnimation();
        }

        public void HideWithAnimation()
        {
            if (_isClosing)
            {
                return;
            }

            // This is set before any close path runs, so a second cancel or an auto-close cannot
            // start another close.
            _isClosing = true;

            var s = Utilities.UserSettings.LoadSettings();
            if (s.ReduceMotion)
            {
                CloseImmediately();
                return;
            }

            var storyboard = FindResource("HideAnimation") as Storyboard;
            if (storyboard != null)
            {
                // The window closes only when the hide storyboard finishes; if the resource is
                // missing, it closes at once.
                storyboard.Completed += (s, e) => CloseImmediately();
                storyboard.Begin(this);
            }
            else
            {
                CloseImmediately();
            }
        }

        private void CloseImmediately()
        {
            // After this detaching, the owner's events no longer call into the closed banner.
            if (_ownerWindow != null)
            {
                _ownerWindow.LocationChanged -= OwnerWindow_PositionChanged;
                _ownerWindow.SizeChanged -= OwnerWindow_SizeChanged;
                _ownerWindow.StateChanged -= OwnerWindow_StateChanged;
                _ownerWindow.Closed -= OwnerWindow_Closed;
            }

            // Any exception thrown by Close is ignored.
            try
            {
                Close();
            }
            catch
            {
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Releases the token source once the window has closed, whichever path closed it.
            _cts?.Dispose();
            base.OnClosed(e);
        }
    }
}
