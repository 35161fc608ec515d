/*
 * Runs batch AI upscaling of the queued videos on the conversion control. One async entry point
 * starts a run, and calling it again while a run is active cancels that run. Before the first file
 * it settles the model choice, checks license access to the Quality model, and installs the
 * upscaler or the Quality model from a bundled archive or a download. It then takes the queue one
 * file at a time, picks an output path, and hands each file to VideoUpscaleService through a thin
 * wrapper that forwards status text to the UI. The fields isUpscaling, isProcessing, _upscaleCts
 * and videoFiles are shared between calls, and the identity of the CancellationTokenSource decides
 * which run owns the final UI reset. The file also holds a frame-by-frame ffmpeg pipeline with
 * frame-rate probing, a cancellable process runner, a context-menu remove handler and a popup
 * built in code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using Microsoft.ML.OnnxRuntime;
using Selmelia.Modules;
using Selmelia.Utilities;
using System.Threading;

namespace Selmelia.Views
{
    public partial class VideoConversionControl : UserControl
    {
        /// <summary>
        /// Works as a start/cancel toggle. scaleFactor is passed unchanged to every file in the
        /// batch.
        /// </summary>
        private async Task ProcessVideoUpscaleAsync(int scaleFactor = 4)
        {
            // A second call during a run signals the running loop's token and resets the flags and
            // UI at once. The first invocation stops at its next loop check or on
            // OperationCanceledException, and does its own final reset unless a newer run has
            // replaced _upscaleCts by then.
            if (isUpscaling)
            {
                _upscaleCts?.Cancel();
                SetStatus(this.T("Upscaling canceled."));
                ResetConversionUIState();
                await ResetConversionButtonAnimated();
                isUpscaling = false;
                isProcessing = false;
                return;
            }

            if (videoFiles.Count == 0)
            {
                SetStatus(this.T("No videos to upscale."));
                return;
            }

            // Settings are loaded fresh on every run, with an empty SettingsData when nothing is
            // stored. The model chosen in the options overrides the stored one and a blank value
            // becomes "Fast". Trimming lets a value such as " Quality " still match the
            // case-insensitive checks below.
            var upscaleSettings = UserSettings.LoadSettings() ?? new SettingsData();
            upscaleSettings.UpscaleModel = string.IsNullOrWhiteSpace(videoOptions.UpscaleModel)
                ? "Fast"
                : videoOptions.UpscaleModel.Trim();

            // This gate runs before any install step, so a user without access to Quality is never
            // sent into an extraction or a download.
            if (upscaleSettings.UpscaleModel.Equals("Quality", StringComparison.OrdinalIgnoreCase) &&
                !FeatureAccessPolicy.IsAllowed(SelmeliaFeature.UpscaleQuality))
            {
                ShowUpgradeRequiredPopup(this.T("AI Upscaling (Quality)"));
                return;
            }

            // A bundled archive is preferred over a download. Installation is checked again after
            // each path, so a helper that reports success but leaves the files missing still ends
            // the run with an error status.
            if (!UpscalerUtility.IsUpscalerInstalled())
            {
                if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.Upscaler))
                {
                    SetStatus(this.T("Preparing upscaler for first use..."));
                    // The install check after || runs only when extraction reported success.
                    // Either failing ends the method before any run state is set.
                    if (!await HeadlessModuleExtractor.TryExtractBundledModuleWithPopupAsync(ModuleManager.ModuleType.Upscaler) ||
                        !UpscalerUtility.IsUpscalerInstalled())
                    {
                        SetStatus(this.T("Failed to prepare upscaler. Please try again."));
                        return;
                    }

                    SetStatus(this.T("Upscaler installed successfully. Starting upscaling..."));
                }
                else
                {
                    SetStatus(this.T("Upscaler not installed. Downloading..."));
                    var window = Window.GetWindow(this);
                    if (!await ModuleDownloadHelper.DownloadModuleWithBannerAsync(
                        window,
                        ModuleManager.ModuleType.Upscaler,
                        this.T("AI Upscaler"),
                        this.T("AI upscaling requires additional files (34MB)")))
                    {
                        SetStatus(this.T("Upscaler download was canceled."));
                        return;
                    }

                    if (!UpscalerUtility.IsUpscalerInstalled())
                    {
                        SetStatus(this.T("Failed to install upscaler. Please try again."));
                        return;
                    }

                    SetStatus(this.T("Upscaler installed successfully. Starting upscaling..."));
                }
            }

            // The Quality model is checked on its own because the base upscaler can pass the check
            // above without it. The same Upscaler module type is extracted or downloaded to supply
            // it.
            if (upscaleSettings.UpscaleModel.Equals("Quality", StringComparison.OrdinalIgnoreCase) &&
                !UpscalerUtility.IsQualityModelInstalled())
            {
                if (HeadlessModuleExtractor.HasBundledArchive(ModuleManager.ModuleType.Upscaler))
                {
                    SetStatus(this.T("Preparing Upscale (Quality) model for first use..."));
                    if (!await HeadlessModuleExtractor.TryExtractBundledModuleWithPopupAsync(ModuleManager.ModuleType.Upscaler) ||
                        !UpscalerUtility.IsQualityModelInstalled())
                    {
                        SetStatus(this.T("Failed to prepare Upscale (Quality) model. Please try again."));
                        return;
                    }

                    SetStatus(this.T("Upscale (Quality) installed successfully. Starting upscaling..."));
                }
                else
                {
                    SetStatus(this.T("Upscale (Quality) model not installed. Downloading..."));
                    var window = Window.GetWindow(this);
                    if (!await ModuleDownloadHelper.DownloadModuleWithBannerAsync(
                            window,
                            ModuleManager.ModuleType.Upscaler,
                            this.T("Upscale (Quality)"),
                            this.T("AI upscaling requires additional files (34MB)")))
                    {
                        SetStatus(this.T("Upscale (Quality) download was canceled."));
                        return;
                    }

                    if (!UpscalerUtility.IsQualityModelInstalled())
                    {
                        SetStatus(this.T("Failed to install Upscale (Quality) model. Please try again."));
                        return;
                    }

                    SetStatus(this.T("Upscale (Quality) installed successfully. Starting upscaling..."));
                }
            }

            // This is checked before isUpscaling and the other flags are set, so returning here
            // leaves the button and the list untouched.
            if (videoOptions.UseCustomSaveDirectory && string.IsNullOrEmpty(videoOptions.CustomSaveDirectory))
            {
                SetStatus(this.T("Please select a save directory."));
                return;
            }

            // The count is taken before the loop because the queue shrinks as files are removed.
            // The progress percentage and the final "x of y" summary both divide by this fixed
            // total.
            int totalFiles = videoFiles.Count;
            int processedCount = 0;
            var failedFiles = new List<string>();
            bool saveDialogCancelledDuringUpscale = false;

            isUpscaling = true;
            isProcessing = true;
            // Each run gets its own token source. It is stored in the field so a later call's
            // cancel branch can reach it, and kept in a local so this run can later tell whether
            // it still owns the field.
            var cts = new CancellationTokenSource();
            _upscaleCts = cts;
            AnimateConversionButtonToCancel();
            // Freeze UI during processing
            lvVideoFiles.IsEnabled = false;
            InferenceSession? videoUpscaleSession = null;
            // One inference session is created for the whole batch and passed to every file. If
            // creation throws, the exception is swallowed and null is passed on as is.
            try { videoUpscaleSession = UpscalerUtility.CreateSession(upscaleSettings); } catch { }
            try
            {
                // Each iteration always takes the head of the queue, and every path that finishes
                // or skips a file removes it. The loop therefore ends when the queue is empty, on
                // cancellation, or on one of the break statements.
                while (videoFiles.Count > 0 && !cts.Token.IsCancellationRequested)
                {
                    var file = videoFiles.First();

                    // Show preview for the current file
                    DisplayPreview(file.FilePath);

                    SetProgressStatus(this.T("Upscaling {0}... 0%", file.FileName));

                    string extension = Path.GetExtension(file.FilePath);
                    string fileNameWithoutExt = Path.GetFileNameWithoutExtension(file.FilePath);
                    // For example, "clip.mp4" becomes "clip_upscaled.mp4", keeping the original
                    // extension.
                    string outputFileName = fileNameWithoutExt + "_upscaled" + extension;
                    string outputPath = string.Empty;

                    // The output location is chosen in this order. Replace mode writes back over
                    // the input path. Otherwise a custom directory is used when one is set. In
                    // every other case, including a custom directory that could not be created,
                    // GetSafeOutputPath resolves a location next to the input.
                    if (videoOptions.ReplaceOriginal)
                    {
                        outputPath = file.FilePath;
                    }
                    else if (videoOptions.UseCustomSaveDirectory && !string.IsNullOrWhiteSpace(videoOptions.CustomSaveDirectory))
                    {
                        try
                        {
                            // If creating the directory throws, the error is ignored and
                            // outputPath stays empty. That sends this file to the default-location
                            // branch below instead of failing it.
                            Directory.CreateDirectory(videoOptions.CustomSaveDirectory);
                            outputPath = Path.Combine(videoOptions.CustomSaveDirectory, outputFileName);
                        }
                        catch { }
                    }

                    if (string.IsNullOrEmpty(outputPath))
                    {
                        string inputDir = Path.GetDirectoryName(file.FilePath);
                        var saveLocationResult = GetSafeOutputPath(inputDir, outputFileName);
                        // Cancelling the save-location prompt stops the whole batch, not just this
                        // file. The flag picks the status message after the loop.
                        if (saveLocationResult.WasCancelled)
                        {
                            saveDialogCancelledDuringUpscale = true;
                            break;
                        }
                        // A location that could not be resolved, without a cancel, counts the file
                        // as failed and moves on to the next one.
                        if (!saveLocationResult.IsSuccess)
                        {
                            failedFiles.Add(file.FileName);
                            videoFiles.Remove(file);
                            continue;
                        }
                        outputPath = saveLocationResult.Path;
                    }

                    if (!videoOptions.ReplaceOriginal)
                    {
                        // A unique name is only needed when the output is a new file. Replace mode
                        // must keep the exact input path.
                        outputPath = GetUniqueOutputPath(outputPath);
                    }

                    // Each file gets its own temp folder named from a dash-free GUID, so files in
                    // the same batch never share scratch space.
                    string tempDir = Path.Combine(Path.GetTempPath(), "SelmeliaVideoUpscale_" + Guid.NewGuid().ToString("N"));

                    try
                    {
                        // The status callback marshals to the UI thread with Dispatcher.Invoke,
                        // because updates may arrive from a worker thread.
                        bool success = await UpscaleVideoOrGifAsync(
                            file.FilePath,
                            outputPath,
                            tempDir,
                            upscaleSettings,
                            cts.Token,
                            (status) =>
                            {
                                Dispatcher.Invoke(() => SetProgressStatus(status));
                            },
                            scaleFactor,
                            videoUpscaleSession);

                        // A file counts as processed only if the service reports success and the
                        // output file actually exists. Its size is read from disk for the history
                        // entry.
                        if (success && File.Exists(outputPath))
                        {
                            processedCount++;
                            long newFileSize = new FileInfo(outputPath).Length;

                            ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                            {
                                FileName = file.FileName,
                                OriginalPath = file.FilePath,
                                OutputPath = outputPath,
                                OriginalSize = file.OriginalSize,
                                NewSize = newFileSize,
                                TimeStamp = DateTime.Now,
                                ConversionType = "Video",
                                FromFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                                ToFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(), // Same format, just upscaled
                                WasReplaced = videoOptions.ReplaceOriginal,
                                Status = "Success",
                                OperationType = "Upscale"
                            });

                            // A missing license manager or license gives a type of null, which is
                            // not "Free", so such a user is treated as not free here.
                            bool isFreeUser = ((App)Application.Current).LicenseManager?.CurrentLicense?.LicenseType == "Free";
                            if (UpgradePromptManager.ShouldShowAfterConversion(isFreeUser))
                            {
                                ThankYouPopup();
                            }
                        }
                        else
                        {
                            failedFiles.Add(file.FileName);
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception)
                    {
                        failedFiles.Add(file.FileName);
                    }
                    finally
                    {
                        // The path is copied into a local for the closure. Deletion runs on the
                        // thread pool with errors ignored, so a locked leftover folder never fails
                        // or delays the batch.
                        string tempDirCopy = tempDir;
                        Task.Run(() => {
                            try { if (Directory.Exists(tempDirCopy)) Directory.Delete(tempDirCopy, true); } catch { }
                        });
                    }

                    videoFiles.Remove(file);

                    if (videoFiles.Count > 0)
                    {
                        // Only successful files move the percentage forward. For example, with 4
                        // files where the first succeeded and 3 remain, this gives round(1*100/4)
                        // = 25%. A failed file leaves the value unchanged.
                        int progress = (int)Math.Round(processedCount * 100.0 / totalFiles);
                        SetProgressStatus(this.T("Upscaling... {0}%", progress));
                    }

                    // A short pause between files before the preview switches to the next queued
                    // item.
                    await Task.Delay(100);

                    if (videoFiles.Count > 0)
                    {
                        DisplayPreview(videoFiles.First().FilePath);
                    }
                }
            }
            finally
            {
                // The shared session is disposed once, after the loop, even when the loop exits by
                // exception.
                videoUpscaleSession?.Dispose();
            }

            // A newer run has started after a cancel; the shared state now belongs to it.
            if (!ReferenceEquals(_upscaleCts, cts))
            {
                // This run will not touch the UI or the flags any more, so its token source is
                // disposed here. The newer run's own source is left as it is.
                cts.Dispose();
                return;
            }

            // Status precedence is: a cancelled save prompt, then a token cancellation, then the
            // summary, for example "Upscaled 3 of 5 videos successfully."
            if (saveDialogCancelledDuringUpscale)
            {
                SetStatus(this.T("Upscaling canceled - no save location selected."));
            }
            else if (cts.Token.IsCancellationRequested)
            {
                SetStatus(this.T("Upscaling canceled."));
            }
            else
            {
                SetStatus(this.T("Upscaled {0} of {1} videos successfully.", processedCount, totalFiles));
            }

            ResetConversionUIState();
            await ResetConversionButtonAnimated();

            cts.Dispose();
            // The field is cleared only if it still points to this run's source, so a source set
            // by another call is never dropped.
            if (ReferenceEquals(_upscaleCts, cts)) _upscaleCts = null;
            isUpscaling = false;
            isProcessing = false;

            // Clear the queue after processing
            videoFiles.Clear();
            // The queue was cleared just before this, so failed files and files never reached also
            // leave the list before the visibility and UI refresh.
            UpdateFileListVisibility();
            ResetUI();
        }

        /// <summary>
        /// Re-enables the file list that was frozen when the run began. Both the cancel branch and
        /// the normal end of a run call it.
        /// </summary>
        private void ResetConversionUIState()
        {
            lvVideoFiles.IsEnabled = true;
        }

        /// <summary>
        /// Adapts VideoUpscaleService to the caller's string callback. Only the Status text of each
        /// progress update is forwarded and the percent is dropped. Progress&lt;T&gt; posts updates
        /// to the synchronization context captured when it is constructed. A null settings object
        /// passes a null model name. Only the result's Success flag is returned.
        /// </summary>
        private async Task<bool> UpscaleVideoOrGifAsync(
            string inputPath,
            string outputPath,
            string tempDir,
            SettingsData upscaleSettings,
            CancellationToken cancellationToken,
            Action<string> statusCallback,
            int scaleFactor = 4,
            InferenceSession? sharedUpscaleSession = null)
        {
            var progressReporter = new Progress<(double Percent, string Status)>(update =>
            {
                statusCallback?.Invoke(update.Status);
            });

            var result = await VideoUpscaleService.UpscaleAsync(
                inputPath,
                outputPath,
                scaleFactor,
                upscaleSettings?.UpscaleModel,
                progressReporter,
                cancellationToken,
                sharedUpscaleSession);

            return result.Success;

        }

        /// <summary>
        /// Frame pipeline: ffmpeg extracts every frame as a BMP into tempDir, UpscalerUtility
        /// upscales each frame, and ffmpeg rebuilds a GIF or video at the probed frame rate.
        /// Cancellation is rethrown. Any other failure returns false. The temp folder is left for
        /// the caller to delete.
        /// </summary>
        private async Task<bool> UpscaleVideoOrGifLegacyAsync(
            string inputPath,
            string outputPath,
            string tempDir,
            SettingsData upscaleSettings,
            CancellationToken cancellationToken,
            Action<string> statusCallback,
            int scaleFactor = 4,
            InferenceSession? sharedUpscaleSession = null)
        {
            Directory.CreateDirectory(tempDir);
            string framesDir = Path.Combine(tempDir, "frames");
            string upscaledDir = Path.Combine(tempDir, "upscaled");
            Directory.CreateDirectory(framesDir);
            Directory.CreateDirectory(upscaledDir);

            string ext = Path.GetExtension(inputPath).ToLowerInvariant();
            bool isGif = ext == ".gif";
            string ffmpegPath = VideoProcessor.FindFFmpegPath();

            try
            {
                statusCallback?.Invoke(this.T("Extracting..."));
                // The frame_%06d pattern writes zero-padded names such as frame_000001.bmp. The
                // same pattern is reused when the upscaled frames are read back.
                string extractArgs = $"-i \"{inputPath}\" \"{Path.Combine(framesDir, "frame_%06d.bmp")}\"";
                bool extracted = await RunFFmpegAsync(ffmpegPath, extractArgs, cancellationToken);
                if (!extracted)
                    throw new Exception("Failed to extract frames from video");

                // Because the frame numbers have a fixed width, sorting by file name matches frame
                // order. No frames at all is treated as a failure.
                string[] frameFiles = Directory.GetFiles(framesDir, "frame_*.bmp").OrderBy(f => f).ToArray();
                if (frameFiles.Length == 0)
                    throw new Exception("No frames were extracted from the video");

                int totalFrames = frameFiles.Length;
                statusCallback?.Invoke(this.T("Upscaling... 5%"));
                for (int i = 0; i < frameFiles.Length; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string frameName = Path.GetFileName(frameFiles[i]);
                    string upscaledPath = Path.Combine(upscaledDir, frameName);

                    bool frameSuccess = await UpscalerUtility.UpscaleImage(
                        frameFiles[i],
                        upscaledPath,
                        scaleFactor,
                        upscaleSettings,
                        null,
                        sharedUpscaleSession,
                        cancellationToken);
                    // A frame that fails to upscale is replaced by a copy of the original, so the
                    // numbered sequence has no gaps when it is reassembled.
                    if (!frameSuccess)
                    {
                        File.Copy(frameFiles[i], upscaledPath, true);
                    }

                    // Status is reported on every third frame and on the last one, mapped into
                    // 5–95%. For example, frame 30 of 120 gives 5 + Math.Round(22.5) = 5 + 22 =
                    // 27, because Math.Round rounds a midpoint to the even number.
                    if ((i + 1) % 3 == 0 || i == frameFiles.Length - 1)
                    {
                        int stage2 = 5 + (int)Math.Round((i + 1) * 90.0 / totalFrames);
                        statusCallback?.Invoke(this.T("Upscaling... {0}%", stage2));
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                statusCallback?.Invoke(this.T("Upscaling... 95%"));

                // The returned string goes straight into the -framerate options below.
                string frameRate = await GetVideoFrameRateAsync(ffmpegPath, inputPath, cancellationToken);

                string actualOutputPath = outputPath;
                // Replace mode is detected by a case-insensitive path match. Its output goes to a
                // temp file first, because ffmpeg still reads the input while it writes, and the
                // temp file is moved over the input afterwards.
                bool isReplace = string.Equals(inputPath, outputPath, StringComparison.OrdinalIgnoreCase);

                if (isReplace)
                {
                    actualOutputPath = Path.Combine(tempDir, "output_temp" + Path.GetExtension(outputPath));
                }

                // Every branch reads the upscaled frame sequence and overwrites with -y. The video
                // branch maps the frames as video and the original file's audio as optional
                // (1:a?), copies the audio, encodes x264 at CRF 18 with yuv420p, and -shortest
                // trims the output to the shorter stream.
                string assembleArgs;
                if (isGif)
                {
                    // For GIFs a first pass builds a palette from the upscaled frames and a second
                    // pass applies it. If palette generation fails, a plain encode is used
                    // instead. -loop 0 makes the GIF loop indefinitely.
                    string gifPaletteFile = Path.Combine(tempDir, "palette.png");
                    string paletteArgs = $"-framerate {frameRate} -i \"{Path.Combine(upscaledDir, "frame_%06d.bmp")}\" -vf palettegen -y \"{gifPaletteFile}\"";
                    bool paletteCreated = await RunFFmpegAsync(ffmpegPath, paletteArgs, cancellationToken);

                    if (paletteCreated)
                    {
                        assembleArgs = $"-framerate {frameRate} -i \"{Path.Combine(upscaledDir, "frame_%06d.bmp")}\" -i \"{gifPaletteFile}\" -lavfi paletteuse -loop 0 -y \"{actualOutputPath}\"";
                    }
                    else
                    {
                        assembleArgs = $"-framerate {frameRate} -i \"{Path.Combine(upscaledDir, "frame_%06d.bmp")}\" -loop 0 -y \"{actualOutputPath}\"";
                    }
                }
                else
                {
                    // Video reassembly with audio
                    assembleArgs = $"-framerate {frameRate} -i \"{Path.Combine(upscaledDir, "frame_%06d.bmp")}\" -i \"{inputPath}\" -map 0:v -map 1:a? -c:v libx264 -preset medium -crf 18 -pix_fmt yuv420p -c:a copy -shortest -y \"{actualOutputPath}\"";
                }

                bool assembled = await RunFFmpegAsync(ffmpegPath, assembleArgs, cancellationToken);
                if (!assembled)
                    throw new Exception("Failed to reassemble upscaled frames");

                // The preview player is stopped and its source cleared on the UI thread before the
                // input is overwritten, and the short delay gives it time to release the file.
                if (isReplace && File.Exists(actualOutputPath))
                {
                    await Dispatcher.InvokeAsync(() => {
                        mediaPreview.Stop();
                        mediaPreview.Source = null;
                    });
                    await Task.Delay(200);
                    // The move overwrites the original in one step, so if it fails the original
                    // is still in place.
                    File.Move(actualOutputPath, outputPath, true);
                }

                // Success is judged only by the final output path existing after assembly or after
                // the move.
                return File.Exists(outputPath);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the frame rate as a string: two decimals when ffprobe output parses, the raw
        /// matched number from ffmpeg's log otherwise, or "25" when nothing matches or anything
        /// throws.
        /// </summary>
        private async Task<string> GetVideoFrameRateAsync(string ffmpegPath, string inputPath, CancellationToken cancellationToken)
        {
            try
            {
                // The ffprobe path is derived by replacing the file name. When that file does not
                // exist, ffmpeg itself is run with arguments that make it print stream
                // information.
                string ffprobePath = ffmpegPath.Replace("ffmpeg.exe", "ffprobe.exe");
                if (!File.Exists(ffprobePath))
                {
                    ffprobePath = ffmpegPath; // Fallback: use ffmpeg to get info
                }

                string args;
                // The arguments are chosen by the path's name, not by the existence check above.
                if (ffprobePath.Contains("ffprobe"))
                {
                    // Prints only the r_frame_rate value of the first video stream, with no
                    // section wrappers or key names.
                    args = $"-v error -select_streams v:0 -show_entries stream=r_frame_rate -of default=nw=1:nk=1 \"{inputPath}\"";
                }
                else
                {
                    // Use ffmpeg with null output to get frame rate info
                    args = $"-i \"{inputPath}\" -map 0:v:0 -c copy -f null -";
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = ffprobePath,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using (var process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    ExternalProcessManager.Track(process, "FFprobe video frame rate");
                    // stdout and stderr are read at the same time so neither pipe can fill and
                    // block the process.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();
                    string output = await outputTask;
                    string error = await errorTask;
                    await process.WaitForExitAsync();

                    string combinedOutput = output + error;

                    // ffprobe returns frame rate in fraction format like "25/1" or "30000/1001"
                    if (!string.IsNullOrWhiteSpace(output) && output.Trim().Contains("/"))
                    {
                        // A fraction is divided out, for example "30000/1001" gives 29.97… and
                        // then "29.97". A denominator of zero, as in "0/0", fails the check and
                        // falls through to the regex.
                        var parts = output.Trim().Split('/');
                        if (parts.Length == 2 && 
                            double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double numerator) &&
                            double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double denominator) && denominator > 0)
                        {
                            double frameRate = numerator / denominator;
                            return frameRate.ToString("F2", CultureInfo.InvariantCulture);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(output) && double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double directFrameRate))
                    {
                        return directFrameRate.ToString("F2", CultureInfo.InvariantCulture);
                    }

                    // If using ffmpeg fallback, parse "Stream #0:0: Video: ... FPS" from output
                    var frameRateMatch = System.Text.RegularExpressions.Regex.Match(combinedOutput, @"(\d+(?:\.\d+)?)\s*fps");
                    if (frameRateMatch.Success)
                    {
                        return frameRateMatch.Groups[1].Value;
                    }
                }
            }
            catch (Exception) { }

            // Default fallback
            return "25";
        }

        /// <summary>
        /// Runs ffmpeg and returns true only when it exits with code 0. Cancellation kills the
        /// process through the token registration, and that kill is then reported through the
        /// exit-code check rather than as an exception.
        /// </summary>
        private async Task<bool> RunFFmpegAsync(string ffmpegPath, string arguments, CancellationToken cancellationToken)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    ExternalProcessManager.Track(process, "FFmpeg video helper");

                    // The registration is disposed with the using block, so the kill callback
                    // cannot fire after the process object is disposed.
                    using (var reg = cancellationToken.Register(() =>
                    {
                        try { if (!process.HasExited) process.Kill(); } catch { }
                    }))
                    {
                        // Stderr, where ffmpeg writes its log, is drained so the pipe cannot fill
                        // and stall the process. The text itself is discarded.
                        await process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync();

                        if (process.ExitCode != 0)
                            return false;

                        return true;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Playback is stopped before the selected item is removed. The first remaining file then
        /// becomes the selection and refreshes the preview, path and size fields. An empty queue,
        /// or no selected item, resets the UI.
        /// </summary>
        public void RemoveRightClick(object sender, RoutedEventArgs e)
        {
            // Stop playback before removing any file
            StopVideoPlayback();

            if (lvVideoFiles.SelectedItem is VideoFileItem item)
            {
                videoFiles.Remove(item);
                SetStatus(this.T("Removed file: {0}", item.FileName));

                // Load the next video if available
                if (videoFiles.Count > 0)
                {
                    lvVideoFiles.SelectedIndex = 0;  // Select first item
                    selectedFilePath = videoFiles[0].FilePath;
                    originalFileSize = videoFiles[0].OriginalSize;
                    DisplayPreview(selectedFilePath);
                    UpdateFileInfoDisplay();
                }
                else
                {
                    ResetUI();
                }
            }
            else
            {
                ResetUI();
                SetStatus(this.T("Video file removed."));
            }
        }

        #region Multi-file Conversion Popup

        /// <summary>
        /// Builds an owned, borderless popup entirely in code, fades and scales it in on Loaded,
        /// and shows it modally. Close fades it out over 150 ms before closing. An exception
        /// anywhere, such as a resource key that FindResource cannot find, is swallowed and no
        /// popup appears.
        /// </summary>
        private void ShowMultiFileConversionPopup()
        {
            try
            {
                var mainWindow = Window.GetWindow(this);
                // WPF requires WindowStyle.None when AllowsTransparency is true. Opacity starts at
                // 0 so the window does not flash before the fade-in.
                var popupWindow = new Window
                {
                    Owner = mainWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Topmost = false
                };

                var outerGrid = new Grid
                {
                    Margin = new Thickness(20)
                };

                var mainBorder = new Utilities.AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (System.Windows.Media.Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var contentPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                var messageText = new TextBlock
                {
                    Text = this.T("Multi-file conversion is only available with Basic or Pro license."),
                    Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                contentPanel.Children.Add(messageText);

                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var closeButton = new Button
                {
                    Content = this.T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(150)
                    };
                    // The window closes only when the fade-out animation completes.
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };

                var upgradeButton = new Button
                {
                    Content = this.T("Upgrade"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                upgradeButton.Click += (s, e) =>
                {
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, mainWindow, "https://store.example");
                };

                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                contentPanel.Children.Add(buttonPanel);

                mainBorder.Child = contentPanel;
                outerGrid.Children.Add(mainBorder);
                popupWindow.Content = outerGrid;

                // The content starts at 90% size around its centre and grows to full size along
                // with the fade-in.
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                outerGrid.RenderTransform = scaleTransform;
                outerGrid.RenderTransformOrigin = new Point(0.5, 0.5);

                popupWindow.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    var scaleIn = new DoubleAnimation
                    {
                        From = 0.9,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    // One animation object drives both ScaleX and ScaleY, so the two axes grow in
                    // step.
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
                };

                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
