/*
 * Identifies DjVu files by extension, finds a ddjvu decoder on disk and runs it as a child process
 * that turns a DjVu file into a temporary TIFF. DecodeToTiffAsync asks TryResolveDecoder for the
 * decoder path. TryResolveDecoder returns the path held in the static cache fields while it is
 * fresh; otherwise it probes the directories yielded by EnumerateDecoderDirectories in order. If
 * no decoder is found, the bundled tool is extracted, the cache is cleared and resolution is tried
 * once more. Once the decoder process is started, failures come back as an error tuple rather than
 * an exception, and any partial output file is deleted first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Utilities;

/// <summary>
/// Native DJVU handling. DJVU is an image/ebook share format rather than an ffmpeg codec,
/// so conversion relies on the decoder.
/// </summary>
public static class DjvuUtility
{
    /// <summary>
    /// File name probed in every candidate directory; only an exact "ddjvu.exe" in one of those
    /// folders counts as a decoder.
    /// </summary>
    private const string DecoderFileName = "ddjvu.exe";
    /// <summary>
    /// Cached decoder path and its expiry are shared static state, written by TryResolveDecoder and
    /// reset by InvalidateCache.
    /// </summary>
    private static string? _cachedDecoderPath;
    private static DateTime _cacheExpiry = DateTime.MinValue;
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(30);

    public static bool IsDjvuExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return false;

        // Adds a leading dot when missing and lowercases, so the check is case-insensitive and
        // dot-optional: "DJV" becomes ".djv" and ".DjVu" becomes ".djvu", and both match.
        string normalized = extension.StartsWith(".")
            ? extension.ToLowerInvariant()
            : "." + extension.ToLowerInvariant();

        return normalized == ".djvu" || normalized == ".djv";
    }

    public static bool IsDjvuFile(string filePath)
    {
        // Path.GetExtension returns only the last extension with its dot, so "book.v2.djvu" gives
        // ".djvu".
        return IsDjvuExtension(Path.GetExtension(filePath));
    }

    /// <summary>
    /// Forces the next TryResolveDecoder call to rescan the directories; DecodeToTiffAsync calls it
    /// after extraction so a newly extracted decoder is picked up.
    /// </summary>
    public static void InvalidateCache()
    {
        _cachedDecoderPath = null;
        _cacheExpiry = DateTime.MinValue;
    }

    public static bool TryResolveDecoder(out string decoderPath, out string failureReason)
    {
        // A cache hit needs all three conditions; the File.Exists check means a decoder removed
        // after caching falls through to a full rescan.
        if (!string.IsNullOrWhiteSpace(_cachedDecoderPath)
            && DateTime.Now < _cacheExpiry
            && File.Exists(_cachedDecoderPath))
        {
            decoderPath = _cachedDecoderPath;
            failureReason = string.Empty;
            return true;
        }

        // The first directory holding the decoder wins, so the yield order of
        // EnumerateDecoderDirectories sets priority: custom install path, resource roots, the
        // ebook-convert folder, Program Files, then matching PATH entries.
        foreach (string directory in EnumerateDecoderDirectories())
        {
            // Entries can be null or empty, for example when Path.GetDirectoryName is given a root
            // path.
            if (string.IsNullOrWhiteSpace(directory))
                continue;

            string candidate = Path.Combine(directory, DecoderFileName);
            if (File.Exists(candidate))
            {
                decoderPath = candidate;
                failureReason = string.Empty;
                _cachedDecoderPath = candidate;
                _cacheExpiry = DateTime.Now.Add(CacheLifetime);
                return true;
            }
        }

        decoderPath = string.Empty;
        failureReason = "DJVU image decoding requires ddjvu.exe (DjVuLibre). " +
                        "Install DjVuLibre or place ddjvu.exe in a Selmelia module tools folder.";
        _cachedDecoderPath = null;
        _cacheExpiry = DateTime.Now.Add(CacheLifetime);
        return false;
    }

    public static async Task<(bool Success, string OutputPath, string Error)> DecodeToTiffAsync(
        string inputPath,
        bool allPages,
        CancellationToken cancellationToken = default)
    {
        // Checked before resolving the decoder, so a missing input never triggers tool extraction.
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            return (false, string.Empty, $"Input file not found: {inputPath}");

        if (!TryResolveDecoder(out string decoderPath, out string failureReason))
        {
            await ToolExtractionService.EnsureExtractedAsync(
                ToolExtractionService.BundledTool.Djvu,
                cancellationToken,
                "DJVU Module");
            InvalidateCache();
        }

        // Second resolution after the extraction attempt; if it still fails, its failure reason is
        // what the caller receives.
        if (!TryResolveDecoder(out decoderPath, out failureReason))
            return (false, string.Empty, failureReason);

        // A fresh GUID, formatted as 32 hex digits without hyphens, gives each call its own temp
        // file, so concurrent decodes never write the same output.
        string outputPath = Path.Combine(Path.GetTempPath(), $"selmelia_djvu_{Guid.NewGuid():N}.tif");
        var args = new List<string> { "-format=tiff" };
        // Without allPages only the first page is decoded.
        if (!allPages)
            args.Add("-page=1");
        // Input and output paths go after the options, input first.
        args.Add(inputPath);
        args.Add(outputPath);

        var startInfo = new ProcessStartInfo
        {
            FileName = decoderPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(decoderPath) ?? string.Empty
        };
        // ArgumentList quotes each entry on its own, so paths containing spaces need no manual
        // quoting.
        foreach (string arg in args)
            startInfo.ArgumentList.Add(arg);

        string? decoderDirectory = Path.GetDirectoryName(decoderPath);
        if (!string.IsNullOrWhiteSpace(decoderDirectory))
        {
            // DjVuLibre DLLs may live in the same directory; ensure they are discoverable.
            string existingPath = startInfo.Environment.TryGetValue("PATH", out string? path)
                ? path
                : Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // Prepends the decoder folder, joined with the platform path separator, so libraries
            // beside the executable are found before any elsewhere on PATH.
            startInfo.Environment["PATH"] = decoderDirectory + Path.PathSeparator + existingPath;
        }

        try
        {
            using var process = new Process { StartInfo = startInfo };
            process.Start();
            ExternalProcessManager.Track(process, "DJVU image decode");

            // Both pipes are drained concurrently before waiting for exit, so a decoder that fills
            // one output buffer cannot stall waiting for a reader.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole process tree, then rethrows so the outer handler deletes the
                // partial output and returns "Operation cancelled."
                SafeKillProcess(process);
                throw;
            }

            // Stream reads are awaited after exit so all output is collected; Result is then safe
            // to read without blocking.
            await Task.WhenAll(stdoutTask, stderrTask);
            string stdout = stdoutTask.Result ?? string.Empty;
            string stderr = stderrTask.Result ?? string.Empty;

            if (process.ExitCode != 0)
            {
                TryDeleteFile(outputPath);
                // Prefers stderr for the message and falls back to stdout when stderr is blank.
                string reason = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                return (false, string.Empty, $"DJVU decode failed (exit code {process.ExitCode}): {reason}");
            }

            // Exit code 0 alone is not trusted; a missing or zero-length output file is also
            // treated as failure.
            if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
            {
                TryDeleteFile(outputPath);
                return (false, string.Empty, "DJVU decoder completed but did not produce a valid image.");
            }

            // On success the caller receives the temp TIFF path and is responsible for deleting
            // it.
            return (true, outputPath, string.Empty);
        }
        catch (OperationCanceledException)
        {
            TryDeleteFile(outputPath);
            return (false, string.Empty, "Operation cancelled.");
        }
        catch (Exception ex)
        {
            TryDeleteFile(outputPath);
            return (false, string.Empty, $"DJVU decode failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Lazy iterator: settings load when enumeration starts, and later sources such as the
    /// ebook-convert lookup run only if no earlier directory held the decoder, because
    /// TryResolveDecoder stops at the first hit.
    /// </summary>
    private static IEnumerable<string> EnumerateDecoderDirectories()
    {
        var settings = UserSettings.LoadSettings();
        if (!string.IsNullOrWhiteSpace(settings?.CustomModuleInstallPath))
        {
            yield return Path.Combine(settings.CustomModuleInstallPath, "tools", "djvu");
            yield return Path.Combine(settings.CustomModuleInstallPath, "tools", "djvulibre");
            yield return Path.Combine(settings.CustomModuleInstallPath, "djvu");
            yield return Path.Combine(settings.CustomModuleInstallPath, "djvulibre");
        }

        foreach (string root in ResourcePathResolver.GetResourceRoots())
        {
            yield return Path.Combine(root, "tools", "djvu");
            yield return Path.Combine(root, "tools", "djvulibre");
            yield return Path.Combine(root, "tools", "ebook-convert");
            yield return Path.Combine(root, "djvu");
            yield return Path.Combine(root, "djvulibre");
        }

        // DJVU decoding can bundle DjVuLibre with Calibre's ebook tools.
        if (EbookConverterUtility.TryResolveEbookConvertExecutable(out string ebookPath, out _))
            yield return Path.GetDirectoryName(ebookPath);

        // GetFolderPath returns an empty string when the folder is unavailable, hence the blank
        // check.
        string? programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrWhiteSpace(programFiles))
        {
            yield return Path.Combine(programFiles, "DjVuLibre");
            yield return Path.Combine(programFiles, "DjVuLibre", "bin");
        }

        string? programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrWhiteSpace(programFilesX86))
        {
            yield return Path.Combine(programFilesX86, "DjVuLibre");
            yield return Path.Combine(programFilesX86, "DjVuLibre", "bin");
        }

        // Only PATH entries whose lowercased text contains "djvu", "selmelia", "calibre" or
        // "ebook" are probed; a folder named "Calibre2" qualifies, while a system folder does not.
        string? path = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrWhiteSpace(path))
        {
            foreach (string segment in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                // Strips surrounding whitespace and double quotes, which PATH entries sometimes
                // carry.
                string trimmed = segment.Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(trimmed))
                    continue;

                string normalized = trimmed.ToLowerInvariant();
                if (normalized.Contains("djvu")
                    || normalized.Contains("selmelia")
                    || normalized.Contains("calibre")
                    || normalized.Contains("ebook"))
                {
                    yield return trimmed;
                }
            }
        }
    }

    /// <summary>
    /// Errors are swallowed because the process can exit between the HasExited check and Kill.
    /// </summary>
    private static void SafeKillProcess(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Best-effort delete; a locked or already removed file leaves nothing to report.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
