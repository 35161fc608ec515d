/*
 * Turns an input file into an .xlsx workbook, choosing a converter from the input's extension and
 * falling back to generic text extraction. HandleXlsxOutput checks the paths, then dispatches: an
 * .xlsx is copied as is, while CSV, TSV, JSON, XML, HTML, plain text and PDF are parsed here into
 * a ClosedXML workbook. Legacy Excel and OpenDocument files go to separate helpers that also
 * receive the conversion options, and an ExcelDataReader-based converter for Excel files sits
 * alongside them. Each parser builds its sheets in memory, sizes columns through SafeAdjustColumns
 * and saves once, reporting success as whether the output file exists afterwards. Plain text,
 * whether from a .txt file or from extraction, ends in CreateXlsxFromText.
 */
using SharpCompress.Archives;
using SharpCompress.Common;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using CsvHelper;
using CsvHelper.Configuration;
using DiscUtils.Streams;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Markdig;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfiumViewer;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Utils;
using PdfSharpCore.Pdf.AcroForms;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.Advanced;
using PdfSharpCore.Pdf.Annotations;
using PdfSharpCore.Pdf.Filters;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Readers;
using SubtitlesParser;
using SubtitlesParser.Classes.Parsers;
using System.Windows.Documents;
using Selmelia;
using Word = DocumentFormat.OpenXml.Wordprocessing;
using Excel = DocumentFormat.OpenXml.Spreadsheet;
using PdfSharp.Pdf;
using System.Net.NetworkInformation;
using HtmlAgilityPack;
using System.Text.Unicode;
using DiscUtils;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using ExcelDataReader;


