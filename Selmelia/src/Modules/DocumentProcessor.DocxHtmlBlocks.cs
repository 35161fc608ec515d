/*
 * Turns HTML nodes into WordprocessingML elements for a DOCX body. CreateFormattedRun returns a
 * single inline run to its caller, or null when the node has no text. The list, table, blockquote
 * and code helpers each append their output to the end of the given Body, so the order in which
 * the caller invokes them sets the order in the document. Each helper reads only the node's
 * flattened InnerText after entity decoding, so markup nested inside a block does not carry over
 * as formatting.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;
using Markdig;
using System;
using System.Linq;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;
using Selmelia;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Only the node's own tag chooses the formatting, because InnerText flattens any children:
        /// &lt;b&gt;&lt;i&gt;x&lt;/i&gt;&lt;/b&gt; gives a bold "x" that is not italic. Any tag not
        /// listed gives a plain run. Callers must handle the null returned for empty text.
        /// </summary>
        private static Run CreateFormattedRun(HtmlNode node)
        {
            string text = HtmlEntity.DeEntitize(node.InnerText);
            if (string.IsNullOrEmpty(text)) return null;

            var run = new Run();
            var runProperties = new RunProperties();

            switch (node.Name.ToLowerInvariant())
            {
                case "strong":
                case "b":
                    runProperties.Append(new Bold());
                    break;
                case "em":
                case "i":
                    runProperties.Append(new Italic());
                    break;
                case "u":
                    runProperties.Append(new Underline { Val = UnderlineValues.Single });
                    break;
                case "code":
                    runProperties.Append(new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" });
                    break;
                case "del":
                case "strike":
                case "s":
                    runProperties.Append(new Strike());
                    break;
                case "sub":
                    runProperties.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Subscript });
                    break;
                case "sup":
                    runProperties.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });
                    break;
            }

            // The properties element is attached only when a case added a child, so plain runs
            // carry no empty run properties.
            if (runProperties.HasChildren)
            {
                run.Append(runProperties);
            }

            // Preserve keeps leading and trailing spaces, such as the space in " and", which Word
            // would otherwise drop where runs meet.
            var text_element = new Text(text) { Space = SpaceProcessingModeValues.Preserve };
            run.Append(text_element);

            return run;
        }

        /// <summary>
        /// Each item becomes a plain paragraph with a typed prefix rather than Word numbering. The
        /// counter rises only for emitted items, so an ordered list "a", "", "b" gives "1. a" and
        /// "2. b". Because ".//li" also finds nested items, they follow their parent as flat
        /// paragraphs and continue the same count and prefix style: an ol holding "a" (with a
        /// nested ul item "x") and then "b" gives "1. a", "2. x", "3. b".
        /// </summary>
        private static void ProcessListForDocx(Body body, HtmlNode listNode, bool isOrdered)
        {
            int itemCount = 1;
            foreach (var li in listNode.SelectNodes(".//li") ?? Enumerable.Empty<HtmlNode>())
            {
                var text = HtmlEntity.DeEntitize(WithoutNestedLists(li).InnerText).Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;

                var paragraph = new Paragraph();
                var run = new Run();
                var textElement = new Text((isOrdered ? $"{itemCount}. " : "• ") + text)
                {
                    Space = SpaceProcessingModeValues.Preserve
                };

                run.Append(textElement);
                paragraph.Append(run);
                body.Append(paragraph);
                itemCount++;
            }
        }

        /// <summary>
        /// A copy of a list item without the lists nested in it. ".//li" reaches nested items on
        /// their own, so their text is left out of the parent item's.
        /// </summary>
        private static HtmlNode WithoutNestedLists(HtmlNode listItem)
        {
            // A deep clone is used so that removing the nested lists leaves the source tree
            // untouched, including the items the caller's ".//li" loop still has to visit.
            var ownPart = listItem.CloneNode(true);
            foreach (var nestedList in ownPart.SelectNodes(".//ul|.//ol") ?? Enumerable.Empty<HtmlNode>())
            {
                nestedList.Remove();
            }
            return ownPart;
        }

        /// <summary>
        /// Each tr found anywhere under the table becomes a row, and its td and th cells become
        /// cells in the order returned. Rows are appended as they are, even when their cell counts
        /// differ. A border Size of 4 is in eighths of a point, giving half-point lines on every
        /// edge and inner line.
        /// </summary>
        private static void ProcessTableForDocx(Body body, HtmlNode tableNode)
        {
            var table = new Table();
            var tableProps = new TableProperties();
            tableProps.Append(new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }
            ));
            table.Append(tableProps);

            // Process table rows
            foreach (var tr in tableNode.SelectNodes(".//tr") ?? Enumerable.Empty<HtmlNode>())
            {
                var row = new TableRow();
                foreach (var td in tr.SelectNodes(".//td|.//th") ?? Enumerable.Empty<HtmlNode>())
                {
                    var cell = new TableCell();
                    var text = HtmlEntity.DeEntitize(td.InnerText).Trim();
                    var paragraph = new Paragraph();
                    var run = new Run();

                    // Make header cells bold
                    if (td.Name.ToLowerInvariant() == "th")
                    {
                        var runProps = new RunProperties();
                        runProps.Append(new Bold());
                        run.Append(runProps);
                    }

                    // An empty cell still gets its paragraph, because Word requires at least one
                    // paragraph in every table cell.
                    var textElement = new Text(text) { Space = SpaceProcessingModeValues.Preserve };
                    run.Append(textElement);
                    paragraph.Append(run);
                    cell.Append(paragraph);
                    row.Append(cell);
                }
                table.Append(row);
            }

            body.Append(table);
            // Add a paragraph after table for spacing
            body.Append(new Paragraph());
        }

        /// <summary>
        /// The whole quote, including any nested paragraphs, is flattened into one trimmed italic
        /// paragraph. A quote that is empty or only whitespace adds nothing.
        /// </summary>
        private static void AddBlockquoteParagraph(Body body, HtmlNode node)
        {
            string text = HtmlEntity.DeEntitize(node.InnerText).Trim();
            if (string.IsNullOrWhiteSpace(text)) return;

            var paragraph = new Paragraph();
            var paragraphProperties = new ParagraphProperties();
            // Indentation is in twips: 720 is half an inch. The border Size of 24 eighths of a
            // point draws a 3 pt grey bar.
            paragraphProperties.Append(new Indentation { Left = "720" });
            paragraphProperties.Append(new ParagraphBorders(
                new LeftBorder { Val = BorderValues.Single, Size = 24, Color = "888888" }
            ));
            paragraph.Append(paragraphProperties);

            var run = new Run();
            var runProperties = new RunProperties();
            runProperties.Append(new Italic());
            run.Append(runProperties);

            var textElement = new Text(text) { Space = SpaceProcessingModeValues.Preserve };
            run.Append(textElement);

            paragraph.Append(run);
            body.Append(paragraph);
        }

        /// <summary>
        /// The text is not trimmed, so indentation inside code lines is kept. Each line becomes its
        /// own shaded paragraph so that the line breaks survive.
        /// </summary>
        private static void AddCodeParagraph(Body body, HtmlNode node)
        {
            string text = HtmlEntity.DeEntitize(node.InnerText);
            if (string.IsNullOrWhiteSpace(text)) return;

            // Split into lines to preserve formatting
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            // Because StringSplitOptions.None keeps empty entries, blank lines stay as empty
            // shaded paragraphs. Input "a\nb\n" gives three paragraphs: "a", "b" and an empty last
            // one.
            foreach (var line in lines)
            {
                var paragraph = new Paragraph();
                var paragraphProperties = new ParagraphProperties();
                paragraphProperties.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = "F5F5F5" });
                paragraph.Append(paragraphProperties);

                var run = new Run();
                var runProperties = new RunProperties();
                runProperties.Append(new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" });
                runProperties.Append(new FontSize { Val = "20" }); // 10pt font
                run.Append(runProperties);

                var textElement = new Text(line) { Space = SpaceProcessingModeValues.Preserve };
                run.Append(textElement);
                paragraph.Append(run);

                body.Append(paragraph);
            }
        }
    }
}
