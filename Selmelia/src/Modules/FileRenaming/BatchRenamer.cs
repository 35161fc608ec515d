using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Selmelia.Modules.FileRenaming;

/// <summary>
/// Rename settings shared by the batch renamer tab, its options popup and `tools rename`.
/// Defaults: pattern "{name}", numbering start 1, step 1, padding 2, no case change.
/// </summary>
public sealed class BatchRenameOptions
{
    public string Pattern { get; set; } = "{name}";
    public string FindText { get; set; } = string.Empty;
    public string ReplaceText { get; set; } = string.Empty;
    public bool UseRegex { get; set; }
    public bool CaseSensitiveFind { get; set; }
    public int NumberStart { get; set; } = 1;
    public int NumberStep { get; set; } = 1;
    public int NumberPadding { get; set; } = 2;
    /// <summary>None, lower, UPPER or Title.</summary>
    public string CaseTransform { get; set; } = "None";
    public bool LowercaseExtension { get; set; }

    public BatchRenameOptions Clone() => new()
    {
        Pattern = Pattern,
        FindText = FindText,
        ReplaceText = ReplaceText,
        UseRegex = UseRegex,
        CaseSensitiveFind = CaseSensitiveFind,
        NumberStart = NumberStart,
        NumberStep = NumberStep,
        NumberPadding = NumberPadding,
        CaseTransform = CaseTransform,
        LowercaseExtension = LowercaseExtension
    };

    /// <summary>
    /// A blank pattern becomes "{name}", a zero step becomes 1, padding is kept within 0..10 and
    /// the case transform is matched case-insensitively onto its canonical spelling ("None" when
    /// unknown).
    /// </summary>
    public void Normalize()
    {
        Pattern = string.IsNullOrWhiteSpace(Pattern) ? "{name}" : Pattern;
        FindText ??= string.Empty;
        ReplaceText ??= string.Empty;
        if (NumberStep == 0)
            NumberStep = 1;
        NumberPadding = Math.Clamp(NumberPadding, 0, 10);
        CaseTransform = (CaseTransform ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "lower" or "lowercase" => "lower",
            "upper" or "uppercase" => "UPPER",
            "title" or "titlecase" => "Title",
            _ => "None"
        };
    }
}

public sealed class BatchRenamePreviewItem
{
    public string OriginalPath { get; set; } = string.Empty;
    public string OriginalName { get; set; } = string.Empty;
    public string NewName { get; set; } = string.Empty;
    public bool IsUnchanged { get; set; }
    public bool HasConflict { get; set; }
    public string? ConflictReason { get; set; }
}

