/*
 * Converts PDF and ODT files to DOCX and builds DOCX packages from plain text or HTML. For PDF,
 * ConvertPdfToDocx tries a series of strategies in order and returns on the first one that
 * succeeds. The order is LibreOffice when quality or layout settings favour it, then OCR if
 * requested, then page-by-page text and image extraction with a plausibility check. After that it
 * falls back to joined page text, then plain-text extraction, and finally LibreOffice again.
 * CreateDocxFromText turns blank-line-separated blocks into paragraphs. CreateDocxFromHtml
 * registers heading styles first and then walks the parsed HTML tree recursively, dispatching on
 * tag name to the Add* helpers.
 */
using Selmelia.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocBody = DocumentFormat.OpenXml.Wordprocessing.Body;
using File = System.IO.File;
using Path = System.IO.Path;
using Document = DocumentFormat.OpenXml.Wordprocessing.Document;
using BottomBorder = DocumentFormat.OpenXml.Wordprocessing.BottomBorder;

namespace Selmelia.Modules
{
    /// <summary>
    /// Handles document file conversions (txt, rtf, docx, pdf, epub, other Office via LibreOffice, etc.).
    /// </summary>
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Returns true as soon as any strategy produces a file. Exceptions are logged and turned
        /// into false. The fonts and preserveHyperlinks arguments are used only by the
        /// TryExtractPlainText call when no pages were extracted.
        /// </summary>
        private static bool ConvertPdfToDocx(string inputPath, string outputPath, string tempFolder, string quality,
            ConversionOptions.LayoutPreservation layoutOption, string fonts,
            bool preserveHyperlinks, bool optimizeImages,
            bool useOCR = false, string ocrLanguage = "eng", ConversionOptions conversionOptions = null)
        {
            try
            {
                // Same rationale as ConvertOdtToDocx: when quality is High or the user explicitly wants
                // layout preserved, LibreOffice's PDF renderer produces far better results than the
                // PdfPig text + image extraction path. Try it first and fall through on failure.
                if (!useOCR && ShouldPreferLibreOfficeForPdfToDocx(quality, layoutOption))
                {
                    if (ConvertPdfToDocxViaLibreOffice(inputPath, outputPath, conversionOptions))
                    {
                        return true;
                    }
                }

                if (useOCR)
                {
                    // A null tempFolder falls back to the system temp directory; the same rule is
                    // applied to every later use of tempFolder except the TryExtractPlainText
                    // call.
                    string tempBase = Path.Combine(tempFolder ?? Path.GetTempPath(), "ocr_output");
                    var ocrTask = Selmelia.Utilities.TesseractUtility.ExtractTextAsync(inputPath, tempBase, ocrLanguage ?? "eng");
                    // Blocks synchronously on the async OCR call. A fault inside the task surfaces
                    // as an AggregateException, which the outer catch logs.
                    ocrTask.Wait();
                    var ocrResult = ocrTask.Result;
                    // Only Item1 (success flag) and Item3 (recognised text) of the OCR result
                    // tuple are used here.
                    bool ocrSuccess = ocrResult.Item1;
                    string ocrText = ocrResult.Item3;

                    if (ocrSuccess && !string.IsNullOrWhiteSpace(ocrText))
                    {
                        // OCR output goes through the plain-text builder, so the DOCX carries no
                        // images or layout from the PDF.
                        return CreateDocxFromText(outputPath, ocrText);
                    }

                    // OCR failed, fall back to normal extraction
                }

                // Reached both when OCR was not requested and when it was requested but returned
                // nothing usable.
                List<PdfPageContent> pages = ExtractPdfPagesWithImages(inputPath, tempFolder ?? Path.GetTempPath(), conversionOptions);

                // Computed before any page rendering below, so it reflects only images that the
                // extraction itself found.
                bool hasImages = pages.Any(p => p.Images != null && p.Images.Count > 0);

                // The automatic OCR attempt is skipped when the user already requested OCR, since
                // that attempt has just failed.
                if (!useOCR && pages.Count > 0)
                {
                    // Implausible text in an image-free PDF: try OCR, otherwise render the pages as images.
                    if (PdfTextYieldLooksImplausible(pages.Select(p => p.Text), pages.Count) && !hasImages)
                    {
                        var ocrTry = TryAutoOcrPdfText(inputPath);
                        // The OCR result is checked again with the same page count, so a thin or
                        // garbled OCR result does not replace the extracted pages.
                        if (!string.IsNullOrWhiteSpace(ocrTry) && !PdfTextYieldLooksImplausible(new[] { ocrTry }, pages.Count))
                        {
                            // Extracted page images are deleted before the early return because
                            // the text-only document does not use them.
                            CleanupTempImages(pages);
                            return CreateDocxFromText(outputPath, ocrTry);
                        }

                        // The return value is ignored, so the page-based build below runs whether
                        // or not rendering succeeded.
                        TryRenderPdfPagesAsImages(inputPath, tempFolder ?? Path.GetTempPath(), pages, 150);
                    }
                }

                if (pages.Count > 0)
                {
                    // Temp images are cleaned up right after the build, whether it succeeded or
                    // not, so every fallback below works from page text only.
                    bool creationSuccess = CreateDocxFromPdfPages(outputPath, pages, optimizeImages, quality);
                    CleanupTempImages(pages);

                    if (!creationSuccess)
                    {
                        // Fallback to text-based conversion if pages approach fails
                        string allText = string.Join("\n\n", pages.Where(p => !string.IsNullOrWhiteSpace(p.Text)).Select(p => p.Text));
                        if (!string.IsNullOrWhiteSpace(allText))
                        {
                            creationSuccess = CreateDocxFromText(outputPath, allText);
                            if (creationSuccess)
                            {
                                return true;
                            }
                        }
                        // LibreOffice is tried again here even if the preference check at the top
                        // already tried it and it failed.
                        creationSuccess = ConvertPdfToDocxViaLibreOffice(inputPath, outputPath, conversionOptions);
                        if (creationSuccess)
                        {
                            return true;
                        }
                        ConversionErrorHandler.LogError(
                            "PDF to DOCX",
                            new InvalidOperationException("Failed to create DOCX from extracted PDF pages."),
                            continueOnError: true);
                    }
                    // At this point the value is either true from the page build or false after
                    // the error has been logged.
                    return creationSuccess;
                }

                // Reached only when extraction yielded zero pages: plain-text extraction is tried
                // first, then LibreOffice as the last resort.
                string plainText = TryExtractPlainText(inputPath, ".pdf", tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                if (!string.IsNullOrEmpty(plainText))
                {
                    return CreateDocxFromText(outputPath, plainText);
                }

                if (ConvertPdfToDocxViaLibreOffice(inputPath, outputPath, conversionOptions))
                {
                    return true;
                }

                ConversionErrorHandler.LogError(
                    "PDF to DOCX",
                    new InvalidOperationException("Could not extract any content from the PDF. The file may be scanned/image-only (try enabling OCR) or corrupted."),
                    continueOnError: true);
                return false;
            }
            catch (Exception ex)
            {
                // Covers failures in every strategy above, including the blocking OCR wait.
                ConversionErrorHandler.LogError("PDF to DOCX", ex, continueOnError: true);
                return false;
            }
        }

        /// <summary>
        /// Decides whether to skip the PdfPig text + image extraction path and go straight to LibreOffice.
        /// True when: user asked for High quality, chose Preserve layout, or chose Auto (which we resolve
        /// as "prefer fidelity when LibreOffice is available").
        /// </summary>
        private static bool ShouldPreferLibreOfficeForPdfToDocx(string quality, ConversionOptions.LayoutPreservation layoutOption)
        {
            // The quality comparison ignores case, and a null quality simply compares unequal
            // rather than throwing.
            if (string.Equals(quality, "High", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Only Preserve and Auto favour LibreOffice; any other layout option keeps the
            // extraction path unless quality is High.
            return layoutOption == ConversionOptions.LayoutPreservation.Preserve
                || layoutOption == ConversionOptions.LayoutPreservation.Auto;
        }

        /// <summary>
        /// Passes the target extension "docx" and the source extension ".odt", plus a text-only
        /// fallback delegate. The fallback counts as success only when extraction yields non-empty
        /// text and the DOCX write succeeds.
        /// </summary>
        private static bool ConvertOdtToDocx(string inputPath, string outputPath, string tempFolder,
            string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts,
            bool preserveHyperlinks, bool optimizeImages)
        {
            try
            {
                // LibreOffice (CLI) produces far higher-fidelity ODT->DOCX than our extract-then-rebuild
                // path. Try it first and fall back to text-only export when the export fails,
                // so the conversion still succeeds, just without formatting.
                return ConvertViaLibreOffice(
                    inputPath,
                    outputPath,
                    "docx",
                    ".odt",
                    () =>
                    {
                        string text = TryExtractPlainText(inputPath, ".odt", tempFolder, quality,
                            layoutOption, fonts, preserveHyperlinks, optimizeImages);
                        return !string.IsNullOrEmpty(text) && CreateDocxFromText(outputPath, text);
                    },
                    null);
            }
            catch (Exception)
            {
                // Unlike the PDF path, exceptions here are swallowed without logging.
                return false;
            }
        }

        /// <summary>
        /// Builds a single main part with no style part. Each blank-line-separated block becomes
        /// one paragraph, and single newlines inside a block become line breaks within one run.
        /// </summary>
        private static bool CreateDocxFromText(string outputPath, string text)
        {
            try
            {
                using (DocumentFormat.OpenXml.Packaging.WordprocessingDocument wordDoc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(outputPath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                {
                    DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
                    mainPart.Document = new Document();
                    DocBody body = new DocBody();
                    // CRLF must be replaced before lone CR. With the reverse order, "a\r\nb" would
                    // become "a\n\nb" and be split into two paragraphs instead of "a\nb".
                    string normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n");
                    // A paragraph boundary is a newline, optional spaces or tabs, then another
                    // newline. "A\nB\n \nC" gives the blocks "A\nB" and "C". With "A\n\n\nB" the
                    // second block is "\nB", which produces a leading break before B.
                    string[] paragraphChunks = Regex.Split(normalized, @"\n[ \t]*\n");
                    bool appendedAnyBlock = false;
                    foreach (string chunk in paragraphChunks)
                    {
                        // Whitespace-only blocks add no paragraph, so runs of blank lines do not
                        // create empty paragraphs.
                        if (string.IsNullOrWhiteSpace(chunk))
                            continue;
                        appendedAnyBlock = true;
                        string[] segments = chunk.Split('\n');
                        var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                        var run = new DocumentFormat.OpenXml.Wordprocessing.Run();
                        for (int i = 0; i < segments.Length; i++)
                        {
                            // A break is placed before every segment except the first, so n
                            // segments yield n-1 breaks and no trailing break.
                            if (i > 0)
                                run.Append(new DocumentFormat.OpenXml.Wordprocessing.Break());
                            // Trailing whitespace is trimmed. Preserve keeps leading indentation,
                            // which Word would otherwise collapse.
                            var line = new DocumentFormat.OpenXml.Wordprocessing.Text(segments[i].TrimEnd())
                            {
                                Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve
                            };
                            run.Append(line);
                        }
                        paragraph.Append(run);
                        body.Append(paragraph);
                    }

                    // Empty or all-whitespace input still gets one empty paragraph, so the body is
                    // never left without a paragraph.
                    if (!appendedAnyBlock)
                    {
                        body.Append(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                            new DocumentFormat.OpenXml.Wordprocessing.Run(
                                new DocumentFormat.OpenXml.Wordprocessing.Text(string.Empty)
                                { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
                    }
                    
                    mainPart.Document.Append(body);
                    // Runs after the body is attached so the sanitizer sees every text element
                    // before saving.
                    SanitizeDocumentTextForXml(mainPart.Document);
                    mainPart.Document.Save();
                }
                // Success is judged by the file existing after the using block has disposed and
                // flushed the package.
                return File.Exists(outputPath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool CreateDocxFromHtml(string outputPath, string html)
        {
            try
            {
                // Create HTML document
                var htmlDoc = new HtmlAgilityPack.HtmlDocument();
                // The HTML is parsed before the package is created, so the output file is only
                // created once parsing has completed.
                htmlDoc.LoadHtml(html);

                using (DocumentFormat.OpenXml.Packaging.WordprocessingDocument wordDoc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(outputPath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                {
                    DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
                    mainPart.Document = new Document();
                    DocBody body = new DocBody();
                    
                    // Add styles before processing content
                    AddDocxStyles(mainPart);
                    
                    // Process HTML content
                    var contentNode = htmlDoc.DocumentNode.SelectSingleNode("//body") 
                        ?? htmlDoc.DocumentNode;
                    
                    ProcessHtmlNodeForDocx(body, contentNode, mainPart);
                    
                    mainPart.Document.Append(body);
                    SanitizeDocumentTextForXml(mainPart.Document);
                    mainPart.Document.Save();
                }
                return File.Exists(outputPath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void AddDocxStyles(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart)
        {
            // Defines six paragraph styles, Heading1 through Heading6, each bold and based on
            // "Normal". FontSize is in half-points: (28 - 2i) * 2 gives 52 (26pt) for level 1 and
            // 32 (16pt) for level 6.
            var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
            var styles = new Styles();

            // Add basic document styles
            for (int i = 1; i <= 6; i++)
            {
                var style = new Style 
                { 
                    Type = StyleValues.Paragraph,
                    StyleId = $"Heading{i}",
                    CustomStyle = true
                };
                style.Append(
                    new StyleName { Val = $"Heading {i}" },
                    new BasedOn { Val = "Normal" }
                );
                
                var runProperties = new StyleRunProperties();
                runProperties.Append(
                    new Bold(),
                    new FontSize { Val = ((28 - (i * 2)) * 2).ToString() }
                );
                style.Append(runProperties);
                
                styles.Append(style);
            }

            stylesPart.Styles = styles;
            stylesPart.Styles.Save();
        }

        /// <summary>
        /// Each direct child of node becomes zero or more body-level paragraphs. Container tags
        /// recurse into the same body, which flattens their nesting. Inline tags met at this level
        /// each get a paragraph of their own. Comment nodes and other non-text, non-element nodes
        /// are skipped.
        /// </summary>
        private static void ProcessHtmlNodeForDocx(DocBody body, HtmlAgilityPack.HtmlNode node, DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart)
        {
            foreach (var child in node.ChildNodes)
            {
                if (child.NodeType == HtmlAgilityPack.HtmlNodeType.Text)
                {
                    // Entities are decoded before the whitespace test, so text made only of
                    // whitespace entities is also dropped.
                    string text = HtmlAgilityPack.HtmlEntity.DeEntitize(child.InnerText);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // Add text as paragraph
                        var run = new DocumentFormat.OpenXml.Wordprocessing.Run();
                        // Body-level text is trimmed, unlike text inside a p element, which keeps
                        // its spacing.
                        var txt = new DocumentFormat.OpenXml.Wordprocessing.Text(text.Trim()) 
                        { 
                            Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve 
                        };
                        run.Append(txt);
                        var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(run);
                        body.Append(paragraph);
                    }
                }
                else if (child.NodeType == HtmlAgilityPack.HtmlNodeType.Element)
                {
                    string tagName = child.Name.ToLowerInvariant();
                    
                    // Tag names are lowercased so matching ignores case.
                    switch (tagName)
                    {
                        case "h1":
                        case "h2":
                        case "h3":
                        case "h4":
                        case "h5":
                        case "h6":
                            AddHeadingParagraph(body, child, tagName);
                            break;
                            
                        case "p":
                            AddParagraphFromHtml(body, child);
                            break;
                            
                        case "br":
                            // Each br becomes an empty paragraph rather than a line break, since
                            // there is no enclosing paragraph at this level.
                            body.Append(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
                            break;
                            
                        case "ul":
                        case "ol":
                            ProcessListForDocx(body, child, tagName == "ol");
                            break;
                            
                        case "table":
                            ProcessTableForDocx(body, child);
                            break;
                            
                        case "blockquote":
                            AddBlockquoteParagraph(body, child);
                            break;
                            
                        case "pre":
                        case "code":
                            // Both pre and code blocks go to the same helper, so a code element
                            // outside a pre also becomes a separate paragraph.
                            AddCodeParagraph(body, child);
                            break;
                            
                        case "hr":
                            // Add horizontal line as a paragraph with bottom border
                            var hrParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                            var hrParaProps = new ParagraphProperties();
                            var borders = new ParagraphBorders();
                            // The horizontal rule is drawn as a single bottom border of size 6 on
                            // an otherwise empty paragraph.
                            borders.Append(new BottomBorder 
                            { 
                                Val = BorderValues.Single, 
                                Size = 6 
                            });
                            hrParaProps.Append(borders);
                            hrParagraph.Append(hrParaProps);
                            body.Append(hrParagraph);
                            break;

                        case "aside":
                        case "div":
                        case "nav":
                        case "main":
                        case "section":
                        case "article":
                        case "header":
                        case "footer":
                            // Recursion passes the same body, so the contents of these containers
                            // are appended in document order with no wrapper.
                            ProcessHtmlNodeForDocx(body, child, mainPart);
                            break;

                        case "a":
                            // A bare a element at this level becomes its own paragraph through the
                            // hyperlink helper, which also receives mainPart.
                            AddHyperlinkParagraph(body, child, mainPart);
                            break;
                            
                        case "em":
                        case "span":
                        case "strong":
                        case "b":
                        case "i":
                        case "u":
                            AddFormattedParagraph(body, child, tagName);
                            break;
                            
                        default:
                            // For unknown elements, try to process text content
                            string text = HtmlAgilityPack.HtmlEntity.DeEntitize(child.InnerText);
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                var run = new DocumentFormat.OpenXml.Wordprocessing.Run();
                                var txt = new DocumentFormat.OpenXml.Wordprocessing.Text(text.Trim()) 
                                { 
                                    Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve 
                                };
                                run.Append(txt);
                                var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(run);
                                body.Append(paragraph);
                            }
                            break;
                    }
                }
            }
        }

        private static void AddHeadingParagraph(DocBody body, HtmlAgilityPack.HtmlNode node, string tagName)
        {
            // The level comes from the digit after "h"; the switch only sends h1 to h6 here, so
            // the parse cannot fail. For example, "h3" gives level 3.
            int level = int.Parse(tagName.Substring(1));
            string text = HtmlAgilityPack.HtmlEntity.DeEntitize(node.InnerText).Trim();
            
            // Headings with no visible text are dropped entirely instead of producing an empty
            // styled paragraph.
            if (string.IsNullOrWhiteSpace(text))
                return;
                
            var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            var paragraphProperties = new ParagraphProperties();
            paragraphProperties.Append(new ParagraphStyleId { Val = $"Heading{level}" });
            paragraph.Append(paragraphProperties);
            
            var run = new DocumentFormat.OpenXml.Wordprocessing.Run();
            var runProperties = new RunProperties();
            // Direct run formatting repeats the style's values, so the heading keeps its look even
            // where the style is not applied. Level 3 gives (28 - 6) * 2 = 44 half-points, which
            // is 22pt.
            runProperties.Append(
                new Bold(),
                new FontSize { Val = ((28 - (level * 2)) * 2).ToString() }
            );
            run.Append(runProperties);
            
            var textElement = new DocumentFormat.OpenXml.Wordprocessing.Text(text)
            { 
                Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve 
            };
            run.Append(textElement);
            paragraph.Append(run);

            body.Append(paragraph);
        }

        /// <summary>
        /// Builds one paragraph from a p element's direct children: text nodes become plain runs
        /// and elements go through CreateFormattedRun.
        /// </summary>
        private static void AddParagraphFromHtml(DocBody body, HtmlAgilityPack.HtmlNode node)
        {
            var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            
            // Process inline content
            foreach (var child in node.ChildNodes)
            {
                if (child.NodeType == HtmlAgilityPack.HtmlNodeType.Text)
                {
                    string text = HtmlAgilityPack.HtmlEntity.DeEntitize(child.InnerText);
                    // IsNullOrEmpty rather than IsNullOrWhiteSpace keeps spaces between inline
                    // elements, for example the space in "<b>a</b> <i>b</i>".
                    if (!string.IsNullOrEmpty(text))
                    {
                        var run = new DocumentFormat.OpenXml.Wordprocessing.Run();
                        var textElement = new DocumentFormat.OpenXml.Wordprocessing.Text(text) 
                        { 
                            Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve 
                        };
                        run.Append(textElement);
                        paragraph.Append(run);
                    }
                }
                else if (child.NodeType == HtmlAgilityPack.HtmlNodeType.Element)
                {
                    var run = CreateFormattedRun(child);
                    // Elements for which CreateFormattedRun returns null are skipped, and their
                    // text is not added.
                    if (run != null)
                    {
                        paragraph.Append(run);
                    }
                }
            }
            
            // The paragraph is appended even when it has no runs, so an empty p still produces an
            // empty paragraph.
            body.Append(paragraph);
        }
    }
}
