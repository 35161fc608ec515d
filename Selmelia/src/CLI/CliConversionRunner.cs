/*
 * Runs one command-line conversion for a single input and reports it as a CliTaskResult.
 * ConvertAsync first makes paths absolute and resolves a collision-free output target. Tool hints
 * listed in AiToolHints go to the AI dispatchers, which fill the result themselves; other inputs
 * are mapped to a conversion tab whose Run*Async builder handles them. Each builder copies loosely
 * typed parameters into a typed options object, first through explicit keys read by TryGet and
 * then by reflection through BindOptionProperties, and calls either the retry orchestrator or the
 * processor directly. Outcomes are folded back into the result, with exceptions and cancellation
 * turned into error text and a suggested exit code.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Modules;
using Selmelia.Utilities;
using Selmelia.Views;
using Newtonsoft.Json.Linq;

namespace Selmelia.CLI;

internal static class CliConversionRunner
{
    /// <summary>
    /// Shorthand for CliLocalization.T; every user-facing message in this class passes through it,
    /// with args filling the {0} and {1} placeholders of the key text.
    /// </summary>
    private static string T(string key, params object[] args) => CliLocalization.T(key, args);

    /// <summary>
    /// Maps the single quiet flag onto a full CliExecutionOptions: quiet also turns off progress,
    /// retry and repair are both enabled, and OverwriteExisting is off. With that setting an
    /// existing explicit output makes resolution fail, while an existing derived output gets a
    /// numbered name from ResolveSingleFileOutput.
    /// </summary>
    public static async Task<CliTaskResult> ConvertAsync(
        string inputPath, string outputFormat, string? explicitOutputPath,
        string? outputDir, string? toolHint,
        Dictionary<string, object>? parameters,
        bool quiet, CancellationToken ct)
    {
        // Backward-compatible overload.
        return await ConvertAsync(
            inputPath,
            outputFormat,
            explicitOutputPath,
            outputDir,
            toolHint,
            parameters,
            new CliExecutionOptions
            {
                Quiet = quiet,
                ShowProgress = !quiet,
                UseRetry = true,
                AllowRepair = true,
                OverwriteExisting = false
            },
            ct);
    }

    /// <summary>
    /// Control runs in this order: normalize paths, resolve the output target, branch to the AI
    /// dispatcher for hints in AiToolHints, otherwise pick a tab with ResolveTab and run its
    /// builder. The builder's CliOperationOutcome is copied into the result, a path reported by the
    /// retry flow replaces Output, and the size is read from whichever path ended up holding the
    /// file. A null executionOptions means the defaults of CliExecutionOptions.
    /// </summary>
    public static async Task<CliTaskResult> ConvertAsync(
        string inputPath, string outputFormat, string? explicitOutputPath,
        string? outputDir, string? toolHint,
        Dictionary<string, object>? parameters,
        CliExecutionOptions? executionOptions,
        CancellationToken ct)
    {
        // Started before path work so the elapsed time written at the end also covers output
        // resolution and any module setup, not only the conversion itself.
        var sw = Stopwatch.StartNew();
        // Paths become absolute against the current directory so ResolveSingleFileOutput can
        // compare input and output as strings and messages show full paths. This call sits outside
        // the try, so a malformed input path throws to the caller instead of becoming a failed
        // result.
        inputPath = Path.GetFullPath(inputPath);
        if (!string.IsNullOrWhiteSpace(explicitOutputPath))
        {
            explicitOutputPath = Path.GetFullPath(explicitOutputPath);
        }

        if (!string.IsNullOrWhiteSpace(outputDir))
        {
            outputDir = Path.GetFullPath(outputDir);
        }

        var result = new CliTaskResult { Input = inputPath };
        CliProgress? progress = null;

        try
        {
            executionOptions ??= new CliExecutionOptions();
            // Retry needs both flags: turning off AllowRepair disables the orchestrator even when
            // UseRetry is set, and the builders then call their processors directly. A progress
            // reporter exists only when ShowProgress is on and Quiet is off.
            var useRetry = executionOptions.UseRetry && executionOptions.AllowRepair;
            progress = executionOptions.ShowProgress && !executionOptions.Quiet ? new CliProgress() : null;

            // Membership in AiToolHints, not ResolveTab, decides whether the AI branch is taken; a
            // null or empty hint goes down the tab branch.
            bool isAiTool = !string.IsNullOrEmpty(toolHint) && AiToolHints.Contains(toolHint);

            // A non-blank outputDir wins; otherwise a customSaveDirectory parameter may supply the
            // folder used when building derived output names.
            var requestedOutputDirectory = ResolveRequestedOutputDirectory(outputDir, parameters);
            // Resolution runs before any work so collisions show up early: an explicit output
            // equal to the input, or an existing explicit output without OverwriteExisting, throws
            // here and ends in the generic catch with ConversionFailed.
            var resolvedOutput = ResolveOutputTarget(
                inputPath,
                outputFormat,
                explicitOutputPath,
                requestedOutputDirectory,
                toolHint,
                executionOptions.OverwriteExisting);
            // Null when no target could be derived, for example when neither an output format nor
            // an output path was given; the output fields of the result then stay unset.
            if (resolvedOutput != null)
            {
                result.RequestedOutput = resolvedOutput.RequestedOutput;
                result.Output = resolvedOutput.FinalOutput;
                result.OutputDisposition = resolvedOutput.OutputDisposition;
            }

            // AI tools set Success, Error and the exit code on result themselves and return
            // straight away, so ResolveTab and the size lookup below are not used for them.
            if (isAiTool)
            {
                await DispatchAiToolAsync(toolHint!, inputPath, outputFormat, outputDir, parameters, progress, result, resolvedOutput, ct);
                return result;
            }

            var outputPath = resolvedOutput?.FinalOutput;

            // The tab branch needs a concrete file path; this ArgumentException is caught below
            // and reported as ConversionFailed.
            if (string.IsNullOrWhiteSpace(outputPath))
                throw new ArgumentException(T("Output format or output path must be specified."));

            // The parent folder is created here so the processors receive a path whose folder
            // exists, including when outputDir or customSaveDirectory names a folder that is not
            // there yet.
            var outDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
            {
                Directory.CreateDirectory(outDir);
            }

            var tab = ResolveTab(inputPath, toolHint);
            // An input that maps to no tab is reported as unsupported using its extension, with
            // MissingInputToolOrModule rather than ConversionFailed; the finally block still
            // completes the progress line.
            if (string.IsNullOrEmpty(tab))
            {
                result.Success = false;
                result.Error = T("Unsupported file type: {0}", Path.GetExtension(inputPath));
                result.SuggestedExitCode = CliExitCode.MissingInputToolOrModule;
                sw.Stop();
                result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
                return result;
            }

            // Each tab name selects one builder. Archive, font, model and subtitle builders also
            // receive the requested outputFormat, which they prefer over the output file's
            // extension; the archive builder takes no useRetry flag.
            CliOperationOutcome outcome = tab switch
            {
                "VideoConversion" => await RunVideoAsync(inputPath, outputPath, parameters, progress, ct, useRetry),
                "AudioConversion" => await RunAudioAsync(inputPath, outputPath, parameters, progress, ct, useRetry),
                "ImageConversion" => await RunImageAsync(inputPath, outputPath, parameters, progress, ct, useRetry),
                "DocumentConversion" => await RunDocumentAsync(inputPath, outputPath, parameters, progress, ct, useRetry),
                "eBookConversion" => await RunEBookAsync(inputPath, outputPath, parameters, progress, ct, useRetry),
                "ArchiveConversion" => await RunArchiveAsync(inputPath, outputPath, outputFormat, parameters, progress, ct),
                "FontConversion" => await RunFontAsync(inputPath, outputPath, outputFormat, parameters, progress, ct, useRetry),
                "ModelConversion" => await RunModelAsync(inputPath, outputPath, outputFormat, parameters, progress, ct, useRetry),
                "SubtitleConversion" => await RunSubtitleAsync(inputPath, outputPath, outputFormat, parameters, progress, ct, useRetry),
                _ => CliOperationOutcome.Fail(T("No processor available for tab: {0}", tab), CliExitCode.MissingInputToolOrModule)
            };

            // Error and the outcome's exit code are copied only on failure; a successful outcome
            // always reports CliExitCode.Success.
            result.Success = outcome.Success;
            result.Error = outcome.Success ? null : outcome.Error;
            result.Retry = outcome.Retry;
            result.SuggestedExitCode = outcome.Success ? CliExitCode.Success : outcome.ExitCode;

            // When the retry flow reports a ResolvedOutputPath, that path replaces the resolved
            // one so callers see where the file was actually written.
            if (!string.IsNullOrWhiteSpace(outcome.Retry?.ResolvedOutputPath))
            {
                result.Output = outcome.Retry!.ResolvedOutputPath;
            }

            // The size is read only after success and only when a file exists at the final path;
            // otherwise OutputSizeBytes stays unset.
            var finalOutputPath = !string.IsNullOrWhiteSpace(result.Output) ? result.Output! : outputPath;
            if (outcome.Success && File.Exists(finalOutputPath))
            {
                result.OutputSizeBytes = new FileInfo(finalOutputPath).Length;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the generic handler so it gets its own message and the
            // Cancelled exit code instead of ConversionFailed.
            result.Success = false;
            result.Error = T("Operation cancelled.");
            result.SuggestedExitCode = CliExitCode.Cancelled;
        }
        catch (Exception ex)
        {
            // Any other exception, including the resolution and missing-output errors thrown
            // above, becomes a failed result carrying the exception's message.
            result.Success = false;
            result.Error = ex.Message;
            result.SuggestedExitCode = CliExitCode.ConversionFailed;
        }
        finally
        {
            // Runs on every exit from the try, including the early returns, so a partly drawn
            // progress line is ended before the caller prints anything else.
            progress?.Complete();
        }

        sw.Stop();
        result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return result;
    }

    /// <summary>
    /// Hints handled by the AI dispatchers instead of a conversion tab. The set ignores case, so
    /// 'RemBG' qualifies, and the dispatch switches lower-case the hint before matching.
    /// </summary>
    private static readonly HashSet<string> AiToolHints = new(StringComparer.OrdinalIgnoreCase)
    {
        "upscale", "video-upscale", "rembg", "demucs", "rife", "compress-zip", "compress-7z", "compress-targz"
    };

    /// <summary>
    /// Handles the hints DispatchAiToolAsync passes on through its default branch. For
    /// module-backed tools it checks installation first; when a bundled archive exists it shows a
    /// toast and extracts it headlessly, and with no archive or a failed extraction the result is
    /// marked failed with MissingInputToolOrModule and the tool does not run.
    /// </summary>
    private static async Task DispatchAiToolLegacyAsync(
        string tool, string inputPath, string? outputFormat, string? outputDir,
        Dictionary<string, object>? p, IProgress<double>? progress, CliTaskResult result, CliResolvedOutput? resolvedOutput, CancellationToken ct)
    {
        switch (tool.ToLowerInvariant())
        {
            case "upscale":
                if (!UpscalerUtility.IsUpscalerInstalled())
                {
                    if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.Upscaler))
                    {
                        ToastNotificationHelper.ShowInfo(T("Preparing {0} for first use...", "Upscaler"));
                        if (!await HeadlessModuleExtractor.TryExtractBundledModuleAsync(ModuleManager.ModuleType.Upscaler, ct))
                        {
                            result.Success = false;
                            result.Error = T("Failed to extract {0} module. Please install it from Settings > Modules.", "Upscaler");
                            result.SuggestedExitCode = CliExitCode.MissingInputToolOrModule;
                            return;
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.Error = T("{0} module is not installed. Install it from Settings > Modules in the app.", "Upscaler");
                        result.SuggestedExitCode = CliExitCode.MissingInputToolOrModule;
                        return;
                    }
                }
                await RunUpscaleAsync(inputPath, p, progress, result, resolvedOutput);
                break;

            case "rembg":
                if (!RemoveBackgroundUtility.IsRemoveBackgroundInstalled())
                {
                    if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.RemoveBackground))
                    {
                        ToastNotificationHelper.ShowInfo(T("Preparing {0} for first use...", "Remove Background"));
                        if (!await HeadlessModuleExtractor.TryExtractBundledModuleAsync(ModuleManager.ModuleType.RemoveBackground, ct))
                        {
                            result.Success = false;
                            result.Error = T("Failed to extract {0} module. Please install it from Settings > Modules.", "Remove Background");
                            result.SuggestedExitCode = CliExitCode.MissingInputToolOrModule;
                            return;
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.Error = T("{0} module is not installed. Install it from Settings > Modules in the app.", "Remove Background");
                        result.SuggestedExitCode = CliExitCode.MissingInputToolOrModule;
                        return;
                    }
                }
                await RunRemoveBackgroundAsync(inputPath, p, progress, result, resolvedOutput, ct);
                break;

            case "demucs":
                if (!DemucsUtility.IsDemucsInstalled())
                {
                    if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.Demucs))
                    {
                        ToastNotificationHelper.ShowInfo(T("Preparing {0} for first use...", "Demucs"));
                        if (!await HeadlessModuleExtractor.TryExtractBundledModuleAsync(ModuleManager.ModuleType.Demucs, ct))
                        {
                            result.Success = false;
                            result.Error = T("Failed to extract {0} module. Please install it from Settings > Modules.", "Demucs");
                            result.SuggestedExitCode = CliExitCode.MissingInputToolOrModule;
                            return;
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.Error = T("{0} module is not installed. Install it from Settings > Modules in the app.", "Demucs");
                        result.SuggestedExitCode = CliExitCode.MissingInputToolOrModule;
                        return;
                    }
                }
                // Stem splitting receives the raw outputDir instead of resolvedOutput because it
                // writes several stem files into one folder.
                await RunStemSplitAsync(inputPath, outputDir, p, progress, result, ct);
                break;

            case "rife":
                // RIFE is only checked here; no extraction is attempted before reporting it
                // missing.
                if (!RifeProcessor.IsRifeAvailable())
                {
                    result.Success = false;
                    result.Error = T("RIFE model is not available. Ensure the RIFE model is installed.");
                    result.SuggestedExitCode = CliExitCode.MissingInputToolOrModule;
                    return;
                }
                await RunFrameInterpolationAsync(inputPath, progress, result, resolvedOutput, ct);
                break;

            // The three archive hints share one runner, which derives the archive format from the
            // hint's suffix.
            case "compress-zip":
            case "compress-7z":
            case "compress-targz":
                await RunCompressAsync(tool, inputPath, p, progress, result, resolvedOutput, ct);
                break;

            default:
                // A hint with no case here counts as a usage error rather than a conversion
                // failure and gets the UsageError exit code.
                result.Success = false;
                result.Error = T("Unknown AI tool: {0}", tool);
                result.SuggestedExitCode = CliExitCode.UsageError;
                break;
        }
    }

    // ─── AI TOOL RUNNERS ───────────────────────────────────

    private static async Task RunUpscaleAsync(string input, Dictionary<string, object>? p, IProgress<double>? progress, CliTaskResult result, CliResolvedOutput? resolvedOutput)
    {
        // A missing or unconvertible scale leaves 0, and any value other than 2 or 4 is replaced
        // with 4, so scale=3 runs at 4x.
        TryGet<int>(p, "scale", out var scale);
        if (scale != 2 && scale != 4) scale = 4;
        // Upscaling needs the target chosen by ResolveOutputTarget; without it this throws, and
        // ConvertAsync's catch reports ConversionFailed.
        var outputPath = resolvedOutput?.FinalOutput
            ?? throw new ArgumentException(T("Output format or output path must be specified."));
        // Output is recorded before the work starts, so a failed run still reports the intended
        // path.
        result.Output = Path.GetFullPath(outputPath);
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

        // CLI: allow explicit model selection without requiring a GUI settings flow.
        var settings = UserSettings.LoadSettings();
        // A model parameter is written onto the loaded settings, or onto a new SettingsData when
        // none loaded, before they are passed in; without it the loaded settings go through
        // unchanged, possibly null.
        var modelKey = GetString(p, "model");
        if (!string.IsNullOrEmpty(modelKey))
        {
            settings ??= new SettingsData();
            settings.UpscaleModel = modelKey;
        }

        // The upscaler returns only a flag, so a failure gets a fixed message.
        var ok = await UpscalerUtility.UpscaleImage(input, outputPath, scale, settings, progress);
        result.Success = ok;
        if (!ok)
        {
            result.Error = T("Upscaling failed.");
            result.SuggestedExitCode = CliExitCode.ConversionFailed;
        }
        if (ok && File.Exists(outputPath))
            result.OutputSizeBytes = new FileInfo(outputPath).Length;
    }

    private static async Task RunRemoveBackgroundAsync(string input, Dictionary<string, object>? p, IProgress<double>? progress, CliTaskResult result, CliResolvedOutput? resolvedOutput, CancellationToken ct)
    {
        var outputPath = resolvedOutput?.FinalOutput ?? throw new ArgumentException(T("Output path must be specified."));
        result.Output = Path.GetFullPath(outputPath);
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

        // U2NetP is the default model; a model name that matches nothing does not fail but becomes
        // the enum's default value through ParseEnum.
        var modelKey = RemoveBackgroundUtility.RembgModel.U2NetP;
        if (TryGet<string>(p, "model", out var modelStr)) modelKey = ParseEnum<RemoveBackgroundUtility.RembgModel>(modelStr);

        // Edge refinement starts from the type's own defaults and each present key overrides only
        // the field it names; keys match ignoring case.
        var refinement = new RemoveBackgroundUtility.EdgeRefinementSettings();
        if (TryGet<int>(p, "feathering", out var feathering)) refinement.FeatheringPixels = feathering;
        if (TryGet<int>(p, "sharpening", out var sharpening)) refinement.SharpeningPercent = sharpening;
        if (TryGet<bool>(p, "edgeSmoothing", out var es)) refinement.EdgeSmoothing = es;
        if (TryGet<bool>(p, "matteCleanup", out var mc)) refinement.MatteCleanup = mc;
        if (TryGet<bool>(p, "autoRefinement", out var ar)) refinement.UseAutoRefinement = ar;

        // The utility may write somewhere other than the requested path; when it returns a path,
        // that path replaces Output and is the one checked for the size below.
        var (ok, resolvedPath, err) = await RemoveBackgroundUtility.RemoveBackgroundAsync(input, outputPath, modelKey, refinement, progress, ct);
        result.Success = ok;
        if (!string.IsNullOrEmpty(resolvedPath))
            result.Output = resolvedPath;

        if (!ok)
        {
            result.Error = err ?? T("Background removal failed.");
            result.SuggestedExitCode = CliExitCode.ConversionFailed;
        }
        if (ok && File.Exists(result.Output!))
            result.OutputSizeBytes = new FileInfo(result.Output!).Length;
    }

    private static async Task RunStemSplitAsync(string input, string? outputDir, Dictionary<string, object>? p, IProgress<double>? progress, CliTaskResult result, CancellationToken ct)
    {
        // Stems go into a folder rather than one file: the given outputDir, else the input's own
        // folder, created when missing and reported as Output.
        var outDir = outputDir ?? Path.GetDirectoryName(input)!;
        if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
        result.Output = outDir;

        // All four stems are separated by default. A stems string such as 'vocals, Drums' replaces
        // the set; names match ignoring case, unknown ones are skipped, and if none match the set
        // passed on is empty.
        var stems = new HashSet<DemucsUtility.StemType>
        {
            DemucsUtility.StemType.Vocals, DemucsUtility.StemType.Drums,
            DemucsUtility.StemType.Bass, DemucsUtility.StemType.Other
        };
        var stemsStr = GetString(p, "stems");
        if (!string.IsNullOrEmpty(stemsStr))
        {
            stems.Clear();
            foreach (var s in stemsStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (Enum.TryParse<DemucsUtility.StemType>(s, true, out var st)) stems.Add(st);
            }
        }

        // comfortMode defaults to true when p has no such key, checked with p's own comparer; a
        // key that is present but unconvertible leaves it false.
        TryGet<bool>(p, "comfortMode", out var comfort);
        if (p?.ContainsKey("comfortMode") != true) comfort = true;

        var (ok, stemFiles, err) = await DemucsUtility.SeparateStemsAsync(input, outDir, stems, comfort, progress, ct);
        result.Success = ok;
        if (!ok)
        {
            result.Error = err ?? T("Stem separation failed.");
            result.SuggestedExitCode = CliExitCode.ConversionFailed;
        }
        // Every produced stem file is listed in Outputs; the dictionary keys naming the stems are
        // not reported.
        if (ok && stemFiles != null)
        {
            result.Outputs = new List<string>();
            foreach (var kvp in stemFiles)
                result.Outputs.Add(kvp.Value);
        }
    }

    private static async Task RunFrameInterpolationAsync(string input, IProgress<double>? progress, CliTaskResult result, CliResolvedOutput? resolvedOutput, CancellationToken ct)
    {
        var outputPath = resolvedOutput?.FinalOutput
            ?? throw new ArgumentException(T("Output format or output path must be specified."));

        // Output is the resolved single file, recorded as an absolute path before the run starts.
        result.Output = Path.GetFullPath(outputPath);
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

        var ok = await RifeProcessor.InterpolateVideoAsync(input, outputPath, progress, ct);
        result.Success = ok;
        // Interpolation reports only a flag, so free space on the temp drive is inspected to pick
        // the message: below 500,000,000 bytes it names the drive and the free amount, e.g.
        // 300,000,000 bytes shows as 286MB after two integer divisions by 1024.
        if (!ok)
        {
            // Check disk space as a common cause
            var tempDir = Path.GetTempPath();
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(tempDir)!);
                if (drive.AvailableFreeSpace < 500_000_000) // < 500MB
                {
                    result.Error = T("Frame interpolation failed. Insufficient disk space on {0} ({1}MB free). RIFE requires significant temp space for extracted frames.",
                        drive.Name, drive.AvailableFreeSpace / 1024 / 1024);
                }
                else
                {
                    result.Error = T("Frame interpolation failed. Check that the RIFE model is installed and the input video is valid.");
                }
            }
            catch
            {
                // Any error while reading the drive, such as a temp root that cannot be inspected,
                // falls back to the generic failure message.
                result.Error = T("Frame interpolation failed. Check that the RIFE model is installed and the input video is valid.");
            }
            result.SuggestedExitCode = CliExitCode.ConversionFailed;
        }
        if (ok && File.Exists(outputPath))
            result.OutputSizeBytes = new FileInfo(outputPath).Length;
    }

    /// <summary>
    /// Runs archive compression for the compress-* hints and reports into result the way the other
    /// AI runners do.
    /// </summary>
    private static async Task RunCompressAsync(string tool, string inputPath, Dictionary<string, object>? p, IProgress<double>? progress, CliTaskResult result, CliResolvedOutput? resolvedOutput, CancellationToken ct)
    {
        // Determine archive format from the AI tool hint
        var format = tool.EndsWith("-7z", StringComparison.OrdinalIgnoreCase) ? "7z" :
                     tool.EndsWith("-targz", StringComparison.OrdinalIgnoreCase) ? "tar.gz" : "zip";

        // Check if input is a directory
        var isFolder = Directory.Exists(inputPath) && !File.Exists(inputPath);

        // The hint's suffix picked 7z, tar.gz or zip above, and a path counts as a folder only
        // when a directory exists there and no file does. The resolved target from
        // ResolveArchiveOutput is required; without it this throws to ConvertAsync's catch.
        var outputPath = resolvedOutput?.FinalOutput ?? throw new ArgumentException(T("Output path must be specified."));
        result.Output = Path.GetFullPath(outputPath);

        var outDir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

        try
        {
            // Build archive options
            var options = new ArchiveConversionOptions
            {
                Compression = ArchiveConversionOptions.CompressionLevel.High,
                PreserveFolderStructure = true
            };

            // Folder and single-file inputs use different processor entry points but the same
            // format, options and target path.
            bool ok;
            string? err;
            if (isFolder)
            {
                (ok, err) = await ArchiveProcessor.CompressFolderAsync(inputPath, outputPath, format, options, progress, ct);
            }
            else
            {
                (ok, err) = await ArchiveProcessor.CompressFileAsync(inputPath, outputPath, format, options, progress, ct);
            }

            result.Success = ok;
            if (!ok)
            {
                // The fallback message names the format in upper case, e.g. TAR.GZ.
                result.Error = err ?? T("Compression to {0} failed.", format.ToUpperInvariant());
                result.SuggestedExitCode = CliExitCode.ConversionFailed;
            }
            if (ok && File.Exists(outputPath))
                result.OutputSizeBytes = new FileInfo(outputPath).Length;
        }
        catch (Exception ex)
        {
            // A throwing processor is reported here as a failed result with its message and
            // ConversionFailed, without reaching ConvertAsync's catch.
            result.Success = false;
            result.Error = ex.Message;
            result.SuggestedExitCode = CliExitCode.ConversionFailed;
        }
    }
    // ─── RESOLVE TAB ────────────────────────────────────────

    private static string GetRembgDerivedFileName(string inputPath)
    {
        // Keeps .gif, .webp and .apng and otherwise writes PNG, matching the extension ignoring
        // case: 'cat.JPG' becomes 'cat_no_bg.png' and 'loop.WEBP' becomes 'loop_no_bg.webp'.
        var extension = Path.GetExtension(inputPath)?.ToLowerInvariant() switch
        {
            ".gif" => ".gif",
            ".webp" => ".webp",
            ".apng" => ".apng",
            _ => ".png"
        };
        return Path.GetFileNameWithoutExtension(inputPath) + "_no_bg" + extension;
    }

    /// <summary>
    /// Chooses the output file before any work runs. Tool hints get a derived name in outputDir or
    /// beside the input: hint upscale on 'photo.jpg' with format 'png' gives 'photo_upscaled.png',
    /// and with no format keeps '.jpg'; rife uses mp4 when no format is given. Other hints return
    /// null. Without a hint an explicit path wins, else the input name gets the requested
    /// extension. Every non-null branch ends in ResolveSingleFileOutput, which handles collisions.
    /// </summary>
    internal static CliResolvedOutput? ResolveOutputTarget(
        string inputPath,
        string? outputFormat,
        string? explicitOutputPath,
        string? outputDir,
        string? toolHint,
        bool overwriteExisting)
    {
        if (!string.IsNullOrWhiteSpace(toolHint))
        {
            return toolHint.Trim().ToLowerInvariant() switch
            {
                "upscale" => ResolveDerivedFileOutput(
                    inputPath,
                    explicitOutputPath,
                    outputDir,
                    Path.GetFileNameWithoutExtension(inputPath) + "_upscaled." + (!string.IsNullOrWhiteSpace(outputFormat) ? outputFormat.TrimStart('.') : Path.GetExtension(inputPath).TrimStart('.')),
                    overwriteExisting),
                "rembg" => ResolveDerivedFileOutput(
                    inputPath,
                    explicitOutputPath,
                    outputDir,
                    GetRembgDerivedFileName(inputPath),
                    overwriteExisting),
                "rife" => ResolveDerivedFileOutput(
                    inputPath,
                    explicitOutputPath,
                    outputDir,
                    Path.GetFileNameWithoutExtension(inputPath) + "_interpolated." + (!string.IsNullOrWhiteSpace(outputFormat) ? outputFormat.TrimStart('.') : "mp4"),
                    overwriteExisting),
                "video-upscale" => ResolveDerivedFileOutput(
                    inputPath,
                    explicitOutputPath,
                    outputDir,
                    Path.GetFileNameWithoutExtension(inputPath) + "_upscaled." + (!string.IsNullOrWhiteSpace(outputFormat) ? outputFormat.TrimStart('.') : Path.GetExtension(inputPath).TrimStart('.')),
                    overwriteExisting),
                "compress-zip" => ResolveArchiveOutput(inputPath, explicitOutputPath, outputDir, "zip", overwriteExisting),
                "compress-7z" => ResolveArchiveOutput(inputPath, explicitOutputPath, outputDir, "7z", overwriteExisting),
                "compress-targz" => ResolveArchiveOutput(inputPath, explicitOutputPath, outputDir, "tar.gz", overwriteExisting),
                _ => null
            };
        }

        if (!string.IsNullOrWhiteSpace(explicitOutputPath))
        {
            // An explicit path is checked as given; since an explicit path equal to the input
            // throws, the false fallback flag has no effect on that case.
            return ResolveSingleFileOutput(inputPath, explicitOutputPath, explicitOutputPath, overwriteExisting, allowDerivedFallbackForInputPath: false);
        }

        // Example: '/data/clip.mov' with format '.mp4' and no outputDir gives '/data/clip.mp4';
        // the leading dot is stripped, so 'mp4' and '.mp4' behave alike. With no format there is
        // no name to build and null is returned.
        var baseDir = !string.IsNullOrEmpty(outputDir) ? outputDir : Path.GetDirectoryName(inputPath);
        var inputNameWithoutExt = Path.GetFileNameWithoutExtension(inputPath);
        var ext = outputFormat?.TrimStart('.');
        if (string.IsNullOrEmpty(ext))
        {
            return null;
        }

        var outputPath = Path.Combine(baseDir ?? ".", inputNameWithoutExt + "." + ext);
        return ResolveSingleFileOutput(inputPath, explicitOutputPath, outputPath, overwriteExisting, allowDerivedFallbackForInputPath: true);
    }

    /// <summary>
    /// Names an archive after its input: a folder's own name, or a file's name without its last
    /// extension. For tar.gz a trailing '.tar' is removed as well, so 'logs.tar.xz' becomes
    /// 'logs.tar.gz' rather than 'logs.tar.tar.gz', and 'backup.tar.gz' maps onto itself and is
    /// then renamed to 'backup_converted.tar.gz'.
    /// </summary>
    private static CliResolvedOutput ResolveArchiveOutput(
        string inputPath,
        string? explicitOutputPath,
        string? outputDir,
        string extension,
        bool overwriteExisting)
    {
        var isFolderInput = Directory.Exists(inputPath) && !File.Exists(inputPath);
        var baseName = isFolderInput
            ? new DirectoryInfo(inputPath).Name
            : Path.GetFileNameWithoutExtension(inputPath);

        if (!isFolderInput
            && string.Equals(extension, "tar.gz", StringComparison.OrdinalIgnoreCase)
            && baseName.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
        {
            baseName = baseName[..^4];
        }

        // Only a null outputDir falls back to the input's folder here.
        var baseDir = outputDir ?? Path.GetDirectoryName(inputPath);
        return ResolveSingleFileOutput(
            inputPath,
            explicitOutputPath,
            Path.Combine(baseDir ?? ".", baseName + "." + extension),
            overwriteExisting,
            allowDerivedFallbackForInputPath: true);
    }

    /// <summary>
    /// Places the tool's derived file name in outputDir, or in the input's folder when outputDir is
    /// null or blank, then applies the shared collision rules.
    /// </summary>
    private static CliResolvedOutput ResolveDerivedFileOutput(
        string inputPath,
        string? explicitOutputPath,
        string? outputDir,
        string derivedFileName,
        bool overwriteExisting)
    {
        var baseDir = !string.IsNullOrWhiteSpace(outputDir) ? outputDir : Path.GetDirectoryName(inputPath);
        return ResolveSingleFileOutput(
            inputPath,
            explicitOutputPath,
            Path.Combine(baseDir ?? ".", derivedFileName),
            overwriteExisting,
            allowDerivedFallbackForInputPath: true);
    }

    /// <summary>
    /// Applies the collision rules shared by all single-file targets. An explicit path overrides
    /// the canonical one. A target equal to the input, compared ignoring case, is an error for an
    /// explicit path and otherwise gets a '_converted' suffix. An existing explicit file without
    /// overwrite is an error; any other existing file is either overwritten or swapped for a
    /// numbered free name, and the disposition string records which.
    /// </summary>
    private static CliResolvedOutput ResolveSingleFileOutput(
        string inputPath,
        string? explicitOutputPath,
        string canonicalOutputPath,
        bool overwriteExisting,
        bool allowDerivedFallbackForInputPath)
    {
        var usesExplicitOutput = !string.IsNullOrWhiteSpace(explicitOutputPath);
        var fullInputPath = Path.GetFullPath(inputPath);
        var requestedOutputPath = Path.GetFullPath(usesExplicitOutput ? explicitOutputPath! : canonicalOutputPath);

        // Example: converting 'a.png' to png derives 'a.png' itself, which becomes
        // 'a_converted.png' so the input file is not written over.
        if (string.Equals(requestedOutputPath, fullInputPath, StringComparison.OrdinalIgnoreCase))
        {
            if (usesExplicitOutput)
            {
                throw new InvalidOperationException(T("Output path cannot be the same as the input file: {0}", requestedOutputPath));
            }

            requestedOutputPath = allowDerivedFallbackForInputPath
                ? AppendConvertedSuffix(requestedOutputPath)
                : requestedOutputPath;
        }

        // Existence is checked after the suffix step, so a '_converted' file left by an earlier
        // run is itself renamed, e.g. to 'a_converted (1).png'.
        var outputExists = File.Exists(requestedOutputPath);
        if (usesExplicitOutput && outputExists && !overwriteExisting)
        {
            throw new InvalidOperationException(T("Output already exists: {0}. Use `--overwrite` to replace it.", requestedOutputPath));
        }

        var finalOutputPath = requestedOutputPath;
        var disposition = "new";
        if (outputExists)
        {
            if (overwriteExisting)
            {
                disposition = "overwritten";
            }
            else
            {
                finalOutputPath = EnsureUniquePath(requestedOutputPath);
                disposition = "renamed";
            }
        }

        // RequestedOutput keeps the path before renaming so callers can report both, and
        // OutputDisposition is one of 'new', 'overwritten' or 'renamed'.
        return new CliResolvedOutput
        {
            RequestedOutput = requestedOutputPath,
            FinalOutput = finalOutputPath,
            OutputDisposition = disposition,
            UsesExplicitOutput = usesExplicitOutput
        };
    }

    /// <summary>
    /// Inserts '_converted' before the extension and keeps a double extension whole: 'logs.tar.gz'
    /// becomes 'logs_converted.tar.gz'.
    /// </summary>
    private static string AppendConvertedSuffix(string outputPath)
    {
        outputPath = Path.GetFullPath(outputPath);
        var dir = Path.GetDirectoryName(outputPath);
        var (nameWithoutExtension, extension) = SplitNameAndExtension(Path.GetFileName(outputPath));
        return Path.Combine(dir ?? ".", $"{nameWithoutExtension}_converted{extension}");
    }

    /// <summary>
    /// Returns the path unchanged when nothing exists there; otherwise tries 'name (1).ext', 'name
    /// (2).ext' and so on up to 9999, e.g. 'song.mp3' becomes 'song (1).mp3'. If every candidate
    /// exists, the original existing path comes back. The check and the later write are separate
    /// steps, so a file created in between is not seen here.
    /// </summary>
    internal static string EnsureUniquePath(string outputPath)
    {
        outputPath = Path.GetFullPath(outputPath);
        if (!File.Exists(outputPath))
        {
            return outputPath;
        }

        var dir = Path.GetDirectoryName(outputPath);
        var (nameWithoutExtension, extension) = SplitNameAndExtension(Path.GetFileName(outputPath));

        for (var index = 1; index < 10_000; index++)
        {
            var candidate = Path.Combine(dir ?? ".", $"{nameWithoutExtension} ({index}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        return outputPath;
    }

    /// <summary>
    /// Splits a file name into stem and extension, treating '.tar.gz' as one extension: 'a.tar.gz'
    /// gives ('a', '.tar.gz'), 'clip.mp4' gives ('clip', '.mp4') and 'README' gives ('README', '').
    /// </summary>
    private static (string nameWithoutExtension, string extension) SplitNameAndExtension(string fileName)
    {
        if (fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            return (fileName[..^7], ".tar.gz");
        }

        var extension = Path.GetExtension(fileName);
        return (fileName[..Math.Max(0, fileName.Length - extension.Length)], extension);
    }

    /// <summary>Maps a file path (+ optional tool hint) to the GUI tab name used for dispatching.</summary>
    private static string? ResolveTab(string inputPath, string? toolHint)
    {
        // Tool hint takes precedence
        if (!string.IsNullOrEmpty(toolHint))
        {
            // A hint picks the tab outright, even when the extension suggests another; an unknown
            // hint returns null, so the input is reported as unsupported instead of being routed
            // by extension.
            return toolHint.ToLowerInvariant() switch
            {
                "ffmpeg" => "VideoConversion",
                "libreoffice" => "DocumentConversion",
                "calibre" => "eBookConversion",
                "7za" or "7zip" => "ArchiveConversion",
                "potrace" => "ImageConversion",
                "inkscape" => "ImageConversion",
                "fonttools" => "FontConversion",
                _ => null
            };
        }

        // FileTypeRouter is asked next, with an empty second argument; the extension table below
        // is used only when it returns nothing.
        var routedTab = FileTypeRouter.GetTargetTab(inputPath, string.Empty);
        if (!string.IsNullOrEmpty(routedTab))
        {
            return routedTab;
        }

        // Extensions match ignoring case. In this table .gif and .apng go to video conversion and
        // .pdb to eBooks; an extension not listed gives null.
        var ext = Path.GetExtension(inputPath)?.ToLowerInvariant();
        return ext switch
        {
            ".mp4" or ".mkv" or ".avi" or ".mov" or ".webm" or ".wmv" or ".flv" or ".ogv" or ".3gp" or ".ts" or ".m2ts" or ".mts" or ".vob" or ".mpg" or ".mpeg" or ".gif" or ".apng" => "VideoConversion",
            ".mp3" or ".wav" or ".flac" or ".aac" or ".ogg" or ".wma" or ".opus" or ".m4a" or ".aiff" or ".aif" or ".ape" or ".dsd" or ".dsf" or ".dff" or ".ac3" or ".amr" or ".wv" or ".tta" or ".shn" or ".cda" => "AudioConversion",
            ".jpg" or ".jpeg" or ".png" or ".bmp" or ".tiff" or ".tif" or ".webp" or ".svg" or ".avif" or ".heic" or ".heif" or ".ico" or ".cur" or ".exr" or ".hdr" or ".tga" or ".dds" or ".pbm" or ".pgm" or ".ppm" or ".jxl" or ".eps" or ".emf" or ".wmf" or ".ai" or ".cr2" or ".nef" or ".arw" or ".dng" or ".orf" or ".rw2" => "ImageConversion",
            ".pdf" or ".docx" or ".doc" or ".xlsx" or ".xls" or ".pptx" or ".ppt" or ".txt" or ".html" or ".htm"
                or ".md" or ".csv" or ".json" or ".xml" or ".yaml" or ".yml" or ".rtf"
                or ".odt" or ".ods" or ".odp"
                or ".toml" or ".ini" or ".cfg" or ".log"
                or ".vcf" or ".ics" or ".kml" or ".geojson" or ".dxf"
                or ".dotx" or ".xltx" or ".potx" or ".djvu" or ".djv"
                => "DocumentConversion",
            ".epub" or ".mobi" or ".azw" or ".azw3" or ".fb2" or ".lit" or ".lrf" or ".pdb" or ".cbr" or ".cbz" => "eBookConversion",
            ".zip" or ".rar" or ".7z" or ".tar" or ".gz" or ".bz2" or ".xz" or ".zst" or ".lz4" or ".br" or ".iso" or ".cab" or ".wim" => "ArchiveConversion",
            ".ttf" or ".otf" or ".woff" or ".woff2" => "FontConversion",
            ".obj" or ".fbx" or ".stl" or ".ply" or ".glb" or ".gltf" or ".dae" or ".3ds" or ".3mf" or ".x3d" or ".usd" or ".usdz" => "ModelConversion",
            ".srt" or ".vtt" or ".ass" or ".ssa" or ".sub" or ".ttml" or ".dfxp" => "SubtitleConversion",
            _ => null
        };
    }

    // ─── OPTION BUILDERS ────────────────────────────────────

    private static async Task<CliOperationOutcome> RunVideoAsync(string input, string output, Dictionary<string, object>? p, IProgress<double>? progress, CancellationToken ct, bool useRetry)
    {
        // Build VideoConversionOptions from parameters
        var opts = new VideoConversionOptions();

        // Options are filled in two passes. This block reads known keys with TryGet and also sets
        // companion switches such as UseCustomBitrate; the reflection pass below then writes every
        // writable property whose name or catalog alias is present, so it can overwrite values set
        // here.
        if (p != null)
        {
            // A quality name that matches no member sets the enum's default value instead of
            // failing.
            if (TryGet<string>(p, "quality", out var q)) opts.Quality = ParseEnum<VideoConversionOptions.QualityLevel>(q);
            if (TryGet<int>(p, "videoBitrate", out var vb)) { opts.UseCustomBitrate = true; opts.VideoBitrate = vb; }
            if (TryGet<int>(p, "audioBitrate", out var ab)) { opts.UseCustomBitrate = true; opts.AudioBitrate = ab; }
            if (TryGet<string>(p, "videoCodec", out var vc)) opts.VideoCodec = vc;
            if (TryGet<string>(p, "audioCodec", out var ac)) opts.AudioCodec = ac;
        // A custom resolution needs both width and height in this block; either one alone is
        // ignored here.
        if (TryGet<int>(p, "width", out var w) && TryGet<int>(p, "height", out var h)) { opts.CustomResolution = true; opts.Width = w; opts.Height = h; }
            if (TryGet<string>(p, "resolution", out var res)) opts.ResolutionPreset = ParseEnum<VideoConversionOptions.ResolutionType>(res);
            if (TryGet<int>(p, "frameRate", out var fr)) opts.FrameRate = fr;
            if (TryGet<bool>(p, "optimizeForStreaming", out var ofs)) opts.OptimizeForStreaming = ofs;
            if (TryGet<bool>(p, "preserveMetadata", out var pm)) opts.PreserveMetadata = pm;
            if (TryGet<bool>(p, "useHardwareAcceleration", out var gpu)) opts.UseHardwareAcceleration = gpu;
            if (TryGet<bool>(p, "useTwoPassEncoding", out var tp)) opts.UseTwoPassEncoding = tp;
            if (TryGet<bool>(p, "deinterlace", out var di)) opts.Deinterlace = di;
            if (TryGet<bool>(p, "denoise", out var dn)) opts.Denoise = dn;
            if (TryGet<int>(p, "brightness", out var br)) opts.Brightness = br;
            if (TryGet<int>(p, "contrast", out var con)) opts.Contrast = con;
            if (TryGet<int>(p, "saturation", out var sat)) opts.Saturation = sat;
            if (TryGet<bool>(p, "copyVideo", out var cpv)) opts.CopyVideo = cpv;
            if (TryGet<bool>(p, "copyAudio", out var cpa)) opts.CopyAudio = cpa;
            if (TryGet<string>(p, "pixelFormat", out var pf)) opts.PixelFormat = pf;
            if (TryGet<string>(p, "nvencPreset", out var np)) opts.NvencPreset = np;
            if (TryGet<string>(p, "nvencTune", out var nt)) opts.NvencTune = nt;
            if (TryGet<int>(p, "crf", out var crf)) opts.CRF = crf;
            if (TryGet<int>(p, "cq", out var cq)) opts.CQ = cq;
            if (TryGet<int>(p, "gopSize", out var gop)) opts.GopSize = gop;
            if (TryGet<int>(p, "audioChannels", out var ach)) opts.AudioChannels = ach;
            if (TryGet<int>(p, "audioSampleRate", out var asr)) opts.AudioSampleRate = asr;
            if (TryGet<string>(p, "rotation", out var rot)) opts.Rotation = rot;
            if (TryGet<bool>(p, "mirrorH", out var mh)) opts.MirrorH = mh;
            if (TryGet<bool>(p, "mirrorV", out var mv)) opts.MirrorV = mv;
            if (TryGet<bool>(p, "useCustomCompression", out var ucc)) opts.UseCustomCompression = ucc;
            if (TryGet<int>(p, "compressionLevel", out var cl)) opts.CompressionLevelCustom = cl;
            if (TryGet<bool>(p, "optimizeToTargetSize", out var ott)) opts.OptimizeToTargetSize = ott;
            if (TryGet<int>(p, "targetSizeKB", out var tskb)) opts.TargetSizeKB = tskb;
            if (TryGet<string>(p, "targetSizeUnit", out var tsu)) opts.TargetSizeUnit = tsu;
            if (TryGet<string>(p, "gifDithering", out var gd)) opts.GifDithering = ParseEnum<VideoConversionOptions.GifDitherMode>(gd);
            if (TryGet<int>(p, "gifMaxColors", out var gmc)) opts.GifMaxColors = gmc;
            if (TryGet<int>(p, "gifLoopCount", out var glc)) opts.GifLoopCount = glc;
            if (TryGet<int>(p, "gifFrameRate", out var gfr)) opts.GifFrameRate = gfr;
            if (TryGet<int>(p, "apngLoopCount", out var apngLoopCount)) opts.ApngLoopCount = apngLoopCount;
        }

        // The category map copies p with case-insensitive keys and adds catalog aliases, so a
        // 'crf' key also reaches the CRF property. Replace-original, save-directory and
        // error-tolerance properties are excluded, so parameters cannot set them.
        var mappedParameters = CreateCategoryParameterMap("video", p);
        BindOptionProperties(opts, mappedParameters,
            nameof(VideoConversionOptions.ReplaceOriginal),
            nameof(VideoConversionOptions.UseCustomSaveDirectory),
            nameof(VideoConversionOptions.CustomSaveDirectory),
            nameof(VideoConversionOptions.ErrorTolerantMode));

        // Switches are recomputed from the mapped keys because reflection sets values without
        // their companion flags: a bitrate key turns on UseCustomBitrate, and CustomResolution
        // ends up true only when both dimensions are positive, so width 1280 with height 0 leaves
        // it off.
        if (HasParameter(mappedParameters, nameof(VideoConversionOptions.VideoBitrate), nameof(VideoConversionOptions.AudioBitrate)))
        {
            opts.UseCustomBitrate = true;
        }

        if (HasParameter(mappedParameters, nameof(VideoConversionOptions.Width), nameof(VideoConversionOptions.Height)))
        {
            opts.CustomResolution = opts.Width > 0 && opts.Height > 0;
        }

        if (HasParameter(mappedParameters, nameof(VideoConversionOptions.CompressionLevelCustom)))
            opts.UseCustomCompression = true;
        // A positive TargetSizeKB turns on target-size mode even when optimizeToTargetSize was not
        // given.
        if (!opts.OptimizeToTargetSize && opts.TargetSizeKB > 0)
            opts.OptimizeToTargetSize = true;

        // Route through retry orchestrator
        if (useRetry)
        {
            // FromRetry wraps the orchestrator's full report, including any changed output path;
            // the direct call below returns only a flag, so its failure text is fixed.
            var retryResult = await ConversionRetryOrchestrator.ConvertVideoWithRetryAsync(input, output, opts, ct, progress);
            return CliOperationOutcome.FromRetry(retryResult);
        }

        // Direct processor call
        var ok = await VideoProcessor.ConvertAsync(input, output, opts, ct, progress);
        return ok
            ? CliOperationOutcome.SuccessWithoutRetry()
            : CliOperationOutcome.Fail(T("Video conversion failed."), CliExitCode.ConversionFailed);
    }

    private static async Task<CliOperationOutcome> RunAudioAsync(string input, string output, Dictionary<string, object>? p, IProgress<double>? progress, CancellationToken ct, bool useRetry)
    {
        // Audio follows the same two-pass scheme as video; sample rate is passed on as text while
        // the channel layout is parsed as an enum.
        var opts = new AudioConversionOptions();

        if (p != null)
        {
            if (TryGet<string>(p, "quality", out var q)) opts.Quality = ParseEnum<AudioConversionOptions.QualityLevel>(q);
            if (TryGet<int>(p, "bitrate", out var br)) { opts.UseCustomBitrate = true; opts.Bitrate = br; }
            if (TryGet<string>(p, "sampleRate", out var sr)) opts.SampleRate = sr;
            if (TryGet<string>(p, "channels", out var ch)) opts.Channels = ParseEnum<AudioConversionOptions.ChannelMode>(ch);
            if (TryGet<bool>(p, "preserveMetadata", out var pm)) opts.PreserveMetadata = pm;
            if (TryGet<bool>(p, "embedAlbumArt", out var ea)) opts.EmbedAlbumArt = ea;
            if (TryGet<string>(p, "soundFontPath", out var sf)) opts.SoundFontPath = sf;

            // Filters
            if (TryGet<bool>(p, "normalizeAudio", out var norm)) opts.NormalizeAudio = norm;
            if (TryGet<bool>(p, "applyNoiseReduction", out var nr)) opts.ApplyNoiseReduction = nr;
            if (TryGet<bool>(p, "adjustVolume", out var av)) opts.AdjustVolume = av;
            if (TryGet<int>(p, "volumeLevel", out var vl)) opts.VolumeLevel = vl;

            // Format-specific
            if (TryGet<string>(p, "mp3EncodingType", out var mp3)) opts.Mp3EncodingType = mp3;
            if (TryGet<string>(p, "aacProfile", out var aacp)) opts.AacProfile = aacp;
            if (TryGet<int>(p, "flacCompressionLevel", out var flacLevel)) opts.FlacCompressionLevel = flacLevel;
            if (TryGet<string>(p, "wavBitDepth", out var wavBit)) opts.WavBitDepth = wavBit;
            if (TryGet<bool>(p, "opusVbr", out var opusVbr)) opts.OpusVbr = opusVbr;
            if (TryGet<string>(p, "opusApplication", out var opusApp)) opts.OpusApplication = opusApp;
            if (TryGet<bool>(p, "useVorbisQuality", out var voq)) opts.UseVorbisQuality = voq;
            if (TryGet<int>(p, "vorbisQuality", out var voq2)) opts.VorbisQuality = voq2;

            // Trimming
            if (TryGet<bool>(p, "trimAudio", out var ta)) opts.TrimAudio = ta;
            if (TryGet<string>(p, "trimStart", out var ts)) opts.TrimStart = ts;
            if (TryGet<string>(p, "trimEnd", out var te)) opts.TrimEnd = te;
            if (TryGet<bool>(p, "trimSilence", out var ts2)) opts.TrimSilence = ts2;
            if (TryGet<int>(p, "trimSilenceThresholdDb", out var ttd)) opts.TrimSilenceThresholdDb = ttd;

            // Fade
            if (TryGet<bool>(p, "applyFade", out var af)) opts.ApplyFade = af;
            if (TryGet<int>(p, "fadeInDuration", out var fid)) opts.FadeInDuration = fid;
            if (TryGet<int>(p, "fadeOutDuration", out var fod)) opts.FadeOutDuration = fod;

            // Speed/Pitch
            if (TryGet<bool>(p, "adjustSpeed", out var as1)) opts.AdjustSpeed = as1;
            if (TryGet<double>(p, "speedFactor", out var sf1)) opts.SpeedFactor = sf1;
            if (TryGet<bool>(p, "adjustPitch", out var ap)) opts.AdjustPitch = ap;
            if (TryGet<int>(p, "pitchSemitones", out var ps)) opts.PitchSemitones = ps;

            // Equalizer
            if (TryGet<bool>(p, "applyEqualizer", out var aeq)) opts.ApplyEqualizer = aeq;
            if (TryGet<int>(p, "bassLevel", out var bl)) opts.BassLevel = bl;
            if (TryGet<int>(p, "midLevel", out var ml)) opts.MidLevel = ml;
            if (TryGet<int>(p, "trebleLevel", out var tl)) opts.TrebleLevel = tl;

            // Dynamic compression
            if (TryGet<bool>(p, "compressAudio", out var cao)) opts.CompressAudio = cao;
            if (TryGet<double>(p, "compressionRatio", out var cr)) opts.CompressionRatio = cr;
            if (TryGet<int>(p, "compressionThreshold", out var ct2)) opts.CompressionThreshold = ct2;

            // Stereo
            if (TryGet<bool>(p, "stereoWidening", out var sw)) opts.StereoWidening = sw;
            if (TryGet<double>(p, "stereoWidth", out var sw2)) opts.StereoWidth = sw2;

            // Advanced
            if (TryGet<bool>(p, "useSoxResampler", out var usr)) opts.UseSoxResampler = usr;
            if (TryGet<bool>(p, "enableFastStart", out var efs)) opts.EnableFastStart = efs;
            if (TryGet<bool>(p, "useCustomCompression", out var ucc)) opts.UseCustomCompression = ucc;
            if (TryGet<int>(p, "compressionLevel", out var ccl)) opts.CompressionLevel = ccl;

            // Extra ffmpeg flags
            var extra = GetString(p, "extraArgs") ?? GetString(p, "extra_flags");
            // extraArgs is preferred and extra_flags is read only when extraArgs is absent; an
            // empty value leaves ExtraArgs as it was.
            if (!string.IsNullOrEmpty(extra)) opts.ExtraArgs = extra;
        }

        var mappedParameters = CreateCategoryParameterMap("audio", p);
        BindOptionProperties(opts, mappedParameters,
            nameof(AudioConversionOptions.ReplaceOriginal),
            nameof(AudioConversionOptions.UseCustomSaveDirectory),
            nameof(AudioConversionOptions.CustomSaveDirectory));

        // As in the video builder, Bitrate or CompressionLevel bound by name turns on the matching
        // custom switch.
        if (HasParameter(mappedParameters, nameof(AudioConversionOptions.Bitrate)))
        {
            opts.UseCustomBitrate = true;
        }

        if (HasParameter(mappedParameters, nameof(AudioConversionOptions.CompressionLevel)))
        {
            opts.UseCustomCompression = true;
        }

        // This block reads no target-size key, so a positive TargetSizeKB here can only come from
        // the reflection pass.
        if (!opts.OptimizeToTargetSize && opts.TargetSizeKB > 0)
        {
            opts.OptimizeToTargetSize = true;
        }

        if (useRetry)
        {
            var retryResult = await ConversionRetryOrchestrator.ConvertAudioWithRetryAsync(input, output, opts, ct, progress);
            return CliOperationOutcome.FromRetry(retryResult);
        }

        // The direct processor returns its own error text, which is passed on even when null.
        var (ok, err) = await AudioProcessor.ConvertAudioAsync(input, output, opts, ct, progress);
        return ok
            ? CliOperationOutcome.SuccessWithoutRetry()
            : CliOperationOutcome.Fail(err, CliExitCode.ConversionFailed);
    }

    private static async Task<CliOperationOutcome> RunImageAsync(string input, string output, Dictionary<string, object>? p, IProgress<double>? progress, CancellationToken ct = default, bool useRetry = true)
    {
        var opts = new ImageConversionOptions();

        if (p != null)
        {
            if (TryGet<string>(p, "quality", out var q)) opts.Quality = ParseEnum<ImageConversionOptions.QualityLevel>(q);
            // An explicit compressionLevel also turns on UseCustomCompression so the level is
            // applied.
            if (TryGet<int>(p, "compressionLevel", out var cl)) { opts.UseCustomCompression = true; opts.CompressionLevel = cl; }
            if (TryGet<string>(p, "optimization", out var opt)) opts.Optimization = ParseEnum<ImageConversionOptions.CompressionOptimization>(opt);
            if (TryGet<bool>(p, "preserveMetadata", out var pm)) opts.PreserveMetadata = pm;
            if (TryGet<bool>(p, "applySharpen", out var sh)) opts.ApplySharpen = sh;
            if (TryGet<bool>(p, "enableTransparency", out var et)) opts.EnableTransparency = et;
            if (TryGet<bool>(p, "useHardwareAcceleration", out var ha)) opts.UseHardwareAcceleration = ha;
            if (TryGet<bool>(p, "highColorFidelity", out var hc)) opts.HighColorFidelity = hc;
            if (TryGet<string>(p, "resize", out var rm)) opts.Resize = ParseEnum<ImageConversionOptions.ResizeMode>(rm);
            if (TryGet<int>(p, "customWidth", out var cw)) opts.CustomWidth = cw;
            if (TryGet<int>(p, "customHeight", out var ch)) opts.CustomHeight = ch;
            if (TryGet<int>(p, "maxDimension", out var md)) opts.MaxDimension = md;
            if (TryGet<int>(p, "resizePercentage", out var rp)) opts.ResizePercentage = rp;
            if (TryGet<string>(p, "scaleFilter", out var sf)) opts.ScaleFilter = ParseEnum<ImageConversionOptions.ResizeFilter>(sf);
            if (TryGet<string>(p, "colorMode", out var cm)) opts.ColorMode = ParseEnum<ImageConversionOptions.ColorHandling>(cm);
            if (TryGet<string>(p, "gifDithering", out var gd)) opts.GifDithering = ParseEnum<ImageConversionOptions.GifDither>(gd);
            if (TryGet<int>(p, "gifMaxColors", out var gmc)) opts.GifMaxColors = gmc;
            if (TryGet<int>(p, "gifLoopCount", out var gloop)) opts.GifLoopCount = gloop;
            if (TryGet<int>(p, "apngPlays", out var apngPlays)) opts.ApngPlays = apngPlays;
            if (TryGet<bool>(p, "enableHdrProcessing", out var hdrEnable)) opts.EnableHdrProcessing = hdrEnable;
            if (TryGet<string>(p, "hdrToneMapping", out var hdrTone)) opts.HdrToneMapping = ParseEnum<ImageConversionOptions.HdrToneMappingMode>(hdrTone);
            if (TryGet<string>(p, "hdrOutput", out var hdrOut)) opts.HdrOutput = ParseEnum<ImageConversionOptions.HdrOutputIntent>(hdrOut);
            if (TryGet<double>(p, "hdrExposure", out var hdrExposure)) opts.HdrExposure = hdrExposure;
            if (TryGet<double>(p, "hdrHighlightCompression", out var hdrHighlight)) opts.HdrHighlightCompression = hdrHighlight;
            if (TryGet<double>(p, "hdrGamma", out var hdrGamma)) opts.HdrGamma = hdrGamma;
            if (TryGet<bool>(p, "hdrPrefer16Bit", out var hdrPrefer16)) opts.HdrPrefer16Bit = hdrPrefer16;
            if (TryGet<string>(p, "ddsCompression", out var ddsCompression)) opts.DdsCompressionFormat = ParseEnum<ImageConversionOptions.DdsCompressionFormatOption>(ddsCompression);
            // ddsCompressionFormat is read after ddsCompression and wins when both are given; the
            // same holds for the later key of each DDS pair below.
            if (TryGet<string>(p, "ddsCompressionFormat", out var ddsCompressionFormat)) opts.DdsCompressionFormat = ParseEnum<ImageConversionOptions.DdsCompressionFormatOption>(ddsCompressionFormat);
            if (TryGet<bool>(p, "ddsGenerateMipmaps", out var ddsMipmaps)) opts.DdsGenerateMipmaps = ddsMipmaps;
            if (TryGet<bool>(p, "ddsResizePowerOfTwo", out var ddsResize)) opts.DdsResizeToPowerOfTwo = ddsResize;
            if (TryGet<bool>(p, "ddsResizeToPowerOfTwo", out var ddsResizeToPowerOfTwo)) opts.DdsResizeToPowerOfTwo = ddsResizeToPowerOfTwo;
            if (TryGet<bool>(p, "gameReadyDds", out var ddsGameReady)) opts.DdsGameReadyPreset = ddsGameReady;
            if (TryGet<bool>(p, "ddsGameReadyPreset", out var ddsGameReadyPreset)) opts.DdsGameReadyPreset = ddsGameReadyPreset;

            // An icoSizes list replaces the default selection: all nine flags are cleared, then
            // each listed size among 16, 20, 24, 32, 40, 48, 64, 128 and 256 is set. '16, 32, abc,
            // 100' enables only 16 and 32; a list with no valid size leaves none selected.
            if (TryGet<string>(p, "icoSizes", out var icoSizes))
            {
                opts.IcoSize16 = opts.IcoSize20 = opts.IcoSize24 = opts.IcoSize32 = opts.IcoSize40 = opts.IcoSize48 = opts.IcoSize64 = opts.IcoSize128 = opts.IcoSize256 = false;
                foreach (var part in icoSizes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!int.TryParse(part, out var icoSize)) continue;
                    switch (icoSize)
                    {
                        case 16: opts.IcoSize16 = true; break;
                        case 20: opts.IcoSize20 = true; break;
                        case 24: opts.IcoSize24 = true; break;
                        case 32: opts.IcoSize32 = true; break;
                        case 40: opts.IcoSize40 = true; break;
                        case 48: opts.IcoSize48 = true; break;
                        case 64: opts.IcoSize64 = true; break;
                        case 128: opts.IcoSize128 = true; break;
                        case 256: opts.IcoSize256 = true; break;
                    }
                }
            }

            if (TryGet<bool>(p, "icoUseBmpForSmallSizes", out var icoSmall)) opts.IcoUseBmpForSmallSizes = icoSmall;
        }

        var mappedParameters = CreateCategoryParameterMap("image", p);
        // The IcoSize flags are excluded so the reflection pass cannot undo the icoSizes handling
        // above.
        BindOptionProperties(opts, mappedParameters,
            nameof(ImageConversionOptions.ReplaceOriginal),
            nameof(ImageConversionOptions.UseCustomSaveDirectory),
            nameof(ImageConversionOptions.CustomSaveDirectory),
            nameof(ImageConversionOptions.IcoSize16),
            nameof(ImageConversionOptions.IcoSize20),
            nameof(ImageConversionOptions.IcoSize24),
            nameof(ImageConversionOptions.IcoSize32),
            nameof(ImageConversionOptions.IcoSize40),
            nameof(ImageConversionOptions.IcoSize48),
            nameof(ImageConversionOptions.IcoSize64),
            nameof(ImageConversionOptions.IcoSize128),
            nameof(ImageConversionOptions.IcoSize256));

        // A CompressionLevel bound by name turns on UseCustomCompression just as the explicit key
        // does.
        if (HasParameter(mappedParameters, nameof(ImageConversionOptions.CompressionLevel)))
                opts.UseCustomCompression = true;
        if (!opts.OptimizeToTargetSize && opts.TargetSizeKB > 0)
            opts.OptimizeToTargetSize = true;

        // With no Resize key, a mode is inferred from the size keys present, in this order: width
        // or height means CustomDimensions, else maxDimension means FitToMax, else
        // resizePercentage means ByPercentage.
        if (!HasParameter(mappedParameters, nameof(ImageConversionOptions.Resize)))
        {
            if (HasParameter(mappedParameters, nameof(ImageConversionOptions.CustomWidth), nameof(ImageConversionOptions.CustomHeight)))
            {
                opts.Resize = ImageConversionOptions.ResizeMode.CustomDimensions;
            }
            else if (HasParameter(mappedParameters, nameof(ImageConversionOptions.MaxDimension)))
            {
                opts.Resize = ImageConversionOptions.ResizeMode.FitToMax;
            }
            else if (HasParameter(mappedParameters, nameof(ImageConversionOptions.ResizePercentage)))
            {
                opts.Resize = ImageConversionOptions.ResizeMode.ByPercentage;
            }
        }

        // The game-ready preset is applied last and overrides any DDS format, mipmap or
        // power-of-two choice made earlier.
        if (opts.DdsGameReadyPreset)
        {
            opts.DdsCompressionFormat = ImageConversionOptions.DdsCompressionFormatOption.Auto;
            opts.DdsGenerateMipmaps = true;
            opts.DdsResizeToPowerOfTwo = true;
        }

        // SVG writing goes through the optional Vector toolchain.
        // Explain the wait instead of exposing raw extraction/dependency noise.
        var outputExt = Path.GetExtension(output)?.TrimStart('.').ToLowerInvariant();
        // The test uses the resolved output's lower-cased extension, so 'out.SVG' also shows the
        // notice while Potrace is not extracted; the notice does not stop the run.
        if (string.Equals(outputExt, "svg", StringComparison.OrdinalIgnoreCase) &&
            !ToolExtractionService.IsExtracted(ToolExtractionService.BundledTool.Potrace))
        {
            ToastNotificationHelper.ShowInfo(T("Setting up Vector module..."));
        }

        if (useRetry)
        {
            var retryResult = await ConversionRetryOrchestrator.ConvertImageWithRetryAsync(input, output, opts, progress, ct);
            return CliOperationOutcome.FromRetry(retryResult);
        }

        var (ok, err) = await ImageProcessor.ConvertImageAsync(input, output, opts, progress, ct);
        return ok
            ? CliOperationOutcome.SuccessWithoutRetry()
            : CliOperationOutcome.Fail(err, CliExitCode.ConversionFailed);
    }

    private static async Task<CliOperationOutcome> RunDocumentAsync(string input, string output, Dictionary<string, object>? p, IProgress<double>? progress, CancellationToken ct = default, bool useRetry = true)
    {
        // ExtractImagesFromDocumentAsync makes sense when the output is a folder.
        var outputExt = Path.GetExtension(output)?.TrimStart('.');
        // A pseudo-extension 'images', as in 'report.images', switches to image extraction into
        // the output's folder, or the input's folder when the output has none; no options object
        // is built for it.
        if (string.Equals(outputExt, "images", StringComparison.OrdinalIgnoreCase))
        {
            var dir = Path.GetDirectoryName(output) ?? Path.GetDirectoryName(input)!;
            var (extractOk, _, extractErr) = await DocumentProcessor.ExtractImagesFromDocumentAsync(input, dir, ct: ct, progress: progress);
            return extractOk
                ? CliOperationOutcome.SuccessWithoutRetry()
                : CliOperationOutcome.Fail(extractErr, CliExitCode.ConversionFailed);
        }

        var opts = new ConversionOptions();

        if (p != null)
        {
            if (TryGet<string>(p, "quality", out var q)) opts.Quality = ParseEnum<ConversionOptions.DocumentQuality>(q);
            if (TryGet<string>(p, "layout", out var lo)) opts.Layout = ParseEnum<ConversionOptions.LayoutPreservation>(lo);
            if (TryGet<string>(p, "fonts", out var fo)) opts.Fonts = ParseEnum<ConversionOptions.FontHandling>(fo);
            if (TryGet<bool>(p, "preserveHyperlinks", out var ph)) opts.PreserveHyperlinks = ph;
            if (TryGet<bool>(p, "optimizeImages", out var oi)) opts.OptimizeImages = oi;
            // preserveMetadata is a shortcut for Preserve or Strip; a metadata enum name read on
            // the next line takes precedence.
            if (TryGet<bool>(p, "preserveMetadata", out var pm)) opts.Metadata = pm ? ConversionOptions.MetadataHandling.Preserve : ConversionOptions.MetadataHandling.Strip;
            if (TryGet<string>(p, "metadata", out var metadata)) opts.Metadata = ParseEnum<ConversionOptions.MetadataHandling>(metadata);
            if (TryGet<string>(p, "compression", out var comp)) opts.Compression = ParseEnum<ConversionOptions.CompressionLevel>(comp);
            if (TryGet<int>(p, "compressionLevel", out var cl)) { opts.UseCustomCompression = true; opts.CompressionLevelCustom = cl; }

            // Advanced OCR
            if (TryGet<bool>(p, "ocrEnabled", out var oe)) opts.OcrEnabled = oe;
            if (TryGet<bool>(p, "useOCR", out var oe2)) opts.UseOCR = oe2;
            if (TryGet<string>(p, "ocrLanguageSettings", out var ols)) opts.OcrLanguageSettings = ParseEnum<ConversionOptions.OcrLanguage>(ols);
            if (TryGet<string>(p, "ocrAccuracyLevel", out var oal)) opts.OcrAccuracyLevel = ParseEnum<ConversionOptions.OcrAccuracy>(oal);
            if (TryGet<string>(p, "ocrOutput", out var oout)) opts.OcrOutput = ParseEnum<ConversionOptions.OcrOutputFormat>(oout);
            if (TryGet<int>(p, "ocrConfidenceThreshold", out var oct)) opts.OcrConfidenceThreshold = oct;
            if (TryGet<bool>(p, "ocrPreprocessImage", out var opi)) opts.OcrPreprocessImage = opi;
            if (TryGet<string>(p, "ocrLanguage", out var olang)) opts.OCRLanguage = olang;
            if (TryGet<string>(p, "splitDocument", out var sd)) opts.SplitDocument = ParseEnum<ConversionOptions.SplitType>(sd);
            if (TryGet<int>(p, "pagesPerDocument", out var ppd)) opts.PagesPerDocument = ppd;
            if (TryGet<string>(p, "pdfStandard", out var ps)) opts.PdfStandard = ParseEnum<ConversionOptions.PdfCompliance>(ps);
            if (TryGet<bool>(p, "pdfLinearize", out var pl)) opts.PdfLinearize = pl;
            if (TryGet<bool>(p, "enablePdfBookmarks", out var epb)) opts.EnablePdfBookmarks = epb;
            if (TryGet<bool>(p, "optimizeForWeb", out var ofw)) opts.OptimizeForWeb = ofw;
            if (TryGet<bool>(p, "flattenPdfLayers", out var fpl)) opts.FlattenPdfLayers = fpl;
            if (TryGet<bool>(p, "generateTaggedPdf", out var gtp)) opts.GenerateTaggedPdf = gtp;
            if (TryGet<bool>(p, "detectPdfTables", out var dpt)) opts.DetectPdfTables = dpt;
            if (TryGet<bool>(p, "usePdfTextBlocks", out var upb)) opts.UsePdfTextBlocks = upb;
            if (TryGet<string>(p, "documentColorSpace", out var dcs)) opts.DocumentColorSpace = ParseEnum<ConversionOptions.ColorSpace>(dcs);
            if (TryGet<string>(p, "imageDpi", out var idpi)) opts.ImageDpi = ParseEnum<ConversionOptions.ImageResolution>(idpi);
            if (TryGet<int>(p, "customImageDpi", out var cidpi)) opts.CustomImageDpi = cidpi;
            if (TryGet<int>(p, "imageQuality", out var iq)) opts.ImageQuality = iq;
            if (TryGet<bool>(p, "convertImagesToGrayscale", out var citg)) opts.ConvertImagesToGrayscale = citg;
            if (TryGet<string>(p, "tableHandling", out var th)) opts.TableHandling = ParseEnum<ConversionOptions.TableExtractionMode>(th);
            if (TryGet<string>(p, "documentTextDirection", out var tdir)) opts.DocumentTextDirection = ParseEnum<ConversionOptions.TextDirection>(tdir);
            if (TryGet<bool>(p, "preserveWhitespace", out var pws)) opts.PreserveWhitespace = pws;
            if (TryGet<string>(p, "columnLayout", out var cl2)) opts.ColumnLayout = ParseEnum<ConversionOptions.ColumnDetection>(cl2);
            if (TryGet<int>(p, "customColumnCount", out var ccc)) opts.CustomColumnCount = ccc;
            if (TryGet<string>(p, "pageRange", out var pr)) opts.PageRange = ParseEnum<ConversionOptions.PageRangeMode>(pr);
            if (TryGet<int>(p, "pageRangeStart", out var prs)) opts.PageRangeStart = prs;
            if (TryGet<int>(p, "pageRangeEnd", out var pre)) opts.PageRangeEnd = pre;
            if (TryGet<string>(p, "sourceEncoding", out var senc)) opts.SourceEncoding = senc;
            if (TryGet<string>(p, "targetEncoding", out var tenc)) opts.TargetEncoding = tenc;
            if (TryGet<bool>(p, "wordPreserveFormatting", out var wpf)) opts.WordPreserveFormatting = wpf;
            if (TryGet<bool>(p, "excelPreserveFormulas", out var epf)) opts.ExcelPreserveFormulas = epf;
            if (TryGet<bool>(p, "processAllSheets", out var pas)) opts.ProcessAllSheets = pas;
            if (TryGet<bool>(p, "convertExcelChartsToImages", out var ece)) opts.ConvertExcelChartsToImages = ece;
            if (TryGet<bool>(p, "powerPointPreserveAnimations", out var ppa)) opts.PowerPointPreserveAnimations = ppa;
            if (TryGet<bool>(p, "inlineHtmlCss", out var ihc)) opts.InlineHtmlCss = ihc;
            if (TryGet<bool>(p, "preserveHtmlStructure", out var phs)) opts.PreserveHtmlStructure = phs;
            if (TryGet<bool>(p, "convertHtmlToResponsive", out var chtr)) opts.ConvertHtmlToResponsive = chtr;
            if (TryGet<bool>(p, "extractPdfFormFields", out var epff)) opts.ExtractPdfFormFields = epff;
            if (TryGet<bool>(p, "extractPdfAnnotations", out var epa)) opts.ExtractPdfAnnotations = epa;
            if (TryGet<bool>(p, "extractImagesToFolder", out var eitf)) opts.ExtractImagesToFolder = eitf;
            if (TryGet<string>(p, "imageExtractionPath", out var iep)) opts.ImageExtractionPath = iep;
            if (TryGet<string>(p, "accessibilityLevel", out var al)) opts.AccessibilityLevel = ParseEnum<ConversionOptions.AccessibilityStandard>(al);
            if (TryGet<string>(p, "documentLanguage", out var dl)) opts.DocumentLanguage = dl;
            if (TryGet<bool>(p, "autoDetectCdaStylesheet", out var acd)) opts.AutoDetectCdaStylesheet = acd;
            if (TryGet<string>(p, "preferredCdaStylesheetId", out var pcd)) opts.PreferredCdaStylesheetId = pcd;
            if (TryGet<string>(p, "customCdaStylesheetPath", out var ccs)) opts.CustomCdaStylesheetPath = ccs;
            if (TryGet<bool>(p, "forcePdfAForCda", out var fpac)) opts.ForcePdfAForCda = fpac;
        }

        var mappedParameters = CreateCategoryParameterMap("document", p);
        // Document options also exclude naming, duplicate handling, subfolder, threading and
        // overwrite properties, so parameters cannot set them.
        BindOptionProperties(opts, mappedParameters,
            nameof(ConversionOptions.ReplaceOriginal),
            nameof(ConversionOptions.UseCustomSaveDirectory),
            nameof(ConversionOptions.CustomSaveDirectory),
            nameof(ConversionOptions.OverwriteExisting),
            nameof(ConversionOptions.CustomMetadata),
            nameof(ConversionOptions.OCREngine),
            nameof(ConversionOptions.FileNaming),
            nameof(ConversionOptions.NamingPrefix),
            nameof(ConversionOptions.NamingSuffix),
            nameof(ConversionOptions.CustomNamingPattern),
            nameof(ConversionOptions.DuplicateFiles),
            nameof(ConversionOptions.CreateSubfolders),
            nameof(ConversionOptions.SubfolderPattern),
            nameof(ConversionOptions.MaxThreads),
            nameof(ConversionOptions.ShowProgressDetails));

        if (HasParameter(mappedParameters, nameof(ConversionOptions.CompressionLevelCustom)))
        {
            opts.UseCustomCompression = true;
        }
        // Any password key turns on PasswordProtected, and any security-related key, the passwords
        // included, turns on SecurityEnabled.
        if (HasParameter(mappedParameters, nameof(ConversionOptions.UserPassword), nameof(ConversionOptions.OwnerPassword)))
        {
            opts.PasswordProtected = true;
        }
        if (HasParameter(mappedParameters,
            nameof(ConversionOptions.PasswordProtected),
            nameof(ConversionOptions.UserPassword),
            nameof(ConversionOptions.OwnerPassword),
            nameof(ConversionOptions.Encryption),
            nameof(ConversionOptions.Permissions),
            nameof(ConversionOptions.AllowPrinting),
            nameof(ConversionOptions.AllowCopying),
            nameof(ConversionOptions.AllowModifying),
            nameof(ConversionOptions.AllowAnnotations)))
        {
            opts.SecurityEnabled = true;
        }

        // Only a notice: a missing LibreOffice extraction does not stop the run here.
        if (!ToolExtractionService.IsExtracted(ToolExtractionService.BundledTool.LibreOffice))
        {
            ToastNotificationHelper.ShowInfo(T("Setting up Document module..."));
        }

        if (useRetry)
        {
            var retryResult = await ConversionRetryOrchestrator.ConvertDocumentWithRetryAsync(input, output, opts, progress, ct);
            return CliOperationOutcome.FromRetry(retryResult);
        }

        var (ok, err) = await DocumentProcessor.ConvertDocumentAsync(input, output, opts, progress, ct);
        return ok
            ? CliOperationOutcome.SuccessWithoutRetry()
            : CliOperationOutcome.Fail(err, CliExitCode.ConversionFailed);
    }

    private static async Task<CliOperationOutcome> RunEBookAsync(string input, string output, Dictionary<string, object>? p, IProgress<double>? progress, CancellationToken ct, bool useRetry)
    {
        var opts = new EBookConversionOptions();

        if (p != null)
        {
            if (TryGet<string>(p, "quality", out var q)) opts.Quality = ParseEnum<EBookConversionOptions.QualityLevel>(q);
            if (TryGet<string>(p, "layout", out var lo)) opts.Layout = ParseEnum<EBookConversionOptions.LayoutStyle>(lo);
            if (TryGet<string>(p, "fonts", out var f)) opts.Fonts = ParseEnum<EBookConversionOptions.FontHandling>(f);
            if (TryGet<string>(p, "justification", out var jt)) opts.Justification = ParseEnum<EBookConversionOptions.TextJustification>(jt);
            if (TryGet<string>(p, "inputProfile", out var ip)) opts.DeviceInputProfile = ParseEnum<EBookConversionOptions.InputProfile>(ip);
            if (TryGet<string>(p, "outputProfile", out var op)) opts.DeviceOutputProfile = ParseEnum<EBookConversionOptions.OutputProfile>(op);
            if (TryGet<bool>(p, "preserveHyperlinks", out var ph)) opts.PreserveHyperlinks = ph;
            if (TryGet<bool>(p, "optimizeImages", out var oi)) opts.OptimizeImages = oi;
            if (TryGet<bool>(p, "embedFonts", out var ef)) opts.EmbedFonts = ef;
            if (TryGet<bool>(p, "addTOC", out var toc)) opts.AddTOC = toc;
            if (TryGet<bool>(p, "includeMeta", out var im)) opts.IncludeMeta = im;
            if (TryGet<bool>(p, "smartPunctuation", out var sp)) opts.SmartPunctuation = sp;
            if (TryGet<int>(p, "baseFontSize", out var bfs)) opts.BaseFontSize = bfs;
            if (TryGet<int>(p, "lineHeight", out var lh)) opts.LineHeight = lh;
            if (TryGet<int>(p, "marginLeft", out var ml)) opts.MarginLeft = ml;
            if (TryGet<int>(p, "marginRight", out var mr)) opts.MarginRight = mr;
            if (TryGet<int>(p, "marginTop", out var mt)) opts.MarginTop = mt;
            if (TryGet<int>(p, "marginBottom", out var mb)) opts.MarginBottom = mb;
            if (TryGet<bool>(p, "enableHeuristics", out var eh)) opts.EnableHeuristics = eh;
            if (TryGet<bool>(p, "disableFontRescaling", out var dfr)) opts.DisableFontRescaling = dfr;
            if (TryGet<string>(p, "epubVersion", out var ev)) opts.EpubVersion = ParseEnum<EBookConversionOptions.EPUBVersion>(ev);
            if (TryGet<string>(p, "pdfPageSize", out var pps)) opts.PdfPageSize = ParseEnum<EBookConversionOptions.PDFPageSize>(pps);
            if (TryGet<bool>(p, "pdfAddPageNumbers", out var papn)) opts.PdfAddPageNumbers = papn;
            if (TryGet<string>(p, "title", out var ti)) opts.Title = ti;
            if (TryGet<string>(p, "authors", out var au)) opts.Authors = au;
            if (TryGet<string>(p, "coverImagePath", out var ci)) opts.CoverImagePath = ci;
            if (TryGet<bool>(p, "useCustomCompression", out var ucc)) opts.UseCustomCompression = ucc;
            if (TryGet<int>(p, "compressionLevel", out var cl)) opts.CompressionLevel = cl;

        // Pass through any extra CLI flags (keys starting with "--") as additional options.
        foreach (var kv in p)
        {
            // Keys beginning with '--' are copied verbatim into AdditionalOptions, null values as
            // empty strings; that property is excluded from binding below so these entries are
            // kept.
            if (kv.Key.StartsWith("--"))
                opts.AdditionalOptions[kv.Key] = kv.Value?.ToString() ?? "";
        }
        }

        var mappedParameters = CreateCategoryParameterMap("ebook", p);
        BindOptionProperties(opts, mappedParameters,
            nameof(EBookConversionOptions.ReplaceOriginal),
            nameof(EBookConversionOptions.CustomSaveDirectory),
            nameof(EBookConversionOptions.AdditionalOptions));

        if (HasParameter(mappedParameters, nameof(EBookConversionOptions.CompressionLevel)))
                opts.UseCustomCompression = true;
        if (!opts.OptimizeToTargetSize && opts.TargetSizeKB > 0)
            opts.OptimizeToTargetSize = true;

        // The eBook module must be present before either branch runs; a bundled archive is
        // extracted with a toast, and otherwise the run fails with MissingInputToolOrModule before
        // any conversion.
        if (!ModuleManager.IsModuleInstalled(ModuleManager.ModuleType.EbookConverter))
        {
            if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.EbookConverter))
            {
                ToastNotificationHelper.ShowInfo(T("Setting up eBook module..."));
                if (!await HeadlessModuleExtractor.TryExtractBundledModuleAsync(ModuleManager.ModuleType.EbookConverter, ct))
                {
                    return CliOperationOutcome.Fail(T("eBook module could not be installed. Please open Selmelia and try again."), CliExitCode.MissingInputToolOrModule);
                }
            }
            else
            {
                return CliOperationOutcome.Fail(T("eBook module is not installed. Install it from Settings > Modules in the app."), CliExitCode.MissingInputToolOrModule);
            }
        }

        if (useRetry)
        {
            // The retry orchestrator takes converter arguments built up front from the dotless
            // extensions, e.g. 'epub' and 'mobi', instead of the options object.
            var inputExtension = Path.GetExtension(input)?.TrimStart('.') ?? string.Empty;
            var outputExtension = Path.GetExtension(output)?.TrimStart('.') ?? string.Empty;
            var args = EBookConverter.BuildCalibreArgs(inputExtension, outputExtension, opts);
            var retryResult = await ConversionRetryOrchestrator.ConvertEBookWithRetryAsync(input, output, args, ct, progress);
            return CliOperationOutcome.FromRetry(retryResult);
        }

        var (ok, err) = await EBookConverter.ConvertAsync(input, output, opts, ct, progress);
        return ok
            ? CliOperationOutcome.SuccessWithoutRetry()
            : CliOperationOutcome.Fail(err, CliExitCode.ConversionFailed);
    }

    private static async Task<CliOperationOutcome> RunArchiveAsync(string input, string output, string? outputFormat, Dictionary<string, object>? p,
        IProgress<double>? progress, CancellationToken ct)
    {
        // The archive type comes from outputFormat without its dot, else the output's extension,
        // else zip; Path.GetExtension returns only the last part, so an output 'x.tar.gz' alone
        // yields 'gz'.
        var outputArchiveType = (outputFormat?.TrimStart('.') ?? Path.GetExtension(output)?.TrimStart('.')) ?? "zip";

        var opts = new ArchiveConversionOptions();

        if (p != null)
        {
            // Compression level can be named or numeric in the CLI surface.
            if (TryGet<string>(p, "compressionLevel", out var q))
            {
                // Numbers, including JSON integers turned into text by TryGet, become a custom
                // level, e.g. 9 or '9'; other text is matched against the named levels.
                if (int.TryParse(q, out var cl))
                {
                    opts.UseCustomCompression = true;
                    opts.CompressionLevelCustom = cl;
                }
                else
                {
                    opts.Compression = ParseEnum<ArchiveConversionOptions.CompressionLevel>(q);
                }
            }
            // compression is read after compressionLevel, so a named level here replaces one
            // picked from a non-numeric compressionLevel.
            if (TryGet<string>(p, "compression", out var q2)) opts.Compression = ParseEnum<ArchiveConversionOptions.CompressionLevel>(q2);
            if (TryGet<string>(p, "method", out var m)) opts.Method = ParseEnum<ArchiveConversionOptions.CompressionMethod>(m);
            if (TryGet<bool>(p, "solidCompression", out var sc)) opts.SolidCompression = sc;
            if (TryGet<int>(p, "threadCount", out var tc)) opts.ThreadCount = tc;
            if (TryGet<bool>(p, "compressFilesIndividually", out var fi)) opts.CompressFilesIndividually = fi;
            // Supplying a password enables encryption; the check after binding does the same for a
            // Password bound by name.
            if (TryGet<string>(p, "password", out var pw)) { opts.UseEncryption = true; opts.Password = pw; }
            if (TryGet<bool>(p, "strongEncryption", out var se)) opts.StrongEncryption = se;
            if (TryGet<bool>(p, "splitArchive", out var spo)) opts.SplitArchive = spo;
            if (TryGet<long>(p, "splitSize", out var sp)) opts.SplitSize = sp;
            if (TryGet<bool>(p, "preserveFolderStructure", out var pfs)) opts.PreserveFolderStructure = pfs;
            if (TryGet<bool>(p, "preserveAttributes", out var pa)) opts.PreserveAttributes = pa;
            if (TryGet<bool>(p, "useUtf8Encoding", out var uu)) opts.UseUtf8Encoding = uu;
            if (TryGet<bool>(p, "useZip64", out var uz)) opts.UseZip64 = uz;
            if (TryGet<bool>(p, "includeHiddenFiles", out var ih)) opts.IncludeHiddenFiles = ih;
        }

        var mappedParameters = CreateCategoryParameterMap("archive", p);
        // File bookkeeping properties such as names, sizes and IsProcessed are excluded together
        // with the save-location ones.
        BindOptionProperties(opts, mappedParameters,
            nameof(ArchiveConversionOptions.FileName),
            nameof(ArchiveConversionOptions.FilePath),
            nameof(ArchiveConversionOptions.FileExtension),
            nameof(ArchiveConversionOptions.FileSize),
            nameof(ArchiveConversionOptions.OriginalSize),
            nameof(ArchiveConversionOptions.NewSize),
            nameof(ArchiveConversionOptions.IsProcessed),
            nameof(ArchiveConversionOptions.ReplaceOriginal),
            nameof(ArchiveConversionOptions.CustomSaveDirectory));

        if (HasParameter(mappedParameters, nameof(ArchiveConversionOptions.CompressionLevelCustom)))
        {
            opts.UseCustomCompression = true;
        }
        if (!opts.UseEncryption && !string.IsNullOrWhiteSpace(opts.Password))
        {
            opts.UseEncryption = true;
        }
        if (!opts.OptimizeToTargetSize && opts.TargetSizeKB > 0)
            opts.OptimizeToTargetSize = true;

        // This builder has no direct-processor branch, so the orchestrator runs regardless of the
        // caller's retry setting.
        var retryResult = await ConversionRetryOrchestrator.ConvertArchiveWithRetryAsync(input, output, outputArchiveType, opts, progress, ct);
        return CliOperationOutcome.FromRetry(retryResult);
    }

    private static async Task<CliOperationOutcome> RunFontAsync(string input, string output, string? outputFormat, Dictionary<string, object>? p,
        IProgress<double>? progress, CancellationToken ct, bool useRetry)
    {
        // TargetFormat comes from outputFormat, else the output extension, else woff2, and is
        // excluded from binding so no parameter can change it.
        var opts = new FontConversionOptions
        {
            TargetFormat = (outputFormat?.TrimStart('.') ?? Path.GetExtension(output)?.TrimStart('.')) ?? "woff2"
        };

        if (p != null)
        {
            if (TryGet<bool>(p, "optimizeForWeb", out var ow)) opts.OptimizeForWeb = ow;
            if (TryGet<int>(p, "woff2Quality", out var wq)) opts.Woff2Quality = wq;
            if (TryGet<bool>(p, "enableVerboseLogging", out var vl)) opts.EnableVerboseLogging = vl;
            if (TryGet<bool>(p, "emitJsonLog", out var ejl)) opts.EmitJsonLog = ejl;
            if (TryGet<bool>(p, "minifyJsonLog", out var mjl)) opts.MinifyJsonLog = mjl;
            if (TryGet<int>(p, "threadCount", out var tc)) opts.ThreadCount = tc;
            if (TryGet<bool>(p, "recursiveScan", out var rs)) opts.RecursiveScan = rs;
        }

        var mappedParameters = CreateCategoryParameterMap("font", p);
        BindOptionProperties(opts, mappedParameters,
            nameof(FontConversionOptions.TargetFormat),
            nameof(FontConversionOptions.ReplaceOriginal),
            nameof(FontConversionOptions.UseCustomSaveDirectory),
            nameof(FontConversionOptions.CustomSaveDirectory));

        // Only a notice when FontTools is not yet extracted; the run continues either way.
        if (!ToolExtractionService.IsExtracted(ToolExtractionService.BundledTool.FontTools))
        {
            ToastNotificationHelper.ShowInfo(T("Setting up Font module..."));
        }

        if (useRetry)
        {
            var retryResult = await ConversionRetryOrchestrator.ConvertFontWithRetryAsync(input, output, opts, progress, ct);
            return CliOperationOutcome.FromRetry(retryResult);
        }

        // The direct processor returns a result object whose ErrorMessage becomes the outcome's
        // error.
        var r = await FontProcessor.ConvertAsync(input, output, opts, progress, ct);
        return r.Success
            ? CliOperationOutcome.SuccessWithoutRetry()
            : CliOperationOutcome.Fail(r.ErrorMessage, CliExitCode.ConversionFailed);
    }

    private static async Task<CliOperationOutcome> RunModelAsync(string input, string output, string? outputFormat, Dictionary<string, object>? p,
        IProgress<double>? progress, CancellationToken ct, bool useRetry)
    {
        // Same target-format rule as fonts, ending with glb when neither format nor extension is
        // available.
        var opts = new ModelConversionOptions
        {
            TargetFormat = (outputFormat?.TrimStart('.') ?? Path.GetExtension(output)?.TrimStart('.')) ?? "glb"
        };

        // Map CLI parameters to options
        if (p != null)
        {
            if (TryGet<bool>(p, "embedTextures", out var et)) opts.EmbedTextures = et;
            if (TryGet<bool>(p, "generateNormals", out var gn)) opts.GenerateNormals = gn;
            if (TryGet<bool>(p, "generateTangentSpace", out var gts)) opts.GenerateTangentSpace = gts;
            if (TryGet<bool>(p, "triangulateMeshes", out var tm)) opts.TriangulateMeshes = tm;
            if (TryGet<bool>(p, "weldVertices", out var wv)) opts.WeldVertices = wv;
            if (TryGet<bool>(p, "cleanInvalidData", out var cid)) opts.CleanInvalidData = cid;
            if (TryGet<bool>(p, "centerScene", out var cs)) opts.CenterScene = cs;
            if (TryGet<bool>(p, "flipUVs", out var fu)) opts.FlipUVs = fu;
            if (TryGet<bool>(p, "flipWindingOrder", out var fwo)) opts.FlipWindingOrder = fwo;
            if (TryGet<bool>(p, "optimizeMeshes", out var om)) opts.OptimizeMeshes = om;
            if (TryGet<bool>(p, "removeEmptyNodes", out var ren)) opts.RemoveEmptyNodes = ren;
            if (TryGet<bool>(p, "convertToLeftHanded", out var clh)) opts.ConvertToLeftHanded = clh;
            // scaleMultiplier goes through TryGet<float>, which converts with Convert.ToSingle.
            if (TryGet<float>(p, "scaleMultiplier", out var sr)) opts.ScaleMultiplier = sr;
        }

        var mappedParameters = CreateCategoryParameterMap("model", p);
        BindOptionProperties(opts, mappedParameters,
            nameof(ModelConversionOptions.TargetFormat),
            nameof(ModelConversionOptions.ReplaceOriginal),
            nameof(ModelConversionOptions.UseCustomSaveDirectory),
            nameof(ModelConversionOptions.CustomSaveDirectory));

        if (useRetry)
        {
            var retryResult = await ConversionRetryOrchestrator.ConvertModelWithRetryAsync(input, output, opts, progress, ct);
            return CliOperationOutcome.FromRetry(retryResult);
        }

        var r = await ModelConverter.ConvertAsync(input, output, opts, progress, ct);
        return r.Success
            ? CliOperationOutcome.SuccessWithoutRetry()
            : CliOperationOutcome.Fail(r.ErrorMessage, CliExitCode.ConversionFailed);
    }

    private static async Task<CliOperationOutcome> RunSubtitleAsync(string input, string output, string? outputFormat, Dictionary<string, object>? p,
        IProgress<double>? progress, CancellationToken ct, bool useRetry)
    {
        // Same target-format rule, ending with srt.
        var opts = new SubtitleConversionOptions
        {
            TargetFormat = (outputFormat?.TrimStart('.') ?? Path.GetExtension(output)?.TrimStart('.')) ?? "srt"
        };

        // Map CLI parameters to options
        if (p != null)
        {
            if (TryGet<bool>(p, "stripFormatting", out var sf)) opts.StripFormatting = sf;
            if (TryGet<bool>(p, "removeHearingImpairedText", out var rhi)) opts.RemoveHearingImpairedText = rhi;
            // timeShiftSeconds is read as a double, so fractional values such as -1.5 are kept.
            if (TryGet<double>(p, "timeShiftSeconds", out var ts)) opts.TimeShiftSeconds = ts;
            if (TryGet<string>(p, "outputEncoding", out var oe)) opts.OutputEncoding = oe;
            if (TryGet<bool>(p, "normalizeTimings", out var nt)) opts.NormalizeTimings = nt;
            if (TryGet<bool>(p, "mergeOverlapping", out var mo)) opts.MergeOverlapping = mo;
            if (TryGet<bool>(p, "capitalizeSentences", out var cs)) opts.CapitalizeSentences = cs;
        }

        var mappedParameters = CreateCategoryParameterMap("subtitle", p);
        BindOptionProperties(opts, mappedParameters,
            nameof(SubtitleConversionOptions.TargetFormat),
            nameof(SubtitleConversionOptions.ReplaceOriginal),
            nameof(SubtitleConversionOptions.UseCustomSaveDirectory),
            nameof(SubtitleConversionOptions.CustomSaveDirectory));

        if (useRetry)
        {
            var retryResult = await ConversionRetryOrchestrator.ConvertSubtitleWithRetryAsync(input, output, opts, progress, ct);
            return CliOperationOutcome.FromRetry(retryResult);
        }

        var r = await SubtitleProcessor.ConvertAsync(input, output, opts, progress, ct);
        return r.Success
            ? CliOperationOutcome.SuccessWithoutRetry()
            : CliOperationOutcome.Fail(r.ErrorMessage, CliExitCode.ConversionFailed);
    }

    // ─── HELPER ─────────────────────────────────────────────

    /// <summary>IProgress&lt;double&gt; that writes progress to the console in 5% steps.</summary>
    private class CliProgress : IProgress<double>
    {
        /// <summary>
        /// Starts at -1 so the first multiple of five, including 0, is printed.
        /// </summary>
        private int _lastReported = -1;
        public void Report(double value)
        {
            // Printed progress does not move backwards: a lower value is held at the last printed
            // one. Only exact multiples of 5 that differ from the last print are written, so
            // reports 3, 5, 4, 7, 12, 15 print 5 and 15 only.
            var percent = ConversionProgress.NormalizeRoundedPercent(value);
            if (percent < _lastReported)
            {
                percent = _lastReported;
            }

            if (percent != _lastReported && percent % 5 == 0)
            {
                _lastReported = percent;
                CliConsole.WriteProgress(percent);
            }
        }

        /// <summary>
        /// Ends the console progress line; ConvertAsync calls it from its finally block.
        /// </summary>
        public void Complete()
        {
            CliConsole.CompleteProgressLine();
        }
    }

    /// <summary>
    /// A builder's result, copied into CliTaskResult by ConvertAsync. Retry is null for outcomes
    /// made by Fail, has Enabled false for direct successes, and mirrors the orchestrator's report
    /// for FromRetry.
    /// </summary>
    private sealed class CliOperationOutcome
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public CliRetryInfo? Retry { get; init; }
        /// <summary>
        /// ConversionFailed is the default, so an outcome built without naming a code reads as a
        /// failure.
        /// </summary>
        public CliExitCode ExitCode { get; init; } = CliExitCode.ConversionFailed;

        public static CliOperationOutcome SuccessWithoutRetry()
        {
            return new CliOperationOutcome
            {
                Success = true,
                ExitCode = CliExitCode.Success,
                Retry = new CliRetryInfo { Enabled = false, UsedRetryFlow = false }
            };
        }

        public static CliOperationOutcome Fail(string? error, CliExitCode exitCode = CliExitCode.ConversionFailed)
        {
            return new CliOperationOutcome
            {
                Success = false,
                Error = error,
                ExitCode = exitCode,
                Retry = null
            };
        }

        /// <summary>
        /// Copies the orchestrator's diagnostic fields so the CLI can report strategies, engine,
        /// repairs and validation; enum-typed fields become strings. The exit code is only Success
        /// or ConversionFailed.
        /// </summary>
        public static CliOperationOutcome FromRetry(RetryConversionResult retryResult)
        {
            return new CliOperationOutcome
            {
                Success = retryResult.Success,
                Error = retryResult.Success ? null : BuildCompactRetryError(retryResult),
                ExitCode = retryResult.Success ? CliExitCode.Success : CliExitCode.ConversionFailed,
                Retry = new CliRetryInfo
                {
                    Enabled = true,
                    UsedRetryFlow = retryResult.UsedRetryFlow,
                    UsedFallback = retryResult.UsedFallback,
                    WasRepaired = retryResult.WasRepaired,
                    InputWasRepaired = retryResult.InputWasRepaired,
                    ToolRecovered = retryResult.ToolRecovered,
                    ValidationPassed = retryResult.ValidationPassed,
                    AttemptsTried = retryResult.AttemptsTried,
                    AttemptsTotal = retryResult.AttemptsTotal,
                    SuccessfulStrategy = retryResult.SuccessfulStrategy,
                    RecoveryRoute = retryResult.RecoveryRoute,
                    EngineUsed = retryResult.EngineUsed,
                    OutputOperation = retryResult.OutputOperation,
                    OutputValidationResult = retryResult.OutputValidationResult,
                    RequestedTargetExtension = retryResult.RequestedTargetExtension,
                    ResolvedTargetExtension = retryResult.ResolvedTargetExtension,
                    ResolvedOutputPath = retryResult.ResolvedOutputPath,
                    OutcomeKind = retryResult.OutcomeKind.ToString(),
                    FallbackReason = retryResult.FallbackReason,
                    BridgeFormat = retryResult.BridgeFormat,
                    ErrorCategory = retryResult.ErrorCategory?.ToString(),
                    ReasonCode = retryResult.ReasonCode,
                    SkippedStrategies = retryResult.SkippedStrategies,
                    RetryLog = retryResult.RetryLog
                }
            };
        }

        /// <summary>
        /// Picks one line of error text in priority order: the orchestrator's trimmed final error,
        /// then its error category, then its reason code, then a generic message.
        /// </summary>
        private static string BuildCompactRetryError(RetryConversionResult? retryResult)
        {
            if (retryResult == null)
            {
                return T("Conversion failed after retries.");
            }

            if (!string.IsNullOrWhiteSpace(retryResult.FinalError))
            {
                return retryResult.FinalError.Trim();
            }

            if (retryResult.ErrorCategory.HasValue)
            {
                return T("Conversion failed after retries. Last classified failure: {0}.", retryResult.ErrorCategory.Value);
            }

            if (!string.IsNullOrWhiteSpace(retryResult.ReasonCode))
            {
                return T("Conversion failed after retries. Reason code: {0}.", retryResult.ReasonCode);
            }

            return T("Conversion failed after retries.");
        }
    }

    /// <summary>
    /// Matches the signature of int.TryParse, double.TryParse and the other numeric parsers so they
    /// can be passed as method groups to TryConvertNumber.
    /// </summary>
    private delegate bool TryParseNumber<T>(string? value, NumberStyles styles, IFormatProvider? provider, out T result);

    /// <summary>
    /// Returns the first value whose key equals key ignoring case, as text; the linear scan makes
    /// the match case-insensitive whatever comparer p was built with.
    /// </summary>
    private static string? GetString(Dictionary<string, object>? p, string key)
    {
        if (p == null) return null;
        foreach (var kv in p)
        {
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                return kv.Value?.ToString();
        }
        return null;
    }

    /// <summary>
    /// Picks the folder for derived outputs: a non-blank outputDir wins; else a non-blank
    /// customSaveDirectory is used unless useCustomSaveDirectory is present and false. When
    /// useCustomSaveDirectory is missing or unconvertible, the custom directory still applies.
    /// </summary>
    private static string? ResolveRequestedOutputDirectory(string? outputDir, Dictionary<string, object>? parameters)
    {
        if (!string.IsNullOrWhiteSpace(outputDir))
        {
            return outputDir;
        }

        if (!TryGet<string>(parameters, "customSaveDirectory", out var customSaveDirectory) ||
            string.IsNullOrWhiteSpace(customSaveDirectory))
        {
            return outputDir;
        }

        if (TryGet<bool>(parameters, "useCustomSaveDirectory", out var useCustomSaveDirectory) && !useCustomSaveDirectory)
        {
            return outputDir;
        }

        return customSaveDirectory;
    }

    /// <summary>
    /// Builds the lookup for BindOptionProperties: a copy of parameters with case-insensitive keys,
    /// where keys differing only in case collapse to the last one seen. Catalog aliases map CLI
    /// names to property names, and an alias is copied only when the property name is not already a
    /// key, so a value given under the property's own name wins.
    /// </summary>
    private static Dictionary<string, object> CreateCategoryParameterMap(string categoryKey, Dictionary<string, object>? parameters)
    {
        var mapped = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        if (parameters != null)
        {
            foreach (var pair in parameters)
            {
                mapped[pair.Key] = pair.Value;
            }
        }

        foreach (var alias in CliOptionCatalog.GetAliases(categoryKey))
        {
            if (mapped.ContainsKey(alias.Value))
            {
                continue;
            }

            if (mapped.TryGetValue(alias.Key, out var value))
            {
                mapped[alias.Value] = value;
            }
        }

        return mapped;
    }

    /// <summary>
    /// True when any non-blank name is a key; the builders use it to switch on flags whose values
    /// were bound by reflection.
    /// </summary>
    private static bool HasParameter(Dictionary<string, object>? parameters, params string[] names)
    {
        if (parameters == null || names == null)
        {
            return false;
        }

        foreach (var name in names)
        {
            if (!string.IsNullOrWhiteSpace(name) && parameters.ContainsKey(name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sets each public writable property of options whose name is a key in parameters, except
    /// excluded names. A value that does not convert to the property's type is skipped, leaving the
    /// earlier setting in place rather than failing the run.
    /// </summary>
    private static void BindOptionProperties(object options, Dictionary<string, object>? parameters, params string[] excludedProperties)
    {
        if (options == null || parameters == null)
        {
            return;
        }

        var excluded = new HashSet<string>(excludedProperties ?? [], StringComparer.OrdinalIgnoreCase);
        foreach (var property in options.GetType().GetProperties())
        {
            if (!property.CanWrite || excluded.Contains(property.Name))
            {
                continue;
            }

            if (!parameters.TryGetValue(property.Name, out var rawValue))
            {
                continue;
            }

            if (TryConvertParameterValue(rawValue, property.PropertyType, out var converted))
            {
                property.SetValue(options, converted);
            }
        }
    }

    /// <summary>
    /// Converts one parameter to a property type. Nullable types use their underlying type and JSON
    /// values are unwrapped first. Strings always succeed; bools, numbers and enums use the lenient
    /// parsers below; List&lt;T&gt; and Dictionary&lt;string,string&gt; are built from lists or
    /// delimited text; anything else falls back to Convert.ChangeType with invariant culture, and a
    /// throw there returns false.
    /// </summary>
    private static bool TryConvertParameterValue(object? raw, Type targetType, out object? converted)
    {
        converted = null;
        if (raw == null)
        {
            return false;
        }

        var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        var unwrapped = UnwrapJsonValue(raw);

        if (underlyingType == typeof(string))
        {
            converted = unwrapped?.ToString();
            return true;
        }

        if (underlyingType == typeof(bool))
        {
            if (TryParseBoolean(unwrapped, out var boolValue))
            {
                converted = boolValue;
                return true;
            }
            return false;
        }

        if (underlyingType == typeof(int))
        {
            return TryConvertNumber<int>(unwrapped, NumberStyles.Integer, int.TryParse, out converted);
        }

        if (underlyingType == typeof(long))
        {
            return TryConvertNumber<long>(unwrapped, NumberStyles.Integer, long.TryParse, out converted);
        }

        if (underlyingType == typeof(float))
        {
            return TryConvertNumber<float>(unwrapped, NumberStyles.Float | NumberStyles.AllowThousands, float.TryParse, out converted);
        }

        if (underlyingType == typeof(double))
        {
            return TryConvertNumber<double>(unwrapped, NumberStyles.Float | NumberStyles.AllowThousands, double.TryParse, out converted);
        }

        if (underlyingType == typeof(decimal))
        {
            return TryConvertNumber<decimal>(unwrapped, NumberStyles.Float | NumberStyles.AllowThousands, decimal.TryParse, out converted);
        }

        if (underlyingType.IsEnum)
        {
            if (TryParseEnumValue(underlyingType, unwrapped?.ToString(), out var enumValue))
            {
                converted = enumValue;
                return true;
            }
            return false;
        }

        if (TryConvertListValue(underlyingType, unwrapped, out var enumerableValue))
        {
            converted = enumerableValue;
            return true;
        }

        if (TryConvertDictionaryValue(underlyingType, unwrapped, out var dictionaryValue))
        {
            converted = dictionaryValue;
            return true;
        }

        try
        {
            converted = Convert.ChangeType(unwrapped, underlyingType, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts a value already of the target type, otherwise parses its text with invariant
    /// culture. JSON integers arrive as long, so an int property gets them through the text route:
    /// 5L becomes '5' and then 5. Floating types allow thousands separators, so '1,234.5' parses to
    /// 1234.5, while int and long reject them.
    /// </summary>
    private static bool TryConvertNumber<TNumber>(object? value, NumberStyles numberStyles, TryParseNumber<TNumber> parser, out object? converted)
    {
        converted = null;
        if (value == null)
        {
            return false;
        }

        if (value is TNumber numeric)
        {
            converted = numeric;
            return true;
        }

        var text = value.ToString();
        if (parser(text, numberStyles, CultureInfo.InvariantCulture, out var result))
        {
            converted = result;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only List&lt;T&gt; qualifies. A string is split on commas and semicolons, so 'a; b,c' gives
    /// three items; the string test comes first because a string is itself enumerable. Other
    /// enumerables contribute each non-null item's text. Every item must convert to T or the whole
    /// list is rejected, and an empty result returns false.
    /// </summary>
    private static bool TryConvertListValue(Type targetType, object? value, out object? converted)
    {
        converted = null;
        if (!targetType.IsGenericType || targetType.GetGenericTypeDefinition() != typeof(List<>))
        {
            return false;
        }

        var elementType = targetType.GetGenericArguments()[0];
        var enumerable = value as IEnumerable;
        var values = new List<string>();

        if (value is string text)
        {
            values.AddRange(text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        else if (enumerable != null)
        {
            foreach (var item in enumerable)
            {
                if (item != null)
                {
                    values.Add(item.ToString() ?? string.Empty);
                }
            }
        }

        if (values.Count == 0)
        {
            return false;
        }

        var list = (IList?)Activator.CreateInstance(targetType);
        if (list == null)
        {
            return false;
        }

        foreach (var item in values)
        {
            if (!TryConvertParameterValue(item, elementType, out var convertedItem))
            {
                return false;
            }

            list.Add(convertedItem);
        }

        converted = list;
        return true;
    }

    /// <summary>
    /// Only Dictionary&lt;string,string&gt; qualifies. A JSON object is copied property by
    /// property; text is read as key=value pairs split on commas or semicolons, skipping pairs with
    /// no '=' or an empty key, so 'a=1; =x; b' gives only a=1 and 'k=v=w' gives k='v=w'. Keys
    /// ignore case, later duplicates win, and an empty result returns false.
    /// </summary>
    private static bool TryConvertDictionaryValue(Type targetType, object? value, out object? converted)
    {
        converted = null;
        if (targetType != typeof(Dictionary<string, string>))
        {
            return false;
        }

        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (value is JObject jObject)
        {
            foreach (var property in jObject.Properties())
            {
                dictionary[property.Name] = property.Value?.ToString() ?? string.Empty;
            }
        }
        else
        {
            var text = value?.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            foreach (var pair in text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separatorIndex = pair.IndexOf('=');
                if (separatorIndex < 1)
                {
                    continue;
                }

                var key = pair[..separatorIndex].Trim();
                var pairValue = pair[(separatorIndex + 1)..].Trim();
                if (!string.IsNullOrWhiteSpace(key))
                {
                    dictionary[key] = pairValue;
                }
            }
        }

        if (dictionary.Count == 0)
        {
            return false;
        }

        converted = dictionary;
        return true;
    }

    /// <summary>
    /// Accepts real bools, the text bool.TryParse knows, and 1, y, yes, on or 0, n, no, off
    /// ignoring case and surrounding spaces; anything else is rejected rather than read as false.
    /// </summary>
    private static bool TryParseBoolean(object? value, out bool result)
    {
        result = false;
        if (value == null)
        {
            return false;
        }

        if (value is bool boolValue)
        {
            result = boolValue;
            return true;
        }

        var text = value.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (bool.TryParse(text, out result))
        {
            return true;
        }

        switch (text.ToLowerInvariant())
        {
            case "1":
            case "y":
            case "yes":
            case "on":
                result = true;
                return true;
            case "0":
            case "n":
            case "no":
            case "off":
                result = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Compares names after keeping only letters and digits, so 'fit-to-max', 'Fit To Max' and
    /// 'FITTOMAX' all match FitToMax. The first matching name in Enum.GetNames order is used;
    /// numeric text matches only a name made of those same characters.
    /// </summary>
    private static bool TryParseEnumValue(Type enumType, string? text, out object? converted)
    {
        converted = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalizedText = NormalizeEnumToken(text);
        foreach (var name in Enum.GetNames(enumType))
        {
            if (string.Equals(NormalizeEnumToken(name), normalizedText, StringComparison.OrdinalIgnoreCase))
            {
                converted = Enum.Parse(enumType, name, true);
                return true;
            }
        }

        return false;
    }

    private static string NormalizeEnumToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// A Newtonsoft JValue is replaced by the CLR value it wraps; other objects, including JObject
    /// and JArray, pass through unchanged.
    /// </summary>
    private static object? UnwrapJsonValue(object? value) => value is JValue jValue ? jValue.Value : value;

    /// <summary>
    /// Reads one parameter for the explicit mapping blocks. Keys match ignoring case and the first
    /// match is used; a missing key or null value returns false. System.Convert is stricter with
    /// text than TryConvertParameterValue and rounds fractions to even, so 2.5 becomes 2 and 3.5
    /// becomes 4 for int, and 'yes' is rejected for bool. Any conversion exception returns false
    /// with value at default.
    /// </summary>
    private static bool TryGet<T>(Dictionary<string, object>? p, string key, out T value)
    {
        value = default!;
        if (p == null) return false;
        object? raw = null;
        foreach (var kv in p)
        {
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                raw = kv.Value;
                break;
            }
        }

        if (raw == null)
        {
            return false;
        }

        try
        {
            // JSON scalars are unwrapped first, so Convert sees a long, double, bool or string;
            // for a string target any scalar is accepted as its text, e.g. true becomes 'True'.
            if (raw is JValue jv) raw = jv.Value;
            if (typeof(T) == typeof(string)) { value = (T)(object)raw!.ToString()!; return true; }
            if (typeof(T) == typeof(int)) { value = (T)(object)Convert.ToInt32(raw); return true; }
            if (typeof(T) == typeof(double)) { value = (T)(object)Convert.ToDouble(raw); return true; }
            if (typeof(T) == typeof(float)) { value = (T)(object)Convert.ToSingle(raw); return true; }
            if (typeof(T) == typeof(bool)) { value = (T)(object)Convert.ToBoolean(raw); return true; }
            value = (T)Convert.ChangeType(raw, typeof(T))!;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Never throws on bad text: a name that matches no member yields default(T), the value 0, so a
    /// misspelt option silently selects that member.
    /// </summary>
    private static T ParseEnum<T>(string value) where T : struct
    {
        if (TryParseEnumValue(typeof(T), value, out var enumValue) && enumValue is T typed)
        {
            return typed;
        }

        return default;
    }

    // ─── AI TOOL DISPATCH ──────────────────────────────────

    private static async Task DispatchAiToolAsync(string tool, string inputPath, string? outputFormat, string? outputDir,
        Dictionary<string, object>? p, IProgress<double>? progress, CliTaskResult result, CliResolvedOutput? resolvedOutput, CancellationToken ct)
    {
        // Hints are trimmed and lower-cased here. Module-backed tools first pass through
        // EnsureModuleReadyAsync, which may install the module and fills failure details itself;
        // video upscaling uses the same Upscaler module as image upscaling. Compress hints and
        // anything unmatched go on to DispatchAiToolLegacyAsync.
        switch (tool?.Trim().ToLowerInvariant())
        {
            case "upscale":
                if (!await EnsureModuleReadyAsync(ModuleManager.ModuleType.Upscaler, result, ct))
                {
                    return;
                }

                await RunUpscaleAsync(inputPath, p, progress, result, resolvedOutput);
                break;

            case "video-upscale":
                if (!await EnsureModuleReadyAsync(ModuleManager.ModuleType.Upscaler, result, ct))
                {
                    return;
                }

                await RunVideoUpscaleAsync(inputPath, p, progress, result, resolvedOutput, ct);
                break;

            case "rembg":
                if (!await EnsureModuleReadyAsync(ModuleManager.ModuleType.RemoveBackground, result, ct))
                {
                    return;
                }

                await RunRemoveBackgroundAsync(inputPath, p, progress, result, resolvedOutput, ct);
                break;

            case "demucs":
                if (!await EnsureModuleReadyAsync(ModuleManager.ModuleType.Demucs, result, ct))
                {
                    return;
                }

                await RunStemSplitAsync(inputPath, outputDir, p, progress, result, ct);
                break;

            case "rife":
                // RIFE is prepared first and checked afterwards; when it is still unavailable the
                // failure lists the bundled tool's state in MissingDependencies.
                await RifeProcessor.EnsureRifeAsync();
                if (!RifeProcessor.IsRifeAvailable())
                {
                    result.Success = false;
                    result.Error = T("RIFE model is not available. Ensure the RIFE model is installed.");
                    result.SuggestedExitCode = CliExitCode.MissingInputToolOrModule;
                    result.MissingDependencies = BuildBundledToolMissingDependencies("rife", "RIFE", ToolExtractionService.BundledTool.Rife);
                    return;
                }

                await RunFrameInterpolationAsync(inputPath, progress, result, resolvedOutput, ct);
                break;

            default:
                await DispatchAiToolLegacyAsync(tool!, inputPath, outputFormat, outputDir, p, progress, result, resolvedOutput, ct);
                break;
        }
    }

    /// <summary>
    /// Returns true at once when the module is installed. Otherwise it runs an install and requires
    /// both a reported success and a positive recheck. On failure it fills result with
    /// MissingInputToolOrModule, a dependency entry and a message: the installer's own error if
    /// any, else text chosen by the module's availability.
    /// </summary>
    private static async Task<bool> EnsureModuleReadyAsync(ModuleManager.ModuleType module, CliTaskResult result, CancellationToken cancellationToken)
    {
        if (ModuleManager.IsModuleInstalled(module))
        {
            return true;
        }

        var installResult = await ModuleInstallService.InstallAsync(module, null, cancellationToken);
        if (installResult.Success && ModuleManager.IsModuleInstalled(module))
        {
            return true;
        }

        var availability = ModuleInstallService.GetAvailability(module);
        result.Success = false;
        result.SuggestedExitCode = CliExitCode.MissingInputToolOrModule;
        result.MissingDependencies = BuildModuleMissingDependencies(module, availability);
        result.Error = !string.IsNullOrWhiteSpace(installResult.ErrorMessage)
            ? installResult.ErrorMessage
            : availability switch
            {
                ModuleAvailabilityState.Bundled => T("{0} is bundled but is not ready yet.", ModuleManager.GetModuleName(module)),
                ModuleAvailabilityState.Downloadable => T("{0} module could not be installed automatically for this operation.", ModuleManager.GetModuleName(module)),
                _ => T("{0} module is not installed.", ModuleManager.GetModuleName(module)),
            };

        return false;
    }

    /// <summary>
    /// Defaults to 2x, unlike image upscaling's 4x; only 2 or 4 from the scale key replace it. The
    /// service reports (percent, message) pairs, which are adapted to the double-only reporter by
    /// dropping the message.
    /// </summary>
    private static async Task RunVideoUpscaleAsync(
        string input, Dictionary<string, object>? p, IProgress<double>? progress,
        CliTaskResult result, CliResolvedOutput? resolvedOutput, CancellationToken ct)
    {
        var outputPath = resolvedOutput?.FinalOutput
            ?? throw new ArgumentException(T("Output format or output path must be specified."));
        result.Output = Path.GetFullPath(outputPath);

        var model = GetString(p, "model");
        var scale = 2;
        if (TryGet<int>(p, "scale", out var s) && (s == 2 || s == 4))
            scale = s;

        var upscaleProgress = new Progress<(double Percent, string Message)>(update =>
            progress?.Report(update.Percent));

        var outcome = await VideoUpscaleService.UpscaleAsync(
            input,
            outputPath,
            scale,
            model,
            upscaleProgress,
            ct);

        result.Success = outcome.Success;
        if (!outcome.Success)
        {
            result.Error = outcome.ErrorMessage ?? T("Video upscaling failed.");
            result.SuggestedExitCode = CliExitCode.ConversionFailed;
            return;
        }

        if (File.Exists(outputPath))
            result.OutputSizeBytes = new FileInfo(outputPath).Length;
    }

    /// <summary>
    /// Describes one module for MissingDependencies in plain strings: availability becomes ready,
    /// bundled, downloadable or missing, and Action is auto_prepare_on_use for bundled and
    /// auto_install_on_use for downloadable modules, null otherwise.
    /// </summary>
    private static List<CliDependencyAvailability> BuildModuleMissingDependencies(ModuleManager.ModuleType module, ModuleAvailabilityState availability)
    {
        return
        [
            new CliDependencyAvailability
            {
                Id = ModuleManager.GetModuleId(module),
                Name = ModuleManager.GetModuleName(module),
                Type = "module",
                Ready = ModuleManager.IsModuleInstalled(module),
                Availability = availability switch
                {
                    ModuleAvailabilityState.Ready => "ready",
                    ModuleAvailabilityState.Bundled => "bundled",
                    ModuleAvailabilityState.Downloadable => "downloadable",
                    _ => "missing",
                },
                Action = availability switch
                {
                    ModuleAvailabilityState.Bundled => "auto_prepare_on_use",
                    ModuleAvailabilityState.Downloadable => "auto_install_on_use",
                    _ => null,
                },
                Path = ModuleManager.GetModuleInstallPath(module),
            },
        ];
    }

    /// <summary>
    /// Same shape for a bundled tool: ready when extracted, else bundled when its archive exists,
    /// else missing. Path is filled only for an extracted tool, and Action is null only when it is
    /// ready.
    /// </summary>
    private static List<CliDependencyAvailability> BuildBundledToolMissingDependencies(string id, string name, ToolExtractionService.BundledTool tool)
    {
        var ready = ToolExtractionService.IsExtracted(tool);
        var hasArchive = ToolExtractionService.HasBundledArchive(tool);
        return
        [
            new CliDependencyAvailability
            {
                Id = id,
                Name = name,
                Type = "tool",
                Ready = ready,
                Availability = ready ? "ready" : hasArchive ? "bundled" : "missing",
                Action = ready ? null : "auto_prepare_on_use",
                Path = ready ? ToolExtractionService.GetExtractedDirectory(tool) : null,
            },
        ];
    }
}
