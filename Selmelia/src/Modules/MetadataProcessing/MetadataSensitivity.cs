/*
 * Flags metadata field names that look sensitive by matching them against a fixed list of name
 * fragments.
 */
using System;

namespace Selmelia.Modules.MetadataProcessing;

public static class MetadataSensitivity
{
    private static readonly string[] SensitiveFragments =
    [
        "gps", "location", "serial", "owner", "software", "encoder", "creationtime",
        "datetaken", "datetime", "usercomment", "makernote", "host", "creatortool",
        "bodyserial", "lensserial"
    ];

    public static bool IsSensitiveName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Spaces are removed and the name is lowercased first, so "GPS Latitude" becomes
        // "gpslatitude" and matches "gps".
        var normalized = name.Replace(" ", string.Empty).ToLowerInvariant();
        foreach (var fragment in SensitiveFragments)
            if (normalized.Contains(fragment)) return true;
        return false;
    }
}
