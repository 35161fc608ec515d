/*
 * Runs a video conversion through a fixed chain of up to nine attempts and returns the first
 * result whose output passes validation, or a failure result carrying the shared log. Each attempt
 * starts from the caller's options and alters a clone, and partial output is deleted before the
 * next route runs. Attempt 1's error is classified once, and that category, the route plan and a
 * silent-audio check decide which later attempts run or are skipped. Two AsyncLocal scopes hold
 * the current state for the run: a per-run repair/failure memory and a progress session that maps
 * each attempt's 0–100 progress into one rising 0–100 bar. Cancellation is rethrown at every step,
 * while any other exception only ends the current attempt.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Utilities;

namespace Selmelia.Modules;

public static partial class ConversionRetryOrchestrator
{
    /// <summary>
    /// The caller gets only an IDisposable, so all it can do is dispose it; the constructor already
    /// made the new state current for this async flow.
    /// </summary>
    private static IDisposable BeginRetryExecutionStateScope()
    {
        return new RetryExecutionState();
    }

    /// <summary>
    /// The session makes itself current when it is built. The caller must dispose it, which
    /// restores whichever session was current before.
    /// </summary>
    private static RetryProgressSession BeginRetryProgressSession(IProgress<double>? progress, int attemptsTotal)
    {
        return new(progress, attemptsTotal);
    }

    /// <summary>
    /// AsyncLocal gives each async flow its own current value, so two conversions running at the
    /// same time do not share retry memory. A nested run stacks on top of the outer one through the
    /// _previous links.
    /// </summary>
    private static readonly AsyncLocal<RetryExecutionState?> CurrentRetryExecutionState = new();
    /// <summary>
    /// This works the same way as the retry state above: the innermost live progress session is
    /// current for the flow that created it.
    /// </summary>
    private static readonly AsyncLocal<RetryProgressSession?> CurrentRetryProgressSession = new();

    /// <summary>
    /// Per-run memory of repair artifacts and failures, so a retry chain does not loop on the same
    /// file; current for the flow that created it until disposed.
    /// </summary>
    private sealed class RetryExecutionState : IDisposable
    {
        /// <summary>
        /// This is the state that was current when this one was built. Dispose restores it, so
        /// nested runs unwind like a stack.
        /// </summary>
        private readonly RetryExecutionState? _previous;
        /// <summary>
        /// Ordinal comparison means two paths that differ only in letter case count as different
        /// entries.
        /// </summary>
        public HashSet<string> SeenRepairArtifacts { get; } = new(StringComparer.Ordinal);
        public HashSet<string> SeenArtifactFailures { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The constructor pushes: it saves the outer state, then makes this instance current for
        /// the rest of the async flow.
        /// </summary>
        public RetryExecutionState()
        {
            _previous = CurrentRetryExecutionState.Value;
            CurrentRetryExecutionState.Value = this;
        }

        /// <summary>
        /// Restore happens only while this instance is still current. A scope disposed out of order
        /// leaves the current value unchanged instead of overwriting a newer scope.
        /// </summary>
        public void Dispose()
        {
            if (CurrentRetryExecutionState.Value == this)
                CurrentRetryExecutionState.Value = _previous;
        }
    }

    /// <summary>
    /// Maps each attempt's own 0-100 progress into its slice of the whole retry chain, so the
    /// caller sees one rising bar across all attempts.
    /// </summary>
    private sealed class RetryProgressSession : IDisposable
    {
        /// <summary>
        /// This is the caller's real progress sink and may be null. In that case the session still
        /// tracks its numbers but reports nowhere.
        /// </summary>
        private readonly IProgress<double>? _outer;
        /// <summary>
        /// This is the number of equal slices the 0–100 range is split into. For example, with 9
        /// slices each attempt covers about 11.11 points.
        /// </summary>
        private readonly int _attemptsTotal;
        private readonly RetryProgressSession? _previous;
        /// <summary>
        /// The lock guards _attempt, _lastReported and _completed, because progress callbacks can
        /// arrive from other threads while attempts advance.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// _attempt starts at 1, so progress reported before any BeginAttempt call maps into the
        /// first slice, 0 to 11.11 when the total is 9.
        /// </summary>
        private int _attempt = 1;
        private double _lastReported;
        /// <summary>
        /// Once set, no further per-attempt reports reach the outer sink.
        /// </summary>
        private bool _completed;

        public RetryProgressSession(IProgress<double>? progress, int attemptsTotal)
        {
            _outer = progress;
            // Clamping to at least 1 keeps the division in ReportAttemptPercent from dividing by
            // zero. A total of 0 or a negative total behaves as a single slice.
            _attemptsTotal = Math.Max(1, attemptsTotal);
            // Progress is the wrapper that attempts report into. The orchestrator hands it to
            // VideoProcessor in place of the caller's sink.
            Progress = new SliceProgress(this);
            _previous = CurrentRetryProgressSession.Value;
            CurrentRetryProgressSession.Value = this;
        }

        public IProgress<double> Progress { get; }

        /// <summary>
        /// This moves to the start of a later slice and reports that slice's 0 point. For example,
        /// attempt 3 of 9 reports 22.22.
        /// </summary>
        public void AdvanceToAttempt(int attemptNumber)
        {
            lock (_gate)
            {
                // The attempt number only ever moves forward. Equal or lower numbers are ignored,
                // and numbers past the total are capped, so 12 with a total of 9 becomes 9.
                if (attemptNumber > _attempt)
                    _attempt = Math.Min(attemptNumber, _attemptsTotal);
            }
            // The 0 point is reported after the lock is released. It is still dropped if the bar
            // is already past it.
            ReportAttemptPercent(0);
        }

        /// <summary>
        /// The returned scope reports 100 for this attempt when disposed. That fills the slice even
        /// when the attempt is skipped or fails early.
        /// </summary>
        public IDisposable BeginAttempt(int attemptNumber)
        {
            AdvanceToAttempt(attemptNumber);
            return new AttemptScope(this);
        }

        /// <summary>
        /// Complete pins the bar at 100 and stops all later reports. It runs at most once, because
        /// a second call sees _completed and returns.
        /// </summary>
        public void Complete()
        {
            lock (_gate)
            {
                if (_completed) return;
                _completed = true;
                _lastReported = 100;
            }
            // The outer sink is called outside the lock, so the caller's handler never runs while
            // _gate is held.
            _outer?.Report(100);
        }

        public void Dispose()
        {
            // As with the retry state, only the current session restores its predecessor. A
            // session disposed out of order leaves a newer one in place.
            if (CurrentRetryProgressSession.Value == this)
                CurrentRetryProgressSession.Value = _previous;
        }

        /// <summary>
        /// This is the shared mapping used by the slice reporter, AdvanceToAttempt and the attempt
        /// scopes. It turns an attempt-local percentage into a chain-wide one.
        /// </summary>
        private void ReportAttemptPercent(double percent)
        {
            double overall;
            lock (_gate)
            {
                if (_completed) return;
                // NaN is treated as 0, and values outside the range are clamped. For example, 150
                // counts as 100 and -5 counts as 0.
                double clamped = Math.Clamp(double.IsNaN(percent) ? 0 : percent, 0, 100);
                // The overall value is computed as (attempt - 1 + percent / 100) / total × 100.
                // For example, attempt 3 of 9 at 50% gives (2 + 0.5) / 9 × 100 ≈ 27.78.
                overall = ((_attempt - 1) + clamped / 100.0) / _attemptsTotal * 100.0;
                // Never move the bar backwards when a later attempt restarts at 0.
                if (overall < _lastReported) return;
                // Only values that pass the no-backwards check become the new floor, so the
                // reported sequence never decreases.
                _lastReported = overall;
            }
            _outer?.Report(overall);
        }

        /// <summary>
        /// This adapter lets VideoProcessor report plain 0–100 values, and the session rescales
        /// them into the current slice.
        /// </summary>
        private sealed class SliceProgress : IProgress<double>
        {
            private readonly RetryProgressSession _session;
            public SliceProgress(RetryProgressSession session) => _session = session;
            public void Report(double value) => _session.ReportAttemptPercent(value);
        }

        /// <summary>
        /// Disposing the scope reports 100 for the current attempt. With a total of 9, the end of
        /// attempt 1 reports 11.11.
        /// </summary>
        private sealed class AttemptScope : IDisposable
        {
            private readonly RetryProgressSession _session;
            public AttemptScope(RetryProgressSession session) => _session = session;
            public void Dispose() => _session.ReportAttemptPercent(100);
        }
    }

    /// <summary>
    /// The method returns at the first validated success. Every failure path ends in FailureResult,
    /// and OperationCanceledException propagates out of every attempt.
    /// </summary>
    public static async Task<RetryConversionResult> ConvertVideoWithRetryAsync(
        string inputPath,
        string outputPath,
        VideoConversionOptions options,
        CancellationToken ct = default,
        IProgress<double>? progress = null)
    {
        // The using declaration keeps the retry memory current until the method exits, including
        // each early return, and then restores any outer state.
        using var _retryExecutionState = BeginRetryExecutionStateScope();
        // The bundled FFmpeg is extracted before any check or attempt runs, so every route below
        // can find it.
        await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.FFmpeg, ct);
        // One log collects every attempt's notes and is passed into whichever success or failure
        // result ends the run.
        var log = new StringBuilder();
        // These defaults hold only until attempt 1 fails. Both failure paths overwrite them, and
        // later skip and abort decisions read them.
        var initialErrorCategory = ConversionErrorCategory.Unknown;
        var initialRetryStrategy = RetryStrategy.ProgressiveSimplification;
        var initialErrorText = string.Empty;

        // ================================================================
        // SHARED PRE-FLIGHT CHECKS (fast-fail for fundamental issues)
        // ================================================================
        var preflight = RunSharedPreflightChecks(inputPath, outputPath, log, attemptsTotal: 9);
        // A non-null preflight result is returned at once. This happens before the progress
        // session exists, so a fast-fail reports no progress.
        if (preflight != null) return preflight;

        // ================================================================
        // ATTEMPT 1: Original settings (existing behavior, with enhanced logging)
        // ================================================================
        var routePlan = InitializeRoutePlan(inputPath, outputPath, "Video", log);

        // The session splits the bar into 9 slices, one per numbered attempt. Replacing progress
        // means every later ConvertAsync call reports into the current slice instead of the
        // caller's raw 0–100.
        using var retryProgress = BeginRetryProgressSession(progress, attemptsTotal: 9);
        progress = retryProgress.Progress;

        // Each numbered attempt runs inside its own BeginAttempt scope. Leaving the block, by
        // return, exception or fall-through, fills that attempt's slice.
        using (retryProgress.BeginAttempt(1))
        {
            log.AppendLine("=== Attempt 1: Original settings ===");
            try
            {
                // A conversion counts as a success only when the processor returns true and the
                // output then passes OutputIsValidForVideoAsync. A true return with an invalid
                // file is treated as a failure.
                var result = await VideoProcessor.ConvertAsync(inputPath, outputPath, options, ct, progress);
                if (result)
                    result = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                if (result)
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9, successfulStrategy: "original");
                log.AppendLine("Result: Failed (returned false)");
                initialErrorText = "processor returned false";
                // A false return has no exception, so the classifier gets null and a fixed text.
                // The category and the recommended strategy both come from that text alone.
                initialErrorCategory = ConversionErrorClassifier.Classify(null, "processor returned false");
                initialRetryStrategy = ConversionErrorClassifier.GetRecommendedStrategy(initialErrorCategory);
                // The route plan is refined with the first failure. Its bucket and flags later
                // decide whether generic simplification retries run.
                routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, "processor returned false", log);

                // The result variable is reused here as a "tool missing" flag. An empty FFmpeg
                // path, or a lookup that throws, counts as missing.
                try { result = string.IsNullOrEmpty(VideoProcessor.FindFFmpegPath()); }
                catch { result = true; }
                // Recovery is attempted only when FFmpeg looks missing. A successful recovery gets
                // one rerun with the original options.
                if (result && await TryRecoverMissingToolAsync(null, log, ct, "ffmpeg not found"))
                {
                    // Any partial file from the failed run is removed before the rerun writes to
                    // the same path.
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool/module recovery: Original settings ===");
                    try
                    {
                        // The rerun uses the same slice progress as attempt 1. The no-backwards
                        // rule hides any restart below the value already reported.
                        result = await VideoProcessor.ConvertAsync(inputPath, outputPath, options, ct, progress);
                        if (result)
                            result = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                        if (result)
                            return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9,
                                successfulStrategy: "tool-recovery",
                                errorCategory: initialErrorCategory,
                                toolRecovered: true);
                        log.AppendLine("Result: Still failed after recovery");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex2)
                    {
                        log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // This catch must come before the general Exception catch, which would otherwise
                // swallow cancellation and continue retrying.
                throw; // Don't catch cancellation
            }
            catch (Exception ex)
            {
                // The message is kept as the initial error text. Later checks for blocked tools,
                // abort rules, silent audio and undecodable codecs all read it.
                var errorMsg = ex.Message ?? string.Empty;
                initialErrorText = errorMsg;
                log.AppendLine($"Result: Exception - {errorMsg}");
                initialErrorCategory = ConversionErrorClassifier.Classify(ex, null);
                initialRetryStrategy = ConversionErrorClassifier.GetRecommendedStrategy(initialErrorCategory);
                // The classification is logged only when it adds something, meaning a known
                // category with a strategy other than the default ProgressiveSimplification.
                if (initialErrorCategory != ConversionErrorCategory.Unknown && initialRetryStrategy != RetryStrategy.ProgressiveSimplification)
                    log.AppendLine($"Classification: {initialErrorCategory} -> {initialRetryStrategy}");

                // Here the plan is refined from the exception message, not the fixed text used on
                // the false-return path.
                routePlan = UpdateRoutePlanAfterFirstFailure(routePlan, initialErrorCategory, ex.Message, log);

                // Check if this was a missing tool
                if (await TryRecoverMissingToolAsync(ex, log, ct))
                {
                    // The recovery rerun below follows the same sequence as in the false-return
                    // path: clean up, convert with original options, then validate.
                    CleanupPartialOutput(outputPath);
                    log.AppendLine("=== Retry after tool recovery: Original settings ===");
                    try
                    {
                        var result = await VideoProcessor.ConvertAsync(inputPath, outputPath, options, ct, progress);
                        if (result)
                            result = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                        if (result)
                            return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9,
                                successfulStrategy: "tool-recovery",
                                errorCategory: initialErrorCategory,
                                toolRecovered: true);
                        log.AppendLine("Result: Still failed after tool recovery");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex2)
                    {
                        log.AppendLine($"Result: Exception after recovery - {ex2.Message}");
                    }
                }
            }
            // This runs after either failure path. Success paths have already returned, so only
            // failed output is deleted here.
            CleanupPartialOutput(outputPath);
        }

        // ================================================================
        // NORMALIZE FALLBACK: Equivalent same-family validated copy
        // ================================================================
        if (routePlan.EquivalentFormatFamily)
        {
            // This fallback runs only when the route plan says input and output are the same
            // format family. It tries copying the input to the output and keeps the copy only if
            // it validates. The validator lambda ignores the token it is given.
            log.AppendLine();
            log.AppendLine("=== Normalize fallback: validated same-format copy ===");
            var (copied, copyError) = await TryCopyInputAsValidatedOutputAsync(
                inputPath,
                outputPath,
                log,
                ct,
                async (candidateOutput, candidateInput, token, candidateLog) =>
                {
                    return await OutputIsValidForVideoAsync(candidateOutput, candidateInput, candidateLog);
                });

            // A successful copy is reported with the attempt 1 category, so the result still
            // records why conversion failed.
            if (copied)
                return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9,
                    successfulStrategy: "same-format-validated-copy",
                    errorCategory: initialErrorCategory);

            log.AppendLine($"Normalize fallback failed - {copyError}");
            // The failed copy is removed so it cannot be mistaken for output by later attempts.
            CleanupPartialOutput(outputPath);
        }

        // The blocked-tool check comes before the general abort rule, so a tool that exists but
        // cannot run gets its own category and reason code. Its detected path becomes the final
        // error.
        if (TryDetectBlockedToolFailure(initialErrorText, log, out var blockedPath))
        {
            log.AppendLine();
            log.AppendLine("=== Retry Strategy Override ===");
            log.AppendLine("A required tool is present but blocked from running; aborting automatic retries.");
            return FailureResult(log, attemptsTotal: 9,
                errorCategory: ConversionErrorCategory.ToolBlocked,
                finalError: blockedPath,
                reasonCode: "tool_blocked");
        }

        // Some categories make further retries pointless. The run then ends with a message built
        // from the category and the original error text, without touching attempts 2–9.
        if (ShouldAbortRetries(initialErrorCategory, initialErrorText))
        {
            log.AppendLine();
            log.AppendLine("=== Retry Strategy Override ===");
            log.AppendLine($"Initial error classified as {initialErrorCategory}; aborting automatic retries.");
            return FailureResult(log, attemptsTotal: 9,
                errorCategory: initialErrorCategory,
                finalError: BuildAbortErrorMessage(initialErrorCategory, initialErrorText));
        }

        // This only logs the planner's decision. Its effect comes through skipStandardRetries just
        // below.
        if (!routePlan.AllowGenericSimplificationRetries)
        {
            log.AppendLine();
            log.AppendLine("=== Retry Strategy Override ===");
            log.AppendLine($"Planner bucket {routePlan.FirstFailureBucket} indicates generic audio simplification is unlikely to help; prioritizing staging, bridge, and salvage routes.");
        }

        // Attempts 2 and 3 are skipped when the classifier recommends AlternateCodecThenBridge or
        // SkipToBridge, or when the plan forbids generic retries. Attempt 4 is skipped only for
        // SkipToBridge. For example, AlternateCodecThenBridge skips attempts 2 and 3 but still
        // runs attempt 4.
        bool skipStandardRetries =
            initialRetryStrategy is RetryStrategy.AlternateCodecThenBridge or RetryStrategy.SkipToBridge ||
            !routePlan.AllowGenericSimplificationRetries;
        bool skipAlternateCodec = initialRetryStrategy == RetryStrategy.SkipToBridge;
        if (skipStandardRetries)
        {
            log.AppendLine();
            log.AppendLine("=== Retry Strategy Override ===");
            log.AppendLine($"Initial error classified as {initialErrorCategory}; skipping generic video retries that are unlikely to help.");
        }

        // The result of this check replaces attempt 2's normal content. It is computed before the
        // priority salvage, so the override note appears in the log first.
        bool shouldTrySilentAudioFallback = await ShouldTrySilentAudioFallbackAsync(
            inputPath, outputPath, initialErrorText, log, ct);
        if (shouldTrySilentAudioFallback)
        {
            log.AppendLine();
            log.AppendLine("=== Retry Strategy Override ===");
            log.AppendLine("Target output is audio, but the source has no audio streams; prioritizing generated-silence fallback.");
        }

        // ================================================================
        // PRIORITY SALVAGE: undecodable codec / FourCC (e.g. MP4V)
        // Try a forced input decoder as early as possible in the retry chain.
        // ================================================================
        if (LooksLikeUndecodableCodecFailure(initialErrorText))
        {
            // Priority salvage runs only when the error text looks like an undecodable codec and
            // the input extension is a video container. It sits outside any attempt scope and
            // passes no progress sink.
            var inputExtProbe = Path.GetExtension(inputPath)?.ToLowerInvariant();
            if (IsVideoContainerExtension(inputExtProbe))
            {
                // The cancellation check comes before any log line, so a cancelled run adds
                // nothing for this step.
                ct.ThrowIfCancellationRequested();

                log.AppendLine();
                log.AppendLine("=== Priority salvage: forced input decoder (undecodable codec/FourCC) ===");
                try
                {
                    // For an audio-only target, the forced-decoder re-encode is told to handle
                    // only the audio side.
                    bool audioSideOnly = IsAudioOnlyOutputFormat(outputPath);
                    bool salvaged = await TryForcedDecoderReencodeAsync(
                        inputPath, outputPath, audioSideOnly, log, ct);
                    // Even a reported success must pass output validation against the original
                    // input before it is returned.
                    if (salvaged)
                        salvaged = await OutputIsValidForVideoAsync(outputPath, inputPath, log);

                    if (salvaged)
                        return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9,
                            successfulStrategy: "forced-input-decoder",
                            errorCategory: initialErrorCategory);

                    log.AppendLine("Result: Forced input decoder salvage did not succeed; continuing with standard retries.");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
                // Cleanup runs after the try block, so partial output is removed whether the
                // salvage returned false or threw.
                CleanupPartialOutput(outputPath);
            }
        }

        // ================================================================
        // ATTEMPT 2: Silent-audio salvage or error-tolerant flags
        // ================================================================
        using (retryProgress.BeginAttempt(2))
        {
            // Silent-audio salvage takes priority over error-tolerant flags. It runs even when
            // skipStandardRetries is set, because this branch is checked first.
            if (shouldTrySilentAudioFallback)
            {
                ct.ThrowIfCancellationRequested();

                log.AppendLine();
                log.AppendLine("=== Attempt 2: Silent-audio salvage for video-only input ===");
                try
                {
                    // No conversion options are passed, so the helper chooses its own settings for
                    // writing generated silence.
                    var silentStrategy = await TryRecoverMissingAudioStreamAsync(
                        inputPath, outputPath, options: null, log, progress, ct);

                    // Success needs both a non-blank strategy name and a valid output. The
                    // returned name becomes the result's successful strategy.
                    if (!string.IsNullOrWhiteSpace(silentStrategy) && await OutputIsValidForVideoAsync(outputPath, inputPath, log))
                    {
                        return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9,
                            successfulStrategy: silentStrategy,
                            errorCategory: initialErrorCategory);
                    }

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
            else if (!skipStandardRetries)
            {
                // Error-tolerant mode is the only change from the caller's options in this
                // attempt.
                ct.ThrowIfCancellationRequested();

                log.AppendLine();
                log.AppendLine("=== Attempt 2: Error-tolerant flags ===");
                try
                {
                    // Each attempt clones the caller's options, so changes made here never leak
                    // into later attempts or back to the caller.
                    var opts2 = CloneVideoOptions(options);
                    opts2.ErrorTolerantMode = true;
                    var result = await VideoProcessor.ConvertAsync(inputPath, outputPath, opts2, ct, progress);
                    if (result)
                        result = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                    if (result)
                        return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9, successfulStrategy: "error-tolerant", errorCategory: initialErrorCategory);
                    log.AppendLine("Result: Failed (returned false)");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
                CleanupPartialOutput(outputPath);
            }
            else
            {
                // Skipped attempts still write their header and a reason, so the log always lists
                // attempts 2 to 8 in order.
                log.AppendLine();
                log.AppendLine("=== Attempt 2: Error-tolerant flags ===");
                log.AppendLine("Result: Skipped (initial error indicates a codec/container compatibility problem)");
            }
        }

        // ================================================================
        // ATTEMPT 3: Simplified options (no HW accel, low quality, no filters)
        // ================================================================
        using (retryProgress.BeginAttempt(3))
        {
            // Attempt 3 is gated by the same flag as attempt 2 but not by the silent-audio choice,
            // so it runs after a failed silent-audio salvage.
            if (!skipStandardRetries)
            {
                ct.ThrowIfCancellationRequested();

                log.AppendLine();
                log.AppendLine("=== Attempt 3: Simplified options (no HW accel, low quality, no filters) ===");
                try
                {
                    var opts3 = CloneVideoOptions(options);
                    // The simplification removes hardware acceleration, lowers quality and drops
                    // filters, per the header above. Attempts 4 to 7 build on it too.
                    SimplifyVideoOptions(opts3);
                    var result = await VideoProcessor.ConvertAsync(inputPath, outputPath, opts3, ct, progress);
                    if (result)
                        result = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                    if (result)
                        return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9, successfulStrategy: "simplified", errorCategory: initialErrorCategory);
                    log.AppendLine("Result: Failed (returned false)");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
                CleanupPartialOutput(outputPath);
            }
            else
            {
                log.AppendLine();
                log.AppendLine("=== Attempt 3: Simplified options (no HW accel, low quality, no filters) ===");
                log.AppendLine("Result: Skipped (initial error indicates a codec/container compatibility problem)");
            }
        }

        // ================================================================
        // ATTEMPT 4: Alternate codec fallback (if one was specified)
        // ================================================================
        using (retryProgress.BeginAttempt(4))
        {
            // Only the SkipToBridge strategy skips this attempt. The generic-retry flags have no
            // effect here.
            if (!skipAlternateCodec)
            {
                ct.ThrowIfCancellationRequested();

                log.AppendLine();
                log.AppendLine("=== Attempt 4: Alternate codec fallback ===");
                try
                {
                    // A null alternate means there is no fallback for the requested codec. The
                    // attempt is then logged as skipped without converting.
                    var altCodec = GetAlternateVideoCodec(options.VideoCodec);
                    if (altCodec != null)
                    {
                        var opts4 = CloneVideoOptions(options);
                        // The alternate codec is applied on top of simplified options, so a
                        // failure here does not rule out the alternate codec as such.
                        SimplifyVideoOptions(opts4);
                        opts4.VideoCodec = altCodec;
                        log.AppendLine($"Trying alternate codec: {altCodec}");

                        var result = await VideoProcessor.ConvertAsync(inputPath, outputPath, opts4, ct, progress);
                        if (result)
                            result = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                        if (result)
                            return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9, successfulStrategy: $"alternate-codec:{altCodec}", errorCategory: initialErrorCategory);
                        log.AppendLine("Result: Alternate codec failed");
                    }
                    else
                    {
                        log.AppendLine("Result: Skipped (no alternate codec available)");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
                CleanupPartialOutput(outputPath);
            }
            else
            {
                log.AppendLine();
                log.AppendLine("=== Attempt 4: Alternate codec fallback ===");
                log.AppendLine("Result: Skipped (classifier recommended going straight to bridge conversion)");
            }
        }

        // ================================================================
        // ATTEMPT 5: Bridge conversion via intermediate format
        //   Convert through an intermediate format, then to the final output.
        // ================================================================
        using (retryProgress.BeginAttempt(5))
        {
            // Attempt 5 always runs, whatever the classification, because bridge routes are where
            // skipped retries are meant to lead.
            ct.ThrowIfCancellationRequested();

            log.AppendLine();
            log.AppendLine("=== Attempt 5: Bridge conversion via intermediate format ===");
            try
            {
                // A WebP-specific recovery is tried before the generic bridge. A non-blank return
                // is both the success signal and the strategy name.
                var webpBridge = await TryRecoverWebpVideoInputAsync(
                    inputPath, outputPath, options, log, progress, ct);
                if (!string.IsNullOrWhiteSpace(webpBridge))
                {
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9,
                        successfulStrategy: webpBridge,
                        errorCategory: initialErrorCategory);
                }

                // The bridge helper chooses the intermediate route. It returns whether a route
                // finished and which one, and that name is recorded as the bridge format.
                var (ok, strategy) = await ConversionBridge.TryBridgeConversionAsync(
                    inputPath, outputPath, "Video",
                    async (src, dst, token) =>
                    {
                        // The converter clones and simplifies options on every call, so each
                        // bridge stage starts from the caller's options. All stages report into
                        // attempt 5's slice.
                        var opts = CloneVideoOptions(options);
                        SimplifyVideoOptions(opts);
                        return await VideoProcessor.ConvertAsync(src, dst, opts, token, progress);
                    }, ct);

                // The final output is validated against the original input, not the intermediate
                // file.
                if (ok)
                    ok = await OutputIsValidForVideoAsync(outputPath, inputPath, log);

                if (ok)
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9,
                        successfulStrategy: $"bridge:{strategy}",
                        errorCategory: initialErrorCategory,
                        usedBridgeConversion: true,
                        bridgeFormat: strategy);

                log.AppendLine("Result: All bridge routes failed");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
            CleanupPartialOutput(outputPath);
        }

        // ================================================================
        // ATTEMPT 6: Pre-repair input file + simplified re-attempt
        // ================================================================
        using (retryProgress.BeginAttempt(6))
        {
            // The repaired temp file is always deleted in the finally block, even when the method
            // returns success from inside the try.
            ct.ThrowIfCancellationRequested();

            log.AppendLine();
            log.AppendLine("=== Attempt 6: Pre-repair input file + simplified options ===");
            // The path is declared outside the try block so the finally block can see it. It stays
            // null when repair fails, and then the attempt adds no result line of its own.
            string? repairTempPath = null;
            try
            {
                // The repair helper gets the slice progress too, so repair work and conversion
                // share attempt 6's slice.
                repairTempPath = await TryRepairInputAsync(inputPath, log, progress, ct);
                if (repairTempPath != null)
                {
                    var opts6 = CloneVideoOptions(options);
                    SimplifyVideoOptions(opts6);
                    var result = await VideoProcessor.ConvertAsync(repairTempPath, outputPath, opts6, ct, progress);
                    if (result)
                        result = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                    if (result)
                        return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9,
                            successfulStrategy: "pre-repair", errorCategory: initialErrorCategory, inputWasRepaired: true);
                    log.AppendLine("Result: Conversion of repaired file failed (returned false)");
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
            finally { CleanupTempFile(repairTempPath); }
            CleanupPartialOutput(outputPath);
        }

        // ================================================================
        // ATTEMPT 7: Maximum compatibility (H.264 + AAC, baseline profile)
        // ================================================================
        // A format that often works when nothing else will: H.264 video,
        // AAC-LC audio, yuv420p, stereo, 44.1 kHz.
        using (retryProgress.BeginAttempt(7))
        {
            // Attempt 7 overrides the codec, pixel format, CRF and audio layout on top of
            // simplified options, whatever the caller asked for.
            ct.ThrowIfCancellationRequested();

            log.AppendLine();
            log.AppendLine("=== Attempt 7: Maximum compatibility (H.264 baseline + AAC-LC) ===");
            try
            {
                var opts7 = CloneVideoOptions(options);
                SimplifyVideoOptions(opts7);

                // Force maximum-compatibility codec settings
                opts7.VideoCodec = "H.264";
                // With a CRF of 23, stereo audio and 44100 Hz sampling, the output follows the
                // most widely accepted layout rather than the caller's settings.
                opts7.AudioCodec = "AAC";
                opts7.PixelFormat = "yuv420p";    // Baseline-compatible
                opts7.CRF = 23;
                opts7.AudioChannels = 2;          // Stereo
                opts7.AudioSampleRate = 44100;    // CD standard, universally supported

                // If source was interlaced (VOB, MPEG), force deinterlace
                var inputExt = Path.GetExtension(inputPath)?.ToLowerInvariant();
                // Deinterlacing is forced only for these transport and DVD-style extensions. The
                // comparison uses the lowercased extension, so ".VOB" also matches. Other
                // interlaced sources keep the caller's setting.
                if (inputExt == ".vob" || inputExt == ".mpeg" || inputExt == ".mpg" || inputExt == ".ts" || inputExt == ".m2ts")
                    opts7.Deinterlace = true;

                var result = await VideoProcessor.ConvertAsync(inputPath, outputPath, opts7, ct, progress);
                if (result)
                    result = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                if (result)
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9,
                        successfulStrategy: "max-compatibility",
                        errorCategory: initialErrorCategory);

                log.AppendLine("Result: Maximum compatibility attempt failed");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
            CleanupPartialOutput(outputPath);
        }

        // ================================================================
        // ATTEMPT 8: Raw stream extraction (last resort, max error tolerance)
        // ================================================================
        using (retryProgress.BeginAttempt(8))
        {
            // Attempt 8 does not use the cloned options at all. It works directly from the input
            // path and the output's audio-only status.
            ct.ThrowIfCancellationRequested();

            log.AppendLine();
            log.AppendLine("=== Attempt 8: Raw stream extraction (max error tolerance) ===");
            try
            {
                // Detect if the output format is audio-only;
                // if so, target the audio-specific extraction path
                // so we don't try to encode a nonexistent video stream.
                var audioOnlyOutput = IsAudioOnlyOutputFormat(outputPath);

                // Raw extraction reports no progress, so attempt 8's slice jumps from its start to
                // its end when the scope closes.
                var result = await TryRawStreamExtractionAsync(
                    inputPath, outputPath, audioOnlyOutput, log, ct);
                if (result)
                    result = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                if (result)
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal: 9,
                        successfulStrategy: audioOnlyOutput ? "raw-audio-extraction" : "raw-stream-extraction",
                        errorCategory: initialErrorCategory);

                log.AppendLine("Result: Raw stream extraction failed");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log.AppendLine($"Result: Exception - {ex.Message}"); }
            CleanupPartialOutput(outputPath);
        }

        // ================================================================
        // ATTEMPT 9: Exhaustive final salvage
        // ================================================================
        // Try the remaining salvage routes against the original input.
        // The first output that validates wins.
        var exhaustiveResult = await TryExhaustiveFinalSalvageAsync(
            inputPath, outputPath, "Video",
            attemptNumber: 9, attemptsTotal: 9,
            initialErrorCategory, log,
            async (src, dst, token) =>
            {
                // The exhaustive salvage converter uses the same forced settings as attempt 7,
                // applied to whatever source and destination the salvage routine chooses.
                var opts = CloneVideoOptions(options);
                SimplifyVideoOptions(opts);
                opts.VideoCodec = "H.264";
                opts.AudioCodec = "AAC";
                opts.PixelFormat = "yuv420p";
                opts.CRF = 23;
                opts.AudioChannels = 2;
                opts.AudioSampleRate = 44100;
                return await VideoProcessor.ConvertAsync(src, dst, opts, token, progress);
            },
            async (candidateOutput, candidateInput, token, candidateLog) =>
            {
                // Unlike the earlier attempts, this validator can also repair the output, and it
                // receives the cancellation token.
                return await ValidateOrRepairVideoOutputAsync(candidateOutput, candidateInput, candidateLog, token);
            },
            progress, ct);

        // A non-null salvage result ends the run. It comes back as the salvage routine built it,
        // without going through SuccessRepaired here.
        if (exhaustiveResult != null)
            return exhaustiveResult;

        // The run reaches this point only when every attempt failed or was skipped. The paths are
        // passed along with the attempt 1 category and the full log.
        return FailureResult(log, attemptsTotal: 9,
            errorCategory: initialErrorCategory,
            finalError: "All retry attempts failed.",
            inputPath: inputPath,
            outputPath: outputPath);
    }
}
