using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Selmelia.CLI;
using Selmelia.Utilities;
using Selmelia.Utilities.Theming;
using Selmelia.Views.PopUpDialogs;

namespace Selmelia
{
    /// <summary>
    /// The desktop application: loads settings, language, licence and theme before the main window
    /// exists (its code reads theme brushes from these resources), then opens MainWindow and runs
    /// the background work the window relies on (licence refresh, update check, context-menu
    /// delegation, update highlights).
    /// </summary>
    public partial class App : Application
    {
        /// <summary>Raised after a theme has been written into the application resources.</summary>
        public static event Action ThemeChanged;

        /// <summary>Raised when a preview-related setting changes in Settings.</summary>
        public static event Action PreviewSettingsChanged;

        /// <summary>The settings loaded at start-up; pages update it alongside the saved file.</summary>
        public static SettingsData CurrentSettings { get; set; }

        public LicenseManager LicenseManager { get; private set; }

        /// <summary>Feature checks by AppFeature, answered from the licence level (FeatureAccessPolicy).</summary>
        public FeatureAccessManager FeatureAccessManager { get; } = new FeatureAccessManager();

        public enum ManualUpdateCheckStatus
        {
            NoUpdate,
            UpdateStarted,
            UpdateFailed,
            CheckFailed
        }

        public sealed class ManualUpdateCheckResult
        {
            public ManualUpdateCheckStatus Status { get; init; }
            public AppUpdater.UpdateInfo UpdateInfo { get; init; }
        }

        private readonly UpdateDownloadManager _updateDownloadManager = new UpdateDownloadManager();
        private AppUpdater.UpdateInfo _pendingUpdate;
        private bool _updateBannerDismissed;
        private bool _updateInProgress;
        private ContextMenuIpcService _contextMenuIpc;

        public static void RaisePreviewSettingsChanged() => PreviewSettingsChanged?.Invoke();

        private static string T(string key, params object[] args)
        {
            var template = LocalizationManager.Instance.Translate(key);
            return args == null || args.Length == 0 ? template : string.Format(template, args);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ReloadSettingsFromDisk();
            LocalizationManager.Instance.SetLanguage(CurrentSettings.PreferredLanguage ?? "en-US");

            // Popups take the app-wide UI scale; module tracking drops installs that are gone.
            PopupScaleHelper.Register();
            ModuleVersionManager.ValidateInstalledModules();

            // Feature checks across the app read the tier through LicenseGuard; only a valid
            // licence counts, anything else is Free.
            LicenseManager = new LicenseManager();
            LicenseGuard.Initialize(() => LicenseManager?.CurrentLicense?.IsValid == true
                ? (LicenseManager.CurrentLicense.LicenseType ?? "Free")
                : "Free");

            try { SmoothScrollBehavior.DetectMonitorRefreshRate(); } catch { }
            SmoothScrollBehavior.IsGloballyEnabled = CurrentSettings.EffectiveSmoothScroll;

            // The theme goes in before the window is built, because its constructor and its
            // popups look the brushes up with FindResource.
            ApplyTheme(CurrentSettings.Theme);

            bool firstRunPending = !CurrentSettings.FirstRunCompleted;
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Loaded += (_, _) => Dispatcher.BeginInvoke(
                new Action(() => ShowUpdateHighlightsIfNeeded(firstRunPending)),
                DispatcherPriority.ApplicationIdle);
            mainWindow.Show();

            StartContextMenuListener();
            _ = RefreshLicenseAsync();
            _ = CheckForUpdatesInBackgroundAsync();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _contextMenuIpc?.Dispose();
            base.OnExit(e);
        }

        public void ReloadSettingsFromDisk()
        {
            CurrentSettings = UserSettings.LoadSettings() ?? new SettingsData();
        }

        /// <summary>Writes the theme's tokens into the application resources and notifies listeners.</summary>
        public void ApplyTheme(string themeId)
        {
            if (!ThemeRegistry.TryGetTheme(themeId, out var theme))
            {
                return;
            }

            ThemeResourceApplier.Apply(this, theme, CurrentSettings);
            Properties["CurrentTheme"] = theme.Id;
            ThemeChanged?.Invoke();
        }

        /// <summary>Same as ApplyTheme, with the crossfade over the main window.</summary>
        public void ApplyThemeWithTransition(string themeId)
        {
            ThemeTransitionService.Apply(MainWindow, () => ApplyTheme(themeId), CurrentSettings);
        }

