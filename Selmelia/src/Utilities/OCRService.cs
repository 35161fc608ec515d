/*
 * Plain data holders for an OCR outcome: an overall result with success, error, text and
 * confidence fields, plus a list of per-line entries that each carry their own text, confidence
 * and box points. Callers fill and read the properties; the types have no behaviour of their own.
 */
using PdfiumViewer;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>Result of OCR text extraction.</summary>
    public class OCRResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? Text { get; set; }
        public double Confidence { get; set; }
        public string? Tier { get; set; }
        public string? Language { get; set; }
        public System.Collections.Generic.List<OCRLineResult> Lines { get; set; } = new();
    }

    public class OCRLineResult
    {
        public string? Text { get; set; }
        public double Confidence { get; set; }
        public double[][]? Box { get; set; }
    }
}
