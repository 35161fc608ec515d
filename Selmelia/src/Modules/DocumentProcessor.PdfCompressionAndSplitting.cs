/*
 * Post-processes conversion output for the static DocumentProcessor: reshapes plain text and
 * builds CSS for the chosen layout mode, pulls visible text out of HTML and judges whether
 * image-heavy HTML should become image pages, copies timestamps and info fields onto outputs,
 * recompresses embedded PDF images as JPEG, and splits finished PDF, HTML or heading-marked text
 * files into numbered parts. Image recompression runs CompressPdf, which calls
 * DecompressFlateData, CreateBitmapFromRawData and CompressToJpeg in that order for each image.
 * PDF splitting first collects start pages from the outline (GetPdfOutlineBoundaries with
 * CollectPdfOutlineBoundaries) or from a regex over page text (GetPdfPatternBoundaries), then
 * copies page ranges into new documents. No state is shared between methods; each works only on
 * its arguments and files on disk, and every method that touches files catches its own exceptions
 * instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Fonts;
using MarkdigMarkdown = Markdig.Markdown;
using HtmlAgilityPack;
using System.Net;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Drawing;
using System.Diagnostics;
using System.Text.Json;
using UglyToad.PdfPig;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;
using PdfPigPage = UglyToad.PdfPig.Content.Page;
using Path = System.IO.Path;

#nullable disable warnings
using System.Diagnostics.CodeAnalysis;

#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8619, CS8620, CS8625

namespace Selmelia.Modules
{
    /// <summary>
    /// Core document processing engine that handles conversions between various file formats.
    /// This class is the central component responsible for:
    /// - Converting between document formats (PDF, HTML, Text) using HTML as the intermediary format
    /// - Supporting multiple input formats (DOCX, XLSX, PPTX, JPG, PNG, MD)
    /// - Managing text extraction, layout preservation, and font handling
    /// </summary>
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Rewrites the string in place through the ref parameter; a layout value not handled by
        /// the switch leaves the text unchanged.
        /// </summary>
        private static void ApplyTextLayoutFormatting(ref string text, ConversionOptions.LayoutPreservation layout)
        {
            switch (layout)
            {
                case ConversionOptions.LayoutPreservation.Preserve:
                    // Keep original whitespace
                    break;
                    
                // Each repetition of the group must contain a newline, so only runs of three or
                // more line breaks, with any whitespace around them, collapse: "a\n \n\n\nb"
                // becomes "a\n\nb", while a single blank line is left as it is.
                case ConversionOptions.LayoutPreservation.Auto:
                    // Basic layout preservation
                    text = Regex.Replace(text, @"(\s*\n\s*){3,}", "\n\n"); // Reduce excessive newlines
                    break;
                    
                // Any ".", "!" or "?" followed by whitespace counts as a sentence end, including
                // abbreviations, so "see e.g. this" becomes "see e.g.\n\nthis".
                case ConversionOptions.LayoutPreservation.Reflow:
                    // Start a new paragraph after each sentence
                    text = Regex.Replace(text, @"([.!?])\s+", "$1\n\n");
                    break;
                    
                // The first replacement turns every whitespace run, newlines included, into one
                // space, so the whole text ends up on a single line.
                case ConversionOptions.LayoutPreservation.Compact:
                    // Compact layout
                    text = Regex.Replace(text, @"\s+", " ");
                    text = Regex.Replace(text, @"([.!?])\s+", "$1 ");
                    // After collapsing there is at most one space at each end, and Trim removes
                    // it.
                    text = text.Trim();
                    break;

                case ConversionOptions.LayoutPreservation.Magazine:
                    // Magazine-style layout
                    text = Regex.Replace(text, @"([.!?])\s+", "$1\n\n");
                    // Without Multiline, ^ matches only the start of the string, so the \n
                    // alternative catches all later line starts. A run of at least three capitals
                    // and spaces is set off: "INTRODUCTION text" becomes "\n\nINTRODUCTION\n
                    // text", because backtracking ends the match on the last capital letter.
                    text = Regex.Replace(text, @"(^|\n)([A-Z][A-Z\s]+[A-Z])", "$1\n\n$2\n");
                    break;

                case ConversionOptions.LayoutPreservation.Academic:
                    // Academic paper layout
                    text = Regex.Replace(text, @"([.!?])\s+", "$1\n\n");
                    // Runs after the sentence split, which has already turned "\n1. First" into
                    // "\n1.\n\nFirst"; the \s+ here consumes that inserted blank line, so the
                    // marker is joined back to its text as "\n    1. First". Bracketed markers
                    // such as "[12]" have no trailing period and are only indented.
                    text = Regex.Replace(text, @"(\n|\r\n)(\[\d+\]|\d+\.)\s+", "$1    $2 ");
                    break;
            }
        }

        /// <summary>
        /// Turns column-aligned text into tab-separated rows: whitespace-only lines are dropped,
        /// each line is trimmed, and gaps of two or more whitespace characters become one tab.
        /// Single spaces stay inside a cell, so "  New York   Paris " gives "New York\tParis".
        /// Empty input returns an empty string.
        /// </summary>
        private static string FormatSpreadsheetTextAsTable(string text)
        {
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var tableBuilder = new System.Text.StringBuilder();
            
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                
                // Replace multiple spaces with single tabs for readability
                var formattedLine = Regex.Replace(line.Trim(), @"\s{2,}", "\t");
                // AppendLine ends each row with Environment.NewLine, whatever line ending the
                // input used.
                tableBuilder.AppendLine(formattedLine);
            }
            
            return tableBuilder.ToString();
        }

        /// <summary>
        /// Appends CSS rules only: base rules, then a font rule, then layout rules. Later rules
        /// with the same selector win in the cascade, so a layout rule overrides the font choice;
        /// Academic's body font-family, for example, replaces it. fonts is compared
        /// case-insensitively, and any value other than the four names keeps the base sans-serif.
        /// It must not be null, because Equals is called on it.
        /// </summary>
        private static void ApplyHtmlLayoutStyles(System.Text.StringBuilder sb, ConversionOptions.LayoutPreservation layout, string fonts)
        {
            // Base styles with font handling
            sb.AppendLine(@"    body { font-family: sans-serif; margin: 0; padding: 0; }");
            sb.AppendLine(@"    .page { margin-bottom: 1em; }");
            sb.AppendLine(@"    img { max-width: 100%; height: auto; display: block; }"); // Default image constraint

            // Apply font-specific styles
            if (fonts.Equals("OptimizeForScreen", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine(@"    body { font-family: Arial, Helvetica, sans-serif; line-height: 1.6; }");
            }
            else if (fonts.Equals("UseSystem", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine(@"    body { font-family: system-ui, -apple-system, sans-serif; }");
            }
            else if (fonts.Equals("Embed", StringComparison.OrdinalIgnoreCase) || fonts.Equals("Subset", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine(@"    body { font-family: 'Times New Roman', Times, serif; }"); // More print-like
            }

            // Layout-specific styles
            switch (layout)
            {
                // Centres the body in a 960px column, with more space around headings and images.
                case ConversionOptions.LayoutPreservation.Auto:
                    sb.AppendLine(@"    body { max-width: 960px; margin: 0 auto; padding: 15px; }");
                    sb.AppendLine(@"    p { margin-bottom: 1em; line-height: 1.4; }");
                    sb.AppendLine(@"    img { margin: 0.8em auto; }");
                    sb.AppendLine(@"    h1, h2, h3 { margin-top: 1.2em; margin-bottom: 0.7em; }");
                    break;
                    
                case ConversionOptions.LayoutPreservation.Preserve:
                    sb.AppendLine(@"    body { width: 100%; margin: 0; padding: 0; }");
                    sb.AppendLine(@"    p, div { margin: 0; padding: 0; }");
                    // Overrides the base rule "img { max-width: 100% }" so images keep their
                    // natural size, and each .page element forces a print page break after it.
                    sb.AppendLine(@"    img { max-width: none; }");
                    sb.AppendLine(@"    .page { page-break-after: always; }");
                    break;
                    
                case ConversionOptions.LayoutPreservation.Reflow:
                    sb.AppendLine(@"    body { max-width: 100%; margin: 0 auto; padding: 15px; }");
                    // The body is full width on narrow screens, and from 768px up the media query
                    // caps it at 768px.
                    sb.AppendLine(@"    @media screen and (min-width: 768px) { body { max-width: 768px; } }");
                    sb.AppendLine(@"    p { margin: 0.5em 0; line-height: 1.6; }");
                    sb.AppendLine(@"    img { page-break-inside: avoid; margin: 1em auto; }");
                    sb.AppendLine(@"    h1, h2, h3 { page-break-after: avoid; }");
                    break;

                case ConversionOptions.LayoutPreservation.Compact:
                    // Small margins and tight line heights; images are capped at 95% instead of
                    // the base 100%.
                    sb.AppendLine(@"    body { margin: 10px; padding: 0; }");
                    sb.AppendLine(@"    p { margin: 0.3em 0; line-height: 1.3; }");
                    sb.AppendLine(@"    h1, h2, h3 { margin: 0.5em 0; }");
                    sb.AppendLine(@"    img { max-width: 95%; }");
                    break;

                case ConversionOptions.LayoutPreservation.Magazine:
                    sb.AppendLine(@"    body { max-width: 1000px; margin: 0 auto; padding: 20px; }");
                    sb.AppendLine(@"    @media screen and (min-width: 768px) {");
                    // Two columns apply only inside elements with class "content" and only on
                    // screens at least 768px wide; h1 and h2 span both columns.
                    sb.AppendLine(@"      .content { column-count: 2; column-gap: 40px; }");
                    sb.AppendLine(@"      h1, h2 { column-span: all; }");
                    sb.AppendLine(@"    }");
                    sb.AppendLine(@"    p { margin-bottom: 1em; line-height: 1.5; text-align: justify; }");
                    sb.AppendLine(@"    img { margin: 1em auto; }");
                    sb.AppendLine(@"    h1 { font-size: 2em; margin: 1em 0; }");
                    sb.AppendLine(@"    h2 { font-size: 1.5em; margin: 0.8em 0; }");
                    break;

                case ConversionOptions.LayoutPreservation.Academic:
                    // Sets a serif font again here because this rule comes after the font rule and
                    // replaces whatever the fonts argument chose.
                    sb.AppendLine(@"    body { font-family: 'Times New Roman', Times, serif; max-width: 800px; margin: 0 auto; padding: 25px; }");
                    sb.AppendLine(@"    p { margin-bottom: 1em; line-height: 1.5; text-align: justify; }");
                    sb.AppendLine(@"    .abstract { font-style: italic; margin: 2em 3em; }");
                    sb.AppendLine(@"    .reference { padding-left: 2em; text-indent: -2em; margin-bottom: 0.5em; }");
                    sb.AppendLine(@"    h1 { text-align: center; font-size: 1.5em; margin: 1.5em 0 1em 0; }");
                    sb.AppendLine(@"    h2 { font-size: 1.3em; margin: 1.3em 0 0.7em 0; }");
                    sb.AppendLine(@"    .footnote { font-size: 0.9em; margin-top: 2em; border-top: 1px solid #ccc; padding-top: 1em; }");
                    break;
            }
        }

        /// <summary>
        /// Null, empty or whitespace-only markup returns an empty string without parsing; otherwise
        /// it parses with HtmlAgilityPack and uses the document overload.
        /// </summary>
        private static string ExtractHtmlTextAll(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);
            return ExtractHtmlTextAll(doc);
        }

        /// <summary>
        /// Walks every node in document order and gathers only text nodes, skipping the contents of
        /// script, style and noscript elements. Each non-blank piece is trimmed and joined with one
        /// space, so "&lt;b&gt;Hi&lt;/b&gt;there" yields "Hi there".
        /// </summary>
        private static string ExtractHtmlTextAll(HtmlAgilityPack.HtmlDocument document)
        {
            if (document?.DocumentNode == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var node in document.DocumentNode.DescendantsAndSelf())
            {
                if (node.NodeType != HtmlAgilityPack.HtmlNodeType.Text)
                {
                    continue;
                }

                // Only the direct parent is checked, so text inside an element nested within a
                // script, style or noscript element is still collected.
                var parentName = node.ParentNode?.Name?.ToLowerInvariant();
                if (parentName == "script" || parentName == "style" || parentName == "noscript")
                {
                    continue;
                }

                var text = node.InnerText;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // The leading space comes before every piece, including the first, and the
                    // Trim below removes it.
                    builder.Append(' ').Append(text.Trim());
                }
            }

            // Entities are decoded once, after joining and trimming, so "&amp;lt;" ends as "&lt;".
            return WebUtility.HtmlDecode(builder.ToString().Trim());
        }

        /// <summary>
        /// Decides from simple thresholds whether the HTML is mostly images. It returns false with
        /// no document or no images. It returns true when there are fewer than 80 visible
        /// characters, when there are at least three images and fewer than 400 characters, or when
        /// no p, article, section or div holds more than 200 characters of text.
        /// </summary>
        private static bool ShouldRenderHtmlAsImagePages(string visibleText, int imageCount, HtmlAgilityPack.HtmlDocument document)
        {
            if (document == null || imageCount == 0)
            {
                return false;
            }

            // Length is counted after trimming the outer whitespace of the text; for example, 2
            // images with 300 characters pass the first two tests and go on to the block test.
            int visibleLength = string.IsNullOrWhiteSpace(visibleText) ? 0 : visibleText.Trim().Length;
            if (visibleLength < 80 && imageCount > 0)
            {
                return true;
            }

            if (imageCount >= 3 && visibleLength < 400)
            {
                return true;
            }

            var contentNodes = document.DocumentNode.SelectNodes("//p|//article|//section|//div");
            // InnerText includes descendants, so an outer div wrapping several short paragraphs
            // whose combined text exceeds 200 characters still counts as a substantial block.
            // SelectNodes returns null when nothing matches, and that case counts as zero.
            var substantialBlocks = contentNodes?.Count(node =>
            {
                var text = node?.InnerText;
                return !string.IsNullOrWhiteSpace(text) && text.Trim().Length > 200;
            }) ?? 0;

            // Example: 2 images and 300 characters split into paragraphs of under 200 characters
            // each, with no wrapper over 200, gives zero blocks and so image pages.
            if (substantialBlocks == 0 && imageCount > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the creation and last-write times from the input file to the output file. Any
        /// later write to the output would replace the copied last-write time, so this belongs
        /// after the output is final. Errors such as a missing file are ignored.
        /// </summary>
        private static void PreserveFileMetadata(string inputPath, string outputPath)
        {
            try
            {
                File.SetCreationTime(outputPath, File.GetCreationTime(inputPath));
                File.SetLastWriteTime(outputPath, File.GetLastWriteTime(inputPath));
            }
            catch (Exception)
            {
                // Silently ignore metadata errors
            }
        }

        /// <summary>
        /// Writes only the non-empty arguments into the PDF info dictionary, so existing values
        /// stay where an argument is null or empty. If opening or saving fails, the method returns
        /// quietly.
        /// </summary>
        private static void ApplyPdfMetadata(string pdfPath, string title, string author, string subject, string keywords)
        {
            try
            {
                // Modify mode loads the whole document so it can be saved back over the same path.
                var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
                if (!string.IsNullOrEmpty(title)) document.Info.Title = title;
                if (!string.IsNullOrEmpty(author)) document.Info.Author = author;
                if (!string.IsNullOrEmpty(subject)) document.Info.Subject = subject;
                if (!string.IsNullOrEmpty(keywords)) document.Info.Keywords = keywords;
                document.Save(pdfPath);
            }
            catch (Exception)
            {
                // Silently continue without metadata
            }
        }

        /// <summary>
        /// Re-encodes embedded images as JPEG at a quality picked from the level, and keeps a
        /// result only when it is clearly smaller. Text and fonts are not touched. The file is
        /// rewritten only if at least one image was replaced; every failure, including one that
        /// opens the file, is caught and logged to debug output.
        /// </summary>
        private static void CompressPdf(string pdfPath, ConversionOptions.CompressionLevel compressionLevel)
        {
            try
            {
                // A missing file or level None leaves the file as it is.
                if (!File.Exists(pdfPath)) return;
                if (compressionLevel == ConversionOptions.CompressionLevel.None)
                    return;

                // Lower quality means smaller JPEGs: Low 75, Medium 50, High 30, Maximum 15, and
                // any other level falls back to 50.
                int jpegQuality = compressionLevel switch
                {
                    ConversionOptions.CompressionLevel.Low => 75,
                    ConversionOptions.CompressionLevel.Medium => 50,
                    ConversionOptions.CompressionLevel.High => 30,
                    ConversionOptions.CompressionLevel.Maximum => 15,
                    _ => 50
                };

                long originalSize = new FileInfo(pdfPath).Length;
                int compressedCount = 0;
                int errorCount = 0;
                bool abortCompression = false;

                // Modify mode lets the image dictionaries be edited and saved back to pdfPath; the
                // using declaration disposes the document when the method ends.
                using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
                
                foreach (PdfPage page in document.Pages)
                {
                    if (abortCompression) break;
                    
                    var resources = page.Resources;
                    if (resources != null && resources is PdfDictionary resourcesDict)
                    {
                        var xObjects = resourcesDict.Elements.GetDictionary("/XObject");
                        if (xObjects != null)
                        {
                            // Iterates over a copy of the key list, taken before any image entry
                            // is edited.
                            foreach (var key in xObjects.Elements.Keys.ToList())
                            {
                                if (abortCompression) break;
                                try
                                {
                                    var xObject = xObjects.Elements.GetDictionary(key);
                                    if (xObject == null) continue;
                                    
                                    // Only image XObjects are considered; form XObjects and others
                                    // are skipped.
                                    if (xObject.Elements.GetName("/Subtype") != "/Image") continue;

                                    int width = xObject.Elements.GetInteger("/Width");
                                    int height = xObject.Elements.GetInteger("/Height");
                                    // GetInteger gives 0 for a missing entry, so images without
                                    // valid dimensions are skipped.
                                    if (width <= 0 || height <= 0) continue;

                                    var stream = xObject.Stream;
                                    if (stream == null || stream.Value == null || stream.Value.Length == 0)
                                        continue;

                                    // Decides how the stored bytes can be decoded: DCTDecode is
                                    // already JPEG, and no filter means raw samples. Any other
                                    // single filter, such as LZWDecode, is neither, and reaches
                                    // the skip branch below.
                                    string filter = xObject.Elements.GetName("/Filter");
                                    bool isJpeg = filter == "/DCTDecode";
                                    bool isFlate = string.IsNullOrEmpty(filter);
                                    
                                    // Skip JBIG2 and CCITT (already efficiently compressed)
                                    if (filter == "/JBIG2Decode" || filter == "/CCITTFaxDecode") continue;

                                    // Try to decompress FlateDecode
                                    byte[] imageData = stream.Value;
                                    // Raw samples are needed to rebuild a bitmap, so Flate data is
                                    // inflated first; a Predictor above 1 or an inflate failure
                                    // skips the image.
                                    if (filter == "/FlateDecode")
                                    {
                                        // Predictor-encoded rows are not plain pixel data.
                                        var decodeParms = xObject.Elements.GetDictionary("/DecodeParms");
                                        if (decodeParms != null && decodeParms.Elements.GetInteger("/Predictor") > 1) continue;
                                        try
                                        {
                                            imageData = DecompressFlateData(stream.Value);
                                            isFlate = true;
                                        }
                                        catch
                                        {
                                            continue;
                                        }
                                    }

                                    // Get color space
                                    string colorSpace = xObject.Elements.GetName("/ColorSpace");
                                    int bitsPerComponent = xObject.Elements.GetInteger("/BitsPerComponent");
                                    // A missing BitsPerComponent reads as 0 and is taken as 8.
                                    if (bitsPerComponent <= 0) bitsPerComponent = 8;

                                    System.Drawing.Bitmap? bitmap = null;
                                    try
                                    {
                                        // GDI+ needs the source stream alive for a bitmap built
                                        // from it, so the decoded image is copied into a new
                                        // Bitmap before the MemoryStream is disposed.
                                        if (isJpeg)
                                        {
                                            using var ms = new MemoryStream(imageData);
                                            using var decoded = new System.Drawing.Bitmap(ms);
                                            bitmap = new System.Drawing.Bitmap(decoded);
                                        }
                                        else if (isFlate && bitsPerComponent == 8)
                                        {
                                            // Raw data is rebuilt only for 8 bits per component;
                                            // other depths go to the skip branch.
                                            bitmap = CreateBitmapFromRawData(imageData, width, height, colorSpace);
                                        }
                                        else
                                        {
                                            // This continue still runs the finally block, which
                                            // disposes any bitmap.
                                            continue; // Skip unsupported
                                        }

                                        if (bitmap == null) continue;

                                        // Compress to JPEG
                                        byte[] jpegData = CompressToJpeg(bitmap, jpegQuality);

                                        // Only replace if smaller
                                        if (jpegData.Length < stream.Value.Length * 0.90)
                                        {
                                            // The JPEG must be under 90% of the stored stream
                                            // length, not the inflated length: with a 100,000-byte
                                            // stream, 89,999 bytes is accepted and 90,000 is not.
                                            // The dictionary entries are then changed to describe
                                            // the new stream.
                                            xObject.Stream.Value = jpegData;
                                            xObject.Elements.SetName("/Filter", "/DCTDecode");
                                            xObject.Elements.Remove("/DecodeParms");
                                            // The bitmap is always 24-bit RGB, so grayscale and
                                            // CMYK sources are stored as RGB JPEGs, and any old
                                            // DecodeParms are dropped because they described the
                                            // previous encoding.
                                            xObject.Elements.SetName("/ColorSpace", "/DeviceRGB");
                                            xObject.Elements.SetInteger("/BitsPerComponent", 8);
                                            compressedCount++;
                                        }

                                    }
                                    finally
                                    {
                                        bitmap?.Dispose();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failing image is counted and skipped. The run stops only
                                    // at the sixth failure when no image has been replaced yet;
                                    // after one success, errors never abort it.
                                    errorCount++;
                                    Debug.WriteLine($"Image compression error for {key}: {ex.Message}");
                                    
                                    // Abort after too many errors
                                    if (errorCount > 5 && compressedCount == 0)
                                    {
                                        Debug.WriteLine("Too many image compression errors, aborting");
                                        abortCompression = true;
                                    }
                                }
                            }
                        }
                    }
                }

                if (compressedCount > 0)
                {
                    // Saving happens only when something changed, so a document with no replaced
                    // images keeps its bytes and timestamps.
                    document.Save(pdfPath);
                    long newSize = new FileInfo(pdfPath).Length;
                    // Reduction in percent: 2,000,000 bytes shrinking to 1,500,000 gives (1 -
                    // 0.75) * 100 = 25.0.
                    double ratio = (1 - (double)newSize / originalSize) * 100;
                    Debug.WriteLine($"PDF compressed: {compressedCount} images, {originalSize:N0} → {newSize:N0} bytes ({ratio:F1}% reduction)");
                }
                else
                {
                    Debug.WriteLine("PDF image compression: no compressible images found (fonts preserved)");
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves the file as it was last saved; the caller gets no exception.
                Debug.WriteLine($"PDF compression failed: {ex.Message}");
            }
        }

        // Helper method to decompress flate-encoded data
        private static byte[] DecompressFlateData(byte[] compressedData)
        {
            // Skip zlib header (2 bytes) if present
            int offset = 0;
            // DeflateStream reads raw deflate without the two-byte zlib header, so that header is
            // skipped when the first byte is 0x78; data that starts with any other byte is read as
            // raw deflate. Inflate errors reach the caller, which skips the image.
            if (compressedData.Length > 2 && compressedData[0] == 0x78)
            {
                offset = 2;
            }

            using var input = new MemoryStream(compressedData, offset, compressedData.Length - offset);
            using var deflate = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            return output.ToArray();
        }

        // Convert raw image data to Bitmap using proper PDF color spaces
        private static System.Drawing.Bitmap? CreateBitmapFromRawData(byte[] data, int width, int height, string colorSpace)
        {
            try
            {
                // Colour spaces other than the gray and CMYK names, including array-valued ones,
                // are read as three bytes per pixel.
                bool isGrayscale = colorSpace == "/DeviceGray" || colorSpace == "/CalGray";
                bool isCmyk = colorSpace == "/DeviceCMYK";
                int bytesPerPixel = isGrayscale ? 1 : (isCmyk ? 4 : 3);
                int expectedSize = width * height * bytesPerPixel;

                // Data too short for width * height * bytesPerPixel returns null, and the caller
                // skips the image; extra bytes are ignored.
                if (data.Length < expectedSize) return null;

                var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                var bmpData = bitmap.LockBits(
                    new System.Drawing.Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                try
                {
                    // GDI+ pads each 24-bit row to a multiple of four bytes, so the buffer uses
                    // Stride: a width of 10 needs 30 bytes per row but gets a stride of 32.
                    int stride = bmpData.Stride;
                    byte[] pixels = new byte[stride * height];

                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // Source rows are read as tightly packed, width * bytesPerPixel bytes
                            // per row, with no padding.
                            int srcIdx = (y * width + x) * bytesPerPixel;
                            int dstIdx = y * stride + x * 3;

                            if (isGrayscale)
                            {
                                byte gray = data[srcIdx];
                                pixels[dstIdx] = gray;
                                pixels[dstIdx + 1] = gray;
                                pixels[dstIdx + 2] = gray;
                            }
                            else if (isCmyk)
                            {
                                // Uses the plain formula R = 255(1 - C)(1 - K) with no colour
                                // profile: C = 0 and K = 128 give 255 * 1 * (1 - 0.502), which
                                // truncates to 127.
                                float cyan = data[srcIdx] / 255f;
                                float magenta = data[srcIdx + 1] / 255f;
                                float yellow = data[srcIdx + 2] / 255f;
                                float black = data[srcIdx + 3] / 255f;

                                byte r = (byte)(255 * (1 - cyan) * (1 - black));
                                byte g = (byte)(255 * (1 - magenta) * (1 - black));
                                byte b = (byte)(255 * (1 - yellow) * (1 - black));

                                pixels[dstIdx] = b;
                                pixels[dstIdx + 1] = g;
                                pixels[dstIdx + 2] = r;
                            }
                            else // RGB
                            {
                                // The PDF stores R, G, B, while Format24bppRgb is laid out in
                                // memory as B, G, R, so the bytes are swapped.
                                pixels[dstIdx] = data[srcIdx + 2];     // B
                                pixels[dstIdx + 1] = data[srcIdx + 1]; // G
                                pixels[dstIdx + 2] = data[srcIdx];     // R
                            }
                        }
                    }

                    // The whole buffer, padding included, is copied into the locked bitmap in one
                    // call.
                    System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bmpData.Scan0, pixels.Length);
                }
                finally
                {
                    // UnlockBits runs even if filling the buffer throws, so the bitmap is never
                    // left locked.
                    bitmap.UnlockBits(bmpData);
                }

                return bitmap;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CreateBitmapFromRawData failed: {ex.Message}");
                // Any failure returns null, and the caller skips the image.
                return null;
            }
        }

        // Compress bitmap to JPEG byte array
        private static byte[] CompressToJpeg(System.Drawing.Bitmap bitmap, int quality)
        {
            using var ms = new MemoryStream();
            // Looks up the installed GDI+ JPEG encoder so a quality setting can be passed.
            var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                .FirstOrDefault(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);

            if (encoder == null)
            {
                // Without that encoder it falls back to Save with the format alone, which uses the
                // default quality and ignores the argument.
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            else
            {
                var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                // GDI+ takes quality on a 0 to 100 scale; CompressPdf passes values from 15 to 75.
                encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                bitmap.Save(ms, encoder, encoderParams);
            }

            return ms.ToArray();
        }



        /// <summary>
        /// Splits a PDF into files named "&lt;name&gt;_partN.pdf", numbered from 1, next to the
        /// source or in outputFolder, and leaves the source in place. Heading and chapter splits
        /// start parts at outline entries, Custom starts them on pages whose text matches
        /// customPattern, and every other split type, or a boundary search with no results, cuts
        /// fixed-size chunks. Nothing is written when the result would be one part. Failures are
        /// logged as a warning, and parts already written stay.
        /// </summary>
        private static void SplitPdfDocument(string pdfPath, ConversionOptions.SplitType splitType, int pagesPerDocument, int headingLevel,
            string customPattern, string outputFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath)) return;
                // An empty outputFolder means the source file's own directory.
                string outputDir = string.IsNullOrEmpty(outputFolder) ? Path.GetDirectoryName(pdfPath) : outputFolder;
                if (string.IsNullOrEmpty(outputDir)) outputDir = Path.GetDirectoryName(pdfPath);

                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                List<int>? boundaryPages = null;
                // Boundary lists hold zero-based page indexes that each start a new part.
                if (splitType == ConversionOptions.SplitType.ByHeading || splitType == ConversionOptions.SplitType.ByChapter)
                {
                    boundaryPages = GetPdfOutlineBoundaries(pdfPath, headingLevel);
                }
                else if (splitType == ConversionOptions.SplitType.Custom)
                {
                    boundaryPages = GetPdfPatternBoundaries(pdfPath, customPattern);
                }

                // PDFsharp can copy pages into another document only from one opened in Import
                // mode.
                using var inputDocument = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
                int total = inputDocument.PageCount;
                // A document of zero or one page is never split.
                if (total <= 1) return;

                var segments = new List<(int StartIndex, int Count)>();

                // An empty list, for example a PDF without an outline, falls through to the
                // fixed-size chunks below.
                if (boundaryPages != null && boundaryPages.Count > 0)
                {
                    // Out-of-range and duplicate indexes are dropped and the rest sorted. Example:
                    // 12 pages with boundaries [4, 9, 4, 15] become [4, 9], then [0, 4, 9] below,
                    // giving parts (0,4), (4,5) and (9,3).
                    var validBoundaries = boundaryPages
                        .Where(b => b >= 0 && b < total)
                        .Distinct()
                        .OrderBy(b => b)
                        .ToList();

                    // Page 0 is added as the first start so pages before the first heading form
                    // their own part.
                    if (validBoundaries.Count == 0 || validBoundaries[0] != 0)
                    {
                        validBoundaries.Insert(0, 0);
                    }

                    for (int i = 0; i < validBoundaries.Count; i++)
                    {
                        int start = validBoundaries[i];
                        // The last part runs to the end of the document.
                        int end = i < validBoundaries.Count - 1 ? validBoundaries[i + 1] : total;
                        if (end > start)
                        {
                            segments.Add((start, end - start));
                        }
                    }
                }
                else
                {
                    int chunkSize = pagesPerDocument > 0 ? pagesPerDocument : 10;
                    // A pagesPerDocument of zero or less means 10 pages per part. A document that
                    // fits into one chunk is left alone; otherwise 25 pages in chunks of 10 give
                    // (0,10), (10,10) and (20,5).
                    if (total <= chunkSize) return;

                    for (int start = 0; start < total; start += chunkSize)
                    {
                        segments.Add((start, Math.Min(chunkSize, total - start)));
                    }
                }

                // A single part, for example when the only boundary is page 0, would just copy the
                // document, so nothing is written.
                if (segments.Count <= 1) return;

                string baseName = Path.GetFileNameWithoutExtension(pdfPath);
                int partIndex = 1;
                foreach (var segment in segments)
                {
                    int startIndex = segment.StartIndex;
                    int pageCount = segment.Count;

                    using var outputDoc = new PdfSharp.Pdf.PdfDocument();
                    for (int i = startIndex; i < startIndex + pageCount && i < total; i++)
                    {
                        // AddPage imports the page from the source document into the new one.
                        outputDoc.AddPage(inputDocument.Pages[i]);
                    }

                    // Part numbers count written parts, from 1 up.
                    string partPath = Path.Combine(outputDir, $"{baseName}_part{partIndex}.pdf");
                    outputDoc.Save(partPath);
                    partIndex++;
                }
            }
            catch (Exception ex)
            {
                // The conversion result is kept; the split failure becomes a warning and is not
                // rethrown.
                ConversionErrorHandler.LogWarning("PDF Split", "The document was converted but could not be split: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns zero-based indexes of the pages that outline entries at headingLevel point to,
        /// in outline order and possibly with duplicates; the caller filters and sorts them. A read
        /// failure returns whatever was collected before it, often an empty list.
        /// </summary>
        private static List<int> GetPdfOutlineBoundaries(string pdfPath, int headingLevel)
        {
            var boundaries = new List<int>();
            try
            {
                using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
                int pageCount = document.PageCount;
                // Outline destinations refer to page objects, not positions, so each page's object
                // ID is mapped to its index for lookup.
                var pageIndex = new Dictionary<PdfSharp.Pdf.PdfObjectID, int>();
                for (int i = 0; i < pageCount; i++)
                {
                    var reference = document.Pages[i].Reference;
                    if (reference != null)
                    {
                        pageIndex[reference.ObjectID] = i;
                    }
                }

                // Levels below 1 are read as 1, the top outline level.
                int normalizedLevel = Math.Max(1, headingLevel);
                CollectPdfOutlineBoundaries(document.Outlines, 1, normalizedLevel, pageIndex, boundaries);
            }
            catch (Exception)
            {
                // Outline extraction is best-effort.
            }

            return boundaries;
        }

        /// <summary>
        /// Depth-first walk that records entries exactly at targetLevel and descends only while
        /// above it, so deeper entries are never visited. With targetLevel 2, top-level chapter
        /// entries are not recorded but their direct children are. Entries whose destination page
        /// is not in pageIndex are ignored.
        /// </summary>
        private static void CollectPdfOutlineBoundaries(PdfSharp.Pdf.PdfOutlineCollection? outlines, int currentLevel, int targetLevel,
            Dictionary<PdfSharp.Pdf.PdfObjectID, int> pageIndex, List<int> boundaries)
        {
            if (outlines == null) return;

            foreach (PdfSharp.Pdf.PdfOutline outline in outlines)
            {
                if (currentLevel == targetLevel)
                {
                    var reference = outline?.DestinationPage?.Reference;
                    if (reference != null && pageIndex.TryGetValue(reference.ObjectID, out int pageIndexValue))
                    {
                        boundaries.Add(pageIndexValue);
                    }
                }

                if (currentLevel < targetLevel && outline?.Outlines != null)
                {
                    CollectPdfOutlineBoundaries(outline.Outlines, currentLevel + 1, targetLevel, pageIndex, boundaries);
                }
            }
        }

        /// <summary>
        /// Returns the zero-based index of every page whose extracted text matches the pattern. A
        /// blank pattern gives an empty list, and a read failure returns the matches found before
        /// it.
        /// </summary>
        private static List<int> GetPdfPatternBoundaries(string pdfPath, string pattern)
        {
            var boundaries = new List<int>();
            if (string.IsNullOrWhiteSpace(pattern)) return boundaries;

            try
            {
                Regex regex;
                try
                {
                    // Case-insensitive, and Multiline lets ^ and $ match at line breaks within a
                    // page's text.
                    regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                }
                catch
                {
                    // A pattern that is not a valid regex is matched as literal text instead.
                    regex = new Regex(Regex.Escape(pattern), RegexOptions.IgnoreCase);
                }

                // Page text comes from PdfPig, a reader separate from the PDFsharp one used for
                // splitting.
                using var document = PdfPigDocument.Open(pdfPath);
                int pageIndex = 0;
                foreach (var page in document.GetPages())
                {
                    if (regex.IsMatch(page.Text ?? string.Empty))
                    {
                        // Every matching page starts a part, so a pattern found on consecutive
                        // pages gives one-page parts.
                        boundaries.Add(pageIndex);
                    }
                    pageIndex++;
                }
            }
            catch (Exception)
            {
                // Pattern-based boundaries are best-effort.
            }

            return boundaries;
        }

        /// <summary>
        /// Cuts the body of an HTML file into "&lt;name&gt;_partN.html" files, one per heading of
        /// the chosen level, and gives each the original head. Content before the first heading
        /// becomes its own part. Fewer than two parts with content means nothing is written.
        /// pagesPerDocument and splitType do not change the result, and failures are logged as a
        /// warning.
        /// </summary>
        private static void SplitHtmlDocument(string htmlPath, int pagesPerDocument, ConversionOptions.SplitType splitType, int headingLevel, string outputFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(htmlPath) || !File.Exists(htmlPath)) return;
                string outputDir = string.IsNullOrEmpty(outputFolder) ? Path.GetDirectoryName(htmlPath) : outputFolder;
                if (string.IsNullOrEmpty(outputDir)) outputDir = Path.GetDirectoryName(htmlPath);

                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                var doc = new HtmlAgilityPack.HtmlDocument();
                // The file is read as UTF-8, and each part is also written as UTF-8.
                doc.Load(htmlPath, System.Text.Encoding.UTF8);

                var bodyNode = doc.DocumentNode.SelectSingleNode("//body");
                // Markup without a body element is split from the document root instead.
                if (bodyNode == null) bodyNode = doc.DocumentNode;

                var headNode = doc.DocumentNode.SelectSingleNode("//head");
                // A document without a head gets a minimal one that declares UTF-8.
                string headHtml = headNode?.OuterHtml ?? "<head><meta charset=\"utf-8\"></head>";

                // Levels are clamped to 1 through 6, so 0 splits on h1 and 9 on h6.
                int normalizedLevel = headingLevel < 1 ? 1 : headingLevel > 6 ? 6 : headingLevel;
                string headingTag = "h" + normalizedLevel.ToString();

                // Only direct children of the body are tested, so headings nested inside a div or
                // section never start a part.
                bool IsBoundary(HtmlAgilityPack.HtmlNode node)
                {
                    return node.NodeType == HtmlAgilityPack.HtmlNodeType.Element &&
                        string.Equals(node.Name, headingTag, StringComparison.OrdinalIgnoreCase);
                }

                var segments = new List<List<HtmlAgilityPack.HtmlNode>>();
                List<HtmlAgilityPack.HtmlNode> current = null;

                foreach (var child in bodyNode.ChildNodes)
                {
                    if (IsBoundary(child))
                    {
                        // A heading starts a new segment and becomes its first node.
                        current = new List<HtmlAgilityPack.HtmlNode> { child };
                        segments.Add(current);
                    }
                    else
                    {
                        // Nodes before any heading are collected into a leading segment.
                        if (current == null)
                        {
                            current = new List<HtmlAgilityPack.HtmlNode>();
                            segments.Add(current);
                        }
                        current.Add(child);
                    }
                }

                // A segment counts if any node has non-blank text or is or holds an img, so
                // segments made only of whitespace or empty elements are dropped before numbering.
                var meaningful = segments.Where(s => s.Any(n => !string.IsNullOrWhiteSpace(n.InnerText) || n.Name == "img" || n.SelectSingleNode(".//img") != null)).ToList();
                if (meaningful.Count <= 1) return;

                string baseName = Path.GetFileNameWithoutExtension(htmlPath);
                int part = 1;
                foreach (var seg in meaningful)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var n in seg)
                    {
                        sb.Append(n.OuterHtml);
                    }
                    // Each part gets a fresh body element, so attributes on the original body are
                    // not carried over.
                    string content = $"<!DOCTYPE html>\n<html>\n{headHtml}\n<body>\n{sb}\n</body>\n</html>";
                    // An existing file with the same part name is overwritten.
                    File.WriteAllText(Path.Combine(outputDir, $"{baseName}_part{part}.html"), content, System.Text.Encoding.UTF8);
                    part++;
                }
            }
            catch (Exception ex)
            {
                ConversionErrorHandler.LogWarning("HTML Split", "The document was converted but could not be split: " + ex.Message);
            }
        }

        /// <summary>
        /// Splits a text file at lines that begin with headingLevel "#" characters and a space,
        /// writing one file per heading, named after the source plus the heading text and keeping
        /// its extension. Lines before the first heading are not written to any part. Unlike the
        /// PDF and HTML splits, a single heading still produces one file. Any failure is swallowed,
        /// so files already written stay.
        /// </summary>
        private static void SplitTextDocumentByHeadings(string textPath, int headingLevel, string outputFolder)
        {
            try
            {
                var lines = File.ReadAllLines(textPath);
                string outputDir = string.IsNullOrEmpty(outputFolder) ? Path.GetDirectoryName(textPath) : outputFolder;
                
                if (!Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                // Level 2 gives "## ", so "# Title" and "### Sub" do not match, and only headings
                // of exactly that level split the file.
                string headingPrefix = new string('#', headingLevel) + " ";
                var splitPoints = new List<int>();
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith(headingPrefix))
                    {
                        splitPoints.Add(i);
                    }
                }

                // A file with no matching heading produces no output.
                if (splitPoints.Count == 0) return;

                for (int i = 0; i < splitPoints.Count; i++)
                {
                    int start = splitPoints[i];
                    // Each part runs from its heading line to the line before the next heading;
                    // the last one runs to the end of the file.
                    int end = (i < splitPoints.Count - 1) ? splitPoints[i + 1] - 1 : lines.Length - 1;
                    string title = lines[start].Substring(headingLevel + 1).Trim();
                    // The prefix is cut off and characters invalid in file names become "_": "##
                    // Costs/Benefits" in notes.md gives title "Costs/Benefits" and the file
                    // "notes_Costs_Benefits.md".
                    string safeTitle = string.Join("_", title.Split(Path.GetInvalidFileNameChars()));

                    string outPath = Path.Combine(outputDir,
                        Path.GetFileNameWithoutExtension(textPath) + "_" + safeTitle + Path.GetExtension(textPath));
                    // Two headings with the same text map to the same path, and the later part
                    // overwrites the earlier one.
                    File.WriteAllLines(outPath, lines.Skip(start).Take(end - start + 1));
                }
            }
            catch (Exception) { }
        }
    }
}
