using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Finds the Whisper speech-to-text module ({module root}/models/whisper). The folder counts
    /// as installed when it holds files. The result is cached for 30 minutes.
    /// </summary>
    public static class WhisperUtility
    {
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(30);

        private static bool? _cachedInstalled;
        private static string? _cachedPath;
        private static DateTime _cacheExpiry = DateTime.MinValue;

        public static void InvalidateCache()
        {
            _cachedInstalled = null;
            _cachedPath = null;
            _cacheExpiry = DateTime.MinValue;
        }

        public static bool IsWhisperInstalled()
        {
            if (_cachedInstalled.HasValue && DateTime.Now < _cacheExpiry)
                return _cachedInstalled.Value;

            bool found = ModuleInstallResolver.TryResolveModuleDirectory(
                ModuleManager.ModuleType.Whisper,
                EnumerateDirectories(),
                directory => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Any(),
                out string resolvedPath);

            _cachedInstalled = found;
            _cachedPath = found ? resolvedPath : null;
            _cacheExpiry = DateTime.Now + CacheLifetime;
            return found;
        }

        /// <summary>
        /// The module folder, or null when Whisper is not installed.
        /// </summary>
        public static string? GetWhisperPath()
        {
            return IsWhisperInstalled() ? _cachedPath : null;
        }

        private static IEnumerable<string> EnumerateDirectories()
        {
            string folder = ModuleManager.GetModuleFolderName(ModuleManager.ModuleType.Whisper);
            var settings = UserSettings.LoadSettings();
            if (!string.IsNullOrEmpty(settings?.CustomModuleInstallPath))
            {
                yield return Path.Combine(settings.CustomModuleInstallPath, "models", folder);
                yield return Path.Combine(settings.CustomModuleInstallPath, folder);
            }

            foreach (string root in ResourcePathResolver.GetResourceRoots())
            {
                yield return Path.Combine(root, "models", folder);
                yield return Path.Combine(root, folder);
            }
        }
    }
}
