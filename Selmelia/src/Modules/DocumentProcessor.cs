using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using G = System.Drawing;
using Selmelia.Utilities;
using UglyToad.PdfPig;

namespace Selmelia.Modules
{
    // DocumentProcessor handles document conversions across various formats
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Offers the Inkscape download in the desktop window (callers check HasWpfApplication
        /// first). Kept out of ConvertDocumentAsync so that the WPF types load only here, and the
        /// CLI runs where no WPF is present.
        /// </summary>
        private static async Task PromptForInkscapeDownloadAsync()
        {
            bool inkscapeInstalled = await ModuleDownloadHelper.DownloadModuleWithBannerAsync(
                System.Windows.Application.Current.MainWindow,
                ModuleManager.ModuleType.Inkscape,
                EmailSender.T("Vector Graphics", Array.Empty<object>()),
                EmailSender.T("Vector format conversion requires additional files", Array.Empty<object>()));
            
            if (!inkscapeInstalled)
            {
                // User declined download, stop conversion
                throw new OperationCanceledException("User declined Inkscape download");
            }
        }

        /// <summary>
        /// Options-object form used by the retry orchestrator, the CLI and the eBook fallback: it
        /// spreads a ConversionOptions over the parameter list of the full overload below.
        /// </summary>
        public static async Task<(bool success, string errorMessage)> ConvertDocumentAsync(
            string inputPath,
            string outputPath,
            ConversionOptions? options,
            IProgress<double>? progress = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            options ??= new ConversionOptions();
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(0);
            var result = await ConvertDocumentAsync(
                inputPath, outputPath,
                options.Quality.ToString(), options.Layout.ToString(), options.Fonts.ToString(),
                options.PreserveHyperlinks, options.OptimizeImages,
                options.ExtractImagesToFolder, options.ImageExtractionPath,
                options.PreserveMetadata, options.Metadata,
                options.DocumentTitle, options.DocumentAuthor, options.DocumentSubject, options.DocumentKeywords,
                options.SplitDocumentEnabled, options.SplitDocument, options.PagesPerDocument, options.SplitHeadingLevel,
                options.SplitCustomPattern, null,
                options.Compression, options.ReplaceOriginal, options.UseCustomSaveDirectory, options.CustomSaveDirectory,
                options.PasswordProtected, options.UserPassword, options.OwnerPassword, options.Encryption,
                options.AllowPrinting, options.AllowCopying, options.AllowModifying, options.AllowAnnotations,
                options.PdfStandard,
                options.AutoDetectCdaStylesheet, options.PreferredCdaStylesheetId, options.CustomCdaStylesheetPath, options.ForcePdfAForCda,
                options.UseOCR || options.OcrEnabled, options.OCRLanguage, options.OCREngine,
                options);
            if (result.success) progress?.Report(100);
            return result;
        }

        public static async Task<(bool success, string errorMessage)> ConvertDocumentAsync(
            string inputPath,
            string outputPath,
            string quality,
            string layout,
            string fonts,
            bool preserveHyperlinks,
            bool optimizeImages,
            bool extractImagesToFolder = false,
            string imagesFolder = null,
            bool preserveMetadata = true,
            ConversionOptions.MetadataHandling metadataHandling = ConversionOptions.MetadataHandling.Preserve,
            string documentTitle = null,
            string documentAuthor = null,
            string documentSubject = null,
            string documentKeywords = null,
            bool splitDocumentEnabled = false,
            ConversionOptions.SplitType splitType = ConversionOptions.SplitType.None,
            int pagesPerDocument = 10,
            int splitHeadingLevel = 1,
            string splitCustomPattern = null,
            string splitDocumentsFolder = null,
            ConversionOptions.CompressionLevel compression = ConversionOptions.CompressionLevel.Medium,
            bool replaceOriginal = false,
            bool useCustomSaveDirectory = false,
            string customSaveDirectory = null,
            // PDF Security parameters
            bool passwordProtected = false,
            string userPassword = null,
            string ownerPassword = null,
            ConversionOptions.EncryptionLevel encryption = ConversionOptions.EncryptionLevel.None,
            bool allowPrinting = true,
            bool allowCopying = true,
            bool allowModifying = true,
            bool allowAnnotations = true,
            // PDF standards compliance
            ConversionOptions.PdfCompliance pdfCompliance = ConversionOptions.PdfCompliance.None,
            bool autoDetectCdaStylesheet = true,
            string preferredCdaStylesheetId = "hl7-classic",
            string customCdaStylesheetPath = null,
            bool forcePdfAForCda = true,
            // OCR parameters
            bool useOCR = false,
            string ocrLanguage = "eng",
            ConversionOptions.OCREngineType ocrEngine = ConversionOptions.OCREngineType.Basic,
            ConversionOptions? conversionOptions = null)
        {
            // Check if the input file is empty (0 bytes) - this should be treated as a successful conversion
            var inputFileInfo = new FileInfo(inputPath);
            if (inputFileInfo.Exists && inputFileInfo.Length == 0)
            {
                // For empty files, we still want to create an appropriate output file
                // based on the target format, but treat this as a successful conversion
                string emptyInputExt = Path.GetExtension(inputPath).ToLower();
                string emptyOutputExt = Path.GetExtension(outputPath).ToLower();
                
                // Handle the empty file conversion
                bool emptyFileResult = await HandleEmptyFileConversion(inputPath, outputPath, emptyInputExt, emptyOutputExt);
                
                if (emptyFileResult)
                {
                    return (true, string.Empty);
                }
                // If empty file handling failed, continue with normal processing
            }
            
            return await Task.Run<(bool success, string errorMessage)>(async () =>
            {
            string tempFolder = "";
            string inputExt = "";
            string outputExt = "";
            bool conversionSuccess = false;

            // Handle custom save directory if specified and not replacing original
            if (useCustomSaveDirectory && !string.IsNullOrEmpty(customSaveDirectory))
            {
                    try
                    {
                        // Ensure the custom directory exists
                        Directory.CreateDirectory(customSaveDirectory);
                        
                        // Update output path to use the custom directory
                        string outputFileName = Path.GetFileName(outputPath);
                        outputPath = Path.Combine(customSaveDirectory, outputFileName);
                }
                catch (Exception)
                {
                        // Continue with original path as fallback
                    }
                }

                try
                {
                    // Get input and output file extensions
                    inputExt = Path.GetExtension(inputPath).ToLower();
                    outputExt = Path.GetExtension(outputPath).ToLower();

                    // Initialize error handler
                    ConversionErrorHandler.InitializeErrorLog(outputPath, conversionOptions?.CreateErrorLog ?? false);
                    
                    // Validate input file
                    try
                    {
                        ValidateInputFile(inputPath, inputExt);
                    }
                    catch (Exception validationEx)
                    {
                        ConversionErrorHandler.LogError("Input Validation", validationEx, continueOnError: false);
                        // Don't return failure, continue with fallback handlers
                    }

                    // Normalize output extension and path for plain text output
                    if (outputExt == ".text")
                    {
                        outputExt = ".txt";
                        outputPath = Path.ChangeExtension(outputPath, ".txt");
                    }

                    // Check if conversion is supported
                    if (!IsConversionSupported(inputExt, outputExt))
                    {
                        throw new Exception($"Conversion from {inputExt} to {outputExt} is not supported.");
                    }

                    // Create temporary folder for processing
                    tempFolder = Path.Combine(Path.GetTempPath(), "Selmelia_" + Guid.NewGuid().ToString());
                    Directory.CreateDirectory(tempFolder);

                    // Handle files that might be in use or protected
                    if (new[] { ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".odt", ".ods", ".odp", ".rtf" }.Contains(inputExt, StringComparer.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Create a copy of the input file to avoid file locking issues
                            string tempInputPath = Path.Combine(tempFolder, "input_copy" + inputExt);
                            using (FileStream source = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (FileStream destination = File.Create(tempInputPath))
                            {
                                source.CopyTo(destination);
                            }
                            // Process the copy instead of the original
                            inputPath = tempInputPath;
                        }
                        catch (IOException)
                        {
                            // If we can't create a copy, try to process the original file directly
                        }
                    }
                    
                    // If extractImagesToFolder is true but imagesFolder is empty, create a default folder
                    if (extractImagesToFolder && string.IsNullOrWhiteSpace(imagesFolder))
                    {
                        imagesFolder = Path.Combine(Path.GetDirectoryName(outputPath), 
                            Path.GetFileNameWithoutExtension(outputPath) + "_images");
                    }
                    
                    // Parse layout option using ConversionOptions enum
                    ConversionOptions.LayoutPreservation layoutOption = ConversionOptions.LayoutPreservation.Preserve;
                    if (!Enum.TryParse<ConversionOptions.LayoutPreservation>(layout, true, out layoutOption))
                    {
                        layoutOption = ConversionOptions.LayoutPreservation.Preserve; // Default if parsing fails
                    }
                    
                    // Extract watermark options - default to disabled since it's not a parameter to ConvertDocumentAsync
                    bool watermarkEnabled = false;
                    string watermarkText = string.Empty;
                    ConversionOptions.WatermarkPosition watermarkPos = ConversionOptions.WatermarkPosition.Center;
                    double watermarkOpacity = 0.5;
                    int watermarkSize = 24;
                    ConversionOptions.WatermarkType watermarkType = ConversionOptions.WatermarkType.Text;
                    string watermarkColor = "#000000";
                    string watermarkImagePath = null;
                    
                    // First, check for vector format conversions through Inkscape
                    bool isVectorInput = InkscapeInputFormats.Contains(inputExt);
                    bool isVectorOutput = InkscapeOutputFormats.Contains(outputExt);
                    
                    // If Inkscape is needed but not installed, prompt for download BEFORE attempting conversion
                    if (isVectorInput && isVectorOutput && !InkscapeUtility.IsInkscapeInstalled() && HasWpfApplication())
                    {
                        await PromptForInkscapeDownloadAsync();
                    }
                    
                    if (isVectorInput && isVectorOutput && InkscapeUtility.IsInkscapeInstalled())
                    {
                        if ((inputExt != ".pdf" || outputExt != ".txt") &&
                            (outputExt == ".svg" || outputExt == ".eps" || outputExt == ".emf" || 
                             outputExt == ".wmf" || outputExt == ".dxf" || (inputExt != ".pdf" && outputExt == ".pdf") ||
                             inputExt == ".svg" || inputExt == ".eps" || inputExt == ".emf" || 
                             inputExt == ".wmf" || inputExt == ".ai" || inputExt == ".dxf"))
                        {
                            var (success, errorMessage) = await InkscapeUtility.ConvertAsync(
                                inputPath, outputExt.TrimStart('.'), outputPath);
                            if (success) return (true, string.Empty);
                            
                            // Log vector conversion failure as warning, not error
                            ConversionErrorHandler.LogWarning("Inkscape Conversion", errorMessage);
                            // Continue to handlers
                        }
                    }
                    
                    // Continue with regular document processing based on file type
                    if (outputExt == ".txt")
                    {
                        StringBuilder sb = new StringBuilder();
                        
                        // Special handling for PDF input when creating a text output
                        if (inputExt == ".pdf")
                        {
                            bool ocrAttempted = false;

                            if (useOCR)
                            {
                                ocrAttempted = true;

                                var ocrOutputFolder = Path.Combine(tempFolder, "ocr_output");
                                var ocrSettings = UserSettings.LoadSettings();

                                var langGroup = OcrModelManager.GetLanguageGroupFromName(ocrSettings.ConversionOCRLanguageGroup ?? "English");
                                bool orientEnabled = ocrSettings.ConversionOCROrientationCorrection;
                                bool unwarpEnabled = ocrSettings.ConversionOCRDocumentUnwarping;

                                var (success, error, outputText) = await PaddleOCRUtility.ExtractTextAsync(inputPath, langGroup, orientEnabled, unwarpEnabled);
                                if (success && !string.IsNullOrWhiteSpace(outputText))
                                {
                                    sb.Append(outputText);
                                }
                            }

                            if (sb.Length == 0)
                            {
                            try
                            {
                                using (PdfDocument document = PdfDocument.Open(inputPath))
                                {
                                    // Get quality options
                                    bool extractMetadata = quality.Equals("High", StringComparison.OrdinalIgnoreCase);
                                    var tableMode = ConversionOptions.TableExtractionMode.Smart; // Default table mode
                                    
                                    // Check all pages and extract text from each
                                    foreach (var page in document.GetPages())
                                    {
                                        // Use the passed layout parameter, which is already set correctly
                                        bool preserveLayout = layoutOption == ConversionOptions.LayoutPreservation.Preserve;
                                        
                                        // Extract text based on quality setting
                                        if (quality.Equals("High", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (extractMetadata)
                                            {
                                                // Extract text with table detection and proper formatting
                                                string structuredText = ExtractPdfTextWithTables(page, tableMode, extractMetadata);
                                                sb.AppendLine(structuredText);
                                                sb.AppendLine(); // Add blank line between pages
                                            }
                                            else if (preserveLayout)
                                            {
                                                // Try to preserve layout using text position
                                                ExtractPdfTextWithLayout(page, sb);
                                            }
                                            else
                                            {
                                                sb.AppendLine(page.Text);
                                                sb.AppendLine(); // Add blank line between pages
                                            }
                                        }
                                        else if (quality.Equals("Medium", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Standard text extraction with optional layout preservation
                                            sb.AppendLine(page.Text);
                                            if (preserveLayout)
                                            {
                                                sb.AppendLine(); // Add blank line between pages
                                            }
                                        }
                                        else
                                        {
                                            // Quick text extraction (low quality)
                                            sb.Append(page.Text);
                                            sb.AppendLine(); // Add blank line between pages
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                    ConversionErrorHandler.LogWarning(
                                        "PDF Text Extraction",
                                        $"Native PDF text extraction failed ({ex.Message}). Trying OCR fallback.");
                                }
                            }

                            if (sb.Length == 0 && !ocrAttempted)
                            {
                                var ocrOutputFolder = Path.Combine(tempFolder, "ocr_output");
                                var ocrSettings = UserSettings.LoadSettings();
                                var langGroup = OcrModelManager.GetLanguageGroupFromName(ocrSettings.ConversionOCRLanguageGroup ?? "English");
                                bool orientEnabled = ocrSettings.ConversionOCROrientationCorrection;
                                bool unwarpEnabled = ocrSettings.ConversionOCRDocumentUnwarping;

                                var (success, error, outputText) = await PaddleOCRUtility.ExtractTextAsync(inputPath, langGroup, orientEnabled, unwarpEnabled);
                                if (success && !string.IsNullOrWhiteSpace(outputText))
                                {
                                    sb.Append(outputText);
                                }
                                else
                                {
                                    ConversionErrorHandler.LogWarning(
                                        "PDF OCR Fallback",
                                        string.IsNullOrWhiteSpace(error)
                                            ? "OCR fallback produced no readable text."
                                            : $"OCR fallback failed ({error}).");
                                }
                            }

                            if (conversionOptions?.ExtractPdfFormFields == true)
                            {
                                AppendPdfFormFields(sb, inputPath);
                            }
                            
                            // Extract images if enabled
                            if (extractImagesToFolder)
                            {
                                // For PDF, we'll use existing functions to extract images
                                ExtractPdfImagesFromPdf(inputPath, outputPath, imagesFolder, 
                                    watermarkEnabled, watermarkText, watermarkPos.ToString(), 
                                    watermarkOpacity, watermarkSize, optimizeImages, quality);
                            }

                            if (sb.Length == 0)
                            {
                                ConversionErrorHandler.LogError(
                                    "PDF Text Extraction",
                                    new InvalidDataException("PDF text extraction produced no readable text after native and OCR attempts."),
                                    continueOnError: true);
                                conversionSuccess = false;
                            }
                            // Write text based on quality setting
                            else if (fonts.Equals("OptimizeForScreen", StringComparison.OrdinalIgnoreCase))
                            {
                                // For screen-optimized output, we might want to normalize spacing
                                string optimizedText = Regex.Replace(sb.ToString(), @"\n{3,}", "\n\n");
                                File.WriteAllText(outputPath, optimizedText);
                                conversionSuccess = File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
                            }
                            else
                            {
                                // Standard text output (using font quality)
                                File.WriteAllText(outputPath, sb.ToString());
                                conversionSuccess = File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
                            }
                        }
                        // Handle different input file types for the text output
                        else if (inputExt == ".docx")
                        {
                            string extractedText;
                            try
                            {
                            // Use enhanced DOCX text extraction with EXIF handling, hyperlinks, and preserve layout
                            bool extractMetadata = quality.Equals("High", StringComparison.OrdinalIgnoreCase);
                            bool extractHyperlinks = false;
                            bool preserveLayout = layoutOption == ConversionOptions.LayoutPreservation.Preserve;
                            bool outputPlainText = true; // Get plain text output
                            
                                    extractedText = ExtractDocxTextEnhanced(inputPath, extractMetadata, extractHyperlinks, 
                                preserveLayout, outputPlainText);
                            }
                            catch (Exception ex)
                            {
                                ConversionErrorHandler.LogWarning("DOCX Text Extraction", "Enhanced extraction failed (" + ex.Message + "), using basic extraction as fallback");
                                
                                // Fallback to basic extraction
                                try
                                {
                                    using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                                    {
                                        // Read document.xml
                                        var documentEntry = archive.GetEntry("word/document.xml");
                                        if (documentEntry == null)
                                        {
                                            throw new Exception("Invalid DOCX format: missing word/document.xml.");
                                        }

                                        using (Stream documentStream = documentEntry.Open())
                                        using (StreamReader reader = new StreamReader(documentStream))
                                        {
                                            string docXml = reader.ReadToEnd();
                                            
                                            // Remove XML tags and extract text content with basic formatting
                                            if (quality.Equals("High", StringComparison.OrdinalIgnoreCase) && preserveHyperlinks)
                                            {
                                                // Process hyperlinks and preserve formatting
                                                extractedText = ExtractDocxTextWithHyperlinks(docXml);
                                            }
                                            else
                                            {
                                                // Simple tag removal without preserving formatting
                                                extractedText = Regex.Replace(docXml, @"<[^>]+>", " ");
                                            }
                                        }
                                    }
                                }
                                catch (Exception fallbackEx)
                                {
                                    // Both enhanced and basic extraction failed - this is a critical error
                                    ConversionErrorHandler.LogWarning("DOCX Text Extraction", "Basic extraction failed (" + fallbackEx.Message + "), attempting corrupted-document salvage");

                                    extractedText = TryExtractCorruptedDocumentText(inputPath, inputExt);
                                    if (string.IsNullOrWhiteSpace(extractedText))
                                    {
                                        throw new Exception("DOCX text extraction failed and no readable content could be salvaged.", fallbackEx);
                                    }
                                }
                            }
                            
                            // Process text based on layout preservation setting
                            switch (layoutOption)
                            {
                                case ConversionOptions.LayoutPreservation.Reflow:
                                    // Simple formatting to improve readability
                                    extractedText = Regex.Replace(extractedText, @"([.!?])\s+", "$1\n\n");
                                    break;
                                    
                                case ConversionOptions.LayoutPreservation.Compact:
                                    // Minimal spacing, keep as much content as possible
                                    extractedText = Regex.Replace(extractedText, @"\s+", " ").Trim();
                                    break;
                                    
                                case ConversionOptions.LayoutPreservation.Magazine:
                                    // Magazine-style layout with wider spacing
                                    extractedText = Regex.Replace(extractedText, @"([.!?])\s+", "$1\n\n");
                                    extractedText = Regex.Replace(extractedText, @"(^|\n)([A-Z][^.!?]*[.!?])", "$1\n$2");
                                    break;
                                    
                                case ConversionOptions.LayoutPreservation.Academic:
                                    // Academic paper style with proper spacing and indentation
                                    extractedText = Regex.Replace(extractedText, @"([.!?])\s+", "$1\n\n");
                                    extractedText = Regex.Replace(extractedText, @"(\n|\r\n)(\[\d+\]|\d+\.)\s+", "$1    $2 ");
                                    break;
                            }
                            
                            // Extract images if enabled
                            if (extractImagesToFolder)
                            {
                                // For Word, we'll use existing functions to extract images
                                using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                                {
                                    ExtractDocxImages(archive, outputPath, false, imagesFolder, 
                                        watermarkEnabled, watermarkText, watermarkPos.ToString(), 
                                        watermarkOpacity, watermarkSize, optimizeImages, quality);
                                }
                            }
                            
                            // Write the text content
                            File.WriteAllText(outputPath, extractedText);
                            conversionSuccess = true;
                        }
                        else if (inputExt == ".odt")
                        {
                            using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                            {
                                var contentEntry = archive.GetEntry("content.xml");
                                if (contentEntry == null)
                                {
                                    throw new Exception("Invalid ODT format: missing content.xml.");
                                }

                                string contentXml;
                                using (Stream contentStream = contentEntry.Open())
                                using (StreamReader reader = new StreamReader(contentStream))
                                {
                                    contentXml = reader.ReadToEnd();
                                }
                                
                                // Extract and process text based on quality settings
                                string extractedText;
                                if (quality.Equals("High", StringComparison.OrdinalIgnoreCase))
                                {
                                    // High quality - preserve document structure
                                    extractedText = ExtractOdtTextWithStructure(contentXml);
                                }
                                else
                                {
                                    // Simple tag removal without preserving formatting
                                    extractedText = Regex.Replace(contentXml, @"<[^>]+>", " ");
                                }
                                
                                // Apply layout formatting
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                
                                // Extract images if enabled
                                if (extractImagesToFolder)
                                {
                                    ExtractOdtImages(archive, outputPath, false, imagesFolder, 
                                        watermarkEnabled, watermarkText, watermarkPos.ToString(), 
                                        watermarkOpacity, watermarkSize, optimizeImages, quality);
                                }
                                
                                File.WriteAllText(outputPath, extractedText);
                                conversionSuccess = true;
                            }
                        }
                        else if (inputExt == ".html")
                        {
                            // Process HTML directly
                            string htmlContent = File.ReadAllText(inputPath);
                            
                            // Extract text based on quality settings
                            string extractedText;
                            if (quality.Equals("High", StringComparison.OrdinalIgnoreCase) && preserveHyperlinks)
                            {
                                // Preserve links in high quality mode when hyperlinks are enabled
                                extractedText = ExtractHtmlTextWithLinks(htmlContent);
                                // If the link-preserving extraction fails, fallback to plain text extraction
                                if (string.IsNullOrWhiteSpace(extractedText))
                                {
                                    extractedText = ExtractHtmlTextAll(htmlContent);
                                }
                            }
                            else
                            {
                                // Simple text extraction
                                extractedText = ExtractHtmlTextAll(htmlContent);
                            }
                            
                            // Apply layout formatting
                            ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                            
                            // Extract images if enabled
                            if (extractImagesToFolder)
                            {
                                // Extract images from HTML references
                                string imagesFolderPath = EnsureImagesFolder(outputPath, imagesFolder);
                                int imgCount = 0;
                                
                                string baseDir = Path.GetDirectoryName(inputPath);
                                
                                // Extract image references from HTML
                                var imgMatches = Regex.Matches(htmlContent, @"<img[^>]+src\s*=\s*[""']([^""']+)[""'][^>]*>");
                                
                                foreach (Match match in imgMatches)
                                {
                                    try
                                    {
                                        string imgSrc = match.Groups[1].Value;
                                        string imgPath;
                                        
                                        // Handle relative and absolute paths
                                        if (!Uri.TryCreate(imgSrc, UriKind.Absolute, out Uri uri))
                                        {
                                            imgPath = Path.Combine(baseDir, imgSrc);
                                        }
                                        else
                                        {
                                            imgPath = imgSrc;
                                        }
                                        
                                        if (File.Exists(imgPath))
                                        {
                                            imgCount++;
                                            string imgFileName = $"html_image_{imgCount}{Path.GetExtension(imgPath)}";
                                            string destPath = Path.Combine(imagesFolderPath, imgFileName);
                                            
                                            if (watermarkEnabled && !string.IsNullOrEmpty(watermarkText))
                                            {
                                                // Apply watermark
                                                using (var originalImage = G.Image.FromFile(imgPath))
                                                {
                                                    var watermarkedImage = ApplyWatermark(originalImage, watermarkText, 
                                                        watermarkPos.ToString(), watermarkOpacity, watermarkSize);
                                                    watermarkedImage.Save(destPath);
                                                }
                                            }
                                            else
                                            {
                                                // Copy without watermark
                                                File.Copy(imgPath, destPath, true);
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // Skip problematic images
                                    }
                                }
                            }
                            
                            File.WriteAllText(outputPath, extractedText);
                            conversionSuccess = true;
                        }
                        else if (inputExt == ".pptx")
                        {
                            using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                            {
                                string extractedText = ExtractPptxText(archive);
                                
                                // Apply layout formatting
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                
                                sb.Append(extractedText);
                                
                                // Extract images if enabled
                                if (extractImagesToFolder)
                                {
                                    ExtractPptxImages(archive, outputPath, false, imagesFolder, 
                                        watermarkEnabled, watermarkText, watermarkPos.ToString(), 
                                        watermarkOpacity, watermarkSize, optimizeImages, quality);
                                }
                            }
                            
                            File.WriteAllText(outputPath, sb.ToString());
                            conversionSuccess = true;
                        }
                        else if (inputExt == ".xlsx")
                        {
                            string extractedText;
                            try
                            {
                            // Use enhanced XLSX text extraction for better spreadsheet data
                            bool includeHeaders = true;
                            bool includeFormulas = true;
                            List<string> sheetsToInclude = new List<string>(); // Empty means all sheets
                            
                            extractedText = ExtractXlsxTextEnhanced(inputPath, includeHeaders, includeFormulas, sheetsToInclude);
                            }
                            catch (Exception ex)
                            {
                                ConversionErrorHandler.LogWarning("XLSX Text Extraction", "Enhanced extraction failed (" + ex.Message + "), using basic extraction as fallback");
                                
                                // Fallback to basic extraction
                                using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                                {
                                    extractedText = ExtractXlsxText(archive);
                                }
                            }
                            
                            // Process text based on layout preservation setting
                            switch (layoutOption)
                            {
                                case ConversionOptions.LayoutPreservation.Preserve:
                                    // Spreadsheet needs special formatting to preserve columns
                                    // Format with tabs or spaces to maintain columns
                                    extractedText = FormatSpreadsheetTextAsTable(extractedText);
                                    break;
                                    
                                case ConversionOptions.LayoutPreservation.Compact:
                                    // Minimal formatting, just one cell per line
                                    extractedText = Regex.Replace(extractedText, @"\s+", " ").Trim();
                                    break;
                                    
                                default:
                                    // Other layouts use paragraph spacing
                                    extractedText = Regex.Replace(extractedText, @"(\s*\n\s*){3,}", "\n\n");
                                    break;
                            }
                            
                            sb.Append(extractedText);
                            
                            // Extract images if enabled
                            if (extractImagesToFolder)
                            {
                                using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                                {
                                    ExtractXlsxImages(archive, outputPath, false, imagesFolder, 
                                        watermarkEnabled, watermarkText, watermarkPos.ToString(), 
                                        watermarkOpacity, watermarkSize, optimizeImages, quality);
                                }
                            }
                            
                            File.WriteAllText(outputPath, sb.ToString());
                            conversionSuccess = true;
                        }
                        else if (inputExt == ".rtf")
                        {
                            string rtfContent = File.ReadAllText(inputPath);
                            string extractedText = ExtractRtfText(rtfContent);
                            
                            // Apply layout formatting
                            ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                            
                            sb.Append(extractedText);
                            
                            // Extract images if enabled
                            if (extractImagesToFolder)
                            {
                                ExtractRtfImages(inputPath, outputPath, imagesFolder, 
                                    watermarkEnabled, watermarkText, watermarkPos.ToString(), 
                                    watermarkOpacity, watermarkSize);
                            }
                            
                            File.WriteAllText(outputPath, sb.ToString());
                            conversionSuccess = true;
                        }
                        else if (inputExt == ".doc")
                        {
                            // Try LibreOffice conversion to .docx first for better structure
                            string extractedText = null;
                            try
                            {
                                var tempDocxPath = Path.Combine(Path.GetTempPath(), $"doc_txt_conv_{Guid.NewGuid()}.docx");
                                try
                                {
                                    if (ConvertDocToDocxViaLibreOffice(inputPath, tempDocxPath))
                                    {
                                        bool extractMetadata = quality.Equals("High", StringComparison.OrdinalIgnoreCase);
                                        bool preserveLayout = layoutOption == ConversionOptions.LayoutPreservation.Preserve;
                                        extractedText = ExtractDocxTextEnhanced(tempDocxPath, extractMetadata, false, preserveLayout, true);
                                    }
                                }
                                finally
                                {
                                    if (File.Exists(tempDocxPath))
                                    {
                                        try { File.Delete(tempDocxPath); } catch { }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // LibreOffice might not be installed or the file might be protected.
                            }

                            if (string.IsNullOrWhiteSpace(extractedText))
                            {
                                extractedText = ExtractBinaryDocumentText(inputPath);
                            }
                            
                            // Apply layout formatting
                            ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                            
                            sb.Append(extractedText);
                            
                            // Extract images if enabled
                            if (extractImagesToFolder)
                            {
                                ExtractDocImages(inputPath, outputPath, imagesFolder, 
                                    watermarkEnabled, watermarkText, watermarkPos.ToString(), 
                                    watermarkOpacity, watermarkSize);
                            }
                            
                            File.WriteAllText(outputPath, sb.ToString());
                            conversionSuccess = true;
                        }
                        else if (PlainTextExtensions.Contains(inputExt))
                        {
                            string extractedText = File.ReadAllText(inputPath);
                            
                            // Apply layout formatting
                            ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                            
                            File.WriteAllText(outputPath, extractedText);
                            conversionSuccess = true;
                        }
                        else if (inputExt == ".pages")
                        {
                            // Try comprehensive iWork structure-based extraction first
                            try
                            {
                                using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                                {
                                    string extractedText = ExtractPagesText(archive);
                                    
                                    // Apply layout formatting if requested
                                    ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                    
                                    File.WriteAllText(outputPath, extractedText);
                                    conversionSuccess = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                ConversionErrorHandler.LogWarning("Pages Text Extraction", "iWork extraction failed (" + ex.Message + "), using binary text extraction as fallback");
                                
                                // Fallback to binary text extraction
                                string extractedText = ExtractBinaryDocumentText(inputPath);
                                
                                // Apply layout formatting
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                
                                File.WriteAllText(outputPath, extractedText);
                                conversionSuccess = true;
                            }
                        }
                        else if (inputExt == ".numbers")
                        {
                            // Try comprehensive iWork structure-based extraction first
                            try
                            {
                                using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                                {
                                    string extractedText = ExtractNumbersText(archive);
                                    
                                    // For Numbers, we often want to preserve tabular formatting
                                    if (layoutOption == ConversionOptions.LayoutPreservation.Preserve)
                                    {
                                        extractedText = FormatSpreadsheetTextAsTable(extractedText);
                                    }
                                    else
                                    {
                                        // Apply layout formatting for other options
                                        ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                    }
                                    
                                    File.WriteAllText(outputPath, extractedText);
                                    conversionSuccess = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                ConversionErrorHandler.LogWarning("Numbers Text Extraction", "iWork extraction failed (" + ex.Message + "), using binary text extraction as fallback");
                                
                                // Fallback to binary text extraction
                                string extractedText = ExtractBinaryDocumentText(inputPath);
                                
                                // Apply layout formatting
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                
                                File.WriteAllText(outputPath, extractedText);
                                conversionSuccess = true;
                            }
                        }
                        else if (inputExt == ".key")
                        {
                            // Try comprehensive iWork structure-based extraction first
                            try
                            {
                                using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                                {
                                    string extractedText = ExtractKeyText(archive);
                                    
                                    // Apply layout formatting if requested
                                    ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                    
                                    File.WriteAllText(outputPath, extractedText);
                                    conversionSuccess = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                ConversionErrorHandler.LogWarning("Keynote Text Extraction", "iWork extraction failed (" + ex.Message + "), using binary text extraction as fallback");
                                
                                // Fallback to binary text extraction
                                string extractedText = ExtractBinaryDocumentText(inputPath);
                                
                                // Apply layout formatting
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                
                                File.WriteAllText(outputPath, extractedText);
                                conversionSuccess = true;
                            }
                        }
                        // XLS (binary Excel format)
                        else if (inputExt == ".xls" || inputExt == ".xlsm" || inputExt == ".xlsb")
                        {
                            try
                            {
                                string extractedText = ExtractLegacyExcelText(inputPath);
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                File.WriteAllText(outputPath, extractedText);
                                conversionSuccess = true;
                            }
                            catch (Exception ex)
                            {
                                ConversionErrorHandler.LogWarning("XLS Text Extraction", "Legacy Excel extraction failed (" + ex.Message + "), using binary text extraction as fallback");
                                
                                string extractedText = ExtractBinaryDocumentText(inputPath);
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                File.WriteAllText(outputPath, extractedText);
                                conversionSuccess = true;
                            }
                        }
                        // DOCM, DOTX, DOT (Word template/macro formats with OOXML)
                        else if (inputExt == ".docm" || inputExt == ".dotx" || inputExt == ".dot")
                        {
                            try
                            {
                                using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                                {
                                    var documentEntry = archive.GetEntry("word/document.xml");
                                    if (documentEntry == null)
                                        throw new Exception($"Invalid {inputExt.ToUpper()} format: missing word/document.xml.");

                                    string docXml;
                                    using (Stream documentStream = documentEntry.Open())
                                    using (StreamReader reader = new StreamReader(documentStream))
                                        docXml = reader.ReadToEnd();

                                    string extractedText = quality.Equals("High", StringComparison.OrdinalIgnoreCase) && preserveHyperlinks
                                        ? ExtractDocxTextWithHyperlinks(docXml)
                                        : Regex.Replace(docXml, @"<[^>]+>", " ");

                                    ApplyTextLayoutFormatting(ref extractedText, layoutOption);

                                    if (extractImagesToFolder)
                                    {
                                        ExtractDocxImages(archive, outputPath, false, imagesFolder,
                                            watermarkEnabled, watermarkText, watermarkPos.ToString(),
                                            watermarkOpacity, watermarkSize, optimizeImages, quality);
                                    }

                                    File.WriteAllText(outputPath, extractedText);
                                    conversionSuccess = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                ConversionErrorHandler.LogWarning("Document Text Extraction", $"Extraction failed for {inputExt} ({ex.Message}), using binary text extraction as fallback");
                                
                                string extractedText = ExtractBinaryDocumentText(inputPath);
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                File.WriteAllText(outputPath, extractedText);
                                conversionSuccess = true;
                            }
                        }
                        // PPTM, POTX, POT, PPSX, PPS (PowerPoint formats)
                        else if (inputExt == ".pptm" || inputExt == ".potx" || inputExt == ".pot" || inputExt == ".ppsx" || inputExt == ".pps")
                        {
                            try
                            {
                                using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                                {
                                    string extractedText = ExtractPptxText(archive);
                                    ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                    sb.Append(extractedText);

                                    if (extractImagesToFolder)
                                    {
                                        ExtractPptxImages(archive, outputPath, false, imagesFolder,
                                            watermarkEnabled, watermarkText, watermarkPos.ToString(),
                                            watermarkOpacity, watermarkSize, optimizeImages, quality);
                                    }

                                    File.WriteAllText(outputPath, sb.ToString());
                                    conversionSuccess = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                ConversionErrorHandler.LogWarning("Presentation Text Extraction", $"Extraction failed for {inputExt} ({ex.Message}), using binary text extraction as fallback");
                                
                                string extractedText = ExtractBinaryDocumentText(inputPath);
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                File.WriteAllText(outputPath, extractedText);
                                conversionSuccess = true;
                            }
                        }
                        // ODS, ODP, ODG, ODF (OpenDocument spreadsheet/presentation/drawing/formula)
                        else if (inputExt == ".ods" || inputExt == ".odp" || inputExt == ".odg" || inputExt == ".odf")
                        {
                            try
                            {
                                using (ZipArchive archive = ZipFile.OpenRead(inputPath))
                                {
                                    string extractedText = ExtractOdtText(archive, inputExt);
                                    ApplyTextLayoutFormatting(ref extractedText, layoutOption);

                                    if (extractImagesToFolder)
                                    {
                                        ExtractOdtImages(archive, outputPath, false, imagesFolder,
                                            watermarkEnabled, watermarkText, watermarkPos.ToString(),
                                            watermarkOpacity, watermarkSize, optimizeImages, quality);
                                    }

                                    File.WriteAllText(outputPath, extractedText);
                                    conversionSuccess = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                ConversionErrorHandler.LogWarning("OpenDocument Text Extraction", $"Extraction failed for {inputExt} ({ex.Message}), using binary text extraction as fallback");
                                
                                string extractedText = ExtractBinaryDocumentText(inputPath);
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                File.WriteAllText(outputPath, extractedText);
                                conversionSuccess = true;
                            }
                        }
                        // HTM, XHTML, MHTML variants
                        else if (inputExt == ".htm" || inputExt == ".xhtml" || inputExt == ".mhtml")
                        {
                            string htmlContent = File.ReadAllText(inputPath);
                            string extractedText;

                            if (quality.Equals("High", StringComparison.OrdinalIgnoreCase) && preserveHyperlinks)
                            {
                                extractedText = ExtractHtmlTextWithLinks(htmlContent);
                                if (string.IsNullOrWhiteSpace(extractedText))
                                    extractedText = ExtractHtmlTextAll(htmlContent);
                            }
                            else
                            {
                                extractedText = ExtractHtmlTextAll(htmlContent);
                            }

                            ApplyTextLayoutFormatting(ref extractedText, layoutOption);

                            if (extractImagesToFolder)
                            {
                                ExtractHtmlImages(inputPath, htmlContent, outputPath, imagesFolder,
                                    watermarkEnabled, watermarkText, watermarkPos.ToString(),
                                    watermarkOpacity, watermarkSize);
                            }

                            File.WriteAllText(outputPath, extractedText);
                            conversionSuccess = true;
                        }
                        // Image formats (-> OCR text extraction or image properties as text)
                        else if (IsImageExtension(inputExt))
                        {
                            StringBuilder imageText = new StringBuilder();

                            if (useOCR)
                            {
                                var ocrOutputFolder = Path.Combine(tempFolder, "ocr_output");
                                var ocrSettings = UserSettings.LoadSettings();
                                var langGroup = OcrModelManager.GetLanguageGroupFromName(ocrSettings.ConversionOCRLanguageGroup ?? "English");
                                bool orientEnabled = ocrSettings.ConversionOCROrientationCorrection;
                                bool unwarpEnabled = ocrSettings.ConversionOCRDocumentUnwarping;

                                var (success, error, outputText) = await PaddleOCRUtility.ExtractTextAsync(inputPath, langGroup, orientEnabled, unwarpEnabled);
                                if (success && !string.IsNullOrWhiteSpace(outputText))
                                {
                                    imageText.Append(outputText);
                                }
                                else
                                {
                                    string safeError = string.IsNullOrWhiteSpace(error)
                                        ? "No text could be extracted from the image"
                                        : error;
                                    return (false, $"OCR Error: {safeError}");
                                }
                            }
                            else
                            {
                                // Return image metadata as placeholder text
                                imageText.AppendLine($"Image File: {Path.GetFileName(inputPath)}");
                                imageText.AppendLine($"Format: {inputExt.TrimStart('.').ToUpper()}");
                                try
                                {
                                    using (var img = G.Image.FromFile(inputPath))
                                    {
                                        imageText.AppendLine($"Dimensions: {img.Width} x {img.Height} pixels");
                                        imageText.AppendLine($"Resolution: {img.HorizontalResolution} x {img.VerticalResolution} DPI");
                                        imageText.AppendLine($"Pixel Format: {img.PixelFormat}");
                                    }
                                }
                                catch (Exception exMeta)
                                {
                                    imageText.AppendLine($"Error reading image properties: {exMeta.Message}");
                                }
                            }
                            File.WriteAllText(outputPath, imageText.ToString());
                            conversionSuccess = true;
                        }
                        else
                        {
                            // Attempt extracting text from any other binary source using raw string extraction
                            // And other text formats as raw text
                            string extractedText = IsLikelyBinaryFile(inputPath)
                                ? ExtractBinaryDocumentText(inputPath)
                                : File.ReadAllText(inputPath);

                            if (string.IsNullOrWhiteSpace(extractedText))
                            {
                                ConversionErrorHandler.LogError(
                                    "Text Extraction",
                                    new InvalidDataException($"Could not extract readable text from {inputExt} for plain-text output."),
                                    continueOnError: true);
                                conversionSuccess = false;
                            }
                            else
                            {
                                ApplyTextLayoutFormatting(ref extractedText, layoutOption);
                                File.WriteAllText(outputPath, extractedText);
                                conversionSuccess = true;
                            }
                        }
                        
                        // Handle split document options (if enabled)
                        if (splitDocumentEnabled)
                        {
                            if (splitType == ConversionOptions.SplitType.ByPage)
                            {
                                // Text documents don't have real pages, but we can simulate with newlines
                                SplitTextDocument(outputPath, pagesPerDocument, splitDocumentsFolder);
                            }
                            else if (splitType == ConversionOptions.SplitType.ByHeading || 
                                     splitType == ConversionOptions.SplitType.ByChapter)
                            {
                                SplitTextDocumentByHeadings(outputPath, splitHeadingLevel, splitDocumentsFolder);
                            }
                            else if (splitType == ConversionOptions.SplitType.Custom && !string.IsNullOrEmpty(splitCustomPattern))
                            {
                                SplitTextDocumentByPattern(outputPath, splitCustomPattern, splitDocumentsFolder);
                            }
                        }
                    }
                    else if (outputExt == ".docx")
                    {
                        conversionSuccess = HandleDocxOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, useOCR, ocrLanguage, conversionOptions);
                    }
                    else if (outputExt == ".xlsx")
                    {
                        conversionSuccess = HandleXlsxOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".pptx")
                    {
                        conversionSuccess = HandlePptxOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".ppsx")  // PowerPoint Show format
                    {
                        conversionSuccess = HandlePpsxOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".rtf")
                    {
                        conversionSuccess = HandleRtfOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".odt")
                    {
                        conversionSuccess = HandleOdtOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                    }
                    else if (outputExt == ".doc")
                    {
                        conversionSuccess = HandleDocOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".docm")  // Word Macro-enabled Document
                    {
                        conversionSuccess = HandleDocmOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".xls")  // Legacy Excel 97-2003
                    {
                        conversionSuccess = HandleXlsOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".odp")
                    {
                        conversionSuccess = HandleOdpOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".ppt")  // Legacy PowerPoint 97-2003
                    {
                        conversionSuccess = HandlePptOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".pps")  // Legacy PowerPoint Show 97-2003
                    {
                        conversionSuccess = HandlePpsOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".dotx" || outputExt == ".xltx" || outputExt == ".potx" ||
                             outputExt == ".ott" || outputExt == ".ots" || outputExt == ".otp")
                    {
                        conversionSuccess = HandleTemplateOutput(inputPath, inputExt, outputPath, outputExt, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (DocumentEBookOutputs.Contains(outputExt))
                    {
                        conversionSuccess = HandleEBookOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                    }
                    else if (outputExt == ".xhtml")
                    {
                        conversionSuccess = HandleXhtmlOutput(inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (outputExt == ".html")
                    {
                        conversionSuccess = HandleHtmlOutput(
                            inputPath, inputExt, outputPath,
                            layoutOption, fonts,
                            watermarkEnabled, watermarkText, watermarkPos, watermarkOpacity, watermarkSize,
                            extractImagesToFolder, imagesFolder, preserveHyperlinks, optimizeImages, quality,
                            splitDocumentEnabled, splitType, splitHeadingLevel, splitDocumentsFolder, pagesPerDocument, conversionOptions);
                    }
                    else if (outputExt == ".pdf")
                    {
                        conversionSuccess = HandlePdfOutput(
                            inputPath, inputExt, outputPath,
                            layoutOption, fonts,
                            watermarkEnabled, watermarkText, watermarkPos, watermarkOpacity, watermarkSize, watermarkType, watermarkColor, watermarkImagePath,
                            extractImagesToFolder, imagesFolder, preserveHyperlinks, optimizeImages, quality,
                            splitDocumentEnabled, splitType, splitHeadingLevel, splitCustomPattern, splitDocumentsFolder, pagesPerDocument,
                            metadataHandling, documentTitle, documentAuthor, documentSubject, documentKeywords, compression,
                            preserveMetadata, tempFolder,
                            passwordProtected, userPassword, ownerPassword, encryption, allowPrinting, allowCopying,
                            allowModifying, allowAnnotations,
                            pdfCompliance, autoDetectCdaStylesheet, preferredCdaStylesheetId, customCdaStylesheetPath, forcePdfAForCda, conversionOptions);
                    }
                    else if (StructuredDataOutputs.Contains(outputExt))
                    {
                        conversionSuccess = HandleStructuredDataOutput(
                            inputPath, inputExt, outputPath, outputExt, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                    }
                    else if (outputExt == ".cda" || outputExt == ".hl7" || outputExt == ".fhir")
                    {
                        conversionSuccess = ConvertMedicalFormat(inputPath, outputPath, inputExt, outputExt, quality,
                            layoutOption.ToString(), fonts, preserveHyperlinks);
                    }
                    else if (GisOutputs.Contains(outputExt))
                    {
                        conversionSuccess = HandleGisOutput(inputPath, inputExt, outputPath, outputExt);
                    }
                    else if (PageRenderImageOutputs.Contains(outputExt))
                    {
                        conversionSuccess = HandleDocumentToImageOutput(
                            inputPath, inputExt, outputPath, outputExt, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
                    }
                    else if (IsMarkdownExtension(outputExt))
                    {
                        conversionSuccess = HandleMarkdownOutput(
                            inputPath, inputExt, outputPath, tempFolder,
                            quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                    }
                    else
                    {
                        // Generic fallback for documents to other formats – handles images, text, structured data
                        conversionSuccess = HandleFallbackOutput(
                            inputPath, inputExt, outputPath,
                            extractImagesToFolder, imagesFolder,
                            watermarkEnabled, watermarkText, watermarkPos, watermarkOpacity, watermarkSize,
                            optimizeImages, quality);
                    }

                    switch (metadataHandling)
                    {
                        case ConversionOptions.MetadataHandling.Preserve:
                            // Preserve original file metadata when possible
                            PreserveFileMetadata(inputPath, outputPath);
                            break;
                        case ConversionOptions.MetadataHandling.Strip:
                            break;
                        case ConversionOptions.MetadataHandling.Custom:
                            break;
                    }
                
                    // Validate the output file before claiming success
                    if (conversionSuccess && File.Exists(outputPath))
                    {
                        try
                        {
                            ValidateOutputFile(outputPath, outputExt, inputPath);
                        }
                        catch (Exception validationEx)
                        {
                            ConversionErrorHandler.LogError("Output Validation", validationEx, continueOnError: true);
                            // Mark as failure if validation fails
                            conversionSuccess = false;
                        }
                    }
                    else if (conversionSuccess && !File.Exists(outputPath))
                    {
                        ConversionErrorHandler.LogError(
                            "Output Validation",
                            new InvalidDataException($"Conversion reported success but output file was not created: {outputPath}"),
                            continueOnError: true);
                        conversionSuccess = false;
                    }
                    
                    // Check if no conversion path worked
                    if (!conversionSuccess && 
                        !ConversionErrorHandler.HasErrors() && 
                        !ConversionErrorHandler.HasWarnings())
                    {
                        ConversionErrorHandler.LogError("Conversion Error", 
                            new InvalidOperationException($"Conversion from {inputExt} to {outputExt} failed"), 
                            continueOnError: true);
                    }

                    // Save error log if requested
                    ConversionErrorHandler.SaveErrorLog();
                    
                    // Return success based on the actual conversion result (don't override due to warnings)
                    return (conversionSuccess, ConversionErrorHandler.GetErrorSummary());
                }
                catch (Exception ex)
                {
                    var innerMessage = ex.InnerException?.Message;
                    var friendlyMessage = GetFriendlyErrorMessage(ex, inputExt, outputExt);

                    ConversionErrorHandler.LogError("Conversion Error", ex, continueOnError: true);
                    
                    // Get detailed error information
                    string errorInfo = ConversionErrorHandler.GetErrorSummary();
                    
                    return (false, errorInfo);
                }
                finally
                {
                    // Clean up temporary folder
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(tempFolder) && Directory.Exists(tempFolder))
                        {
                            Directory.Delete(tempFolder, true);
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore cleanup errors
                    }
                }
            });
        }
    }
}
