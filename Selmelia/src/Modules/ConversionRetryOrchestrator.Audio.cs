/*
 * Converts one audio file by working down a ladder of recovery attempts and returns as soon as one
 * produces output that both the processor and ValidateOrRepairOutputAsync accept. It first makes
 * sure the bundled FFmpeg is extracted and runs the shared preflight checks. It then builds a
 * route plan, runs the original settings (with one re-run if a missing tool is recovered), and may
 * stop early on a blocked tool or an abort-worthy error. Otherwise it tries an optional priority
 * decoder salvage, attempts 2 to 6, and an exhaustive final salvage. One shared log, the first
 * failure's text and category, and the route plan carry state from attempt to attempt, and most
 * failed attempts delete partial output before the next one starts.
 */
using LogModule = Selmelia.Utilities.LogUtilities;
using System;
using System.Runtime.Versioning;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Buffers.Binary;
using Selmelia.Utilities;
using Selmelia.Views;
using Microsoft.Win32;

namespace Selmelia.Modules
{
    public static partial class ConversionRetryOrchestrator
    {
        /// <summary>
        /// The result is whatever the first successful step returns. A preflight, abort or
        /// final-salvage result is returned as-is, and the last line is reached only when every
        /// route has failed. OperationCanceledException is rethrown from every attempt, so
        /// cancellation ends the whole ladder rather than moving on to the next attempt.
        /// </summary>
        public static async Task<RetryConversionResult> ConvertAudioWithRetryAsync(
            string inputPath,
            string outputPath,
            AudioConversionOptions options,
            CancellationToken ct = default,
            IProgress<double>? progress = null)
        {
            // Declared with using var, so the scope is disposed on every exit path: early returns,
            // success returns, cancellation and exceptions.
            using var retryExecutionState = BeginRetryExecutionStateScope();
            // Runs before preflight and before any conversion, because every later step calls into
            // the FFmpeg-backed audio processor.
            await Selmelia.Utilities.ToolExtractionService.EnsureExtractedAsync(Selmelia.Utilities.ToolExtractionService.BundledTool.FFmpeg, ct, "Audio Module");
            var log = new StringBuilder();
            var initialErrorText = string.Empty;
            var initialErrorCategory = ConversionErrorCategory.Unknown;
            // Shared by preflight, the progress session and every result builder. The final
            // salvage is given step totalUserSteps - 1, which is 7 of 8.
            const int totalUserSteps = 8;
            // A non-null result means preflight has already produced the final answer, so no
            // conversion is attempted.
            var sharedPreflightResult = RunSharedPreflightChecks(inputPath, outputPath, log, totalUserSteps);
            if (sharedPreflightResult is not null)
                return sharedPreflightResult;
            // The plan may resolve a different output path than the caller asked for. It is
            // updated after the first failure and read later for the skip decision and the outcome
            // wrapping.
            var routePlan = InitializeRoutePlan(inputPath, outputPath, "Audio", log);
            // The override applies only when all three conditions hold: a resolved path exists, it
            // differs from the requested path ignoring case, and the two extensions also differ. A
            // resolved path that differs only in folder or case leaves options and outputPath
            // untouched.
            if (!string.IsNullOrWhiteSpace(routePlan.ResolvedOutputPath)
                && !string.Equals(routePlan.ResolvedOutputPath, outputPath, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(routePlan.RequestedOutputExtension, routePlan.ResolvedOutputExtension, StringComparison.OrdinalIgnoreCase))
            {
                // Cloned so that setting the override does not change the caller's instance. A
                // null options argument is replaced with defaults here, but only on this branch.
                options = CloneAudioOptions(options ?? new AudioConversionOptions());
                // The requested extension is kept as the format override, while the file itself is
                // written to the resolved path.
                options.OutputFormatOverride = routePlan.RequestedOutputExtension;
                outputPath = routePlan.ResolvedOutputPath;
            }
            // From here on, progress is the session's wrapper, so every processor call and
            // callback below reports through whichever attempt scope is currently open.
            using var retryProgress = BeginRetryProgressSession(progress, totalUserSteps);
            progress = retryProgress.Progress;
            // Holds the most recent failure detail. In attempt 6 it is reused to hold the repaired
            // temporary file path.
            string? err;

            // --- Attempt 1: Original settings ---
            using (retryProgress.BeginAttempt(1))
            {
                log.AppendLine("=== Attempt 1: Original settings ===");
                try
                {
                    var (ok, detail) = await AudioProcessor.ConvertAudioAsync(inputPath, outputPath, options, ct, progress);
                    // The validator gets the default token and a null log, so its own findings do
                    // not go into this method's log.
                    if (ok && await ValidateOrRepairOutputAsync(outputPath, inputPath, default, null))
                    {
                        AppendProcessorSuccessDetail(log, detail);
                        // Only this success and the priority decoder salvage are passed through
                        // ApplyRoutePlanOutcome; later successes return SuccessRepaired directly.
                        return ApplyRoutePlanOutcome(
                            SuccessRepaired(
                                inputPath,
                                outputPath,
                                log,
                                totalUserSteps,
                                InferProcessorSuccessfulStrategy(detail, "original"),
                                null),
                            routePlan);
                    }

                    log.AppendLine($"Result: Failed - {detail}");
                    // The first failure's text and category drive the blocked-tool check, the
                    // abort check, the silent-audio probe, the decoder salvage and the short-path
                    // decision below.
                    initialErrorText = detail ?? string.Empty;
                    initialErrorCategory = ConversionErrorClassifier.Classify(null, detail);
                    // Rebuilds the plan using the classified failure. This can change
                    // AllowGenericSimplificationRetries and FirstFailureBucket, which are read
                    // after attempt 1.
                    routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, detail, log);
                    err = detail;
                    // Recovery is driven by the processor's detail text, since no exception exists
                    // on this path.
                    if (await TryRecoverMissingToolAsync(null, log, ct, detail))
                    {
                        // Removes what the failed run left behind before the same settings are
                        // tried again.
                        CleanupPartialOutput(outputPath);
                        log.AppendLine("=== Retry after tool/module recovery: Original settings ===");
                        try
                        {
                            var (okAfterRecovery, detailAfterRecovery) = await AudioProcessor.ConvertAudioAsync(inputPath, outputPath, options, ct, progress);
                            if (okAfterRecovery && await ValidateOrRepairOutputAsync(outputPath, inputPath, default, null))
                            {
                                AppendProcessorSuccessDetail(log, detailAfterRecovery);
                                // Marked with the "tool-recovery" strategy and the two flags
                                // passed after the category.
                                return SuccessRepaired(inputPath, outputPath, log, totalUserSteps, "tool-recovery", initialErrorCategory, false, true);
                            }

                            log.AppendLine($"Result: Still failed after recovery - {detailAfterRecovery}");
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            log.AppendLine($"Result: Exception after recovery - {ex.Message}");
                        }
                    }

                    // On the processor-failure path err is cleared whatever happened during
                    // recovery. The exception path below keeps its message instead.
                    err = null;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    log.AppendLine($"Result: Exception - {ex.Message}");
                    // Here the category comes from the exception object rather than from detail
                    // text.
                    initialErrorText = ex.Message ?? string.Empty;
                    initialErrorCategory = ConversionErrorClassifier.Classify(ex);
                    err = initialErrorText;
                    // The exception itself is handed to recovery, so it can inspect the thrown
                    // type as well as the message.
                    if (await TryRecoverMissingToolAsync(ex, log, ct))
                    {
                        CleanupPartialOutput(outputPath);
                        log.AppendLine("=== Retry after tool recovery: Original settings ===");
                        try
                        {
                            var (okAfterRecovery, detailAfterRecovery) = await AudioProcessor.ConvertAudioAsync(inputPath, outputPath, options, ct, progress);
                            if (okAfterRecovery && await ValidateOrRepairOutputAsync(outputPath, inputPath, default, null))
                            {
                                AppendProcessorSuccessDetail(log, detailAfterRecovery);
                                return SuccessRepaired(inputPath, outputPath, log, totalUserSteps, "tool-recovery", initialErrorCategory, false, true);
                            }

                            log.AppendLine($"Result: Still failed after tool recovery - {detailAfterRecovery}");
                            err = detailAfterRecovery;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex2)
                        {
                            log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                            err = ex2.Message;
                        }
                    }
                }

                // Runs after any attempt-1 failure, whether it came from a result or an exception,
                // and whether or not recovery was tried.
                CleanupPartialOutput(outputPath);
            }

            // Looks only at the first failure's text; details from a recovery re-run are not
            // checked here.
            if (TryDetectBlockedToolFailure(initialErrorText, log, out var blockedPath))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine("A required tool is present but blocked from running; aborting automatic retries.");
                // The blocked path is used as the error message, and "tool_blocked" is passed as
                // the final argument.
                return FailureResult(log, totalUserSteps, ConversionErrorCategory.ToolBlocked, blockedPath, "tool_blocked");
            }

