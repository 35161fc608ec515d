/*
 * Runs one context-menu action from a headless process, several of which may start at once when
 * the user selects several items. RunAsync parses the arguments, loads settings, language and
 * license, and checks the tier the action needs before doing any work. Compress tools go to
 * HandleMultiFileCompressAsync, where processes from the same selection meet through a named mutex
 * and a temp file of paths so that one of them builds a single archive. Other actions pass a
 * free-tier gate built the same way, then try the running app over IPC, and otherwise convert
 * in-process through SelfConvertAsync. Failures are shown as toasts, and the returned int is the
 * process exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.CLI;
using Selmelia.Modules;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Orchestrates context menu conversions: delegates to the running app via IPC or to the
    /// headless CLI runner, or handles multi-file compression.
    /// </summary>
    internal static class ContextMenuConversionRunner
    {
        /// <summary>
        /// The Global\ prefix puts this Windows mutex in the machine-wide namespace, so every
        /// headless process sees it whatever session it runs in. Only free-tier single-file runs in
        /// RunAsync contend for it.
        /// </summary>
        private const string FreeTierMutexName = @"Global\SelmeliaContextMenuFreeGate";

        /// <summary>
        /// Serializes the process that collects and archives a multi-file selection; see
        /// HandleMultiFileCompressAsync.
        /// </summary>
        private const string CompressMutexName = @"Global\SelmeliaContextMenuCompressGate";

        /// <summary>
        /// Translates a key and replaces {0} {1} etc. with proportionally spaced text,
        /// then removes any double spaces so the output looks clean.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            // Falls back to the key itself when there is no LocalizationManager instance or the
            // lookup yields null, so untranslated text still reads as English.
            var raw = LocalizationManager.Instance?.Translate(key) ?? key;
            if (args == null || args.Length == 0)
                return raw;

            // Surround each arg with extra space, then format, then clean up doubles
            var spacedArgs = new object?[args.Length];
            // Example: "{0} requires a {1} license." with "Compress (7Z)" and "Pro" formats to "
            // Compress (7Z)  requires a  Pro  license.", which the collapse and Trim below turn
            // into "Compress (7Z) requires a Pro license.".
            for (int i = 0; i < args.Length; i++)
                spacedArgs[i] = $" {args[i]} ";

            var result = string.Format(raw, spacedArgs);

            // Replace is repeated because a run of three or more spaces shrinks only partly per
            // pass. Any double spaces inside an argument are collapsed as well.
            while (result.Contains("  "))
                result = result.Replace("  ", " ");

            // Fix space before punctuation
            result = result.Replace(" .", ".")
                           .Replace(" ,", ",")
                           .Replace(" :", ":")
                           .Replace(" ;", ";");

            // Trim removes the padding added to an argument that lands at the start or end, e.g. a
            // translated string that begins with {0}.
            return result.Trim();
        }

        /// <summary>
        /// Returns 1 for missing or nonexistent input, a directory without a compress tool, an
        /// unknown extension, or any exception. It returns 0 after a license or free-tier toast,
        /// after the request is delegated, or passes on whatever the compress or self-convert path
        /// returns.
        /// </summary>
        public static async Task<int> RunAsync(string[] args)
        {
            // Acquired only by the free-tier gate — declared at method scope so it
            // can be released in a single spot and not leak on the many early-return
            // paths inside the try block below.
            Mutex? freeTierMutex = null;
            // Tells the finally block whether ReleaseMutex may be called; a mutex this process
            // failed to acquire is only disposed.
            bool mutexAcquired = false;
            try
            {
                var request = ParseArgs(args);
                if (request == null || string.IsNullOrEmpty(request.InputPath))
                {
                    return 1;
                }

                // A path that is both missing as a directory and missing as a file fails here
                // before any settings or license work is done.
                bool isDirectory = Directory.Exists(request.InputPath);
                bool inputExists = isDirectory || File.Exists(request.InputPath);
                if (!inputExists)
                {
                    return 1;
                }

                // Register legacy code pages (WINDOWS-1252, ISO-8859-*, etc.) before any text
                // encoding operations below. Without this, EncodingDetector's File.ReadAllText()
                // falls back to UTF-8 and returns empty content for windows-1252-encoded files
                // because the process-wide encoding provider isn't registered in this headless context.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                // Any exception from registering the libheif import resolver is swallowed, and the
                // run continues.
                try { LibHeifSharpDllImportResolver.Register(); } catch { }

                var settings = UserSettings.LoadSettings();

                // Apply the app's preferred language
                var lang = settings?.PreferredLanguage ?? "en-US";
                // Set before the first T() call so every toast below uses the user's language;
                // en-US is used when settings or the preference are null.
                LocalizationManager.Instance.SetLanguage(lang);

                var licenseManager = new LicenseManager();
                // Validation errors are swallowed; the state the manager is left in then decides
                // the tier below.
                try { await licenseManager.ValidateCurrentLicense(); }
                catch { }

                // Anything other than a valid license with a non-null type counts as "Free",
                // including a failed validation.
                var licenseType = licenseManager.CurrentLicense?.IsValid == true
                    ? (licenseManager.CurrentLicense.LicenseType ?? "Free")
                    : "Free";

                // LicenseGuard reads the tier through this closure, which captures the value
                // computed once above.
                LicenseGuard.Initialize(() => licenseType);

                // Archive:Compress passes the actual compression tool (e.g. "compress-7z")
                // as the ToolHint — the output format stays "archive", which has no
                // GetRequiredTier() mapping and would resolve to the default zip quota,
                // bypassing the 7z/tar.gz license check. Prefer ToolHint when present so
                // context menu archive compression honors per-format tier limits.
                var formatOrTool = request.ToolHint ?? request.OutputFormat;
                // Example: --format archive --tool compress-7z gives formatOrTool "compress-7z"
                // and isMultiFileCompress true; --format png with no --tool gives "png" and false.
                var isMultiFileCompress = !string.IsNullOrEmpty(formatOrTool)
                    && formatOrTool.StartsWith("compress-", StringComparison.OrdinalIgnoreCase);

                // Directories are accepted only for compress tools; every other action needs a
                // single file.
                if (isDirectory && !isMultiFileCompress)
                {
                    return 1;
                }

                // Determine the category of the input file
                string? category = isDirectory ? null : DetermineCategory(request.InputPath);
                // Files whose extension has no registered category are rejected with exit code 1
                // and no toast.
                if (!isDirectory && category == null)
                {
                    return 1;
                }

                // Check license tier requirement
                int requiredTier = isMultiFileCompress
                    ? GetCompressTier(formatOrTool!)
                    : ContextMenuRegistrar.GetRequiredTier(category!, formatOrTool);
                // GetCompressTier returns -1 for an unrecognized compress- tool, which is lower
                // than both defined tiers.
                int currentLevel = LicenseGuard.GetLevel();
                if (requiredTier > currentLevel)
                {
                    // Tier 2 or above is named Pro and tier 1 is named Basic in the message.
                    string tierName = requiredTier >= 2 ? T("Pro") : T("Basic");
                    // For a file, this looks up the registered entry whose Format matches
                    // formatOrTool, so tool actions can be named by their own display name. For a
                    // directory there is no category, so format stays null.
                    var format = category != null
                        ? ContextMenuRegistrar.GetFormatsForCategory(category).FirstOrDefault(f => f.Format.Equals(formatOrTool, StringComparison.OrdinalIgnoreCase))
                        : null;
                    string message;
                    if (format?.IsTool == true)
                    {
                        var displayName = T(format.DisplayName);
                        message = T("{0} requires a {1} license.", displayName, tierName);
                    }
                    else if (isMultiFileCompress)
                    {
                        // e.g. "compress-7z" → "Compress (7Z)"
                        var fmtName = formatOrTool!.Replace("compress-", "").ToUpperInvariant();
                        // Example: "compress-targz" becomes "targz", then "TARGZ", and is shown as
                        // "TAR.GZ"; "compress-7z" becomes "7Z".
                        if (fmtName == "TARGZ") fmtName = "TAR.GZ";
                        message = T("{0} requires a {1} license.", $"Compress ({fmtName})", tierName);
                    }
                    else
                    {
                        // Example: formatOrTool "webp" at tier 2 yields "Converting to WEBP
                        // requires a Pro license.".
                        message = T("Converting to {0} requires a {1} license.", formatOrTool?.ToUpperInvariant() ?? "", tierName);
                    }
                    ToastNotificationHelper.RegisterActivation();
                    ToastNotificationHelper.ShowConversionError(null, message);
                    await ToastNotificationHelper.WaitForBalloonAsync(12000);
                    // A license refusal exits with 0, not 1, once the toast has been shown.
                    return 0;
                }

                // Multi-file compress — handled here, not in the headless CLI
                if (isMultiFileCompress && !isDirectory)
                {
                    // Only single files take this route. A directory with a compress tool skips
                    // the free-tier gate because isMultiFileCompress is true, skips IPC because it
                    // is a directory, and reaches SelfConvertAsync.
                    return await HandleMultiFileCompressAsync(request, settings, formatOrTool!);
                }

                // Free-tier multi-file gate (one process per selection).
                if (LicenseGuard.IsFree && !isMultiFileCompress)
                {
                    // The batch file shows how many processes the selection launched. Each process
                    // appends its PID before contending for the mutex, so the winner's later read
                    // can include every arrival.
                    freeTierMutex = new Mutex(false, FreeTierMutexName);
                    var batchFile = Path.Combine(Path.GetTempPath(), "SelmeliaContextMenuBatch.tmp");
                    RegisterBatchProcess(batchFile);

                    try
                    {
                        // WaitOne(0) does not block: exactly one process of a simultaneous burst
                        // gets true.
                        mutexAcquired = freeTierMutex.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // In .NET an AbandonedMutexException from WaitOne means the wait succeeded
                        // and this thread now owns the mutex, left over from a process that died
                        // holding it.
                        mutexAcquired = true;
                    }

                    // Losers exit with 0 and convert nothing; the winner decides for the whole
                    // selection.
                    if (!mutexAcquired)
                    {
                        // Another free-tier headless is converting; exit quietly.
                        await Task.Delay(1500);
                        // Disposing here is harmless because the finally block checks
                        // mutexAcquired and only disposes again.
                        freeTierMutex.Dispose();
                        return 0;
                    }

                    // Give other simultaneous processes a moment to register their arrival
                    await Task.Delay(600);

                    // ReadBatchProcessCount never returns less than 1. The file is deleted right
                    // after reading so the next right-click starts with a fresh count.
                    var count = ReadBatchProcessCount(batchFile);
                    CleanupBatchFile(batchFile);

                    // Example: three files selected on the free tier give three PIDs and count 3,
                    // so this toast shows and none is converted. One file gives count 1 and the
                    // run continues.
                    if (count > 1)
                    {
                        // Multiple single-file processes in a free-tier batch → block
                        ToastNotificationHelper.RegisterActivation();
                        ToastNotificationHelper.ShowConversionError(
                            null,
                            T("Multi-file conversion requires a Basic or Pro license."));
                        await ToastNotificationHelper.WaitForBalloonAsync(12000);
                        return 0;
                    }
                }

                // Try delegating to the already-running primary app over IPC.
                ToastNotificationHelper.RegisterActivation();
                if (!isDirectory)
                {
                    // Only files are offered to the running app. When TryIpcDelegationAsync
                    // returns false, the file is converted in this process instead.
                    if (await TryIpcDelegationAsync(request))
                    {
                        return 0;
                    }
                }

                // No IPC path - self-convert in-process.
                return await SelfConvertAsync(request, settings);
            }
            catch (Exception)
            {
                // Exceptions reaching here end the run with exit code 1 and no toast.
                return 1;
            }
            finally
            {
                // Release the free-tier mutex in exactly one place so none of the many
                // early `return` paths above can leak it to the next right-click forever.
                if (freeTierMutex != null)
                {
                    // ReleaseMutex is attempted only when this process owns the mutex, and any
                    // error it raises is ignored.
                    if (mutexAcquired)
                    {
                        try { freeTierMutex.ReleaseMutex(); } catch { }
                    }
                    freeTierMutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Every process of a compress selection appends its path to a shared temp file. The
        /// process holding CompressMutexName waits briefly, reads and deletes the file, and
        /// archives every path it found, so the rest exit without work. Example: with A, B and C
        /// selected, A wins and collects [A, B, C]; B and C find the file gone after 2 s and return
        /// 0.
        /// </summary>
        private static async Task<int> HandleMultiFileCompressAsync(
            ContextMenuRequest request, SettingsData? settings, string compressTool)
        {
            Mutex? compressMutex = null;
            bool acquired = false;
            try
            {
                compressMutex = new Mutex(false, CompressMutexName);

                // Write our file path to the temp batch file
                var compressBatchFile = Path.Combine(Path.GetTempPath(), "SelmeliaCompressBatch.tmp");
                // Registration happens before the mutex attempt so that the holder, still in its
                // 800 ms wait, can see this path.
                RegisterCompressFile(compressBatchFile, request.InputPath);

                try
                {
                    acquired = compressMutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    acquired = true;
                }

                // A path missing from the file after the 2 s wait means the holder collected it,
                // or the file is gone, which reads as an empty list.
                if (!acquired)
                {
                    // Another headless is compressing — give it time to collect our entry
                    await Task.Delay(2000);
                    if (!ReadCompressFilePaths(compressBatchFile).Contains(request.InputPath, StringComparer.OrdinalIgnoreCase))
                    {
                        compressMutex.Dispose();
                        return 0;
                    }

                    // Our entry was not collected: the holder is busy with an earlier archive, so wait our turn
                    try
                    {
                        // This wait blocks with no timeout until the current holder finishes its
                        // archive and releases the mutex.
                        acquired = compressMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                        acquired = true;
                    }

                    // Another waiter from the same selection may already have archived our entry
                    if (!ReadCompressFilePaths(compressBatchFile).Contains(request.InputPath, StringComparer.OrdinalIgnoreCase))
                    {
                        // Returning here still reaches the finally block, which releases the mutex
                        // because acquired is true.
                        return 0;
                    }
                }

                // Wait for other simultaneous processes to write their file paths
                await Task.Delay(800);

                // After reading, deleting the file keeps the collected paths out of the next
                // selection's batch.
                var allFiles = ReadCompressFilePaths(compressBatchFile);
                CleanupBatchFile(compressBatchFile);

                // Always include our own file, in case of reading issues
                if (allFiles.Count == 0)
                {
                    // When the read fails or the file is empty, ReadCompressFilePaths returns an
                    // empty list; this fallback makes sure the process still compresses its own
                    // input.
                    allFiles.Add(request.InputPath);
                }

                ToastNotificationHelper.RegisterActivation();

                if (allFiles.Count == 1)
                {
                    // Only one file was selected — fall back to normal compress using the CLI
                    request.InputPath = allFiles[0];
                    // With one path, the request keeps its compress ToolHint and runs through the
                    // ordinary single-file converter.
                    return await SelfConvertAsync(request, settings);
                }

                return await CompressMultipleFilesAsync(allFiles, compressTool, settings);
            }
            catch (Exception ex)
            {
                // Errors from the coordination itself are shown as a generic toast;
                // FormatErrorForToast gets no path, so it cannot name a file.
                ToastNotificationHelper.RegisterActivation();
                var friendlyError = FormatErrorForToast(null, ex.Message);
                ToastNotificationHelper.ShowConversionError(null, friendlyError);
                await ToastNotificationHelper.WaitForBalloonAsync(12000);
                return 1;
            }
            finally
            {
                if (compressMutex != null)
                {
                    if (acquired)
                    {
                        try { compressMutex.ReleaseMutex(); } catch { }
                    }
                    compressMutex.Dispose();
                }
            }
        }

        private static async Task<int> CompressMultipleFilesAsync(
            List<string> filePaths, string compressTool, SettingsData? settings)
        {
            try
            {
                // The archive run is cancelled after 30 minutes.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));

                string format;
                string ext;
                // Only the suffix is matched: "-7z" gives 7z, "-targz" gives tar.gz, and any other
                // tool, including compress-zip, gives zip.
                if (compressTool.EndsWith("-7z", StringComparison.OrdinalIgnoreCase))
                {
                    format = "7z";
                    ext = "7z";
                }
                else if (compressTool.EndsWith("-targz", StringComparison.OrdinalIgnoreCase))
                {
                    format = "tar.gz";
                    ext = "tar.gz";
                }
                else
                {
                    format = "zip";
                    ext = "zip";
                }

                // Build output path in the directory holding the selection (same as single-file compress)
                var firstDir = Path.GetDirectoryName(filePaths[0])!;
                var folderName = Path.GetFileName(firstDir);
                // At a drive root, e.g. D:\x.txt, GetDirectoryName gives "D:\" and GetFileName of
                // that is empty, so the archive becomes D:\Archive.<ext>.
                if (string.IsNullOrEmpty(folderName)) folderName = "Archive";
                var outputPath = CLI.CliConversionRunner.EnsureUniquePath(
                    Path.Combine(firstDir, folderName + "." + ext));

                var (ok, err) = await ArchiveProcessor.CompressMultipleAsync(
                    filePaths, outputPath, format, null, null, cts.Token);

                // Only failures produce a toast; a successful archive returns 0 silently.
                if (!ok)
                {
                    var friendlyError = FormatErrorForToast(null, err);
                    ToastNotificationHelper.ShowConversionError(null, friendlyError);
                    await ToastNotificationHelper.WaitForBalloonAsync(12000);
                }

                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                var friendlyError = FormatErrorForToast(null, ex.Message);
                ToastNotificationHelper.ShowConversionError(null, friendlyError);
                await ToastNotificationHelper.WaitForBalloonAsync(12000);
                return 1;
            }
        }

        /// <summary>
        /// Maps each known compress tool to a tier: zip needs 0, while 7z and tar.gz need 1. Any
        /// other string returns -1.
        /// </summary>
        private static int GetCompressTier(string compressTool)
        {
            if (compressTool.Equals("compress-zip", StringComparison.OrdinalIgnoreCase)) return 0;
            if (compressTool.Equals("compress-7z", StringComparison.OrdinalIgnoreCase)) return 1;
            if (compressTool.Equals("compress-targz", StringComparison.OrdinalIgnoreCase)) return 1;
            return -1;
        }

        /// <summary>
        /// Any non-null response counts as handled, whatever its Success flag is. A null response,
        /// meaning no listener, a timeout or unreadable JSON, or an exception returns false, and
        /// the caller then converts in-process.
        /// </summary>
        private static async Task<bool> TryIpcDelegationAsync(ContextMenuRequest request)
        {
            try
            {
                var response = await ContextMenuIpcService.SendConversionRequestAsync(request, 30000);
                return response != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Recognizes a missing module by substring only, ignoring case; null or empty errors are
        /// never treated as such.
        /// </summary>
        internal static bool IsModuleNotInstalledError(string? error)
        {
            if (string.IsNullOrEmpty(error)) return false;
            return error.Contains("not installed", StringComparison.OrdinalIgnoreCase) ||
                   error.Contains("not available", StringComparison.OrdinalIgnoreCase) ||
                   error.Contains("could not be installed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The checks run in order and the first match wins. For example, an error mentioning both
        /// "eBook" and "LibreOffice" yields "EbookConverter".
        /// </summary>
        internal static string? ExtractModuleName(string? error)
        {
            if (string.IsNullOrEmpty(error)) return null;
            if (error.Contains("Upscaler", StringComparison.OrdinalIgnoreCase)) return "Upscaler";
            if (error.Contains("Remove Background", StringComparison.OrdinalIgnoreCase)) return "RemoveBackground";
            if (error.Contains("Demucs", StringComparison.OrdinalIgnoreCase)) return "Demucs";
            if (error.Contains("eBook", StringComparison.OrdinalIgnoreCase)) return "EbookConverter";
            if (error.Contains("LibreOffice", StringComparison.OrdinalIgnoreCase)) return "LibreOffice";
            // "Vector" is matched as well, so any error containing that word is attributed to
            // Inkscape.
            if (error.Contains("Inkscape", StringComparison.OrdinalIgnoreCase) ||
                error.Contains("Vector", StringComparison.OrdinalIgnoreCase)) return "Inkscape";
            return null;
        }

        /// <summary>
        /// Accepts exactly the names ExtractModuleName produces; any other string, or null, gives
        /// null, and no extraction is attempted.
        /// </summary>
        private static ModuleManager.ModuleType? MapModuleNameToType(string? moduleName)
        {
            if (string.IsNullOrEmpty(moduleName)) return null;
            return moduleName switch
            {
                "Upscaler" => ModuleManager.ModuleType.Upscaler,
                "RemoveBackground" => ModuleManager.ModuleType.RemoveBackground,
                "Demucs" => ModuleManager.ModuleType.Demucs,
                "EbookConverter" => ModuleManager.ModuleType.EbookConverter,
                "LibreOffice" => ModuleManager.ModuleType.LibreOffice,
                "Inkscape" => ModuleManager.ModuleType.Inkscape,
                _ => null
            };
        }

        internal static string FormatErrorForToast(string? inputPath, string? rawError)
        {
            if (!string.IsNullOrEmpty(rawError))
            {
                // This test is broader than IsModuleNotInstalledError: any error mentioning
                // "module" is also shown verbatim instead of the generic text.
                if (rawError.Contains("not installed", StringComparison.OrdinalIgnoreCase) ||
                    rawError.Contains("not available", StringComparison.OrdinalIgnoreCase) ||
                    rawError.Contains("module", StringComparison.OrdinalIgnoreCase) ||
                    rawError.Contains("could not be installed", StringComparison.OrdinalIgnoreCase))
                {
                    return rawError;
                }
            }
            var fileName = !string.IsNullOrEmpty(inputPath) ? Path.GetFileName(inputPath) : null;
            if (!string.IsNullOrEmpty(fileName))
            {
                // T is called without arguments here, so no padding is added; the file name is
                // inserted afterwards, e.g. C:\a\b.png gives "\"b.png\" conversion failed".
                return string.Format(T("\"{0}\" conversion failed"), fileName);
            }
            // Used when there is neither a module-related message nor a file name to show.
            return T("Conversion failed");
        }

        /// <summary>
        /// Runs the conversion using the same headless runner as `--convert` by
        /// delegating to CliConversionRunner.ConvertAsync.
        /// </summary>
        private static async Task<int> SelfConvertAsync(ContextMenuRequest request, SettingsData? settings)
        {
            try
            {
                // One 30-minute token covers the first conversion, any module extraction and the
                // retry together.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));

                var category = DetermineCategory(request.InputPath);
                // The ToolHint is preferred over OutputFormat when building parameters, matching
                // the choice RunAsync made for the tier check.
                var parameters = ContextMenuSettingsBuilder.BuildParameters(settings, category, request.ToolHint ?? request.OutputFormat);

                var result = await CliConversionRunner.ConvertAsync(
                    request.InputPath, request.OutputFormat, null, null, request.ToolHint, parameters, true, cts.Token);

                if (!result.Success)
                {
                    // If the module isn't installed and the app ships it as a bundled
                    // resource, extract it headlessly and retry once. This preserves
                    // the "download triggers from a conversion" UX without requiring
                    // the full WPF app to be running.
                    if (IsModuleNotInstalledError(result.Error))
                    {
                        // A module is extracted only when the error names one of the six known
                        // modules and a bundled archive exists for it; otherwise the first result
                        // stands.
                        var moduleType = MapModuleNameToType(ExtractModuleName(result.Error));
                        if (moduleType.HasValue && HeadlessModuleExtractor.HasBundledArchive(moduleType.Value))
                        {
                            var displayName = ModuleManager.GetModuleName(moduleType.Value);
                            ToastNotificationHelper.ShowInfo(
                                string.Format(T("Preparing {0} for first use..."), displayName),
                                false, null);

                            // The conversion is retried only once, and only when extraction
                            // reports success.
                            if (await HeadlessModuleExtractor.TryExtractBundledModuleAsync(moduleType.Value, cts.Token))
                            {
                                result = await CliConversionRunner.ConvertAsync(
                                    request.InputPath, request.OutputFormat, null, null, request.ToolHint, parameters, true, cts.Token);
                            }
                        }
                    }

                    // Checked again because the retry above may have replaced a failed result with
                    // a successful one.
                    if (!result.Success)
                    {
                        var friendlyError = FormatErrorForToast(request.InputPath, result.Error);

                        // A module that is still missing gets an info toast carrying the module
                        // name; every other failure gets an error toast for the input file.
                        if (IsModuleNotInstalledError(result.Error))
                        {
                            var moduleName = ExtractModuleName(result.Error);
                            ToastNotificationHelper.ShowInfo(friendlyError, true, moduleName);
                        }
                        else
                        {
                            ToastNotificationHelper.ShowConversionError(request.InputPath, friendlyError);
                        }

                        await ToastNotificationHelper.WaitForBalloonAsync(12000);
                    }
                }

                // Exit code 0 when the first attempt or the retry succeeded, otherwise 1.
                return result.Success ? 0 : 1;
            }
            catch (Exception ex)
            {
                // Exceptions, including cancellation at the 30-minute limit, are shown as a
                // conversion error for the input file.
                var friendlyError = FormatErrorForToast(request.InputPath, ex.Message);
                ToastNotificationHelper.ShowConversionError(request.InputPath, friendlyError);

                await ToastNotificationHelper.WaitForBalloonAsync(12000);
                return 1;
            }
        }

        private static void RegisterBatchProcess(string batchFile)
        {
            try
            {
                // Mutex ownership is the real gate for who can convert — the batch-file PID
                // registration is informational (it drives the "free tier blocked" toast).
                // Swallow any write failure: registration is best-effort, and multi-PID reads
                // already tolerate a single-entry file from a failed/skipped registration.
                if (File.Exists(batchFile))
                {
                    // Cleanup stale content from crashed previous runs before appending
                    var fi = new FileInfo(batchFile);
                    // A file last written more than 30 seconds ago is treated as left over from an
                    // earlier run and removed, so its PIDs do not add to this selection's count.
                    if ((DateTime.UtcNow - fi.LastWriteTimeUtc).TotalSeconds > 30)
                    {
                        try { File.Delete(batchFile); }
                        catch { }
                    }
                }

                // Append mode with FileShare.ReadWrite allows several processes to add their lines
                // to the same file at about the same time.
                using var stream = new FileStream(
                    batchFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream);
                writer.WriteLine(Process.GetCurrentProcess().Id);
            }
            catch (Exception)
            {
                // Best-effort only — see comment above.
            }
        }

        /// <summary>
        /// Returns the number of non-empty lines, never less than 1.
        /// </summary>
        private static int ReadBatchProcessCount(string batchFile)
        {
            try
            {
                // A missing file counts as one process so that the current run is still allowed to
                // convert.
                if (!File.Exists(batchFile)) return 1;

                using var stream = new FileStream(
                    batchFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);

                var content = reader.ReadToEnd();
                // Splitting on both '\r' and '\n' and dropping empties means "12\r\n34\r\n" counts
                // as 2, not 4.
                var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                return Math.Max(1, lines.Length);
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Any delete failure is ignored; File.Delete does not throw when the file is absent.
        /// </summary>
        private static void CleanupBatchFile(string batchFile)
        {
            try { File.Delete(batchFile); }
            catch { }
        }

        /// <summary>
        /// Same append-with-sharing scheme as RegisterBatchProcess, but one file path per line
        /// instead of a PID.
        /// </summary>
        private static void RegisterCompressFile(string batchFile, string filePath)
        {
            try
            {
                if (File.Exists(batchFile))
                {
                    var fi = new FileInfo(batchFile);
                    // Paths older than 30 seconds belong to an earlier selection and are removed
                    // before this one is added.
                    if ((DateTime.UtcNow - fi.LastWriteTimeUtc).TotalSeconds > 30)
                    {
                        try { File.Delete(batchFile); }
                        catch { }
                    }
                }

                using var stream = new FileStream(
                    batchFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream);
                writer.WriteLine(filePath);
            }
            catch (Exception)
            {
                // Ignore batch tracking errors
            }
        }

        /// <summary>
        /// Returns the distinct paths in first-seen order; a missing file, an unreadable file or
        /// any error yields an empty list.
        /// </summary>
        private static List<string> ReadCompressFilePaths(string batchFile)
        {
            try
            {
                if (!File.Exists(batchFile)) return new List<string>();

                using var stream = new FileStream(
                    batchFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);

                var content = reader.ReadToEnd();
                var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                var result = new List<string>();
                // Duplicates are dropped ignoring case, e.g. C:\A.txt and c:\a.txt appear once,
                // matching the case-insensitive membership checks in HandleMultiFileCompressAsync.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var line in lines)
                {
                    // Trimming removes stray whitespace so the stored path compares equal to the
                    // caller's InputPath.
                    var trimmed = line.Trim();
                    if (!string.IsNullOrEmpty(trimmed) && seen.Add(trimmed))
                    {
                        result.Add(trimmed);
                    }
                }

                return result;
            }
            catch
            {
                return new List<string>();
            }
        }

        private static string? DetermineCategory(string filePath)
        {
            // The extension is lowercased before lookup, e.g. "photo.JPG" is looked up as ".jpg".
            // A path with no extension gives null.
            var ext = Path.GetExtension(filePath)?.ToLowerInvariant();
            if (string.IsNullOrEmpty(ext)) return null;
            return ContextMenuRegistrar.GetCategoryForExtension(ext);
        }

        /// <summary>
        /// Reads --input, --format and --tool, ignoring case, each taking the following argument as
        /// its value. Unknown arguments are skipped, a flag with no following argument is ignored,
        /// and a repeated flag keeps its last value.
        /// </summary>
        private static ContextMenuRequest? ParseArgs(string[] args)
        {
            var request = new ContextMenuRequest();

            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                // The next argument is taken as the value even when it is itself a flag: "--input
                // --format" sets InputPath to "--format".
                var next = (i + 1 < args.Length) ? args[i + 1] : null;

                switch (arg.ToLowerInvariant())
                {
                    case "--input":
                        // i is advanced past the consumed value so that it is not examined as a
                        // flag on the next pass.
                        if (next != null) { request.InputPath = next; i++; }
                        break;
                    case "--format":
                        if (next != null) { request.OutputFormat = next; i++; }
                        break;
                    case "--tool":
                        if (next != null) { request.ToolHint = next; i++; }
                        break;
                }
            }

            // A request is always returned, possibly with every field null; RunAsync rejects one
            // without an InputPath.
            return request;
        }
    }
}
