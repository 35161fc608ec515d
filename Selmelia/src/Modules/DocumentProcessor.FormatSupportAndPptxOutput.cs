/*
 * Decides which input and output extensions the converter accepts, extracts embedded images into a
 * folder beside the output, combines images into one PDF or HTML page, and builds PPTX and PPSX
 * output. Extensions are normalized to a lower-case dotted form before they are looked up in the
 * format tables. PPSX output is first built as a PPTX staging file by the PPTX handler, then
 * copied and given the slideshow package type. Failures are returned as false or as an error
 * string, and per-image failures while saving HTML images are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using HtmlAgilityPack;

namespace Selmelia.Modules
{
    // Format checks, image extraction entry points and the PPTX/PPSX output handlers that
    // ConvertDocumentAsync, the route planner and the document tab call.
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Markdown outputs are matched through this set in IsConversionSupported, after the output
        /// tables have been checked.
        /// </summary>
        private static readonly HashSet<string> MarkdownExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".md", ".markdown", ".mdown", ".mkd"
        };

        /// <summary>
        /// Containers whose embedded images ExtractImagesAsync reads. Any other input reaches
        /// extraction only if it is an image file itself.
        /// </summary>
        private static readonly HashSet<string> ImageContainerExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".pdf", ".docx", ".odt", ".pptx", ".xlsx", ".rtf"
        };

        private static bool IsMarkdownExtension(string ext)
        {
            // A blank extension counts as not Markdown, so the set is never queried with it.
            return !string.IsNullOrWhiteSpace(ext) && MarkdownExtensions.Contains(ext);
        }

        private static bool IsImageExtension(string ext)
        {
            // A match in either image table is enough.
            return !string.IsNullOrWhiteSpace(ext) && (ImageExtensions.Contains(ext) || ImageInputExtensions.Contains(ext));
        }

        /// <summary>
        /// True when ConvertDocumentAsync has a handler that writes outputExt. Extensions are taken
        /// with or without the leading dot, in any case; ".text" counts as ".txt".
        /// </summary>
        public static bool IsConversionSupported(string inputExt, string outputExt)
        {
            // Examples: " PDF" becomes ".pdf" and "text" becomes ".txt". A blank value becomes "",
            // which the next check rejects.
            inputExt = NormalizeDocumentExtension(inputExt);
            outputExt = NormalizeDocumentExtension(outputExt);
            if (inputExt.Length == 0 || outputExt.Length == 0)
            {
                return false;
            }

            // The block list wins over every rule below, including the Inkscape pairs.
            if (IncompatibleFormats.TryGetValue(inputExt, out var blocked) &&
                blocked.Contains(outputExt, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only this rule depends on the pair. The tables below look at the output extension
            // alone.
            if (InkscapeInputFormats.Contains(inputExt) && InkscapeOutputFormats.Contains(outputExt))
            {
                return true;
            }

            // The input extension is not checked here. Any input that is not blocked counts as
            // supported when the output appears in one of these tables or is a Markdown extension.
            return SupportedDocumentOutputExtensions.Contains(outputExt)
                || StructuredDataOutputs.Contains(outputExt)
                || GisOutputs.Contains(outputExt)
                || DocumentEBookOutputs.Contains(outputExt)
                || PageRenderImageOutputs.Contains(outputExt)
                || IsMarkdownExtension(outputExt);
        }

        private static string NormalizeDocumentExtension(string ext)
        {
            if (string.IsNullOrWhiteSpace(ext))
            {
                return string.Empty;
            }

            // Trimming and lower-casing come first so that the dot check and the ".text" alias
            // also work on input such as " .TEXT ".
            ext = ext.Trim().ToLowerInvariant();
            if (!ext.StartsWith("."))
            {
                ext = "." + ext;
            }

            return ext == ".text" ? ".txt" : ext;
        }

        /// <summary>
        /// Extracts the embedded images of a document into "&lt;name&gt;_images" under
        /// outputDirectory (the input's folder when blank). Succeeds only when at least one image
        /// file was written; an empty images folder is removed again.
        /// </summary>
        public static async Task<(bool success, string outputPath, string error)> ExtractImagesFromDocumentAsync(
            string inputPath,
            string outputDirectory,
            ConversionOptions? options = null,
            IProgress<double>? progress = null,
            CancellationToken ct = default)
        {
            // A missing file is reported before the extension check, so the error names the path.
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return (false, string.Empty, $"Input file not found: {inputPath}");
            }

            // ExtractImagesAsync reads these containers and copies any other input as an image,
            // so only image files are let through besides them.
            string inputExt = Path.GetExtension(inputPath).ToLowerInvariant();
            // Image-like extensions from either image table, or from the extracted-image table,
            // pass as well as the containers.
            if (!ImageContainerExtensions.Contains(inputExt) && !IsImageExtension(inputExt) && !ExtractedImageExtensions.Contains(inputExt))
            {
                return (false, string.Empty, $"Image extraction is not supported for {inputExt} files.");
            }

            // Cancellation is checked before any folder is created.
            ct.ThrowIfCancellationRequested();
            progress?.Report(0);

            // With a blank outputDirectory, "C:\docs\report.pdf" gives "C:\docs\report_images".
            // GetDirectoryName returns null for a root path, which is why the next line falls back
            // to an empty base.
            string baseDirectory = string.IsNullOrWhiteSpace(outputDirectory) ? Path.GetDirectoryName(inputPath) : outputDirectory;
            string imagesFolder = Path.Combine(baseDirectory ?? string.Empty, Path.GetFileNameWithoutExtension(inputPath) + "_images");

            // ct is not passed to ExtractImagesAsync, so a cancellation is only noticed after it
            // returns.
            bool extracted = await ExtractImagesAsync(inputPath, imagesFolder);
            ct.ThrowIfCancellationRequested();

            // The files on disk are counted because a true result alone does not show that any
            // image was written.
            int imageCount = CountExtractedImageFiles(imagesFolder);
            if (!extracted || imageCount == 0)
            {
                // An empty folder is cleaned up. The message tells a failed run apart from a
                // successful run that found no images.
                TryDeleteDirectoryIfEmpty(imagesFolder);
                return (false, string.Empty, extracted
                    ? $"No images were found in {Path.GetFileName(inputPath)}."
                    : $"Image extraction failed for {Path.GetFileName(inputPath)}.");
            }

            progress?.Report(100);
            return (true, imagesFolder, string.Empty);
        }

        /// <summary>
        /// Combines several images into one PDF (one page per image) or one HTML page.
        /// </summary>
        public static async Task<(bool success, string error)> CombineImagesAsync(
            string[] imagePaths,
            string outputPath,
            ConversionOptions? options,
            IProgress<double>? progress = null,
            CancellationToken ct = default)
        {
            if (imagePaths == null || imagePaths.Length == 0)
            {
                return (false, "No images to combine.");
            }

            string outputExt = Path.GetExtension(outputPath).ToLowerInvariant();
            // Quality travels as the enum member's name, with High when no options are given.
            string quality = (options?.Quality ?? ConversionOptions.DocumentQuality.High).ToString();
            progress?.Report(0);

            // The token passed to Task.Run only stops work that has not started yet. An extension
            // other than .pdf, .html or .htm yields false without touching any file.
            bool success = await Task.Run(() => outputExt switch
            {
                ".pdf" => ConvertImagesToPdf(imagePaths, outputPath, quality,
                    compression: options?.Compression ?? ConversionOptions.CompressionLevel.Medium),
                ".html" or ".htm" => ConvertImagesToHtml(imagePaths, outputPath, quality),
                _ => false
            }, ct);

            if (!success)
            {
                // The message tells a failed supported format apart from an unsupported one.
                return (false, outputExt is ".pdf" or ".html" or ".htm"
                    ? $"The images could not be combined into {outputExt}."
                    : $"Combining images into {outputExt} is not supported.");
            }

            progress?.Report(100);
            return (true, string.Empty);
        }

        /// <summary>
        /// Saves the images that an HTML document references (files beside it, data URIs, web
        /// addresses) into the images folder. Images that cannot be read are skipped.
        /// </summary>
        private static void ExtractHtmlImages(string inputPath, string htmlContent, string outputPath, string imagesFolder,
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize)
        {
            try
            {
                var document = new HtmlDocument();
                document.LoadHtml(htmlContent ?? string.Empty);
                // HtmlAgilityPack's SelectNodes returns null, not an empty collection, when
                // nothing matches.
                var imageNodes = document.DocumentNode.SelectNodes("//img");
                if (imageNodes == null)
                {
                    return;
                }

                // The images folder is set up only when the HTML contains at least one img tag.
                var imagesDir = EnsureImagesFolder(outputPath, imagesFolder);
                string baseDirectory = Path.GetDirectoryName(inputPath);
                int index = 0;

                foreach (var imgNode in imageNodes)
                {
                    try
                    {
                        // GetPreferredImageSource chooses which attribute of the tag to load from.
                        // Relative sources resolve against the HTML file's folder.
                        string src = GetPreferredImageSource(imgNode);
                        using var image = LoadImageFromSource(src, baseDirectory);
                        if (image == null)
                        {
                            continue;
                        }

                        // The index grows only for images that loaded. With three tags where the
                        // second fails, the saved names are numbered 1 and 2.
                        index++;
                        string targetPath = Path.Combine(imagesDir, DeriveEmbeddedImageName(src, index));
                        var output = watermarkEnabled
                            ? ApplyWatermark(image, watermarkText, watermarkPosition, watermarkOpacity, watermarkSize)
                            : image;
                        // The saved format follows the extension of the derived target name.
                        output.Save(targetPath, GetImageFormat(targetPath));
                    }
                    catch (Exception)
                    {
                        // Skip images that cannot be read or written
                    }
                }
            }
            catch (Exception)
            {
                // Image extraction never stops the text conversion
            }
        }

        private static bool HandlePptxOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality,
            ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages,
            ConversionOptions? conversionOptions = null)
        {
            // .pptx is copied as is, and .ppsx/.potx are copied and then retyped as presentations.
            // .ppt/.pps and .odp go through LibreOffice, and PDF pages become image slides. Every
            // other input goes through the text-based builder.
            bool conversionSucceeded = inputExt switch
            {
                ".pptx" => CopyFileForStage(inputPath, outputPath),
                ".ppsx" or ".potx" => CopyFileForStage(inputPath, outputPath) && ChangePresentationPackageType(outputPath, PresentationDocumentType.Presentation),
                ".ppt" or ".pps" => ConvertPptToPptxViaLibreOffice(inputPath, outputPath),
                ".odp" => ConvertOdpToPptxViaLibreOffice(inputPath, outputPath, conversionOptions),
                ".pdf" => ConvertPdfToPptxWithImages(inputPath, outputPath, tempFolder, optimizeImages, quality),
                _ => CreatePresentationStageFromText(inputPath, inputExt, outputPath, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages)
            };

            if (!conversionSucceeded)
            {
                // A failure is logged here and reported to the caller as false.
                ConversionErrorHandler.LogError("PPTX Output", new InvalidOperationException($"Unable to build a PPTX presentation from {inputExt}."), true);
            }

            return conversionSucceeded;
        }

        private static bool HandlePpsxOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality,
            ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages,
            ConversionOptions? conversionOptions = null)
        {
            // The staging file has a fixed name inside the temp folder and is left there after the
            // copy.
            var tempPptxPath = Path.Combine(tempFolder, "selmelia_ppsx_stage.pptx");

            // The PPSX route reuses every PPTX input route, so both handlers accept the same
            // inputs.
            if (!HandlePptxOutput(inputPath, inputExt, tempPptxPath, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions))
            {
                ConversionErrorHandler.LogError("PPSX Output", new InvalidOperationException($"Unable to build a slideshow staging file from {inputExt}."), true);
                return false;
            }

            // A slideshow is the same package with the slideshow content type on its main part.
            return CopyFileForStage(tempPptxPath, outputPath)
                && ChangePresentationPackageType(outputPath, PresentationDocumentType.Slideshow);
        }

        private static bool ChangePresentationPackageType(string path, PresentationDocumentType documentType)
        {
            try
            {
                // The package is opened for writing. Disposing it saves the changed content type
                // before the size check runs.
                using (var presentation = PresentationDocument.Open(path, true))
                {
                    presentation.ChangeDocumentType(documentType);
                }

                // Success also requires that a non-empty file exists after saving.
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch (Exception ex)
            {
                ConversionErrorHandler.LogError("Presentation Output", ex, true);
                return false;
            }
        }
    }
}
