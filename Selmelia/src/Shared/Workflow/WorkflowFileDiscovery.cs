/*
 * Lists the files, and optionally the directories, under a path and classifies each file into a
 * conversion tab and a category. Discover validates the request, compiles the include and exclude
 * globs into anchored regexes, then walks directories depth-first with an explicit stack. Each
 * entry passes through the name and path filters, then classification (a caller-supplied tab
 * resolver or an extension table), then the category filter, before being added as an item.
 * Inaccessible paths become warnings instead of exceptions, and the walk stops once MaxResults
 * items exist and one more matching entry turns up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Selmelia.Shared.Workflow
{
    /// <summary>
    /// Input to Discover; only Path is required, and the pattern lists, Category and TabResolver
    /// may be left null.
    /// </summary>
    public sealed class WorkflowFileDiscoveryRequest
    {
        public string Path { get; set; } = string.Empty;

        public bool Recursive { get; set; }

        public IReadOnlyList<string> IncludePatterns { get; set; }

        public IReadOnlyList<string> ExcludePatterns { get; set; }

        /// <summary>
        /// Category filter, compared after trimming and lowercasing; null or blank means no filter,
        /// and any value outside SupportedCategories makes Discover throw.
        /// </summary>
        public string Category { get; set; }

        public bool IncludeDirectories { get; set; }

        /// <summary>
        /// Maps a full file path to a tab name; its exceptions are swallowed, and a null or blank
        /// answer falls back to the extension table.
        /// </summary>
        public Func<string, string> TabResolver { get; set; }

        /// <summary>
        /// Must be positive; Discover throws otherwise.
        /// </summary>
        public int MaxResults { get; set; } = 500;
    }

    /// <summary>
    /// Output of Discover; Warnings holds one message per path that could not be read.
    /// </summary>
    public sealed class WorkflowFileDiscoveryResult
    {
        public List<WorkflowFileDiscoveryItem> Items { get; } = new();

        public List<string> Warnings { get; } = new();

        /// <summary>
        /// Set only when a further matching entry was found after Items already held MaxResults
        /// entries, so exactly MaxResults matches leave it false.
        /// </summary>
        public bool Truncated { get; set; }
    }

    /// <summary>
    /// One discovered file or directory; for directories the extension, size, category and tab stay
    /// null.
    /// </summary>
    public sealed class WorkflowFileDiscoveryItem
    {
        public string Path { get; init; } = string.Empty;

        public string RelativePath { get; init; } = string.Empty;

        public string Name { get; init; } = string.Empty;

        public string Type { get; init; } = string.Empty;

        public string FileExtension { get; init; }

        public long? SizeBytes { get; init; }

        public DateTime LastWriteTimeUtc { get; init; }

        public string FileCategory { get; init; }

        public string DetectedTab { get; init; }
    }

    /// <summary>
    /// ClassifyPath always fills both values, using "unknown" and "Unknown" when nothing matches.
    /// </summary>
    public sealed class WorkflowFileClassification
    {
        public string FileCategory { get; init; } = string.Empty;

        public string DetectedTab { get; init; } = string.Empty;
    }

    public static class WorkflowFileDiscovery
    {
        /// <summary>
        /// Holds the same names TabToCategory produces, except "unknown", so a filter can never
        /// select unclassified files.
        /// </summary>
        private static readonly HashSet<string> SupportedCategories = new(StringComparer.OrdinalIgnoreCase)
        {
            "video",
            "audio",
            "image",
            "document",
            "ebook",
            "archive",
            "font",
            "model",
            "subtitle"
        };

        /// <summary>
        /// A null or blank category counts as supported because it means no filtering.
        /// </summary>
        public static bool IsSupportedCategory(string category)
        {
            return string.IsNullOrWhiteSpace(category) || SupportedCategories.Contains(category.Trim());
        }

        /// <summary>
        /// Throws for a null request, a blank path, a non-positive MaxResults, an unsupported
        /// category or a path that is neither file nor directory.
        /// </summary>
        public static WorkflowFileDiscoveryResult Discover(WorkflowFileDiscoveryRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.Path))
            {
                throw new ArgumentException("A discovery path is required.", nameof(request));
            }

            if (request.MaxResults <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(request.MaxResults), "MaxResults must be greater than zero.");
            }

            // Normalizing first means " Video " and "video" behave the same through both the
            // support check and MatchesCategory.
            string normalizedCategory = NormalizeCategory(request.Category);
            if (!IsSupportedCategory(normalizedCategory))
            {
                throw new ArgumentException($"Unsupported category `{request.Category}`.", nameof(request));
            }

            // The full path is the base for every relative path, so entries outside it never
            // appear.
            string rootPath = System.IO.Path.GetFullPath(request.Path);
            IReadOnlyList<Regex> includePatterns = CompilePatterns(request.IncludePatterns);
            IReadOnlyList<Regex> excludePatterns = CompilePatterns(request.ExcludePatterns);
            WorkflowFileDiscoveryResult result = new();

            // A file path is checked on its own, with its file name as the relative path, and
            // directory options are ignored.
            if (File.Exists(rootPath))
            {
                AddFile(
                    rootPath,
                    System.IO.Path.GetFileName(rootPath),
                    normalizedCategory,
                    includePatterns,
                    excludePatterns,
                    request.TabResolver,
                    result,
                    request.MaxResults);
                return result;
            }

            if (!Directory.Exists(rootPath))
            {
                throw new DirectoryNotFoundException($"Path was not found: {rootPath}");
            }

            // An explicit stack avoids deep recursion; subdirectories pushed during one listing
            // are visited last-pushed first, so output order is depth-first but not in enumeration
            // order.
            Stack<string> directories = new();
            directories.Push(rootPath);

            // Checking Truncated here and inside the entry loop stops all further listing as soon
            // as the limit is hit.
            while (directories.Count > 0 && !result.Truncated)
            {
                string currentDirectory = directories.Pop();
                IEnumerable<string> entries;
                // Only the call that opens the listing is guarded; an unreadable directory is
                // reported and the walk continues with the next one.
                try
                {
                    entries = Directory.EnumerateFileSystemEntries(currentDirectory);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    result.Warnings.Add($"Skipped inaccessible path: {currentDirectory} ({ex.Message})");
                    continue;
                }

                foreach (string entry in entries)
                {
                    if (result.Truncated)
                    {
                        break;
                    }

                    FileAttributes attributes;
                    try
                    {
                        attributes = File.GetAttributes(entry);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        result.Warnings.Add($"Skipped inaccessible path: {entry} ({ex.Message})");
                        continue;
                    }

                    // Attributes decide file versus directory so one listing pass covers both.
                    bool isDirectory = (attributes & FileAttributes.Directory) == FileAttributes.Directory;
                    string relativePath = System.IO.Path.GetRelativePath(rootPath, entry);

                    // Directory filters only affect whether the directory is listed; with
                    // Recursive set it is searched even when an exclude pattern matches its name.
                    if (isDirectory)
                    {
                        if (request.IncludeDirectories)
                        {
                            AddDirectory(
                                entry,
                                relativePath,
                                normalizedCategory,
                                includePatterns,
                                excludePatterns,
                                result,
                                request.MaxResults);
                        }

                        if (request.Recursive)
                        {
                            directories.Push(entry);
                        }

                        continue;
                    }

                    AddFile(
                        entry,
                        relativePath,
                        normalizedCategory,
                        includePatterns,
                        excludePatterns,
                        request.TabResolver,
                        result,
                        request.MaxResults);
                }
            }

            return result;
        }

        /// <summary>
        /// Resolution order is the tab resolver, then the file extension; the category is derived
        /// from whichever tab wins.
        /// </summary>
        public static WorkflowFileClassification ClassifyPath(string path, Func<string, string> tabResolver = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return new WorkflowFileClassification
                {
                    FileCategory = "unknown",
                    DetectedTab = "Unknown"
                };
            }

            string detectedTab = null;
            if (tabResolver != null)
            {
                // A throwing resolver is treated like one that returned nothing, so classification
                // never fails because of it.
                try
                {
                    detectedTab = tabResolver(path);
                }
                catch
                {
                    detectedTab = null;
                }
            }

            // Example: "clip.MKV" with no resolver gives extension ".MKV", tab "VideoConversion",
            // category "video".
            if (string.IsNullOrWhiteSpace(detectedTab))
            {
                detectedTab = GuessTabFromExtension(System.IO.Path.GetExtension(path));
            }

            // A tab name TabToCategory does not know, including one from the resolver, gives
            // category "unknown" while the tab name itself is kept.
            string fileCategory = TabToCategory(detectedTab);
            return new WorkflowFileClassification
            {
                FileCategory = string.IsNullOrWhiteSpace(fileCategory) ? "unknown" : fileCategory,
                DetectedTab = string.IsNullOrWhiteSpace(detectedTab) ? "Unknown" : detectedTab
            };
        }

        /// <summary>
        /// Checks run from cheapest to costliest: name and path filters, then classification, then
        /// file info, then the result limit.
        /// </summary>
        private static void AddFile(
            string filePath,
            string relativePath,
            string categoryFilter,
            IReadOnlyList<Regex> includePatterns,
            IReadOnlyList<Regex> excludePatterns,
            Func<string, string> tabResolver,
            WorkflowFileDiscoveryResult result,
            int maxResults)
        {
            string fileName = System.IO.Path.GetFileName(filePath);
            // The filter sees the relative path as well as the name, so patterns can target
            // subfolders.
            if (!MatchesFilters(fileName, relativePath, includePatterns, excludePatterns))
            {
                return;
            }

            WorkflowFileClassification classification = ClassifyPath(filePath, tabResolver);
            if (!MatchesCategory(categoryFilter, classification.FileCategory))
            {
                return;
            }

            FileInfo fileInfo;
            try
            {
                fileInfo = new FileInfo(filePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Warnings.Add($"Skipped inaccessible path: {filePath} ({ex.Message})");
                return;
            }

            // The limit is tested only after an entry has passed every filter, so non-matching
            // entries never set Truncated. Example: MaxResults 2 with three matching files adds
            // two and flags the third.
            if (result.Items.Count >= maxResults)
            {
                result.Truncated = true;
                return;
            }

            result.Items.Add(
                new WorkflowFileDiscoveryItem
                {
                    Path = fileInfo.FullName,
                    RelativePath = relativePath,
                    Name = fileInfo.Name,
                    Type = "file",
                    FileExtension = fileInfo.Extension,
                    SizeBytes = fileInfo.Length,
                    LastWriteTimeUtc = fileInfo.LastWriteTimeUtc,
                    FileCategory = classification.FileCategory,
                    DetectedTab = classification.DetectedTab
                });
        }

        /// <summary>
        /// Mirrors AddFile for directories, without classification and without size or extension.
        /// </summary>
        private static void AddDirectory(
            string directoryPath,
            string relativePath,
            string categoryFilter,
            IReadOnlyList<Regex> includePatterns,
            IReadOnlyList<Regex> excludePatterns,
            WorkflowFileDiscoveryResult result,
            int maxResults)
        {
            // Directories have no category, so any category filter leaves them out of the results.
            if (!string.IsNullOrWhiteSpace(categoryFilter))
            {
                return;
            }

            string directoryName = System.IO.Path.GetFileName(directoryPath);
            if (!MatchesFilters(directoryName, relativePath, includePatterns, excludePatterns))
            {
                return;
            }

            DirectoryInfo directoryInfo;
            try
            {
                directoryInfo = new DirectoryInfo(directoryPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Warnings.Add($"Skipped inaccessible path: {directoryPath} ({ex.Message})");
                return;
            }

            if (result.Items.Count >= maxResults)
            {
                result.Truncated = true;
                return;
            }

            result.Items.Add(
                new WorkflowFileDiscoveryItem
                {
                    Path = directoryInfo.FullName,
                    RelativePath = relativePath,
                    Name = directoryInfo.Name,
                    Type = "directory",
                    FileExtension = null,
                    SizeBytes = null,
                    LastWriteTimeUtc = directoryInfo.LastWriteTimeUtc,
                    FileCategory = null,
                    DetectedTab = null
                });
        }

        /// <summary>
        /// Both sides are already lowercase in practice; the case-insensitive compare keeps this
        /// true for other callers.
        /// </summary>
        private static bool MatchesCategory(string categoryFilter, string fileCategory)
        {
            return string.IsNullOrWhiteSpace(categoryFilter) ||
                   string.Equals(categoryFilter, fileCategory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An entry passes if any include pattern matches (or there are none) and no exclude
        /// pattern matches; exclusion wins when both match.
        /// </summary>
        private static bool MatchesFilters(
            string fileName,
            string relativePath,
            IReadOnlyList<Regex> includePatterns,
            IReadOnlyList<Regex> excludePatterns)
        {
            string normalizedName = NormalizePathForMatching(fileName);
            string normalizedRelativePath = NormalizePathForMatching(relativePath);
            string rootedRelativePath = "/" + normalizedRelativePath.TrimStart('/');

            // Each pattern is tried against the bare name, the relative path and the
            // slash-prefixed relative path. Example: "sub\a.mp4" is tested as "a.mp4", "sub/a.mp4"
            // and "/sub/a.mp4".
            bool includeMatches = includePatterns.Count == 0 ||
                                  includePatterns.Any(pattern =>
                                      pattern.IsMatch(normalizedName) ||
                                      pattern.IsMatch(normalizedRelativePath) ||
                                      pattern.IsMatch(rootedRelativePath));

            if (!includeMatches)
            {
                return false;
            }

            bool excludeMatches = excludePatterns.Any(pattern =>
                pattern.IsMatch(normalizedName) ||
                pattern.IsMatch(normalizedRelativePath) ||
                pattern.IsMatch(rootedRelativePath));

            return !excludeMatches;
        }

        /// <summary>
        /// Blank patterns are dropped, so a list holding only blanks behaves like no list at all.
        /// </summary>
        private static IReadOnlyList<Regex> CompilePatterns(IReadOnlyList<string> patterns)
        {
            if (patterns == null || patterns.Count == 0)
            {
                return Array.Empty<Regex>();
            }

            return patterns
                .Where(pattern => !string.IsNullOrWhiteSpace(pattern))
                .Select(GlobToRegex)
                .ToArray();
        }

        /// <summary>
        /// Turns a glob into an anchored, case-insensitive regex. Example: "*.JPG" becomes
        /// "^[^/]*\.JPG$", which matches "photo.jpg" but not "a/photo.jpg".
        /// </summary>
        private static Regex GlobToRegex(string pattern)
        {
            string normalized = NormalizePathForMatching(pattern);
            StringBuilder builder = new("^");

            for (int index = 0; index < normalized.Length; index++)
            {
                char current = normalized[index];
                switch (current)
                {
                    case '*':
                        // "**" is consumed as one token; "***" becomes "**" followed by a single
                        // "*".
                        bool isDoubleWildcard = index + 1 < normalized.Length && normalized[index + 1] == '*';
                        if (isDoubleWildcard)
                        {
                            builder.Append(".*");
                            index++;
                        }
                        else
                        {
                            // A single "*" stops at "/", so it stays within one path segment.
                            builder.Append("[^/]*");
                        }
                        break;
                    case '?':
                        // "?" matches exactly one character other than a slash.
                        builder.Append("[^/]");
                        break;
                    default:
                        builder.Append(Regex.Escape(current.ToString()));
                        break;
                }
            }

            // The trailing anchor means a pattern must cover the whole name or path, not a prefix.
            builder.Append("$");
            return new Regex(builder.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Backslashes become forward slashes for patterns and paths alike, so Windows separators
        /// in either still match.
        /// </summary>
        private static string NormalizePathForMatching(string path)
        {
            return (path ?? string.Empty).Replace('\\', '/').Trim();
        }

        /// <summary>
        /// Returns null for blank input, which IsSupportedCategory and MatchesCategory read as "no
        /// filter".
        /// </summary>
        private static string NormalizeCategory(string category)
        {
            return string.IsNullOrWhiteSpace(category) ? null : category.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Accepts an extension with or without its dot and in any case; returns null for anything
        /// not listed.
        /// </summary>
        private static string GuessTabFromExtension(string ext)
        {
            if (string.IsNullOrWhiteSpace(ext))
            {
                return null;
            }

            // Example: "PNG" becomes ".png" and maps to "ImageConversion".
            string e = (ext.StartsWith(".") ? ext : "." + ext).ToLowerInvariant();
            // The first matching arm wins; ".gif" and ".apng" are listed with video, so they
            // classify as video, not image.
            return e switch
            {
                // Video
                ".mp4" or ".avi" or ".webm" or ".mkv" or ".mov" or ".wmv" or ".flv" or ".mpg" or ".mpeg" or
                ".mxf" or ".ogv" or ".3gp" or ".m4v" or ".ts" or ".asf" or ".vob" or ".divx" or ".apng" or
                ".gif" or ".rmvb" or ".f4v" or ".mts" or ".m2ts" or ".rm" or ".ogm" or ".dv" or ".3g2" or ".y4m"
                    => "VideoConversion",

                // Audio
                ".mp3" or ".wav" or ".aac" or ".flac" or ".ogg" or ".wma" or ".m4a" or ".opus" or
                ".aiff" or ".aif" or ".ape" or ".wv" or ".amr" or ".ac3" or ".mka" or ".dts" or ".tta" or
                ".mpc" or ".ra" or ".au" or ".mid" or ".midi" or ".dff" or ".dsf"
                    => "AudioConversion",

                // Image
                ".jpg" or ".jpeg" or ".png" or ".bmp" or ".tiff" or ".tif" or ".webp" or ".svg" or
                ".avif" or ".heic" or ".heif" or ".ico" or ".cur" or ".hdr" or ".exr" or ".tga" or
                ".psd" or ".eps" or ".jxl" or ".cr2" or ".nef" or ".arw" or ".dng" or ".orf" or ".rw2" or
                ".jp2" or ".j2k"
                    => "ImageConversion",

                // Document / Text / Data
                ".pdf" or ".docx" or ".doc" or ".xlsx" or ".xls" or ".pptx" or ".ppt" or
                ".odt" or ".ods" or ".odp" or ".rtf" or ".txt" or ".html" or ".htm" or ".md" or
                ".csv" or ".json" or ".xml" or ".yaml" or ".yml" or ".toml" or ".ini" or ".cfg" or
                ".log" or ".tex" or ".latex" or ".vcf" or ".ics" or ".kml" or ".geojson" or ".dxf" or
                ".dotx" or ".xltx" or ".potx" or ".djvu" or ".djv"
                    => "DocumentConversion",

                // eBook
                ".epub" or ".mobi" or ".azw" or ".azw3" or ".fb2" or ".lit" or ".lrf" or ".pdb" or
                ".cbr" or ".cbz"
                    => "eBookConversion",

                // Archive & Compression
                ".zip" or ".rar" or ".7z" or ".tar" or ".gz" or ".bz2" or ".xz" or ".zst" or
                ".lz4" or ".br" or ".iso" or ".cab" or ".wim"
                    => "ArchiveConversion",

                // Font
                ".ttf" or ".otf" or ".woff" or ".woff2"
                    => "FontConversion",

                // 3D Model
                ".obj" or ".fbx" or ".stl" or ".ply" or ".glb" or ".gltf" or ".dae" or ".3ds" or
                ".3mf" or ".x3d" or ".usd" or ".usdz"
                    => "ModelConversion",

                // Subtitle
                ".srt" or ".vtt" or ".ass" or ".ssa" or ".sub" or ".ttml" or ".dfxp"
                    => "SubtitleConversion",

                // Unknown
                _ => null
            };
        }

        /// <summary>
        /// Null and unrecognized tab names both fall to the default arm and yield "unknown".
        /// </summary>
        internal static string TabToCategory(string tabName)
        {
            return tabName switch
            {
                "VideoConversion" => "video",
                "AudioConversion" => "audio",
                "ImageConversion" => "image",
                "DocumentConversion" => "document",
                "eBookConversion" => "ebook",
                "ArchiveConversion" => "archive",
                "FontConversion" => "font",
                "ModelConversion" => "model",
                "SubtitleConversion" => "subtitle",
                _ => "unknown"
            };
        }
    }
}
