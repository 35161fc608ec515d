/*
 * Lists the files, and optionally the directories, under a path for workflow use, filtered by glob
 * patterns and by file category and capped at a maximum count. Discover checks the request and
 * compiles the include and exclude globs into regexes. It then handles either a single file or a
 * walk of the directory tree using an explicit stack. AddFile and AddDirectory apply the filters,
 * build the items and set Truncated when the cap is reached, while read errors become warnings
 * instead of exceptions. ClassifyPath supplies each file's tab name and category: it tries the
 * caller's resolver first, then an extension table, and maps the tab name to a category.
 */
using System.Text.RegularExpressions;

namespace Selmelia.Shared.Workflow;

/// <summary>
/// Path must be non-blank and MaxResults above zero. A null or blank Category means no category
/// filter.
/// </summary>
public sealed class WorkflowFileDiscoveryRequest
{
    public string Path { get; set; } = string.Empty;
    public bool Recursive { get; set; }
    public IReadOnlyList<string>? IncludePatterns { get; set; }
    public IReadOnlyList<string>? ExcludePatterns { get; set; }
    public string? Category { get; set; }
    public int MaxResults { get; set; } = 500;
    public bool IncludeDirectories { get; set; }
    /// <summary>
    /// Optional; when it returns blank or throws, the extension table decides the tab.
    /// </summary>
    public Func<string, string?>? TabResolver { get; set; }
}

public sealed class WorkflowFileDiscoveryResult
{
    /// <summary>
    /// Set when one more matching entry arrives after MaxResults items were kept; that entry is
    /// dropped and the walk stops.
    /// </summary>
    public bool Truncated { get; set; }
    public List<WorkflowFileDiscoveryItem> Items { get; } = [];
    public List<string> Warnings { get; } = [];
}

public sealed class WorkflowFileDiscoveryItem
{
    public string Path { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string? FileExtension { get; init; }
    public long? SizeBytes { get; init; }
    public DateTime LastWriteTimeUtc { get; init; }
    public string? FileCategory { get; init; }
    public string? DetectedTab { get; init; }
}

public sealed class WorkflowFileClassification
{
    public string FileCategory { get; init; } = string.Empty;
    public string DetectedTab { get; init; } = string.Empty;
}

public static class WorkflowFileDiscovery
{
    /// <summary>
    /// Case-insensitive, and the same names TabToCategory produces, apart from "unknown".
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

    public static bool IsSupportedCategory(string? category)
    {
        // A blank category counts as supported because it means no filter; "unknown" is not in the
        // set, so it cannot be used as a filter.
        return string.IsNullOrWhiteSpace(category) || SupportedCategories.Contains(category.Trim());
    }

    public static WorkflowFileDiscoveryResult Discover(WorkflowFileDiscoveryRequest request)
    {
        if (request is null)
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

        // Trimmed and lower-cased, so " Video " filters the same way as "video".
        string? normalizedCategory = NormalizeCategory(request.Category);
        if (!IsSupportedCategory(normalizedCategory))
        {
            throw new ArgumentException($"Unsupported category `{request.Category}`.", nameof(request));
        }

        // A relative path resolves against the process's current directory.
        string fullPath = Path.GetFullPath(request.Path);
        IReadOnlyList<Regex> includeRegexes = CompilePatterns(request.IncludePatterns);
        IReadOnlyList<Regex> excludeRegexes = CompilePatterns(request.ExcludePatterns);
        WorkflowFileDiscoveryResult result = new();

        // A single file is matched by its name alone; its relative path is the file name, so
        // patterns see "clip.mp4" and "/clip.mp4".
        if (File.Exists(fullPath))
        {
            AddFile(
                filePath: fullPath,
                relativePath: Path.GetFileName(fullPath),
                categoryFilter: normalizedCategory,
                includePatterns: includeRegexes,
                excludePatterns: excludeRegexes,
                tabResolver: request.TabResolver,
                result: result,
                maxResults: request.MaxResults);
            return result;
        }

        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException($"Path was not found: {fullPath}");
        }

        // A stack makes the walk depth-first, with the most recently pushed subdirectory visited
        // next. Without Recursive, only the root's direct entries are listed.
        Stack<string> pending = new();
        pending.Push(fullPath);

