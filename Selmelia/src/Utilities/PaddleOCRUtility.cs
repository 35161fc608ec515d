using System.IO;
using System.Text;
using SixLabors.ImageSharp;

namespace Selmelia.Utilities
{
    public static class PaddleOCRUtility
    {
        /// <summary>
        /// One lock guards creating both services and disposing them in DisposeEngine, so a dispose
        /// can never interleave with a half-built instance.
        /// </summary>
        private static readonly object _serviceLock = new();
        private static OnnxOcrService? _ocrService;
        private static OnnxOcrPreprocessing? _preprocessingService;

        /// <summary>
        /// Double-checked lazy creation: the unlocked null test skips the lock once the service
        /// exists, and the ??= inside the lock stops two racing threads from each building one.
        /// </summary>
        private static OnnxOcrService OcrService
        {
            get
            {
                if (_ocrService == null)
                {
                    lock (_serviceLock)
                    {
                        // Rechecked under the lock because another thread may have created the
                        // service between the outer test and taking the lock.
                        _ocrService ??= new OnnxOcrService();
                    }
                }
                return _ocrService;
            }
        }

        private static OnnxOcrPreprocessing PreprocessingService
        {
            get
            {
                if (_preprocessingService == null)
                {
                    lock (_serviceLock)
                    {
                        // Same double-checked pattern as OcrService; the preprocessing models are
                        // loaded only when orientation or unwarping is first requested.
                        _preprocessingService ??= new OnnxOcrPreprocessing();
                    }
                }
                return _preprocessingService;
            }
        }

        /// <summary>
        /// Check if the default OCR models are installed.
        /// </summary>
        /// <param name="tier">Legacy tier parameter. Models are managed by language group instead.</param>
        /// <returns>True if the default OCR models are installed.</returns>
        public static bool IsPaddleOCRInstalled(OCRModelTier tier = OCRModelTier.Lite)
        {
            // The tier argument is ignored; every tier value gives the same answer.
            return OcrModelManager.Instance.IsDefaultModelInstalled();
        }

        /// <summary>
        /// Get the currently installed OCR tier (if any).
        /// </summary>
        /// <returns>The installed tier, or null if none.</returns>
        public static OCRModelTier? GetInstalledTier()
        {
            // Only Lite can be reported, so this returns Lite or null and never any other tier.
            if (IsPaddleOCRInstalled(OCRModelTier.Lite))
            {
                return OCRModelTier.Lite;
            }

            return null;
        }

        /// <summary>
        /// Alias for GetInstalledTier for backwards compatibility.
        /// </summary>
        public static OCRModelTier? GetFirstInstalledTier()
        {
            return GetInstalledTier();
        }

        /// <summary>
        /// Check if any OCR model is installed.
        /// </summary>
        public static bool IsAnyOCRModelInstalled()
        {
            return GetFirstInstalledTier() != null;
        }

        /// <summary>
        /// Get the OCR installation path.
        /// </summary>
        public static string GetOCRInstallPath()
        {
            return OcrModelManager.Instance.BasePath;
        }

        /// <summary>
        /// Get the PaddleOCR package download URL (for backwards compatibility).
        /// </summary>
        /// <param name="tier">The model tier.</param>
        /// <returns>Always an empty string.</returns>
        public static string GetPackageDownloadUrl(OCRModelTier tier)
        {
            return string.Empty;
        }

        /// <summary>
        /// Get package size description for UI.
        /// </summary>
        /// <param name="tier">The model tier.</param>
        /// <returns>Human-readable size string.</returns>
        public static string GetPackageSizeDescription(OCRModelTier tier = OCRModelTier.Lite)
        {
            return OcrModelManager.GetDownloadSizeDescription();
        }

        /// <summary>
        /// Get list of available languages for OCR.
        /// </summary>
        /// <returns>List of (code, name, size) tuples.</returns>
        public static List<(string Code, string DisplayName, string Size)> GetAvailableLanguages()
        {
            var languages = new List<(string, string, string)>();
            var manager = OcrModelManager.Instance;

            foreach (var langInfo in OcrModelManager.LanguageGroups)
            {
                // An installed group shows "Installed" in the size column instead of its
                // approximate download size.
                string size = manager.IsLanguageModelInstalled(langInfo.Group) ? "Installed" : langInfo.ApproxSize;
                // Code is the enum name of the group, so it can be parsed back with Enum.TryParse
                // as IsLanguageInstalled does.
                languages.Add((
                    langInfo.Group.ToString(),
                    $"{langInfo.DisplayName} ({langInfo.Languages})",
                    size
                ));
            }

            return languages;
        }

