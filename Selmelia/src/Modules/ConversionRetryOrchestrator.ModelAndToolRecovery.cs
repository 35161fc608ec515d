/*
 * Converts a 3D model by working down a fixed ladder of strategies and returning on the first one
 * whose output also passes ValidateOrRepairOutputAsync. The ladder runs preflight checks, then the
 * original settings (with one extra retry if tool recovery succeeds), then two abort checks, then
 * simplified flags, a bridge through an intermediate format, a pre-repaired input copy, and a
 * final salvage pass. One StringBuilder log is passed through every step and helper and ends up in
 * the result. The helpers find missing tools or modules from error text and install them, write
 * path diagnostics, and run audio conversions from a short staging path in the temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Views;
using Selmelia.Utilities;

namespace Selmelia.Modules;

public static partial class ConversionRetryOrchestrator
{
    /// <summary>
    /// Each attempt succeeds only when the converter reports success and the output then passes
    /// validation or repair; the &amp;&amp; short-circuit means a failed conversion is never
    /// validated. Cancellation is rethrown at every level, while any other exception is logged and
    /// the ladder moves on. The 5 passed to the result builders and the progress session is the
    /// total number of attempts.
    /// </summary>
    public static async Task<RetryConversionResult> ConvertModelWithRetryAsync(
        string inputPath, string outputPath, ModelConversionOptions options,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The using declaration disposes the scope on every exit from the method, including early
        // returns and thrown exceptions.
        using var retryExecutionState = BeginRetryExecutionStateScope();
        var log = new System.Text.StringBuilder();
        // Only attempt 1 sets the initial category and text, so the abort checks and every later
        // result report the first failure rather than the last.
        var initialErrorCategory = ConversionErrorCategory.Unknown;
        var initialErrorText = string.Empty;

        // A non-null result means preflight already failed and the method stops here; null means
        // continue.
        var preflight = RunSharedPreflightChecks(inputPath, outputPath, log, 5);
        if (preflight != null) return preflight;

        using var retryProgress = BeginRetryProgressSession(progress, attemptsTotal: 5);
        // The caller's reporter is replaced by the session's wrapper, so every converter call
        // below, including those inside lambdas, reports through the session.
        progress = retryProgress.Progress;

        // ── Attempt 1: Original settings ─────────────────────────────────
        retryProgress.AdvanceToAttempt(1);
        log.AppendLine("=== Attempt 1: Original settings ===");
        try
        {
            var convResult = await ModelConverter.ConvertAsync(inputPath, outputPath, options, progress, ct);
            var attempt1Success = convResult.Success;
            if (attempt1Success)
                attempt1Success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
            if (attempt1Success)
                return SuccessRepaired(inputPath, outputPath, log, 5, successfulStrategy: "original");

            log.AppendLine($"Result: Failed - {convResult.ErrorMessage}");
            // A null converter message is stored as an empty string so the later string-based
            // abort checks never receive null.
            initialErrorText = convResult.ErrorMessage ?? string.Empty;
            initialErrorCategory = ConversionErrorClassifier.Classify(stderr: convResult.ErrorMessage);
            // There is no exception here, so recovery works only from the converter's message
            // text; the retry uses the unmodified options.
            if (await TryRecoverMissingToolAsync(null, log, ct, convResult.ErrorMessage))
            {
                // Partial output left by the failed run is removed before the retry writes to the
                // same outputPath.
                CleanupPartialOutput(outputPath);
                log.AppendLine("=== Retry after tool/module recovery: Original settings ===");
                try
                {
                    var convResultRecovered = await ModelConverter.ConvertAsync(inputPath, outputPath, options, progress, ct);
                    var recoveredSuccess = convResultRecovered.Success;
                    if (recoveredSuccess)
                        recoveredSuccess = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                    if (recoveredSuccess)
                        return SuccessRepaired(inputPath, outputPath, log, 5,
                            successfulStrategy: "tool-recovery",
                            errorCategory: initialErrorCategory,
                            toolRecovered: true);
                    log.AppendLine($"Result: Still failed after recovery - {convResultRecovered.ErrorMessage}");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception retryEx)
                {
                    log.AppendLine($"Result: Exception after recovery - {retryEx.Message}");
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            log.AppendLine($"Result: Exception - {ex.Message}");
            initialErrorText = ex.Message ?? string.Empty;
            // On this path the category comes from the exception object rather than from a message
            // string.
            initialErrorCategory = ConversionErrorClassifier.Classify(ex);
            if (await TryRecoverMissingToolAsync(ex, log, ct))
            {
                CleanupPartialOutput(outputPath);
                log.AppendLine("=== Retry after tool recovery: Original settings ===");
                try
                {
                    var convResult = await ModelConverter.ConvertAsync(inputPath, outputPath, options, progress, ct);
                    var recoveredSuccess = convResult.Success;
                    if (recoveredSuccess)
                        recoveredSuccess = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                    if (recoveredSuccess)
                        return SuccessRepaired(inputPath, outputPath, log, 5,
                            successfulStrategy: "tool-recovery",
                            errorCategory: initialErrorCategory,
                            toolRecovered: true);
                    log.AppendLine($"Result: Failed after recovery - {convResult.ErrorMessage}");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception retryEx)
                {
                    log.AppendLine($"Result: Exception after recovery - {retryEx.Message}");
                }
            }
        }

        CleanupPartialOutput(outputPath);

        // The blocked-tool check runs before the general abort check, so a blocked tool always
        // ends with category ToolBlocked and reason code "tool_blocked", whatever the classifier
        // said.
        if (TryDetectBlockedToolFailure(initialErrorText, log, out var blockedToolMessage))
        {
            log.AppendLine();
            log.AppendLine("=== Retry Strategy Override ===");
            log.AppendLine("A required tool is present but blocked from running; aborting automatic retries.");
            return FailureResult(log, 5,
                errorCategory: ConversionErrorCategory.ToolBlocked,
                finalError: blockedToolMessage,
                reasonCode: "tool_blocked");
        }

        // When the first failure is classified as not worth retrying, attempts 2 to 5 are skipped
        // entirely.
        if (ShouldAbortRetries(initialErrorCategory, initialErrorText))
        {
            log.AppendLine();
            log.AppendLine("=== Retry Strategy Override ===");
            log.AppendLine($"Initial error classified as {initialErrorCategory}; aborting automatic retries.");
            return FailureResult(log, 5,
                errorCategory: initialErrorCategory,
                finalError: BuildAbortErrorMessage(initialErrorCategory, initialErrorText));
        }

        // ── Attempt 2: Disable extra post-processing flags, lower quality ──
        retryProgress.AdvanceToAttempt(2);
        // No await runs between the previous catch and the next conversion call, so cancellation
        // is checked explicitly at each attempt boundary.
        ct.ThrowIfCancellationRequested();
        log.AppendLine();
        log.AppendLine("=== Attempt 2: Simplified post-processing flags ===");
        try
        {
            // Changes go to the CloneModelOptions result rather than to options, so each attempt
            // starts again from the caller's settings.
            var simplifiedOpts = CloneModelOptions(options);
            simplifiedOpts.GenerateNormals = false;
            simplifiedOpts.GenerateTangentSpace = false;
            simplifiedOpts.TriangulateMeshes = false;
            simplifiedOpts.WeldVertices = false;
            simplifiedOpts.CleanInvalidData = false;
            simplifiedOpts.OptimizeMeshes = false;
            simplifiedOpts.RemoveEmptyNodes = false;
            // Only attempt 2 also clears ConvertToLeftHanded, FlipUVs and FlipWindingOrder;
            // attempts 3 to 5 leave those three at the caller's values.
            simplifiedOpts.ConvertToLeftHanded = false;
            simplifiedOpts.FlipUVs = false;
            simplifiedOpts.FlipWindingOrder = false;
            simplifiedOpts.EmbedTextures = false;
            // A multiplier of 1.0f applies no scaling.
            simplifiedOpts.ScaleMultiplier = 1.0f;

            var convResult = await ModelConverter.ConvertAsync(inputPath, outputPath, simplifiedOpts, progress, ct);
            var attempt2Success = convResult.Success;
            if (attempt2Success)
                attempt2Success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
            if (attempt2Success)
                return SuccessRepaired(inputPath, outputPath, log, 5, successfulStrategy: "simplified-post-processing", errorCategory: initialErrorCategory);

            log.AppendLine($"Result: Failed - {convResult.ErrorMessage}");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }

        CleanupPartialOutput(outputPath);

        // ── Attempt 3: Bridge conversion via intermediate format ─────────
        retryProgress.AdvanceToAttempt(3);
        ct.ThrowIfCancellationRequested();
        log.AppendLine();
        log.AppendLine("=== Attempt 3: Bridge conversion via intermediate format ===");
        try
        {
            // ConversionBridge chooses the intermediate paths and calls the lambda for each
            // conversion leg; it returns overall success and the format it used, so a format "obj"
            // gives the strategy name "bridge:obj".
            var (success, bridgeFmt) = await ConversionBridge.TryBridgeConversionAsync(
                inputPath, outputPath, "Model",
                async (src, dst, token) =>
                {
                    var safeOpts = CloneModelOptions(options);
                    safeOpts.GenerateNormals = false;
                    safeOpts.GenerateTangentSpace = false;
                    safeOpts.TriangulateMeshes = false;
                    safeOpts.WeldVertices = false;
                    safeOpts.CleanInvalidData = false;
                    safeOpts.OptimizeMeshes = false;
                    safeOpts.RemoveEmptyNodes = false;
                    safeOpts.EmbedTextures = false;
                    safeOpts.ScaleMultiplier = 1.0f;
                    // The lambda uses the token supplied by the bridge rather than ct, and reports
                    // only success or failure; its error message is discarded.
                    var r = await ModelConverter.ConvertAsync(src, dst, safeOpts, progress, token);
                    return r.Success;
                }, ct);

            var attempt3Success = success;
            if (attempt3Success)
                attempt3Success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
            if (attempt3Success)
                return SuccessRepaired(inputPath, outputPath, log, 5,
                    successfulStrategy: $"bridge:{bridgeFmt}",
                    errorCategory: initialErrorCategory,
                    usedBridgeConversion: true,
                    bridgeFormat: bridgeFmt);

            log.AppendLine("Result: All bridge routes failed");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }

        CleanupPartialOutput(outputPath);

        // ── Attempt 4: Pre-repair input file + retry ─────────────────────
        retryProgress.AdvanceToAttempt(4);
        ct.ThrowIfCancellationRequested();
        log.AppendLine();
        log.AppendLine("=== Attempt 4: Pre-repair input file + retry ===");

        // Declared outside the try so the finally block can delete the repaired copy.
        string? tempRepaired = null;
        try
        {
            // Null means no repaired copy could be produced; the attempt then ends without a
            // result line and falls through to the salvage pass.
            tempRepaired = await TryRepairInputAsync(inputPath, log, progress, ct);
            if (tempRepaired != null)
            {
                var bareOpts = CloneModelOptions(options);
                bareOpts.GenerateNormals = false;
                bareOpts.GenerateTangentSpace = false;
                bareOpts.TriangulateMeshes = false;
                bareOpts.WeldVertices = false;
                bareOpts.CleanInvalidData = false;
                bareOpts.OptimizeMeshes = false;
                bareOpts.RemoveEmptyNodes = false;
                bareOpts.EmbedTextures = false;
                bareOpts.ScaleMultiplier = 1.0f;

                var convResult = await ModelConverter.ConvertAsync(tempRepaired, outputPath, bareOpts, progress, ct);
                var attempt4Success = convResult.Success;
                if (attempt4Success)
                    attempt4Success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                if (attempt4Success)
                    return SuccessRepaired(inputPath, outputPath, log, 5,
                        successfulStrategy: "pre-repair",
                        errorCategory: initialErrorCategory,
                        inputWasRepaired: true);

                log.AppendLine($"Result: Conversion of repaired file failed - {convResult.ErrorMessage}");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
        finally { CleanupTempFile(tempRepaired); }

        CleanupPartialOutput(outputPath);

        // ── Final attempt: Exhaustive final salvage ──────────────────────
        var final = await TryExhaustiveFinalSalvageAsync(
            inputPath, outputPath, "Model", 5, 5,
            initialErrorCategory, log,
            async (src, dst, token) =>
            {
                // This is the same reduced flag set as attempts 3 and 4; the handedness, UV and
                // winding flags keep the caller's values.
                var nuclearOpts = CloneModelOptions(options);
                nuclearOpts.GenerateNormals = false;
                nuclearOpts.GenerateTangentSpace = false;
                nuclearOpts.WeldVertices = false;
                nuclearOpts.OptimizeMeshes = false;
                nuclearOpts.EmbedTextures = false;
                nuclearOpts.CleanInvalidData = false;
                nuclearOpts.RemoveEmptyNodes = false;
                nuclearOpts.TriangulateMeshes = false;
                nuclearOpts.ScaleMultiplier = 1.0f;
                var r = await ModelConverter.ConvertAsync(src, dst, nuclearOpts, progress, token);
                return r.Success;
            },
            (candidateOutput, candidateInput, token, candidateLog) =>
                ValidateOrRepairOutputAsync(candidateOutput, candidateInput, token, candidateLog),
            progress, ct);
        if (final != null) return final;

        // Only this final failure carries the input and output paths.
        return FailureResult(log, 5,
            errorCategory: initialErrorCategory,
            finalError: "All retry attempts failed.",
            inputPath: inputPath,
            outputPath: outputPath);
    }

    /// <summary>
    /// Returns true only when the caller should rerun the conversion. Detection accepts either a
    /// ToolMissing classification or a keyword match. The dependency service is tried first; if it
    /// does not ask for a retry, a module is inferred from the text, confirmed as already
    /// installed, or installed and then checked again.
    /// </summary>
    private static async Task<bool> TryRecoverMissingToolAsync(Exception? ex, System.Text.StringBuilder log, CancellationToken ct, string? errorText = null)
    {
        // Null parts render as empty text and Trim removes the leftover spaces, so a null
        // exception with the text "X module is not installed" becomes exactly that text.
        var combinedMessage = $"{ex?.Message} {ex?.InnerException?.Message} {errorText}".Trim();
        var category = ConversionErrorClassifier.Classify(ex, errorText);
        var isMissingTool = category == ConversionErrorCategory.ToolMissing || IsMissingModuleMessage(combinedMessage);
        if (!isMissingTool) return false;

        log.AppendLine();
        log.AppendLine("=== Recovery: Detected missing tool/module, attempting automatic setup ===");

        try
        {
            var recovery = await ToolExtractionService.TryRecoverFromToolMissingErrorAsync(ex, errorText, ct);
            AppendDependencyRecoveryLog(log, recovery);
            // A retry requested by the dependency service skips module inference completely.
            if (recovery.ShouldRetry)
            {
                return true;
            }

            var moduleType = InferModuleTypeFromError(combinedMessage);
            if (moduleType == null)
            {
                log.AppendLine("Recovery: No installable module identified from error details.");
                return false;
            }

            if (ModuleManager.IsModuleInstalled(moduleType.Value))
            {
                log.AppendLine($"Recovery: Verified {ModuleManager.GetModuleName(moduleType.Value)} is ready.");
                // An already installed module still returns true, so the caller reruns the
                // conversion with the same settings.
                return true;
            }

            var moduleName = ModuleManager.GetModuleName(moduleType.Value);
            var initialAvailability = ModuleInstallService.GetAvailability(moduleType.Value);
            var installResult = await ModuleInstallService.InstallAsync(moduleType.Value, cancellationToken: ct);
            // Success requires both the install result and a fresh installed check, so a reported
            // success on a module that is still missing counts as a failure.
            if (installResult.Success && ModuleManager.IsModuleInstalled(moduleType.Value))
            {
                // The availability read before InstallAsync picks the verb: Bundled gives
                // "Prepared", Downloadable gives "Downloaded and installed", and anything else
                // gives "Installed".
                var verb = initialAvailability switch
                {
                    ModuleAvailabilityState.Bundled => "Prepared",
                    ModuleAvailabilityState.Downloadable => "Downloaded and installed",
                    _ => "Installed"
                };
                log.AppendLine($"Recovery: {verb} {moduleName} and verified it is ready.");
                return true;
            }

            // A null result or a blank message falls back to a generic text that names the module.
            var failureMessage = installResult?.ErrorMessage;
            if (string.IsNullOrWhiteSpace(failureMessage))
            {
                failureMessage = $"{moduleName} is still unavailable after automatic setup.";
            }

            log.AppendLine($"Recovery: Failed - {failureMessage}");
            return false;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception recoveryEx)
        {
            log.AppendLine($"Recovery: Failed - {recoveryEx.Message}");
            return false;
        }
    }

    /// <summary>
    /// A null result writes nothing. Otherwise it writes one line each for prepared, already-ready
    /// and unresolved dependencies, choosing singular or plural wording. The fallback-scan note
    /// appears only when nothing is unresolved, some dependency was prepared or ready, and no retry
    /// was requested.
    /// </summary>
    private static void AppendDependencyRecoveryLog(System.Text.StringBuilder log, ToolExtractionService.DependencyRecoveryResult? recovery)
    {
        if (recovery == null) return;

        if (recovery.PreparedDependencies.Count > 0)
        {
            log.AppendLine($"Recovery: Prepared {FormatDependencyList(recovery.PreparedDependencies)} and verified {(recovery.PreparedDependencies.Count == 1 ? "it is" : "they are")} ready.");
        }

        if (recovery.AlreadyReadyDependencies.Count > 0)
        {
            log.AppendLine($"Recovery: Verified {FormatDependencyList(recovery.AlreadyReadyDependencies)} {(recovery.AlreadyReadyDependencies.Count == 1 ? "is" : "are")} ready.");
        }

        if (recovery.UnresolvedDependencies.Count > 0)
        {
            log.AppendLine($"Recovery: Failed - {FormatDependencyList(recovery.UnresolvedDependencies)} {(recovery.UnresolvedDependencies.Count == 1 ? "is" : "are")} still unavailable after automatic setup.");
        }
        else if (recovery.UsedFallbackScan)
        {
            if (recovery.PreparedDependencies.Count > 0 || recovery.AlreadyReadyDependencies.Count > 0)
            {
                // Prepared dependencies take precedence over already-ready ones when naming what
                // the fallback scan found.
                var scanned = recovery.PreparedDependencies.Count > 0 ? recovery.PreparedDependencies : recovery.AlreadyReadyDependencies;
                if (!recovery.ShouldRetry)
                {
                    log.AppendLine($"Recovery: Fallback setup prepared {FormatDependencyList(scanned)}, but the originally missing dependency could not be verified.");
                }
            }
        }
    }

    /// <summary>
    /// Builds an English list with a serial comma: ["a","b","c"] gives "a, b, and c", two items
    /// give "a and b", and null or empty gives "the dependency".
    /// </summary>
    private static string FormatDependencyList(IReadOnlyList<string> dependencies)
    {
        if (dependencies == null || dependencies.Count == 0)
            return "the dependency";
        if (dependencies.Count == 1)
            return dependencies[0];
        if (dependencies.Count == 2)
            return $"{dependencies[0]} and {dependencies[1]}";
        // [^1] is the last item; Take(Count - 1) supplies every item before it.
        return $"{string.Join(", ", dependencies.Take(dependencies.Count - 1))}, and {dependencies[^1]}";
    }

    /// <summary>
    /// Matching is case-insensitive because the text is lowercased. "not installed" counts only
    /// next to one of the listed keywords, while the other phrases count on their own. For example,
    /// "Whisper not installed" is true and a bare "Not installed" is false.
    /// </summary>
    private static bool IsMissingModuleMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        var normalized = message.ToLowerInvariant();
        return normalized.Contains("module is not installed") ||
               (normalized.Contains("not installed") &&
                (normalized.Contains("module") ||
                 normalized.Contains("libreoffice") ||
                 normalized.Contains("inkscape") ||
                 normalized.Contains("ebook") ||
                 normalized.Contains("calibre") ||
                 normalized.Contains("upscal") ||
                 normalized.Contains("rembg") ||
                 normalized.Contains("remove background") ||
                 normalized.Contains("demucs") ||
                 normalized.Contains("whisper") ||
                 normalized.Contains("ocr"))) ||
               normalized.Contains("install it from settings") ||
               normalized.Contains("requires additional files") ||
               normalized.Contains("could not be installed");
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so a message that mentions both "ocr"
    /// and "libreoffice" maps to LibreOffice; null means no known module matched.
    /// </summary>
    private static ModuleManager.ModuleType? InferModuleTypeFromError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        var normalized = message.ToLowerInvariant();
        if (normalized.Contains("libreoffice") || normalized.Contains("soffice"))
            return ModuleManager.ModuleType.LibreOffice;
        if (normalized.Contains("ebook") || normalized.Contains("calibre") || normalized.Contains("ebook-convert") || normalized.Contains("ebook_convert"))
            return ModuleManager.ModuleType.EbookConverter;
        if (normalized.Contains("inkscape") || normalized.Contains("vector graphics") || normalized.Contains("vector format"))
            return ModuleManager.ModuleType.Inkscape;
        if (normalized.Contains("whisper"))
            return ModuleManager.ModuleType.Whisper;
        if (normalized.Contains("upscaler") || normalized.Contains("upscale"))
            return ModuleManager.ModuleType.Upscaler;
        if (normalized.Contains("remove background") || normalized.Contains("rembg") || normalized.Contains("nobackground"))
            return ModuleManager.ModuleType.RemoveBackground;
        if (normalized.Contains("demucs") || normalized.Contains("stem splitting") || normalized.Contains("stems"))
            return ModuleManager.ModuleType.Demucs;
        if (normalized.Contains("ocr") || normalized.Contains("paddleocr") || normalized.Contains("tesseract"))
            return ModuleManager.ModuleType.OCR;

        return null;
    }

    private static void AppendPathDiagnostics(System.Text.StringBuilder log, string inputPath, string outputPath)
    {
        // The inner try records a warning and leaves the directory flags false, but the summary
        // line is still written; the outer try keeps any remaining failure from escaping the
        // diagnostics.
        try
        {
            string? outputDirectory = null;
            var outputDirectoryExists = false;
            var outputDirectoryWritable = false;

            try
            {
                outputDirectory = Path.GetDirectoryName(outputPath);
                outputDirectoryExists = !string.IsNullOrWhiteSpace(outputDirectory) && Directory.Exists(outputDirectory);
                // Writability is probed only when the directory exists, because the probe creates
                // a real file there.
                outputDirectoryWritable = outputDirectoryExists && CanWriteToDirectory(outputDirectory!);
            }
            catch (Exception ex)
            {
                log.AppendLine($"Preflight warning: Could not inspect output directory - {ex.Message}");
            }

            log.AppendLine($"Preflight: inputExists={File.Exists(inputPath)}, inputLength={SafePathLength(inputPath)}, outputLength={SafePathLength(outputPath)}, outputDirectoryExists={outputDirectoryExists}, outputDirectoryWritable={outputDirectoryWritable}");
        }
        catch (Exception ex)
        {
            log.AppendLine($"Preflight warning: Failed to collect path diagnostics - {ex.Message}");
        }
    }

    /// <summary>
    /// True for a path-like error message, or when either path has 220 or more characters; for
    /// example, a 230-character output path qualifies even with null error text.
    /// </summary>
    private static bool ShouldTryAudioStagedPathRetry(string? errorText, string inputPath, string outputPath)
    {
        return LooksLikePathFailure(errorText) ||
               SafePathLength(inputPath) >= 220 ||
               SafePathLength(outputPath) >= 220;
    }

    /// <summary>
    /// Plain substring checks on lowercased text; null or blank text is never treated as a path
    /// failure.
    /// </summary>
    private static bool LooksLikePathFailure(string? errorText)
    {
        if (string.IsNullOrWhiteSpace(errorText))
            return false;

        var normalized = errorText.ToLowerInvariant();
        return normalized.Contains("no such file or directory") ||
               normalized.Contains("input file not found or inaccessible") ||
               normalized.Contains("could not open one of the file paths") ||
               normalized.Contains("filename too long");
    }

    /// <summary>
    /// Copies the input into a new temp folder under short names, converts and validates it there,
    /// then copies the result to outputPath and validates it again against the original input.
    /// Success is (true, ""); every failure returns a message instead of throwing, except
    /// cancellation.
    /// </summary>
    private static async Task<(bool Success, string ErrorMessage)> TryConvertAudioViaShortPathAsync(
        string inputPath,
        string outputPath,
        AudioConversionOptions? options,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // The "N" format gives 32 hex digits with no hyphens, which keeps the path short and
        // unique for each call.
        var stagingDirectory = Path.Combine(Path.GetTempPath(), "SelmeliaRetry", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(stagingDirectory);

            // Only the extensions are kept, so a long source file name ending in .flac is staged
            // as "input.flac".
            var stagedInput = Path.Combine(stagingDirectory, "input" + Path.GetExtension(inputPath));
            var stagedOutput = Path.Combine(stagingDirectory, "output" + Path.GetExtension(outputPath));

            using (var source = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var destination = new FileStream(stagedInput, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The copy uses an 81920-byte buffer. The using blocks close both streams before
                // conversion starts, releasing the exclusive (FileShare.None) handle on the staged
                // input.
                await source.CopyToAsync(destination, 81920, ct);
            }

            // Null options stay null rather than being cloned.
            var stagedOptions = options != null ? CloneAudioOptions(options) : null;
            var (success, err) = await AudioProcessor.ConvertAudioAsync(stagedInput, stagedOutput, stagedOptions, ct, progress);
            var attemptSuccess = success;
            if (attemptSuccess)
                attemptSuccess = await ValidateOrRepairOutputAsync(stagedOutput, stagedInput);

            // A failed conversion or failed staged validation returns the converter's error, or a
            // generic message when that error is null.
            if (!attemptSuccess)
                return (false, err ?? "Short-path staged conversion failed.");

            var outputDirectory = Path.GetDirectoryName(outputPath);
            // A missing destination folder is created before the copy; a blank directory name
            // skips this step.
            if (!string.IsNullOrWhiteSpace(outputDirectory) && !Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            try
            {
                // overwrite: true replaces any existing file at the destination.
                File.Copy(stagedOutput, outputPath, overwrite: true);
            }
            catch (Exception copyEx)
            {
                return (false, "Short-path staging produced a valid file, but writing the final destination still failed - " + copyEx.Message);
            }

            // The second validation checks the copied file at its real location against the
            // original input.
            if (!await ValidateOrRepairOutputAsync(outputPath, inputPath))
            {
                return (false, "Short-path staging produced a file, but the final output failed validation after copy.");
            }

            return (true, string.Empty);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (false, "Short-path staging failed - " + ex.Message);
        }
        finally
        {
            // The staging folder is removed on every exit path, and deletion errors are swallowed
            // so they cannot replace the returned result or a cancellation.
            try
            {
                if (Directory.Exists(stagingDirectory))
                {
                    Directory.Delete(stagingDirectory, recursive: true);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Creates and deletes a uniquely named probe file and reports false on any error instead of
    /// throwing.
    /// </summary>
    private static bool CanWriteToDirectory(string directoryPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
                return false;

            var probePath = Path.Combine(directoryPath, $".selmelia_retry_write_test_{Guid.NewGuid():N}.tmp");
            using (File.Create(probePath)) { }
            File.Delete(probePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only paths all count as length 0, so a path made only of spaces
    /// never passes the 220 threshold.
    /// </summary>
    private static int SafePathLength(string? path)
    {
        return string.IsNullOrWhiteSpace(path) ? 0 : path.Length;
    }
}
