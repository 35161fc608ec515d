/*
 * Turns one input file into a PDF, and also supplies the XML parts of a minimal OpenDocument text
 * package. HandlePdfOutput first checks whether the input is a CDA clinical document. If so, it
 * renders the document through an XSLT stylesheet to HTML and then to PDF. Otherwise, or when that
 * fails, it branches on the extension to a converter for that format, usually LibreOffice first
 * with a native or text-extraction fallback. After a branch, optional metadata, compression and
 * splitting work on the file at outputPath, and compliance and password security follow for any
 * route that succeeded. GetOdtContent writes paragraph and span style names that GetOdtStyles
 * defines, and escapes span text through EscapeXml.
 */
using Selmelia.Utilities;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Security;
using System.Linq;
using System.Management;
using Markdig;
using System.Text;
using System.Web;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Point = System.Windows.Point;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Windows.Threading;
using NAudio.Wave;
using PdfSharpCore.Pdf;
using PdfSharpCore.Drawing;
using PdfSharpCore.Utils;
using SharpCompress.Readers;
using SharpCompress.Archives;
using Newtonsoft.Json;
using ClosedXML.Excel;
using Document = PdfSharpCore.Pdf.PdfDocument;
using PageSize = PdfSharpCore.PageSize;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;
using HtmlAgilityPack;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        #region ODT Helpers

        /// <summary>
        /// Returns a fixed styles document and takes no input. Its paragraph style names (Standard,
        /// Heading_20_1 to Heading_20_3, Preformatted) and text style names (Bold, Italic,
        /// Underline) are the exact strings GetOdtContent writes into text:style-name. Renaming one
        /// here without changing it there leaves paragraphs or spans pointing at a style that is
        /// not defined. The heading styles inherit from Standard and override only margins, size
        /// and weight; display-name carries the readable form of each heading name.
        /// </summary>
        private static string GetOdtStyles()
        {
            // Heading sizes step down 24pt, 20pt, 16pt from the 12pt body size. Preformatted keeps
            // the Standard margins but switches to a monospaced family at 10pt.
            return @"<?xml version=""1.0"" encoding=""UTF-8""?>
<office:document-styles xmlns:office=""urn:oasis:names:tc:opendocument:xmlns:office:1.0""
    xmlns:style=""urn:oasis:names:tc:opendocument:xmlns:style:1.0""
    xmlns:fo=""urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0""
    xmlns:text=""urn:oasis:names:tc:opendocument:xmlns:text:1.0""
    office:version=""1.2"">
    <office:styles>
        <style:style style:name=""Standard"" style:family=""paragraph"" style:class=""text"">
            <style:paragraph-properties fo:margin-top=""0pt"" fo:margin-bottom=""12pt""/>
            <style:text-properties fo:font-size=""12pt"" fo:font-family=""Liberation Sans""/>
        </style:style>
        <style:style style:name=""Heading_20_1"" style:display-name=""Heading 1"" style:family=""paragraph"" style:parent-style-name=""Standard"" style:class=""text"">
            <style:paragraph-properties fo:margin-top=""12pt"" fo:margin-bottom=""6pt""/>
            <style:text-properties fo:font-size=""24pt"" fo:font-weight=""bold""/>
        </style:style>
        <style:style style:name=""Heading_20_2"" style:display-name=""Heading 2"" style:family=""paragraph"" style:parent-style-name=""Standard"" style:class=""text"">
            <style:paragraph-properties fo:margin-top=""10pt"" fo:margin-bottom=""5pt""/>
            <style:text-properties fo:font-size=""20pt"" fo:font-weight=""bold""/>
        </style:style>
        <style:style style:name=""Heading_20_3"" style:display-name=""Heading 3"" style:family=""paragraph"" style:parent-style-name=""Standard"" style:class=""text"">
            <style:paragraph-properties fo:margin-top=""8pt"" fo:margin-bottom=""4pt""/>
            <style:text-properties fo:font-size=""16pt"" fo:font-weight=""bold""/>
        </style:style>
        <style:style style:name=""Preformatted"" style:family=""paragraph"" style:parent-style-name=""Standard"">
            <style:text-properties fo:font-family=""Liberation Mono"" fo:font-size=""10pt""/>
        </style:style>
        <style:style style:name=""Bold"" style:family=""text"">
            <style:text-properties fo:font-weight=""bold""/>
        </style:style>
        <style:style style:name=""Italic"" style:family=""text"">
            <style:text-properties fo:font-style=""italic""/>
        </style:style>
        <style:style style:name=""Underline"" style:family=""text"">
            <style:text-properties style:text-underline-style=""solid"" style:text-underline-width=""auto""/>
        </style:style>
    </office:styles>
</office:document-styles>";
        }

        /// <summary>
        /// Builds the content XML as one string. A fixed header declares the same namespaces the
        /// styles use, then each element becomes one text:p in list order, then the closing tags
        /// follow. An empty list yields a body with no paragraphs. Only the text of an element's
        /// spans is written, so an element with no spans becomes an empty paragraph of its chosen
        /// style.
        /// </summary>
        private static string GetOdtContent(List<OdtElement> elements)
        {
            var sb = new StringBuilder();

            sb.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
            sb.AppendLine(@"<office:document-content xmlns:office=""urn:oasis:names:tc:opendocument:xmlns:office:1.0""");
            sb.AppendLine(@"    xmlns:style=""urn:oasis:names:tc:opendocument:xmlns:style:1.0""");
            sb.AppendLine(@"    xmlns:text=""urn:oasis:names:tc:opendocument:xmlns:text:1.0""");
            sb.AppendLine(@"    xmlns:fo=""urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0""");
            sb.AppendLine(@"    office:version=""1.2"">");
            sb.AppendLine(@"    <office:body>");
            sb.AppendLine(@"        <office:text>");

            foreach (var element in elements)
            {
                // A heading level of 1 to 3 wins over the element type, so a preformatted element
                // with HeadingLevel 2 still gets Heading_20_2. Levels outside that range, such as
                // 0, 4 or -1, fall through to Preformatted when the type says so, and to Standard
                // otherwise. Example: HeadingLevel 3 gives "Heading_20_3".
                string styleName = "Standard";
                if (element.HeadingLevel > 0 && element.HeadingLevel <= 3)
                {
                    styleName = $"Heading_20_{element.HeadingLevel}";
                }
                else if (element.Type == OdtElementType.Preformatted)
                {
                    styleName = "Preformatted";
                }

                // Append rather than AppendLine keeps the opening tag, the spans and the closing
                // tag on one line, so no newline enters the paragraph's text.
                sb.Append($"            <text:p text:style-name=\"{styleName}\">");

                foreach (var span in element.Spans)
                {
                    // Only one text style is attached per span, and the precedence is Bold, then
                    // Italic, then Underline. Example: a span flagged both bold and italic is
                    // written with the Bold style alone.
                    if (span.Bold || span.Italic || span.Underline)
                    {
                        string spanStyle = span.Bold ? "Bold" : (span.Italic ? "Italic" : "Underline");
                        // The style names are fixed strings from this method, so only the span
                        // text needs escaping before it is placed between the tags.
                        sb.Append($"<text:span text:style-name=\"{spanStyle}\">{EscapeXml(span.Text)}</text:span>");
                    }
                    else
                    {
                        sb.Append(EscapeXml(span.Text));
                    }
                }

                sb.AppendLine("</text:p>");
            }

            sb.AppendLine(@"        </office:text>");
            sb.AppendLine(@"    </office:body>");
            sb.AppendLine(@"</office:document-content>");

            return sb.ToString();
        }

        /// <summary>
        /// Used for every span's text in GetOdtContent. Because both quote characters are escaped
        /// as well, the result also fits inside a double- or single-quoted attribute value.
        /// </summary>
        private static string EscapeXml(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // The ampersand must be replaced first; otherwise the "&" inside "&lt;" would become
            // "&amp;lt;". Example: "a<b&c" becomes "a&lt;b&amp;c". Null and empty input both
            // return an empty string.
            return text.Replace("&", "&amp;")
                       .Replace("<", "&lt;")
                       .Replace(">", "&gt;")
                       .Replace("\"", "&quot;")
                       .Replace("'", "&apos;");
        }

        #endregion

        #region PDF Output Handling

        /// <summary>
        /// Produces the PDF at outputPath and returns whether the conversion succeeded. Control
        /// runs in three phases: the dedicated CDA attempt, then the extension branch (reached only
        /// when that attempt did not succeed), then the compliance and security pass. The branch
        /// compares extensions with exact, case-sensitive equality, so inputExt is expected in
        /// lower case with its leading dot, e.g. ".docx"; only IsCdaDocument ignores case. The
        /// optional conversionOptions is passed on only to the ViaLibreOffice helpers.
        /// </summary>
        private static bool HandlePdfOutput(string inputPath, string inputExt, string outputPath,
            ConversionOptions.LayoutPreservation layoutOption, string fonts,
            bool watermarkEnabled, string watermarkText, ConversionOptions.WatermarkPosition watermarkPos,
            double watermarkOpacity, int watermarkSize, ConversionOptions.WatermarkType watermarkType,
            string watermarkColor, string watermarkImagePath, bool extractImagesToFolder, string imagesFolder,
            bool preserveHyperlinks, bool optimizeImages, string quality, bool splitDocumentEnabled,
            ConversionOptions.SplitType splitType, int splitHeadingLevel, string splitCustomPattern,
            string splitDocumentsFolder, int pagesPerDocument,
            ConversionOptions.MetadataHandling metadataHandling, string documentTitle, string documentAuthor,
            string documentSubject, string documentKeywords, ConversionOptions.CompressionLevel compression,
            bool preserveMetadata, string tempFolder, bool passwordProtected, string userPassword,
            string ownerPassword, ConversionOptions.EncryptionLevel encryption, bool allowPrinting,
            bool allowCopying, bool allowModifying, bool allowAnnotations,
            ConversionOptions.PdfCompliance pdfCompliance, bool autoDetectCdaStylesheet, string preferredCdaStylesheetId, string customCdaStylesheetPath, bool forcePdfAForCda, ConversionOptions conversionOptions = null)
        {
            // success carries the outcome through all three phases. usedDedicatedCdaPath is read
            // only when choosing the compliance level at the end.
            bool success = false;
            bool usedDedicatedCdaPath = false;

            // CDA detection comes before any extension branch, so an .xml file whose root element
            // is ClinicalDocument takes this route. If no stylesheet resolves or the transform
            // fails, success stays false and the same file continues into the extension branches
            // below.
            if (IsCdaDocument(inputPath, inputExt))
            {
                success = TryConvertCdaToPdf(inputPath, outputPath, layoutOption, fonts, watermarkEnabled, watermarkText,
                    watermarkPos, watermarkOpacity, watermarkSize, watermarkType, watermarkColor, watermarkImagePath,
                    optimizeImages, quality, autoDetectCdaStylesheet, preferredCdaStylesheetId, customCdaStylesheetPath);

                // Post-processing for CDA runs only after a successful render, in the order
                // metadata, compression, split. Each step works on the file already at outputPath,
                // so the split pieces come from the compressed file that carries the custom
                // metadata.
                if (success)
                {
                    usedDedicatedCdaPath = true;
                    if (metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
            }

            // Reached for every non-CDA input, and for a CDA input whose dedicated route did not
            // succeed.
            if (!success)
            {
                // Markdown is turned into an HTML fragment by the shared MarkdownPipeline.
                // BuildHtmlDocumentFromContent then wraps it in a full page with the layout, font
                // and watermark settings, and the page is rendered to PDF.
                if (IsMarkdownExtension(inputExt))
                {
                    string markdown = File.ReadAllText(inputPath);
                    string htmlContent = Markdig.Markdown.ToHtml(markdown, MarkdownPipeline);
                    string fullHtml = BuildHtmlDocumentFromContent(htmlContent, layoutOption, fonts, watermarkEnabled,
                        watermarkText, watermarkPos, watermarkOpacity, watermarkSize);

                    // Passing the Markdown file's folder lets relative image paths in the rendered
                    // HTML resolve next to the source file.
                    string htmlSourceDirectory = Path.GetDirectoryName(inputPath);
                    success = GeneratePdfFromHtml(fullHtml, outputPath, quality, layoutOption.ToString(), fonts,
                        watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize,
                        watermarkType, watermarkColor, watermarkImagePath, htmlSourceDirectory, optimizeImages);

                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (success && compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (success && splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
                else if (inputExt == ".pdf")
                {
                    // A PDF input is never re-rendered here. With a watermark,
                    // ConvertPdfToPdfWithWatermark rewrites it; without one, the file is copied
                    // unchanged.
                    if (watermarkEnabled)
                    {
                        success = ConvertPdfToPdfWithWatermark(inputPath, outputPath, watermarkEnabled, watermarkText,
                            watermarkPos.ToString(), watermarkOpacity, watermarkSize, watermarkType, watermarkColor,
                            watermarkImagePath);
                    }
                    else
                    {
                        // The true argument lets File.Copy replace an existing file at outputPath
                        // instead of throwing.
                        File.Copy(inputPath, outputPath, true);
                        success = true;
                    }

                    if (metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
                else if (inputExt == ".html")
                {
                    // Step 1: Try LibreOffice direct HTML → PDF first
                    try
                    {
                        // conversionOptions reaches LibreOffice exactly as the caller passed it,
                        // which may be null because the parameter defaults to null.
                        success = ConvertHtmlToPdfViaLibreOffice(inputPath, outputPath, conversionOptions);
                        
                        // Treat a missing or empty output file as a failed conversion
                        if (!success || !File.Exists(outputPath) || new FileInfo(outputPath).Length <= 0)
                        {
                            success = false;
                        }
                    }
                    catch (Exception loEx)
                    {
                        success = false;
                    }

                    // Step 2: Fall back to native HTML-to-PDF
                    if (!success)
                    {
                        // Trimming removes leading whitespace that would defeat the prefix test
                        // below. Example: a file starting with "<p>Hello" matches neither prefix
                        // and is wrapped; one starting with "<HTML>" matches, because the test
                        // ignores case.
                        string htmlContent = File.ReadAllText(inputPath).Trim();

                        // Check if HTML doesn't have proper doctype or structure
                        if (!htmlContent.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) &&
                            !htmlContent.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
                        {
                            // Wrap fragment in proper HTML structure
                            StringBuilder wrappedHtml = new StringBuilder();
                            wrappedHtml.AppendLine("<!DOCTYPE html>");
                            wrappedHtml.AppendLine("<html>");
                            wrappedHtml.AppendLine("<head>");
                            wrappedHtml.AppendLine("  <meta charset=\"UTF-8\">");
                            wrappedHtml.AppendLine("  <title>Converted Document</title>");
                            wrappedHtml.AppendLine("  <style>");
                            // ApplyHtmlLayoutStyles appends CSS into the same builder, so it has
                            // to run after the opening style tag and before the closing one.
                            ApplyHtmlLayoutStyles(wrappedHtml, layoutOption, fonts);
                            wrappedHtml.AppendLine("  </style>");
                            wrappedHtml.AppendLine("</head>");
                            wrappedHtml.AppendLine("<body>");
                            wrappedHtml.AppendLine("  <div class=\"content\">");
                            // The fragment is inserted as markup without escaping, so its tags
                            // become part of the page body.
                            wrappedHtml.AppendLine(htmlContent);
                            wrappedHtml.AppendLine("  </div>");
                            wrappedHtml.AppendLine("</body>");
                            wrappedHtml.AppendLine("</html>");

                            htmlContent = wrappedHtml.ToString();
                        }

                        // Get the directory of the source HTML file for resolving local images
                        string htmlSourceDirectory = Path.GetDirectoryName(inputPath);

                        success = GeneratePdfFromHtml(htmlContent, outputPath, quality, layoutOption.ToString(),
                            fonts, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity,
                            watermarkSize, watermarkType, watermarkColor, watermarkImagePath, htmlSourceDirectory, optimizeImages);
                    }

                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }


                }
                else if (Selmelia.Utilities.DjvuUtility.IsDjvuExtension(inputExt))
                {
                    // DjVu and image inputs hand the compression level straight to their
                    // converters rather than through CompressPdf, and neither branch splits its
                    // result.
                    success = ConvertDjvuToPdf(inputPath, outputPath, quality, watermarkEnabled, watermarkText,
                        watermarkPos.ToString(), watermarkOpacity, watermarkSize, compression, watermarkType,
                        watermarkColor, watermarkImagePath);

                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }
                }
                else if (IsImageExtension(inputExt))
                {
                    // A single image is passed as a one-element array because ConvertImagesToPdf
                    // takes a list of paths.
                    success = ConvertImagesToPdf(
                        new string[] { inputPath }, outputPath, quality,
                        watermarkEnabled, watermarkText, watermarkPos.ToString(),
                        watermarkOpacity, watermarkSize, compression, watermarkType, watermarkColor, watermarkImagePath);

                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }
                }
                else if (CadInputs.Contains(inputExt))
                {
                    // CAD inputs, matched by membership in CadInputs, are drawn by
                    // TryConvertDxfToPdf, which receives no layout, font or watermark settings.
                    // Metadata and compression may follow, but there is no split.
                    success = TryConvertDxfToPdf(inputPath, outputPath);
                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }
                    if (success && compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }
                }
                else if (inputExt == ".docx")
                {
                    // Step 1: Try LibreOffice direct conversion
                    success = ConvertDocxToPdfViaLibreOffice(inputPath, outputPath, conversionOptions);

                    // Step 2: Fallback to native conversion when LibreOffice failed.
                    // This is lossy, so we surface a warning so the user knows.
                    if (!success || !File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                    {
                        // The warning is logged before the native attempt, so it appears whether
                        // or not the fallback then succeeds.
                        DocumentProcessor.ConversionErrorHandler.LogWarning(
                            "DOCX to PDF",
                            "LibreOffice unavailable for DOCX conversion. Using native fallback — text, tables, and basic styles are preserved, but exact layout and some embedded images may differ.");
                        // The native DOCX route receives the full set of layout, font, watermark,
                        // quality and image options, unlike the PPTX fallback.
                        success = ConvertDocxToPdfNative(inputPath, outputPath, layoutOption, fonts,
                            watermarkEnabled, watermarkText, watermarkPos, watermarkOpacity, watermarkSize,
                            watermarkType, watermarkColor, watermarkImagePath, quality, optimizeImages);
                    }

                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (success && compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (success && splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
                else if (inputExt == ".pptx")
                {
                    // Step 1: Try LibreOffice direct conversion
                    try
                    {
                        // Any exception from LibreOffice counts as a failure here. Only the
                        // returned flag decides whether the fallback runs.
                        success = ConvertPptxToPdfViaLibreOffice(inputPath, outputPath, conversionOptions);
                    }
                    catch (Exception loEx)
                    {
                        success = false;
                    }

                    // Step 2: Fallback to native text-only conversion.
                    // NOTE: images and formatting will NOT be in this fallback;
                    // surface a warning rather than silently dropping fidelity.
                    if (!success)
                    {
                        DocumentProcessor.ConversionErrorHandler.LogWarning(
                            "PPTX to PDF",
                            "LibreOffice unavailable for PPTX conversion. Using text-only fallback — images and formatting will not be preserved.");
                        try
                        {
                            // The text-only fallback gets the fixed quality "High" rather than the
                            // caller's quality, and no layout, font or watermark settings. An
                            // exception from it leaves success false.
                            success = ConvertPptxToPdfNative(inputPath, outputPath, "High");
                        }
                        catch (Exception fbEx)
                        {
                            success = false;
                        }
                    }

                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (success && compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (success && splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
                else if (inputExt == ".xlsx")
                {
                    // Step 1: Try LibreOffice direct conversion
                    try
                    {
                        success = ConvertXlsxToPdfViaLibreOffice(inputPath, outputPath, conversionOptions);
                    }
                    catch (Exception loEx)
                    {
                        success = false;
                    }

                    // Step 2: Fallback to native text extraction
                    if (!success)
                    {
                        DocumentProcessor.ConversionErrorHandler.LogWarning(
                            "XLSX to PDF",
                            "LibreOffice unavailable for XLSX conversion. Using text/table fallback — formulas, cell values, and sheet names will be preserved, but exact spreadsheet layout may not.");
                        // The fallback extracts cell text, formats it, and renders it as plain
                        // text through GeneratePdfFromText; see ConvertXlsxToPdfNative below.
                        success = ConvertXlsxToPdfNative(inputPath, outputPath, quality, layoutOption, fonts, watermarkEnabled, watermarkText,
                            watermarkPos, watermarkOpacity, watermarkSize, watermarkType, watermarkColor, watermarkImagePath);
                    }

                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (success && compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (success && splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
                else if (inputExt == ".odt")
                {
                    // Step 1: Try LibreOffice direct ODT → PDF
                    success = ConvertOdtToPdfViaLibreOffice(inputPath, outputPath, conversionOptions);

                    // Step 2: Fallback to native text extraction
                    if (!success || !File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                    {
                        DocumentProcessor.ConversionErrorHandler.LogWarning(
                            "ODT to PDF",
                            "LibreOffice unavailable for ODT conversion. Using native fallback — text is preserved, but exact layout and embedded images may differ.");
                        // ODT and RTF share this fallback, which receives inputExt along with the
                        // path and the usual layout and watermark options.
                        success = TryConvertToPdfViaNativeTextExtraction(inputPath, inputExt, outputPath, layoutOption, fonts,
                            quality, watermarkEnabled, watermarkText, watermarkPos, watermarkOpacity,
                            watermarkSize, watermarkType, watermarkColor, watermarkImagePath);
                    }


                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (success && compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (success && splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
                else if (inputExt == ".ods")
                {
                    // Try LibreOffice direct ODS → PDF
                    success = ConvertOdsToPdfViaLibreOffice(inputPath, outputPath, conversionOptions);

                    // ODS has no fallback here. When LibreOffice reports failure, success stays
                    // false and none of the following steps run.
                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (success && compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (success && splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
                else if (inputExt == ".odp")
                {
                    // Only LibreOffice supports ODP conversion
                    success = ConvertOdpToPdfViaLibreOffice(inputPath, outputPath, conversionOptions);

                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (success && compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (success && splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
                else if (inputExt == ".rtf")
                {
                    success = ConvertRtfToPdfViaLibreOffice(inputPath, outputPath, conversionOptions);

                    // As in the DOCX and ODT branches, a reported success is overridden when the
                    // output file is missing or empty, so only a non-empty file counts as
                    // converted.
                    if (!success || !File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                    {
                        DocumentProcessor.ConversionErrorHandler.LogWarning(
                            "RTF to PDF",
                            "LibreOffice unavailable for RTF conversion. Using native fallback — text is preserved, but rich formatting may differ.");
                        success = TryConvertToPdfViaNativeTextExtraction(inputPath, inputExt, outputPath, layoutOption, fonts,
                            quality, watermarkEnabled, watermarkText, watermarkPos, watermarkOpacity,
                            watermarkSize, watermarkType, watermarkColor, watermarkImagePath);
                    }

                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (success && compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (success && splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
                else if (inputExt == ".numbers" || inputExt == ".pages" || inputExt == ".key")
                {
                    // Up to three attempts run in turn, each only if the previous ones did not
                    // succeed. First the package is read as a ZIP and its text extracted; next
                    // LibreOffice converts it if installed; last, text is scraped from the raw
                    // bytes. Each attempt swallows its own exceptions, so a failure in one still
                    // lets the next run.
                    try
                    {
                        string extractedText = null;
                        using (var archive = ZipFile.OpenRead(inputPath))
                        {
                            if (inputExt == ".numbers")
                            {
                                extractedText = ExtractNumbersText(archive);
                                // Only .numbers with Preserve layout is laid out as a table. Every
                                // other combination goes through ApplyTextLayoutFormatting, which
                                // replaces the string through the ref parameter.
                                if (layoutOption == ConversionOptions.LayoutPreservation.Preserve)
                                    extractedText = FormatSpreadsheetTextAsTable(extractedText);
                                else
                                    ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                            }
                            else if (inputExt == ".pages")
                            {
                                extractedText = ExtractPagesText(archive);
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                            }
                            else // .key
                            {
                                extractedText = ExtractKeyText(archive);
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                            }
                        }
                        
                        // Whitespace-only extraction leaves success false, which hands the file to
                        // LibreOffice instead of producing an empty PDF.
                        if (!string.IsNullOrWhiteSpace(extractedText))
                        {
                            success = GeneratePdfFromText(extractedText, outputPath, quality,
                                layoutOption.ToString(), fonts, watermarkEnabled, watermarkText,
                                watermarkPos.ToString(), watermarkOpacity, watermarkSize,
                                watermarkType, watermarkColor, watermarkImagePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        success = false;
                    }

                    if (!success && Selmelia.Utilities.LibreOfficeUtility.IsLibreOfficeInstalled())
                    {
                        try
                        {
                            // LibreOffice writes into a private folder, so a file of the user's
                            // named like its output is never replaced.
                            string outDir = Path.Combine(Path.GetTempPath(), $"selmelia_lo_{Guid.NewGuid():N}");
                            // The converter writes into a fresh, uniquely named temporary folder.
                            // It is awaited synchronously, and ConfigureAwait(false) means its
                            // continuation does not need the caller's synchronization context
                            // while this thread blocks.
                            var res = Selmelia.Utilities.LibreOfficeUtility.ConvertAsync(inputPath, "pdf", outDir).ConfigureAwait(false).GetAwaiter().GetResult();
                            // Item1 of the result tuple is the converter's success flag; no other
                            // item is read.
                            bool loSuccess = res.Item1;
                            
                            // The result is expected in outDir under the input's base name.
                            // Example: "Budget.numbers" gives "Budget.pdf" in outDir. That file
                            // is moved to outputPath.
                            string loOutFile = Path.Combine(outDir, Path.GetFileNameWithoutExtension(inputPath) + ".pdf");
                            if (loSuccess && File.Exists(loOutFile))
                            {
                                // The case-insensitive comparison prevents moving the file onto
                                // itself. Because outDir is new, it can match only if outputPath
                                // points into that same folder.
                                if (!string.Equals(loOutFile, outputPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (File.Exists(outputPath))
                                    {
                                        // File.Move with two arguments throws when the destination
                                        // exists, so an existing output file is deleted first.
                                        File.Delete(outputPath);
                                    }
                                    File.Move(loOutFile, outputPath);
                                }
                                success = true;
                            }
                            // The temporary folder is removed whether or not a PDF was found. A
                            // failure to delete it is ignored, so it cannot turn a finished
                            // conversion into a failure.
                            try { Directory.Delete(outDir, recursive: true); } catch { }
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    if (!success)
                    {
                        try
                        {
                            // This is the last resort: text scraped directly from the file's
                            // bytes, reformatted for the layout option and rendered as plain text.
                            string fallbackText = ExtractBinaryDocumentText(inputPath);
                            if (!string.IsNullOrWhiteSpace(fallbackText))
                            {
                                ApplyTextLayoutFormatting(ref fallbackText, layoutOption);
                                success = GeneratePdfFromText(fallbackText, outputPath, quality,
                                    layoutOption.ToString(), fonts, watermarkEnabled, watermarkText,
                                    watermarkPos.ToString(), watermarkOpacity, watermarkSize,
                                    watermarkType, watermarkColor, watermarkImagePath);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    if (success && metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (success && compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (success && splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
                else
                {
                    // Fallback: convert to text first, then to PDF
                    string tempTextPath = Path.Combine(tempFolder, "temp.txt");
                    // The intermediate text pass carries no watermark (ConvertDocumentAsync takes
                    // none), so it is applied only once, when the text is rendered to PDF below. OCR
                    // is off, fixed to English with the basic engine.
                    bool textSuccess = ConvertDocumentAsync(
                        inputPath,
                        tempTextPath,
                        quality,
                        layoutOption.ToString(),
                        fonts,
                        preserveHyperlinks,
                        optimizeImages,
                        extractImagesToFolder,
                        imagesFolder,
                        preserveMetadata,
                        metadataHandling,
                        documentTitle,
                        documentAuthor,
                        documentSubject,
                        documentKeywords,
                        splitDocumentEnabled,
                        splitType,
                        pagesPerDocument,
                        splitHeadingLevel,
                        splitCustomPattern,
                        splitDocumentsFolder,
                        compression,
                        passwordProtected: passwordProtected,
                        userPassword: userPassword,
                        ownerPassword: ownerPassword,
                        encryption: encryption,
                        allowPrinting: allowPrinting,
                        allowCopying: allowCopying,
                        allowModifying: allowModifying,
                        allowAnnotations: allowAnnotations,
                        pdfCompliance: pdfCompliance,
                        autoDetectCdaStylesheet: autoDetectCdaStylesheet,
                        preferredCdaStylesheetId: preferredCdaStylesheetId,
                        customCdaStylesheetPath: customCdaStylesheetPath,
                        forcePdfAForCda: forcePdfAForCda,
                        useOCR: false,
                        ocrLanguage: "eng",
                        ocrEngine: ConversionOptions.OCREngineType.Basic,
                        conversionOptions: null).ConfigureAwait(false).GetAwaiter().GetResult().Item1;

                    // A failed text pass ends the method with an exception instead of a false
                    // result, so neither the compliance step nor the security step runs for this
                    // input.
                    if (!textSuccess)
                        throw new Exception("Intermediate text conversion failed for PDF generation.");

                    success = GeneratePdfFromText(File.ReadAllText(tempTextPath), outputPath, quality,
                        layoutOption.ToString(), fonts, watermarkEnabled, watermarkText,
                        watermarkPos.ToString(), watermarkOpacity, watermarkSize, watermarkType,
                        watermarkColor, watermarkImagePath);

                    if (metadataHandling == ConversionOptions.MetadataHandling.Custom)
                    {
                        ApplyPdfMetadata(outputPath, documentTitle, documentAuthor, documentSubject, documentKeywords);
                    }

                    if (compression != ConversionOptions.CompressionLevel.None)
                    {
                        CompressPdf(outputPath, compression);
                    }

                    if (splitDocumentEnabled)
                    {
                        SplitPdfDocument(outputPath, splitType, pagesPerDocument, splitHeadingLevel,
                            splitCustomPattern, splitDocumentsFolder);
                    }
                }
            }

            // PDF/A-2b is forced only when all three hold: the CDA route produced the file, the
            // caller asked for no compliance, and forcePdfAForCda is set. Example: a CDA rendered
            // through XSLT with compliance None and the flag on gets PdfA2b. The same file
            // rendered by a fallback branch keeps None.
            var effectiveCompliance = pdfCompliance;
            if (usedDedicatedCdaPath && effectiveCompliance == ConversionOptions.PdfCompliance.None && forcePdfAForCda)
            {
                effectiveCompliance = ConversionOptions.PdfCompliance.PdfA2b;
            }

            // Compliance comes before encryption because PDF/A does not allow encrypted files.
            // Applying security last also makes it the final change written to the output.
            if (success && effectiveCompliance != ConversionOptions.PdfCompliance.None)
            {
                TryApplyPdfCompliance(outputPath, effectiveCompliance);
            }

            if (success && passwordProtected)
            {
                ApplyPdfSecurity(outputPath, userPassword, ownerPassword, encryption, allowPrinting,
                    allowCopying, allowModifying, allowAnnotations);
            }

            return success;
        }

        /// <summary>
        /// Everything runs inside a try, so any failure returns false rather than throwing. Text
        /// comes from up to three extractors of decreasing richness. Preserve lays it out as a
        /// table; other options reformat it in place. It is then rendered as plain text to PDF with
        /// the caller's watermark settings.
        /// </summary>
        private static bool ConvertXlsxToPdfNative(string inputPath, string outputPath,
            string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts,
            bool watermarkEnabled, string watermarkText,
            ConversionOptions.WatermarkPosition watermarkPos, double watermarkOpacity, int watermarkSize,
            ConversionOptions.WatermarkType watermarkType, string watermarkColor, string watermarkImagePath)
        {
            try
            {
                string xlsxText;
                try
                {
                    // The preferred extraction includes formulas from every sheet. If it throws, the
                    // plain ZIP-based extractor is tried instead. An exception from that extractor
                    // reaches the outer handler, and the method returns false.
                    xlsxText = ExtractXlsxTextEnhanced(inputPath, preserveFormulas: true, processAllSheets: true, selectedSheets: null);
                }
                catch (Exception loEx)
                {
                    using (var archive = ZipFile.OpenRead(inputPath))
                    {
                        xlsxText = ExtractXlsxText(archive);
                    }
                }

                // Fallback to binary text extraction
                if (string.IsNullOrWhiteSpace(xlsxText))
                {
                    xlsxText = ExtractBinaryDocumentText(inputPath);
                }

                // If even the byte scan yields no text, no PDF is written and the caller falls
                // back to its own failure handling.
                if (string.IsNullOrWhiteSpace(xlsxText))
                    return false;

                if (layoutOption == ConversionOptions.LayoutPreservation.Preserve)
                    xlsxText = FormatSpreadsheetTextAsTable(xlsxText);
                else
                    ApplyTextLayoutFormatting(ref xlsxText, layoutOption);

                return GeneratePdfFromText(xlsxText, outputPath, quality, layoutOption.ToString(),
                    fonts, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize,
                    watermarkType, watermarkColor, watermarkImagePath);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Decides by extension for .cda and by content for .xml. A .cda path that exists is
        /// accepted without being read. An .xml file is accepted only when its root element is
        /// named ClinicalDocument. A null or blank path, a missing file or any other extension
        /// gives false.
        /// </summary>
        private static bool IsCdaDocument(string inputPath, string inputExt)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return false;
            }

            if (string.Equals(inputExt, ".cda", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.Equals(inputExt, ".xml", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                // Ignoring DTDs lets a file with a DOCTYPE be read instead of rejected. Skipping
                // comments and whitespace brings the reader straight to element nodes.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    IgnoreComments = true,
                    IgnoreWhitespace = true
                };

                using (var reader = XmlReader.Create(inputPath, settings))
                {
                    // The loop returns at the first element node, so only the root is ever
                    // examined. A file with no elements ends the loop and falls through to false.
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }

                        // LocalName drops any namespace prefix, and the comparison ignores case.
                        // Example: a root written as hl7:ClinicalDocument or clinicaldocument both
                        // match.
                        return reader.LocalName.Equals("ClinicalDocument", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception ex)
            {
                // Fall through to false when XML cannot be inspected.
            }

            return false;
        }

        /// <summary>
        /// Renders the CDA through the stylesheet chosen by ResolveCdaStylesheetPath, producing
        /// HTML that is then turned into PDF like any other HTML page. Returns false when no
        /// stylesheet path is found, when the transform yields only whitespace, or when any step
        /// inside the try throws.
        /// </summary>
        private static bool TryConvertCdaToPdf(string inputPath, string outputPath,
            ConversionOptions.LayoutPreservation layoutOption, string fonts,
            bool watermarkEnabled, string watermarkText,
            ConversionOptions.WatermarkPosition watermarkPos, double watermarkOpacity, int watermarkSize,
            ConversionOptions.WatermarkType watermarkType, string watermarkColor, string watermarkImagePath,
            bool optimizeImages, string quality,
            bool autoDetectStylesheet, string preferredStylesheetId, string customStylesheetPath)
        {
            string stylesheetPath = ResolveCdaStylesheetPath(inputPath, autoDetectStylesheet,
                preferredStylesheetId, customStylesheetPath);

            if (string.IsNullOrWhiteSpace(stylesheetPath))
            {
                return false;
            }

            try
            {
                var transform = new System.Xml.Xsl.XslCompiledTransform();

                // Both the XSLT document() function and embedded script blocks are disabled, so a
                // stylesheet that depends on either will not work here.
                var stylesheetSettings = new System.Xml.Xsl.XsltSettings(enableDocumentFunction: false,
                    enableScript: false);

                // The resolver lets xsl:import and xsl:include references resolve relative to the
                // stylesheet's own location.
                var resolver = new XmlUrlResolver();
                transform.Load(stylesheetPath, stylesheetSettings, resolver);

                string htmlOutput;

                using (var writer = new StringWriter())
                {
                    var writerSettings = new XmlWriterSettings
                    {
                        OmitXmlDeclaration = true,
                        ConformanceLevel = ConformanceLevel.Auto,
                        Encoding = Encoding.UTF8
                    };
 
                    using (var xwriter = XmlWriter.Create(writer, writerSettings))
                    {
                        string xmlSourcePath = inputPath;
                        XmlReaderSettings readerSettings = new XmlReaderSettings();
                        readerSettings.DtdProcessing = DtdProcessing.Ignore;
                        readerSettings.IgnoreWhitespace = true;
                        readerSettings.IgnoreComments = true;
                        // The source is read with DTDs ignored and with comments and insignificant
                        // whitespace dropped, matching the settings IsCdaDocument uses to detect
                        // it.
                        using (var xreader = XmlReader.Create(xmlSourcePath, readerSettings))
                        {
                            transform.Transform(xreader, xwriter);
                            // Flushing before reading the StringWriter matters: output still
                            // buffered in the XmlWriter would otherwise be missing from
                            // htmlOutput.
                            xwriter.Flush();
                            htmlOutput = writer.ToString();
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(htmlOutput))
                {
                    return false;
                }

                // Relative image references in the rendered HTML resolve against the folder that
                // holds the CDA file.
                string htmlSourceDirectory = Path.GetDirectoryName(inputPath);

                return GeneratePdfFromHtml(htmlOutput, outputPath, quality, layoutOption.ToString(), fonts,
                    watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize,
                    watermarkType, watermarkColor, watermarkImagePath, htmlSourceDirectory, optimizeImages);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        #endregion
    }
}
