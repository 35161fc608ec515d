/*
 * Checks a remote update location for a newer build and registers a per-user URL protocol handler
 * for the app. CheckForUpdates reads the running assembly's file version and passes it to
 * FallbackCheckForUpdates. That method fetches each manifest candidate in turn, deserializes it
 * into VersionInfo, picks the first applicable important message and compares versions; if no
 * manifest gives a result, it parses the last line of a RELEASES file instead. A newer version
 * gets a download URL adjusted for 32-bit systems and, for store builds, replaced by a probed
 * installer URL. Every outcome, failures included, comes back as an UpdateInfo rather than an
 * exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Selmelia.Utilities
{
    public class AppUpdater
    {
        /// <summary>
        /// Shared by every instance and by the static UrlExistsAsync; created once in the static
        /// constructor so connections are reused across checks and probes.
        /// </summary>
        private static readonly HttpClient _httpClient;
        /// <summary>
        /// Base URL for manifests, RELEASES and the default download link; the environment variable
        /// overrides the built-in value. Trailing slashes are trimmed wherever it is joined with a
        /// file name.
        /// </summary>
        private readonly string _updateUrl = Environment.GetEnvironmentVariable("SELMELIA_UPDATE_URL")
                                             ?? "https://updates.example/app/";
        /// <summary>
        /// Primary manifest file name, overridable by environment variable; GetManifestCandidates
        /// adds the default name as a second try when this differs from it.
        /// </summary>
        private readonly string _versionManifestFile = Environment.GetEnvironmentVariable("SELMELIA_UPDATE_MANIFEST")
                                                       ?? "version_info.json";

        static AppUpdater()
        {
            // The 30-second timeout bounds every GET and HEAD made by this class, including each
            // of the store-URL probes.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            // Sent on every request made through the shared client.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "Selmelia App");
        }

        /// <summary>
        /// Never throws: any exception is caught and reported through ErrorMessage with
        /// UpdateAvailable false.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdates()
        {
            try
            {
                // Get current version
                var asm = Assembly.GetExecutingAssembly();

                // Reads AssemblyFileVersionAttribute rather than the assembly version; when the
                // attribute is absent, the fixed string after ?? is used so the comparison can
                // still proceed.
                string currentVersion = asm
                    .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)
                    .OfType<AssemblyFileVersionAttribute>()
                    .FirstOrDefault()?.Version ?? "1.2.0.0";

                return await FallbackCheckForUpdates(currentVersion);
            }
            catch (Exception ex)
            {
                return new UpdateInfo
                {
                    UpdateAvailable = false,
                    ErrorMessage = $"Update check failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Tries each manifest candidate in order and returns on the first one that deserializes to
        /// a non-null object; a non-success status, a null result or malformed JSON moves on to the
        /// next candidate. If none returns, the RELEASES file is used, and if that yields nothing
        /// comparable, a generic error result is returned. An exception from a request, such as a
        /// timeout, is not limited to one candidate: it ends the whole check through the outer
        /// catch.
        /// </summary>
        private async Task<UpdateInfo> FallbackCheckForUpdates(string currentVersion)
        {
            try
            {
                foreach (var manifestFile in GetManifestCandidates())
                {
                    // Joins base and file name with exactly one slash: a base ending in '/' and a
                    // name starting with '/' still give base/name.
                    string versionUrl = $"{_updateUrl.TrimEnd('/')}/{manifestFile.TrimStart('/')}";
                    var versionResponse = await _httpClient.GetAsync(versionUrl);
                    // A non-success status such as 404 skips to the next candidate without reading
                    // the body.
                    if (!versionResponse.IsSuccessStatusCode)
                        continue;

                    string versionContent = await versionResponse.Content.ReadAsStringAsync();
                    try
                    {
                        // A JSON body of null, or an empty body, yields null here and falls
                        // through to the next candidate; malformed JSON throws JsonException,
                        // which is caught below.
                        var versionInfo = JsonConvert.DeserializeObject<VersionInfo>(versionContent);
                        if (versionInfo != null)
                        {
                            string latestVersion = versionInfo.Version;
                            // Computed before version parsing so the message is still returned
                            // when the versions can't be compared.
                            var importantMessage = GetApplicableImportantMessage(versionInfo, currentVersion);

                            // Plain Version.TryParse is used here, unlike the message filters, so
                            // a version with a '-' or '+' suffix, a single-part version or a
                            // missing version field gives the invalid-format result. That result
                            // is returned at once, without trying other candidates or RELEASES.
                            if (!Version.TryParse(currentVersion, out var current) ||
                                !Version.TryParse(latestVersion, out var latest))
                            {
                                return new UpdateInfo
                                {
                                    UpdateAvailable = false,
                                    CurrentVersion = currentVersion,
                                    ErrorMessage = "Invalid version format",
                                    ImportantMessage = importantMessage
                                };
                            }

                            if (latest > current)
                            {
                                // A missing or blank downloadUrl in the manifest falls back to the
                                // base update URL.
                                string downloadUrl = string.IsNullOrWhiteSpace(versionInfo.DownloadUrl)
                                    ? _updateUrl
                                    : versionInfo.DownloadUrl;

                                string adjustedDownloadUrl = AdjustUrlForPlatform(downloadUrl);

                                // Microsoft Store build: ALWAYS provide the versioned .exe
                                string? msDownloadUrl = await GetMsStoreDownloadUrlAsync(latestVersion);
                                // A found store URL replaces the platform-adjusted one entirely;
                                // otherwise the manifest-derived URL stays.
                                if (msDownloadUrl != null)
                                    adjustedDownloadUrl = msDownloadUrl;

                                return new UpdateInfo
                                {
                                    UpdateAvailable = true,
                                    CurrentVersion = currentVersion,
                                    NewVersion = latestVersion,
                                    ReleaseNotes = versionInfo.ReleaseNotes ?? "Update available. See website for details.",
                                    DownloadUrl = adjustedDownloadUrl,
                                    ImportantMessage = importantMessage
                                };
                            }

                            // Reached when the manifest version is equal or older; later
                            // candidates and RELEASES are not consulted.
                            return new UpdateInfo
                            {
                                UpdateAvailable = false,
                                CurrentVersion = currentVersion,
                                ImportantMessage = importantMessage
                            };
                        }
                    }
                    catch (JsonException)
                    {
                        // If JSON parsing fails, try the next manifest candidate.
                        continue;
                    }
                }

                // Final fallback: check if RELEASES file exists
                string releasesUrl = $"{_updateUrl.TrimEnd('/')}/RELEASES";
                // Only reached when no manifest candidate returned a result.
                var releasesResponse = await _httpClient.GetAsync(releasesUrl);

                if (releasesResponse.IsSuccessStatusCode)
                {
                    // If we can access the releases file, assume there might be an update
                    // Try to parse the RELEASES file to get the latest version
                    string releasesContent = await releasesResponse.Content.ReadAsStringAsync();
                    // Splitting on both CR and LF with empty entries removed handles either line
                    // ending and ignores blank trailing lines.
                    string[] lines = releasesContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    
                    if (lines.Length > 0)
                    {
                        // Last line is typically the latest version (SHA1 filename)
                        string[] parts = lines.Last().Split(' ');
                        // Expects space-separated fields with the file name second; a line with
                        // fewer fields leads to the generic error result.
                        if (parts.Length >= 2)
                        {
                            // For 'Selmelia-1.4.2-full.nupkg', the first '-' is at index 8, so
                            // versionStart is 9; the next '-' is at 14, giving a substring of
                            // length 5, '1.4.2'.
                            string latestFile = parts[1];
                            // Extract version from filename (format: Selmelia-version-full.nupkg)
                            int versionStart = latestFile.IndexOf('-') + 1;
                            int versionEnd = latestFile.IndexOf('-', versionStart);
                            // With no '-', IndexOf returns -1 and versionStart becomes 0; with
                            // only one '-', versionEnd is -1. Both cases are rejected here.
                            if (versionStart > 0 && versionEnd > versionStart)
                            {
                                string latestVersion = latestFile.Substring(versionStart, versionEnd - versionStart);
                                
                                // If either version fails to parse, control falls through to the
                                // generic error result instead of reporting an invalid format.
                                if (Version.TryParse(currentVersion, out var current) && 
                                    Version.TryParse(latestVersion, out var latest))
                                {
                                    if (latest > current)
                                    {
                                        // RELEASES carries no per-release download link, so the
                                        // base update URL is adjusted instead.
                                        string adjustedDownloadUrl = AdjustUrlForPlatform(_updateUrl);
                                        
                                        // Microsoft Store build: ALWAYS provide the versioned .exe
                                        string? msDownloadUrl = await GetMsStoreDownloadUrlAsync(latestVersion);
                                        if (msDownloadUrl != null)
                                            adjustedDownloadUrl = msDownloadUrl;
                                        
                                        // RELEASES has no release notes or important message, so a
                                        // fixed note is used and ImportantMessage stays null.
                                        return new UpdateInfo
                                        {
                                            UpdateAvailable = true,
                                            CurrentVersion = currentVersion,
                                            NewVersion = latestVersion,
                                            ReleaseNotes = "Update available. See website for details.",
                                            DownloadUrl = adjustedDownloadUrl
                                        };
                                    }
                                    else
                                    {
                                        return new UpdateInfo
                                        {
                                            UpdateAvailable = false,
                                            CurrentVersion = currentVersion
                                        };
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached when neither the manifests nor RELEASES gave a comparable version,
                // including when RELEASES returned a non-success status.
                return new UpdateInfo
                {
                    UpdateAvailable = false,
                    CurrentVersion = currentVersion,
                    ErrorMessage = "Could not retrieve update information"
                };
            }
            catch (Exception ex)
            {
                return new UpdateInfo
                {
                    UpdateAvailable = false,
                    CurrentVersion = currentVersion,
                    ErrorMessage = $"Fallback update check failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Returns the configured manifest name first and the default name second, so a missing or
        /// malformed custom manifest still falls back to the default; a blank setting is treated as
        /// the default. When the primary already equals the default, ignoring case, a single entry
        /// is returned so the same file isn't fetched twice.
        /// </summary>
        private string[] GetManifestCandidates()
        {
            var primary = string.IsNullOrWhiteSpace(_versionManifestFile)
                ? "version_info.json"
                : _versionManifestFile;

            if (string.Equals(primary, "version_info.json", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { primary };
            }

            return new[]
            {
                primary,
                "version_info.json"
            };
        }

        /// <summary>
        /// Only performs the synchronous protocol registration; awaiting a completed task keeps the
        /// async signature without yielding.
        /// </summary>
        public async Task SetupUpdateEvents()
        {
            EnsureProtocolRegistration();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Registers the protocol against the running executable's path and skips when that path
        /// can't be read or doesn't exist. Any exception is swallowed, so callers never see a
        /// failure.
        /// </summary>
        private void EnsureProtocolRegistration()
        {
            try
            {
                var exePath = Process.GetCurrentProcess()?.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                    return;

                RegisterAppProtocol("selmelia", "Selmelia", exePath);
            }
            catch (Exception)
            {
                // Non-critical if protocol registration fails.
            }
        }

        /// <summary>
        /// Writes under HKEY_CURRENT_USER\Software\Classes, which affects only the current user.
        /// CreateSubKey opens the key if it already exists, so each call overwrites the values with
        /// the current executable path.
        /// </summary>
        private void RegisterAppProtocol(string protocol, string protocolName, string exePath)
        {
            try
            {
                if (!File.Exists(exePath))
                    return;

                using var key = Registry.CurrentUser.CreateSubKey($"SOFTWARE\\Classes\\{protocol}");
                // The default value 'URL:<name>' plus an empty 'URL Protocol' value mark the key
                // as a URL protocol handler for Windows.
                key.SetValue("", $"URL:{protocolName}");
                key.SetValue("URL Protocol", "");

                using var defaultIcon = key.CreateSubKey("DefaultIcon");
                // The icon is taken from resource index 1 of the executable.
                defaultIcon.SetValue("", $"{exePath},1");

                using var command = key.CreateSubKey(@"shell\open\command");
                // Windows substitutes the invoked URL for %1; both the path and the argument are
                // quoted so spaces survive.
                command.SetValue("", $"\"{exePath}\" \"%1\"");
            }
            catch (Exception)
            {
                // Best-effort registration only.
            }
        }

        /// <summary>
        /// On a 32-bit OS, rewrites every 'x64' substring to 'x86', so a name ending Setup-x64.exe
        /// becomes Setup-x86.exe; on a 64-bit OS the URL is returned unchanged. The replacement is
        /// plain text and applies anywhere in the URL.
        /// </summary>
        private string AdjustUrlForPlatform(string url)
        {
            // Check if we're on a 64-bit OS
            if (!Environment.Is64BitOperatingSystem)
            {
                // Replace x64 with x86 for 32-bit systems
                return url.Replace("x64", "x86");
            }
            return url;
        }

        /// <summary>
        /// Checks the importantMessages array first and the single importantMessage last, returning
        /// the first entry that applies to the current version. Array entries therefore take
        /// priority, and null is returned when none applies.
        /// </summary>
        private AppUpdater.ImportantMessageInfo? GetApplicableImportantMessage(VersionInfo versionInfo, string currentVersion)
        {
            if (versionInfo == null)
                return null;

            var candidates = (versionInfo.ImportantMessages ?? Array.Empty<ImportantMessageInfo>())
                .Concat(versionInfo.ImportantMessage != null
                    ? new[] { versionInfo.ImportantMessage }
                    : Array.Empty<ImportantMessageInfo>());

            foreach (var message in candidates)
            {
                if (IsImportantMessageApplicable(message, currentVersion))
                    return message;
            }

            return null;
        }

        /// <summary>
        /// Filters run in order and the first failing one rejects the message. An explicit enabled
        /// false disables it, while a missing value counts as enabled. Blank display text, an
        /// unparseable current version, a date outside the window or an excluded version also
        /// reject. A non-empty versions list then decides alone and ignores min and max; otherwise
        /// the min and max bounds are inclusive, and an unparseable bound rejects rather than being
        /// ignored.
        /// </summary>
        private static bool IsImportantMessageApplicable(ImportantMessageInfo? message, string currentVersion)
        {
            if (message == null)
                return false;

            if (message.Enabled == false)
                return false;

            if (string.IsNullOrWhiteSpace(message.DisplayMessage))
                return false;

            if (!TryParseNormalizedVersion(currentVersion, out var current))
                return false;

            if (!IsWithinMessageDateWindow(message))
                return false;

            if (ContainsVersion(message.ExcludeVersions, current))
                return false;

            if (message.Versions != null && message.Versions.Length > 0)
                return ContainsVersion(message.Versions, current);

            if (!string.IsNullOrWhiteSpace(message.MinVersion))
            {
                if (!TryParseNormalizedVersion(message.MinVersion, out var min))
                    return false;
                if (current < min)
                    return false;
            }

            if (!string.IsNullOrWhiteSpace(message.MaxVersion))
            {
                if (!TryParseNormalizedVersion(message.MaxVersion, out var max))
                    return false;
                if (current > max)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A start or end that is present but unparseable rejects the message, while a missing one
        /// leaves that side open. Both bounds are inclusive: a message starting exactly now is
        /// shown.
        /// </summary>
        private static bool IsWithinMessageDateWindow(ImportantMessageInfo? message)
        {
            var now = DateTimeOffset.UtcNow;

            if (!string.IsNullOrWhiteSpace(message.StartsAtUtc))
            {
                if (!DateTimeOffset.TryParse(message.StartsAtUtc, out var start))
                    return false;
                if (now < start.ToUniversalTime())
                    return false;
            }

            if (!string.IsNullOrWhiteSpace(message.EndsAtUtc))
            {
                if (!DateTimeOffset.TryParse(message.EndsAtUtc, out var end))
                    return false;
                if (now > end.ToUniversalTime())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True when any entry normalizes to a version equal to current. Unparseable entries are
        /// skipped rather than failing the check, and a null or empty list matches nothing, so an
        /// absent exclude list excludes nothing.
        /// </summary>
        private static bool ContainsVersion(string[]? versions, Version? current)
        {
            if (versions == null || versions.Length == 0)
                return false;

            foreach (var item in versions)
            {
                if (TryParseNormalizedVersion(item, out var version) &&
                    version == current)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryParseNormalizedVersion(string? versionText, out Version version)
        {
            version = null!;

            if (string.IsNullOrWhiteSpace(versionText))
                return false;

            var normalized = versionText.Trim();
            // Strips a pre-release or build suffix: ' 2.1.0-beta+5 ' becomes '2.1.0' after
            // trimming and cutting at the '-'.
            var suffixIndex = normalized.IndexOfAny(new[] { '-', '+' });
            if (suffixIndex >= 0)
                normalized = normalized.Substring(0, suffixIndex);

            if (!Version.TryParse(normalized, out var parsed))
                return false;

            version = new Version(
                Math.Max(0, parsed.Major),
                Math.Max(0, parsed.Minor),
                Math.Max(0, parsed.Build),
                Math.Max(0, parsed.Revision));
            return true;
        }

        // ── Microsoft Store helpers ───────────────────────────────────────────────

        private async Task<string?> GetMsStoreDownloadUrlAsync(string newVersion)
        {
            // Returns null immediately unless MsStoreDetector.IsMsStoreBuild is true, so other
            // builds keep the manifest or base URL.
            if (!MsStoreDetector.IsMsStoreBuild())
                return null;

            // Architecture follows the OS, not the process, matching AdjustUrlForPlatform.
            string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";

            // Probes the exact version first, then up to 20 successors from IncrementVersion, and
            // returns the first URL whose HEAD succeeds. For example, target 1.4.19 tries 1.4.19,
            // 1.4.20, 1.5.0, 1.5.1 and so on up to 1.5.18. An unparseable version, or no hit,
            // yields null.
            if (Version.TryParse(newVersion, out var targetVersion))
            {
                string url = BuildMsDownloadUrl(targetVersion, arch);
                if (await UrlExistsAsync(url))
                    return url;

                var probedVersion = targetVersion;
                for (int i = 0; i < 20; i++)
                {
                    probedVersion = IncrementVersion(probedVersion);
                    url = BuildMsDownloadUrl(probedVersion, arch);
                    if (await UrlExistsAsync(url))
                        return url;
                }

                string verStr = $"{targetVersion.Major}.{targetVersion.Minor}.{targetVersion.Build}";
                url = $"https://downloads.example/microsoft/app/{verStr}/Setup-{arch}.exe";
                if (await UrlExistsAsync(url))
                    return url;
            }

            return null;
        }

        private static string BuildMsDownloadUrl(Version version, string arch)
        {
            string verStr = $"{version.Major}.{version.Minor}.{version.Build}";
            return $"https://downloads.example/microsoft/app/{verStr}/Setup-{arch}.exe";
        }

        private static Version IncrementVersion(Version v)
        {
            // Steps the build number and rolls over to the next minor once it would pass 20, so
            // 1.4.20 becomes 1.5.0. Revision is dropped, and a missing build (-1) counts as 0, so
            // 1.4 becomes 1.4.1.
            int major = v.Major, minor = v.Minor, build = Math.Max(0, v.Build) + 1;
            if (build > 20) { minor++; build = 0; }
            return new Version(major, minor, build);
        }

        /// <summary>
        /// Sends a HEAD request so only headers are fetched; any exception, including the client
        /// timeout, counts as not existing.
        /// </summary>
        private static async Task<bool> UrlExistsAsync(string url)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Head, url);
                var resp = await _httpClient.SendAsync(req);
                return resp.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Class for update information
        public class UpdateInfo
        {
            public bool UpdateAvailable { get; set; }
            public string CurrentVersion { get; set; }
            public string NewVersion { get; set; }
            public string ReleaseNotes { get; set; }
            public string DownloadUrl { get; set; }
            /// <summary>
            /// Set only on failure paths, including the invalid-format result; successful results
            /// leave it null.
            /// </summary>
            public string ErrorMessage { get; set; }
            /// <summary>
            /// Set only from the manifest path; RELEASES-based results leave it null.
            /// </summary>
            public ImportantMessageInfo? ImportantMessage { get; set; }
        }
        
        /// <summary>
        /// Manifest entry deserialized through the camelCase JsonProperty names. When a message is
        /// chosen, this class reads only the enabled flag, the version lists and bounds, the date
        /// window and the display text; the remaining fields are carried to callers unchanged
        /// inside UpdateInfo.
        /// </summary>
        public class ImportantMessageInfo
        {
            /// <summary>
            /// Nullable so an absent field means enabled; only an explicit false disables.
            /// </summary>
            [JsonProperty("enabled")]
            public bool? Enabled { get; set; }

            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("body")]
            public string Body { get; set; }

            [JsonProperty("severity")]
            public string Severity { get; set; }

            [JsonProperty("minVersion")]
            public string MinVersion { get; set; }

            [JsonProperty("maxVersion")]
            public string MaxVersion { get; set; }

            [JsonProperty("versions")]
            public string[] Versions { get; set; }

            [JsonProperty("excludeVersions")]
            public string[] ExcludeVersions { get; set; }

            /// <summary>
            /// Kept as text and parsed when checked, so a bad value rejects only this message
            /// instead of failing deserialization of the manifest.
            /// </summary>
            [JsonProperty("startsAtUtc")]
            public string StartsAtUtc { get; set; }

            [JsonProperty("endsAtUtc")]
            public string EndsAtUtc { get; set; }

            [JsonProperty("buttonText")]
            public string ButtonText { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("urlButtonText")]
            public string UrlButtonText { get; set; }

            [JsonProperty("showOnce")]
            public bool? ShowOnce { get; set; }

            /// <summary>
            /// Falls back to body when message is blank; IsImportantMessageApplicable rejects the
            /// entry if both are blank.
            /// </summary>
            [JsonIgnore]
            public string DisplayMessage => string.IsNullOrWhiteSpace(Message) ? Body : Message;
        }

        /// <summary>
        /// Shape of the manifest JSON; version must parse with System.Version before any comparison
        /// happens.
        /// </summary>
        private class VersionInfo
        {
            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("releaseNotes")]
            public string ReleaseNotes { get; set; }

            [JsonProperty("downloadUrl")]
            public string DownloadUrl { get; set; }

            /// <summary>
            /// Either or both may be present; GetApplicableImportantMessage checks the array before
            /// this single entry.
            /// </summary>
            [JsonProperty("importantMessage")]
            public ImportantMessageInfo? ImportantMessage { get; set; }

            [JsonProperty("importantMessages")]
            public ImportantMessageInfo[]? ImportantMessages { get; set; }
        }
    }
}
