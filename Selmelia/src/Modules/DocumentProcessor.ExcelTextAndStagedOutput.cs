/*
 * Turns spreadsheets into tab-separated text or CSV, writes placeholder files for empty inputs,
 * checks produced files, and builds DOCM, PPS, ODP and eBook outputs from an intermediate file in
 * the temp folder. For .xlsx, text extraction uses ClosedXML first and falls back to reading the
 * package XML directly if that throws; .xls goes through ExcelDataReader. Each Handle*Output
 * method picks a staging route by input extension, writes the intermediate under a fixed name in
 * tempFolder, then passes it to a final step. Inputs without a direct route reach that stage
 * through TryExtractPlainText. The Handle methods report failure through
 * ConversionErrorHandler.LogError and a false return, while the validators, CSV export and .xls
 * extraction throw to their caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Markdig;
using HtmlAgilityPack;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using PdfiumViewer;
using SharpCompress.Archives;
using SharpCompress.Common;
using ExcelDataReader;
using ClosedXML.Excel;

namespace Selmelia.Modules
{
    /// <summary>
    /// Document processing module for handling various document formats
    /// </summary>
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Throws unless the output file starts with the four-byte OLE compound document signature;
        /// outputExt is used only in the error message.
        /// </summary>
        private static void ValidateOleCompoundOutput(string outputPath, string outputExt)
        {
            var signature = new byte[] { 0xD0, 0xCF, 0x11, 0xE0 };
            var actual = new byte[4];

            using var stream = File.OpenRead(outputPath);
            // A file shorter than four bytes fails the check the same way as a file with the wrong
            // leading bytes.
            if (stream.Read(actual, 0, 4) < 4 || !actual.SequenceEqual(signature))
            {
                throw new InvalidDataException($"Output {outputExt} file is not a valid OLE compound document.");
            }
        }

        /// <summary>
        /// Rejects a text output that is empty or holds only whitespace, for example a file
        /// containing just "\n".
        /// </summary>
        private static void ValidateTextLikeOutput(string outputPath)
        {
            var content = File.ReadAllText(outputPath);
            if (string.IsNullOrWhiteSpace(content))
            {
                throw new InvalidDataException("Output text document contains no readable content.");
            }
        }

        /// <summary>
        /// Reads the input as text in the encoding chosen from its byte order mark, then keeps only
        /// characters that look like text. It returns null when reading throws or when fewer than
        /// 101 characters survive the filter. A caller can therefore treat null as "nothing usable"
        /// without needing to catch anything.
        /// </summary>
        private static string? AttemptCorruptedFileRecovery(string inputPath, string inputExt)
        {
            try
            {
                // For corrupted files, try to extract whatever readable content remains
                var encoding = DetectFileEncoding(inputPath);
                var rawContent = File.ReadAllText(inputPath, encoding);

                // If we can read some content, return it with a warning
                if (!string.IsNullOrEmpty(rawContent))
                {
                    // Filter out obvious binary/garbage characters
                    var cleanContent = new StringBuilder();
                    // Filter trace: tab, CR and LF pass as whitespace, 'A' (65) passes as
                    // printable ASCII, and 'é' (233) passes as 160 or above. NUL (0), DEL (127)
                    // and the 128–159 range are dropped.
                    foreach (char c in rawContent)
                    {
                        // Keep printable ASCII, Unicode beyond the control range, and whitespace
                        if (char.IsWhiteSpace(c) ||
                            (c >= 32 && c <= 126) ||
                            c >= 160)
                        {
                            cleanContent.Append(c);
                        }
                    }

                    var result = cleanContent.ToString();
                    // Example: 100 kept characters return null, and 101 return the text.
                    if (result.Length > 100) // Only return if we got substantial content
                    {
                        return result;
                    }
                }
            }
            catch (Exception)
            {
                // Recovery failed
            }

            return null;
        }

        /// <summary>
        /// Looks only at the first four bytes. A file shorter than that leaves the remaining bytes
        /// zero, so no mark matches and UTF-8 is returned.
        /// </summary>
        private static System.Text.Encoding DetectFileEncoding(string filePath)
        {
            // Quick encoding detection based on BOM
            var buffer = new byte[4];
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // The read count is not checked, because unread positions simply stay zero in the
                // freshly allocated buffer.
                stream.Read(buffer, 0, 4);
            }

            // Check for BOM
            if (buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
                return System.Text.Encoding.UTF8;
            // This test runs before the four-byte test, so any file beginning FF FE resolves to
            // UTF-16 little-endian.
            if (buffer[0] == 0xFF && buffer[1] == 0xFE)
                return System.Text.Encoding.Unicode;
            if (buffer[0] == 0xFE && buffer[1] == 0xFF)
                return System.Text.Encoding.BigEndianUnicode;
            if (buffer[0] == 0x00 && buffer[1] == 0x00 && buffer[2] == 0xFE && buffer[3] == 0xFF)
                return System.Text.Encoding.UTF32;

            // Default to UTF-8 for most text files
            return System.Text.Encoding.UTF8;
        }

        /// <summary>
        /// Writes a minimal output chosen by the lowercased output extension and returns true once
        /// it has been written. Returns false for any extension not listed and also when writing
        /// throws, so the caller can go on to its normal conversion path in both cases. The input
        /// path and input extension do not affect the result.
        /// </summary>
        private static async Task<bool> HandleEmptyFileConversion(string inputPath, string outputPath, string inputExt, string outputExt)
        {
            try
            {
                switch (outputExt.ToLower())
                {
                    case ".txt":
                    case ".md":
                        // Create empty but valid text file
                        File.WriteAllText(outputPath, "\n");
                        return true;

                    case ".htm":
                    case ".html":
                        // Create minimal valid HTML
                        File.WriteAllText(outputPath,
                            "<!DOCTYPE html>\n<html>\n<head>\n<title></title>\n</head>\n<body>\n</body>\n</html>");
                        return true;

                    case ".xml":
                        // Create minimal valid XML
                        File.WriteAllText(outputPath,
                            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<root></root>");
                        return true;

                    case ".json":
                        // Create minimal valid JSON
                        File.WriteAllText(outputPath, "{}");
                        return true;

                    // A header-only CSV, so the file has one row instead of being zero bytes long.
                    case ".csv":
                        // Create empty CSV with header
                        File.WriteAllText(outputPath, "Column1\n");
                        return true;

                    case ".yml":
                    case ".yaml":
                        // Create minimal valid YAML
                        File.WriteAllText(outputPath, "---\n");
                        return true;

                    // The Office and PDF placeholders are built by the helpers below, which
                    // complete synchronously.
                    case ".pdf":
                        await CreateEmptyPdf(outputPath);
                        return true;

                    case ".docx":
                        await CreateEmptyDocx(outputPath);
                        return true;

                    case ".xlsx":
                        await CreateEmptyXlsx(outputPath);
                        return true;

                    case ".pptx":
                        await CreateEmptyPptx(outputPath);
                        return true;

                    default:
                        return false; // Let normal conversion handle other cases
                }
            }
            catch (Exception)
            {
                return false; // Fall back to normal conversion
            }
        }

        /// <summary>
        /// Saves a PdfSharp document with one blank page, so the result opens as a normal one-page
        /// PDF.
        /// </summary>
        private static async Task CreateEmptyPdf(string outputPath)
        {
            // Create minimal valid PDF
            var document = new PdfSharp.Pdf.PdfDocument();
            document.AddPage();
            document.Save(outputPath);
            // There is nothing to await; this only satisfies the async signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Creates a Word package holding a main document part with an empty body. Disposing the
        /// package at the end of the method is what writes it to outputPath.
        /// </summary>
        private static async Task CreateEmptyDocx(string outputPath)
        {
            using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(outputPath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
            var mainPart = doc.AddMainDocumentPart();
            mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(
                new DocumentFormat.OpenXml.Wordprocessing.Body()
            );
            await Task.CompletedTask;
        }

        /// <summary>
        /// Adds a single worksheet named Sheet1 before saving, so the saved workbook contains a
        /// sheet.
        /// </summary>
        private static async Task CreateEmptyXlsx(string outputPath)
        {
            using var workbook = new ClosedXML.Excel.XLWorkbook();
            workbook.Worksheets.Add("Sheet1");
            workbook.SaveAs(outputPath);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Any exception from CreatePresentationFile propagates to HandleEmptyFileConversion, which
        /// turns it into a false return.
        /// </summary>
        private static async Task CreateEmptyPptx(string outputPath)
        {
            // The package that text presentations start from (slide master, layout, theme and
            // slide size), with no slides.
            using var presentationDocument = CreatePresentationFile(outputPath, out _);

            await Task.CompletedTask;
        }

        /// <summary>
        /// Renders each chosen worksheet as a "=== Sheet: name ===" header followed by one
        /// tab-separated line per row. When ClosedXML cannot open the file, or anything in this
        /// loop throws, the whole result comes from ExtractXlsxTextBasic instead. Text already
        /// built for earlier sheets is discarded in that case.
        /// </summary>
        private static string ExtractXlsxTextEnhanced(string inputPath, bool preserveFormulas, bool processAllSheets, List<string> selectedSheets)
        {
            var output = new StringBuilder();

            try
            {
                using var workbook = new ClosedXML.Excel.XLWorkbook(inputPath);
                var sheetsToProcess = processAllSheets
                    ? workbook.Worksheets.ToList()
                    : workbook.Worksheets.Where(ws => selectedSheets.Contains(ws.Name)).ToList();

                // If the selection names no existing sheet, every sheet is output rather than
                // returning only headers.
                if (!sheetsToProcess.Any())
                {
                    sheetsToProcess = workbook.Worksheets.ToList(); // Fallback to all sheets
                }

                foreach (var worksheet in sheetsToProcess)
                {
                    output.AppendLine($"=== Sheet: {worksheet.Name} ===");
                    output.AppendLine();

                    // A sheet with no used cells gets its header and one blank line but none of
                    // the trailing spacing added below.
                    var range = worksheet.RangeUsed();
                    if (range != null)
                    {
                        var lastRow = range.LastRow().RowNumber();
                        var lastColumn = range.LastColumn().ColumnNumber();

                        // The loops start at row 1 and column 1 instead of at the used range's
                        // start. Example: used range B3:D5 gives rows 1–5 and columns 1–4, with
                        // rows 1–2 dropped as blank and each kept row beginning with an empty
                        // field for column A.
                        for (int row = 1; row <= lastRow; row++)
                        {
                            var rowValues = new List<string>();
                            for (int col = 1; col <= lastColumn; col++)
                            {
                                var cell = worksheet.Cell(row, col);
                                string cellValue = "";

                                // With formulas preserved, a formula cell prints its formula text,
                                // then " = ", then the cell's value; every other cell uses its
                                // formatted display string.
                                if (preserveFormulas && cell.HasFormula)
                                {
                                    cellValue = $"{cell.FormulaA1} = {cell.Value}";
                                }
                                else
                                {
                                    cellValue = cell.GetFormattedString();
                                }

                                rowValues.Add(cellValue);
                            }

                            // Rows whose values are all empty or whitespace are left out, so blank
                            // lines in the grid do not appear in the text.
                            if (rowValues.Any(v => !string.IsNullOrWhiteSpace(v)))
                            {
                                output.AppendLine(string.Join("\t", rowValues));
                            }
                        }

                        output.AppendLine();
                        output.AppendLine();
                    }
                }
            }
            catch (Exception)
            {
                // Fallback to basic extraction
                return ExtractXlsxTextBasic(inputPath);
            }

            return output.ToString();
        }

        /// <summary>
        /// Reads the .xlsx zip package directly without ClosedXML. It resolves shared-string
        /// indexes itself and prints each worksheet part's rows as tab-separated lines, with a
        /// blank line after each part. There are no sheet headers. Any exception propagates to the
        /// caller.
        /// </summary>
        private static string ExtractXlsxTextBasic(string inputPath)
        {
            var output = new StringBuilder();

            try
            {
                using var archive = ZipFile.OpenRead(inputPath);

                // Read shared strings
                var sharedStrings = new List<string>();
                var sharedStringsEntry = archive.GetEntry("xl/sharedStrings.xml");
                if (sharedStringsEntry != null)
                {
                    using var stream = sharedStringsEntry.Open();
                    var doc = XDocument.Load(stream);
                    XNamespace ns = doc.Root!.Name.Namespace;

                    // Each shared-string item joins its plain <t> text with the <t> text inside
                    // rich-text runs. Example: runs "Hel" and "lo" give "Hello".
                    sharedStrings = doc.Root!.Elements(ns + "si").Select(si => string.Concat(si.Elements(ns + "t").Concat(si.Elements(ns + "r").Elements(ns + "t")).Select(e => e.Value))).ToList();
                }

                // Read worksheets
                foreach (var entry in archive.Entries
                    .Where(e => e.FullName.StartsWith("xl/worksheets/sheet") && e.FullName.EndsWith(".xml"))
                    .OrderBy(e => e.Name))
                {
                    using var stream = entry.Open();
                    var doc = XDocument.Load(stream);
                    XNamespace ns = doc.Root!.Name.Namespace;

                    foreach (var row in doc.Descendants(ns + "row"))
                    {
                        var cells = row.Elements(ns + "c");
                        var rowValues = new List<string>();

                        foreach (var cell in cells)
                        {
                            // The value comes from <v>, or from an inline string's text when there
                            // is no <v>.
                            var cellValue = cell.Element(ns + "v")?.Value ?? cell.Element(ns + "is")?.Value;
                            // A cell typed "s" whose number parses and is below the shared-string
                            // count is replaced by that string. Example: <v>2</v> with three
                            // shared strings prints the third string. Otherwise the raw value is
                            // kept.
                            if (cell.Attribute("t")?.Value == "s" && int.TryParse(cellValue, out int index) && index < sharedStrings.Count)
                            {
                                rowValues.Add(sharedStrings[index]);
                            }
                            else if (!string.IsNullOrEmpty(cellValue))
                            {
                                rowValues.Add(cellValue);
                            }
                        }

                        if (rowValues.Any())
                        {
                            output.AppendLine(string.Join("\t", rowValues));
                        }
                    }

                    output.AppendLine();
                }
            }
            catch (Exception)
            {
                throw;
            }

            return output.ToString();
        }

        /// <summary>
        /// Writes one worksheet as CSV, using the first sheet when no name is given. Rows run from
        /// row 1 and column 1 up to the used range's last row and column. Blank rows are kept here,
        /// unlike in the text extraction. Exceptions reach the caller.
        /// </summary>
        private static void ConvertXlsxToCsv(string inputPath, string outputPath, bool preserveFormulas, string? sheetName = null)
        {
            try
            {
                using var workbook = new ClosedXML.Excel.XLWorkbook(inputPath);
                var worksheet = string.IsNullOrEmpty(sheetName)
                    ? workbook.Worksheets.First()
                    : workbook.Worksheet(sheetName);

                if (worksheet == null)
                {
                    throw new Exception($"Sheet '{sheetName}' not found in workbook");
                }

                var range = worksheet.RangeUsed();

                // An empty sheet produces a zero-byte file instead of a file with blank lines.
                if (range == null)
                {
                    File.WriteAllText(outputPath, string.Empty);
                    return;
                }

                // Encoding.UTF8 makes the StreamWriter write a UTF-8 byte order mark at the start
                // of the file.
                using var writer = new StreamWriter(outputPath, false, System.Text.Encoding.UTF8);

                var lastRow = range.LastRow().RowNumber();
                var lastColumn = range.LastColumn().ColumnNumber();

                for (int row = 1; row <= lastRow; row++)
                {
                    var rowValues = new List<string>();
                    for (int col = 1; col <= lastColumn; col++)
                    {
                        var cell = worksheet.Cell(row, col);
                        string cellValue = "";

                        if (preserveFormulas && cell.HasFormula)
                        {
                            // With formulas preserved, a formula cell writes its formula text
                            // instead of its value.
                            cellValue = cell.FormulaA1;
                        }
                        else
                        {
                            cellValue = cell.GetFormattedString();
                        }

                        // Escape CSV values that contain commas, quotes, or newlines
                        if (cellValue.Contains(",") || cellValue.Contains("\"") || cellValue.Contains("\n"))
                        {
                            cellValue = "\"" + cellValue.Replace("\"", "\"\"") + "\"";
                        }

                        rowValues.Add(cellValue);
                    }
                    writer.WriteLine(string.Join(",", rowValues));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Extracts text from a legacy .xls file through ExcelDataReader, producing the same
        /// sheet-header and tab-separated layout as the ClosedXML path. Exceptions reach the
        /// caller.
        /// </summary>
        private static string ExtractLegacyExcelEnhanced(string inputPath)
        {
            var output = new StringBuilder();

            try
            {
                // Register encoding provider for legacy Excel files
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                // FileShare.ReadWrite lets the file be read while another program still has it
                // open for writing.
                using var stream = File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                using var reader = ExcelReaderFactory.CreateReader(stream);

                var result = reader.AsDataSet(new ExcelDataSetConfiguration()
                {
                    ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                    {
                        UseHeaderRow = false
                    }
                });

                foreach (System.Data.DataTable worksheet in result.Tables)
                {
                    output.AppendLine($"=== Sheet: {worksheet.TableName} ===");
                    output.AppendLine();

                    foreach (System.Data.DataRow row in worksheet.Rows)
                    {
                        var rowValues = new List<string>();
                        foreach (var item in row.ItemArray)
                        {
                            // Empty cells come back as DBNull, whose text is empty, so they become
                            // empty fields.
                            rowValues.Add(item?.ToString() ?? "");
                        }

                        if (rowValues.Any(v => !string.IsNullOrWhiteSpace(v)))
                        {
                            output.AppendLine(string.Join("\t", rowValues));
                        }
                    }
                    output.AppendLine();
                    output.AppendLine();
                }
            }
            catch (Exception)
            {
                throw;
            }

            return output.ToString();
        }

        /// <summary>
        /// Lists sheet names through ClosedXML for .xlsx and .xlsm, or through ExcelDataReader for
        /// .xls, choosing by the lowercased extension. Any other extension, or any error while
        /// reading, yields an empty list.
        /// </summary>
        private static List<string> GetExcelSheetNames(string inputPath)
        {
            var sheetNames = new List<string>();

            try
            {
                var ext = Path.GetExtension(inputPath).ToLower();

                if (ext == ".xlsx" || ext == ".xlsm")
                {
                    using var workbook = new ClosedXML.Excel.XLWorkbook(inputPath);
                    sheetNames = workbook.Worksheets.Select(ws => ws.Name).ToList();
                }
                else if (ext == ".xls")
                {
                    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                    using var stream = File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var reader = ExcelReaderFactory.CreateReader(stream);
                    // The .xls route loads the whole workbook into a DataSet just to read the
                    // table names.
                    sheetNames = reader.AsDataSet().Tables.Cast<System.Data.DataTable>().Select(t => t.TableName).ToList();
                }
            }
            catch (Exception)
            {
            }

            return sheetNames;
        }

        /// <summary>
        /// Builds a DOCX stage in tempFolder from the input, then turns that stage into the
        /// macro-enabled output. When the stage cannot be built, the failure is logged and false is
        /// returned, and the DOCM step is never attempted.
        /// </summary>
        private static bool HandleDocmOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality, ConversionOptions.LayoutPreservation layoutOption,
            string fonts, bool preserveHyperlinks, bool optimizeImages, ConversionOptions? conversionOptions = null)
        {
            var tempDocxPath = Path.Combine(tempFolder, "selmelia_docm_stage.docx");

            // .docx is copied as-is, and the other listed formats use their own converters. Any
            // other extension is staged by extracting plain text and building a DOCX from it.
            bool conversionSucceeded = inputExt switch
            {
                ".docx" => CopyFileForStage(inputPath, tempDocxPath),
                ".doc" => ConvertDocToDocxViaLibreOffice(inputPath, tempDocxPath),
                ".odt" => ConvertOdtToDocxViaLibreOffice(inputPath, tempDocxPath, conversionOptions),
                ".rtf" => ConvertRtfToDocxViaLibreOffice(inputPath, tempDocxPath, conversionOptions),
                ".html" or ".htm" => ConvertHtmlToDocx(inputPath, tempDocxPath, conversionOptions),
                ".txt" => ConvertTxtToDocxViaLibreOffice(inputPath, tempDocxPath, conversionOptions),
                ".pdf" => ConvertPdfToDocx(inputPath, tempDocxPath, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages),
                _ => CreateDocxStageFromPlainText(inputPath, inputExt, tempDocxPath, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages)
            };

            if (!conversionSucceeded)
            {
                ConversionErrorHandler.LogError("DOCM Output", new InvalidOperationException($"Unable to build a DOCX staging file from {inputExt} before creating DOCM output."), true);
                return false;
            }

            return ConvertDocxToDocmPackage(tempDocxPath, outputPath);
        }

        /// <summary>
        /// Produces a .pps by first preparing a legacy .ppt stage, and returns false with a logged
        /// error when no stage can be made.
        /// </summary>
        private static bool HandlePpsOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality, ConversionOptions.LayoutPreservation layoutOption,
            string fonts, bool preserveHyperlinks, bool optimizeImages, ConversionOptions? conversionOptions = null)
        {
            var tempPptxPath = Path.Combine(tempFolder, "selmelia_pps_stage.pptx");
            var tempPptPath = Path.Combine(tempFolder, "selmelia_pps_stage.ppt");

            // PDF pages go to a PPTX first and then to PPT. The "_ when" arm builds a text-based
            // PPTX and converts it only if that build succeeded; if it fails, matching moves on to
            // the final arm, which yields false.
            bool stagePrepared = inputExt switch
            {
                ".ppt" => CopyFileForStage(inputPath, tempPptPath),
                ".pptx" => ConvertPptxToPptViaLibreOffice(inputPath, tempPptPath, conversionOptions),
                ".odp" => ConvertOdpToPptViaLibreOffice(inputPath, tempPptPath, conversionOptions),
                ".pdf" => ConvertPdfToPptxWithImages(inputPath, tempPptxPath, tempFolder, optimizeImages, quality) && ConvertPptxToPptViaLibreOffice(tempPptxPath, tempPptPath, conversionOptions),
                _ when CreatePresentationStageFromText(inputPath, inputExt, tempPptxPath, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages) => ConvertPptxToPptViaLibreOffice(tempPptxPath, tempPptPath, conversionOptions),
                _ => false
            };

            if (!stagePrepared)
            {
                ConversionErrorHandler.LogError("PPS Output", new InvalidOperationException($"Unable to build a slideshow staging file from {inputExt}."), true);
                return false;
            }

            // The PPS file is the staged PPT copied to the output path.
            return ConvertLegacyPresentationToPps(tempPptPath, outputPath);
        }

        /// <summary>
        /// Writes the ODP output directly, with a PPTX stage in between only for PPT, PDF and
        /// text-based inputs. An .odp input is copied straight to outputPath.
        /// </summary>
        private static bool HandleOdpOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality, ConversionOptions.LayoutPreservation layoutOption,
            string fonts, bool preserveHyperlinks, bool optimizeImages, ConversionOptions? conversionOptions = null)
        {
            var tempPptxPath = Path.Combine(tempFolder, "selmelia_odp_stage.pptx");

            bool conversionSucceeded = inputExt switch
            {
                ".odp" => CopyFileForStage(inputPath, outputPath),
                ".pptx" => ConvertPptxToOdpViaLibreOffice(inputPath, outputPath, conversionOptions),
                ".ppt" => ConvertPptToPptxViaLibreOffice(inputPath, tempPptxPath) && ConvertPptxToOdpViaLibreOffice(tempPptxPath, outputPath, conversionOptions),
                ".pdf" => ConvertPdfToPptxWithImages(inputPath, tempPptxPath, tempFolder, optimizeImages, quality) && ConvertPptxToOdpViaLibreOffice(tempPptxPath, outputPath, conversionOptions),
                _ when CreatePresentationStageFromText(inputPath, inputExt, tempPptxPath, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages) => ConvertPptxToOdpViaLibreOffice(tempPptxPath, outputPath, conversionOptions),
                _ => false
            };

            // A failed copy of an .odp input returns false without logging.
            if (!conversionSucceeded && inputExt != ".odp")
            {
                ConversionErrorHandler.LogError("ODP Output", new InvalidOperationException($"Unable to build an ODP staging file from {inputExt}."), true);
            }

            return conversionSucceeded;
        }

        /// <summary>
        /// Converts to an eBook through EBookConverter, passing the input directly when its
        /// extension is in DirectEBookInputs. Formats listed in RequiresEBookTextStaging, and any
        /// format not in DirectEBookInputs, are first reduced to a UTF-8 text file in tempFolder.
        /// The two staging branches differ only in their error messages. The staged text file is
        /// deleted on every exit path.
        /// </summary>
        private static bool HandleEBookOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality, ConversionOptions.LayoutPreservation layoutOption,
            string fonts, bool preserveHyperlinks, bool optimizeImages)
        {
            var ebookSource = inputPath;
            string? temporaryTextSource = null;

            try
            {
                if (RequiresEBookTextStaging(inputExt))
                {
                    var stagedText = TryExtractPlainText(inputPath, inputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);

                    if (string.IsNullOrWhiteSpace(stagedText))
                    {
                        ConversionErrorHandler.LogError("eBook Output", new InvalidOperationException($"No readable text could be extracted from {inputExt} for {Path.GetExtension(outputPath)} output."), true);
                        return false;
                    }

                    temporaryTextSource = Path.Combine(tempFolder, "selmelia_ebook_stage.txt");
                    File.WriteAllText(temporaryTextSource, stagedText, Encoding.UTF8);
                    ebookSource = temporaryTextSource;
                }
                else if (!DirectEBookInputs.Contains(inputExt))
                {
                    var stagedText = TryExtractPlainText(inputPath, inputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                    if (string.IsNullOrWhiteSpace(stagedText))
                    {
                        ConversionErrorHandler.LogError("eBook Output", new InvalidOperationException($"Unsupported direct eBook route from {inputExt}; staging text extraction also failed."), true);
                        return false;
                    }

                    temporaryTextSource = Path.Combine(tempFolder, "selmelia_ebook_stage.txt");
                    File.WriteAllText(temporaryTextSource, stagedText, Encoding.UTF8);
                    ebookSource = temporaryTextSource;
                }

                // The converter settings are fixed here; only the hyperlink and image flags come
                // from the caller.
                var options = new Selmelia.Views.EBookConversionOptions
                {
                    Quality = Selmelia.Views.EBookConversionOptions.QualityLevel.High,
                    Layout = Selmelia.Views.EBookConversionOptions.LayoutStyle.OptimizeReading,
                    PreserveHyperlinks = preserveHyperlinks,
                    OptimizeImages = optimizeImages,
                    EnableHeuristics = true,
                    IncludeMeta = true,
                    PrettyPrint = true
                };

                // Blocks on the async converter, whose tuple result carries a success flag and an
                // optional error message.
                var result = EBookConverter.ConvertAsync(ebookSource, outputPath, options).GetAwaiter().GetResult();
                if (!result.Item1)
                {
                    ConversionErrorHandler.LogError("eBook Output", new InvalidOperationException(result.Item2 ?? "Unknown eBook conversion failure"), true);
                    return false;
                }

                // Success also requires that a non-empty output file exists, not just that the
                // converter reported success.
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            finally
            {
                // A failure to delete the staged text is ignored so it cannot replace the method's
                // result or exception.
                try
                {
                    if (!string.IsNullOrWhiteSpace(temporaryTextSource) && File.Exists(temporaryTextSource))
                    {
                        File.Delete(temporaryTextSource);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies the DOCX to the output path and changes the copy's package type to macro-enabled,
        /// leaving the input untouched. No macros are added. Any exception is logged and returns
        /// false.
        /// </summary>
        private static bool ConvertDocxToDocmPackage(string inputPath, string outputPath)
        {
            try
            {
                File.Copy(inputPath, outputPath, true);

                using var wordDoc = WordprocessingDocument.Open(outputPath, true);
                wordDoc.ChangeDocumentType(DocumentFormat.OpenXml.WordprocessingDocumentType.MacroEnabledDocument);
                wordDoc.MainDocumentPart?.Document?.Save();

                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception ex)
            {
                ConversionErrorHandler.LogError("DOCM Output", ex, true);
                return false;
            }
        }

        /// <summary>
        /// Copies the staged .ppt bytes unchanged to the output path; the result differs from the
        /// .ppt only in its extension. Success means a non-empty file exists.
        /// </summary>
        private static bool ConvertLegacyPresentationToPps(string inputPath, string outputPath)
        {
            try
            {
                File.Copy(inputPath, outputPath, true);
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception ex)
            {
                ConversionErrorHandler.LogError("PPS Output", ex, true);
                return false;
            }
        }

        /// <summary>
        /// Text extraction that yields only whitespace returns false without attempting the DOCX
        /// build.
        /// </summary>
        private static bool CreateDocxStageFromPlainText(string inputPath, string inputExt, string tempDocx, string tempFolder, string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages)
        {
            var plainText = TryExtractPlainText(inputPath, inputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
            return !string.IsNullOrWhiteSpace(plainText) && CreateDocxFromText(tempDocx, plainText);
        }

        /// <summary>
        /// Writes the extracted text to a fixed-name UTF-8 file in tempFolder and builds the PPTX
        /// stage from that file. The text file is left in place.
        /// </summary>
        private static bool CreatePresentationStageFromText(string inputPath, string inputExt, string tempPptx, string tempFolder, string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages)
        {
            var plainText = TryExtractPlainText(inputPath, inputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
            if (string.IsNullOrWhiteSpace(plainText))
            {
                return false;
            }

            var tempTxtPath = Path.Combine(tempFolder, "selmelia_presentation_stage.txt");
            File.WriteAllText(tempTxtPath, plainText, Encoding.UTF8);
            return ConvertTextToPptx(tempTxtPath, tempPptx);
        }

        /// <summary>
        /// Overwrites any earlier stage at the same path and returns false instead of throwing when
        /// the copy fails.
        /// </summary>
        private static bool CopyFileForStage(string inputPath, string outputPath)
        {
            try
            {
                File.Copy(inputPath, outputPath, true);
                return File.Exists(outputPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Case-insensitive check for the six input types that HandleEBookOutput always turns into
        /// plain text before conversion.
        /// </summary>
        private static bool RequiresEBookTextStaging(string inputExt)
        {
            return inputExt.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
                   inputExt.Equals(".xml", StringComparison.OrdinalIgnoreCase) ||
                   inputExt.Equals(".kml", StringComparison.OrdinalIgnoreCase) ||
                   inputExt.Equals(".geojson", StringComparison.OrdinalIgnoreCase) ||
                   inputExt.Equals(".hl7", StringComparison.OrdinalIgnoreCase) ||
                   inputExt.Equals(".fhir", StringComparison.OrdinalIgnoreCase);
        }
    }
}