            // Abort-worthy categories skip every remaining retry, including the final salvage.
            if (ShouldAbortRetries(initialErrorCategory, initialErrorText))
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine($"Initial error classified as {initialErrorCategory}; aborting automatic retries.");
                return FailureResult(
                    log,
                    totalUserSteps,
                    initialErrorCategory,
                    BuildAbortErrorMessage(initialErrorCategory, initialErrorText));
            }

            // Skips only attempts 3 and 4. Attempts 2, 5 and 6 and the final salvage still run,
            // which is why the log names staging, bridge and salvage.
            var skipGenericAudioSimplification = !routePlan.AllowGenericSimplificationRetries;
            if (skipGenericAudioSimplification)
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine($"Planner bucket {routePlan.FirstFailureBucket} indicates generic audio simplification is unlikely to help; prioritizing staging, bridge, and salvage routes.");
            }

            // Inspects the source streams. A true result means the input has video but no audio.
            var shouldTrySilentAudioFallback = await ShouldTrySilentAudioFallbackAsync(inputPath, outputPath, initialErrorText, log, ct);
            if (shouldTrySilentAudioFallback)
            {
                log.AppendLine();
                log.AppendLine("=== Retry Strategy Override ===");
                log.AppendLine("Source media has video but no audio streams; prioritizing generated-silence fallback before other audio retries.");
            }

            // This salvage sits outside the numbered attempts and only runs when the silent-audio
            // route was not chosen and the first error looks like an undecodable codec or tag.
            if (!shouldTrySilentAudioFallback && LooksLikeUndecodableCodecFailure(initialErrorText))
            {
                ct.ThrowIfCancellationRequested();
                log.AppendLine();
                log.AppendLine("=== Priority salvage: forced input audio decoder (undecodable codec/tag) ===");
                try
                {
                    // Validation runs only if the forced-decoder re-encode reports success,
                    // because && short-circuits.
                    if (await TryForcedAudioDecoderReencodeAsync(inputPath, outputPath, log, ct) &&
                        await ValidateOrRepairOutputAsync(outputPath, inputPath, default, null))
                    {
                        return ApplyRoutePlanOutcome(
                            SuccessRepaired(inputPath, outputPath, log, totalUserSteps, "forced-input-decoder", initialErrorCategory),
                            routePlan);
                    }
                    log.AppendLine("Result: Forced input audio decoder salvage did not succeed; continuing with standard retries.");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    log.AppendLine($"Result: Exception - {ex.Message}");
                }

                // Reached after a failed or thrown salvage; a success has already returned.
                CleanupPartialOutput(outputPath);
            }

            // --- Attempt 2: Silent-audio salvage, or short-path staging if the failure looked path-related ---
            using (retryProgress.BeginAttempt(2))
            {
                // Silent-audio salvage takes the attempt-2 slot, so short-path staging is never
                // tried for video-only input.
                if (shouldTrySilentAudioFallback)
                {
                    ct.ThrowIfCancellationRequested();
                    log.AppendLine();
                    log.AppendLine("=== Attempt 2: Silent-audio salvage for video-only input ===");
                    try
                    {
                        // A non-blank return is the name of the strategy that worked and becomes
                        // the result's strategy label; blank or null means it failed.
                        var silentFallbackStrategy = await TryRecoverMissingAudioStreamAsync(inputPath, outputPath, options, log, progress, ct);
                        if (!string.IsNullOrWhiteSpace(silentFallbackStrategy))
                            return SuccessRepaired(inputPath, outputPath, log, totalUserSteps, silentFallbackStrategy, initialErrorCategory);

                        log.AppendLine("Result: Failed - generated silence could not be written as a valid audio output.");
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
                else if (ShouldTryAudioStagedPathRetry(initialErrorText, inputPath, outputPath))
                {
                    ct.ThrowIfCancellationRequested();
                    log.AppendLine();
                    log.AppendLine("=== Attempt 2: Short-path staged retry ===");
                    try
                    {
                        var (okStaged, detailStaged) = await TryConvertAudioViaShortPathAsync(inputPath, outputPath, options, progress, ct);
                        if (okStaged && await ValidateOrRepairOutputAsync(outputPath, inputPath, default, null))
                            return SuccessRepaired(inputPath, outputPath, log, totalUserSteps, "short-path-staging", initialErrorCategory);

                        log.AppendLine($"Result: Failed - {detailStaged}");
                        err = detailStaged;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        log.AppendLine($"Result: Exception - {ex.Message}");
                        err = ex.Message;
                    }

                    CleanupPartialOutput(outputPath);
                }
                else
                {
                    log.AppendLine();
                    log.AppendLine("=== Attempt 2: Short-path staged retry ===");
                    // A skipped attempt still writes its header, so the log always shows the
                    // numbered attempts 2 to 6.
                    log.AppendLine("Result: Skipped (initial failure did not look path-related)");
                }
            }

            // --- Attempt 3: Simplified options ---
            using (retryProgress.BeginAttempt(3))
            {
                if (!skipGenericAudioSimplification)
                {
                    ct.ThrowIfCancellationRequested();
                    log.AppendLine();
                    log.AppendLine("=== Attempt 3: Simplified options (low quality, no effects) ===");
                    try
                    {
                        // Each attempt clones the options again, so simplifications never pile up
                        // on the options later attempts start from.
                        var simplified = CloneAudioOptions(options);
                        SimplifyAudioOptions(simplified);
                        var (ok, detail) = await AudioProcessor.ConvertAudioAsync(inputPath, outputPath, simplified, ct, progress);
                        if (ok && await ValidateOrRepairOutputAsync(outputPath, inputPath, default, null))
                        {
                            AppendProcessorSuccessDetail(log, detail);
                            return SuccessRepaired(inputPath, outputPath, log, totalUserSteps, "simplified", initialErrorCategory);
                        }

                        log.AppendLine($"Result: Failed - {detail}");
                        err = detail;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        log.AppendLine($"Result: Exception - {ex.Message}");
                        err = ex.Message;
                    }

                    CleanupPartialOutput(outputPath);
                }
                else
                {
                    log.AppendLine();
                    log.AppendLine("=== Attempt 3: Simplified options (low quality, no effects) ===");
                    log.AppendLine("Result: Skipped (planner routed this failure toward staged recovery instead of generic simplification)");
                }
            }

            // --- Attempt 4: Strip-and-simplify (no art, no metadata, mono, 44100) ---
            using (retryProgress.BeginAttempt(4))
            {
                if (!skipGenericAudioSimplification)
                {
                    ct.ThrowIfCancellationRequested();
                    log.AppendLine();
                    log.AppendLine("=== Attempt 4: Strip-and-simplify (no artwork/metadata, mono, 44100 Hz) ===");
                    try
                    {
                        var stripped = CloneAudioOptions(options);
                        SimplifyAudioOptions(stripped);
                        // These are standard FFmpeg flags. They generate missing timestamps,
                        // discard corrupt packets, ignore decode errors, drop video streams such
                        // as embedded artwork, and strip all metadata.
                        stripped.ExtraArgs = "-fflags +genpts+discardcorrupt -err_detect ignore_err -vn -map_metadata -1";
                        stripped.Channels = AudioConversionOptions.ChannelMode.Mono;
                        // The sample rate is set as a string. Together with mono this replaces
                        // whatever the simplified options had.
                        stripped.SampleRate = "44100";
                        stripped.EmbedAlbumArt = false;
                        stripped.PreserveMetadata = false;
                        var (ok, detail) = await AudioProcessor.ConvertAudioAsync(inputPath, outputPath, stripped, ct, progress);
                        if (ok && await ValidateOrRepairOutputAsync(outputPath, inputPath, default, null))
                        {
                            AppendProcessorSuccessDetail(log, detail);
                            return SuccessRepaired(inputPath, outputPath, log, totalUserSteps, "strip-and-simplify", initialErrorCategory);
                        }

                        log.AppendLine($"Result: Failed - {detail}");
                        err = detail;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        log.AppendLine($"Result: Exception - {ex.Message}");
                        err = ex.Message;
                    }

                    CleanupPartialOutput(outputPath);
                }
                else
                {
                    log.AppendLine();
                    log.AppendLine("=== Attempt 4: Strip-and-simplify (no artwork/metadata, mono, 44100 Hz) ===");
                    log.AppendLine("Result: Skipped (planner routed this failure toward staged recovery instead of generic simplification)");
                }
            }

            // --- Attempt 5: Bridge conversion via intermediate format ---
            using (retryProgress.BeginAttempt(5))
            {
                ct.ThrowIfCancellationRequested();
                log.AppendLine();
                log.AppendLine("=== Attempt 5: Bridge conversion via intermediate format ===");
                try
                {
                    // The bridge calls this delegate for each hop from src to dst. Each hop uses a
                    // fresh simplified clone and reports only success, so the processor's detail
                    // text is dropped.
                    var (okBridge, detailBridge) = await ConversionBridge.TryBridgeConversionAsync(inputPath, outputPath, "Audio",
                        async (src, dst, token) =>
                        {
                            var bridgeOpts = CloneAudioOptions(options);
                            SimplifyAudioOptions(bridgeOpts);
                            var result = await AudioProcessor.ConvertAudioAsync(src, dst, bridgeOpts, token, progress);
                            return result.success;
                        }, ct);
                    // The bridge's detail is used twice: as the suffix of the "bridge:" strategy
                    // label and as the last argument.
                    if (okBridge && await ValidateOrRepairOutputAsync(outputPath, inputPath, default, null))
                        return SuccessRepaired(inputPath, outputPath, log, totalUserSteps, "bridge:" + detailBridge, initialErrorCategory, false, false, true, detailBridge);
                    log.AppendLine($"Result: All bridge routes failed");
                    // Cleared because no single failure detail represents all the bridge routes.
                    err = null;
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

            // Lowercased so that, for example, ".MID" also matches the MIDI check below.
            var inputExtAudio = Path.GetExtension(inputPath)?.ToLowerInvariant();
            // MIDI inputs skip the attempt-6 repair but still go to the final salvage.
            var isMidi = inputExtAudio is ".mid" or ".midi" or ".kar" or ".rmi";

            // --- Attempt 6: Repair input file, then retry with simplified options ---
            using (retryProgress.BeginAttempt(6))
            {
                ct.ThrowIfCancellationRequested();
                if (isMidi)
                {
                    log.AppendLine();
                    log.AppendLine("=== Attempt 6: Pre-repair skipped (MIDI repair not supported) ===");
                }
                else
                {
                    log.AppendLine();
                    log.AppendLine("=== Attempt 6: Pre-repair input file + simplified options ===");
                    // Reset so the finally block receives only the path returned by this attempt's
                    // repair, not a failure message left over from an earlier attempt.
                    err = null;
                    try
                    {
                        // A non-null return is the path of a repaired copy. Null means there is
                        // nothing to convert, and the attempt falls through to cleanup.
                        err = await TryRepairInputAsync(inputPath, log, progress, ct);
                        if (err is not null)
                        {
                            var minimal = CloneAudioOptions(options);
                            SimplifyAudioOptions(minimal);
                            // Converts the repaired copy, but validation below still compares the
                            // output against the original inputPath.
                            var (ok, detailRepaired) = await AudioProcessor.ConvertAudioAsync(err, outputPath, minimal, ct, progress);
                            if (ok && await ValidateOrRepairOutputAsync(outputPath, inputPath, default, null))
                            {
                                AppendProcessorSuccessDetail(log, detailRepaired);
                                // The inputWasRepaired flag records that the output came from a
                                // repaired copy rather than the original file.
                                return SuccessRepaired(inputPath, outputPath, log, totalUserSteps, "pre-repair", initialErrorCategory, inputWasRepaired: true);
                            }
                            log.AppendLine($"Result: Conversion of repaired file failed - {detailRepaired}");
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
                        // The repaired copy is deleted even on a successful return, because
                        // finally runs before control leaves the method.
                        CleanupTempFile(err);
                    }

                    CleanupPartialOutput(outputPath);
                }
            }

            // The converter delegate repeats attempt 4's strip-and-simplify settings on whatever
            // source and destination the salvage chooses. Unlike the earlier calls, the validator
            // delegate passes the salvage's token and log through.
            var salvageResult = await TryExhaustiveFinalSalvageAsync(
                inputPath,
                outputPath,
                "Audio",
                totalUserSteps - 1,
                totalUserSteps,
                initialErrorCategory,
                log,
                async (src, dst, token) =>
                {
                    var finalSalvageOpts = CloneAudioOptions(options);
                    SimplifyAudioOptions(finalSalvageOpts);
                    finalSalvageOpts.ExtraArgs = "-fflags +genpts+discardcorrupt -err_detect ignore_err -vn -map_metadata -1";
                    finalSalvageOpts.Channels = AudioConversionOptions.ChannelMode.Mono;
                    finalSalvageOpts.SampleRate = "44100";
                    finalSalvageOpts.EmbedAlbumArt = false;
                    finalSalvageOpts.PreserveMetadata = false;
                    var result = await AudioProcessor.ConvertAudioAsync(src, dst, finalSalvageOpts, token, progress);
                    return result.success;
                },
                async (candidateOutput, candidateInput, token, candidateLog) =>
                {
                    return await ValidateOrRepairOutputAsync(candidateOutput, candidateInput, token, candidateLog);
                },
                progress,
                ct);
            // Null means no salvage route succeeded.
            if (salvageResult is not null)
                return salvageResult;

            // The generic failure names the original input and output paths, and uses the category
            // recorded from the first failure.
            return FailureResult(log, totalUserSteps, initialErrorCategory, "All retry attempts failed.", null, inputPath, outputPath);
        }
    }
}
