/*
 * Helpers for a retry-driven file conversion flow. They label what a finished conversion did,
 * decide whether retries should stop, turn raw tool errors into user-facing messages, and carry
 * out staged copy, conversion and salvage of outputs. Engine labelling runs from the attempt
 * records and retry log through InferEngineUsed to NormalizeEngineLabel, with extension tables as
 * the last resort. FinalizeOutcomeClassification then fills the result's target extensions and
 * outcome kind in place. Failure text goes through NormalizeFailureMessage, which tries fixed
 * phrase matches before scanning the log backwards. The staged routines copy into a fresh temp
 * directory, validate there, copy to the final path, validate again, and delete the staging
 * directory in a finally block.
 */
using Selmelia.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Selmelia.Modules
{
    public static partial class ConversionRetryOrchestrator
    {
        /// <summary>
        /// Prefers the recorded successful strategy. Otherwise it takes the strategy of the last
        /// attempt that was not skipped, whether or not that attempt succeeded. A null result,
        /// missing records or no unskipped attempt all give an empty string.
        /// </summary>
        private static string InferRecoveryRoute(RetryConversionResult result)
        {
            if (result == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(result.SuccessfulStrategy))
            {
                return result.SuccessfulStrategy;
            }

            var lastSuccessfulAttempt = result.AttemptRecords?.LastOrDefault(record => !record.WasSkipped);
            return lastSuccessfulAttempt?.StrategyName ?? string.Empty;
        }

        /// <summary>
        /// Labels the output as salvaged, normalized or converted, checked in that order so repair
        /// wins over same-format. Strategy matching is a case-insensitive substring test. A
        /// strategy such as "Staging-Copy" therefore yields salvaged even when the formats match,
        /// and a strategy containing "normalize" on a cross-format route yields normalized.
        /// </summary>
        private static string InferOutputOperation(string inputPath, string outputPath, bool inputWasRepaired, string strategy)
        {
            string normalizedStrategy = strategy?.ToLowerInvariant() ?? string.Empty;
            // Same-format detection defers to the route planner's rule rather than to
            // PathsShareExtension.
            bool sameFormat = ConversionRoutePlanner.ShouldNormalize(inputPath, outputPath);

            if (inputWasRepaired || normalizedStrategy.Contains("repair") || normalizedStrategy.Contains("salvage") || normalizedStrategy.Contains("staging"))
            {
                return "salvaged";
            }

            if (sameFormat || normalizedStrategy.Contains("normalize"))
            {
                return "normalized";
            }

            return "converted";
        }

        /// <summary>
        /// Derives the engine for a single attempt by calling InferEngineUsed with that attempt as
        /// the only record. The attempt's strategy, options and error text joined together stand in
        /// for the log, so the same label priority and extension fallback apply.
        /// </summary>
        private static string InferAttemptEngine(string inputPath, string outputPath, RetryAttemptRecord attempt)
        {
            if (attempt == null)
            {
                return string.Empty;
            }

            // Null fields become empty strings so string.Join never sees a null part.
            var text = string.Join(" ",
                attempt.StrategyName ?? string.Empty,
                attempt.OptionSummary ?? string.Empty,
                attempt.ErrorSummary ?? string.Empty);

            return InferEngineUsed(inputPath, outputPath, text, attempt.StrategyName, new[] { attempt });
        }

        /// <summary>
        /// Resolves a display engine name in four stages. First is the explicit engine of the last
        /// unskipped attempt that passed validation or reported a success outcome, then the
        /// explicit engine of the last unskipped attempt of any outcome, then engine keywords found
        /// anywhere in the combined text, and finally a guess from the file extensions. Every stage
        /// either returns a non-empty label or falls through, and the last stage always returns
        /// one, so the result is never empty.
        /// </summary>
        private static string InferEngineUsed(string inputPath, string outputPath, string retryLog, string successfulStrategy, IEnumerable<RetryAttemptRecord> attemptRecords)
        {
            // The outcome comparison ignores case, so "Success" and "SUCCESS" both count. A record
            // whose EngineUsed is blank falls through to the next stage, because
            // NormalizeEngineLabel returns empty for blank text.
            var explicitEngine = NormalizeEngineLabel(attemptRecords?.LastOrDefault(record => !record.WasSkipped && (record.ValidationPassed || string.Equals(record.Outcome, "success", StringComparison.OrdinalIgnoreCase)))?.EngineUsed);
            if (!string.IsNullOrWhiteSpace(explicitEngine))
            {
                return explicitEngine;
            }

            var lastAttemptedEngine = NormalizeEngineLabel(attemptRecords?.LastOrDefault(record => !record.WasSkipped)?.EngineUsed);
            if (!string.IsNullOrWhiteSpace(lastAttemptedEngine))
            {
                return lastAttemptedEngine;
            }

            // All strategy, log and record text is searched as one string, so a keyword in any
            // attempt's error summary can decide the label. For example, with no recorded engines,
            // a log line mentioning ffmpeg yields FFmpeg.
            var text = string.Join(" ",
                successfulStrategy ?? string.Empty,
                retryLog ?? string.Empty,
                string.Join(" ", attemptRecords?.Select(record => $"{record?.StrategyName} {record?.OptionSummary} {record?.ErrorSummary} {record?.EngineUsed}") ?? Enumerable.Empty<string>()))
                .ToLowerInvariant();

            var normalizedEngine = NormalizeEngineLabel(text);
            if (!string.IsNullOrWhiteSpace(normalizedEngine))
            {
                return normalizedEngine;
            }

            return InferDefaultEngineFromExtensions(inputPath, outputPath);
        }

        /// <summary>
        /// Maps free text to a canonical engine label by case-insensitive substring search and
        /// returns empty when nothing matches. The checks run in a fixed order and the first hit
        /// wins, so text naming both LibreOffice and FFmpeg yields LibreOffice. The bare "magick"
        /// test also covers "magick.net", and "libheif" matches inside "libheifsharp".
        /// </summary>
        private static string NormalizeEngineLabel(string engineText)
        {
            if (string.IsNullOrWhiteSpace(engineText))
            {
                return string.Empty;
            }

            // Trimming and lowercasing once lets every check below use plain lowercase literals.
            var text = engineText.Trim().ToLowerInvariant();
            if (text.Contains("windows media foundation"))
            {
                return "Windows Media Foundation";
            }

            if (text.Contains("magick.net") || text.Contains("magick"))
            {
                return "Magick.NET";
            }

            if (text.Contains("libreoffice"))
            {
                return "LibreOffice";
            }

            if (text.Contains("assimp"))
            {
                return "Assimp";
            }

            if (text.Contains("libheif"))
            {
                return "LibHeifSharp";
            }

            if (text.Contains("calibre"))
            {
                return "Calibre";
            }

            if (text.Contains("ffmpeg"))
            {
                return "FFmpeg";
            }

            if (text.Contains("document pipeline"))
            {
                return "Document pipeline";
            }

            if (text.Contains("image pipeline"))
            {
                return "Image pipeline";
            }

            return string.Empty;
        }

        /// <summary>
        /// Last-resort guess, used when no engine name appears in any text. Either the input or the
        /// output extension can match, and geometry is checked before media, which is checked
        /// before documents, so an .obj to .mp4 request reports Assimp. Anything unmatched,
        /// including paths without an extension, reports Image pipeline.
        /// </summary>
        private static string InferDefaultEngineFromExtensions(string inputPath, string outputPath)
        {
            // Extensions are lowercased so ".STL" or ".Mp4" match the lowercase tables below, and
            // a null path is treated as empty.
            var inputExt = Path.GetExtension(inputPath ?? string.Empty).ToLowerInvariant();
            var outputExt = Path.GetExtension(outputPath ?? string.Empty).ToLowerInvariant();
            var geometryExts = new[] { ".stl", ".obj", ".glb", ".gltf", ".fbx", ".ply", ".dae", ".3ds" };
            var mediaExts = new[] { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".mp4", ".mov", ".avi", ".mkv", ".webm", ".vob", ".ifo", ".bup", ".mpg", ".mpeg" };
            var documentExts = new[] { ".pdf", ".doc", ".docx", ".docm", ".rtf", ".txt", ".ppt", ".pptx", ".pps", ".ppsx", ".odp", ".epub", ".fb2", ".xml", ".kml", ".geojson", ".pdb" };

            if (geometryExts.Contains(inputExt) || geometryExts.Contains(outputExt))
            {
                return "Assimp";
            }

            if (mediaExts.Contains(inputExt) || mediaExts.Contains(outputExt))
            {
                return "FFmpeg";
            }

            if (documentExts.Contains(inputExt) || documentExts.Contains(outputExt))
            {
                return "Document pipeline";
            }

            return "Image pipeline";
        }

        /// <summary>
        /// True only when both paths have a non-blank extension and the two match ignoring case.
        /// "a.PNG" and "b.png" share an extension, but two extensionless paths do not.
        /// </summary>
        private static bool PathsShareExtension(string inputPath, string outputPath)
        {
            var sourceExt = Path.GetExtension(inputPath ?? string.Empty);
            var targetExt = Path.GetExtension(outputPath ?? string.Empty);
            return !string.IsNullOrWhiteSpace(sourceExt) &&
                   !string.IsNullOrWhiteSpace(targetExt) &&
                   string.Equals(sourceExt, targetExt, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the initial route plan and records its key decisions in the log so later retries
        /// can be traced against them. The log builder may be null, in which case nothing is
        /// written.
        /// </summary>
        private static ConversionRoutePlan InitializeRoutePlan(string inputPath, string outputPath, string fileCategory, StringBuilder log)
        {
            var plan = ConversionRoutePlanner.Plan(inputPath, outputPath, fileCategory);

            log?.AppendLine(
                $"Route plan: operation={plan.OperationLabel}, sameExtension={plan.SameExtension}, equivalentFamily={plan.EquivalentFormatFamily}, failureBucket={plan.FailureBucketLabel}, genericSimplificationAllowed={plan.AllowGenericSimplificationRetries}, requestedTarget={plan.RequestedOutputExtension}, resolvedTarget={plan.ResolvedOutputExtension}");

            // The fallback line is written only when the plan uses a closest-valid fallback and
            // also carries a reason.
            if (plan.UsesClosestValidFallback && !string.IsNullOrWhiteSpace(plan.FallbackReason))
            {
                log?.AppendLine($"Route plan fallback: {plan.FallbackReason}");
            }

            return plan;
        }

        /// <summary>
        /// Asks the planner to refine the plan from the first failure's category and error text,
        /// and returns the refined plan in every case.
        /// </summary>
        private static ConversionRoutePlan UpdateRoutePlanAfterFirstFailure(
            ConversionRoutePlan plan,
            ConversionErrorCategory category,
            string errorText,
            StringBuilder log)
        {
            var refinedPlan = ConversionRoutePlanner.UpdateAfterFirstFailure(plan, category, errorText);

            // A log line is added only when the operation, failure bucket or simplification
            // permission changed, which keeps unchanged updates out of the log.
            if (log != null &&
                (refinedPlan.Operation != plan.Operation ||
                 refinedPlan.FirstFailureBucket != plan.FirstFailureBucket ||
                 refinedPlan.AllowGenericSimplificationRetries != plan.AllowGenericSimplificationRetries))
            {
                log.AppendLine(
                    $"Route update: operation={refinedPlan.OperationLabel}, failureBucket={refinedPlan.FailureBucketLabel}, genericSimplificationAllowed={refinedPlan.AllowGenericSimplificationRetries}");
            }

            return refinedPlan;
        }

        /// <summary>
        /// Sets the result's outcome kind after conversion by mutating the result in place. Cases
        /// are checked in priority order: a mismatch between the requested and resolved extensions
        /// gives ClosestValid, then a bridge conversion gives Bridge, then repair or salvage gives
        /// Repaired, and otherwise the outcome is Exact. Each non-exact case sets UsedFallback and
        /// keeps any existing FallbackReason, writing a default reason only when that field is
        /// blank.
        /// </summary>
        private static void FinalizeOutcomeClassification(RetryConversionResult result, string defaultOutputPath)
        {
            if (result == null)
            {
                return;
            }

            // Filling the resolved path first lets its extension serve as the resolved target when
            // none was recorded.
            if (string.IsNullOrWhiteSpace(result.ResolvedOutputPath))
            {
                result.ResolvedOutputPath = defaultOutputPath ?? string.Empty;
            }

            // The requested target falls back to the default output path's extension, and the
            // resolved target to the resolved path's extension. Example: a requested "PDF" and a
            // resolved path ending .docx normalize to .pdf and .docx, which gives ClosestValid.
            var requestedTarget = NormalizeResultExtension(result.RequestedTargetExtension, defaultOutputPath);
            var resolvedTarget = NormalizeResultExtension(result.ResolvedTargetExtension, result.ResolvedOutputPath);

            result.RequestedTargetExtension = requestedTarget;
            result.ResolvedTargetExtension = resolvedTarget;

            if (!string.Equals(requestedTarget, resolvedTarget, StringComparison.OrdinalIgnoreCase))
            {
                // Only this case also forces UsedRetryFlow. It returns before the bridge and
                // repair checks, so a mismatched result is never labelled Bridge or Repaired.
                result.OutcomeKind = RetryOutcomeKind.ClosestValid;
                result.UsedFallback = true;
                result.UsedRetryFlow = true;
                if (string.IsNullOrWhiteSpace(result.FallbackReason))
                {
                    // With the example above, the reason reads "Requested target .pdf ... emitted
                    // .docx instead."
                    result.FallbackReason = $"Requested target {requestedTarget} was not achievable for this route; Selmelia emitted {resolvedTarget} instead.";
                }
                return;
            }

            if (result.UsedBridgeConversion)
            {
                result.OutcomeKind = RetryOutcomeKind.Bridge;
                result.UsedFallback = true;
                // The bridge reason is written only when a bridge format name is known; otherwise
                // FallbackReason stays blank.
                if (string.IsNullOrWhiteSpace(result.FallbackReason) && !string.IsNullOrWhiteSpace(result.BridgeFormat))
                {
                    result.FallbackReason = $"Conversion completed through bridge format {result.BridgeFormat}.";
                }
                return;
            }

            // Salvage is recognised either from the repair flag or from the "salvaged" label that
            // InferOutputOperation produces, compared ignoring case.
            if (result.InputWasRepaired || string.Equals(result.OutputOperation, "salvaged", StringComparison.OrdinalIgnoreCase))
            {
                result.OutcomeKind = RetryOutcomeKind.Repaired;
                result.UsedFallback = true;
                if (string.IsNullOrWhiteSpace(result.FallbackReason))
                {
                    result.FallbackReason = "Input or staged output required salvage before the final file could be emitted.";
                }
                return;
            }

            result.OutcomeKind = RetryOutcomeKind.Exact;
        }

        /// <summary>
        /// Returns a lowercase extension with a leading dot. It uses the explicit value when that
        /// is non-blank and the fallback path's extension otherwise. Examples: "PNG" becomes
        /// ".png", ".Jpg" becomes ".jpg", and a blank value with a fallback of "out/file" gives
        /// empty.
        /// </summary>
        private static string NormalizeResultExtension(string extension, string fallbackPath)
        {
            var trimmed = !string.IsNullOrWhiteSpace(extension)
                ? extension
                : Path.GetExtension(fallbackPath ?? string.Empty);

            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return string.Empty;
            }

            return trimmed.StartsWith(".", StringComparison.Ordinal)
                ? trimmed.ToLowerInvariant()
                : $".{trimmed.ToLowerInvariant()}";
        }

        /// <summary>
        /// Chooses the most specific user-facing failure text available. The order is a
        /// known-phrase match over the log and final error, then the final error itself unless it
        /// is blank or a generic placeholder, then the newest matching summary line in the log, and
        /// lastly a message built from the error category.
        /// </summary>
        private static string NormalizeFailureMessage(string retryLog, string finalError, ConversionErrorCategory? errorCategory)
        {
            var knownFailure = TryGetKnownFailureMessage(retryLog, finalError);
            if (!string.IsNullOrWhiteSpace(knownFailure))
            {
                return knownFailure;
            }

            if (!IsGenericFailureMessage(finalError))
            {
                // finalError is non-blank here, because IsGenericFailureMessage treats blank text
                // as generic, so Trim cannot meet null.
                return finalError.Trim();
            }

            if (!string.IsNullOrWhiteSpace(retryLog))
            {
                // Lines are scanned from the end so the most recent attempt's summary wins. A
                // "Result: " line is returned without its prefix, while repair and salvage lines
                // keep theirs. For example, a last line "Result: codec not found" gives "codec not
                // found".
                var lines = retryLog.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    var line = lines[i].Trim();
                    if (line.StartsWith("Result: ", StringComparison.OrdinalIgnoreCase))
                    {
                        return TrimResultPrefix(line);
                    }

                    if (line.StartsWith("Repair result:", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("Output salvage:", StringComparison.OrdinalIgnoreCase))
                    {
                        return line;
                    }
                }
            }

            // With a category, the message names the enum value, for example "Last classified
            // failure: DRMProtected."
            return errorCategory.HasValue
                ? $"Conversion failed after retries. Last classified failure: {errorCategory.Value}."
                : "Conversion failed after retries, but the underlying tool did not return a detailed error.";
        }

        /// <summary>
        /// Aborts only when the input is a DjVu file by extension and the message also carries one
        /// of the decoder-missing phrases. A DjVu input that fails for other reasons keeps
        /// retrying.
        /// </summary>
        private static bool ShouldAbortForDjvuDecoderFailure(string inputPath, string errorMessage)
        {
            return IsDjvuInputPath(inputPath) && LooksLikeDjvuDecoderFailure(errorMessage);
        }

        private static bool IsDjvuInputPath(string inputPath)
        {
            // Path.GetExtension returns null for a null path, and null matches neither extension,
            // so the result is false.
            var extension = Path.GetExtension(inputPath);
            return string.Equals(extension, ".djvu", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".djv", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive phrase test shared by the DjVu abort check and
        /// TryGetKnownFailureMessage, so both recognise the same decoder-missing wording.
        /// </summary>
        private static bool LooksLikeDjvuDecoderFailure(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            var normalized = message.ToLowerInvariant();
            return normalized.Contains("djvu image decoding requires") ||
                   normalized.Contains("ddjvu.exe") ||
                   normalized.Contains("djvulibre");
        }

        private static string BuildDjvuDecoderMissingMessage()
        {
            return "DJVU image conversion requires ddjvu.exe from DjVuLibre. Install DjVuLibre or place ddjvu.exe in a Selmelia module tools folder, then retry the DJVU conversion.";
        }

        /// <summary>
        /// Maps well-known failure phrases, found anywhere in the lowercased log plus final error,
        /// to fixed user-facing messages, and returns empty when none match. The checks run in
        /// order and the first hit wins. A locked-input phrase therefore outranks DjVu, Safe Mode,
        /// repeated-loop or missing-moov phrases in the same text.
        /// </summary>
        private static string TryGetKnownFailureMessage(string retryLog, string finalError)
        {
            var combined = $"{retryLog ?? string.Empty}\n{finalError ?? string.Empty}".ToLowerInvariant();
            // The combined string always contains the separating newline, which IsNullOrWhiteSpace
            // treats as whitespace, so two empty inputs still return empty here.
            if (string.IsNullOrWhiteSpace(combined))
            {
                return string.Empty;
            }

            if (combined.Contains("input file remained locked after waiting briefly") ||
                combined.Contains("input file is still locked or in use by another program"))
            {
                return "Input file is still locked or in use by another program. Close the other app and try again.";
            }

            if (LooksLikeDjvuDecoderFailure(combined))
            {
                return BuildDjvuDecoderMissingMessage();
            }

            if (combined.Contains("safe mode retry also failed") ||
                combined.Contains("safe-mode retry also failed"))
            {
                return "LibreOffice crashed during conversion and the automatic Safe Mode retry also failed.";
            }

            // These phrases match the stop messages that TryRepairProducedOutputAsync writes to
            // the log, so those lines surface as one summary message.
            if (combined.Contains("stopping the repeated repair loop") ||
                combined.Contains("stopping the repeated salvage loop") ||
                combined.Contains("keeps failing validation"))
            {
                return "Automatic retries stopped because repair or salvage kept producing the same failing file.";
            }

            if (LooksLikeMissingMoovFailure(combined))
            {
                return "The MP4 container is missing its moov metadata, so Selmelia could not rebuild it automatically. Recover or re-export the source video and try again.";
            }

            return string.Empty;
        }

        /// <summary>
        /// Matching here is case-sensitive against lowercase literals, so callers must pass already
        /// lowercased text, as TryGetKnownFailureMessage does.
        /// </summary>
        private static bool LooksLikeMissingMoovFailure(string text)
        {
            return text.Contains("moov atom not found") ||
                   text.Contains("no moov atom") ||
                   text.Contains("missing the moov atom") ||
                   text.Contains("media index is missing");
        }

        /// <summary>
        /// Treats blank text and two fixed placeholder messages as carrying no detail, so
        /// NormalizeFailureMessage looks elsewhere for a cause. The comparison ignores case and
        /// surrounding whitespace.
        /// </summary>
        private static bool IsGenericFailureMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return true;
            }

            var trimmed = message.Trim();
            return string.Equals(trimmed, "No errors encountered.", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(trimmed, "All retry attempts failed.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds an engine detail line only when a log builder exists and the detail has visible
        /// text. The detail is trimmed before it is written.
        /// </summary>
        private static void AppendProcessorSuccessDetail(StringBuilder log, string detail)
        {
            if (log == null || string.IsNullOrWhiteSpace(detail))
            {
                return;
            }

            var normalizedDetail = detail.Trim();
            if (string.IsNullOrWhiteSpace(normalizedDetail))
            {
                return;
            }

            log.AppendLine($"Engine detail: {normalizedDetail}");
        }

        /// <summary>
        /// Reports "processor-fallback" when the processor's detail mentions recovery, fallback,
        /// salvage or staging, ignoring case, and otherwise keeps the caller's default. The
        /// returned name contains none of the words InferOutputOperation looks for, so the output
        /// label then depends on the repair flag and the formats.
        /// </summary>
        private static string InferProcessorSuccessfulStrategy(string detail, string defaultStrategy)
        {
            if (string.IsNullOrWhiteSpace(detail))
            {
                return defaultStrategy;
            }

            var normalized = detail.ToLowerInvariant();
            return normalized.Contains("recovered") || normalized.Contains("fallback") || normalized.Contains("salvage") || normalized.Contains("staging")
                ? "processor-fallback"
                : defaultStrategy;
        }

        /// <summary>
        /// Takes the strategy of the last attempt that was not skipped, whatever its outcome, or
        /// empty when there are no records.
        /// </summary>
        private static string InferSuccessfulStrategy(IEnumerable<RetryAttemptRecord> attemptRecords)
        {
            return attemptRecords?.LastOrDefault(r => !r.WasSkipped)?.StrategyName ?? string.Empty;
        }

        /// <summary>
        /// Strips a leading "Result: " ignoring case, then trims. Lines without the prefix are only
        /// trimmed.
        /// </summary>
        private static string TrimResultPrefix(string line)
        {
            const string prefix = "Result: ";
            if (!line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return line.Trim();
            }

            return line.Substring(prefix.Length).Trim();
        }

        // Exit codes 0xC0000000-0xC0FFFFFF are NTSTATUS error codes reported
        // when the OS terminated the process.
        private static bool IsLoaderTerminationExitCode(int exitCode)
        {
            // Reinterprets the signed exit code as unsigned so negative values land in the upper
            // range. Example: -1073741824 becomes 0xC0000000, which is inside the range, while 1
            // stays 1 and falls outside.
            uint code = unchecked((uint)exitCode);
            return code >= 0xC0000000u && code <= 0xC0FFFFFFu;
        }

        /// <summary>
        /// Detects the case where system policy stopped a bundled tool from starting. It pulls the
        /// first exit code from the error text, requires it to fall in the termination range, then
        /// probes a launch of the bundled FFmpeg. A block is reported only if the probe says so.
        /// blockMessage stays null on every false return.
        /// </summary>
        private static bool TryDetectBlockedToolFailure(string errorText, StringBuilder log, out string blockMessage)
        {
            blockMessage = null;

            if (string.IsNullOrWhiteSpace(errorText))
            {
                return false;
            }

            // The pattern accepts forms such as "exit code: -1073741824", "exit code (-1073741824"
            // or "(exit code) 3", and only the first match is used. A number too large for int
            // fails TryParse, and the method returns false.
            var match = System.Text.RegularExpressions.Regex.Match(
                errorText,
                @"exit code[)\s:]*\(?\s*(-?\d+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (!match.Success || !int.TryParse(match.Groups[1].Value, out var exitCode))
            {
                return false;
            }

            if (!IsLoaderTerminationExitCode(exitCode))
            {
                return false;
            }

            // The probe is reached only after both text checks pass. Because the probe result is
            // written with log.AppendLine directly, log must be non-null from here on.
            var probe = ToolExtractionService.ProbeToolLaunch(ToolExtractionService.BundledTool.FFmpeg);
            log.AppendLine($"Tool launch probe: {probe.Status} - {probe.Detail}");

            if (!probe.IsBlocked)
            {
                return false;
            }

            blockMessage = "Windows blocked Selmelia's bundled FFmpeg from running (Smart App Control, WDAC/AppLocker, or antivirus). The tool file is intact — the block is a system security policy, so retrying cannot help. Allow Selmelia in your security software, or reinstall Selmelia to a folder your policy permits, then try again.";
            return true;
        }

        /// <summary>
        /// Decides whether a failure category makes further retries pointless. DRM stops retries
        /// unless the classifier flags the message as a non-standard DRM handler, and a blocked
        /// tool always stops them. Permission denial stops retries only when the message does not
        /// look like a transient file lock. Every other category keeps retrying.
        /// </summary>
        private static bool ShouldAbortRetries(ConversionErrorCategory category, string errorMessage = null)
        {
            if (category == ConversionErrorCategory.DRMProtected)
            {
                if (ConversionErrorClassifier.IsNonStandardDrmHandler(null, errorMessage))
                {
                    return false;
                }

                return true;
            }

            if (category == ConversionErrorCategory.ToolBlocked)
            {
                return true;
            }

            if (category == ConversionErrorCategory.PermissionDenied)
            {
                return !FileLockWaiter.LooksLikeTransientLock(errorMessage);
            }

            return false;
        }

        /// <summary>
        /// Supplies the user message for the categories ShouldAbortRetries stops on. The permission
        /// case repeats the transient-lock test so a lock gets the close-the-other-app wording also
        /// used by TryGetKnownFailureMessage. Any other category gets a generic unrecoverable
        /// message.
        /// </summary>
        private static string BuildAbortErrorMessage(ConversionErrorCategory category, string errorMessage = null)
        {
            return category switch
            {
                ConversionErrorCategory.PermissionDenied => FileLockWaiter.LooksLikeTransientLock(errorMessage)
                    ? "Input file is still locked or in use by another program. Close the other app and try again."
                    : "Automatic retries stopped because the failure looks permission-related.",
                ConversionErrorCategory.DRMProtected => "Automatic retries stopped because the input appears to be DRM-protected.",
                ConversionErrorCategory.ToolBlocked => "Windows blocked one of Selmelia's bundled tools from running (Smart App Control, WDAC/AppLocker, or antivirus). The file itself is fine — the block is a system security policy, so retrying cannot help. Allow Selmelia in your security software, or reinstall Selmelia to a folder your policy permits, then try again.",
                _ => "Automatic retries stopped because the failure appears unrecoverable."
            };
        }

        /// <summary>
        /// Produces a same-format output by copying the input bytes instead of converting them,
        /// succeeding only if the validator accepts the copy. It returns a success flag with error
        /// text; cancellation is rethrown and any other exception becomes the error text. The
        /// validator receives the candidate path, the original input path, the token and the log,
        /// in that order.
        /// </summary>
        private static async Task<(bool Success, string Error)> TryCopyInputAsValidatedOutputAsync(string inputPath, string outputPath, StringBuilder log, CancellationToken ct, Func<string, string, CancellationToken, StringBuilder, Task<bool>> validateFunc)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return (false, "Input file was not available for same-format copy.");
            }

            if (validateFunc == null)
            {
                return (false, "No validator was available for same-format copy.");
            }

            try
            {
                // Checking cancellation before any file work means a cancelled call neither
                // creates directories nor copies.
                ct.ThrowIfCancellationRequested();

                var stagedInputPath = Path.GetFullPath(inputPath);
                var finalOutputPath = Path.GetFullPath(outputPath);
                // Full paths are compared ignoring case. When input and output name the same file,
                // nothing is copied and the source is validated in place as the output.
                if (string.Equals(stagedInputPath, finalOutputPath, StringComparison.OrdinalIgnoreCase))
                {
                    var sourceValid = await validateFunc(inputPath, inputPath, ct, log);
                    return sourceValid
                        ? (true, string.Empty)
                        : (false, "The source file did not pass validation as the requested same-format output.");
                }

                var destinationDirectory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(destinationDirectory) && !Directory.Exists(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                // Stage the copy outside the output directory and validate it before
                // placing it at the final path, then validate again after placement.
                var stagingDirectory = Path.Combine(Path.GetTempPath(), "SelmeliaRetryCopy", Guid.NewGuid().ToString("N"));

                try
                {
                    Directory.CreateDirectory(stagingDirectory);
                    var stagedOutput = Path.Combine(stagingDirectory, "output" + Path.GetExtension(outputPath));

                    // The source is opened with read, write and delete sharing so it can be read
                    // while another handle has it open. The staged copy is opened exclusively.
                    await using (var sourceStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    await using (var destinationStream = new FileStream(stagedOutput, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await sourceStream.CopyToAsync(destinationStream, 81920, ct);
                    }

                    // The staged copy is validated first, so the final path is never overwritten
                    // by a candidate that already fails.
                    var stagedValid = await validateFunc(stagedOutput, inputPath, ct, log);

                    if (!stagedValid)
                    {
                        return (false, "Copied same-format candidate failed validation before final placement.");
                    }

                    // The final path is overwritten only after the staged copy validated. The
                    // placed file is then validated again because it is a separate copy.
                    File.Copy(stagedOutput, outputPath, overwrite: true);

                    var placedValid = await validateFunc(outputPath, inputPath, ct, log);

                    if (!placedValid)
                    {
                        return (false, "Copied same-format output failed validation after final placement.");
                    }

                    // log is used directly here, so callers reaching success must pass a non-null
                    // builder.
                    log.AppendLine("Normalize fallback: Source bytes copied because the requested target is the same validated format.");
                    return (true, string.Empty);
                }
                finally
                {
                    // Cleanup errors are swallowed so they never replace the copy's own result or
                    // exception.
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(stagingDirectory) && Directory.Exists(stagingDirectory))
                        {
                            Directory.Delete(stagingDirectory, recursive: true);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Accepts the output when the video validator passes. Otherwise it hands the output to the
        /// shared salvage routine, with the same video check as the candidate test. Its parameters
        /// put the log before the token, unlike ValidateOrRepairOutputAsync.
        /// </summary>
        private static async Task<bool> ValidateOrRepairVideoOutputAsync(string outputPath, string inputPath, StringBuilder log, CancellationToken ct = default)
        {
            if (await OutputIsValidForVideoAsync(outputPath, inputPath, log))
            {
                return true;
            }

            return await TryRepairProducedOutputAsync(outputPath, inputPath, log, ct, candidatePath => OutputIsValidForVideoAsync(candidatePath, inputPath, log));
        }

        /// <summary>
        /// Same flow with the general synchronous validator wrapped in a completed task. The log is
        /// optional, and a salvage notice is written before the repair attempt.
        /// </summary>
        private static async Task<bool> ValidateOrRepairOutputAsync(string outputPath, string inputPath = null, CancellationToken ct = default, StringBuilder log = null)
        {
            if (OutputIsValid(outputPath, inputPath))
            {
                return true;
            }

            log?.AppendLine("Output validation: Produced output failed initial validation; attempting salvage repair.");
            return await TryRepairProducedOutputAsync(outputPath, inputPath, log, ct, candidatePath => Task.FromResult(OutputIsValid(candidatePath, inputPath)));
        }

        /// <summary>
        /// Tries to repair an output that failed validation. It analyses the file, repairs only the
        /// fixable issues into a temp file, and rejects a result reported equivalent to the failing
        /// output or repeating an earlier salvage artifact. It then validates the result, replaces
        /// the output with it and validates again. Every failure returns false with a log line, and
        /// cancellation is rethrown.
        /// </summary>
        private static async Task<bool> TryRepairProducedOutputAsync(string outputPath, string inputPath, StringBuilder log, CancellationToken ct, Func<string, Task<bool>> validateCandidateAsync)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(outputPath) || !File.Exists(outputPath))
                {
                    return false;
                }

                // A missing output returns false before analysis. An analysis with no fixable
                // issues ends here without creating a temp file.
                var analysis = await FileRepairProcessor.AnalyzeFileAsync(outputPath, null, ct);
                var fixableIssues = analysis.Issues.Where(issue => issue.IsFixable).ToList();
                if (fixableIssues.Count == 0)
                {
                    log?.AppendLine("Output salvage: Produced output failed validation and no fixable issues were detected.");
                    return false;
                }

                // The temp name keeps the output's extension and adds a fresh GUID, so concurrent
                // salvages do not collide and format detection by extension still works.
                var repairedOutputPath = Path.Combine(Path.GetTempPath(), $"selmelia_output_salvage_{Guid.NewGuid():N}{Path.GetExtension(outputPath)}");
                var repairResult = await FileRepairProcessor.RepairFileAsync(outputPath, repairedOutputPath, fixableIssues, null, ct);
                if (!repairResult.Success || !File.Exists(repairedOutputPath))
                {
                    log?.AppendLine($"Output salvage: Repair failed - {repairResult.ErrorMessage}");
                    CleanupTempFile(repairedOutputPath);
                    return false;
                }

                // The equivalence and repeat checks run before validation, so a repair that
                // changes nothing cannot feed the same file back into another salvage round.
                if (ArtifactsAreEquivalent(outputPath, repairedOutputPath, out var matchedAttempt, out var salvagedChecksum))
                {
                    log?.AppendLine("Output salvage: Repair produced a file identical to the failing output; stopping the repeated salvage loop.");
                    CleanupTempFile(repairedOutputPath);
                    return false;
                }

                if (IsRepeatedArtifactPair("output-salvage", outputPath, repairedOutputPath, out salvagedChecksum))
                {
                    log?.AppendLine("Output salvage: Repair reproduced a previously attempted salvage artifact; stopping the repeated salvage loop.");
                    CleanupTempFile(repairedOutputPath);
                    return false;
                }

                var repairedValid = await validateCandidateAsync(repairedOutputPath);
                if (!repairedValid)
                {
                    // A repeated validation failure for the same candidate gets the stop wording
                    // that TryGetKnownFailureMessage recognises. A first failure gets the plain
                    // message.
                    if (IsRepeatedArtifactFailure("output-salvage-validation", repairedOutputPath, "failed_validation"))
                    {
                        log?.AppendLine("Output salvage: Repaired output is unchanged and keeps failing validation; stopping the repeated salvage loop.");
                    }
                    else
                    {
                        log?.AppendLine("Output salvage: Repaired output still failed validation.");
                    }

                    CleanupTempFile(repairedOutputPath);
                    return false;
                }

                // Deleting first lets File.Move succeed, since Move does not overwrite an existing
                // file. From this point the original output is gone, and if the final validation
                // fails the repaired file stays in its place.
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                File.Move(repairedOutputPath, outputPath);
                if (!await validateCandidateAsync(outputPath))
                {
                    // This is a separate repeat key from the pre-move check, so failures after
                    // finalization are tracked on their own.
                    if (IsRepeatedArtifactFailure("output-salvage-finalization", outputPath, "failed_finalization"))
                    {
                        log?.AppendLine("Output salvage: Repaired output stayed invalid after finalization; stopping the repeated salvage loop.");
                    }
                    else
                    {
                        log?.AppendLine("Output salvage: Repaired output could not be finalized cleanly.");
                    }

                    return false;
                }

                log?.AppendLine("Output salvage: Produced output was repaired and passed validation.");
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log?.AppendLine($"Output salvage: Failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs the conversion on a private copy. The input is copied into a fresh temp directory,
        /// converted and validated there, then copied to the final path and validated again against
        /// the original input. Any failure returns false with a message and cancellation is
        /// rethrown. The staging directory is deleted in every case, with cleanup errors ignored.
        /// </summary>
        private static async Task<(bool Success, string Error)> TryConvertViaFullStagingAsync(
            string inputPath,
            string outputPath,
            Func<string, string, CancellationToken, Task<bool>> convertFunc,
            Func<string, string, CancellationToken, StringBuilder, Task<bool>> validateFunc,
            StringBuilder log,
            CancellationToken ct)
        {
            var stagingDirectory = Path.Combine(Path.GetTempPath(), "SelmeliaRetry", Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(stagingDirectory);

                // Only the original extensions survive staging, so the converter sees input.<ext>
                // and output.<ext>. A path with no extension gives a plain "input" or "output".
                var stagedInputPath = Path.Combine(stagingDirectory, "input" + Path.GetExtension(inputPath));
                var stagedOutputPath = Path.Combine(stagingDirectory, "output" + Path.GetExtension(outputPath));

                await using (var sourceStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                await using (var destinationStream = new FileStream(stagedInputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await sourceStream.CopyToAsync(destinationStream, 81920, ct);
                }

                var success = await convertFunc(stagedInputPath, stagedOutputPath, ct);
                // Validation is skipped when the conversion reports failure. The staged output is
                // validated against the staged input.
                if (!success || !await validateFunc(stagedOutputPath, stagedInputPath, ct, log))
                {
                    return (false, "Full staging conversion failed or produced an invalid output.");
                }

                // The destination directory is created only once a valid staged output exists.
                var destinationDirectory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(destinationDirectory) && !Directory.Exists(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                // The final file is overwritten and then checked again, this time against the
                // original input path rather than the staged copy.
                File.Copy(stagedOutputPath, outputPath, overwrite: true);
                if (!await validateFunc(outputPath, inputPath, ct, log))
                {
                    return (false, "Full staging produced a file, but the final output failed validation after copy.");
                }

                return (true, string.Empty);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, $"Full staging failed - {ex.Message}");
            }
            finally
            {
                try
                {
                    if (Directory.Exists(stagingDirectory))
                    {
                        Directory.Delete(stagingDirectory, recursive: true);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