public sealed class BatchRenameResult
{
    public int RenamedCount { get; set; }
    public List<string> Errors { get; } = new();
    /// <summary>New full path to original full path, for undo.</summary>
    public Dictionary<string, string> UndoMap { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public static class BatchRenamer
{
    private static readonly Regex TokenRegex = new(@"\{(name|num|date|time|ext|parent)(?::([^}]*))?\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Builds the new names in the order given; {num} counts over that order. Items whose new
    /// name is empty, invalid, taken by another item or by an existing file are conflicts.
    /// </summary>
    public static List<BatchRenamePreviewItem> BuildPreview(IEnumerable<string> files, BatchRenameOptions options)
    {
        options ??= new BatchRenameOptions();
        var preview = new List<BatchRenamePreviewItem>();
        Regex? findRegex = null;
        string? regexError = null;
        if (options.UseRegex && !string.IsNullOrEmpty(options.FindText))
        {
            try
            {
                findRegex = new Regex(options.FindText, options.CaseSensitiveFind ? RegexOptions.None : RegexOptions.IgnoreCase);
            }
            catch (ArgumentException ex)
            {
                regexError = ex.Message;
            }
        }

        var index = 0;
        foreach (var path in files)
        {
            var number = options.NumberStart + index * options.NumberStep;
            index++;
            var originalName = Path.GetFileName(path);
            var item = new BatchRenamePreviewItem { OriginalPath = path, OriginalName = originalName };
            if (regexError != null)
            {
                item.NewName = originalName;
                item.HasConflict = true;
                item.ConflictReason = regexError;
            }
            else
            {
                item.NewName = BuildName(path, number, options, findRegex);
            }

            item.IsUnchanged = string.Equals(item.NewName, originalName, StringComparison.Ordinal);
            preview.Add(item);
        }

        MarkConflicts(preview);
        return preview;
    }

    private static string BuildName(string path, int number, BatchRenameOptions options, Regex? findRegex)
    {
        var extension = Path.GetExtension(path);
        var baseName = Path.GetFileNameWithoutExtension(path);
        var modified = File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.Now;
        var parent = Path.GetFileName(Path.GetDirectoryName(path) ?? string.Empty);

        var name = TokenRegex.Replace(options.Pattern, match =>
        {
            var format = match.Groups[2].Success ? match.Groups[2].Value : null;
            return match.Groups[1].Value.ToLowerInvariant() switch
            {
                "name" => baseName,
                "num" => number.ToString(CultureInfo.InvariantCulture).PadLeft(options.NumberPadding, '0'),
                "date" => modified.ToString(string.IsNullOrEmpty(format) ? "yyyy-MM-dd" : format, CultureInfo.InvariantCulture),
                "time" => modified.ToString(string.IsNullOrEmpty(format) ? "HH-mm-ss" : format, CultureInfo.InvariantCulture),
                "ext" => extension.TrimStart('.'),
                "parent" => parent,
                _ => match.Value
            };
        });

        if (!string.IsNullOrEmpty(options.FindText))
        {
            name = findRegex != null
                ? findRegex.Replace(name, options.ReplaceText ?? string.Empty)
                : name.Replace(options.FindText, options.ReplaceText ?? string.Empty,
                    options.CaseSensitiveFind ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        name = options.CaseTransform switch
        {
            "lower" => name.ToLowerInvariant(),
            "UPPER" => name.ToUpperInvariant(),
            "Title" => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant()),
            _ => name
        };

        if (options.LowercaseExtension)
            extension = extension.ToLowerInvariant();

        return name.Trim() + extension;
    }

    private static void MarkConflicts(List<BatchRenamePreviewItem> preview)
    {
        var sources = new HashSet<string>(preview.Select(p => Path.GetFullPath(p.OriginalPath)), StringComparer.OrdinalIgnoreCase);
        var targets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in preview.Where(p => !p.HasConflict))
        {
            var target = TargetPath(item);
            targets[target] = targets.TryGetValue(target, out var count) ? count + 1 : 1;
        }

        foreach (var item in preview.Where(p => !p.HasConflict))
        {
            var stem = Path.GetFileNameWithoutExtension(item.NewName);
            string? reason = null;
            if (string.IsNullOrWhiteSpace(stem))
                reason = "The new name is empty.";
            else if (item.NewName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || item.NewName.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                reason = "The new name contains characters that are not allowed in file names.";
            else if (targets[TargetPath(item)] > 1)
                reason = "Another file in the list gets the same name.";
            else if (!item.IsUnchanged)
            {
                // A case-only change of the same file is not a clash; a file that will itself be
                // renamed away still blocks, since renames run one after another.
                var target = TargetPath(item);
                var samePath = string.Equals(target, Path.GetFullPath(item.OriginalPath), StringComparison.OrdinalIgnoreCase);
                if (!samePath && (File.Exists(target) || Directory.Exists(target)))
                    reason = sources.Contains(target)
                        ? "The new name belongs to another file in the list."
                        : "A file with the new name already exists.";
            }

            if (reason != null)
            {
                item.HasConflict = true;
                item.ConflictReason = reason;
            }
        }
    }

    private static string TargetPath(BatchRenamePreviewItem item)
    {
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(item.OriginalPath) ?? string.Empty, item.NewName));
    }

    /// <summary>
    /// Renames every item that changes and has no conflict; unchanged and conflicting items are
    /// skipped. A failed rename is recorded in Errors and the rest go on.
    /// </summary>
    public static Task<BatchRenameResult> ApplyAsync(IEnumerable<BatchRenamePreviewItem> preview)
    {
        var items = preview?.ToList() ?? new List<BatchRenamePreviewItem>();
        return Task.Run(() =>
        {
            var result = new BatchRenameResult();
            foreach (var item in items.Where(p => !p.IsUnchanged && !p.HasConflict))
            {
                var newPath = Path.Combine(Path.GetDirectoryName(item.OriginalPath) ?? string.Empty, item.NewName);
                try
                {
                    File.Move(item.OriginalPath, newPath);
                    result.UndoMap[newPath] = item.OriginalPath;
                    result.RenamedCount++;
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"{item.OriginalName}: {ex.Message}");
                }
            }

            return result;
        });
    }

    /// <summary>
    /// Moves each renamed file back to its original path; entries whose file is gone or whose
    /// original name is taken again are skipped. Returns how many were restored.
    /// </summary>
    public static Task<int> UndoAsync(IReadOnlyDictionary<string, string> undoMap)
    {
        var entries = undoMap?.ToList() ?? new List<KeyValuePair<string, string>>();
        return Task.Run(() =>
        {
            var restored = 0;
            foreach (var (newPath, originalPath) in entries)
            {
                try
                {
                    if (File.Exists(newPath) && !File.Exists(originalPath))
                    {
                        File.Move(newPath, originalPath);
                        restored++;
                    }
                }
                catch
                {
                    // A file that cannot be moved back keeps its new name.
                }
            }

            return restored;
        });
    }
}
