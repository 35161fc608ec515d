/*
 * Encodes images to AVIF and HEIC through libheif or ImageMagick, decodes HEIC into a temporary
 * PNG, and builds per-format command-line argument and filter strings for an external encoder.
 * Each async entry point runs its work inside Task.Run and turns any exception into a (success,
 * error) tuple instead of throwing. The encoding paths load the source with ImageSharp as 8-bit
 * RGBA, copy the pixels row by row into a libheif interleaved plane, tag colour metadata and then
 * confirm that a non-empty output file exists. The quality helpers map the shared
 * ImageConversionOptions levels, or a 0–100 compression percentage, onto each format's own numeric
 * scale. Extension checks sort formats by GPU support, alpha, animation and camera raw.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ImageMagick;
using LibHeifSharp;
using Selmelia.Views;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Modules
{
    /// <summary>
    /// ImageProcessor - Image Conversion Module
    /// </summary>
    public static partial class ImageProcessor
    {
        /// <summary>
        /// Converts to avif via lib heif async.
        /// </summary>
        /// <param name="inputPath">The input path.</param>
        /// <param name="outputPath">The output path.</param>
        /// <param name="options">The options.</param>
        /// <returns>A task containing the result.</returns>
        private static async Task<(bool success, string error)> ConvertToAvifViaLibHeifAsync(
            string inputPath, string outputPath, ImageConversionOptions options)
        {
            // Runs the blocking load and encode on the thread pool, so the caller's thread is not
            // held; the awaited value is the tuple built inside.
            return await Task.Run(() =>
            {
                try
                {
                    // The source is decoded as 8-bit RGBA whatever its format, which is the layout
                    // EncodeAvifWithLibHeif's interleaved copy expects. No resize or colour
                    // options are applied on this path.
                    using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(inputPath);

                    // Quality comes from GetHeicQuality, so Medium gives 65; with Lossless the
                    // encoder is switched to lossless mode and this number is not used.
                    int heicQuality = GetHeicQuality(options);
                    // With null options the comparison is false, so the encode is lossy at the
                    // default quality of 75.
                    bool lossless = options?.Quality == ImageConversionOptions.QualityLevel.Lossless;

                    EncodeAvifWithLibHeif(image, outputPath, heicQuality, lossless);

                    // A run that throws no exception still counts as failed unless a non-empty
                    // file exists at the output path.
                    if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                        return (true, string.Empty);

                    return (false, "AVIF encoding completed but output file is empty or missing.");
                }
                catch (Exception ex)
                {
                    // Any load, encoder or write error is returned in the tuple rather than thrown
                    // to the caller.
                    return (false, $"AVIF encoding failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Converts to avif via magick async.
        /// </summary>
        /// <param name="inputPath">The input path.</param>
        /// <param name="outputPath">The output path.</param>
        /// <param name="options">The options.</param>
        /// <returns>A task containing the result.</returns>
        private static async Task<(bool success, string error)> ConvertToAvifViaMagickAsync(
            string inputPath, string outputPath, ImageConversionOptions options)
        {
            return await Task.Run(() =>
            {
                // Declared outside the try so the finally block can delete the intermediate PNG
                // however the method exits; null means no file has been written yet.
                string tempPng = null;
                try
                {
                    using (var image = SixLabors.ImageSharp.Image.Load<Rgba32>(inputPath))
                    {
                        // This route only handles images that contain at least one pixel with
                        // alpha below 255; a fully opaque image returns the separate error text
                        // "no-alpha" before any temp file exists.
                        if (!ImageHasTransparentPixels(image))
                            return (false, "no-alpha");

                        // Resize runs before colour processing, so filters and sharpening act on
                        // the final pixel count.
                        if (options != null)
                        {
                            ApplyImageSharpResize(image, options);
                            ApplyImageSharpColorMode(image, options);
                        }

                        // A GUID-based name in the temp folder keeps concurrent conversions from
                        // writing to the same intermediate file.
                        tempPng = Path.Combine(Path.GetTempPath(), $"selmelia_avif_{Guid.NewGuid():N}.png");
                        // The PNG is written and the ImageSharp image is disposed before
                        // ImageMagick opens the file, so the file is complete when it is read.
                        image.Save(tempPng);
                    }

                    int quality = GetHeicQuality(options);
                    // Same lossless rule as the libheif path: only an explicit Lossless level
                    // turns it on.
                    bool lossless = options?.Quality == ImageConversionOptions.QualityLevel.Lossless;

                    using (var img = new ImageMagick.MagickImage(tempPng))
                    {
                        img.Format = ImageMagick.MagickFormat.Avif;
                        // Lossless forces 100; otherwise the value is clamped to 1..100 (85 stays
                        // 85), which also keeps it non-negative before the cast to uint.
                        img.Quality = (uint)(lossless ? 100 : Math.Clamp(quality, 1, 100));

                        // Makes sure the written AVIF carries an alpha channel even when
                        // ImageMagick did not mark one on the PNG it read.
                        if (!img.HasAlpha)
                            img.Alpha(ImageMagick.AlphaAction.Set);

                        img.Write(outputPath);
                    }

                    // As in the libheif path, success also requires a non-empty file at the output
                    // path.
                    if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                        return (true, string.Empty);

                    return (false, "AVIF encoding completed but output file is empty or missing.");
                }
                catch (Exception ex)
                {
                    return (false, $"Magick AVIF encoding failed: {ex.Message}");
                }
                finally
                {
                    // Deletion errors are swallowed so that cleanup cannot replace the result the
                    // method has already produced.
                    try { if (tempPng != null && File.Exists(tempPng)) File.Delete(tempPng); }
                    catch { }
                }
            });
        }

        // ─── libheif AV1 (AVIF) encoder ────────────────────────

        /// <summary>
        /// Encodes the avif with lib heif.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="outputPath">The output path.</param>
        /// <param name="quality">The quality level.</param>
        /// <param name="lossless">The lossless.</param>
        private static void EncodeAvifWithLibHeif(
            Image<Rgba32> image, string outputPath, int quality, bool lossless)
        {
            // The context holds the encoded image until WriteToFile; disposing it at the end of
            // the method releases the native libheif resources.
            using var context = new HeifContext();

            // Get AV1 encoders (svt-av1 or aom)
            var descriptors = context.GetEncoderDescriptors(HeifCompressionFormat.Av1);
            // Without any AV1 encoder in libheif no encoding is possible; the exception reaches
            // the caller as a failure tuple.
            if (descriptors.Count == 0)
                throw new InvalidOperationException("No AV1 encoder available in libheif.");

            // The first descriptor libheif lists is taken; no choice between several AV1 encoders
            // is made here.
            using var encoder = context.GetEncoder(descriptors[0]);
            if (lossless)
                encoder.SetLossless(true);
            else
                encoder.SetLossyQuality(quality);

            // RGB colourspace with interleaved RGBA chroma means the single plane holds 4 bytes
            // per pixel, which matches includeAlpha: true in the copy below.
            using var heifImage = new HeifImage(
                image.Width, image.Height,
                HeifColorspace.Rgb,
                HeifChroma.InterleavedRgba32);

            // The interleaved plane, at 8 bits per channel, must be added before
            // CopyImageSharpToHeif can get its pointer.
            heifImage.AddPlane(HeifChannel.Interleaved, image.Width, image.Height, 8);
            CopyImageSharpToHeif(image, heifImage, includeAlpha: true);

            // Tags BT.709 primaries, sRGB transfer and full range; lossless uses identity matrix
            // coefficients, so RGB is stored without YCbCr conversion, while lossy uses the BT.601
            // matrix.
            heifImage.NclxColorProfile = new HeifNclxColorProfile(
                ColorPrimaries.Bt709,
                TransferCharacteristics.Srgb,
                lossless ? MatrixCoefficients.Identity : MatrixCoefficients.Bt601Or470BG,
                true);

            // An ICC profile from the source is copied when one is present; if that fails,
            // encoding goes on with only the NCLX tags.
            if (image.Metadata?.IccProfile != null)
            {
                try
                {
                    heifImage.IccColorProfile = new HeifIccColorProfile(image.Metadata.IccProfile.ToByteArray());
                }
                catch (Exception)
                {
                    // ICC profile embedding failed - continuing without it
                }
            }

            // Alpha is always saved for AVIF here, because the plane always carries it.
            var encodingOptions = new HeifEncodingOptions { SaveAlphaChannel = true };
            context.EncodeImage(heifImage, encoder, encodingOptions);
            // Runs only after EncodeImage has added the image to the context; the context then
            // writes the whole container.
            context.WriteToFile(outputPath);
        }

        // ─── libheif HEVC (HEIC) decoder ────────────────────────

        /// <summary>
        /// Determines whether lib heif decoder available
        /// .
        /// </summary>
        /// <returns>True if the operation succeeds; otherwise, false.</returns>
        private static bool IsLibHeifDecoderAvailable()
        {
            try
            {
                // Asks libheif whether an HEVC decoder is present; any exception from this check
                // is treated as no decoder.
                return LibHeifInfo.HaveDecoder(HeifCompressionFormat.Hevc);
            }
            catch (Exception)
            {
                // LibHeif decoder availability check failed - decoder not available
                return false;
            }
        }

        /// <summary>
        /// Decodes the heic via lib heif async.
        /// </summary>
        /// <param name="inputPath">The input path.</param>
        /// <returns>A task containing the result.</returns>
        private static async Task<(bool success, string error, string decodedPath)> DecodeHeicViaLibHeifAsync(string inputPath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Opening the context parses the container; only the primary image is decoded,
                    // and any other images in the file are ignored.
                    using var context = new HeifContext(inputPath);
                    var primaryHandle = context.GetPrimaryImageHandle();
                    int width = primaryHandle.Width;
                    int height = primaryHandle.Height;
                    // Alpha presence picks the chroma: RGBA32 gives 4 bytes per pixel and RGB24
                    // gives 3, and the fallback copy below must use the same pixel width.
                    bool hasAlpha = primaryHandle.HasAlphaChannel;

                    using var heifImage = primaryHandle.Decode(
                        HeifColorspace.Rgb,
                        hasAlpha ? HeifChroma.InterleavedRgba32 : HeifChroma.InterleavedRgb24);

                    // Prefer BitmapSource pipeline: matches the basic example path and handles
                    // odd HEIC color profiles more reliably than direct ImageSharp pixel copy.
                    string tempPng = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                        $"selmelia_heic_{Guid.NewGuid():N}.png");

                    // Set only after the PNG is fully written, so a failure at any step of the
                    // BitmapSource route sends control to the ImageSharp fallback.
                    bool bitmapSourceOk = false;
                    try
                    {
                        var bitmap = heifImage.ToBitmapSource();

                        // Use the BitmapSource natively (do NOT force a different PixelFormat),
                        // similar to how the "basic" HEIC file opener handles output.
                        // (Forcing a format can remove alpha / corrupt colors.)
                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));

                        if (System.IO.File.Exists(tempPng))
                            System.IO.File.Delete(tempPng);
                        using (var fs = new FileStream(tempPng, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            encoder.Save(fs);
                        }
                        bitmapSourceOk = true;
                    }
                    catch
                    {
                        // Any WPF conversion or PNG encoding error is swallowed here; the fallback
                        // then writes to the same temp path.
                        bitmapSourceOk = false;
                    }

                    if (!bitmapSourceOk)
                    {
                        // ImageSharp fallback (reliable, but occasionally produces wrong colors
                        // for the same HEIC file). Try to replicate the "basic" path more closely.
                        if (hasAlpha)
                        {
                            using var image = new Image<Rgba32>(width, height);
                            // Copies the interleaved plane row by row using its stride, then
                            // overwrites the temp PNG with the result.
                            CopyHeifToImageSharpRgba(image, heifImage.GetPlane(HeifChannel.Interleaved), width, height);
                            image.SaveAsPng(tempPng);
                        }
                        else
                        {
                            using var image = new Image<Rgb24>(width, height);
                            CopyHeifToImageSharpRgb(image, heifImage.GetPlane(HeifChannel.Interleaved), width, height);
                            image.SaveAsPng(tempPng);
                        }
                    }

                    // On success the decoded PNG path is returned and nothing here deletes it, so
                    // the caller is responsible for the temporary file.
                    return (true, string.Empty, tempPng);
                }
                catch (Exception ex)
                {
                    // Failure returns a null path, so callers must check success before they use
                    // decodedPath.
                    return (false, $"LibHeif decode failed: {ex.Message}", (string?)null);
                }
            });
        }

        /// <summary>
        /// Copies an interleaved RGBA libheif plane into an ImageSharp image.
        /// </summary>
        /// <param name="image">The target image.</param>
        /// <param name="planeData">The source plane.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        private static unsafe void CopyHeifToImageSharpRgba(Image<Rgba32> image, HeifPlaneData planeData, int width, int height)
        {
            // ProcessPixelRows gives row spans of the target image, while the source is read
            // through a raw pointer into libheif's plane.
            image.ProcessPixelRows(accessor =>
            {
                byte* srcScan0 = (byte*)planeData.Scan0.ToPointer();
                int srcStride = planeData.Stride;
                for (int y = 0; y < height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    // The row start comes from the plane stride, not width × 4, because rows may
                    // be padded; with width 10 and stride 48, row 2 starts at byte 96.
                    byte* srcRow = srcScan0 + y * srcStride;
                    for (int x = 0; x < width; x++)
                    {
                        // Each pixel takes 4 consecutive bytes in R, G, B, A order, which maps
                        // directly onto Rgba32.
                        int srcIdx = x * 4;
                        row[x] = new Rgba32(srcRow[srcIdx], srcRow[srcIdx + 1], srcRow[srcIdx + 2], srcRow[srcIdx + 3]);
                    }
                }
            });
        }

        /// <summary>
        /// Copies an interleaved RGB libheif plane into an ImageSharp image.
        /// </summary>
        /// <param name="image">The target image.</param>
        /// <param name="planeData">The source plane.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        private static unsafe void CopyHeifToImageSharpRgb(Image<Rgb24> image, HeifPlaneData planeData, int width, int height)
        {
            image.ProcessPixelRows(accessor =>
            {
                byte* srcScan0 = (byte*)planeData.Scan0.ToPointer();
                int srcStride = planeData.Stride;
                for (int y = 0; y < height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    // Rows are located through the stride here as well, so padding after the last
                    // pixel of each row is skipped.
                    byte* srcRow = srcScan0 + y * srcStride;
                    for (int x = 0; x < width; x++)
                    {
                        // Three bytes per pixel in R, G, B order; pixel 5 starts at byte 15 of its
                        // row.
                        int srcIdx = x * 3;
                        row[x] = new Rgb24(srcRow[srcIdx], srcRow[srcIdx + 1], srcRow[srcIdx + 2]);
                    }
                }
            });
        }

        /// <summary>
        /// Converts to heic via lib heif async.
        /// </summary>
        /// <param name="inputPath">The input path.</param>
        /// <param name="outputPath">The output path.</param>
        /// <param name="options">The options.</param>
        /// <returns>A task containing the result.</returns>
        private static async Task<(bool success, string error)> ConvertToHeicViaLibHeifAsync(
            string inputPath, string outputPath, ImageConversionOptions options)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // The source is always loaded as RGBA; alpha is dropped later if preserveAlpha
                    // is false.
                    using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(inputPath);

                    int heicQuality = GetHeicQuality(options);
                    bool lossless = options?.Quality == ImageConversionOptions.QualityLevel.Lossless;

                    // Alpha is kept only when EnableTransparency is explicitly true, so null
                    // options give an opaque HEIC.
                    EncodeHeicWithLibHeif(image, outputPath, heicQuality, lossless, options?.EnableTransparency == true);

                    if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                        return (true, string.Empty);

                    return (false, "HEVC encoding completed but output file is empty or missing.");
                }
                catch (Exception ex)
                {
                    return (false, $"HEVC encoding failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Encodes the heic with lib heif.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="outputPath">The output path.</param>
        /// <param name="quality">The quality level.</param>
        /// <param name="lossless">The lossless.</param>
        /// <param name="preserveAlpha">The preserve alpha.</param>
        private static void EncodeHeicWithLibHeif(
            Image<Rgba32> image, string outputPath, int quality, bool lossless, bool preserveAlpha)
        {
            using var context = new HeifContext();

            // Get HEVC encoders (libx265 is typically the default)
            var descriptors = context.GetEncoderDescriptors(HeifCompressionFormat.Hevc);
            // Without an HEVC encoder the exception becomes the caller's failure tuple.
            if (descriptors.Count == 0)
                throw new InvalidOperationException("No HEVC encoder available in libheif. Ensure libx265 is installed.");

            // Prefer Chroma.InterleavedRgba32 when alpha is needed;
            // fall back to Chroma.InterleavedRgb24 for speed/size when no alpha.
            var chroma = preserveAlpha ? HeifChroma.InterleavedRgba32 : HeifChroma.InterleavedRgb24;

            // The first listed HEVC encoder is used.
            using var encoder = context.GetEncoder(descriptors[0]);

            if (lossless)
            {
                encoder.SetLossless(true);
            }
            else
            {
                encoder.SetLossyQuality(quality);
            }

            using var heifImage = new HeifImage(
                image.Width, image.Height,
                HeifColorspace.Rgb,
                chroma);

            // The bytes per pixel follow the chroma chosen above, so the same preserveAlpha value
            // must go to the copy; a mismatch would shift every pixel after the first.
            heifImage.AddPlane(HeifChannel.Interleaved, image.Width, image.Height, 8);
            CopyImageSharpToHeif(image, heifImage, preserveAlpha);

            // Set color profile to BT.709 (required for HEIC compatibility)
            if (lossless)
            {
                // Lossless uses identity matrix coefficients, so RGB values are stored without
                // YCbCr conversion; full range is flagged.
                heifImage.NclxColorProfile = new HeifNclxColorProfile(
                    ColorPrimaries.Bt709,
                    TransferCharacteristics.Srgb,
                    MatrixCoefficients.Identity,
                    true);
            }
            else
            {
                // Lossy encoding is tagged with the BT.601 matrix and the same primaries, transfer
                // and full range.
                heifImage.NclxColorProfile = new HeifNclxColorProfile(
                    ColorPrimaries.Bt709,
                    TransferCharacteristics.Srgb,
                    MatrixCoefficients.Bt601Or470BG,
                    true);
            }

            // ICC embedding is optional: a failure leaves only the NCLX tags and the encode
            // continues.
            if (image.Metadata?.IccProfile != null)
            {
                try
                {
                    heifImage.IccColorProfile = new HeifIccColorProfile(image.Metadata.IccProfile.ToByteArray());
                }
                catch (Exception)
                {
                    // ICC profile embedding failed - continuing without it
                }
            }

            // SaveAlphaChannel follows preserveAlpha, matching the chroma the image was created
            // with.
            var encodingOptions = new HeifEncodingOptions { SaveAlphaChannel = preserveAlpha };
            context.EncodeImage(heifImage, encoder, encodingOptions);
            context.WriteToFile(outputPath);
        }

        /// <summary>
        /// Copies an ImageSharp image into the interleaved plane of a libheif image.
        /// </summary>
        /// <param name="image">The source image.</param>
        /// <param name="heifImage">The target libheif image.</param>
        /// <param name="includeAlpha">Whether the alpha channel is copied.</param>
        private static unsafe void CopyImageSharpToHeif(Image<Rgba32> image, HeifImage heifImage, bool includeAlpha)
        {
            // The pointer is taken once, outside the row loop; the plane belongs to heifImage and
            // stays valid while that object is alive.
            var planeData = heifImage.GetPlane(HeifChannel.Interleaved);
            byte* dstScan0 = (byte*)planeData.Scan0.ToPointer();
            int dstStride = planeData.Stride;

            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < image.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    // Destination rows are located through the plane stride, because libheif may
                    // pad each row beyond the pixel data.
                    byte* dstRow = dstScan0 + y * dstStride;
                    for (int x = 0; x < image.Width; x++)
                    {
                        // Pixel width is 4 bytes with alpha and 3 without, so x = 10 writes at
                        // byte 40 or byte 30; it must match the chroma used to create heifImage.
                        int dstIdx = x * (includeAlpha ? 4 : 3);
                        var pixel = row[x];
                        dstRow[dstIdx] = pixel.R;
                        dstRow[dstIdx + 1] = pixel.G;
                        dstRow[dstIdx + 2] = pixel.B;
                        // Without alpha the A value is simply dropped; colour channels are copied
                        // as stored, with no blending against a background.
                        if (includeAlpha)
                            dstRow[dstIdx + 3] = pixel.A;
                    }
                }
            });
        }

        /// <summary>
        /// Determines whether image has transparent pixels
        /// .
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>True if the operation succeeds; otherwise, false.</returns>
        private static bool ImageHasTransparentPixels(Image<Rgba32> image)
        {
            // Captured by the lambda so the result can leave ProcessPixelRows.
            bool hasTransparency = false;
            image.ProcessPixelRows(accessor =>
            {
                // The outer condition ends the scan after the inner break, so the search stops at
                // the first pixel with alpha below 255; an all-opaque image reads every pixel and
                // returns false.
                for (int y = 0; y < accessor.Height && !hasTransparency; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < accessor.Width; x++)
                    {
                        if (row[x].A < 255)
                        {
                            hasTransparency = true;
                            break;
                        }
                    }
                }
            });
            return hasTransparency;
        }

        /// <summary>
        /// Gets the encoder quality (1-100) for HEIC and AVIF output.
        /// </summary>
        /// <param name="options">The options.</param>
        private static int GetHeicQuality(ImageConversionOptions? options)
        {
            // Without options the default quality of 75 is used.
            if (options == null)
                return 75;

            // Custom compression is clamped to 1..100, so 150 becomes 100 and 0 becomes 1.
            if (options.UseCustomCompression)
                return System.Math.Max(1, System.Math.Min(100, options.CompressionLevel));

            // Preset levels give Low 40, Medium 65, High 85 and Lossless 100; any other value
            // gives 75.
            return options.Quality switch
            {
                ImageConversionOptions.QualityLevel.Low => 40,
                ImageConversionOptions.QualityLevel.Medium => 65,
                ImageConversionOptions.QualityLevel.High => 85,
                ImageConversionOptions.QualityLevel.Lossless => 100,
                _ => 75
            };
        }

        // ─── ImageSharp In-Loop Resize ────────────────────────

        /// <summary>
        /// Applies the image sharp resize.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="options">The options.</param>
        private static void ApplyImageSharpResize(Image<Rgba32> image, ImageConversionOptions options)
        {
            // Custom dimensions apply only when both are positive, and the image is resized to
            // exactly that size; a zero in either one matches no branch, so the image is left
            // unchanged.
            if (options.Resize == ImageConversionOptions.ResizeMode.CustomDimensions
                && options.CustomWidth > 0 && options.CustomHeight > 0)
            {
                image.Mutate(ctx => ctx.Resize(options.CustomWidth, options.CustomHeight));
            }
            else if (options.Resize == ImageConversionOptions.ResizeMode.FitToMax
                     && options.MaxDimension > 0)
            {
                int maxDim = options.MaxDimension;
                // Only downscales, so an image already within the limit is untouched; Max mode
                // fits the image inside a square box and keeps the aspect ratio, so 4000x3000 with
                // MaxDimension 1000 becomes 1000x750.
                if (image.Width > maxDim || image.Height > maxDim)
                {
                    image.Mutate(ctx => ctx.Resize(new ResizeOptions
                    {
                        Size = new Size(maxDim, maxDim),
                        Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max
                    }));
                }
            }
            else if (options.Resize == ImageConversionOptions.ResizeMode.ByPercentage)
            {
                // A zero or negative percentage means 100, and the result is clamped to 10..200;
                // 1920x1080 at 50 becomes 960x540, and 5 is raised to 10, giving 192x108.
                int percentage = Math.Max(10, Math.Min(200, options.ResizePercentage <= 0 ? 100 : options.ResizePercentage));
                // Math.Max keeps each side at least one pixel after rounding.
                int newWidth = Math.Max(1, (int)Math.Round(image.Width * (percentage / 100.0)));
                int newHeight = Math.Max(1, (int)Math.Round(image.Height * (percentage / 100.0)));
                image.Mutate(ctx => ctx.Resize(newWidth, newHeight));
            }
        }

        // ─── ImageSharp In-Loop Color Adjust ─────────────────

        /// <summary>
        /// Applies the image sharp color mode.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="options">The options.</param>
        private static void ApplyImageSharpColorMode(Image<Rgba32> image, ImageConversionOptions options)
        {
            // Only the three listed modes change pixels; any other ColorMode leaves the colours as
            // they are.
            switch (options.ColorMode)
            {
                case ImageConversionOptions.ColorHandling.Grayscale:
                    image.Mutate(ctx => ctx.Grayscale());
                    break;
                case ImageConversionOptions.ColorHandling.Sepia:
                    image.Mutate(ctx => ctx.Sepia());
                    break;
                case ImageConversionOptions.ColorHandling.AutoEnhance:
                    // AutoEnhance applies contrast 1.1, then brightness 1.05, then saturation 1.2,
                    // in that order.
                    image.Mutate(ctx => ctx
                        .Contrast(1.1F)
                        .Brightness(1.05F)
                        .Saturate(1.2F));
                    break;
            }

            // Sharpening does not depend on ColorMode and runs after it, with a Gaussian sigma of
            // 1.5.
            if (options.ApplySharpen)
            {
                image.Mutate(ctx => ctx.GaussianSharpen(1.5F));
            }
        }

        // ─────────────────────────────────────────────────────────
        // GPU compatibility tables
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Determines whether format gpu incompatible.
        /// </summary>
        /// <param name="extension">The file extension.</param>
        /// <returns>True if the operation succeeds; otherwise, false.</returns>
        private static bool IsFormatGpuIncompatible(string extension)
        {
            string[] incompatibleFormats = new[]
            {
                ".webp", ".svg", ".pdf", ".eps", ".psd", ".xcf", ".jp2", ".j2k",
                ".jxr", ".flif", ".heic", ".heif",
                ".avif", ".apng", ".dds", ".djvu", ".djv"
            };

            // Matching is exact and case-sensitive, so the extension must be lower-case with a
            // leading dot: ".heic" matches but ".HEIC" does not.
            return incompatibleFormats.Contains(extension);
        }

        /// <summary>
        /// Determines whether the format supports an alpha channel.
        /// </summary>
        /// <param name="extension">The file extension.</param>
        private static bool FormatSupportsAlpha(string extension)
        {
            string[] alphaSupportedFormats = new[]
            {
                ".png", ".webp", ".tiff", ".tif", ".ico", ".cur", ".gif",
                ".svg", ".psd", ".xcf", ".xpm", ".exr", ".flif", ".avif",
                ".apng", ".heic", ".heif", ".jxl", ".dds"
            };

            // Same exact, case-sensitive match as the GPU table; an extension outside the list is
            // reported as having no alpha support.
            return alphaSupportedFormats.Contains(extension);
        }

        /// <summary>
        /// Determines whether animated format
        /// .
        /// </summary>
        /// <param name="extension">The file extension.</param>
        /// <returns>True if the operation succeeds; otherwise, false.</returns>
        private static bool IsAnimatedFormat(string extension)
        {
            // Four extensions count as animated, including the .webm container.
            string[] animatedFormats = new[]
            {
                ".gif", ".webp", ".webm", ".apng"
            };

            return animatedFormats.Contains(extension);
        }

        /// <summary>
        /// Determines whether camera raw format
        /// .
        /// </summary>
        /// <param name="extension">The file extension.</param>
        /// <returns>True if the operation succeeds; otherwise, false.</returns>
        private static bool IsCameraRawFormat(string extension)
        {
            // Six raw extensions, compared exactly and case-sensitively.
            return extension == ".arw" || extension == ".cr2" || extension == ".nef" ||
                   extension == ".orf" || extension == ".dng" || extension == ".raw";
        }

        /// <summary>
        /// Attempts to extract eps preview
        /// .
        /// </summary>
        /// <param name="epsPath">The eps path.</param>
        /// <returns>The result string.</returns>
        private static string? TryExtractEpsPreview(string epsPath)
        {
            try
            {
                // This stream stays open while ReadFileSegment opens the same file again;
                // FileShare.Read on both handles allows that.
                using var fs = new FileStream(epsPath, FileMode.Open, FileAccess.Read, FileShare.Read);

                // DOS EPS Binary Header:
                //   0.. 3  C5 D0 D3 C6  ("EPSF" signature)
                //   4.. 7  PostScript code start offset
                //   8..11  PostScript code byte length
                //  12..15  WMF preview start offset
                //  16..19  WMF preview byte length
                //  20..23  TIFF preview start offset
                //  24..27  TIFF preview byte length
                //  28..29  Checksum
                var header = new byte[30];
                // A file shorter than the 30-byte header cannot be a DOS EPS binary, so null is
                // returned.
                if (fs.Read(header, 0, 30) < 30)
                    return null;

                // Check signature
                if (header[0] != 0xC5 || header[1] != 0xD0 || header[2] != 0xD3 || header[3] != 0xC6)
                    return null;

                // Header fields are little-endian 32-bit values at the offsets listed above; the
                // PostScript offset and length are never read.
                uint wmfOffset = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
                uint wmfLength = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
                uint tiffOffset = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20));
                uint tiffLength = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(24));

                // The file length limits both preview slots; the sums in the checks are done in
                // long, so two large uint fields cannot wrap around and pass.
                long fileLength = new FileInfo(epsPath).Length;

                // Prefer the embedded TIFF preview.
                if (tiffOffset > 0 && tiffLength > 0
                    && (long)tiffOffset + tiffLength <= fileLength)
                {
                    // Read potential TIFF magic.
                    var sigBytes = ReadFileSegment(epsPath, tiffOffset, tiffLength);
                    // The whole TIFF segment is read and accepted only if it begins with the TIFF
                    // byte-order marks II or MM; otherwise the WMF slot is tried.
                    if (sigBytes is { Length: >= 4 }
                        && ((sigBytes[0] == 0x49 && sigBytes[1] == 0x49) /*II*/
                         || (sigBytes[0] == 0x4D && sigBytes[1] == 0x4D) /*MM*/))
                    {
                        // The segment goes to a uniquely named .tiff temp file whose path is
                        // returned to the caller.
                        string temp = Path.Combine(Path.GetTempPath(),
                            $"selmelia_eps_{Guid.NewGuid():N}.tiff");
                        File.WriteAllBytes(temp, sigBytes);
                        return temp;
                    }
                }

                // Fallback: WMF preview at the metafile slot.
                if (wmfOffset > 0 && wmfLength > 0
                    && (long)wmfOffset + wmfLength <= fileLength)
                {
                    // The WMF slot is checked only for being non-empty; its content is not
                    // inspected.
                    var wmfBytes = ReadFileSegment(epsPath, wmfOffset, wmfLength);
                    if (wmfBytes is { Length: > 0 })
                    {
                        string temp = Path.Combine(Path.GetTempPath(),
                            $"selmelia_eps_{Guid.NewGuid():N}.wmf");
                        File.WriteAllBytes(temp, wmfBytes);
                        return temp;
                    }
                }
            }
            catch (Exception)
            {
                // EPS preview extraction failed
            }

            // Null covers a missing signature, no usable preview slot and any I/O error swallowed
            // above.
            return null;
        }

        /// <summary>
        /// Reads the file segment.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns>The result byte[].</returns>
        private static byte[]? ReadFileSegment(string path, long offset, long length)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A fresh stream is positioned at the requested offset; the caller has already checked
            // that the segment fits inside the file.
            fs.Seek(offset, SeekOrigin.Begin);
            var data = new byte[length];
            int total = 0;
            while (total < length)
            {
                // Read may return fewer bytes than asked for, so the loop keeps going until the
                // buffer is full or the end of the file is reached.
                int read = fs.Read(data, total, (int)(length - total));
                if (read <= 0)
                    break;
                total += read;
            }
            // A short read returns null rather than a partly filled buffer.
            return total == length ? data : null;
        }

        /// <summary>
        /// Gets the input format options.
        /// </summary>
        /// <param name="extension">The file extension.</param>
        /// <returns>The result string.</returns>
        private static string GetInputFormatOptions(string extension)
        {
            // Only .pdf, .raw and .exr produce extra input arguments; every other extension,
            // listed or not, gives an empty string.
            return extension switch
            {
                ".svg" => "",
                ".pdf" => "-r 150",
                ".eps" => "",
                ".psd" => "",
                ".jp2" or ".j2k" => "",
                ".heic" or ".heif" => "",
                ".raw" => "-c:v rawvideo",
                ".cr2" or ".orf" or ".arw" or ".nef" => "",
                ".dng" => "",
                ".exr" => "-c:v exr",
                _ => ""
            };
        }

        /// <summary>
        /// Gets the quality value.
        /// </summary>
        /// <param name="quality">The quality level.</param>
        /// <returns>The result long.</returns>
        private static long GetQualityValue(ImageConversionOptions.QualityLevel quality)
        {
            // Presets map to 50, 75, 90 and 100; any other level gives 90, returned as a long.
            return quality switch
            {
                ImageConversionOptions.QualityLevel.Low => 50,
                ImageConversionOptions.QualityLevel.Medium => 75,
                ImageConversionOptions.QualityLevel.High => 90,
                ImageConversionOptions.QualityLevel.Lossless => 100,
                _ => 90
            };
        }

        /// <summary>
        /// Gets the format specific filter options.
        /// </summary>
        /// <param name="extension">The file extension.</param>
        /// <param name="options">The options.</param>
        /// <returns>The result string.</returns>
        private static string GetFormatSpecificFilterOptions(string extension, ImageConversionOptions options)
        {
            // Each fragment begins with a comma so it can be appended to an existing filter chain;
            // an extension with no case returns an empty string.
            string filter = "";
            switch (extension)
            {
                // With transparency the pixel format keeps an alpha plane (yuva);
                // HighColorFidelity picks 4:4:4 over 4:2:0 chroma. Null options fall to the opaque
                // yuv420p branch.
                case ".webp":
                    // WebP lossless handles alpha natively — no transparent fill needed
                    if (options?.EnableTransparency == true)
                        filter += options.HighColorFidelity ? ",format=yuva444p" : ",format=yuva420p";
                    else
                        filter += options?.HighColorFidelity == true ? ",format=yuv444p" : ",format=yuv420p";
                    break;
                // JXL uses RGBA or RGB, at 16 bits per channel (rgba64le, rgb48le) with
                // HighColorFidelity and 8 bits otherwise.
                case ".jxl":
                    // JXL lossless handles alpha natively — no transparent fill needed
                    if (options?.EnableTransparency == true)
                        filter += options.HighColorFidelity ? ",format=rgba64le" : ",format=rgba";
                    else
                        filter += options?.HighColorFidelity == true ? ",format=rgb48le" : ",format=rgb24";
                    break;
                case ".apng":
                    // APNG: RGBA for transparency support
                    filter += ",format=rgba";
                    break;
                case ".avif":
                    filter += ",format=yuv420p10le"; // 10-bit AVIF for best quality/compression
                    break;
                case ".heic":
                case ".heif":
                    filter += ",format=yuv420p";
                    break;
                // Null options or a dither value not listed give bayer dithering.
                case ".gif":
                    // GIF transparency: user-configurable dithering and color count
                    var dither = options?.GifDithering switch
                    {
                        ImageConversionOptions.GifDither.None => "none",
                        ImageConversionOptions.GifDither.Sierra2_4a => "sierra2_4a",
                        ImageConversionOptions.GifDither.FloydSteinberg => "floyd_steinberg",
                        _ => "bayer"
                    };
                    // Maximum colours are clamped to 2..256, and null options give 256, so 300
                    // becomes 256 and 1 becomes 2.
                    int maxColors = Math.Max(2, Math.Min(256, options?.GifMaxColors ?? 256));
                    if (options?.EnableTransparency == true)
                    {
                        // Splits the stream into two labelled branches: s0 builds palette p, and
                        // s1 is mapped through p by paletteuse; reserve_transparent=1 keeps a
                        // palette slot for transparency.
                        filter += $",split[s0][s1];[s0]palettegen=max_colors={maxColors}:reserve_transparent=1[p];[s1][p]paletteuse=dither={dither}";
                    }
                    else
                    {
                        // Same two-branch graph without the reserved transparent slot.
                        filter += $",split[s0][s1];[s0]palettegen=max_colors={maxColors}[p];[s1][p]paletteuse=dither={dither}";
                    }
                    break;
                // TIFF adds an rgba format only when transparency is enabled; otherwise nothing is
                // appended.
                case ".tif":
                case ".tiff":
                    // TIFF: No alpha-killing addition
                    if (options?.EnableTransparency == true)
                        filter += ",format=rgba";
                    break;
                    // BMP, JPEG, PNG, etc: no transparent filling needed
            }
            return filter;
        }

        /// <summary>
        /// Gets the output format options.
        /// </summary>
        /// <param name="extension">The file extension.</param>
        /// <param name="options">The options.</param>
        /// <param name="useGPU">The use gpu.</param>
        /// <returns>The result string.</returns>
        private static string GetOutputFormatOptions(string extension, ImageConversionOptions options, bool useGPU)
        {
            // Null options give no arguments at all, even for formats that would otherwise get
            // defaults.
            if (options == null)
                return "";

            // Most fragments start with a space so they can follow earlier arguments; an unknown
            // extension returns an empty string.
            var result = new StringBuilder();

            switch (extension)
            {
                case ".jpg":
                case ".jpe":
                case ".jpeg":
                case ".jfif":
                    // Quality on a 1..100 scale comes either from the clamped custom percentage or
                    // from the presets 50, 75, 90 and 95.
                    int qv = options.UseCustomCompression
                        ? Math.Max(1, Math.Min(100, options.CompressionLevel))
                        : GetFormatSpecificQualityValue(options.Quality, 50, 75, 90, 95);
                    // Maps quality onto a 2..31 scale where lower means better: 90 gives 32 − 27 =
                    // 5, 100 gives 2, and 1 gives 32 after truncation, which is clamped to 31.
                    int convertedQv = 32 - (int)(qv * 30.0 / 100.0);
                    convertedQv = Math.Max(2, Math.Min(31, convertedQv));
                    // yuvj444p keeps full chroma resolution, while yuvj420p halves it in both
                    // directions.
                    string jpegPixFmt = options.HighColorFidelity ? "yuvj444p" : "yuvj420p";
                    result.Append($"-q:v {convertedQv} -pix_fmt {jpegPixFmt}");
                    break;

                case ".png":
                    // Presets give Low 9, Medium 7 and all others 6; Lossless is then raised to 9.
                    int compressionLevel = options.Quality == ImageConversionOptions.QualityLevel.Low ? 9 :
                                         options.Quality == ImageConversionOptions.QualityLevel.Medium ? 7 : 6;
                    if (options.Quality == ImageConversionOptions.QualityLevel.Lossless)
                        compressionLevel = 9;
                    if (options.UseCustomCompression)
                    {
                        // The custom percentage is inverted onto 9..1: 50 gives 9 − 4 = 5, 100
                        // gives 1 and 0 gives 9; the clamp keeps the result within 1..9.
                        compressionLevel = 9 - (int)Math.Round(options.CompressionLevel / 100.0 * 8.0);
                        compressionLevel = Math.Max(1, Math.Min(9, compressionLevel));
                    }
                    result.Append($"-compression_level {compressionLevel}");

                    // Pixel format keeps alpha only when transparency is enabled; otherwise plain
                    // RGB is written.
                    if (options.EnableTransparency)
                        result.Append(" -pix_fmt rgba");
                    else
                        result.Append(" -pix_fmt rgb24");
                    break;

                case ".webp":
                    // Lossless ignores the compression percentage and uses fixed lossless
                    // arguments.
                    if (options.Quality == ImageConversionOptions.QualityLevel.Lossless)
                    {
                        result.Append(" -lossless 1");
                        result.Append(" -compression_level 6");
                    }
                    else
                    {
                        // Custom quality may be 0 here, unlike JPEG's minimum of 1; the presets
                        // are 50, 75, 90 and 100.
                        int wqv = options.UseCustomCompression
                            ? Math.Max(0, Math.Min(100, options.CompressionLevel))
                            : GetFormatSpecificQualityValue(options.Quality, 50, 75, 90, 100);
                        result.Append($" -quality {wqv}");
                    }

                    if (options.HighColorFidelity)
                        result.Append(" -pix_fmt yuv444p");

                    result.Append(" -c:v libwebp");
                    break;

                case ".apng":
                    // Negative play counts become 0.
                    int apngPlays = Math.Max(0, options.ApngPlays);
                    result.Append($" -plays {apngPlays} -f apng");
                    break;

                case ".avif":
                    // The custom percentage maps onto CRF 50..10 through MapPctToCrf, so 75 gives
                    // 20; the presets give 40, 30, 20 and 0 for Lossless.
                    int avifCrf = options.UseCustomCompression
                        ? MapPctToCrf(options.CompressionLevel, worstCrf: 50, bestCrf: 10)
                        : GetFormatSpecificQualityValue(options.Quality, 40, 30, 20, 0);
                    result.Append($" -c:v libaom-av1 -crf {avifCrf} -b:v 0 -strict experimental");
                    break;

                case ".heic":
                case ".heif":
                    // The custom percentage maps onto CRF 40..15, so 60 gives 25; the presets give
                    // 32, 26, 20 and 0.
                    int heicCrf = options.UseCustomCompression
                        ? MapPctToCrf(options.CompressionLevel, worstCrf: 40, bestCrf: 15)
                        : GetFormatSpecificQualityValue(options.Quality, 32, 26, 20, 0);
                    // The CPU path passes the value as x265 CRF, and the GPU path passes the same
                    // number as the NVENC -cq constant-quality value.
                    if (!useGPU)
                        result.Append($" -c:v libx265 -crf {heicCrf}");
                    else
                        result.Append($" -c:v hevc_nvenc -cq {heicCrf}");
                    // Both encoders share these container arguments: a single frame, hvc1 tag,
                    // yuv420p and mp4 with faststart.
                    result.Append(" -tag:v hvc1 -pix_fmt yuv420p -frames:v 1 -f mp4 -movflags +faststart");
                    break;

                case ".jxl":
                    if (options.Quality == ImageConversionOptions.QualityLevel.Lossless)
                    {
                        result.Append(" -c:v libjxl -distance 0");
                    }
                    else
                    {
                        // Custom distance is 15 − pct × 0.14, so 50 gives 8.0, 100 gives 1.0 and 0
                        // gives 15.0; the presets give Low 8, Medium 3, High 1 and 1 for any other
                        // value.
                        double jxlDistance = options.UseCustomCompression
                            ? (15.0 - (options.CompressionLevel / 100.0 * 14.0))
                            : options.Quality switch
                            {
                                ImageConversionOptions.QualityLevel.Low => 8.0,
                                ImageConversionOptions.QualityLevel.Medium => 3.0,
                                ImageConversionOptions.QualityLevel.High => 1.0,
                                _ => 1.0
                            };
                        // Invariant culture with one decimal keeps a dot separator on any locale,
                        // producing text such as "8.0".
                        result.Append($" -c:v libjxl -distance {jxlDistance.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
                    }
                    if (options.HighColorFidelity)
                        result.Append(" -pix_fmt rgb48le");
                    break;

                case ".gif":
                    result.Append(" -c:v gif");
                    // Negative loop counts become 0.
                    int loopCount = Math.Max(0, options.GifLoopCount);
                    result.Append($" -loop {loopCount}");
                    break;

                case ".tif":
                case ".tiff":
                    // Deflate compression is always set, and rgba is added only when transparency
                    // is enabled.
                    result.Append(" -compression_algo deflate");
                    if (options.EnableTransparency)
                        result.Append(" -pix_fmt rgba");
                    break;

                case ".bmp":
                    result.Append(" -pix_fmt bgr24");
                    break;

                case ".jp2":
                case ".j2k":
                    // JPEG 2000 quality comes from the clamped 1..100 percentage or from the
                    // presets 50, 75, 90 and 100.
                    int jqv = options.UseCustomCompression
                        ? Math.Max(1, Math.Min(100, options.CompressionLevel))
                        : GetFormatSpecificQualityValue(options.Quality, 50, 75, 90, 100);
                    result.Append($" -c:v libopenjpeg -q:v {jqv}");
                    break;

                case ".tga":
                    result.Append(" -pix_fmt bgra");
                    break;

                case ".exr":
                    // HdrPrefer16Bit picks 16-bit integer RGBA; otherwise 32-bit float RGBA is
                    // used.
                    string exrPixFmt = options.HdrPrefer16Bit ? "rgba64le" : "rgbaf32le";
                    result.Append($" -c:v exr -pix_fmt {exrPixFmt}");
                    break;

                case ".hdr":
                    result.Append(" -pix_fmt rgb24");
                    break;
            }

            return result.ToString();
        }

        /// <summary>
        /// Gets the format specific quality value.
        /// </summary>
        /// <param name="quality">The quality level.</param>
        /// <param name="lowValue">The low value.</param>
        /// <param name="mediumValue">The medium value.</param>
        /// <param name="highValue">The high value.</param>
        /// <param name="losslessValue">The lossless value.</param>
        /// <returns>The result int.</returns>
        private static int GetFormatSpecificQualityValue(ImageConversionOptions.QualityLevel quality,
                                                       int lowValue, int mediumValue, int highValue, int losslessValue)
        {
            // Any level not listed falls back to highValue.
            return quality switch
            {
                ImageConversionOptions.QualityLevel.Low => lowValue,
                ImageConversionOptions.QualityLevel.Medium => mediumValue,
                ImageConversionOptions.QualityLevel.High => highValue,
                ImageConversionOptions.QualityLevel.Lossless => losslessValue,
                _ => highValue
            };
        }

        /// <summary>
        /// Maps pct to crf
        /// .
        /// </summary>
        /// <param name="pct">The pct.</param>
        /// <param name="worstCrf">The worst crf.</param>
        /// <param name="bestCrf">The best crf.</param>
        /// <returns>The result int.</returns>
        private static int MapPctToCrf(int pct, int worstCrf, int bestCrf)
        {
            // The percentage is clamped to 0..100 and then interpolated linearly from worstCrf at
            // 0 to bestCrf at 100; pct 25 with 40 and 15 gives 40 − 6.25 = 33.75, which rounds to
            // 34.
            int clampedPct = Math.Max(0, Math.Min(100, pct));
            return (int)Math.Round(worstCrf - (clampedPct / 100.0) * (worstCrf - bestCrf));
        }
    }
}
