using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Shell;
using Selmelia.Utilities;
using Selmelia.Modules;
using Selmelia.Interfaces;
using Selmelia.Utilities.Commands;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp.PixelFormats;
using System.Windows.Media.Effects;

namespace Selmelia.Views
{
    public partial class ImageConversionControl : UserControl
    {
        private static readonly HashSet<string> AnimatedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".gif", ".webp", ".apng"
        };
        private static readonly HashSet<string> RasterizedPreviewExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".heic", ".heif", ".avif", ".jxl"
        };
        private static readonly TimeSpan PaletteCrossFadeDuration = TimeSpan.FromMilliseconds(220);

        private sealed class ImagePaletteResult
        {
            public string FileName { get; set; }
            public List<ImagePaletteColor> Colors { get; set; } = new();
            public string ErrorMessage { get; set; }
        }

        private sealed class ImagePaletteColor
        {
            public byte R { get; set; }
            public byte G { get; set; }
            public byte B { get; set; }
            public double Percentage { get; set; }
            public string Hex => $"#{R:X2}{G:X2}{B:X2}";
        }

        /// <summary>
        /// Accumulates channel sums so the average colour of all pixels in a bucket can be computed
        /// at the end.
        /// </summary>
        private sealed class PaletteBucket
        {
            /// <summary>
            /// Sums are long because many pixels times up to 255 each could overflow an int.
            /// </summary>
            private long _r;
            private long _g;
            private long _b;

            public int Count { get; private set; }

            public void Add(Rgba32 pixel)
            {
                _r += pixel.R;
                _g += pixel.G;
                _b += pixel.B;
                Count++;
            }

            public ImagePaletteColor ToPaletteColor(int sampledPixels)
            {
                // Max(1, …) avoids division by zero for an empty bucket, which then averages to
                // black at 0 %.
                int countForAverage = Math.Max(1, Count);
                return new ImagePaletteColor
                {
                    R = (byte)Math.Round(_r / (double)countForAverage),
                    G = (byte)Math.Round(_g / (double)countForAverage),
                    B = (byte)Math.Round(_b / (double)countForAverage),
                    Percentage = Count * 100d / Math.Max(1, sampledPixels)
                };
            }
        }

        private static string FormatHslValue(ImagePaletteColor color)
        {
            double red = color.R / 255d;
            double green = color.G / 255d;
            double blue = color.B / 255d;
            double max = Math.Max(red, Math.Max(green, blue));
            double min = Math.Min(red, Math.Min(green, blue));
            double hue = 0;
            double lightness = (max + min) / 2d;
            double saturation = 0;

            // Grey pixels (max == min) keep hue and saturation at 0, which also avoids dividing by
            // a zero delta.
            if (Math.Abs(max - min) > double.Epsilon)
            {
                double delta = max - min;
                saturation = lightness > 0.5
                    ? delta / (2 - max - min)
                    : delta / (max + min);

                if (Math.Abs(max - red) < double.Epsilon)
                {
                    // Adding 6 when green < blue keeps the red-sector hue non-negative; e.g.
                    // (255,0,128) gives -0.502+6 = 5.498, then /6*360 ≈ 330.
                    hue = (green - blue) / delta + (green < blue ? 6 : 0);
                }
                else if (Math.Abs(max - green) < double.Epsilon)
                {
                    hue = (blue - red) / delta + 2;
                }
                else
                {
                    hue = (red - green) / delta + 4;
                }

                hue /= 6;
            }

            // Invariant culture keeps the decimal separator and numbers stable whatever the user
            // locale.
            return string.Create(CultureInfo.InvariantCulture,
                $"hsl({Math.Round(hue * 360)}, {Math.Round(saturation * 100)}%, {Math.Round(lightness * 100)}%)");
        }

        private static string FormatCmykValue(ImagePaletteColor color)
        {
            double red = color.R / 255d;
            double green = color.G / 255d;
            double blue = color.B / 255d;
            double black = 1 - Math.Max(red, Math.Max(green, blue));

            // Near-black colours return a fixed value, because 1 - black would be close to zero in
            // the divisions below.
            if (black >= 0.999)
            {
                return "cmyk(0%, 0%, 0%, 100%)";
            }

            // Example: (255,128,0) gives black 0, cyan 0, magenta ≈ 0.498 → 50 %, yellow 1 → 100
            // %.
            double cyan = (1 - red - black) / (1 - black);
            double magenta = (1 - green - black) / (1 - black);
            double yellow = (1 - blue - black) / (1 - black);
            return string.Create(CultureInfo.InvariantCulture,
                $"cmyk({Math.Round(cyan * 100)}%, {Math.Round(magenta * 100)}%, {Math.Round(yellow * 100)}%, {Math.Round(black * 100)}%)");
        }

        /// <summary>
        /// Clicking again while a run is active only requests cancellation; the running call's
        /// finally block resets the button and clears cts.
        /// </summary>
        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            // A non-null cts means a conversion is in flight, so this same button acts as Cancel.
            if (cts != null)
            {
                cts.Cancel();
                return;
            }

            if (lvImageFiles.SelectedItem is not ImageFileItem selectedFile)
            {
                MessageBox.Show(T("Please select an image file first!"), T("No File Selected"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(selectedFile.FilePath) || !System.IO.File.Exists(selectedFile.FilePath))
            {
                MessageBox.Show(T("The selected file could not be found."), T("File Not Found"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedFormatItem = cbToFormat.SelectedItem as ComboBoxItem;
            string? outputExt;
            if (_isEnhancementMode)
            {
                outputExt = selectedFormatItem?.Tag as string;
                if (string.IsNullOrEmpty(outputExt))
                {
                    // Enhancement mode never rejects a missing format; it falls back to PNG
                    // output.
                    outputExt = ".png"; // default output for enhancement
                }
            }
            else
            {
                outputExt = selectedFormatItem?.Tag as string;

                if (string.IsNullOrEmpty(outputExt))
                {
                    MessageBox.Show(T("Please select a valid target format."), "Format Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Casing is normalised again straight after, so the upper-case step has no effect
                // on the final toFormat.
                outputExt = outputExt.ToUpperInvariant();
            }

            string toFormat = outputExt.ToLowerInvariant();

            var (isValid, sanitizedPath, errorMessage) = PathSanitizer.ValidateFilePath(selectedFile.FilePath);
            if (!isValid)
            {
                MessageBox.Show(errorMessage, T("Invalid Path"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            selectedFile.FilePath = sanitizedPath;

            if (!_isEnhancementMode)
            {
                var permissionResult = CheckFormatPermission(toFormat, "Image");
                if (permissionResult != FormatPermissionResult.Allowed)
                {
                    ShowBilingualFormatBlockedAlert(toFormat, "Image");
                    return;
                }
            }
            else
            {
                if (!((App)Application.Current).FeatureAccessManager.CheckAccess(Modules.AppFeature.ImageUpscale))
                {
                    ShowUpgradeMessage(T("Image upscaling"), T("Pro"));
                    return;
                }
            }

            // The same-format check runs last, after path, permission and licence checks, so those
            // messages take priority over "already in the target format".
            if (!AreEquivalentFormats(selectedFile.FileExtension, toFormat))
            {
                cts = new CancellationTokenSource();
                AnimateConversionButtonToCancel();
                var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                // Either a user cancel or the five-minute timeout cancels the linked token; both
                // end up in the same OperationCanceledException path.
                var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, timeoutCts.Token);
                try
                {
                    conversionStopwatch = Stopwatch.StartNew();
                    var result = await ProcessImageFileAsync(selectedFile, toFormat, linkedCts.Token);

                    conversionStopwatch?.Stop();

                    HandleConversionResult(
                        result.Success,
                        result.outputPath,
                        result.wasCancelled,
                        result.errorMessage,
                        result.wasRepaired);
                }
                catch (OperationCanceledException)
                {
                    conversionStopwatch?.Stop();
                    SetStatus(T("Conversion cancelled"));
                }
                finally
                {
                    linkedCts.Dispose();
                    timeoutCts.Dispose();
                    // cts must go back to null, otherwise the next click would be read as a cancel
                    // request rather than a new conversion.
                    cts?.Dispose();
                    cts = null;
                    await ResetConversionButtonAnimated();
                }
            }
            else
            {
                SetStatus(T("File is already in the target format."));
                MessageBox.Show(T("Source file is already in the target format."), T("No Conversion Needed"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // Animation method to change button to cancel state
        private void AnimateConversionButtonToCancel()
        {
            AnimateButtonToCancel(btnConvert, T("Cancel"));
            AnimateButtonToCancel(btnCompactConvert, T("Cancel"));
        }

        // Animation method to reset button state
        private async Task ResetConversionButtonAnimated()
        {
            string buttonText = _isEnhancementMode ? T("Process") : _originalConvertButtonText;
            await ResetButtonAnimated(btnConvert, _originalConvertButtonBackground, buttonText);
            await ResetButtonAnimated(btnCompactConvert, _originalConvertButtonBackground, buttonText);
        }

        private async Task<(bool Success, string outputPath, bool wasCancelled, string? errorMessage, bool wasRepaired)> ProcessImageFileAsync(ImageFileItem file, string toFormat, CancellationToken cancellationToken, IProgress<double>? progress = null)
        {
            string outputPath = string.Empty;
            try
            {
                // The extension is lower-cased even though callers may pass mixed case, so output
                // files get a lower-case suffix.
                string newExtension = "." + toFormat.ToLower();

                if (!File.Exists(file.FilePath))
                    return (false, outputPath, false, "File not found.", false);

                cancellationToken.ThrowIfCancellationRequested();

                // User-configurable output: overwrite original, save to a custom folder, or (default) next to the source.
                bool replaceOriginal = conversionOptionsSettings.ReplaceOriginal;
                string customDir = conversionOptionsSettings.CustomSaveDirectory;

                // Replace mode derives the path from the source and skips GetSafeOutputPath; the
                // path is still made unique below, so the original is not overwritten before the
                // conversion succeeds.
                if (replaceOriginal)
                {
                    outputPath = Path.ChangeExtension(file.FilePath, newExtension);
                }
                else if (conversionOptionsSettings.UseCustomSaveDirectory && !string.IsNullOrEmpty(customDir))
                {
                    string baseName = Path.GetFileNameWithoutExtension(file.FilePath) + newExtension;
                    outputPath = Path.Combine(customDir, baseName);
                }
                else
                {
                    string? sourceDir = Path.GetDirectoryName(file.FilePath);
                    string outputFileName = Path.GetFileNameWithoutExtension(file.FilePath) + newExtension;
                    var saveResult = GetSafeOutputPath(sourceDir!, outputFileName);

                    if (saveResult.WasCancelled)
                    {
                        // A null outputPath is returned here, unlike the failure paths below,
                        // which return the partly built path.
                        return (false, null, true, null, false);
                    }
                    if (!saveResult.IsSuccess)
                    {
                        return (false, null, false, "Unable to resolve a writable save location.", false);
                    }
                    outputPath = saveResult.Path;
                }
                // Applied to every branch, including replace mode, so a file with the target
                // extension that already exists beside the source is left untouched.
                outputPath = GetUniqueOutputPath(outputPath);

                string? outputDirectory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDirectory))
                {
                    try
                    {
                        if (!Directory.Exists(outputDirectory))
                        {
                            Directory.CreateDirectory(outputDirectory);
                        }
                        
                        // A GUID-named probe file checks write access before the conversion
                        // begins, so a read-only folder fails early with a clear message and no
                        // half-written output.
                        string testPath = Path.Combine(outputDirectory, ".selmelia_write_test_" + Guid.NewGuid().ToString("N"));
                        try
                        {
                            File.WriteAllText(testPath, "");
                            File.Delete(testPath);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            return (false, null, false, "Cannot write to output directory: " + outputDirectory + ". Permission denied.", false);
                        }
                        catch (IOException ioEx)
                        {
                            return (false, null, false, "Cannot access output directory: " + outputDirectory + ". " + ioEx.Message, false);
                        }
                    }
                    catch (Exception dirEx)
                    {
                        return (false, null, false, "Output directory error: " + dirEx.Message, false);
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                // A short cancellable pause gives a cancel that arrives straight after the click a
                // chance to end the run before the heavy work starts.
                await Task.Delay(50, cancellationToken);

                // Convert with corruption repair and retry on failure.
                bool result;
                string? errorMsg = null;
                bool wasRepaired = false;
                try
                {
                    RetryConversionResult retry = await ConversionRetryOrchestrator.ConvertImageWithRetryAsync(
                        file.FilePath, outputPath, conversionOptionsSettings,
                        progress, cancellationToken);
                    result = retry.Success;
                    wasRepaired = retry.InputWasRepaired;
                    // The orchestrator may settle on a different output path; that path is then
                    // used for the size, history and replace steps.
                    outputPath = !string.IsNullOrWhiteSpace(retry.ResolvedOutputPath)
                        ? retry.ResolvedOutputPath
                        : outputPath;
                    if (!result)
                    {
                        errorMsg = retry.RetryLog;
                    }

                    // A failed result always carries a non-empty message, even when the retry log
                    // is empty.
                    if (!result && string.IsNullOrEmpty(errorMsg))
                    {
                        errorMsg = "Unknown conversion error.";
                    }
                }
                catch (Exception convEx)
                {
                    result = false;
                    errorMsg = "Image conversion failed: " + convEx.Message;
                }

                if (result)
                {
                    // The size, UI and history updates run only when the output file really
                    // exists, even if the orchestrator reported success.
                    if (File.Exists(outputPath))
                    {
                        long newSize = new FileInfo(outputPath).Length;
                        string newSizeStr = FormatBytes(newSize);
                        // UI-bound state is changed on the dispatcher because this method can
                        // continue on a pool thread after the awaits.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            file.NewSize = newSizeStr;
                            file.IsProcessed = true;

                            if (lvImageFiles.SelectedItem == file)
                            {
                                if (txtFileInfo != null)
                                {
                                    txtFileInfo.Text = $"{file.FileName} | {file.FileSize} ➡️ {newSizeStr}";
                                }
                            }

                            int index = imageFiles.IndexOf(file);
                            if (index >= 0)
                            {
                                // Assigning the item back to its own index raises a collection
                                // Replace change, so list bindings refresh.
                                imageFiles[index] = file;
                            }
                        });

                        // Record to History
                        ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                        {
                            FileName = file.FileName,
                            OriginalPath = file.FilePath,
                            OutputPath = outputPath,
                            OriginalSize = file.OriginalSize,
                            NewSize = newSize,
                            TimeStamp = DateTime.Now,
                            ConversionType = "Image",
                            FromFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                            ToFormat = Path.GetExtension(outputPath).TrimStart('.').ToUpperInvariant(),
                            WasReplaced = replaceOriginal,
                            Status = "Success"
                        });

                        if (UpgradePromptManager.ShouldShowAfterConversion(((App)Application.Current).LicenseManager?.CurrentLicense?.LicenseType == "Free"))
                        {
                            ThankYouPopup();
                        }
                    }

                    // The original is deleted only after a successful conversion; any failure in
                    // this block is swallowed, so the converted file counts as a success even if
                    // the source remains.
                    if (replaceOriginal)
                    {
                        try
                        {
                            bool isSelectedFile = false;
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                isSelectedFile = lvImageFiles.SelectedItem == file;
                                if (isSelectedFile)
                                {
                                    // The preview source is cleared before the delete, so the
                                    // displayed image is released before the file is removed.
                                    imgPreview.Source = null;
                                }
                            });

                            // This short pause lets the preview release settle before the delete
                            // is tried.
                            await Task.Delay(100, cancellationToken);

                            if (File.Exists(file.FilePath))
                            {
                                // Only after the delete succeeds is the list item re-pointed at
                                // the new file.
                                File.Delete(file.FilePath);

                                await Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    file.FilePath = outputPath;
                                    file.FileExtension = Path.GetExtension(outputPath).ToLower();

                                    int index = imageFiles.IndexOf(file);
                                    if (index >= 0)
                                    {
                                        imageFiles[index] = file;
                                    }

                                    if (isSelectedFile)
                                    {
                                        DisplayPreview(outputPath);
                                    }
                                });
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    return (true, outputPath, false, null, wasRepaired);
                }
                else
                {
                    return (false, outputPath, false, errorMsg ?? "Conversion failed.", false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation inside the worker becomes a result with wasCancelled false and no
                // message, rather than an exception.
                return (false, outputPath, false, null, false);
            }
            catch (Exception ex)
            {
                return (false, outputPath, false, "Image conversion failed: " + ex.Message, false);
            }
        }

        private bool AreEquivalentFormats(string fileFormat, string targetFormat)
        {
            if (string.IsNullOrEmpty(fileFormat) || string.IsNullOrEmpty(targetFormat))
                return false;

            fileFormat = fileFormat.ToLower();
            targetFormat = targetFormat.ToLower();

            // "jpeg" matches both jpg and jpeg sources, but a "jpg" target matches only "jpg".
            // Extensions are compared with no leading dot.
            if (targetFormat == "jpeg")
                return fileFormat == "jpg" || fileFormat == "jpeg";

            return fileFormat == targetFormat;
        }

        private void SetStatus(string message)
        {
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.SetStatus(message);
            }
        }

        private void SetProgressStatus(string message)
        {
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.SetProgressStatus(message);
            }
        }

        // Animation helper methods
        private void AnimateButtonToCancel(Button button, string cancelText)
        {
            if (button == null) return;

            // Get the cancel button brush (dark gray-blue color)
            var cancelBrush = Application.Current.Resources["CancelButtonBrush"] as SolidColorBrush;
            Color cancelColor = cancelBrush?.Color ?? Color.FromRgb(84, 110, 122); // #546E7A fallback
            
            // A fresh brush is created for each animation so shared or frozen theme brushes are
            // never animated.
            var brush = new SolidColorBrush();
            button.Background = brush;

            var animation = new ColorAnimation
            {
                To = cancelColor,
                Duration = TimeSpan.FromMilliseconds(300)
            };

            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            button.Content = cancelText;
        }

        private async Task ResetButtonAnimated(Button button, Brush originalBackground, string originalText)
        {
            // Both buttons share one original background brush; a non-solid brush skips the reset,
            // text included.
            if (button == null || originalBackground == null) return;

            var currentBrush = button.Background as SolidColorBrush;
            var originalBrush = originalBackground as SolidColorBrush;
            
            if (currentBrush == null || originalBrush == null) return;

            // Restore original background with animation
            var animationTask = currentBrush.AnimateTo(originalBrush.Color, 300);

            // Restore original text immediately
            button.Content = originalText;

            await animationTask;
        }
    }
}
