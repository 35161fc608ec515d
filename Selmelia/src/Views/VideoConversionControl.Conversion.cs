/*
 * Converts each video in a snapshot of the queue to a target format, one at a time, and also
 * routes the AI enhancement choice and fades a button back after a click. ProcessVideoConvertAsync
 * picks the output path on the UI thread, checks that the output directory can be written, and
 * hands the file to the retry orchestrator. Failures are collected rather than thrown, and all of
 * them are shown in one popup after the loop. A throttled progress callback turns encoder percent
 * into overall percent. Once it sees 100% it sets two shared fields, and a background
 * SimulateProgress loop started for that file reads them to show a "Finalizing output..." pulse
 * until the conversion returns and the loop's linked token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Fonts;
using PdfSharpCore.Drawing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZstdNet;
using Formatting = Newtonsoft.Json.Formatting;

namespace Selmelia.Views
{
    /// <summary>
    /// Interaction logic for VideoConversionControl.xaml
    /// </summary>
    public partial class VideoConversionControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Returns true only when the save-location dialog was cancelled. It returns false when the
        /// batch completes or the token stops it. A failing file is recorded and the loop moves on
        /// to the next one.
        /// </summary>
        private async Task<bool> ProcessVideoConvertAsync(string toFormat, CancellationToken token)
        {
            // Overall percent counts only successful files, so a failed earlier file adds nothing.
            // Example: 4 files, 2 succeeded, current file at 40% gives 2*25 + 0.4*25 = 60 overall.
            int totalFiles = videoFiles.Count; // Fixed denominator for consistent percentage calculation
            int successCount = 0;
            int repairedCount = 0;
            int closestValidCount = 0;
            // AttemptedOutputPath may be empty when no location was found, or null when an
            // unexpected exception was caught.
            var failedFiles = new List<(string FileName, string Reason, string OriginalPath, string TargetFormat, string AttemptedOutputPath)>();

            // Create a snapshot of files to process
            var filesToProcess = new List<VideoFileItem>(videoFiles);

            // Set inside the UI-thread lambda and read after its await. It ends the batch and
            // makes the method return true.
            bool saveDialogCancelled = false;

            // The loop walks the copy, so it is not enumerating videoFiles itself across the
            // awaits below.
            foreach (var file in filesToProcess)
            {
                // Check for cancellation before processing each file
                if (token.IsCancellationRequested)
                {
                    // Only stops before a file starts; a file that is already converting is
                    // cancelled through the token passed to the orchestrator.
                    break;
                }

                try
                {
                    // Awaiting an empty callback at Background priority lets pending
                    // higher-priority UI work run first.
                    await Dispatcher.InvokeAsync(() =>
                    {
                    }, System.Windows.Threading.DispatcherPriority.Background);

                    string outputExtension;
                    // Matching is case-insensitive: prores goes to .mov, dnxhd and dnxhr to .mxf,
                    // webm to .webm, and any other format takes its lower-cased extension from
                    // GetFileExtensionForFormat.
                    if (toFormat.Equals("prores", StringComparison.OrdinalIgnoreCase))
                    {
                        outputExtension = ".mov";
                    }
                    else if (toFormat.Equals("dnxhd", StringComparison.OrdinalIgnoreCase) ||
                             toFormat.Equals("dnxhr", StringComparison.OrdinalIgnoreCase))
                    {
                        outputExtension = ".mxf";
                    }
                    else if (toFormat.Equals("webm", StringComparison.OrdinalIgnoreCase))
                    {
                        outputExtension = ".webm";
                    }
                    else
                    {
                        outputExtension = GetFileExtensionForFormat(toFormat).ToLower();
                    }

                    // Initialize variables
                    string outputPath = string.Empty;
                    // When true, the original is deleted after success and the later unique-name
                    // step is skipped.
                    bool replaceOriginal = false;

                    // The save location is resolved on the UI thread, since it may ask the user
                    // through the save-location dialog. Priority: replace the original, then the
                    // custom folder, then next to the input.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        string outputFileName = Path.GetFileNameWithoutExtension(file.FilePath) + outputExtension;
                        if (videoOptions.ReplaceOriginal)
                        {
                            replaceOriginal = true;
                            // Example: clip.mp4 to mp4 gives the same path and so gets a free
                            // name. clip.avi to mp4 gives clip.mp4, which is used as is.
                            outputPath = Path.ChangeExtension(file.FilePath, outputExtension);
                            // Same container as the input: the encoder cannot write over the file
                            // it reads, so the new file gets a free name beside it.
                            if (string.Equals(outputPath, file.FilePath, StringComparison.OrdinalIgnoreCase))
                            {
                                outputPath = GetUniqueOutputPath(outputPath);
                            }
                        }
                        else if (videoOptions.UseCustomSaveDirectory && !string.IsNullOrWhiteSpace(videoOptions.CustomSaveDirectory))
                        {
                            outputPath = Path.Combine(videoOptions.CustomSaveDirectory, outputFileName);
                        }
                        else
                        {
                            // Only a successful result sets outputPath. WasCancelled is copied out
                            // so the loop can stop after this dispatcher call returns.
                            var saveLocation = GetSafeOutputPath(Path.GetDirectoryName(file.FilePath), outputFileName);
                            saveDialogCancelled = saveLocation.WasCancelled;
                            if (saveLocation.IsSuccess)
                            {
                                outputPath = saveLocation.Path;
                            }
                        }
                    }, System.Windows.Threading.DispatcherPriority.Background);

                    // Breaks before any failure entry is added, so the file whose dialog was
                    // cancelled is not reported.
                    if (saveDialogCancelled)
                    {
                        break;
                    }

                    // Reached when the save location failed without a cancel; the file is recorded
                    // and the next one starts.
                    if (string.IsNullOrEmpty(outputPath))
                    {
                        failedFiles.Add((file.FileName, T("Unable to determine a save location."), file.FilePath, toFormat, outputPath));
                        continue;
                    }

                    // Preflight output directory: create it and verify writeability before
                    // invoking the encoder.
                    string outputDirectory = Path.GetDirectoryName(outputPath);
                    // GetDirectoryName gives null for a root path, and the preflight is skipped
                    // then.
                    if (!string.IsNullOrEmpty(outputDirectory))
                    {
                        try
                        {
                            if (!Directory.Exists(outputDirectory))
                            {
                                Directory.CreateDirectory(outputDirectory);
                            }

                            // First-class writeability smoke test. We do not rely on a property
                            // like `IsReadOnly`, which only reflects the attribute, not actual ACL.
                            string writeProbe = Path.Combine(outputDirectory, ".selmelia_write_test_" + Guid.NewGuid().ToString("N"));
                            try
                            {
                                // An empty probe file with a GUID-based name is written and
                                // removed, so an existing file is never touched. Each continue
                                // inside these catches moves to the next video.
                                File.WriteAllText(writeProbe, "");
                                File.Delete(writeProbe);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                failedFiles.Add((file.FileName, T("Cannot write to output directory: {0}. Permission denied.", outputDirectory), file.FilePath, toFormat, outputPath));
                                continue;
                            }
                            catch (IOException ioEx)
                            {
                                failedFiles.Add((file.FileName, T("Cannot access output directory: {0}. {1}", outputDirectory, ioEx.Message), file.FilePath, toFormat, outputPath));
                                continue;
                            }
                        }
                        catch (Exception dirEx)
                        {
                            failedFiles.Add((file.FileName, T("Output directory error: {0}", dirEx.Message), file.FilePath, toFormat, outputPath));
                            continue;
                        }
                    }

                    // Handle unique output path if not replacing original
                    if (!replaceOriginal)
                    {
                        // Only applied after the preflight, so the directory already exists when
                        // the free name is chosen.
                        outputPath = GetUniqueOutputPath(outputPath);
                    }

                    bool success = false;
                    string errorReason = null;
                    string actualOutputPath = outputPath;
                    bool inputFileWasRepaired = false;

                    // Convert using the automatic retry orchestrator (best-effort repair path).
                    try
                    {
                        string targetDisplayName = toFormat.ToUpperInvariant();
                        // A copy of the success count, so the progress closure uses the count as
                        // it was when this file started.
                        int capturedSuccess = successCount;
                        var progressStateLock = new object();
                        var lastProgressUpdateUtc = DateTime.UtcNow;
                        double lastFilePercent = 0;
                        // A single file starts at 0%. Otherwise the bar starts at the share of
                        // files already converted.
                        int lastOverallPercent = totalFiles == 1 ? 0 : (int)Math.Round(capturedSuccess * 100.0 / totalFiles);
                        bool finalizingStatusShown = false;

                        var progress = new Progress<double>(v =>
                        {
                            // The lock keeps the throttle fields consistent if callbacks overlap.
                            lock (progressStateLock)
                            {
                                var now = DateTime.UtcNow;
                                // An update passes if the file percent moved by at least 0.25
                                // points, if 150 ms passed since the last shown update, or on
                                // 100%. Example: 10.0 then 10.1 within 50 ms is dropped.
                                bool meaningfulChange =
                                    Math.Abs(v - lastFilePercent) >= 0.25 ||
                                    (now - lastProgressUpdateUtc).TotalMilliseconds >= 150 ||
                                    v >= 100;

                                if (!meaningfulChange)
                                {
                                    return;
                                }

                                lastFilePercent = v;
                                lastProgressUpdateUtc = now;

                                if (totalFiles == 1)
                                {
                                    // With one file, the file percent is the overall percent,
                                    // clamped to 0–100.
                                    lastOverallPercent = (int)Math.Round(Math.Clamp(v, 0, 100));
                                }
                                else
                                {
                                    var perFile = 100.0 / totalFiles;
                                    lastOverallPercent = (int)Math.Round(Math.Clamp(capturedSuccess * perFile + (v / 100.0) * perFile, 0, 100));
                                }

                                // With several files, the message shows the rounded file percent
                                // and the overall percent.
                                SetStatus(totalFiles == 1
                                    ? T("Converting to {0}... {1}%", targetDisplayName, lastOverallPercent)
                                    : T("Converting to {0}... {1}% (overall {2}%)", targetDisplayName, (int)Math.Round(v), lastOverallPercent), false);

                                // The flag makes the finalizing switch happen once per file,
                                // however many 100% reports arrive.
                                if (v >= 100 && !finalizingStatusShown)
                                {
                                    finalizingStatusShown = true;
                                    SetStatus(totalFiles == 1
                                        ? T("Converting to {0}... 100%", targetDisplayName)
                                        : T("Converting to {0}... 100% (overall 100%)", targetDisplayName), false);
                                    SetStatus(T("Finalizing output..."), false);
                                    // The call without a token returns at once after setting the
                                    // floor and the finalizing flag. The tokened loop started
                                    // below then does the display.
                                    _ = SimulateProgress(finalizingLowerLimit: lastOverallPercent);
                                }
                            }
                        });

                        // Linked to the batch token, so cancelling the batch also ends the pulse.
                        // The source is disposed when this file's block ends.
                        using var finalizingCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                        // Started before the encoder runs. It clears the finalizing flag and then
                        // polls until finalizingCts is cancelled.
                        var finalizingTask = Task.Run(() => SimulateProgress(token: finalizingCts.Token, finalizingLowerLimit: lastOverallPercent));

                        Modules.RetryConversionResult retryResult;
                        try
                        {
                            // Whether the input was repaired, the final path and the retry log
                            // come from the orchestrator's result.
                            retryResult = await Modules.ConversionRetryOrchestrator.ConvertVideoWithRetryAsync(
                                file.FilePath,
                                outputPath,
                                videoOptions,
                                token,
                                progress: progress);
                        }
                        finally
                        {
                            // Signal completion/failure to simulated progress ASAP so the forever pulse stops.
                            finalizingCts.Cancel();
                            try
                            {
                                // Awaiting the stopped loop keeps the next file's loop from
                                // overlapping it on the shared flags. After ConfigureAwait(false),
                                // the rest may continue on a pool thread.
                                await finalizingTask.ConfigureAwait(false);
                            }
                            catch
                            {
                                // Ignore cancellation-related exceptions from simulated progress.
                            }
                        }

                        success = retryResult.Success;
                        inputFileWasRepaired = retryResult.InputWasRepaired;
                        // The orchestrator may write to a different path, and that path is the one
                        // logged and reported.
                        actualOutputPath = string.IsNullOrWhiteSpace(retryResult.ResolvedOutputPath)
                            ? outputPath
                            : retryResult.ResolvedOutputPath;

                        if (!success)
                        {
                            // On failure the retry log becomes the reason shown in the popup.
                            errorReason = retryResult.RetryLog;
                        }
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        // Any exception from the orchestrator is turned into a failure here and
                        // does not stop the batch.
                        errorReason = "Video conversion failed: " + ex.Message;
                    }

                    if (success)
                    {
                        successCount++;
                        if (inputFileWasRepaired) repairedCount++;

                        // Counted when the final extension is not "." plus toFormat. Example:
                        // prores written as .mov is counted, since ".prores" never matches.
                        if (!string.IsNullOrWhiteSpace(actualOutputPath) &&
                            !string.Equals(Path.GetExtension(actualOutputPath), $".{toFormat}", StringComparison.OrdinalIgnoreCase))
                        {
                            closestValidCount++;
                        }

                        if (replaceOriginal)
                        {
                            // Delete original file if replacing
                            try
                            {
                                // If the token is cancelled during the delay, the exception is
                                // swallowed and the original is kept. A failed delete is also
                                // ignored, and the new file stays.
                                await Task.Delay(100, token);
                                File.Delete(file.FilePath);
                            }
                            catch (Exception)
                            {
                            }

                        }

                        await Dispatcher.InvokeAsync(() =>
                        {
                        }, System.Windows.Threading.DispatcherPriority.Background);

                        // Log successful conversion
                        LogVideoConversionHistory(file, actualOutputPath, Path.GetExtension(actualOutputPath).TrimStart('.'), replaceOriginal);
                    }
                    else
                    {
                        // A null reason falls back to a generic text.
                        failedFiles.Add((file.FileName, errorReason ?? "Conversion failed", file.FilePath, toFormat, actualOutputPath));
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything not handled above, including errors inside the dispatcher
                    // calls; no attempted path is recorded.
                    failedFiles.Add((file.FileName, "Conversion failed: " + ex.Message, file.FilePath, toFormat, null));
                }

                // Check if user cancelled at any point
                if (saveDialogCancelled || token.IsCancellationRequested)
                {
                    // Checked after each file, so no further file starts once cancellation is
                    // seen.
                    break;
                }

                // Update UI on the UI thread and wait for it to complete to prevent source data deletion race
                await Dispatcher.InvokeAsync(() =>
                {
                }, System.Windows.Threading.DispatcherPriority.Background);

                if (saveDialogCancelled)
                {
                    break;
                }
            }

            // Show summary message
            if (saveDialogCancelled)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                }, System.Windows.Threading.DispatcherPriority.Background);
                // The failure popup is skipped on a dialog cancel, even if some files failed
                // earlier.
                return true; // Indicate cancellation
            }
            else
            {
                await Dispatcher.InvokeAsync(() =>
                {
                });

                // The popup is also skipped when the control's own cancellation source has been
                // cancelled.
                if (_cancellationTokenSource == null || !_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    if (failedFiles.Count > 0)
                    {
                        // Shown on the UI thread with the whole failure list at once.
                        await Dispatcher.InvokeAsync(() => Selmelia.Utilities.BugReportHelper.ShowConversionFailurePopup(this, failedFiles), System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
                return false; // Indicate completion
            }
        }

        /// <summary>
        /// The finalizing pulse of one file. The call that holds the file's token runs until that
        /// token is cancelled; a call without a token only marks that the encoder has reached
        /// 100%, which starts the pulse. While it runs, "Finalizing output..." is shown as
        /// progress text (it neither fades nor drops below finalizingLowerLimit percent).
        /// </summary>
        private async Task SimulateProgress(CancellationToken token = default, int finalizingLowerLimit = 0)
        {
            // A default token cannot be cancelled, and that marks the call as the 100% signal
            // rather than the loop.
            if (!token.CanBeCanceled)
            {
                // The floor is written before the volatile flag, so a loop that reads the flag as
                // true also sees the new floor.
                _finalizingFloorPercent = finalizingLowerLimit;
                _isFinalizingOutput = true;
                return;
            }

            // Clears the flag when a file's loop starts, so a pulse from the previous file is not
            // shown.
            _isFinalizingOutput = false;
            try
            {
                while (true)
                {
                    // Polls every 500 ms. Cancellation during the delay throws, and that ends the
                    // loop.
                    await Task.Delay(500, token);
                    if (_isFinalizingOutput)
                    {
                        // Example: the loop began with limit 0 and the floor was later set to 63,
                        // so 63% is shown.
                        int percent = Math.Clamp(Math.Max(finalizingLowerLimit, _finalizingFloorPercent), 0, 100);
                        SetStatus(T("Finalizing output... {0}%", percent), false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Written by the progress callback and read by the loop running on a pool thread.
        /// </summary>
        private volatile bool _isFinalizingOutput;
        private volatile int _finalizingFloorPercent;

        /// <summary>
        /// Stops with a status when the queue is empty and shows the upgrade popup when the feature
        /// is not allowed. Otherwise it runs the method matching the selected combo-box tag.
        /// </summary>
        private async Task ProcessVideoEnhancementAsync()
        {
            if (videoFiles.Count == 0)
            {
                SetStatus(T("No videos to process."));
                return;
            }
            // With no selection the tag is empty. An empty or unknown tag passes the access check
            // and then runs nothing.
            var selectedEnhancementTag = (cbEnhancementType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "";
            if (!Selmelia.Utilities.FeatureAccessPolicy.IsAllowed(Selmelia.Utilities.SelmeliaFeature.VideoAiEnhancement))
            {
                // Picks the feature name for the upgrade popup from the selected tag.
                string featureName = selectedEnhancementTag switch
                {
                    "Upscale2x" => T("Video Upscaling (2x)"),
                    "Upscale" => T("Video Upscaling (4x)"),
                    "FrameInterpolation" => T("Frame Interpolation (2x FPS)"),
                    _ => T("Video AI Enhancement")
                };
                ShowUpgradeRequiredPopup(featureName);
                return;
            }

            // Upscale2x upscales by 2 and Upscale by 4.
            if (selectedEnhancementTag == "Upscale2x")
            {
                await ProcessVideoUpscaleAsync(2);
            }
            else if (selectedEnhancementTag == "Upscale")
            {
                await ProcessVideoUpscaleAsync(4);
            }
            else if (selectedEnhancementTag == "FrameInterpolation")
            {
                await ProcessFrameInterpolationAsync();
            }
        }

        private async Task SimulateButtonClickAsync(System.Windows.Controls.Button button, Brush originalBackground, string originalText)
        {
            if (button == null) return;

            var brush = originalBackground as SolidColorBrush;
            // A background that is not a solid colour fades to transparent.
            var originalColor = brush?.Color ?? Colors.Transparent;

            if (button.Background is SolidColorBrush sb)
            {
                // A frozen brush cannot be animated, so a clone is animated in its place.
                var modifiableBrush = sb.IsFrozen ? sb.Clone() : sb;
                button.Background = modifiableBrush;
                var fadeAnimation = new ColorAnimation
                {
                    To = originalColor,
                    Duration = TimeSpan.FromMilliseconds(300)
                };
                modifiableBrush.BeginAnimation(SolidColorBrush.ColorProperty, fadeAnimation);
            }

            // Waits as long as the fade, so the background is cleared only after the animation
            // ends.
            await Task.Delay(300);

            // Restore original appearance
            button.ClearValue(System.Windows.Controls.Button.BackgroundProperty);
            // Puts back the caption the caller passed in.
            button.Content = originalText;
        }
    }
}
