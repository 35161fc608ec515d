using System.Collections.Generic;

namespace Selmelia.Modules.MetadataProcessing
{
    /// <summary>
    /// Field definitions for each media type (which metadata fields are relevant for each type)
    /// </summary>
    public static class MetadataFieldDefinitions
    {
        /// <summary>
        /// Check if a field is read-only (technical properties that cannot be edited)
        /// </summary>
        public static bool IsReadOnlyField(string fieldKey)
        {
            // Matching ignores case because ReadOnlyFields is built with OrdinalIgnoreCase, so
            // "width" and "WIDTH" both count as read-only. A null key throws ArgumentNullException
            // from HashSet.Contains instead of returning false. Any name not in the set, even one
            // that is unknown, is reported as editable. Because ReadOnlyFields is a static
            // readonly field declared later in the class, the static initializer has already run
            // before this method can be called. Its order in the file matters only between static
            // field initializers, not for methods like this one. Keys in WindowsPropertyMap, by
            // contrast, use the default case-sensitive comparer. DateTaken, CameraMake and
            // CameraModel appear both there and here as read-only.
            return ReadOnlyFields.Contains(fieldKey);
        }

        // Common fields available for all media types
        public static readonly string[] CommonFields = new[]
        {
            "Title", "Comment", "Rating"
        };

        // Audio-specific fields
        public static readonly string[] AudioFields = new[]
        {
            "Title", "Artist", "Album", "AlbumArtist", "Year", "Genre",
            "TrackNumber", "DiscNumber", "DiscCount", "Composer", "Conductor",
            "BPM", "Comment", "Lyrics", "Copyright", "Publisher", "Rating"
        };

        // Video-specific fields
        public static readonly string[] VideoFields = new[]
        {
            "Title", "Artist", "Album", "Year", "Genre", "Comment",
            "Description", "Copyright", "Rating", "Tags"
        };

        // Image-specific fields
        public static readonly string[] ImageFields = new[]
        {
            "Title", "Author", "Comment", "Tags", "Copyright", "Rating"
        };

        // Document-specific fields
        public static readonly string[] DocumentFields = System.Array.Empty<string>();

        // Read-only technical fields (extracted from files, cannot be edited)
        public static readonly HashSet<string> ReadOnlyFields = new(System.StringComparer.OrdinalIgnoreCase)
        {
            "DateTaken", "CameraMake", "CameraModel", "FocalLength", "Aperture", "ExposureTime", "ISO", "Flash",
            "GPSLatitude", "GPSLongitude",
            "Width", "Height", "Duration", "Bitrate", "Resolution", "VideoCodec", "AudioCodec", "FrameRate",
            "CreationTime", "Creator", "Producer", "CreationDate", "ModificationDate",
            "PageCount", "WordCount", "CharacterCount"
        };

        // Windows Shell property mappings
        // Maps user-friendly names to Windows property keys
        public static readonly Dictionary<string, string> WindowsPropertyMap = new Dictionary<string, string>
        {
            // Common
            ["Title"] = "System.Title",
            ["Author"] = "System.Author",
            ["Artist"] = "System.Music.Artist",
            ["Album"] = "System.Music.AlbumTitle",
            ["Year"] = "System.Media.Year",
            ["Genre"] = "System.Music.Genre",
            ["TrackNumber"] = "System.Music.TrackNumber",
            ["Comment"] = "System.Comment",
            ["Subject"] = "System.Subject",
            ["Keywords"] = "System.Keywords",
            ["Rating"] = "System.Rating",
            ["Copyright"] = "System.Copyright",

            // Photo-specific
            ["DateTaken"] = "System.Photo.DateTaken",
            ["CameraMake"] = "System.Photo.CameraManufacturer",
            ["CameraModel"] = "System.Photo.CameraModel",
        };
    }
}