        /// <summary>
        /// Map Selmelia language code to OCR language group.
        /// </summary>
        /// <param name="selmeliaLanguage">Selmelia language code.</param>
        /// <returns>OcrLanguageGroup value.</returns>
        public static string MapToOCRLanguage(string selmeliaLanguage)
        {
            return OcrModelManager.GetLanguageGroupForLocale(selmeliaLanguage).ToString();
        }

        /// <summary>
        /// Check if recognition models for a language group are installed.
        /// </summary>
        /// <param name="languageCode">Language code (en, zh-hans, etc.)</param>
        /// <returns>True if all recognition model files exist.</returns>
        public static bool IsLanguageInstalled(string languageCode)
        {
            // Accepts either an enum group name (as returned by GetAvailableLanguages) or a locale
            // code; the enum parse is tried first, ignoring case.
            if (Enum.TryParse<OcrLanguageGroup>(languageCode, ignoreCase: true, out var parsedGroup))
            {
                return OcrModelManager.Instance.IsLanguageModelInstalled(parsedGroup);
            }

            // Anything that is not a group name is resolved as a locale.
            var group = OcrModelManager.GetLanguageGroupForLocale(languageCode);
            return OcrModelManager.Instance.IsLanguageModelInstalled(group);
        }

        /// <summary>
        /// Extract text from an image or PDF using OCR.
        /// </summary>
        /// <param name="inputPath">Path to the input image or PDF.</param>
        /// <param name="languageCode">Language code (en, zh-hans, zh-hant, ja).</param>
        /// <param name="tier">OCR model tier to use.</param>
        /// <param name="useOrientationCorrection">Enable document orientation correction for rotated documents.</param>
        /// <param name="useDocumentUnwarping">Enable document unwarping for curved/distorted documents.</param>
        /// <returns>Task with result containing success status, error message, or extracted text.</returns>
        public static async Task<(bool Success, string Error, string Text)> ExtractTextAsync(
            string inputPath,
            string languageCode = "en",
            OCRModelTier tier = OCRModelTier.Lite,
            bool useOrientationCorrection = false,
            bool useDocumentUnwarping = false)
        {
            // The tier is ignored; only the language group chosen from the locale affects the
            // result.
            var languageGroup = OcrModelManager.GetLanguageGroupForLocale(languageCode);
            return await ExtractTextAsync(inputPath, languageGroup, useOrientationCorrection, useDocumentUnwarping);
        }

        /// <summary>
        /// Extract text from an image or PDF using OCR.
        /// </summary>
        /// <param name="inputPath">Path to the input image or PDF.</param>
        /// <param name="languageGroup">Language group to use for OCR.</param>
        /// <param name="useOrientationCorrection">Enable document orientation correction for rotated documents.</param>
        /// <param name="useDocumentUnwarping">Enable document unwarping for curved/distorted documents.</param>
        /// <returns>Task with result containing success status, error message, or extracted text.</returns>
        public static async Task<(bool Success, string Error, string Text)> ExtractTextAsync(
            string inputPath,
            OcrLanguageGroup languageGroup,
            bool useOrientationCorrection = false,
            bool useDocumentUnwarping = false)
        {
            // Checked before the file, so a missing model is reported even when the path is also
            // wrong.
            if (!OcrModelManager.Instance.IsReadyForLanguage(languageGroup))
            {
                return (false, "OCR models are not installed. Please download the OCR module from settings.", string.Empty);
            }

            if (!File.Exists(inputPath))
            {
                return (false, $"Input file not found: {inputPath}", string.Empty);
            }

            // Only a .pdf extension is routed to the page renderer; every other extension is
            // handed to the image loader, which decides whether it can read it.
            var extension = Path.GetExtension(inputPath).ToLowerInvariant();

            try
            {
                // Handle PDF input - extract each page to image first
                if (extension == ".pdf")
                {
                    return await ExtractTextFromPdfAsync(
                        inputPath,
                        languageGroup,
                        useOrientationCorrection,
                        useDocumentUnwarping);
                }

                // Handle image input (PNG, JPG, JPEG, BMP, TIFF)
                return await ExtractTextFromImageAsync(
                    inputPath,
                    languageGroup,
                    useOrientationCorrection,
                    useDocumentUnwarping);
            }
            catch (OcrNotInstalledException ex)
            {
                // The install exception message is passed through unprefixed so the user sees the
                // install instruction as is; every other failure is prefixed "OCR failed:".
                return (false, ex.Message, string.Empty);
            }
            catch (Exception ex)
            {
                return (false, $"OCR failed: {ex.Message}", string.Empty);
            }
        }

