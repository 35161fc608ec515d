/*
 * Exposes Selmelia's command-line workflows as MCP tools. Most public methods validate and
 * normalize their arguments, build a CLI argument list, and pass it to the injected CliRunner
 * through RunAsync, which merges host-side warnings into the returned envelope. Input that fails
 * validation never reaches the runner: Fail returns a failed envelope instead, with exit code 1
 * for bad arguments, 2 for a license refusal, 3 for some missing paths and 4 for pipeline
 * failures. FindFiles and CopyFile work on the filesystem directly. The single-purpose tools pack
 * their parameters into `options` and delegate to ConvertFile, and RunPipeline chains ConvertFile
 * calls so that each step's primary output becomes the next step's input.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Selmelia.Domain;
using Selmelia.Shared.Workflow;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Selmelia.McpHost;

/// <summary>
/// Stateless tool container. The only shared state is the three read-only allow-lists below, so
/// concurrent tool calls share nothing mutable.
/// </summary>
[McpServerToolType]
public sealed class SelmeliaTools
{
    /// <summary>
    /// Case-insensitive allow-list of category names, so "Video" passes as well as "video".
    /// ConvertBatch, FindFiles and ListFormats all check against it before doing any work.
    /// </summary>
    private static readonly HashSet<string> AllowedFormatCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "video", "audio", "image", "document", "ebook", "archive", "font", "model", "subtitle"
    };

    /// <summary>
    /// Topics GetHelp accepts. Membership is tested on the untrimmed topic, and the topic is
    /// trimmed only when it is added to the CLI arguments.
    /// </summary>
    private static readonly HashSet<string> AllowedHelpTopics = new(StringComparer.OrdinalIgnoreCase)
    {
        "convert", "batch", "video", "audio", "image", "document", "ebook", "archive", "font", "model", "subtitle", "tools", "license", "modules"
    };

    /// <summary>
    /// Tool names a pipeline `tool` step may use. TryValidatePipelineSteps also requires that
    /// `demucs` appear only as the last step.
    /// </summary>
    private static readonly HashSet<string> AllowedPipelineTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "upscale", "rembg", "video-upscale", "rife", "compress-zip", "compress-7z", "compress-targz", "demucs"
    };

    /// <summary>
    /// Builds a `convert` invocation for one input, which may be a file or a folder. Top-level
    /// arguments become dedicated CLI flags, and whatever is left in `options` becomes `--set
    /// key=value` pairs. The pipeline and the single-purpose tools call this method directly,
    /// passing their own runner and token.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Convert one file or run one Selmelia tool workflow. Use the top-level arguments for outputFormat, outputPath, outputDir, tool, overwrite, retry, and repair. Use `options` only for advanced Selmelia settings such as compress, videoCodec, ocrLanguageGroup, customWidth, or pageRange.")]
    public static async Task<SelmeliaToolEnvelope> ConvertFile(
        [Description("Input file or folder path. Use a folder only for archive compression workflows.")] string inputPath,
        [Description("Target output format, such as jpg, webp, mp3, pdf, or mp4. Leave empty when the selected tool already implies the output naming.")] string? outputFormat = null,
        [Description("Optional explicit output file path.")] string? outputPath = null,
        [Description("Optional output directory for derived output names.")] string? outputDir = null,
        [Description("Optional Selmelia tool workflow, such as upscale, video-upscale, rembg, demucs, rife, compress-zip, compress-7z, or compress-targz.")] string? tool = null,
        [Description("Overwrite the canonical destination instead of auto-renaming on conflict.")] bool? overwrite = null,
        [Description("When true, keep Selmelia retry flow enabled. When false, send --retry off.")] bool? retry = null,
        [Description("When true, keep Selmelia repair flow enabled. When false, send --repair off.")] bool? repair = null,
        [Description("Free-form advanced Selmelia options keyed by normalized CLI option names.")] Dictionary<string, JsonElement>? options = null,
        [Description("Include the full retry log in the MCP response. Leave false for the compact default response shape.")] bool includeRetryLog = false,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Reserved keys are promoted out of `options` before the path check, so the warnings about
        // moved or ignored keys still reach the caller when the input path turns out to be
        // invalid.
        var reserved = NormalizeReservedOptions(options, outputFormat, outputPath, outputDir, tool, overwrite, retry, repair, onError: null);

        // Accepts an existing file or an existing directory, since archive compression works on
        // folders. The error text carries the resolved absolute path.
        if (!TryNormalizeExistingPath(inputPath, out var normalizedInputPath, out var error))
        {
            return Fail("convert", 1, error, warnings: reserved.Warnings);
        }

        // The subcommand name comes first, followed by the input as an absolute path.
        var arguments = new List<string>
        {
            "convert",
            "--input",
            normalizedInputPath
        };

        // Each helper skips a null or blank value, so unset arguments leave no flag behind. Path
        // helpers resolve relative paths against the host process's current directory.
        AddOptionalValue(arguments, "--output-format", reserved.OutputFormat);
        AddOptionalPath(arguments, "--output", reserved.OutputPath);
        AddOptionalPath(arguments, "--output-dir", reserved.OutputDir);
        AddOptionalValue(arguments, "--tool", reserved.Tool);
        // `--overwrite` is emitted only for true, so false and null produce the same command line.
        AddOptionalFlag(arguments, "--overwrite", reserved.Overwrite);
        // Three states: null emits nothing, true emits `--retry auto` and false emits `--retry
        // off`. Repair follows the same mapping.
        AddAutoOffFlag(arguments, "--retry", reserved.Retry);
        AddAutoOffFlag(arguments, "--repair", reserved.Repair);
        // Advanced options go last. Any reserved keys have already been removed from them by
        // NormalizeReservedOptions.
        AddOptionSetArguments(arguments, reserved.Options);

        // The runner is resolved only after validation, so bad arguments are reported as an
        // envelope even when no runner was injected.
        var runner = RequireRunner(cliRunner);
        // reserved.Warnings is passed through so the promotion warnings are merged with whatever
        // warnings the CLI reports.
        return await RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "convert",
            Arguments = arguments,
            IncludeRetryLog = includeRetryLog
        }, cancellationToken, reserved.Warnings).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a `batch` invocation from either an explicit file list or a directory plus discovery
    /// filters. Every argument is validated before the runner is resolved.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Convert multiple inputs with one option set. Provide either `inputPaths` or `inputDir`. Use the top-level arguments for outputFormat, outputDir, tool, overwrite, retry, repair, and onError. Use `options` only for advanced Selmelia settings. Folder workflows can filter files by glob or category and preserve the source folder structure under the output directory.")]
    public static async Task<SelmeliaToolEnvelope> ConvertBatch(
        [Description("Explicit input files to process. Leave empty when using `inputDir`.")] List<string>? inputPaths = null,
        [Description("Optional input directory to discover files from. Leave empty when using `inputPaths`.")] string? inputDir = null,
        [Description("Recurse into subdirectories when `inputDir` is used.")] bool recursive = false,
        [Description("Optional include globs such as `*.png` or `**/*.jpg` when `inputDir` is used.")] List<string>? includePatterns = null,
        [Description("Optional exclude globs such as `thumbs/*` or `**/*.tmp` when `inputDir` is used.")] List<string>? excludePatterns = null,
        [Description("Optional category filter for discovered files: video, audio, image, document, ebook, archive, font, model, or subtitle.")] string? category = null,
        [Description("Optional maximum number of discovered files to process when `inputDir` is used.")] int? maxFiles = null,
        [Description("When `inputDir` is used, preserve relative source folders under `outputDir`. Default: true.")] bool preserveStructure = true,
        [Description("Target output format, such as jpg, webp, mp3, pdf, or mp4.")] string? outputFormat = null,
        [Description("Optional output directory for derived output names.")] string? outputDir = null,
        [Description("Optional Selmelia tool workflow, such as upscale, video-upscale, rembg, demucs, rife, compress-zip, compress-7z, or compress-targz.")] string? tool = null,
        [Description("Overwrite the canonical destination instead of auto-renaming on conflict.")] bool? overwrite = null,
        [Description("When true, keep Selmelia retry flow enabled. When false, send --retry off.")] bool? retry = null,
        [Description("When true, keep Selmelia repair flow enabled. When false, send --repair off.")] bool? repair = null,
        [Description("Batch error behavior: stop or continue.")] string? onError = null,
        [Description("Free-form advanced Selmelia options keyed by normalized CLI option names.")] Dictionary<string, JsonElement>? options = null,
        [Description("Include the full retry log in the MCP response. Leave false for the compact default response shape.")] bool includeRetryLog = false,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // An empty `inputPaths` list counts as absent. Equal flags mean both inputs or neither
        // were given, and that is rejected.
        var hasExplicitInputs = inputPaths is { Count: > 0 };
        var hasInputDir = !string.IsNullOrWhiteSpace(inputDir);
        if (hasExplicitInputs == hasInputDir)
        {
            return Fail("batch", 1, "Provide either `inputPaths` or `inputDir`.");
        }

        // The category is validated in both modes, but it is sent to the CLI only in directory
        // mode.
        if (!string.IsNullOrWhiteSpace(category) && !AllowedFormatCategories.Contains(category))
        {
            return Fail("batch", 1, $"Unsupported category `{category}`.");
        }

        // The `is <= 0` pattern matches only a non-null value, so a null maxFiles passes and no
        // limit is sent.
        if (maxFiles is <= 0)
        {
            return Fail("batch", 1, "`maxFiles` must be greater than zero.");
        }

        // Batch has no single output path, so null goes in. An `outputPath` key found in `options`
        // is still consumed by the normalization but is never added to the batch arguments.
        var reserved = NormalizeReservedOptions(options, outputFormat, outputPath: null, outputDir, tool, overwrite, retry, repair, onError);
        // Runs after normalization so an `onError` promoted from `options` is checked too. The
        // comparison ignores case, and the value is sent as given, only trimmed.
        if (!string.IsNullOrWhiteSpace(reserved.OnError) &&
            !string.Equals(reserved.OnError, "stop", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(reserved.OnError, "continue", StringComparison.OrdinalIgnoreCase))
        {
            return Fail("batch", 1, "`onError` must be either `stop` or `continue`.", warnings: reserved.Warnings);
        }
        // Checked after promotion, so an `outputDir` supplied inside `options` satisfies this
        // requirement.
        if (hasInputDir && string.IsNullOrWhiteSpace(reserved.OutputDir))
        {
            return Fail("batch", 1, "`outputDir` is required when `inputDir` is used.", warnings: reserved.Warnings);
        }

        string? normalizedInputDir = null;
        // Capacity is the explicit list size, or 0 in directory mode.
        var normalizedInputPaths = new List<string>(inputPaths?.Count ?? 0);

        if (hasExplicitInputs)
        {
            // Each explicit input must be an existing file; unlike ConvertFile, directories are
            // refused here. The first bad entry aborts the whole batch before the runner is
            // called.
            foreach (var rawInputPath in inputPaths!)
            {
                if (!TryNormalizeExistingFile(rawInputPath, out var normalizedInputPath, out var error))
                {
                    return Fail("batch", 1, error, warnings: reserved.Warnings);
                }

                normalizedInputPaths.Add(normalizedInputPath);
            }
        }
        else if (!TryNormalizeExistingDirectory(inputDir, out normalizedInputDir, out var error))
        {
            return Fail("batch", 1, error, warnings: reserved.Warnings);
        }

        var arguments = new List<string>
        {
            "batch"
        };

        // Each file gets its own flag pair. For ["a.png", "b.png"] this yields `batch --input
        // <abs>/a.png --input <abs>/b.png`.
        if (hasExplicitInputs)
        {
            foreach (var normalizedInputPath in normalizedInputPaths)
            {
                arguments.Add("--input");
                arguments.Add(normalizedInputPath);
            }
        }
        else
        {
            // Recursion, patterns, category, limit and structure are sent only in directory mode.
            // In explicit-file mode they are ignored even when supplied.
            arguments.Add("--input-dir");
            arguments.Add(normalizedInputDir!);
            if (recursive)
            {
                arguments.Add("--recursive");
            }

            AddRepeatedValues(arguments, "--include-pattern", includePatterns);
            AddRepeatedValues(arguments, "--exclude-pattern", excludePatterns);
            AddOptionalValue(arguments, "--category", category);
            // Formatted with the invariant culture, so the count is always plain ASCII digits.
            if (maxFiles.HasValue)
            {
                arguments.Add("--max-files");
                arguments.Add(maxFiles.Value.ToString(CultureInfo.InvariantCulture));
            }
            // The default of true sends nothing, so the flag appears only to turn structure
            // preservation off: `--preserve-structure false`.
            if (!preserveStructure)
            {
                arguments.Add("--preserve-structure");
                arguments.Add("false");
            }
        }

        // These options are shared by both modes and follow the input flags in the same order
        // ConvertFile uses.
        AddOptionalValue(arguments, "--output-format", reserved.OutputFormat);
        AddOptionalPath(arguments, "--output-dir", reserved.OutputDir);
        AddOptionalValue(arguments, "--tool", reserved.Tool);
        AddOptionalFlag(arguments, "--overwrite", reserved.Overwrite);
        AddAutoOffFlag(arguments, "--retry", reserved.Retry);
        AddAutoOffFlag(arguments, "--repair", reserved.Repair);
        AddOptionalValue(arguments, "--on-error", reserved.OnError);
        AddOptionSetArguments(arguments, reserved.Options);

        var runner = RequireRunner(cliRunner);
        return await RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "batch",
            Arguments = arguments,
            IncludeRetryLog = includeRetryLog
        }, cancellationToken, reserved.Warnings).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs `inspect` on one existing file. The path is checked before the mode, so when both are
    /// wrong the caller sees the path error.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Inspect one file and report category, metadata, supported output formats, and tool availability. Set `mode` to `planning` to also receive supported workflow operations for the file. Selmelia may auto-prepare bundled metadata tools such as FFmpeg/FFprobe when they are required for accurate inspection.")]
    public static Task<SelmeliaToolEnvelope> InspectFile(
        [Description("Input file path to inspect.")] string inputPath,
        [Description("Inspect mode: `basic` or `planning`.")] string mode = "basic",
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Directories are refused, since inspection works on a single file.
        if (!TryNormalizeExistingFile(inputPath, out var normalizedInputPath, out var error))
        {
            return Task.FromResult(Fail("inspect", 1, error));
        }
        if (!string.Equals(mode, "basic", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(mode, "planning", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(Fail("inspect", 1, "`mode` must be either `basic` or `planning`."));
        }

        var runner = RequireRunner(cliRunner);
        // The mode is lowered after validation, so "Planning" is sent as `--mode planning`.
        return RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "inspect",
            Arguments = ["inspect", "--input", normalizedInputPath, "--mode", mode.ToLowerInvariant()]
        }, cancellationToken);
    }

    /// <summary>
    /// Discovers files in-process through WorkflowFileDiscovery without calling the runner, so this
    /// method is synchronous and needs no runner, server or token.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Find files for Selmelia workflows without turning the MCP server into a full filesystem service. You can scan one file or one directory, filter by glob patterns or Selmelia category, and optionally recurse into subfolders.")]
    public static SelmeliaToolEnvelope FindFiles(
        [Description("A file or directory path to scan.")] string path,
        [Description("Recurse into subdirectories when `path` is a directory.")] bool recursive = false,
        [Description("Optional include globs such as `*.png` or `**/*.jpg`.")] List<string>? includePatterns = null,
        [Description("Optional exclude globs such as `thumbs/*` or `**/*.tmp`.")] List<string>? excludePatterns = null,
        [Description("Optional category filter: video, audio, image, document, ebook, archive, font, model, or subtitle.")] string? category = null,
        [Description("Include directories in the result set. Default: false.")] bool includeDirectories = false,
        [Description("Maximum number of results to return. Default: 500.")] int maxResults = 500)
    {
        // The limit is checked first and has a default of 500. Zero and negative values are
        // rejected.
        if (maxResults <= 0)
        {
            return Fail("find files", 1, "`maxResults` must be greater than zero.");
        }

        if (!string.IsNullOrWhiteSpace(category) && !AllowedFormatCategories.Contains(category))
        {
            return Fail("find files", 1, $"Unsupported category `{category}`.");
        }

        // Only these two exception types become envelopes: a missing directory gives exit code 3
        // and an ArgumentException gives exit code 1. Any other exception reaches the caller.
        WorkflowFileDiscoveryResult discovery;
        try
        {
            discovery = WorkflowFileDiscovery.Discover(new WorkflowFileDiscoveryRequest
            {
                Path = path,
                Recursive = recursive,
                IncludePatterns = includePatterns,
                ExcludePatterns = excludePatterns,
                Category = category,
                IncludeDirectories = includeDirectories,
                MaxResults = maxResults
            });
        }
        catch (DirectoryNotFoundException exception)
        {
            return Fail("find files", 3, exception.Message);
        }
        catch (ArgumentException exception)
        {
            return Fail("find files", 1, exception.Message);
        }

        // Each discovery item is projected onto the response DTO, and the result is serialized
        // with the source-generated SelmeliaJsonContext metadata. ReturnedCount is the number of
        // items actually returned, and Truncated comes from discovery when the limit cut the list
        // short.
        var data = JsonSerializer.SerializeToElement(new FindFilesResponseData
        {
            Items = discovery.Items.Select(item => new FindFilesItemData
            {
                Path = item.Path,
                Name = item.Name,
                Type = item.Type,
                FileExtension = item.FileExtension,
                SizeBytes = item.SizeBytes,
                LastWriteTimeUtc = item.LastWriteTimeUtc,
                FileCategory = item.FileCategory,
                DetectedTab = item.DetectedTab
            }).ToList(),
            ReturnedCount = discovery.Items.Count,
            Truncated = discovery.Truncated
        }, SelmeliaJsonContext.Default.FindFilesResponseData);

        // A success envelope is built directly. Warnings become null when discovery reported none,
        // keeping the response compact.
        return new SelmeliaToolEnvelope
        {
            Success = true,
            Command = "find files",
            ExitCode = 0,
            Warnings = discovery.Warnings.Count == 0 ? null : discovery.Warnings,
            Data = data
        };
    }

    /// <summary>
    /// Copies a single file without the runner. Every check runs before anything is created or
    /// written, and only a missing destination folder is created, when the caller allows it.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Copy one file to a new destination. This is intentionally lightweight and file-only in v1 so Selmelia can support common workflow handoffs without becoming a general-purpose filesystem MCP.")]
    public static SelmeliaToolEnvelope CopyFile(
        [Description("Existing source file path.")] string sourcePath,
        [Description("Destination file path.")] string destinationPath,
        [Description("Overwrite the destination file if it already exists.")] bool overwrite = false,
        [Description("Create missing destination directories automatically. Default: true.")] bool createDirectories = true)
    {
        // Resolving the path can throw for malformed input. Such exceptions are turned into an
        // exit-code-1 envelope instead of escaping.
        string normalizedSourcePath;
        try
        {
            normalizedSourcePath = Path.GetFullPath(sourcePath);
        }
        catch (Exception exception)
        {
            return Fail("copy file", 1, exception.Message);
        }
        // An existing folder is tested for before the file check, so it gets this specific message
        // with exit code 1 instead of "Input file was not found" with exit code 3.
        if (!string.IsNullOrWhiteSpace(sourcePath) && Directory.Exists(normalizedSourcePath))
        {
            return Fail("copy file", 1, "Directory copies are not supported in v1.");
        }

        // A source that is neither a folder nor an existing file is reported as not found, with
        // exit code 3.
        if (!TryNormalizeExistingFile(sourcePath, out var normalizedSource, out var error))
        {
            return Fail("copy file", 3, error);
        }

        string normalizedDestination;
        try
        {
            // Resolving the destination can also throw for malformed input, which becomes an
            // exit-code-1 envelope.
            normalizedDestination = Path.GetFullPath(destinationPath);
        }
        catch (Exception exception)
        {
            return Fail("copy file", 1, exception.Message);
        }

        // An existing directory at the destination path is rejected, so the copy never targets a
        // folder path.
        if (Directory.Exists(normalizedDestination))
        {
            return Fail("copy file", 1, $"Destination path points to a directory: {normalizedDestination}");
        }

        // Full paths are compared ignoring case, so "A.txt" and "a.txt" in the same folder count
        // as the same path and are refused.
        if (string.Equals(normalizedSource, normalizedDestination, StringComparison.OrdinalIgnoreCase))
        {
            return Fail("copy file", 1, "Source and destination must be different paths.");
        }

        // GetDirectoryName returns null for a root path. In that case the directory step is
        // skipped.
        var destinationDirectory = Path.GetDirectoryName(normalizedDestination);
        if (!string.IsNullOrWhiteSpace(destinationDirectory) && !Directory.Exists(destinationDirectory))
        {
            if (!createDirectories)
            {
                return Fail("copy file", 1, $"Destination directory does not exist: {destinationDirectory}");
            }

            // CreateDirectory also creates every missing intermediate folder.
            Directory.CreateDirectory(destinationDirectory);
        }

        // The disposition is captured before the copy, while the file's earlier existence can
        // still be seen.
        var destinationExists = File.Exists(normalizedDestination);
        var outputDisposition = destinationExists ? "overwritten" : "new";
        if (destinationExists && !overwrite)
        {
            return Fail("copy file", 1, $"Destination already exists: {normalizedDestination}. Set `overwrite` to true to replace it.");
        }

        // File.Copy receives the same overwrite flag. IO or access errors raised by the copy are
        // not caught here.
        File.Copy(normalizedSource, normalizedDestination, overwrite);
        // The reported size is read from the destination after the copy.
        var fileInfo = new FileInfo(normalizedDestination);
        var data = JsonSerializer.SerializeToElement(new CopyFileResponseData
        {
            SourcePath = normalizedSource,
            DestinationPath = normalizedDestination,
            OutputDisposition = outputDisposition,
            SizeBytes = fileInfo.Length
        }, SelmeliaJsonContext.Default.CopyFileResponseData);

        return new SelmeliaToolEnvelope
        {
            Success = true,
            Command = "copy file",
            ExitCode = 0,
            Data = data
        };
    }

    /// <summary>
    /// Runs every input through the same ordered steps, one input after another, by calling
    /// ConvertFile once per step. Intermediate results live in a per-input temporary folder, and
    /// only the final step writes to the real output location. Each input gets its own
    /// PipelineResultData, and the envelope fails with exit code 4 when any input fails.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Run a small linear Selmelia workflow where each step consumes the previous step's primary output. Supported tool steps in v1: upscale, rembg, video-upscale, rife, compress-zip, compress-7z, compress-targz, and demucs. Demucs must be the final step.")]
    public static async Task<SelmeliaToolEnvelope> RunPipeline(
        [Description("Single input path. Leave empty when using `inputPaths`.")] string? inputPath = null,
        [Description("Multiple input paths. Leave empty when using `inputPath`.")] List<string>? inputPaths = null,
        [Description("Ordered workflow steps. Each step must be `convert` or `tool`.")] List<PipelineStepInput>? steps = null,
        [Description("Optional output directory for final outputs. Required when using multiple inputs.")] string? outputDir = null,
        [Description("Overwrite final canonical outputs instead of auto-renaming on conflict.")] bool overwrite = false,
        [Description("Continue processing remaining inputs after a failed pipeline result. Default: false.")] bool continueOnError = false,
        [Description("Keep intermediate outputs in the temporary pipeline workspace. Default: false.")] bool keepIntermediates = false,
        [Description("Include full retry logs inside step results. Leave false for compact retry summaries.")] bool includeRetryLog = false,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Exactly one of inputPath and inputPaths must be given. Each entry must exist as a file
        // or a directory, and the first missing entry aborts with its error.
        if (!TryNormalizePipelineInputs(inputPath, inputPaths, out var normalizedInputs, out var error))
        {
            return Fail("pipeline", 1, error);
        }

        // Every step is validated up front, so a bad later step never leaves earlier outputs
        // behind.
        if (steps is null || steps.Count == 0)
        {
            return Fail("pipeline", 1, "At least one pipeline step is required.");
        }

        // When several inputs are given, the final outputs must go to one explicit folder.
        if (normalizedInputs.Count > 1 && string.IsNullOrWhiteSpace(outputDir))
        {
            return Fail("pipeline", 1, "`outputDir` is required when `inputPaths` contains multiple items.");
        }

        if (!TryValidatePipelineSteps(steps, out error))
        {
            return Fail("pipeline", 1, error);
        }

        // Resolved once here and reused as the final-step target for every input.
        var normalizedOutputDir = string.IsNullOrWhiteSpace(outputDir)
            ? null
            : Path.GetFullPath(outputDir);
        var runner = RequireRunner(cliRunner);
        // Collects warnings from the license check, every step and temp-folder cleanup. Duplicates
        // are removed ignoring case, in first-seen order.
        var aggregateWarnings = new List<string>();

        // The license preflight runs only for multiple inputs. A failed check returns with the
        // license call's own exit code, and a "Free" license returns exit code 2. Any other
        // license type, including null, lets the pipeline continue.
        string? licenseTypeForPipeline = null;
        if (normalizedInputs.Count > 1)
        {
            var licenseEnvelope = await GetLicenseStatus(runner, server, progress, cancellationToken).ConfigureAwait(false);
            AddDistinctMessages(aggregateWarnings, licenseEnvelope.Warnings);
            licenseTypeForPipeline = licenseEnvelope.LicenseType;

            if (!licenseEnvelope.Success)
            {
                return Fail("pipeline", licenseEnvelope.ExitCode, "Unable to determine license status for multi-input pipeline preflight.", licenseEnvelope.LicenseType, aggregateWarnings);
            }

            if (string.Equals(licenseEnvelope.LicenseType, "Free", StringComparison.OrdinalIgnoreCase))
            {
                return Fail("pipeline", 2, "Processing more than one file at once requires a Basic or Pro license.", licenseEnvelope.LicenseType, aggregateWarnings);
            }
        }

        // Accumulated across inputs. hadErrors decides the final Success and exit code, and
        // errorMessages is deduplicated when the envelope is built.
        var results = new List<PipelineResultData>();
        var errorMessages = new List<string>();
        var hadErrors = false;

        foreach (var inputFile in normalizedInputs)
        {
            // Cancellation is checked between inputs and again between steps. It throws out of the
            // method, but the finally block still cleans up the current temp folder.
            cancellationToken.ThrowIfCancellationRequested();
            // Each input gets a unique folder, <temp>/SelmeliaMcpPipeline/<32 hex digits>, so
            // concurrent runs and repeated inputs never share intermediates.
            var tempRoot = Path.Combine(Path.GetTempPath(), "SelmeliaMcpPipeline", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);

            var stepResults = new List<PipelineStepResultData>();
            var currentInput = inputFile;
            // These stay null unless a step succeeds. fileError being non-null marks the input as
            // failed.
            string? finalOutput = null;
            string? outputDisposition = null;
            string? fileError = null;

            try
            {
                for (var stepIndex = 0; stepIndex < steps.Count; stepIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var step = steps[stepIndex];
                    // Only the last step differs: it writes to the final location and honors
                    // `overwrite`.
                    var isFinalStep = stepIndex == steps.Count - 1;
                    // Kind was checked by TryValidatePipelineSteps, so it is non-null here and
                    // lowers to "convert" or "tool".
                    var normalizedStepKind = step.Kind.Trim().ToLowerInvariant();
                    var toolName = step.Tool?.Trim();
                    var outputFormat = step.OutputFormat?.Trim();

                    // Intermediate steps write to numbered subfolders, and the final step writes
                    // to outputDir, then the input's own folder, then the temp root. With three
                    // steps, index 0 goes to step-01, index 1 to step-02 and index 2 to the final
                    // folder.
                    var stepOutputTarget = isFinalStep
                        ? (normalizedOutputDir ?? Path.GetDirectoryName(inputFile) ?? Path.GetTempPath())
                        : Path.Combine(tempRoot, $"step-{stepIndex + 1:00}");

                    // A convert step passes only outputFormat and a tool step passes only tool.
                    // Intermediate steps never overwrite, and retry and repair stay null so the
                    // CLI defaults apply. The step's options go through the same reserved-option
                    // promotion as a direct ConvertFile call.
                    var stepEnvelope = await ConvertFile(
                        inputPath: currentInput,
                        outputFormat: normalizedStepKind == "convert" ? outputFormat : null,
                        outputPath: null,
                        outputDir: stepOutputTarget,
                        tool: normalizedStepKind == "tool" ? toolName : null,
                        overwrite: isFinalStep ? overwrite : false,
                        retry: null,
                        repair: null,
                        options: step.Options,
                        includeRetryLog: includeRetryLog,
                        cliRunner: runner,
                        server: server,
                        progress: progress,
                        cancellationToken: cancellationToken).ConfigureAwait(false);

                    // If the preflight did not set a license type, the first step that reports one
                    // provides it.
                    licenseTypeForPipeline ??= stepEnvelope.LicenseType;
                    AddDistinctMessages(aggregateWarnings, stepEnvelope.Warnings);

                    // The first per-file result is unpacked. Its output falls back to the first
                    // entry of `outputs`, and its error falls back to the envelope's first error.
                    var execution = ExtractStepExecution(stepEnvelope);
                    var stepOutput = execution.Output ?? execution.PrimaryOutput;
                    var stepError = execution.Error ?? stepEnvelope.Errors?.FirstOrDefault();
                    // A step succeeds only when the envelope and its per-file result both report
                    // success.
                    var stepSucceeded = stepEnvelope.Success && execution.Success;

                    // A later step can consume only one file path. Several outputs or a directory
                    // output are therefore allowed only on the final step, and anywhere else they
                    // count as a failure.
                    if (stepSucceeded && !isFinalStep && ProducesNonLinearOutput(execution))
                    {
                        stepSucceeded = false;
                        stepError = $"Pipeline step {stepIndex + 1} produced a directory or multiple outputs, so it must be the final step.";
                    }

                    // The record is added before the failure checks, so even a failed step appears
                    // in the step list. Tool and OutputFormat are recorded only for the matching
                    // kind.
                    stepResults.Add(new PipelineStepResultData
                    {
                        Index = stepIndex,
                        Kind = normalizedStepKind,
                        Tool = normalizedStepKind == "tool" ? toolName : null,
                        OutputFormat = normalizedStepKind == "convert" ? outputFormat : null,
                        Success = stepSucceeded,
                        Output = stepOutput,
                        Error = stepSucceeded ? null : stepError,
                        Retry = execution.Retry
                    });

                    // On failure, processing of this input stops. Any remaining steps are not
                    // recorded.
                    if (!stepSucceeded)
                    {
                        hadErrors = true;
                        fileError = stepError ?? $"Pipeline step {stepIndex + 1} failed.";
                        errorMessages.Add(fileError);
                        break;
                    }

                    // A step can report success without any usable path. That would break the
                    // chain, so it is treated as a failure.
                    var producedOutput = execution.PrimaryOutput;
                    if (string.IsNullOrWhiteSpace(producedOutput))
                    {
                        hadErrors = true;
                        fileError = $"Pipeline step {stepIndex + 1} did not produce a usable output.";
                        errorMessages.Add(fileError);
                        // The step just recorded said success. Because the record has init-only
                        // properties, it is rebuilt with Success false and the new error, keeping
                        // its other fields.
                        var lastStepResult = stepResults[^1];
                        stepResults[^1] = new PipelineStepResultData
                        {
                            Index = lastStepResult.Index,
                            Kind = lastStepResult.Kind,
                            Tool = lastStepResult.Tool,
                            OutputFormat = lastStepResult.OutputFormat,
                            Success = false,
                            Output = lastStepResult.Output,
                            Error = fileError,
                            Retry = lastStepResult.Retry
                        };
                        break;
                    }

                    // The chain advances: the next step reads this output, and finalOutput and
                    // outputDisposition hold the most recent successful step's values.
                    currentInput = producedOutput;
                    finalOutput = execution.Output ?? producedOutput;
                    outputDisposition = execution.OutputDisposition;
                }

                // fileError stays null only when every step completed, so this reflects the whole
                // chain for this input.
                var succeeded = string.IsNullOrWhiteSpace(fileError);
                results.Add(new PipelineResultData
                {
                    Input = inputFile,
                    Success = succeeded,
                    FinalOutput = finalOutput,
                    OutputDisposition = outputDisposition,
                    Error = fileError,
                    Steps = stepResults
                });

                // Without continueOnError, the first failed input stops the loop, and later inputs
                // get no result entries at all.
                if (!succeeded && !continueOnError)
                {
                    break;
                }
            }
            finally
            {
                // Runs even after an exception or cancellation. Cleanup failures become warnings,
                // not errors, so they never change Success.
                if (!keepIntermediates)
                {
                    try
                    {
                        if (Directory.Exists(tempRoot))
                        {
                            Directory.Delete(tempRoot, recursive: true);
                        }
                    }
                    catch (Exception exception)
                    {
                        AddDistinctMessages(aggregateWarnings, [$"Failed to clean pipeline temp folder `{tempRoot}`: {exception.Message}"]);
                    }
                }
            }
        }

        var data = JsonSerializer.SerializeToElement(new PipelineResponseData
        {
            Results = results
        }, SelmeliaJsonContext.Default.PipelineResponseData);

        // Exit code 4 marks at least one failed input. Errors are deduplicated ignoring case, and
        // empty lists are sent as null.
        return new SelmeliaToolEnvelope
        {
            Success = !hadErrors,
            Command = "pipeline",
            ExitCode = hadErrors ? 4 : 0,
            LicenseType = licenseTypeForPipeline,
            Warnings = aggregateWarnings.Count == 0 ? null : aggregateWarnings,
            Errors = errorMessages.Count == 0 ? null : errorMessages.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Data = data
        };
    }

    /// <summary>
    /// Always fetches the full format list from the CLI and filters it here, so the CLI never
    /// receives the category.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("List supported Selmelia formats. Optionally filter by one category: video, audio, image, document, ebook, archive, font, model, or subtitle.")]
    public static async Task<SelmeliaToolEnvelope> ListFormats(
        [Description("Optional category filter.")] string? category = null,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(category) && !AllowedFormatCategories.Contains(category))
        {
            return Fail("formats list", 1, $"Unsupported category `{category}`.");
        }

        var runner = RequireRunner(cliRunner);
        var envelope = await RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "formats list",
            Arguments = ["formats", "list"]
        }, cancellationToken).ConfigureAwait(false);

        // The envelope passes through unchanged on failure, when no category was requested, or
        // when the CLI returned no data.
        if (!envelope.Success || string.IsNullOrWhiteSpace(category) || envelope.Data is null)
        {
            return envelope;
        }

        var data = envelope.Data.Value;
        // The data must be a JSON object with a property named exactly as the category was
        // supplied. Otherwise the result is a failure that keeps the CLI's exit code, license type
        // and warnings.
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty(category, out var categoryValue))
        {
            return Fail("formats list", envelope.ExitCode, $"Category `{category}` was not found in the Selmelia format list.", envelope.LicenseType, envelope.Warnings);
        }

        // The filtered data is a one-key object holding just that category's value.
        var filtered = JsonSerializer.SerializeToElement(
            new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase)
            {
                [category] = categoryValue
            },
            SelmeliaJsonContext.Default.DictionaryStringJsonElement);

        // CopyEnvelope keeps the status fields and replaces only the data.
        return CopyEnvelope(envelope, filtered);
    }

    /// <summary>
    /// Passes `modules list` straight to the runner; there are no arguments to validate.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("List Selmelia optional modules with canonical ids, aliases, availability, and install state.")]
    public static Task<SelmeliaToolEnvelope> ListModules(
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var runner = RequireRunner(cliRunner);
        return RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "modules list",
            Arguments = ["modules", "list"]
        }, cancellationToken);
    }

    /// <summary>
    /// Sends `modules prepare` followed by each non-blank, trimmed name.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Prepare one or more bundled Selmelia modules for first use. Accepts canonical ids, aliases, or display names.")]
    public static Task<SelmeliaToolEnvelope> PrepareModules(
        [Description("Module ids, aliases, or display names to prepare, such as libreoffice, upscaler, rembg, stems, or ebook-converter.")] List<string> moduleNames,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (moduleNames is null || moduleNames.Count == 0)
        {
            return Task.FromResult(Fail("modules prepare", 1, "At least one module name is required."));
        }

        var arguments = new List<string> { "modules", "prepare" };
        arguments.AddRange(moduleNames.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()));
        // The count is still 2 when only the two subcommand words are present, meaning every
        // supplied name was blank.
        if (arguments.Count == 2)
        {
            return Task.FromResult(Fail("modules prepare", 1, "At least one module name is required."));
        }

        var runner = RequireRunner(cliRunner);
        return RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "modules prepare",
            Arguments = arguments
        }, cancellationToken);
    }

    /// <summary>
    /// Also used by RunPipeline as its multi-input preflight. That path reads LicenseType and
    /// Success from this envelope.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Get the current Selmelia license status.")]
    public static Task<SelmeliaToolEnvelope> GetLicenseStatus(
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var runner = RequireRunner(cliRunner);
        return RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "license status",
            Arguments = ["license", "status"]
        }, cancellationToken);
    }

    /// <summary>
    /// Same shape as GetLicenseStatus, but runs `license validate`.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Force a fresh server-side Selmelia license revalidation. Use this for admin or troubleshooting flows when `get_license_status` is not enough.")]
    public static Task<SelmeliaToolEnvelope> ValidateLicense(
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var runner = RequireRunner(cliRunner);
        return RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "license validate",
            Arguments = ["license", "validate"]
        }, cancellationToken);
    }

    /// <summary>
    /// Passes the key exactly as supplied, untrimmed, after `--key`. It also lists the key in
    /// SensitiveValues on the request.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Activate a Selmelia license key non-interactively. The provided key is passed directly to Selmelia and is never echoed back by this MCP host.")]
    public static Task<SelmeliaToolEnvelope> ActivateLicense(
        [Description("License key to activate.")] string licenseKey,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return Task.FromResult(Fail("license activate", 1, "A non-empty `licenseKey` is required."));
        }

        var runner = RequireRunner(cliRunner);
        return RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "license activate",
            Arguments = ["license", "activate", "--key", licenseKey],
            SensitiveValues = [licenseKey]
        }, cancellationToken);
    }

    /// <summary>
    /// The topic must be in AllowedHelpTopics. Because membership is tested on the raw string, a
    /// topic with surrounding spaces is refused even though it is trimmed afterwards.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Return Selmelia CLI help text for a supported topic. Supported topics: convert, batch, video, audio, image, document, ebook, archive, font, model, subtitle, tools, license, modules.")]
    public static Task<SelmeliaToolEnvelope> GetHelp(
        [Description("Help topic to retrieve.")] string topic,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(topic) || !AllowedHelpTopics.Contains(topic))
        {
            return Task.FromResult(Fail("help", 1, $"Unsupported help topic `{topic}`."));
        }

        var runner = RequireRunner(cliRunner);
        return RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "help",
            Arguments = ["help", topic.Trim()]
        }, cancellationToken);
    }

    /// <summary>
    /// Wraps ConvertFile with the `upscale` tool. For example, scale 4 and model "x" become `--set
    /// scale=4` and `--set model=x`.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Upscale one image using Selmelia's AI upscaler workflow.")]
    public static Task<SelmeliaToolEnvelope> UpscaleImage(
        [Description("Input image path.")] string inputPath,
        [Description("Upscale factor, usually 2 or 4.")] int? scale = null,
        [Description("Optional upscaler model name.")] string? model = null,
        [Description("Optional explicit output file path.")] string? outputPath = null,
        [Description("Overwrite the canonical destination instead of auto-renaming on conflict.")] bool? overwrite = null,
        [Description("Include the full retry log in the MCP response. Leave false for the compact default response shape.")] bool includeRetryLog = false,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The dictionary is passed as null when nothing was set, so ConvertFile takes its
        // no-options path.
        var options = new Dictionary<string, JsonElement>();
        if (scale.HasValue)
        {
            options["scale"] = ToJsonElement(scale.Value);
        }
        if (!string.IsNullOrWhiteSpace(model))
        {
            options["model"] = ToJsonElement(model.Trim());
        }

        return ConvertFile(inputPath, outputPath: outputPath, tool: "upscale", overwrite: overwrite, options: options.Count == 0 ? null : options, includeRetryLog: includeRetryLog, cliRunner: cliRunner, server: server, progress: progress, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Wraps ConvertFile with the `rembg` tool. Each supplied tuning value becomes one camelCase
    /// option key and then one `--set` pair.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Remove the background from one image using Selmelia's rembg workflow.")]
    public static Task<SelmeliaToolEnvelope> RemoveBackground(
        [Description("Input image path.")] string inputPath,
        [Description("Optional rembg model name.")] string? model = null,
        [Description("Optional edge feathering in pixels.")] int? feathering = null,
        [Description("Optional edge sharpening percent.")] int? sharpening = null,
        [Description("Enable edge smoothing.")] bool? edgeSmoothing = null,
        [Description("Enable matte cleanup.")] bool? matteCleanup = null,
        [Description("Enable automatic refinement.")] bool? autoRefinement = null,
        [Description("Optional explicit output file path.")] string? outputPath = null,
        [Description("Overwrite the canonical destination instead of auto-renaming on conflict.")] bool? overwrite = null,
        [Description("Include the full retry log in the MCP response. Leave false for the compact default response shape.")] bool includeRetryLog = false,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var options = new Dictionary<string, JsonElement>();
        if (!string.IsNullOrWhiteSpace(model))
        {
            options["model"] = ToJsonElement(model.Trim());
        }
        if (feathering.HasValue)
        {
            options["feathering"] = ToJsonElement(feathering.Value);
        }
        if (sharpening.HasValue)
        {
            options["sharpening"] = ToJsonElement(sharpening.Value);
        }
        if (edgeSmoothing.HasValue)
        {
            options["edgeSmoothing"] = ToJsonElement(edgeSmoothing.Value);
        }
        if (matteCleanup.HasValue)
        {
            options["matteCleanup"] = ToJsonElement(matteCleanup.Value);
        }
        if (autoRefinement.HasValue)
        {
            options["autoRefinement"] = ToJsonElement(autoRefinement.Value);
        }

        return ConvertFile(inputPath, outputPath: outputPath, tool: "rembg", overwrite: overwrite, options: options.Count == 0 ? null : options, includeRetryLog: includeRetryLog, cliRunner: cliRunner, server: server, progress: progress, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Wraps ConvertFile with the `demucs` tool, using an output directory rather than an output
    /// path because the result is several files.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Split an audio file into stems with Selmelia's Demucs workflow.")]
    public static Task<SelmeliaToolEnvelope> SplitAudioStems(
        [Description("Input audio path.")] string inputPath,
        [Description("Optional list of stems to extract, such as vocals, bass, drums, or other.")] List<string>? stems = null,
        [Description("Optional comfort mode flag for Demucs.")] bool? comfortMode = null,
        [Description("Optional output directory.")] string? outputDir = null,
        [Description("Include the full retry log in the MCP response. Leave false for the compact default response shape.")] bool includeRetryLog = false,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var options = new Dictionary<string, JsonElement>();
        if (stems is { Count: > 0 })
        {
            // The stems list is stored as a JSON array. SerializeOptionValue later joins it with
            // commas, so ["vocals","drums"] becomes `--set stems=vocals,drums`.
            options["stems"] = JsonSerializer.SerializeToElement(stems, SelmeliaJsonContext.Default.ListString);
        }
        if (comfortMode.HasValue)
        {
            options["comfortMode"] = ToJsonElement(comfortMode.Value);
        }

        return ConvertFile(inputPath, outputDir: outputDir, tool: "demucs", options: options.Count == 0 ? null : options, includeRetryLog: includeRetryLog, cliRunner: cliRunner, server: server, progress: progress, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Wraps ConvertFile with the `rife` tool and passes outputFormat through unchanged. No extra
    /// options are added.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Interpolate video frames using Selmelia's RIFE workflow.")]
    public static Task<SelmeliaToolEnvelope> InterpolateVideo(
        [Description("Input video path.")] string inputPath,
        [Description("Optional explicit output file path.")] string? outputPath = null,
        [Description("Optional output format, defaulting to mp4 when no explicit path is given.")] string? outputFormat = null,
        [Description("Overwrite the canonical destination instead of auto-renaming on conflict.")] bool? overwrite = null,
        [Description("Include the full retry log in the MCP response. Leave false for the compact default response shape.")] bool includeRetryLog = false,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return ConvertFile(inputPath, outputFormat: outputFormat, outputPath: outputPath, tool: "rife", overwrite: overwrite, includeRetryLog: includeRetryLog, cliRunner: cliRunner, server: server, progress: progress, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Same validation and argument shape as PrepareModules, but runs `modules install`.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Install one or more Selmelia modules headlessly. This can download missing optional modules when they are available for this build.")]
    public static Task<SelmeliaToolEnvelope> InstallModules(
        [Description("Canonical module ids, aliases, or display names to install.")] List<string> moduleNames,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (moduleNames is null || moduleNames.Count == 0)
        {
            return Task.FromResult(Fail("modules install", 1, "At least one module name is required."));
        }

        var arguments = new List<string> { "modules", "install" };
        arguments.AddRange(moduleNames.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()));
        if (arguments.Count == 2)
        {
            return Task.FromResult(Fail("modules install", 1, "At least one module name is required."));
        }

        var runner = RequireRunner(cliRunner);
        return RunAsync(runner, server, progress, new CliInvocationRequest
        {
            CommandName = "modules install",
            Arguments = arguments
        }, cancellationToken);
    }

    /// <summary>
    /// Wraps ConvertFile with the `video-upscale` tool, packing scale and model into options just
    /// as UpscaleImage does.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Upscale a video or GIF with Selmelia's AI video upscaling workflow. Supports 2x or 4x scaling.")]
    public static Task<SelmeliaToolEnvelope> UpscaleVideo(
        [Description("Input video or GIF path.")] string inputPath,
        [Description("Upscale factor, either 2 or 4.")] int? scale = null,
        [Description("Optional upscaler model name, such as Fast or Quality.")] string? model = null,
        [Description("Optional explicit output file path.")] string? outputPath = null,
        [Description("Overwrite the canonical destination instead of auto-renaming on conflict.")] bool? overwrite = null,
        [Description("Include the full retry log in the MCP response. Leave false for the compact default response shape.")] bool includeRetryLog = false,
        CliRunner? cliRunner = null,
        McpServer? server = null,
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var options = new Dictionary<string, JsonElement>();
        if (scale.HasValue)
        {
            options["scale"] = ToJsonElement(scale.Value);
        }
        if (!string.IsNullOrWhiteSpace(model))
        {
            options["model"] = ToJsonElement(model.Trim());
        }

        return ConvertFile(inputPath, outputPath: outputPath, tool: "video-upscale", overwrite: overwrite, options: options.Count == 0 ? null : options, includeRetryLog: includeRetryLog, cliRunner: cliRunner, server: server, progress: progress, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The single point where every runner call goes. It awaits the CLI result and merges host
    /// warnings into the envelope it carries.
    /// </summary>
    private static async Task<SelmeliaToolEnvelope> RunAsync(
        CliRunner cliRunner,
        McpServer? server,
        IProgress<ProgressNotificationValue>? progress,
        CliInvocationRequest request,
        CancellationToken cancellationToken,
        IReadOnlyList<string>? warnings = null)
    {
        var result = await cliRunner.RunAsync(request, server, progress, cancellationToken).ConfigureAwait(false);
        return MergeWarnings(result.Envelope, warnings);
    }

    /// <summary>
    /// Throws instead of returning an envelope, because a missing runner points to a host wiring
    /// problem rather than bad tool input.
    /// </summary>
    private static CliRunner RequireRunner(CliRunner? cliRunner)
    {
        return cliRunner ?? throw new InvalidOperationException("CliRunner service was not available for this MCP tool call.");
    }

    /// <summary>
    /// Turns the two mutually exclusive input arguments into one list of absolute, existing paths.
    /// Files and directories are both accepted.
    /// </summary>
    private static bool TryNormalizePipelineInputs(
        string? inputPath,
        List<string>? inputPaths,
        out List<string> normalizedInputs,
        out string error)
    {
        normalizedInputs = [];
        error = string.Empty;

        var hasSingleInput = !string.IsNullOrWhiteSpace(inputPath);
        var hasMultipleInputs = inputPaths is { Count: > 0 };
        // A blank inputPath and an empty list both count as absent. Exactly one of the two must be
        // present.
        if (hasSingleInput == hasMultipleInputs)
        {
            error = "Provide either `inputPath` or `inputPaths`.";
            return false;
        }

        if (hasSingleInput)
        {
            if (!TryNormalizeExistingPath(inputPath, out var normalized, out error))
            {
                return false;
            }

            normalizedInputs.Add(normalized);
            return true;
        }

        foreach (var rawInput in inputPaths!)
        {
            // A blank entry in the list fails with "An input path is required.", and the first
            // failing entry ends the whole check.
            if (!TryNormalizeExistingPath(rawInput, out var normalized, out error))
            {
                return false;
            }

            normalizedInputs.Add(normalized);
        }

        if (normalizedInputs.Count == 0)
        {
            error = "At least one input path is required.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks step structure before any work starts. Steps are numbered from 1 in the error
    /// messages.
    /// </summary>
    private static bool TryValidatePipelineSteps(IReadOnlyList<PipelineStepInput> steps, out string error)
    {
        error = string.Empty;

        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            // A null or unknown kind fails. Trimming and lowering mean " Convert " is accepted.
            var kind = step.Kind?.Trim().ToLowerInvariant();
            if (kind is not ("convert" or "tool"))
            {
                error = $"Pipeline step {index + 1} must have kind `convert` or `tool`.";
                return false;
            }

            // A convert step needs only outputFormat, and any tool set on it is ignored. The tool
            // checks below apply only to tool steps.
            if (kind == "convert")
            {
                if (string.IsNullOrWhiteSpace(step.OutputFormat))
                {
                    error = $"Pipeline step {index + 1} is missing `outputFormat`.";
                    return false;
                }

                continue;
            }

            var tool = step.Tool?.Trim();
            if (string.IsNullOrWhiteSpace(tool))
            {
                error = $"Pipeline step {index + 1} is missing `tool`.";
                return false;
            }

            if (!AllowedPipelineTools.Contains(tool))
            {
                error = $"Pipeline step {index + 1} uses unsupported tool `{tool}`.";
                return false;
            }

            // demucs writes several stem files, so it may appear only at the last index.
            if (string.Equals(tool, "demucs", StringComparison.OrdinalIgnoreCase) && index != steps.Count - 1)
            {
                error = "`demucs` must be the final pipeline step because it produces multiple outputs.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads the per-file outcome from `data.results[0]` in a CLI envelope. When that array is
    /// missing or empty, it falls back to the envelope's own success and first error.
    /// </summary>
    private static CliStepExecution ExtractStepExecution(SelmeliaToolEnvelope envelope)
    {
        if (!envelope.Data.HasValue ||
            envelope.Data.Value.ValueKind != JsonValueKind.Object ||
            !envelope.Data.Value.TryGetProperty("results", out var resultsElement) ||
            resultsElement.ValueKind != JsonValueKind.Array ||
            resultsElement.GetArrayLength() == 0)
        {
            return new CliStepExecution
            {
                Success = envelope.Success,
                Error = envelope.Errors?.FirstOrDefault()
            };
        }

        var first = resultsElement[0];
        var succeeded = envelope.Success;
        // The envelope's success is overridden only by a real JSON boolean. A missing field or a
        // non-boolean value keeps the envelope's status.
        if (first.TryGetProperty("success", out var successElement) &&
            (successElement.ValueKind == JsonValueKind.True || successElement.ValueKind == JsonValueKind.False))
        {
            succeeded = successElement.GetBoolean();
        }

        // Retry is cloned so it stays usable inside the pipeline step records after this method
        // returns.
        return new CliStepExecution
        {
            Success = succeeded,
            Output = TryGetStringProperty(first, "output"),
            OutputDisposition = TryGetStringProperty(first, "outputDisposition"),
            Error = TryGetStringProperty(first, "error") ?? envelope.Errors?.FirstOrDefault(),
            Retry = TryGetClonedProperty(first, "retry"),
            Outputs = TryGetStringArrayProperty(first, "outputs")
        };
    }

    /// <summary>
    /// Returns true when a step reported several outputs, or when its output path is an existing
    /// directory and not a file.
    /// </summary>
    private static bool ProducesNonLinearOutput(CliStepExecution execution)
    {
        if (execution.Outputs is { Count: > 1 })
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(execution.Output) && Directory.Exists(execution.Output) && !File.Exists(execution.Output);
    }

    /// <summary>
    /// Numbers keep their raw text and booleans become "true" or "false". Strings are not trimmed
    /// here, and any other kind yields null.
    /// </summary>
    private static string? TryGetStringProperty(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    /// <summary>
    /// JsonElement.Clone returns an element that stays valid independently of the document it came
    /// from.
    /// </summary>
    private static JsonElement? TryGetClonedProperty(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.Clone();
    }

    /// <summary>
    /// Collects the usable entries of a string array, converting each through TryGetStringValue and
    /// dropping blank ones. An empty result is returned as null, so PrimaryOutput then has nothing
    /// to fall back on.
    /// </summary>
    private static List<string>? TryGetStringArrayProperty(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var items = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            var text = TryGetStringValue(item, out var extracted) ? extracted : null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                items.Add(text);
            }
        }

        return items.Count == 0 ? null : items;
    }

    /// <summary>
    /// Appends only messages not already present, comparing case-insensitively, and preserves
    /// first-seen order. Blank messages are skipped.
    /// </summary>
    private static void AddDistinctMessages(List<string> target, IReadOnlyList<string>? values)
    {
        if (values is null || values.Count == 0)
        {
            return;
        }

        var knownValues = new HashSet<string>(target, StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (knownValues.Add(value))
            {
                target.Add(value);
            }
        }
    }

    /// <summary>
    /// Builds a new envelope with the same status fields as the source but different data.
    /// </summary>
    private static SelmeliaToolEnvelope CopyEnvelope(SelmeliaToolEnvelope source, JsonElement? data)
    {
        return new SelmeliaToolEnvelope
        {
            Success = source.Success,
            Command = source.Command,
            ExitCode = source.ExitCode,
            LicenseType = source.LicenseType,
            Warnings = source.Warnings,
            Errors = source.Errors,
            Data = data
        };
    }

    /// <summary>
    /// Envelope warnings come first, then the additional ones, with blanks and case-insensitive
    /// duplicates dropped. For example, ["A"] merged with ["a", "B"] gives ["A", "B"]. The original
    /// envelope is returned unchanged when nothing usable was added.
    /// </summary>
    private static SelmeliaToolEnvelope MergeWarnings(SelmeliaToolEnvelope envelope, IReadOnlyList<string>? additionalWarnings)
    {
        if (additionalWarnings is null || additionalWarnings.Count == 0)
        {
            return envelope;
        }

        var mergedWarnings = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Append(IReadOnlyList<string>? values)
        {
            if (values is null)
            {
                return;
            }

            foreach (var value in values)
            {
                if (string.IsNullOrWhiteSpace(value) || !seen.Add(value))
                {
                    continue;
                }

                mergedWarnings.Add(value);
            }
        }

        Append(envelope.Warnings);
        Append(additionalWarnings);

        if (mergedWarnings.Count == 0)
        {
            return envelope;
        }

        return new SelmeliaToolEnvelope
        {
            Success = envelope.Success,
            Command = envelope.Command,
            ExitCode = envelope.ExitCode,
            LicenseType = envelope.LicenseType,
            Warnings = mergedWarnings,
            Errors = envelope.Errors,
            Data = envelope.Data
        };
    }

    /// <summary>
    /// Separates the reserved keys from the free-form `options` dictionary. A top-level argument
    /// always wins; otherwise the option's value is promoted into that slot. Every reserved key
    /// found produces a warning, and all other keys are kept as advanced options.
    /// </summary>
    private static ReservedOptionNormalizationResult NormalizeReservedOptions(
        Dictionary<string, JsonElement>? options,
        string? outputFormat,
        string? outputPath,
        string? outputDir,
        string? tool,
        bool? overwrite,
        bool? retry,
        bool? repair,
        string? onError)
    {
        // With no options there is nothing to promote, so the arguments pass through and Warnings
        // stays null.
        if (options is null || options.Count == 0)
        {
            return new ReservedOptionNormalizationResult
            {
                OutputFormat = outputFormat,
                OutputPath = outputPath,
                OutputDir = outputDir,
                Tool = tool,
                Overwrite = overwrite,
                Retry = retry,
                Repair = repair,
                OnError = onError,
                Options = options
            };
        }

        var normalizedOutputFormat = outputFormat;
        var normalizedOutputPath = outputPath;
        var normalizedOutputDir = outputDir;
        var normalizedTool = tool;
        var normalizedOverwrite = overwrite;
        var normalizedRetry = retry;
        var normalizedRepair = repair;
        var normalizedOnError = onError;
        // Keys that differ only in case collapse into one entry here, and the later key's value
        // wins.
        var normalizedOptions = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();

        foreach (var (rawKey, value) in options)
        {
            var key = NormalizeReservedOptionKey(rawKey);
            // Every reserved branch returns true, even when the value is ignored, so a reserved
            // key can never reach `--set`.
            var handled = key switch
            {
                "outputformat" => TryPromoteStringReservedOption("outputFormat", rawKey, value, ref normalizedOutputFormat, warnings),
                "outputpath" => TryPromoteStringReservedOption("outputPath", rawKey, value, ref normalizedOutputPath, warnings),
                "outputdir" => TryPromoteStringReservedOption("outputDir", rawKey, value, ref normalizedOutputDir, warnings),
                "tool" => TryPromoteStringReservedOption("tool", rawKey, value, ref normalizedTool, warnings),
                "overwrite" => TryPromoteBoolReservedOption("overwrite", rawKey, value, ref normalizedOverwrite, warnings),
                "retry" => TryPromoteBoolReservedOption("retry", rawKey, value, ref normalizedRetry, warnings),
                "repair" => TryPromoteBoolReservedOption("repair", rawKey, value, ref normalizedRepair, warnings),
                "onerror" => TryPromoteStringReservedOption("onError", rawKey, value, ref normalizedOnError, warnings),
                _ => false
            };

            if (!handled)
            {
                // An unrecognized key keeps its original spelling for the `--set` argument.
                normalizedOptions[rawKey] = value;
            }
        }

        return new ReservedOptionNormalizationResult
        {
            OutputFormat = normalizedOutputFormat,
            OutputPath = normalizedOutputPath,
            OutputDir = normalizedOutputDir,
            Tool = normalizedTool,
            Overwrite = normalizedOverwrite,
            Retry = normalizedRetry,
            Repair = normalizedRepair,
            OnError = normalizedOnError,
            Options = normalizedOptions.Count == 0 ? null : normalizedOptions,
            Warnings = warnings.Count == 0 ? null : warnings
        };
    }

    /// <summary>
    /// Emits one flag/value pair per non-blank value, trimmed, and does nothing for a null list.
    /// </summary>
    private static void AddRepeatedValues(List<string> arguments, string flag, IEnumerable<string>? values)
    {
        if (values is null)
        {
            return;
        }

        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            arguments.Add(flag);
            arguments.Add(value.Trim());
        }
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "output_format", "Output-Format" and
    /// "outputFormat" all map to "outputformat".
    /// </summary>
    private static string NormalizeReservedOptionKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        return new string(key
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    /// <summary>
    /// A non-blank top-level value blocks promotion. Otherwise the option is promoted when it
    /// converts to a non-blank string. Both outcomes record a warning and return true, so the key
    /// is always consumed.
    /// </summary>
    private static bool TryPromoteStringReservedOption(
        string canonicalName,
        string originalKey,
        JsonElement value,
        ref string? currentValue,
        ICollection<string> warnings)
    {
        if (!string.IsNullOrWhiteSpace(currentValue))
        {
            warnings.Add($"Ignored reserved option `{originalKey}` inside `options`; the top-level `{canonicalName}` value is used.");
            return true;
        }

        if (!TryGetStringValue(value, out var extracted))
        {
            warnings.Add($"Ignored reserved option `{originalKey}` inside `options`; `{canonicalName}` must be a string.");
            return true;
        }

        currentValue = extracted;
        warnings.Add($"Moved reserved option `{originalKey}` from `options` to the top-level `{canonicalName}` argument.");
        return true;
    }

    /// <summary>
    /// HasValue means an explicit top-level false also blocks promotion. Only a null top-level
    /// value can be filled from `options`.
    /// </summary>
    private static bool TryPromoteBoolReservedOption(
        string canonicalName,
        string originalKey,
        JsonElement value,
        ref bool? currentValue,
        ICollection<string> warnings)
    {
        if (currentValue.HasValue)
        {
            warnings.Add($"Ignored reserved option `{originalKey}` inside `options`; the top-level `{canonicalName}` value is used.");
            return true;
        }

        if (!TryGetBooleanValue(value, out var extracted))
        {
            warnings.Add($"Ignored reserved option `{originalKey}` inside `options`; `{canonicalName}` must be a boolean.");
            return true;
        }

        currentValue = extracted;
        warnings.Add($"Moved reserved option `{originalKey}` from `options` to the top-level `{canonicalName}` argument.");
        return true;
    }

    /// <summary>
    /// Strings are trimmed, numbers keep their raw text (2.50 stays "2.50"), and booleans become
    /// "true" or "false". Returns false when the result is null or blank, so "   " is rejected.
    /// </summary>
    private static bool TryGetStringValue(JsonElement value, out string? result)
    {
        result = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };

        return !string.IsNullOrWhiteSpace(result);
    }

    /// <summary>
    /// Accepts JSON true and false, or a string that bool.TryParse understands, such as "True".
    /// Strings like "1" or "yes" fail and leave the result false.
    /// </summary>
    private static bool TryGetBooleanValue(JsonElement value, out bool result)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.True:
                result = true;
                return true;
            case JsonValueKind.False:
                result = false;
                return true;
            case JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed):
                result = parsed;
                return true;
            default:
                result = false;
                return false;
        }
    }

    /// <summary>
    /// Values are trimmed before they are added, and blank values add nothing at all.
    /// </summary>
    private static void AddOptionalValue(ICollection<string> arguments, string flag, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        arguments.Add(flag);
        arguments.Add(value.Trim());
    }

    /// <summary>
    /// Paths are resolved to absolute form against the host process's current directory, so the CLI
    /// never receives a relative path.
    /// </summary>
    private static void AddOptionalPath(ICollection<string> arguments, string flag, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        arguments.Add(flag);
        arguments.Add(Path.GetFullPath(path));
    }

    /// <summary>
    /// A bare switch added only for true.
    /// </summary>
    private static void AddOptionalFlag(ICollection<string> arguments, string flag, bool? value)
    {
        if (value == true)
        {
            arguments.Add(flag);
        }
    }

    /// <summary>
    /// Used for retry and repair, where the CLI takes an explicit mode word instead of a bare
    /// switch.
    /// </summary>
    private static void AddAutoOffFlag(ICollection<string> arguments, string flag, bool? value)
    {
        if (!value.HasValue)
        {
            return;
        }

        arguments.Add(flag);
        arguments.Add(value.Value ? "auto" : "off");
    }

    /// <summary>
    /// Each entry becomes a `--set` argument followed by `key=value`, and blank keys are skipped.
    /// The value comes from SerializeOptionValue.
    /// </summary>
    private static void AddOptionSetArguments(ICollection<string> arguments, Dictionary<string, JsonElement>? options)
    {
        if (options is null)
        {
            return;
        }

        foreach (var (key, value) in options)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var serialized = SerializeOptionValue(value);
            arguments.Add("--set");
            arguments.Add($"{key}={serialized}");
        }
    }

    /// <summary>
    /// Flattens JSON values recursively: arrays are joined with commas and objects become
    /// name=value pairs joined with semicolons. For example, {"w":2,"h":3} becomes "w=2;h=3".
    /// Strings are neither quoted nor trimmed, and null becomes an empty string.
    /// </summary>
    private static string SerializeOptionValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.Array => string.Join(",", value.EnumerateArray().Select(SerializeOptionValue)),
            JsonValueKind.Object => string.Join(";", value.EnumerateObject().Select(property => $"{property.Name}={SerializeOptionValue(property.Value)}")),
            JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
            _ => value.GetRawText()
        };
    }

    /// <summary>
    /// Resolves the path and accepts it when a file or a directory exists there. The error message
    /// includes the resolved absolute path.
    /// </summary>
    private static bool TryNormalizeExistingPath(string? rawPath, out string normalizedPath, out string error)
    {
        normalizedPath = string.Empty;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(rawPath))
        {
            error = "An input path is required.";
            return false;
        }

        normalizedPath = Path.GetFullPath(rawPath);
        if (File.Exists(normalizedPath) || Directory.Exists(normalizedPath))
        {
            return true;
        }

        error = $"Input path was not found: {normalizedPath}";
        return false;
    }

    /// <summary>
    /// Like TryNormalizeExistingPath, but only an existing file is accepted.
    /// </summary>
    private static bool TryNormalizeExistingFile(string? rawPath, out string normalizedPath, out string error)
    {
        normalizedPath = string.Empty;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(rawPath))
        {
            error = "An input file path is required.";
            return false;
        }

        normalizedPath = Path.GetFullPath(rawPath);
        if (File.Exists(normalizedPath))
        {
            return true;
        }

        error = $"Input file was not found: {normalizedPath}";
        return false;
    }

    /// <summary>
    /// Like TryNormalizeExistingPath, but only an existing directory is accepted.
    /// </summary>
    private static bool TryNormalizeExistingDirectory(string? rawPath, out string normalizedPath, out string error)
    {
        normalizedPath = string.Empty;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(rawPath))
        {
            error = "An input directory path is required.";
            return false;
        }

        normalizedPath = Path.GetFullPath(rawPath);
        if (Directory.Exists(normalizedPath))
        {
            return true;
        }

        error = $"Input directory was not found: {normalizedPath}";
        return false;
    }

    /// <summary>
    /// Every host-side failure uses this envelope shape: one error, no data, and optional license
    /// type and warnings passed through.
    /// </summary>
    private static SelmeliaToolEnvelope Fail(string command, int exitCode, string error, string? licenseType = null, IReadOnlyList<string>? warnings = null)
    {
        return new SelmeliaToolEnvelope
        {
            Success = false,
            Command = command,
            ExitCode = exitCode,
            LicenseType = licenseType,
            Warnings = warnings,
            Errors = [error],
            Data = null
        };
    }

    /// <summary>
    /// Each overload serializes with source-generated SelmeliaJsonContext metadata rather than
    /// reflection-based serialization.
    /// </summary>
    private static JsonElement ToJsonElement(string value) =>
        JsonSerializer.SerializeToElement(value, SelmeliaJsonContext.Default.String);

    private static JsonElement ToJsonElement(int value) =>
        JsonSerializer.SerializeToElement(value, SelmeliaJsonContext.Default.Int32);

    private static JsonElement ToJsonElement(bool value) =>
        JsonSerializer.SerializeToElement(value, SelmeliaJsonContext.Default.Boolean);

    /// <summary>
    /// Result of NormalizeReservedOptions. It holds the final value for each reserved argument,
    /// plus the leftover advanced options and any warnings, with null meaning none.
    /// </summary>
    private sealed class ReservedOptionNormalizationResult
    {
        public string? OutputFormat { get; init; }
        public string? OutputPath { get; init; }
        public string? OutputDir { get; init; }
        public string? Tool { get; init; }
        public bool? Overwrite { get; init; }
        public bool? Retry { get; init; }
        public bool? Repair { get; init; }
        public string? OnError { get; init; }
        public Dictionary<string, JsonElement>? Options { get; init; }
        public IReadOnlyList<string>? Warnings { get; init; }
    }

    /// <summary>
    /// The per-file outcome of one pipeline step, read from the first entry of the CLI result's
    /// `results` array by ExtractStepExecution.
    /// </summary>
    private sealed class CliStepExecution
    {
        public bool Success { get; init; }
        public string? Output { get; init; }
        public string? OutputDisposition { get; init; }
        public string? Error { get; init; }
        public JsonElement? Retry { get; init; }
        public List<string>? Outputs { get; init; }

        /// <summary>
        /// Output wins when it is non-blank; otherwise the first listed output is used, or null
        /// when there is neither.
        /// </summary>
        public string? PrimaryOutput => string.IsNullOrWhiteSpace(Output) ? Outputs?.FirstOrDefault() : Output;
    }
}
