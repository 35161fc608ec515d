/*
 * Holds one image conversion's settings as mutable properties with defaults. They are grouped by
 * concern: quality and resizing, advanced filters with GIF and APNG parameters, target-size
 * compression, output location, OCR, HDR tone mapping, DDS, vector rasterizing and ICO sizes. The
 * only behavior is GetSelectedIcoSizes, which turns the nine IcoSize flags into the list of pixel
 * sizes to use. Ranges given in the trailing notes are not enforced by the setters.
 */
using System;
using System.Collections.Generic;

namespace Selmelia.Views;

public class ImageConversionOptions
{
    public enum QualityLevel { Low, Medium, High, Lossless }
    public enum ResizeMode { Original, CustomDimensions, FitToMax, ByPercentage }
    public enum ColorHandling { KeepOriginal, Grayscale, Sepia, AutoEnhance }
    public enum CompressionOptimization { Balanced, ForWeb, ForPrint, ForStorage }
    public enum GifDither { None, Bayer, Sierra2_4a, FloydSteinberg }
    public enum ResizeFilter { Auto, Bilinear, Bicubic, Lanczos, Spline36, Nearest }
    public enum DdsCompressionFormatOption { Auto, Dxt1, Dxt5, Bc7, Uncompressed }
    public enum HdrToneMappingMode { Reinhard, Filmic, Aces }
    public enum HdrOutputIntent { Auto, PreserveHdr, ForceTonemap }
    // ── Basic options ──────────────────────────────────────────
    public QualityLevel Quality { get; set; } = QualityLevel.Medium;
    public ResizeMode Resize { get; set; } = ResizeMode.Original;
    /// <summary>
    /// Both custom dimensions default to 0, and nothing here rejects zero or negative values.
    /// </summary>
    public int CustomWidth { get; set; } = 0;
    public int CustomHeight { get; set; } = 0;
    public int CompressionLevel { get; set; } = 75;

    // ── Advanced options ───────────────────────────────────────
    public ColorHandling ColorMode { get; set; } = ColorHandling.KeepOriginal;
    public CompressionOptimization Optimization { get; set; } = CompressionOptimization.Balanced;
    public int MaxDimension { get; set; } = 1024;
    public bool PreserveMetadata { get; set; } = true;
    public bool ApplySharpen { get; set; } = false;
    public bool EnableTransparency { get; set; } = true;
    public bool UseHardwareAcceleration { get; set; } = true;
    public GifDither GifDithering { get; set; } = GifDither.Bayer;
    public ResizeFilter ScaleFilter { get; set; } = ResizeFilter.Auto;
    /// <summary>
    /// The loop and play counts default to 0 and the palette size to 256. Every setter accepts any
    /// int.
    /// </summary>
    public int GifLoopCount { get; set; } = 0;
    public int GifMaxColors { get; set; } = 256;
    public int ApngPlays { get; set; } = 0;
    public bool HighColorFidelity { get; set; } = false;
    public int ResizePercentage { get; set; } = 100;

    // ── Compression & Target Size ────────────────────────────────
    public bool UseCustomCompression { get; set; } = false;
    public bool OptimizeToTargetSize { get; set; } = false;
    public int TargetSizeKB { get; set; } = 0;
    public bool AllowResizeDuringTargetSize { get; set; } = false;
    /// <summary>
    /// The unit string sits beside TargetSizeKB, whose name says kilobytes. This class does no
    /// conversion between them.
    /// </summary>
    public string TargetSizeUnit { get; set; } = "MB"; // "MB" or "KB"

    // ── File management ──────────────────────────────────────────
    public bool ReplaceOriginal { get; set; } = false;
    public bool UseCustomSaveDirectory { get; set; } = false;
    public string CustomSaveDirectory { get; set; } = "";

    // ── OCR Options ─────────────────────────────────────────────
    public string OcrLanguageGroupName { get; set; } = "English"; // full language name or preset key
    public bool OcrOrientationCorrection { get; set; } = true;
    public bool OcrDocumentUnwarping { get; set; } = true;

    // ── HDR options ─────────────────────────────────────────────
    public bool EnableHdrProcessing { get; set; } = true;
    public HdrToneMappingMode HdrToneMapping { get; set; } = HdrToneMappingMode.Reinhard;
    public double HdrHighlightCompression { get; set; } = 1.2;
    public double HdrGamma { get; set; } = 2.2;
    public HdrOutputIntent HdrOutput { get; set; } = HdrOutputIntent.Auto;
    public bool HdrPrefer16Bit { get; set; } = true;
    /// <summary>
    /// Exposure is a plain double, so values outside the noted -2.0 to 2.0 range pass through
    /// unchanged.
    /// </summary>
    public double HdrExposure { get; set; } = 0.0; // -2.0 to 2.0 EV offset

    // ── DDS options ────────────────────────────────────────────
    public DdsCompressionFormatOption DdsCompressionFormat { get; set; } = DdsCompressionFormatOption.Auto;
    public bool DdsGenerateMipmaps { get; set; } = true;
    public bool DdsResizeToPowerOfTwo { get; set; } = true;
    public bool DdsGameReadyPreset { get; set; } = false;

    // ── Vector (SVG/EPS) options ────────────────────────────────
    public int VectorDpi { get; set; } = 300;
    public bool VectorExportAreaDrawing { get; set; } = false;
    public bool VectorPlainSvg { get; set; } = false;

    // ── ICO options ────────────────────────────────────────────
    public bool IcoSize16 { get; set; } = true;
    public bool IcoSize20 { get; set; } = false;
    public bool IcoSize24 { get; set; } = false;
    public bool IcoSize32 { get; set; } = true;
    public bool IcoSize40 { get; set; } = false;
    public bool IcoSize48 { get; set; } = true;
    public bool IcoSize64 { get; set; } = true;
    public bool IcoSize128 { get; set; } = false;
    public bool IcoSize256 { get; set; } = true;
    public bool IcoUseBmpForSmallSizes { get; set; } = true;

    /// <summary>
    /// Each enabled flag adds its size once, in ascending order, and the list is then sorted. With
    /// the defaults it returns 16, 32, 48, 64 and 256. With every flag cleared it returns an empty
    /// list, not null.
    /// </summary>
    public List<int> GetSelectedIcoSizes()
    {
        var sizes = new List<int>();
        if (IcoSize16) sizes.Add(16);
        if (IcoSize20) sizes.Add(20);
        if (IcoSize24) sizes.Add(24);
        if (IcoSize32) sizes.Add(32);
        if (IcoSize40) sizes.Add(40);
        if (IcoSize48) sizes.Add(48);
        if (IcoSize64) sizes.Add(64);
        if (IcoSize128) sizes.Add(128);
        if (IcoSize256) sizes.Add(256);
        sizes.Sort();
        return sizes;
    }
}