        while (pending.Count > 0 && !result.Truncated)
        {
            string currentDirectory = pending.Pop();

            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(currentDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable directory is recorded and skipped, and the walk goes on with the
                // rest of the stack.
                result.Warnings.Add($"Skipped inaccessible path: {currentDirectory} ({ex.Message})");
                continue;
            }

            foreach (string entryPath in entries)
            {
                if (result.Truncated)
                {
                    break;
                }

                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(entryPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    result.Warnings.Add($"Skipped inaccessible path: {entryPath} ({ex.Message})");
                    continue;
                }

                // Attributes tell directories from files without opening the entry.
                bool isDirectory = (attributes & FileAttributes.Directory) == FileAttributes.Directory;
                // Relative to the walk's root. For example, root C:\in and entry C:\in\a\b.mp4
                // give a\b.mp4, which becomes a/b.mp4 for matching.
                string relativePath = Path.GetRelativePath(fullPath, entryPath);

                if (isDirectory)
                {
                    if (request.IncludeDirectories)
                    {
                        AddDirectory(
                            directoryPath: entryPath,
                            relativePath: relativePath,
                            categoryFilter: normalizedCategory,
                            includePatterns: includeRegexes,
                            excludePatterns: excludeRegexes,
                            result: result,
                            maxResults: request.MaxResults);
                    }

                    // Subdirectories are pushed whether or not they passed the filters, so
                    // excluding a directory by pattern does not skip what lies below it.
                    if (request.Recursive)
                    {
                        pending.Push(entryPath);
                    }

                    continue;
                }

                AddFile(
                    filePath: entryPath,
                    relativePath: relativePath,
                    categoryFilter: normalizedCategory,
                    includePatterns: includeRegexes,
                    excludePatterns: excludeRegexes,
                    tabResolver: request.TabResolver,
                    result: result,
                    maxResults: request.MaxResults);
            }
        }

        return result;
    }

    public static WorkflowFileClassification ClassifyPath(string path, Func<string, string?>? tabResolver = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // A blank path is classified as unknown without calling the resolver.
            return new WorkflowFileClassification { FileCategory = "unknown", DetectedTab = "Unknown" };
        }

        string? detectedTab = null;
        if (tabResolver is not null)
        {
            try
            {
                // Any exception from the resolver is swallowed and the extension table is used in
                // its place.
                detectedTab = tabResolver(path);
            }
            catch
            {
                detectedTab = null;
            }
        }

        if (string.IsNullOrWhiteSpace(detectedTab))
        {
            // For example, "clip.MKV" gives ".MKV", which is lower-cased to ".mkv", then
            // VideoConversion, then video.
            detectedTab = GuessTabFromExtension(Path.GetExtension(path));
        }

