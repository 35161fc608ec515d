/*
 * Builds diagnostic reports ("envelopes") for conversion failures, retry successes, license
 * activation failures and support requests, then renders them as text, a short email body, or a
 * text file in the temp folder. Each builder fills the envelope's titles and summary, adds
 * per-file records and metadata, and computes the fingerprint last, so the hash covers everything
 * set before it. File paths are reduced to previews that keep only the root, the immediate parent
 * folder and the file name. Most file-system probes swallow their exceptions and record a fallback
 * value, so a report can still be built when the disk or a path misbehaves.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Selmelia.Modules;

namespace Selmelia.Utilities;

public static class DiagnosticReportService
{
    /// <summary>
    /// Per-file attachment cap of 10 MiB (10,485,760 bytes); the check uses "&gt;", so a file of
    /// exactly this size is still accepted.
    /// </summary>
    private const long MaxIndividualAttachmentBytes = 10L * 1024L * 1024L;
    /// <summary>
    /// Cap on the sum of all accepted attachments, 20 MiB; omitted files do not count toward it.
    /// </summary>
    private const long MaxCombinedAttachmentBytes = 20L * 1024L * 1024L;

    /// <summary>
    /// Turns the manual bug-report list of failed conversions into one envelope with a file record
    /// per entry, in list order. Each tuple element may be null: names become empty and paths go
    /// through the preview and diagnostic helpers, which handle blanks.
    /// </summary>
    public static DiagnosticEnvelope BuildConversionFailureEnvelope(List<(string FileName, string ErrorLog, string InputPath, string TargetFormat, string OutputPath)> failedFiles)
    {
        // A null list is treated as empty, so the summary reads "0 conversion failure(s)" and
        // fileCount is "0" instead of throwing.
        failedFiles ??= new List<(string FileName, string ErrorLog, string InputPath, string TargetFormat, string OutputPath)>();

        DiagnosticEnvelope envelope = new DiagnosticEnvelope
        {
            Kind = "conversion-failure",
            Title = "Selmelia Conversion Failure Report",
            Subject = "Selmelia Conversion Failure Report",
            Summary = $"{failedFiles.Count} conversion failure(s)",
            Details = "Manual conversion failure report generated from the bug report popup."
        };

        // The tuple's TargetFormat element is bound here as outputFormat.
        foreach ((string fileName, string errorLog, string inputPath, string outputFormat, string outputPath) in failedFiles)
        {
            // Stays empty if extension lookup throws; Path.GetExtension returns null for a null
            // path, and null concatenates as empty in the label below.
            string inputExtension = string.Empty;
            try
            {
                inputExtension = Path.GetExtension(inputPath);
            }
            catch
            {
            }

            // Conversion label example: input "a.docx" with format "pdf" gives ".docx -> .pdf"; a
            // blank format gives ".docx -> .converted" via NormalizeFormat.
            envelope.Files.Add(new DiagnosticFileRecord
            {
                FileName = fileName ?? string.Empty,
                InputPathPreview = BuildSanitizedPathPreview(inputPath),
                OutputPathPreview = BuildSanitizedPathPreview(outputPath),
                Conversion = inputExtension + " -> ." + NormalizeFormat(outputFormat),
                ErrorLog = DescribeErrorLog(errorLog, inputPath, outputPath),
                Diagnostics = BuildPathDiagnostics(fileName, inputPath, outputFormat, outputPath)
            });
        }

        // Metadata goes in before the fingerprint because ComputeFingerprint hashes it;
        // generatedAtLocal has one-second resolution, so identical failures reported in different
        // seconds get different fingerprints.
        envelope.Metadata["appVersion"] = GetAppVersion();
        envelope.Metadata["licenseTier"] = GetLicenseTier();
        envelope.Metadata["generatedAtLocal"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        envelope.Metadata["fileCount"] = failedFiles.Count.ToString();
        // Must stay the last mutation: anything added to the envelope after this line is not
        // reflected in the hash.
        envelope.Fingerprint = ComputeFingerprint(envelope);
        return envelope;
    }

    /// <summary>
    /// A failure entry normally carries the real error text ("Error:" log,
    /// classified message, or the file list's Status/Error column). Occasionally
    /// the text is blank and a report would be useless without it — replace the
    /// blank with observable ground truth so the bug can still be diagnosed:
    /// whether the input exists, whether a target file was produced, and how
    /// large it is.
    /// </summary>
    public static string DescribeErrorLog(string? errorLog, string? inputPath, string? outputPath)
    {
        // Real error text is returned exactly as given, untrimmed; only null, empty or
        // whitespace-only text triggers the substitute description.
        if (!string.IsNullOrWhiteSpace(errorLog))
        {
            return errorLog;
        }

        StringBuilder sb = new();
        sb.AppendLine("(no error text was captured — the failure was reported without a message)");
        sb.AppendLine("Substituting observable file state so this report is still actionable:");
        // Input is described before output so the report reads in pipeline order; each line
        // reports existence, size and last-write time, or why it could not be checked.
        AppendFileStateLine(sb, "Input", inputPath);
        AppendFileStateLine(sb, "Output", outputPath);

        // A produced, non-empty output next to a "failed" verdict is the
        // false-failure signature we are hunting — call it out in the text.
        try
        {
            // The output must exist and have length above zero; a zero-byte output does not get
            // the note.
            if (!string.IsNullOrWhiteSpace(outputPath) && File.Exists(outputPath)
                && new FileInfo(outputPath).Length > 0)
            {
                sb.AppendLine("NOTE: an output file exists and is not empty, so this is likely a"
                              + " FALSE FAILURE — the conversion probably produced a usable file"
                              + " but was reported as failed.");
            }
        }
        catch
        {
        }

        // TrimEnd drops the final newline left by AppendLine so the caller can place the text
        // without a trailing blank line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Writes exactly one line per call, whatever happens: a blank path, an existing file with size
    /// and timestamp, a missing file, or the exception type name if inspection throws.
    /// </summary>
    private static void AppendFileStateLine(StringBuilder sb, string label, string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                sb.AppendLine($"{label}: (path not recorded)");
                return;
            }

            FileInfo info = new(path);
            // The N0 size format and the timestamp use the current culture's digit grouping and
            // local time, e.g. "Input: exists, 1,234 bytes, last written ...".
            sb.AppendLine(info.Exists
                ? $"{label}: exists, {info.Length:N0} bytes, last written {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}"
                : $"{label}: does not exist at conversion time");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"{label}: could not be inspected ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Records a failed activation with only partial identifiers: the license key and machine id
    /// are shortened before they enter metadata, and the raw error message becomes the envelope
    /// details.
    /// </summary>
    public static DiagnosticEnvelope BuildLicenseFailureEnvelope(string errorMessage, string licenseKey)
    {
        // Keys longer than 8 characters keep the first 4 and last 4, e.g. "ABCD-1234-WXYZ" (14
        // chars) becomes "ABCD...WXYZ"; keys of 8 or fewer characters are shown in full, and null
        // or empty become "N/A".
        string licenseKeyPreview = string.IsNullOrEmpty(licenseKey)
            ? "N/A"
            : (licenseKey.Length > 8 ? licenseKey.Substring(0, 4) + "..." + licenseKey.Substring(licenseKey.Length - 4) : licenseKey);

        // Any exception from the machine-id lookup is replaced by a fixed text, so the preview
        // below always has a non-null string to truncate.
        string machineId;
        try
        {
            machineId = MachineIdentifier.GetMachineId();
        }
        catch
        {
            machineId = "Unable to retrieve";
        }

        // Keeps at most the first 16 characters plus "..."; a 16-character id is shown whole.
        string machineIdPreview = machineId.Length > 16 ? machineId.Substring(0, 16) + "..." : machineId;

        DiagnosticEnvelope envelope = new DiagnosticEnvelope
        {
            Kind = "license-failure",
            Title = "Selmelia License Activation Failure Report",
            Subject = "Selmelia License Activation Failure Report",
            Summary = "License activation failure",
            Details = errorMessage ?? "(no error details)"
        };

            // Both previews are metadata, so they are part of the fingerprint and appear in the
            // text report's sorted metadata block.
            envelope.Metadata["licenseKeyPreview"] = licenseKeyPreview;
            envelope.Metadata["machineIdPreview"] = machineIdPreview;
            envelope.Metadata["appVersion"] = GetAppVersion();
            envelope.Metadata["licenseTier"] = GetLicenseTier();
            envelope.Metadata["generatedAtLocal"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            envelope.Fingerprint = ComputeFingerprint(envelope);
            return envelope;
    }

    /// <summary>
    /// Records a conversion that ended well only after retry or fallback, combining one file record
    /// with a full retry record copied from the result.
    /// </summary>
    public static DiagnosticEnvelope BuildRetrySuccessEnvelope(string fileName, string inputPath, string outputFormat, RetryConversionResult retryResult)
    {
        // A null result is replaced by a default instance so every later property read works; its
        // fields then flow through the null-to-empty mappings below.
        retryResult ??= new RetryConversionResult();

        DiagnosticEnvelope envelope = new DiagnosticEnvelope
        {
            Kind = "retry-success",
            Title = "Selmelia Retry Success Diagnostic",
            Subject = "Selmelia Retry Success Diagnostic",
            Summary = string.IsNullOrWhiteSpace(fileName)
                ? "Conversion succeeded after retry/fallback"
                : fileName + " succeeded after retry/fallback",
            Details = "Automatic privacy-first diagnostic queued locally after a conversion succeeded via retry or fallback."
        };

        string inputExtension = string.Empty;
        try
        {
            inputExtension = Path.GetExtension(inputPath);
        }
        catch
        {
        }

        // Unlike the failure builder, the output preview and path diagnostics use the resolved
        // output path from the retry result, and ErrorLog takes the retry log, not
        // DescribeErrorLog.
        envelope.Files.Add(new DiagnosticFileRecord
        {
            FileName = fileName ?? string.Empty,
            InputPathPreview = BuildSanitizedPathPreview(inputPath),
            OutputPathPreview = BuildSanitizedPathPreview(retryResult.ResolvedOutputPath),
            Conversion = BuildRetryConversionLabel(inputExtension, outputFormat, retryResult),
            ErrorLog = retryResult.RetryLog ?? string.Empty,
            Diagnostics = BuildPathDiagnostics(
                fileName,
                inputPath,
                NormalizeFormat(!string.IsNullOrWhiteSpace(retryResult.ResolvedTargetExtension)
                    ? retryResult.ResolvedTargetExtension
                    : outputFormat),
                retryResult.ResolvedOutputPath)
        });

        envelope.Metadata["appVersion"] = GetAppVersion();
        envelope.Metadata["licenseTier"] = GetLicenseTier();
        envelope.Metadata["generatedAtLocal"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The retry record is attached before the fingerprint is computed, but ComputeFingerprint
        // does not read Retry, so retry details do not change the hash.
        envelope.Retry = BuildRetryDiagnosticRecord(retryResult);
        envelope.Fingerprint = ComputeFingerprint(envelope);
        return envelope;
    }

    /// <summary>
    /// Wraps a user-written support message; a blank subject falls back to default title, subject
    /// and summary texts.
    /// </summary>
    public static DiagnosticEnvelope BuildSupportEnvelope(string senderEmail, string subject, string messageBody)
    {
        DiagnosticEnvelope envelope = new DiagnosticEnvelope
        {
            Kind = "support-request",
            Title = string.IsNullOrWhiteSpace(subject) ? "Selmelia Support Request" : subject,
            Subject = string.IsNullOrWhiteSpace(subject) ? "Selmelia Support Request" : subject,
            Summary = string.IsNullOrWhiteSpace(subject) ? "Manual support request" : subject,
            Details = messageBody ?? string.Empty
        };

        // The sender address is stored in metadata, so it is included in the fingerprint and
        // printed in the text report.
        envelope.Metadata["senderEmail"] = senderEmail ?? string.Empty;
        envelope.Metadata["appVersion"] = GetAppVersion();
        envelope.Metadata["licenseTier"] = GetLicenseTier();
        envelope.Metadata["generatedAtLocal"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        envelope.Fingerprint = ComputeFingerprint(envelope);
        return envelope;
    }

    /// <summary>
    /// Copies a retry result into a record made only of plain values: nullable strings become
    /// empty, nullable categories become their ToString or empty, and the output path is reduced to
    /// a preview.
    /// </summary>
    public static RetryDiagnosticRecord BuildRetryDiagnosticRecord(RetryConversionResult retryResult)
    {
        retryResult ??= new RetryConversionResult();

        RetryDiagnosticRecord retry = new RetryDiagnosticRecord
        {
            UsedRetryFlow = retryResult.UsedRetryFlow,
            UsedFallback = retryResult.UsedFallback,
            InputWasRepaired = retryResult.InputWasRepaired,
            ToolRecovered = retryResult.ToolRecovered,
            ValidationPassed = retryResult.ValidationPassed,
            SuccessfulStrategy = retryResult.SuccessfulStrategy ?? string.Empty,
            RecoveryRoute = retryResult.RecoveryRoute ?? string.Empty,
            EngineUsed = retryResult.EngineUsed ?? string.Empty,
            OutputOperation = retryResult.OutputOperation ?? string.Empty,
            OutputValidationResult = retryResult.OutputValidationResult ?? string.Empty,
            RequestedTargetExtension = retryResult.RequestedTargetExtension ?? string.Empty,
            ResolvedTargetExtension = retryResult.ResolvedTargetExtension ?? string.Empty,
            ResolvedOutputPathPreview = BuildSanitizedPathPreview(retryResult.ResolvedOutputPath),
            OutcomeKind = retryResult.OutcomeKind.ToString(),
            FallbackReason = retryResult.FallbackReason ?? string.Empty,
            BridgeFormat = retryResult.BridgeFormat ?? string.Empty,
            ErrorCategory = retryResult.ErrorCategory?.ToString() ?? string.Empty,
            ReasonCode = retryResult.ReasonCode ?? string.Empty,
            AttemptsTried = retryResult.AttemptsTried,
            AttemptsTotal = retryResult.AttemptsTotal,
            RetryLog = retryResult.RetryLog ?? string.Empty,
            SkippedStrategies = retryResult.SkippedStrategies?.ToList() ?? new List<string>()
        };

        // A null attempt list is treated as empty; attempts keep their original order and each is
        // copied field by field with the same null-to-empty rule.
        foreach (RetryAttemptRecord attemptRecord in retryResult.AttemptRecords ?? Enumerable.Empty<RetryAttemptRecord>())
        {
            retry.Attempts.Add(new RetryAttemptDiagnosticRecord
            {
                AttemptNumber = attemptRecord.AttemptNumber,
                StrategyName = attemptRecord.StrategyName ?? string.Empty,
                Outcome = attemptRecord.Outcome ?? string.Empty,
                ErrorSummary = attemptRecord.ErrorSummary ?? string.Empty,
                OptionSummary = attemptRecord.OptionSummary ?? string.Empty,
                WasSkipped = attemptRecord.WasSkipped,
                ValidationPassed = attemptRecord.ValidationPassed,
                ValidationResult = attemptRecord.ValidationResult ?? string.Empty,
                ElapsedMs = attemptRecord.ElapsedMs,
                CleanupPerformed = attemptRecord.CleanupPerformed,
                ClassifiedCategory = attemptRecord.ClassifiedCategory?.ToString() ?? string.Empty,
                RecoveryRoute = attemptRecord.RecoveryRoute ?? string.Empty,
                EngineUsed = attemptRecord.EngineUsed ?? string.Empty,
                OutputOperation = attemptRecord.OutputOperation ?? string.Empty
            });
        }

        return retry;
    }

    /// <summary>
    /// Writes the rendered report to the user's temp folder and returns the full path, e.g. prefix
    /// "Bug Report" becomes "Bug_Report_&lt;yyyyMMdd_HHmmss&gt;.txt".
    /// </summary>
    public static string ExportEnvelopeToTextFile(DiagnosticEnvelope envelope, string filePrefix)
    {
        if (envelope is null)
        {
            throw new ArgumentNullException(nameof(envelope));
        }

        // The timestamp has one-second resolution and WriteAllText replaces an existing file, so
        // two exports with the same prefix in the same second share one path.
        string fileName = $"{SanitizeFileName(filePrefix)}_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
        string filePath = Path.Combine(Path.GetTempPath(), fileName);
        File.WriteAllText(filePath, BuildEnvelopeText(envelope), Encoding.UTF8);
        return filePath;
    }

    /// <summary>
    /// Renders the envelope as plain text in a fixed order: header, system info, identity lines,
    /// sorted metadata, details, one block per file, then the retry sections. A null envelope still
    /// yields a header and system block with empty identity fields.
    /// </summary>
    public static string BuildEnvelopeText(DiagnosticEnvelope envelope)
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("========================================");
        sb.AppendLine(envelope?.Title ?? "Selmelia Diagnostic Report");
        sb.AppendLine("========================================");
        sb.AppendLine(GetSystemInfoBlock());
        sb.AppendLine("========================================");
        sb.AppendLine($"Diagnostic ID: {envelope?.Id ?? string.Empty}");
        sb.AppendLine($"Kind: {envelope?.Kind ?? string.Empty}");
        sb.AppendLine($"Fingerprint: {envelope?.Fingerprint ?? string.Empty}");
        // With a null envelope the nullable timestamp formats as empty text instead of throwing.
        sb.AppendLine($"Created UTC: {envelope?.CreatedAtUtc:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Summary: {envelope?.Summary ?? string.Empty}");
        sb.AppendLine();

        if (envelope?.Metadata != null && envelope.Metadata.Count > 0)
        {
            sb.AppendLine("--- Metadata ---");
            // Sorting keys case-insensitively makes the printed order independent of insertion
            // order, matching the order ComputeFingerprint uses.
            foreach (KeyValuePair<string, string> item in envelope.Metadata.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                sb.AppendLine($"{item.Key}: {item.Value}");
            }
            sb.AppendLine();
        }

        if (!string.IsNullOrWhiteSpace(envelope?.Details))
        {
            sb.AppendLine("--- Details ---");
            sb.AppendLine(envelope.Details);
            sb.AppendLine();
        }

        if (envelope?.Files != null)
        {
            // Files are numbered from 1 in list order.
            for (int i = 0; i < envelope.Files.Count; i++)
            {
                DiagnosticFileRecord file = envelope.Files[i];
                sb.AppendLine($"--- File {i + 1} ---");
                sb.AppendLine($"File Name: {file.FileName}");
                sb.AppendLine($"Conversion: {file.Conversion}");
                if (!string.IsNullOrWhiteSpace(file.InputPathPreview))
                {
                    sb.AppendLine($"Input Preview: {file.InputPathPreview}");
                }
                if (!string.IsNullOrWhiteSpace(file.OutputPathPreview))
                {
                    sb.AppendLine($"Output Preview: {file.OutputPathPreview}");
                }
                if (file.Diagnostics != null)
                {
                    // Path diagnostics are also sorted, so "Input ..." keys print before "Output
                    // ..." and "Projected ..." keys.
                    foreach (KeyValuePair<string, string> diagnostic in file.Diagnostics.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        sb.AppendLine($"{diagnostic.Key}: {diagnostic.Value}");
                    }
                }
                sb.AppendLine("Error Log:");
                // Never write a blank "Error Log:" block — label the gap instead.
                sb.AppendLine(string.IsNullOrWhiteSpace(file.ErrorLog)
                    ? "(no error text was captured — the failure was reported without a message)"
                    : file.ErrorLog);
                sb.AppendLine();
            }
        }

        if (envelope?.Retry != null)
        {
            sb.AppendLine("--- Retry Diagnostic ---");
            // Booleans and the attempt counts are always printed; every string field below is
            // printed only when it is non-blank.
            sb.AppendLine($"Used Retry Flow: {envelope.Retry.UsedRetryFlow}");
            sb.AppendLine($"Used Fallback: {envelope.Retry.UsedFallback}");
            sb.AppendLine($"Input Was Repaired: {envelope.Retry.InputWasRepaired}");
            sb.AppendLine($"Tool Recovered: {envelope.Retry.ToolRecovered}");
            sb.AppendLine($"Validation Passed: {envelope.Retry.ValidationPassed}");
            // Printed as tried over total, e.g. "Attempts: 2/5".
            sb.AppendLine($"Attempts: {envelope.Retry.AttemptsTried}/{envelope.Retry.AttemptsTotal}");
            if (!string.IsNullOrWhiteSpace(envelope.Retry.SuccessfulStrategy))
            {
                sb.AppendLine($"Successful Strategy: {envelope.Retry.SuccessfulStrategy}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.RecoveryRoute))
            {
                sb.AppendLine($"Recovery Route: {envelope.Retry.RecoveryRoute}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.EngineUsed))
            {
                sb.AppendLine($"Engine Used: {envelope.Retry.EngineUsed}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.OutputOperation))
            {
                sb.AppendLine($"Output Operation: {envelope.Retry.OutputOperation}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.OutputValidationResult))
            {
                sb.AppendLine($"Output Validation Result: {envelope.Retry.OutputValidationResult}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.RequestedTargetExtension))
            {
                sb.AppendLine($"Requested Target Extension: {envelope.Retry.RequestedTargetExtension}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.ResolvedTargetExtension))
            {
                sb.AppendLine($"Resolved Target Extension: {envelope.Retry.ResolvedTargetExtension}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.ResolvedOutputPathPreview))
            {
                sb.AppendLine($"Resolved Output Preview: {envelope.Retry.ResolvedOutputPathPreview}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.OutcomeKind))
            {
                sb.AppendLine($"Outcome Kind: {envelope.Retry.OutcomeKind}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.FallbackReason))
            {
                sb.AppendLine($"Fallback Reason: {envelope.Retry.FallbackReason}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.BridgeFormat))
            {
                sb.AppendLine($"Bridge Format: {envelope.Retry.BridgeFormat}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.ErrorCategory))
            {
                sb.AppendLine($"Error Category: {envelope.Retry.ErrorCategory}");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Retry.ReasonCode))
            {
                sb.AppendLine($"Reason Code: {envelope.Retry.ReasonCode}");
            }
            if (envelope.Retry.SkippedStrategies.Count > 0)
            {
                sb.AppendLine($"Skipped Strategies: {string.Join(", ", envelope.Retry.SkippedStrategies)}");
            }
            sb.AppendLine();

            // Each attempt prints its number, strategy, outcome and validation flag
            // unconditionally, then only its non-blank optional fields indented by two spaces.
            if (envelope.Retry.Attempts.Count > 0)
            {
                sb.AppendLine("--- Retry Attempts ---");
                foreach (RetryAttemptDiagnosticRecord attempt in envelope.Retry.Attempts)
                {
                    sb.AppendLine($"Attempt {attempt.AttemptNumber}: {attempt.StrategyName}");
                    sb.AppendLine($"  Outcome: {attempt.Outcome}");
                    sb.AppendLine($"  Validation Passed: {attempt.ValidationPassed}");
                    if (!string.IsNullOrWhiteSpace(attempt.ValidationResult))
                    {
                        sb.AppendLine($"  Validation Result: {attempt.ValidationResult}");
                    }
                    if (!string.IsNullOrWhiteSpace(attempt.ClassifiedCategory))
                    {
                        sb.AppendLine($"  Classified Category: {attempt.ClassifiedCategory}");
                    }
                    if (!string.IsNullOrWhiteSpace(attempt.RecoveryRoute))
                    {
                        sb.AppendLine($"  Recovery Route: {attempt.RecoveryRoute}");
                    }
                    if (!string.IsNullOrWhiteSpace(attempt.EngineUsed))
                    {
                        sb.AppendLine($"  Engine Used: {attempt.EngineUsed}");
                    }
                    if (!string.IsNullOrWhiteSpace(attempt.OutputOperation))
                    {
                        sb.AppendLine($"  Output Operation: {attempt.OutputOperation}");
                    }
                    if (!string.IsNullOrWhiteSpace(attempt.OptionSummary))
                    {
                        sb.AppendLine($"  Option Summary: {attempt.OptionSummary}");
                    }
                    if (!string.IsNullOrWhiteSpace(attempt.ErrorSummary))
                    {
                        sb.AppendLine($"  Error Summary: {attempt.ErrorSummary}");
                    }
                }
                sb.AppendLine();
            }

            // The retry log comes last because it can be long and multi-line.
            if (!string.IsNullOrWhiteSpace(envelope.Retry.RetryLog))
            {
                sb.AppendLine("--- Retry Log ---");
                sb.AppendLine(envelope.Retry.RetryLog);
            }
        }

        // Trailing newlines from the last section are trimmed.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Produces a short plain-text email body that points to the attached report; a null envelope
    /// yields only the first line.
    /// </summary>
    public static string BuildEmailBody(DiagnosticEnvelope envelope)
    {
        if (envelope is null)
        {
            return "Selmelia diagnostic report attached.";
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Selmelia diagnostic report attached.");
        sb.AppendLine($"Report ID: {envelope.Id}");
        sb.AppendLine($"Kind: {envelope.Kind}");
        sb.AppendLine($"Fingerprint: {envelope.Fingerprint}");
        sb.AppendLine($"Summary: {envelope.Summary}");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Chooses which original files can be attached under the size caps, recording every rejected
    /// path so the caller can explain what was left out. A null sequence yields an empty selection
    /// with no status message.
    /// </summary>
    public static DiagnosticAttachmentSelection CollectOptionalOriginalFileAttachments(IEnumerable<string> candidatePaths)
    {
        DiagnosticAttachmentSelection selection = new DiagnosticAttachmentSelection();
        if (candidatePaths == null)
        {
            return selection;
        }

        long total = 0;
        // Blank paths are skipped silently rather than listed as omitted; duplicates are compared
        // case-insensitively and only the first spelling is processed.
        foreach (string path in candidatePaths
                     .Where(p => !string.IsNullOrWhiteSpace(p))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!File.Exists(path))
                {
                    selection.OmittedPaths.Add(path);
                    continue;
                }

                long length = new FileInfo(path).Length;
                // Accepting is greedy in input order: sizes 8, 8, 6 and 3 MiB give 8 and 8
                // accepted (16), 6 omitted because 22 > 20, then 3 accepted (19).
                if (length > MaxIndividualAttachmentBytes || total + length > MaxCombinedAttachmentBytes)
                {
                    selection.OmittedPaths.Add(path);
                    continue;
                }

                selection.Attachments.Add(path);
                total += length;
            }
            catch (Exception)
            {
                selection.OmittedPaths.Add(path);
            }
        }

        // The status message is set only when something was omitted; its wording depends on
        // whether anything was kept.
        if (selection.OmittedPaths.Count > 0)
        {
            selection.StatusMessage = selection.Attachments.Count > 0
                ? "Some original files were omitted because they were unavailable or too large to email safely."
                : "Original files were omitted because they were unavailable or too large to email safely.";
        }

        return selection;
    }

    /// <summary>
    /// Collects key/value facts about the input and output paths for a file record; keys are looked
    /// up case-insensitively. Only the output side gets the directory existence and write checks.
    /// </summary>
    public static Dictionary<string, string> BuildPathDiagnostics(string fileName, string inputPath, string outputFormat, string outputPath)
    {
        Dictionary<string, string> diagnostics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AppendSinglePathDiagnostics(diagnostics, "Input", inputPath, false);

        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            AppendSinglePathDiagnostics(diagnostics, "Output", outputPath, true);
        }
        else
        {
            // Without an output path, a name is projected from the input name and format, e.g.
            // "Report.docx" with "pdf" gives "Report.pdf" and a length of "10".
            string projectedOutputName = BuildProjectedOutputName(fileName, outputFormat);
            diagnostics["Output Preview"] = "(not captured by this conversion flow)";
            diagnostics["Projected Output Name"] = projectedOutputName;
            diagnostics["Projected Output Name Length"] = projectedOutputName.Length.ToString();
        }

        return diagnostics;
    }

    /// <summary>
    /// Shortens a path to root, an ellipsis, the immediate parent folder and the file name, e.g.
    /// "C:\Users\x\Docs\a.txt" becomes "C:\...\Docs\a.txt". Relative paths are first resolved
    /// against the current directory by GetFullPath.
    /// </summary>
    public static string BuildSanitizedPathPreview(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "(unavailable)";
            }

            string fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath) ?? string.Empty;
            string fileName = Path.GetFileName(fullPath);
            string directoryName = Path.GetDirectoryName(fullPath);

            // A full path with no directory part, such as a bare root, returns just the file-name
            // part.
            if (string.IsNullOrWhiteSpace(directoryName))
            {
                return fileName;
            }

            string directoryShortName = new DirectoryInfo(directoryName).Name;
            if (string.IsNullOrWhiteSpace(directoryShortName))
            {
                // The separator between parts is always a backslash, regardless of the platform's
                // own separator.
                return root + "...\\" + fileName;
            }

            return $"{root}...\\{directoryShortName}\\{fileName}";
        }
        catch
        {
            return "(unavailable)";
        }
    }

    /// <summary>
    /// Produces a lowercase hex SHA-256 over the envelope's kind, subject, summary, details, sorted
    /// metadata and each file's name, conversion label and error log, one item per line. Previews,
    /// path diagnostics, Id, creation time and the retry record are not hashed.
    /// </summary>
    public static string ComputeFingerprint(DiagnosticEnvelope envelope)
    {
        if (envelope is null)
        {
            // A null envelope gets a random 32-character GUID string instead of a 64-character
            // hash, so it never matches another report.
            return Guid.NewGuid().ToString("N");
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine(envelope.Kind ?? string.Empty);
        sb.AppendLine(envelope.Subject ?? string.Empty);
        sb.AppendLine(envelope.Summary ?? string.Empty);
        sb.AppendLine(envelope.Details ?? string.Empty);

        if (envelope.Metadata != null)
        {
            // Metadata is hashed in the same case-insensitive key order the text report prints, so
            // the result does not depend on insertion order.
            foreach (KeyValuePair<string, string> item in envelope.Metadata.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                sb.AppendLine($"{item.Key}={item.Value}");
            }
        }

        if (envelope.Files != null)
        {
            // Files are hashed in list order, so reordering the same failures changes the
            // fingerprint.
            foreach (DiagnosticFileRecord file in envelope.Files)
            {
                sb.AppendLine(file.FileName ?? string.Empty);
                sb.AppendLine(file.Conversion ?? string.Empty);
                sb.AppendLine(file.ErrorLog ?? string.Empty);
            }
        }

        // The 32-byte digest is written as two lowercase hex digits per byte, giving 64
        // characters.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        StringBuilder hex = new StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes)
        {
            hex.Append(b.ToString("x2"));
        }

        return hex.ToString();
    }

    /// <summary>
    /// Builds the environment header used at the top of every text report: local time, OS, runtime
    /// version, app version and license tier.
    /// </summary>
    public static string GetSystemInfoBlock()
    {
        string appVersionStr = GetAppVersion();
        string licenseTierStr = GetLicenseTier();

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"Date/Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        sb.AppendLine($".NET Version: {Environment.Version}");
        sb.AppendLine($"App Version: {appVersionStr}");
        sb.AppendLine($"License Tier: {licenseTierStr}");
        return sb.ToString().TrimEnd();
    }

    private static string GetAppVersion()
    {
        try
        {
            // Reads the version of the assembly that contains this class; a missing version or any
            // exception gives "Unknown".
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
        }
        catch
        {
            return "Unknown";
        }
    }

    private static string GetLicenseTier()
    {
        try
        {
            // Any failure in the tier lookup yields "Unknown", so report building never fails
            // because of licensing state.
            return LicenseGuard.GetCurrentTier();
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Uses the file name without its extension plus the normalized format; a blank name becomes
    /// "UnknownFile".
    /// </summary>
    private static string BuildProjectedOutputName(string fileName, string outputFormat)
    {
        return (string.IsNullOrWhiteSpace(fileName) ? "UnknownFile" : Path.GetFileNameWithoutExtension(fileName)) + "." + NormalizeFormat(outputFormat);
    }

    /// <summary>
    /// Labels a retry conversion, showing the requested and resolved extensions only when they
    /// differ, e.g. ".docx -&gt; .pdf (resolved to .txt)"; when both are blank they fall back to
    /// the same requested format and the label is just ".docx -&gt; .pdf".
    /// </summary>
    private static string BuildRetryConversionLabel(string inputExt, string requestedOutputFormat, RetryConversionResult retryResult)
    {
        string requestedExt = NormalizeExtensionOrFormat(retryResult?.RequestedTargetExtension, requestedOutputFormat);
        string resolvedExt = NormalizeExtensionOrFormat(retryResult?.ResolvedTargetExtension, requestedOutputFormat);

        if (!string.IsNullOrWhiteSpace(requestedExt) &&
            !string.IsNullOrWhiteSpace(resolvedExt) &&
            !string.Equals(requestedExt, resolvedExt, StringComparison.OrdinalIgnoreCase))
        {
            return $"{inputExt} -> {requestedExt} (resolved to {resolvedExt})";
        }

        return inputExt + " -> " + resolvedExt;
    }

    /// <summary>
    /// Prefers the given extension over the fallback format and returns it with one leading dot;
    /// the result is empty only when normalizing leaves nothing, such as an input of only dots.
    /// </summary>
    private static string NormalizeExtensionOrFormat(string extension, string fallbackFormat)
    {
        string candidate = NormalizeFormat(!string.IsNullOrWhiteSpace(extension) ? extension : fallbackFormat);
        return string.IsNullOrWhiteSpace(candidate) ? string.Empty : "." + candidate;
    }

    /// <summary>
    /// Adds "&lt;label&gt; Preview", path length, file-name length and current existence for one
    /// path; with includeDirectoryState it also adds whether the parent directory exists and is
    /// writable.
    /// </summary>
    private static void AppendSinglePathDiagnostics(
        IDictionary<string, string> diagnostics,
        string label,
        string path,
        bool includeDirectoryState)
    {
        if (diagnostics == null)
        {
            return;
        }

        // A blank path gets only a preview marker, so no length or existence keys appear for it.
        if (string.IsNullOrWhiteSpace(path))
        {
            diagnostics[label + " Preview"] = "(not available)";
            return;
        }

        string? directoryPath = null;
        bool directoryExists = false;
        bool directoryWritable = false;

        // Directory probing is wrapped so an unusual path leaves both flags false instead of
        // dropping the other diagnostics.
        try
        {
            directoryPath = Path.GetDirectoryName(path);
            directoryExists = !string.IsNullOrWhiteSpace(directoryPath) && Directory.Exists(directoryPath);
            // The write probe runs only when asked and only for an existing directory, because it
            // actually creates and deletes a file there.
            if (includeDirectoryState && directoryExists)
            {
                directoryWritable = CanWriteToDirectory(directoryPath);
            }
        }
        catch (Exception)
        {
        }

        diagnostics[label + " Preview"] = BuildSanitizedPathPreview(path);
        diagnostics[label + " Path Length"] = path.Length.ToString();
        diagnostics[label + " File Name Length"] = Path.GetFileName(path).Length.ToString();
        diagnostics[label + " Exists Now"] = File.Exists(path).ToString();

        if (includeDirectoryState)
        {
            diagnostics[label + " Directory Exists Now"] = directoryExists.ToString();
            diagnostics[label + " Directory Writable Now"] = directoryWritable.ToString();
        }
    }

    /// <summary>
    /// Tests writability by creating and deleting an empty, uniquely named hidden-style temp file
    /// in the directory; any exception, including one from the delete, reports false.
    /// </summary>
    private static bool CanWriteToDirectory(string directoryPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                return false;
            }

            string testPath = Path.Combine(directoryPath, ".selmelia_diagnostic_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
            using (File.Create(testPath)) { }
            File.Delete(testPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blank formats become "converted"; otherwise surrounding whitespace and leading dots are
    /// removed, e.g. " .PDF " becomes "PDF", and case is kept.
    /// </summary>
    private static string NormalizeFormat(string format)
    {
        return string.IsNullOrWhiteSpace(format) ? "converted" : format.Trim().TrimStart('.');
    }

    /// <summary>
    /// Replaces every character the platform forbids in file names, and every space, with an
    /// underscore; a blank value becomes "diagnostic".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "diagnostic";
        }

        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return value.Replace(' ', '_');
    }
}
