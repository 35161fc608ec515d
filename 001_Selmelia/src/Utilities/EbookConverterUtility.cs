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
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(30);

        private static string? _cachedPath;
        private static string? _cachedError;
        private static DateTime _cacheExpiry = DateTime.MinValue;

        public static void InvalidateCache()
        {
            _cachedPath = null;
            _cachedError = null;
            _cacheExpiry = DateTime.MinValue;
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

        public static bool TryResolveEbookConvertExecutable(out string executablePath, out string error)
        {
            if (DateTime.Now < _cacheExpiry)
            {
                if (_cachedPath != null && File.Exists(_cachedPath))
                {
                    executablePath = _cachedPath;
                    error = string.Empty;
                    return true;
                }

                if (_cachedPath == null && _cachedError != null)
                {
                    executablePath = string.Empty;
                    error = _cachedError;
                    return false;
                }
            }

            _cacheExpiry = DateTime.Now + CacheLifetime;
            if (ModuleInstallResolver.TryResolveModuleDirectory(
                    ModuleManager.ModuleType.EbookConverter,
                    EnumerateDirectories(),
                    directory => File.Exists(Path.Combine(directory, ExecutableName)),
                    out string directory))
            {
                _cachedPath = Path.Combine(directory, ExecutableName);
                _cachedError = null;
                executablePath = _cachedPath;
                error = string.Empty;
                return true;
            }

            _cachedPath = null;
            _cachedError = "eBook converter (ebook-convert.exe) not found. Please install the eBook Converter module.";
            executablePath = string.Empty;
            error = _cachedError;
            return false;
        }

        private static IEnumerable<string> EnumerateDirectories()
        {
            string folder = ModuleManager.GetModuleFolderName(ModuleManager.ModuleType.EbookConverter);
            var settings = UserSettings.LoadSettings();
            if (!string.IsNullOrEmpty(settings?.CustomModuleInstallPath))
            {
                yield return Path.Combine(settings.CustomModuleInstallPath, "tools", folder);
                yield return Path.Combine(settings.CustomModuleInstallPath, folder);
            }

            foreach (string root in ResourcePathResolver.GetResourceRoots())
            {
                yield return Path.Combine(root, "tools", folder);
                yield return Path.Combine(root, folder);
            }

            foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string programFiles = Environment.GetFolderPath(special);
                if (!string.IsNullOrEmpty(programFiles))
                {
                    yield return Path.Combine(programFiles, "Calibre2");
                    yield return Path.Combine(programFiles, "Calibre");
                }
            }
        }
    }
}
