/*
 * Turns plain text or HTML into RTF files, and turns input documents into tabular
 * StructuredDataSet output. Text and HTML are first reduced to a list of RtfParagraph objects,
 * each holding formatted RtfTextSegment runs. WriteRtfDocument then serialises that list into one
 * RTF string, passing every piece of document text through EscapeRtf. HandleStructuredDataOutput
 * checks the paths and tries a direct HL-7 conversion when the input is .hl7; otherwise it asks
 * LoadStructuredDataFromInput to pick a reader by extension before WriteStructuredDataOutput
 * writes the result. Delimited files are streamed row by row as case-insensitive dictionaries
 * keyed by column name, so rows in one table need not share the same columns.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Xml.Linq;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Net.Http;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System.Globalization;
using ExcelDataReader;
using System.Data;
using System.Collections;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfiumViewer;
using System.Drawing.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Selmelia.Modules
{
    /// <summary>
    /// Document processing utilities using open‑source libraries.
    /// </summary>
    public static partial class DocumentProcessor
    {
        #region Private Methods

        /// <summary>
        /// Groups consecutive non-blank lines into one paragraph, joined with single spaces, and
        /// turns each blank or whitespace-only line into an empty paragraph that shows as vertical
        /// space. For the lines a, b, blank, c the result is "a b", an empty paragraph, then "c";
        /// two blank lines in a row give two empty paragraphs.
        /// </summary>
        private static bool CreateRtfFromText(string outputPath, string text, string title)
        {
            var paragraphs = new System.Collections.Generic.List<RtfParagraph>();
            // CRLF is listed first, so a Windows line break is split as one break and does not
            // produce an extra blank line.
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var currentParagraph = new System.Text.StringBuilder();

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    // A blank line first closes any paragraph in progress, so its text is not
                    // merged with the lines that follow.
                    if (currentParagraph.Length > 0)
                    {
                        var para = new RtfParagraph();
                        para.Segments.Add(new RtfTextSegment { Text = currentParagraph.ToString() });
                        paragraphs.Add(para);
                        currentParagraph.Clear();
                    }
                    paragraphs.Add(new RtfParagraph());
                }
                else
                {
                    // Line breaks inside a paragraph are treated as soft wraps and become a single
                    // space.
                    if (currentParagraph.Length > 0)
                    {
                        currentParagraph.Append(" ");
                    }
                    currentParagraph.Append(line);
                }
            }

            // Text after the last blank line has not been flushed by the loop yet.
            if (currentParagraph.Length > 0)
            {
                var para = new RtfParagraph();
                para.Segments.Add(new RtfTextSegment { Text = currentParagraph.ToString() });
                paragraphs.Add(para);
            }

            // The writer catches its own exceptions, so this method reports failure as false
            // rather than throwing.
            return WriteRtfDocument(outputPath, paragraphs, title);
        }

        /// <summary>
        /// Parses the HTML with HtmlAgilityPack and walks it into paragraphs. If parsing or walking
        /// throws, it falls back to stripping the tags and writing the result through the
        /// plain-text path.
        /// </summary>
        private static bool CreateRtfFromHtml(string outputPath, string html, string title)
        {
            var paragraphs = new System.Collections.Generic.List<RtfParagraph>();

            try
            {
                var htmlDoc = new HtmlAgilityPack.HtmlDocument();
                htmlDoc.LoadHtml(html);

                // The XPath //body finds a body element at any depth; a fragment without one is
                // walked from the document root.
                var bodyNode = htmlDoc.DocumentNode.SelectSingleNode("//body") ?? htmlDoc.DocumentNode;
                ProcessHtmlNodeForRtf(bodyNode, paragraphs);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"HTML to RTF parsing error: {ex.Message}");
                // This fallback replaces tags with a space rather than nothing so that
                // neighbouring words stay apart. Entities are decoded only after the tags are
                // stripped, so an encoded "&lt;b&gt;" survives as literal text and is not removed
                // as a tag.
                var plainText = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ");
                plainText = System.Net.WebUtility.HtmlDecode(plainText);
                return CreateRtfFromText(outputPath, plainText, title);
            }

            // An empty paragraph list still produces a valid, empty RTF document.
            return WriteRtfDocument(outputPath, paragraphs, title);
        }

        /// <summary>
        /// Handles block-level structure. Each recognised block element becomes one or more
        /// paragraphs, and any other element is descended into, so blocks wrapped in containers are
        /// still found; inline formatting inside a block is left to ExtractTextFromHtmlNode.
        /// </summary>
        private static void ProcessHtmlNodeForRtf(HtmlAgilityPack.HtmlNode node, System.Collections.Generic.List<RtfParagraph> paragraphs)
        {
            foreach (var childNode in node.ChildNodes)
            {
                // HtmlAgilityPack names text nodes #text, which is matched below alongside the
                // lower-cased tag names.
                var tagName = childNode.Name.ToLowerInvariant();

                switch (tagName)
                {
                    case "h1":
                    case "h2":
                    case "h3":
                    case "h4":
                    case "h5":
                    case "h6":
                        // The level is the digit after the h, so h3 gives 3; the cases above
                        // guarantee it is 1 to 6.
                        var headingPara = new RtfParagraph { HeadingLevel = int.Parse(tagName.Substring(1)) };
                        ExtractTextFromHtmlNode(childNode, headingPara);
                        paragraphs.Add(headingPara);
                        break;

                    case "p":
                    case "div":
                        var para = new RtfParagraph();
                        ExtractTextFromHtmlNode(childNode, para);
                        // Whitespace-only paragraphs and divs are dropped. Because inline
                        // extraction recurses into every child, block elements nested in a div are
                        // merged into that div's single paragraph.
                        if (para.Segments.Any(s => !string.IsNullOrWhiteSpace(s.Text)))
                        {
                            paragraphs.Add(para);
                        }
                        break;

                    case "ul":
                    case "ol":
                        int index = 0;
                        // SelectNodes returns null when nothing matches, hence the empty fallback.
                        // The .//li path matches items at any depth, so one running counter
                        // numbers them all in document order. For example, an ol whose third li
                        // holds a two-item sub-list numbers its items 1 to 5, and the nested items
                        // use the outer list's marker.
                        foreach (var liNode in childNode.SelectNodes(".//li") ?? Enumerable.Empty<HtmlAgilityPack.HtmlNode>())
                        {
                            index++;
                            var listPara = new RtfParagraph { IsListItem = true };
                            // Ordered lists get a number and a period, unordered lists a hyphen;
                            // the marker is plain text at the start of the item, not an RTF list.
                            var bulletText = tagName == "ol" ? $"{index}. " : "- ";
                            listPara.Segments.Add(new RtfTextSegment { Text = bulletText });
                            // A nested list is left out of its parent item's text, because its items
                            // are emitted as items of their own.
                            ExtractTextFromHtmlNode(WithoutNestedLists(liNode), listPara);
                            paragraphs.Add(listPara);
                        }
                        break;

                    case "br":
                        // A line break at block level becomes an empty paragraph.
                        paragraphs.Add(new RtfParagraph());
                        break;

                    case "pre":
                    case "code":
                        var codePara = new RtfParagraph { IsPreformatted = true };
                        // Only the decoded inner text is kept, so inline markup inside code is
                        // dropped. Its newlines and tabs survive into EscapeRtf as line and tab
                        // commands.
                        codePara.Segments.Add(new RtfTextSegment { Text = System.Net.WebUtility.HtmlDecode(childNode.InnerText) });
                        paragraphs.Add(codePara);
                        break;

                    case "blockquote":
                        var quotePara = new RtfParagraph { IsBlockquote = true };
                        ExtractTextFromHtmlNode(childNode, quotePara);
                        paragraphs.Add(quotePara);
                        break;

                    case "table":
                        var tablePara = new RtfParagraph();
                        // A table is flattened to its text in one paragraph, with its cells
                        // separated only by whatever whitespace the markup has between them.
                        tablePara.Segments.Add(new RtfTextSegment { Text = System.Net.WebUtility.HtmlDecode(childNode.InnerText) });
                        paragraphs.Add(tablePara);
                        break;

                    // Script and style text is code rather than content, so it is left out.
                    case "script":
                    case "style":
                        break;

                    // Text sitting directly in a container, outside any block element, becomes its
                    // own paragraph unless it is whitespace only.
                    case "#text":
                        var looseText = System.Net.WebUtility.HtmlDecode(childNode.InnerText);
                        if (!string.IsNullOrWhiteSpace(looseText))
                        {
                            var textPara = new RtfParagraph();
                            textPara.Segments.Add(new RtfTextSegment { Text = looseText });
                            paragraphs.Add(textPara);
                        }
                        break;

                    default:
                        // Unrecognised elements, including inline ones met at block level, are
                        // descended into. Their loose text nodes each become a separate paragraph,
                        // so bold or italic text outside a block loses its formatting.
                        ProcessHtmlNodeForRtf(childNode, paragraphs);
                        break;
                }
            }
        }

        /// <summary>
        /// Collects the inline runs for one paragraph. Formatted elements take their whole decoded
        /// inner text as a single run, so nested styles such as italic inside bold keep only the
        /// outer style. A link keeps its text, underlined, but not its target.
        /// </summary>
        private static void ExtractTextFromHtmlNode(HtmlAgilityPack.HtmlNode node, RtfParagraph paragraph)
        {
            foreach (var childNode in node.ChildNodes)
            {
                var tagName = childNode.Name.ToLowerInvariant();

                switch (tagName)
                {
                    case "#text":
                        var text = System.Net.WebUtility.HtmlDecode(childNode.InnerText);
                        // This checks IsNullOrEmpty, not IsNullOrWhiteSpace, so a lone space
                        // between two bold words is kept as a run and the words stay apart.
                        if (!string.IsNullOrEmpty(text))
                        {
                            paragraph.Segments.Add(new RtfTextSegment { Text = text });
                        }
                        break;

                    case "strong":
                    case "b":
                        var boldSegment = new RtfTextSegment { Text = System.Net.WebUtility.HtmlDecode(childNode.InnerText), Bold = true };
                        paragraph.Segments.Add(boldSegment);
                        break;

                    case "em":
                    case "i":
                        var italicSegment = new RtfTextSegment { Text = System.Net.WebUtility.HtmlDecode(childNode.InnerText), Italic = true };
                        paragraph.Segments.Add(italicSegment);
                        break;

                    case "u":
                        var underlineSegment = new RtfTextSegment { Text = System.Net.WebUtility.HtmlDecode(childNode.InnerText), Underline = true };
                        paragraph.Segments.Add(underlineSegment);
                        break;

                    case "a":
                        var linkSegment = new RtfTextSegment { Text = System.Net.WebUtility.HtmlDecode(childNode.InnerText), Underline = true };
                        paragraph.Segments.Add(linkSegment);
                        break;

                    case "br":
                        // EscapeRtf turns this into an RTF line break inside the same paragraph.
                        paragraph.Segments.Add(new RtfTextSegment { Text = "\n" });
                        break;

                    default:
                        // Spans and other wrapper elements are transparent; their children add
                        // runs to the same paragraph.
                        ExtractTextFromHtmlNode(childNode, paragraph);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the whole document in memory and writes it in one call. Each paragraph opens with
        /// its own pard and font command, so nothing carries over from the previous paragraph. The
        /// result is true only if the file then exists and is non-empty; any exception is logged
        /// and reported as false.
        /// </summary>
        private static bool WriteRtfDocument(string outputPath, System.Collections.Generic.List<RtfParagraph> paragraphs, string title)
        {
            try
            {
                var rtf = new System.Text.StringBuilder();

                // Declares RTF 1 with Windows-1252 as the ANSI code page and font 0 as the
                // default. EscapeRtf writes every non-ASCII character as a Unicode escape, so the
                // output is plain ASCII and saving it as UTF-8 does not change its bytes.
                rtf.AppendLine(@"{\rtf1\ansi\ansicpg1252\deff0\nouicompat\deflang1033");

                // Font f1 is used below for preformatted text and f2 for all other text.
                rtf.AppendLine(@"{\fonttbl");
                rtf.AppendLine(@"{\f0\fswiss\fcharset0 Arial;}");
                rtf.AppendLine(@"{\f1\fmodern\fcharset0 Courier New;}");
                rtf.AppendLine(@"{\f2\fswiss\fcharset0 Calibri;}");
                rtf.AppendLine("}");

                rtf.AppendLine(@"{\colortbl ;\red0\green0\blue0;\red128\green128\blue128;\red0\green0\blue255;}");

                rtf.AppendLine(@"{\info");
                rtf.AppendLine($@"{{\title {EscapeRtf(title)}}}");
                rtf.AppendLine(@"{\author Selmelia}");
                rtf.AppendLine("}");

                // uc1 tells readers that each Unicode escape is followed by one fallback
                // character, which matches the single ? that EscapeRtf writes. Font sizes are in
                // half-points, so fs22 is 11 pt.
                rtf.AppendLine(@"\viewkind4\uc1\pard\f2\fs22");

                foreach (var para in paragraphs)
                {
                    if (para.HeadingLevel > 0)
                    {
                        // In half-points, h1 is 24 pt and h2 is 20 pt, down to 13 pt for level 6
                        // and any higher level.
                        var fontSize = para.HeadingLevel switch
                        {
                            1 => 48,
                            2 => 40,
                            3 => 36,
                            4 => 32,
                            5 => 28,
                            _ => 26
                        };
                        // Bold is turned on for the whole heading here and turned off after its
                        // segments, because pard resets paragraph formatting but not character
                        // formatting such as bold.
                        rtf.Append($@"\pard\f2\b\fs{fontSize} ");
                    }
                    else if (para.IsListItem)
                    {
                        // li720 indents the left edge by 720 twips, which is half an inch.
                        rtf.Append(@"\pard\li720\f2\fs22 ");
                    }
                    else if (para.IsBlockquote)
                    {
                        // Indents both sides by half an inch and sets italic for the whole quote;
                        // italic is cleared after the segments.
                        rtf.Append(@"\pard\li720\ri720\f2\fs22\i ");
                    }
                    else if (para.IsPreformatted)
                    {
                        // Switches to Courier New at 10 pt; the next paragraph switches back
                        // because every branch names its own font.
                        rtf.Append(@"\pard\f1\fs20 ");
                    }
                    else
                    {
                        rtf.Append(@"\pard\f2\fs22 ");
                    }

                    foreach (var segment in para.Segments)
                    {
                        // Each run turns its styles on before its text and off after it, in
                        // reverse order, so formatting never leaks into the next run. The trailing
                        // space after each control word only ends the word and is not printed.
                        if (segment.Bold) rtf.Append(@"\b ");
                        if (segment.Italic) rtf.Append(@"\i ");
                        if (segment.Underline) rtf.Append(@"\ul ");

                        rtf.Append(EscapeRtf(segment.Text));

                        if (segment.Underline) rtf.Append(@"\ul0 ");
                        if (segment.Italic) rtf.Append(@"\i0 ");
                        if (segment.Bold) rtf.Append(@"\b0 ");
                    }

                    if (para.HeadingLevel > 0)
                    {
                        rtf.Append(@"\b0 ");
                    }
                    else if (para.IsBlockquote)
                    {
                        rtf.Append(@"\i0 ");
                    }

                    // An empty RtfParagraph produces only its pard settings and par, which shows
                    // as a blank line.
                    rtf.AppendLine(@"\par");
                }

                rtf.AppendLine("}");

                // Written without a byte order mark, so the file starts directly with the opening
                // brace of the rtf1 header.
                File.WriteAllText(outputPath, rtf.ToString(), new UTF8Encoding(false));
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"RTF creation error: {ex.Message}");
                return false;
            }
        }

        private static string EscapeRtf(string text)
        {
            // Null and empty input both give an empty string.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var result = new System.Text.StringBuilder();
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\':
                        result.Append(@"\\");
                        break;
                    case '{':
                        result.Append(@"\{");
                        break;
                    case '}':
                        result.Append(@"\}");
                        break;
                    case '\n':
                        result.Append(@"\line ");
                        break;
                    case '\r':
                        break;
                    case '\t':
                        result.Append(@"\tab ");
                        break;
                    default:
                        if (c > 127)
                        {
                            result.Append($@"\u{(int)c}?");
                        }
                        else
                        {
                            result.Append(c);
                        }
                        break;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Entry point for conversions to a structured output format. The quality, layout, font,
        /// hyperlink and image options only reach the generic loader, which uses them when it has
        /// to fall back to plain-text extraction.
        /// </summary>
        private static bool HandleStructuredDataOutput(
            string inputPath,
            string inputExt,
            string outputPath,
            string outputExt,
            string tempFolder,
            string quality,
            ConversionOptions.LayoutPreservation layoutOption,
            string fonts,
            bool preserveHyperlinks,
            bool optimizeImages)
        {
            // A missing input file is raised as an exception to the caller rather than returned as
            // false.
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                throw new FileNotFoundException("Input file not found: " + inputPath);
            }

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("Output path cannot be null or empty");
            }

            // Ensure output directory exists
            try
            {
                // A failure to create the directory is only logged, and the conversion goes on.
                string? outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to create output directory: {ex.Message}");
            }

            // Special handling for HL-7: if requested as JSON or XML, first try to emit a direct,
            // structure-preserving representation. Only fall back to generic structured-data
            // extraction if direct parsing fails.
            if (string.Equals(inputExt, ".hl7", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string hl7Content = File.ReadAllText(inputPath);
                    // Both a successful parse and a non-null message are required. Any exception
                    // on this path, including one from the builders or writers, is logged below
                    // and control drops through to the generic loader.
                    if (!string.IsNullOrWhiteSpace(hl7Content) && TryParseHl7Message(hl7Content, out var parsedMessage) && parsedMessage != null)
                    {
                        // Direct HL-7 -> JSON
                        if (string.Equals(outputExt, ".json", StringComparison.OrdinalIgnoreCase))
                        {
                            var root = BuildHl7JsonDocument(parsedMessage);
                            if (root != null)
                            {
                                File.WriteAllText(outputPath, root.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
                                // Returns as soon as one direct form is written, without trying
                                // the generic route.
                                return File.Exists(outputPath);
                            }
                        }

                        // Direct HL-7 -> XML
                        if (string.Equals(outputExt, ".xml", StringComparison.OrdinalIgnoreCase))
                        {
                            var xml = BuildHl7XmlDocument(parsedMessage);
                            if (xml != null)
                            {
                                xml.Save(outputPath);
                                return File.Exists(outputPath);
                            }
                        }

                        // As a secondary option, if the caller requested a generic
                        // structured-data output (e.g. .csv/.db), try to build that from HL-7.
                        var structuredFromHl7 = BuildStructuredDataFromHl7(parsedMessage);
                        if (structuredFromHl7 != null && structuredFromHl7.HasContent)
                        {
                            WriteStructuredDataOutput(structuredFromHl7, outputPath, outputExt);
                            return File.Exists(outputPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Direct HL-7 structured output failed, falling back to generic loader: " + ex.Message);
                }
            }

            // A null quality or font setting is replaced with High or Preserve before the generic
            // loader sees it.
            string safeQuality = quality ?? "High";
            var structuredData = LoadStructuredDataFromInput(inputPath, inputExt, tempFolder, safeQuality, layoutOption, fonts ?? "Preserve", preserveHyperlinks, optimizeImages);
            // An empty result, including one from a loader that caught its own error, is turned
            // into an exception so the caller sees the failure.
            if (structuredData == null || !structuredData.HasContent)
            {
                throw new InvalidOperationException("Unable to extract structured data from the input document.");
            }

            WriteStructuredDataOutput(structuredData, outputPath, outputExt);
            // Success here means WriteStructuredDataOutput returned without throwing; unlike the
            // HL-7 branches, this path does not recheck that the file exists.
            return true;
        }

        /// <summary>
        /// Flattens a parsed HL-7 message into two tables. Metadata holds one row with the version
        /// and the five delimiter characters as strings. Segments holds one row per segment. A null
        /// message gives a dataset with no tables.
        /// </summary>
        private static StructuredDataSet BuildStructuredDataFromHl7(Hl7Message message)
        {
            var dataset = new StructuredDataSet();
            if (message == null)
            {
                return dataset;
            }

            dataset.EnsureTable("Metadata").Rows.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["Version"] = message.Version,
                ["FieldSeparator"] = message.FieldSeparator.ToString(),
                ["ComponentSeparator"] = message.ComponentSeparator.ToString(),
                ["RepetitionSeparator"] = message.RepetitionSeparator.ToString(),
                ["EscapeCharacter"] = message.EscapeCharacter.ToString(),
                ["SubcomponentSeparator"] = message.SubcomponentSeparator.ToString()
            });

            var segmentTable = dataset.EnsureTable("Segments");
            foreach (var segment in message.Segments)
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Segment"] = segment.Name,
                    ["Index"] = segment.Index,
                    ["IsCustom"] = segment.IsCustom,
                    ["Raw"] = segment.RawContent
                };

                // Field columns are numbered from 1 in list order, so a segment with three fields
                // gets Field1 to Field3. Segments with different field counts give rows with
                // different sets of columns.
                for (int i = 0; i < segment.Fields.Count; i++)
                {
                    row[$"Field{i + 1}"] = segment.Fields[i];
                }

                // Only custom segments get descriptor and payload columns, and each is added only
                // when its text is not blank.
                if (segment.IsCustom)
                {
                    if (!string.IsNullOrWhiteSpace(segment.PayloadDescriptor))
                    {
                        row["CustomDescriptor"] = segment.PayloadDescriptor;
                    }
                    string payloadValue = segment.GetCustomPayloadValue();
                    if (!string.IsNullOrWhiteSpace(payloadValue))
                    {
                        row["CustomPayload"] = payloadValue;
                    }
                }

                segmentTable.Rows.Add(row);
            }

            return dataset;
        }

        /// <summary>
        /// Chooses a reader by extension and returns tables of rows keyed by column name. The
        /// extension checks use ==, so they are case-sensitive. A reader that succeeds returns at
        /// once. A YAML failure falls through to the checks below. Any exception caught by the
        /// outer handler returns the dataset as it stands at that point, which may be empty.
        /// </summary>
        private static StructuredDataSet LoadStructuredDataFromInput(string inputPath, string inputExt, string tempFolder, string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages)
        {
            var dataset = new StructuredDataSet();
            try
            {
                if (inputExt == ".vcf" || inputExt == ".vcard")
                {
                    return LoadVCardAsStructuredData(inputPath);
                }
                if (inputExt == ".xlsx" || inputExt == ".xlsm")
                {
                    // The first sheet's cells (values, not formulas) are written as CSV and read
                    // back as a CSV input is.
                    var sheetCsv = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(inputPath) + ".csv");
                    ConvertXlsxToCsv(inputPath, sheetCsv, preserveFormulas: false);
                    var table = dataset.EnsureTable("Sheet");
                    // ReadSeparatedValuesEnhanced is lazy, so the temporary CSV is read and closed
                    // as this loop runs. The whole sheet becomes one table named Sheet.
                    foreach (var row in ReadSeparatedValuesEnhanced(sheetCsv, ','))
                    {
                        table.Rows.Add(row);
                    }
                    return dataset;
                }
                if (inputExt == ".csv" || inputExt == ".tsv")
                {
                    // The table is named after the input file without its extension. A .tsv file
                    // is always read as tab-separated; for a .csv file the delimiter comes from
                    // CsvEnhanced.DetectDelimiter.
                    var table = dataset.EnsureTable(Path.GetFileNameWithoutExtension(inputPath) ?? "Data");
                    char delimiter = inputExt == ".tsv" ? '\t' : CsvEnhanced.DetectDelimiter(inputPath);

                    foreach (var row in ReadSeparatedValuesEnhanced(inputPath, delimiter))
                    {
                        table.Rows.Add(row);
                    }
                    return dataset;
                }

                if (inputExt == ".json")
                {
                    try
                    {
                        // The file is decoded with the detected encoding before ParseJsonRecords
                        // turns the text into rows.
                        var encoding = DetectFileEncoding(inputPath);
                        var json = File.ReadAllText(inputPath, encoding);

                        var parsedRows = ParseJsonRecords(json);
                        var table = dataset.EnsureTable("Json");
                        foreach (var row in parsedRows)
                        {
                            table.Rows.Add(row);
                        }

                        // If no records were parsed, return empty dataset instead of default table
                        if (table.Rows.Count == 0)
                        {
                            return new StructuredDataSet();
                        }

                        return dataset;
                    }
                    catch (Newtonsoft.Json.JsonException jex)
                    {
                        // Provide more detailed error information for JSON parsing failures
                        throw new InvalidOperationException($"Invalid JSON syntax: {jex.Message}", jex);
                    }
                    catch (Exception ex)
                    {
                        // Both wrapped exceptions are caught by the outer handler at the end of
                        // this method, which logs the message and returns the dataset;
                        // HandleStructuredDataOutput then reports that no data could be extracted.
                        throw new InvalidOperationException($"Unable to process JSON file: {ex.Message}", ex);
                    }
                }

                if (inputExt == ".yaml" || inputExt == ".yml")
                {
                    try
                    {
                        // YAML is loaded as an untyped object graph and then re-serialised as
                        // JSON, so it goes through the same ParseJsonRecords path as a .json file.
                        var yamlDeserializer = new YamlDotNet.Serialization.DeserializerBuilder()
                            .IgnoreUnmatchedProperties()
                            .Build();

                        var encoding = DetectFileEncoding(inputPath);
                        using var reader = new StreamReader(inputPath, encoding);
                        var deserialized = yamlDeserializer.Deserialize(reader);
                        // If deserialisation yields null, no table is made and control falls
                        // through to the checks below without a log entry.
                        if (deserialized != null)
                        {
                            // Maintain document hierarchy when converting YAML to JSON
                            var jsonSerializer = new YamlDotNet.Serialization.SerializerBuilder()
                                .JsonCompatible()
                                .Build();

                            string json = jsonSerializer.Serialize(deserialized);

                            // Try to parse as a JSON array first
                            var records = ParseJsonRecords(json);
                            if (records.Count > 0)
                            {
                                var table = dataset.EnsureTable("Yaml");
                                foreach (var row in records)
                                {
                                    table.Rows.Add(row);
                                }
                                return dataset;
                            }
                            else
                            {
                                // If not a list, try to parse as a hierarchical structure
                                var table = dataset.EnsureTable("Yaml");
                                
                                // For hierarchical structures, flatten them into a single row with key paths
                                var jsonObj = JObject.Parse(json);
                                // Only top-level keys become columns. A nested mapping or list
                                // under a key is stored as its JSON text in a single cell.
                                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                                
                                foreach (var prop in jsonObj.Properties())
                                {
                                    row[prop.Name] = prop.Value.ToString();
                                }
                                
                                table.Rows.Add(row);
                                return dataset;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when YAML loading, re-serialising or JObject.Parse fails, for
                        // example when the top level is not a mapping and no records were found.
                        // Control then continues with the checks below.
                        Debug.WriteLine($"YAML parsing failed, falling back to text extraction: {ex.Message}");
                    }
                }

                if (inputExt == ".xml")
                {
                    var xml = XDocument.Load(inputPath);
                    // The table takes the root element's local name, without its namespace;
                    // ParseXmlRecords supplies the rows.
                    var table = dataset.EnsureTable(xml.Root?.Name.LocalName ?? "Xml");
                    foreach (var row in ParseXmlRecords(xml))
                    {
                        table.Rows.Add(row);
                    }
                    return dataset;
                }

                if (DatabaseInputs.Contains(inputExt))
                {
                    // .sqlite has its own loader; every other extension in DatabaseInputs goes to
                    // the Access loader along with its extension.
                    return inputExt == ".sqlite" ? LoadSqliteSnapshot(inputPath) : LoadAccessSnapshot(inputPath, inputExt);
                }

                // Any other format is reduced to plain text, with the conversion options passed
                // through.
                var text = TryExtractPlainText(inputPath, inputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                if (string.IsNullOrWhiteSpace(text))
                {
                    // If no text comes back, the file name becomes the content, so an existing
                    // file still yields one row.
                    text = File.Exists(inputPath) ? Path.GetFileName(inputPath) : string.Empty;
                }

                var docTable = dataset.EnsureTable("Document");
                var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                int index = 1;
                foreach (var line in lines)
                {
                    docTable.Rows.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["Line"] = index++,
                        ["Value"] = line
                    });
                }

                return dataset;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Structured load error: {ex.Message}");
                return dataset;
            }
        }

        /// <summary>
        /// A simpler delimited reader: header names come from the first record, blank names are
        /// left out, and each data row is read by name into a case-insensitive dictionary. With no
        /// encoding given, StreamReader uses a byte order mark if present and UTF-8 otherwise.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> ReadSeparatedValues(string path, char delimiter)
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                MissingFieldFound = null,
                BadDataFound = null,
                Delimiter = delimiter.ToString(),
                TrimOptions = TrimOptions.Trim
            };

            using var reader = new StreamReader(path);
            using var csv = new CsvReader(reader, config);
            csv.Read();
            csv.ReadHeader();

            var headers = csv.HeaderRecord?
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .ToArray();
            // When no usable header name remains, the columns are named Column1 onward, one per
            // field in the current record.
            if (headers == null || headers.Length == 0)
            {
                headers = Enumerable.Range(1, csv.Parser.Count)
                    .Select(i => $"Column{i}")
                    .ToArray();
            }

            while (csv.Read())
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var header in headers)
                {
                    // A header name that appears twice ends up as a single key; a field that
                    // cannot be found becomes null.
                    row[header] = csv.TryGetField<string>(header, out var value) ? value : null;
                }
                yield return row;
            }
        }

        /// <summary>
        /// Enhanced CSV/TSV reader with encoding detection and robust parsing for .csv and .tsv files
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> ReadSeparatedValuesEnhanced(string path, char delimiter)
        {
            // Detect encoding upfront
            var encoding = DetectFileEncoding(path);

            // Configure CsvHelper
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                MissingFieldFound = null,
                BadDataFound = context =>
                {
                    // Silently handle bad data instead of throwing exceptions
                    Debug.WriteLine($"CsvHelper bad data at row {context.Context?.Parser?.Row}: {context.Field}");
                },
                Delimiter = delimiter.ToString(),
                TrimOptions = TrimOptions.Trim,
                IgnoreBlankLines = true,
                Mode = CsvMode.RFC4180
            };

            // The iterator is lazy: the file is opened on the first MoveNext and stays open until
            // enumeration ends or the enumerator is disposed, which closes both readers.
            using var reader = new StreamReader(path, encoding);
            using var csv = new CsvReader(reader, config);

            // Read the header
            if (!csv.Read() || !csv.ReadHeader())
            {
                // A file with no header record yields no rows.
                yield break;
            }

            // Blank header cells are named by their position, so an empty third header becomes
            // Column3; all other names are trimmed.
            var headers = csv.HeaderRecord?.Select((h, i) =>
                string.IsNullOrWhiteSpace(h) ? $"Column{i + 1}" : h.Trim()).ToArray();

            if (headers == null || headers.Length == 0)
            {
                yield break;
            }

            // Deduplicate header names
            var headerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The first occurrence keeps its name and later ones get _1, _2 and so on, compared
            // case-insensitively: the headers Name, name, NAME become Name, name_1, NAME_2.
            for (int i = 0; i < headers.Length; i++)
            {
                var header = headers[i];
                if (headerCounts.ContainsKey(header))
                {
                    headerCounts[header]++;
                    headers[i] = $"{header}_{headerCounts[header]}";
                }
                else
                {
                    headerCounts[header] = 0;
                }
            }

            // Read records
            int rowCount = 0;
            while (csv.Read())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                // Fields are read by position, not by name, so renamed duplicate headers still map
                // to the right fields. A row shorter than the header gets null for its missing
                // columns, and fields beyond the header are ignored.
                for (int i = 0; i < headers.Length; i++)
                {
                    try
                    {
                        string? value = csv.TryGetField<string>(i, out var field) ? field : null;
                        row[headers[i]] = value;
                    }
                    catch
                    {
                        // Handle fields that can't be read as strings
                        row[headers[i]] = null;
                    }
                }

                // Each row is handed out as soon as it is read, and this method does not
                // accumulate the rows.
                yield return row;
                rowCount++;
            }
        }

        #endregion
    }
}
