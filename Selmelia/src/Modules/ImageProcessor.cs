/*
 * Converts images between formats through a static partial class. The members here cover input and
 * output path checks, a GDI+ encoding fallback, EPS conversion through an embedded preview,
 * copying of conversion options, and DDS import and export. DDS export finds texconv.exe,
 * extracting the bundled copy if none is on disk. It then decodes the source into a temporary sRGB
 * PNG with Magick.NET, or with FFmpeg if that fails, picks a block-compression format, runs
 * texconv in a scratch folder and validates the file it writes. DDS import goes the other way,
 * decoding one Magick.NET frame into a temporary PNG whose path is handed back. Most methods
 * return a success flag and an error message instead of letting exceptions escape.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using ImageMagick;
using Selmelia.Views;
using Selmelia.Utilities;

namespace Selmelia.Modules
{
    /// <summary>
    /// Handles image conversion and processing using FFmpeg, ImageMagick, and GDI+ fallback for maximum format compatibility.
    /// </summary>
    public static partial class ImageProcessor
    {
        /// <summary>
        /// Bit flags and a DXGI format code from the DDS header layout: the mipmap-count header
        /// flag, the complex and mipmap surface caps, the FourCC pixel-format flag, and the BC7
        /// UNORM DXGI value.
        /// </summary>
        private const uint DdsdMipMapCount = 0x00020000;
        private const uint DdsCapsComplex = 0x00000008;
        private const uint DdsCapsMipMap = 0x00400000;
        private const uint DdpfFourCc = 0x00000004;
        private const uint DxgiFormatBc7Unorm = 98;
        private static bool _magickNativeReady = false;

        /// <summary>
        /// Validates that the input file exists, is readable, and is a valid image
        /// </summary>
        /// <param name="inputPath">Path to the input file</param>
        /// <returns>Tuple with (isValid, errorMessage)</returns>
        private static (bool isValid, string errorMessage) ValidateInputImage(string inputPath)
        {
            // Only four cases return invalid: a blank path, a missing file, a zero-length file and
            // an UnauthorizedAccessException. Every other outcome returns valid so that later
            // converters such as FFmpeg still get a chance to decode the file. That includes a
            // header that fails the signature check and any other exception while reading.
            if (string.IsNullOrWhiteSpace(inputPath))
            {
                return (false, "Input path is null or empty.");
            }

            if (!File.Exists(inputPath))
            {
                return (false, "Input file not found: " + inputPath);
            }

            try
            {
                // Check if file is empty
                var fileInfo = new FileInfo(inputPath);
                if (fileInfo.Length == 0)
                {
                    return (false, "Input file is empty (0 bytes).");
                }

                _ = fileInfo.Length;

                // Basic magic number check for common image formats
                var header = new byte[12];
                // The header buffer is always 12 bytes, so for a file shorter than that the unread
                // tail bytes stay zero. The length checks in ValidateImageSignature therefore
                // pass, and the comparisons run against those zeros. FileShare.Read lets other
                // readers keep the file open meanwhile.
                using (var fs = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Signatures are only examined when at least two bytes were read, so a
                    // one-byte file goes straight to the valid result.
                    if (fs.Read(header, 0, header.Length) >= 2)
                    {
                        var extension = Path.GetExtension(inputPath).ToLowerInvariant();

                        // Validate specific image format signatures
                        if (!ValidateImageSignature(header, extension))
                        {
                            // For RAW and other special formats, skip signature validation
                            if (!IsRawOrSpecialFormat(extension))
                            {
                                // Header mismatch - but let FFmpeg try anyway
                                return (true, string.Empty);
                            }
                        }
                    }
                }

                return (true, string.Empty);
            }
            catch (UnauthorizedAccessException)
            {
                return (false, "Access denied to input file.");
            }
            catch (Exception)
            {
                // For any other file access issues, let FFmpeg try anyway
                return (true, string.Empty);
            }
        }

        /// <summary>
        /// Validates image file signatures (magic bytes)
        /// </summary>
        private static bool ValidateImageSignature(byte[] header, string extension)
        {
            // Only a null or shorter array reaches this guard; ValidateInputImage always passes 12
            // bytes, so the per-format length checks below only matter for shorter arrays.
            if (header == null || header.Length < 2)
            {
                return false;
            }

            // Each case compares just the leading bytes listed. For example, a file named
            // photo.webp must have WEBP at offsets 8 to 11, but the RIFF tag at offsets 0 to 3 is
            // not checked, and PNG compares four of its eight signature bytes. Unlisted extensions
            // return true.
            return extension switch
            {
                // JPEG
                ".jpg" or ".jpeg" or ".jfif" or ".jpe" =>
                    header[0] == 0xFF && header[1] == 0xD8,
                
                // PNG (8-byte signature: 89 50 4E 47 0D 0A 1A 0A)
                ".png" =>
                    header.Length >= 4 && header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47,
                
                // GIF (header "GIF87a" or "GIF89a")
                ".gif" =>
                    header.Length >= 3 && header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46,
                
                // BMP (header "BM")
                ".bmp" =>
                    header[0] == 0x42 && header[1] == 0x4D,
                
                // WebP (RIFF header with "WEBP" in bytes 8-11)
                ".webp" =>
                    header.Length >= 12 && header[8] == 0x57 && header[9] == 0x45 && header[10] == 0x42 && header[11] == 0x50,
                
                // TIFF (little-endian "II" or big-endian "MM")
                ".tif" or ".tiff" =>
                    (header[0] == 0x49 && header[1] == 0x49) || (header[0] == 0x4D && header[1] == 0x4D), // II or MM
                
                // ICO (Microsoft Icon)
                ".ico" =>
                    header.Length >= 4 && header[0] == 0x00 && header[1] == 0x00 && header[2] == 0x01 && header[3] == 0x00,
                
                // CUR (Windows cursor; distinguished from .ico by the type field 0x02)
                ".cur" =>
                    header.Length >= 4 && header[0] == 0x00 && header[1] == 0x00 && header[2] == 0x02 && header[3] == 0x00,
                
                // DDS (DirectDraw Surface; "DDS " magic)
                ".dds" =>
                    header.Length >= 4 && header[0] == 0x44 && header[1] == 0x44 && header[2] == 0x53 && header[3] == 0x20,
                
                // DJVU (AT&T FORMAT; "AT&TFORM")
                ".djv" or ".djvu" =>
                    header.Length >= 8 && header[0] == 0x41 && header[1] == 0x54 && header[2] == 0x26 && header[3] == 0x54 &&
                    header[4] == 0x46 && header[5] == 0x4F && header[6] == 0x52 && header[7] == 0x4D,
                
                // For other formats (RAW, HEIC, AVIF, JXL, JP2, etc.), skip validation
                _ => true
            };
        }

        /// <summary>
        /// Checks if a format is RAW or special that may not have standard magic numbers
        /// </summary>
        private static bool IsRawOrSpecialFormat(string extension)
        {
            // Extensions listed here are exempt from the signature check, so a header mismatch for
            // them is tolerated. The .dds, .djv and .djvu entries also have signature cases in
            // ValidateImageSignature.
            return extension switch
            {
                ".dng" or ".exr" or ".hdr" or ".pfm" or ".tga" or ".jp2" or ".j2k" or 
                ".jxl" or ".dds" or ".djv" or ".avif" or ".heic" or ".heif" or ".djvu" => true,
                _ => false
            };
        }

        /// <summary>
        /// Validates the output path is writable and has a valid directory
        /// </summary>
        private static (bool isValid, string errorMessage) ValidateOutputPath(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return (false, "Output path is null or empty.");
            }

            try
            {
                // For a bare file name such as out.png, GetDirectoryName gives an empty string and
                // nothing is created. For a path like C:\exports\a\out.png, the missing folders
                // are created at once, before the extension check, so a path rejected below can
                // still leave a new directory behind.
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                {
                    // Create directory if it doesn't exist
                    Directory.CreateDirectory(outputDir);
                }

                // Check if file extension is valid
                var extension = Path.GetExtension(outputPath).ToLowerInvariant();
                // Any non-empty extension passes; no list of supported output formats is consulted
                // here.
                if (string.IsNullOrEmpty(extension))
                {
                    return (false, "Output path must have a file extension.");
                }

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                // Exceptions from GetDirectoryName or CreateDirectory, such as a too-long path or
                // a parent folder without write permission, become an invalid result carrying the
                // exception message.
                return (false, "Error validating output path: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies EXIF orientation transformation to an image and removes the EXIF
        /// orientation property to prevent double-rotation when other libraries read the file.
        /// </summary>
        private static void ApplyExifOrientation(Image image)
        {
            if (image == null) return;
            // Any exception inside is swallowed, leaving the image as it was at that point,
            // possibly already rotated but with the tag not yet reset.
            try
            {
                // EXIF Orientation tag = 0x0112 (274)
                const int OrientationPropertyId = 274;
                // PropertyIdList is searched first because GetPropertyItem throws for an id the
                // image does not carry.
                if (Array.IndexOf(image.PropertyIdList, OrientationPropertyId) > -1)
                {
                    PropertyItem prop = image.GetPropertyItem(OrientationPropertyId);
                    if (prop?.Value != null && prop.Value.Length > 0)
                    {
                        // The first two bytes of the tag value are read as an unsigned 16-bit
                        // number. Values outside 1 to 8 match no case and leave the pixels
                        // unchanged, but the tag is still rewritten to 1 below. Example: value 6
                        // turns a 4000x3000 image into 3000x4000, rotated clockwise.
                        int orientation = BitConverter.ToUInt16(prop.Value, 0);

                        // Apply appropriate rotation/flip based on orientation value
                        switch (orientation)
                        {
                            case 1: // Normal - no transformation needed
                                break;
                            case 2: // Horizontal flip
                                image.RotateFlip(RotateFlipType.RotateNoneFlipX);
                                break;
                            case 3: // Rotate 180
                                image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                break;
                            case 4: // Vertical flip
                                image.RotateFlip(RotateFlipType.RotateNoneFlipY);
                                break;
                            case 5: // Transpose (rotate 90ccw + flip)
                                image.RotateFlip(RotateFlipType.Rotate90FlipX);
                                break;
                            case 6: // Rotate 90 clockwise
                                image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                break;
                            case 7: // Transverse (rotate 270 + flip)
                                image.RotateFlip(RotateFlipType.Rotate270FlipX);
                                break;
                            case 8: // Rotate 270 clockwise (90 counter-clockwise)
                                image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                                break;
                        }

                        // Reset EXIF orientation to normal so downstream encoders
                        // (e.g. ImageMagick) don't apply the rotation a second time.
                        prop.Value = BitConverter.GetBytes((ushort)1);
                        // SetPropertyItem stores the changed item on the in-memory image, so a
                        // later Save writes orientation 1 along with the already rotated pixels.
                        image.SetPropertyItem(prop);
                    }
                }
            }
            catch (Exception)
            {
                // If EXIF processing fails, continue without rotation
            }
        }

        /// <summary>
        /// Converts an EPS through its embedded preview, which TryExtractEpsPreview writes to a
        /// temporary file, returning null when there is none. That case returns (false, null), so a
        /// null error means no preview, while a failed conversion carries GDI+'s error text. FFmpeg
        /// is tried on the preview first and GDI+ second; FFmpeg's own error is dropped when both
        /// fail.
        /// </summary>
        private static async Task<(bool success, string error)> TryConvertViaEpsPreviewAsync(string epsPath, string outputPath, ImageConversionOptions options)
        {
            string previewPath = TryExtractEpsPreview(epsPath);
            if (previewPath == null) return (false, null);

            try
            {
                var ffResult = await ConvertImageWithFFmpegAsync(previewPath, outputPath, options, useGPU: false, isSvg: false, isHeic: false, isAvif: false);
                if (ffResult.success) return (true, string.Empty);

                var gdiResult = await ConvertWithGdiPlusAsync(previewPath, outputPath, options);
                if (gdiResult.success) return (true, string.Empty);

                return (false, gdiResult.error);
            }
            finally
            {
                // The preview file is removed however the method exits, including when a converter
                // throws; deletion errors are ignored.
                try { if (File.Exists(previewPath)) File.Delete(previewPath); } catch { }
            }
        }

        /// <summary>
        /// Legacy method for processing image files (kept for backward compatibility).
        /// </summary>
        public static async Task<(bool success, string error)> ProcessImageAsync(string inputPath, string outputPath)
        {
            // Calls the two-argument ConvertImageAsync overload, passing no options object.
            return await ConvertImageAsync(inputPath, outputPath);
        }

        /// <summary>
        /// Legacy method for converting and compressing images (kept for backward compatibility).
        /// </summary>
        public static async Task<(bool success, string error)> ConvertAndCompressImageAsync(string inputPath, string outputPath, long quality)
        {
            // Create options from the old quality parameter
            var options = new ImageConversionOptions();
            // Maps the numeric quality onto three levels: below 50 is Low, 50 to 84 is Medium, 85
            // and above is High. For example, 75 gives Medium and 90 gives High; negative or very
            // large values land in Low or High.
            if (quality < 50)
                options.Quality = ImageConversionOptions.QualityLevel.Low;
            else if (quality < 85)
                options.Quality = ImageConversionOptions.QualityLevel.Medium;
            else
                options.Quality = ImageConversionOptions.QualityLevel.High;
            
            return await ConvertImageAsync(inputPath, outputPath, options);
        }

        /// <summary>
        /// Legacy method maintained for backward compatibility: behaves like ConvertAndCompressImageAsync but forces GPU path.
        /// </summary>
        private static async Task<(bool success, string error)> ConvertAndCompressImageWithGPUAsync(string inputPath, string outputPath, long quality)
        {
            // Uses the same thresholds as ConvertAndCompressImageAsync, and only the target method
            // differs; change both together to keep the mapping identical.
            var options = new ImageConversionOptions();
            if (quality < 50)
                options.Quality = ImageConversionOptions.QualityLevel.Low;
            else if (quality < 85)
                options.Quality = ImageConversionOptions.QualityLevel.Medium;
            else
                options.Quality = ImageConversionOptions.QualityLevel.High;

            return await ConvertImageWithGPUAsync(inputPath, outputPath, options);
        }

        /// <summary>
        /// Fallback conversion using System.Drawing (GDI+) for formats FFmpeg can't handle.
        /// </summary>
        private static async Task<(bool success, string error)> ConvertWithGdiPlusAsync(string inputPath, string outputPath, ImageConversionOptions options)
        {
            // GDI+ calls block, so the work runs on a thread-pool thread; every return inside the
            // lambda still passes through the finally that disposes both images.
            return await Task.Run(() =>
            {
                Bitmap resized = null;
                Image source = null;
                try
                {
                    // Image.FromFile keeps the input file locked until source is disposed. GDI+
                    // reports unrecognised or corrupt files as OutOfMemoryException, which the
                    // catch below turns into a message.
                    source = Image.FromFile(inputPath);

                    // Apply EXIF orientation to prevent rotated images
                    ApplyExifOrientation(source);

                    // Apply processing if options provided
                    if (options != null)
                    {
                        // The output format is looked up only after ProcessImageWithOptions has
                        // run, so an unsupported output extension is detected after the processing
                        // work is done. The Bitmap it returns is what this branch saves.
                        resized = ProcessImageWithOptions(source, options);
                        var format = GetImageFormat(Path.GetExtension(outputPath));
                        
                        if (format == null)
                        {
                            return (false, "Unsupported output format for GDI+ fallback.");
                        }

                        // Only JPEG gets an explicit quality parameter; every other format from
                        // GetImageFormat is saved with GDI+ encoder defaults.
                        if (format == ImageFormat.Jpeg)
                        {
                            // With UseCustomCompression set, CompressionLevel is passed straight
                            // through as the GDI+ JPEG quality, which uses a 0 to 100 scale.
                            // Otherwise the quality level is mapped by GetQualityValue.
                            using var encoderParams = new EncoderParameters(1);
                            // Use custom compression level if specified, otherwise use quality level
                            long compressionValue = options.UseCustomCompression 
                                ? options.CompressionLevel 
                                : GetQualityValue(options.Quality);
                            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, compressionValue);
                            ImageCodecInfo jpegCodec = GetEncoder(ImageFormat.Jpeg);
                            if (jpegCodec == null)
                            {
                                return (false, "JPEG encoder not found.");
                            }
                            resized.Save(outputPath, jpegCodec, encoderParams);
                        }
                        else
                        {
                            resized.Save(outputPath, format);
                        }
                    }
                    else
                    {
                        // Simple conversion without processing
                        var format = GetImageFormat(Path.GetExtension(outputPath));
                        // Without options, a known extension selects the encoder. An unknown one
                        // falls back to the one-argument Save, which lets GDI+ choose the format,
                        // and the VerifyOutputFormat check below then rejects a mismatch.
                        if (format != null)
                        {
                            source.Save(outputPath, format);
                        }
                        else
                        {
                            source.Save(outputPath);
                        }
                    }

                    // Verify output
                    if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                    {
                        // Existence and a non-zero length are checked before the format check, so
                        // an empty file is reported with its own message.
                        return (false, "Output file was not created or is empty.");
                    }

                    // Post-validate against the target extension so GDI+ can't
                    // silently produce a wrong-format file (e.g. a PNG saved as QOI).
                    string ext = Path.GetExtension(outputPath).ToLowerInvariant();
                    // VerifyOutputFormat inspects the written file against the extension. On
                    // failure the file is deleted so no mislabelled output remains, and the
                    // message names the format in upper case, e.g. .qoi becomes QOI.
                    if (!VerifyOutputFormat(outputPath, ext))
                    {
                        try { File.Delete(outputPath); } catch { }
                        return (false, $"GDI+ produced a file that is not a valid {ext.TrimStart('.').ToUpper()} image.");
                    }

                    return (true, string.Empty);
                }
                catch (System.OutOfMemoryException)
                {
                    return (false, "Image is too large or corrupted (out of memory).");
                }
                catch (System.Runtime.InteropServices.ExternalException ex)
                {
                    // ExternalException is the generic GDI+ failure type, raised for example when
                    // Save cannot write to the target path.
                    return (false, $"GDI+ processing error: {ex.Message}");
                }
                catch (Exception ex)
                {
                    return (false, $"GDI+ conversion error: {ex.Message}");
                }
                finally
                {
                    // The null checks cover exceptions thrown before either image was assigned,
                    // such as FromFile failing on a corrupt file.
                    resized?.Dispose();
                    source?.Dispose();
                }
            });
        }

        /// <summary>
        /// Shallow-copy a conversion options model for secondary processing paths.
        /// </summary>
        private static ImageConversionOptions CloneOptions(ImageConversionOptions src)
        {
            // Properties absent from this list, including every Dds* setting read by
            // ConvertToDdsViaMagickAsync, keep the defaults of a new ImageConversionOptions in the
            // copy.
            return new ImageConversionOptions
            {
                Quality = src.Quality,
                UseCustomCompression = src.UseCustomCompression,
                CompressionLevel = src.CompressionLevel,
                Resize = src.Resize,
                CustomWidth = src.CustomWidth,
                CustomHeight = src.CustomHeight,
                MaxDimension = src.MaxDimension,
                ColorMode = src.ColorMode,
                Optimization = src.Optimization,
                PreserveMetadata = src.PreserveMetadata,
                ApplySharpen = src.ApplySharpen,
                EnableTransparency = src.EnableTransparency,
                UseHardwareAcceleration = src.UseHardwareAcceleration,
                ScaleFilter = src.ScaleFilter,
                GifDithering = src.GifDithering,
                GifMaxColors = src.GifMaxColors,
                GifLoopCount = src.GifLoopCount,
                ApngPlays = src.ApngPlays,
                HighColorFidelity = src.HighColorFidelity,
                ReplaceOriginal = src.ReplaceOriginal,
                UseCustomSaveDirectory = src.UseCustomSaveDirectory,
                CustomSaveDirectory = src.CustomSaveDirectory,
                ResizePercentage = src.ResizePercentage,
                OptimizeToTargetSize = src.OptimizeToTargetSize,
                TargetSizeKB = src.TargetSizeKB,
                AllowResizeDuringTargetSize = src.AllowResizeDuringTargetSize,
                EnableHdrProcessing = src.EnableHdrProcessing,
                HdrToneMapping = src.HdrToneMapping,
                HdrOutput = src.HdrOutput,
                HdrExposure = src.HdrExposure,
                HdrHighlightCompression = src.HdrHighlightCompression,
                HdrGamma = src.HdrGamma,
                HdrPrefer16Bit = src.HdrPrefer16Bit,
                IcoSize16 = src.IcoSize16,
                IcoSize20 = src.IcoSize20,
                IcoSize24 = src.IcoSize24,
                IcoSize32 = src.IcoSize32,
                IcoSize40 = src.IcoSize40,
                IcoSize48 = src.IcoSize48,
                IcoSize64 = src.IcoSize64,
                IcoSize128 = src.IcoSize128,
                IcoSize256 = src.IcoSize256,
                IcoUseBmpForSmallSizes = src.IcoUseBmpForSmallSizes
            };
        }

        internal static bool IsDdsFormat(string extension)
        {
            // The comparison is ordinal and case-insensitive, so .DDS matches. The leading dot is
            // required, so dds alone does not.
            return string.Equals(extension, ".dds", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decodes a DDS file into a temporary sRGB PNG in the system temp folder and returns its
        /// path; this method does not delete it, so the caller owns that file. If the Magick.NET
        /// native runtime cannot be loaded, it fails before reading anything. Exceptions, including
        /// those thrown inside the worker task and rethrown by await, come back as the error text.
        /// </summary>
        internal static async Task<(bool success, string decodedPath, string error)> DecodeDdsViaMagickAsync(string inputPath)
        {
            try
            {
                if (!File.Exists(inputPath))
                {
                    return (false, string.Empty, "Input file not found: " + inputPath);
                }

                if (!EnsureMagickNativeLibraryReady())
                {
                    return (false, string.Empty, "Magick.NET native runtime could not be loaded.");
                }

                // The GUID in the name (32 hex digits with the N format) keeps concurrent decodes
                // from writing to the same file.
                string decodedPng = Path.Combine(Path.GetTempPath(), $"selmelia_dds_{Guid.NewGuid():N}.png");

                await Task.Run(() =>
                {
                    using var collection = new MagickImageCollection();
                    // The file is read into a collection that holds every frame Magick.NET
                    // decodes. SelectPreferredMagickFrame returns the one to keep, which its own
                    // using disposes apart from the collection.
                    collection.Read(inputPath);

                    if (collection.Count == 0)
                    {
                        throw new InvalidOperationException("Magick.NET could not decode any frames from the DDS file.");
                    }

                    using var frame = SelectPreferredMagickFrame(collection);
                    // AutoOrient applies any orientation metadata and the sRGB assignment fixes
                    // the colour space before the frame is written as PNG.
                    frame.AutoOrient();
                    frame.ColorSpace = ColorSpace.sRGB;
                    frame.Format = MagickFormat.Png;
                    frame.Write(decodedPng);
                });

                // Success requires an existing, non-empty PNG; otherwise a separate message
                // reports that Magick.NET ran but produced no output.
                if (File.Exists(decodedPng) && new FileInfo(decodedPng).Length > 0)
                {
                    return (true, decodedPng, string.Empty);
                }

                return (false, string.Empty, "Magick.NET completed but did not produce a decoded PNG.");
            }
            catch (Exception ex)
            {
                return (false, string.Empty, ex.Message);
            }
        }

        /// <summary>
        /// Exports a DDS texture whose actual encoding is done by the external texconv tool;
        /// Magick.NET or FFmpeg only produce the intermediate PNG. The steps run in a fixed order:
        /// locate texconv, prepare the PNG, and resolve the compression format from that PNG. Then
        /// it encodes in a scratch folder and validates the output against the chosen format,
        /// mipmap and power-of-two settings. Null options become defaults.
        /// </summary>
        internal static async Task<(bool success, string error)> ConvertToDdsViaMagickAsync(
            string inputPath,
            string outputPath,
            ImageConversionOptions options = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            options ??= new ImageConversionOptions();

            if (!File.Exists(inputPath))
            {
                return (false, "Input file not found: " + inputPath);
            }

            // The tool is located before any decoding, so a missing texconv fails without creating
            // temporary files; the search may extract the bundled archive.
            var texconvPath = await FindTexconvPathAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(texconvPath))
            {
                return (false, "DirectXTex texconv.exe is required for game-ready DDS export, but it could not be found or prepared. Place texconv.exe in resources\\tools\\texconv, or bundle resources\\tools\\texconv.7z.");
            }

            string preprocessedPng = null;
            string workDir = null;
            try
            {
                var source = await PrepareDdsTexconvSourcePngAsync(inputPath, options, cancellationToken);
                if (!source.Success)
                {
                    return (false, source.ErrorLog);
                }
                preprocessedPng = source.PngPath;

                // The game-ready preset overrides the individual switches: when on, mipmaps and
                // power-of-two resizing are forced and the format becomes Auto. When off, each
                // Dds* option is used as set. For example, preset off with DdsGenerateMipmaps true
                // and DdsResizeToPowerOfTwo false gives mipmaps at the source size.
                bool generateMipmaps = options.DdsGameReadyPreset || options.DdsGenerateMipmaps;
                bool resizeToPowerOfTwo = options.DdsGameReadyPreset || options.DdsResizeToPowerOfTwo;
                var requestedFormat = options.DdsGameReadyPreset
                    ? ImageConversionOptions.DdsCompressionFormatOption.Auto
                    : options.DdsCompressionFormat;
                // Auto is resolved from the prepared PNG rather than the original, so any alpha
                // removed during preparation is already reflected in the choice.
                var resolvedFormat = await ResolveDdsCompressionFormatAsync(preprocessedPng, requestedFormat, options, cancellationToken);

                // texconv runs inside its own temp folder, which the finally block deletes with
                // all its contents.
                workDir = Path.Combine(Path.GetTempPath(), $"selmelia_texconv_{Guid.NewGuid():N}");
                Directory.CreateDirectory(workDir);

                var (texconvOk, texconvError) = await RunTexconvAsync(
                    texconvPath,
                    preprocessedPng,
                    outputPath,
                    workDir,
                    resolvedFormat,
                    generateMipmaps,
                    resizeToPowerOfTwo,
                    cancellationToken);

                if (!texconvOk)
                {
                    return (false, texconvError);
                }

                // Validation receives the same format and flags that were passed to texconv, so a
                // tool run that exits successfully but writes something different is still
                // reported as a failure.
                var (validationOk, validationError) = ValidateDdsOutput(outputPath, resolvedFormat, generateMipmaps, resizeToPowerOfTwo);
                if (!validationOk)
                {
                    return (false, validationError);
                }

                return (true, string.Empty);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any step ends here with a plain message, including
                // cancellation inside PrepareDdsTexconvSourcePngAsync, whose catch lets it
                // through.
                return (false, "DDS conversion was cancelled.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
            finally
            {
                // Both temporaries are cleaned on every exit path; preprocessedPng may still be
                // null here when preparation failed or the method was cancelled first.
                TryDeleteFile(preprocessedPng);
                try
                {
                    if (!string.IsNullOrWhiteSpace(workDir) && Directory.Exists(workDir))
                    {
                        Directory.Delete(workDir, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns, as a full path, the first candidate that exists, in the order
        /// EnumerateTexconvCandidatePaths yields them. A candidate whose check throws, for example
        /// an invalid path string given to GetFullPath, is skipped.
        /// </summary>
        internal static bool TryFindTexconvPath(out string texconvPath)
        {
            foreach (var candidate in EnumerateTexconvCandidatePaths())
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                    {
                        texconvPath = Path.GetFullPath(candidate);
                        return true;
                    }
                }
                catch
                {
                }
            }

            texconvPath = null;
            return false;
        }

        private static async Task<string> FindTexconvPathAsync(System.Threading.CancellationToken cancellationToken)
        {
            // The disk is searched first. Only when nothing is found is the bundled archive
            // extracted, followed by a second search; null comes back if extraction fails or still
            // yields no texconv.exe.
            if (TryFindTexconvPath(out var existingPath))
            {
                return existingPath;
            }

            var extracted = await ToolExtractionService.EnsureExtractedAsync(
                ToolExtractionService.BundledTool.Texconv,
                cancellationToken,
                "DirectXTex DDS Tools");

            return extracted && TryFindTexconvPath(out var path) ? path : null;
        }

        private static IEnumerable<string> EnumerateTexconvCandidatePaths()
        {
            // Search order decides which copy wins: first the extracted tool folder, then resolver
            // paths under Texconv and texconv with bin, x64 and x86 subfolders. Each resource
            // root's tools folder and direct folders come next, then the application base folder,
            // and finally every PATH entry. Duplicates differing only in case are dropped, keeping
            // the earliest.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var candidates = new List<string>();

            candidates.AddRange(GetTexconvCandidatePaths(ToolExtractionService.GetExtractedDirectory(ToolExtractionService.BundledTool.Texconv)));
            candidates.Add(ResourcePathResolver.ResolveToolOrModelPath("Texconv", "texconv.exe"));
            candidates.Add(ResourcePathResolver.ResolveToolOrModelPath("Texconv", "bin", "texconv.exe"));
            candidates.Add(ResourcePathResolver.ResolveToolOrModelPath("Texconv", "x64", "texconv.exe"));
            candidates.Add(ResourcePathResolver.ResolveToolOrModelPath("Texconv", "x86", "texconv.exe"));
            candidates.Add(ResourcePathResolver.ResolveToolOrModelPath("texconv", "texconv.exe"));
            candidates.Add(ResourcePathResolver.ResolveToolOrModelPath("texconv", "bin", "texconv.exe"));
            candidates.Add(ResourcePathResolver.ResolveToolOrModelPath("texconv", "x64", "texconv.exe"));
            candidates.Add(ResourcePathResolver.ResolveToolOrModelPath("texconv", "x86", "texconv.exe"));

            foreach (var root in ResourcePathResolver.GetResourceRoots())
            {
                candidates.AddRange(GetTexconvCandidatePaths(Path.Combine(root, "tools", "Texconv")));
                candidates.AddRange(GetTexconvCandidatePaths(Path.Combine(root, "tools", "texconv")));
                candidates.AddRange(GetTexconvCandidatePaths(Path.Combine(root, "Texconv")));
                candidates.AddRange(GetTexconvCandidatePaths(Path.Combine(root, "texconv")));
            }

            candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "texconv.exe"));

            var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // StringSplitOptions.None keeps empty PATH entries, such as one from a doubled
            // separator. These give the bare name texconv.exe, which File.Exists resolves against
            // the current directory.
            foreach (var part in pathEnv.Split(Path.PathSeparator, StringSplitOptions.None))
            {
                candidates.Add(Path.Combine(part.Trim(), "texconv.exe"));
            }

            // The candidate list is built when this method is called, but Unique filters lazily as
            // the caller enumerates. Because TryFindTexconvPath stops at the first existing file,
            // later paths are never examined. The seen set is shared by the iterator, so
            // enumerating the same result a second time yields nothing.
            return Unique(candidates);

            IEnumerable<string> Unique(IEnumerable<string> paths)
            {
                foreach (var path in paths)
                {
                    if (!string.IsNullOrWhiteSpace(path) && seen.Add(path))
                    {
                        yield return path;
                    }
                }
            }
        }

        /// <summary>
        /// Produces the temporary PNG that texconv encodes and returns its path;
        /// ConvertToDdsViaMagickAsync deletes it. Magick.NET is tried first. On any
        /// non-cancellation failure, or if it leaves no usable file, FFmpeg converts the original
        /// input to the same path instead. If FFmpeg also fails, both errors are combined.
        /// </summary>
        private static async Task<DdsSourcePreparationResult> PrepareDdsTexconvSourcePngAsync(
            string inputPath,
            ImageConversionOptions options,
            System.Threading.CancellationToken cancellationToken)
        {
            string tempPng = Path.Combine(Path.GetTempPath(), $"selmelia_dds_src_{Guid.NewGuid():N}.png");
            string magickError = null;

            if (EnsureMagickNativeLibraryReady())
            {
                try
                {
                    await Task.Run(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        using var collection = new MagickImageCollection();
                        collection.Read(inputPath);
                        if (collection.Count == 0)
                        {
                            throw new InvalidOperationException("Magick.NET could not decode any frames from the source image.");
                        }

                        using var frame = SelectPreferredMagickFrame(collection);
                        frame.AutoOrient();
                        frame.ColorSpace = ColorSpace.sRGB;
                        // ApplyMagickOptions receives .png as the target extension, so the options
                        // are applied as they would be for a PNG output.
                        ApplyMagickOptions(frame, options, Path.GetExtension(tempPng));

                        // With transparency disabled, alpha is composited over white here, so
                        // texconv sees an opaque image and Auto resolves to DXT1.
                        if (!options.EnableTransparency && frame.HasAlpha)
                        {
                            frame.BackgroundColor = MagickColors.White;
                            frame.Alpha(AlphaAction.Remove);
                        }

                        frame.Format = MagickFormat.Png;
                        frame.Write(tempPng);
                    }, cancellationToken);

                    if (File.Exists(tempPng) && new FileInfo(tempPng).Length > 0)
                    {
                        return DdsSourcePreparationResult.Ok(tempPng);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The exception filter lets cancellation propagate to the caller. Other errors
                    // are kept for the combined message, and the partial PNG is removed before
                    // FFmpeg retries.
                    magickError = ex.Message;
                    TryDeleteFile(tempPng);
                }
            }
            else
            {
                magickError = "Magick.NET native runtime could not be loaded.";
            }

            // This fallback is also reached when Magick.NET finished without an exception but left
            // a missing or empty file. In that case magickError stays null and only FFmpeg's error
            // is reported.
            var (ffOk, ffError) = await ConvertImageWithFFmpegAsync(
                inputPath,
                tempPng,
                options,
                useGPU: false,
                isSvg: false,
                isHeic: false,
                isAvif: false);

            if (!ffOk || !File.Exists(tempPng) || new FileInfo(tempPng).Length == 0)
            {
                TryDeleteFile(tempPng);
                // Example: a Magick.NET error A and an FFmpeg error B give the text Magick.NET: A;
                // FFmpeg: B after the fixed prefix.
                string combined = string.IsNullOrWhiteSpace(magickError)
                    ? ffError
                    : $"Magick.NET: {magickError}; FFmpeg: {ffError}";
                return DdsSourcePreparationResult.Fail($"Could not decode source for DDS encoding: {combined}");
            }

            // Alpha removal for the FFmpeg result happens here, after the file exists. If
            // Magick.NET cannot load, FlattenPngAlphaAsync does nothing and the PNG keeps its
            // alpha.
            if (!options.EnableTransparency)
            {
                await FlattenPngAlphaAsync(tempPng, cancellationToken);
            }

            return DdsSourcePreparationResult.Ok(tempPng);
        }

        /// <summary>
        /// Composites the PNG over white and overwrites it in place. Images without alpha are left
        /// untouched, and nothing happens when the Magick.NET runtime is unavailable.
        /// </summary>
        private static async Task FlattenPngAlphaAsync(string pngPath, System.Threading.CancellationToken cancellationToken)
        {
            if (!EnsureMagickNativeLibraryReady())
            {
                return;
            }

            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var image = new MagickImage(pngPath);
                if (!image.HasAlpha)
                {
                    return;
                }

                image.BackgroundColor = MagickColors.White;
                image.Alpha(AlphaAction.Remove);
                image.Format = MagickFormat.Png;
                image.Write(pngPath);
            }, cancellationToken);
        }

        private static async Task<ImageConversionOptions.DdsCompressionFormatOption> ResolveDdsCompressionFormatAsync(
            string sourcePng,
            ImageConversionOptions.DdsCompressionFormatOption requestedFormat,
            ImageConversionOptions options,
            System.Threading.CancellationToken cancellationToken)
        {
            if (requestedFormat != ImageConversionOptions.DdsCompressionFormatOption.Auto)
            {
                return requestedFormat;
            }

            // With transparency disabled, the short-circuiting && skips the pixel scan entirely
            // and Auto resolves to DXT1. Otherwise a single pixel with alpha below 255 is enough
            // to choose DXT5. Example: a logo with anti-aliased edges whose border pixels have
            // alpha 128 gets DXT5.
            bool hasTransparency = options.EnableTransparency && await Task.Run(
                () => HasAnyNonOpaqueAlpha(sourcePng, cancellationToken),
                cancellationToken);

            return hasTransparency
                ? ImageConversionOptions.DdsCompressionFormatOption.Dxt5
                : ImageConversionOptions.DdsCompressionFormatOption.Dxt1;
        }

        private static bool HasAnyNonOpaqueAlpha(string imagePath, System.Threading.CancellationToken cancellationToken)
        {
            // The whole PNG is loaded as 8-bit RGBA through ImageSharp, so alpha is compared on a
            // 0 to 255 scale whatever the file's own pixel format.
            using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(imagePath);
            bool hasAlpha = false;
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    // Cancellation is checked once per row rather than per pixel, which keeps the
                    // check cheap on wide images.
                    cancellationToken.ThrowIfCancellationRequested();
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < row.Length; x++)
                    {
                        if (row[x].A < 255)
                        {
                            hasAlpha = true;
                            // This return leaves the row-processing delegate and ends the scan at
                            // the first non-opaque pixel; the captured flag carries the result
                            // out.
                            return;
                        }
                    }
                }
            });
            return hasAlpha;
        }
    }
}
