/*
 * Holds the settings for a document conversion and the list of bundled CDA stylesheets it can pick
 * from. ConversionOptions is either built empty, keeping every property initializer, or filled
 * from a SettingsData object: strings are parsed and ints are cast into the nested enums, and a
 * few properties are then derived from others. CdaStylesheetCatalog keeps a fixed list of
 * stylesheet entries whose paths are relative to the application's base directory. It turns an
 * entry id into an absolute path only when that file exists on disk. DefaultCdaStylesheetId links
 * the two parts as the fallback stylesheet id.
 */
using System;
using System.Collections.Generic;

namespace Selmelia.Modules
{
    /// <summary>
    /// Static lookup over a fixed set of stylesheet entries; nothing here writes to the list after
    /// type initialization, so every caller sees the same entries in the same order.
    /// </summary>
    internal static class CdaStylesheetCatalog
    {
        /// <summary>
        /// Immutable description of one stylesheet: all four values are set once in the constructor
        /// and exposed only through get-only properties.
        /// </summary>
        internal sealed class StylesheetInfo
        {
            /// <summary>
            /// Arguments are stored as given, with no null or format checks; the name parameter
            /// becomes DisplayName.
            /// </summary>
            public StylesheetInfo(string id, string name, string description, string relativePath)
            {
                Id = id;
                DisplayName = name;
                Description = description;
                RelativePath = relativePath;
            }

            public string Id { get; }
            public string DisplayName { get; }
            public string Description { get; }
            /// <summary>
            /// Relative to the application base directory; TryResolveStylesheetPath joins the two,
            /// and entries built with Path.Combine use the platform's directory separator.
            /// </summary>
            public string RelativePath { get; }
        }

        /// <summary>
        /// Declaration order is the order GetStylesheets returns and the order the lookup scans, so
        /// if two ids differed only in letter case the earlier entry would win. The first id equals
        /// DefaultCdaStylesheetId.
        /// </summary>
        private static readonly IReadOnlyList<StylesheetInfo> Stylesheets = new List<StylesheetInfo>
        {
            new StylesheetInfo("hl7-classic", "HL7 Classic", "Balanced white layout optimized for general-purpose CDA viewing.", System.IO.Path.Combine("Resources", "Stylesheets", "cda-classic.xsl")),
            new StylesheetInfo("hl7-modern", "HL7 Midnight", "High-contrast theme inspired by modern clinical portals.", System.IO.Path.Combine("Resources", "Stylesheets", "cda-modern.xsl"))
        };

        /// <summary>
        /// Returns the same list instance on every call rather than a copy.
        /// </summary>
        public static IReadOnlyList<StylesheetInfo> GetStylesheets() => Stylesheets;

