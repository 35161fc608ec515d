/*
 * Works out where runtime resources are read from and which writable folder new modules go into.
 * The effective module root is chosen from the user's custom module path in settings, then the
 * app's Resources folder, then a folder under LocalAppData, each taken only if writable.
 * GetResourceRoots lists that effective root first and then the older locations, dropping
 * duplicate full paths. The Resolve methods return the first candidate that exists under those
 * roots, or else build a path under the effective root. Resolving touches the disk: write probes
 * create and delete temp files, and some calls create folders.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Centralized resource path resolution for Selmelia.
    /// Keeps runtime assets updatable outside the application folder while
    /// retaining backward compatibility with legacy bundled layouts.
    /// </summary>
    public static class ResourcePathResolver
    {
        /// <summary>
        /// Lazy runs the factory once per process, so the folder is created on first use only and
        /// later calls return the cached path without checking that it still exists; if the factory
        /// throws, Lazy rethrows that same exception on later reads.
        /// </summary>
        private static readonly Lazy<string> FallbackUserResourceRoot = new(() =>
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string root = Path.Combine(localAppData, "Selmelia", "Resources");
            Directory.CreateDirectory(root);
            return root;
        });

        /// <summary>
        /// Tries "Resources", then "resources". If neither exists it still returns the "Resources"
        /// path, so callers must not assume the result exists.
        /// </summary>
        public static string GetAppResourceRoot()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string candidate = Path.Combine(baseDirectory, "Resources");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }

            string lowerCase = Path.Combine(baseDirectory, "resources");
            if (Directory.Exists(lowerCase))
            {
                return lowerCase;
            }

            return candidate;
        }

        /// <summary>
        /// With createIfMissing false the path is built without touching the disk or the Lazy, so
        /// the folder may not exist.
        /// </summary>
        public static string GetFallbackUserResourceRoot(bool createIfMissing = true)
        {
            if (createIfMissing)
            {
                return FallbackUserResourceRoot.Value;
            }

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "Selmelia", "Resources");
        }

        /// <summary>
        /// Settings are reloaded on every call; a failed load leaves settings null, which skips the
        /// custom-path step.
        /// </summary>
        public static string GetEffectiveModuleRoot(bool createIfMissing = true)
        {
            SettingsData settings = null;
            try
            {
                settings = UserSettings.LoadSettings();
            }
            catch
            {
                // If settings cannot be loaded, fall back to app dir / local app data roots.
            }

            return GetEffectiveModuleRoot(settings, createIfMissing);
        }

        public static string GetEffectiveModuleRoot(SettingsData settings, bool createIfMissing = true)
        {
            // 1) Explicit user-selected module location wins if writable.
            if (!string.IsNullOrWhiteSpace(settings?.CustomModuleInstallPath))
            {
                // An invalid custom path becomes null here instead of throwing, so a bad setting
                // falls through to the app root.
                string explicitRoot = NormalizePathOrNull(settings.CustomModuleInstallPath);
                // Passing createIfMissing true creates the chosen folder when it is missing, so
                // merely resolving the root can create directories on disk.
                if (!string.IsNullOrEmpty(explicitRoot) && CanWriteToDirectory(explicitRoot, createIfMissing: true))
                {
                    return explicitRoot;
                }
            }

            // 2) Preserve current behavior if app folder is writable.
            string appRoot = NormalizePathOrNull(GetAppResourceRoot());
            // The app root must already exist; it is never created, only probed for write access.
            if (!string.IsNullOrEmpty(appRoot)
                && Directory.Exists(appRoot)
                && CanWriteToDirectory(appRoot, createIfMissing: false))
            {
                return appRoot;
            }

            // 3) Fallback to writable local app data module root.
            return GetFallbackUserResourceRoot(createIfMissing);
        }

        /// <summary>
        /// Same result as GetEffectiveModuleRoot, including its settings reload and write probes.
        /// </summary>
        public static string GetUserResourceRoot(bool createIfMissing = true)
        {
            return GetEffectiveModuleRoot(createIfMissing);
        }

        /// <summary>
        /// Builds the same path as the fallback root but never creates it; GetResourceRoots keeps
        /// only one copy.
        /// </summary>
        public static string GetLegacyAppDataResourceRoot()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "Selmelia", "Resources");
        }

        /// <summary>
        /// Answers by writing and deleting a real file, so a read-only, missing or invalid folder,
        /// or any IO error, gives false rather than an exception.
        /// </summary>
        public static bool CanWriteToDirectory(string path, bool createIfMissing = true)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                string root = Path.GetFullPath(path);
                if (createIfMissing)
                {
                    Directory.CreateDirectory(root);
                }
                else if (!Directory.Exists(root))
                {
                    return false;
                }

                // The "N" format gives 32 hex digits with no dashes, so each probe name is unique
                // and cannot clash with another probe or an existing file.
                string probePath = Path.Combine(root, $".selmelia_write_test_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(probePath, "test");
                File.Delete(probePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Roots are produced lazily, so the effective root's settings load and probes run only
        /// when enumeration starts. Duplicates are compared by full path, ignoring case: when
        /// neither Resources nor resources exists, GetAppResourceRoot yields ".../Resources" and
        /// the next entry ".../resources", and only the first is kept.
        /// </summary>
        public static IEnumerable<string> GetResourceRoots()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string rawRoot in EnumerateRootsInternal())
            {
                if (string.IsNullOrWhiteSpace(rawRoot)) continue;
                string full = Path.GetFullPath(rawRoot);
                if (seen.Add(full))
                {
                    yield return full;
                }
            }
        }

        /// <summary>
        /// Null or no segments mean the first existing root itself is returned. An absolute segment
        /// makes Path.Combine drop the root.
        /// </summary>
        public static string ResolveResourcePath(params string[] relativeSegments)
        {
            string relativePath = relativeSegments != null && relativeSegments.Length > 0
                ? Path.Combine(relativeSegments)
                : string.Empty;

            foreach (string root in GetResourceRoots())
            {
                string candidate = string.IsNullOrEmpty(relativePath)
                    ? root
                    : Path.Combine(root, relativePath);

                // A match may be a file or a directory.
                if (File.Exists(candidate) || Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            // Nothing matched, so the path is built under the effective root; that root may be
            // created, but the returned path itself may not exist.
            string preferredRoot = GetEffectiveModuleRoot(createIfMissing: true);
            return string.IsNullOrEmpty(relativePath) ? preferredRoot : Path.Combine(preferredRoot, relativePath);
        }

        /// <summary>
        /// Resolves tool/model paths with backwards compatibility:
        /// - New preferred: {module_root}/tools/... and {module_root}/models/...
        /// - Legacy bundled: {app}/Resources/...
        /// - Legacy install: {LocalAppData}/Selmelia/Resources/...
        /// </summary>
        public static string ResolveToolOrModelPath(params string[] relativeSegments)
        {
            string relativePath = relativeSegments != null && relativeSegments.Length > 0
                ? Path.Combine(relativeSegments)
                : string.Empty;

            // With no segments there is no tools or models subfolder to probe, so the plain lookup
            // is used.
            if (string.IsNullOrEmpty(relativePath))
            {
                return ResolveResourcePath(relativeSegments);
            }

            // Settings are loaded without a try/catch here, so a load failure reaches the caller.
            SettingsData settings = UserSettings.LoadSettings();
            if (!string.IsNullOrEmpty(settings?.CustomModuleInstallPath))
            {
                // The custom path is used as stored: not normalized and not write-checked, since
                // only existence matters for reading. For segments ("a","b.bin") it checks
                // custom/tools/a/b.bin, then custom/models/a/b.bin, then custom/a/b.bin.
                string customRoot = settings.CustomModuleInstallPath;

                string customToolsPath = Path.Combine(customRoot, "tools", relativePath);
                if (File.Exists(customToolsPath) || Directory.Exists(customToolsPath))
                {
                    return customToolsPath;
                }

                string customModelsPath = Path.Combine(customRoot, "models", relativePath);
                if (File.Exists(customModelsPath) || Directory.Exists(customModelsPath))
                {
                    return customModelsPath;
                }

                // If caller already passes "tools/..." or "models/...", keep it.
                string explicitPath = Path.Combine(customRoot, relativePath);
                if (File.Exists(explicitPath) || Directory.Exists(explicitPath))
                {
                    return explicitPath;
                }
            }

            // Each root gets the same three probes in the same order, so a tools match beats a
            // models match within a root, but any match in an earlier root beats both.
            foreach (string root in GetResourceRoots())
            {
                string directToolPath = Path.Combine(root, "tools", relativePath);
                if (File.Exists(directToolPath) || Directory.Exists(directToolPath))
                {
                    return directToolPath;
                }

                string directModelPath = Path.Combine(root, "models", relativePath);
                if (File.Exists(directModelPath) || Directory.Exists(directModelPath))
                {
                    return directModelPath;
                }

                string legacyResourcePath = Path.Combine(root, relativePath);
                if (File.Exists(legacyResourcePath) || Directory.Exists(legacyResourcePath))
                {
                    return legacyResourcePath;
                }
            }

            string effectiveRoot = GetEffectiveModuleRoot(createIfMissing: true);
            // The default lands under tools even when a model was asked for, and the returned path
            // need not exist yet.
            return Path.Combine(effectiveRoot, "tools", relativePath);
        }

        /// <summary>
        /// Creates the whole chain of folders under the effective root and returns it; null
        /// segments yield the root itself.
        /// </summary>
        public static string EnsureUserResourceSubdirectory(params string[] relativeSegments)
        {
            string baseRoot = GetEffectiveModuleRoot(createIfMissing: true);
            string combined = baseRoot;
            if (relativeSegments != null)
            {
                foreach (string segment in relativeSegments)
                {
                    combined = Path.Combine(combined, segment);
                }
            }

            Directory.CreateDirectory(combined);
            return combined;
        }

        private static IEnumerable<string> EnumerateRootsInternal()
        {
            // Order sets lookup priority. The effective root comes first so updated files beat
            // legacy copies. createIfMissing is false so enumeration itself creates no folders,
            // except when the custom path wins, since that check always creates it.
            yield return GetEffectiveModuleRoot(createIfMissing: false);
            yield return GetFallbackUserResourceRoot(createIfMissing: false);
            yield return GetLegacyAppDataResourceRoot();
            yield return GetAppResourceRoot();
            // Listed separately because GetAppResourceRoot returns only one casing.
            yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources");

            // Last-resort legacy location.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The entry is skipped when no desktop folder is reported, as GetFolderPath then
            // returns an empty string.
            if (!string.IsNullOrWhiteSpace(desktop))
            {
                yield return Path.Combine(desktop, "Selmelia", "Resources");
            }
        }

        /// <summary>
        /// Blank input and any path GetFullPath rejects both become null. A relative path is
        /// resolved against the current working directory, so its result depends on where the
        /// process was started.
        /// </summary>
        private static string NormalizePathOrNull(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return null;
            }
        }
    }
}
