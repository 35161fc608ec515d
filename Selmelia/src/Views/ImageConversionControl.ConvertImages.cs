/*
 * Converts the control's queued images one at a time to the selected format, and fades a settings
 * button back to its resting color. ConvertImages is both the start and cancel action: a call
 * while a run is active cancels the shared token source instead of starting again. Each file goes
 * through ProcessImageFileAsync with a per-file progress handler. Converted files leave imageFiles
 * and failures with error text are collected. After the loop the status, UI and token source are
 * reset before any failure popup is shown.
 */
using Selmelia.Utilities;
using Selmelia.Modules.MetadataProcessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelia.Views
{
    public partial class ImageConversionControl : UserControl
    {
        #region Button Animation Helpers

        /// <summary>
        /// Fades the button's background to originalBackground's color over 300 ms, then clears the
        /// local Background so the styled value applies again, and restores the text. A non-solid
        /// originalBackground fades to transparent.
        /// </summary>
        private async Task TogglePreviewFromSettingsButtonAsync(Button button, Brush originalBackground, string originalText)
        {
            if (button == null)
            {
                return;
            }

            var lightSettings = originalBackground as SolidColorBrush;
            var lightEndColor = lightSettings?.Color ?? Colors.Transparent;

            if (button.Background is SolidColorBrush solid)
            {
                // A frozen brush cannot be animated, so a clone is assigned to the button and
                // animated in its place.
                var brush = solid.IsFrozen ? solid.Clone() : solid;
                button.Background = brush;

                var lightAnimation = new ColorAnimation
                {
                    To = lightEndColor,
                    Duration = TimeSpan.FromMilliseconds(300)
                };
                brush.BeginAnimation(SolidColorBrush.ColorProperty, lightAnimation);
            }

            // The wait matches the animation's duration, so the background is cleared only once
            // the fade has finished.
            await Task.Delay(300);
            button.ClearValue(Control.BackgroundProperty);
            button.Content = originalText;
        }

        private enum PaletteValueFormat
        {
            Hex,
            Rgb,
            Hsl,
            Cmyk
        }
        #endregion

        private async void ConvertImages()
        {
            // A non-null token source means a run is in progress. This call only requests
            // cancellation, and the running loop sees it at its next check.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                SetStatus(T("Cancelling conversion..."));
                return;
            }

            if (_isEnhancementMode)
            {
                await ProcessEnhancementAsync();
                return;
            }

            if (imageFiles.Count == 0)
            {
                SetStatus(T("No images to convert."));
                return;
            }

            var toFormat = (cbToFormat.SelectedItem as string)?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(toFormat))
            {
                SetStatus(T("Select a target format."));
                return;
            }

            RememberImageTargetFormat(cbToFormat.SelectedItem as string);

            // The loop works on a snapshot because converted files are removed from imageFiles
            // while it runs.
            var filesToConvert = imageFiles.ToList();

            isProcessing = true;

            AnimateConversionButtonToCancel();
            lvImageFiles.IsEnabled = false;
            _cancellationTokenSource = new CancellationTokenSource();
            int totalFiles = filesToConvert.Count;
            int successCount = 0;
            int repairedCount = 0;
            int closestValidCount = 0;
            var conversionErrors = new List<(string FileName, string ErrorDetails, string FilePath, string TargetFormat, string ActionTaken)>();
            bool wasCanceledEarly = false;

            foreach (var file in filesToConvert)
            {
                if (_cancellationTokenSource.Token.IsCancellationRequested) break;

                DisplayPreview(file.FilePath);

                // Only successes count toward progress, so with 3 of 10 converted this shows 30%.
                // Failed files never advance it.
                int preProcessPercent = (int)Math.Round(successCount * 100.0 / totalFiles);
                SetProgressStatus(T("Converting... {0}%", preProcessPercent));
                // The lambda captures this copy, so progress for the current file builds on the
                // count at the moment the file started.
                var capturedSuccess = successCount;
                var progressHandler = new Progress<double>(p =>
                {
                    // p is the current file's percent (0-100), so with 3 of 10 done and p = 50
                    // this shows (3 + 0.5) * 100 / 10 = 35%.
                    int partialPercent = (int)Math.Round((capturedSuccess + p / 100.0) * 100.0 / totalFiles);
                    SetProgressStatus(T("Converting... {0}%", partialPercent));
                });

                var (processStarted, processedFilePath, wasUserAbort, ffmpegError, wasQualityFallback) = await ProcessImageFileAsync(file, toFormat, _cancellationTokenSource.Token, progressHandler);
                // The status text below treats this as the user declining to pick a save location,
                // which ends the whole batch.
                if (wasUserAbort)
                {
                    wasCanceledEarly = true;
                    break;
                }

                // If cancellation arrives while a file is converting, that file's output is
                // deleted and the batch stops.
                if (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    if (processStarted && !string.IsNullOrEmpty(processedFilePath) && File.Exists(processedFilePath))
                    {
                        try { File.Delete(processedFilePath); } catch { }
                    }
                    break;
                }

                if (processStarted)
                {
                    successCount++;
                    if (wasQualityFallback) repairedCount++;
                    // A result whose extension differs from the requested format counts as
                    // "Closest Valid", for example asking for "webp" and receiving a ".png".
                    if (!string.IsNullOrWhiteSpace(processedFilePath) && !string.Equals(Path.GetExtension(processedFilePath), "." + toFormat, StringComparison.OrdinalIgnoreCase))
                    {
                        closestValidCount++;
                    }
                    // Only converted files leave the list, so after a cancel the failed and
                    // unprocessed files stay queued.
                    imageFiles.Remove(file);
                }
                else if (!string.IsNullOrEmpty(ffmpegError))
                {
                    // Track FFmpeg error details for the failure popup
                    conversionErrors.Add((file.FileName, ffmpegError, file.FilePath, toFormat, null));
                }

                int processedPercent = (int)Math.Round(successCount * 100.0 / totalFiles);
                SetProgressStatus(T("Converting... {0}%", processedPercent));

                await Task.Delay(100);
                // Shows the next remaining file in the preview.
                if (imageFiles.Count > 0)
                {
                    DisplayPreview(imageFiles.First().FilePath);
                }
            }

            if (wasCanceledEarly)
            {
                SetStatus(T("Conversion canceled - no save location selected."));
                ResetConversionUIState();
                RestorePreviewAfterCancellation();
            }
            else if (_cancellationTokenSource.Token.IsCancellationRequested)
            {
                SetStatus(T("Conversion canceled."));
                ResetConversionUIState();
            }
            else
            {
                string summaryText = T("Converted {0} of {1} images successfully.", successCount, totalFiles);
                if (repairedCount > 0)
                {
                    summaryText += $" ({repairedCount} Repaired)";
                }
                if (closestValidCount > 0)
                {
                    summaryText += $" ({closestValidCount} Closest Valid)";
                }

                SetStatus(summaryText);
                // After a full run the list is cleared, so files that failed are dropped from the
                // queue as well.
                imageFiles.Clear();
                UpdateFileListVisibility();
                ResetUI();
            }
            isProcessing = false;

            await ResetConversionButtonAnimated();
            // Read before Dispose, because Token throws once its source is disposed.
            bool wasCanceled = _cancellationTokenSource.Token.IsCancellationRequested;
            _cancellationTokenSource.Dispose();
            // Null marks that no run is active, so the next call starts a new conversion.
            _cancellationTokenSource = null;

            // Show bug popup if there are conversion errors and we didn't cancel
            if (!wasCanceled)
            {
                if (conversionErrors.Count > 0)
                {
                    Selmelia.Utilities.BugReportHelper.ShowConversionFailurePopup(
                        this, 
                        conversionErrors);
                }
            }
        }
    }
}
