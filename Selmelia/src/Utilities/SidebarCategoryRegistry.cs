/*
 * Defines the app's sidebar categories as shared static instances, each with an id, tag, title key
 * and icon. It exposes an ordered list of all of them, a configurable subset and lookup by id. A
 * separate lock-guarded single slot holds the id of the most recently changed category until
 * someone consumes it.
 */
using System.Collections.Generic;

namespace Selmelia.Utilities
{
    public static class SidebarCategories
    {
        /// <summary>
        /// Each category is a single shared instance; because its members are init-only, it cannot
        /// be changed after construction.
        /// </summary>
        public static readonly SidebarCategory Image = new()
        {
            Id = "image",
            Tag = "ImageConversion",
            TitleKey = "Image Conversion",
            IconGlyph = "\uE722",
        };

        public static readonly SidebarCategory Video = new()
        {
            Id = "video",
            Tag = "VideoConversion",
            TitleKey = "Video Conversion",
            IconGlyph = "\uE714",
        };

        public static readonly SidebarCategory Audio = new()
        {
            Id = "audio",
            Tag = "AudioConversion",
            TitleKey = "Audio Conversion",
            IconGlyph = "\uE8D6",
        };

        public static readonly SidebarCategory Document = new()
        {
            Id = "document",
            Tag = "DocumentConversion",
            TitleKey = "Document Conversion",
            IconGlyph = "\uE7C3",
        };

        public static readonly SidebarCategory Subtitle = new()
        {
            Id = "subtitle",
            Tag = "SubtitleConversion",
            TitleKey = "Subtitle Conversion",
            IconGlyph = "\uED1E",
        };

        public static readonly SidebarCategory Archive = new()
        {
            Id = "archive",
            Tag = "ArchiveConversion",
            TitleKey = "Archive Conversion",
            IconGlyph = "\uE838",
        };

        public static readonly SidebarCategory Tools = new()
        {
            Id = "tools",
            Tag = "Tools",
            TitleKey = "Tools",
            IconGlyph = "\uE90F",
        };

        public static readonly SidebarCategory EBook = new()
        {
            Id = "ebook",
            Tag = "eBookConversion",
            TitleKey = "eBook Conversion",
            IconGlyph = "\uE736",
        };

        /// <summary>
        /// This is the only category here with an empty glyph; it supplies IconPathData for its
        /// icon instead.
        /// </summary>
        public static readonly SidebarCategory Model = new()
        {
            Id = "model",
            Tag = "ModelConversion",
            TitleKey = "3D Model Conversion",
            IconGlyph = string.Empty,
            IconPathData = "M5 9 L12 4 19 9 19 15 12 20 5 15 Z M12 4 L12 13 M5 9 L12 13 M19 9 L12 13",
        };

        public static readonly SidebarCategory Font = new()
        {
            Id = "font",
            Tag = "FontConversion",
            TitleKey = "Font Conversion",
            IconGlyph = "\uE8D2",
        };

        public static readonly SidebarCategory Repair = new()
        {
            Id = "repair",
            Tag = "FileRepairTab",
            TitleKey = "File Repair",
            IconGlyph = "\uE781",
        };

        public static readonly SidebarCategory Customize = new()
        {
            Id = "customize",
            Tag = "CustomizeSidebar",
            TitleKey = "Customize Sidebar",
            IconGlyph = "\uE710",
        };

        public static readonly SidebarCategory Settings = new()
        {
            Id = "settings",
            Tag = "Settings",
            TitleKey = "Settings",
            IconGlyph = "\uE713",
        };

        /// <summary>
        /// This order, not the declaration order, is the order All exposes; for example, Model
        /// follows Subtitle.
        /// </summary>
        private static readonly List<SidebarCategory> _all = new()
        {
            Image, Video, Audio, Document, Subtitle, Model, Font, EBook, Archive,
            Tools, Settings, Customize,
        };

        /// <summary>
        /// Returns the same list instance behind a read-only interface, not a copy.
        /// </summary>
        public static IReadOnlyList<SidebarCategory> All => _all;

        /// <summary>
        /// A linear scan with case-sensitive ordinal string equality. An unknown or null id returns
        /// null, and only categories in _all can be found.
        /// </summary>
        public static SidebarCategory? FindById(string id)
        {
            foreach (var c in _all)
                if (c.Id == id)
                    return c;
            return null;
        }

        /// <summary>
        /// Categories that can be hidden/reordered from the Customize Sidebar page.
        /// Customize is excluded because hiding it would strand the user.
        /// </summary>
        private static readonly List<SidebarCategory> _configurable = new()
        {
            Image, Video, Audio, Document, Subtitle, Model, Font, EBook, Archive, Tools, Settings,
        };

        /// <summary>
        /// Holds the same order as All, minus Customize.
        /// </summary>
        public static IReadOnlyList<SidebarCategory> Configurable => _configurable;
    }

    /// <summary>
    /// Tracks which sidebar category was last changed. Single-use: each
    /// Consume returns the pending value and clears it.
    /// </summary>
    public static class SidebarChangeTracker
    {
        private static readonly object _lock = new();
        private static string? _lastChangedId;

        /// <summary>
        /// Null or blank ids are ignored and leave any pending value in place. Otherwise the newest
        /// id overwrites the older one, so only the latest survives.
        /// </summary>
        public static void Record(string categoryId)
        {
            if (string.IsNullOrWhiteSpace(categoryId)) return;
            lock (_lock) _lastChangedId = categoryId;
        }

        public static void Clear()
        {
            lock (_lock) _lastChangedId = null;
        }

        /// <summary>
        /// The read and the clear happen under one lock, so two concurrent callers cannot both
        /// receive the same id; the second gets null.
        /// </summary>
        public static string? Consume()
        {
            lock (_lock)
            {
                var result = _lastChangedId;
                _lastChangedId = null;
                return result;
            }
        }
    }
}