namespace Selmelia.Modules
{
    // Advanced document processing
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Dispatches on inputExt by exact string equality, so it must arrive with its leading dot
        /// and in the case used below (".xlsx", not "XLSX"). The first matching branch returns.
        /// quality, layoutOption, fonts, preserveHyperlinks and optimizeImages reach only the
        /// generic extraction path, and conversionOptions reaches only the .xls/.xlsm/.xlsb and
        /// .ods branches. Returns false when nothing could be produced and throws on bad paths.
        /// </summary>
        private static bool HandleXlsxOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality,
            ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages,
            ConversionOptions? conversionOptions = null)
        {
            // Validate inputs
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                // A missing input is an exception rather than a false result, so callers must
                // catch it; a blank outputPath below is handled the same way.
                throw new FileNotFoundException($"Input file not found: {inputPath}");
            }
            
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("Output path cannot be null or empty");
            }
            
            // Ensure output directory exists
            try
            {
                // GetDirectoryName gives null or empty for a bare name such as "out.xlsx", in
                // which case nothing is created and the file is saved relative to the working
                // directory.
                string? outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }
            }
            catch (Exception dirEx)
            {
                // Continue anyway, the save operation will try to create it
            }
            
            // The CSV, TSV, JSON, XML, HTML, text and PDF converters catch their own exceptions
            // and return false, so the handler at the end mostly sees failures from the copy, the
            // extraction path and the remaining helpers.
            try
            {
                // --- Direct handling for certain file types ---
                
                // 1. Excel (.xlsx) - just copy
                if (inputExt == ".xlsx")
                {
                    // Overwrite is true, so an existing file at outputPath is replaced; the
                    // workbook is neither opened nor checked, and success is assumed once the copy
                    // returns.
                    File.Copy(inputPath, outputPath, true);
                    return true;
                }
                
                // 2. CSV -> XLSX
                if (inputExt == ".csv")
                {
                    return ConvertCsvToXlsx(inputPath, outputPath);
                }

                // 2b. TSV -> XLSX
                if (inputExt == ".tsv")
                {
                    return ConvertTsvToXlsx(inputPath, outputPath);
                }

                // 3. JSON -> XLSX
                if (inputExt == ".json")
                {
                    return ConvertJsonToXlsx(inputPath, outputPath);
                }

                // 4. XML -> XLSX
                if (inputExt == ".xml")
                {
                    return ConvertXmlToXlsx(inputPath, outputPath);
                }

                // 3.5 Legacy Excel (.xls/.xlsm/.xlsb) -> XLSX
                if (inputExt == ".xls" || inputExt == ".xlsm" || inputExt == ".xlsb")
                {
                    // .xlsm and .xlsb share this branch with .xls, so none of them is byte-copied
                    // the way .xlsx is.
                    return ConvertXlsToXlsxViaLibreOffice(inputPath, outputPath, conversionOptions);
                }

                // 3.6 OpenDocument (.ods) -> XLSX
                if (inputExt == ".ods")
                {
                    return ConvertOdsToXlsxViaLibreOffice(inputPath, outputPath, conversionOptions);
                }
                
                // 5. HTML Tables -> XLSX
                if (inputExt == ".html" || inputExt == ".htm")
                {
                    return ConvertHtmlTableToXlsx(inputPath, outputPath);
                }
                
                // 6. Plain text files -> XLSX
                if (inputExt == ".txt" || PlainTextExtensions.Contains(inputExt))
                {
                    // ".txt" is tested before the PlainTextExtensions set; in both cases the file
                    // is read as UTF-8 and laid out by CreateXlsxFromText.
                    return ConvertTextToXlsx(inputPath, outputPath);
                }
                
                // 7. PDF with tables -> XLSX
                if (inputExt == ".pdf")
                {
                    // tempFolder may be null here; the PDF converter substitutes the system temp
                    // path.
                    return ConvertPdfToXlsxWithTables(inputPath, outputPath, tempFolder);
                }
                
                // --- Generic approach for all other input formats ---
                
                // First try direct text extraction
                string? extractedText = TryExtractPlainText(inputPath, inputExt, tempFolder, quality, 
                    layoutOption, fonts, preserveHyperlinks, optimizeImages);
                
                // Extraction yielding null or "" ends with false and no output file; any non-empty
                // text, even whitespace only, is written by CreateXlsxFromText.
                if (!string.IsNullOrEmpty(extractedText))
                {
                    return CreateXlsxFromText(outputPath, extractedText);
                }
                
                return false;
            }
            catch (Exception ex)
            {
                Selmelia.Modules.DocumentProcessor.ConversionErrorHandler.LogError("XLSX Output", ex, true);
                // A bare throw keeps the original stack trace, so the caller sees the logged
                // exception itself and never a false result for these failures.
                throw;
            }
        }

        // CSV to XLSX conversion using ClosedXML
        private static bool ConvertCsvToXlsx(string inputPath, string outputPath)
        {
            // The first record becomes a bold, grey header row, and every later field is typed
            // individually. Any exception, including a locked output file, returns false without
            // logging.
            try 
            {
                // Create a new Excel workbook with ClosedXML
                using var workbook = new ClosedXML.Excel.XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Sheet1");
                
                // The third argument turns on byte-order-mark detection, so a file with a BOM is
                // decoded by its mark and anything else as UTF-8.
                using var reader = new StreamReader(inputPath, Encoding.UTF8, true);
                // Setting MissingFieldFound and BadDataFound to null stops CsvHelper from throwing
                // on short rows or stray quotes, so irregular lines are read as far as they go
                // instead of failing the whole conversion.
                var config = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
                {
                    HasHeaderRecord = true,
                    MissingFieldFound = null,
                    BadDataFound = null
                };
                
                using var csv = new CsvHelper.CsvReader(reader, config);
                
                // Read all records
                int rowNum = 1;
                
                // Read header if exists
                if (csv.Read() && csv.ReadHeader())
                {
                    // On an empty file the first Read returns false, so no header is written and
                    // the data loop finds nothing; an empty Sheet1 is still saved.
                    var headers = csv.HeaderRecord;
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var cell = worksheet.Cell(rowNum, i + 1);
                        cell.Value = headers[i];  // Directly assign the string value
                        cell.Style.Font.Bold = true; // Make headers bold
                        cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray; // Add gray background
                    }
                    rowNum++;
                }
                
                // Process the rest of the rows
                while (csv.Read())
                {
                    // Parser.Count is the field count of the current record, so a row longer than
                    // the header spills into columns past it and a shorter one leaves its trailing
                    // cells empty.
                    for (int i = 0; i < csv.Parser.Count; i++)
                    {
                        string fieldValue = csv.GetField(i);
                        // Numbers are tried first with the invariant culture, so "3.5" and "1e3"
                        // become 3.5 and 1000. The DateTime attempt that follows uses the current
                        // culture, and text that fits neither stays a string; an empty field fails
                        // both and is stored as "".
                        var cell = worksheet.Cell(rowNum, i + 1);
                        
                        // Try to infer data type and cast to appropriate type
                        if (double.TryParse(fieldValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double numValue))
                            cell.Value = numValue;
                        else if (DateTime.TryParse(fieldValue, out DateTime dateValue))
                            cell.Value = dateValue;
                        else
                            cell.Value = fieldValue;  // Default to string
                    }
                    rowNum++;
                }
                
                // Save the workbook
                SafeAdjustColumns(worksheet);
                // Columns are sized before saving because widths are stored in the file; SaveAs
                // overwrites an existing file at outputPath.
                workbook.SaveAs(outputPath);
                
                return File.Exists(outputPath);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        // TSV (Tab-Separated Values) to XLSX conversion
        private static bool ConvertTsvToXlsx(string inputPath, string outputPath)
        {
            // The whole file is read into memory and each line is split on single tabs, so
            // "a\t\tb" gives three cells with an empty middle one; quotes are not interpreted.
            try
            {
                using var workbook = new ClosedXML.Excel.XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Sheet1");
                
                // TSV is just tab-delimited, we can read it directly
                var lines = File.ReadAllLines(inputPath, Encoding.UTF8);
                // Row 1 is styled as a header whatever it contains. Every line, blank ones
                // included, takes a row, and a blank line yields one empty cell.
                int rowNum = 1;
                
                foreach (var line in lines)
                {
                    var fields = line.Split('\t');
                    for (int i = 0; i < fields.Length; i++)
                    {
                        // Each field is trimmed before type inference, which follows the CSV
                        // order: invariant double, then current-culture DateTime, then text.
                        string value = fields[i].Trim();
                        var cell = worksheet.Cell(rowNum, i + 1);
                        
                        // Try to infer data type
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double numValue))
                            cell.Value = numValue;
                        else if (DateTime.TryParse(value, out DateTime dateValue))
                            cell.Value = dateValue;
                        else
                            cell.Value  = value;
                        
                        // Style header row
                        if (rowNum == 1)
                        {
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;
                        }
                    }
                    rowNum++;
                }
                
                SafeAdjustColumns(worksheet);
                workbook.SaveAs(outputPath);
                return File.Exists(outputPath);
            }
            catch
            {
                return false;
            }
        }

        // JSON to XLSX conversion
        private static bool ConvertJsonToXlsx(string inputPath, string outputPath)
        {
            // The whole document is parsed with JToken.Parse into a single "Data" sheet; malformed
            // JSON throws inside the try and yields false.
            try
            {
                string jsonContent = File.ReadAllText(inputPath, Encoding.UTF8);
                var jsonToken = JToken.Parse(jsonContent);
                
                using var workbook = new ClosedXML.Excel.XLWorkbook();
                
                // Handle different JSON structures
                if (jsonToken is JArray array && array.Count > 0)
                {
                    // Array of objects - convert to table
                    var worksheet = workbook.Worksheets.Add("Data");
                    // A non-empty array becomes a table. An empty array is not a JObject either,
                    // so it falls to the last branch and "[]" is written into A1.
                    ConvertJsonArrayToWorksheet(worksheet, array);
                }
                else if (jsonToken is JObject obj)
                {
                    // Single object - create key-value pairs
                    var worksheet = workbook.Worksheets.Add("Data");
                    // A single object becomes a two-column Property/Value list.
                    ConvertJsonObjectToWorksheet(worksheet, obj);
                }
                else
                {
                    // Simple value or empty
                    var worksheet = workbook.Worksheets.Add("Data");
                    // A scalar lands in A1 as text; a JSON string "abc" is written as abc, without
                    // quotes.
                    worksheet.Cell(1, 1).Value  = jsonToken.ToString();
                }
                
                // Only the array and object helpers size columns; the scalar branch saves with
                // default widths.
                workbook.SaveAs(outputPath);
                return File.Exists(outputPath);
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Builds one column per distinct property name found in any object of the array, then one
        /// row per array item, starting at row 2.
        /// </summary>
        private static void ConvertJsonArrayToWorksheet(ClosedXML.Excel.IXLWorksheet worksheet, JArray array)
        {
            if (array.Count == 0) return;
            
            // Get all unique property names for headers
            var headers = new HashSet<string>();
            // Names are gathered from every object, not just the first, so [{"a":1},{"b":2}] gives
            // columns a and b, each row filled only where its object has that name. Repeated names
            // merge into one column, and names are compared case-sensitively.
            foreach (var item in array)
            {
                if (item is JObject obj)
                {
                    foreach (var prop in obj.Properties())
                    {
                        headers.Add(prop.Name);
                    }
                }
            }
            
            var headerList = headers.ToList();
            
            // Write headers
            for (int colIndex = 0; colIndex < headerList.Count; colIndex++)
            {
                var cell = worksheet.Cell(1, colIndex + 1);
                cell.Value  = headerList[colIndex];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;
            }
            
            // Write data rows
            int rowIndex = 2;
            foreach (var item in array)
            {
                // A non-object item such as a number or a nested array gets a row of its own,
                // written as text into column 1 under whatever header sits there, so [1,{"a":2}]
                // puts "1" in row 2 and 2 in row 3.
                if (item is JObject obj)
                {
                    for (int colIndex = 0; colIndex < headerList.Count; colIndex++)
                    {
                        var cell = worksheet.Cell(rowIndex, colIndex + 1);
                        
                        // A missing property leaves the cell empty rather than writing a
                        // placeholder.
                        if (obj.TryGetValue(headerList[colIndex], out JToken token))
                        {
                            SetCellValueFromJToken(cell, token);
                        }
                    }
                    rowIndex++;
                }
                else
                {
                    // Handle non-object array items
                    worksheet.Cell(rowIndex, 1).Value = item.ToString();
                    rowIndex++;
                }
            }
            
            SafeAdjustColumns(worksheet);
        }
        
        /// <summary>
        /// Writes one row per top-level property; nested values are not expanded but reduced to
        /// compact JSON by SetCellValueFromJToken. The header cells are bold but, unlike the table
        /// paths, get no grey fill.
        /// </summary>
        private static void ConvertJsonObjectToWorksheet(ClosedXML.Excel.IXLWorksheet worksheet, JObject obj)
        {
            // Add headers
            worksheet.Cell(1, 1).Value  = "Property";
            worksheet.Cell(1, 1).Style.Font.Bold = true;
            worksheet.Cell(1, 2).Value  = "Value";
            worksheet.Cell(1, 2).Style.Font.Bold = true;
            
            int rowIndex = 2;
            foreach (var prop in obj.Properties())
            {
                worksheet.Cell(rowIndex, 1).Value  = prop.Name;
                SetCellValueFromJToken(worksheet.Cell(rowIndex, 2), prop.Value);
                rowIndex++;
            }
            
            SafeAdjustColumns(worksheet);
        }
        
        /// <summary>
        /// Maps a token to a typed cell value, so numbers, booleans and dates stay sortable in the
        /// sheet instead of becoming text.
        /// </summary>
        private static void SetCellValueFromJToken(ClosedXML.Excel.IXLCell cell, JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Integer:
                    // Integers are read as long and floats as double.
                    cell.Value  = token.Value<long>();
                    break;
                case JTokenType.Float:
                    cell.Value  = token.Value<double>();
                    break;
                case JTokenType.Boolean:
                    cell.Value  = token.Value<bool>();
                    break;
                // Date tokens appear when Newtonsoft's default date handling recognised an
                // ISO-style string during parsing.
                case JTokenType.Date:
                    cell.Value = token.Value<DateTime>();
                    break;
                case JTokenType.Null:
                    // JSON null becomes an empty string, which gives a blank-looking cell.
                    cell.Value  = "";
                    break;
                case JTokenType.Array:
                case JTokenType.Object:
                    // For complex objects/arrays, serialize as JSON string
                    cell.Value = token.ToString(Newtonsoft.Json.Formatting.None);
                    break;
                default:
                    // The remaining types, strings among them, fall back to ToString, which for a
                    // string token gives the bare text without quotes.
                    cell.Value = token.ToString();
                    break;
            }
        }
        
        // XML to XLSX conversion
        private static bool ConvertXmlToXlsx(string inputPath, string outputPath)
        {
            // Each direct child of the root is treated as one row, and the union of its
            // child-element names and attribute names becomes the columns.
            try
            {
                // XDocument.Load reads from the path and throws on malformed XML, which the catch
                // turns into false.
                var xDoc = XDocument.Load(inputPath);
                var root = xDoc.Root;
                
                using var workbook = new ClosedXML.Excel.XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Data");
                
                if (root != null)
                {
                    // Analyze the XML structure to find repeating elements
                    var childElements = root.Elements().ToList();
                    
                    // A root with no child elements falls to the else branch, and its whole text
                    // goes into A1; if Root is null the sheet stays empty but is still saved.
                    if (childElements.Count > 0)
                    {
                        // Get all attribute and element names for headers
                        var headers = new HashSet<string>();
                        
                        foreach (var element in childElements)
                        {
                            // Add element names
                            foreach (var child in element.Elements())
                            {
                                // Only local names are used, so elements from different namespaces
                                // that share a local name share a column.
                                headers.Add(child.Name.LocalName);
                            }
                            
                            // Add attribute names with @ prefix
                            foreach (var attr in element.Attributes())
                            {
                                // The "@" prefix keeps attributes apart from child elements of the
                                // same name, so <row id="1"><id>7</id></row> gives columns "id"
                                // and "@id". XML names cannot start with "@", so the prefix never
                                // clashes with an element name.
                                headers.Add("@" + attr.Name.LocalName);
                            }
                        }
                        
                        var headerList = headers.ToList();
                        
                        // Write headers
                        for (int i = 0; i < headerList.Count; i++)
                        {
                            var cell = worksheet.Cell(1, i + 1);
                            cell.Value  = headerList[i];
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;
                        }
                        
                        // Write data rows
                        int rowIndex = 2;
                        foreach (var element in childElements)
                        {
                            for (int colIndex = 0; colIndex < headerList.Count; colIndex++)
                            {
                                string header = headerList[colIndex];
                                // Only the first child with a matching local name is used, and its
                                // Value joins all of its descendant text, so
                                // <row><v>1</v><v>2</v></row> yields 1 for column v. An absent
                                // element or attribute gives "".
                                string value = "";
                                
                                // Removing the "@" recovers the attribute name, which is then
                                // looked up as an attribute in no namespace.
                                if (header.StartsWith("@"))
                                {
                                    // Attribute
                                    var attrName = header.Substring(1);
                                    value = element.Attribute(attrName)?.Value ?? "";
                                }
                                else
                                {
                                    // Element
                                    value = element.Elements().FirstOrDefault(e => e.Name.LocalName == header)?.Value ?? "";
                                }
                                
                                // Values are tried only as invariant-culture doubles, with no date
                                // detection; everything else is stored as text.
                                var cell = worksheet.Cell(rowIndex, colIndex + 1);
                                
                                // Try to infer data type
                                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double numValue))
                                    cell.Value = numValue;
                                else
                                    cell.Value = value;
                            }
                            rowIndex++;
                        }
                    }
                    else
                    {
                        // Simple XML with just a root element
                        worksheet.Cell(1, 1).Value = root.Value;
                    }
                }
                
                SafeAdjustColumns(worksheet);
                workbook.SaveAs(outputPath);
                return File.Exists(outputPath);
            }
            catch
            {
                return false;
            }
        }

        // Legacy Excel to XLSX conversion using ExcelDataReader
        private static bool ConvertLegacyExcelToXlsx(string inputPath, string outputPath)
        {
            // Reads every sheet of an Excel file with ExcelDataReader into a DataSet, then copies
            // each table into a ClosedXML sheet cell by cell, keeping doubles, dates and booleans
            // typed.
            try
            {
                // ExcelDataReader requires registering the encoding provider for some code pages
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                using (var stream = File.Open(inputPath, FileMode.Open, FileAccess.Read))
                {
                    // CreateReader chooses the reader from the stream's content; a format it
                    // cannot read throws and ends in false.
                    using (var reader = ExcelReaderFactory.CreateReader(stream))
                    {
                        // UseHeaderRow set to false keeps the first spreadsheet row as data, so
                        // row 1 of the output matches row 1 of the source instead of becoming
                        // column names.
                        var result = reader.AsDataSet(new ExcelDataSetConfiguration
                        {
                            ConfigureDataTable = _ => new ExcelDataTableConfiguration
                            {
                                UseHeaderRow = false
                            }
                        });

                        using (var workbook = new ClosedXML.Excel.XLWorkbook())
                        {
                            foreach (System.Data.DataTable table in result.Tables)
                            {
                                // Worksheet names are limited to 31 chars and cannot contain special chars
                                string safeSheetName = string.IsNullOrWhiteSpace(table.TableName) ? "Sheet1" : table.TableName;
                                // Strips the characters \ / * ? : [ ], so "Q1/Q2 [draft]" becomes
                                // "Q1Q2 draft".
                                safeSheetName = System.Text.RegularExpressions.Regex.Replace(safeSheetName, @"[\\/*?:\[\]]", "");
                                // Names longer than the 31-character limit are cut after the 31st
                                // character.
                                if (safeSheetName.Length > 31) safeSheetName = safeSheetName.Substring(0, 31);
                                // A name made only of stripped characters would be empty, so
                                // "Sheet" is used instead.
                                if (string.IsNullOrWhiteSpace(safeSheetName)) safeSheetName = "Sheet";

                                var worksheet = workbook.Worksheets.Add(safeSheetName);

                                for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
                                {
                                    for (int colIndex = 0; colIndex < table.Columns.Count; colIndex++)
                                    {
                                        var val = table.Rows[rowIndex][colIndex];
                                        var cell = worksheet.Cell(rowIndex + 1, colIndex + 1);

                                        // Both null and DBNull, which marks an empty source cell,
                                        // are written as an empty string.
                                        if (val == null || val == DBNull.Value)
                                        {
                                            cell.Value = "";
                                        }
                                        else if (val is double dVal)
                                        {
                                            cell.Value = dVal;
                                        }
                                        else if (val is DateTime dtVal)
                                        {
                                            cell.Value = dtVal;
                                        }
                                        else if (val is bool bVal)
                                        {
                                            cell.Value = bVal;
                                        }
                                        else
                                        {
                                            // Any other type, strings included, is stored through
                                            // ToString, and therefore as text.
                                            cell.Value = val.ToString();
                                        }
                                    }
                                }

                                // Columns are sized per sheet inside the loop, and the workbook is
                                // saved once after all tables.
                                SafeAdjustColumns(worksheet);
                            }

                            workbook.SaveAs(outputPath);
                        }
                    }
                }

                return File.Exists(outputPath);
            }
            catch
            {
                return false;
            }
        }
        
        // HTML Table to XLSX conversion
