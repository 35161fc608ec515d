/*
 * Chooses intermediate formats for a two-step conversion and runs that chain through a converter
 * supplied by the caller. GetBridgeFormats lowercases both extensions and picks a per-category
 * helper by the category name. Each helper returns its candidates in a fixed order and leaves out
 * the source and target formats. TryBridgeConversionAsync tries the candidates in that order, each
 * through its own temporary file. It stops at the first chain whose final output exists and is
 * non-empty, and it deletes the temporary file after every attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Modules;

/// <summary>
/// Pivot-format conversion bridge: attempts A-to-X then X-to-B
/// for intermediate formats X.
/// </summary>
public static class ConversionBridge
{
    /// <summary>
    /// Returns the list of intermediate bridge formats to try for a given
    /// source/target category pair. Returns an empty list when no bridge logic
    /// applies or the formats already match.
    /// </summary>
    public static IReadOnlyList<string> GetBridgeFormats(
        string sourceExt,
        string targetExt,
        string fileCategory)
    {
        // A null extension becomes empty, and lowercasing lets the helpers' plain == checks match
        // inputs like ".MKV".
        sourceExt = sourceExt?.ToLowerInvariant() ?? "";
        targetExt = targetExt?.ToLowerInvariant() ?? "";

        // Equal extensions, including two empty ones, need no bridge.
        if (sourceExt == targetExt)
            return Array.Empty<string>();

        // No bridging for DjVu sources.
        if (IsDjvuExtension(sourceExt))
            return Array.Empty<string>();

        // Category names must match exactly, including case, so "video" falls to the default and
        // yields an empty list.
        return fileCategory switch
        {
            "Video" => GetVideoBridges(sourceExt, targetExt),
            "Audio" => GetAudioBridges(sourceExt, targetExt),
            "Image" => GetImageBridges(sourceExt, targetExt),
            "Archive" => GetArchiveBridges(sourceExt, targetExt),
            "Document" => GetDocumentBridges(sourceExt, targetExt),
            "eBook" => GetEBookBridges(sourceExt, targetExt),
            "Font" => GetFontBridges(sourceExt, targetExt),
            "Model" => GetModelBridges(sourceExt, targetExt),
            "Subtitle" => GetSubtitleBridges(sourceExt, targetExt),
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Callers have already lowercased the extension, but the comparison ignores case anyway.
    /// </summary>
    private static bool IsDjvuExtension(string extension)
        => string.Equals(extension, ".djvu", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(extension, ".djv", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Dual-invoke bridge: first converts <c>inputPath</c> to an intermediate
    /// format, then converts the intermediate to <c>outputPath</c>.
    /// Returns <c>(true, bridge)</c> if some chain succeeds, <c>(false, null)</c>
    /// otherwise.
    /// </summary>
    public static async Task<(bool success, string? bridgeUsed)> TryBridgeConversionAsync(
        string inputPath,
        string outputPath,
        string fileCategory,
        Func<string, string, CancellationToken, Task<bool>> convertFunc,
        CancellationToken ct = default)
    {
        // Path.GetExtension keeps the leading dot and returns only the last part, so "a.tar.gz"
        // gives ".gz"; a path without an extension gives "".
        string sourceExt = Path.GetExtension(inputPath)?.ToLowerInvariant() ?? "";
        string targetExt = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? "";

        var bridgeCandidates = GetBridgeFormats(sourceExt, targetExt, fileCategory);

        foreach (var bridgeExt in bridgeCandidates)
        {
            // Cancellation is checked once per candidate, before either conversion step starts.
            ct.ThrowIfCancellationRequested();

            // The "N" GUID format is 32 hex digits without hyphens, so concurrent attempts never
            // share a file. The bridge extension ends the name, so convertFunc can tell the
            // intermediate format from the path.
            var tempIntermediate = Path.Combine(
                Path.GetTempPath(),
                $"selmelia_bridge_{Guid.NewGuid():N}{bridgeExt}");

            try
            {
                // Step 1: input -> intermediate
                bool step1Ok = await convertFunc(inputPath, tempIntermediate, ct);

                // A failed, missing or zero-length intermediate moves on to the next candidate;
                // the finally block still deletes any partial file.
                if (!step1Ok || !File.Exists(tempIntermediate) || new FileInfo(tempIntermediate).Length == 0)
                    continue;

                // Step 2: intermediate -> final output
                bool step2Ok = await convertFunc(tempIntermediate, outputPath, ct);

                // Success needs the converter's true result and a non-empty output file; otherwise
                // the loop tries the next bridge.
                if (step2Ok && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                    return (true, bridgeExt);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the general catch below cannot swallow it; the
                // finally block still runs.
                throw;
            }
            catch (Exception)
            {
                // Try next bridge candidate
                continue;
            }
            finally
            {
                // Errors during cleanup are ignored so they cannot replace the result or the
                // exception in flight.
                try { if (File.Exists(tempIntermediate)) File.Delete(tempIntermediate); }
                catch { }
            }
        }

        // Reached when every candidate failed or when GetBridgeFormats returned an empty list.
        return (false, null);
    }

    private static IReadOnlyList<string> GetVideoBridges(string sourceExt, string targetExt)
    {
        var bridges = new List<string>();
        // Example: ".avi" to ".mp4" keeps only ".mkv" and ".ts", in that order.
        if (targetExt != ".mkv" && sourceExt != ".mkv") bridges.Add(".mkv");
        if (targetExt != ".mp4" && sourceExt != ".mp4") bridges.Add(".mp4");
        if (targetExt != ".avi" && sourceExt != ".avi") bridges.Add(".avi");
        if (targetExt != ".ts" && sourceExt != ".ts") bridges.Add(".ts");
        return bridges;
    }

    private static IReadOnlyList<string> GetAudioBridges(string sourceExt, string targetExt)
    {
        var bridges = new List<string>();
        if (targetExt != ".wav" && sourceExt != ".wav") bridges.Add(".wav");
        if (targetExt != ".flac" && sourceExt != ".flac") bridges.Add(".flac");
        if (targetExt != ".mp3" && sourceExt != ".mp3") bridges.Add(".mp3");
        // ".aif" and ".aiff" count as the same format, and only ".aiff" is ever offered.
        if (targetExt != ".aiff" && targetExt != ".aif" &&
            sourceExt != ".aiff" && sourceExt != ".aif")
            bridges.Add(".aiff");
        return bridges;
    }

    private static IReadOnlyList<string> GetImageBridges(string sourceExt, string targetExt)
    {
        var bridges = new List<string>();

        // EXR, HDR and JXL sources get TIFF first and never BMP. For ".exr" to ".jpg" the list is
        // [".tiff", ".png"].
        var exoticSources = new HashSet<string> { ".exr", ".hdr", ".jxl" };
        if (exoticSources.Contains(sourceExt))
        {
            if (targetExt != ".tiff" && targetExt != ".tif")
                bridges.Add(".tiff");
        }

        if (targetExt != ".png" && sourceExt != ".png")
            bridges.Add(".png");
        if (targetExt != ".bmp" && sourceExt != ".bmp" && !exoticSources.Contains(sourceExt))
            bridges.Add(".bmp");
        // The Contains check stops the exotic-source TIFF from being added a second time.
        if (targetExt != ".tiff" && targetExt != ".tif" &&
            sourceExt != ".tiff" && sourceExt != ".tif" &&
            !bridges.Contains(".tiff"))
            bridges.Add(".tiff");

        return bridges;
    }

    private static IReadOnlyList<string> GetArchiveBridges(string sourceExt, string targetExt)
    {
        var bridges = new List<string>();
        if (targetExt != ".zip" && sourceExt != ".zip") bridges.Add(".zip");
        if (targetExt != ".tar" && sourceExt != ".tar") bridges.Add(".tar");
        if (targetExt != ".7z" && sourceExt != ".7z") bridges.Add(".7z");
        return bridges;
    }

    private static IReadOnlyList<string> GetDocumentBridges(string sourceExt, string targetExt)
    {
        var bridges = new List<string>();
        if (targetExt != ".pdf" && sourceExt != ".pdf") bridges.Add(".pdf");
        if (targetExt != ".html" && targetExt != ".htm" &&
            sourceExt != ".html" && sourceExt != ".htm")
            bridges.Add(".html");

        // DOCX is offered only for these office sources other than DOCX itself, and it comes after
        // PDF and HTML. For ".doc" to ".txt" the list is [".pdf", ".html", ".docx"].
        var officeFormats = new HashSet<string> { ".doc", ".xls", ".ppt", ".odt", ".ods", ".odp", ".rtf", ".docx", ".xlsx", ".pptx" };
        if (officeFormats.Contains(sourceExt) && targetExt != ".docx" && sourceExt != ".docx")
            bridges.Add(".docx");

        if (targetExt != ".txt" && sourceExt != ".txt") bridges.Add(".txt");
        return bridges;
    }

    private static IReadOnlyList<string> GetEBookBridges(string sourceExt, string targetExt)
    {
        var bridges = new List<string>();
        if (targetExt != ".epub" && sourceExt != ".epub") bridges.Add(".epub");
        // Unlike the document helper, this check does not treat ".htm" as HTML.
        if (targetExt != ".html" && sourceExt != ".html") bridges.Add(".html");
        return bridges;
    }

    private static IReadOnlyList<string> GetFontBridges(string sourceExt, string targetExt)
    {
        var bridges = new List<string>();
        if (targetExt != ".woff" && sourceExt != ".woff") bridges.Add(".woff");
        if (targetExt != ".ttf" && sourceExt != ".ttf") bridges.Add(".ttf");
        if (targetExt != ".otf" && sourceExt != ".otf") bridges.Add(".otf");
        return bridges;
    }

    private static IReadOnlyList<string> GetModelBridges(string sourceExt, string targetExt)
    {
        var bridges = new List<string>();
        // Example: ".stl" to ".obj" leaves only ".ply".
        if (targetExt != ".obj" && sourceExt != ".obj") bridges.Add(".obj");
        if (targetExt != ".stl" && sourceExt != ".stl") bridges.Add(".stl");
        if (targetExt != ".ply" && sourceExt != ".ply") bridges.Add(".ply");
        return bridges;
    }

    private static IReadOnlyList<string> GetSubtitleBridges(string sourceExt, string targetExt)
    {
        var bridges = new List<string>();
        // Example: ".srt" to ".ass" leaves only ".vtt".
        if (targetExt != ".srt" && sourceExt != ".srt") bridges.Add(".srt");
        if (targetExt != ".vtt" && sourceExt != ".vtt") bridges.Add(".vtt");
        if (targetExt != ".ass" && sourceExt != ".ass") bridges.Add(".ass");
        return bridges;
    }
}
