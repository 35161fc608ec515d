/*
 * Checks a conversion request before any retry strategy runs, and packs every final outcome into a
 * RetryConversionResult. RunSharedPreflightChecks goes through the input and then the output path
 * in a fixed order. It waits briefly on missing, locked or zero-byte inputs, and returns either a
 * failure result or null to let conversion go ahead. Fingerprint helpers hash a file's length,
 * head and tail, so the per-execution state in CurrentRetryExecutionState can spot repeated repair
 * artifacts and repeated failures. SuccessRepaired and FailureResult both pass through
 * FinalizeRetryMetadata, which parses the retry log's attempt headers into records, may swap a
 * failure message for a container or source-capability explanation, and derives the fallback and
 * retry-flow flags.
 */
using System.IO;
using System.Text;
using Selmelia.Utilities;

namespace Selmelia.Modules
{
    public static partial class ConversionRetryOrchestrator
    {
        /// <summary>
        /// Returns null when conversion may proceed, or a finished failure result otherwise;
        /// warnings only go to the log. Input checks (empty path, existence, readability, zero-byte
        /// hydration, AppleDouble sidecar) all run before output checks (empty path, directory
        /// creation, writability), and the long-path and temp-staging notes come last. These
        /// failure results are built without paths, so FinalizeRetryMetadata's container and
        /// capability rewrites never replace their messages.
        /// </summary>
        private static RetryConversionResult? RunSharedPreflightChecks(
            string inputPath,
            string outputPath,
            StringBuilder log,
            int attemptsTotal)
        {
            // Diagnostics are written first so that even an immediate failure below returns a log
            // naming both paths.
            AppendPathDiagnostics(log, inputPath, outputPath);

            if (string.IsNullOrWhiteSpace(inputPath))
            {
                log.AppendLine("Preflight failure: Input path was empty.");
                // A blank input path fails at once with reason code path_failure and category
                // Unknown; nothing else is probed.
                return FailureResult(log, attemptsTotal, ConversionErrorCategory.Unknown, "Input path was empty.", "path_failure");
            }

            // Assigned only inside the output-directory try block; each catch there returns, so
            // any path reaching CanWriteToDirectory has a value.
            string outDir;

            // A missing source may sit on a removable drive or be part of a cloud move that is still
            // in progress, so recheck briefly before failing the conversion outright.
            if (!File.Exists(inputPath))
            {
                log.AppendLine("Preflight warning: Input file does not exist; waiting briefly in case a removable or recently moved source reappears.");
                // On failure, missingDetail holds either the fixed recheck text or an exception
                // message, and it is appended to the log line below.
                if (!TryWaitForInputFileToAppear(inputPath, out var missingDetail))
                {
                    log.AppendLine($"Preflight failure: Source unavailable - {missingDetail}");
                    return FailureResult(
                        log,
                        attemptsTotal,
                        ConversionErrorCategory.Unknown,
                        "Source file is unavailable — it is no longer at the location it was added from. It may have been moved, renamed, deleted, or stored on a drive or sync folder that is currently disconnected. Add the file again and retry.",
                        "source_unavailable");
                }

                // A file that reappears falls through to the readability probe like any other
                // input.
                log.AppendLine("Preflight: Input file became available after the source-unavailable wait.");
            }

            try
            {
                // Opens and at once disposes a read handle only to test access; the share flags
                // let the open go ahead while another process holds the file for writing or
                // deletion.
                using (var probe = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                log.AppendLine($"Preflight failure: Input file is not readable - {ex.Message}");
                // Access denial is the only outcome of this probe that fails preflight outright.
                return FailureResult(log, attemptsTotal, ConversionErrorCategory.PermissionDenied, "Input file could not be read.", "permission_denied");
            }
            catch (IOException ex)
            {
                // No IOException fails preflight. A lock-like error waits through FileLockWaiter
                // and continues whether or not the lock clears, and any other IO error is only
                // logged, so both branches reach the size check.
                if (FileLockWaiter.LooksLikeTransientLock(ex))
                {
                    log.AppendLine($"Preflight warning: Input file appears locked - {ex.Message}");
                    log.AppendLine("Preflight: Waiting briefly for the input lock to clear.");

                    if (!FileLockWaiter.TryWaitForReadableAccess(inputPath, out var inputWaitFailure, 12, 500))
                    {
                        log.AppendLine($"Preflight warning: Input file remained locked after waiting - {inputWaitFailure}");
                        log.AppendLine("Preflight warning: Continuing so processor-level staging and native recovery can still attempt the conversion.");
                    }
                    else
                    {
                        log.AppendLine("Preflight: Input file became readable after the transient lock wait.");
                    }
                }
                else
                {
                    log.AppendLine($"Preflight warning: Input file appears unavailable for direct access - {ex.Message}");
                    log.AppendLine("Preflight warning: Continuing with staged-input recovery enabled instead of failing early.");
                }
            }

            // A cloud placeholder whose data has not been downloaded is 0 bytes. Converting it yields a
            // useless "empty input" error, so first try to hydrate it by reading the full stream and
            // only fail if there is still no data after that.
            try
            {
                // Only an existing file reporting Length 0 enters hydration; a file still missing
                // at this point skips the block and later checks handle it.
                if (File.Exists(inputPath) && new FileInfo(inputPath).Length == 0)
                {
                    bool hydrated = TryHydrateZeroByteInput(inputPath, log);
                    long finalLength = 0;
                    // A failed re-read leaves finalLength at 0, which counts as still empty below.
                    try { finalLength = new FileInfo(inputPath).Length; } catch { }

                    // Both must hold to continue: hydration reported data, and the length re-read
                    // afterwards is positive. For example, bytes read while FileInfo still says 0
                    // still fail as empty input.
                    if (!hydrated || finalLength == 0)
                    {
                        log.AppendLine("Preflight failure: Input file is empty (0 bytes).");
                        return FailureResult(
                            log,
                            attemptsTotal,
                            ConversionErrorCategory.InputCorrupt,
                            "The input file is empty (0 bytes), so there is no data to convert. If it is stored in a cloud service (OneDrive, iCloud, Dropbox, Google Drive) it may be \"online-only\": open it once in File Explorer, or right-click it and choose \"Always keep on this device\", to download it, then try the conversion again.",
                            "empty_input");
                    }

                    // The logged size is the re-read length, not the byte count the hydrator saw.
                    log.AppendLine($"Preflight: Input was a 0-byte online-only placeholder; hydrated to {finalLength} bytes and continuing.");
                }
            }
            catch (IOException)
            {
                // Size/attribute probing failed transiently; let downstream handling deal with it.
            }

            // The sidecar probe runs after hydration, so a "._" placeholder gets its data before
            // its header is inspected.
            if (IsAppleDoubleSidecar(inputPath, log))
            {
                var sidecarName = Path.GetFileName(inputPath);
                // Strips the prefix so the message can name the real file, e.g. "._photo.jpg"
                // becomes "photo.jpg"; a name of exactly "._" leaves an empty string and takes the
                // generic wording below.
                if (sidecarName.StartsWith("._", StringComparison.Ordinal))
                {
                    sidecarName = sidecarName.Substring(2);
                }

                log.AppendLine("Preflight failure: Input is a macOS AppleDouble (\"._\") metadata sidecar, not real content.");
                return FailureResult(
                    log,
                    attemptsTotal,
                    ConversionErrorCategory.InputCorrupt,
                    "This is a macOS \"._\" companion file (AppleDouble) that only stores Finder metadata and resource-fork data — it is not an actual image or document, so there is nothing to convert. "
                    + (string.IsNullOrWhiteSpace(sidecarName)
                        ? "Convert the real file (the one without the leading \"._\" in its name) instead."
                        : $"Convert the real file \"{sidecarName}\" (without the leading \"._\") instead."),
                    "apple_double_sidecar");
            }

            // Because output checks come after all input checks, a bad input is reported even when
            // the output path is also blank.
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                log.AppendLine("Preflight failure: Output path was empty.");
                return FailureResult(log, attemptsTotal, ConversionErrorCategory.Unknown, "Output path was empty.", "path_failure");
            }

            try
            {
                // A bare file name such as "out.png" has no directory part, so the current working
                // directory is used and created instead.
                outDir = Path.GetDirectoryName(outputPath);
                if (string.IsNullOrWhiteSpace(outDir))
                {
                    outDir = Directory.GetCurrentDirectory();
                }

                // Succeeds without change when the directory already exists, so this also serves
                // as an existence check.
                Directory.CreateDirectory(outDir);
            }
            catch (UnauthorizedAccessException ex)
            {
                log.AppendLine($"Preflight failure: Output directory is not accessible - {ex.Message}");
                return FailureResult(log, attemptsTotal, ConversionErrorCategory.PermissionDenied, "Output directory is not accessible.", "permission_denied");
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                log.AppendLine($"Preflight failure: Output path is invalid - {ex.Message}");
                return FailureResult(log, attemptsTotal, ConversionErrorCategory.Unknown, "Output path is invalid.", "path_failure");
            }

            // Unlike the input lock wait, an output directory that stays unwritable is a hard
            // failure, and the wait detail is appended to the user-facing message.
            if (!CanWriteToDirectory(outDir))
            {
                log.AppendLine("Preflight warning: Output directory is not writable, waiting for lock to clear.");

                if (FileLockWaiter.TryWaitForWritableAccess(outDir, out var outputWaitFailure, 6, 500))
                {
                    log.AppendLine("Preflight: Output directory became writable after waiting.");
                }
                else
                {
                    log.AppendLine($"Preflight failure: Output directory is still not writable - {outputWaitFailure}");
                    return FailureResult(
                        log,
                        attemptsTotal,
                        ConversionErrorCategory.PermissionDenied,
                        $"Cannot access output directory: {outDir}. {outputWaitFailure}",
                        "permission_denied");
                }
            }

            // Paths of 240 characters or more only produce a log note; nothing about the paths is
            // changed here.
            if (SafePathLength(inputPath) >= 240 || SafePathLength(outputPath) >= 240)
            {
                log.AppendLine("Preflight warning: Long path detected; staged path fallback may be required.");
            }

            try
            {
                // Informational only: the result is logged as true or false, and even an exception
                // here never fails preflight.
                var tempCanWrite = CanWriteToDirectory(Path.GetTempPath());
                log.AppendLine($"Preflight: tempStagingAvailable={tempCanWrite}");
            }
            catch (Exception ex)
            {
                log.AppendLine($"Preflight warning: Could not verify temp staging availability - {ex.Message}");
            }

            // Null tells the caller every check passed or was downgraded to a warning.
            return null;
        }

