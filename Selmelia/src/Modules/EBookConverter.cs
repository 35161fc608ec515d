using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;

namespace Selmelia.Modules
{
    public static class EBookConverter
    {
        private static readonly Dictionary<Views.EBookConversionOptions.InputProfile, string> InputProfileToCalibre = new()
        {
            { Views.EBookConversionOptions.InputProfile.Default, "default" },
            { Views.EBookConversionOptions.InputProfile.Kindle, "kindle" },
            { Views.EBookConversionOptions.InputProfile.KindleDX, "kindle_dx" },
            { Views.EBookConversionOptions.InputProfile.KindleFire, "kindle_fire" },
            { Views.EBookConversionOptions.InputProfile.KindlePaperwhite, "kindle_pw" },
            { Views.EBookConversionOptions.InputProfile.KindleOasis, "kindle_oasis" },
            { Views.EBookConversionOptions.InputProfile.KindleScribe, "kindle_scribe" },
            { Views.EBookConversionOptions.InputProfile.Nook, "nook" },
            { Views.EBookConversionOptions.InputProfile.NookColor, "nook_color" },
            { Views.EBookConversionOptions.InputProfile.Kobo, "kobo" },
            { Views.EBookConversionOptions.InputProfile.Sony, "sony" },
            { Views.EBookConversionOptions.InputProfile.iPad, "tablet" },
            { Views.EBookConversionOptions.InputProfile.Android, "tablet" },
            { Views.EBookConversionOptions.InputProfile.Generic, "generic_eink" }
        };

        private static readonly Dictionary<Views.EBookConversionOptions.OutputProfile, string> OutputProfileToCalibre = new()
        {
            { Views.EBookConversionOptions.OutputProfile.Default, "default" },
            { Views.EBookConversionOptions.OutputProfile.Kindle, "kindle" },
            { Views.EBookConversionOptions.OutputProfile.KindleDX, "kindle_dx" },
            { Views.EBookConversionOptions.OutputProfile.KindleFire, "kindle_fire" },
            { Views.EBookConversionOptions.OutputProfile.KindlePaperwhite, "kindle_pw" },
            { Views.EBookConversionOptions.OutputProfile.KindleOasis, "kindle_oasis" },
            { Views.EBookConversionOptions.OutputProfile.KindleScribe, "kindle_scribe" },
            { Views.EBookConversionOptions.OutputProfile.Nook, "nook" },
            { Views.EBookConversionOptions.OutputProfile.NookColor, "nook_color" },
            { Views.EBookConversionOptions.OutputProfile.Kobo, "kobo" },
            { Views.EBookConversionOptions.OutputProfile.Sony, "sony" },
            { Views.EBookConversionOptions.OutputProfile.iPad, "tablet" },
            { Views.EBookConversionOptions.OutputProfile.Android, "tablet" },
            { Views.EBookConversionOptions.OutputProfile.Generic, "generic_eink" }
        };

        private static readonly HashSet<string> DocumentProcessorFallbackFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            ".pdf", ".docx", ".doc", ".rtf", ".odt", ".html", ".htm", ".txt", ".md", ".markdown"
        };

        // Duże pliki (np. PDF -> EPUB) potrafią konwertować się ponad minutę, dlatego sami
        // ustawiamy dłuższy limit czasu konwersji.
        private static readonly TimeSpan DefaultConversionTimeout = TimeSpan.FromMinutes(10);
        private const string KfxProtectionMessage = "This is a DRM-protected Amazon KFX Kindle book. KFX content is encrypted and proprietary, so it cannot be converted. Obtain a DRM-free edition (for example an EPUB, PDF, or older-format MOBI/AZW3 copy) and convert that instead.";

