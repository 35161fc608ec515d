/*
 * Runs a one-shot install dialog. On confirmation it streams an archive to a temp file, unpacks it
 * with 7za into a temp folder and copies the result into the Whisper module folder, going through
 * a generated batch and VBScript pair under elevation when that folder is not writable. Progress
 * flows through shared fields: the read loop writes byte counts, a smoothed speed and a target
 * percentage, while two DispatcherTimers read them on the UI thread to ease the bound
 * ProgressValue and rebuild StatusText. After a successful install it records the module version,
 * refreshes the download queue and closes with a fade; closes from other sources are sent through
 * the same fade.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class WhisperDownloadWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// StartDownload passes only this value to TryDownloadFromUrl.
        /// </summary>
        private const string DownloadUrl = "https://downloads.example/whisper.7z";

        /// <summary>
        /// Fixed name in the temp folder, so a new run overwrites any earlier partial file; both
        /// extraction routes and CleanupTempFiles delete it.
        /// </summary>
        private readonly string _tempDownloadFile;
        /// <summary>
        /// Module root plus the Whisper subdirectory; archive contents land in a "whisper" folder
        /// inside it, not directly here.
        /// </summary>
        private readonly string _destinationFolder;
        /// <summary>
        /// Created anew by each StartDownload; TryDownloadFromUrl dereferences it without a null
        /// check, so it must be set before that call.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private string _statusText = EmailSender.T("Ready to download");
        /// <summary>
        /// Percentage the download loop aims at; ProgressValue trails it through the smoothing
        /// timer. It stays at 0 while the server sends no length.
        /// </summary>
        private double _targetProgressValue;
        private double _progressValue;
        private bool _isDownloading;
        /// <summary>
        /// Makes repeat CloseWithAnimation calls no-ops and tells OnClosing that a close is already
        /// under way.
        /// </summary>
        private bool _isClosingWithAnimation;
        /// <summary>
        /// Set just before the final Close so OnClosing lets that close through instead of starting
        /// another fade.
        /// </summary>
        private bool _allowImmediateClose;

        // Byte-level progress tracking
        private long _lastBytesRead;
        // Clean speed calculation
        private double _currentSpeed;
        /// <summary>
        /// Restarted when a download starts; SpeedUpdateTimer_Tick does nothing unless it is
        /// running.
        /// </summary>
        private readonly Stopwatch _speedStopwatch = new Stopwatch();

        // Additional UI update control
        private int _lastReportedPercentage = -1;
        /// <summary>
        /// MinValue makes the one-second check in UpdateDownloadStatusText pass on the first call.
        /// </summary>
        private DateTime _lastTextUpdateTime = DateTime.MinValue;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged,
        /// so the 16 ms timer raises it on every tick while running.
        /// </summary>
        public double ProgressValue
        {
            get => _progressValue;
            set
            {
                _progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }

        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// Besides the binding, btnNo_Click reads this to choose between cancelling and closing,
        /// and UpdateDownloadStatusText reads the backing field.
        /// </summary>
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                _isDownloading = value;
                OnPropertyChanged(nameof(IsDownloading));
            }
        }

        // For smoothing progress updates
        private readonly DispatcherTimer _speedUpdateTimer;
        /// <summary>
        /// Started and stopped by StartDownload; each tick moves ProgressValue toward
        /// _targetProgressValue.
        /// </summary>
        private readonly DispatcherTimer _progressSmoothingTimer;
        /// <summary>
        /// Byte count at the last status rebuild, compared with _lastBytesRead for the 100 KB rule.
        /// </summary>
        private long _lastReportedBytes;
        /// <summary>
        /// 0 before a response arrives, then the Content-Length, or -1 when the header is absent;
        /// any value not above 0 switches the status to a bytes-only form.
        /// </summary>
        private long _totalBytes;

        /// <summary>
        /// The destination folder is resolved from saved settings only here, so a settings change
        /// after opening does not affect this window. Both timers are created here but only started
        /// by StartDownload.
        /// </summary>
        public WhisperDownloadWindow()
        {
            InitializeComponent();
            DataContext = this;

            SettingsData settings = UserSettings.LoadSettings();
            string moduleRoot = ResourcePathResolver.GetEffectiveModuleRoot(settings, true);
            string whisperSubdir = ModuleManager.GetModuleSubdirectory(ModuleManager.ModuleType.Whisper);
            _destinationFolder = Path.Combine(moduleRoot, whisperSubdir);

            _tempDownloadFile = Path.Combine(Path.GetTempPath(), "whisper_temp.7z");

            // Initialize timer for speed updates
            _speedUpdateTimer = new DispatcherTimer();
            _speedUpdateTimer.Interval = TimeSpan.FromMilliseconds(500);
            _speedUpdateTimer.Tick += SpeedUpdateTimer_Tick;

            // Initialize timer for smooth progress animation
            _progressSmoothingTimer = new DispatcherTimer();
            _progressSmoothingTimer.Interval = TimeSpan.FromMilliseconds(16); // ~60fps
            _progressSmoothingTimer.Tick += ProgressSmoothingTimer_Tick;

            // With ReduceMotion the window shows at full opacity and no fade-in handler is
            // attached.
            if (settings.ReduceMotion)
            {
                Opacity = 1;
                return;
            }

            Opacity = 0;
            // Otherwise it starts transparent and fades to full opacity over 200 ms once loaded.
            Loaded += (_, __) =>
            {
                DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                BeginAnimation(OpacityProperty, fadeIn);
            };
        }

        /// <summary>
        /// Closes 10% of the remaining gap on each 16 ms tick, so movement slows as it nears the
        /// target. Example: going from 0 toward 50, the steps are 5, 4.5, 4.05 and so on; once the
        /// gap drops below 0.1, the value snaps exactly to the target.
        /// </summary>
        private void ProgressSmoothingTimer_Tick(object? sender, EventArgs e)
        {
            // Smooth the progress value transition for more professional look
            if (Math.Abs(_progressValue - _targetProgressValue) < 0.1)
            {
                ProgressValue = _targetProgressValue;
                return;
            }

            // Use non-linear smoothing for more natural animation
            double delta = (_targetProgressValue - _progressValue) * 0.1;
            ProgressValue += delta;
        }

        /// <summary>
        /// UpdateDownloadStatusText is called only from here, so the text stays at "Starting
        /// download" until the first half-second speed sample exists.
        /// </summary>
        private void SpeedUpdateTimer_Tick(object? sender, EventArgs e)
        {
            if (!_speedStopwatch.IsRunning || _currentSpeed <= 0)
            {
                return;
            }

            // Update the status text with current information
            UpdateDownloadStatusText();
        }

        /// <summary>
        /// Rebuilds the status line from the fields the download loop writes. A rebuild happens
        /// when the rounded percentage moves by at least one, more than 100 KB has arrived since
        /// the last rebuild, or a second has passed.
        /// </summary>
        private void UpdateDownloadStatusText()
        {
            // Leaves the text alone once IsDownloading is cleared, so a late tick cannot overwrite
            // a cancel or failure message.
            if (!_isDownloading || _targetProgressValue < 0)
            {
                return;
            }

            // Round to whole number for cleaner display
            int currentPercentage = (int)Math.Round(_targetProgressValue);

            // Only update UI text when percentage changes or significant bytes downloaded
            bool shouldUpdateText = Math.Abs(currentPercentage - _lastReportedPercentage) >= 1 ||
                                   Math.Abs(_lastBytesRead - _lastReportedBytes) > 100 * 1024 || // 100 KB
                                   (DateTime.Now - _lastTextUpdateTime).TotalMilliseconds >= 1000;

            if (!shouldUpdateText)
            {
                return;
            }

            // The lead text comes from EmailSender.T, followed by "... "; with a known length the
            // rest looks like "43% (12.5 MB of 29.07 MB) - 1.2 MB/s".
            System.Text.StringBuilder statusBuilder = new System.Text.StringBuilder(EmailSender.T("Downloading") + "... ");

            // With no usable Content-Length (-1), no percentage can be computed, so only the
            // running byte count appears.
            if (_totalBytes > 0)
            {
                // Show better percentage - without decimal for cleaner display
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

            // Update tracking variables
            _lastReportedPercentage = currentPercentage;
            _lastReportedBytes = _lastBytesRead;
            _lastTextUpdateTime = DateTime.Now;
        }

        /// <summary>
        /// WPF's DragMove needs the left button held down, which this event ensures.
        /// </summary>
        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            StartDownload();
        }

        /// <summary>
        /// The same button acts as Cancel during a download and as Close otherwise, and its label
        /// is switched to match.
        /// </summary>
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            if (IsDownloading)
            {
                CancelDownload();
                btnNo.Content = EmailSender.T("Close");
            }
            else
            {
                CloseWithAnimation(false);
            }
        }

        /// <summary>
        /// Tests the current process token for the built-in Administrators role; under UAC a
        /// non-elevated administrator token does not count as being in it.
        /// </summary>
        private bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Probes writability by creating a uniquely named file that the OS removes when the handle
        /// closes. Any exception, including a missing folder, reports false.
        /// </summary>
        private bool CheckWriteAccess(string folderPath)
        {
            try
            {
                string testPath = Path.Combine(folderPath, $"write_test_{Guid.NewGuid()}.tmp");
                using (File.Create(testPath, 1, FileOptions.DeleteOnClose))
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
        /// async void because it starts from a click handler; the catch blocks below handle
        /// failures, since no Task carries them back. Order: download, extract (elevated or
        /// in-process), invalidate the Whisper cache, record the version, refresh the queue, then
        /// close with DialogResult true.
        /// </summary>
        private async void StartDownload()
        {
            try
            {
                IsDownloading = true;
                btnNo.Content = EmailSender.T("Cancel");

                // Reset tracking variables
                _lastReportedPercentage = -1;
                _lastReportedBytes = 0;
                _lastBytesRead = 0;
                _totalBytes = 0;
                _lastTextUpdateTime = DateTime.MinValue;

                // A denied create is ignored here; the write probe after the download then fails,
                // and extraction takes the elevated route.
                if (!Directory.Exists(_destinationFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(_destinationFolder);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Will handle with elevated permissions later if needed
                    }
                }

                _cancellationTokenSource = new CancellationTokenSource();
                StatusText = EmailSender.T("Starting download...");
                _targetProgressValue = 0;
                ProgressValue = 0;

                // Reset speed calculation
                _speedStopwatch.Restart();
                _currentSpeed = 0;

                // Start timers
                _speedUpdateTimer.Start();
                _progressSmoothingTimer.Start();

                // Try the download
                bool downloadSuccess = await TryDownloadFromUrl(DownloadUrl);

                if (!downloadSuccess)
                {
                    _speedUpdateTimer.Stop();
                    _progressSmoothingTimer.Stop();
                    StatusText = EmailSender.T("Download failed. Please check your internet connection and try again.");
                    IsDownloading = false;
                    btnNo.Content = EmailSender.T("Close");
                    return;
                }

                // Stop speed timer before extraction
                _speedUpdateTimer.Stop();

                _targetProgressValue = 100;
                StatusText = EmailSender.T("Download complete! Preparing to extract files...");

                // Three routes: writable folder means in-process extraction; unwritable and not
                // elevated means the elevated batch; unwritable but already administrator means
                // in-process anyway.
                if (!CheckWriteAccess(_destinationFolder))
                {
                    // Extract with elevated privileges
                    if (!IsAdministrator())
                    {
                        await ExtractFilesWithElevation();
                    }
                    else
                    {
                        await ExtractFilesNormally();
                    }
                }
                else
                {
                    // We have write access already
                    await ExtractFilesNormally();
                }

                // Invalidate the Whisper availability cache so the new installation is detected
                WhisperUtility.InvalidateCache();

                StatusText = EmailSender.T("Installation complete!");

                // Mark module as installed with latest version
                string? latestVersion = ModuleVersionManager.GetLatestVersion(ModuleManager.ModuleType.Whisper);
                ModuleVersionManager.SetInstalledVersion(
                    ModuleManager.ModuleType.Whisper,
                    !string.IsNullOrEmpty(latestVersion) ? latestVersion : "1.0.0");

                // Refresh module states in queue
                DownloadQueueService.Instance.RefreshModuleStates();

                // Stopped only after extraction, giving the bar that time to settle before the
                // fade-out.
                _progressSmoothingTimer.Stop();

                CloseWithAnimation(true);
            }
            catch (OperationCanceledException)
            {
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                StatusText = EmailSender.T("Download cancelled.");
                _targetProgressValue = 0;
                ProgressValue = 0;

                CleanupTempFiles();

                IsDownloading = false;
                btnNo.Content = EmailSender.T("Close");
            }
            catch (Exception ex)
            {
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                StatusText = "Error: " + ex.Message;
                _targetProgressValue = 0;
                ProgressValue = 0;
                IsDownloading = false;
                btnNo.Content = EmailSender.T("Close");
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread: clears and recreates the fixed temp extract folder, runs
        /// 7za, then mirrors the extracted tree into the whisper folder under the destination,
        /// replacing any previous copy.
        /// </summary>
        private async Task ExtractFilesNormally()
        {
            StatusText = EmailSender.T("Setting up...");

            await Task.Run(() =>
            {
                string tempExtractFolder = Path.Combine(Path.GetTempPath(), "whisper_extract_temp");
                if (Directory.Exists(tempExtractFolder))
                {
                    Directory.Delete(tempExtractFolder, true);
                }
                Directory.CreateDirectory(tempExtractFolder);

                // Use 7za.exe extraction service
                string sevenZipPath = ToolExtractionService.Get7zaPath();

                // Execute 7z
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = sevenZipPath;
                // In 7-Zip syntax, x keeps the archive's folder structure, -o names the output
                // folder with no space after it, and -y answers yes to every prompt.
                startInfo.Arguments = $"x \"{_tempDownloadFile}\" -o\"{tempExtractFolder}\" -y";
                startInfo.UseShellExecute = false;
                // Only stderr is redirected; it is read after exit to build the exception message.
                startInfo.RedirectStandardError = true;
                startInfo.CreateNoWindow = true;

                using (Process? process = Process.Start(startInfo))
                {
                    // If Process.Start returns null, the ?. chain yields a null ExitCode, which
                    // compares unequal to 0, so the method throws with "Unknown error".
                    process?.WaitForExit();

                    if (process?.ExitCode != 0)
                    {
                        string error = process?.StandardError.ReadToEnd() ?? "Unknown error";
                        throw new Exception("7z extraction failed: " + error);
                    }
                }

                // Support both old and new archive formats
                // Old format: whisper/ subfolder | New format: files at root
                string extractedWhisperFolder = Path.Combine(tempExtractFolder, "whisper");
                if (!Directory.Exists(extractedWhisperFolder))
                {
                    // New format: files directly at root of extraction folder
                    string[] folders = Directory.GetDirectories(tempExtractFolder);
                    // Example: an extract holding only one folder and no loose files copies from
                    // inside that folder; any other layout copies the whole extract root.
                    extractedWhisperFolder = folders.Length == 1 && Directory.GetFiles(tempExtractFolder).Length == 0 ? folders[0] : tempExtractFolder;
                }

                // The existing install is deleted first, so files missing from the new archive do
                // not survive.
                string whisperDestFolder = Path.Combine(_destinationFolder, "whisper");
                if (Directory.Exists(whisperDestFolder))
                {
                    Directory.Delete(whisperDestFolder, true);
                }
                Directory.CreateDirectory(whisperDestFolder);

                // Every target folder, empty ones included, is created before File.Copy runs,
                // because File.Copy does not create parent folders.
                string[] directories = Directory.GetDirectories(extractedWhisperFolder, "*", SearchOption.AllDirectories);
                foreach (string dir in directories)
                {
                    // Example: source S and folder S\a\b give "\a\b", which trims to "a\b" and is
                    // joined under the destination.
                    string relativePath = dir.Substring(extractedWhisperFolder.Length).TrimStart(Path.DirectorySeparatorChar);
                    string targetDir = Path.Combine(whisperDestFolder, relativePath);
                    Directory.CreateDirectory(targetDir);
                }

                string[] files = Directory.GetFiles(extractedWhisperFolder, "*.*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    string relativePath = file.Substring(extractedWhisperFolder.Length).TrimStart(Path.DirectorySeparatorChar);
                    string targetFile = Path.Combine(whisperDestFolder, relativePath);
                    File.Copy(file, targetFile, true);
                }

                // Cleanup errors are swallowed so a locked temp item does not turn a finished
                // install into an error.
                try
                {
                    if (File.Exists(_tempDownloadFile))
                    {
                        File.Delete(_tempDownloadFile);
                    }

                    if (Directory.Exists(tempExtractFolder))
                    {
                        Directory.Delete(tempExtractFolder, true);
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Writes a batch script that repeats the extract-and-copy steps, plus a VBScript that
        /// launches it via Shell.Application with the runas verb, which raises the UAC prompt. The
        /// elevated process cannot report back directly, so the batch writes progress lines to a
        /// log file, which this method polls once a second for up to 180 seconds.
        /// </summary>
        private async Task ExtractFilesWithElevation()
        {
            StatusText = EmailSender.T("Setting up with elevated permissions...");

            // Script and log names are unique per run; the temp extract folder name is the same
            // one that ExtractFilesNormally and CleanupTempFiles use.
            string extractScriptPath = Path.Combine(Path.GetTempPath(), $"extract_command_{Guid.NewGuid()}.bat");
            string logFilePath = Path.Combine(Path.GetTempPath(), $"extract_log_{Guid.NewGuid()}.txt");
            string vbsScriptPath = Path.Combine(Path.GetTempPath(), $"extract_silent_{Guid.NewGuid()}.vbs");
            string tempExtractFolder = Path.Combine(Path.GetTempPath(), "whisper_extract_temp");
            string whisperDestFolder = Path.Combine(_destinationFolder, "whisper");

            try
            {
                using (StreamWriter writer = new StreamWriter(extractScriptPath))
                {
                    writer.WriteLine("@echo off");
                    // This first echo uses > to start the log fresh; every later line appends with
                    // >>.
                    writer.WriteLine("echo Extraction started > \"" + logFilePath + "\"");
                    writer.WriteLine($"if exist \"{tempExtractFolder}\" rmdir /S /Q \"{tempExtractFolder}\"");
                    writer.WriteLine("mkdir \"" + tempExtractFolder + "\"");

                    writer.WriteLine("echo Extracting archive >> \"" + logFilePath + "\"");

                    // Use 7za.exe extraction service
                    string sevenZipPath = ToolExtractionService.Get7zaPath();
                    writer.WriteLine($"\"{sevenZipPath}\" x \"{_tempDownloadFile}\" -o\"{tempExtractFolder}\" -y");
                    // "errorlevel 1" holds for any exit code of 1 or more, so any 7za failure
                    // writes the marker the poller looks for.
                    writer.WriteLine("if errorlevel 1 (");
                    writer.WriteLine("  echo Extraction failed >> \"" + logFilePath + "\"");
                    writer.WriteLine("  exit 1");
                    writer.WriteLine(")");

                    writer.WriteLine("echo Preparing destination >> \"" + logFilePath + "\"");
                    writer.WriteLine($"if exist \"{whisperDestFolder}\" rmdir /S /Q \"{whisperDestFolder}\"");
                    writer.WriteLine("mkdir \"" + whisperDestFolder + "\"");

                    // Unlike the in-process route, this only checks for a whisper subfolder;
                    // otherwise it copies the extract root as it is.
                    writer.WriteLine("if exist \"" + tempExtractFolder + "\\whisper\" (");
                    // The quotes are stored inside the variable, so %SOURCE_FOLDER% expands
                    // already quoted on the xcopy line.
                    writer.WriteLine("  set SOURCE_FOLDER=\"" + tempExtractFolder + "\\whisper\"");
                    writer.WriteLine(") else (");
                    writer.WriteLine("  set SOURCE_FOLDER=\"" + tempExtractFolder + "\"");
                    writer.WriteLine(")");

                    writer.WriteLine("echo Copying files >> \"" + logFilePath + "\"");
                    // /E copies subfolders including empty ones, /I treats the target as a folder,
                    // and /Y overwrites without asking.
                    writer.WriteLine("xcopy %SOURCE_FOLDER% \"" + whisperDestFolder + "\" /E /I /Y");

                    writer.WriteLine("echo Cleaning up >> \"" + logFilePath + "\"");
                    writer.WriteLine("del \"" + _tempDownloadFile + "\"");
                    writer.WriteLine("rmdir /S /Q \"" + tempExtractFolder + "\"");

                    writer.WriteLine("echo Extraction complete >> \"" + logFilePath + "\"");
                    writer.WriteLine("exit 0");
                }

                using (StreamWriter vbsWriter = new StreamWriter(vbsScriptPath))
                {
                    vbsWriter.WriteLine("Set UAC = CreateObject(\"Shell.Application\")");
                    // The doubled quotes wrap the batch path for cmd /c, and the final 0 hides the
                    // elevated console window.
                    vbsWriter.WriteLine("UAC.ShellExecute \"cmd.exe\", \"/c \"\"" + extractScriptPath + "\"\"\", \"\", \"runas\", 0");
                }

                // Process.Start does not wait for the script or the batch to finish, hence the
                // polling below.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "wscript.exe",
                    Arguments = "\"" + vbsScriptPath + "\"",
                    UseShellExecute = true,
                    CreateNoWindow = true
                };

                // The returned Process, which may be null, is only disposed and never waited on.
                using (Process.Start(startInfo))
                {
                    StatusText = EmailSender.T("Setting up - Please wait after confirming the prompt...");

                    bool extractionComplete = false;

                    await Task.Run(() =>
                    {
                        int maxWaitSeconds = 180;
                        for (int i = 0; i < maxWaitSeconds; i++)
                        {
                            // The full success test needs the destination folder, the completion
                            // line in the log and at least one copied file.
                            if (Directory.Exists(whisperDestFolder) &&
                                File.Exists(logFilePath) && File.ReadAllText(logFilePath).Contains("Extraction complete") &&
                                Directory.GetFiles(whisperDestFolder, "*.*", SearchOption.AllDirectories).Length > 0)
                            {
                                extractionComplete = true;
                                break;
                            }

                            // The completion line alone is also accepted, and the failure line
                            // ends the wait early. If the prompt is declined, the batch never runs
                            // and no log appears, so the loop waits all 180 seconds.
                            if (File.Exists(logFilePath))
                            {
                                string log = File.ReadAllText(logFilePath);
                                if (log.Contains("Extraction complete"))
                                {
                                    extractionComplete = true;
                                    break;
                                }
                                if (log.Contains("Extraction failed"))
                                    break;
                            }

                            Thread.Sleep(1000);
                        }
                    });

                    // On failure or timeout, the log text goes into the exception, which
                    // StartDownload shows as the error status.
                    if (!extractionComplete || !Directory.Exists(whisperDestFolder))
                    {
                        string logContent = "No log available";
                        if (File.Exists(logFilePath))
                        {
                            logContent = File.ReadAllText(logFilePath);
                        }

                        throw new Exception("Extraction failed or timed out. Log: " + logContent);
                    }
                }
            }
            finally
            {
                // Runs whether or not extraction succeeded; on success the batch has already
                // removed the archive and the extract folder itself.
                try
                {
                    if (File.Exists(extractScriptPath)) File.Delete(extractScriptPath);
                    if (File.Exists(logFilePath)) File.Delete(logFilePath);
                    if (File.Exists(vbsScriptPath)) File.Delete(vbsScriptPath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Streams the body to the temp file in 8 KB chunks, updating _lastBytesRead, the smoothed
        /// speed and the target percentage after each chunk for the UI timers to read. Returns true
        /// after a full read and false with a status message on other errors; cancellation is
        /// rethrown.
        /// </summary>
        private async Task<bool> TryDownloadFromUrl(string url)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(10);
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // rather than buffered in memory.
                    HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cancellationTokenSource!.Token);
                    response.EnsureSuccessStatusCode();

                    // -1 stands for an unknown length; both the status text and the percentage
                    // update test for a value above 0.
                    _totalBytes = response.Content.Headers.ContentLength ?? -1;

                    using (FileStream fileStream = new FileStream(_tempDownloadFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (Stream downloadStream = await response.Content.ReadAsStreamAsync())
                    {
                        byte[] buffer = new byte[8192]; // 8KB buffer gives smoother progress updates
                        int bytesRead;
                        long totalBytesRead = 0;
                        DateTime lastTimeCheck = DateTime.Now;
                        long lastBytesForSpeedCalc = 0;

                        while ((bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource.Token)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, _cancellationTokenSource.Token);
                            totalBytesRead += bytesRead;
                            _lastBytesRead = totalBytesRead;

                            // Calculate speed more frequently (every 0.5 seconds) for smoother updates
                            DateTime now = DateTime.Now;
                            double timeSinceLastCalc = (now - lastTimeCheck).TotalSeconds;

                            // Speed is sampled once half a second or more has passed, using the
                            // actual elapsed time; example: 3 MB in 0.6 s gives 5 MB/s.
                            if (timeSinceLastCalc >= 0.5)
                            {
                                double bytesInPeriod = totalBytesRead - lastBytesForSpeedCalc;
                                double speed = bytesInPeriod / timeSinceLastCalc;

                                // Apply exponential smoothing for more stable speed display
                                if (_currentSpeed == 0)
                                {
                                    _currentSpeed = speed;
                                }
                                else
                                {
                                    _currentSpeed = (_currentSpeed * 0.7) + (speed * 0.3);
                                }

                                lastBytesForSpeedCalc = totalBytesRead;
                                lastTimeCheck = now;
                            }

                            // Update target progress
                            if (_totalBytes > 0)
                            {
                                // Example: 7,340,032 of 29,360,128 bytes gives 25.
                                _targetProgressValue = ((double)totalBytesRead / _totalBytes) * 100;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // An HttpClient timeout surfaces as TaskCanceledException, which derives from
                // OperationCanceledException, so it is rethrown too and reported as a
                // cancellation.
                if (ex is OperationCanceledException)
                {
                    throw;
                }
                StatusText = "Download error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Only signals the token; the read loop notices at its next await, and StartDownload's
        /// cancel handler finishes the reset. The write stream may still hold the temp file open
        /// with FileShare.None here, so this cleanup can fail silently and the handler's cleanup
        /// tries again.
        /// </summary>
        private void CancelDownload()
        {
            _cancellationTokenSource?.Cancel();
            StatusText = EmailSender.T("Cancelling download...");
            CleanupTempFiles();
        }

        /// <summary>
        /// Each delete swallows its own exception, so one locked item does not block the other.
        /// </summary>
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
                }
            }

            string tempExtractFolder = Path.Combine(Path.GetTempPath(), "whisper_extract_temp");
            if (Directory.Exists(tempExtractFolder))
            {
                try
                {
                    Directory.Delete(tempExtractFolder, true);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Divides by 1024 until the size is under 1024 or GB is reached. The # digits are
        /// optional, so whole values print without a point. Example: 1,572,864 bytes with 2 places
        /// gives "1.5 MB".
        /// </summary>
        private string FormatFileSize(long bytes, int decimalPlaces = 1)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int unitIndex = 0;

            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }

            string format = "0";
            if (decimalPlaces > 0)
            {
                format += "." + new string('#', decimalPlaces);
            }

            return size.ToString(format) + " " + units[unitIndex];
        }

        /// <summary>
        /// Example: 1,258,291 B/s becomes "1.2 MB/s"; anything above the cap shows as "100.0 MB/s".
        /// </summary>
        private string FormatSpeed(double bytesPerSecond)
        {
            // Set reasonable maximum and filter out spikes
            const double MAX_REASONABLE_SPEED = 100 * 1024 * 1024; // 100 MB/s maximum

            // Cap unreasonable speeds (indicates a measurement error)
            bytesPerSecond = Math.Min(bytesPerSecond, MAX_REASONABLE_SPEED);

            // Format with cleaner decimal display
            if (bytesPerSecond < 1024)
            {
                return $"{bytesPerSecond:0} B/s";
            }
            else if (bytesPerSecond < 1024 * 1024)
            {
                return $"{bytesPerSecond / 1024:0.0} KB/s";
            }
            else
            {
                return $"{bytesPerSecond / (1024 * 1024):0.0} MB/s";
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Settings are read again here, so ReduceMotion closes at once. _allowImmediateClose is
        /// set before Close so the resulting OnClosing does not cancel it.
        /// </summary>
        private void CloseWithAnimation(bool? dialogResult)
        {
            if (_isClosingWithAnimation)
            {
                return;
            }

            _isClosingWithAnimation = true;

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                _allowImmediateClose = true;
                DialogResult = dialogResult;
                Close();
                return;
            }

            // Starts from the current opacity, so a fade-in still running is taken over without a
            // jump.
            DoubleAnimation fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) =>
            {
                _allowImmediateClose = true;
                DialogResult = dialogResult;
                Close();
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// A close from any other source is cancelled once and replayed through the fade, passing
        /// on the current DialogResult. While a fade is already running, the flag check lets
        /// further close requests through unchanged.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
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
