/*
 * A progress dialog that other code drives: callers push status text and percentages through
 * methods that marshal onto the window's dispatcher, and they read a cancellation token to learn
 * when the user pressed Cancel. The single button requests cancellation while work runs and closes
 * the window once MarkCompleted or MarkFailed has set _isCompleted. The token source is disposed
 * when the window closes.
 */
using Selmelia.Utilities;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Selmelia.Views
{
    public partial class ModuleOperationDialog : Window
    {
        private CancellationTokenSource _cancellationTokenSource;
        private bool _isCompleted;

        /// <summary>
        /// The icon is a text glyph placed directly in HeaderIcon.
        /// </summary>
        public ModuleOperationDialog(string title = "Module Operation", string icon = "\uE896")
        {
            InitializeComponent();
            HeaderText.Text = title;
            HeaderIcon.Text = icon;
            StatusMessage.Text = "Preparing...";
            _cancellationTokenSource = new CancellationTokenSource();

            // Animate appearance (respect Reduce Motion preference)
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                Opacity = 1;
                return;
            }

            Opacity = 0;
            // Unlike the download window, the fade starts in the constructor rather than on
            // Loaded.
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            this.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        public void UpdateStatus(string message)
        {
            // Dispatcher.Invoke blocks the calling thread until the UI thread has applied the
            // text, so these methods can be called from worker threads.
            Dispatcher.Invoke(() => StatusMessage.Text = message);
        }

        public void UpdateProgress(double progress)
        {
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Value = progress;
                // F0 rounds to a whole number: for example, 42.6 shows as "43%".
                ProgressText.Text = $"{progress:F0}%";
            });
        }

        public void UpdateStatusAndProgress(string message, double progress)
        {
            Dispatcher.Invoke(() =>
            {
                StatusMessage.Text = message;
                ProgressBar.Value = progress;
                ProgressText.Text = $"{progress:F0}%";
            });
        }

        public void MarkCompleted(string successMessage = "Operation completed successfully!")
        {
            Dispatcher.Invoke(() =>
            {
                // Set on the UI thread, where btnCancel_Click also reads it, so the button
                // switches to closing from here on.
                _isCompleted = true;
                StatusMessage.Text = successMessage;
                ProgressBar.Value = 100;
                ProgressText.Text = "100%";
                btnCancel.Content = EmailSender.T("Close", null);
                // Re-enabled because a Cancel click disables the button.
                btnCancel.IsEnabled = true;
            });
        }

        public void MarkFailed(string errorMessage)
        {
            Dispatcher.Invoke(() =>
            {
                _isCompleted = true;
                StatusMessage.Text = "Error: " + errorMessage;
                btnCancel.Content = EmailSender.T("Close", null);
                btnCancel.IsEnabled = true;
                HeaderIcon.Text = "\uE783"; // Error icon
            });
        }

        public CancellationToken GetCancellationToken()
        {
            // The same token is returned for the whole life of the dialog, so one Cancel click
            // reaches every caller holding it.
            return _cancellationTokenSource.Token;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isCompleted)
            {
                Close();
            }
            else
            {
                // The button stays disabled until MarkCompleted or MarkFailed enables it again, so
                // cancellation can be requested only once.
                _cancellationTokenSource?.Cancel();
                btnCancel.IsEnabled = false;
                StatusMessage.Text = "Canceling...";
            }
        }

        public async Task AutoCloseAfterDelayAsync(int milliseconds = 1500)
        {
            // Waits on the caller's context, then fades out and closes on the UI thread, or closes
            // at once when Reduce Motion is on.
            await Task.Delay(milliseconds);
            Dispatcher.Invoke(() =>
            {
                if (UserSettings.LoadSettings().ReduceMotion)
                {
                    Close();
                    return;
                }

                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
                fadeOut.Completed += (s, e) => Close();
                this.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposed on close, after which the token source cannot be cancelled again.
            _cancellationTokenSource?.Dispose();
            base.OnClosed(e);
        }
    }
}
