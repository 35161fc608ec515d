using System.Diagnostics;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Utility for converting raster images (PNG/JPG) to vector formats (SVG/PDF) using embedded Potrace.
    /// Potrace is a free software vector tracing program that converts bitmaps to smooth vector paths.
    /// </summary>
    public static class PotraceUtility
    {
        private const string PotraceFolder = "potrace";
        private const string ExecutableName = "potrace.exe";
        private const string MkbitmapExecutable = "mkbitmap.exe";

        // Thread-safe installation check with caching
        private static bool? _cachedInstalled = null;
        private static string? _cachedPath = null;
        private static DateTime _cacheExpiry = DateTime.MinValue;
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Forces a fresh re-check of whether potrace.exe is present, discarding the 30-minute
        /// cached install status. Used right after an integrity repair or re-download to make
        /// sure the app sees the just-fixed tool rather than a stale "missing" reading.
        /// </summary>
        public static void InvalidateCache()
        {
            // Resetting the expiry as well makes the next IsPotraceInstalled call rescan even if a
            // result had been cached.
            _cachedInstalled = null;
            _cachedPath = null;
            _cacheExpiry = DateTime.MinValue;
        }

        /// <summary>
        /// Checks whether potrace.exe is present in one of the known tool directories.
        /// Results are cached to avoid repeated filesystem checks.
        /// </summary>
        public static bool IsPotraceInstalled()
        {
            // Return cached result if still valid
            if (_cachedInstalled.HasValue && DateTime.Now < _cacheExpiry)
            {
                return _cachedInstalled.Value;
            }

            // The first directory holding potrace.exe wins, in the order given by
            // EnumeratePotraceDirectories.
            foreach (var directory in EnumeratePotraceDirectories())
            {
                // Cache the result and path
                if (File.Exists(Path.Combine(directory, ExecutableName)))
                {
                    _cachedInstalled = true;
                    _cachedPath = directory;
                    _cacheExpiry = DateTime.Now.Add(CacheLifetime);
                    return true;
                }
            }

            // Cache negative result to prevent repeated searches
            _cachedInstalled = false;
            _cachedPath = null;
            _cacheExpiry = DateTime.Now.Add(CacheLifetime);
            return false;
        }

        /// <summary>
        /// Gets the directory path where Potrace tools are installed.
        /// </summary>
        public static string? GetPotracePath()
        {
            // Return cached result if still valid
            if (!string.IsNullOrEmpty(_cachedPath) && DateTime.Now < _cacheExpiry)
            {
                return _cachedPath;
            }

            // Force a fresh check if cache expired
            IsPotraceInstalled();
            return _cachedPath;
        }

        /// <summary>
        /// Gets the full path to the Potrace executable.
        /// </summary>
        public static string? GetPotraceExecutablePath()
        {
            var potracePath = GetPotracePath();
            if (!string.IsNullOrEmpty(potracePath))
            {
                return Path.Combine(potracePath, ExecutableName);
            }
            return null;
        }

        /// <summary>
        /// Available tracing presets optimized for different image types.
        /// </summary>
        public enum PotracePreset
        {
            /// <summary>
            /// Balanced quality - good for most images with smooth curves.
            /// Parameters: -t 4 -a 0.55 -O 0.2
            /// </summary>
            HighQuality,

            /// <summary>
            /// Optimized for speed - faster conversion with fewer details.
            /// Parameters: -t 10 -a 1.0 -O 1.0
            /// </summary>
            Fast,

            /// <summary>
            /// Best for line art and sketches - preserves fine lines.
            /// Parameters: -t 2 -a 0 -O 0 -n
            /// </summary>
            LineArt,

            /// <summary>
            /// Maximum detail preservation - larger files but more accurate.
            /// Parameters: -t 2 -a 0.3 -O 0.1
            /// </summary>
            Detailed
        }

        /// <summary>
        /// Get the command line arguments for a specific preset.
        /// </summary>
        public static string GetPresetArguments(PotracePreset preset)
        {
            // Argument order differs from the enum docs, but the flags and values match; unknown
            // values fall back to the HighQuality arguments.
            return preset switch
            {
                PotracePreset.HighQuality => "-a 0.55 -O 0.2 -t 4",
                PotracePreset.Fast => "-a 1.0 -O 1.0 -t 10",
                PotracePreset.LineArt => "-a 0 -O 0 -t 2 -n",
                PotracePreset.Detailed => "-a 0.3 -O 0.1 -t 2",
                _ => "-a 0.55 -O 0.2 -t 4"
            };
        }

        /// <summary>
        /// Get display name for a preset.
        /// </summary>
        public static string GetPresetDisplayName(PotracePreset preset)
        {
            return preset switch
            {
                PotracePreset.HighQuality => "High Quality",
                PotracePreset.Fast => "Fast",
                PotracePreset.LineArt => "Line Art",
                PotracePreset.Detailed => "Detailed",
                _ => "High Quality"
            };
        }

        /// <summary>
        /// Get description for a preset.
        /// </summary>
        public static string GetPresetDescription(PotracePreset preset)
        {
            return preset switch
            {
                PotracePreset.HighQuality => "Smooth curves with good detail (recommended for most images)",
                PotracePreset.Fast => "Faster conversion with less smoothing",
                PotracePreset.LineArt => "Optimized for line drawings and sketches",
                PotracePreset.Detailed => "Preserves maximum detail at the cost of file size",
                _ => ""
            };
        }

        /// <summary>
        /// Converts a raster image to vector format (SVG).
        /// </summary>
        /// <param name="inputPath">Path to the input image (PNG, JPG, BMP, TIFF)</param>
        /// <param name="outputPath">Path to save the vector output (SVG or PDF)</param>
        /// <param name="preset">Quality preset to use for tracing</param>
        /// <param name="progress">Optional progress reporter (0 to 100)</param>
        /// <param name="cancellationToken">Cancellation token to abort conversion</param>
        /// <returns>Result tuple with success status, output path, and error message</returns>
        public static async Task<(bool Success, string? OutputPath, string? Error)> ConvertToSvgAsync(
            string inputPath,
            string outputPath,
            PotracePreset preset = PotracePreset.HighQuality,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Ensure the bundled Potrace binary is actually on disk before we look for it.
            // No-op on normal start; re-extracts only if a user/AV deleted potrace.exe.
            await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.Potrace);

            // Check if Potrace is installed
            if (!IsPotraceInstalled())
            {
                return (false, null, "Potrace is not available. Please ensure the application was installed correctly.");
            }

            var potracePath = GetPotraceExecutablePath();
            // Checked again because the cached path can be stale: the file may have been removed
            // within the 30-minute window.
            if (string.IsNullOrEmpty(potracePath) || !File.Exists(potracePath))
            {
                return (false, null, "Could not find potrace.exe.");
            }

            string? tempDir = null;
            string? tempBmpPath = null;

            try
            {
                progress?.Report(5);

                // Create temporary directory for potrace processing
                tempDir = Path.Combine(Path.GetTempPath(), $"SelmeliaPotrace_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempDir);

                // Potrace works best with BMP format, so convert input to BMP
                tempBmpPath = Path.Combine(tempDir, "input.bmp");

                progress?.Report(10);

                // Check for cancellation before conversion
                cancellationToken.ThrowIfCancellationRequested();

                // Convert input image to BMP format first (ImageSharp, with System.Drawing as fallback)
                await Task.Run(() =>
                {
                    try
                    {
                        using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(inputPath);
                        // Grayscale before saving; potrace thresholds the bitmap, so colour would
                        // be reduced to black and white anyway.
                        image.Mutate(x => x.Grayscale()); // Convert to grayscale for better tracing
                        image.SaveAsBmp(tempBmpPath);
                    }
                    catch (Exception)
                    {
                        // Fallback to System.Drawing if ImageSharp fails
                        using var image = System.Drawing.Image.FromFile(inputPath);
                        image.Save(tempBmpPath, System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                }, cancellationToken);

                progress?.Report(40);

                // Check for cancellation before running potrace
                cancellationToken.ThrowIfCancellationRequested();

                // Build potrace arguments based on preset
                var presetArgs = GetPresetArguments(preset);

                // Run potrace
                var startInfo = new ProcessStartInfo
                {
                    FileName = potracePath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = tempDir
                };
                // ArgumentList quotes each item, so paths with spaces are passed whole; the preset
                // string is split so each flag is its own argument.
                startInfo.ArgumentList.Add(tempBmpPath);
                // -s selects the SVG backend.
                startInfo.ArgumentList.Add("-s");
                foreach (var presetArg in presetArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    startInfo.ArgumentList.Add(presetArg);
                startInfo.ArgumentList.Add("-o");
                startInfo.ArgumentList.Add(outputPath);

                using var process = new Process { StartInfo = startInfo };
                var outputBuilder = new System.Text.StringBuilder();
                var errorBuilder = new System.Text.StringBuilder();

                process.OutputDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        outputBuilder.AppendLine(e.Data);
                };

                process.ErrorDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        errorBuilder.AppendLine(e.Data);
                };

                process.Start();

                // Track the process for emergency cleanup
                ExternalProcessManager.Track(process, "Potrace vector tracing");

                // Both streams are read asynchronously; with both redirected, reading only one
                // could let the child fill the other pipe and block.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                progress?.Report(60);

                // Wait for completion or cancellation
                using (var cancellationRegistration = cancellationToken.Register(() =>
                {
                    // WaitForExitAsync stops waiting on cancellation but does not end the child,
                    // so the registration kills it; errors are ignored because it may already have
                    // exited.
                    try { process.Kill(); }
                    catch { /* Ignore errors when killing process */ }
                }))
                {
                    await process.WaitForExitAsync(cancellationToken);
                }

                progress?.Report(90);

                // A nonzero exit returns the stderr text, or the exit code if stderr is empty.
                if (process.ExitCode != 0)
                {
                    var stderr = errorBuilder.ToString().Trim();
                    var errorMsg = string.IsNullOrEmpty(stderr)
                        ? $"Potrace exited with code {process.ExitCode}"
                        : stderr;
                    return (false, null, errorMsg);
                }

                if (!File.Exists(outputPath))
                {
                    return (false, null, "Potrace completed but output file was not created.");
                }

                progress?.Report(100);
                return (true, outputPath, null);
            }
            catch (OperationCanceledException)
            {
                // Clean up partial output file
                TryDeleteFile(outputPath);
                throw;
            }
            catch (Exception ex)
            {
                TryDeleteFile(outputPath);
                return (false, null, $"Conversion failed: {ex.Message}");
            }
            finally
            {
                // Clean up temporary directory and all files within
                if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir))
                {
                    try
                    {
                        Directory.Delete(tempDir, recursive: true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Converts a raster image to PDF vector format.
        /// </summary>
        public static async Task<(bool Success, string? OutputPath, string? Error)> ConvertToPdfAsync(
            string inputPath,
            string outputPath,
            PotracePreset preset = PotracePreset.HighQuality,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // See ConvertToSvgAsync for rationale — repair the binary if it's been deleted.
            await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.Potrace);

            // Unlike the SVG path, the executable path is not checked again here.
            if (!IsPotraceInstalled())
            {
                return (false, null, "Potrace is not installed.");
            }

            var potracePath = GetPotraceExecutablePath();
            string? tempDir = null;
            string? tempBmpPath = null;

            try
            {
                // Create temporary directory for potrace processing
                tempDir = Path.Combine(Path.GetTempPath(), $"SelmeliaPotrace_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempDir);

                // Potrace works best with BMP format, so convert input to BMP
                tempBmpPath = Path.Combine(tempDir, "input.bmp");

                progress?.Report(10);

                // Convert input image to BMP format first (ImageSharp, with System.Drawing as fallback)
                await Task.Run(() =>
                {
                    try
                    {
                        using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(inputPath);
                        image.Mutate(x => x.Grayscale()); // Convert to grayscale for better tracing
                        image.SaveAsBmp(tempBmpPath);
                    }
                    catch (Exception)
                    {
                        // Fallback to System.Drawing if ImageSharp fails
                        using var image = System.Drawing.Image.FromFile(inputPath);
                        image.Save(tempBmpPath, System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                }, cancellationToken);

                progress?.Report(40);

                // Build potrace arguments for PDF output
                var presetArgs = GetPresetArguments(preset);

                // Only stderr is redirected; because it is read only after exit, a child writing a
                // lot to stderr could block before exiting.
                var startInfo = new ProcessStartInfo
                {
                    FileName = potracePath,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                startInfo.ArgumentList.Add(tempBmpPath);
                // -b pdf selects the PDF backend.
                startInfo.ArgumentList.Add("-b");
                startInfo.ArgumentList.Add("pdf");
                foreach (var presetArg in presetArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    startInfo.ArgumentList.Add(presetArg);
                startInfo.ArgumentList.Add("-o");
                startInfo.ArgumentList.Add(outputPath);

                // Wrap Process in using block to ensure disposal
                using (var process = ExternalProcessManager.Start(startInfo, "Potrace PDF conversion"))
                {
                    // Cancelling stops only this wait; this method does not kill the child.
                    await process.WaitForExitAsync(cancellationToken);

                    progress?.Report(90);

                    // Exit code 0 with no output file also counts as failure.
                    if (process.ExitCode != 0 || !File.Exists(outputPath))
                    {
                        var error = await process.StandardError.ReadToEndAsync();
                        return (false, null, string.IsNullOrEmpty(error) ? "Potrace PDF conversion failed" : error);
                    }

                    progress?.Report(100);
                    return (true, outputPath, null);
                }
            }
            catch (OperationCanceledException)
            {
                TryDeleteFile(outputPath);
                throw;
            }
            catch (Exception ex)
            {
                TryDeleteFile(outputPath);
                return (false, null, $"PDF conversion failed: {ex.Message}");
            }
            finally
            {
                // Clean up temporary directory and all files within
                if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir))
                {
                    try
                    {
                        Directory.Delete(tempDir, true);
                    }
                    catch { /* Cleanup errors are not critical */ }
                }
            }
        }

        private static IEnumerable<string> EnumeratePotraceDirectories()
        {
            // Install layout is <AppDir>/resources/tools/potrace/potrace.exe, so try resources/tools first.
            var appDir = AppContext.BaseDirectory;
            yield return Path.Combine(appDir, "resources", "tools", PotraceFolder);
            yield return Path.Combine(appDir, "resources", PotraceFolder);
            yield return Path.Combine(appDir, PotraceFolder);

            // Extra roots come after the app-folder candidates, so a copy beside the app takes
            // precedence.
            foreach (var root in ResourcePathResolver.GetResourceRoots())
            {
                yield return Path.Combine(root, "tools", PotraceFolder);
                yield return Path.Combine(root, PotraceFolder);
            }
        }

        /// <summary>
        /// Safely deletes a file if it exists.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            // Skipped for empty paths and missing files so cleanup in a catch block cannot throw
            // again.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try { File.Delete(path); }
                catch { /* Cleanup errors are not critical */ }
            }
        }
    }
}
