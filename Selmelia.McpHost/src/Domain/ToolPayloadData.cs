using System.Text.Json;

namespace Selmelia.Domain;

/// <summary>One entry of the <c>find_files</c> result, copied from a WorkflowFileDiscoveryItem.</summary>
internal sealed class FindFilesItemData
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    /// <summary>"file" or "directory".</summary>
    public required string Type { get; init; }
    public string? FileExtension { get; init; }
    public long? SizeBytes { get; init; }
    public DateTime LastWriteTimeUtc { get; init; }
    public string? FileCategory { get; init; }
    public string? DetectedTab { get; init; }
}

/// <summary>
/// Placed under "data" when the CLI answered with per-input "results" (convert, batch), so
/// pipeline steps read them from data.results.
/// </summary>
internal sealed class CliResultsData
{
    public required JsonElement Results { get; init; }
    public double? TotalElapsedMs { get; init; }
}

/// <summary>
/// Placed under "data" when the CLI reported only its elapsed time, with no data or results.
/// </summary>
internal sealed class CliElapsedData
{
    public double TotalElapsedMs { get; init; }
}
