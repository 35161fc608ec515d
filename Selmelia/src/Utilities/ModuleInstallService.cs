/*
 * Makes an optional module usable and reports progress along the way. If the module is already
 * installed, it returns at once. Otherwise it extracts a bundled archive, or, when downloads are
 * allowed, downloads an archive to a temp file, unpacks it into a temp folder and copies the
 * result under the user's module root. After a download, FinalizeInstalledModule clears the
 * module's caches and records version and install tracking. Results come from Success or Failure,
 * which query the installed state again; OCR and RemoveBackground take their own download paths.
 * Temp files and folders are removed in finally blocks whether the step succeeds, fails or is
 * cancelled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    internal static class ModuleInstallService
    {
        /// <summary>
        /// Fixed archive address for RemoveBackground, used in place of ModuleDownloadUrls; its
        /// ".7z" ending sends extraction through the 7-Zip path.
        /// </summary>
        private const string RemoveBackgroundDownloadUrl = "https://cdn.modulehost.example/nobackground/nobackground.7z";

        /// <summary>
        /// Only checks for a non-blank URL, so a module whose URL is "special" counts as
        /// downloadable here even though TryDownloadAsync refuses that value.
        /// </summary>
        public static bool IsDownloadable(ModuleManager.ModuleType module)
        {
            return !string.IsNullOrWhiteSpace(ModuleDownloadUrls.GetDownloadUrl(module));
        }

        /// <summary>
        /// The order of checks sets the precedence: installed beats bundled, and bundled beats
        /// downloadable. A module with both a bundled archive and a URL reports Bundled.
        /// </summary>
        public static ModuleAvailabilityState GetAvailability(ModuleManager.ModuleType module)
        {
            if (ModuleManager.IsModuleInstalled(module))
            {
                return ModuleAvailabilityState.Ready;
            }

            if (HeadlessModuleExtractor.HasBundledArchive(module))
            {
                return ModuleAvailabilityState.Bundled;
            }

            if (IsDownloadable(module))
            {
                return ModuleAvailabilityState.Downloadable;
            }

            return ModuleAvailabilityState.Missing;
        }

        /// <summary>
        /// Use for runtime actions that may silently materialize a bundled module, but must never start a download.
        /// </summary>
        public static Task<ModuleInstallResult> PrepareAsync(
            ModuleManager.ModuleType module,
            IProgress<ModuleInstallProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // With downloads off, a module that is only Downloadable comes back as a Failure with
            // that state and the "is not installed" message.
            return EnsureInstalledAsync(module, allowDownload: false, progress, cancellationToken);
        }

        /// <summary>
        /// Use for explicit install/download flows from the UI.
        /// </summary>
        public static Task<ModuleInstallResult> InstallAsync(
            ModuleManager.ModuleType module,
            IProgress<ModuleInstallProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Bundled archives are still preferred over downloading; the download runs only when
            // no bundled archive exists.
            return EnsureInstalledAsync(module, allowDownload: true, progress, cancellationToken);
        }

        /// <summary>
        /// Clears the cached lookups held by each module's utility class so they detect the new
        /// files. RemoveBackground clears two caches; modules without a case here, such as OCR,
        /// clear nothing.
        /// </summary>
        public static void InvalidateModuleCaches(ModuleManager.ModuleType module)
        {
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
                    RemoveBackgroundUtility.InvalidateCache();
                    OnnxRuntimeManager.InvalidateCache();
                    break;
                case ModuleManager.ModuleType.Demucs:
                    DemucsUtility.InvalidateCache();
                    break;
            }
        }

        private static async Task<ModuleInstallResult> EnsureInstalledAsync(
            ModuleManager.ModuleType module,
            bool allowDownload,
            IProgress<ModuleInstallProgress>? progress,
            CancellationToken cancellationToken)
        {
            // Reported even when the module is already installed, so callers always see at least
            // this one event before the result.
            Report(progress, module, ModuleInstallStage.Checking, 0, "Checking module...");

            if (ModuleManager.IsModuleInstalled(module))
            {
                return Success(module, ModuleAvailabilityState.Ready);
            }

            // Runs regardless of allowDownload, which is how PrepareAsync can set up a bundled
            // module without downloading.
            if (HeadlessModuleExtractor.HasBundledArchive(module))
            {
                Report(progress, module, ModuleInstallStage.Extracting, 0, "Setting up bundled module...");
                var extracted = await HeadlessModuleExtractor.TryExtractBundledModuleAsync(
                    module,
                    new Progress<int>(percent =>
                    {
                        Report(progress, module, ModuleInstallStage.Extracting, percent, $"Setting up... {percent}%");
                    }),
                    cancellationToken);

                // Checks both the extractor's return value and the real installed state. A failed
                // bundled setup does not fall back to downloading.
                if (!extracted || !ModuleManager.IsModuleInstalled(module))
                {
                    return Failure(module, ModuleAvailabilityState.Bundled, $"Failed to prepare {ModuleManager.GetModuleName(module)}.");
                }

                Report(progress, module, ModuleInstallStage.Completed, 100, "Installed");
                return Success(module, ModuleAvailabilityState.Ready);
            }

            // The installed and bundled cases have already returned, so this is normally
            // Downloadable or Missing; Missing gets the "not available in this build" message.
            var currentAvailability = GetAvailability(module);
            if (!allowDownload || currentAvailability != ModuleAvailabilityState.Downloadable)
            {
                var message = currentAvailability == ModuleAvailabilityState.Missing
                    ? $"{ModuleManager.GetModuleName(module)} is not available in this build."
                    : $"{ModuleManager.GetModuleName(module)} is not installed.";

                return Failure(module, currentAvailability, message);
            }

            // The root is created before any download so that the later extraction targets have an
            // existing parent.
            var destinationRoot = GetDestinationRoot();
            Directory.CreateDirectory(destinationRoot);

            // OCR models are fetched through OcrModelManager instead of an archive. Any exception
            // other than cancellation becomes a Failure, while cancellation reaches the caller.
            if (module == ModuleManager.ModuleType.OCR)
            {
                try
                {
                    await InstallOcrAsync(progress, cancellationToken);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    return Failure(module, ModuleAvailabilityState.Downloadable, $"Failed to download {ModuleManager.GetModuleName(module)}.");
                }

                return FinalizeInstalledModule(module);
            }

            // RemoveBackground downloads its fixed archive into the models folder instead of the
            // module's own folder.
            if (module == ModuleManager.ModuleType.RemoveBackground)
            {
                if (!await InstallRemoveBackgroundAsync(destinationRoot, progress, cancellationToken))
                {
                    return Failure(module, ModuleAvailabilityState.Downloadable, $"Failed to download {ModuleManager.GetModuleName(module)}.");
                }

                return FinalizeInstalledModule(module);
            }

            var primaryUrl = ModuleDownloadUrls.GetDownloadUrl(module);
            var backupUrl = ModuleDownloadUrls.GetBackupUrl(module);
            // The extension comes from the primary URL, and ExtractArchiveToFolderAsync uses it to
            // pick 7-Zip or zip. The backup download reuses this same path and extension.
            var downloadExtension = GetDownloadExtension(primaryUrl);
            // The "N" GUID format gives 32 hex digits with no dashes, for example "Whisper_<32
            // hex>.zip", so parallel installs never share a temp file.
            var tempArchive = Path.Combine(
                Path.GetTempPath(),
                $"{module}_{Guid.NewGuid():N}{downloadExtension}");

            try
            {
                var downloaded = await TryDownloadAsync(module, primaryUrl, tempArchive, progress, cancellationToken);

                // The backup is tried only after the primary fails. FileMode.Create in
                // TryDownloadAsync overwrites any partial file left by the first attempt.
                if (!downloaded && !string.IsNullOrWhiteSpace(backupUrl))
                {
                    downloaded = await TryDownloadAsync(module, backupUrl, tempArchive, progress, cancellationToken);
                }

                if (!downloaded)
                {
                    return Failure(module, ModuleAvailabilityState.Downloadable, $"Failed to download {ModuleManager.GetModuleName(module)}.");
                }

                // Extraction exceptions are not caught here. They reach the caller after the
                // finally block deletes the archive.
                await ExtractModuleArchiveAsync(module, tempArchive, destinationRoot, progress, cancellationToken);
                return FinalizeInstalledModule(module);
            }
            finally
            {
                TryDeleteFile(tempArchive);
            }
        }

        /// <summary>
        /// Converts the manager's 0..1 fractions into percents, for example 0.456 → 45.6 → 46.
        /// Out-of-range values are clamped to 0 or 100.
        /// </summary>
        private static async Task InstallOcrAsync(IProgress<ModuleInstallProgress>? progress, CancellationToken cancellationToken)
        {
            Report(progress, ModuleManager.ModuleType.OCR, ModuleInstallStage.Downloading, 0, "Preparing OCR models...");

            var combinedProgress = new Progress<(double progress, string statusText)>(update =>
            {
                var percent = Math.Clamp((int)Math.Round(update.progress * 100), 0, 100);
                Report(progress, ModuleManager.ModuleType.OCR, ModuleInstallStage.Downloading, percent, update.statusText);
            });

            await OcrModelManager.Instance.EnsureDefaultModelsAsync(combinedProgress, cancellationToken);
        }

        /// <summary>
        /// Returns false only when the download fails. Extraction exceptions propagate to
        /// EnsureInstalledAsync, which does not catch them on this path.
        /// </summary>
        private static async Task<bool> InstallRemoveBackgroundAsync(
            string destinationRoot,
            IProgress<ModuleInstallProgress>? progress,
            CancellationToken cancellationToken)
        {
            var tempArchive = Path.Combine(
                Path.GetTempPath(),
                $"nobackground_{Guid.NewGuid():N}.7z");

            try
            {
                var downloaded = await TryDownloadAsync(
                    ModuleManager.ModuleType.RemoveBackground,
                    RemoveBackgroundDownloadUrl,
                    tempArchive,
                    progress,
                    cancellationToken);

                if (!downloaded)
                {
                    return false;
                }

                // Unpacks to destinationRoot/models/nobackground, not to the folder given by
                // ModuleManager's folder name and subdirectory.
                var modelDirectory = Path.Combine(destinationRoot, "models", "nobackground");
                await ExtractArchiveToFolderAsync(tempArchive, modelDirectory, progress, ModuleManager.ModuleType.RemoveBackground, cancellationToken);
                return true;
            }
            finally
            {
                TryDeleteFile(tempArchive);
            }
        }

        /// <summary>
        /// Streams a URL to tempFile in 80 KB chunks, reporting progress after each chunk. It
        /// returns false for a blank or "special" URL and for HTTP or I/O errors; cancellation is
        /// rethrown.
        /// </summary>
        private static async Task<bool> TryDownloadAsync(
            ModuleManager.ModuleType module,
            string url,
            string tempFile,
            IProgress<ModuleInstallProgress>? progress,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(url) || string.Equals(url, "special", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                // Each call gets its own client with a 15-minute timeout. HttpClient signals a
                // timeout as TaskCanceledException, which is an OperationCanceledException, so the
                // filter below lets it propagate instead of returning false.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromMinutes(15);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk instead of being buffered in memory. A non-success status
                // throws and is turned into false below.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // A missing Content-Length becomes 0, meaning unknown size. Percent then stays 0
                // and the message shows no figure.
                var totalBytes = response.Content.Headers.ContentLength ?? 0;

                await using var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                await using var networkStream = await response.Content.ReadAsStreamAsync();

                var buffer = new byte[81920];
                long totalRead = 0;
                long lastRead = 0;
                // Speed is sampled over windows of at least 0.5 s. For example, 1,000,000 bytes in
                // 0.5 s gives 2,000,000 B/s; chunks inside a window report a speed of 0.
                var lastSample = DateTime.UtcNow;

                while (true)
                {
                    var bytesRead = await networkStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    totalRead += bytesRead;

                    var now = DateTime.UtcNow;
                    var elapsed = (now - lastSample).TotalSeconds;
                    double speed = 0;
                    
                    if (elapsed >= 0.5)
                    {
                        speed = (totalRead - lastRead) / elapsed;
                        lastRead = totalRead;
                        lastSample = now;
                    }

                    // For example, 40,960 of 81,920,000 bytes is 0.05%, which rounds to 0. The
                    // clamp keeps the value at 100 if more bytes arrive than the header stated.
                    var percent = totalBytes > 0
                        ? Math.Clamp((int)Math.Round((totalRead * 100.0) / totalBytes), 0, 100)
                        : 0;

                    Report(progress, module, ModuleInstallStage.Downloading, percent, totalBytes > 0 ? $"Downloading... {percent}%" : "Downloading...", totalRead, totalBytes, speed);
                }

                return true;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return false;
            }
        }

        /// <summary>
        /// The target folder is destinationRoot/subdirectory/folderName as given by ModuleManager,
        /// and any existing contents are replaced.
        /// </summary>
        private static async Task ExtractModuleArchiveAsync(
            ModuleManager.ModuleType module,
            string archivePath,
            string destinationRoot,
            IProgress<ModuleInstallProgress>? progress,
            CancellationToken cancellationToken)
        {
            var moduleFolderName = ModuleManager.GetModuleFolderName(module);
            var subdirectory = ModuleManager.GetModuleSubdirectory(module);
            var destinationFolder = Path.Combine(destinationRoot, subdirectory, moduleFolderName);

            await ExtractArchiveToFolderAsync(archivePath, destinationFolder, progress, module, cancellationToken);
        }

        /// <summary>
        /// Unpacks into a unique temp folder, picks the folder to take from it, then wipes
        /// destinationFolder and copies that content in. The temp folder is always removed
        /// afterwards.
        /// </summary>
        private static async Task ExtractArchiveToFolderAsync(
            string archivePath,
            string destinationFolder,
            IProgress<ModuleInstallProgress>? progress,
            ModuleManager.ModuleType module,
            CancellationToken cancellationToken)
        {
            var tempExtractPath = Path.Combine(Path.GetTempPath(), $"{module}_extract_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempExtractPath);

            try
            {
                // The extension check is case-insensitive. Anything other than .7z is opened as a
                // zip archive.
                if (Path.GetExtension(archivePath).ToLowerInvariant() == ".7z")
                {
                    // The token passed to Task.Run only stops the task before it starts; once
                    // running, Extract7zWithProgress checks the token between output lines.
                    await Task.Run(() => Extract7zWithProgress(archivePath, tempExtractPath, percent =>
                    {
                        Report(progress, module, ModuleInstallStage.Extracting, percent, $"Setting up... {percent}%");
                    }, cancellationToken), cancellationToken);
                }
                else
                {
                    // The zip extractor gets no token, so cancellation cannot stop it once it has
                    // started.
                    await Task.Run(() => ExtractZipWithProgress(archivePath, tempExtractPath, percent =>
                    {
                        Report(progress, module, ModuleInstallStage.Extracting, percent, $"Setting up... {percent}%");
                    }), cancellationToken);
                }

                // If the archive has a top-level folder named after the module, only that folder
                // is copied; otherwise the whole extraction root is copied.
                var moduleFolderName = ModuleManager.GetModuleFolderName(module);
                var sourceFolder = Path.Combine(tempExtractPath, moduleFolderName);

                if (!Directory.Exists(sourceFolder))
                {
                    sourceFolder = tempExtractPath;
                }

                // For LibreOffice a nested "libreoffice" folder takes precedence, even over a
                // match on the module folder name.
                if (module == ModuleManager.ModuleType.LibreOffice)
                {
                    var nestedFolder = Path.Combine(tempExtractPath, "libreoffice");
                    if (Directory.Exists(nestedFolder))
                    {
                        sourceFolder = nestedFolder;
                    }
                }

                // Download installs end on this Finalizing report; only the bundled branch reports
                // Completed.
                Report(progress, module, ModuleInstallStage.Finalizing, 95, "Finalizing...");

                // The old install is removed completely, so no stale files survive. If the copy
                // fails partway, the destination is left partly filled.
                ModuleManager.ForceDeleteDirectory(destinationFolder);
                Directory.CreateDirectory(destinationFolder);
                CopyDirectory(sourceFolder, destinationFolder);
            }
            finally
            {
                try
                {
                    if (Directory.Exists(tempExtractPath))
                    {
                        Directory.Delete(tempExtractPath, true);
                    }
                }
                catch (Exception)
                {
                    // Failure to clean up temp extract folder is non-fatal
                }
            }
        }

        /// <summary>
        /// Clears caches first, then decides success only from ModuleManager.IsModuleInstalled. The
        /// installed version is set only when a latest version is known; tracking happens whenever
        /// an install path exists and passes latestVersion even if it is blank.
        /// </summary>
        private static ModuleInstallResult FinalizeInstalledModule(ModuleManager.ModuleType module)
        {
            InvalidateModuleCaches(module);

            if (!ModuleManager.IsModuleInstalled(module))
            {
                return Failure(module, GetAvailability(module), $"Failed to install {ModuleManager.GetModuleName(module)}.");
            }
            else
            {
                var latestVersion = ModuleVersionManager.GetLatestVersion(module);
                if (!string.IsNullOrWhiteSpace(latestVersion))
                {
                    ModuleVersionManager.SetInstalledVersion(module, latestVersion);
                }

                var installPath = ModuleManager.GetModuleInstallPath(module);
                if (!string.IsNullOrWhiteSpace(installPath))
                {
                    ModuleVersionManager.TrackInstallation(
                        ModuleVersionManager.GetModuleKey(module),
                        installPath,
                        latestVersion,
                        "optional");
                }
            }

            return Success(module, ModuleAvailabilityState.Ready);
        }

        /// <summary>
        /// Settings are loaded again on every call, so a root changed in settings takes effect for
        /// the next install.
        /// </summary>
        private static string GetDestinationRoot()
        {
            var settings = UserSettings.LoadSettings();
            return ResourcePathResolver.GetEffectiveModuleRoot(settings, true);
        }

        /// <summary>
        /// Falls back to ".zip" for a blank or "special" URL, a relative or unparsable URL (the Uri
        /// constructor throws), or a path without an extension. AbsolutePath leaves out the query,
        /// so ".../a.7z?x=1" gives ".7z".
        /// </summary>
        private static string GetDownloadExtension(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || string.Equals(url, "special", StringComparison.OrdinalIgnoreCase))
            {
                return ".zip";
            }

            try
            {
                var extension = Path.GetExtension(new Uri(url).AbsolutePath);
                return string.IsNullOrWhiteSpace(extension) ? ".zip" : extension;
            }
            catch
            {
                return ".zip";
            }
        }

        /// <summary>
        /// Builds each destination path by replacing the sourceDir text with destDir, ignoring
        /// case. Directories are created first, then every file is copied with overwrite.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (var directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(directory.Replace(sourceDir, destDir, StringComparison.OrdinalIgnoreCase));
            }

            foreach (var file in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
            {
                var destinationFile = file.Replace(sourceDir, destDir, StringComparison.OrdinalIgnoreCase);
                File.Copy(file, destinationFile, true);
            }
        }

        /// <summary>
        /// Runs 7za with "x" (extract with full paths), -y to answer prompts automatically and
        /// -bsp1 to send progress to stdout. It parses percents from that output and throws on a
        /// start failure or a non-zero exit code.
        /// </summary>
        private static void Extract7zWithProgress(
            string archivePath,
            string destinationPath,
            Action<int>? onProgress,
            CancellationToken cancellationToken)
        {
            var sevenZaPath = ToolExtractionService.Get7zaPath();

            using var proc = ExternalProcessManager.Start(new ProcessStartInfo
            {
                FileName = sevenZaPath,
                Arguments = $"x \"{archivePath}\" -o\"{destinationPath}\" -y -bsp1",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }, "7-Zip module installation");

            if (proc == null)
            {
                throw new InvalidOperationException("Failed to start 7zip process.");
            }

            int lastReportedPercent = 0;
            while (!proc.StandardOutput.EndOfStream)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var line = proc.StandardOutput.ReadLine();
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Reads the digits just before the first '%'. For example, in " 42% 3 - a.bin" the
                // '%' is at index 3, the scan back stops at the space and "42" is parsed. A '%' at
                // index 0, or one with no digits before it, is skipped.
                var percentIndex = line.IndexOf('%');
                if (percentIndex > 0)
                {
                    int start = percentIndex - 1;
                    while (start >= 0 && char.IsDigit(line[start])) start--;
                    
                    var numStr = line.Substring(start + 1, percentIndex - (start + 1));
                    
                    // Only changed values are reported. Because lastReportedPercent starts at 0,
                    // an initial 0% is never forwarded.
                    if (int.TryParse(numStr, out var percent) && percent != lastReportedPercent)
                    {
                        lastReportedPercent = percent;
                        onProgress?.Invoke(percent);
                    }
                }
            }

            proc.WaitForExit();
            // Standard error is read only after exit, and its text becomes part of the exception
            // message.
            if (proc.ExitCode != 0)
            {
                var err = proc.StandardError.ReadToEnd();
                throw new InvalidOperationException($"7zip extraction failed: {err}");
            }
        }

        private static void ExtractZipWithProgress(string archivePath, string destinationPath, Action<int>? onProgress)
        {
            using var archive = ZipFile.OpenRead(archivePath);
            var totalEntries = archive.Entries.Count;
            // An empty archive returns without writing anything. The module then ends up with an
            // empty folder, and FinalizeInstalledModule decides the outcome.
            if (totalEntries == 0)
            {
                return;
            }

            var processedEntries = 0;

            foreach (var entry in archive.Entries)
            {
                // Entries whose Name is empty are directory entries, such as "bin/", and are only
                // created; file entries get their parent directory created first.
                var destinationEntryPath = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName));
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destinationEntryPath);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationEntryPath)!);
                    entry.ExtractToFile(destinationEntryPath, true);
                }

                processedEntries++;
                // Progress is counted per entry, not per byte. For example, 1 of 3 entries gives
                // 33.33, which rounds to 33.
                onProgress?.Invoke((int)Math.Round(processedEntries * 100.0 / totalEntries));
            }
        }

        /// <summary>
        /// Does nothing when progress is null. The byte and speed fields default to 0 outside
        /// downloads.
        /// </summary>
        private static void Report(
            IProgress<ModuleInstallProgress>? progress,
            ModuleManager.ModuleType module,
            ModuleInstallStage stage,
            int percent,
            string message,
            long bytesDownloaded = 0,
            long totalBytes = 0,
            double bytesPerSecond = 0)
        {
            progress?.Report(new ModuleInstallProgress
            {
                Module = module,
                Stage = stage,
                Percent = percent,
                Message = message,
                BytesDownloaded = bytesDownloaded,
                TotalBytes = totalBytes,
                BytesPerSecond = bytesPerSecond
            });
        }

        /// <summary>
        /// Installed and InstallPath are queried at the moment the result is built, not passed in.
        /// </summary>
        private static ModuleInstallResult Success(ModuleManager.ModuleType module, ModuleAvailabilityState availability)
        {
            return new ModuleInstallResult
            {
                Success = true,
                Module = module,
                Availability = availability,
                Installed = ModuleManager.IsModuleInstalled(module),
                InstallPath = ModuleManager.GetModuleInstallPath(module)
            };
        }

        /// <summary>
        /// Availability is the value the caller chose, while Installed and InstallPath are queried
        /// again here.
        /// </summary>
        private static ModuleInstallResult Failure(ModuleManager.ModuleType module, ModuleAvailabilityState availability, string errorMessage)
        {
            return new ModuleInstallResult
            {
                Success = false,
                Module = module,
                Availability = availability,
                Installed = ModuleManager.IsModuleInstalled(module),
                InstallPath = ModuleManager.GetModuleInstallPath(module),
                ErrorMessage = errorMessage
            };
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // Ignore cleanup failures.
            }
        }
    }

    /// <summary>
    /// The member order matches the precedence of the checks in GetAvailability.
    /// </summary>
    public enum ModuleAvailabilityState
    {
        Ready,
        Bundled,
        Downloadable,
        Missing
    }

    /// <summary>
    /// A run moves from Checking to Downloading or Extracting, then to Finalizing or Completed.
    /// Completed is reported only when a bundled archive is set up.
    /// </summary>
    public enum ModuleInstallStage
    {
        Checking,
        Downloading,
        Extracting,
        Finalizing,
        Completed
    }

    /// <summary>
    /// TotalBytes is 0 when the size is unknown. BytesPerSecond is 0 on chunks between speed
    /// samples.
    /// </summary>
    public sealed class ModuleInstallProgress
    {
        public ModuleManager.ModuleType Module { get; set; }
        public ModuleInstallStage Stage { get; set; }
        public int Percent { get; set; }
        public string Message { get; set; } = string.Empty;
        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }
    }

    /// <summary>
    /// ErrorMessage is set only by Failure and stays null on success.
    /// </summary>
    public sealed class ModuleInstallResult
    {
        public bool Success { get; set; }
        public ModuleManager.ModuleType Module { get; set; }
        public ModuleAvailabilityState Availability { get; set; }
        public bool Installed { get; set; }
        public string? InstallPath { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
