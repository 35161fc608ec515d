/*
 * Checks whether each converted document is usable and runs two media recovery paths: WebP input
 * bound for a video container, and audio output from a source that has video but no audio. Every
 * validator catches its own exceptions and returns false, so a corrupt or unreadable output only
 * fails the current attempt. The content-aware validators ask InputHadContentForValidation first,
 * so an empty or missing input only needs a valid structure. The recovery methods return a short
 * strategy label on success or null on failure, write each step to the shared log, delete partial
 * output before giving up, and rethrow cancellation. Both media paths run the bundled FFmpeg
 * through FileRepairProcessor.RunProcessAsync after ToolExtractionService has extracted it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Selmelia.Utilities;
using Selmelia.Views;
using ImageMagick;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Selmelia.Modules
{
    /// <summary>
    /// Shared non-image conversion fallback orchestration.
    ///
    /// Validation policy (returning <c>false</c> from a Validate* helper causes
    /// the orchestrated converter to fail over to its next retry strategy):
    ///   - PDF       : document opens and NumberOfPages > 0.
    ///   - Word      : DOCX opens and, when input had content, the output
    ///                 body contains non-whitespace text, a drawing, or a
    ///                 table. DOC outputs use a legacy signature check.
    ///   - Datasheet : workbook opens, has at least one sheet, and when the
    ///                 input had content, at least one worksheet has readable
    ///                 text.
    ///   - Slideshow : presentation opens, has at least one slide id, and when
    ///                 input had content, at least one slide has readable
    ///                 text.
    ///   - eBook     : EPUB container holds the EPUB mimetype marker and a
    ///                 META-INF/container.xml.
    ///   - Text-like : output is non-empty and contains at least one non-
    ///                 whitespace character.
    /// </summary>
    public static partial class ConversionRetryOrchestrator
    {
        #region Output validators

        /// <summary>
        /// Passes only when PdfPig can parse the file and reports at least one page, so a zero-page
        /// but well-formed PDF is rejected.
        /// </summary>
        private static bool ValidatePdfOutput(string path)
        {
            try
            {
                using (var doc = UglyToad.PdfPig.PdfDocument.Open(path))
                {
                    return doc.NumberOfPages > 0;
                }
            }
            catch
            {
                // Any parse or I/O failure, including a missing file, counts as an invalid output
                // rather than an error.
                return false;
            }
        }

        /// <summary>
        /// Checks a DOCX package. With no inputPath, or an empty or missing input, a body element
        /// alone is enough. Otherwise the body must hold visible content.
        /// </summary>
        private static bool ValidateWordOutput(string path, string inputPath = null)
        {
            try
            {
                // The package is opened read-only, so validation never changes the output it
                // inspects.
                using (var doc = WordprocessingDocument.Open(path, isEditable: false))
                {
                    var body = doc.MainDocumentPart?.Document?.Body;
                    if (body == null) return false;
                    // The structural check above runs first, so a package without a body fails
                    // even when the input was empty.
                    if (!InputHadContentForValidation(inputPath)) return true;

                    // Any one of the three passes: a text run with at least one non-whitespace
                    // character, an embedded drawing, or a table. A document that holds only blank
                    // paragraphs fails.
                    bool hasText = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>()
                        .Any(t => !string.IsNullOrWhiteSpace(t.Text));
                    bool hasDrawing = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Drawing>().Any();
                    bool hasTable = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Table>().Any();
                    return hasText || hasDrawing || hasTable;
                }
            }
            catch
            {
                // Damaged packages throw from Open or from part loading and end up here as a
                // failed validation.
                return false;
            }
        }

        /// <summary>
        /// Legacy .doc output validator. True OLE binaries with a
        /// content-bearing body pass; near-empty OLE binaries are flagged so
        /// the fallback chain can move on. Non-OLE blobs are accepted only
        /// when they look like a structured text document.
        ///
        /// If the input had content (detected via
        /// <see cref="InputHadContentForValidation"/>), the output must
        /// contain an embedded image or a modest amount of recoverable text —
        /// otherwise the output is considered a semantic failure and the
        /// orchestrator continues with the next retry strategy.
        /// </summary>
        private static bool ValidateLegacyDocOutput(string path, string inputPath = null)
        {
            try
            {
                var fi = new FileInfo(path);
                // A missing or zero-length file fails before the whole file is read.
                if (!fi.Exists || fi.Length == 0) return false;

                // The whole file is loaded into memory, because the image and text scans below
                // walk every byte.
                byte[] blob = File.ReadAllBytes(path);

                // A genuine OLE/CFB Word document begins with the compound
                // file magic 0xD0 0xCF 0x11 0xE0 0xA1 0xB1 0x1A 0xE1.
                if (blob.Length >= 8 &&
                    blob[0] == 0xD0 && blob[1] == 0xCF && blob[2] == 0x11 && blob[3] == 0xE0 &&
                    blob[4] == 0xA1 && blob[5] == 0xB1 && blob[6] == 0x1A && blob[7] == 0xE1)
                {
                    // The checks run from cheapest to most costly: an empty input accepts any OLE
                    // file, then an image signature accepts, and only then is the text scan run.
                    if (!InputHadContentForValidation(inputPath)) return true;
                    if (ContainsEmbeddedImageSignature(blob)) return true;
                    // The file needs a single readable run with at least 40 letters. For example,
                    // a best run of 39 letters is rejected and one of 40 passes.
                    int runLength = ExtractLegacyDocTextLength(blob);
                    return runLength >= 40;
                }

                // Non-OLE blobs pass only when they carry recognizable
                // structured text content.
                if (LooksLikeNonOleDocWithContent(blob)) return true;
                // An OLE-looking header with a bad signature byte, or a small or unmarked blob,
                // ends here. The input-content check is not consulted on this non-OLE path.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the blob starts like an RTF, HTML or XML
        /// document (or contains an HTML body) and is larger than 512 bytes,
        /// so small malformed stubs are still rejected.
        /// </summary>
        private static bool LooksLikeNonOleDocWithContent(byte[] bytes)
        {
            try
            {
                // At most the first 8192 bytes are decoded, so a "<body" tag that appears later in
                // a large file is not seen.
                int sampleLen = Math.Min(bytes.Length, 8192);
                string head = Encoding.UTF8.GetString(bytes, 0, sampleLen).TrimStart();

                // The first three markers must start the text after leading whitespace is trimmed.
                // "<body" may appear anywhere in the sample.
                bool hasMarker =
                    head.StartsWith("{\\rtf", StringComparison.OrdinalIgnoreCase) ||
                    head.StartsWith("<html", StringComparison.OrdinalIgnoreCase) ||
                    head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ||
                    head.IndexOf("<body", StringComparison.OrdinalIgnoreCase) >= 0;

                // The size rule uses the full blob length, not the sample length. A 400-byte RTF
                // fails, and a 600-byte RTF whose head starts with "{\rtf" passes.
                return hasMarker && bytes.Length > 512;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true if the blob contains any recognizable embedded
        /// image magic bytes (JPEG, PNG, GIF) that Word would treat as
        /// meaningful content even without recoverable text runs.
        /// </summary>
        private static bool ContainsEmbeddedImageSignature(byte[] bytes)
        {
            // An offset is tested only when at least eight more bytes follow it, so every index up
            // to i + 7 stays in range. A signature in the final eight bytes is never matched.
            for (int i = 0; i + 8 < bytes.Length; i++)
            {
                // JPEG SOI marker followed by a legal APP0/EXIF/COM segment
                if (bytes[i] == 0xFF && bytes[i + 1] == 0xD8 && bytes[i + 2] == 0xFF)
                {
                    // After the JPEG start bytes FF D8 FF, the fourth byte must be one of the five
                    // listed values. Other values do not count as an image here.
                    byte segment = bytes[i + 3];
                    if (segment == 0xE0 || segment == 0xE1 || segment == 0xE2 ||
                        segment == 0xEE || segment == 0xDB) return true;
                }
                // PNG signature header
                if (bytes[i] == 0x89 && bytes[i + 1] == 0x50 && bytes[i + 2] == 0x4E &&
                    bytes[i + 3] == 0x47 && bytes[i + 4] == 0x0D && bytes[i + 5] == 0x0A &&
                    bytes[i + 6] == 0x1A && bytes[i + 7] == 0x0A) return true;
                // GIF89a / GIF87a
                if (bytes[i] == 0x47 && bytes[i + 1] == 0x49 && bytes[i + 2] == 0x46 &&
                    bytes[i + 3] == 0x38 &&
                    (bytes[i + 4] == 0x37 || bytes[i + 4] == 0x39) &&
                    bytes[i + 5] == 0x61) return true;
            }
            // Returning false does not reject the file by itself. The caller then falls back to
            // the text-length scan.
            return false;
        }

        /// <summary>
        /// Scans a raw byte blob (e.g. a .doc OLE file treated as bytes) for
        /// recoverable content runs and counts the letters of the most
        /// letter-rich run, skipping runs that hold structural keywords.
        /// Used as a weak-but-fast proxy for "the document has real text in
        /// it".
        /// </summary>
        private static int ExtractLegacyDocTextLength(byte[] bytes)
        {
            // A run that contains any of these strings, compared case-insensitively, is skipped as
            // structure or styling text instead of counting as document text.
            string[] keywords = {
                "Root Entry", "WordDocument", "SummaryInformation", "DocumentSummaryInformation",
                "CompObj", "ObjectPool", "Data", "1Table", "0Table", "MsoDataStore",
                "Microsoft", "MSWordDoc", "Word.Document", "Normal.dotm", "Caolan",
                "Times New Roman", "Arial", "Calibri", "Cambria", "Liberation",
                "Heading", "Body Text", "caption", "List",
                "Default Paragraph Font", "Table Normal", "No List"
            };

            int best = 0;
            foreach (string candidate in EnumerateReadableRuns(bytes))
            {
                // This guard runs before the keyword scan, so runs of three or fewer characters
                // are never searched.
                if (candidate.Length < 4) continue;
                if (keywords.Any(k => candidate.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                // Only letters count, so digits, punctuation and spaces lower the score. For
                // "Hello, world 12" the length is 15 and the letter count is 10.
                int letterRun = candidate.Count(char.IsLetter);
                if (letterRun < 4) continue;
                // At least half of a run must be letters. "Hello, world 12" has 10 × 2 = 20, which
                // is not less than 15, so it is kept. "x1#2$3%4yzab" has 5 letters and 10 is less
                // than 12, so it is dropped.
                if (letterRun * 2 < candidate.Length) continue; // sparse letters → binary junk
                if (letterRun > best) best = letterRun;
            }
            // Returns the highest letter count found in any single run, not a sum across runs. It
            // returns 0 when no run qualifies.
            return best;
        }

        /// <summary>
        /// Yields ASCII and UTF-16-LE readable byte runs from a binary blob.
        /// </summary>
        private static IEnumerable<string> EnumerateReadableRuns(byte[] bytes)
        {
            // ASCII runs, 4+ printable chars
            var sb = new StringBuilder();
            // In the first pass a run is a stretch of printable ASCII bytes from 0x20 to 0x7E. Any
            // other byte ends the run, and only runs of four or more characters are yielded.
            foreach (byte b in bytes)
            {
                if (b >= 0x20 && b < 0x7F) sb.Append((char)b);
                else
                {
                    if (sb.Length >= 4) yield return sb.ToString();
                    sb.Clear();
                }
            }
            // Without this final check, a run that reaches the very end of the blob would be lost.
            if (sb.Length >= 4) yield return sb.ToString();

            // UTF-16LE runs where every other byte is 0x00 and the even byte is a printable ASCII
            sb.Clear();
            // In the second pass, UTF-16LE text is read in byte pairs from offset 0: a printable
            // low byte followed by a zero byte. The bytes 'T',0,'e',0,'s',0,'t',0 yield "Test". In
            // the ASCII pass that text was broken up by its zero bytes.
            int i = 0;
            while (i + 1 < bytes.Length)
            {
                if (bytes[i + 1] == 0x00 && bytes[i] >= 0x20 && bytes[i] < 0x7F)
                    sb.Append((char)bytes[i]);
                else
                {
                    if (sb.Length >= 4) yield return sb.ToString();
                    sb.Clear();
                }
                // Stepping by two keeps pairs aligned to even offsets, so UTF-16 text that starts
                // at an odd offset is not recognized. A trailing odd byte is ignored.
                i += 2;
            }
            if (sb.Length >= 4) yield return sb.ToString();
        }

        /// <summary>
        /// Datasheet output validator. Verifies the OOXML workbook part
        /// layout, worksheet enumeration, and — when input content was
        /// plausibly present — that at least one worksheet has readable
        /// cell text.
        /// </summary>
        private static bool ValidateSpreadsheetOutput(string path, string inputPath = null)
        {
            try
            {
                // The package is opened read-only. Open throws on a non-OOXML or damaged file, and
                // that throw becomes a false result.
                using (var doc = SpreadsheetDocument.Open(path, isEditable: false))
                {
                    var workbookPart = doc.WorkbookPart;
                    var sheets = workbookPart?.Workbook?.Sheets?.Elements<Sheet>().ToList();
                    // A workbook with no Sheet entries fails even when the input was empty.
                    if (workbookPart == null || sheets == null || sheets.Count == 0) return false;
                    if (!InputHadContentForValidation(inputPath)) return true;

                    // Scans the worksheet parts themselves, not the Sheet list above, and stops at
                    // the first part that WorksheetHasReadableText accepts.
                    return workbookPart.WorksheetParts.Any(wsPart => WorksheetHasReadableText(wsPart));
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Slideshow output validator. Opens the OOXML package, checks
        /// that the presentation part exposes at least one slide id, and —
        /// when input content appeared plausible — that at least one slide
        /// part has readable content. The lighter-weight "slide id count > 0"
        /// check is kept for the no-input / unknown-content case.
        /// </summary>
        private static bool ValidatePresentationOutput(string path, string inputPath = null)
        {
            try
            {
                // Same read-only open as the other OOXML validators. A throw means failure.
                using (var doc = PresentationDocument.Open(path, isEditable: false))
                {
                    var presentation = doc.PresentationPart?.Presentation;
                    var slideIds = presentation?.SlideIdList?.Elements<SlideId>();
                    // The slide id list must exist and hold at least one SlideId. This is the only
                    // requirement when the input had no detectable content.
                    if (presentation == null || slideIds == null || !slideIds.Any()) return false;
                    if (!InputHadContentForValidation(inputPath)) return true;

                    // Loops over the slide parts of the package, not the id list, and passes at
                    // the first one SlidePartHasReadableText accepts.
                    return doc.PresentationPart.SlideParts.Any(slidePart => SlidePartHasReadableText(slidePart));
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For OpenDocument archives this requires two file entries named "mimetype" and
        /// "content.xml" at the archive root. Unlike the EPUB check, it does not read the mimetype
        /// value.
        /// </summary>
        private static bool ValidateOpenDocumentOutput(string path)
        {
            try
            {
                using (var archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(path))
                {
                    bool hasMimeType = false;
                    bool hasContentXml = false;

                    foreach (var entry in archive.Entries.Where(entry => !entry.IsDirectory))
                    {
                        // Backslash separators are turned into forward slashes and names are
                        // compared case-insensitively. An entry with a null key matches neither
                        // name.
                        string entryKey = entry.Key?.Replace('\\', '/');
                        if (string.Equals(entryKey, "mimetype", StringComparison.OrdinalIgnoreCase))
                            hasMimeType = true;
                        else if (string.Equals(entryKey, "content.xml", StringComparison.OrdinalIgnoreCase))
                            hasContentXml = true;

                        // Returns as soon as both entries have been seen, so large archives are
                        // not walked to the end.
                        if (hasMimeType && hasContentXml)
                            return true;
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Heuristic: true if the input file can plausibly be expected to
        /// contain content. Missing or empty inputs relax the requirement to
        /// "valid structure" so genuinely empty workbooks/slides still
        /// validate.
        /// </summary>
        private static bool InputHadContentForValidation(string inputPath)
        {
            try
            {
                // A blank path, or a path that does not exist, counts as "no content". Validators
                // then accept any structurally valid output.
                if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath)) return false;
                var info = new FileInfo(inputPath);
                return info.Length > 0;
            }
            catch
            {
                // If the input cannot be inspected, it is assumed to have had content, so
                // validators keep the stricter content rule.
                return true;
            }
        }

        /// <summary>
        /// Passes when the archive holds a file "META-INF/container.xml" and a "mimetype" entry
        /// whose trimmed ASCII text equals "application/epub+zip", in either order.
        /// </summary>
        private static bool ValidateEpubOutput(string path)
        {
            try
            {
                using (var archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(path))
                {
                    bool hasMimeType = false;
                    bool hasContainerXml = false;

                    foreach (var entry in archive.Entries.Where(entry => !entry.IsDirectory))
                    {
                        string entryKey = entry.Key?.Replace('\\', '/');
                        if (string.Equals(entryKey, "mimetype", StringComparison.OrdinalIgnoreCase))
                        {
                            // The reader owns the entry stream (leaveOpen is false), so disposing
                            // the reader closes the stream before the loop moves on.
                            using (var stream = new StreamReader(entry.OpenEntryStream(), Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: false))
                            {
                                string mimeType = stream.ReadToEnd().Trim();
                                // Case-insensitive after trimming, so a trailing newline or a
                                // different letter case still matches.
                                hasMimeType = string.Equals(mimeType, "application/epub+zip", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                        else if (string.Equals(entryKey, "META-INF/container.xml", StringComparison.OrdinalIgnoreCase))
                        {
                            hasContainerXml = true;
                        }

                        // Stops scanning once both markers are seen. Without a match, the loop
                        // ends and the method returns false.
                        if (hasMimeType && hasContainerXml)
                            return true;
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads only the first 256 characters after any byte-order mark. A file whose first 256
        /// characters are all whitespace fails even if text comes later.
        /// </summary>
        private static bool ValidateTextLikeOutput(string path)
        {
            try
            {
                using (var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                {
                    char[] buffer = new char[256];
                    int read = reader.Read(buffer, 0, buffer.Length);
                    // An empty file returns 0 characters and is rejected here.
                    if (read <= 0) return false;
                    string sample = new string(buffer, 0, read);
                    return sample.Any(ch => !char.IsWhiteSpace(ch));
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false for the listed plain-text, markup, subtitle and geodata extensions, and
        /// true for every other extension.
        /// </summary>
        private static bool ShouldApplyRelativeSizeHeuristic(string ext)
        {
            // The switch compares exact, case-sensitive values, so the extension must be lowercase
            // and include the leading dot. ".TXT" falls to the default and returns true.
            switch (ext)
            {
                case ".txt":
                case ".tcx":
                case ".csv":
                case ".tsv":
                case ".xml":
                case ".yml":
                case ".htm":
                case ".rtf":
                case ".vtt":
                case ".srt":
                case ".ssa":
                case ".sub":
                case ".ass":
                case ".kml":
                case ".gpx":
                case ".md":
                case ".json":
                case ".yaml":
                case ".html":
                case ".geojson":
                    return false;
                default:
                    return true;
            }
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Deletes an output file left by a failed attempt and ignores every delete error, so
        /// cleanup never replaces the original failure.
        /// </summary>
        private static void CleanupPartialOutput(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Same best-effort delete as CleanupPartialOutput, but it also accepts a null or empty
        /// path. The finally blocks below pass temp paths that may never have been assigned.
        /// </summary>
        private static void CleanupTempFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Maps a video codec label to the one to try next, and returns null when none is known.
        /// </summary>
        private static string GetAlternateVideoCodec(string originalCodec)
        {
            if (string.IsNullOrEmpty(originalCodec)) return null;
            
            // Lowercasing and trimming make "HEVC " match "hevc", which maps to "H.264".
            string norm = originalCodec.ToLowerInvariant().Trim();
            
            // Both H.265 and AV1 fall back to H.264, and H.264 falls back to MPEG-4. A codec
            // without an entry returns null, so a caller gets no alternative.
            switch (norm)
            {
                case "h.265":
                case "hevc":
                case "h265":
                    return "H.264";
                case "vp9":
                    return "VP8";
                case "av1":
                    return "H.264";
                case "h.264":
                case "h264":
                    return "MPEG-4";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Recovers a WebP input bound for a video container by decoding its frames with
        /// Magick.NET. It tries an animated GIF bridge first and a looped still frame second.
        /// Returns the label of the strategy that worked, or null.
        /// </summary>
        private static async Task<string> TryRecoverWebpVideoInputAsync(string inputPath, string outputPath, VideoConversionOptions options, StringBuilder log, System.IProgress<double> progress, System.Threading.CancellationToken ct)
        {
            string inputExt = Path.GetExtension(inputPath)?.ToLowerInvariant() ?? string.Empty;
            string outputExt = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? string.Empty;

            // The extension checks use lowercased values, so ".WEBP" input qualifies. Any other
            // input or output pairing returns null before any decode work.
            if (inputExt != ".webp" || !IsVideoContainerExtension(outputExt))
            {
                return null;
            }

            // These temp paths start as null so the finally block can pass them all to
            // CleanupTempFile, whichever step was reached.
            string tempGif = null;
            string tempPng = null;
            string tempStillVideo = null;

            try
            {
                log.AppendLine("WebP recovery: attempting Magick.NET staged decode for video conversion.");

                using (var frames = new MagickImageCollection())
                {
                    // Reads every frame of the WebP. A file that decodes to no frames ends the
                    // recovery.
                    frames.Read(inputPath);
                    if (frames.Count == 0)
                    {
                        log.AppendLine("WebP recovery: Magick.NET could not decode any recoverable frames.");
                        return null;
                    }

                    // The options are cloned so the caller's object is not changed. The fixed
                    // codec, pixel format, CRF and audio settings are applied after
                    // SimplifyVideoOptions, so these values win.
                    var recoveryOptions = CloneVideoOptions(options);
                    SimplifyVideoOptions(recoveryOptions);
                    recoveryOptions.VideoCodec = "H.264";
                    recoveryOptions.AudioCodec = "AAC";
                    recoveryOptions.PixelFormat = "yuv420p";
                    recoveryOptions.CRF = 23;
                    recoveryOptions.AudioChannels = 2;
                    recoveryOptions.AudioSampleRate = 44100;

                    // The animated bridge is tried only for multi-frame input. A single-frame WebP
                    // goes straight to the still-video path.
                    if (frames.Count > 1)
                    {
                        tempGif = Path.Combine(Path.GetTempPath(), $"selmelia_webp_recovery_{Guid.NewGuid():N}.gif");
                        foreach (var frame in frames)
                        {
                            frame.Format = MagickFormat.Gif;
                        }

                        // Every frame is set to GIF format first, so the collection is written as
                        // one animated GIF that VideoProcessor can take as input.
                        frames.Write(tempGif);
                        if (File.Exists(tempGif) && new FileInfo(tempGif).Length > 0)
                        {
                            // A conversion that reports success must also pass
                            // OutputIsValidForVideoAsync before its label is returned.
                            bool animatedBridgeSucceeded = await VideoProcessor.ConvertAsync(tempGif, outputPath, recoveryOptions, ct, progress);
                            if (animatedBridgeSucceeded)
                            {
                                animatedBridgeSucceeded = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                            }

                            if (animatedBridgeSucceeded)
                            {
                                return "webp-magick-animated-bridge";
                            }

                            log.AppendLine("WebP recovery: animated intermediate did not yield a valid video output.");
                            // The rejected output is deleted before the still-frame attempt writes
                            // to the same path.
                            CleanupPartialOutput(outputPath);
                        }
                        else
                        {
                            log.AppendLine("WebP recovery: Magick.NET could not write an animated GIF intermediate.");
                        }
                    }

                    // Despite the variable name, this picks the frame with the largest pixel area.
                    // The product is cast to long so it cannot overflow int. Frames of equal area
                    // keep their original order.
                    var firstFrame = frames.OfType<IMagickImage<byte>>()
                        .OrderByDescending(frame => (long)frame.Width * frame.Height)
                        .First();

                    // A clone is encoded so the collection's own frame is not changed to PNG.
                    using (var preferredFrame = firstFrame.Clone())
                    {
                        tempPng = Path.Combine(Path.GetTempPath(), $"selmelia_webp_frame_{Guid.NewGuid():N}.png");
                        // The frame is written as 32-bit PNG, which keeps the alpha channel for
                        // the FFmpeg staging step.
                        preferredFrame.Format = MagickFormat.Png32;
                        preferredFrame.Write(tempPng);

                        if (!File.Exists(tempPng) || new FileInfo(tempPng).Length == 0)
                        {
                            log.AppendLine("WebP recovery: failed to emit a usable PNG frame for still-video salvage.");
                            return null;
                        }

                        tempStillVideo = Path.Combine(Path.GetTempPath(), $"selmelia_webp_still_{Guid.NewGuid():N}.mp4");
                        // Any failure here is logged inside CreateLoopedStillVideoAsync, so this
                        // method only returns null.
                        if (!await CreateLoopedStillVideoAsync(tempPng, tempStillVideo, log, ct))
                        {
                            return null;
                        }

                        // The staged clip is already MP4, so for MP4 output it is moved into place
                        // without a second encode.
                        if (string.Equals(outputExt, ".mp4", StringComparison.OrdinalIgnoreCase))
                        {
                            File.Move(tempStillVideo, outputPath, overwrite: true);
                            // After the move the temp file no longer exists. Clearing the path
                            // keeps the finally block from deleting anything at this name.
                            tempStillVideo = null;

                            if (await OutputIsValidForVideoAsync(outputPath, inputPath, log))
                            {
                                return "webp-magick-still-video";
                            }

                            CleanupPartialOutput(outputPath);
                            return null;
                        }

                        // For other containers the staged MP4 is transcoded with the recovery
                        // options and then checked like the animated path.
                        bool stillVideoSucceeded = await VideoProcessor.ConvertAsync(tempStillVideo, outputPath, recoveryOptions, ct, progress);
                        if (stillVideoSucceeded)
                        {
                            stillVideoSucceeded = await OutputIsValidForVideoAsync(outputPath, inputPath, log);
                        }

                        if (stillVideoSucceeded)
                        {
                            return "webp-magick-still-video";
                        }

                        log.AppendLine("WebP recovery: still-video salvage could not produce a valid final output.");
                        CleanupPartialOutput(outputPath);
                        return null;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown, so a cancelled job is not logged as a failed recovery.
                // All other exceptions become a null result.
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"WebP recovery: staged decode failed - {ex.Message}");
                return null;
            }
            finally
            {
                // Runs on every exit path, including the early returns inside the using block, so
                // no temp GIF, PNG or MP4 is left behind.
                CleanupTempFile(tempGif);
                CleanupTempFile(tempPng);
                CleanupTempFile(tempStillVideo);
            }
        }

        /// <summary>
        /// Turns one image into a short silent H.264 MP4 with FFmpeg. Returns true only when FFmpeg
        /// exits with code 0 and the file is not empty.
        /// </summary>
        private static async Task<bool> CreateLoopedStillVideoAsync(string imagePath, string outputPath, StringBuilder log, System.Threading.CancellationToken ct)
        {
            try
            {
                // FFmpeg is extracted before its path is looked up, so FindFFmpegPath can locate
                // the bundled binary.
                await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.FFmpeg, ct);
                string ffmpegPath = VideoProcessor.FindFFmpegPath();

                const int fps = 15;
                // "-loop 1" repeats the image and "-t 3" limits the clip to three seconds at 15
                // fps, which is 45 frames. The scale filter rounds both sides down to even
                // numbers, so 1001×667 becomes 1000×666 as yuv420p requires. "-an" leaves out
                // audio.
                string args = $"-y -loop 1 -i \"{imagePath}\" -t 3 -r {fps} " +
                              "-vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2,format=yuv420p\" -c:v libx264 -pix_fmt yuv420p -movflags +faststart -an \"" +
                              outputPath + "\"";

                // The process gets at most 30 seconds, whatever the image size.
                var result = await FileRepairProcessor.RunProcessAsync(ffmpegPath, args, timeoutMs: 30000);
                if (result.ExitCode != 0)
                {
                    log.AppendLine($"WebP recovery: still-video FFmpeg staging failed - {result.Error?.Trim()}");
                    CleanupPartialOutput(outputPath);
                    return false;
                }

                // An exit code of 0 alone is not enough. A missing or zero-byte file also counts
                // as failure and is deleted.
                if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                {
                    log.AppendLine("WebP recovery: still-video staging produced an empty output.");
                    CleanupPartialOutput(outputPath);
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"WebP recovery: still-video staging threw an exception - {ex.Message}");
                CleanupPartialOutput(outputPath);
                return false;
            }
        }

        /// <summary>
        /// Case-sensitive list of video container extensions, including the dot. Callers pass
        /// lowercased values.
        /// </summary>
        private static bool IsVideoContainerExtension(string extension)
        {
            switch (extension)
            {
                case ".mp4":
                case ".mpg":
                case ".m4v":
                case ".mov":
                case ".avi":
                case ".mkv":
                case ".wmv":
                case ".flv":
                case ".3gp":
                case ".ogv":
                case ".webm":
                case ".mpeg":
                case ".m2ts":
                case ".ts":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Decides whether to try generating silence instead of failing. The output must be an
        /// audio container, the first error text must suggest missing audio or broken audio media,
        /// and a probe must confirm a video-only source with a positive duration.
        /// </summary>
        private static async Task<bool> ShouldTrySilentAudioFallbackAsync(
            string inputPath,
            string outputPath,
            string initialErrorText,
            StringBuilder log,
            System.Threading.CancellationToken ct)
        {
            string outputExt = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? string.Empty;
            // Anything but an audio output container rules out the fallback before the error text
            // is examined.
            if (!IsAudioContainerExtension(outputExt))
                return false;

            // Any one of these phrases in the first error means the source had no audio stream to
            // map.
            bool audioSignalMissingFromInitialError =
                ContainsIgnoreCase(initialErrorText, "does not contain any stream") ||
                ContainsIgnoreCase(initialErrorText, "does not contain an audio track") ||
                ContainsIgnoreCase(initialErrorText, "matches no streams") ||
                ContainsIgnoreCase(initialErrorText, "stream map") ||
                ContainsIgnoreCase(initialErrorText, "no audio");

            string inputExt = Path.GetExtension(inputPath)?.ToLowerInvariant() ?? string.Empty;
            // These broader error phrases qualify only when the input extension is itself an audio
            // container, because the same words can also come from other failures.
            bool initialErrorLooksLikeBrokenMedia =
                IsAudioContainerExtension(inputExt) &&
                (ContainsIgnoreCase(initialErrorText, "unsupported format") ||
                 ContainsIgnoreCase(initialErrorText, "corrupted") ||
                 ContainsIgnoreCase(initialErrorText, "invalid data found"));

            // When neither signal is present, the method returns without probing the input.
            if (!audioSignalMissingFromInitialError && !initialErrorLooksLikeBrokenMedia)
                return false;

            try
            {
                // Only the probe decides the result. A source that has audio, has no video, or
                // reports zero duration returns false.
                var metadata = await VideoProcessor.GetVideoMetadataAsync(inputPath, ct);
                bool hasVideoOnlyLayout =
                    metadata != null &&
                    metadata.HasVideo &&
                    !metadata.HasAudio &&
                    metadata.Duration > 0;

                if (hasVideoOnlyLayout)
                {
                    log.AppendLine($"Silent-audio probe: detected video-only source ({metadata.Duration:F2}s, no audio streams); enabling generated-silence salvage.");
                }

                return hasVideoOnlyLayout;
            }
            catch (Exception ex)
            {
                // Any exception from the probe, cancellation included, is logged and returns false
                // instead of being thrown.
                log.AppendLine($"Silent-audio probe: could not confirm source stream layout - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes a silent audio file as long as the video-only source, then checks it. Returns
        /// "video-no-audio-silent-salvage" on success, or null after deleting a rejected output.
        /// </summary>
        private static async Task<string> TryRecoverMissingAudioStreamAsync(
            string inputPath,
            string outputPath,
            AudioConversionOptions options,
            StringBuilder log,
            System.IProgress<double> progress,
            System.Threading.CancellationToken ct)
        {
            try
            {
                // The source is probed again here, so this method works even when
                // ShouldTrySilentAudioFallbackAsync was not called first.
                var metadata = await VideoProcessor.GetVideoMetadataAsync(inputPath, ct);
                if (metadata == null || !metadata.HasVideo || metadata.HasAudio || metadata.Duration <= 0)
                {
                    log.AppendLine("Silent-audio salvage: source probe did not confirm a video-only input with a usable duration.");
                    return null;
                }

                log.AppendLine($"Silent-audio salvage: generating {metadata.Duration:F2}s of silence to preserve timeline for audio-only output.");
                // On failure CreateSilentAudioAsync has already logged and deleted its own partial
                // output, so null is returned directly.
                bool created = await CreateSilentAudioAsync(outputPath, metadata.Duration, options, log, progress, ct);
                if (!created)
                    return null;

                // The generated file must pass the shared validate-or-repair step and then the
                // duration check. A failure at either step deletes the output.
                if (!await ValidateOrRepairOutputAsync(outputPath, inputPath, ct, log))
                {
                    CleanupPartialOutput(outputPath);
                    return null;
                }

                if (!await ValidateDurationAsync(outputPath, inputPath, log))
                {
                    CleanupPartialOutput(outputPath);
                    return null;
                }

                return "video-no-audio-silent-salvage";
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"Silent-audio salvage: failed - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Runs FFmpeg with its silent "anullsrc" source to write silence of the given length,
        /// using the sample rate, channel count and container codec taken from the options and
        /// extension.
        /// </summary>
        private static async Task<bool> CreateSilentAudioAsync(
            string outputPath,
            double durationSeconds,
            AudioConversionOptions options,
            StringBuilder log,
            System.IProgress<double> progress,
            System.Threading.CancellationToken ct)
        {
            try
            {
                // Zero, negative and not-a-number durations all fail this test and are rejected
                // before FFmpeg is extracted.
                if (durationSeconds <= 0)
                {
                    log.AppendLine("Silent-audio salvage: source duration was not usable.");
                    return false;
                }

                await ToolExtractionService.EnsureExtractedAsync(
                    ToolExtractionService.BundledTool.FFmpeg,
                    ct,
                    "Audio Module");

                string ffmpegPath = VideoProcessor.FindFFmpegPath();
                // 44100 Hz is used unless options.SampleRate parses to a positive integer. "48000"
                // gives 48000, while "abc", "0" or a null options object keep 44100.
                int sampleRate = 44100;
                if (!string.IsNullOrWhiteSpace(options?.SampleRate) &&
                    int.TryParse(options.SampleRate, out int parsedSampleRate) &&
                    parsedSampleRate > 0)
                {
                    sampleRate = parsedSampleRate;
                }

                // Only the Mono channel mode gives one channel. Every other mode, and null
                // options, gives stereo.
                int channels = options?.Channels == AudioConversionOptions.ChannelMode.Mono ? 1 : 2;
                string channelLayout = channels == 1 ? "mono" : "stereo";
                string outputCodecArgs = GetSilentAudioCodecArguments(Path.GetExtension(outputPath));
                // Invariant formatting keeps a dot as the decimal point and at most three
                // decimals. 12.3456 seconds becomes "12.346".
                string durationText = durationSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

                // Progress is reported only at 20 and 90, and this method never reports 100.
                progress?.Report(20);

                // "-map_metadata -1" removes metadata, and "-ar" and "-ac" set the stream to the
                // chosen rate and channel count. When the codec arguments are empty, FFmpeg picks
                // its default codec for the container.
                string args =
                    $"-y -f lavfi -i anullsrc=r={sampleRate}:cl={channelLayout} " +
                    $"-t {durationText} -ar {sampleRate} -ac {channels} -map_metadata -1 {outputCodecArgs} " +
                    $"\"{outputPath}\"";

                // The timeout is the duration in milliseconds plus 30 s, kept between 30 s and 180
                // s. 12.3456 s gives 12346 + 30000 = 42346 ms, and a 600 s source is capped at
                // 180000 ms.
                int timeoutMs = Math.Max(30000, Math.Min(180000, (int)Math.Ceiling(durationSeconds * 1000) + 30000));
                var result = await FileRepairProcessor.RunProcessAsync(ffmpegPath, args, timeoutMs: timeoutMs);
                if (result.ExitCode != 0)
                {
                    log.AppendLine($"Silent-audio salvage: FFmpeg generation failed - {result.Error?.Trim()}");
                    CleanupPartialOutput(outputPath);
                    return false;
                }

                progress?.Report(90);

                // FFmpeg can exit with code 0 yet leave no usable file. A missing or empty output
                // is treated as failure and deleted.
                if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                {
                    log.AppendLine("Silent-audio salvage: FFmpeg completed but produced an empty output.");
                    CleanupPartialOutput(outputPath);
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.AppendLine($"Silent-audio salvage: generation threw an exception - {ex.Message}");
                CleanupPartialOutput(outputPath);
                return false;
            }
        }

        /// <summary>
        /// Maps the output extension, lowercased, to FFmpeg audio codec arguments. MP4-family
        /// containers also get "+faststart", and the AIFF variants use big-endian 16-bit PCM.
        /// </summary>
        private static string GetSilentAudioCodecArguments(string outputExtension)
        {
            string ext = outputExtension?.ToLowerInvariant() ?? string.Empty;
            switch (ext)
            {
                case ".mp3":
                    return "-c:a libmp3lame -b:a 128k";
                case ".wav":
                    return "-c:a pcm_s16le";
                case ".flac":
                    return "-c:a flac";
                case ".ogg":
                    return "-c:a libvorbis -q:a 4";
                case ".oga":
                case ".opus":
                    return "-c:a libopus -b:a 96k";
                case ".aac":
                    return "-c:a aac -b:a 128k";
                case ".m4a":
                case ".m4b":
                    return "-c:a aac -b:a 128k -movflags +faststart";
                case ".mp4":
                    return "-c:a aac -b:a 128k -movflags +faststart";
                case ".ac3":
                    return "-c:a ac3 -b:a 192k";
                case ".wma":
                    return "-c:a wmav2 -b:a 128k";
                case ".aif":
                case ".aiff":
                case ".aifc":
                    return "-c:a pcm_s16be";
                default:
                    // An unlisted extension adds no codec arguments at all.
                    return string.Empty;
            }
        }

        #endregion
    }
}
