/*
 * Converts one font file to another font format, or copies it when nothing needs changing.
 * ConvertAsync checks the input and takes the target format from the output path's extension,
 * falling back to the options. RequiresFontToolsProcessing then picks between a plain copy and a
 * run of the bundled fonttools executable. On the fonttools path the tool writes into a fresh temp
 * directory, and the produced file is copied to the destination. Errors are reported through
 * FontConversionResult. FormatMap is the shared table that every format check reads, and the
 * common temp-directory prefix lets CleanupOldTempDirectories find leftover directories.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Utilities;

namespace Selmelia.Modules
{
    /// <summary>
    /// Settings that decide whether fonttools runs and which command-line flags it receives.
    /// </summary>
    public sealed class FontConversionOptions
    {
        public string TargetFormat { get; set; } = "woff2";
        public bool OptimizeForWeb { get; set; } = true;
        /// <summary>
        /// Only compared against 9 in RequiresFontToolsProcessing: a different value forces a
        /// fonttools run when the output format supports quality, which in FormatMap is only woff2.
        /// </summary>
        public int Woff2Quality { get; set; } = 9;
        public bool ReplaceOriginal { get; set; } = false;
        public bool UseCustomSaveDirectory { get; set; } = false;
        public string CustomSaveDirectory { get; set; } = string.Empty;
        public bool EnableVerboseLogging { get; set; }
        public bool EmitJsonLog { get; set; }
        public bool MinifyJsonLog { get; set; }
        /// <summary>
        /// Zero or negative adds no --threads flag; positive values are clamped to 1–64 in
        /// BuildFontToolsArguments, so 100 becomes 64.
        /// </summary>
        public int ThreadCount { get; set; }
        public bool RecursiveScan { get; set; }
    }

    /// <summary>
    /// Outcome of one conversion; on failure ErrorMessage is set and OutputPath stays empty.
    /// </summary>
    public sealed class FontConversionResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public long OutputSizeBytes { get; set; }
        public string OutputPath { get; set; } = string.Empty;
        public string TargetFormat { get; set; } = string.Empty;
        /// <summary>
        /// Trimmed stdout and stderr from fonttools; both stay empty when the file was simply
        /// copied.
        /// </summary>
        public string DiagnosticOutput { get; set; } = string.Empty;
        public string DiagnosticError { get; set; } = string.Empty;
    }

    public static class FontProcessor
    {
        /// <summary>
        /// Primary executable name; ResolveFontToolsPath also tries a second spelling before
        /// falling back to this one.
        /// </summary>
        private const string FontToolsExecutableName = "fonttools.exe";
        /// <summary>
        /// Shared by RunFontToolsConversionAsync, which names its temp directories with it, and
        /// CleanupOldTempDirectories, which searches for that pattern.
        /// </summary>
        private const string TempDirectoryPrefix = "Selmelia_Font_";
        private static readonly string FontToolsRelativeDirectory =
            Path.Combine("resources", "tools", "fonttools");

        private static readonly string FontToolsLegacyDirectory =
            Path.Combine("resources", "fonttools");

        /// <summary>
        /// Case-insensitive table of known formats with display name, whether it is accepted as
        /// input, and whether it takes a quality setting; every entry is accepted as input and only
        /// woff2 takes quality.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, FontFormatInfo> FormatMap =
            new Dictionary<string, FontFormatInfo>(StringComparer.OrdinalIgnoreCase)
            {
                ["ttf"] = new("TrueType Font", true, false),
                ["otf"] = new("OpenType Font", true, false),
                ["woff"] = new("Web Open Font Format", true, false),
                ["woff2"] = new("Web Open Font Format 2", true, true),
                ["json"] = new("Font JSON Manifest", true, false)
            };

        /// <summary>
        /// Deletes prefixed directories in the system temp folder whose creation time is more than
        /// an hour old, so recent ones, such as those still in use, are kept; any directory that
        /// fails to delete is skipped, and other errors only go to debug output.
        /// </summary>
        public static void CleanupOldTempDirectories()
        {
            try
            {
                var tempPath = Path.GetTempPath();
                var selmeliaTempDirs = Directory.GetDirectories(tempPath, $"{TempDirectoryPrefix}*");

                int cleanedCount = 0;
                foreach (var dir in selmeliaTempDirs)
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(dir);
                        if (dirInfo.CreationTime < DateTime.Now.AddHours(-1))
                        {
                            Directory.Delete(dir, true);
                            cleanedCount++;
                        }
                    }
                    catch
                    {
                        // Skip directories that can't be deleted
                    }
                }

                if (cleanedCount > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"Cleaned up {cleanedCount} old Selmelia temp directories");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error during temp cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Progress goes 0, 0.2, 0.35, 0.85, 1; the copy path jumps from 0.2 straight to 1.
        /// </summary>
        public static async Task<FontConversionResult> ConvertAsync(
            string inputPath,
            string outputPath,
            FontConversionOptions options,
            IProgress<double> progress = null,
            CancellationToken cancellationToken = default)
        {
            // With null options the defaults apply, and since OptimizeForWeb defaults to true,
            // even a same-format request then goes through fonttools.
            options ??= new FontConversionOptions();

            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return new FontConversionResult
                {
                    Success = false,
                    ErrorMessage = "Input file was not found."
                };
            }

            var inputInfo = new FileInfo(inputPath);
            // A zero-length file is rejected before any format checks or tool work.
            if (inputInfo.Length == 0)
            {
                return new FontConversionResult
                {
                    Success = false,
                    ErrorMessage = "Input file is empty."
                };
            }

            progress?.Report(0);

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // For example "Fonts/A.TTF" yields "ttf".
                var inputExtension = ExtractExtension(inputPath);
                // The output path's extension wins over TargetFormat: "out.woff" with TargetFormat
                // "woff2" gives "woff".
                var requestedOutputFormat = DetermineOutputFormat(outputPath, options.TargetFormat);

                if (string.IsNullOrWhiteSpace(requestedOutputFormat))
                {
                    return new FontConversionResult
                    {
                        Success = false,
                        ErrorMessage = "Unable to determine the desired output format.",
                        TargetFormat = string.Empty
                    };
                }

                if (!IsValidInputFormat(inputExtension))
                {
                    return new FontConversionResult
                    {
                        Success = false,
                        ErrorMessage = $"Unsupported input format: {inputExtension}",
                        TargetFormat = requestedOutputFormat
                    };
                }

                if (!IsSupportedFormat(requestedOutputFormat))
                {
                    return new FontConversionResult
                    {
                        Success = false,
                        ErrorMessage = $"Unsupported output format: {requestedOutputFormat}",
                        TargetFormat = requestedOutputFormat
                    };
                }

                // A bare file name has an empty directory part, so nothing is created and the file
                // lands in the current directory.
                var outputDirectory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                progress?.Report(0.2);

                // The copy overwrites an existing output file.
                var requiresProcessing = RequiresFontToolsProcessing(inputExtension, requestedOutputFormat, options);
                if (!requiresProcessing)
                {
                    // No need to shell out to fonttools – just copy the file.
                    File.Copy(inputPath, outputPath, overwrite: true);
                    progress?.Report(1);
                    return new FontConversionResult
                    {
                        Success = true,
                        OutputPath = outputPath,
                        OutputSizeBytes = new FileInfo(outputPath).Length,
                        TargetFormat = requestedOutputFormat
                    };
                }

                // Awaited before the path lookup; if the executable is still missing afterwards,
                // the error names the fallback path returned by ResolveFontToolsPath.
                await ToolExtractionService.EnsureExtractedAsync(
                    ToolExtractionService.BundledTool.FontTools);

                var fontToolsPath = ResolveFontToolsPath();
                if (!File.Exists(fontToolsPath))
                {
                    return new FontConversionResult
                    {
                        Success = false,
                        ErrorMessage = $"fonttools executable was not found at '{fontToolsPath}'.",
                        TargetFormat = requestedOutputFormat
                    };
                }

                progress?.Report(0.35);

                var processingResult = await RunFontToolsConversionAsync(
                    fontToolsPath,
                    inputPath,
                    outputPath,
                    requestedOutputFormat,
                    options,
                    progress,
                    cancellationToken).ConfigureAwait(false);

                return processingResult;
            }
            catch (OperationCanceledException)
            {
                return new FontConversionResult
                {
                    Success = false,
                    ErrorMessage = "Font conversion was canceled."
                };
            }
            catch (Exception ex)
            {
                // TargetFormat here is read straight from the output path rather than from
                // DetermineOutputFormat, so it is empty when the path has no extension.
                return new FontConversionResult
                {
                    Success = false,
                    ErrorMessage = $"An error occurred during font conversion: {ex.Message}",
                    TargetFormat = Path.GetExtension(outputPath).TrimStart('.')
                };
            }
        }

        /// <summary>
        /// Determines whether we must shell out to fonttools (e.g. when target format is woff/woff2)
        /// or whether a simple file copy is sufficient.
        /// </summary>
        private static bool RequiresFontToolsProcessing(
            string inputFormat,
            string outputFormat,
            FontConversionOptions options)
        {
            // A format change always needs the tool. Same-format requests need it only if an
            // option would change the output or the flags, so ttf to ttf with default options
            // still runs the tool because OptimizeForWeb is true.
            if (!string.Equals(inputFormat, outputFormat, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // ConvertAsync replaces null options before calling, so this branch only matters for
            // other callers.
            if (options == null)
            {
                return false;
            }

            if (options.OptimizeForWeb ||
                options.EnableVerboseLogging ||
                options.EmitJsonLog ||
                options.MinifyJsonLog)
            {
                return true;
            }

            if (options.ThreadCount > 0 || options.RecursiveScan)
            {
                return true;
            }

            // Non-quality formats ignore Woff2Quality, so ttf to ttf with quality 5 and every
            // other option off is still a copy.
            if (SupportsQualityParameter(outputFormat) && options.Woff2Quality != 9)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts either a path or a bare extension: "font.woff2" and "woff2" both give "woff2",
        /// and ".OTF" gives "otf".
        /// </summary>
        private static string ExtractExtension(string pathOrExtension)
        {
            if (string.IsNullOrWhiteSpace(pathOrExtension))
            {
                return string.Empty;
            }

            var ext = Path.HasExtension(pathOrExtension)
                ? Path.GetExtension(pathOrExtension)
                : pathOrExtension;

            return ext.Trim('.').ToLowerInvariant();
        }

        private static string DetermineOutputFormat(string outputPath, string requestedFormat)
        {
            // GetExtension returns null for a null path, which the null-conditional passes through
            // to the fallback.
            var outputExtension = Path.GetExtension(outputPath)?.TrimStart('.').ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(outputExtension))
            {
                return outputExtension;
            }

            return ExtractExtension(requestedFormat);
        }

        /// <summary>
        /// For each name it tries the tools directory, then the legacy directory, then the
        /// application base directory, so the first name is checked in all three places before the
        /// second name is tried.
        /// </summary>
        private static string ResolveFontToolsPath()
        {
            var executingDirectory = AppContext.BaseDirectory;
            var candidates = new[]
            {
                FontToolsExecutableName,
                "font_tools.exe"
            };

            foreach (var candidate in candidates)
            {
                var relativePath = Path.Combine(executingDirectory, FontToolsRelativeDirectory, candidate);
                if (File.Exists(relativePath))
                {
                    return relativePath;
                }

                var legacyPath = Path.Combine(executingDirectory, FontToolsLegacyDirectory, candidate);
                if (File.Exists(legacyPath))
                {
                    return legacyPath;
                }

                var flatPath = Path.Combine(executingDirectory, candidate);
                if (File.Exists(flatPath))
                {
                    return flatPath;
                }
            }

            // Returned even when missing, so ConvertAsync can report the path that was expected.
            return Path.Combine(executingDirectory, FontToolsRelativeDirectory, FontToolsExecutableName);
        }

        private static async Task<FontConversionResult> RunFontToolsConversionAsync(
            string fontToolsPath,
            string inputPath,
            string outputPath,
            string targetFormat,
            FontConversionOptions options,
            IProgress<double> progress,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A GUID-named directory per call keeps concurrent conversions from seeing each
            // other's output files.
            var tempDirectory = Path.Combine(Path.GetTempPath(), $"{TempDirectoryPrefix}{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDirectory);

            try
            {
                var arguments = BuildFontToolsArguments(inputPath, targetFormat, tempDirectory, options);
                var (exitCode, stdOut, stdErr) = await RunProcessAsync(fontToolsPath, arguments, cancellationToken).ConfigureAwait(false);

                // A non-zero exit is a failure, even if the tool did write a file.
                if (exitCode != 0)
                {
                    return new FontConversionResult
                    {
                        Success = false,
                        ErrorMessage = $"fonttools exited with code {exitCode}.",
                        DiagnosticOutput = stdOut?.Trim() ?? string.Empty,
                        DiagnosticError = stdErr?.Trim() ?? string.Empty,
                        TargetFormat = targetFormat
                    };
                }

                progress?.Report(0.85);

                // The produced file is found by name in the temp directory, then copied over any
                // existing file at outputPath.
                var outputCandidate = LocateProducedFile(tempDirectory, inputPath, targetFormat);
                if (string.IsNullOrWhiteSpace(outputCandidate) || !File.Exists(outputCandidate))
                {
                    return new FontConversionResult
                    {
                        Success = false,
                        ErrorMessage = "fonttools completed but no output file was produced.",
                        DiagnosticOutput = stdOut?.Trim() ?? string.Empty,
                        DiagnosticError = stdErr?.Trim() ?? string.Empty,
                        TargetFormat = targetFormat
                    };
                }

                File.Copy(outputCandidate, outputPath, overwrite: true);
                progress?.Report(1);

                return new FontConversionResult
                {
                    Success = true,
                    OutputPath = outputPath,
                    OutputSizeBytes = new FileInfo(outputPath).Length,
                    TargetFormat = targetFormat,
                    DiagnosticOutput = stdOut?.Trim() ?? string.Empty,
                    DiagnosticError = stdErr?.Trim() ?? string.Empty
                };
            }
            finally
            {
                // Runs on success, failure and cancellation; deletion errors are swallowed, and
                // the directory is swept later by CleanupOldTempDirectories once it is an hour
                // old.
                try
                {
                    if (Directory.Exists(tempDirectory))
                    {
                        Directory.Delete(tempDirectory, recursive: true);
                    }
                }
                catch
                {
                }
            }
        }

        private static string BuildFontToolsArguments(
            string inputPath,
            string targetFormat,
            string outputDirectory,
            FontConversionOptions options)
        {
            // With default options the result looks like "C:\f\a.ttf" woff2 --output
            // "C:\Temp\Selmelia_Font_…" --optimize; the format is left unquoted because
            // ConvertAsync has already checked it against FormatMap keys.
            var arguments = new List<string>
            {
                Quote(inputPath),
                targetFormat,
                "--output",
                Quote(outputDirectory)
            };

            if (options.RecursiveScan)
            {
                arguments.Add("--recursive");
            }

            if (options.ThreadCount > 0)
            {
                arguments.Add("--threads");
                var clampedThreadCount = Math.Clamp(options.ThreadCount, 1, 64);
                arguments.Add(clampedThreadCount.ToString(CultureInfo.InvariantCulture));
            }

            if (options.EnableVerboseLogging)
            {
                arguments.Add("--verbose");
            }

            if (options.EmitJsonLog)
            {
                arguments.Add("--json");
                // --no-pretty is added only together with --json; MinifyJsonLog alone adds
                // nothing.
                if (options.MinifyJsonLog)
                {
                    arguments.Add("--no-pretty");
                }
            }

            if (options.OptimizeForWeb)
            {
                arguments.Add("--optimize");
            }

            return string.Join(' ', arguments);
        }

        /// <summary>
        /// Strips leading dots and lowercases before lookup; info is null whenever false is
        /// returned.
        /// </summary>
        private static bool TryGetFormatInfo(string extension, out FontFormatInfo info)
        {
            info = null;
            if (string.IsNullOrWhiteSpace(extension))
            {
                return false;
            }

            var normalized = extension.TrimStart('.').ToLowerInvariant();
            return FormatMap.TryGetValue(normalized, out info);
        }

        private static bool SupportsQualityParameter(string extension)
        {
            return TryGetFormatInfo(extension, out var info) && info.SupportsQualityParameter;
        }

        /// <summary>
        /// Runs the executable from its own directory and collects stdout and stderr asynchronously
        /// into separate builders. The exit code comes from the Exited event through a completion
        /// source, and cancellation kills the whole process tree.
        /// </summary>
        private static async Task<(int exitCode, string stdOut, string stdErr)> RunProcessAsync(
            string fileName,
            string arguments,
            CancellationToken cancellationToken)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(fileName),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // EnableRaisingEvents is needed or the Exited handler below never fires and the await
            // never completes.
            using var process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            var stdOut = new StringBuilder();
            var stdErr = new StringBuilder();
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that raises Exited or the cancellation callback.
            var completionSource = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    stdOut.AppendLine(e.Data);
                }
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    stdErr.AppendLine(e.Data);
                }
            };

            process.Exited += (_, _) =>
            {
                completionSource.TrySetResult(process.ExitCode);
            };

            // This exception reaches ConvertAsync's general catch and becomes an error result.
            if (!process.Start())
            {
                throw new InvalidOperationException("Failed to launch fonttools process.");
            }

            Utilities.ExternalProcessManager.Track(process, "fonttools conversion");

            // Asynchronous reads can only begin after Start; reading both streams keeps the child
            // from blocking on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Registered after the process starts; if the token is already canceled, Register runs
            // the callback at once. Whichever of TrySetResult or TrySetCanceled comes first
            // decides the outcome, and a kill that fails because the process has just exited is
            // ignored.
            using var registration = cancellationToken.Register(() =>
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                }

                completionSource.TrySetCanceled(cancellationToken);
            });

            var exitCode = await completionSource.Task.ConfigureAwait(false);
            return (exitCode, stdOut.ToString(), stdErr.ToString());
        }

        private static string LocateProducedFile(string tempDirectory, string inputPath, string targetFormat)
        {
            // Expected name is the input's base name plus the target format: "a.ttf" to woff2
            // looks for "a.woff2". Otherwise the first top-level file with that extension is
            // taken, or an empty string if there is none.
            var expectedFile = Path.Combine(tempDirectory, $"{Path.GetFileNameWithoutExtension(inputPath)}.{targetFormat}");
            if (File.Exists(expectedFile))
            {
                return expectedFile;
            }

            string[] candidates;
            try
            {
                candidates = Directory.GetFiles(tempDirectory, $"*.{targetFormat}", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                candidates = Array.Empty<string>();
            }

            return candidates.Length > 0 ? candidates[0] : string.Empty;
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes embedded quotes, so a"b becomes
        /// "a\"b" and null becomes "".
        /// </summary>
        private static string Quote(string value)
        {
            var safeValue = value ?? string.Empty;
            var needsEscape = safeValue.Contains('"');
            var escaped = needsEscape ? safeValue.Replace("\"", "\\\"") : safeValue;
            return $"\"{escaped}\"";
        }

        /// <summary>
        /// Accepts leading dots and any case, so ".WOFF" is supported.
        /// </summary>
        public static bool IsSupportedFormat(string extension)
        {
            return TryGetFormatInfo(extension, out _);
        }

        public static IEnumerable<string> GetSupportedFormats() => FormatMap.Keys;

        /// <summary>
        /// Every FormatMap entry is marked as input, so this currently yields the same keys as
        /// GetSupportedFormats.
        /// </summary>
        public static IEnumerable<string> GetSupportedInputFormats() =>
            FormatMap.Where(kv => kv.Value.CanBeInput).Select(kv => kv.Key);

        private static bool IsValidInputFormat(string extension)
        {
            return TryGetFormatInfo(extension, out var info) && info.CanBeInput;
        }

        private sealed record FontFormatInfo(
            string DisplayName,
            bool CanBeInput,
            bool SupportsQualityParameter);
    }
}
