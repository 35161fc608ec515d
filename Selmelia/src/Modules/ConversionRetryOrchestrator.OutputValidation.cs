/*
 * Runs a last-resort salvage attempt for a failed conversion and supplies the checks that decide
 * whether a produced file is usable. The salvage tries three routes in turn: staging the original
 * input, staging a repaired temporary copy, and converting the repaired copy through an
 * intermediate format. It returns on the first route whose output passes validation. The
 * validators work from cheap checks to deep ones: existence and size, then text error pages, magic
 * bytes and a size-ratio rule, then per-extension content checks. Those content checks use
 * hand-written WebP and ICO parsers, ImageSharp, SixLabors.Fonts, a subtitle parser, SharpCompress
 * archive readers, and ffprobe for audio and video streams and durations.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Selmelia.Utilities;
using DocumentFormat.OpenXml.Packaging;
using ExcelDataReader;
using HtmlAgilityPack;
using NAudio.Dsp;
using SixLabors.ImageSharp;
using SixLabors.Fonts;

namespace Selmelia.Modules
{
    /// <summary>
    /// Handles progressive retry orchestration, input repair, and progress-tracking
    /// for the conversion pipeline.
    /// </summary>
    public static partial class ConversionRetryOrchestrator
    {
        /// <summary>
        /// Returns a repaired-success result for the first of three routes that works, or null when
        /// all of them fail. Every success is reported against the original inputPath rather than
        /// the temporary file, so callers never see the temp path.
        /// </summary>
        private static async Task<RetryConversionResult?> TryExhaustiveFinalSalvageAsync(
            string inputPath,
            string outputPath,
            string fileCategory,
            int attemptNumber,
            int attemptsTotal,
            ConversionErrorCategory initialErrorCategory,
            StringBuilder log,
            Func<string, string, CancellationToken, Task<bool>> convertFunc,
            Func<string, string, CancellationToken, StringBuilder, Task<bool>> validateFunc,
            IProgress<double>? progress,
            CancellationToken ct)
        {
            // The retry session moves to this attempt number and cancellation is checked before
            // any conversion work starts.
            CurrentRetryProgressSession.Value?.AdvanceToAttempt(attemptNumber);
            ct.ThrowIfCancellationRequested();
            log.AppendLine();
            log.AppendLine($"=== Attempt {attemptNumber}: Exhaustive salvage (staging, repair, bridge) ===");

            // The first route stages the unmodified input. The returned detail string is logged
            // only when staging fails.
            var (convertedDirect, directStageDetail) = await TryConvertViaFullStagingAsync(
                inputPath, outputPath, convertFunc, validateFunc, log, ct);
            if (convertedDirect)
            {
                return SuccessRepaired(inputPath, outputPath, log, attemptsTotal, $"exhaustive-staging",
                    initialErrorCategory);
            }

            log.AppendLine($"Exhaustive salvage: Staging with original input failed - {directStageDetail}");

            // Declared outside the try block so the finally clause can reach whatever the repair
            // step created, even if staging throws or is cancelled.
            string? tempRepaired = null;
            try
            {
                tempRepaired = await TryRepairInputAsync(inputPath, log, progress, ct);
                // With no repaired file the bridge route cannot run either, so the salvage ends
                // here.
                if (tempRepaired == null)
                {
                    log.AppendLine("Exhaustive salvage: Input repair did not yield a usable temporary file.");
                    return null;
                }

                var (convertedRepaired, repairedStageDetail) = await TryConvertViaFullStagingAsync(
                    tempRepaired, outputPath, convertFunc, validateFunc, log, ct);
                if (convertedRepaired)
                {
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal, "exhaustive-repair-staging",
                        initialErrorCategory, inputWasRepaired: true);
                }

                log.AppendLine($"Exhaustive salvage: Repaired-input staging failed - {repairedStageDetail}");

                // The bridge works from the repaired temp file. Besides the success flag it
                // returns the intermediate format name, which becomes part of the strategy label.
                var (convertedBridge, bridgeFormat) = await ConversionBridge.TryBridgeConversionAsync(
                    tempRepaired, outputPath, fileCategory, convertFunc, ct);
                // A successful bridge conversion is not enough by itself. The output is then
                // validated against the original input, and validation is skipped when the bridge
                // already failed.
                bool bridgeOk = convertedBridge;
                if (bridgeOk)
                    bridgeOk = await validateFunc(outputPath, inputPath, ct, log);
                if (bridgeOk)
                {
                    return SuccessRepaired(inputPath, outputPath, log, attemptsTotal, $"exhaustive-repair-bridge:{bridgeFormat}",
                        initialErrorCategory, inputWasRepaired: true, usedBridgeConversion: true, bridgeFormat: bridgeFormat);
                }

                log.AppendLine("Exhaustive salvage: Repaired-input bridge routes failed.");
                // Removes whatever the bridge route left at outputPath before reporting that the
                // salvage failed.
                CleanupPartialOutput(outputPath);
                return null;
            }
            finally
            {
                // Runs on success, failure and exception alike. The temporary repaired file
                // therefore never outlives this attempt.
                CleanupTempFile(tempRepaired);
            }
        }

        /// <summary>
        /// Validates a video conversion output for structural integrity AND duration.
        /// Animated WebP outputs are rejected when they carry no animation frames.
        /// </summary>
        private static async Task<bool> OutputIsValidForVideoAsync(string outputPath, string inputPath,
            StringBuilder? log)
        {
            // The generic structural check runs first, and a failure there rejects the output
            // before any media-specific probing.
            if (!await ValidateOrRepairOutputAsync(outputPath, inputPath, log: log))
                return false;

            var outputExt = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? string.Empty;
            // WebP is tested before the still-image branch below because ".webp" is also in that
            // list. If the order were reversed, a video-to-WebP output would skip its animation
            // and duration checks.
            if (outputExt == ".webp")
                return await ValidateAnimatedWebpVideoOutputAsync(outputPath, inputPath, log);

            // Other image outputs, such as a GIF or APNG made from a video, are accepted without
            // comparing durations.
            if (IsStillImageMediaOutputExtension(outputExt))
            {
                log?.AppendLine($"[Duration] Skipping duration validation for still/image output {outputExt}.");
                return true;
            }

            // Only the listed container and audio extensions are probed for streams. Any other
            // extension goes straight to the duration comparison.
            if (IsProbeValidatedMediaExtension(outputExt) &&
                !await ValidateMediaOutputProbeAsync(outputPath, outputExt, log))
            {
                return false;
            }

            return await ValidateDurationAsync(outputPath, inputPath, log);
        }

        private static bool IsStillImageMediaOutputExtension(string extension)
        {
            // ".webp" never reaches this branch from the video validator, because the caller
            // handles it first.
            return extension is ".webp" or ".apng" or ".gif" or ".jpg" or ".jpeg" or ".png" or ".bmp"
                or ".tif" or ".tiff" or ".ico" or ".cur";
        }

        /// <summary>
        /// Rejects a WebP output unless it has a valid RIFF structure, at least one animation frame
        /// and nonzero canvas dimensions. It also rejects it when the summed frame durations fall
        /// below half the input duration. Example: a 10 s input with a 4.0 s animation gives a
        /// ratio of 0.4 and is rejected, while a 5.0 s animation gives exactly 0.5 and passes.
        /// </summary>
        private static async Task<bool> ValidateAnimatedWebpVideoOutputAsync(
            string outputPath, string inputPath, StringBuilder? log)
        {
            var info = InspectWebpAnimation(outputPath);
            if (!info.IsValidContainer)
            {
                log?.AppendLine($"[WebP] Output is not a valid WebP container: {info.Error}");
                return false;
            }

            if (!info.IsAnimated || info.FrameCount == 0)
            {
                log?.AppendLine("[WebP] Video-to-WebP output did not contain animation frames.");
                return false;
            }

            if (info.Width <= 0 || info.Height <= 0)
            {
                log?.AppendLine("[WebP] Animated output did not contain valid canvas dimensions.");
                return false;
            }

            double inputDuration = await ProbeDurationSecondsAsync(inputPath);
            // The ratio check is skipped when either duration is 0, which covers both a failed
            // probe of the input and frames that carry no delay.
            if (inputDuration > 0 && info.DurationSeconds > 0 &&
                info.DurationSeconds / inputDuration < 0.5)
            {
                log?.AppendLine($"[WebP] Animation duration ({info.DurationSeconds:F1}s) is less than 50% of input ({inputDuration:F1}s) - rejecting");
                return false;
            }

            log?.AppendLine($"[WebP] Animated output validated: {info.FrameCount} frame(s), {info.Width}x{info.Height}, {info.DurationSeconds:F1}s.");
            return true;
        }

        /// <summary>
        /// Returns the container duration in seconds from ffprobe. It returns 0 for any failure: a
        /// missing path, a missing ffprobe, unparseable output or an exception. Callers treat 0 as
        /// "unknown" rather than as an error.
        /// </summary>
        private static async Task<double> ProbeDurationSecondsAsync(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return 0;

                // Makes sure the bundled FFmpeg tools are unpacked before looking up the ffprobe
                // executable.
                await ToolExtractionService.EnsureExtractedAsync(
                    ToolExtractionService.BundledTool.FFmpeg, default);
                var ffprobe = FileRepairProcessor.FindFFprobePath();
                if (string.IsNullOrWhiteSpace(ffprobe) || !File.Exists(ffprobe))
                    return 0;

                var (_, output, _) = await FileRepairProcessor.RunProcessAsync(
                    ffprobe,
                    $"-v error -show_entries format=duration -of csv=p=0 \"{path}\"",
                    15000, default);
                // Parsing uses the invariant culture so that "12.48" reads correctly on systems
                // whose decimal separator is a comma.
                return double.TryParse(output?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    ? value
                    : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static bool IsProbeValidatedMediaExtension(string extension)
        {
            return extension is ".mp4" or ".m4v" or ".mov" or ".avi" or ".mkv" or ".webm"
                or ".wmv" or ".flv" or ".mpeg" or ".mpg" or ".m2ts" or ".mts" or ".ts" or ".vob"
                or ".ogv" or ".3gp" or ".3g2" or ".amv" or ".qt"
                or ".mp3" or ".wav" or ".m4a" or ".aac" or ".flac" or ".ogg" or ".opus" or ".wma"
                or ".aiff" or ".aif" or ".alac" or ".ac3" or ".eac3" or ".mka";
        }

        /// <summary>
        /// Asks ffprobe for the duration and for each stream's type, dimensions, sample rate and
        /// channel count, printed as key=value lines. A missing ffprobe returns true, deliberately
        /// weakening the check rather than failing every conversion. A nonzero exit, no audio or
        /// video stream, or a video stream without positive dimensions returns false. Audio-only
        /// outputs pass once an audio stream is present.
        /// </summary>
        private static async Task<bool> ValidateMediaOutputProbeAsync(
            string outputPath, string extension, StringBuilder? log)
        {
            try
            {
                await ToolExtractionService.EnsureExtractedAsync(
                    ToolExtractionService.BundledTool.FFmpeg, default);
                var ffprobe = FileRepairProcessor.FindFFprobePath();
                if (string.IsNullOrWhiteSpace(ffprobe) || !File.Exists(ffprobe))
                {
                    log?.AppendLine("[Media Probe] FFprobe was unavailable; falling back to basic output validation.");
                    return true;
                }

                var (exitCode, output, error) = await FileRepairProcessor.RunProcessAsync(
                    ffprobe,
                    $"-v error -show_entries format=duration:stream=codec_type,width,height,sample_rate,channels -of default=noprint_wrappers=1:nokey=0 \"{outputPath}\"",
                    15000, default);

                // A nonzero exit means ffprobe could not parse the file. Its stderr text goes into
                // the log, or a placeholder when stderr is empty.
                if (exitCode != 0)
                {
                    var detail = string.IsNullOrWhiteSpace(error) ? "no probe details returned" : error.Trim();
                    log?.AppendLine($"[Media Probe] Output is not parseable as {extension} media - {detail}");
                    return false;
                }

                // The matches are substring checks on lines such as "codec_type=video", made
                // case-insensitive through ContainsIgnoreCase.
                var hasVideo = ContainsIgnoreCase(output, "codec_type=video");
                var hasAudio = ContainsIgnoreCase(output, "codec_type=audio");
                if (!hasVideo && !hasAudio)
                {
                    log?.AppendLine("[Media Probe] Output had no audio or video streams - rejecting.");
                    return false;
                }

                if (hasVideo)
                {
                    // Width and height are read by key from the same key=value text. A value of 0
                    // or below, for example an unreadable or absent value, rejects the output.
                    var width = ExtractProbeInteger(output, "width");
                    var height = ExtractProbeInteger(output, "height");
                    if (width <= 0 || height <= 0)
                    {
                        log?.AppendLine("[Media Probe] Output video stream had no usable dimensions - rejecting.");
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                log?.AppendLine($"[Media Probe] Validation failed unexpectedly - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs the checks from cheapest to most expensive and stops at the first failure. Any
        /// exception, including an I/O error while reading the file, makes the result false.
        /// </summary>
        private static bool OutputIsValid(string path, string? inputPath = null)
        {
            try
            {
                if (!File.Exists(path))
                    return false;

                var info = new FileInfo(path);
                // An empty file is never a valid output, whatever its extension.
                if (info.Length == 0)
                    return false;

                var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? "";

                // Reject outputs that are actually small text error payloads
                if (IsBinaryOutputExtension(ext) && LooksLikePlainTextErrorPayload(path, info.Length))
                    return false;

                // Check magic bytes for known formats
                if (FileRepairProcessor.FormatSignatures.TryGetValue(ext, out var signatures))
                {
                    // Reads only as many bytes as the longest known signature needs, capped at the
                    // file length. Example: with 4-byte and 8-byte signatures and a 5-byte file,
                    // the header is 5 bytes and only the 4-byte signature can match.
                    var maxSigLen = signatures.Max(s => s.Length);
                    var header = new byte[(int)Math.Min(maxSigLen, info.Length)];
                    using (var fs = File.OpenRead(path))
                        _ = fs.Read(header, 0, header.Length);

                    // A signature longer than the bytes read cannot match, so short files simply
                    // fail the comparison instead of throwing.
                    var matched = signatures.Any(sig =>
                        header.Length >= sig.Length && header.Take(sig.Length).SequenceEqual(sig));

                    if (!matched)
                        return false;
                }

                // Size sanity: reject outputs under 1 KB that are also below 1% of the input size.
                if (ShouldApplyRelativeSizeHeuristic(ext) && inputPath != null && File.Exists(inputPath))
                {
                    var inputSize = new FileInfo(inputPath).Length;
                    // Integer division sets the cutoff, and both conditions must hold. Example: a
                    // 512000-byte input gives 5120, so a 900-byte output is rejected while a
                    // 2000-byte output passes because it is not under 1024. With a 50000-byte
                    // input the cutoff is 500, so an 800-byte output passes.
                    if (info.Length < inputSize / 100 && info.Length < 1024)
                        return false;
                }

                // Attempt type-specific content validation for known-good containers.
                if (!ValidateOutputContents(path, ext, inputPath))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any extension not on the text-like list counts as binary, including unknown ones. An
        /// empty extension counts as not binary, so files without one are never screened for error
        /// payloads.
        /// </summary>
        private static bool IsBinaryOutputExtension(string ext)
        {
            if (string.IsNullOrWhiteSpace(ext))
                return false;

            bool textLike = ext switch
            {
                ".txt" => true,
                ".tsv" => true,
                ".tcx" => true,
                ".csv" => true,
                ".xml" => true,
                ".htm" => true,
                ".svg" => true,
                ".srt" => true,
                ".ssa" => true,
                ".sub" => true,
                ".vtt" => true,
                ".ass" => true,
                ".kml" => true,
                ".gpx" => true,
                ".rtf" => true,
                ".json" => true,
                ".html" => true,
                ".md" => true,
                ".markdown" => true,
                ".geojson" => true,
                _ => false,
            };

            return !textLike;
        }

        /// <summary>
        /// Flags small files that are really a server or tool error page saved under a binary name.
        /// Only files of 1 to 4096 bytes are considered.
        /// </summary>
        private static bool LooksLikePlainTextErrorPayload(string path, long length)
        {
            if (length <= 0 || length > 4096)
                return false;

            try
            {
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length == 0)
                    return false;

                var printable = bytes.Count(b =>
                    b == 9 || b == 10 || b == 13 || (b >= 32 && b <= 126));
                // At least 90% of the bytes must be tab, LF, CR or printable ASCII. Example: a
                // 100-byte file with 91 such bytes continues, while one with 89 is treated as
                // genuine binary data.
                if (printable < bytes.Length * 0.9)
                    return false;

                var text = Encoding.UTF8.GetString(bytes).Trim();
                if (text.Length == 0)
                    return false;

                // "not found" and "404" must match the whole trimmed text. The other markers match
                // anywhere in it, so any small HTML document qualifies.
                return text.Equals("not found", StringComparison.OrdinalIgnoreCase)
                    || text.Equals("404", StringComparison.OrdinalIgnoreCase)
                    || text.IndexOf("404 not found", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("access denied", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("<!doctype html", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Routes each extension to its content validator. Extensions not listed return true, so
        /// only recognised formats receive deep checks. ".txt" goes to the subtitle validator,
        /// which hands it straight to the text-like check.
        /// </summary>
        private static bool ValidateOutputContents(string path, string ext, string? inputPath = null)
        {
            // We already have the extension here; keep this function focused on
            // content-type validation for known-good formats.
            switch (ext)
            {
                case ".png":
                case ".apng":
                case ".webp":
                case ".jpg":
                case ".jpeg":
                case ".gif":
                case ".bmp":
                case ".tiff":
                case ".tga":
                case ".ico":
                case ".cur":
                    return ValidateImageOutput(path);
                case ".svg":
                case ".html":
                case ".htm":
                    return ValidateTextLikeOutput(path);
                case ".srt":
                case ".vtt":
                case ".ass":
                case ".ssa":
                case ".sub":
                case ".txt":
                    return ValidateSubtitleOutput(path, ext);
                case ".ttf":
                case ".otf":
                case ".woff":
                case ".woff2":
                    return ValidateFontOutput(path);
                case ".zip":
                case ".7z":
                case ".rar":
                case ".tar":
                case ".gz":
                case ".bz2":
                case ".xz":
                case ".tgz":
                    return ValidateArchiveOutput(path);
                case ".pdf":
                    return ValidatePdfOutput(path);
                case ".docx":
                case ".docm":
                case ".dotx":
                    return ValidateWordOutput(path, inputPath);
                case ".doc":
                case ".dot":
                    return ValidateLegacyDocOutput(path, inputPath);
                case ".xlsx":
                case ".xltx":
                    return ValidateSpreadsheetOutput(path, inputPath);
                case ".pptx":
                case ".pptm":
                case ".ppsx":
                case ".potx":
                    return ValidatePresentationOutput(path, inputPath);
                case ".odt":
                case ".ods":
                case ".odp":
                case ".ott":
                case ".ots":
                case ".otp":
                    return ValidateOpenDocumentOutput(path);
                case ".epub":
                    return ValidateEpubOutput(path);
                case ".csv":
                case ".json":
                case ".xml":
                case ".md":
                case ".rtf":
                case ".kml":
                case ".geojson":
                case ".gpx":
                case ".tcx":
                    return ValidateTextLikeOutput(path);
                default:
                    return true;
            }
        }

        /// <summary>
        /// ICO/CUR and WebP use the hand-written parsers in this file. Every other image type is
        /// identified by ImageSharp, and every type must report positive width and height.
        /// </summary>
        private static bool ValidateImageOutput(string path)
        {
            try
            {
                var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
                if (ext is ".ico" or ".cur")
                    return ValidateIconContainerOutput(path);
                if (ext == ".webp")
                {
                    var webpInfo = InspectWebpAnimation(path);
                    return webpInfo.IsValidContainer && webpInfo.Width > 0 && webpInfo.Height > 0;
                }

                // Image.Identify reads the image header without decoding pixels. An unknown or
                // corrupt format throws, and the catch below turns that into false.
                var imageInfo = Image.Identify(path);
                return imageInfo != null && imageInfo.Width > 0 && imageInfo.Height > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses the ICONDIR header: reserved 0, type 1 for icons or 2 for cursors, and a nonzero
        /// entry count. It then walks the 16-byte directory entries and accepts the file if at
        /// least one entry points to PNG or DIB data inside the file. Entries that are out of range
        /// are skipped rather than failing the whole file.
        /// </summary>
        private static bool ValidateIconContainerOutput(string path)
        {
            try
            {
                var data = File.ReadAllBytes(path);
                if (data.Length < 6)
                    return false;

                var reserved = BitConverter.ToUInt16(data, 0);
                var type = BitConverter.ToUInt16(data, 2);
                var count = BitConverter.ToUInt16(data, 4);
                if (reserved != 0 || count == 0 || (type != 1 && type != 2))
                    return false;

                // Example: 3 entries need 6 + 3 × 16 = 54 bytes before any image data may start.
                var directorySize = 6 + count * 16;
                if (directorySize > data.Length)
                    return false;

                var validEntries = 0;
                for (int i = 0; i < count; i++)
                {
                    var entryOffset = 6 + i * 16;
                    var bytesInResource = BitConverter.ToUInt32(data, entryOffset + 8);
                    var imageOffset = BitConverter.ToUInt32(data, entryOffset + 12);
                    // The sum is computed as a long so that a large offset plus size cannot wrap
                    // around the 32-bit range and slip past the bounds check.
                    var end = (long)imageOffset + bytesInResource;
                    if (bytesInResource == 0 || imageOffset < directorySize || end > data.Length)
                        continue;

                    var offset = (int)imageOffset;
                    var isPng = bytesInResource >= 8 &&
                        data[offset] == 0x89 && data[offset + 1] == 0x50 &&
                        data[offset + 2] == 0x4E && data[offset + 3] == 0x47 &&
                        data[offset + 4] == 0x0D && data[offset + 5] == 0x0A &&
                        data[offset + 6] == 0x1A && data[offset + 7] == 0x0A;
                    // A DIB payload starts with its header size, which is at least 40 for a
                    // BITMAPINFOHEADER. Smaller values are not accepted as image data.
                    var isDib = bytesInResource >= 40 && BitConverter.ToInt32(data, offset) >= 40;
                    if (isPng || isDib)
                        validEntries++;
                }

                return validEntries > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Result of one WebP inspection. IsValidContainer stays false unless every structural
        /// check passes. Error holds the reason for the first failure, and the other fields keep
        /// whatever was read before that failure.
        /// </summary>
        private sealed class WebpAnimationInfo
        {
            public bool IsValidContainer { get; set; }
            public bool IsAnimated { get; set; }
            public int FrameCount { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public double DurationSeconds { get; set; }
            public string Error { get; set; } = string.Empty;
        }

        /// <summary>
        /// Inspects a WebP file by walking its RIFF chunks and never throws, since every failure is
        /// stored in Error. Animation is detected either from the VP8X flag or from any ANMF frame.
        /// Width and height come from VP8X, or else from the first still-image chunk.
        /// </summary>
        private static WebpAnimationInfo InspectWebpAnimation(string path)
        {
            var info = new WebpAnimationInfo();
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    info.Error = "File does not exist.";
                    return info;
                }

                var data = File.ReadAllBytes(path);
                // The smallest header considered is 30 bytes, and the RIFF and WEBP tags sit at
                // offsets 0 and 8.
                if (data.Length < 30)
                {
                    info.Error = "File is too small to contain a WebP header.";
                    return info;
                }
                if (!ChunkEquals(data, 0, "RIFF") || !ChunkEquals(data, 8, "WEBP"))
                {
                    info.Error = "Missing RIFF/WEBP signature.";
                    return info;
                }

                // The RIFF size field counts every byte after the first 8, so it must equal the
                // file length minus 8. Example: a 1000-byte file needs 992 there. Truncated files
                // and files with trailing data are both rejected.
                var declaredLength = (long)BitConverter.ToUInt32(data, 4) + 8;
                if (declaredLength != data.Length)
                {
                    info.Error = "RIFF size does not match file size.";
                    return info;
                }

                bool hasStillImage = false;
                bool hasAnimationHeader = false;
                long offset = 12;
                // Each chunk is a 4-byte ASCII id, a 4-byte little-endian size and the payload.
                // Walking starts after the 12-byte RIFF/WEBP header.
                while (offset + 8 <= data.Length)
                {
                    var chunkId = Encoding.ASCII.GetString(data, (int)offset, 4);
                    var chunkSize = BitConverter.ToUInt32(data, (int)offset + 4);
                    var payloadOffset = offset + 8;
                    var payloadEnd = payloadOffset + chunkSize;
                    if (payloadEnd > data.Length)
                    {
                        info.Error = $"Chunk {chunkId} extends beyond the file.";
                        return info;
                    }

                    if (chunkId == "VP8X")
                    {
                        if (chunkSize < 10)
                        {
                            info.Error = "VP8X chunk is too small.";
                            return info;
                        }
                        // Bit 0x02 of the VP8X flags byte marks animation. Width and height are
                        // stored minus one as 24-bit values, so the bytes FF 01 00 give 511 + 1 =
                        // 512.
                        var flags = data[(int)payloadOffset];
                        info.IsAnimated = (flags & 0x02) != 0;
                        info.Width = ReadUInt24(data, payloadOffset + 4) + 1;
                        info.Height = ReadUInt24(data, payloadOffset + 7) + 1;
                    }
                    else if (chunkId == "ANIM")
                    {
                        hasAnimationHeader = true;
                    }
                    else if (chunkId == "ANMF")
                    {
                        // An ANMF payload has a 16-byte frame header, with a 24-bit frame duration
                        // in milliseconds at offset 12. The frame's own chunks follow it, and at
                        // least one 8-byte chunk header is required after the frame header.
                        // Example: 30 frames of 100 ms add up to 3.0 seconds.
                        if (chunkSize < 24)
                        {
                            info.Error = "ANMF frame chunk is too small.";
                            return info;
                        }
                        info.IsAnimated = true;
                        info.FrameCount++;
                        info.DurationSeconds += ReadUInt24(data, payloadOffset + 12) / 1000.0;

                        if (!AnimationFrameContainsImage(data, payloadOffset + 16, payloadEnd))
                        {
                            info.Error = "ANMF frame does not contain VP8/VP8L image data.";
                            return info;
                        }
                    }
                    else if (chunkId is "VP8 " or "VP8L")
                    {
                        // Dimensions from a still-image chunk are used only when VP8X has not
                        // already supplied them.
                        hasStillImage = true;
                        if (info.Width <= 0 || info.Height <= 0)
                            TryReadStillWebpDimensions(data, chunkId, payloadOffset, chunkSize, info);
                    }

                    // Chunk payloads are padded to an even length, so an odd size skips one extra
                    // byte before the next chunk id.
                    offset = payloadEnd + (chunkSize % 2);
                }

                // An animated file must have both its ANIM header and at least one frame. A file
                // with the animation flag set but no ANMF chunks is therefore invalid. A
                // non-animated file needs a VP8 or VP8L still image.
                if (info.IsAnimated)
                {
                    if (!hasAnimationHeader)
                    {
                        info.Error = "Animated WebP is missing its ANIM chunk.";
                        return info;
                    }
                    if (info.FrameCount == 0)
                    {
                        info.Error = "Animated WebP has no ANMF frames.";
                        return info;
                    }
                }
                else if (!hasStillImage)
                {
                    info.Error = "WebP has no VP8/VP8L still image chunk.";
                    return info;
                }

                info.IsValidContainer = true;
                return info;
            }
            catch (Exception ex)
            {
                info.Error = ex.Message;
                return info;
            }
        }

        /// <summary>
        /// Walks the sub-chunks inside one ANMF payload and returns true at the first VP8 or VP8L
        /// image chunk. Other sub-chunks, such as alpha data, are skipped. A sub-chunk that runs
        /// past the frame's end, or a frame with no image chunk, gives false.
        /// </summary>
        private static bool AnimationFrameContainsImage(byte[] data, long start, long end)
        {
            long offset = start;
            while (offset + 8 <= end)
            {
                var chunkId = Encoding.ASCII.GetString(data, (int)offset, 4);
                var length = BitConverter.ToUInt32(data, (int)offset + 4);
                var payloadStart = offset + 8;
                var payloadEnd = payloadStart + length;
                if (payloadEnd > end)
                    return false;
                if (chunkId is "VP8 " or "VP8L")
                    return true;

                offset = payloadEnd + (length % 2);
            }

            return false;
        }

        private static bool ChunkEquals(byte[] data, int offset, string expected)
        {
            // The bounds check comes first, so an offset too close to the end yields false instead
            // of an exception.
            return offset >= 0 && offset + expected.Length <= data.Length &&
                Encoding.ASCII.GetString(data, offset, expected.Length) == expected;
        }

        /// <summary>
        /// Reads a little-endian 24-bit value, for example 10 27 00 gives 10000. The caller must
        /// ensure three bytes exist at the offset.
        /// </summary>
        private static int ReadUInt24(byte[] data, long offset)
        {
            int index = (int)offset;
            return data[index] | (data[index + 1] << 8) | (data[index + 2] << 16);
        }

        /// <summary>
        /// Fills in dimensions from a still-image chunk when VP8X is absent. VP8L (lossless) starts
        /// with the byte 0x2F, followed by 14-bit width-minus-one and height-minus-one packed low
        /// bit first. Example: b0 = 0xFF and b1 = 0x01 give width 1 + 511 = 512. VP8 (lossy) stores
        /// 16-bit width and height at payload offsets 6 and 8, after the frame tag and start code,
        /// and the 0x3FFF mask removes the two scaling bits.
        /// </summary>
        private static void TryReadStillWebpDimensions(byte[] data, string chunkId, long payloadStart, uint chunkSize, WebpAnimationInfo info)
        {
            try
            {
                int p = (int)payloadStart;
                if (chunkId == "VP8L" && chunkSize >= 5 && data[p] == 0x2F)
                {
                    var b0 = data[p + 1];
                    var b1 = data[p + 2];
                    var b2 = data[p + 3];
                    var b3 = data[p + 4];
                    info.Width = 1 + (((b1 & 0x3F) << 8) | b0);
                    info.Height = 1 + (((b3 & 0x0F) << 10) | (b2 << 2) | ((b1 & 0xC0) >> 6));
                }
                else if (chunkId == "VP8 " && chunkSize >= 10)
                {
                    info.Width = BitConverter.ToUInt16(data, p + 6) & 0x3FFF;
                    info.Height = BitConverter.ToUInt16(data, p + 8) & 0x3FFF;
                }
            }
            catch
            {
                // Dimensions are best-effort.
            }
        }

        /// <summary>
        /// ".txt" uses the plain text check. Other subtitle formats pass as soon as any of the
        /// candidate encodings parses at least one cue. Otherwise only the WEBVTT and [Script Info]
        /// header markers can rescue a file, so an unparseable ".srt" or ".sub" fails.
        /// </summary>
        private static bool ValidateSubtitleOutput(string path, string ext)
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length == 0)
                    return false;

                if (ext == ".txt")
                    return ValidateTextLikeOutput(path);

                // On .NET Core and later, Windows code pages such as 1252 are available only
                // through this provider, and without it GetEncoding(1252) below would throw.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                foreach (var enc in new[]
                {
                    Encoding.UTF8,
                    Encoding.Unicode,
                    Encoding.GetEncoding(1252),
                    Encoding.Default
                })
                {
                    try
                    {
                        using var ms = new MemoryStream(bytes);
                        // Parse errors under one encoding are swallowed so the next encoding can
                        // be tried.
                        var items = new SubtitlesParser.Classes.Parsers.SubParser().ParseStream(ms, enc, null);
                        if (items != null && items.Count > 0)
                            return true;
                    }
                    catch { }
                }

                var text = Encoding.UTF8.GetString(bytes);
                if (ext == ".vtt" && text.Contains("WEBVTT", StringComparison.OrdinalIgnoreCase))
                    return true;
                if ((ext == ".ass" || ext == ".ssa") && text.Contains("[Script Info]", StringComparison.OrdinalIgnoreCase))
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The font passes if SixLabors.Fonts can load it and it yields at least one family.
        /// Loading failures throw and become false.
        /// </summary>
        private static bool ValidateFontOutput(string path)
        {
            try
            {
                var collection = new FontCollection();
                collection.Add(path);
                return collection.Families.Any();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the archive for random access and requires at least one file entry whose stream
        /// can be opened and read. Reading one byte makes the library actually start decoding that
        /// entry. An archive that opens but contains only directories returns false without trying
        /// the stream fallback. Any exception, however, falls through to the forward-only reader.
        /// </summary>
        private static bool ValidateArchiveOutput(string path)
        {
            try
            {
                using var archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(path);
                var firstEntry = archive.Entries.FirstOrDefault(entry => !entry.IsDirectory);
                if (firstEntry == null)
                    return false;

                using var stream = firstEntry.OpenEntryStream();
                _ = stream.ReadByte();
                return true;
            }
            catch
            {
                // Compressed tarballs (tar.gz, tar.bz2) open only as a forward-only stream.
                return ValidateArchiveOutputAsStream(path);
            }
        }

        /// <summary>
        /// Reads the archive forward-only and accepts it once the first non-directory entry can be
        /// opened and read. Reaching the end without such an entry, or any exception, gives false.
        /// </summary>
        private static bool ValidateArchiveOutputAsStream(string path)
        {
            try
            {
                using var file = File.OpenRead(path);
                using var reader = SharpCompress.Readers.ReaderFactory.OpenReader(file);
                while (reader.MoveToNextEntry())
                {
                    if (reader.Entry.IsDirectory) continue;
                    using var stream = reader.OpenEntryStream();
                    _ = stream.ReadByte();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
