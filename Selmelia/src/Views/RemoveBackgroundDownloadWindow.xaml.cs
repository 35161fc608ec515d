/*
 * Offers to download the two background-removal models, then runs the download and shows its
 * progress in this window. The window is its own data context, so its properties raise
 * PropertyChanged to refresh the XAML bindings. StartDownload runs on the UI thread and awaits
 * each missing model in turn. A Progress<double> callback writes a target percentage that two
 * DispatcherTimers read: one eases ProgressValue toward it, the other rebuilds StatusText. On
 * success the window closes through CloseWithAnimation; on failure or cancel it stays open with
 * the second button reading Close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;
using System.Threading;
using System.IO;
using System.ComponentModel;
using SDImage = System.Drawing.Image;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundDownloadWindow : Window, INotifyPropertyChanged
    {
        private string _statusText = EmailSender.T("Ready to download");
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Makes CloseWithAnimation act only on its first call.
        /// </summary>
        private bool _isClosingWithAnimation = false;
        /// <summary>
        /// Percentage from 0 to 100 written by the progress callback; ProgressValue eases toward it
        /// instead of jumping.
        /// </summary>
        private double _targetProgressValue = 0;
        private double _progressValue = 0;
        private bool _isDownloading = false;
        private DispatcherTimer _progressSmoothingTimer;
        private DispatcherTimer _speedUpdateTimer;
        private int _currentModelIndex = 0;
        private int _totalModels = 0;
        /// <summary>
        /// Starts at -1 so the first status update always passes the throttle in
        /// UpdateDownloadStatusText.
        /// </summary>
        private int _lastReportedPercentage = -1;
        /// <summary>
        /// MinValue makes the elapsed time enormous on the first check, so the first update is
        /// never throttled.
        /// </summary>
        private DateTime _lastTextUpdateTime = DateTime.MinValue;
        private string _currentModelDisplayName = "";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Smoothed value that only the smoothing timer and the reset paths write; the setter
        /// always raises PropertyChanged.
        /// </summary>
        public double ProgressValue
        {
            get { return _progressValue; }
            set
            {
                _progressValue = value;
                OnPropertyChanged("ProgressValue");
            }
        }

        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                OnPropertyChanged("StatusText");
            }
        }

        public bool IsDownloading
        {
            get { return _isDownloading; }
            set
            {
                _isDownloading = value;
                OnPropertyChanged("IsDownloading");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public RemoveBackgroundDownloadWindow()
        {
            InitializeComponent();

            // Bindings in the XAML resolve against this window's own properties.
            this.DataContext = this;

            _progressSmoothingTimer = new DispatcherTimer();
            // 16 ms gives roughly 60 easing steps per second.
            _progressSmoothingTimer.Interval = TimeSpan.FromMilliseconds(16);
            _progressSmoothingTimer.Tick += ProgressSmoothingTimer_Tick;

            _speedUpdateTimer = new DispatcherTimer();
            // Status text is rebuilt at most twice per second, whatever rate the progress
            // callbacks arrive at.
            _speedUpdateTimer.Interval = TimeSpan.FromMilliseconds(500);
            _speedUpdateTimer.Tick += SpeedUpdateTimer_Tick;

            UpdateDownloadSizeMessage();

            // With ReduceMotion the window appears at once; otherwise it starts transparent and
            // fades in over 200 ms after it loads.
            if (UserSettings.LoadSettings().ReduceMotion) { this.Opacity = 1; }
            else
            {
                this.Opacity = 0;
                this.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    this.BeginAnimation(OpacityProperty, fadeIn);
                };
            }
        }

        private void UpdateDownloadSizeMessage()
        {
            // Sums both model sizes because StartDownload fetches both by default, so the prompt
            // shows the full download size.
            long totalSizeMB = RemoveBackgroundUtility.GetModelSizeMB(RemoveBackgroundUtility.RembgModel.U2Net) +
                    RemoveBackgroundUtility.GetModelSizeMB(RemoveBackgroundUtility.RembgModel.U2NetP);

            txtMessage.Text = $"Background removal requires additional files ({totalSizeMB} MB). Would you like to download now?";
        }

        private void ProgressSmoothingTimer_Tick(object? sender, EventArgs e)
        {
            // Snaps to the target once within 0.1, so the easing stops instead of approaching
            // forever.
            if (Math.Abs(_progressValue - _targetProgressValue) < 0.1)
            {
                ProgressValue = _targetProgressValue;
                return;
            }

            // Moves 10% of the remaining gap each tick; from 0 toward 50 the value runs 5, 9.5,
            // 13.55, and so on.
            ProgressValue = ProgressValue + (_targetProgressValue - _progressValue) * 0.1;
        }

        private void SpeedUpdateTimer_Tick(object? sender, EventArgs e)
        {
            UpdateDownloadStatusText();
        }

        private void UpdateDownloadStatusText()
        {
            // No text is built while idle.
            if (!_isDownloading || _targetProgressValue < 0)
                return;

            // Uses the target rather than the displayed value, so the text can run slightly ahead
            // of the eased bar.
            int currentPercent = (int)Math.Round(_targetProgressValue);

            // Both values are whole numbers, so this skips only when the percent is unchanged and
            // less than a second has passed since the last update.
            if (Math.Abs(currentPercent - _lastReportedPercentage) < 1 &&
                (DateTime.Now - _lastTextUpdateTime).TotalMilliseconds < 1000)
                return;

            var status = new System.Text.StringBuilder();
            status.Append($"Downloading");

            if (_totalModels > 1)
            {
                // The index is shown counting from 1, so the second of two models reads "(2/2)".
                status.Append($" ({_currentModelIndex + 1}/{_totalModels})");
            }

            status.Append($"... {currentPercent}%");

            StatusText = status.ToString();
            _lastReportedPercentage = currentPercent;
            _lastTextUpdateTime = DateTime.Now;
        }

        private void DragHandle_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btnYes_Click(object? sender, RoutedEventArgs e)
        {
            StartDownload();
        }

        private void btnNo_Click(object? sender, RoutedEventArgs e)
        {
            // While a download runs this button cancels it; StartDownload's own exit paths later
            // clear IsDownloading.
            if (IsDownloading)
            {
                CancelDownload();
                this.btnNo.Content = EmailSender.T("Close");
            }
            else
            {
                CloseWithAnimation(false);
            }
        }

        /// <summary>
        /// Resets all progress state and creates a fresh token source, so the download can be
        /// retried after a failure or a cancel. Exceptions are caught inside because this async
        /// void method has no caller to observe them.
        /// </summary>
        private async void StartDownload()
        {
            try
            {
                IsDownloading = true;
                this.btnNo.Content = EmailSender.T("Cancel");
                _cancellationTokenSource = new CancellationTokenSource();
                StatusText = EmailSender.T("Starting download...");
                _targetProgressValue = 0;
                ProgressValue = 0;
                _lastReportedPercentage = -1;
                _lastTextUpdateTime = DateTime.MinValue;

                _progressSmoothingTimer.Start();
                _speedUpdateTimer.Start();

                // Always clear cache so we get fresh info about what's installed
                RemoveBackgroundUtility.InvalidateCache();
                RemoveBackgroundUtility.InvalidateModelRecommendation();

                // Download both models by default
                var modelsToDownload = new[]
                {
                    RemoveBackgroundUtility.RembgModel.U2Net,
                    RemoveBackgroundUtility.RembgModel.U2NetP
                };

                // Check if all required models are already installed
                bool allInstalled = true;
                // A single missing model is enough to go on to the download loop.
                foreach (var model in modelsToDownload)
                {
                    if (!RemoveBackgroundUtility.IsModelInstalled(model))
                    {
                        allInstalled = false;
                        break;
                    }
                }

                if (allInstalled)
                {
                    // All models already installed - complete immediately
                    _targetProgressValue = 100;
                    StatusText = EmailSender.T("Installation complete!");
                    _progressSmoothingTimer.Stop();
                    CloseWithAnimation(true);
                    return;
                }

                // Download missing models
                for (int i = 0; i < modelsToDownload.Length; i++)
                {
                    var model = modelsToDownload[i];

                    // Installed models are skipped and leave their share of the bar empty. If only
                    // U2NetP is missing (i = 1), the bar begins at 50 and the final 100 is set
                    // after the loop.
                    if (!RemoveBackgroundUtility.IsModelInstalled(model))
                    {
                        string modelName = RemoveBackgroundUtility.GetModelDisplayName(model);
                        long modelSize = RemoveBackgroundUtility.GetModelSizeMB(model);

                        _currentModelDisplayName = modelName;
                        _currentModelIndex = i;
                        // Set to the full list length rather than the number missing, so fetching
                        // only the second model still reads "(2/2)".
                        _totalModels = modelsToDownload.Length;

                        // Show simple status text (details are hidden)
                        StatusText = "Downloading...";

                        // Copies i so the callback keeps this model's index.
                        int modelIndex = i;
                        var progress = new Progress<double>(percent =>
                        {
                            // Each model fills an equal slice of the bar. For the second of two
                            // models at 40%: base 50 plus 40 / 2 gives 70. Progress<T> raises its
                            // callback on the context where it was created, here the UI thread.
                            double baseProgress = ((double)modelIndex / modelsToDownload.Length) * 100;
                            _targetProgressValue = baseProgress + (percent / modelsToDownload.Length);
                        });

                        var (success, errorMessage) = await RemoveBackgroundUtility.DownloadModelAsync(model, progress, _cancellationTokenSource.Token);

                        // On failure both timers stop and the window stays open showing the error,
                        // so the user can close it.
                        if (!success)
                        {
                            StatusText = "Model download failed: " + errorMessage;
                            _speedUpdateTimer.Stop();
                            _progressSmoothingTimer.Stop();

                            IsDownloading = false;
                            this.btnNo.Content = EmailSender.T("Close");
                            return;
                        }
                    }
                }

                // All models downloaded
                _targetProgressValue = 100;
                StatusText = "Installation complete!";

                // Clear cache before closing so the processing window gets fresh detection
                RemoveBackgroundUtility.InvalidateCache();
                // Both caches are cleared so later detection sees the newly installed files.
                OnnxRuntimeManager.InvalidateCache();

                // Update version tracking
                var latestVersion = ModuleVersionManager.GetLatestVersion(ModuleManager.ModuleType.RemoveBackground);
                // Falls back to "1.0.0" when no latest version is known.
                ModuleVersionManager.SetInstalledVersion(ModuleManager.ModuleType.RemoveBackground, !string.IsNullOrEmpty(latestVersion) ? latestVersion : "1.0.0");
                DownloadQueueService.Instance.RefreshModuleStates();

                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();

                CloseWithAnimation(true);
            }
            catch (OperationCanceledException)
            {
                // Reached when cancellation surfaces as an exception. The bar is reset and temp
                // files are swept again, since CancelDownload's sweep may have run while files
                // were still in use.
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                StatusText = EmailSender.T("Download cancelled.");
                _targetProgressValue = 0;
                ProgressValue = 0;
                CleanupTempFiles();

                IsDownloading = false;
                this.btnNo.Content = EmailSender.T("Close");
            }
            catch (Exception ex)
            {
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                // Unlike the cancel path, this path leaves temp files in place.
                StatusText = "Error: " + ex.Message;
                _targetProgressValue = 0;
                ProgressValue = 0;

                IsDownloading = false;
                this.btnNo.Content = EmailSender.T("Close");
            }
        }

        private void CancelDownload()
        {
            // Signals the token passed to DownloadModelAsync; the await in StartDownload then
            // finishes by one of its exit paths.
            _cancellationTokenSource?.Cancel();
            StatusText = EmailSender.T("Cancelling download...");
            // Runs immediately, while the download may still be finishing; any file that cannot be
            // deleted is skipped silently.
            CleanupTempFiles();
        }

        private void CleanupTempFiles()
        {
            string[] onnxRuntimePatterns = {
                "onnxruntime_*.zip",
                "onnxruntime_*.nupkg",
                "onnx_runtime_temp_*"
            };

            foreach (var pattern in onnxRuntimePatterns)
            {
                try
                {
                    // Each pattern and each file has its own try, so one failure to list or delete
                    // does not stop the rest of the sweep.
                    var files = Directory.GetFiles(Path.GetTempPath(), pattern);
                    foreach (var file in files)
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
                catch { }
            }

            // Also clean up temp model files (rembg_model_*, nobackground extraction temps)
            string[] modelPatterns = {
                "rembg_model_*.onnx",
                "nobackground*.tmp",
                "nobackground*.7z",
                "u2net*.onnx",
                "isnet*.onnx",
                "birefnet*.onnx"
            };

            foreach (var pattern in modelPatterns)
            {
                try
                {
                    var files = Directory.GetFiles(Path.GetTempPath(), pattern);
                    foreach (var file in files)
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
                catch { }
            }

            try
            {
                // Extraction folders are deleted recursively, including their contents.
                var dirs = Directory.GetDirectories(Path.GetTempPath(), "onnx_extract_*");
                foreach (var dir in dirs)
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
            }
            catch { }
        }

        private void CloseWithAnimation(bool success)
        {
            // Stops a second call from setting DialogResult again or starting another fade.
            if (_isClosingWithAnimation)
                return;

            _isClosingWithAnimation = true;

            // This value is what ShowDialog returns to the code that opened the window.
            this.DialogResult = success;

            if (UserSettings.LoadSettings().ReduceMotion) { this.Close(); }
            else
            {
                var fadeOut = new DoubleAnimation(1.0, 0, TimeSpan.FromMilliseconds(200));
                // Closes only after the fade-out completes, so the window is never removed while
                // still visible.
                fadeOut.Completed += (s, e) => { this.Close(); };
                this.BeginAnimation(OpacityProperty, fadeOut);
            }
        }

        private string FormatFileSize(long bytes, int decimalPlaces = 1)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int order = 0;

            // Divides by 1024 until the value is below 1024 or the unit reaches GB. For example,
            // 1,572,864 bytes becomes 1536 KB, then 1.5 MB.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }

            string format = "0";
            if (decimalPlaces > 0)
            {
                // The '#' digits are optional, so 2.0 prints as "2" and 1.25 with one place prints
                // as "1.3".
                format += "." + new string('#', decimalPlaces);
            }

            return $"{size.ToString(format)} {sizes[order]}";
        }

        private string FormatSpeed(double bytesPerSecond)
        {
            const double MAX_DISPLAY_SPEED = 100 * 1024 * 1024;
            // Rates are capped at 100 MB/s, so anything higher prints as "100.0 MB/s".
            bytesPerSecond = Math.Min(bytesPerSecond, MAX_DISPLAY_SPEED);

            // Picks the unit by threshold; for example, 2048 B/s prints as "2.0 KB/s".
            if (bytesPerSecond < 1024)
                return $"{bytesPerSecond:0} B/s";
            else if (bytesPerSecond < 1024 * 1024)
                return $"{bytesPerSecond / 1024:0.0} KB/s";
            else
                return $"{bytesPerSecond / (1024 * 1024):0.0} MB/s";
        }
    }
}