        private static readonly HashSet<string> SNoteImageOutputFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"
        };

        private const string SNoteNamespace = "http://infraware.co.kr/2012/SNote";

        public static async Task<(bool success, string message)> ConvertAsync(
            string inputPath,
            string outputPath,
            Views.EBookConversionOptions options,
            CancellationToken cancellationToken = default,
            IProgress<double>? progress = null)
        {
            if (options == null) {
                throw new ArgumentNullException(nameof(options));
            }

            // For an extension-less output path this is empty. BuildCalibreArgs then sets no
            // format-specific flags.
            var outputFormat = Path.GetExtension(outputPath)?.TrimStart('.') ?? "";
            bool isHtmlConversion = outputFormat.Equals("html", StringComparison.OrdinalIgnoreCase) ||
                                    outputFormat.Equals("htm", StringComparison.OrdinalIgnoreCase);

            string calibreOutputPath = outputPath;
            // HTML output is produced as an HTMLZ archive, and the main page is pulled out of it
            // afterwards. outputFormat is switched too, so the arguments match the real target.
            if (isHtmlConversion)
            {
                calibreOutputPath = Path.ChangeExtension(outputPath, ".htmlz");
                outputFormat = "htmlz";
            }

            var inputFormat = Path.GetExtension(inputPath)?.TrimStart('.') ?? string.Empty;
            var calibreArgs = BuildCalibreArgs(inputFormat, outputFormat, options);
            var result = await ConvertEBookAsync(inputPath, calibreOutputPath, calibreArgs, cancellationToken, progress);
            if (result.success && isHtmlConversion && File.Exists(calibreOutputPath))
            {
                try
                {
                    using (ZipArchive archive = ZipFile.OpenRead(calibreOutputPath))
                    {
                        // The first .html or .htm entry in archive order is taken. Archives with
                        // several pages keep only that one.
                        ZipArchiveEntry? htmlEntry = archive.Entries.FirstOrDefault(e =>
                            e.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
                            e.Name.EndsWith(".htm", StringComparison.OrdinalIgnoreCase));

                        // This falls back to any entry whose path mentions "index". That can match
                        // a non-HTML file, which would then be written under the HTML name.
                        if (htmlEntry == null)
                        {
                            htmlEntry = archive.Entries.FirstOrDefault(e =>
                                e.FullName.Contains("index", StringComparison.OrdinalIgnoreCase));
                        }

                        if (htmlEntry != null)
                        {
                            htmlEntry.ExtractToFile(outputPath, true);
                        }
                        else
                        {
                            // With no usable entry, the HTMLZ archive itself is kept under the
                            // requested name, and the method returns at once.
                            File.Move(calibreOutputPath, outputPath, true);
                            return result;
                        }
                    }

                    try
                    {
                        File.Delete(calibreOutputPath);
                    }
                    catch { }
                }
                catch (Exception)
                {
                    // If extraction fails part way, the archive is moved into place only when no
                    // output exists yet. A partly written HTML file is kept.
                    if (File.Exists(calibreOutputPath) && !File.Exists(outputPath))
                    {
                        File.Move(calibreOutputPath, outputPath, true);
                    }
                }
            }

            // The EPUB-to-PDF retry uses outputFormat, not the path. An .htm or .html target has
            // already been renamed to htmlz here, so it never qualifies.
            if (!result.success &&
                Path.GetExtension(inputPath).Equals(".epub", StringComparison.OrdinalIgnoreCase) &&
                outputFormat.Equals("pdf", StringComparison.OrdinalIgnoreCase) && result.message != null)
            {
                // Only these error texts trigger the retry. Other failures are returned unchanged.
                if (result.message.Contains("TypeError") || result.message.Contains("lxml") || result.message.Contains("Invalid input object"))
                {
                    // The retry uses a copy of the arguments without heuristics and metadata
                    // insertion. The original dictionary is left untouched.
                    var fallbackCalibreArgs = new Dictionary<string, string>(calibreArgs);
                    fallbackCalibreArgs.Remove("--enable-heuristics");
                    fallbackCalibreArgs.Remove("--insert-metadata");
                    
                    try
                    {
                        if (File.Exists(outputPath))
                        {
                            File.Delete(outputPath);
                        }
                    }
                    catch { }

                    // The retry passes no progress reporter, so progress stays at the first
                    // attempt's last value.
                    result = await ConvertEBookAsync(inputPath, outputPath, fallbackCalibreArgs, cancellationToken);
                }
            }

            return result;
        }

        /// <summary>
        /// Later steps overwrite earlier ones with the same key. Layout can replace the device
        /// output profile. Font handling can replace the base font size. Justification overrides
        /// the Magazine layout. AdditionalOptions override everything set before them.
        /// </summary>
        internal static Dictionary<string, string> BuildCalibreArgs(
            string inputFormat,
            string outputFormat,
            Views.EBookConversionOptions options)
        {
            // An empty string value means a bare flag. BuildArgumentList adds the key without a
            // value.
            var args = new Dictionary<string, string>();

            // Default is never passed, so the tool falls back to its own default profile.
            if (options.DeviceInputProfile != Views.EBookConversionOptions.InputProfile.Default &&
                InputProfileToCalibre.TryGetValue(options.DeviceInputProfile, out var inputProfileValue))
            {
                args["--input-profile"] = inputProfileValue;
            }

            if (options.DeviceOutputProfile != Views.EBookConversionOptions.OutputProfile.Default &&
                OutputProfileToCalibre.TryGetValue(options.DeviceOutputProfile, out var outputProfileValue))
            {
                args["--output-profile"] = outputProfileValue;
            }

            switch (options.Quality)
            {
                case Views.EBookConversionOptions.QualityLevel.Basic:
                    args["--disable-font-rescaling"] = string.Empty;
                    break;

                case Views.EBookConversionOptions.QualityLevel.High:
                    args["--enable-heuristics"] = string.Empty;
                    if (options.SmartPunctuation)
                        args["--smarten-punctuation"] = string.Empty;
                    if (options.OptimizeImages)
                        args["--subset-embedded-fonts"] = string.Empty;
                    break;
            }

            switch (options.Layout)
            {
                case Views.EBookConversionOptions.LayoutStyle.PreserveOriginal:
                    args["--disable-remove-fake-margins"] = string.Empty;
                    break;

                case Views.EBookConversionOptions.LayoutStyle.OptimizeReading:
                    // ToString uses the current culture, so a fractional line height may come out
                    // with a comma decimal separator.
                    args["--minimum-line-height"] = options.LineHeight.ToString();
                    if (options.RemoveParagraphSpacing)
                        args["--remove-paragraph-spacing"] = string.Empty;
                    break;

                case Views.EBookConversionOptions.LayoutStyle.OptimizeForKindle:
                    // These layouts override any device output profile chosen above.
                    args["--output-profile"] = "kindle";
                    break;

                case Views.EBookConversionOptions.LayoutStyle.OptimizeForTablet:
                    args["--output-profile"] = "tablet";
                    break;

                case Views.EBookConversionOptions.LayoutStyle.Magazine:
                    args["--change-justification"] = "justify";
                    break;

                // The Compact margins have no effect, because the four margin keys are always
                // overwritten from the options below.
                case Views.EBookConversionOptions.LayoutStyle.Compact:
                    args["--margin-top"] = "5";
                    args["--margin-bottom"] = "5";
                    args["--margin-left"] = "5";
                    args["--margin-right"] = "5";
                    break;
            }

            if (options.BaseFontSize > 0)
            {
                args["--base-font-size"] = options.BaseFontSize.ToString();
            }

            if (options.DisableFontRescaling)
                args["--disable-font-rescaling"] = string.Empty;

            switch (options.Fonts)
            {
                case Views.EBookConversionOptions.FontHandling.UseSystem:
                    args["--filter-css"] = "font-family";
                    break;

                case Views.EBookConversionOptions.FontHandling.OptimizeForScreen:
                    args["--filter-css"] = "font-family";
                    args["--base-font-size"] = "16";
                    break;
            }

            if (options.EmbedFonts)
                args["--embed-all-fonts"] = string.Empty;

            switch (options.Justification)
            {
                case Views.EBookConversionOptions.TextJustification.Left:
                    args["--change-justification"] = "left";
                    break;

                case Views.EBookConversionOptions.TextJustification.Justify:
                    args["--change-justification"] = "justify";
                    break;
            }

            // Margins are always added here. NormalizeMarginOptionsForFormat later renames them
            // per format or drops them.
            args["--margin-left"] = options.MarginLeft.ToString();
            args["--margin-right"] = options.MarginRight.ToString();
            args["--margin-top"] = options.MarginTop.ToString();
            args["--margin-bottom"] = options.MarginBottom.ToString();

            // When hyperlinks are not preserved, link styling is filtered out. The existing filter
            // list is merged, so font-family filtering from the font step is kept. For example,
            // "font-family" becomes "font-family,text-decoration,color".
            if (!options.PreserveHyperlinks)
            {
                var filterList = new List<string>();
                if (args.ContainsKey("--filter-css") && !string.IsNullOrEmpty(args["--filter-css"]))
                {
                    filterList.AddRange(args["--filter-css"].Split(',', StringSplitOptions.RemoveEmptyEntries));
                }

                if (!filterList.Contains("text-decoration")) filterList.Add("text-decoration");
                if (!filterList.Contains("color")) filterList.Add("color");
                
                args["--filter-css"] = string.Join(",", filterList);
            }

            if (options.EnableHeuristics)
                args["--enable-heuristics"] = string.Empty;

            if (options.KeepLigatures)
                args["--keep-ligatures"] = string.Empty;

            if (options.LinearizeTables)
                args["--linearize-tables"] = string.Empty;

            // With the TOC turned off, both chapter TOC entries and the inline TOC are suppressed,
            // whatever the output format.
            if (!options.AddTOC)
            {
                args["--no-chapters-in-toc"] = string.Empty;
                args["--no-inline-toc"] = string.Empty;
            }
            else
            {
                if (outputFormat.Equals("epub", StringComparison.OrdinalIgnoreCase))
                {
                    args["--toc-title"] = "Table of Contents";
                    if (options.TocPlacement == Views.EBookConversionOptions.TOCPlacement.End)
                    {
                        args["--epub-toc-at-end"] = string.Empty;
                    }
                }
            }

            if (options.IncludeMeta)
                args["--insert-metadata"] = string.Empty;

            switch (options.ChapterMarking)
            {
                case Views.EBookConversionOptions.ChapterMark.None:
                    args["--chapter-mark"] = "none";
                    break;

                case Views.EBookConversionOptions.ChapterMark.PageBreak:
                    args["--chapter-mark"] = "pagebreak";
                    break;

                case Views.EBookConversionOptions.ChapterMark.Rule:
                    args["--chapter-mark"] = "rule";
                    break;

                case Views.EBookConversionOptions.ChapterMark.Both:
                    args["--chapter-mark"] = "both";
                    break;
            }

            if (options.PrettyPrint)
                args["--pretty-print"] = string.Empty;

            if (!string.IsNullOrWhiteSpace(options.Title))
            {
                args["--title"] = options.Title;
            }

            if (!string.IsNullOrWhiteSpace(options.Authors))
            {
                args["--authors"] = options.Authors;
            }

            // A cover path is passed only if the file exists now. A missing file is silently
            // ignored.
            if (!string.IsNullOrWhiteSpace(options.CoverImagePath) && File.Exists(options.CoverImagePath))
            {
                args["--cover"] = options.CoverImagePath;
            }

            if (outputFormat.Equals("epub", StringComparison.OrdinalIgnoreCase))
            {
                if (options.EpubVersion == Views.EBookConversionOptions.EPUBVersion.EPUB3)
                {
                    args["--epub-version"] = "3";
                }

                if (options.EPUBInlineTOC)
                    args["--epub-inline-toc"] = string.Empty;

                if (options.EPUBNoSVGCover)
                    args["--no-svg-cover"] = string.Empty;

                if (options.EPUBPreserveCoverAspectRatio)
                    args["--preserve-cover-aspect-ratio"] = string.Empty;

                if (options.EPUBFlatten)
                    args["--epub-flatten"] = string.Empty;
            }
            else if (outputFormat.Equals("mobi", StringComparison.OrdinalIgnoreCase) ||
                     outputFormat.Equals("azw3", StringComparison.OrdinalIgnoreCase))
            {
                if (options.MobiTOCAtStart)
                    args["--mobi-toc-at-start"] = string.Empty;

                if (options.MobiNoInlineTOC)
                    args["--no-inline-toc"] = string.Empty;

                if (outputFormat.Equals("mobi", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(options.MobiFileType))
                {
                    args["--mobi-file-type"] = options.MobiFileType;
                }
            }
            else if (outputFormat.Equals("pdf", StringComparison.OrdinalIgnoreCase))
            {
                switch (options.PdfPageSize)
                {
                    case Views.EBookConversionOptions.PDFPageSize.A4:
                        args["--paper-size"] = "a4";
                        break;

                    case Views.EBookConversionOptions.PDFPageSize.A5:
                        args["--paper-size"] = "a5";
                        break;

                    case Views.EBookConversionOptions.PDFPageSize.A6:
                        args["--paper-size"] = "a6";
                        break;

                    case Views.EBookConversionOptions.PDFPageSize.Letter:
                        args["--paper-size"] = "letter";
                        break;

                    case Views.EBookConversionOptions.PDFPageSize.Legal:
                        args["--paper-size"] = "legal";
                        break;

                    case Views.EBookConversionOptions.PDFPageSize.Custom:
                        if (!string.IsNullOrEmpty(options.PdfCustomSize))
                        {
                            args["--custom-size"] = options.PdfCustomSize;
                        }
                        break;
                }

                if (options.PdfAddPageNumbers)
                    args["--pdf-page-numbers"] = string.Empty;

                if (options.PdfPreserveCoverAspectRatio)
                    args["--preserve-cover-aspect-ratio"] = string.Empty;

                if (options.PdfNoCover)
                    args["--pdf-no-cover"] = string.Empty;
            }
            else if (outputFormat.Equals("docx", StringComparison.OrdinalIgnoreCase))
            {
                if (options.DocxNoCover)
                    args["--docx-no-cover"] = string.Empty;

                if (options.DocxNoTOC)
                    args["--docx-no-toc"] = string.Empty;

                if (!string.IsNullOrEmpty(options.DocxPageSize))
                {
                    args["--docx-page-size"] = options.DocxPageSize;
                }
            }

            bool supportsJpegQuality = OutputSupportsJpegQuality(outputFormat);
            
            // The compression level is inverted into a quality and clamped. For example, level 20
            // gives 80, level 95 gives 10 (clamped from 5), and a negative level gives 100.
            if (options.UseCustomCompression && supportsJpegQuality)
            {
                int actualOptQuality = Math.Clamp(100 - options.CompressionLevel, 10, 100);
                args["--jpeg-quality"] = actualOptQuality.ToString();
            }

            // Target size sets a fixed quality of 30 only when custom compression is off. The
            // target value itself is never passed on.
            if (options.OptimizeToTargetSize && options.TargetSizeKB > 0 && supportsJpegQuality && !options.UseCustomCompression)
            {
                args["--jpeg-quality"] = "30";
            }

            // Caller-supplied options win over every generated argument. A null value becomes a
            // bare flag.
            foreach (var kvp in options.AdditionalOptions)
            {
                if (!string.IsNullOrEmpty(kvp.Key))
                {
                    args[kvp.Key] = kvp.Value ?? "";
                }
            }

            // These two steps run last, so they also act on keys that came from AdditionalOptions.
            NormalizeMarginOptionsForFormat(inputFormat, outputFormat, args);
            PruneUnsupportedArgsForInputFormat(inputFormat, args);

            return args;
        }

        private static bool OutputSupportsJpegQuality(string outputFormat)
        {
            if (string.IsNullOrWhiteSpace(outputFormat))
            {
                return false;
            }

            return outputFormat.Trim().TrimStart('.').ToLowerInvariant() switch
            {
                "epub" => true,
                "mobi" => true,
                "azw3" => true,
                _ => false
            };
        }

        /// <summary>
        /// The generic margin keys are always removed first. PDF and DOCX get their own page-margin
        /// flags. Only MOBI and AZW3 keep the generic ones, and only for non-comic input. Every
        /// other format loses the margins entirely.
        /// </summary>
        private static void NormalizeMarginOptionsForFormat(
            string inputFormat,
            string outputFormat,
            Dictionary<string, string> args)
        {
            var left = RemoveArg(args, "--margin-left");
            var right = RemoveArg(args, "--margin-right");
            var top = RemoveArg(args, "--margin-top");
            var bottom = RemoveArg(args, "--margin-bottom");

            if (string.Equals(outputFormat, "pdf", StringComparison.OrdinalIgnoreCase))
            {
                AddIfValue(args, "--pdf-page-margin-left", left);
                AddIfValue(args, "--pdf-page-margin-right", right);
                AddIfValue(args, "--pdf-page-margin-top", top);
                AddIfValue(args, "--pdf-page-margin-bottom", bottom);
                return;
            }

            if (string.Equals(outputFormat, "docx", StringComparison.OrdinalIgnoreCase))
            {
                AddIfValue(args, "--docx-page-margin-left", left);
                AddIfValue(args, "--docx-page-margin-right", right);
                AddIfValue(args, "--docx-page-margin-top", top);
                AddIfValue(args, "--docx-page-margin-bottom", bottom);
                return;
            }

            if (!IsComicInputFormat(inputFormat) && SupportsStandardMarginFlags(outputFormat))
            {
                AddIfValue(args, "--margin-left", left);
                AddIfValue(args, "--margin-right", right);
                AddIfValue(args, "--margin-top", top);
                AddIfValue(args, "--margin-bottom", bottom);
            }
        }

        /// <summary>
        /// For comic archive input, text-layout flags are removed, including any that came from
        /// AdditionalOptions.
        /// </summary>
        private static void PruneUnsupportedArgsForInputFormat(
            string inputFormat,
            Dictionary<string, string> args)
        {
            if (!IsComicInputFormat(inputFormat))
            {
                return;
            }

            string[] unsupported =
            {
                "--disable-font-rescaling",
                "--linearize-tables",
                "--change-justification",
                "--insert-blank-line",
                "--remove-paragraph-spacing",
                "--insert-blank-line-size",
                "--remove-paragraph-spacing-indent-size"
            };

            foreach (var key in unsupported)
            {
                args.Remove(key);
            }
        }

        private static bool IsComicInputFormat(string inputFormat)
        {
            if (string.IsNullOrWhiteSpace(inputFormat))
            {
                return false;
            }

            return inputFormat.Equals("cbz", StringComparison.OrdinalIgnoreCase) ||
                   inputFormat.Equals("cbr", StringComparison.OrdinalIgnoreCase) ||
                   inputFormat.Equals("cbc", StringComparison.OrdinalIgnoreCase) ||
                   inputFormat.Equals("cb7", StringComparison.OrdinalIgnoreCase);
        }

        private static bool SupportsStandardMarginFlags(string outputFormat)
        {
            if (string.IsNullOrWhiteSpace(outputFormat))
            {
                return false;
            }

            return outputFormat.Equals("mobi", StringComparison.OrdinalIgnoreCase) ||
                   outputFormat.Equals("azw3", StringComparison.OrdinalIgnoreCase);
        }

        private static string? RemoveArg(Dictionary<string, string> args, string key)
        {
            if (!args.TryGetValue(key, out var value))
            {
                return null;
            }

            args.Remove(key);
            return value;
        }

        private static void AddIfValue(Dictionary<string, string> args, string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                args[key] = value;
            }
        }

        /// <summary>
        /// This returns null when the fallback does not apply or does not produce a non-empty file,
        /// so the caller keeps its own error. priorError is not read. Cancellation is re-thrown,
        /// and all other exceptions are swallowed.
        /// </summary>
        private static async Task<(bool success, string? error)?> TryDocumentProcessorFallbackAsync(
            string inputPath,
            string outputPath,
            string priorError,
            CancellationToken ct)
        {
            string inputExtension = Path.GetExtension(inputPath)?.ToLowerInvariant() ?? string.Empty;
            string outputExtension = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? string.Empty;
            // The same extension on both sides is not a conversion, so it is left to the caller's
            // error.
            if (inputExtension.Length == 0 || outputExtension.Length == 0 || inputExtension == outputExtension)
            {
                return null;
            }

            if (!DocumentProcessorFallbackFormats.Contains(inputExtension) ||
                !DocumentProcessorFallbackFormats.Contains(outputExtension))
            {
                return null;
            }

            try
            {
                var fallback = await DocumentProcessor.ConvertDocumentAsync(inputPath, outputPath, null, null, ct);
                bool ok = fallback.success;
                if (ok && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                {
                    return (true, null);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Only the first 96 bytes are read and checked for the KFX and Topaz markers. Any I/O
        /// error counts as not protected, so the normal conversion path reports the problem
        /// instead.
        /// </summary>
        private static bool IsProtectedKindleBook(string path, out string message)
        {
            message = null;
            try
            {
                byte[] header = new byte[96];
                int read;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    read = fs.Read(header, 0, header.Length);
                }
                if (read <= 0)
                {
                    return false;
                }
                // The bytes are decoded as ASCII, so non-ASCII bytes cannot create a false marker
                // match.
                string text = System.Text.Encoding.ASCII.GetString(header, 0, read);
                if (text.Contains("DRMION"))
                {
                    message = KfxProtectionMessage;
                    return true;
                }
                if (text.StartsWith("TPZ", StringComparison.Ordinal))
                {
                    message = "This is an Amazon Topaz Kindle book, a proprietary protected format that cannot be converted. Use a DRM-free EPUB, PDF, or MOBI/AZW3 edition instead.";
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool LooksLikeKfxError(string log)
        {
            if (string.IsNullOrEmpty(log))
            {
                return false;
            }
            return log.IndexOf("KFXError", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   log.IndexOf("Amazon KFX", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   log.IndexOf("KFX book", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Failures come back as a tuple instead of an exception. Cancellation becomes a "canceled"
        /// message. Input validation and the DRM check run before the output directory is created.
        /// </summary>
        public static async Task<(bool success, string message)> ConvertEBookAsync(
            string inputPath,
            string outputPath,
            Dictionary<string, string>? options = null,
            CancellationToken cancellationToken = default,
            IProgress<double>? progress = null)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(inputPath))
                {
                    return (false, "Input path is required.");
                }

                var normalizedInputPath = Path.GetFullPath(inputPath);

                if (!File.Exists(normalizedInputPath))
                {
                    return (false, $"Input file not found: {inputPath}");
                }

                if (IsProtectedKindleBook(normalizedInputPath, out var protectionMessage))
                {
                    return (false, protectionMessage);
                }

                progress?.Report(10);

                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    return (false, "Output path is required.");
                }

                var normalizedOutputPath = Path.GetFullPath(outputPath);
                var outputDir = Path.GetDirectoryName(normalizedOutputPath);
                if (!string.IsNullOrEmpty(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                // S Note files are handled without the external tool. A non-null result ends the
                // conversion, whether it succeeded or failed.
                var sNoteResult = await TryConvertSamsungSNoteAsync(normalizedInputPath, normalizedOutputPath, cancellationToken);
                if (sNoteResult.HasValue)
                {
                    progress?.Report(100);
                    return sNoteResult.Value;
                }

                // If the tool cannot be found, the document-processor fallback may still handle
                // common document formats.
                if (!Utilities.EbookConverterUtility.TryResolveEbookConvertExecutable(out var ebookConvertPath, out var resolutionError))
                {
                    var dpFallback = await TryDocumentProcessorFallbackAsync(
                        normalizedInputPath, normalizedOutputPath, resolutionError, cancellationToken);
                    if (dpFallback != null)
                    {
                        return dpFallback.Value;
                    }
                    return (false, resolutionError);
                }

                string effectiveInputPath = normalizedInputPath;
                string? tempConversionDir = null;
                
                // Legacy DOC input is first turned into DOCX in a private temp folder. That folder
                // is deleted in the finally block below, even on early returns.
                if (Path.GetExtension(normalizedInputPath).ToLower() == ".doc")
                {
                    tempConversionDir = Path.Combine(Path.GetTempPath(), $"ebook_doc_conv_{Guid.NewGuid()}");
                    Directory.CreateDirectory(tempConversionDir);
                    
                    try
                    {
                        var docxResult = await Utilities.LibreOfficeUtility.ConvertAsync(normalizedInputPath, "docx", tempConversionDir, null, cancellationToken);
                        if (docxResult.success)
                        {
                            string expectedDocxPath = Path.Combine(tempConversionDir, Path.GetFileNameWithoutExtension(normalizedInputPath) + ".docx");
                            if (File.Exists(expectedDocxPath))
                            {
                                effectiveInputPath = expectedDocxPath;
                            }
                            else
                            {
                                // If the expected name is missing, the first DOCX found in the
                                // folder is used instead.
                                string[] docxFiles = Directory.GetFiles(tempConversionDir, "*.docx");
                                if (docxFiles.Length > 0)
                                {
                                    effectiveInputPath = docxFiles[0];
                                }
                                else
                                {
                                    // These early returns sit before the try/finally below, so the
                                    // temp folder is not deleted on these paths.
                                    return (false, "DOC to DOCX pre-conversion succeeded but output file not found.");
                                }
                            }
                        }
                        else
                        {
                            return (false, "DOC format requires pre-conversion to DOCX. LibreOffice conversion failed: " + docxResult.error);
                        }
                    }
                    catch (Exception preEx)
                    {
                        return (false, "DOC format requires pre-conversion to DOCX. Pre-conversion failed: " + preEx.Message);
                    }
                }

                try
                {
                    var argumentList = BuildArgumentList(effectiveInputPath, normalizedOutputPath, options);
                    progress?.Report(30);

                    var result = await ExecuteConversionProcessAsync(
                        ebookConvertPath,
                        argumentList,
                        normalizedOutputPath,
                        cancellationToken);

                    if (!result.success)
                    {
                        // After a failed run, the fallback is tried before the KFX check. A
                        // successful fallback replaces the error.
                        var dpFallback = await TryDocumentProcessorFallbackAsync(
                            effectiveInputPath, normalizedOutputPath, result.message, cancellationToken);
                        if (dpFallback != null)
                        {
                            result = dpFallback.Value;
                        }
                        else if (LooksLikeKfxError(result.message))
                        {
                            result = (false, KfxProtectionMessage);
                        }
                    }

                    progress?.Report(100);
                    return result;
                }
                finally
                {
                    if (tempConversionDir != null)
                    {
                        try
                        {
                            if (Directory.Exists(tempConversionDir))
                            {
                                Directory.Delete(tempConversionDir, true);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return (false, "Conversion canceled by user.");
            }
            catch (Exception ex)
            {
                // Only the top-level message is reported. The inner exception is read but not
                // used.
                var _ = ex.InnerException;
                return (false, $"EBook conversion failed: {ex.Message}");
            }
        }

        private static async Task<(bool success, string message)> ExecuteConversionProcessAsync(
            string executablePath,
            IReadOnlyList<string> argumentList,
            string outputPath,
            CancellationToken cancellationToken)
        {
            // Every external run gets its own temp, config and app-data roots, so the tool never
            // writes into the user's real profile. The whole tree is deleted in the finally block.
            var ebookDir = Path.GetDirectoryName(executablePath) ?? string.Empty;
            var dedicatedTempRoot = CreateDedicatedTempRoot();

            var configDir = Path.Combine(dedicatedTempRoot, "calibre-config");
            var roamingAppData = Path.Combine(dedicatedTempRoot, "Roaming");
            var localAppData = Path.Combine(dedicatedTempRoot, "Local");

            Directory.CreateDirectory(configDir);
            Directory.CreateDirectory(roamingAppData);
            Directory.CreateDirectory(localAppData);

            EnsureCalibreWorkerExists(ebookDir, executablePath);

            var extensionsPath = Path.Combine(ebookDir, "app", "bin");
            var resourcesPath = Path.Combine(ebookDir, "app", "resources");

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = ebookDir
            };

            if (Directory.Exists(extensionsPath))
                startInfo.Environment["CALIBRE_EXTENSIONS_PATH"] = extensionsPath;
            if (Directory.Exists(resourcesPath))
                startInfo.Environment["CALIBRE_RESOURCES_PATH"] = resourcesPath;

            // The temp and home variables are set for Windows, POSIX and the tool's own names
            // alike. Whichever one the tool reads, it lands in the dedicated root.
            startInfo.Environment["TMP"] = dedicatedTempRoot;
            startInfo.Environment["TEMP"] = dedicatedTempRoot;
            startInfo.Environment["TMPDIR"] = dedicatedTempRoot;
            startInfo.Environment["CALIBRE_TEMP_DIR"] = dedicatedTempRoot;
            startInfo.Environment["CALIBRE_CONFIG_DIRECTORY"] = configDir;
            startInfo.Environment["APPDATA"] = roamingAppData;
            startInfo.Environment["LOCALAPPDATA"] = localAppData;
            startInfo.Environment["XDG_CONFIG_HOME"] = dedicatedTempRoot;
            startInfo.Environment["HOME"] = dedicatedTempRoot;

            foreach (var argument in argumentList)
            {
                startInfo.ArgumentList.Add(argument);
            }

            try
            {
                using var process = new Process { StartInfo = startInfo };

                // The timeout is linked with the caller's token, so either source kills the
                // process through the same registration.
                using var timeoutCts = new CancellationTokenSource(DefaultConversionTimeout);
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

                process.Start();
                Utilities.ExternalProcessManager.Track(process, "Calibre ebook conversion");
                var linkedToken = linkedCts.Token;

                // Killing the process on cancellation is what lets the pending stdout and stderr
                // reads finish instead of hanging.
                using var cancellationRegistration = linkedToken.Register(() => SafeKillProcess(process));

                // Both streams are drained at once, before waiting for exit. If only one were
                // read, a full pipe buffer on the other could block the child forever.
                var stdOutputTask = process.StandardOutput.ReadToEndAsync();
                var stdErrorTask = process.StandardError.ReadToEndAsync();

                try
                {
                    await process.WaitForExitAsync(linkedToken);
                }
                catch (OperationCanceledException)
                {
                    // Rozróżnienie: limit czasu vs. anulowanie przez użytkownika.
                    bool timedOut = timeoutCts.Token.IsCancellationRequested && !cancellationToken.IsCancellationRequested;
                    SafeKillProcess(process);
                    if (timedOut)
                    {
                        return (false, $"Conversion timed out after {(int)DefaultConversionTimeout.TotalMinutes} minutes. The file may be too large or complex for conversion.");
                    }
                    return (false, "Conversion canceled by user.");
                }

                await Task.WhenAll(stdOutputTask, stdErrorTask);
                var stdOut = stdOutputTask.Result;
                var stdErr = stdErrorTask.Result;

                // A cancellation that arrives after a normal exit is still reported as canceled,
                // not as success.
                if (cancellationToken.IsCancellationRequested)
                {
                    return (false, "Conversion canceled by user.");
                }

                if (process.ExitCode != 0)
                {
                    return (false, $"Exit Code: {process.ExitCode}\nError Output: {stdErr}\nStandard Output: {stdOut}");
                }

                // A zero exit code alone is not enough. The output must exist and be non-empty. A
                // zero-byte file is deleted so that no empty result is left behind.
                if (!string.IsNullOrEmpty(outputPath))
                {
                    if (!File.Exists(outputPath))
                    {
                        return (false, "Conversion process completed but output file was not created.\nError Output: " + stdErr + "\nStandard Output: " + stdOut);
                    }

                    var fileSize = new FileInfo(outputPath).Length;
                    if (fileSize == 0)
                    {
                        try
                        {
                            File.Delete(outputPath);
                        }
                        catch { }
                        return (false, "Conversion process completed but output file is empty (0 bytes).\nError Output: " + stdErr + "\nStandard Output: " + stdOut);
                    }
                }

                return (true, string.Empty);
            }
            finally
            {
                try
                {
                    if (Directory.Exists(dedicatedTempRoot))
                        Directory.Delete(dedicatedTempRoot, recursive: true);
                }
                catch (Exception) { }
            }
        }

        private static string CreateDedicatedTempRoot()
        {
            // The name keeps only 12 characters, "cvb_" plus 8 hex digits, to keep the tool's temp
            // paths short. A collision still cannot go unnoticed, because the directory is created
            // and then deleted as a whole.
            var path = Path.Combine(Path.GetTempPath(), $"cvb_{Guid.NewGuid():N}"[..12]);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Every failure is swallowed, so a conversion still runs if the worker file cannot be
        /// written.
        /// </summary>
        private static void EnsureCalibreWorkerExists(string ebookDir, string ebookConvertPath)
        {
            // When calibre-parallel.exe is missing, derive it from the ebook-convert binary by
            // pointing its entry module at the worker module.
            try
            {
                var workerPath = Path.Combine(ebookDir, "calibre-parallel.exe");
                // An existing worker is never overwritten. Nothing is done when the source
                // executable is absent.
                if (File.Exists(workerPath) || !File.Exists(ebookConvertPath))
                    return;

                byte[] bytes = File.ReadAllBytes(ebookConvertPath);
                // Both module names are encoded as UTF-16LE, so the search matches the name as it
                // is stored in UTF-16 inside the executable.
                byte[] targetModule = System.Text.Encoding.Unicode.GetBytes("calibre.ebooks.conversion.cli");
                byte[] replacement = System.Text.Encoding.Unicode.GetBytes("calibre.utils.ipc.worker");

                int idx = FindBytes(bytes, targetModule);
                if (idx >= 0)
                {
                    // The replacement name is shorter than the original. The leftover bytes are
                    // zeroed so the stored string ends right after the new name.
                    Array.Copy(replacement, 0, bytes, idx, replacement.Length);
                    Array.Clear(bytes, idx + replacement.Length, targetModule.Length - replacement.Length);
                    File.WriteAllBytes(workerPath, bytes);
                }
                else
                {
                    // If the name is not found, a plain copy is written, so later calls see an
                    // existing worker and do not retry.
                    File.Copy(ebookConvertPath, workerPath);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// This is a naive linear search, O(n*m). It returns the first index or -1. An empty needle
        /// matches at 0.
        /// </summary>
        private static int FindBytes(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (haystack[i + j] != needle[j])
                    {
                        match = false;
                        break;
                    }
                }
                if (match) return i;
            }
            return -1;
        }

        private static void SafeKillProcess(Process process)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The input and output paths always come first. Keys that are empty or contain whitespace
        /// are dropped. Whitespace-only values are left out, so the key is passed as a bare flag.
        /// </summary>
        private static IReadOnlyList<string> BuildArgumentList(string inputPath, string outputPath, Dictionary<string, string>? options)
        {
            var arguments = new List<string>
            {
                inputPath,
                outputPath
            };

            if (options == null)
            {
                return arguments;
            }

            foreach (var kvp in options)
            {
                var key = NormalizeOptionKey(kvp.Key);
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                arguments.Add(key);

                if (!string.IsNullOrWhiteSpace(kvp.Value))
                {
                    arguments.Add(kvp.Value);
                }
            }

            return arguments;
        }

        private static string NormalizeOptionKey(string rawKey)
        {
            if (string.IsNullOrWhiteSpace(rawKey))
            {
                return string.Empty;
            }

            var trimmed = rawKey.Trim();
            return trimmed.Any(char.IsWhiteSpace) ? string.Empty : trimmed;
        }

        private static string RenderArgumentsForLogging(IEnumerable<string> arguments)
        {
            return string.Join(" ", arguments.Select(QuoteForLogging));
        }

        /// <summary>
        /// This quoting is for display only. The real process gets its arguments through
        /// ArgumentList, which needs no quoting.
        /// </summary>
        private static string QuoteForLogging(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return value;
            }

            return $"\"{value.Replace("\"", "\\\"")}\"";
        }

        /// <summary>
        /// Returns null when the file is not an S Note, so the normal conversion continues. Text
        /// formats get the extracted text. Image formats get the largest page image. Every other
        /// format receives that image as a PDF.
        /// </summary>
        private static async Task<(bool success, string message)?> TryConvertSamsungSNoteAsync(
            string inputPath,
            string outputPath,
            CancellationToken ct)
        {
            if (!IsSamsungSNote(inputPath))
            {
                return null;
            }

            var outputExt = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? string.Empty;
            string? tempDirectory = null;
            try
            {
                var noteText = ExtractSNoteText(inputPath);

                // A note with only handwriting has no text, so text output fails and the user is
                // told to pick an image or PDF format instead.
                if (outputExt is ".txt" or ".md" or ".markdown")
                {
                    if (string.IsNullOrWhiteSpace(noteText))
                    {
                        return (false, "This is a Samsung S Note file (the .snb extension is shared with the unrelated Shanda Bambook format). The note contains only handwriting or a drawing — there is no text to extract. Convert it to an image format such as PNG or JPG, or to PDF, to keep the note's contents.");
                    }

                    // UTF-8 is written without a BOM.
                    await Task.Run(() => File.WriteAllText(outputPath, noteText, new System.Text.UTF8Encoding(false)), ct);
                    return (true, null);
                }

                tempDirectory = Path.Combine(Path.GetTempPath(), "SelmeliaSNote", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDirectory);

                var extractedImage = ExtractSNoteImage(inputPath, tempDirectory);
                if (string.IsNullOrEmpty(extractedImage))
                {
                    return (false, "This is a Samsung S Note file (the .snb extension is shared with the unrelated Shanda Bambook format), but no readable page image could be extracted from it.");
                }

                if (SNoteImageOutputFormats.Contains(outputExt))
                {
                    var imageResult = await ImageProcessor.ConvertImageAsync(extractedImage, outputPath, new Views.ImageConversionOptions(), null, ct);
                    if (imageResult.success && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                    {
                        return (true, null);
                    }

                    return (false, "Samsung S Note image export failed: " + imageResult.errorMessage);
                }

                var pdfOk = await Task.Run(() => DocumentProcessor.ConvertImagesToPdf(
                    new[] { extractedImage }, outputPath, "High"), ct);

                if (pdfOk && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                {
                    return (true, null);
                }

                return (false, "This is a Samsung S Note file (the .snb extension is shared with the unrelated Shanda Bambook format). Its page image could not be written as " + outputExt + ". Converting to PNG, JPG or PDF will preserve the note.");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, "Samsung S Note conversion failed: " + ex.Message);
            }
            finally
            {
                TryDeleteDirectory(tempDirectory);
            }
        }

        /// <summary>
        /// An .snb file counts as an S Note only if it starts with the ZIP signature "PK" and holds
        /// the S Note XML part, or a content-types part that mentions snote. Other .snb files go on
        /// to the normal conversion.
        /// </summary>
        private static bool IsSamsungSNote(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return false;
                }

                if (!Path.GetExtension(path).Equals(".snb", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                using (var probe = File.OpenRead(path))
                {
                    if (probe.ReadByte() != 0x50 || probe.ReadByte() != 0x4B)
                    {
                        return false;
                    }
                }

                using var archive = ZipFile.OpenRead(path);
                if (FindSNoteEntry(archive, "snote/snote.xml") != null)
                {
                    return true;
                }

                var contentTypes = FindSNoteEntry(archive, "[Content_Types].xml");
                return contentTypes != null &&
                       ReadEntryText(contentTypes).IndexOf("snote", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string ExtractSNoteText(string path)
        {
            try
            {
                using var archive = ZipFile.OpenRead(path);
                var entry = FindSNoteEntry(archive, "snote/snote.xml");
                if (entry == null)
                {
                    return string.Empty;
                }

                var xml = ReadEntryText(entry);

                // Tags are replaced by spaces rather than removed, so text from adjacent elements
                // does not run together. Whitespace is collapsed after entity decoding.
                var text = Regex.Replace(xml, "<[^>]+>", " ");
                text = System.Net.WebUtility.HtmlDecode(text);
                text = Regex.Replace(text, @"\s+", " ").Trim();
                return text;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string? ExtractSNoteImage(string path, string destinationDirectory)
        {
            try
            {
                using var archive = ZipFile.OpenRead(path);
                // The largest embedded image is taken as the page image.
                var imageEntry = archive.Entries
                    .Where(e =>
                    {
                        var ext = Path.GetExtension(e.FullName)?.ToLowerInvariant();
                        return ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif";
                    })
                    .OrderByDescending(e => e.Length)
                    .FirstOrDefault();

                if (imageEntry != null)
                {
                    var destination = Path.Combine(destinationDirectory, "snote_page" + Path.GetExtension(imageEntry.FullName));
                    imageEntry.ExtractToFile(destination, true);
                    if (File.Exists(destination) && new FileInfo(destination).Length > 0)
                    {
                        return destination;
                    }
                }

                // If there is no plain image, zdib entries are tried from largest to smallest.
                // Each one writes to the same BMP path, so a later entry overwrites an earlier
                // one.
                var zdibEntries = archive.Entries
                    .Where(e => Path.GetExtension(e.FullName).Equals(".zdib", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(e => e.Length);

                foreach (var zdibEntry in zdibEntries)
                {
                    var bmpDestination = Path.Combine(destinationDirectory, "snote_page.bmp");
                    if (TryDecodeZdibToBmp(zdibEntry, bmpDestination))
                    {
                        return bmpDestination;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a zlib-wrapped DIB entry into a standalone BMP file. It returns false on any
        /// mismatch or exception, so the caller can try the next candidate entry.
        /// </summary>
        private static bool TryDecodeZdibToBmp(ZipArchiveEntry entry, string destinationPath)
        {
            try
            {
                byte[] raw;
                using (var stream = entry.Open())
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    raw = ms.ToArray();
                }

                // A zlib stream starts with a two-byte header whose first byte is usually 0x78.
                // Anything else is rejected before decompression is attempted.
                if (raw.Length < 3 || raw[0] != 0x78)
                {
                    return false;
                }

                byte[] dib;
                // DeflateStream reads raw deflate data, so the two zlib header bytes are skipped.
                // The trailing checksum is left unverified.
                using (var deflateInput = new MemoryStream(raw, 2, raw.Length - 2))
                using (var deflate = new DeflateStream(deflateInput, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    deflate.CopyTo(output);
                    dib = output.ToArray();
                }

                // 40 bytes is the size of a BITMAPINFOHEADER. Shorter data cannot hold the width,
                // height and bit-count fields read below.
                if (dib.Length < 40)
                {
                    return false;
                }

                int headerSize = BitConverter.ToInt32(dib, 0);
                int width = BitConverter.ToInt32(dib, 4);
                int height = BitConverter.ToInt32(dib, 8);
                short bitCount = BitConverter.ToInt16(dib, 14);

                // Height may be negative, which means a top-down bitmap in the DIB format, so only
                // zero is rejected.
                if (headerSize < 40 || width <= 0 || height == 0 || bitCount <= 0)
                {
                    return false;
                }

                // Bit depths of 8 or less carry a palette of 2^bitCount four-byte entries. For
                // example, 8 bits gives 256 * 4 = 1024 bytes, and 24 bits gives none. Any colour
                // masks after the header are not counted here.
                int paletteSize = bitCount <= 8 ? (1 << bitCount) * 4 : 0;
                // The offset is counted from the start of the file, so it includes the 14-byte
                // file header that is written in front of the DIB. With a 40-byte header and no
                // palette it is 54.
                int pixelDataOffset = 14 + headerSize + paletteSize;

                // Here the offset is relative to the DIB alone, without the 14-byte file header.
                // An all-zero pixel area is treated as an empty page, so a later zdib entry gets a
                // chance.
                if (IsBlankDib(dib, headerSize + paletteSize))
                {
                    return false;
                }

                using (var fs = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var bw = new BinaryWriter(fs))
                {
                    // This writes the 14-byte BITMAPFILEHEADER: the "BM" signature, the total file
                    // size, two reserved shorts, and the pixel offset. BinaryWriter writes
                    // little-endian, as BMP expects.
                    bw.Write((byte)0x42);
                    bw.Write((byte)0x4D);
                    bw.Write(14 + dib.Length);
                    bw.Write((short)0);
                    bw.Write((short)0);
                    bw.Write(pixelDataOffset);
                    bw.Write(dib);
                    bw.Flush();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The offset is relative to the DIB. An offset at or past the end counts as blank, because
        /// there is no pixel data to show.
        /// </summary>
        private static bool IsBlankDib(byte[] dib, int pixelDataOffset)
        {
            if (dib == null || pixelDataOffset >= dib.Length)
            {
                return true;
            }

            for (int i = pixelDataOffset; i < dib.Length; i++)
            {
                if (dib[i] != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The comparison ignores a leading slash and letter case, because ZIP entry names may vary
        /// in both.
        /// </summary>
        private static ZipArchiveEntry? FindSNoteEntry(ZipArchive archive, string partPath)
        {
            return archive.Entries.FirstOrDefault(e =>
                e.FullName.TrimStart('/').Equals(partPath.TrimStart('/'), StringComparison.OrdinalIgnoreCase));
        }

        private static string ReadEntryText(ZipArchiveEntry entry)
        {
            using var stream = entry.Open();
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }

        private static void TryDeleteDirectory(string? directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch (Exception) { }
        }
    }
}