        /// <summary>
        /// Extract text from a PDF by processing each page.
        /// </summary>
        private static async Task<(bool Success, string Error, string Text)> ExtractTextFromPdfAsync(
            string pdfPath,
            OcrLanguageGroup langGroup,
            bool useOrientationCorrection,
            bool useDocumentUnwarping)
        {
            var combinedText = new StringBuilder();
            // A fresh GUID folder per call keeps concurrent conversions from overwriting each
            // other's page images.
            string tempFolder = Path.Combine(Path.GetTempPath(), $"ocr_pdf_{Guid.NewGuid():N}");

            try
            {
                Directory.CreateDirectory(tempFolder);

                // Get PDF page count using PdfiumViewer
                using var pdfDocument = PdfiumViewer.PdfDocument.Load(pdfPath);
                int pageCount = pdfDocument.PageCount;

                for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                {
                    // Page files are numbered from 1 to match the "--- Page N ---" headers.
                    string pageImagePath = Path.Combine(tempFolder, $"page_{pageIndex + 1}.png");

                    // Render page to image
                    using (var pageImage = pdfDocument.Render(pageIndex, 300, 300, PdfiumViewer.PdfRenderFlags.Transparent))
                    {
                        // Rendered at 300 DPI; a US Letter page of 8.5 x 11 in becomes about 2550
                        // x 3300 pixels.
                        pageImage.Save(pageImagePath, System.Drawing.Imaging.ImageFormat.Png);
                    }

                    // Process the page image
                    var (pageSuccess, _, pageText) = await ExtractTextFromImageAsync(
                        pageImagePath,
                        langGroup,
                        useOrientationCorrection,
                        useDocumentUnwarping);

                    // A failed or blank page is skipped silently and its error dropped, so one bad
                    // page does not fail the whole PDF.
                    if (pageSuccess && !string.IsNullOrWhiteSpace(pageText))
                    {
                        combinedText.AppendLine($"--- Page {pageIndex + 1} ---");
                        combinedText.AppendLine(pageText);
                        combinedText.AppendLine();
                    }

                    // Clean up temp page image
                    try { File.Delete(pageImagePath); } catch { }
                }

                string finalText = combinedText.ToString();
                // A PDF with zero pages, or where no page yielded text, is reported as a failure
                // and not as empty success.
                if (string.IsNullOrWhiteSpace(finalText))
                {
                    return (false, "OCR completed but no text was extracted from the PDF.", string.Empty);
                }

                // TrimEnd removes the blank line that follows the last page block.
                return (true, string.Empty, finalText.TrimEnd());
            }
            finally
            {
                // Clean up temp folder
                try
                {
                    if (Directory.Exists(tempFolder))
                    {
                        Directory.Delete(tempFolder, recursive: true);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Extract text from a single image using OCR.
        /// </summary>
        private static async Task<(bool Success, string Error, string Text)> ExtractTextFromImageAsync(
            string imagePath,
            OcrLanguageGroup langGroup,
            bool useOrientationCorrection,
            bool useDocumentUnwarping)
        {
            try
            {
                var processedImagePath = imagePath;
                string? tempProcessedPath = null;

                // Apply preprocessing if requested
                if (useOrientationCorrection || useDocumentUnwarping)
                {
                    // Loaded as Rgb24 because the preprocessing calls take that pixel type; the
                    // image is disposed on leaving this block, after any save.
                    using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgb24>(imagePath);
                    bool modified = false;

                    // Orientation correction
                    if (useOrientationCorrection && OcrModelManager.Instance.IsPreprocessingInstalled())
                    {
                        // The correction alters the image in place; a nonzero return is the
                        // rotation that was applied and marks the image as needing to be saved.
                        var rotation = await PreprocessingService.CorrectDocumentOrientationAsync(image);
                        if (rotation != 0)
                        {
                            modified = true;
                        }
                    }

                    // Document unwarping
                    if (useDocumentUnwarping && OcrModelManager.Instance.IsPreprocessingInstalled())
                    {
                        // Unwarping returns a new image, or null when nothing was produced; the
                        // new image already holds any earlier rotation because it was made from
                        // the rotated image.
                        using var unwarped = await PreprocessingService.UnwarpDocumentAsync(image);
                        if (unwarped != null)
                        {
                            tempProcessedPath = Path.Combine(Path.GetTempPath(), $"ocr_preprocessed_{Guid.NewGuid():N}.png");
                            await unwarped.SaveAsPngAsync(tempProcessedPath);
                            processedImagePath = tempProcessedPath;
                            modified = true;
                        }
                    }
                    // Without an unwarped image, save the image if rotation was corrected
                    if (modified && tempProcessedPath == null)
                    {
                        tempProcessedPath = Path.Combine(Path.GetTempPath(), $"ocr_preprocessed_{Guid.NewGuid():N}.png");
                        await image.SaveAsPngAsync(tempProcessedPath);
                        processedImagePath = tempProcessedPath;
                    }
                }

                // The inner try/finally deletes the preprocessed temp file even when OCR throws;
                // the original input is never deleted because tempProcessedPath stays null for it.
                try
                {
                    var result = await OcrService.RunOcrAsync(processedImagePath, langGroup);

                    if (!result.Success)
                    {
                        return (false, result.Error ?? "OCR failed", string.Empty);
                    }

                    return (true, string.Empty, result.Text ?? string.Empty);
                }
                finally
                {
                    if (tempProcessedPath != null)
                    {
                        try { File.Delete(tempProcessedPath); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, $"OCR processing failed: {ex.Message}", string.Empty);
            }
        }

        /// <summary>
        /// Dispose the OCR engine and release memory.
        /// </summary>
        public static void DisposeEngine()
        {
            // Taken under the same lock as creation so a getter cannot hand out a service that is
            // being disposed; the next access creates a new one.
            lock (_serviceLock)
            {
                _ocrService?.Dispose();
                _ocrService = null;
                _preprocessingService?.Dispose();
                _preprocessingService = null;
            }
        }

        /// <summary>
        /// Get the approximate download size of the OCR package (for progress calculation).
        /// </summary>
        /// <param name="tier">The OCR tier.</param>
        /// <returns>Task with size in bytes.</returns>
        public static Task<long> GetPackageFileSizeAsync(OCRModelTier tier)
        {
            // A fixed estimate of 134 MiB (134 * 1024 * 1024 = 140,509,184 bytes) whatever the
            // tier.
            return Task.FromResult(134L * 1024 * 1024);
        }

        /// <summary>
        /// Legacy Python environment path, kept for backwards compatibility.
        /// </summary>
        /// <returns>Always an empty string.</returns>
        public static string GetPythonPath()
        {
            return string.Empty;
        }

        /// <summary>
        /// Legacy PaddleOCR bridge script path, kept for backwards compatibility.
        /// </summary>
        /// <returns>Always an empty string.</returns>
        public static string GetBridgeScriptPath()
        {
            return string.Empty;
        }

        /// <summary>
        /// Get the path to the tier.txt file that tracks which tier is installed.
        /// </summary>
        /// <returns>Path to tier.txt.</returns>
        public static string GetTierFilePath()
        {
            return Path.Combine(GetOCRInstallPath(), "tier.txt");
        }

        /// <summary>
        /// Legacy download URL for a specific language package, kept for backwards compatibility.
        /// </summary>
        /// <param name="languageCode">Language code (en, zh-hans, etc.)</param>
        /// <returns>Always an empty string.</returns>
        public static string GetLanguageDownloadUrl(string languageCode)
        {
            return string.Empty;
        }

        /// <summary>
        /// Get the detection model path for the installed tier.
        /// </summary>
        /// <param name="tier">The model tier.</param>
        /// <returns>Path to the detection model file, or null if not found.</returns>
        public static string? GetDetectionModelPath(OCRModelTier tier)
        {
            // The tier is ignored; the V5 detection model is always returned.
            return OcrModelManager.Instance.GetDetectionModelPath(OcrDetectionVersion.V5);
        }

        /// <summary>
        /// Get the recognition model path for a specific language.
        /// </summary>
        /// <param name="languageCode">Language code.</param>
        /// <returns>Path to the recognition model file, or null if not found.</returns>
        public static string? GetRecognitionModelPath(string languageCode)
        {
            var group = OcrModelManager.GetLanguageGroupForLocale(languageCode);
            return OcrModelManager.Instance.GetRecognitionModelPath(group);
        }

        /// <summary>
        /// Get the dictionary path for a specific language.
        /// </summary>
        /// <param name="languageCode">Language code.</param>
        /// <returns>Path to the dictionary file, or null if not found.</returns>
        public static string? GetDictionaryPath(string languageCode)
        {
            var group = OcrModelManager.GetLanguageGroupForLocale(languageCode);
            return OcrModelManager.Instance.GetDictionaryPath(group);
        }
    }
}
