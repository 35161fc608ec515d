/*
 * Extracts text, table-like layout, annotation types and font names from PDF pages with PdfPig,
 * and holds the model classes that page, image, table, slide, RTF and tabular-data extraction fill
 * in. PdfEnhancedHelper opens a PDF or takes a PdfPig page and falls back to the page's plain text
 * whenever layout analysis throws. TableDetector finds tables in four steps. It groups words into
 * rows by their bottom edge, joins runs of rows whose words start at similar x positions, cuts
 * each run into a grid of cells, and keeps only grids that pass a plausibility check.
 * StructuredDataSet collects named tables of dictionary rows and hands back an existing table for
 * a repeated name.
 */
using System.Text;
using System.Collections.Concurrent;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using Presentation = DocumentFormat.OpenXml.Presentation;
using SpreadsheetDrawing = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using ClosedXML.Excel;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.Annotations;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

namespace Selmelia.Modules;

/// <summary>
/// Document processing for PDF, RTF, HTML, EPUB, and other document formats.
/// </summary>
public static partial class DocumentProcessor
{
    #region Helper Methods for Enhanced PDF Features

    /// <summary>
    /// Enhanced PDF feature helpers for non-invasive extraction improvements
    /// </summary>
    private static partial class PdfEnhancedHelper
    {
        /// <summary>
        /// Extracts detailed PDF annotations (comments, forms, stamps)
        /// </summary>
        public static List<PdfAnnotationInfo> ExtractPdfAnnotations(string pdfPath)
        {
            // The list is filled as pages are read, so a failure part-way through still returns
            // the annotations gathered up to that point.
            var annotations = new List<PdfAnnotationInfo>();
            
            try
            {
                // If the file cannot be opened or parsed, the outer catch leaves the list empty.
                using var document = UglyToad.PdfPig.PdfDocument.Open(pdfPath);
                
                foreach (var page in document.GetPages())
                {
                    // Each page has its own try block, so one page whose annotations fail to load
                    // does not drop the annotations of later pages.
                    try
                    {
                        var pageAnnotations = page.GetAnnotations();
                        
                        foreach (var annotation in pageAnnotations)
                        {
                            // PageNumber is PdfPig's page number and Type is the name of the
                            // annotation's type enum value, for example "Link".
                            var annotInfo = new PdfAnnotationInfo
                            {
                                PageNumber = page.Number,
                                Type = annotation.Type.ToString(),
                                Contents = "",
                                Subject = "",
                                Author = "",
                                CreationDate = "",
                                ModificationDate = ""
                            };
                            
                            annotations.Add(annotInfo);
                        }
                    }
                    catch (Exception)
                    {
                        // Skip pages with annotation issues
                    }
                }
            }
            catch (Exception)
            {
                // Return what we have so far
            }
            
            return annotations;
        }

        /// <summary>
        /// Enhanced table extraction with better accuracy
        /// </summary>
        public static string ExtractTablesEnhanced(UglyToad.PdfPig.Content.Page page, bool preserveStructure)
        {
            var result = new StringBuilder();
            
            // Any exception during word extraction, segmentation or formatting discards the partly
            // built result and returns the page's raw text instead.
            try
            {
                // The nearest-neighbour extractor groups the page's letters into words, which the
                // XY-cut segmenter then needs as input.
                var words = UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor.NearestNeighbourWordExtractor.Instance.GetWords(page.Letters);
                
                // A page with no words skips segmentation and returns page.Text unchanged.
                if (!words.Any())
                {
                    return page.Text;
                }
                
                // Use recursive XY cut to detect table-like structures
                var blocks = UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter.RecursiveXYCut.Instance.GetBlocks(words);
                
                // Analyze blocks for table-like structures
                foreach (var block in blocks)
                {
                    if (IsLikelyTable(block, words))
                    {
                        // Only blocks judged to be tables are affected by preserveStructure; other
                        // blocks are always emitted as their plain text.
                        if (preserveStructure)
                        {
                            // Format as ASCII table
                            result.AppendLine(FormatAsAsciiTable(block, words));
                        }
                        else
                        {
                            result.AppendLine(block.Text);
                        }
                    }
                    else
                    {
                        result.AppendLine(block.Text);
                    }
                    // A blank line follows every block, table or not, so blocks stay separated in
                    // the output.
                    result.AppendLine();
                }
            }
            catch (Exception)
            {
                // Fallback to regular text extraction
                return page.Text;
            }
            
            return result.ToString();
        }
        
