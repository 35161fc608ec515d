/*
 * Runs the Selmelia CLI as a child process for one tool call and turns what it prints into a
 * SelmeliaToolEnvelope. RunAsync resolves the path through CliLocator and hands it to
 * CaptureAsync. CaptureAsync starts the process with the caller's arguments plus --json and reads
 * stdout whole, while ReadStandardErrorAsync turns stderr progress lines into MCP progress
 * reports. RunAsync then redacts both streams, parses stdout as a CliJsonEnvelope and reshapes its
 * results or elapsed time into the data field. A missing CLI, a start failure of the caught kinds,
 * or output that is not a JSON envelope all go through TransportFailure, so those cases return an
 * envelope rather than throw; cancellation is rethrown to the caller.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Selmelia.Domain;

namespace Selmelia.McpHost;

/// <summary>
/// The CLI invocation layer: finds Selmelia-CLI through CliLocator, runs one command with --json,
/// and maps the CLI's envelope into the MCP envelope. A Selmelia-CLI.dll is started through
/// "dotnet"; any other path is started directly.
/// </summary>
public sealed class CliRunner
{
    // The CLI draws its progress on stderr as "\rProgress: N%".
    private static readonly Regex ProgressPattern = new(@"Progress:\s*(\d{1,3})%", RegexOptions.CultureInvariant);

    /// <summary>
    /// Only the locator is held; it is asked again on every RunAsync, so a CLI staged after startup
    /// is picked up by the next call.
    /// </summary>
    private readonly CliLocator _cliLocator;

    public CliRunner(CliLocator cliLocator)
    {
        _cliLocator = cliLocator;
    }

    internal async Task<CliInvocationResult> RunAsync(
        CliInvocationRequest request,
        McpServer? server,
        IProgress<ProgressNotificationValue>? progress,
        CancellationToken cancellationToken)
    {
        // A null path means neither SELMELIA_CLI_PATH nor any fixed candidate named an existing
        // file.
        string? cliPath = _cliLocator.TryResolve();
        if (cliPath is null)
        {
            // No process is started here, so the failure carries a null path, no streams and exit
            // code 3.
            return TransportFailure(request, null, 3, "Selmelia CLI was not found. Set SELMELIA_CLI_PATH to the Selmelia-CLI executable.", null, null);
        }

        CliProcessCapture capture;
        try
        {
            // OperationCanceledException is not in the filter below, so a cancelled call
            // propagates out of RunAsync instead of becoming an envelope.
            capture = await CaptureAsync(cliPath, request.Arguments, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            // The exception text is redacted too, because it can quote the command line that held
            // the sensitive values.
            return TransportFailure(request, cliPath, 1, $"Selmelia CLI could not be started: {Redact(exception.Message, request.SensitiveValues)}", null, null);
        }

        // Sensitive values (a licence key) never leave this host, whichever stream echoed them.
        string standardOutput = Redact(capture.StandardOutput, request.SensitiveValues);
        string standardError = Redact(capture.StandardError, request.SensitiveValues);

        // Stays null for empty or whitespace output and for output that is not valid JSON, and
        // both cases lead to the same transport failure.
        CliJsonEnvelope? cliEnvelope;
        try
        {
            cliEnvelope = string.IsNullOrWhiteSpace(standardOutput)
                ? null
                : JsonSerializer.Deserialize(standardOutput, SelmeliaJsonContext.Default.CliJsonEnvelope);
        }
        catch (JsonException)
        {
            cliEnvelope = null;
        }

        if (cliEnvelope is null)
        {
            // The CLI's own exit code is kept here, with both redacted streams attached to the
            // data for diagnosis.
            return TransportFailure(request, cliPath, capture.ExitCode, "Selmelia CLI output could not be read as a JSON envelope.", standardError, standardOutput);
        }

        JsonElement? data = cliEnvelope.Data;
        // A results array replaces any data the CLI sent. For example, results [..] with
        // totalElapsedMs 812 become data {results:[..], totalElapsedMs:812}, and retry logs are
        // stripped unless the request asked for them.
        if (cliEnvelope.Results is { } results)
        {
            data = JsonSerializer.SerializeToElement(new CliResultsData
            {
                Results = request.IncludeRetryLog ? results : WithoutRetryLog(results),
                TotalElapsedMs = cliEnvelope.TotalElapsedMs
            }, SelmeliaJsonContext.Default.CliResultsData);
        }
        else if (data is null && cliEnvelope.TotalElapsedMs is double totalElapsedMs)
        {
            // With neither data nor results, a lone elapsed time still reaches the caller as data
            // {totalElapsedMs: n}.
            data = JsonSerializer.SerializeToElement(new CliElapsedData { TotalElapsedMs = totalElapsedMs }, SelmeliaJsonContext.Default.CliElapsedData);
        }

        // Empty warning and error lists become null, so the envelope omits those keys rather than
        // writing empty arrays.
        return new CliInvocationResult
        {
            ResolvedCliPath = cliPath,
            Envelope = new SelmeliaToolEnvelope
            {
                Success = cliEnvelope.Success,
                Command = string.IsNullOrWhiteSpace(cliEnvelope.Command) ? request.CommandName : cliEnvelope.Command,
                ExitCode = cliEnvelope.ExitCode,
                LicenseType = cliEnvelope.LicenseType,
                Warnings = cliEnvelope.Warnings is { Count: > 0 } ? cliEnvelope.Warnings : null,
                Errors = cliEnvelope.Errors is { Count: > 0 } ? cliEnvelope.Errors : null,
                Data = data
            }
        };
    }

    private static async Task<CliProcessCapture> CaptureAsync(
        string cliPath,
        IReadOnlyList<string> arguments,
        IProgress<ProgressNotificationValue>? progress,
        CancellationToken cancellationToken)
    {
        // Shell execution is off, so the ArgumentList entries reach the CLI as separate arguments
        // without shell parsing.
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            // The child must not read the host's stdin, which carries the stdio JSON-RPC stream.
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        // A .dll path can only come from SELMELIA_CLI_PATH, since the fixed candidates are all
        // .exe. For example, /opt/s/Selmelia-CLI.dll runs as: dotnet /opt/s/Selmelia-CLI.dll
        // <args> --json.
        if (string.Equals(Path.GetExtension(cliPath), ".dll", StringComparison.OrdinalIgnoreCase))
        {
            startInfo.FileName = "dotnet";
            startInfo.ArgumentList.Add(cliPath);
        }
        else
        {
            startInfo.FileName = cliPath;
        }

        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // Added after the caller's arguments, so each invocation ends with --json.
        startInfo.ArgumentList.Add("--json");

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        // Closing the redirected stdin gives the child end-of-input at once.
        process.StandardInput.Close();

        // Both streams are drained while the process runs rather than after it exits; a child that
        // fills an unread pipe buffer blocks and would never exit.
        Task<string> standardOutputTask = process.StandardOutput.ReadToEndAsync();
        Task<string> standardErrorTask = ReadStandardErrorAsync(process.StandardError, progress);

        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The whole tree is killed, so anything the CLI spawned is stopped along with it.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // The process ended on its own meanwhile.
            }

            // The original cancellation is rethrown, so RunAsync's caller sees the cancellation.
            throw;
        }

        // Both reads finish only at end of stream, which comes once the exited process's pipes
        // close.
        return new CliProcessCapture
        {
            ExitCode = process.ExitCode,
            StandardOutput = await standardOutputTask.ConfigureAwait(false),
            StandardError = await standardErrorTask.ConfigureAwait(false)
        };
    }

    /// <summary>
    /// Reads all of stderr and reports each "Progress: N%" update as it arrives.
    /// </summary>
    private static async Task<string> ReadStandardErrorAsync(StreamReader reader, IProgress<ProgressNotificationValue>? progress)
    {
        // Keeps the full stderr text for the caller; pending holds only the text after the last
        // line break, still waiting to be scanned for progress.
        var all = new StringBuilder();
        var pending = new StringBuilder();
        var buffer = new char[1024];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false)) > 0)
        {
            all.Append(buffer, 0, read);
            // With no progress sink, stderr is collected and never scanned.
            if (progress is null)
            {
                continue;
            }

            pending.Append(buffer, 0, read);
            string text = pending.ToString();
            // Only text up to the last \r or \n is scanned, so a value split across reads is not
            // reported early. For example, reads "\rProgress: 4" and then "2%\r" report 42 once,
            // not 4.
            int lastBreak = text.LastIndexOfAny(['\r', '\n']);
            if (lastBreak < 0)
            {
                continue;
            }

            foreach (Match match in ProgressPattern.Matches(text[..lastBreak]))
            {
                progress.Report(new ProgressNotificationValue { Progress = int.Parse(match.Groups[1].Value), Total = 100 });
            }

            // The unterminated tail carries over and is joined to the next read.
            pending.Clear().Append(text[(lastBreak + 1)..]);
        }

        if (progress is not null)
        {
            // A final update with no trailing break is still reported once the stream ends.
            foreach (Match match in ProgressPattern.Matches(pending.ToString()))
            {
                progress.Report(new ProgressNotificationValue { Progress = int.Parse(match.Groups[1].Value), Total = 100 });
            }
        }

        return all.ToString();
    }

    /// <summary>
    /// The compact shape: each result's retry details lose their full "retryLog" text.
    /// </summary>
    private static JsonElement WithoutRetryLog(JsonElement results)
    {
        // Anything other than a JSON array is returned unchanged. Arrays are copied into a mutable
        // JsonArray because JsonElement is read-only.
        if (results.ValueKind != JsonValueKind.Array || JsonNode.Parse(results.GetRawText()) is not JsonArray array)
        {
            return results;
        }

        // Only items that are objects with an object "retry" property are changed. For example,
        // {"retry":{"attempts":2,"retryLog":"..."}} becomes {"retry":{"attempts":2}}, and other
        // items pass through as they are.
        foreach (JsonNode? item in array)
        {
            ((item as JsonObject)?["retry"] as JsonObject)?.Remove("retryLog");
        }

        using JsonDocument document = JsonDocument.Parse(array.ToJsonString());
        // Clone detaches the element from the document, which the using declaration disposes on
        // return.
        return document.RootElement.Clone();
    }

    private static string Redact(string text, IReadOnlyList<string> sensitiveValues)
    {
        // Values are replaced in order, each with "***". Empty ones are skipped because
        // string.Replace throws on an empty search string.
        foreach (string value in sensitiveValues)
        {
            if (!string.IsNullOrEmpty(value))
            {
                text = text.Replace(value, "***", StringComparison.Ordinal);
            }
        }

        return text;
    }

    private static CliInvocationResult TransportFailure(
        CliInvocationRequest request,
        string? cliPath,
        int exitCode,
        string error,
        string? standardError,
        string? standardOutput)
    {
        // transportFailure: true marks that this envelope was built by the host and not read from
        // the CLI. Empty streams become null and are left out of the JSON.
        JsonElement data = JsonSerializer.SerializeToElement(new CliTransportFailureData
        {
            TransportFailure = true,
            ResolvedCliPath = cliPath,
            StandardError = string.IsNullOrEmpty(standardError) ? null : standardError,
            StandardOutput = string.IsNullOrEmpty(standardOutput) ? null : standardOutput
        }, SelmeliaJsonContext.Default.CliTransportFailureData);

        return new CliInvocationResult
        {
            ResolvedCliPath = cliPath,
            Envelope = new SelmeliaToolEnvelope
            {
                Success = false,
                Command = request.CommandName,
                ExitCode = exitCode,
                Errors = [error],
                Data = data
            }
        };
    }
}

/// <summary>
/// Internal request passed from MCP tool implementations to the CLI invocation layer.
/// Tool handlers build this request, and the invoker executes the CLI process.
/// </summary>
internal sealed class CliInvocationRequest
{
    /// <summary>
    /// Used as the envelope's command whenever the CLI's own envelope does not name one.
    /// </summary>
    public required string CommandName { get; init; }
    /// <summary>
    /// Passed to the CLI in this order, ahead of the --json flag that CaptureAsync appends.
    /// </summary>
    public required IReadOnlyList<string> Arguments { get; init; }
    /// <summary>
    /// False by default, which selects the compact result shape without retryLog text.
    /// </summary>
    public bool IncludeRetryLog { get; init; }
    /// <summary>
    /// Every string here is replaced with "***" in both streams and in start-failure messages
    /// before anything is returned.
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
    /// <summary>
    /// Null only when the CLI could not be located.
    /// </summary>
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
    /// <summary>
    /// Properties absent from the CLI's JSON keep their defaults, so a missing "success" reads as
    /// false and a missing "exitCode" as 0.
    /// </summary>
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
/// The shape returned to MCP clients. success and exitCode are always written; every other key is
/// left out when null.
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
/// Serialized into the envelope's data when the CLI could not be run or its output could not be
/// parsed.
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
