/*
 * Runs a fixed ladder of conversion attempts for a document or a subtitle and stops at the first
 * attempt whose output both converts and passes ValidateOrRepairOutputAsync. Each call holds an
 * execution-state scope, a progress session that every processor call reports through, and one
 * StringBuilder log that every step and helper appends to and that ends up in the returned result.
 * The way attempt 1 fails is classified once, and that category and text decide whether later
 * attempts are skipped or the ladder aborts early. After each attempt that runs, partial output is
 * deleted, so the next attempt never starts from a stale file. Cancellation is rethrown as
 * OperationCanceledException, while any other exception is logged and the ladder moves on.
 */
using Selmelia.Utilities;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Modules
{
    /// <summary>
    /// Wraps the existing DocumentProcessor and SubtitleProcessor with an
    /// automatic multi-attempt retry strategy (up to 7 attempts for documents,
    /// 5 for subtitles).
    /// </summary>
    public static partial class ConversionRetryOrchestrator
    {
        // ═══════════════════════════════════════════════════════════
        //  DOCUMENT — 7 attempts
        // ═══════════════════════════════════════════════════════════
        public static async Task<RetryConversionResult> ConvertDocumentWithRetryAsync(
            string inputPath,
            string outputPath,
            ConversionOptions options,
            IProgress<double>? progress = null,
            CancellationToken ct = default)
        {
            // Held by using so the execution state lasts across every attempt and is released on
            // each exit path, including early returns and rethrown cancellation.
            using var retryExecutionState = BeginRetryExecutionStateScope();

            // One log for the whole run: attempt headers and results are appended in the order the
            // attempts run, and the log is handed to every helper and result builder below.
            var log = new StringBuilder();

            // A failing LibreOffice preflight is only logged and never fatal; attempt 2 checks
            // IsLibreOfficeInstalled on its own before using it.
            try
            {
                await LibreOfficeUtility.EnsureLibreOfficeAsync();
            }
            catch (Exception ex)
            {
                log.AppendLine($"LibreOffice preflight: skipped - {ex.Message}");
            }

            // These start as Unknown and empty, but attempt 1 either returns success or sets both,
            // on either its returned-error path or its exception path. They therefore always
            // describe the first failure when later attempts use them.
            var initialErrorCategory = ConversionErrorCategory.Unknown;
            var initialErrorText = string.Empty;
            // The route plan may resolve a different output path. Reassigning outputPath means
            // preflight, every attempt, every cleanup and every result use the resolved path, not
            // the caller's.
            var routePlan = InitializeRoutePlan(inputPath, outputPath, "Document", log);
            outputPath = routePlan.ResolvedOutputPath;

            // A preflight failure returns before any progress session starts and before any
            // conversion is tried.
            var preflightFailure = RunSharedPreflightChecks(inputPath, outputPath, log, attemptsTotal: 7);
            if (preflightFailure != null)
            {
                return ApplyRoutePlanOutcome(preflightFailure, routePlan);
            }

            // Replacing the local progress with the session's reporter makes every processor call
            // below report through the session instead of straight to the caller; each later
            // attempt first calls AdvanceToAttempt with its number.
            using var retryProgress = BeginRetryProgressSession(progress, attemptsTotal: 7);
            progress = retryProgress.Progress;
            retryProgress.AdvanceToAttempt(1);

            // ── Attempt 1: Original settings ──
            log.AppendLine("=== Attempt 1: Original settings ===");
            try
            {
                // A reported success is not enough. If ValidateOrRepairOutputAsync returns false,
                // control falls through to the failure handling as if the conversion had failed.
                var (success, err) = await DocumentProcessor.ConvertDocumentAsync(inputPath, outputPath, options, progress, ct);
                if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                    return ApplyRoutePlanOutcome(SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, successfulStrategy: "original"), routePlan);

                // Classification here uses only the returned error text, since no exception
                // exists. The route plan is updated only from this first failure, never from later
                // attempts.
                log.AppendLine($"Result: Failed - {err}");
                initialErrorText = err ?? string.Empty;
                initialErrorCategory = ConversionErrorClassifier.Classify(null, err);
                routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, initialErrorText, log);

                // Module recovery hook
                if (await TryRecoverMissingToolAsync(null, log, ct, err))
                {
                    // Partial output is removed before re-running with the unchanged options, so
                    // the recovery retry starts clean. If it also fails, its error is only logged
                    // and the category from the first failure stays as it is.
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool/module recovery: Original settings ===");
                    try
                    {
                        var (s2, e2) = await DocumentProcessor.ConvertDocumentAsync(inputPath, outputPath, options, progress, ct);
                        if (s2 && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                            return ApplyRoutePlanOutcome(SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, successfulStrategy: "tool-recovery", errorCategory: initialErrorCategory, toolRecovered: true), routePlan);
                        log.AppendLine($"Result: Still failed after recovery - {e2}");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex2)
                    {
                        log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Same handling as the returned-error path, but the exception object itself is
                // classified and given to the recovery hook.
                log.AppendLine($"Result: Exception - {ex.Message}");
                initialErrorText = ex.Message ?? string.Empty;
                initialErrorCategory = ConversionErrorClassifier.Classify(ex, null);
                routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, initialErrorText, log);

                if (await TryRecoverMissingToolAsync(ex, log, ct))
                {
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool recovery: Original settings ===");
                    try
                    {
                        var (s2, e2) = await DocumentProcessor.ConvertDocumentAsync(inputPath, outputPath, options, progress, ct);
                        if (s2 && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                            return ApplyRoutePlanOutcome(SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, successfulStrategy: "tool-recovery", errorCategory: initialErrorCategory, toolRecovered: true), routePlan);
                        log.AppendLine($"Result: Failed after recovery - {e2}");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex2)
                    {
                        log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                    }
                }
            }

            // Removes whatever attempt 1 or its recovery retry left at the output path before the
            // ladder continues.
            CleanupPartialOutput(outputPath);

            // A DjVu decoder failure ends the run here. LibreOffice, simplification, bridge,
            // pre-repair and final salvage are all skipped, and the result carries the fixed
            // message from BuildDjvuDecoderMissingMessage.
            if (ShouldAbortForDjvuDecoderFailure(inputPath, initialErrorText))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine("DJVU input requires a DjVuLibre/ddjvu image decoder; skipping generic document bridges and salvage.");
                return ApplyRoutePlanOutcome(FailureResult(
                    log,
                    attemptsTotal: 7,
                    initialErrorCategory,
                    BuildDjvuDecoderMissingMessage(),
                    inputPath: inputPath,
                    outputPath: outputPath), routePlan);
            }

            // When the planner disallows generic simplification, only attempts 3 and 4 are
            // skipped. LibreOffice, the bridge, pre-repair and final salvage still run, and
            // progress still advances through the skipped numbers so attempt counts stay aligned.
            var skipGenericDocumentRetries = !routePlan.AllowGenericSimplificationRetries;
            if (skipGenericDocumentRetries)
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine(
                    $"Planner bucket {routePlan.FirstFailureBucket} indicates generic document simplification is unlikely to help; prioritizing export-aware fallback routes.");
            }

            // ── Attempt 2: LibreOffice headless fallback ──
            retryProgress.AdvanceToAttempt(2);
            // Checked before each attempt so a cancellation between attempts is honored even if
            // the next tool would not observe the token quickly.
            ct.ThrowIfCancellationRequested();
            if (LibreOfficeUtility.IsLibreOfficeInstalled())
            {
                log.AppendLine();
                log.AppendLine("=== Attempt 2: LibreOffice headless conversion ===");
                // LibreOffice writes into a private folder, so a file of the user's named like its
                // output is never replaced.
                var loOutputDir = Path.Combine(Path.GetTempPath(), $"selmelia_lo_{Guid.NewGuid():N}");
                // The target extension comes from the resolved output path without its dot, for
                // example "out/report.pdf" gives "pdf".
                var targetExt = Path.GetExtension(outputPath).TrimStart('.');
                // If LibreOffice cannot handle this pair, the attempt is only logged as skipped,
                // and the private folder path is never handed to anything.
                if (!LibreOfficeUtility.CanConvert(inputPath, targetExt, out var loSupportReason))
                {
                    log.AppendLine($"Result: Skipped - {loSupportReason}");
                }
                else
                {
                    try
                    {
                        var (loSuccess, loError) = await LibreOfficeUtility.ConvertAsync(
                            inputPath, targetExt, loOutputDir, cancellationToken: ct);

                        // LibreOffice names the output after the input file
                        var expectedLoOutput = Path.Combine(loOutputDir,
                            Path.GetFileNameWithoutExtension(inputPath) + "." + targetExt);

                        // Both the reported success and the file's presence are required. For
                        // example, input "in/report.docx" with target "pdf" is expected at
                        // "<private folder>/report.pdf".
                        if (loSuccess && File.Exists(expectedLoOutput))
                        {
                            // Rename to the expected output path if different
                            if (!string.Equals(expectedLoOutput, outputPath, StringComparison.OrdinalIgnoreCase))
                            {
                                // Any existing file at outputPath is deleted first because
                                // File.Move without an overwrite flag throws when the destination
                                // exists.
                                if (File.Exists(outputPath))
                                    File.Delete(outputPath);
                                File.Move(expectedLoOutput, outputPath);
                            }

                            // Unlike the other attempts, validation here gets no input path, so
                            // the check runs without reference to the source file.
                            if (await ValidateOrRepairOutputAsync(outputPath, null))
                                return ApplyRoutePlanOutcome(SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, successfulStrategy: "libreoffice-headless", errorCategory: initialErrorCategory), routePlan);
                        }
                        // Reached when LibreOffice reported failure, produced no file, or its
                        // moved output was rejected by validation; the logged loError may be empty
                        // in that last case.
                        log.AppendLine($"Result: Failed - {loError}");
                        // Clean up unwanted LO output
                        if (!string.Equals(expectedLoOutput, outputPath, StringComparison.OrdinalIgnoreCase))
                            CleanupPartialOutput(expectedLoOutput);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Any non-cancellation exception, including one from the move or delete
                        // above, ends only this attempt.
                        log.AppendLine($"Result: Exception - {ex.Message}");
                    }
                    finally
                    {
                        // The private folder goes with whatever LibreOffice left in it.
                        try { Directory.Delete(loOutputDir, recursive: true); } catch { }
                    }
                }
                // Runs even after a rejected LibreOffice result was moved into outputPath, so that
                // file does not survive into attempt 3.
                CleanupPartialOutput(outputPath);
            }
            else
            {
                log.AppendLine();
                // Without LibreOffice the attempt is logged as skipped and the ladder continues
                // with attempt 3.
                log.AppendLine("=== Attempt 2: LibreOffice headless (skipped - not installed) ===");
            }

            // ── Attempt 3: Lower visual quality with OCR disabled first ──
            retryProgress.AdvanceToAttempt(3);
            // Runs only when the planner still allows generic simplification.
            if (!skipGenericDocumentRetries)
            {
                ct.ThrowIfCancellationRequested();
                log.AppendLine();
                log.AppendLine("=== Attempt 3: Lower quality, disable OCR ===");
                try
                {
                    // Changes are made on a clone so the caller's options, and later attempts'
                    // starting point, are never altered. Both OCR flags are cleared because the
                    // options carry two separate switches.
                    var lowerQualityOptions = CloneDocumentOptions(options);
                    lowerQualityOptions.Quality = ConversionOptions.DocumentQuality.Low;
                    lowerQualityOptions.OcrEnabled = false;
                    lowerQualityOptions.UseOCR = false;

                    var (success, err) = await DocumentProcessor.ConvertDocumentAsync(inputPath, outputPath, lowerQualityOptions, progress, ct);
                    if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                        return ApplyRoutePlanOutcome(SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, successfulStrategy: "disable-ocr", errorCategory: initialErrorCategory), routePlan);
                    // A false success flag or a rejected output both end up here with the
                    // processor's error text.
                    log.AppendLine($"Result: Failed - {err}");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    log.AppendLine($"Result: Exception - {ex.Message}");
                }
                CleanupPartialOutput(outputPath);
            }
            else
            {
                log.AppendLine();
                log.AppendLine("=== Attempt 3: Lower quality, disable OCR ===");
                log.AppendLine("Result: Skipped (planner routed this failure away from generic document simplification)");
            }

            // ── Attempt 4: Simplified options ──
            retryProgress.AdvanceToAttempt(4);
            // Skipped under the same planner verdict as attempt 3.
            if (!skipGenericDocumentRetries)
            {
                ct.ThrowIfCancellationRequested();
                log.AppendLine();
                log.AppendLine("=== Attempt 4: Simplified options (low quality, no images, continue on error) ===");
                try
                {
                    // A fresh clone is simplified in place, so attempt 3's quality and OCR edits
                    // do not carry over except where SimplifyDocumentOptions sets them again.
                    var lowQualityOptions = CloneDocumentOptions(options);
                    SimplifyDocumentOptions(lowQualityOptions);

                    var (success, err) = await DocumentProcessor.ConvertDocumentAsync(inputPath, outputPath, lowQualityOptions, progress, ct);
                    if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                        return ApplyRoutePlanOutcome(SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, successfulStrategy: "simplified", errorCategory: initialErrorCategory), routePlan);
                    log.AppendLine($"Result: Failed - {err}");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    log.AppendLine($"Result: Exception - {ex.Message}");
                }
                // Cleanup happens whether the attempt failed, threw, or produced output that was
                // rejected.
                CleanupPartialOutput(outputPath);
            }
            else
            {
                log.AppendLine();
                log.AppendLine("=== Attempt 4: Simplified options (low quality, no images, continue on error) ===");
                log.AppendLine("Result: Skipped (planner routed this failure away from generic document simplification)");
            }

            // ── Attempt 5: Multi-pivot bridge conversion ──
            retryProgress.AdvanceToAttempt(5);
            // The bridge attempt runs whatever the planner decided.
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 5: Bridge conversion via intermediate format ===");
            try
            {
                // The bridge helper receives a converter delegate it can call for each leg. Each
                // call clones and simplifies fresh options and keeps only the success flag,
                // dropping the error text. The format that worked is recorded as the strategy
                // "bridge:<format>".
                var (bridgeSuccess, bridgeFmt) = await ConversionBridge.TryBridgeConversionAsync(
                    inputPath, outputPath, "Document",
                    async (src, dst, token) =>
                    {
                        var bridgeOptions = CloneDocumentOptions(options);
                        SimplifyDocumentOptions(bridgeOptions);
                        return (await DocumentProcessor.ConvertDocumentAsync(src, dst, bridgeOptions, progress, token)).Item1;
                    }, ct);
                // The final output is still validated against the original input, not against any
                // intermediate file.
                if (bridgeSuccess && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                    return ApplyRoutePlanOutcome(SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, successfulStrategy: $"bridge:{bridgeFmt}", errorCategory: initialErrorCategory, usedBridgeConversion: true, bridgeFormat: bridgeFmt), routePlan);
                log.AppendLine($"Result: All bridge routes failed");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            // Also clears output left by a bridge route that failed or was rejected.
            CleanupPartialOutput(outputPath);

            // ── Attempt 6: Pre-repair then simplified ──
            retryProgress.AdvanceToAttempt(6);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 6: Pre-repair input file + simplified options ===");
            // Declared outside the try so the finally block can delete the repaired copy on every
            // exit path.
            string? tempRepaired = null;
            try
            {
                // When TryRepairInputAsync returns null there is nothing more to do and the
                // attempt falls through. Otherwise the repaired copy is converted but validated
                // against the original inputPath.
                tempRepaired = await TryRepairInputAsync(inputPath, log, progress, ct);
                if (tempRepaired != null)
                {
                    var simplifiedOptions = CloneDocumentOptions(options);
                    SimplifyDocumentOptions(simplifiedOptions);
                    var (success, err) = await DocumentProcessor.ConvertDocumentAsync(tempRepaired, outputPath, simplifiedOptions, progress, ct);
                    if (success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                        return ApplyRoutePlanOutcome(SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 7, successfulStrategy: "pre-repair", errorCategory: initialErrorCategory, inputWasRepaired: true), routePlan);
                    // Only a conversion that ran on a repaired copy logs this; a null repair
                    // result logs nothing further here.
                    log.AppendLine($"Result: Conversion of repaired file failed - {err}");
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            finally
            {
                // Runs even when the success return above leaves the method, so the temporary
                // repaired file never outlives the call.
                CleanupTempFile(tempRepaired);
            }
            CleanupPartialOutput(outputPath);

            // Final salvage counts as attempt 7 of 7. It receives the shared log, a converter
            // delegate and a validator delegate, and returns a finished result on success or null
            // when nothing worked.
            var finalSalvage = await TryExhaustiveFinalSalvageAsync(
                inputPath,
                outputPath,
                "Document",
                attemptNumber: 7,
                attemptsTotal: 7,
                initialErrorCategory,
                log,
                async (sourcePath, destinationPath, token) =>
                {
                    // The converter first tries a simplified direct conversion and falls back to
                    // LibreOffice only if that reports failure.
                    var simplifiedOptions = CloneDocumentOptions(options);
                    SimplifyDocumentOptions(simplifiedOptions);
                    var (directSuccess, _) = await DocumentProcessor.ConvertDocumentAsync(
                        sourcePath,
                        destinationPath,
                        simplifiedOptions,
                        progress,
                        token);
                    if (directSuccess)
                        return true;

                    if (!LibreOfficeUtility.IsLibreOfficeInstalled())
                        return false;

                    // Unlike attempt 2, LibreOffice writes straight into the destination's folder.
                    // A bare file name with no folder falls back to the current directory.
                    var loOutputDir = Path.GetDirectoryName(destinationPath);
                    if (string.IsNullOrWhiteSpace(loOutputDir))
                        loOutputDir = Directory.GetCurrentDirectory();

                    var targetExt = Path.GetExtension(destinationPath).TrimStart('.');
                    if (!LibreOfficeUtility.CanConvert(sourcePath, targetExt, out _))
                        return false;

                    var (loSuccess, _) = await LibreOfficeUtility.ConvertAsync(
                        sourcePath,
                        targetExt,
                        loOutputDir,
                        cancellationToken: token);
                    if (!loSuccess)
                        return false;

                    // LibreOffice names its output after the source file. If that differs from
                    // destinationPath it is moved there, replacing any existing file, just as in
                    // attempt 2.
                    var expectedLoOutput = Path.Combine(
                        loOutputDir,
                        Path.GetFileNameWithoutExtension(sourcePath) + "." + targetExt);
                    if (!File.Exists(expectedLoOutput))
                        return false;

                    if (!string.Equals(expectedLoOutput, destinationPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(destinationPath))
                            File.Delete(destinationPath);
                        File.Move(expectedLoOutput, destinationPath);
                    }

                    return true;
                },
                async (candidateOutput, candidateInput, token, candidateLog) =>
                {
                    // The validator forwards the salvage step's token and its own log, so its
                    // checks are recorded with that candidate.
                    return await ValidateOrRepairOutputAsync(candidateOutput, candidateInput, token, candidateLog);
                },
                progress,
                ct);

                // A non-null salvage result is already a finished result and only needs the route
                // plan applied.
                if (finalSalvage != null)
                {
                    return ApplyRoutePlanOutcome(finalSalvage, routePlan);
                }

            // Reached only when every attempt and the salvage step failed; it reports the category
            // of the first failure.
            return ApplyRoutePlanOutcome(FailureResult(log, attemptsTotal: 7, initialErrorCategory, "All retry attempts failed.", inputPath: inputPath, outputPath: outputPath), routePlan);
        }

        // ═══════════════════════════════════════════════════════════
        //  SUBTITLE — up to 5 attempts with optional repair
        // ═══════════════════════════════════════════════════════════
        public static async Task<RetryConversionResult> ConvertSubtitleWithRetryAsync(
            string inputPath,
            string outputPath,
            SubtitleConversionOptions options,
            IProgress<double>? progress = null,
            CancellationToken ct = default)
        {
            // Same per-call execution-state scope as the document path, released on every exit.
            using var retryExecutionState = BeginRetryExecutionStateScope();

            var log = new StringBuilder();

            var initialErrorCategory = ConversionErrorCategory.Unknown;
            var initialErrorText = string.Empty;

            // Here preflight runs before route planning, and its failure is returned as is. The
            // plan's resolved output path is never applied, so every attempt writes to the
            // caller's outputPath.
            var preflightFailure = RunSharedPreflightChecks(inputPath, outputPath, log, attemptsTotal: 5);
            if (preflightFailure != null)
            {
                return preflightFailure;
            }

            // The subtitle plan only records and logs the first failure. No subtitle attempt
            // consults it, and results are returned without ApplyRoutePlanOutcome.
            var routePlan = InitializeRoutePlan(inputPath, outputPath, "Subtitle", log);

            using var retryProgress = BeginRetryProgressSession(progress, attemptsTotal: 5);
            progress = retryProgress.Progress;
            retryProgress.AdvanceToAttempt(1);

            // ── Attempt 1: Original settings ──
            log.AppendLine("=== Attempt 1: Original settings ===");
            try
            {
                // The subtitle processor returns a result object, and its Success flag and
                // ErrorMessage stand in for the document path's tuple.
                var convResult = await SubtitleProcessor.ConvertAsync(inputPath, outputPath, options, progress, ct);
                if (convResult.Success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, successfulStrategy: "original");

                log.AppendLine($"Result: Failed - {convResult.ErrorMessage}");
                // The first failure is recorded from the returned message, with no exception to
                // classify.
                initialErrorText = convResult.ErrorMessage ?? string.Empty;
                initialErrorCategory = ConversionErrorClassifier.Classify(null, convResult.ErrorMessage);
                routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, initialErrorText, log);

                // Module recovery hook
                if (await TryRecoverMissingToolAsync(null, log, ct, convResult.ErrorMessage))
                {
                    // Clears the failed output, then retries once with the unchanged options; a
                    // second failure is only logged.
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool/module recovery: Original settings ===");
                    try
                    {
                        var convResult2 = await SubtitleProcessor.ConvertAsync(inputPath, outputPath, options, progress, ct);
                        if (convResult2.Success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                            return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, successfulStrategy: "tool-recovery", errorCategory: initialErrorCategory, toolRecovered: true);
                        log.AppendLine($"Result: Failed after recovery - {convResult2.ErrorMessage}");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex2)
                    {
                        log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // The exception path classifies the exception object and passes it to the recovery
                // hook.
                log.AppendLine($"Result: Exception - {ex.Message}");
                initialErrorText = ex.Message ?? string.Empty;
                initialErrorCategory = ConversionErrorClassifier.Classify(ex, null);
                routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, initialErrorText, log);

                if (await TryRecoverMissingToolAsync(ex, log, ct))
                {
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool recovery: Original settings ===");
                    try
                    {
                        var convResult = await SubtitleProcessor.ConvertAsync(inputPath, outputPath, options, progress, ct);
                        if (convResult.Success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                            return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, successfulStrategy: "tool-recovery", errorCategory: initialErrorCategory, toolRecovered: true);
                        log.AppendLine($"Result: Failed after recovery - {convResult.ErrorMessage}");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex2)
                    {
                        log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                    }
                }
            }

            // Removes whatever attempt 1 or its recovery retry left before the abort checks.
            CleanupPartialOutput(outputPath);

            // A tool that is present but blocked from running stops the ladder first. The result
            // uses the ToolBlocked category and reason code "tool_blocked" in place of the
            // classified category, and the message comes from the detector.
            if (TryDetectBlockedToolFailure(initialErrorText, log, out var blockedExceptionMessage))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine("A required tool is present but blocked from running; aborting automatic retries.");

                return FailureResult(
                    log,
                    attemptsTotal: 5,
                    ConversionErrorCategory.ToolBlocked,
                    blockedExceptionMessage,
                    reasonCode: "tool_blocked");
            }

            // Other error categories the classifier flags as hopeless also stop the ladder, with a
            // message built from both the category and the original error text.
            if (ShouldAbortRetries(initialErrorCategory, initialErrorText))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine($"Initial error classified as {initialErrorCategory}; aborting automatic retries.");

                return FailureResult(
                    log,
                    attemptsTotal: 5,
                    initialErrorCategory,
                    BuildAbortErrorMessage(initialErrorCategory, initialErrorText));
            }

            // ── Attempt 2: Force UTF-8 encoding ──
            retryProgress.AdvanceToAttempt(2);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 2: Force UTF-8 encoding, strip formatting ===");
            try
            {
                // A clone gets UTF-8 output and stripped formatting; the caller's options are left
                // untouched.
                var utf8Options = CloneSubtitleOptions(options);
                utf8Options.OutputEncoding = "utf-8";
                utf8Options.StripFormatting = true;

                var convResult = await SubtitleProcessor.ConvertAsync(inputPath, outputPath, utf8Options, progress, ct);
                if (convResult.Success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, successfulStrategy: "utf8-strip-formatting", errorCategory: initialErrorCategory);
                log.AppendLine($"Result: Failed - {convResult.ErrorMessage}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            // Clears failed or rejected output before the bridge attempt.
            CleanupPartialOutput(outputPath);

            // ── Attempt 3: Multi-pivot bridge conversion ──
            retryProgress.AdvanceToAttempt(3);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 3: Bridge conversion via intermediate format ===");
            try
            {
                // Each bridge leg converts with a fresh clone that has the same UTF-8 and
                // strip-formatting settings as attempt 2, and only the leg's success flag is
                // returned.
                var (bridgeSuccess, bridgeFmt) = await ConversionBridge.TryBridgeConversionAsync(
                    inputPath, outputPath, "Subtitle",
                    async (src, dst, token) =>
                    {
                        var bridgeOptions = CloneSubtitleOptions(options);
                        bridgeOptions.OutputEncoding = "utf-8";
                        bridgeOptions.StripFormatting = true;
                        return (await SubtitleProcessor.ConvertAsync(src, dst, bridgeOptions, progress, token)).Success;
                    }, ct);
                // The bridge output is validated against the original input; the chosen format is
                // kept in the strategy name and the result.
                if (bridgeSuccess && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, successfulStrategy: $"bridge:{bridgeFmt}", errorCategory: initialErrorCategory, usedBridgeConversion: true, bridgeFormat: bridgeFmt);
                log.AppendLine("Result: All bridge routes failed");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            CleanupPartialOutput(outputPath);

            // ── Attempt 4: Pre-repair then retry ──
            retryProgress.AdvanceToAttempt(4);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine("=== Attempt 4: Pre-repair input file + retry ===");
            // Declared outside the try so the finally block can always delete the repaired copy.
            string? tempRepaired = null;
            try
            {
                // A null repair result skips conversion for this attempt. A repaired copy is
                // converted with the attempt 2 settings and validated against the original input.
                tempRepaired = await TryRepairInputAsync(inputPath, log, progress, ct);
                if (tempRepaired != null)
                {
                    var utf8Options = CloneSubtitleOptions(options);
                    utf8Options.OutputEncoding = "utf-8";
                    utf8Options.StripFormatting = true;

                    var convResult = await SubtitleProcessor.ConvertAsync(tempRepaired, outputPath, utf8Options, progress, ct);
                    if (convResult.Success && await ValidateOrRepairOutputAsync(outputPath, inputPath))
                        return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 5, successfulStrategy: "pre-repair", errorCategory: initialErrorCategory, inputWasRepaired: true);
                    log.AppendLine($"Result: Conversion of repaired file failed - {convResult.ErrorMessage}");
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log.AppendLine($"Result: Exception - {ex.Message}");
            }
            finally
            {
                // Deletes the repaired copy on every path, including the success return.
                CleanupTempFile(tempRepaired);
            }
            CleanupPartialOutput(outputPath);

            // Final salvage counts as attempt 5 of 5. Its converter uses the most aggressive
            // settings: UTF-8, stripped formatting, normalized timings, merged overlaps and
            // removed hearing-impaired text. Unlike the document path, it has no LibreOffice
            // fallback.
            var finalSalvage = await TryExhaustiveFinalSalvageAsync(
                inputPath,
                outputPath,
                "Subtitle",
                attemptNumber: 5,
                attemptsTotal: 5,
                initialErrorCategory,
                log,
                async (sourcePath, destinationPath, token) =>
                {
                    var finalSalvageOptions = CloneSubtitleOptions(options);
                    finalSalvageOptions.OutputEncoding = "utf-8";
                    finalSalvageOptions.StripFormatting = true;
                    finalSalvageOptions.NormalizeTimings = true;
                    finalSalvageOptions.MergeOverlapping = true;
                    finalSalvageOptions.RemoveHearingImpairedText = true;

                    var result = await SubtitleProcessor.ConvertAsync(sourcePath, destinationPath, finalSalvageOptions, progress, token);
                    return result.Success;
                },
                async (candidateOutput, candidateInput, token, candidateLog) =>
                {
                    return await ValidateOrRepairOutputAsync(candidateOutput, candidateInput, token, candidateLog);
                },
                progress,
                ct);

            // Salvage results are returned directly, like every other subtitle result.
            if (finalSalvage != null)
            {
                return finalSalvage;
            }

            // Reached only when every subtitle attempt and the salvage step failed; it reports the
            // category of the first failure.
            return FailureResult(log, attemptsTotal: 5, initialErrorCategory, "All retry attempts failed.", inputPath: inputPath, outputPath: outputPath);
        }
    }
}
