/*
 * Holds the shared lookup tables and helpers for a static document converter. The case-insensitive
 * extension sets sort files into families such as images, plain text, GIS, CAD, e-books and
 * Inkscape formats, alongside a Markdown pipeline and two regexes. FlattenJsonToken turns a JSON
 * tree into path/value pairs, and CadDrawingTransform fits DXF coordinates onto a PDF page.
 * CsvEnhanced guesses a delimiter from sample lines and then reads rows into header-keyed
 * dictionaries through CsvHelper. WriteCsvEnhanced and FormatCsvAsText take their column order
 * from the first record's keys. DocxAdvancedHelper opens a .docx read-only and pulls tracked
 * changes, equations and drawing text out of it, returning empty results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Markdig;
using PdfSharp.Drawing;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        // Extended HashSet for image input formats
        private static readonly HashSet<string> ImageInputExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif", ".webp", ".ico", ".svg",
            ".djvu", ".djv" // DjVu included
        };
        // Font style for PDF text
        private static readonly XFontStyleEx FontStyleRegular = XFontStyleEx.Regular;
        /// <summary>
        /// Maps a format to a list of formats. It is created empty and, unlike the sets around it,
        /// uses the default case-sensitive key comparison, so ".PDF" and ".pdf" would be separate
        /// keys.
        /// </summary>
        private static readonly Dictionary<string, List<string>> IncompatibleFormats = new();

        /// <summary>
        /// HashSet containing all document formats that can be converted to from document sources.
        /// </summary>
        private static readonly HashSet<string> SupportedDocumentOutputExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".txt",    // Plain Text
            
            ".docx",   // Microsoft Word
            ".xlsx",   // Microsoft Excel (Tabular data only)
            ".pptx",   // Microsoft PowerPoint
            ".rtf",    // Rich Text Format
            ".odt",    // OpenDocument Text
            
            ".doc",    // Legacy Word
            ".docm",   // Macro-enabled Word
            ".xls",    // Legacy Excel (Tabular data only)
            ".odp",    // OpenDocument Presentation

            ".ppt",    // Legacy PowerPoint
            ".pps",    // Legacy PowerPoint Show
            ".ppsx",   // PowerPoint Show
            ".dotx",   // Word Template
            ".xltx",   // Excel Template
            ".potx",   // PowerPoint Template
            ".ott",    // OpenDocument Text Template
            
            ".ots",    // OpenDocument Spreadsheet Template (Tabular data only)             
            ".otp",    // OpenDocument Presentation Template
            
            ".xhtml",  // Extensible HTML
            ".html",   // Standard Web Format
            ".pdf",    // Portable Document Format

            ".cda",    // Computable Document Format (structured text)
            ".hl7",    // HL7 healthcare messages (text/structured)
            ".fhir"    // FHIR healthcare resources (text/structured)
        };
		
        /// <summary>
        /// Extensions handled as plain text. Because of OrdinalIgnoreCase, ".MD" and ".md" both
        /// match; some entries, such as .json, .xml, .yml and .vcf, also appear in
        /// StructuredDataOutputs.
        /// </summary>
        private static readonly HashSet<string> PlainTextExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".xml", ".json", ".yaml", ".yml", ".toml", ".ini", ".cfg", ".conf", ".config", ".log", ".bib", ".nfo",
            ".tex", ".latex", ".ltx", ".sty", ".cls", ".md", ".markdown", ".mdown", ".mkd", ".rst", ".asciidoc", ".adoc",
            ".textile", ".wiki", ".mediawiki", ".creole", ".twiki", ".org", ".note", ".notes", ".properties", ".props",
            ".policy", ".rss", ".atom", ".opml", ".vcard", ".ics", ".ical", ".vcs", ".kml", ".gpx", ".tcx", ".fasta",
            ".fastq", ".vcf", ".fb2", ".opf", ".ncx"
        };
        /// <summary>
        /// Holds the same twelve entries as ImageInputExtensions, but it is a separate set, so
        /// adding an extension to one does not change the other.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif", ".webp", ".ico", ".svg",
            ".djvu", ".djv"
        };
        /// <summary>
        /// Output extensions for tabular or record-style data; several overlap with the plain-text
        /// inputs above.
        /// </summary>
        private static readonly HashSet<string> StructuredDataOutputs = new(StringComparer.OrdinalIgnoreCase)
        {
            ".csv", ".tsv", ".json", ".xml", ".yaml", ".yml", ".vcf", ".vcard"
        };

        /// <summary>
        /// Only .kml and .geojson can be written, while GisInputs also accepts .shp.
        /// </summary>
        private static readonly HashSet<string> GisOutputs = new(StringComparer.OrdinalIgnoreCase)
        {
            ".kml", ".geojson"
        };

        /// <summary>
        /// GIS inputs; .shp is accepted here but has no matching entry in GisOutputs.
        /// </summary>
        private static readonly HashSet<string> GisInputs = new(StringComparer.OrdinalIgnoreCase)
        {
            ".kml", ".geojson", ".shp"
        };

        /// <summary>
        /// Database file inputs, matched without regard to case.
        /// </summary>
        private static readonly HashSet<string> DatabaseInputs = new(StringComparer.OrdinalIgnoreCase)
        {
            ".sqlite", ".mdb", ".accdb"
        };

        /// <summary>
        /// CAD inputs; .dxf is the only entry, and it is also listed among the Inkscape formats.
        /// </summary>
        private static readonly HashSet<string> CadInputs = new(StringComparer.OrdinalIgnoreCase)
        {
            ".dxf"
        };

        /// <summary>
        /// Inkscape input and output sets differ: .ai can only be read, and .png can only be
        /// written.
        /// </summary>
        private static readonly HashSet<string> InkscapeInputFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            ".svg", ".pdf", ".eps", ".emf", ".wmf", ".ai", ".dxf" 
        };
        /// <summary>
        /// Output side of the Inkscape formats; it adds .png and drops .ai compared with the input
        /// set.
        /// </summary>
        private static readonly HashSet<string> InkscapeOutputFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            ".svg", ".pdf", ".eps", ".emf", ".wmf", ".dxf", ".png"
        };

        /// <summary>
        /// Built once with Markdig's advanced extensions (tables, footnotes and similar) and reused
        /// for every Markdown render, so parsing behaviour is the same on every call.
        /// </summary>
        private static readonly MarkdownPipeline MarkdownPipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .Build();

        /// <summary>
        /// Extensions accepted for images pulled out of documents; it includes vector
        /// .emf/.wmf/.svg but not the DjVu types.
        /// </summary>
        private static readonly HashSet<string> ExtractedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".emf", ".wmf", ".svg", ".ico"
        };

        /// <summary>
        /// E-book formats that a document can be converted into.
        /// </summary>
        private static readonly HashSet<string> DocumentEBookOutputs = new(StringComparer.OrdinalIgnoreCase)
        {
            ".epub", ".mobi", ".azw", ".azw3", ".fb2", ".pdb"
        };

        /// <summary>
        /// Inputs that can go straight to an e-book conversion; .htm is listed here although the
        /// document output set only has .html.
        /// </summary>
        private static readonly HashSet<string> DirectEBookInputs = new(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docx", ".epub", ".fb2", ".html", ".htm", ".lit", ".mobi", ".odt", ".pdb", ".pdf", ".rtf",
            ".txt", ".md", ".markdown", ".opf"
        };

        /// <summary>
        /// Finds a decimal "lat, lon" pair. Latitude is limited to 0–89 with optional decimals or
        /// exactly 90(.0…). Longitude is limited to 0–179 or exactly 180. The separator is a comma,
        /// semicolon or whitespace. The lookarounds stop a match from starting or ending inside a
        /// longer number. For example, "48.85, 2.35" yields lat 48.85 and lon 2.35, while "90.5,
        /// 10" yields nothing because 90 may only be followed by zeros.
        /// </summary>
        private static readonly Regex DecimalCoordinatePairRegex = new(
            @"(?<![\d.+-])(?<lat>[+-]?(?:[0-8]?\d(?:\.\d+)?|90(?:\.0+)?))\s*[,;\s]\s*(?<lon>[+-]?(?:1[0-7]\d(?:\.\d+)?|[0-9]?\d(?:\.\d+)?|180(?:\.0+)?))(?![\d.+-])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Only .webp is listed; as with the other sets, lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> SystemDrawingUnsupportedImageExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".webp"
        };

        /// <summary>
        /// Captures an href value wrapped in single or double quotes, with optional spaces around
        /// '=': href = "site.css" gives value "site.css". Unquoted values are not matched, and the
        /// value stops at the first quote character of either kind.
        /// </summary>
        private static readonly Regex StylesheetHrefRegex = new(
            "href\\s*=\\s*['\"](?<value>[^'\"]+)['\"]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Raster formats a page can be rendered to; vector .svg and .ico are not included.
        /// Internal, so it is visible across the assembly.
        /// </summary>
        internal static readonly HashSet<string> PageRenderImageOutputs = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"
        };

        /// <summary>
        /// Flattens a JSON token into path/value pairs.
        /// </summary>
        private static void FlattenJsonToken(Newtonsoft.Json.Linq.JToken current, string path, IDictionary<string, object> result)
        {
            // Objects recurse into each property, joining names with dots. For {"a":{"b":1}}, the
            // pair "a.b" = 1 is added.
            if (current is Newtonsoft.Json.Linq.JObject jObject)
            {
                foreach (Newtonsoft.Json.Linq.JProperty property in jObject.Properties())
                {
                    // At the root the path is empty, so a top-level property uses its bare name
                    // with no leading dot.
                    string propertyPath = string.IsNullOrEmpty(path) ? property.Name : $"{path}.{property.Name}";
                    FlattenJsonToken(property.Value, propertyPath, result);
                }
            }
            else if (current is Newtonsoft.Json.Linq.JArray jArray)
            {
                // Array positions count from zero in enumeration order and become part of the
                // path.
                int index = 0;
                foreach (Newtonsoft.Json.Linq.JToken item in jArray)
                {
                    // A top-level array gives keys "0", "1", …; a nested one gives "a.b[0]",
                    // "a.b[1]". So {"a":{"b":[1,2]}} flattens to "a.b[0]"=1 and "a.b[1]"=2.
                    string itemPath = string.IsNullOrEmpty(path) ? index.ToString() : $"{path}[{index}]";
                    FlattenJsonToken(item, itemPath, result);
                    index++;
                }
            }
            else
            {
                // A bare scalar at the root has no path, so it is stored under "Value". Empty
                // objects and arrays reach no leaf and add no entry at all.
                string key = string.IsNullOrEmpty(path) ? "Value" : path;
                // Assignment overwrites, so two tokens that produce the same path (a property
                // literally named "a.b" and a nested a→b) keep only the later value. A JSON null
                // is stored as a null object.
                result[key] = (current as Newtonsoft.Json.Linq.JValue)?.Value;
            }
        }

        /// <summary>
        /// Maps CAD drawing coordinates onto a PDF page.
        /// </summary>
        private sealed class CadDrawingTransform
        {
            /// <summary>
            /// Smallest X of the drawing bounds; subtracting it moves the drawing's left edge to 0
            /// before scaling.
            /// </summary>
            private readonly double _minX;
            private readonly double _minY;
            private readonly double _scale;
            private readonly double _offsetX;
            private readonly double _offsetY;
            /// <summary>
            /// Drawing height, used to flip the Y axis; it is forced to 1 when the bounds have no
            /// height.
            /// </summary>
            private readonly double _height;

            /// <summary>
            /// Fits the bounds inside the page minus the margin on every side, using one scale for
            /// both axes so the aspect ratio is kept, and centres the result. For a 612×792 page
            /// with margin 24 and 100×50 bounds: the available area is 564×744, scaleX is 5.64 and
            /// scaleY is 14.88, so the scale is 5.64. The scaled size is 564×282, giving offsetX 24
            /// and offsetY 24 + (744 − 282)/2 = 255.
            /// </summary>
            public CadDrawingTransform(System.Drawing.RectangleF bounds, double pageWidth, double pageHeight, double margin = 24)
            {
                _minX = bounds.Left;
                _minY = bounds.Top;
                // A zero or negative height would collapse the Y flip, so 1 is used instead.
                _height = bounds.Height <= 0 ? 1 : bounds.Height;

                double availableWidth = pageWidth - margin * 2;
                double availableHeight = pageHeight - margin * 2;

                // Math.Max(…, 1) avoids division by zero for flat or single-point drawings, which
                // also means sizes below one unit are treated as one unit.
                double scaleX = availableWidth / Math.Max(bounds.Width, 1);
                double scaleY = availableHeight / Math.Max(bounds.Height, 1);

                // The smaller factor wins, so the limiting dimension fills the available area and
                // the other is centred.
                _scale = Math.Min(scaleX, scaleY);

                double scaledWidth = bounds.Width * _scale;
                double scaledHeight = bounds.Height * _scale;

                // Centring offsets: half the unused width or height is added on top of the margin.
                _offsetX = margin + (availableWidth - scaledWidth) / 2.0;
                _offsetY = margin + (availableHeight - scaledHeight) / 2.0;
            }

            /// <summary>
            /// Factor from drawing units to page points, for callers that need to scale sizes and
            /// not just positions.
            /// </summary>
            public double Scale => _scale;

            public XPoint Transform(double x, double y)
            {
                // Shifts X so the left edge is at 0, scales it, then adds the centring offset.
                double pdfX = (x - _minX) * _scale + _offsetX;
                // CAD Y grows upward while the page measures from the top, so Y is flipped against
                // the height. In the 100×50 example, y = minY maps to 50 × 5.64 + 255 = 537, the
                // bottom of the drawing box, and y = minY + 50 maps to 255, its top.
                double pdfYFromTop = (_height - (y - _minY)) * _scale + _offsetY;
                return new XPoint(pdfX, pdfYFromTop);
            }

            /// <summary>
            /// Only X and Y of the DXF vector are used; Z is dropped.
            /// </summary>
            public XPoint Transform(netDxf.Vector3 point) => Transform(point.X, point.Y);
        }
        /// <summary>
        /// Enhanced CSV processing with better delimiter detection and robust parsing using CsvHelper
        /// </summary>
        private class CsvEnhanced
        {
            /// <summary>
            /// Auto-detect CSV delimiter based on common patterns
            /// </summary>
            public static char DetectDelimiter(string filePath)
            {
                // Candidate delimiters, scored one by one.
                char[] commonDelimiters = { ',', ';', '\t', '|' };
                Dictionary<char, double> delimiterScores = new();

                try
                {
                    // The encoding from DetectFileEncoding is only a starting point: with the
                    // third argument true, a byte order mark in the file takes precedence.
                    Encoding encoding = DetectFileEncoding(filePath);
                    using var reader = new StreamReader(filePath, encoding, true);
                    
                    List<string> sampleLines = new();
                    // Reads at most 20 lines. Blank lines use up one of the 20 reads but are not
                    // kept in the sample.
                    for (int i = 0; i < 20 && !reader.EndOfStream; i++)
                    {
                        string line = reader.ReadLine();
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            sampleLines.Add(line);
                        }
                    }

                    // An empty or all-blank file falls back to a comma.
                    if (sampleLines.Count == 0) return ',';

                    foreach (char delimiter in commonDelimiters)
                    {
                        // Counts delimiters outside quotes on each sample line; the column count
                        // would be this number plus one.
                        List<int> columnCounts = sampleLines
                            .Select(line => CountDelimiterOccurrences(line, delimiter))
                            .ToList();

                        // A character that never appears outside quotes is not scored at all.
                        if (columnCounts.All(c => c == 0)) continue;

                        double avgColumns = columnCounts.Average();
                        // Fewer than one occurrence per line on average rules the candidate out.
                        if (avgColumns < 1) continue;

                        // Population standard deviation of the per-line counts. Dividing it by the
                        // mean gives a spread measure that does not depend on how many columns
                        // there are.
                        double variance = Math.Sqrt(columnCounts.Select(c => Math.Pow(c - avgColumns, 2)).Average());
                        double coefficientOfVariation = avgColumns > 0 ? variance / avgColumns : 1;

                        // Rewards many and steady occurrences. With comma counts 4,4,4 the mean is
                        // 4 and the spread is 0, so the score is 4, and the bonus below lifts it
                        // to 6. Semicolon counts 1,0,2 have mean 1 and coefficient ≈0.816, giving
                        // a score of ≈0.55, so the comma wins.
                        double score = avgColumns / (1 + coefficientOfVariation);
                        
                        // Every sampled line having the same non-zero count is strong evidence of
                        // a real delimiter, so the score gets a 1.5× bonus.
                        if (columnCounts.Min() == columnCounts.Max() && columnCounts.Min() > 0)
                        {
                            score *= 1.5;
                        }

                        delimiterScores[delimiter] = score;
                    }

                    if (delimiterScores.Any())
                    {
                        var bestDelimiter = delimiterScores.OrderByDescending(kvp => kvp.Value).First();
                        
                        // Scores above 0.5 count as confident. Below that the top candidate is
                        // still returned, but a warning is logged first.
                        if (bestDelimiter.Value > 0.5)
                        {
                            return bestDelimiter.Key;
                        }
                        ConversionErrorHandler.LogWarning("CSV Delimiter Detection", $"Low confidence in delimiter detection (score: {bestDelimiter.Value:F2}). Using '{GetDelimiterName(bestDelimiter.Key)}'. Data may be parsed incorrectly if the wrong delimiter was detected.");
                        return bestDelimiter.Key;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while reading or scoring (missing file, I/O error) is logged as
                    // a warning, and the method then returns the comma default below.
                    ConversionErrorHandler.LogWarning("CSV Delimiter Detection", 
                        $"Delimiter detection failed ({ex.Message}), defaulting to comma delimiter");
                }

                return ','; // Default fallback
            }

            /// <summary>
            /// Counts delimiters that sit outside double quotes. For "a,b",c the result is 1. A
            /// doubled quote inside a quoted field toggles the flag twice, so the state is
            /// unchanged.
            /// </summary>
            private static int CountDelimiterOccurrences(string line, char delimiter)
            {
                int count = 0;
                bool inQuotes = false;

                foreach (char c in line)
                {
                    // Each quote character flips the in-quotes state; no other escape is
                    // recognised.
                    if (c == '"') 
                    {
                        inQuotes = !inQuotes;
                    }
                    else if (c == delimiter && !inQuotes)
                    {
                        count++;
                    }
                }

                return count;
            }

            /// <summary>
            /// Readable delimiter names for log messages; any other character is shown as itself.
            /// </summary>
            private static string GetDelimiterName(char delimiter) => delimiter switch
            {
                ',' => "Comma",
                ';' => "Semicolon",
                '\t' => "Tab",
                '|' => "Pipe",
                ':' => "Colon",
                _ => delimiter.ToString()
            };

            /// <summary>
            /// Read CSV with proper handling of delimiters and headers using CsvHelper.
            /// Returns a list of dictionaries, where each dictionary represents a row.
            /// </summary>
            public static List<Dictionary<string, string>> ReadCsvEnhanced(string filePath)
            {
                var result = new List<Dictionary<string, string>>();

                try
                {
                    // DetectDelimiter reads the start of the file on its own, before this full
                    // parse pass.
                    char delimiter = DetectDelimiter(filePath);
                    Encoding encoding = DetectFileEncoding(filePath);

                    // Fields are trimmed of surrounding whitespace. BadDataFound is set to an
                    // empty handler and MissingFieldFound to null, so stray quotes and short rows
                    // are accepted instead of throwing.
                    var config = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
                    {
                        Delimiter = delimiter.ToString(),
                        HasHeaderRecord = true,
                        TrimOptions = CsvHelper.Configuration.TrimOptions.Trim,
                        BadDataFound = context => { }, // Don't throw on bad data like unescaped quotes inside fields
                        MissingFieldFound = null  // Don't throw on inconsistent columns
                    };

                    using var reader = new StreamReader(filePath, encoding);
                    using var csv = new CsvHelper.CsvReader(reader, config);
                    
                    // CsvHelper needs Read followed by ReadHeader before HeaderRecord is filled;
                    // the first line becomes the header.
                    csv.Read();
                    csv.ReadHeader(); // Reads the first line as the header automatically
                    // Header names become dictionary keys, so a name repeated in the header
                    // collapses to a single key.
                    string[] headers = csv.HeaderRecord;

                    // Each remaining record becomes a dictionary keyed by header. Fields beyond
                    // the header count are not read.
                    while (csv.Read())
                    {
                        var row = new Dictionary<string, string>();
                        foreach (string header in headers)
                        {
                            try
                            {
                                // A short row gives no value for its trailing headers. Both a null
                                // result and an exception end up as an empty string, so every row
                                // has every header key.
                                string value = csv.GetField(header);
                                row[header] = value ?? "";
                            }
                            catch
                            {
                                row[header] = "";
                            }
                        }
                        result.Add(row);
                    }
                }
                catch (Exception)
                {
                    // Errors are passed to the caller with their original stack trace.
                    throw;
                }

                return result;
            }

            /// <summary>
            /// Write records to CSV with an auto-detected or specified delimiter using CsvHelper
            /// </summary>
            public static void WriteCsvEnhanced(string filePath, List<Dictionary<string, string>> records, char delimiter = ',')
            {
                // Null or empty input still creates or truncates the file, leaving it empty with
                // no header line.
                if (records == null || records.Count == 0)
                {
                    File.WriteAllText(filePath, string.Empty);
                    return;
                }

                try
                {
                    var config = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
                    {
                        Delimiter = delimiter.ToString()
                    };

                    // Overwrites any existing file; Encoding.UTF8 makes StreamWriter write a UTF-8
                    // byte order mark first.
                    using var writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
                    using var csv = new CsvHelper.CsvWriter(writer, config);

                    // Field names are taken from the first record
                    var fieldNames = records[0].Keys.ToList();

                    // Write header
                    foreach (string field in fieldNames)
                    {
                        // The header is written field by field because records are dictionaries,
                        // not typed objects. CsvHelper quotes any field that contains the
                        // delimiter.
                        csv.WriteField(field);
                    }
                    // NextRecord ends the header line; without it, the first data fields would
                    // continue on the same row.
                    csv.NextRecord();

                    // Write data
                    foreach (var record in records)
                    {
                        foreach (string field in fieldNames)
                        {
                            // Later records are written in the first record's column order. Keys
                            // missing from a record become empty fields, and keys found only in
                            // later records are not written.
                            csv.WriteField(record.ContainsKey(field) ? record[field] : "");
                        }
                        csv.NextRecord();
                    }
                }
                catch (Exception)
                {
                    // Write failures reach the caller unchanged.
                    throw;
                }
            }

            /// <summary>
            /// Format CSV data as readable text
            /// </summary>
            public static string FormatCsvAsText(List<Dictionary<string, string>> records, bool preserveFormatting = true)
            {
                // No records gives an empty string, not a header line.
                if (records == null || records.Count == 0)
                    return string.Empty;

                var result = new System.Text.StringBuilder();
                // Columns come from the first record. Every record must contain each of these
                // keys, or the indexer lookups below throw.
                var fieldNames = records[0].Keys.ToList();

                // The non-tabular form prints "field: value" lines per record, skipping blank
                // values, with an empty line after each record.
                if (!preserveFormatting)
                {
                    foreach (var record in records)
                    {
                        foreach (string field in fieldNames)
                        {
                            if (!string.IsNullOrWhiteSpace(record[field]))
                            {
                                result.AppendLine($"{field}: {record[field]}");
                            }
                        }
                        result.AppendLine();
                    }
                    return result.ToString();
                }

                var colWidths = new Dictionary<string, int>();
                foreach (string header in fieldNames)
                {
                    // Column width is the longer of the header and the longest value; a null value
                    // counts as length 0.
                    colWidths[header] = Math.Max(header.Length, 
                        records.Max(r => r[header]?.Length ?? 0));
                    // Widths are capped at 50 characters, so a long value cannot stretch the whole
                    // table.
                    colWidths[header] = Math.Min(colWidths[header], 50);
                }

                foreach (string field in fieldNames)
                {
                    // Each cell is padded to its width plus two spaces of gutter.
                    result.Append(field.PadRight(colWidths[field] + 2));
                }
                result.AppendLine();

                foreach (string field in fieldNames)
                {
                    // The dash rule under the header spans each column's width plus its gutter.
                    result.Append(new string('-', colWidths[field] + 2));
                }
                result.AppendLine();

                foreach (var record in records)
                {
                    foreach (string field in fieldNames)
                    {
                        string value = record[field] ?? "";
                        // A value can only exceed its column width when that width was capped at
                        // 50.
                        if (value.Length > colWidths[field])
                        {
                            // Keeps width − 3 characters and adds "...": a 60-character value
                            // becomes 47 characters plus "...", exactly 50.
                            value = value.Substring(0, colWidths[field] - 3) + "...";
                        }
                        result.Append(value.PadRight(colWidths[field] + 2));
                    }
                    result.AppendLine();
                }

                return result.ToString();
            }

            /// <summary>
            /// Convert between different CSV delimiters
            /// </summary>
            public static void ConvertCsvFormat(string inputPath, string outputPath, char inputDelimiter, char outputDelimiter)
            {
                // Reads with the delimiter that DetectDelimiter finds, and writes with
                // outputDelimiter; headers and values pass through as dictionaries.
                try
                {
                    var records = ReadCsvEnhanced(inputPath);
                    WriteCsvEnhanced(outputPath, records, outputDelimiter);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            /// <summary>
            /// Validate CSV structure and provide suggestions
            /// </summary>
            public static List<string> ValidateCsvStructure(string filePath)
            {
                var issues = new List<string>();

                try
                {
                    // Uses the same delimiter guess as the reader, so the check matches how the
                    // file would be parsed.
                    char delimiter = DetectDelimiter(filePath);
                    
                    // This reader uses the StreamReader default encoding handling, not
                    // DetectFileEncoding.
                    using var reader = new StreamReader(filePath);
                    int lineNumber = 0;
                    int expectedColumns = 0;

                    while (!reader.EndOfStream)
                    {
                        lineNumber++;
                        string line = reader.ReadLine();
                        
                        if (lineNumber == 1)
                        {
                            // The first line sets the expected column count. A plain Split does
                            // not consider quotes, so a delimiter inside a quoted field adds a
                            // column here, unlike in CountDelimiterOccurrences.
                            expectedColumns = line.Split(delimiter).Length;
                            if (string.IsNullOrWhiteSpace(line))
                            {
                                issues.Add("Line 1: Header row is empty");
                            }
                        }
                        else
                        {
                            // Every later line, blank ones included, is compared with the header
                            // count. A blank line splits into one column.
                            int columnCount = line.Split(delimiter).Length;
                            if (columnCount != expectedColumns)
                            {
                                issues.Add($"Line {lineNumber}: Expected {expectedColumns} columns, found {columnCount}");
                            }
                        }

                        // Only the first 1000 lines are checked, which bounds the work on large
                        // files.
                        if (lineNumber >= 1000) break;
                    }
                }
                catch (Exception ex)
                {
                    // Failures are reported as one more issue string, never thrown; an empty list
                    // means no problems were found.
                    issues.Add($"Validation failed: {ex.Message}");
                }

                return issues;
            }
        }

        /// <summary>
        /// Advanced DOCX operations helper class
        /// </summary>
        private static partial class DocxAdvancedHelper
        {
            /// <summary>
            /// Extract tracked changes from a DOCX file
            /// </summary>
            public static List<TrackChangeInfo> ExtractTrackChanges(string docxPath)
            {
                var changes = new List<TrackChangeInfo>();

                try
                {
                    // Opened read-only (false), so nothing in the file is changed.
                    using var doc = WordprocessingDocument.Open(docxPath, false);
                    var body = doc.MainDocumentPart?.Document?.Body;
                    // A package with no main part or body gives an empty list.
                    if (body == null) return changes;

                    // Find inserted text
                    foreach (var inserted in body.Descendants<Inserted>())
                    {
                        // Insertions are all collected before any deletions, so the list is
                        // grouped by type and not in document order. A missing author becomes
                        // "Unknown", and the date is formatted with DateTime.ToString().
                        changes.Add(new TrackChangeInfo
                        {
                            Type = "Insertion",
                            Author = inserted.Author ?? "Unknown",
                            Date = inserted.Date?.Value.ToString() ?? "",
                            Text = inserted.InnerText,
                            ChangeId = inserted.Id ?? ""
                        });
                    }

                    // Find deleted text
                    foreach (var deleted in body.Descendants<Deleted>())
                    {
                        // Deletions use the same field mapping as insertions, with Type
                        // "Deletion".
                        changes.Add(new TrackChangeInfo
                        {
                            Type = "Deletion",
                            Author = deleted.Author ?? "Unknown",
                            Date = deleted.Date?.Value.ToString() ?? "",
                            Text = deleted.InnerText,
                            ChangeId = deleted.Id ?? ""
                        });
                    }
                }
                catch (Exception)
                {
                    // Silently return empty list - tracked changes are optional metadata
                }

                // Any error while opening or scanning leaves the list with whatever was collected
                // up to that point, often empty.
                return changes;
            }

            /// <summary>
            /// Extract mathematical equations and convert to LaTeX
            /// </summary>
            public static string ConvertMathToLatex(string docxPath)
            {
                var latexContent = new System.Text.StringBuilder();

                try
                {
                    // Read-only open, so the document is not modified.
                    using var doc = WordprocessingDocument.Open(docxPath, false);
                    var body = doc.MainDocumentPart?.Document?.Body;
                    if (body == null) return "";

                    // Find math elements (OfficeMath)
                    var mathElements = body.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>();
                    // Numbering starts at 1 and goes up for both converted and failed equations,
                    // so each line's number matches the equation's position.
                    int equationCount = 1;

                    foreach (var mathElement in mathElements)
                    {
                        try
                        {
                            string latexEquation = ConvertOmmlToLatex(mathElement);
                            latexContent.AppendLine($"Equation {equationCount}: {latexEquation}");
                            equationCount++;
                        }
                        catch (Exception)
                        {
                            // One bad equation produces a placeholder line and does not stop the
                            // rest.
                            latexContent.AppendLine($"Equation {equationCount}: [Error converting equation]");
                            equationCount++;
                        }
                    }
                }
                catch (Exception)
                {
                    // Silently return empty string - math equations are optional content
                }

                // Each equation is one "Equation n: …" line. If opening the file fails, the result
                // is an empty string.
                return latexContent.ToString();
            }

            /// <summary>
            /// Convert OMML to LaTeX
            /// </summary>
            private static string ConvertOmmlToLatex(DocumentFormat.OpenXml.Math.OfficeMath mathElement)
            {
                // Output is wrapped in single dollar signs, the LaTeX inline-math delimiters; the
                // closing one is added after the loop even when an error occurs.
                var latex = new System.Text.StringBuilder("$");

                try
                {
                    // Only direct children are mapped. Everything inside a fraction, radical or
                    // script is taken as flat InnerText, so nested structure inside them is not
                    // converted.
                    foreach (var element in mathElement.Elements())
                    {
                        if (element is DocumentFormat.OpenXml.Math.Fraction fraction)
                        {
                            // Handle fractions
                            string numerator = fraction.Numerator?.InnerText ?? "";
                            string denominator = fraction.Denominator?.InnerText ?? "";
                            // Numerator "a+b" and denominator "2" give \frac{a+b}{2}; a missing
                            // part becomes empty braces.
                            latex.Append($"\\frac{{{numerator}}}{{{denominator}}}");
                        }
                        else if (element is DocumentFormat.OpenXml.Math.Radical radical)
                        {
                            // Handle radicals (square roots)
                            string degree = radical.Degree?.InnerText ?? "";
                            string content = radical.Base?.InnerText ?? "";

                            // An empty degree or "2" is written as a plain square root, \sqrt{x};
                            // degree "3" gives \sqrt[3]{x}.
                            if (string.IsNullOrEmpty(degree) || degree == "2")
                            {
                                latex.Append($"\\sqrt{{{content}}}");
                            }
                            else
                            {
                                latex.Append($"\\sqrt[{degree}]{{{content}}}");
                            }
                        }
                        else if (element is DocumentFormat.OpenXml.Math.Superscript superscript)
                        {
                            // Base "x" with superscript "2" gives x^{2}.
                            latex.Append($"{superscript.Base?.InnerText ?? ""}^{{{superscript.SuperArgument?.InnerText ?? ""}}}");
                        }
                        else if (element is DocumentFormat.OpenXml.Math.Subscript subscript)
                        {
                            // Base "x" with subscript "i" gives x_{i}.
                            latex.Append($"{subscript.Base?.InnerText ?? ""}_{{{subscript.SubArgument?.InnerText ?? ""}}}");
                        }
                        else
                        {
                            // Generic handling for other math elements
                            string text = element.InnerText;
                            // Any other element adds its raw text without LaTeX escaping;
                            // whitespace-only text is dropped.
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                latex.Append(text);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Output built before the exception is kept, followed by the marker, and the
                    // closing $ is still appended.
                    latex.Append("[conversion error]");
                }

                latex.Append("$");
                return latex.ToString();
            }

            /// <summary>
            /// Extract SmartArt diagrams from a DOCX file
            /// </summary>
            public static List<SmartArtInfo> ExtractSmartArt(string docxPath)
            {
                var smartArt = new List<SmartArtInfo>();

                try
                {
                    using var doc = WordprocessingDocument.Open(docxPath, false);
                    var body = doc.MainDocumentPart?.Document?.Body;
                    if (body == null) return smartArt;

                    // Find drawing elements that might contain SmartArt
                    var drawings = body.Descendants<Drawing>();

                    // Every drawing that has doc properties gets an entry, including ordinary
                    // pictures, not only SmartArt graphics.
                    foreach (var drawing in drawings)
                    {
                        try
                        {
                            // Only the first DocProperties inside each drawing supplies the name
                            // and description.
                            var docProperties = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().FirstOrDefault();
                            if (docProperties != null)
                            {
                                // A missing name defaults to "SmartArt", and a missing description
                                // to an empty string.
                                string name = docProperties.Name ?? "SmartArt";
                                string description = docProperties.Description ?? "";

                                // Non-blank text of each DrawingML paragraph inside the drawing,
                                // in document order.
                                var textElements = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>()
                                    .Select(tb => tb.InnerText)
                                    .Where(t => !string.IsNullOrWhiteSpace(t));

                                // Paragraph texts are joined with " → "; a drawing with no text
                                // gets an empty TextContent.
                                smartArt.Add(new SmartArtInfo
                                {
                                    Name = name,
                                    Description = description,
                                    TextContent = string.Join(" → ", textElements)
                                });
                            }
                        }
                        catch (Exception)
                        {
                            // Skip problematic drawings
                        }
                    }
                }
                catch (Exception)
                {
                    // Silently return empty list - SmartArt extraction is optional
                }

                // Drawings that threw are skipped, and an open failure gives an empty list.
                return smartArt;
            }
        }
    }
}