private static bool ConvertHtmlTableToXlsx(string inputPath, string outputPath)
{
    // Builds one sheet per <table> element, or a single "Content" sheet of text lines when the
    // page has no table.
    try
    {
        // Read the HTML content
        string htmlContent = File.ReadAllText(inputPath, Encoding.UTF8);
        var htmlDoc = new HtmlAgilityPack.HtmlDocument();
        // LoadHtml accepts malformed markup without throwing, so broken HTML still produces a
        // workbook.
        htmlDoc.LoadHtml(htmlContent);
        
        // Create Excel workbook
        using var workbook = new ClosedXML.Excel.XLWorkbook();
        
        // Find all tables in the document
        var tables = htmlDoc.DocumentNode.SelectNodes("//table");
        
        // SelectNodes returns null when nothing matches, hence the null check alongside the count.
        if (tables == null || tables.Count == 0)
        {
            // No tables found, create a simple worksheet with text content
            var worksheet = workbook.Worksheets.Add("Content");
            // InnerText joins the text nodes without adding breaks between elements, so only
            // newlines already in the source separate rows; entities such as "&amp;" are left as
            // written on this path.
            var textContent = htmlDoc.DocumentNode.InnerText;
            
            // Split by lines and write to worksheet
            var lines = textContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            int row = 1;
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                // Lines are trimmed and whitespace-only ones skipped, so indentation and blank
                // lines produce no empty rows.
                if (!string.IsNullOrWhiteSpace(trimmedLine))
                {
                    worksheet.Cell(row, 1).Value = trimmedLine;
                    row++;
                }
            }
        }
        else
        {
            // Process each table
            int tableCount = 1;
            foreach (var table in tables)
            {
                // Sheets are named by position, Table1, Table2 and so on, in document order.
                string sheetName = $"Table{tableCount}";
                var worksheet = workbook.Worksheets.Add(sheetName);
                
                // Get all rows
                var rows = table.SelectNodes(".//tr");
                // ".//tr" finds rows at any depth under the table, including those inside thead or
                // tbody.
                if (rows != null)
                {
                    int rowIndex = 1;
                    foreach (var row in rows)
                    {
                        // Get all cells in the row (both td and th)
                        var cells = row.SelectNodes(".//td|.//th");
                        // A row with no td or th leaves an empty row in the sheet, because
                        // rowIndex still advances below.
                        if (cells != null)
                        {
                            // Cells are placed left to right in source order. colspan and rowspan
                            // are not read, so a spanning cell takes only one column and later
                            // cells move left.
                            int colIndex = 1;
                            foreach (var cell in cells)
                            {
                                // DeEntitize turns entities such as "&amp;" back into their
                                // characters before the value is trimmed and parsed.
                                string cellText = HtmlEntity.DeEntitize(cell.InnerText).Trim();
                                // The number parse uses the current culture, unlike the invariant
                                // parse on the CSV path, so the result for a string such as "1,5"
                                // depends on the machine's culture settings.
                                var excelCell = worksheet.Cell(rowIndex, colIndex);
                                
                                // Try to parse as number
                                if (double.TryParse(cellText, out double numValue))
                                    excelCell.Value = numValue;
                                else
                                    excelCell.Value = cellText;
                                
                                // Make headers bold
                                if (cell.Name.ToLowerInvariant() == "th" || rowIndex == 1)
                                {
                                    // Header styling goes to every th cell and to every cell of
                                    // the first row, so a table whose first row uses td still gets
                                    // a header look.
                                    excelCell.Style.Font.Bold = true;
                                    excelCell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;
                                }
                                
                                colIndex++;
                            }
                        }
                        rowIndex++;
                    }
                }
                
                // Columns are sized for each table sheet; the text-only fallback sheet is saved
                // with default widths.
                SafeAdjustColumns(worksheet);
                tableCount++;
            }
        }
        
        workbook.SaveAs(outputPath);
        return File.Exists(outputPath);
    }
    catch
    {
        return false;
    }
}