        // macOS Finder / network shares / Unix archivers write AppleDouble "resource fork" sidecars named
        // "._<original-name>". They are NOT real documents — they carry only Finder metadata and the old
        // Mac Resource Fork, yet they still carry a convertible extension. Fail up front with a clear
        // message instead of burning retries on them.
        private static bool IsAppleDoubleSidecar(string inputPath, StringBuilder log)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(inputPath))
                {
                    return false;
                }

                // The name test runs first, so ordinary inputs are never opened by this probe.
                if (!Path.GetFileName(inputPath).StartsWith("._", StringComparison.Ordinal))
                {
                    return false;
                }

                var magic = new byte[4];
                using (var stream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A "._" file shorter than four bytes cannot hold the header, so it is not
                    // treated as a sidecar.
                    if (stream.Read(magic, 0, 4) < 4)
                    {
                        return false;
                    }
                }

                // AppleDouble header is the fixed big-endian magic 00 05 16 07.
                return magic[0] == 0x00 && magic[1] == 0x05 && magic[2] == 0x16 && magic[3] == 0x07;
            }
            catch (Exception ex)
            {
                // Any probe error is logged and reported as "not a sidecar", letting conversion
                // continue rather than failing on the probe itself.
                if (log != null)
                {
                    log.AppendLine($"Preflight warning: AppleDouble probe failed - {ex.Message}");
                }

                return false;
            }
        }

        // A source can momentarily fail an existence check while a drive reconnects or a move is still
        // completing. A short bounded recheck covers that window; a genuinely missing file still reports
        // source-unavailable after about 0.75 s.
        private static bool TryWaitForInputFileToAppear(string inputPath, out string message)
        {
            message = string.Empty;

            try
            {
                const int attempts = 5;
                const int delayMs = 150;

                // The sleep also follows the fifth check, so a missing file costs all five waits
                // of 150 ms before false is returned.
                for (var attempt = 1; attempt <= attempts; attempt++)
                {
                    if (File.Exists(inputPath))
                    {
                        return true;
                    }

                    Thread.Sleep(delayMs);
                }

                message = "input bytes are still unavailable after a short recheck";
                return false;
            }
            catch (Exception ex)
            {
                // An exception ends the wait at once and its message replaces the fixed text.
                message = ex.Message;
                return false;
            }
        }

        // Zero-byte inputs that cloud-sync providers register as "online-only" report Length 0 and carry
        // the Offline / ReparsePoint / RECALL_ON_* attributes. Reading the whole stream back wakes the sync
        // driver to fetch the real data locally. Bounded retries cover the window where the provider is
        // still materializing it.
        private static bool TryHydrateZeroByteInput(string inputPath, StringBuilder log)
        {
            FileAttributes attributes;
            try
            {
                // If attributes cannot be read, the method returns false, so the caller fails the
                // input as empty.
                attributes = File.GetAttributes(inputPath);
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.AppendLine($"Preflight: Could not read input attributes for cloud-placeholder check - {ex.Message}");
                }

                return false;
            }

            // FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x00040000, FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000.
            const int recallOnOpen = 0x00040000;
            const int recallOnDataAccess = 0x00400000;

            // Any one flag qualifies. A plain empty file carrying none of them returns false at
            // once, which the caller reports as empty input without retrying.
            var treatedAsPlaceholder =
                (attributes & FileAttributes.Offline) != 0
                || (attributes & FileAttributes.ReparsePoint) != 0
                || ((int)attributes & (recallOnOpen | recallOnDataAccess)) != 0;

            if (!treatedAsPlaceholder)
            {
                return false;
            }

            log?.AppendLine("Preflight: Input is 0 bytes but flagged as an online-only cloud placeholder; attempting to download (hydrate) it.");

            const int maxAttempts = 8;
            const int attemptDelayMs = 750;
            // The 81920-byte buffer is reused across attempts; the bytes are thrown away and only
            // their count matters.
            var streamBuffer = new byte[81920];

            // Up to 8 attempts with a 750 ms sleep after each, so an input that never downloads
            // blocks for about 8 × 750 = 6000 ms.
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    using (var hydrator = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        long totalRead = 0;
                        int read;
                        while ((read = hydrator.Read(streamBuffer, 0, streamBuffer.Length)) > 0)
                        {
                            totalRead += read;
                        }

                        // A full read that returns zero bytes is not success; it falls through to
                        // the length re-check and the wait.
                        if (totalRead > 0)
                        {
                            log?.AppendLine($"Preflight: Cloud placeholder hydrated ({totalRead} bytes read).");
                            return true;
                        }
                    }
                }
                catch (IOException hydrateEx)
                {
                    // Transient while the provider is still materializing the range; retry after a short wait.
                    if (log != null)
                    {
                        // Logs and then goes on to the length check and sleep, so an IO error uses
                        // up one attempt rather than ending hydration.
                        log.AppendLine($"Preflight: Hydration attempt {attempt} not ready yet - {hydrateEx.Message}");
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.AppendLine($"Preflight: Hydration attempt {attempt} failed - {ex.Message}");
                    }

                    // Any non-IO exception ends hydration at once, with no further attempts.
                    return false;
                }

                try
                {
                    // Catches a provider that filled in the file even though the stream reported
                    // no bytes on this attempt.
                    if (new FileInfo(inputPath).Length > 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    // Ignore and retry below.
                }

                Thread.Sleep(attemptDelayMs);
            }

            log?.AppendLine("Preflight: Cloud placeholder did not download within the wait window.");
            return false;
        }

        /// <summary>
        /// Returns uppercase hex SHA-256 over the 8-byte file length, the first 64 KiB and, for
        /// larger files, up to 64 KiB from the end. An empty string means no fingerprint: a blank
        /// or missing path, or any error while reading. Two files of equal length that differ only
        /// between head and tail give the same fingerprint.
        /// </summary>
        private static string ComputeArtifactFingerprint(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return string.Empty;
                }

                using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(
                    System.Security.Cryptography.HashAlgorithmName.SHA256);
                var info = new FileInfo(path);
                hasher.AppendData(BitConverter.GetBytes(info.Length));

                var buffer = new byte[64 * 1024];
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var headRead = stream.Read(buffer, 0, buffer.Length);
                if (headRead > 0)
                {
                    hasher.AppendData(buffer, 0, headRead);
                }

                if (info.Length > buffer.Length)
                {
                    // The tail never starts before the head ends, so no byte is hashed twice. For
                    // a 102400-byte file the head covers 0–65535, and tailStart = max(65536,
                    // 102400 − 65536 = 36864) = 65536, so the last 36864 bytes are read.
                    var tailStart = Math.Max(headRead, info.Length - buffer.Length);
                    stream.Seek(tailStart, SeekOrigin.Begin);
                    var tailRead = stream.Read(buffer, 0, buffer.Length);
                    if (tailRead > 0)
                    {
                        hasher.AppendData(buffer, 0, tailRead);
                    }
                }

                return Convert.ToHexString(hasher.GetHashAndReset());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True only when both fingerprints are non-empty and equal, so two missing or unreadable
        /// files never count as equivalent; both fingerprints are returned for logging either way.
        /// </summary>
        private static bool ArtifactsAreEquivalent(
            string firstPath,
            string secondPath,
            out string firstFingerprint,
            out string secondFingerprint)
        {
            firstFingerprint = ComputeArtifactFingerprint(firstPath);
            secondFingerprint = ComputeArtifactFingerprint(secondPath);
            return !string.IsNullOrWhiteSpace(firstFingerprint)
                && string.Equals(firstFingerprint, secondFingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds the key context|source fingerprint|candidate fingerprint to the current execution's
        /// SeenRepairArtifacts, and reports a repeat only when Add says the key was already
        /// present. The first sighting therefore returns false and records it.
        /// </summary>
        private static bool IsRepeatedArtifactPair(
            string context,
            string sourcePath,
            string candidatePath,
            out string candidateFingerprint)
        {
            candidateFingerprint = string.Empty;
            var state = CurrentRetryExecutionState.Value;
            // With no retry execution in progress there is no history to compare against, so
            // nothing is ever a repeat.
            if (state == null)
            {
                return false;
            }

            // The source fingerprint may be empty and is still used in the key; only the candidate
            // must have one.
            var sourceFingerprint = ComputeArtifactFingerprint(sourcePath);
            candidateFingerprint = ComputeArtifactFingerprint(candidatePath);
            // A candidate with no fingerprint is neither recorded nor reported as a repeat.
            if (string.IsNullOrWhiteSpace(candidateFingerprint))
            {
                return false;
            }

            var key = $"{context}|{sourceFingerprint}|{candidateFingerprint}";
            return !state.SeenRepairArtifacts.Add(key);
        }

        /// <summary>
        /// Works like IsRepeatedArtifactPair, but keys on context, the artifact's fingerprint and a
        /// normalized failure token. The same output failing the same way within one retry
        /// execution is then flagged on its second occurrence.
        /// </summary>
        private static bool IsRepeatedArtifactFailure(string context, string artifactPath, string? failureText)
        {
            var state = CurrentRetryExecutionState.Value;
            if (state == null)
            {
                return false;
            }

            var artifactFingerprint = ComputeArtifactFingerprint(artifactPath);
            if (string.IsNullOrWhiteSpace(artifactFingerprint))
            {
                return false;
            }

            // The normalized token makes failures that differ only in numbers or ids fall into the
            // same key.
            var key = $"{context}|{artifactFingerprint}|{NormalizeFailureLoopToken(failureText)}";
            return !state.SeenArtifactFailures.Add(key);
        }

        /// <summary>
        /// Builds reasonCode|text, where the text is trimmed and lowercased, runs of 8 or more hex
        /// characters become #, and then every digit run becomes #. For example "Error 42 at
        /// 0x1a2b3c4d" becomes "error 42 at 0x#" and then "error # at #x#". Blank input gives
        /// "unknown".
        /// </summary>
        private static string NormalizeFailureLoopToken(string? failureText)
        {
            if (string.IsNullOrWhiteSpace(failureText))
            {
                return "unknown";
            }

            // Classify receives null as its first argument, so the category here comes from the
            // text alone.
            var category = ConversionErrorClassifier.Classify(null, failureText);
            var normalized = failureText.Trim().ToLowerInvariant();
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"[a-f0-9]{8,}", "#");
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\d+", "#");
            return $"{ConversionErrorClassifier.GetNormalizedReasonCode(category)}|{normalized}";
        }

        /// <summary>
        /// Builds a validated success. ReasonCode is filled only when a category is passed, and
        /// ValidationPassed is always true. FinalizeRetryMetadata then derives the counts and
        /// flags, including UsedRetryFlow, which decides whether a repair report is sent.
        /// </summary>
        private static RetryConversionResult SuccessRepaired(
            string inputPath,
            string outputPath,
            StringBuilder log,
            int attemptsTotal,
            string? successfulStrategy = null,
            ConversionErrorCategory? errorCategory = null,
            bool inputWasRepaired = false,
            bool toolRecovered = false,
            bool usedBridgeConversion = false,
            string? bridgeFormat = null)
        {
            // The progress session, if any, is marked complete before the result is built.
            CurrentRetryProgressSession.Value?.Complete();
            log?.AppendLine("Final result: Success - conversion succeeded and output was validated.");
            var result = new RetryConversionResult
            {
                Success = true,
                RetryLog = log?.ToString() ?? string.Empty,
                SuccessfulStrategy = successfulStrategy,
                ErrorCategory = errorCategory,
                ReasonCode = errorCategory.HasValue
                    ? ConversionErrorClassifier.GetNormalizedReasonCode(errorCategory)
                    : string.Empty,
                InputWasRepaired = inputWasRepaired,
                ToolRecovered = toolRecovered,
                UsedBridgeConversion = usedBridgeConversion,
                BridgeFormat = bridgeFormat,
                ValidationPassed = true
            };

            FinalizeRetryMetadata(result, attemptsTotal, inputPath, outputPath);

            // A success that needed the retry flow is reported silently so recovery paths can be tracked.
            if (result.UsedRetryFlow)
            {
                BugReportHelper.SendSilentRepairReportAsync(
                    Path.GetFileName(inputPath),
                    inputPath,
                    (result.ResolvedTargetExtension ?? Path.GetExtension(outputPath)).TrimStart('.'),
                    result);
            }

            return result;
        }

        /// <summary>
        /// Builds a failed result. The final error is rewritten by NormalizeFailureMessage using
        /// the full log and the category. An explicit reasonCode wins, then the category's
        /// normalized code, then an empty string. Only when inputPath is given can
        /// FinalizeRetryMetadata later swap the message for a container or capability explanation.
        /// </summary>
        private static RetryConversionResult FailureResult(
            StringBuilder log,
            int attemptsTotal,
            ConversionErrorCategory? errorCategory,
            string finalError,
            string reasonCode = null,
            string inputPath = null,
            string outputPath = null)
        {
            var normalizedFinalError = NormalizeFailureMessage(log?.ToString(), finalError, errorCategory);

            var result = new RetryConversionResult
            {
                Success = false,
                RetryLog = log?.ToString() ?? string.Empty,
                FinalError = normalizedFinalError,
                ErrorCategory = errorCategory,
                ReasonCode = !string.IsNullOrWhiteSpace(reasonCode)
                    ? reasonCode
                    : errorCategory.HasValue
                        ? ConversionErrorClassifier.GetNormalizedReasonCode(errorCategory)
                        : string.Empty,
                ValidationPassed = false
            };

            FinalizeRetryMetadata(result, attemptsTotal, inputPath, outputPath);
            return result;
        }

        /// <summary>
        /// Returns true with a user message when the file's header contradicts its extension. False
        /// means no better explanation is available, including for every exception and for formats
        /// missing from the signature table.
        /// </summary>
        private static bool TryDescribeUnrecognizedContainer(string inputPath, out string? message)
        {
            message = null;

            try
            {
                if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
                {
                    return false;
                }

                var ext = Path.GetExtension(inputPath)?.ToLowerInvariant() ?? string.Empty;
                // The first table entry whose Ext list contains the lowercased extension is the
                // expected format; on no match, FirstOrDefault gives the default element, whose
                // Magic is null.
                var expected = ContainerSignatures.FirstOrDefault(s => s.Ext.Contains(ext));
                if (expected.Magic == null)
                {
                    // The format has no entry in the known-signature table, so the header cannot be
                    // proven wrong; fall through to the normal diagnostics.
                    return false;
                }

                var head = new byte[64];
                int read;
                using (var stream = File.OpenRead(inputPath))
                {
                    read = stream.Read(head, 0, head.Length);
                }

                // Fewer than 8 bytes is too little header to judge, so the normal diagnostics are
                // kept.
                if (read < 8)
                {
                    return false;
                }

                // A header that matches the expected signature is treated as correct, so no
                // mismatch message is produced.
                if (MatchesSignature(head, read, expected.Magic, expected.Offset))
                {
                    return false;
                }

                foreach (var other in ContainerSignatures)
                {
                    // This compares array references, which skips the expected entry itself and
                    // any entry sharing its Magic array.
                    if (other.Magic == expected.Magic)
                    {
                        continue;
                    }

                    if (MatchesSignature(head, read, other.Magic, other.Offset))
                    {
                        // The message suggests the first extension listed for the format the
                        // header actually matched.
                        var suggestExt = other.Ext[0];
                        message =
                            $"This file is named \"{Path.GetFileName(inputPath)}\" but its contents are actually {other.Name}, not {expected.Name}. " +
                            $"It was most likely renamed. Change the extension to \"{suggestExt}\" and convert it again.";
                        return true;
                    }
                }

                var fileName = Path.GetFileName(inputPath);
                // When no known header matches, entropy separates data that looks encrypted or
                // compressed from a plain wrong or truncated header.
                if (LooksLikeHighEntropyData(inputPath))
                {
                    message =
                        $"\"{fileName}\" does not contain {expected.Name} data — the expected header is missing " +
                        "and the contents appear to be encrypted or already compressed. It may be a file that was " +
                        "renamed from another format, an incomplete download, or a protected/DRM file. Nothing can convert it in this state.";
                    return true;
                }

                // The extension is shown uppercase without its dot, e.g. ".webp" becomes "WEBP".
                message =
                    $"\"{fileName}\" does not have a valid {expected.Name} header, so it is not a readable {ext.TrimStart('.').ToUpperInvariant()} file. " +
                    "It may have been renamed from another format, or " +
                    "the download may be incomplete.";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Explain source formats that are recognised but hold no convertible media (MIDI scores, DVD
        // navigation files) instead of the generic "could not be converted" string.
        private static bool TryDescribeUnsupportedSourceCapability(string inputPath, string outputPath, out string message)
        {
            message = null;

            var ext = Path.GetExtension(inputPath)?.ToLowerInvariant() ?? string.Empty;
            var targetExt = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? string.Empty;

            if (ext.Length == 0)
            {
                return false;
            }

            switch (ext)
            {
                // Any of these four extensions gets the same synthesizer explanation.
                case ".mid":
                case ".midi":
                case ".kar":
                case ".rmi":
                    // For example ".mp3" becomes "MP3"; an empty or one-character target extension
                    // falls back to the word "audio".
                    var targetLabel = targetExt.Length > 1 ? targetExt.TrimStart('.').ToUpperInvariant() : "audio";
                    message =
                        "A MIDI file stores note instructions for an instrument, not recorded sound, so it " +
                        $"cannot be turned into {targetLabel} directly — that needs a synthesizer and a soundfont, which Selmelia does not include. " +
                        "Play the file in a program that has a synthesizer (most DAWs, or Windows Media Player) and record or export the audio from there, then convert that file.";
                    return true;
                case ".bup":
                case ".ifo":
                    message =
                        $"A {ext.TrimStart('.').ToUpperInvariant()} file is a DVD navigation file — it holds the disc's menu and chapter structure, not the video itself. " +
                        "The video is stored in the VOB files in the same VIDEO_TS folder (VTS_01_1.VOB and similar). Convert those instead.";
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Compares magic against head starting at offset, but only within the read bytes; a read
        /// too short to cover offset plus magic length fails instead of reading past the data.
        /// </summary>
        private static bool MatchesSignature(byte[] head, int read, byte[] magic, int offset)
        {
            if (read < offset + magic.Length)
            {
                return false;
            }

            for (var i = 0; i < magic.Length; i++)
            {
                if (head[offset + i] != magic[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Computes Shannon entropy in bits per byte over the first 4096 bytes at most, and treats
        /// 7.5 or more (the maximum is 8) as encrypted or compressed. Fewer than 512 bytes, or any
        /// error, gives false. For example, 4096 bytes spread evenly with 16 of each value give p =
        /// 1/256 and exactly 8 bits.
        /// </summary>
        private static bool LooksLikeHighEntropyData(string path)
        {
            try
            {
                var buffer = new byte[4096];
                int read;
                using (var stream = File.OpenRead(path))
                {
                    read = stream.Read(buffer, 0, buffer.Length);
                }

                if (read < 512)
                {
                    return false;
                }

                var histogram = new int[256];
                for (var i = 0; i < read; i++)
                {
                    histogram[buffer[i]]++;
                }

                double entropy = 0;
                foreach (var count in histogram)
                {
                    if (count == 0)
                    {
                        continue;
                    }

                    var p = count / (double)read;
                    entropy -= p * Math.Log(p, 2);
                }

                return entropy >= 7.5;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Message rewrites apply only to failures, and a container mismatch takes precedence over
        /// an unsupported source. The retry log is then parsed into attempt records, which give the
        /// tried and total counts, the distinct skipped strategy names and, when missing, the
        /// successful strategy. UsedFallback is only ever set true here, never cleared, and
        /// UsedRetryFlow and the inferences after it read it, so the order of these steps matters.
        /// </summary>
        private static void FinalizeRetryMetadata(RetryConversionResult result, int attemptsTotal, string inputPath = null, string outputPath = null)
        {
            if (result == null)
            {
                return;
            }

            if (!result.Success && TryDescribeUnrecognizedContainer(inputPath, out var containerMessage))
            {
                result.FinalError = containerMessage;
                result.ReasonCode = "container_mismatch";
            }
            else if (!result.Success && TryDescribeUnsupportedSourceCapability(inputPath, outputPath, out var capabilityMessage))
            {
                result.FinalError = capabilityMessage;
                result.ReasonCode = "unsupported_source";
            }

            var sameFormat = PathsShareExtension(inputPath, outputPath);
            result.AttemptRecords = BuildAttemptRecords(result.RetryLog, result.Success, result.SuccessfulStrategy, result.ErrorCategory, sameFormat, inputPath, outputPath);
            result.AttemptsTried = result.AttemptRecords.Count(r => !r.WasSkipped);
            // An attemptsTotal of zero or less falls back to the parsed record count, which
            // includes skipped attempts.
            result.AttemptsTotal = attemptsTotal > 0 ? attemptsTotal : result.AttemptRecords.Count;
            result.SkippedStrategies = result.AttemptRecords
                .Where(r => r.WasSkipped)
                .Select(r => r.StrategyName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (string.IsNullOrWhiteSpace(result.SuccessfulStrategy) && result.Success)
            {
                // A success with one tried attempt (or none parsed) is labelled original; with
                // more, InferSuccessfulStrategy picks from the records.
                result.SuccessfulStrategy = result.AttemptsTried <= 1 ? "original" : InferSuccessfulStrategy(result.AttemptRecords);
            }

            if (result.ToolRecovered || result.UsedBridgeConversion || result.InputWasRepaired)
            {
                result.UsedFallback = true;
            }

            // Any named strategy other than original, compared case-insensitively, counts as a
            // fallback.
            if (!string.IsNullOrWhiteSpace(result.SuccessfulStrategy)
                && !string.Equals(result.SuccessfulStrategy, "original", StringComparison.OrdinalIgnoreCase))
            {
                result.UsedFallback = true;
            }

            result.WasRepaired = result.InputWasRepaired;
            // For example, two tried attempts make UsedRetryFlow true even when nothing else was
            // flagged.
            result.UsedRetryFlow = result.AttemptsTried > 1 || result.ToolRecovered || result.UsedFallback || result.InputWasRepaired;

            result.RecoveryRoute = InferRecoveryRoute(result);
            result.EngineUsed = InferEngineUsed(inputPath, outputPath, result.RetryLog, result.SuccessfulStrategy, result.AttemptRecords);
            result.OutputOperation = InferOutputOperation(inputPath, outputPath, result.InputWasRepaired, result.SuccessfulStrategy);
            // Copies the top-level validation flag as text; for a failure built by FailureResult
            // this is always "failed".
            result.OutputValidationResult = result.ValidationPassed ? "passed" : "failed";

            // Classification runs last because it may depend on every field set above.
            FinalizeOutcomeClassification(result, outputPath);
        }

        /// <summary>
        /// Copies the route plan's requested and resolved targets onto an already finalized result.
        /// A closest-valid fallback forces UsedFallback and UsedRetryFlow to true, and
        /// classification is rerun against the resolved output path. A null result or plan returns
        /// the result unchanged.
        /// </summary>
        private static RetryConversionResult ApplyRoutePlanOutcome(RetryConversionResult result, ConversionRoutePlan? routePlan)
        {
            if (result == null || routePlan == null)
            {
                return result!;
            }

            result.RequestedTargetExtension = routePlan.RequestedOutputExtension ?? string.Empty;
            result.ResolvedTargetExtension = routePlan.ResolvedOutputExtension ?? string.Empty;
            result.ResolvedOutputPath = routePlan.ResolvedOutputPath ?? string.Empty;

            if (routePlan.UsesClosestValidFallback)
            {
                result.FallbackReason = routePlan.FallbackReason ?? string.Empty;
                result.UsedFallback = true;
                result.UsedRetryFlow = true;
            }

            FinalizeOutcomeClassification(result, routePlan.ResolvedOutputPath);
            return result;
        }

        /// <summary>
        /// Rebuilds the attempt history from log text. Each line like "=== Attempt 2: salvage ==="
        /// opens a record, and the lines after it, up to the next header, fill it in. Lines before
        /// the first header are ignored, and a blank log yields an empty list.
        /// </summary>
        private static List<RetryAttemptRecord> BuildAttemptRecords(string retryLog, bool finalSuccess, string? successfulStrategy, ConversionErrorCategory? errorCategory, bool sameFormat, string inputPath, string outputPath)
        {
            var records = new List<RetryAttemptRecord>();
            if (string.IsNullOrWhiteSpace(retryLog))
            {
                return records;
            }

            RetryAttemptRecord current = null;
            foreach (var rawLine in retryLog.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                var line = rawLine?.Trim();
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var header = System.Text.RegularExpressions.Regex.Match(line, @"^=== Attempt\s+(\d+):\s+(.+?)\s+===$");
                if (header.Success)
                {
                    if (current != null)
                    {
                        records.Add(current);
                    }

                    current = new RetryAttemptRecord
                    {
                        AttemptNumber = int.TryParse(header.Groups[1].Value, out var num) ? num : records.Count + 1,
                        StrategyName = header.Groups[2].Value.Trim()
                    };

                    // The overall error category is attached only to the record numbered 1, not to
                    // later attempts.
                    if (current.AttemptNumber == 1 && errorCategory.HasValue)
                    {
                        current.ClassifiedCategory = errorCategory;
                    }

                    continue;
                }

                if (current == null)
                {
                    continue;
                }

                // Must run before the general "Result: " test, which would otherwise mark a
                // skipped attempt as failed.
                if (line.StartsWith("Result: Skipped", StringComparison.OrdinalIgnoreCase))
                {
                    current.WasSkipped = true;
                    current.Outcome = "skipped";
                    current.ErrorSummary = TrimResultPrefix(line);
                    continue;
                }

                if (line.StartsWith("Result: ", StringComparison.OrdinalIgnoreCase))
                {
                    current.ErrorSummary = TrimResultPrefix(line);
                    // The outcome comes from the start of the trimmed result text; anything not
                    // starting with Exception or Success counts as failed.
                    if (current.ErrorSummary.StartsWith("Exception", StringComparison.OrdinalIgnoreCase))
                    {
                        current.Outcome = "exception";
                    }
                    else if (current.ErrorSummary.StartsWith("Success", StringComparison.OrdinalIgnoreCase))
                    {
                        current.Outcome = "success";
                    }
                    else
                    {
                        current.Outcome = "failed";
                    }

                    continue;
                }

                // These four prefixes build up in OptionSummary, joined by "; ", in log order.
                if (line.StartsWith("Trying alternate codec:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Compatibility fallback:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Classification:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Engine detail:", StringComparison.OrdinalIgnoreCase))
                {
                    current.OptionSummary = string.IsNullOrWhiteSpace(current.OptionSummary)
                        ? line
                        : current.OptionSummary + "; " + line;

                    if (line.StartsWith("Engine detail:", StringComparison.OrdinalIgnoreCase))
                    {
                        // If several engine lines appear, the last one wins.
                        current.EngineUsed = line.Substring("Engine detail:".Length).Trim();
                    }
                }
            }

            if (current != null)
            {
                records.Add(current);
            }

            // The final record is the last non-skipped one. It takes its outcome from the overall
            // result only if its own log section never wrote a Result line.
            var finalRecord = records.LastOrDefault(r => !r.WasSkipped);
            if (finalRecord != null)
            {
                if (string.IsNullOrWhiteSpace(finalRecord.Outcome))
                {
                    finalRecord.Outcome = finalSuccess ? "success" : "failed";
                    finalRecord.ValidationPassed = finalSuccess;
                    if (finalSuccess && !string.IsNullOrWhiteSpace(successfulStrategy))
                    {
                        finalRecord.OptionSummary = string.IsNullOrWhiteSpace(finalRecord.OptionSummary)
                            ? $"Successful strategy: {successfulStrategy}"
                            : finalRecord.OptionSummary + "; Successful strategy: " + successfulStrategy;
                    }
                }
            }

            if (finalSuccess && finalRecord != null)
            {
                // An overall success marks the final record as validated even if its own Result
                // line said failed.
                finalRecord.ValidationPassed = true;
            }

            // Derived recovery metadata, populated for every attempt record so each has a
            // route, engine, operation and validation tag.
            foreach (var record in records)
            {
                // The record's route is just its strategy name, or "unknown" when the name is
                // blank.
                record.RecoveryRoute = string.IsNullOrWhiteSpace(record.StrategyName) ? "unknown" : record.StrategyName;

                if (string.IsNullOrWhiteSpace(record.EngineUsed))
                {
                    // An engine named in the log is kept; only records without one are inferred.
                    record.EngineUsed = InferAttemptEngine(inputPath, outputPath, record);
                }

                // The repaired argument is true when the strategy name contains "repair" or
                // "salvage", ignoring case.
                record.OutputOperation = InferOutputOperation(inputPath, outputPath,
                    record.StrategyName?.Contains("repair", StringComparison.OrdinalIgnoreCase) == true ||
                    record.StrategyName?.Contains("salvage", StringComparison.OrdinalIgnoreCase) == true,
                    record.StrategyName);

                record.ValidationResult = InferValidationResult(record);
            }

            return records;
        }

        // Skipped and validated records are tagged directly; otherwise the outcome tag decides.
        private static string InferValidationResult(RetryAttemptRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            if (record.WasSkipped)
            {
                return "skipped";
            }

            if (record.ValidationPassed)
            {
                return "passed";
            }

            // A record with no Result line that was not the final one has an empty outcome and
            // maps to unknown.
            return record.Outcome switch
            {
                "failed" => "failed",
                "exception" => "failed",
                "success" => "passed",
                _ => "unknown"
            };
        }
    }
}
