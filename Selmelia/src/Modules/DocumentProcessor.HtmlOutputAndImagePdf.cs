/*
 * Converts documents of many input types into one HTML file, and converts image files (and DjVu,
 * by way of a TIFF) into a PDF with one image per page. HandleHtmlOutput chooses a branch from the
 * input extension. Markdown and plain text are wrapped in a generated page, and HTML is patched in
 * place. Office and legacy formats go first to LibreOffice helpers and fall back to text
 * extraction, DOCX falls back to a regex walk of its XML, and PDFs are rebuilt page by page from
 * extracted text and images. On the PDF side, ConvertDjvuToPdf decodes to TIFF and passes it to
 * ConvertImagesToPdf, which writes every frame to a file PdfSharp can load and draws it scaled
 * onto its own page. The TryDelete helpers remove temporary files and folders in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Markdig;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Drawing;
using System.Drawing.Imaging;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        #region HTML Conversion Support (Extended)

        /// <summary>
        /// Handles conversion TO HTML for all document formats
        /// </summary>
        private static bool HandleHtmlOutput(
            string inputPath,
            string inputExt,
            string outputPath,
            ConversionOptions.LayoutPreservation layoutOption,
            string fonts,
            bool watermarkEnabled,
            string watermarkText,
            ConversionOptions.WatermarkPosition watermarkPos,
            double watermarkOpacity,
            int watermarkSize,
            bool extractImagesToFolder,
            string imagesFolder,
            bool preserveHyperlinks,
            bool optimizeImages,
            string quality,
            bool splitDocumentEnabled,
            ConversionOptions.SplitType splitType,
            int splitHeadingLevel,
            string splitDocumentsFolder,
            int pagesPerDocument,
            ConversionOptions conversionOptions = null)
        {
            // Missing input or an empty output path throws instead of returning false. Several
            // branches catch their own failures and report false, but the Markdown, HTML and
            // plain-text branches let file errors propagate. The extension tests below are exact
            // string comparisons, so inputExt must already be lowercase with its leading dot, for
            // example ".docx", or it will not match those literal branches.
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                throw new FileNotFoundException($"Input file not found: {inputPath}");
            }

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("Output path cannot be null or empty");
            }

            // Ensure output directory exists
            try
            {
                // Errors while creating the folder are logged and not rethrown, so conversion
                // still goes ahead. A bare file name gives an empty directory, and no folder is
                // created.
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error creating output directory: {ex.Message}");
            }

            // success stays false unless a branch sets it. Branches that write nothing, such as an
            // Apple package with no recoverable text, return false.
            bool success = false;

            // If markdown, convert first to HTML content then compose with our layout/watermark
            if (IsMarkdownExtension(inputExt))
            {
                string mdContent = File.ReadAllText(inputPath);
                // Markdig renders the Markdown to an HTML fragment with the shared
                // MarkdownPipeline. The fragment is passed with the layout, font and watermark
                // settings to BuildHtmlDocumentFromContent, whose result is the whole file written
                // out.
                string mdHtml = Markdig.Markdown.ToHtml(mdContent, MarkdownPipeline);
                string doc = BuildHtmlDocumentFromContent(mdHtml, layoutOption, fonts, watermarkEnabled, watermarkText, watermarkPos, watermarkOpacity, watermarkSize);
                File.WriteAllText(outputPath, doc, Encoding.UTF8);
                success = true;
            }
            else if (inputExt == ".pdf")
            {
                // PDF to HTML with proper image and text extraction
                string tempFolder = Path.GetTempPath();
                // The system temp path is handed on as the working folder for page extraction. The
                // layout, font and watermark settings are not passed to this branch.
                success = ConvertPdfToHtmlWithImages(inputPath, outputPath, tempFolder, extractImagesToFolder, imagesFolder, quality, optimizeImages);
            }
            // Handle PowerPoint files
            else if (inputExt == ".pptx")
            {
                // Each Office and OpenDocument format below goes to its own LibreOffice-based
                // helper, which receives only the full options object. The helper's boolean result
                // becomes the branch result.
                success = ConvertPptxToHtmlViaLibreOffice(inputPath, outputPath, conversionOptions);
            }
            // Handle Excel files
            else if (inputExt == ".xlsx")
            {
                success = ConvertXlsxToHtmlViaLibreOffice(inputPath, outputPath, conversionOptions);
            }
            // Handle ODF files (OpenDocument)
            else if (inputExt == ".odt")
            {
                success = ConvertOdtToHtmlViaLibreOffice(inputPath, outputPath, conversionOptions);
            }
            else if (inputExt == ".ods")
            {
                success = ConvertOdsToHtmlViaLibreOffice(inputPath, outputPath, conversionOptions);
            }
            else if (inputExt == ".odp")
            {
                success = ConvertOdpToHtmlViaLibreOffice(inputPath, outputPath, conversionOptions);
            }
            else if (inputExt == ".rtf")
            {
                success = ConvertRtfToHtmlViaLibreOffice(inputPath, outputPath, conversionOptions);
            }
            else if (inputExt == ".docx")
            {
                // Use LibreOffice as primary for layout preservation
                try
                {
                    // LibreOffice's result only counts when it also left a non-empty file at
                    // outputPath. A true return with a missing or zero-length file is downgraded
                    // to false, so the OpenXML fallback below runs.
                    success = ConvertDocxToHtmlViaLibreOffice(inputPath, outputPath, conversionOptions);
                    if (success && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                    {
                        // LibreOffice produced a valid HTML file
                    }
                    else
                    {
                        success = false;
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"LibreOffice DOCX conversion failed: {ex.Message}");
                    success = false;
                }

                // Fallback to OpenXML if LibreOffice failed
                if (!success)
                {
                    // The fallback treats the DOCX as a ZIP and reads word/document.xml directly,
                    // so it does not depend on LibreOffice. Any exception inside it is logged and
                    // leaves success false.
                    try
                    {
                        // Extract and handle images
                        bool extractToOutputDir = !extractImagesToFolder;
                        // When extractImagesToFolder is false, no images folder is prepared, and
                        // ExtractDocxImages receives outputPath with the flag set. Otherwise it
                        // gets the folder returned by EnsureImagesFolder.
                        string imageFolder = extractToOutputDir ? null : EnsureImagesFolder(outputPath, imagesFolder);

                        // Read DOCX as ZIP
                        using (var archive = ZipFile.OpenRead(inputPath))
                        {
                            // Extract images
                            var imageMap = ExtractDocxImages(archive, extractToOutputDir ? outputPath : imageFolder, extractToOutputDir,
                                imagesFolder, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize,
                                optimizeImages, quality);

                            // Get text content
                            var documentEntry = archive.GetEntry("word/document.xml");
                            // Without word/document.xml, no HTML is written and success stays
                            // false, even though ExtractDocxImages has already run.
                            if (documentEntry != null)
                            {
                                string documentXml;
                                using (var stream = documentEntry.Open())
                                using (var reader = new StreamReader(stream))
                                    documentXml = reader.ReadToEnd();

                                // Parse relationships to get image references and hyperlinks
                                var relEntry = archive.GetEntry("word/_rels/document.xml.rels");
                                // Relationships default to an empty string. When the .rels part is
                                // missing, every hyperlink and image lookup below fails to match
                                // and that content is dropped.
                                string relationshipsXml = "";
                                if (relEntry != null)
                                {
                                    using (var stream = relEntry.Open())
                                    using (var reader = new StreamReader(stream))
                                        relationshipsXml = reader.ReadToEnd();
                                }

                                // Convert to HTML
                                StringBuilder htmlBuilder = new StringBuilder();
                                htmlBuilder.AppendLine("<!DOCTYPE html>");
                                htmlBuilder.AppendLine("<html>");
                                htmlBuilder.AppendLine("<head>");
                                htmlBuilder.AppendLine("  <meta charset=\"UTF-8\">");
                                htmlBuilder.AppendLine("  <title>Converted Document</title>");
                                htmlBuilder.AppendLine("  <style>");

                                // Add CSS based on font option
                                if (fonts.Equals("OptimizeForScreen", StringComparison.OrdinalIgnoreCase))
                                {
                                    // fonts selects one of three body font rules by
                                    // case-insensitive name. Any value other than
                                    // OptimizeForScreen or UseSystem gets a generic serif family.
                                    htmlBuilder.AppendLine("    body { font-family: Arial, Helvetica, sans-serif; line-height: 1.6; }");
                                }
                                else if (fonts.Equals("UseSystem", StringComparison.OrdinalIgnoreCase))
                                {
                                    htmlBuilder.AppendLine("    body { font-family: system-ui, -apple-system, sans-serif; }");
                                }
                                else
                                {
                                    htmlBuilder.AppendLine("    body { font-family: serif; }");
                                }

                                // Add layout styles from selected option (common helper ensures consistency)
                                ApplyHtmlLayoutStyles(htmlBuilder, layoutOption, fonts);

                                htmlBuilder.AppendLine("  </style>");
                                htmlBuilder.AppendLine("</head>");
                                htmlBuilder.AppendLine("<body>");

                                // Add watermark if enabled
                                if (watermarkEnabled && !string.IsNullOrEmpty(watermarkText))
                                {
                                    AddHtmlWatermark(htmlBuilder, watermarkText, watermarkPos, watermarkOpacity, watermarkSize);
                                }

                                htmlBuilder.AppendLine("  <div class=\"document-content content\">");

                                // Parse and convert document content
                                var paragraphs = Regex.Matches(documentXml, @"<w:p[^>]*>(.*?)</w:p>");
                                // Paragraphs and runs are found with regular expressions over the
                                // raw XML, not with an XML parser. Each w:p becomes one HTML p,
                                // and within it each run can add text, then a link, then an image,
                                // in that order.
                                foreach (Match paragraph in paragraphs)
                                {
                                    htmlBuilder.AppendLine("    <p>");

                                    var runs = Regex.Matches(paragraph.Groups[1].Value, @"<w:r[^>]*>(.*?)</w:r>");
                                    foreach (Match run in runs)
                                    {
                                        string runContent = run.Groups[1].Value;

                                        // Handle text
                                        Match textMatch = Regex.Match(runContent, @"<w:t[^>]*>(.*?)</w:t>");
                                        if (textMatch.Success)
                                        {
                                            // Only the first w:t element of a run is matched, and
                                            // its captured inner XML is HTML-encoded as it is
                                            // appended.
                                            htmlBuilder.Append(WebUtility.HtmlEncode(textMatch.Groups[1].Value));
                                        }

                                        // Handle hyperlinks
                                        if (preserveHyperlinks)
                                        {
                                            Match hyperlinkMatch = Regex.Match(runContent,
                                                @"<w:hyperlink[^>]*r:id=""([^""]+)""[^>]*>(.*?)</w:hyperlink>");
                                            if (hyperlinkMatch.Success)
                                            {
                                                // The r:id names a Relationship in
                                                // document.xml.rels. Its Target is looked up with a
                                                // pattern that expects Id to be the first attribute,
                                                // followed by a space.
                                                string relId = hyperlinkMatch.Groups[1].Value;
                                                string linkText = hyperlinkMatch.Groups[2].Value;

                                                // Find the actual target from relationships
                                                string targetPattern = $"<Relationship Id=\\\"{relId}\\\" [^>]*Target=\\\"([^\\\"]+)\\\"";
                                                Match targetMatch = Regex.Match(relationshipsXml, targetPattern);
                                                if (targetMatch.Success)
                                                {
                                                    // GetHyperlinkHref returns null for targets it will
                                                    // not turn into a link, and then the text is kept
                                                    // without an anchor. The href it returns is already
                                                    // encoded, so it is inserted as is.
                                                    string href = GetHyperlinkHref(targetMatch.Groups[1].Value);
                                                    if (href != null)
                                                    {
                                                        htmlBuilder.Append($"<a href=\"{href}\">{WebUtility.HtmlEncode(linkText)}</a>");
                                                    }
                                                    else
                                                    {
                                                        htmlBuilder.Append(WebUtility.HtmlEncode(linkText));
                                                    }
                                                }
                                            }
                                        }

                                        // Handle images
                                        Match drawingMatch = Regex.Match(runContent, @"<w:drawing>(.*?)</w:drawing>");
                                        if (drawingMatch.Success)
                                        {
                                            // Only the first a:blip r:embed inside the drawing is
                                            // used. Its id resolves through the same relationship
                                            // lookup as hyperlinks.
                                            Match blipMatch = Regex.Match(drawingMatch.Groups[1].Value, @"<a:blip r:embed=""([^""]+)""");
                                            if (blipMatch.Success)
                                            {
                                                string embedId = blipMatch.Groups[1].Value;

                                                // Find the target from relationships
                                                string targetPattern = $"<Relationship Id=\\\"{embedId}\\\" [^>]*Target=\\\"([^\\\"]+)\\\"";
                                                Match targetMatch = Regex.Match(relationshipsXml, targetPattern);
                                                if (targetMatch.Success)
                                                {
                                                    string target = targetMatch.Groups[1].Value;

                                                    // Relationship targets are relative to the word
                                                    // folder, for example media/image1.png. A bare name
                                                    // such as image1.png gets the prefix added, so both
                                                    // forms reach the same imageMap key.
                                                    if (!target.StartsWith("media/"))
                                                    {
                                                        target = "media/" + target;
                                                    }

                                                    // A drawing whose image is not in imageMap is
                                                    // skipped without output. A found image is placed
                                                    // between line breaks inside the current paragraph,
                                                    // with its map value used verbatim as src.
                                                    if (imageMap.ContainsKey(target))
                                                    {
                                                        string imgSrc = imageMap[target];
                                                        htmlBuilder.AppendLine($"<br/><img src=\"{imgSrc}\" alt=\"Image\" /><br/>");
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    htmlBuilder.AppendLine("    </p>");
                                }

                                htmlBuilder.AppendLine("  </div>");
                                htmlBuilder.AppendLine("</body>");
                                htmlBuilder.AppendLine("</html>");

                                // File.WriteAllText without an encoding argument writes UTF-8
                                // without a byte order mark, which matches the meta charset
                                // declared above.
                                File.WriteAllText(outputPath, htmlBuilder.ToString());
                                success = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"OpenXML based DOCX conversion error: {ex.Message}");
                        success = false;
                    }
                }
            }
            else if (inputExt == ".html" || inputExt == ".htm" || inputExt == ".xhtml" || inputExt == ".mhtml")
            {
                // Existing HTML is copied through. HtmlAgilityPack is used only when a watermark
                // or a non-Preserve layout must be injected; otherwise the text is written back
                // unchanged.
                string html = File.ReadAllText(inputPath);
                if (watermarkEnabled && !string.IsNullOrEmpty(watermarkText))
                {
                    var doc = new HtmlAgilityPack.HtmlDocument();
                    doc.LoadHtml(html);
                    var body = doc.DocumentNode.SelectSingleNode("//body");
                    if (body != null)
                    {
                        // The watermark is a fixed-position div prepended as the body's first
                        // child. pointer-events is set to none so it does not capture clicks, and
                        // watermarkText is assigned as its inner HTML.
                        var wm = doc.CreateElement("div");
                        string posStyle = GetWatermarkPositionStyle(watermarkPos);
                        wm.SetAttributeValue("style", $"position: fixed; {posStyle}; opacity: {watermarkOpacity}; font-size: {watermarkSize}px; color: rgba(128, 128, 128, 0.7); z-index: 1000; pointer-events: none;");
                        wm.InnerHtml = watermarkText;
                        body.PrependChild(wm);

                        // On the watermark path, layout styles are only added when a body element
                        // exists. A document without a body is written back unchanged, even when a
                        // layout option is set.
                        if (layoutOption != ConversionOptions.LayoutPreservation.Preserve)
                        {
                            // ApplyHtmlLayoutStyles fills a StringBuilder that becomes the content
                            // of a new style element appended to the head. When there is no head,
                            // a new one is placed at the very start of the document node.
                            var style = doc.CreateElement("style");
                            var sb = new StringBuilder();
                            ApplyHtmlLayoutStyles(sb, layoutOption, fonts);
                            style.InnerHtml = sb.ToString();
                            var head = doc.DocumentNode.SelectSingleNode("//head");
                            if (head != null)
                            {
                                head.AppendChild(style);
                            }
                            else
                            {
                                var newHead = doc.CreateElement("head");
                                newHead.AppendChild(style);
                                doc.DocumentNode.PrependChild(newHead);
                            }
                        }
                        html = doc.DocumentNode.OuterHtml;
                    }
                }
                else if (layoutOption != ConversionOptions.LayoutPreservation.Preserve)
                {
                    // This is the same style injection as above, for a file without a watermark.
                    // Preserve leaves the markup untouched.
                    var doc = new HtmlAgilityPack.HtmlDocument();
                    doc.LoadHtml(html);
                    var style = doc.CreateElement("style");
                    var sb = new StringBuilder();
                    ApplyHtmlLayoutStyles(sb, layoutOption, fonts);
                    style.InnerHtml = sb.ToString();
                    var head = doc.DocumentNode.SelectSingleNode("//head");
                    if (head != null)
                    {
                        head.AppendChild(style);
                    }
                    else
                    {
                        var newHead = doc.CreateElement("head");
                        newHead.AppendChild(style);
                        doc.DocumentNode.PrependChild(newHead);
                    }
                    html = doc.DocumentNode.OuterHtml;
                }
                // success is reported as soon as the write returns. Unlike the generated pages,
                // the original markup's charset declaration is kept as it was.
                File.WriteAllText(outputPath, html);
                success = true;
            }
            // For legacy binary formats (doc, xls, ppt)
            else if (inputExt == ".doc" || inputExt == ".xls" || inputExt == ".ppt")
            {
                // Primary: LibreOffice, with plain text extraction as fallback
                success = ConvertViaLibreOffice(inputPath, outputPath, "html", inputExt, () =>
                {
                    // This lambda, passed to ConvertViaLibreOffice, is the plain-text route. It
                    // extracts raw text and reformats it for the layout option, then wraps it in a
                    // pre block. It reports true only when a non-empty file results; empty
                    // extraction returns false without writing.
                    string legacyText = ExtractBinaryDocumentText(inputPath);
                    if (string.IsNullOrWhiteSpace(legacyText))
                    {
                        return false;
                    }

                    // ApplyTextLayoutFormatting rewrites the text through ref before it is
                    // encoded, so its changes appear in the visible pre content.
                    ApplyTextLayoutFormatting(ref legacyText, layoutOption);
                    File.WriteAllText(
                        outputPath,
                        BuildPlainTextHtmlDocument(legacyText, layoutOption, fonts, watermarkEnabled, watermarkText, watermarkPos, watermarkOpacity, watermarkSize),
                        Encoding.UTF8);

                    return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
                },
                conversionOptions);
            }
            // Apple formats: .pages/.numbers/.key
            else if (inputExt == ".pages" || inputExt == ".numbers" || inputExt == ".key")
            {
                string applePackageText = null;
                try
                {
                    // Apple packages are opened as ZIP archives, and the extractor is chosen by
                    // extension. A package that is not a readable ZIP throws here; the error is
                    // logged and the text stays null.
                    using (var zip = ZipFile.OpenRead(inputPath))
                    {
                        applePackageText = inputExt == ".pages" ? ExtractPagesText(zip) :
                                            inputExt == ".numbers" ? ExtractNumbersText(zip) :
                                            ExtractKeyText(zip);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Apple package text extraction failed: {ex.Message}");
                }

                // When the package yields no text, the file is scanned as a binary document
                // instead. If that also finds nothing, no output is written and success stays
                // false.
                if (string.IsNullOrWhiteSpace(applePackageText))
                {
                    applePackageText = ExtractBinaryDocumentText(inputPath);
                }

                if (!string.IsNullOrWhiteSpace(applePackageText))
                {
                    ApplyTextLayoutFormatting(ref applePackageText, layoutOption);
                    File.WriteAllText(
                        outputPath,
                        BuildPlainTextHtmlDocument(applePackageText, layoutOption, fonts, watermarkEnabled, watermarkText, watermarkPos, watermarkOpacity, watermarkSize),
                        Encoding.UTF8);
                    success = true;
                }
            }
            // For standard image formats, create HTML with embedded image
            else if (IsImageExtension(inputExt))
            {
                // Re-use our ConvertImagesToHtml for a single image, so the same watermark settings apply.
                success = ConvertImagesToHtml(
                    new[] { inputPath },
                    outputPath,
                    quality,
                    watermarkEnabled,
                    watermarkText);
            }
            // For plain text and other formats
            else
            {
                // Check if this is really a binary file that should not be read as text
                bool isBinary = IsLikelyBinaryFile(inputPath);
                // Files judged binary go through text extraction. Everything else is read whole as
                // text, so a .txt or .csv becomes a single pre block. A binary file with no
                // extractable text returns false and nothing is written.
                string textContent = isBinary ? ExtractBinaryDocumentText(inputPath) : File.ReadAllText(inputPath);

                if (isBinary && string.IsNullOrWhiteSpace(textContent))
                {
                    // If extraction failed, return false to trigger fallback handling
                    success = false;
                }
                else
                {
                    File.WriteAllText(outputPath, BuildPlainTextHtmlDocument(textContent, layoutOption, fonts, watermarkEnabled, watermarkText, watermarkPos, watermarkOpacity, watermarkSize), Encoding.UTF8);
                    success = true;
                }
            }

            // Split HTML if enabled (common path)
            if (splitDocumentEnabled)
            {
                // Splitting works on the file already at outputPath and runs after whichever
                // branch ran, whatever success holds. Only page, heading and chapter splits are
                // handled; other split types leave the single file as it is.
                if (splitType == ConversionOptions.SplitType.ByPage || splitType == ConversionOptions.SplitType.ByHeading || splitType == ConversionOptions.SplitType.ByChapter)
                {
                    SplitHtmlDocument(outputPath, pagesPerDocument, splitType, splitHeadingLevel, splitDocumentsFolder);
                }
            }

            return success;
        }

        /// <summary>
        /// Builds a self-contained page from the PDF's extracted pages: one bordered div per page,
        /// holding its text as paragraphs followed by its images. When extractImagesToFolder is set
        /// and a folder name is given, images are copied into imagesFolder and linked relatively.
        /// Otherwise they are embedded as base64 data URIs. Any error outside the per-image loop
        /// returns false.
        /// </summary>
        private static bool ConvertPdfToHtmlWithImages(
            string inputPath,
            string outputPath,
            string tempFolder,
            bool extractImagesToFolder,
            string imagesFolder,
            string quality,
            bool optimizeImages)
        {
            try
            {
                // A null tempFolder falls back to the system temp path. An empty page list counts
                // as failure, so no empty HTML is written.
                var pages = ExtractPdfPagesWithImages(inputPath, tempFolder ?? Path.GetTempPath(), null);
                if (pages.Count == 0) return false;

                var htmlBuilder = new StringBuilder();
                htmlBuilder.AppendLine("<!DOCTYPE html>");
                htmlBuilder.AppendLine("<html>");
                htmlBuilder.AppendLine("<head>");
                htmlBuilder.AppendLine("  <meta charset=\"UTF-8\">");
                htmlBuilder.AppendLine("  <title>PDF Document</title>");
                htmlBuilder.AppendLine("  <style>");
                htmlBuilder.AppendLine("    body { font-family: Arial, sans-serif; max-width: 900px; margin: 20px auto; padding: 20px; }");
                htmlBuilder.AppendLine("    .page { margin-bottom: 40px; padding: 20px; border: 1px solid #ddd; background: white; }");
                htmlBuilder.AppendLine("    .page-header { font-size: 14px; font-weight: bold; color: #666; margin-bottom: 15px; }");
                htmlBuilder.AppendLine("    .page-content { line-height: 1.6; }");
                htmlBuilder.AppendLine("    .page-image { max-width: 100%; height: auto; margin: 15px 0; display: block; }");
                htmlBuilder.AppendLine("  </style>");
                htmlBuilder.AppendLine("</head>");
                htmlBuilder.AppendLine("<body>");

                foreach (var page in pages)
                {
                    htmlBuilder.AppendLine("  <div class=\"page\">");
                    // Page headers appear only for multi-page PDFs, so a one-page document shows
                    // its content without a "Page 1" label.
                    if (pages.Count > 1)
                    {
                        htmlBuilder.AppendLine($"    <div class=\"page-header\">Page {page.PageNumber}</div>");
                    }
                    htmlBuilder.AppendLine("    <div class=\"page-content\">");

                    // Add text content
                    if (!string.IsNullOrWhiteSpace(page.Text))
                    {
                        // BuildParagraphHtmlFromText encodes the page text and rebuilds paragraphs
                        // from its blank lines.
                        htmlBuilder.AppendLine(BuildParagraphHtmlFromText(page.Text));
                    }

                    // Add images
                    foreach (var image in page.Images)
                    {
                        try
                        {
                            // Images whose temp file no longer exists are skipped. An error with
                            // one image is logged and does not stop the page or the document.
                            if (File.Exists(image.TempFilePath))
                            {
                                if (extractImagesToFolder && !string.IsNullOrEmpty(imagesFolder))
                                {
                                    // The file name is built from the page number, the image's
                                    // 1-based position in the page's list and its format. For
                                    // example, the second png on page 3 becomes page3_img2.png. An
                                    // existing file of that name is overwritten.
                                    string finalImageName = $"page{page.PageNumber}_img{page.Images.IndexOf(image) + 1}.{image.Format}";
                                    string finalImagePath = Path.Combine(imagesFolder, finalImageName);
                                    Directory.CreateDirectory(imagesFolder);
                                    File.Copy(image.TempFilePath, finalImagePath, true);
                                    // The src path is relative to the HTML file's own folder.
                                    string htmlDir = Path.GetDirectoryName(Path.GetFullPath(outputPath)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                    // The trailing separator matters because Uri.MakeRelativeUri
                                    // treats a base without one as a file and resolves from its
                                    // parent folder. With output C:\out\doc.html and image
                                    // C:\out\img\page1_img1.png, the src becomes
                                    // img/page1_img1.png, with characters such as spaces escaped.
                                    string relativeImagePath = new Uri(htmlDir).MakeRelativeUri(new Uri(Path.GetFullPath(finalImagePath))).ToString();
                                    htmlBuilder.AppendLine($"      <img src=\"{relativeImagePath}\" alt=\"Image from page {page.PageNumber}\" class=\"page-image\" />");
                                }
                                else
                                {
                                    // Convert image to base64 for embedding
                                    byte[] imgBytes = File.ReadAllBytes(image.TempFilePath);
                                    // Embedding keeps the HTML standalone, but base64 makes the
                                    // image bytes about a third larger. GetMimeType supplies the
                                    // type and falls back to image/png for unknown formats.
                                    string b64 = Convert.ToBase64String(imgBytes);
                                    string mimeType = GetMimeType(image.Format);
                                    htmlBuilder.AppendLine($"      <img src=\"data:{mimeType};base64,{b64}\" alt=\"Image from page {page.PageNumber}\" class=\"page-image\" />");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"Error processing image: {ex.Message}");
                        }
                    }

                    htmlBuilder.AppendLine("    </div>");
                    htmlBuilder.AppendLine("  </div>");
                }

                htmlBuilder.AppendLine("</body>");
                htmlBuilder.AppendLine("</html>");
                
                // Temp images are cleaned up only after the HTML is written. The result is whether
                // the output file exists afterwards.
                File.WriteAllText(outputPath, htmlBuilder.ToString(), Encoding.UTF8);
                CleanupTempImages(pages);
                return File.Exists(outputPath);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"ConvertPdfToHtmlWithImages error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Turns extracted text into encoded p elements. Text without any blank line becomes one
        /// paragraph, with each line break kept as br. Otherwise each block between blank lines
        /// becomes a paragraph whose lines are trimmed and joined. For example,
        /// "Hello\nwor-\nld\n\nNext" gives &lt;p&gt;Hello world&lt;/p&gt; and
        /// &lt;p&gt;Next&lt;/p&gt;: a hyphen ending a line is dropped and the next line is appended
        /// directly, while other line breaks become one space.
        /// </summary>
        private static string BuildParagraphHtmlFromText(string rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
                return string.Empty;

            // Normalise line endings
            string normalized = rawText.Replace("\r\n", "\n").Replace("\r", "\n");

            // If there are no blank lines, fall back to a simple <br> preserving conversion
            if (!normalized.Contains("\n\n"))
            {
                // Encoding happens before br tags are inserted, so the tags stay markup while the
                // text's own < and & are escaped.
                string simple = System.Web.HttpUtility.HtmlEncode(normalized)
                    .Replace("\n", "<br>\n");
                return "      <p>" + simple + "</p>";
            }

            var sb = new StringBuilder();

            // RemoveEmptyEntries drops the empty pieces left by four or more newlines in a row.
            // With three, the next block starts with a newline, and the empty-line skip below
            // absorbs it.
            var paragraphs = normalized.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var para in paragraphs)
            {
                var lines = para.Split('\n');
                var joined = new StringBuilder();

                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    if (trimmedLine.Length == 0)
                        continue;

                    // Blank lines within a block are skipped. A line ending in a hyphen has the
                    // hyphen removed and the next line attached with no space; any other line is
                    // followed by one space before the next.
                    if (joined.Length > 0)
                    {
                        // If previous line ended with a hyphen, join directly without a space
                        if (joined[joined.Length - 1] == '-')
                        {
                            joined.Remove(joined.Length - 1, 1);
                        }
                        else
                        {
                            joined.Append(' ');
                        }
                    }

                    joined.Append(trimmedLine);
                }

                // A block that ends up empty after joining produces no p element.
                var paraText = joined.ToString().Trim();
                if (paraText.Length > 0)
                {
                    sb.AppendLine($"      <p>{System.Web.HttpUtility.HtmlEncode(paraText)}</p>");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Wraps plain text in a full page: layout CSS from ApplyHtmlLayoutStyles, then an optional
        /// watermark, then the text HTML-encoded inside one pre element so its line breaks and
        /// spacing show as in the source. Null text becomes an empty pre.
        /// </summary>
        private static string BuildPlainTextHtmlDocument(
            string text,
            ConversionOptions.LayoutPreservation layoutOption,
            string fonts,
            bool watermarkEnabled,
            string watermarkText,
            ConversionOptions.WatermarkPosition watermarkPos,
            double watermarkOpacity,
            int watermarkSize)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html>");
            sb.AppendLine("<head>");
            sb.AppendLine("  <meta charset=\"UTF-8\">");
            sb.AppendLine("  <title>Converted Document</title>");
            sb.AppendLine("  <style>");
            ApplyHtmlLayoutStyles(sb, layoutOption, fonts);
            sb.AppendLine("  </style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");

            if (watermarkEnabled && !string.IsNullOrEmpty(watermarkText))
            {
                AddHtmlWatermark(sb, watermarkText, watermarkPos, watermarkOpacity, watermarkSize);
            }

            sb.AppendLine("  <div class=\"content\">");
            sb.AppendLine($"    <pre>{WebUtility.HtmlEncode(text ?? string.Empty)}</pre>");
            sb.AppendLine("  </div>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            return sb.ToString();
        }

        /// <summary>
        /// Samples at most the first 8192 bytes. Any zero byte means binary at once. Otherwise tab,
        /// LF, CR, printable ASCII and every byte from 128 up count as text, and the file is binary
        /// when the other control bytes exceed 10% of what was read. Example: 900 such bytes out of
        /// 8192 is about 11%, so binary; 800 is under 10%, so text. Empty and unreadable files
        /// report false.
        /// </summary>
        private static bool IsLikelyBinaryFile(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    int sampleSize = (int)Math.Min(8192, fs.Length);
                    if (sampleSize == 0) return false;
                    byte[] buffer = new byte[sampleSize];
                    int read = fs.Read(buffer, 0, sampleSize);

                    int controlCharCount = 0;
                    for (int i = 0; i < read; i++)
                    {
                        byte b = buffer[i];
                        if (b == 0) return true;
                        bool isText = (b == 9 || b == 10 || b == 13) || (b >= 32 && b <= 126) || b >= 128;
                        if (!isText) controlCharCount++;
                    }
                    return read > 0 && (double)controlCharCount / read > 0.10;
                }
            }
            catch
            {
                return false;
            }
        }

        // Helper method to turn a relationship target into an encoded href value (null if not a navigable link)
        private static string GetHyperlinkHref(string target)
        {
            // The target is decoded first because relationship XML stores entities such as &amp;.
            // The value is encoded exactly once, at the end, which avoids double encoding.
            string decoded = WebUtility.HtmlDecode(target ?? string.Empty).Trim();
            // Empty targets return null, and so do targets holding a control character after
            // decoding, such as an entity-encoded newline.
            if (decoded.Length == 0 || decoded.Any(char.IsControl))
                return null;

            // Any target that Uri cannot parse, absolute or relative, gets no link.
            if (!Uri.TryCreate(decoded, UriKind.RelativeOrAbsolute, out var uri))
                return null;

            if (uri.IsAbsoluteUri)
            {
                string scheme = uri.Scheme;
                // Absolute targets are linked only for http, https, mailto, ftp and file. Any
                // other scheme returns null, and the run keeps just its text.
                bool allowed = scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps ||
                               scheme == Uri.UriSchemeMailto || scheme == Uri.UriSchemeFtp ||
                               scheme == Uri.UriSchemeFile;
                if (!allowed)
                    return null;
            }
            else if (decoded.IndexOf(':') >= 0 && decoded.IndexOf(':') < decoded.IndexOfAny(new[] { '/', '?', '#' }) + (decoded.IndexOfAny(new[] { '/', '?', '#' }) < 0 ? decoded.Length + 1 : 0))
            {
                // A relative string is refused when its first colon comes before its first /, ? or
                // #, since that reads as a scheme prefix. If none of those characters occur, the
                // bound is the string length, so any colon refuses it. Example: "x:y/z" has its
                // colon at 1 and slash at 3, so it returns null. "docs/a:b" has its slash at 4,
                // before the colon at 6, so it is kept.
                return null;
            }

            // For example, a decoded target ?a=1&b=2 comes out as ?a=1&amp;b=2, and a double quote
            // as &quot;, ready to sit inside the quoted href.
            return WebUtility.HtmlEncode(decoded);
        }

        // Helper method to get MIME type for image format
        private static string GetMimeType(string format)
        {
            // The format is lowercased before matching. Any format not listed, such as webp, is
            // labelled image/png.
            switch (format.ToLower())
            {
                case "png": return "image/png";
                case "jpg":
                case "jpeg": return "image/jpeg";
                case "gif": return "image/gif";
                case "bmp": return "image/bmp";
                case "tif":
                case "tiff": return "image/tiff";
                default: return "image/png";
            }
        }

        /// <summary>
        /// Each existing input path yields one page per frame, so a three-page TIFF adds three
        /// pages. Paths that do not exist are skipped, and an image that fails to load or draw is
        /// logged and skipped too. Returns false without writing when no page was added. A temp
        /// folder created for this call holds converted images and extracted frames and is deleted
        /// in the finally block.
        /// </summary>
        public static bool ConvertImagesToPdf(
            string[] imagePaths,
            string outputPath,
            string quality,
            bool watermarkEnabled = false,
            string watermarkText = null,
            string watermarkPosition = "Center",
            double watermarkOpacity = 0.5,
            int watermarkSize = 24,
            ConversionOptions.CompressionLevel compression = ConversionOptions.CompressionLevel.Medium,
            ConversionOptions.WatermarkType watermarkType = ConversionOptions.WatermarkType.Text,
            string watermarkColor = "#AA0000",
            string watermarkImagePath = null)
        {
            string tempDir = null;

            try
            {
                // A GUID in the folder name keeps concurrent calls from sharing or deleting each
                // other's frame files.
                tempDir = Path.Combine(Path.GetTempPath(), $"selmelia_pdf_frames_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempDir);

                using (var document = new PdfSharp.Pdf.PdfDocument())
                {
                    document.Info.Title = "Images to PDF";
                    document.Info.Creator = "Selmelia Document Processor";

                    foreach (var imagePath in imagePaths)
                    {
                        if (!File.Exists(imagePath)) continue;

                        try
                        {
                            // The path returned here is what both System.Drawing and PdfSharp
                            // load. For unsupported formats it points to a PNG copy.
                            string readablePath = EnsureSystemDrawingReadable(imagePath, tempDir);
                            using (var image = System.Drawing.Image.FromFile(readablePath))
                            {
                                // The frame dimension comes back alongside the count and is needed
                                // to select each frame in turn.
                                int frameCount = GetImageFrameCount(image, readablePath, out var dimension);
                                for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
                                {
                                    // TIFF files always go through PNG frame export, even with a
                                    // single frame. Other single-frame images are handed to
                                    // PdfSharp from their own path.
                                    bool isMultiFrame = frameCount > 1 || IsTiffExtension(readablePath);
                                    if (isMultiFrame)
                                    {
                                        image.SelectActiveFrame(dimension, frameIndex);
                                    }

                                    string imageForPdf = readablePath;
                                    if (isMultiFrame)
                                    {
                                        // PdfSharp loads from a file path, not from the
                                        // System.Drawing frame selection, so the active frame is
                                        // saved as its own PNG to be drawn.
                                        imageForPdf = Path.Combine(tempDir, $"frame_{Guid.NewGuid():N}.png");
                                        image.Save(imageForPdf, System.Drawing.Imaging.ImageFormat.Png);
                                    }

                                    // The System.Drawing image supplies the pixel size used for
                                    // scaling, and the file path supplies what is drawn. Both
                                    // refer to the same frame at this point.
                                    AddImagePageToPdf(document, image, imageForPdf, watermarkEnabled, watermarkText, watermarkPosition, watermarkOpacity, watermarkSize, watermarkType, watermarkColor, watermarkImagePath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"Error adding image to PDF: {ex.Message}");
                        }
                    }

                    // Nothing is saved when every image was skipped, so no empty PDF is left at
                    // outputPath.
                    if (document.PageCount == 0) return false;
                    
                    document.Save(outputPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error in ConvertImagesToPdf: {ex.Message}");
                return false;
            }
            finally
            {
                // This runs on success, failure and early return alike. A null path is ignored by
                // TryDeleteDirectory.
                TryDeleteDirectory(tempDir);
            }
        }

        /// <summary>
        /// Returns a path System.Drawing can open. Extensions listed in
        /// SystemDrawingUnsupportedImageExts are decoded with ImageSharp and saved as a PNG in
        /// tempFolder, which the caller deletes later. Any other extension, or a failed conversion,
        /// returns the original path unchanged, and the caller's load then succeeds or fails on its
        /// own.
        /// </summary>
        private static string EnsureSystemDrawingReadable(string imagePath, string tempFolder)
        {
            string ext = Path.GetExtension(imagePath);
            if (!SystemDrawingUnsupportedImageExts.Contains(ext)) return imagePath;

            try
            {
                string converted = Path.Combine(tempFolder, $"img_{Guid.NewGuid():N}.png");
                
                using (var image = SixLabors.ImageSharp.Image.Load(imagePath))
                {
                    SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, converted);
                }
                return File.Exists(converted) ? converted : imagePath;
            }
            catch (Exception ex)
            {
                 Debug.WriteLine($"Error converting unsupported image: {ex.Message}");
                 return imagePath;
            }
        }

        /// <summary>
        /// Uses the first frame dimension the image reports: pages for TIFF, time for animated GIF.
        /// An image listing no dimensions, a count below 1 or an error all yield 1. On the
        /// no-dimension path frameDimension stays null.
        /// </summary>
        private static int GetImageFrameCount(System.Drawing.Image image, string imagePath, out System.Drawing.Imaging.FrameDimension frameDimension)
        {
            frameDimension = null;

            try
            {
                if (image.FrameDimensionsList == null || image.FrameDimensionsList.Length == 0)
                {
                    return 1;
                }

                frameDimension = new System.Drawing.Imaging.FrameDimension(image.FrameDimensionsList[0]);
                int count = image.GetFrameCount(frameDimension);
                return Math.Max(1, count);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error determining frame count: {ex.Message}");
                return 1;
            }
        }

        private static bool IsTiffExtension(string imagePath)
        {
            string ext = Path.GetExtension(imagePath);
            return string.Equals(ext, ".tif", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".tiff", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds one page and fits the image inside it with its aspect ratio kept, centred on both
        /// axes. The scale is the smaller of the width and height ratios of page to image, so small
        /// images are enlarged too. Example: a 600 × 800 point page and a 1200 × 900 pixel image
        /// give ratios 0.5 and about 0.89. The scale is 0.5, so the image is drawn 600 × 450 at x
        /// 0, y 175.
        /// </summary>
        private static void AddImagePageToPdf(PdfSharp.Pdf.PdfDocument document, System.Drawing.Image image, string imagePath,
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize,
            ConversionOptions.WatermarkType watermarkType, string watermarkColor, string watermarkImagePath)
        {
            var page = document.AddPage();
            using (var gfx = XGraphics.FromPdfPage(page))
            {
                double pageWidth = page.Width.Point;
                double pageHeight = page.Height.Point;
                double imageWidth = image.Width;
                double imageHeight = image.Height;

                // Center image
                double widthRatio = pageWidth / imageWidth;
                double heightRatio = pageHeight / imageHeight;
                double ratio = Math.Min(widthRatio, heightRatio);
                
                double finalWidth = imageWidth * ratio;
                double finalHeight = imageHeight * ratio;
                
                double x = (pageWidth - finalWidth) / 2;
                double y = (pageHeight - finalHeight) / 2;

                using (var xImage = XImage.FromFile(imagePath))
                {
                    gfx.DrawImage(xImage, x, y, finalWidth, finalHeight);
                    
                    // The watermark is drawn after the image, so it sits on top of it.
                    if (watermarkEnabled)
                    {
                        AddPdfWatermark(gfx, page, watermarkType, watermarkText, watermarkPosition, watermarkOpacity, watermarkSize, watermarkColor, watermarkImagePath);
                    }
                }
            }
        }

        /// <summary>
        /// Decodes every DjVu page into one TIFF through DjvuUtility, waiting synchronously on its
        /// async call. It then reuses ConvertImagesToPdf, so each TIFF frame becomes a PDF page
        /// with the same watermark settings. A failed decode is logged with the utility's error
        /// text and returns false. The TIFF is deleted in finally whether or not the PDF step
        /// succeeds.
        /// </summary>
        private static bool ConvertDjvuToPdf(
            string inputPath,
            string outputPath,
            string quality,
            bool watermarkEnabled,
            string watermarkText,
            string watermarkPosition,
            double watermarkOpacity,
            int watermarkSize,
            ConversionOptions.CompressionLevel compression,
            ConversionOptions.WatermarkType watermarkType,
            string watermarkColor,
            string watermarkImagePath)
        {
            string tiffPath = null;

            try
            {
                // Decode DJVU to TIFF (better preserves color/metadata).
                var (success, tiffOutputPath, error) = Selmelia.Utilities.DjvuUtility
                    .DecodeToTiffAsync(inputPath, allPages: true, cancellationToken: System.Threading.CancellationToken.None)
                    .GetAwaiter().GetResult();

                // A reported success that comes with no output path is treated as failure too.
                if (!success || string.IsNullOrWhiteSpace(tiffOutputPath))
                {
                    ConversionErrorHandler.LogError("DJVU Conversion", new InvalidOperationException(error), continueOnError: true);
                    return false;
                }

                // tiffPath is set only once a usable result exists, so the finally block has
                // nothing to delete when decoding failed.
                tiffPath = tiffOutputPath;

                // Reuse the existing images-to-PDF logic (watermark/compression).
                return ConvertImagesToPdf(
                    new[] { tiffPath },
                    outputPath,
                    quality,
                    watermarkEnabled,
                    watermarkText,
                    watermarkPosition,
                    watermarkOpacity,
                    watermarkSize,
                    compression,
                    watermarkType,
                    watermarkColor,
                    watermarkImagePath);
            }
            catch (Exception ex)
            {
                ConversionErrorHandler.LogError("DJVU Conversion", ex, continueOnError: true);
                return false;
            }
            finally
            {
                TryDeleteFile(tiffPath);
            }
        }

        /// <summary>
        /// Best-effort delete: blank paths and missing files are ignored, and any exception from
        /// the delete is swallowed. Because of that, cleanup in a finally block does not replace
        /// the caller's return value or exception.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Ignore cleanup failures.
            }
        }

        /// <summary>
        /// Deletes a whole folder recursively, with the same best-effort rules as TryDeleteFile.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                // Ignore cleanup failures.
            }
        }

        #endregion
    }
}
