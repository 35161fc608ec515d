using System.Collections.Generic;

namespace Selmelia.Views;

/// <summary>
/// E-book conversion settings, covering layout, fonts, per-format output switches and device
/// profiles.
/// </summary>
public class EBookConversionOptions
{
    public enum QualityLevel { Basic, Standard, High }
    public enum LayoutStyle { Auto, PreserveOriginal, OptimizeReading, OptimizeForKindle, OptimizeForTablet, Magazine, Compact }
    public enum FontHandling { KeepOriginal, UseSystem, OptimizeForScreen }
    public enum EPUBVersion { EPUB2, EPUB3 }
    public enum PDFPageSize { A4, A5, A6, Letter, Legal, Custom }
    
    public enum ChapterMark
    {
        None,
        PageBreak,
        Rule,
        Both
    }

    public enum TOCPlacement
    {
        Start,
        End
    }

    public enum TextJustification
    {
        Original,
        Left,
        Justify
    }

    /// <summary>
    /// InputProfile and OutputProfile hold the same member names in the same order, so devices line
    /// up by name and position.
    /// </summary>
    public enum InputProfile
    {
        Default,    // Input is a normal e-book
        Kindle,     // Amazon Kindle
        KindleDX,   // Amazon Kindle DX
        KindleFire, // Amazon Kindle Fire
        KindlePaperwhite, // Amazon Kindle Paperwhite
        KindleOasis, // Amazon Kindle Oasis
        KindleScribe, // Amazon Kindle Scribe
        Nook,       // Barnes & Noble Nook
        NookColor,  // Barnes & Noble Nook Color
        Kobo,       // Kobo reader
        Sony,       // Sony Reader
        iPad,       // Apple iPad
        Android,    // Generic Android tablet
        Generic     // Generic LRF device
    }

    public enum OutputProfile
    {
        Default,    // Output is a normal e-book
        Kindle,     // Amazon Kindle
        KindleDX,   // Amazon Kindle DX
        KindleFire, // Amazon Kindle Fire
        KindlePaperwhite, // Amazon Kindle Paperwhite
        KindleOasis, // Amazon Kindle Oasis
        KindleScribe, // Amazon Kindle Scribe
        Nook,       // Barnes & Noble Nook
        NookColor,  // Barnes & Noble Nook Color
        Kobo,       // Kobo reader
        Sony,       // Sony Reader
        iPad,       // Apple iPad
        Android,    // Generic Android tablet
        Generic     // Generic LRF device
    }

    // Basic options
    public QualityLevel Quality { get; set; } = QualityLevel.Standard;
    public bool ReplaceOriginal { get; set; } = false;
    public string CustomSaveDirectory { get; set; } = "";
    public bool PreserveHyperlinks { get; set; } = true;
    public bool OptimizeImages { get; set; } = true;
    public bool AddTOC { get; set; } = true;
    public bool IncludeMeta { get; set; } = true;

    // Layout options
    public LayoutStyle Layout { get; set; } = LayoutStyle.Auto;
    /// <summary>
    /// Line height is an integer, defaulting to 120.
    /// </summary>
    public int LineHeight { get; set; } = 120;
    /// <summary>
    /// The four margins default to 5 each.
    /// </summary>
    public int MarginLeft { get; set; } = 5;
    public int MarginRight { get; set; } = 5;
    public int MarginTop { get; set; } = 5;
    public int MarginBottom { get; set; } = 5;
    public bool EPUBPreserveCoverAspectRatio { get; set; } = true;
    public ChapterMark ChapterMarking { get; set; } = ChapterMark.PageBreak;
    /// <summary>
    /// With no initializer, these default to the first member: Start and Original.
    /// </summary>
    public TOCPlacement TocPlacement { get; set; }
    public bool MobiNoInlineTOC { get; set; } = true;
    /// <summary>
    /// Only the three strings listed are expected here.
    /// </summary>
    public string MobiFileType { get; set; } = "both"; // "both", "new", or "old"
    /// <summary>
    /// Expected to matter only alongside PDFPageSize.Custom.
    /// </summary>
    public string PdfCustomSize { get; set; } = "";
    public bool PdfPreserveCoverAspectRatio { get; set; } = true;
    public TextJustification Justification { get; set; }
    /// <summary>
    /// Kept as a lowercase text value rather than an enum.
    /// </summary>
    public string DocxPageSize { get; set; } = "letter";
    
    // Font options
    public FontHandling Fonts { get; set; } = FontHandling.KeepOriginal;
    public bool EmbedFonts { get; set; } = false;
    
    // Format-specific options
    public EPUBVersion EpubVersion { get; set; } = EPUBVersion.EPUB3;
    
    // MOBI specific
    public bool MobiTOCAtStart { get; set; }
    
    // PDF specific
    public PDFPageSize PdfPageSize { get; set; } = PDFPageSize.A4;
    public bool PdfAddPageNumbers { get; set; }
    public bool PdfNoCover { get; set; }
    
    // DOCX specific
    public bool DocxNoCover { get; set; }
    public bool DocxNoTOC { get; set; }
    
    // Advanced options
    public bool SmartPunctuation { get; set; } = true;
    public bool RemoveParagraphSpacing { get; set; } = false;
    public bool DisableFontRescaling { get; set; } = false;
    /// <summary>
    /// 0 means auto, so any positive value overrides it.
    /// </summary>
    public int BaseFontSize { get; set; } = 0; // 0 means auto
    public bool EnableHeuristics { get; set; } = true;
    public bool KeepLigatures { get; set; } = false;
    public bool LinearizeTables { get; set; } = false;

    // EPUB-specific (output)
    public bool EPUBInlineTOC { get; set; } = false;
    public bool EPUBNoSVGCover { get; set; } = false;
    public bool EPUBFlatten { get; set; } = false;
    
    // Device options
    public InputProfile DeviceInputProfile { get; set; } = InputProfile.Default;
    public OutputProfile DeviceOutputProfile { get; set; } = OutputProfile.Default;
    
    // Kindle/Amazon specific
    public bool PrettyPrint { get; set; } = false;
    
    // Compression & Target Size
    public bool UseCustomCompression { get; set; } = false;
    public bool OptimizeToTargetSize { get; set; } = false;
    /// <summary>
    /// Read together with TargetSizeUnit; 0 goes with OptimizeToTargetSize being off.
    /// </summary>
    public int TargetSizeKB { get; set; } = 0;
    public int CompressionLevel { get; set; } = 75;
    public string TargetSizeUnit { get; set; } = "MB";

    // Additional options not covered above
    public Dictionary<string, string> AdditionalOptions { get; set; } = new Dictionary<string, string>();

    // Common metadata properties
    public string Title { get; set; } = string.Empty;
    public string Authors { get; set; } = string.Empty;
    public string CoverImagePath { get; set; } = string.Empty;

}
