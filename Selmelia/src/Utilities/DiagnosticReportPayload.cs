/*
 * Defines the serializable parts of a diagnostic report: an envelope, a record per file, a retry
 * summary and a record per attempt. It also provides a static queue service that writes an
 * envelope as indented JSON into a per-user folder. QueueReport first fills in a missing
 * fingerprint through DiagnosticReportService.ComputeFingerprint and names the file after that
 * fingerprint. It skips the write when a file of that name already exists, so a second envelope
 * with the same fingerprint is not queued. It reports null input and any exception as false
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selmelia.Utilities
{
    /// <summary>
    /// One diagnostic report: what it is about, its metadata, the files it covers and, for retry
    /// reports, the retry summary. The fingerprint identifies duplicates in the local queue.
    /// </summary>
    public sealed class DiagnosticEnvelope
    {
        /// <summary>
        /// Defaults to a new GUID in "N" format (32 hex digits, no hyphens), so each new envelope
        /// gets a distinct id unless one is assigned, as deserialization would do.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Taken in UTC when the object is constructed, not when it is queued.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

        public string Kind { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string Subject { get; set; } = string.Empty;

        public string Summary { get; set; } = string.Empty;

        public string Details { get; set; } = string.Empty;

        /// <summary>
        /// QueueReport keeps a non-blank value as it is and computes one only when this is blank;
        /// whichever value results becomes the queued file name.
        /// </summary>
        public string Fingerprint { get; set; } = string.Empty;

        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        public List<DiagnosticFileRecord> Files { get; set; } = new List<DiagnosticFileRecord>();

        /// <summary>
        /// Left null for reports that carry no retry summary.
        /// </summary>
        public RetryDiagnosticRecord? Retry { get; set; }
    }

    /// <summary>
    /// Original files chosen to go with a report, the ones left out, and a note for the user.
    /// </summary>
    public sealed class DiagnosticAttachmentSelection
    {
        /// <summary>
        /// Get-only, so callers fill this list in place rather than replacing it.
        /// </summary>
        public List<string> Attachments { get; } = new List<string>();

        public List<string> OmittedPaths { get; } = new List<string>();

        public string StatusMessage { get; set; } = string.Empty;
    }

    public sealed class DiagnosticFileRecord
    {
        public string FileName { get; set; } = string.Empty;

        public string InputPathPreview { get; set; } = string.Empty;

        public string OutputPathPreview { get; set; } = string.Empty;

        public string Conversion { get; set; } = string.Empty;

        public string ErrorLog { get; set; } = string.Empty;

        public Dictionary<string, string> Diagnostics { get; set; } = new Dictionary<string, string>();
    }

    public sealed class RetryDiagnosticRecord
    {
        public bool UsedRetryFlow { get; set; }

        public bool UsedFallback { get; set; }

        public bool InputWasRepaired { get; set; }

        public bool ToolRecovered { get; set; }

        public bool ValidationPassed { get; set; }

        public int AttemptsTried { get; set; }

        public int AttemptsTotal { get; set; }

        public string SuccessfulStrategy { get; set; } = string.Empty;

        public string RecoveryRoute { get; set; } = string.Empty;

        public string EngineUsed { get; set; } = string.Empty;

        public string OutputOperation { get; set; } = string.Empty;

        public string OutputValidationResult { get; set; } = string.Empty;

        public string RequestedTargetExtension { get; set; } = string.Empty;

        public string ResolvedTargetExtension { get; set; } = string.Empty;

        public string ResolvedOutputPathPreview { get; set; } = string.Empty;

        public string OutcomeKind { get; set; } = string.Empty;

        public string FallbackReason { get; set; } = string.Empty;

        public string BridgeFormat { get; set; } = string.Empty;

        public string ErrorCategory { get; set; } = string.Empty;

        public string ReasonCode { get; set; } = string.Empty;

        public string RetryLog { get; set; } = string.Empty;

        public List<string> SkippedStrategies { get; set; } = new List<string>();

        public List<RetryAttemptDiagnosticRecord> Attempts { get; set; } = new List<RetryAttemptDiagnosticRecord>();
    }

    public sealed class RetryAttemptDiagnosticRecord
    {
        public int AttemptNumber { get; set; }

        public string StrategyName { get; set; } = string.Empty;

        public bool WasSkipped { get; set; }

        public string Outcome { get; set; } = string.Empty;

        public string ErrorSummary { get; set; } = string.Empty;

        public string OptionSummary { get; set; } = string.Empty;

        public bool ValidationPassed { get; set; }

        public string ValidationResult { get; set; } = string.Empty;

        public string ClassifiedCategory { get; set; } = string.Empty;

        public string RecoveryRoute { get; set; } = string.Empty;

        public string EngineUsed { get; set; } = string.Empty;

        public string OutputOperation { get; set; } = string.Empty;

        public double ElapsedMs { get; set; }

        public bool CleanupPerformed { get; set; }
    }

    /// <summary>
    /// Every path it builds sits in the one queue folder, and that folder is created on demand.
    /// </summary>
    public static class DiagnosticQueueService
    {
        /// <summary>
        /// Only indentation differs from the serializer defaults, so property names are written
        /// with their C# casing.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        public static string GetQueueDirectoryPath()
        {
            // Resolves to LocalApplicationData/Selmelia/diagnostics/queue for the current user.
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Selmelia",
                "diagnostics",
                "queue");

            // Raises no error when the folder already exists, so each call can create it without a
            // prior check.
            Directory.CreateDirectory(path);
            return path;
        }

        public static string BuildQueuedReportPath(string fingerprint)
        {
            // A blank fingerprint gets a fresh GUID. Such reports therefore never share a file
            // name, and the duplicate check in QueueReport cannot match them.
            string safeFingerprint = string.IsNullOrWhiteSpace(fingerprint)
                ? Guid.NewGuid().ToString("N")
                : fingerprint;

            return Path.Combine(GetQueueDirectoryPath(), $"{safeFingerprint}.json");
        }

        public static bool QueueReport(DiagnosticEnvelope envelope, out string queuedPath)
        {
            queuedPath = string.Empty;

            try
            {
                if (envelope == null)
                {
                    return false;
                }

                envelope.Fingerprint = string.IsNullOrWhiteSpace(envelope.Fingerprint)
                    ? DiagnosticReportService.ComputeFingerprint(envelope)
                    : envelope.Fingerprint;

                // Building the path also creates the queue folder, so the existence check and the
                // write below both target a folder that exists.
                queuedPath = BuildQueuedReportPath(envelope.Fingerprint);
                // A file with this name means the same fingerprint is already queued. The method
                // returns false but leaves queuedPath set to that existing file, while a failure
                // leaves it empty; this lets a caller tell a duplicate from an error.
                if (File.Exists(queuedPath))
                {
                    return false;
                }

                File.WriteAllText(queuedPath, System.Text.Json.JsonSerializer.Serialize(envelope, JsonOptions));
                return true;
            }
            catch
            {
                // Clears any path set before the exception, so an empty path always accompanies a
                // failure.
                queuedPath = string.Empty;
                return false;
            }
        }
    }
}
