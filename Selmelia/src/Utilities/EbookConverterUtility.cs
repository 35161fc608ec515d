/*
 * Finds ebook-convert.exe and reports whether it is installed. All of the public calls go through
 * one shared CachedModuleLookup. It checks each candidate folder for the executable and returns
 * that folder's full executable path, or null. Callers get the path, a bool, or a message
 * explaining the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Finds Calibre's ebook-convert.exe: the eBook module folder ({module root}/tools/ebook-convert)
    /// first, then a system-wide Calibre install. The result is cached for 30 minutes.
    /// </summary>
    public static class EbookConverterUtility
    {
        private const string ExecutableName = "ebook-convert.exe";

        /// <summary>
        /// A folder counts as a match only if ebook-convert.exe exists directly inside it;
        /// subfolders are not searched.
        /// </summary>
        private static readonly CachedModuleLookup Lookup = new(
            ModuleManager.ModuleType.EbookConverter,
            directory => File.Exists(Path.Combine(directory, ExecutableName)),
            EnumerateDirectories,
            directory => Path.Combine(directory, ExecutableName));

        /// <summary>
        /// Drops the cached result so the next call searches the folders again.
        /// </summary>
        public static void InvalidateCache()
        {
            Lookup.Invalidate();
        }

        public static bool IsEbookConverterInstalled()
        {
            return TryResolveEbookConvertExecutable(out _, out _);
        }

        /// <summary>
        /// The path of ebook-convert.exe, or null when it is not installed.
        /// </summary>
        public static string? GetEbookConverterPath()
        {
            return TryResolveEbookConvertExecutable(out string path, out _) ? path : null;
        }

        /// <summary>
        /// On failure the path is empty and the error holds a message suitable for the user.
        /// </summary>
        public static bool TryResolveEbookConvertExecutable(out string executablePath, out string error)
        {
            string? path = Lookup.GetPath();
            if (path != null)
            {
                executablePath = path;
                error = string.Empty;
                return true;
            }

            executablePath = string.Empty;
            error = "eBook converter (ebook-convert.exe) not found. Please install the eBook Converter module.";
            return false;
        }

        /// <summary>
        /// Candidates are yielded lazily in priority order, so module folders win over any Calibre
        /// install.
        /// </summary>
        private static IEnumerable<string> EnumerateDirectories()
        {
            foreach (string directory in ModuleInstallResolver.EnumerateModuleDirectories(ModuleManager.ModuleType.EbookConverter))
                yield return directory;

            foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string programFiles = Environment.GetFolderPath(special);
                if (!string.IsNullOrEmpty(programFiles))
                {
                    // For each Program Files folder, Calibre2 is tried before Calibre; an
                    // unavailable special folder is skipped.
                    yield return Path.Combine(programFiles, "Calibre2");
                    yield return Path.Combine(programFiles, "Calibre");
                }
            }
        }
    }
}
