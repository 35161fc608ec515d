/*
 * Runs the enhancement actions of the image conversion view: background removal and AI upscaling
 * over the queued imageFiles list, with palette tags handed to ProcessColorPaletteAsync.
 * ProcessEnhancementAsync reads the selected enhancement tag and applies the feature-access
 * checks. It installs the needed module or model on demand, then drains imageFiles from the front,
 * removing each entry once it is handled. Every item gets its output path from GetOutputPath,
 * which builds it in the custom save directory or asks ThemedSaveLocationDialog, and then avoids
 * name collisions through GetUniqueOutputPath. Upscaling first makes temporary downscaled copies
 * of large stills and may copy inputs whose names contain spaces or hyphens to temp names. Both
 * loops share isProcessing, the file list's enabled state and a cancellation token source with the
 * conversion button, and they reset the UI when they end.
 */
using Selmelia.Utilities;
using Selmelia.Modules;
using IOPath = System.IO.Path;
using SDPath = System.Drawing.Drawing2D;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SDImage = System.Drawing.Image;
using SDBitmap = System.Drawing.Bitmap;
using NPoint = System.Windows.Point;
using Newtonsoft.Json.Linq;

namespace Selmelia.Views
{
    public partial class ImageConversionControl : UserControl
    {
        /// <summary>
        /// Shows baseText on the button and starts a 500 ms DispatcherTimer that appends zero to
        /// three dots, cycling through "Processing", "Processing.", "Processing.." and
        /// "Processing...". The timer is kept in the shared conversionTimer field so
        /// StopProcessingAnimation can stop it, and its ticks arrive on the dispatcher of the
        /// creating thread, so the button can be changed directly.
        /// </summary>
        private void StartProcessingAnimation(Button button, string baseText = "Processing")
        {
            dotCount = 0;
            button.Content = baseText;

            conversionTimer = new DispatcherTimer();
            conversionTimer.Interval = TimeSpan.FromMilliseconds(500);
            conversionTimer.Tick += (s, e) =>
            {
                // The modulo keeps dotCount in the range 0 to 3, so the tick after three dots goes
                // back to no dots.
                dotCount = (dotCount + 1) % 4;
                button.Content = baseText + new string('.', dotCount);
            };
            conversionTimer.Start();
        }

        /// <summary>
        /// Stops and drops the shared timer if one exists and puts originalText back; when no
        /// animation is running it only sets the text.
        /// </summary>
        private void StopProcessingAnimation(Button button, string originalText)
        {
            if (conversionTimer != null)
            {
                conversionTimer.Stop();
                conversionTimer = null;
            }
            button.Content = originalText;
        }
        /// <summary>
        /// Dispatches on the selected enhancement tag. Palette tags go to ProcessColorPaletteAsync
        /// before any access check. RemBg, and Upscale with the Quality model, are gated by
        /// FeatureAccessPolicy and show a popup instead of running when not allowed. Upscale then
        /// hands off to ProcessUpscaleAsync, while RemBg continues here with module install, model
        /// download and the per-file loop.
        /// </summary>
        private async Task ProcessEnhancementAsync()
        {
            // An empty queue ends the call before the tag is read, so no popup, install or
            // download prompt appears.
            if (imageFiles.Count == 0)
            {
                SetStatus(T("No images to process."));
                return;
            }

            string enhancementTag = GetSelectedEnhancementTag();

            if (IsPaletteEnhancement(enhancementTag))
            {
                await ProcessColorPaletteAsync();
                return;
            }

            if (enhancementTag == "RemBg")
            {
                if (!FeatureAccessPolicy.IsAllowed(SelmeliaFeature.RemoveBackground))
                {
                    ShowQuickRemovePopup();
                    return;
                }
            }

            // Only the Quality model is gated; a missing setting falls back to Fast, which needs
            // no access check.
            if (enhancementTag == "Upscale")
            {
                string selectedUpscaleModel = UserSettings.LoadSettings()?.UpscaleModel ?? "Fast";
                if (selectedUpscaleModel.Equals("Quality", StringComparison.OrdinalIgnoreCase) &&
                    !FeatureAccessPolicy.IsAllowed(SelmeliaFeature.UpscaleQuality))
                {
                    ShowUpgradeRequiredPopup(T("AI Upscaling (Quality)"));
                    return;
                }
            }

            if (enhancementTag == "Upscale")
            {
                await ProcessUpscaleAsync();
                return;
            }

            // When the module is missing, a bundled archive is extracted if one exists, otherwise
            // the module is downloaded with a banner. In both cases the install check is repeated
            // afterwards, so an extraction or download that completes but still leaves the module
            // absent stops the run.
            if (enhancementTag == "RemBg")
            {
                if (!RemoveBackgroundUtility.IsRemoveBackgroundInstalled())
                {
                    if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.RemoveBackground))
                    {
                        SetStatus(T("Preparing Remove Background module for first use..."));
                        if (!await HeadlessModuleExtractor.TryExtractBundledModuleWithPopupAsync(
                                ModuleManager.ModuleType.RemoveBackground)
                            || !RemoveBackgroundUtility.IsRemoveBackgroundInstalled())
                        {
                            SetStatus(T("Failed to prepare Remove Background module. Please try again."));
                            return;
                        }

                        SetStatus(T("Remove Background installed successfully. Starting processing..."));
                    }
                    else
                    {
                        SetStatus(T("Remove Background module not installed. Downloading..."));

                        if (!await ModuleDownloadHelper.DownloadModuleWithBannerAsync(
                                Window.GetWindow(this),
                                ModuleManager.ModuleType.RemoveBackground,
                                T("Remove Background"),
                                T("Remove Background requires additional files")))
                        {
                            SetStatus(T("Remove Background download was canceled."));
                            return;
                        }

                        if (!RemoveBackgroundUtility.IsRemoveBackgroundInstalled())
                        {
                            SetStatus(T("Failed to install Remove Background module. Please try again."));
                            return;
                        }

                        SetStatus(T("Remove Background installed successfully. Starting processing..."));
                    }
                }