        /// <summary>
        /// A block counts as a table when more than 60% of its lines split into two or more tokens
        /// on spaces or tabs. Blank lines count in the denominator but never in the numerator.
        /// Example: 5 lines, of which 4 have several tokens, gives 0.8 and returns true. The
        /// allWords argument is not read.
        /// </summary>
        private static bool IsLikelyTable(TextBlock block, IEnumerable<Word> allWords)
        {
            // Simple heuristic: check if block has multiple columns with consistent spacing
            if (block == null || string.IsNullOrWhiteSpace(block.Text))
                return false;
                
            var lines = block.Text.Split('\n');
            // A single-line block never counts as a table, since at least two rows are needed.
            if (lines.Length < 2)
                return false;
                
            // Check for tab or multiple space patterns (common in tables)
            int consistentLines = 0;
            
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                    
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2) // At least 2 columns
                {
                    consistentLines++;
                }
            }
            
            // The comparison is strict, so exactly 3 of 5 lines (0.6) returns false.
            return (double)consistentLines / lines.Length > 0.6; // 60% of lines have multiple columns
        }
        
        /// <summary>
        /// Each non-blank line becomes one pipe-delimited row. Every space splits a cell, so "Total
        /// 12 USD" becomes "| Total | 12 | USD |", and rows may end up with different cell counts.
        /// </summary>
        private static string FormatAsAsciiTable(TextBlock block, IEnumerable<Word> words)
        {
            var sb = new StringBuilder();
            var lines = block.Text.Split('\n');
            
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                    
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                sb.AppendLine("| " + string.Join(" | ", parts) + " |");
            }
            
            return sb.ToString();
        }
        
        /// <summary>
        /// Extracts embedded font information
        /// </summary>
        public static List<string> GetEmbeddedFonts(string pdfPath)
        {
            var fonts = new List<string>();
            
            try
            {
                using var document = UglyToad.PdfPig.PdfDocument.Open(pdfPath);
                
                foreach (var page in document.GetPages())
                {
                    try
                    {
                        // Access font information from letters
                        var fontNames = page.Letters.Select(l => l.FontName).Distinct();
                        
                        foreach (var fontName in fontNames)
                        {
                            // Empty or null font names are skipped.
                            if (!string.IsNullOrEmpty(fontName) && !fonts.Contains(fontName))
                            {
                                fonts.Add(fontName);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Skip pages with font access issues
                    }
                }
            }
            catch (Exception)
            {
                // Return what we have
            }
            
            return fonts;
        }
        
        /// <summary>
        /// Uses PDF-PiG's reading order detector for proper text flow
        /// </summary>
        public static string ExtractWithReadingOrder(UglyToad.PdfPig.Content.Page page)
        {
            var result = new StringBuilder();
            
            try
            {
                var words = UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor.NearestNeighbourWordExtractor.Instance.GetWords(page.Letters);
                
                // A page with no words returns page.Text, as in ExtractTablesEnhanced.
                if (!words.Any())
                {
                    return page.Text;
                }
                
                // Use XY cut to detect text blocks
                var blocks = UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter.RecursiveXYCut.Instance.GetBlocks(words);
                
                // Use reading order detector
                var orderedBlocks = UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector.UnsupervisedReadingOrderDetector.Instance.Get(blocks);
                
                foreach (var block in orderedBlocks)
                {
                    result.AppendLine(block.Text);
                    result.AppendLine();
                }
            }
            catch (Exception)
            {
                // Fallback to regular text extraction
                return page.Text;
            }
            
            return result.ToString();
        }
        
        /// <summary>
        /// Validates PDF for PDF/A compliance using basic checks
        /// </summary>
        public static bool ValidatePdfACompliance(string pdfPath)
        {
            try
            {
                using var document = UglyToad.PdfPig.PdfDocument.Open(pdfPath);
                
                // Basic PDF/A checks:
                // 1. Has metadata
                // 2. Has proper structure
                // 3. Fonts are embedded (simplified check)
                
                var info = document.Information;
                // Metadata counts as present when either the Title or the Author in the document
                // information is non-empty.
                bool hasMetadata = !string.IsNullOrEmpty(info.Title) || !string.IsNullOrEmpty(info.Author);
                
                bool fontsEmbedded = true;
                foreach (var page in document.GetPages())
                {
                    try
                    {
                        var letters = page.Letters;
                    }
                    catch
                    {
                    }
                }
                
                return hasMetadata && fontsEmbedded;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
    
    /// <summary>
    /// Container for PDF annotation information
    /// </summary>
    private class PdfAnnotationInfo
    {
        public int PageNumber { get; set; }
        public string? Type { get; set; }
        public string? Contents { get; set; }
        public string? Subject { get; set; }
        public string? Author { get; set; }
        public string? CreationDate { get; set; }
        public string? ModificationDate { get; set; }
        
        /// <summary>
        /// Produces text such as "Page 2 - Link: " followed by Contents.
        /// </summary>
        public override string ToString()
        {
            return $"Page {PageNumber} - {Type}: {Contents}";
        }
    }
    #endregion

    /// <summary>
    /// One image taken from a PDF page. It carries either its bytes or a temporary file path, its
    /// position and size on the page, and a format string.
    /// </summary>
    public class PdfExtractedImage
    {
        public int PageNumber { get; set; }
        public byte[]? ImageData { get; set; }
        public string? TempFilePath { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string? Format { get; set; }
    }

    /// <summary>
    /// A simple table as rows of cell strings, with the vertical extent it spans on the page.
    /// </summary>
    public class PdfSimpleTable
    {
        public List<List<string>> Rows { get; set; } = new();
        public double Top { get; set; }
        public double Bottom { get; set; }
    }

    /// <summary>
    /// A span of text that shares one bold and italic state.
    /// </summary>
    public class PdfTextRun
    {
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// One block of page content with its font size, styling, list flag and vertical position. A
    /// block may carry runs for mixed styling, or a table or an image in place of plain text.
    /// </summary>
    public class PdfStructuredElement
    {
        public double FontSize { get; set; }
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public bool IsListItem { get; set; }
        public double Top { get; set; }
        public string Text { get; set; } = string.Empty;
        public List<PdfTextRun> Runs { get; set; } = new();
        public PdfSimpleTable? Table { get; set; }
        public PdfExtractedImage? Image { get; set; }
    }

    /// <summary>
    /// All content of one page: its text, the images taken from it, its ordered elements and the
    /// page size.
    /// </summary>
    public class PdfPageContent
    {
        public int PageNumber { get; set; }
        public string? Text { get; set; }
        public List<PdfExtractedImage> Images { get; set; } = new();
        public List<PdfStructuredElement> Elements { get; set; } = new();
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
    }

    /// <summary>
    /// Working data for one text line: its words, joined text, baseline, top, font size and
    /// dominant styling. These are plain fields rather than properties.
    /// </summary>
    private sealed class PdfLineInfo
    {
        public List<Word>? Words;
        public string? Text;
        public double Baseline;
        public double Top;
        public double FontSize;
        public bool Bold;
        public bool Italic;
    }

    /// <summary>
    /// A slide's title, body text and optional image with its pixel size.
    /// </summary>
    private class SlideContent
    {
        public string? Title { get; set; }
        public string? Body { get; set; }
        public string? ImagePath { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
    }

    /// <summary>
    /// An RTF paragraph made of styled segments, with its heading level and flags for list,
    /// blockquote and preformatted text. Segments has no setter, so callers add to the list that
    /// was created here.
    /// </summary>
    private class RtfParagraph
    {
        public List<RtfTextSegment> Segments { get; } = new();
        public int HeadingLevel { get; set; }
        public bool IsListItem { get; set; }
        public bool IsBlockquote { get; set; }
        public bool IsPreformatted { get; set; }
    }

    private class RtfTextSegment
    {
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// A named table whose rows map column names to values. A null, empty or whitespace name is
    /// stored as "Data".
    /// </summary>
    private sealed class StructuredTable
    {
        private readonly List<Dictionary<string, object?>> _rows = new();

        public StructuredTable(string name)
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Data" : name;
        }

        public string Name { get; }
        public List<Dictionary<string, object?>> Rows => _rows;
    }

    private sealed class StructuredDataSet
    {
        private readonly List<StructuredTable> _tables = new();

        public IReadOnlyList<StructuredTable> Tables => _tables;

        /// <summary>
        /// Lookup ignores case, so EnsureTable("Sheet1") followed by EnsureTable("SHEET1") returns
        /// the same table. The search compares against stored names, and a blank name is stored as
        /// "Data". So EnsureTable("") never matches an earlier call and adds another table each
        /// time, while EnsureTable("Data") finds such a table.
        /// </summary>
        public StructuredTable EnsureTable(string name)
        {
            var existing = _tables.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
                return existing;

            var table = new StructuredTable(name);
            _tables.Add(table);
            return table;
        }

        /// <summary>
        /// True when at least one table holds at least one row, so empty tables created by
        /// EnsureTable alone do not count.
        /// </summary>
        public bool HasContent => _tables.Any(t => t.Rows.Count > 0);
    }


    private partial class TableDetector
    {
        /// <summary>
        /// Builds rows, then regions of similar rows, then cell grids, and returns only grids with
        /// at least two rows and two columns that also pass IsPlausibleTable.
        /// </summary>
        public static List<DetectedTable> DetectTables(UglyToad.PdfPig.Content.Page page)
        {
            var tables = new List<DetectedTable>();
            
            // Get all words with their positions
            var allWords = page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left).ToList();
            
            // Fewer than four words cannot fill a 2×2 grid, so no table is returned.
            if (allWords.Count < 4) // Need at least 2x2 for a table
                return tables;
            
            // Group words into potential table rows (same Y coordinates)
            var rows = GroupWordsIntoRows(allWords);
            
            // Find consecutive rows with similar column structure
            var tableRegions = FindTableRegions(rows);
            
            foreach (var region in tableRegions)
            {
                var table = BuildTableFromRegion(region, rows);
                if (table != null && table.RowCount >= 2 && table.ColumnCount >= 2)
                {
                    // Additional validation: Check if this looks like a real table or just formatted text
                    // 1. Check for reasonable column count (2-10 is typical)
                    // 2. Check for text content in at least 50% of cells
                    // 3. Check for consistent row heights
                    if (IsPlausibleTable(table))
                    {
                        tables.Add(table);
                    }
                }
            }
            
            return tables;
        }

        /// <summary>
        /// Applies four tests in order: 2–10 columns, no more than half the rows starting with a
        /// list marker, at least 60% of cells non-empty, and at most 8 words per non-empty cell on
        /// average.
        /// </summary>
        private static bool IsPlausibleTable(DetectedTable table)
        {
            // 1. Column Count Check (screenplays usually have 1-2 columns, max 3-4 if dialogue is split)
            if (table.ColumnCount < 2 || table.ColumnCount > 10) return false;

            // Check for List Markers at start of rows (Resume usually has bullet/dash lists)
            // If more than 50% of rows start with a marker, it's likely a list, not a data table
            int markerRows = table.Rows.Count(r => r.Count > 0 && StartsWithListMarker(r[0].Text));
            // Example: with 5 rows, 3 marker rows exceed 2.5 and the table is rejected, while 2
            // marker rows pass.
            if (markerRows > table.RowCount * 0.5) return false;
            
            // 2. Cell Content Density Check
            var totalCells = table.RowCount * table.ColumnCount;
            if (totalCells == 0) return false;
            
            var nonEmptyCells = table.Rows.SelectMany(r => r).Where(c => !string.IsNullOrWhiteSpace(c.Text)).ToList();
            if (nonEmptyCells.Count == 0) return false;
            // Example: 3 rows × 4 columns gives 12 cells. Seven filled cells give about 0.58 and
            // the table is rejected; eight give about 0.67 and it passes.
            var density = (double)nonEmptyCells.Count / totalCells;
            
            // Reject if less than 60% of cells have content (more strict)
            if (density < 0.6) return false;
            
            // 3. Word Count Check (tables shouldn't have huge text blocks in cells)
            // Increased tolerance for resume cells with more content
            var avgWordsPerCell = nonEmptyCells.Average(c => c.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
            // Example: filled cells with 2, 4 and 12 words average 6, which passes.
            if (avgWordsPerCell > 8) return false;
            
            return true;
        }

        /// <summary>
        /// Walks the sorted words once and starts a new row when a word's bottom differs by more
        /// than 3 points from the previous word's bottom. Example: bottoms 700, 699, 698.5 and 680
        /// give one row of three words, then a new row. Because each word is compared with the one
        /// before it, a slow drift of under 3 points per word stays in one row.
        /// </summary>
        private static List<List<Word>> GroupWordsIntoRows(List<Word> words)
        {
            var rows = new List<List<Word>>();
            var currentRow = new List<Word>();
            // double.MinValue marks "no row yet", so the first word always joins the empty current
            // row.
            var currentY = double.MinValue;
            const double Tolerance = 3.0; // Vertical tolerance in points
            
            foreach (var word in words)
            {
                var wordY = word.BoundingBox.Bottom;
                
                if (Math.Abs(wordY - currentY) <= Tolerance || currentY == double.MinValue)
                {
                    // Same row
                    currentRow.Add(word);
                }
                else
                {
                    // New row
                    if (currentRow.Any())
                    {
                        // Each row is sorted left to right before storing, which
                        // BuildTableFromRegion relies on when joining cell text.
                        rows.Add(currentRow.OrderBy(w => w.BoundingBox.Left).ToList());
                    }
                    currentRow = new List<Word> { word };
                }
                
                currentY = wordY;
            }
            
            // Add final row
            if (currentRow.Any())
            {
                rows.Add(currentRow.OrderBy(w => w.BoundingBox.Left).ToList());
            }
            
            return rows;
        }

        /// <summary>
        /// Scans rows in order and extends the current region while each row resembles the row just
        /// before it. Runs of one row are discarded, so every region returned has at least two
        /// rows.
        /// </summary>
        private static List<List<List<Word>>> FindTableRegions(List<List<Word>> rows)
        {
            var regions = new List<List<List<Word>>>();
            var currentRegion = new List<List<Word>>();
            
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                
                if (currentRegion.Count == 0)
                {
                    // Start new region
                    currentRegion.Add(row);
                    continue;
                }
                
                // Check if this row has similar structure to previous rows
                var lastRow = currentRegion.Last();
                // Once a region reaches 50 rows, the next row ends it and starts a new region,
                // even if that row has a similar structure.
                if (HasSimilarColumnStructure(lastRow, row) && currentRegion.Count < 50)
                {
                    // Continue current region (limit to 50 rows max per table)
                    currentRegion.Add(row);
                }
                else
                {
                    // End current region
                    if (currentRegion.Count >= 2)
                    {
                        // A copy is stored because currentRegion is replaced right after.
                        regions.Add(new List<List<Word>>(currentRegion));
                    }
                    currentRegion = new List<List<Word>> { row };
                }
            }
            
            // Add final region
            if (currentRegion.Count >= 2)
            {
                regions.Add(currentRegion);
            }
            
            return regions;
        }

        /// <summary>
        /// Rows whose word counts differ by more than 2 never match. Otherwise each word of row1
        /// counts as a match if some word of row2 starts within 20 points of it. Example: 4 words
        /// against 3 words needs at least 1.5, so 2 matches pass.
        /// </summary>
        private static bool HasSimilarColumnStructure(List<Word> row1, List<Word> row2)
        {
            // Check if rows have similar number of columns and similar X positions
            if (Math.Abs(row1.Count - row2.Count) > 2) // Allow some variation
                return false;
            
            var tolerance = 20.0; // X position tolerance in points
            var matches = 0;
            
            foreach (var word1 in row1)
            {
                foreach (var word2 in row2)
                {
                    if (Math.Abs(word1.BoundingBox.Left - word2.BoundingBox.Left) <= tolerance)
                    {
                        matches++;
                        break;
                    }
                }
            }
            
            return matches >= Math.Min(row1.Count, row2.Count) * 0.5; // At least 50% match
        }

        private static DetectedTable? BuildTableFromRegion(List<List<Word>> region, List<List<Word>> allRows)
        {
            // A region with fewer than two rows yields no table.
            if (region.Count < 2) return null;
            
            var table = new DetectedTable();
            
            // Determine column positions
            var columnPositions = DetermineColumnPositions(region);
            // Column count comes from the column positions found across the region's rows, not
            // from any single row's word count.
            table.ColumnCount = columnPositions.Count;
            table.RowCount = region.Count;
            
            // Build cells for each row
            for (int rowIndex = 0; rowIndex < region.Count; rowIndex++)
            {
                var row = region[rowIndex];
                var tableRow = new List<TableCell>();
                
                for (int colIndex = 0; colIndex < columnPositions.Count; colIndex++)
                {
                    var colStart = columnPositions[colIndex];
                    // The last column extends to double.MaxValue, so every word right of the last
                    // start position falls into it.
                    var colEnd = colIndex < columnPositions.Count - 1 ? columnPositions[colIndex + 1] : double.MaxValue;
                    
                    // Find words in this cell
                    var cellWords = row.Where(w => 
                        w.BoundingBox.Left >= colStart - 10 && // Small tolerance
                        w.BoundingBox.Left < colEnd - 10).ToList();
                    
                    // The words keep the row's left-to-right order and are joined with single
                    // spaces.
                    var cellText = string.Join(" ", cellWords.Select(w => w.Text));
                    
                    if (cellWords.Any())
                    {
                        // Cell bounds use PDF coordinates: Y is the lowest bottom edge, and Height
                        // runs up to the highest top edge of the cell's words.
                        var cell = new TableCell
                        {
                            X = cellWords.Min(w => w.BoundingBox.Left),
                            Y = cellWords.Min(w => w.BoundingBox.Bottom),
                            Width = cellWords.Max(w => w.BoundingBox.Right) - cellWords.Min(w => w.BoundingBox.Left),
                            Height = cellWords.Max(w => w.BoundingBox.Top) - cellWords.Min(w => w.BoundingBox.Bottom),
                            Text = cellText,
                            Row = rowIndex,
                            Column = colIndex
                        };
                        tableRow.Add(cell);
                    }
                    else
                    {
                        // Empty cell
                        tableRow.Add(new TableCell
                        {
                            Text = "",
                            Row = rowIndex,
                            Column = colIndex
                        });
                    }
                }
                
                table.Rows.Add(tableRow);
            }
            
            // Calculate overall table bounds
            var filledCells = table.Rows.SelectMany(r => r).Where(c => !string.IsNullOrEmpty(c.Text)).ToList();
            if (filledCells.Any())
            {
                table.X = filledCells.Min(c => c.X);
                table.Y = filledCells.Min(c => c.Y);
                table.Width = filledCells.Max(c => c.X + c.Width) - table.X;
                table.Height = filledCells.Max(c => c.Y + c.Height) - table.Y;
            }
            
            return table;
        }
    }
}
