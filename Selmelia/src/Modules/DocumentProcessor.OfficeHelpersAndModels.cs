/*
 * Reads structural details out of Word, Excel and PDF files, and holds the small result classes
 * these readers and other parts of DocumentProcessor fill. The DOCX and Excel helpers each open
 * the file read-only, or load the workbook through ClosedXML, once per call. They walk charts,
 * worksheets or defined names and return whatever they gathered, swallowing failures, so an
 * unreadable file and a file without the feature both come back empty or false.
 * ConversionErrorHandler keeps one static, lock-guarded log for the whole process.
 * InitializeErrorLog resets it, LogError and LogWarning append to it, SaveErrorLog writes it out
 * and GetErrorSummary reads it, so initialization must come before logging. The PDF helper reads
 * AcroForm field values and reports an unreadable file as a warning in that shared log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using PdfSharp.Pdf.IO;
using IOPath = System.IO.Path;

namespace Selmelia.Modules 
{

public static partial class DocumentProcessor
{
    private static partial class DocxAdvancedHelper
    {
        /// <summary>
        /// Extracts all charts from a DOCX document as Excel-compatible data
        /// </summary>
        public static List<DocxChartInfo> ExtractCharts(string docxPath)
        {
            // The list is filled as charts are read and returned even if a later step throws, so
            // callers get every chart read before the failure instead of an exception.
            var charts = new List<DocxChartInfo>();
            
            try
            {
                // Opened with isEditable false, so the package is read-only, and the using block
                // disposes it before any return.
                using (var doc = WordprocessingDocument.Open(docxPath, false))
                {
                    // A document without a main part yields an empty list rather than null.
                    if (doc.MainDocumentPart?.ChartParts == null)
                        return charts;
                        
                    // Only chart parts owned directly by the main document part are visited;
                    // charts reached through other parts, such as headers, are not in this
                    // collection.
                    foreach (var chartPart in doc.MainDocumentPart.ChartParts)
                    {
                        // The per-chart try lets one unreadable chart part be skipped while the
                        // loop continues with the next one.
                        try
                        {
                                        
                        {
                                var chartSpace = chartPart.ChartSpace;
                                // When ChartSpace is null the null-conditional makes chart null,
                                // and the part is skipped without adding an entry; otherwise the
                                // first Chart element is used.
                                var chart = chartSpace?.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Chart>().FirstOrDefault();
                    
                                if (chart != null)
                                {
                                    // Each of the three helpers catches its own exceptions and
                                    // falls back to "Untitled Chart", "Unknown" or an empty list,
                                    // so an entry is still produced from partly malformed chart
                                    // XML.
                                    var chartInfo = new DocxChartInfo
                                    {
                                        Title = GetChartTitle(chart),
                                        Type = GetChartType(chart),
                                        DataPoints = ExtractChartData(chart)
                                    };
                        
                                    charts.Add(chartInfo);
                                }
                        }
                                        
                        }
                        catch (Exception ex)
                        {
                            // Skip charts that can't be read
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Return empty list if extraction fails
            }
            
            // Empty when the file can't be opened or holds no charts; callers can't tell these
            // cases apart.
            return charts;
        }
        
        /// <summary>
        /// Returns the text of the first paragraph inside the first Title element, or "Untitled
        /// Chart" when there is no title, no drawing paragraph in it, or reading throws.
        /// </summary>
        private static string GetChartTitle(DocumentFormat.OpenXml.Drawing.Charts.Chart chart)
        {
            try
            {
                var title = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Title>().FirstOrDefault();
                if (title != null)
                {
                    // Only the first paragraph counts, so a two-line title such as "Sales" over
                    // "Q1" returns "Sales". A title with a paragraph but no text returns an empty
                    // string, not the fallback.
                    var text = title.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>().FirstOrDefault()?.InnerText;
                    return text ?? "Untitled Chart";
                }
            }
            catch (Exception ex)
            {
                // Silent exception handling
            }
            return "Untitled Chart";
        }
        
        /// <summary>
        /// Tests chart kinds in a fixed order and the first match wins, so a combined bar-and-line
        /// chart reports "Bar". Kinds not listed, including 3D bar charts, which use a separate
        /// element class, and doughnut or radar charts, give "Unknown".
        /// </summary>
        private static string GetChartType(DocumentFormat.OpenXml.Drawing.Charts.Chart chart)
        {
            try
            {
                var plotArea = chart.PlotArea;
                if (plotArea == null)
                    return "Unknown";
                    
                if (plotArea.Descendants<DocumentFormat.OpenXml.Drawing.Charts.BarChart>().Any()) return "Bar";
                if (plotArea.Descendants<DocumentFormat.OpenXml.Drawing.Charts.LineChart>().Any()) return "Line";
                if (plotArea.Descendants<DocumentFormat.OpenXml.Drawing.Charts.PieChart>().Any()) return "Pie";
                if (plotArea.Descendants<DocumentFormat.OpenXml.Drawing.Charts.AreaChart>().Any()) return "Area";
                if (plotArea.Descendants<DocumentFormat.OpenXml.Drawing.Charts.ScatterChart>().Any()) return "Scatter";
                return "Unknown";
            }
            catch (Exception ex)
            {
                // Silent exception handling
            }
            return "Unknown";
        }
        
        /// <summary>
        /// Flattens the cached values into one list: every string point, such as categories and
        /// series names, comes first, then every numeric point, with no series boundaries. Example:
        /// categories A, B with values 1, 2 give ["A", "B", "1", "2"]. Values held as literals
        /// rather than references are not collected.
        /// </summary>
        private static List<string> ExtractChartData(DocumentFormat.OpenXml.Drawing.Charts.Chart chart)
        {
            var dataPoints = new List<string>();
            
            try
            {
                // Both queries are lazy and only run in the loops below; an exception partway
                // through returns the points added so far.
                var stringReferences = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.StringReference>();
                var numberReferences = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.NumberReference>();
                
                foreach (var strRef in stringReferences)
                {
                    foreach (var strPoint in strRef.Descendants<DocumentFormat.OpenXml.Drawing.Charts.StringPoint>())
                    {
                        dataPoints.Add(strPoint.InnerText);
                    }
                }
                
                foreach (var numRef in numberReferences)
                {
                    foreach (var numPoint in numRef.Descendants<DocumentFormat.OpenXml.Drawing.Charts.NumericPoint>())
                    {
                        dataPoints.Add(numPoint.InnerText);
                    }
                }
            }
            catch (Exception ex)
            {
                // Silent exception handling
            }
            
            return dataPoints;
        }
        
        /// <summary>
        /// Validates DOCX document integrity
        /// </summary>
        public static bool ValidateDocxIntegrity(string docxPath)
        {
            try
            {
                using (var doc = WordprocessingDocument.Open(docxPath, false))
                {
                    // The three structural checks run before the full schema validator, so a
                    // document without a body fails without validating.
                    if (doc.MainDocumentPart == null)
                        return false;
                        
                    if (doc.MainDocumentPart.Document == null)
                        return false;
                        
                    if (doc.MainDocumentPart.Document.Body == null)
                        return false;
                        
                    // Any schema error the validator reports, however minor, makes the result
                    // false.
                    var validator = new OpenXmlValidator();
                    var validationErrors = validator.Validate(doc).ToList();
                    
                    if (validationErrors.Any())
                    {
                        foreach (var error in validationErrors.Take(5))
                        {
                        }
                        return false;
                    }
                    
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A file that can't be opened at all (missing, not a package) also returns false,
                // the same as a document with schema errors.
                return false;
            }
        }
    }
    
    // ============================================================================
    // TRACK CHANGES INFO CLASS
    // ============================================================================
    
    private class TrackChangeInfo
    {
        public string Type { get; set; }
        public string Author { get; set; }
        public string Date { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// ChangeId is kept on the object but is not part of the ToString output.
        /// </summary>
        public string ChangeId { get; set; }
        
        public override string ToString()
        {
            // Null properties interpolate as empty text, e.g. "[Insertion] by  on : abc" when
            // Author and Date are null.
            return $"[{Type}] by {Author} on {Date}: {Text}";
        }
    }
    
    // ============================================================================
    // SMARTART INFO CLASS
    // ============================================================================
    
    private class SmartArtInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string TextContent { get; set; }
        
        public override string ToString()
        {
            // Three lines joined with \n; a null property leaves an empty line in its place.
            return $"SmartArt: {Name}\n{Description}\n{TextContent}";
        }
    }
    
    // ============================================================================
    // CHART INFO CLASS
    // ============================================================================
    
    private class DocxChartInfo
    {
        public string Title { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Starts empty so ToString can read Count even when nothing is assigned; assigning null
        /// here would make ToString throw.
        /// </summary>
        public List<string> DataPoints { get; set; } = new List<string>();
        
        public override string ToString()
        {
            // Shows only how many points there are, not their values.
            return $"Chart: {Title} (Type: {Type})\nData points: {DataPoints.Count}";
        }
    }
    
    // ============================================================================
    // ADVANCED CONVERSION ERROR HANDLING CLASSES
    // ============================================================================
    
    private class ConversionErrorHandler
    {
        /// <summary>
        /// All fields are static, so there is one log per process; InitializeErrorLog clears
        /// entries belonging to any conversion still running on another thread.
        /// </summary>
        private static readonly List<string> _errorLog = new List<string>();
        /// <summary>
        /// Every read and write of the fields below happens under this lock.
        /// </summary>
        private static readonly object _logLock = new object();
        /// <summary>
        /// An empty path means no log file is written by SaveErrorLog.
        /// </summary>
        private static string _currentErrorLogPath = "";
        /// <summary>
        /// The counters are kept apart from _errorLog.Count, which holds errors and warnings
        /// together.
        /// </summary>
        private static int _errorCount = 0;
        private static int _warningCount = 0;
        
        /// <summary>
        /// Initialize error logging for a conversion operation
        /// </summary>
        public static void InitializeErrorLog(string outputPath, bool createLog)
        {
            // Clearing and counter resets happen in one lock so no entry can slip in between them.
            lock (_logLock)
            {
                _errorLog.Clear();
                _errorCount = 0;
                _warningCount = 0;
                
                // A log path is set only when a log is requested and an output path is given.
                if (createLog && !string.IsNullOrWhiteSpace(outputPath))
                {
                    try
                    {
                        // A bare file name such as "report.pdf" gives an empty directory, and
                        // logging stays off; "out/report.pdf" gives "out".
                        string logDir = IOPath.GetDirectoryName(outputPath);
                        // Only set error log path if we have a valid directory path
                        if (!string.IsNullOrWhiteSpace(logDir) && Directory.Exists(logDir))
                        {
                            // Example: "out/report.pdf" gives "out/report_errors.log", next to the
                            // output file.
                            _currentErrorLogPath = IOPath.Combine(
                                logDir, 
                                IOPath.GetFileNameWithoutExtension(outputPath) + "_errors.log");
                        }
                        else
                        {
                            // Skip error logging if directory doesn't exist
                            _currentErrorLogPath = "";
                        }
                    }
                    catch
                    {
                        // If anything fails, disable error logging
                        _currentErrorLogPath = "";
                    }
                }
                else
                {
                    // Reset so a path left from an earlier conversion is not reused.
                    _currentErrorLogPath = "";
                }
            }
        }
        
        /// <summary>
        /// Log an error with context information
        /// </summary>
        public static void LogError(string context, Exception ex, bool continueOnError)
        {
            // A null exception becomes a warning: it does not raise the error count and never
            // throws, even when continueOnError is false.
            if (ex == null)
            {
                LogWarning(context, "An unknown error occurred");
                return;
            }
            
            lock (_logLock)
            {
                // Errors are numbered from 1 after each InitializeErrorLog.
                _errorCount++;
                // Local time is used for the stamp; a null context is written as "Unknown".
                string errorMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR #{_errorCount} - {(context ?? "Unknown")}: {ex.Message}";
                
                if (ex.InnerException != null)
                {
                    // Only one level of inner exception is recorded.
                    errorMessage += $"\n  Inner: {ex.InnerException.Message}";
                }
                
                if (ex.StackTrace != null)
                {
                    // Splitting on '\n' keeps a trailing '\r' on each piece when the trace uses
                    // Windows line endings; at most five lines are kept.
                    var stackLines = ex.StackTrace.Split('\n').Take(5).ToList();
                    // The first trace line follows the label, and the others are indented on new
                    // lines, so one entry spans several lines.
                    errorMessage += $"\n  Stack Trace (first 5 lines): {string.Join("\n    ", stackLines)}";
                }
                
                // The entry is stored before the possible throw below, so it survives even when
                // the conversion is aborted.
                _errorLog.Add(errorMessage);
            }
            
            // The throw happens after the lock is released and wraps the original exception as its
            // inner exception.
            if (!continueOnError)
            {
                throw new Exception($"Conversion failed at {(context ?? "Unknown")}: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Log a warning
        /// </summary>
        public static void LogWarning(string context, string message)
        {
            // Blank messages are dropped entirely and are not counted.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            
            lock (_logLock)
            {
                _warningCount++;
                // Warnings share the list with errors in time order but are numbered separately,
                // so "ERROR #1" and "WARNING #1" can both appear.
                string warningMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WARNING #{_warningCount} - {(context ?? "Unknown")}: {message}";
                _errorLog.Add(warningMessage);
            }
        }
        
        /// <summary>
        /// Save error log to file
        /// </summary>
        public static void SaveErrorLog()
        {
            lock (_logLock)
            {
                // Nothing is written when logging is off or there are no entries, so no empty log
                // file is created. Entries are not cleared after saving, so a later save rewrites
                // them together with any new ones.
                if (!string.IsNullOrEmpty(_currentErrorLogPath) && _errorLog.Count > 0)
                {
                    try
                    {
                        // Ensure directory exists - check for null/empty path first
                        string logDir = IOPath.GetDirectoryName(_currentErrorLogPath);
                        // Recreates the directory if it was removed after InitializeErrorLog
                        // checked it.
                        if (!string.IsNullOrWhiteSpace(logDir) && !Directory.Exists(logDir))
                        {
                            Directory.CreateDirectory(logDir);
                        }
                        // Overwrites an existing file, and runs under the lock, so concurrent
                        // logging waits for the file write.
                        File.WriteAllLines(_currentErrorLogPath, _errorLog);
                    }
                    catch (Exception ex)
                    {
                        // Silent exception handling
                    }
                }
            }
        }
        
        /// <summary>
        /// Get error summary for reporting
        /// </summary>
        public static string GetErrorSummary()
        {
            lock (_logLock)
            {
                // Uses the list count, so a log holding only warnings still gets a full summary.
                if (_errorLog.Count == 0)
                    return "No errors encountered.";
                    
                var sb = new StringBuilder();
                // A header with both counts, a blank line, then every entry with its embedded
                // newlines intact.
                sb.AppendLine($"Total errors: {_errorCount}, warnings: {_warningCount}");
                sb.AppendLine();
                foreach (var msg in _errorLog)
                {
                    sb.AppendLine(msg);
                }
                return sb.ToString();
            }
        }
        
        /// <summary>
        /// Check if there are errors
        /// </summary>
        public static bool HasErrors()
        {
            lock (_logLock)
            {
                // Only errors count here; warnings are reported by HasWarnings.
                return _errorCount > 0;
            }
        }
        
        /// <summary>
        /// Check if there are warnings
        /// </summary>
        public static bool HasWarnings()
        {
            lock (_logLock)
            {
                return _warningCount > 0;
            }
        }
    }
    
    // ============================================================================
    // EXCEL ADVANCED FEATURES CLASSES
    // ============================================================================
    
    private static class ExcelAdvancedHelper
    {
        /// <summary>
        /// Extract pivot table information from Excel workbook
        /// </summary>
        public static List<PivotTableInfo> ExtractPivotTables(string xlsxPath)
        {
            var pivotTables = new List<PivotTableInfo>();
            
            try
            {
                // Each extractor in this class loads the whole workbook again, so calling several
                // of them reads the file several times.
                using (var workbook = new XLWorkbook(xlsxPath))
                {
                    foreach (var worksheet in workbook.Worksheets)
                    {
                        // The per-worksheet try keeps pivot tables already added from a sheet when
                        // a later one on it fails, and moves on to the next sheet.
                        try
                        {
                            foreach (var pivotTable in worksheet.PivotTables)
                            {
                                // Row, column and value fields are recorded by their source field
                                // names; a missing target cell becomes "Unknown".
                                var pivotInfo = new PivotTableInfo
                                {
                                    Name = pivotTable.Name,
                                    WorksheetName = worksheet.Name,
                                    SourceRange = "Unknown",
                                    TargetCell = pivotTable.TargetCell?.Address?.ToString() ?? "Unknown",
                                    RowFields = pivotTable.RowLabels.Select(f => f.SourceName).ToList(),
                                    ColumnFields = pivotTable.ColumnLabels.Select(f => f.SourceName).ToList(),
                                    ValueFields = pivotTable.Values.Select(v => v.SourceName).ToList()
                                };
                                
                                pivotTables.Add(pivotInfo);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Skip pivot tables that can't be read
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No pivot tables found
            }
            
            // A file that can't be opened also returns an empty list.
            return pivotTables;
        }
        
        /// <summary>
        /// Extract conditional formatting rules from Excel workbook
        /// </summary>
        public static List<ConditionalFormatInfo> ExtractConditionalFormatting(string xlsxPath)
        {
            var conditionalFormats = new List<ConditionalFormatInfo>();
            
            try
            {
                using (var workbook = new XLWorkbook(xlsxPath))
                {
                    foreach (var worksheet in workbook.Worksheets)
                    {
                        try
                        {
                            foreach (var condFormat in worksheet.ConditionalFormats)
                            {
                                var formatInfo = new ConditionalFormatInfo
                                {
                                    WorksheetName = worksheet.Name,
                                    Range = condFormat.Range?.RangeAddress?.ToString() ?? "Unknown",
                                    ConditionalFormatType = condFormat.ConditionalFormatType.ToString()
                                };
                                
                                // Style reading has its own try, so a failure there keeps the
                                // entry with all three flags left false.
                                try
                                {
                                    var style = condFormat.Style;
                                    formatInfo.HasFill = style.Fill != null;
                                    formatInfo.HasFont = style.Font != null;
                                    formatInfo.HasBorder = style.Border != null;
                                }
                                catch (Exception ex)
                                {
                                    // Skip style extraction errors
                                }
                                
                                conditionalFormats.Add(formatInfo);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Skip worksheets that can't be read
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No conditional formatting found
            }
            
            return conditionalFormats;
        }
        
        /// <summary>
        /// Extract data validation rules from Excel workbook
        /// </summary>
        public static List<DataValidationInfo> ExtractDataValidation(string xlsxPath)
        {
            var validationRules = new List<DataValidationInfo>();
            
            try
            {
                using (var workbook = new XLWorkbook(xlsxPath))
                {
                    foreach (var worksheet in workbook.Worksheets)
                    {
                        try
                        {
                            foreach (var validation in worksheet.DataValidations)
                            {
                                var validationInfo = new DataValidationInfo
                                {
                                    WorksheetName = worksheet.Name,
                                    Range = validation.Ranges.Aggregate("", (acc, r) => acc + r.RangeAddress.ToString() + "; "),
                                    ValidationType = validation.AllowedValues.ToString(),
                                    IgnoreBlank = validation.IgnoreBlanks,
                                    ShowInputMessage = validation.ShowInputMessage,
                                    ShowErrorMessage = validation.ShowErrorMessage
                                };
                                
                                // Titles and messages stay null unless the matching show flag is
                                // set.
                                if (validation.ShowInputMessage)
                                {
                                    validationInfo.InputTitle = validation.InputTitle;
                                    validationInfo.InputMessage = validation.InputMessage;
                                }
                                
                                if (validation.ShowErrorMessage)
                                {
                                    validationInfo.ErrorTitle = validation.ErrorTitle;
                                    validationInfo.ErrorMessage = validation.ErrorMessage;
                                }
                                
                                validationRules.Add(validationInfo);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Skip worksheets that can't be read
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No data validation rules found
            }
            
            return validationRules;
        }
        
        /// <summary>
        /// Extract named ranges from Excel workbook
        /// </summary>
        public static List<NamedRangeInfo> ExtractNamedRanges(string xlsxPath)
        {
            var namedRanges = new List<NamedRangeInfo>();
            
            try
            {
                using (var workbook = new XLWorkbook(xlsxPath))
                {
                    foreach (var definedName in workbook.DefinedNames)
                    {
                        try
                        {
                            var rangeInfo = new NamedRangeInfo
                            {
                                Name = definedName.Name,
                                RefersTo = definedName.Ranges.FirstOrDefault()?.RangeAddress?.ToString() ?? "Unknown",
                                Scope = definedName.Scope.ToString(),
                                Comment = definedName.Comment
                            };
                            
                            // The per-name try drops only the name that failed.
                            namedRanges.Add(rangeInfo);
                        }
                        catch (Exception ex)
                        {
                            // Skip named ranges that can't be read
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No named ranges found
            }
            
            return namedRanges;
        }
        
        /// <summary>
        /// Extract pictures named as charts from Excel workbook
        /// </summary>
        public static List<ExcelChartInfo> ExtractCharts(string xlsxPath)
        {
            var charts = new List<ExcelChartInfo>();
            
            try
            {
                using (var workbook = new XLWorkbook(xlsxPath))
                {
                    foreach (var worksheet in workbook.Worksheets)
                    {
                        try
                        {
                            // Note: ClosedXML has limited chart support
                            // This is a simplified implementation
                            foreach (var picture in worksheet.Pictures)
                            {
                                // Only pictures whose name contains "Chart", matched
                                // case-sensitively, are listed; a picture named "chart1" is
                                // skipped. A picture with a null name throws and ends that
                                // worksheet's loop.
                                if (picture.Name.Contains("Chart"))
                                {
                                    var chartInfo = new ExcelChartInfo
                                    {
                                        WorksheetName = worksheet.Name,
                                        Name = picture.Name,
                                        TopLeftCell = $"{picture.TopLeftCell.Address}",
                                        Width = picture.Width,
                                        Height = picture.Height
                                    };
                                    
                                    charts.Add(chartInfo);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Skip worksheets that can't be read
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No charts found
            }
            
            return charts;
        }
        
        /// <summary>
        /// Extract formulas with calculation validation
        /// </summary>
        public static Dictionary<string, string> ExtractFormulasWithValidation(string xlsxPath, string sheetName = null)
        {
            var formulas = new Dictionary<string, string>();
            
            try
            {
                using (var workbook = new XLWorkbook(xlsxPath))
                {
                    // A null or empty sheet name means every worksheet. A name not found makes
                    // Worksheet throw, which the outer catch turns into an empty dictionary.
                    var worksheets = string.IsNullOrEmpty(sheetName) 
                        ? (IEnumerable<IXLWorksheet>)workbook.Worksheets 
                        : new IXLWorksheet[] { workbook.Worksheet(sheetName) };
                    
                    foreach (var worksheet in worksheets)
                    {
                        try
                        {
                            // RangeUsed is null for a sheet with no used cells, which is skipped.
                            var rangeUsed = worksheet.RangeUsed();
                            if (rangeUsed == null)
                                continue;
                            
                            var cells = rangeUsed.CellsUsed();
                            
                            foreach (var cell in cells)
                            {
                                if (cell.HasFormula)
                                {
                                    // Keys look like "Sheet1!B3" and are unique per sheet, so the
                                    // indexer never overwrites another cell's entry.
                                    string key = $"{worksheet.Name}!{cell.Address}";
                                    string formula = cell.FormulaA1;
                                    
                                    // Mark formulas on cells with data validation
                                    if (cell.HasDataValidation)
                                    {
                                        // Markers are appended to the formula text itself, and
                                        // both can stack: "SUM(A1:A3) [Has validation]
                                        // [Potentially errors]".
                                        formula += " [Has validation]";
                                    }
                                    
                                    // Check if formula might have errors
                                    if (cell.Style.Font.FontColor.ColorType != XLColorType.Theme && cell.Style.Font.FontColor.Color.A == 255)
                                    {
                                        if (cell.Style.Font.FontColor.Color.R == 255)
                                        {
                                            formula += " [Potentially errors]";
                                        }
                                    }
                                    
                                    formulas[key] = formula;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Skip worksheets that can't be read
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No formulas found
            }
            
            return formulas;
        }
        
        /// <summary>
        /// Validate Excel workbook integrity
        /// </summary>
        public static bool ValidateWorkbookIntegrity(string xlsxPath)
        {
            try
            {
                using (var workbook = new XLWorkbook(xlsxPath))
                {
                    // A workbook with no worksheets is reported as invalid.
                    if (!workbook.Worksheets.Any())
                        return false;
                    
                    // Check for common issues
                    foreach (var worksheet in workbook.Worksheets)
                    {
                        try
                        {
                            // Check for broken references
                            var rangeUsed = worksheet.RangeUsed();
                            if (rangeUsed != null)
                            {
                                var cells = rangeUsed.CellsUsed();
                                var brokenRefs = cells.Count(c => c.HasFormula && c.Value.ToString().StartsWith("#"));
                                
                                // Silently handle broken references
                            }
                        }
                        catch (Exception ex)
                        {
                            // Silent exception handling
                        }
                    }
                    
                    // Worksheet checks never change the outcome, so the result is true whenever
                    // the workbook opens and has at least one sheet.
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure to open the workbook gives false.
                return false;
            }
        }
    }
    
    // ============================================================================
    // EXCEL ADVANCED FEATURES CLASSES
    // ============================================================================
    
    private class PivotTableInfo
    {
        public string Name { get; set; }
        public string WorksheetName { get; set; }
        public string SourceRange { get; set; }
        public string TargetCell { get; set; }
        /// <summary>
        /// The lists start empty so readers can enumerate them without null checks.
        /// </summary>
        public List<string> RowFields { get; set; } = new List<string>();
        public List<string> ColumnFields { get; set; } = new List<string>();
        public List<string> ValueFields { get; set; } = new List<string>();
    }
    
    private class ConditionalFormatInfo
    {
        public string WorksheetName { get; set; }
        public string Range { get; set; }
        public string ConditionalFormatType { get; set; }
        public bool HasFill { get; set; }
        public bool HasFont { get; set; }
        public bool HasBorder { get; set; }
    }
    
    private class DataValidationInfo
    {
        public string WorksheetName { get; set; }
        public string Range { get; set; }
        public string ValidationType { get; set; }
        public bool IgnoreBlank { get; set; }
        public bool ShowInputMessage { get; set; }
        public bool ShowErrorMessage { get; set; }
        /// <summary>
        /// The four text fields below stay null unless the matching Show flag was set when the rule
        /// was read.
        /// </summary>
        public string InputTitle { get; set; }
        public string InputMessage { get; set; }
        public string ErrorTitle { get; set; }
        public string ErrorMessage { get; set; }
    }
    
    private class NamedRangeInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// Address of the name's first range, or "Unknown" when it has none.
        /// </summary>
        public string RefersTo { get; set; }
        public string Scope { get; set; }
        public string Comment { get; set; }
    }
    
    private class ExcelChartInfo
    {
        public string WorksheetName { get; set; }
        public string Name { get; set; }
        public string TopLeftCell { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
    
    /// <summary>
    /// Delimiter defaults are the standard HL7 v2 encoding characters; the separators are stored
    /// per message so parsed segments can be rejoined with the same characters.
    /// </summary>
    private sealed class Hl7Message
    {
        public string Version { get; set; } = "2.x";
        public char FieldSeparator { get; set; } = '|';
        public char ComponentSeparator { get; set; } = '^';
        public char RepetitionSeparator { get; set; } = '~';
        public char EscapeCharacter { get; set; } = '\\';
        public char SubcomponentSeparator { get; set; } = '&';
        /// <summary>
        /// Get-only, so callers add segments to this list rather than replacing it.
        /// </summary>
        public List<Hl7Segment> Segments { get; } = new List<Hl7Segment>();
    }

    private sealed class Hl7Segment
    {
        /// <summary>
        /// Kept from construction so GetCustomPayloadValue can rejoin fields with the message's own
        /// separator.
        /// </summary>
        private readonly char _fieldSeparator;

        public Hl7Segment(char fieldSeparator)
        {
            _fieldSeparator = fieldSeparator;
        }

        public string Name { get; set; } = string.Empty;
        public int Index { get; set; }
        public string RawContent { get; set; } = string.Empty;
        public List<string> Fields { get; } = new List<string>();

        /// <summary>
        /// A null or whitespace name is never custom; "ZPI" and "zpi" both count, following the HL7
        /// convention that Z-segments are site-defined.
        /// </summary>
        public bool IsCustom => !string.IsNullOrWhiteSpace(Name) && Name.StartsWith("Z", StringComparison.OrdinalIgnoreCase);

        public string PayloadDescriptor => Fields.Count > 0 ? Fields[0] : string.Empty;

        /// <summary>
        /// With Fields ["TYPE", "a", "b"] and '|' this returns "a|b"; with one field it returns
        /// that field itself, and with none "".
        /// </summary>
        public string GetCustomPayloadValue()
        {
            if (Fields.Count == 0)
            {
                return string.Empty;
            }

            if (Fields.Count == 1)
            {
                return Fields[0];
            }

            return string.Join(_fieldSeparator.ToString(), Fields.Skip(1));
        }
    }

    private class OdtElement
    {
        public OdtElementType Type { get; set; }
        public int HeadingLevel { get; set; }
        /// <summary>
        /// Get-only list of formatted text runs that make up the element.
        /// </summary>
        public List<OdtSpan> Spans { get; } = new List<OdtSpan>();
    }

    /// <summary>
    /// One run of text with its bold, italic and underline flags.
    /// </summary>
    private class OdtSpan
    {
        public string Text { get; set; } = string.Empty;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
    }

    private static partial class PdfEnhancedHelper
    {
        /// <summary>
        /// Extracts PDF form fields as a dictionary of name -> value
        /// </summary>
        public static Dictionary<string, string> ExtractPdfFormFields(string pdfPath)
        {
            // Keys ignore case, so "Name" and "name" count as the same field.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // ReadOnly mode with a using declaration, so the document is disposed when the try
                // block ends.
                using var doc = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfDocumentOpenMode.ReadOnly);
                var acroForm = doc.AcroForm;
                // A PDF without a form or fields gives an empty dictionary.
                if (acroForm?.Fields == null || acroForm.Fields.Count == 0)
                    return result;

                // Walks the form's Fields collection by index; fields nested as kids under a
                // parent field are not descended into here.
                for (int i = 0; i < acroForm.Fields.Count; i++)
                {
                    try
                    {
                        var fieldRef = acroForm.Fields[i];
                        // Null entries still use up an index, so fallback names follow the
                        // position in the collection: an unnamed field at index 2 becomes
                        // "Field3".
                        if (fieldRef == null) continue;

                        // Get field name
                        string name = string.IsNullOrWhiteSpace(fieldRef.Name) ? $"Field{i + 1}" : fieldRef.Name;

                        // Get field value - try different value types
                        string value = ReadAcroFieldValue(fieldRef);

                        // The first occurrence wins; later fields with the same name, including a
                        // real field that happens to be named like a fallback, are dropped.
                        if (!result.ContainsKey(name))
                            result[name] = value ?? string.Empty;
                    }
                    catch
                    {
                        // Skip inaccessible fields
                    }
                }
            }
            catch (Exception ex)
            {
                // An unreadable file is logged as a warning in the shared conversion log, not as
                // an error, and an empty dictionary is returned.
                ConversionErrorHandler.LogWarning("PDF Form Fields", "Could not read PDF form fields: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Tries the /V entry as a string first, then falls back to the raw element's text. Any
        /// failure or missing value gives an empty string, so a broken field looks like an empty
        /// one.
        /// </summary>
        private static string ReadAcroFieldValue(PdfSharp.Pdf.AcroForms.PdfAcroField field)
        {
            try
            {
                // Try direct string value
                var directVal = field.Elements.GetString("/V");
                if (!string.IsNullOrEmpty(directVal)) return directVal;

                // Try as PdfString
                var pdfStr = field.Elements["/V"];
                // Trimming strips slashes and parentheses from both ends, so a value printed as
                // /Yes yields Yes and (abc) yields abc.
                if (pdfStr != null) return pdfStr.ToString()?.Trim(new[] { '/', '(', ')' }) ?? string.Empty;

                return string.Empty;
            }
            catch { return string.Empty; }
        }
    }
}
}
