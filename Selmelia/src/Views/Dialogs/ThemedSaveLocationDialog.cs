using System;
using System.IO;
using System.Windows;
using Selmelia.Views.Dialogs;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Why the original folder cannot take the output; picks the text of the save-location dialog.
    /// </summary>
    public enum PermissionDeniedReason
    {
        Unknown,
        ControlledFolderAccess,
        ElevatedAccessRequired
    }

    /// <summary>
    /// Outcome of <see cref="ThemedSaveLocationDialog.GetSafeOutputPath"/>: a usable path, a
    /// cancelled dialog, or a failure.
    /// </summary>
    public sealed class SaveLocationResult
    {
        public string? Path { get; private init; }
        public bool IsSuccess { get; private init; }
        public bool WasCancelled { get; private init; }

        public static SaveLocationResult Success(string path) => new() { Path = path, IsSuccess = true };
        public static SaveLocationResult Cancelled() => new() { WasCancelled = true };
        public static SaveLocationResult Failed() => new();
    }

    /// <summary>
    /// Returns the output path in the original folder when that folder can be written to;
    /// otherwise asks the user for another location through ThemedSaveLocationDialogWindow.
    /// </summary>
    public static class ThemedSaveLocationDialog
    {
        public static SaveLocationResult GetSafeOutputPath(string originalPath, string fileName)
        {
            if (!string.IsNullOrWhiteSpace(originalPath) &&
                FileLockWaiter.TryWaitForWritableAccess(originalPath, out _, 1))
            {
                return SaveLocationResult.Success(Path.Combine(originalPath, fileName));
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return SaveLocationResult.Failed();

            // Conversions call this from worker threads; the dialog is shown on the UI thread.
            return dispatcher.CheckAccess()
                ? ShowDialog(originalPath, fileName)
                : dispatcher.Invoke(() => ShowDialog(originalPath, fileName));
        }

        private static SaveLocationResult ShowDialog(string originalPath, string fileName)
        {
            try
            {
                var dialog = new ThemedSaveLocationDialogWindow
                {
                    FileName = fileName,
                    DeniedReason = GetDeniedReason(originalPath)
                };
                var owner = Application.Current.MainWindow;
                if (owner != null && owner.IsLoaded)
                    dialog.Owner = owner;

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                    return SaveLocationResult.Success(dialog.SelectedPath);

                return SaveLocationResult.Cancelled();
            }
            catch (Exception)
            {
                return SaveLocationResult.Failed();
            }
        }

        /// <summary>
        /// System folders need elevation; the user's own folders are the ones Controlled Folder
        /// Access guards.
        /// </summary>
        private static PermissionDeniedReason GetDeniedReason(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                return PermissionDeniedReason.Unknown;

            string full;
            try { full = Path.GetFullPath(directory); }
            catch { return PermissionDeniedReason.Unknown; }

            if (IsUnder(full, Environment.SpecialFolder.ProgramFiles) ||
                IsUnder(full, Environment.SpecialFolder.ProgramFilesX86) ||
                IsUnder(full, Environment.SpecialFolder.Windows) ||
                IsUnder(full, Environment.SpecialFolder.CommonApplicationData))
                return PermissionDeniedReason.ElevatedAccessRequired;

            if (IsUnder(full, Environment.SpecialFolder.UserProfile))
                return PermissionDeniedReason.ControlledFolderAccess;

            return PermissionDeniedReason.Unknown;
        }

        private static bool IsUnder(string path, Environment.SpecialFolder folder)
        {
            var root = Environment.GetFolderPath(folder);
            return !string.IsNullOrEmpty(root) &&
                   path.StartsWith(root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