        // A tab name from the resolver that is not in the mapping gives category "unknown", while
        // DetectedTab keeps the resolver's name.
        string? category = TabToCategory(detectedTab);
        return new WorkflowFileClassification
        {
            FileCategory = string.IsNullOrWhiteSpace(category) ? "unknown" : category,
            DetectedTab = string.IsNullOrWhiteSpace(detectedTab) ? "Unknown" : detectedTab
        };
    }

    private static void AddFile(
        string filePath,
        string relativePath,
        string? categoryFilter,
        IReadOnlyList<Regex> includePatterns,
        IReadOnlyList<Regex> excludePatterns,
        Func<string, string?>? tabResolver,
        WorkflowFileDiscoveryResult result,
        int maxResults)
    {
        string fileName = Path.GetFileName(filePath);
        // Name and path filters run first because they need no file system access.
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

        // The cap is checked only after an entry has passed every filter. With MaxResults 2, the
        // third matching file sets Truncated and is not added.
        if (result.Items.Count >= maxResults)
        {
            result.Truncated = true;
            return;
        }

        result.Items.Add(new WorkflowFileDiscoveryItem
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

    private static void AddDirectory(
        string directoryPath,
        string relativePath,
        string? categoryFilter,
        IReadOnlyList<Regex> includePatterns,
        IReadOnlyList<Regex> excludePatterns,
        WorkflowFileDiscoveryResult result,
        int maxResults)
    {
        // Directories have no category, so any category filter leaves them all out.
        if (!string.IsNullOrWhiteSpace(categoryFilter))
        {
            return;
        }

        string directoryName = Path.GetFileName(directoryPath);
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

        result.Items.Add(new WorkflowFileDiscoveryItem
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

    private static bool MatchesCategory(string? categoryFilter, string fileCategory)
    {
        // categoryFilter is already lower-case; the comparison ignores case for the classifier's
        // side.
        return string.IsNullOrWhiteSpace(categoryFilter)
            || string.Equals(categoryFilter, fileCategory, StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesFilters(
        string fileName,
        string relativePath,
        IReadOnlyList<Regex> includePatterns,
        IReadOnlyList<Regex> excludePatterns)
    {
        string normalizedName = NormalizePathForMatching(fileName);
        string normalizedRelativePath = NormalizePathForMatching(relativePath);
        string rootedRelativePath = "/" + normalizedRelativePath.TrimStart('/');

        // An empty include list admits everything. Exclusion is tested afterwards, so an entry
        // that matches both lists is excluded.
        bool includeMatch = includePatterns.Count == 0
            || includePatterns.Any(pattern =>
                pattern.IsMatch(normalizedName) ||
                pattern.IsMatch(normalizedRelativePath) ||
                pattern.IsMatch(rootedRelativePath));

        if (!includeMatch)
        {
            return false;
        }

        bool excluded = excludePatterns.Any(pattern =>
            pattern.IsMatch(normalizedName) ||
            pattern.IsMatch(normalizedRelativePath) ||
            pattern.IsMatch(rootedRelativePath));

        return !excluded;
    }

    private static IReadOnlyList<Regex> CompilePatterns(IReadOnlyList<string>? patterns)
    {
        if (patterns is null || patterns.Count == 0)
        {
            return [];
        }

        // Blank patterns are dropped; if every pattern is blank, the list is empty and nothing is
        // filtered on that side.
        return patterns
            .Where(pattern => !string.IsNullOrWhiteSpace(pattern))
            .Select(GlobToRegex)
            .ToArray();
    }

    private static Regex GlobToRegex(string pattern)
    {
        string normalized = NormalizePathForMatching(pattern);
        System.Text.StringBuilder regexBuilder = new("^");
        for (int i = 0; i < normalized.Length; i++)
        {
            char current = normalized[i];
            if (current == '*')
            {
                if (i + 1 < normalized.Length && normalized[i + 1] == '*')
                {
                    regexBuilder.Append(".*");
                    // Skips the second star of the pair that was just handled.
                    i++;
                }
                else
                {
                    regexBuilder.Append("[^/]*");
                }

                continue;
            }

            if (current == '?')
            {
                regexBuilder.Append("[^/]");
                continue;
            }

            regexBuilder.Append(Regex.Escape(current.ToString()));
        }

        regexBuilder.Append("$");
        return new Regex(regexBuilder.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static string NormalizePathForMatching(string path)
    {
        // Backslashes become forward slashes, so Windows relative paths match patterns written
        // with "/". A null value is treated as empty.
        return (path ?? string.Empty).Replace('\\', '/').Trim();
    }

    private static string? NormalizeCategory(string? category)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            return null;
        }

        return category.Trim().ToLowerInvariant();
    }

    private static string? GuessTabFromExtension(string? ext)
    {
        if (string.IsNullOrWhiteSpace(ext))
        {
            return null;
        }

        // Accepts the extension with or without its dot and matches it in lower case.
        string normalized = ext.StartsWith(".") ? ext.ToLowerInvariant() : "." + ext.ToLowerInvariant();
        return normalized switch
        {
            ".mp4" or ".avi" or ".webm" or ".mkv" or ".mov" or ".wmv" or ".flv" or ".mpg" or ".mpeg" or ".mxf" or ".ogv" or ".3gp" or ".m4v" or ".ts" or ".asf" or ".vob" or ".divx" or ".apng" or ".gif" or ".rmvb" or ".f4v" or ".mts" or ".m2ts" or ".rm" or ".ogm" or ".dv" or ".3g2" or ".y4m"
                => "VideoConversion",
            ".mp3" or ".wav" or ".aac" or ".flac" or ".ogg" or ".wma" or ".m4a" or ".opus" or ".aiff" or ".aif" or ".ape" or ".wv" or ".amr" or ".ac3" or ".mka" or ".dts" or ".tta" or ".mpc" or ".ra" or ".au" or ".mid" or ".midi" or ".dff" or ".dsf"
                => "AudioConversion",
            ".jpg" or ".jpeg" or ".png" or ".bmp" or ".tiff" or ".tif" or ".webp" or ".svg" or ".avif" or ".heic" or ".heif" or ".ico" or ".cur" or ".hdr" or ".exr" or ".tga" or ".psd" or ".eps" or ".jxl" or ".cr2" or ".nef" or ".arw" or ".dng" or ".orf" or ".rw2" or ".jp2" or ".j2k"
                => "ImageConversion",
            ".pdf" or ".docx" or ".doc" or ".xlsx" or ".xls" or ".pptx" or ".ppt" or ".odt" or ".ods" or ".odp" or ".rtf" or ".txt" or ".html" or ".htm" or ".md" or ".csv" or ".json" or ".xml" or ".yaml" or ".yml" or ".toml" or ".ini" or ".cfg" or ".log" or ".tex" or ".latex" or ".vcf" or ".ics" or ".kml" or ".geojson" or ".dxf" or ".dotx" or ".xltx" or ".potx" or ".djvu" or ".djv"
                => "DocumentConversion",
            ".epub" or ".mobi" or ".azw" or ".azw3" or ".fb2" or ".lit" or ".lrf" or ".pdb" or ".cbr" or ".cbz"
                => "eBookConversion",
            ".zip" or ".rar" or ".7z" or ".tar" or ".gz" or ".bz2" or ".xz" or ".zst" or ".lz4" or ".br" or ".iso" or ".cab" or ".wim"
                => "ArchiveConversion",
            ".ttf" or ".otf" or ".woff" or ".woff2"
                => "FontConversion",
            ".obj" or ".fbx" or ".stl" or ".ply" or ".glb" or ".gltf" or ".dae" or ".3ds" or ".3mf" or ".x3d" or ".usd" or ".usdz"
                => "ModelConversion",
            ".srt" or ".vtt" or ".ass" or ".ssa" or ".sub" or ".ttml" or ".dfxp"
                => "SubtitleConversion",
            _ => null
        };
    }

    private static string? TabToCategory(string? tabName)
    {
        // Tab names must match exactly, including case; any other name, and null, map to
        // "unknown".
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
