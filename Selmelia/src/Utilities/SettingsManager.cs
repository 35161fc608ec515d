/*
 * Holds the application's persisted preferences as plain data classes with no behaviour beyond one
 * computed property. SettingsData is a flat bag of properties whose initializers are the factory
 * defaults, and SidebarItemConfig describes one sidebar entry kept in SettingsData.SidebarItems.
 * The System.Text.Json attributes decide which JSON key each property uses and keep the computed
 * property out of the output. With System.Text.Json defaults, a key absent from the JSON leaves
 * the initializer's value in place, and a key with no matching property is ignored. Renaming a
 * property therefore silently drops whatever was saved under its old key.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Selmelia.Utilities
{
    /// <summary>
    /// One sidebar entry as stored inside SettingsData.SidebarItems. Two of its three properties
    /// are written under short JSON keys and the third under its own name.
    /// </summary>
    public class SidebarItemConfig
    {
        /// <summary>
        /// Written to JSON as "k", not "Id". Renaming the C# property leaves saved data readable,
        /// but changing the attribute string would not. It starts as an empty string, not null, so
        /// an entry read without "k" still has a non-null Id.
        /// </summary>
        [JsonPropertyName("k")] public string Id { get; set; } = "";
        /// <summary>
        /// Written as "v". An entry whose JSON lacks "v" comes back enabled, because the
        /// initializer sets true.
        /// </summary>
        [JsonPropertyName("v")] public bool Enabled { get; set; } = true;
        /// <summary>
        /// Has no JsonPropertyName, so its key is the property name itself. It defaults to 0 when
        /// missing, so several entries read without it would all share order 0.
        /// </summary>
        public int Order { get; set; }
    }

    /// <summary>
    /// Every public settable property here is serialized unless marked JsonIgnore. Obsolete does
    /// not exclude a property from the JSON. Initializers run before any JSON values are applied,
    /// so each initializer is the value a fresh install or an older file without that key ends up
    /// with.
    /// </summary>
    public class SettingsData
    {
        public string Theme { get; set; } = "Dark";

        /// <summary>
        /// Stored as a double; 1.0 is the unscaled starting point.
        /// </summary>
        public double ApplicationScale { get; set; } = 1.0;

        /// <summary>
        /// Empty by default. The per-area custom directories further down (code, repair, model,
        /// font, subtitle, video, audio) are separate properties, and nothing in this class links
        /// them to this one.
        /// </summary>
        public string DefaultCustomSaveDirectory { get; set; } = "";

        /// <summary>
        /// The Default*FileType properties all start with concrete upper-case format names. Their
        /// LastUsed* counterparts below start empty.
        /// </summary>
        public string DefaultImageFileType { get; set; } = "PNG";

        public string DefaultVideoFileType { get; set; } = "MP4";

        public string DefaultAudioFileType { get; set; } = "MP3";

        public string DefaultDocumentFileType { get; set; } = "PDF";

        public string DefaultArchiveFileType { get; set; } = "ZIP";

        public string DefaultEBookFileType { get; set; } = "EPUB";

        public string DefaultModelFileType { get; set; } = "GLB";

        /// <summary>
        /// The LastUsed* strings start empty and are filled only when something assigns them. They
        /// cover subtitle and font types too, whose Default* counterparts appear further down.
        /// </summary>
        public string LastUsedImageFileType { get; set; } = "";

        public string LastUsedVideoFileType { get; set; } = "";

        public string LastUsedAudioFileType { get; set; } = "";

        public string LastUsedDocumentFileType { get; set; } = "";

        public string LastUsedArchiveFileType { get; set; } = "";

        public string LastUsedEBookFileType { get; set; } = "";

        public string LastUsedModelFileType { get; set; } = "";

        public string LastUsedSubtitleFileType { get; set; } = "";

        public string LastUsedFontFileType { get; set; } = "";

        /// <summary>
        /// The measurement defaults come as a category plus a from/to unit pair; Length, Mile and
        /// Kilometer are the starting trio.
        /// </summary>
        public string MeasurementDefaultCategory { get; set; } = "Length";

        public string MeasurementDefaultFromUnit { get; set; } = "Mile";

        public string MeasurementDefaultToUnit { get; set; } = "Kilometer";

        /// <summary>
        /// The Last* measurement strings mirror the Default* trio above and start empty.
        /// MeasurementRememberLastSelection defaults to true alongside them.
        /// </summary>
        public string MeasurementLastCategory { get; set; } = "";

        public string MeasurementLastFromUnit { get; set; } = "";

        public string MeasurementLastToUnit { get; set; } = "";

        /// <summary>
        /// Stored as an int with a default of 6. Nothing in this class bounds it.
        /// </summary>
        public int MeasurementDecimalPlaces { get; set; } = 6;

        public bool MeasurementTrimTrailingZeros { get; set; } = true;

        public bool MeasurementUseScientificNotation { get; set; } = false;

        public bool MeasurementUseThousandsSeparators { get; set; } = true;

        public bool MeasurementRememberLastSelection { get; set; } = true;

        public bool MeasurementShowAllResults { get; set; } = false;

        /// <summary>
        /// The Code* group holds options for code generation. The default format name contains a
        /// space ("QR Code"), so any comparison against it must match that exact text.
        /// </summary>
        public string CodeDefaultFormat { get; set; } = "QR Code";

        /// <summary>
        /// Default pixel size 512. Like the other numeric settings, it is not range-checked here.
        /// </summary>
        public int CodePngSize { get; set; } = 512;

        /// <summary>
        /// Colors are kept as eight-digit hex strings with a leading '#'. The foreground and
        /// background defaults are separate strings that anything reading them must parse.
        /// </summary>
        public string CodeForegroundColor { get; set; } = "#FF000000";

        public string CodeBackgroundColor { get; set; } = "#FFFFFFFF";

        /// <summary>
        /// Defaults to true, so a transparent background is on even though CodeBackgroundColor also
        /// has a value.
        /// </summary>
        public bool CodeTransparentBackground { get; set; } = true;

        public string CodeQrErrorCorrection { get; set; } = "M";

        public string CodeQrModuleStyle { get; set; } = "Square";

        public string CodeQrEyeStyle { get; set; } = "Square";

        /// <summary>
        /// Defaults to an empty path, and CodeQrUseLogo defaults to false, so no logo is set up out
        /// of the box.
        /// </summary>
        public string CodeQrLogoPath { get; set; } = string.Empty;

        public bool CodeQrUseLogo { get; set; } = false;

        /// <summary>
        /// A percentage stored as an int with a default of 18. No bounds are enforced in this
        /// class.
        /// </summary>
        public int CodeQrLogoSizePercent { get; set; } = 18;

        public bool CodeQrLogoBackground { get; set; } = false;

        public bool CodeQrLogoOutline { get; set; } = false;

        public bool CodeIncludeHumanReadableText { get; set; } = true;

        public string CodeDefaultExportFormat { get; set; } = "PNG";

        /// <summary>
        /// Starts at 0. Negative values are not rejected here.
        /// </summary>
        public int CodeQuietZone { get; set; } = 0;

        public bool CodeUseCustomSaveDirectory { get; set; } = false;

        public string CodeCustomSaveDirectory { get; set; } = string.Empty;

        /// <summary>
        /// Repair, metadata-strip and rename settings follow. The stripped-copy suffix "_clean"
        /// applies alongside MetadataStripCreateCopy, which defaults to true.
        /// </summary>
        public bool RepairReplaceOriginal { get; set; } = false;

        public string RepairCustomSaveDirectory { get; set; } = "";

        public bool MetadataStripCreateCopy { get; set; } = true;

        public string MetadataStripCopySuffix { get; set; } = "_clean";

        public bool MetadataStripKeepOrientation { get; set; } = true;

        public bool MetadataStripKeepColorProfile { get; set; } = true;

        public bool MetadataStripKeepAlbumArt { get; set; } = false;

        /// <summary>
        /// The default pattern is the single token "{name}". RenameNumberStart 1, RenameNumberStep
        /// 1 and RenameNumberPadding 2 are its companion numeric defaults.
        /// </summary>
        public string RenamePattern { get; set; } = "{name}";

        public int RenameNumberStart { get; set; } = 1;

        public int RenameNumberStep { get; set; } = 1;

        public int RenameNumberPadding { get; set; } = 2;

        public bool RenameUseRegex { get; set; } = false;

        public bool RenameCaseSensitiveFind { get; set; } = false;

        public string RenameCaseTransform { get; set; } = "None";

        public bool RenameLowercaseExtension { get; set; } = false;

        /// <summary>
        /// The Diff flags start false, so case, whitespace and unchanged lines are all left as they
        /// are by default.
        /// </summary>
        public bool DiffIgnoreCase { get; set; } = false;

        public bool DiffIgnoreWhitespace { get; set; } = false;

        public bool DiffShowOnlyChanges { get; set; } = false;

        /// <summary>
        /// Hash display flags: MD5, SHA-1, SHA-256 and CRC32 start true, SHA-384 and SHA-512 start
        /// false, and HashUppercase starts false.
        /// </summary>
        public bool HashShowMd5 { get; set; } = true;

        public bool HashShowSha1 { get; set; } = true;

        public bool HashShowSha256 { get; set; } = true;

        public bool HashShowSha384 { get; set; } = false;

        public bool HashShowSha512 { get; set; } = false;

        public bool HashShowCrc32 { get; set; } = true;

        public bool HashUppercase { get; set; } = false;

        /// <summary>
        /// Length 16 with lower case, upper case, digits and symbols all enabled and
        /// ExcludeAmbiguous off by default. Nothing here stops every character class from being
        /// turned off at once.
        /// </summary>
        public int PasswordLength { get; set; } = 16;

        public bool PasswordUseLower { get; set; } = true;

        public bool PasswordUseUpper { get; set; } = true;

        public bool PasswordUseDigits { get; set; } = true;

        public bool PasswordUseSymbols { get; set; } = true;

        public bool PasswordExcludeAmbiguous { get; set; } = false;

        /// <summary>
        /// An int defaulting to 1, unlike the bool FirstRunCompleted further down. The two are
        /// independent properties, and nothing in this class keeps them consistent.
        /// </summary>
        public int IsFirstRun { get; set; } = 1;

        /// <summary>
        /// Completion flags start false and stay false in any saved file that lacks their key.
        /// </summary>
        public bool GuidedTourCompleted { get; set; } = false;

        public bool FeatureTourCompleted { get; set; } = false;

        public bool SidebarScrollHintShown { get; set; } = false;

        /// <summary>
        /// GPU acceleration starts on, while compact mode, transparency, disabled previews and
        /// always-on-top start off.
        /// </summary>
        public bool EnableGPUAcceleration { get; set; } = true;

        public bool UseCompactMode { get; set; } = false;

        public bool EnableUITransparency { get; set; } = false;

        public bool DisableAllPreviews { get; set; } = false;

        public bool AlwaysOnTop { get; set; } = false;

        public bool ComfortMode { get; set; } = true;

        /// <summary>
        /// The theme transition mode and the animated-theme FPS limit are free-form strings, so a
        /// misspelled value read from JSON is stored as-is.
        /// </summary>
        public string ThemeTransitionMode { get; set; } = "Crossfade";

        public string AnimatedThemeFpsLimit { get; set; } = "Automatic";

        /// <summary>
        /// Holds a tab identifier as text, starting at "ImageConversion".
        /// </summary>
        public string LastActiveTab { get; set; } = "ImageConversion";

        public bool FirstRunCompleted { get; set; } = false;

        public bool DisableMovPreview { get; set; } = true;

        public bool MinimizeToSystemTray { get; set; } = true;

        /// <summary>
        /// Read through EffectiveSmoothScroll at the end of the class, which also checks
        /// ReduceMotion.
        /// </summary>
        public bool SmoothScroll { get; set; } = true;

        /// <summary>
        /// When true, it makes EffectiveSmoothScroll false regardless of SmoothScroll.
        /// </summary>
        public bool ReduceMotion { get; set; } = false;

        /// <summary>
        /// An int limit that defaults to 0. It is separate from the string-typed
        /// AnimatedThemeFpsLimit above.
        /// </summary>
        public int AnimationFpsLimit { get; set; } = 0;

        /// <summary>
        /// A culture-style tag with "en-US" as the default.
        /// </summary>
        public string PreferredLanguage { get; set; } = "en-US";

        /// <summary>
        /// Window dimensions are doubles starting at 400 by 360.
        /// </summary>
        public double WindowWidth { get; set; } = 400.0;

        public double WindowHeight { get; set; } = 360.0;

        /// <summary>
        /// These start as empty strings rather than null, so a first comparison against a real
        /// value finds them different.
        /// </summary>
        public string LastShownUpdateVersion { get; set; } = string.Empty;

        public string LastShownImportantMessageId { get; set; } = string.Empty;

        public bool ContextMenuEnabled { get; set; } = true;

        public bool AutoConvertOnDrop { get; set; } = false;

        /// <summary>
        /// The generic Conversion* options below double as document settings. The EBook* block
        /// later repeats quality, layout and fonts under its own names with the same default
        /// strings.
        /// </summary>
        public string ConversionQuality { get; set; } = "High";

        /// <summary>
        /// An int level starting at 3. Its scale is separate from the 75 used by the
        /// *CompressionLevel properties elsewhere.
        /// </summary>
        public int ConversionCompression { get; set; } = 3;

        public string ConversionLayout { get; set; } = "Auto";

        public string ConversionFonts { get; set; } = "KeepOriginal";

        public bool PreserveHyperlinks { get; set; } = true;

        public bool OptimizeImages { get; set; } = true;

        /// <summary>
        /// The CDA options default to auto-detection with the "hl7-classic" stylesheet ID, an empty
        /// custom path, and PDF/A forced on.
        /// </summary>
        public bool DocumentCdaAutoDetectStylesheet { get; set; } = true;

        public string DocumentPreferredCdaStylesheetId { get; set; } = "hl7-classic";

        public string DocumentCustomCdaStylesheetPath { get; set; } = string.Empty;

        public bool DocumentForcePdfAForCda { get; set; } = true;

        /// <summary>
        /// Stored as a plain integer code. The JSON keeps only the number, so any change in how
        /// numbers map to choices reinterprets saved values. The same holds for every int-coded
        /// option in this class.
        /// </summary>
        public int ConversionPdfCompliance { get; set; } = 0;

        /// <summary>
        /// The split mode string ("None") and ConversionSplitDocumentEnabled (false) are
        /// independent properties, and nothing here keeps them in step.
        /// </summary>
        public string ConversionSplitDocument { get; set; } = "None";

        public bool ConversionSplitDocumentEnabled { get; set; } = false;

        public int ConversionPagesPerDocument { get; set; } = 10;

        public int ConversionSplitHeadingLevel { get; set; } = 1;

        public string ConversionSplitCustomPattern { get; set; } = "";

        /// <summary>
        /// The metadata bool and the ConversionMetadata string ("Preserve") are set independently.
        /// Their defaults agree, but nothing here enforces that.
        /// </summary>
        public bool ConversionPreserveMetadata { get; set; } = true;

        public string ConversionMetadata { get; set; } = "Preserve";

        public string ConversionDocumentTitle { get; set; } = "";

        public string ConversionDocumentAuthor { get; set; } = "";

        public string ConversionDocumentSubject { get; set; } = "";

        public string ConversionDocumentKeywords { get; set; } = "";

        public bool ConversionUseOCR { get; set; } = false;

        /// <summary>
        /// Has no initializer, so it is null on a fresh instance and whenever the JSON lacks it.
        /// Readers must handle null, unlike ConversionOCRLanguage, which defaults to "eng".
        /// </summary>
        public string ConversionOCRLanguageGroup { get; set; }

        public string ConversionOCRLanguage { get; set; } = "eng";

        public bool ConversionOCROrientationCorrection { get; set; } = true;

        public bool ConversionOCRDocumentUnwarping { get; set; } = true;

        public bool ImageOCROrientationCorrection { get; set; } = true;

        public bool ImageOCRDocumentUnwarping { get; set; } = true;

        /// <summary>
        /// The OCR engine and model tier are int codes that both start at 0.
        /// </summary>
        public int ConversionOCREngine { get; set; } = 0;

        public int ConversionOCRModelTier { get; set; } = 0;

        /// <summary>
        /// Like ConversionOCRLanguageGroup, this has no initializer and defaults to null.
        /// </summary>
        public string ImageOCRLanguageGroup { get; set; }

        public bool DocumentReplaceOriginal { get; set; } = false;

        public bool DocumentUseCustomCompression { get; set; } = false;

        /// <summary>
        /// Each target-size group pairs an enable flag, a size number, a unit string defaulting to
        /// "MB" and a compression level defaulting to 75. The document, e-book, image, video and
        /// archive groups all repeat this shape.
        /// </summary>
        public bool DocumentOptimizeToTargetSize { get; set; } = false;

        public int DocumentTargetSizeKB { get; set; } = 0;

        public string DocumentTargetSizeUnit { get; set; } = "MB";

        public int DocumentCompressionLevelCustom { get; set; } = 75;

        public bool DocumentPasswordProtected { get; set; } = false;

        public int DocumentEncryption { get; set; } = 0;

        /// <summary>
        /// A plain string property, serialized with the rest of the settings. Permission flags
        /// below all default to true.
        /// </summary>
        public string DocumentUserPassword { get; set; } = "";

        public bool DocumentAllowPrinting { get; set; } = true;

        public bool DocumentAllowCopying { get; set; } = true;

        public bool DocumentAllowModifying { get; set; } = true;

        public bool DocumentAllowAnnotations { get; set; } = true;

        /// <summary>
        /// DocumentTableHandling and DocumentDuplicateHandling both default to code 3, while most
        /// other int codes here default to 0.
        /// </summary>
        public int DocumentTableHandling { get; set; } = 3;

        public bool DocumentDetectPdfTables { get; set; } = true;

        public bool DocumentEnablePdfBookmarks { get; set; } = true;

        public bool DocumentPreserveExcelFormulas { get; set; } = true;

        public bool DocumentProcessAllSheets { get; set; } = true;

        public bool DocumentPreserveDocxStyles { get; set; } = true;

        public bool DocumentCreateErrorLog { get; set; } = true;

        public int DocumentDuplicateHandling { get; set; } = 3;

        public bool DocumentShowProgressDetails { get; set; } = true;

        public int DocumentColorSpace { get; set; } = 0;

        public int DocumentImageDpi { get; set; } = 0;

        public bool DocumentPdfLinearize { get; set; } = false;

        public int DocumentTextDirection { get; set; } = 0;

        public int DocumentColumnLayout { get; set; } = 0;

        public bool DocumentExtractDocxComments { get; set; } = false;

        public bool DocumentContinueOnError { get; set; } = false;

        public bool DocumentOptimizeForWeb { get; set; } = false;

        public bool DocumentAccessibilityEnabled { get; set; } = false;

        public int DocumentAccessibilityLevel { get; set; } = 0;

        public bool DocumentGenerateTaggedPdf { get; set; } = false;

        public bool DocumentAddAltText { get; set; } = false;

        public bool DocumentOptimizeReadingOrder { get; set; } = false;

        public int DocumentFileNaming { get; set; } = 0;

        public bool DocumentCreateSubfolders { get; set; } = false;

        /// <summary>
        /// E-book options follow. The string values mix casing ("EPUB2", "both", "letter", "A4"),
        /// so matching must use the exact stored text.
        /// </summary>
        public string EBookDeviceOutputProfile { get; set; } = "Default";

        public bool EBookReplaceOriginal { get; set; } = false;

        public string EBookConversionQuality { get; set; } = "High";

        public string EBookConversionLayout { get; set; } = "Auto";

        public string EBookConversionFonts { get; set; } = "KeepOriginal";

        public string EBookEpubVersion { get; set; } = "EPUB2";

        public string EBookTocPlacement { get; set; } = "Start";

        public bool EBookEmbedFonts { get; set; } = false;

        /// <summary>
        /// 0 is the default here, while the line-height and margin properties below start at 120
        /// and 5.
        /// </summary>
        public int EBookBaseFontSize { get; set; } = 0;

        public string EBookJustification { get; set; } = "Original";

        public bool EBookPreserveHyperlinks { get; set; } = true;

        public bool EBookOptimizeImages { get; set; } = true;

        public bool EBookSmartPunctuation { get; set; } = false;

        public bool EBookRemoveParagraphSpacing { get; set; } = false;

        public bool EBookAddTOC { get; set; } = true;

        public bool EBookIncludeMeta { get; set; } = true;

        public int EBookLineHeight { get; set; } = 120;

        public bool EBookDisableFontRescaling { get; set; } = false;

        public int EBookMarginLeft { get; set; } = 5;

        public int EBookMarginRight { get; set; } = 5;

        public int EBookMarginTop { get; set; } = 5;

        public int EBookMarginBottom { get; set; } = 5;

        public bool EBookLinearizeTables { get; set; } = false;

        /// <summary>
        /// Defaults to the lower-case string "both".
        /// </summary>
        public string EBookMobiFileType { get; set; } = "both";

        public string EBookPdfPageSize { get; set; } = "A4";

        public string EBookPdfCustomSize { get; set; } = "";

        public bool EBookPdfAddPageNumbers { get; set; } = false;

        public bool EBookPdfPreserveCoverAspectRatio { get; set; } = true;

        public bool EBookPdfNoCover { get; set; } = false;

        /// <summary>
        /// The DOCX page size defaults to "letter" while the PDF page size above defaults to "A4".
        /// The two are separate properties.
        /// </summary>
        public string EBookDocxPageSize { get; set; } = "letter";

        public bool EBookDocxNoCover { get; set; } = false;

        public bool EBookDocxNoTOC { get; set; } = false;

        public bool EBookEPUBPreserveCoverAspectRatio { get; set; } = true;

        public bool EBookEPUBInlineTOC { get; set; } = false;

        public bool EBookEPUBNoSVGCover { get; set; } = false;

        public bool EBookEPUBFlatten { get; set; } = false;

        public bool EBookMobiNoInlineTOC { get; set; } = true;

        public bool EBookMobiTOCAtStart { get; set; } = false;

        public string EBookChapterMarking { get; set; } = "PageBreak";

        public bool EBookEnableHeuristics { get; set; } = false;

        public bool EBookKeepLigatures { get; set; } = false;

        public bool EBookPrettyPrint { get; set; } = false;

        public bool EBookUseCustomCompression { get; set; } = false;

        public int EBookCompressionLevel { get; set; } = 75;

        public bool EBookOptimizeToTargetSize { get; set; } = false;

        public int EBookTargetSizeKB { get; set; } = 0;

        public string EBookTargetSizeUnit { get; set; } = "MB";

        /// <summary>
        /// Image defaults follow. Lossless quality, Original resize and KeepOriginal color mode
        /// mean no change unless the user picks otherwise.
        /// </summary>
        public string DefaultImageQuality { get; set; } = "Lossless";

        public string DefaultImageResizeMode { get; set; } = "Original";

        public string DefaultImageColorMode { get; set; } = "KeepOriginal";

        public string DefaultImageOptimization { get; set; } = "Balanced";

        public bool PreserveImageMetadata { get; set; } = true;

        public bool EnableImageTransparency { get; set; } = true;

        public bool ReplaceOriginalImage { get; set; } = false;

        /// <summary>
        /// An unprefixed flag placed among the image options. The other areas have their own
        /// prefixed Use*CustomSaveDirectory flags.
        /// </summary>
        public bool UseCustomSaveDirectory { get; set; } = false;

        /// <summary>
        /// Resize numbers: a max dimension of 1024, a percentage of 100, and custom width and
        /// height of 0. Nothing in this class validates them against each other.
        /// </summary>
        public int ImageMaxDimension { get; set; } = 1024;

        public int ImageCompressionLevel { get; set; } = 75;

        public bool ApplyImageSharpen { get; set; } = false;

        public int ImageResizePercentage { get; set; } = 100;

        public int ImageCustomWidth { get; set; } = 0;

        public int ImageCustomHeight { get; set; } = 0;

        public string ImageResizeFilter { get; set; } = "Auto";

        public bool UseCustomImageCompression { get; set; } = false;

        public bool ImageOptimizeToTargetSize { get; set; } = false;

        public int ImageTargetSizeKB { get; set; } = 0;

        public string ImageTargetSizeUnit { get; set; } = "MB";

        public bool ImageAllowTargetResize { get; set; } = false;

        /// <summary>
        /// The GIF loop count defaults to 0 with up to 256 colors. The dithering here is a string
        /// ("Bayer"), while VideoGifDithering below is an int code.
        /// </summary>
        public int ImageGifLoopCount { get; set; } = 0;

        public string ImageGifDithering { get; set; } = "Bayer";

        public int ImageGifMaxColors { get; set; } = 256;

        public int ImageApngPlays { get; set; } = 0;

        /// <summary>
        /// HDR handling is on by default with Reinhard tone mapping, highlight compression 1.2,
        /// gamma 2.2 and exposure 0.0, all stored as doubles.
        /// </summary>
        public bool ImageEnableHdrProcessing { get; set; } = true;

        public string ImageHdrToneMapping { get; set; } = "Reinhard";

        public string ImageHdrOutputIntent { get; set; } = "Auto";

        public double ImageHdrHighlightCompression { get; set; } = 1.2;

        public double ImageHdrGamma { get; set; } = 2.2;

        public bool ImageHighColorFidelity { get; set; } = false;

        public double ImageHdrExposure { get; set; } = 0.0;

        public bool ImageHdrPrefer16Bit { get; set; } = true;

        public string ImageDdsCompressionFormat { get; set; } = "Auto";

        public bool ImageDdsGenerateMipmaps { get; set; } = true;

        public bool ImageDdsResizeToPowerOfTwo { get; set; } = true;

        public int ImageVectorDpi { get; set; } = 300;

        public bool ImageVectorExportAreaDrawing { get; set; } = false;

        public bool ImageVectorPlainSvg { get; set; } = false;

        /// <summary>
        /// One flag per ICO size. Five of the nine start true: 16, 32, 48, 64 and 256. 20, 24, 40
        /// and 128 start false.
        /// </summary>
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
        /// 3D model options follow. Most cleanup steps default to true, while normal generation,
        /// tangents, UV flipping, winding flip and left-handed conversion default to false.
        /// </summary>
        public bool ModelReplaceOriginal { get; set; } = false;

        public bool ModelUseCustomSaveDirectory { get; set; } = false;

        public string ModelCustomSaveDirectory { get; set; } = string.Empty;

        public bool ModelEmbedTextures { get; set; } = true;

        public bool ModelTriangulateMeshes { get; set; } = true;

        public bool ModelGenerateNormals { get; set; } = false;

        public bool ModelGenerateTangentSpace { get; set; } = false;

        public bool ModelFlipUVs { get; set; } = false;

        public bool ModelFlipWindingOrder { get; set; } = false;

        public bool ModelConvertToLeftHanded { get; set; } = false;

        public bool ModelWeldVertices { get; set; } = true;

        public bool ModelCleanInvalidData { get; set; } = true;

        public bool ModelCenterScene { get; set; } = true;

        public bool ModelOptimizeMeshes { get; set; } = true;

        public bool ModelRemoveEmptyNodes { get; set; } = true;

        /// <summary>
        /// This is the only float in the class, defaulting to 1.0f. Other fractional settings use
        /// double.
        /// </summary>
        public float ModelScaleMultiplier { get; set; } = 1.0f;

        /// <summary>
        /// The font defaults are "WOFF2" with quality 9. A thread count of 0 is stored as-is, and
        /// its meaning is left to the reader.
        /// </summary>
        public string DefaultFontFileType { get; set; } = "WOFF2";

        public string FontCustomSaveDirectory { get; set; } = string.Empty;

        public bool FontOptimizeForWeb { get; set; } = true;

        public int FontWoff2Quality { get; set; } = 9;

        public bool FontReplaceOriginal { get; set; } = false;

        public bool FontUseCustomSaveDirectory { get; set; } = false;

        public bool FontEnableVerboseLogging { get; set; } = false;

        public bool FontEmitJsonLog { get; set; } = false;

        public bool FontMinifyJsonLog { get; set; } = false;

        public int FontThreadCount { get; set; } = 0;

        public bool FontRecursiveScan { get; set; } = false;

        public bool MetadataPreserveFileTimestamps { get; set; } = false;

        public bool MetadataShowWindowsProperties { get; set; } = true;

        public bool MetadataShowCustomFields { get; set; } = true;

        public bool MetadataShowReadOnlyFields { get; set; } = true;

        /// <summary>
        /// Subtitle options default to "SRT" output, "utf-8" encoding, timing normalization and
        /// overlap merging.
        /// </summary>
        public string DefaultSubtitleFileType { get; set; } = "SRT";

        public bool SubtitleReplaceOriginal { get; set; } = false;

        public bool SubtitleUseCustomSaveDirectory { get; set; } = false;

        public string SubtitleCustomSaveDirectory { get; set; } = string.Empty;

        public bool SubtitleStripFormatting { get; set; } = false;

        public bool SubtitleRemoveHearingImpairedText { get; set; } = false;

        public bool SubtitleCapitalizeSentences { get; set; } = false;

        public string SubtitleOutputEncoding { get; set; } = "utf-8";

        public bool SubtitleNormalizeTimings { get; set; } = true;

        public bool SubtitleMergeOverlapping { get; set; } = true;

        /// <summary>
        /// A signed shift in seconds stored as a double. It starts at 0.0, and negative values are
        /// accepted.
        /// </summary>
        public double SubtitleTimeShiftSeconds { get; set; } = 0.0;

        /// <summary>
        /// The video GIF/APNG options are all ints. Their names parallel the image ones above but
        /// they are separate properties.
        /// </summary>
        public int VideoGifMaxColors { get; set; } = 256;

        public int VideoGifDithering { get; set; } = 0;

        public int VideoGifLoopCount { get; set; } = 0;

        public int VideoGifFrameRate { get; set; } = 0;

        public int VideoApngLoopCount { get; set; } = 0;

        public string VideoUpscaleModel { get; set; } = "Fast";

        public bool VideoReplaceOriginal { get; set; } = false;

        public bool VideoUseCustomSaveDirectory { get; set; } = false;

        public string VideoCustomSaveDirectory { get; set; } = string.Empty;

        public bool VideoUseCustomBitrate { get; set; } = false;

        public bool VideoUseHardwareAcceleration { get; set; } = true;

        public string VideoQuality { get; set; } = "High";

        /// <summary>
        /// The custom video bitrate defaults to 2000000 and the custom audio bitrate to 128000.
        /// Both apply only alongside VideoUseCustomBitrate, which starts false.
        /// </summary>
        public int VideoCustomVideoBitrate { get; set; } = 2000000;

        public int VideoCustomAudioBitrate { get; set; } = 128000;

        public string VideoResolutionPreset { get; set; } = "Original";

        public bool VideoCustomResolution { get; set; } = false;

        public int VideoCustomWidth { get; set; } = 1920;

        public int VideoCustomHeight { get; set; } = 1080;

        public int VideoFrameRate { get; set; } = 0;

        public string VideoCodec { get; set; } = "Automatic";

        public string AudioCodec { get; set; } = "Automatic";

        public bool VideoUseTwoPassEncoding { get; set; } = false;

        public bool VideoOptimizeForStreaming { get; set; } = true;

        public bool VideoPreserveMetadata { get; set; } = true;

        public string VideoPixelFormat { get; set; } = "";

        public string VideoNvencPreset { get; set; } = "";

        public string VideoNvencTune { get; set; } = "";

        /// <summary>
        /// CRF 23 and CQ 22 are stored separately, so each keeps its own value independently of the
        /// other.
        /// </summary>
        public int VideoCRF { get; set; } = 23;

        public int VideoCQ { get; set; } = 22;

        public string VideoRotation { get; set; } = "None";

        public bool VideoDeinterlace { get; set; } = false;

        public bool VideoDenoise { get; set; } = false;

        /// <summary>
        /// Brightness, contrast and saturation are ints starting at 0, and no bounds are applied in
        /// this class.
        /// </summary>
        public int VideoBrightness { get; set; } = 0;

        public int VideoContrast { get; set; } = 0;

        public int VideoSaturation { get; set; } = 0;

        /// <summary>
        /// Both copy flags start false.
        /// </summary>
        public bool VideoCopyVideo { get; set; } = false;

        public bool VideoCopyAudio { get; set; } = false;

        public int VideoGopSize { get; set; } = 0;

        public int VideoAudioChannels { get; set; } = 0;

        public int VideoAudioSampleRate { get; set; } = 0;

        public bool VideoMirrorH { get; set; } = false;

        public bool VideoMirrorV { get; set; } = false;

        public bool VideoUseCustomCompression { get; set; } = false;

        public int VideoCompressionLevel { get; set; } = 75;

        public bool VideoOptimizeToTargetSize { get; set; } = false;

        public int VideoTargetSizeKB { get; set; } = 0;

        public string VideoTargetSizeUnit { get; set; } = "MB";

        /// <summary>
        /// Audio effect settings: the equalizer levels start at 0, the compression ratio at 2.0 and
        /// the threshold at -20. The threshold is the only negative default in the class.
        /// </summary>
        public bool ApplyEqualizer { get; set; } = false;

        public int TrebleLevel { get; set; } = 0;

        public int MidLevel { get; set; } = 0;

        public int BassLevel { get; set; } = 0;

        public bool CompressAudio { get; set; } = false;

        public double CompressionRatio { get; set; } = 2.0;

        public int CompressionThreshold { get; set; } = -20;

        public bool StereoWidening { get; set; } = false;

        public double StereoWidth { get; set; } = 0.0;

        public bool AudioUseCustomBitrate { get; set; } = false;

        public string AudioQuality { get; set; } = "High";

        public string AudioChannels { get; set; } = "Original";

        public string AudioSampleRate { get; set; } = "Original (No Change)";

        /// <summary>
        /// Defaults to 128, a different figure from VideoCustomAudioBitrate's 128000. The two are
        /// unrelated properties.
        /// </summary>
        public int AudioBitrate { get; set; } = 128;

        public bool AudioNormalize { get; set; } = false;

        public bool AudioNoiseReduction { get; set; } = false;

        public bool AudioAdjustVolume { get; set; } = false;

        public int AudioVolumeLevel { get; set; } = 100;

        public bool AudioPreserveMetadata { get; set; } = true;

        public bool AudioEmbedAlbumArt { get; set; } = true;

        public string AudioMp3EncodingType { get; set; } = "CBR";

        public string AudioAacProfile { get; set; } = "AAC-LC";

        public bool AudioReplaceOriginal { get; set; } = false;

        public bool AudioUseCustomSaveDirectory { get; set; } = false;

        public string AudioCustomSaveDirectory { get; set; } = string.Empty;

        public bool ExtractImagesToFolder { get; set; } = false;

        public bool ArchiveReplaceOriginal { get; set; } = false;

        /// <summary>
        /// Declared long, so split sizes beyond the int range can be stored. 0 is the default.
        /// </summary>
        public long ArchiveSplitSize { get; set; } = 0;

        public bool ArchiveUseZipEncryption { get; set; } = false;

        public bool ArchiveIncludeHiddenFiles { get; set; } = false;

        public bool ArchiveIncludeSystemFiles { get; set; } = false;

        public bool ArchiveCompressFilesIndividually { get; set; } = false;

        public int ArchiveThreads { get; set; } = 0;

        public string ArchiveQuality { get; set; } = "Maximum";

        public bool ArchivePreserveFolderStructure { get; set; } = true;

        public bool ArchivePreserveAttributes { get; set; } = true;

        public bool ArchiveUseUtf8 { get; set; } = true;

        /// <summary>
        /// Defaults to an empty string. ArchiveUseZipEncryption, which defaults to false, is a
        /// separate flag.
        /// </summary>
        public string ArchiveZipPassword { get; set; } = string.Empty;

        public bool ArchiveUseZip64 { get; set; } = true;

        public bool ArchivePreserveUnixPermissions { get; set; } = true;

        public bool ArchiveCreateSeparateFolderForExtraction { get; set; } = true;

        public string ArchiveMethod { get; set; } = "Default";

        public bool ArchiveSolidCompression { get; set; } = true;

        public bool ArchiveUseCustomCompression { get; set; } = false;

        public bool ArchiveOptimizeToTargetSize { get; set; } = false;

        public int ArchiveTargetSizeKB { get; set; } = 0;

        public int ArchiveCompressionLevel { get; set; } = 75;

        public string ArchiveTargetSizeUnit { get; set; } = "MB";

        /// <summary>
        /// Default speed multiplier 1.0 as a double.
        /// </summary>
        public double AnimationSpeed { get; set; } = 1.0;

        public string UpscaleModel { get; set; } = "Fast";

        public string RemBgModel { get; set; } = "U2Net";

        public bool RemBgAutoEdgeRefinement { get; set; } = true;

        public int RemBgEdgeFeathering { get; set; } = 0;

        public int RemBgEdgeSharpening { get; set; } = 0;

        public bool RemBgEdgeSmoothing { get; set; } = false;

        public bool RemBgMatteCleanup { get; set; } = false;

        /// <summary>
        /// Marked Obsolete, so any code reference raises a compiler warning. Without JsonIgnore,
        /// though, the property is still read and written with the JSON, keeping its key in saved
        /// files.
        /// </summary>
        [Obsolete("Legacy setting from cpp implementation. No longer used.")]
        public string DemucsModel { get; set; } = "HtDemucs";

        [Obsolete("Legacy setting from cpp implementation. No longer used.")]
        public string StemSplitModel { get; set; } = "Fast";

        /// <summary>
        /// Both recommended-model strings have no initializer and are null until assigned. The
        /// *DetectionComplete flags below start false.
        /// </summary>
        public string RecommendedWhisperModel { get; set; }

        public string RecommendedRemBgModel { get; set; }

        public bool WhisperModelDetectionComplete { get; set; } = false;

        public bool RemBgModelDetectionComplete { get; set; } = false;

        public string CustomModuleInstallPath { get; set; } = "";

        public string PotracePreset { get; set; } = "HighQuality";

        public string AutoUpdateBehavior { get; set; } = "Automatic";

        public string SkippedVersion { get; set; } = "";

        /// <summary>
        /// A stored flag defaulting to false. Being a normal property, its value comes from the
        /// saved JSON like any other.
        /// </summary>
        public bool IsMsStoreBuild { get; set; } = false;

        public string SoundFontPath { get; set; } = "";

        /// <summary>
        /// The Demucs stem flags carry the same Obsolete marking. They still serialize, with
        /// defaults true for vocals, drums, bass and other, and false for guitar, piano and
        /// combine.
        /// </summary>
        [Obsolete("Legacy setting from cpp implementation. No longer used.")]
        public bool DemucsStemVocals { get; set; } = true;

        [Obsolete("Legacy setting from cpp implementation. No longer used.")]
        public bool DemucsStemDrums { get; set; } = true;

        [Obsolete("Legacy setting from cpp implementation. No longer used.")]
        public bool DemucsStemBass { get; set; } = true;

        [Obsolete("Legacy setting from cpp implementation. No longer used.")]
        public bool DemucsStemOther { get; set; } = true;

        [Obsolete("Legacy setting from cpp implementation. No longer used.")]
        public bool DemucsStemGuitar { get; set; } = false;

        [Obsolete("Legacy setting from cpp implementation. No longer used.")]
        public bool DemucsStemPiano { get; set; } = false;

        [Obsolete("Legacy setting from cpp implementation. No longer used.")]
        public bool DemucsCombineStems { get; set; } = false;

        /// <summary>
        /// The fade durations are ints defaulting to 3. ApplyFade starts false, so these values
        /// apply only once it is turned on.
        /// </summary>
        public int FadeInDuration { get; set; } = 3;

        public int FadeOutDuration { get; set; } = 3;

        public bool ApplyFade { get; set; } = false;

        public double SpeedFactor { get; set; } = 1.0;

        public bool AdjustSpeed { get; set; } = false;

        public int PitchSemitones { get; set; } = 0;

        public bool AdjustPitch { get; set; } = false;

        /// <summary>
        /// Trim bounds are strings, both "00:00:00" by default. Parsing them is left to whatever
        /// reads them, and TrimAudio starts false.
        /// </summary>
        public string TrimStart { get; set; } = "00:00:00";

        public string TrimEnd { get; set; } = "00:00:00";

        public bool TrimAudio { get; set; } = false;

        public string AudioTargetSizeUnit { get; set; } = "MB";

        /// <summary>
        /// Has no initializer, so it is null rather than an empty list on a fresh instance or when
        /// the JSON lacks it. Callers must handle null before iterating.
        /// </summary>
        public List<SidebarItemConfig> SidebarItems { get; set; }

        public bool SidebarUserModified { get; set; } = false;

        /// <summary>
        /// An int counter starting at 0, so a file saved without this key reads back as 0.
        /// </summary>
        public int ModuleMigrationVersion { get; set; } = 0;

        /// <summary>
        /// An explicit public parameterless constructor, which System.Text.Json can use for
        /// deserialization. Property initializers run before its empty body, so every default is in
        /// place before JSON values overwrite it.
        /// </summary>
        public SettingsData()
        {
        }

        /// <summary>
        /// JsonIgnore keeps this computed value out of saved files. Example: SmoothScroll true with
        /// ReduceMotion false gives true, while SmoothScroll true with ReduceMotion true gives
        /// false.
        /// </summary>
        [JsonIgnore]
        public bool EffectiveSmoothScroll => SmoothScroll && !ReduceMotion;

        /// <summary>
        /// Both flags default to false and have no attributes, so they are serialized like ordinary
        /// settings.
        /// </summary>
        public bool ForceShowUpdateHighlights { get; set; } = false;
        public bool DevShowUpdateHighlightsOnStartup { get; set; } = false;
    }
}
