/*
 * Keeps a per-user JSON record of installed module versions and install locations, works out which
 * version of a module is installed, and compares it with a module feed fetched over HTTP and
 * cached in memory. Every read loads the whole JSON file afresh. Every write runs load, modify and
 * save inside one lock, so writers in this process do not drop each other's entries. Remote data
 * is read only from the cache, so CheckForModuleUpdatesAsync has to succeed before
 * GetLatestVersion, GetReleaseNotes or GetUpdateStatus report anything beyond NotApplicable.
 * Version lookups fall back on a table of versions for payloads bundled in the installer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Selmelia;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Manages module versions, checks for updates, and handles downloads.
    /// </summary>
    public static class ModuleVersionManager
    {
        // Set SELMELIA_UPDATE_URL env var to override the default version feed.
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// The environment variable is read once, when the class is first used, so changing it
        /// later has no effect until the process restarts.
        /// </summary>
        private static readonly string _versionInfoUrl =
            Environment.GetEnvironmentVariable("SELMELIA_UPDATE_URL")
            ?? "https://updates.example/modules/version_info.json";
        
        /// <summary>
        /// Resolves to a Selmelia folder under the user's local application data; the folder is
        /// created on the first save, not here.
        /// </summary>
        private static readonly string _localVersionFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Selmelia",
            "module_versions.json");

        /// <summary>
        /// Feed cache shared by all callers; null with an expiry of MinValue means nothing has been
        /// fetched yet or the cache was invalidated.
        /// </summary>
        private static RemoteVersionInfo? _cachedRemoteInfo = null;
        private static DateTime _cacheExpiry = DateTime.MinValue;
        /// <summary>
        /// Counted from the last successful fetch; within this window CheckForModuleUpdatesAsync
        /// makes no request.
        /// </summary>
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Serializes the read-modify-write cycles on the version file; only writers take it, and
        /// readers load the file without it.
        /// </summary>
        private static readonly object _fileLock = new();

        /// <summary>
        /// Versions of the payloads shipped inside the installer, keyed case-insensitively by the
        /// same strings GetBundledToolKey returns. ResolveInstalledVersion uses this table for
        /// installs tracked as type "bundled", and it takes precedence over the version stored in
        /// the installation record.
        /// </summary>
        private static readonly Dictionary<string, string> BundledPayloadVersions =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["libreoffice"] = "1.1.0",
                ["ffmpeg"] = FallbackPayloadVersion,
                ["fonttools"] = FallbackPayloadVersion,
                ["potrace"] = FallbackPayloadVersion,
                ["djvu"] = FallbackPayloadVersion,
                ["texconv"] = FallbackPayloadVersion,
                ["rife"] = FallbackPayloadVersion
            };

        /// <summary>
        /// Because it is a const, its value is already set when the dictionary initializer above
        /// reads it, even though it appears later in the class. It is also the answer for any key
        /// missing from the table.
        /// </summary>
        private const string FallbackPayloadVersion = "1.0.0";

        /// <summary>
        /// Runs once before the first member access, so every request, including the first feed
        /// fetch, carries the User-Agent header.
        /// </summary>
        static ModuleVersionManager()
        {
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "Selmelia App");
        }

        // ==================== Installed Version Tracking ====================

        /// <summary>
        /// Gets the installed version of a module from local tracking.
        /// Returns null if not tracked or module is not installed.
        /// </summary>
        public static string? GetInstalledVersion(ModuleManager.ModuleType module)
        {
            // Any failure is logged and reported as null, the same answer as "not tracked", so
            // callers cannot tell the two cases apart.
            try
            {
                var localData = LoadLocalVersionData();
                var key = GetModuleKey(module);
                return ResolveInstalledVersion(localData, key);
            }
            catch (Exception ex)
            {
                LogManager.Log($"ModuleVersionManager: Error getting installed version for {module}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Lookup order: an explicit InstalledVersions entry wins, then the payload version for a
        /// bundled install whose key is in the payload table, then the version recorded with the
        /// installation. For example, with no InstalledVersions entry and an installed
        /// "libreoffice" record of type "bundled" with version "2.0", the result is "1.1.0", not
        /// "2.0".
        /// </summary>
        private static string? ResolveInstalledVersion(LocalVersionData data, string key)
        {
            if (data == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            if (data.InstalledVersions.TryGetValue(key, out var version) && !string.IsNullOrWhiteSpace(version))
            {
                return version;
            }

            // TryGetValue leaves installInfo null when the key is missing, and the
            // null-conditional checks below rely on that.
            data.Installations.TryGetValue(key, out var installInfo);

            if (installInfo?.Installed == true &&
                string.Equals(installInfo.Type, "bundled", StringComparison.OrdinalIgnoreCase) &&
                BundledPayloadVersions.ContainsKey(key))
            {
                return GetBundledVersion(key);
            }

            // Reached for non-bundled installs, uninstalled records, and bundled keys that are not
            // in the payload table.
            if (!string.IsNullOrWhiteSpace(installInfo?.Version))
            {
                return installInfo.Version;
            }

            return null;
        }

        /// <summary>
        /// Sets the installed version for a module.
        /// </summary>
        public static void SetInstalledVersion(ModuleManager.ModuleType module, string version)
        {
            try
            {
                // Load and save must stay in the same lock; otherwise two writers could each load
                // the old file, and the second save would drop the first writer's entry.
                lock (_fileLock)
                {
                    var localData = LoadLocalVersionData();
                    var key = GetModuleKey(module);
                    // Overwrites any earlier value. The key is the same string GetModuleKey
                    // produces for reads, so reads and writes line up.
                    localData.InstalledVersions[key] = version;
                    SaveLocalVersionData(localData);
                }
                LogManager.Log($"ModuleVersionManager: Set installed version for {module}: {version}");
            }
            catch (Exception ex)
            {
                LogManager.Log($"ModuleVersionManager: Error setting installed version for {module}: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes tracking for a module (when uninstalled).
        /// </summary>
        public static void RemoveInstalledVersion(ModuleManager.ModuleType module)
        {
            try
            {
                lock (_fileLock)
                {
                    var localData = LoadLocalVersionData();
                    var key = GetModuleKey(module);
                    // The file is rewritten only when an entry was actually removed.
                    if (localData.InstalledVersions.Remove(key))
                    {
                        SaveLocalVersionData(localData);
                        LogManager.Log($"ModuleVersionManager: Removed version tracking for {module}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Log($"ModuleVersionManager: Error removing version for {module}: {ex.Message}");
            }
        }

        /// <summary>
        /// A missing file, an unreadable file, malformed JSON and a JSON null all yield an empty
        /// LocalVersionData. Because writers save what they loaded, a write that follows a failed
        /// load replaces the file with only the entries that write adds.
        /// </summary>
        private static LocalVersionData LoadLocalVersionData()
        {
            try
            {
                if (File.Exists(_localVersionFilePath))
                {
                    var json = File.ReadAllText(_localVersionFilePath);
                    // LocalVersionData has no JsonProperty attributes, so its keys on disk are the
                    // property names "InstalledVersions" and "Installations".
                    return JsonConvert.DeserializeObject<LocalVersionData>(json) ?? new LocalVersionData();
                }
            }
            catch (Exception ex)
            {
                LogManager.Log($"ModuleVersionManager: Error loading local version data: {ex.Message}");
            }
            return new LocalVersionData();
        }

        /// <summary>
        /// Errors are logged here and not rethrown, so the callers' own catch blocks never see a
        /// failed write.
        /// </summary>
        private static void SaveLocalVersionData(LocalVersionData data)
        {
            try
            {
                var directory = Path.GetDirectoryName(_localVersionFilePath);
                if (!Directory.Exists(directory))
                {
                    // The path is built from a folder and a file name, so it always has a parent
                    // directory, which is why the null-forgiving operator is used.
                    Directory.CreateDirectory(directory!);
                }

                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                // Each save rewrites the whole file.
                File.WriteAllText(_localVersionFilePath, json);
            }
            catch (Exception ex)
            {
                LogManager.Log($"ModuleVersionManager: Error saving local version data: {ex.Message}");
            }
        }

        // ==================== Install/Uninstall Tracking ====================

        /// <summary>
        /// Track that a module has been installed with its path and version.
        /// This provides more resilient detection than filesystem checks alone.
        /// </summary>
        public static void TrackInstallation(string key, string path, string? version = null, string type = "bundled")
        {
            try
            {
                lock (_fileLock)
                {
                    var localData = LoadLocalVersionData();
                    // Replaces any previous record for the key as a whole, so a reinstall resets
                    // path, version, type and timestamp. InstalledAt is stored in UTC.
                    localData.Installations[key] = new ModuleInstallInfo
                    {
                        Installed = true,
                        Path = path,
                        Version = version,
                        InstalledAt = DateTime.UtcNow,
                        Type = type
                    };
                    SaveLocalVersionData(localData);
                }
                LogManager.Log($"ModuleVersionManager: Tracked installation of {key} at {path}");
            }
            catch (Exception ex)
            {
                LogManager.Log($"ModuleVersionManager: Error tracking installation of {key}: {ex.Message}");
            }
        }

        /// <summary>
        /// Mark a module as uninstalled in the tracking data.
        /// </summary>
        public static void TrackUninstallation(string key)
        {
            try
            {
                lock (_fileLock)
                {
                    var localData = LoadLocalVersionData();
                    if (localData.Installations.TryGetValue(key, out var info))
                    {
                        // The record is kept with Installed set to false and no path, rather than
                        // deleted, so its version and type survive. Unknown keys are left alone
                        // and nothing is written.
                        info.Installed = false;
                        info.Path = null;
                        SaveLocalVersionData(localData);
                        LogManager.Log($"ModuleVersionManager: Tracked uninstallation of {key}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Log($"ModuleVersionManager: Error tracking uninstallation of {key}: {ex.Message}");
            }
        }

        /// <summary>
        /// Get the tracked installation info for a module.
        /// Returns null if not tracked.
        /// </summary>
        public static ModuleInstallInfo? GetInstallInfo(string key)
        {
            try
            {
                var localData = LoadLocalVersionData();
                // Returns an object from a fresh load, so changing it does not change the file.
                return localData.Installations.TryGetValue(key, out var info) ? info : null;
            }
            catch (Exception ex)
            {
                LogManager.Log($"ModuleVersionManager: Error getting install info for {key}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Check if a module is tracked as installed (tracking file says installed).
        /// </summary>
        public static bool IsTrackedAsInstalled(string key)
        {
            var info = GetInstallInfo(key);
            // Both conditions are needed: TrackUninstallation clears the path and sets Installed
            // to false, and a record with Installed true but no path still counts as not
            // installed.
            return info?.Installed == true && !string.IsNullOrEmpty(info.Path);
        }

        /// <summary>
        /// Validate that a tracked installation still exists on disk.
        /// Optionally provide a verification file to check for.
        /// </summary>
        public static bool ValidateInstallation(string key, string? verificationFile = null)
        {
            var info = GetInstallInfo(key);
            // Untracked, uninstalled or pathless records fail here without touching the file.
            if (info == null || !info.Installed || string.IsNullOrEmpty(info.Path))
                return false;

            // If verification file is provided, check for it; otherwise check directory exists
            if (!string.IsNullOrEmpty(verificationFile))
            {
                // When a verification file is given, only that file is checked; a directory that
                // exists without it still counts as gone.
                if (File.Exists(Path.Combine(info.Path, verificationFile)))
                    return true;
            }
            else if (Directory.Exists(info.Path))
            {
                return true;
            }

            // Installation no longer exists, update tracking
            TrackUninstallation(key);
            // Reached only after a failed check, once the record has been marked uninstalled, so
            // validation has a write side effect.
            return false;
        }

        /// <summary>
        /// Validate all tracked installations and update tracking for any that no longer exist.
        /// Call this at startup for resilient module detection.
        /// </summary>
        public static void ValidateInstalledModules()
        {
            try
            {
                // Works on a snapshot loaded once. Records found missing are untracked after the
                // loop, and each of those calls reloads and saves the file under the lock.
                var data = LoadLocalVersionData();
                var toUntrack = new List<string>();

                // Known verification files for each module type
                var verificationFiles = new Dictionary<string, string>
                {
                    { "ffmpeg", Path.Combine("bin", "ffmpeg.exe") },
                    { "fonttools", "fonttools.exe" },
                    { "potrace", "potrace.exe" },
                    { "libreoffice", Path.Combine("program", "soffice.com") },
                    { "texconv", "texconv.exe" },
                    { "rife", "fast.cfm" }
                };

                // Keys without a verification entry, such as "djvu", pass on the existence check
                // alone. Keys are matched case-sensitively here, unlike in the payload table.
                foreach (var kvp in data.Installations)
                {
                    if (kvp.Value.Installed && !string.IsNullOrEmpty(kvp.Value.Path))
                    {
                        // First check if directory/file exists at all
                        if (!Directory.Exists(kvp.Value.Path) && !File.Exists(kvp.Value.Path))
                        {
                            // The tracked path may be a directory or a single file; the record is
                            // dropped only when neither exists, before any verification file is
                            // checked.
                            toUntrack.Add(kvp.Key);
                            continue;
                        }

                        // Then validate the verification file if we know it
                        if (verificationFiles.TryGetValue(kvp.Key, out var verifyFile))
                        {
                            // For example, an "ffmpeg" record passes only if bin\ffmpeg.exe exists
                            // under its tracked path.
                            bool fileExists = File.Exists(Path.Combine(kvp.Value.Path, verifyFile));

                            // Check alternative names for fonttools
                            if (!fileExists && kvp.Key == "fonttools")
                            {
                                // fonttools counts as present under either executable name.
                                fileExists = File.Exists(Path.Combine(kvp.Value.Path, "font_tools.exe"));
                            }

                            if (!fileExists)
                            {
                                toUntrack.Add(kvp.Key);
                            }
                        }
                    }
                }

                // Untrack modules that no longer exist
                foreach (var key in toUntrack)
                {
                    // Untracking waits until the scan finishes, so the snapshot being enumerated
                    // is not changed while it is read.
                    TrackUninstallation(key);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Static helper to get module key from ModuleType enum.
        /// </summary>
        internal static string GetModuleKey(ModuleManager.ModuleType module)
        {
            // These keys are the strings stored in the JSON file. Types without an explicit arm
            // use their lowercased enum name, so renaming such an enum member changes its key and
            // leaves its stored data under the old key.
            return module switch
            {
                ModuleManager.ModuleType.Upscaler => "upscaler",
                ModuleManager.ModuleType.LibreOffice => "libreoffice",
                ModuleManager.ModuleType.EbookConverter => "ebook",
                ModuleManager.ModuleType.OCR => "ocr",
                ModuleManager.ModuleType.Inkscape => "inkscape",
                ModuleManager.ModuleType.Whisper => "whisper",
                ModuleManager.ModuleType.RemoveBackground => "rembg",
                ModuleManager.ModuleType.Demucs => "demucs",
                _ => module.ToString().ToLowerInvariant()
            };
        }

        /// <summary>
        /// Get the local module key corresponding to an embedded runtime payload.
        /// </summary>
        public static string GetBundledToolKey(ToolExtractionService.BundledTool tool)
        {
            // These keys match those in BundledPayloadVersions and in the verification table of
            // ValidateInstalledModules, which ties a bundled tool to its tracking record.
            return tool switch
            {
                ToolExtractionService.BundledTool.FFmpeg => "ffmpeg",
                ToolExtractionService.BundledTool.FontTools => "fonttools",
                ToolExtractionService.BundledTool.Potrace => "potrace",
                ToolExtractionService.BundledTool.LibreOffice => "libreoffice",
                ToolExtractionService.BundledTool.Djvu => "djvu",
                ToolExtractionService.BundledTool.Texconv => "texconv",
                ToolExtractionService.BundledTool.Rife => "rife",
                _ => tool.ToString().ToLowerInvariant()
            };
        }

        /// <summary>
        /// Get the version represented by the payload embedded in the installer.
        /// </summary>
        public static string GetBundledVersion(string key)
        {
            // Blank keys, unknown keys and blank table entries all fall through to
            // FallbackPayloadVersion, so this never returns null. For example, "LibreOffice" gives
            // "1.1.0" because the table ignores case, while "whisper" gives "1.0.0".
            if (!string.IsNullOrWhiteSpace(key) &&
                BundledPayloadVersions.TryGetValue(key, out var payloadVersion) &&
                !string.IsNullOrWhiteSpace(payloadVersion))
            {
                return payloadVersion;
            }

            return FallbackPayloadVersion;
        }

        public static string GetBundledVersion(ToolExtractionService.BundledTool tool)
        {
            return GetBundledVersion(GetBundledToolKey(tool));
        }

        public static string GetBundledVersion(ModuleManager.ModuleType module)
        {
            return GetBundledVersion(GetModuleKey(module));
        }

        // ==================== Version Checking ====================

        /// <summary>
        /// Checks if module updates are available from the remote version feed.
        /// </summary>
        public static async Task<bool> CheckForModuleUpdatesAsync()
        {
            try
            {
                // A live cache returns true at once without a request, and the cached content is
                // not checked again.
                if (_cachedRemoteInfo != null && DateTime.Now < _cacheExpiry)
                    return true;

                var response = await _httpClient.GetAsync(_versionInfoUrl);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // If the body is a JSON null, the cache becomes null but the method still
                    // returns true and sets the expiry. The next call then fetches again, because
                    // the cache check needs a non-null value.
                    _cachedRemoteInfo = JsonConvert.DeserializeObject<RemoteVersionInfo>(json);
                    // Uses local time, like the check above; both sides must use the same clock.
                    _cacheExpiry = DateTime.Now.Add(CacheLifetime);
                    return true;
                }
                // A non-success status leaves the previous cache and expiry untouched.
                return false;
            }
            catch (Exception ex)
            {
                LogManager.Log($"Error checking module updates: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets the latest version of a module from remote.
        /// </summary>
        public static string? GetLatestVersion(ModuleManager.ModuleType module)
        {
            try
            {
                // Reads only the cache, never the network. Returns null when nothing was fetched,
                // when the feed has no modules section, or when the module key is absent.
                if (_cachedRemoteInfo?.Modules == null) return null;
                var key = GetModuleKey(module);
                return _cachedRemoteInfo.Modules.TryGetValue(key, out var info) ? info.Version : null;
            }
            catch (Exception ex)
            {
                LogManager.Log($"Error getting latest version: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Gets the release notes for a module update.
        /// </summary>
        public static string? GetReleaseNotes(ModuleManager.ModuleType module)
        {
            try
            {
                if (_cachedRemoteInfo?.Modules == null) return null;
                var key = GetModuleKey(module);
                return _cachedRemoteInfo.Modules.TryGetValue(key, out var info) ? info.ReleaseNotes : null;
            }
            catch (Exception ex)
            {
                LogManager.Log($"Error getting release notes: {ex.Message}");
                return null;
            }
        }

        public static ModuleUpdateStatus GetUpdateStatus(ModuleManager.ModuleType module)
        {
            try
            {
                // Order matters: a module that ModuleManager does not report as installed is
                // NotApplicable even if it is tracked, and a missing remote version outranks a
                // missing installed version.
                if (!ModuleManager.IsModuleInstalled(module)) return ModuleUpdateStatus.NotApplicable;
                var installed = GetInstalledVersion(module);
                var latest = GetLatestVersion(module);
                if (string.IsNullOrEmpty(latest)) return ModuleUpdateStatus.NotApplicable;
                if (string.IsNullOrEmpty(installed)) return ModuleUpdateStatus.VersionUnknown;
                // Compares numerically when both strings parse: installed "1.9.0" against latest
                // "1.10.0" gives UpdateAvailable, which plain string comparison would get wrong.
                // An installed version newer than the feed's version counts as UpToDate.
                if (Version.TryParse(installed, out var installedVer) && Version.TryParse(latest, out var latestVer))
                    return latestVer > installedVer ? ModuleUpdateStatus.UpdateAvailable : ModuleUpdateStatus.UpToDate;
                // Fallback for strings that Version cannot parse, such as "1.0-beta": any
                // difference at all is treated as an available update.
                return string.Equals(installed, latest, StringComparison.OrdinalIgnoreCase)
                    ? ModuleUpdateStatus.UpToDate
                    : ModuleUpdateStatus.UpdateAvailable;
            }
            catch (Exception ex)
            {
                LogManager.Log($"Error getting module update status: {ex.Message}");
                return ModuleUpdateStatus.NotApplicable;
            }
        }

        public static bool IsUpdateAvailable(ModuleManager.ModuleType module)
        {
            return GetUpdateStatus(module) == ModuleUpdateStatus.UpdateAvailable;
        }

        public static bool ShouldOfferUpdate(ModuleManager.ModuleType module)
        {
            var status = GetUpdateStatus(module);
            // Modules whose installed version is unknown are offered an update too, since the
            // installed copy cannot be shown to be current.
            return status == ModuleUpdateStatus.UpdateAvailable || status == ModuleUpdateStatus.VersionUnknown;
        }

        public static void InvalidateCache()
        {
            // Forces the next CheckForModuleUpdatesAsync to fetch; until then, latest versions and
            // release notes read as null.
            _cachedRemoteInfo = null;
            _cacheExpiry = DateTime.MinValue;
        }

        // ==================== Data Classes ====================

        public class ModuleVersionInfo
        {
            [JsonProperty("version")]
            public string? Version { get; set; }

            [JsonProperty("releaseNotes")]
            public string? ReleaseNotes { get; set; }
        }

        /// <summary>
        /// Shape of the remote feed. The top-level version maps to AppVersion, and only Modules is
        /// read here, keyed by the strings GetModuleKey produces.
        /// </summary>
        private class RemoteVersionInfo
        {
            [JsonProperty("version")]
            public string? AppVersion { get; set; }

            [JsonProperty("releaseNotes")]
            public string? ReleaseNotes { get; set; }

            [JsonProperty("downloadUrl")]
            public string? DownloadUrl { get; set; }

            [JsonProperty("modules")]
            public Dictionary<string, ModuleVersionInfo>? Modules { get; set; }
        }

        /// <summary>
        /// Root of the local JSON file. Both dictionaries start empty, so a fresh object can be
        /// written to without null checks.
        /// </summary>
        private class LocalVersionData
        {
            public Dictionary<string, string> InstalledVersions { get; set; } = new();
            public Dictionary<string, ModuleInstallInfo> Installations { get; set; } = new();
        }

        /// <summary>
        /// Record stored on disk for each tracked key; the JsonProperty attributes give it
        /// camelCase names in the file.
        /// </summary>
        public class ModuleInstallInfo
        {
            [JsonProperty("installed")]
            public bool Installed { get; set; }

            [JsonProperty("path")]
            public string? Path { get; set; }

            [JsonProperty("version")]
            public string? Version { get; set; }

            [JsonProperty("installedAt")]
            public DateTime? InstalledAt { get; set; }

            [JsonProperty("type")]
            public string? Type { get; set; }
        }
    }

    public enum ModuleUpdateStatus
    {
        /// <summary>
        /// Not installed, no remote version known, or an error occurred while checking.
        /// </summary>
        NotApplicable,
        /// <summary>
        /// Installed and listed in the feed, but no installed version could be resolved.
        /// </summary>
        VersionUnknown,
        UpdateAvailable,
        UpToDate
    }
}
