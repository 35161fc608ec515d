/*
 * Converts content pulled from a PDF into WordprocessingML and appends it to the end of a document
 * body, so the output follows call order. Images are copied into a new image part of the main
 * part, scaled to fit the page and placed as an inline drawing in a paragraph of their own. Text
 * elements become either heading paragraphs, chosen by comparing their font size with the body
 * size and a list of heading tiers, or plain paragraphs built from their formatted runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DW =  DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC =  DocumentFormat.OpenXml.Drawing.Pictures;
using A = DocumentFormat.OpenXml.Drawing;

namespace Selmelia.Modules
{
 public static partial class DocumentProcessor
 {
  private static void AppendImageToDocx(MainDocumentPart mainPart, Body body, PdfExtractedImage image)
  {
   try
   {
    // A missing or zero-length file returns before any image part is created, so no empty part is
    // left in the package.
    if (image == null || !File.Exists(image.TempFilePath))
     return;
    FileInfo fi = new FileInfo(image.TempFilePath);
    if (fi.Length == 0)
     return;

    // Add image part based on format
    var imagePart = AddImagePartByFormat(mainPart, image.Format);
    // The stream is only read here; FeedData copies its bytes into the part and the using block
    // closes the file afterwards.
    using (FileStream stream = new FileStream(image.TempFilePath, FileMode.Open, FileAccess.Read))
    {
     imagePart.FeedData(stream);
    }

    // Calculate scaling to fit page
    // Max width 6.4M EMU, max height 9.144M EMU
    // Image size is converted at 9525 EMU per pixel
    long maxWidth = 6400000L;
    long maxHeight = 9144000L;
    // Each unit of width or height becomes 9525 EMU, and a size of zero or less falls back to 200.
    // One scale factor keeps the aspect ratio: a 1000 by 500 image gives 9,525,000 by 4,762,500
    // EMU, scaleW is about 0.672 and scaleH is 1, so the result is about 6,400,000 by 3,200,000.
    double widthPts = (image.Width > 0) ? image.Width : 200.0;
    double heightPts = (image.Height > 0) ? image.Height : 200.0;
    long imageCx = (long)(widthPts * 9525); // EMU
    long imageCy = (long)(heightPts * 9525);

    double scaleW = imageCx <= maxWidth ? 1.0 : (double)maxWidth / imageCx;
    double scaleH = imageCy <= maxHeight ? 1.0 : (double)maxHeight / imageCy;
    double scale = Math.Min(scaleW, scaleH);
    if (scale < 1.0)
    {
     imageCx = (long)(imageCx * scale);
     imageCy = (long)(imageCy * scale);
    }

    // Build inline drawing
    uint docPrId = 1U;
    // The drawing id is one above the highest id already in the body, so ids 1 and 3 give 4 and an
    // empty body gives 1.
    foreach (var dp in body.Descendants<DW.DocProperties>())
     if (dp.Id != null && dp.Id.Value >= docPrId) docPrId = dp.Id.Value + 1U;
    var element =
     new DW.Inline(
      new DW.Extent() { Cx = imageCx, Cy = imageCy },
      new DW.EffectExtent() { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
      new DW.DocProperties() { Id = (UInt32Value)docPrId, Name = $"Picture {image.PageNumber}" },
      new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks() { NoChangeAspect = true }),
      new A.Graphic(
       new A.GraphicData(
        new PIC.Picture(
         new PIC.NonVisualPictureProperties(
          new PIC.NonVisualDrawingProperties() { Id = (UInt32Value)0U, Name = $"Image{image.PageNumber}.{image.Format}" },
          new PIC.NonVisualPictureDrawingProperties()),
         new PIC.BlipFill(
          new A.Blip(
           new A.BlipExtensionList(
            new A.BlipExtension() { Uri = "{28A0092B-C50C-407E-A947-70E740481C1C}" })
          ) { Embed = mainPart.GetIdOfPart(imagePart), CompressionState = A.BlipCompressionValues.Print },
          new A.Stretch(new A.FillRectangle())),
         new PIC.ShapeProperties(
          new A.Transform2D(
           new A.Offset() { X = 0L, Y = 0L },
           new A.Extents() { Cx = imageCx, Cy = imageCy }),
          new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
       { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
      {
       DistanceFromTop = (UInt32Value)0U,
       DistanceFromBottom = (UInt32Value)0U,
       DistanceFromLeft = (UInt32Value)0U,
       DistanceFromRight = (UInt32Value)0U,
      };

    // Every image gets its own paragraph holding a single run.
    Drawing drawing = new Drawing(element);
    body.Append(new Paragraph(new Run(drawing)));
   }
   catch (Exception)
   {
    // Skip if image fails
   }
  }

  /// <summary>
  /// Returns 0 for body text and otherwise a 1-based tier. With the tiers listed largest first, a
  /// body size of 10 and tiers 24, 18 and 14, size 18 passes the 11.5 cutoff and first meets 17.5,
  /// giving 2. Size 12 matches no tier and gets the last tier, 3.
  /// </summary>
  private static int GetHeadingLevel(double fontSize, double bodyFontSize, List<double> headingTiers)
  {
   if (bodyFontSize <= 0 || fontSize <= 0 || headingTiers == null || headingTiers.Count == 0) return 0;
   // Body-size text is not a heading
   if (fontSize < bodyFontSize * 1.15) return 0;
   for (int i = 0; i < headingTiers.Count; i++)
   {
    if (fontSize >= headingTiers[i] - 0.5) return i + 1;
   }
   return headingTiers.Count; // smaller headings get the lowest tier
  }

  private static void AppendStructuredElementToDocx(Body body, PdfStructuredElement element, double bodyFontSize, List<double> headingTiers)
  {
   // Blank elements add no paragraph at all.
   if (element == null || string.IsNullOrWhiteSpace(element.Text)) return;

   var paragraph = new Paragraph();
   var paraProps = new ParagraphProperties();

   // Determine heading level from font size compared to body text
   int headingLevel = GetHeadingLevel(element.FontSize, bodyFontSize, headingTiers);
   if (headingLevel > 0)
   {
    paraProps.Append(new ParagraphStyleId { Val = $"Heading{headingLevel}" });
    paragraph.Append(paraProps);

    var run = new Run();
    var runProps = new RunProperties();
    runProps.Append(new Bold());
    // Sizes are in half-points, so level 1 gives 52, which is 26 pt.
    int halfPoints = (28 - headingLevel * 2) * 2; // H1=52, H2=48, H3=44...
    runProps.Append(new FontSize { Val = halfPoints.ToString() });
    run.Append(runProps);
    // Preserve keeps leading and trailing spaces that Word would otherwise drop.
    run.Append(new Text(element.Text) { Space = SpaceProcessingModeValues.Preserve });
    paragraph.Append(run);
    body.Append(paragraph);
    return;
   }

   // Handle list items
   if (element.IsListItem)
   {
    // The indent is in twentieths of a point, so 360 is a quarter inch.
    paraProps.Append(new Indentation { Left = "360" });
   }

   // Properties are added only when something was set, and before any run, because they must be
   // the paragraph's first child.
   if (paraProps.HasChildren)
    paragraph.Append(paraProps);

   // Use formatted runs if available
   if (element.Runs != null && element.Runs.Count > 0)
   {
    foreach (var textRun in element.Runs)
    {
     // Empty runs are skipped so that no empty text elements are written.
     if (string.IsNullOrEmpty(textRun.Text)) continue;
     var run = new Run();
     var runProps = new RunProperties();
     if (textRun.Bold) runProps.Append(new Bold());
     if (textRun.Italic) runProps.Append(new Italic());
     if (runProps.HasChildren) run.Append(runProps);
     run.Append(new Text(textRun.Text) { Space = SpaceProcessingModeValues.Preserve });
     paragraph.Append(run);
    }
   }
   else
   {
    // Without per-run formatting, the whole text becomes one run using the element's own bold and
    // italic flags.
    var run = new Run();
    var runProps = new RunProperties();
    if (element.IsBold) runProps.Append(new Bold());
    if (element.IsItalic) runProps.Append(new Italic());
    if (runProps.HasChildren) run.Append(runProps);
    run.Append(new Text(element.Text) { Space = SpaceProcessingModeValues.Preserve });
    paragraph.Append(run);
   }

   body.Append(paragraph);
  }
 }
}
