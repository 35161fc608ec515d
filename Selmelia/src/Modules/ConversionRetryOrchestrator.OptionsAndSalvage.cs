/*
 * Gives the retry chains the pieces they combine: copies of each options type via a
 * MemberwiseClone obtained by reflection, Simplify methods that reset quality, hardware and effect
 * settings in place, text and extension checks over tool error output, FFmpeg salvage routes,
 * input repair into a temp copy, and eBook salvage. Every FFmpeg route goes through
 * RunFfmpegAsync, which extracts the bundled FFmpeg before running one process with a fixed
 * timeout. A route counts as successful only when its output file exists and is non-empty. Temp
 * files and folders sit in the system temp path under GUID names, and the only shared state is
 * static read-only lookup fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using Selmelia.Utilities;
using Selmelia.Views;

namespace Selmelia.Modules
{
    /// <summary>
    /// Option cloning and simplification, media salvage helpers, input repair and the native
    /// eBook salvage routes used by the retry chains.
    /// </summary>
    public static partial class ConversionRetryOrchestrator
    {
        // -------------------- Options --------------------

        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

        /// <summary>
        /// Field-by-field copy, so a retry can change settings without touching the caller's object.
        /// </summary>
        private static T ShallowCopy<T>(T options) where T : class => (T)MemberwiseCloneMethod.Invoke(options, null)!;

        /// <summary>
        /// A null argument is replaced by a fresh default instance before copying, so the result is
        /// never null. Being a memberwise copy, it still shares any reference-typed member with the
        /// original, so only reassigning such a member stays isolated from the caller.
        /// </summary>
        private static VideoConversionOptions CloneVideoOptions(VideoConversionOptions options) => ShallowCopy(options ?? new VideoConversionOptions());
        private static AudioConversionOptions CloneAudioOptions(AudioConversionOptions options) => ShallowCopy(options ?? new AudioConversionOptions());
        private static ImageConversionOptions CloneImageOptions(ImageConversionOptions options) => ShallowCopy(options ?? new ImageConversionOptions());
        private static ConversionOptions CloneDocumentOptions(ConversionOptions options) => ShallowCopy(options ?? new ConversionOptions());
        private static ArchiveConversionOptions CloneArchiveOptions(ArchiveConversionOptions options) => ShallowCopy(options ?? new ArchiveConversionOptions());
        private static FontConversionOptions CloneFontOptions(FontConversionOptions options) => ShallowCopy(options ?? new FontConversionOptions());
        private static SubtitleConversionOptions CloneSubtitleOptions(SubtitleConversionOptions options) => ShallowCopy(options ?? new SubtitleConversionOptions());
        /// <summary>
        /// Model options use the type's own Clone instead of ShallowCopy, with null replaced by a
        /// default instance in the same way.
        /// </summary>
        private static ModelConversionOptions CloneModelOptions(ModelConversionOptions options) => (options ?? new ModelConversionOptions()).Clone();

        /// <summary>No hardware acceleration, low quality, no filters, stream copy off.</summary>
        private static void SimplifyVideoOptions(VideoConversionOptions o)
        {
            // Mutates the object in place; settings not listed here keep whatever value they
            // already had.
            o.UseHardwareAcceleration = false;
            o.Quality = VideoConversionOptions.QualityLevel.Low;
            o.UseTwoPassEncoding = false;
            o.OptimizeToTargetSize = false;
            o.UseCustomBitrate = false;
            o.UseCustomCompression = false;
            o.CustomResolution = false;
            o.Deinterlace = false;
            o.Denoise = false;
            o.Brightness = 0;
            o.Contrast = 0;
            o.Saturation = 0;
            o.MirrorH = false;
            o.MirrorV = false;
            o.Rotation = "None";
            o.CopyVideo = false;
            o.CopyAudio = false;
            o.PixelFormat = string.Empty;
            o.FrameRate = 0;
        }

        /// <summary>Low quality, no effects.</summary>
        private static void SimplifyAudioOptions(AudioConversionOptions o)
        {
            o.Quality = AudioConversionOptions.QualityLevel.Low;
            o.UseCustomBitrate = false;
            o.UseCustomCompression = false;
            o.OptimizeToTargetSize = false;
            o.NormalizeAudio = false;
            o.ApplyNoiseReduction = false;
            o.AdjustVolume = false;
            o.ApplyFade = false;
            o.AdjustSpeed = false;
            o.AdjustPitch = false;
            o.ApplyEqualizer = false;
            o.CompressAudio = false;
            o.StereoWidening = false;
            o.TrimSilence = false;
            o.UseSoxResampler = false;
        }

        /// <summary>Low quality, no enhancements.</summary>
        private static void SimplifyImageOptions(ImageConversionOptions o)
        {
            o.Quality = ImageConversionOptions.QualityLevel.Low;
            o.UseHardwareAcceleration = false;
            o.UseCustomCompression = false;
            o.OptimizeToTargetSize = false;
            o.ApplySharpen = false;
            o.ColorMode = ImageConversionOptions.ColorHandling.KeepOriginal;
            o.HighColorFidelity = false;
            o.EnableHdrProcessing = false;
        }

        /// <summary>Low quality, no images, continue on error.</summary>
        private static void SimplifyDocumentOptions(ConversionOptions o)
        {
            o.Quality = ConversionOptions.DocumentQuality.Low;
            o.OptimizeImages = false;
            o.ExtractImagesToFolder = false;
            o.ContinueOnError = true;
            o.UseOCR = false;
            o.OcrEnabled = false;
            o.SplitDocumentEnabled = false;
            o.OptimizeToTargetSize = false;
            o.PdfStandard = ConversionOptions.PdfCompliance.None;
        }

        /// <summary>Plain single-volume archive with default compression.</summary>
        private static void SimplifyArchiveOptions(ArchiveConversionOptions o)
        {
            o.Method = ArchiveConversionOptions.CompressionMethod.Default;
            o.Compression = ArchiveConversionOptions.CompressionLevel.Medium;
            o.UseCustomCompression = false;
            o.OptimizeToTargetSize = false;
            o.SplitArchive = false;
            o.SolidCompression = false;
            o.ThreadCount = 0;
        }

        // -------------------- Small helpers --------------------

        private static bool ContainsIgnoreCase(string? text, string value) =>
            !string.IsNullOrEmpty(text) && text.Contains(value, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Finds a line of the form key=digits in ffprobe-style key=value output and returns the
        /// number. It returns 0 when the output is empty, the key is absent, the value is not all
        /// digits, or the number overflows int. The key is regex-escaped so characters such as '.'
        /// match literally. Example: output "width=1920\r\nheight=1080" with key "width" gives
        /// 1920, because \s* absorbs the carriage return before the end-of-line anchor.
        /// </summary>
        private static int ExtractProbeInteger(string? probeOutput, string key)
        {
            if (string.IsNullOrEmpty(probeOutput)) return 0;
            var match = Regex.Match(probeOutput, $@"^{Regex.Escape(key)}=(\d+)\s*$", RegexOptions.Multiline);
            return match.Success && int.TryParse(match.Groups[1].Value, out var value) ? value : 0;
        }

        /// <summary>
        /// Entries carry the leading dot, as Path.GetExtension returns it, and the set compares
        /// case-insensitively, so ".MP3" matches.
        /// </summary>
        private static readonly HashSet<string> AudioOutputExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".wav", ".flac", ".aac", ".m4a", ".m4b", ".ogg", ".oga", ".opus", ".wma", ".aiff", ".aif", ".ac3", ".eac3", ".amr", ".alac", ".mka", ".ape", ".wv", ".au" };

        /// <summary>
        /// A null or empty extension, as for a path without one, is never treated as audio.
        /// </summary>
        private static bool IsAudioContainerExtension(string? extension) =>
            !string.IsNullOrEmpty(extension) && AudioOutputExtensions.Contains(extension);

        private static bool IsAudioOnlyOutputFormat(string outputPath) =>
            IsAudioContainerExtension(Path.GetExtension(outputPath));

        /// <summary>
        /// Matches if any listed phrase appears anywhere in the error text, ignoring case; null or
        /// empty text never matches.
        /// </summary>
        private static bool LooksLikeUndecodableCodecFailure(string? errorText) =>
            ContainsIgnoreCase(errorText, "decoder not found") ||
            ContainsIgnoreCase(errorText, "no decoder") ||
            ContainsIgnoreCase(errorText, "unknown codec") ||
            ContainsIgnoreCase(errorText, "could not find codec parameters") ||
            ContainsIgnoreCase(errorText, "codec not currently supported") ||
            ContainsIgnoreCase(errorText, "unsupported codec") ||
            ContainsIgnoreCase(errorText, "fourcc") ||
            ContainsIgnoreCase(errorText, "codec tag");

        /// <summary>
        /// Known container headers: the extensions that carry them, the magic bytes and their
        /// offset, and a name that completes "its contents are actually ...".
        /// </summary>
        private static readonly (string[] Ext, byte[] Magic, int Offset, string Name)[] ContainerSignatures =
        {
            (new[] { ".mp4", ".m4v", ".mov", ".m4a", ".3gp", ".m4b" }, Encoding.ASCII.GetBytes("ftyp"), 4, "an MP4/QuickTime file"),
            (new[] { ".mkv", ".webm", ".mka" }, new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, 0, "a Matroska/WebM file"),
            (new[] { ".avi", ".wav", ".webp" }, Encoding.ASCII.GetBytes("RIFF"), 0, "a RIFF (AVI/WAV/WebP) file"),
            (new[] { ".flv" }, Encoding.ASCII.GetBytes("FLV"), 0, "a Flash video"),
            (new[] { ".wmv", ".wma", ".asf" }, new byte[] { 0x30, 0x26, 0xB2, 0x75 }, 0, "a Windows Media file"),
            (new[] { ".flac" }, Encoding.ASCII.GetBytes("fLaC"), 0, "a FLAC audio file"),
            (new[] { ".ogg", ".oga", ".ogv", ".opus" }, Encoding.ASCII.GetBytes("OggS"), 0, "an Ogg media file"),
            (new[] { ".png" }, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, "a PNG image"),
            (new[] { ".jpg", ".jpeg", ".jfif", ".jpe" }, new byte[] { 0xFF, 0xD8, 0xFF }, 0, "a JPEG image"),
            (new[] { ".gif" }, Encoding.ASCII.GetBytes("GIF8"), 0, "a GIF image"),
            (new[] { ".pdf" }, Encoding.ASCII.GetBytes("%PDF"), 0, "a PDF document"),
            (new[] { ".zip", ".docx", ".xlsx", ".pptx", ".epub", ".cbz", ".odt", ".ods", ".odp" }, new byte[] { 0x50, 0x4B, 0x03, 0x04 }, 0, "a ZIP-based file"),
            (new[] { ".7z", ".cb7" }, new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }, 0, "a 7-Zip archive"),
            (new[] { ".rar", ".cbr" }, Encoding.ASCII.GetBytes("Rar!"), 0, "a RAR archive"),
        };

        /// <summary>
        /// A slide counts as readable when any DrawingML text element holds non-whitespace text, or
        /// when the slide part has at least one image part even without text. A null Slide returns
        /// false.
        /// </summary>
        private static bool SlidePartHasReadableText(SlidePart slidePart)
        {
            var slide = slidePart.Slide;
            if (slide == null) return false;
            return slide.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text))
                || slidePart.ImageParts.Any();
        }

        /// <summary>
        /// A cell counts as readable when its CellValue or inline string is non-blank. A
        /// shared-string cell passes through its CellValue, which holds the index, so the shared
        /// string table is never read here.
        /// </summary>
        private static bool WorksheetHasReadableText(WorksheetPart worksheetPart)
        {
            var sheet = worksheetPart.Worksheet;
            if (sheet == null) return false;
            return sheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().Any(c =>
                (c.CellValue != null && !string.IsNullOrWhiteSpace(c.CellValue.Text)) ||
                (c.InlineString != null && !string.IsNullOrWhiteSpace(c.InlineString.InnerText)));
        }

        /// <summary>
        /// Rejects an output whose duration is under half the source's; when either duration is
        /// unknown the check passes, except that a known source with an unreadable output fails.
        /// </summary>
        private static async Task<bool> ValidateDurationAsync(string outputPath, string inputPath, StringBuilder? log)
        {
            double inputDuration = await ProbeDurationSecondsAsync(inputPath);
            // A source duration of 0 or less is treated as unknown, and the check passes without
            // probing the output.
            if (inputDuration <= 0)
                return true;
            double outputDuration = await ProbeDurationSecondsAsync(outputPath);
            // An unreadable output duration passes only when ffprobe itself is absent, since then
            // no duration could be read at all. With ffprobe present, the output is rejected.
            if (outputDuration <= 0)
            {
                if (FileRepairProcessor.FindFFprobePath() == null) return true;
                log?.AppendLine("[Duration] Output duration could not be read - rejecting.");
                return false;
            }
            // Example: a 120 s source with a 50 s output gives 0.42 and is rejected, while a 60 s
            // output gives exactly 0.5 and passes because the comparison is strict. Outputs longer
            // than the source are never rejected.
            if (outputDuration / inputDuration < 0.5)
            {
                log?.AppendLine($"[Duration] Output duration ({outputDuration:F1}s) is less than 50% of input ({inputDuration:F1}s) - rejecting");
                return false;
            }
            return true;
        }

        // -------------------- FFmpeg salvage --------------------

        private static async Task<(int ExitCode, string Error)> RunFfmpegAsync(string arguments, int timeoutMs, CancellationToken ct)
        {
            // The bundled FFmpeg is extracted before its path is looked up, and the cancellation
            // token is passed to both the extraction and the process run.
            await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.FFmpeg, ct);
            var ffmpeg = VideoProcessor.FindFFmpegPath();
            // Standard output is discarded, because FFmpeg writes its diagnostics to standard
            // error. Only the exit code and the error text are returned.
            var (exit, _, error) = await FileRepairProcessor.RunProcessAsync(ffmpeg, arguments, timeoutMs, ct);
            return (exit, error);
        }

        /// <summary>
        /// Writes a temp PNG scaled down to fit maxWidth x maxHeight (never enlarged); null when
        /// FFmpeg could not decode the image.
        /// </summary>
        private static Task<string?> TryDownscaleImageViaFfmpegAsync(string inputPath, int maxWidth, int maxHeight, CancellationToken ct) =>
            TryScaleImageAsync(inputPath, $"scale='min({maxWidth},iw)':'min({maxHeight},ih)':force_original_aspect_ratio=decrease", ct);

        /// <summary>
        /// Halves each dimension with truncation, clamped to at least 1 pixel: 3001x2001 becomes
        /// 1500x1000, and a 1x1 image stays 1x1.
        /// </summary>
        private static Task<string?> TryDownscaleImageHalfViaFfmpegAsync(string inputPath, CancellationToken ct) =>
            TryScaleImageAsync(inputPath, "scale='max(1,trunc(iw/2))':'max(1,trunc(ih/2))'", ct);

        /// <summary>
        /// Shared by both downscale helpers. It runs FFmpeg with the given filter and a two-minute
        /// timeout. On success the caller is left holding the temp PNG; on a non-zero exit, a
        /// missing file or an empty file, the temp file is deleted and null is returned.
        /// </summary>
        private static async Task<string?> TryScaleImageAsync(string inputPath, string filter, CancellationToken ct)
        {
            // The GUID name keeps concurrent calls from writing to the same temp file.
            var temp = Path.Combine(Path.GetTempPath(), $"selmelia_scaled_{Guid.NewGuid():N}.png");
            // -frames:v 1 keeps only the first frame, so multi-frame input yields a single still.
            // -y lets FFmpeg write without prompting.
            var (exit, _) = await RunFfmpegAsync($"-y -i \"{inputPath}\" -vf \"{filter}\" -frames:v 1 \"{temp}\"", 120000, ct);
            if (exit == 0 && File.Exists(temp) && new FileInfo(temp).Length > 0)
                return temp;
            CleanupTempFile(temp);
            return null;
        }

        /// <summary>
        /// Codec tags mapped to FFmpeg decoder names and looked up case-insensitively. For example,
        /// a tag reported as "XVID" finds the "xvid" entry and forces the mpeg4 decoder.
        /// </summary>
        private static readonly Dictionary<string, string> VideoDecodersByTag = new(StringComparer.OrdinalIgnoreCase)
        {
            ["mp4v"] = "mpeg4", ["xvid"] = "mpeg4", ["divx"] = "mpeg4", ["dx50"] = "mpeg4", ["fmp4"] = "mpeg4",
            ["avc1"] = "h264", ["h264"] = "h264", ["x264"] = "h264",
            ["hvc1"] = "hevc", ["hev1"] = "hevc",
            ["mjpg"] = "mjpeg", ["jpeg"] = "mjpeg",
            ["vp08"] = "vp8", ["vp09"] = "vp9", ["av01"] = "libdav1d",
        };

        /// <summary>
        /// Audio tags mapped to decoder names the same way, and also compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string> AudioDecodersByTag = new(StringComparer.OrdinalIgnoreCase)
        {
            ["mp4a"] = "aac", ["samr"] = "amrnb", ["sawb"] = "amrwb", ["alac"] = "alac",
            [".mp3"] = "mp3", ["ac-3"] = "ac3", ["ec-3"] = "eac3", ["opus"] = "opus", ["fLaC"] = "flac",
        };

        /// <summary>
        /// Reads the first stream's codec tag of the given type ("v" or "a") with ffprobe.
        /// </summary>
        private static async Task<string?> ProbeCodecTagAsync(string inputPath, string streamType, CancellationToken ct)
        {
            var ffprobe = FileRepairProcessor.FindFFprobePath();
            // Without ffprobe there is no tag, and callers take their unknown-tag path instead of
            // throwing.
            if (ffprobe == null) return null;
            // Only the first stream of the requested type is selected, output is printed as bare
            // key=value lines, and the timeout is 15 seconds.
            var (exit, output, _) = await FileRepairProcessor.RunProcessAsync(ffprobe,
                $"-v error -select_streams {streamType}:0 -show_entries stream=codec_tag_string,codec_name -of default=noprint_wrappers=1 \"{inputPath}\"", 15000, ct);
            if (exit != 0) return null;
            // A missing codec_tag_string line yields an empty group value, which the next line
            // treats as no tag.
            var tag = Regex.Match(output, @"^codec_tag_string=(.+)$", RegexOptions.Multiline).Groups[1].Value.Trim();
            // Values starting with '[' are treated as no tag, since ffprobe prints non-printable
            // tag bytes in bracketed numeric form.
            return string.IsNullOrEmpty(tag) || tag.StartsWith("[") ? null : tag;
        }

        /// <summary>
        /// Re-encodes with the input decoder forced from the stream's FourCC, for files whose tag
        /// FFmpeg does not map to a decoder on its own.
        /// </summary>
        private static async Task<bool> TryForcedDecoderReencodeAsync(string inputPath, string outputPath, bool audioSideOnly, StringBuilder log, CancellationToken ct)
        {
            // The video tag is probed on both paths, but only the video path uses it to force a
            // decoder; the audio-side path just logs it.
            var tag = await ProbeCodecTagAsync(inputPath, "v", ct);
            // The trailing space lets the argument sit directly before -i; it is empty when the
            // tag is unknown. Example: tag "avc1" gives "-c:v h264 ".
            string forced = tag != null && VideoDecodersByTag.TryGetValue(tag, out var decoder) ? $"-c:v {decoder} " : string.Empty;
            log.AppendLine($"Forced decoder: {(forced.Length > 0 ? forced.Trim() : "none (unknown tag " + (tag ?? "?") + ")")}");
            // With no known decoder the video re-encode has nothing to force, so it stops. The
            // audio-side path carries on because it drops video anyway.
            if (forced.Length == 0 && !audioSideOnly) return false;

            // On the video path, '?' makes audio optional, so a file without audio still encodes.
            // The audio-side path keeps only the first audio stream and leaves the codec to
            // FFmpeg's default for the output extension.
            var outputArgs = audioSideOnly
                ? "-vn -map 0:a:0?"
                : "-map 0:v:0 -map 0:a? -c:v libx264 -preset veryfast -pix_fmt yuv420p -c:a aac";
            // Placed before -i, -c:v selects the input decoder rather than the encoder, and
            // -err_detect ignore_err keeps decoding past bitstream errors. The timeout is 30
            // minutes.
            var (exit, error) = await RunFfmpegAsync(
                $"-y -err_detect ignore_err {(audioSideOnly ? string.Empty : forced)}-i \"{inputPath}\" {outputArgs} \"{outputPath}\"", 1800000, ct);
            if (exit != 0) log.AppendLine($"Forced decoder re-encode failed: {TrimError(error)}");
            // A zero exit code still counts as failure if the output file is missing or empty.
            return exit == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
        }

        private static async Task<bool> TryForcedAudioDecoderReencodeAsync(string inputPath, string outputPath, StringBuilder log, CancellationToken ct)
        {
            var tag = await ProbeCodecTagAsync(inputPath, "a", ct);
            // Unlike the video variant, an unknown or missing audio tag ends the attempt here.
            if (tag == null || !AudioDecodersByTag.TryGetValue(tag, out var decoder))
            {
                log.AppendLine($"Forced audio decoder: no decoder known for tag {tag ?? "?"}");
                return false;
            }
            log.AppendLine($"Forced audio decoder: {decoder}");
            // -c:a before -i forces the audio decoder. The audio mapping has no '?', so a file
            // without an audio stream makes FFmpeg fail.
            var (exit, error) = await RunFfmpegAsync($"-y -err_detect ignore_err -c:a {decoder} -i \"{inputPath}\" -vn -map 0:a:0 \"{outputPath}\"", 1800000, ct);
            if (exit != 0) log.AppendLine($"Forced audio decoder re-encode failed: {TrimError(error)}");
            return exit == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
        }

        /// <summary>
        /// Last-ditch extraction with every error-tolerance flag: corrupt packets dropped, missing
        /// timestamps regenerated, decode errors ignored.
        /// </summary>
        private static async Task<bool> TryRawStreamExtractionAsync(string inputPath, string outputPath, bool audioOnly, StringBuilder log, CancellationToken ct)
        {
            // Both mappings are optional, so whichever of the first video and first audio stream
            // exist are kept. The ultrafast preset favours speed over output size.
            var outputArgs = audioOnly
                ? "-vn -map 0:a:0?"
                : "-map 0:v:0? -map 0:a:0? -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac";
            // The larger muxing queue lets streams whose packets arrive far out of step still be
            // muxed instead of ending the run.
            var (exit, error) = await RunFfmpegAsync(
                $"-y -fflags +genpts+discardcorrupt+igndts -err_detect ignore_err -i \"{inputPath}\" {outputArgs} -max_muxing_queue_size 4096 \"{outputPath}\"", 1800000, ct);
            if (exit != 0) log.AppendLine($"Raw stream extraction failed: {TrimError(error)}");
            return exit == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
        }

        /// <summary>
        /// Reduces the error text to its last non-empty line. Splitting on '\n' and then trimming
        /// also removes a trailing '\r'. Example: "frame=...\nConversion failed!\n" gives
        /// "Conversion failed!", and null or empty text gives "no details".
        /// </summary>
        private static string TrimError(string? error)
        {
            var lines = (error ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return lines.Length == 0 ? "no details" : lines[^1].Trim();
        }

        // -------------------- Input repair --------------------

        /// <summary>
        /// Analyses the input and repairs every fixable issue into a temp copy with the same
        /// extension. Returns that copy's path, or null when nothing could be repaired.
        /// </summary>
        private static async Task<string?> TryRepairInputAsync(string inputPath, StringBuilder log, IProgress<double>? progress, CancellationToken ct)
        {
            log.AppendLine();
            log.AppendLine("=== Input repair ===");
            // Analysis runs without a progress reporter. Only issues flagged fixable are passed
            // on, so unfixable ones never reach RepairFileAsync.
            var report = await FileRepairProcessor.AnalyzeFileAsync(inputPath, null, ct);
            var fixable = report.Issues.Where(i => i.IsFixable).ToList();
            if (fixable.Count == 0)
            {
                log.AppendLine($"Repair: no fixable issues found ({report.Summary})");
                return null;
            }

            // The GUID-named copy keeps the input's extension; for example, clip.mp4 becomes
            // selmelia_repaired_ followed by 32 hex digits and .mp4.
            var temp = Path.Combine(Path.GetTempPath(), $"selmelia_repaired_{Guid.NewGuid():N}{Path.GetExtension(inputPath)}");
            var result = await FileRepairProcessor.RepairFileAsync(inputPath, temp, fixable, null, ct);
            // Applied and failed fixes are both logged, even when the repair as a whole succeeds.
            foreach (var fix in result.FixesApplied) log.AppendLine($"Repair applied: {fix}");
            foreach (var fix in result.FixesFailed) log.AppendLine($"Repair failed: {fix}");
            // The copy is used only if the repair reports success, the file is non-empty, and
            // IsRepeatedArtifactPair does not flag this input/output pair under the "input-repair"
            // key.
            if (result.Success && File.Exists(temp) && new FileInfo(temp).Length > 0 && !IsRepeatedArtifactPair("input-repair", inputPath, temp, out _))
                return temp;

            log.AppendLine($"Repair: {(string.IsNullOrEmpty(result.ErrorMessage) ? "no usable repaired copy" : result.ErrorMessage)}");
            // A partial or rejected temp file is deleted before returning null, so the caller
            // receives a temp file only on success.
            CleanupTempFile(temp);
            return null;
        }

        // -------------------- eBook --------------------

        private static bool ShouldPrioritizeEpubRepair(string inputPath, string? failure)
        {
            // Only inputs with an .epub extension qualify, compared case-insensitively.
            if (!string.Equals(Path.GetExtension(inputPath), ".epub", StringComparison.OrdinalIgnoreCase)) return false;
            // Any listed substring in the failure text, ignoring case, selects EPUB repair first.
            // The match is loose, so any message mentioning "temp" or "extract" also qualifies,
            // while null text never does.
            return ContainsIgnoreCase(failure, "container.xml") || ContainsIgnoreCase(failure, "badzipfile") ||
                   ContainsIgnoreCase(failure, "bad zip") || ContainsIgnoreCase(failure, "zipfile") ||
                   ContainsIgnoreCase(failure, "not a zip") || ContainsIgnoreCase(failure, "mimetype") ||
                   ContainsIgnoreCase(failure, "opf") || ContainsIgnoreCase(failure, "extract") ||
                   ContainsIgnoreCase(failure, "temp") || ContainsIgnoreCase(failure, "crc");
        }

        /// <summary>
        /// Captures the option name after "no such option:", so "no such option: --foo-bar" yields
        /// "--foo-bar". The regex is compiled once and shared as a static field.
        /// </summary>
        private static readonly Regex UnsupportedCalibreOption = new(@"no such option:\s*(--[\w-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Copies the options without every Calibre option that the failure text names as
        /// unsupported. False when the text names none that are set.
        /// </summary>
        private static bool TryBuildEbookCompatibilityRetryOptions(string? failure, Dictionary<string, string>? options,
            out Dictionary<string, string>? compatibleOptions, out string reason)
        {
            compatibleOptions = null;
            reason = string.Empty;
            // Null options or empty failure text leave the outputs as null and empty and return
            // false.
            if (options == null || string.IsNullOrEmpty(failure)) return false;
            // Only names that are actual keys of options count, using that dictionary's own
            // comparer, and repeated names in the text are collapsed case-insensitively.
            var rejected = UnsupportedCalibreOption.Matches(failure).Select(m => m.Groups[1].Value)
                .Where(o => options.ContainsKey(o)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (rejected.Count == 0) return false;
            // Works on a copy, so the caller's dictionary is left unchanged. Example: failure "no
            // such option: --foo" with options {--foo, --bar} returns {--bar} and the reason
            // "removed unsupported option(s) --foo".
            compatibleOptions = new Dictionary<string, string>(options);
            foreach (var option in rejected) compatibleOptions.Remove(option);
            reason = $"removed unsupported option(s) {string.Join(", ", rejected)}";
            return true;
        }

        /// <summary>
        /// The entries are lower-case and are matched after ToLowerInvariant on each entry's
        /// extension, so pages named ".PNG" also count.
        /// </summary>
        private static readonly string[] ComicImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };

        /// <summary>
        /// Extracts the comic's pages in natural name order and writes them to a PDF.
        /// </summary>
        private static bool TryConvertComicArchiveToPdf(string inputPath, string outputPath, StringBuilder log, CancellationToken ct, IProgress<double>? progress)
        {
            // A unique extraction folder, removed in the finally block whatever the outcome.
            var tempDir = Path.Combine(Path.GetTempPath(), $"selmelia_comic_{Guid.NewGuid():N}");
            try
            {
                Directory.CreateDirectory(tempDir);
                var pages = new List<string>();
                using (var archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(inputPath))
                {
                    // Directories, keyless entries and non-image files are skipped. The rest are
                    // ordered by key with NaturalPathComparer, and that order becomes the page
                    // order of the PDF.
                    foreach (var entry in archive.Entries.Where(e => !e.IsDirectory && e.Key != null
                                 && ComicImageExtensions.Contains(Path.GetExtension(e.Key).ToLowerInvariant()))
                                 .OrderBy(e => e.Key, NaturalPathComparer.Instance))
                    {
                        ct.ThrowIfCancellationRequested();
                        // Pages are written under sequential five-digit names (00000.jpg,
                        // 00001.png, ...) rather than their archive keys. Nested folders or
                        // clashing names in the archive therefore cannot collide, and the file
                        // names keep the sorted order.
                        var page = Path.Combine(tempDir, $"{pages.Count:D5}{Path.GetExtension(entry.Key)}");
                        using (var source = entry.OpenEntryStream())
                        using (var target = File.Create(page))
                            source.CopyTo(target);
                        pages.Add(page);
                    }
                }
                log.AppendLine($"Comic salvage: {pages.Count} page image(s) found");
                progress?.Report(50);
                // Progress reaches 50 even when no pages are found. An archive without images
                // fails here, before the PDF writer is called.
                if (pages.Count == 0) return false;
                bool ok = DocumentProcessor.ConvertImagesToPdf(pages.ToArray(), outputPath, "High");
                progress?.Report(100);
                // The writer's result and a non-empty output file are both required.
                return ok && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller, while any other exception is logged and
                // turned into false.
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"Comic salvage failed: {ex.Message}");
                return false;
            }
            finally
            {
                // Errors during deletion are ignored, so they cannot replace the method's result.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        /// <summary>
        /// Reads every XHTML/HTML document that can still be read from the EPUB (in spine order
        /// when the OPF survives, else by name) and writes TXT or HTML directly, or PDF/DOCX from
        /// the recovered HTML.
        /// </summary>
        private static async Task<bool> TrySalvageEpubContentToOutputAsync(string inputPath, string outputPath, StringBuilder log, CancellationToken ct)
        {
            // Content documents are keyed by archive path with '/' separators and looked up
            // case-insensitively. order holds the spine paths from the OPF and stays empty if none
            // is read.
            var documents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> order = new();
            try
            {
                using var archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(inputPath);
                foreach (var entry in archive.Entries.Where(e => !e.IsDirectory && e.Key != null))
                {
                    ct.ThrowIfCancellationRequested();
                    var ext = Path.GetExtension(entry.Key!).ToLowerInvariant();
                    // Only HTML-family documents and the OPF are read; every other entry is
                    // skipped.
                    if (ext is not (".xhtml" or ".html" or ".htm" or ".opf")) continue;
                    // One unreadable entry is skipped silently, so the rest of the archive can
                    // still be salvaged.
                    try
                    {
                        using var reader = new StreamReader(entry.OpenEntryStream());
                        var text = reader.ReadToEnd();
                        // If the archive holds more than one OPF, the last one read sets the
                        // order.
                        if (ext == ".opf")
                        {
                            // Spine hrefs are relative to the OPF's folder, so that folder is
                            // prefixed. Example: an OPF at OEBPS/content.opf with itemref
                            // idref="c1" and item id="c1" href="Text/ch%201.xhtml" gives
                            // OEBPS/Text/ch 1.xhtml, matching the document key.
                            var baseDir = Path.GetDirectoryName(entry.Key!)?.Replace('\\', '/') ?? string.Empty;
                            // The pattern needs id to come before href inside the item tag. Items
                            // written the other way round are not mapped, and their spine entries
                            // drop out.
                            var hrefs = Regex.Matches(text, @"<item\b[^>]*\bid=""([^""]+)""[^>]*\bhref=""([^""]+)""", RegexOptions.IgnoreCase)
                                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value, StringComparer.Ordinal);
                            // Itemrefs whose idref has no mapped item produce null and are
                            // filtered out.
                            order = Regex.Matches(text, @"<itemref\b[^>]*\bidref=""([^""]+)""", RegexOptions.IgnoreCase)
                                .Select(m => hrefs.TryGetValue(m.Groups[1].Value, out var href) ? (baseDir.Length > 0 ? baseDir + "/" : string.Empty) + Uri.UnescapeDataString(href) : null)
                                .Where(h => h != null).Select(h => h!).ToList();
                        }
                        else
                        {
                            documents[entry.Key!.Replace('\\', '/')] = text;
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failing to open or enumerate the archive ends the route; the filter leaves
                // cancellation to propagate.
                log.AppendLine($"EPUB salvage: archive unreadable - {ex.Message}");
                return false;
            }

            // Spine documents that were actually read come first, in spine order. Every other
            // document follows, sorted by key with NaturalPathComparer, so content missing from
            // the spine is still included.
            var ordered = order.Where(documents.ContainsKey).Concat(documents.Keys.Where(k => !order.Contains(k)).OrderBy(k => k, NaturalPathComparer.Instance)).ToList();
            // Takes everything from the first <body ...> tag to the last </body>. Documents
            // without such a pair become empty, and bodies that are blank once tags are stripped,
            // such as image-only pages, are dropped.
            var bodies = ordered.Select(k => Regex.Match(documents[k], @"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                .Select(m => m.Success ? m.Groups[1].Value : string.Empty)
                .Where(b => !string.IsNullOrWhiteSpace(Regex.Replace(b, "<[^>]+>", string.Empty)))
                .ToList();
            log.AppendLine($"EPUB salvage: {bodies.Count} readable content document(s)");
            if (bodies.Count == 0) return false;

            // Builds one HTML page, titled with the HTML-encoded input file name and with an <hr/>
            // between documents, that every output type starts from.
            var html = "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"/><title>" +
                       System.Net.WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(inputPath)) + "</title></head><body>\n" +
                       string.Join("\n<hr/>\n", bodies) + "\n</body></html>";
            var outputExt = Path.GetExtension(outputPath).ToLowerInvariant();
            if (outputExt == ".txt")
            {
                // Closing p, heading and div tags and <br> become newlines before the remaining
                // tags are stripped. Entities are decoded only afterwards, so "&lt;b&gt;" survives
                // as literal text instead of being removed as a tag. Example: "<p>A</p><p>B</p>"
                // gives "A\nB\n".
                var text = System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"</p>|<br\s*/?>|</h\d>|</div>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", string.Empty));
                // Runs of three or more newlines shrink to one blank line, and both ends are
                // trimmed.
                await File.WriteAllTextAsync(outputPath, Regex.Replace(text, @"\n{3,}", "\n\n").Trim(), ct);
                return true;
            }
            if (outputExt is ".html" or ".htm")
            {
                await File.WriteAllTextAsync(outputPath, html, ct);
                return true;
            }

            // Any other extension, not only PDF or DOCX, goes through a temp HTML file and
            // DocumentProcessor.ConvertDocumentAsync. The finally block deletes that file on
            // success, failure or cancellation.
            var tempHtml = Path.Combine(Path.GetTempPath(), $"selmelia_epub_salvage_{Guid.NewGuid():N}.html");
            try
            {
                await File.WriteAllTextAsync(tempHtml, html, ct);
                var (ok, error) = await DocumentProcessor.ConvertDocumentAsync(tempHtml, outputPath, null, null, ct);
                if (!ok) log.AppendLine($"EPUB salvage: HTML bridge to {outputExt} failed - {error}");
                // Success needs both the converter's result and a non-empty output file.
                return ok && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            finally
            {
                CleanupTempFile(tempHtml);
            }
        }
    }
}
