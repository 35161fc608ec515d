/*
 * Extracts colour palettes from the loaded images and converts the selected image, both for the
 * image conversion control. For palettes, ProcessColorPaletteAsync walks a copy of the file list.
 * ExtractImagePaletteAsync decodes each file, and BuildPalette groups its pixels on a worker
 * thread. The results are kept in _lastPaletteResults, which RenderPaletteResults and the format
 * button redraw as swatches in the current value format. For conversion, btnConvert_Click checks
 * the selection, target format and licence, then ProcessImageFileAsync picks an output path and
 * runs the retrying converter, and HandleConversionResult reports the outcome. While cts is
 * non-null a conversion is running, so the next click on the button cancels it instead of starting
 * another.
 */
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
using System.Windows.Interop;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp.PixelFormats;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Selmelia.Views
{
    public partial class ImageConversionControl : UserControl
    {
        /// <summary>
        /// Files with these extensions skip the WPF decoder and go straight to the rasterized
        /// preview path when a palette is extracted. The set ignores case, so ".HEIC" matches as
        /// well.
        /// </summary>
        private static readonly HashSet<string> RasterizedPreviewExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".heic", ".heif", ".avif", ".jxl"
        };
        /// <summary>
        /// The format button splits this into two halves (110 ms fade-out, 110 ms fade-in), while
        /// leaving the palette view fades in over the full 220 ms.
        /// </summary>
        private static readonly TimeSpan PaletteCrossFadeDuration = TimeSpan.FromMilliseconds(220);

        /// <summary>
        /// Outcome for one image: a null ErrorMessage marks success, and ProcessColorPaletteAsync
        /// counts successes that way. On failure Colors stays the empty list it starts with.
        /// </summary>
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
            /// <summary>
            /// Two uppercase hex digits per channel, so R=255, G=128, B=0 gives "#FF8000".
            /// </summary>
            public string Hex => $"#{R:X2}{G:X2}{B:X2}";
        }

        /// <summary>
        /// Running sum of every pixel that fell into one 16-level-per-channel bucket. The sums are
        /// long so that adding many byte values cannot overflow, and the average is taken only at
        /// the end.
        /// </summary>
        private sealed class PaletteBucket
        {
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

            /// <summary>
            /// Averages each channel over the bucket's pixels and rounds it. For example, three
            /// pixels with red 16, 17 and 18 sum to 51, giving red 17. Math.Max(1, ...) keeps an
            /// empty bucket or a zero pixel total from dividing by zero; an empty bucket would come
            /// out as black with 0%. The percentage is this bucket's share of all sampled pixels:
            /// 30 of 1200 gives 2.5.
            /// </summary>
            public ImagePaletteColor ToPaletteColor(int sampledPixels)
            {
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

        /// <summary>
        /// Converts RGB to hue, saturation and lightness, then rounds them to degrees and whole
        /// percentages with invariant formatting.
        /// </summary>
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

            // Grey pixels (max equal to min) keep hue and saturation at 0, so (128,128,128) gives
            // "hsl(0, 0%, 50%)".
            if (Math.Abs(max - min) > double.Epsilon)
            {
                double delta = max - min;
                // Saturation divides by the distance from lightness to whichever end is nearer,
                // which keeps it within 0..1 for both dark and light colours.
                saturation = lightness > 0.5
                    ? delta / (2 - max - min)
                    : delta / (max + min);

                // Max is always one of the three channels, so this epsilon test is an equality
                // check that picks the dominant channel. Pure red (255,0,0) takes this branch: hue
                // 0, saturation 1 and lightness 0.5 give "hsl(0, 100%, 50%)".
                if (Math.Abs(max - red) < double.Epsilon)
                {
                    // When green is below blue the first term is negative, and adding 6 lifts it
                    // into the 5..6 sixth. (255,0,128) therefore lands near 330° rather than a
                    // negative angle.
                    hue = (green - blue) / delta + (green < blue ? 6 : 0);
                }
                else if (Math.Abs(max - green) < double.Epsilon)
                {
                    hue = (blue - red) / delta + 2;
                }
                else
                {
                    // Blue dominant: pure blue gives 0 + 4 = 4 sixths, which becomes 240° after
                    // the division and scaling below.
                    hue = (red - green) / delta + 4;
                }

                hue /= 6;
            }

            return string.Create(CultureInfo.InvariantCulture,
                $"hsl({Math.Round(hue * 360)}, {Math.Round(saturation * 100)}%, {Math.Round(lightness * 100)}%)");
        }

        /// <summary>
        /// Derives black from the brightest channel, then each ink from the remaining range.
        /// (255,128,0) gives black 0, cyan 0, magenta 1 - 0.502 = 0.498 and yellow 1, which prints
        /// "cmyk(0%, 50%, 100%, 0%)".
        /// </summary>
        private static string FormatCmykValue(ImagePaletteColor color)
        {
            double red = color.R / 255d;
            double green = color.G / 255d;
            double blue = color.B / 255d;
            double black = 1 - Math.Max(red, Math.Max(green, blue));

            // The smallest non-zero channel is 1/255 ≈ 0.004, so only pure black reaches 0.999.
            // Returning early here avoids dividing by 1 - black = 0 below.
            if (black >= 0.999)
            {
                return "cmyk(0%, 0%, 0%, 100%)";
            }

            double cyan = (1 - red - black) / (1 - black);
            double magenta = (1 - green - black) / (1 - black);
            double yellow = (1 - blue - black) / (1 - black);
            return string.Create(CultureInfo.InvariantCulture,
                $"cmyk({Math.Round(cyan * 100)}%, {Math.Round(magenta * 100)}%, {Math.Round(yellow * 100)}%, {Math.Round(black * 100)}%)");
        }

        /// <summary>
        /// Text for the format button. Hex and any other enum value fall to "HEX".
        /// </summary>
        private string GetPaletteFormatLabel() => _paletteValueFormat switch
        {
            PaletteValueFormat.Rgb => "RGB",
            PaletteValueFormat.Hsl => "HSL",
            PaletteValueFormat.Cmyk => "CMYK",
            _ => "HEX"
        };

        /// <summary>
        /// Renders one colour in the current format. Hex and RGB come straight from the channels,
        /// HSL and CMYK go through the converters above, and the default arm also covers any
        /// unlisted enum value.
        /// </summary>
        private string FormatPaletteValue(ImagePaletteColor color) => _paletteValueFormat switch
        {
            PaletteValueFormat.Rgb => $"rgb({color.R}, {color.G}, {color.B})",
            PaletteValueFormat.Hsl => FormatHslValue(color),
            PaletteValueFormat.Cmyk => FormatCmykValue(color),
            _ => color.Hex
        };

        /// <summary>
        /// Extracts up to MaxPaletteColorsPerImage dominant colours from every loaded image and
        /// shows them in the drop area in place of the preview. The images stay loaded.
        /// </summary>
        private async Task ProcessColorPaletteAsync()
        {
            // isProcessing keeps a second palette run, or another job guarded by the same flag,
            // from starting while this one is active. The list is disabled so the selection cannot
            // change mid-run.
            if (isProcessing) return;
            isProcessing = true;
            lvImageFiles.IsEnabled = false;
            StopFrameAnimation();
            // The results are rebuilt from scratch on every run, so a failed image from an earlier
            // run does not linger.
            _lastPaletteResults.Clear();
            try
            {
                // The loop works on a snapshot, so changes to imageFiles during the awaits below
                // do not disturb it.
                var files = imageFiles.ToList();
                for (int i = 0; i < files.Count; i++)
                {
                    // Progress is reported before each file, so four files show 0, 25, 50 and 75%,
                    // and 100% is never shown. With no files the loop body never runs, so this
                    // never divides by zero.
                    SetProgressStatus(T("Extracting colors... {0}%", (int)Math.Round(i * 100.0 / files.Count)));
                    _lastPaletteResults.Add(await ExtractImagePaletteAsync(files[i]));
                }
            }
            finally
            {
                // These are reset in finally so the list comes back even if a step throws.
                // Rendering happens only after the loop has completed normally.
                isProcessing = false;
                lvImageFiles.IsEnabled = true;
            }

            _isPaletteResultsVisible = true;
            RenderPaletteResults();
            UpdateFileListVisibility();
            // Images that decoded but had no opaque pixels count as succeeded with an empty colour
            // list.
            int succeeded = _lastPaletteResults.Count(r => r.ErrorMessage == null);
            SetStatus(T("Extracted colors from {0} of {1} images.", succeeded, _lastPaletteResults.Count));
        }

        /// <summary>
        /// Never throws: every failure is turned into a result carrying an error message, so one
        /// bad file does not stop the batch.
        /// </summary>
        private async Task<ImagePaletteResult> ExtractImagePaletteAsync(ImageFileItem file)
        {
            var result = new ImagePaletteResult { FileName = file.FileName };
            try
            {
                // The same decoders as the preview: WPF first, the rasterized PNG for the rest.
                BitmapSource? source = null;
                if (!RasterizedPreviewExtensions.Contains(file.FileExtension ?? string.Empty))
                {
                    // WPF decoding runs on the thread pool. Any decoder exception is swallowed so
                    // that the rasterized fallback below still gets its chance.
                    try { source = await Task.Run(() => LoadBitmapSourceFromPath(file.FilePath)); } catch { source = null; }
                }
                // Reached for the extensions listed in RasterizedPreviewExtensions and for any
                // file WPF could not read.
                source ??= await TryCreateRasterizedPreviewAsync(file.FilePath);
                if (source == null)
                {
                    result.ErrorMessage = T("Could not read the colors of this image.");
                    return result;
                }
                result.Colors = await Task.Run(() => BuildPalette(source));
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Samples the image at up to 256 px on its long side and groups opaque pixels into buckets
        /// of 16 levels per channel; the fullest buckets give the palette. Percentages are shares
        /// of all sampled opaque pixels.
        /// </summary>
        private static List<ImagePaletteColor> BuildPalette(BitmapSource source)
        {
            // Scales the long side down to 256 px but never enlarges an image. A 1024×768 image
            // gets scale 0.25 and becomes 256×192, while a 100 px image keeps scale 1. Math.Max(1,
            // ...) prevents division by zero for a zero-sized source.
            double scale = Math.Min(1.0, 256.0 / Math.Max(1, Math.Max(source.PixelWidth, source.PixelHeight)));
            BitmapSource sampled = scale < 1.0 ? new TransformedBitmap(source, new ScaleTransform(scale, scale)) : source;
            // Forcing Bgra32 fixes the byte layout at four bytes per pixel in blue, green, red,
            // alpha order, which the indexing below depends on. It also makes width×4 a valid
            // stride.
            var bgra = new FormatConvertedBitmap(sampled, PixelFormats.Bgra32, null, 0);
            int stride = bgra.PixelWidth * 4;
            var pixels = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(pixels, stride, 0);

            var buckets = new Dictionary<int, PaletteBucket>();
            int sampledPixels = 0;
            // The i + 3 bound ensures that all four bytes of a pixel exist before they are read.
            for (int i = 0; i + 3 < pixels.Length; i += 4)
            {
                // Mostly transparent pixels show no colour, so they are left out.
                if (pixels[i + 3] < 128) continue;
                // Bytes are reordered from B,G,R,A in memory into Rgba32's R,G,B,A constructor
                // order.
                var pixel = new Rgba32(pixels[i + 2], pixels[i + 1], pixels[i], pixels[i + 3]);
                // The top four bits of each channel form a 12-bit key from 0 to 4095. For example,
                // (200,100,30) is (0xC8,0x64,0x1E), which becomes 0xC, 0x6 and 0x1, giving key
                // 0xC61 = 3169.
                int key = ((pixel.R >> 4) << 8) | ((pixel.G >> 4) << 4) | (pixel.B >> 4);
                if (!buckets.TryGetValue(key, out var bucket))
                {
                    bucket = new PaletteBucket();
                    buckets[key] = bucket;
                }
                bucket.Add(pixel);
                // Only opaque pixels are counted, so percentages are shares of the visible area,
                // not of the full image.
                sampledPixels++;
            }

            // Keeps the most populated buckets. Colours in smaller buckets are dropped, so the
            // shown percentages can add up to less than 100. A fully transparent image yields an
            // empty list.
            return buckets.Values
                .OrderByDescending(b => b.Count)
                .Take(MaxPaletteColorsPerImage)
                .Select(b => b.ToPaletteColor(sampledPixels))
                .ToList();
        }

        /// <summary>
        /// Fills paletteResultsPanel from _lastPaletteResults in the current value format: a swatch,
        /// its value and its share per colour, headed by the file name when several images ran.
        /// </summary>
        private void RenderPaletteResults()
        {
            // The panel is rebuilt entirely on each call, which lets the format button re-run this
            // method just to change the value text.
            paletteResultsPanel.Children.Clear();
            btnPaletteValueFormat.Content = GetPaletteFormatLabel();

            // SetResourceReference keeps the text brush tied to the resource, so it follows later
            // changes of PrimaryForegroundBrush.
            TextBlock Text(string text)
            {
                var block = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                block.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryForegroundBrush");
                return block;
            }

            foreach (var result in _lastPaletteResults)
            {
                // A single image needs no heading, because its file is the only one that was
                // processed.
                if (_lastPaletteResults.Count > 1)
                {
                    var header = Text(result.FileName);
                    header.FontWeight = FontWeights.SemiBold;
                    header.Margin = new Thickness(0, 6, 0, 4);
                    paletteResultsPanel.Children.Add(header);
                }

                // A failed image shows its message, dimmed, in place of swatches and then moves on
                // to the next result.
                if (result.ErrorMessage != null)
                {
                    var error = Text(result.ErrorMessage);
                    error.Opacity = 0.7;
                    paletteResultsPanel.Children.Add(error);
                    continue;
                }

                foreach (var color in result.Colors)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                    row.Children.Add(new Border
                    {
                        Width = 22,
                        Height = 22,
                        CornerRadius = new CornerRadius(4),
                        Margin = new Thickness(0, 0, 8, 0),
                        Background = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B))
                    });
                    var value = Text(FormatPaletteValue(color));
                    // A fixed width keeps the percentage column aligned whichever value format is
                    // longest.
                    value.Width = 190;
                    row.Children.Add(value);
                    // Shares use the user's culture with one decimal, so 2.5 may read "2,5%" in
                    // some locales.
                    var share = Text(color.Percentage.ToString("0.0", CultureInfo.CurrentCulture) + "%");
                    share.Opacity = 0.7;
                    row.Children.Add(share);
                    paletteResultsPanel.Children.Add(row);
                }
            }
        }

        /// <summary>
        /// Steps the colour values through HEX, RGB, HSL and CMYK, cross-fading the list. Clicks
        /// during a cross-fade are ignored.
        /// </summary>
        private void btnPaletteValueFormat_Click(object sender, RoutedEventArgs e)
        {
            // The flag stays set until the fade-in completes, so a click during the cross-fade
            // leaves the format unchanged.
            if (_isPaletteFormatTransitioning) return;
            // Steps to the next enum value and wraps after the last. This relies on the enum's
            // members being numbered 0 to n-1 in cycle order.
            _paletteValueFormat = (PaletteValueFormat)(((int)_paletteValueFormat + 1) % Enum.GetValues(typeof(PaletteValueFormat)).Length);

            // With reduced motion the list is redrawn at once and no flag is set.
            if (UserSettings.LoadSettings()?.ReduceMotion ?? false)
            {
                RenderPaletteResults();
                return;
            }

            _isPaletteFormatTransitioning = true;
            var half = TimeSpan.FromTicks(PaletteCrossFadeDuration.Ticks / 2);
            var fadeOut = new DoubleAnimation(1, 0, half);
            fadeOut.Completed += (s, args) =>
            {
                // The redraw happens while the panel is fully transparent, so the value text never
                // visibly changes mid-fade.
                RenderPaletteResults();
                var fadeIn = new DoubleAnimation(0, 1, half);
                fadeIn.Completed += (s2, args2) =>
                {
                    // Removing the animation drops its held end value, so later code can set
                    // Opacity again.
                    paletteResultsPanel.BeginAnimation(OpacityProperty, null);
                    _isPaletteFormatTransitioning = false;
                };
                paletteResultsPanel.BeginAnimation(OpacityProperty, fadeIn);
            };
            paletteResultsPanel.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Leaves the palette view: the results go and the drop area shows the loaded images again,
        /// faded in over PaletteCrossFadeDuration unless motion is reduced.
        /// </summary>
        private void RestoreDropAreaContentAfterPalette()
        {
            // The results are hidden before the visibility update, so the list or preview that
            // follows sees the palette view as closed.
            HidePaletteResults();
            UpdateFileListVisibility();
            if (imageFiles.Count == 1)
            {
                // A single image goes back to its preview. For several images the list itself is
                // shown again.
                DisplayPreview(imageFiles[0].FilePath);
            }

            if (!(UserSettings.LoadSettings()?.ReduceMotion ?? false))
            {
                // With no images left, the preview area is the one that fades in.
                UIElement shown = imageFiles.Count > 1 ? lvImageFiles : previewContent;
                shown.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, PaletteCrossFadeDuration));
            }
        }

        /// <summary>
        /// A drop onto palette results starts over: the results and the images they came from are
        /// cleared before the dropped files load.
        /// </summary>
        private void ClearPaletteAndLoadedImagesForReplacement()
        {
            // Frame animation is stopped before the images are cleared, so it does not keep
            // running on a file that is no longer loaded.
            HidePaletteResults();
            StopFrameAnimation();
            imageFiles.Clear();
            UpdateFileListVisibility();
        }

        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            // A non-null cts means a conversion is running, so this click cancels it. The running
            // call's finally block then resets the button.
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
            // Enhancement mode always has an output format, falling back to PNG, while plain
            // conversion needs an explicit choice.
            if (_isEnhancementMode)
            {
                outputExt = selectedFormatItem?.Tag as string;
                if (string.IsNullOrEmpty(outputExt))
                {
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
                outputExt = outputExt.ToUpperInvariant();
            }

            // The upper-casing above is undone here: every later check and the converter receive
            // the lower-case form.
            string toFormat = outputExt.ToLowerInvariant();

            var (isValid, sanitizedPath, errorMessage) = PathSanitizer.ValidateFilePath(selectedFile.FilePath);
            if (!isValid)
            {
                MessageBox.Show(errorMessage, T("Invalid Path"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The item keeps the sanitized path, so the conversion, history entry and any later
            // operation on it use that path.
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
                // Enhancement is gated by feature access rather than by the per-format tier that
                // conversion uses.
                if (!((App)Application.Current).FeatureAccessManager.CheckAccess(Modules.AppFeature.ImageUpscale))
                {
                    ShowUpgradeMessage(T("Image upscaling"), T("Pro"));
                    return;
                }
            }

            // Same-format requests skip conversion altogether, and only the status and a message
            // box report it.
            if (!AreEquivalentFormats(selectedFile.FileExtension, toFormat))
            {
                cts = new CancellationTokenSource();
                AnimateConversionButtonToCancel();
                // The conversion stops at the user's cancel or after five minutes, whichever comes
                // first, through the linked token.
                var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, timeoutCts.Token);
                try
                {
                    conversionStopwatch = Stopwatch.StartNew();
                    var result = await ProcessImageFileAsync(selectedFile, toFormat, linkedCts.Token);

                    conversionStopwatch?.Stop();
                    // A cancel or timeout comes back as a failed result, which the catch below
                    // then reports as cancelled rather than as a conversion error.
                    if (!result.Success) linkedCts.Token.ThrowIfCancellationRequested();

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
                    // cts is disposed and nulled on every path, so the next click starts a new
                    // conversion instead of cancelling.
                    linkedCts.Dispose();
                    timeoutCts.Dispose();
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

        /// <summary>The running conversion's cancel source, shared with ConvertImages.</summary>
        private CancellationTokenSource? cts
        {
            get => _cancellationTokenSource;
            set => _cancellationTokenSource = value;
        }

        /// <summary>
        /// Timed per conversion and read by HandleConversionResult for the "in {1:F1} s" summary.
        /// </summary>
        private Stopwatch? conversionStopwatch;

        /// <summary>
        /// Anything other than Allowed blocks the conversion and shows the upgrade popup.
        /// </summary>
        private enum FormatPermissionResult
        {
            Allowed,
            RequiresUpgrade
        }

        /// <summary>The licence tier that a target format needs, checked against the current level.</summary>
        private static FormatPermissionResult CheckFormatPermission(string format, string category) =>
            LicenseGuard.GetLevel() >= FeatureAccessPolicy.GetRequiredTierForContextMenuFormat(category, format)
                ? FormatPermissionResult.Allowed
                : FormatPermissionResult.RequiresUpgrade;

        /// <summary>
        /// The label is built from the upper-cased format and the translated category: "webp" and
        /// "Image" become "WEBP conversion (Image)" before translation of the outer text.
        /// </summary>
        private void ShowBilingualFormatBlockedAlert(string format, string category) =>
            ShowUpgradeRequiredPopup(T("{0} conversion ({1})", format.ToUpperInvariant(), T(category)));

        private void ShowUpgradeMessage(string featureName, string requiredTier) =>
            ShowUpgradeRequiredPopup(T("{0} ({1})", featureName, requiredTier));

        /// <summary>
        /// Status for one converted file: the result and its time, or the failure through the
        /// conversion-failure popup.
        /// </summary>
        private void HandleConversionResult(bool success, string outputPath, bool wasCancelled, string? errorMessage, bool wasRepaired)
        {
            if (wasCancelled)
            {
                SetStatus(T("Conversion canceled - no save location selected."));
                RestorePreviewAfterCancellation();
                return;
            }

            if (!success)
            {
                SetStatus(T("Conversion failed."));
                // The popup gets one entry describing the selected file. When outputPath is null
                // the output format becomes an empty string.
                var file = lvImageFiles.SelectedItem as ImageFileItem;
                Selmelia.Utilities.BugReportHelper.ShowConversionFailurePopup(this,
                    new List<(string FileName, string ErrorLog, string InputPath, string OutputFormat, string OutputPath)>
                    { (file?.FileName, errorMessage ?? string.Empty, file?.FilePath, Path.GetExtension(outputPath ?? string.Empty).TrimStart('.'), outputPath) });
                return;
            }

            // Elapsed seconds are shown to one decimal: 2.34 s reads "2.3 s". Without a stopwatch
            // the time shows as 0.
            string summary = T("Converted {0} in {1:F1} s.", Path.GetFileName(outputPath), conversionStopwatch?.Elapsed.TotalSeconds ?? 0);
            if (wasRepaired) summary += " (Repaired)";
            SetStatus(summary);
        }

        /// <summary>
        /// The convert button (and its compact twin) runs the batch in ConvertImages, which also
        /// treats a second click during a run as Cancel and hands enhancement mode to
        /// ProcessEnhancementAsync.
        /// </summary>
        private void btnConvertImages_Click(object sender, RoutedEventArgs e) => ConvertImages();

        // Animation method to change button to cancel state
        private void AnimateConversionButtonToCancel()
        {
            AnimateButtonToCancel(btnConvert, T("Cancel"));
            AnimateButtonToCancel(btnCompactConvert, T("Cancel"));
        }

        // Animation method to reset button state
        private async Task ResetConversionButtonAnimated()
        {
            // In enhancement mode the button returns to "Process" rather than to the stored
            // conversion label.
            string buttonText = _isEnhancementMode ? T("Process") : _originalConvertButtonText;
            // The two resets are awaited in turn, so the compact button starts animating only
            // after the main one has finished.
            await ResetButtonAnimated(btnConvert, _originalConvertButtonBackground, buttonText);
            await ResetButtonAnimated(btnCompactConvert, _originalConvertButtonBackground, buttonText);
        }

        private async Task<(bool Success, string outputPath, bool wasCancelled, string? errorMessage, bool wasRepaired)> ProcessImageFileAsync(ImageFileItem file, string toFormat, CancellationToken cancellationToken, IProgress<double>? progress = null)
        {
            string outputPath = string.Empty;
            try
            {
                // The extension is built as "." plus the target format, and the three output
                // choices below all use it.
                string newExtension = "." + toFormat.ToLower();

                if (!File.Exists(file.FilePath))
                    return (false, outputPath, false, "File not found.", false);

                cancellationToken.ThrowIfCancellationRequested();

                // User-configurable output: overwrite original, save to a custom folder, or (default) next to the source.
                bool replaceOriginal = conversionOptionsSettings.ReplaceOriginal;
                string customDir = conversionOptionsSettings.CustomSaveDirectory;

                // Replacing the original writes next to the source with only the extension
                // changed: C:\a\photo.jpg to ".png" gives C:\a\photo.png. The source is deleted
                // later, after a successful conversion.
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
                    // Only this default route can prompt for a location. A cancel there comes back
                    // as wasCancelled, which HandleConversionResult reports as no save location
                    // selected.
                    var saveResult = GetSafeOutputPath(sourceDir!, outputFileName);

                    if (saveResult.WasCancelled)
                    {
                        return (false, null, true, null, false);
                    }
                    if (!saveResult.IsSuccess)
                    {
                        return (false, null, false, "Unable to resolve a writable save location.", false);
                    }
                    outputPath = saveResult.Path;
                }
                // Applied to all three routes, so the chosen path is replaced by a unique one when
                // needed.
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
                        
                        // Writing and deleting an empty file with a random name proves the
                        // directory is writable before conversion starts. Permission and I/O
                        // failures become readable messages instead of a failure deep inside the
                        // converter.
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
                // The delay also observes the token, so a cancel here ends in the
                // OperationCanceledException catch below.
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
                    // The converter may settle on a different path, and that path is the one
                    // recorded, sized and returned.
                    outputPath = !string.IsNullOrWhiteSpace(retry.ResolvedOutputPath)
                        ? retry.ResolvedOutputPath
                        : outputPath;
                    if (!result)
                    {
                        errorMsg = retry.RetryLog;
                    }

                    // Guarantees that a failed conversion always carries some message, even when
                    // the retry log is empty.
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
                    // Sizes, history and the upgrade prompt are handled only when the output file
                    // really exists.
                    if (File.Exists(outputPath))
                    {
                        long newSize = new FileInfo(outputPath).Length;
                        string newSizeStr = FormatBytes(newSize);
                        // UI-bound item properties and the list are changed on the dispatcher,
                        // because this method can continue on a worker thread after its awaits.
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
                                // The item is assigned back to its own slot to make the list
                                // refresh its row.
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

                    // The original is deleted only once the new file exists. Any error in this
                    // block is swallowed, so the conversion is still reported as a success.
                    if (replaceOriginal && File.Exists(outputPath))
                    {
                        try
                        {
                            bool isSelectedFile = false;
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                isSelectedFile = lvImageFiles.SelectedItem == file;
                                if (isSelectedFile)
                                {
                                    // Clearing the preview releases the image the preview shows
                                    // before the original file is deleted. The 100 ms wait below
                                    // gives that release time to happen.
                                    imgPreview.Source = null;
                                }
                            });

                            await Task.Delay(100, cancellationToken);

                            if (File.Exists(file.FilePath))
                            {
                                File.Delete(file.FilePath);

                                await Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    // The item now points at the converted file, so the list,
                                    // later conversions and the preview all use the new path.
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
                // A cancel or timeout returns a failure with no message. btnConvert_Click then
                // rethrows it from the token and reports it as cancelled.
                return (false, outputPath, false, null, false);
            }
            catch (Exception ex)
            {
                return (false, outputPath, false, "Image conversion failed: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Compares extensions without regard to case. An empty or null value on either side counts
        /// as different, so conversion goes ahead. A "jpeg" target accepts a "jpg" or "jpeg"
        /// source, and every other pair must match exactly.
        /// </summary>
        private bool AreEquivalentFormats(string fileFormat, string targetFormat)
        {
            if (string.IsNullOrEmpty(fileFormat) || string.IsNullOrEmpty(targetFormat))
                return false;

            fileFormat = fileFormat.ToLower();
            targetFormat = targetFormat.ToLower();

            if (targetFormat == "jpeg")
                return fileFormat == "jpg" || fileFormat == "jpeg";

            return fileFormat == targetFormat;
        }

        /// <summary>
        /// Status text goes to the main window. If the main window is not a MainWindow, the message
        /// is dropped.
        /// </summary>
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
            
            // A new brush is used instead of the button's existing background, so a shared or
            // frozen brush is never animated. The animation has only a To value, so it starts from
            // the new brush's default transparent colour.
            var brush = new SolidColorBrush();
            button.Background = brush;

            var animation = new ColorAnimation
            {
                To = cancelColor,
                Duration = TimeSpan.FromMilliseconds(300)
            };

            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            // The text changes at once while the colour is still animating.
            button.Content = cancelText;
        }

        private async Task ResetButtonAnimated(Button button, Brush originalBackground, string originalText)
        {
            if (button == null || originalBackground == null) return;

            var currentBrush = button.Background as SolidColorBrush;
            var originalBrush = originalBackground as SolidColorBrush;
            
            // When either brush is not a SolidColorBrush, the method returns early and leaves the
            // text unchanged as well.
            if (currentBrush == null || originalBrush == null) return;

            // Restore original background with animation
            var animationTask = currentBrush.AnimateTo(originalBrush.Color, 300);

            // Restore original text immediately
            button.Content = originalText;

            await animationTask;
        }
    }
}
