/*
 * Converts images by several routes: FFmpeg command lines built from ImageConversionOptions, a
 * GDI+ redraw that applies the same resize, colour and sharpen options in memory, a hand-written
 * PSD/PSB composite reader whose pixels go to WPF encoders, and texconv DDS export checked against
 * the DDS header it writes. RunToolAsync runs both FFmpeg and texconv, so both share its
 * cancellation, process tracking and error-text rules. GetTargetSize is the one resize rule shared
 * by the GDI+ and PSD routes, while the FFmpeg route expresses the same modes as scale filter
 * expressions. ReadDdsHeader serves both ValidateDdsOutput and GetDdsDimensions. The remaining
 * helpers embed an image in an HTML page as a data URI, probe libheif for HEVC and AV1 encoders,
 * and decode WebP to a temporary PNG.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using LibHeifSharp;
using Selmelia.Utilities;
using Selmelia.Views;
using Wpf = System.Windows.Media;
using WpfImaging = System.Windows.Media.Imaging;

namespace Selmelia.Modules
{
    /// <summary>
    /// The FFmpeg runner, the GDI+ option pass, the texconv/DDS helpers and the small format
    /// helpers that the other ImageProcessor parts call.
    /// </summary>
    public static partial class ImageProcessor
    {
        /// <summary>
        /// Converts one image with FFmpeg: resize, colour and sharpen filters from the options, then
        /// the format's own filters and encoder arguments.
        /// </summary>
        private static async Task<(bool success, string errorMessage)> ConvertImageWithFFmpegAsync(
            string inputPath,
            string outputPath,
            ImageConversionOptions options,
            bool useGPU = false,
            bool isSvg = false,
            bool isHeic = false,
            bool isAvif = false,
            CancellationToken cancellationToken = default)
        {
            // Every failure except cancellation becomes a (false, message) tuple, so callers can
            // try another route without handling exceptions.
            try
            {
                // When FFmpeg is not found, EnsureFFmpegAsync is awaited and the lookup is retried
                // once. A second miss ends the conversion with a message instead of throwing.
                if (!VideoProcessor.TryFindFFmpegPath(out var ffmpegPath))
                {
                    await VideoProcessor.EnsureFFmpegAsync();
                    if (!VideoProcessor.TryFindFFmpegPath(out ffmpegPath))
                        return (false, "FFmpeg was not found.");
                }

                // The extensions are lower-cased so that every later comparison, such as the
                // ".jpe" and ".jfif" check, matches regardless of how the file name is cased.
                string inputExt = Path.GetExtension(inputPath).ToLowerInvariant();
                string outputExt = Path.GetExtension(outputPath).ToLowerInvariant();
                // -y lets FFmpeg overwrite an existing output file, and -loglevel error limits its
                // console output to errors, which RunToolAsync returns as the failure text.
                var args = new StringBuilder("-hide_banner -loglevel error -y");
                // Hardware decoding is asked for only when neither side is a GPU-incompatible format.
                if (useGPU && !IsFormatGpuIncompatible(inputExt) && !IsFormatGpuIncompatible(outputExt))
                    args.Append(" -hwaccel auto");
                // Input-format options must come before -i, because FFmpeg applies options to the
                // input or output that follows them.
                string inputOptions = GetInputFormatOptions(inputExt);
                if (!string.IsNullOrEmpty(inputOptions))
                    args.Append(' ').Append(inputOptions);
                args.Append($" -i \"{inputPath}\"");
                // The format filters are appended directly to the option filters. When the options
                // add no filter, the chain starts with FFmpeg's pass-through filter "null", so it
                // stays valid.
                args.Append($" -vf \"{BuildFFmpegImageFilter(options)}{GetFormatSpecificFilterOptions(outputExt, options)}\"");
                // SVG, HEIC and AVIF sources are stills, and still targets take a single frame.
                if (isSvg || isHeic || isAvif || !IsAnimatedFormat(outputExt))
                    args.Append(" -frames:v 1");
                // Null options add no metadata switch. Metadata is dropped only when options exist
                // and PreserveMetadata is false.
                if (options != null && !options.PreserveMetadata)
                    args.Append(" -map_metadata -1");
                // The string is trimmed so that an empty or blank result adds nothing to the
                // command line.
                string outputOptions = GetOutputFormatOptions(outputExt, options, useGPU).Trim();
                if (outputOptions.Length > 0)
                    args.Append(' ').Append(outputOptions);
                // FFmpeg does not know these JPEG extensions by name.
                if (outputExt is ".jpe" or ".jfif")
                    args.Append(" -f image2 -c:v mjpeg");
                // The output path goes last, because FFmpeg reads the final non-option argument as
                // the output file.
                args.Append($" \"{outputPath}\"");

                // The null-forgiving operator is safe here, because control only reaches this line
                // after TryFindFFmpegPath has succeeded.
                var (exitCode, output) = await RunToolAsync(ffmpegPath!, args.ToString(), null, "FFmpeg image conversion", cancellationToken);
                // A zero exit code alone does not count as success: the output must also exist and
                // be non-empty.
                if (exitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                    return (true, string.Empty);
                // The tool's own text (stderr, or stdout when stderr is blank) is the message. The
                // exit code is reported only when the tool printed nothing.
                return (false, string.IsNullOrWhiteSpace(output) ? $"FFmpeg exited with code {exitCode}." : output.Trim());
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of being turned into a failure tuple, so
                // callers can tell a cancel apart from a failed conversion.
                throw;
            }
            catch (Exception ex)
            {
                return (false, $"FFmpeg image conversion error: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the option part of the -vf chain in a fixed order: scale, then colour, then
        /// sharpen. Filters that FFmpeg cannot use because of their values are simply left out.
        /// </summary>
        private static string BuildFFmpegImageFilter(ImageConversionOptions options)
        {
            var filters = new List<string>();
            if (options != null)
            {
                // Any ScaleFilter value not listed here, including Lanczos itself, maps to
                // FFmpeg's lanczos scaler.
                string flags = options.ScaleFilter switch
                {
                    ImageConversionOptions.ResizeFilter.Bilinear => "bilinear",
                    ImageConversionOptions.ResizeFilter.Bicubic => "bicubic",
                    ImageConversionOptions.ResizeFilter.Spline36 => "spline",
                    ImageConversionOptions.ResizeFilter.Nearest => "neighbor",
                    _ => "lanczos"
                };
                // Only one resize filter is added. CustomDimensions ignores aspect ratio and needs
                // both sizes to be positive. FitToMax caps each side with min() and then keeps the
                // aspect ratio with force_original_aspect_ratio=decrease, so it never enlarges:
                // 4000x3000 with a maximum of 1000 gives 1000x750, while 800x600 stays as it is.
                if (options.Resize == ImageConversionOptions.ResizeMode.CustomDimensions && options.CustomWidth > 0 && options.CustomHeight > 0)
                    filters.Add($"scale={options.CustomWidth}:{options.CustomHeight}:flags={flags}");
                else if (options.Resize == ImageConversionOptions.ResizeMode.FitToMax && options.MaxDimension > 0)
                    filters.Add($"scale='min({options.MaxDimension},iw)':'min({options.MaxDimension},ih)':force_original_aspect_ratio=decrease:flags={flags}");
                else if (options.Resize == ImageConversionOptions.ResizeMode.ByPercentage && options.ResizePercentage > 0 && options.ResizePercentage != 100)
                {
                    // The percentage is clamped to 10..200, and 100 is skipped above because it
                    // would not change the size. For example, 250 becomes 200, so a
                    // 1920-pixel-wide image becomes 3840 wide. trunc and max(1, ...) keep each
                    // side a whole number of at least one pixel.
                    int pct = Math.Max(10, Math.Min(200, options.ResizePercentage));
                    filters.Add($"scale='max(1,trunc(iw*{pct}/100))':'max(1,trunc(ih*{pct}/100))':flags={flags}");
                }

                // Colour modes not listed here add no filter.
                switch (options.ColorMode)
                {
                    case ImageConversionOptions.ColorHandling.Grayscale:
                        filters.Add("hue=s=0");
                        break;
                    case ImageConversionOptions.ColorHandling.Sepia:
                        // These are the same weights as the GDI+ Sepia ColorMatrix, written per
                        // output channel: new red = .393R + .769G + .189B, and so on for green and
                        // blue.
                        filters.Add("colorchannelmixer=.393:.769:.189:0:.349:.686:.168:0:.272:.534:.131");
                        break;
                    case ImageConversionOptions.ColorHandling.AutoEnhance:
                        filters.Add("eq=contrast=1.1:brightness=0.05:saturation=1.2");
                        break;
                }

                // The unsharp filter takes a 5x5 luma window with amount 1.0, a different
                // operation from the 3x3 kernel that SharpenBitmap uses on the GDI+ route.
                if (options.ApplySharpen)
                    filters.Add("unsharp=5:5:1.0");
            }

            // The format filters that follow begin with a comma, so the chain is never empty.
            return filters.Count == 0 ? "null" : string.Join(",", filters);
        }

        /// <summary>
        /// Runs a tool, tracked by ExternalProcessManager, and returns its exit code with its
        /// error output (or standard output when that is empty).
        /// </summary>
        internal static async Task<(int exitCode, string output)> RunToolAsync(
            string toolPath, string arguments, string? workingDirectory, string description, CancellationToken cancellationToken)
        {
            // An empty working directory makes the child start in the current directory of this
            // process. The shell is not used, so the executable path is started directly with the
            // argument string.
            var startInfo = new ProcessStartInfo
            {
                FileName = toolPath,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory ?? string.Empty
            };

            // The using declaration disposes the Process object when the method returns, whether
            // it returns normally, by cancellation, or by an exception.
            using var process = new Process { StartInfo = startInfo };
            process.Start();
            // The process is registered with ExternalProcessManager right after it starts, before
            // any waiting.
            ExternalProcessManager.Track(process, description);
            // Both pipes are read at the same time, starting before the wait. If they were read
            // one after the other after exit, a child that fills one pipe's buffer could block
            // forever.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            try
            {
                // When the token fires, the whole process tree is killed. Errors from Kill (for
                // example, the process has already exited) are swallowed, and the cancellation is
                // rethrown.
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                throw;
            }

            // The error stream is preferred, and standard output is returned only when stderr is
            // blank.
            string error = await stderr;
            string text = await stdout;
            return (process.ExitCode, string.IsNullOrWhiteSpace(error) ? text : error);
        }

        /// <summary>
        /// Tries FFmpeg with hardware acceleration where both formats allow it, then without.
        /// </summary>
        private static async Task<(bool success, string error)> ConvertImageWithGPUAsync(string inputPath, string outputPath, ImageConversionOptions options)
        {
            // The GPU attempt is made only when neither format is GPU-incompatible. A failed GPU
            // attempt is discarded and the CPU run decides the result, so only the second run's
            // error message reaches the caller.
            string inputExt = Path.GetExtension(inputPath).ToLowerInvariant();
            string outputExt = Path.GetExtension(outputPath).ToLowerInvariant();
            if (!IsFormatGpuIncompatible(inputExt) && !IsFormatGpuIncompatible(outputExt))
            {
                var gpuResult = await ConvertImageWithFFmpegAsync(inputPath, outputPath, options, useGPU: true);
                if (gpuResult.success)
                    return gpuResult;
            }

            return await ConvertImageWithFFmpegAsync(inputPath, outputPath, options, useGPU: false);
        }

        /// <summary>
        /// Draws the source into a new 32-bit bitmap with the resize, colour mode and sharpening
        /// of the options. The caller owns the returned bitmap.
        /// </summary>
        private static Bitmap ProcessImageWithOptions(Image source, ImageConversionOptions options)
        {
            // The target size follows GetTargetSize, so this route sizes images exactly as the PSD
            // route does.
            var (width, height) = GetTargetSize(source.Width, source.Height, options);
            // 32-bit ARGB keeps transparency, and it matches the 4-bytes-per-pixel layout that
            // SharpenBitmap indexes.
            var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            // The source DPI is copied so that the redrawn image keeps the same physical print
            // size metadata.
            result.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            using (var g = Graphics.FromImage(result))
            using (var attributes = new ImageAttributes())
            {
                // The canvas is cleared first. With transparency off, transparent source pixels
                // end up over white instead of staying transparent.
                g.Clear(options.EnableTransparency ? Color.Transparent : Color.White);
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Only the Nearest filter maps to nearest-neighbour; every other ScaleFilter value
                // uses high-quality bicubic.
                g.InterpolationMode = options.ScaleFilter == ImageConversionOptions.ResizeFilter.Nearest
                    ? InterpolationMode.NearestNeighbor
                    : InterpolationMode.HighQualityBicubic;
                // Mirrored tiling gives the interpolator copies of the edge pixels to sample,
                // instead of empty space, so resized edges do not fade toward the background.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                // A null matrix (ColorHandling values without a case in GetColorMatrix) leaves the
                // colours as they are.
                var matrix = GetColorMatrix(options.ColorMode);
                if (matrix != null)
                    attributes.SetColorMatrix(matrix);
                // The whole source rectangle is stretched into the whole target rectangle, so any
                // aspect change from CustomDimensions shows up as stretching.
                g.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            }

            // Sharpening runs after the resize, so it works on the final pixels.
            if (options.ApplySharpen)
                SharpenBitmap(result);
            return result;
        }

        /// <summary>
        /// The output size for the resize mode, with the same rules as the ImageSharp resize.
        /// </summary>
        private static (int width, int height) GetTargetSize(int width, int height, ImageConversionOptions options)
        {
            // Null options keep the source size.
            if (options == null)
                return (width, height);
            // CustomDimensions takes both sizes as given, without keeping the aspect ratio. If
            // either size is not positive, the checks below run instead.
            if (options.Resize == ImageConversionOptions.ResizeMode.CustomDimensions && options.CustomWidth > 0 && options.CustomHeight > 0)
                return (options.CustomWidth, options.CustomHeight);
            // FitToMax only shrinks. For 4000x3000 with a maximum of 1000, scale = min(0.25,
            // 0.333) = 0.25, which gives 1000x750. Each side is at least 1 pixel.
            if (options.Resize == ImageConversionOptions.ResizeMode.FitToMax && options.MaxDimension > 0
                && (width > options.MaxDimension || height > options.MaxDimension))
            {
                double scale = Math.Min((double)options.MaxDimension / width, (double)options.MaxDimension / height);
                return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
            }
            if (options.Resize == ImageConversionOptions.ResizeMode.ByPercentage)
            {
                // A non-positive percentage counts as 100, and the result is clamped to 10..200.
                // Math.Round rounds halves to even, so 50% of 1001 gives 500.5, which rounds to
                // 500.
                int pct = Math.Max(10, Math.Min(200, options.ResizePercentage <= 0 ? 100 : options.ResizePercentage));
                return (Math.Max(1, (int)Math.Round(width * pct / 100.0)), Math.Max(1, (int)Math.Round(height * pct / 100.0)));
            }
            return (width, height);
        }

        /// <summary>
        /// GDI+ multiplies a row vector by the matrix, so row i holds how much input channel i adds
        /// to each output channel. Rows 3 and 4 carry alpha and the constant offset.
        /// </summary>
        private static ColorMatrix? GetColorMatrix(ImageConversionOptions.ColorHandling mode)
        {
            switch (mode)
            {
                // Each input channel's luma weight goes to all three outputs, so R = G = B = .299R
                // + .587G + .114B.
                case ImageConversionOptions.ColorHandling.Grayscale:
                    return new ColorMatrix(new[]
                    {
                        new[] { .299f, .299f, .299f, 0, 0 },
                        new[] { .587f, .587f, .587f, 0, 0 },
                        new[] { .114f, .114f, .114f, 0, 0 },
                        new float[] { 0, 0, 0, 1, 0 },
                        new float[] { 0, 0, 0, 0, 1 }
                    });
                case ImageConversionOptions.ColorHandling.Sepia:
                    return new ColorMatrix(new[]
                    {
                        new[] { .393f, .349f, .272f, 0, 0 },
                        new[] { .769f, .686f, .534f, 0, 0 },
                        new[] { .189f, .168f, .131f, 0, 0 },
                        new float[] { 0, 0, 0, 1, 0 },
                        new float[] { 0, 0, 0, 0, 1 }
                    });
                case ImageConversionOptions.ColorHandling.AutoEnhance:
                    // Saturation 1.2, then contrast 1.1 and brightness 1.05 around mid grey.
                    const float s = 1.2f, c = 1.1f * 1.05f, t = -0.05f;
                    // These luminance weights sum to 1, so a grey pixel keeps R = G = B after the
                    // saturation step.
                    float[] lum = { .3086f, .6094f, .0820f };
                    var rows = new float[5][];
                    for (int i = 0; i < 3; i++)
                    {
                        rows[i] = new float[5];
                        for (int j = 0; j < 3; j++)
                            rows[i][j] = (lum[i] * (1 - s) + (i == j ? s : 0)) * c;
                    }
                    rows[3] = new float[] { 0, 0, 0, 1, 0 };
                    // The fifth row adds t to each colour channel in the 0..1 range, so that mid
                    // grey ends at 0.5775 − 0.05 = 0.5275. Alpha passes through unchanged.
                    rows[4] = new float[] { t, t, t, 0, 1 };
                    return new ColorMatrix(rows);
                default:
                    return null;
            }
        }

        /// <summary>
        /// A 3x3 sharpening kernel over the colour channels; the border pixels stay as they are.
        /// </summary>
        private static void SharpenBitmap(Bitmap bitmap)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // The bitmap is locked in 32-bit ARGB, so each pixel is 4 bytes in B, G, R, A order,
            // and rows are stride bytes apart.
            var data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                int stride = data.Stride;
                var source = new byte[stride * bitmap.Height];
                Marshal.Copy(data.Scan0, source, 0, source.Length);
                // Writes go to a copy, so every pixel is computed from unmodified neighbours. The
                // first and last rows and columns keep the copied values because the loops skip
                // them.
                var target = (byte[])source.Clone();
                for (int y = 1; y < bitmap.Height - 1; y++)
                {
                    for (int x = 1; x < bitmap.Width - 1; x++)
                    {
                        int i = y * stride + x * 4;
                        // Only channels 0 to 2 (blue, green, red) are filtered; the alpha byte at
                        // offset 3 keeps its value.
                        for (int ch = 0; ch < 3; ch++)
                        {
                            // The kernel weights sum to 1, so flat areas are unchanged. A pixel of
                            // 100 with four neighbours of 90 becomes 500 − 360 = 140, and the
                            // result is clamped to 0..255.
                            int value = 5 * source[i + ch] - source[i + ch - 4] - source[i + ch + 4]
                                        - source[i + ch - stride] - source[i + ch + stride];
                            target[i + ch] = (byte)Math.Clamp(value, 0, 255);
                        }
                    }
                }
                // The sharpened buffer is copied back while the bits are still locked; UnlockBits
                // in the finally block then commits it.
                Marshal.Copy(target, 0, data.Scan0, target.Length);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Writes an HTML page that shows the image inline as a data URI. Formats that browsers do
        /// not show are embedded as PNG.
        /// </summary>
        private static bool GenerateHtmlFromImage(string inputPath, string outputPath)
        {
            try
            {
                // Extensions listed here are embedded byte for byte under their MIME type. Any
                // other extension is decoded and re-encoded as PNG.
                string ext = Path.GetExtension(inputPath).ToLowerInvariant();
                string? mime = ext switch
                {
                    ".jpg" or ".jpeg" or ".jpe" or ".jfif" => "image/jpeg",
                    ".png" => "image/png",
                    ".gif" => "image/gif",
                    ".webp" => "image/webp",
                    ".bmp" => "image/bmp",
                    ".svg" => "image/svg+xml",
                    ".avif" => "image/avif",
                    ".ico" => "image/x-icon",
                    _ => null
                };

                byte[] data;
                if (mime != null)
                {
                    data = File.ReadAllBytes(inputPath);
                }
                else
                {
                    // If ImageSharp cannot decode the file, the exception ends in the catch below
                    // and the method returns false.
                    using var image = SixLabors.ImageSharp.Image.Load(inputPath);
                    using var ms = new MemoryStream();
                    image.Save(ms, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                    data = ms.ToArray();
                    mime = "image/png";
                }

                // The file name is HTML-encoded once and used for both the title and the alt
                // attribute, so characters such as < or " cannot break the markup.
                string title = WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(inputPath));
                string html = "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n" +
                              $"<title>{title}</title>\n</head>\n<body style=\"margin:0\">\n" +
                              $"<img src=\"data:{mime};base64,{Convert.ToBase64String(data)}\" alt=\"{title}\" style=\"max-width:100%;height:auto\">\n" +
                              "</body>\n</html>\n";
                // The page is written as UTF-8 without a byte-order mark, matching the charset
                // meta tag.
                File.WriteAllText(outputPath, html, new UTF8Encoding(false));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// HEIF output is counted as available only when libheif reports at least one HEVC encoder.
        /// </summary>
        private static bool IsLibHeifAvailable() => HasLibHeifEncoder(HeifCompressionFormat.Hevc);

        /// <summary>
        /// AVIF output through libheif needs at least one AV1 encoder.
        /// </summary>
        private static bool IsLibHeifAv1EncoderAvailable() => HasLibHeifEncoder(HeifCompressionFormat.Av1);

        private static bool HasLibHeifEncoder(HeifCompressionFormat format)
        {
            try
            {
                // A new context is created for each probe and disposed right away. Any exception,
                // including a failure to load the native library, means no encoder.
                using var context = new HeifContext();
                return context.GetEncoderDescriptors(format).Count > 0;
            }
            catch (Exception)
            {
                // libheif could not be loaded - no encoder
                return false;
            }
        }

        /// <summary>
        /// Decodes a WebP file to a temporary PNG, which the caller owns.
        /// </summary>
        private static bool ConvertWebPToPngSync(string inputPath, out string? tempPng)
        {
            // The name is assigned before the try block, so the catch can delete a partly written
            // file. The GUID keeps parallel calls from colliding.
            tempPng = Path.Combine(Path.GetTempPath(), $"selmelia_webp_{Guid.NewGuid():N}.png");
            try
            {
                using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(inputPath);
                // The stream is closed before returning, so the caller can open the PNG straight
                // away.
                using (var fs = new FileStream(tempPng, FileMode.Create, FileAccess.Write))
                {
                    image.Save(fs, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                }
                return true;
            }
            catch (Exception)
            {
                // On failure, the partial file is deleted and the out value is set to null, so the
                // caller has nothing to clean up.
                TryDeleteFile(tempPng);
                tempPng = null;
                return false;
            }
        }

        /// <summary>
        /// A layered Photoshop file: Magick gives the merged composite first and the layers after it.
        /// </summary>
        private static bool ContainsMagickComposite(MagickImageCollection collection)
        {
            // A PSD with a single frame returns false, because the check needs more than one
            // frame.
            return collection.Count > 1 && collection[0].Format is MagickFormat.Psd or MagickFormat.Psb;
        }

        /// <summary>
        /// Writes the merged composite of a PSD/PSB file (see ReadPsdComposite) with the WPF
        /// encoder for the output extension.
        /// </summary>
        private static (bool success, string errorLog) ConvertPsdWithWpfFallback(string inputPath, string outputPath, ImageConversionOptions options)
        {
            try
            {
                // The error text is only filled in when the pixel buffer is null.
                var (bgra, width, height, error) = ReadPsdComposite(inputPath);
                if (bgra == null)
                    return (false, error);

                // The pixels are wrapped at 96 DPI, with a stride of width × 4 to match the BGRA
                // rows built by ReadPsdComposite.
                WpfImaging.BitmapSource bitmap = WpfImaging.BitmapSource.Create(width, height, 96, 96, Wpf.PixelFormats.Bgra32, null, bgra, width * 4);
                // GetTargetSize decides the size, and TransformedBitmap scales x and y separately,
                // so CustomDimensions can change the aspect ratio.
                var (targetWidth, targetHeight) = GetTargetSize(width, height, options);
                if (targetWidth != width || targetHeight != height)
                    bitmap = new WpfImaging.TransformedBitmap(bitmap, new Wpf.ScaleTransform((double)targetWidth / width, (double)targetHeight / height));

                string ext = Path.GetExtension(outputPath).ToLowerInvariant();
                // JPEG quality comes from GetQualityValue, with High used when options are null.
                // Extensions without an encoder case get null and fail below.
                WpfImaging.BitmapEncoder? encoder = ext switch
                {
                    ".png" => new WpfImaging.PngBitmapEncoder(),
                    ".jpg" or ".jpeg" or ".jpe" or ".jfif" => new WpfImaging.JpegBitmapEncoder { QualityLevel = (int)GetQualityValue(options?.Quality ?? ImageConversionOptions.QualityLevel.High) },
                    ".bmp" => new WpfImaging.BmpBitmapEncoder(),
                    ".gif" => new WpfImaging.GifBitmapEncoder(),
                    ".tif" or ".tiff" => new WpfImaging.TiffBitmapEncoder(),
                    _ => null
                };
                if (encoder == null)
                    return (false, $"PSD fallback cannot write {ext}.");

                // Only the single merged composite is written, as one frame.
                encoder.Frames.Add(WpfImaging.BitmapFrame.Create(bitmap));
                using (var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(output);
                }

                // As on the FFmpeg route, a missing or empty file counts as failure even when the
                // encoder threw nothing.
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0
                    ? (true, string.Empty)
                    : (false, "PSD fallback wrote no output.");
            }
            catch (Exception ex)
            {
                return (false, $"PSD fallback failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the merged composite that a PSD/PSB file stores after its layers (8-bit RGB or
        /// grayscale, raw or RLE, at most 50 MB of pixels) as opaque BGRA rows; null with the
        /// reason when the file is outside those limits.
        /// </summary>
        private static (byte[]? bgra, int width, int height, string error) ReadPsdComposite(string inputPath)
        {
            // The limit applies to the colour planes read from the file. The BGRA buffer built
            // from them is four times the plane size, so a grey image at the limit needs 200 MB.
            const long MaxRawPayloadBytes = 50L * 1024 * 1024;
            using var fs = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(fs);
            // The PSD header is 26 bytes: signature, version, reserved bytes, channel count,
            // height, width, depth and colour mode, all big-endian.
            byte[] header = reader.ReadBytes(26);
            if (header.Length < 26 || Encoding.ASCII.GetString(header, 0, 4) != "8BPS")
                return (null, 0, 0, "PSD fallback: the file has no PSD signature.");

            // Version 2 marks a PSB file, which changes the size of the layer-info length and of
            // the RLE row counts.
            bool isPsb = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) == 2;
            int channels = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(12));
            int height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(14));
            int width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(18));
            int depth = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(22));
            int colorMode = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(24));
            // Colour mode 3 is RGB with three colour planes; mode 1 is grayscale with one. Extra
            // channels, such as alpha, follow the colour planes and are never read.
            int colorChannels = colorMode == 3 ? 3 : 1;
            if (depth != 8 || (colorMode != 3 && colorMode != 1) || channels < colorChannels)
                return (null, 0, 0, $"PSD fallback reads 8-bit RGB or grayscale composites only (depth {depth}, colour mode {colorMode}).");

            long planeSize = (long)width * height;
            // The product is computed as a long so that large sizes cannot overflow. Negative
            // sizes are also rejected here. For example, 4000x4000 RGB is 48,000,000 bytes and
            // passes, while 5000x5000 RGB is 75,000,000 bytes and fails.
            if (width <= 0 || height <= 0 || planeSize * colorChannels > MaxRawPayloadBytes)
                return (null, 0, 0, "PSD composited raw payload exceeds the 50 MB limit.");

            // Colour mode data, image resources, then layer and mask info (an 8-byte length in PSB).
            fs.Seek(BinaryPrimitives.ReverseEndianness(reader.ReadUInt32()), SeekOrigin.Current);
            // Section lengths are big-endian, but BinaryReader reads little-endian, so each length
            // is byte-reversed before seeking past the section.
            fs.Seek(BinaryPrimitives.ReverseEndianness(reader.ReadUInt32()), SeekOrigin.Current);
            long layerInfoLength = isPsb
                ? (long)BinaryPrimitives.ReverseEndianness(reader.ReadUInt64())
                : BinaryPrimitives.ReverseEndianness(reader.ReadUInt32());
            fs.Seek(layerInfoLength, SeekOrigin.Current);

            // Compression 0 is raw and 1 is PackBits RLE; any other value is rejected below.
            int compression = BinaryPrimitives.ReverseEndianness(reader.ReadUInt16());
            // The size of the skipped table is channels × height entries of 2 bytes (4 in PSB).
            // For RGB plus alpha with 1000 rows in a PSD, that is 8000 bytes. The counts are not
            // needed, because each plane is decoded until it is full.
            if (compression == 1)
            {
                // Every channel's row byte counts come first; rows never share a PackBits run.
                fs.Seek((long)channels * height * (isPsb ? 4 : 2), SeekOrigin.Current);
            }
            else if (compression != 0)
            {
                return (null, 0, 0, $"PSD fallback cannot read composite compression {compression}.");
            }

            // Only the colour planes are allocated; each is width × height bytes.
            var planes = new byte[colorChannels][];
            for (int p = 0; p < colorChannels; p++)
            {
                planes[p] = new byte[planeSize];
                // RLE planes are decoded back to back, and raw planes are read whole. A short raw
                // read reports truncation instead of leaving zeros in the image.
                if (compression == 1)
                    DecodePackBits(reader, planes[p]);
                else if (reader.Read(planes[p], 0, planes[p].Length) != planes[p].Length)
                    return (null, 0, 0, "PSD fallback: the composite data is truncated.");
            }

            // Planes are interleaved into B, G, R, A order. Grey values are copied to all three
            // colour bytes, and alpha is always 255, so the result is opaque.
            var bgra = new byte[planeSize * 4];
            for (long i = 0; i < planeSize; i++)
            {
                byte r = planes[0][i];
                bgra[i * 4] = colorChannels == 3 ? planes[2][i] : r;
                bgra[i * 4 + 1] = colorChannels == 3 ? planes[1][i] : r;
                bgra[i * 4 + 2] = r;
                bgra[i * 4 + 3] = 255;
            }
            return (bgra, width, height, string.Empty);
        }

        /// <summary>
        /// Fills target from PackBits-compressed data.
        /// </summary>
        private static void DecodePackBits(BinaryReader reader, byte[] target)
        {
            // PackBits header n: 0..127 copies the next n + 1 bytes, −1..−127 repeats the next
            // byte 1 − n times (n = −3 gives 4 copies), and −128 is skipped. Counts are cut to the
            // space left in the target.
            int pos = 0;
            while (pos < target.Length)
            {
                // When the data runs out, ReadSByte throws EndOfStreamException, which
                // ConvertPsdWithWpfFallback turns into a failure message.
                sbyte n = reader.ReadSByte();
                if (n >= 0)
                {
                    int count = Math.Min(n + 1, target.Length - pos);
                    if (reader.Read(target, pos, count) != count)
                        throw new EndOfStreamException("PackBits data is truncated.");
                    pos += count;
                }
                else if (n != -128)
                {
                    byte value = reader.ReadByte();
                    int count = Math.Min(1 - n, target.Length - pos);
                    Array.Fill(target, value, pos, count);
                    pos += count;
                }
            }
        }

        /// <summary>
        /// Runs texconv on the prepared PNG and moves the DDS it writes to outputPath.
        /// </summary>
        private static async Task<(bool success, string error)> RunTexconvAsync(
            string texconvPath,
            string sourcePng,
            string outputPath,
            string workDir,
            ImageConversionOptions.DdsCompressionFormatOption format,
            bool generateMipmaps,
            bool resizeToPowerOfTwo,
            CancellationToken cancellationToken)
        {
            // Dxt1, and any value not listed, maps to BC1_UNORM.
            string dxgiFormat = format switch
            {
                ImageConversionOptions.DdsCompressionFormatOption.Dxt5 => "BC3_UNORM",
                ImageConversionOptions.DdsCompressionFormatOption.Bc7 => "BC7_UNORM",
                ImageConversionOptions.DdsCompressionFormatOption.Uncompressed => "R8G8B8A8_UNORM",
                _ => "BC1_UNORM"
            };

            // -m 0 asks for the full mipmap chain and -m 1 for the top level only.
            var args = new StringBuilder($"-nologo -y -f {dxgiFormat} -m {(generateMipmaps ? 0 : 1)}");
            // -pow2 lets texconv resize to power-of-two sizes; ValidateDdsOutput checks the result
            // when the same flag is passed there.
            if (resizeToPowerOfTwo)
                args.Append(" -pow2");
            // -dx10 makes texconv write the extended DX10 header, which ValidateDdsOutput requires
            // for Bc7.
            if (format == ImageConversionOptions.DdsCompressionFormatOption.Bc7)
                args.Append(" -dx10");
            // -o names an output directory, not a file. texconv writes the result there under the
            // source's base name with a .dds extension, and the next line rebuilds that name.
            args.Append($" -o \"{workDir}\" \"{sourcePng}\"");

            var (exitCode, output) = await RunToolAsync(texconvPath, args.ToString(), workDir, "texconv DDS export", cancellationToken);
            string produced = Path.Combine(workDir, Path.GetFileNameWithoutExtension(sourcePng) + ".dds");
            // Both a non-zero exit code and a missing file count as failure, and the tool output
            // goes into the message.
            if (exitCode != 0 || !File.Exists(produced))
                return (false, $"texconv failed (exit code {exitCode}): {output?.Trim()}");

            // The move overwrites any existing file at outputPath.
            File.Move(produced, outputPath, true);
            return (true, string.Empty);
        }

        /// <summary>
        /// Checks the written DDS against the requested format, mipmaps and power-of-two size.
        /// </summary>
        private static (bool success, string error) ValidateDdsOutput(
            string ddsPath,
            ImageConversionOptions.DdsCompressionFormatOption format,
            bool generateMipmaps,
            bool resizeToPowerOfTwo)
        {
            // Checks only run when the header can be read at all; a file that is unreadable or has
            // no magic fails straight away.
            var header = ReadDdsHeader(ddsPath);
            if (header == null)
                return (false, "texconv did not write a readable DDS file.");

            if (resizeToPowerOfTwo && (!IsPowerOfTwo(header.Width) || !IsPowerOfTwo(header.Height)))
                return (false, $"DDS output is {header.Width}x{header.Height}, which is not a power of two.");

            // A mipmap chain needs the mip-count flag, a count above 1, and both the complex and
            // mipmap caps bits. A 1x1 image is exempt because its chain has a single level.
            const uint mipCaps = DdsCapsComplex | DdsCapsMipMap;
            if (generateMipmaps && Math.Max(header.Width, header.Height) > 1
                && ((header.Flags & DdsdMipMapCount) == 0 || header.MipMapCount <= 1 || (header.Caps & mipCaps) != mipCaps))
                return (false, "DDS output has no mipmap chain.");

            // Dxt1 and Dxt5 accept either a legacy FourCC or a DXGI code from the DX10 header,
            // while Bc7 only counts in the DX10 form. Uncompressed output without a FourCC must be
            // 32 bits per pixel; with a FourCC, it must carry one of the listed DXGI codes.
            bool formatOk = format switch
            {
                ImageConversionOptions.DdsCompressionFormatOption.Dxt1 => header.FourCc == "DXT1" || header.DxgiFormat is 71 or 72,
                ImageConversionOptions.DdsCompressionFormatOption.Dxt5 => header.FourCc == "DXT5" || header.DxgiFormat is 77 or 78,
                ImageConversionOptions.DdsCompressionFormatOption.Bc7 => header.HasDx10Header && header.DxgiFormat is DxgiFormatBc7Unorm or DxgiFormatBc7Unorm + 1,
                ImageConversionOptions.DdsCompressionFormatOption.Uncompressed => (header.PixelFormatFlags & DdpfFourCc) == 0
                    ? header.RgbBitCount == 32
                    : header.DxgiFormat is 28 or 29,
                _ => true
            };

            return formatOk
                ? (true, string.Empty)
                : (false, $"DDS output is not in the requested {format} format ({header.FourCc ?? "uncompressed"}).");
        }

        /// <summary>
        /// The size stored in a DDS header, or null when the file is not a readable DDS.
        /// </summary>
        internal static (int Width, int Height)? GetDdsDimensions(string path)
        {
            var header = ReadDdsHeader(path);
            // Sizes that are zero, or negative after the uint-to-int cast, give null, the same
            // result as an unreadable file.
            return header is { Width: > 0, Height: > 0 } ? (header.Width, header.Height) : null;
        }

        private static DdsHeaderInfo? ReadDdsHeader(string path)
        {
            try
            {
                // 148 bytes cover the 4-byte magic, the 124-byte header and the 20-byte DX10
                // extension. Anything shorter than 128 bytes has no complete basic header.
                var buffer = new byte[148];
                int read;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    read = fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
                }

                if (read < 128 || Encoding.ASCII.GetString(buffer, 0, 4) != "DDS ")
                    return null;

                // Offsets count from the start of the file, including the 4-byte magic, and DDS
                // fields are little-endian.
                uint U32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));
                uint pixelFormatFlags = U32(80);
                string? fourCc = (pixelFormatFlags & DdpfFourCc) != 0 ? Encoding.ASCII.GetString(buffer, 84, 4) : null;
                // The DX10 fields are used only when the FourCC says DX10 and all 148 bytes were
                // read; otherwise DxgiFormat stays null.
                bool hasDx10 = fourCc == "DX10" && read >= 148;
                return new DdsHeaderInfo
                {
                    Flags = U32(8),
                    Height = (int)U32(12),
                    Width = (int)U32(16),
                    MipMapCount = (int)U32(28),
                    PixelFormatFlags = pixelFormatFlags,
                    FourCc = fourCc,
                    RgbBitCount = U32(88),
                    Caps = U32(108),
                    Caps2 = U32(112),
                    HasDx10Header = hasDx10,
                    DxgiFormat = hasDx10 ? U32(128) : null
                };
            }
            catch (Exception)
            {
                // Any I/O or parsing exception reads as "not a DDS file."
                return null;
            }
        }

        /// <summary>
        /// value &amp; (value − 1) clears the lowest set bit, so only powers of two give 0: 64
        /// &amp; 63 = 0, but 96 &amp; 95 = 64. Zero and negative values are rejected first.
        /// </summary>
        private static bool IsPowerOfTwo(int value) => value > 0 && (value & (value - 1)) == 0;

        private static void TryDeleteFile(string? path)
        {
            // Blank paths are ignored, and deletion errors (for example, a file that is still
            // open) are swallowed, so cleanup never throws.
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
