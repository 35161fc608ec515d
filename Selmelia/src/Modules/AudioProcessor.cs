/*
 * Converts audio files by building an FFmpeg command line from AudioConversionOptions and running
 * ffmpeg as a hidden child process, with a separate path for CD audio tracks. ConvertAudioAsync
 * validates the paths, locates ffmpeg, assembles input hints, bitrate, channel, sample-rate,
 * filter and per-format codec arguments, then runs the process while parsing its stderr for
 * progress. When ffmpeg exits nonzero it tries three recovery routes in order: a Windows Media
 * Foundation decode through NAudio, a reread as headerless 16-bit PCM, and a retry under the
 * container extension that ffprobe reports. Two of these routes call ConvertAudioAsync again on a
 * temporary file. Results are (success, message) tuples, and cancellation is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Selmelia.Views;
using Selmelia.Utilities;
using NAudio.Wave;

namespace Selmelia.Modules
{
    public static class AudioProcessor
    {
        // Headerless telephony types only; TwinVQ (.vqf) and SPHERE (.sph, .nist) carry headers that
        // FFmpeg's own demuxers read.
        private static readonly string[] TelephonyExtensions = { ".dct", ".dsp" };
        private static readonly string[] TrackerExtensions = { ".mod", ".it", ".xm", ".s3m", ".mtm", ".669", ".ult", ".med" };
        /// <summary>
        /// Inputs with these extensions get the -soundfont option in GetInputFlags, but only when a
        /// SoundFont path is set and that file exists.
        /// </summary>
        private static readonly string[] MidiExtensions = { ".mid", ".midi", ".kar", ".rmi" };
        /// <summary>
        /// Inputs with these extensions get -sample_fmt s16 placed after the input in
        /// GetInputFlags.
        /// </summary>
        private static readonly string[] DsdExtensions = { ".dff", ".dsf" };
        /// <summary>
        /// Compiled once and shared by all calls; captures the HH:MM:SS.cc text from FFmpeg's
        /// "Duration:" log line for GetFileDurationAsync.
        /// </summary>
        private static readonly Regex DurationRegex = new Regex(@"Duration: (\d{2}:\d{2}:\d{2}\.\d{2})", RegexOptions.Compiled);

        /// <summary>
        /// Returns (true, message), where message is empty or a format-substitution note, or
        /// (false, reason). Bad paths and FFmpeg failures come back as tuples rather than
        /// exceptions, while cancellation during the FFmpeg wait is rethrown. Passing
        /// allowContainerAliasRetry as false turns off the ffprobe-based alias retry; the alias
        /// retry itself passes false so that an aliased copy is not aliased again.
        /// </summary>
        public static async Task<(bool success, string message)> ConvertAudioAsync(
            string inputPath,
            string outputPath,
            AudioConversionOptions? options = null,
            CancellationToken cancellationToken = default,
            IProgress<double>? progress = null,
            bool allowContainerAliasRetry = true)
        {
            // Runs before the try block, so any exception from the tool extraction reaches the
            // caller directly instead of becoming a failure tuple.
            await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.FFmpeg);
            try
            {
                if (string.IsNullOrEmpty(inputPath))
                {
                    return (false, "Input path is null or empty");
                }
                
                if (!File.Exists(inputPath))
                {
                    return (false, $"Input file not found: {inputPath}");
                }
                
                // Check if this is a CDA file (CD audio track)
                if (IsCdaFile(inputPath))
                {
                    // CDA inputs branch off before the output path is checked. ConvertCdaAsync
                    // reads the track from the disc drive instead of decoding the .cda file, and
                    // the progress reporter is not passed on.
                    return await ConvertCdaAsync(inputPath, outputPath, options, cancellationToken);
                }
                
                if (string.IsNullOrEmpty(outputPath))
                {
                    return (false, "Output path is null or empty");
                }

                // Creating the folder here keeps a missing destination folder from reaching
                // FFmpeg; a creation error such as an invalid path or denied access is returned
                // with its message.
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                {
                    try
                    {
                        Directory.CreateDirectory(outputDir);
                    }
                    catch (Exception ex)
                    {
                        return (false, $"Could not create output directory: {ex.Message}");
                    }
                }

                // Null when neither VideoProcessor nor any candidate location yields an existing
                // ffmpeg.exe; see FindFFmpegPath for the search order.
                var ffmpegPath = FindFFmpegPath();
                if (string.IsNullOrEmpty(ffmpegPath))
                {
                    return (false, "Could not find ffmpeg.exe in any of the expected locations");
                }

                // Determine input/output formats for advanced flag logic
                var inputExt = Path.GetExtension(inputPath).ToLower();
                var outputExt = Path.GetExtension(outputPath).ToLower();
                // Compared on lowercased extensions, so converting "Song.MP3" to "out.mp3" counts
                // as the same format and gets -fflags +genpts below.
                bool sameFormat = inputExt == outputExt;
                
                // Check if input is a pure audio file (not video with audio track)
                string[] pureAudioExtensions = { ".mp3", ".wav", ".aac", ".flac", ".ogg", ".wma", ".alac", ".m4a", ".opus", ".aiff", ".aif", ".aifc", ".ape", ".wv", ".amr", ".ac3", ".mka", ".dts", ".tta", ".mpc", ".ra", ".au", ".pcm", ".caf", ".vox", ".gsm", ".adpcm", ".snd", ".voc", ".spx", ".oga", ".3ga", ".cda" };
                // Extensions outside this list, such as .mp4 or .mov, are treated as possible
                // video containers and get -vn so only audio is encoded. The same flag decides how
                // GetOutputFormatArguments handles album art.
                bool isAudioFile = pureAudioExtensions.Contains(inputExt);

                // inputFlags must come before -i because they describe how the input is read.
                // Despite its name, the second value holds output options (sample format,
                // SoundFont), which are appended right after the input.
                var (inputFlags, baseFilterChain) = GetInputFlags(inputExt, options);

                string baseFlags = "";
                // -map_metadata 0 copies tags from the first input, while -1 drops the global
                // metadata. These flags are kept in baseFlags and written only just before the
                // output path, after every other option.
                if (options != null && options.PreserveMetadata)
                {
                    baseFlags += "-map_metadata 0 ";
                }
                else
                {
                    baseFlags += "-map_metadata -1 ";
                }
                // -fflags +genpts makes FFmpeg generate missing presentation timestamps. It is
                // added only when the container type does not change, for example when one .mp3 is
                // re-encoded into another .mp3.
                if (sameFormat)
                {
                    baseFlags += "-fflags +genpts ";
                }

                var arguments = new StringBuilder();
                // -y lets FFmpeg overwrite an existing output without asking. The input path is
                // quoted so that spaces survive the single argument string.
                arguments.Append($"-y {inputFlags}-i \"{inputPath}\" ");
                arguments.Append(baseFilterChain);
                
                // Drop video streams when the input is not a pure audio file
                if (!isAudioFile)
                {
                    arguments.Append("-vn ");
                }

                if (options != null)
                {
                    // Trim handling
                    if (options.TrimAudio && TryParseTimeSpan(options.TrimStart, out var startTs) && startTs.TotalSeconds >= 0)
                    {
                        // Placed after -i, -ss seeks on the output side, so FFmpeg decodes and
                        // discards audio up to the start point. Example: TrimStart "1:30" and
                        // TrimEnd "2:00" give -ss 00:01:30.000 -t 00:00:30.000. An end at or
                        // before the start adds only -ss, which keeps everything up to the end of
                        // the file.
                        arguments.Append($"-ss {FormatTimeSpan(startTs)} ");

                        if (TryParseTimeSpan(options.TrimEnd, out var endTs) && endTs > startTs)
                        {
                            var duration = endTs - startTs;
                            if (duration.TotalSeconds > 0)
                            {
                                arguments.Append($"-t {FormatTimeSpan(duration)} ");
                            }
                        }
                    }

                    // Custom compression grade (0-100): map to a reasonable bitrate range.
                    // Gracefully no-ops if UI doesn't provide a value.
                    if (options.UseCustomCompression && options.CompressionLevel > 0)
                    {
                        // Map grade to bitrate using per-codec ranges (0→worst quality, 100→best quality)
                        int targetBitrate;
                        var outputCodec = Path.GetExtension(outputPath).ToLowerInvariant();
                        // Integer arithmetic truncates each step. CompressionLevel 50 for .mp3
                        // gives 32 + 14400/100 = 176 kbps, level 1 gives 32 + 288/100 = 34, and
                        // level 100 gives 320. The extension used is the requested one, taken
                        // before any .alac, .ape or .mpc substitution.
                        switch (outputCodec)
                        {
                            case ".mp3":
                                targetBitrate = 32 + (options.CompressionLevel * 288 / 100); // 32-320 kbps
                                break;
                            case ".aac":
                            case ".m4a":
                                targetBitrate = 32 + (options.CompressionLevel * 224 / 100); // 32-256 kbps
                                break;
                            case ".ogg":
                            case ".oga":
                                targetBitrate = 48 + (options.CompressionLevel * 452 / 100); // 48-500 kbps (Vorbis VBR equiv)
                                break;
                            case ".opus":
                                targetBitrate = 24 + (options.CompressionLevel * 232 / 100); // 24-256 kbps
                                break;
                            case ".wma":
                                targetBitrate = 32 + (options.CompressionLevel * 288 / 100); // 32-320 kbps
                                break;
                            default:
                                targetBitrate = 64 + (options.CompressionLevel * 256 / 100); // 64-320 kbps fallback
                                break;
                        }
                        arguments.Append($"-b:a {targetBitrate}k ");
                    }
                    // Audio bitrate control - target size takes precedence over quality settings
                    else if (options.OptimizeToTargetSize && options.TargetSizeKB > 0)
                    {
                        // Calculate required bitrate to achieve target size
                        long targetBytes = ConvertTargetSizeToBytes(options.TargetSizeKB, options.TargetSizeUnit ?? "MB");
                        
                        // Get audio duration to calculate required bitrate
                        try
                        {
                            // Target-size mode applies only when custom compression is off, and it
                            // costs one ffprobe run. A duration of 0 means the probe failed or
                            // found nothing, and a flat 128k is used instead.
                            double durationSeconds = await GetAudioDurationAsync(ffmpegPath, inputPath, cancellationToken);
                            if (durationSeconds > 0)
                            {
                                // Use codec-specific efficiency factor
                                double efficiency = outputExt switch
                                {
                                    ".mp3" => 0.98,
                                    ".flac" => 0.97,
                                    ".m4a" or ".aac" => 0.96,
                                    ".ogg" or ".opus" => 0.97,
                                    _ => 0.97
                                };
                                long targetBytesAdjusted = (long)(targetBytes * efficiency);
                                
                                // Worked example: 5 MB over 300 s as .mp3 is 5,242,880 bytes; ×
                                // 0.98 gives 5,138,022; × 8 / 300 gives about 137,014 bit/s, which
                                // becomes 137 kbps after the division by 1000 and the 32..512
                                // clamp.
                                long calculatedBitrate = (long)((targetBytesAdjusted * 8) / durationSeconds);
                                // Clamp bitrate to reasonable range (32kbps to 512kbps)
                                long clampedBitrate = Math.Max(32, Math.Min(512, calculatedBitrate / 1000));
                                arguments.Append($"-b:a {clampedBitrate}k ");
                            }
                            else
                            {
                                // Fallback to quality setting if duration can't be determined
                                arguments.Append("-b:a 128k ");
                            }
                        }
                        catch (Exception)
                        {
                            // Fallback to quality setting if duration calculation fails
                            arguments.Append("-b:a 128k ");
                        }
                    }
                    else if (options.UseCustomBitrate)
                    {
                        // Bitrate is written as given, in kbps, with no range check.
                        arguments.Append($"-b:a {options.Bitrate}k ");
                    }
                    else switch (options.Quality)
                    {
                        // A Quality value other than these three adds no bitrate flag here.
                        case AudioConversionOptions.QualityLevel.Low:
                            arguments.Append("-b:a 96k ");
                            break;
                        case AudioConversionOptions.QualityLevel.Medium:
                            arguments.Append("-b:a 192k ");
                            break;
                        case AudioConversionOptions.QualityLevel.High:
                            arguments.Append("-b:a 320k ");
                            break;
                    }

                    // Channel configuration
                    switch (options.Channels)
                    {
                        // Other ChannelMode values, such as Original, add no -ac flag.
                        case AudioConversionOptions.ChannelMode.Mono:
                            arguments.Append("-ac 1 ");
                            break;
                        case AudioConversionOptions.ChannelMode.Stereo:
                            arguments.Append("-ac 2 ");
                            break;
                        case AudioConversionOptions.ChannelMode.FivePointOne:
                            arguments.Append("-ac 6 ");
                            break;
                    }

                    // Sample rate (-ar)
                    if (!string.IsNullOrEmpty(options.SampleRate) && options.SampleRate != "Original (No Change)" && options.SampleRate != "none")
                    {
                        // Keeps the text before the first space, so "48000 Hz" becomes -ar 48000.
                        // The two sentinel strings mean no resampling is requested.
                        string sampleRateValue = options.SampleRate.Split(' ')[0];
                        arguments.Append($"-ar {sampleRateValue} ");
                    }

                    // Advanced audio filters
                    string filterComplex = BuildFilterComplex(options);
                    // All enabled filters travel in one quoted -af chain. Its fade-out entry still
                    // holds the literal DURATION text, which is resolved further below.
                    if (!string.IsNullOrEmpty(filterComplex))
                    {
                        arguments.Append($"-af \"{filterComplex}\" ");
                    }
                }

                // Format-specific extra flags
                var formatFlags = GetOutputFormatArguments(outputPath, options, isAudioFile);
                // Codec and container flags follow the user's rate and filter options and come
                // before ExtraArgs, so ExtraArgs can still add or repeat options near the end.
                arguments.Append(formatFlags);

                // Set only by the three renames below, and returned as the message of a successful
                // conversion.
                string? formatSubstitutionWarning = null;
                
                // Format substitutions
                string outputExtLower = Path.GetExtension(outputPath).ToLower();
                // Only the output path is renamed here; the codec flags were already chosen from
                // the requested extension. For example, .ape already received -c:a flac and .mpc
                // received -c:a libvorbis -q:a 8, so each codec matches its new file name. The
                // renamed path is also what the existence check and the fallbacks receive.
                if (outputExtLower == ".alac")
                {
                    outputPath = Path.ChangeExtension(outputPath, ".m4a");
                    formatSubstitutionWarning = "ALAC audio was saved with .m4a extension (required container format).";
                }
                else if (outputExtLower == ".ape")
                {
                    outputPath = Path.ChangeExtension(outputPath, ".flac");
                    formatSubstitutionWarning = "APE format is not supported for encoding. File saved as FLAC (lossless alternative).";
                }
                else if (outputExtLower == ".mpc")
                {
                    outputPath = Path.ChangeExtension(outputPath, ".ogg");
                    formatSubstitutionWarning = "Musepack (MPC) format is not supported for encoding. File saved as OGG/Vorbis (high-quality alternative).";
                }

                // Add custom args if provided
                if (!string.IsNullOrWhiteSpace(options?.ExtraArgs))
                {
                    // Appended verbatim, so its tokens become part of the FFmpeg command line
                    // exactly as typed, just before the metadata flags and the output path.
                    arguments.Append($"{options!.ExtraArgs} ");
                }

                // Output path
                arguments.Append($"{baseFlags}\"{outputPath}\"");

                // Resolve the fade-out start placeholder from the input duration.
                if ((options?.ApplyFade ?? false) && options!.FadeOutDuration > 0)
                {
                    // BuildFilterComplex cannot know the length of the input, so it writes
                    // "st=DURATION-n". This block reads the duration and swaps in the real start
                    // time. If the duration can't be read or parsed, the arguments are left as
                    // built. Cancellation is rethrown, and any other error is ignored.
                    try
                    {
                        string durStr = await GetFileDurationAsync(ffmpegPath, inputPath, cancellationToken);
                        if (!string.IsNullOrEmpty(durStr))
                        {
                            string[] parts = durStr.Split(':');
                            if (parts.Length >= 3 &&
                                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var hh) &&
                                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var mm) &&
                                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var ss))
                            {
                                // Example: "00:03:25.40" splits into 0, 3 and 25.40, which gives
                                // 205.4 s. With FadeOutDuration 5 the fade starts at 200.4, or at
                                // 0 when the fade is longer than the file.
                                double totalDuration = (hh * 3600) + (mm * 60) + ss;
                                if (totalDuration > 0)
                                {
                                    double actualFadeStart = Math.Max(0, totalDuration - options.FadeOutDuration);
                                    string badFade = $"afade=t=out:st=DURATION-{options.FadeOutDuration}:d={options.FadeOutDuration}";
                                    string goodFade = $"afade=t=out:st={actualFadeStart.ToString(CultureInfo.InvariantCulture)}:d={options.FadeOutDuration}";
                                    string currentArgs = arguments.ToString();
                                    // The search text is rebuilt from the same FadeOutDuration
                                    // that BuildFilterComplex used, so it matches exactly while
                                    // that value is positive.
                                    if (currentArgs.Contains(badFade))
                                    {
                                        arguments = new StringBuilder(currentArgs.Replace(badFade, goodFade));
                                    }
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception) { }
                }

                // Pre-calculate total duration for progress tracking
                double totalDurationSeconds = 0;
                // This is a separate ffprobe run from the target-size one. The total stays 0 if it
                // fails, and stderr lines are then logged without progress reports.
                if (progress != null)
                {
                    try
                    {
                        totalDurationSeconds = await GetAudioDurationAsync(ffmpegPath, inputPath, cancellationToken);
                    }
                    catch (Exception) { /* Continue without progress if duration calculation fails */ }
                }

                // Start the conversion process
                using (var ffmpegProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = arguments.ToString(),
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    },
                    EnableRaisingEvents = true
                })
                {
                    // Checked before Start, so a request that is already cancelled never launches
                    // FFmpeg.
                    cancellationToken.ThrowIfCancellationRequested();

                    var errorOutputBuilder = new StringBuilder();

                    // Track progress if available
                    ffmpegProcess.ErrorDataReceived += (sender, args) =>
                    {
                        // Called once per stderr line, off the calling thread. It keeps the full
                        // log for the error classification below and derives progress from the
                        // same lines.
                        if (args.Data != null)
                        {
                            errorOutputBuilder.AppendLine(args.Data);

                            // Parse FFmpeg progress line: "time=HH:MM:SS.MS"
                            if (progress != null && totalDurationSeconds > 0)
                            {
                                // Example: "time=00:01:30.50" with a total of 180 s gives 90.5 /
                                // 180 × 100, about 50.3.
                                var match = Regex.Match(args.Data, @"time=(\d{2}):(\d{2}):(\d{2})\.(\d{2})");
                                if (match.Success)
                                {
                                    double currentHours = double.Parse(match.Groups[1].Value);
                                    double currentMinutes = double.Parse(match.Groups[2].Value);
                                    double currentSeconds = double.Parse(match.Groups[3].Value);
                                    double currentMs = double.Parse(match.Groups[4].Value);

                                    double currentTimeSeconds = currentHours * 3600 + currentMinutes * 60 + currentSeconds + currentMs / 100.0;
                                    // Capped at 99, so this method never reports completion
                                    // itself; the fallbacks report 100 on their own success.
                                    double progressPercent = Math.Min(99, (currentTimeSeconds / totalDurationSeconds) * 100);

                                    progress.Report(progressPercent);
                                }
                            }
                        }
                    };

                    ffmpegProcess.Start();
                    ExternalProcessManager.Track(ffmpegProcess, "FFmpeg audio conversion");
                    // Asynchronous line reading can only begin after Start. FFmpeg writes its log
                    // and progress lines to stderr.
                    ffmpegProcess.BeginErrorReadLine();

                    try
                    {
                        await ffmpegProcess.WaitForExitAsync(cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // On cancellation the process is killed and given up to one second to exit
                        // before the exception continues upward. Kill errors, such as the process
                        // having just exited, are ignored.
                        if (!ffmpegProcess.HasExited)
                        {
                            try { ffmpegProcess.Kill(); } catch { }
                            ffmpegProcess.WaitForExit(1000);
                        }
                        throw;
                    }

                    string errorOutput = errorOutputBuilder.ToString();

                    // On failure, three recovery routes are tried in a fixed order, and the first
                    // success is returned as it is. If none succeeds, the message is built from
                    // the original FFmpeg log, not from a fallback's log.
                    if (ffmpegProcess.ExitCode != 0)
                    {
                        // Eligible only for the extension pairs and log texts accepted by
                        // ShouldTryMediaFoundationFallback.
                        if (ShouldTryMediaFoundationFallback(inputExt, outputExtLower, errorOutput, ffmpegProcess.ExitCode))
                        {
                            var nativeFallback = await TryConvertWithMediaFoundationFallbackAsync(
                                inputPath,
                                outputPath,
                                options,
                                cancellationToken,
                                progress);
                            if (nativeFallback.success)
                            {
                                return nativeFallback;
                            }
                        }

                        // Runs after the Media Foundation attempt and rereads the input as raw
                        // 16-bit samples when its bytes look like PCM without a header.
                        if (ShouldTryHeaderlessPcmFallback(inputPath, inputExt, outputExtLower, errorOutput, ffmpegProcess.ExitCode))
                        {
                            var rawPcmFallback = await TryConvertHeaderlessPcmFallbackAsync(
                                inputPath,
                                outputPath,
                                options,
                                cancellationToken,
                                progress);
                            if (rawPcmFallback.success)
                            {
                                return rawPcmFallback;
                            }
                        }

                        // A call that is already working on an aliased copy passes
                        // allowContainerAliasRetry as false, so it does not alias again.
                        if (allowContainerAliasRetry && ShouldTryContainerAliasRetry(inputExt, errorOutput))
                        {
                            var aliasRetryResult = await TryConvertWithDetectedContainerAliasAsync(
                                inputPath,
                                outputPath,
                                options,
                                cancellationToken,
                                progress);
                            if (aliasRetryResult.success)
                            {
                                return aliasRetryResult;
                            }
                        }

                        // Conditions are checked in order and the first match wins, while an
                        // unmatched log is returned raw. Path errors get a fuller diagnosis from
                        // DiagnosePathFailure.
                        string detailedError = errorOutput;
                        if (errorOutput.Contains("No such file or directory", StringComparison.OrdinalIgnoreCase) ||
                            errorOutput.Contains("filename too long", StringComparison.OrdinalIgnoreCase))
                        {
                            detailedError = DiagnosePathFailure(inputPath, outputPath, errorOutput);
                        }
                        else if (errorOutput.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
                        {
                            detailedError = "Permission denied - cannot read input or write output file.";
                        }
                        else if (errorOutput.Contains("Invalid data found", StringComparison.OrdinalIgnoreCase))
                        {
                            detailedError = "The input file appears to be corrupted or in an unsupported format.";
                        }
                        else if (errorOutput.Contains("Encoder", StringComparison.OrdinalIgnoreCase) && 
                                 errorOutput.Contains("not found", StringComparison.OrdinalIgnoreCase))
                        {
                            detailedError = "Required audio encoder not available. Try a different output format.";
                        }
                        else if (errorOutput.Contains("does not contain any stream", StringComparison.OrdinalIgnoreCase))
                        {
                            detailedError = "The input file does not contain an audio track. Cannot extract audio from a video-only file.";
                        }
                        else if (errorOutput.Contains("encoder setup failed", StringComparison.OrdinalIgnoreCase))
                        {
                            detailedError = "Audio encoder configuration failed. The selected bitrate or quality setting may be incompatible with the output format.";
                        }

                        return (false, $"FFmpeg conversion failed with exit code {ffmpegProcess.ExitCode}. Error: {detailedError}");
                    }

                    // Verify the output file exists
                    if (!File.Exists(outputPath))
                    {
                        // An exit code of 0 without a file still counts as failure. The path
                        // checked is the one after extension substitution.
                        return (false, "Conversion appeared to succeed but output file was not created.");
                    }

                    // An empty message means a plain success; a non-empty one is the substitution
                    // note for .alac, .ape or .mpc outputs.
                    return (true, formatSubstitutionWarning ?? string.Empty);
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown ahead of the general handler, so cancellation is not reported as a
                // failed conversion.
                throw;
            }
            catch (Exception ex)
            {
                // ToolMissing or ToolBlocked means FFmpeg itself could not be used, so Windows
                // Media Foundation is tried without it. The same extension and error-text filters
                // apply.
                var category = ConversionErrorClassifier.Classify(ex);
                if (category == ConversionErrorCategory.ToolMissing || category == ConversionErrorCategory.ToolBlocked)
                {
                    string inputExt = Path.GetExtension(inputPath)?.ToLowerInvariant() ?? string.Empty;
                    string outputExt = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? string.Empty;
                    // int.MinValue is negative, so ShouldTryMediaFoundationFallback accepts as
                    // soon as the extensions qualify and the exception message contains none of
                    // its path or permission phrases.
                    if (ShouldTryMediaFoundationFallback(inputExt, outputExt, ex.Message, int.MinValue))
                    {
                        try
                        {
                            var recovered = await TryConvertWithMediaFoundationFallbackAsync(inputPath, outputPath, options, cancellationToken, progress);
                            if (recovered.success)
                            {
                                return recovered;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch
                        {
                        }
                    }
                }
                return (false, $"Audio conversion failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Uses binary multiples: 700 KB gives 716,800 bytes and 5 MB gives 5,242,880. The unit
        /// match is case-sensitive, so anything other than exactly "KB", "MB" or "GB" counts as
        /// megabytes. The 1024L factor keeps the product in 64-bit arithmetic.
        /// </summary>
        private static long ConvertTargetSizeToBytes(int targetSize, string unit)
        {
            return unit switch
            {
                "KB" => targetSize * 1024L,
                "MB" => targetSize * 1024L * 1024L,
                "GB" => targetSize * 1024L * 1024L * 1024L,
                _ => targetSize * 1024L * 1024L
            };
        }

        /// <summary>
        /// Turns an FFmpeg "no such file" or "filename too long" failure into one specific message.
        /// It checks path length, input presence, output directory presence and writability in that
        /// order, and the first failing check decides. Errors while probing the directory are
        /// swallowed and leave those flags false.
        /// </summary>
        private static string DiagnosePathFailure(string inputPath, string outputPath, string ffmpegError)
        {
            bool inputExists = !string.IsNullOrWhiteSpace(inputPath) && File.Exists(inputPath);
            string? outputDirectory = null;
            bool outputDirectoryExists = false;
            bool outputDirectoryWritable = false;
            int inputLength = SafePathLength(inputPath);
            int outputLength = SafePathLength(outputPath);

            try
            {
                outputDirectory = Path.GetDirectoryName(outputPath);
                outputDirectoryExists = !string.IsNullOrWhiteSpace(outputDirectory) && Directory.Exists(outputDirectory);
                if (outputDirectoryExists)
                {
                    outputDirectoryWritable = CanWriteToDirectory(outputDirectory!);
                }
            }
            catch (Exception) { }

            // A path of 240 or more characters, or FFmpeg's own wording, is reported as a length
            // problem before anything else, even if the input has also vanished.
            if (ffmpegError.Contains("filename too long", StringComparison.OrdinalIgnoreCase) ||
                inputLength >= 240 || outputLength >= 240)
            {
                return $"FFmpeg could not open one of the file paths. This is likely a Windows path-length issue (input length {inputLength}, output length {outputLength}).";
            }

            // Reached only when both paths are shorter than 240 characters.
            if (!inputExists)
            {
                return "Input file was moved, deleted, or became inaccessible before FFmpeg could read it.";
            }

            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                return "Output path is invalid or missing a destination directory.";
            }

            if (!outputDirectoryExists)
            {
                return $"Output directory does not exist: {outputDirectory}";
            }

            if (!outputDirectoryWritable)
            {
                return $"Output directory is not writable: {outputDirectory}";
            }

            return $"FFmpeg could not open one of the file paths. Input still exists, so the destination path or another FFmpeg path argument is likely invalid (input length {inputLength}, output length {outputLength}).";
        }

        /// <summary>
        /// Creates and deletes a uniquely named empty file in the directory. Any exception, from
        /// denied access to a read-only volume, yields false.
        /// </summary>
        private static bool CanWriteToDirectory(string directoryPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
                {
                    return false;
                }

                string probePath = Path.Combine(directoryPath, $".selmelia_audio_write_test_{Guid.NewGuid():N}.tmp");
                using (File.Create(probePath))
                {
                }
                File.Delete(probePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only paths count as length 0, so building the diagnostic
        /// message does not throw on them.
        /// </summary>
        private static int SafePathLength(string? path)
        {
            return string.IsNullOrWhiteSpace(path) ? 0 : path.Length;
        }

        /// <summary>
        /// Returns the container duration in seconds from ffprobe. It returns 0 when ffprobe is
        /// missing, prints nothing parseable, or throws any exception, OperationCanceledException
        /// included. Callers treat 0 as unknown.
        /// </summary>
        private static async Task<double> GetAudioDurationAsync(string ffmpegPath, string inputPath, CancellationToken cancellationToken)
        {
            try
            {
                // Use ffprobe beside ffmpeg if available, otherwise search the known locations
                string ffprobePath = Path.Combine(Path.GetDirectoryName(ffmpegPath)!, "ffprobe.exe");
                // ffprobe.exe next to the resolved ffmpeg.exe is preferred; otherwise
                // FindFFprobePath searches the usual locations.
                if (!File.Exists(ffprobePath))
                {
                    ffprobePath = FindFFprobePath();
                }

                // Duration probe
                var psi = new ProcessStartInfo
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{inputPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using (var process = ExternalProcessManager.Start(psi, "FFprobe audio duration"))
                {
                    // stdout is read to the end before the exit wait so that a full pipe cannot
                    // stall ffprobe. The nokey output format leaves only the number on the line,
                    // for example "205.400000".
                    string output = await process.StandardOutput.ReadToEndAsync();
                    await Task.Run(() => process.WaitForExit(), cancellationToken);

                    if (double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double duration))
                    {
                        return duration;
                    }
                }
            }
            catch (Exception) { }
            return 0;
        }

        /// <summary>
        /// Returns the first candidate that exists: VideoProcessor's result, then four layouts
        /// under each resource root, then fixed paths under the app directory, then a relative
        /// "ffprobe.exe". If none exists it returns the bare name "ffprobe" for the process start
        /// to resolve, so callers never receive null.
        /// </summary>
        private static string FindFFprobePath()
        {
            if (VideoProcessor.TryFindFFprobePath(out string? bundledFfprobePath))
            {
                return bundledFfprobePath!;
            }

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            var candidates = new List<string>();
            foreach (string root in ResourcePathResolver.GetResourceRoots())
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                candidates.Add(Path.Combine(root, "tools", "ffmpeg", "bin", "ffprobe.exe"));
                candidates.Add(Path.Combine(root, "tools", "ffmpeg", "ffprobe.exe"));
                candidates.Add(Path.Combine(root, "ffmpeg", "bin", "ffprobe.exe"));
                candidates.Add(Path.Combine(root, "ffmpeg", "ffprobe.exe"));
            }

            candidates.AddRange(new[]
            {
                Path.Combine(appDir, "resources", "tools", "ffmpeg", "bin", "ffprobe.exe"),
                Path.Combine(appDir, "Resources", "tools", "ffmpeg", "bin", "ffprobe.exe"),
                Path.Combine(appDir, "resources", "ffmpeg", "ffprobe.exe"),
                Path.Combine(appDir, "ffprobe.exe"),
                Path.Combine(appDir, "resources", "ffprobe.exe"),
                "ffprobe.exe"
            });

            foreach (var path in candidates)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return "ffprobe"; // Last resort
        }

        /// <summary>
        /// Detects if the input file is a CD audio track (.cda file)
        /// </summary>
        private static bool IsCdaFile(string filePath)
        {
            // Only the extension is checked here, without regard to case; the file contents are
            // validated in ParseCdaFile.
            return Path.GetExtension(filePath).Equals(".cda", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses a CDA file header to extract track number and CD drive path
        /// </summary>
        private static (int trackNumber, string cdDrivePath)? ParseCdaFile(string cdaFilePath)
        {
            // Any failure, including an unreadable file, yields null, which ConvertCdaAsync
            // reports as a parse failure.
            try
            {
                // Extract drive letter from CDA file path (e.g., "D:\MyFiles\Song.cda" -> "D:")
                string? driveLetter = Path.GetPathRoot(cdaFilePath)?.TrimEnd('\\', '/');
                // Example: "D:\Music\Track03.cda" has the root "D:\", which is trimmed to "D:". A
                // relative path has an empty root and is rejected.
                if (string.IsNullOrEmpty(driveLetter))
                {
                    return null;
                }

                // Read CDA file header to get Track Number
                // CDA structure: "RIFF" (4 bytes) + length + "CDDA" + "List"
                // Track Number is at offset 22 (0x16) as a 16-bit integer
                byte[] buffer = File.ReadAllBytes(cdaFilePath);
                
                // 24 bytes are enough to cover the signatures at offsets 0 and 8 and the 16-bit
                // track number at offset 22.
                if (buffer.Length < 24)
                {
                    return null; // File too small to be valid CDA
                }

                // Check for "RIFF" signature
                string riffSig = System.Text.Encoding.ASCII.GetString(buffer, 0, 4);
                if (riffSig != "RIFF")
                {
                    return null;
                }

                // Check for "CDDA" signature
                string cddaSig = System.Text.Encoding.ASCII.GetString(buffer, 8, 4);
                if (cddaSig != "CDDA")
                {
                    return null;
                }

                // Read track number at offset 22-23 (0x16 - 0x17)
                int trackNumber = BitConverter.ToInt16(buffer, 22);

                // An audio CD holds at most 99 tracks, so values outside 1..99 are treated as a
                // bad header.
                if (trackNumber < 1 || trackNumber > 99)
                {
                    return null; // Invalid track number
                }

                return (trackNumber, driveLetter);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a CDA file to an audio file by reading the CD track via FFmpeg
        /// </summary>
        public static async Task<(bool success, string message)> ConvertCdaAsync(
            string cdaFilePath,
            string outputPath,
            AudioConversionOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // Works from the disc drive rather than the .cda file: libcdio opens the drive and the
            // track number selects an audio stream. Only bitrate, mono or stereo, sample rate,
            // format flags and metadata are applied; the trim, filter and target-size options of
            // ConvertAudioAsync are not built here. A failed run falls back to
            // TryAlternativeCdaConversion.
            try
            {
                // Parse CDA file to get track number and drive info
                var cdaInfo = ParseCdaFile(cdaFilePath);
                if (cdaInfo == null)
                {
                    return (false, "Could not parse CDA file. Make sure the audio CD is inserted in the drive.");
                }

                var (trackNumber, cdDrive) = cdaInfo.Value;

                // Find FFmpeg
                string? ffmpegPath = FindFFmpegPath();
                if (string.IsNullOrEmpty(ffmpegPath))
                {
                    return (false, "Could not find ffmpeg.exe");
                }

                // Ensure output directory exists
                string? outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                // Build FFmpeg arguments with libcdio support
                var arguments = new StringBuilder();
                // Stream indexes are zero-based, so track 3 maps to -map 0:a:2.
                arguments.Append($"-y -f libcdio -i \"{cdDrive}\" -map 0:a:{trackNumber - 1} ");

                // Add common options if provided
                if (options != null)
                {
                    if (options.UseCustomBitrate)
                    {
                        arguments.Append($"-b:a {options.Bitrate}k ");
                    }
                    else switch (options.Quality)
                    {
                        case AudioConversionOptions.QualityLevel.Low:
                            arguments.Append("-b:a 96k ");
                            break;
                        case AudioConversionOptions.QualityLevel.Medium:
                            arguments.Append("-b:a 192k ");
                            break;
                        case AudioConversionOptions.QualityLevel.High:
                            arguments.Append("-b:a 320k ");
                            break;
                    }

                    // Add channel options
                    switch (options.Channels)
                    {
                        // FivePointOne and the other modes add no -ac flag here.
                        case AudioConversionOptions.ChannelMode.Mono:
                            arguments.Append("-ac 1 ");
                            break;
                        case AudioConversionOptions.ChannelMode.Stereo:
                            arguments.Append("-ac 2 ");
                            break;
                    }

                    // Sample rate
                    if (!string.IsNullOrEmpty(options.SampleRate) && options.SampleRate != "Original (No Change)" && options.SampleRate != "none")
                    {
                        string sampleRateValue = options.SampleRate.Split(' ')[0];
                        arguments.Append($"-ar {sampleRateValue} ");
                    }
                }

                // Add output format arguments
                string outputFormatArgs = GetOutputFormatArguments(outputPath, options, true);
                // Passing true as isAudioFile makes the album-art logic treat the disc track like
                // a plain audio input.
                arguments.Append(outputFormatArgs);

                // Add metadata handling
                if (options?.PreserveMetadata ?? false)
                {
                    arguments.Append("-map_metadata 0 ");
                }
                else
                {
                    arguments.Append("-map_metadata -1 ");
                }

                arguments.Append($"\"{outputPath}\"");

                // Start FFmpeg process
                using (var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = arguments.ToString(),
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                })
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    process.Start();
                    ExternalProcessManager.Track(process, "FFmpeg audio probe");

                    string errorOutput;
                    try
                    {
                        // stderr is read to the end before the wait so FFmpeg cannot block on a
                        // full pipe. Cancellation is observed only by WaitForExitAsync, after the
                        // read has finished.
                        errorOutput = await process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync(cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        if (!process.HasExited)
                        {
                            try { process.Kill(); } catch { }
                        }
                        throw;
                    }

                    if (process.ExitCode != 0)
                    {
                        // Try alternative method: direct CDA to WAV extraction first
                        var alternativeResult = await TryAlternativeCdaConversion(ffmpegPath, cdaFilePath, outputPath, options, cancellationToken);
                        if (alternativeResult.success)
                        {
                            return alternativeResult;
                        }

                        string errorMsg = "CD audio extraction failed. ";
                        // Matching is case-sensitive and ordered, and the first match wins; an
                        // unmatched log is appended raw.
                        if (errorOutput.Contains("libcdio"))
                        {
                            errorMsg += "FFmpeg was not built with libcdio support. Please ensure an audio CD is inserted and try using a CD ripper application.";
                        }
                        else if (errorOutput.Contains("Permission denied") || errorOutput.Contains("Access"))
                        {
                            errorMsg += "Permission denied accessing the CD drive. Try running as administrator.";
                        }
                        else if (errorOutput.Contains("No medium") || errorOutput.Contains("no disc"))
                        {
                            errorMsg += "No audio CD detected in the drive. Please insert an audio CD.";
                        }
                        else
                        {
                            errorMsg += errorOutput;
                        }

                        return (false, errorMsg);
                    }

                    if (!File.Exists(outputPath))
                    {
                        return (false, "Conversion appeared to succeed but output file was not created.");
                    }

                    return (true, $"Successfully extracted track {trackNumber} from CD.");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, $"CD audio extraction failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Alternative CD audio extraction that hands the CDA file to FFmpeg directly
        /// </summary>
        private static async Task<(bool success, string message)> TryAlternativeCdaConversion(
            string ffmpegPath,
            string cdaFilePath,
            string outputPath,
            AudioConversionOptions? options,
            CancellationToken cancellationToken)
        {
            // Hands the .cda path straight to FFmpeg, with a fixed 192k unless a custom bitrate is
            // set. Success needs exit code 0 and an existing output. Any exception, cancellation
            // included, becomes a (false, message) result instead of propagating.
            try
            {
                var arguments = new StringBuilder();
                arguments.Append($"-y -i \"{cdaFilePath}\" ");

                // Add bitrate
                if (options != null)
                {
                    if (options.UseCustomBitrate)
                    {
                        arguments.Append($"-b:a {options.Bitrate}k ");
                    }
                    else
                    {
                        arguments.Append("-b:a 192k ");
                    }
                }
                else
                {
                    arguments.Append("-b:a 192k ");
                }

                // Output format
                string outputFormatArgs = GetOutputFormatArguments(outputPath, options, true);
                arguments.Append(outputFormatArgs);

                arguments.Append($"\"{outputPath}\"");

                using (var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = arguments.ToString(),
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                })
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    process.Start();
                    ExternalProcessManager.Track(process, "FFmpeg audio salvage");

                    // stderr is read before the wait so the pipe does not fill, and on failure it
                    // becomes the returned message.
                    string errorOutput = await process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync(cancellationToken);

                    if (process.ExitCode == 0 && File.Exists(outputPath))
                    {
                        return (true, "Successfully converted CD audio track.");
                    }

                    return (false, errorOutput);
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Filters are appended in a fixed order and joined by commas into one chain, so the order
        /// here is the processing order: loudness normalisation, denoise, silence trim, volume,
        /// fades, tempo, pitch, EQ, compressor, stereo width and finally the soxr resampler.
        /// Returns an empty string when nothing is enabled, and the caller then leaves out -af.
        /// </summary>
        private static string BuildFilterComplex(AudioConversionOptions options)
        {
            StringBuilder filterChain = new StringBuilder();

            if (options.NormalizeAudio)
            {
                AddFilter(filterChain, "loudnorm");
            }

            if (options.ApplyNoiseReduction)
            {
                AddFilter(filterChain, "afftdn=nf=-25");
            }

            if (options.TrimSilence)
            {
                int thresholdDb = options.TrimSilenceThresholdDb;
                // Clamped to -90..0 dB, and the same threshold is used for both ends.
                thresholdDb = Math.Clamp(thresholdDb, -90, 0);
                // Trim leading and trailing silence at start and end
                AddFilter(filterChain, $"silenceremove=start_periods=1:start_silence=0.1:start_threshold={thresholdDb}dB:stop_periods=1:stop_silence=0.1:stop_threshold={thresholdDb}dB");
            }

            if (options.AdjustVolume)
            {
                // VolumeLevel is a percentage clamped to 1..500: 150 gives volume=1.50, while 0 is
                // raised to 1 and gives 0.01.
                double volumeFactor = Math.Clamp(options.VolumeLevel, 1, 500) / 100.0;
                AddFilter(filterChain, $"volume={FormatDouble(volumeFactor)}");
            }

            if (options.ApplyFade)
            {
                if (options.FadeInDuration > 0)
                {
                    int inDur = Math.Max(0, options.FadeInDuration);
                    AddFilter(filterChain, $"afade=t=in:st=0:d={inDur}");
                }

                if (options.FadeOutDuration > 0)
                {
                    int outDur = Math.Max(0, options.FadeOutDuration);
                    // DURATION is literal text, not an FFmpeg expression. ConvertAudioAsync
                    // replaces the whole st= value with the computed start time after probing the
                    // input's length.
                    AddFilter(filterChain, $"afade=t=out:st=DURATION-{outDur}:d={outDur}");
                }
            }

            if (options.AdjustSpeed && options.SpeedFactor > 0)
            {
                // A SpeedFactor outside 0.5..2.0 is split into several chained stages by
                // BuildAtempoFilter; values of 0 or less add nothing.
                string speedFilter = BuildAtempoFilter(options.SpeedFactor);
                if (!string.IsNullOrEmpty(speedFilter))
                {
                    AddFilter(filterChain, speedFilter);
                }
            }

            if (options.AdjustPitch)
            {
                // Only apply if pitch is not 0
                if (options.PitchSemitones != 0)
                {
                    int semitones = Math.Clamp(options.PitchSemitones, -24, 24);
                    // Resampling to 44100, relabelling the rate and resampling back changes pitch
                    // and duration together. Example: +12 semitones gives factor 2 and
                    // asetrate=88200, one octave up; -12 gives asetrate=22050. Semitones are
                    // clamped to ±24, and 0 adds no filter.
                    double factor = Math.Pow(2.0, semitones / 12.0);
                    // The input is first resampled to a fixed 44100, so both asetrate and the
                    // final aresample work relative to this value.
                    int sampleRate = 44100;
                    int targetRate = (int)(sampleRate * factor);
                    AddFilter(filterChain, $"aresample={sampleRate},asetrate={targetRate},aresample={sampleRate}");
                }
            }

            if (options.ApplyEqualizer)
            {
                // Three peaking bands at 100 Hz, 1 kHz and 10 kHz, each with width 2 in octave
                // units and its gain clamped to ±20 dB. A gain of 0 still adds the filter.
                int bassDb = Math.Clamp(options.BassLevel, -20, 20);
                int midDb = Math.Clamp(options.MidLevel, -20, 20);
                int trebleDb = Math.Clamp(options.TrebleLevel, -20, 20);
                // Use width_type=o (one octave) for musical, intuitive frequency band widths
                AddFilter(filterChain, $"equalizer=f=100:width_type=o:width=2:g={bassDb},equalizer=f=1000:width_type=o:width=2:g={midDb},equalizer=f=10000:width_type=o:width=2:g={trebleDb}");
            }

            if (options.CompressAudio)
            {
                int thresholdDb = Math.Clamp(options.CompressionThreshold, -60, 0);
                // The threshold is clamped to -60..0 dB and the ratio to 1..20, with a fixed 20 ms
                // attack and 250 ms release.
                double ratio = Math.Clamp(options.CompressionRatio, 1.0, 20.0);
                AddFilter(filterChain, $"acompressor=threshold={thresholdDb}dB:ratio={FormatDouble(ratio)}:attack=20:release=250");
            }

            if (options.StereoWidening)
            {
                // Map slider -100..+100 → ffmpeg extrastereo wideness factor.
                // 0   = neutral / no change
                // +100 → ~2.5 (wide stereo)
                // -100 → ~0.5 (narrow / mono-like center)
                double width = Math.Clamp(options.StereoWidth, -100.0, 100.0);
                // Worked values: width 50 gives 1.75, 100 gives 2.50 and 0 gives 1.00. Width -100
                // gives -0.5, which the clamp below raises to 0.00.
                double factor = 1.0 + (width / 100.0) * 1.5; // ranges ~0.5 … 2.5
                factor = Math.Clamp(factor, 0.0, 3.0);
                AddFilter(filterChain, $"extrastereo=m={FormatDouble(factor)}");
            }

            if (options.UseSoxResampler)
            {
                AddFilter(filterChain, "aresample=resampler=soxr");
            }

            return filterChain.ToString();
        }

        /// <summary>
        /// Only input-format hints are built here. Headerless telephony files need their raw format
        /// declared before -i, while DSD and MIDI inputs take options after the input. Any other
        /// extension returns two empty strings.
        /// </summary>
        private static (string inputFlags, string filterChain) GetInputFlags(string inputExt, AudioConversionOptions? options)
        {
            string inputFlags = "";
            string filterChain = "";

            if (TelephonyExtensions.Contains(inputExt))
            {
                // Reads the file as raw signed 16-bit little-endian mono at 8000 Hz, because these
                // types have no header for FFmpeg to probe.
                inputFlags = "-f s16le -ac 1 -ar 8000 ";
            }

            if (DsdExtensions.Contains(inputExt))
            {
                // -sample_fmt s16 requests 16-bit samples on the output side.
                filterChain += "-sample_fmt s16 ";
            }

            // Custom SoundFont for MIDI input
            if (MidiExtensions.Contains(inputExt) && options != null && !string.IsNullOrEmpty(options.SoundFontPath) && File.Exists(options.SoundFontPath))
            {
                // Added only when the SoundFont file exists; otherwise the option is left out.
                filterChain += $"-soundfont \"{options.SoundFontPath}\" ";
            }

            return (inputFlags, filterChain);
        }

        /// <summary>
        /// Builds codec and container flags from the output extension, or from OutputFormatOverride
        /// when that is set. Sections run in sequence and can each add flags: MP3 mode, AAC
        /// profile, album art, then a switch on the extension. With null options only the switch
        /// contributes, using defaults such as -q:a 5 for Vorbis.
        /// </summary>
        private static string GetOutputFormatArguments(string outputPath, AudioConversionOptions? options, bool isAudioFile)
        {
            StringBuilder flagsBuilder = new StringBuilder();

            string outputExt = Path.GetExtension(outputPath).ToLower();
            if (options != null && !string.IsNullOrWhiteSpace(options.OutputFormatOverride))
            {
                var requested = options.OutputFormatOverride.Trim();
                // Accepts "mp3" and ".MP3" alike. It changes only which flags are emitted, not the
                // output file name.
                outputExt = requested.StartsWith(".")
                    ? requested.ToLowerInvariant()
                    : "." + requested.ToLowerInvariant();
            }

            // MP3 custom encoding constraints
            if (options != null && outputExt == ".mp3")
            {
                flagsBuilder.Append("-c:a libmp3lame ");
                
                // VBR uses LAME quality 2, and ABR sets a target from Quality unless a custom
                // bitrate is used. Any other value, such as CBR, adds nothing here and relies on
                // the -b:a set by ConvertAudioAsync.
                string encType = options.Mp3EncodingType;
                if (encType == "VBR")
                {
                    flagsBuilder.Append("-q:a 2 ");
                }
                else if (encType == "ABR" && !options.UseCustomBitrate)
                {
                    // Quality values other than Low and Medium map to 320 kbps.
                    int targetBitrate = options.Quality switch
                    {
                        AudioConversionOptions.QualityLevel.Low => 96,
                        AudioConversionOptions.QualityLevel.Medium => 192,
                        _ => 320
                    };
                    flagsBuilder.Append($"-abr 1 -b:a {targetBitrate}k ");
                }
            }

            // AAC constraints
            if (options != null && (outputExt == ".aac" || outputExt == ".m4a"))
            {
                flagsBuilder.Append("-c:a aac ");
                
                string profile = options.AacProfile;
                // FFmpeg's native aac encoder has no SBR: an aac_he or aac_he_v2 profile marks its
                // LC stream as HE, which decoders refuse, so the HE choices are written as LC with
                // the twoloop coder.
                if (profile == "HE-AAC")
                {
                    flagsBuilder.Append("-aac_coder twoloop -profile:a aac_low ");
                }
                else if (profile == "HE-AACv2")
                {
                    flagsBuilder.Append("-aac_coder twoloop -profile:a aac_low ");
                }
                else
                {
                    flagsBuilder.Append("-profile:a aac_low ");
                }

                if (options.EnableFastStart)
                {
                    flagsBuilder.Append("-movflags +faststart ");
                }
            }

            // Album Art handling
            if (options != null && !options.EmbedAlbumArt)
            {
                // With album art off, plain audio inputs get -vn so that an embedded cover is
                // dropped; other inputs already received -vn in ConvertAudioAsync.
                if (isAudioFile)
                {
                    flagsBuilder.Append("-vn ");
                }
            }
            else if (options != null)
            {
                // EmbedAlbumArt is checked — include the attached picture stream.
                if (isAudioFile)
                {
                    // Only plain audio inputs get a picture codec flag, so a video input's picture
                    // stream gets none here.
                    if (outputExt == ".m4a" || outputExt == ".aac" || outputExt == ".alac" || outputExt == ".3ga" || outputExt == ".caf")
                    {
                        // MP4-family containers: encode the cover as MJPEG and mark it as attached picture.
                        flagsBuilder.Append("-c:v mjpeg -disposition:v attached_pic ");
                    }
                    else
                    {
                        // Other containers: copy the picture stream as it is.
                        flagsBuilder.Append("-c:v copy ");
                    }
                }
            }

            // Extensions without a case, such as .mp3, .aac and .m4a, rely on the earlier sections
            // or on FFmpeg's choice for the container.
            switch (outputExt)
            {
                // Lossless
                case ".alac":
                    flagsBuilder.Append("-c:a alac ");
                    break;
                
                // Lossy / Open
                case ".opus":
                    flagsBuilder.Append("-c:a libopus ");
                    if (options != null)
                    {
                        // OpusVbr switches libopus VBR on or off. The application value is
                        // lowercased and passed only if it is audio, voip or lowdelay.
                        flagsBuilder.Append(options.OpusVbr ? "-vbr on " : "-vbr off ");
                        if (!string.IsNullOrEmpty(options.OpusApplication))
                        {
                            string app = options.OpusApplication.ToLower();
                            if (app == "audio" || app == "voip" || app == "lowdelay")
                            {
                                flagsBuilder.Append($"-application {app} ");
                            }
                        }
                    }
                    break;
                
                // Containers / Raw PCM
                case ".aiff":
                case ".aifc":
                case ".aif":
                    flagsBuilder.Append("-f aiff -c:a pcm_s16be ");
                    break;
                
                // OGG Vorbis custom overrides
                case ".ogg":
                case ".oga":
                    flagsBuilder.Append("-vn "); // Ensure no video codec/stream leaks into the Vorbis audio-only container
                    flagsBuilder.Append("-c:a libvorbis ");
                    if (options != null)
                    {
                        if (options.UseVorbisQuality)
                        {
                            // Vorbis quality takes precedence over a custom bitrate, and either
                            // replaces the default -q:a 5. Quality is clamped to 0..10.
                            int qual = Math.Clamp(options.VorbisQuality, 0, 10);
                            flagsBuilder.Append($"-q:a {qual} ");
                        }
                        else if (options.UseCustomBitrate)
                        {
                            flagsBuilder.Append($"-b:a {options.Bitrate}k ");
                        }
                        else
                        {
                            flagsBuilder.Append("-q:a 5 ");
                        }
                    }
                    else
                    {
                        flagsBuilder.Append("-q:a 5 ");
                    }
                    break;
                
                // Non-writable specialized formats
                case ".ape":
                    // These cases pair with the output renames in ConvertAudioAsync: .ape is
                    // encoded as FLAC and .mpc as Vorbis, matching the .flac and .ogg names those
                    // files receive.
                    flagsBuilder.Append("-c:a flac ");
                    break;
                case ".wv":
                    flagsBuilder.Append("-c:a wavpack ");
                    break;
                case ".tta":
                    flagsBuilder.Append("-c:a tta ");
                    break;
                case ".mpc":
                    flagsBuilder.Append("-c:a libvorbis -q:a 8 ");
                    break;
                case ".amr":
                    // AMR-NB works only at 8000 Hz mono, so rate and channels are forced here.
                    flagsBuilder.Append("-c:a libopencore_amrnb -ar 8000 -ac 1 ");
                    break;
                case ".ac3":
                    flagsBuilder.Append("-c:a ac3 ");
                    break;
                case ".dts":
                    flagsBuilder.Append("-c:a dca ");
                    break;
                case ".mka":
                    flagsBuilder.Append("-f matroska ");
                    // High quality selects lossless FLAC inside Matroska; every other quality, and
                    // null options, select Opus.
                    if (options != null && options.Quality == AudioConversionOptions.QualityLevel.High)
                    {
                        flagsBuilder.Append("-c:a flac ");
                    }
                    else
                    {
                        flagsBuilder.Append("-c:a libopus "); 
                    }
                    break;
                case ".ra":
                    flagsBuilder.Append("-c:a aac -f rm ");
                    break;
                case ".snd":
                case ".au":
                    flagsBuilder.Append("-f au -c:a pcm_s16be ");
                    break;
                case ".pcm":
                    flagsBuilder.Append("-f s16le -c:a pcm_s16le ");
                    break;
                case ".caf":
                    flagsBuilder.Append("-f caf -c:a pcm_s16le ");
                    break;
                
                // WAV / W64
                case ".wav":
                case ".w64":
                    // .w64 falls through to the WAV case after selecting the Wave64 muxer, so both
                    // share the bit-depth choice.
                    if (outputExt == ".w64")
                    {
                        flagsBuilder.Append("-f w64 ");
                    }
                    if (options != null)
                    {
                        string depth = options.WavBitDepth;
                        // Empty or "Auto" gives 16-bit. "16", "24", "32" and "32f" each pick a PCM
                        // codec, and any other text adds no codec flag.
                        if (!string.IsNullOrEmpty(depth) && !string.Equals(depth, "Auto", StringComparison.OrdinalIgnoreCase))
                        {
                            switch (depth.ToLowerInvariant())
                            {
                                case "16": flagsBuilder.Append("-c:a pcm_s16le "); break;
                                case "24": flagsBuilder.Append("-c:a pcm_s24le "); break;
                                case "32": flagsBuilder.Append("-c:a pcm_s32le "); break;
                                case "32f": flagsBuilder.Append("-c:a pcm_f32le "); break;
                            }
                        }
                        else
                        {
                            flagsBuilder.Append("-c:a pcm_s16le ");
                        }
                    }
                    else
                    {
                        flagsBuilder.Append("-c:a pcm_s16le ");
                    }
                    break;
                case ".flac":
                    flagsBuilder.Append("-c:a flac ");
                    if (options != null)
                    {
                        // The FLAC compression level is clamped to 0..12.
                        int comp = Math.Clamp(options.FlacCompressionLevel, 0, 12);
                        flagsBuilder.Append($"-compression_level {comp} ");
                    }
                    break;
                case ".wma":
                    flagsBuilder.Append("-c:a wmav2 ");
                    break;
                case ".spx":
                    flagsBuilder.Append("-c:a libspeex ");
                    break;
                case ".3ga":
                    flagsBuilder.Append("-c:a aac -f 3gp ");
                    break;
            }

            return flagsBuilder.ToString();
        }

        /// <summary>
        /// Joins entries with commas into one filter graph string, so entries that themselves
        /// contain commas, such as EQ and pitch, still chain in sequence.
        /// </summary>
        private static void AddFilter(StringBuilder filterChain, string filter)
        {
            if (filterChain.Length > 0)
                filterChain.Append(',');

            filterChain.Append(filter);
        }

        /// <summary>
        /// Tries, in order, hh:mm:ss, h:mm:ss, mm:ss, m:ss, plain seconds such as "90" or "12.5",
        /// and finally any invariant TimeSpan text. Empty or whitespace input returns false with
        /// TimeSpan.Zero. Negative seconds parse too; ConvertAudioAsync then rejects them as a trim
        /// start.
        /// </summary>
        private static bool TryParseTimeSpan(string timeString, out TimeSpan result)
        {
            result = TimeSpan.Zero;

            if (string.IsNullOrWhiteSpace(timeString))
            {
                return false;
            }

            timeString = timeString.Trim();

            // Handle hh:mm:ss or mm:ss format
            if (TimeSpan.TryParseExact(timeString, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            if (TimeSpan.TryParseExact(timeString, @"h\:mm\:ss", CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            if (TimeSpan.TryParseExact(timeString, @"mm\:ss", CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            if (TimeSpan.TryParseExact(timeString, @"m\:ss", CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            // Handle raw seconds
            if (double.TryParse(timeString, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            {
                // Example: "90" becomes 1 minute 30 seconds.
                result = TimeSpan.FromSeconds(seconds);
                return true;
            }

            // Handle general TimeSpan text
            if (TimeSpan.TryParse(timeString, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            return false;
        }

        private static string FormatTimeSpan(TimeSpan ts)
        {
            // Produces FFmpeg's HH:MM:SS.mmm form; for example, 90.5 s becomes "00:01:30.500".
            return ts.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
        }

        private static string FormatDouble(double value)
        {
            // Always two decimals with a dot, whatever the user's culture, since a comma decimal
            // separator would split an FFmpeg filter chain.
            return value.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps each atempo stage within 0.5..2.0 by chaining stages whose product equals the
        /// factor. Example: 5 gives "atempo=2.0,atempo=2.0,atempo=1.25", 3 gives
        /// "atempo=2.0,atempo=1.50", and 0.2 gives "atempo=0.5,atempo=0.5,atempo=0.80". Values of 0
        /// or less return an empty string.
        /// </summary>
        private static string BuildAtempoFilter(double speedFactor)
        {
            if (speedFactor <= 0)
            {
                return string.Empty;
            }

            if (speedFactor is >= 0.5 and <= 2.0)
            {
                return $"atempo={FormatDouble(speedFactor)}";
            }

            var builder = new StringBuilder();
            double remaining = speedFactor;

            // Each pass halves a remainder above 2.0, or doubles one below 0.5, and records that
            // stage.
            while (remaining > 2.0 || remaining < 0.5)
            {
                if (remaining > 2.0)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(',');
                    }

                    builder.Append("atempo=2.0");
                    remaining /= 2.0;
                }
                else if (remaining < 0.5)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(',');
                    }

                    builder.Append("atempo=0.5");
                    remaining /= 0.5;
                }
            }

            if (builder.Length > 0)
            {
                builder.Append(',');
            }

            // The leftover factor, now within 0.5..2.0, becomes the last stage, printed with two
            // decimals.
            builder.Append($"atempo={FormatDouble(remaining)}");
            return builder.ToString();
        }

        /// <summary>
        /// Runs a full FFmpeg pass into the null muxer and takes "Duration: HH:MM:SS.cc" from the
        /// log. It returns that text, or null when the file is missing, the line is absent or a
        /// non-cancellation error occurs. It is used only to place the fade-out.
        /// </summary>
        private static async Task<string> GetFileDurationAsync(string ffmpegPath, string filePath, CancellationToken cancellationToken = default)
        {
            try
            {
                // Execution Guard: Ensure file exists physically before spawning process
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    return null;
                }

                // Use ffmpeg -i to get metadata including duration
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-i \"{filePath}\" -f null -",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = new Process();
                process.StartInfo = psi;
                cancellationToken.ThrowIfCancellationRequested();
                process.Start();
                ExternalProcessManager.Track(process, "FFprobe audio helper");
                string output;
                try
                {
                    // The log is on stderr, and reading it to the end before the wait keeps the
                    // pipe from filling. On cancellation FFmpeg is killed, given up to 1 s to
                    // exit, and the exception is rethrown.
                    output = await process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    if (!process.HasExited)
                    {
                        try { process.Kill(); } catch { }
                        process.WaitForExit(1000);
                    }
                    throw;
                }

                // Parse duration from: "Duration: 00:01:23.45"
                var match = DurationRegex.Match(output);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Returns VideoProcessor's result if there is one. Otherwise it returns the first existing
        /// file among four layouts under each resource root and fixed paths under the app and
        /// current directories, or null when none exists, which ConvertAudioAsync reports as an
        /// error.
        /// </summary>
        private static string? FindFFmpegPath()
        {
            // Prefer the path VideoProcessor resolves, then use bundled resources.
            if (VideoProcessor.TryFindFFmpegPath(out string? bundledFfmpegPath))
            {
                return bundledFfmpegPath!;
            }

            List<string> candidates = new List<string>();
            foreach (string root in ResourcePathResolver.GetResourceRoots())
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                candidates.Add(Path.Combine(root, "tools", "ffmpeg", "bin", "ffmpeg.exe"));
                candidates.Add(Path.Combine(root, "tools", "ffmpeg", "ffmpeg.exe"));
                candidates.Add(Path.Combine(root, "ffmpeg", "bin", "ffmpeg.exe"));
                candidates.Add(Path.Combine(root, "ffmpeg", "ffmpeg.exe"));
            }

            // Compatibility fallback for packages that still keep binaries beside the executable.
            string[] fallbackPaths = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "tools", "ffmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "tools", "ffmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Resources", "ffmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "ffmpeg", "ffmpeg.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "ffmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(Directory.GetCurrentDirectory(), "resources", "tools", "ffmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(Directory.GetCurrentDirectory(), "Resources", "tools", "ffmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(Directory.GetCurrentDirectory(), "Resources", "ffmpeg", "ffmpeg.exe"),
                Path.Combine(Directory.GetCurrentDirectory(), "Resources", "ffmpeg", "bin", "ffmpeg.exe"),
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Resources", "ffmpeg", "ffmpeg.exe"))
            };
            candidates.AddRange(fallbackPaths);

            foreach (var path in candidates)
            {
                // GetFullPath resolves the ".." segments and relative roots, so the returned path
                // is absolute.
                string fullPath = Path.GetFullPath(path);
                if (File.Exists(fullPath))
                    return fullPath;
            }

            return null; // No FFmpeg found
        }

        /// <summary>
        /// Decides whether a failed FFmpeg run may be retried through Windows Media Foundation.
        /// Both extensions must be in the lists below. Path and permission errors rule it out,
        /// since they would affect any decoder. A negative exit code or an empty log accepts;
        /// otherwise the log must mention a decoder or format problem.
        /// </summary>
        private static bool ShouldTryMediaFoundationFallback(string inputExt, string outputExt, string errorText, int exitCode)
        {
            if (string.IsNullOrWhiteSpace(inputExt) || string.IsNullOrWhiteSpace(outputExt))
            {
                return false;
            }

            bool inputSupported = inputExt is ".m4a" or ".wma" or ".m4b" or ".mp4" or ".mov" or ".wmv" or ".wav" or ".3gp" or ".3g2" or ".aac" or ".asf" or ".aif" or ".mp3" or ".aiff";
            bool outputSupported = outputExt is ".mp3" or ".wav" or ".aac" or ".wma" or ".m4a" or ".ogg" or ".flac" or ".opus";
            if (!inputSupported || !outputSupported)
            {
                return false;
            }

            string errorLower = errorText?.ToLowerInvariant() ?? string.Empty;
            // && binds tighter than ||, so the last term needs both "could not open" and "output".
            if (errorLower.Contains("no such file") ||
                errorLower.Contains("permission denied") ||
                errorLower.Contains("access is denied") ||
                errorLower.Contains("could not open") && errorLower.Contains("output"))
            {
                return false;
            }

            // A negative code includes the int.MinValue passed from ConvertAudioAsync's exception
            // handler.
            if (exitCode < 0 || string.IsNullOrWhiteSpace(errorLower))
            {
                return true;
            }

            // Example: a log containing "Error submitting packet to decoder" matches after
            // lowercasing and allows the fallback.
            return errorLower.Contains("xhe-aac") ||
                   errorLower.Contains("usac") ||
                   errorLower.Contains("not yet implemented in ffmpeg") ||
                   errorLower.Contains("patches welcome") ||
                   errorLower.Contains("error submitting packet to decoder") ||
                   errorLower.Contains("unsupported format") ||
                   errorLower.Contains("invalid data found") ||
                   errorLower.Contains("invalid data") ||
                   errorLower.Contains("corrupt") ||
                   errorLower.Contains("header missing") ||
                   errorLower.Contains("missing header") ||
                   errorLower.Contains("could not find codec parameters") ||
                   errorLower.Contains("decoder") && errorLower.Contains("failed");
        }

        /// <summary>
        /// Works in two stages. For .mp3, .wma, .m4a and .aac outputs, NAudio's
        /// MediaFoundationEncoder writes the file directly. If that leaves no non-empty file, the
        /// input is decoded to a 16-bit WAV in the temp folder, which is then moved into place for
        /// .wav or re-encoded by ConvertAudioAsync with salvage options. An exception in the direct
        /// stage ends the attempt with its message instead of going on to staging.
        /// </summary>
        private static async Task<(bool success, string message)> TryConvertWithMediaFoundationFallbackAsync(
            string inputPath,
            string outputPath,
            AudioConversionOptions? options,
            CancellationToken cancellationToken,
            IProgress<double>? progress = null)
        {
            string outputExt = Path.GetExtension(outputPath).ToLowerInvariant();
            try
            {
                // Fixed progress marks: 35 on entry and 100 on success.
                progress?.Report(35);

                if (outputExt is ".mp3" or ".wma" or ".m4a" or ".aac")
                {
                    var directSuccess = await Task.Run(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Decoding and encoding run on a thread-pool thread. The token is checked
                        // only before the work starts, so an encode already in progress runs to
                        // its end.
                        using var reader = new MediaFoundationReader(inputPath);
                        int desiredBitrate = GetMediaFoundationDesiredBitrate(options);

                        switch (outputExt)
                        {
                            case ".mp3":
                                MediaFoundationEncoder.EncodeToMp3(reader, outputPath, desiredBitrate);
                                break;
                            case ".wma":
                                MediaFoundationEncoder.EncodeToWma(reader, outputPath, desiredBitrate);
                                break;
                            default:
                                MediaFoundationEncoder.EncodeToAac(reader, outputPath, desiredBitrate);
                                break;
                        }

                        // Success here means a non-empty output file exists; an encoder that wrote
                        // nothing moves the flow on to WAV staging.
                        return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
                    }, cancellationToken);

                    if (directSuccess)
                    {
                        progress?.Report(100);
                        return (true, "Recovered using Windows Media Foundation.");
                    }
                }

                // A GUID in the name keeps concurrent fallbacks apart, and the finally block below
                // deletes this file whatever the outcome.
                string tempWav = Path.Combine(Path.GetTempPath(), $"selmelia_mediafoundation_{Guid.NewGuid():N}.wav");
                try
                {
                    var decodeSuccess = await Task.Run(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        using var reader = new MediaFoundationReader(inputPath);
                        // ToSampleProvider converts the decoded audio to float samples, and
                        // CreateWaveFile16 writes them as 16-bit PCM.
                        WaveFileWriter.CreateWaveFile16(tempWav, reader.ToSampleProvider());
                        return File.Exists(tempWav) && new FileInfo(tempWav).Length > 0;
                    }, cancellationToken);

                    if (!decodeSuccess)
                    {
                        return (false, "Windows Media Foundation could not decode the input into a WAV staging file.");
                    }

                    if (outputExt == ".wav")
                    {
                        // Moved with overwrite, so an existing output file is replaced.
                        File.Move(tempWav, outputPath, true);
                        progress?.Report(100);
                        return (true, "Recovered using Windows Media Foundation WAV staging.");
                    }

                    var salvageOptions = BuildMediaFoundationSalvageOptions(options);
                    // The nested call reads the staged WAV with the user's filters and rates, but
                    // without metadata, cover art, target sizing or extra arguments.
                    var finalResult = await ConvertAudioAsync(tempWav, outputPath, salvageOptions, cancellationToken, progress, allowContainerAliasRetry: true);
                    if (finalResult.success)
                    {
                        progress?.Report(100);
                        return (true, "Recovered using Windows Media Foundation WAV staging.");
                    }

                    return (false, $"Windows Media Foundation decoded the input, but the final transcode failed: {finalResult.message}");
                }
                finally
                {
                    try
                    {
                        if (File.Exists(tempWav))
                        {
                            File.Delete(tempWav);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Allows the raw-PCM retry only for an existing input with a listed extension, an output
        /// that the salvage arguments support, a log showing FFmpeg could not identify the data (or
        /// a negative exit code), and content that passes LooksLikeHeaderlessPcm. The content check
        /// runs last because it reads the file.
        /// </summary>
        private static bool ShouldTryHeaderlessPcmFallback(string inputPath, string inputExt, string outputExt, string errorText, int exitCode)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return false;
            }

            bool inputSupported = inputExt is ".wma" or ".m4a" or ".wav" or ".pcm" or ".raw" or ".snd" or ".aif" or ".aiff" or ".au" or ".aac";
            bool outputSupported = outputExt is ".mp3" or ".wav" or ".aac" or ".ogg" or ".m4a" or ".wma" or ".flac" or ".opus";
            if (!inputSupported || !outputSupported)
            {
                return false;
            }

            string errorLower = errorText?.ToLowerInvariant() ?? string.Empty;
            bool ffmpegLooksUnsure = exitCode < 0 ||
                                     errorLower.Contains("invalid data") ||
                                     errorLower.Contains("could not find codec parameters") ||
                                     errorLower.Contains("could not find codec") ||
                                     errorLower.Contains("header missing") ||
                                     errorLower.Contains("failed to read") ||
                                     errorLower.Contains("could not be probed");

            return ffmpegLooksUnsure && LooksLikeHeaderlessPcm(inputPath);
        }

        /// <summary>
        /// Heuristic check on at most the first 64 KiB. Files under 4096 bytes, of odd length, or
        /// starting with a known container signature are rejected. The rest is read as 16-bit
        /// samples and judged by average magnitude, share of near-silent samples and
        /// sample-to-sample change. Any exception returns false.
        /// </summary>
        private static bool LooksLikeHeaderlessPcm(string inputPath)
        {
            try
            {
                var fileInfo = new FileInfo(inputPath);
                if (fileInfo.Length < 4096 || fileInfo.Length % 2 != 0)
                {
                    return false;
                }

                // The buffer size comes from the file length, capped at 65,536 bytes. The stream
                // is opened with shared read, write and delete access, so another program holding
                // the file open does not block the check.
                byte[] sample = new byte[(int)Math.Min(65536, fileInfo.Length)];
                using (var stream = File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    int read = stream.Read(sample, 0, sample.Length);
                    if (read < 4096)
                    {
                        return false;
                    }
                }

                if (HasKnownAudioContainerHeader(sample))
                {
                    return false;
                }

                int sampleCount = sample.Length / 2;
                long totalAmplitude = 0;
                long totalDelta = 0;
                int nearZero = 0;
                short previous = BitConverter.ToInt16(sample, 0);

                for (int i = 0; i < sampleCount; i++)
                {
                    short value = BitConverter.ToInt16(sample, i * 2);
                    int abs = Math.Abs(value);
                    totalAmplitude += abs;
                    if (abs < 4)
                    {
                        nearZero++;
                    }

                    if (i > 0)
                    {
                        totalDelta += Math.Abs(value - previous);
                    }

                    previous = value;
                }

                double avgAmplitude = totalAmplitude / (double)sampleCount;
                double avgDelta = totalDelta / (double)Math.Max(1, sampleCount - 1);
                double nearZeroRatio = nearZero / (double)sampleCount;

                // All three conditions must hold: average magnitude above 20, fewer than 65% of
                // samples within ±3, and an average step below 3.5 times the average magnitude.
                // Example: average magnitude 1000, 10% near zero and an average step of 800
                // passes, since 800 < 3500. A file of all zeros fails the first test.
                return avgAmplitude > 20 && nearZeroRatio < 0.65 && avgDelta < avgAmplitude * 3.5;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the buffer's first bytes with each listed signature and checks bytes 4..7 for
        /// an ftyp box. A null buffer, or one under 12 bytes, reports no header.
        /// </summary>
        private static bool HasKnownAudioContainerHeader(byte[] data)
        {
            bool StartsWith(byte[] signature)
            {
                if (data.Length < signature.Length)
                {
                    return false;
                }

                for (int i = 0; i < signature.Length; i++)
                {
                    if (data[i] != signature[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            if (data == null || data.Length < 12)
            {
                return false;
            }

            return StartsWith(new byte[] { 0x52, 0x49, 0x46, 0x46 }) || // RIFF
                   StartsWith(new byte[] { 0x49, 0x44, 0x33 }) ||       // ID3
                   StartsWith(new byte[] { 0x66, 0x4C, 0x61, 0x43 }) || // fLaC
                   StartsWith(new byte[] { 0x4F, 0x67, 0x67, 0x53 }) || // OggS
                   StartsWith(new byte[] { 0x30, 0x26, 0xB2, 0x75 }) || // ASF/WMA
                   data[4] == 0x66 && data[5] == 0x74 && data[6] == 0x79 && data[7] == 0x70 || // ftyp box / M4A/MP4
                   StartsWith(new byte[] { 0x2E, 0x73, 0x6E, 0x64 }) || // .snd
                   StartsWith(new byte[] { 0x46, 0x4F, 0x52, 0x4D });   // FORM (AIFF)
        }

        /// <summary>
        /// Reruns FFmpeg with the input declared as raw signed 16-bit little-endian PCM. It tries
        /// five rate and channel pairs in list order and returns the first that exits 0 with a
        /// non-empty file. If all fail, it returns the last stderr. Only the metadata strip and
        /// codec flags from BuildHeaderlessPcmOutputArgs are applied; the user's filters are not.
        /// </summary>
        private static async Task<(bool success, string message)> TryConvertHeaderlessPcmFallbackAsync(
            string inputPath,
            string outputPath,
            AudioConversionOptions? options,
            CancellationToken cancellationToken,
            IProgress<double>? progress = null)
        {
            try
            {
                string? ffmpegPath = FindFFmpegPath();
                if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
                {
                    return (false, "FFmpeg was not available for headerless PCM salvage.");
                }

                string outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                // Order matters: 44100 Hz mono is tried first, and the first pair FFmpeg accepts
                // is kept without comparing it to the others.
                var candidates = new List<(int sampleRate, int channels)>
                {
                    (44100, 1),
                    (48000, 1),
                    (22050, 1),
                    (44100, 2),
                    (48000, 2)
                };

                string outputArgs = BuildHeaderlessPcmOutputArgs(Path.GetExtension(outputPath).ToLowerInvariant(), options);
                string lastError = string.Empty;

                foreach (var (sampleRate, channels) in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Deletes any file left by the previous pair, so the size check below only
                    // sees this attempt's output.
                    CleanupHeaderlessPcmOutput(outputPath);

                    // The raw format, rate and channel count come before -i so they describe the
                    // input. Unlike the main path, no trim, filter or channel option from the user
                    // is added.
                    string args = $"-y -f s16le -ar {sampleRate} -ac {channels} -i \"{inputPath}\" {outputArgs} \"{outputPath}\"";
                    using var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = ffmpegPath,
                            Arguments = args,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };

                    progress?.Report(45);
                    process.Start();
                    ExternalProcessManager.Track(process, "FFmpeg Media Foundation fallback");

                    string stderr = await process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync(cancellationToken);

                    // An attempt counts only when the exit code is 0 and the output is non-empty.
                    if (process.ExitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                    {
                        progress?.Report(100);
                        return (true, $"Recovered as headerless 16-bit PCM ({sampleRate} Hz, {channels} channel(s)).");
                    }

                    lastError = stderr;
                }

                return (false, string.IsNullOrWhiteSpace(lastError)
                    ? "Headerless PCM salvage could not produce an output."
                    : lastError.Trim());
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        private static string BuildHeaderlessPcmOutputArgs(string outputExt, AudioConversionOptions? options)
        {
            // GetMediaFoundationDesiredBitrate returns bit/s, so the value is divided by 1000 and
            // clamped to 64..320 kbps. Opus is further capped at 192 and AAC at 256. Example: a
            // custom 500 kbps becomes 320 for MP3 and 192 for Opus.
            int desiredBitrate = Math.Clamp(GetMediaFoundationDesiredBitrate(options) / 1000, 64, 320);

            // Vorbis uses fixed quality 4 and ignores the bitrate, while unknown extensions only
            // strip metadata.
            return outputExt switch
            {
                ".mp3" => $"-map_metadata -1 -c:a libmp3lame -b:a {desiredBitrate}k",
                ".wav" => "-map_metadata -1 -c:a pcm_s16le",
                ".flac" => "-map_metadata -1 -c:a flac",
                ".ogg" => "-map_metadata -1 -c:a libvorbis -q:a 4",
                ".opus" => $"-map_metadata -1 -c:a libopus -b:a {Math.Min(desiredBitrate, 192)}k",
                ".aac" or ".m4a" => $"-map_metadata -1 -c:a aac -b:a {Math.Min(desiredBitrate, 256)}k",
                ".wma" => $"-map_metadata -1 -c:a wmav2 -b:a {desiredBitrate}k",
                _ => "-map_metadata -1"
            };
        }

        /// <summary>
        /// Removes a partial output before each PCM attempt. Delete errors are ignored, and the
        /// next run overwrites with -y.
        /// </summary>
        private static void CleanupHeaderlessPcmOutput(string outputPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(outputPath) && File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the user's choices for the WAV-staging re-encode, with defaults for null options,
        /// while forcing off metadata preservation, album art, target sizing and ExtraArgs.
        /// Properties not set here, such as OutputFormatOverride and SoundFontPath, keep the values
        /// of a freshly constructed AudioConversionOptions.
        /// </summary>
        private static AudioConversionOptions BuildMediaFoundationSalvageOptions(AudioConversionOptions? options)
        {
            return new AudioConversionOptions
            {
                Quality = options?.Quality ?? AudioConversionOptions.QualityLevel.Medium,
                Channels = options?.Channels ?? AudioConversionOptions.ChannelMode.Original,
                SampleRate = options?.SampleRate ?? "none",
                UseCustomBitrate = options?.UseCustomBitrate ?? false,
                Bitrate = options?.Bitrate ?? 128,
                UseCustomCompression = options?.UseCustomCompression ?? false,
                CompressionLevel = options?.CompressionLevel ?? 75,
                PreserveMetadata = false,
                EmbedAlbumArt = false,
                NormalizeAudio = options?.NormalizeAudio ?? false,
                ApplyNoiseReduction = options?.ApplyNoiseReduction ?? false,
                AdjustVolume = options?.AdjustVolume ?? false,
                VolumeLevel = options?.VolumeLevel ?? 100,
                TrimAudio = options?.TrimAudio ?? false,
                TrimStart = options?.TrimStart ?? "00:00:00",
                TrimEnd = options?.TrimEnd ?? "00:00:00",
                ApplyFade = options?.ApplyFade ?? false,
                FadeInDuration = options?.FadeInDuration ?? 3,
                FadeOutDuration = options?.FadeOutDuration ?? 3,
                AdjustSpeed = options?.AdjustSpeed ?? false,
                SpeedFactor = options?.SpeedFactor ?? 1.0,
                AdjustPitch = options?.AdjustPitch ?? false,
                PitchSemitones = options?.PitchSemitones ?? 0,
                ApplyEqualizer = options?.ApplyEqualizer ?? false,
                BassLevel = options?.BassLevel ?? 0,
                MidLevel = options?.MidLevel ?? 0,
                TrebleLevel = options?.TrebleLevel ?? 0,
                CompressAudio = options?.CompressAudio ?? false,
                CompressionRatio = options?.CompressionRatio ?? 2.0,
                CompressionThreshold = options?.CompressionThreshold ?? -20,
                StereoWidening = options?.StereoWidening ?? false,
                StereoWidth = options?.StereoWidth ?? 0.0,
                FlacCompressionLevel = options?.FlacCompressionLevel ?? 5,
                WavBitDepth = options?.WavBitDepth ?? "Auto",
                OpusVbr = options?.OpusVbr ?? true,
                OpusApplication = options?.OpusApplication ?? "audio",
                UseVorbisQuality = options?.UseVorbisQuality ?? false,
                VorbisQuality = options?.VorbisQuality ?? 5,
                TrimSilence = options?.TrimSilence ?? false,
                TrimSilenceThresholdDb = options?.TrimSilenceThresholdDb ?? -50,
                UseSoxResampler = options?.UseSoxResampler ?? false,
                EnableFastStart = options?.EnableFastStart ?? false,
                OptimizeToTargetSize = false,
                TargetSizeKB = 0,
                TargetSizeUnit = options?.TargetSizeUnit ?? "MB",
                AllowResizeDuringTargetSize = false,
                Mp3EncodingType = options?.Mp3EncodingType ?? "CBR",
                AacProfile = options?.AacProfile ?? "AAC-LC",
                ExtraArgs = string.Empty
            };
        }

        /// <summary>
        /// Returns bits per second: a positive custom bitrate × 1000 (256 gives 256000), otherwise
        /// 96000, 320000 or 192000 by Quality. Medium covers null options and any unlisted level.
        /// </summary>
        private static int GetMediaFoundationDesiredBitrate(AudioConversionOptions? options)
        {
            if (options?.UseCustomBitrate == true && options.Bitrate > 0)
            {
                return options.Bitrate * 1000;
            }

            return (options?.Quality ?? AudioConversionOptions.QualityLevel.Medium) switch
            {
                AudioConversionOptions.QualityLevel.Low => 96000,
                AudioConversionOptions.QualityLevel.High => 320000,
                _ => 192000
            };
        }

        /// <summary>
        /// Allows the alias retry only when the log reads like an unreadable or streamless input
        /// and the current extension is in the candidate list. Both arguments must be non-blank.
        /// </summary>
        private static bool ShouldTryContainerAliasRetry(string inputExt, string errorText)
        {
            if (string.IsNullOrWhiteSpace(inputExt) || string.IsNullOrWhiteSpace(errorText))
            {
                return false;
            }

            bool looksLikeMisnamedContainer =
                errorText.Contains("Unsupported format", StringComparison.OrdinalIgnoreCase) ||
                errorText.Contains("Invalid data found", StringComparison.OrdinalIgnoreCase) ||
                errorText.Contains("does not contain an audio track", StringComparison.OrdinalIgnoreCase) ||
                errorText.Contains("does not contain any stream", StringComparison.OrdinalIgnoreCase) ||
                errorText.Contains("corrupted", StringComparison.OrdinalIgnoreCase);

            if (!looksLikeMisnamedContainer)
            {
                return false;
            }

            string[] aliasCandidates =
            {
                ".wav", ".aac", ".mp3", ".mp4", ".m4a", ".ogg", ".oga", ".wma", ".mka",
                ".mov", ".avi", ".flac", ".opus", ".webm", ".ts"
            };

            return aliasCandidates.Contains(inputExt);
        }

        /// <summary>
        /// Asks ffprobe for the real container, copies the input to a temp file with the matching
        /// extension, and converts that copy with allowContainerAliasRetry set to false. It fails
        /// without copying when nothing is detected or the detected extension equals the current
        /// one. The temp copy is removed in every case.
        /// </summary>
        private static async Task<(bool success, string message)> TryConvertWithDetectedContainerAliasAsync(
            string inputPath,
            string outputPath,
            AudioConversionOptions? options,
            CancellationToken cancellationToken,
            IProgress<double>? progress)
        {
            string? detectedExt = await DetectMediaContainerExtensionAsync(inputPath, cancellationToken);
            string originalExt = Path.GetExtension(inputPath).ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(detectedExt))
            {
                return (false, "Container sniffing could not determine a more accurate source format.");
            }

            // Example: a "track.mp3" that ffprobe reports as "mov,mp4,m4a,3gp,3g2,mj2" maps to
            // .mp4, which differs from .mp3, so it is retried as a .mp4 copy.
            if (string.Equals(detectedExt, originalExt, StringComparison.OrdinalIgnoreCase))
            {
                return (false, $"Container sniffing confirmed the existing source extension ({originalExt}).");
            }

            // A GUID in the name keeps concurrent retries apart. The input is copied rather than
            // renamed, so the original file is left as it was.
            string tempAliasedPath = Path.Combine(Path.GetTempPath(), $"selmelia_audio_alias_{Guid.NewGuid():N}{detectedExt}");
            try
            {
                File.Copy(inputPath, tempAliasedPath, overwrite: true);

                var recoveryResult = await ConvertAudioAsync(
                    tempAliasedPath,
                    outputPath,
                    options,
                    cancellationToken,
                    progress,
                    allowContainerAliasRetry: false);

                if (recoveryResult.success)
                {
                    return (true, $"Recovered by re-trying the source as {detectedExt} after container sniffing.");
                }

                return (false, $"Detected container {detectedExt} retry failed: {recoveryResult.message}");
            }
            finally
            {
                try
                {
                    if (File.Exists(tempAliasedPath))
                    {
                        File.Delete(tempAliasedPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns an extension for ffprobe's format_name. It returns null when the file is
        /// missing, ffprobe exits nonzero, the name is not mapped or any exception occurs,
        /// cancellation included.
        /// </summary>
        private static async Task<string?> DetectMediaContainerExtensionAsync(string inputPath, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return null;
            }

            try
            {
                string ffprobePath = FindFFprobePath();
                var psi = new ProcessStartInfo
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -show_entries format=format_name -of default=nw=1:nk=1 \"{inputPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using var process = new Process { StartInfo = psi };
                process.Start();
                ExternalProcessManager.Track(process, "FFprobe audio sniffing");
                // stdout is read to the end first, then stderr, and only then is the exit awaited.
                string stdout = await process.StandardOutput.ReadToEndAsync();
                _ = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync(cancellationToken);

                if (process.ExitCode != 0)
                {
                    return null;
                }

                return MapDetectedFormatToExtension(stdout);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Tests substrings in a fixed order and returns on the first hit, so ffprobe's
        /// comma-separated name lists map by the earliest rule that matches.
        /// </summary>
        private static string? MapDetectedFormatToExtension(string? formatName)
        {
            string normalized = (formatName ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            if (normalized.Contains("mov") || normalized.Contains("mp4") || normalized.Contains("3gp") || normalized.Contains("3g2") || normalized.Contains("mj2"))
                return ".mp4";
            if (normalized.Contains("wav"))
                return ".wav";
            if (normalized.Contains("mp3"))
                return ".mp3";
            if (normalized.Contains("flac"))
                return ".flac";
            // "ogg" is tested before "opus", so a name containing both returns .ogg.
            if (normalized.Contains("ogg"))
                return ".ogg";
            if (normalized.Contains("opus"))
                return ".opus";
            // "matroska,webm" contains both terms and yields .webm, while a name with only
            // "matroska" yields .mka.
            if (normalized.Contains("matroska") || normalized.Contains("webm"))
                return normalized.Contains("webm") ? ".webm" : ".mka";
            if (normalized.Contains("avi"))
                return ".avi";
            if (normalized.Contains("aac"))
                return ".aac";
            if (normalized.Contains("asf") || normalized.Contains("wma"))
                return ".wma";
            if (normalized.Contains("mpegts"))
                return ".ts";
            if (normalized.Contains("flv"))
                return ".flv";

            return null;
        }
    }
}
