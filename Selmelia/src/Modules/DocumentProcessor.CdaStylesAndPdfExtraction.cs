/*
 * Picks an XSLT stylesheet for CDA XML, writes compliance labels into PDF metadata, converts RTF,
 * ODT and DOCX files to PDF, and pulls text, tables and images out of PDFs page by page.
 * Stylesheet lookup tries, in order, the document's own xml-stylesheet instruction, a custom file,
 * a catalog id and the "hl7-classic" default. PDF extraction opens each file with PdfPig and
 * builds one PdfPageContent per page. Each page gets plain text, a list of paragraph and table
 * elements sorted by descending Top, and images slotted into that list by vertical position. A
 * Pdfium rendering pass can later swap a page's elements for a full-page PNG. Nearly every method
 * swallows exceptions and returns false, null, an empty list or a partial result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Schema;
using System.Xml.XPath;
using HtmlAgilityPack;
using Newtonsoft.Json;
using PdfiumViewer;
using PdfSharpCore.Pdf;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using UglyToad.PdfPig;
using PdfSimpleTable = Selmelia.Modules.DocumentProcessor.PdfSimpleTable;
using ZstdNet;
using ColorMatrix = System.Drawing.Imaging.ColorMatrix;
using ColorMatrixFlag = System.Drawing.Imaging.ColorMatrixFlag;
using ColorAdjustType = System.Drawing.Imaging.ColorAdjustType;
using ImageAttributes = System.Drawing.Imaging.ImageAttributes;
using ExcelDataReader;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Auto-detection wins over a custom path, and a custom path is used only if that file
        /// exists. A blank preferred id is looked up as "hl7-classic", so the last step matters
        /// only when a non-blank preferred id is missing from the catalog. Returns null when every
        /// step fails.
        /// </summary>
        private static string ResolveCdaStylesheetPath(string inputPath, bool autoDetect, string preferredStylesheetId, string customStylesheetPath)
        {
            // With autoDetect off, the document is never opened, and its own stylesheet reference
            // is ignored.
            if (autoDetect && TryResolveStylesheetFromDocument(inputPath, out string detected))
            {
                return detected;
            }

            if (!string.IsNullOrWhiteSpace(customStylesheetPath) && File.Exists(customStylesheetPath))
            {
                return customStylesheetPath;
            }

            if (CdaStylesheetCatalog.TryResolveStylesheetPath(string.IsNullOrWhiteSpace(preferredStylesheetId) ? "hl7-classic" : preferredStylesheetId, out string resolvedPreferred))
            {
                return resolvedPreferred;
            }

            if (CdaStylesheetCatalog.TryResolveStylesheetPath("hl7-classic", out string defaultPath))
            {
                return defaultPath;
            }

            return null;
        }

        /// <summary>
        /// Streams the whole XML file and stops at the first xml-stylesheet processing instruction,
        /// matched case-insensitively, whose href resolves to a usable path. Instructions with no
        /// href, or an href that doesn't resolve, are skipped. A missing file or malformed XML is
        /// caught and reported as false.
        /// </summary>
        private static bool TryResolveStylesheetFromDocument(string inputPath, out string stylesheetPath)
        {
            stylesheetPath = null;
            try
            {
                // Ignoring DTDs lets files with a DOCTYPE be read without throwing, and no
                // external DTD is fetched or expanded.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    IgnoreComments = true,
                    IgnoreWhitespace = true,
                };

                using (var reader = XmlReader.Create(inputPath, settings))
                {
                    // Processing instructions may sit anywhere, so the loop doesn't stop at the
                    // root element. A parse error after a matching instruction can't affect the
                    // result, because the method has already returned true.
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.ProcessingInstruction)
                        {
                            continue;
                        }

                        if (!reader.Name.Equals("xml-stylesheet", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // reader.Value is the instruction's data, such as type="text/xsl"
                        // href="cda.xsl". Only the href part is pulled out here.
                        string href = ExtractStylesheetHref(reader.Value);
                        if (string.IsNullOrWhiteSpace(href))
                        {
                            continue;
                        }

                        // Relative hrefs resolve against the input file's folder. If inputPath has
                        // no directory part, GetDirectoryName yields an empty string, and relative
                        // hrefs then resolve to null.
                        string resolved = ResolveStylesheetCandidatePath(href, Path.GetDirectoryName(inputPath));
                        if (!string.IsNullOrWhiteSpace(resolved))
                        {
                            stylesheetPath = resolved;
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Returns the trimmed "value" group of the first StylesheetHrefRegex match, or null when
        /// the text is blank or doesn't match.
        /// </summary>
        private static string ExtractStylesheetHref(string processingInstruction)
        {
            if (string.IsNullOrWhiteSpace(processingInstruction))
            {
                return null;
            }

            var match = StylesheetHrefRegex.Match(processingInstruction);
            return match.Success ? match.Groups["value"].Value?.Trim() : null;
        }

        /// <summary>
        /// Handles four kinds of href. An absolute non-file URI, such as http, is returned
        /// unchanged with no existence check. A file URI becomes a local path that must exist. A
        /// rooted path must exist. A relative path is combined with baseDirectory and normalized.
        /// </summary>
        private static string ResolveStylesheetCandidatePath(string href, string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(href))
            {
                return null;
            }

            if (Uri.TryCreate(href, UriKind.Absolute, out Uri absoluteUri))
            {
                if (!absoluteUri.IsFile)
                {
                    return href;
                }

                // Decodes percent escapes so the local path can be tested with File.Exists.
                string localPath = Uri.UnescapeDataString(absoluteUri.LocalPath);
                return File.Exists(localPath) ? localPath : null;
            }

            if (Path.IsPathRooted(href))
            {
                return File.Exists(href) ? href : null;
            }

            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                return null;
            }

            // GetFullPath collapses ".." segments. For example, "../xsl/cda.xsl" against
            // "C:\docs\in" becomes "C:\docs\xsl\cda.xsl".
            string candidate = Path.GetFullPath(Path.Combine(baseDirectory, href));
            return File.Exists(candidate) ? candidate : null;
        }

        /// <summary>
        /// Does nothing for a blank or missing path or for compliance None. It only edits
        /// document-information metadata: Producer and Creator, the label added to Keywords and
        /// Subject, and the same label in /GTS_PDFXVersion. It then saves over the same file. The
        /// page content isn't changed, and any exception is swallowed, so the caller never learns
        /// whether the stamp was written.
        /// </summary>
        private static void TryApplyPdfCompliance(string pdfPath, ConversionOptions.PdfCompliance compliance)
        {
            if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath) || compliance == ConversionOptions.PdfCompliance.None)
            {
                return;
            }

            try
            {
                // Modify mode is needed because the document is saved back to the same path after
                // its metadata changes.
                PdfSharp.Pdf.PdfDocument doc = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
                PdfSharp.Pdf.PdfDocumentInformation info = doc.Info;
                string stamp = BuildComplianceStamp(compliance);

                info.Elements.SetString("/Producer", "Selmelia");
                info.Elements.SetString("/Creator", "Selmelia");
                // Keywords and Subject go through their append helpers, so running the method
                // twice adds no duplicate label.
                info.Keywords = AppendKeyword(info.Keywords, stamp);
                info.Subject = AppendDescriptor(info.Subject, stamp);
                info.Elements.SetString("/GTS_PDFXVersion", stamp);

                doc.Save(pdfPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any value not listed, including any added to the enum later, falls back to the generic
        /// "PDF/A" label.
        /// </summary>
        private static string BuildComplianceStamp(ConversionOptions.PdfCompliance compliance)
        {
            return compliance switch
            {
                ConversionOptions.PdfCompliance.PdfA1b => "PDF/A-1b",
                ConversionOptions.PdfCompliance.PdfA2b => "PDF/A-2b",
                ConversionOptions.PdfCompliance.PdfA3b => "PDF/A-3b",
                ConversionOptions.PdfCompliance.PdfUA => "PDF/UA",
                _ => "PDF/A"
            };
        }

        /// <summary>
        /// Appends the label with "; " unless it already appears as a case-insensitive substring.
        /// For example, "invoice" plus "PDF/A-2b" gives "invoice; PDF/A-2b". Adding the plain
        /// "PDF/A" label to that result changes nothing, because "PDF/A" is a substring of
        /// "PDF/A-2b".
        /// </summary>
        private static string AppendKeyword(string existingKeywords, string stamp)
        {
            if (string.IsNullOrWhiteSpace(stamp))
            {
                return existingKeywords;
            }

            if (string.IsNullOrWhiteSpace(existingKeywords))
            {
                return stamp;
            }

            return existingKeywords.IndexOf(stamp, StringComparison.OrdinalIgnoreCase) >= 0
                ? existingKeywords
                : $"{existingKeywords}; {stamp}";
        }

        /// <summary>
        /// Works the same way as AppendKeyword but joins with " | ". That separator is used for the
        /// Subject field.
        /// </summary>
        private static string AppendDescriptor(string existingValue, string addition)
        {
            if (string.IsNullOrWhiteSpace(addition))
            {
                return existingValue;
            }

            if (string.IsNullOrWhiteSpace(existingValue))
            {
                return addition;
            }

            return existingValue.IndexOf(addition, StringComparison.OrdinalIgnoreCase) >= 0
                ? existingValue
                : $"{existingValue} | {addition}";
        }

        /// <summary>
        /// Only ".rtf" and ".odt" produce text. The comparison is exact and case-sensitive, so
        /// inputExt must be lowercase and include the dot. Any other extension leaves textContent
        /// null and returns false. Success also requires a non-empty output file, so a generator
        /// that reports true but writes nothing still counts as failure.
        /// </summary>
        private static bool TryConvertToPdfViaNativeTextExtraction(
            string inputPath,
            string inputExt,
            string outputPath,
            ConversionOptions.LayoutPreservation layoutOption,
            string fonts,
            string quality,
            bool watermarkEnabled,
            string watermarkText,
            ConversionOptions.WatermarkPosition watermarkPos,
            double watermarkOpacity,
            int watermarkSize,
            ConversionOptions.WatermarkType watermarkType,
            string watermarkColor,
            string watermarkImagePath)
        {
            try
            {
                string textContent = null;

                if (inputExt == ".rtf")
                {
                    string rtf = File.ReadAllText(inputPath);
                    textContent = ExtractTextFromRtf(rtf);
                }
                else if (inputExt == ".odt")
                {
                    // An ODT file is a ZIP package. The archive is disposed as soon as its text
                    // has been read.
                    using (var zip = ZipFile.OpenRead(inputPath))
                    {
                        textContent = ExtractOdtText(zip, inputExt);
                    }
                }

                if (string.IsNullOrWhiteSpace(textContent))
                {
                    return false;
                }

                // Layout formatting rewrites the text in place through ref before the PDF is
                // built. The layout and watermark-position enums are passed on as their names.
                ApplyTextLayoutFormatting(ref textContent, layoutOption);
                bool pdfCreated = GeneratePdfFromText(textContent, outputPath, quality, layoutOption.ToString(), fonts, watermarkEnabled, watermarkText,
                    watermarkPos.ToString(), watermarkOpacity, watermarkSize, watermarkType, watermarkColor, watermarkImagePath);

                return pdfCreated && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Goes DOCX, then HTML, then PDF. Empty HTML, any exception, or a missing or zero-length
        /// output file all return false, so the caller can try another route. The input file's
        /// folder is handed to the HTML-to-PDF step together with the HTML.
        /// </summary>
        private static bool ConvertDocxToPdfNative(
            string inputPath,
            string outputPath,
            ConversionOptions.LayoutPreservation layoutOption,
            string fonts,
            bool watermarkEnabled,
            string watermarkText,
            ConversionOptions.WatermarkPosition watermarkPos,
            double watermarkOpacity,
            int watermarkSize,
            ConversionOptions.WatermarkType watermarkType,
            string watermarkColor,
            string watermarkImagePath,
            string quality,
            bool optimizeImages)
        {
            try
            {
                // Convert DOCX to HTML using native parser
                string html = ConvertDocxToHtml(inputPath, true);

                if (string.IsNullOrWhiteSpace(html))
                    return false;

                // Generate PDF from HTML
                string inputDir = Path.GetDirectoryName(inputPath);
                bool pdfCreated = GeneratePdfFromHtml(html, outputPath, quality, layoutOption.ToString(), fonts,
                    watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize,
                    watermarkType, watermarkColor, watermarkImagePath, inputDir, optimizeImages);

                return pdfCreated && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a "--- Form Fields ---" section with one "name: value" line per field. A blank
        /// separator line goes first only if the builder already holds text. Nothing is added when
        /// the PDF has no fields. An exception partway through can leave a partial section.
        /// </summary>
        private static void AppendPdfFormFields(StringBuilder sb, string pdfPath)
        {
            try
            {
                var formFields = PdfEnhancedHelper.ExtractPdfFormFields(pdfPath);
                if (formFields == null || formFields.Count == 0)
                {
                    return;
                }

                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }

                sb.AppendLine("--- Form Fields ---");
                foreach (var field in formFields)
                {
                    sb.AppendLine($"{field.Key}: {field.Value}");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fallback: renders each PDF page to a PNG via PdfiumViewer and attaches it
        /// to the matching page content.
        /// </summary>
        private static int TryRenderPdfPagesAsImages(
            string pdfPath,
            string tempFolder,
            List<PdfPageContent> pages,
            int dpi = 150)
        {
            // Returns the number of pages that received an image. Zero means nothing was rendered,
            // for example because the input is empty or Pdfium couldn't load the file.
            if (pages == null || pages.Count == 0 || string.IsNullOrWhiteSpace(pdfPath))
                return 0;

            int added = 0;
            try
            {
                Directory.CreateDirectory(tempFolder);
                using var renderDoc = PdfiumViewer.PdfDocument.Load(pdfPath);
                // Rendered pages are paired with list entries by index, not by PageNumber. Pages
                // past the shorter of the two counts are skipped.
                int pageCount = Math.Min(renderDoc.PageCount, pages.Count);
                for (int i = 0; i < pageCount; i++)
                {
                    try
                    {
                        var size = renderDoc.PageSizes[i];
                        // Page sizes are in points (1/72 inch). An A4 page of 595 by 842 points at
                        // 150 dpi gives 595*150/72 = 1239 px wide and 842*150/72 = 1754 px high
                        // after truncation. Math.Max keeps a degenerate page at 1 px or more.
                        int pxWidth = Math.Max(1, (int)(size.Width * dpi / 72.0));
                        int pxHeight = Math.Max(1, (int)(size.Height * dpi / 72.0));

                        using var bmp = renderDoc.Render(i, pxWidth, pxHeight, dpi, dpi, false);
                        // The GUID in the name keeps repeated runs over the same folder from
                        // overwriting each other's files.
                        string imgPath = Path.Combine(tempFolder, $"pdfpage_{i + 1}_{Guid.NewGuid():N}.png");
                        bmp.Save(imgPath, System.Drawing.Imaging.ImageFormat.Png);

                        // A missing or empty PNG leaves that page's elements untouched and doesn't
                        // count toward the result.
                        if (!File.Exists(imgPath) || new FileInfo(imgPath).Length == 0)
                            continue;

                        var pageContent = pages[i];
                        pageContent.Images.Add(new PdfExtractedImage
                        {
                            PageNumber = pageContent.PageNumber,
                            TempFilePath = imgPath,
                            Width = bmp.Width,
                            Height = bmp.Height,
                            Format = "png"
                        });
                        // Full-page rasterization replaces the page's text elements.
                        pageContent.Elements?.Clear();
                        added++;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return added;
        }

        /// <summary>
        /// Extracts all images from a PDF document using PdfPig.
        /// Returns a list of image data with page and position information.
        /// </summary>
        private static List<PdfExtractedImage> ExtractImagesFromPdf(string pdfPath, string tempFolder)
        {
            // tempFolder must already exist, because this method doesn't create it. Otherwise
            // every write throws, the image is skipped, and the list comes back empty. X and Y are
            // the left and bottom edges of the image bounds in PDF user space, where the origin is
            // bottom-left.
            var images = new List<PdfExtractedImage>();
            try
            {
                using (UglyToad.PdfPig.PdfDocument doc = UglyToad.PdfPig.PdfDocument.Open(pdfPath))
                {
                    foreach (UglyToad.PdfPig.Content.Page page in doc.GetPages())
                    {
                        try
                        {
                            foreach (UglyToad.PdfPig.Content.IPdfImage img in page.GetImages())
                            {
                                try
                                {
                                    byte[] imageBytes = null;
                                    string format = "png";

                                    // PdfPig's PNG conversion is tried first. If it fails, the raw
                                    // stream bytes are kept, and DetectImageFormat chooses the
                                    // file extension from them.
                                    if (img.TryGetPng(out byte[] png))
                                    {
                                        imageBytes = png;
                                        format = "png";
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Raw bytes are the stored stream data. They may still
                                            // be in their encoded form, so only the extension
                                            // chosen here describes them.
                                            byte[] raw = img.RawBytes.ToArray();
                                            if (raw != null && raw.Length > 0)
                                            {
                                                imageBytes = raw;
                                                format = DetectImageFormat(raw);
                                            }
                                        }
                                        catch
                                        {
                                            imageBytes = null;
                                        }
                                    }

                                    if (imageBytes == null || imageBytes.Length == 0)
                                        continue;

                                    if (imageBytes != null && imageBytes.Length > 0)
                                    {
                                        // The page number and a GUID together make every temp file
                                        // name unique.
                                        string tempPath = Path.Combine(tempFolder,
                                            $"pdf_img_p{page.Number}_{Guid.NewGuid():N}.{format}");
                                        File.WriteAllBytes(tempPath, imageBytes);

                                        PdfExtractedImage extractedImg = new PdfExtractedImage
                                        {
                                            PageNumber = page.Number,
                                            ImageData = imageBytes,
                                            TempFilePath = tempPath,
                                            X = img.Bounds.Left,
                                            Y = img.Bounds.Bottom,
                                            Width = img.Bounds.Width,
                                            Height = img.Bounds.Height,
                                            Format = format
                                        };

                                        images.Add(extractedImg);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return images;
        }

        /// <summary>
        /// Extracts all text and images from PDF, organizing by page.
        /// Images are positioned relative to page dimensions for accurate placement.
        /// </summary>
        private static List<PdfPageContent> ExtractPdfPagesWithImages(string pdfPath, string tempFolder, ConversionOptions options = null)
        {
            // Options default to null, which means tables are detected and Smart table handling is
            // used. Each page goes through the same steps: text, then structured elements, then
            // the garbled-text check, then images, then merging images into the element order. A
            // failure in the element or image step leaves that part empty but still adds the page.
            var pages = new List<PdfPageContent>();
            try
            {
                using (UglyToad.PdfPig.PdfDocument doc = UglyToad.PdfPig.PdfDocument.Open(pdfPath))
                {
                    foreach (UglyToad.PdfPig.Content.Page page in doc.GetPages())
                    {
                        string extractedText = ExtractPdfPageTextForDocumentOutput(page, options);
                        var pageContent = new PdfPageContent
                        {
                            PageNumber = page.Number,
                            Text = extractedText ?? string.Empty,
                            PageWidth = page.Width,
                            PageHeight = page.Height
                        };

                        try
                        {
                            var simpleTables = new List<PdfSimpleTable>();
                            // Detected tables are turned into row-of-strings form. Top is the
                            // table's upper edge (Y + Height) and Bottom its lower edge, matching
                            // the descending-Top order used for elements.
                            if (options?.DetectPdfTables ?? true)
                            {
                                var detected = TableDetector.DetectTables(page);
                                simpleTables = detected.Select(t => new PdfSimpleTable
                                {
                                    Rows = t.Rows.Select(r => r.Select(c => c.Text ?? string.Empty).ToList()).ToList(),
                                    Top = t.Y + t.Height,
                                    Bottom = t.Y
                                }).ToList();
                            }

                            // Reconstruct flow-ordered content from word coordinates
                            pageContent.Elements = ExtractPdfStructuredElements(page, simpleTables);

                            // If most non-table elements are single tokens without spaces,
                            // the text layer is treated as garbled and the fragments are dropped.
                            int paraTotal = pageContent.Elements.Count(e => e.Table == null);
                            // The check needs at least 8 non-table elements. For example, 10
                            // paragraphs with 7 single tokens gives 0.7, which is above 0.6, so
                            // the list is cleared. Clearing removes tables as well, but the page's
                            // Text is kept.
                            if (paraTotal >= 8)
                            {
                                int singleTokenLines = pageContent.Elements.Count(e =>
                                    e.Table == null && !string.IsNullOrWhiteSpace(e.Text) && !e.Text.Trim().Contains(' '));
                                if ((double)singleTokenLines / paraTotal > 0.6)
                                {
                                    pageContent.Elements.Clear();
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Extract images on this page
                        try
                        {
                            foreach (UglyToad.PdfPig.Content.IPdfImage img in page.GetImages())
                            {
                                try
                                {
                                    if (!TryGetEmbeddablePdfImageBytes(img, out byte[] imageBytes, out string format))
                                    {
                                        continue;
                                    }

                                    // Names combine the page number and a running index with no
                                    // GUID. A file left in tempFolder by an earlier run under the
                                    // same name is overwritten.
                                    string tempPath = Path.Combine(tempFolder, $"pdf_p{page.Number}_img{pageContent.Images.Count + 1}.{format}");
                                    File.WriteAllBytes(tempPath, imageBytes);

                                    pageContent.Images.Add(new PdfExtractedImage
                                    {
                                        PageNumber = page.Number,
                                        ImageData = imageBytes,
                                        TempFilePath = tempPath,
                                        X = img.Bounds.Left,
                                        Y = img.Bounds.Bottom,
                                        Width = img.Bounds.Width,
                                        Height = img.Bounds.Height,
                                        Format = format
                                    });
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Integrate images into reading flow relative to text order
                        if (pageContent.Elements.Count > 0 && pageContent.Images.Count > 0)
                        {
                            // Elements are expected in descending Top order. Each image goes
                            // before the first element whose Top lies below the image's top edge.
                            // For example, with element Tops 700, 500 and 300, an image whose top
                            // is 600 lands at index 1. An image lower than every element is
                            // appended at the end.
                            foreach (var img in pageContent.Images.OrderByDescending(im => im.Y + im.Height))
                            {
                                double imgTop = img.Y + img.Height;
                                var imgElement = new PdfStructuredElement { Image = img, Top = imgTop };
                                int insertAt = pageContent.Elements.FindIndex(e => e.Top < imgTop);
                                if (insertAt < 0)
                                    pageContent.Elements.Add(imgElement);
                                else
                                    pageContent.Elements.Insert(insertAt, imgElement);
                            }
                        }

                        pages.Add(pageContent);
                    }
                }
            }
            catch (Exception)
            {
            }

            return pages;
        }

        /// <summary>
        /// Tries three sources in turn: table-aware text when detection is on, then the
        /// reading-order helper, then a simple line rebuild from word positions. A blank result or
        /// an exception in the first two moves on to the rebuild. If the rebuild itself fails,
        /// PdfPig's raw page text is returned.
        /// </summary>
        private static string ExtractPdfPageTextForDocumentOutput(UglyToad.PdfPig.Content.Page page, ConversionOptions options)
        {
            try
            {
                var tableMode = options?.TableHandling ?? ConversionOptions.TableExtractionMode.Smart;
                bool detectTables = options?.DetectPdfTables ?? true;

                if (detectTables)
                {
                    string tableAware = ExtractPdfTextWithTables(page, tableMode, detectTables);
                    if (!string.IsNullOrWhiteSpace(tableAware))
                    {
                        return tableAware.TrimEnd();
                    }
                }

                string readingOrderText = DocumentProcessor.PdfEnhancedHelper.ExtractWithReadingOrder(page);
                if (!string.IsNullOrWhiteSpace(readingOrderText))
                {
                    return readingOrderText.TrimEnd();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Words are sorted top to bottom by baseline, then left to right.
                var words = page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left).ToList();
                if (words.Count == 0)
                {
                    return page.Text ?? string.Empty;
                }

                StringBuilder sb = new StringBuilder();
                double? lastY = null;

                foreach (var word in words)
                {
                    double y = word.BoundingBox.Bottom;
                    // A new line starts when a word's baseline differs from the previous word's by
                    // more than 5 points. For example, baselines 700, 700, 698 and 680 give three
                    // words on one line and the fourth on a new one. The test compares with the
                    // previous word, not the line's first word, so small steps can chain across a
                    // slope.
                    if (lastY.HasValue && Math.Abs(y - lastY.Value) > 5)
                    {
                        sb.AppendLine();
                    }
                    else if (sb.Length > 0 && !char.IsWhiteSpace(sb[sb.Length - 1]))
                    {
                        sb.Append(' ');
                    }

                    sb.Append(word.Text);
                    lastY = y;
                }

                return sb.ToString().TrimEnd();
            }
            catch
            {
                return page.Text ?? string.Empty;
            }
        }

        /// <summary>
        /// Words inside a table's vertical band are left out of the paragraphs. The rest are put in
        /// reading order and grouped into paragraphs. Non-empty tables are then inserted, highest
        /// first, before the first element whose Top is lower. A page with no words returns an
        /// empty list, so no tables are added either.
        /// </summary>
        private static List<PdfStructuredElement> ExtractPdfStructuredElements(UglyToad.PdfPig.Content.Page page, List<PdfSimpleTable> tables)
        {
            var elements = new List<PdfStructuredElement>();
            try
            {
                var words = page.GetWords().ToList();
                if (words.Count == 0) return elements;

                var nonTableWords = words;
                if (tables != null && tables.Count > 0)
                {
                    // The band covers the full page width, with 2 points of slack. For a table
                    // with Top 500 and Bottom 300, a word with baseline 501.5 is dropped and one
                    // at 503 is kept, even if it sits beside the table.
                    nonTableWords = words.Where(w => !tables.Any(t => w.BoundingBox.Bottom <= t.Top + 2 && w.BoundingBox.Bottom >= t.Bottom - 2)).ToList();
                }

                if (nonTableWords.Count > 0)
                {
                    var ordered = OrderWordsForReading(nonTableWords);

                    elements.AddRange(BuildParagraphsFromWords(ordered));
                }

                if (tables != null)
                {
                    foreach (PdfSimpleTable table in tables.Where(t => t.Rows != null && t.Rows.Count > 0).OrderByDescending(t => t.Top))
                    {
                        PdfStructuredElement tElem = new PdfStructuredElement { Table = table, Top = table.Top };
                        int insertAt = elements.FindIndex(e => e.Top < table.Top);
                        if (insertAt < 0)
                            elements.Add(tElem);
                        else
                            elements.Insert(insertAt, tElem);
                    }
                }
            }
            catch (Exception)
            {
            }
            return elements;
        }

        /// <summary>
        /// Orders PDF words in reading order. When column gutters are detected, the page
        /// is partitioned into column bands and read band-by-band (left column top-to-bottom,
        /// then the next column) instead of interleaving the columns by absolute Y.
        ///
        /// Pages without gutters use flat top-to-bottom, left-to-right ordering.
        /// </summary>
        private static List<UglyToad.PdfPig.Content.Word> OrderWordsForReading(List<UglyToad.PdfPig.Content.Word> words)
        {
            // The word list returned has the same words, reordered. Each word is placed by the
            // horizontal centre of its bounding box.
            var gutters = DetectColumnGutters(words);
            if (gutters.Count == 0)
            {
                return words.OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left).ToList();
            }

            // The MinValue and MaxValue sentinels turn n gutter positions into n+1 bands. Bands
            // are visited in list order, so the left-to-right reading of columns relies on the
            // gutters being in ascending x order.
            var boundaries = new List<double> { double.MinValue };
            boundaries.AddRange(gutters);
            boundaries.Add(double.MaxValue);

            var ordered = new List<UglyToad.PdfPig.Content.Word>();
            for (int band = 0; band < boundaries.Count - 1; band++)
            {
                double lo = boundaries[band];
                double hi = boundaries[band + 1];
                var bandWords = words
                    .Where(w =>
                    {
                        double cx = (w.BoundingBox.Left + w.BoundingBox.Right) / 2.0;
                        // Bands are half-open. A word whose centre falls exactly on a gutter goes
                        // to the right-hand band. With a gutter at 300, a word spanning 280 to 310
                        // has centre 295 and stays in the left band.
                        return cx >= lo && cx < hi;
                    })
                    .OrderByDescending(w => w.BoundingBox.Bottom)
                    .ThenBy(w => w.BoundingBox.Left)
                    .ToList();
                ordered.AddRange(bandWords);
            }
            return ordered;
        }
    }
}
