/*
 * Maps each ModuleManager.ModuleType to a primary download address, an optional backup address and
 * a user-facing description, using switch expressions over the constants below. RemoveBackground
 * and OCR use a separate downloader: RequiresSpecialDownload flags them, and GetDownloadUrl
 * returns the marker string "special" for them instead of an address, so the flag should be
 * checked before the result is treated as a URL. Unlisted types get null from both URL lookups and
 * an empty description.
 */
namespace Selmelia.Utilities;

/// <summary>
/// Download URLs for modules (primary host, with backup sources for some modules).
/// </summary>
public static class ModuleDownloadUrls
{
    // Primary URLs
    public const string LibreOffice = "https://downloads.modulehost.example/libreoffice.7z";
    public const string Upscaler = "https://downloads.modulehost.example/upscale.7z";
    public const string UpscalerBackup = "https://modulehost.example/downloads/upscale.7z";
    public const string EbookConverter = "https://downloads.modulehost.example/ebook-convert.7z";
    public const string EbookConverterBackup = "https://modulehost.example/downloads/ebook-convert.7z";
    /// <summary>
    /// Marked obsolete, so any reference produces a compiler warning; GetDownloadUrl maps OCR to
    /// "special" and no longer uses this constant.
    /// </summary>
    [System.Obsolete("OCR now uses special download via OcrModelManager")]
    public const string PaddleOCR = "https://downloads.modulehost.example/PaddleOCR.zip";
    public const string Inkscape = "https://downloads.modulehost.example/inkscape.7z";
    public const string InkscapeBackup = "https://inkscape.org/gallery/item/53695/inkscape-1.4_2024-10-11_86a8ad7-x64.7z";
    public const string Whisper = "https://downloads.modulehost.example/whisper.7z";
    public const string Demucs = "https://downloads.modulehost.example/stems.7z";

    // RemoveBackground and OCR use special downloaders

    /// <summary>
    /// Whether a module needs a special downloader instead of a single URL.
    /// </summary>
    public static bool RequiresSpecialDownload(ModuleManager.ModuleType module)
    {
        // Exactly the two types that GetDownloadUrl maps to "special".
        return module == ModuleManager.ModuleType.RemoveBackground || module == ModuleManager.ModuleType.OCR;
    }

    /// <summary>
    /// Types with no entry fall to the discard arm and return null.
    /// </summary>
    public static string GetDownloadUrl(ModuleManager.ModuleType module)
    {
        return module switch
        {
            ModuleManager.ModuleType.LibreOffice => LibreOffice,
            ModuleManager.ModuleType.Upscaler => Upscaler,
            ModuleManager.ModuleType.EbookConverter => EbookConverter,
            ModuleManager.ModuleType.OCR => "special", // Uses special downloader
            ModuleManager.ModuleType.Inkscape => Inkscape,
            ModuleManager.ModuleType.Whisper => Whisper,
            ModuleManager.ModuleType.Demucs => Demucs,
            ModuleManager.ModuleType.RemoveBackground => "special", // Uses special downloader
            _ => null
        };
    }

    /// <summary>
    /// Gets backup URL for a module.
    /// </summary>
    public static string GetBackupUrl(ModuleManager.ModuleType module)
    {
        // Only Upscaler, EbookConverter and Inkscape have a backup; every other type, Whisper
        // included, returns null, meaning no fallback source exists.
        return module switch
        {
            ModuleManager.ModuleType.Upscaler => UpscalerBackup,
            ModuleManager.ModuleType.EbookConverter => EbookConverterBackup,
            ModuleManager.ModuleType.Inkscape => InkscapeBackup,
            ModuleManager.ModuleType.Whisper => null, // No backup source
            _ => null
        };
    }

    /// <summary>
    /// Gets description for a module.
    /// </summary>
    public static string GetModuleDescription(ModuleManager.ModuleType module)
    {
        // Returns an empty string rather than null for unlisted types, so the result can be shown
        // as-is.
        return module switch
        {
            ModuleManager.ModuleType.LibreOffice =>
                "Enables conversion of Office documents (DOC, DOCX, XLS, XLSX, PPT, PPTX, etc.)",
            ModuleManager.ModuleType.Upscaler =>
                "Higher quality AI upscaling model (a Fast model is included for free)",
            ModuleManager.ModuleType.EbookConverter =>
                "Converts between eBook formats (EPUB, MOBI, AZW, PDF, etc.)",
            ModuleManager.ModuleType.OCR =>
                "Optical Character Recognition for extracting text from images",
            ModuleManager.ModuleType.Inkscape =>
                "Converts vector graphics between SVG, PDF, EPS, EMF, WMF, AI, and DXF formats",
            ModuleManager.ModuleType.Whisper =>
                "AI-powered speech-to-text for creating subtitles from audio/video files",
            ModuleManager.ModuleType.RemoveBackground =>
                "AI background removal for images",
            ModuleManager.ModuleType.Demucs =>
                "AI-powered audio stem separation",
            _ => ""
        };
    }
}
