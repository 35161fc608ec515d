/*
 * Builds PowerPoint slides from extracted PDF pages, turns PPTX files into PDFs by pulling out
 * slide titles, text and tables and redrawing them with PdfSharp, and routes many input formats to
 * RTF. CreateSlideWithPdfPage stacks a title, trimmed text and scaled images on one slide, using
 * AddImagePartToSlidePart and CreatePicture for each image. ConvertPptxToPdfNative reads slides in
 * SlideIdList order and passes each one to ExtractSlideText. CreatePdfFromSlides then draws one
 * landscape Letter page per title/content pair. HandleRtfOutput picks a converter by extension,
 * tries LibreOffice first for HTML and DOCX, and falls back to text-based RTF builders. Most
 * failures come back as false rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Markdig;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Creates a PowerPoint slide with PDF page content (page number, text, images)
        /// </summary>
        private static Slide CreateSlideWithPdfPage(SlidePart slidePart, PresentationPart presentationPart, PdfPageContent page, uint slideId)
        {
            // Skeleton slide whose group shape takes id 1. Content shapes are numbered from 2 up,
            // because shape ids must be unique within a slide.
            var slide = new Slide(
                new CommonSlideData(
                    new ShapeTree(
                        new NonVisualGroupShapeProperties(
                            new NonVisualDrawingProperties { Id = 1, Name = "" },
                            new NonVisualGroupShapeDrawingProperties(),
                            new ApplicationNonVisualDrawingProperties()
                        ),
                        new GroupShapeProperties(new DocumentFormat.OpenXml.Drawing.TransformGroup())
                    )
                )
            );

            var shapeTree = slide.CommonSlideData!.ShapeTree!;
            // Increments after each shape is added, so the title gets id 2, the text box (when
            // present) gets 3, and images follow in order.
            uint shapeId = 2;

            // Add page number title
            var titleShape = CreateTextShape(shapeId++, $"Title{page.PageNumber}", $"Page {page.PageNumber}", 
                914400, 914400, 7315200, 1200000, 18, true);
            // The title is added on every slide, even when the page has neither text nor images.
            shapeTree.Append(titleShape);

            // Add text content if available
            if (!string.IsNullOrWhiteSpace(page.Text))
            {
                // Long text is capped at 500 characters plus "...". A 750-character page yields a
                // 503-character text box.
                var textContent = page.Text.Length > 500 ? page.Text.Substring(0, 500) + "..." : page.Text;
                var textShape = CreateTextShape(shapeId++, $"Text{page.PageNumber}", textContent, 
                    914400, 2743200, 7315200, 3600000, 12, false);
                shapeTree.Append(textShape);
            }

            // Add images from PDF page below the text
            long currentY = 2743200 + (string.IsNullOrWhiteSpace(page.Text) ? 0 : 1200000);
            
            // Images start at 2743200 EMU (3 inches down) when there is no text, or at 3943200
            // when a text box is present. Each placed image then pushes currentY down by its
            // height plus a 200000 EMU gap.
            for (int i = 0; i < page.Images.Count; i++)
            {
                var pdfImage = page.Images[i];
                // A failure on one image is swallowed, so the remaining images and the slide
                // itself are still produced.
                try
                {
                    // An image whose temp file no longer exists is skipped without consuming a
                    // shape id.
                    if (File.Exists(pdfImage.TempFilePath))
                    {
                        // Add image to slide part
                        var imagePart = AddImagePartToSlidePart(slidePart, pdfImage.Format);
                        // The using block closes the file handle as soon as FeedData has copied
                        // the bytes into the package part.
                        using (var imageStream = new FileStream(pdfImage.TempFilePath, FileMode.Open, FileAccess.Read))
                        {
                            imagePart.FeedData(imageStream);
                        }

                        // Calculate image size and position (scale if too large)
                        var slideWidth = (long)7315200; // 8 inches in EMU
                        var slideHeight = (long)3657600;
                        // 9525 EMU per pixel is 914400 / 96, so pixel sizes are treated as 96 DPI.
                        var imageWidth = (long)(pdfImage.Width * 9525); // Convert pixels to EMU (approximate)
                        var imageHeight = (long)(pdfImage.Height * 9525);

                        // Scale down if too large
                        if (imageWidth > slideWidth || imageHeight > slideHeight)
                        {
                            // Taking the smaller ratio makes both sides fit while keeping the
                            // aspect ratio. For example, 1200x600 px gives 11430000 x 5715000 EMU;
                            // both ratios are 0.64, so the image becomes 7315200 x 3657600.
                            var scale = Math.Min((double)slideWidth / imageWidth, (double)slideHeight / imageHeight);
                            imageWidth = (long)(imageWidth * scale);
                            imageHeight = (long)(imageHeight * scale);
                        }

                        // Add picture to slide
                        var pictureShape = CreatePicture(shapeId++, 
                            slidePart.GetIdOfPart(imagePart), 
                            $"Image{shapeId}", 
                            914400, // Left (1 inch from left)
                            currentY, 
                            imageWidth, 
                            imageHeight);
                        // The relationship id from GetIdOfPart links the picture's blip to the
                        // image part fed above.
                        shapeTree.Append(pictureShape);
                        
                        currentY += imageHeight + 200000; // Move down for next image
                    }
                }
                catch
                {
                    // Ignore image errors
                }
            }

            // The slide is returned, not assigned to slidePart.Slide, and presentationPart is not
            // used in this method.
            return slide;
        }

        /// <summary>
        /// Creates a Picture element for PowerPoint slide
        /// </summary>
        private static Picture CreatePicture(uint shapeId, string relationshipId, string pictureName, long x, long y, long cx, long cy)
        {
            // Builds the picture in three parts. The aspect ratio is locked, the blip embeds the
            // image by relationship id, and a stretch fill makes the image fill a rectangle placed
            // at offset (x, y) with size (cx, cy) in EMU.
            return new Picture(
                new NonVisualPictureProperties(
                    new NonVisualDrawingProperties { Id = shapeId, Name = pictureName },
                    new NonVisualPictureDrawingProperties(new DocumentFormat.OpenXml.Drawing.PictureLocks { NoChangeAspect = true }),
                    new ApplicationNonVisualDrawingProperties()
                ),
                new BlipFill(
                    new DocumentFormat.OpenXml.Drawing.Blip { Embed = relationshipId },
                    new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())
                ),
                new ShapeProperties(
                    new DocumentFormat.OpenXml.Drawing.Transform2D(
                        new DocumentFormat.OpenXml.Drawing.Offset { X = x, Y = y },
                        new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }
                    ),
                    new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList()) { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle }
                )
            );
        }

        /// <summary>
        /// Adds an image part to a SlidePart based on format
        /// </summary>
        private static ImagePart AddImagePartToSlidePart(SlidePart slidePart, string format)
        {
            // The format is matched case-insensitively, so "JPG" maps to Jpeg, and unknown formats
            // get a PNG part. A null format throws here, which the per-image catch in
            // CreateSlideWithPdfPage absorbs.
            return format.ToLower() switch
            {
                "png" => slidePart.AddImagePart(ImagePartType.Png),
                "jpg" or "jpeg" => slidePart.AddImagePart(ImagePartType.Jpeg),
                "gif" => slidePart.AddImagePart(ImagePartType.Gif),
                "bmp" => slidePart.AddImagePart(ImagePartType.Bmp),
                "tif" or "tiff" => slidePart.AddImagePart(ImagePartType.Tiff),
                _ => slidePart.AddImagePart(ImagePartType.Png) // Default to PNG
            };
        }

        /// <summary>
        /// Converts PPTX to PDF using native .NET libraries
        /// Preserves slide titles, text and table contents
        /// </summary>
        internal static bool ConvertPptxToPdfNative(string inputPath, string outputPath, string quality = "High")
        {
            // Any exception, including from a corrupt or non-PPTX package, is reported as false
            // with no output written.
            try
            {
                if (!File.Exists(inputPath))
                    return false;

                // Pairs are collected first and the package is closed before any PDF drawing
                // starts.
                var slidesContent = new List<(string Title, string Content)>();
                
                // Open PPTX and extract all slides
                using (var presentationDocument = PresentationDocument.Open(inputPath, false))
                {
                    var presentationPart = presentationDocument.PresentationPart;
                    // A presentation without a slide list counts as a failure.
                    if (presentationPart?.Presentation?.SlideIdList == null)
                        return false;

                    // slideIndex advances only for slides whose part resolves, so default titles
                    // stay consecutive when a slide is skipped.
                    int slideIndex = 1;
                    foreach (var slideId in presentationPart.Presentation.SlideIdList.Elements<SlideId>())
                    {
                        // The relationship id from SlideIdList resolves to the slide's part. An
                        // unreadable slide is skipped rather than failing the whole file.
                        var slidePart = (SlidePart?)presentationPart.GetPartById(slideId.RelationshipId!);
                        if (slidePart?.Slide == null)
                            continue;

                        var slideText = ExtractSlideText(slidePart.Slide, slideIndex);
                        slidesContent.Add((slideText.Title, slideText.Content));
                        slideIndex++;
                    }
                }

                // If no slide yielded a pair, no PDF is created.
                if (slidesContent.Count == 0)
                    return false;

                // Create PDF from extracted slides
                return CreatePdfFromSlides(outputPath, slidesContent, quality);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Extracts text content from a slide (shapes with TextBody)
        /// </summary>
        private static (string Title, string Content) ExtractSlideText(Slide slide, int slideIndex)
        {
            // This default stays unless a title placeholder with text is found.
            string title = $"Slide {slideIndex}";
            var contentParts = new List<string>();

            // If extraction throws midway, whatever title and content were gathered so far are
            // still returned.
            try
            {
                // Extract text from shapes
                foreach (var shape in slide.Descendants<DocumentFormat.OpenXml.Presentation.Shape>())
                {
                    // Only Title and CenteredTitle placeholders count. Subtitles, body
                    // placeholders and plain text boxes all go to content.
                    bool isTitle = false;

                    // Check if this is a title placeholder
                    var nvProps = shape.NonVisualShapeProperties;
                    if (nvProps?.ApplicationNonVisualDrawingProperties?.PlaceholderShape != null)
                    {
                        var placeholderType = nvProps.ApplicationNonVisualDrawingProperties.PlaceholderShape.Type;
                        if (placeholderType != null && 
                            (placeholderType.Value == PlaceholderValues.Title || 
                             placeholderType.Value == PlaceholderValues.CenteredTitle))
                        {
                            isTitle = true;
                        }
                    }

                    // Extract text body
                    var txBody = shape.TextBody;
                    if (txBody != null)
                    {
                        // Only direct run children of each paragraph are read here, while tables
                        // below use Descendants.
                        var paragraphs = txBody.Elements<DocumentFormat.OpenXml.Drawing.Paragraph>();
                        var shapeText = new StringBuilder();

                        foreach (var paragraph in paragraphs)
                        {
                            var runs = paragraph.Elements<DocumentFormat.OpenXml.Drawing.Run>();
                            foreach (var run in runs)
                            {
                                var text = run.Text;
                                if (text != null)
                                {
                                    shapeText.Append(text.Text);
                                }
                            }
                            // A line break follows each paragraph once the shape has any text, so
                            // later empty paragraphs become blank lines. Trailing breaks are
                            // removed by Trim below.
                            if (shapeText.Length > 0)
                                shapeText.AppendLine();
                        }

                        var textContent = shapeText.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(textContent))
                        {
                            // Only the first title placeholder with text replaces the default. A
                            // second one is treated as content.
                            if (isTitle && title == $"Slide {slideIndex}")
                            {
                                // Only the first line is kept. "Quarterly\nResults" becomes the
                                // title "Quarterly", and "Results" is not added to the content.
                                title = textContent.Split('\n')[0]; // Use first line as title
                            }
                            else
                            {
                                contentParts.Add(textContent);
                            }
                        }
                    }
                }

                // Extract from tables
                foreach (var table in slide.Descendants<DocumentFormat.OpenXml.Drawing.Table>())
                {
                    // Tables are searched across the whole slide, so tables inside graphic frames
                    // are included. Each row becomes one line of cells joined by " | ": cells "A",
                    // "B" and "" give "A | B | ".
                    var tableText = new StringBuilder();
                    foreach (var row in table.Elements<DocumentFormat.OpenXml.Drawing.TableRow>())
                    {
                        var rowCells = new List<string>();
                        foreach (var cell in row.Elements<DocumentFormat.OpenXml.Drawing.TableCell>())
                        {
                            var cellText = new StringBuilder();
                            foreach (var paragraph in cell.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>())
                            {
                                foreach (var run in paragraph.Descendants<DocumentFormat.OpenXml.Drawing.Run>())
                                {
                                    if (run.Text != null)
                                        cellText.Append(run.Text.Text);
                                }
                            }
                            rowCells.Add(cellText.ToString());
                        }
                        // Rows without cells add no line, and a table that adds no line is left
                        // out entirely.
                        if (rowCells.Any())
                        {
                            tableText.AppendLine(string.Join(" | ", rowCells));
                        }
                    }
                    if (tableText.Length > 0)
                        contentParts.Add(tableText.ToString());
                }
            }
            catch (Exception)
            {
                // Ignore extraction errors
            }

            // Text blocks from shapes come first, then tables, separated by a blank line.
            return (title, string.Join("\n\n", contentParts));
        }

        /// <summary>
        /// Creates a PDF from extracted slide content
        /// </summary>
        private static bool CreatePdfFromSlides(string outputPath, List<(string Title, string Content)> slides, string quality)
        {
            try
            {
                var document = new PdfSharp.Pdf.PdfDocument();
                document.Info.Title = "Presentation";
                document.Info.Creator = "Selmelia";

                // quality is compared to "high" without regard to case. Any other value, including
                // null, gives 20pt titles and 12pt body text instead of 24 and 14.
                var titleFontSize = quality?.ToLower() == "high" ? 24 : 20;
                var textFontSize = quality?.ToLower() == "high" ? 14 : 12;
                int slideCounter = 0;

                foreach (var (slideTitle, slideContent) in slides)
                {
                    var page = document.AddPage();
                    // Letter in landscape is 792 x 612 points, and all drawing below uses 50-point
                    // margins.
                    page.Size = PdfSharp.PageSize.Letter;
                    page.Orientation = PdfSharp.PageOrientation.Landscape;

                    using (var gfx = XGraphics.FromPdfPage(page))
                    {
                        var titleFont = new XFont("Calibri", titleFontSize, XFontStyleEx.Bold);
                        var textFont = new XFont("Calibri", textFontSize, XFontStyleEx.Regular);

                        double yPosition = 50;
                        double margin = 50;

                        // Draw title
                        if (!string.IsNullOrWhiteSpace(slideTitle))
                        {
                            gfx.DrawString(slideTitle, titleFont, XBrushes.Black,
                                new XRect(margin, yPosition, page.Width.Point - 2 * margin, titleFontSize + 10),
                                XStringFormats.TopLeft);
                            // The title advances the cursor by its font size plus 30. With 24pt
                            // titles, content starts at y = 104.
                            yPosition += titleFontSize + 30;
                        }

                        // Draw content
                        if (!string.IsNullOrWhiteSpace(slideContent))
                        {
                            var tf = new XTextFormatter(gfx);
                            // The content box runs from the cursor to 50 points above the bottom.
                            // Example: 612 - 104 - 50 = 458 points high.
                            var contentRect = new XRect(margin, yPosition, page.Width.Point - 2 * margin, page.Height.Point - yPosition - margin);
                            
                            // Truncate long content to fit the page
                            var plainText = slideContent.Length > 2000 
                                ? slideContent.Substring(0, 2000) + "..." 
                                : slideContent;
                            
                            // Content is first capped at 2000 characters plus "...".
                            // XTextFormatter wraps the text into the content rectangle and honours
                            // its line breaks.
                            tf.DrawString(plainText, textFont, XBrushes.Black, contentRect);
                        }
                        
                        // Add slide number
                        var slideNumFont = new XFont("Calibri", 10, XFontStyleEx.Regular);
                        // The counter counts drawn pages, so the footer reads "Slide k of n" with
                        // n taken from the list length.
                        var slideNum = ++slideCounter;
                        // The footer box starts 30 points above the bottom edge and is 20 high.
                        // Bottom-right alignment puts the text 10 points above the edge and 50
                        // from the right.
                        gfx.DrawString($"Slide {slideNum} of {slides.Count}", slideNumFont, XBrushes.Gray,
                            new XRect(margin, page.Height.Point - 30, page.Width.Point - 2 * margin, 20),
                            XStringFormats.BottomRight);
                    }
                }

                // Success is judged by the file existing after Save.
                document.Save(outputPath);
                return File.Exists(outputPath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Handles RTF output from various formats (TXT, Markdown, HTML, DOCX, DOC, ODT)
        /// </summary>
        private static bool HandleRtfOutput(string inputPath, string inputExt, string outputPath, string tempFolder, string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages, ConversionOptions? conversionOptions = null)
        {
            // Unlike later failures, a missing input or an empty output path throws instead of
            // returning false, because these checks sit outside the try block.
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
                // A failure to create the directory is ignored; the write that follows will fail
                // on its own and return false.
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }
            }
            catch (Exception)
            {
                // Continue - writing the file will report any problem
            }

            try
            {
                // From RTF - just copy
                if (inputExt == ".rtf")
                {
                    // Extensions are compared with ordinal, case-sensitive equality, so inputExt
                    // must be lower case with a leading dot. An existing output file is
                    // overwritten.
                    File.Copy(inputPath, outputPath, true);
                    return true;
                }

                // From Markdown
                if (IsMarkdownExtension(inputExt))
                {
                    // Markdown is rendered to HTML and then follows the same CreateRtfFromHtml
                    // route as the HTML fallback.
                    return ConvertMarkdownToRtf(inputPath, outputPath);
                }

                // From HTML
                if (inputExt == ".html" || inputExt == ".htm" || inputExt == ".xhtml" || inputExt == ".mhtml")
                {
                    // Try LibreOffice for better HTML-to-RTF conversion
                    // LibreOffice preserves formatting better than plain text extraction
                    try
                    {
                        // LibreOffice counts as successful only if it returns true and leaves a
                        // non-empty file. Otherwise ConvertHtmlToRtf rewrites the output from the
                        // HTML text.
                        if (ConvertHtmlToRtfViaLibreOffice(inputPath, outputPath, conversionOptions)
                            && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // Fall back below
                    }
                    
                    // Fallback to existing method
                    return ConvertHtmlToRtf(inputPath, outputPath);
                }

                // From plain text
                if (inputExt == ".txt" || PlainTextExtensions.Contains(inputExt))
                {
                    // .txt is checked directly, and other plain-text extensions are looked up in
                    // the PlainTextExtensions set.
                    return ConvertPlainTextToRtf(inputPath, outputPath);
                }

                // From DOCX
                if (inputExt == ".docx")
                {
                    // Try LibreOffice first for better formatting preservation
                    try
                    {
                        // Verify file was actually created and has content
                        if (ConvertDocxToRtfViaLibreOffice(inputPath, outputPath, conversionOptions)
                            && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                        {
                            // The same non-empty-file check as HTML decides whether the DOCX
                            // fallbacks run.
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // Fall back below
                    }
                    
                    // Fallback: Extract text with structure preservation
                    if (ConvertDocxToRtf(inputPath, outputPath))
                    {
                        // This second attempt reads the package directly, keeping headings, bold,
                        // italic and underline.
                        return true;
                    }
                    
                    // If that fails, try to extract any readable text
                    var corruptedText = TryExtractCorruptedDocumentText(inputPath, inputExt);
                    // As a last resort, any text TryExtractCorruptedDocumentText recovers is
                    // written as RTF titled with the file name. Otherwise DOCX conversion fails.
                    if (!string.IsNullOrWhiteSpace(corruptedText))
                    {
                        return CreateRtfFromText(outputPath, corruptedText, Path.GetFileNameWithoutExtension(inputPath));
                    }
                    
                    return false;
                }

                // From DOC, ODT
                if (inputExt == ".doc" || inputExt == ".odt")
                {
                    // DOC and ODT are handed to ConvertViaLibreOffice with "rtf" as the target and
                    // a delegate. If invoked, the delegate extracts plain text and writes it as
                    // RTF, yielding false when no text is found.
                    return ConvertViaLibreOffice(inputPath, outputPath, "rtf", inputExt, () =>
                    {
                        var plainText = TryExtractPlainText(inputPath, inputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                        return !string.IsNullOrWhiteSpace(plainText) && CreateRtfFromText(outputPath, plainText, Path.GetFileNameWithoutExtension(inputPath));
                    }, conversionOptions);
                }

                // Final fallback: extract text and create RTF
                var fallbackText = TryExtractPlainText(inputPath, inputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                // Whitespace-only text still produces an RTF here, because only null or empty text
                // counts as nothing to write.
                if (!string.IsNullOrEmpty(fallbackText))
                {
                    return CreateRtfFromText(outputPath, fallbackText, "Converted Document");
                }
                
                return false;
            }
            catch (Exception)
            {
                // Any exception from a converter or a file copy ends as false.
                return false;
            }
        }

        /// <summary>
        /// Converts Markdown to RTF using Markdig
        /// </summary>
        private static bool ConvertMarkdownToRtf(string inputPath, string outputPath)
        {
            try
            {
                // The file is read as UTF-8. A byte-order mark, if present, is consumed by
                // ReadAllText.
                var markdown = File.ReadAllText(inputPath, Encoding.UTF8);
                // The shared MarkdownPipeline decides which Markdown extensions are rendered.
                var htmlContent = Markdown.ToHtml(markdown, MarkdownPipeline);
                return CreateRtfFromHtml(outputPath, htmlContent, Path.GetFileNameWithoutExtension(inputPath));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Converts HTML to RTF by extracting text and formatting
        /// </summary>
        private static bool ConvertHtmlToRtf(string inputPath, string outputPath)
        {
            try
            {
                var htmlContent = File.ReadAllText(inputPath, Encoding.UTF8);
                // The whole HTML file, markup included, is handed to CreateRtfFromHtml with the
                // file name as the document title.
                return CreateRtfFromHtml(outputPath, htmlContent, Path.GetFileNameWithoutExtension(inputPath));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Converts plain text to RTF format
        /// </summary>
        private static bool ConvertPlainTextToRtf(string inputPath, string outputPath)
        {
            try
            {
                var textContent = File.ReadAllText(inputPath, Encoding.UTF8);
                // The text is passed through unchanged, with the file name as the document title.
                return CreateRtfFromText(outputPath, textContent, Path.GetFileNameWithoutExtension(inputPath));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Converts DOCX to RTF by extracting formatted text
        /// </summary>
        private static bool ConvertDocxToRtf(string inputPath, string outputPath)
        {
            try
            {
                // Extract text with formatting information
                var paragraphs = new List<RtfParagraph>();

                // Opened read-only, so the source DOCX is never modified.
                using (var wordDoc = WordprocessingDocument.Open(inputPath, false))
                {
                    var body = wordDoc.MainDocumentPart?.Document?.Body;
                    if (body != null)
                    {
                        // Process body children (paragraphs and tables) in document order
                        foreach (var bodyChild in body.Elements())
                        {
                            // Only top-level body children are handled. Elements other than
                            // paragraphs and tables, such as section properties, are skipped.
                            if (bodyChild is DocumentFormat.OpenXml.Wordprocessing.Paragraph para)
                            {
                                var rtfPara = new RtfParagraph();

                                // Check paragraph style for headings
                                var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                                // The heading level comes from the style id suffix: "Heading2"
                                // gives 2. "Heading" alone or a non-numeric suffix fails to parse
                                // and leaves the default level.
                                if (!string.IsNullOrEmpty(styleId) && styleId.StartsWith("Heading"))
                                {
                                    if (int.TryParse(styleId.Replace("Heading", ""), out int level))
                                    {
                                        rtfPara.HeadingLevel = level;
                                    }
                                }

                                // Extract runs with formatting
                                foreach (var run in ParagraphRuns(para))
                                {
                                    // Runs inside hyperlinks, fields, insertions or content
                                    // controls are read too; deleted runs are not. Tabs and breaks
                                    // have no text and vanish from InnerText.
                                    var rtfRun = new RtfTextSegment
                                    {
                                        Text = run.InnerText
                                    };

                                    // Check run properties
                                    var runProps = run.RunProperties;
                                    if (runProps != null)
                                    {
                                        // Each flag depends only on whether the property element
                                        // is present on the run.
                                        rtfRun.Bold = runProps.Bold != null;
                                        rtfRun.Italic = runProps.Italic != null;
                                        rtfRun.Underline = runProps.Underline != null;
                                    }

                                    // Paragraphs with no runs are still added, so blank lines in
                                    // the document survive.
                                    rtfPara.Segments.Add(rtfRun);
                                }

                                paragraphs.Add(rtfPara);
                            }
                            else if (bodyChild is DocumentFormat.OpenXml.Wordprocessing.Table table)
                            {
                                // Tables are flattened into a single paragraph of their text
                                var tablePara = new RtfParagraph();
                                // InnerText joins cell text with no separators, so cells "A" and
                                // "B" become "AB".
                                tablePara.Segments.Add(new RtfTextSegment { Text = bodyChild.InnerText });
                                paragraphs.Add(tablePara);
                            }
                        }
                    }
                }

                // The paragraphs are written in body order, with the file name passed as the RTF
                // document title.
                return WriteRtfDocument(outputPath, paragraphs, Path.GetFileNameWithoutExtension(inputPath));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
