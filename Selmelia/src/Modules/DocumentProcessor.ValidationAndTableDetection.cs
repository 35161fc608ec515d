/*
 * Holds the validation and table-formatting helpers of the DocumentProcessor partial class and the
 * vCard contact data types. ValidationHelper checks a file's leading bytes against known
 * signatures, guesses a text file's encoding, and judges whether a converted file is big enough
 * and has the right signature, recording the result in a ConversionQualityReport. It also cleans
 * path strings and tests whether a path lies under a given directory. TableDetector groups word
 * positions into columns and renders a DetectedTable either as padded columns or as "header:
 * value" lines. The vCard classes only hold parsed contact fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UglyToad.PdfPig.Content;
using static Selmelia.MainWindow;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        #region Helper Classes

        /// <summary>
        /// Stateless helpers; the only shared data is the read-only signature table, which
        /// CalculateQualityMetrics reaches through ValidateFileSignature.
        /// </summary>
        private static class ValidationHelper
        {
            // File signature validation for common formats
            private static readonly Dictionary<string, byte[][]> FileSignatures = new Dictionary<string, byte[][]>
            {
                { ".pdf", new[] { new byte[] { 0x25, 0x50, 0x44, 0x46 } } }, // %PDF
                { ".zip", new[] { new byte[] { 0x50, 0x4B, 0x03, 0x04 }, new byte[] { 0x50, 0x4B, 0x05, 0x06 } } }, // PK\x03\x04 or PK\x05\x06
                { ".docx", new[] { new byte[] { 0x50, 0x4B, 0x03, 0x04 } } }, // Valid DOCX
                { ".xlsx", new[] { new byte[] { 0x50, 0x4B, 0x03, 0x04 } } },  // Valid XLSX
                { ".pptx", new[] { new byte[] { 0x50, 0x4B, 0x03, 0x04 } } },  // Valid PPTX
                { ".png", new[] { new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A } } },
                { ".jpg", new[] { new byte[] { 0xFF, 0xD8, 0xFF } } },
                { ".jpeg", new[] { new byte[] { 0xFF, 0xD8, 0xFF } } },
                { ".gif", new[] { new byte[] { 0x47, 0x49, 0x46, 0x38 } } },  // GIF8
                { ".bmp", new[] { new byte[] { 0x42, 0x4D } } },              // BM
                { ".rtf", new[] { new byte[] { 0x7B, 0x5C, 0x72, 0x74, 0x66 } } }, // {\rtf
                { ".xml", new[] { new byte[] { 0x3C, 0x3F, 0x78, 0x6D, 0x6C } } }, // <?xml
                { ".html", new[] { new byte[] { 0x3C, 0x21, 0x44, 0x4F, 0x43, 0x54, 0x59, 0x50, 0x45 } } } // <!DOCTYPE
            };

            /// <summary>
            /// Returns false when the file is missing or the extension is blank. Returns true for
            /// extensions with no table entry and when reading throws. Otherwise it returns true
            /// only if at least one listed signature matches the first bytes of the file.
            /// </summary>
            public static bool ValidateFileSignature(string filePath, string expectedExtension)
            {
                if (!File.Exists(filePath) || string.IsNullOrWhiteSpace(expectedExtension))
                    return false;

                // Table keys are lower case with a leading dot, so ".PDF" matches but "pdf" finds
                // no entry and passes unchecked.
                expectedExtension = expectedExtension.ToLower();

                // If no signature check needed, return true
                if (!FileSignatures.ContainsKey(expectedExtension))
                    return true;

                try
                {
                    using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        var signatures = FileSignatures[expectedExtension];

                        // Check all acceptable signatures for this format
                        foreach (var signature in signatures)
                        {
                            // Each candidate signature is read afresh from offset 0, so ".zip" can
                            // match either of its two prefixes.
                            byte[] headerBytes = new byte[signature.Length];
                            stream.Position = 0;
                            int bytesRead = stream.Read(headerBytes, 0, signature.Length);

                            // A file shorter than the signature cannot match it and falls through
                            // to the next candidate.
                            if (bytesRead >= signature.Length)
                            {
                                bool matches = true;
                                for (int i = 0; i < signature.Length; i++)
                                {
                                    if (headerBytes[i] != signature[i])
                                    {
                                        matches = false;
                                        break;
                                    }
                                }

                                if (matches)
                                    return true;
                            }
                        }

                        // Reached only when the file was read but no candidate matched, which is
                        // the one path that rejects a readable file.
                        return false; // No signature matched
                    }
                }
                catch (Exception)
                {
                    // If we can't read the file, assume it's valid and let other validation handle it
                    return true;
                }
            }

            // Detect text file encoding
            public static System.Text.Encoding DetectTextEncoding(string filePath, int sampleSize = 4096)
            {
                // Tests byte order marks first, then scans at most sampleSize bytes from the
                // start. Any exception yields UTF8.
                try
                {
                    using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        // If the file is shorter than 4 bytes, the unread slots stay zero, so no
                        // byte order mark test can match.
                        byte[] buffer = new byte[4];
                        stream.Read(buffer, 0, 4);
                        stream.Position = 0; // Reset

                        // Check for BOM (Byte Order Mark)
                        if (buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
                            return System.Text.Encoding.UTF8;

                        // This test must come before the UTF-16 LE test, because FF FE also begins
                        // the four-byte mark tested here.
                        if (buffer[0] == 0xFF && buffer[1] == 0xFE && buffer[2] == 0x00 && buffer[3] == 0x00)
                            return System.Text.Encoding.UTF32;

                        if (buffer[0] == 0xFF && buffer[1] == 0xFE)
                            return System.Text.Encoding.Unicode; // UTF-16 LE

                        if (buffer[0] == 0xFE && buffer[1] == 0xFF)
                            return System.Text.Encoding.BigEndianUnicode; // UTF-16 BE

                        // No BOM found, analyze content
                        int bytesToRead = (int)Math.Min(sampleSize, stream.Length);
                        // Position was reset to 0, so the sample includes any leading bytes. A
                        // file of 10 bytes gives a 10-byte sample, not 4096.
                        byte[] sample = new byte[bytesToRead];
                        stream.Read(sample, 0, bytesToRead);

                        // Check if valid UTF-8
                        if (IsValidUtf8(sample))
                            return System.Text.Encoding.UTF8;

                        // Count non-ASCII bytes
                        int nonAscii = sample.Count(b => b > 127);

                        // If all ASCII, use ASCII
                        if (nonAscii == 0)
                            return System.Text.Encoding.ASCII;

                        // Default to system encoding for non-UTF content
                        return System.Text.Encoding.Default;
                    }
                }
                catch (Exception)
                {
                    return System.Text.Encoding.UTF8; // Safe default
                }
            }

            /// <summary>
            /// Walks the buffer one sequence at a time, checking only the lead-byte pattern and
            /// that each continuation byte has the form 10xxxxxx. An empty array returns true.
            /// </summary>
            private static bool IsValidUtf8(byte[] bytes)
            {
                int i = 0;
                while (i < bytes.Length)
                {
                    byte b = bytes[i];

                    // ASCII (0x00-0x7F)
                    if (b <= 0x7F)
                    {
                        i++;
                        continue;
                    }

                    // Determine expected number of bytes
                    int expectedBytes;
                    // Example: lead 0xC3 masked with 0xE0 gives 0xC0, so 2 bytes are expected. A
                    // following 0xA9 masked with 0xC0 gives 0x80, so the pair is accepted and i
                    // advances by 2.
                    if ((b & 0xE0) == 0xC0) expectedBytes = 2;      // 110xxxxx
                    else if ((b & 0xF0) == 0xE0) expectedBytes = 3; // 1110xxxx
                    else if ((b & 0xF8) == 0xF0) expectedBytes = 4; // 11110xxx
                    else return false; // Invalid UTF-8 start byte

                    // Check if we have enough bytes
                    if (i + expectedBytes > bytes.Length)
                        return false;

                    // Check continuation bytes (10xxxxxx)
                    for (int j = 1; j < expectedBytes; j++)
                    {
                        // A lead byte whose sequence runs past the end of the sample already
                        // returned false above. Here a missing 10xxxxxx continuation rejects the
                        // whole buffer.
                        if ((bytes[i + j] & 0xC0) != 0x80)
                            return false;
                    }

                    i += expectedBytes;
                }

                return true;
            }

            // Track quality metrics
            public static ConversionQualityReport CalculateQualityMetrics(string inputPath, string outputPath,
                string inputExt, string outputExt)
            {
                // Fills the report from the sizes and times of both files. Any exception, such as
                // FileInfo.Length on a missing file, leaves Success false with score 0.
                var report = new ConversionQualityReport
                {
                    InputPath = inputPath,
                    OutputPath = outputPath,
                    InputFormat = inputExt,
                    OutputFormat = outputExt,
                    Timestamp = DateTime.Now
                };

                try
                {
                    // File size metrics
                    var inputInfo = new FileInfo(inputPath);
                    var outputInfo = new FileInfo(outputPath);

                    report.InputSizeBytes = inputInfo.Length;
                    report.OutputSizeBytes = outputInfo.Length;
                    // The ratio is output size over input size. A 2000-byte input and a 500-byte
                    // output give 0.25, which ToString prints as 25.00%. An empty input gives 0
                    // rather than dividing by zero.
                    report.CompressionRatio = inputInfo.Length > 0
                        ? (double)outputInfo.Length / inputInfo.Length
                        : 0;

                    // File validity
                    report.OutputValid = outputInfo.Length > 0 &&
                        ValidateFileSignature(outputPath, outputExt);

                    // Conversion time (approximate from file times)
                    report.ProcessingTimeMs = (int)(outputInfo.CreationTime - inputInfo.LastAccessTime).TotalMilliseconds;

                    // Quality warnings
                    if (outputInfo.Length < 100)
                    {
                        // Checked first, so an output under 100 bytes scores 0.3 even when it is
                        // also a short ".txt" file.
                        report.QualityWarnings.Add("Output file is suspiciously small (< 100 bytes)");
                        report.QualityScore = 0.3;
                    }
                    else if (outputExt == ".txt" &&
                             outputInfo.Length < inputInfo.Length * 0.1)
                    {
                        // Example: a 10000-byte input and a 900-byte ".txt" output gives 900 <
                        // 1000, so the score is 0.6. The ".txt" comparison is case-sensitive.
                        report.QualityWarnings.Add("Text extraction may be incomplete (< 10% of original size)");
                        report.QualityScore = 0.6;
                    }
                    else
                    {
                        report.QualityScore = 1.0;
                    }

                    report.Success = true;
                }
                catch (Exception ex)
                {
                    // Fields set before the exception, such as sizes already read, stay in the
                    // report.
                    report.Success = false;
                    report.ErrorMessage = ex.Message;
                    report.QualityScore = 0;
                }

                return report;
            }

            /// <summary>
            /// Null or whitespace input is returned unchanged.
            /// </summary>
            public static string SanitizeFilePath(string path)
            {
                if (string.IsNullOrWhiteSpace(path))
                    return path;

                // Path sanitization
                // Remove directory traversal attempts (loop to handle ".../.../" patterns)
                string previous;
                // Repeats the removal until the string stops changing, so the result contains no
                // ".." at all. For example, "a/.../b" becomes "a/./b".
                do
                {
                    previous = path;
                    path = path.Replace("..", "");
                } while (path != previous);

                // Remove invalid characters
                var invalid = Path.GetInvalidPathChars();
                // Splitting on the invalid characters and joining with "_" replaces each invalid
                // character with one underscore.
                path = string.Join("_", path.Split(invalid));

                // Normalize path (may throw for invalid paths)
                try
                {
                    // GetFullPath resolves a relative result against the current directory. If it
                    // throws, the cleaned but unresolved string is returned.
                    path = Path.GetFullPath(path);
                }
                catch (Exception)
                {
                    // If path is invalid, return sanitized version without normalization
                }

                return path;
            }

            /// <summary>
            /// Both paths are resolved to full paths, then compared as strings ignoring case. Any
            /// exception returns false.
            /// </summary>
            public static bool IsPathWithinDirectory(string candidatePath, string allowedDirectory)
            {
                try
                {
                    // Get full paths and normalize directory separators
                    string fullCandidatePath = Path.GetFullPath(candidatePath);
                    string fullAllowedDir = Path.GetFullPath(allowedDirectory);

                    // Ensure directory path ends with separator
                    if (!fullAllowedDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        // The trailing separator stops "C:\data2\x" from counting as inside
                        // "C:\data". It also means the directory path itself, given without a
                        // trailing separator, is not counted as inside.
                        fullAllowedDir += Path.DirectorySeparatorChar;
                    }

                    // Check if candidate path is within allowed directory
                    return fullCandidatePath.StartsWith(fullAllowedDir, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false; // Invalid paths are not within directory
                }
            }

            // Minimum quality threshold
            public static bool MeetsMinimumQuality(string outputPath, long minimumSizeBytes = 50)
            {
                // A missing file, or any error reading it, returns false. Otherwise a file of
                // exactly minimumSizeBytes passes, 50 bytes by default.
                try
                {
                    if (!File.Exists(outputPath))
                        return false;

                    var fileInfo = new FileInfo(outputPath);
                    return fileInfo.Length >= minimumSizeBytes;
                }
                catch
                {
                    return false;
                }
            }
        }

        // Conversion quality reporting
        private class ConversionQualityReport
        {
            /// <summary>
            /// Plain data filled by CalculateQualityMetrics. QualityWarnings starts as an empty
            /// list, so ToString can enumerate it without a null check.
            /// </summary>
            public bool Success { get; set; }
            public string InputPath { get; set; }
            public string OutputPath { get; set; }
            public string InputFormat { get; set; }
            public string OutputFormat { get; set; }
            public long InputSizeBytes { get; set; }
            public long OutputSizeBytes { get; set; }
            public double CompressionRatio { get; set; }
            public List<string> QualityWarnings { get; set; } = new List<string>();
            public bool OutputValid { get; set; }
            public double QualityScore { get; set; }
            public string ErrorMessage { get; set; }
            public int ProcessingTimeMs { get; set; }
            public DateTime Timestamp { get; set; }

            /// <summary>
            /// Prints file names only, not directories. QualityScore uses P0, so 0.6 prints as
            /// "60%". The warnings and error sections appear only when they have content.
            /// </summary>
            public override string ToString()
            {
                var report = new StringBuilder();
                report.AppendLine($"Conversion Quality Report - {Timestamp:yyyy-MM-dd HH:mm:ss}");
                report.AppendLine($"Input: {Path.GetFileName(InputPath)} ({InputFormat}) - {InputSizeBytes:N0} bytes");
                report.AppendLine($"Output: {Path.GetFileName(OutputPath)} ({OutputFormat}) - {OutputSizeBytes:N0} bytes");
                report.AppendLine($"Compression Ratio: {CompressionRatio:P2}");
                report.AppendLine($"Quality Score: {QualityScore:P0}");
                report.AppendLine($"Processing Time: {ProcessingTimeMs}ms");
                report.AppendLine($"Output Valid: {OutputValid}");

                if (QualityWarnings.Any())
                {
                    report.AppendLine("Warnings:");
                    foreach (var warning in QualityWarnings)
                        report.AppendLine($"  - {warning}");
                }

                if (!string.IsNullOrEmpty(ErrorMessage))
                    report.AppendLine($"Error: {ErrorMessage}");

                return report.ToString();
            }
        }

        #endregion

        #region Table Recognition (Priority 1 Feature)

        private partial class TableDetector
        {
            // Column detection using clustering
            private static List<double> DetermineColumnPositions(List<List<Word>> region)
            {
                // Greedy clustering over the sorted left edges of every word in every row. A new
                // column starts only when an edge is more than 15 units from every position kept
                // so far. An empty region returns an empty list.
                var columnPositions = new List<double>();

                // Collect all X positions from all rows
                var allXPositions = region.SelectMany(row => row.Select(w => w.BoundingBox.Left))
                    .OrderBy(x => x)
                    .ToList();

                if (!allXPositions.Any())
                    return columnPositions;

                // Cluster X positions to find natural column boundaries
                double clusterTolerance = 15;
                // The smallest edge seeds the first column. Example: edges 10, 20, 30, 40 keep 10.
                // Then 20 is within 15 of 10, 30 is 20 away and becomes a new column, and 40 is
                // within 15 of 30, giving [10, 30].
                columnPositions.Add(allXPositions[0]);

                foreach (var x in allXPositions)
                {
                    // Check if this x is close to any existing column position
                    bool isNewColumn = !columnPositions.Any(pos => Math.Abs(pos - x) <= clusterTolerance);

                    if (isNewColumn)
                    {
                        columnPositions.Add(x);
                    }
                }

                // The edges are processed in ascending order, so this sort leaves the order
                // unchanged.
                return columnPositions.OrderBy(p => p).ToList();
            }

            // Format table as text based on extraction mode
            public static string FormatTableAsText(TableDetector.DetectedTable table, ConversionOptions.TableExtractionMode mode)
            {
                // A null or row-less table yields an empty string. Otherwise the output is the
                // chosen formatter's text plus one extra line break.
                if (table == null || table.Rows.Count == 0)
                    return string.Empty;

                var sb = new StringBuilder();

                switch (mode)
                {
                    case ConversionOptions.TableExtractionMode.Preserve:
                        // Format as aligned columns
                        sb.AppendLine(FormatTablePreserved(table));
                        break;

                    case ConversionOptions.TableExtractionMode.Linearize:
                        // Format as key-value pairs
                        sb.AppendLine(FormatTableLinearized(table));
                        break;

                    case ConversionOptions.TableExtractionMode.Smart:
                    // Values outside the enum fall here too. Example: a table with 7 columns, or
                    // 21 rows, is linearized. One with 6 columns and 20 rows is kept in columns.
                    default:
                        // Smart mode: Use preserve for small tables (up to 6 columns and 20 rows), linearize for large tables
                        if (table.ColumnCount <= 6 && table.RowCount <= 20)
                        {
                            sb.AppendLine(FormatTablePreserved(table));
                        }
                        else
                        {
                            sb.AppendLine(FormatTableLinearized(table));
                        }
                        break;
                }

                return sb.ToString();
            }

            /// <summary>
            /// Uses ColumnCount, not each row's length, so short rows get blank cells padded to the
            /// column width.
            /// </summary>
            private static string FormatTablePreserved(TableDetector.DetectedTable table)
            {
                var sb = new StringBuilder();

                // Calculate column widths
                var colWidths = new int[table.ColumnCount];
                for (int col = 0; col < table.ColumnCount; col++)
                {
                    // Width is the longest cell text in that column. Null text counts as 0, and
                    // rows too short to reach the column are skipped.
                    colWidths[col] = table.Rows
                        .Where(r => r.Count > col)
                        .Max(r => r[col].Text?.Length ?? 0);
                    // Clamped to 8..40, so a column holding only "ID" is still 8 wide.
                    colWidths[col] = Math.Min(Math.Max(colWidths[col], 8), 40); // Min 8, Max 40 chars
                }

                foreach (var row in table.Rows)
                {
                    for (int col = 0; col < table.ColumnCount; col++)
                    {
                        // A text longer than its width is cut to width - 3 characters plus "...".
                        // A 50-character cell in a 40-wide column becomes 37 characters plus
                        // "...". The minimum width of 8 keeps the cut length positive.
                        var cellText = col < row.Count ? row[col].Text ?? "" : "";
                        if (cellText.Length > colWidths[col])
                            cellText = cellText.Substring(0, colWidths[col] - 3) + "...";

                        // Two spaces of padding beyond the width separate adjacent columns.
                        sb.Append(cellText.PadRight(colWidths[col] + 2));
                    }
                    sb.AppendLine();
                }

                return sb.ToString();
            }

            /// <summary>
            /// Treats the first row as headers and writes each later row as "header: value" lines.
            /// Cells are paired by index.
            /// </summary>
            private static string FormatTableLinearized(TableDetector.DetectedTable table)
            {
                var sb = new StringBuilder();

                // A table holding only a header row produces an empty string.
                var headerRow = table.Rows.FirstOrDefault();
                if (headerRow == null) return string.Empty;

                for (int i = 1; i < table.Rows.Count; i++)
                {
                    var row = table.Rows[i];
                    // Pairs only up to the shorter of the header row and data row. Extra cells on
                    // either side are dropped.
                    for (int j = 0; j < Math.Min(headerRow.Count, row.Count); j++)
                    {
                        var headerText = headerRow[j].Text;
                        var cellText = row[j].Text;

                        if (!string.IsNullOrWhiteSpace(headerText) && !string.IsNullOrWhiteSpace(cellText))
                        {
                            sb.AppendLine($"{headerText}: {cellText}");
                        }
                    }
                    // Written even when every pair was skipped for blank header or value, so rows
                    // with nothing printable still leave a blank line.
                    sb.AppendLine(); // Blank line between rows
                }

                return sb.ToString();
            }

            /// <summary>
            /// One table cell. The formatters here read only Text; the position and Row/Column
            /// fields are carried for other code.
            /// </summary>
            public class TableCell
            {
                public double X { get; set; }
                public double Y { get; set; }
                public double Width { get; set; }
                public double Height { get; set; }
                public string Text { get; set; }
                public int Row { get; set; }
                public int Column { get; set; }
            }

            /// <summary>
            /// ColumnCount and RowCount are stored separately from Rows. The formatters use
            /// ColumnCount for widths and both counts for the Smart choice, so they must be kept in
            /// step with Rows.
            /// </summary>
            public class DetectedTable
            {
                public double X { get; set; }
                public double Y { get; set; }
                public double Width { get; set; }
                public double Height { get; set; }
                public List<List<TableCell>> Rows { get; set; } = new List<List<TableCell>>();
                /// <summary>
                /// Each inner list is one row in display order, and rows may differ in length.
                /// </summary>
                public int ColumnCount { get; set; }
                public int RowCount { get; set; }
            }
        }
        #endregion

        // Method Group 28 - VCARD to Other Formats
        private class VCardContact
        {
            /// <summary>
            /// A parsed contact held as plain strings. The list properties start empty rather than
            /// null.
            /// </summary>
            public string FullName { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string MiddleName { get; set; }
            public string Prefix { get; set; }
            public string Suffix { get; set; }
            public string Nickname { get; set; }
            public string Organization { get; set; }
            public string Title { get; set; }
            public string Department { get; set; }
            public string Birthday { get; set; }
            public string Anniversary { get; set; }
            public string Photo { get; set; }
            public string Note { get; set; }
            public string Version { get; set; }
            public string Uid { get; set; }
            public string Rev { get; set; }
            public List<PhoneEntry> Phones { get; set; } = new List<PhoneEntry>();
            public List<EmailEntry> Emails { get; set; } = new List<EmailEntry>();
            public List<AddressEntry> Addresses { get; set; } = new List<AddressEntry>();
            public List<UrlEntry> Urls { get; set; } = new List<UrlEntry>();
            public List<string> Categories { get; set; } = new List<string>();
            /// <summary>
            /// Keys compare case-insensitively, so adding both "X-ABC" and "x-abc" collides.
            /// </summary>
            public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One telephone entry. Type is free text and IsPreferred marks the preferred number.
        /// </summary>
        private class PhoneEntry
        {
            public string Type { get; set; }
            public string Number { get; set; }
            public bool IsPreferred { get; set; }
        }

        private class EmailEntry
        {
            public string Type { get; set; }
            public string Address { get; set; }
            public bool IsPreferred { get; set; }
        }

        private class AddressEntry
        {
            public string Type { get; set; }
            public string Street { get; set; }
            public string City { get; set; }
            public string Region { get; set; }
            public string PostalCode { get; set; }
            public string Country { get; set; }
            public string PoBox { get; set; }
            public string Extended { get; set; }
            public bool IsPreferred { get; set; }
            /// <summary>
            /// Joins the non-blank parts among Street, City, Region, PostalCode and Country with ",
            /// ". PoBox and Extended are left out. Example: Street "S", City null, Country "C"
            /// gives "S, C".
            /// </summary>
            public string FullAddress => string.Join(", ",
                new[] { Street, City, Region, PostalCode, Country }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        private class UrlEntry
        {
            public string Type { get; set; }
            public string Url { get; set; }
        }
    }
}
