/*
 * Turns a failed conversion's exception text and tool stderr into one lowercase string, sorts it
 * into a ConversionErrorCategory, and maps that category to a RetryStrategy and a short reason
 * code for logs. Classify runs a fixed sequence of private substring and regex predicates over the
 * combined text, and the first predicate that matches decides the result. Because several
 * predicates share phrases, the order of the checks in Classify is part of the behaviour.
 * CombineMessages is the only place the text is normalized, and every public entry point calls it,
 * so the predicates can assume lowercase input.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

using System.Text;

namespace Selmelia.Modules
{
    /// <summary>
    /// Classifies conversion failure errors and maps them to recovery strategies.
    /// </summary>
    public static class ConversionErrorClassifier
    {
        /// <summary>
        /// Analyzes an exception and return category
        /// </summary>
        public static ConversionErrorCategory Classify(Exception ex = null, string stderr = null)
        {
            // The exception message, the message of its immediate inner exception, and stderr are
            // joined, with FFmpeg banner lines removed and the result lowercased; a null exception
            // and null stderr give an empty string.
            string message = CombineMessages(ex, stderr);
            // With no text at all there is nothing to match, so neither the OutOfMemoryException
            // type check nor any phrase check runs.
            if (string.IsNullOrEmpty(message)) return ConversionErrorCategory.Unknown;

            // The blocked, permission, DRM, storage and memory checks come first because these
            // failures cannot be cured by re-encoding. For example, "access denied ... out of
            // memory" returns PermissionDenied, since that check runs before IsOutOfMemory.
            if (IsToolBlocked(message)) return ConversionErrorCategory.ToolBlocked;
            if (IsPermissionDenied(message)) return ConversionErrorCategory.PermissionDenied;
            if (IsDRMProtected(message)) return ConversionErrorCategory.DRMProtected;
            if (IsStorageExhausted(message)) return ConversionErrorCategory.StorageExhausted;
            if (IsOutOfMemory(message, ex)) return ConversionErrorCategory.OutOfMemory;
            // ToolMissing is tested before the media checks, so a message that names a missing
            // ffmpeg.exe and also says "unknown encoder" is reported as ToolMissing, not
            // CodecUnsupported.
            if (IsToolMissing(message)) return ConversionErrorCategory.ToolMissing;

            // Container integrity promotion: a file with a missing central directory
            // (ZIP), moov atom (MP4/MOV), or data descriptor is structurally
            // incomplete. Classify as InputCorrupt BEFORE checking HardwareFailure /
            // CodecIncompatible / CodecUnsupported / AVSyncError so re-encoding and
            // codec-switch strategies are not tried on it.
            if (IsCriticalContainerCorruption(message)) return ConversionErrorCategory.InputCorrupt;

            // HardwareFailure precedes the codec checks, so "nvenc ... error" together with
            // "encoder not found" is classified as a hardware problem rather than an unsupported
            // codec.
            if (IsHardwareFailure(message)) return ConversionErrorCategory.HardwareFailure;
            if (IsCodecIncompatible(message)) return ConversionErrorCategory.CodecIncompatible;
            if (IsCodecUnsupported(message)) return ConversionErrorCategory.CodecUnsupported;
            if (IsAVSyncError(message)) return ConversionErrorCategory.AVSyncError;
            // Truncation is tested before generic corruption, so "unexpected eof ... invalid data
            // found" yields InputTruncated; both categories map to the same SkipToRepair strategy.
            if (IsInputTruncated(message)) return ConversionErrorCategory.InputTruncated;
            if (IsInputCorrupt(message)) return ConversionErrorCategory.InputCorrupt;
            if (IsCodecBug(message)) return ConversionErrorCategory.CodecBug;
            // FormatLimitation is tried last because its pairs of words such as "not supported"
            // are broad; it only wins when no more specific predicate matched.
            if (IsFormatLimitation(message)) return ConversionErrorCategory.FormatLimitation;
            return ConversionErrorCategory.Unknown;
        }

        /// <summary>
        /// Maps an error category to a recommended retry strategy.
        /// </summary>
        public static RetryStrategy GetRecommendedStrategy(ConversionErrorCategory category)
        {
            // Each category maps to exactly one strategy. The three categories that no retry can
            // cure (PermissionDenied, ToolBlocked, DRMProtected) return Abort.
            switch (category)
            {
                case ConversionErrorCategory.CodecUnsupported: return RetryStrategy.SkipToBridge;
                // CodecBug gets a simplification attempt before the bridge path, while
                // CodecUnsupported goes straight to SkipToBridge.
                case ConversionErrorCategory.CodecBug: return RetryStrategy.SimplifyThenBridge;
                case ConversionErrorCategory.InputCorrupt: return RetryStrategy.SkipToRepair;
                case ConversionErrorCategory.InputTruncated: return RetryStrategy.SkipToRepair;
                case ConversionErrorCategory.HardwareFailure: return RetryStrategy.DisableHardwareThenRetry;
                case ConversionErrorCategory.PermissionDenied: return RetryStrategy.Abort;

                // Resource exhaustion: simplify the conversion and retry.
                case ConversionErrorCategory.OutOfMemory: return RetryStrategy.SimplifyThenRetry;
                case ConversionErrorCategory.StorageExhausted: return RetryStrategy.SimplifyThenRetry;

                // FormatLimitation shares SkipToBridge with CodecUnsupported, matching the single
                // "unsupported_feature" reason code both receive.
                case ConversionErrorCategory.FormatLimitation: return RetryStrategy.SkipToBridge;
                case ConversionErrorCategory.ToolMissing: return RetryStrategy.ExtractToolThenRetry;
                case ConversionErrorCategory.ToolBlocked: return RetryStrategy.Abort;
                case ConversionErrorCategory.DRMProtected: return RetryStrategy.Abort;
                case ConversionErrorCategory.CodecIncompatible: return RetryStrategy.AlternateCodecThenBridge;
                case ConversionErrorCategory.AVSyncError: return RetryStrategy.ProgressiveSimplification;
                // Unknown and any unlisted value fall through to ProgressiveSimplification, the
                // same strategy as AVSyncError.
                default: return RetryStrategy.ProgressiveSimplification;
            }
        }

        /// <summary>
        /// Normalized reason codes provide a stable vocabulary for logging and
        /// diagnostics across tools and inputs.
        /// </summary>
        public static string GetNormalizedReasonCode(Exception ex = null, string stderr = null)
        {
            // The same combined, banner-stripped, lowercased text that Classify builds is used
            // here, so the path check sees identical input.
            string message = CombineMessages(ex, stderr);
            if (string.IsNullOrEmpty(message)) return "unknown";

            // The path check runs before classification and overrides it. For example,
            // "ffmpeg.exe: no such file or directory" returns "path_failure" here, although
            // Classify alone would return ToolMissing because the text names a known tool.
            if (LooksLikePathFailure(message))
            {
                return "path_failure";
            }

            // Classify rebuilds the combined message from the original arguments rather than
            // reusing the local one, so the text is normalized twice.
            return GetNormalizedReasonCode(Classify(ex, stderr));
        }

        /// <summary>
        /// This overload accepts a nullable category so callers with no classification get
        /// "unknown". The mapping is many-to-one: CodecUnsupported and FormatLimitation both give
        /// "unsupported_feature", and Unknown and null both give "unknown".
        /// </summary>
        public static string GetNormalizedReasonCode(ConversionErrorCategory? category)
        {
            if (!category.HasValue) return "unknown";

            switch (category.Value)
            {
                case ConversionErrorCategory.PermissionDenied: return "permission_denied";
                case ConversionErrorCategory.DRMProtected: return "drm_protected";
                // OutOfMemory is reported as the broader "resource_exhausted", while storage keeps
                // its own "storage_exhausted" code.
                case ConversionErrorCategory.OutOfMemory: return "resource_exhausted";
                case ConversionErrorCategory.StorageExhausted: return "storage_exhausted";
                case ConversionErrorCategory.ToolMissing: return "tool_missing";
                case ConversionErrorCategory.ToolBlocked: return "tool_blocked";
                case ConversionErrorCategory.HardwareFailure: return "hardware_failure";
                // CodecIncompatible means the muxer rejected the codec, hence the container/codec
                // wording of this code.
                case ConversionErrorCategory.CodecIncompatible: return "container_codec_mismatch";
                case ConversionErrorCategory.CodecUnsupported: return "unsupported_feature";
                case ConversionErrorCategory.AVSyncError: return "av_sync_error";
                case ConversionErrorCategory.InputTruncated: return "truncated_input";
                case ConversionErrorCategory.InputCorrupt: return "damaged_input";
                case ConversionErrorCategory.CodecBug: return "codec_bug";
                case ConversionErrorCategory.FormatLimitation: return "unsupported_feature";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Only one level of InnerException is read; deeper nested messages are not included in the
        /// text.
        /// </summary>
        private static string CombineMessages(Exception ex, string stderr)
        {
            string combined = "";
            if (ex != null)
            {
                // A trailing space keeps the end of one message from running into the start of the
                // next, which would otherwise create or hide matches across the boundary.
                combined += ex.Message + " ";
                if (ex.InnerException != null)
                {
                    combined += ex.InnerException.Message + " ";
                }
            }
            if (!string.IsNullOrEmpty(stderr))
            {
                // Stderr is appended after the exception messages with no separator, so its first
                // line shares a line with the last exception message.
                combined += stderr;
            }
            // FFmpeg prints a version/build header before the real diagnostic line.
            // Strip those lines first so build details cannot accidentally trigger
            // hardware or codec fallback.
            return StripFfmpegBanner(combined).ToLowerInvariant();
        }

        /// <summary>
        /// StripFfmpegBanner removes FFmpeg's version, build, configuration and library-version
        /// lines, one line at a time. It matches case-insensitively, so it works before
        /// CombineMessages lowercases the text.
        /// </summary>
        private static string StripFfmpegBanner(string text)
        {
            // Text that never mentions "ffmpeg version" is returned unchanged, including its
            // original line endings. A null input becomes an empty string.
            if (string.IsNullOrEmpty(text) || text.IndexOf("ffmpeg version", StringComparison.OrdinalIgnoreCase) < 0)
                return text ?? string.Empty;

            var sb = new StringBuilder(text.Length);
            foreach (var rawLine in text.Split('\n'))
            {
                // A trailing '\r' is removed so CRLF output is handled like LF output. The lines
                // that are kept are rejoined with '\n' only, and a final '\n' is always appended.
                var line = rawLine.TrimEnd('\r');
                var trimmed = line.TrimStart();
                // Leading whitespace is ignored, so indented banner lines also match. Example: "
                // configuration: --enable-cuda" is dropped, so "cuda" cannot later pair with an
                // unrelated "error" and trigger HardwareFailure.
                if (trimmed.StartsWith("ffmpeg version ", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("built with ", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("configuration:", StringComparison.OrdinalIgnoreCase) ||
                    Regex.IsMatch(trimmed, @"^lib(avutil|avcodec|avformat|avdevice|avfilter|swscale|swresample|postproc)\s", RegexOptions.IgnoreCase))
                {
                    continue;
                }
                sb.Append(line).Append('\n');
            }
            return sb.ToString();
        }

        // ── Classification helpers ──

        private static bool IsPermissionDenied(string msg)
        {
            // NOTE: "stream not found" and "no such file or directory" are intentionally
            // NOT classified as permission issues. They mean the input or output PATH
            // itself is wrong, not that the app lacks access to a file that exists.
            return msg.Contains("access denied") || msg.Contains("access is denied") ||
                   msg.Contains("permission denied") || msg.Contains("being used by another process") ||
                   msg.Contains("the process cannot access") || msg.Contains("sharing violation") ||
                   msg.Contains("file is locked") || msg.Contains("locked by another process") ||
                   msg.Contains("used by another application") || msg.Contains("resource busy") ||
                   msg.Contains("temporarily unavailable") || msg.Contains("unauthorized");
        }

        /// <summary>
        /// The type check catches a real OutOfMemoryException even when its message contains none
        /// of the phrases below.
        /// </summary>
        private static bool IsOutOfMemory(string msg, Exception ex)
        {
            if (ex is OutOfMemoryException) return true;
            // The "mmap" and "failed" pair needs both words anywhere in the text, not next to each
            // other.
            return msg.Contains("out of memory") || msg.Contains("outofmemory") ||
                   msg.Contains("cannot allocate memory") ||
                   msg.Contains("insufficient memory") ||
                   msg.Contains("memory allocation failed") ||
                   msg.Contains("not enough memory") ||
                   (msg.Contains("mmap") && msg.Contains("failed"));
        }

        private static bool IsStorageExhausted(string msg)
        {
            // "enospc" and "errno 28" catch the raw error name and number as tools print them, in
            // addition to the English wording.
            return msg.Contains("no space left on device") ||
                   msg.Contains("enospc") ||
                   msg.Contains("not enough space on the disk") ||
                   msg.Contains("there is not enough space") ||
                   msg.Contains("disk full") ||
                   msg.Contains("insufficient disk space") ||
                   msg.Contains("not enough free disk space") ||
                   (msg.Contains("write error") && msg.Contains("space")) ||
                   msg.Contains("errno 28");
        }

        /// <summary>
        /// Matches Windows policy and security-product wording that stops a helper process from
        /// starting at all. Classify tests this first, so it wins over every other category.
        /// </summary>
        private static bool IsToolBlocked(string msg)
        {
            // Classify has already rejected empty text; this guard only matters if the method is
            // called some other way.
            if (string.IsNullOrWhiteSpace(msg))
                return false;

            // Windows Defender Application Control / Smart App Control.
            if (msg.Contains("application control policy"))
                return true;
            if (msg.Contains("windows defender application control") ||
                msg.Contains("smart app control"))
                return true;

            // Generic group-policy / software-restriction blocks.
            if (msg.Contains("blocked by group policy") ||
                msg.Contains("this program is blocked") ||
                msg.Contains("has been blocked by your system administrator") ||
                msg.Contains("blocked by your administrator") ||
                (msg.Contains("blocked") && msg.Contains("software restriction")))
                return true;

            // Windows Security quarantined or denied the tool host.
            if (msg.Contains("contains a virus or potentially unwanted software") ||
                (msg.Contains("operation did not complete successfully") && msg.Contains("virus")))
                return true;
            // No blocking phrase matched, so the text falls through to the remaining checks in
            // Classify.
            return false;
        }

        /// <summary>
        /// Detects a helper executable or library that is absent or unusable. The checks run in
        /// sequence, from the most specific phrases to regexes over tool names.
        /// </summary>
        private static bool IsToolMissing(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg))
                return false;

            // These are Windows loader errors for an executable built for the wrong platform,
            // which count as a missing tool rather than bad input.
            if (msg.Contains("not a valid application for this os platform") ||
                msg.Contains("is not a valid win32 application") ||
                msg.Contains("bad exe format") ||
                msg.Contains("error_bad_exe_format"))
                return true;

            // These are specific file names the helpers depend on; any mention of them is taken as
            // a missing component.
            if (msg.Contains("default_tweaks.py") ||
                msg.Contains("calibre-parallel.exe") ||
                msg.Contains("assimp.dll"))
                return true;

            // Check for generic "Could not find" (needs to be a tool)
            if (msg.Contains("could not find") && msg.Contains("tool"))
                return true;

            // ddjvu.exe alone is not enough; the message must also say "requires" or "djvulibre",
            // so a plain mention of the executable does not count.
            if (msg.Contains("ddjvu.exe"))
            {
                if (msg.Contains("requires") || msg.Contains("djvulibre"))
                    return true;
            }

            // A named helper executable that could not be found.
            if (msg.Contains("could not find") &&
                Regex.IsMatch(msg, @"\b(ffmpeg|ffprobe|7za|7-?zip|sox|ebook-convert|calibre|fonttools|inkscape|libreoffice|assimp|ddjvu|potrace|texconv)\.exe\b"))
                return true;

            // The phrase is returned as ToolMissing with no tool name check.
            if (msg.Contains("not found in multiple search paths"))
                return true;

            // This returns directly: if the shell's "is not recognized as" phrase is present, none
            // of the later checks run, even when this test gives false.
            if (msg.Contains("is not recognized as"))
                return ContainsKnownToolName(msg) || msg.Contains(".exe");

            // Filesystem probes such as File.Exists/Process.Start sometimes surface as a
            // raw System.IO error. Only promote those to ToolMissing when the message
            // names a helper; user input/output file errors stay unclassified.
            if (!(msg.Contains("error opening") || msg.Contains("opening input") ||
                  msg.Contains("opening output") || msg.Contains("input file") ||
                  msg.Contains("output file")))
            {
                // The probe branch only runs when the text has no input/output-file wording. For
                // example, "error opening input file ... ffmpeg ... no such file or directory" is
                // skipped here and left to later checks and categories.
                if (msg.Contains("the system cannot find") ||
                    msg.Contains("no such file or directory"))
                {
                    // A plain ".exe" or ".dll" is accepted even without a known tool name.
                    if (ContainsKnownToolName(msg) || msg.Contains(".exe") || msg.Contains(".dll"))
                        return true;
                }
            }

            // Managed runtime package/DLL failures, scoped to known helper names so
            // ordinary application exceptions are not misclassified.
            if ((msg.Contains("could not load file or assembly") ||
                 msg.Contains("unable to load dll") ||
                 msg.Contains("failed to load") && msg.Contains(".dll")) &&
                ContainsKnownToolName(msg))
                return true;

            // '.' does not match newlines, so the failed-launch phrase and the tool name must be
            // on the same line, with at most 80 characters between them. For example, "failed to
            // start process for ffmpeg" matches.
            if (Regex.IsMatch(msg,
                @"(?:failed|unable)\s+to\s+(?:launch|start|execute).{0,80}\b(ffmpeg|ffprobe|7za|7-?zip|sox|ebook-convert|calibre|fonttools|inkscape|libreoffice|assimp|ddjvu|potrace|texconv)\b"))
                return true;

            // The tool name may carry ".exe" or ".dll" and must be followed within 40 characters,
            // on the same line, by a not-found phrase, for example "ffprobe.exe was not found".
            return Regex.IsMatch(msg,
                @"\b(ffmpeg|ffprobe|7za|7-?zip|sox|ebook-convert|calibre|fonttools|inkscape|libreoffice|assimp|ddjvu|potrace|texconv)(?:\.exe|\.dll)?\b.{0,40}\b(?:was not found|not found|missing|could not be found)\b");
        }

        /// <summary>
        /// These are plain substring tests, so a word and its "error" or "fail" partner can appear
        /// anywhere in the whole combined text, not necessarily in the same sentence. This is why
        /// the banner lines that list hardware features are stripped first.
        /// </summary>
        private static bool IsHardwareFailure(string msg)
        {
            // Include GPU device creation, DXVA2/D3D11VA initialization, and
            // hw-accel binding failures.
            if (msg.Contains("cuda") && (msg.Contains("error") || msg.Contains("fail"))) return true;
            if (msg.Contains("nvenc") && (msg.Contains("error") || msg.Contains("fail") || msg.Contains("not available"))) return true;
            // "nvencode" alone is treated as enough evidence, with no failure word required.
            if (msg.Contains("nvencode")) return true;
            if (msg.Contains("qsv") && (msg.Contains("error") || msg.Contains("fail") || msg.Contains("not available"))) return true;
            if (msg.Contains("amf") && (msg.Contains("error") || msg.Contains("fail"))) return true;
            if (msg.Contains("opencl") && msg.Contains("error")) return true;
            if (msg.Contains("directx") && msg.Contains("error")) return true;
            if (msg.Contains("d3d11") && msg.Contains("error")) return true;
            if (msg.Contains("gpu memory")) return true;
            if (msg.Contains("hw accel") && msg.Contains("fail")) return true;
            // Both the British and American spellings of initialize are checked, and each must
            // appear together with "encoder".
            if (msg.Contains("failed to initialise") && msg.Contains("encoder")) return true;
            if (msg.Contains("failed to initialize") && msg.Contains("encoder")) return true;
            if (msg.Contains("no capable devices found") || msg.Contains("device creation failed")) return true;
            if (msg.Contains("dxva2") && msg.Contains("fail")) return true;
            if (msg.Contains("hardware device") && (msg.Contains("failed") || msg.Contains("unavailable"))) return true;
            // This pair is already covered by the "cuda" plus "fail" test at the top, because
            // "failed" contains "fail".
            if (msg.Contains("failed setup for format") && msg.Contains("cuda")) return true;
            if (msg.Contains("error setting option hwaccel")) return true;
            return false;
        }

        /// <summary>
        /// Detects a half-written container: a missing 'moov' atom (MP4/MOV), a missing
        /// ZIP data descriptor, or a missing or damaged central directory.
        /// </summary>
        private static bool IsCriticalContainerCorruption(string msg)
        {
            // These phrases overlap with IsInputTruncated and IsInputCorrupt. Because Classify
            // calls this method first, they always produce InputCorrupt, never InputTruncated.
            return msg.Contains("moov atom not found") ||
                   msg.Contains("no moov atom") ||
                   msg.Contains("missing the moov atom") ||
                   msg.Contains("failed to find data descriptor signature") ||
                   msg.Contains("data descriptors without signatures are not supported") ||
                   msg.Contains("end-of-central-directory signature not found") ||
                   (msg.Contains("central directory") &&
                    (msg.Contains("corrupt") || msg.Contains("invalid") || msg.Contains("missing")));
        }

        /// <summary>
        /// Detects a codec or bitstream feature that the linked tool cannot handle. Classify maps
        /// this to SkipToBridge.
        /// </summary>
        private static bool IsCodecUnsupported(string msg)
        {
            // 'unknown decoder' / 'unknown encoder' are FFmpeg's signature for a codec
            // that isn't compiled into the linked binary.
            if (msg.Contains("unknown decoder") || (msg.Contains("decoder") && msg.Contains("not found"))) return true;
            if (msg.Contains("unknown encoder") || (msg.Contains("encoder") && msg.Contains("not found"))) return true;
            if (msg.Contains("codec not currently supported") || msg.Contains("unsupported codec")) return true;
            if (msg.Contains("no decoder could be found") || msg.Contains("decoder not available")) return true;
            if (msg.Contains("encoder not available")) return true;
            if (msg.Contains("invalid codec")) return true;
            // These strings match the extended AAC profile by name, which is reported as
            // unsupported no matter what other text surrounds it.
            if (msg.Contains("xhe-aac") || msg.Contains("usac")) return true;
            if (msg.Contains("not yet implemented in ffmpeg") || msg.Contains("patches welcome")) return true;
            // The word boundary stops "unknown codec" from matching inside a longer word such as
            // "unknown codecs".
            if (Regex.IsMatch(msg, @"unknown codec\b")) return true;
            if (msg.Contains("unrecognized codec")) return true;
            if (msg.Contains("unsupported codec id")) return true;
            if (msg.Contains("unsupported bitstream")) return true;
            // Any "ac3" mention together with "error", "fail" or "decode" anywhere counts, so AC-3
            // decode trouble is routed to the bridge instead of being classified as corruption.
            if (msg.Contains("ac3") && (msg.Contains("error") || msg.Contains("fail") || msg.Contains("decode")))
                return true;
            return false;
        }

        /// <summary>
        /// Detects input that ends before the data it announces: unexpected EOF,
        /// truncated files, short reads, or a missing end-of-central-directory record.
        /// </summary>
        private static bool IsInputTruncated(string msg)
        {
            // Both spellings of an early end of file count, because different tools word it
            // differently.
            if (msg.Contains("unexpected eof") || msg.Contains("premature eof")) return true;
            if (msg.Contains("end of file") && msg.Contains("unexpected")) return true;
            // The bare "truncated" test also covers the more specific "file is truncated" check
            // further down.
            if (msg.Contains("truncated")) return true;
            if (msg.Contains("incomplete") && msg.Contains("frame")) return true;
            if (msg.Contains("end of stream") && msg.Contains("unexpected")) return true;
            if (msg.Contains("short read")) return true;
            if (msg.Contains("file is truncated")) return true;
            if (msg.Contains("ran out of input")) return true;
            if (msg.Contains("unexpected end") || msg.Contains("premature end")) return true;
            if (msg.Contains("eof reached")) return true;
            if (msg.Contains("not enough data")) return true;
            // In Classify the end-of-central-directory phrase has already returned InputCorrupt
            // through IsCriticalContainerCorruption, so here it only affects direct calls of this
            // method.
            if (msg.Contains("short file") || msg.Contains("end-of-central-directory signature not found")) return true;
            if (msg.Contains("end of central directory") && msg.Contains("not found")) return true;
            return false;
        }

        /// <summary>
        /// This is the broadest category test and runs after the truncation, codec and sync checks.
        /// It covers FFmpeg/H.264 decode errors, ZIP/7-Zip archive errors, image decoder errors,
        /// and Matroska/RIFF parser errors.
        /// </summary>
        private static bool IsInputCorrupt(string msg)
        {
            // IMPORTANT: message MUST already be lowercased (it is — CombineMessages lowercases).
            if (msg.Contains("invalid data found")) return true;
            if (msg.Contains("moov atom not found")) return true;
            if (msg.Contains("invalid header")) return true;
            // "corrupt" also matches "corrupted" and "corruption", so any message using that word
            // ends here unless an earlier category already matched.
            if (msg.Contains("corrupt")) return true;
            if (msg.Contains("broken") && msg.Contains("header")) return true;
            if (msg.Contains("bad header")) return true;
            if (msg.Contains("invalid nalu")) return true;
            if (msg.Contains("non monotonically increasing dts")) return true;
            if (msg.Contains("invalid return value")) return true;
            if (msg.Contains("error while decoding")) return true;
            if (msg.Contains("damaged")) return true;
            if (msg.Contains("invalid stream")) return true;
            if (msg.Contains("failed to read frame")) return true;
            // "failed to parse" only counts when it refers to a stream, bitstream or header, so
            // parse errors in other places, such as option parsing, are not read as damaged input.
            if (msg.Contains("failed to parse") && (msg.Contains("stream") || msg.Contains("bitstream") || msg.Contains("header"))) return true;
            if (msg.Contains("could not find codec parameters")) return true;
            if (msg.Contains("invalid packet")) return true;
            if (msg.Contains("invalid sample")) return true;
            if (msg.Contains("bad file descriptor")) return true;
            if (msg.Contains("invalid bit depth")) return true;
            if (msg.Contains("nal unit") && msg.Contains("invalid")) return true;
            // "sps" and "pps" are tested as plain substrings paired with "missing", so the pair
            // can match across unrelated words in the text.
            if (msg.Contains("sps") && msg.Contains("missing")) return true;
            if (msg.Contains("pps") && msg.Contains("missing")) return true;
            if (msg.Contains("cabac decode")) return true;
            if (msg.Contains("cavlc") && msg.Contains("impossible")) return true;
            if (msg.Contains("slice") && msg.Contains("without") && msg.Contains("idr")) return true;
            if (msg.Contains("error while decoding mb")) return true;
            if (msg.Contains("no frame header")) return true;
            if (msg.Contains("failed to find data descriptor signature") ||
                msg.Contains("data descriptors without signatures are not supported"))
                return true;
            if (msg.Contains("central directory") && (msg.Contains("corrupt") || msg.Contains("invalid") || msg.Contains("missing")))
                return true;
            // This group covers archive-tool wording for unreadable or checksum-failing archives.
            // "data error" only counts when "archive" also appears.
            if (msg.Contains("bad zipfile") || msg.Contains("bad zip file") ||
                msg.Contains("not a zip file") || msg.Contains("invalid zip") ||
                msg.Contains("invalid archive") || msg.Contains("can not open file as archive") ||
                msg.Contains("cannot open file as archive") || msg.Contains("headers error") ||
                msg.Contains("crc failed") || msg.Contains("crc mismatch") ||
                msg.Contains("checksum error") || (msg.Contains("data error") && msg.Contains("archive")))
                return true;
            if (msg.Contains("cannot identify image file")) return true;
            if (msg.Contains("broken data stream")) return true;
            if (msg.Contains("libpng error")) return true;
            if (msg.Contains("premature end of jpeg file") ||
                msg.Contains("jpeg datastream contains no image"))
                return true;
            if (msg.Contains("not a jpeg file")) return true;
            if (msg.Contains("not a png file") || msg.Contains("bad png signature")) return true;
            if (msg.Contains("invalid chunk")) return true;
            if (msg.Contains("chunk length") && msg.Contains("invalid")) return true;
            if (msg.Contains("ihdr") && msg.Contains("invalid")) return true;
            // "iend" must appear together with "missing" to count, not on its own.
            if (msg.Contains("iend") && msg.Contains("missing")) return true;
            // Matroska/WebM (MKV) and RIFF container parser failures.
            if (msg.Contains("missing data stream")) return true;
            if (msg.Contains("ebml header parsing failed") ||
                msg.Contains("invalid ebml header"))
                return true;
            if (msg.Contains("matroska") && msg.Contains("invalid")) return true;
            if (msg.Contains("riff") && msg.Contains("invalid")) return true;
            return false;
        }

        /// <summary>
        /// A loose substring list: "sox" or "calibre" inside any longer word also counts. It is
        /// used only to confirm that an error refers to a helper tool.
        /// </summary>
        private static bool ContainsKnownToolName(string msg)
        {
            return msg.Contains("ffmpeg") || msg.Contains("ffprobe") || msg.Contains("7za") ||
                   msg.Contains("7-zip") || msg.Contains("7zip") || msg.Contains("potrace") ||
                   msg.Contains("texconv") || msg.Contains("sox") || msg.Contains("ebook-convert") ||
                   msg.Contains("calibre") || msg.Contains("fonttools") || msg.Contains("inkscape") ||
                   msg.Contains("libreoffice") || msg.Contains("ddjvu") || msg.Contains("assimp");
        }

        /// <summary>
        /// These are process crashes, assertion failures and Python tracebacks. They are classified
        /// after all the input checks, so a crash that also prints "invalid data found" is reported
        /// as InputCorrupt.
        /// </summary>
        private static bool IsCodecBug(string msg)
        {
            // Crashes, assertions, and Python tracebacks from the tools.
            return msg.Contains("segmentation fault") || msg.Contains("access violation") ||
                   msg.Contains("assertion failed") || msg.Contains("internal error") ||
                   msg.Contains("bug!") || msg.Contains("stack overflow") ||
                   msg.Contains("signal 11") || msg.Contains("signal 6") ||
                   msg.Contains("zerodivisionerror") || msg.Contains("traceback (most recent call last)") ||
                   (msg.Contains("traceback") && msg.Contains("error") && msg.Contains(".py"));
        }

        /// <summary>
        /// This runs last, so its loose phrase pairs only decide the result when no other category
        /// matched. For example, "pixel format ... not supported" with nothing else returns
        /// FormatLimitation and leads to SkipToBridge.
        /// </summary>
        private static bool IsFormatLimitation(string msg)
        {
            // A muxer message that also names a codec and says "not supported" has already
            // returned CodecIncompatible from an earlier check in Classify.
            if (msg.Contains("not supported") && msg.Contains("container")) return true;
            if (msg.Contains("incompatible with output")) return true;
            if (msg.Contains("codec") && msg.Contains("not supported") && msg.Contains("format")) return true;
            if (msg.Contains("alpha") && msg.Contains("not supported")) return true;
            if (msg.Contains("sample rate") && msg.Contains("not supported")) return true;
            if (msg.Contains("channel layout") && msg.Contains("not supported")) return true;
            if (msg.Contains("bit depth") && msg.Contains("not supported")) return true;
            if (msg.Contains("pixel format") && msg.Contains("not supported")) return true;
            if (msg.Contains("muxer does not support") || msg.Contains("format does not support") ||
                msg.Contains("not compatible with the output format")) return true;
            if (msg.Contains("frame size") && msg.Contains("exceeds")) return true;
            if (msg.Contains("resolution") && msg.Contains("not supported")) return true;
            if (msg.Contains("unsupported pixel format") || msg.Contains("too many channels") ||
                msg.Contains("cannot write more than")) return true;
            if (msg.Contains("profile") && msg.Contains("not") && msg.Contains("supported")) return true;
            if (msg.Contains("derived image item of type tmap is not implemented") ||
                (msg.Contains("tile grid") && msg.Contains("not implemented")) ||
                msg.Contains("simple and complex filtering cannot be used together") ||
                (msg.Contains("not supported for repair") && (msg.Contains(".mid") || msg.Contains("midi"))))
                return true;
            return false;
        }

        /// <summary>
        /// The flag collects every DRM or password marker. Because &amp;&amp; binds tighter than
        /// ||, the final "kfx" and "book" clause is evaluated as one pair.
        /// </summary>
        private static bool IsDRMProtected(string msg)
        {
            // DRM and password-protection markers: PlayReady/Widevine/FairPlay,
            // encrypted content or streams, password prompts, PDF security handlers,
            // and KFX records. None of these can be converted without user action.
            bool drmCoMarker = msg.Contains("drm protected") ||
                               msg.Contains("protected by drm") ||
                               msg.Contains("drm-encrypted") ||
                               msg.Contains("drm protected stream") ||
                               msg.Contains("digital rights management") ||
                               (msg.Contains("encrypted") && msg.Contains("content")) ||
                               (msg.Contains("encrypted") && msg.Contains("stream")) ||
                               msg.Contains("fairplay") || msg.Contains("playready") ||
                               msg.Contains("widevine") || msg.Contains("protection scheme") ||
                               msg.Contains("encrypted file") ||
                               msg.Contains("requires a password") ||
                               msg.Contains("wrong password") ||
                               (msg.Contains("cenc") && msg.Contains("decrypt")) ||
                               msg.Contains("security handler") ||
                               msg.Contains("ebx_handler") ||
                               msg.Contains("kfxerror") ||
                               msg.Contains("kfx") && msg.Contains("book");
            // The libdrm build-option check below can only veto a match, never create one.
            if (!drmCoMarker) return false;
            // A libdrm build-option mismatch is not a DRM lock.
            return !msg.Contains("--disable-libdrm") && !msg.Contains("--enable-libdrm");
        }

        /// <summary>
        /// Reports a PDF/eBook security handler (e.g. "security handler" or
        /// "ebx_handler") that is not merely a password prompt.
        /// </summary>
        public static bool IsNonStandardDrmHandler(Exception ex = null, string stderr = null)
        {
            string combined = CombineMessages(ex, stderr);
            if (string.IsNullOrEmpty(combined)) return false;
            if (combined.Contains("security handler") || combined.Contains("ebx_handler"))
            {
                // Password prompts are not a non-standard handler.
                if (!combined.Contains("requires a password") &&
                    !combined.Contains("wrong password"))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsAVSyncError(string msg)
        {
            // Timestamp-discarding and interleaving messages from the muxer mean an A/V sync
            // problem, which is retried with ProgressiveSimplification.
            if (msg.Contains("discarding") && msg.Contains("timestamp")) return true;
            if (msg.Contains("av_interleaved")) return true;
            // All three words must be present, which matches FFmpeg's complaints about
            // presentation time running ahead of decode time.
            if (msg.Contains("pts") && msg.Contains("before") && msg.Contains("dts")) return true;
            if (msg.Contains("discarding mismatched")) return true;
            if (msg.Contains("discarded") && msg.Contains("packets") && msg.Contains("timestamp")) return true;
            return false;
        }

        /// <summary>
        /// Classify tests this before the unsupported-codec and format-limitation checks, so "muxer
        /// does not support codec" becomes CodecIncompatible, even though IsFormatLimitation would
        /// also match it.
        /// </summary>
        private static bool IsCodecIncompatible(string msg)
        {
            // The muxer rejects a codec that the chosen output container cannot hold.
            if (msg.Contains("muxer") && msg.Contains("does not support") && msg.Contains("codec")) return true;
            if (msg.Contains("muxer supports only codec") || msg.Contains("supports only codec")) return true;
            // Any "codec" and "incompatible" anywhere in the text are enough to match.
            if (msg.Contains("codec") && msg.Contains("incompatible")) return true;
            if (msg.Contains("not supported") && msg.Contains("mux") && msg.Contains("codec")) return true;
            return false;
        }

        /// <summary>
        /// Only GetNormalizedReasonCode uses this method, not Classify, so a path failure still
        /// gets whatever category Classify finds, for example ToolMissing or Unknown.
        /// </summary>
        private static bool LooksLikePathFailure(string msg)
        {
            return msg.Contains("filename too long")
                || msg.Contains("path too long")
                || msg.Contains("directory name is invalid")
                || msg.Contains("invalid path")
                || msg.Contains("could not open one of the file paths")
                || msg.Contains("input file not found or inaccessible")
                || msg.Contains("no such file or directory");
        }
    }

    /// <summary>
    /// What a conversion failure was classified as; Classify returns one of these.
    /// </summary>
    public enum ConversionErrorCategory
    {
        /// <summary>
        /// Unknown is the first member, so it is the enum's default value, and it is what Classify
        /// returns when no check matches.
        /// </summary>
        Unknown,
        ToolBlocked,
        PermissionDenied,
        DRMProtected,
        StorageExhausted,
        OutOfMemory,
        ToolMissing,
        HardwareFailure,
        CodecIncompatible,
        CodecUnsupported,
        AVSyncError,
        InputTruncated,
        InputCorrupt,
        CodecBug,
        FormatLimitation
    }

    /// <summary>
    /// The recovery approach that GetRecommendedStrategy maps a category to.
    /// </summary>
    public enum RetryStrategy
    {
        /// <summary>
        /// ProgressiveSimplification is the first member and also the default branch of
        /// GetRecommendedStrategy, for Unknown and AVSyncError.
        /// </summary>
        ProgressiveSimplification,
        SkipToBridge,
        SimplifyThenBridge,
        SkipToRepair,
        DisableHardwareThenRetry,
        SimplifyThenRetry,
        ExtractToolThenRetry,
        AlternateCodecThenBridge,
        /// <summary>
        /// Abort is returned for PermissionDenied, ToolBlocked and DRMProtected.
        /// </summary>
        Abort
    }
}
