/*
 * Keeps one shared status record per module and runs module installs strictly one at a time on a
 * background worker. QueueDownload marks a module Queued and enqueues it. StartProcessingQueue
 * drains the queue and passes each live entry to ProcessDownload, which calls ModuleInstallService
 * and maps its stages onto ModuleDownloadStatus. Every change is written into the same
 * ModuleDownloadState instance held in _moduleStates and announced through ModuleStateChanged,
 * usually marshalled onto the WPF dispatcher. Cancellation goes through per-module
 * CancellationTokenSource entries that the running install observes. ProcessDownloadLegacy and its
 * helpers hold a self-contained pipeline: HTTP download with a backup URL or a bundled .7z,
 * extraction with System.IO.Compression or an external 7-Zip, and a copy into the module root.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Represents the state of a module download
    /// </summary>
    public enum ModuleDownloadStatus
    {
        /// <summary>
        /// Normal path is NotInstalled, Queued, Downloading, Extracting, Installed. Failed and
        /// Cancelled end a run, and CancelDownload turns Cancelled back into NotInstalled two
        /// seconds later.
        /// </summary>
        NotInstalled,
        Queued,
        Downloading,
        Extracting,
        Installed,
        Failed,
        Cancelled
    }

    /// <summary>
    /// Mutable record shared by reference. The service edits one instance per module in place, so
    /// an object received through an event or GetModuleState keeps changing afterwards. Progress is
    /// a percentage from 0 to 100.
    /// </summary>
    public class ModuleDownloadState
    {
        public ModuleManager.ModuleType Module { get; set; }
        public ModuleDownloadStatus Status { get; set; } = ModuleDownloadStatus.NotInstalled;
        public double Progress { get; set; } = 0;
        public string? StatusText { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Running byte count for the current HTTP attempt. It restarts from zero when
        /// TryDownloadFromUrl moves on to the backup source.
        /// </summary>
        public long BytesDownloaded { get; set; } = 0;
        /// <summary>
        /// -1 means the size is unknown. TryDownloadFromUrl overwrites it with the response
        /// Content-Length, or with -1 again when that header is absent.
        /// </summary>
        public long TotalBytes { get; set; } = -1;
        /// <summary>
        /// Smoothed bytes per second, refreshed at most every half second by TryDownloadFromUrl.
        /// </summary>
        public double DownloadSpeed { get; set; } = 0;
    }

    /// <summary>
    /// Accepted is the only value that means the module was enqueued. Each other value names the
    /// status that blocked the request.
    /// </summary>
    public enum QueueDownloadResult
    {
        Accepted,
        AlreadyInstalled,
        AlreadyDownloading,
        AlreadyExtracting,
        AlreadyQueued
    }

    /// <summary>
    /// Centralized service for managing module downloads with queue support
    /// Ensures only one download runs at a time and tracks state across all pages
    /// </summary>
    public class DownloadQueueService
    {
        // Singleton instance
        private static readonly Lazy<DownloadQueueService> _instance = new(() => new DownloadQueueService());
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds exactly one service on first
        /// access, even under concurrent callers. The private constructor keeps it the only
        /// instance.
        /// </summary>
        public static DownloadQueueService Instance => _instance.Value;

        // Download queue
        private readonly ConcurrentQueue<ModuleManager.ModuleType> _downloadQueue = new();
        /// <summary>
        /// The constructor seeds every enum value, so the indexer lookups used throughout do not
        /// throw for defined modules. Entries are mutated in place everywhere except
        /// SetModuleState, which swaps the instance.
        /// </summary>
        private readonly ConcurrentDictionary<ModuleManager.ModuleType, ModuleDownloadState> _moduleStates = new();
        /// <summary>
        /// An entry exists only while an install for that module is running. Processing methods
        /// remove it in their finally blocks, and CancelDownload removes and disposes it.
        /// </summary>
        private readonly ConcurrentDictionary<ModuleManager.ModuleType, CancellationTokenSource> _cancellationTokens = new();
        /// <summary>
        /// Guards only the check-and-set of _isProcessing, so two concurrent QueueDownload calls
        /// cannot both start a worker.
        /// </summary>
        private readonly object _processingLock = new();
        /// <summary>
        /// True from the moment a worker is started until that worker has emptied the queue.
        /// </summary>
        private bool _isProcessing = false;
        
        // Throttle UI updates during download for better performance
        private DateTime _lastUiUpdate = DateTime.MinValue;
        /// <summary>
        /// _lastUiUpdate is one field shared by all modules, so the download loop posts at most
        /// about six or seven events per second. For example, chunks arriving every 20 ms produce
        /// an event roughly every eighth chunk.
        /// </summary>
        private static readonly TimeSpan UiUpdateInterval = TimeSpan.FromMilliseconds(150);

        // Events
        public event EventHandler<ModuleStateChangedEventArgs>? ModuleStateChanged;
        /// <summary>
        /// ModuleStateChanged carries the live state object. Background paths post it through
        /// Dispatcher.InvokeAsync, while RefreshModuleStates, SetModuleStatus, QueueDownload and
        /// on-thread SetModuleState calls raise it on the caller's thread. QueueCompleted is posted
        /// to the dispatcher each time a worker run ends.
        /// </summary>
        public event EventHandler? QueueCompleted;

        /// <summary>
        /// Runs on first access to Instance and reads installation from disk for every module.
        /// IsModuleInstalled is called twice per module, once for Status and once for StatusText.
        /// </summary>
        private DownloadQueueService()
        {
            // Initialize states for all modules
            foreach (ModuleManager.ModuleType module in Enum.GetValues(typeof(ModuleManager.ModuleType)))
            {
                _moduleStates[module] = new ModuleDownloadState
                {
                    Module = module,
                    Status = ModuleManager.IsModuleInstalled(module) ? ModuleDownloadStatus.Installed : ModuleDownloadStatus.NotInstalled,
                    Progress = 0,
                    StatusText = ModuleManager.IsModuleInstalled(module) ? "Installed" : "Not Installed"
                };
            }
        }

        /// <summary>
        /// Gets the current download state for a module
        /// </summary>
        public ModuleDownloadState? GetModuleState(ModuleManager.ModuleType module)
        {
            // Returns null only for a value missing from the dictionary, which after construction
            // means an integer cast to a value outside the enum.
            return _moduleStates.TryGetValue(module, out var state) ? state : null;
        }

        /// <summary>
        /// Sets the state for a module and notifies listeners
        /// </summary>
        public void SetModuleState(ModuleManager.ModuleType module, ModuleDownloadState state)
        {
            // Replaces the stored object instead of copying into it. Code that already holds the
            // old instance keeps writing to that old one; a running ProcessDownload, for example,
            // keeps the reference it read at start.
            _moduleStates[module] = state;
            
            // Notify UI if on dispatcher thread
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                // On the UI thread the handlers run synchronously before this method returns.
                OnModuleStateChanged(module, state);
            }
            else
            {
                // Invoke blocks the calling thread until the handlers finish on the dispatcher.
                // When Application.Current is null, the state is still stored but no event is
                // raised.
                Application.Current?.Dispatcher?.Invoke(() => OnModuleStateChanged(module, state));
            }
        }

        /// <summary>
        /// Gets all module states
        /// </summary>
        public IEnumerable<ModuleDownloadState> GetAllModuleStates()
        {
            // ConcurrentDictionary.Values hands back a snapshot collection, but each element is
            // the live state object that later updates keep mutating.
            return _moduleStates.Values;
        }

        /// <summary>
        /// Refreshes the installed state of all modules by re-checking the file system
        /// </summary>
        public void RefreshModuleStates()
        {
            foreach (ModuleManager.ModuleType module in Enum.GetValues(typeof(ModuleManager.ModuleType)))
            {
                // Uses the indexer, relying on the constructor having seeded every enum value.
                var state = _moduleStates[module];
                
                // Don't refresh if currently downloading/extracting/queued
                if (state.Status == ModuleDownloadStatus.Downloading || 
                    state.Status == ModuleDownloadStatus.Extracting || 
                    state.Status == ModuleDownloadStatus.Queued)
                {
                    // Queued, Downloading and Extracting are left alone so a disk check cannot
                    // overwrite the status of work the queue still owns.
                    continue;
                }
                
                // The file-system check alone decides the new status. Failed and Cancelled are
                // overwritten here too, and each visited module raises ModuleStateChanged
                // synchronously on the calling thread.
                bool isInstalled = ModuleManager.IsModuleInstalled(module);
                state.Status = isInstalled ? ModuleDownloadStatus.Installed : ModuleDownloadStatus.NotInstalled;
                state.StatusText = isInstalled ? "Installed" : "Not Installed";
                state.Progress = 0;
                state.ErrorMessage = null;
                
                // Notify UI
                OnModuleStateChanged(module, state);
            }
        }

        /// <summary>
        /// Refreshes the installed state of a single module by re-checking the file system
        /// </summary>
        public void RefreshSingleModuleState(ModuleManager.ModuleType module)
        {
            // Applies the same rules as RefreshModuleStates but raises no event. Callers such as
            // QueueDownload decide whether and when to announce the result.
            var state = _moduleStates[module];
            
            // Don't refresh if currently downloading/extracting/queued
            if (state.Status == ModuleDownloadStatus.Downloading || 
                state.Status == ModuleDownloadStatus.Extracting || 
                state.Status == ModuleDownloadStatus.Queued)
            {
                return;
            }
            
            bool isInstalled = ModuleManager.IsModuleInstalled(module);
            state.Status = isInstalled ? ModuleDownloadStatus.Installed : ModuleDownloadStatus.NotInstalled;
            state.StatusText = isInstalled ? "Installed" : "Not Installed";
            state.Progress = 0;
            state.ErrorMessage = null;
        }

        /// <summary>
        /// Sets the module status and notifies UI
        /// </summary>
        public void SetModuleStatus(ModuleManager.ModuleType module, ModuleDownloadStatus status, string statusText)
        {
            // No status guard: this overwrites even a running download's state, and always clears
            // progress and error.
            var state = _moduleStates[module];
            state.Status = status;
            state.StatusText = statusText;
            state.Progress = 0;
            state.ErrorMessage = null;
            OnModuleStateChanged(module, state);
        }

        /// <summary>
        /// Resets a module's state so it can be re-downloaded
        /// </summary>
        public void ResetModuleStateForDownload(ModuleManager.ModuleType module)
        {
            // Listeners only see this reset with the next event raised for the module.
            var state = _moduleStates[module];
            state.Status = ModuleDownloadStatus.NotInstalled;
            state.StatusText = "Not Installed";
            state.Progress = 0;
            state.ErrorMessage = null;
            // No state change notification is raised here
        }

        /// <summary>
        /// Queues a module for download. Returns Accepted if the module was queued,
        /// otherwise the reason it was not (already installed, queued, downloading, or extracting).
        /// </summary>
        public QueueDownloadResult QueueDownload(ModuleManager.ModuleType module)
        {
            // Refresh module state before checking to ensure it's accurate (e.g., after uninstall)
            var existingState = _moduleStates[module];
            // This guard matches the one inside RefreshSingleModuleState. A Failed or Cancelled
            // module is re-read from disk here. For example, a Failed module whose files are
            // absent becomes NotInstalled and is then accepted.
            if (existingState.Status != ModuleDownloadStatus.Downloading && 
                existingState.Status != ModuleDownloadStatus.Extracting &&
                existingState.Status != ModuleDownloadStatus.Queued)
            {
                // Only refresh if not currently in a download/extract operation
                RefreshSingleModuleState(module);
            }
            
            // Refreshing mutates in place, so this is the same object as existingState.
            var state = _moduleStates[module];
            
            // Don't queue if already installed, downloading, extracting, or queued
            if (state.Status == ModuleDownloadStatus.Installed)
            {
                // Module is installed - send event to refresh UI
                OnModuleStateChanged(module, state);
                // Rejections still raise ModuleStateChanged, so a listener that just asked
                // receives the module's current state.
                return QueueDownloadResult.AlreadyInstalled;
            }
            if (state.Status == ModuleDownloadStatus.Downloading)
            {
                // Include current state in event so dialog can restore proper state
                OnModuleStateChanged(module, state);
                // A module already in flight is never enqueued a second time through this path.
                return QueueDownloadResult.AlreadyDownloading;
            }
            if (state.Status == ModuleDownloadStatus.Extracting)
            {
                // Include current state in event so dialog can restore proper state
                OnModuleStateChanged(module, state);
                return QueueDownloadResult.AlreadyExtracting;
            }
            if (state.Status == ModuleDownloadStatus.Queued)
            {
                // Include current state in event so dialog can restore proper state
                OnModuleStateChanged(module, state);
                return QueueDownloadResult.AlreadyQueued;
            }

            // Add to queue
            state.Status = ModuleDownloadStatus.Queued;
            state.StatusText = "Queued...";
            state.Progress = 0;
            state.ErrorMessage = null;
            OnModuleStateChanged(module, state);

            // Status becomes Queued before the enqueue. In the opposite order the worker could
            // dequeue the module while it still reads NotInstalled and skip it.
            _downloadQueue.Enqueue(module);

            // Start processing if not already running
            StartProcessingQueue();
            // By this point the worker may already have started on this or an earlier module.
            return QueueDownloadResult.Accepted;
        }

        /// <summary>
        /// Cancels a download for a specific module
        /// </summary>
        public void CancelDownload(ModuleManager.ModuleType module)
        {
            // The state object read here is the one the two-second continuation below checks and
            // resets.
            var state = _moduleStates[module];
            
            // Cancel immediately
            if (_cancellationTokens.TryRemove(module, out var cts))
            {
                // The running install observes this token and ends in its cancellation path.
                // ProcessDownload's finally then finds the entry already gone.
                cts.Cancel();
                cts.Dispose();
            }

            // If it's still queued or downloading, mark as cancelled
            if (state.Status == ModuleDownloadStatus.Queued || 
                state.Status == ModuleDownloadStatus.Downloading || 
                state.Status == ModuleDownloadStatus.Extracting)
            {
                // Only active states are marked. For an Installed, Failed or NotInstalled module
                // this method only cancels a token if one exists. A Queued entry stays in
                // _downloadQueue, and the worker skips it when it dequeues it as Cancelled or
                // NotInstalled.
                state.Status = ModuleDownloadStatus.Cancelled;
                state.StatusText = "Cancelled";
                state.Progress = 0;
                OnModuleStateChanged(module, state);
                
                // Clean up any partial/empty directories and temp files
                CleanupTempFilesForModule(module);
                
                // Reset to NotInstalled after a brief delay to allow UI to show "Cancelled"
                Task.Delay(2000).ContinueWith(_ =>
                {
                    // Check if state is still cancelled (user might have started new download)
                    if (state.Status == ModuleDownloadStatus.Cancelled)
                    {
                        // The Task.Delay continuation runs on a thread-pool thread, so the event
                        // is posted to the dispatcher. The Cancelled check leaves the state alone
                        // if a new QueueDownload set it to Queued during the two seconds.
                        state.Status = ModuleDownloadStatus.NotInstalled;
                        state.StatusText = "Not Installed";
                        Application.Current?.Dispatcher?.InvokeAsync(() => OnModuleStateChanged(module, state));
                    }
                });
            }
        }

        /// <summary>
        /// Cleans up temp files for a specific module
        /// </summary>
        private void CleanupTempFilesForModule(ModuleManager.ModuleType module)
        {
            try
            {
                // Names are built from the enum member's name, for example Whisper_temp.zip and
                // Whisper_temp.7z in the user's temp folder.
                string tempZip = Path.Combine(Path.GetTempPath(), $"{module}_temp.zip");
                string temp7z = Path.Combine(Path.GetTempPath(), $"{module}_temp.7z");
                
                if (File.Exists(tempZip))
                {
                    File.Delete(tempZip);
                }
                
                if (File.Exists(temp7z))
                {
                    File.Delete(temp7z);
                }
                
                // Clean up extraction temp directories
                string tempExtractPath = Path.Combine(Path.GetTempPath(), $"{module}_extract_temp");
                // Recursive delete. Any failure in this method, including a locked file, is
                // swallowed by the outer catch.
                if (Directory.Exists(tempExtractPath))
                {
                    Directory.Delete(tempExtractPath, true);
                }
                
                // Clean up Demucs model temp files
                if (module == ModuleManager.ModuleType.Demucs)
                {
                    // Only Demucs gets the extra pattern sweep of the temp folder.
                    CleanupHuggingFaceTempFiles(module);
                }
            }
            catch (Exception)
            {
                // Ignore cleanup errors
            }
        }

        /// <summary>
        /// Cleans up temp files created by Demucs model downloads in the system temp directory
        /// </summary>
        private void CleanupHuggingFaceTempFiles(ModuleManager.ModuleType module)
        {
            // Each pattern has its own try, so a failure while listing or deleting one pattern
            // stops only that pattern. GetFiles with a pattern searches the temp folder itself,
            // not its subfolders.
            try
            {
                string tempDir = System.IO.Path.GetTempPath();
                string[] demucsTempPatterns = { "demucs*.tmp", "htdemucs*.tmp", "mdx*.tmp" };
                
                foreach (string pattern in demucsTempPatterns)
                {
                    try
                    {
                        foreach (string file in System.IO.Directory.GetFiles(tempDir, pattern))
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
                // Ignore cleanup errors
            }
        }

        /// <summary>
        /// Cancels all queued downloads
        /// </summary>
        public void CancelAll()
        {
            // Clear the queue
            while (_downloadQueue.TryDequeue(out var queuedModule))
            {
                // Each dequeued module goes through CancelDownload, which marks Queued entries
                // Cancelled. The queue is empty afterwards, but a worker that is mid-install still
                // holds its current module.
                CancelDownload(queuedModule);
            }

            // Cancel all current downloads
            foreach (var module in _cancellationTokens.Keys.ToList())
            {
                // ToList snapshots the keys because CancelDownload removes entries while the loop
                // runs. This reaches the module that is currently installing, whose token is still
                // registered.
                CancelDownload(module);
            }
        }

        /// <summary>
        /// Checks if any downloads are active (queued, downloading, or extracting)
        /// </summary>
        public bool HasActiveDownloads()
        {
            // Cancelled and Failed count as inactive. Queued modules count even before the worker
            // reaches them.
            return _moduleStates.Values.Any(state =>
                state.Status == ModuleDownloadStatus.Queued ||
                state.Status == ModuleDownloadStatus.Downloading ||
                state.Status == ModuleDownloadStatus.Extracting);
        }

        /// <summary>
        /// Gets the count of active downloads
        /// </summary>
        public int GetActiveDownloadCount()
        {
            // For example, one module Downloading and two Queued gives 3.
            return _moduleStates.Values.Count(state =>
                state.Status == ModuleDownloadStatus.Queued ||
                state.Status == ModuleDownloadStatus.Downloading ||
                state.Status == ModuleDownloadStatus.Extracting);
        }

        /// <summary>
        /// Starts processing the download queue
        /// </summary>
        private void StartProcessingQueue()
        {
            lock (_processingLock)
            {
                // A worker already draining the queue will reach the newly enqueued module, so no
                // second task is started.
                if (_isProcessing)
                {
                    return;
                }
                _isProcessing = true;
            }

            // Fire-and-forget worker on the thread pool. ProcessDownload catches
            // OperationCanceledException and general exceptions itself, so one failed module does
            // not end the loop.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (_downloadQueue.TryDequeue(out var module))
                    {
                        // The status is read at dequeue time, not at enqueue time, so
                        // cancellations made while the entry waited are honoured.
                        var state = _moduleStates[module];
                        
                        // Skip if cancelled (or already reset after cancelling)
                        if (state.Status == ModuleDownloadStatus.Cancelled ||
                            state.Status == ModuleDownloadStatus.NotInstalled)
                        {
                            // Covers both a module cancelled while waiting and one that the
                            // two-second reset has already returned to NotInstalled.
                            continue;
                        }

                        // Skip if already installed
                        if (state.Status == ModuleDownloadStatus.Installed)
                        {
                            // Covers a duplicate queue entry for a module whose earlier entry
                            // already finished installing.
                            continue;
                        }

                        // Awaiting inside the loop is what keeps installs serial.
                        await ProcessDownload(module);
                    }
                }
                finally
                {
                    lock (_processingLock)
                    {
                        // The flag is cleared before the queue is re-checked below. Otherwise a
                        // QueueDownload arriving in between would see a worker that is about to
                        // exit.
                        _isProcessing = false;
                    }

                    // Pick up anything queued between the last dequeue and clearing the flag
                    if (!_downloadQueue.IsEmpty)
                    {
                        // A QueueDownload that ran while _isProcessing was still true enqueued its
                        // module but returned without starting a worker; this call picks that
                        // entry up. If another caller has started a worker already, the lock check
                        // returns at once.
                        StartProcessingQueue();
                    }

                    // Notify queue completed
                    _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    {
                        // Posted after every worker exit: also after a run that skipped every
                        // entry, and even when the re-check above has just started another worker.
                        QueueCompleted?.Invoke(this, EventArgs.Empty);
                    });
                }
            });
        }

        /// <summary>
        /// Processes a single module download through the module install service.
        /// </summary>
        private async Task ProcessDownload(ModuleManager.ModuleType module)
        {
            // The reference is taken once. All later writes in this method go to this instance,
            // even if SetModuleState swaps the dictionary entry meanwhile.
            var state = _moduleStates[module];
            var cts = new CancellationTokenSource();
            // Registering the source lets CancelDownload and CancelAll find and cancel this
            // install.
            _cancellationTokens[module] = cts;
            var progressGate = new object();
            // progressDone is set under progressGate once the outcome is known. Any progress
            // report that arrives later is then dropped instead of overwriting the final status.
            bool progressDone = false;

            try
            {
                // This Progress<T> is created on a thread-pool thread with no synchronization
                // context, so its callbacks are queued to the thread pool. They can therefore run
                // after InstallAsync has already returned.
                var progress = new Progress<ModuleInstallProgress>(update =>
                {
                    lock (progressGate)
                    {
                        if (progressDone) return;
                        state.Progress = update.Percent;
                        state.StatusText = update.Message;
                        state.ErrorMessage = null;
                        // Finalizing is shown as Extracting. Any other stage keeps the current
                        // status while percent and message still update; for example, an unlisted
                        // stage received while Queued leaves Queued.
                        state.Status = update.Stage switch
                        {
                            ModuleInstallStage.Downloading => ModuleDownloadStatus.Downloading,
                            ModuleInstallStage.Extracting => ModuleDownloadStatus.Extracting,
                            ModuleInstallStage.Finalizing => ModuleDownloadStatus.Extracting,
                            ModuleInstallStage.Completed => ModuleDownloadStatus.Installed,
                            _ => state.Status
                        };
                        // The event is posted inside the lock, but the handlers run later on the
                        // dispatcher and read the state as it is then.
                        _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                            OnModuleStateChanged(module, state));
                    }
                });

                var result = await ModuleInstallService.InstallAsync(module, progress, cts.Token);
                // Set before the result is inspected, so the success and failure writes that
                // follow cannot be interleaved with a late progress report.
                lock (progressGate) { progressDone = true; }
                if (!result.Success)
                {
                    // An unsuccessful result is turned into an exception so it takes the same
                    // Failed path as a thrown error. Without a message, the module's display name
                    // is used in the fallback text.
                    throw new Exception(result.ErrorMessage ?? $"Failed to install {ModuleManager.GetModuleName(module)}.");
                }

                state.Status = ModuleDownloadStatus.Installed;
                state.StatusText = "Installed";
                state.Progress = 100;
                state.ErrorMessage = null;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(module, state));
            }
            catch (OperationCanceledException)
            {
                // Cancellation can come from CancelDownload or from any OperationCanceledException
                // thrown inside InstallAsync.
                lock (progressGate) { progressDone = true; }
                state.Status = ModuleDownloadStatus.Cancelled;
                state.StatusText = "Cancelled";
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(module, state));

                // Leftover archives named after the module are removed after a cancelled run, and
                // again after a failed one below.
                CleanupTempFilesForModule(module);
            }
            catch (Exception ex)
            {
                lock (progressGate) { progressDone = true; }
                state.Status = ModuleDownloadStatus.Failed;
                state.StatusText = "Failed";
                state.ErrorMessage = ex.Message;
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(module, state));

                CleanupTempFilesForModule(module);
            }
            finally
            {
                // If CancelDownload already removed the entry, TryRemove simply returns false.
                // This method still disposes the source it created.
                _cancellationTokens.TryRemove(module, out _);
                cts.Dispose();
            }
        }

        /// <summary>
        /// Routes in a fixed order: OCR before any URL parsing, then a bundled archive, then
        /// RemoveBackground, then the generic download and extract.
        /// </summary>
        private async Task ProcessDownloadLegacy(ModuleManager.ModuleType module)
        {
            var state = _moduleStates[module];
            var cts = new CancellationTokenSource();
            _cancellationTokens[module] = cts;

            if (module == ModuleManager.ModuleType.OCR)
            {
                // The OCR, bundled and RemoveBackground branches return before the try below. Any
                // exception they rethrow, such as cancellation, reaches this method's caller, and
                // the finally here does not run for them.
                await ProcessOcrDownload(state, cts.Token);
                return;
            }

            // Determine file extension from URL
            string url = ModuleDownloadUrls.GetDownloadUrl(module);
            // Default extension when the URL gives none. For example, a URL path ending in tool.7z
            // gives Whisper_temp.7z, while a path without an extension keeps .zip. Empty URLs and
            // the value "special" are not parsed.
            string fileExtension = ".zip";
            if (!string.IsNullOrEmpty(url) && url != "special")
            {
                var urlExt = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();
                if (!string.IsNullOrEmpty(urlExt))
                    fileExtension = urlExt;
            }

            string tempZipPath = Path.GetTempPath();
            string tempZip = Path.Combine(tempZipPath, $"{module}_temp{fileExtension}");

            // Use effective module root (writable)
            var settings = UserSettings.LoadSettings();
            // Resolved and created before the bundled check, so bundled and downloaded installs
            // end up under the same module root.
            string destFolder = ResourcePathResolver.GetEffectiveModuleRoot(settings, createIfMissing: true);

            // If a bundled archive is available, use it and skip download entirely
            string? bundledArchive = GetBundledArchivePath(module);
            // A bundled archive is extracted directly and no network access happens for this
            // module.
            if (bundledArchive != null)
            {
                await ProcessBundledInstall(module, bundledArchive, destFolder, cts.Token);
                return;
            }

            // Handle special cases first
            if (module == ModuleManager.ModuleType.RemoveBackground)
            {
                // Because this check comes after the bundled check, a bundled archive also takes
                // precedence for RemoveBackground.
                await ProcessRemoveBackgroundDownload(state, cts.Token);
                return;
            }

            try
            {
                // Update UI to show downloading
                state.Status = ModuleDownloadStatus.Downloading;
                state.StatusText = "Starting download...";
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(module, state));

                // Download the file from URL
                string downloadUrl = ModuleDownloadUrls.GetDownloadUrl(module);
                // tempZip keeps the extension derived from the primary URL, and the backup
                // download below writes to the same path.
                bool downloadSuccess = await TryDownloadFromUrl(module, downloadUrl, tempZip, cts.Token);

                // Try backup URL if primary fails
                if (!downloadSuccess)
                {
                    // Reached only when the primary attempt returned false. A cancellation during
                    // the primary attempt propagates instead of falling through to the backup.
                    string backupUrl = ModuleDownloadUrls.GetBackupUrl(module);
                    if (!string.IsNullOrEmpty(backupUrl))
                    {
                        state.StatusText = "Trying backup source...";
                        state.Progress = 0;
                        _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                            OnModuleStateChanged(module, state));

                        downloadSuccess = await TryDownloadFromUrl(module, backupUrl, tempZip, cts.Token);
                    }
                }

                if (!downloadSuccess)
                {
                    // Also reached when no backup URL is configured and the primary attempt
                    // failed.
                    throw new Exception("Download failed from all sources. Please check your internet connection.");
                }

                // Download complete, now extract
                state.Status = ModuleDownloadStatus.Extracting;
                state.StatusText = "Setting up...";
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(module, state));

                // Extract the module
                await ExtractModule(module, tempZip, destFolder, cts.Token);

                // Reset module caches BEFORE marking as Installed
                InvalidateModuleCaches(module);

                // Update state to installed
                state.Status = ModuleDownloadStatus.Installed;
                state.StatusText = "Installed";
                state.Progress = 100;
                
                // Track installed version
                var latestVersion = ModuleVersionManager.GetLatestVersion(module);
                // Version bookkeeping is skipped when no latest version is known.
                if (!string.IsNullOrEmpty(latestVersion))
                {
                    ModuleVersionManager.SetInstalledVersion(module, latestVersion);
                }
                
                // Track installation for uninstaller (for selective uninstall)
                var moduleInstallPath = ModuleManager.GetModuleInstallPath(module);
                if (!string.IsNullOrEmpty(moduleInstallPath))
                {
                    // Tracking does not depend on the version check above, so an install path is
                    // recorded even when latestVersion is null or empty.
                    ModuleVersionManager.TrackInstallation(
                        ModuleVersionManager.GetModuleKey(module),
                        moduleInstallPath,
                        latestVersion,
                        "optional"
                    );
                }
                
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(module, state));
            }
            catch (OperationCanceledException)
            {
                // CleanupTempFiles below removes this run's archive and the fixed-name extraction
                // folder.
                state.Status = ModuleDownloadStatus.Cancelled;
                state.StatusText = "Cancelled";
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(module, state));

                // Clean up
                CleanupTempFiles(tempZip, module);
            }
            catch (Exception ex)
            {
                state.Status = ModuleDownloadStatus.Failed;
                state.StatusText = "Failed";
                state.ErrorMessage = ex.Message;
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(module, state));

                // Clean up
                CleanupTempFiles(tempZip, module);
            }
            finally
            {
                _cancellationTokens.TryRemove(module, out _);
                cts.Dispose();
            }
        }

        /// <summary>
        /// Returns the local bundled archive path for a module if it exists, otherwise null.
        /// When a bundled archive is available, the downloader uses it directly instead of downloading.
        /// </summary>
        private static string? GetBundledArchivePath(ModuleManager.ModuleType module)
        {
            // For example, candidates look like root/subdir/folderName.7z for each resource root.
            string subdir = ModuleManager.GetModuleSubdirectory(module);
            string folderName = ModuleManager.GetModuleFolderName(module);
            foreach (var root in ResourcePathResolver.GetResourceRoots())
            {
                string candidate = Path.Combine(root, subdir, folderName + ".7z");
                // The first existing candidate wins, in the order GetResourceRoots returns its
                // roots.
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Extracts a locally-bundled module archive and installs it, bypassing all downloads.
        /// </summary>
        private async Task ProcessBundledInstall(
            ModuleManager.ModuleType module,
            string archivePath,
            string destinationFolder,
            CancellationToken cancellationToken)
        {
            var state = _moduleStates[module];
            try
            {
                state.Status = ModuleDownloadStatus.Extracting;
                state.StatusText = "Setting up...";
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() => OnModuleStateChanged(module, state));

                // ExtractModule deletes the archive it extracts, so the bundled file is copied
                // first and the original is left in place. The .7z extension routes extraction to
                // 7-Zip, and the fixed name lets the catch blocks rebuild the path.
                string tempCopy = Path.Combine(Path.GetTempPath(), $"{module}_bundled_temp.7z");
                // File.Copy is synchronous
                File.Copy(archivePath, tempCopy, overwrite: true);

                // The cancellation token is the one created by ProcessDownloadLegacy. This method
                // removes its dictionary entry at the end but does not dispose it.
                await ExtractModule(module, tempCopy, destinationFolder, cancellationToken);

                InvalidateModuleCaches(module);

                state.Status = ModuleDownloadStatus.Installed;
                state.StatusText = "Installed";
                state.Progress = 100;

                string latestVersion = ModuleVersionManager.GetLatestVersion(module);
                if (!string.IsNullOrEmpty(latestVersion))
                    ModuleVersionManager.SetInstalledVersion(module, latestVersion);

                string moduleInstallPath = ModuleManager.GetModuleInstallPath(module);
                if (!string.IsNullOrEmpty(moduleInstallPath))
                {
                    ModuleVersionManager.TrackInstallation(
                        ModuleVersionManager.GetModuleKey(module),
                        moduleInstallPath,
                        latestVersion,
                        "optional"
                    );
                }

                _ = Application.Current?.Dispatcher?.InvokeAsync(() => OnModuleStateChanged(module, state));
            }
            catch (OperationCanceledException)
            {
                state.Status = ModuleDownloadStatus.Cancelled;
                state.StatusText = "Cancelled";
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() => OnModuleStateChanged(module, state));
                CleanupTempFiles(Path.Combine(Path.GetTempPath(), $"{module}_bundled_temp.7z"), module);
            }
            catch (Exception ex)
            {
                state.Status = ModuleDownloadStatus.Failed;
                state.StatusText = "Failed";
                state.ErrorMessage = ex.Message;
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() => OnModuleStateChanged(module, state));
                CleanupTempFiles(Path.Combine(Path.GetTempPath(), $"{module}_bundled_temp.7z"), module);
            }
            finally
            {
                _cancellationTokens.TryRemove(module, out _);
            }
        }

        /// <summary>
        /// Tries to download the module from a specific URL.
        /// </summary>
        private async Task<bool> TryDownloadFromUrl(ModuleManager.ModuleType module, string url, string tempFile, CancellationToken cancellationToken)
        {
            var state = _moduleStates[module];
            
            try
            {
                using var httpClient = new HttpClient();
                // Ten minutes instead of HttpClient's default of 100 seconds.
                httpClient.Timeout = TimeSpan.FromMinutes(10);

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk rather than buffered in memory. EnsureSuccessStatusCode throws for
                // non-success codes, and the general catch turns that into false.
                var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                var contentLength = response.Content.Headers.ContentLength ?? -1L;
                state.TotalBytes = contentLength;

                // FileMode.Create truncates any earlier file at this path, so the backup attempt
                // overwrites what the primary attempt left behind.
                using var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None);
                using var stream = await response.Content.ReadAsStreamAsync();

                var buffer = new byte[8192];
                int bytesRead;
                long downloaded = 0;
                var speedTimer = DateTime.Now;
                long lastSpeedReading = 0;
                double smoothedSpeed = 0;

                // Reads up to 8 KB per iteration. Each read and write observes the token, so
                // cancellation takes effect between or during chunks.
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    downloaded += bytesRead;
                    state.BytesDownloaded = downloaded;

                    var now = DateTime.Now;
                    double elapsed = (now - speedTimer).TotalSeconds;
                    if (elapsed >= 0.5)
                    {
                        // For example, 1,048,576 bytes received over 0.5 s gives an instant speed
                        // of 2,097,152 bytes per second.
                        double instantSpeed = (downloaded - lastSpeedReading) / elapsed;
                        // Exponential moving average, seeded by the first reading. For example, a
                        // smoothed speed of 1,000,000 with an instant speed of 2,000,000 becomes
                        // 0.7 × 1,000,000 + 0.3 × 2,000,000 = 1,300,000.
                        if (smoothedSpeed == 0)
                            smoothedSpeed = instantSpeed;
                        else
                            smoothedSpeed = smoothedSpeed * 0.7 + instantSpeed * 0.3;
                        state.DownloadSpeed = smoothedSpeed;
                        lastSpeedReading = downloaded;
                        speedTimer = now;
                    }

                    if (contentLength > 0)
                    {
                        // For example, 512 of 2,048 bytes gives 25.
                        var percent = (double)downloaded / contentLength * 100;
                        state.Progress = percent;
                        state.StatusText = "Downloading...";
                    }
                    else
                    {
                        // Without a Content-Length, Progress keeps its last value and only the
                        // text updates.
                        state.StatusText = "Downloading...";
                    }

                    // Throttle UI updates for better performance during large downloads
                    if (DateTime.Now - _lastUiUpdate >= UiUpdateInterval)
                    {
                        // The final chunk may fall inside the throttle window and raise no event.
                        // The caller's next status change publishes the up-to-date state.
                        _lastUiUpdate = DateTime.Now;
                        _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                            OnModuleStateChanged(module, state));
                    }
                }

                // Returned only after the response stream reports its end.
                return true;
            }
            catch (OperationCanceledException)
            {
                // An HttpClient timeout surfaces as TaskCanceledException, which derives from
                // OperationCanceledException, so it also leaves through this rethrow rather than
                // returning false.
                throw; // Re-throw cancellation
            }
            catch
            {
                // Any other error, including HTTP status failures and file I/O errors, returns
                // false.
                return false; // Download failed, caller will try next source
            }
        }

        /// <summary>
        /// Extracts the module to the destination folder. Supports .zip, .7z and self-extracting .exe archives.
        /// </summary>
        private async Task ExtractModule(ModuleManager.ModuleType module, string tempFile, string destinationFolder, CancellationToken cancellationToken)
        {
            // The token passed to Task.Run only stops the work from starting. Once it is running,
            // only the 7-Zip branch checks the token.
            await Task.Run(() =>
            {
                // A GUID in "N" format (32 hex digits) gives each run its own extraction folder.
                string tempExtractPath = Path.Combine(Path.GetTempPath(), $"{module}_extract_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempExtractPath);

                string ext = Path.GetExtension(tempFile).ToLowerInvariant();
                // Self-extracting .exe archives are opened by 7-Zip like .7z files. Every other
                // extension goes to the zip reader.
                if (ext == ".7z" || ext == ".exe")
                {
                    // Extract .7z or .exe (self-extracting) archive
                    Extract7zWithProgress(tempFile, tempExtractPath, (percent) =>
                    {
                        // Writes into the dictionary's current instance for the module, read at
                        // each callback.
                        var state = _moduleStates[module];
                        state.Progress = percent;
                        state.StatusText = $"Setting up... {percent}%";
                        _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                            OnModuleStateChanged(module, state));
                    }, cancellationToken);
                }
                else
                {
                    // Extract zip (legacy)
                    ExtractZipWithProgress(tempFile, tempExtractPath, (percent) =>
                    {
                        // The zip reader is given no cancellation token.
                        var state = _moduleStates[module];
                        state.Progress = percent;
                        state.StatusText = $"Setting up... {percent}%";
                        _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                            OnModuleStateChanged(module, state));
                    });
                }

                // Determine module folder name
                string folderName = ModuleManager.GetModuleFolderName(module);
                string moduleSubdir = ModuleManager.GetModuleSubdirectory(module);
                // Default target is destinationFolder/subdir/folderName. The module-specific
                // blocks below replace both source and destination.
                string destPath = Path.Combine(destinationFolder, moduleSubdir, folderName);
                
                string sourcePath = Path.Combine(tempExtractPath, folderName);
                // Falls back to the extraction root when the archive has no top-level folder named
                // after the module.
                if (!Directory.Exists(sourcePath))
                {
                    // Some zips contain the module folder at root, some don't
                    sourcePath = tempExtractPath;
                }

                // Handle LibreOffice special case
                if (module == ModuleManager.ModuleType.LibreOffice)
                {
                    sourcePath = Path.Combine(tempExtractPath, "libreoffice");
                    if (!Directory.Exists(sourcePath)) 
                    {
                        sourcePath = tempExtractPath;
                    }

                    // LibreOffice always lands in tools/libreoffice, whatever its configured
                    // subdirectory.
                    destPath = Path.Combine(destinationFolder, "tools", "libreoffice");
                }
                // Special handling for OCR - zip contains PaddleOCR folder which should go into models/PaddleOCR
                if (module == ModuleManager.ModuleType.OCR)
                {
                    sourcePath = Path.Combine(tempExtractPath, "PaddleOCR");
                    if (!Directory.Exists(sourcePath))
                    {
                        sourcePath = tempExtractPath;
                    }
                    destPath = Path.Combine(destinationFolder, "models", "PaddleOCR");
                }
                // Special handling for Inkscape - files may be nested in an Inkscape subdir
                if (module == ModuleManager.ModuleType.Inkscape)
                {
                    sourcePath = Path.Combine(tempExtractPath, "inkscape");
                    if (!Directory.Exists(sourcePath))
                    {
                        // Fallback: use the first top-level directory named Inkscape*
                        var dirs = Directory.GetDirectories(tempExtractPath, "Inkscape*", SearchOption.TopDirectoryOnly);
                        // For example, with no "inkscape" folder but a top-level "Inkscape-1.3",
                        // that folder becomes the source. With no match, the extraction root is
                        // used.
                        sourcePath = dirs.Length > 0 ? dirs[0] : tempExtractPath;
                    }
                    destPath = Path.Combine(destinationFolder, "tools", "inkscape");
                }
                // Special handling for Whisper - archive may contain a single subdirectory
                if (module == ModuleManager.ModuleType.Whisper)
                {
                    sourcePath = Path.Combine(tempExtractPath, "whisper");
                    if (!Directory.Exists(sourcePath))
                    {
                        var dirs = Directory.GetDirectories(tempExtractPath);
                        // A single top-level folder of any name is treated as the Whisper content.
                        // Zero or several folders mean the extraction root is used.
                        if (dirs.Length == 1)
                        {
                            sourcePath = dirs[0];
                        }
                        else
                        {
                            sourcePath = tempExtractPath;
                        }
                    }
                    destPath = Path.Combine(destinationFolder, "models", "whisper");
                }
                // Special handling for Demucs Stems - zip contains "stems" folder directly
                if (module == ModuleManager.ModuleType.Demucs)
                {
                    // Tries "stems", then "demucs", then the extraction root.
                    sourcePath = Path.Combine(tempExtractPath, "stems");
                    if (!Directory.Exists(sourcePath))
                    {
                        sourcePath = Path.Combine(tempExtractPath, "demucs");
                        if (!Directory.Exists(sourcePath))
                        {
                            sourcePath = tempExtractPath;
                        }
                    }
                    destPath = Path.Combine(destinationFolder, "models", "stems");
                }

                // Delete existing (file or directory) before copying
                ModuleManager.ForceDeleteDirectory(destPath);
                
                // ForceDeleteDirectory above removes the previous install first, so files missing
                // from the new archive do not linger in the destination.
                Directory.CreateDirectory(destPath);

                // Copy the extracted folder to destination
                CopyDirectory(sourcePath, destPath);

                // Clean up
                try
                {
                    // tempFile is the downloaded archive or the bundled copy, so a successful
                    // extraction always removes it.
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                    if (Directory.Exists(tempExtractPath))
                    {
                        Directory.Delete(tempExtractPath, true);
                    }
                }
                catch 
                {
                    // Ignore cleanup errors
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Recursively copies a directory
        /// </summary>
        private void CopyDirectory(string sourceDir, string destDir)
        {
            // Creates the whole folder tree first, then copies every file with overwrite.
            Directory.CreateDirectory(destDir);

            foreach (var subDir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                // Each path is mapped by replacing the source prefix text with the destination.
                // For example, source C:\t\x and subfolder C:\t\x\bin become dest\bin.
                var relativePath = subDir.Replace(sourceDir, destDir);
                Directory.CreateDirectory(relativePath);
            }

            foreach (var file in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
            {
                var relativePath = file.Replace(sourceDir, destDir);
                // Existing files at the destination are overwritten.
                File.Copy(file, relativePath, overwrite: true);
            }
        }
        
        /// <summary>
        /// Captures the first run of digits followed by a percent sign in a line. For example, "
        /// 42% 17 - file" yields 42.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ProgressRegex =
            new System.Text.RegularExpressions.Regex(@"(\d+)%", System.Text.RegularExpressions.RegexOptions.Compiled);

        private void Extract7zWithProgress(string archivePath, string destinationPath, Action<int>? onProgress, CancellationToken ct = default)
        {
            string? path7z = null;
            string baseDir = AppContext.BaseDirectory;
            
            // Standard folder structure
            string[] potentialPaths = new[] {
                Path.Combine(baseDir, "resources", "tools", "7zip", "7za.exe"),
                Path.Combine(baseDir, "resources", "tools", "7zip", "7z.exe"),
                Path.Combine(baseDir, "resources", "7zip", "7z.exe"),
                Path.Combine(baseDir, "resources", "7zip", "7za.exe"),
                Path.Combine(baseDir, "7zip", "7z.exe"),
                Path.Combine(baseDir, "7z.exe")
            };

            // The first existing path wins. Under resources/tools/7zip, 7za.exe is tried before
            // 7z.exe.
            foreach (var p in potentialPaths)
            {
                if (File.Exists(p))
                {
                    path7z = p;
                    break;
                }
            }
            
            // Check with the full resource path resolver
            if (path7z == null)
            {
                // Searched only when none of the fixed paths beside the executable exists.
                foreach (var root in ResourcePathResolver.GetResourceRoots())
                {
                    string p = Path.Combine(root, "tools", "7zip", "7za.exe");
                    if (File.Exists(p)) { path7z = p; break; }
                    p = Path.Combine(root, "tools", "7zip", "7z.exe");
                    if (File.Exists(p)) { path7z = p; break; }
                    p = Path.Combine(root, "7zip", "7z.exe");
                    if (File.Exists(p)) { path7z = p; break; }
                    p = Path.Combine(root, "7zip", "7za.exe");
                    if (File.Exists(p)) { path7z = p; break; }
                }
            }
            
            if (string.IsNullOrEmpty(path7z))
            {
                 throw new FileNotFoundException("7zip executable not found. Cannot extract .7z archive.");
            }

            // x extracts with full paths. -o takes the output folder with no space after it, -y
            // answers every prompt with yes, and -bsp1 writes progress to stdout.
            var processStartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = path7z,
                // x extract, -y assume yes, -bsp1 progress to stdout
                Arguments = $"x \"{archivePath}\" -o\"{destinationPath}\" -y -bsp1",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var process = ExternalProcessManager.Start(processStartInfo, "7-Zip queued module extraction");
            // A null process from ExternalProcessManager.Start is turned into an error, which
            // callers treat as a failed install.
            if (process == null) throw new Exception("Failed to start 7zip process.");

            int lastPercent = 0;
            
            // Read progress output line by line
            while (!process.StandardOutput.EndOfStream)
            {
                // Checked once per output line. ReadLine blocks, so cancellation is noticed only
                // when 7-Zip writes another line or closes stdout.
                if (ct.IsCancellationRequested)
                {
                    // Kills 7-Zip and any child processes, ignoring failures, before throwing the
                    // cancellation.
                    try { process.Kill(entireProcessTree: true); } catch { }
                    ct.ThrowIfCancellationRequested();
                }

                var line = process.StandardOutput.ReadLine();
                if (!string.IsNullOrEmpty(line))
                {
                    var match = ProgressRegex.Match(line);
                    if (match.Success)
                    {
                        if (int.TryParse(match.Groups[1].Value, out int p))
                        {
                            // Only changes are reported. For example, lines showing 3, 3, 4 report
                            // 3 and then 4, and because lastPercent starts at 0 a "0%" line is
                            // never reported.
                            if (p != lastPercent)
                            {
                                lastPercent = p;
                                onProgress?.Invoke(p);
                            }
                        }
                    }
                }
            }
            
            // Waits for exit after stdout has closed, so ExitCode is valid.
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                // Stderr is read only after exit, and its text becomes the exception message.
                var error = process.StandardError.ReadToEnd();
                throw new Exception($"7zip extraction failed: {error}");
            }
        }

        private void ExtractZipWithProgress(string archivePath, string destinationPath, Action<int>? onProgress)
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(archivePath);
            int total = archive.Entries.Count;
            // An empty archive returns without creating files or reporting progress.
            if (total == 0) return;
            
            int current = 0;
            int lastPercent = 0;
            // The trailing separator stops a sibling folder from passing the prefix test. For
            // example, root C:\t\out\ rejects C:\t\out2\a.dll.
            string destinationRoot = Path.GetFullPath(destinationPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            foreach (var entry in archive.Entries)
            {
                // Basic zip slip protection - ensure the entry doesn't escape the destination
                var fullPath = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName));
                // The comparison is case-insensitive, matching Windows path semantics.
                bool insideDestination = fullPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase);
                
                // Skipped entries still advance the counter below, so progress still reaches 100.
                if (!insideDestination)
                {
                    // Skip entries outside the destination
                }
                else if (string.IsNullOrEmpty(entry.Name))
                {
                    // It's a directory
                    Directory.CreateDirectory(fullPath);
                }
                else
                {
                    // Ensure directory exists
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                    // Existing files are overwritten. Entries with an empty Name are directory
                    // records and are handled by the branch above.
                    entry.ExtractToFile(fullPath, true);
                }
                
                current++;
                // For example, three entries report 33, then 66, then 100.
                int percent = (int)((double)current / total * 100);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    onProgress?.Invoke(percent);
                }
            }
        }

        /// <summary>
        /// Cleans up temporary files used during download and extraction
        /// </summary>
        private void CleanupTempFiles(string tempFile, ModuleManager.ModuleType module)
        {
            // Deletes the given archive and the fixed-name {module}_extract_temp folder. Any error
            // is swallowed.
            try
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                
                string tempExtractPath = Path.Combine(Path.GetTempPath(), $"{module}_extract_temp");
                if (Directory.Exists(tempExtractPath))
                {
                    Directory.Delete(tempExtractPath, true);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

        /// <summary>
        /// Formats file size for display
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            // For example, 1536 gives "1.5 KB", and 5,000,000,000 gives "4.7 GB".
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            // Stops at GB, so larger values stay in GB. For example, 2 TiB gives "2048 GB".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.#} {sizes[order]}";
        }

        /// <summary>
        /// Raises the ModuleStateChanged event
        /// </summary>
        private void OnModuleStateChanged(ModuleManager.ModuleType module, ModuleDownloadState state)
        {
            // Creates fresh event args each time. Handlers run synchronously on whichever thread
            // calls this method.
            ModuleStateChanged?.Invoke(this, new ModuleStateChangedEventArgs
            {
                Module = module,
                State = state
            });
        }
        
        /// <summary>
        /// Processes OCR model download through the OCR model manager
        /// </summary>
        private async Task ProcessOcrDownload(
            ModuleDownloadState state,
            CancellationToken cancellationToken)
        {
            // Downloads through OcrModelManager rather than over HTTP here, and shares the state
            // object passed in by the caller.
            try
            {
                state.Status = ModuleDownloadStatus.Downloading;
                state.StatusText = "Preparing OCR models...";
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(ModuleManager.ModuleType.OCR, state));

                var progress = new Progress<(double percentage, string status)>(update =>
                {
                    // The reported percentage is treated as a fraction from 0 to 1 and truncated.
                    // For example, 0.456 becomes 45.
                    state.Progress = (int)(update.percentage * 100);
                    state.StatusText = update.status;
                    _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                        OnModuleStateChanged(ModuleManager.ModuleType.OCR, state));
                });

                await OcrModelManager.Instance.EnsureDefaultModelsAsync(progress, cancellationToken);

                state.Status = ModuleDownloadStatus.Installed;
                state.StatusText = "Installed";
                state.Progress = 100;

                // Track installed version
                var ocrVersion = ModuleVersionManager.GetLatestVersion(ModuleManager.ModuleType.OCR);
                if (!string.IsNullOrEmpty(ocrVersion))
                {
                    ModuleVersionManager.SetInstalledVersion(ModuleManager.ModuleType.OCR, ocrVersion);
                }
                
                // Track installation for uninstaller
                var ocrInstallPath = ModuleManager.GetModuleInstallPath(ModuleManager.ModuleType.OCR);
                if (!string.IsNullOrEmpty(ocrInstallPath))
                {
                    ModuleVersionManager.TrackInstallation(
                        ModuleVersionManager.GetModuleKey(ModuleManager.ModuleType.OCR),
                        ocrInstallPath,
                        ocrVersion,
                        "optional"
                    );
                }
                
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(ModuleManager.ModuleType.OCR, state));
            }
            catch (OperationCanceledException)
            {
                state.Status = ModuleDownloadStatus.Cancelled;
                state.StatusText = "Cancelled";
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(ModuleManager.ModuleType.OCR, state));
                // Cancellation is rethrown to the awaiting caller after the state update. General
                // errors end here as Failed and are not rethrown.
                throw;
            }
            catch (Exception ex)
            {
                state.Status = ModuleDownloadStatus.Failed;
                state.StatusText = "Failed";
                state.ErrorMessage = ex.Message;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(ModuleManager.ModuleType.OCR, state));
            }
            finally
            {
                // Removes the OCR token registration whether the run succeeded, failed or was
                // cancelled.
                _cancellationTokens.TryRemove(ModuleManager.ModuleType.OCR, out _);
            }
        }

        /// <summary>
        /// Processes Remove Background model and dependency download (downloads as a single 7z package)
        /// </summary>
        private async Task ProcessRemoveBackgroundDownload(
            ModuleDownloadState state,
            CancellationToken cancellationToken)
        {
            // A fixed file name, unrelated to the enum member's name, used for both download and
            // cleanup.
            string tempFile = Path.Combine(Path.GetTempPath(), "nobackground_temp.7z");
            
            try
            {
                state.Status = ModuleDownloadStatus.Downloading;
                state.StatusText = "Preparing...";
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(ModuleManager.ModuleType.RemoveBackground, state));
                
                // Invalidate caches first
                RemoveBackgroundUtility.InvalidateCache();
                // Caches are cleared before any files change and again after extraction below.
                RemoveBackgroundUtility.InvalidateModelRecommendation();
                
                // Download the full package
                string downloadUrl = "https://downloads.example/nobackground/nobackground.7z";
                
                // A single source with no backup. A false result is turned into the exception
                // below.
                bool downloadSuccess = await TryDownloadFromUrl(
                    ModuleManager.ModuleType.RemoveBackground,
                    downloadUrl,
                    tempFile,
                    cancellationToken);

                if (!downloadSuccess)
                {
                    throw new Exception("Download failed. Please check your internet connection.");
                }

                // Extract package
                state.Status = ModuleDownloadStatus.Extracting;
                state.StatusText = "Setting up...";
                state.Progress = 0;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(ModuleManager.ModuleType.RemoveBackground, state));

                var settings = UserSettings.LoadSettings();
                // The package is installed under models/nobackground of the effective module root.
                string destFolder = ResourcePathResolver.GetEffectiveModuleRoot(settings, createIfMissing: true);
                
                // RemoveBackground specific path
                destFolder = Path.Combine(destFolder, "models", "nobackground");
                
                await Task.Run(() =>
                {
                    // A unique extraction folder per run. Its contents are copied as a whole, not
                    // from a named subfolder.
                    string tempExtractPath = Path.Combine(Path.GetTempPath(), $"RemoveBackground_extract_{Guid.NewGuid():N}");
                    Directory.CreateDirectory(tempExtractPath);

                    Extract7zWithProgress(tempFile, tempExtractPath, (percent) =>
                    {
                        state.Progress = percent;
                        state.StatusText = $"Setting up... {percent}%";
                        _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                            OnModuleStateChanged(ModuleManager.ModuleType.RemoveBackground, state));
                    }, cancellationToken);

                    // Copy the extracted contents directly into the destination
                    ModuleManager.ForceDeleteDirectory(destFolder);
                    // The previous nobackground folder is deleted and recreated, so only the new
                    // package's files remain.
                    Directory.CreateDirectory(destFolder);
                    CopyDirectory(tempExtractPath, destFolder);
                    
                    try
                    {
                        if (File.Exists(tempFile)) File.Delete(tempFile);
                        if (Directory.Exists(tempExtractPath)) Directory.Delete(tempExtractPath, true);
                    }
                    catch {}
                }, cancellationToken);
                
                // Invalidate caches before marking as installed
                RemoveBackgroundUtility.InvalidateCache();
                // The second invalidation runs after the new files are in place and before
                // Installed is published.
                OnnxRuntimeManager.InvalidateCache();
                
                state.Status = ModuleDownloadStatus.Installed;
                state.StatusText = "Installed";
                state.Progress = 100;

                // Track installed version
                var removeBackgroundVersion = ModuleVersionManager.GetLatestVersion(ModuleManager.ModuleType.RemoveBackground);
                if (!string.IsNullOrEmpty(removeBackgroundVersion))
                {
                    ModuleVersionManager.SetInstalledVersion(ModuleManager.ModuleType.RemoveBackground, removeBackgroundVersion);
                }
                
                // Track installation for uninstaller
                var removeBackgroundInstallPath = ModuleManager.GetModuleInstallPath(ModuleManager.ModuleType.RemoveBackground);
                if (!string.IsNullOrEmpty(removeBackgroundInstallPath))
                {
                    ModuleVersionManager.TrackInstallation(
                        ModuleVersionManager.GetModuleKey(ModuleManager.ModuleType.RemoveBackground),
                        removeBackgroundInstallPath,
                        removeBackgroundVersion,
                        "optional"
                    );
                }
                
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(ModuleManager.ModuleType.RemoveBackground, state));
            }
            catch (OperationCanceledException)
            {
                state.Status = ModuleDownloadStatus.Cancelled;
                state.StatusText = "Cancelled";
                state.Progress = 0;
                
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(ModuleManager.ModuleType.RemoveBackground, state));

                CleanupTempFiles(tempFile, ModuleManager.ModuleType.RemoveBackground);
                CleanupRemoveBackgroundTempFiles();
                // Cleanup runs before the rethrow, so the temp archive and stray temp files are
                // removed even when cancelled.
                throw;
            }
            catch (Exception ex)
            {
                state.Status = ModuleDownloadStatus.Failed;
                state.StatusText = "Failed";
                state.ErrorMessage = ex.Message;
                _ = Application.Current?.Dispatcher?.InvokeAsync(() =>
                    OnModuleStateChanged(ModuleManager.ModuleType.RemoveBackground, state));

                CleanupTempFiles(tempFile, ModuleManager.ModuleType.RemoveBackground);
                // The Failed path leaves Progress at its last value and does not rethrow.
                CleanupRemoveBackgroundTempFiles();
            }
            finally
            {
                _cancellationTokens.TryRemove(ModuleManager.ModuleType.RemoveBackground, out _);
            }
        }

        /// <summary>
        /// Cleans up temporary files created during Remove Background download/extraction.
        /// </summary>
        private void CleanupRemoveBackgroundTempFiles()
        {
            try
            {
                string tempPath = Path.GetTempPath();
                
                // Clean up onnxruntime temp files (downloads, zips, extraction dirs)
                string[] onnxruntimePatterns = { 
                    "onnxruntime_*.zip", 
                    "onnxruntime_*.nupkg",
                    "onnx_runtime_temp_*"
                };
                
                foreach (var pattern in onnxruntimePatterns)
                {
                    try
                    {
                        foreach (var file in Directory.GetFiles(tempPath, pattern))
                        {
                            // Each delete has its own try, so one locked file does not stop the
                            // rest of the sweep.
                            try { File.Delete(file); } catch { }
                        }
                    }
                    catch { }
                }
                
                // Clean up rembg model temp files
                string[] modelPatterns = { 
                    "rembg_model_*.onnx",
                    "u2net*.onnx.tmp",
                    "isnet*.onnx.tmp",
                    "birefnet*.onnx.tmp"
                };
                
                foreach (var pattern in modelPatterns)
                {
                    try
                    {
                        foreach (var file in Directory.GetFiles(tempPath, pattern))
                        {
                            try { File.Delete(file); } catch { }
                        }
                    }
                    catch { }
                }
                
                // Clean up any onnx_extract_* directories left from interrupted installs
                try
                {
                    // Removes whole onnx_extract_* folders, recursively, from the temp folder.
                    foreach (var dir in Directory.GetDirectories(tempPath, "onnx_extract_*"))
                    {
                        try { Directory.Delete(dir, true); } catch { }
                    }
                }
                catch { }
            }
            catch (Exception)
            {
                // Ignore cleanup errors
            }
        }
        
        /// <summary>
        /// Invalidates the appropriate singleton caches for a module AFTER installation completes.
        /// Call this before setting state to Installed to ensure caches are cleared in sync.
        /// </summary>
        public void InvalidateModuleCaches(ModuleManager.ModuleType module)
        {
            try
            {
                // Modules not listed here have no cache to clear and fall through with no effect.
                // Exceptions from the utilities are swallowed.
                switch (module)
                {
                    case ModuleManager.ModuleType.EbookConverter:
                        EbookConverterUtility.InvalidateCache();
                        break;
                    case ModuleManager.ModuleType.Upscaler:
                        UpscalerUtility.InvalidateCache();
                        break;
                    case ModuleManager.ModuleType.Inkscape:
                        InkscapeUtility.InvalidateCache();
                        break;
                    case ModuleManager.ModuleType.Whisper:
                        WhisperUtility.InvalidateCache();
                        break;
                    case ModuleManager.ModuleType.LibreOffice:
                        LibreOfficeUtility.InvalidateCache();
                        break;
                    case ModuleManager.ModuleType.RemoveBackground:
                        // Also invalidate OnnxRuntimeManager which has its own cache
                        RemoveBackgroundUtility.InvalidateCache();
                        // RemoveBackground clears two caches, the same pair
                        // ProcessRemoveBackgroundDownload clears after extraction.
                        OnnxRuntimeManager.InvalidateCache();
                        break;
                    case ModuleManager.ModuleType.Demucs:
                        DemucsUtility.InvalidateCache();
                        break;
                }
            }
            catch (Exception)
            {
                // Don't throw - cache invalidation is optional
            }
        }
        
        /// <summary>
        /// Invalidates all module caches. Used when a full refresh is needed.
        /// </summary>
        public void InvalidateAllCaches()
        {
            foreach (ModuleManager.ModuleType module in Enum.GetValues(typeof(ModuleManager.ModuleType)))
            {
                // Each call guards itself, so one failing module does not stop the remaining
                // invalidations.
                InvalidateModuleCaches(module);
            }
        }
    }
}
