/*
 * Upscales a video or animated image by 2x or 4x and reports the outcome as a VideoUpscaleResult
 * instead of throwing, except on cancellation. The public entry validates the inputs and makes
 * sure the upscaler module is extracted; FFmpeg is extracted only for video input. It then
 * resolves the model name and either borrows a caller's inference session or creates and disposes
 * its own. Animated images kept in the same format go straight to UpscalerUtility.UpscaleImage.
 * Videos are split into numbered BMP frames in a per-call temp folder, upscaled one frame at a
 * time with the same session, and reassembled at the source frame rate. External tools run through
 * RunCaptureAsync, which kills the process tree on cancellation and throws on a nonzero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Selmelia.Modules;

namespace Selmelia.Utilities;

/// <summary>
/// Outcome of one upscale call; OutputPath echoes the requested path even on failure, and
/// ErrorMessage is null only on success.
/// </summary>
internal sealed class VideoUpscaleResult
{
    public bool Success { get; init; }
    public string OutputPath { get; init; }
    public string ErrorMessage { get; init; }
}

internal static class VideoUpscaleService
{
    /// <summary>
    /// Passes a null session, so each call through this overload creates its own session and
    /// disposes it before returning.
    /// </summary>
    public static Task<VideoUpscaleResult> UpscaleAsync(
        string inputPath,
        string outputPath,
        int scaleFactor,
        string upscaleModel,
        IProgress<(double percent, string status)> progress,
        CancellationToken cancellationToken)
    {
        return UpscaleAsync(inputPath, outputPath, scaleFactor, upscaleModel, progress, cancellationToken, null);
    }

    /// <summary>
    /// A non-null sharedUpscaleSession is used for every frame and is never disposed here, so the
    /// caller keeps ownership and may reuse it across calls.
    /// </summary>
    internal static async Task<VideoUpscaleResult> UpscaleAsync(
        string inputPath,
        string outputPath,
        int scaleFactor,
        string upscaleModel,
        IProgress<(double percent, string status)> progress,
        CancellationToken cancellationToken,
        InferenceSession sharedUpscaleSession)
    {
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
        {
            return new VideoUpscaleResult
            {
                Success = false,
                OutputPath = outputPath,
                ErrorMessage = $"Input file not found: {inputPath}"
            };
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return new VideoUpscaleResult
            {
                Success = false,
                OutputPath = outputPath,
                ErrorMessage = "An output path is required for video upscaling."
            };
        }

        // Any factor other than 2 or 4 is rejected before tools or models are touched, so no
        // extraction work is wasted.
        if (scaleFactor != 2 && scaleFactor != 4)
        {
            return new VideoUpscaleResult
            {
                Success = false,
                OutputPath = outputPath,
                ErrorMessage = "Video upscaling only supports 2x or 4x."
            };
        }

        try
        {
            // Computed first because the animated-image path never calls FFmpeg, so the FFmpeg
            // extraction below is skipped for it.
            var isAnimatedImageInput = IsAnimatedImageUpscaleInput(inputPath, outputPath);

            if (!isAnimatedImageInput)
            {
                await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.FFmpeg, cancellationToken, null);
            }

            // Extract the bundled upscaler module if it is not installed yet.
            if (!UpscalerUtility.IsUpscalerInstalled() &&
                HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.Upscaler))
            {
                await HeadlessModuleExtractor.TryExtractBundledModuleAsync(ModuleManager.ModuleType.Upscaler, cancellationToken);
            }

            if (!UpscalerUtility.IsUpscalerInstalled())
            {
                return new VideoUpscaleResult
                {
                    Success = false,
                    OutputPath = outputPath,
                    ErrorMessage = "Upscaler module is not installed."
                };
            }

            // Example: upscaleModel "  Fast  " becomes "Fast"; a null or blank argument keeps the
            // saved model, and falls back to "Fast" when none is saved.
            var settings = UserSettings.LoadSettings() ?? new SettingsData();
            // Programmatic override takes precedence over user settings.
            settings.UpscaleModel = !string.IsNullOrWhiteSpace(upscaleModel)
                ? upscaleModel.Trim()
                : settings.UpscaleModel ?? "Fast";

            // Captured before the coalesce so the finally block disposes only a session created
            // here.
            var ownsUpscaleSession = sharedUpscaleSession == null;
            var upscaleSession = sharedUpscaleSession ?? UpscalerUtility.CreateSession(settings);
            string tempDir = null;
            try
            {
                if (isAnimatedImageInput)
                {
                    var imageProgress = new Progress<double>(percent =>
                    {
                        var bounded = Math.Clamp(percent, 0d, 100d);
                        progress?.Report((bounded / 100d, $"Upscaling... {(int)Math.Round(bounded)}%"));
                    });

                    var imageSuccess = await UpscalerUtility.UpscaleImage(
                        inputPath,
                        outputPath,
                        scaleFactor,
                        settings,
                        imageProgress,
                        upscaleSession,
                        cancellationToken);

                    return new VideoUpscaleResult
                    {
                        Success = imageSuccess,
                        OutputPath = outputPath,
                        ErrorMessage = imageSuccess ? null : "Animated image upscaling failed."
                    };
                }

                // A fresh GUID ("N" format, no hyphens) keeps concurrent calls from sharing frame
                // folders; tempDir stays null on the animated-image path, so cleanup then has
                // nothing to delete.
                tempDir = Path.Combine(Path.GetTempPath(), $"SelmeliaVideoUpscale_{Guid.NewGuid():N}");
                var success = await UpscaleVideoCoreAsync(
                    inputPath,
                    outputPath,
                    tempDir,
                    settings,
                    scaleFactor,
                    upscaleSession,
                    progress,
                    cancellationToken);

                return new VideoUpscaleResult
                {
                    Success = success,
                    OutputPath = outputPath,
                    ErrorMessage = success ? null : "Video upscaling failed."
                };
            }
            finally
            {
                if (ownsUpscaleSession)
                {
                    upscaleSession?.Dispose();
                }

                // Deletion runs in the background and is not awaited, so the result returns
                // without waiting on a large frame folder; any delete error is swallowed.
                _ = Task.Run(() =>
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(tempDir) && Directory.Exists(tempDir))
                        {
                            Directory.Delete(tempDir, true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can tell it apart from a failure; every other
            // exception becomes a failed result carrying the exception message.
            throw;
        }
        catch (Exception exception)
        {
            return new VideoUpscaleResult
            {
                Success = false,
                OutputPath = outputPath,
                ErrorMessage = exception.Message
            };
        }
    }

    /// <summary>
    /// Both extensions are lowered before comparing, so "a.GIF" to "b.gif" counts as a match; an
    /// animated-format input with a different output extension goes through the video path.
    /// </summary>
    private static bool IsAnimatedImageUpscaleInput(string inputPath, string outputPath)
    {
        var inputExtension = Path.GetExtension(inputPath)?.ToLowerInvariant();
        var outputExtension = Path.GetExtension(outputPath)?.ToLowerInvariant();
        return UpscalerUtility.IsAnimatedImageFormat(inputExtension) && inputExtension == outputExtension;
    }

    /// <summary>
    /// Throws on tool failures and returns false only when no file exists at outputPath at the end;
    /// the caller turns both into a failed result.
    /// </summary>
    private static async Task<bool> UpscaleVideoCoreAsync(
        string inputPath,
        string outputPath,
        string tempDir,
        SettingsData upscaleSettings,
        int scaleFactor,
        InferenceSession sharedUpscaleSession,
        IProgress<(double percent, string status)> progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(tempDir);
        var framesDir = Path.Combine(tempDir, "frames");
        var upscaledDir = Path.Combine(tempDir, "upscaled");
        Directory.CreateDirectory(framesDir);
        Directory.CreateDirectory(upscaledDir);

        if (!VideoProcessor.TryFindFFmpegPath(out var ffmpegPath))
        {
            throw new FileNotFoundException("FFmpeg is not ready.");
        }

        var outputExtension = Path.GetExtension(outputPath).ToLowerInvariant();
        var isGif = outputExtension == ".gif";

        progress?.Report((0.01, "Extracting..."));
        // The six-digit zero-padded pattern makes the ordinal sort below match frame order, and
        // the reassembly commands read the same pattern from the upscaled folder, so file names
        // must be kept.
        var extractArgs = $"-i \"{inputPath}\" \"{Path.Combine(framesDir, "frame_%06d.bmp")}\"";
        if (!await RunProcessAsync(ffmpegPath, extractArgs, cancellationToken))
        {
            throw new InvalidOperationException("Failed to extract frames from video.");
        }

        var frameFiles = Directory.GetFiles(framesDir, "frame_*.bmp")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (frameFiles.Length == 0)
        {
            throw new InvalidOperationException("No frames were extracted from the video.");
        }

        for (var i = 0; i < frameFiles.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var framePath = frameFiles[i];
            var upscaledPath = Path.Combine(upscaledDir, Path.GetFileName(framePath));
            var success = await UpscalerUtility.UpscaleImage(framePath, upscaledPath, scaleFactor, upscaleSettings, null, sharedUpscaleSession, cancellationToken);
            if (!success)
            {
                // A frame that fails to upscale is copied unchanged, so the numbered sequence
                // stays unbroken for the reassembly pattern.
                File.Copy(framePath, upscaledPath, true);
            }

            // Frame work spans 5% to 95% of the bar; for 10 frames, after the third frame it is
            // 0.05 + 0.3 * 0.9 = 0.32, reported as "Upscaling... 32%".
            var progressPercent = 0.05 + ((double)(i + 1) / frameFiles.Length * 0.9);
            // Reports only every third frame plus the last, which limits progress callbacks on
            // long videos.
            if ((i + 1) % 3 == 0 || i == frameFiles.Length - 1)
            {
                progress?.Report((progressPercent, $"Upscaling... {(int)Math.Round(progressPercent * 100)}%"));
            }
        }

        progress?.Report((0.95, "Reassembling..."));
        var frameRate = await GetFrameRateAsync(inputPath, cancellationToken);
        var actualOutputPath = outputPath;
        // Comparing full paths case-insensitively catches relative and differently cased forms of
        // the same file.
        var replaceOriginal = string.Equals(
            Path.GetFullPath(inputPath),
            Path.GetFullPath(outputPath),
            StringComparison.OrdinalIgnoreCase);
        if (replaceOriginal)
        {
            // FFmpeg still reads the source for audio while encoding, so an in-place job is
            // written inside the temp folder first.
            actualOutputPath = Path.Combine(tempDir, "output_temp" + Path.GetExtension(outputPath));
        }
        string reassembleArgs;

        if (isGif)
        {
            var palettePath = Path.Combine(tempDir, "palette.png");
            // The first GIF pass builds a palette from all upscaled frames; if that pass fails,
            // the GIF is encoded without paletteuse instead of failing.
            var paletteArgs = $"-framerate {frameRate} -i \"{Path.Combine(upscaledDir, "frame_%06d.bmp")}\" -vf palettegen -y \"{palettePath}\"";
            var paletteSucceeded = await RunProcessAsync(ffmpegPath, paletteArgs, cancellationToken);
            reassembleArgs = paletteSucceeded
                ? $"-framerate {frameRate} -i \"{Path.Combine(upscaledDir, "frame_%06d.bmp")}\" -i \"{palettePath}\" -lavfi paletteuse -loop 0 -y \"{actualOutputPath}\""
                : $"-framerate {frameRate} -i \"{Path.Combine(upscaledDir, "frame_%06d.bmp")}\" -loop 0 -y \"{actualOutputPath}\"";
        }
        else
        {
            // Frames supply video (0:v) and the source supplies audio copied as is; "1:a?" lets
            // sources without audio pass, and -shortest ends at the shorter stream.
            reassembleArgs = $"-framerate {frameRate} -i \"{Path.Combine(upscaledDir, "frame_%06d.bmp")}\" -i \"{inputPath}\" -map 0:v -map 1:a? -c:v libx264 -preset medium -crf 18 -pix_fmt yuv420p -c:a copy -shortest -y \"{actualOutputPath}\"";
        }

        if (!await RunProcessAsync(ffmpegPath, reassembleArgs, cancellationToken))
        {
            throw new InvalidOperationException("Failed to reassemble upscaled frames.");
        }

        // The original is deleted only after reassembly succeeded and the new file exists, then
        // the new file takes its name.
        if (replaceOriginal && File.Exists(actualOutputPath))
        {
            File.Delete(inputPath);
            File.Move(actualOutputPath, outputPath);
        }

        progress?.Report((1, "Completed"));
        return File.Exists(outputPath);
    }

    /// <summary>
    /// Tries ffprobe's r_frame_rate first, then the metadata frame rate, and finally "30".
    /// </summary>
    private static async Task<string> GetFrameRateAsync(string inputPath, CancellationToken cancellationToken)
    {
        if (VideoProcessor.TryFindFFprobePath(out var ffprobePath))
        {
            var ffprobeRate = await RunCaptureAsync(
                ffprobePath,
                $"-v error -select_streams v:0 -show_entries stream=r_frame_rate -of default=nw=1:nk=1 \"{inputPath}\"",
                cancellationToken,
                true);
            // Any non-blank result is used as is, even if it is not a fraction.
            var normalizedRate = NormalizeFrameRate(ffprobeRate?.Trim());
            if (!string.IsNullOrWhiteSpace(normalizedRate))
            {
                return normalizedRate;
            }
        }

        var metadata = await VideoProcessor.GetVideoMetadataAsync(inputPath, cancellationToken);
        if (metadata?.FrameRate > 0)
        {
            // Invariant culture keeps a dot decimal, since the value goes straight into FFmpeg's
            // -framerate argument.
            return metadata.FrameRate.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        return "30";
    }

    /// <summary>
    /// Example: "30000/1001" gives 29.97002997 and is formatted as "29.97"; "25" or a fraction with
    /// a zero or unparsable part is returned unchanged.
    /// </summary>
    private static string NormalizeFrameRate(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        if (rawValue.Contains('/'))
        {
            var parts = rawValue.Split('/');
            if (parts.Length == 2
                && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var numerator)
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var denominator)
                && denominator > 0)
            {
                return (numerator / denominator).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return rawValue;
    }

    private static async Task<bool> RunProcessAsync(string fileName, string arguments, CancellationToken cancellationToken)
    {
        var output = await RunCaptureAsync(fileName, arguments, cancellationToken, false);
        // Output here is stderr, and a nonzero exit has already thrown, so the result is false
        // only when stderr holds nothing but whitespace.
        return !string.IsNullOrWhiteSpace(output) || output == string.Empty;
    }

    /// <summary>
    /// captureStandardOutput selects stdout (used for ffprobe values) or stderr (where FFmpeg
    /// writes its log).
    /// </summary>
    private static async Task<string> RunCaptureAsync(string fileName, string arguments, CancellationToken cancellationToken, bool captureStandardOutput)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        if (!process.Start())
        {
            throw new InvalidOperationException($"Failed to start process: {fileName}");
        }
        // Registered with ExternalProcessManager under a fixed label right after it starts.
        ExternalProcessManager.Track(process, "Video upscaler external process");

        // Kills the whole process tree on cancellation; errors are ignored because the process can
        // exit between the HasExited check and Kill.
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
        });

        // Both streams are drained before waiting for exit, so a full output pipe cannot block the
        // child process while this method waits.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        // When the token is cancelled, this wait throws OperationCanceledException, which the
        // public method rethrows.
        await process.WaitForExitAsync(cancellationToken);

        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        // A nonzero exit throws with stderr as the message when it has text, so FFmpeg's own error
        // surfaces as the result's ErrorMessage.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr)
                ? $"Process failed with exit code {process.ExitCode}."
                : stderr);
        }

        return captureStandardOutput ? stdout : stderr;
    }
}
