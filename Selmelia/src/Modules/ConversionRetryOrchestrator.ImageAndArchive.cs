/*
 * Converts images and archives by trying a fixed ladder of attempts in order, stopping at the
 * first one where the processor reports success and ValidateOrRepairOutputAsync also accepts the
 * output. Both methods have the same shape. They open a retry execution scope and run shared
 * preflight checks. Attempt 1 uses the caller's options, and its failure is classified, with one
 * retry if a missing tool can be recovered. The run stops early for a blocked tool or when
 * ShouldAbortRetries says so; later attempts use simplified options, temporary inputs or staged
 * outputs, each followed by output cleanup and a cancellation check. Every attempt writes to one
 * shared StringBuilder log that goes to the result, and an exhaustive salvage pass runs before the
 * final failure result.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Utilities;
using Selmelia.Views;

namespace Selmelia.Modules;

/// <summary>
/// Retry strategies for converting images and archives.
/// Each strategy represents a progressively more conservative attempt.
/// </summary>
public static partial class ConversionRetryOrchestrator
{
    // ===================================================================
    //  IMAGE RETRY ORCHESTRATOR (7 attempts)
    // ===================================================================

    public static async Task<RetryConversionResult> ConvertImageWithRetryAsync(
        string inputPath,
        string outputPath,
        ImageConversionOptions options,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Disposed when the method exits by any path, including the preflight early return, so the
        // scope never outlasts this call.
        using var retryExecutionState = BeginRetryExecutionStateScope();

        // Runs on every call and before preflight, so extraction happens even when preflight later
        // rejects the input; a cancellation here propagates before any log exists.
        await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.FFmpeg, ct, "Image Module");

        // Proactively extract bundled Inkscape archive for vector/illustration formats.
        var inputExt = Path.GetExtension(inputPath).ToLowerInvariant();
        // The extension is lowercased first, so .SVG or .Ai also match; the bundled archive is
        // extracted only when Inkscape is not installed and an archive is available.
        if ((inputExt == ".svg" || inputExt == ".eps" || inputExt == ".ai") &&
            !InkscapeUtility.IsInkscapeInstalled() &&
            HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.Inkscape))
        {
            // The outcome is not checked; conversion goes ahead either way, and attempt 1 reports
            // any resulting failure.
            await HeadlessModuleExtractor.TryExtractBundledModuleWithPopupAsync(ModuleManager.ModuleType.Inkscape, ct);
        }

        // Every attempt appends a header and a Result line here, and the whole buffer is passed to
        // whichever success or failure result ends the run.
        var log = new StringBuilder();
        // These stay Unknown and empty unless attempt 1 fails; once set, they drive the abort
        // checks and are passed to every later result.
        var initialErrorCategory = ConversionErrorCategory.Unknown;
        var initialErrorText = string.Empty;

        // A non-null result means preflight already decided the outcome, and it is returned as is;
        // 7 is the attempt total reported in every result of this method.
        var preflight = RunSharedPreflightChecks(inputPath, outputPath, log, 7);
        if (preflight is not null)
            return preflight;

        // Initial route selection
        var routePlan = InitializeRoutePlan(inputPath, outputPath, "Image", log);

        // Created only after preflight, so the early return above has nothing to dispose; the
        // finally block at the end disposes it.
        var retryProgress = BeginRetryProgressSession(progress, 7);

        try
        {
            // From here on, every processor call reports through the session instead of the
            // caller's IProgress directly; the bridge and salvage lambdas capture this reassigned
            // variable too.
            progress = retryProgress.Progress;
            retryProgress.AdvanceToAttempt(1);

            // --- Attempt 1: Original settings ---
            log.AppendLine("=== Attempt 1: Original settings ===");
            // err is not used by attempt 1; attempts 4b and 4c reuse it to hold the path of a
            // temporary downscaled input.
            string? err = null;
            try
            {
                // Success needs both the processor's flag and a passing validation; on success the
                // tuple's second item is still handed to AppendProcessorSuccessDetail, so it can
                // carry detail text, not only errors.
                var (success, error) = await ImageProcessor.ConvertImageAsync(inputPath, outputPath, options, progress, ct);
                if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                {
                    AppendProcessorSuccessDetail(log, error);
                    return SuccessRepaired(inputPath, outputPath, log, 7, "original");
                }
                log.AppendLine($"Result: Failed - {error}");
                initialErrorText = error ?? string.Empty;
                // No exception is passed here because the processor returned a failure instead of
                // throwing; the catch branch below classifies the exception itself.
                initialErrorCategory = ConversionErrorClassifier.Classify(null, error);
                // Both failure branches update the route plan from the classified error, so it
                // reflects attempt 1 however that attempt failed.
                routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, initialErrorText, log);

                // Attempt recovery for missing tools / modules
                if (await TryRecoverMissingToolAsync(null, log, ct, error))
                {
                    // Clears what attempt 1 left at outputPath before the single recovery retry
                    // writes there again.
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool/module recovery: Original settings ===");
                    try
                    {
                        // Same input and options as attempt 1; only one retry follows a recovery,
                        // and if it fails control falls through to the ladder below.
                        var (success2, error2) = await ImageProcessor.ConvertImageAsync(inputPath, outputPath, options, progress, ct);
                        if (success2 && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                        {
                            AppendProcessorSuccessDetail(log, error2);
                            return SuccessRepaired(inputPath, outputPath, log, 7, "tool-recovery", initialErrorCategory, false, true);
                        }
                        log.AppendLine($"Result: Still failed after recovery - {error2}");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exRetry)
                    {
                        log.AppendLine($"Result: Exception after recovery - {exRetry.Message}");
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // This branch mirrors the returned-error path, but it classifies the exception and
                // passes it to tool recovery instead of the error text.
                log.AppendLine($"Result: Exception - {ex.Message}");
                initialErrorText = ex.Message ?? string.Empty;
                initialErrorCategory = ConversionErrorClassifier.Classify(ex);
                routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, initialErrorText, log);

                // Attempt recovery for missing tools / modules
                if (await TryRecoverMissingToolAsync(ex, log, ct))
                {
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool recovery: Original settings ===");
                    try
                    {
                        var (success2, error2) = await ImageProcessor.ConvertImageAsync(inputPath, outputPath, options, progress, ct);
                        if (success2 && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                        {
                            AppendProcessorSuccessDetail(log, error2);
                            return SuccessRepaired(inputPath, outputPath, log, 7, "tool-recovery", initialErrorCategory, false, true);
                        }
                        log.AppendLine($"Result: Failed after recovery - {error2}");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exRetry)
                    {
                        log.AppendLine($"Result: Exception after recovery - {exRetry.Message}");
                    }
                }
            }

            // Reached whether attempt 1 failed by result or by exception, and also after a failed
            // recovery retry.
            CleanupPartialOutput(outputPath);

            // If a core tool is present but considered blocked, retries will not fix it
            if (TryDetectBlockedToolFailure(initialErrorText, log, out var blockedToolMsg))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine("A required tool is present but blocked from running; aborting automatic retries.");
                // The blocked-tool check runs before ShouldAbortRetries, so this case always ends
                // with ToolBlocked, reason code tool_blocked and the detected message, whatever
                // category attempt 1 was given.
                return FailureResult(log, 7, ConversionErrorCategory.ToolBlocked, blockedToolMsg, reasonCode: "tool_blocked");
            }

            if (ShouldAbortRetries(initialErrorCategory, initialErrorText))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine($"Initial error classified as {initialErrorCategory}; aborting automatic retries.");
                // Returning here skips attempts 2 through 7, including salvage, and keeps the
                // original category.
                return FailureResult(log, 7, initialErrorCategory, BuildAbortErrorMessage(initialErrorCategory, initialErrorText));
            }

            // Numbered attempts advance the progress slot and then check cancellation, so a cancel
            // requested during the previous attempt stops the run before another conversion
            // starts.
            retryProgress.AdvanceToAttempt(2);
            ct.ThrowIfCancellationRequested();
            // --- Attempt 2: Disable hardware acceleration ---
            log.AppendLine();
            log.AppendLine("=== Attempt 2: Disable hardware acceleration ===");
            try
            {
                var opts2 = CloneImageOptions(options);
                // Only hardware acceleration differs from attempt 1; every other setting comes
                // from the clone of options.
                opts2.UseHardwareAcceleration = false;

                var (success, error) = await ImageProcessor.ConvertImageAsync(inputPath, outputPath, opts2, progress, ct);
                if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                {
                    AppendProcessorSuccessDetail(log, error);
                    return SuccessRepaired(inputPath, outputPath, log, 7, "disable-hardware", initialErrorCategory);
                }
                log.AppendLine($"Result: Failed - {error}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }

            CleanupPartialOutput(outputPath);

            retryProgress.AdvanceToAttempt(3);
            ct.ThrowIfCancellationRequested();
            // --- Attempt 3: Simplified options (low quality, no enhancements) ---
            log.AppendLine();
            log.AppendLine("=== Attempt 3: Simplified options (low quality, no enhancements) ===");
            try
            {
                var opts3 = CloneImageOptions(options);
                // This simplification is also the base for attempts 4, 4b, 4c, 5, 6 and salvage,
                // which adjust further on top of it.
                SimplifyImageOptions(opts3);

                var (success, error) = await ImageProcessor.ConvertImageAsync(inputPath, outputPath, opts3, progress, ct);
                if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                {
                    AppendProcessorSuccessDetail(log, error);
                    return SuccessRepaired(inputPath, outputPath, log, 7, "simplified", initialErrorCategory);
                }
                log.AppendLine($"Result: Failed - {error}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }

            CleanupPartialOutput(outputPath);

            // --- Attempt 4: Quality downgrade (target JPEG/WebP/PNG) ---
            retryProgress.AdvanceToAttempt(4);
            ct.ThrowIfCancellationRequested();
            // Path.GetExtension returns null only for a null path; the fallback turns that into an
            // empty string, so neither the quality nor the ICO branch runs.
            var outputExt = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? "";
            // Only these four targets get attempt 4; for other extensions it is skipped, although
            // the progress slot has already moved to 4.
            if (outputExt == ".jpg" || outputExt == ".jpeg" || outputExt == ".webp" || outputExt == ".png")
            {
                log.AppendLine();
                log.AppendLine("=== Attempt 4: Quality downgrade ===");
                try
                {
                    var opts4 = CloneImageOptions(options);
                    SimplifyImageOptions(opts4);
                    // On top of simplification, quality drops to Low and color fidelity,
                    // transparency and metadata are all switched off.
                    opts4.Quality = ImageConversionOptions.QualityLevel.Low;
                    opts4.HighColorFidelity = false;
                    opts4.EnableTransparency = false;
                    opts4.PreserveMetadata = false;

                    var (success, error) = await ImageProcessor.ConvertImageAsync(inputPath, outputPath, opts4, progress, ct);
                    if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                    {
                        AppendProcessorSuccessDetail(log, error);
                        return SuccessRepaired(inputPath, outputPath, log, 7, "quality-downgrade", initialErrorCategory);
                    }
                    log.AppendLine($"Result: Failed - {error}");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    log.AppendLine($"Result: Exception - {ex.Message}");
                }

                CleanupPartialOutput(outputPath);
            }

            // --- Attempt 4b: ICO-specific 256x256 pre-resize ---
            // ICO is strictly limited to 256x256 by the format specification.
            if (outputExt == ".ico")
            {
                // Attempts 4b and 4c do not advance progress, so they report within slot 4.
                ct.ThrowIfCancellationRequested();
                log.AppendLine();
                log.AppendLine("=== Attempt 4b: ICO pre-resize (256x256 max) ===");
                err = null;
                try
                {
                    // err receives a file path that is converted in place of the original and
                    // deleted in finally; if it is null, nothing is converted and no Result line
                    // is logged.
                    err = await TryDownscaleImageViaFfmpegAsync(inputPath, 256, 256, ct);
                    if (err is not null)
                    {
                        var optsIco = CloneImageOptions(options);
                        SimplifyImageOptions(optsIco);
                        var (success, error2) = await ImageProcessor.ConvertImageAsync(err, outputPath, optsIco, progress, ct);
                        // Validation still compares against the original inputPath, not the
                        // downscaled copy.
                        if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                        {
                            AppendProcessorSuccessDetail(log, error2);
                            return SuccessRepaired(inputPath, outputPath, log, 7, "ico-resize", initialErrorCategory);
                        }
                        log.AppendLine($"Result: Failed - {error2}");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    log.AppendLine($"Result: Exception - {ex.Message}");
                }
                finally
                {
                    // Runs even when conversion throws; err may be null here.
                    CleanupTempFile(err);
                }

                CleanupPartialOutput(outputPath);
                // Reset so attempt 4c does not start with this attempt's already deleted path.
                err = null;
            }

            // --- Attempt 4c: OOM-specific FFmpeg downscale + retry ---
            if (initialErrorCategory == ConversionErrorCategory.OutOfMemory)
            {
                // Runs only when attempt 1 was classified OutOfMemory, whatever the output
                // extension, so an ICO target that ran out of memory goes through both 4b and 4c.
                ct.ThrowIfCancellationRequested();
                log.AppendLine();
                log.AppendLine("=== Attempt 4c: OOM recovery - downscale to 50% resolution ===");
                err = null;
                try
                {
                    err = await TryDownscaleImageHalfViaFfmpegAsync(inputPath, ct);
                    if (err is not null)
                    {
                        var optsOom = CloneImageOptions(options);
                        SimplifyImageOptions(optsOom);
                        // Metadata is dropped on top of simplification; quality and transparency
                        // stay as SimplifyImageOptions leaves them.
                        optsOom.PreserveMetadata = false;
                        var (success, error2) = await ImageProcessor.ConvertImageAsync(err, outputPath, optsOom, progress, ct);
                        if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                        {
                            AppendProcessorSuccessDetail(log, error2);
                            return SuccessRepaired(inputPath, outputPath, log, 7, "oom-downscale", initialErrorCategory);
                        }
                        log.AppendLine($"Result: Failed - {error2}");
                    }
                    else
                    {
                        log.AppendLine("Result: FFmpeg downscale failed (FFmpeg unavailable or input unreadable)");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    log.AppendLine($"Result: Exception - {ex.Message}");
                }
                finally
                {
                    CleanupTempFile(err);
                }

                CleanupPartialOutput(outputPath);
            }

            // --- Attempt 5: Bridge conversion via intermediate format ---
            retryProgress.AdvanceToAttempt(5);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 5: Bridge conversion via intermediate format ===");
            try
            {
                // ConversionBridge decides which routes to try and calls the delegate to convert;
                // the delegate returns only the success flag, so failed routes leave only the "All
                // bridge routes failed" line in this log.
                var (bridgeSuccess, bridgeRoute) = await ConversionBridge.TryBridgeConversionAsync(
                    inputPath, outputPath, "Image",
                    async (src, dst, token) =>
                    {
                        var simpleOpts = CloneImageOptions(options);
                        SimplifyImageOptions(simpleOpts);
                        // Item1 is the success flag of the processor's (success, error) tuple; the
                        // delegate uses the token the bridge passes in, not ct directly.
                        return (await ImageProcessor.ConvertImageAsync(src, dst, simpleOpts, progress, token)).Item1;
                    },
                    ct);

                // The returned route string becomes part of the strategy label and is also
                // reported as bridgeFormat.
                if (bridgeSuccess && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                    return SuccessRepaired(inputPath, outputPath, log, 7, "bridge:" + bridgeRoute,
                        initialErrorCategory, usedBridgeConversion: true, bridgeFormat: bridgeRoute);
                log.AppendLine("Result: All bridge routes failed");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }

            CleanupPartialOutput(outputPath);

            retryProgress.AdvanceToAttempt(6);
            ct.ThrowIfCancellationRequested();
            // --- Attempt 6: Pre-repair input file + simplified options ---
            log.AppendLine();
            log.AppendLine("=== Attempt 6: Pre-repair input file + simplified options ===");
            string? tempRepaired = null;
            try
            {
                // Returns a repaired copy's path or null; null skips conversion without a Result
                // line, and any copy is deleted in finally whether or not conversion succeeds.
                tempRepaired = await TryRepairInputAsync(inputPath, log, progress, ct);
                if (tempRepaired is not null)
                {
                    var opts6 = CloneImageOptions(options);
                    SimplifyImageOptions(opts6);
                    // The repaired copy is converted, but validation below still checks against
                    // the original inputPath.
                    var (success, error) = await ImageProcessor.ConvertImageAsync(tempRepaired, outputPath, opts6, progress, ct);
                    if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                    {
                        AppendProcessorSuccessDetail(log, error);
                        return SuccessRepaired(inputPath, outputPath, log, 7, "pre-repair", initialErrorCategory, inputWasRepaired: true);
                    }
                    log.AppendLine($"Result: Conversion of repaired file failed - {error}");
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            finally
            {
                CleanupTempFile(tempRepaired);
            }

            CleanupPartialOutput(outputPath);

            // Attempt 7 of 7 hands the salvage pass one converter delegate and one validator
            // delegate; a non-null result is returned as is.
            var salvageResult = await TryExhaustiveFinalSalvageAsync(
                inputPath,
                outputPath,
                "Image",
                attemptNumber: 7,
                attemptsTotal: 7,
                initialErrorCategory,
                log,
                async (src, dst, token) =>
                {
                    // The most conservative option set in this method: attempt 4's downgrade with
                    // hardware acceleration also turned off.
                    var salvageOptions = CloneImageOptions(options);
                    SimplifyImageOptions(salvageOptions);
                    salvageOptions.UseHardwareAcceleration = false;
                    salvageOptions.Quality = ImageConversionOptions.QualityLevel.Low;
                    salvageOptions.HighColorFidelity = false;
                    salvageOptions.EnableTransparency = false;
                    salvageOptions.PreserveMetadata = false;
                    return (await ImageProcessor.ConvertImageAsync(src, dst, salvageOptions, progress, token)).Item1;
                },
                async (candidateOutput, candidateInput, token, candidateLog) =>
                {
                    // Passes on the salvage pass's own token and log, unlike the two-argument
                    // validation calls in the attempts above.
                    return await ValidateOrRepairOutputAsync(candidateOutput, candidateInput, token, candidateLog);
                },
                progress,
                ct);

            // A null salvage result means salvage produced nothing usable; only then is the
            // generic failure built.
            if (salvageResult is not null)
                return salvageResult;

            // Unlike the two early-abort failures, this one also carries inputPath and outputPath.
            return FailureResult(log, 7, initialErrorCategory, "All retry attempts failed.", inputPath: inputPath, outputPath: outputPath);
        }
        finally
        {
            // Disposes the progress session on every exit from the try, including success returns
            // and cancellation.
            retryProgress?.Dispose();
        }
    }

    // ===================================================================
    //  ARCHIVE RETRY ORCHESTRATOR (5 attempts)
    // ===================================================================

    public static async Task<RetryConversionResult> ConvertArchiveWithRetryAsync(
        string inputPath,
        string outputPath,
        string targetFormat,
        ArchiveConversionOptions options,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Same opening as the image method, but no tool extraction step runs before preflight.
        using var retryExecutionState = BeginRetryExecutionStateScope();

        var log = new StringBuilder();
        var initialErrorCategory = ConversionErrorCategory.Unknown;
        var initialErrorText = string.Empty;

        // 5 is this method's attempt total, used for the progress session and every result.
        var preflight = RunSharedPreflightChecks(inputPath, outputPath, log, 5);
        if (preflight is not null)
            return preflight;

        // Initial route selection
        var routePlan = InitializeRoutePlan(inputPath, outputPath, "Archive", log);

        var retryProgress = BeginRetryProgressSession(progress, 5);

        try
        {
            progress = retryProgress.Progress;
            retryProgress.AdvanceToAttempt(1);

            // --- Attempt 1: Original settings ---
            log.AppendLine("=== Attempt 1: Original settings ===");
            try
            {
                // Unlike the image method, a success here adds no processor detail line to the
                // log; targetFormat is passed unchanged in attempts 1 to 4.
                var (success, error) = await ArchiveProcessor.ConvertArchiveAsync(inputPath, outputPath, targetFormat, options, progress, ct);
                if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                    return SuccessRepaired(inputPath, outputPath, log, 5, "original");

                log.AppendLine($"Result: Failed - {error}");
                initialErrorText = error ?? string.Empty;
                initialErrorCategory = ConversionErrorClassifier.Classify(null, error);
                // As in the image method, both failure branches update the route plan from the
                // classified error.
                routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, initialErrorText, log);

                // Attempt recovery for missing tools / modules
                if (await TryRecoverMissingToolAsync(null, log, ct, error))
                {
                    // Clears attempt 1's partial output before the single recovery retry writes to
                    // the same path.
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool/module recovery: Original settings ===");
                    try
                    {
                        var (success2, error2) = await ArchiveProcessor.ConvertArchiveAsync(inputPath, outputPath, targetFormat, options, progress, ct);
                        if (success2 && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                            return SuccessRepaired(inputPath, outputPath, log, 5, "tool-recovery", initialErrorCategory, false, true);
                        log.AppendLine($"Result: Still failed after recovery - {error2}");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exRetry)
                    {
                        log.AppendLine($"Result: Exception after recovery - {exRetry.Message}");
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // The exception branch classifies ex and passes it to recovery instead of the
                // returned error text.
                log.AppendLine($"Result: Exception - {ex.Message}");
                initialErrorText = ex.Message ?? string.Empty;
                initialErrorCategory = ConversionErrorClassifier.Classify(ex);
                routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, initialErrorText, log);

                // Attempt recovery for missing tools / modules
                if (await TryRecoverMissingToolAsync(ex, log, ct))
                {
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool recovery: Original settings ===");
                    try
                    {
                        var (success2, error2) = await ArchiveProcessor.ConvertArchiveAsync(inputPath, outputPath, targetFormat, options, progress, ct);
                        if (success2 && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                            return SuccessRepaired(inputPath, outputPath, log, 5, "tool-recovery", initialErrorCategory, false, true);
                        log.AppendLine($"Result: Failed after recovery - {error2}");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exRetry)
                    {
                        log.AppendLine($"Result: Exception after recovery - {exRetry.Message}");
                    }
                }
            }

            // Reached after any attempt 1 failure, including a failed recovery retry, before the
            // two abort checks.
            CleanupPartialOutput(outputPath);

            if (TryDetectBlockedToolFailure(initialErrorText, log, out var blockedToolMsg))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine("A required tool is present but blocked from running; aborting automatic retries.");
                // Checked before ShouldAbortRetries, so a blocked tool always ends the run as
                // ToolBlocked with reason code tool_blocked.
                return FailureResult(log, 5, ConversionErrorCategory.ToolBlocked, blockedToolMsg, reasonCode: "tool_blocked");
            }

            if (ShouldAbortRetries(initialErrorCategory, initialErrorText))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine($"Initial error classified as {initialErrorCategory}; aborting automatic retries.");
                // Returning here skips attempts 2 through 5, including salvage.
                return FailureResult(log, 5, initialErrorCategory, BuildAbortErrorMessage(initialErrorCategory, initialErrorText));
            }

            retryProgress.AdvanceToAttempt(2);
            ct.ThrowIfCancellationRequested();
            // --- Attempt 2: Simplified archive options ---
            log.AppendLine();
            log.AppendLine("=== Attempt 2: Simplified archive options ===");
            try
            {
                // This ladder has no hardware-acceleration step; attempt 2 goes straight to
                // simplified options.
                var o2 = CloneArchiveOptions(options);
                SimplifyArchiveOptions(o2);

                var (success, error) = await ArchiveProcessor.ConvertArchiveAsync(inputPath, outputPath, targetFormat, o2, progress, ct);
                if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                    return SuccessRepaired(inputPath, outputPath, log, 5, "simplified", initialErrorCategory);
                log.AppendLine($"Result: Failed - {error}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }

            CleanupPartialOutput(outputPath);
            retryProgress.AdvanceToAttempt(3);
            ct.ThrowIfCancellationRequested();
            // --- Attempt 3: Temp-output staging (write off-share, move only if validated) ---
            log.AppendLine();
            log.AppendLine("=== Attempt 3: Temp-output staging ===");
            string? stagedOutput = null;
            try
            {
                // The staging file is in the system temp folder, named from a GUID in N format (32
                // hex digits, no dashes) and given outputPath's extension, so output.zip stages as
                // selmelia_archive_stage_<guid>.zip.
                stagedOutput = Path.Combine(
                    Path.GetTempPath(),
                    $"selmelia_archive_stage_{Guid.NewGuid():N}{Path.GetExtension(outputPath)}");

                var o3 = CloneArchiveOptions(options);
                SimplifyArchiveOptions(o3);

                var (success, error) = await ArchiveProcessor.ConvertArchiveAsync(inputPath, stagedOutput, targetFormat, o3, progress, ct);
                // Nothing is moved to outputPath unless the staged file validates first.
                if (success && await ValidateOrRepairOutputAsync(stagedOutput, inputPath))
                {
                    var outputDir = Path.GetDirectoryName(outputPath);
                    // Creates the destination folder when it is missing; a bare file name has an
                    // empty directory name and skips this.
                    if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                        Directory.CreateDirectory(outputDir);

                    // File.Move with two arguments throws if the destination exists, so any
                    // existing file is deleted first.
                    if (File.Exists(outputPath))
                        File.Delete(outputPath);

                    File.Move(stagedOutput, outputPath);
                    // Cleared after the move so the finally block does not delete the file that
                    // now sits at outputPath.
                    stagedOutput = null;

                    // Validated again at its final location; if that fails, control falls through
                    // to the Result line below with the processor's error text.
                    if (await ValidateOrRepairOutputAsync(outputPath, inputPath))
                        return SuccessRepaired(inputPath, outputPath, log, 5, "temp-output-staging", initialErrorCategory);
                }

                log.AppendLine($"Result: Failed - {error}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            finally
            {
                // Deletes the staged file after a failure or exception before the move; after a
                // successful move the path is null and nothing is deleted.
                CleanupTempFile(stagedOutput);
            }

            CleanupPartialOutput(outputPath);

            retryProgress.AdvanceToAttempt(4);
            ct.ThrowIfCancellationRequested();
            // --- Attempt 4: Pre-repair input file + simplified options ---
            log.AppendLine();
            log.AppendLine("=== Attempt 4: Pre-repair input file + simplified options ===");
            string? tempRepaired = null;
            try
            {
                // Returns a repaired copy's path or null; null skips conversion without a Result
                // line, and the copy is deleted in finally either way.
                tempRepaired = await TryRepairInputAsync(inputPath, log, progress, ct);
                if (tempRepaired is not null)
                {
                    var o4 = CloneArchiveOptions(options);
                    SimplifyArchiveOptions(o4);
                    // The repaired copy is converted, but validation still checks against the
                    // original inputPath.
                    var (success, error) = await ArchiveProcessor.ConvertArchiveAsync(tempRepaired, outputPath, targetFormat, o4, progress, ct);
                    if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                        return SuccessRepaired(inputPath, outputPath, log, 5, "pre-repair", initialErrorCategory, inputWasRepaired: true);
                    log.AppendLine($"Result: Conversion of repaired file failed - {error}");
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            finally
            {
                CleanupTempFile(tempRepaired);
            }

            CleanupPartialOutput(outputPath);

            // Attempt 5 of 5 gives the salvage pass a converter with simplified options and a
            // validator; a non-null result is returned as is.
            var salvageResult = await TryExhaustiveFinalSalvageAsync(
                inputPath,
                outputPath,
                "Archive",
                attemptNumber: 5,
                attemptsTotal: 5,
                initialErrorCategory,
                log,
                async (src, dst, token) =>
                {
                    var salvageOptions = CloneArchiveOptions(options);
                    SimplifyArchiveOptions(salvageOptions);
                    // The format comes from dst's extension rather than targetFormat, so a dst of
                    // out.7z gives 7z; TrimStart drops the dot, and a dst without an extension
                    // gives an empty format.
                    string salvageExt = Path.GetExtension(dst).TrimStart('.');
                    return (await ArchiveProcessor.ConvertArchiveAsync(src, dst, salvageExt, salvageOptions, progress, token)).Item1;
                },
                async (candidateOutput, candidateInput, token, candidateLog) =>
                {
                    // Passes on the salvage pass's own token and log to the four-argument
                    // validation.
                    return await ValidateOrRepairOutputAsync(candidateOutput, candidateInput, token, candidateLog);
                },
                progress,
                ct);

            // A null salvage result means no salvage route produced a valid output.
            if (salvageResult is not null)
                return salvageResult;

            // Unlike the early-abort failures, this one carries inputPath and outputPath.
            return FailureResult(log, 5, initialErrorCategory, "All retry attempts failed.", inputPath: inputPath, outputPath: outputPath);
        }
        finally
        {
            // Disposes the progress session on every exit from the try, including success returns
            // and cancellation.
            retryProgress?.Dispose();
        }
    }
}
