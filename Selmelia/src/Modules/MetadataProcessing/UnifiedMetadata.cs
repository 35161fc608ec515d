using System;
using System.Collections.Generic;

namespace Selmelia.Modules.MetadataProcessing;

public enum MetadataFileType
{
    Unknown,
    Audio,
    Video,
    Image,
    Document
}

/// <summary>
/// Where a metadata field was read from.
/// </summary>
public enum MetadataSource
{
    Unknown,
    TagLib,
    Exif,
    Document
}

/// <summary>
/// Represents a single metadata field with support for revert
/// </summary>
public class MetadataField
{
    public string Key { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public object? Value { get; set; }
    public object? OriginalValue { get; set; }
    public Type ValueType { get; set; } = typeof(string);
    public MetadataSource Source { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsCustom { get; set; }
    public string Category { get; set; } = "Basic";
    public string? SchemaKey { get; set; } // Original schema key for custom fields

    /// <summary>
    /// Whether this field has unsaved changes
    /// </summary>
    public bool HasChanges => !Equals(Value, OriginalValue);
    
    /// <summary>
    /// Revert this field to its original value
    /// </summary>
    public void Revert() => Value = OriginalValue;
    
    /// <summary>
    /// Accept current value as the new original (after save)
    /// </summary>
    public void AcceptChanges() => OriginalValue = Value;

    /// <summary>
    /// Clone this metadata field
    /// </summary>
    public MetadataField Clone()
    {
        // This is a shallow copy: Value and OriginalValue are shared by reference.
        return new MetadataField
        {
            Key = Key,
            DisplayName = DisplayName,
            Value = Value,
            OriginalValue = OriginalValue,
            ValueType = ValueType,
            Source = Source,
            IsReadOnly = IsReadOnly,
            IsCustom = IsCustom,
            SchemaKey = SchemaKey,
            Category = Category
        };
    }
}

/// <summary>
/// Unified metadata representation for all file types
/// </summary>
public class UnifiedMetadata
{
    public string FilePath { get; set; } = string.Empty;
    public MetadataFileType FileType { get; set; }
    public List<MetadataField> Fields { get; set; } = [];
    public List<MetadataField> CustomFields { get; set; } = [];
    public byte[]? Thumbnail { get; set; }
    public string? ThumbnailMimeType { get; set; }
    public bool IsValid { get; set; } = true;
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Whether any field has unsaved changes
    /// </summary>
    public bool HasChanges
    {
        get
        {
            // CustomFields are included in the change check, but GetField and SetField search only
            // Fields.
            foreach (var f in Fields)
                if (f.HasChanges) return true;
            foreach (var f in CustomFields)
                if (f.HasChanges) return true;
            return false;
        }
    }
    
    /// <summary>
    /// Get a field by key
    /// </summary>
    public MetadataField? GetField(string key)
    {
        foreach (var f in Fields)
        {
            // Keys are matched case-insensitively, and the first match wins if keys are
            // duplicated.
            if (string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase))
                return f;
        }
        return null;
    }
    
    /// <summary>
    /// Set a field value
    /// </summary>
    public void SetField(string key, object? value)
    {
        var field = GetField(key);
        // An unknown key is silently ignored.
        if (field != null)
            field.Value = value;
    }
    
    /// <summary>
    /// Revert all fields to original values
    /// </summary>
    public void RevertAll()
    {
        foreach (var f in Fields)
            f.Revert();
        foreach (var f in CustomFields)
            f.Revert();
    }
    
    /// <summary>
    /// Accept all changes as new original values (after save)
    /// </summary>
    public void AcceptAllChanges()
    {
        foreach (var f in Fields)
            f.AcceptChanges();
        foreach (var f in CustomFields)
            f.AcceptChanges();
    }
}

/// <summary>
/// Represents a file in the metadata editor with status
/// </summary>
public class MetadataFileItem
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public MetadataFileType FileType { get; set; }
    public long OriginalSize { get; set; }
    public bool IsSelected { get; set; }
    public bool HasChanges { get; set; }
    
    public string FileSize
    {
        get
        {
            // Units are binary (1024). For example, 1536 bytes shows as "1.5 KB".
            if (OriginalSize < 1024) return $"{OriginalSize} B";
            if (OriginalSize < 1024 * 1024) return $"{OriginalSize / 1024.0:F1} KB";
            if (OriginalSize < 1024 * 1024 * 1024) return $"{OriginalSize / (1024.0 * 1024):F1} MB";
            return $"{OriginalSize / (1024.0 * 1024 * 1024):F1} GB";
        }
    }
    
    public string TypeIcon => FileType switch
    {
        MetadataFileType.Audio => "\uE8D6",      // Music note
        MetadataFileType.Video => "\uE714",      // Video camera
        MetadataFileType.Image => "\uE722",      // Image
        MetadataFileType.Document => "\uE7C3",   // Document
        _ => "\uE7C3"
    };
}

/// <summary>
/// Batch edit operation for applying to multiple files
/// </summary>
public class BatchEditOperation
{
    public string FieldKey { get; set; } = string.Empty;
    public object? NewValue { get; set; }
    public List<string> TargetFiles { get; set; } = [];
}

/// <summary>
/// Result of batch edit DTO
/// </summary>
public class BatchEditResult
{
    public string FilePath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
