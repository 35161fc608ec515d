/*
 * Converts one image file into the format named by the output path's extension. It walks an
 * ordered chain of special cases and fallback converters, returning as soon as one of them settles
 * the result. The call first checks both paths, then handles SVG targets (copy, Inkscape or
 * potrace) and HDR tone mapping. Decode-first steps for DjVu, HEIC, camera RAW and DDS replace the
 * working input path with a temporary file. Fixed targets such as PDF, HTML, ICO, CUR and DDS
 * return early, while other inputs go through FFmpeg, then format-specific rescues, Magick.NET and
 * finally GDI+. Temporary paths and the HDR result live in locals declared before the try, so the
 * finally block can delete or dispose them on every exit, and only OperationCanceledException
 * escapes as an exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Selmelia.Utilities;
using Selmelia.Views;

namespace Selmelia.Modules
{
    /// <summary>
    /// Provides image processing functionality for format conversion
    /// </summary>
    public static partial class ImageProcessor
    {
        /// <summary>
        /// Converts an image from one format to another with advanced options
        /// </summary>
        /// <param name="inputPath">Path to the input image file</param>
        /// <param name="outputPath">Path to save the converted image</param>
        /// <param name="options">Conversion options (optional)</param>
        /// <param name="progress">Optional callback for progress updates (0-100)</param>
        /// <param name="cancellationToken">Token used to cancel the decode steps</param>
        /// <returns>Whether the conversion succeeded, and an error message if it did not</returns>
        public static async Task<(bool success, string errorMessage)> ConvertImageAsync(
            string inputPath, 
            string outputPath, 
            ImageConversionOptions options = null,
            IProgress<double> progress = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Declared outside the try so the finally block can dispose it on every return path;
            // it stays null on the SVG-output branches, which return before the HDR step runs.
            HdrPreProcessResult hdrPreProcess = null;
            // Holds the camera-RAW intermediate produced by the first Magick RAW decode, so the
            // finally block can delete it.
            string tempFile = null;
            // Holds the DjVu, libheif or DDS intermediate for deletion in finally; for HEIC input
            // it also acts as a flag, since null means no early libheif decode happened, which is
            // what enables the late HEIC retries after FFmpeg fails.
            string tempDecodedFile = null;
            try
            {
                // Validate input file
                var inputValidation = ValidateInputImage(inputPath);
                // The branch is chosen by the error text: a missing, empty or access-denied file
                // stops the call, while any other validation failure is only logged and conversion
                // continues so the decoders below can still try the file. Rewording the messages
                // produced by ValidateInputImage changes this routing.
                if (!inputValidation.isValid)
                {
                    // Special handling for repair flow - allow repair if stream is corrupt
                    if (!(inputValidation.errorMessage.Contains("not found") || 
                          inputValidation.errorMessage.Contains("empty") || 
                          inputValidation.errorMessage.Contains("Access denied")))
                    {
                        // Logged only; execution falls through to the output-path check with the
                        // unvalidated input.
                        System.Diagnostics.Debug.WriteLine($"[ImageProcessor] Input validation failed for repair: {inputValidation.errorMessage}");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"[ImageProcessor] Input validation failed: {inputValidation.errorMessage}");
                        return (false, inputValidation.errorMessage);
                    }
                }

                // Validate output path
                var outputValidation = ValidateOutputPath(outputPath);
                // Unlike the input check, any output-path failure ends the call immediately.
                if (!outputValidation.isValid)
                {
                    System.Diagnostics.Debug.WriteLine($"[ImageProcessor] Output validation failed: {outputValidation.errorMessage}");
                    return (false, outputValidation.errorMessage);
                }

                // Determine the output extension early, before validation
                var outputExt = Path.GetExtension(outputPath)?.ToLowerInvariant();
                // Both extensions are lowercased with the invariant culture so ".SVG" and ".svg"
                // route the same way; if GetExtension yields null, the null-conditional keeps it
                // null and it simply never equals ".svg".
                var inputExt = Path.GetExtension(inputPath)?.ToLowerInvariant();

                // SVG SAFETY: If output is SVG and input is SVG, handle it appropriately
                if (outputExt == ".svg" && inputExt == ".svg")
                {
                    // Try to convert SVG to SVG using Inkscape only if installed, otherwise just copy
                    if (InkscapeUtility.IsInkscapeInstalled())
                    {
                        // With no options, PlainSvg defaults to false.
                        var inkscapeOptions = new InkscapeConversionOptions { PlainSvg = options?.VectorPlainSvg ?? false };
                        var svgResult = await InkscapeUtility.ConvertAsync(inputPath, "svg", outputPath, inkscapeOptions);
                        // A failed Inkscape run is not returned; control drops to the plain copy
                        // below, so SVG-to-SVG still succeeds whenever the copy works.
                        if (svgResult.success)
                            return (true, string.Empty);
                    }
                    // Not installed - just copy the file directly
                    System.IO.File.Copy(inputPath, outputPath, true);
                    // Success is judged by the file existing after the copy; the overwrite flag
                    // replaces any earlier output, and an exception from File.Copy lands in the
                    // outer catch as an error tuple.
                    return (File.Exists(outputPath), File.Exists(outputPath) ? string.Empty : "Failed to copy SVG file.");
                }

                // The working input path: later steps swap it for HDR, DjVu, HEIC, RAW or DDS
                // intermediates, while inputPath keeps the caller's file.
                string normalizedInput = inputPath;

                // SVG SAFETY: If output is SVG, handle separately to avoid validation issues
                if (outputExt == ".svg")
                {
                    System.Diagnostics.Debug.WriteLine("[ImageProcessor] Special SVG output path detected in ConvertImageAsync");

                    // DjVu support: SVG output requires decode-first to raster, then vectorize via potrace
                    if (DjvuUtility.IsDjvuExtension(inputExt))
                    {
                        // SVG output from DjVu: decode to a raster file, then call this method
                        // again with that file so the raster-to-SVG potrace branch below handles
                        // it; the decoded file's extension is no longer DjVu, so the recursion
                        // does not loop on this branch.
                        var (ok, decodedPath, decodeError) = await DjvuUtility.DecodeToTiffAsync(inputPath, false, cancellationToken);
                        if (!ok || string.IsNullOrWhiteSpace(decodedPath))
                        {
                            return (false, decodeError);
                        }

                        try
                        {
                            // The recursive call gets the same options, progress and token, and
                            // its result is returned unchanged.
                            return await ConvertImageAsync(decodedPath, outputPath, options, progress, cancellationToken);
                        }
                        finally
                        {
                            // Runs after the recursive call finishes or throws; deletion errors
                            // are swallowed so cleanup cannot replace the conversion result.
                            try { if (File.Exists(decodedPath)) File.Delete(decodedPath); } catch { }
                        }
                    }

                    // Raster input: vectorize via potrace with the preset chosen in the user settings
                    var settings = UserSettings.LoadSettings();
                    // HighQuality is used when the setting is empty or does not parse;
                    // Enum.TryParse also accepts a numeric string, including a value outside the
                    // defined members.
                    var preset = PotraceUtility.PotracePreset.HighQuality;
                    if (!string.IsNullOrEmpty(settings.PotracePreset) && Enum.TryParse<PotraceUtility.PotracePreset>(settings.PotracePreset, out var parsedPreset))
                    {
                        preset = parsedPreset;
                    }

                    // The SVG-output path skips the HDR step, so inputPath and normalizedInput are
                    // still the same file here; the middle element of the result is discarded.
                    var (svgOk, _, svgError) = await PotraceUtility.ConvertToSvgAsync(inputPath, outputPath, preset, progress, cancellationToken);
                    return (svgOk, svgError);
                }
                else
                {
                    // The 10% report happens only on the non-SVG path, just before HDR
                    // pre-processing.
                    progress?.Report(10.0);

                    // HDR pre-processing: apply tone mapping / gamut conversion
                    // If the source is HDR, process it first to produce an SDR intermediate.
                    // This must happen before format routing, optimization, and conversion.
                    hdrPreProcess = await HdrImagePipeline.PrepareSourceAsync(inputPath, outputPath, options);
                    // Four outcomes: null means no HDR work was done and the original input is
                    // kept; Success false ends the call; Completed means the pipeline already
                    // wrote outputPath; otherwise a non-empty IntermediatePath becomes the working
                    // input.
                    if (hdrPreProcess != null)
                    {
                        if (!hdrPreProcess.Success)
                        {
                            return (false, "HDR Pre-processing failed.");
                        }
                        if (hdrPreProcess.Completed)
                        {
                            // Output already written by the HDR pipeline
                            return (true, string.Empty);
                        }
                        // A successful but not completed result with an empty IntermediatePath
                        // leaves the original input in place.
                        if (!string.IsNullOrEmpty(hdrPreProcess.IntermediatePath))
                        {
                            normalizedInput = hdrPreProcess.IntermediatePath;
                        }
                    }
                }

                // Report progress at start
                progress?.Report(20.0);

                // Optimize parameters and extensions using a copy of the input path
                var inputExtForOptimize = Path.GetExtension(normalizedInput).ToLower();
                // The input extension is read from normalizedInput, so after HDR processing the
                // intermediate's extension drives all the routing below rather than the original
                // file's.
                var outputExtForOptimize = Path.GetExtension(outputPath).ToLower();

                // Normalize HEIC/HEIF inputs so downstream conversions (AVIF/PNG/etc.) can succeed.
                bool isHeicInput = inputExtForOptimize is ".heic" or ".heif";
                // True for HEIC/HEIF input going to a non-HEIC target that Magick is meant to
                // handle; it suppresses the early libheif decode so the file reaches the Magick
                // attempt for known non-raster formats as HEIC. It is computed before the DjVu
                // step, from the HEIC extension alone.
                bool shouldPreferMagickOutput = isHeicInput
                    && outputExtForOptimize != ".heic"
                    && outputExtForOptimize != ".heif"
                    && ShouldUseMagickFallback(inputExtForOptimize, outputExtForOptimize);

                // DjVu pre-decode step: decode to a temporary TIFF, then continue with the shared pipeline.
                if (DjvuUtility.IsDjvuExtension(inputExtForOptimize))
                {
                    // General DjVu path: the decoded file replaces the input and is recorded in
                    // tempDecodedFile so the finally block deletes it, even if a later step
                    // returns early.
                    var (djvuOk, djvuPath, djvuError) = await DjvuUtility.DecodeToTiffAsync(normalizedInput, false, cancellationToken);
                    if (!djvuOk || string.IsNullOrWhiteSpace(djvuPath))
                        return (false, djvuError);

                    normalizedInput = djvuPath;
                    tempDecodedFile = djvuPath;
                    // The extension is refreshed so later routing sees the decoded file's type
                    // instead of DjVu.
                    inputExtForOptimize = Path.GetExtension(normalizedInput).ToLowerInvariant();
                }

                // HEIC handling: decode through libheif first when available
                if (isHeicInput && !shouldPreferMagickOutput && outputExtForOptimize != ".heic" && outputExtForOptimize != ".heif" && IsLibHeifDecoderAvailable())
                {
                    // If libheif fails or returns no path, the input stays HEIC and
                    // tempDecodedFile stays null, which later enables the libheif and Magick
                    // retries after FFmpeg fails.
                    var heicDecode = await DecodeHeicViaLibHeifAsync(normalizedInput);
                    if (heicDecode.success && !string.IsNullOrEmpty(heicDecode.decodedPath))
                    {
                        normalizedInput = heicDecode.decodedPath;
                        tempDecodedFile = heicDecode.decodedPath;
                        inputExtForOptimize = Path.GetExtension(normalizedInput).ToLowerInvariant();
                    }
                }

                // Vector input (SVG/EPS/AI): convert via Inkscape
                if (inputExtForOptimize == ".svg" || inputExtForOptimize == ".eps" || inputExtForOptimize == ".ai")
                {
                    if (InkscapeUtility.IsInkscapeInstalled())
                    {
                        // Inkscape takes a bare format name, so ".png" becomes "png".
                        var outputFormat = outputExtForOptimize.TrimStart('.');
                        // With null options, or a VectorDpi of zero or less, the lifted comparison
                        // is false and 300 is used; for example VectorDpi 600 gives 600, and 0
                        // gives 300.
                        var inkscapeOptions = new InkscapeConversionOptions
                        {
                            Dpi = options?.VectorDpi > 0 ? options.VectorDpi : 300,
                            ExportAreaDrawing = options?.VectorExportAreaDrawing ?? false,
                            PlainSvg = options?.VectorPlainSvg ?? false
                        };

                        // Formats Inkscape exports directly are converted in one step; if that
                        // conversion fails, control leaves the whole vector block and continues
                        // into the raster pipeline below with the vector file as input.
                        if (InkscapeUtility.IsOutputFormatSupported(outputFormat))
                        {
                            var inkscapeResult = await InkscapeUtility.ConvertAsync(
                                normalizedInput, outputFormat, outputPath, inkscapeOptions);
                            if (inkscapeResult.success)
                                return (true, string.Empty);
                        }
                        else
                        {
                            // Rasterize to PNG, then route to the target format
                            var tempPng = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");
                            // For targets Inkscape cannot export, it rasterizes to a uniquely
                            // named temporary PNG at the chosen DPI, which then goes through
                            // FFmpeg and GDI+; if rasterizing fails, control continues into the
                            // raster pipeline below.
                            try
                            {
                                var rasterize = await InkscapeUtility.ConvertToPngAsync(
                                    normalizedInput, tempPng, pngDpi: inkscapeOptions.Dpi);
                                if (rasterize.success && File.Exists(tempPng))
                                {
                                    var phase2 = await ConvertImageWithFFmpegAsync(tempPng, outputPath, options);
                                    if (phase2.success)
                                        return phase2;

                                    // The GDI+ result is returned whether it succeeded or not, so
                                    // a failure here ends the call without reaching later
                                    // fallbacks.
                                    return await ConvertWithGdiPlusAsync(tempPng, outputPath, options);
                                }
                            }
                            finally
                            {
                                // The finally block removes the temporary PNG after either return
                                // and after a failed rasterize.
                                try { if (File.Exists(tempPng)) File.Delete(tempPng); } catch { }
                            }
                        }
                    }
                    else
                    {
                        // EPS through Magick (Ghostscript) first; Magick can report success for EPS yet
                        // write nothing, so the output is checked before success is trusted.
                        if (inputExtForOptimize == ".eps" && EnsureMagickNativeLibraryReady())
                        {
                            // EPS goes to Magick only when its native library is ready; the error
                            // part of the result is not used.
                            var (epsMagickOk, _) = await ConvertWithMagickAsync(normalizedInput, outputPath, options);
                            // Success counts only when a non-empty output file exists, since the
                            // Magick result alone is not relied on for EPS.
                            if (epsMagickOk && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                                return (true, string.Empty);
                            // Any empty or partial output is removed so later attempts start
                            // without a leftover file.
                            try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
                        }

                        // First try the embedded preview of EPS/AI files (pure managed, no extra module needed)
                        if (inputExtForOptimize == ".eps" || inputExtForOptimize == ".ai")
                        {
                            // Tried for EPS and AI whether or not the Magick attempt above ran;
                            // the preview's error text is not used.
                            var epsPreview = await TryConvertViaEpsPreviewAsync(normalizedInput, outputPath, options);
                            if (epsPreview.success)
                                return (true, string.Empty);
                        }

                        bool imported = false;
                        // The download prompt appears only inside a WPF application; without one,
                        // imported stays false and the call ends with the module message below.
                        if (DocumentProcessor.HasWpfApplication())
                        {
                            // A declined download throws OperationCanceledException, which the
                            // outer catch filter lets through, so the caller sees an exception
                            // instead of a failure tuple.
                            imported = await PromptInkscapeDownloadAsync();
                            if (!imported)
                                throw new OperationCanceledException("User declined Inkscape download");
                        }

                        // Installation is checked again, because a completed prompt does not by
                        // itself confirm that Inkscape can now be found.
                        if (imported && InkscapeUtility.IsInkscapeInstalled())
                        {
                            var ieOptions = new InkscapeConversionOptions
                            {
                                Dpi = options?.VectorDpi > 0 ? options.VectorDpi : 300,
                                ExportAreaDrawing = options?.VectorExportAreaDrawing ?? false,
                                PlainSvg = options?.VectorPlainSvg ?? false
                            };

                            // Same routing as the installed-Inkscape branch: direct export when
                            // supported, otherwise rasterize to PNG and hand it to FFmpeg, then
                            // GDI+.
                            var outputFormat = outputExtForOptimize.TrimStart('.');
                            if (InkscapeUtility.IsOutputFormatSupported(outputFormat))
                            {
                                var ieResult = await InkscapeUtility.ConvertAsync(normalizedInput, outputFormat, outputPath, ieOptions);
                                // Unlike the installed branch, a failed conversion here does not
                                // fall into the raster pipeline; it ends at the module message
                                // below.
                                if (ieResult.success) return (true, string.Empty);
                            }
                            else
                            {
                                // A fresh GUID name keeps concurrent conversions from sharing the
                                // temporary PNG.
                                var tempPng = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");
                                try
                                {
                                    var pngResult = await InkscapeUtility.ConvertToPngAsync(normalizedInput, tempPng, pngDpi: ieOptions.Dpi);
                                    if (pngResult.success && File.Exists(tempPng))
                                    {
                                        var phase2 = await ConvertImageWithFFmpegAsync(tempPng, outputPath, options);
                                        if (phase2.success) return phase2;

                                        // As in the installed branch, the GDI+ outcome is final
                                        // for this call.
                                        return await ConvertWithGdiPlusAsync(tempPng, outputPath, options);
                                    }
                                }
                                finally
                                {
                                    try { if (File.Exists(tempPng)) File.Delete(tempPng); } catch { }
                                }
                            }
                        }

                        // Reached after every unsuccessful attempt in the no-Inkscape branch,
                        // including a failed conversion after a successful download.
                        return (false, "Vector format conversion requires the Vector Graphics module. Please install it from Settings > Modules.");
                    }
                }

                // PDF output - executed before the Magick checks
                if (outputExtForOptimize == ".pdf")
                {
                    // The single working input becomes a one-page PDF; Task.Run moves the
                    // synchronous call off the caller's thread, and there is no fallback if it
                    // fails.
                    var pdfSuccess = await Task.Run(() => DocumentProcessor.ConvertImagesToPdf(new[] { normalizedInput }, outputPath, "High"));
                    return (pdfSuccess, pdfSuccess ? string.Empty : "PDF conversion failed.");
                }

                // HTML output - executed before the Magick checks
                if (outputExtForOptimize == ".html")
                {
                    // HTML output is generated from the working input with no fallback.
                    var htmlSuccess = await Task.Run(() => GenerateHtmlFromImage(normalizedInput, outputPath));
                    return (htmlSuccess, htmlSuccess ? string.Empty : "HTML conversion failed.");
                }

                // ICO/CUR output - executed before Magick checks
                if (outputExtForOptimize == ".ico")
                {
                    // A successful tuple is passed through as is; on failure a blank error log is
                    // replaced by a generic message.
                    var icoResult = await Task.Run(() => ConvertToIcon(normalizedInput, outputPath, options));
                    return icoResult.success ? icoResult : (false, string.IsNullOrWhiteSpace(icoResult.errorLog) ? "Icon conversion failed." : icoResult.errorLog);
                }
                // Cursor output is handled separately from ICO and reports only a bool, so its
                // failure message is always generic.
                if (outputExtForOptimize == ".cur")
                {
                    var curSuccess = await Task.Run(() => ConvertToCursor(normalizedInput, outputPath));
                    return (curSuccess, curSuccess ? string.Empty : "Cursor conversion failed.");
                }

                // Output encoding must come before camera-RAW / PSD-specific decode stages so we
                // do not pay for the wrong decoders when the target is actually HEIC/AVIF.
                if ((outputExtForOptimize == ".heic" || outputExtForOptimize == ".heif") && IsLibHeifAvailable())
                {
                    // A libheif encode failure does not end the call; control continues to the
                    // AVIF, FFmpeg and later steps.
                    var heicEncode = await ConvertToHeicViaLibHeifAsync(normalizedInput, outputPath, options);
                    if (heicEncode.success)
                        return heicEncode;
                }

                // AVIF output - ImageMagick first when transparency is enabled and the source has alpha.
                var enableAlphaForAvif = options?.EnableTransparency ?? true;
                // Transparency defaults to enabled when options are null, and the alpha test looks
                // at the working input's extension, not at the pixels.
                if (outputExtForOptimize == ".avif" && enableAlphaForAvif && FormatSupportsAlpha(inputExtForOptimize))
                {
                    var avifWithAlpha = await ConvertToAvifViaMagickAsync(normalizedInput, outputPath, options!);
                    if (avifWithAlpha.success)
                    {
                        progress?.Report(100.0);
                        return avifWithAlpha;
                    }
                    // "no-alpha" flows into the general FFmpeg path; other failures try libheif
                    if (avifWithAlpha.error != "no-alpha" && IsLibHeifAv1EncoderAvailable())
                    {
                        // Any Magick failure other than "no-alpha" gets a libheif AV1 attempt; if
                        // that also fails, the general path below still runs.
                        var avifLibHeif = await ConvertToAvifViaLibHeifAsync(normalizedInput, outputPath, options!);
                        if (avifLibHeif.success)
                        {
                            progress?.Report(100.0);
                            return avifLibHeif;
                        }
                    }
                }

                // DDS output - Magick is the authoritative converter for this path.
                if (outputExtForOptimize == ".dds")
                {
                    // DDS output has no fallback: the Magick result is returned as is, and it is
                    // the only step here that also receives the cancellation token.
                    return await ConvertToDdsViaMagickAsync(normalizedInput, outputPath, options!, cancellationToken);
                }

                // Target file size optimization
                if (options?.OptimizeToTargetSize == true && options.TargetSizeKB > 0)
                {
                    // Target-size conversion runs before the RAW and DDS decodes, so it receives
                    // the working input after only the HDR, DjVu and HEIC steps, and its result is
                    // final.
                    return await ConvertImageToTargetSizeAsync(normalizedInput, outputPath, options);
                }

                // 40% marks the end of the early-return targets and the start of the
                // decode-then-convert stages.
                progress?.Report(40.0);

                // Camera RAW: decode through Magick.NET to an intermediate file
                bool isCameraRaw = IsCameraRawFormat(inputExtForOptimize);
                // Records whether the first RAW decode worked; if it did not, a second decode
                // attempt is made after FFmpeg fails.
                bool decodedSuccessfully = false;
                if (isCameraRaw)
                {
                    var rawDecode = await DecodeCameraRawViaMagickAsync(normalizedInput);
                    if (rawDecode.success && !string.IsNullOrEmpty(rawDecode.decodedPath))
                    {
                        normalizedInput = rawDecode.decodedPath;
                        // Tracked apart from tempDecodedFile, and the finally block compares the
                        // two paths so the same file is not deleted twice.
                        tempFile = rawDecode.decodedPath;
                        decodedSuccessfully = true;
                    }
                }

                // DDS input decoder: route DDS decoding through Magick
                if (IsDdsFormat(inputExtForOptimize))
                {
                    // The decoded DDS file replaces the input and its extension, so FFmpeg and the
                    // later fallbacks see a common raster type.
                    var ddsDecode = await DecodeDdsViaMagickAsync(normalizedInput);
                    if (ddsDecode.success && !string.IsNullOrEmpty(ddsDecode.decodedPath))
                    {
                        normalizedInput = ddsDecode.decodedPath;
                        tempDecodedFile = ddsDecode.decodedPath;
                        inputExtForOptimize = Path.GetExtension(normalizedInput).ToLowerInvariant();
                    }
                }

                // Magick.NET first for formats FFmpeg does not decode well
                bool isKnownNonRaster = inputExtForOptimize is ".psd" or ".cur" or ".dng" or ".heic" or ".heif";
                // Uses the current extension, so HEIC that libheif already decoded no longer
                // matches; this mainly catches HEIC where the early decode was skipped or failed,
                // plus PSD, CUR and DNG. A Magick failure falls through to FFmpeg.
                if (isKnownNonRaster && ShouldUseMagickFallback(inputExtForOptimize, outputExtForOptimize))
                {
                    var magickResult = await ConvertWithMagickAsync(normalizedInput, outputPath, options);
                    if (magickResult.success)
                    {
                        progress?.Report(100.0);
                        return magickResult;
                    }
                }

                // General path: FFmpeg with hardware acceleration
                if (options?.UseHardwareAcceleration ?? false)
                {
                    // The trailing true asks FFmpeg for hardware acceleration; on failure, the
                    // plain FFmpeg call below is tried next.
                    var hwResult = await ConvertImageWithFFmpegAsync(normalizedInput, outputPath, options, true);
                    if (hwResult.success)
                    {
                        return (true, string.Empty);
                    }
                }

                // General path: FFmpeg
                progress?.Report(60.0);
                var result = await ConvertImageWithFFmpegAsync(normalizedInput, outputPath, options);
                // Kept for the error messages of the later fallbacks, which replace result with
                // other values.
                var ffmpegError = result.errorMessage;

                if (result.success)
                {
                    // FFmpeg may exit successfully but write a file that does not match the target
                    // format (AVIF, JXL, JPEG 2000). The content is checked and the file deleted
                    // before falling back to Magick, which has dedicated encoders for them.
                    if (!VerifyOutputFormat(outputPath, outputExtForOptimize))
                    {
                        // The mismatched file is removed first, so a failed Magick run does not
                        // leave a wrong-format output behind.
                        try { File.Delete(outputPath); } catch { }
                        if (EnsureMagickNativeLibraryReady())
                        {
                            var (magickOk, magickErr) = await ConvertWithMagickAsync(normalizedInput, outputPath, options);
                            if (magickOk) return (true, string.Empty);
                            // The format is named from the extension, for example ".avif" becomes
                            // "AVIF".
                            return (false, $"FFmpeg could not produce a valid {outputExtForOptimize.TrimStart('.').ToUpper()} file and ImageMagick fallback also failed ({magickErr}).");
                        }
                        return (false, $"FFmpeg could not produce a valid {outputExtForOptimize.TrimStart('.').ToUpper()} file at {outputPath}. The encoder for this format may not be available in your FFmpeg build.");
                    }

                    progress?.Report(100.0);
                    return (true, string.Empty);
                }

                // HEIC handling: libheif decode when the input was not decoded earlier
                if (isHeicInput && tempDecodedFile == null && IsLibHeifDecoderAvailable())
                {
                    // Reached only after FFmpeg failed on an undecoded HEIC input; this decoded
                    // file is local to the block and is deleted by its own finally rather than
                    // through tempDecodedFile.
                    var heicDecode = await DecodeHeicViaLibHeifAsync(normalizedInput);
                    if (heicDecode.success && !string.IsNullOrEmpty(heicDecode.decodedPath))
                    {
                        try
                        {
                            progress?.Report(70.0);
                            // Shortcut for an untouched PNG target: the decoded file is copied as
                            // the output. With null options the lifted comparisons are false, so
                            // the shortcut needs explicit Original and KeepOriginal settings.
                            if (outputExtForOptimize == ".png" && 
                               (options?.Resize == ImageConversionOptions.ResizeMode.Original) &&
                               (options?.ColorMode == ImageConversionOptions.ColorHandling.KeepOriginal) &&
                               (options?.ApplySharpen != true))
                            {
                                File.Copy(heicDecode.decodedPath, outputPath, true);
                                // An empty copy is not treated as success; the FFmpeg and GDI+
                                // attempts below still run and overwrite it.
                                if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                                {
                                    progress?.Report(100.0);
                                    return (true, string.Empty);
                                }
                            }

                            var heicFf = await ConvertImageWithFFmpegAsync(heicDecode.decodedPath, outputPath, options);
                            if (heicFf.success)
                            {
                                progress?.Report(100.0);
                                return (true, string.Empty);
                            }
                            var heicGdi = await ConvertWithGdiPlusAsync(heicDecode.decodedPath, outputPath, options);
                            if (heicGdi.success)
                            {
                                progress?.Report(100.0);
                                return (true, string.Empty);
                            }
                            // Only the FFmpeg error is reported, even though GDI+ also failed.
                            return (false, $"HEIC decoding succeeded but conversion to {outputExtForOptimize} failed. FFmpeg: {heicFf.errorMessage}");
                        }
                        finally
                        {
                            try
                            {
                                if (File.Exists(heicDecode.decodedPath))
                                    File.Delete(heicDecode.decodedPath);
                            }
                            catch { }
                        }
                    }
                }

                // HEIC through ImageMagick.NET when libheif could not decode it
                if (isHeicInput && tempDecodedFile == null && ShouldUseMagickFallback(inputExtForOptimize, outputExtForOptimize))
                {
                    // Magick gets HEIC only when libheif was unavailable or failed here as well,
                    // since a successful late decode always returns from its block.
                    var magickHeic = await ConvertWithMagickAsync(normalizedInput, outputPath, options);
                    if (magickHeic.success)
                    {
                        progress?.Report(100.0);
                        return magickHeic;
                    }
                }

                // HEIC input that no decoder could handle
                if (isHeicInput && tempDecodedFile == null)
                {
                    // Any HEIC input still here stops, so the WebP, Magick and GDI+ steps below
                    // never see an undecoded HEIC file.
                    return (false, $"HEIC/HEIF decoding failed. FFmpeg error: {result.errorMessage}");
                }

                // WebP output: encode via ImageSharp, with a PNG fallback
                if (outputExtForOptimize == ".webp")
                {
                    try
                    {
                        // WebP output is encoded with ImageSharp, because FFmpeg has already
                        // failed to write it by this point.
                        using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(normalizedInput);
                        
                        // Quality comes from CompressionLevel when custom compression is on,
                        // otherwise from the preset; for example High gives 90, and null options
                        // keep 75.
                        int webpQuality = 75;
                        if (options != null)
                        {
                            if (options.UseCustomCompression)
                            {
                                webpQuality = options.CompressionLevel;
                            }
                            else
                            {
                                webpQuality = options.Quality switch
                                {
                                    ImageConversionOptions.QualityLevel.Low => 50,
                                    ImageConversionOptions.QualityLevel.Medium => 75,
                                    ImageConversionOptions.QualityLevel.High => 90,
                                    ImageConversionOptions.QualityLevel.Lossless => 100,
                                    _ => 75
                                };
                            }
                        }

                        var encoder = new SixLabors.ImageSharp.Formats.Webp.WebpEncoder
                        {
                            Quality = webpQuality
                        };

                        // FileMode.Create truncates any earlier output, such as a partial file
                        // left by the failed FFmpeg run.
                        using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                        {
                            image.Save(fs, encoder);
                        }

                        // An empty output counts as failure and drops to the PNG fallback without
                        // an exception.
                        if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                        {
                            progress?.Report(100.0);
                            return (true, string.Empty);
                        }
                    }
                    catch (Exception)
                    {
                        // If ImageSharp fails to encode WebP, fall back to a PNG below.
                    }

                    // Save a PNG alongside the requested output
                    var fallbackPath = Path.ChangeExtension(outputPath, ".png");
                    // The fallback writes beside the requested file with a .png extension, for
                    // example "out.webp" becomes "out.png"; even when it works, the call reports
                    // failure because no WebP was made.
                    var webpFfmpegResult = await ConvertImageWithFFmpegAsync(normalizedInput, fallbackPath, options);
                    
                    if (webpFfmpegResult.success)
                    {
                        return (false, $"WebP encoding failed. A PNG alternative was saved but the requested WebP format could not be produced.");
                    }

                    // Absolute final fallback: GDI+ to PNG
                    var gdiResult = await ConvertWithGdiPlusAsync(normalizedInput, fallbackPath, options);
                    if (gdiResult.success)
                    {
                        return (false, $"WebP encoding failed. A PNG alternative was saved but the requested WebP format could not be produced.");
                    }

                    // Both fallbacks failed, so the FFmpeg error from the main attempt is the one
                    // reported.
                    return (false, $"WebP conversion failed and PNG fallback also failed. Error: {ffmpegError}");
                }

                // WebP input that FFmpeg could not convert is decoded with ImageSharp to a
                // temporary PNG, which is then converted again.
                if (inputExtForOptimize == ".webp")
                {
                    try
                    {
                        // The "N" GUID format gives 32 hex digits without hyphens, so each call
                        // uses its own temporary file name.
                        string tempWebpDecodeOutput = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"selmelia_webp_{System.Guid.NewGuid():N}.png");
                        using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(normalizedInput);
                        using (var fs = new FileStream(tempWebpDecodeOutput, FileMode.Create, FileAccess.Write))
                        {
                            image.Save(fs, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                        }
                        
                        if (File.Exists(tempWebpDecodeOutput) && new FileInfo(tempWebpDecodeOutput).Length > 0)
                        {
                            // For a PNG target the decoded file is moved onto outputPath with
                            // overwrite, so no second FFmpeg pass is needed and the temporary file
                            // is used up by the move.
                            if (outputExtForOptimize == ".png")
                            {
                                // PNG output from WebP input: the decoded PNG is the result
                                File.Move(tempWebpDecodeOutput, outputPath, true);
                                progress?.Report(100.0);
                                return (true, string.Empty);
                            }

                            var ffmpegAfterWebpDecode = await ConvertImageWithFFmpegAsync(tempWebpDecodeOutput, outputPath, options);
                            // The temporary PNG is deleted right after FFmpeg, whether or not
                            // FFmpeg succeeded.
                            try { File.Delete(tempWebpDecodeOutput); } catch { }
                            
                            if (ffmpegAfterWebpDecode.success)
                            {
                                progress?.Report(100.0);
                                return (true, string.Empty);
                            }
                        }
                        else
                        {
                            // An empty decode result is removed before the failure return below.
                            try { if (File.Exists(tempWebpDecodeOutput)) File.Delete(tempWebpDecodeOutput); } catch { }
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore and fall back
                    }
                    
                    // Every failure in the WebP-input block ends the call here, so Magick and GDI+
                    // are never tried for WebP input.
                    return (false, $"WebP input decoding failed. Error: {ffmpegError}");
                }

                // If input is a camera RAW that could not be decoded above, retry the Magick.NET RAW decode
                bool rawFormatDetected = isCameraRaw;
                // Keeps the second RAW decode error for the final RAW message; it stays empty when
                // no retry was made.
                string safeMagickError = string.Empty;
                // The retry runs only if the first Magick RAW decode did not succeed.
                if (rawFormatDetected && !decodedSuccessfully)
                {
                    var magickRawToRaw = await DecodeCameraRawViaMagickAsync(normalizedInput);
                    if (magickRawToRaw.success && !string.IsNullOrEmpty(magickRawToRaw.decodedPath))
                    {
                        try
                        {
                            progress?.Report(70.0);
                            // Same untouched-PNG shortcut as the HEIC path: the decoded file is
                            // copied directly, and null options never take it.
                            if (outputExtForOptimize == ".png" &&
                               (options?.Resize == ImageConversionOptions.ResizeMode.Original) &&
                               (options?.ColorMode == ImageConversionOptions.ColorHandling.KeepOriginal) &&
                               (options?.ApplySharpen != true))
                            {
                                File.Copy(magickRawToRaw.decodedPath, outputPath, true);
                                if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                                {
                                    progress?.Report(100.0);
                                    return (true, string.Empty);
                                }
                            }

                            // FFmpeg and then GDI+ convert the decoded file; the finally block
                            // below removes it after any of these returns.
                            var rawFf = await ConvertImageWithFFmpegAsync(magickRawToRaw.decodedPath, outputPath, options);
                            if (rawFf.success)
                            {
                                progress?.Report(100.0);
                                return (true, string.Empty);
                            }
                            var rawGdi = await ConvertWithGdiPlusAsync(magickRawToRaw.decodedPath, outputPath, options);
                            if (rawGdi.success)
                            {
                                progress?.Report(100.0);
                                return (true, string.Empty);
                            }
                            return (false, $"Camera RAW decoding succeeded, but conversion to {outputExtForOptimize} failed. FFmpeg: {rawFf.errorMessage}");
                        }
                        finally
                        {
                            try
                            {
                                if (File.Exists(magickRawToRaw.decodedPath))
                                    File.Delete(magickRawToRaw.decodedPath);
                            }
                            catch { }
                        }
                    }
                    // Reached only when the retry decode failed, because every path through the
                    // successful branch returns.
                    safeMagickError = magickRawToRaw.error ?? string.Empty;
                }

                // Every camera RAW input that reaches this point stops here, including one whose
                // first decode worked but whose FFmpeg conversion failed, so the general Magick
                // and GDI+ fallbacks are not tried for RAW.
                if (rawFormatDetected)
                {
                    // The Magick clause is appended only when a non-blank retry error was
                    // captured.
                    return (false, $"Camera RAW format ({inputExtForOptimize.ToUpper()}) conversion failed. FFmpeg and the Magick.NET RAW fallback could not decode this file. FFmpeg error: {result.errorMessage} {(!string.IsNullOrWhiteSpace(safeMagickError) ? $"Magick.NET error: {safeMagickError}" : string.Empty)}");
                }

                // Fallback via Magick.NET for formats FFmpeg could not convert
                if (ShouldUseMagickFallback(inputExtForOptimize, outputExtForOptimize))
                {
                    // General Magick fallback for pairs it is configured to handle; on failure
                    // control continues to the vector check and GDI+.
                    var magickResult = await ConvertWithMagickAsync(normalizedInput, outputPath, options);
                    if (magickResult.success)
                    {
                        progress?.Report(100.0);
                        return magickResult;
                    }
                }

                // Vector formats (EPS/AI/PS/EMF/WMF) without Inkscape
                if (inputExtForOptimize is ".eps" or ".ai" or ".ps" or ".emf" or ".wmf")
                {
                    // EPS and AI get the embedded-preview attempt again here, since they can reach
                    // this point when Inkscape was installed but its conversion failed.
                    if (inputExtForOptimize == ".eps" || inputExtForOptimize == ".ai")
                    {
                        var epsPreview = await TryConvertViaEpsPreviewAsync(normalizedInput, outputPath, options);
                        if (epsPreview.success)
                            return (true, string.Empty);
                    }

                    // PS, EMF and WMF, and EPS or AI without a usable preview, end here without a
                    // GDI+ attempt.
                    return (false, $"Vector format ({inputExtForOptimize.TrimStart('.').ToUpper()}) conversion failed. Install the Vector Graphics module (Inkscape) from Settings > Modules for vector format support. FFmpeg error: {ffmpegError}");
                }

                // Targets that GDI+ cannot encode
                if (outputExtForOptimize is ".heic" or ".heif" or ".avif" or ".jxl")
                {
                    // These targets skip the GDI+ step and end with the codec hint plus the FFmpeg
                    // error.
                    return (false, $"{outputExtForOptimize.TrimStart('.').ToUpper()} conversion failed. FFmpeg with the required codec (libx265/libheif for HEIC, libaom-av1 for AVIF, libjxl for JXL) is needed. FFmpeg error: {ffmpegError}");
                }

                // GDI+ is the last resort; its own error is passed through when present, and a
                // blank error is replaced by the FFmpeg-based message.
                var chainResult = await ConvertWithGdiPlusAsync(normalizedInput, outputPath, options);
                if (!chainResult.success && string.IsNullOrWhiteSpace(chainResult.error))
                {
                    return (false, $"Image conversion failed after FFmpeg and GDI+ fallbacks. FFmpeg error: {ffmpegError}");
                }
                return chainResult;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter also lets derived types such as TaskCanceledException through, so
                // cancellation and a declined download surface as exceptions while any other
                // exception becomes an error tuple.
                return (false, $"Image conversion error: {ex.Message}");
            }
            finally
            {
                // Clean up our temporary files if they exist
                if (!string.IsNullOrEmpty(tempDecodedFile))
                {
                    // Runs on every return and exception path; deletion errors are swallowed so
                    // cleanup cannot change the result.
                    try { if (File.Exists(tempDecodedFile)) File.Delete(tempDecodedFile); } catch { }
                }
                // The case-insensitive comparison avoids a second delete when both locals hold the
                // same path.
                if (!string.IsNullOrEmpty(tempFile) && !string.Equals(tempFile, tempDecodedFile, StringComparison.OrdinalIgnoreCase))
                {
                    try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                }
                // Disposal comes last, after the temporary decode files have been removed.
                hdrPreProcess?.Dispose();
            }
        }

        // The WPF types stay in this method, so ConvertImageAsync also runs where the WPF
        // assemblies are not loaded (the CLI on hosts without the desktop runtime).
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Task<bool> PromptInkscapeDownloadAsync()
        {
            // Called only after DocumentProcessor.HasWpfApplication() returns true, with the main
            // window as owner; the caller reads the returned bool as whether the module was
            // imported, and false turns into a cancellation exception.
            return ModuleDownloadHelper.DownloadModuleWithBannerAsync(
                Application.Current.MainWindow,
                ModuleManager.ModuleType.Inkscape,
                EmailSender.T("Vector Graphics"),
                EmailSender.T("Vector format conversion requires additional files"));
        }
    }
}
