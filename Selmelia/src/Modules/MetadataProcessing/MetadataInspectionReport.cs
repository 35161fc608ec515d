/*
 * Collects the named metadata values found in one file, each tagged with a category and a
 * sensitivity flag. The report also carries the file's path, type, validity, error text and
 * thumbnail. Two computed counts summarize the entries: one counts entries outside the File and
 * Technical categories, the other counts sensitive entries.
 */
using System.Collections.Generic;

namespace Selmelia.Modules.MetadataProcessing;

public sealed class MetadataInspectionEntry
{
    public string Category { get; set; } = "Other";
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public bool IsSensitive { get; set; }
}

public sealed class MetadataInspectionReport
{
    public const string FileCategory = "File";
    public const string TechnicalCategory = "Technical";

    public string FilePath { get; set; } = string.Empty;
    public MetadataFileType FileType { get; set; }
    public bool IsValid { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public byte[]? Thumbnail { get; set; }
    public List<MetadataInspectionEntry> Entries { get; } = [];
    /// <summary>
    /// Counts only entries outside File and Technical, since those two categories hold file facts,
    /// not embedded metadata.
    /// </summary>
    public int MetadataEntryCount
    {
        get
        {
            var count = 0;
            foreach (var entry in Entries)
                if (entry.Category != FileCategory && entry.Category != TechnicalCategory)
                    count++;
            return count;
        }
    }
    public int SensitiveEntryCount
    {
        get
        {
            var count = 0;
            foreach (var entry in Entries)
                if (entry.IsSensitive)
                    count++;
            return count;
        }
    }

    public void Add(string category, string name, string value, bool? sensitive = null)
    {
        // Entries with a blank name or value are silently skipped. A value that is kept is
        // trimmed. When sensitive is null, the flag comes from the name check in
        // MetadataSensitivity.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value)) return;
        Entries.Add(new MetadataInspectionEntry
        {
            Category = category,
            Name = name,
            Value = value.Trim(),
            IsSensitive = sensitive ?? MetadataSensitivity.IsSensitiveName(name)
        });
    }
}
