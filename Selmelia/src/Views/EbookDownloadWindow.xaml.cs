/*
 * Downloads the ebook converter archive, extracts it into the module folder and records the
 * install, all from a small WPF window that also shows progress. StartDownload resets the shared
 * counters and has TryDownloadFromUrl stream the primary URL, then the backup, into one temp file.
 * The download loop writes byte counts, a smoothed speed and a target percentage into fields, and
 * two DispatcherTimers read those fields to ease the bar and throttle the status text. Once the
 * download succeeds, extraction either runs 7za directly or runs an elevated batch script,
 * depending on write access and admin rights. Cancellation flows through a shared
 * CancellationTokenSource, and close requests are intercepted by OnClosing so they fade out
 * through CloseWithAnimation.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Selmelia.Utilities;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Principal;
using System.Windows.Threading;
using System.Text;

namespace Selmelia.Views
{
    /// <summary>
    /// Interaction logic for EbookDownloadWindow.xaml
    /// </summary>
    public partial class EbookDownloadWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// One fixed temp path shared by both download attempts, both extraction routes and
        /// CleanupTempFiles; each attempt opens it with FileMode.Create, so the backup attempt
        /// overwrites whatever the failed primary attempt left there.
        /// </summary>
        private readonly string _tempDownloadFile;
        /// <summary>
        /// Module root from settings plus the converter subdirectory; extraction puts the files one
        /// level deeper, in an "ebook-convert" folder that is deleted and recreated on every
        /// install.
        /// </summary>
        private readonly string _destinationFolder;
        /// <summary>
        /// Replaced with a new source at the start of each StartDownload; until then the HTTP calls
        /// fall back to CancellationToken.None and CancelDownload does nothing to it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cancellationTokenSource;

        // Speed Calc
        private long _lastBytesRead = 0;
        /// <summary>
        /// Bytes per second as a weighted average; zero means no sample has been taken yet, which
        /// keeps SpeedUpdateTimer_Tick silent and makes the first sample replace rather than blend.
        /// </summary>
        private double _currentSpeed = 0;
        /// <summary>
        /// Restarted for each download attempt; only its IsRunning state is read, by
        /// SpeedUpdateTimer_Tick.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _speedStopwatch = new();
        /// <summary>
        /// The timers and the download loop share these fields without locking because all of them
        /// run on the UI thread: the loop resumes after each await on the window's dispatcher
        /// context.
        /// </summary>
        private readonly DispatcherTimer _speedUpdateTimer;
        private readonly DispatcherTimer _progressSmoothingTimer;
        private long _lastReportedBytes = 0;
        /// <summary>
        /// Starting at -1 guarantees that the first throttle check sees a 1% change even at 0%,
        /// since 0 - (-1) = 1.
        /// </summary>
        private int _lastReportedPercentage = -1;
        /// <summary>
        /// Percentage from 0 to 100 that the bar eases toward; set by the download loop, set to 100
        /// when the download finishes and reset to 0 on every restart, failure or cancel.
        /// </summary>
        private double _targetProgressValue = 0;
        /// <summary>
        /// Content-Length of the current response, or -1 when the server sends none; while it is
        /// not positive, the target stays at 0 and the status shows only the bytes downloaded.
        /// </summary>
        private long _totalBytes = 0;
        /// <summary>
        /// MinValue makes the one-second rule pass on the first status update.
        /// </summary>
        private DateTime _lastTextUpdateTime = DateTime.MinValue;

        // Official download URL and backup source
        private readonly string _primaryDownloadUrl = "https://downloads.tools-host.example/ebook-convert.7z";
        /// <summary>
        /// StartDownload tries the primary source first and uses this one only when that attempt
        /// returns false.
        /// </summary>
        private readonly string _backupDownloadUrl = "https://tools-host.example/downloads/ebook-convert.7z";

        // Properties for tracking download progress
        public double ProgressValue
        {
            get { return _progressValue; }
            // Raises PropertyChanged on every assignment, even when the value is unchanged; after
            // the download starts it is written every 16 ms by ProgressSmoothingTimer_Tick, not by
            // the download loop.
            set
            {
                _progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }

        private double _progressValue;

        /// <summary>
        /// Written by StartDownload, by both extraction routes, by TryDownloadFromUrl on error and
        /// by the throttled UpdateDownloadStatusText.
        /// </summary>
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        private string _statusText = EmailSender.T("Ready to download");

        // Tracks whether a download is in progress
        public bool IsDownloading
        {
            // Decides whether btnNo cancels or closes, and gates UpdateDownloadStatusText.
            get { return _isDownloading; }
            set
            {
                _isDownloading = value;
                OnPropertyChanged(nameof(IsDownloading));
            }
        }

        private bool _isDownloading = false;
        /// <summary>
        /// Set once a fade begins, so later close requests neither start a second fade nor get
        /// cancelled by OnClosing.
        /// </summary>
        private bool _isClosingWithAnimation = false;
        /// <summary>
        /// Set just before the real Close so that OnClosing lets it through.
        /// </summary>
        private bool _allowImmediateClose = false;

        public event PropertyChangedEventHandler? PropertyChanged;

        public EbookDownloadWindow()
        {
            InitializeComponent();
            // Binds the XAML to this window's own properties, which is why the window implements
            // INotifyPropertyChanged itself.
            this.DataContext = this;

            var settings = UserSettings.LoadSettings();
            var moduleRoot = ResourcePathResolver.GetEffectiveModuleRoot(settings, createIfMissing: true);
            var moduleDir = ModuleManager.GetModuleSubdirectory(ModuleManager.ModuleType.EbookConverter);

            // Initialize paths with the ebook converter module folder as the destination
            _destinationFolder = System.IO.Path.Combine(moduleRoot, moduleDir);
            _tempDownloadFile = System.IO.Path.Combine(Path.GetTempPath(), "ebook_convert_temp.7z");

            // Initialize speed update timer (Throttled to 500ms)
            _speedUpdateTimer = new DispatcherTimer();
            // At 500 ms the text refreshes at most twice a second, however many 8 KB chunks arrive
            // in between.
            _speedUpdateTimer.Interval = TimeSpan.FromMilliseconds(500);
            _speedUpdateTimer.Tick += SpeedUpdateTimer_Tick;

            // Initialize smooth progress timer
            // Using 16ms (approx 60fps) for smooth animation
            _progressSmoothingTimer = new DispatcherTimer();
            // Drives the easing in ProgressSmoothingTimer_Tick.
            _progressSmoothingTimer.Interval = TimeSpan.FromMilliseconds(16);
            _progressSmoothingTimer.Tick += ProgressSmoothingTimer_Tick;

            // With reduced motion the window appears at full opacity; otherwise it starts
            // transparent and fades to 1 over 200 ms once loaded.
            if (settings.ReduceMotion)
            {
                Opacity = 1;
            }
            else
            {
                Opacity = 0;
                Loaded += (s, e) =>
                {
                    var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    this.BeginAnimation(Window.OpacityProperty, anim);
                };
            }
        }

        /// <summary>
        /// Eases ProgressValue toward the target by 10% of the remaining gap per tick and snaps
        /// once the gap is under 0.1. For example, going from 0 to a target of 50 gives 5, 9.5,
        /// 13.55 and so on, and snaps after about 59 ticks, roughly one second.
        /// </summary>
        private void ProgressSmoothingTimer_Tick(object? sender, EventArgs e)
        {
            // Move ProgressValue towards _targetProgressValue
            // Use a smoothing factor (lerp)
            if (Math.Abs(_progressValue - _targetProgressValue) < 0.1)
            {
                ProgressValue = _targetProgressValue;
            }
            else
            {
                // Move 10% of the remaining distance each frame
                ProgressValue += (_targetProgressValue - _progressValue) * 0.1;
            }
        }

        private void SpeedUpdateTimer_Tick(object? sender, EventArgs e)
        {
            // Nothing is written until the download loop has taken its first speed sample, which
            // happens at least 0.5 s into the response body.
            if (!_speedStopwatch.IsRunning || _currentSpeed <= 0) return;
            UpdateDownloadStatusText();
        }

        private void UpdateDownloadStatusText()
        {
            // Once IsDownloading is false, a late tick cannot overwrite the final, failure or
            // cancel message.
            if (!_isDownloading || _targetProgressValue < 0) return;

            // Always use target progress for status text
            int currentPercentage = (int)Math.Round(_targetProgressValue);

            // Update when any of these holds:
            // 1. At least 1% change
            // 2. Significant data change (> 100KB)
            // 3. At least 1 second elapsed since last update
            bool significantChange = Math.Abs(currentPercentage - _lastReportedPercentage) >= 1 ||
                                   Math.Abs(_lastBytesRead - _lastReportedBytes) > 102400;

            // The byte rule uses 102400 bytes, which is 100 KB.
            bool timeElapsed = (DateTime.Now - _lastTextUpdateTime).TotalMilliseconds >= 1000;

            // For example, a slow download stuck at 12% that moves 60 KB between ticks is skipped
            // on one 500 ms tick and shown on the next, when a second has passed.
            if (!significantChange && !timeElapsed) return;

            var statusText = new StringBuilder(EmailSender.T("Downloading") + "... ");
            // When the length is unknown (-1), the text shows only the bytes downloaded, with no
            // percentage.
            if (_totalBytes > 0)
            {
                // Use 2 decimal places for prominent status text
                statusText.Append($"{currentPercentage}% ");
                // With two decimals, 1,572,864 of 10,485,760 bytes reads "(1.5 MB of 10 MB)",
                // because the '#' digits drop trailing zeros.
                statusText.Append($"({FormatFileSize(_lastBytesRead, 2)} of {FormatFileSize(_totalBytes, 2)})");
            }
            else
            {
                statusText.Append($"{FormatFileSize(_lastBytesRead, 2)} downloaded");
            }

            if (_currentSpeed > 0)
            {
                statusText.Append($" - {FormatSpeed(_currentSpeed)}");
            }

            StatusText = statusText.ToString();
            // These become the baselines for the next throttle check.
            _lastReportedPercentage = currentPercentage;
            _lastReportedBytes = _lastBytesRead;
            _lastTextUpdateTime = DateTime.Now;
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless window be moved by its handle; DragMove needs the left button to
            // be down, which this handler guarantees.
            DragMove();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // StartDownload is async void, so this handler returns at its first await while the
            // download continues.
            StartDownload();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            // If download is in progress, this will cancel it
            if (IsDownloading)
            {
                // Cancelling makes the pending network call throw OperationCanceledException,
                // whose catch block in StartDownload resets the window; the button text changes
                // here so it stops reading "Cancel" right away.
                CancelDownload();
                btnNo.Content = EmailSender.T("Close");
            }
            else
            {
                // A false result tells a ShowDialog caller that nothing was installed.
                CloseWithAnimation(false);
            }
        }

        // Check if running with elevated permissions
        private bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // Under UAC, an administrator running without elevation gets false here, because
            // IsInRole checks the current token.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        // Check if we have write access to a folder
        private bool CheckWriteAccess(string folderPath)
        {
            try
            {
                // Try to create a temporary file in the target folder
                string testFile = Path.Combine(folderPath, $"write_test_{Guid.NewGuid()}.tmp");
                // Buffer size 1 and DeleteOnClose make the probe file disappear as soon as the
                // using block closes it; any exception, including a missing folder, counts as no
                // access.
                using (File.Create(testFile, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the whole install: reset, download with fallback, pick an extraction route, record
        /// the version, refresh the queue and close with true. Because the method is async void,
        /// every failure has to be caught here; the cancel catch comes before the general one,
        /// otherwise a cancel would show up as an error.
        /// </summary>
        private async void StartDownload()
        {
            try
            {
                IsDownloading = true;
                // From now on btnNo cancels instead of closing (see btnNo_Click).
                btnNo.Content = EmailSender.T("Cancel");

                // Reset tracking variables
                _lastReportedPercentage = -1;
                // Clearing the counters before the timers start keeps values from an earlier
                // attempt out of the new status text.
                _lastReportedBytes = 0;
                _lastBytesRead = 0;
                _totalBytes = 0;
                _lastTextUpdateTime = DateTime.MinValue;

                // Make sure the destination folder exists
                if (!Directory.Exists(_destinationFolder))
                {
                    try
                    {
                        // Only access errors are swallowed here; other IO errors go to the general
                        // catch and end the install.
                        Directory.CreateDirectory(_destinationFolder);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Will handle this later in extraction process
                    }
                }

                // A fresh source for each run, so a cancel from a previous run does not affect
                // this one.
                _cancellationTokenSource = new System.Threading.CancellationTokenSource();
                StatusText = EmailSender.T("Starting download...");
                _targetProgressValue = 0;
                // ProgressValue is also set directly so the bar jumps to 0 instead of easing down
                // from an old value.
                ProgressValue = 0;

                // Start speed tracking
                _speedStopwatch.Restart();
                _currentSpeed = 0;
                // The speed timer writes text only once the stopwatch is running and a speed
                // sample exists.
                _speedUpdateTimer.Start();
                _progressSmoothingTimer.Start();

                // First, try the primary download URL
                bool downloadSuccess = await TryDownloadFromUrl(_primaryDownloadUrl);

                // If primary fails, try a backup source if available
                if (!downloadSuccess)
                {
                    // Replaces the error text that TryDownloadFromUrl has just shown.
                    StatusText = EmailSender.T("Primary download failed. Trying backup source...");
                    _targetProgressValue = 0;
                    ProgressValue = 0;
                    // Same reset as before the first attempt, so the backup's speed, percentage
                    // and throttle start from scratch.
                    _speedStopwatch.Restart();
                    _lastBytesRead = 0;
                    _currentSpeed = 0;
                    _lastReportedPercentage = -1;
                    _lastReportedBytes = 0;
                    _totalBytes = 0;

                    downloadSuccess = await TryDownloadFromUrl(_backupDownloadUrl);

                    if (!downloadSuccess)
                    {
                        // When both sources fail, the timers stop and the window stays open with a
                        // Close button instead of throwing.
                        _speedUpdateTimer.Stop();
                        _progressSmoothingTimer.Stop();
                        StatusText = EmailSender.T("Download failed. Please check your internet connection and try again.");
                        IsDownloading = false;
                        btnNo.Content = EmailSender.T("Close");
                        return;
                    }
                }

                // Download completed successfully, now extract the files using 7z
                _speedUpdateTimer.Stop();
                // Only the target changes; the smoothing timer keeps running through extraction so
                // the bar can ease to 100 meanwhile.
                _targetProgressValue = 100;
                StatusText = EmailSender.T("Download complete! Preparing to extract files...");

                // Try different approaches based on available permissions
                bool canWriteDirectly = CheckWriteAccess(_destinationFolder);
                bool isAdmin = IsAdministrator();

                // The elevated route is used only when the folder cannot be written directly and
                // the process is not elevated; either condition alone is enough to extract
                // in-process.
                if (!canWriteDirectly && !isAdmin)
                {
                    // Use elevation with a script approach
                    await ExtractFilesWithElevation();
                }
                else
                {
                    // We have direct write access, extract normally
                    await ExtractFilesNormally();
                }

                // Stopped only after extraction, which gives the bar time to finish easing toward
                // 100.
                _progressSmoothingTimer.Stop();

                // Invalidate ebook converter cache so it gets re-detected
                EbookConverterUtility.InvalidateCache();

                // Record the installed version in ModuleVersionManager
                var latestVersion = ModuleVersionManager.GetLatestVersion(ModuleManager.ModuleType.EbookConverter);
                // When no latest version is known, "1.0.0" is recorded instead, so the module is
                // never left without an installed version.
                if (!string.IsNullOrEmpty(latestVersion))
                {
                    ModuleVersionManager.SetInstalledVersion(ModuleManager.ModuleType.EbookConverter, latestVersion);
                }
                else
                {
                    // Set a default version if no version is known
                    ModuleVersionManager.SetInstalledVersion(ModuleManager.ModuleType.EbookConverter, "1.0.0");
                }

                // Refresh queue and card states
                DownloadQueueService.Instance.RefreshModuleStates();

                // Success!
                StatusText = EmailSender.T("Installation complete!");

                // Close the window
                CloseWithAnimation(true);
            }
            catch (OperationCanceledException)
            {
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                StatusText = EmailSender.T("Download cancelled.");
                _targetProgressValue = 0;
                ProgressValue = 0;
                // Only the cancel path removes the temp download and the extraction folder; the
                // general error path leaves them in place.
                CleanupTempFiles();
                IsDownloading = false;
                btnNo.Content = EmailSender.T("Close");
            }
            catch (Exception ex)
            {
                _speedUpdateTimer.Stop();
                _progressSmoothingTimer.Stop();
                // The exception text is shown as is, for example the 7z failure or timeout
                // messages thrown by the extraction methods.
                StatusText = "Error: " + ex.Message;
                _targetProgressValue = 0;
                ProgressValue = 0;
                IsDownloading = false;
                btnNo.Content = EmailSender.T("Close");
            }
        }

        // Normal extraction when we have direct write permissions
        private async Task ExtractFilesNormally()
        {
            // Set on the UI thread before Task.Run, because the work inside runs on a pool thread
            // and touches no bound properties.
            StatusText = EmailSender.T("Setting up...");

            // Any exception thrown inside reaches StartDownload's general catch through this
            // await.
            await Task.Run(() =>
            {
                // 1. Create a temporary extraction directory
                string extractTempPath = Path.Combine(Path.GetTempPath(), "ebook_convert_extract_temp");
                // The extraction folder has a fixed name, so it is emptied first to keep leftovers
                // from an earlier run out of the copy.
                if (Directory.Exists(extractTempPath))
                    Directory.Delete(extractTempPath, true);

                Directory.CreateDirectory(extractTempPath);

                // 2. Extract using 7-Zip
                string sevenZipPath = ToolExtractionService.Get7zaPath();

                // In the arguments, "x" extracts with full paths, -o sets the output folder with
                // no space before it, and -y answers yes to every prompt.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = sevenZipPath,
                    Arguments = $"x \"{_tempDownloadFile}\" -o\"{extractTempPath}\" -y",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(psi))
                {
                    // Standard error is read asynchronously while standard output is drained
                    // synchronously, so neither redirected pipe can fill up and block 7za before
                    // WaitForExit.
                    var errorTask = process?.StandardError.ReadToEndAsync();
                    process?.StandardOutput.ReadToEnd();
                    process?.WaitForExit();

                    // Check if extraction was successful
                    if (process?.ExitCode != 0)
                    {
                        // Also reached when Process.Start returned null: null != 0 holds, and with
                        // no error task the message becomes "Unknown error".
                        string errorOutput = errorTask?.Result ?? "Unknown error";
                        throw new Exception($"7z extraction failed: {errorOutput}");
                    }
                }

                // 3. Find the extracted folder (ebook-convert)
                string sourceDir = Path.Combine(extractTempPath, "ebook-convert");
                // Accepts archives that have a top-level ebook-convert folder as well as archives
                // with the files at the root.
                if (!Directory.Exists(sourceDir))
                {
                    // Maybe the files are directly in the extraction folder
                    sourceDir = extractTempPath;
                }

                // 4. Copy files to destination
                string ebookDestFolder = Path.Combine(_destinationFolder, "ebook-convert");

                // First clean up any existing files
                if (Directory.Exists(ebookDestFolder))
                    Directory.Delete(ebookDestFolder, true);

                // The old install is deleted first so files dropped from the new archive do not
                // linger.
                Directory.CreateDirectory(ebookDestFolder);

                // Copy all files from source to destination
                foreach (string dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
                {
                    // Maps each path by replacing the source prefix, for example
                    // temp\ebook-convert\lib becomes <destination>\ebook-convert\lib; directories
                    // are created first so every File.Copy target exists.
                    Directory.CreateDirectory(dir.Replace(sourceDir, ebookDestFolder));
                }

                foreach (string file in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
                {
                    File.Copy(file, file.Replace(sourceDir, ebookDestFolder), true);
                }

                // 5. Cleanup temporary files and folders
                try
                {
                    // The install has already succeeded at this point, so a failed cleanup is
                    // ignored.
                    if (File.Exists(_tempDownloadFile))
                        File.Delete(_tempDownloadFile);

                    if (Directory.Exists(extractTempPath))
                        Directory.Delete(extractTempPath, true);
                }
                catch
                {
                    // Non-critical error - ignore
                }
            });
        }

        // Extraction using elevation via a script
        private async Task ExtractFilesWithElevation()
        {
            // Used when the process can neither write to the folder nor is elevated. A batch file
            // runs elevated and does the work, and because its exit code cannot be read,
            // completion is detected by polling files.
            StatusText = EmailSender.T("Setting up with elevated permissions...");

            // Get the path of the current executable
            string? appPath = Process.GetCurrentProcess().MainModule?.FileName;

            // Create a command file that will extract the files
            string extractScriptPath = Path.Combine(Path.GetTempPath(), $"extract_ebook_command_{Guid.NewGuid()}.bat");
            // GUID-suffixed names keep repeated runs from colliding; the finally block removes all
            // four files.
            string logFilePath = Path.Combine(Path.GetTempPath(), $"extract_ebook_log_{Guid.NewGuid()}.txt");
            string vbsScriptPath = Path.Combine(Path.GetTempPath(), $"extract_silent_{Guid.NewGuid()}.vbs");
            string completionMarker = Path.Combine(Path.GetTempPath(), $"extract_complete_{Guid.NewGuid()}.tmp");

            // Destination extraction path
            string extractTempPath = Path.Combine(Path.GetTempPath(), "ebook_convert_extract_temp");
            // Same folders as ExtractFilesNormally, so both routes leave the same layout.
            string ebookDestFolder = Path.Combine(_destinationFolder, "ebook-convert");

            try
            {
                // First create the batch file that does all the work
                using (var writer = new StreamWriter(extractScriptPath))
                {
                    writer.WriteLine("@echo off");
                    // The single > creates or overwrites the log; every later echo appends with
                    // >>.
                    writer.WriteLine($"echo Extraction started > \"{logFilePath}\"");

                    // Clean up previous extraction temp folder if it exists
                    writer.WriteLine($"if exist \"{extractTempPath}\" rmdir /S /Q \"{extractTempPath}\"");
                    writer.WriteLine($"mkdir \"{extractTempPath}\"");

                    // Extract 7z archive
                    writer.WriteLine($"echo Extracting archive >> \"{logFilePath}\"");
                    string sevenZipPath = ToolExtractionService.Get7zaPath();
                    writer.WriteLine($"\"{sevenZipPath}\" x \"{_tempDownloadFile}\" -o\"{extractTempPath}\" -y");
                    // `if errorlevel 1` is true for any exit code of 1 or more, so any 7za failure
                    // logs "Extraction failed" and ends the script, which makes the polling loop
                    // stop early.
                    writer.WriteLine("if errorlevel 1 (");
                    writer.WriteLine($"  echo Extraction failed >> \"{logFilePath}\"");
                    writer.WriteLine("  exit 1");
                    writer.WriteLine(")");

                    // Determine the source directory
                    writer.WriteLine($"if exist \"{extractTempPath}\\ebook-convert\" (");
                    // The value is stored together with its quotes, which is why the xcopy line
                    // below uses %SOURCE_FOLDER% without quotes.
                    writer.WriteLine($"  set SOURCE_FOLDER=\"{extractTempPath}\\ebook-convert\"");
                    writer.WriteLine($") else (");
                    writer.WriteLine($"  set SOURCE_FOLDER=\"{extractTempPath}\"");
                    writer.WriteLine($")");

                    // Ensure destination exists and is clean
                    writer.WriteLine($"echo Preparing destination >> \"{logFilePath}\"");
                    writer.WriteLine($"if exist \"{ebookDestFolder}\" rmdir /S /Q \"{ebookDestFolder}\"");
                    writer.WriteLine($"mkdir \"{ebookDestFolder}\"");

                    // Copy files using xcopy
                    writer.WriteLine($"echo Copying files >> \"{logFilePath}\"");
                    // /E copies subfolders, including empty ones, /I treats the target as a
                    // folder, and /Y overwrites without prompting.
                    writer.WriteLine($"xcopy %SOURCE_FOLDER% \"{ebookDestFolder}\" /E /I /Y");

                    // Clean up temp files
                    writer.WriteLine($"echo Cleaning up >> \"{logFilePath}\"");
                    writer.WriteLine($"del \"{_tempDownloadFile}\"");
                    writer.WriteLine($"rmdir /S /Q \"{extractTempPath}\"");

                    // Done
                    writer.WriteLine($"echo Extraction complete >> \"{logFilePath}\"");
                    // Create a marker file to signal completion
                    writer.WriteLine($"echo Completed > \"{completionMarker}\"");
                    writer.WriteLine("exit 0");
                }

                // Create a VBScript to run the batch file silently with elevation
                using (var writer = new StreamWriter(vbsScriptPath))
                {
                    writer.WriteLine("Set UAC = CreateObject(\"Shell.Application\")");
                    // Shell.Application.ShellExecute with the "runas" verb requests elevation
                    // through the UAC prompt, and the show flag 0 hides the cmd window; the
                    // doubled VBScript quotes produce /c "<script path>", so spaces in the path
                    // survive.
                    writer.WriteLine($"UAC.ShellExecute \"cmd.exe\", \"/c \"\"" + extractScriptPath + "\"\"\", \"\", \"runas\", 0");
                }

                // Run the VBScript (which will trigger UAC once)
                var psi = new ProcessStartInfo
                {
                    FileName = "wscript.exe",
                    Arguments = $"\"{vbsScriptPath}\"",
                    UseShellExecute = true,
                    CreateNoWindow = true
                };

                // wscript exits once ShellExecute returns, so the process is not awaited; the
                // elevated cmd keeps running on its own.
                using (var process = Process.Start(psi))
                {
                    // Show message about what's happening - no need to wait for process exit
                    // since it runs elevated and we can't capture its exit code
                    StatusText = "Setting up - Please wait after confirming the prompt...";

                    // Wait and check for completion either via extraction directory content or log file
                    bool extractionComplete = false;
                    // Polling on a pool thread with Thread.Sleep keeps the UI responsive, and 180
                    // checks one second apart allow about three minutes. If the UAC prompt is
                    // declined, the script never runs and no log appears, so the loop runs until
                    // it times out.
                    await Task.Run(() =>
                    {
                        // Check for up to 3 minutes (180 seconds)
                        for (int i = 0; i < 180; i++)
                        {
                            // Check if files were extracted
                            if (File.Exists(completionMarker) && Directory.Exists(ebookDestFolder) &&
                                Directory.GetFiles(ebookDestFolder, "*.*", SearchOption.AllDirectories).Length > 0)
                            {
                                // This route needs both the marker and at least one file in the
                                // destination folder.
                                extractionComplete = true;
                                break;
                            }

                            // Check if log file has completion message
                            if (File.Exists(logFilePath))
                            {
                                string log = File.ReadAllText(logFilePath);
                                // The script writes this log line just before the marker, so this
                                // route usually finishes the wait one poll earlier.
                                if (log.Contains("Extraction complete"))
                                {
                                    extractionComplete = true;
                                    break;
                                }
                                // Stops waiting early; extractionComplete stays false, so the
                                // exception below is thrown.
                                if (log.Contains("Extraction failed"))
                                    break;
                            }

                            // Wait 1 second before checking again
                            System.Threading.Thread.Sleep(1000);
                        }
                    });

                    // Verify extraction was successful
                    if (!extractionComplete || !Directory.Exists(ebookDestFolder))
                    {
                        string logContent = File.Exists(logFilePath) ? File.ReadAllText(logFilePath) : "No log available";
                        // The log text travels with the exception to StartDownload's general
                        // catch, which shows it.
                        throw new Exception("Extraction failed or timed out. Log: " + logContent);
                    }
                }
            }
            finally
            {
                // Clean up temporary scripts and log files
                try
                {
                    // Runs on success and failure alike; the download file and the extraction
                    // folder are left for the batch script itself to delete.
                    if (File.Exists(extractScriptPath)) File.Delete(extractScriptPath);
                    if (File.Exists(logFilePath)) File.Delete(logFilePath);
                    if (File.Exists(vbsScriptPath)) File.Delete(vbsScriptPath);
                    if (File.Exists(completionMarker)) File.Delete(completionMarker);
                }
                catch
                {
                    // Non-critical error - ignore
                }
            }
        }

        /// <summary>
        /// Streams the url into the temp file. It returns true when the body has been fully read
        /// and false on any other failure, but rethrows cancellation so that StartDownload can tell
        /// a cancel apart from a failed source.
        /// </summary>
        private async Task<bool> TryDownloadFromUrl(string url)
        {
            try
            {
                // A new client for each attempt, disposed when the attempt ends.
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMinutes(10);

                    // ResponseHeadersRead returns as soon as the headers arrive, so the body can
                    // be streamed and measured instead of buffered whole.
                    HttpResponseMessage response = await client.GetAsync(url,
                        HttpCompletionOption.ResponseHeadersRead, _cancellationTokenSource?.Token ?? System.Threading.CancellationToken.None);
                    // A non-success status throws HttpRequestException, which the catch below
                    // turns into false.
                    response.EnsureSuccessStatusCode();

                    // Gives -1 when the response has no Content-Length (see _totalBytes).
                    _totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    // FileMode.Create truncates the file, and FileShare.None blocks other opens
                    // while it is being written.
                    using (var fileStream = new FileStream(_tempDownloadFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var downloadStream = await response.Content.ReadAsStreamAsync())
                    {
                        var buffer = new byte[8192];
                        int bytesRead;
                        long totalBytesRead = 0;

                        // Variables for time-based speed calculation
                        var lastTimeCheck = DateTime.Now;
                        long lastBytesForSpeedCalc = 0;

                        // Each read returns at most 8192 bytes, and 0 marks the end of the body.
                        while ((bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource?.Token ?? System.Threading.CancellationToken.None)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, _cancellationTokenSource?.Token ?? System.Threading.CancellationToken.None);
                            totalBytesRead += bytesRead;

                            // Update tracking variables
                            _lastBytesRead = totalBytesRead;

                            // Calculate speed every 0.5 seconds regardless of UI update frequency
                            var now = DateTime.Now;
                            double timeSinceLastCheck = (now - lastTimeCheck).TotalSeconds;
                            if (timeSinceLastCheck >= 0.5)
                            {
                                // Example: 1,048,576 bytes in 0.5 s gives 2,097,152 B/s; blended
                                // with a previous 1,000,000 this becomes 0.7 × 1,000,000 + 0.3 ×
                                // 2,097,152 ≈ 1,329,146 B/s.
                                double newSpeed = (totalBytesRead - lastBytesForSpeedCalc) / timeSinceLastCheck;

                                // Apply smoothing for speed calculation (smoothed average)
                                if (_currentSpeed == 0)
                                {
                                    _currentSpeed = newSpeed;
                                }
                                else
                                {
                                    // Weighted moving average (70% old, 30% new)
                                    _currentSpeed = (_currentSpeed * 0.7) + (newSpeed * 0.3);
                                }

                                // The baseline moves only when a sample is taken, so each sample
                                // covers at least 0.5 s of data.
                                lastBytesForSpeedCalc = totalBytesRead;
                                lastTimeCheck = now;
                            }

                            // Update the target progress value directly in the loop
                            // The ProgressSmoothingTimer will handle the visual update
                            if (_totalBytes > 0)
                            {
                                // For example, 4,194,304 of 16,777,216 bytes gives a target of
                                // 25.0.
                                _targetProgressValue = ((double)totalBytesRead / (double)_totalBytes) * 100.0;
                            }

                            // UI Updates are handled by SpeedUpdateTimer (Throttled to 500ms)
                            // This significantly improves performance by avoiding excessive UI thread dispatches
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                    throw; // Rethrow cancellation

                // StartDownload overwrites this text when it moves on to the backup source.
                StatusText = "Download error: " + ex.Message;
                return false;
            }
        }

        private void CancelDownload()
        {
            // Cancelling makes the pending GetAsync, read or write throw, and StartDownload's
            // cancel catch then resets the window.
            _cancellationTokenSource?.Cancel();
            StatusText = EmailSender.T("Cancelling download...");
            // StartDownload's cancel catch calls this again once the download has stopped.
            CleanupTempFiles();
        }

        /// <summary>
        /// Best effort: each deletion may fail silently, and neither one touches the installed
        /// destination folder.
        /// </summary>
        private void CleanupTempFiles()
        {
            // Remove any incomplete download
            if (File.Exists(_tempDownloadFile))
            {
                try
                {
                    File.Delete(_tempDownloadFile);
                }
                catch (Exception)
                {
                    // Non-critical cleanup error - ignore
                }
            }

            // Cleanup extraction temp folder if it exists
            string extractTempPath = Path.Combine(Path.GetTempPath(), "ebook_convert_extract_temp");
            if (Directory.Exists(extractTempPath))
            {
                try
                {
                    Directory.Delete(extractTempPath, true);
                }
                catch (Exception)
                {
                    // Non-critical cleanup error - ignore
                }
            }
        }

        // Helper method for consistent file size formatting
        private string FormatFileSize(long bytes, int decimalPlaces = 1)
        {
            // GB is the largest unit; anything bigger stays in GB.
            string[] suffix = { "B", "KB", "MB", "GB" };
            double readableBytes = bytes;
            int suffixIndex = 0;

            // Divides by 1024 per step: 1536 becomes 1.5 KB and 5,368,709,120 becomes 5 GB.
            while (readableBytes >= 1024 && suffixIndex < suffix.Length - 1)
            {
                suffixIndex++;
                readableBytes /= 1024;
            }

            // Two decimal places give the format "0.##": at most two decimals, with trailing zeros
            // dropped; zero or fewer give whole numbers.
            string format = "0";
            if (decimalPlaces > 0)
                format += "." + new string('#', decimalPlaces);

            // ToString(format) follows the current culture, so the decimal separator matches the
            // user's locale.
            return $"{readableBytes.ToString(format)} {suffix[suffixIndex]}";
        }

        // Format speed with dynamic units (B/s, KB/s, MB/s)
        private string FormatSpeed(double bytesPerSecond)
        {
            // First check: A cap on unreasonable speeds (100 MB/s)
            double maxReasonableSpeed = 100 * 1024 * 1024; // 100 MB/s in bytes/s
            // Any higher value is shown as "100.0 MB/s".
            bytesPerSecond = Math.Min(bytesPerSecond, maxReasonableSpeed);

            // Thresholds are binary: 2048 shows as "2.0 KB/s" and 3,145,728 as "3.0 MB/s".
            if (bytesPerSecond < 1024)
                return $"{bytesPerSecond:0} B/s";
            else if (bytesPerSecond < 1024 * 1024)
                return $"{bytesPerSecond / 1024:0.0} KB/s";
            else
                return $"{bytesPerSecond / (1024 * 1024):0.0} MB/s";
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Fades from the current opacity to 0 over 180 ms, then sets DialogResult and closes; with
        /// reduced motion it closes at once. The guard makes repeated calls during a fade do
        /// nothing.
        /// </summary>
        private void CloseWithAnimation(bool? dialogResult)
        {
            if (_isClosingWithAnimation)
            {
                return;
            }

            _isClosingWithAnimation = true;
            // Settings are reloaded on each close, so a ReduceMotion change made while the window
            // is open is honoured.
            var settings = UserSettings.LoadSettings();
            if (settings.ReduceMotion)
            {
                _allowImmediateClose = true;
                // WPF allows DialogResult only on a window opened with ShowDialog, so callers must
                // open this window that way.
                this.DialogResult = dialogResult;
                this.Close();
                return;
            }

            var anim = new DoubleAnimation(this.Opacity, 0, TimeSpan.FromMilliseconds(180));
            // The real close happens only when the fade completes.
            anim.Completed += (_, __) =>
            {
                _allowImmediateClose = true;
                this.DialogResult = dialogResult;
                this.Close();
            };
            this.BeginAnimation(Window.OpacityProperty, anim);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The first close request, for example from the title bar or Alt+F4, is cancelled and
            // turned into a fade, and the fade's own Close then passes because
            // _allowImmediateClose is true. While a fade is running, further requests pass
            // straight through.
            if (!_allowImmediateClose && !_isClosingWithAnimation)
            {
                // Delay actual close briefly for a smooth fade-out.
                e.Cancel = true;
                // Passes the current DialogResult, which is null unless it was set, so a title-bar
                // close reports the same result as the window had.
                CloseWithAnimation(this.DialogResult);
            }

            base.OnClosing(e);
        }
    }
}
