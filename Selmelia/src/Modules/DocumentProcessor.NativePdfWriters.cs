/*
 * Renders plain text, HTML markup and ASCII DXF drawings into PDF files with PDFsharp. The text
 * and HTML writers share a style object built from the quality, layout and font option strings,
 * and a page flow that keeps a vertical cursor, wraps lines through WrapPdfLines, opens A4 pages
 * as needed and runs an optional watermark step on each page as it closes. The HTML path parses
 * with HtmlAgilityPack and walks nodes recursively, gathering inline text in a buffer that is
 * flushed as a paragraph before each block element. The DXF path reads the ENTITIES group codes,
 * turns each supported entity into a point list or a text anchor, and draws them all on one page
 * fitted to their bounds. Each generator reports success only when the output file exists and is
 * non-empty, and logs and returns false on any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Selmelia.Modules
{
    // Native PDF writers used when no LibreOffice route is taken: plain text, HTML and DXF drawings.
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Fonts and spacing shared by the text and HTML writers. Academic layouts and the
        /// Embed/Subset font options print in a serif face, the rest in a sans-serif face; Low
        /// quality and Compact layout use smaller type and margins.
        /// </summary>
        private sealed class PdfTextStyle
        {
            /// <summary>
            /// The three option strings are compared case-insensitively, and null or unknown values
            /// fall to the defaults. For example, quality "Low" with layout "Compact" gives body 10
            /// - 1 = 9 points, margin 36 and spacing 3; the defaults give 11, 56 and 6.
            /// </summary>
            public PdfTextStyle(string quality, string layout, string fonts)
            {
                bool serif = string.Equals(layout, "Academic", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fonts, "Embed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fonts, "Subset", StringComparison.OrdinalIgnoreCase);
                bool compact = string.Equals(layout, "Compact", StringComparison.OrdinalIgnoreCase);

                Family = serif ? "Times New Roman" : "Arial";
                BodySize = string.Equals(quality, "Low", StringComparison.OrdinalIgnoreCase) ? 10 : 11;
                if (compact) BodySize -= 1;
                Margin = compact ? 36 : 56;
                ParagraphSpacing = compact ? 3 : 6;

                Body = new XFont(Family, BodySize, FontStyleRegular);
                Bold = new XFont(Family, BodySize, XFontStyleEx.Bold);
                // The monospaced face is one point below the body size, e.g. 10 points beside an
                // 11-point body.
                Monospace = new XFont("Courier New", BodySize - 1, FontStyleRegular);
            }

            public string Family { get; }
            public double BodySize { get; }
            public double Margin { get; }
            public double ParagraphSpacing { get; }
            public XFont Body { get; }
            public XFont Bold { get; }
            public XFont Monospace { get; }

            public XFont Heading(int level)
            {
                // Levels 5, 6 and any other value stay at body size but bold; with an 11-point
                // body, h1 is 19.8 points and h2 is 16.5.
                double factor = level switch { 1 => 1.8, 2 => 1.5, 3 => 1.25, 4 => 1.1, _ => 1.0 };
                return new XFont(Family, BodySize * factor, XFontStyleEx.Bold);
            }
        }

        /// <summary>
        /// Flows wrapped lines and images down A4 pages, starting a new page when the next line
        /// does not fit. finishPage runs on each page before it is closed (used for watermarks).
        /// </summary>
        private sealed class PdfTextFlow : IDisposable
        {
            /// <summary>
            /// The flow writes into this document but does not own it; the caller saves and
            /// disposes it after the flow is disposed.
            /// </summary>
            private readonly PdfSharp.Pdf.PdfDocument _document;
            private readonly Action<XGraphics, PdfPage>? _finishPage;
            /// <summary>
            /// _page and _gfx stay null until something first needs a page, and _gfx returns to
            /// null whenever a page is closed.
            /// </summary>
            private PdfPage? _page;
            private XGraphics? _gfx;
            /// <summary>
            /// Vertical cursor in points, measured down from the top of the current page and reset
            /// to Margin on every new page.
            /// </summary>
            private double _y;

            public PdfTextFlow(PdfSharp.Pdf.PdfDocument document, double margin, Action<XGraphics, PdfPage>? finishPage)
            {
                _document = document;
                Margin = margin;
                _finishPage = finishPage;
            }

            public double Margin { get; }

            /// <summary>
            /// Reading Graphics or Width opens the first page if none exists, so a bare read is
            /// enough to force a page.
            /// </summary>
            public XGraphics Graphics => EnsurePage();

            public double Width => EnsurePageWidth();

            /// <summary>
            /// Lowest y that content may reach; it reads _page directly, so it is only used after
            /// EnsurePage or NewPage has run.
            /// </summary>
            private double Bottom => _page!.Height.Point - Margin;

            private XGraphics EnsurePage()
            {
                if (_gfx == null) NewPage();
                return _gfx!;
            }

            private double EnsurePageWidth()
            {
                EnsurePage();
                // An A4 page is about 595 points wide, so the text width is about 483 points with
                // the 56-point margin and about 523 with the compact 36.
                return _page!.Width.Point - 2 * Margin;
            }

            public void NewPage()
            {
                // The open page is closed first so its finish step (the watermark) draws on it
                // before its graphics are disposed.
                ClosePage();
                _page = _document.AddPage();
                _page.Size = PdfSharp.PageSize.A4;
                _gfx = XGraphics.FromPdfPage(_page);
                _y = Margin;
            }

            public void AddSpace(double points)
            {
                EnsurePage();
                // Space at the top of a page is dropped.
                if (_y > Margin) _y = Math.Min(_y + points, Bottom);
            }

            /// <summary>
            /// Each wrapped line is drawn with its top-left corner at the cursor, and the cursor
            /// then moves down by the font's line height. A page break happens before any line that
            /// would cross Bottom.
            /// </summary>
            public void AddParagraph(string text, XFont font, double indent = 0, double spaceAfter = 0)
            {
                var gfx = EnsurePage();
                double lineHeight = font.GetHeight();
                // The width is reduced by the indent so indented lines still end at the right
                // margin.
                foreach (var line in WrapPdfLines(gfx, text, font, Width - indent))
                {
                    if (_y + lineHeight > Bottom)
                    {
                        NewPage();
                        // NewPage replaced the graphics object, so the local reference must be
                        // refreshed; the old one belongs to a closed page.
                        gfx = _gfx!;
                    }

                    // Empty lines draw nothing but still advance the cursor, which keeps blank
                    // lines in the text as vertical gaps.
                    if (line.Length > 0)
                    {
                        gfx.DrawString(line, font, XBrushes.Black, Margin + indent, _y, XStringFormats.TopLeft);
                    }

                    _y += lineHeight;
                }

                AddSpace(spaceAfter);
            }

            /// <summary>
            /// Draws the image at its own size (72 dpi points), scaled down to the text width and
            /// page height, on a new page when the rest of this one is too short.
            /// </summary>
            public void AddImage(XImage image, double spaceAfter)
            {
                EnsurePage();
                // The size comes from the image's own point dimensions. The scale is capped at 1,
                // so images are only shrunk: an image 1000 points wide on a 483-point text width
                // is scaled by 0.483.
                double width = image.PointWidth;
                double height = image.PointHeight;
                double maxHeight = _page!.Height.Point - 2 * Margin;
                double scale = Math.Min(1.0, Math.Min(Width / width, maxHeight / height));
                width *= scale;
                height *= scale;

                // After scaling the height is at most the usable page height, so the image always
                // fits at the top of a fresh page.
                if (_y + height > Bottom) NewPage();
                _gfx!.DrawImage(image, Margin, _y, width, height);
                _y += height;
                AddSpace(spaceAfter);
            }

            /// <summary>Puts the image alone on a new page, centred and fitted inside the margins.</summary>
            public void AddImagePage(XImage image)
            {
                // Unlike AddImage, the scale here can exceed 1: a 100 by 100 point image in a box
                // about 483 by 730 points is scaled by about 4.83 to about 483 by 483 and centred.
                NewPage();
                double maxWidth = _page!.Width.Point - 2 * Margin;
                double maxHeight = _page.Height.Point - 2 * Margin;
                double scale = Math.Min(maxWidth / image.PointWidth, maxHeight / image.PointHeight);
                double width = image.PointWidth * scale;
                double height = image.PointHeight * scale;
                _gfx!.DrawImage(image, (_page.Width.Point - width) / 2, (_page.Height.Point - height) / 2, width, height);
                // Whatever follows starts on the next page.
                _y = Bottom;
            }

            public void AddRule()
            {
                // Capturing the graphics first is fine because AddSpace never opens a page; it
                // only clamps the cursor. At the top of a page the 4 points above the rule are
                // dropped.
                var gfx = EnsurePage();
                AddSpace(4);
                gfx.DrawLine(XPens.Gray, Margin, _y, Margin + Width, _y);
                AddSpace(6);
            }

            private void ClosePage()
            {
                // Calling this with no page open does nothing, so Dispose after an earlier close
                // has no effect.
                if (_gfx == null) return;
                // The finish step runs while the page's graphics are still open, because it draws
                // with them.
                _finishPage?.Invoke(_gfx, _page!);
                _gfx.Dispose();
                _gfx = null;
            }

            /// <summary>
            /// The generators end the flow's using block before document.Save, so the last page
            /// receives its finish step before the file is written.
            /// </summary>
            public void Dispose() => ClosePage();
        }

        /// <summary>
        /// Splits text into lines that fit width: explicit line breaks are kept, lines wrap at
        /// spaces, and a word wider than the line is broken inside.
        /// </summary>
        private static IEnumerable<string> WrapPdfLines(XGraphics gfx, string text, XFont font, double width)
        {
            // CRLF and lone CR become LF so each hard break gives its own line; null text is
            // treated as empty and yields a single empty line.
            foreach (var rawLine in (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                // Tabs become four spaces, and control characters other than tab and LF are
                // removed (tabs are already replaced and LF is gone after the split). Trailing
                // spaces are trimmed.
                string source = Regex.Replace(rawLine.Replace("\t", "    "), @"[\x00-\x08\x0B-\x1F\x7F]", string.Empty).TrimEnd();
                if (source.Length == 0)
                {
                    yield return string.Empty;
                    continue;
                }

                var current = new StringBuilder();
                // Splitting on single spaces turns runs of spaces into empty words, so the spacing
                // is rebuilt exactly: "a  b" gives "a", "", "b", then candidates "a", "a " and "a
                // b", which keeps columns aligned in the Preserve layout.
                foreach (var word in source.Split(' '))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    if (gfx.MeasureString(candidate, font).Width <= width)
                    {
                        current.Clear().Append(candidate);
                        continue;
                    }

                    // The word does not fit on the current line, so the finished line is emitted
                    // and the word starts a fresh one.
                    if (current.Length > 0)
                    {
                        yield return current.ToString();
                        current.Clear();
                    }

                    string rest = word;
                    double restWidth;
                    // An overlong word is cut by estimating from its measured width and then
                    // shrinking until the piece fits. For example, 20 characters measuring 600 on
                    // a 480-point line give an estimate of 16 characters, reduced until the prefix
                    // fits. At least one character is always taken, so the loop always makes
                    // progress.
                    while (rest.Length > 1 && (restWidth = gfx.MeasureString(rest, font).Width) > width)
                    {
                        // Capping at Length - 1 leaves a remainder, so the last piece is measured
                        // again by the loop condition rather than emitted blindly.
                        int take = Math.Max(1, Math.Min(rest.Length - 1, (int)(rest.Length * width / restWidth)));
                        while (take > 1 && gfx.MeasureString(rest.Substring(0, take), font).Width > width) take--;
                        yield return rest.Substring(0, take);
                        rest = rest.Substring(take);
                    }

                    // The final piece that fits (current is empty here) starts the next line, so
                    // the following words can join it.
                    current.Append(rest);
                }

                // The last partial line of each source line is always emitted.
                yield return current.ToString();
            }
        }

        /// <summary>
        /// Writes plain text to a PDF. Under the Preserve layout the text is set in a monospaced
        /// face so that spaced and tabbed columns stay aligned.
        /// </summary>
        private static bool GeneratePdfFromText(string text, string outputPath, string quality, string layout, string fonts,
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize,
            ConversionOptions.WatermarkType watermarkType, string watermarkColor, string watermarkImagePath)
        {
            try
            {
                var style = new PdfTextStyle(quality, layout, fonts);
                // Only the Preserve layout switches to the monospaced face; the whole text goes in
                // as one paragraph, and the wrapper keeps its hard breaks.
                var font = string.Equals(layout, "Preserve", StringComparison.OrdinalIgnoreCase) ? style.Monospace : style.Body;

                using (var document = new PdfSharp.Pdf.PdfDocument())
                {
                    document.Info.Creator = "Selmelia";
                    // The finish step is null when watermarks are off, and the flow then closes
                    // pages without one.
                    using (var flow = new PdfTextFlow(document, style.Margin, CreatePdfWatermarkStep(watermarkEnabled, watermarkType,
                        watermarkText, watermarkPosition, watermarkOpacity, watermarkSize, watermarkColor, watermarkImagePath)))
                    {
                        // Even empty text produces one page, because AddParagraph opens a page
                        // before wrapping.
                        flow.AddParagraph(text ?? string.Empty, font);
                    }

                    document.Save(outputPath);
                }

                // Success is judged on the file on disk, so a zero-length output counts as a
                // failure.
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception ex)
            {
                // Any exception, including one from Save, is logged with its message and reported
                // to the caller as false.
                ConversionErrorHandler.LogWarning("PDF Generation", $"Text to PDF failed ({ex.Message}).");
                return false;
            }
        }

        /// <summary>
        /// Writes HTML to a PDF: headings, paragraphs, lists, preformatted blocks, tables (one
        /// line per row, cells separated by " | "), rules and images. Relative image sources are
        /// looked up under baseDirectory. Pages that are mostly pictures (see
        /// ShouldRenderHtmlAsImagePages) get one image per page instead.
        /// </summary>
        private static bool GeneratePdfFromHtml(string html, string outputPath, string quality, string layout, string fonts,
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize,
            ConversionOptions.WatermarkType watermarkType, string watermarkColor, string watermarkImagePath,
            string baseDirectory = null, bool optimizeImages = false)
        {
            try
            {
                var htmlDocument = new HtmlDocument();
                // Null markup loads as an empty document, which still produces one blank page.
                htmlDocument.LoadHtml(html ?? string.Empty);
                var style = new PdfTextStyle(quality, layout, fonts);
                // Markup without a body element is walked from the document root instead.
                var body = htmlDocument.DocumentNode.SelectSingleNode("//body") ?? htmlDocument.DocumentNode;
                // Images are collected from the whole body, including nested ones, in document
                // order.
                var imageNodes = body.SelectNodes(".//img")?.ToList() ?? new List<HtmlNode>();
                string visibleText = ExtractHtmlTextAll(htmlDocument);

                using (var document = new PdfSharp.Pdf.PdfDocument())
                {
                    string title = CollapseHtmlText(htmlDocument.DocumentNode.SelectSingleNode("//title")?.InnerText);
                    if (!string.IsNullOrEmpty(title)) document.Info.Title = title;
                    document.Info.Creator = "Selmelia";

                    using (var flow = new PdfTextFlow(document, style.Margin, CreatePdfWatermarkStep(watermarkEnabled, watermarkType,
                        watermarkText, watermarkPosition, watermarkOpacity, watermarkSize, watermarkColor, watermarkImagePath)))
                    {
                        // In image-page mode each image gets its own page, and all visible text
                        // follows as one flowed paragraph; headings, lists and tables are not laid
                        // out separately.
                        if (ShouldRenderHtmlAsImagePages(visibleText, imageNodes.Count, htmlDocument))
                        {
                            foreach (var imageNode in imageNodes)
                            {
                                var image = LoadHtmlImageForPdf(imageNode, baseDirectory);
                                // Images that fail to load are skipped without any message.
                                if (image != null) flow.AddImagePage(image);
                            }

                            if (!string.IsNullOrWhiteSpace(visibleText))
                            {
                                flow.AddParagraph(visibleText, style.Body, 0, style.ParagraphSpacing);
                            }
                        }
                        else
                        {
                            // Otherwise the markup is laid out block by block in document order.
                            RenderHtmlBlocksToPdf(body, flow, style, baseDirectory);
                        }

                        // A PDF needs at least one page, even for markup with nothing to show.
                        _ = flow.Graphics;
                    }

                    document.Save(outputPath);
                }

                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception ex)
            {
                ConversionErrorHandler.LogWarning("PDF Generation", $"HTML to PDF failed ({ex.Message}).");
                return false;
            }
        }

        private static Action<XGraphics, PdfPage>? CreatePdfWatermarkStep(bool watermarkEnabled, ConversionOptions.WatermarkType watermarkType,
            string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize, string watermarkColor, string watermarkImagePath)
        {
            // Returning null lets the flow skip the finish step altogether. The closure captures
            // every option, so each page gets the same watermark.
            if (!watermarkEnabled) return null;
            // The watermark is drawn last on each page, so it sits on top of the content.
            return (gfx, page) => AddPdfWatermark(gfx, page, watermarkType, watermarkText, watermarkPosition,
                watermarkOpacity, watermarkSize, watermarkColor, watermarkImagePath);
        }

        /// <summary>
        /// Elements whose names are in this case-insensitive set break the inline text into
        /// separate paragraphs. An element that contains one of them, an img or a br is also
        /// handled as a container rather than as inline text.
        /// </summary>
        private static readonly HashSet<string> PdfHtmlBlockTags = new(StringComparer.OrdinalIgnoreCase)
        {
            "html", "body", "main", "header", "footer", "nav", "aside", "section", "article", "div", "p", "blockquote",
            "address", "center", "form", "fieldset", "figure", "figcaption", "caption", "details", "summary",
            "h1", "h2", "h3", "h4", "h5", "h6", "pre", "hr", "ul", "ol", "li", "dl", "dt", "dd",
            "table", "thead", "tbody", "tfoot", "tr"
        };

        /// <summary>
        /// These elements are dropped together with their whole subtree, text included; the title
        /// is read separately as the document title.
        /// </summary>
        private static readonly HashSet<string> PdfHtmlSkippedTags = new(StringComparer.OrdinalIgnoreCase)
        {
            "head", "script", "style", "noscript", "title", "meta", "link", "template", "svg"
        };

        /// <summary>
        /// Text nodes and inline elements are gathered in a buffer, which is flushed as one
        /// paragraph before each block or image, so the output keeps the source order. Generic
        /// containers recurse, and each level keeps its own buffer.
        /// </summary>
        private static void RenderHtmlBlocksToPdf(HtmlNode container, PdfTextFlow flow, PdfTextStyle style, string baseDirectory)
        {
            var inline = new StringBuilder();

            foreach (var node in container.ChildNodes)
            {
                // Names are lowered so that upper-case tags match the sets and the switch; text
                // nodes have a "#text" name, which is in neither set.
                string name = node.Name.ToLowerInvariant();
                if (node.NodeType == HtmlNodeType.Comment || PdfHtmlSkippedTags.Contains(name)) continue;

                if (node.NodeType == HtmlNodeType.Text)
                {
                    // Raw text is kept as it is; entities are decoded and white space collapsed
                    // only when the buffer is flushed.
                    inline.Append(node.InnerText);
                    continue;
                }

                if (name == "br")
                {
                    // A br is kept as "\n", which CollapseHtmlText preserves as a line break.
                    inline.Append('\n');
                    continue;
                }

                // An element goes inline only when neither it nor any descendant is an image, br
                // or block. A span wrapping an img therefore reaches the default branch, recurses,
                // and the image is still drawn.
                if (name != "img" && !PdfHtmlBlockTags.Contains(name) &&
                    !node.Descendants().Any(d => d.Name == "img" || d.Name == "br" || PdfHtmlBlockTags.Contains(d.Name)))
                {
                    // Inline markup (span, a, b, em, ...) only adds its text.
                    inline.Append(node.InnerText);
                    continue;
                }

                // Pending inline text is written before the block, so text that came before the
                // block appears above it.
                FlushHtmlInlineText(inline, flow, style);

                switch (name)
                {
                    case "img":
                        var image = LoadHtmlImageForPdf(node, baseDirectory);
                        // Inline images flow at their own size, shrunk to fit, with paragraph
                        // spacing after.
                        if (image != null) flow.AddImage(image, style.ParagraphSpacing);
                        break;
                    case "h1":
                    case "h2":
                    case "h3":
                    case "h4":
                    case "h5":
                    case "h6":
                        flow.AddSpace(style.ParagraphSpacing);
                        // The heading level is the second character of the tag, so "h3" gives 3
                        // and a 1.25 size factor; spacing is added before and after.
                        flow.AddParagraph(CollapseHtmlText(node.InnerText), style.Heading(name[1] - '0'), 0, style.ParagraphSpacing);
                        break;
                    case "pre":
                        // Preformatted text is decoded but not collapsed, so inner spaces and line
                        // breaks survive; only leading and trailing newlines are stripped.
                        flow.AddParagraph(HtmlEntity.DeEntitize(node.InnerText).Trim('\r', '\n'), style.Monospace, 0, style.ParagraphSpacing);
                        break;
                    case "hr":
                        flow.AddRule();
                        break;
                    case "table":
                        // The query selects every descendant row, so rows of a nested table are
                        // listed as well. Rows without direct td or th children are skipped.
                        foreach (var row in node.SelectNodes(".//tr") ?? Enumerable.Empty<HtmlNode>())
                        {
                            var cells = row.ChildNodes.Where(c => c.Name == "td" || c.Name == "th").ToList();
                            if (cells.Count == 0) continue;
                            string rowText = string.Join(" | ", cells.Select(c => CollapseHtmlText(c.InnerText)));
                            // A row is bold only when all its cells are th:
                            // "<tr><th>A</th><td>1</td></tr>" gives "A | 1" in the body font.
                            flow.AddParagraph(rowText, cells.All(c => c.Name == "th") ? style.Bold : style.Body, 0, 2);
                        }
                        flow.AddSpace(style.ParagraphSpacing);
                        break;
                    case "ul":
                    case "ol":
                        // Top-level lists start at depth 1, which means an 18-point indent.
                        RenderHtmlListToPdf(node, flow, style, 1);
                        flow.AddSpace(style.ParagraphSpacing);
                        break;
                    default:
                        RenderHtmlBlocksToPdf(node, flow, style, baseDirectory);
                        // Only p and blockquote get spacing after them; a div or section adds none
                        // of its own.
                        if (name == "p" || name == "blockquote") flow.AddSpace(style.ParagraphSpacing);
                        break;
                }
            }

            // Inline text left after the last child is written at the end of the container.
            FlushHtmlInlineText(inline, flow, style);
        }

        private static void RenderHtmlListToPdf(HtmlNode list, PdfTextFlow flow, PdfTextStyle style, int depth)
        {
            bool ordered = list.Name.Equals("ol", StringComparison.OrdinalIgnoreCase);
            // Numbering starts at the start attribute, or at 1 when the attribute is missing.
            int number = list.GetAttributeValue("start", 1);

            foreach (var item in list.ChildNodes.Where(c => c.Name == "li"))
            {
                // Only the item's direct children count, with nested lists excluded and br kept as
                // a line break; li elements inside other wrappers are not listed.
                string text = CollapseHtmlText(string.Concat(item.ChildNodes
                    .Where(c => c.Name != "ul" && c.Name != "ol")
                    .Select(c => c.Name == "br" ? "\n" : c.InnerText)));
                // The counter advances once per item, so start="3" gives "3. ", "4. ", "5. ";
                // unordered items get a bullet.
                string marker = ordered ? $"{number++}. " : "\u2022 ";
                // The indent is 18 points per depth (18, 36, 54), and wrapped continuation lines
                // align with the marker, not with the text after it.
                flow.AddParagraph(marker + text, style.Body, 18 * depth, 2);

                foreach (var nested in item.ChildNodes.Where(c => c.Name == "ul" || c.Name == "ol"))
                {
                    // Nested lists are drawn after their item's line, one level deeper.
                    RenderHtmlListToPdf(nested, flow, style, depth + 1);
                }
            }
        }

        private static void FlushHtmlInlineText(StringBuilder inline, PdfTextFlow flow, PdfTextStyle style)
        {
            string text = CollapseHtmlText(inline.ToString());
            // The buffer is always cleared, and white-space-only text gives no paragraph, so the
            // gaps between block tags add no spacing.
            inline.Clear();
            if (text.Length > 0)
            {
                flow.AddParagraph(text, style.Body, 0, style.ParagraphSpacing);
            }
        }

        /// <summary>
        /// Decodes entities and collapses white space as a browser does; line breaks that came
        /// from &lt;br&gt; (as "\n") are kept.
        /// </summary>
        private static string CollapseHtmlText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // Each line is decoded, then its white-space runs become one space and it is trimmed.
            // A decoded &nbsp; is a Unicode space that \s matches, so it collapses too. For
            // example, "  Hello&amp;\n   world " gives "Hello&\nworld".
            var lines = text.Split('\n').Select(line => Regex.Replace(HtmlEntity.DeEntitize(line), @"\s+", " ").Trim());
            // Blank lines at either end are dropped, but blank lines between two br breaks are
            // kept.
            return string.Join("\n", lines).Trim('\n');
        }

        private static XImage? LoadHtmlImageForPdf(HtmlNode imageNode, string baseDirectory)
        {
            try
            {
                // The loaded image is disposed when the method ends; only the PNG copy in the
                // buffer lives on.
                using var image = LoadImageFromSource(GetPreferredImageSource(imageNode), baseDirectory);
                if (image == null) return null;

                // PDFsharp reads PNG from a stream; the stream stays with the XImage until saved.
                var buffer = new MemoryStream();
                // Whatever the source format, the image is re-encoded as PNG before PDFsharp reads
                // it.
                image.Save(buffer, System.Drawing.Imaging.ImageFormat.Png);
                buffer.Position = 0;
                return XImage.FromStream(buffer);
            }
            catch (Exception)
            {
                // Any failure gives null, and callers then skip the image.
                return null;
            }
        }

        #region DXF drawing

        /// <summary>
        /// Draws the ENTITIES section of an ASCII DXF file onto one PDF page, fitted and centred
        /// (landscape for wide drawings): lines, circles, arcs, ellipses, polylines, splines
        /// (through their control points), points and text. Blocks are not expanded. Returns
        /// false for binary DXF or a drawing with nothing to draw.
        /// </summary>
        private static bool TryConvertDxfToPdf(string inputPath, string outputPath)
        {
            try
            {
                // A binary file makes the reader throw NotSupportedException, which the catch
                // below logs before returning false.
                var entities = ReadDxfEntities(inputPath);
                // Shapes are point lists in drawing units; Closed makes the drawing step repeat
                // the first point.
                var shapes = new List<(List<netDxf.Vector3> Points, bool Closed)>();
                var texts = new List<(netDxf.Vector3 Position, double Height, string Text)>();

                // An index loop is used because POLYLINE moves i past the VERTEX entities it
                // consumes.
                for (int i = 0; i < entities.Count; i++)
                {
                    var (type, codes) = entities[i];
                    switch (type)
                    {
                        case "LINE":
                            // Only X and Y are read (10/20 for the start, 11/21 for the end), so
                            // the drawing is flattened onto the XY plane.
                            shapes.Add((new List<netDxf.Vector3> { DxfPoint(codes, 10, 20), DxfPoint(codes, 11, 21) }, false));
                            break;
                        case "CIRCLE":
                            // A circle is a full 0 to 360 degree arc with radius code 40; a
                            // missing radius gives 0 and the circle becomes a dot.
                            shapes.Add((DxfArcPoints(DxfPoint(codes, 10, 20), DxfValue(codes, 40), 0, 360), true));
                            break;
                        case "ARC":
                            // Arc angles are codes 50 and 51, in degrees, swept counter-clockwise.
                            shapes.Add((DxfArcPoints(DxfPoint(codes, 10, 20), DxfValue(codes, 40), DxfValue(codes, 50), DxfValue(codes, 51)), false));
                            break;
                        case "ELLIPSE":
                            shapes.Add((DxfEllipsePoints(codes), false));
                            break;
                        case "LWPOLYLINE":
                        case "SPLINE":
                            // Only LWPOLYLINE reads bit 1 of flag 70 for closing; a spline is
                            // always open and drawn as straight segments through its 10/20 points.
                            shapes.Add((DxfPointList(codes), type == "LWPOLYLINE" && ((int)DxfValue(codes, 70) & 1) == 1));
                            break;
                        case "POLYLINE":
                            // The vertices follow as VERTEX entities up to SEQEND.
                            var vertices = new List<netDxf.Vector3>();
                            // Vertices are gathered until the first entity that is not a VERTEX;
                            // the SEQEND that follows matches no case and is ignored.
                            while (i + 1 < entities.Count && entities[i + 1].Type == "VERTEX")
                            {
                                vertices.Add(DxfPoint(entities[++i].Codes, 10, 20));
                            }
                            // Any odd flag value, such as 1 or 129, closes the polyline.
                            shapes.Add((vertices, ((int)DxfValue(codes, 70) & 1) == 1));
                            break;
                        case "POINT":
                            var point = DxfPoint(codes, 10, 20);
                            // The point is stored twice, so the drawing step sees identical points
                            // and draws a dot.
                            shapes.Add((new List<netDxf.Vector3> { point, point }, false));
                            break;
                        case "TEXT":
                        case "MTEXT":
                            // The code 3 chunks come first, then the code 1 value, which holds the
                            // last part of longer text.
                            string text = string.Concat(codes.Where(c => c.Code == 3).Select(c => c.Value)) + DxfString(codes, 1);
                            // \P paragraph breaks become spaces, then formatting codes ending in
                            // ";" and braces are removed: "{\fArial|b1;Title}\PLine" gives "Title
                            // Line".
                            text = Regex.Replace(text.Replace("\\P", " "), @"\\[A-Za-z][^;\\]*;|[{}]", string.Empty).Trim();
                            // The height comes from code 40; zero or missing heights are handled
                            // when the text is drawn.
                            if (text.Length > 0) texts.Add((DxfPoint(codes, 10, 20), DxfValue(codes, 40), text));
                            break;
                    }
                }

                // Text contributes only its anchor point, so text running right or up from the
                // anchor is not part of the bounds.
                var allPoints = shapes.SelectMany(s => s.Points).Concat(texts.Select(t => t.Position)).ToList();
                if (allPoints.Count == 0)
                {
                    ConversionErrorHandler.LogWarning("DXF to PDF", "The drawing has no entities that can be drawn.");
                    return false;
                }

                double minX = allPoints.Min(p => p.X), maxX = allPoints.Max(p => p.X);
                double minY = allPoints.Min(p => p.Y), maxY = allPoints.Max(p => p.Y);
                var bounds = new System.Drawing.RectangleF((float)minX, (float)minY, (float)(maxX - minX), (float)(maxY - minY));

                using (var document = new PdfSharp.Pdf.PdfDocument())
                {
                    document.Info.Title = Path.GetFileNameWithoutExtension(inputPath);
                    document.Info.Creator = "Selmelia";
                    var page = document.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    // Landscape is chosen only when the width is strictly greater than the height,
                    // so a square drawing stays portrait.
                    page.Orientation = bounds.Width > bounds.Height ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;

                    var transform = new CadDrawingTransform(bounds, page.Width.Point, page.Height.Point);
                    using (var gfx = XGraphics.FromPdfPage(page))
                    {
                        // Every shape uses the same thin black pen; no layer colours or line
                        // weights are read.
                        var pen = new XPen(XColors.Black, 0.5);
                        foreach (var (points, closed) in shapes.Where(s => s.Points.Count > 0))
                        {
                            var pdfPoints = points.Select(p => transform.Transform(p)).ToList();
                            if (closed) pdfPoints.Add(pdfPoints[0]);
                            // A single point, or points that all land on the same spot (POINT
                            // entities, a zero-radius circle), is drawn as a filled 1.5-point dot.
                            if (pdfPoints.Count == 1 || pdfPoints.All(p => p == pdfPoints[0]))
                            {
                                gfx.DrawEllipse(XBrushes.Black, pdfPoints[0].X - 0.75, pdfPoints[0].Y - 0.75, 1.5, 1.5);
                            }
                            else
                            {
                                gfx.DrawLines(pen, pdfPoints.ToArray());
                            }
                        }

                        foreach (var (position, height, text) in texts)
                        {
                            // Text height is scaled from drawing units to points, with 2.5 units
                            // used when the height is zero or missing and 4 points as the floor:
                            // height 2.5 at scale 2 gives 5, at scale 0.5 gives 1.25, raised to 4.
                            double size = Math.Max(4, (height > 0 ? height : 2.5) * transform.Scale);
                            gfx.DrawString(text, new XFont("Arial", size, FontStyleRegular), XBrushes.Black, transform.Transform(position));
                        }
                    }

                    document.Save(outputPath);
                }

                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception ex)
            {
                ConversionErrorHandler.LogWarning("DXF to PDF", $"The DXF drawing could not be converted ({ex.Message}).");
                return false;
            }
        }

        /// <summary>
        /// Reads the group code/value pairs of the ENTITIES section, one list per entity.
        /// </summary>
        private static List<(string Type, List<(int Code, string Value)> Codes)> ReadDxfEntities(string inputPath)
        {
            // Group codes and values sit on alternate lines, so the file is read as lines and
            // walked in pairs.
            var lines = File.ReadAllLines(inputPath);
            // Binary files are detected by their sentinel text on the first line and rejected.
            if (lines.Length > 0 && lines[0].StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
            {
                throw new NotSupportedException("Binary DXF files are not supported.");
            }

            var entities = new List<(string Type, List<(int Code, string Value)> Codes)>();
            bool inEntities = false;
            List<(int Code, string Value)>? current = null;

            // The loop always steps by two lines; a pair whose code line is not an integer is
            // skipped whole.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)) continue;
                // Values are trimmed, so leading spaces in text values are lost.
                string value = lines[i + 1].Trim();

                if (!inEntities)
                {
                    // Nothing is collected until a code 2 pair names ENTITIES; header, table and
                    // block sections before it are passed over.
                    inEntities = code == 2 && value == "ENTITIES";
                    continue;
                }

                if (code == 0)
                {
                    // Each code 0 starts a new entity named by its value, and ENDSEC stops the
                    // reader, so later sections are never read.
                    if (value == "ENDSEC") break;
                    current = new List<(int Code, string Value)>();
                    entities.Add((value, current));
                }
                else
                {
                    // Codes before the first entity of the section have no list to go into and are
                    // dropped.
                    current?.Add((code, value));
                }
            }

            return entities;
        }

        private static double DxfValue(List<(int Code, string Value)> codes, int code)
        {
            foreach (var (c, value) in codes)
            {
                // The first occurrence of the code that parses as a number wins.
                if (c == code && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result)) return result;
            }

            // A missing or unparseable value gives 0, so a missing flag 70 means open and a
            // missing radius means zero.
            return 0;
        }

        private static string DxfString(List<(int Code, string Value)> codes, int code)
        {
            // With no match, FirstOrDefault returns a default tuple whose Value is null, which
            // becomes an empty string.
            return codes.FirstOrDefault(c => c.Code == code).Value ?? string.Empty;
        }

        private static netDxf.Vector3 DxfPoint(List<(int Code, string Value)> codes, int xCode, int yCode)
        {
            // Z is always 0, whatever the entity's own Z code says.
            return new netDxf.Vector3(DxfValue(codes, xCode), DxfValue(codes, yCode), 0);
        }

        private static List<netDxf.Vector3> DxfPointList(List<(int Code, string Value)> codes)
        {
            // Each 10 starts a vertex; the 20 after it completes it.
            var points = new List<netDxf.Vector3>();
            double x = 0;
            foreach (var (code, value) in codes)
            {
                // Unparseable values are skipped, and a 20 with no 10 before it reuses the
                // previous X (0 at first). Bulge codes are ignored, so curved polyline segments
                // are drawn straight.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) continue;
                if (code == 10) x = number;
                else if (code == 20) points.Add(new netDxf.Vector3(x, number, 0));
            }

            return points;
        }

        /// <summary>Points along a counter-clockwise arc, angles in degrees.</summary>
        private static List<netDxf.Vector3> DxfArcPoints(netDxf.Vector3 center, double radius, double startAngle, double endAngle)
        {
            double sweep = endAngle - startAngle;
            while (sweep <= 0) sweep += 360;
            // One step per 5 degrees with at least 8 steps: a 20-degree arc gets 8 steps and 9
            // points, a full circle 72 steps and 73 points, the last equal to the first.
            int steps = Math.Max(8, (int)Math.Ceiling(sweep / 5));
            var points = new List<netDxf.Vector3>(steps + 1);
            for (int s = 0; s <= steps; s++)
            {
                double angle = (startAngle + sweep * s / steps) * Math.PI / 180;
                points.Add(new netDxf.Vector3(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle), 0));
            }

            return points;
        }

        /// <summary>
        /// Points along an ellipse: centre (10/20), major axis end relative to the centre (11/21),
        /// minor/major ratio (40), start and end parameters in radians (41/42).
        /// </summary>
        private static List<netDxf.Vector3> DxfEllipsePoints(List<(int Code, string Value)> codes)
        {
            var center = DxfPoint(codes, 10, 20);
            var major = DxfPoint(codes, 11, 21);
            double ratio = DxfValue(codes, 40);
            double start = DxfValue(codes, 41);
            // Without code 42 the ellipse ends at 2π; a missing start (41) gives 0, so the default
            // is a full ellipse.
            double end = codes.Any(c => c.Code == 42) ? DxfValue(codes, 42) : 2 * Math.PI;
            double sweep = end - start;
            while (sweep <= 0) sweep += 2 * Math.PI;

            // One step per π/36 (5 degrees), at least 16, so a full ellipse gets 72 steps.
            int steps = Math.Max(16, (int)Math.Ceiling(sweep / (Math.PI / 36)));
            var points = new List<netDxf.Vector3>(steps + 1);
            for (int s = 0; s <= steps; s++)
            {
                double t = start + sweep * s / steps;
                // Minor axis = major axis turned 90 degrees counter-clockwise, scaled by ratio.
                double x = center.X + major.X * Math.Cos(t) - major.Y * ratio * Math.Sin(t);
                // Example: major axis (10, 0), ratio 0.5 and t = π/2 give the point (center.X,
                // center.Y + 5). A missing ratio of 0 flattens the ellipse to a line along the
                // major axis.
                double y = center.Y + major.Y * Math.Cos(t) + major.X * ratio * Math.Sin(t);
                points.Add(new netDxf.Vector3(x, y, 0));
            }

            return points;
        }

        #endregion
    }
}
