/*
 * Runs font and eBook conversions through a fixed chain of fallback attempts and returns the first
 * result whose output passes ValidateOrRepairOutputAsync, or else a failure result carrying the
 * accumulated log. Both pipelines follow one shape: preflight checks, an original-settings attempt
 * with one optional retry after tool recovery, and an early stop when the first error is judged
 * not retryable. After that come simpler options, bridge conversion through an intermediate
 * format, a repaired input copy and a final exhaustive salvage. Every attempt writes to the same
 * output path, so partial output is removed after each failed attempt. Cancellation is rethrown at
 * every stage instead of being recorded as a failed attempt.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Utilities;

namespace Selmelia.Modules
{
    /// <summary>
    /// Multi-stage retry orchestrator for font and eBook conversions.
    /// Attempts increasingly aggressive repairs and setting changes until conversion succeeds
    /// or all options are exhausted. Runs automatically with no user interaction required.
    /// </summary>
    public static partial class ConversionRetryOrchestrator
    {
        // ─────────────────────────────────────────────────────────────────────
        // Font retry pipeline
        // ─────────────────────────────────────────────────────────────────────

        public static async Task<RetryConversionResult> ConvertFontWithRetryAsync(
            string inputPath,
            string outputPath,
            FontConversionOptions options,
            IProgress<double>? progress = null,
            CancellationToken ct = default)
        {
            // Held for the whole method; the using declaration disposes the scope on every exit
            // path, including early returns and rethrown cancellation.
            using var retryExecutionState = BeginRetryExecutionStateScope();

            // Font tools are extracted before any check or attempt, so the first FontProcessor
            // call below can use them; the call takes the token, so cancellation here ends the
            // method before anything is logged.
            await ToolExtractionService.EnsureExtractedAsync(
                ToolExtractionService.BundledTool.FontTools,
                ct,
                "Font Module");
            // Collects each attempt's header and result lines; it is handed to every success or
            // failure result so the caller receives the full history.
            var log = new StringBuilder();
            // These stay Unknown and empty unless attempt 1 fails; they drive the blocked-tool and
            // abort checks and are passed to later success results as the original error category.
            var initialErrorCategory = ConversionErrorCategory.Unknown;
            string initialErrorText = string.Empty;

            // A non-null result ends the method before tool recovery or progress setup; the 5 is
            // the attempt count reported in that result.
            var preflightFailure = RunSharedPreflightChecks(inputPath, outputPath, log, 5);
            if (preflightFailure != null)
                return preflightFailure;
            // From here on, converter calls receive the session's progress object instead of the
            // caller's, and AdvanceToAttempt marks which of the 5 attempts is running.
            using var retryProgress = BeginRetryProgressSession(progress, 5);
            progress = retryProgress.Progress;
            retryProgress.AdvanceToAttempt(1);

            // ── Attempt 1: Original settings ──
            log.AppendLine("=== Attempt 1: Original settings ===");
            try
            {
                var convResult = await FontProcessor.ConvertAsync(inputPath, outputPath, options, progress, ct);
                bool success = convResult.Success;
                // Converter success alone is not enough: the output must also pass
                // ValidateOrRepairOutputAsync, and a validation failure is treated exactly like a
                // conversion failure.
                if (success)
                    success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                if (success)
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, "original");
                else
                {
                    log.AppendLine($"Result: Failed - {convResult.ErrorMessage}");
                    // The first failure's text and category are captured only here; the recovery
                    // retry below does not overwrite them, so the blocked-tool and abort checks
                    // always use attempt 1's own error.
                    initialErrorText = convResult.ErrorMessage ?? string.Empty;
                    initialErrorCategory = ConversionErrorClassifier.Classify(null, convResult.ErrorMessage);

                    // The original-settings conversion is repeated once only when recovery returns
                    // true; a false result falls straight through to cleanup and the abort checks.
                    if (await TryRecoverMissingToolAsync(null, log, ct, convResult.ErrorMessage))
                    {
                        // Removes whatever the failed attempt left at outputPath before the same
                        // path is written again.
                        CleanupPartialOutput(outputPath);
                        log.AppendLine("=== Retry after tool/module recovery: Original settings ===");
                        try
                        {
                            var convResult2 = await FontProcessor.ConvertAsync(inputPath, outputPath, options, progress, ct);
                            success = convResult2.Success;
                            if (success)
                                success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                            // A success here is labelled tool-recovery and keeps attempt 1's
                            // category, since this retry does not classify anything new.
                            if (success)
                                return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, "tool-recovery", initialErrorCategory, false, true);

                            log.AppendLine($"Result: Failed after recovery - {convResult2.ErrorMessage}");
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown here and at every later stage so the whole
                            // pipeline stops, rather than moving on to the next attempt.
                            throw;
                        }
                        catch (Exception ex2)
                        {
                            // Other exceptions from the retry are only logged; the method
                            // continues to the abort checks with attempt 1's error.
                            log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
                // When attempt 1 throws, the exception object is classified instead of message
                // text, and the same single recover-and-retry path follows.
                initialErrorText = ex.Message ?? string.Empty;
                initialErrorCategory = ConversionErrorClassifier.Classify(ex);

                // Recovery receives the exception here, whereas the non-throwing branch passes
                // null together with the error message.
                if (await TryRecoverMissingToolAsync(ex, log, ct))
                {
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool recovery: Original settings ===");
                    try
                    {
                        var convResult2 = await FontProcessor.ConvertAsync(inputPath, outputPath, options, progress, ct);
                        bool success = convResult2.Success;
                        if (success)
                            success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                        if (success)
                            return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, "tool-recovery", initialErrorCategory, false, true);

                        log.AppendLine($"Result: Failed after recovery - {convResult2.ErrorMessage}");
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex2)
                    {
                        log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                    }
                }
            }
            // Runs whether attempt 1 failed, threw, or its recovery retry failed, so no later step
            // finds stale output.
            CleanupPartialOutput(outputPath);

            // Checked before the general abort test. A tool that exists but cannot run would fail
            // every later attempt the same way, so the pipeline stops with ToolBlocked and the
            // detector's message instead of the original error.
            if (TryDetectBlockedToolFailure(initialErrorText, log, out var blockedToolMessage))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine("A required tool is present but blocked from running; aborting automatic retries.");
                return FailureResult(log, attemptsTotal: 5, errorCategory: ConversionErrorCategory.ToolBlocked, finalError: blockedToolMessage, "tool_blocked");
            }

            // A category judged not retryable ends the pipeline after attempt 1, with a message
            // built from that category and text; otherwise attempts 2 to 5 run in fixed order.
            if (ShouldAbortRetries(initialErrorCategory, initialErrorText))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine($"Initial error classified as {initialErrorCategory}; aborting automatic retries.");
                return FailureResult(
                    log,
                    attemptsTotal: 5,
                    errorCategory: initialErrorCategory,
                    finalError: BuildAbortErrorMessage(initialErrorCategory, initialErrorText));
            }

            // ── Attempt 2: Disable web optimization ──
            retryProgress.AdvanceToAttempt(2);
            // Checked between attempts so a cancellation that arrives during cleanup or logging
            // stops the method before another conversion starts.
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 2: Simplified options (no web optimization) ===");
            try
            {
                // Each attempt clones the caller's options before changing them, so neither the
                // caller's object nor later attempts inherit the change.
                var opts2 = CloneFontOptions(options);
                opts2.OptimizeForWeb = false;
                var convResult = await FontProcessor.ConvertAsync(inputPath, outputPath, opts2, progress, ct);
                bool success = convResult.Success;
                if (success)
                    success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                if (success)
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, "disable-web-optimization", initialErrorCategory);
                else
                    log.AppendLine($"Result: Failed - {convResult.ErrorMessage}");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            // Same per-attempt cleanup as after attempt 1; it runs after success paths have
            // already returned, so only failed output is removed.
            CleanupPartialOutput(outputPath);

            // ── Attempt 3: Bridge conversion via intermediate format ──
            retryProgress.AdvanceToAttempt(3);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 3: Bridge conversion via intermediate format ===");
            try
            {
                // The bridge helper receives a conversion delegate and returns whether some
                // intermediate route succeeded plus the format it used, which becomes part of the
                // strategy label as bridge:format.
                var (bridgeSuccess, bridgeFmt) = await ConversionBridge.TryBridgeConversionAsync(
                    inputPath, outputPath, "Font",
                    async (src, dst, token) =>
                    {
                        // Options are cloned inside the delegate, so each bridge leg gets a fresh
                        // copy without web optimization and runs under the token the bridge
                        // supplies.
                        var bridgeOpts = CloneFontOptions(options);
                        bridgeOpts.OptimizeForWeb = false;
                        return (await FontProcessor.ConvertAsync(src, dst, bridgeOpts, progress, token)).Success;
                    },
                    ct);

                bool success = bridgeSuccess;
                // Validation checks the final output against the original input, not against the
                // intermediate file.
                if (success) success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                if (success) return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, $"bridge:{bridgeFmt}", initialErrorCategory, usedBridgeConversion: true, bridgeFormat: bridgeFmt);
                log.AppendLine("Result: All bridge routes failed");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
            CleanupPartialOutput(outputPath);

            // ── Attempt 4: Pre-repair input copy + retry ──
            retryProgress.AdvanceToAttempt(4);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 4: Pre-repair input file + retry ===");
            // Declared outside the try so the finally block can delete the repaired copy after
            // success, failure, exception or cancellation.
            string? tempRepaired = null;
            try
            {
                // A null result means no repaired copy was produced; the attempt then ends without
                // a conversion or a result line of its own.
                tempRepaired = await TryRepairInputAsync(inputPath, log, progress, ct);
                if (tempRepaired != null)
                {
                    var opts4 = CloneFontOptions(options);
                    opts4.OptimizeForWeb = false;
                    var convResult4 = await FontProcessor.ConvertAsync(tempRepaired, outputPath, opts4, progress, ct);
                    bool success = convResult4.Success;
                    if (success)
                        success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                    if (success)
                        return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, "pre-repair", initialErrorCategory, inputWasRepaired: true);
                    else
                        log.AppendLine($"Result: Conversion of repaired file failed - {convResult4.ErrorMessage}");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            finally { CleanupTempFile(tempRepaired); }

            CleanupPartialOutput(outputPath);

            // The last stage receives its own convert and validate delegates and returns null when
            // salvage produces nothing, in which case the generic failure below is returned.
            var finalSalvage = await TryExhaustiveFinalSalvageAsync(
                inputPath,
                outputPath,
                "Font",
                attemptNumber: 5,
                attemptsTotal: 5,
                initialErrorCategory,
                log,
                convertFunc: async (src, dst, token) =>
                {
                    // The most conservative settings: no web optimization, no verbose or JSON
                    // logging, and a single thread.
                    var finalOpts = CloneFontOptions(options);
                    finalOpts.OptimizeForWeb = false;
                    finalOpts.EnableVerboseLogging = false;
                    finalOpts.EmitJsonLog = false;
                    finalOpts.MinifyJsonLog = false;
                    finalOpts.ThreadCount = 1;
                    return (await FontProcessor.ConvertAsync(src, dst, finalOpts, progress, token)).Success;
                },
                validateFunc: async (candidateOutput, candidateInput, token, candidateLog) =>
                    await ValidateOrRepairOutputAsync(candidateOutput, candidateInput, token, candidateLog),
                progress: progress,
                ct: ct);
            if (finalSalvage != null)
                return finalSalvage;

            // Reached only when every attempt and the salvage have failed; the category is still
            // attempt 1's, and the paths are included, unlike the early-abort failures.
            return FailureResult(
                log,
                attemptsTotal: 5,
                errorCategory: initialErrorCategory,
                finalError: "All retry attempts failed.",
                inputPath: inputPath,
                outputPath: outputPath);
        }

        // ─────────────────────────────────────────────────────────────────────
        // eBook retry pipeline
        // ─────────────────────────────────────────────────────────────────────

        public static async Task<RetryConversionResult> ConvertEBookWithRetryAsync(
            string inputPath,
            string outputPath,
            Dictionary<string, string>? options,
            CancellationToken ct = default,
            IProgress<double>? progress = null)
        {
            using var retryExecutionState = BeginRetryExecutionStateScope();

            // Extraction is tried only when a bundled archive exists for the eBook converter
            // module; the call's outcome is not checked, so a missing converter surfaces as an
            // attempt failure and tool recovery.
            if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.EbookConverter))
            {
                await HeadlessModuleExtractor.TryExtractBundledModuleWithPopupAsync(
                    ModuleManager.ModuleType.EbookConverter,
                    ct);
            }

            var log = new StringBuilder();
            var initialErrorCategory = ConversionErrorCategory.Unknown;
            // Unlike the font pipeline, this is overwritten by the recovery retry's error or
            // exception message, so the abort, EPUB repair, compatibility and PDF crash checks all
            // see the most recent attempt-1 failure.
            string? initialFailure = null;
            // Starts null and is filled only by the compatibility check in attempt 4; attempts
            // after that use it in place of the caller's options.
            Dictionary<string, string>? compatibilityBaseOptions = null;

            // 7 matches the numbered attempts; attempt 5b does not advance progress and runs
            // inside attempt 5's slot.
            var preflightFailure = RunSharedPreflightChecks(inputPath, outputPath, log, 7);
            if (preflightFailure != null)
                return preflightFailure;
            using var retryProgress = BeginRetryProgressSession(progress, 7);
            progress = retryProgress.Progress;
            retryProgress.AdvanceToAttempt(1);

            // ── Attempt 1: Original settings ──
            log.AppendLine("=== Attempt 1: Original settings ===");
            try
            {
                // Options are passed as given, possibly null, and the converter returns a success
                // flag with an error string instead of a result object.
                var (success, err) = await EBookConverter.ConvertEBookAsync(inputPath, outputPath, options, ct, progress);
                if (success)
                    success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                if (success)
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, "original");
                else
                {
                    initialFailure = err;
                    log.AppendLine($"Result: Failed - {err}");
                    initialErrorCategory = ConversionErrorClassifier.Classify(null, err);

                    // The error string is handed to recovery along with a null exception; a true
                    // result triggers one more original-settings conversion.
                    if (await TryRecoverMissingToolAsync(null, log, ct, err))
                    {
                        CleanupPartialOutput(outputPath);
                        log.AppendLine("=== Retry after tool/module recovery: Original settings ===");
                        try
                        {
                            var (success2, err2) = await EBookConverter.ConvertEBookAsync(inputPath, outputPath, options, ct, progress);
                            success = success2;
                            if (success)
                                success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                            if (success)
                                return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, "tool-recovery", initialErrorCategory, false, true);

                            initialFailure = err2;
                            log.AppendLine($"Result: Still failed after recovery - {err2}");
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex2)
                        {
                            // A thrown retry replaces the stored failure with its message, so
                            // later text checks look at this exception instead of the first error.
                            initialFailure = ex2.Message;
                            log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                initialFailure = ex.Message;
                log.AppendLine($"Result: Exception - {ex.Message}");
                initialErrorCategory = ConversionErrorClassifier.Classify(ex);

                if (await TryRecoverMissingToolAsync(ex, log, ct))
                {
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool recovery: Original settings ===");
                    try
                    {
                        var (success2, err2) = await EBookConverter.ConvertEBookAsync(inputPath, outputPath, options, ct, progress);
                        bool success = success2;
                        if (success)
                            success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                        if (success)
                            return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, "tool-recovery", initialErrorCategory, false, true);

                        initialFailure = err2;
                        log.AppendLine($"Result: Failed after recovery - {err2}");
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex2)
                    {
                        initialFailure = ex2.Message;
                        log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                    }
                }
            }
            CleanupPartialOutput(outputPath);

            // This pipeline has no blocked-tool check; only the category test decides whether to
            // stop after attempt 1.
            if (ShouldAbortRetries(initialErrorCategory, initialFailure))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine($"Initial error classified as {initialErrorCategory}; aborting automatic retries.");
                return FailureResult(
                    log,
                    attemptsTotal: 7,
                    errorCategory: initialErrorCategory,
                    finalError: BuildAbortErrorMessage(initialErrorCategory, initialFailure));
            }

            // ── Attempt 2: EPUB container repair retry ──
            retryProgress.AdvanceToAttempt(2);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 2: EPUB container repair retry ===");
            // Repair runs here only when the input and initial failure point to EPUB container
            // corruption or a temp extraction failure, as the skip message states; otherwise the
            // attempt is logged as skipped and attempt 3 follows.
            if (ShouldPrioritizeEpubRepair(inputPath, initialFailure))
            {
                string? tempRepair = null;
                try
                {
                    // The same repair helper runs again in attempt 7, so when this attempt fails,
                    // attempt 7 repeats the repair with the options chosen by then.
                    tempRepair = await TryRepairInputAsync(inputPath, log, progress, ct);
                    if (tempRepair != null)
                    {
                        var (success, err2) = await EBookConverter.ConvertEBookAsync(tempRepair, outputPath, options, ct, progress);
                        if (success)
                            success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                        if (success)
                            return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, "epub-container-repair", initialErrorCategory, inputWasRepaired: true);
                        log.AppendLine($"Result: Failed - {err2}");
                    }
                    else
                    {
                        log.AppendLine("Result: Skipped - EPUB repair did not yield a usable temporary file.");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    log.AppendLine($"Result: Exception - {ex.Message}");
                }
                finally
                {
                    // The repaired copy is deleted even when the success return above has been
                    // taken.
                    CleanupTempFile(tempRepair);
                }
                CleanupPartialOutput(outputPath);

            }
            else
            {
                log.AppendLine("Result: Skipped (initial failure did not look like EPUB container corruption or temp extraction failure)");
            }

            Dictionary<string, string>? retryBaseOptions = compatibilityBaseOptions ?? options;

            // ── Attempt 3: Native eBook salvage (EPUB repack / TXT / direct source) ──
            retryProgress.AdvanceToAttempt(3);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 3: Native eBook salvage route ===");
            try
            {
                // The salvage helper picks its own route and reports whether it tried one; its
                // strategy label and repair and bridge flags are copied into the success result.
                var nativeSalvage = await TrySalvageEBookAttemptAsync(inputPath, outputPath, initialFailure, log, ct, progress);
                bool validationSuccess = nativeSalvage.Success;
                if (validationSuccess)
                    validationSuccess = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                if (validationSuccess)
                    return SuccessRepaired(
                        inputPath,
                        outputPath,
                        log,
                        attemptsTotal: 7,
                        nativeSalvage.Strategy,
                        initialErrorCategory,
                        inputWasRepaired: nativeSalvage.InputWasRepaired,
                        usedBridgeConversion: nativeSalvage.UsedBridgeConversion,
                        bridgeFormat: nativeSalvage.BridgeFormat);
                // Attempted separates a route that ran and failed from one that did not apply; in
                // both cases ErrorMessage supplies the reason.
                log.AppendLine(nativeSalvage.Attempted
                    ? $"Result: Failed - {nativeSalvage.ErrorMessage}"
                    : $"Result: Skipped ({nativeSalvage.ErrorMessage})");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            CleanupPartialOutput(outputPath);

            retryProgress.AdvanceToAttempt(4);
            ct.ThrowIfCancellationRequested();
            // When this returns true, the out value is an options set without the options Calibre
            // rejected, judged from initialFailure, and the reason is logged before converting
            // with it.
            if (TryBuildEbookCompatibilityRetryOptions(initialFailure, options, out compatibilityBaseOptions, out var compatibilityReason))
            {
                log.AppendLine();
                log.AppendLine("=== Attempt 4: Compatibility retry (remove unsupported Calibre options) ===");
                log.AppendLine($"Compatibility fallback: {compatibilityReason}");
                try
                {
                    var (success, err2) = await EBookConverter.ConvertEBookAsync(inputPath, outputPath, compatibilityBaseOptions, ct, progress);
                    if (success)
                        success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                    if (success)
                        return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, "ebook-compatibility", initialErrorCategory);

                    log.AppendLine($"Result: Failed - {err2}");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    log.AppendLine($"Result: Exception - {ex.Message}");
                }
                CleanupPartialOutput(outputPath);
            }
            else
            {
                log.AppendLine();
                log.AppendLine("=== Attempt 4: Compatibility retry (remove unsupported Calibre options) ===");
                log.AppendLine("Result: Skipped (Calibre did not report an unsupported option)");
            }

            // From here on, every attempt builds on the compatibility options when attempt 4
            // produced them, and on the caller's options otherwise.
            retryBaseOptions = compatibilityBaseOptions ?? options;

            // ── Attempt 5: ebook-convert simplified ──
            retryProgress.AdvanceToAttempt(5);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 5: Simplified options ===");
            try
            {
                // A new dictionary is built so the simplification never alters retryBaseOptions or
                // the caller's dictionary; a null base starts empty.
                var simplified = retryBaseOptions != null
                    ? new Dictionary<string, string>(retryBaseOptions)
                    : new Dictionary<string, string>();
                // Both keys override any value the base already had for them; --no-images is
                // stored with an empty value.
                simplified["--no-images"] = "";
                simplified["--minimum-line-height"] = "0";
                var (success, err2) = await EBookConverter.ConvertEBookAsync(inputPath, outputPath, simplified, ct, progress);
                if (success)
                    success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                if (success)
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, "simplified", initialErrorCategory);
                else
                    log.AppendLine($"Result: Failed - {err2}");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            CleanupPartialOutput(outputPath);

            // ── Attempt 5b: LibreOffice PDF→HTML→eBook bridge (Calibre PDF crash workaround) ──
            if (Path.GetExtension(inputPath)?.ToLowerInvariant() == ".pdf" &&
                initialFailure != null &&
                (initialFailure.IndexOf("ZeroDivisionError", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                 initialFailure.IndexOf("Traceback", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                 initialFailure.IndexOf("reflow", System.StringComparison.OrdinalIgnoreCase) >= 0) &&
                LibreOfficeUtility.IsLibreOfficeInstalled())
            {
                // Entered only for a .pdf input, with the extension lower-cased so .PDF also
                // qualifies, whose initial failure contains ZeroDivisionError, Traceback or reflow
                // in any case, and only when LibreOffice is installed. For example, report.PDF
                // failing with a Traceback qualifies, while the same failure for an .epub does
                // not.
                ct.ThrowIfCancellationRequested();
                log.AppendLine();
                log.AppendLine("=== Attempt 5b: LibreOffice PDF→HTML bridge (Calibre crash bypass) ===");
                string? libreHtml = null;
                try
                {
                    // A fresh directory per run, named with a GUID in N format, keeps this
                    // LibreOffice output apart from other runs.
                    var bridgeDir = Path.Combine(Path.GetTempPath(), $"selmelia_lo_ebook_{System.Guid.NewGuid():N}");
                    Directory.CreateDirectory(bridgeDir);
                    var (loSuccess, loErr) =
                        await LibreOfficeUtility.ConvertAsync(inputPath, "html", bridgeDir, null, ct);
                    if (loSuccess)
                    {
                        // The expected name is the input's base name plus .html; if that file is
                        // missing, the first .html file in the directory is used instead.
                        var htmlName = Path.GetFileNameWithoutExtension(inputPath) + ".html";
                        libreHtml = Path.Combine(bridgeDir, htmlName);
                        if (!File.Exists(libreHtml))
                        {
                            // Find any .html file
                            var htmlFiles = Directory.GetFiles(bridgeDir, "*.html");
                            if (htmlFiles.Length > 0) libreHtml = htmlFiles[0];
                        }
                        // If no .html file was found, libreHtml still holds the expected path, so
                        // this check routes that case to the no-output message.
                        if (File.Exists(libreHtml))
                        {
                            // The HTML file is converted with the current base options, but
                            // validation still compares the output against the original PDF.
                            var (ok5b, err5b) = await EBookConverter.ConvertEBookAsync(libreHtml, outputPath, retryBaseOptions, ct, progress);
                            if (ok5b)
                                ok5b = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                            if (ok5b)
                                return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7,
                                    "libreoffice-html-bridge", initialErrorCategory, usedBridgeConversion: true, bridgeFormat: ".html");
                            log.AppendLine($"Result: HTML→eBook conversion failed - {err5b}");
                        }
                        else
                        {
                            log.AppendLine("Result: LibreOffice produced no HTML output");
                        }
                    }
                    else
                    {
                        log.AppendLine($"Result: LibreOffice PDF→HTML failed - {loErr}");
                    }
                    // Deletion errors are ignored so they cannot replace the attempt's logged
                    // result.
                    try { Directory.Delete(bridgeDir, recursive: true); } catch { }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
                CleanupPartialOutput(outputPath);
            }

            // ── Attempt 6: Bridge conversion via intermediate format ──
            retryProgress.AdvanceToAttempt(6);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 6: Bridge conversion via intermediate format ===");
            try
            {
                // Same bridge helper as the font pipeline; the delegate drops the converter's
                // error text and reports only success, using the current base options.
                var (bridgeSuccess, bridgeFmt) = await ConversionBridge.TryBridgeConversionAsync(
                    inputPath, outputPath, "eBook",
                    async (src, dst, token) =>
                    {
                        var (ok, _) = await EBookConverter.ConvertEBookAsync(src, dst, retryBaseOptions, token, progress);
                        return ok;
                    },
                    ct);

                bool success = bridgeSuccess;
                if (success) success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                if (success) return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, $"bridge:{bridgeFmt}", initialErrorCategory, usedBridgeConversion: true, bridgeFormat: bridgeFmt);
                log.AppendLine("Result: All bridge routes failed");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
            CleanupPartialOutput(outputPath);

            // ── Attempt 7: Pre-repair input copy + retry ──
            retryProgress.AdvanceToAttempt(7);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 7: Pre-repair input file + retry ===");
            string? tempRepaired2 = null;
            try
            {
                // Repeats the repair used in attempt 2, now paired with retryBaseOptions, and
                // converts the copy only when one is produced.
                tempRepaired2 = await TryRepairInputAsync(inputPath, log, progress, ct);
                if (tempRepaired2 != null)
                {
                    var (success, err2) = await EBookConverter.ConvertEBookAsync(tempRepaired2, outputPath, retryBaseOptions, ct, progress);
                    if (success)
                        success = await ValidateOrRepairOutputAsync(outputPath, inputPath);
                    if (success)
                        return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, "pre-repair", initialErrorCategory, inputWasRepaired: true);
                    log.AppendLine($"Result: Conversion of repaired file failed - {err2}");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            finally { CleanupTempFile(tempRepaired2); }

            CleanupPartialOutput(outputPath);

            // The final salvage converts with the simplified option set from attempt 5, rebuilt
            // from retryBaseOptions on each call.
            var finalSalvage = await TryExhaustiveFinalSalvageAsync(
                inputPath,
                outputPath,
                "eBook",
                attemptNumber: 7,
                attemptsTotal: 8,
                initialErrorCategory,
                log,
                convertFunc: async (src, dst, token) =>
                {
                    // Built fresh on each call so repeated salvage conversions never see each
                    // other's changes or alter retryBaseOptions.
                    var finalOpts = retryBaseOptions != null
                        ? new Dictionary<string, string>(retryBaseOptions)
                        : new Dictionary<string, string>();
                    finalOpts["--no-images"] = string.Empty;
                    finalOpts["--minimum-line-height"] = "0";
                    return (await EBookConverter.ConvertEBookAsync(src, dst, finalOpts, token, progress)).success;
                },
                validateFunc: async (candidateOutput, candidateInput, token, candidateLog) =>
                    await ValidateOrRepairOutputAsync(candidateOutput, candidateInput, token, candidateLog),
                progress: progress,
                ct: ct);
            if (finalSalvage != null)
                return finalSalvage;

            // The category passed positionally here is again the one recorded from attempt 1.
            return FailureResult(
                log,
                attemptsTotal: 7,
                initialErrorCategory,
                finalError: "All retry attempts failed.",
                inputPath: inputPath,
                outputPath: outputPath);
        }
    }
}
