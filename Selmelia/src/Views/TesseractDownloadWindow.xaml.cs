/*
 * Shows a dialog that asks whether to install the Tesseract OCR module, then downloads its zip
 * archive to a temp file, extracts it into the module folder and records the installed OCR
 * version. The download loop only writes shared fields: bytes read, smoothed speed and a target
 * percentage. Two dispatcher timers read those fields, one easing the bound progress bar toward
 * the target and one rebuilding the status line. Every close goes through a fade-out (skipped when
 * ReduceMotion is set), and closing before a successful install cancels any running download and
 * removes the partial file.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class TesseractDownloadWindow : Window, INotifyPropertyChanged
    {
        private const string DownloadUrl = "https://downloads.example/Tesseract-OCR.zip";

        /// <summary>
        /// Fixed name in the system temp folder, so each run overwrites the archive left by an
        /// earlier one.
        /// </summary>
        private string _tempDownloadFile;
        private string _destinationFolder;
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Percentage (0 to 100) set by the download loop; ProgressValue only moves toward it on
        /// smoothing ticks.
        /// </summary>
        private double _targetProgressValue = 0;
        private double _progressValue = 0;

        public event PropertyChangedEventHandler PropertyChanged;

        public double ProgressValue
        {
            get => _progressValue;
            set
            {
                _progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }

        private string _statusText = "Ready to download";
        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        private string _messageText;
        public string MessageText
        {
            get => _messageText;
            set
            {
                _messageText = value;
                OnPropertyChanged(nameof(MessageText));
            }
        }

        private bool _isDownloading = false;
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                _isDownloading = value;
                OnPropertyChanged(nameof(IsDownloading));
            }
        }

        /// <summary>
        /// Together these two flags let OnClosing tell a user-initiated close, which must be turned
        /// into an animated close, from the final Close() issued once the fade has finished.
        /// </summary>
        private bool _isClosingWithAnimation = false;
        private bool _allowImmediateClose = false;

        DispatcherTimer _speedUpdateTimer;
        DispatcherTimer _progressSmoothingTimer;
        Stopwatch _speedStopwatch = new Stopwatch();
        long _lastBytesRead = 0;
        long _totalBytes = 0;
        double _currentSpeed = 0;
        /// <summary>
        /// Starts at -1 and _lastTextUpdateTime at MinValue so that the first status refresh always
        /// passes the throttle.
        /// </summary>
        int _lastReportedPercentage = -1;
        DateTime _lastTextUpdateTime = DateTime.MinValue;

        public TesseractDownloadWindow()
        {
            InitializeComponent();
            DataContext = this;

            // The OCR binaries go into a "tesseract" folder under the effective module root.
            string modulesRoot = ResourcePathResolver.GetEffectiveModuleRoot(true);
            _destinationFolder = Path.Combine(modulesRoot, "tesseract");
            _tempDownloadFile = Path.Combine(Path.GetTempPath(), "tesseract_ocr_temp.zip");

            MessageText = "OCR text extraction requires Tesseract OCR (86MB). Download now?";

            _speedUpdateTimer = new System.Windows.Threading.DispatcherTimer();
            _speedUpdateTimer.Interval = TimeSpan.FromMilliseconds(500);
            _speedUpdateTimer.Tick += (s, e) => UpdateDownloadStatusText();

            _progressSmoothingTimer = new System.Windows.Threading.DispatcherTimer();
            _progressSmoothingTimer.Interval = TimeSpan.FromMilliseconds(16);
            _progressSmoothingTimer.Tick += ProgressSmoothingTimer_Tick;

            // With ReduceMotion the window is shown fully opaque and the early return skips only
            // the fade-in wiring below; the timers are already set up.
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                Opacity = 1;
                return;
            }

            Opacity = 0;
            Loaded += (s, e) =>
            {
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, new System.Windows.Duration(TimeSpan.FromMilliseconds(200)));
                BeginAnimation(OpacityProperty, fadeIn);
            };
        }

        /// <summary>
        /// Each 16 ms tick covers 10% of the remaining gap, giving an ease-out curve, and snaps
        /// once within 0.1 so the bar does not creep forever. Example: from 0 toward 50 it goes 5,
        /// 9.5, 13.55, and so on.
        /// </summary>
        private void ProgressSmoothingTimer_Tick(object sender, EventArgs e)
        {
            if (Math.Abs(_progressValue - _targetProgressValue) < 0.1)
            {
                ProgressValue = _targetProgressValue;
            }
            else
            {
                ProgressValue += (_targetProgressValue - _progressValue) * 0.1;
            }
        }

        /// <summary>
        /// Runs every 500 ms but rewrites the text only when the rounded percentage has moved by at
        /// least one point or a second has passed. Example: target 45.6 rounds to 46; after 45 was
        /// last reported it refreshes at once. When the size is unknown the target stays 0, so only
        /// the one-second rule fires.
        /// </summary>
        private void UpdateDownloadStatusText()
        {
            if (!_isDownloading || _targetProgressValue < 0) return;

            int currentPercentage = (int)Math.Round(_targetProgressValue);

            bool percentageChanged = Math.Abs(currentPercentage - _lastReportedPercentage) >= 1;
            bool timeElapsed = (DateTime.Now - _lastTextUpdateTime).TotalMilliseconds >= 1000;

            if (!percentageChanged && !timeElapsed) return;

            var statusBuilder = new System.Text.StringBuilder("Downloading... ");

            // _totalBytes is -1 when the server sent no Content-Length, and then only the byte
            // count is shown.
            if (_totalBytes > 0)
            {
                statusBuilder.Append($"{currentPercentage}% ");
                statusBuilder.Append($"({FormatFileSize(_lastBytesRead)} of {FormatFileSize(_totalBytes)})");
            }
            else
            {
                statusBuilder.Append($"{FormatFileSize(_lastBytesRead)} downloaded");
            }

            if (_currentSpeed > 0)
            {
                statusBuilder.Append($" - {FormatSpeed(_currentSpeed)}");
            }

            StatusText = statusBuilder.ToString();
            _lastReportedPercentage = currentPercentage;
            _lastTextUpdateTime = DateTime.Now;
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            StartDownload();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            // During a download the button cancels and becomes "Close"; otherwise it closes with
            // the fade.
            if (IsDownloading)
            {
                CancelDownload();
                btnNo.Content = "Close";
                DialogResult = false;
            }
            else
            {
                CloseWithAnimation(false);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The first close request is cancelled and replayed through CloseWithAnimation, which
            // sets _allowImmediateClose before calling Close() again, so the second pass reaches
            // the code below.
            if (!_allowImmediateClose && !_isClosingWithAnimation)
            {
                e.Cancel = true;
                CloseWithAnimation(DialogResult);
                return;
            }

            base.OnClosing(e);
            // Anything other than a completed install counts as a cancel, and the partial download
            // is removed.
            if (IsDownloading || DialogResult != true)
            {
                CancelDownload();
                DialogResult = false;
            }
        }

        /// <summary>
        /// async void entry from the button handler, so every failure is caught here and turned
        /// into status text. A cancel arrives as OperationCanceledException from the read loop;
        /// other download errors come back as false.
        /// </summary>
        private async void StartDownload()
        {
            try
            {
                IsDownloading = true;
                btnNo.Content = "Cancel";
                Directory.CreateDirectory(_destinationFolder);
                _cancellationTokenSource = new CancellationTokenSource();

                StatusText = "Starting download...";
                _targetProgressValue = 0;
                ProgressValue = 0;
                // Per-run state is reset before the timers start so a retry after a failure or
                // cancel does not show stale speed or percentage.
                _speedStopwatch.Restart();
                _currentSpeed = 0;
                _lastReportedPercentage = -1;
                _lastTextUpdateTime = DateTime.MinValue;

                _speedUpdateTimer.Start();
                _progressSmoothingTimer.Start();

                bool success = await TryDownloadFromUrl(DownloadUrl);
                if (!success)
                {
                    _speedUpdateTimer.Stop();
                    _progressSmoothingTimer.Stop();
                    StatusText = "Download failed. Please check your internet connection and try again.";
                    IsDownloading = false;
                    btnNo.Content = "Close";
                    return;
                }

                _speedUpdateTimer.Stop();
                // Only the status timer stops; the smoothing timer keeps running during extraction
                // so the bar eases up to 100 while files are copied.
                _targetProgressValue = 100;
                StatusText = "Download complete! Setting up...";

                await ExtractFiles();

                _progressSmoothingTimer.Stop();

                // Update version tracking
                DownloadQueueService.Instance.InvalidateModuleCaches(ModuleManager.ModuleType.OCR);
                var ocrVersion = ModuleVersionManager.GetLatestVersion(ModuleManager.ModuleType.OCR);
                // Falls back to "1.0.0" when no latest version is known, so a version is always
                // recorded after a successful install.
                ModuleVersionManager.SetInstalledVersion(ModuleManager.ModuleType.OCR, !string.IsNullOrEmpty(ocrVersion) ? ocrVersion : "1.0.0");
                DownloadQueueService.Instance.RefreshModuleStates();

                StatusText = "Installation complete!";
                IsDownloading = false;
                CloseWithAnimation(true);
            }
            catch (OperationCanceledException)
            {
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                StatusText = "Download cancelled.";
                _targetProgressValue = 0;
                ProgressValue = 0;
                CleanupTempFiles();
                IsDownloading = false;
                btnNo.Content = "Close";
            }
            catch (Exception ex)
            {
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                StatusText = $"Error: {ex.Message}";
                _targetProgressValue = 0;
                ProgressValue = 0;
                IsDownloading = false;
                btnNo.Content = "Close";
            }
        }

        private async Task ExtractFiles()
        {
            StatusText = "Setting up...";
            // Unpacking and copying run on a worker thread so the dialog keeps repainting;
            // StatusText is set beforehand on the calling thread.
            await Task.Run(() =>
            {
                string tempExtractFolder = Path.Combine(Path.GetTempPath(), "tesseract_extract_temp");
                // A leftover folder from an earlier run is removed so old files are not mixed into
                // this copy.
                if (Directory.Exists(tempExtractFolder)) Directory.Delete(tempExtractFolder, true);
                Directory.CreateDirectory(tempExtractFolder);

                ZipFile.ExtractToDirectory(_tempDownloadFile, tempExtractFolder);

                // Archives that wrap everything in a top-level "Tesseract-OCR" folder are copied
                // from inside it; otherwise the extraction root is used as-is.
                string sourceFolder = Path.Combine(tempExtractFolder, "Tesseract-OCR");
                if (!Directory.Exists(sourceFolder))
                {
                    sourceFolder = tempExtractFolder;
                }

                // Files are copied with overwrite onto any existing installation, and nothing
                // already in the destination is deleted.
                CopyDirectory(sourceFolder, _destinationFolder);

                // Makes sure the tessdata directory exists even if the archive did not contain
                // one.
                string tessdataDir = Path.Combine(_destinationFolder, "tessdata");
                if (!Directory.Exists(tessdataDir))
                {
                    Directory.CreateDirectory(tessdataDir);
                }

                // Temp cleanup failures are ignored because the install itself has already been
                // copied into place.
                try
                {
                    if (File.Exists(_tempDownloadFile)) File.Delete(_tempDownloadFile);
                    if (Directory.Exists(tempExtractFolder)) Directory.Delete(tempExtractFolder, true);
                }
                catch { }
            });
        }

        /// <summary>
        /// Mirrors the tree by swapping the source prefix for the destination in each full path:
        /// directories first so every file copy has its parent folder. Example:
        /// sourceDir\tessdata\x becomes destDir\tessdata\x.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (var sourcePath in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(sourcePath.Replace(sourceDir, destDir));
            }

            foreach (var sourcePath in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
            {
                File.Copy(sourcePath, sourcePath.Replace(sourceDir, destDir), true);
            }
        }

        private async Task<bool> TryDownloadFromUrl(string url)
        {
            try
            {
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromMinutes(10);

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk in chunks rather than buffered whole in memory.
                var response = await httpClient.GetAsync(
                    url,
                    HttpCompletionOption.ResponseHeadersRead,
                    _cancellationTokenSource.Token);

                response.EnsureSuccessStatusCode();

                // -1 marks an unknown length; the loop then never updates the target percentage.
                _totalBytes = response.Content.Headers.ContentLength ?? -1;

                using (var fileStream = new FileStream(_tempDownloadFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var downloadStream = await response.Content.ReadAsStreamAsync())
                {
                    var buffer = new byte[8192];
                    int bytesRead;
                    long totalBytesRead = 0;

                    DateTime lastTimeCheck = DateTime.Now;
                    long lastBytesForSpeedCalc = 0;

                    while ((bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource.Token)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, _cancellationTokenSource.Token);

                        totalBytesRead += bytesRead;
                        _lastBytesRead = totalBytesRead;

                        DateTime now = DateTime.Now;
                        double elapsedSeconds = (now - lastTimeCheck).TotalSeconds;

                        // Speed is sampled at most every half second and blended 70/30 with the
                        // previous value to damp jumps. Example: old 1,000,000 B/s, sample
                        // 2,000,000 B/s gives 1,300,000 B/s. The first sample is taken as-is.
                        if (elapsedSeconds >= 0.5)
                        {
                            double currentBytesPerSecond = (totalBytesRead - lastBytesForSpeedCalc) / elapsedSeconds;
                            if (_currentSpeed == 0) _currentSpeed = currentBytesPerSecond;
                            else _currentSpeed = (_currentSpeed * 0.7) + (currentBytesPerSecond * 0.3);

                            lastBytesForSpeedCalc = totalBytesRead;
                            lastTimeCheck = now;
                        }

                        if (_totalBytes > 0)
                        {
                            double percentage = (double)totalBytesRead / _totalBytes * 100;
                            _targetProgressValue = percentage;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Cancellation is rethrown so StartDownload's cancel branch handles it; any other
                // error is reported as false with its message in the status.
                if (ex is OperationCanceledException) throw;

                StatusText = $"Download error: {ex.Message}";
                return false;
            }
        }

        private void CancelDownload()
        {
            // Cancelling the token makes the pending read or write throw, which ends StartDownload
            // through its cancel branch. That branch calls CleanupTempFiles again after the file
            // stream is closed, covering a delete that fails here while the file is still open.
            _cancellationTokenSource?.Cancel();
            StatusText = "Cancelling download...";
            CleanupTempFiles();
        }

        private void CleanupTempFiles()
        {
            if (File.Exists(_tempDownloadFile))
            {
                try { File.Delete(_tempDownloadFile); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or reaches GB. Example: 1536 bytes
        /// gives "1.5 KB", and 2048 gives "2 KB" because the format drops a zero decimal.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.#} {sizes[order]}";
        }

        /// <summary>
        /// Example: 1,300,000 B/s is at least 1 MiB, so it shows as "1.2 MB/s".
        /// </summary>
        private string FormatSpeed(double bytesPerSecond)
        {
            if (bytesPerSecond < 1024) return $"{bytesPerSecond:0} B/s";
            if (bytesPerSecond < 1024 * 1024) return $"{(bytesPerSecond / 1024):0.0} KB/s";
            return $"{(bytesPerSecond / (1024 * 1024)):0.0} MB/s";
        }

        protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private void CloseWithAnimation(bool? dialogResult)
        {
            // Makes repeat calls (a second click, or OnClosing replaying a close) no-ops once a
            // close is under way.
            if (_isClosingWithAnimation) return;
            _isClosingWithAnimation = true;

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                _allowImmediateClose = true;
                DialogResult = dialogResult;
                Close();
                return;
            }

            // Fades from the current opacity rather than from 1, so a close during the fade-in
            // does not jump.
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(Opacity, 0, new System.Windows.Duration(TimeSpan.FromMilliseconds(180)));
            fadeOut.Completed += (_, _) =>
            {
                _allowImmediateClose = true;
                DialogResult = dialogResult;
                Close();
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }
    }
}
