/*
 * Checks font and image files for structural damage and records each problem as a FileHealthIssue
 * on a report; the fonts also get a repair path. Font analysis reads the WOFF or WOFF2 header as
 * big-endian integers and compares the declared sizes and counts with the real file length. Font
 * repair first extracts and runs an external fonttools executable, and falls back to patching the
 * TTF/OTF offset table in place; the issue IDs produced by analysis decide which fixes are
 * attempted or reported. Image analysis runs on a worker thread in a fixed order: signature check,
 * raw per-format structure walk, full ImageSharp decode, then a truncation check. The PNG walk
 * verifies each chunk's CRC through a 256-entry lookup table of the shape BuildCrc32Table
 * produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Png;

namespace Selmelia.Modules;

public static partial class FileRepairProcessor
{
    #region Format-Specific Analyzers — Fonts

    /// <summary>
    /// Validates the 44-byte WOFF header and the 20-byte table directory entries that follow it
    /// against the actual file length. It returns early on fatal problems: too small, wrong
    /// signature, implausible table count, truncated directory. Length and totalSfSize problems are
    /// only recorded, and checking continues past them.
    /// </summary>
    private static void AnalyzeWoffFont(string filePath, FileHealthReport report)
    {
        var fileInfo = new FileInfo(filePath);

        // 44 bytes is the fixed header that is read below, so a shorter file cannot be examined
        // any further.
        if (fileInfo.Length < 44)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff_too_small", Category = "Container", Severity = IssueSeverity.Critical,
                Description = "WOFF file is too small to contain a valid header.", IsFixable = false
            });
            return;
        }

        // FileShare.ReadWrite lets the analysis open a file that another process still holds open
        // for writing.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = new byte[44];
        fs.Read(header, 0, 44);

        uint signature = ReadUInt32BE(header, 0);
        if (signature != 0x774F4646) // "wOFF"
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff_signature", Category = "Container", Severity = IssueSeverity.Error,
                Description = $"WOFF signature is 0x{signature:X8}, expected 0x774F4646 ('wOFF').",
                FixDescription = "File may not be a valid WOFF font.",
                IsFixable = false
            });
            return;
        }

        // Header fields are big-endian: the signature at 0, the declared total length at 8, the
        // table count at 12 and totalSfSize at 16.
        uint woffLength = ReadUInt32BE(header, 8);
        ushort numTables = ReadUInt16BE(header, 12);
        uint totalSfSize = ReadUInt32BE(header, 16);

        // A declared length larger than the file means data is missing and is an Error; a smaller
        // one only means extra trailing bytes and is a Warning. For example, a declared 5000
        // against a 4800-byte file gives an Error.
        if (woffLength != (uint)fileInfo.Length)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff_length", Category = "Container", Severity = woffLength > (uint)fileInfo.Length ? IssueSeverity.Error : IssueSeverity.Warning,
                Description = $"WOFF header declares length {woffLength} but file is {fileInfo.Length} bytes.",
                FixDescription = "Re-save the font to correct the WOFF header.",
                IsFixable = true
            });
        }

        if (totalSfSize == 0)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff_totalsfsize", Category = "Metadata", Severity = IssueSeverity.Warning,
                Description = "WOFF totalSfSize is 0, which is unusual.",
                FixDescription = "Re-save the font to recalculate totalSfSize.",
                IsFixable = true
            });
        }

        // The 500-table bound also keeps the directory size and the buffer below small: at most 44
        // + 500 × 20 = 10044 bytes.
        if (numTables == 0 || numTables > 500)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff_table_count", Category = "Container", Severity = IssueSeverity.Error,
                Description = $"WOFF reports {numTables} tables, which is implausible.",
                IsFixable = false
            });
            return;
        }

        // Check table directory bounds
        long directorySize = 44 + numTables * 20;
        // For example, 10 tables need 44 + 200 = 244 bytes before any table data starts.
        if (directorySize > fileInfo.Length)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff_directory_truncated", Category = "Container", Severity = IssueSeverity.Error,
                Description = "WOFF file is too small to contain the full table directory.",
                FixDescription = "File appears truncated.",
                IsFixable = false
            });
            return;
        }

        // Read table directory and check for bounds violations
        var entriesData = new byte[numTables * 20];
        // The stream is already positioned at byte 44 after the header read, so this read lands on
        // the first directory entry.
        fs.Read(entriesData, 0, entriesData.Length);

        int tablesWithCompExceedingOrig = 0;
        int tablesWithExcessiveOffset = 0;
        // Each entry is 20 bytes. The loop reads the offset at +4, the compressed length at +8 and
        // the original length at +12, and skips the four bytes at +0 and at +16.
        for (int i = 0; i < numTables; i++)
        {
            int offset = i * 20;
            uint tableOffset = ReadUInt32BE(entriesData, offset + 4);
            uint compLength = ReadUInt32BE(entriesData, offset + 8);
            uint origLength = ReadUInt32BE(entriesData, offset + 12);

            // The origLength > 0 guard keeps entries with a zero original length out of this
            // count.
            if (compLength > origLength && origLength > 0)
            {
                tablesWithCompExceedingOrig++;
            }

            // The start of the table and the end of its compressed data are both compared with the
            // file length. Only counts are kept, so each kind of problem yields at most one issue
            // however many tables are affected.
            if (tableOffset > (uint)fileInfo.Length || tableOffset + compLength > (uint)fileInfo.Length)
            {
                tablesWithExcessiveOffset++;
            }
        }

        if (tablesWithCompExceedingOrig > 0)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff_comp_size", Category = "Data", Severity = IssueSeverity.Warning,
                Description = $"{tablesWithCompExceedingOrig} WOFF table(s) have compLength exceeding origLength.",
                FixDescription = "Re-save the font to fix table compression metadata.",
                IsFixable = true
            });
        }

        if (tablesWithExcessiveOffset > 0)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff_table_bounds", Category = "Data", Severity = IssueSeverity.Error,
                Description = $"{tablesWithExcessiveOffset} WOFF table(s) have offset+compLength beyond file boundary.",
                FixDescription = "File may be truncated. Re-save or decompress to TTF/OTF.",
                IsFixable = true
            });
        }
    }

    /// <summary>
    /// Checks only the 48-byte WOFF2 header; the table directory is not parsed. Unlike the WOFF
    /// check, a bad table count does not return early, but no further checks follow it anyway.
    /// </summary>
    private static void AnalyzeWoff2Font(string filePath, FileHealthReport report)
    {
        var fileInfo = new FileInfo(filePath);

        if (fileInfo.Length < 48)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff2_too_small", Category = "Container", Severity = IssueSeverity.Critical,
                Description = "WOFF2 file is too small to contain a valid header.", IsFixable = false
            });
            return;
        }

        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = new byte[48];
        fs.Read(header, 0, 48);

        uint signature = ReadUInt32BE(header, 0);
        if (signature != 0x774F4632) // "wOF2"
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff2_signature", Category = "Container", Severity = IssueSeverity.Error,
                Description = $"WOFF2 signature is 0x{signature:X8}, expected 0x774F4632 ('wOF2').",
                FixDescription = "File may not be a valid WOFF2 font.",
                IsFixable = false
            });
            return;
        }

        uint woff2Length = ReadUInt32BE(header, 8);
        ushort numTables = ReadUInt16BE(header, 12);
        uint totalSfSize = ReadUInt32BE(header, 16);
        // WOFF2 adds totalCompressedSize at offset 20; the other fields sit where they do in WOFF.
        uint totalCompressedSize = ReadUInt32BE(header, 20);

        if (woff2Length != (uint)fileInfo.Length)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff2_length", Category = "Container", Severity = woff2Length > (uint)fileInfo.Length ? IssueSeverity.Error : IssueSeverity.Warning,
                Description = $"WOFF2 header declares length {woff2Length} but file is {fileInfo.Length} bytes.",
                FixDescription = "Re-save the font to correct the WOFF2 header.",
                IsFixable = true
            });
        }

        // The compressed data is stored inside the file, so a declared size larger than the whole
        // file means part of it is absent.
        if (totalCompressedSize > (uint)fileInfo.Length)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff2_compressed_size", Category = "Data", Severity = IssueSeverity.Error,
                Description = $"WOFF2 totalCompressedSize ({totalCompressedSize}) exceeds file size ({fileInfo.Length}).",
                FixDescription = "File may be truncated.",
                IsFixable = false
            });
        }

        if (totalSfSize == 0)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff2_totalsfsize", Category = "Metadata", Severity = IssueSeverity.Warning,
                Description = "WOFF2 totalSfSize is 0, which is unusual.",
                FixDescription = "Re-save the font to recalculate totalSfSize.",
                IsFixable = true
            });
        }

        if (numTables == 0 || numTables > 500)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "font_woff2_table_count", Category = "Container", Severity = IssueSeverity.Error,
                Description = $"WOFF2 reports {numTables} tables, which is implausible.",
                IsFixable = false
            });
        }
    }

    #endregion

    #region Repair Methods — Fonts

    /// <summary>
    /// Runs the font repair in order: extract the bundled tool, try fonttools, then for TTF/OTF
    /// only try the manual offset-table fix. Progress goes 0.2, then 0.3 when the tool is found,
    /// 0.9 on success, and 0.5 when falling back. Each failed attempt adds a FixesFailed entry
    /// instead of throwing.
    /// </summary>
    internal static async Task RepairFontFileAsync(string inputPath, string outputPath,
        List<FileHealthIssue> issues, FileRepairResult result,
        IProgress<double> progress, CancellationToken cancellationToken)
    {
        var ext = System.IO.Path.GetExtension(inputPath).ToLowerInvariant();
        progress?.Report(0.2);

        // Extraction errors are swallowed, and the caller's token is not passed, so cancellation
        // cannot interrupt extraction. Whether a usable tool exists is decided only by
        // FindFontToolsPath on the next line.
        try { await Utilities.ToolExtractionService.EnsureExtractedAsync(Utilities.ToolExtractionService.BundledTool.FontTools, cancellationToken: CancellationToken.None); } catch (Exception) { }
        var fontToolsPath = FindFontToolsPath();

        if (fontToolsPath != null)
        {
            progress?.Report(0.3);
            var success = await TryRepairWithFontTools(fontToolsPath, inputPath, outputPath, ext, issues, result, cancellationToken);
            if (success)
            {
                progress?.Report(0.9);
                return;
            }
        }

        progress?.Report(0.5);

        // WOFF and WOFF2 have no manual fallback, because the manual fix edits the uncompressed
        // sfnt offset table directly.
        if (ext is ".ttf" or ".otf")
        {
            try
            {
                if (TryManualOffsetTableRepair(inputPath, outputPath, issues, result))
                {
                    progress?.Report(0.9);
                    return;
                }
            }
            catch (Exception ex)
            {
                result.FixesFailed.Add($"Manual header repair — {ex.Message}");
            }
        }

        // Failure is declared only when no fix was applied. The message tells apart the case where
        // the tool could not be found from the case where every method ran and failed.
        if (result.FixesApplied.Count == 0)
        {
            result.Success = false;
            result.ErrorMessage = fontToolsPath == null
                ? "fonttools is not available and manual repair was not possible for this font."
                : "All repair methods failed for this font file.";
        }
    }

    /// <summary>
    /// Rebuilds the font by running the fonttools subsetter into a temporary file and asking it to
    /// keep all Unicode code points, so the subset pass re-serializes the font rather than reducing
    /// it. The result is copied to the output only when the tool exits cleanly and leaves a
    /// non-empty file. Cancellation is rethrown; any other exception becomes a FixesFailed entry
    /// and a false return.
    /// </summary>
    private static async Task<bool> TryRepairWithFontTools(string fontToolsPath, string inputPath, string outputPath,
        string ext, List<FileHealthIssue> issues, FileRepairResult result,
        CancellationToken cancellationToken)
    {
        try
        {
            // A GUID keeps concurrent repairs from colliding in the shared temp directory. The
            // input's extension is kept on the temp file name.
            var tempOutput = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                $"selmelia_fontrepair_{Guid.NewGuid():N}{ext}");
            try
            {
                // Prefer pyftsubset for repair
                var pyftsubset = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fontToolsPath)!, "pyftsubset.exe");
                string toolFile;
                string args;
                // WOFF and WOFF2 inputs ask for the same flavor on output, so the repaired file
                // keeps its container; TTF/OTF inputs pass no flavor.
                var flavorArg = ext == ".woff" ? " --flavor=woff" : ext == ".woff2" ? " --flavor=woff2" : "";

                // A pyftsubset.exe in the same folder as the found executable is preferred.
                // Without it, the main executable is called with the "subset" subcommand and the
                // same arguments.
                if (File.Exists(pyftsubset))
                {
                    toolFile = pyftsubset;
                    args = $"\"{inputPath}\" --output-file=\"{tempOutput}\" --unicodes=*{flavorArg}";
                }
                else
                {
                    toolFile = fontToolsPath;
                    args = $"subset \"{inputPath}\" --output-file=\"{tempOutput}\" --unicodes=*{flavorArg}";
                }

                // The timeout is 120000 ms, or two minutes. Standard output and error are
                // discarded; only the exit code is used.
                var (exitCode, _, _) = await RunProcessAsync(toolFile, args, 120000, cancellationToken);

                if (exitCode == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
                {
                    // The copy overwrites any existing output file. The temp file is removed
                    // afterwards in the finally block.
                    File.Copy(tempOutput, outputPath, true);
                    result.Success = true;

                    // The messages added below come from the issue IDs found during analysis,
                    // matched case-insensitively. They are not produced by inspecting the rebuilt
                    // file.
                    var issueSet = new HashSet<string>(issues.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
                    result.FixesApplied.Add("Rebuilt font via fonttools (all tables re-serialized, checksums recalculated)");

                    if (issueSet.Contains("font_sfversion_mismatch"))
                        result.FixesApplied.Add("Corrected offset table sfVersion");
                    if (issueSet.Contains("font_search_range"))
                        result.FixesApplied.Add("Recalculated binary search fields");
                    if (issueSet.Contains("font_table_bounds"))
                        result.FixesApplied.Add("Rebuilt table data within file boundaries");
                    if (issueSet.Any(id => id.StartsWith("font_missing_table_")))
                        result.FixesApplied.Add("Regenerated missing tables where possible");

                    return true;
                }
                else
                {
                    result.FixesFailed.Add($"fonttools rebuild — exit code {exitCode}");
                }
            }
            finally
            {
                // Cleanup errors are ignored so that a leftover temp file cannot change the
                // outcome already recorded.
                try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being recorded as a failed fix.
            throw;
        }
        catch (Exception ex)
        {
            result.FixesFailed.Add($"fonttools rebuild — {ex.Message}");
            return false;
        }

        // This is reached when the tool ran but gave a nonzero exit code or no usable output; the
        // failure has already been recorded.
        return false;
    }

    /// <summary>
    /// Fallback for TTF/OTF without fonttools. It loads the whole file, rewrites only the offset
    /// table's binary-search fields when the "font_search_range" issue is present, and writes the
    /// output only if that fix was made.
    /// </summary>
    private static bool TryManualOffsetTableRepair(string inputPath, string outputPath,
        List<FileHealthIssue> issues, FileRepairResult result)
    {
        // Direct binary manipulation fallback
        var data = File.ReadAllBytes(inputPath);
        // 12 bytes is the offset table: sfVersion (4), numTables (2), searchRange (2),
        // entrySelector (2) and rangeShift (2).
        if (data.Length < 12)
        {
            result.FixesFailed.Add("Manual repair — file too small");
            return false;
        }

        // numTables is the big-endian 16-bit value at bytes 4 and 5.
        var numTables = (ushort)((data[4] << 8) | data[5]);

        // This uses the same 500-table bound as the WOFF checks.
        if (numTables == 0 || numTables > 500)
        {
            result.FixesFailed.Add("Manual repair — invalid numTables, cannot safely fix");
            return false;
        }

        var appliedAnyFix = false;
        var issueSet = new HashSet<string>(issues.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);

        // Recalculate searchRange, entrySelector, rangeShift
        if (issueSet.Contains("font_search_range"))
        {
            // Find power of 2 <= numTables
            var powerOf2 = 1;
            while (powerOf2 * 2 <= numTables) powerOf2 *= 2;

            // Worked example: with numTables = 11 the largest power of two is 8, so searchRange =
            // 128, entrySelector = 3 and rangeShift = 11 × 16 − 128 = 48.
            ushort searchRange = (ushort)(powerOf2 * 16);
            ushort entrySelector = 0;
            int temp = powerOf2;
            // entrySelector ends up as log2 of powerOf2, counted by halving down to 1.
            while (temp > 1) { entrySelector++; temp >>= 1; }
            ushort rangeShift = (ushort)(numTables * 16 - searchRange);

            // The three values are stored big-endian at bytes 6 to 11; every other byte of the
            // file is written back unchanged.
            data[6] = (byte)(searchRange >> 8);
            data[7] = (byte)(searchRange & 0xFF);
            data[8] = (byte)(entrySelector >> 8);
            data[9] = (byte)(entrySelector & 0xFF);
            data[10] = (byte)(rangeShift >> 8);
            data[11] = (byte)(rangeShift & 0xFF);

            appliedAnyFix = true;
            result.FixesApplied.Add("Recalculated offset table searchRange, entrySelector, and rangeShift");
        }

        // When nothing applies, no output file is written and false tells the caller to report
        // overall failure.
        if (appliedAnyFix)
        {
            File.WriteAllBytes(outputPath, data);
            result.Success = true;
            return true;
        }

        result.FixesFailed.Add("Manual repair — no applicable fixes without fonttools");
        return false;
    }

    /// <summary>
    /// Finds the fonttools executable: first through the resource resolver, whose exceptions are
    /// ignored, then under the application base directory. The base-directory search tries four
    /// folders, with both "resources" and "Resources" spellings, and two file names in each. The
    /// first existing file wins, and null means nothing was found.
    /// </summary>
    private static string? FindFontToolsPath()
    {
        try
        {
            var dllPath = ResourcePathResolver.ResolveToolOrModelPath("fonttools", "fonttools.exe");
            if (File.Exists(dllPath)) return dllPath;
        }
        catch (Exception) { }

        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string[] candidates = ["fonttools.exe", "font_tools.exe"];

        string[] searchPaths =
        [
            System.IO.Path.Combine(baseDir, "resources", "tools", "fonttools"),
            System.IO.Path.Combine(baseDir, "resources", "fonttools"),
            System.IO.Path.Combine(baseDir, "Resources", "tools", "fonttools"),
            System.IO.Path.Combine(baseDir, "Resources", "fonttools")
        ];

        foreach (var dir in searchPaths)
        {
            foreach (var c in candidates)
            {
                var p = System.IO.Path.Combine(dir, c);
                if (File.Exists(p)) return p;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads a big-endian 32-bit value; for example, bytes 77 4F 46 46 give 0x774F4646. The caller
    /// must ensure that offset + 3 lies inside the array.
    /// </summary>
    private static uint ReadUInt32BE(byte[] data, int offset) =>
        (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);

    /// <summary>
    /// The 16-bit form; for example, bytes 00 0B give 11. The caller must ensure that offset + 1
    /// lies inside the array.
    /// </summary>
    private static ushort ReadUInt16BE(byte[] data, int offset) =>
        (ushort)(data[offset] << 8 | data[offset + 1]);

    #endregion

    #region Format-Specific Analyzers — Images

    /// <summary>
    /// Runs the whole image analysis on a thread-pool task honoring the token. Progress is reported
    /// at 0.3, 0.5, 0.7 and 0.9, and cancellation is checked between the main stages. Every step
    /// adds issues to the shared report, so one file can collect issues from several stages.
    /// </summary>
    internal static async Task AnalyzeImageFileAsync(string filePath, FileHealthReport report,
        IProgress<double> progress, CancellationToken cancellationToken)
    {
        await Task.Run(() =>
        {
            // The extension is lowercased so the format tests below are case-insensitive. The
            // signature check runs before any structural parsing.
            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

            // Check the file signature
            CheckImageSignature(filePath, ext, report);

            progress?.Report(0.3);
            cancellationToken.ThrowIfCancellationRequested();

            // Deep format-specific structure checks before loading
            try
            {
                // The whole file is read into memory. Any failure here, including running out of
                // memory, is swallowed so that the decode step still runs. Extensions not listed
                // below get no structural walk.
                var rawData = File.ReadAllBytes(filePath);

                if (ext == ".png") AnalyzePngStructure(rawData, report);
                else if (ext is ".jpg" or ".jpeg" or ".jfif" or ".jpe") AnalyzeJpegStructure(rawData, report);
                else if (ext == ".gif") AnalyzeGifStructure(rawData, report);
                else if (ext == ".webp") AnalyzeWebpStructure(rawData, report);
                else if (ext == ".bmp") AnalyzeBmpStructure(rawData, report);
                else if (ext is ".tiff" or ".tif") AnalyzeTiffStructure(rawData, report);
                else if (ext is ".ico" or ".cur") AnalyzeIcoStructure(rawData, ext, report);
            }
            catch (OutOfMemoryException) { }
            catch (Exception) { }

            progress?.Report(0.5);
            cancellationToken.ThrowIfCancellationRequested();

            // Try loading the image with ImageSharp — skip for ICO/CUR
            if (ext is ".ico" or ".cur")
            {
                progress?.Report(0.7);
            }
            else
            {
                try
                {
                    // Decoding into Rgba32 forces a full pixel decode, so corrupt pixel data shows
                    // up here. The image is disposed when the try block ends.
                    using var img = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(filePath);

                    // Check EXIF orientation inconsistencies
                    CheckExifOrientation(img, report);

                    // Check ICC profile issues
                    CheckIccProfile(img, report);

                    progress?.Report(0.7);
                }
                catch (UnknownImageFormatException)
                {
                    // The three catches produce different issue IDs, so a later repair can choose
                    // how to recover. The more specific exception types are caught before the
                    // general one.
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "unknown_image_format", Category = "Container", Severity = IssueSeverity.Error,
                        Description = "Image format could not be identified by the decoder.",
                        FixDescription = "Attempt to re-encode using GDI+ fallback.",
                        IsFixable = true
                    });
                }
                catch (InvalidImageContentException ex)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "invalid_image_content", Category = "Data", Severity = IssueSeverity.Error,
                        Description = "Image data is corrupt: " + TruncateMessage(ex.Message, 100),
                        FixDescription = "Attempt to recover readable pixels and save to a clean file.",
                        IsFixable = true
                    });
                }
                catch (Exception ex)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "image_load_error", Category = "Data", Severity = IssueSeverity.Error,
                        Description = "Failed to load image: " + TruncateMessage(ex.Message, 100),
                        FixDescription = "Attempt recovery with GDI+ fallback decoder.",
                        IsFixable = true
                    });
                }
            }

            // Check for truncated data
            CheckImageTruncation(filePath, ext, report);

            progress?.Report(0.9);
        }, cancellationToken);
    }

    /// <summary>
    /// Walks PNG chunks from offset 8. Each chunk is length (4), type (4), data, then CRC (4). The
    /// walk stops at IEND, at a chunk that runs past the end, at the end of the data, or after
    /// 10000 chunks. The flags and counts gathered on the way feed the checks after the loop. Any
    /// exception ends the analysis silently, keeping the issues already added.
    /// </summary>
    private static void AnalyzePngStructure(byte[] data, FileHealthReport report)
    {
        try
        {
            // Below 8 bytes the signature cannot even be compared, so nothing else is checked.
            if (data.Length < 8)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "png_signature", Category = "Container", Severity = IssueSeverity.Critical,
                    Description = "File is too small to contain a valid PNG signature.",
                    FixDescription = "Attempt to re-encode if any data is recoverable.",
                    IsFixable = true
                });
                return;
            }

            // Check signature
            bool sigValid = true;
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != PngSignature[i]) { sigValid = false; break; }
            }
            if (!sigValid)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "png_signature", Category = "Container", Severity = IssueSeverity.Error,
                    Description = "PNG signature bytes are corrupted.",
                    FixDescription = "Attempt to re-encode the image data.",
                    IsFixable = true
                });
                return;
            }

            // Parse chunks
            int offset = 8;
            bool hasIhdr = false, hasIdat = false, hasIend = false, hasPlte = false;
            int colorType = -1, interlace = -1, bitDepth = -1;
            uint ihdrWidth = 0, ihdrHeight = 0;
            int crcMismatches = 0;
            int loopIterations = 0;
            bool isApng = false;
            int fctlCount = 0;
            int fdatCount = 0;

            // The 10000-iteration cap bounds the work on files with huge numbers of tiny chunks;
            // any chunks beyond the cap are never examined.
            while (offset + 8 <= data.Length && loopIterations < 10000)
            {
                loopIterations++;

                if (offset + 4 > data.Length) break;
                uint chunkLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset, 4));

                if (offset + 8 > data.Length) break;
                // Chunk names are compared case-sensitively below, as PNG gives case a meaning in
                // them.
                var chunkType = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);

                // The sum is held in a long so a large declared length cannot overflow int. For
                // example, a chunk at offset 8 with length 13 puts the next chunk at 33.
                long nextOffset = offset + 12 + chunkLength;

                // 0x7FFFFFFF is the largest length PNG allows. Once a length is bad the next
                // chunk's position is unknown, so the walk stops.
                if (chunkLength > 0x7FFFFFFF || nextOffset > data.Length)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "png_chunk_length", Category = "Container", Severity = IssueSeverity.Error,
                        Description = $"PNG chunk '{chunkType}' declares length {chunkLength} which extends beyond file end.",
                        FixDescription = "Attempt to re-encode the image, ignoring truncated chunks.",
                        IsFixable = true
                    });
                    break;
                }

                // Check CRC
                int crcStart = offset + 4;
                // The CRC covers the type and the data but not the length field: 4 + chunkLength
                // bytes starting at offset + 4.
                int crcLen = 4 + (int)chunkLength;
                int storedCrcOffset = offset + 8 + (int)chunkLength;
                if (storedCrcOffset + 4 <= data.Length)
                {
                    uint storedCrc = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(storedCrcOffset, 4));
                    uint computedCrc = ComputeCrc32(data, crcStart, crcLen);
                    if (storedCrc != computedCrc)
                    {
                        // Mismatches are only counted, and after the loop they become a single
                        // issue.
                        crcMismatches++;
                    }
                }

                // Track chunks of interest
                if (chunkType == "IHDR")
                {
                    hasIhdr = true;
                    // IHDR data holds width at 0, height at 4, bit depth at 8, color type at 9 and
                    // interlace at 12. An IHDR shorter than 13 bytes leaves these at their initial
                    // -1 or 0 values.
                    if (chunkLength >= 13)
                    {
                        var ihdrDataOffset = offset + 8;
                        ihdrWidth = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(ihdrDataOffset, 4));
                        ihdrHeight = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(ihdrDataOffset + 4, 4));
                        bitDepth = data[ihdrDataOffset + 8];
                        colorType = data[ihdrDataOffset + 9];
                        interlace = data[ihdrDataOffset + 12];
                        // Several different IHDR problems share the "png_ihdr" ID, so one file can
                        // carry more than one issue with that ID.
                        if (ihdrWidth == 0 || ihdrHeight == 0)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "png_ihdr", Category = "Container", Severity = IssueSeverity.Critical,
                                Description = $"PNG IHDR declares zero dimensions ({ihdrWidth}x{ihdrHeight}).",
                                FixDescription = "Cannot recover — image has no valid dimensions.",
                                IsFixable = false
                            });
                        }
                        else if (ihdrWidth > 100000 || ihdrHeight > 100000)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "png_ihdr", Category = "Container", Severity = IssueSeverity.Error,
                                Description = $"PNG IHDR declares implausible dimensions ({ihdrWidth}x{ihdrHeight}).",
                                FixDescription = "Attempt to re-encode the image.",
                                IsFixable = true
                            });
                        }
                        // Only the depth values themselves are checked here, not whether they suit
                        // the color type.
                        if (bitDepth != 1 && bitDepth != 2 && bitDepth != 4 && bitDepth != 8 && bitDepth != 16)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "png_ihdr", Category = "Container", Severity = IssueSeverity.Error,
                                Description = $"PNG IHDR declares invalid bit depth: {bitDepth}.",
                                FixDescription = "Attempt to re-encode the image.",
                                IsFixable = true
                            });
                        }
                        if (interlace != 0 && interlace != 1)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "png_interlace", Category = "Container", Severity = IssueSeverity.Error,
                                Description = $"PNG IHDR declares invalid interlace method: {interlace}.",
                                FixDescription = "Attempt to re-encode the image.",
                                IsFixable = true
                            });
                        }
                    }
                }
                else if (chunkType == "PLTE")
                {
                    hasPlte = true;
                    // Palette entries take 3 bytes each and there are at most 256 of them, so 768
                    // bytes is the maximum.
                    if (chunkLength == 0 || chunkLength % 3 != 0 || chunkLength > 768)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "png_plte", Category = "Container", Severity = IssueSeverity.Error,
                            Description = $"PNG PLTE chunk has invalid size ({chunkLength} bytes, must be divisible by 3, max 768).",
                            FixDescription = "Attempt to re-encode the image.",
                            IsFixable = true
                        });
                    }
                }
                else if (chunkType == "IDAT")
                {
                    hasIdat = true;
                }
                else if (chunkType == "IEND")
                {
                    hasIend = true;
                }

                // Check for APNG markers
                if (chunkType == "acTL") isApng = true;
                // fcTL and fdAT are counted throughout the walk; the count check after the loop
                // uses them only when an acTL chunk was seen.
                if (chunkType == "fcTL") fctlCount++;
                if (chunkType == "fdAT") fdatCount++;

                // The cast is in range because nextOffset was checked against data.Length above.
                offset = (int)nextOffset;
                // Anything after IEND is not walked.
                if (hasIend) break;
            }

            // The loopIterations guard means a file of 8 to 15 bytes, with no room for a chunk
            // header, gets no IHDR issue. It still gets the missing IDAT and IEND issues below.
            if (!hasIhdr && loopIterations > 0)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "png_ihdr", Category = "Container", Severity = IssueSeverity.Critical,
                    Description = "PNG file is missing the IHDR chunk.",
                    FixDescription = "Cannot recover — no image header information.",
                    IsFixable = false
                });
            }

            if (!hasIdat)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "png_idat", Category = "Data", Severity = IssueSeverity.Critical,
                    Description = "PNG file has no IDAT chunks — no image data present.",
                    FixDescription = "Cannot recover — no pixel data in file.",
                    IsFixable = false
                });
            }

            if (!hasIend)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "png_remove_iend", Category = "Container", Severity = IssueSeverity.Warning,
                    Description = "PNG file is missing the IEND chunk.",
                    FixDescription = "Append IEND chunk to complete the file structure.",
                    IsFixable = true
                });
            }

            if (crcMismatches > 0)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "png_crc", Category = "Data", Severity = IssueSeverity.Error,
                    Description = $"One or more PNG chunks have CRC checksum mismatches — data may have bit-level corruption.",
                    FixDescription = "Recompute CRC values for all chunks.",
                    IsFixable = true
                });
            }

            // Check for indexed color images without PLTE
            if (colorType == 3 && !hasPlte)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "png_plte", Category = "Container", Severity = IssueSeverity.Error,
                    Description = "PNG uses indexed color (type 3) but has no PLTE chunk.",
                    FixDescription = "Attempt to re-encode the image.",
                    IsFixable = true
                });
            }

            // Check for APNG frame count mismatch
            if (isApng && fctlCount > 0 && fdatCount > 0 && fdatCount < fctlCount - 1)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "apng_frame_missing", Category = "Image Structure", Severity = IssueSeverity.Warning,
                    Description = $"APNG declares {fctlCount} frames but only has {fdatCount + 1} data chunks. Some frames are missing.",
                    FixDescription = "Re-encode to rebuild animation data.",
                    IsFixable = true
                });
            }

            // Check for scanline filter issues
            if (hasIhdr && hasIdat && ihdrWidth > 0 && ihdrHeight > 0)
            {
                try
                {
                    CheckPngFilterBytes(data, ihdrWidth, ihdrHeight, bitDepth, colorType, report);
                }
                catch (Exception) { /* best effort */ }
            }
        }
        catch (Exception) { /* best effort — PNG structure analysis */ }
    }

    /// <summary>
    /// Builds the standard table-driven CRC-32 with the reflected polynomial 0xEDB88320, the CRC
    /// that PNG chunks use. Each entry is the CRC state after shifting one byte value through 8
    /// rounds.
    /// </summary>
    private static uint[] BuildCrc32Table()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var crc = i;
            for (int j = 0; j < 8; j++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            table[i] = crc;
        }
        return table;
    }

    /// <summary>
    /// Computes CRC-32 over data[offset, offset + length) with an all-ones start value, one table
    /// lookup per byte and a final inversion. The result is directly comparable with the CRC stored
    /// in a PNG chunk. A zero length returns 0, since 0xFFFFFFFF XOR 0xFFFFFFFF is 0.
    /// </summary>
    private static uint ComputeCrc32(byte[] data, int offset, int length)
    {
        var crc = 0xFFFFFFFFu;
        var end = offset + length;
        for (var i = offset; i < end; i++)
        {
            crc = Crc32Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
        }
        return crc ^ 0xFFFFFFFFu;
    }
    #endregion
}