        private async Task RefreshLicenseAsync()
        {
            try
            {
                await LicenseManager.ValidateCurrentLicense();
            }
            catch
            {
            }

            (MainWindow as MainWindow)?.UpdateWindowTitle(LicenseManager.CurrentLicense?.LicenseType ?? "Free");
        }

        #region Context menu delegation

        /// <summary>
        /// Context-menu launches hand their file to this running instance over the pipe; it
        /// converts in-process and answers with the outcome.
        /// </summary>
        private void StartContextMenuListener()
        {
            try
            {
                _contextMenuIpc = new ContextMenuIpcService();
                _contextMenuIpc.ConversionRequested += HandleContextMenuConversionAsync;
                _contextMenuIpc.StartListening();
            }
            catch
            {
                _contextMenuIpc = null;
            }
        }

        private async Task<ContextMenuResponse> HandleContextMenuConversionAsync(ContextMenuRequest request)
        {
            try
            {
                var extension = Path.GetExtension(request.InputPath)?.ToLowerInvariant();
                var category = string.IsNullOrEmpty(extension) ? null : ContextMenuRegistrar.GetCategoryForExtension(extension);
                var parameters = ContextMenuSettingsBuilder.BuildParameters(
                    UserSettings.LoadSettings(), category, request.ToolHint ?? request.OutputFormat);

                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
                var result = await CliConversionRunner.ConvertAsync(
                    request.InputPath, request.OutputFormat, null, null, request.ToolHint, parameters, true, cts.Token);

                return new ContextMenuResponse { Success = result.Success, OutputPath = result.Output, Error = result.Error };
            }
            catch (Exception ex)
            {
                return new ContextMenuResponse { Success = false, Error = ex.Message };
            }
        }

        #endregion

        #region Updates

