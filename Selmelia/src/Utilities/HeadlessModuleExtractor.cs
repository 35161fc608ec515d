using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Selmelia.Views;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Sets up optional modules that ship as archives with the app
    /// ({resource root}/{models|tools}/{module folder}.7z) into the writable module root,
    /// without downloading anything. The popup variant shows the module operation dialog while
    /// it works; without a running WPF application it works silently.
    /// </summary>
    public static class HeadlessModuleExtractor
    {
        private static readonly SemaphoreSlim _extractLock = new(1, 1);

        public static bool HasBundledArchive(ModuleManager.ModuleType module)
        {
            return FindArchive(module) != null;
        }

        public static Task<bool> TryExtractBundledModuleAsync(ModuleManager.ModuleType module, CancellationToken cancellationToken = default)
        {
            return TryExtractBundledModuleAsync(module, null, cancellationToken);
        }

        /// <summary>
        /// Returns true when the module is installed afterwards. Failures are reported as false.
        /// </summary>
        public static async Task<bool> TryExtractBundledModuleAsync(
            ModuleManager.ModuleType module,
            IProgress<int>? progress,
            CancellationToken cancellationToken = default)
        {
            await _extractLock.WaitAsync(cancellationToken);
            try
            {
                if (ModuleManager.IsModuleInstalled(module))
                {
                    return true;
                }

                string? archive = FindArchive(module);
                if (archive == null)
                {
                    return false;
                }

                string destination = Path.Combine(
                    ResourcePathResolver.GetEffectiveModuleRoot(),
                    ModuleManager.GetModuleSubdirectory(module),
                    ModuleManager.GetModuleFolderName(module));

                try
                {
                    Directory.CreateDirectory(destination);
                    await ToolExtractionService.ExtractArchiveAsync(archive, destination, progress, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LogManager.Log($"Setting up bundled {ModuleManager.GetModuleName(module)} failed: {ex.Message}");
                    return false;
                }

                ModuleInstallService.InvalidateModuleCaches(module);
                if (!ModuleManager.IsModuleInstalled(module))
                {
                    return false;
                }

                ModuleVersionManager.TrackInstallation(
                    ModuleVersionManager.GetModuleKey(module),
                    ModuleManager.GetModuleInstallPath(module) ?? destination,
                    ModuleVersionManager.GetBundledVersion(module),
                    "bundled");
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            finally
            {
                _extractLock.Release();
            }
        }

        /// <summary>
        /// Same as TryExtractBundledModuleAsync, with the module operation dialog showing the
        /// progress. Cancelling in the dialog cancels the extraction.
        /// </summary>
        public static async Task<bool> TryExtractBundledModuleWithPopupAsync(
            ModuleManager.ModuleType module,
            CancellationToken cancellationToken = default)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || ModuleManager.IsModuleInstalled(module))
            {
                return await TryExtractBundledModuleAsync(module, cancellationToken);
            }

            string moduleName = ModuleManager.GetModuleName(module);
            ModuleOperationDialog dialog = null;
            await dispatcher.InvokeAsync(() =>
            {
                dialog = new ModuleOperationDialog(EmailSender.T("Setting up {0}", moduleName));
                dialog.Show();
            });

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, dialog.GetCancellationToken());
            var progress = new Progress<int>(percent =>
                dialog.UpdateStatusAndProgress(EmailSender.T("Setting up... {0}%", percent), percent));

            bool success = await TryExtractBundledModuleAsync(module, progress, linked.Token);
            if (success)
            {
                dialog.MarkCompleted(EmailSender.T("{0} is ready.", moduleName));
                await dialog.AutoCloseAfterDelayAsync();
            }
            else
            {
                dialog.MarkFailed(EmailSender.T("Failed to prepare {0}.", moduleName));
            }

            return success;
        }

        private static string? FindArchive(ModuleManager.ModuleType module)
        {
            return ToolExtractionService.FindBundledArchive(
                ModuleManager.GetModuleSubdirectory(module),
                ModuleManager.GetModuleFolderName(module));
        }
    }
}
