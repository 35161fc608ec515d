/*
 * Downloads a compressed upscaler archive to a temp file, unpacks it into the upscaler module
 * folder and records the installed version, all from a WPF dialog that binds to itself.
 * StartDownload drives the flow: it resets the shared progress fields, tries the primary URL and
 * then the backup URL through TryDownloadFromUrl, and then picks ExtractFilesNormally or
 * ExtractFilesWithElevation depending on write access and administrator status. TryDownloadFromUrl
 * writes byte counts, total size and a smoothed speed into fields that two DispatcherTimers read:
 * one eases ProgressValue toward the target every 16 ms, the other rebuilds StatusText every 500
 * ms. Cancellation goes through a shared CancellationTokenSource, and every close is routed
 * through CloseWithAnimation so the window fades out before it actually closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class UpscalerDownloadWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private readonly string _primaryDownloadUrl = "https://downloads.vendor.example/upscale.7z";
        private readonly string _backupDownloadUrl = "https://vendor.example/downloads/upscale.7z";
        /// <summary>
        /// Fixed temp path for the downloaded archive. Each attempt overwrites it, and both
        /// extraction paths and CleanupTempFiles read it.
        /// </summary>
        private readonly string _tempDownloadFile;
        private readonly string _destinationFolder;
        /// <summary>
        /// Created anew by each StartDownload. CancelDownload cancels it, which makes the pending
        /// request, read or write in TryDownloadFromUrl throw OperationCanceledException.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Target percentage from 0 to 100, set by the download loop. ProgressValue chases it on
        /// each smoothing tick instead of jumping straight to it.
        /// </summary>
        private double _targetProgressValue = 0;
        private double _progressValue = 0;
        private string _statusText = Utilities.EmailSender.T("Ready to download");
        private bool _isDownloading = false;
        /// <summary>
        /// Set once a fade-out starts, so repeated close requests do not start a second animation.
        /// </summary>
        private bool _isClosingWithAnimation;
        /// <summary>
        /// Lets OnClosing pass the close through once CloseWithAnimation has finished its fade, or
        /// has skipped it under reduced motion.
        /// </summary>
        private bool _allowImmediateClose;
        /// <summary>
        /// Bytes written so far in the current attempt. UpdateDownloadStatusText reads it for both
        /// the text and its throttling.
        /// </summary>
        private long _lastBytesRead = 0;
        private System.Diagnostics.Stopwatch _speedStopwatch = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Smoothed speed in bytes per second. Zero means no sample yet, which also suppresses the
        /// timer-driven status refresh.
        /// </summary>
        private double _currentSpeed = 0;
        private DispatcherTimer _speedUpdateTimer;
        /// <summary>
        /// Starts at -1 so the first status update always counts as a percentage change.
        /// </summary>
        private int _lastReportedPercentage = -1;
        private long _lastReportedBytes = 0;
        /// <summary>
        /// Content-Length of the response, or -1 when the server sends none. Percentages are only
        /// shown and computed when it is positive.
        /// </summary>
        private long _totalBytes = 0;
        /// <summary>
        /// MinValue makes the one-second throttle pass on the first update.
        /// </summary>
        private DateTime _lastTextUpdateTime = DateTime.MinValue;
        private DispatcherTimer _progressSmoothingTimer;

        /// <summary>
        /// Each bound property raises PropertyChanged on every set, with no equality check, so
        /// every smoothing tick notifies the progress binding.
        /// </summary>
        public double ProgressValue
        {
            get { return _progressValue; }
            set
            {
                _progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }
        public bool IsDownloading
        {
            get { return _isDownloading; }
            set
            {
                _isDownloading = value;
                OnPropertyChanged(nameof(IsDownloading));
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Resolves the destination as the effective module root (created if missing) joined with
        /// the upscaler subdirectory. The timers are created here but only start in StartDownload.
        /// </summary>
        public UpscalerDownloadWindow()
        {
            InitializeComponent();
            DataContext = this;
            var settings = UserSettings.LoadSettings();
            var moduleRoot = ResourcePathResolver.GetEffectiveModuleRoot(settings, createIfMissing: true);
            var upscalerRelativePath = ModuleManager.GetModuleSubdirectory(ModuleManager.ModuleType.Upscaler);
            _destinationFolder = Path.Combine(moduleRoot, upscalerRelativePath);
            _tempDownloadFile = Path.Combine(Path.GetTempPath(), "upscale_temp.7z");
            _speedUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _speedUpdateTimer.Tick += SpeedUpdateTimer_Tick;
            _progressSmoothingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _progressSmoothingTimer.Tick += ProgressSmoothingTimer_Tick;
            // With reduced motion the window shows at full opacity; otherwise it starts
            // transparent and fades in over 200 ms once loaded.
            if (settings.ReduceMotion)
            {
                Opacity = 1;
            }
            else
            {
                Opacity = 0;
                Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    BeginAnimation(UIElement.OpacityProperty, fadeIn);
                };
            }
        }
        /// <summary>
        /// Each 16 ms tick closes 10% of the remaining gap, so the bar eases in. From 0 toward 50
        /// the ticks give 5, 9.5, 13.55 and so on. Once within 0.1 it snaps to the target, so the
        /// value stops creeping.
        /// </summary>
        private void ProgressSmoothingTimer_Tick(object sender, EventArgs e)
        {
            if (Math.Abs(_progressValue - _targetProgressValue) < 0.1)
            {
                ProgressValue = _targetProgressValue;
                return;
            }
            ProgressValue += (_targetProgressValue - _progressValue) * 0.1;
        }
        /// <summary>
        /// Refreshes text only after the stopwatch has started and a speed sample exists, which
        /// takes at least half a second of reading.
        /// </summary>
        private void SpeedUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (!_speedStopwatch.IsRunning || _currentSpeed <= 0)
                return;
            UpdateDownloadStatusText();
        }
        /// <summary>
        /// Throttles rewrites: it skips unless the rounded percentage moved by at least one, more
        /// than 102,400 bytes arrived since the last report, or a second has passed.
        /// </summary>
        private void UpdateDownloadStatusText()
        {
            if (!_isDownloading || _targetProgressValue < 0)
                return;
            // A target of 42.6 rounds to 43 for display and for the change check.
            int currentPercentage = (int)Math.Round(_targetProgressValue);
            bool percentageChanged = Math.Abs(currentPercentage - _lastReportedPercentage) >= 1;
            bool bytesChanged = Math.Abs(_lastBytesRead - _lastReportedBytes) > 1024 * 100;
            bool timeElapsed = (DateTime.Now - _lastTextUpdateTime).TotalMilliseconds >= 1000;
            if (!percentageChanged && !bytesChanged && !timeElapsed)
                return;
            System.Text.StringBuilder statusBuilder = new System.Text.StringBuilder();
            statusBuilder.Append("Downloading... ");
            // With 52,428,800 total bytes and 26,214,400 read, this builds "50% (25 MB of 50 MB)".
            // Without a known total, only the downloaded amount is shown.
            if (_totalBytes > 0)
            {
                statusBuilder.Append($"{currentPercentage}% ");
                statusBuilder.Append($"({FormatFileSize(_lastBytesRead, 2)} of {FormatFileSize(_totalBytes, 2)})");
            }
            else
            {
                statusBuilder.Append($"{FormatFileSize(_lastBytesRead, 2)} downloaded");
            }
            if (_currentSpeed > 0)
            {
                statusBuilder.Append($" - {FormatSpeed(_currentSpeed)}");
            }
            StatusText = statusBuilder.ToString();
            _lastReportedPercentage = currentPercentage;
            _lastReportedBytes = _lastBytesRead;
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
        /// <summary>
        /// The No button doubles as Cancel while downloading. After a cancel it reads Close, and
        /// the next click fades the window out with DialogResult false.
        /// </summary>
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            if (IsDownloading)
            {
                CancelDownload();
                btnNo.Content = "Close";
            }
            else
            {
                CloseWithAnimation(false);
            }
        }
        private bool IsAdministrator()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Probes writability by creating a uniquely named file opened with DeleteOnClose, so the
        /// probe removes itself when the stream is disposed. Any exception, not only access denial,
        /// counts as no access.
        /// </summary>
        private bool CheckWriteAccess(string folderPath)
        {
            try
            {
                string testFile = Path.Combine(folderPath, $"write_test_{Guid.NewGuid()}.tmp");
                using (FileStream fs = File.Create(testFile, 1, FileOptions.DeleteOnClose))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Runs as async void from a click handler, so every exception has to be handled inside it.
        /// Nothing above it could observe the exception.
        /// </summary>
        private async void StartDownload()
        {
            try
            {
                IsDownloading = true;
                btnNo.Content = "Cancel";
                _lastReportedPercentage = -1;
                _lastReportedBytes = 0;
                _lastBytesRead = 0;
                _totalBytes = 0;
                _lastTextUpdateTime = DateTime.MinValue;
                // A permission failure while creating the folder is swallowed. CheckWriteAccess
                // then returns false for that folder, which steers the flow to elevated
                // extraction.
                if (!Directory.Exists(_destinationFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(_destinationFolder);
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                _cancellationTokenSource = new System.Threading.CancellationTokenSource();
                StatusText = "Starting download...";
                _targetProgressValue = 0;
                ProgressValue = 0;
                // Restarting the stopwatch is what lets SpeedUpdateTimer_Tick start producing
                // text.
                _speedStopwatch.Restart();
                _currentSpeed = 0;
                _speedUpdateTimer.Start();
                _progressSmoothingTimer.Start();
                bool downloadSuccess = await TryDownloadFromUrl(_primaryDownloadUrl);
                if (!downloadSuccess)
                {
                    // Every per-attempt counter is reset before the backup attempt, so its text
                    // and percentage start fresh. The backup attempt overwrites the same temp
                    // file.
                    StatusText = "Primary download failed. Trying backup source...";
                    _targetProgressValue = 0;
                    ProgressValue = 0;
                    _speedStopwatch.Restart();
                    _lastBytesRead = 0;
                    _currentSpeed = 0;
                    _lastReportedPercentage = -1;
                    _lastReportedBytes = 0;
                    _totalBytes = 0;
                    downloadSuccess = await TryDownloadFromUrl(_backupDownloadUrl);
                    if (!downloadSuccess)
                    {
                        _speedUpdateTimer.Stop();
                        _progressSmoothingTimer.Stop();
                        StatusText = "Download failed. Please check your internet connection and try again.";
                        IsDownloading = false;
                        btnNo.Content = "Close";
                        return;
                    }
                }
                _speedUpdateTimer.Stop();
                // The smoothing timer keeps running here, so the bar glides up to 100 while
                // extraction proceeds.
                _targetProgressValue = 100;
                StatusText = "Download complete! Preparing to extract files...";
                // Elevation is requested only when the folder is not writable and the process is
                // not already an administrator. An administrator process extracts in-process.
                bool needsElevation = !CheckWriteAccess(_destinationFolder) && !IsAdministrator();
                if (needsElevation)
                {
                    await ExtractFilesWithElevation();
                }
                else
                {
                    await ExtractFilesNormally();
                }
                _progressSmoothingTimer.Stop();
                StatusText = "Installation complete!";
                UpscalerUtility.InvalidateCache();
                var catalogVersion = ModuleVersionManager.GetLatestVersion(ModuleManager.ModuleType.Upscaler);
                // Records the catalog's latest version, falling back to "1.0.0" when the catalog
                // returns null or empty.
                ModuleVersionManager.SetInstalledVersion(ModuleManager.ModuleType.Upscaler, !string.IsNullOrEmpty(catalogVersion) ? catalogVersion : "1.0.0");
                DownloadQueueService.Instance.RefreshModuleStates();
                // A result of true tells the code that showed the dialog that installation
                // succeeded.
                CloseWithAnimation(true);
            }
            catch (OperationCanceledException)
            {
                // On cancel, both timers stop, the bar resets and the temp archive and extract
                // folder are removed.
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
                // Any other failure, including an extraction exception, is shown as the status
                // text and leaves the window open with a Close button.
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                StatusText = "Error: " + ex.Message;
                _targetProgressValue = 0;
                ProgressValue = 0;
                IsDownloading = false;
                btnNo.Content = "Close";
            }
        }
        /// <summary>
        /// Runs entirely on the thread pool: it extracts into a fixed temp folder, copies the
        /// result into the destination's "upscale" folder, then removes the temp files.
        /// </summary>
        private async System.Threading.Tasks.Task ExtractFilesNormally()
        {
            StatusText = "Setting up...";
            await System.Threading.Tasks.Task.Run(() =>
            {
                var tempExtractPath = Path.Combine(Path.GetTempPath(), "upscale_extract_temp");
                // The extract folder is cleared first so stale files from an earlier run are not
                // copied along.
                if (Directory.Exists(tempExtractPath))
                {
                    Directory.Delete(tempExtractPath, true);
                }
                Directory.CreateDirectory(tempExtractPath);
                string _7zExe = ToolExtractionService.Get7zaPath();
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = _7zExe,
                    Arguments = $"x \"{_tempDownloadFile}\" -o\"{tempExtractPath}\" -y",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });
                try
                {
                    // Stderr is read asynchronously while stdout is drained synchronously, so
                    // neither pipe can fill up and block the archiver before WaitForExit returns.
                    var errorTask = process?.StandardError.ReadToEndAsync();
                    process?.StandardOutput.ReadToEnd();
                    process?.WaitForExit();
                    // If Process.Start returned null, the null-conditional comparison is null !=
                    // 0, which is true, so that case also throws.
                    if (process?.ExitCode != 0)
                    {
                        string errorOutput = errorTask?.Result ?? "Unknown error";
                        throw new Exception("7z extraction failed: " + errorOutput);
                    }
                }
                finally
                {
                    process?.Dispose();
                }
                var opusSourcePath = Path.Combine(tempExtractPath, "upscale");
                string sourceFolder = Directory.Exists(opusSourcePath) ? opusSourcePath : tempExtractPath;
                var opusDestPath = Path.Combine(_destinationFolder, "upscale");
                // The installed folder is replaced wholesale rather than merged.
                if (Directory.Exists(opusDestPath))
                {
                    Directory.Delete(opusDestPath, true);
                }
                Directory.CreateDirectory(opusDestPath);
                // Directories are created first, empty ones included, then files are copied with
                // overwrite. Each path is mapped by replacing the source prefix with the
                // destination.
                foreach (var dir in Directory.GetDirectories(sourceFolder, "*", SearchOption.AllDirectories))
                {
                    Directory.CreateDirectory(dir.Replace(sourceFolder, opusDestPath));
                }
                foreach (var file in Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories))
                {
                    File.Copy(file, file.Replace(sourceFolder, opusDestPath), true);
                }
                // Cleanup failures are ignored because the installed files are already in place by
                // this point.
                try
                {
                    if (File.Exists(_tempDownloadFile))
                        File.Delete(_tempDownloadFile);
                    if (Directory.Exists(tempExtractPath))
                        Directory.Delete(tempExtractPath, true);
                }
                catch
                {
                }
            });
        }
        /// <summary>
        /// Writes a batch file that repeats the in-process steps and writes progress markers to a
        /// log file. A VBScript then runs cmd through Shell.Application with the "runas" verb, so
        /// the UAC prompt appears and the console stays hidden (window style 0). This method sees
        /// the outcome only through the log.
        /// </summary>
        private async System.Threading.Tasks.Task ExtractFilesWithElevation()
        {
            StatusText = "Setting up with elevated permissions...";
            var executablePath = Process.GetCurrentProcess().MainModule.FileName;
            // GUID-based names keep separate runs from colliding on the script and log files.
            string extractScriptPath = Path.Combine(Path.GetTempPath(), $"extract_command_{Guid.NewGuid()}.bat");
            string logFilePath = Path.Combine(Path.GetTempPath(), $"extract_log_{Guid.NewGuid()}.txt");
            string vbsScriptPath = Path.Combine(Path.GetTempPath(), $"extract_silent_{Guid.NewGuid()}.vbs");
            var upscalerSourcePath = Path.Combine(Path.GetTempPath(), "upscale_extract_temp");
            var upscalerDestFolder = Path.Combine(_destinationFolder, "upscale");
            try
            {
                using (StreamWriter writer = new StreamWriter(extractScriptPath))
                {
                    writer.WriteLine("@echo off");
                    writer.WriteLine($"echo Extraction started > \"{logFilePath}\"");
                    writer.WriteLine($"if exist \"{upscalerSourcePath}\" rmdir /S /Q \"{upscalerSourcePath}\"");
                    writer.WriteLine($"mkdir \"{upscalerSourcePath}\"");
                    writer.WriteLine($"echo Extracting archive >> \"{logFilePath}\"");
                    string _7z = ToolExtractionService.Get7zaPath();
                    writer.WriteLine($"\"{_7z}\" x \"{_tempDownloadFile}\" -o\"{upscalerSourcePath}\" -y");
                    // "errorlevel 1" matches any exit code of 1 or more, so every archiver failure
                    // writes the marker the poller looks for.
                    writer.WriteLine("if errorlevel 1 (");
                    writer.WriteLine($"  echo Extraction failed >> \"{logFilePath}\"");
                    writer.WriteLine("  exit 1");
                    writer.WriteLine(")");
                    // Mirrors the wrapper-folder choice of the in-process path. The quotes are
                    // part of the set value, so %SOURCE_FOLDER% expands already quoted for xcopy.
                    writer.WriteLine($"if exist \"{upscalerSourcePath}\\upscale\" (");
                    writer.WriteLine($"  set SOURCE_FOLDER=\"{upscalerSourcePath}\\upscale\"");
                    writer.WriteLine($") else (");
                    writer.WriteLine($"  set SOURCE_FOLDER=\"{upscalerSourcePath}\"");
                    writer.WriteLine($")");
                    writer.WriteLine($"echo Preparing destination >> \"{logFilePath}\"");
                    writer.WriteLine($"if exist \"{upscalerDestFolder}\" rmdir /S /Q \"{upscalerDestFolder}\"");
                    writer.WriteLine($"mkdir \"{upscalerDestFolder}\"");
                    writer.WriteLine($"echo Copying files >> \"{logFilePath}\"");
                    // /E copies subdirectories, including empty ones, /I treats the target as a
                    // directory, and /Y overwrites without prompting.
                    writer.WriteLine($"xcopy %SOURCE_FOLDER% \"{upscalerDestFolder}\" /E /I /Y");
                    writer.WriteLine($"echo Cleaning up >> \"{logFilePath}\"");
                    writer.WriteLine($"del \"{_tempDownloadFile}\"");
                    writer.WriteLine($"rmdir /S /Q \"{upscalerSourcePath}\"");
                    writer.WriteLine($"echo Extraction complete >> \"{logFilePath}\"");
                    writer.WriteLine("exit 0");
                }
                using (StreamWriter vbsWriter = new StreamWriter(vbsScriptPath))
                {
                    vbsWriter.WriteLine("Set UAC = CreateObject(\"Shell.Application\")");
                    vbsWriter.WriteLine($"UAC.ShellExecute \"cmd.exe\", \"/c \"\"{extractScriptPath}\"\"\", \"\", \"runas\", 0");
                }
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = "wscript.exe",
                    Arguments = $"\"{vbsScriptPath}\"",
                    UseShellExecute = true,
                    CreateNoWindow = true
                };
                // The wscript process only hands the work to the elevated cmd, so its exit says
                // nothing about when the batch finishes. That is why the log is polled.
                using (var elevatedProcess = Process.Start(processStartInfo))
                {
                    StatusText = "Setting up - Please wait after confirming the prompt...";
                    bool extractionComplete = false;
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        // Polls once a second for up to 180 seconds and stops early on either
                        // marker. If the prompt is declined, no log is ever written and the loop
                        // runs the full three minutes.
                        for (int i = 0; i < 180; i++)
                        {
                            if (File.Exists(logFilePath))
                            {
                                string logContents = File.ReadAllText(logFilePath);
                                if (logContents.Contains("Extraction complete"))
                                {
                                    extractionComplete = true;
                                    break;
                                }
                                if (logContents.Contains("Extraction failed"))
                                    break;
                            }
                            System.Threading.Thread.Sleep(1000);
                        }
                    });
                    // Success needs both the completion marker and an existing destination folder.
                    // Otherwise it throws with the log text, which StartDownload shows after
                    // "Error:".
                    if (!extractionComplete || !Directory.Exists(upscalerDestFolder))
                    {
                        string logContents = "No log available";
                        if (File.Exists(logFilePath))
                        {
                            logContents = File.ReadAllText(logFilePath);
                        }
                        throw new Exception("Extraction failed or timed out. Log: " + logContents);
                    }
                }
            }
            finally
            {
                // The scripts and the log are removed whether or not extraction succeeded. The log
                // has already been read by this point.
                try
                {
                    if (File.Exists(extractScriptPath))
                        File.Delete(extractScriptPath);
                    if (File.Exists(logFilePath))
                        File.Delete(logFilePath);
                    if (File.Exists(vbsScriptPath))
                        File.Delete(vbsScriptPath);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Returns false on any failure except cancellation. Cancellation is rethrown so
        /// StartDownload's cancel handler runs instead of the backup attempt.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TryDownloadFromUrl(string url)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMinutes(10);
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // streamed in 8 KB chunks rather than buffered whole.
                    HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cancellationTokenSource.Token);
                    response.EnsureSuccessStatusCode();
                    _totalBytes = response.Content.Headers.ContentLength ?? -1L;
                    using (FileStream fileStream = new FileStream(_tempDownloadFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (Stream downloadStream = await response.Content.ReadAsStreamAsync())
                    {
                        byte[] buffer = new byte[8192];
                        int bytesRead = 0;
                        long totalBytesRead = 0;
                        DateTime lastTimeCheck = DateTime.Now;
                        long lastBytesForSpeedCalc = 0;
                        while ((bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource.Token)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, _cancellationTokenSource.Token);
                            totalBytesRead += bytesRead;
                            _lastBytesRead = totalBytesRead;
                            DateTime currentTime = DateTime.Now;
                            double elapsedSeconds = (currentTime - lastTimeCheck).TotalSeconds;
                            // Speed is sampled at most every half second. The first sample is
                            // taken as is; later ones are blended 70% old and 30% new. For
                            // example, 2,000,000 old and 1,000,000 new give 1,700,000 B/s.
                            if (elapsedSeconds >= 0.5)
                            {
                                double currentSpeed = (totalBytesRead - lastBytesForSpeedCalc) / elapsedSeconds;
                                if (_currentSpeed == 0)
                                {
                                    _currentSpeed = currentSpeed;
                                }
                                else
                                {
                                    _currentSpeed = (_currentSpeed * 0.7) + (currentSpeed * 0.3);
                                }
                                lastBytesForSpeedCalc = totalBytesRead;
                                lastTimeCheck = currentTime;
                            }
                            // 3,000,000 of 12,000,000 bytes sets the target to 25. Without a known
                            // length the target stays at 0.
                            if (_totalBytes > 0)
                            {
                                _targetProgressValue = ((double)totalBytesRead / _totalBytes) * 100;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                    throw;

                // This message is soon replaced by the backup-attempt text when the primary URL
                // fails.
                StatusText = "Download error: " + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Signals the token and deletes the temp files at once. That delete can fail while the
        /// download stream still holds the file; the cancel handler in StartDownload runs
        /// CleanupTempFiles again after the stream is disposed.
        /// </summary>
        private void CancelDownload()
        {
            _cancellationTokenSource?.Cancel();
            StatusText = "Cancelling download...";
            CleanupTempFiles();
        }
        private void CleanupTempFiles()
        {
            if (File.Exists(_tempDownloadFile))
            {
                try
                {
                    File.Delete(_tempDownloadFile);
                }
                catch (Exception)
                {
                    // Ignore any exceptions during cleanup
                }
            }
            var tempExtractPath = Path.Combine(Path.GetTempPath(), "upscale_extract_temp");
            if (Directory.Exists(tempExtractPath))
            {
                try
                {
                    Directory.Delete(tempExtractPath, true);
                }
                catch (Exception)
                {
                    // Ignore any exceptions during cleanup
                }
            }
        }
        /// <summary>
        /// Divides by 1024 until the value is under 1024 or GB is reached, so 5 TB still shows in
        /// GB. The '#' digits drop trailing zeros: 1,572,864 bytes with two places gives "1.5 MB".
        /// </summary>
        private string FormatFileSize(long bytes, int decimalPlaces = 1)
        {
            string[] suffixes = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int suffixIndex = 0;
            while (size >= 1024 && suffixIndex < suffixes.Length - 1)
            {
                size /= 1024;
                suffixIndex++;
            }
            string format = "0";
            if (decimalPlaces > 0)
            {
                format += "." + new string('#', decimalPlaces);
            }
            return size.ToString(format) + " " + suffixes[suffixIndex];
        }
        /// <summary>
        /// Caps the shown speed at 100 MB/s, then picks the unit. For example, 1,536 gives "1.5
        /// KB/s".
        /// </summary>
        private string FormatSpeed(double bytesPerSecond)
        {
            double maxReasonableSpeed = 100 * 1024 * 1024;
            bytesPerSecond = Math.Min(bytesPerSecond, maxReasonableSpeed);
            if (bytesPerSecond < 1024)
                return $"{bytesPerSecond:0} B/s";
            else if (bytesPerSecond < 1024 * 1024)
                return $"{bytesPerSecond / 1024:0.0} KB/s";
            else
                return $"{bytesPerSecond / (1024 * 1024):0.0} MB/s";
        }
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Ignores repeated calls and fades out over 180 ms from the current opacity.
        /// _allowImmediateClose is set before DialogResult and Close, so the close they trigger
        /// passes OnClosing.
        /// </summary>
        private void CloseWithAnimation(bool? dialogResult)
        {
            if (_isClosingWithAnimation)
                return;
            _isClosingWithAnimation = true;
            if (Utilities.UserSettings.LoadSettings().ReduceMotion)
            {
                _allowImmediateClose = true;
                DialogResult = dialogResult;
                Close();
                return;
            }
            DoubleAnimation fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) =>
            {
                _allowImmediateClose = true;
                DialogResult = dialogResult;
                Close();
            };
            BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
        /// <summary>
        /// Closes that do not come from CloseWithAnimation, such as the system close command, are
        /// cancelled and rerouted through the fade with the current DialogResult. Once a fade is
        /// under way, further close requests are not cancelled.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_allowImmediateClose && !_isClosingWithAnimation)
            {
                e.Cancel = true;
                CloseWithAnimation(DialogResult);
            }
            base.OnClosing(e);
        }
    }
}
