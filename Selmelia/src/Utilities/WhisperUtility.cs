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
        private static readonly CachedModuleLookup Lookup = new(
            ModuleManager.ModuleType.Whisper,
            directory => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Any());

        public static void InvalidateCache()
        {
            Lookup.Invalidate();
        }

        public static bool IsWhisperInstalled()
        {
            return Lookup.GetPath() != null;
        }

        /// <summary>
        /// The module folder, or null when Whisper is not installed.
        /// </summary>
        public static string? GetWhisperPath()
        {
            return Lookup.GetPath();
        }
    }
}
