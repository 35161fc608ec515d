/*
 * Holds the CLI's static help catalog: command descriptors with a localized summary, usage line
 * and examples, plus option tables for global, conversion, batch discovery, inspect and tools
 * options, each exposed through a read-only getter. It also converts option names between the
 * kebab-case flag spelling and a camelCase canonical form. NormalizeOptionName turns a raw token
 * such as "--output-format=png" into "outputFormat". ToFlagName and PrettifyOptionName go the
 * other way through SplitOptionWords, which breaks names at separators, digits, camelCase humps
 * and acronyms. Advanced per-category options are obtained from CliOptionCatalog. The tables are
 * static readonly fields, so their translated text is fixed once, when the type is first
 * initialized.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Selmelia.CLI
{
    internal static class CliCommandRegistry
    {
        /// <summary>
        /// Shorthand for CliLocalization.T used by the table initializers below. Because those
        /// initializers run during type initialization, each description is looked up once, with
        /// whatever CliLocalization.T returns at that moment.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            return CliLocalization.T(key, args);
        }

        /// <summary>
        /// Returns the shared static array itself, typed as a read-only list, so every call gets
        /// the same instance; the option getters below work the same way.
        /// </summary>
        public static IReadOnlyList<CliCommandDescriptor> GetCommands()
        {
            return Commands;
        }

        public static IReadOnlyList<CliOptionDescriptor> GetGlobalOptions()
        {
            return GlobalOptions;
        }

        public static IReadOnlyList<CliOptionDescriptor> GetCommonConversionOptions()
        {
            return CommonConversionOptions;
        }

        public static IReadOnlyList<CliOptionDescriptor> GetBatchDiscoveryOptions()
        {
            return BatchDiscoveryOptions;
        }

        public static IReadOnlyList<CliOptionDescriptor> GetInspectOptions()
        {
            return InspectOptions;
        }

        public static IReadOnlyList<CliOptionDescriptor> GetToolsOptions()
        {
            return ToolsOptions;
        }

        /// <summary>
        /// Delegates to CliOptionCatalog instead of reading a table in this class, so the category
        /// keys and grouping come from that catalog.
        /// </summary>
        public static IReadOnlyDictionary<string, CliOptionDescriptor[]> GetAdvancedOptionsByCategory()
        {
            return CliOptionCatalog.GetAdvancedOptionGroups();
        }

        /// <summary>
        /// Compares the whole path case-insensitively, so "Tools Hash" finds "tools hash", but
        /// "tools  hash" with two spaces or a bare "tools" finds nothing and yields null. The
        /// command paths in the table are distinct, so at most one descriptor can match.
        /// </summary>
        public static CliCommandDescriptor? FindCommand(string path)
        {
            return Commands.FirstOrDefault(command => string.Equals(command.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reduces a raw option token to its camelCase canonical name. Example: "
        /// --output-format=png" is trimmed and stripped of leading dashes to "output-format=png",
        /// cut at '=' to "output-format", split into "output" and "format", and returned as
        /// "outputFormat". Null, empty or whitespace input yields an empty string.
        /// </summary>
        public static string NormalizeOptionName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            // Only leading dashes are removed, so a leading underscore survives until the split
            // below.
            var normalized = name.Trim().TrimStart('-');
            // Drops an inline value, so "--max-files=10" and "--max-files" normalize alike; the
            // cut is made at the first '='.
            if (normalized.Contains('='))
            {
                normalized = normalized.Substring(0, normalized.IndexOf('='));
            }

            // A name with no separator is returned unchanged, casing included, which keeps
            // already-canonical names such as "outputFormat" and single words such as "json"
            // intact.
            if (!normalized.Contains('-') && !normalized.Contains('_'))
            {
                return normalized;
            }

            // Both '-' and '_' separate words, and RemoveEmptyEntries collapses doubled
            // separators, so "output--format" and "output_format" also give "outputFormat".
            var parts = normalized.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            // Reached only when the name consists entirely of separators after the dash trim, such
            // as "_" or "_-_"; such a name comes back as it is.
            if (parts.Length == 0)
            {
                return normalized;
            }

            // The first word keeps its original casing and only later words are capitalized, so
            // "Output-format" gives "OutputFormat", not "outputFormat".
            var builder = new StringBuilder(parts[0]);
            for (var index = 1; index < parts.Length; index++)
            {
                // The invariant culture's ToTitleCase upper-cases the first letter and lower-cases
                // the rest, but leaves an all-capitals word alone: "max-files" gives "maxFiles",
                // while "size-KB" gives "sizeKB".
                builder.Append(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(parts[index]));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds the long flag spelling by splitting the canonical name into words and joining
        /// them lower-cased with '-'. Example: "targetSizeKB" splits into "target", "Size" and "KB"
        /// and becomes "--target-size-kb". "mp3EncodingType" also splits at its digit boundaries
        /// and becomes "--mp-3-encoding-type". Blank input gives an empty string rather than a bare
        /// "--".
        /// </summary>
        public static string ToFlagName(string canonicalName)
        {
            if (string.IsNullOrWhiteSpace(canonicalName))
            {
                return string.Empty;
            }

            return "--" + string.Join("-", SplitOptionWords(canonicalName).Select(word => word.ToLowerInvariant()));
        }

        /// <summary>
        /// Produces a display label. Each word from SplitOptionWords is lower-cased first and then
        /// title-cased, so "videoBitrate" becomes "Video Bitrate" and "targetSizeKB" becomes
        /// "Target Size Kb". Unlike ToFlagName, blank input, null included, is returned as it is.
        /// </summary>
        public static string PrettifyOptionName(string canonicalName)
        {
            if (string.IsNullOrWhiteSpace(canonicalName))
            {
                return canonicalName;
            }

            // Lower-casing before ToTitleCase is what turns an acronym such as "KB" into "Kb";
            // ToTitleCase alone would leave an all-capitals word untouched.
            return string.Join(" ", SplitOptionWords(canonicalName).Select(word => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word.ToLowerInvariant())));
        }

        /// <summary>
        /// Splits a name into words at '-' and '_', which are dropped, at every change between
        /// digit and non-digit, and wherever IsWordBoundary sees a capital starting a new word.
        /// Characters are copied unchanged; the callers decide the casing.
        /// </summary>
        private static IReadOnlyList<string> SplitOptionWords(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Array.Empty<string>();
            }

            var words = new List<string>();
            var builder = new StringBuilder();

            for (var i = 0; i < value.Length; i++)
            {
                var character = value[i];
                // A separator closes the current word. Runs of separators, and leading or trailing
                // ones, never produce empty words, because only a non-empty builder is flushed.
                if (character is '-' or '_')
                {
                    if (builder.Length > 0)
                    {
                        words.Add(builder.ToString());
                        builder.Clear();
                    }

                    continue;
                }

                // previous is '\0' only at index 0, and there the builder is still empty, so
                // IsWordBoundary is not consulted. The same holds right after a separator. next is
                // null at the last character.
                var previous = i > 0 ? value[i - 1] : '\0';
                var next = i + 1 < value.Length ? (char?)value[i + 1] : null;

                // The boundary test is skipped for the first character of a word, so a split never
                // emits an empty word.
                if (builder.Length > 0 && IsWordBoundary(previous, character, next))
                {
                    words.Add(builder.ToString());
                    builder.Clear();
                }

                builder.Append(character);
            }

            // Flushes the final word, which the loop never closes on its own.
            if (builder.Length > 0)
            {
                words.Add(builder.ToString());
            }

            return words;
        }

        /// <summary>
        /// Decides whether current starts a new word, given the characters on either side. Worked
        /// on "HTMLParser": at 'T', 'M' and 'L' the previous letter is upper case and the next is
        /// not lower case, so they stay with "H". At 'P' the next letter 'a' is lower case, so 'P'
        /// starts "Parser", giving "HTML" and "Parser".
        /// </summary>
        private static bool IsWordBoundary(char previous, char current, char? next)
        {
            // A switch between digit and non-digit splits in both directions, which is why
            // "woff2Quality" yields "woff", "2" and "Quality".
            if (char.IsDigit(previous) != char.IsDigit(current))
            {
                return true;
            }

            // Once past the digit check, only an upper-case letter can start a word; lower-case
            // letters and all other characters continue the current word.
            if (!char.IsUpper(current))
            {
                return false;
            }

            // Lower case followed by upper case is the plain camelCase break, as at the 'B' of
            // "videoBitrate".
            if (char.IsLower(previous))
            {
                return true;
            }

            // Upper case after upper case splits only when the next letter is lower case, so the
            // last capital of an acronym starts the following word. A trailing acronym, such as
            // "KB" in "targetSizeKB", stays whole because next is null at the end.
            return next.HasValue && char.IsLower(next.Value);
        }

        /// <summary>
        /// Builds a category's descriptors from bare camelCase names. Duplicates are removed
        /// case-insensitively, keeping the first spelling, and the rest are sorted
        /// case-insensitively. Each name gets the placeholder "&lt;value&gt;" and a description
        /// made from the name itself, e.g. "videoBitrate" gives "Video Bitrate.". These
        /// descriptions come from PrettifyOptionName and do not pass through T.
        /// </summary>
        private static CliOptionDescriptor[] CreateLegacyDescriptors(string category, params string[] names)
        {
            return names
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select(name => new CliOptionDescriptor(name, "<value>", PrettifyOptionName(name) + ".", category))
                .ToArray();
        }

        /// <summary>
        /// Commands in display order, including two-word paths such as "tools hash" that
        /// FindCommand matches as a whole. Only the summary passes through T; usage lines and
        /// examples stay as written. Commands without examples use an empty array rather than null.
        /// </summary>
        private static readonly CliCommandDescriptor[] Commands = new[]
        {
            new CliCommandDescriptor(
                "help",
                T("Show general help or help for a command/topic."),
                "Selmelia-CLI.exe help [topic]",
                new[]
                {
                    "Selmelia-CLI.exe help",
                    "Selmelia-CLI.exe help convert"
                }),
            new CliCommandDescriptor(
                "convert",
                T("Convert one file or run one tool action."),
                "Selmelia-CLI.exe convert --input \"<file>\" --output-format <format> [options]",
                new[]
                {
                    "Selmelia-CLI.exe convert --input \"C:\\Media\\photo.png\" --output-format jpg",
                    "Selmelia-CLI.exe convert --input \"photo.jpg\" --tool upscale --scale 4",
                    "Selmelia-CLI.exe convert --input \"clip.mp4\" --tool video-upscale --scale 2"
                }),
            new CliCommandDescriptor(
                "batch",
                T("Run a batch job or apply one conversion to multiple inputs."),
                "Selmelia-CLI.exe batch (--input \"<file1>\" [--input \"<file2>\" ...] | --input-dir \"<folder>\") [options]",
                new[]
                {
                    "Selmelia-CLI.exe batch --input \"a.png\" --input \"b.png\" --output-format webp",
                    "Selmelia-CLI.exe batch --input-dir \"C:\\Photos\" --recursive --include-pattern \"**/*.png\" --output-dir \"C:\\Out\" --output-format webp",
                    "Selmelia-CLI.exe batch --job \"batch.json\""
                }),
            new CliCommandDescriptor(
                "inspect",
                T("Inspect a file and report file details, output formats, and tool availability."),
                "Selmelia-CLI.exe inspect --input \"<file>\" [--mode basic|planning]",
                new[]
                {
                    "Selmelia-CLI.exe inspect --input \"C:\\Docs\\report.pdf\"",
                    "Selmelia-CLI.exe inspect --input \"C:\\Media\\clip.mp4\" --mode planning"
                }),
            new CliCommandDescriptor(
                "tools identify",
                T("Identify what a file really is from its content, not its extension."),
                "Selmelia-CLI.exe tools identify --input \"<file>\" [--json]",
                new[]
                {
                    "Selmelia-CLI.exe tools identify --input \"C:\\Downloads\\unknown.bin\""
                }),
            new CliCommandDescriptor(
                "tools metadata",
                T("View a file's metadata, and optionally clear it."),
                "Selmelia-CLI.exe tools metadata --input \"<file>\" [--clear] [--overwrite-original] [--suffix <text>]",
                new[]
                {
                    "Selmelia-CLI.exe tools metadata --input \"photo.jpg\"",
                    "Selmelia-CLI.exe tools metadata --input \"photo.jpg\" --clear",
                    "Selmelia-CLI.exe tools metadata --input \"photo.jpg\" --clear --overwrite-original"
                }),
            new CliCommandDescriptor(
                "tools hash",
                T("Compute checksums for a file or text, and optionally verify one."),
                "Selmelia-CLI.exe tools hash (--input \"<file>\" | --text \"<text>\") [--algorithms <list>] [--verify <hex>]",
                new[]
                {
                    "Selmelia-CLI.exe tools hash --input \"setup.exe\"",
                    "Selmelia-CLI.exe tools hash --input \"setup.exe\" --algorithms sha256",
                    "Selmelia-CLI.exe tools hash --input \"setup.exe\" --verify \"e3b0c442...\""
                }),
            new CliCommandDescriptor(
                "tools rename",
                T("Preview or apply a batch rename. Previews unless --apply is passed."),
                "Selmelia-CLI.exe tools rename (--input-dir \"<folder>\" | --input \"<file>\"...) --pattern \"<pattern>\" [--apply]",
                new[]
                {
                    "Selmelia-CLI.exe tools rename --input-dir \"C:\\Photos\" --pattern \"holiday_{num}\"",
                    "Selmelia-CLI.exe tools rename --input-dir \"C:\\Photos\" --pattern \"holiday_{num}\" --padding 3 --apply"
                }),
            new CliCommandDescriptor(
                "tools qr",
                T("Generate a QR code or barcode image."),
                "Selmelia-CLI.exe tools qr --content \"<text>\" [--output \"<file>\"] [--code-format <name>] [--size <px>]",
                new[]
                {
                    "Selmelia-CLI.exe tools qr --content \"https://www.sample-site.example\" --output \"qr.png\"",
                    "Selmelia-CLI.exe tools qr --content \"SELMELIA123\" --code-format \"Code 128\" --output \"barcode.svg\""
                }),
            new CliCommandDescriptor(
                "license status",
                T("Show the current license status."),
                "Selmelia-CLI.exe license status",
                Array.Empty<string>()),
            new CliCommandDescriptor(
                "license activate",
                T("Activate a license key through the CLI."),
                "Selmelia-CLI.exe license activate --key \"<license-key>\"",
                new[]
                {
                    "Selmelia-CLI.exe license activate --key \"YOUR-LICENSE-KEY\""
                }),
            new CliCommandDescriptor(
                "license validate",
                T("Revalidate the current license with the server."),
                "Selmelia-CLI.exe license validate",
                Array.Empty<string>()),
            new CliCommandDescriptor(
                "formats list",
                T("List supported input and output formats."),
                "Selmelia-CLI.exe formats list [--json]",
                Array.Empty<string>()),
            new CliCommandDescriptor(
                "modules list",
                T("List optional modules and whether they are installed or bundled."),
                "Selmelia-CLI.exe modules list [--json]",
                Array.Empty<string>()),
            new CliCommandDescriptor(
                "modules prepare",
                T("Prepare bundled optional modules for first use."),
                "Selmelia-CLI.exe modules prepare <module> [module...]",
                new[]
                {
                    "Selmelia-CLI.exe modules prepare upscaler libreoffice"
                }),
            new CliCommandDescriptor(
                "modules install",
                T("Install optional modules headlessly, including downloadable modules."),
                "Selmelia-CLI.exe modules install <module> [module...]",
                new[]
                {
                    "Selmelia-CLI.exe modules install rembg stems"
                }),
        };

        /// <summary>
        /// Options not tied to one command. Names here use the kebab-case spelling, which
        /// NormalizeOptionName maps to camelCase, e.g. "no-progress" gives "noProgress".
        /// </summary>
        private static readonly CliOptionDescriptor[] GlobalOptions = new[]
        {
            new CliOptionDescriptor("json", null, T("Emit JSON to stdout instead of human-readable output."), "Global"),
            new CliOptionDescriptor("quiet", null, T("Reduce non-essential output."), "Global", "q"),
            new CliOptionDescriptor("verbose", null, T("Show extra diagnostic detail in human mode."), "Global"),
            new CliOptionDescriptor("no-progress", null, T("Disable progress reporting."), "Global"),
            new CliOptionDescriptor("yes", null, T("Assume yes for confirmation prompts."), "Global"),
            new CliOptionDescriptor("language", "<locale>", T("Set the CLI display language (for example: en-US, es-ES, de-DE)."), "Global", "lang"),
            new CliOptionDescriptor("help", "[topic]", T("Show help. Topics include convert, batch, inspect, license, formats, modules."), "Global", new[] { "h", "?" }),
        };

        /// <summary>
        /// Options filed under the "Conversion" category. As in the other tables the names are
        /// kebab-case, so "output-format" normalizes to "outputFormat" and "on-error" to "onError".
        /// </summary>
        private static readonly CliOptionDescriptor[] CommonConversionOptions = new[]
        {
            new CliOptionDescriptor("input", "<path>", T("Source input file. Repeat for batch mode."), "Conversion", "i"),
            new CliOptionDescriptor("output-format", "<format>", T("Target output format."), "Conversion", "f"),
            new CliOptionDescriptor("output", "<path>", T("Explicit output file path."), "Conversion", new[] { "o", "output-path" }),
            new CliOptionDescriptor("output-dir", "<path>", T("Output directory."), "Conversion"),
            new CliOptionDescriptor("tool", "<name>", T("Run a tool workflow such as upscale, video-upscale, rembg, demucs, or rife."), "Conversion"),
            new CliOptionDescriptor("overwrite", null, T("Replace the canonical target path if it already exists. Without it, derived outputs auto-rename."), "Conversion"),
            new CliOptionDescriptor("retry", "auto|off", T("Use automatic retry and fallback strategies. Default: auto."), "Conversion"),
            new CliOptionDescriptor("repair", "auto|off", T("Allow corrupt-file repair in retry flow. Default: auto."), "Conversion"),
            new CliOptionDescriptor("on-error", "stop|continue", T("Batch behavior after an error. Default: stop."), "Conversion", "error-strategy"),
            new CliOptionDescriptor("set", "key=value", T("Set an advanced conversion option. Repeat as needed."), "Conversion"),
            new CliOptionDescriptor("params", "<json>", T("Legacy JSON parameter object. Still supported for compatibility."), "Conversion"),
            new CliOptionDescriptor("job", "<path>", T("Legacy batch job file."), "Conversion"),
            new CliOptionDescriptor("diagnose", "<path>", T("Legacy inspect/diagnose alias."), "Conversion"),
        };

        /// <summary>
        /// Options filed under the "Batch" category. They round-trip through the name helpers:
        /// "include-pattern" normalizes to "includePattern", and ToFlagName turns that back into
        /// "--include-pattern".
        /// </summary>
        private static readonly CliOptionDescriptor[] BatchDiscoveryOptions = new[]
        {
            new CliOptionDescriptor("input-dir", "<path>", T("Discover inputs from a folder instead of repeating `--input`."), "Batch"),
            new CliOptionDescriptor("recursive", "[true|false]", T("Recurse into subfolders when `--input-dir` is used. Bare `--recursive` means true."), "Batch"),
            new CliOptionDescriptor("include-pattern", "<glob>", T("Include only paths matching this glob. Repeat as needed."), "Batch"),
            new CliOptionDescriptor("exclude-pattern", "<glob>", T("Exclude paths matching this glob. Repeat as needed."), "Batch"),
            new CliOptionDescriptor("category", "<name>", T("Filter discovered files to one category: video, audio, image, document, ebook, archive, font, model, or subtitle."), "Batch"),
            new CliOptionDescriptor("max-files", "<count>", T("Limit the discovered file set before execution starts."), "Batch"),
            new CliOptionDescriptor("preserve-structure", "[true|false]", T("Mirror relative source folders under `--output-dir` for `--input-dir` workflows. Default: true."), "Batch"),
        };

        /// <summary>
        /// A one-entry table, kept as an array so it is returned through the same IReadOnlyList
        /// getter shape as the other tables.
        /// </summary>
        private static readonly CliOptionDescriptor[] InspectOptions = new[]
        {
            new CliOptionDescriptor("mode", "basic|planning", T("Choose `planning` to include supported workflow operations in the inspect result. Default: basic."), "Inspect"),
        };

        /// <summary>
        /// Options for the tools subcommands in one flat list; the backtick-quoted command in a
        /// description names the subcommand that uses it. Example round trip: "overwrite-original"
        /// normalizes to "overwriteOriginal", and ToFlagName gives back "--overwrite-original".
        /// </summary>
        private static readonly CliOptionDescriptor[] ToolsOptions = new[]
        {
            new CliOptionDescriptor("text", "<text>", T("Operate on literal text instead of a file (`tools hash`)."), "Tools"),
            new CliOptionDescriptor("content", "<text>", T("Payload to encode (`tools qr`)."), "Tools"),
            new CliOptionDescriptor("clear", null, T("Remove the metadata after reading it (`tools metadata`). Without it, metadata is only reported."), "Tools", "strip"),
            new CliOptionDescriptor("overwrite-original", null, T("Clear metadata in place instead of writing a clean copy (`tools metadata`)."), "Tools"),
            new CliOptionDescriptor("suffix", "<text>", T("Suffix for the cleaned copy. Default: _clean."), "Tools"),
            new CliOptionDescriptor("algorithms", "<list>", T("Comma-separated hash algorithms. Default: all supported."), "Tools", "algorithm"),
            new CliOptionDescriptor("verify", "<hex>", T("Compare a known checksum against every computed hash (`tools hash`)."), "Tools"),
            new CliOptionDescriptor("apply", null, T("Actually perform the rename (`tools rename`). Without it, the rename is only previewed."), "Tools"),
            new CliOptionDescriptor("pattern", "<pattern>", T("Rename pattern. Tokens: {name} {num} {ext} {date} {time} {parent}."), "Tools"),
            new CliOptionDescriptor("find", "<text>", T("Text to find when renaming."), "Tools"),
            new CliOptionDescriptor("replace", "<text>", T("Replacement text when renaming."), "Tools"),
            new CliOptionDescriptor("regex", null, T("Treat `--find` as a regular expression."), "Tools"),
            new CliOptionDescriptor("case-sensitive", null, T("Make `--find` case sensitive."), "Tools"),
            new CliOptionDescriptor("number-start", "<n>", T("First value for the {num} token. Default: 1."), "Tools"),
            new CliOptionDescriptor("number-step", "<n>", T("Increment for the {num} token. Default: 1."), "Tools"),
            new CliOptionDescriptor("padding", "<n>", T("Zero-padding width for the {num} token. Default: 2."), "Tools"),
            new CliOptionDescriptor("case", "None|lower|UPPER|Title", T("Name casing transform when renaming."), "Tools"),
            new CliOptionDescriptor("lowercase-extension", null, T("Force the file extension to lowercase when renaming."), "Tools"),
            new CliOptionDescriptor("code-format", "<name>", T("Code type: QR Code, Code 128, Code 39, EAN-13, UPC-A, or Data Matrix. Default: QR Code."), "Tools"),
            new CliOptionDescriptor("size", "<px>", T("Image width in pixels for the generated code. Default: 512."), "Tools"),
            new CliOptionDescriptor("foreground", "<#AARRGGBB>", T("Foreground color for the generated code."), "Tools"),
            new CliOptionDescriptor("background", "<#AARRGGBB>", T("Background color for the generated code."), "Tools"),
            new CliOptionDescriptor("transparent", "[true|false]", T("Transparent background for the generated code. CLI default is opaque."), "Tools"),
            new CliOptionDescriptor("opaque", null, T("Force an opaque background for the generated code."), "Tools"),
        };

        /// <summary>
        /// Per-category camelCase option names, keyed case-insensitively so "Video" and "video"
        /// reach the same entry. Each value is a sorted, de-duplicated array from
        /// CreateLegacyDescriptors. A name listed under several categories, such as "quality",
        /// becomes a separate descriptor in each. Flag spellings follow from ToFlagName, e.g.
        /// "useTwoPassEncoding" gives "--use-two-pass-encoding".
        /// </summary>
        private static readonly Dictionary<string, CliOptionDescriptor[]> AdvancedOptionsByCategory = new(StringComparer.OrdinalIgnoreCase)
        {
            ["video"] = CreateLegacyDescriptors("Video",
                "quality", "videoBitrate", "audioBitrate", "videoCodec", "audioCodec", "width", "height", "resolution", "frameRate",
                "optimizeForStreaming", "preserveMetadata", "useHardwareAcceleration", "useTwoPassEncoding", "deinterlace", "denoise",
                "brightness", "contrast", "saturation", "copyVideo", "copyAudio", "pixelFormat", "nvencPreset", "nvencTune", "crf", "cq",
                "gopSize", "audioChannels", "audioSampleRate", "rotation", "mirrorH", "mirrorV", "useCustomCompression", "compressionLevel",
                "optimizeToTargetSize", "targetSizeKB", "targetSizeUnit", "gifDithering", "gifMaxColors", "gifLoopCount", "gifFrameRate", "apngLoopCount"),
            ["audio"] = CreateLegacyDescriptors("Audio",
                "quality", "bitrate", "sampleRate", "channels", "preserveMetadata", "embedAlbumArt", "soundFontPath",
                "normalizeAudio", "applyNoiseReduction", "adjustVolume", "volumeLevel", "mp3EncodingType", "aacProfile",
                "flacCompressionLevel", "wavBitDepth", "opusVbr", "opusApplication", "useVorbisQuality", "vorbisQuality",
                "trimAudio", "trimStart", "trimEnd", "trimSilence", "trimSilenceThresholdDb", "applyFade", "fadeInDuration", "fadeOutDuration",
                "adjustSpeed", "speedFactor", "adjustPitch", "pitchSemitones", "applyEqualizer", "bassLevel", "midLevel", "trebleLevel",
                "compressAudio", "compressionRatio", "compressionThreshold", "stereoWidening", "stereoWidth", "useSoxResampler",
                "enableFastStart", "useCustomCompression", "compressionLevel"),
            ["image"] = CreateLegacyDescriptors("Image",
                "quality", "compressionLevel", "optimization", "preserveMetadata", "applySharpen", "enableTransparency", "useHardwareAcceleration",
                "highColorFidelity", "resize", "customWidth", "customHeight", "maxDimension", "resizePercentage", "scaleFilter", "colorMode",
                "gifDithering", "gifMaxColors", "gifLoopCount", "apngPlays", "enableHdrProcessing", "hdrToneMapping", "hdrOutput", "hdrExposure",
                "hdrHighlightCompression", "hdrGamma", "hdrPrefer16Bit", "icoSizes", "icoUseBmpForSmallSizes", "autoRefinement", "edgeSmoothing", "matteCleanup"),
            ["document"] = CreateLegacyDescriptors("Document",
                "quality", "layout", "fonts", "preserveHyperlinks", "optimizeImages", "preserveMetadata", "metadata", "compression",
                "ocrEnabled", "useOCR", "ocrLanguageSettings", "ocrAccuracyLevel", "ocrOutput", "ocrConfidenceThreshold", "ocrPreprocessImage", "ocrLanguage",
                "splitDocument", "pagesPerDocument", "pdfStandard", "pdfLinearize", "enablePdfBookmarks", "optimizeForWeb", "flattenPdfLayers", "generateTaggedPdf",
                "detectPdfTables", "usePdfTextBlocks", "documentColorSpace", "imageDpi", "customImageDpi", "imageQuality", "convertImagesToGrayscale", "tableHandling",
                "documentTextDirection", "preserveWhitespace", "columnLayout", "customColumnCount", "pageRange", "pageRangeStart", "pageRangeEnd",
                "sourceEncoding", "targetEncoding", "wordPreserveFormatting", "excelPreserveFormulas", "processAllSheets", "convertExcelChartsToImages",
                "powerPointPreserveAnimations", "inlineHtmlCss", "preserveHtmlStructure", "convertHtmlToResponsive", "extractPdfFormFields", "extractPdfAnnotations",
                "extractImagesToFolder", "imageExtractionPath", "accessibilityLevel", "documentLanguage", "autoDetectCdaStylesheet", "preferredCdaStylesheetId",
                "customCdaStylesheetPath", "forcePdfAForCda"),
            ["ebook"] = CreateLegacyDescriptors("eBook",
                "quality", "layout", "fonts", "justification", "inputProfile", "outputProfile", "preserveHyperlinks", "optimizeImages", "embedFonts", "addTOC", "includeMeta", "smartPunctuation",
                "baseFontSize", "lineHeight", "marginLeft", "marginRight", "marginTop", "marginBottom", "enableHeuristics", "disableFontRescaling", "epubVersion", "pdfPageSize",
                "pdfAddPageNumbers", "title", "authors", "coverImagePath", "useCustomCompression", "compressionLevel"),
            ["archive"] = CreateLegacyDescriptors("Archive",
                "compressionLevel", "method", "solidCompression", "threadCount", "compressFilesIndividually", "password", "strongEncryption",
                "splitArchive", "splitSize", "preserveFolderStructure", "preserveAttributes", "useUtf8Encoding", "useZip64", "includeHiddenFiles"),
            ["font"] = CreateLegacyDescriptors("Font",
                "optimizeForWeb", "woff2Quality", "enableVerboseLogging", "emitJsonLog", "minifyJsonLog", "threadCount", "recursiveScan"),
            ["model"] = CreateLegacyDescriptors("Model",
                "embedTextures", "generateNormals", "generateTangentSpace", "triangulateMeshes", "weldVertices", "cleanInvalidData", "centerScene",
                "flipUVs", "flipWindingOrder", "optimizeMeshes", "removeEmptyNodes", "convertToLeftHanded", "scaleMultiplier"),
            ["subtitle"] = CreateLegacyDescriptors("Subtitle",
                "stripFormatting", "removeHearingImpairedText", "timeShiftSeconds", "outputEncoding", "normalizeTimings", "mergeOverlapping", "capitalizeSentences"),
            ["tools"] = CreateLegacyDescriptors("Tools",
                "scale", "model", "feathering", "sharpening"),
        };
    }
}
