/*
 * Finds the Magick.NET native library that matches the process architecture, and converts an image
 * so its file size lands near a requested byte count. It also decodes camera raw files to a
 * temporary PNG through Magick.NET, lists the places texconv.exe may be found, and holds the DDS
 * helper types. EnumerateMagickNativeCandidates builds its file and folder names from
 * GetMagickNativeFileName and GetMagickRuntimeFolder, and gets extra roots from
 * GetNativeDllSearchDirectories. ConvertImageToTargetSizeAsync calls ConvertImageWithFFmpegAsync
 * repeatedly, once per compression level and resize step, keeps the closest result, and deletes
 * every tracked temp file in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Selmelia.Views;
using System.Xml.Linq;
using ImageMagick;

namespace Selmelia.Modules
{
    public static partial class ImageProcessor
    {
        /// <summary>
        /// Returns only paths that exist. Candidate roots are the base directory, its parent and
        /// grandparent, and the runtime's native search directories, with blanks and
        /// case-insensitive duplicates dropped. Each root is tried in five layouts, for example
        /// root\win-x64\native\Magick.Native-Q8-x64.dll in an x64 process.
        /// </summary>
        private static string[] EnumerateMagickNativeCandidates()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var nativeFileName = GetMagickNativeFileName();
            var runtimeFolder = GetMagickRuntimeFolder();

            var roots = new[] { baseDir, Directory.GetParent(baseDir)?.FullName, Directory.GetParent(Directory.GetParent(baseDir)?.FullName ?? string.Empty)?.FullName }
                .Concat(GetNativeDllSearchDirectories())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The null-forgiving root! relies on the whitespace filter above, which has already
            // removed the null parents of a root-level base directory.
            return roots
                .SelectMany(root => new[]
                {
                    Path.Combine(root!, nativeFileName),
                    Path.Combine(root!, "native", nativeFileName),
                    Path.Combine(root!, runtimeFolder, nativeFileName),
                    Path.Combine(root!, runtimeFolder, "native", nativeFileName),
                    Path.Combine(root!, "runtimes", runtimeFolder, "native", nativeFileName)
                })
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Reads the host-supplied NATIVE_DLL_SEARCH_DIRECTORIES value and splits it on the
        /// platform path separator. It keeps only directories that exist and returns an empty array
        /// when the value is missing, blank or not a string.
        /// </summary>
        private static string[] GetNativeDllSearchDirectories()
        {
            var raw = AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<string>();
            }

            return raw.Split(Path.PathSeparator)
                .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Any architecture other than X86 or Arm64, X64 included, falls back to the x64 file name.
        /// </summary>
        private static string GetMagickNativeFileName()
        {
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X86 => "Magick.Native-Q8-x86.dll",
                Architecture.Arm64 => "Magick.Native-Q8-arm64.dll",
                _ => "Magick.Native-Q8-x64.dll"
            };
        }

        /// <summary>
        /// Uses the same architecture mapping as GetMagickNativeFileName, so a runtime folder is
        /// never paired with a file built for another architecture.
        /// </summary>
        private static string GetMagickRuntimeFolder()
        {
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X86 => "win-x86",
                Architecture.Arm64 => "win-arm64",
                _ => "win-x64"
            };
        }

        /// <summary>
        /// Changes PATH only for the current process. The new directory goes first, so it is
        /// searched before the existing entries. The duplicate check is an exact case-insensitive
        /// match, so "C:\x" and "C:\x\" count as different entries.
        /// </summary>
        private static void PrependDirectoryToPath(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return;

            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            var paths = path.Split(Path.PathSeparator);
            if (paths.Any(p => string.Equals(p, directory, StringComparison.OrdinalIgnoreCase)))
                return;

            Environment.SetEnvironmentVariable("PATH", directory + Path.PathSeparator + path);
        }

        private static async Task<(bool success, string error)> ConvertImageToTargetSizeAsync(string inputPath, string outputPath, ImageConversionOptions options)
        {
            string? bestTemp = null;
            var tempFilesToCleanup = new List<string>();
            try
            {
                if (!File.Exists(inputPath))
                    return (false, "Input file not found.");

                if (options.TargetSizeKB <= 0)
                    return (false, "Invalid target size specified.");

                // Prepare temp outputs
                var tempOut = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + Path.GetExtension(outputPath));
                // Every temp path goes into this list, so the finally block can delete it on
                // success, failure or exception alike.
                tempFilesToCleanup.Add(tempOut);

                var ext = Path.GetExtension(outputPath).ToLower();
                // The extension is lower-cased, so ".JPG" passes. Any other format is rejected
                // before a conversion is attempted.
                var suitable = ext is ".jpg" or ".jpeg" or ".png" or ".jp2" or ".j2k" or ".jxl" or ".webp" or ".avif";

                if (!suitable)
                {
                    return (false, $"Target size optimization is not supported for {ext} format.");
                }

                // With TargetSizeKB = 200, targetBytes is 204800 and the accepted band runs from
                // 194560 to 215040 bytes.
                int targetBytes = Math.Max(1, options.TargetSizeKB) * 1024;
                int tolLow = (int)(targetBytes * 0.95);
                int tolHigh = (int)(targetBytes * 1.05);

                // Build conservative resize percentages if allowed. Always include 100% first so we never downscale unless required.
                var resizeSteps = new List<int>();
                if (options.Resize == ImageConversionOptions.ResizeMode.ByPercentage)
                {
                    // A zero or negative percentage counts as 100, and the result is clamped to
                    // 10–200, so a request of 250 becomes 200.
                    int requested = options.ResizePercentage <= 0 ? 100 : options.ResizePercentage;
                    resizeSteps.Add(Math.Max(10, Math.Min(200, requested)));
                }
                else
                {
                    resizeSteps.Add(100);
                }

                if (options.AllowResizeDuringTargetSize)
                {
                    // Only add smaller steps after exact quality step at 100% fails (handled below)
                    resizeSteps.AddRange(new[] { 95, 90, 85, 80, 75, 70, 65, 60, 55, 50 });
                }

                long bestAbsDelta = long.MaxValue; // from target
                string? bestTemp2 = bestTemp;

                // Clamping and Distinct remove repeats, so a requested 90 plus the fixed list
                // tries 90 only once.
                foreach (var pct in resizeSteps.Select(p => Math.Max(10, Math.Min(200, p))).Distinct())
                {
                    // Binary search quality for this resize setting
                    int low = 5, high = 95;
                    int attempts = 0;
                    long bestDelta = long.MaxValue;
                    string? bestAtPctTemp = null;

                    // The range 5–95 holds 91 levels and seven halvings nearly exhaust it. The
                    // first mid is 50; if that output is too big, high becomes 49 and the next mid
                    // is 27.
                    while (attempts < 7 && low <= high)
                    {
                        int mid = (low + high) / 2;
                        attempts++;

                        // Each attempt turns off target-size optimization, forces the CPU path and
                        // sets the custom compression level to mid before converting.
                        var tryOptions = CloneOptions(options);
                        tryOptions.OptimizeToTargetSize = false; // avoid recursion
                        tryOptions.UseHardwareAcceleration = false; // force CPU path for stable quality accounting
                        tryOptions.UseCustomCompression = true;
                        tryOptions.CompressionLevel = mid;
                        // At 100% without percentage mode, the caller's own resize mode is left as
                        // it was.
                        if (pct != 100 || options.Resize == ImageConversionOptions.ResizeMode.ByPercentage)
                        {
                            tryOptions.Resize = ImageConversionOptions.ResizeMode.ByPercentage;
                            tryOptions.ResizePercentage = pct;
                        }

                        // Delete previous attempt file before overwriting
                        if (File.Exists(tempOut))
                        {
                            try
                            {
                                File.Delete(tempOut);
                            }
                            catch { }
                        }
                        
                        // A failed conversion or a missing output ends the search for this resize
                        // step only; the foreach moves on to the next step.
                        var result = await ConvertImageWithFFmpegAsync(inputPath, tempOut, tryOptions, false, false, false, false);
                        var success = result.success;
                        if (!success || !File.Exists(tempOut)) break;

                        var size = new FileInfo(tempOut).Length;
                        // A hit inside the band is copied out at once, and the finally block still
                        // removes all temps.
                        if (size >= tolLow && size <= tolHigh)
                        {
                            // Exact within tolerance: write out and return
                            File.Copy(tempOut, outputPath, true);
                            return (true, string.Empty);
                        }

                        // The distance is absolute, so an oversized result can win: with a target
                        // of 204800, 230000 (delta 25200) beats 170000 (delta 34800).
                        long delta = Math.Abs(size - targetBytes);
                        if (delta < bestDelta)
                        {
                            bestDelta = delta;
                            // Persist best for this pct to a separate temp file
                            var best2 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + Path.GetExtension(outputPath));
                            try
                            {
                                File.Copy(tempOut, best2, true);
                                // clean previous best for this pct
                                if (bestAtPctTemp != null && File.Exists(bestAtPctTemp))
                                {
                                    try { File.Delete(bestAtPctTemp); } catch { }
                                    // The path is dropped from the cleanup list once it has been
                                    // deleted, so the list only holds files still in use.
                                    tempFilesToCleanup.Remove(bestAtPctTemp);
                                }
                                bestAtPctTemp = best2;
                                tempFilesToCleanup.Add(bestAtPctTemp);
                            }
                            catch (Exception) { /* ignore best-copy errors; continue search */ }
                        }

                        // Adjust search window
                        if (size > targetBytes)
                            high = mid - 1; // need smaller => increase compression => lower mid again
                        else
                            low = mid + 1; // need larger => decrease compression => raise mid
                    }

                    // Keep the best over all pcts, if any
                    if (bestDelta < bestAbsDelta && bestAtPctTemp != null && File.Exists(bestAtPctTemp))
                    {
                        bestAbsDelta = bestDelta;
                        // Move bestAtPctTemp to bestTemp2 slot, cleaning prior best
                        if (bestTemp2 != null && bestTemp2 != bestAtPctTemp && File.Exists(bestTemp2))
                        {
                            try { File.Delete(bestTemp2); } catch { }
                            tempFilesToCleanup.Remove(bestTemp2);
                        }
                        bestTemp2 = bestAtPctTemp;
                    }
                    else
                    {
                        // Clean up temp for this pct
                        if (bestAtPctTemp != null && bestAtPctTemp != bestTemp2 && File.Exists(bestAtPctTemp))
                        {
                            try { File.Delete(bestAtPctTemp); } catch { }
                            tempFilesToCleanup.Remove(bestAtPctTemp);
                        }
                    }
                    bestAtPctTemp = null; // reset for next pct
                }

                // When no attempt hit the band, the closest file is still written and reported as
                // success even though it lies outside tolerance.
                if (bestTemp2 != null && File.Exists(bestTemp2))
                {
                    var size = new FileInfo(bestTemp2).Length;
                    File.Copy(bestTemp2, outputPath, true);
                    return (true, string.Empty);
                }

                // Reached only when no attempt at any resize step produced a file.
                return (false, "Could not achieve target size within constraints.");
            }
            catch (Exception ex)
            {
                // Exceptions, for example from File.Copy on a locked output, come back as the
                // error text, and cleanup still runs.
                return (false, ex.Message);
            }
            finally
            {
                // Cleanup temporary files
                foreach (var file in tempFilesToCleanup)
                {
                    if (!string.IsNullOrEmpty(file) && File.Exists(file))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Checks that the native runtime is ready, then decodes on the thread pool, turns the
        /// image upright, converts it to sRGB and writes a PNG under a unique temp name. The
        /// decoded path is returned to the caller, and this method does not delete the PNG.
        /// </summary>
        private static async Task<(bool success, string decodedPath, string error)> DecodeCameraRawViaMagickAsync(string inputPath)
        {
            string tempPng;
            try
            {
                if (!File.Exists(inputPath))
                    return (false, string.Empty, "Input file not found: " + inputPath);

                if (!EnsureMagickNativeLibraryReady())
                    return (false, string.Empty, "Magick.NET native runtime could not be loaded.");

                tempPng = Path.Combine(Path.GetTempPath(), $"selmelia_raw_{Guid.NewGuid():N}.png");

                // Task.Run keeps the blocking decode off the caller's thread.
                await Task.Run(() =>
                {
                    using var image = new MagickImage(inputPath);
                    image.AutoOrient();
                    image.Format = MagickFormat.Png;
                    image.ColorSpace = ColorSpace.sRGB;
                    image.Write(tempPng);
                });

                // A missing or zero-length PNG counts as a failed decode.
                if (File.Exists(tempPng) && new FileInfo(tempPng).Length > 0)
                    return (true, tempPng, string.Empty);

                return (false, string.Empty, "Magick.NET completed but did not produce a decoded PNG.");
            }
            catch (Exception ex)
            {
                return (false, string.Empty, ex.Message);
            }
        }

        /// <summary>
        /// These are static, so the lock and the stored path are shared by all callers for the life
        /// of the process.
        /// </summary>
        private static readonly object MagickNativeLock = new();
        private static string _magickNativePath = string.Empty;

        /// <summary>
        /// Yields the six paths lazily without checking that they exist; a null or blank base
        /// directory yields nothing. Both "texconv" and "Texconv" are listed for file systems that
        /// are case-sensitive.
        /// </summary>
        internal static IEnumerable<string> GetTexconvCandidatePaths(string? baseDir)
        {
            if (string.IsNullOrWhiteSpace(baseDir))
                yield break;

            // Common flat layouts
            yield return Path.Combine(baseDir, "texconv.exe");
            yield return Path.Combine(baseDir, "bin", "texconv.exe");
            yield return Path.Combine(baseDir, "x64", "texconv.exe");
            yield return Path.Combine(baseDir, "x86", "texconv.exe");

            yield return Path.Combine(baseDir, "texconv", "texconv.exe");
            yield return Path.Combine(baseDir, "Texconv", "texconv.exe");
        }

        /// <summary>
        /// Success is set only by the factories, Ok with an empty error log and Fail with a null
        /// path, so Success always agrees with PngPath and ErrorLog.
        /// </summary>
        private sealed class DdsSourcePreparationResult
        {
            public bool Success { get; init; }
            public string? PngPath { get; init; }
            public string? ErrorLog { get; init; }

            public static DdsSourcePreparationResult Ok(string pngPath) =>
                new() { Success = true, PngPath = pngPath, ErrorLog = string.Empty };

            public static DdsSourcePreparationResult Fail(string errorLog) =>
                new() { Success = false, PngPath = null, ErrorLog = errorLog };
        }

        /// <summary>
        /// Holds fields parsed from a DDS header. In the DDS format the DXGI format lives in the
        /// extended DX10 header, so DxgiFormat is nullable alongside HasDx10Header.
        /// </summary>
        private sealed class DdsHeaderInfo
        {
            public uint Flags { get; init; }
            public int Width { get; init; }
            public int Height { get; init; }
            public int MipMapCount { get; init; }
            public uint PixelFormatFlags { get; init; }
            public string? FourCc { get; init; }
            public uint RgbBitCount { get; init; }
            public uint Caps { get; init; }
            public uint Caps2 { get; init; }
            public bool HasDx10Header { get; init; }
            public uint? DxgiFormat { get; init; }
        }
    }
}