        /// <summary>
        /// Maps an id to a full path in three steps: reject blank input, find the entry by
        /// case-insensitive id, then require that the combined file exists. Example: "HL7-MODERN"
        /// matches "hl7-modern" and yields the base directory joined with
        /// Resources/Stylesheets/cda-modern.xsl if that file is present, while an unlisted id such
        /// as "hl7-dark" returns false.
        /// </summary>
        public static bool TryResolveStylesheetPath(string id, out string absolutePath)
        {
            // The out parameter must be assigned on every path; setting it first leaves it null on
            // each false return.
            absolutePath = null;
            // Null, empty and whitespace-only ids stop here, before the lookup compares anything.
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            // OrdinalIgnoreCase compares character codes with case folding and ignores culture, so
            // the match does not change with the current culture.
            var match = System.Linq.Enumerable.FirstOrDefault(
                Stylesheets,
                s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

            if (match == null)
            {
                return false;
            }

            // Anchored to the AppDomain base directory rather than the process working directory,
            // so the result does not depend on where the application was launched from.
            var combined = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, match.RelativePath);
            // A known id whose file is absent returns false just like an unknown id; the return
            // value alone does not tell the two cases apart.
            if (System.IO.File.Exists(combined))
            {
                absolutePath = combined;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Property initializers give the defaults used by the parameterless constructor; the settings
    /// constructor runs after them and overwrites only what it assigns, so properties such as
    /// OwnerPassword, SecurityEnabled and PageRange keep their initial values.
    /// </summary>
    public class ConversionOptions
    {
        /// <summary>
        /// Also the initial value of PreferredCdaStylesheetId and the fallback when settings supply
        /// a blank id; it matches the first entry in CdaStylesheetCatalog.
        /// </summary>
        public const string DefaultCdaStylesheetId = "hl7-classic";
        public bool ReplaceOriginal { get; set; } = false;
        public bool UseCustomSaveDirectory { get; set; } = false;
        public string CustomSaveDirectory { get; set; } = "";
        public bool OverwriteExisting { get; set; } = false;

        public DocumentQuality Quality { get; set; } = DocumentQuality.Medium;
        public LayoutPreservation Layout { get; set; } = LayoutPreservation.Preserve;
        public bool PreserveHyperlinks { get; set; } = true;
        public FontHandling Fonts { get; set; } = FontHandling.KeepOriginal;
        public bool OptimizeImages { get; set; } = true;
        public bool ExtractImagesToFolder { get; set; } = false;
        public string ImageExtractionPath { get; set; } = string.Empty;

        // Custom Compression Settings
        public bool UseCustomCompression { get; set; } = false;
        public CompressionLevel Compression { get; set; } = CompressionLevel.Medium;
        /// <summary>
        /// Kept separately from the Compression enum; the settings constructor copies both, and
        /// this class does not reconcile them.
        /// </summary>
        public int CompressionLevelCustom { get; set; } = 75;
        public bool OptimizeToTargetSize { get; set; } = false;
        public int TargetSizeKB { get; set; } = 0;
        /// <summary>
        /// Stored as free text; this class performs no conversion between it and TargetSizeKB.
        /// </summary>
        public string TargetSizeUnit { get; set; } = "MB";

        // Document Splitting
        public SplitType SplitDocument { get; set; } = SplitType.None;
        /// <summary>
        /// These flags overlap with the SplitDocument enum: the settings constructor derives
        /// SplitByPages and SplitByHeadings from it, while the parameterless constructor leaves
        /// SplitByPages true even though SplitDocument is None.
        /// </summary>
        public bool SplitDocumentEnabled { get; set; } = false;
        public bool SplitByPages { get; set; } = true;
        public int SplitPageInterval { get; set; } = 10;
        public bool SplitByHeadings { get; set; } = false;
        public int SplitHeadingLevel { get; set; } = 1;
        public string SplitCustomPattern { get; set; } = "";
        /// <summary>
        /// Two pairs of similar settings exist here, SplitPageInterval with PagesPerDocument and
        /// SplitHeadingLevel with HeadingLevelToSplit; the settings constructor writes only
        /// PagesPerDocument and HeadingLevelToSplit.
        /// </summary>
        public int PagesPerDocument { get; set; } = 10;
        public int HeadingLevelToSplit { get; set; } = 1;

        // Metadata Handling
        public MetadataHandling Metadata { get; set; } = MetadataHandling.Preserve;
        /// <summary>
        /// Derived from Metadata in the settings constructor; setting either one later does not
        /// update the other.
        /// </summary>
        public bool PreserveMetadata { get; set; } = true;
        public string DocumentTitle { get; set; } = "";
        public string DocumentAuthor { get; set; } = "";
        public string DocumentSubject { get; set; } = "";
        public string DocumentKeywords { get; set; } = "";
        /// <summary>
        /// The settings constructor replaces this instance with a fresh dictionary built from the
        /// four document fields.
        /// </summary>
        public Dictionary<string, string> CustomMetadata { get; set; } = new();

        // OCR (Optical Character Recognition)
        public bool OcrEnabled { get; set; } = false;
        public bool UseOCR { get; set; } = false;
        public OcrOutputFormat OcrOutput { get; set; } = OcrOutputFormat.SearchablePdf;
        public OcrLanguage OcrLanguageSettings { get; set; } = OcrLanguage.Auto;
        public OcrAccuracy OcrAccuracyLevel { get; set; } = OcrAccuracy.Balanced;
        public int OcrConfidenceThreshold { get; set; } = 75;
        public bool OcrPreprocessImage { get; set; } = true;
        /// <summary>
        /// Language code string, separate from the OcrLanguageSettings enum; the settings
        /// constructor falls back to "eng" when its source is null.
        /// </summary>
        public string OCRLanguage { get; set; } = "eng";
        public string OcrLanguageGroupName { get; set; } = "English";
        public bool OcrOrientationCorrection { get; set; } = true;
        public bool OcrDocumentUnwarping { get; set; } = true;
        [Obsolete("Single ONNX engine now. Use OcrLanguageGroupName instead.")]
        public OCREngineType OCREngine { get; set; } = OCREngineType.Basic;

        // Security
        public bool SecurityEnabled { get; set; } = false;
        public bool PasswordProtected { get; set; } = false;
        public string UserPassword { get; set; } = "";
        public string OwnerPassword { get; set; } = "";
        public EncryptionLevel Encryption { get; set; } = EncryptionLevel.None;
        public bool AllowPrinting { get; set; } = true;
        public bool AllowCopying { get; set; } = true;
        public bool AllowModifying { get; set; } = true;
        public bool AllowAnnotations { get; set; } = true;
        /// <summary>
        /// Kept beside the four Allow flags; the settings constructor sets those flags but leaves
        /// this at AllowAll.
        /// </summary>
        public UserPermission Permissions { get; set; } = UserPermission.AllowAll;
        public bool RequireDigitalSignature { get; set; } = false;

        // CDA / Clinical Document Export
        public bool AutoDetectCdaStylesheet { get; set; } = true;
        /// <summary>
        /// Looked up in CdaStylesheetCatalog, where id matching ignores letter case.
        /// </summary>
        public string PreferredCdaStylesheetId { get; set; } = DefaultCdaStylesheetId;
        public string CustomCdaStylesheetPath { get; set; } = string.Empty;
        public bool ForcePdfAForCda { get; set; } = true;

        // File Naming
        public NamingPattern FileNaming { get; set; } = NamingPattern.KeepOriginal;
        public string NamingPrefix { get; set; } = "";
        public string NamingSuffix { get; set; } = "";
        public string CustomNamingPattern { get; set; } = "{name}_{date}";
        public DuplicateHandling DuplicateFiles { get; set; } = DuplicateHandling.Ask;
        public bool CreateSubfolders { get; set; } = false;
        public string SubfolderPattern { get; set; } = "Converted_{date}";

        // Processing Options
        public int MaxThreads { get; set; } = Environment.ProcessorCount;
        public bool ShowProgressDetails { get; set; } = true;

        // PDF Specific
        public PdfCompliance PdfStandard { get; set; } = PdfCompliance.None;
        public bool PdfLinearize { get; set; } = false; // Fast web view

        // Document Format Specific
        public bool WordPreserveFormatting { get; set; } = true;
        public bool ExcelPreserveFormulas { get; set; } = true;
        public bool PowerPointPreserveAnimations { get; set; } = false;
        public bool EbookIncludeToc { get; set; } = true;
        public string EbookCoverImage { get; set; } = "";

        // Advanced Image Processing
        public ImageResolution ImageDpi { get; set; } = ImageResolution.Auto;
        public int CustomImageDpi { get; set; } = 300;
        public bool ConvertImagesToGrayscale { get; set; } = false;
        public bool ImageCompression { get; set; } = true;
        public int ImageQuality { get; set; } = 85; // 0-100
        public ColorSpace DocumentColorSpace { get; set; } = ColorSpace.Auto;
        public string ColorProfilePath { get; set; } = "";
        public bool EmbedColorProfile { get; set; } = false;

        // Document Accessibility
        public bool AccessibilityEnabled { get; set; } = false;
        public AccessibilityStandard AccessibilityLevel { get; set; } = AccessibilityStandard.None;
        public bool GenerateTaggedPdf { get; set; } = false;
        public bool AddAltText { get; set; } = false;
        public bool OptimizeReadingOrder { get; set; } = false;
        public string DocumentLanguage { get; set; } = "en-US";

        // Advanced Document Processing
        public TableExtractionMode TableHandling { get; set; } = TableExtractionMode.Smart;
        public TextDirection DocumentTextDirection { get; set; } = TextDirection.Auto;
        public ColumnDetection ColumnLayout { get; set; } = ColumnDetection.Auto;
        public int CustomColumnCount { get; set; } = 2;
        public bool ExtractHeadersFooters { get; set; } = false;
        public bool DetectFootnotes { get; set; } = true;
        public bool PreserveWhitespace { get; set; } = false;
        public PageRangeMode PageRange { get; set; } = PageRangeMode.All;
        public int PageRangeStart { get; set; } = 1;
        public int PageRangeEnd { get; set; } = -1; // -1 = last page
        public List<int> SpecificPages { get; set; } = new();

        // Excel Specific Options
        public bool ConvertExcelChartsToImages { get; set; } = false;
        public bool PreserveExcelFormulas { get; set; } = true;
        public bool ProcessAllSheets { get; set; } = true;
        public List<string> SelectedSheetNames { get; set; } = new();

        // Web Optimization
        public bool OptimizeForWeb { get; set; } = false;
        public bool InlineHtmlCss { get; set; } = false;
        public bool ConvertHtmlToResponsive { get; set; } = false;
        public string HtmlCssFramework { get; set; } = "";

        // Error Handling & Recovery
        public bool ContinueOnError { get; set; } = false;
        public bool CreateErrorLog { get; set; } = true;
        public string ErrorLogPath { get; set; } = "";

        // Advanced PDF Features
        public bool ExtractPdfFormFields { get; set; } = false;
        public bool ExtractPdfAnnotations { get; set; } = false;
        public bool ValidatePdfAfterCreation { get; set; } = false;
        public bool FlattenPdfLayers { get; set; } = false;
        public bool EnablePdfBookmarks { get; set; } = true;
        public bool DetectPdfTables { get; set; } = true;
        public bool UsePdfTextBlocks { get; set; } = true;

        // Advanced DOCX Features
        public bool PreserveDocxStyles { get; set; } = true;
        public bool PreserveDocxTables { get; set; } = true;
        public bool ExtractDocxComments { get; set; } = false;
        public bool ExtractDocxTrackChanges { get; set; } = false;
        public bool ProcessDocxSmartArt { get; set; } = false;
        public bool ConvertDocxMathEquations { get; set; } = false;
        public bool ConvertDocxFieldCodes { get; set; } = true;
        public bool ExtractDocxCharts { get; set; } = false;

        // Advanced HTML Processing
        public bool PreserveHtmlStructure { get; set; } = true;

        // Advanced Excel Features
        public bool ExtractExcelPivotTables { get; set; } = false;
        public bool PreserveExcelConditionalFormatting { get; set; } = false;
        public bool ExtractExcelDataValidation { get; set; } = false;
        public bool ProcessExcelMacros { get; set; } = false;

        // Document Quality Control
        public bool TrimWhitespace { get; set; } = false;
        public bool RemoveEmptyLines { get; set; } = false;
        public bool GenerateConversionReport { get; set; } = false;
        public bool CalculateQualityMetrics { get; set; } = false;

        // Text Encoding & Language
        public string SourceEncoding { get; set; } = "auto";
        public string TargetEncoding { get; set; } = "utf-8";
        public bool AutoDetectEncoding { get; set; } = true;
        public bool NormalizeLineEndings { get; set; } = true;

        // Performance & Memory
        public bool UseStreaming { get; set; } = true;
        public bool EnableProgressReporting { get; set; } = true;
        public bool EnableCancellation { get; set; } = true;
        public int StreamingThresholdMb { get; set; } = 50; // Use streaming for files larger than this

        // Document Integrity & Validation
        public bool ValidateInputBeforeConversion { get; set; } = true;
        public bool ValidateOutputAfterConversion { get; set; } = true;
        public bool CreateBackupBeforeConversion { get; set; } = false;
        public bool UseMimeTypeValidation { get; set; } = true;
        public bool AllowFuzzyFormatDetection { get; set; } = true;
        public bool AutoRecoverFromBackup { get; set; } = false;
        public string BackupDirectory { get; set; } = "";

        /// <summary>
        /// Filled by name through Enum.TryParse in the settings constructor, so renaming a member
        /// changes which stored strings are accepted.
        /// </summary>
        public enum DocumentQuality { Low, Medium, High }
        public enum LayoutPreservation { Auto, Preserve, Reflow, Compact, Magazine, Academic }
        public enum FontHandling { KeepOriginal, UseSystem, OptimizeForScreen, Embed, Subset, Outline }
        /// <summary>
        /// Converted from an int by a cast, so member order fixes the meaning: 0 is None, 3 is High
        /// and 4 is Maximum, and reordering would reinterpret stored values.
        /// </summary>
        public enum CompressionLevel { None, Low, Medium, High, Maximum }

        /// <summary>Configure options from global application settings.</summary>
        public ConversionOptions(Selmelia.Utilities.SettingsData settings)
        {
            // Copy key settings from SettingsData
            if (Enum.TryParse<DocumentQuality>(settings.ConversionQuality, out var quality))
                Quality = quality;
            // Enum.TryParse here is case-sensitive and leaves the property at its initializer on
            // failure or null input: "Reflow" sets Reflow, but "reflow" keeps Preserve. A numeric
            // string such as "2" parses to the member with that value, and any number converts
            // even if no member has it. The Quality parse just above behaves the same way.
            if (Enum.TryParse<LayoutPreservation>(settings.ConversionLayout, out var layout))
                Layout = layout;
            if (Enum.TryParse<FontHandling>(settings.ConversionFonts, out var fonts))
                Fonts = fonts;
            // settings must not be null, since the first member access would already throw
            // NullReferenceException. The int-to-enum casts here and below do no range check, so 9
            // yields an unnamed CompressionLevel value.
            Compression = (CompressionLevel)settings.ConversionCompression;
            ExtractImagesToFolder = settings.ExtractImagesToFolder;
            PdfStandard = (PdfCompliance)settings.ConversionPdfCompliance;
            AutoDetectCdaStylesheet = settings.DocumentCdaAutoDetectStylesheet;
            // Blank or whitespace-only ids fall back to the default, so PreferredCdaStylesheetId
            // is never empty after this constructor; an unlisted non-blank id is kept as is, and
            // TryResolveStylesheetPath returns false for it.
            PreferredCdaStylesheetId = string.IsNullOrWhiteSpace(settings.DocumentPreferredCdaStylesheetId)
                ? DefaultCdaStylesheetId
                : settings.DocumentPreferredCdaStylesheetId;
            // A null path from settings becomes an empty string, the same value the initializer
            // gives.
            CustomCdaStylesheetPath = settings.DocumentCustomCdaStylesheetPath ?? string.Empty;
            ForcePdfAForCda = settings.DocumentForcePdfAForCda;

            // Metadata Settings
            if (Enum.TryParse<MetadataHandling>(settings.ConversionMetadata, out var metadata))
                Metadata = metadata;
            // Must follow the Metadata parse because it reads the parsed value: Strip or Custom
            // give false, and Preserve, including an unparsable string that leaves the
            // initializer, gives true.
            PreserveMetadata = Metadata == MetadataHandling.Preserve;
            DocumentTitle = settings.ConversionDocumentTitle ?? string.Empty;
            DocumentAuthor = settings.ConversionDocumentAuthor ?? string.Empty;
            DocumentSubject = settings.ConversionDocumentSubject ?? string.Empty;
            DocumentKeywords = settings.ConversionDocumentKeywords ?? string.Empty;
            // Rebuilt from the four fields just read, each added only when non-empty. Example: a
            // title of "Summary" with the other three blank yields one entry, Title mapped to
            // "Summary".
            CustomMetadata = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(DocumentTitle)) CustomMetadata["Title"] = DocumentTitle;
            if (!string.IsNullOrEmpty(DocumentAuthor)) CustomMetadata["Author"] = DocumentAuthor;
            if (!string.IsNullOrEmpty(DocumentSubject)) CustomMetadata["Subject"] = DocumentSubject;
            if (!string.IsNullOrEmpty(DocumentKeywords)) CustomMetadata["Keywords"] = DocumentKeywords;
            
            // Split Settings
            SplitDocumentEnabled = settings.ConversionSplitDocumentEnabled;
            // Parsed independently of SplitDocumentEnabled, read just above; the two are not
            // checked against each other.
            if (Enum.TryParse<SplitType>(settings.ConversionSplitDocument, out var splitDocument))
                SplitDocument = splitDocument;
            // Derived after the parse: ByPage sets only SplitByPages, ByHeading sets only
            // SplitByHeadings, and None, ByChapter or Custom leave both false.
            SplitByPages = SplitDocument == SplitType.ByPage;
            SplitByHeadings = SplitDocument == SplitType.ByHeading;
            PagesPerDocument = settings.ConversionPagesPerDocument;
            HeadingLevelToSplit = settings.ConversionSplitHeadingLevel;
            SplitCustomPattern = settings.ConversionSplitCustomPattern;
            
            // Save Options
            ReplaceOriginal = settings.DocumentReplaceOriginal;
            UseCustomSaveDirectory = settings.UseCustomSaveDirectory;
            CustomSaveDirectory = settings.DefaultCustomSaveDirectory;
            PreserveHyperlinks = settings.PreserveHyperlinks;
            OptimizeImages = settings.OptimizeImages;
            UseOCR = settings.ConversionUseOCR;
            // Null falls back to the same values as the initializers, so both OCR language strings
            // stay non-null.
            OCRLanguage = settings.ConversionOCRLanguage ?? "eng";
            OcrLanguageGroupName = settings.ConversionOCRLanguageGroup ?? "English";
            OcrOrientationCorrection = settings.ConversionOCROrientationCorrection;
            OcrDocumentUnwarping = settings.ConversionOCRDocumentUnwarping;
            // Writes the obsolete engine property by cast, following OCREngineType order: 0 is
            // Basic and 1 is Enhanced.
            OCREngine = (OCREngineType)settings.ConversionOCREngine;
            
            // Advanced Document Processing Settings
            UseCustomCompression = settings.DocumentUseCustomCompression;
            CompressionLevelCustom = settings.DocumentCompressionLevelCustom;
            OptimizeToTargetSize = settings.DocumentOptimizeToTargetSize;
            TargetSizeKB = settings.DocumentTargetSizeKB;
            // Null falls back to "MB", the initializer value.
            TargetSizeUnit = settings.DocumentTargetSizeUnit ?? "MB";

            // Security Settings
            PasswordProtected = settings.DocumentPasswordProtected;
            // Only the user password is copied; OwnerPassword keeps its empty initializer, and a
            // null user password becomes an empty string.
            UserPassword = settings.DocumentUserPassword ?? "";
            // Cast by declaration order: 0 is None, 1 Bit40, 2 Bit128 and 3 Bit256AES.
            Encryption = (EncryptionLevel)settings.DocumentEncryption;
            AllowPrinting = settings.DocumentAllowPrinting;
            AllowCopying = settings.DocumentAllowCopying;
            AllowModifying = settings.DocumentAllowModifying;
            AllowAnnotations = settings.DocumentAllowAnnotations;

            // Advanced Image Processing
            DocumentColorSpace = (ColorSpace)settings.DocumentColorSpace;
            // Cast by declaration order, so 5 is Custom; the matching CustomImageDpi is not set
            // here and keeps its initializer of 300.
            ImageDpi = (ImageResolution)settings.DocumentImageDpi;
            PdfLinearize = settings.DocumentPdfLinearize;

            // Advanced Document Handling
            TableHandling = (TableExtractionMode)settings.DocumentTableHandling;
            DocumentTextDirection = (TextDirection)settings.DocumentTextDirection;
            ColumnLayout = (ColumnDetection)settings.DocumentColumnLayout;
            DetectPdfTables = settings.DocumentDetectPdfTables;
            EnablePdfBookmarks = settings.DocumentEnablePdfBookmarks;
            PreserveExcelFormulas = settings.DocumentPreserveExcelFormulas;
            ProcessAllSheets = settings.DocumentProcessAllSheets;
            PreserveDocxStyles = settings.DocumentPreserveDocxStyles;
            ExtractDocxComments = settings.DocumentExtractDocxComments;
            ContinueOnError = settings.DocumentContinueOnError;
            CreateErrorLog = settings.DocumentCreateErrorLog;
            OptimizeForWeb = settings.DocumentOptimizeForWeb;

            // Document Accessibility
            AccessibilityEnabled = settings.DocumentAccessibilityEnabled;
            // Cast by declaration order: 0 is None, 1 Section508, 2 WCAG2AA and 3 PDFUA.
            AccessibilityLevel = (AccessibilityStandard)settings.DocumentAccessibilityLevel;
            GenerateTaggedPdf = settings.DocumentGenerateTaggedPdf;
            AddAltText = settings.DocumentAddAltText;
            OptimizeReadingOrder = settings.DocumentOptimizeReadingOrder;

            // File Naming and Output Settings
            FileNaming = (NamingPattern)settings.DocumentFileNaming;
            // Cast by declaration order: 0 is Skip, 1 Overwrite, 2 Rename and 3 Ask, so the
            // initializer Ask corresponds to 3 rather than 0.
            DuplicateFiles = (DuplicateHandling)settings.DocumentDuplicateHandling;
            CreateSubfolders = settings.DocumentCreateSubfolders;
            ShowProgressDetails = settings.DocumentShowProgressDetails;
        }

        /// <summary>
        /// Keeps every property at its initializer, for example Quality and Compression at Medium
        /// and PreferredCdaStylesheetId at DefaultCdaStylesheetId.
        /// </summary>
        public ConversionOptions()
        {
        }
        public enum ColorSpace { Auto, RGB, CMYK, Grayscale }
        /// <summary>
        /// Cast from an int in the settings constructor: 0 is Auto and 5 is Custom.
        /// </summary>
        public enum ImageResolution { Auto, Web72dpi, Print150dpi, Print300dpi, High600dpi, Custom }
        public enum AccessibilityStandard { None, Section508, WCAG2AA, PDFUA }
        public enum TableExtractionMode { Preserve, Linearize, AsImage, Smart }
        public enum TextDirection { Auto, LeftToRight, RightToLeft }
        public enum ColumnDetection { Auto, Single, Double, Triple, Custom }
        public enum PageRangeMode { All, Range, Specific }
        /// <summary>
        /// Parsed by name in the settings constructor; only ByPage and ByHeading set the derived
        /// boolean split flags.
        /// </summary>
        public enum SplitType { None, ByPage, ByChapter, ByHeading, Custom }
        public enum MetadataHandling { Preserve, Strip, Custom }
        public enum EncryptionLevel { None, Bit40, Bit128, Bit256AES }
        public enum UserPermission { AllowAll, RestrictPrinting, RestrictCopying, RestrictModifying, RestrictAnnotations, RestrictAll }
        public enum NamingPattern { KeepOriginal, AddPrefix, AddSuffix, Sequential, DateTime, Custom }
        public enum DuplicateHandling { Skip, Overwrite, Rename, Ask }
        /// <summary>
        /// Cast from an int in the settings constructor: 1 is PdfA1b, 2 PdfA2b, 3 PdfA3b and 4
        /// PdfUA.
        /// </summary>
        public enum PdfCompliance { None, PdfA1b, PdfA2b, PdfA3b, PdfUA }
        [Obsolete("Single ONNX engine now. Use OcrLanguageGroupName instead.")]
        public enum OCREngineType { Basic, Enhanced }
        /// <summary>
        /// Auto is the last member, with value 11, so default(OcrLanguage) is English; the property
        /// initializer sets Auto explicitly.
        /// </summary>
        public enum OcrLanguage { English, Spanish, French, German, Italian, Portuguese, Dutch, Russian, Chinese, Japanese, Korean, Auto }
        public enum OcrOutputFormat { SearchablePdf, TextOnly, Both }
        public enum OcrAccuracy { Fast, Balanced, Accurate }
        public enum WatermarkType { Text, Image }
        public enum WatermarkPosition { Center, TopLeft, TopRight, BottomLeft, BottomRight }
    }
}
