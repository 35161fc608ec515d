/*
 * Converts video files by building FFmpeg command lines and running ffmpeg.exe as a child process,
 * with ffprobe used to read duration, pixel format and alpha. ConvertAsync is the main entry
 * point. BuildArgs turns VideoConversionOptions and the target format into one argument string
 * plus a hardware fallback chain, and the call then goes to TwoPassEncodeAsync, to
 * ConvertMediaAsync for DNx targets and DVD sources, or to a direct run. Every ffmpeg launch goes
 * through RunFFmpegProcessAsync, which reports a percentage parsed from stderr and kills stalled
 * or timed-out processes. A failed run deletes its partial output and tries the next codec, ending
 * with a plain software re-encode in TryStreamCompatibilitySalvageAsync. The DVD helpers at the
 * end resolve .ifo files to their VOB parts and write concat lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Utilities;
using Selmelia.Views;

namespace Selmelia.Modules
{
    /// <summary>
    /// Selects the fixed DNx command lines in ConvertMediaAsync. BuildArgs sets DNxHD or DNxHR only
    /// when the target format string is exactly "dnxhd" or "dnxhr". Any value other than None also
    /// sends ConvertAsync away from the direct and two-pass paths.
    /// </summary>
    public enum DNxConversionType
    {
        None,
        DNxHD,
        DNxHR
    }

    /// <summary>
    /// Holds no per-conversion fields. Every method is static, and each conversion carries its
    /// state through parameters and locals, starting its own ffmpeg and ffprobe processes.
    /// </summary>
    public static class VideoProcessor
    {
        /// <summary>
        /// Order is preference. SelectHardwareCodec returns the first entry that IsEncoderAllowed
        /// accepts, so with hardware on and every encoder supported h264_nvenc wins, then h264_qsv,
        /// then h264_amf. GetSoftwareFallbackForPriorityList maps this list to libx264 because its
        /// first entry contains "h264".
        /// </summary>
        private static readonly string[] HardwareH264Priority = new[] { "h264_nvenc", "h264_qsv", "h264_amf" };
        private static readonly string[] HardwareHevcPriority = new[] { "hevc_nvenc", "hevc_qsv", "hevc_amf" };
        /// <summary>
        /// Unlike the H.264 and HEVC lists, this one starts with a software encoder.
        /// IsEncoderAllowed accepts any non-hardware name, so SelectHardwareCodec returns
        /// libvpx-vp9 from this list even when hardware acceleration is on, and vp9_qsv appears
        /// only as a fallback.
        /// </summary>
        private static readonly string[] HardwareVp9Priority = new[] { "libvpx-vp9", "vp9_qsv" };
        /// <summary>
        /// AAC at 192k is the default audio encoding. GetAudioBitrateForCodec gives Opus the lower
        /// 128k and Vorbis its own 160k.
        /// </summary>
        private const string DefaultAudioCodec = "aac";
        private const string DefaultAudioBitrate = "192k";
        private const string DefaultAudioBitrateOpus = "128k";
        /// <summary>
        /// CRF form for software encoders and CQ form for NVENC. ConvertMediaAsync hands these to
        /// FFmpegArgumentBuilder as the GPU and CPU quality choices for the primary and fallback
        /// commands.
        /// </summary>
        private const string DefaultCpuVideoQuality = "-crf 20";
        private const string DefaultGpuVideoQuality = "-cq 20";
        /// <summary>
        /// NVENC preset and tuning used for the h264_nvenc primary in ConvertMediaAsync.
        /// GetPresetForCodec and GetTuneForCodec also return them for NVENC at the middle quality
        /// level.
        /// </summary>
        private const string DefaultGpuPreset = "p5";
        private const string DefaultGpuTuning = "hq";
        /// <summary>
        /// Used by RunFFmpegProcessAsync when no timeout is passed. No call in this class passes
        /// one, so each ffmpeg run gets its own four hours: each fallback, each salvage attempt and
        /// each pass of a two-pass encode.
        /// </summary>
        private static readonly TimeSpan DefaultFFmpegTimeout = TimeSpan.FromHours(4); // Real conversions are routinely longer than two hours.
        /// <summary>
        /// The stall monitor checks this every 30 seconds against the time of the last stderr line
        /// of any kind. A silent process is therefore killed after between ten minutes and ten and
        /// a half minutes of silence.
        /// </summary>
        private static readonly TimeSpan ProgressTimeout = TimeSpan.FromMinutes(10); // Max time without FFmpeg stderr progress

        /// <summary>
        /// Carries BuildArgs output to ConvertAsync. ExtraArgs holds everything that goes between
        /// the input and the output path, and InputOptions goes before -i. BuildArgs does not set
        /// TotalDurationSeconds, so it stays zero and ConvertAsync probes the duration itself.
        /// </summary>
        private sealed class BuildResult
        {
            public string ExtraArgs { get; set; } = string.Empty;
            public string BaseArgs { get; set; } = string.Empty;
            public string InputOptions { get; set; } = string.Empty;
            public DNxConversionType ConversionType { get; set; }
            /// <summary>
            /// Codecs to try in order after the primary fails, taken from
            /// BuildHardwareFallbackChain. ConvertAsync swaps each of them into the -c:v token of
            /// ExtraArgs.
            /// </summary>
            public IReadOnlyList<string>? HardwareFallbackCandidates { get; set; }
            public string? TargetFormatHint { get; set; }
            public double TotalDurationSeconds { get; set; }
            /// <summary>
            /// True when the chosen codec name contains nvenc, qsv or amf. ConvertAsync uses it
            /// only to rule out two-pass encoding.
            /// </summary>
            public bool IsHardwareEncoding { get; set; }
            public bool IsImageFormat { get; set; }
        }

        /// <summary>
        /// Callback shape that takes the richer ConversionProgress record. The conversion methods
        /// in this class report plain percentages through IProgress&lt;double&gt;.
        /// </summary>
        public delegate void ProgressCallback(ConversionProgress progress);

        /// <summary>
        /// Merges filter into an existing "-vf" entry of parts or adds a new one, since a later -vf
        /// would replace an earlier one. Example: parts holding -vf "scale=1280:-2" and filter
        /// "fps=15" become -vf "scale=1280:-2,fps=15". The old value is read after the
        /// four-character "-vf " prefix and stripped of its quotes before the comma join.
        /// </summary>
        private static void AddOrAppendVideoFilter(List<string> parts, string filter)
        {
            // A blank filter adds nothing, so callers can pass conditional results without
            // checking them.
            if (string.IsNullOrWhiteSpace(filter)) return;

            // Case-insensitive search for the first part that starts with "-vf ". Only that entry
            // is extended.
            var existing = parts.FindIndex(p => p.StartsWith("-vf ", StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                var val = parts[existing].Substring(4).Trim();
                val = val.Trim('"');
                parts[existing] = $"-vf \"{val},{filter}\"";
            }
            else
            {
                parts.Add($"-vf \"{filter}\"");
            }
        }

        /// <summary>
        /// Main video conversion method that accepts VideoConversionOptions
        /// </summary>
        public static async Task<bool> ConvertAsync(
            string inputPath,
            string outputPath,
            VideoConversionOptions options,
            CancellationToken cancellationToken = default,
            IProgress<double>? progress = null)
        {
            // Returns true on success and throws when every attempt fails. The two-pass branch is
            // the exception: it returns false on failure. Options must not be null. The paths are
            // not validated on the direct path; ConvertMediaAsync does its own checks.
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // Detect hardware encoder availability (cached probe, fast after first run)
            HardwareEncoderCapabilities? hwCaps = null;
            // The probe result only narrows which hardware encoders are allowed. If the probe
            // throws, hwCaps stays null, and IsEncoderAllowed then accepts every hardware encoder
            // whenever UseHardwareAcceleration is set.
            try
            {
                hwCaps = await HardwareEncoderDetector.GetCapabilitiesAsync(forceRefresh: false);
            }
            catch (Exception)
            {
                // Fallback to configured hw preference if probe troubled
            }

            // The target format comes only from the output extension without its dot. For example,
            // "clip.webm" gives "webm", which BuildArgs maps to codecs, containers and per-format
            // blocks.
            var toFormat = Path.GetExtension(outputPath)?.TrimStart('.') ?? "mp4";
            var args = BuildArgs(inputPath, toFormat, options, hwCaps);
            // BuildArgs leaves this at zero, so the probe below normally supplies the duration.
            // Without a positive duration, RunFFmpegProcessAsync reports no percentage at all.
            double totalDurationSeconds = args.TotalDurationSeconds;

            if (totalDurationSeconds <= 0.0)
            {
                try
                {
                    // A failed probe costs only the progress reporting, not the conversion.
                    var meta = await GetVideoMetadataAsync(inputPath, cancellationToken);
                    if (meta != null && meta.Duration > 0.0)
                    {
                        totalDurationSeconds = meta.Duration;
                    }
                }
                catch (Exception)
                {
                    // ignore metadata extraction failures
                }
            }

            // Two-pass runs only for a software re-encode into an ordinary video file. It is ruled
            // out for stream copy, GIF, WebP, APNG, hardware encoders, DNx and DVD sources. It is
            // requested either directly or by target-size mode, whose -b:v and -maxrate values
            // BuildArgs has already put into ExtraArgs.
            var enableTwoPass = (options.UseTwoPassEncoding || options.OptimizeToTargetSize) &&
                                !options.CopyVideo &&
                                !args.IsImageFormat &&
                                !args.IsHardwareEncoding &&
                                args.ConversionType == DNxConversionType.None &&
                                !IsDvdFile(inputPath);

            if (enableTwoPass)
            {
                // Two-pass has no fallback chain and no salvage step, so its boolean result is
                // returned as it is.
                return await TwoPassEncodeAsync(inputPath, outputPath, args.ExtraArgs, args.InputOptions, cancellationToken, progress, totalDurationSeconds);
            }

            // DNx targets and DVD sources (.ifo, .bup, .vob, .vro) go to ConvertMediaAsync. It
            // validates the paths, handles VOB concat lists and builds its own fallback commands
            // from the hardware candidates.
            if (args.ConversionType != DNxConversionType.None || IsDvdFile(inputPath))
            {
                return await ConvertMediaAsync(
                    inputPath,
                    outputPath,
                    args.ExtraArgs,
                    args.InputOptions,
                    args.ConversionType,
                    cancellationToken,
                    args.TargetFormatHint,
                    args.HardwareFallbackCandidates,
                    progress,
                    totalDurationSeconds);
            }

            string ffmpegPath;
            int exitCode;
            string stdError;
            {
                ffmpegPath = FindFFmpegPath();
                // Command shape is input options, -i input, encoding arguments, then the output
                // path. Trim removes the leading space when InputOptions is empty.
                var primaryArguments = $"{args.InputOptions} -i \"{inputPath}\" {args.ExtraArgs} \"{outputPath}\"".Trim();

                var outputDirectory = Path.GetDirectoryName(outputPath);
                // The direct path creates a missing output folder itself, because it skips the
                // writability check that ConvertMediaAsync performs.
                if (!string.IsNullOrEmpty(outputDirectory) && !Directory.Exists(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                try
                {
                    (exitCode, stdError) = await RunFFmpegProcessAsync(ffmpegPath, primaryArguments, cancellationToken, progress: progress, totalDurationSeconds: totalDurationSeconds);
                }
                catch (OperationCanceledException)
                {
                    // On cancellation the partial output is removed before the exception travels
                    // on. The three attempts wait 100 ms and then 200 ms, which covers a file
                    // still held open while ffmpeg is being killed.
                    TryDeleteFile(outputPath, 3, 100);
                    throw;
                }

                // Exit code 0 is the only success test on this path; the output file itself is not
                // inspected.
                if (exitCode == 0) return true;
            }

            // GPU primary failed — clean up partial output and try fallback codecs
            TryDeleteFile(outputPath, 3, 100);

            // Fallbacks reuse ExtraArgs with only the codec swapped. The primary codec is the
            // token after the first "-c:v". For example, "-y -c:v h264_nvenc -c:a aac -cq 20"
            // yields h264_nvenc.
            if (args.HardwareFallbackCandidates != null && args.HardwareFallbackCandidates.Count > 0)
            {
                string? primaryCodec = null;
                if (!string.IsNullOrEmpty(args.ExtraArgs))
                {
                    // The string is split on single spaces, so the codec is found only when "-c:v"
                    // and its value are separate tokens, which is how BuildArgs writes them.
                    var argParts = args.ExtraArgs.Split(' ');
                    for (int i = 0; i < argParts.Length - 1; i++)
                    {
                        if (argParts[i] == "-c:v")
                        {
                            primaryCodec = argParts[i + 1];
                            break;
                        }
                    }
                }

                // Every candidate writes to the same output path, so a failed attempt's file is
                // deleted before the next one starts.
                foreach (var fallbackCodec in args.HardwareFallbackCandidates)
                {
                    var fallbackArgs = args.ExtraArgs;
                    // Plain text replacement, for example "-c:v h264_nvenc" becomes "-c:v
                    // h264_qsv". NVENC-only options such as -cq 20 and -preset p5 are then
                    // stripped, and -hwaccel cuda is dropped from the input options unless the
                    // fallback is also NVENC.
                    if (!string.IsNullOrEmpty(fallbackArgs) && primaryCodec != null)
                        fallbackArgs = fallbackArgs.Replace($"-c:v {primaryCodec}", $"-c:v {fallbackCodec}");
                    fallbackArgs = StripEncoderSpecificOptions(fallbackArgs, primaryCodec, fallbackCodec);
                    string fallbackInputOptions = AdjustInputOptionsForCodec(args.InputOptions, fallbackCodec);
                    var fallbackCmd = $"{fallbackInputOptions} -i \"{inputPath}\" {fallbackArgs} \"{outputPath}\"".Trim();

                    try
                    {
                        (exitCode, stdError) = await RunFFmpegProcessAsync(ffmpegPath, fallbackCmd, cancellationToken, progress: progress, totalDurationSeconds: totalDurationSeconds);
                    }
                    catch (OperationCanceledException)
                    {
                        TryDeleteFile(outputPath, 3, 100);
                        throw;
                    }

                    if (exitCode == 0) return true;
                    // The failed fallback's output is deleted here so the next candidate or the
                    // salvage step starts without a half-written file.
                    TryDeleteFile(outputPath, 3, 100);
                }
            }

            // All hardware and direct attempts failed — try stream-compat salvage
            if (await TryStreamCompatibilitySalvageAsync(ffmpegPath, inputPath, args.InputOptions, outputPath,
                cancellationToken, progress, totalDurationSeconds))
            {
                return true;
            }

            // exitCode and stdError describe the last primary or fallback run. The salvage
            // attempts discard their own results and do not update them.
            throw new Exception($"FFmpeg conversion failed (exit code {exitCode}).\nError: {stdError}");
        }

        /// <summary>
        /// Turns options and a target format into one ffmpeg argument string, in a fixed order. The
        /// steps are codec choice and overrides, rate control, pixel format, filters, frame rate,
        /// audio and container flags. Per-format blocks come last and add arguments only where
        /// earlier steps did not. It blocks on ffprobe through GetVideoMetadataAsync and
        /// Detect10BitContent, and for target sizing also through GetVideoDurationSync.
        /// </summary>
        private static BuildResult BuildArgs(string inputPath, string toFormat, VideoConversionOptions options, HardwareEncoderCapabilities? hwCaps)
        {
            // A 10-bit source moves an automatic H.264 choice to HEVC in GetCodecForFormat and
            // also suppresses the CUDA decoder option below.
            bool is10BitContent = Detect10BitContent(inputPath);
            // Probe failures leave sourceHasAlpha false, so an input that cannot be probed is
            // encoded as opaque.
            bool sourceHasAlpha = false;
            try
            {
                // Blocks on the async probe, because BuildArgs itself is synchronous.
                var meta = GetVideoMetadataAsync(inputPath).GetAwaiter().GetResult();
                if (meta != null) sourceHasAlpha = meta.HasAlpha;
            }
            catch (Exception) { }

            string normalizedFormat = (toFormat ?? "mp4").ToLowerInvariant();
            string desiredExtension = GetFileExtensionForFormat(normalizedFormat);
            bool targetIsWebmContainer = string.Equals(desiredExtension, ".webm", StringComparison.OrdinalIgnoreCase);
            bool targetIsOgvContainer = string.Equals(desiredExtension, ".ogv", StringComparison.OrdinalIgnoreCase);
            bool targetIsAmvContainer = string.Equals(desiredExtension, ".amv", StringComparison.OrdinalIgnoreCase);
            // AMV values are computed up front because they appear in three places: -r, -ar and
            // -block_size. Example: FrameRate 24 gives 25 fps and a block size of 22050 / 25 = 882
            // samples.
            int amvFrameRate = targetIsAmvContainer ? GetAmvCompatibleFrameRate(options.FrameRate) : 0;
            int amvSampleRate = targetIsAmvContainer ? 22050 : 0;
            int amvBlockSize = targetIsAmvContainer ? GetAmvBlockSize(amvSampleRate, amvFrameRate) : 0;
            bool isGif = normalizedFormat == "gif";
            bool isWebp = normalizedFormat == "webp";
            bool isApng = normalizedFormat == "apng";
            bool isImageFormat = isGif || isWebp || isApng;
            // Path.ChangeExtension turns "dummy" into, for example, "dummy.mp4".
            // GetAudioCodecForContainer needs that because it reads a path's extension, not a
            // format name.
            string targetExtensionLower = Path.ChangeExtension("dummy", desiredExtension);

            string videoCodec;
            // Automatic or empty picks the codec from the format. A named codec honours the
            // hardware switch only for H.264 and H.265, and an unknown name falls back to the
            // format-based choice.
            if (options.VideoCodec == "Automatic" || string.IsNullOrEmpty(options.VideoCodec))
            {
                videoCodec = GetCodecForFormat(normalizedFormat, is10BitContent, options.UseHardwareAcceleration, hwCaps);
            }
            else
            {
                // VP9, AV1, ProRes and DNxHD names map to fixed software encoders. H.264 and H.265
                // go through SelectHardwareCodec only when hardware is enabled, and otherwise use
                // libx264 or libx265 directly.
                videoCodec = options.VideoCodec switch
                {
                    "H.264" => options.UseHardwareAcceleration ? SelectHardwareCodec(HardwareH264Priority, options.UseHardwareAcceleration, hwCaps) : "libx264",
                    "H.265" => options.UseHardwareAcceleration ? SelectHardwareCodec(HardwareHevcPriority, options.UseHardwareAcceleration, hwCaps) : "libx265",
                    "VP9" => "libvpx-vp9",
                    "AV1" => "libaom-av1",
                    "ProRes" => "prores_ks",
                    "DNxHD" => "dnxhd",
                    _ => GetCodecForFormat(normalizedFormat, is10BitContent, options.UseHardwareAcceleration, hwCaps)
                };
            }

            // Override codec for alpha preservation which might not be possible with H.264/H.265/GPU encoders
            if (sourceHasAlpha)
            {
                // Alpha remapping applies only to Automatic; an explicitly chosen codec is kept
                // even if it drops transparency. For mov, mkv and mp4 targets, a codec outside the
                // isAlphaSupported list is replaced. The other containers keep the automatic
                // codec.
                if (options.VideoCodec == "Automatic" || string.IsNullOrEmpty(options.VideoCodec))
                {
                    bool isAlphaSupported = videoCodec == "prores_ks" || videoCodec == "qtrle" || videoCodec == "libvpx-vp9" || videoCodec == "libwebp" || videoCodec == "apng" || videoCodec == "gif" || videoCodec == "png";
                    if (!isAlphaSupported)
                    {
                        // Choose best alpha-enabled codec for the target container if Automatic
                        string? alphaCodec = normalizedFormat switch
                        {
                            "mov" => "qtrle",
                            "mkv" => "libvpx-vp9",
                            "mp4" => "png",
                            _ => null
                        };
                        if (alphaCodec != null)
                        {
                            videoCodec = alphaCodec;
                        }
                    }
                }
            }

            // Override codec for image sequences
            if (isGif && !string.Equals(videoCodec, "gif", StringComparison.OrdinalIgnoreCase))
            {
                // Image targets force their own encoder whatever was chosen above. A GIF target
                // with VideoCodec "H.264" still encodes with gif.
                videoCodec = "gif";
            }
            else if (isWebp && !string.Equals(videoCodec, "libwebp", StringComparison.OrdinalIgnoreCase))
            {
                videoCodec = "libwebp";
            }
            else if (isApng && !string.Equals(videoCodec, "apng", StringComparison.OrdinalIgnoreCase))
            {
                videoCodec = "apng";
            }

            // The chain leaves out the chosen codec and every encoder IsEncoderAllowed rejects,
            // then ends with the matching software encoder. Example: h264_nvenc on a machine
            // reporting QSV and AMF gives h264_qsv, h264_amf, libx264. Codecs such as libx264 or
            // prores_ks map to an empty priority list for non-WebM formats, so they get no
            // fallbacks.
            var hardwareFallbackCandidates = BuildHardwareFallbackChain(
                GetPriorityListForCodec(videoCodec, normalizedFormat),
                videoCodec,
                options.UseHardwareAcceleration,
                hwCaps);
            string inputOptions = string.Empty;
            // Error-tolerant mode regenerates missing timestamps and discards corrupt packets
            // instead of stopping on decoder errors.
            if (options.ErrorTolerantMode)
            {
                inputOptions = "-fflags +genpts+discardcorrupt -err_detect ignore_err";
            }

            // Inject native nvcuda hardware decoder if all GPU conditions are met (unbound by csp src bit depth)
            if (options.UseHardwareAcceleration && !is10BitContent && videoCodec.Contains("nvenc", StringComparison.OrdinalIgnoreCase) && IsEncoderAllowed(videoCodec, options.UseHardwareAcceleration, hwCaps))
            {
                // CUDA decoding is added only for an NVENC encoder that IsEncoderAllowed accepts
                // and an 8-bit source. Fallbacks to other encoders remove it again through
                // AdjustInputOptionsForCodec.
                inputOptions = (inputOptions.Length > 0 ? inputOptions + " " : "") + "-hwaccel cuda";
            }

            // These are plain substring tests, so any codec name containing nvenc, qsv or amf
            // counts. The flag only disables two-pass encoding.
            bool isHardwareEncoding = videoCodec.Contains("nvenc") || videoCodec.Contains("qsv") || videoCodec.Contains("amf");
            bool targetIsDvdVob = string.Equals(desiredExtension, ".vob", StringComparison.OrdinalIgnoreCase);

            string audioCodec;
            // Automatic audio follows the output container. For example, ".avi" gives libmp3lame
            // and ".vob" gives mp2. An unrecognised audio name falls back to AAC.
            if (options.AudioCodec == "Automatic" || string.IsNullOrEmpty(options.AudioCodec))
            {
                audioCodec = GetAudioCodecForContainer(targetExtensionLower);
            }
            else
            {
                audioCodec = options.AudioCodec switch
                {
                    "AAC" => DefaultAudioCodec,
                    "MP3" => "libmp3lame",
                    "Opus" => "libopus",
                    "FLAC" => "flac",
                    "PCM" => "pcm_s16le",
                    "Vorbis" => "libvorbis",
                    _ => DefaultAudioCodec
                };
            }

            // Override audio codec for container compatibility
            if (targetIsWebmContainer)
            {
                // WebM only accepts Opus or Vorbis audio
                if (audioCodec != "libopus" && audioCodec != "libvorbis")
                {
                    // A codec WebM cannot hold, such as AAC or MP3, becomes Opus. A user choice of
                    // Vorbis is left in place.
                    audioCodec = "libopus";
                }
            }
            else if (targetIsOgvContainer)
            {
                // OGV prefers Vorbis, Opus is also kept
                if (audioCodec != "libvorbis" && audioCodec != "libopus")
                {
                    // For OGV, AAC or FLAC becomes Vorbis, while a chosen Opus stays.
                    audioCodec = "libvorbis";
                }
            }
            else if (targetIsDvdVob)
            {
                // DVD requires MPEG-2 or AC3 audio codecs
                if (audioCodec != "mp2" && audioCodec != "ac3" && audioCodec != "dts" && audioCodec != "pcm_s16le" && audioCodec != "pcm_dvd")
                {
                    audioCodec = "mp2"; // MPEG-2 Audio is the standard for DVD
                }
            }
            else if (targetIsAmvContainer)
            {
                videoCodec = "amv"; // AMV uses its own legacy format
                audioCodec = "adpcm_ima_amv"; // Mandatory AMV-IMA format
            }

            // Only these exact format names select DNx. An .mxf output reached through "xavc"
            // stays None and takes the normal paths.
            var dnxConversionType = DNxConversionType.None;
            if (normalizedFormat == "dnxhd") dnxConversionType = DNxConversionType.DNxHD;
            else if (normalizedFormat == "dnxhr") dnxConversionType = DNxConversionType.DNxHR;

            var encodingParts = new List<string>();

            // -y lets ffmpeg overwrite an existing output file without asking for confirmation on
            // stdin.
            if (options.ReplaceOriginal)
            {
                encodingParts.Add("-y");
            }

            // Stream copy is ignored for image targets, which must be re-encoded. Audio copy is
            // also refused for WebM and OGV because their audio codecs were forced above.
            var includeVideoCopy = options.CopyVideo && !isImageFormat;
            bool includeAudioCopy = options.CopyAudio && !targetIsWebmContainer && !targetIsOgvContainer && !isImageFormat; // Don't copy audio if we're forcing Opus for WebM or Vorbis for OGV or in image formats

            if (includeVideoCopy)
            {
                encodingParts.Add("-c:v copy");
            }
            else
            {
                // The codec here may have been replaced by the alpha, image-format or AMV
                // overrides above.
                encodingParts.Add($"-c:v {videoCodec}");
            }

            if (isImageFormat)
            {
                encodingParts.Add("-an"); // Strip audio for image formats
            }
            else if (includeAudioCopy)
            {
                encodingParts.Add("-c:a copy");
            }
            else
            {
                encodingParts.Add($"-c:a {audioCodec}");
            }

            // Rate control, GOP, pixel format and size targeting are set only when video is
            // re-encoded into a non-image target. A custom bitrate takes precedence over every
            // quality mode in this block.
            if (!options.CopyVideo && !isImageFormat)
            {
                if (options.UseCustomBitrate)
                {
                    encodingParts.Add($"-b:v {options.VideoBitrate}");
                }
                else
                {
                    // Encoder families are detected by substring, as in
                    // StripEncoderSpecificOptions, so both the h264_ and hevc_ variants of each
                    // vendor match.
                    bool isNvenc = videoCodec.Contains("nvenc", StringComparison.OrdinalIgnoreCase);
                    bool isQsv = videoCodec.Contains("_qsv", StringComparison.OrdinalIgnoreCase);
                    bool isAmf = videoCodec.Contains("_amf", StringComparison.OrdinalIgnoreCase);

                    bool isMpeg2Codec = videoCodec.Contains("mpeg2video", StringComparison.OrdinalIgnoreCase);
                    bool isTheora = videoCodec.Contains("libtheora", StringComparison.OrdinalIgnoreCase);

                    // Hardware quality flags are written only when the container is neither WebM
                    // nor OGV. A CQ of 0 keeps the encoder's default quality.
                    if (isNvenc && !targetIsWebmContainer && !targetIsOgvContainer)
                    {
                        if (options.CQ > 0) encodingParts.Add($"-cq {options.CQ}");
                        if (!string.IsNullOrWhiteSpace(options.NvencPreset)) encodingParts.Add($"-preset {options.NvencPreset}");
                        if (!string.IsNullOrWhiteSpace(options.NvencTune)) encodingParts.Add($"-tune {options.NvencTune}");
                    }
                    else if (isQsv && !targetIsWebmContainer && !targetIsOgvContainer)
                    {
                        // QSV uses -global_quality as its constant-quality control, taking the
                        // same CQ number.
                        if (options.CQ > 0) encodingParts.Add($"-global_quality {options.CQ}");
                        encodingParts.Add($"-preset medium");
                    }
                    else if (isAmf && !targetIsWebmContainer && !targetIsOgvContainer)
                    {
                        encodingParts.Add("-quality balanced");
                        if (options.CQ > 0)
                        {
                            encodingParts.Add("-rc cqp");
                            encodingParts.Add($"-qp_i {options.CQ}");
                            encodingParts.Add($"-qp_p {options.CQ}");
                        }
                    }
                    else if (isMpeg2Codec)
                    {
                        // MPEG-2 uses bitrate control instead of CRF (DVD: typically 4-8 Mb/s for SD)
                        int bitrate = options.Quality switch
                        {
                            VideoConversionOptions.QualityLevel.Low => 3000000,    // ~3 Mb/s
                            VideoConversionOptions.QualityLevel.Medium => 6000000,  // ~6 Mb/s
                            VideoConversionOptions.QualityLevel.High => 9000000,    // ~9 Mb/s
                            _ => 6000000
                        };
                        // The bitrate is written in bits per second. For example, Medium quality
                        // writes -b:v 6000000.
                        encodingParts.Add($"-b:v {bitrate}");
                    }
                    else if (targetIsAmvContainer)
                    {
                        encodingParts.Add("-b:v 256k"); // AMV native video bitrate
                    }
                    else if (!targetIsWebmContainer && !isTheora)
                    {
                        // CRF 0 leaves the encoder default in place, but this branch always adds
                        // -preset medium. WebM and Theora skip the branch because
                        // ApplyWebmPerformanceDefaults and ApplyOgvDefaults set their own quality
                        // later.
                        if (options.CRF > 0)
                        {
                            encodingParts.Add($"-crf {options.CRF}");
                        }
                        encodingParts.Add("-preset medium");
                    }
                    // WebM and Theora quality defaults are applied further below
                }

                // A GOP size of 0 or less keeps the encoder's default keyframe interval.
                if (options.GopSize > 0)
                {
                    encodingParts.Add($"-g {options.GopSize}");
                }

                if (targetIsAmvContainer)
                {
                    encodingParts.Add("-pix_fmt yuvj420p"); // Mandatory 4:2:0 YUV for AMV stability
                }
                else if (!string.IsNullOrWhiteSpace(options.PixelFormat))
                {
                    // A user pixel format is used exactly as given, even when the source has
                    // alpha.
                    encodingParts.Add($"-pix_fmt {options.PixelFormat}");
                }
                else
                {
                    if (sourceHasAlpha)
                    {
                        // Alpha sources get the alpha format for their container and codec. For
                        // example, ".mov" with qtrle gives argb, while a container without an
                        // alpha rule, such as .mp4, gives yuv420p.
                        string finalAlphaFmt = GetAlphaAwarePixelFormat(desiredExtension, true, videoCodec);
                        encodingParts.Add($"-pix_fmt {finalAlphaFmt}");
                    }
                    else
                    {
                        // Ensure compatibility for standard video players
                        encodingParts.Add("-pix_fmt yuv420p");
                    }
                }

                if (options.UseCustomCompression && options.CompressionLevelCustom > 0)
                {
                    // Maps the 1-100 compression level onto a CRF/CQ value (higher level = lower value)
                    int crfVal = 51 - (options.CompressionLevelCustom * 51 / 100);
                    // Worked values with integer division: level 70 gives 51 - 3570/100 = 51 - 35
                    // = 16, level 100 gives 0, and level 1 gives 51. NVENC receives the value as
                    // -cq and every other encoder as -crf, in addition to any quality flag added
                    // earlier.
                    if (videoCodec.Contains("nvenc"))
                    {
                        encodingParts.Add($"-cq {crfVal}");
                    }
                    else
                    {
                        encodingParts.Add($"-crf {crfVal}");
                    }
                }
                else if (options.OptimizeToTargetSize && options.TargetSizeKB > 0)
                {
                    // The target size is read in the chosen unit. For example, 50 with "MB" is
                    // 52,428,800 bytes. A null unit counts as MB.
                    long targetBytes = ConvertTargetSizeToBytes(options.TargetSizeKB, options.TargetSizeUnit ?? "MB");
                    try
                    {
                        // The duration comes from a separate synchronous ffprobe call. Zero or a
                        // failure skips size targeting and keeps whatever rate control was set
                        // above.
                        double durationSeconds = GetVideoDurationSync(inputPath);
                        if (durationSeconds > 0)
                        {
                            // The audio reserve is the custom audio bitrate when one is set.
                            // Otherwise it is 96k, 128k or 192k for Low, Medium and High, the same
                            // levels written as -b:a further down.
                            long audioRate = options.UseCustomBitrate && options.AudioBitrate > 0 ? options.AudioBitrate :
                                             options.Quality switch
                                             {
                                                 VideoConversionOptions.QualityLevel.Low => 96000,
                                                 VideoConversionOptions.QualityLevel.Medium => 128000,
                                                 VideoConversionOptions.QualityLevel.High => 192000,
                                                 _ => 128000
                                             };
                            // Bits per second for the whole file after reserving 3% for the
                            // container. Example: 50 MB over 300 s gives 52,428,800 × 0.97 =
                            // 50,855,936 bytes, then × 8 / 300 = 1,356,158 b/s. Subtracting
                            // 128,000 for audio leaves 1,228,158 for video.
                            long totalKbps = (long)((long)(targetBytes * 0.97) * 8 / durationSeconds); // ~3% mux overhead
                            long videoBitrate = totalKbps - audioRate;
                            // The rate is clamped to 100 kb/s..50 Mb/s, so a tiny target or a long
                            // video still gets a usable rate. The same value caps -maxrate, and
                            // the buffer is twice it: 2,456,316 in the example above.
                            videoBitrate = Math.Max(100000, Math.Min(50000000, videoBitrate));
                            encodingParts.Add($"-b:v {videoBitrate}");
                            encodingParts.Add($"-maxrate {videoBitrate}");
                            encodingParts.Add($"-bufsize {videoBitrate * 2}");
                        }
                    }
                    catch (Exception) { }
                }
            }

            var filterParts = new List<string>();

            // Filters are skipped for stream copy, because copied video cannot pass through
            // filters.
            if (!options.CopyVideo)
            {
                if (options.CustomResolution)
                {
                    // The custom size is used exactly, so an odd width or height reaches the
                    // encoder unchanged. The even-size padding below applies only at original
                    // size.
                    filterParts.Add($"scale={options.Width}:{options.Height}");
                }
                else if (options.ResolutionPreset != VideoConversionOptions.ResolutionType.Original)
                {
                    // -2 keeps the aspect ratio and rounds the derived height to an even number.
                    // For example, FullHD from a 4:3 source gives 1920×1440.
                    filterParts.Add(options.ResolutionPreset switch
                    {
                        VideoConversionOptions.ResolutionType.SD => "scale=720:-2",
                        VideoConversionOptions.ResolutionType.HD => "scale=1280:-2",
                        VideoConversionOptions.ResolutionType.FullHD => "scale=1920:-2",
                        VideoConversionOptions.ResolutionType.QHD => "scale=2560:-2",
                        VideoConversionOptions.ResolutionType.UHD => "scale=3840:-2",
                        _ => null
                    });
                }

                // transpose=1 rotates 90° clockwise and transpose=2 rotates 90° counter-clockwise,
                // so two counter-clockwise turns make 180°. Any other Rotation string adds no
                // filter.
                string? rotateFilter = options.Rotation switch
                {
                    "90CW" => "transpose=1",
                    "180" => "transpose=2,transpose=2",
                    "270CW" => "transpose=2",
                    _ => null
                };
                if (!string.IsNullOrEmpty(rotateFilter))
                {
                    filterParts.Add(rotateFilter);
                }

                // Mirroring is applied after rotation, so MirrorH combined with 90CW flips the
                // already-rotated frame.
                if (options.MirrorH) filterParts.Add("hflip");
                if (options.MirrorV) filterParts.Add("vflip");

                // Deinterlacing and denoising follow the geometry filters and come before the
                // colour adjustment.
                if (options.Deinterlace) filterParts.Add("yadif");
                if (options.Denoise) filterParts.Add("hqdn3d");

                // eq treats contrast and saturation of 1 as unchanged, so the options are offsets
                // around that. Brightness 20 becomes 0.2, contrast 10 becomes 1.1 and saturation
                // -50 becomes 0.5.
                if (options.Brightness != 0 || options.Contrast != 0 || options.Saturation != 0)
                {
                    double b = options.Brightness / 100.0;
                    double c = (options.Contrast + 100) / 100.0;
                    double s = (options.Saturation + 100) / 100.0;
                    filterParts.Add($"eq=brightness={b}:contrast={c}:saturation={s}");
                }

                // At original size only, H.264 and HEVC encoders get a pad to even dimensions, as
                // their usual 4:2:0 output requires. For example, 1919×1081 becomes 1920×1082 with
                // a border of one pixel on each axis.
                if (!options.CustomResolution && options.ResolutionPreset == VideoConversionOptions.ResolutionType.Original)
                {
                    if (videoCodec == "libx264" || videoCodec == "libx265" || videoCodec.Contains("h264") || videoCodec.Contains("hevc"))
                    {
                        filterParts.Add("pad=ceil(iw/2)*2:ceil(ih/2)*2");
                    }
                }
            }

            if (filterParts.Count > 0)
            {
                // All filters are joined into a single -vf so none replaces another. The later
                // format blocks either append to this one entry or replace it.
                encodingParts.Add($"-vf \"{string.Join(',', filterParts.Where(f => !string.IsNullOrEmpty(f)))}\"");
            }

            // AMV spec requires exact framerate compatible with block size, overriding standard FPS settings
            if (targetIsAmvContainer)
            {
                // The AMV rate was snapped earlier, so the block size computed from it divides
                // evenly into each frame.
                encodingParts.Add($"-r {amvFrameRate}");
            }
            else if (options.FrameRate > 0 && !isWebp)
            {
                // WebP targets skip -r here because the fps filter in the WebP block sets their
                // rate.
                encodingParts.Add($"-r {options.FrameRate}");
            }

            // Audio settings are skipped for copied audio and for image targets. AMV gets fixed
            // mono 22050 Hz audio with the precomputed block size in place of the user's choices.
            if (!options.CopyAudio && !isImageFormat)
            {
                if (targetIsAmvContainer)
                {
                    encodingParts.Add("-ac 1"); // Mono audio track
                    encodingParts.Add($"-ar {amvSampleRate}"); // 22050 Hz
                    encodingParts.Add($"-block_size {amvBlockSize}"); // Perfect sync padding
                }
                else
                {
                    // A custom bitrate also applies to audio. Channels and sample rate are added
                    // only when they are positive.
                    if (options.UseCustomBitrate)
                    {
                        encodingParts.Add($"-b:a {options.AudioBitrate}");
                    }
                    else
                    {
                        // Set audio bitrate based on quality
                        var bitrate = options.Quality switch
                        {
                            VideoConversionOptions.QualityLevel.Low => 96000,
                            VideoConversionOptions.QualityLevel.Medium => 128000,
                            _ => 192000
                        };
                        encodingParts.Add($"-b:a {bitrate}");
                    }

                    if (options.AudioChannels > 0)
                    {
                        encodingParts.Add($"-ac {options.AudioChannels}");
                    }

                    if (options.AudioSampleRate > 0)
                    {
                        encodingParts.Add($"-ar {options.AudioSampleRate}");
                    }
                }
            }

            // +faststart moves the MP4/MOV index to the front of the file after encoding, so
            // playback can start before the whole file has arrived. WebM, OGV and image targets
            // are excluded.
            if (options.OptimizeForStreaming && !isImageFormat && !targetIsWebmContainer && !targetIsOgvContainer)
            {
                encodingParts.Add("-movflags +faststart");
            }

            if (!options.PreserveMetadata)
            {
                // -map_metadata -1 drops the global metadata that would otherwise be copied from
                // the input.
                encodingParts.Add("-map_metadata -1");
            }

            // === GIF-specific hyper-optimized encoding (palettegen/paletteuse) ===
            if (normalizedFormat == "gif")
            {
                // The GIF rate is GifFrameRate, else FrameRate, capped at 50. A value of 0 adds no
                // fps filter and leaves the source rate.
                int gifFps = options.GifFrameRate;
                if (gifFps <= 0) gifFps = options.FrameRate;
                if (gifFps > 50) gifFps = 50; // clean normalized standard for GIF

                // The palette size is clamped to 2..256, so 300 gives 256 and 0 gives 2.
                int colors = Math.Max(2, Math.Min(256, options.GifMaxColors));

                // If custom dithering/reserved color is requested or on transparent formats,
                // rebuild complex filter graph: base filters -> split -> palettegen -> paletteuse
                if (options.GifDithering != VideoConversionOptions.GifDitherMode.None || colors < 256 || sourceHasAlpha)
                {
                    // Remove any existing -vf filters
                    encodingParts.RemoveAll(p => p.StartsWith("-vf "));

                    // -lavfi replaces the -vf removed above, so this graph must carry every
                    // filter. GIF presets use smaller widths than video with lanczos scaling.
                    // Example with HD, Bayer, 128 colours and 15 fps:
                    // scale=720:-2:flags=lanczos,fps=15,split[s0][s1];[s0]palettegen=max_colors=128[p];[s1][p]paletteuse=dither=bayer.
                    var baseFilters = new List<string>();
                    if (options.CustomResolution)
                    {
                        baseFilters.Add($"scale={options.Width}:{options.Height}:flags=lanczos");
                    }
                    else if (options.ResolutionPreset != VideoConversionOptions.ResolutionType.Original)
                    {
                        baseFilters.Add(options.ResolutionPreset switch
                        {
                            VideoConversionOptions.ResolutionType.SD => "scale=480:-2:flags=lanczos",
                            VideoConversionOptions.ResolutionType.HD => "scale=720:-2:flags=lanczos",
                            VideoConversionOptions.ResolutionType.FullHD => "scale=1080:-2:flags=lanczos",
                            _ => "scale=640:-2:flags=lanczos"
                        });
                    }

                    // Keep rotation, mirroring, deinterlace, denoise and colour filters built above
                    baseFilters.AddRange(filterParts.Where(f => !string.IsNullOrEmpty(f) && !f.StartsWith("scale=")));

                    // fps comes after scaling and the other filters and before split, so the
                    // palette is built only from frames that will be kept.
                    if (gifFps > 0) baseFilters.Add($"fps={gifFps}");

                    // Any dither mode other than the three named ones gives "none".
                    string ditherMethod = options.GifDithering switch
                    {
                        VideoConversionOptions.GifDitherMode.Bayer => "bayer",
                        VideoConversionOptions.GifDitherMode.Sierra2_4a => "sierra2_4a",
                        VideoConversionOptions.GifDitherMode.FloydSteinberg => "floyd_steinberg",
                        _ => "none"
                    };

                    // Transparency optimization: reserve_transparent=1 prevents palette from deleting transparent pixels
                    string palGenOptions = $"max_colors={colors}";
                    if (sourceHasAlpha)
                    {
                        palGenOptions += ":reserve_transparent=1";
                    }

                    // Build hyper-optimized GIF filter chain
                    string baseStr = baseFilters.Count > 0 ? string.Join(",", baseFilters) + "," : "";
                    // split sends one copy of the frames to palettegen and the other, together
                    // with the generated palette [p], to paletteuse. The palette therefore comes
                    // from the same filtered frames it is applied to.
                    string complexFilter = $"{baseStr}split[s0][s1];[s0]palettegen={palGenOptions}[p];[s1][p]paletteuse=dither={ditherMethod}";

                    // Placed last in the argument list; any -vf removed earlier does not come
                    // back.
                    encodingParts.Add($"-lavfi \"{complexFilter}\"");
                }
                else if (gifFps > 0)
                {
                    // Append the fps filter unless one is already present
                    if (!filterParts.Any(f => f.StartsWith("fps=")))
                    {
                        // Without the palette path, the fps filter is appended to the existing -vf
                        // entry or added as its own entry.
                        var existingVf = encodingParts.FirstOrDefault(p => p.StartsWith("-vf "));
                        if (existingVf != null)
                        {
                            int idx = encodingParts.IndexOf(existingVf);
                            var val = existingVf.Substring(5).Trim('"');
                            encodingParts[idx] = $"-vf \"{val},fps={gifFps}\"";
                        }
                        else
                        {
                            encodingParts.Add($"-vf \"fps={gifFps}\"");
                        }
                    }
                }

                // Loop count for GIF (0 = infinite)
                int gifLoops = Math.Max(0, options.GifLoopCount);
                // A negative GifLoopCount becomes 0, the infinite setting.
                encodingParts.Add($"-loop {gifLoops}");

                // Force GIF container format
                encodingParts.Add("-f gif");
            }

            // === WebP-specific loop/compression controls ===
            if (normalizedFormat == "webp")
            {
                // Limit WebP frame rate for smaller files: capped at 30fps, 15fps when none is set
                int webpFps = options.FrameRate > 0 ? Math.Min(options.FrameRate, 30) : 15;
                // Example: FrameRate 60 gives fps=30, 24 stays 24, and 0 gives 15.
                AddOrAppendVideoFilter(encodingParts, $"fps={webpFps}");

                // Default quality for lossy webp
                if (!encodingParts.Any(p => p.StartsWith("-q:v", StringComparison.OrdinalIgnoreCase)))
                {
                    if (!encodingParts.Any(p => p.StartsWith("-quality", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Lossy WebP quality is 60, 75 or 90 for Low, Medium and any other level.
                        // It is added only when neither -q:v nor -quality exists yet.
                        int qualityLevel = options.Quality switch
                        {
                            VideoConversionOptions.QualityLevel.Low => 60,
                            VideoConversionOptions.QualityLevel.Medium => 75,
                            _ => 90
                        };
                        encodingParts.Add($"-q:v {qualityLevel}");
                    }
                }

                // Speed/compression level for libwebp (4 balanced, 6 best compression)
                if (!encodingParts.Any(p => p.StartsWith("-compression_level", StringComparison.OrdinalIgnoreCase)))
                {
                    encodingParts.Add("-compression_level 4");
                }

                // Loop count for WebP
                if (!encodingParts.Any(p => p.StartsWith("-loop", StringComparison.OrdinalIgnoreCase)))
                {
                    // WebP reuses GifLoopCount as its loop count, with negatives becoming 0.
                    encodingParts.Add($"-loop {Math.Max(0, options.GifLoopCount)}");
                }

                // Lossless/alpha check
                if (sourceHasAlpha && !encodingParts.Any(p => p.StartsWith("-pix_fmt")))
                {
                    // rgba keeps transparency. Image targets reach this point without a pixel
                    // format because the general pixel format step skips them.
                    encodingParts.Add("-pix_fmt rgba");
                }

                // -f webp forces the WebP muxer for the animated output.
                encodingParts.Add("-f webp");
            }

            // === APNG-specific loop control ===
            if (normalizedFormat == "apng")
            {
                // A negative ApngLoopCount becomes 0.
                int apngLoops = Math.Max(0, options.ApngLoopCount);
                encodingParts.Add($"-plays {apngLoops}"); // 0 = infinite in APNG standard

                if (sourceHasAlpha && !encodingParts.Any(p => p.StartsWith("-pix_fmt")))
                {
                    encodingParts.Add("-pix_fmt rgba");
                }
            }

            // === ProRes-specific color, YUVa444p10le check ===
            if (normalizedFormat == "prores")
            {
                // With alpha, ProRes uses profile 4 with yuva444p10le. Opaque sources use profile
                // 3 with 4:2:2 10-bit. Each value is added only when no earlier step set it.
                if (sourceHasAlpha)
                {
                    if (!encodingParts.Any(p => p.StartsWith("-pix_fmt")))
                    {
                        encodingParts.Add("-pix_fmt yuva444p10le");
                    }
                    if (!encodingParts.Any(p => p.StartsWith("-profile:v")))
                    {
                        encodingParts.Add("-profile:v 4"); // 4 = ProRes 4444 (supports alpha)
                    }
                }
                else
                {
                    if (!encodingParts.Any(p => p.StartsWith("-pix_fmt")))
                    {
                        encodingParts.Add("-pix_fmt yuv422p10le");
                    }
                    if (!encodingParts.Any(p => p.StartsWith("-profile:v")))
                    {
                        encodingParts.Add("-profile:v 3");
                    }
                }
            }

            // === XAVC-specific GOP 1 trick to match XAVC standard formatting ===
            if (normalizedFormat == "xavc")
            {
                // XAVC-style output is H.264 High 4:2:2 at 10 bits with every frame a keyframe and
                // 50 Mb/s. Each of these is added only when not already present.
                if (!encodingParts.Any(p => p.StartsWith("-profile:v")))
                {
                    encodingParts.Add("-profile:v high422");
                }
                if (!encodingParts.Any(p => p.StartsWith("-pix_fmt")))
                {
                    encodingParts.Add("-pix_fmt yuv422p10le");
                }
                // GOP size 1: means all frames are Intra-coded, making it highly editable
                if (!encodingParts.Any(p => p.StartsWith("-g ")))
                {
                    encodingParts.Add("-g 1");
                }
                if (!encodingParts.Any(p => p.StartsWith("-b:v")))
                {
                    encodingParts.Add("-b:v 50M");
                }
            }

            // === WebM-specific: performance defaults and alpha handling for VP9/VP8 encoding ===
            if (targetIsWebmContainer)
            {
                // VP9 speed, tiling and constant-quality defaults are added only for keys not
                // already in encodingParts.
                ApplyWebmPerformanceDefaults(encodingParts, options);

                if (sourceHasAlpha && !options.CopyVideo)
                {
                    if (videoCodec == "libvpx-vp9" || videoCodec == "libvpx")
                    {
                        // Add -auto-alt-ref 0 for proper alpha handling in VP8/VP9
                        if (!ContainsArgument(encodingParts, "-auto-alt-ref"))
                        {
                            // Added once, only for an alpha source re-encoded with libvpx or
                            // libvpx-vp9.
                            encodingParts.Add("-auto-alt-ref 0");
                        }
                    }
                }
            }

            // === Ogg-specific tweaks ===
            if (targetIsOgvContainer)
            {
                // The Theora quality default is added only when no quality argument is present.
                ApplyOgvDefaults(encodingParts, options);
            }

            // === AMV-specific container format ===
            if (targetIsAmvContainer)
            {
                // -f amv forces the AMV muxer whatever the output extension is.
                encodingParts.Add("-f amv");
            }

            // Parts are joined with single spaces. Quoted filter values stay intact because each
            // part was built as a whole string.
            var finalArgs = string.Join(' ', encodingParts);
            // BaseArgs and ExtraArgs receive the same string. The fallback chain was fixed before
            // the AMV codec override, so it reflects the codec chosen earlier.
            return new BuildResult
            {
                ExtraArgs = finalArgs,
                BaseArgs = finalArgs,
                InputOptions = inputOptions,
                ConversionType = dnxConversionType,
                HardwareFallbackCandidates = hardwareFallbackCandidates,
                TargetFormatHint = normalizedFormat,
                IsHardwareEncoding = isHardwareEncoding,
                IsImageFormat = isImageFormat
            };
        }

        /// <summary>
        /// Snaps a requested rate to the nearest allowed AMV rate, taking the lower rate on a tie.
        /// Examples: 24 gives 25, 12 is 2 away from both 10 and 14 and gives 10, 60 gives 30, and 0
        /// or less gives 15.
        /// </summary>
        private static int GetAmvCompatibleFrameRate(int requestedFrameRate)
        {
            // Frame rates that AMV players accept with a fixed 22050 Hz sample rate
            int[] allowedRates = { 10, 14, 15, 18, 21, 25, 30 };

            if (requestedFrameRate <= 0)
            {
                return 15; // Default compatible standard AMV speed
            }

            // Find the closest valid AMV rate to the requested frame rate
            return allowedRates.OrderBy(rate => Math.Abs(rate - requestedFrameRate)).ThenBy(rate => rate).First();
        }

        /// <summary>
        /// Audio samples per video frame, so each AMV frame carries one block. 22050 / 15 = 1470
        /// and 22050 / 25 = 882. Every allowed rate divides 22050 exactly, so integer division
        /// loses nothing for them. The result is at least 1.
        /// </summary>
        private static int GetAmvBlockSize(int sampleRate, int frameRate)
        {
            int rate = sampleRate > 0 ? sampleRate : 22050;
            int fps = frameRate > 0 ? frameRate : 15;
            return Math.Max(1, rate / fps);
        }

        /// <summary>
        /// Maps a format name to an encoder. H.264, HEVC and VP9 formats go through
        /// SelectHardwareCodec with their priority lists, others get a fixed software encoder, and
        /// unlisted formats such as mp4 or mkv use the H.264 list. A 10-bit source whose result
        /// contains "h264" is moved to the HEVC list, so h264_qsv becomes the first allowed HEVC
        /// encoder.
        /// </summary>
        internal static string GetCodecForFormat(string format, bool is10BitContent, bool useHardwareAcceleration, HardwareEncoderCapabilities? hwCaps)
        {
            format = format.ToLowerInvariant();
            // Every switch branch overwrites this initial value.
            var codec = SelectHardwareCodec(HardwareH264Priority, useHardwareAcceleration, hwCaps);

            switch (format)
            {
                case "hevc" or "h265" or "h.265" or "265":
                    codec = SelectHardwareCodec(HardwareHevcPriority, useHardwareAcceleration, hwCaps);
                    break;
                case "webm" or "vp-9" or "vp9":
                    codec = SelectHardwareCodec(HardwareVp9Priority, useHardwareAcceleration, hwCaps);
                    break;
                case "av1":
                    codec = "libaom-av1";
                    break;
                case "gif":
                    codec = "gif";
                    break;
                case "webp":
                    codec = "libwebp";
                    break;
                case "apng":
                    codec = "apng";
                    break;
                case "prores":
                    codec = "prores_ks";
                    break;
                case "dnxhd":
                case "dnxhr":
                    codec = "dnxhd";
                    break;
                case "xavc":
                    codec = "libx264";
                    break;
                case "ogv" or "ogg" or "theora":
                    codec = "libtheora";
                    break;
                case "mpeg" or "mpeg2" or "mpg" or "m2v":
                    codec = "mpeg2video";
                    break;
                case "vob" or "vro":
                    codec = "mpeg2video";
                    break;
                case "h264" or "h.264":
                    codec = SelectHardwareCodec(HardwareH264Priority, useHardwareAcceleration, hwCaps);
                    break;
                default:
                    codec = SelectHardwareCodec(HardwareH264Priority, useHardwareAcceleration, hwCaps);
                    break;
            }

            if (is10BitContent && codec.Contains("h264", StringComparison.OrdinalIgnoreCase))
            {
                codec = SelectHardwareCodec(HardwareHevcPriority, useHardwareAcceleration, hwCaps);
            }

            return codec;
        }

        /// <summary>
        /// With hardware on, returns the first allowed entry in list order. Otherwise, or when none
        /// is allowed, it returns the first allowed software entry. Failing that, it returns the
        /// first allowed entry, or priorityList[0] when nothing is allowed. Example: the H.264 list
        /// with hardware on and a probe reporting only QSV gives h264_qsv. An empty list gives
        /// "copy".
        /// </summary>
        internal static string SelectHardwareCodec(string[] priorityList, bool useHardwareAcceleration, HardwareEncoderCapabilities? hwCaps)
        {
            if (priorityList == null || priorityList.Length == 0)
                return "copy";

            // Start iterating through the priority list. Always prefer hardware encoding as long as it's not blocked
            var availableCodecs = priorityList.Where(codec => IsEncoderAllowed(codec, useHardwareAcceleration, hwCaps)).ToList();
            if (useHardwareAcceleration && availableCodecs.Count > 0)
            {
                return availableCodecs[0];
            }

            // If we're preferring hardware but none are available or the user wants software, find the best software encoder in the priority chain
            var softwareMatch = availableCodecs.FirstOrDefault(codec => !IsHardwareCodec(codec));
            if (!string.IsNullOrEmpty(softwareMatch))
            {
                return softwareMatch;
            }

            // Fallback to the first encoder in list if nothing else matched/was available
            return availableCodecs.FirstOrDefault() ?? priorityList[0];
        }

        /// <summary>
        /// Software encoders are always allowed. Hardware ones need allowHardware, and then the
        /// probe result decides. A null hwCaps, for example after a failed probe, allows every
        /// hardware encoder, so a failing run is left to the fallback chain.
        /// </summary>
        internal static bool IsEncoderAllowed(string codec, bool allowHardware, HardwareEncoderCapabilities? hwCaps)
        {
            if (string.IsNullOrWhiteSpace(codec))
            {
                return false;
            }

            if (!IsHardwareCodec(codec))
            {
                return true;
            }

            if (!allowHardware)
            {
                return false;
            }

            if (hwCaps == null)
            {
                return true;
            }

            return hwCaps.SupportsEncoder(codec);
        }

        /// <summary>
        /// Builds the codecs to try after primaryCodec: list entries other than the primary that
        /// IsEncoderAllowed accepts, then the list's software equivalent unless it is already there
        /// or is the primary. Example: the HEVC list with primary hevc_nvenc and hardware off gives
        /// only libx265. A null or empty list gives an empty chain.
        /// </summary>
        internal static IReadOnlyList<string> BuildHardwareFallbackChain(string[]? priorityList, string? primaryCodec, bool allowHardware, HardwareEncoderCapabilities? hwCaps)
        {
            if (priorityList == null || priorityList.Length == 0)
            {
                return Array.Empty<string>();
            }

            var chain = new List<string>();
            foreach (var entry in priorityList)
            {
                if (!string.IsNullOrEmpty(primaryCodec) && entry.Equals(primaryCodec, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!IsEncoderAllowed(entry, allowHardware, hwCaps))
                {
                    continue;
                }

                chain.Add(entry);
            }

            // Final safety net
            var softwareFallback = GetSoftwareFallbackForPriorityList(priorityList);
            if (!string.IsNullOrEmpty(softwareFallback) && !chain.Any(c => c.Equals(softwareFallback, StringComparison.OrdinalIgnoreCase)))
            {
                if (string.IsNullOrEmpty(primaryCodec) || !primaryCodec.Equals(softwareFallback, StringComparison.OrdinalIgnoreCase))
                {
                    chain.Add(softwareFallback);
                }
            }

            return chain;
        }

        /// <summary>
        /// Picks the software encoder from the first entry's name: h264 or x264 gives libx264,
        /// hevc, x265 or h265 gives libx265, vp9 or vpx gives libvpx-vp9, and av1 gives libaom-av1.
        /// Anything else gives null, which adds no software tail to the chain.
        /// </summary>
        private static string? GetSoftwareFallbackForPriorityList(string[] priorityList)
        {
            if (priorityList == null || priorityList.Length == 0)
            {
                return null;
            }

            string primary = priorityList[0].ToLowerInvariant();
            if (primary.Contains("h264") || primary.Contains("x264"))
            {
                return "libx264";
            }
            else if (primary.Contains("hevc") || primary.Contains("x265") || primary.Contains("h265"))
            {
                return "libx265";
            }
            else if (primary.Contains("vp9") || primary.Contains("vpx"))
            {
                return "libvpx-vp9";
            }
            else if (primary.Contains("av1"))
            {
                return "libaom-av1";
            }

            return null;
        }

        /// <summary>
        /// The codec name takes precedence over the format hint. A name containing hevc, h264 or
        /// vp9 picks that list, checked in that order, so hevc_amf gets the HEVC list. Names such
        /// as libx264 contain none of these and fall through to the hint, where only vp9 or webm
        /// match. Everything else gets an empty array.
        /// </summary>
        internal static string[]? GetPriorityListForCodec(string? codec, string? formatHint)
        {
            if (!string.IsNullOrWhiteSpace(codec))
            {
                if (codec.Contains("hevc", StringComparison.OrdinalIgnoreCase))
                {
                    return HardwareHevcPriority;
                }

                if (codec.Contains("h264", StringComparison.OrdinalIgnoreCase))
                {
                    return HardwareH264Priority;
                }

                if (codec.Contains("vp9", StringComparison.OrdinalIgnoreCase))
                {
                    return HardwareVp9Priority;
                }
            }

            formatHint = formatHint?.ToLowerInvariant() ?? string.Empty;
            if (formatHint == "vp9" || formatHint == "webm")
            {
                return HardwareVp9Priority;
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Only the listed aliases change; any other format becomes its own extension, so "mkv"
        /// gives ".mkv". The extension can differ from the format name: "apng" gives ".png" and
        /// "prores" gives ".mov".
        /// </summary>
        internal static string GetFileExtensionForFormat(string format)
        {
            format = format.ToLowerInvariant();
            return format switch
            {
                "hevc" or "h265" or "h.265" or "265" => ".mp4",
                "webm" or "vp-9" or "vp9" => ".webm",
                "av1" => ".mp4",
                "gif" => ".gif",
                "webp" => ".webp",
                "apng" => ".png",
                "prores" => ".mov",
                "xavc" or "dnxhd" or "dnxhr" => ".mxf",
                "h264" or "h.264" => ".mp4",
                "ogv" or "ogg" or "theora" => ".ogv",
                "mpeg" or "mpeg2" or "mpg" => ".mpg",
                "divx" => ".avi",
                "3gp" or "3g2" => ".3gp",
                "flv" or "f4v" => ".flv",
                "m2ts" or "mts" or "ts" => ".ts",
                "vob" => ".vob",
                _ => $".{format}"
            };
        }

        /// <summary>
        /// True when ffprobe reports at least 10 bits per sample, or a pixel format containing
        /// "10le" or "10be" such as yuv420p10le. Any probe failure, including a missing file,
        /// counts as 8-bit.
        /// </summary>
        internal static bool Detect10BitContent(string inputPath)
        {
            try
            {
                var metadata = GetVideoMetadataAsync(inputPath).GetAwaiter().GetResult();
                if (metadata.BitDepth >= 10) return true;
                if (metadata.PixelFormat != null)
                {
                    if (metadata.PixelFormat.Contains("10le") ||
                        metadata.PixelFormat.Contains("10be")) return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Theora quality on the 0..10 -q:v scale, where higher is better: 4, 6 or 8 for Low,
        /// Medium and any other level. It is skipped when -q:v or -qscale:v is already present.
        /// Stream copy adds nothing.
        /// </summary>
        private static void ApplyOgvDefaults(List<string> parts, VideoConversionOptions options)
        {
            if (options.CopyVideo || parts == null)
            {
                return;
            }

            bool hasQualityOverride = parts.Any(p => p.StartsWith("-q:v") || p.StartsWith("-qscale:v"));
            if (!hasQualityOverride)
            {
                int qscale = options.Quality switch
                {
                    VideoConversionOptions.QualityLevel.Low => 4,
                    VideoConversionOptions.QualityLevel.Medium => 6,
                    _ => 8  // High quality - decent balance for Ogg Theora
                };
                parts.Add($"-q:v {qscale}");
            }
        }

        /// <summary>
        /// Adds libvpx tuning in a fixed order, each item only if its key is absent: -row-mt 1,
        /// -cpu-used, -deadline, tile counts from the output size, then -b:v 0 and -crf. Example
        /// for High at FullHD: -row-mt 1 -cpu-used 2 -deadline good -tile-columns 2 -b:v 0 -crf 28.
        /// There are no tile rows below a height of 1200.
        /// </summary>
        private static void ApplyWebmPerformanceDefaults(List<string> parts, VideoConversionOptions options)
        {
            if (options.CopyVideo || parts == null)
            {
                return;
            }

            if (!ContainsArgument(parts, "-row-mt"))
            {
                parts.Add("-row-mt 1");
            }

            if (!ContainsArgument(parts, "-cpu-used"))
            {
                int cpuUsed = GetVp9CpuUsed(options.Quality);
                parts.Add($"-cpu-used {cpuUsed}");
            }

            if (!ContainsArgument(parts, "-deadline"))
            {
                parts.Add($"-deadline {GetVp9Deadline(options.Quality)}");
            }

            (int refWidth, int refHeight) = GetWebmReferenceDimensions(options);
            int tileColumns = CalculateVp9TileColumns(refWidth);
            if (tileColumns > 0 && !ContainsArgument(parts, "-tile-columns"))
            {
                parts.Add($"-tile-columns {tileColumns}");
            }

            int tileRows = CalculateVp9TileRows(refHeight);
            if (tileRows > 0 && !ContainsArgument(parts, "-tile-rows"))
            {
                parts.Add($"-tile-rows {tileRows}");
            }

            // -b:v 0 with a CRF puts libvpx-vp9 into constant-quality mode. When a custom bitrate
            // is already present, that bitrate stays and the CRF is added next to it.
            if (!parts.Any(p => p.StartsWith("-b:v", StringComparison.OrdinalIgnoreCase)))
            {
                parts.Add("-b:v 0");
            }

            if (!parts.Any(p => p.StartsWith("-crf", StringComparison.OrdinalIgnoreCase)))
            {
                parts.Add($"-crf {GetDefaultVp9Crf(options.Quality)}");
            }
        }

        /// <summary>
        /// Case-insensitive prefix match. A null list counts as not containing the argument.
        /// </summary>
        private static bool ContainsArgument(List<string> parts, string prefix) =>
            parts?.Any(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) == true;

        /// <summary>
        /// A lower -cpu-used is slower and gives better quality: 2 for High, 4 for Medium, 6
        /// otherwise.
        /// </summary>
        private static int GetVp9CpuUsed(VideoConversionOptions.QualityLevel quality) => quality switch
        {
            VideoConversionOptions.QualityLevel.High => 2,
            VideoConversionOptions.QualityLevel.Medium => 4,
            _ => 6
        };

        /// <summary>
        /// Only High uses the slower "good" deadline; every other level uses "realtime".
        /// </summary>
        private static string GetVp9Deadline(VideoConversionOptions.QualityLevel quality) => quality switch
        {
            VideoConversionOptions.QualityLevel.High => "good",
            _ => "realtime"
        };

        /// <summary>
        /// Size used to pick VP9 tiles: the custom size with negatives raised to 0, else the
        /// preset's nominal frame. Original gives (0, 0), which adds no tile arguments.
        /// </summary>
        private static (int width, int height) GetWebmReferenceDimensions(VideoConversionOptions options)
        {
            if (options.CustomResolution)
            {
                return (Math.Max(0, options.Width), Math.Max(0, options.Height));
            }

            return options.ResolutionPreset switch
            {
                VideoConversionOptions.ResolutionType.SD => (720, 480),
                VideoConversionOptions.ResolutionType.HD => (1280, 720),
                VideoConversionOptions.ResolutionType.FullHD => (1920, 1080),
                VideoConversionOptions.ResolutionType.QHD => (2560, 1440),
                VideoConversionOptions.ResolutionType.UHD => (3840, 2160),
                _ => (0, 0)
            };
        }

        /// <summary>
        /// Tile columns as a log2 count, so 2 means four columns for widths from 1920 up to 3839.
        /// </summary>
        private static int CalculateVp9TileColumns(int width) => width switch
        {
            >= 3840 => 3,
            >= 1920 => 2,
            >= 1280 => 1,
            _ => 0
        };

        /// <summary>
        /// Two tile rows at a height of 2160 or more, one from 1200, and none below that.
        /// </summary>
        private static int CalculateVp9TileRows(int height) => height switch
        {
            >= 2160 => 2,
            >= 1200 => 1,
            _ => 0
        };

        /// <summary>
        /// Default VP9 CRF is 28 for High, 32 for Medium and 36 otherwise; a lower value means
        /// higher quality.
        /// </summary>
        private static int GetDefaultVp9Crf(VideoConversionOptions.QualityLevel quality) => quality switch
        {
            VideoConversionOptions.QualityLevel.High => 28,
            VideoConversionOptions.QualityLevel.Medium => 32,
            _ => 36
        };

        /// <summary>
        /// Binary units, where 1 KB is 1024 bytes. An unknown unit counts as MB. Example: 2 "GB"
        /// gives 2,147,483,648 bytes. The long multipliers keep large sizes from overflowing int.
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
        /// Reads the container duration in seconds from ffprobe's bare output, so "125.430000"
        /// gives 125.43. Any failure or unparsable output gives 0, which callers treat as unknown.
        /// </summary>
        private static double GetVideoDurationSync(string inputPath)
        {
            try
            {
                var ffprobePath = FindFFprobePath();
                var psi = new ProcessStartInfo
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{inputPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using var p = ExternalProcessManager.Start(psi, "FFmpeg processor arg probe");
                // Reading all output before WaitForExit keeps a full stdout pipe from blocking
                // ffprobe.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (double.TryParse(output.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dur))
                    return dur;
            }
            catch (Exception) { }
            return 0.0;
        }

        /// <summary>
        /// Legacy method for converting media (used by DNx and other generic conversions)
        /// </summary>
        public static async Task<bool> ConvertMediaAsync(string inputPath, string outputPath, string extraArgs = "", string inputOptions = "", DNxConversionType conversionType = DNxConversionType.None, CancellationToken cancellationToken = default, string? targetFormatHint = null, IEnumerable<string>? hardwareFallbackCandidates = null, IProgress<double>? progress = null, double totalDurationSeconds = 0.0)
        {
            // Validates input and output, resolves DVD .ifo inputs to a VOB or a concat list, and
            // builds a primary command plus prepared fallback commands. It then runs them with the
            // same delete-and-retry pattern as ConvertAsync. DNx types use fixed command lines.
            // Other targets go through FFmpegArgumentBuilder, with an NVENC primary for libx264
            // containers. Tool extraction is awaited first.
            await EnsureFFmpegAsync();
            if (string.IsNullOrWhiteSpace(inputPath))
            {
                throw new ArgumentException("Input file path cannot be empty.", nameof(inputPath));
            }

            if (!File.Exists(inputPath))
            {
                throw new FileNotFoundException($"Input file does not exist: {inputPath}", inputPath);
            }

            // === Validate file is not locked by another process ===
            try
            {
                var fileInfo = new FileInfo(inputPath);
                // A zero-byte input is rejected here. This ArgumentException is not one of the
                // exception types caught below, so it reaches the caller unchanged.
                if (fileInfo.Length == 0)
                {
                    throw new ArgumentException($"Input file is empty (0 bytes): {inputPath}", nameof(inputPath));
                }

                // Try to actually open the file to confirm it isn't locked.
                using var testStream = File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (IOException ioEx)
            {
                // Opening with FileShare.Read fails when another process holds the file open for
                // writing, and that case is reported as locked.
                throw new IOException($"Input file is locked or inaccessible: {inputPath}", ioEx);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UnauthorizedAccessException($"Access denied to input file: {inputPath}", ex);
            }

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("Output path cannot be empty.", nameof(outputPath));
            }

            // === Check output directory exists and is writable ===
            var outputDirectory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDirectory))
            {
                try
                {
                    if (!Directory.Exists(outputDirectory))
                    {
                        Directory.CreateDirectory(outputDirectory);
                    }

                    // Verify directory is writable by testing file creation
                    var testFile = Path.Combine(outputDirectory, $".selmelia_write_test_{Guid.NewGuid():N}");
                    try
                    {
                        // Writing and then deleting a GUID-named probe file proves write access
                        // before a long encode starts.
                        File.WriteAllText(testFile, "test");
                        File.Delete(testFile);
                    }
                    catch (Exception ex)
                    {
                        throw new UnauthorizedAccessException($"Cannot write to output directory: {outputDirectory}", ex);
                    }
                }
                catch (Exception ex) when (ex is not UnauthorizedAccessException)
                {
                    // Access errors pass through unchanged because of the filter. Any other
                    // failure, such as a folder that cannot be created, becomes an IOException.
                    throw new IOException($"Failed to create or access output directory: {outputDirectory}", ex);
                }
            }

            var ffmpegPath = FindFFmpegPath();
            string? actualInputPath = inputPath;
            string? tempConcatFile = null;
            string? dvdInputArguments = null;

            // === DVD FILE DETECTION ===
            bool isDvdInput = IsDvdInfoFile(inputPath);

            // Only .ifo and .bup inputs are treated as DVD structures here. A .vob input goes
            // through the normal path as an ordinary file.
            if (isDvdInput)
            {
                dvdInputArguments = BuildDvdInputArguments(inputPath, out tempConcatFile);
                // actualInputPath becomes the first VOB of the title set; null means no VOB was
                // found.
                actualInputPath = ResolveDvdInputPath(inputPath, out _);

                // No VOB files belong to this DVD info file
                if (actualInputPath == null)
                {
                    throw new FileNotFoundException($"No VOB files found for DVD info file: {inputPath}");
                }
            }

            // The format hint from BuildArgs takes precedence. Direct callers fall back to the
            // output extension, so "out.MKV" gives "mkv".
            string normalizedFormat = (targetFormatHint ?? Path.GetExtension(outputPath)?.TrimStart('.') ?? string.Empty).ToLowerInvariant();
            bool targetIsWebmContainer = string.Equals(Path.GetExtension(outputPath), ".webm", StringComparison.OrdinalIgnoreCase)
                                       || normalizedFormat == "webm"
                                       || normalizedFormat == "vp9"
                                       || normalizedFormat == "vp-9";

            bool attemptGpu = false;
            var fallbackAttempts = new List<(string codec, string arguments)>();

            // For DVD: the builder may read from a concat file instead of the input path
            string builderInputPath = actualInputPath ?? inputPath;
            string dvdInputOptions = inputOptions;
            // The DNx branches use this prepared input. For a multi-VOB .ifo it is the concat
            // demuxer form from BuildDvdInputArguments.
            string inputArguments = dvdInputArguments ?? "-i \"" + inputPath + "\"";

            // Pre-build fallback encodings when hardware heuristics will be attempted
            // If the conversion type is DNxHD/DNxHR, skip standard build arguments and use dedicated logic
            string primaryArguments;
            // DNx commands are fixed. DNxHD scales to 1280×720 yuv422p at 110 Mb/s, and DNxHR
            // keeps the source size in yuv422p. Both use the dnxhr_hq profile and 16-bit PCM
            // audio, and only inputOptions and the input are combined with these values. No
            // fallback commands are prepared for them.
            if (conversionType == DNxConversionType.DNxHD)
            {
                primaryArguments = $"{inputOptions} {inputArguments} -c:v dnxhd -profile:v dnxhr_hq -vf \"scale=1280:720,format=pix_fmts=yuv422p\" -b:v 110M -c:a pcm_s16le \"{outputPath}\"";
            }
            else if (conversionType == DNxConversionType.DNxHR)
            {
                primaryArguments = $"{inputOptions} {inputArguments} -c:v dnxhd -profile:v dnxhr_hq -pix_fmt yuv422p -c:a pcm_s16le \"{outputPath}\"";
            }
            else
            {
                bool sourceHasAlpha = false;
                try
                {
                    var meta = await GetVideoMetadataAsync(inputPath, cancellationToken);
                    if (meta != null) sourceHasAlpha = meta.HasAlpha;
                }
                catch (Exception) { }

                // For DVD: use concat file as input
                if (tempConcatFile != null && File.Exists(tempConcatFile))
                {
                    // With several VOB parts the builder reads the concat list instead of the
                    // .ifo. -safe 0 lets that list hold absolute paths.
                    dvdInputOptions = ("-f concat -safe 0 " + inputOptions).Trim();
                    builderInputPath = tempConcatFile;
                }

                // The container's software codec picks the branch. A libx264 result (.mp4, .mkv,
                // .mov, .avi or an unknown extension) leads to an h264_nvenc primary with
                // fallbacks. Dedicated codecs such as libvpx-vp9 for .webm or mpeg2video for .mpg
                // take the CPU branch and run without fallbacks.
                var normalizedVideoCodec = GetVideoCodecForContainer(outputPath, false);
                var isCpuOnlyCodec = !normalizedVideoCodec.Equals("libx264", StringComparison.OrdinalIgnoreCase) &&
                                     !normalizedVideoCodec.Equals("libx265", StringComparison.OrdinalIgnoreCase);
                var extension = Path.GetExtension(outputPath);
                var normalizedExt = extension?.ToLowerInvariant().TrimStart('.') ?? "";

                // Codec remapping based on container format and alpha support
                if (sourceHasAlpha && !isCpuOnlyCodec)
                {
                    // An alpha source bound for .mov or .mkv switches to qtrle or libvpx-vp9 and
                    // moves to the CPU branch. Other containers, such as .mp4, keep the NVENC
                    // attempt.
                    string? alphaCodec = normalizedExt switch
                    {
                        "mov" => "qtrle",
                        "mkv" => "libvpx-vp9",
                        _ => null
                    };
                    if (alphaCodec != null)
                    {
                        normalizedVideoCodec = alphaCodec;
                        isCpuOnlyCodec = true;
                    }
                }

                // Disable alt-ref frames so VP8/VP9 keep the alpha channel
                if (sourceHasAlpha)
                {
                    if (normalizedVideoCodec.Contains("vpx", StringComparison.OrdinalIgnoreCase) ||
                        normalizedVideoCodec.Contains("vp9", StringComparison.OrdinalIgnoreCase))
                    {
                        // -auto-alt-ref is appended only once; a value already in extraArgs is
                        // kept as given.
                        if (string.IsNullOrEmpty(extraArgs) || !extraArgs.Contains("-auto-alt-ref", StringComparison.OrdinalIgnoreCase))
                        {
                            extraArgs = string.IsNullOrEmpty(extraArgs) ? "-auto-alt-ref 0" : extraArgs + " -auto-alt-ref 0";
                        }
                    }
                }

                // The primary command starts from the concat list or the input path, the input
                // options and the caller's extraArgs, and the builder calls that follow adjust it.
                var primaryBuilder = new FFmpegArgumentBuilder(builderInputPath, outputPath, dvdInputOptions, extraArgs);
                string builderCodec;
                if (isCpuOnlyCodec)
                {
                    attemptGpu = false;
                    builderCodec = normalizedVideoCodec;

                    primaryBuilder.ForceSetVideoCodec(normalizedVideoCodec);

                    primaryBuilder.TrySetVideoQuality(null, DefaultCpuVideoQuality);
                    var sourcePrefersBestQualityWithoutNvenc = sourceHasAlpha ? GetAlphaAwarePixelFormat(extension, true, normalizedVideoCodec) : "yuv420p";
                    primaryBuilder.TrySetPixelFormat(sourcePrefersBestQualityWithoutNvenc);
                }
                else
                {
                    attemptGpu = true;
                    // builderCodec records the primary codec so that StripEncoderSpecificOptions
                    // knows which encoder's options to remove from extraArgs for each fallback.
                    builderCodec = "h264_nvenc";

                    primaryBuilder.TrySetVideoCodec("h264_nvenc");
                    primaryBuilder.TrySetVideoQuality(DefaultGpuVideoQuality, DefaultCpuVideoQuality);
                    primaryBuilder.TrySetNvencPreset(DefaultGpuPreset, DefaultGpuTuning);

                    var sourcePrefersBestQualityWithNvenc = sourceHasAlpha ? GetAlphaAwarePixelFormat(extension, true, "h264_nvenc") : "yuv420p";
                    primaryBuilder.TrySetPixelFormat(sourcePrefersBestQualityWithNvenc);
                }
                var desiredAudioCodec = GetAudioCodecForContainer(outputPath);
                var audioBitrate = GetAudioBitrateForCodec(desiredAudioCodec);

                primaryBuilder.TrySetAudioCodec(desiredAudioCodec);
                primaryBuilder.TrySetAudioBitrate(audioBitrate);

                // Add map audio to ensure no streams are lost
                primaryBuilder.EnsureMapAllStreams();
                primaryBuilder.EnsureMovFlagsFastStart();

                primaryArguments = primaryBuilder.Build();

                // A null candidate list means a direct caller, which gets the default QSV, AMF and
                // software fallbacks. A list from ConvertAsync, even an empty one, is used as
                // given, plus the target's software encoder at the end.
                bool allowDefaultsWhenEmpty = hardwareFallbackCandidates == null;
                var candidateFallbackList = isCpuOnlyCodec ? new List<string>() : BuildFallbackCodecList(hardwareFallbackCandidates, targetIsWebmContainer, normalizedFormat, allowDefaultsWhenEmpty);

                foreach (var fallbackCodec in candidateFallbackList)
                {
                    // Each fallback command is built in advance. Options specific to the old
                    // encoder are stripped from extraArgs, and -hwaccel cuda is dropped unless the
                    // fallback is NVENC. A CQ default goes to hardware encoders and a CRF default
                    // to software ones.
                    var fallbackExtraArgs = StripEncoderSpecificOptions(extraArgs, builderCodec, fallbackCodec);
                    var fallbackBuilder = new FFmpegArgumentBuilder(
                        builderInputPath,
                        outputPath,
                        AdjustInputOptionsForCodec(dvdInputOptions, fallbackCodec),
                        fallbackExtraArgs);

                    fallbackBuilder.ForceSetVideoCodec(fallbackCodec);

                    if (fallbackCodec.Contains("nvenc", StringComparison.OrdinalIgnoreCase) ||
                        fallbackCodec.Contains("_qsv", StringComparison.OrdinalIgnoreCase) ||
                        fallbackCodec.Contains("_amf", StringComparison.OrdinalIgnoreCase))
                    {
                        fallbackBuilder.TrySetVideoQuality(DefaultGpuVideoQuality, DefaultCpuVideoQuality);
                    }
                    else
                    {
                        fallbackBuilder.TrySetVideoQuality(null, DefaultCpuVideoQuality);
                    }

                    var safePixFmtFallback = sourceHasAlpha ? GetAlphaAwarePixelFormat(extension, true, fallbackCodec) : "yuv420p";
                    fallbackBuilder.TrySetPixelFormat(safePixFmtFallback);

                    var fallbackAudioCodec = GetAudioCodecForContainer(outputPath);
                    var fallbackAudioBitrate = GetAudioBitrateForCodec(fallbackAudioCodec);
                    fallbackBuilder.TrySetAudioCodec(fallbackAudioCodec);
                    fallbackBuilder.TrySetAudioBitrate(fallbackAudioBitrate);

                    // Add map audio to ensure no streams are lost
                    fallbackBuilder.EnsureMapAllStreams();
                    fallbackBuilder.EnsureMovFlagsFastStart();

                    // Stored as pairs so the final error message can name every codec tried.
                    fallbackAttempts.Add((fallbackCodec, fallbackBuilder.Build()));
                }
            }

            int exitCode;
            string stdError;
            try
            {
                (exitCode, stdError) = await RunFFmpegProcessAsync(ffmpegPath, primaryArguments, cancellationToken, progress: progress, totalDurationSeconds: totalDurationSeconds);
            }
            catch (OperationCanceledException)
            {
                TryDeleteFile(outputPath, 3, 100);
                throw;
            }
            catch (Exception ex)
            {
                // A launch failure other than cancellation ends the conversion at once, without
                // fallbacks or salvage.
                TryDeleteFile(outputPath, 3, 100);
                throw new Exception("FFmpeg primary execution failed unexpectedly: " + ex.Message, ex);
            }

            // The temporary concat list is removed on each successful return and before the final
            // failure exceptions.
            if (exitCode == 0)
            {
                // Cleanup concat file on success
                if (!string.IsNullOrEmpty(tempConcatFile))
                {
                    TryDeleteFile(tempConcatFile, 3, 100);
                }
                return true;
            }

            TryDeleteFile(outputPath, 3, 100);

            // === IMPROVED FALLBACK STRATEGY ===
            // Allow fallback for hardware AND software codec failures
            bool isEncoderRelatedError = IsEncoderRelatedError(stdError);
            // Fallbacks run when the primary was the NVENC attempt or when stderr points to an
            // encoder problem.
            bool shouldAttemptFallback = attemptGpu || isEncoderRelatedError;

            // fallbackAttempts is empty for DNx and CPU-branch conversions, so they always
            // continue to the second audio-strip and salvage sequence below.
            if (fallbackAttempts.Count > 0 && shouldAttemptFallback)
            {
                foreach (var fallback in fallbackAttempts)
                {
                    var codec = fallback.codec;
                    var arguments = fallback.arguments;
                    int fallbackExitCode;
                    try
                    {
                        (fallbackExitCode, _) = await RunFFmpegProcessAsync(ffmpegPath, arguments, cancellationToken, progress: progress, totalDurationSeconds: totalDurationSeconds);
                    }
                    catch (OperationCanceledException)
                    {
                        TryDeleteFile(outputPath, 3, 100);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        TryDeleteFile(outputPath, 3, 100);
                        throw new Exception($"FFmpeg fallback execution failed unexpectedly while using {codec}: " + ex.Message, ex);
                    }

                    if (fallbackExitCode == 0)
                    {
                        // Cleanup concat file on success
                        if (!string.IsNullOrEmpty(tempConcatFile))
                        {
                            TryDeleteFile(tempConcatFile, 3, 100);
                        }
                        return true;
                    }
                    TryDeleteFile(outputPath, 3, 100);
                }
                // === SECONDARY SALVAGE STRATEGY ===
                // If codec throws bitstream/channel decoding runtime errors, strip audio completely!
                if (stdError != null)
                {
                    // Audio decode errors in the primary's stderr lead to a retry of the primary
                    // command without audio. Example: "-c:a aac -b:a 192k -ac 2" becomes "-an",
                    // with the bitrate and channel options removed.
                    if (stdError.Contains("invalid bitstream", StringComparison.OrdinalIgnoreCase) ||
                        stdError.Contains("channel mode", StringComparison.OrdinalIgnoreCase) ||
                        stdError.Contains("error decoding audio", StringComparison.OrdinalIgnoreCase) ||
                        stdError.Contains("ac3_decoder", StringComparison.OrdinalIgnoreCase))
                    {
                        string noAudioArgs = System.Text.RegularExpressions.Regex.Replace(primaryArguments, @"-c:a\s+\S+", "-an");
                        noAudioArgs = System.Text.RegularExpressions.Regex.Replace(noAudioArgs, @"-b:a\s+\S+", "");
                        noAudioArgs = System.Text.RegularExpressions.Regex.Replace(noAudioArgs, @"-ac\s+\d+", "");
                        noAudioArgs = System.Text.RegularExpressions.Regex.Replace(noAudioArgs, @"-ar\s+\d+", "");

                        try
                        {
                            var (exitCodeNoAudio, _) = await RunFFmpegProcessAsync(ffmpegPath, noAudioArgs, cancellationToken, progress: progress, totalDurationSeconds: totalDurationSeconds);
                            if (exitCodeNoAudio == 0)
                            {
                                if (!string.IsNullOrEmpty(tempConcatFile))
                                {
                                    TryDeleteFile(tempConcatFile, 3, 100);
                                }
                                return true;
                            }
                            TryDeleteFile(outputPath, 3, 100);
                        }
                        catch (OperationCanceledException)
                        {
                            TryDeleteFile(outputPath, 3, 100);
                            throw;
                        }
                        catch (Exception) { TryDeleteFile(outputPath, 3, 100); }
                    }
                }

                // Last resort before failing: a software re-encode of the first video stream,
                // first with audio and then without, from the same input and input options.
                if (await TryStreamCompatibilitySalvageAsync(ffmpegPath, builderInputPath, dvdInputOptions ?? string.Empty, outputPath, cancellationToken, progress, totalDurationSeconds))
                {
                    if (!string.IsNullOrEmpty(tempConcatFile))
                    {
                        TryDeleteFile(tempConcatFile, 3, 100);
                    }
                    return true;
                }

                // Cleanup concat file on all failures
                if (!string.IsNullOrEmpty(tempConcatFile))
                {
                    TryDeleteFile(tempConcatFile, 3, 100);
                }
                // The message names the primary exit code, every fallback codec tried and the
                // primary's stderr. Errors from the fallbacks are not kept.
                throw new Exception($"FFmpeg conversion failed on primary (GPU/ExitCode:{exitCode}) and all hardware fallbacks ({string.Join(", ", fallbackAttempts.Select(f => f.codec))}).\nPrimary Error:\n{stdError}");
            }

            // Even if GPU was not active, check if stdError mentioned bitstream issues
            if (stdError != null)
            {
                // The same audio-strip retry as above, for conversions where no fallbacks ran.
                if (stdError.Contains("invalid bitstream", StringComparison.OrdinalIgnoreCase) ||
                    stdError.Contains("channel mode", StringComparison.OrdinalIgnoreCase) ||
                    stdError.Contains("error decoding audio", StringComparison.OrdinalIgnoreCase) ||
                    stdError.Contains("ac3_decoder", StringComparison.OrdinalIgnoreCase))
                {
                    string noAudioArgs = System.Text.RegularExpressions.Regex.Replace(primaryArguments, @"-c:a\s+\S+", "-an");
                    noAudioArgs = System.Text.RegularExpressions.Regex.Replace(noAudioArgs, @"-b:a\s+\S+", "");
                    noAudioArgs = System.Text.RegularExpressions.Regex.Replace(noAudioArgs, @"-ac\s+\d+", "");
                    noAudioArgs = System.Text.RegularExpressions.Regex.Replace(noAudioArgs, @"-ar\s+\d+", "");

                    try
                    {
                        var (exitCodeNoAudio, _) = await RunFFmpegProcessAsync(ffmpegPath, noAudioArgs, cancellationToken, progress: progress, totalDurationSeconds: totalDurationSeconds);
                        if (exitCodeNoAudio == 0)
                        {
                            if (!string.IsNullOrEmpty(tempConcatFile))
                            {
                                TryDeleteFile(tempConcatFile, 3, 100);
                            }
                            return true;
                        }
                        TryDeleteFile(outputPath, 3, 100);
                    }
                    catch (OperationCanceledException)
                    {
                        TryDeleteFile(outputPath, 3, 100);
                        throw;
                    }
                    catch (Exception) { TryDeleteFile(outputPath, 3, 100); }
                }
            }

            if (await TryStreamCompatibilitySalvageAsync(ffmpegPath, builderInputPath, dvdInputOptions ?? string.Empty, outputPath, cancellationToken, progress, totalDurationSeconds))
            {
                if (!string.IsNullOrEmpty(tempConcatFile))
                {
                    TryDeleteFile(tempConcatFile, 3, 100);
                }
                return true;
            }

            // Cleanup concat file on all failures
            if (!string.IsNullOrEmpty(tempConcatFile))
            {
                TryDeleteFile(tempConcatFile, 3, 100);
            }
            throw new Exception($"FFmpeg conversion failed with exit code {exitCode}. Fallback not attempted or not applicable.\nStandard Error:\n{stdError}");
        }

        /// <summary>
        /// Last-resort re-encode with the container's default software codecs, tried twice: first
        /// video plus first audio stream, then video only. Subtitle and data streams are dropped,
        /// and yuv420p is forced, so alpha is lost. An attempt counts only if ffmpeg exits with 0
        /// and leaves a non-empty file. Image targets return false without running anything.
        /// </summary>
        private static async Task<bool> TryStreamCompatibilitySalvageAsync(
            string ffmpegPath,
            string inputPath,
            string inputOptions,
            string outputPath,
            CancellationToken cancellationToken,
            IProgress<double>? progress,
            double totalDurationSeconds)
        {
            // Only attempt salvage for video container targets
            var ext = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? string.Empty;
            var imageExtensions = new[] { ".gif", ".png", ".jpg", ".jpeg", ".webp", ".apng", ".bmp", ".tiff", ".tif", ".ico", ".avif" };
            if (Array.IndexOf(imageExtensions, ext) >= 0) return false;

            string swVideoCodec = GetVideoCodecForContainer(outputPath, false);
            string audioCodec = GetAudioCodecForContainer(outputPath);
            string audioBitrate = GetAudioBitrateForCodec(audioCodec);
            bool hasAudio = !string.IsNullOrWhiteSpace(audioCodec);

            // Determine if container is MP4/MOV/M4V for faststart optimization
            bool isMp4OrMov = ext == ".mp4" || ext == ".m4v" || ext == ".mov";
            string movFlags = isMp4OrMov ? "-movflags +faststart " : string.Empty;

            // Adjust base input options to match software codec if needed
            string swInputOptions = AdjustInputOptionsForCodec(inputOptions, swVideoCodec);
            string inOpts = string.IsNullOrWhiteSpace(swInputOptions) ? string.Empty : swInputOptions.Trim() + " ";

            // The trailing ? in -map 0:a:0? makes a missing audio stream acceptable instead of an
            // error, for example with a silent source.
            string audioMappingArgs = hasAudio ? $"-map 0:a:0? -c:a {audioCodec} -b:a {audioBitrate} " : "-an ";

            // Strategy 1: primary video stream (v:0) + first audio stream (a:0) + software video re-encode (skips subtitles/data streams!)
            string args1 = $"-y {inOpts}-i \"{inputPath}\" -map 0:v:0? {audioMappingArgs}-sn -dn " +
                           $"-c:v {swVideoCodec} -pix_fmt yuv420p {movFlags}\"{outputPath}\"";

            // Example for out.mp4 with no input options: -y -i "in.avi" -map 0:v:0? -map 0:a:0?
            // -c:a aac -b:a 192k -sn -dn -c:v libx264 -pix_fmt yuv420p -movflags +faststart
            // "out.mp4".
            if (await TryArgSalvageAsync(args1, "first-stream"))
            {
                return true;
            }

            // Strategy 2: primary video stream only (strip audio completely as a final fallback)
            string args2 = $"-y {inOpts}-i \"{inputPath}\" -map 0:v:0? -an -sn -dn " +
                           $"-c:v {swVideoCodec} -pix_fmt yuv420p {movFlags}\"{outputPath}\"";

            if (await TryArgSalvageAsync(args2, "video-only"))
            {
                return true;
            }

            // Salvaged execution wrapper closure
            async Task<bool> TryArgSalvageAsync(string args, string label)
            {
                // The local helper shares ffmpegPath, outputPath, the token and progress with the
                // enclosing method. Only cancellation propagates; any other failure deletes the
                // output and returns false.
                try
                {
                    var (code, _) = await RunFFmpegProcessAsync(ffmpegPath, args, cancellationToken, progress: progress, totalDurationSeconds: totalDurationSeconds);
                    if (code == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                    {
                        return true;
                    }
                    TryDeleteFile(outputPath, 3, 100);
                }
                catch (OperationCanceledException)
                {
                    TryDeleteFile(outputPath, 3, 100);
                    throw;
                }
                catch (Exception)
                {
                    TryDeleteFile(outputPath, 3, 100);
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns trimmed candidates, distinct ignoring case, with defaults only when
        /// useDefaultsWhenEmpty is set and nothing was given. It then makes sure the target's
        /// software encoder is at the end. Examples: nothing requested for mp4 gives h264_qsv,
        /// h264_amf, libx264. h264_qsv alone gives h264_qsv, libx264. Nothing requested for WebM
        /// gives vp9_qsv, libvpx-vp9.
        /// </summary>
        private static List<string> BuildFallbackCodecList(IEnumerable<string>? requestedCodecs, bool targetIsWebm, string normalizedFormat, bool useDefaultsWhenEmpty)
        {
            var normalized = (requestedCodecs ?? Array.Empty<string>())
                .Where(codec => !string.IsNullOrWhiteSpace(codec))
                .Select(codec => codec.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!normalized.Any() && useDefaultsWhenEmpty)
            {
                if (targetIsWebm)
                {
                    normalized.Add("vp9_qsv");
                }
                else if (IsHevcLikeFormat(normalizedFormat))
                {
                    normalized.AddRange(new[] { "hevc_qsv", "hevc_amf", "libx265" });
                }
                else
                {
                    normalized.AddRange(new[] { "h264_qsv", "h264_amf", "libx264" });
                }
            }

            if (targetIsWebm)
            {
                if (!normalized.Any(codec => codec.Equals("libvpx-vp9", StringComparison.OrdinalIgnoreCase)))
                {
                    normalized.Add("libvpx-vp9");
                }
            }
            else if (IsHevcLikeFormat(normalizedFormat))
            {
                if (!normalized.Any(codec => codec.Equals("libx265", StringComparison.OrdinalIgnoreCase)))
                {
                    normalized.Add("libx265");
                }
            }
            else if (!normalized.Any(codec => codec.Equals("libx264", StringComparison.OrdinalIgnoreCase)))
            {
                normalized.Add("libx264");
            }

            return normalized;
        }

        /// <summary>
        /// Matches exact names only: hevc, h265, h.265 or 265. A format such as mkv never selects
        /// the HEVC defaults.
        /// </summary>
        private static bool IsHevcLikeFormat(string normalizedFormat)
        {
            if (string.IsNullOrWhiteSpace(normalizedFormat))
            {
                return false;
            }

            return normalizedFormat.Equals("hevc", StringComparison.OrdinalIgnoreCase)
                || normalizedFormat.Equals("h265", StringComparison.OrdinalIgnoreCase)
                || normalizedFormat.Equals("h.265", StringComparison.OrdinalIgnoreCase)
                || normalizedFormat.Equals("265", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes -hwaccel cuda when switching to a non-NVENC encoder. For example, "-fflags
        /// +genpts+discardcorrupt -err_detect ignore_err -hwaccel cuda" for libx264 keeps only the
        /// -fflags and -err_detect options. Empty input is returned as it is, and null becomes
        /// empty.
        /// </summary>
        private static string AdjustInputOptionsForCodec(string? inputOptions, string updatedCodec)
        {
            if (string.IsNullOrWhiteSpace(inputOptions))
            {
                return inputOptions ?? string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(updatedCodec) &&
                updatedCodec.Contains("nvenc", StringComparison.OrdinalIgnoreCase))
            {
                return inputOptions;
            }

            return inputOptions.Replace("-hwaccel cuda", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        }

        /// <summary>
        /// Removes the previous encoder family's private options when the family changes, then
        /// collapses whitespace and leaves other arguments alone. Example: old h264_nvenc, new
        /// h264_qsv, with "-c:v h264_qsv -cq 20 -preset p5 -tune hq -pix_fmt yuv420p", gives "-c:v
        /// h264_qsv -pix_fmt yuv420p". Only NVENC's p1..p7 presets are matched, so "-preset medium"
        /// stays.
        /// </summary>
        private static string StripEncoderSpecificOptions(string? args, string? oldCodec, string? newCodec)
        {
            if (string.IsNullOrWhiteSpace(args))
            {
                return args ?? string.Empty;
            }

            var updatedArgs = args;

            bool oldIsNvenc = oldCodec?.Contains("nvenc", StringComparison.OrdinalIgnoreCase) ?? false;
            bool oldIsQsv = oldCodec?.Contains("_qsv", StringComparison.OrdinalIgnoreCase) ?? false;
            bool oldIsAmf = oldCodec?.Contains("_amf", StringComparison.OrdinalIgnoreCase) ?? false;

            bool newIsNvenc = newCodec?.Contains("nvenc", StringComparison.OrdinalIgnoreCase) ?? false;
            bool newIsQsv = newCodec?.Contains("_qsv", StringComparison.OrdinalIgnoreCase) ?? false;
            bool newIsAmf = newCodec?.Contains("_amf", StringComparison.OrdinalIgnoreCase) ?? false;

            if (oldIsNvenc && !newIsNvenc)
            {
                updatedArgs = System.Text.RegularExpressions.Regex.Replace(updatedArgs, @"-preset\s+p[1-7]\s*", " ");
                updatedArgs = System.Text.RegularExpressions.Regex.Replace(updatedArgs, @"-tune\s+(hq|ll|ull|lossless)\s*", " ");
                updatedArgs = System.Text.RegularExpressions.Regex.Replace(updatedArgs, @"-cq\s+\d+\s*", " ");
            }

            if (oldIsAmf && !newIsAmf)
            {
                updatedArgs = System.Text.RegularExpressions.Regex.Replace(updatedArgs, @"-quality\s+(balanced|speed|quality)\s*", " ");
                updatedArgs = System.Text.RegularExpressions.Regex.Replace(updatedArgs, @"-rc\s+cqp\s*", " ");
                updatedArgs = System.Text.RegularExpressions.Regex.Replace(updatedArgs, @"-qp_i\s+\d+\s*", " ");
                updatedArgs = System.Text.RegularExpressions.Regex.Replace(updatedArgs, @"-qp_p\s+\d+\s*", " ");
            }

            if (oldIsQsv && !newIsQsv)
            {
                updatedArgs = System.Text.RegularExpressions.Regex.Replace(updatedArgs, @"-global_quality\s+\d+\s*", " ");
            }

            updatedArgs = System.Text.RegularExpressions.Regex.Replace(updatedArgs, @"\s+", " ").Trim();

            return updatedArgs;
        }

        private static string GetQualityArgsForCodec(string? codec, int qualityValue = 22)
        {
            if (string.IsNullOrWhiteSpace(codec))
            {
                return $"-crf {qualityValue}";
            }

            var normalized = codec.ToLowerInvariant();
            if (normalized.Contains("nvenc"))
            {
                return $"-cq {qualityValue}";
            }
            else if (normalized.Contains("_qsv"))
            {
                return $"-global_quality {qualityValue}";
            }
            else if (normalized.Contains("_amf"))
            {
                return $"-quality balanced -rc cqp -qp_i {qualityValue} -qp_p {qualityValue}";
            }

            return $"-crf {qualityValue}";
        }

        /// <summary>
        /// Decides whether a failure is worth retrying with other encoders. It returns true when
        /// stderr contains any hardware or software indicator, ignoring case. Short tokens such as
        /// "amf", "qsv" or "cuda" match anywhere in the text.
        /// </summary>
        private static bool IsEncoderRelatedError(string? stdError)
        {
            if (string.IsNullOrWhiteSpace(stdError))
            {
                return false;
            }

            // === HARDWARE ENCODER ERRORS ===
            // NVENC (NVIDIA) errors
            var hardwareIndicators = new[] { 
                "No NVIDIA GPU found", 
                "Cannot load nvcuda.dll",
                "InitializeEncoder failed",
                "NvEnc", "NVENC", "nvenc",
                "CUDA error", "cuda", "cuvid",
                
                // QSV (Intel) errors
                "Cannot load libmfx",
                "MFXInit",
                "_qsv", "QSV", "qsv",
                "vaapi", "VAAPI",
                
                // AMF (AMD) errors
                "Cannot load amfrt",
                "_amf", "AMF", "amf",
                
                // Generic hardware errors
                "No hardware encoder",
                "hardware encoding"
            };

            // === SOFTWARE CODEC ERRORS ===
            // Software encoder errors (ffmpeg lacks specific codec, unsupported pixel format, or OOM)
            var softwareCodecIndicators = new[] {
                "Encoder not found",
                "Unknown encoder",
                "Codec not currently supported",
                "Encoder codec not found",
                "Incompatible pixel format",
                "not supported by codec",
                "out of memory",
                "Cannot allocate memory",
                "ENOMEM",
                // Decoder runtime failures for bitstream, compression format or channel decoding inside desired source formats (like ac3/dts audio)
                "invalid bitstream id",
                "unable to determine channel mode",
                "ac3_decoder",
                "error decoding audio",
                "invalid data found when processing input"
            };

            return hardwareIndicators.Any(indicator => stdError.Contains(indicator, StringComparison.OrdinalIgnoreCase)) ||
                   softwareCodecIndicators.Any(indicator => stdError.Contains(indicator, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps the output path's extension to an audio encoder; an empty path or an unknown
        /// extension gets AAC. For example, "movie.ogg" gives libvorbis and "clip.amv" gives
        /// adpcm_ima_amv.
        /// </summary>
        internal static string GetAudioCodecForContainer(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return DefaultAudioCodec;
            }

            var extension = Path.GetExtension(outputPath)?.ToLowerInvariant();
            return extension switch
            {
                ".webm" => "libopus", // WebM only accepts Opus or Vorbis
                ".ogv" or ".ogg" => "libvorbis", // Ogg/OGV primarily uses libvorbis
                ".avi" => "libmp3lame",
                ".mp3" => "libmp3lame",
                ".flv" => DefaultAudioCodec,
                // AMV forces mandatory use of its own non-standard IMA ADPCM audio format
                ".amv" => "adpcm_ima_amv",
                ".vob" => "mp2", // DVD Video requires MPEG-2 Audio Layer II
                ".mpeg" or ".mpg" or ".m2v" or ".vro" => "mp2",
                ".m2ts" or ".mp4" or ".mov" or ".m4v" or ".mkv" or ".mts" or ".ts" => DefaultAudioCodec,
                _ => DefaultAudioCodec
            };
        }

        /// <summary>
        /// Default video encoder for a container. With preferHardware false, as ConvertMediaAsync
        /// and the salvage path call it, H.264 containers get libx264; otherwise they get
        /// h264_nvenc. Fixed codecs such as libvpx-vp9 or mpeg2video ignore the flag.
        /// </summary>
        internal static string GetVideoCodecForContainer(string outputPath, bool preferHardware = true)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return preferHardware ? "h264_nvenc" : "libx264";
            }

            var extension = Path.GetExtension(outputPath)?.ToLowerInvariant();
            return extension switch
            {
                ".webm" => "libvpx-vp9", // WebM actually wants libvpx-vp9
                ".ogv" or ".ogg" => "libtheora",
                ".vob" => "mpeg2video", // DVD Video requires MPEG-2 Video
                ".mpeg" or ".mpg" or ".m2v" or ".vro" or ".mpeg2" => "mpeg2video",
                ".gif" => "gif", // GIF overrides standard codec
                ".webp" => "libwebp",
                ".apng" => "apng",
                ".avi" => preferHardware ? "h264_nvenc" : "libx264", // AVI works best with H.264 or MPEG-4
                ".flv" => preferHardware ? "h264_nvenc" : "libx264", // FLV uses H.264
                ".amv" => "amv", // AMV forces its custom fast-seeking low-bitrate stream codec
                ".wmv" or ".asf" => "wmv2",
                ".m2ts" or ".3gp" or ".3g2" or ".mov" or ".mp4" or ".m4v" or ".mkv" or ".mts" or ".ts" => preferHardware ? "h264_nvenc" : "libx264",
                _ => preferHardware ? "h264_nvenc" : "libx264"
            };
        }

        /// <summary>
        /// Returns a preset by encoder family for quality 0, 1 or 2, meaning faster, middle and
        /// slower; any other number gives the middle preset. Unknown encoders get null. Examples:
        /// hevc_amf with 2 gives "quality", libx265 with 0 gives "faster", and h264_nvenc with 1
        /// gives p5.
        /// </summary>
        internal static string? GetPresetForCodec(string? codec, int quality = 1)
        {
            if (string.IsNullOrWhiteSpace(codec))
            {
                return null;
            }

            var normalized = codec.ToLowerInvariant();

            if (normalized.Contains("nvenc"))
            {
                return quality switch
                {
                    0 => "p4",
                    1 => DefaultGpuPreset,
                    2 => "p6",
                    _ => DefaultGpuPreset
                };
            }

            if (normalized.Contains("_qsv"))
            {
                return quality switch
                {
                    0 => "faster",
                    1 => "medium",
                    2 => "slower",
                    _ => "medium"
                };
            }

            if (normalized.Contains("_amf"))
            {
                return quality switch
                {
                    0 => "speed",
                    1 => "balanced",
                    2 => "quality",
                    _ => "balanced"
                };
            }

            if (normalized.Contains("libx264") || normalized.Contains("libx265"))
            {
                return quality switch
                {
                    0 => "faster",
                    1 => "medium",
                    2 => "slow",
                    _ => "medium"
                };
            }

            return null;
        }

        /// <summary>
        /// Only NVENC gets a tune value, hq. Every other encoder, including libx264 and libx265,
        /// gets null.
        /// </summary>
        internal static string? GetTuneForCodec(string? codec)
        {
            if (string.IsNullOrWhiteSpace(codec))
            {
                return null;
            }

            var normalized = codec.ToLowerInvariant();
            if (normalized.Contains("nvenc"))
            {
                return DefaultGpuTuning;
            }

            if (normalized.Contains("libx264") || normalized.Contains("libx265"))
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Substring test on the lowercased name, so hardware decoders (cuvid, vaapi) count as well
        /// as NVENC, QSV and AMF encoders. IsEncoderAllowed relies on this test to let any other
        /// non-blank name through.
        /// </summary>
        internal static bool IsHardwareCodec(string? codec)
        {
            if (string.IsNullOrWhiteSpace(codec))
            {
                return false;
            }

            var normalized = codec.ToLowerInvariant();
            return normalized.Contains("nvenc") ||
                   normalized.Contains("_qsv") ||
                   normalized.Contains("_amf") ||
                   normalized.Contains("cuvid") ||
                   normalized.Contains("vaapi");
        }

        /// <summary>
        /// Opus gets 128k and Vorbis 160k; everything else, including MP3 and an empty name, gets
        /// 192k, written in ffmpeg's k-suffix form.
        /// </summary>
        internal static string GetAudioBitrateForCodec(string? audioCodec)
        {
            if (string.IsNullOrWhiteSpace(audioCodec))
            {
                return DefaultAudioBitrate;
            }

            var normalized = audioCodec.ToLowerInvariant();
            if (normalized.Contains("opus")) return DefaultAudioBitrateOpus;
            if (normalized.Contains("vorbis")) return "160k";
            if (normalized.Contains("mp3") || normalized.Contains("lame")) return DefaultAudioBitrate;
            return DefaultAudioBitrate;
        }

        // Helper method to check if a file format is supported
        public static bool IsSupportedFormat(string filePath)
        {
            // Compares the lowercased extension, dot included, against the list from
            // VideoConversionControl, so "CLIP.MKV" checks ".mkv". A path without an extension
            // counts as unsupported.
            if (string.IsNullOrEmpty(filePath))
                return false;

            var extension = Path.GetExtension(filePath)?.ToLowerInvariant();
            if (string.IsNullOrEmpty(extension))
                return false;

            return VideoConversionControl.GetSupportedExtensions().Contains(extension);
        }

        /// <summary>
        /// Awaits extraction of the bundled FFmpeg tool. ConvertMediaAsync and
        /// GetVideoMetadataAsync call it before searching for the executables.
        /// </summary>
        internal static async Task EnsureFFmpegAsync()
        {
            await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.FFmpeg);
        }

        /// <summary>
        /// Returns the first existing candidate from EnumerateFFmpegCandidatePaths. Otherwise it
        /// throws a message listing every searched path in full.
        /// </summary>
        internal static string FindFFmpegPath()
        {
            if (TryFindFFmpegPath(out var discovered))
            {
                return discovered!;
            }

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            throw new FileNotFoundException(
                $"FFmpeg executable ('ffmpeg.exe') not found relative to '{baseDir}'.\n" +
                $"Searched:{Environment.NewLine}{string.Join(Environment.NewLine, EnumerateFFmpegCandidatePaths().Select(Path.GetFullPath))}");
        }

        /// <summary>
        /// Candidate order decides which copy wins when several ffmpeg.exe files exist.
        /// </summary>
        internal static bool TryFindFFmpegPath(out string? ffmpegPath)
        {
            foreach (var candidate in EnumerateFFmpegCandidatePaths())
            {
                var fullPath = Path.GetFullPath(candidate);
                if (File.Exists(fullPath))
                {
                    ffmpegPath = fullPath;
                    return true;
                }
            }

            ffmpegPath = null;
            return false;
        }

        /// <summary>
        /// Runs one ffmpeg command and returns its exit code with the full stderr text; a non-zero
        /// exit is returned, not thrown. Cancellation kills the process tree and rethrows, and the
        /// overall timeout becomes a TimeoutException. A stall of ProgressTimeout kills the process
        /// and shows up as a failing exit code. An access-denied failure triggers one tool recovery
        /// and a retry.
        /// </summary>
        private static async Task<(int exitCode, string stdError)> RunFFmpegProcessAsync(
            string ffmpegPath,
            string arguments,
            CancellationToken cancellationToken,
            TimeSpan? timeout = null,
            IProgress<double>? progress = null,
            double totalDurationSeconds = 0.0,
            bool retriedToolRecovery = false)
        {
            // Use the provided timeout or the default 4-hour safety timeout
            var effectiveTimeout = timeout ?? DefaultFFmpegTimeout;

            var processStartInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true, // Keeps FFmpeg from waiting on console input
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardInputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };

            using var process = new Process
            {
                StartInfo = processStartInfo,
                EnableRaisingEvents = true
            };

            // Create a new CancellationTokenSource that will be cancelled after the timeout
            using var timeoutCts = new CancellationTokenSource(effectiveTimeout);
            // Either the caller's token or the timeout ends the wait loop. The catch below tells
            // them apart by checking which one fired.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            var errorOutputBuilder = new System.Text.StringBuilder();
            // Shared by the stderr reader and the stall monitor. progressLock guards every read
            // and write of this value across the two tasks.
            var lastProgressTime = DateTime.UtcNow;
            var progressLock = new object();

            try
            {
                process.Start();

                Selmelia.Utilities.ExternalProcessManager.Track(process, "FFmpeg video conversion");

                // Read stderr asynchronously for progress and error output.
                // Reading continues until FFmpeg closes the stream, so the tail of the output is not lost.
                var stderrReadTask = Task.Run(async () =>
                {
                    try
                    {
                        // The reader owns the stderr stream and disposes it when the loop ends.
                        using var reader = process.StandardError;
                        string? line;
                        // StreamReader treats a lone carriage return as a line end, so ffmpeg's
                        // in-place progress updates arrive as separate lines. Null means ffmpeg
                        // closed stderr, on exit or after a kill.
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            lock (progressLock)
                            {
                                // Every stderr line counts as activity, not only progress lines,
                                // so warnings also keep the stall monitor from firing.
                                lastProgressTime = DateTime.UtcNow;
                            }
                            
                            errorOutputBuilder.AppendLine(line);

                            // Parse FFmpeg progress line (e.g. "time=00:00:15.24 bitrate=...")
                            if (progress != null && totalDurationSeconds > 0.0)
                            {
                                // Example: "time=00:01:30.50" gives 0 × 3600 + 1 × 60 + 30 +
                                // 50/100 = 90.5 s, and with a 300 s total reports 30.17%. Reports
                                // are capped at 99.
                                var match = Regex.Match(line, @"time=(\d{2}):(\d{2}):(\d{2})\.(\d{2})");
                                if (match.Success)
                                {
                                    double h = double.Parse(match.Groups[1].Value);
                                    double m = double.Parse(match.Groups[2].Value);
                                    double s = double.Parse(match.Groups[3].Value);
                                    double c = double.Parse(match.Groups[4].Value);
                                    double processedSeconds = h * 3600.0 + m * 60.0 + s + c / 100.0;
                                    double pct = Math.Min(99.0, (processedSeconds / totalDurationSeconds) * 100.0);
                                    progress.Report(pct);
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                });

                // Stall monitor with its own cancellation token. A stall kills the process, which closes stderr and
                // lets the reader loop end; the exit code failure is then handled by the outer fallback logic.
                using var monitorCts = new CancellationTokenSource();
                // Checks every 30 seconds. It exits when the process ends, when the run is
                // cancelled, or when monitorCts is cancelled after a normal exit.
                var monitorTask = Task.Run(async () =>
                {
                    try
                    {
                        while (!process.HasExited && !linkedCts.Token.IsCancellationRequested && !monitorCts.Token.IsCancellationRequested)
                        {
                            // Cancelling monitorCts ends this delay at once, so the task finishes
                            // promptly after a normal exit.
                            await Task.Delay(TimeSpan.FromSeconds(30), monitorCts.Token).ConfigureAwait(false);
                            DateTime currentLastProgress;
                            lock (progressLock)
                            {
                                currentLastProgress = lastProgressTime;
                            }
                            // Example: last line at 12:00:00, check at 12:10:20, which is more
                            // than ten minutes. The process tree is killed and the loop ends, and
                            // the main loop then sees the exit and returns the non-zero code with
                            // the stderr collected so far.
                            if (DateTime.UtcNow - currentLastProgress > ProgressTimeout)
                            {
                                try
                                {
                                    if (!process.HasExited)
                                    {
                                        process.Kill(entireProcessTree: true);
                                    }
                                }
                                catch (Exception) { }
                                break;
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                }, monitorCts.Token);

                try
                {
                    // Polling every 100 ms lets the linked token end the wait. A cancelled delay
                    // throws OperationCanceledException to the outer handler, which kills the
                    // process.
                    while (!process.HasExited)
                    {
                        await Task.Delay(100, linkedCts.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw; // the outer handler kills the process
                }

                // Drain stderr until finished or a 5-second ceiling is reached.
                try
                {
                    // Stderr may still hold buffered lines after exit. Waiting up to five seconds
                    // keeps the error text complete without hanging on a stream that does not
                    // close.
                    using var drainCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await stderrReadTask.WaitAsync(drainCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
                catch (TimeoutException) { }

                // The monitor's OperationCanceledException is expected here and ignored.
                monitorCts.Cancel();
                try { await monitorTask.ConfigureAwait(false); } catch (OperationCanceledException) { }

                // ExitCode is valid because the wait loop has seen HasExited.
                return (process.ExitCode, errorOutputBuilder.ToString());
            }
            catch (OperationCanceledException)
            {
                // A timeout is the case where the timeout token fired and the caller's did not. It
                // becomes a TimeoutException with the cancellation inside, while a caller's
                // cancellation is rethrown as it is.
                bool isTimeout = timeoutCts.Token.IsCancellationRequested && !cancellationToken.IsCancellationRequested;
                try
                {
                    if (!process.HasExited)
                    {
                        // entireProcessTree also ends any child processes ffmpeg started.
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch (Exception) { }

                if (isTimeout)
                {
                    throw new TimeoutException($"FFmpeg operation timed out after {effectiveTimeout.TotalMinutes} minutes.", new OperationCanceledException(timeoutCts.Token));
                }
                throw;
            }
            catch (Exception ex)
            {
                // AV scanners, backup agents, or recent disk noise can briefly lock the bundled FFmpeg tree
                // so the child process hands us a nondescript E_ACCESSDENIED. Recover the tool once and retry
                // before letting the outer fallback codec logic treat this as a real encoder failure.
                if (!retriedToolRecovery && LooksLikeAccessDeniedPathFailure(ex))
                {
                    // There is one retry only: the recursive call passes retriedToolRecovery true,
                    // so a second access-denied failure is wrapped and thrown. The executable path
                    // is searched again instead of reusing ffmpegPath.
                    ModuleVersionManager.TrackUninstallation(ModuleVersionManager.GetBundledToolKey(ToolExtractionService.BundledTool.FFmpeg));
                    var recoveryResult = await ToolExtractionService.TryRecoverToolAsync(ToolExtractionService.BundledTool.FFmpeg, cancellationToken);
                    if (recoveryResult.ShouldRetry || TryFindFFmpegPath(out _))
                    {
                        return await RunFFmpegProcessAsync(FindFFmpegPath(), arguments, cancellationToken, timeout, progress, totalDurationSeconds, retriedToolRecovery: true);
                    }
                }

                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch { }

                // Other start or run failures are wrapped with the ffmpeg message. Each caller
                // decides whether that ends the conversion.
                throw new Exception("Failed to run FFmpeg process: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Access denied is recognised by exception type, or by either English phrase anywhere in
        /// the exception text. ToString includes inner exceptions as well.
        /// </summary>
        private static bool LooksLikeAccessDeniedPathFailure(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            if (ex is System.UnauthorizedAccessException)
            {
                return true;
            }

            var text = ex.ToString();
            return text.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("access to the path", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Best-effort delete. It clears the read-only flag, retries only on IOException with waits
        /// of delayMs × attempt number (100 ms, then 200 ms for the defaults), and gives up
        /// silently on the last IOException or any other error.
        /// </summary>
        private static void TryDeleteFile(string filePath, int maxRetries = 3, int delayMs = 100)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        var attributes = File.GetAttributes(filePath);
                        if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            // A read-only file would otherwise make File.Delete throw
                            // UnauthorizedAccessException.
                            File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
                        }

                        File.Delete(filePath);
                        break; // Success, exit retry loop
                    }
                    else
                    {
                        break; // File doesn't exist, no need to retry
                    }
                }
                catch (IOException) when (attempt < maxRetries - 1)
                {
                    // File is locked by another process, wait and retry
                    System.Threading.Thread.Sleep(delayMs * (attempt + 1));
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Get detailed video metadata using FFprobe (like VLC's media info)
        /// </summary>
        public static async Task<VideoMetadata> GetVideoMetadataAsync(string filePath, CancellationToken cancellationToken = default)
        {
            // A missing file throws FileNotFoundException before any process starts. BuildArgs and
            // Detect10BitContent catch it and continue with defaults.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException($"Video file not found: {filePath}");
            }

            // Ensure tools are extracted
            await EnsureFFmpegAsync();

            var ffprobePath = FindFFprobePath();

            // Query comprehensive metadata in JSON format
            var arguments = $"-v quiet -print_format json -show_format -show_streams \"{filePath}\"";

            var processStartInfo = new ProcessStartInfo
            {
                FileName = ffprobePath,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            try
            {
                using var process = new Process { StartInfo = processStartInfo };
                process.Start();
                Selmelia.Utilities.ExternalProcessManager.Track(process, "FFprobe metadata");

                // Stdout is read to the end before waiting for exit, so a large JSON document
                // cannot fill the pipe and block ffprobe. Stderr is read only on failure, and -v
                // quiet keeps it small.
                var output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync(cancellationToken);

                if (process.ExitCode != 0)
                {
                    var error = await process.StandardError.ReadToEndAsync();
                    throw new Exception($"FFprobe failed: {error}");
                }

                // A zero exit code with JSON that cannot be parsed still returns a default
                // VideoMetadata, because the parser does not throw.
                return ParseFFprobeJson(output);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Every exception except cancellation, including the ffprobe failure above, is
                // wrapped once more with this prefix.
                throw new Exception($"Failed to extract video metadata: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Also throws when ffmpeg.exe is missing, because ffprobe is searched for only beside it.
        /// </summary>
        public static string FindFFprobePath()
        {
            if (TryFindFFprobePath(out var ffprobePath))
            {
                return ffprobePath!;
            }

            throw new FileNotFoundException("FFprobe not found. Please ensure ffprobe.exe is in the same directory as ffmpeg.exe");
        }

        /// <summary>
        /// Looks only in the folder of the ffmpeg.exe that TryFindFFmpegPath finds, for a file
        /// named ffprobe.exe. There is no separate search list.
        /// </summary>
        public static bool TryFindFFprobePath(out string? ffprobePath)
        {
            ffprobePath = null;

            if (!TryFindFFmpegPath(out var ffmpegPath))
            {
                return false;
            }

            // FFprobe is usually in the same folder as FFmpeg
            var resourcesDir = Path.GetDirectoryName(ffmpegPath);
            var ffprobeExe = Path.Combine(resourcesDir!, "ffprobe.exe");

            if (!File.Exists(ffprobeExe))
            {
                return false;
            }

            ffprobePath = ffprobeExe;
            return true;
        }

        /// <summary>
        /// Builds the search list in priority order: the resolver's tool path, the extracted tool
        /// folder, each resource root, fixed folders under the application base (including three
        /// levels up), then every PATH entry. Paths are normalised with GetFullPath and
        /// de-duplicated ignoring case, and entries that cannot be normalised are skipped.
        /// </summary>
        private static IEnumerable<string> EnumerateFFmpegCandidatePaths()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            const string ffmpegExe = "ffmpeg.exe";
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var candidates = new List<string>();

            void AddCandidate(string? candidate)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    return;
                }

                try
                {
                    var full = Path.GetFullPath(candidate);
                    if (seen.Add(full))
                    {
                        candidates.Add(full);
                    }
                }
                catch
                {
                }
            }

            // The resolver's own path for the ffmpeg tool is checked before every other location.
            AddCandidate(ResourcePathResolver.ResolveToolOrModelPath("ffmpeg", "bin", ffmpegExe));

            // Probe the extracted tool directory before the resource roots.
            var extractedDir = ToolExtractionService.GetExtractedDirectory(ToolExtractionService.BundledTool.FFmpeg);
            AddCandidate(!string.IsNullOrWhiteSpace(extractedDir) ? Path.Combine(extractedDir, "bin", ffmpegExe) : null);
            AddCandidate(!string.IsNullOrWhiteSpace(extractedDir) ? Path.Combine(extractedDir, ffmpegExe) : null);

            foreach (var root in ResourcePathResolver.GetResourceRoots())
            {
                AddCandidate(Path.Combine(root, "tools", "ffmpeg", "bin", ffmpegExe));
                AddCandidate(Path.Combine(root, "tools", "ffmpeg", ffmpegExe));
                AddCandidate(Path.Combine(root, "ffmpeg", "bin", ffmpegExe));
                AddCandidate(Path.Combine(root, "ffmpeg", ffmpegExe));
            }

            AddCandidate(Path.Combine(baseDir, "resources", "tools", "ffmpeg", "bin", ffmpegExe));
            AddCandidate(Path.Combine(baseDir, "Resources", "ffmpeg", "bin", ffmpegExe));
            AddCandidate(Path.Combine(baseDir, "Resources", "ffmpeg", ffmpegExe));
            AddCandidate(Path.Combine(baseDir, "ffmpeg", "bin", ffmpegExe));
            AddCandidate(Path.Combine(baseDir, ffmpegExe));
            AddCandidate(Path.Combine(baseDir, "..", "..", "..", "Resources", "ffmpeg", "bin", ffmpegExe));
            AddCandidate(Path.Combine(baseDir, "..", "..", "..", "Resources", "ffmpeg", ffmpegExe));

            // PATH entries come last, so a bundled copy is preferred over a system-wide ffmpeg.
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(path))
            {
                var pathEntries = path.Split(Path.PathSeparator);
                foreach (var entry in pathEntries)
                {
                    if (string.IsNullOrWhiteSpace(entry)) continue;
                    AddCandidate(Path.Combine(entry.Trim(), ffmpegExe));
                }
            }

            return candidates;
        }

        /// <summary>
        /// Parse FFprobe JSON output into VideoMetadata
        /// </summary>
        private static VideoMetadata ParseFFprobeJson(string json)
        {
            // Fills one VideoMetadata from ffprobe JSON: the first video stream, the first audio
            // stream, every subtitle stream, and format-level duration and bitrate. Malformed JSON
            // or values leave defaults (0, null, false) instead of throwing, so callers may get a
            // partial result.
            var metadata = new VideoMetadata();

            try
            {
                // The values used are copied into metadata before the document is disposed.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Parse stream information
                if (root.TryGetProperty("streams", out var streams))
                {
                    foreach (var stream in streams.EnumerateArray())
                    {
                        var codecType = GetJsonString(stream, "codec_type") ?? string.Empty;

                        // Only the first video stream is read; later video streams are ignored.
                        if (codecType == "video" && !metadata.HasVideo)
                        {
                            // Video stream
                            metadata.HasVideo = true;
                            metadata.VideoCodec = GetJsonString(stream, "codec_name");
                            metadata.Width = GetJsonInt(stream, "width");
                            metadata.Height = GetJsonInt(stream, "height");
                            metadata.PixelFormat = GetJsonString(stream, "pix_fmt");
                            metadata.HasAlpha = PixelFormatHasAlpha(metadata.PixelFormat);
                            // bits_per_raw_sample is tried first and bit_depth second. 0 means
                            // neither was present or parsable.
                            metadata.BitDepth = GetJsonInt(stream, "bits_per_raw_sample");
                            if (metadata.BitDepth == 0)
                                metadata.BitDepth = GetJsonInt(stream, "bit_depth");
                            metadata.ColorSpace = GetJsonString(stream, "color_space");
                            metadata.ColorTransfer = GetJsonString(stream, "color_transfer");
                            metadata.ColorPrimaries = GetJsonString(stream, "color_primaries");

                            // Parse frame rate (e.g., "30000/1001")
                            var frameRate = GetJsonString(stream, "r_frame_rate");
                            // Example: "30000/1001" gives 29.97. A zero denominator, as in "0/0",
                            // leaves the rate at 0.
                            if (!string.IsNullOrEmpty(frameRate))
                            {
                                if (frameRate.Contains('/'))
                                {
                                    var parts = frameRate.Split('/');
                                    if (parts.Length == 2 &&
                                        double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var num) &&
                                        double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var den) &&
                                        den > 0)
                                    {
                                        metadata.FrameRate = num / den;
                                    }
                                }
                                else if (double.TryParse(frameRate, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var fps))
                                {
                                    metadata.FrameRate = fps;
                                }
                            }

                            // Check for HDR
                            if (metadata.ColorTransfer != null &&
                                (metadata.ColorTransfer.Contains("smpte2084") || 
                                 metadata.ColorTransfer.Contains("arib-std-b67") ||
                                 metadata.ColorTransfer.Contains("bt2020")))
                            {
                                // A PQ (smpte2084), HLG (arib-std-b67) or any bt2020 transfer
                                // marks the stream as HDR.
                                metadata.IsHDR = true;
                            }
                        }
                        else if (codecType == "audio" && !metadata.HasAudio)
                        {
                            // Audio stream
                            metadata.HasAudio = true;
                            metadata.AudioCodec = GetJsonString(stream, "codec_name");
                            metadata.AudioChannels = GetJsonInt(stream, "channels");
                            // ffprobe writes sample_rate and bit_rate as strings, for example
                            // "48000", which is why the string-based parser is used.
                            metadata.AudioSampleRate = GetJsonIntFromString(stream, "sample_rate");
                            metadata.AudioBitrate = GetJsonIntFromString(stream, "bit_rate");
                        }
                        else if (codecType == "subtitle")
                        {
                            // Subtitle stream
                            var subtitle = new SubtitleStream
                            {
                                Index = GetJsonInt(stream, "index"),
                                Codec = GetJsonString(stream, "codec_name")
                            };

                            // Language and title come from the stream's tags object when it is
                            // present.
                            if (stream.TryGetProperty("tags", out var tags))
                            {
                                subtitle.Language = GetJsonString(tags, "language");
                                subtitle.Title = GetJsonString(tags, "title");
                            }

                            metadata.Subtitles.Add(subtitle);
                        }
                    }
                }

                // Parse format/container information
                if (root.TryGetProperty("format", out var format))
                {
                    // format_name may be a comma list such as "mov,mp4,m4a,3gp,3g2,mj2" and is
                    // stored as given.
                    metadata.Format = GetJsonString(format, "format_name");
                    
                    // Invariant parsing keeps the decimal point independent of the user's locale,
                    // for example "125.430000".
                    if (double.TryParse(GetJsonString(format, "duration"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var duration))
                        metadata.Duration = duration;
                    
                    // Total bitrate in bits per second. The step below derives VideoBitrate as
                    // this minus the audio rate, so 5,000,000 − 192,000 gives 4,808,000. When no
                    // audio bitrate was found, video gets the whole total.
                    if (long.TryParse(GetJsonString(format, "bit_rate"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var bitrate))
                        metadata.Bitrate = bitrate;
                }

                // Calculate video bitrate if not available
                if (metadata.HasVideo && metadata.VideoBitrate == 0 && metadata.Bitrate > 0)
                {
                    // Estimate video bitrate by subtracting audio bitrate from total
                    metadata.VideoBitrate = (int)(metadata.Bitrate - metadata.AudioBitrate);
                }
            }
            catch (Exception)
            {
            }

            return metadata;
        }

        /// <summary>
        /// Returns strings as they are and numbers as their raw JSON text, so numeric fields can go
        /// through the int helpers. Any other kind, such as null or an object, gives null.
        /// </summary>
        private static string? GetJsonString(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out var prop))
            {
                return prop.ValueKind switch
                {
                    JsonValueKind.String => prop.GetString(),
                    JsonValueKind.Number => prop.GetRawText(),
                    _ => null
                };
            }
            return null;
        }

        /// <summary>
        /// Accepts a JSON number that fits in an int, or a string holding one. Anything else,
        /// including fractions, gives 0.
        /// </summary>
        private static int GetJsonInt(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out var prop))
            {
                if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var value))
                    return value;
                if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out var parsed))
                    return parsed;
            }
            return 0;
        }

        /// <summary>
        /// Parses with the invariant culture. A value outside int range, such as an oversized
        /// bitrate, gives 0.
        /// </summary>
        private static int GetJsonIntFromString(JsonElement element, string propertyName)
        {
            var strValue = GetJsonString(element, propertyName);
            if (strValue != null && int.TryParse(strValue, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value))
                return value;
            return 0;
        }

        /// <summary>
        /// Check if codec is compatible with target container format
        /// </summary>
        public static bool IsCodecCompatibleWithFormat(string codec, string format, out string reason)
        {
            // Checks rules in order and returns the first violation with its reason. WebM and vp9
            // need VP8, VP9 or AV1, OGV and OGG need Theora or VP8, FLV needs H.264, FLV1 or VP6,
            // and ProRes needs a format containing mov, mp4 or mkv. Names are compared by
            // substring, so "libvpx-vp9" passes for webm and "prores_ks" fails for "mxf".
            reason = string.Empty;
            var formatLower = format.ToLowerInvariant();
            var codecLower = codec.ToLowerInvariant();

            // WebM only supports VP8, VP9, and AV1
            if ((formatLower == "webm" || formatLower == "vp9"))
            {
                if (!codecLower.Contains("vp8") && !codecLower.Contains("vp9") && !codecLower.Contains("av1"))
                {
                    reason = "WebM container only supports VP8, VP9, or AV1 video codecs";
                    return false;
                }
            }

            // OGV only supports Theora (legacy, but still valid)
            if ((formatLower == "ogv" || formatLower == "ogg"))
            {
                if (!codecLower.Contains("theora") && !codecLower.Contains("vp8"))
                {
                    reason = "OGV container only supports Theora or VP8 video codecs";
                    return false;
                }
            }

            // FLV works best with H.264
            if (formatLower == "flv" && !codecLower.Contains("264") && !codecLower.Contains("flv") && !codecLower.Contains("vp6"))
            {
                reason = "FLV container primarily supports H.264, FLV1, or VP6 codecs";
                return false;
            }

            // ProRes only works with specific containers
            if (codecLower.Contains("prores") && !formatLower.Contains("mov") && !formatLower.Contains("mp4") && !formatLower.Contains("mkv"))
            {
                reason = "ProRes codec is best used with MOV, MP4, or MKV containers";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any format in the yuva, rgba, bgra, argb, abgr or gbrap families, plus a few exact
        /// names, counts as carrying alpha. pal8 counts too, so a paletted source such as a GIF is
        /// handled as transparent.
        /// </summary>
        internal static bool PixelFormatHasAlpha(string? pixelFormat)
        {
            if (string.IsNullOrWhiteSpace(pixelFormat))
            {
                return false;
            }

            var normalized = pixelFormat.ToLowerInvariant();
            return normalized.Contains("yuva") ||
                   normalized.Contains("rgba") ||
                   normalized.Contains("bgra") ||
                   normalized.Contains("argb") ||
                   normalized.Contains("abgr") ||
                   normalized.Contains("gbrap") ||
                   normalized == "ya8" ||
                   normalized == "ya16le" ||
                   normalized == "ya16be" ||
                   normalized == "pal8" ||
                   normalized == "ayuv64le" ||
                   normalized == "ayuv64be";
        }

        /// <summary>
        /// Returns an alpha-aware pixel format based on the target extension and video codec.
        /// Guarantees the conversion persists the alpha channel where supported.
        /// </summary>
        internal static string GetAlphaAwarePixelFormat(string targetExtension, bool sourceHasAlpha, string? videoCodec = null)
        {
            // Alpha formats by container and codec: webm with VP8, VP9 or no codec gives yuva420p;
            // webp, png and apng give rgba; mov gives yuva444p10le for ProRes, rgba for png and
            // argb otherwise; mkv gives yuva420p for VP9 or rgba for png. Every other case,
            // including mp4 and sourceHasAlpha false, gives yuv420p.
            if (string.IsNullOrWhiteSpace(targetExtension))
            {
                return "yuv420p";
            }

            // The extension is lowercased without its dot, so ".MOV" and "mov" select the same
            // case.
            var normalized = targetExtension.ToLowerInvariant().TrimStart('.');
            var codecLower = videoCodec?.ToLowerInvariant() ?? "";

            // Ensure alpha-capable format if source has transparency
            if (sourceHasAlpha)
            {
                switch (normalized)
                {
                    case "webm":
                        // VP8/VP9 (or unspecified codec) keep alpha with yuva420p
                        if (codecLower.Contains("vp9") || codecLower.Contains("vpx") || codecLower.Contains("vp8") || string.IsNullOrEmpty(codecLower))
                        {
                            return "yuva420p"; // Highly compatible universal alpha-enabled pixel format for WebM (VP8/VP9)
                        }
                        break;
                    case "webp":
                        return "rgba"; // WebP supports transparency
                    case "apng":
                    case "png":
                        return "rgba"; // PNG and APNG fully support alpha
                    case "mov":
                        if (codecLower.Contains("prores"))
                        {
                            return "yuva444p10le"; // ProRes 4444 standard format
                        }
                        else if (codecLower.Contains("qtrle"))
                        {
                            return "argb"; // QuickTime Animation native alpha format
                        }
                        // QuickTime native PNG format supports RGBA in MOV
                        else if (codecLower == "png")
                        {
                            return "rgba";
                        }
                        return "argb"; // Standard QuickTime pixel format
                    case "mkv":
                        // MKV default VP9 codec support with alpha
                        if (codecLower.Contains("vp9") || codecLower.Contains("vpx"))
                        {
                            return "yuva420p";
                        }
                        else if (codecLower == "png")
                        {
                            return "rgba";
                        }
                        break;
                }
            }

            // Secure fallback format for general non-alpha containers
            return "yuv420p";
        }

        // Extension to run null checks cleanly
        private static void Let<T>(this T self, Action<T> action) where T : class
        {
            if (self != null) action(self);
        }

        /// <summary>
        /// Plain result of ParseFFprobeJson; numeric fields stay 0 when ffprobe did not report
        /// them. ParseFFprobeJson does not fill Metadata.
        /// </summary>
        public class VideoMetadata
        {
            public string? Format { get; set; }
            /// <summary>
            /// Seconds, taken from the container's format section.
            /// </summary>
            public double Duration { get; set; }
            /// <summary>
            /// Bits per second for the whole file.
            /// </summary>
            public long Bitrate { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public double FrameRate { get; set; }
            public string? VideoCodec { get; set; }
            public string? AudioCodec { get; set; }
            public string? PixelFormat { get; set; }
            public int AudioChannels { get; set; }
            public int AudioSampleRate { get; set; }
            public bool HasAlpha { get; set; }
            public bool HasAudio { get; set; }
            public bool HasVideo { get; set; }
            public int AudioBitrate { get; set; }
            /// <summary>
            /// Estimated as the total minus the audio bitrate when the total is known.
            /// </summary>
            public int VideoBitrate { get; set; }
            public string? ColorSpace { get; set; }
            public string? ColorTransfer { get; set; }
            public string? ColorPrimaries { get; set; }
            public bool IsHDR { get; set; }
            public int BitDepth { get; set; }
            public List<SubtitleStream> Subtitles { get; set; } = new();
            public Dictionary<string, string> Metadata { get; set; } = new();
        }

        public class SubtitleStream
        {
            /// <summary>
            /// ffprobe's absolute stream index, not a count of subtitle streams.
            /// </summary>
            public int Index { get; set; }
            public string? Codec { get; set; }
            public string? Language { get; set; }
            public string? Title { get; set; }
        }

        /// <summary>
        /// Plain data for ProgressCallback. No method in this class fills it.
        /// </summary>
        public class ConversionProgress
        {
            public double Percentage { get; set; }
            public TimeSpan ProcessedDuration { get; set; }
            public TimeSpan TotalDuration { get; set; }
            public double CurrentFps { get; set; }
            public double Bitrate { get; set; }
            public long OutputSize { get; set; }
            public double Speed { get; set; }
            public string? Status { get; set; }
        }

        /// <summary>
        /// Two-pass encode for optimized quality and file size
        /// </summary>
        public static async Task<bool> TwoPassEncodeAsync(
            string inputPath,
            string outputPath,
            string baseArgs,
            string inputOptions = "",
            CancellationToken cancellationToken = default,
            IProgress<double>? progress = null,
            double totalDurationSeconds = 0.0)
        {
            // Pass 1 analyses with audio off and writes statistics to a GUID-named log in the temp
            // folder. Pass 2 encodes with those statistics into outputPath. Returns false when
            // either pass fails or on any error other than cancellation, and the log files are
            // removed in every case.
            var ffmpegPath = FindFFmpegPath();
            var passLogFile = Path.Combine(Path.GetTempPath(), $"ffmpeg2pass_{Guid.NewGuid():N}");

            try
            {
                // Strip previous pass arguments safely
                var cleanArgs = RemoveConflictingArgs(baseArgs);
                // NUL is the Windows null device, so pass 1 produces only the statistics files.
                // Pass-related options are removed from its copy of the arguments first.
                var pass1Args = $"{inputOptions} -i \"{inputPath}\" {cleanArgs} -pass 1 -passlogfile \"{passLogFile}\" -an -f null NUL";

                IProgress<double>? pass1Progress = null;
                IProgress<double>? pass2Progress = null;
                // Each pass reports 0..99 of its own run. The wrappers map pass 1 to 0..49.5 and
                // pass 2 to 50..99.5, so pass 2 at 40% reports 70.
                if (progress != null && totalDurationSeconds > 0.0)
                {
                    pass1Progress = new Progress<double>(pct => progress.Report(pct * 0.5));
                    pass2Progress = new Progress<double>(pct => progress.Report(50.0 + pct * 0.5));
                }

                var (pass1Code, _) = await RunFFmpegProcessAsync(ffmpegPath, pass1Args, cancellationToken, progress: pass1Progress, totalDurationSeconds: totalDurationSeconds);
                if (pass1Code != 0)
                {
                    return false;
                }

                // Stops between the passes if cancellation arrived while pass 1 was finishing.
                cancellationToken.ThrowIfCancellationRequested();

                // Pass 2: Final encoding
                var pass2Args = $"{inputOptions} -i \"{inputPath}\" {baseArgs} -pass 2 -passlogfile \"{passLogFile}\" \"{outputPath}\"";
                var (pass2Code, _) = await RunFFmpegProcessAsync(ffmpegPath, pass2Args, cancellationToken, progress: pass2Progress, totalDurationSeconds: totalDurationSeconds);

                if (pass2Code != 0)
                {
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on success, failure and cancellation alike.
                CleanupPassLogFiles(passLogFile);
            }
        }

        /// <summary>
        /// Helper to remove conflicting encoding flags from shared args
        /// </summary>
        private static string RemoveConflictingArgs(string baseArgs)
        {
            // The quoted -passlogfile form is removed before the bare form, so a quoted path with
            // spaces is not cut at its first space. Example: -b:v 2M -pass 1 -passlogfile "tmp
            // dir\log" becomes "-b:v 2M".
            var cleaned = Regex.Replace(baseArgs, @"-pass\s+\d+", "");
            cleaned = Regex.Replace(cleaned, @"-passlogfile\s+""[^""]*""", "");
            cleaned = Regex.Replace(cleaned, @"-passlogfile\s+\S+", "");
            return cleaned.Trim();
        }

        /// <summary>
        /// ffmpeg adds suffixes to the pass log base, so every file in the temp folder whose name
        /// starts with the GUID prefix is deleted. Failures are ignored.
        /// </summary>
        private static void CleanupPassLogFiles(string passLogBase)
        {
            try
            {
                // Delete every file in the temp folder that starts with the pass log prefix
                var tempDir = Path.GetDirectoryName(passLogBase);
                var prefix = Path.GetFileName(passLogBase);

                if (Directory.Exists(tempDir))
                {
                    var files = Directory.GetFiles(tempDir, prefix + "*");
                    foreach (var file in files)
                    {
                        try { File.Delete(file); } catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Detect if input is DVD-Video or DVD Project (.ifo)
        /// </summary>
        public static bool IsDvdFile(string filePath)
        {
            // Covers every DVD-related extension, including plain VOB and VRO files. IsDvdInfoFile
            // is the narrower .ifo/.bup test.
            if (string.IsNullOrEmpty(filePath)) return false;
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            return ext == ".ifo" || ext == ".bup" || ext == ".vob" || ext == ".vro";
        }

        /// <summary>
        /// Gets the base info control file for DVD structure
        /// </summary>
        public static bool IsDvdInfoFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            return ext == ".ifo" || ext == ".bup";
        }

        /// <summary>
        /// Find associated VOB files for a DVD info file (IFO)
        /// </summary>
        public static List<string> GetAssociatedVobFiles(string ifoPath)
        {
            // Maps an .ifo file to its content VOBs. VIDEO_TS.IFO maps only to VIDEO_TS.VOB. A
            // title set such as VTS_03_0.IFO gives set "03" and VTS_03_1.VOB through VTS_03_9.VOB,
            // skipping missing parts. If none of those exist, a directory search for VTS_03_*.VOB
            // without the _0 menu file is used. Names that do not match give an empty list.
            var files = new List<string>();
            if (string.IsNullOrEmpty(ifoPath) || !File.Exists(ifoPath)) return files;

            var directory = Path.GetDirectoryName(ifoPath);
            var fileName = Path.GetFileNameWithoutExtension(ifoPath);

            if (fileName.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase))
            {
                // Root VIDEO_TS.IFO contains menu VOB file
                var menuVob = Path.Combine(directory!, "VIDEO_TS.VOB");
                if (File.Exists(menuVob)) files.Add(menuVob);
                return files;
            }

            // Titleset IFO: VTS_XX_0.IFO or VTS_XX.IFO
            var match = Regex.Match(fileName, @"VTS_(\d+)_0", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                // The second pattern accepts names without the _0 part, such as VTS_03.IFO.
                match = Regex.Match(fileName, @"VTS_(\d+)", RegexOptions.IgnoreCase);
            }

            if (match.Success)
            {
                var setNum = match.Groups[1].Value;
                // Parts 1 to 9 are checked in order, so the list comes out in playback order.
                for (int i = 1; i <= 9; i++)
                {
                    var vobName = $"VTS_{setNum}_{i}.VOB";
                    var vobPath = Path.Combine(directory!, vobName);
                    if (File.Exists(vobPath))
                    {
                        files.Add(vobPath);
                    }
                    else
                    {
                        vobPath = Path.Combine(directory!, vobName.ToUpperInvariant());
                        if (File.Exists(vobPath))
                        {
                            files.Add(vobPath);
                        }
                    }
                }

                if (files.Count == 0)
                {
                    var searchPattern = "VTS_" + setNum + "_*.VOB";
                    try
                    {
                        // The search result is sorted by path, and the _0 menu VOB is excluded.
                        var allVobs = Directory.GetFiles(directory!, searchPattern, SearchOption.TopDirectoryOnly)
                            .Where(f => !f.EndsWith("_0.VOB", StringComparison.OrdinalIgnoreCase))
                            .OrderBy(f => f).ToList();
                        files.AddRange(allVobs);
                    }
                    catch (Exception) { }
                }
            }
            return files;
        }

        /// <summary>
        /// Find all program VOB files in a directory to concatenate
        /// </summary>
        public static List<string> GetAllContentVobFiles(string videoTsPath)
        {
            // Accepts a folder or a file inside it. Returns every top-level VOB except the
            // VIDEO_TS menu and the VTS_nn_0 menus, sorted by path. Both *.VOB and *.vob are
            // searched and merged ignoring case, so each file appears once.
            var files = new List<string>();
            string directory;

            if (System.IO.Directory.Exists(videoTsPath))
            {
                directory = videoTsPath;
            }
            else if (System.IO.File.Exists(videoTsPath))
            {
                directory = Path.GetDirectoryName(videoTsPath)!;
            }
            else
            {
                return files;
            }

            try
            {
                var allVobs = Directory.GetFiles(directory, "*.VOB", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.GetFiles(directory, "*.vob", SearchOption.TopDirectoryOnly))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(f => {
                        var fileName = Path.GetFileName(f).ToUpperInvariant();
                        // Names are upper-cased so the menu exclusions also apply to lower-case
                        // files.
                        return !fileName.Equals("VIDEO_TS.VOB") && !Regex.IsMatch(fileName, @"VTS_\d+_0\.VOB");
                    })
                    .OrderBy(f => f).ToList();
                files.AddRange(allVobs);
            }
            catch (Exception) { }
            return files;
        }

        /// <summary>
        /// Create FFmpeg concat file list
        /// </summary>
        public static string? CreateVobConcatFile(List<string> vobFiles)
        {
            // Writes a concat-demuxer list with one "file '<path>'" line per VOB to a GUID-named
            // temp file and returns its path. Backslashes become forward slashes, and a single
            // quote becomes '\'' (close, escaped quote, reopen), so it's becomes it'\''s. UTF-8
            // without a byte-order mark keeps the first line free of extra bytes. Any write
            // failure gives null.
            if (vobFiles == null || vobFiles.Count == 0) return null;
            try
            {
                var tempPath = Path.Combine(Path.GetTempPath(), $"selmelia_vob_concat_{Guid.NewGuid():N}.txt");
                var sb = new System.Text.StringBuilder();
                foreach (var file in vobFiles)
                {
                    var escapedPath = file.Replace("\\", "/").Replace("'", "'\\''" );
                    sb.AppendLine($"file '{escapedPath}'");
                }
                File.WriteAllText(tempPath, sb.ToString(), new System.Text.UTF8Encoding(false));
                return tempPath;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Resolve DVD input path and handle IFO/VOB merging
        /// </summary>
        public static string? ResolveDvdInputPath(string inputPath, out string? concatFilePath)
        {
            // VOB and VRO paths are returned unchanged. An .ifo or .bup returns its first VOB, or
            // null when there is none. With two or more VOBs it also writes a concat list into
            // concatFilePath, which stays null if that write fails. Other extensions pass through
            // unchanged.
            concatFilePath = null;
            if (string.IsNullOrEmpty(inputPath)) return null;

            var ext = Path.GetExtension(inputPath).ToLowerInvariant();

            if (ext == ".vob" || ext == ".vro")
            {
                return inputPath;
            }

            if (ext == ".ifo" || ext == ".bup")
            {
                var associated = GetAssociatedVobFiles(inputPath);
                if (associated.Count == 0) return null;

                // A single VOB is read directly, without a concat list.
                if (associated.Count == 1)
                {
                    return associated[0];
                }

                // The returned first VOB still names a real file, while ffmpeg reads all the parts
                // through the list.
                concatFilePath = CreateVobConcatFile(associated);
                // Return first file path; the concat file lists all parts
                return associated[0];
            }

            return inputPath;
        }

        /// <summary>
        /// Build complete input argument string for FFmpeg
        /// </summary>
        public static string BuildDvdInputArguments(string inputPath, out string? tempConcatFile)
        {
            // Produces the input part of an ffmpeg command. Several VOBs give "-f concat -safe 0
            // -i" with the list, and a single resolved VOB gives "-i" with that file. Non-DVD
            // files, or DVD files without a VOB, give "-i" with the original path. tempConcatFile
            // reports the list so the caller can delete it.
            tempConcatFile = null;
            if (!IsDvdFile(inputPath))
            {
                return "-i \"" + inputPath + "\"";
            }

            string? resolvedPath = ResolveDvdInputPath(inputPath, out tempConcatFile);
            if (resolvedPath == null)
            {
                return "-i \"" + inputPath + "\"";
            }

            // If composite ifo but concat file generated, read from the concat file list
            if (tempConcatFile != null && File.Exists(tempConcatFile))
            {
                // -safe 0 allows the absolute paths written into the list by CreateVobConcatFile.
                return "-f concat -safe 0 -i \"" + tempConcatFile + "\"";
            }

            return $"-i \"{resolvedPath}\"";
        }
    }
}
