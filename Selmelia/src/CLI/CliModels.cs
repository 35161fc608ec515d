/*
 * Defines the data the CLI passes around: a mutable request object for one command line,
 * descriptors for help text about options and commands, init-only execution flags, and result
 * types that Newtonsoft.Json writes as the JSON output. CliResult carries the overall status and
 * can hold one CliTaskResult per input. Each task result can optionally hold a CliRetryInfo
 * describing its retry and repair path. Null strings and lists are left out of the JSON, as are
 * zero counts and sizes where marked. The enums give the command kinds, output mode, retry and
 * repair switches, and process exit codes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selmelia.CLI;

/// <summary>
/// Collects every value a command line can set. List and dictionary properties are get-only and
/// created empty, so they are never null and are filled by adding items rather than by assignment.
/// </summary>
internal sealed class CliInvocation
{
    public CliCommandKind Command { get; set; }
    public CliOutputMode OutputMode { get; set; }
    public List<string> Inputs { get; } = new();
    public string? InputDirectory { get; set; }
    public string? OutputDir { get; set; }
    public string? OutputFormat { get; set; }
    public string? OutputPath { get; set; }
    public string? Tool { get; set; }
    /// <summary>
    /// Keys compare ordinally ignoring case, so "Quality" and "quality" name one entry; the indexer
    /// overwrites it, while a second Add with either spelling throws.
    /// </summary>
    public Dictionary<string, object> Parameters { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Quiet { get; set; }
    public bool Verbose { get; set; }
    public bool NoProgress { get; set; }
    public bool AssumeYes { get; set; }
    public bool LegacyMode { get; set; }
    public bool Overwrite { get; set; }
    public string? Language { get; set; }
    public string? HelpTopic { get; set; }
    public string? CommandText { get; set; }
    public string? UnknownCommand { get; set; }
    public string? SaveHelpPath { get; set; }
    public string? InspectPath { get; set; }
    /// <summary>
    /// Starts as "basic" until a mode is set.
    /// </summary>
    public string? InspectMode { get; set; } = "basic";
    public List<string> ModuleNames { get; } = new();
    public string? JobFilePath { get; set; }
    /// <summary>
    /// Starts as "stop", matching the batch default described in the help strings.
    /// </summary>
    public string ErrorStrategy { get; set; } = "stop";
    public bool Recursive { get; set; }
    public List<string> IncludePatterns { get; } = new();
    public List<string> ExcludePatterns { get; } = new();
    public string? Category { get; set; }
    /// <summary>
    /// Null means no value was given; the other nullable numbers in this class use null the same
    /// way.
    /// </summary>
    public int? MaxFiles { get; set; }
    /// <summary>
    /// Starts true, so it stays on unless something sets it to false.
    /// </summary>
    public bool PreserveStructure { get; set; } = true;
    /// <summary>
    /// Both modes start as Balanced, the first enum value, unless set.
    /// </summary>
    public CliRetryMode RetryMode { get; set; }
    public CliRepairMode RepairMode { get; set; }
    public string? LicenseKey { get; set; }

    /// <summary>
    /// Counts only Inputs; an InputDirectory on its own leaves this false.
    /// </summary>
    public bool HasConversionInputs => Inputs.Count > 0;

    public string? Text { get; set; }
    public bool StripMetadata { get; set; }
    public bool OverwriteOriginal { get; set; }
    public string? CopySuffix { get; set; }
    public bool ApplyChanges { get; set; }
    public string? VerifyHash { get; set; }
    public List<string> HashAlgorithms { get; } = new();
    public string? RenamePattern { get; set; }
    public string? FindText { get; set; }
    public string? ReplaceText { get; set; }
    public bool UseRegex { get; set; }
    public bool CaseSensitive { get; set; }
    public int? NumberStart { get; set; }
    public int? NumberStep { get; set; }
    public int? NumberPadding { get; set; }
    public string? CaseTransform { get; set; }
    public bool LowercaseExtension { get; set; }
    public string? CodeFormat { get; set; }
    public int? CodeSize { get; set; }
    public string? ForegroundColor { get; set; }
    public string? BackgroundColor { get; set; }
    /// <summary>
    /// Nullable so that an unset value can be told apart from an explicit false.
    /// </summary>
    public bool? TransparentBackground { get; set; }
}

internal sealed class CliOptionDescriptor
{
    /// <summary>
    /// An explicit null for aliases is stored as an empty array, so Aliases can be enumerated
    /// without a null check.
    /// </summary>
    public CliOptionDescriptor(string canonicalName, string valueHint, string description, string category, params string[] aliases)
    {
        CanonicalName = canonicalName;
        ValueHint = valueHint;
        Description = description;
        Category = category;
        Aliases = aliases ?? Array.Empty<string>();
    }

    public string CanonicalName { get; }
    public string ValueHint { get; }
    public string Description { get; }
    public string Category { get; }
    public IReadOnlyList<string> Aliases { get; }
}

internal sealed class CliCommandDescriptor
{
    /// <summary>
    /// Examples are normalized the same way and are never null.
    /// </summary>
    public CliCommandDescriptor(string path, string summary, string usage, params string[] examples)
    {
        Path = path;
        Summary = summary;
        Usage = usage;
        Examples = examples ?? Array.Empty<string>();
    }

    public string Path { get; }
    public string Summary { get; }
    public string Usage { get; }
    public IReadOnlyList<string> Examples { get; }
}

/// <summary>
/// Values are fixed at construction. Progress, retry and repair start on, while quiet and overwrite
/// start off, so an instance built with no initializer runs with all three enabled.
/// </summary>
internal sealed class CliExecutionOptions
{
    public bool Quiet { get; init; }
    public bool OverwriteExisting { get; init; }
    public bool ShowProgress { get; init; } = true;
    public bool UseRetry { get; init; } = true;
    public bool AllowRepair { get; init; } = true;
}

/// <summary>
/// Top-level JSON response; the JSON names come from the JsonProperty attributes, not from the C#
/// property names.
/// </summary>
internal class CliResult
{
    [JsonProperty("command")]
    public string Command { get; set; } = string.Empty;

    [JsonProperty("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Written as a plain number, for example 4 for ConversionFailed.
    /// </summary>
    [JsonProperty("exitCode")]
    public int ExitCode { get; set; }

    [JsonProperty("version")]
    public string? Version { get; set; }

    [JsonProperty("licenseType")]
    public string? LicenseType { get; set; }

    /// <summary>
    /// Null lists are omitted from the JSON, while an empty list is written as [].
    /// </summary>
    [JsonProperty("warnings", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? Warnings { get; set; }

    [JsonProperty("errors", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? Errors { get; set; }

    [JsonProperty("results", NullValueHandling = NullValueHandling.Ignore)]
    public List<CliTaskResult>? Results { get; set; }

    [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
    public object? Data { get; set; }

    /// <summary>
    /// Omitted when exactly 0.0, the default for a double.
    /// </summary>
    [JsonProperty("totalElapsedMs", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public double TotalElapsedMs { get; set; }
}

/// <summary>
/// Outcome for one input. Input, success and elapsedMs are always written; the other properties
/// drop out when null or zero.
/// </summary>
internal class CliTaskResult
{
    [JsonProperty("input")]
    public string Input { get; set; } = string.Empty;

    [JsonProperty("requestedOutput", NullValueHandling = NullValueHandling.Ignore)]
    public string? RequestedOutput { get; set; }

    [JsonProperty("output", NullValueHandling = NullValueHandling.Ignore)]
    public string? Output { get; set; }

    [JsonProperty("outputDisposition", NullValueHandling = NullValueHandling.Ignore)]
    public string? OutputDisposition { get; set; }

    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
    public string? Error { get; set; }

    /// <summary>
    /// Written even when 0, unlike outputSizeBytes below, which is left out at 0.
    /// </summary>
    [JsonProperty("elapsedMs")]
    public double ElapsedMs { get; set; }

    [JsonProperty("outputSizeBytes", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public long OutputSizeBytes { get; set; }

    [JsonProperty("outputs", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? Outputs { get; set; }

    [JsonProperty("retry", NullValueHandling = NullValueHandling.Ignore)]
    public CliRetryInfo? Retry { get; set; }

    [JsonProperty("missingDependencies", NullValueHandling = NullValueHandling.Ignore)]
    public List<CliDependencyAvailability>? MissingDependencies { get; set; }

    /// <summary>
    /// Kept out of the JSON, so only in-process code sees it.
    /// </summary>
    [JsonIgnore]
    public CliExitCode? SuggestedExitCode { get; set; }
}

/// <summary>
/// Describes the retry and repair path for one task; its booleans are always written, even when
/// false.
/// </summary>
internal class CliRetryInfo
{
    [JsonProperty("enabled")]
    public bool Enabled { get; set; }

    [JsonProperty("usedRetryFlow")]
    public bool UsedRetryFlow { get; set; }

    [JsonProperty("usedFallback")]
    public bool UsedFallback { get; set; }

    [JsonProperty("wasRepaired")]
    public bool WasRepaired { get; set; }

    [JsonProperty("inputWasRepaired")]
    public bool InputWasRepaired { get; set; }

    [JsonProperty("toolRecovered")]
    public bool ToolRecovered { get; set; }

    [JsonProperty("validationPassed")]
    public bool ValidationPassed { get; set; }

    /// <summary>
    /// Both attempt counts are omitted from the JSON when they are 0.
    /// </summary>
    [JsonProperty("attemptsTried", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int AttemptsTried { get; set; }

    [JsonProperty("attemptsTotal", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int AttemptsTotal { get; set; }

    [JsonProperty("successfulStrategy", NullValueHandling = NullValueHandling.Ignore)]
    public string? SuccessfulStrategy { get; set; }

    [JsonProperty("recoveryRoute", NullValueHandling = NullValueHandling.Ignore)]
    public string? RecoveryRoute { get; set; }

    [JsonProperty("engineUsed", NullValueHandling = NullValueHandling.Ignore)]
    public string? EngineUsed { get; set; }

    [JsonProperty("outputOperation", NullValueHandling = NullValueHandling.Ignore)]
    public string? OutputOperation { get; set; }

    [JsonProperty("outputValidationResult", NullValueHandling = NullValueHandling.Ignore)]
    public string? OutputValidationResult { get; set; }

    [JsonProperty("requestedTargetExtension", NullValueHandling = NullValueHandling.Ignore)]
    public string? RequestedTargetExtension { get; set; }

    [JsonProperty("resolvedTargetExtension", NullValueHandling = NullValueHandling.Ignore)]
    public string? ResolvedTargetExtension { get; set; }

    [JsonProperty("resolvedOutputPath", NullValueHandling = NullValueHandling.Ignore)]
    public string? ResolvedOutputPath { get; set; }

    [JsonProperty("outcomeKind", NullValueHandling = NullValueHandling.Ignore)]
    public string? OutcomeKind { get; set; }

    [JsonProperty("fallbackReason", NullValueHandling = NullValueHandling.Ignore)]
    public string? FallbackReason { get; set; }

    [JsonProperty("bridgeFormat", NullValueHandling = NullValueHandling.Ignore)]
    public string? BridgeFormat { get; set; }

    [JsonProperty("errorCategory", NullValueHandling = NullValueHandling.Ignore)]
    public string? ErrorCategory { get; set; }

    [JsonProperty("reasonCode", NullValueHandling = NullValueHandling.Ignore)]
    public string? ReasonCode { get; set; }

    /// <summary>
    /// Omitted when null and written as [] when empty.
    /// </summary>
    [JsonProperty("skippedStrategies", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? SkippedStrategies { get; set; }

    [JsonProperty("retryLog", NullValueHandling = NullValueHandling.Ignore)]
    public string? RetryLog { get; set; }
}

/// <summary>
/// Wraps the module list under a "modules" key; the list starts empty, so it is written as []
/// rather than being omitted.
/// </summary>
internal class ModuleStatusResult
{
    [JsonProperty("modules")]
    public List<ModuleStatus> Modules { get; set; } = new();
}

/// <summary>
/// The commands listed in CliCommandRegistry; Help is the default for an empty or unknown line.
/// </summary>
internal enum CliCommandKind
{
    /// <summary>
    /// Help is value 0, so default(CliCommandKind) and a newly created CliInvocation both start as
    /// Help.
    /// </summary>
    Help,
    Convert,
    Batch,
    Inspect,
    ToolsIdentify,
    ToolsMetadata,
    ToolsHash,
    ToolsRename,
    ToolsQr,
    LicenseStatus,
    LicenseActivate,
    LicenseValidate,
    FormatsList,
    ModulesList,
    ModulesPrepare,
    ModulesInstall
}

/// <summary>
/// Human text is the default; --json switches to the CliResult JSON.
/// </summary>
internal enum CliOutputMode
{
    /// <summary>
    /// Human is value 0, so a newly created CliInvocation starts in human mode.
    /// </summary>
    Human,
    Json
}

/// <summary>
/// "auto" (Balanced) is the default; only "off" turns retry off.
/// </summary>
internal enum CliRetryMode
{
    Balanced,
    Off
}

/// <summary>
/// "auto" (Balanced) is the default; only "off" turns repair off.
/// </summary>
internal enum CliRepairMode
{
    Balanced,
    Off
}

/// <summary>
/// Process exit codes; 1 to 4 are the codes the MCP host passes on (bad arguments, licence
/// denied, missing input/tool/module, failed conversion).
/// </summary>
internal enum CliExitCode
{
    /// <summary>
    /// Zero is the only success code; 5 is for failures of the license commands themselves,
    /// separate from LicenseDenied.
    /// </summary>
    Success = 0,
    UsageError = 1,
    LicenseDenied = 2,
    MissingInputToolOrModule = 3,
    ConversionFailed = 4,
    LicenseCommandFailed = 5,
    Cancelled = 130
}
