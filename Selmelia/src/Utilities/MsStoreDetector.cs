using System;
using System.IO;
using Selmelia;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Runtime flag used to disable in-app self-update behavior.
    /// </summary>
    public static class MsStoreDetector
    {
        private const string LegacyMsStoreFlagFileName = "ms-store.flag";
        private static bool? _cachedResult = null;

        /// <summary>
        /// Returns true only when the user has explicitly enabled the MS Store-friendly update mode.
        /// </summary>
        public static bool IsMsStoreBuild()
        {
            // The answer is computed once per process, and a failure is cached as false as well.
            // Call ResetCache to re-read the settings.
            if (_cachedResult.HasValue)
                return _cachedResult.Value;

            try
            {
                var settings = UserSettings.LoadSettings();
                if (!settings.IsMsStoreBuild)
                {
                    _cachedResult = false;
                    LogManager.Log("MsStoreDetector: disabled via user settings.");
                    return false;
                }

                // The old flag file is deleted only when the setting is on. Failure to delete it
                // is logged and does not change the result.
                DeleteLegacyMsStoreFlagIfPresent();
                _cachedResult = true;
                LogManager.Log("MsStoreDetector: enabled via user settings.");
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Log($"MsStoreDetector: Error evaluating MS-Store mode: {ex.Message}");
                _cachedResult = false;
                return false;
            }
        }

        /// <summary>
        /// Legacy flag files can hide in install roots and confuse upgrades.
        /// We no longer honor them, so remove them whenever they are still present.
        /// </summary>
        private static void DeleteLegacyMsStoreFlagIfPresent()
        {
            try
            {
                // Errors from resolving the resource root are caught below as well, so this method
                // never throws.
                var resourceRoot = ResourcePathResolver.GetAppResourceRoot();
                var flagPath = Path.Combine(resourceRoot, LegacyMsStoreFlagFileName);

                if (!File.Exists(flagPath))
                    return;

                File.Delete(flagPath);
                LogManager.Log($"MsStoreDetector: Removed legacy {LegacyMsStoreFlagFileName} from {resourceRoot}");
            }
            catch (Exception ex)
            {
                LogManager.Log($"MsStoreDetector: Failed to remove legacy {LegacyMsStoreFlagFileName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reset the cache (for testing purposes).
        /// </summary>
        internal static void ResetCache()
        {
            _cachedResult = null;
        }
    }
}
