/*
 * Decides which conversion tab each dropped file or folder belongs to, judging only by its file
 * extension. RouteFiles expands folders into their files and can set archives aside under a
 * reserved key. It then asks GetTargetTab about every remaining file. GetTargetTab checks
 * SharedExtensions first, where a file may stay on any of several tabs, and falls back to the
 * one-to-one ExtensionToTabMapping. A null from GetTargetTab means "keep the file on the current
 * tab", and RouteFiles groups the results into lists keyed by tab name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Tab names are plain strings, and routing compares them against the currentTabName callers
    /// pass in, so the spellings in the tables and in callers must agree.
    /// </summary>
    public static class FileTypeRouter
    {
        /// <summary>
        /// Case-insensitive set of extensions treated as archives when RouteFiles is asked to
        /// extract them. The field is readonly but the set itself can still be changed, and any
        /// change affects IsArchiveExtension. Path.GetExtension returns only the text after the
        /// last dot, so "data.tar.gz" is tested as ".gz", which this set also holds.
        /// </summary>
        public static readonly HashSet<string> ArchiveExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".lzma", ".cab", ".iso",
            ".dmg", ".pkg", ".deb", ".rpm", ".msi", ".exe", ".ace", ".arj", ".lha", ".lzh",
            ".z", ".tgz", ".tbz2", ".txz", ".tar.gz", ".tar.bz2", ".tar.xz", ".wim", ".swm",
            ".esd", ".zst", ".lz4", ".udf", ".cpio", ".br", ".tzst", ".tlz4"
        };

        /// <summary>
        /// Returns true when the path's last extension is in ArchiveExtensions, ignoring case. A
        /// name with no extension, such as "README" or one ending in a dot, gets an empty string
        /// from GetExtension and returns false.
        /// </summary>
        public static bool IsArchiveExtension(string filePath)
        {
            string ext = Path.GetExtension(filePath);
            return !string.IsNullOrEmpty(ext) && ArchiveExtensions.Contains(ext);
        }

        /// <summary>
        /// Maps each extension to one tab, case-insensitively. The value on each entry decides the
        /// tab, not the group heading above it: ".apng" and ".gif" go to VideoConversion, and
        /// ".djvu" and ".djv" go to DocumentConversion. The initializer calls Add, so listing a key
        /// twice throws a TypeInitializationException the first time the class is used.
        /// </summary>
        private static readonly Dictionary<string, string> ExtensionToTabMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // ImageConversion
            { ".jpg", "ImageConversion" },
            { ".jpeg", "ImageConversion" },
            { ".png", "ImageConversion" },
            { ".apng", "VideoConversion" },
            { ".gif", "VideoConversion" },
            { ".bmp", "ImageConversion" },
            { ".tiff", "ImageConversion" },
            { ".webp", "ImageConversion" },
            { ".jfif", "ImageConversion" },
            { ".svg", "ImageConversion" },
            { ".avif", "ImageConversion" },
            { ".heic", "ImageConversion" },
            { ".heif", "ImageConversion" },
            { ".cur", "ImageConversion" },
            { ".hdr", "ImageConversion" },
            { ".ico", "ImageConversion" },
            { ".jpe", "ImageConversion" },
            { ".psd", "ImageConversion" },
            { ".tga", "ImageConversion" },
            { ".eps", "ImageConversion" },
            { ".raw", "ImageConversion" },
            { ".cr2", "ImageConversion" },
            { ".orf", "ImageConversion" },
            { ".arw", "ImageConversion" },
            { ".dng", "ImageConversion" },
            { ".nef", "ImageConversion" },
            { ".jp2", "ImageConversion" },
            { ".j2k", "ImageConversion" },
            { ".exr", "ImageConversion" },
            { ".jxr", "ImageConversion" },
            { ".flif", "ImageConversion" },
            { ".jxl", "ImageConversion" },
            { ".tif", "ImageConversion" },
            { ".dds", "ImageConversion" },

            // VideoConversion
            { ".mxf", "VideoConversion" },
            { ".webm", "VideoConversion" },
            { ".ogv", "VideoConversion" },
            { ".3gp", "VideoConversion" },
            { ".m4v", "VideoConversion" },
            { ".ts", "VideoConversion" },
            { ".vob", "VideoConversion" },
            { ".f4v", "VideoConversion" },
            { ".rm", "VideoConversion" },
            { ".rmvb", "VideoConversion" },
            { ".asf", "VideoConversion" },
            { ".amv", "VideoConversion" },
            { ".mp4", "VideoConversion" },
            { ".avi", "VideoConversion" },
            { ".mkv", "VideoConversion" },
            { ".mov", "VideoConversion" },
            { ".wmv", "VideoConversion" },
            { ".flv", "VideoConversion" },
            { ".mpg", "VideoConversion" },
            { ".mpeg", "VideoConversion" },
            { ".3g2", "VideoConversion" },
            { ".mts", "VideoConversion" },
            { ".m2ts", "VideoConversion" },
            { ".vro", "VideoConversion" },
            { ".dv", "VideoConversion" },
            { ".divx", "VideoConversion" },
            { ".xvid", "VideoConversion" },
            { ".m2v", "VideoConversion" },
            { ".ifo", "VideoConversion" },
            { ".bup", "VideoConversion" },

            // AudioConversion
            { ".mp3", "AudioConversion" },
            { ".wav", "AudioConversion" },
            { ".flac", "AudioConversion" },
            { ".aac", "AudioConversion" },
            { ".ogg", "AudioConversion" },
            { ".wma", "AudioConversion" },
            { ".m4a", "AudioConversion" },
            { ".opus", "AudioConversion" },
            { ".aiff", "AudioConversion" },
            { ".aif", "AudioConversion" },
            { ".aifc", "AudioConversion" },
            { ".au", "AudioConversion" },
            { ".ra", "AudioConversion" },
            { ".3ga", "AudioConversion" },
            { ".ac3", "AudioConversion" },
            { ".amr", "AudioConversion" },
            { ".ape", "AudioConversion" },
            { ".dts", "AudioConversion" },
            { ".gsm", "AudioConversion" },
            { ".m4b", "AudioConversion" },
            { ".m4p", "AudioConversion" },
            { ".mp2", "AudioConversion" },
            { ".mka", "AudioConversion" },
            { ".oga", "AudioConversion" },
            { ".spx", "AudioConversion" },
            { ".tta", "AudioConversion" },
            { ".voc", "AudioConversion" },
            { ".w64", "AudioConversion" },
            { ".wv", "AudioConversion" },
            { ".xa", "AudioConversion" },
            { ".snd", "AudioConversion" },
            { ".caf", "AudioConversion" },
            { ".vox", "AudioConversion" },
            { ".adpcm", "AudioConversion" },
            { ".nist", "AudioConversion" },
            { ".sph", "AudioConversion" },
            { ".vqf", "AudioConversion" },
            { ".mod", "AudioConversion" },
            { ".xm", "AudioConversion" },
            { ".it", "AudioConversion" },
            { ".s3m", "AudioConversion" },
            { ".mtm", "AudioConversion" },
            { ".669", "AudioConversion" },
            { ".ult", "AudioConversion" },
            { ".med", "AudioConversion" },
            { ".mid", "AudioConversion" },
            { ".midi", "AudioConversion" },
            { ".kar", "AudioConversion" },
            { ".rmi", "AudioConversion" },
            { ".dff", "AudioConversion" },
            { ".dsf", "AudioConversion" },

            // DocumentConversion
            { ".docx", "DocumentConversion" },
            { ".docm", "DocumentConversion" },
            { ".doc", "DocumentConversion" },
            { ".xlsx", "DocumentConversion" },
            { ".xlsm", "DocumentConversion" },
            { ".xls", "DocumentConversion" },
            { ".xlsb", "DocumentConversion" },
            { ".pptx", "DocumentConversion" },
            { ".pptm", "DocumentConversion" },
            { ".ppt", "DocumentConversion" },
            { ".odt", "DocumentConversion" },
            { ".ods", "DocumentConversion" },
            { ".odp", "DocumentConversion" },
            { ".ott", "DocumentConversion" },
            { ".ots", "DocumentConversion" },
            { ".otp", "DocumentConversion" },
            { ".rtf", "DocumentConversion" },
            { ".html", "DocumentConversion" },
            { ".htm", "DocumentConversion" },
            { ".xhtml", "DocumentConversion" },
            { ".mhtml", "DocumentConversion" },
            { ".txt", "DocumentConversion" },
            { ".text", "DocumentConversion" },
            { ".pdf", "DocumentConversion" },
            { ".xml", "DocumentConversion" },
            { ".json", "DocumentConversion" },
            { ".yaml", "DocumentConversion" },
            { ".yml", "DocumentConversion" },
            { ".geojson", "DocumentConversion" },
            { ".csv", "DocumentConversion" },
            { ".tsv", "DocumentConversion" },
            { ".md", "DocumentConversion" },
            { ".markdown", "DocumentConversion" },
            { ".mdown", "DocumentConversion" },
            { ".mkd", "DocumentConversion" },
            { ".log", "DocumentConversion" },
            { ".ini", "DocumentConversion" },
            { ".cfg", "DocumentConversion" },
            { ".conf", "DocumentConversion" },
            { ".config", "DocumentConversion" },
            { ".bat", "DocumentConversion" },
            { ".cmd", "DocumentConversion" },
            { ".ps1", "DocumentConversion" },
            { ".sh", "DocumentConversion" },
            { ".tex", "DocumentConversion" },
            { ".latex", "DocumentConversion" },
            { ".bib", "DocumentConversion" },
            { ".bibtex", "DocumentConversion" },
            { ".rst", "DocumentConversion" },
            { ".asciidoc", "DocumentConversion" },
            { ".adoc", "DocumentConversion" },
            { ".textile", "DocumentConversion" },
            { ".wiki", "DocumentConversion" },
            { ".mediawiki", "DocumentConversion" },
            { ".creole", "DocumentConversion" },
            { ".twiki", "DocumentConversion" },
            { ".cda", "DocumentConversion" },
            { ".hl7", "DocumentConversion" },
            { ".fhir", "DocumentConversion" },
            { ".fasta", "DocumentConversion" },
            { ".fastq", "DocumentConversion" },
            { ".vcf", "DocumentConversion" },
            { ".vcard", "DocumentConversion" },
            { ".ics", "DocumentConversion" },
            { ".ical", "DocumentConversion" },
            { ".vcs", "DocumentConversion" },
            { ".props", "DocumentConversion" },
            { ".properties", "DocumentConversion" },
            { ".policy", "DocumentConversion" },
            { ".rss", "DocumentConversion" },
            { ".atom", "DocumentConversion" },
            { ".opml", "DocumentConversion" },
            { ".wps", "DocumentConversion" },
            { ".pages", "DocumentConversion" },
            { ".numbers", "DocumentConversion" },
            { ".key", "DocumentConversion" },
            { ".sqlite", "DocumentConversion" },
            { ".mdb", "DocumentConversion" },
            { ".accdb", "DocumentConversion" },
            { ".dxf", "DocumentConversion" },
            { ".kml", "DocumentConversion" },
            { ".shp", "DocumentConversion" },
            { ".ai", "DocumentConversion" },
            { ".emf", "DocumentConversion" },
            { ".wmf", "DocumentConversion" },

            // SubtitleConversion
            { ".srt", "SubtitleConversion" },
            { ".ssa", "SubtitleConversion" },
            { ".ass", "SubtitleConversion" },
            { ".vtt", "SubtitleConversion" },
            { ".sbv", "SubtitleConversion" },
            { ".sub", "SubtitleConversion" },
            { ".ttml", "SubtitleConversion" },
            { ".dfxp", "SubtitleConversion" },

            // eBookConversion
            { ".epub", "eBookConversion" },
            { ".mobi", "eBookConversion" },
            { ".azw", "eBookConversion" },
            { ".azw3", "eBookConversion" },
            { ".azw4", "eBookConversion" },
            { ".pdb", "eBookConversion" },
            { ".prc", "eBookConversion" },
            { ".fb2", "eBookConversion" },
            { ".lit", "eBookConversion" },
            { ".lrf", "eBookConversion" },
            { ".lrx", "eBookConversion" },
            { ".djvu", "DocumentConversion" },
            { ".djv", "DocumentConversion" },
            { ".cbr", "eBookConversion" },
            { ".cbz", "eBookConversion" },
            { ".cb7", "eBookConversion" },
            { ".cbt", "eBookConversion" },
            { ".cba", "eBookConversion" },
            { ".opf", "eBookConversion" },
            { ".chm", "eBookConversion" },
            { ".cbc", "eBookConversion" },
            { ".fbz", "eBookConversion" },
            { ".htmlz", "eBookConversion" },
            { ".htlz", "eBookConversion" },
            { ".snb", "eBookConversion" },
            { ".tcr", "eBookConversion" },
            { ".pml", "eBookConversion" },
            { ".rb", "eBookConversion" },

            // ModelConversion
            { ".obj", "ModelConversion" },
            { ".fbx", "ModelConversion" },
            { ".stl", "ModelConversion" },
            { ".ply", "ModelConversion" },
            { ".glb", "ModelConversion" },
            { ".gltf", "ModelConversion" },
            { ".dae", "ModelConversion" },
            { ".3ds", "ModelConversion" },
            { ".3mf", "ModelConversion" },
            { ".usd", "ModelConversion" },
            { ".usdz", "ModelConversion" },
            { ".off", "ModelConversion" },
            { ".x", "ModelConversion" },
            { ".ms3d", "ModelConversion" },

            // FontConversion
            { ".ttf", "FontConversion" },
            { ".otf", "FontConversion" },
            { ".woff", "FontConversion" },
            { ".woff2", "FontConversion" },

            // ArchiveConversion
            { ".zip", "ArchiveConversion" },
            { ".rar", "ArchiveConversion" },
            { ".7z", "ArchiveConversion" },
            { ".tar", "ArchiveConversion" },
            { ".gz", "ArchiveConversion" },
            { ".bz2", "ArchiveConversion" },
            { ".xz", "ArchiveConversion" },
            { ".lzma", "ArchiveConversion" },
            { ".cab", "ArchiveConversion" },
            { ".iso", "ArchiveConversion" },
            { ".dmg", "ArchiveConversion" },
            { ".pkg", "ArchiveConversion" },
            { ".deb", "ArchiveConversion" },
            { ".rpm", "ArchiveConversion" },
            { ".msi", "ArchiveConversion" },
            { ".exe", "ArchiveConversion" },
            { ".ace", "ArchiveConversion" },
            { ".arj", "ArchiveConversion" },
            { ".lha", "ArchiveConversion" },
            { ".lzh", "ArchiveConversion" },
            { ".z", "ArchiveConversion" },
            { ".tgz", "ArchiveConversion" },
            { ".tbz2", "ArchiveConversion" },
            { ".txz", "ArchiveConversion" },
            { ".tar.gz", "ArchiveConversion" },
            { ".tar.bz2", "ArchiveConversion" },
            { ".tar.xz", "ArchiveConversion" },
            { ".wim", "ArchiveConversion" },
            { ".swm", "ArchiveConversion" },
            { ".esd", "ArchiveConversion" },
            { ".zst", "ArchiveConversion" },
            { ".lz4", "ArchiveConversion" },
            { ".udf", "ArchiveConversion" },
            { ".cpio", "ArchiveConversion" },
            { ".br", "ArchiveConversion" },
            { ".tzst", "ArchiveConversion" },
            { ".tlz4", "ArchiveConversion" }
        };

        // Extensions that can exist in multiple tabs; distribute by first match
        private static readonly Dictionary<string, List<string>> SharedExtensions = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { ".pdf", new List<string> { "DocumentConversion", "eBookConversion" } },
            { ".txt", new List<string> { "DocumentConversion", "eBookConversion" } },
            { ".md", new List<string> { "DocumentConversion", "eBookConversion" } },
            { ".docx", new List<string> { "DocumentConversion", "eBookConversion" } },
            { ".doc", new List<string> { "DocumentConversion", "eBookConversion" } },
            { ".odt", new List<string> { "DocumentConversion", "eBookConversion" } },
            { ".rtf", new List<string> { "DocumentConversion", "eBookConversion" } },
            { ".html", new List<string> { "DocumentConversion", "eBookConversion" } },
            { ".xlsx", new List<string> { "DocumentConversion" } },
            { ".pptx", new List<string> { "DocumentConversion" } },
            { ".jpg", new List<string> { "ImageConversion", "DocumentConversion" } },
            { ".jpeg", new List<string> { "ImageConversion", "DocumentConversion" } },
            { ".png", new List<string> { "ImageConversion", "DocumentConversion" } },
            { ".bmp", new List<string> { "ImageConversion", "DocumentConversion" } },
            { ".tiff", new List<string> { "ImageConversion", "DocumentConversion" } },
            { ".tif", new List<string> { "ImageConversion", "DocumentConversion" } },

            { ".djvu", new List<string> { "DocumentConversion", "ImageConversion", "eBookConversion" } },
            { ".djv", new List<string> { "DocumentConversion", "ImageConversion", "eBookConversion" } },

            // Video conversion tab includes subtitles, audio — route ambiguous ones there
            { ".mp4", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".avi", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".mkv", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".mov", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".wmv", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".flv", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".mpg", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".mpeg", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".3gp", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".m4v", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".asf", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".vob", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".3g2", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".webm", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".ts", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".mts", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".m2ts", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".m2t", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".ogv", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".divx", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".f4v", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".rmvb", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".rm", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".ogm", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".dv", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },
            { ".mxf", new List<string> { "VideoConversion", "AudioConversion", "SubtitleConversion" } },

            // Audio extensions: regular audio exists in AudioConversion and SubtitleConversion
            { ".m4a", new List<string> { "AudioConversion", "VideoConversion", "SubtitleConversion" } },
            { ".cda", new List<string> { "DocumentConversion", "AudioConversion" } },
            { ".mp3", new List<string> { "AudioConversion", "SubtitleConversion" } },
            { ".wav", new List<string> { "AudioConversion", "SubtitleConversion" } },
            { ".flac", new List<string> { "AudioConversion", "SubtitleConversion" } },
            { ".ogg", new List<string> { "AudioConversion", "SubtitleConversion" } },
            { ".aac", new List<string> { "AudioConversion", "SubtitleConversion" } },
            { ".wma", new List<string> { "AudioConversion", "SubtitleConversion" } },

            { ".gif", new List<string> { "VideoConversion", "ImageConversion" } },
            
            // Route .webp to Images
            { ".webp", new List<string> { "ImageConversion", "VideoConversion" } },
            { ".apng", new List<string> { "VideoConversion", "ImageConversion" } }
        };

        /// <summary>
        /// Returns the tab a file should move to, or null when it should stay on currentTabName or
        /// its extension is unknown. SharedExtensions is checked first: each entry lists every tab
        /// that accepts the file, so a file already on one of them stays, and otherwise the first
        /// tab in the list wins. Only extensions absent from SharedExtensions reach
        /// ExtensionToTabMapping. Example: "song.mp3" returns null on SubtitleConversion but
        /// "AudioConversion" on VideoConversion; "clip.gif" returns null on ImageConversion but
        /// "VideoConversion" on DocumentConversion.
        /// </summary>
        public static string GetTargetTab(string filePath, string currentTabName)
        {
            // filePath must not be null, because GetExtension returns null for it and ToLower
            // would then throw. Lowering does not change the lookups below, since both tables
            // already ignore case. An extensionless name gives "", which matches no key and ends
            // in a null result.
            string ext = Path.GetExtension(filePath).ToLower();

            // Every list here has at least one entry, which the possibleTabs[0] fallback depends
            // on. ".m2t" and ".ogm" exist only in this table, so they are routed solely through
            // this branch. ".xlsx" and ".pptx" have one-tab lists, so they always end up grouped
            // under DocumentConversion.
            if (SharedExtensions.TryGetValue(ext, out var possibleTabs))
            {
                // If the current tab is among the possible tabs, keep it
                if (possibleTabs.Any(tab => string.Equals(tab, currentTabName, StringComparison.OrdinalIgnoreCase)))
                {
                    // This comparison ignores case, so "videoconversion" counts as
                    // VideoConversion.
                    return null;
                }
                
                // Otherwise route to the first matched valid tab
                return possibleTabs[0];
            }

            // Reached only for extensions missing from SharedExtensions; for example ".opus"
            // resolves to AudioConversion here.
            if (ExtensionToTabMapping.TryGetValue(ext, out var targetTab))
            {
                // Unlike the shared check, == is an exact, case-sensitive comparison, so
                // currentTabName must use the same casing as the mapping values for a file to stay
                // put.
                if (targetTab == currentTabName)
                {
                    return null;
                }
                return targetTab;
            }

            // Extensions found in neither table fall through to null, so RouteFiles leaves such
            // files on the current tab rather than dropping them.
            return null;
        }

        /// <summary>
        /// Overload that never extracts: archives are routed by extension like any other file, so
        /// they are grouped under ArchiveConversion.
        /// </summary>
        public static Dictionary<string, List<string>> RouteFiles(string[] filePaths, string currentTabName)
        {
            return RouteFiles(filePaths, currentTabName, false);
        }

        /// <summary>
        /// Groups paths by destination tab. The result always contains currentTabName, possibly
        /// with an empty list, and contains "_ExtractAndRoute" only when extractArchives is true
        /// and an archive is found; every other key comes from GetTargetTab. Example with
        /// currentTabName "VideoConversion": "a.mp4" stays under VideoConversion, "b.mp3" and
        /// "c.opus" go under AudioConversion, and "notes.xyz" stays under VideoConversion.
        /// </summary>
        public static Dictionary<string, List<string>> RouteFiles(string[] filePaths, string currentTabName, bool extractArchives)
        {
            // Keys use the default ordinal, case-sensitive comparer, so a tab name that differs
            // from currentTabName only in case gets its own entry.
            var dict = new Dictionary<string, List<string>>();
            // Seeded before any file is seen so callers can index the current tab without a
            // ContainsKey check; a null currentTabName throws here, because dictionary keys cannot
            // be null.
            dict[currentTabName] = new List<string>();

            // Flat list of candidate files: folders are replaced by their contents, and other
            // paths are kept as given and checked in the next loop.
            var expanded = new List<string>();
            foreach (var path in filePaths)
            {
                // A null entry is not a directory, so it passes through to the File.Exists check,
                // which filters it out.
                if (Directory.Exists(path))
                {
                    try
                    {
                        // Walks all subfolders recursively. GetFiles builds the whole array before
                        // returning, so if any subfolder cannot be read, the exception is
                        // swallowed and that folder contributes no files at all, not just the
                        // unreadable part.
                        expanded.AddRange(Directory.GetFiles(path, "*", SearchOption.AllDirectories));
                    }
                    catch { }
                }
                else
                {
                    // Plain paths are not checked here; nonexistent ones are skipped silently in
                    // the next loop.
                    expanded.Add(path);
                }
            }

            // Within each destination list, files keep the order in which they were supplied or
            // enumerated. A file given twice, directly or through an overlapping folder, is added
            // twice.
            foreach (var file in expanded)
            {
                // File.Exists is false for directories, missing paths and null, so these are
                // dropped without being reported.
                if (File.Exists(file))
                {
                    // Check if this is an archive and extractArchives is enabled
                    if (extractArchives && IsArchiveExtension(file))
                    {
                         // Archives skip tab lookup entirely and are collected under
                         // "_ExtractAndRoute", which is not a tab name; the key is created when
                         // the first archive appears.
                         if (!dict.ContainsKey("_ExtractAndRoute"))
                         {
                             dict["_ExtractAndRoute"] = new List<string>();
                         }
                         dict["_ExtractAndRoute"].Add(file);
                         // continue keeps an archive out of the tab groups, so it appears in
                         // exactly one list.
                         continue;
                    }

                    // A null result means the file belongs on the current tab, so it is filed
                    // under currentTabName.
                    string target = GetTargetTab(file, currentTabName) ?? currentTabName;
                    // Destination lists are created only when needed, so apart from the current
                    // tab, only tabs that receive at least one file appear in the result.
                    if (!dict.ContainsKey(target))
                    {
                        dict[target] = new List<string>();
                    }
                    dict[target].Add(file);
                }
            }

            return dict;
        }
    }
}
