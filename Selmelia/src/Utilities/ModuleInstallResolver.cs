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

        /// <summary>
        /// The usual folders of a module, in order: {custom module path}/{subdir}/{folder} and
        /// {custom module path}/{folder}, then the same two under each resource root, with the
        /// module's subdir ("tools" or "models") and folder name from ModuleManager.
        /// </summary>
        public static IEnumerable<string> EnumerateModuleDirectories(ModuleManager.ModuleType module)
        {
            string subdirectory = ModuleManager.GetModuleSubdirectory(module);
            string folder = ModuleManager.GetModuleFolderName(module);
            var settings = UserSettings.LoadSettings();
            if (!string.IsNullOrEmpty(settings?.CustomModuleInstallPath))
            {
                yield return Path.Combine(settings.CustomModuleInstallPath, subdirectory, folder);
                yield return Path.Combine(settings.CustomModuleInstallPath, folder);
            }

            foreach (string root in ResourcePathResolver.GetResourceRoots())
            {
                yield return Path.Combine(root, subdirectory, folder);
                yield return Path.Combine(root, folder);
            }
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

    /// <summary>
    /// One module's lookup through ModuleInstallResolver, kept for 30 minutes whether or not the
    /// module was found. The kept path is the module folder, or with executableIn the file that it
    /// names in that folder; a kept file that has gone since starts a new lookup.
    /// </summary>
    internal sealed class CachedModuleLookup
    {
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(30);

        private readonly ModuleManager.ModuleType _module;
        private readonly Func<string, bool> _isValid;
        private readonly Func<IEnumerable<string>> _candidates;
        private readonly Func<string, string?>? _executableIn;

        private string? _cachedPath;
        private bool? _cachedInstalled;
        private DateTime _cacheExpiry = DateTime.MinValue;

        /// <param name="candidates">The folders to try; the module's usual folders when null.</param>
        public CachedModuleLookup(
            ModuleManager.ModuleType module,
            Func<string, bool> isValid,
            Func<IEnumerable<string>>? candidates = null,
            Func<string, string?>? executableIn = null)
        {
            _module = module;
            _isValid = isValid;
            _candidates = candidates ?? (() => ModuleInstallResolver.EnumerateModuleDirectories(module));
            _executableIn = executableIn;
        }

        public void Invalidate()
        {
            _cachedPath = null;
            _cachedInstalled = null;
            _cacheExpiry = DateTime.MinValue;
        }

        /// <summary>
        /// The module folder (or its executable), or null when the module is not installed.
        /// </summary>
        public string? GetPath()
        {
            if (_cachedInstalled.HasValue && DateTime.Now < _cacheExpiry &&
                (_cachedInstalled == false || _executableIn == null || File.Exists(_cachedPath)))
            {
                return _cachedPath;
            }

            string? found = null;
            if (ModuleInstallResolver.TryResolveModuleDirectory(_module, _candidates(), _isValid, out string directory))
            {
                found = _executableIn == null ? directory : _executableIn(directory);
            }

            _cachedPath = found;
            _cachedInstalled = found != null;
            _cacheExpiry = DateTime.Now + CacheLifetime;
            return found;
        }
    }
}
