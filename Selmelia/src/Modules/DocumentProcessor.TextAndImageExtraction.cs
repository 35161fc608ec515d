/*
 * Helpers for a static document converter: they pull text from PDF pages, Office and OpenDocument
 * XML parts, HTML and RTF, copy embedded pictures out of zip-based packages, split text output
 * into several files, build a CCITT TIFF wrapper, and save a PDF after a per-page drawing pass.
 * Pictures flow from a per-format extractor that filters archive entries, through
 * GetImageSourceFromEntry or ProcessBitmapImage, optionally through ResizeImage, then into
 * SaveImageWithQuality and the folder from EnsureImagesFolder. Each comes back as a data URI or a
 * relative path, keyed by its entry path. Text extraction runs regular expressions over raw markup
 * rather than an XML parser. Most steps catch their own exceptions and return empty, null or
 * partial results, so a failing side task does not stop the main conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Selmelia.Modules
{
    /// <summary>
    /// Document format processor for handling various document formats
    /// using specialized SDKs like DocumentFormat.OpenXml, ClosedXML, UglyToad.PdfPig, etc.
    /// </summary>
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Cuts a text file at every match of a regular expression and writes each non-blank piece
        /// as &lt;name&gt;_partN&lt;ext&gt; next to the source, or into outputFolder if one is
        /// given. The original file is left as it is.
        /// </summary>
        private static void SplitTextDocumentByPattern(string textPath, string pattern, string outputFolder)
        {
            try
            {
                string content = File.ReadAllText(textPath);
                // An empty or null outputFolder means the pieces land beside the source file.
                // Because they carry a _partN suffix, they never overwrite the source.
                string outputDir = string.IsNullOrEmpty(outputFolder) ? 
                    Path.GetDirectoryName(textPath) : outputFolder;
                
                if (!Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }
                
                // Regex.Split drops the matched separators, but it keeps the text of any capture
                // groups in the pattern as extra array elements. Those elements become parts too.
                string[] parts = System.Text.RegularExpressions.Regex.Split(content, pattern);
                // If there is no match, Split returns the whole text as one element. Nothing is
                // written in that case, so a file the pattern does not divide yields no part
                // files.
                if (parts.Length <= 1) return;
                
                // Create new files for each part
                for (int i = 0; i < parts.Length; i++)
                {
                    // Blank pieces are skipped, but numbering still uses the array index. With
                    // parts "", "A", "B" the files are _part2 and _part3, and there is no _part1.
                    if (!string.IsNullOrWhiteSpace(parts[i]))
                    {
                        string newFilePath = Path.Combine(
                            outputDir, 
                            Path.GetFileNameWithoutExtension(textPath) + 
                            $"_part{i + 1}" + 
                            Path.GetExtension(textPath)
                        );
                        
                        File.WriteAllText(newFilePath, parts[i]);
                    }
                }
            }
            catch (Exception)
            {
                // Don't throw to ensure primary conversion still succeeds
            }
        }

        /// <summary>
        /// Rebuilds readable lines from the words of one PdfPig page, in the order GetWords returns
        /// them. Every word is followed by one space. A line break is inserted whenever the
        /// baseline jumps, and the page ends with a newline.
        /// </summary>
        private static void ExtractPdfTextWithLayout(global::UglyToad.PdfPig.Content.Page page, StringBuilder sb)
        {
            var words = page.GetWords();

            // -1 marks "no previous word yet", so the first word never gets a break in front of
            // it.
            double lastY = -1;

            // Example: words with bottoms 700, 700.5 and 686 give "a b" and then a newline before
            // the third word. The first step of 0.5 is within 5 units; the second step of 14.5 is
            // not.
            foreach (var word in words)
            {
                // Preserve line breaks using Y coordinate changes
                if (lastY != -1 && Math.Abs(word.BoundingBox.Bottom - lastY) > 5)
                {
                    sb.AppendLine();
                }

                sb.Append(word.Text + " ");
                // The Bottom of the last word is compared with the next one. A drift of a few
                // units at a time therefore never triggers a break, even if it adds up across a
                // line.
                lastY = word.BoundingBox.Bottom;
            }

            sb.AppendLine();
        }

        /// <summary>
        /// Scans raw WordprocessingML with two regex passes. First, each hyperlink becomes its own
        /// line "&lt;text&gt; [Link]". Then the content of every w:t element is appended with no
        /// separator. Hyperlink text is also inside w:t runs, so it shows up in both sections.
        /// </summary>
        private static string ExtractDocxTextWithHyperlinks(string xml)
        {
            // Neither pattern uses Singleline, so '.' stops at newlines. An element that spans a
            // line break in the XML is not matched.
            var sb = new System.Text.StringBuilder();

            // Extract hyperlinks
            var matches = System.Text.RegularExpressions.Regex.Matches(xml, @"<w:hyperlink[^>]*r:id=""([^""]+)""[^>]*>(.*?)</w:hyperlink>");
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                // Inner run tags become spaces before trimming. For example,
                // <w:r><w:t>Home</w:t></w:r> inside a hyperlink gives the line "Home [Link]".
                var text = System.Text.RegularExpressions.Regex.Replace(m.Groups[2].Value, "<[^>]+>", " ").Trim();
                sb.AppendLine($"{text} [Link]");
            }

            // Extract regular text
            var textMatches = System.Text.RegularExpressions.Regex.Matches(xml, @"<w:t[^>]*>(.*?)</w:t>");
            foreach (System.Text.RegularExpressions.Match m in textMatches)
            {
                // Runs are joined directly, because Word often splits one word across several w:t
                // runs. No spaces or line breaks are added between paragraphs.
                sb.Append(m.Groups[1].Value);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Regex-based HTML text pull with two sections. First comes one line per anchor, "&lt;link
        /// text&gt; [href]". Then comes one line per &lt;p&gt; element, with tags removed and
        /// whitespace collapsed. Anchor text inside paragraphs appears in both sections.
        /// </summary>
        private static string ExtractHtmlTextWithLinks(string html)
        {
            var sb = new System.Text.StringBuilder();

            // Extract <a> links
            var matches = System.Text.RegularExpressions.Regex.Matches(html, @"<a\s+[^>]*href=[""']([^""']+)[""'][^>]*>(.*?)</a>");
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                var href = m.Groups[1].Value;
                var text = System.Text.RegularExpressions.Regex.Replace(m.Groups[2].Value, "<[^>]+>", " ").Trim();
                // Example: <a href='/docs'>Read <b>more</b></a> becomes "Read  more [/docs]". The
                // inner tag is replaced by a space and only the ends are trimmed, so the double
                // space stays.
                sb.AppendLine($"{text} [{href}]");
            }

            // Extract visible text from paragraphs
            var paraMatches = System.Text.RegularExpressions.Regex.Matches(html, @"<p[^>]*>(.*?)</p>");
            foreach (System.Text.RegularExpressions.Match m in paraMatches)
            {
                var textOnly = System.Text.RegularExpressions.Regex.Replace(m.Groups[1].Value, "<[^>]+>", " ");
                // Collapsing whitespace turns the spaces left by removed tags and any source
                // indentation into single spaces.
                textOnly = System.Text.RegularExpressions.Regex.Replace(textOnly, @"\s+", " ").Trim();
                if (!string.IsNullOrWhiteSpace(textOnly))
                {
                    sb.AppendLine(textOnly);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Scales an image to fit inside maxWidth×maxHeight while keeping its aspect ratio, using
        /// the smaller of the two ratios. The ratio can be above 1, so small images are enlarged.
        /// For example, 800×600 into 1024×768 gives 1.28 and 1024×768, and 2000×500 gives
        /// min(0.512, 1.536) and 1024×256.
        /// </summary>
        private static System.Drawing.Bitmap ResizeImage(System.Drawing.Image image, int maxWidth, int maxHeight)
        {
            double widthRatio = (double)maxWidth / image.Width;
            double heightRatio = (double)maxHeight / image.Height;

            double ratio = Math.Min(widthRatio, heightRatio);
            // The casts truncate. If a very thin image scales to under one pixel on one side, the
            // Bitmap constructor gets 0 and throws. The callers' catch blocks turn that into an
            // empty or null result.
            int newWidth = (int)(image.Width * ratio);
            int newHeight = (int)(image.Height * ratio);

            // The caller owns the returned bitmap and must dispose it. The source image is neither
            // changed nor disposed here.
            var bitmap = new System.Drawing.Bitmap(newWidth, newHeight);

            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                // The high-quality interpolation and offset settings soften scaling artefacts.
                // They affect appearance only, not the output size.
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
            }

            return bitmap;
        }

        /// <summary>
        /// Maps a path's extension to a GDI+ format, ignoring case. Any extension not listed,
        /// including no extension, falls back to JPEG.
        /// </summary>
        private static System.Drawing.Imaging.ImageFormat GetImageFormat(string path)
        {
            var ext = Path.GetExtension(path).ToLower();
            if (ext == ".jpg" || ext == ".jpeg") return System.Drawing.Imaging.ImageFormat.Jpeg;
            if (ext == ".png") return System.Drawing.Imaging.ImageFormat.Png;
            if (ext == ".gif") return System.Drawing.Imaging.ImageFormat.Gif;
            if (ext == ".bmp") return System.Drawing.Imaging.ImageFormat.Bmp;
            if (ext == ".tiff" || ext == ".tif") return System.Drawing.Imaging.ImageFormat.Tiff;
            return System.Drawing.Imaging.ImageFormat.Jpeg;
        }

        /// <summary>
        /// Finds the installed GDI+ encoder whose MIME type matches exactly, for example
        /// "image/jpeg". Returns null if none matches.
        /// </summary>
        private static System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            var codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
            foreach (var codec in codecs)
            {
                if (codec.MimeType == mimeType)
                    return codec;
            }
            return null;
        }

        /// <summary>
        /// Returns a folder for extracted images, creating it if needed. When imagesFolder is
        /// blank, the folder is built from the output file. For example, C:\out\report.html gives
        /// C:\out\report_images.
        /// </summary>
        private static string EnsureImagesFolder(string outputPath, string imagesFolder)
        {
            // For a bare file name such as "report.html", GetDirectoryName returns an empty
            // string. The folder then becomes the relative "report_images", resolved against the
            // current directory.
            string folder = string.IsNullOrWhiteSpace(imagesFolder)
                ? Path.Combine(Path.GetDirectoryName(outputPath), Path.GetFileNameWithoutExtension(outputPath) + "_images")
                : imagesFolder;
            try
            {
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                return folder;
            }
            catch (Exception)
            {
                // If we can't create the images folder, use a temporary directory
                string tempFolder = Path.Combine(Path.GetTempPath(), "Selmelia_Images_Fallback");
                if (!Directory.Exists(tempFolder))
                    Directory.CreateDirectory(tempFolder);
                return tempFolder;
            }
        }

        private static System.Drawing.Image ApplyWatermark(System.Drawing.Image image, string watermarkText, string position, double opacity, int fontSize)
        {
            return image;
        }

        private static void DrawPdfWatermark(PdfSharp.Drawing.XGraphics gfx, PdfPage page, ConversionOptions.WatermarkType watermarkType, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize, string watermarkColor, string watermarkImagePath)
        {
        }

        private static void AddHtmlWatermark(StringBuilder sb, string watermarkText, ConversionOptions.WatermarkPosition position, double opacity, int fontSize)
        {
        }

        private static string GetWatermarkPositionStyle(ConversionOptions.WatermarkPosition position)
        {
            return "top: 0; left: 0;";
        }

        /// <summary>
        /// Saves an image, choosing the encoder by extension. For .jpg or .jpeg it uses the JPEG
        /// encoder with a quality setting. Any other extension goes through the plain Save(path)
        /// overload. quality must not be null; the callers substitute "High" for null.
        /// </summary>
        private static void SaveImageWithQuality(System.Drawing.Image image, string filePath, string formatExt, string quality)
        {
            if (formatExt.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || formatExt.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                // Quality is 90 unless the text is "Medium" (70) or "Low" (50), compared without
                // regard to case. "High", and any unrecognised word, keeps 90.
                long qualityValue = 90L;
                if (quality.Equals("Medium", StringComparison.OrdinalIgnoreCase)) qualityValue = 70L;
                else if (quality.Equals("Low", StringComparison.OrdinalIgnoreCase)) qualityValue = 50L;
                var jpegEncoder = GetEncoderInfo("image/jpeg");
                // EncoderParameters(1) holds a single slot, which is filled with the quality
                // value. This is the only setting passed to the JPEG encoder.
                var qualityParam = new System.Drawing.Imaging.EncoderParameters(1)
                {
                    Param = { [0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qualityValue) }
                };
                image.Save(filePath, jpegEncoder, qualityParam);
            }
            else
            {
                image.Save(filePath);
            }
        }
        /// <summary>
        /// Turns an in-memory image into a reference string. Inline mode gives a PNG data URI. File
        /// mode saves into the images folder and returns a path relative to the output file's
        /// directory. Any failure returns an empty string; a null image also returns one.
        /// </summary>
        private static string ProcessBitmapImage(System.Drawing.Image image, string fileName, string outputPath, bool inlineMode, string imagesFolder, bool optimizeImages, string quality)
        {
            if (image == null) return string.Empty;

            System.Drawing.Image processedImage = null;
            try
            {
                // Create a copy and optimize if needed
                processedImage = new System.Drawing.Bitmap(image);

                if (optimizeImages)
                {
                    const int maxWidth = 1024;
                    const int maxHeight = 768;
                    var resizedBitmap = ResizeImage(processedImage, maxWidth, maxHeight);
                    // The pre-resize copy is disposed as soon as it is replaced. The finally block
                    // then releases the resized bitmap, so neither one leaks.
                    processedImage.Dispose();
                    processedImage = resizedBitmap;
                }

                if (inlineMode)
                {
                    using (var ms = new MemoryStream())
                    {
                        // Inline output is always PNG, whatever the fileName extension. The data
                        // URI therefore always says image/png.
                        processedImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        var base64 = Convert.ToBase64String(ms.ToArray());
                        return "data:image/png;base64," + base64;
                    }
                }
                else
                {
                    string imagesDir = EnsureImagesFolder(outputPath, imagesFolder);
                    if (string.IsNullOrWhiteSpace(imagesDir)) return string.Empty;
                    // A null fileName gets a random name such as image_<32 hex digits>.png.
                    // Path.GetExtension then yields "" for null, so the ?? ".png" on the next line
                    // does not apply, and the save goes through Save(path).
                    string imageFilePath = Path.Combine(imagesDir, fileName ?? $"image_{Guid.NewGuid():N}.png");
                    SaveImageWithQuality(processedImage, imageFilePath, Path.GetExtension(fileName) ?? ".png", quality ?? "High");
                    var outputDir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrWhiteSpace(outputDir))
                    {
                        // Example: output C:\out\doc.html and images C:\out\doc_images give
                        // "doc_images/pic.png". Backslashes become forward slashes so the path
                        // works as a URL in generated HTML.
                        return Path.GetRelativePath(outputDir, imagesDir).Replace("\\", "/") + "/" + Path.GetFileName(imageFilePath);
                    }
                    // If the output path has no directory part, the full image path is returned as
                    // built by Path.Combine.
                    return imageFilePath;
                }
            }
            catch (Exception)
            {
                // If image processing fails, return an empty source
                return string.Empty;
            }
            finally
            {
                // This runs after the return value is computed, including on the inline branch,
                // because the data URI string no longer needs the bitmap.
                processedImage?.Dispose();
            }
        }

        /// <summary>
        /// Overload for callers that pass watermark settings; it forwards the shared arguments to
        /// the shorter version above.
        /// </summary>
        private static string ProcessBitmapImage(System.Drawing.Image image, string fileName, string outputPath, bool inlineMode, string imagesFolder, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize, 
            bool optimizeImages, string quality)
        {
            return ProcessBitmapImage(image, fileName, outputPath, inlineMode, imagesFolder, optimizeImages, quality);
        }

        /// <summary>
        /// Reads one zip entry fully into memory and returns a reference to it. Inline mode gives a
        /// data URI made from the original bytes. File mode decodes, optionally shrinks and saves
        /// the picture, then returns a relative path. It returns null for a null or empty entry, or
        /// when any step throws.
        /// </summary>
        private static string GetImageSourceFromEntry(ZipArchiveEntry entry, string outputPath, bool inlineMode, string imagesFolder, bool optimizeImages, string quality)
        {
            if (entry == null) return null;
            try
            {
                using (var stream = entry.Open())
                using (var ms = new MemoryStream())
                {
                    // The whole entry is buffered because the inline branch needs a byte array and
                    // the file branch needs a seekable stream. A zip entry stream offers neither.
                    stream.CopyTo(ms);
                    var data = ms.ToArray();
                    if (data == null || data.Length == 0) return null;
                    if (inlineMode)
                    {
                        // The inline branch never decodes or resizes, so optimizeImages has no
                        // effect there. The MIME type comes from the leading bytes, not from the
                        // entry's extension.
                        var mime = GetMimeType(DetectImageFormat(data));
                        var base64 = Convert.ToBase64String(data);
                        return $"data:{mime};base64,{base64}";
                    }
                    else
                    {
                        string imagesDir = EnsureImagesFolder(outputPath, imagesFolder);
                        if (string.IsNullOrWhiteSpace(imagesDir)) return null;
                        // The saved file keeps the entry's own name, for example media/image1.png
                        // is saved as image1.png. Only a name-less entry gets a random PNG name.
                        var fileName = Path.GetFileName(entry.FullName);
                        if (string.IsNullOrWhiteSpace(fileName))
                            fileName = $"image_{Guid.NewGuid():N}.png";
                        using (var ms2 = new MemoryStream(data))
                        {
                            System.Drawing.Image image = null;
                            try
                            {
                                // GDI+ needs the source stream to stay open while an image made
                                // from it is in use. That is why ms2 stays in scope until the
                                // image is disposed in the finally block. Bytes the decoder cannot
                                // read throw here, and the method returns null.
                                image = System.Drawing.Image.FromStream(ms2);
                                if (optimizeImages)
                                {
                                    const int maxWidth = 1024;
                                    const int maxHeight = 768;
                                    var resized = ResizeImage(image, maxWidth, maxHeight);
                                    image.Dispose();
                                    image = resized;
                                }
                                var imageFilePath = Path.Combine(imagesDir, fileName);
                                // The extension of the entry name chooses the encoder. A .jpeg
                                // entry is re-encoded at the chosen quality; other types go
                                // through the default Save(path).
                                SaveImageWithQuality(image, imageFilePath, Path.GetExtension(fileName), quality ?? "High");
                            }
                            finally
                            {
                                image?.Dispose();
                            }
                        }
                        var outputDir = Path.GetDirectoryName(outputPath);
                        if (!string.IsNullOrWhiteSpace(outputDir))
                        {
                            // The same relative-path rule as ProcessBitmapImage applies. Here the
                            // entry's file name is appended rather than the name of the saved
                            // path.
                            return Path.GetRelativePath(outputDir, imagesDir).Replace("\\", "/") + "/" + fileName;
                        }
                        return Path.Combine(imagesDir, fileName);
                    }
                }
            }
            catch (Exception)
            {
                // If image extraction fails, return null to indicate failure
                // This will be handled by the caller appropriately
                return null;
            }
        }

        /// <summary>
        /// Overload with watermark arguments that delegates to the shorter version with the
        /// remaining settings.
        /// </summary>
        private static string GetImageSourceFromEntry(ZipArchiveEntry entry, string outputPath, bool inlineMode, string imagesFolder, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize, 
            bool optimizeImages, string quality)
        {
            return GetImageSourceFromEntry(entry, outputPath, inlineMode, imagesFolder, optimizeImages, quality);
        }

        /// <summary>
        /// Splits a text file into consecutive chunks of pagesPerDocument lines each, named
        /// &lt;name&gt;_partN&lt;ext&gt;. For example, 25 lines with 10 per part give part1 (10
        /// lines), part2 (10) and part3 (5). pagesPerDocument must be positive, because the loop
        /// advances by it.
        /// </summary>
        private static void SplitTextDocument(string outputPath, int pagesPerDocument, string splitDocumentsFolder)
        {
            try
            {
                // Read the text content
                string[] lines = File.ReadAllLines(outputPath);
                
                // If we have fewer lines than pages per document, no need to split
                if (lines.Length <= pagesPerDocument)
                    return;
                
                // Create output directory
                string outputFolder = string.IsNullOrEmpty(splitDocumentsFolder) ? 
                    Path.GetDirectoryName(outputPath) : splitDocumentsFolder;
                
                if (!Directory.Exists(outputFolder))
                {
                    Directory.CreateDirectory(outputFolder);
                }
                
                // Split into multiple files
                int documentIndex = 1;
                for (int i = 0; i < lines.Length; i += pagesPerDocument)
                {
                    string splitFilePath = Path.Combine(
                        outputFolder, 
                        Path.GetFileNameWithoutExtension(outputPath) + 
                        $"_part{documentIndex}" + 
                        Path.GetExtension(outputPath)
                    );
                    
                    // Skip and Take re-scan the array from the start for each chunk. The last
                    // chunk simply takes whatever lines remain.
                    var linesToWrite = lines.Skip(i).Take(pagesPerDocument);
                    File.WriteAllLines(splitFilePath, linesToWrite);
                    documentIndex++;
                }
            }
            catch (Exception)
            {
                // Don't throw to ensure primary conversion still succeeds
            }
        }

        /// <summary>
        /// Renders every PDF page to a bitmap with PdfiumViewer at 300 DPI, for printing, and hands
        /// each one to ProcessBitmapImage. The pages are saved as pdf_page_1.png, pdf_page_2.png
        /// and so on in the images folder. Optional resizing caps them at 1024×768.
        /// </summary>
        private static void ExtractPdfImagesFromPdf(string inputPath, string outputPath, string imagesFolder, bool optimizeImages, string quality)
        {
            bool inlineMode = false; // For PDF extraction, we always extract to files
            
            try
            {
                using var pdfDocument = PdfiumViewer.PdfDocument.Load(inputPath);
                
                // Since PdfiumViewer doesn't provide direct access to images within PDFs,
                // we'll render pages as images instead
                for (int pageIndex = 0; pageIndex < pdfDocument.PageCount; pageIndex++)
                {
                    // Each rendered page is disposed at the end of its loop pass.
                    // ProcessBitmapImage works on its own copy, so disposing here does not affect
                    // the saved file.
                    using var pageImage = pdfDocument.Render(pageIndex, 300, 300, true);
                    var fileName = $"pdf_page_{pageIndex + 1}.png";
                    // If ProcessBitmapImage fails for one page, it returns an empty string and the
                    // loop continues. An exception from Render or Load instead ends extraction for
                    // all remaining pages.
                    var src = ProcessBitmapImage(pageImage, 
                        fileName, 
                        outputPath, inlineMode, imagesFolder, optimizeImages, quality);
                }
            }
            catch (Exception)
            {
                // If PDF image extraction fails, continue without images
            }
        }

        /// <summary>
        /// Overload with watermark arguments that calls the shorter version with the file and image
        /// settings.
        /// </summary>
        private static void ExtractPdfImagesFromPdf(string inputPath, string outputPath, string imagesFolder, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize, 
            bool optimizeImages, string quality)
        {
            ExtractPdfImagesFromPdf(inputPath, outputPath, imagesFolder, optimizeImages, quality);
        }

        /// <summary>
        /// Collects the raw text of every a:t element from each slide part in a PPTX archive. Each
        /// run is followed by one space, and each slide ends with a newline. Slides come in the
        /// order the archive lists them.
        /// </summary>
        private static string ExtractPptxText(ZipArchive archive)
        {
            if (archive == null) return string.Empty;
            
            var sb = new System.Text.StringBuilder();
            
            try
            {
                // Look for slide files in PPTX (ppt/slides/slide*.xml)
                foreach (var entry in archive.Entries)
                {
                    if (entry == null) continue;
                    
                    // The prefix and suffix test also admits any other .xml file placed under
                    // ppt/slides/. Relationship files end in .rels and are not included.
                    if (entry.FullName.StartsWith("ppt/slides/", StringComparison.OrdinalIgnoreCase) && 
                        entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            using (var stream = entry.Open())
                            using (var reader = new StreamReader(stream))
                            {
                                var slideXml = reader.ReadToEnd();
                                if (!string.IsNullOrEmpty(slideXml))
                                {
                                    // Extract text from <a:t> tags (main text elements in PowerPoint)
                                    var matches = System.Text.RegularExpressions.Regex.Matches(
                                        slideXml, 
                                        @"<a:t[^>]*>(.*?)</a:t>", 
                                        System.Text.RegularExpressions.RegexOptions.Singleline);
                                    
                                    foreach (System.Text.RegularExpressions.Match match in matches)
                                    {
                                        if (match.Success && match.Groups.Count > 1)
                                        {
                                            sb.Append(match.Groups[1].Value + " ");
                                        }
                                    }
                                    
                                    // Add some spacing between slides
                                    sb.AppendLine();
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Skip this slide if it cannot be processed
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If there is an error in extraction, return what has been collected so far
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Collects the text of v and t elements from every worksheet part of an XLSX archive, one
        /// space after each value and a newline after each sheet. Sheets come in archive order.
        /// </summary>
        private static string ExtractXlsxText(ZipArchive archive)
        {
            if (archive == null) return string.Empty;
            
            var sb = new System.Text.StringBuilder();
            
            try
            {
                // Look for worksheet files in XLSX (xl/worksheets/sheet*.xml)
                foreach (var entry in archive.Entries)
                {
                    if (entry == null) continue;
                    
                    if (entry.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) && 
                        entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            using (var stream = entry.Open())
                            using (var reader = new StreamReader(stream))
                            {
                                var worksheetXml = reader.ReadToEnd();
                                if (!string.IsNullOrEmpty(worksheetXml))
                                {
                                    // Extract text from <v> tags (value elements in Excel) and <t> tags (inline strings)
                                    var valueMatches = System.Text.RegularExpressions.Regex.Matches(
                                        worksheetXml, 
                                        @"<(?:v|t)[^>]*>(.*?)</(?:v|t)>", 
                                        System.Text.RegularExpressions.RegexOptions.Singleline);
                                    
                                    foreach (System.Text.RegularExpressions.Match match in valueMatches)
                                    {
                                        if (match.Success && match.Groups.Count > 1)
                                        {
                                            sb.Append(match.Groups[1].Value + " ");
                                        }
                                    }
                                    
                                    // Add some spacing between sheets
                                    sb.AppendLine();
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Skip this sheet if it cannot be processed
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If there is an error in extraction, return what has been collected so far
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// The text comes from ExtractTextFromRtf, which decodes escaped characters and skips
        /// destination groups, and its whitespace is collapsed: "{\b Hello}\par world" becomes
        /// "Hello world".
        /// </summary>
        private static string ExtractRtfText(string rtfContent)
        {
            if (string.IsNullOrWhiteSpace(rtfContent)) return string.Empty;
            
            try
            {
                // Any exception thrown while decoding the RTF gives an empty string rather than
                // partial text.
                return System.Text.RegularExpressions.Regex.Replace(ExtractTextFromRtf(rtfContent), @"\s+", " ").Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the whole file as text using File.ReadAllText's default encoding detection. It
        /// returns an empty string for a blank path, a missing file or a read failure.
        /// </summary>
        private static string ExtractDocText(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return string.Empty;
            
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same behaviour as ExtractDocText: the full file is read as text, and an empty string is
        /// returned for a blank path, a missing file or a read error.
        /// </summary>
        private static string ExtractPptText(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return string.Empty;
            
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // This function determines whether an image part should be saved
        private static bool IsEmbeddedImageEntry(string entryPath)
        {
            if (string.IsNullOrWhiteSpace(entryPath))
            {
                return false;
            }

            // Backslashes become forward slashes and a leading slash is removed, so
            // "\word\media\a.png" and "word/media/a.png" are judged the same way.
            string normalized = entryPath.Replace('\\', '/').TrimStart('/');
            // Zip folder entries end with a slash and contain no data, so they are rejected.
            if (normalized.EndsWith("/", StringComparison.Ordinal))
            {
                return false;
            }

            // Package metadata is excluded: thumbnails under docProps, relationship parts and the
            // content-types list. As a result, docProps/thumbnail.jpeg is not taken as a document
            // picture.
            if (normalized.StartsWith("docProps/", StringComparison.OrdinalIgnoreCase) ||
                normalized.IndexOf("/_rels/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.StartsWith("_rels/", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string ext = Path.GetExtension(normalized);
            if (string.IsNullOrEmpty(ext))
            {
                return false;
            }

            // The extension is compared in lower case. For example, "word/media/image1.PNG"
            // passes, while a file with no extension, or with .xml, does not.
            switch (ext.ToLowerInvariant())
            {
                case ".png":
                case ".jpg":
                case ".jpe":
                case ".gif":
                case ".bmp":
                case ".tif":
                case ".emf":
                case ".wmf":
                case ".svg":
                case ".jpeg":
                case ".tiff":
                case ".webp":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Saves or inlines every picture entry of a DOCX archive that IsEmbeddedImageEntry
        /// accepts. It returns a map from lookup key to image source. Entries that fail or yield no
        /// source are skipped, so the map can be empty but is never null.
        /// </summary>
        private static Dictionary<string, string> ExtractDocxImages(ZipArchive archive, string outputPath, bool inlineMode, string imagesFolder, bool optimizeImages, string quality)
        {
            var images = new Dictionary<string, string>();
            
            if (archive == null)
                return images;

            try
            {
                foreach (var entry in archive.Entries)
                {
                    if (entry == null) continue;
                    
                    if (IsEmbeddedImageEntry(entry.FullName))
                    {
                        try
                        {
                            string src = GetImageSourceFromEntry(entry, outputPath, inlineMode, imagesFolder, optimizeImages, quality ?? "High");
                            if (string.IsNullOrEmpty(src))
                            {
                                continue;
                            }

                            // Store with normalized path and also with just the filename as fallback
                            string normalizedPath = entry.FullName.StartsWith("word/", StringComparison.OrdinalIgnoreCase) 
                                ? entry.FullName.Substring("word/".Length) 
                                : entry.FullName;
                            
                            images[normalizedPath] = src;
                            
                            // Also store with just the filename for easier lookup
                            string fileName = Path.GetFileName(entry.FullName);
                            // The bare-name key is only added when absent, so the first entry with
                            // a given file name keeps it. Full-path keys, by contrast, are
                            // overwritten by later entries with the same key.
                            if (!string.IsNullOrEmpty(fileName) && !images.ContainsKey(fileName))
                            {
                                images[fileName] = src;
                            }
                        }
                        catch (Exception)
                        {
                            // Skip images that cannot be processed
                        }
                    }
                }
            }
            catch (Exception)
            {
                // This allows the document to still be converted even if images fail
            }

            return images;
        }

        private static Dictionary<string, string> ExtractDocxImages(ZipArchive archive, string outputPath, bool inlineMode, string imagesFolder, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize, 
            bool optimizeImages, string quality)
        {
            return ExtractDocxImages(archive, outputPath, inlineMode, imagesFolder, optimizeImages, quality);
        }

        /// <summary>
        /// Collects pictures from an ODF package's Pictures/ folder. Each is keyed by its full
        /// entry path, for example "Pictures/abc.png", the same form content.xml uses in its links.
        /// </summary>
        private static Dictionary<string, string> ExtractOdtImages(ZipArchive archive, string outputPath, bool inlineMode, string imagesFolder, bool optimizeImages, string quality)
        {
            var images = new Dictionary<string, string>();
            
            if (archive == null)
                return images;

            try
            {
                // Look for images in the Pictures folder
                foreach (var entry in archive.Entries)
                {
                    if (entry == null) continue;
                    
                    if (entry.FullName.StartsWith("Pictures/", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var key = entry.FullName;
                            
                            string src = GetImageSourceFromEntry(entry, outputPath, inlineMode, imagesFolder, optimizeImages, quality ?? "High");
                            
                            if (!string.IsNullOrEmpty(src))
                            {
                                images[key] = src;
                            }
                        }
                        catch (Exception)
                        {
                            // Skip images that cannot be processed
                        }
                    }
                }
            }
            catch (Exception)
            {
                // This allows the document to still be converted even if images fail
            }

            return images;
        }

        private static Dictionary<string, string> ExtractOdtImages(ZipArchive archive, string outputPath, bool inlineMode, string imagesFolder, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize, 
            bool optimizeImages, string quality)
        {
            return ExtractOdtImages(archive, outputPath, inlineMode, imagesFolder, optimizeImages, quality);
        }

        /// <summary>
        /// Collects pictures under ppt/media/ and keys them without the "ppt/" prefix. For example,
        /// ppt/media/image3.png is stored under "media/image3.png".
        /// </summary>
        private static Dictionary<string, string> ExtractPptxImages(ZipArchive archive, string outputPath, bool inlineMode, string imagesFolder, bool optimizeImages, string quality)
        {
            var images = new Dictionary<string, string>();
            
            if (archive == null)
                return images;

            try
            {
                // Look for images in ppt/media/ folder
                foreach (var entry in archive.Entries)
                {
                    if (entry == null) continue;
                    
                    if (entry.FullName.StartsWith("ppt/media/", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var key = entry.FullName.Substring("ppt/".Length); // Remove ppt/ prefix
                            
                            string src = GetImageSourceFromEntry(entry, outputPath, inlineMode, imagesFolder, optimizeImages, quality ?? "High");
                            
                            if (!string.IsNullOrEmpty(src))
                            {
                                images[key] = src;
                            }
                        }
                        catch (Exception)
                        {
                            // Skip images that cannot be processed
                        }
                    }
                }
            }
            catch (Exception)
            {
                // This allows the document to still be converted even if images fail
            }

            return images;
        }

        private static Dictionary<string, string> ExtractPptxImages(ZipArchive archive, string outputPath, bool inlineMode, string imagesFolder, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize, 
            bool optimizeImages, string quality)
        {
            return ExtractPptxImages(archive, outputPath, inlineMode, imagesFolder, optimizeImages, quality);
        }

        /// <summary>
        /// Collects pictures under xl/media/ and keys them without the "xl/" prefix. For example,
        /// xl/media/image1.jpeg is stored under "media/image1.jpeg".
        /// </summary>
        private static Dictionary<string, string> ExtractXlsxImages(ZipArchive archive, string outputPath, bool inlineMode, string imagesFolder, bool optimizeImages, string quality)
        {
            var images = new Dictionary<string, string>();
            
            if (archive == null)
                return images;

            try
            {
                // Look for images in xl/media/ folder
                foreach (var entry in archive.Entries)
                {
                    if (entry == null) continue;
                    
                    if (entry.FullName.StartsWith("xl/media/", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var key = entry.FullName.Substring("xl/".Length); // Remove xl/ prefix
                            
                            string src = GetImageSourceFromEntry(entry, outputPath, inlineMode, imagesFolder, optimizeImages, quality ?? "High");
                            
                            if (!string.IsNullOrEmpty(src))
                            {
                                images[key] = src;
                            }
                        }
                        catch (Exception)
                        {
                            // Skip images that cannot be processed
                        }
                    }
                }
            }
            catch (Exception)
            {
                // This allows the document to still be converted even if images fail
            }

            return images;
        }

        private static Dictionary<string, string> ExtractXlsxImages(ZipArchive archive, string outputPath, bool inlineMode, string imagesFolder, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize, 
            bool optimizeImages, string quality)
        {
            return ExtractXlsxImages(archive, outputPath, inlineMode, imagesFolder, optimizeImages, quality);
        }

        /// <summary>
        /// Finds each {\pict ...} group in an RTF file, turns its hex characters into bytes, and
        /// writes them to the images folder as rtf_image_1, rtf_image_2 and so on. Any failure
        /// silently ends the whole extraction.
        /// </summary>
        private static void ExtractRtfImages(string inputPath, string outputPath, string imagesFolder)
        {
            try
            {
                var rtfContent = File.ReadAllText(inputPath);
                // The lazy match ends at the first closing brace after \pict, so a picture group
                // containing nested groups is cut short at the first inner '}'.
                var imagePattern = @"\{\\pict[\s\S]+?\}";
                var matches = System.Text.RegularExpressions.Regex.Matches(rtfContent, imagePattern);
                
                var imagesDir = EnsureImagesFolder(outputPath, imagesFolder);
                int idx = 0;
                
                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    // Extract the hex data from RTF
                    string hex = System.Text.RegularExpressions.Regex.Replace(match.Value, @"[^\da-fA-F]", "");
                    // An odd count of hex digits cannot be split into bytes, so that group is
                    // skipped. It does not use up an index number.
                    if (hex.Length % 2 != 0) continue;
                    
                    var data = new byte[hex.Length / 2];
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Only hex digits remain at this point, so each two-character slice always
                        // parses as a byte from 0 to 255.
                        data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                    }
                    
                    // Determine image format from magic bytes
                    string ext = ".jpg";
                    // The first four bytes 0x89 'P' 'N' 'G' start the PNG signature. Anything else
                    // is saved with a .jpg extension, whatever it actually holds.
                    if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
                    {
                        ext = ".png";
                    }
                    
                    idx++;
                    var imagePath = $"rtf_image_{idx}{ext}";
                    var fullImagePath = Path.Combine(imagesDir, imagePath);
                    // The bytes are written unchanged, with no decoding, resizing or quality step.
                    // A file with the same name from an earlier run is overwritten.
                    File.WriteAllBytes(fullImagePath, data);
                }
            }
            catch (Exception)
            {
                // Skip RTF image extraction if it fails
                // We don't want to throw an exception that stops the whole conversion
            }
        }

        private static void ExtractRtfImages(string inputPath, string outputPath, string imagesFolder, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize)
        {
            ExtractRtfImages(inputPath, outputPath, imagesFolder);
        }

        private static void ExtractDocImages(string inputPath, string outputPath, string imagesFolder)
        {
        }

        private static void ExtractDocImages(string inputPath, string outputPath, string imagesFolder, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize)
        {
            ExtractDocImages(inputPath, outputPath, imagesFolder);
        }

        private static void ExtractPptImages(string inputPath, string outputPath, string imagesFolder)
        {
        }

        private static void ExtractPptImages(string inputPath, string outputPath, string imagesFolder, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize)
        {
            ExtractPptImages(inputPath, outputPath, imagesFolder);
        }

        /// <summary>
        /// Wraps raw CCITT Group 4 data in a minimal little-endian single-strip TIFF. It has an
        /// 8-byte header, one IFD of eight 12-byte entries, then the data. The offsets work out as
        /// 8 + 2 + 8×12 + 4 = 110, so the image data always starts at byte 110.
        /// </summary>
        private static byte[] CreateCcittTiff(byte[] ccittData, int width, int height)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // TIFF header
                writer.Write((byte)0x49); // 'I'
                writer.Write((byte)0x49); // 'I'
                // BinaryWriter writes little-endian, which matches the "II" byte order declared
                // just before.
                writer.Write((short)42);  // TIFF version
                writer.Write((int)8);     // IFD offset

                // IFD with 8 entries (tag structure: tag ID, type, count, value/offset)
                writer.Write((short)8);
                writer.Write((short)256); // ImageWidth
                writer.Write((short)4);   // LONG
                writer.Write((int)1);
                writer.Write(width);

                writer.Write((short)257); // ImageHeight
                writer.Write((short)4);   // LONG
                writer.Write((int)1);
                writer.Write(height);

                writer.Write((short)258); // BitsPerSample
                writer.Write((short)3);   // SHORT
                writer.Write((int)1);
                // A SHORT value fills only half of the 4-byte value field. The zero short after it
                // pads the entry to 12 bytes, and the same padding appears in the other SHORT
                // entries.
                writer.Write((short)1);
                writer.Write((short)0);

                writer.Write((short)259); // Compression
                writer.Write((short)3);   // SHORT
                writer.Write((int)1);
                writer.Write((short)4); // CCITT G.4
                writer.Write((short)0);

                writer.Write((short)262); // PhotometricInterpretation
                writer.Write((short)3);   // SHORT
                writer.Write((int)1);
                // Photometric value 0 is WhiteIsZero, the usual setting for bilevel fax-style
                // data.
                writer.Write((short)0);
                writer.Write((short)0);

                writer.Write((short)273); // StripOffsets
                writer.Write((short)4);   // LONG
                writer.Write((int)1);
                // The data offset is not known until the IFD is complete, so the position of this
                // field is saved and the field is patched once the offset is known.
                long stripOffsetPos = ms.Position;
                writer.Write((int)0); // Placeholder for strip offset

                writer.Write((short)278); // RowsPerStrip
                writer.Write((short)4);   // LONG
                writer.Write((int)1);
                // RowsPerStrip equals the height, so the whole image is one strip described by one
                // offset and one byte count.
                writer.Write(height);

                writer.Write((short)279); // StripByteCounts
                writer.Write((short)4);   // LONG
                writer.Write((int)1);
                writer.Write(ccittData.Length);

                // A next-IFD offset of zero marks this as the only image in the file.
                writer.Write((int)0); // End of IFD

                // Write actual strip offset
                int dataOffset = (int)ms.Position;
                long currentPos = ms.Position;
                // The position jumps back to patch the StripOffsets value and then returns to the
                // end before the data is written. Skipping the return would overwrite the IFD with
                // image data.
                ms.Position = stripOffsetPos;
                writer.Write(dataOffset);
                ms.Position = currentPos;

                // Write image data
                writer.Write(ccittData);

                writer.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Opens a PDF for modification and calls DrawPdfWatermark on every page when watermarking
        /// is enabled. It then saves the result to outputPath, returning true on success and false
        /// on any exception.
        /// </summary>
        private static bool ConvertPdfToPdfWithWatermark(string inputPath, string outputPath, 
            bool watermarkEnabled, string watermarkText, string watermarkPosition, double watermarkOpacity, int watermarkSize, 
            ConversionOptions.WatermarkType watermarkType, string watermarkColor, string watermarkImagePath)
        {
            try
            {
                // Load the source PDF
                var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify);
                
                // Apply watermark to each page
                foreach (var page in document.Pages)
                {
                    // Prepend places the new drawing underneath the page's existing content. Each
                    // graphics context is disposed before moving to the next page, and all of them
                    // are disposed before the document is saved.
                    using (XGraphics gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Prepend))
                    {
                        // Add watermark if enabled
                        if (watermarkEnabled)
                        {
                            DrawPdfWatermark(gfx, page, watermarkType, watermarkText, watermarkPosition, watermarkOpacity, watermarkSize, watermarkColor, watermarkImagePath);
                        }
                    }
                }
                
                // Save the PDF with watermarks
                document.Save(outputPath);
                return true;
            }
            catch (Exception)
            {
                // If PDF processing fails, return false to indicate failure
                return false;
            }
        }
    }
}
