/*
 * Turns HTML nodes and extracted PDF pages into Word (Open XML) body content. The two HTML helpers
 * each append at most one paragraph and skip nodes whose decoded text is blank.
 * CreateDocxFromPdfPages builds a whole document: it takes the most common font size as the body
 * size and derives up to three heading sizes above it. It then walks the pages in order, sending
 * structured elements to AppendStructuredPageContent or falling back to raw text lines and page
 * images. Finally it saves the document and reports whether the output file exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;
using DocxColor = DocumentFormat.OpenXml.Wordprocessing.Color;
using DocxUnderline = DocumentFormat.OpenXml.Wordprocessing.Underline;
using DocxUnderlineValues = DocumentFormat.OpenXml.Wordprocessing.UnderlineValues;
using DocxBreak = DocumentFormat.OpenXml.Wordprocessing.Break;
using DocxBreakValues = DocumentFormat.OpenXml.Wordprocessing.BreakValues;
using DocxDoc = DocumentFormat.OpenXml.Wordprocessing.Document;
using DocxText = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        private static void AddHyperlinkParagraph(Body body, HtmlNode node, MainDocumentPart mainPart)
        {
            // InnerText gathers the text of all descendant nodes, and entities are decoded before
            // trimming, so "&amp;" becomes "&".
            string text = HtmlEntity.DeEntitize(node.InnerText).Trim();
            // A missing href yields an empty string, which sends the node to the plain-text branch
            // below.
            string url = node.GetAttributeValue("href", "");

            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Create hyperlink if URL exists
            var paragraph = new Paragraph();
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    // RelativeOrAbsolute lets relative hrefs through, and the relationship is
                    // marked external. A malformed URI throws here, before anything is appended,
                    // and the catch then writes plain text instead.
                    var hyperlinkRelationship = mainPart.AddHyperlinkRelationship(new Uri(url, UriKind.RelativeOrAbsolute), true);
                    // The hyperlink points at its target only through the relationship Id, not the
                    // URL itself.
                    var hyperlink = new Hyperlink
                    {
                        Id = hyperlinkRelationship.Id
                    };

                    var hyperlinkRun = new Run();
                    var runProperties = new RunProperties();
                    // Blue and single underline are set directly on the run, so the link looks
                    // like a link without relying on a character style.
                    runProperties.Append(new DocxColor { Val = "0000FF" });
                    runProperties.Append(new DocxUnderline { Val = DocxUnderlineValues.Single });
                    hyperlinkRun.Append(runProperties);
                    // The text is already trimmed, so Preserve only keeps internal runs of spaces.
                    hyperlinkRun.Append(new DocxText(text) { Space = SpaceProcessingModeValues.Preserve });

                    hyperlink.Append(hyperlinkRun);
                    paragraph.Append(hyperlink);
                }
                catch (Exception)
                {
                    // If hyperlink creation fails, fall back to plain text
                    var run = new Run();
                    var paragraph2 = new Text(text) { Space = SpaceProcessingModeValues.Preserve };
                    run.Append(paragraph2);
                    paragraph.Append(run);
                }
            }
            else
            {
                var run = new Run();
                var paragraph2 = new Text(text) { Space = SpaceProcessingModeValues.Preserve };
                run.Append(paragraph2);
                paragraph.Append(run);
            }

            body.Append(paragraph);
        }

        private static void AddFormattedParagraph(Body body, HtmlNode node, string tagName)
        {
            string text = HtmlEntity.DeEntitize(node.InnerText).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var paragraph = new Paragraph();
            // If CreateFormattedRun returns null, an empty paragraph is still appended.
            var run = CreateFormattedRun(node);
            if (run is not null)
            {
                paragraph.Append(run);
            }

            body.Append(paragraph);
        }

        private static bool CreateDocxFromPdfPages(
            string outputPath,
            List<PdfPageContent> pages,
            bool optimizeImages,
            string quality)
        {
            try
            {
                using var wordDoc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
                var mainPart = wordDoc.AddMainDocumentPart();
                mainPart.Document = new DocxDoc();
                AddDocxStyles(mainPart);
                var body = new Body();

                // Gathers the font size of every non-null element that has text, across all pages,
                // dropping sizes of zero or less.
                var primaryBodyFontSize = (from element in pages.Where(page => page.Elements is not null).SelectMany(page => page.Elements)
                                           where element?.Text is not null
                                           select element.FontSize)
                                           .Where(size => size > 0)
                                           .ToList();
                // Body size is the most frequent size; ties go to the size seen first. For
                // example, sizes 11, 11, 11, 14 and 18 give 11. With no sizes the result is 0.
                double bodyFontSize = primaryBodyFontSize.Count > 0
                    ? primaryBodyFontSize.GroupBy(size => size).OrderByDescending(group => group.Count()).First().Key
                    : 0;

                // A heading size must exceed the body size by more than 0.75 before rounding. With
                // body 11, the sizes 11.5, 14 and 18 give [18, 14], because 11.5 is not above
                // 11.75.
                var headingTiers = primaryBodyFontSize
                    .Where(size => size > bodyFontSize + 0.75)
                    .Select(size => Math.Round(size, 1))
                    .Distinct()
                    .OrderByDescending(size => size)
                    .Take(3)
                    .ToList();

                foreach (var page in pages)
                {
                    if (page.Elements is not null && page.Elements.Count > 0)
                    {
                        AppendStructuredPageContent(mainPart, body, page, bodyFontSize, headingTiers);
                    }
                    else if (!string.IsNullOrWhiteSpace(page.Text))
                    {
                        // Every newline style is handled, and empty lines are kept, so they become
                        // empty paragraphs.
                        var lines = page.Text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                        for (var i = 0; i < lines.Length; i++)
                        {
                            var line = lines[i];
                            var paragraph = new Paragraph();
                            var run = new Run();
                            run.Append(new Text(line) { Space = SpaceProcessingModeValues.Preserve });
                            paragraph.Append(run);
                            body.Append(paragraph);
                        }
                    }

                    // Page images are added only here, for pages without structured elements,
                    // since structured elements carry their own images.
                    if (page.Elements is null || page.Elements.Count == 0)
                    {
                        foreach (var image in page.Images)
                        {
                            AppendImageToDocx(mainPart, body, image);
                        }
                    }

                    // With three pages numbered 1 to 3, breaks follow pages 1 and 2 and none
                    // follows the last.
                    if (page.PageNumber < pages.Count)
                    {
                        var pageBreakParagraph = new Paragraph();
                        var pageBreakRun = new Run();
                        var breakElement = new DocxBreak { Type = DocxBreakValues.Page };
                        pageBreakRun.Append(breakElement);
                        pageBreakParagraph.Append(pageBreakRun);
                        body.Append(pageBreakParagraph);
                    }
                }

                mainPart.Document.Append(body);
                // This runs after all content is built, so it covers every text node before the
                // save.
                SanitizeDocumentTextForXml(mainPart.Document);
                mainPart.Document.Save();
                // Success is judged only by whether the file exists after saving.
                return File.Exists(outputPath);
            }
            catch (Exception)
            {
                // Any failure, including an unwritable path, is reported as false rather than
                // thrown.
                return false;
            }
        }

        private static void AppendStructuredPageContent(
            MainDocumentPart mainPart,
            Body body,
            PdfPageContent page,
            double bodyFontSize,
            List<double> headingTiers)
        {
            // Elements are emitted in list order. An element with both an image and a table yields
            // only the image, and text handling applies only when neither is present.
            foreach (var element in page.Elements)
            {
                if (element is null)
                {
                    continue;
                }

                if (element.Image is not null)
                {
                    AppendImageToDocx(mainPart, body, element.Image);
                    continue;
                }

                if (element.Table is not null)
                {
                    AppendSimpleTableToDocx(body, element.Table);
                    continue;
                }

                AppendStructuredElementToDocx(body, element, bodyFontSize, headingTiers);
            }
        }
    }
}
