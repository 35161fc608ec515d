/*
 * Converts documents between office formats, mostly by handing files to LibreOffice, and also
 * builds an HTML gallery page from a set of images. The .doc, .xls and .ppt output handlers choose
 * a route from the input extension. Many routes first write an intermediate OOXML file in the temp
 * folder, then convert that file to the legacy format, and the second step runs only when the
 * first succeeded. Before calling LibreOffice, the legacy-to-OOXML converters check that it is
 * installed and offer the language pack, then fall back to text extraction on any failure. Most
 * methods at the end are one-line wrappers that pass a target format, a source extension and an
 * optional alternative converter to ConvertViaLibreOffice.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Selmelia.Utilities;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Builds one HTML page with a section per existing image and copies each image next to the
        /// output file, so the relative src attributes resolve from there. Returns true once the
        /// page is written. Returns false only when something outside the per-image block throws,
        /// such as writing outputPath, and nothing is logged. An empty imagePaths still produces a
        /// valid page with an empty document block. The quality argument is not read here.
        /// </summary>
        public static bool ConvertImagesToHtml(string[] imagePaths, string outputPath, string quality, bool watermarkEnabled = false, string watermarkText = null)
        {
            try
            {
                // The page is assembled line by line in memory and written in one call at the end,
                // so a failure part way through leaves no partial file.
                var html = new StringBuilder();
                html.AppendLine("<!DOCTYPE html>");
                html.AppendLine("<html>");
                html.AppendLine("<head>");
                html.AppendLine("  <meta charset=\"UTF-8\">");
                html.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
                html.AppendLine("  <style>");
                html.AppendLine("    body { font-family: 'Segoe UI', Arial, sans-serif; margin: 0; background-color: #e6e6e6; }");
                html.AppendLine("    .document { max-width: 960px; margin: 0 auto; padding: 40px 0; }");
                html.AppendLine("    .header { text-align: center; margin-bottom: 30px; color: #444; }");
                // Each image section is a white card with page-break-after, so printing places
                // every image on its own page.
                html.AppendLine("    .page { background: #fff; margin: 0 auto 32px; padding: 48px; box-shadow: 0 8px 24px rgba(0,0,0,0.12); page-break-after: always; }");
                // The last section is the last child of the document block (the header comes
                // before it), so this rule keeps a blank page from being added after the final
                // image.
                html.AppendLine("    .page:last-child { page-break-after: auto; }");
                html.AppendLine("    .page img { width: 100%; height: auto; display: block; margin: 0 auto; }");
                html.AppendLine("    .caption { margin-top: 12px; font-size: 13px; color: #777; text-align: center; }");
                html.AppendLine("    .watermark { position: fixed; top: 20px; right: 20px; opacity: 0.4; color: #888; z-index: 1000; font-size: 14px; }");
                // In print the grey background, shadows and margins are removed, and the page
                // breaks between sections are kept.
                html.AppendLine("    @media print { body { background: #fff; } .page { box-shadow: none; margin: 0; page-break-after: always; } }");
                html.AppendLine("  </style>");
                html.AppendLine("</head>");
                html.AppendLine("<body>");
                
                // The watermark is emitted only when it is enabled and the text is non-empty. The
                // text is inserted into the markup exactly as given.
                if (watermarkEnabled && !string.IsNullOrEmpty(watermarkText))
                {
                    html.AppendLine($"  <div class=\"watermark\">{watermarkText}</div>");
                }
                
                // The header block is emitted with no content, and the image sections follow it
                // inside the document wrapper.
                html.AppendLine("  <div class=\"document\">");
                html.AppendLine("    <div class=\"header\">");
                html.AppendLine("    </div>");
                
                // The copy target is the folder of outputPath. For a bare file name such as
                // "gallery.html" this is an empty string, and Path.Combine then yields just the
                // image file name, which is relative to the current directory.
                var targetFolder = System.IO.Path.GetDirectoryName(outputPath)!;

                foreach (var imagePath in imagePaths)
                {
                    // A path that does not exist is skipped silently, with no section and no
                    // caption.
                    if (File.Exists(imagePath))
                    {
                        // Any failure while copying or emitting one image is swallowed, so that
                        // image is left out and the remaining images are still processed.
                        try
                        {
                            var fileName = System.IO.Path.GetFileName(imagePath);
                            var destinationPath = System.IO.Path.Combine(targetFolder, fileName);

                            // The copy is skipped when the image already sits at the destination
                            // path (compared ordinally, ignoring case). Without this check
                            // File.Copy would be asked to copy a file onto itself.
                            if (!string.Equals(imagePath, destinationPath, StringComparison.OrdinalIgnoreCase))
                            {
                                // Overwrite is on, so an existing file with the same name in the
                                // target folder is replaced. If two inputs from different folders
                                // share a file name, the later copy wins and both sections point
                                // at that one file.
                                File.Copy(imagePath, destinationPath, true);
                            }

                            string dimensions;
                            try
                            {
                                // Dimensions are read from the source path, not the copy. The
                                // using declaration disposes the image at the end of this try
                                // block, which releases the file handle that System.Drawing holds.
                                using var imgForDims = System.Drawing.Image.FromFile(imagePath);
                                // For a 1920 by 1080 image the caption reads "1920 × 1080 pixels".
                                dimensions = $"{imgForDims.Width} × {imgForDims.Height} pixels";
                            }
                            catch
                            {
                                // A file that System.Drawing cannot decode still gets its section
                                // and its copy, only with a generic caption.
                                dimensions = "Unknown dimensions";
                            }

                            html.AppendLine("      <section class=\"page\">");
                            // src uses the bare file name because the image was copied beside the
                            // HTML file. alt is the name without its extension, for example
                            // "scan01" for scan01.png.
                            html.AppendLine($"        <img src=\"{fileName}\" alt=\"{System.IO.Path.GetFileNameWithoutExtension(fileName)}\" loading=\"lazy\">");
                            html.AppendLine("        <div class=\"caption\">");
                            html.AppendLine($"          {fileName} — {dimensions}");
                            html.AppendLine("        </div>");
                            html.AppendLine("      </section>");
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                
                html.AppendLine("  </div>");
                html.AppendLine("</body>");
                html.AppendLine("</html>");
                
                // File.WriteAllText without an encoding writes UTF-8 without a BOM, which matches
                // the charset declared in the head.
                File.WriteAllText(outputPath, html.ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A pass-through that forwards every argument unchanged to DrawPdfWatermark.
        /// </summary>
        private static void AddPdfWatermark(
            XGraphics graphics, 
            PdfSharp.Pdf.PdfPage page,
            ConversionOptions.WatermarkType watermarkType,
            string watermarkText,
            string position,
            double opacity,
            int fontSize,
            string watermarkColor,
            string watermarkImagePath)
        {
            DrawPdfWatermark(graphics, page, watermarkType, watermarkText, position, opacity, fontSize, watermarkColor, watermarkImagePath);
        }

        /// <summary>
        /// Produces a .doc from the input by extension. .docx and .odt go straight to LibreOffice.
        /// Other known formats are first turned into tempFolder\temp.docx, and that file is then
        /// converted to .doc; because of the &amp;&amp; operator the second step runs only if the
        /// first returned true. inputExt is matched exactly, so callers pass it lower-case with the
        /// leading dot. Only the .pdf route uses quality, layoutOption, fonts, preserveHyperlinks
        /// and optimizeImages.
        /// </summary>
        private static bool HandleDocOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality,
            ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages,
            ConversionOptions? conversionOptions = null)
        {
            switch (inputExt)
            {
                case ".docx": return ConvertDocxToDocViaLibreOffice(inputPath, outputPath, conversionOptions);
                case ".odt": return ConvertOdtToDocViaLibreOffice(inputPath, outputPath, conversionOptions);
                // RTF takes two LibreOffice passes: RTF to DOCX, then DOCX to DOC.
                case ".rtf": return ConvertRtfToDocxViaLibreOffice(inputPath, tempFolder + "\\temp.docx", conversionOptions) && ConvertDocxToDocViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                // .html and .htm share the same route. The first step is ConvertHtmlToDocx rather
                // than the LibreOffice wrapper.
                case ".html": return ConvertHtmlToDocx(inputPath, tempFolder + "\\temp.docx", conversionOptions) && ConvertDocxToDocViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                case ".htm": return ConvertHtmlToDocx(inputPath, tempFolder + "\\temp.docx", conversionOptions) && ConvertDocxToDocViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                case ".txt": return ConvertTxtToDocxViaLibreOffice(inputPath, tempFolder + "\\temp.docx", conversionOptions) && ConvertDocxToDocViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                // The PDF route is the only one that forwards the layout, font, hyperlink and
                // image options, and it does not receive conversionOptions.
                case ".pdf": return ConvertPdfToDocx(inputPath, tempFolder + "\\temp.docx", tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages) && ConvertDocxToDocViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                default:
                    // Markdown and the remaining plain-text extensions are checked here, after the
                    // explicit cases, so .txt never reaches this branch. Markdown has its own DOCX
                    // builder, and the other text types use the LibreOffice text route.
                    if (IsMarkdownExtension(inputExt) || PlainTextExtensions.Contains(inputExt))
                    {
                        string tempDocxPath = System.IO.Path.Combine(tempFolder, "temp.docx");
                        return (IsMarkdownExtension(inputExt) ? ConvertMarkdownToDocx(inputPath, tempDocxPath) : ConvertTxtToDocxViaLibreOffice(inputPath, tempDocxPath, conversionOptions))
                               && ConvertDocxToDocViaLibreOffice(tempDocxPath, outputPath, conversionOptions);
                    }

                    // Any other extension is bridged through the general DOCX handler. The bridge
                    // file gets a unique name (a GUID in "N" format, 32 hex digits) in tempFolder,
                    // or in the system temp folder when tempFolder is blank, so it cannot clash
                    // with the fixed temp.docx name.
                    var bridgeDocxPath = System.IO.Path.Combine(string.IsNullOrWhiteSpace(tempFolder) ? System.IO.Path.GetTempPath() : tempFolder,
                        $"doc_bridge_{Guid.NewGuid():N}.docx");

                    try
                    {
                        // The bridge file must exist and have a non-zero length before the DOC
                        // conversion is attempted, so an empty intermediate is never handed to
                        // LibreOffice. Any exception from these steps is swallowed and treated as
                        // failure.
                        if (HandleDocxOutput(inputPath, inputExt, bridgeDocxPath, tempFolder, quality, layoutOption, fonts,
                                              preserveHyperlinks, optimizeImages, false, "eng", conversionOptions) &&
                            File.Exists(bridgeDocxPath) && new System.IO.FileInfo(bridgeDocxPath).Length > 0 &&
                            ConvertDocxToDocViaLibreOffice(bridgeDocxPath, outputPath, conversionOptions))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The bridge file is removed whether the attempt succeeded, returned false
                        // or threw.
                        TryDeleteFile(bridgeDocxPath);
                    }

                    // Reached only when the bridge route did not succeed. The failure is logged as
                    // an unsupported conversion before returning false.
                    DocumentProcessor.ConversionErrorHandler.LogError("DOC Output", new NotSupportedException($"Conversion from {inputExt} to .doc is not supported"), true);
                    return false;
            }
        }

        /// <summary>
        /// Produces an .xls from the input. Data formats are first turned into
        /// tempFolder\temp.xlsx, and that file is then converted to .xls, with the second step
        /// gated by &amp;&amp;. Because these if-checks run before the switch, an extension that
        /// appears in PlainTextExtensions takes the text route even when the switch has its own
        /// case for it. The layout and font parameters are not used here.
        /// </summary>
        private static bool HandleXlsOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality,
            ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages,
            ConversionOptions? conversionOptions = null)
        {
            // Each data-format check is an exact, case-sensitive comparison, so ".TSV" would not
            // match.
            if (inputExt == ".tsv") return ConvertTsvToXlsx(inputPath, tempFolder + "\\temp.xlsx") && ConvertXlsxToXlsViaLibreOffice(tempFolder + "\\temp.xlsx", outputPath, conversionOptions);
            if (inputExt == ".json") return ConvertJsonToXlsx(inputPath, tempFolder + "\\temp.xlsx") && ConvertXlsxToXlsViaLibreOffice(tempFolder + "\\temp.xlsx", outputPath, conversionOptions);
            if (inputExt == ".xml") return ConvertXmlToXlsx(inputPath, tempFolder + "\\temp.xlsx") && ConvertXlsxToXlsViaLibreOffice(tempFolder + "\\temp.xlsx", outputPath, conversionOptions);
            if (inputExt == ".html" || inputExt == ".htm") return ConvertHtmlTableToXlsx(inputPath, tempFolder + "\\temp.xlsx") && ConvertXlsxToXlsViaLibreOffice(tempFolder + "\\temp.xlsx", outputPath, conversionOptions);
            if (inputExt == ".txt" || PlainTextExtensions.Contains(inputExt)) return ConvertTextToXlsx(inputPath, tempFolder + "\\temp.xlsx") && ConvertXlsxToXlsViaLibreOffice(tempFolder + "\\temp.xlsx", outputPath, conversionOptions);
            
            switch (inputExt)
            {
                // .xlsx and .xlsm are passed directly to the same XLSX-to-XLS conversion, with no
                // intermediate file.
                case ".xlsx": return ConvertXlsxToXlsViaLibreOffice(inputPath, outputPath, conversionOptions);
                case ".xlsm": return ConvertXlsxToXlsViaLibreOffice(inputPath, outputPath, conversionOptions);
                case ".ods": return ConvertOdsToXlsViaLibreOffice(inputPath, outputPath, conversionOptions);
                // CSV is first parsed into an XLSX by ConvertCsvToXlsx, and that file is then
                // handed to LibreOffice.
                case ".csv": return ConvertCsvToXlsx(inputPath, tempFolder + "\\temp.xlsx") && ConvertXlsxToXlsViaLibreOffice(tempFolder + "\\temp.xlsx", outputPath, conversionOptions);
                // PDF input has its tables extracted into the intermediate XLSX. tempFolder is
                // passed as the working folder for that extraction.
                case ".pdf": return ConvertPdfToXlsxWithTables(inputPath, tempFolder + "\\temp.xlsx", tempFolder) && ConvertXlsxToXlsViaLibreOffice(tempFolder + "\\temp.xlsx", outputPath, conversionOptions);
                default:
                    // Any extension not matched above is logged as an unsupported conversion, and
                    // the method returns false.
                    DocumentProcessor.ConversionErrorHandler.LogError("XLS Output", new NotSupportedException($"Conversion from {inputExt} to .xls is not supported"), true);
                    return false;
            }
        }

        /// <summary>
        /// Produces a .ppt. .pptx and .odp are converted directly. PDF and text input first become
        /// tempFolder\temp.pptx, and that file is then converted to .ppt, with the second step
        /// gated by &amp;&amp;.
        /// </summary>
        private static bool HandlePptOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality,
            ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages,
            ConversionOptions? conversionOptions = null)
        {
            switch (inputExt)
            {
                case ".pptx": return ConvertPptxToPptViaLibreOffice(inputPath, outputPath, conversionOptions);
                case ".odp": return ConvertOdpToPptViaLibreOffice(inputPath, outputPath, conversionOptions);
                // PDF pages become slides in the intermediate PPTX. Only this route uses
                // optimizeImages and quality.
                case ".pdf": return ConvertPdfToPptxWithImages(inputPath, tempFolder + "\\temp.pptx", tempFolder, optimizeImages, quality) && ConvertPptxToPptViaLibreOffice(tempFolder + "\\temp.pptx", outputPath, conversionOptions);
                case ".txt": return ConvertTextToPptx(inputPath, tempFolder + "\\temp.pptx") && ConvertPptxToPptViaLibreOffice(tempFolder + "\\temp.pptx", outputPath, conversionOptions);
                default:
                    // Plain-text extensions other than .txt follow the same route as .txt.
                    if (PlainTextExtensions.Contains(inputExt))
                        return ConvertTextToPptx(inputPath, tempFolder + "\\temp.pptx") && ConvertPptxToPptViaLibreOffice(tempFolder + "\\temp.pptx", outputPath, conversionOptions);
                    DocumentProcessor.ConversionErrorHandler.LogError("PPT Output", new NotSupportedException($"Conversion from {inputExt} to .ppt is not supported"), true);
                    return false;
            }
        }

        /// <summary>
        /// Converts a legacy .doc to .docx with its own temp-directory handling instead of
        /// ConvertViaLibreOffice. Every failure path ends in FallbackToTextExtraction: LibreOffice
        /// missing, conversion reported as failed, no .docx produced, or any exception. So the
        /// return value reflects either the LibreOffice result or the fallback's result.
        /// </summary>
        private static bool ConvertDocToDocxViaLibreOffice(string inputPath, string outputPath)
        {
            try
            {
                if (!EnsureLibreOfficeInstalled())
                {
                    return FallbackToTextExtraction(inputPath, outputPath, ".doc");
                }

                // This runs only once LibreOffice is known to be present. Its failures are
                // swallowed inside, so it never stops the conversion.
                EnsureLanguagePackInstalled();

                // The destination folder is created up front so the final File.Copy cannot fail on
                // a missing directory. An empty folder name, as with a bare file name, is skipped.
                var outputDir = System.IO.Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                // A fresh, uniquely named directory per call means the .docx search below only
                // sees files from this conversion.
                var tempConversionDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"libreoffice_doc_conv_{Guid.NewGuid()}");
                Directory.CreateDirectory(tempConversionDir);

                try
                {
                    // The asynchronous conversion is blocked on synchronously. Item1 of the
                    // returned tuple is checked as the success flag.
                    var convertResult = Selmelia.Utilities.LibreOfficeUtility.ConvertAsync(inputPath, "docx", tempConversionDir).GetAwaiter().GetResult();

                    if (!convertResult.Item1)
                    {
                        return FallbackToTextExtraction(inputPath, outputPath, ".doc");
                    }

                    // The expected output carries the input's base name, so report.doc is looked
                    // for as report.docx in the temp directory.
                    var baseName = System.IO.Path.GetFileNameWithoutExtension(inputPath);
                    var tempOutputPath = System.IO.Path.Combine(tempConversionDir, baseName + ".docx");

                    if (!File.Exists(tempOutputPath))
                    {
                        // If that name is absent, the first .docx in the directory is used
                        // instead. Because the directory was created for this call, any .docx
                        // found there comes from this conversion.
                        var files = Directory.GetFiles(tempConversionDir, "*.docx");
                        if (files.Length > 0)
                        {
                            tempOutputPath = files[0];
                        }
                        else
                        {
                            return FallbackToTextExtraction(inputPath, outputPath, ".doc");
                        }
                    }

                    // Overwrite is on, so an existing file at outputPath is replaced.
                    File.Copy(tempOutputPath, outputPath, true);

                    return true;
                }
                finally
                {
                    // The temp directory is removed on every exit from the inner block, including
                    // the fallback returns. A failed delete is ignored so it cannot change the
                    // result.
                    try
                    {
                        if (Directory.Exists(tempConversionDir))
                        {
                            Directory.Delete(tempConversionDir, true);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
                // This catches exceptions from directory creation, the conversion call and the
                // copy, and sends all of them to the fallback.
                return FallbackToTextExtraction(inputPath, outputPath, ".doc");
            }
        }

        /// <summary>
        /// Follows the same steps as the .doc converter above, but requests "pptx", searches for
        /// *.pptx and passes ".ppt" to the fallback.
        /// </summary>
        private static bool ConvertPptToPptxViaLibreOffice(string inputPath, string outputPath)
        {
            try
            {
                if (!EnsureLibreOfficeInstalled())
                {
                    return FallbackToTextExtraction(inputPath, outputPath, ".ppt");
                }

                EnsureLanguagePackInstalled();

                var outputDir = System.IO.Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                var tempConversionDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"libreoffice_ppt_conv_{Guid.NewGuid()}");
                Directory.CreateDirectory(tempConversionDir);

                try
                {
                    var convertResult = Selmelia.Utilities.LibreOfficeUtility.ConvertAsync(inputPath, "pptx", tempConversionDir).GetAwaiter().GetResult();

                    if (!convertResult.Item1)
                    {
                        return FallbackToTextExtraction(inputPath, outputPath, ".ppt");
                    }

                    var baseName = System.IO.Path.GetFileNameWithoutExtension(inputPath);
                    var tempOutputPath = System.IO.Path.Combine(tempConversionDir, baseName + ".pptx");

                    if (!File.Exists(tempOutputPath))
                    {
                        var files = Directory.GetFiles(tempConversionDir, "*.pptx");
                        if (files.Length > 0)
                        {
                            tempOutputPath = files[0];
                        }
                        else
                        {
                            return FallbackToTextExtraction(inputPath, outputPath, ".ppt");
                        }
                    }

                    File.Copy(tempOutputPath, outputPath, true);

                    return true;
                }
                finally
                {
                    try
                    {
                        if (Directory.Exists(tempConversionDir))
                        {
                            Directory.Delete(tempConversionDir, true);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
                return FallbackToTextExtraction(inputPath, outputPath, ".ppt");
            }
        }

        // The WPF types stay in the three methods below, so the LibreOffice routes and their
        // fallbacks, and the image routes that also ask HasWpfApplication, run where the WPF
        // assemblies are not loaded (the CLI without the desktop runtime).
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool HasWpfApplication()
        {
            // Because the probe is not inlined, a failure to load the WPF assembly surfaces when
            // ProbeWpfApplication is compiled, at this call inside the try, and so it yields false
            // instead of escaping.
            try { return ProbeWpfApplication(); } catch (Exception) { return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool ProbeWpfApplication() => Application.Current != null;

        /// <summary>
        /// The download is started through the dispatcher so the banner is created on the UI
        /// thread, but it is awaited on the calling thread. A task that was never assigned counts
        /// as a failed download.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool DownloadModuleWithBannerOnUiThread(ModuleManager.ModuleType module, string title, string message)
        {
            // Dispatcher.Invoke is synchronous, so the task assigned inside the lambda is visible
            // here as soon as Invoke returns.
            System.Threading.Tasks.Task<bool>? downloadTask = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                downloadTask = ModuleDownloadHelper.DownloadModuleWithBannerAsync(
                    Application.Current.MainWindow, module, title, message);
            });

            // The calling thread blocks until the download task completes, and its boolean result
            // is returned.
            return downloadTask?.GetAwaiter().GetResult() ?? false;
        }

        /// <summary>
        /// Returns true at once when LibreOffice is found. Otherwise a download with a banner is
        /// offered only inside a running WPF application; without one it returns false straight
        /// away, and the callers then use their fallbacks.
        /// </summary>
        private static bool EnsureLibreOfficeInstalled()
        {
            if (Selmelia.Utilities.LibreOfficeUtility.IsLibreOfficeInstalled())
            {
                return true;
            }

            if (HasWpfApplication())
            {
                var downloadSuccess = DownloadModuleWithBannerOnUiThread(
                    ModuleManager.ModuleType.LibreOffice,
                    EmailSender.T("Document Converter"),
                    EmailSender.T("Document conversion requires additional files"));
                if (downloadSuccess)
                {
                    // The cache is invalidated before the re-check, so the following
                    // IsLibreOfficeInstalled call reflects the files just downloaded.
                    Selmelia.Utilities.LibreOfficeUtility.InvalidateCache();
                    // A successful download still returns false if LibreOffice is not detected
                    // afterwards.
                    return Selmelia.Utilities.LibreOfficeUtility.IsLibreOfficeInstalled();
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// A best-effort step that never throws. It returns early when the UI language maps to a
        /// LibreOffice base language or the pack is already installed. Otherwise it tries
        /// EnsureLanguagePackAsync, and only if that returns false does it offer the banner
        /// download.
        /// </summary>
        private static void EnsureLanguagePackInstalled()
        {
            try
            {
                // The application's current UI language is mapped to a LibreOffice language code,
                // and every check below uses that code.
                var currentLanguage = Selmelia.Utilities.LocalizationManager.Instance.GetCurrentLanguage();
                var libreOfficeLanguage = Selmelia.Utilities.LibreOfficeUtility.SelmeliaToLibreOfficeLanguageCode(currentLanguage);

                if (Selmelia.Utilities.LibreOfficeUtility.GetBaseLanguages().Contains(libreOfficeLanguage))
                {
                    return;
                }

                if (Selmelia.Utilities.LibreOfficeUtility.IsLanguagePackInstalled(libreOfficeLanguage))
                {
                    return;
                }

                // The async call runs on a thread-pool thread through Task.Run. Its continuations
                // therefore do not need the calling thread's synchronization context while that
                // thread blocks on GetResult.
                var langPackDownloaded = System.Threading.Tasks.Task.Run(async () => 
                    await Selmelia.Utilities.LibreOfficeUtility.EnsureLanguagePackAsync(libreOfficeLanguage)
                ).GetAwaiter().GetResult();

                if (langPackDownloaded)
                {
                    return;
                }

                // Without a running WPF application (or without WPF at all) this call throws. The
                // exception is caught below, so no banner is shown.
                var success = DownloadModuleWithBannerOnUiThread(
                    ModuleManager.ModuleType.LibreOffice,
                    EmailSender.T("Language Pack"),
                    string.Format(EmailSender.T("Downloading language pack: {0}"), libreOfficeLanguage));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This wrapper hands ConvertLegacyExcelToXlsx to ConvertViaLibreOffice as the delegate
        /// argument; most wrappers below pass null in that position.
        /// </summary>
        private static bool ConvertXlsToXlsxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "xlsx", ".xls", () => ConvertLegacyExcelToXlsx(inputPath, outputPath), conversionOptions);
        }

        private static bool ConvertRtfToDocxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // The delegate reads the RTF file as raw text, control words included, and writes that
            // text into a new DOCX through CreateDocxFromText.
            return ConvertViaLibreOffice(inputPath, outputPath, "docx", ".rtf", () =>
            {
                var rtfContent = File.ReadAllText(inputPath);
                return CreateDocxFromText(outputPath, rtfContent);
            }, conversionOptions);
        }

        private static bool ConvertOdpToPptxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // From here on, each wrapper differs only in the target format string (no dot) and the
            // source extension (with dot) it passes, apart from the .pptx-to-PDF wrapper, which
            // also supplies a delegate.
            return ConvertViaLibreOffice(inputPath, outputPath, "pptx", ".odp", null, conversionOptions);
        }

        private static bool ConvertOdsToXlsxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "xlsx", ".ods", null, conversionOptions);
        }

        private static bool ConvertDocToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // The legacy binary formats (.doc, .ppt, .xls) go to PDF with no alternative converter
            // supplied.
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".doc", null, conversionOptions);
        }

        private static bool ConvertPptToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".ppt", null, conversionOptions);
        }

        private static bool ConvertXlsToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".xls", null, conversionOptions);
        }

        private static bool ConvertPdfToDocxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // PDF input is sent to LibreOffice with "docx" as the target. HandleDocOutput uses
            // ConvertPdfToDocx instead.
            return ConvertViaLibreOffice(inputPath, outputPath, "docx", ".pdf", null, conversionOptions);
        }

        private static bool ConvertOdtToDocxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "docx", ".odt", null, conversionOptions);
        }

        private static bool ConvertPdfToXlsxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "xlsx", ".pdf", null, conversionOptions);
        }

        private static bool ConvertPdfToPptxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "pptx", ".pdf", null, conversionOptions);
        }

        private static bool ConvertPdfToOdtViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "odt", ".pdf", null, conversionOptions);
        }

        private static bool ConvertPdfToHtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // The PDF-to-HTML, ODT and RTF wrappers pass the same ".pdf" source extension and
            // differ only in the target.
            return ConvertViaLibreOffice(inputPath, outputPath, "html", ".pdf", null, conversionOptions);
        }

        private static bool ConvertPdfToRtfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "rtf", ".pdf", null, conversionOptions);
        }

        private static bool ConvertDocxToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // Office Open XML sources to PDF, ODF, HTML and RTF follow the same pattern, one
            // wrapper per pair.
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".docx", null, conversionOptions);
        }

        private static bool ConvertDocxToOdtViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "odt", ".docx", null, conversionOptions);
        }

        private static bool ConvertDocxToHtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "html", ".docx", null, conversionOptions);
        }

        private static bool ConvertDocxToRtfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "rtf", ".docx", null, conversionOptions);
        }

        private static bool ConvertPptxToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // The delegate converts the PPTX natively to PDF at "High" quality, so this pair has
            // an alternative that does not depend on LibreOffice.
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".pptx", () => ConvertPptxToPdfNative(inputPath, outputPath, "High"), conversionOptions);
        }

        private static bool ConvertPptxToOdpViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "odp", ".pptx", null, conversionOptions);
        }

        private static bool ConvertPptxToHtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "html", ".pptx", null, conversionOptions);
        }

        private static bool ConvertXlsxToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".xlsx", null, conversionOptions);
        }

        private static bool ConvertXlsxToOdsViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "ods", ".xlsx", null, conversionOptions);
        }

        private static bool ConvertXlsxToHtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "html", ".xlsx", null, conversionOptions);
        }

        private static bool ConvertXlsxToCsvViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // The CSV targets take the format string "csv" unchanged from spreadsheet sources.
            return ConvertViaLibreOffice(inputPath, outputPath, "csv", ".xlsx", null, conversionOptions);
        }

        private static bool ConvertOdtToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".odt", null, conversionOptions);
        }

        private static bool ConvertOdtToHtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "html", ".odt", null, conversionOptions);
        }

        private static bool ConvertOdtToRtfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "rtf", ".odt", null, conversionOptions);
        }

        private static bool ConvertOdsToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".ods", null, conversionOptions);
        }

        private static bool ConvertOdsToCsvViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "csv", ".ods", null, conversionOptions);
        }

        private static bool ConvertOdsToHtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "html", ".ods", null, conversionOptions);
        }

        private static bool ConvertOdpToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".odp", null, conversionOptions);
        }

        private static bool ConvertOdpToHtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "html", ".odp", null, conversionOptions);
        }

        private static bool ConvertRtfToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".rtf", null, conversionOptions);
        }

        private static bool ConvertRtfToOdtViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "odt", ".rtf", null, conversionOptions);
        }

        private static bool ConvertRtfToHtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "html", ".rtf", null, conversionOptions);
        }

        private static bool ConvertHtmlToDocxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // HTML input is identified as ".html" here, including when a caller routes an .htm
            // file through it.
            return ConvertViaLibreOffice(inputPath, outputPath, "docx", ".html", null, conversionOptions);
        }

        private static bool ConvertHtmlToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".html", null, conversionOptions);
        }

        private static bool ConvertHtmlToOdtViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "odt", ".html", null, conversionOptions);
        }

        private static bool ConvertHtmlToRtfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "rtf", ".html", null, conversionOptions);
        }

        private static bool ConvertTxtToDocxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // The text route that HandleDocOutput uses for .txt and other plain-text input before
            // the DOCX-to-DOC step.
            return ConvertViaLibreOffice(inputPath, outputPath, "docx", ".txt", null, conversionOptions);
        }

        private static bool ConvertTxtToPdfViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "pdf", ".txt", null, conversionOptions);
        }

        private static bool ConvertTxtToOdtViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "odt", ".txt", null, conversionOptions);
        }

        private static bool ConvertDocxToDocViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // This is the final step of every two-stage route in HandleDocOutput, including the
            // bridge through HandleDocxOutput.
            return ConvertViaLibreOffice(inputPath, outputPath, "doc", ".docx", null, conversionOptions);
        }

        private static bool ConvertXlsxToXlsViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // This is the final step of every two-stage route in HandleXlsOutput, and the direct
            // route for .xlsx and .xlsm.
            return ConvertViaLibreOffice(inputPath, outputPath, "xls", ".xlsx", null, conversionOptions);
        }

        private static bool ConvertPptxToPptViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // This is the final step of the PDF and text routes in HandlePptOutput, and the direct
            // route for .pptx.
            return ConvertViaLibreOffice(inputPath, outputPath, "ppt", ".pptx", null, conversionOptions);
        }

        private static bool ConvertOdtToDocViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // Direct routes from the ODF formats to the legacy binary formats, with no
            // intermediate file.
            return ConvertViaLibreOffice(inputPath, outputPath, "doc", ".odt", null, conversionOptions);
        }

        private static bool ConvertOdsToXlsViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "xls", ".ods", null, conversionOptions);
        }

        private static bool ConvertOdpToPptViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "ppt", ".odp", null, conversionOptions);
        }

        private static bool ConvertDocxToDotxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            // Template targets (.dotx, .xltx, .potx, .ott, .ots) take the same path, with the
            // template extension passed as the format string.
            return ConvertViaLibreOffice(inputPath, outputPath, "dotx", ".docx", null, conversionOptions);
        }

        private static bool ConvertXlsxToXltxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "xltx", ".xlsx", null, conversionOptions);
        }

        private static bool ConvertPptxToPotxViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "potx", ".pptx", null, conversionOptions);
        }

        private static bool ConvertOdtToOttViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "ott", ".odt", null, conversionOptions);
        }

        private static bool ConvertOdsToOtsViaLibreOffice(string inputPath, string outputPath, ConversionOptions? conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "ots", ".ods", null, conversionOptions);
        }
    }
}
