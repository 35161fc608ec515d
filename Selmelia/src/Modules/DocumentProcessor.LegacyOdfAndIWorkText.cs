/*
 * Pulls plain text out of legacy binary documents, legacy Excel workbooks, OpenDocument packages
 * and iWork packages. Binary files are scanned twice, once as UTF-16LE and once as 8-bit bytes;
 * the readable runs from both passes are merged in file order and filtered for noise. OpenDocument
 * content.xml is walked recursively into lines, bullets and tab-separated rows. iWork packages try
 * the XML index, then the preview PDF, then the .iwa streams, and the .iwa streams reuse the same
 * binary run scanner. Spreadsheet and slide output uses the "=== Sheet: name ===" and "=== Slide n
 * ===" marker lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ExcelDataReader;

namespace Selmelia.Modules
{
    // Text extraction for inputs without a structured reader elsewhere: legacy binary documents,
    // legacy Excel workbooks, OpenDocument packages and iWork packages.
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Runs shorter than this are dropped, both before and after trimming. For example, "abc"
        /// never becomes a line.
        /// </summary>
        private const int MinBinaryTextRun = 4;

        // Stream and storage names of OLE compound files, which show up as text runs.
        private static readonly HashSet<string> OleStructureNames = new(StringComparer.Ordinal)
        {
            "Root Entry", "WordDocument", "0Table", "1Table", "Data", "ObjectPool", "CompObj", "SummaryInformation",
            "DocumentSummaryInformation", "PowerPoint Document", "Current User", "Pictures", "Workbook", "Book"
        };

        /// <summary>
        /// Best-effort text of a binary document (.doc, .ppt, .xls, .wps and other containers):
        /// the runs of readable UTF-16LE and 8-bit characters, in file order, one run per line.
        /// Returns an empty string for a missing or unreadable file.
        /// </summary>
        private static string ExtractBinaryDocumentText(string path)
        {
            // Both a missing file and any read or scan exception yield an empty string rather than
            // an error.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return string.Empty;

            try
            {
                // The whole file is read into memory before the two passes run.
                return ExtractPrintableRuns(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string ExtractPrintableRuns(byte[] data)
        {
            // Runs from both passes go into one list together with their byte offsets, so they can
            // be merged in file order later.
            var runs = new List<(int Offset, string Text)>();
            var run = new StringBuilder();

            // Word, PowerPoint and Excel 97-2003 keep most text as UTF-16LE.
            int runStart = 0;
            // Only pairs that start at even offsets are decoded, and a trailing odd byte is
            // ignored.
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                // Little-endian: the low byte comes first. For example, bytes 0x48 0x00 give 'H'.
                char c = (char)(data[i] | (data[i + 1] << 8));
                if (IsReadableUtf16Char(c))
                {
                    if (run.Length == 0) runStart = i;
                    run.Append(c);
                }
                else
                {
                    AddTextRun(runs, run, runStart);
                }
            }
            // The shared builder must be flushed before the second pass. Otherwise leftover UTF-16
            // characters would become the start of the first 8-bit run.
            AddTextRun(runs, run, runStart);

            // 8-bit text (Windows-1252 style), as in compressed Word text and plain string tables.
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                // Tab, printable ASCII and bytes 160 to 255 are kept. The cast maps each byte
                // straight to the character with the same code. UTF-16 ASCII text such as "H\0e\0"
                // breaks into one-character runs here, so it is not picked up twice.
                if (b == 9 || (b >= 32 && b <= 126) || b >= 160)
                {
                    if (run.Length == 0) runStart = i;
                    run.Append((char)b);
                }
                else
                {
                    AddTextRun(runs, run, runStart);
                }
            }
            AddTextRun(runs, run, runStart);

            var lines = new List<string>();
            // Sorting by offset interleaves the runs of both passes in the order they occur in the
            // file.
            foreach (var (_, text) in runs.OrderBy(r => r.Offset))
            {
                // The same string is often stored twice in a row (text and its cached copy).
                if (lines.Count == 0 || lines[lines.Count - 1] != text)
                {
                    lines.Add(text);
                }
            }

            return string.Join(Environment.NewLine, lines);
        }

        private static bool IsReadableUtf16Char(char c)
        {
            // Tab is the only control character accepted.
            if (c == '\t') return true;
            if (c < 0x0100) return (c >= 32 && c <= 126) || c >= 160;
            // Latin extended, Greek, Cyrillic, Hebrew and Arabic letters, typographic punctuation
            // and the euro sign. Two ASCII bytes read as one UTF-16 unit land outside these ranges.
            if (c <= 0x06FF) return char.IsLetterOrDigit(c);
            // For example, the ASCII bytes "ab" read as one unit give 0x6261. That value is above
            // 0x06FF and outside both punctuation ranges, so it is rejected.
            return (c >= 0x2010 && c <= 0x2027) || (c >= 0x2030 && c <= 0x205E) || c == 0x20AC;
        }

        private static void AddTextRun(List<(int Offset, string Text)> runs, StringBuilder run, int offset)
        {
            // Length is checked on the raw run first, then again after Trim, because trimming can
            // shorten it.
            if (run.Length >= MinBinaryTextRun)
            {
                string text = run.ToString().Trim();
                // For example, "a#$%&" has length 5 but only 1 readable character, fewer than 3,
                // so it is dropped. OLE stream names are dropped as well, even though they read as
                // text.
                int readable = text.Count(ch => char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch));
                // Runs made mostly of symbols are binary noise rather than text.
                if (text.Length >= MinBinaryTextRun && text.Any(char.IsLetter) &&
                    readable >= text.Length * 0.6 && !OleStructureNames.Contains(text))
                {
                    runs.Add((offset, text));
                }
            }

            // The builder is cleared whether or not the run was kept, so the next run starts
            // empty.
            run.Clear();
        }

        /// <summary>
        /// Reads .xls, .xlsm and .xlsb workbooks with ExcelDataReader, in the same layout as
        /// ExtractXlsxTextEnhanced: a "=== Sheet: name ===" line, then tab-separated rows.
        /// Throws when the workbook cannot be read.
        /// </summary>
        private static string ExtractLegacyExcelText(string inputPath)
        {
            // ExcelDataReader needs the code-page encodings to read legacy workbooks on .NET Core.
            // The registration is repeated on every call.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            var output = new StringBuilder();

            // FileShare.ReadWrite lets the file open while another program has it open for
            // writing.
            using var stream = File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelReaderFactory.CreateReader(stream);

            // The reader starts on the first sheet, so the body runs before NextResult moves to
            // the next one.
            do
            {
                output.AppendLine($"=== Sheet: {reader.Name} ===");
                output.AppendLine();

                bool anyRow = false;
                while (reader.Read())
                {
                    var rowValues = new List<string>();
                    for (int col = 0; col < reader.FieldCount; col++)
                    {
                        // Values are formatted in the machine's current culture. A null cell
                        // becomes an empty string.
                        rowValues.Add(Convert.ToString(reader.GetValue(col), CultureInfo.CurrentCulture) ?? string.Empty);
                    }

                    // Blank rows are skipped. A sheet without data still gets its header, but not
                    // the two trailing blank lines.
                    if (rowValues.Any(v => !string.IsNullOrWhiteSpace(v)))
                    {
                        output.AppendLine(string.Join("\t", rowValues));
                        anyRow = true;
                    }
                }

                if (anyRow)
                {
                    output.AppendLine();
                    output.AppendLine();
                }
            }
            while (reader.NextResult());

            return output.ToString();
        }

        #region OpenDocument text

        private static readonly XNamespace OdfOfficeNs = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        private static readonly XNamespace OdfTextNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        private static readonly XNamespace OdfTableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        private static readonly XNamespace OdfDrawNs = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";

        /// <summary>
        /// Text of any OpenDocument package (.odt, .ods, .odp, .odg, .odf) from its content.xml.
        /// Throws when content.xml is missing.
        /// </summary>
        private static string ExtractOdtText(ZipArchive archive, string inputExt)
        {
            // A null archive takes the same path as a missing entry and ends in the exception
            // below.
            var contentEntry = archive?.GetEntry("content.xml");
            if (contentEntry == null)
            {
                // The format name in the message comes from the extension, so ".ods" becomes
                // "ODS".
                throw new InvalidDataException($"Invalid {inputExt?.TrimStart('.').ToUpperInvariant()} format: missing content.xml.");
            }

            using var stream = contentEntry.Open();
            using var reader = new StreamReader(stream);
            return ExtractOdtTextWithStructure(reader.ReadToEnd());
        }

        /// <summary>
        /// Headings and paragraphs become lines (headings set off by blank lines), list items get
        /// a bullet indented by nesting, table rows become tab-separated lines, spreadsheet sheets
        /// and presentation pages get a "=== Sheet: name ===" / "=== Slide n ===" line. Content
        /// without paragraphs (formulas) gives its plain text.
        /// </summary>
        private static string ExtractOdtTextWithStructure(string contentXml)
        {
            var doc = XDocument.Parse(contentXml);
            // When there is no office:body element, the whole root is walked instead.
            var body = doc.Root?.Element(OdfOfficeNs + "body") ?? doc.Root;
            if (body == null) return string.Empty;

            var sb = new StringBuilder();
            int slideNumber = 0;
            // slideNumber is passed by reference so that numbering continues across nested calls.
            AppendOdfBlocks(body, sb, 0, ref slideNumber);

            string text = sb.ToString().Trim();
            if (text.Length == 0)
            {
                // Fallback: every non-blank text node, trimmed and joined with single spaces.
                text = string.Join(" ", body.DescendantNodes().OfType<XText>().Select(t => t.Value.Trim()).Where(t => t.Length > 0));
            }

            return text;
        }

        private static void AppendOdfBlocks(XElement parent, StringBuilder sb, int listDepth, ref int slideNumber)
        {
            foreach (var element in parent.Elements())
            {
                if (element.Name == OdfTextNs + "h")
                {
                    // Blank lines before and after set headings apart from the surrounding
                    // paragraphs.
                    sb.AppendLine();
                    sb.AppendLine(GetOdfInlineText(element).Trim());
                    sb.AppendLine();
                }
                else if (element.Name == OdfTextNs + "p")
                {
                    string line = GetOdfInlineText(element);
                    // At depth 1 an item is "• text", and at depth 2 it is indented by two spaces.
                    // Paragraphs outside lists keep their own whitespace.
                    sb.AppendLine(listDepth > 0 ? new string(' ', (listDepth - 1) * 2) + "• " + line.Trim() : line);
                }
                else if (element.Name == OdfTextNs + "list")
                {
                    // List items have no branch of their own. They reach the catch-all recursion
                    // with the depth already raised.
                    AppendOdfBlocks(element, sb, listDepth + 1, ref slideNumber);
                }
                else if (element.Name == OdfTableNs + "table")
                {
                    // Only tables inside a spreadsheet get a sheet header. Tables in text
                    // documents print only their rows.
                    if (element.Ancestors(OdfOfficeNs + "spreadsheet").Any())
                    {
                        sb.AppendLine($"=== Sheet: {(string)element.Attribute(OdfTableNs + "name")} ===");
                        sb.AppendLine();
                    }

                    // Descendants also reaches rows held in row groups or header-row elements.
                    foreach (var row in element.Descendants(OdfTableNs + "table-row"))
                    {
                        string rowText = GetOdfRowText(row);
                        if (!string.IsNullOrWhiteSpace(rowText))
                        {
                            sb.AppendLine(rowText);
                        }
                    }

                    sb.AppendLine();
                }
                else if (element.Name == OdfDrawNs + "page")
                {
                    // Each draw:page counts as one slide, with its contents walked in between the
                    // marker and a blank line.
                    slideNumber++;
                    sb.AppendLine($"=== Slide {slideNumber} ===");
                    AppendOdfBlocks(element, sb, listDepth, ref slideNumber);
                    sb.AppendLine();
                }
                else if (element.Name != OdfTextNs + "sequence-decls" && element.Name != OdfOfficeNs + "forms")
                {
                    // Everything else (list items, sections, frames and so on) is walked for
                    // nested blocks. Sequence declarations and forms are skipped.
                    AppendOdfBlocks(element, sb, listDepth, ref slideNumber);
                }
            }
        }

        private static string GetOdfRowText(XElement row)
        {
            var cells = new List<string>();
            foreach (var cell in row.Elements())
            {
                // Only real and covered cells count, so row children of other kinds add no
                // columns.
                if (cell.Name != OdfTableNs + "table-cell" && cell.Name != OdfTableNs + "covered-table-cell") continue;

                string cellText = string.Join(" ", cell.Elements(OdfTextNs + "p").Select(GetOdfInlineText)).Trim();
                // For example, an empty cell repeated 16384 times adds one column, while "x"
                // repeated 3 times adds three. Repeats are capped at 256.
                int repeat = (int?)cell.Attribute(OdfTableNs + "number-columns-repeated") ?? 1;
                // Sheets pad every row with one huge run of empty cells; only filled cells repeat.
                repeat = cellText.Length == 0 ? 1 : Math.Min(repeat, 256);
                for (int i = 0; i < repeat; i++) cells.Add(cellText);
            }

            while (cells.Count > 0 && cells[cells.Count - 1].Length == 0) cells.RemoveAt(cells.Count - 1);
            // Trailing empty cells were trimmed just above, so the padding does not add tab
            // characters at the end of the line.
            return string.Join("\t", cells);
        }

        private static string GetOdfInlineText(XElement element)
        {
            var sb = new StringBuilder();
            foreach (var node in element.Nodes())
            {
                if (node is XText textNode)
                {
                    sb.Append(textNode.Value);
                }
                else if (node is XElement child)
                {
                    // A text:s element stands for c spaces, or one space when c is missing. Notes
                    // are skipped, and spans and other inline elements are read recursively.
                    if (child.Name == OdfTextNs + "s") sb.Append(' ', (int?)child.Attribute(OdfTextNs + "c") ?? 1);
                    else if (child.Name == OdfTextNs + "tab") sb.Append('\t');
                    else if (child.Name == OdfTextNs + "line-break") sb.Append('\n');
                    else if (child.Name == OdfTextNs + "note") continue;
                    else sb.Append(GetOdfInlineText(child));
                }
            }

            return sb.ToString();
        }

        #endregion

        #region iWork text

        /// <summary>
        /// Pages and Numbers keep their content in index.xml, and Keynote keeps it in index.apxl.
        /// Only Numbers is read as tables first.
        /// </summary>
        private static string ExtractPagesText(ZipArchive archive) => ExtractIWorkText(archive, "index.xml", spreadsheet: false, slides: false);

        private static string ExtractNumbersText(ZipArchive archive) => ExtractIWorkText(archive, "index.xml", spreadsheet: true, slides: false);

        private static string ExtractKeyText(ZipArchive archive) => ExtractIWorkText(archive, "index.apxl", spreadsheet: false, slides: true);

        /// <summary>
        /// iWork '09 packages keep their content in index.xml / index.apxl (sometimes gzipped);
        /// newer ones keep it in .iwa streams beside a QuickLook preview PDF. The XML is read
        /// first, then the preview PDF's text, then the readable runs of the .iwa streams.
        /// Throws when none of them yields text, so callers take their binary fallback.
        /// </summary>
        private static string ExtractIWorkText(ZipArchive archive, string indexName, bool spreadsheet, bool slides)
        {
            // A null archive is rejected at once, unlike in ExtractOdtText.
            if (archive == null) throw new ArgumentNullException(nameof(archive));

            // Entries are matched by file name alone, so the first one found in any folder is
            // used, either plain or gzipped.
            var indexEntry = archive.Entries.FirstOrDefault(e =>
                e.Name.Equals(indexName, StringComparison.OrdinalIgnoreCase) ||
                e.Name.Equals(indexName + ".gz", StringComparison.OrdinalIgnoreCase));
            if (indexEntry != null)
            {
                XDocument doc;
                using (var entryStream = indexEntry.Open())
                using (var xmlStream = indexEntry.Name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                    ? new GZipStream(entryStream, CompressionMode.Decompress)
                    : entryStream)
                {
                    // XML that fails to parse throws from here, before any fallback is tried.
                    doc = XDocument.Load(xmlStream);
                }

                // For Numbers, table text comes first, and paragraphs are used only when the
                // tables yield nothing.
                string text = spreadsheet ? GetIWorkTableText(doc) : string.Empty;
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = GetIWorkParagraphText(doc, slides);
                }

                if (!string.IsNullOrWhiteSpace(text)) return text;
            }

            var previewEntry = archive.Entries.FirstOrDefault(e =>
                e.FullName.Equals("QuickLook/Preview.pdf", StringComparison.OrdinalIgnoreCase) ||
                e.FullName.Equals("preview.pdf", StringComparison.OrdinalIgnoreCase));
            if (previewEntry != null)
            {
                using var previewStream = previewEntry.Open();
                using var buffer = new MemoryStream();
                // The entry is copied into memory because PdfPig is opened here from a byte array.
                previewStream.CopyTo(buffer);

                var sb = new StringBuilder();
                using (var pdf = UglyToad.PdfPig.PdfDocument.Open(buffer.ToArray()))
                {
                    foreach (var page in pdf.GetPages())
                    {
                        // For Keynote, slide markers use the PDF page numbers.
                        if (slides) sb.AppendLine($"=== Slide {page.Number} ===");
                        sb.AppendLine(PdfEnhancedHelper.ExtractWithReadingOrder(page));
                        sb.AppendLine();
                    }
                }

                if (!string.IsNullOrWhiteSpace(sb.ToString())) return sb.ToString();
            }

            var iwaText = new StringBuilder();
            // Each .iwa stream goes through the same run scanner as binary documents, in archive
            // order, and blank results are skipped.
            foreach (var entry in archive.Entries.Where(e => e.Name.EndsWith(".iwa", StringComparison.OrdinalIgnoreCase)))
            {
                using var entryStream = entry.Open();
                using var buffer = new MemoryStream();
                entryStream.CopyTo(buffer);
                string runs = ExtractPrintableRuns(buffer.ToArray());
                if (!string.IsNullOrWhiteSpace(runs)) iwaText.AppendLine(runs);
            }

            if (!string.IsNullOrWhiteSpace(iwaText.ToString())) return iwaText.ToString();

            // The exception marks the point where all three sources gave no text.
            throw new InvalidDataException("No readable text was found in the iWork package.");
        }

        private static string GetIWorkParagraphText(XDocument doc, bool slides)
        {
            var sb = new StringBuilder();
            XElement? currentSlide = null;
            int slideNumber = 0;

            // Elements are matched by local name, so any namespace prefix is accepted.
            foreach (var paragraph in doc.Descendants().Where(e => e.Name.LocalName == "p"))
            {
                // Nested paragraphs are read with their outer one; theme and master slides hold
                // only placeholder text.
                if (paragraph.Ancestors().Any(a => a.Name.LocalName == "p" || a.Name.LocalName == "theme" ||
                                                   a.Name.LocalName == "master-slide" || a.Name.LocalName == "stylesheet"))
                {
                    continue;
                }

                if (slides)
                {
                    // A marker is written each time the enclosing slide changes, with a blank line
                    // before it unless it comes first. Paragraphs outside any slide get no marker.
                    var slide = paragraph.Ancestors().FirstOrDefault(a => a.Name.LocalName == "slide");
                    if (slide != null && slide != currentSlide)
                    {
                        currentSlide = slide;
                        slideNumber++;
                        if (sb.Length > 0) sb.AppendLine();
                        sb.AppendLine($"=== Slide {slideNumber} ===");
                    }
                }

                sb.AppendLine(GetIWorkInlineText(paragraph));
            }

            return sb.ToString();
        }

        private static string GetIWorkInlineText(XElement element)
        {
            var sb = new StringBuilder();
            foreach (var node in element.Nodes())
            {
                if (node is XText textNode)
                {
                    sb.Append(textNode.Value);
                }
                else if (node is XElement child)
                {
                    switch (child.Name.LocalName)
                    {
                        case "tab": sb.Append('\t'); break;
                        // Both element names are treated as line breaks. Unknown elements
                        // contribute their inner text.
                        case "br":
                        case "lnbr": sb.Append('\n'); break;
                        default: sb.Append(GetIWorkInlineText(child)); break;
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Numbers '09 tables: each tabular-model holds a grid with its column count and a
        /// datasource listing the cells row by row (t text, n number, d date, b boolean, du
        /// duration, e/g empty).
        /// </summary>
        private static string GetIWorkTableText(XDocument doc)
        {
            var sb = new StringBuilder();

            foreach (var model in doc.Descendants().Where(e => e.Name.LocalName == "tabular-model"))
            {
                var grid = model.Descendants().FirstOrDefault(e => e.Name.LocalName == "grid");
                var datasource = grid?.Descendants().FirstOrDefault(e => e.Name.LocalName == "datasource");
                if (datasource == null) continue;

                // A missing, unparsable or zero numcols value is read as a single column.
                int columns = int.TryParse(GetLocalAttribute(grid, "numcols"), out var n) && n > 0 ? n : 1;
                string name = GetLocalAttribute(model, "name");
                sb.AppendLine($"=== Sheet: {(string.IsNullOrEmpty(name) ? "Table" : name)} ===");
                sb.AppendLine();

                var row = new List<string>();
                foreach (var cell in datasource.Elements())
                {
                    string value = cell.Name.LocalName switch
                    {
                        "t" => GetLocalAttribute(cell.Descendants().FirstOrDefault(e => e.Name.LocalName == "ct"), "s")
                               ?? GetIWorkInlineText(cell),
                        "n" or "b" or "du" => GetLocalAttribute(cell, "v"),
                        "d" => GetLocalAttribute(cell, "cell-date"),
                        _ => string.Empty
                    } ?? string.Empty;

                    // A g cell fills ct columns. For example, with numcols 3 and the cells t "A",
                    // g ct=2, n v=5, the row "A\t\t" is written and 5 starts the next row.
                    int span = cell.Name.LocalName == "g" && int.TryParse(GetLocalAttribute(cell, "ct"), out var gap) && gap > 0 ? gap : 1;
                    for (int i = 0; i < span; i++)
                    {
                        row.Add(i == 0 ? value : string.Empty);
                        // A row is flushed as soon as it reaches the column count, and rows of
                        // empty values are not written.
                        if (row.Count == columns)
                        {
                            if (row.Any(v => !string.IsNullOrWhiteSpace(v))) sb.AppendLine(string.Join("\t", row));
                            row.Clear();
                        }
                    }
                }

                // A final row that is only partly filled is still written when it holds any value.
                if (row.Any(v => !string.IsNullOrWhiteSpace(v))) sb.AppendLine(string.Join("\t", row));
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private static string? GetLocalAttribute(XElement? element, string localName)
        {
            // Attributes are matched by local name whatever their namespace. A null element or a
            // missing attribute gives null.
            return element?.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value;
        }

        #endregion
    }
}
