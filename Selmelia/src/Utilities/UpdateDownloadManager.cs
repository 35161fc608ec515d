/*
 * Downloads an update installer into a per-user updates folder so the download can resume after
 * the app restarts. A JSON state record is saved beside the installer; it holds the target
 * version, URL, file path, byte counts and the server's ETag and Last-Modified.
 * PrepareDownloadStateAsync compares that record with a HEAD request to decide whether the partial
 * file can be kept or everything must be wiped and started over. DownloadInstallerAsync then
 * streams the body, appending through a Range request when the server accepts byte ranges, and
 * saves state and reports read-only progress snapshots as it goes. UpdateDownloadProgress turns a
 * snapshot into a percent and a banner view.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Mutable record written to the state file; the download manager updates it in place as bytes
    /// arrive, and the next run reloads it to decide whether to resume.
    /// </summary>
    internal sealed class UpdateDownloadState
    {
        public string TargetVersion { get; set; } = string.Empty;

        public string DownloadUrl { get; set; } = string.Empty;

        public string InstallerFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Bytes on disk in InstallerFilePath; the manager re-reads the file length before using it
        /// rather than trusting the value loaded from JSON.
        /// </summary>
        public long BytesDownloaded { get; set; }

        /// <summary>
        /// Full installer size, or 0 when no server reported one; with 0, completion falls back to
        /// "a non-empty file exists" instead of a size comparison.
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// Validators from the last HEAD request; when both the saved and the new value are
        /// non-blank, a mismatch makes the saved partial file incompatible.
        /// </summary>
        public string ETag { get; set; } = string.Empty;

        public string LastModified { get; set; } = string.Empty;

        public bool DownloadCompleted { get; set; }

        /// <summary>
        /// Carried into a fresh state when the version and URL stay the same, so a queued install
        /// survives a restart of the download.
        /// </summary>
        public bool InstallRequested { get; set; }
    }

    /// <summary>
    /// Read-only snapshot copied field by field from a state, so reported values don't move while
    /// the manager keeps mutating the state; a null state yields empty strings, zeros and false.
    /// </summary>
    internal sealed class UpdateDownloadProgress
    {
        public UpdateDownloadProgress(UpdateDownloadState state)
        {
            TargetVersion = state?.TargetVersion ?? string.Empty;
            InstallerFilePath = state?.InstallerFilePath ?? string.Empty;
            BytesDownloaded = state?.BytesDownloaded ?? 0;
            TotalBytes = state?.TotalBytes ?? 0;
            DownloadCompleted = state?.DownloadCompleted ?? false;
            InstallRequested = state?.InstallRequested ?? false;
        }

        public string TargetVersion { get; }

        public string InstallerFilePath { get; }

        public long BytesDownloaded { get; }

        public long TotalBytes { get; }

        public bool DownloadCompleted { get; }

        public bool InstallRequested { get; }

        /// <summary>
        /// Percentage clamped to 0–100; for example 50,000 of 200,000 bytes gives 25, and an
        /// unknown total (0) gives 0 instead of dividing by zero.
        /// </summary>
        public double ProgressPercent
        {
            get
            {
                if (TotalBytes <= 0)
                {
                    return 0;
                }

                return Math.Max(0, Math.Min(100, (BytesDownloaded * 100.0) / TotalBytes));
            }
        }

        /// <summary>
        /// Only three values come out of this: a finished file is ReadyToInstall, InstallQueued
        /// appears only when an install was requested while no bytes and no size are known yet, and
        /// every other case, including an empty state with no install request, is Downloading.
        /// </summary>
        public UpdateBannerState BannerState
        {
            get
            {
                if (DownloadCompleted)
                {
                    return UpdateBannerState.ReadyToInstall;
                }

                if (BytesDownloaded > 0 || TotalBytes > 0 || !InstallRequested)
                {
                    return UpdateBannerState.Downloading;
                }

                return UpdateBannerState.InstallQueued;
            }
        }
    }

    /// <summary>
    /// Which view the update banner shows: a plain notice, download progress, install progress,
    /// an installer ready to run, or an install waiting for its download.
    /// </summary>
    public enum UpdateBannerState
    {
        UpdateAvailable,
        Downloading,
        Installing,
        ReadyToInstall,
        InstallQueued
    }

    /// <summary>
    /// Owns the updates folder under local application data; the state file and the installer both
    /// live there, so deleting the folder discards both.
    /// </summary>
    internal sealed class UpdateDownloadManager
    {
        /// <summary>
        /// 81,920-byte buffer used for each network read.
        /// </summary>
        private const int BufferSize = 81920;
        /// <summary>
        /// 262,144 bytes (256 KiB): state is saved and progress reported after this many new bytes
        /// or after 500 ms, whichever comes first, so a crash loses little progress without a file
        /// write on every read.
        /// </summary>
        private const long ProgressPersistThresholdBytes = 256 * 1024;

        /// <summary>
        /// One client shared by all instances and used for both the HEAD and GET requests.
        /// </summary>
        private static readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromMinutes(15)
        };

        private readonly string _updatesDirectory;
        private readonly string _stateFilePath;
        /// <summary>
        /// Serializes the write-then-move of the state file between concurrent SaveState calls on
        /// this instance.
        /// </summary>
        private readonly object _stateFileLock = new();

        public UpdateDownloadManager()
        {
            _updatesDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Selmelia",
                "updates");
            _stateFilePath = Path.Combine(_updatesDirectory, "update-download-state.json");
        }

        /// <summary>
        /// Headers from a HEAD request; a default instance (no ranges, length 0, blank validators)
        /// stands for "unknown" when that request fails.
        /// </summary>
        private sealed class RemoteInstallerMetadata
        {
            public bool SupportsRanges { get; init; }

            public long ContentLength { get; init; }

            public string ETag { get; init; } = string.Empty;

            public string LastModified { get; init; } = string.Empty;

            public static RemoteInstallerMetadata FromResponse(HttpResponseMessage response)
            {
                // Last-Modified is formatted in RFC 1123 form with the invariant culture, so the
                // stored string compares equal across runs and locales.
                var metadata = new RemoteInstallerMetadata
                {
                    SupportsRanges = SupportsByteRanges(response.Headers),
                    ContentLength = response.Content?.Headers?.ContentLength ?? 0,
                    ETag = response.Headers.ETag?.Tag ?? string.Empty,
                    LastModified = response.Content?.Headers?.LastModified?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty
                };

                return metadata;
            }

            /// <summary>
            /// True only when Accept-Ranges lists "bytes" (case-insensitive); a "none" value or a
            /// missing header means no resume is attempted.
            /// </summary>
            private static bool SupportsByteRanges(HttpResponseHeaders headers)
            {
                foreach (var value in headers.AcceptRanges)
                {
                    if (string.Equals(value, "bytes", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// A missing, unreadable or unparsable state file all give null, which callers treat as
        /// having no saved download.
        /// </summary>
        public UpdateDownloadState? LoadPersistedState()
        {
            try
            {
                if (!File.Exists(_stateFilePath))
                {
                    return null;
                }

                var json = File.ReadAllText(_stateFilePath);
                return JsonConvert.DeserializeObject<UpdateDownloadState>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Failures are swallowed, so a lost save costs only resume progress.
        /// </summary>
        public void SaveState(UpdateDownloadState? state)
        {
            if (state == null)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(_updatesDirectory);
                var json = JsonConvert.SerializeObject(state, Formatting.Indented);
                // Writing a temporary file and then moving it over the real one means a crash
                // mid-write leaves the previous state file whole instead of truncated.
                var tempPath = _stateFilePath + ".tmp";
                lock (_stateFileLock)
                {
                    File.WriteAllText(tempPath, json);
                    File.Move(tempPath, _stateFilePath, overwrite: true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the whole updates folder, installer included; ClearPersistedStateFile removes
        /// only the JSON and keeps the installer.
        /// </summary>
        public void ClearPersistedState()
        {
            try
            {
                if (Directory.Exists(_updatesDirectory))
                {
                    Directory.Delete(_updatesDirectory, recursive: true);
                }
            }
            catch (Exception)
            {
            }
        }

        public void ClearPersistedStateFile()
        {
            try
            {
                if (File.Exists(_stateFilePath))
                {
                    File.Delete(_stateFilePath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decides whether saved progress can be reused. With no usable update info, everything on
        /// disk is deleted and null returned. A compatible saved state is refreshed from the file
        /// length and the HEAD headers and returned. Any other state is replaced: the folder is
        /// wiped and a new state with BytesDownloaded 0 is saved.
        /// </summary>
        public async Task<UpdateDownloadState?> PrepareDownloadStateAsync(
            AppUpdater.UpdateInfo updateInfo,
            UpdateDownloadState? persistedState = null,
            CancellationToken cancellationToken = default)
        {
            if (updateInfo == null || !updateInfo.UpdateAvailable || string.IsNullOrWhiteSpace(updateInfo.DownloadUrl))
            {
                ClearPersistedState();
                return null;
            }

            // Callers may pass a state they already hold; the file is read only when they pass
            // null.
            persistedState ??= LoadPersistedState();
            var metadata = await GetRemoteMetadataAsync(updateInfo.DownloadUrl, cancellationToken);

            if (persistedState != null && IsCompatibleState(persistedState, updateInfo, metadata))
            {
                var existingLength = GetExistingFileLength(persistedState.InstallerFilePath);
                persistedState.BytesDownloaded = existingLength;
                persistedState.TotalBytes = metadata.ContentLength > 0 ? metadata.ContentLength : persistedState.TotalBytes;
                persistedState.ETag = string.IsNullOrWhiteSpace(metadata.ETag) ? persistedState.ETag : metadata.ETag;
                persistedState.LastModified = string.IsNullOrWhiteSpace(metadata.LastModified) ? persistedState.LastModified : metadata.LastModified;
                // With a known size, completion is judged by length alone: a 10,000,000-byte file
                // against a Content-Length of 10,000,000 is complete. With no size, an earlier
                // completed flag survives only while a non-empty file remains.
                persistedState.DownloadCompleted = metadata.ContentLength > 0
                    ? existingLength >= metadata.ContentLength
                    : persistedState.DownloadCompleted && existingLength > 0;
                SaveState(persistedState);
                return persistedState;
            }

            // Computed before the wipe below, which discards the old state; the queued-install
            // flag carries over only for the same version and URL.
            var shouldPreserveInstallQueued = persistedState != null
                && string.Equals(persistedState.TargetVersion, updateInfo.NewVersion, StringComparison.OrdinalIgnoreCase)
                && string.Equals(persistedState.DownloadUrl, updateInfo.DownloadUrl, StringComparison.OrdinalIgnoreCase)
                && persistedState.InstallRequested;

            if (persistedState != null)
            {
                // An incompatible saved state means its partial installer can't be reused, so the
                // folder and file are removed before the fresh state is created.
                ClearPersistedState();
            }

            var freshState = CreateFreshState(updateInfo, metadata);
            freshState.InstallRequested = shouldPreserveInstallQueued;
            SaveState(freshState);
            return freshState;
        }

        /// <summary>
        /// Entry point: prepares or resumes state, then streams the installer. Returns null when no
        /// update is available and the finished state otherwise; throws on HTTP errors or a short
        /// download.
        /// </summary>
        public async Task<UpdateDownloadState?> DownloadInstallerAsync(
            AppUpdater.UpdateInfo updateInfo,
            UpdateDownloadState? existingState,
            IProgress<UpdateDownloadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var state = await PrepareDownloadStateAsync(updateInfo, existingState, cancellationToken);
            if (state == null)
            {
                return null;
            }

            // A second HEAD request is made here because PrepareDownloadStateAsync does not hand
            // back the metadata it fetched.
            var metadata = await GetRemoteMetadataAsync(updateInfo.DownloadUrl, cancellationToken);
            return await DownloadWithMetadataAsync(updateInfo, state, metadata, progress, allowFreshRestart: true, cancellationToken);
        }

        /// <summary>
        /// Streams the installer into InstallerFilePath, resuming from the current file length when
        /// possible. allowFreshRestart lets a failed resume delete the partial file and try once
        /// more from zero; the retry passes false, so restarts never chain.
        /// </summary>
        private async Task<UpdateDownloadState> DownloadWithMetadataAsync(
            AppUpdater.UpdateInfo updateInfo,
            UpdateDownloadState state,
            RemoteInstallerMetadata metadata,
            IProgress<UpdateDownloadProgress>? progress,
            bool allowFreshRestart,
            CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(_updatesDirectory);

            var existingLength = GetExistingFileLength(state.InstallerFilePath);
            state.BytesDownloaded = existingLength;
            state.TotalBytes = metadata.ContentLength > 0 ? metadata.ContentLength : state.TotalBytes;
            state.ETag = string.IsNullOrWhiteSpace(metadata.ETag) ? state.ETag : metadata.ETag;
            state.LastModified = string.IsNullOrWhiteSpace(metadata.LastModified) ? state.LastModified : metadata.LastModified;

            // A file already at the known size needs no request; the state is marked complete and
            // returned.
            if (state.TotalBytes > 0 && existingLength >= state.TotalBytes)
            {
                state.DownloadCompleted = true;
                SaveState(state);
                progress?.Report(new UpdateDownloadProgress(state));
                return state;
            }

            // Resume only when the server advertised byte ranges and part of the file exists;
            // otherwise the file is recreated from byte 0.
            var attemptResume = metadata.SupportsRanges
                && existingLength > 0
                && existingLength == state.BytesDownloaded;

            using var request = new HttpRequestMessage(HttpMethod.Get, updateInfo.DownloadUrl);
            if (attemptResume)
            {
                // The open-ended range "bytes=N-" asks for everything from the current length;
                // with 3,000,000 bytes on disk it requests byte 3,000,000 onward.
                request.Headers.Range = new RangeHeaderValue(existingLength, null);
            }

            // ResponseHeadersRead lets the body be read as a stream instead of being buffered in
            // memory.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            // A 416 status means the requested start lies past the end of the remote file. If the
            // local file is already full size, the download is done; otherwise the partial file is
            // discarded and a fresh download begins.
            if (attemptResume && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                if (state.TotalBytes > 0 && existingLength >= state.TotalBytes)
                {
                    state.DownloadCompleted = true;
                    SaveState(state);
                    progress?.Report(new UpdateDownloadProgress(state));
                    return state;
                }

                if (allowFreshRestart)
                {
                    ResetPartialInstaller(state);
                    return await RestartFreshDownloadAsync(updateInfo, state, progress, cancellationToken);
                }
            }

            // Any other reply to a range request that isn't a 206, such as a 200 carrying the
            // whole file, can't be appended without duplicating the start of the installer, so the
            // partial file is dropped and the download restarted.
            if (attemptResume && response.StatusCode != HttpStatusCode.PartialContent)
            {
                if (allowFreshRestart)
                {
                    ResetPartialInstaller(state);
                    return await RestartFreshDownloadAsync(updateInfo, state, progress, cancellationToken);
                }
            }

            // Any non-success status still present here throws to the caller.
            response.EnsureSuccessStatusCode();

            // The size from this response replaces the HEAD value and is saved before streaming
            // begins.
            var expectedTotalBytes = GetExpectedTotalBytes(response, existingLength, attemptResume);
            if (expectedTotalBytes > 0)
            {
                state.TotalBytes = expectedTotalBytes;
                SaveState(state);
            }

            await using var networkStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // Append keeps the resumed bytes already on disk, while Create truncates the file for
            // a full download; FileShare.Read lets others read the file while it is being written.
            await using var fileStream = new FileStream(
                state.InstallerFilePath,
                attemptResume ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.Read);

            var buffer = new byte[BufferSize];
            // The counters start at the resumed length, so the first save comes after 256 KiB of
            // new data or 500 ms.
            var lastPersistedBytes = existingLength;
            var lastPersistTime = DateTime.UtcNow;

            progress?.Report(new UpdateDownloadProgress(state));

            while (true)
            {
                // A read of 0 bytes marks the end of the response body.
                var bytesRead = await networkStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (bytesRead <= 0)
                {
                    break;
                }

                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                state.BytesDownloaded += bytesRead;

                if (state.BytesDownloaded - lastPersistedBytes >= ProgressPersistThresholdBytes ||
                    DateTime.UtcNow - lastPersistTime >= TimeSpan.FromMilliseconds(500))
                {
                    SaveState(state);
                    progress?.Report(new UpdateDownloadProgress(state));
                    lastPersistedBytes = state.BytesDownloaded;
                    lastPersistTime = DateTime.UtcNow;
                }
            }

            await fileStream.FlushAsync(cancellationToken);
            // The final count comes from the file on disk; if the length lookup fails (-1), the
            // counted value is kept.
            var finalLength = GetExistingFileLength(state.InstallerFilePath);
            if (finalLength >= 0)
            {
                state.BytesDownloaded = finalLength;
            }
            // Without a known size, any non-empty file counts as complete.
            state.DownloadCompleted = state.TotalBytes > 0
                ? state.BytesDownloaded >= state.TotalBytes
                : File.Exists(state.InstallerFilePath) && state.BytesDownloaded > 0;
            SaveState(state);
            progress?.Report(new UpdateDownloadProgress(state));

            // State is saved before this throw, so a later call can resume from the bytes already
            // written.
            if (state.TotalBytes > 0 && state.BytesDownloaded < state.TotalBytes)
            {
                throw new IOException($"Update download ended before the installer was complete ({state.BytesDownloaded:N0} of {state.TotalBytes:N0} bytes).");
            }

            return state;
        }

        /// <summary>
        /// Total installer size from a response. The total in Content-Range wins, so "bytes
        /// 3000000-9999999/10000000" gives 10,000,000. For a 206 without that total, the existing
        /// length is added to Content-Length (3,000,000 + 7,000,000). Otherwise Content-Length is
        /// used, and 0 when nothing is known.
        /// </summary>
        private static long GetExpectedTotalBytes(HttpResponseMessage response, long existingLength, bool isResumeRequest)
        {
            var contentRangeLength = response.Content?.Headers?.ContentRange?.Length;
            if (contentRangeLength is > 0)
            {
                return contentRangeLength.Value;
            }

            var contentLength = response.Content?.Headers?.ContentLength;
            if (contentLength is not > 0)
            {
                return 0;
            }

            if (isResumeRequest && response.StatusCode == HttpStatusCode.PartialContent)
            {
                return existingLength + contentLength.Value;
            }

            return contentLength.Value;
        }

        /// <summary>
        /// Fetches fresh headers after the partial file was deleted and runs the download once more
        /// with restarts disabled.
        /// </summary>
        private async Task<UpdateDownloadState> RestartFreshDownloadAsync(
            AppUpdater.UpdateInfo updateInfo,
            UpdateDownloadState state,
            IProgress<UpdateDownloadProgress>? progress,
            CancellationToken cancellationToken)
        {
            var metadata = await GetRemoteMetadataAsync(updateInfo.DownloadUrl, cancellationToken);
            return await DownloadWithMetadataAsync(updateInfo, state, metadata, progress, allowFreshRestart: false, cancellationToken);
        }

        /// <summary>
        /// Builds the local name from the URL's file name plus a cleaned version; ".../Setup.exe"
        /// with version "2.0/beta" becomes "Setup-2.0-beta.exe" in the updates folder. new Uri
        /// throws for a relative or malformed URL.
        /// </summary>
        private UpdateDownloadState CreateFreshState(AppUpdater.UpdateInfo updateInfo, RemoteInstallerMetadata metadata)
        {
            Directory.CreateDirectory(_updatesDirectory);

            var originalName = Path.GetFileName(new Uri(updateInfo.DownloadUrl).AbsolutePath);
            var safeVersion = SanitizeFileNameSegment(updateInfo.NewVersion);
            var fileName = $"{Path.GetFileNameWithoutExtension(originalName)}-{safeVersion}{Path.GetExtension(originalName)}";

            return new UpdateDownloadState
            {
                TargetVersion = updateInfo.NewVersion ?? string.Empty,
                DownloadUrl = updateInfo.DownloadUrl ?? string.Empty,
                InstallerFilePath = Path.Combine(_updatesDirectory, fileName),
                BytesDownloaded = 0,
                TotalBytes = metadata.ContentLength,
                ETag = metadata.ETag ?? string.Empty,
                LastModified = metadata.LastModified ?? string.Empty,
                DownloadCompleted = false,
                InstallRequested = false
            };
        }

        /// <summary>
        /// A saved installer still matches only with the same version and URL (case-insensitive), a
        /// readable file no larger than the remote size, and equal ETag and Last-Modified wherever
        /// both sides have one. A full-size file is then accepted, a file marked complete is kept
        /// only if non-empty, and an unfinished file is kept only when the server supports ranges.
        /// </summary>
        private bool IsCompatibleState(UpdateDownloadState state, AppUpdater.UpdateInfo updateInfo, RemoteInstallerMetadata metadata)
        {
            if (state == null)
            {
                return false;
            }

            if (!string.Equals(state.TargetVersion, updateInfo.NewVersion, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(state.DownloadUrl, updateInfo.DownloadUrl, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(state.InstallerFilePath))
            {
                return false;
            }

            var existingLength = GetExistingFileLength(state.InstallerFilePath);
            if (existingLength < 0)
            {
                return false;
            }

            if (metadata.ContentLength > 0 && existingLength > metadata.ContentLength)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(state.ETag) &&
                !string.IsNullOrWhiteSpace(metadata.ETag) &&
                !string.Equals(state.ETag, metadata.ETag, StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(state.LastModified) &&
                !string.IsNullOrWhiteSpace(metadata.LastModified) &&
                !string.Equals(state.LastModified, metadata.LastModified, StringComparison.Ordinal))
            {
                return false;
            }

            if (metadata.ContentLength > 0 && existingLength >= metadata.ContentLength)
            {
                return true;
            }

            if (state.DownloadCompleted)
            {
                return existingLength > 0 && (metadata.ContentLength <= 0 || existingLength >= metadata.ContentLength);
            }

            // Without range support a partial file couldn't be continued, so it is rejected and
            // the download restarts from zero.
            if (!metadata.SupportsRanges)
            {
                return false;
            }

            return existingLength >= 0 && (metadata.ContentLength <= 0 || existingLength <= metadata.ContentLength);
        }

        /// <summary>
        /// Any failure, including a non-success status, yields empty metadata instead of an
        /// exception, so callers go on with the size and validators unknown.
        /// </summary>
        private async Task<RemoteInstallerMetadata> GetRemoteMetadataAsync(string downloadUrl, CancellationToken cancellationToken)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, downloadUrl);
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                return RemoteInstallerMetadata.FromResponse(response);
            }
            catch (Exception)
            {
                return new RemoteInstallerMetadata();
            }
        }

        /// <summary>
        /// Deletes the partial installer (ignoring delete errors), then clears the sizes and
        /// validators and saves, so the restarted download neither appends to old bytes nor is
        /// checked against the old ETag.
        /// </summary>
        private void ResetPartialInstaller(UpdateDownloadState state)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(state?.InstallerFilePath) && File.Exists(state.InstallerFilePath))
                {
                    File.Delete(state.InstallerFilePath);
                }
            }
            catch (Exception)
            {
            }

            if (state != null)
            {
                state.BytesDownloaded = 0;
                state.TotalBytes = 0;
                state.DownloadCompleted = false;
                state.ETag = string.Empty;
                state.LastModified = string.Empty;
                SaveState(state);
            }
        }

        /// <summary>
        /// Returns 0 for a blank path or a missing file and -1 when the length can't be read, which
        /// IsCompatibleState treats as incompatible.
        /// </summary>
        private static long GetExistingFileLength(string filePath)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath)
                    ? new FileInfo(filePath).Length
                    : 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '-'; a blank version becomes
        /// "update".
        /// </summary>
        private static string SanitizeFileNameSegment(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "update";
            }

            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalidChar, '-');
            }

            return value;
        }
    }
}
