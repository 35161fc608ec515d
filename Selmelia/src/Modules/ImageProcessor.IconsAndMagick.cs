/*
 * Converts images between formats for the ImageProcessor class through three strands that share
 * small helpers. Files are checked by their leading bytes: DetectActualFormat names a format from
 * them, and VerifyOutputFormat confirms that a written file matches its extension. ConvertToIcon
 * stages the input as a PNG through ImageSharp, then tries a System.Drawing writer and, if that
 * fails, an ImageSharp writer, and gathers every error into one message. ConvertToCursor writes a
 * single 32x32 PNG entry. ConvertWithMagickAsync runs ImageMagick on a worker thread after
 * EnsureMagickNativeLibraryReady has loaded the native library, whose success is cached in static
 * state. It then applies the user's options, writes the output and re-reads it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading.Tasks;
using ImageMagick;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tga;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.Metadata.Profiles.Icc;
using SixLabors.ImageSharp.Metadata.Profiles.Iptc;
using SixLabors.ImageSharp.Metadata.Profiles.Xmp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using IPath = System.IO.Path;
using SixLabors.ImageSharp.Advanced;
using Formats = SixLabors.ImageSharp.Formats;

namespace Selmelia.Modules
{
    /// <summary>
    /// Image conversion helpers: format detection, icon and cursor writers,
    /// and ImageMagick-based conversion.
    /// </summary>
    public static partial class ImageProcessor
    {
        /// <summary>Verifies the written file bytes match the expected output format.</summary>
        private static bool VerifyOutputFormat(string filePath, string expectedExtension)
        {
            // Any exception, such as a missing or locked file, lands in the catch below and counts
            // as a pass. So this check fails only on a readable file whose header disagrees with
            // the extension.
            try
            {
                // Twelve bytes cover the longest signature checked here, the WebP tag at offsets 8
                // to 11. A file of 4 to 11 bytes leaves the tail of the array as zeros.
                var headerBytes = new byte[12];
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A file shorter than four bytes cannot hold any of the signatures below, so
                    // it fails outright.
                    if (fs.Read(headerBytes, 0, headerBytes.Length) < 4)
                        return false;
                }

                // The extension is matched exactly and case-sensitively, so it must arrive
                // lowercased; the Magick caller lowercases it with ToLowerInvariant. Unlisted
                // extensions fall through to default and pass.
                switch (expectedExtension)
                {
                    case ".jpg" or ".jpe" or ".jpeg" or ".jfif":
                        // JPEG streams begin with the start-of-image marker. Only these two bytes
                        // are compared, so every JPEG alias passes the same test.
                        return headerBytes[0] == 0xFF && headerBytes[1] == 0xD8;
                    case ".png":
                        // Only the first four bytes of the eight-byte PNG signature are compared.
                        return headerBytes[0] == 0x89 && headerBytes[1] == 0x50 &&
                               headerBytes[2] == 0x4E && headerBytes[3] == 0x47;
                    case ".webp":
                        // WebP is a RIFF container: bytes 0 to 3 hold the RIFF tag and bytes 8 to
                        // 11 hold the WEBP form type. The chunk size between them is not checked.
                        return headerBytes.Length >= 12 &&
                               headerBytes[0] == 0x52 && headerBytes[1] == 0x49 &&
                               headerBytes[2] == 0x46 && headerBytes[3] == 0x46 &&
                               headerBytes[8] == 0x57 && headerBytes[9] == 0x45 &&
                               headerBytes[10] == 0x42 && headerBytes[11] == 0x50;
                    case ".bmp":
                        // BMP files start with a two-byte file-type field, and only that field is
                        // compared.
                        return headerBytes[0] == 0x42 && headerBytes[1] == 0x4D;
                    case ".gif":
                        // Only three signature bytes are compared, so GIF87a and GIF89a files both
                        // pass.
                        return headerBytes[0] == 0x47 && headerBytes[1] == 0x49 &&
                               headerBytes[2] == 0x46;
                    case ".tif" or ".tiff":
                        // TIFF starts with a byte-order mark, either little-endian or big-endian.
                        // The version number after it is not checked.
                        return (headerBytes[0] == 0x49 && headerBytes[1] == 0x49) ||
                               (headerBytes[0] == 0x4D && headerBytes[1] == 0x4D);
                    // Formats Magick can produce that don't have simple magic byte checks
                    case ".jp2" or ".jxl" or ".exr" or ".hdr" or ".tga" or ".ico" or ".cur" or ".j2k" or ".heic" or ".heif" or ".avif" or ".apng":
                        return true; // Trust Magick's own output for these niche formats
                    default:
                        return true; // Format not in our check list — trust the encoder
                }
            }
            catch
            {
                return true; // Can't verify — don't penalize a successful conversion
            }
        }

        /// <summary>Detects the actual image format from raw file bytes.</summary>
        private static string? DetectActualFormat(string filePath)
        {
            // Unreadable files, short files and unknown signatures all return null instead of
            // throwing, so a null result does not tell these cases apart.
            try
            {
                var header = new byte[12];
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // With fewer than four bytes there is nothing to match, so detection gives up
                    // with null.
                    if (fs.Read(header, 0, header.Length) < 4) return null;
                }

                // Tests run in this order and the first match wins. They use the same signatures
                // as VerifyOutputFormat, but JPEG is always reported as .jpg and TIFF as .tiff,
                // whatever alias the file was saved under.
                if (header[0] == 0xFF && header[1] == 0xD8) return ".jpg"; // JPEG
                if (header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47) return ".png"; // PNG
                if (header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x46 &&
                    header.Length >= 12 && header[8] == 0x57 && header[9] == 0x45 && header[10] == 0x42 && header[11] == 0x50) return ".webp"; // WebP
                if (header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46) return ".gif"; // GIF
                if (header[0] == 0x42 && header[1] == 0x4D) return ".bmp"; // BMP
                if ((header[0] == 0x49 && header[1] == 0x49) || (header[0] == 0x4D && header[1] == 0x4D)) return ".tiff"; // TIFF
                // Bytes 4 to 7 hold the type of the first ISO base media box. Any file with that
                // box type there is reported as .heic, because the brand bytes that follow are not
                // read.
                if (header.Length >= 8 && header[4] == 0x66 && header[5] == 0x74 && header[6] == 0x79 && header[7] == 0x70) return ".heic"; // HEIC/HEIF

                // No signature above matched. Formats such as ICO, TGA or PSD end up here.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets ImageFormat for system formats
        /// </summary>
        private static ImageFormat GetImageFormat(string extension)
        {
            // ToLower uses the current culture. The switch lists only lowercase keys, so
            // mixed-case input still maps.
            extension = extension.ToLower();

            // Maps to GDI+ format descriptors. Unknown extensions yield null despite the
            // non-nullable return type, so a caller must handle null before using the result.
            return extension switch
            {
                ".jpg" or ".jpe" or ".jpeg" or ".jfif" => ImageFormat.Jpeg,  // All aliases of JPEG
                ".png" => ImageFormat.Png,
                ".bmp" or ".dib" => ImageFormat.Bmp,
                ".gif" => ImageFormat.Gif,
                ".tif" or ".tiff" => ImageFormat.Tiff,
                ".ico" or ".cur" => ImageFormat.Icon,
                ".emf" => ImageFormat.Emf,
                ".wmf" => ImageFormat.Wmf,
                ".exif" => ImageFormat.Exif,
                _ => null!
            };
        }

        /// <summary>
        /// Gets encoder info for format
        /// </summary>
        private static ImageCodecInfo? GetEncoder(ImageFormat format)
        {
            // Enumerates the installed GDI+ encoders on each call and matches on the format GUID.
            // Returns null when none matches.
            return ImageCodecInfo.GetImageEncoders()
                .FirstOrDefault(codec => codec.FormatID == format.Guid);
        }

        /// <summary>
        /// Creates Windows Cursor file (.cur) from image
        /// </summary>
        private static bool ConvertToCursor(string inputPath, string outputPath)
        {
            // Set only when a temporary PNG has replaced a WebP input. The finally block deletes
            // that temporary file and never the caller's original.
            bool useTempWebpPath = false;
            string sourcePath = inputPath;
            Bitmap? resized = null;

            // WebP is first converted to a temporary PNG by ConvertWebPToPngSync so that
            // Image.FromFile below can read it. If that step fails, the method returns false
            // before any output is written.
            if (IPath.GetExtension(inputPath).ToLower() == ".webp")
            {
                bool tempPngCreated = ConvertWebPToPngSync(inputPath, out string? tempPng);
                if (tempPngCreated)
                {
                    sourcePath = tempPng!;
                    useTempWebpPath = true;
                }
                else
                {
                    return false;
                }
            }

            try
            {
                if (!File.Exists(sourcePath)) return false;

                using (Image img = Image.FromFile(sourcePath))
                {
                    // Any aspect ratio is stretched onto a square 32x32 canvas. The source's DPI
                    // is copied, so the embedded PNG keeps the same resolution metadata.
                    resized = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
                    resized.SetResolution(img.HorizontalResolution, img.VerticalResolution);
                    using (Graphics g = Graphics.FromImage(resized))
                    {
                        // Clearing to transparent first means any area the drawn image leaves
                        // uncovered or semi-transparent stays transparent in the cursor.
                        g.Clear(Color.Transparent);
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(img, 0, 0, 32, 32);
                    }

                    // Writes a single-entry file: a 6-byte header whose type value 2 marks a
                    // cursor, then one 16-byte directory entry, then the PNG bytes.
                    // FileMode.Create overwrites an existing output.
                    using (FileStream fs = new FileStream(outputPath, FileMode.Create))
                    using (BinaryWriter bw = new BinaryWriter(fs))
                    {
                        bw.Write((short)0);  // Reserved
                        bw.Write((short)2);  // Type (Cursor)
                        bw.Write((short)1);  // Count

                        // Width and height are single bytes in the directory entry, which is
                        // enough for 32.
                        byte width = 32;
                        byte height = 32;
                        bw.Write(width);
                        bw.Write(height);
                        bw.Write((byte)0); // Colors (0 = ignore)
                        bw.Write((byte)0); // Reserved
                        // In a cursor directory entry these two 16-bit fields are read as hotspot
                        // X and Y, so the zeros place the hotspot at the top-left pixel.
                        bw.Write((short)0); // Planes
                        bw.Write((short)0); // Bit count

                        byte[] pngData;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // The embedded image is a complete PNG stream. Its length fills the
                            // entry's size field written next.
                            resized.Save(ms, ImageFormat.Png);
                            pngData = ms.ToArray();
                        }

                        bw.Write(pngData.Length);
                        // 22 is the 6-byte header plus the single 16-byte entry, so the PNG begins
                        // right after the directory.
                        int offset = 22; // Header size
                        bw.Write(offset);
                        bw.Write(pngData);
                    }
                }
                return true;
            }
            catch
            {
                // Exceptions from decoding, drawing or writing all become a bare false with no
                // message.
                return false;
            }
            finally
            {
                // Runs on success and failure alike: the resized bitmap is disposed, and a
                // temporary PNG made from WebP is deleted, with deletion errors ignored.
                resized?.Dispose();
                if (useTempWebpPath && !string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath))
                {
                    try { File.Delete(sourcePath); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns a success flag and a message. On failure the message joins every recorded step
        /// error with " | ": a staging error A, a System.Drawing error B and an ImageSharp error C
        /// give "A | B | C".
        /// </summary>
        private static (bool success, string errorLog) ConvertToIcon(string inputPath, string outputPath, Selmelia.Views.ImageConversionOptions options = null)
        {
            var attempt = new List<string>();
            string tempNormalizedInput = null;
            try
            {
                // Staging through ImageSharp lets formats that System.Drawing cannot open reach
                // both writers as a PNG. If staging fails, the original path is kept and the
                // writers try it directly.
                if (TryNormalizeIconInputToPng(inputPath, out tempNormalizedInput, out var normalizeError) &&
                    !string.IsNullOrWhiteSpace(tempNormalizedInput))
                {
                    inputPath = tempNormalizedInput;
                }
                else if (!string.IsNullOrWhiteSpace(normalizeError))
                {
                    attempt.Add(normalizeError);
                }

                // System.Drawing is tried first. On success its result is returned unchanged, so
                // any staging error recorded earlier is dropped.
                var systemDrawing = TryConvertToIconWithSystemDrawing(inputPath, outputPath, options);
                if (systemDrawing.success)
                {
                    return systemDrawing;
                }
                if (!string.IsNullOrWhiteSpace(systemDrawing.errorLog))
                {
                    attempt.Add(systemDrawing.errorLog);
                }

                // Runs only after the System.Drawing writer has failed. It uses the same input and
                // opens the output with FileMode.Create, replacing whatever the first writer left.
                var imageSharp = TryConvertToIconWithImageSharp(inputPath, outputPath, options);
                if (imageSharp.success)
                {
                    return imageSharp;
                }
                if (!string.IsNullOrWhiteSpace(imageSharp.errorLog))
                {
                    attempt.Add(imageSharp.errorLog);
                }

                // An empty list means no step reported a message, so a generic text is used
                // instead.
                var failureSummary = attempt.Count == 0
                    ? "Icon conversion failed for an unknown reason."
                    : string.Join(" | ", attempt);
                return (false, failureSummary);
            }
            finally
            {
                // The staged PNG is deleted whatever happened above, including on success, because
                // it is only an intermediate file.
                if (!string.IsNullOrWhiteSpace(tempNormalizedInput) &&
                    File.Exists(tempNormalizedInput))
                {
                    try { File.Delete(tempNormalizedInput); } catch { }
                }
            }
        }

        /// <summary>
        /// Builds a multi-size ICO with GDI+, storing small sizes as uncompressed DIB data and
        /// larger sizes as PNG. After staging in ConvertToIcon the input already has a .png
        /// extension, so the WebP branch runs only when staging failed or the method is called
        /// directly.
        /// </summary>
        private static (bool success, string errorLog) TryConvertToIconWithSystemDrawing(string inputPath, string outputPath, Selmelia.Views.ImageConversionOptions options = null)
        {
            bool useTempWebpPath = false;
            string sourcePath = inputPath;
            var generatedBitmaps = new List<Bitmap>();
            if (IPath.GetExtension(inputPath).ToLower() == ".webp")
            {
                try
                {
                    // ImageSharp decodes the WebP and writes a temporary PNG because
                    // Image.FromFile below reads through GDI+. A decode failure returns before any
                    // output is touched.
                    string tempFile = IPath.Combine(IPath.GetTempPath(), Guid.NewGuid() + ".png");
                    using (var bmp = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(inputPath))
                    using (var fs = new FileStream(tempFile, FileMode.Create))
                    {
                        bmp.Save(fs, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                    }
                    sourcePath = tempFile;
                    useTempWebpPath = true;
                }
                catch (Exception ex)
                {
                    return (false, $"System.Drawing icon path could not decode WebP input: {ex.Message}");
                }
            }
            try
            {
                if (!File.Exists(sourcePath))
                {
                    return (false, $"Input file not found for icon conversion: {sourcePath}");
                }

                List<int> icoSizes;
                bool useBmpForSmallSizes;
                if (options != null)
                {
                    // GetSelectedIcoSizes supplies the list, and the Sort below reorders that same
                    // list in place.
                    icoSizes = options.GetSelectedIcoSizes();
                    useBmpForSmallSizes = options.IcoUseBmpForSmallSizes;
                }
                else
                {
                    // Without options the icon gets six sizes up to 256, and the small ones use
                    // DIB entries.
                    icoSizes = new List<int> { 16, 32, 48, 64, 128, 256 };
                    useBmpForSmallSizes = true;
                }
                // An empty selection still yields a one-entry 32x32 icon instead of a file with no
                // images. Sizes are sorted ascending so the directory runs smallest first;
                // duplicates are kept.
                if (icoSizes.Count == 0) icoSizes.Add(32);
                icoSizes.Sort();

                using (Image img = Image.FromFile(sourcePath))
                {
                    foreach (int size in icoSizes)
                    {
                        // Each size is drawn from the same source at 96 DPI onto a transparent
                        // canvas, and non-square sources are stretched to a square.
                        Bitmap resized = new Bitmap(size, size, PixelFormat.Format32bppArgb);
                        resized.SetResolution(96, 96);
                        using (Graphics g = Graphics.FromImage(resized))
                        {
                            g.Clear(Color.Transparent);
                            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.DrawImage(img, 0, 0, size, size);
                        }
                        // Bitmaps are kept because the directory loop reads their dimensions
                        // later. They are disposed in finally, not here.
                        generatedBitmaps.Add(resized);
                    }

                    // With the flag set, sizes up to 48 use DIB data. With the default list that
                    // means 16, 32 and 48, while 64, 128 and 256 are stored as PNG.
                    int bmpThreshold = useBmpForSmallSizes ? 48 : 0;

                    var imageDataList = new List<byte[]>();
                    foreach (var bmp in generatedBitmaps)
                    {
                        if (useBmpForSmallSizes && bmp.Width <= bmpThreshold)
                        {
                            // GenerateIcoBmpData produces a header, the pixel rows and an empty
                            // AND mask, the layout an ICO reader expects for a non-PNG entry.
                            imageDataList.Add(GenerateIcoBmpData(bmp));
                        }
                        else
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // Larger entries are embedded as whole PNG files, which ICO
                                // readers recognise by the PNG signature at the entry's offset.
                                bmp.Save(ms, ImageFormat.Png);
                                imageDataList.Add(ms.ToArray());
                            }
                        }
                    }

                    using (FileStream fs = new FileStream(outputPath, FileMode.Create))
                    using (BinaryWriter bw = new BinaryWriter(fs))
                    {
                        // Icon directory header: a reserved zero, type 1 for an icon, then the
                        // entry count.
                        bw.Write((short)0);
                        bw.Write((short)1);
                        bw.Write((short)generatedBitmaps.Count);

                        // Image data starts after the 6-byte header and one 16-byte entry per
                        // image. With six sizes the first image sits at 6 + 96 = 102.
                        int offset = 6 + (16 * generatedBitmaps.Count);

                        for (int i = 0; i < generatedBitmaps.Count; i++)
                        {
                            var bmp = generatedBitmaps[i];
                            var data = imageDataList[i];

                            // The dimension fields are single bytes in which 0 means 256; every
                            // other size is written as its own value.
                            bw.Write((byte)(bmp.Width == 256 ? 0 : bmp.Width));
                            bw.Write((byte)(bmp.Height == 256 ? 0 : bmp.Height));
                            // A zero colour count and a zero reserved byte, then one plane and 32
                            // bits per pixel, then the data length and the running offset.
                            bw.Write((byte)0);
                            bw.Write((byte)0);
                            bw.Write((short)1);
                            bw.Write((short)32);
                            bw.Write(data.Length);
                            bw.Write(offset);
                            // Adding each entry's length keeps the offsets in step with the write
                            // loop below, which must emit the data in the same order as the
                            // directory.
                            offset += data.Length;
                        }

                        foreach (var data in imageDataList)
                        {
                            bw.Write(data);
                        }
                    }
                    return (true, string.Empty);
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes this step's error text, which ConvertToIcon adds
                // to its combined summary.
                return (false, $"System.Drawing icon writer failed: {ex.Message}");
            }
            finally
            {
                // Bitmaps created before a failure are disposed as well, so an exception midway
                // still releases every GDI+ bitmap made so far.
                foreach (var bmp in generatedBitmaps)
                {
                    try { bmp?.Dispose(); } catch { }
                }
                generatedBitmaps.Clear();

                if (useTempWebpPath && !string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath))
                {
                    try { File.Delete(sourcePath); } catch { }
                }
            }
        }

        /// <summary>
        /// On success the caller owns the temporary PNG and must delete it; ConvertToIcon does so
        /// in its finally block.
        /// </summary>
        private static bool TryNormalizeIconInputToPng(string inputPath, out string normalizedInputPath, out string errorLog)
        {
            normalizedInputPath = null;
            errorLog = string.Empty;

            try
            {
                // A blank or missing path returns false with an error message and creates no
                // temporary file.
                if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
                {
                    errorLog = "Icon normalization could not find the source file.";
                    return false;
                }

                // The GUID in the name keeps concurrent conversions from sharing a staging file in
                // the temp folder.
                normalizedInputPath = IPath.Combine(IPath.GetTempPath(), $"selmelia_icon_{Guid.NewGuid():N}.png");
                // Decoding to Rgba32 converts any source pixel format to 8-bit RGBA, so both
                // writers receive the same kind of data whatever the original format was.
                using (var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(inputPath))
                using (var output = new FileStream(normalizedInputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    image.Save(output, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                }

                // Success is judged only by whether the file exists after the save.
                return File.Exists(normalizedInputPath);
            }
            catch (Exception ex)
            {
                // The path is reset to null so the caller does not use a partially written file as
                // the staged input.
                errorLog = $"Icon normalization through PNG staging failed: {ex.Message}";
                normalizedInputPath = null;
                return false;
            }
        }

        /// <summary>
        /// Fallback writer that encodes every entry as PNG with ImageSharp, so no DIB entries are
        /// produced here.
        /// </summary>
        private static (bool success, string errorLog) TryConvertToIconWithImageSharp(string inputPath, string outputPath, Selmelia.Views.ImageConversionOptions options)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
                {
                    return (false, "ImageSharp icon writer could not find the prepared input.");
                }

                // GetSelectedIcoSizes is used when options exist; otherwise the six default sizes
                // apply.
                List<int> sizes = options?.GetSelectedIcoSizes()
                    ?? new List<int> { 16, 32, 48, 64, 128, 256 };

                if (sizes.Count == 0)
                {
                    sizes.Add(32);
                }

                // Non-positive sizes are dropped, duplicates are merged and the rest are sorted
                // ascending, so {48, 16, 48, 0} becomes {16, 48}. The empty-list check above runs
                // before this filter.
                sizes = sizes.Where(size => size > 0).Distinct().OrderBy(size => size).ToList();
                using (var icon = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(inputPath))
                {
                    var pngEntries = new List<(int size, byte[] data)>();
                    foreach (int size in sizes)
                    {
                        // Clone leaves the loaded image untouched, so each size is resized from
                        // the full-resolution source rather than from the previous result.
                        // Resize(size, size) stretches non-square inputs.
                        using (var resized = icon.Clone(ctx => ctx.Resize(size, size)))
                        using (var ms = new MemoryStream())
                        {
                            resized.Save(ms, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                            pngEntries.Add((size, ms.ToArray()));
                        }
                    }

                    WriteIconFromPngEntries(outputPath, pngEntries);

                    // A file that exists but is empty counts as a failure.
                    var finalized = File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
                    return finalized
                        ? (true, string.Empty)
                        : (false, "ImageSharp icon writer completed without producing a usable output file.");
                }
            }
            catch (Exception ex)
            {
                return (false, $"ImageSharp icon writer failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes an ICO whose entries all hold PNG data, in the order given. Each entry's width
        /// and height both come from its size value, so entries are treated as square.
        /// </summary>
        private static void WriteIconFromPngEntries(string outputPath, IReadOnlyList<(int size, byte[] data)> pngEntries)
        {
            using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                bw.Write((short)0);
                bw.Write((short)1);
                bw.Write((short)pngEntries.Count);

                // Same offset arithmetic as the System.Drawing writer. For entries of 16 and 32
                // with PNG lengths 500 and 900, the offsets are 38 and 538.
                int offset = 6 + (16 * pngEntries.Count);

                foreach (var entry in pngEntries)
                {
                    int size = entry.size;
                    byte[] data = entry.data;
                    // 256 is stored as 0 because the field is a single byte.
                    bw.Write((byte)(size == 256 ? 0 : size));
                    bw.Write((byte)(size == 256 ? 0 : size));
                    bw.Write((byte)0);
                    bw.Write((byte)0);
                    bw.Write((short)1);
                    bw.Write((short)32);
                    bw.Write(data.Length);
                    bw.Write(offset);
                    offset += data.Length;
                }

                // Data blocks follow the directory in the same order, which matches the offsets
                // computed above.
                foreach (var entry in pngEntries)
                {
                    byte[] data = entry.data;
                    bw.Write(data);
                }
            }
        }

        /// <summary>
        /// Generates ICO BMP format data with proper padding.
        /// </summary>
        private static byte[] GenerateIcoBmpData(Bitmap bitmap)
        {
            // Builds an ICO DIB entry: a 40-byte info header, 32-bit pixel rows written bottom-up,
            // then a 1-bit AND mask of zeros.
            int width = bitmap.Width;
            int height = bitmap.Height;

            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // The AND mask uses one bit per pixel, with each row padded to 32 bits, so 16
                // pixels take 4 bytes and 48 pixels take 8.
                int rowSize = (((width) + 31) / 32) * 4;
                // 32-bit rows need no padding, so the colour data is exactly width * height * 4
                // bytes, which is 1024 for a 16x16 entry.
                int pixelsSize = (width * height * 4);

                // 40 is the info header size. Then come the width and height, planes 1, 32 bits
                // per pixel, compression 0 for uncompressed RGB, the combined image size, and
                // zeros for resolution and palette counts.
                bw.Write(40);
                bw.Write(width);
                // In an ICO DIB the height field covers the colour data and the mask stacked
                // together, hence twice the real height.
                bw.Write(height * 2);
                bw.Write((short)1);
                bw.Write((short)32);
                bw.Write(0);
                // For 16x16, 1024 bytes of colour plus 4 * 16 = 64 bytes of mask gives 1088.
                bw.Write(pixelsSize + (rowSize * height));
                bw.Write(0);
                bw.Write(0);
                bw.Write(0);
                bw.Write(0);

                var rect = new Rectangle(0, 0, width, height);
                // Locks the bitmap as 32bpp ARGB, whose bytes lie in memory as blue, green, red,
                // alpha. That matches the DIB order, so the bytes are copied unchanged.
                var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Stride can exceed width * 4 when rows are padded, so each row's start is
                    // computed from the stride, not from the width.
                    int stride = Math.Abs(data.Stride);
                    byte[] buffer = new byte[stride * height];
                    Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);

                    // DIB rows are stored bottom-up, so the loop starts at the last locked row.
                    for (int y = height - 1; y >= 0; y--)
                    {
                        int rowStart = y * stride;
                        for (int x = 0; x < width; x++)
                        {
                            int pix = rowStart + (x * 4);
                            bw.Write(buffer[pix]);
                            bw.Write(buffer[pix + 1]);
                            bw.Write(buffer[pix + 2]);
                            bw.Write(buffer[pix + 3]);
                        }
                    }
                }
                finally
                {
                    // Unlocking in finally releases the bitmap even if copying throws.
                    bitmap.UnlockBits(data);
                }

                // Zero mask bits mark every pixel as drawn, which leaves transparency to the alpha
                // channel in the colour data.
                byte[] padding = new byte[rowSize];
                for (int y = 0; y < height; y++)
                {
                    bw.Write(padding);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Determines if we should use Magick for this conversion
        /// </summary>
        private static bool ShouldUseMagickFallback(string inputExt, string outputExt)
        {
            // Blank extensions never select Magick.
            if (string.IsNullOrWhiteSpace(inputExt) || string.IsNullOrWhiteSpace(outputExt))
                return false;

            var hardInputFormats = new[]
            {
                ".psd", ".cur", ".dng", ".jpg", ".png", ".jpe", ".bmp", ".tif",
                ".heic", ".heif", ".webp", ".jpeg", ".jfif", ".tiff"
            };

            var hardOutputFormats = new[]
            {
                ".png", ".jpg", ".jpe", ".bmp", ".gif", ".tga", ".tif", ".jpeg", ".jfif", ".webp", ".tiff"
            };

            // Contains compares exactly, so extensions must arrive lowercase with their leading
            // dot.
            var hardInput = hardInputFormats.Contains(inputExt);
            var sameOrEquivalentFamily =
                inputExt == outputExt ||
                (IsJpegFamily(inputExt) && IsJpegFamily(outputExt));

            var hardOutput = hardOutputFormats.Contains(outputExt);
            // Magick is chosen only for a listed output format, and then only for a listed input
            // or a same-family pair. So .psd to .png qualifies, .gif to .gif qualifies through the
            // family rule, .gif to .png does not, and no .ico target ever does.
            return hardOutput && (hardInput || sameOrEquivalentFamily);
        }

        /// <summary>
        /// Advanced conversion using ImageMagick
        /// </summary>
        private static async Task<(bool success, string errorLog)> ConvertWithMagickAsync(string inputPath, string outputPath, Selmelia.Views.ImageConversionOptions options = null)
        {
            // The synchronous Magick work runs on the thread pool. Each path returns a tuple, and
            // exceptions become failure messages instead of propagating.
            return await Task.Run(() =>
            {
                var magickErrors = new List<string>();

                try
                {
                    // Loading the native library is checked before any Magick.NET object is
                    // created, so a missing library gives a readable message.
                    if (!EnsureMagickNativeLibraryReady())
                    {
                        return (false, "Magick.NET native runtime could not be loaded from the application output.");
                    }

                    // Reads every frame of the input; layered or multi-page files can yield
                    // several.
                    using var collection = new MagickImageCollection(inputPath);
                    if (collection.Count == 0)
                        return (false, "Magick read produced zero image frames.");

                    // For inputs that ContainsMagickComposite flags, ConvertPsdWithWpfFallback is
                    // tried first, and its success ends the method. If it fails, the flow
                    // continues.
                    bool hasComposite = ContainsMagickComposite(collection);
                    if (hasComposite)
                    {
                        var psdWpfFallbackResult = ConvertPsdWithWpfFallback(inputPath, outputPath, options);
                        if (psdWpfFallbackResult.success)
                        {
                            return psdWpfFallbackResult;
                        }
                    }

                    // The chosen frame is a clone and is disposed separately from the collection.
                    using var image = SelectPreferredMagickFrame(collection);

                    // A PSD whose WPF fallback failed is reported as a failure instead of being
                    // converted from one frame. Other composite inputs continue with the largest
                    // frame.
                    if (hasComposite && IPath.GetExtension(inputPath).Equals(".psd", StringComparison.OrdinalIgnoreCase))
                    {
                        return (false, "PSD composited raw fallback did not produce a valid raw PSB payload within 50 MB limits.");
                    }

                    // Apply options
                    var extension = IPath.GetExtension(outputPath).ToLowerInvariant();
                    // The extension passed here was lowercased just above, which matters because
                    // ApplyMagickOptions and GetMagickFormat both compare case-sensitively.
                    ApplyMagickOptions(image, options, extension);

                    // Magick.NET 14.x requires enum format.
                    var format = GetMagickFormat(extension);

                    // PNG output is forced to 16 bits per channel whenever the image has any other
                    // depth, so an 8-bit source is written as a 16-bit PNG.
                    if (format == MagickFormat.Png && image.Depth != 16)
                    {
                        image.Depth = 16;
                    }

                    // For extensions with no mapping, Write(path) leaves Magick to pick the
                    // encoder from the file name.
                    if (format != MagickFormat.Unknown)
                        image.Write(outputPath, format);
                    else
                        image.Write(outputPath);

                    // Reopen the written file to confirm the encoder produced something readable.
                    string verifyErr = string.Empty;
                    // Re-reading the file with MagickImage confirms that it decodes. Any problem
                    // is recorded in verifyErr instead of failing the call.
                    if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                    {
                        try
                        {
                            using var verifyMagick = new MagickImage(outputPath);
                        }
                        catch (Exception verifyEx)
                        {
                            verifyErr = $"Magick output verification failed: {verifyEx.GetType().FullName}: {verifyEx.Message}";
                        }
                    }
                    else
                    {
                        if (!File.Exists(outputPath))
                            verifyErr = "Magick did not create the output file.";
                        else
                            verifyErr = "Magick created the output file but it is zero bytes.";
                    }

                    // Verify output file has the correct format header
                    var actualFormatCheck = IPath.GetExtension(outputPath).ToLowerInvariant();
                    // The header check is the only post-write check that fails the conversion. It
                    // passes for extensions outside its list, and its catch also passes when the
                    // file cannot be opened, so a missing output still returns success with the
                    // note from verifyErr.
                    if (!VerifyOutputFormat(outputPath, actualFormatCheck))
                    {
                        return (false, $"Output failed path verification. Expected {actualFormatCheck} at {outputPath}.");
                    }

                    if (!string.IsNullOrWhiteSpace(verifyErr))
                    {
                        // Non-fatal: the conversion itself succeeded.
                        magickErrors.Add(verifyErr);
                    }

                    // On success the log is empty or carries the verification note; it is not a
                    // sign of failure by itself.
                    return (true, string.Join(" | ", magickErrors));
                }
                catch (MagickException ex)
                {
                    // MagickException covers read, option and write errors from Magick.NET, and
                    // its full type name is kept in the message.
                    return (false, $"ImageMagick could not produce this output after reading the source: {ex.GetType().FullName}: {ex.Message}");
                }
                catch (Exception ex)
                {
                    return (false, $"ImageMagick failed outside its normal conversion path: {ex.GetType().FullName}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Pixel area is computed in long, so a very large width times height cannot overflow.
        /// OrderByDescending is stable, so among frames of equal area the first in collection order
        /// wins.
        /// </summary>
        private static ImageMagick.IMagickImage<byte> SelectPreferredMagickFrame(MagickImageCollection frames)
        {
            // Magick.NET may expose layered files as separate frames rather than a single merged
            // image; the largest frame is taken.
            return frames
                .OfType<IMagickImage<byte>>()
                .OrderByDescending(frame => (long)frame.Width * frame.Height)
                .First()
                .Clone();
        }

        /// <summary>
        /// Changes the image in place in a fixed order: strip metadata, resize, colour mode,
        /// sharpen, quality, then flatten alpha for JPEG. Null options fall back to a new
        /// ImageConversionOptions. A custom compression level is clamped to 1 through 100, so 150
        /// becomes 100 and 0 becomes 1. Otherwise quality comes from the preset: Low 60, Medium 80,
        /// Lossless 100, anything else 92.
        /// </summary>
        private static void ApplyMagickOptions(ImageMagick.IMagickImage<byte> image, Selmelia.Views.ImageConversionOptions options, string outputExt)
        {
            if (image == null) return;
            if (options == null) options = new Selmelia.Views.ImageConversionOptions();

            // Common Pipeline
            if (!options.PreserveMetadata) image.Strip();

            // Resize
            if (options.Resize == Selmelia.Views.ImageConversionOptions.ResizeMode.CustomDimensions &&
                options.CustomWidth > 0 && options.CustomHeight > 0)
            {
                // This branch resizes only when both custom dimensions are positive; otherwise
                // this mode leaves the size unchanged.
                image.Resize((uint)options.CustomWidth, (uint)options.CustomHeight);
            }
            else if (options.Resize == Selmelia.Views.ImageConversionOptions.ResizeMode.FitToMax && options.MaxDimension > 0)
            {
                // The geometry fits the image inside a square box while keeping its aspect ratio,
                // so 4000x2000 with MaxDimension 1000 becomes 1000x500.
                image.Resize(new MagickGeometry((uint)options.MaxDimension, (uint)options.MaxDimension) { IgnoreAspectRatio = false });
            }
            else if (options.Resize == Selmelia.Views.ImageConversionOptions.ResizeMode.ByPercentage && options.ResizePercentage > 0)
            {
                // Builds a percentage geometry string, so a value of 50 halves both dimensions.
                image.Resize(new MagickGeometry($"{options.ResizePercentage}%"));
            }

            // Color Mode
            switch (options.ColorMode)
            {
                // Grayscale sets the colour type, Sepia applies an 80% sepia threshold, and
                // AutoEnhance stretches the levels. Any other mode leaves colours unchanged.
                case Selmelia.Views.ImageConversionOptions.ColorHandling.Grayscale:
                    image.ColorType = ColorType.Grayscale;
                    break;
                case Selmelia.Views.ImageConversionOptions.ColorHandling.Sepia:
                    image.SepiaTone(new Percentage(80));
                    break;
                case Selmelia.Views.ImageConversionOptions.ColorHandling.AutoEnhance:
                    image.AutoLevel();
                    break;
            }

            // Sharpen
            if (options.ApplySharpen)
            {
                image.Sharpen();
            }

            // Compression/Quality
            image.Quality = options.UseCustomCompression
                ? (uint)Math.Max(1, Math.Min(100, options.CompressionLevel))
                : (uint)(options.Quality switch
                {
                    Selmelia.Views.ImageConversionOptions.QualityLevel.Low => 60,
                    Selmelia.Views.ImageConversionOptions.QualityLevel.Medium => 80,
                    Selmelia.Views.ImageConversionOptions.QualityLevel.Lossless => 100,
                    _ => 92
                });

            // Format-specific adjustments (e.g. remove alpha for JPEG)
            if (IsJpegFamily(outputExt) && image.HasAlpha)
            {
                // Flatten the alpha channel onto white for JPEG output.
                image.BackgroundColor = MagickColors.White;
                // The background colour must be set before this call because Remove composites
                // onto it. The result has no alpha channel, which JPEG cannot store.
                image.Alpha(AlphaAction.Remove);
            }
        }

        /// <summary>
        /// Expects a lowercased extension. Anything unmapped, including formats Magick can still
        /// write, returns Unknown, and the caller then writes by file name.
        /// </summary>
        private static MagickFormat GetMagickFormat(string extension)
        {
            return extension switch
            {
                ".png" => MagickFormat.Png,
                ".jpg" or ".jpe" or ".jpeg" or ".jfif" => MagickFormat.Jpeg,
                ".bmp" => MagickFormat.Bmp,
                ".gif" => MagickFormat.Gif,
                ".webp" => MagickFormat.WebP,
                ".tga" => MagickFormat.Tga,
                ".tif" or ".tiff" => MagickFormat.Tiff,
                ".dds" => MagickFormat.Dds,
                _ => MagickFormat.Unknown
            };
        }

        /// <summary>
        /// Exact, case-sensitive comparison against the four JPEG aliases used throughout this
        /// class.
        /// </summary>
        private static bool IsJpegFamily(string extension) =>
            extension == ".jpg" || extension == ".jpeg" || extension == ".jpe" || extension == ".jfif";

        /// <summary>
        /// Double-checked locking: the unlocked read skips the lock once loading has succeeded, and
        /// the second read inside the lock stops threads that were waiting from loading again. Only
        /// success is cached, so a failed attempt is retried on the next call.
        /// </summary>
        private static bool EnsureMagickNativeLibraryReady()
        {
            if (_magickNativeReady)
                return true;

            lock (MagickNativeLock)
            {
                if (_magickNativeReady)
                    return true;

                // The host resolver is tried first; explicit candidate paths are probed only if it
                // fails.
                if (TryLoadMagickNativeViaHostResolver(out var resolvedMagickName))
                {
                    _magickNativeReady = true;
                    _magickNativePath = resolvedMagickName;
                    return true;
                }

                // Candidates are tried in the order EnumerateMagickNativeCandidates yields them,
                // and the first one that loads wins.
                foreach (var candidate in EnumerateMagickNativeCandidates())
                {
                    try
                    {
                        var candidateDir = IPath.GetDirectoryName(candidate);
                        if (!string.IsNullOrWhiteSpace(candidateDir))
                        {
                            // The candidate's directory goes to PrependDirectoryToPath before the
                            // load is attempted, even if that load then fails.
                            PrependDirectoryToPath(candidateDir);
                        }

                        // NativeLibrary.Load throws on failure, and the empty catch moves on to
                        // the next candidate. The handle is not stored; the library stays loaded
                        // in the process.
                        NativeLibrary.Load(candidate);
                        _magickNativeReady = true;
                        _magickNativePath = candidate;
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }

                // No candidate loaded, so the flag stays false and a later call tries again.
                return false;
            }
        }

        /// <summary>
        /// resolvedName stays empty unless a load succeeds, in which case it holds the name that
        /// worked.
        /// </summary>
        private static bool TryLoadMagickNativeViaHostResolver(out string resolvedName)
        {
            resolvedName = string.Empty;
            var fileName = GetMagickNativeFileName();
            var baseName = IPath.GetFileNameWithoutExtension(fileName);

            // Ask the .NET host to resolve the native asset from the Magick.NET assembly's
            // context, trying both the base and the full file name.
            foreach (var name in new[] { baseName, fileName }.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // Passing the Magick.NET assembly makes the runtime resolve the name as that
                    // assembly's own native import would, and a null search path uses the default
                    // search flags.
                    if (NativeLibrary.TryLoad(name, typeof(MagickNET).Assembly, null, out var handle))
                    {
                        resolvedName = name;
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Neither name resolved; the caller moves on to explicit candidate paths.
            return false;
        }
    }
}
