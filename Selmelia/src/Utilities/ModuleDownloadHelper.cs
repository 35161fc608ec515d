using System;
using System.Threading.Tasks;
using System.Windows;
using Selmelia.Views;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Asks for a missing module with the download banner above the window and installs it when
    /// the user agrees. Without a WPF application the module is installed directly.
    /// </summary>
    public static class ModuleDownloadHelper
    {
        /// <summary>
        /// True when the module is installed afterwards; false when the user declines, cancels or
        /// the install fails.
        /// </summary>
        public static async Task<bool> DownloadModuleWithBannerAsync(
            Window owner,
            ModuleManager.ModuleType module,
            string title,
            string subtitle)
        {
            if (ModuleManager.IsModuleInstalled(module))
            {
                return true;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return (await ModuleInstallService.InstallAsync(module)).Success;
            }

            DownloadBanner banner = null;
            void CreateBanner()
            {
                banner = new DownloadBanner();
                banner.DownloadRequested += async (_, _) => await RunInstallAsync(banner, module);
                banner.ShowAboveWindow(owner, title, subtitle);
            }

            // Callers may run on the UI thread or on a worker thread that blocks on the result.
            if (dispatcher.CheckAccess())
            {
                CreateBanner();
            }
            else
            {
                await dispatcher.InvokeAsync(CreateBanner);
            }

            return await banner.ResultTask;
        }

        private static async Task RunInstallAsync(DownloadBanner banner, ModuleManager.ModuleType module)
        {
            bool success = false;
            try
            {
                var progress = new Progress<ModuleInstallProgress>(update =>
                {
                    banner.UpdateProgress(update.Percent);
                    banner.UpdateStatus(update.Message);
                });

                var result = await ModuleInstallService.InstallAsync(module, progress, banner.GetCancellationToken());
                success = result.Success && ModuleManager.IsModuleInstalled(module);
                if (success)
                {
                    banner.MarkCompleted(EmailSender.T("Installed"));
                }
                else
                {
                    banner.MarkFailed(result.ErrorMessage ?? EmailSender.T("Installation failed."));
                }
            }
            catch (OperationCanceledException)
            {
                banner.MarkFailed(EmailSender.T("Cancelled"));
            }
            catch (Exception ex)
            {
                banner.MarkFailed(ex.Message);
            }

            banner.SetResult(success);
            await banner.AutoCloseAfterDelayAsync();
        }
    }
}
