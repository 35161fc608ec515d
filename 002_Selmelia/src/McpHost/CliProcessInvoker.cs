using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selmelia.McpHost;

/// <summary>
/// Internal request passed from MCP tool implementations to the CLI invocation layer.
/// Tool handlers build this request, and the invoker executes the CLI process.
/// </summary>
internal sealed class CliInvocationRequest
{
    public required string CommandName { get; init; }
    public required IReadOnlyList<string> Arguments { get; init; }
    public bool IncludeRetryLog { get; init; }
    /// <summary>
    /// Values that callers list as sensitive, kept apart from the ordinary arguments.
    /// </summary>
    public IReadOnlyList<string> SensitiveValues { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Result returned by the CLI invocation layer before MCP tool handlers map it
/// into their public envelope shape.
/// </summary>
internal sealed class CliInvocationResult
{
    public required SelmeliaToolEnvelope Envelope { get; init; }
    public string? ResolvedCliPath { get; init; }
}

/// <summary>
/// Represents the raw process outcome prior to Selmelia-specific JSON normalization.
/// </summary>
internal sealed class CliProcessCapture
{
    public required int ExitCode { get; init; }
    public required string StandardOutput { get; init; }
    public required string StandardError { get; init; }
}

/// <summary>
/// Parsed version of the CLI's envelope shape. This is normalized into the
/// host-facing MCP envelope before returning from tool calls.
/// </summary>
internal sealed class CliJsonEnvelope
{
    [JsonPropertyName("command")]
    public string? Command { get; set; }

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("exitCode")]
    public int ExitCode { get; set; }

    [JsonPropertyName("licenseType")]
    public string? LicenseType { get; set; }

    [JsonPropertyName("warnings")]
    public List<string>? Warnings { get; set; }

    [JsonPropertyName("errors")]
    public List<string>? Errors { get; set; }

    [JsonPropertyName("data")]
    public JsonElement? Data { get; set; }

    [JsonPropertyName("results")]
    public JsonElement? Results { get; set; }

    [JsonPropertyName("totalElapsedMs")]
    public double? TotalElapsedMs { get; set; }
}

/// <summary>
/// The MCP-facing result shape. Optional fields are left out of the JSON when null rather than
/// written as null.
/// </summary>
public sealed class SelmeliaToolEnvelope
{
    [JsonPropertyName("success")]
    public required bool Success { get; init; }

    [JsonPropertyName("command")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Command { get; init; }

    [JsonPropertyName("exitCode")]
    public required int ExitCode { get; init; }

    [JsonPropertyName("licenseType")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LicenseType { get; init; }

    [JsonPropertyName("warnings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }

    [JsonPropertyName("errors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Errors { get; init; }

    [JsonPropertyName("data")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Data { get; init; }
}

/// <summary>
/// Placed under "data" when the CLI could not be run or its output could not be read as an
/// envelope. Null stdout or stderr is omitted from the JSON.
/// </summary>
internal sealed class CliTransportFailureData
{
    [JsonPropertyName("transportFailure")]
    public bool TransportFailure { get; init; }

    [JsonPropertyName("resolvedCliPath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ResolvedCliPath { get; init; }

    [JsonPropertyName("stderr")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StandardError { get; init; }

    [JsonPropertyName("stdout")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StandardOutput { get; init; }
}
