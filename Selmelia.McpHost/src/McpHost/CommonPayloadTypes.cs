/*
 * Plain data types for a pipeline step's input and for what the find_files, copy_file and
 * run_pipeline tools return; they hold no logic, so the code that builds them sets every value.
 */
using Selmelia.Domain;

namespace Selmelia.McpHost;

/// <summary>
/// Tool, OutputFormat and Options are optional and stay null when not given.
/// </summary>
public sealed class PipelineStepInput
{
    /// <summary>
    /// The null! initializer only silences the nullable warning, so code creating a step must set
    /// Kind itself.
    /// </summary>
    public string Kind { get; init; } = null!;
    public string? OutputFormat { get; init; }
    public string? Tool { get; init; }
    /// <summary>
    /// Option values stay raw JSON elements for the step's consumer to interpret.
    /// </summary>
    public Dictionary<string, System.Text.Json.JsonElement>? Options { get; init; }
}

/// <summary>Return type for the <c>find_files</c> tool.</summary>
internal sealed class FindFilesResponseData
{
    public required List<FindFilesItemData> Items { get; init; }
    /// <summary>
    /// Nothing here derives this count from Items.
    /// </summary>
    public int ReturnedCount { get; init; }
    public bool Truncated { get; init; }
}

/// <summary>Return type for the <c>copy_file</c> tool.</summary>
internal sealed class CopyFileResponseData
{
    public required string SourcePath { get; init; }
    public required string DestinationPath { get; init; }
    public required string OutputDisposition { get; init; }
    public long SizeBytes { get; init; }
}

/// <summary>Return type for the <c>run_pipeline</c> tool.</summary>
internal sealed class PipelineResponseData
{
    public required List<PipelineResultData> Results { get; init; }
}

internal sealed class PipelineResultData
{
    public required string Input { get; init; }
    public bool Success { get; init; }
    public string? FinalOutput { get; init; }
    public string? OutputDisposition { get; init; }
    public string? Error { get; init; }
    public required List<PipelineStepResultData> Steps { get; init; }
}

internal sealed class PipelineStepResultData
{
    public int Index { get; init; }
    public required string Kind { get; init; }
    public string? Tool { get; init; }
    public string? OutputFormat { get; init; }
    public bool Success { get; init; }
    public string? Output { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Raw JSON, left null unless the builder sets it.
    /// </summary>
    public System.Text.Json.JsonElement? Retry { get; init; }
}
