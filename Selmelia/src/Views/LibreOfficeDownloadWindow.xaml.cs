/*
 * Downloads either the base LibreOffice package or one language pack as a .7z archive into the
 * temp folder, unpacks it with 7za and copies the result under the module folder, showing progress
 * in a window that binds to its own properties. Clicking Yes runs StartDownload, which starts two
 * UI timers, awaits TryDownloadFromUrl, runs ExtractFiles on a worker thread, and then records the
 * installed version and refreshes module caches. The download loop writes byte counts, speed and a
 * target percentage into shared fields that the timers read: one timer eases ProgressValue toward
 * the target, and the other rebuilds StatusText. Every close goes through CloseWithAnimation, and
 * OnClosing cancels any download still running or any close that does not end with a true result.
 */
using Selmelia.Utilities;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Selmelia.Views
{
    public partial class LibreOfficeDownloadWindow : Window, INotifyPropertyChanged
    {
        private const string BaseDownloadUrl = "https://files.example/libreoffice.7z";
        private const string LanguagePackUrlTemplate = "https://files.example/libre-languages/{0}.7z";

        /// <summary>
        /// Chooses the mode for the whole window: base package or language pack decides the URL,
        /// the temp file and folder names, and where extracted files are copied.
        /// </summary>
        private readonly bool _downloadingBase;
        private readonly string _languageCode;
        /// <summary>
        /// The path is fixed per mode and language code, so a later attempt overwrites the earlier
        /// partial file through FileMode.Create.
        /// </summary>
        private readonly string _tempDownloadFile;
        private readonly string _destinationFolder;

        /// <summary>
        /// A new source is created on each StartDownload, and the field is null before the first
        /// one, which is why CancelDownload uses the null-conditional call.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private double _progressValue = 0;
        private string _statusText = EmailSender.T("Ready to download", null);
        private string _messageText;
        private bool _isDownloading = false;
        private readonly Stopwatch _speedStopwatch = new Stopwatch();
        /// <summary>
        /// These two flags gate OnClosing: _isClosingWithAnimation stops a second fade from
        /// starting, and _allowImmediateClose lets the final Close through once the fade has
        /// finished.
        /// </summary>
        private bool _isClosingWithAnimation;
        private bool _allowImmediateClose;

        private readonly DispatcherTimer _speedUpdateTimer;
        private readonly DispatcherTimer _progressSmoothingTimer;
        /// <summary>
        /// Written by the download loop and read on timer ticks. The loop's awaits have no
        /// ConfigureAwait(false), so when it is started from the button click its continuations
        /// resume on the UI thread, where the ticks also run.
        /// </summary>
        private long _lastBytesRead;
        /// <summary>
        /// Set to -1 when the response has no Content-Length. In that case the status shows only
        /// the bytes downloaded, and the target percentage stays at the 0 it was reset to.
        /// </summary>
        private long _totalBytes = 0;
        private double _currentSpeed = 0;

        /// <summary>
        /// The value the smoothing timer eases ProgressValue toward. It is set from the bytes read
        /// during download and forced to 100 once the download ends.
        /// </summary>
        private double _targetProgressValue = 0; 
        /// <summary>
        /// Starts at -1 so the first status tick always counts as a change.
        /// </summary>
        private int _lastReportedPercentage = -1;
        private DateTime _lastTextUpdateTime = DateTime.MinValue;

        public event PropertyChangedEventHandler? PropertyChanged;

        public double ProgressValue
        {
            get { return _progressValue; }
            set { _progressValue = value; OnPropertyChanged(nameof(ProgressValue)); }
        }

        public string StatusText
        {
            get { return _statusText; }
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        public string MessageText
        {
            get { return _messageText; }
            set { _messageText = value; OnPropertyChanged(nameof(MessageText)); }
        }

        public bool IsDownloading
        {
            get { return _isDownloading; }
            set { _isDownloading = value; OnPropertyChanged(nameof(IsDownloading)); }
        }

        /// <summary>
        /// Defaults to the base package download with no language code.
        /// </summary>
        public LibreOfficeDownloadWindow() : this(true, null) { }

        public LibreOfficeDownloadWindow(bool downloadBase, string languageCode)
        {
            InitializeComponent();
            this.DataContext = this;

            _downloadingBase = downloadBase;
            _languageCode = languageCode;

            // The settings are read once here to resolve the destination folder and to decide on
            // the fade-in below.
            var settings = UserSettings.LoadSettings();
            var effectiveRoot = ResourcePathResolver.GetEffectiveModuleRoot(settings, true);
            string moduleSubdir = ModuleManager.GetModuleSubdirectory(ModuleManager.ModuleType.LibreOffice);

            _destinationFolder = Path.Combine(effectiveRoot, moduleSubdir, "libreoffice");

            if (_downloadingBase)
            {
                _tempDownloadFile = Path.Combine(Path.GetTempPath(), "libreoffice_base_temp.7z");
                MessageText = EmailSender.T("Office format conversion requires additional files (503MB). Would you like to download these files now?", null);
            }
            else
            {
                _tempDownloadFile = Path.Combine(Path.GetTempPath(), "libreoffice_lang_" + languageCode + "_temp.7z");
                string friendlyName = LibreOfficeUtility.GetFriendlyLanguageName(languageCode);
                MessageText = "Language pack for " + friendlyName + " is required (3MB). Download now?";
            }

            _speedUpdateTimer = new DispatcherTimer();
            // The status text is rebuilt at most twice a second, and UpdateDownloadStatusText
            // throttles it further.
            _speedUpdateTimer.Interval = TimeSpan.FromMilliseconds(500);
            _speedUpdateTimer.Tick += (s, e) => 
            {
                UpdateDownloadStatusText();
            };

            _progressSmoothingTimer = new DispatcherTimer();
            // A 16 ms interval gives about 60 easing steps per second.
            _progressSmoothingTimer.Interval = TimeSpan.FromMilliseconds(16);
            _progressSmoothingTimer.Tick += ProgressSmoothingTimer_Tick;

            // Animate appearance (respect Reduce Motion preference)
            if (settings.ReduceMotion)
            {
                Opacity = 1;
                return;
            }

            Opacity = 0;
            // The fade waits for Loaded so the animation runs on a window that is already shown.
            Loaded += (s, e) =>
            {
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                this.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            };
        }

        private void ProgressSmoothingTimer_Tick(object? sender, EventArgs e)
        {
            if (Math.Abs(_progressValue - _targetProgressValue) < 0.1)
            {
                ProgressValue = _targetProgressValue;
                return;
            }

            double step = (_targetProgressValue - _progressValue) * 0.1;
            ProgressValue += step;
        }

        private void UpdateDownloadStatusText()
        {
            // Does nothing outside a running download.
            if (!_isDownloading || _targetProgressValue < 0) return;

            int currentPercentage = (int)Math.Round(_targetProgressValue);

            // Text is rewritten only when the rounded percentage moved by at least one point or
            // one second has passed. With an unknown size the percentage stays 0, so after the
            // first tick only the one-second rule applies.
            bool changedSignificantly = Math.Abs(currentPercentage - _lastReportedPercentage) >= 1;
            bool timeElapsed = (DateTime.Now - _lastTextUpdateTime).TotalMilliseconds >= 1000;

            if (!changedSignificantly && !timeElapsed) return;

            var statusBuilder = new System.Text.StringBuilder(EmailSender.T("Downloading", null) + "... ");
            // The percentage and the "x of y" part need a known total size.
            if (_totalBytes > 0)
            {
                statusBuilder.Append($"{currentPercentage}% ");
                statusBuilder.Append($"({FormatFileSize(_lastBytesRead)} of {FormatFileSize(_totalBytes)})");
            }
            else
            {
                statusBuilder.Append($"{FormatFileSize(_lastBytesRead)} downloaded");
            }

            // Speed is left out until the first measurement of at least 0.5 s has been made in
            // TryDownloadFromUrl.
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
            this.DragMove();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            StartDownload();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, so this path still goes
            // through OnClosing and its fade.
            if (IsDownloading)
            {
                CancelDownload();
                btnNo.Content = EmailSender.T("Close", null);
                this.DialogResult = false;
            }
            else
            {
                CloseWithAnimation(false);
            }
        }

        /// <summary>
        /// The first close attempt is cancelled and replayed through CloseWithAnimation. The Close
        /// that the fade issues later passes because _allowImmediateClose is then true.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_allowImmediateClose && !_isClosingWithAnimation)
            {
                e.Cancel = true;
                CloseWithAnimation(this.DialogResult);
                return;
            }

            base.OnClosing(e);
            // Any close that does not carry DialogResult true cancels the token and deletes the
            // temp archive.
            if (IsDownloading || this.DialogResult != true)
            {
                CancelDownload();
                this.DialogResult = false;
            }
        }

        /// <summary>
        /// Exceptions are handled inside because an async void method has no caller to receive
        /// them. Cancellation and general failures each stop both timers and turn the button back
        /// into Close.
        /// </summary>
        private async void StartDownload()
        {
            try
            {
                IsDownloading = true;
                btnNo.Content = EmailSender.T("Cancel", null);
                Directory.CreateDirectory(_destinationFolder);
                _cancellationTokenSource = new CancellationTokenSource();

                StatusText = EmailSender.T("Starting download...", null);

                // Resets the state so a retry after a failure or a cancel starts from 0, and its
                // first status tick always reports.
                _targetProgressValue = 0;
                ProgressValue = 0;
                _speedStopwatch.Restart();
                _currentSpeed = 0;
                _lastReportedPercentage = -1;
                _lastTextUpdateTime = DateTime.MinValue;

                _speedUpdateTimer.Start();
                _progressSmoothingTimer.Start();

                string url = _downloadingBase ? BaseDownloadUrl : string.Format(LanguagePackUrlTemplate, _languageCode);
                bool downloadSuccess = await TryDownloadFromUrl(url);

                // TryDownloadFromUrl has already written its own error text before returning
                // false, and this generic message replaces it.
                if (!downloadSuccess)
                {
                    _speedUpdateTimer.Stop();
                    _progressSmoothingTimer.Stop();
                    StatusText = EmailSender.T("Download failed. Please check your internet connection and try again.", null);
                    IsDownloading = false;
                    btnNo.Content = EmailSender.T("Close", null);
                    return;
                }

                // The smoothing timer keeps running through extraction so the bar can ease up to
                // the 100 set below.
                _speedUpdateTimer.Stop();

                _targetProgressValue = 100;
                StatusText = EmailSender.T("Download complete! Setting up...", null);
                await ExtractFiles();
                _progressSmoothingTimer.Stop();

                // Invalidate module caches
                DownloadQueueService.Instance.InvalidateModuleCaches(ModuleManager.ModuleType.LibreOffice);

                // Records the latest known version, or "1.0.0" when none is returned, before the
                // module states are refreshed.
                string latestVersion = ModuleVersionManager.GetLatestVersion(ModuleManager.ModuleType.LibreOffice);
                ModuleVersionManager.SetInstalledVersion(ModuleManager.ModuleType.LibreOffice, 
                    !string.IsNullOrEmpty(latestVersion) ? latestVersion : "1.0.0");

                DownloadQueueService.Instance.RefreshModuleStates();
                LibreOfficeUtility.InvalidateCache();

                StatusText = EmailSender.T("Installation complete!", null);
                IsDownloading = false;
                CloseWithAnimation(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the token lands here, and the partly written archive is
                // deleted.
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                StatusText = EmailSender.T("Download cancelled.", null);
                _targetProgressValue = 0;
                ProgressValue = 0;
                CleanupTempFiles();
                IsDownloading = false;
                btnNo.Content = EmailSender.T("Close", null);
            }
            catch (Exception ex)
            {
                // Handles other failures, such as a 7za error from ExtractFiles; the temp archive
                // is not deleted on this path.
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                StatusText = "Error: " + ex.Message;
                _targetProgressValue = 0;
                ProgressValue = 0;
                IsDownloading = false;
                btnNo.Content = EmailSender.T("Close", null);
            }
        }

        /// <summary>
        /// StatusText is set on the UI thread before Task.Run. The worker uses only the file system
        /// and fields that are read-only after construction.
        /// </summary>
        private async Task ExtractFiles()
        {
            StatusText = EmailSender.T("Setting up...", null);
            await Task.Run(() =>
            {
                // A separate extract folder is used per mode and language, and it is emptied first
                // so that leftovers from an earlier run do not mix into the copy.
                string tempExtractPath = Path.Combine(Path.GetTempPath(), _downloadingBase ? "libreoffice_extract_temp" : "libreoffice_lang_" + _languageCode + "_extract");
                
                if (Directory.Exists(tempExtractPath))
                {
                    Directory.Delete(tempExtractPath, true);
                }
                Directory.CreateDirectory(tempExtractPath);

                string sevenZaPath = ToolExtractionService.Get7zaPath();

                // For 7za, "x" extracts with full paths, "-o" followed directly by a path sets the
                // output folder, and "-y" answers yes to every prompt.
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = sevenZaPath,
                    ArgumentList = { "x", _tempDownloadFile, "-o" + tempExtractPath, "-y" },
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });

                try
                {
                    // Both streams are read before WaitForExit so that neither output pipe can
                    // fill up and stall the tool.
                    var outputTask = process?.StandardOutput.ReadToEndAsync();
                    var errorTask = process?.StandardError.ReadToEndAsync();
                    process?.WaitForExit();
                    
                    // A non-zero exit throws with the stderr text. The exception leaves Task.Run
                    // and reaches the general catch in StartDownload.
                    if (process?.ExitCode != 0)
                    {
                        string error = errorTask?.Result ?? "Unknown error";
                        throw new Exception("7z extraction failed: " + error);
                    }
                }
                finally
                {
                    process?.Dispose();
                }

                if (_downloadingBase)
                {
                    // Accepts an archive that has a top-level "libreoffice" folder as well as one
                    // that has its contents at the root.
                    string sourceLibreOffice = Path.Combine(tempExtractPath, "libreoffice");
                    if (!Directory.Exists(sourceLibreOffice))
                    {
                        sourceLibreOffice = tempExtractPath;
                    }

                    string destLibreOffice = Path.Combine(_destinationFolder, "libreoffice");

                    // The old install is deleted before copying, so files from a previous package
                    // do not remain.
                    if (Directory.Exists(destLibreOffice))
                    {
                        Directory.Delete(destLibreOffice, true);
                    }

                    CopyDirectory(sourceLibreOffice, destLibreOffice);
                }
                else
                {
                    // A language pack goes into program/resource/<code> under the installed base
                    // package.
                    string destResourceFolder = Path.Combine(_destinationFolder, "libreoffice", "program", "resource", _languageCode);

                    if (Directory.Exists(destResourceFolder))
                    {
                        Directory.Delete(destResourceFolder, true);
                    }
                    Directory.CreateDirectory(destResourceFolder);

                    string sourceLangFolder = Path.Combine(tempExtractPath, _languageCode);
                    if (!Directory.Exists(sourceLangFolder))
                    {
                        sourceLangFolder = tempExtractPath;
                    }

                    CopyDirectory(sourceLangFolder, destResourceFolder);
                }

                // Cleanup errors are ignored because the files are already installed at this
                // point.
                try
                {
                    if (File.Exists(_tempDownloadFile)) File.Delete(_tempDownloadFile);
                    if (Directory.Exists(tempExtractPath)) Directory.Delete(tempExtractPath, true);
                }
                catch { }
            });
        }

        /// <summary>
        /// Mirrors the whole tree, creating folders first and then copying files with overwrite.
        /// Each target path is made by replacing the sourceDir text in the found path with destDir.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (string dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                string targetDir = dir.Replace(sourceDir, destDir);
                Directory.CreateDirectory(targetDir);
            }

            foreach (string file in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
            {
                string targetFile = file.Replace(sourceDir, destDir);
                File.Copy(file, targetFile, true);
            }
        }

        /// <summary>
        /// Streams the response into the temp file. It returns true when the stream ends, returns
        /// false for other errors, and rethrows cancellation so that StartDownload's cancel branch
        /// runs.
        /// </summary>
        private async Task<bool> TryDownloadFromUrl(string url)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromMinutes(10);
                
                // ResponseHeadersRead returns once the headers arrive, so the body is read in
                // chunks below instead of being buffered whole.
                var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cancellationTokenSource.Token);
                // A non-success status throws HttpRequestException, which the catch turns into
                // false.
                response.EnsureSuccessStatusCode();
                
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

                        var now = DateTime.Now;
                        double elapsedSinceCheck = (now - lastTimeCheck).TotalSeconds;

                        // Speed is measured every 0.5 s or more as bytes since the last check
                        // divided by the seconds elapsed. The first value is taken as it is, and
                        // later values are blended 70/30: for example, 1,000,000 B/s current with
                        // 2,000,000 instant gives 1,300,000.
                        if (elapsedSinceCheck >= 0.5)
                        {
                            double bytesDeltaSinceCheck = totalBytesRead - lastBytesForSpeedCalc;
                            double instantSpeed = bytesDeltaSinceCheck / elapsedSinceCheck;

                            if (_currentSpeed == 0)
                            {
                                _currentSpeed = instantSpeed;
                            }
                            else
                            {
                                _currentSpeed = (_currentSpeed * 0.7) + (instantSpeed * 0.3);
                            }

                            lastBytesForSpeedCalc = totalBytesRead;
                            lastTimeCheck = now;
                        }

                        if (_totalBytes > 0)
                        {
                            // For example, 251,658,240 bytes read of 503,316,480 gives a target of
                            // 50.
                            _targetProgressValue = ((double)totalBytesRead / _totalBytes) * 100;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // HttpClient's timeout surfaces as TaskCanceledException, which is an
                // OperationCanceledException, so it is also rethrown and reported as a cancel.
                if (ex is OperationCanceledException) throw;
                StatusText = "Download error: " + ex.Message;
                return false;
            }
        }

        private void CancelDownload()
        {
            // CleanupTempFiles swallows deletion errors, so this call does not throw when the file
            // cannot be removed.
            _cancellationTokenSource?.Cancel();
            StatusText = EmailSender.T("Cancelling download...", null);
            CleanupTempFiles();
        }

        private void CleanupTempFiles()
        {
            if (File.Exists(_tempDownloadFile))
            {
                try { File.Delete(_tempDownloadFile); } catch (Exception) { }
            }
        }

        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 until the value is under 1024 or the unit reaches GB. For example,
            // 1,572,864 bytes gives 1.5 MB; the "0.#" format drops a trailing .0, so 2048 shows as
            // "2 KB".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.#} {sizes[order]}";
        }

        private string FormatSpeed(double bytesPerSecond)
        {
            // The thresholds are 1024 and 1024², and the results have one decimal above bytes: for
            // example, 1536 gives "1.5 KB/s".
            if (bytesPerSecond < 1024) return $"{bytesPerSecond:0} B/s";
            if (bytesPerSecond < 1024 * 1024) return $"{bytesPerSecond / 1024:0.0} KB/s";
            return $"{bytesPerSecond / (1024 * 1024):0.0} MB/s";
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void CloseWithAnimation(bool? dialogResult)
        {
            // Runs only once per window, so repeated close requests do not start further fades.
            if (_isClosingWithAnimation) return;
            _isClosingWithAnimation = true;

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                // The flag is set before Close so that OnClosing lets this close through instead
                // of cancelling it again.
                _allowImmediateClose = true;
                this.DialogResult = dialogResult;
                this.Close();
                return;
            }

            // Fades from the current opacity, so an interrupted fade-in does not jump to full
            // opacity first.
            var fadeOut = new DoubleAnimation(this.Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) =>
            {
                _allowImmediateClose = true;
                this.DialogResult = dialogResult;
                this.Close();
            };

            this.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
    }
}
