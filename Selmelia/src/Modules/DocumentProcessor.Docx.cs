/*
 * Pulls text, HTML and images out of Word-processing documents, and routes many input formats into
 * a DOCX file. Text extraction walks the body in document order and hands each paragraph or table
 * to a writer. All the writers append to one shared StringBuilder and read table cells through a
 * common helper. DOCX output is chosen by input extension, and each branch either returns a
 * success flag or lets its exception propagate. The HTML route tries LibreOffice before an
 * in-process fallback. The XML cleaning pair returns the same string instance when nothing
 * changes, which lets the sanitizer skip rewriting text nodes it did not touch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using ClosedXML.Excel;
using ExcelDataReader;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Markdig;
using Drawing = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Selmelia.Modules;
using Selmelia.Utilities;

namespace Selmelia.Modules
{
    /// <summary>
    /// Provides comprehensive document format conversion capabilities for Word documents
    /// and related formats including DOCX, ODT, PDF, RTF, Markdown, HTML, and TXT.
    /// </summary>
    /// <remarks>
    /// This class handles bidirectional conversions between multiple document formats
    /// using a combination of LibreOffice automation and direct text processing.
    /// </remarks>
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Counts real image files in an extraction folder.
        /// </summary>
        private static int CountExtractedImageFiles(string folder)
        {
            // Walks the folder and all its subfolders and counts the files whose extension, dot
            // included as Path.GetExtension returns it, is in ExtractedImageExtensions. A null,
            // empty or missing folder, or any enumeration error such as a denied subfolder, yields
            // 0 instead of an exception.
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return 0;
                return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                    .Count(f => ExtractedImageExtensions.Contains(Path.GetExtension(f)));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Removes a now-empty images attachment folder instead of leaving a stray empty directory.
        /// </summary>
        private static void TryDeleteDirectoryIfEmpty(string folder)
        {
            // Only a folder with no files and no subfolders is removed, because this
            // Directory.Delete overload is non-recursive. Any failure, for example the folder
            // being in use or gaining a file between the check and the delete, is swallowed so
            // callers can run this as cleanup.
            try
            {
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)
                    && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the images found in a document into imagesFolder on a pool thread, choosing the
        /// extractor by the input's lowercased extension. ZIP-based formats are opened read-only as
        /// archives. Any extension not listed is treated as an image file and copied into the
        /// folder under its own name. Returns true once the chosen branch finishes without
        /// throwing, even if it found no images, and false on any exception.
        /// </summary>
        public static async Task<bool> ExtractImagesAsync(string inputPath, string imagesFolder)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // A blank folder is rejected here, but the throw lands in the catch below, so
                    // callers see false, not an exception.
                    if (string.IsNullOrWhiteSpace(imagesFolder))
                        throw new ArgumentNullException(nameof(imagesFolder));

                    // CreateDirectory also creates any missing parent folders.
                    if (!Directory.Exists(imagesFolder))
                        Directory.CreateDirectory(imagesFolder);

                    var ext = Path.GetExtension(inputPath).ToLower();
                    bool any = false;
                    // The PDF extractor takes an output path; this name inside the images folder
                    // is only passed through to it.
                    var fakeOutputPath = Path.Combine(imagesFolder, "dummy.txt");

                    if (ext == ".pdf")
                    {
                        // Every extractor call passes optimizeImages false and quality "High". The
                        // archive-based calls also pass inlineMode false and imagesFolder both as
                        // target and as the second folder argument.
                        ExtractPdfImagesFromPdf(inputPath, fakeOutputPath, imagesFolder, optimizeImages: false, quality: "High");
                        any = true;
                    }
                    else if (ext == ".docx")
                    {
                        // The using block disposes the archive before the method returns,
                        // releasing the handle on the input file.
                        using (var archive = ZipFile.OpenRead(inputPath))
                        {
                            ExtractDocxImages(archive, imagesFolder, inlineMode: false, imagesFolder,
                                optimizeImages: false, quality: "High");
                            any = true;
                        }
                    }
                    else if (ext == ".odt")
                    {
                        using (var archive = ZipFile.OpenRead(inputPath))
                        {
                            ExtractOdtImages(archive, imagesFolder, inlineMode: false, imagesFolder,
                                optimizeImages: false, quality: "High");
                            any = true;
                        }
                    }
                    else if (ext == ".pptx")
                    {
                        using (var archive = ZipFile.OpenRead(inputPath))
                        {
                            ExtractPptxImages(archive, imagesFolder, inlineMode: false, imagesFolder,
                                optimizeImages: false, quality: "High");
                            any = true;
                        }
                    }
                    else if (ext == ".xlsx")
                    {
                        using (var archive = ZipFile.OpenRead(inputPath))
                        {
                            ExtractXlsxImages(archive, imagesFolder, inlineMode: false, imagesFolder,
                                optimizeImages: false, quality: "High");
                            any = true;
                        }
                    }
                    else if (ext == ".rtf")
                    {
                        ExtractRtfImages(inputPath, imagesFolder, imagesFolder);
                        any = true;
                    }
                    else
                    {
                        // Single image file: image-native inputs (.png, .jpg, .svg, .webp, .gif, .bmp, etc.)
                        // are themselves the extracted image output.
                        var fileName = Path.GetFileName(inputPath);
                        var destPath = Path.Combine(imagesFolder, fileName);
                        // Overwrite is true, so a file of the same name already in the folder is
                        // replaced.
                        File.Copy(inputPath, destPath, true);
                        any = true;
                    }

                    // Every branch that returns normally sets any, so this is true whenever no
                    // exception occurred.
                    return any;
                }
                catch (Exception)
                {
                    // Every failure, from a missing input file to a corrupt archive, is reduced to
                    // false and no detail is kept.
                    return false;
                }
            });
        }
        #region Enhanced Text Extraction

        /// <summary>
        /// Enhanced DOCX text extraction with comments, styles, and table support
        /// </summary>
        private static string ExtractDocxTextEnhanced(string inputPath, bool preserveStyles,
            bool extractComments, bool preserveTables, bool convertFieldCodes)
        {
            // Collects the text of each handled body element in order; each helper appends whole
            // lines to this one builder.
            var text = new StringBuilder();

            try
            {
                // Opened read-only (false), so the package on disk is not changed.
                using (var doc = WordprocessingDocument.Open(inputPath, false))
                {
                    var body = doc.MainDocumentPart.Document.Body;
                    // A document without a body yields an empty string, not null.
                    if (body == null) return string.Empty;

                    // Extract comments if requested
                    Dictionary<string, string> comments = null;
                    // Comments are read once per document. The dictionary stays null when they are
                    // not requested or the part is absent, and ProcessParagraph reads null as no
                    // annotations.
                    if (extractComments && doc.MainDocumentPart.WordprocessingCommentsPart != null)
                    {
                        comments = ExtractComments(doc.MainDocumentPart.WordprocessingCommentsPart);
                    }

                    // Process each element in document order
                    foreach (var element in body.Elements())
                    {
                        // Only direct children of the body are visited. Other elements, such as
                        // section properties or content controls wrapping paragraphs, contribute
                        // no text.
                        if (element is Paragraph paragraph)
                        {
                            ProcessParagraph(text, paragraph, preserveStyles, comments);
                        }
                        else if (element is Table table && preserveTables)
                        {
                            // With preserveTables the grid layout is tried, and ProcessTable
                            // itself falls back to the linear form when preserveStyles is false.
                            ProcessTable(text, table, preserveStyles);
                        }
                        else if (element is Table linearTable)
                        {
                            // This pattern is reached only by tables that failed the
                            // preserveTables test above, so every table gets exactly one of the
                            // two forms.
                            ProcessTableLinear(text, linearTable);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Errors are rethrown unchanged, so callers must handle bad or non-Word input
                // themselves.
                throw;
            }

            return text.ToString();
        }

        /// <summary>
        /// Process a paragraph with enhanced formatting detection
        /// </summary>
        private static void ProcessParagraph(StringBuilder sb, Paragraph paragraph,
            bool preserveStyles, Dictionary<string, string> comments)
        {
            // Builds the paragraph in a local buffer so it can be trimmed, and dropped when empty,
            // before reaching the shared builder.
            var paragraphText = new StringBuilder();

            // Check paragraph style (Heading detection)
            string paragraphStyle = GetParagraphStyleName(paragraph);
            // The test is on the style id and is case-sensitive: an id such as Heading2 counts, a
            // lowercase heading2 does not.
            bool isHeading = paragraphStyle?.Contains("Heading") == true;

            // Check for list formatting
            bool isListItem = HasListFormatting(paragraph);

            // Add paragraph formatting markers
            if (preserveStyles && isHeading)
            {
                // Heading2 gives "## ". Levels above 6 are capped, so Heading8 gives "###### ".
                int headingLevel = ExtractHeadingLevel(paragraphStyle);
                paragraphText.Append(new string('#', headingLevel) + " ");
            }
            else if (preserveStyles && isListItem)
            {
                // The final Trim removes the leading spaces, so a list item line actually starts
                // with "• ".
                paragraphText.Append("  • ");
            }

            // Process runs with formatting
            foreach (var run in ParagraphRuns(paragraph))
            {
                // Extract text
                string runText = run.InnerText;

                // Preserve text formatting if requested
                if (preserveStyles)
                {
                    // Formatting comes from the run's direct properties only; bold or italic that
                    // comes from a paragraph or character style gets no markers.
                    var runProperties = run.RunProperties;
                    if (runProperties != null)
                    {
                        // Only the presence of each element is tested; its value attribute is not
                        // read.
                        bool isBold = runProperties.Bold != null;
                        bool isItalic = runProperties.Italic != null;
                        bool isUnderline = runProperties.Underline != null;

                        // The wrappers nest in this order: a bold, italic, underlined run "x"
                        // becomes "_***x***_".
                        if (isBold) runText = $"**{runText}**";
                        if (isItalic) runText = $"*{runText}*";
                        if (isUnderline) runText = $"_{runText}_";
                    }
                }

                paragraphText.Append(runText);

                // Handle comments
                if (comments != null)
                {
                    // An annotation follows the text of the run that holds the reference, as in
                    // "total [Comment: Unknown: check figure]".
                    foreach (var commentRef in run.Elements<CommentReference>())
                    {
                        string commentId = commentRef.Id?.Value;
                        // References to ids not in the comments part are skipped rather than
                        // raising KeyNotFoundException.
                        if (commentId != null && comments.ContainsKey(commentId))
                        {
                            paragraphText.Append($" [Comment: {comments[commentId]}]");
                        }
                    }
                }
            }

            // Paragraphs that are empty or whitespace after trimming add no line, so blank
            // paragraphs leave no blank lines.
            string finalText = paragraphText.ToString().Trim();
            if (!string.IsNullOrEmpty(finalText))
            {
                sb.AppendLine(finalText);
            }
        }

        /// <summary>
        /// Process tables with better formatting preservation
        /// </summary>
        /// <summary>
        /// The runs of a paragraph, also those nested in hyperlinks, fields and insertions; deleted
        /// runs and runs of paragraphs nested in text boxes are left out.
        /// </summary>
        private static IEnumerable<Run> ParagraphRuns(Paragraph paragraph)
        {
            // A run belongs here when its nearest enclosing paragraph is this one. That keeps runs
            // inside hyperlinks, fields and insertions but drops runs of paragraphs nested deeper,
            // such as in text boxes. Runs with a DeletedRun ancestor are dropped as well.
            return paragraph.Descendants<Run>()
                .Where(r => r.Ancestors<Paragraph>().FirstOrDefault() == paragraph && !r.Ancestors<DeletedRun>().Any());
        }

        private static void ProcessTable(StringBuilder sb, Table table, bool preserveStyles)
        {
            // Only the styled path builds the padded grid; otherwise the table is written in the
            // linear "header: value" form.
            if (preserveStyles)
            {
                // Use markdown table format
                sb.AppendLine();
                // The markers bracket the grid so it can be told apart from paragraph text.
                sb.AppendLine("[TABLE START]");

                var rows = table.Elements<TableRow>().ToList();
                if (rows.Count == 0) return;

                // Calculate column widths
                var firstRow = rows.FirstOrDefault();
                // The first row fixes the column count: later rows lose any extra cells and have
                // missing cells padded as empty.
                int columnCount = firstRow?.Elements<TableCell>().Count() ?? 0;
                int[] columnWidths = new int[columnCount];

                // First pass: calculate max column widths
                foreach (var row in rows)
                {
                    var cells = row.Elements<TableCell>().ToList();
                    for (int i = 0; i < Math.Min(cells.Count, columnCount); i++)
                    {
                        string cellText = GetTableCellText(cells[i]);
                        // Each width is the longest cell text in that column, capped at 40
                        // characters.
                        columnWidths[i] = Math.Max(columnWidths[i], Math.Min(cellText.Length, 40));
                    }
                }

                // Second pass: output with proper formatting
                bool isFirstRow = true;
                foreach (var row in rows)
                {
                    var cells = row.Elements<TableCell>().ToList();
                    var rowText = new List<string>();

                    for (int i = 0; i < columnCount; i++)
                    {
                        string cellText = i < cells.Count ? GetTableCellText(cells[i]) : "";
                        // This is reached only when a cell exceeds 40 characters, so the width is
                        // 40: a 55-character cell keeps 37 characters plus "...", exactly 40.
                        if (cellText.Length > columnWidths[i])
                        {
                            cellText = cellText.Substring(0, columnWidths[i] - 3) + "...";
                        }
                        // Padding every cell to its column width keeps the | separators aligned
                        // down the table.
                        rowText.Add(cellText.PadRight(columnWidths[i]));
                    }

                    sb.AppendLine("| " + string.Join(" | ", rowText) + " |");

                    // Add header separator
                    if (isFirstRow && preserveStyles)
                    {
                        // Each dash run is w + 2 long, to span the cell text plus the single space
                        // on each side added by the "| " and " | " joins.
                        var separatorParts = columnWidths.Select(w => new string('-', w + 2));
                        sb.AppendLine("|" + string.Join("|", separatorParts) + "|");
                        isFirstRow = false;
                    }
                }

                sb.AppendLine("[TABLE END]");
                sb.AppendLine();
            }
            else
            {
                ProcessTableLinear(sb, table);
            }
        }

        /// <summary>
        /// Process table linearly (simple row-by-row output)
        /// </summary>
        private static void ProcessTableLinear(StringBuilder sb, Table table)
        {
            // The blank line and marker are written before the row check, so a table with fewer
            // than two rows leaves only the marker.
            sb.AppendLine();
            sb.AppendLine("[TABLE - Linearized]");

            var rows = table.Elements<TableRow>().ToList();
            if (rows.Count < 2) return; // Need at least header and one data row

            // Assume first row is header
            var headers = rows[0].Elements<TableCell>().Select(GetTableCellText).ToList();

            // Process data rows
            for (int i = 1; i < rows.Count; i++)
            {
                var cells = rows[i].Elements<TableCell>().Select(GetTableCellText).ToList();
                // Pairs are matched by position up to the shorter list, and a pair is skipped when
                // either side is blank. With headers Item, Qty and a row "Widget", "", only "
                // Item: Widget" is written.
                for (int j = 0; j < Math.Min(headers.Count, cells.Count); j++)
                {
                    if (!string.IsNullOrWhiteSpace(headers[j]) && !string.IsNullOrWhiteSpace(cells[j]))
                    {
                        sb.AppendLine($"  {headers[j]}: {cells[j]}");
                    }
                }
                // A blank line follows every data row, even one whose pairs were all skipped.
                sb.AppendLine(); // Separate rows
            }

            sb.AppendLine();
        }

        /// <summary>
        /// Extract text from table cell including nested paragraphs
        /// </summary>
        private static string GetTableCellText(TableCell cell)
        {
            var text = new StringBuilder();
            // Only paragraphs directly under the cell are read, so text in a table nested inside
            // the cell is left out. Paragraphs are joined with single spaces and the trailing
            // space is trimmed.
            foreach (var para in cell.Elements<Paragraph>())
            {
                text.Append(para.InnerText + " ");
            }
            return text.ToString().Trim();
        }

        #endregion

        #region Style and Formatting Helpers

        /// <summary>
        /// Get paragraph style name
        /// </summary>
        private static string GetParagraphStyleName(Paragraph paragraph)
        {
            // Returns the style id stored on the paragraph, or null when the paragraph has no
            // style set.
            return paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        }

        /// <summary>
        /// Extract heading level from style name (Heading 1 - Heading 9)
        /// </summary>
        private static int ExtractHeadingLevel(string styleName)
        {
            if (string.IsNullOrEmpty(styleName)) return 1;

            // Digits must follow "Heading" with nothing in between; case is ignored here, although
            // callers have already passed a case-sensitive Contains test.
            var match = Regex.Match(styleName, @"Heading(\d+)", RegexOptions.IgnoreCase);
            if (match.Success && int.TryParse(match.Groups[1].Value, out int level))
            {
                return Math.Min(level, 6); // Markdown supports up to 6 levels
            }
            // A name without such digits, like an empty name, defaults to level 1.
            return 1;
        }

        /// <summary>
        /// Check if paragraph has list formatting
        /// </summary>
        private static bool HasListFormatting(Paragraph paragraph)
        {
            // Only numbering properties on the paragraph itself count; numbering applied through
            // the paragraph's style is not seen.
            return paragraph.ParagraphProperties?.NumberingProperties != null;
        }

        #endregion

        #region Comments Extraction

        /// <summary>
        /// Extract all comments from document
        /// </summary>
        private static Dictionary<string, string> ExtractComments(WordprocessingCommentsPart commentsPart)
        {
            var comments = new Dictionary<string, string>();

            try
            {
                // Each entry maps the comment id to "author: text", with "Unknown" for a missing
                // author. A repeated id keeps the last comment.
                var commentList = commentsPart.Comments.Elements<Comment>();
                foreach (var comment in commentList)
                {
                    string id = comment.Id?.Value;
                    string text = comment.InnerText;
                    string author = comment.Author?.Value ?? "Unknown";

                    // Comments without an id cannot be matched to references, so they are dropped.
                    if (id != null)
                    {
                        comments[id] = $"{author}: {text}";
                    }
                }
            }
            catch (Exception)
            {
                // Comments extraction is optional, continue without them
            }

            // If an error stops the loop partway, the entries gathered so far are still returned.
            return comments;
        }

        #endregion

        #region HTML Conversion from DOCX

        /// <summary>
        /// Convert DOCX to semantic HTML preserving structure and formatting
        /// </summary>
        private static string ConvertDocxToHtml(string inputPath, bool preserveStyles)
        {
            // The head and optional stylesheet are written before the document is opened, but each
            // error path returns null and discards them.
            var html = new StringBuilder();

            // HTML header
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html>");
            html.AppendLine("<head>");
            html.AppendLine("<meta charset='UTF-8'>");
            html.AppendLine("<title>Document</title>");
            if (preserveStyles)
            {
                html.AppendLine("<style>");
                html.AppendLine("body { font-family: 'Segoe UI', Arial, sans-serif; line-height: 1.6; max-width: 800px; margin: 0 auto; padding: 20px; }");
                html.AppendLine("h1, h2, h3, h4, h5, h6 { color: #333; margin-top: 1.5em; }");
                html.AppendLine("table { border-collapse: collapse; width: 100%; margin: 1em 0; }");
                html.AppendLine("td, th { border: 1px solid #ddd; padding: 8px; text-align: left; }");
                html.AppendLine("th { background-color: #f2f2f2; font-weight: bold; }");
                html.AppendLine("</style>");
            }
            html.AppendLine("</head>");
            html.AppendLine("<body>");

            try
            {
                using (var doc = WordprocessingDocument.Open(inputPath, false))
                {
                    // The null-conditional chain means a package lacking a main part, document or
                    // body returns null instead of throwing.
                    var body = doc.MainDocumentPart?.Document?.Body;
                    if (body == null) return null;

                    // Only top-level paragraphs and tables become HTML; other body children are
                    // skipped.
                    foreach (var element in body.Elements())
                    {
                        if (element is Paragraph paragraph)
                        {
                            ProcessParagraphToHtml(html, paragraph, preserveStyles);
                        }
                        else if (element is Table table)
                        {
                            ProcessTableToHtml(html, table);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any open or parse failure returns null, so callers must treat null as failure.
                return null;
            }

            html.AppendLine("</body>");
            html.AppendLine("</html>");

            return html.ToString();
        }

        /// <summary>
        /// Convert paragraph to HTML with proper tags
        /// </summary>
        private static void ProcessParagraphToHtml(StringBuilder sb, Paragraph paragraph, bool preserveStyles)
        {
            // This is the same style-id test as the text path. Without preserveStyles, headings
            // become plain p elements.
            string styleName = GetParagraphStyleName(paragraph);
            bool isHeading = styleName?.Contains("Heading") == true;

            string tag = "p";
            if (preserveStyles && isHeading)
            {
                int level = ExtractHeadingLevel(styleName);
                tag = $"h{level}";
            }

            // The whole paragraph text is taken without run formatting. HtmlEncode escapes <, >, &
            // and quotes so the text shows literally.
            string paragraphText = paragraph.InnerText;
            // Whitespace-only paragraphs produce no element.
            if (!string.IsNullOrWhiteSpace(paragraphText))
            {
                sb.AppendLine($"<{tag}>{HttpUtility.HtmlEncode(paragraphText)}</{tag}>");
            }
        }

        /// <summary>
        /// Convert table to HTML table
        /// </summary>
        private static void ProcessTableToHtml(StringBuilder sb, Table table)
        {
            sb.AppendLine("<table>");

            // Cells of the first row become th and those of later rows td. Each row is written
            // with as many cells as it has, with no column-count check.
            var rows = table.Elements<TableRow>().ToList();
            bool isFirstRow = true;
            foreach (var row in rows)
            {
                sb.AppendLine("<tr>");

                var tag = isFirstRow ? "th" : "td";
                var cells = row.Elements<TableCell>();
                foreach (var cell in cells)
                {
                    string cellText = GetTableCellText(cell);
                    sb.AppendLine($"<{tag}>{HttpUtility.HtmlEncode(cellText)}</{tag}>");
                }

                sb.AppendLine("</tr>");
                isFirstRow = false;
            }

            sb.AppendLine("</table>");
        }

        #endregion

        /// <summary>
        /// Returns true when the total count of letter/digit characters across all pages is
        /// below 100 per page, i.e. the extracted text yield is implausibly low.
        /// </summary>
        private static bool PdfTextYieldLooksImplausible(IEnumerable<string>? pageTexts, int pageCount)
        {
            // A null sequence or a non-positive page count returns false, so missing data never
            // counts as a low yield.
            if (pageTexts == null || pageCount <= 0) return false;

            long contentChars = 0;
            foreach (var pageText in pageTexts)
            {
                if (string.IsNullOrEmpty(pageText)) continue;
                foreach (var ch in pageText)
                {
                    // Only letters and digits count; spaces, punctuation and symbols do not.
                    if (char.IsLetterOrDigit(ch)) contentChars++;
                }
            }

            // The threshold is 100 per page. Three pages with 250 letters and digits give 250 <
            // 300, so true; 300 would give false. The product is a long, so large page counts
            // cannot overflow int.
            return contentChars < 100L * pageCount;
        }

        /// <summary>
        /// Strips characters that XML 1.0 forbids (control characters below 0x20 except
        /// \t, \n, \r) and lone/mismatched UTF-16 surrogates from all text elements;
        /// legal Unicode is preserved.
        /// </summary>
        private static void SanitizeDocumentTextForXml(OpenXmlElement root)
        {
            // A null root is ignored.
            if (root == null) return;

            try
            {
                // Only w:t text nodes are visited; deleted text and field instruction elements are
                // separate types and are not cleaned.
                foreach (var textElement in root.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>())
                {
                    var raw = textElement.Text;
                    if (string.IsNullOrEmpty(raw)) continue;

                    var cleaned = RemoveInvalidXmlCharacters(raw);
                    // RemoveInvalidXmlCharacters returns the same instance when nothing was
                    // removed, so this reference check skips rewriting unchanged nodes.
                    if (!ReferenceEquals(cleaned, raw))
                    {
                        textElement.Text = cleaned;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Removes characters that would make OpenXmlWriter throw on serialization
        /// (isolated surrogates, NUL and other forbidden control chars).
        /// </summary>
        private static string RemoveInvalidXmlCharacters(string value)
        {
            // Null and empty strings are returned as given.
            if (string.IsNullOrEmpty(value)) return value;

            bool needsWork = false;
            // A first scan looks for any illegal character, so clean input costs no allocation and
            // keeps its identity.
            for (int i = 0; i < value.Length; i++)
            {
                if (!IsLegalXmlChar(value, i)) { needsWork = true; break; }
            }
            if (!needsWork) return value;

            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                // Each index is judged on its own: a high surrogate with a partner passes, while a
                // lone surrogate fails and is dropped. For "a", U+0000, "b" the result is "ab".
                if (IsLegalXmlChar(value, i))
                {
                    sb.Append(value[i]);
                    if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                    {
                        // The ++i copies the low surrogate with its high partner and moves past
                        // it, so it is not tested again.
                        sb.Append(value[++i]);
                    }
                }
            }
            return sb.ToString();
        }

        private static bool IsLegalXmlChar(string value, int index)
        {
            char ch = value[index];

            // Tab, line feed and carriage return are the only characters below 0x20 allowed.
            if (ch == 0x9 || ch == 0xA || ch == 0xD) return true;
            if (ch < 0x20) return false;
            // Everything from 0x20 up to 0xD7FF, just below the surrogate range, is legal.
            if (ch >= 0x20 && ch <= 0xD7FF) return true;

            // A high surrogate is legal only when a low surrogate comes right after it.
            if (char.IsHighSurrogate(ch))
                return index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]);

            // A low surrogate is legal only right after a high one; with the check above, this
            // accepts exactly the well-formed pairs.
            if (char.IsLowSurrogate(ch))
                return index > 0 && char.IsHighSurrogate(value[index - 1]);

            // What remains is 0xE000 to 0xFFFD; 0xFFFE and 0xFFFF are rejected.
            return ch >= 0xE000 && ch <= 0xFFFD;
        }

        /// <summary>
        /// Handle DOCX output conversions from various formats
        /// </summary>
        private static bool HandleDocxOutput(string inputPath, string inputExt, string outputPath, string tempFolder,
                                         string quality, ConversionOptions.LayoutPreservation layoutOption,
                                         string fonts, bool preserveHyperlinks, bool optimizeImages,
                                         bool useOCR = false, string ocrLanguage = "eng", ConversionOptions? conversionOptions = null)
        {
            // CRITICAL SAFEGUARD 1: Validate input file
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                // A missing input or a blank output path throws rather than returning false.
                throw new FileNotFoundException("Input file not found: " + inputPath);
            }

            // CRITICAL SAFEGUARD 2: Validate output path
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("Output path cannot be null or empty");
            }

            // CRITICAL SAFEGUARD 3: Ensure output directory exists
            try
            {
                // Creating the folder is best effort; if it fails, the error is ignored here and
                // surfaces from the write that follows.
                string outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }
            }
            catch (Exception) { }

            // The literal comparisons below are case-sensitive, so inputExt must be lowercase with
            // its dot, as in ".docx". A DOCX input is copied unchanged, overwriting any existing
            // output.
            try
            {
                // Simple approach: copy DOCX files, convert other formats as needed
                if (inputExt == ".docx")
                {
                    // Copy DOCX directly
                    File.Copy(inputPath, outputPath, true);
                    return true;
                }
                else if (IsMarkdownExtension(inputExt))
                {
                    return ConvertMarkdownToDocx(inputPath, outputPath);
                }
                else if (inputExt == ".html" || inputExt == ".htm" || inputExt == ".xhtml" || inputExt == ".mhtml")
                {
                    // All four HTML-family extensions, .mhtml included, take the same HTML route.
                    return ConvertHtmlToDocx(inputPath, outputPath, conversionOptions);
                }
                else if (inputExt == ".txt" || PlainTextExtensions.Contains(inputExt))
                {
                    // Plain .txt and the extensions in PlainTextExtensions both go to
                    // ConvertPlainTextToDocx.
                    return ConvertPlainTextToDocx(inputPath, outputPath);
                }
                else if (inputExt == ".rtf")
                {
                    return ConvertRtfToDocxViaLibreOffice(inputPath, outputPath, conversionOptions);
                }
                else if (inputExt == ".pdf")
                {
                    // Use enhanced PDF conversion with full feature support
                    return ConvertPdfToDocx(inputPath, outputPath, tempFolder, quality, layoutOption,
                                          fonts, preserveHyperlinks, optimizeImages, useOCR, ocrLanguage, conversionOptions);
                }
                else if (inputExt == ".odt")
                {
                    // ODT receives the layout and image options but no OCR settings and no
                    // ConversionOptions.
                    return ConvertOdtToDocx(inputPath, outputPath, tempFolder, quality, layoutOption,
                                          fonts, preserveHyperlinks, optimizeImages);
                }
                else if (inputExt == ".doc")
                {
                    return ConvertDocToDocxViaLibreOffice(inputPath, outputPath);
                }
                else if (IsImageExtension(inputExt) && useOCR)
                {
                    // OCR extraction from image
                    var extractTask = Selmelia.Utilities.TesseractUtility.ExtractTextAsync(inputPath, Path.Combine(tempFolder ?? Path.GetTempPath(), "ocr_output"), ocrLanguage ?? "eng");
                    // Image input reaches OCR only when useOCR is set; otherwise it falls through
                    // to the generic extraction below. OCR output goes to an ocr_output folder
                    // under tempFolder, or under the system temp folder when tempFolder is null.
                    // The task is waited on synchronously, so a faulted task surfaces as an
                    // AggregateException.
                    extractTask.Wait();
                    var (success, resultPath, extractedText) = extractTask.Result;

                    // A successful OCR run that found no text still gives false.
                    if (success && !string.IsNullOrWhiteSpace(extractedText))
                    {
                        return CreateDocxFromText(outputPath, extractedText);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // Try to extract text for unknown formats; fail when there is no text.
                    var extractedText = TryExtractPlainText(inputPath, inputExt, tempFolder, quality,
                        layoutOption, fonts, preserveHyperlinks, optimizeImages);

                    // Any extension not matched above becomes a DOCX built from extracted text,
                    // and the result is false when no text comes back.
                    if (!string.IsNullOrEmpty(extractedText))
                    {
                        return CreateDocxFromText(outputPath, extractedText);
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                // Exceptions from the converters propagate unchanged, so callers must treat both a
                // false result and a thrown error as failure.
                throw;
            }
        }

        /// <summary>
        /// Convert Markdown to DOCX
        /// </summary>
        private static bool ConvertMarkdownToDocx(string inputPath, string outputPath)
        {
            try
            {
                // The Markdown is read as UTF-8 and rendered to HTML with MarkdownPipeline. That
                // HTML is then built into a DOCX by the same routine the HTML fallback uses, and
                // any error yields false.
                var md = File.ReadAllText(inputPath, Encoding.UTF8);
                var html = Markdown.ToHtml(md, MarkdownPipeline);
                return CreateDocxFromHtml(outputPath, html);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Convert HTML to DOCX
        /// </summary>
        private static bool ConvertHtmlToDocx(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // LibreOffice's result is accepted only if it reports success and leaves a non-empty
            // output file. An exception from it is swallowed so the fallback below still runs.
            try
            {
                // Primary path: LibreOffice handles table / formatting / encoding faithfully.
                // Inline CreateDocxFromHtml below is only a best-effort backstop when LibreOffice
                // is absent or fails.
                if (ConvertHtmlToDocxViaLibreOffice(inputPath, outputPath, conversionOptions) &&
                    File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                    return true;
            }
            catch (Exception)
            {
            }

            try
            {
                // The fallback reads the HTML as UTF-8 and builds the DOCX in process; an error
                // here returns false.
                var html = File.ReadAllText(inputPath, Encoding.UTF8);
                return CreateDocxFromHtml(outputPath, html);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Convert plain text to DOCX
        /// </summary>
        private static bool ConvertPlainTextToDocx(string inputPath, string outputPath)
        {
            // Plain text goes straight to LibreOffice with no conversion options, and this method
            // has no in-process fallback.
            return ConvertTxtToDocxViaLibreOffice(inputPath, outputPath, null);
        }

        /// <summary>
        /// Convert RTF to DOCX
        /// </summary>
        private static bool ConvertRtfToDocx(string inputPath, string outputPath)
        {
            try
            {
                // Reads the RTF, strips it to text with ExtractTextFromRtf and writes that text as
                // a DOCX, so formatting is not carried over; errors return false.
                string rtfContent = File.ReadAllText(inputPath);
                var text = ExtractTextFromRtf(rtfContent);
                return CreateDocxFromText(outputPath, text);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Enhanced RTF text extraction
        /// </summary>
        private static string ExtractTextFromRtf(string rtf)
        {
            // Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(rtf)) return string.Empty;

            var text = new StringBuilder();
            // While inIgnorableGroup is set, text is not copied out. ignorableDepth counts the
            // braces open inside the group being skipped; when it returns to 0, that group has
            // closed and output resumes.
            bool inIgnorableGroup = false;
            int braceDepth = 0;
            int ignorableDepth = 0;

            for (int i = 0; i < rtf.Length; i++)
            {
                char currentChar = rtf[i];

                if (currentChar == '{')
                {
                    braceDepth++;
                    // Braces opened inside a skipped group raise ignorableDepth, so their closing
                    // braces are matched before skipping ends.
                    if (inIgnorableGroup) ignorableDepth++;
                    continue;
                }
                else if (currentChar == '}')
                {
                    braceDepth--;
                    // For {\fonttbl{\f0 x;}}: \fonttbl sets depth 1, the inner { makes 2, its }
                    // makes 1, and the outer } makes 0, ending the skip.
                    if (inIgnorableGroup && ignorableDepth > 0)
                    {
                        ignorableDepth--;
                        if (ignorableDepth == 0) inIgnorableGroup = false;
                    }
                    continue;
                }
                else if (currentChar == '\\' && i + 1 < rtf.Length)
                {
                    // RTF command
                    char nextChar = rtf[i + 1];
                    // \\, \{ and \} stand for the literal character and are copied unless a group
                    // is being skipped.
                    if (nextChar == '\\' || nextChar == '{' || nextChar == '}')
                    {
                        // Escaped literal character
                        if (!inIgnorableGroup) text.Append(nextChar);
                        i++;
                        continue;
                    }
                    // \'hh gives one char whose code is the two hex digits, so \'e9 gives code
                    // 0xE9. The code is used directly as a UTF-16 unit, with no code page mapping.
                    if (nextChar == '\'' && i + 3 < rtf.Length && Uri.IsHexDigit(rtf[i + 2]) && Uri.IsHexDigit(rtf[i + 3]))
                    {
                        // Hex-escaped character
                        if (!inIgnorableGroup) text.Append((char)Convert.ToInt32(rtf.Substring(i + 2, 2), 16));
                        // Moves onto the second hex digit; the loop's i++ then steps past it.
                        i += 3;
                        continue;
                    }
                    // \* marks the enclosing group as optional. ignorableDepth 1 stands for the
                    // brace already opened, so the whole group up to its closing brace is skipped.
                    if (nextChar == '*')
                    {
                        // Optional destination group is skipped entirely
                        if (!inIgnorableGroup)
                        {
                            inIgnorableGroup = true;
                            ignorableDepth = 1;
                        }
                        i++;
                        continue;
                    }
                    // A control word is the run of letters after the backslash. After a non-letter
                    // such as ~, the command is empty and that character is read as ordinary text
                    // on the next pass.
                    int commandStart = i + 1;
                    while (i + 1 < rtf.Length && char.IsLetter(rtf[i + 1]))
                    {
                        i++;
                    }
                    // The length i - commandStart + 1 covers exactly the letters consumed: for
                    // \par, i ends on r and the command is par.
                    string command = rtf.Substring(commandStart, i - commandStart + 1);

                    // Skip parameters
                    while (i + 1 < rtf.Length && (char.IsDigit(rtf[i + 1]) || rtf[i + 1] == '-'))
                    {
                        i++;
                    }

                    // Skip space delimiter if present
                    if (i + 1 < rtf.Length && rtf[i + 1] == ' ')
                    {
                        i++;
                    }

                    // Handle special commands
                    switch (command)
                    {
                        // \par and \line become newlines, and \tab a tab character.
                        case "par":
                        case "line":
                            text.AppendLine();
                            break;
                        case "tab":
                            text.Append('\t');
                            break;
                        // These keywords open groups whose contents are not document text, so
                        // everything up to the group's closing brace is skipped.
                        case "pict":
                        case "info":
                        case "fonttbl":
                        case "colortbl":
                        case "stylesheet":
                            inIgnorableGroup = true;
                            ignorableDepth = 1;
                            break;
                    }
                    continue;
                }

                // Add text if not in ignorable group
                if (!inIgnorableGroup && currentChar != '\r' && currentChar != '\n')
                {
                    text.Append(currentChar);
                }
            }

            // Leading and trailing whitespace, including newlines from a leading \par, is trimmed.
            // For example, {\rtf1 Hello\par World} gives Hello, a newline, World.
            return text.ToString().Trim();
        }
    }
}
