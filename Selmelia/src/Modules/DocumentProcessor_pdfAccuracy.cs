/*
 * Turns PdfPig words into structured paragraphs, and handles image bytes and page rendering for
 * PDF conversion. Words are grouped into lines by a baseline tolerance taken from the median
 * letter size. Each line gets a median font size and majority bold and italic flags from font
 * names. Lines are then split into paragraphs at list markers, font-size jumps or unusually large
 * vertical gaps, and each paragraph carries merged bold and italic runs. The image helpers try
 * PdfPig's PNG output, then raw bytes with a recognised signature, then an ImageSharp re-encode.
 * Document-to-image output stages non-PDF input as a PDF in a unique work folder, renders pages to
 * files, copies or converts them beside the output, and removes the work folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Selmelia.Views;
using UglyToad.PdfPig.Content;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Tests 59 evenly spaced vertical lines across the words' horizontal extent and reports
        /// the centre of each run of near-empty lines as a gutter, but only when both sides hold
        /// many words and are tall. Small or flat inputs give an empty list, and at most three
        /// gutters are returned, in left-to-right order.
        /// </summary>
        private static List<double> DetectColumnGutters(List<Word> words)
        {
            List<double> gutters = new List<double>();
            // Fewer than 40 words is treated as too little text to infer columns from.
            if (words.Count < 40)
            {
                return gutters;
            }

            // Bottom edges are rounded to whole units, and fewer than 12 distinct rows means there
            // are too few lines for columns to show.
            if (words.Select((Word w) => (int)Math.Round(w.BoundingBox.Bottom)).Distinct().Count() < 12)
            {
                return gutters;
            }

            double minX = words.Min((Word w) => w.BoundingBox.Left);
            double maxX = words.Max((Word w) => w.BoundingBox.Right);
            double spanX = maxX - minX;
            if (spanX <= 0.0)
            {
                return gutters;
            }

            // The span is cut into 60 equal slots, and only the interior boundaries 1 to 59 are
            // tested, so emptyColumns[0] stays false.
            double stepX = spanX / 60.0;
            // Up to 1% of words, and at least one, may cross a test line that still counts as
            // empty; for example, 250 words gives an allowance of 2.
            int allowance = Math.Max(1, (int)(words.Count * 0.01));
            double maxY = words.Max((Word w) => w.BoundingBox.Top);
            double minY = words.Min((Word w) => w.BoundingBox.Bottom);
            double spanY = maxY - minY;
            if (spanY <= 0.0)
            {
                return gutters;
            }

            bool[] emptyColumns = new bool[60];
            for (int column = 1; column < 60; column++)
            {
                double x = minX + stepX * column;
                // A word crosses x only when it strictly straddles it, so a word whose edge lies
                // exactly on x is not counted.
                int crossing = words.Count((Word w) => w.BoundingBox.Left < x && w.BoundingBox.Right > x);
                emptyColumns[column] = crossing <= allowance;
            }

            // The inner while also advances i, so each run of consecutive empty slots is handled
            // once, starting at its first slot.
            for (int i = 1; i < 60; i++)
            {
                if (!emptyColumns[i])
                {
                    continue;
                }

                int runStart = i;
                while (i < 60 && emptyColumns[i])
                {
                    i++;
                }

                int runEnd = i - 1;
                // The gutter is the midpoint of the run; for example, minX 50, stepX 8 and run
                // 29..31 give 50 + 8 * 60 / 2 = 290.
                double gutterX = minX + stepX * (runStart + runEnd) / 2.0;
                // A gap within 12% of either edge is treated as a margin, not a column break.
                if (gutterX <= minX + spanX * 0.12 || gutterX >= maxX - spanX * 0.12)
                {
                    continue;
                }

                // Words that straddle the gutter belong to neither side.
                List<Word> leftWords = words.Where((Word w) => w.BoundingBox.Right <= gutterX).ToList();
                List<Word> rightWords = words.Where((Word w) => w.BoundingBox.Left >= gutterX).ToList();
                // Each side must hold more than 12% of all words.
                if (leftWords.Count <= words.Count * 0.12 || rightWords.Count <= words.Count * 0.12)
                {
                    continue;
                }

                double leftHeight = leftWords.Max((Word w) => w.BoundingBox.Top) - leftWords.Min((Word w) => w.BoundingBox.Bottom);
                double rightHeight = rightWords.Max((Word w) => w.BoundingBox.Top) - rightWords.Min((Word w) => w.BoundingBox.Bottom);
                // Both sides must span more than half the text's full height, so a short
                // side-by-side fragment is not reported as a page column.
                if (leftHeight > spanY * 0.5 && rightHeight > spanY * 0.5)
                {
                    gutters.Add(gutterX);
                }
            }

            // Gutters are found in increasing x, so this keeps the three leftmost.
            return gutters.Take(3).ToList();
        }

        /// <summary>
        /// Expects words in reading order, because a new line starts whenever a word's bottom lies
        /// beyond the tolerance from the line's first word. Null or empty input yields an empty
        /// list.
        /// </summary>
        private static IEnumerable<PdfStructuredElement> BuildParagraphsFromWords(List<Word> words)
        {
            List<PdfStructuredElement> paragraphs = new List<PdfStructuredElement>();
            if (words == null || words.Count == 0)
            {
                return paragraphs;
            }

            // The median positive point size over every letter sets the scale for the line and gap
            // thresholds below; 10 is used when no letter has a size.
            List<double> letterSizes = (from s in (from l in words.SelectMany((Word w) => w.Letters)
                                                   select l.PointSize).Where((double s) => s > 0.0)
                                        orderby s
                                        select s).ToList();
            double typicalLetterSize = ((letterSizes.Count > 0) ? letterSizes[letterSizes.Count / 2] : 10.0);
            // The line tolerance is 40% of the typical letter size, but at least 2; a 12pt median
            // gives 4.8, and a 4pt median gives 2.
            double resolvedLineTolerance = Math.Max(2.0, typicalLetterSize * 0.4);
            List<List<Word>> lineGroups = new List<List<Word>>();
            List<Word> currentLine = new List<Word>();
            double currentBaseline = 0.0;
            foreach (Word word in words)
            {
                // The comparison is against the first word's bottom, because currentBaseline is
                // not updated when a word joins, so small drift along a line does not build up.
                double baseline = word.BoundingBox.Bottom;
                if (currentLine.Count == 0)
                {
                    currentLine.Add(word);
                    currentBaseline = baseline;
                }
                else if (Math.Abs(baseline - currentBaseline) > resolvedLineTolerance)
                {
                    lineGroups.Add(currentLine);
                    currentLine = new List<Word> { word };
                    currentBaseline = baseline;
                }
                else
                {
                    currentLine.Add(word);
                }
            }

            // Flushes the last line, which the loop never closes itself.
            if (currentLine.Count > 0)
            {
                lineGroups.Add(currentLine);
            }

            // Lines whose joined text is blank are dropped before gaps are measured, so they
            // cannot distort the median.
            List<PdfLineInfo> lines = (from li in lineGroups.Select(BuildLineInfo)
                                       where !string.IsNullOrWhiteSpace(li.Text)
                                       select li).ToList();
            if (lines.Count == 0)
            {
                return paragraphs;
            }

            List<double> lineGaps = new List<double>();
            for (int i = 1; i < lines.Count; i++)
            {
                // The gap is positive when the next line sits lower, with y growing upward. Zero
                // or negative gaps, such as a jump back up to a new column, are left out of the
                // median.
                double gap = lines[i - 1].Baseline - lines[i].Baseline;
                if (gap > 0.0)
                {
                    lineGaps.Add(gap);
                }
            }

            // The median of the positive gaps; 0 when there are none, which switches off the
            // relative-gap test below.
            double typicalGap = ((lineGaps.Count > 0) ? lineGaps.OrderBy((double g) => g).ElementAt(lineGaps.Count / 2) : 0.0);
            List<PdfLineInfo> pending = new List<PdfLineInfo>();
            foreach (PdfLineInfo line in lines)
            {
                bool isListLine = StartsWithListMarker(line.Text);
                // Both comparisons use the last pending line. With nothing pending, the NaN
                // baseline gives a gap of 0, and largeGap is false anyway.
                double previousFontSize = ((pending.Count > 0) ? pending[pending.Count - 1].FontSize : 0.0);
                double previousBaseline = ((pending.Count > 0) ? pending[pending.Count - 1].Baseline : double.NaN);
                // A relative size change above 20% breaks the paragraph: going from 10 to 12.5
                // (25%) breaks, while 10 to 11.5 (15%) does not.
                bool fontChanged = previousFontSize > 0.0 && line.FontSize > 0.0 && Math.Abs(line.FontSize - previousFontSize) / previousFontSize > 0.2;
                double gapToPrevious = (double.IsNaN(previousBaseline) ? 0.0 : (previousBaseline - line.Baseline));
                // Breaks on moving up by more than 1 unit, on a gap above 1.6 times the median
                // gap, or on a gap above 2.5 letter sizes; with a median gap of 14, a gap of 23
                // exceeds 22.4 and breaks.
                bool largeGap = pending.Count > 0 && (gapToPrevious < -1.0 || (typicalGap > 0.0 && gapToPrevious > typicalGap * 1.6) || (typicalLetterSize > 0.0 && gapToPrevious > typicalLetterSize * 2.5));
                // Pending lines are emitted as an ordinary paragraph before a list line or a
                // break, so a list item never joins the text above it.
                if (pending.Count > 0 && (isListLine || fontChanged || largeGap))
                {
                    paragraphs.Add(BuildParagraphFromLines(pending, isListItem: false));
                    pending = new List<PdfLineInfo>();
                }

                pending.Add(line);
                // A list line becomes a list item on its own, so any wrapped continuation lines
                // after it start a new non-list paragraph.
                if (isListLine)
                {
                    paragraphs.Add(BuildParagraphFromLines(pending, isListItem: true));
                    pending = new List<PdfLineInfo>();
                }
            }

            if (pending.Count > 0)
            {
                paragraphs.Add(BuildParagraphFromLines(pending, isListItem: false));
            }

            return paragraphs;
        }

        /// <summary>
        /// Sorts the words left to right and joins them with single spaces. Baseline is the
        /// leftmost word's bottom and Top is the highest word top. Font size is the median positive
        /// letter size, or 0 when no letter has a size, and bold and italic each need a strict
        /// majority of letters.
        /// </summary>
        private static PdfLineInfo BuildLineInfo(List<Word> lineWords)
        {
            List<Word> orderedWords = lineWords.OrderBy((Word w) => w.BoundingBox.Left).ToList();
            string text = string.Join(" ", orderedWords.Select((Word w) => w.Text)).Trim();
            List<Letter> letters = orderedWords.SelectMany((Word w) => w.Letters).ToList();
            double pointSize = 0.0;
            bool isBold = false;
            bool isItalic = false;
            if (letters.Count > 0)
            {
                List<double> sizes = (from s in letters.Select((Letter l) => l.PointSize)
                                      where s > 0.0
                                      orderby s
                                      select s).ToList();
                if (sizes.Count > 0)
                {
                    pointSize = sizes[sizes.Count / 2];
                }

                // A strict majority is needed: 5 bold letters out of 10 is not bold, but 6 out of
                // 10 is.
                isBold = letters.Count((Letter l) => IsBoldFontName(l.FontName)) > letters.Count / 2;
                isItalic = letters.Count((Letter l) => IsItalicFontName(l.FontName)) > letters.Count / 2;
            }

            return new PdfLineInfo
            {
                Words = orderedWords,
                Text = text,
                Baseline = ((orderedWords.Count > 0) ? orderedWords[0].BoundingBox.Bottom : 0.0),
                Top = ((orderedWords.Count > 0) ? orderedWords.Max((Word w) => w.BoundingBox.Top) : 0.0),
                FontSize = pointSize,
                Bold = isBold,
                Italic = isItalic
            };
        }

        /// <summary>
        /// Joins the trimmed, non-empty line texts with spaces, takes the median positive line font
        /// size (0 if none), and sets bold and italic by a strict majority of lines. Runs group
        /// consecutive words that share the same word-level bold and italic flags.
        /// </summary>
        private static PdfStructuredElement BuildParagraphFromLines(List<PdfLineInfo> lines, bool isListItem)
        {
            string text = string.Join(" ", lines.Select((PdfLineInfo l) => l.Text.Trim()).Where((string s) => s.Length > 0)).Trim();
            List<double> sizes = (from s in lines.Select((PdfLineInfo l) => l.FontSize).Where((double s) => s > 0.0)
                                  orderby s
                                  select s).ToList();
            double fontSize = ((sizes.Count > 0) ? sizes[sizes.Count / 2] : 0.0);
            // For example, 3 lines with 2 bold gives 2 > 1, so the paragraph is bold, even if the
            // words in the third line are not.
            bool isBold = lines.Count((PdfLineInfo l) => l.Bold) > lines.Count / 2;
            bool isItalic = lines.Count((PdfLineInfo l) => l.Italic) > lines.Count / 2;
            List<PdfTextRun> runs = new List<PdfTextRun>();
            foreach (Word item in lines.Where((PdfLineInfo l) => l.Words != null).SelectMany((PdfLineInfo l) => l.Words))
            {
                if (string.IsNullOrEmpty(item.Text))
                {
                    continue;
                }

                bool wordBold = WordIsBold(item);
                bool wordItalic = WordIsItalic(item);
                // Every word after the first emitted one gets a leading space, so joining the run
                // texts spaces the words singly, even across line ends; empty words are skipped
                // and add no space.
                string runText = (runs.Count == 0 ? string.Empty : " ") + item.Text;
                // A word merges into the previous run only when both flags match, so alternating
                // styles produce one run per change.
                if (runs.Count > 0 && runs[runs.Count - 1].Bold == wordBold && runs[runs.Count - 1].Italic == wordItalic)
                {
                    runs[runs.Count - 1].Text += runText;
                }
                else
                {
                    runs.Add(new PdfTextRun
                    {
                        Text = runText,
                        Bold = wordBold,
                        Italic = wordItalic
                    });
                }
            }

            // Max throws on an empty list; every call in this file passes a non-empty list of
            // lines.
            return new PdfStructuredElement
            {
                Text = text,
                Runs = runs,
                FontSize = fontSize,
                IsBold = isBold,
                IsItalic = isItalic,
                IsListItem = isListItem,
                Top = lines.Max((PdfLineInfo l) => l.Top)
            };
        }

        /// <summary>
        /// Uses the same strict-majority letter rule as the line flags, but for a single word; a
        /// word with no letters is not bold.
        /// </summary>
        private static bool WordIsBold(Word word)
        {
            IReadOnlyList<Letter> letters = word.Letters;
            if (letters == null || letters.Count == 0)
            {
                return false;
            }

            return letters.Count((Letter l) => IsBoldFontName(l.FontName)) > letters.Count / 2;
        }

        /// <summary>
        /// Mirrors WordIsBold using the italic font-name test.
        /// </summary>
        private static bool WordIsItalic(Word word)
        {
            IReadOnlyList<Letter> letters = word.Letters;
            if (letters == null || letters.Count == 0)
            {
                return false;
            }

            return letters.Count((Letter l) => IsItalicFontName(l.FontName)) > letters.Count / 2;
        }

        /// <summary>
        /// Returns true for a leading bullet symbol, for a hyphen or en dash followed by a space,
        /// or for a short numeric, letter or Roman-style label followed by '.' or ')' and
        /// whitespace. Leading whitespace is ignored.
        /// </summary>
        private static bool StartsWithListMarker(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.TrimStart();
            if (trimmed.Length == 0)
            {
                return false;
            }

            char c = trimmed[0];
            // These symbols count on their own, with no following space required.
            if (c != '•' && c != '◦' && c != '▪' && c != '‣' && c != '·' && c != '*')
            {
                if (c == '-' || c == '–')
                {
                    if (trimmed.Length > 1 && trimmed[1] == ' ')
                    {
                        return true;
                    }
                }

                // For example, "12. Item", "b) item" and "iv. item" match, while "1234. x" and
                // "1.5 m" do not, because the label is capped at three digits and the punctuation
                // must be followed by whitespace.
                return Regex.IsMatch(trimmed, "^(\\d{1,3}|[A-Za-z]|[ivxIVX]{1,4})[\\.\\)]\\s");
            }

            return true;
        }

        /// <summary>
        /// A case-insensitive substring match on the font name; any name containing bold, black or
        /// heavy counts.
        /// </summary>
        private static bool IsBoldFontName(string fontName)
        {
            if (string.IsNullOrEmpty(fontName))
            {
                return false;
            }

            if (fontName.IndexOf("bold", StringComparison.OrdinalIgnoreCase) < 0 && fontName.IndexOf("black", StringComparison.OrdinalIgnoreCase) < 0 && fontName.IndexOf("heavy", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return fontName.IndexOf("semibold", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            return true;
        }

        /// <summary>
        /// A case-insensitive match on italic or oblique anywhere in the font name.
        /// </summary>
        private static bool IsItalicFontName(string fontName)
        {
            if (string.IsNullOrEmpty(fontName))
            {
                return false;
            }

            if (fontName.IndexOf("italic", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return fontName.IndexOf("oblique", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            return true;
        }

        /// <summary>
        /// Compares the leading bytes against one signature for each returned format, and answers
        /// "png" for null, short or unrecognised input.
        /// </summary>
        private static string DetectImageFormat(byte[] imageBytes)
        {
            if (imageBytes == null || imageBytes.Length < 4)
            {
                return "png";
            }

            if (imageBytes[0] == 137 && imageBytes[1] == 80 && imageBytes[2] == 78 && imageBytes[3] == 71)
            {
                return "png";
            }

            if (imageBytes[0] == 255 && imageBytes[1] == 216 && imageBytes[2] == 255)
            {
                return "jpeg";
            }

            if (imageBytes[0] == 71 && imageBytes[1] == 73 && imageBytes[2] == 70)
            {
                return "gif";
            }

            if (imageBytes[0] == 66 && imageBytes[1] == 77)
            {
                return "bmp";
            }

            // Either of two leading byte pairs maps to tiff.
            if ((imageBytes[0] == 73 && imageBytes[1] == 73) || (imageBytes[0] == 77 && imageBytes[1] == 77))
            {
                return "tiff";
            }

            return "png";
        }

        /// <summary>
        /// Tries three sources in order: PdfPig's PNG conversion, then raw bytes with a recognised
        /// signature, then an ImageSharp decode re-encoded as PNG. The outputs start as null and
        /// "png", and every exception ends in false.
        /// </summary>
        private static bool TryGetEmbeddablePdfImageBytes(IPdfImage image, out byte[] bytes, out string format)
        {
            bytes = null;
            format = "png";
            try
            {
                if (image.TryGetPng(out var png) && png != null && png.Length != 0)
                {
                    bytes = png;
                    format = "png";
                    return true;
                }

                byte[] rawBytes = null;
                try
                {
                    // A failure reading the raw data becomes null, which the next check reports as
                    // false.
                    rawBytes = image.RawBytes.ToArray();
                }
                catch
                {
                    rawBytes = null;
                }

                if (rawBytes == null || rawBytes.Length == 0)
                {
                    return false;
                }

                // Raw bytes in a recognised container are passed through unchanged, with the
                // detected format.
                string knownFormat = DetectKnownImageFormat(rawBytes);
                if (knownFormat != null)
                {
                    bytes = rawBytes;
                    format = knownFormat;
                    return true;
                }

                // Unrecognised raw data is decoded by ImageSharp and re-encoded as PNG. The using
                // declarations dispose the image and the stream when this block exits.
                try
                {
                    using SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> decoded = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(rawBytes);
                    using MemoryStream memoryStream = new MemoryStream();
                    SixLabors.ImageSharp.ImageExtensions.SaveAsPng(decoded, memoryStream);
                    bytes = memoryStream.ToArray();
                    format = "png";
                    // An empty encode is reported as false even though bytes has already been set.
                    return bytes.Length != 0;
                }
                catch
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string DetectKnownImageFormat(byte[] imageBytes)
        {
            if (imageBytes == null || imageBytes.Length < 4)
            {
                return null;
            }

            if (imageBytes[0] == 137 && imageBytes[1] == 80 && imageBytes[2] == 78 && imageBytes[3] == 71)
            {
                return "png";
            }

            if (imageBytes[0] == 255 && imageBytes[1] == 216 && imageBytes[2] == 255)
            {
                return "jpeg";
            }

            if (imageBytes[0] == 71 && imageBytes[1] == 73 && imageBytes[2] == 70)
            {
                return "gif";
            }

            if (imageBytes[0] == 66 && imageBytes[1] == 77)
            {
                return "bmp";
            }

            if ((imageBytes[0] == 73 && imageBytes[1] == 73) || (imageBytes[0] == 77 && imageBytes[1] == 77))
            {
                return "tiff";
            }

            return null;
        }

        /// <summary>
        /// Deletes each image's temp file if it exists. Errors are swallowed per file, so one
        /// locked file does not stop the rest from being removed.
        /// </summary>
        private static void CleanupTempImages(List<PdfExtractedImage> images)
        {
            foreach (PdfExtractedImage image in images)
            {
                try
                {
                    if (!string.IsNullOrEmpty(image.TempFilePath) && File.Exists(image.TempFilePath))
                    {
                        File.Delete(image.TempFilePath);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Applies the image cleanup to every page's Images list in turn.
        /// </summary>
        private static void CleanupTempImages(List<PdfPageContent> pages)
        {
            foreach (PdfPageContent page in pages)
            {
                CleanupTempImages(page.Images);
            }
        }

        /// <summary>
        /// Uses the input PDF directly, or stages other inputs as a PDF via ConvertDocumentAsync,
        /// extracts page structure, renders the pages at a quality-based DPI, and writes one image
        /// per rendered page. Success needs at least one page written and a non-empty file at
        /// outputPath.
        /// </summary>
        private static bool HandleDocumentToImageOutput(string inputPath, string inputExt, string outputPath, string outputExt, string tempFolder, string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages, ConversionOptions conversionOptions)
        {
            string workFolder = null;
            string stagedPdf = null;
            try
            {
                string path = (string.IsNullOrWhiteSpace(tempFolder) ? Path.GetTempPath() : tempFolder);
                // A fresh GUID-named folder per call keeps concurrent runs from sharing staged or
                // rendered files.
                workFolder = Path.Combine(path, "SelmeliaPageRender_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(workFolder);
                string pdfPath = inputPath;
                if (!string.Equals(inputExt, ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    stagedPdf = Path.Combine(workFolder, "staged.pdf");
                    // Blocks on the async conversion, and requires the staged PDF to exist and be
                    // non-empty.
                    if (!ConvertDocumentAsync(inputPath, stagedPdf, conversionOptions).GetAwaiter().GetResult().Item1 || !File.Exists(stagedPdf) || new FileInfo(stagedPdf).Length == 0L)
                    {
                        return false;
                    }
                    pdfPath = stagedPdf;
                }

                List<PdfPageContent> pages = ExtractPdfPagesWithImages(pdfPath, workFolder, null);
                if (pages == null || pages.Count == 0)
                {
                    return false;
                }

                foreach (PdfPageContent item in pages)
                {
                    // Extracted images are dropped here, so the first entry read from each page's
                    // Images below cannot be one of them.
                    item.Images?.Clear();
                }

                // A count of zero rendered pages is treated as failure.
                if (TryRenderPdfPagesAsImages(pdfPath, workFolder, pages, GetPageRenderDpi(quality)) == 0)
                {
                    return false;
                }

                // Pages without an existing rendered file are skipped, so output numbering follows
                // this filtered list; if page 2 has no file, page 3's image is named _page2.
                List<string> renderedFiles = (from p in pages.Select(delegate (PdfPageContent p)
                    {
                        List<PdfExtractedImage> images = p.Images;
                        return (images != null) ? images.FirstOrDefault()?.TempFilePath : null;
                    })
                                              where !string.IsNullOrEmpty(p) && File.Exists(p)
                                              select p).ToList();
                if (renderedFiles.Count == 0)
                {
                    return false;
                }

                string directoryName = Path.GetDirectoryName(outputPath);
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(outputPath);
                if (!string.IsNullOrEmpty(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                int written = 0;
                for (int i = 0; i < renderedFiles.Count; i++)
                {
                    // The first file goes to outputPath itself and the rest are numbered from 2;
                    // "out/report.jpg" gives "out/report_page2.jpg" for the second file.
                    string destination = ((i == 0) ? outputPath : Path.Combine(directoryName ?? string.Empty, $"{fileNameWithoutExtension}_page{i + 1}{outputExt}"));
                    if (WriteRenderedPage(renderedFiles[i], destination, outputExt))
                    {
                        written++;
                    }
                }

                // Success is judged by outputPath alone; later pages failing to write does not
                // change the result.
                return written > 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on every path, removing the staged PDF and the page renders along with the
                // folder.
                TryDeleteDirectory(workFolder);
            }
        }

        /// <summary>
        /// PNG targets are copied with overwrite, and other formats go through ImageProcessor with
        /// default options. Either way, the result counts only if the destination exists and is
        /// non-empty.
        /// </summary>
        private static bool WriteRenderedPage(string renderedPng, string destination, string outputExt)
        {
            try
            {
                if (outputExt.Equals(".png", StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(renderedPng, destination, overwrite: true);
                }
                else
                {
                    Selmelia.Views.ImageConversionOptions imageConversionOptions = new Selmelia.Views.ImageConversionOptions();
                    if (!ImageProcessor.ConvertImageAsync(renderedPng, destination, imageConversionOptions).GetAwaiter().GetResult().Item1)
                    {
                        return false;
                    }
                }

                return File.Exists(destination) && new FileInfo(destination).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The quality name is trimmed and compared case-insensitively; " High " gives 200, and
        /// null or unknown names give 150.
        /// </summary>
        private static int GetPageRenderDpi(string quality)
        {
            return (quality ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "low" => 96,
                "medium" => 150,
                "high" => 200,
                "maximum" => 300,
                "lossless" => 300,
                "max" => 300,
                _ => 150,
            };
        }
    }
}
