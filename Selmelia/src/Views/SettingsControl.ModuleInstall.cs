/*
 * Runs the module section of the settings page: it moves or resets the module install folder,
 * installs, updates, uninstalls or cancels modules, turns the shell context menu on or off, and
 * flips module cards between their main content and a description panel. A folder change goes
 * through MoveInstalledModulesAsync, which moves each installed module through ModuleManager,
 * posts each module's progress to DownloadQueueService, and saves the new folder to UserSettings
 * only when every move succeeds. Install clicks go through HandleInstallOrUpdateAsync, which
 * uninstalls first when an update is offered and then queues a download. Uninstall clicks cancel
 * an active download or call UninstallModuleAsync. Status text swaps use _pendingStatusText to
 * track the latest text asked for on each TextBlock.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Forms;
using Selmelia.Utilities;
namespace Selmelia.Views
{
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Swaps a status TextBlock's text and colour with a 100 ms fade out and a 100 ms fade in.
        /// _pendingStatusText holds the newest text asked for on each TextBlock, so a fade that
        /// finishes after a newer call can tell it is stale.
        /// </summary>
        private void AnimateModuleStatusTextChange(System.Windows.Controls.TextBlock textBlock, string newText, Color newColor)
        {
            // Passing null removes any running opacity animation so the local value set next takes
            // effect. Without this, an unfinished fade could leave the block half transparent.
            textBlock.BeginAnimation(UIElement.OpacityProperty, null);
            textBlock.Opacity = 1;

            // The latest text is recorded before the early returns, so a fade still in progress
            // sees this request even when no new fade starts.
            _pendingStatusText[textBlock] = newText;

            // The text is unchanged, so only the colour is updated and no fade runs.
            if (textBlock.Text == newText)
            {
                textBlock.Foreground = new SolidColorBrush(newColor);
                return;
            }

            // With reduced motion the text and colour change at once, with no animation.
            if (ReduceMotion)
            {
                textBlock.Text = newText;
                textBlock.Foreground = new SolidColorBrush(newColor);
                return;
            }

            var capturedText = newText;
            var capturedColor = newColor;
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100));
            // If another call asked for different text while this fade ran, this handler does
            // nothing and leaves the text to that call. For example, a call for A followed within
            // 100 ms by a call for B stores B, so A's handler sees B and does not write A.
            fadeOut.Completed += (s, e) =>
            {
                if (_pendingStatusText.TryGetValue(textBlock, out var latestText) &&
                    latestText != capturedText)
                {
                    return;
                }

                textBlock.Text = capturedText;
                textBlock.Foreground = new SolidColorBrush(capturedColor);
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100));
                textBlock.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            };
            textBlock.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Lets the user pick a new module folder. The box text is updated and modules are moved
        /// only when the chosen folder passes validation and differs from the folder in use now.
        /// </summary>
        private async void btnBrowseModulePath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog opens at the folder currently shown in the box.
                using var dialog = new FolderBrowserDialog
                {
                    Description = "Select Module Installation Directory",
                    SelectedPath = txtModuleInstallPath.Text
                };

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string newBasePath = dialog.SelectedPath;

                    var validation = ModuleManager.ValidateInstallPath(newBasePath);
                    if (!validation.Success)
                    {
                        System.Windows.MessageBox.Show(validation.ErrorMessage, "Invalid Path", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The folder in use now comes from the saved settings, not from the box,
                    // because the box may already show a folder whose move failed.
                    string currentBasePath = ResourcePathResolver.GetEffectiveModuleRoot(
                        Selmelia.Utilities.UserSettings.LoadSettings(), true);
                    try
                    {
                        // Full paths are compared without regard to case, so the same folder
                        // written in a different form counts as no change. If GetFullPath throws,
                        // the empty catch skips the comparison and the change goes ahead.
                        if (Path.GetFullPath(newBasePath).Equals(Path.GetFullPath(currentBasePath), StringComparison.OrdinalIgnoreCase))
                            return;
                    }
                    catch { }

                    // Only the count is used here. MoveInstalledModulesAsync builds its own list.
                    var installedModules = Enum.GetValues(typeof(ModuleManager.ModuleType))
                        .Cast<ModuleManager.ModuleType>()
                        .Where(m => ModuleManager.IsModuleInstalled(m))
                        .ToList();

                    // The box is updated before the move. If a move fails,
                    // MoveInstalledModulesAsync puts the folder in use back into the box.
                    txtModuleInstallPath.Text = newBasePath;

                    if (installedModules.Count > 0)
                    {
                        await MoveInstalledModulesAsync(newBasePath);
                    }
                    else
                    {
                        // With no modules installed there is nothing to move, so only the setting
                        // is saved.
                        var s = Selmelia.Utilities.UserSettings.LoadSettings();
                        s.CustomModuleInstallPath = newBasePath;
                        Selmelia.Utilities.UserSettings.SaveSettings(s);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error changing install location: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns modules to the default folder. It clears CustomModuleInstallPath so the default
        /// applies again, moving installed modules first if they live elsewhere.
        /// </summary>
        private async void btnModulePathReset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string defaultBasePath = ModuleManager.GetDefaultInstallBasePath();
                var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                string currentBasePath = settings?.CustomModuleInstallPath;

                // With no custom path saved, the default is already in use and nothing happens.
                if (string.IsNullOrEmpty(currentBasePath))
                    return;

                // The custom path already points at the default folder, so it is cleared without
                // moving anything.
                if (Path.GetFullPath(currentBasePath).Equals(Path.GetFullPath(defaultBasePath), StringComparison.OrdinalIgnoreCase))
                {
                    settings.CustomModuleInstallPath = "";
                    Selmelia.Utilities.UserSettings.SaveSettings(settings);
                    txtModuleInstallPath.Text = defaultBasePath;
                    return;
                }

                var installedModules = Enum.GetValues(typeof(ModuleManager.ModuleType))
                    .Cast<ModuleManager.ModuleType>()
                    .Where(m => ModuleManager.IsModuleInstalled(m))
                    .ToList();

                // The box shows the default before the move. On failure, MoveInstalledModulesAsync
                // puts back the folder that is still in use.
                txtModuleInstallPath.Text = defaultBasePath;

                // A failed move leaves modules in the custom folder, so the setting is kept.
                if (installedModules.Count > 0 && !await MoveInstalledModulesAsync(defaultBasePath))
                {
                    return;
                }

                // A successful move has just saved the default folder as the custom path. Settings
                // are loaded again here and the custom path is cleared, so the default applies
                // without a custom value stored.
                var s2 = Selmelia.Utilities.UserSettings.LoadSettings();
                s2.CustomModuleInstallPath = "";
                Selmelia.Utilities.UserSettings.SaveSettings(s2);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error resetting module location: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Moves every installed module to newBasePath one at a time, then saves newBasePath as the
        /// custom path if every module moved. Returns whether every module moved.
        /// </summary>
        private async Task<bool> MoveInstalledModulesAsync(string newBasePath)
        {
            // The installed list is rebuilt here, so callers cannot pass in a stale one.
            var installedModules = ((ModuleManager.ModuleType[])Enum.GetValues(typeof(ModuleManager.ModuleType)))
                .Where(m => ModuleManager.IsModuleInstalled(m))
                .ToList();

            // With nothing to move, this returns true without saving the path.
            if (installedModules.Count == 0) return true;

            bool allMoved = true;

            try
            {
                // Every module is marked as moving before any move starts, so all affected cards
                // show the operation at once.
                foreach (var module in installedModules)
                {
                    var initialState = new ModuleDownloadState
                    {
                        Status = ModuleDownloadStatus.Extracting,
                        StatusText = "Moving...",
                        Progress = 0
                    };
                    DownloadQueueService.Instance.SetModuleState(module, initialState);
                }

                // Modules are moved one at a time. Each move is awaited before the next one
                // starts.
                foreach (var module in installedModules)
                {
                    // Progress<T> created on the UI thread raises its callback there, so state
                    // updates reach the cards safely. Only the numeric progress is used. The
                    // status string is ignored.
                    var moveProgress = new Progress<(string status, double progress)>(p =>
                    {
                        var progressState = new ModuleDownloadState
                        {
                            Status = ModuleDownloadStatus.Extracting,
                            StatusText = "Moving...",
                            Progress = p.progress
                        };
                        DownloadQueueService.Instance.SetModuleState(module, progressState);
                    });

                    var (success, error) = await ModuleManager.MoveModuleAsync(module, newBasePath, moveProgress);

                    // A failed move does not stop the loop. The rest of the modules are still
                    // tried, and each failure shows its own message box.
                    if (!success)
                    {
                        allMoved = false;
                        var errorState = new ModuleDownloadState
                        {
                            Status = ModuleDownloadStatus.Failed,
                            StatusText = "Move failed",
                            Progress = 0
                        };
                        DownloadQueueService.Instance.SetModuleState(module, errorState);
                        System.Windows.MessageBox.Show(
                            $"Failed to move {ModuleManager.GetModuleName(module)}: {error}",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // Progress goes back to 0 on success so the card does not keep showing a
                        // finished bar.
                        var successState = new ModuleDownloadState
                        {
                            Status = ModuleDownloadStatus.Installed,
                            StatusText = "Installed",
                            Progress = 0
                        };
                        DownloadQueueService.Instance.SetModuleState(module, successState);
                    }
                }

                // The new path is saved only when every move succeeded.
                if (allMoved)
                {
                    var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                    settings.CustomModuleInstallPath = newBasePath;
                    Selmelia.Utilities.UserSettings.SaveSettings(settings);
                }

                // Caches are cleared whether or not every move succeeded, because any successful
                // move changed where that module lives.
                DownloadQueueService.Instance.InvalidateAllCaches();
            }
            catch (Exception ex)
            {
                // An exception reports failure, so the path is not saved. Module states are
                // rebuilt from disk because the loop may have stopped partway.
                allMoved = false;
                System.Windows.MessageBox.Show($"Error moving modules: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                DownloadQueueService.Instance.RefreshModuleStates();
            }

            // The setting is unchanged, so the box shows the folder that is still in use.
            if (!allMoved)
            {
                // The box is reset to the effective root from the saved settings, which still
                // names the old folder.
                txtModuleInstallPath.Text = ResourcePathResolver.GetEffectiveModuleRoot(Selmelia.Utilities.UserSettings.LoadSettings(), true);
            }

            return allMoved;
        }

        /// <summary>
        /// Installs a module, or updates it by uninstalling and then downloading again. The
        /// download itself happens through DownloadQueueService's queue.
        /// </summary>
        private async Task HandleInstallOrUpdateAsync(ModuleManager.ModuleType module, System.Windows.Controls.Button installButton, System.Windows.Controls.Button uninstallButton)
        {
            // MS Store users: if the installer didn't bundle this module's archive,
            // don't try to download. Send the user to the website instead.
            if (MsStoreDetector.IsMsStoreBuild()
                && !CheckBundledArchiveExists(module)
                && !ModuleManager.IsModuleInstalled(module))
            {
                try
                {
                    // The download page opens through the shell. Any failure to open it is
                    // ignored, and nothing is queued either way.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://downloads.example/download",
                        UseShellExecute = true,
                    });
                }
                catch (Exception) { }
                return;
            }

            bool isInstalled = ModuleManager.IsModuleInstalled(module);
            // An update is offered only for a module that is already installed.
            bool hasUpdate = isInstalled && ModuleVersionManager.ShouldOfferUpdate(module);

            if (hasUpdate)
            {
                // The card shows "Updating..." while the old copy is removed. Progress text from
                // the uninstall is thrown away.
                DownloadQueueService.Instance.SetModuleStatus(module, ModuleDownloadStatus.Extracting, "Updating...");
                var updateProgress = new Progress<string>(status => { });
                var (uninstallSuccess, uninstallError) = await ModuleManager.UninstallModuleAsync(module, updateProgress);

                if (!uninstallSuccess)
                {
                    System.Windows.MessageBox.Show($"Error uninstalling for update: {uninstallError}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The old copy is still there, so the card goes back to Installed and no
                    // download is queued.
                    DownloadQueueService.Instance.SetModuleStatus(module, ModuleDownloadStatus.Installed, "Installed");
                    return;
                }

                // The version record and caches are cleared so the queued download treats the
                // module as not installed.
                ModuleVersionManager.RemoveInstalledVersion(module);
                DownloadQueueService.Instance.InvalidateModuleCaches(module);

                // Reset this module's state before queueing a fresh download.
                DownloadQueueService.Instance.ResetModuleStateForDownload(module);
            }

            // Reached for a module that is not installed, for an installed module with no update,
            // and after a successful uninstall for an update.
            DownloadQueueService.Instance.QueueDownload(module);
        }

        private async void btnLibreOfficeInstall_Click(object sender, RoutedEventArgs e)
        {
            const ModuleManager.ModuleType module = ModuleManager.ModuleType.LibreOffice;
            await HandleInstallOrUpdateAsync(module, btnLibreOfficeInstall, btnLibreOfficeUninstall);
        }

        /// <summary>
        /// The uninstall button also works as a cancel button. While the module is Downloading,
        /// Extracting or Queued it cancels. Otherwise, including when no state exists, it
        /// uninstalls.
        /// </summary>
        private async void btnLibreOfficeUninstall_Click(object sender, RoutedEventArgs e)
        {
            var state = DownloadQueueService.Instance.GetModuleState(ModuleManager.ModuleType.LibreOffice);
            if (state?.Status == ModuleDownloadStatus.Downloading ||
                state?.Status == ModuleDownloadStatus.Extracting ||
                state?.Status == ModuleDownloadStatus.Queued)
            {
                DownloadQueueService.Instance.CancelDownload(ModuleManager.ModuleType.LibreOffice);
            }
            else
            {
                await UninstallModuleAsync(ModuleManager.ModuleType.LibreOffice);
            }
        }

        /// <summary>
        /// Switches a module card between its main content and its description panel. The clicked
        /// Border's Tag string picks the card, and unknown tags do nothing.
        /// </summary>
        private void ModuleInfoBtn_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.Border border || border.Tag is not string module)
                return;

            (System.Windows.Controls.Grid? mainContent, System.Windows.Controls.Border? descPanel) = module switch
            {
                "Upscaler" => (UpscalerMainContent, UpscalerDescPanel),
                "RemoveBackground" => (RemBgMainContent, RemBgDescPanel),
                "LibreOffice" => (LibreOfficeMainContent, LibreOfficeDescPanel),
                "EbookConverter" => (EbookMainContent, EbookDescPanel),
                "Inkscape" => (InkscapeMainContent, InkscapeDescPanel),
                "Demucs" => (DemucsMainContent, DemucsDescPanel),
                "ContextMenu" => (ContextMenuMainContent, ContextMenuDescPanel),
                _ => (null, null)
            };

            if (mainContent == null || descPanel == null)
                return;

            // Reduced motion is read from saved settings on each click.
            bool reduceMotion = Selmelia.Utilities.UserSettings.LoadSettings()?.ReduceMotion ?? false;
            var duration = TimeSpan.FromMilliseconds(150);

            // An opacity above 0.5 counts as the description being shown. A click in the middle of
            // a fade then goes back toward whichever side is closer.
            if (descPanel.Opacity > 0.5)
            {
                if (reduceMotion)
                {
                    descPanel.Opacity = 0;
                    descPanel.IsHitTestVisible = false;
                    mainContent.Opacity = 1;
                    mainContent.IsHitTestVisible = true;
                    return;
                }

                var fadeOut = new DoubleAnimation(1, 0, duration);
                var fadeIn = new DoubleAnimation(0, 1, duration);

                // Hit testing is switched only when the fade finishes. Until then the fading panel
                // still takes clicks and the appearing one does not.
                fadeOut.Completed += (s, args) =>
                {
                    descPanel.IsHitTestVisible = false;
                    mainContent.IsHitTestVisible = true;
                };

                // Both animations start together and run for 150 ms, so the two panels crossfade.
                descPanel.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                mainContent.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else
            {
                if (reduceMotion)
                {
                    mainContent.Opacity = 0;
                    mainContent.IsHitTestVisible = false;
                    descPanel.Opacity = 1;
                    descPanel.IsHitTestVisible = true;
                    return;
                }

                var fadeOut = new DoubleAnimation(1, 0, duration);
                var fadeIn = new DoubleAnimation(0, 1, duration);

                // Same sequence in the other direction: the main content fades out and hit testing
                // moves to the description when the fade ends.
                fadeOut.Completed += (s, args) =>
                {
                    mainContent.IsHitTestVisible = false;
                    descPanel.IsHitTestVisible = true;
                };

                mainContent.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                descPanel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
        }

        /// <summary>
        /// The upscaler needs the UpscaleQuality feature. Without it, a license popup is shown and
        /// nothing is queued.
        /// </summary>
        private async void btnUpscalerInstall_Click(object sender, RoutedEventArgs e)
        {
            if (!FeatureAccessPolicy.IsAllowed(SelmeliaFeature.UpscaleQuality))
            {
                ShowUpscalerQualityLicensePopup();
                return;
            }
            await HandleInstallOrUpdateAsync(ModuleManager.ModuleType.Upscaler, btnUpscalerInstall, btnUpscalerUninstall);
        }

        /// <summary>
        /// Same cancel-or-uninstall choice as the other modules, for the upscaler.
        /// </summary>
        private async void btnUpscalerUninstall_Click(object sender, RoutedEventArgs e)
        {
            var state = DownloadQueueService.Instance.GetModuleState(ModuleManager.ModuleType.Upscaler);
            if (state?.Status == ModuleDownloadStatus.Downloading ||
                state?.Status == ModuleDownloadStatus.Extracting ||
                state?.Status == ModuleDownloadStatus.Queued)
            {
                DownloadQueueService.Instance.CancelDownload(ModuleManager.ModuleType.Upscaler);
            }
            else
            {
                await UninstallModuleAsync(ModuleManager.ModuleType.Upscaler);
            }
        }

        /// <summary>
        /// The e-book converter goes through the shared install or update path.
        /// </summary>
        private async void btnEbookInstall_Click(object sender, RoutedEventArgs e)
        {
            const ModuleManager.ModuleType module = ModuleManager.ModuleType.EbookConverter;
            await HandleInstallOrUpdateAsync(module, btnEbookInstall, btnEbookUninstall);
        }

        private async void btnEbookUninstall_Click(object sender, RoutedEventArgs e)
        {
            var state = DownloadQueueService.Instance.GetModuleState(ModuleManager.ModuleType.EbookConverter);
            if (state?.Status == ModuleDownloadStatus.Downloading ||
                state?.Status == ModuleDownloadStatus.Extracting ||
                state?.Status == ModuleDownloadStatus.Queued)
            {
                DownloadQueueService.Instance.CancelDownload(ModuleManager.ModuleType.EbookConverter);
            }
            else
            {
                await UninstallModuleAsync(ModuleManager.ModuleType.EbookConverter);
            }
        }

        /// <summary>
        /// Inkscape goes through the shared install or update path.
        /// </summary>
        private async void btnInkscapeInstall_Click(object sender, RoutedEventArgs e)
        {
            const ModuleManager.ModuleType module = ModuleManager.ModuleType.Inkscape;
            await HandleInstallOrUpdateAsync(module, btnInkscapeInstall, btnInkscapeUninstall);
        }

        private async void btnInkscapeUninstall_Click(object sender, RoutedEventArgs e)
        {
            var state = DownloadQueueService.Instance.GetModuleState(ModuleManager.ModuleType.Inkscape);
            if (state?.Status == ModuleDownloadStatus.Downloading ||
                state?.Status == ModuleDownloadStatus.Extracting ||
                state?.Status == ModuleDownloadStatus.Queued)
            {
                DownloadQueueService.Instance.CancelDownload(ModuleManager.ModuleType.Inkscape);
            }
            else
            {
                await UninstallModuleAsync(ModuleManager.ModuleType.Inkscape);
            }
        }

        /// <summary>
        /// Background removal uses the same cancel-or-uninstall choice.
        /// </summary>
        private async void btnRemBgUninstall_Click(object sender, RoutedEventArgs e)
        {
            var state = DownloadQueueService.Instance.GetModuleState(ModuleManager.ModuleType.RemoveBackground);
            if (state?.Status == ModuleDownloadStatus.Downloading ||
                state?.Status == ModuleDownloadStatus.Extracting ||
                state?.Status == ModuleDownloadStatus.Queued)
            {
                DownloadQueueService.Instance.CancelDownload(ModuleManager.ModuleType.RemoveBackground);
            }
            else
            {
                await UninstallModuleAsync(ModuleManager.ModuleType.RemoveBackground);
            }
        }

        /// <summary>
        /// Demucs uses the same cancel-or-uninstall choice.
        /// </summary>
        private async void btnDemucsUninstall_Click(object sender, RoutedEventArgs e)
        {
            var state = DownloadQueueService.Instance.GetModuleState(ModuleManager.ModuleType.Demucs);
            if (state?.Status == ModuleDownloadStatus.Downloading ||
                state?.Status == ModuleDownloadStatus.Extracting ||
                state?.Status == ModuleDownloadStatus.Queued)
            {
                DownloadQueueService.Instance.CancelDownload(ModuleManager.ModuleType.Demucs);
            }
            else
            {
                await UninstallModuleAsync(ModuleManager.ModuleType.Demucs);
            }
        }

        /// <summary>
        /// Registers the shell context menu in the user's preferred language. Both buttons stay
        /// disabled, with an amber status, until UpdateContextMenuStatus sets them from the actual
        /// registration.
        /// </summary>
        private async void btnContextMenuEnable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnContextMenuEnable.IsEnabled = false;
                btnContextMenuDisable.IsEnabled = false;
                txtContextMenuStatus.Text = T("Installing...");
                txtContextMenuStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 215, 107));

                var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                // If settings fail to load, the language falls back to "en-US".
                var language = settings?.PreferredLanguage ?? "en-US";

                // Registration runs on a thread-pool thread so the UI stays responsive. The await
                // brings control back to the UI thread.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    Selmelia.Utilities.ContextMenuRegistrar.InstallContextMenu(language);
                });

                // The enabled flag is saved only if settings loaded. The status shown never
                // depends on this flag.
                if (settings != null)
                {
                    settings.ContextMenuEnabled = true;
                    Selmelia.Utilities.UserSettings.SaveSettings(settings);
                }

                UpdateContextMenuStatus();
            }
            catch (Exception)
            {
                // On failure the status still comes from the registrar, which also turns the right
                // button back on.
                UpdateContextMenuStatus();
            }
        }

        /// <summary>
        /// Removes the shell context menu. Both buttons are disabled while it runs, and the status
        /// is read back from the registrar afterwards.
        /// </summary>
        private async void btnContextMenuDisable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnContextMenuEnable.IsEnabled = false;
                btnContextMenuDisable.IsEnabled = false;
                txtContextMenuStatus.Text = T("Uninstalling...");
                txtContextMenuStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 215, 107));

                await System.Threading.Tasks.Task.Run(() =>
                {
                    Selmelia.Utilities.ContextMenuRegistrar.UninstallContextMenu();
                });

                var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                if (settings != null)
                {
                    settings.ContextMenuEnabled = false;
                    Selmelia.Utilities.UserSettings.SaveSettings(settings);
                }

                UpdateContextMenuStatus();
            }
            catch (Exception)
            {
                UpdateContextMenuStatus();
            }
        }

        /// <summary>
        /// Sets the status text, colour and buttons from the registrar's actual state: green
        /// "Enabled" or red "Disabled". Exactly one of the two buttons is enabled.
        /// </summary>
        private void UpdateContextMenuStatus()
        {
            bool isInstalled = Selmelia.Utilities.ContextMenuRegistrar.IsContextMenuInstalled();

            txtContextMenuStatus.Text = T(isInstalled ? "Enabled" : "Disabled");
            txtContextMenuStatus.Foreground = isInstalled
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 255, 107))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 107, 107));

            btnContextMenuEnable.IsEnabled = !isInstalled;
            btnContextMenuDisable.IsEnabled = isInstalled;
        }

        /// <summary>
        /// Uninstalls one module and brings its card in line with what is on disk. An uninstall
        /// that reports an error is still treated as a success when the install path is gone.
        /// </summary>
        private async Task UninstallModuleAsync(ModuleManager.ModuleType module)
        {
            try
            {
                string moduleName = ModuleManager.GetModuleName(module);
                // Progress text from the uninstall is ignored.
                var progress = new Progress<string>(status => { });

                var (success, error) = await ModuleManager.UninstallModuleAsync(module, progress);

                if (success)
                {
                    ModuleVersionManager.RemoveInstalledVersion(module);
                    DownloadQueueService.Instance.InvalidateModuleCaches(module);
                    // Refresh only this module so other modules' states stay untouched.
                    DownloadQueueService.Instance.RefreshSingleModuleState(module);

                    // The disk is checked again after the uninstall, so the card shows whether the
                    // module is really gone.
                    bool stillInstalled = ModuleManager.IsModuleInstalled(module);
                    DownloadQueueService.Instance.SetModuleStatus(
                        module,
                        stillInstalled ? ModuleDownloadStatus.Installed : ModuleDownloadStatus.NotInstalled,
                        stillInstalled ? "Installed" : "Not Installed");
                }
                else
                {
                    // If the install directory is gone, the uninstall actually succeeded.
                    // Reconcile the UI instead of showing an error.
                    string installPathAfter = ModuleManager.GetModuleInstallPath(module);
                    // An empty path or a missing folder or executable is treated as uninstalled.
                    // The uninstall is recorded and the card is reset, and no error is shown.
                    if (string.IsNullOrEmpty(installPathAfter) || (!Directory.Exists(installPathAfter) && !File.Exists(installPathAfter)))
                    {
                        // Only this branch records the uninstall under the module's key. The
                        // success branch above only removes the installed version.
                        ModuleVersionManager.TrackUninstallation(ModuleVersionManager.GetModuleKey(module));
                        ModuleVersionManager.RemoveInstalledVersion(module);
                        DownloadQueueService.Instance.InvalidateModuleCaches(module);
                        DownloadQueueService.Instance.RefreshSingleModuleState(module);
                        DownloadQueueService.Instance.SetModuleStatus(
                            module,
                            ModuleDownloadStatus.NotInstalled,
                            "Not Installed");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show($"Error uninstalling {moduleName}: {error}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation is ignored by the catch above. Any other exception is shown here,
                // and the module's state is left as it was.
                System.Windows.MessageBox.Show($"Error uninstalling module: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
