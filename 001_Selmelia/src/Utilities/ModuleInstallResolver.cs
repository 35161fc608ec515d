using System;
using System.Collections.Generic;
using System.IO;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Finds the folder of an installed module: the path recorded at install time first, then the
    /// caller's candidate folders in order. The first folder that exists and passes the caller's
    /// check wins.
    /// </summary>
    internal static class ModuleInstallResolver
    {
        public static bool TryResolveModuleDirectory(
            ModuleManager.ModuleType module,
            IEnumerable<string> candidates,
            Func<string, bool> isValid,
            out string resolvedPath)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in EnumerateCandidates(module, candidates))
            {
                string full;
                try
                {
                    full = Path.GetFullPath(candidate);
                }
                catch (Exception)
                {
                    continue;
                }

                if (!seen.Add(full) || !Directory.Exists(full))
                {
                    continue;
                }

                try
                {
                    if (isValid(full))
                    {
                        resolvedPath = full;
                        return true;
                    }
                }
                catch (Exception)
                {
                    // A folder that cannot be checked is skipped.
                }
            }

            resolvedPath = null;
            return false;
        }

        private static IEnumerable<string> EnumerateCandidates(ModuleManager.ModuleType module, IEnumerable<string> candidates)
        {
            var tracked = ModuleVersionManager.GetInstallInfo(ModuleVersionManager.GetModuleKey(module));
            if (tracked?.Installed == true && !string.IsNullOrWhiteSpace(tracked.Path))
            {
                // A tracked path may name the module's executable rather than its folder.
                yield return File.Exists(tracked.Path) ? Path.GetDirectoryName(tracked.Path) ?? tracked.Path : tracked.Path;
            }

            if (candidates == null)
            {
                yield break;
            }

            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    yield return candidate;
                }
            }
        }
    }
}