                // The model defaults to U2Net; a stored name replaces it only when it parses as a
                // RembgModel value, so an empty or unknown name keeps the default.
                var settings = UserSettings.LoadSettings();
                var selectedModel = RemoveBackgroundUtility.RembgModel.U2Net;
                if (!string.IsNullOrEmpty(settings.RemBgModel)
                    && Enum.TryParse<RemoveBackgroundUtility.RembgModel>(settings.RemBgModel, out var parsedModel))
                {
                    selectedModel = parsedModel;
                }

                // Model files are checked separately from the module. Download progress is passed
                // through NormalizePercent and shown as a whole percent, and a failed download
                // shows its error message, after which no file is processed.
                if (!RemoveBackgroundUtility.IsModelInstalled(selectedModel))
                {
                    SetStatus(T("Downloading model..."));
                    var progress = new Progress<double>(percent =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            double normalizedPercent = ConversionProgress.NormalizePercent(percent);
                            SetStatus(T("Downloading model... {0:F0}%", normalizedPercent));
                        });
                    });
                    var downloadResult = await RemoveBackgroundUtility.DownloadModelAsync(
                        selectedModel, progress, CancellationToken.None);
                    if (!downloadResult.Success)
                    {
                        SetStatus(T("Failed to download model: {0}", downloadResult.ErrorMessage));
                        return;
                    }
                }

                // From here the run counts as processing: the conversion button becomes a cancel
                // button and the file list is locked. A fresh token source is created; the loop
                // checks it before each file and passes it to RemoveBackgroundAsync.
                isProcessing = true;
                AnimateConversionButtonToCancel();
                lvImageFiles.IsEnabled = false;
                _cancellationTokenSource = new CancellationTokenSource();

                // totalFiles is fixed here while imageFiles shrinks as items are removed, so every
                // percentage stays relative to the original batch size.
                int totalFiles = imageFiles.Count;
                int successCount = 0;
                var failedFiles = new List<string>();
                bool saveDialogCancelled = false;

                // Create a persistent session to avoid repeated ONNX session creation
                Microsoft.ML.OnnxRuntime.InferenceSession rembgSession = null;
                // If creating the shared session throws, the error is ignored and rembgSession
                // stays null; that null is what RemoveBackgroundAsync receives for every file.
                try
                {
                    rembgSession = RemoveBackgroundUtility.CreateSession(selectedModel);
                }
                catch (Exception)
                {
                }

                try
                {
                    // The loop always takes the first queued item and removes it once handled, so
                    // the list drains from the front. A token cancel or a cancelled save dialog
                    // breaks out with the current item still queued.
                    while (imageFiles.Count > 0)
                    {
                        if (_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        var file = imageFiles.First();
                        DisplayPreview(file.FilePath);

                        // Progress before a file starts counts only completed successes: with 4
                        // files and 1 success it is round(100 / 4) = 25%. A single-file batch
                        // starts at 0% and is then driven by the per-file callback.
                        int progress = totalFiles > 1
                            ? (int)Math.Round((double)(successCount * 100) / totalFiles)
                            : 0;
                        SetProgressStatus(T("Removing... {0}%", progress));

                        // Determine output extension from input (GIF/WebP/APNG keep their format, others become PNG)
                        string outputExt = GetBackgroundRemovalOutputExtension(file.FilePath);
                        // A cancelled save dialog stops the whole batch. A null or empty path
                        // without cancellation fails only this file, which is then removed and
                        // skipped.
                        string outputPath = GetOutputPath(file.FilePath, "_no_bg", outputExt, out bool saveDialogCancelledForFile);
                        if (saveDialogCancelledForFile)
                        {
                            saveDialogCancelled = true;
                            break;
                        }

                        if (string.IsNullOrEmpty(outputPath))
                        {
                            failedFiles.Add(file.FileName);
                            imageFiles.Remove(file);
                            continue;
                        }

                        // Lambdas capture variables, so the count is copied to pin the base at its
                        // value when this file started. With 4 files, a base of 1 and this file at
                        // 40% gives round(25 + 40 / 4) = 35%; with one file, the file percent is
                        // shown directly.
                        int capturedSuccessCount = successCount;
                        var fileProgress = new Progress<double>(filePercent =>
                        {
                            double currentFilePercent = ConversionProgress.NormalizePercent(filePercent);
                            int normalizedOverallProgress;
                            if (totalFiles == 1)
                            {
                                normalizedOverallProgress = ConversionProgress.NormalizeRoundedPercent(currentFilePercent);
                            }
                            else
                            {
                                double fileContribution = currentFilePercent / totalFiles;
                                normalizedOverallProgress = (int)Math.Round(((double)(capturedSuccessCount * 100) / totalFiles) + fileContribution);
                            }
                            SetProgressStatus(T("Removing... {0}%", normalizedOverallProgress));
                        });
                        var edgeSettings = RemoveBackgroundUtility.EdgeRefinementSettings.FromUserSettings();
                        var (success, actualOutputPath) = await RemoveBackgroundUtility.RemoveBackgroundAsync(
                            file.FilePath, outputPath, selectedModel, edgeSettings, fileProgress, _cancellationTokenSource.Token, rembgSession);

                        // A returned path that is empty or whitespace falls back to the requested
                        // path, and success also requires the file to exist at the chosen path.
                        string finalOutputPath = !string.IsNullOrWhiteSpace(actualOutputPath) ? actualOutputPath : outputPath;

                        if (success && File.Exists(finalOutputPath))
                        {
                            successCount++;
                            long outputSize = new FileInfo(finalOutputPath).Length;

                            // Each success is logged with the output size read from disk before
                            // any replace-original move.
                            ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                            {
                                FileName = file.FileName,
                                OriginalPath = file.FilePath,
                                OutputPath = finalOutputPath,
                                OriginalSize = file.OriginalSize,
                                NewSize = outputSize,
                                TimeStamp = DateTime.Now,
                                ConversionType = "Image",
                                FromFormat = IOPath.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                                ToFormat = IOPath.GetExtension(finalOutputPath).TrimStart('.').ToUpperInvariant(),
                                WasReplaced = conversionOptionsSettings.ReplaceOriginal,
                                Status = "Success",
                                OperationType = "Background Removal"
                            });

                            // Replace-original clears the preview image and waits 100 ms before
                            // deleting the source. It then moves the output to the source path
                            // with the output's extension, so photo.jpg with a PNG result becomes
                            // photo.png. Any error here is ignored, and the file still counts as a
                            // success.
                            if (conversionOptionsSettings.ReplaceOriginal)
                            {
                                try
                                {
                                    imgPreview.Source = null;
                                    await Task.Delay(100);
                                    string replacedPath = IOPath.ChangeExtension(file.FilePath, IOPath.GetExtension(finalOutputPath));
                                    File.Delete(file.FilePath);
                                    File.Move(finalOutputPath, replacedPath);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        else
                        {
                            failedFiles.Add(file.FileName);
                        }

                        // The item is removed whether it succeeded or failed, so failed files
                        // leave the queue and are recorded only in failedFiles.
                        imageFiles.Remove(file);
                        if (imageFiles.Count > 0)
                        {
                            int newProgress = (int)Math.Round((double)(successCount * 100) / totalFiles);
                            SetProgressStatus(T("Removing... {0}%", newProgress));
                        }

                        // A 100 ms pause separates files before the preview moves on to the next
                        // queued item.
                        await Task.Delay(100);

                        if (imageFiles.Count > 0)
                        {
                            DisplayPreview(imageFiles.First().FilePath);
                        }
                    }
                }
                finally
                {
                    // The finally block disposes the session even when the loop throws.
                    rembgSession?.Dispose();
                }

                // A cancelled save dialog takes priority over a token cancel when the final
                // message is chosen; otherwise successes are reported against the original total.
                if (saveDialogCancelled)
                {
                    SetStatus(T("Processing canceled - no save location selected."));
                }
                else if (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    SetStatus(T("Processing canceled."));
                }
                else
                {
                    SetStatus(T("Background removed from {0} of {1} images successfully.", successCount, totalFiles));
                }

                // The UI reset runs after every way out of the loop, but the preview is restored
                // only for the save-dialog case. The token source is disposed and cleared last,
                // after the final status has been read from it.
                ResetConversionUIState();

                if (saveDialogCancelled)
                {
                    RestorePreviewAfterCancellation();
                }

                isProcessing = false;
                await ResetConversionButtonAnimated();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Upscales every queued image through a shared upscaler session. Otherwise it prepares
        /// downscaled copies of large stills and makes sure the upscaler is installed, and for the
        /// Quality model that model too. It then drains imageFiles from the front, going through
        /// temporary PNG files when DDS is read or written, and finally deletes the downscaled
        /// copies.
        /// </summary>
        private async Task ProcessUpscaleAsync()
        {
            // A call made while isUpscaling is set acts as the cancel action: it trips _upscaleCts
            // and resets the UI and flags at once. The running loop also sees the token and goes
            // through its own end-of-run steps.
            if (isUpscaling)
            {
                _upscaleCts?.Cancel();
                SetStatus(T("Upscaling canceled."));
                ResetConversionUIState();
                await ResetConversionButtonAnimated();
                isUpscaling = false;
                isProcessing = false;
                return;
            }

            if (imageFiles.Count == 0)
            {
                SetStatus(T("No images to upscale."));
                return;
            }

            // Downscaled copies live in a shared temp folder, which is deleted after the run if
            // any copy was made.
            string tempDownscaleDir = Path.Combine(Path.GetTempPath(), "SelmeliaDownscale");
            Directory.CreateDirectory(tempDownscaleDir);

            // The queue is snapshotted into plain path and name pairs so the background task does
            // not read the bound collection. The returned map goes from the original path to its
            // downscaled copy, and files missing from it are upscaled from their original path.
            var filesToCheck = imageFiles.Select(f => new { FilePath = f.FilePath, FileName = f.FileName }).ToList();
            Dictionary<string, string> downscaledFiles = await Task.Run(async () =>
            {
                var results = new Dictionary<string, string>();
                foreach (var fileInfo in filesToCheck)
                {
                    var (filePath, fileName) = (fileInfo.FilePath, fileInfo.FileName);

                    // GIF, the listed video extensions and APNG are never downscaled and keep
                    // their original path.
                    if (filePath.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (filePath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                        filePath.EndsWith(".webm", StringComparison.OrdinalIgnoreCase) ||
                        filePath.EndsWith(".avi", StringComparison.OrdinalIgnoreCase) ||
                        filePath.EndsWith(".mov", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (filePath.EndsWith(".apng", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // DDS dimensions come from ImageProcessor.GetDdsDimensions, with a
                    // System.Drawing load as the fallback. A zero size, a side over 8192 or more
                    // than 16,777,216 pixels in total means no downscaled copy is made.
                    if (filePath.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
                    {
                        // DDS files: decode and downscale if needed
                        var (srcWidth, srcHeight) = await Task.Run(() =>
                        {
                            var dimensions = ImageProcessor.GetDdsDimensions(filePath);
                            if (dimensions.HasValue)
                                return dimensions.Value;
                            return SDImage.FromFile(filePath) is { } img
                                ? (img.Width, img.Height) : (0, 0);
                        });

                        if (srcWidth <= 0 || srcHeight <= 0 ||
                            srcWidth > 8192 ||
                            srcHeight > 8192 ||
                            srcWidth * srcHeight > 16777216)
                        {
                            continue;
                        }

                        // The temp name adds a unique part to the base name, so inputs with the same
                        // name in different folders keep separate downscaled copies.
                        string downscaledPath = Path.Combine(tempDownscaleDir, $"{Path.GetFileNameWithoutExtension(filePath)}_{Guid.NewGuid():N}_downscaled{Path.GetExtension(filePath)}");

                        // A DDS that System.Drawing cannot load is skipped here and upscaled from
                        // its original path.
                        SDImage decodedDds;
                        try { decodedDds = SDImage.FromFile(filePath); }
                        catch { continue; }
                        using var tempImage = decodedDds;
                        // Only images with a side over 2048 are reduced; smaller ones stay out of
                        // the map.
                        if (tempImage.Width <= 2048 && tempImage.Height <= 2048)
                        {
                            continue;
                        }

                        // The longer side becomes 2048 and the other keeps the aspect ratio.
                        // Example: 4000x3000 gives a ratio of 1.333 and a size of 2048x1536, while
                        // 3000x4000 takes the else branch and gives 1536x2048. A square image also
                        // takes the else branch and becomes 2048x2048, and the clamps to 1 keep
                        // extreme ratios from producing a zero side.
                        double aspectRatio = (double)tempImage.Width / tempImage.Height;
                        int targetWidth, targetHeight;
                        if (tempImage.Width > tempImage.Height)
                        {
                            targetWidth = 2048;
                            targetHeight = (int)Math.Round(targetWidth / aspectRatio);
                        }
                        else
                        {
                            targetHeight = 2048;
                            targetWidth = (int)Math.Round(targetHeight * aspectRatio);
                        }
                        if (targetWidth < 1) targetWidth = 1;
                        if (targetHeight < 1) targetHeight = 1;

                        await DownscaleImageAsync(filePath, downscaledPath, targetWidth, targetHeight);
                        results[filePath] = downscaledPath;

                        continue;
                    }

                    // For formats other than DDS, any load or downscale error is caught, so that
                    // file simply keeps its original path.
                    try
                    {
                        using var tempImage = SDImage.FromFile(filePath);
                        if (tempImage.Width <= 2048 && tempImage.Height <= 2048)
                            continue;

                        string downscaledPath = Path.Combine(tempDownscaleDir,
                            $"{Path.GetFileNameWithoutExtension(filePath)}_{Guid.NewGuid():N}_downscaled{Path.GetExtension(filePath)}");

                        // Same sizing as the DDS branch: the longer side becomes 2048 and the
                        // other is rounded from the aspect ratio, never below 1.
                        double aspectRatio = (double)tempImage.Width / tempImage.Height;
                        int targetWidth, targetHeight;
                        if (tempImage.Width > tempImage.Height)
                        {
                            targetWidth = 2048;
                            targetHeight = (int)Math.Round(targetWidth / aspectRatio);
                        }
                        else
                        {
                            targetHeight = 2048;
                            targetWidth = (int)Math.Round(targetHeight * aspectRatio);
                        }
                        if (targetWidth < 1) targetWidth = 1;
                        if (targetHeight < 1) targetHeight = 1;

                        await DownscaleImageAsync(filePath, downscaledPath, targetWidth, targetHeight);
                        results[filePath] = downscaledPath;
                    }
                    catch
                    {
                    }
                }
                return results;
            });

            // With a custom save directory enabled but empty, the call stops before any install
            // step or upscaling.
            if (conversionOptionsSettings.UseCustomSaveDirectory &&
                string.IsNullOrEmpty(conversionOptionsSettings.CustomSaveDirectory))
            {
                SetStatus(T("Please select a save directory."));
                return;
            }

            // Missing settings fall back to a new SettingsData and a blank model name falls back
            // to Fast. The trimmed name is written back into upscaleSettings, which is later
            // passed to CreateSession and UpscaleImage.
            var upscaleSettings = UserSettings.LoadSettings() ?? new SettingsData();
            string selectedUpscaleModel = string.IsNullOrWhiteSpace(upscaleSettings.UpscaleModel)
                ? "Fast"
                : upscaleSettings.UpscaleModel.Trim();
            upscaleSettings.UpscaleModel = selectedUpscaleModel;

            // Same install sequence as background removal: extract a bundled archive when one
            // exists, otherwise download, then check the installation again.
            if (!UpscalerUtility.IsUpscalerInstalled())
            {
                if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.Upscaler))
                {
                    SetStatus(T("Preparing upscaler for first use..."));
                    if (!await HeadlessModuleExtractor.TryExtractBundledModuleWithPopupAsync(
                            ModuleManager.ModuleType.Upscaler)
                        || !UpscalerUtility.IsUpscalerInstalled())
                    {
                        SetStatus(T("Failed to prepare upscaler. Please try again."));
                        return;
                    }

                    SetStatus(T("Upscaler installed successfully. Starting upscaling..."));
                }
                else
                {
                    SetStatus(T("Upscaler not installed. Downloading..."));

                    if (!await ModuleDownloadHelper.DownloadModuleWithBannerAsync(
                            Window.GetWindow(this),
                            ModuleManager.ModuleType.Upscaler,
                            T("AI Upscaler"),
                            T("AI upscaling requires additional files (34MB)")))
                    {
                        SetStatus(T("Upscaler download was canceled."));
                        return;
                    }

                    if (!UpscalerUtility.IsUpscalerInstalled())
                    {
                        SetStatus(T("Failed to install upscaler. Please try again."));
                        return;
                    }

                    SetStatus(T("Upscaler installed successfully. Starting upscaling..."));
                }
            }

            // The Quality model has its own install check but is obtained from the same Upscaler
            // module archive or download.
            if (selectedUpscaleModel.Equals("Quality", StringComparison.OrdinalIgnoreCase)
                && !UpscalerUtility.IsQualityModelInstalled())
            {
                if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.Upscaler))
                {
                    SetStatus(T("Preparing Upscale (Quality) model for first use..."));
                    if (!await HeadlessModuleExtractor.TryExtractBundledModuleWithPopupAsync(
                            ModuleManager.ModuleType.Upscaler)
                        || !UpscalerUtility.IsQualityModelInstalled())
                    {
                        SetStatus(T("Failed to prepare Upscale (Quality) model. Please try again."));
                        return;
                    }

                    SetStatus(T("Upscale (Quality) installed successfully. Starting upscaling..."));
                }
                else
                {
                    SetStatus(T("Upscale (Quality) model not installed. Downloading..."));

                    if (!await ModuleDownloadHelper.DownloadModuleWithBannerAsync(
                            Window.GetWindow(this),
                            ModuleManager.ModuleType.Upscaler,
                            T("Upscale (Quality)"),
                            T("AI upscaling requires additional files (34MB)")))
                    {
                        SetStatus(T("Upscale (Quality) download was canceled."));
                        return;
                    }

                    if (!UpscalerUtility.IsQualityModelInstalled())
                    {
                        SetStatus(T("Failed to install Upscale (Quality) model. Please try again."));
                        return;
                    }

                    SetStatus(T("Upscale (Quality) installed successfully. Starting upscaling..."));
                }
            }

            // Flags and the token source are set only after every install step has passed, so the
            // early returns above leave isUpscaling false.
            int totalFiles = imageFiles.Count;
            int processedCount = 0;
            var failedFiles = new List<string>();
            bool saveDialogCancelledDuringUpscale = false;

            isUpscaling = true;
            isProcessing = true;
            _upscaleCts = new CancellationTokenSource();
            AnimateConversionButtonToCancel();
            lvImageFiles.IsEnabled = false;

            // Create a persistent session to avoid repeated ONNX session creation
            Microsoft.ML.OnnxRuntime.InferenceSession upscaleSession = null;
            // A failure to build the session is ignored, and a null session is then passed to
            // UpscaleImage.
            try
            {
                upscaleSession = UpscalerUtility.CreateSession(upscaleSettings);
            }
            catch (Exception)
            {
            }

            try
            {
                while (imageFiles.Count > 0)
                {
                    if (_upscaleCts.Token.IsCancellationRequested)
                    {
                        break;
                    }

                    var file = imageFiles.First();
                    DisplayPreview(file.FilePath);

                    // Progress before a file counts successful upscales only: 5 files with 2 done
                    // gives 40%.
                    int progress = totalFiles > 1 ? (int)Math.Round((double)(processedCount * 100) / totalFiles) : 0;
                    SetProgressStatus(T("Upscaling... {0}%", progress));

                    string outputPath = GetOutputPath(
                        file.FilePath,
                        "_upscaled",
                        file.FileExtension,
                        out bool saveDialogCancelled);

                    if (saveDialogCancelled)
                    {
                        saveDialogCancelledDuringUpscale = true;
                        break;
                    }

                    if (string.IsNullOrEmpty(outputPath))
                    {
                        failedFiles.Add(file.FileName);
                        imageFiles.Remove(file);
                        continue;
                    }

                    // A downscaled copy replaces the original as input when one exists.
                    // GetSafeInputFile may then copy that path to a temp name, which is deleted
                    // after this file whenever it differs from inputPath.
                    string inputPath = downscaledFiles.ContainsKey(file.FilePath)
                        ? downscaledFiles[file.FilePath]
                        : file.FilePath;

                    string safeInputPath = GetSafeInputFile(inputPath);

                    // processedCount is copied so the callback keeps this file's base. With 5
                    // files, a base of 2 and p = 50 gives round(40 + 50 / 5) = 50%.
                    int capturedProcessed = processedCount;
                    var upscaleProgress = new Progress<double>(p =>
                    {
                        int normalizedOverallProgress;
                        if (totalFiles == 1)
                        {
                            normalizedOverallProgress = ConversionProgress.NormalizeRoundedPercent(p);
                        }
                        else
                        {
                            double fileContribution = ConversionProgress.NormalizePercent(p) / totalFiles;
                            normalizedOverallProgress = (int)Math.Round(((double)(capturedProcessed * 100) / totalFiles) + fileContribution);
                        }
                        SetProgressStatus(T("Upscaling... {0}%", normalizedOverallProgress));
                    });

                    // Handle DDS input: decode DDS → PNG for upscaling
                    bool inputIsDds = Path.GetExtension(safeInputPath).Equals(".dds", StringComparison.OrdinalIgnoreCase);
                    bool outputIsDds = Path.GetExtension(outputPath).Equals(".dds", StringComparison.OrdinalIgnoreCase);
                    string upscaleSourcePath = safeInputPath;
                    string upscaleTargetPath = outputPath;
                    string ddsDecodedTemp = null;
                    string ddsEncodeTemp = null;

                    // DDS input is decoded to a PNG through Magick; if decoding fails, the DDS
                    // path itself goes to the upscaler.
                    if (inputIsDds)
                    {
                        var (decodeSuccess, decodedPngPath, _) = await ImageProcessor.DecodeDdsViaMagickAsync(safeInputPath);
                        if (decodeSuccess && !string.IsNullOrEmpty(decodedPngPath))
                        {
                            ddsDecodedTemp = decodedPngPath;
                            upscaleSourcePath = decodedPngPath;
                        }
                    }

                    if (outputIsDds)
                    {
                        // Upscale to temp PNG, then encode to DDS after
                        ddsEncodeTemp = IOPath.Combine(IOPath.GetTempPath(),
                            $"selmelia_dds_upscale_{Guid.NewGuid():N}.png");
                        upscaleTargetPath = ddsEncodeTemp;
                    }

                    // Deletes whichever of the two DDS temp files were created. It runs after
                    // normal completion and on cancellation, and the downscaled copy is left for
                    // the final sweep.
                    void Cleanup()
                    {
                        foreach (var tempFile in new[] { ddsDecodedTemp, ddsEncodeTemp })
                        {
                            if (string.IsNullOrEmpty(tempFile))
                            {
                                continue;
                            }
                            try { File.Delete(tempFile); } catch { }
                        }
                    }

                    bool success;
                    try
                    {
                        // When DDS output is wanted the upscaler writes to the temp PNG. success
                        // is then replaced by the result of encoding that PNG into outputPath,
                        // which also requires the DDS file to exist on disk.
                        success = await UpscalerUtility.UpscaleImage(
                            upscaleSourcePath,
                            upscaleTargetPath,
                            4,
                            upscaleSettings,
                            upscaleProgress,
                            upscaleSession,
                            _upscaleCts.Token);

                        // If we need DDS output, encode the upscaled image
                        if (success && outputIsDds && File.Exists(upscaleTargetPath))
                        {
                            var (encodeSuccess, _) = await ImageProcessor.ConvertToDdsViaMagickAsync(
                                upscaleTargetPath, outputPath, conversionOptionsSettings, _upscaleCts.Token);
                            success = encodeSuccess && File.Exists(outputPath);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancel from the upscaler or the encoder ends the loop here after the
                        // temp files are removed; the current item stays queued and counts as
                        // neither a success nor a failure.
                        Cleanup();
                        if (!string.Equals(safeInputPath, inputPath, StringComparison.OrdinalIgnoreCase))
                        {
                            try { File.Delete(safeInputPath); } catch { }
                        }
                        break;
                    }
                    Cleanup();

                    // Clean up temp files
                    if (!string.Equals(safeInputPath, inputPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(safeInputPath); } catch { }
                    }

                    // Success needs both a true result and the output file present on disk.
                    if (success && File.Exists(outputPath))
                    {
                        processedCount++;
                        long outputSize = new FileInfo(outputPath).Length;

                        ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                        {
                            FileName = file.FileName,
                            OriginalPath = file.FilePath,
                            OutputPath = outputPath,
                            OriginalSize = file.OriginalSize,
                            NewSize = outputSize,
                            TimeStamp = DateTime.Now,
                            ConversionType = "Image",
                            FromFormat = IOPath.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                            ToFormat = IOPath.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                            WasReplaced = conversionOptionsSettings.ReplaceOriginal,
                            Status = "Success",
                            OperationType = "Upscale"
                        });

                        // For a Free license, UpgradePromptManager decides after each success
                        // whether ThankYouPopup is shown; a missing license manager or license
                        // makes isFreeLicense false.
                        bool isFreeLicense = ((App)System.Windows.Application.Current).LicenseManager?.CurrentLicense?.LicenseType == "Free";
                        if (UpgradePromptManager.ShouldShowAfterConversion(isFreeLicense))
                        {
                            ThankYouPopup();
                        }

                        // Replace-original clears the preview, waits 100 ms, deletes the source
                        // and moves the upscaled file onto the source path; errors here are
                        // ignored.
                        if (conversionOptionsSettings.ReplaceOriginal)
                        {
                            try
                            {
                                imgPreview.Source = null;
                                await Task.Delay(100);
                                File.Delete(file.FilePath);
                                File.Move(outputPath, file.FilePath);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        failedFiles.Add(file.FileName);
                    }

                    // The item leaves the queue whether it succeeded or failed.
                    imageFiles.Remove(file);
                    if (imageFiles.Count > 0)
                    {
                        int newProgress = (int)Math.Round((double)(processedCount * 100) / totalFiles);
                        SetProgressStatus(T("Upscaling... {0}%", newProgress));
                    }

                    await Task.Delay(100);

                    if (imageFiles.Count > 0)
                    {
                        DisplayPreview(imageFiles.First().FilePath);
                    }
                }
            }
            finally
            {
                upscaleSession?.Dispose();
            }

            // The final message follows this priority: save-dialog cancel, then token cancel, then
            // the success count against the original total.
            if (saveDialogCancelledDuringUpscale)
            {
                SetStatus(T("Upscaling canceled - no save location selected."));
            }
            else if (_upscaleCts.Token.IsCancellationRequested)
            {
                SetStatus(T("Upscaling canceled."));
            }
            else
            {
                SetStatus(T("Upscaled {0} of {1} images successfully.", processedCount, totalFiles));
            }

            // UI and flags are reset before the temp downscale folder is cleared, and the token
            // source is disposed only after its state was read above.
            ResetConversionUIState();
            await ResetConversionButtonAnimated();
            _upscaleCts.Dispose();
            _upscaleCts = null;
            isUpscaling = false;
            isProcessing = false;

            // Temp copies and their folder are removed only when the pre-pass made any, and
            // deletion errors are ignored.
            if (downscaledFiles.Count > 0)
            {
                foreach (var downscaledFile in downscaledFiles.Values)
                {
                    try
                    {
                        if (File.Exists(downscaledFile))
                        {
                            File.Delete(downscaledFile);
                        }
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (Directory.Exists(tempDownscaleDir))
                    {
                        Directory.Delete(tempDownscaleDir, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Determines the output file extension for background removal.
        /// GIF, WebP and APNG inputs keep their format; everything else produces PNG.
        /// </summary>
        private static string GetBackgroundRemovalOutputExtension(string inputPath) => Path.GetExtension(inputPath)?.ToLowerInvariant() switch
        {
            ".gif" => ".gif",
            ".webp" => ".webp",
            ".apng" => ".apng",
            _       => ".png"
        };

        /// <summary>
        /// Builds the base name plus suffix plus extension, so photo.jpg with _no_bg and .png gives
        /// photo_no_bg.png. With a usable custom directory the file goes there without a dialog;
        /// otherwise ThemedSaveLocationDialog chooses from the input's directory, and either way
        /// GetUniqueOutputPath avoids an existing file. saveDialogCancelled is true only for an
        /// explicit cancel, while other dialog failures return null with it false, which callers
        /// treat as a single-file failure.
        /// </summary>
        private string GetOutputPath(string inputPath, string suffix, string extension, out bool saveDialogCancelled)
        {
            saveDialogCancelled = false; // Initialize the output parameter
            
            if (conversionOptionsSettings.UseCustomSaveDirectory &&
                !string.IsNullOrEmpty(conversionOptionsSettings.CustomSaveDirectory))
            {
                string outputFile = IOPath.GetFileNameWithoutExtension(inputPath) + suffix + extension;
                string desiredPath = IOPath.Combine(conversionOptionsSettings.CustomSaveDirectory, outputFile);

                return GetUniqueOutputPath(desiredPath);
            }
            else
            {
                string originalDirectory = IOPath.GetDirectoryName(inputPath);
                string outputFile = IOPath.GetFileNameWithoutExtension(inputPath) + suffix + extension;

                var safePathResult = GetSafeOutputPath(originalDirectory, outputFile);
                
                if (safePathResult.WasCancelled)
                {
                    // User explicitly cancelled the save dialog - treat as cancellation
                    saveDialogCancelled = true;
                    return null;
                }
                else if (!safePathResult.IsSuccess)
                {
                    // Dialog failed to open or other error
                    return null;
                }
                else
                {
                    // User selected a location successfully
                    return GetUniqueOutputPath(safePathResult.Path);
                }
            }
        }

        /// <summary>
        /// On a thread-pool thread, draws the input onto a new bitmap of exactly targetWidth by
        /// targetHeight using high-quality bicubic settings. It saves the result as PNG data
        /// whatever extension outputPath carries. The size is used as given, so callers must
        /// compute aspect-correct dimensions, and load or save errors reach the awaiting caller.
        /// </summary>
        private async Task DownscaleImageAsync(string inputPath, string outputPath, int targetWidth, int targetHeight)
        {
            await Task.Run(() =>
            {
                using (var originalImage = SDImage.FromFile(inputPath))
                {
                    using (var destinationImage = new SDBitmap(targetWidth, targetHeight))
                    {
                        using (var graphics = System.Drawing.Graphics.FromImage(destinationImage))
                        {
                            graphics.InterpolationMode = SDPath.InterpolationMode.HighQualityBicubic;
                            graphics.SmoothingMode = SDPath.SmoothingMode.HighQuality;
                            graphics.PixelOffsetMode = SDPath.PixelOffsetMode.HighQuality;
                            graphics.CompositingQuality = SDPath.CompositingQuality.HighQuality;

                            graphics.DrawImage(originalImage, 0, 0, targetWidth, targetHeight);
                        }

                        destinationImage.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
            });
        }

        /// <summary>
        /// Returns desiredPath if no file exists there; otherwise it appends _1, _2 and so on
        /// before the extension until a name is free. With photo_no_bg.png and photo_no_bg_1.png
        /// present, the result is photo_no_bg_2.png. Each candidate is built from the original base
        /// name, so the suffixes do not stack.
        /// </summary>
        private string GetUniqueOutputPath(string desiredPath)
        {
            string directory = IOPath.GetDirectoryName(desiredPath);
            string fileName = IOPath.GetFileNameWithoutExtension(desiredPath);
            string extension = IOPath.GetExtension(desiredPath);
            int counter = 1;
            string newPath = desiredPath;
            while (File.Exists(newPath))
            {
                newPath = IOPath.Combine(directory, $"{fileName}_{counter}{extension}");
                counter++;
            }
            return newPath;
        }

        /// <summary>
        /// Delegates to ThemedSaveLocationDialog; GetOutputPath reads WasCancelled, IsSuccess and
        /// Path from the result.
        /// </summary>
        private SaveLocationResult GetSafeOutputPath(string originalPath, string fileName)
        {
            return ThemedSaveLocationDialog.GetSafeOutputPath(originalPath, fileName);
        }

        /// <summary>
        /// Returns the path unchanged unless the file name contains a space or hyphen. In that case
        /// it copies the file into a SelmeliaUpScaler temp folder, named temp_path_ followed by a
        /// GUID with the original extension, and returns the copy, so my photo.png becomes a
        /// temp_path_ GUID name ending in .png. If the copy fails the original path comes back, and
        /// ProcessUpscaleAsync deletes the copy only when the returned path differs from its input.
        /// </summary>
        private string GetSafeInputFile(string originalFilePath)
        {
            string fileName = IOPath.GetFileName(originalFilePath);

            if (fileName.Contains(" ") || fileName.Contains("-"))
            {
                try
                {
                    string tempDir = IOPath.Combine(IOPath.GetTempPath(), "SelmeliaUpScaler");
                    if (!Directory.Exists(tempDir))
                        Directory.CreateDirectory(tempDir);

                    string safeFileName = "temp_path_" + Guid.NewGuid().ToString() + IOPath.GetExtension(originalFilePath);
                    string safeFilePath = IOPath.Combine(tempDir, safeFileName);

                    File.Copy(originalFilePath, safeFilePath, true);
                    return safeFilePath;
                }
                catch (Exception)
                {
                    return originalFilePath;
                }
            }

            return originalFilePath;
        }

        /// <summary>
        /// Compares the trimmed tag with PaletteEnhancementTag ignoring case, so surrounding spaces
        /// and letter case do not matter; a null tag trims to null.
        /// </summary>
        private static bool IsPaletteEnhancement(string enhancementTag)
            => string.Equals(enhancementTag?.Trim(), PaletteEnhancementTag, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the Tag of the selected ComboBoxItem. A missing combo box, no selection, a
        /// selection that is not a ComboBoxItem or a null tag all yield an empty string.
        /// </summary>
        private string GetSelectedEnhancementTag()
            => ((cbEnhancementType?.SelectedItem as ComboBoxItem)?.Tag?.ToString()) ?? string.Empty;

        /// <summary>
        /// Rewrites the default and last-used image formats that still hold the legacy palette
        /// format name, compared trimmed and ignoring case, to FallbackImageTargetFormat. Settings
        /// are saved only if one of them changed, and missing settings or any load or save error
        /// leave things as they are.
        /// </summary>
        private static void MigrateLegacyColorPaletteSetting()
        {
            try
            {
                var settings = UserSettings.LoadSettings();
                if (settings == null)
                {
                    return;
                }

                bool changed = false;

                if (string.Equals(settings.DefaultImageFileType?.Trim(), LegacyColorPaletteFormatName, StringComparison.OrdinalIgnoreCase))
                {
                    settings.DefaultImageFileType = FallbackImageTargetFormat;
                    changed = true;
                }

                if (string.Equals(settings.LastUsedImageFileType?.Trim(), LegacyColorPaletteFormatName, StringComparison.OrdinalIgnoreCase))
                {
                    settings.LastUsedImageFileType = FallbackImageTargetFormat;
                    changed = true;
                }

                if (changed)
                {
                    UserSettings.SaveSettings(settings);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resets the palette results: clears the visible flag, the cached results and the panel's
        /// children, collapses the content area and refreshes the value-format label. Each control
        /// is null-checked, so the method also works when any of them is null.
        /// </summary>
        private void HidePaletteResults()
        {
            _isPaletteResultsVisible = false;
            _lastPaletteResults.Clear();
            if (paletteResultsPanel != null)
            {
                paletteResultsPanel.Children.Clear();
            }
            if (paletteResultsContent != null)
            {
                paletteResultsContent.Visibility = Visibility.Collapsed;
            }
            if (btnPaletteValueFormat != null)
            {
                btnPaletteValueFormat.Content = GetPaletteFormatLabel();
            }
        }
    }
}
