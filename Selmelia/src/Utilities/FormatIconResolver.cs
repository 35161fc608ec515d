/*
 * Picks Windows shell icon locations for conversion formats, categories and tools, returned as
 * "DLL path,-number" strings, the usual Windows icon location form in which a negative number
 * names a resource identifier. The three lookup tables are built once, when the class is
 * initialised, from the running OS build. Windows 11 and Windows 10 each get their own entries,
 * and older builds get empty tables, so every lookup there returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selmelia.Utilities
{
    internal static class FormatIconResolver
    {
        /// <summary>
        /// Format overrides win over the category, and both lookups ignore case. Example on Windows
        /// 10: ("PDF", "document") returns the imageres override, and ("png", "image") returns the
        /// shell32 image entry. On Windows 11, ("docx", "document") has no override and falls back
        /// to the document entry. An empty or unknown category gives null.
        /// </summary>
        public static string GetIconForFormat(string format, string category)
        {
            if (!string.IsNullOrEmpty(format) && FormatOverrides.TryGetValue(format, out var overrideIcon))
                return overrideIcon;
            if (string.IsNullOrEmpty(category))
                return null;
            return CategoryIcons.TryGetValue(category, out var icon) ? icon : null;
        }

        /// <summary>
        /// Returns null for an empty or unlisted tool name; keys such as "rembg" or "compress-zip"
        /// must match exactly apart from case.
        /// </summary>
        public static string GetIconForTool(string toolFormat)
        {
            if (string.IsNullOrEmpty(toolFormat))
                return null;
            return ToolIcons.TryGetValue(toolFormat, out var icon) ? icon : null;
        }

        /// <summary>
        /// Built from Environment.SystemDirectory so the entries point at the system copies of
        /// these DLLs.
        /// </summary>
        private static readonly string Shell32Path = Path.Combine(Environment.SystemDirectory, "shell32.dll");
        private static readonly string ImageResPath = Path.Combine(Environment.SystemDirectory, "imageres.dll");
        /// <summary>
        /// Build numbers separate the OS generations: 22000 and above counts as Windows 11, 10240
        /// up to 21999 counts as Windows 10, and neither flag is set for earlier builds.
        /// </summary>
        private static readonly bool IsWin11 = Environment.OSVersion.Version.Build >= 22000;
        private static readonly bool IsWin10 = Environment.OSVersion.Version.Build >= 10240 && Environment.OSVersion.Version.Build < 22000;

        /// <summary>
        /// Some categories share a location, for example "document" and "ebook" on both versions.
        /// </summary>
        private static Dictionary<string, string> BuildCategoryIcons()
        {
            if (IsWin11)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    {"image",     Shell32Path   + ",-236"},
                    {"video",     Shell32Path   + ",-238"},
                    {"audio",     Shell32Path   + ",-237"},
                    {"document",  Shell32Path   + ",-235"},
                    {"ebook",     Shell32Path   + ",-235"},
                    {"archive",   ImageResPath  + ",-174"},
                    {"font",      ImageResPath  + ",-124"},
                    {"model",     ImageResPath  + ",-198"},
                    {"subtitle",  ImageResPath  + ",-124"},
                };
            }
            else if (IsWin10)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    {"image",     Shell32Path   + ",-16823"},
                    {"video",     Shell32Path   + ",-16825"},
                    {"audio",     Shell32Path   + ",-16824"},
                    {"document",  Shell32Path   + ",-16822"},
                    {"ebook",     Shell32Path   + ",-16822"},
                    {"archive",   ImageResPath  + ",-174"},
                    {"font",      ImageResPath  + ",-124"},
                    {"model",     ImageResPath  + ",-198"},
                    {"subtitle",  ImageResPath  + ",-159"}
                };
            }
            else
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private static Dictionary<string, string> BuildFormatOverrides()
        {
            if (IsWin11)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    {"pdf", Shell32Path + ",-235"}
                };
            }
            else if (IsWin10)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    {"pdf",  ImageResPath + ",-112"},
                    {"docx", ImageResPath + ",-112"},
                    {"xlsx", ImageResPath + ",-112"},
                    {"html", ImageResPath + ",-112"},
                    {"pptx", ImageResPath + ",-112"},
                    {"rtf",  ImageResPath + ",-112"},
                    {"odt",  ImageResPath + ",-112"},
                    {"ods",  ImageResPath + ",-112"},
                    {"epub", ImageResPath + ",-112"},
                    {"mobi", ImageResPath + ",-112"},
                    {"azw3", ImageResPath + ",-112"}
                };
            }
            else
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private static Dictionary<string, string> BuildToolIcons()
        {
            if (IsWin11 || IsWin10)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    {"upscale",       ImageResPath + ",-1021"},
                    {"rembg",         ImageResPath + ",-88"},
                    {"compress-zip",  ImageResPath + ",-174"},
                    {"compress-7z",   ImageResPath + ",-174"},
                    {"compress-targz",ImageResPath + ",-174"}
                };
            }
            else
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Static field initialisers run in declaration order, so these three must stay below the
        /// path and version fields they read. If they were moved above them, the builders would see
        /// IsWin11 and IsWin10 as false and return empty tables.
        /// </summary>
        private static readonly Dictionary<string, string> CategoryIcons = BuildCategoryIcons();
        private static readonly Dictionary<string, string> FormatOverrides = BuildFormatOverrides();
        private static readonly Dictionary<string, string> ToolIcons = BuildToolIcons();
    }
}