        private async Task CheckForUpdatesInBackgroundAsync()
        {
            try
            {
                var info = await new AppUpdater().CheckForUpdates();
                ShowImportantMessageIfNeeded(info?.ImportantMessage);

                if (info == null || !info.UpdateAvailable)
                {
                    return;
                }

                if (string.Equals(CurrentSettings.SkippedVersion, info.NewVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _pendingUpdate = info;
                Properties["PendingUpdate"] = info;

                if (string.Equals(CurrentSettings.AutoUpdateBehavior ?? "Automatic", "Automatic", StringComparison.OrdinalIgnoreCase))
                {
                    // Automatic: fetch the installer now; the banner ends on "ready to install"
                    // and installs when clicked.
                    await DownloadUpdateAsync(info);
                }
                else
                {
                    ShowUpdateBanner(info, UpdateBannerState.UpdateAvailable, 0);
                }
            }
            catch
            {
            }
        }

        /// <summary>Called by Settings/Support "Check for updates".</summary>
        public async Task<ManualUpdateCheckResult> CheckForUpdatesManuallyAsync(Action onUpdateAvailable)
        {
            AppUpdater.UpdateInfo info;
            try
            {
                info = await new AppUpdater().CheckForUpdates();
            }
            catch
            {
                return new ManualUpdateCheckResult { Status = ManualUpdateCheckStatus.CheckFailed };
            }

            if (info == null || (!info.UpdateAvailable && !string.IsNullOrWhiteSpace(info.ErrorMessage)))
            {
                return new ManualUpdateCheckResult { Status = ManualUpdateCheckStatus.CheckFailed, UpdateInfo = info };
            }

            if (!info.UpdateAvailable)
            {
                return new ManualUpdateCheckResult { Status = ManualUpdateCheckStatus.NoUpdate, UpdateInfo = info };
            }

            _pendingUpdate = info;
            Properties["PendingUpdate"] = info;
            _updateBannerDismissed = false;
            onUpdateAvailable?.Invoke();

            bool started = await DownloadAndInstallUpdateAsync(info);
            return new ManualUpdateCheckResult
            {
                Status = started ? ManualUpdateCheckStatus.UpdateStarted : ManualUpdateCheckStatus.UpdateFailed,
                UpdateInfo = info
            };
        }

        public async void HandleUpdateNotificationClicked()
        {
            if (_pendingUpdate == null)
            {
                return;
            }

            if (!await DownloadAndInstallUpdateAsync(_pendingUpdate))
            {
                var mainWindow = MainWindow as MainWindow;
                mainWindow?.HideUpdateNotification();
                mainWindow?.SetStatus(T("Update failed."));
            }
        }

        /// <summary>
        /// The banner was closed by the user. With skipVersion the offered version is not offered
        /// again; otherwise only this session stops showing it.
        /// </summary>
        public void HandleUpdateNotificationDismissed(bool skipVersion)
        {
            _updateBannerDismissed = true;
            if (skipVersion && _pendingUpdate != null)
            {
                var settings = UserSettings.LoadSettings();
                settings.SkippedVersion = _pendingUpdate.NewVersion ?? string.Empty;
                UserSettings.SaveSettings(settings);
                CurrentSettings.SkippedVersion = settings.SkippedVersion;
            }
        }

        private void ShowUpdateBanner(AppUpdater.UpdateInfo info, UpdateBannerState state, double percent)
        {
            if (_updateBannerDismissed)
            {
                return;
            }

            (MainWindow as MainWindow)?.ShowUpdateNotification(info, state, percent);
        }

        private async Task<UpdateDownloadState> DownloadUpdateAsync(AppUpdater.UpdateInfo info)
        {
            var progress = new Progress<UpdateDownloadProgress>(p => ShowUpdateBanner(info, p.BannerState, p.ProgressPercent));
            ShowUpdateBanner(info, UpdateBannerState.Downloading, 0);
            var state = await _updateDownloadManager.DownloadInstallerAsync(info, _updateDownloadManager.LoadPersistedState(), progress);
            if (state != null && state.DownloadCompleted)
            {
                ShowUpdateBanner(info, UpdateBannerState.ReadyToInstall, 100);
            }

            return state;
        }

        /// <summary>
        /// Downloads (or resumes) the installer, starts it and closes the app so it can replace
        /// the files. False when the installer could not be obtained or started.
        /// </summary>
        private async Task<bool> DownloadAndInstallUpdateAsync(AppUpdater.UpdateInfo info)
        {
            if (_updateInProgress)
            {
                return true;
            }

            _updateInProgress = true;
            try
            {
                var state = await DownloadUpdateAsync(info);
                if (state == null || !state.DownloadCompleted || !File.Exists(state.InstallerFilePath))
                {
                    return false;
                }

                state.InstallRequested = true;
                _updateDownloadManager.SaveState(state);
                ShowUpdateBanner(info, UpdateBannerState.Installing, 100);

                Process.Start(new ProcessStartInfo(state.InstallerFilePath) { UseShellExecute = true });

                if (MainWindow is MainWindow mainWindow)
                {
                    mainWindow.FadeOutForShutdown(Shutdown);
                }
                else
                {
                    Shutdown();
                }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                _updateInProgress = false;
            }
        }

        private void ShowImportantMessageIfNeeded(AppUpdater.ImportantMessageInfo message)
        {
            if (message == null || string.IsNullOrWhiteSpace(message.DisplayMessage))
            {
                return;
            }

            if (message.ShowOnce != false &&
                !string.IsNullOrWhiteSpace(message.Id) &&
                string.Equals(message.Id, CurrentSettings.LastShownImportantMessageId, StringComparison.Ordinal))
            {
                return;
            }

            new ImportantMessageWindow(message) { Owner = MainWindow }.Show();

            if (!string.IsNullOrWhiteSpace(message.Id))
            {
                var settings = UserSettings.LoadSettings();
                settings.LastShownImportantMessageId = message.Id;
                UserSettings.SaveSettings(settings);
                CurrentSettings.LastShownImportantMessageId = message.Id;
            }
        }

        /// <summary>
        /// After an update the "what's new" window opens once per version. A fresh install only
        /// records the version (the tutorial runs instead); the two settings flags force it.
        /// </summary>
        private void ShowUpdateHighlightsIfNeeded(bool firstRunPending)
        {
            try
            {
                var settings = UserSettings.LoadSettings();
                string version = UpdateHighlightsProvider.GetCurrentHighlights().Version ?? string.Empty;
                bool forced = settings.ForceShowUpdateHighlights || settings.DevShowUpdateHighlightsOnStartup;
                bool newVersion = !string.Equals(settings.LastShownUpdateVersion, version, StringComparison.OrdinalIgnoreCase);

                if (!forced && (firstRunPending || !newVersion))
                {
                    if (newVersion)
                    {
                        settings.LastShownUpdateVersion = version;
                        UserSettings.SaveSettings(settings);
                        CurrentSettings.LastShownUpdateVersion = version;
                    }
                    return;
                }

                new UpdateHighlightsWindow(version) { Owner = MainWindow }.Show();

                settings.LastShownUpdateVersion = version;
                settings.ForceShowUpdateHighlights = false;
                UserSettings.SaveSettings(settings);
                CurrentSettings.LastShownUpdateVersion = version;
                CurrentSettings.ForceShowUpdateHighlights = false;
            }
            catch
            {
            }
        }

        #endregion
    }
}