// Plain text to XLSX conversion
private static bool ConvertTextToXlsx(string inputPath, string outputPath)
{
    // Reads the file as UTF-8 and hands it to CreateXlsxFromText; unlike most converters here, a
    // failure is logged before false is returned.
    try
    {
        string textContent = File.ReadAllText(inputPath, Encoding.UTF8);
        return CreateXlsxFromText(outputPath, textContent);
    }
    catch(Exception ex)
    {
        Selmelia.Modules.DocumentProcessor.ConversionErrorHandler.LogError("XLSX Output", ex, true);
        return false;
    }
}

// PDF to XLSX with table detection
private static bool ConvertPdfToXlsxWithTables(string inputPath, string outputPath, string tempFolder)
{
    // ExtractPdfPagesWithImages supplies the pages, and a null tempFolder is replaced by the
    // system temp path.
    try
    {
        // Extract text per page with images
        var pages = ExtractPdfPagesWithImages(inputPath, tempFolder ?? Path.GetTempPath());
        
        if (pages.Count == 0)
        {
            // A PDF that yields no pages gives false and no output file.
            return false;
        }
        
        using var workbook = new ClosedXML.Excel.XLWorkbook();
        
        // Create a worksheet for each PDF page
        foreach (var page in pages)
        {
            // A single-page PDF gets "Sheet1"; with more pages, each sheet is named after its page
            // number, such as "Page 3".
            string sheetName = pages.Count > 1 ? $"Page {page.PageNumber}" : "Sheet1";
            var worksheet = workbook.Worksheets.Add(sheetName);
            
            // Try to detect and preserve table structure
            int currentRow = 1;
            // The structured path is taken only when some element carries a table or non-image
            // text; a page whose elements are all images falls through to the raw-text split
            // below.
            if (page.Elements != null && page.Elements.Any(e => e.Table != null || (e.Image == null && !string.IsNullOrWhiteSpace(e.Text))))
            {
                foreach (var element in page.Elements)
                {
                    if (element.Table != null && element.Table.Rows != null)
                    {
                        // Each table row fills one sheet row from column 1, with null cells
                        // written as "". The extra increment after the table leaves one blank row
                        // before the next element. Values stay text, with no number inference.
                        foreach (var rowData in element.Table.Rows)
                        {
                            int currentCol = 1;
                            foreach (var cellData in rowData)
                            {
                                worksheet.Cell(currentRow, currentCol).Value = cellData ?? string.Empty;
                                currentCol++;
                            }
                            currentRow++;
                        }
                        currentRow++;
                    }
                    else if (element.Image == null && !string.IsNullOrWhiteSpace(element.Text))
                    {
                        // Text elements go into column 1, one per row; image elements are skipped
                        // here and only counted in the note below.
                        worksheet.Cell(currentRow, 1).Value = element.Text;
                        currentRow++;
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(page.Text))
            {
                // No structured elements found, try to detect tables from text
                var lines = page.Text.Split(new[] { '\r','\n' }, StringSplitOptions.RemoveEmptyEntries);
                
                // A line counts as tabular when it has a tab or a run of two or more whitespace
                // characters, and it is split on those runs, so "Item   Qty\t5" becomes Item, Qty
                // and 5 in three columns.
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    
                    // Try to detect if this line is tabular data
                    // Look for patterns like multiple tabs or spaces
                    if (line.Contains("\t") || System.Text.RegularExpressions.Regex.IsMatch(line, @"\s{2,}"))
                    {
                        // This might be tabular data
                        var parts = System.Text.RegularExpressions.Regex.Split(line, @"\t+|\s{2,}");
                        int col = 1;
                        foreach (var part in parts)
                        {
                            // Empty pieces, such as the one from leading spaces, are dropped, and
                            // col advances only for kept pieces, so columns stay packed from
                            // column 1.
                            if (!string.IsNullOrWhiteSpace(part))
                            {
                                worksheet.Cell(currentRow, col).Value = part.Trim();
                                col++;
                            }
                        }
                    }
                    else
                    {
                        // Regular text line
                        worksheet.Cell(currentRow, 1).Value = line.Trim();
                    }
                    
                    // Every non-blank line takes exactly one row, tabular or not.
                    currentRow++;
                }
            }
            
            // Add note about images if any were found
            if (page.Images.Count > 0)
            {
                // The increment leaves one blank row between the content and the italic grey note
                // about images.
                currentRow++;
                worksheet.Cell(currentRow, 1).Value = $"[Note: Page {page.PageNumber} contains {page.Images.Count} image(s) - images not embedded in spreadsheet]";
                worksheet.Cell(currentRow, 1).Style.Font.Italic = true;
                worksheet.Cell(currentRow, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.Gray;
            }

            SafeAdjustColumns(worksheet);
        }
        
        // The images are cleaned up only after the workbook has been saved.
        workbook.SaveAs(outputPath);
        
        // Clean up temp images after saving
        CleanupTempImages(pages);
        
        // Success means the output file exists; the cleanup above runs before this check.
        return File.Exists(outputPath);
    }
    catch
    {
        return false;
    }
}

        // Auto-fit columns with limits to avoid extremely wide or narrow columns
        private static void SafeAdjustColumns(ClosedXML.Excel.IXLWorksheet worksheet)
        {
            // A null worksheet is a no-op.
            if (worksheet == null) return;
            try
            {
                // AdjustToContents sizes each column from its cell text. Only
                // UnauthorizedAccessException and IOException are caught, so any other exception
                // propagates to the converter, whose own catch decides the result.
                worksheet.Columns().AdjustToContents();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                // Fallback: compute rough widths manually for used columns
                try
                {
                    // The fallback treats character count as width: the longest text plus 2, at
                    // least 8 and at most 80. A 3-character longest value gives 5, raised to 8; 20
                    // characters give 22; 120 give 80. A failure inside this fallback is
                    // swallowed, leaving the remaining columns at their current widths.
                    foreach (var column in worksheet.ColumnsUsed())
                    {
                        var maxLen = 0;
                        foreach (var cell in column.CellsUsed())
                        {
                            // GetString returns the cell value as a string, so numbers and dates
                            // are measured by the length of their string form.
                            var text = cell.GetString();
                            if (!string.IsNullOrEmpty(text))
                                maxLen = Math.Max(maxLen, text.Length);
                        }
                        // Chars to pseudo width
                        column.Width = Math.Min(Math.Max(maxLen + 2, 8), 80);
                    }
                }
                catch { }
            }
        }

        // Create an XLSX from plain text content with best-effort delimiter detection
        private static bool CreateXlsxFromText(string outputPath, string text)
        {
            // Lays text out one line per row. Tab-separated lines are split into columns,
            // comma-separated lines are split only when they contain no space, and anything else
            // goes whole into column 1; every cell is text.
            try
            {
                using var workbook = new ClosedXML.Excel.XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Sheet1");

                // StringSplitOptions.None keeps empty lines, so blank lines become empty rows and
                // text ending in a newline ends with one empty row.
                var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                int row = 1;

                foreach (var raw in lines)
                {
                    var line = raw;
                    // Tabs take priority over commas, so "a,b\tc" gives "a,b" and "c"; tab pieces
                    // are not trimmed.
                    if (line.Contains('\t'))
                    {
                        var parts = line.Split('\t');
                        for (int col = 0; col < parts.Length; col++)
                            worksheet.Cell(row, col + 1).Value = parts[col];
                    }
                    else if (line.Contains(',') && !line.Contains(' '))
                    {
                        // Commas split only when the line contains no space character, so "1,2,3"
                        // fills three cells while "Smith, John" stays whole in column 1; comma
                        // pieces are trimmed.
                        var parts = line.Split(',');
                        for (int col = 0; col < parts.Length; col++)
                            worksheet.Cell(row, col + 1).Value = parts[col].Trim();
                    }
                    else
                    {
                        // raw and line hold the same string, so the untrimmed line is written,
                        // leading spaces included.
                        worksheet.Cell(row, 1).Value = raw;
                    }
                    row++;
                }

                SafeAdjustColumns(worksheet);
                workbook.SaveAs(outputPath);
                return File.Exists(outputPath);
            }
            catch (Exception ex)
            {
                // Errors here, including those from SaveAs, are logged and turned into false
                // rather than rethrown.
                Selmelia.Modules.DocumentProcessor.ConversionErrorHandler.LogError("XLSX Output", ex, true);
                return false;
            }
        }

    }
}
