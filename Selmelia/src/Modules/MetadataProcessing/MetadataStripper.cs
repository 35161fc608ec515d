/*
 * Holds the options and the result for stripping metadata from a file. Normalize makes the copy
 * suffix usable in a file name.
 */
using System;
using System.IO;

namespace Selmelia.Modules.MetadataProcessing;

public sealed class MetadataStripOptions
{
    public bool CreateCopy { get; set; } = true;
    public string CopySuffix { get; set; } = "_clean";
    public bool KeepOrientation { get; set; } = true;
    public bool KeepColorProfile { get; set; } = true;
    public bool KeepAlbumArt { get; set; }

    public MetadataStripOptions Clone() => new()
    {
        CreateCopy = CreateCopy,
        CopySuffix = CopySuffix,
        KeepOrientation = KeepOrientation,
        KeepColorProfile = KeepColorProfile,
        KeepAlbumArt = KeepAlbumArt
    };

    /// <summary>
    /// A blank suffix falls back to "_clean", and invalid file-name characters are removed. A
    /// suffix made only of such characters, like "/", ends up empty and also becomes "_clean".
    /// </summary>
    public void Normalize()
    {
        var suffix = (CopySuffix ?? string.Empty).Trim();
        if (suffix.Length == 0)
            suffix = "_clean";
        foreach (var ch in Path.GetInvalidFileNameChars())
            suffix = suffix.Replace(ch.ToString(), string.Empty);
        CopySuffix = suffix.Length == 0 ? "_clean" : suffix;
    }
}

public sealed class MetadataStripResult
{
    public bool Success { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
}
