/*
 * Builds the CLI's help catalog of conversion options, grouped into topics such as video, audio,
 * image and tools. A fixed static table describes each topic: its options type, essential option
 * names, example command lines, alias overrides, property names to hide, and hand-written
 * descriptors. GetDescriptors reflects over the topic's options type, skipping hidden and
 * read-only properties. For each remaining property it uses a hand-written descriptor if one
 * exists, or else builds one from the property's type and the default value read from a freshly
 * constructed instance. It then lays every hand-written descriptor over the result and sorts
 * essentials first. GetTopics and GetAdvancedOptionGroups only read the static tables, and every
 * call rebuilds its arrays and reflection results without caching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Selmelia.Modules;
using Selmelia.Utilities;
using Selmelia.Views;

namespace Selmelia.CLI;

/// <summary>
/// Stateless static lookup over two read-only tables. Every topic lookup by key ignores case, so
/// "Video", "video" and "VIDEO" all resolve to the same topic.
/// </summary>
internal static class CliOptionCatalog
{
    /// <summary>
    /// Sets the order in which topics are listed by GetTopics and GetAdvancedOptionGroups. A key
    /// here with no entry in Topics is silently skipped. A Topics entry missing from this array can
    /// still be found through TryGetTopic, but it never appears in those listings.
    /// </summary>
    private static readonly string[] TopicOrder =
    {
        "video",
        "audio",
        "image",
        "document",
        "ebook",
        "archive",
        "font",
        "model",
        "subtitle",
        "tools"
    };

    /// <summary>
    /// Topic table keyed case-insensitively. Each entry pairs a key and display name with a
    /// summary, the options type to reflect over (null for tools), and several name lists. Alias
    /// overrides map an alias to a CLR property name. Hidden names are compared with reflected
    /// property names, which is why they are written with nameof. Manual descriptors are keyed by
    /// the canonical option name they stand for. A property is often hidden while a manual
    /// descriptor exposes it under a shorter name: video's CompressionLevelCustom is hidden and
    /// appears as "compress".
    /// </summary>
    private static readonly Dictionary<string, CliOptionTopic> Topics =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["video"] = new CliOptionTopic(
                "video",
                "Video",
                "Codec, bitrate, resize, filter, GIF/APNG, and target-size options for video conversions.",
                typeof(VideoConversionOptions),
                essentialOptionNames: new[]
                {
                    "quality",
                    "videoBitrate",
                    "audioBitrate",
                    "videoCodec",
                    "audioCodec",
                    "resolution",
                    "width",
                    "height",
                    "frameRate",
                    "compress",
                    "optimizeToTargetSize",
                    "targetSizeKB",
                    "targetSizeUnit",
                    "useHardwareAcceleration",
                    "useTwoPassEncoding",
                    "copyVideo",
                    "copyAudio",
                    "preserveMetadata",
                    "deinterlace",
                    "denoise"
                },
                examples: new[]
                {
                    "Selmelia-CLI.exe convert --input \"clip.mov\" --output-format mp4 --video-codec h264 --audio-codec aac --quality high",
                    "Selmelia-CLI.exe convert --input \"clip.mp4\" --output-format webm --compress 82 --frame-rate 30",
                    "Selmelia-CLI.exe convert --input \"clip.mp4\" --output-format gif --resolution hd --gif-frame-rate 12 --gif-max-colors 128"
                },
                aliasOverrides: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = nameof(VideoConversionOptions.CompressionLevelCustom),
                    ["resolution"] = nameof(VideoConversionOptions.ResolutionPreset)
                },
                hiddenPropertyNames: new[]
                {
                    nameof(VideoConversionOptions.ReplaceOriginal),
                    nameof(VideoConversionOptions.UseCustomSaveDirectory),
                    nameof(VideoConversionOptions.CustomSaveDirectory),
                    nameof(VideoConversionOptions.ErrorTolerantMode),
                    nameof(VideoConversionOptions.CompressionLevelCustom),
                    nameof(VideoConversionOptions.ResolutionPreset),
                    nameof(VideoConversionOptions.CustomResolution),
                    nameof(VideoConversionOptions.UseCustomBitrate)
                },
                manualDescriptors: new Dictionary<string, CliOptionDescriptor>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = Descriptor("compress", "<0-100>", "Set custom compression strength as a percentage.", "Video", "compression-level", "compression-level-custom"),
                    ["resolution"] = Descriptor("resolution", "<preset>", "Choose a preset resolution such as Original, SD, HD, FullHD, QHD, or UHD.", "Video", "resolution-preset")
                }),
            ["audio"] = new CliOptionTopic(
                "audio",
                "Audio",
                "Bitrate, channels, filters, trimming, fades, pitch/speed, and target-size controls for audio conversions.",
                typeof(AudioConversionOptions),
                essentialOptionNames: new[]
                {
                    "quality",
                    "bitrate",
                    "sampleRate",
                    "channels",
                    "normalizeAudio",
                    "applyNoiseReduction",
                    "adjustVolume",
                    "volumeLevel",
                    "trimAudio",
                    "trimStart",
                    "trimEnd",
                    "applyFade",
                    "fadeInDuration",
                    "fadeOutDuration",
                    "adjustSpeed",
                    "speedFactor",
                    "adjustPitch",
                    "pitchSemitones",
                    "applyEqualizer",
                    "bassLevel",
                    "midLevel",
                    "trebleLevel",
                    "compress",
                    "optimizeToTargetSize",
                    "targetSizeKB",
                    "targetSizeUnit",
                    "preserveMetadata",
                    "embedAlbumArt",
                    "soundFontPath",
                    "extraArgs"
                },
                examples: new[]
                {
                    "Selmelia-CLI.exe convert --input \"song.wav\" --output-format mp3 --bitrate 320 --preserve-metadata true",
                    "Selmelia-CLI.exe convert --input \"podcast.wav\" --output-format opus --normalize-audio true --compress 70",
                    "Selmelia-CLI.exe convert --input \"mix.flac\" --output-format m4a --trim-audio true --trim-start 00:00:15 --trim-end 00:03:20"
                },
                aliasOverrides: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = nameof(AudioConversionOptions.CompressionLevel)
                },
                hiddenPropertyNames: new[]
                {
                    nameof(AudioConversionOptions.ReplaceOriginal),
                    nameof(AudioConversionOptions.UseCustomSaveDirectory),
                    nameof(AudioConversionOptions.CustomSaveDirectory),
                    nameof(AudioConversionOptions.CompressionLevel),
                    nameof(AudioConversionOptions.UseCustomBitrate)
                },
                manualDescriptors: new Dictionary<string, CliOptionDescriptor>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = Descriptor("compress", "<0-100>", "Set custom compression strength as a percentage.", "Audio", "compression-level")
                }),
            ["image"] = new CliOptionTopic(
                "image",
                "Image",
                "Compression, resize, color, HDR, vector rasterization, GIF/APNG, and ICO options for image conversions.",
                typeof(ImageConversionOptions),
                essentialOptionNames: new[]
                {
                    "quality",
                    "compress",
                    "optimization",
                    "resize",
                    "customWidth",
                    "customHeight",
                    "maxDimension",
                    "resizePercentage",
                    "scaleFilter",
                    "colorMode",
                    "preserveMetadata",
                    "applySharpen",
                    "enableTransparency",
                    "vectorDpi",
                    "vectorExportAreaDrawing",
                    "vectorPlainSvg",
                    "ddsCompression",
                    "ddsGenerateMipmaps",
                    "ddsResizeToPowerOfTwo",
                    "gameReadyDds",
                    "enableHdrProcessing",
                    "hdrToneMapping",
                    "hdrOutput",
                    "gifDithering",
                    "gifMaxColors",
                    "gifLoopCount",
                    "apngPlays",
                    "icoSizes",
                    "icoUseBmpForSmallSizes",
                    "optimizeToTargetSize",
                    "targetSizeKB",
                    "targetSizeUnit"
                },
                examples: new[]
                {
                    "Selmelia-CLI.exe convert --input \"photo.png\" --output-format jpg --compress 88 --preserve-metadata false",
                    "Selmelia-CLI.exe convert --input \"texture.png\" --output-format dds --game-ready-dds",
                    "Selmelia-CLI.exe convert --input \"logo.svg\" --output-format png --vector-dpi 600 --vector-plain-svg true",
                    "Selmelia-CLI.exe convert --input \"app.png\" --output-format ico --ico-sizes 16,32,48,256"
                },
                aliasOverrides: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = nameof(ImageConversionOptions.CompressionLevel),
                    ["apngLoopCount"] = nameof(ImageConversionOptions.ApngPlays),
                    ["ddsCompression"] = nameof(ImageConversionOptions.DdsCompressionFormat),
                    ["ddsResizePowerOfTwo"] = nameof(ImageConversionOptions.DdsResizeToPowerOfTwo),
                    ["gameReadyDds"] = nameof(ImageConversionOptions.DdsGameReadyPreset)
                },
                hiddenPropertyNames: new[]
                {
                    nameof(ImageConversionOptions.ReplaceOriginal),
                    nameof(ImageConversionOptions.UseCustomSaveDirectory),
                    nameof(ImageConversionOptions.CustomSaveDirectory),
                    nameof(ImageConversionOptions.CompressionLevel),
                    nameof(ImageConversionOptions.IcoSize16),
                    nameof(ImageConversionOptions.IcoSize20),
                    nameof(ImageConversionOptions.IcoSize24),
                    nameof(ImageConversionOptions.IcoSize32),
                    nameof(ImageConversionOptions.IcoSize40),
                    nameof(ImageConversionOptions.IcoSize48),
                    nameof(ImageConversionOptions.IcoSize64),
                    nameof(ImageConversionOptions.IcoSize128),
                    nameof(ImageConversionOptions.IcoSize256)
                },
                manualDescriptors: new Dictionary<string, CliOptionDescriptor>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = Descriptor("compress", "<0-100>", "Set custom compression strength as a percentage.", "Image", "compression-level"),
                    ["ddsCompression"] = Descriptor("ddsCompression", "<Auto|Dxt1|Dxt5|Bc7|Uncompressed>", "Set DDS compression format.", "Image", "dds-compression-format"),
                    ["gameReadyDds"] = Descriptor("gameReadyDds", null, "Use game-ready DDS defaults: Auto compression, mipmaps, and power-of-two resize.", "Image", "dds-game-ready-preset"),
                    ["icoSizes"] = Descriptor("icoSizes", "<sizes>", "Comma-separated icon sizes to include, for example: 16,32,48,256.", "Image")
                }),
            ["document"] = new CliOptionTopic(
                "document",
                "Document",
                "Layout, OCR, metadata, security, PDF tuning, text extraction, and office-specific controls for document conversions.",
                typeof(ConversionOptions),
                essentialOptionNames: new[]
                {
                    "quality",
                    "layout",
                    "fonts",
                    "preserveHyperlinks",
                    "optimizeImages",
                    "compression",
                    "compress",
                    "preserveMetadata",
                    "title",
                    "author",
                    "subject",
                    "keywords",
                    "useOCR",
                    "ocrLanguageGroup",
                    "ocrAccuracyLevel",
                    "ocrOutput",
                    "ocrConfidenceThreshold",
                    "pageRange",
                    "pageRangeStart",
                    "pageRangeEnd",
                    "specificPages",
                    "pdfStandard",
                    "pdfLinearize",
                    "enablePdfBookmarks",
                    "optimizeForWeb",
                    "flattenPdfLayers",
                    "generateTaggedPdf",
                    "documentColorSpace",
                    "imageDpi",
                    "customImageDpi",
                    "imageQuality",
                    "convertImagesToGrayscale",
                    "wordPreserveFormatting",
                    "processAllSheets",
                    "selectedSheetNames",
                    "extractImagesToFolder",
                    "imageExtractionPath",
                    "password",
                    "ownerPassword",
                    "encryption",
                    "allowPrinting",
                    "allowCopying",
                    "allowModifying",
                    "allowAnnotations"
                },
                examples: new[]
                {
                    "Selmelia-CLI.exe convert --input \"report.docx\" --output-format pdf --layout preserve --enable-pdf-bookmarks true",
                    "Selmelia-CLI.exe convert --input \"scan.pdf\" --output-format docx --use-ocr true --ocr-language-group english --ocr-output both",
                    "Selmelia-CLI.exe convert --input \"slides.pptx\" --output-format pdf --compress 76 --title \"Quarterly Review\" --author \"Selmelia\""
                },
                aliasOverrides: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = nameof(ConversionOptions.CompressionLevelCustom),
                    ["title"] = nameof(ConversionOptions.DocumentTitle),
                    ["author"] = nameof(ConversionOptions.DocumentAuthor),
                    ["subject"] = nameof(ConversionOptions.DocumentSubject),
                    ["keywords"] = nameof(ConversionOptions.DocumentKeywords),
                    ["password"] = nameof(ConversionOptions.UserPassword),
                    ["ocrLanguageGroup"] = nameof(ConversionOptions.OcrLanguageGroupName)
                },
                hiddenPropertyNames: new[]
                {
                    nameof(ConversionOptions.ReplaceOriginal),
                    nameof(ConversionOptions.UseCustomSaveDirectory),
                    nameof(ConversionOptions.CustomSaveDirectory),
                    nameof(ConversionOptions.OverwriteExisting),
                    nameof(ConversionOptions.CompressionLevelCustom),
                    nameof(ConversionOptions.CustomMetadata),
                    nameof(ConversionOptions.OCREngine),
                    nameof(ConversionOptions.FileNaming),
                    nameof(ConversionOptions.NamingPrefix),
                    nameof(ConversionOptions.NamingSuffix),
                    nameof(ConversionOptions.CustomNamingPattern),
                    nameof(ConversionOptions.DuplicateFiles),
                    nameof(ConversionOptions.CreateSubfolders),
                    nameof(ConversionOptions.SubfolderPattern),
                    nameof(ConversionOptions.MaxThreads),
                    nameof(ConversionOptions.ShowProgressDetails)
                },
                manualDescriptors: new Dictionary<string, CliOptionDescriptor>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = Descriptor("compress", "<0-100>", "Set custom compression strength as a percentage.", "Document", "compression-level", "compression-level-custom"),
                    ["title"] = Descriptor("title", "<text>", "Set the document title metadata field.", "Document", "document-title"),
                    ["author"] = Descriptor("author", "<text>", "Set the document author metadata field.", "Document", "document-author"),
                    ["subject"] = Descriptor("subject", "<text>", "Set the document subject metadata field.", "Document", "document-subject"),
                    ["keywords"] = Descriptor("keywords", "<text>", "Set the document keywords metadata field.", "Document", "document-keywords"),
                    ["password"] = Descriptor("password", "<text>", "Set the user/open password for protected outputs.", "Document", "user-password"),
                    ["ocrLanguageGroup"] = Descriptor("ocrLanguageGroup", "<group>", "Select the OCR language group used by the ONNX OCR flow.", "Document", "ocr-language-group-name")
                }),
            ["ebook"] = new CliOptionTopic(
                "ebook",
                "eBook",
                "Calibre-backed layout, profile, typography, metadata, format-specific, and target-size options for eBook conversions.",
                typeof(EBookConversionOptions),
                essentialOptionNames: new[]
                {
                    "quality",
                    "layout",
                    "fonts",
                    "inputProfile",
                    "outputProfile",
                    "preserveHyperlinks",
                    "optimizeImages",
                    "embedFonts",
                    "addTOC",
                    "includeMeta",
                    "smartPunctuation",
                    "removeParagraphSpacing",
                    "baseFontSize",
                    "lineHeight",
                    "marginLeft",
                    "marginRight",
                    "marginTop",
                    "marginBottom",
                    "enableHeuristics",
                    "disableFontRescaling",
                    "keepLigatures",
                    "linearizeTables",
                    "epubVersion",
                    "epubInlineTOC",
                    "mobiFileType",
                    "pdfPageSize",
                    "pdfCustomSize",
                    "pdfAddPageNumbers",
                    "docxPageSize",
                    "chapterMark",
                    "title",
                    "authors",
                    "coverImagePath",
                    "compress",
                    "optimizeToTargetSize",
                    "targetSizeKB",
                    "targetSizeUnit"
                },
                examples: new[]
                {
                    "Selmelia-CLI.exe convert --input \"novel.docx\" --output-format epub --output-profile kindlepaperwhite --embed-fonts true",
                    "Selmelia-CLI.exe convert --input \"manual.pdf\" --output-format mobi --input-profile tablet --chapter-mark pagebreak",
                    "Selmelia-CLI.exe convert --input \"notes.html\" --output-format pdf --pdf-page-size letter --pdf-add-page-numbers true"
                },
                aliasOverrides: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = nameof(EBookConversionOptions.CompressionLevel),
                    ["inputProfile"] = nameof(EBookConversionOptions.DeviceInputProfile),
                    ["outputProfile"] = nameof(EBookConversionOptions.DeviceOutputProfile),
                    ["chapterMark"] = nameof(EBookConversionOptions.ChapterMarking)
                },
                hiddenPropertyNames: new[]
                {
                    nameof(EBookConversionOptions.ReplaceOriginal),
                    nameof(EBookConversionOptions.CustomSaveDirectory),
                    nameof(EBookConversionOptions.CompressionLevel),
                    nameof(EBookConversionOptions.DeviceInputProfile),
                    nameof(EBookConversionOptions.DeviceOutputProfile),
                    nameof(EBookConversionOptions.ChapterMarking),
                    nameof(EBookConversionOptions.AdditionalOptions)
                },
                manualDescriptors: new Dictionary<string, CliOptionDescriptor>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = Descriptor("compress", "<0-100>", "Set custom compression strength as a percentage.", "eBook", "compression-level"),
                    ["inputProfile"] = Descriptor("inputProfile", "<profile>", "Set the source/input device profile.", "eBook", "device-input-profile"),
                    ["outputProfile"] = Descriptor("outputProfile", "<profile>", "Set the destination/output device profile.", "eBook", "device-output-profile"),
                    ["chapterMark"] = Descriptor("chapterMark", "<mode>", "Control chapter separators such as None, PageBreak, Rule, or Both.", "eBook", "chapter-marking")
                }),
            ["archive"] = new CliOptionTopic(
                "archive",
                "Archive",
                "Compression, method, encryption, split-volume, metadata, and extraction controls for archive conversions.",
                typeof(ArchiveConversionOptions),
                essentialOptionNames: new[]
                {
                    "compression",
                    "compress",
                    "method",
                    "solidCompression",
                    "threadCount",
                    "compressFilesIndividually",
                    "password",
                    "strongEncryption",
                    "splitArchive",
                    "splitSize",
                    "preserveFolderStructure",
                    "preserveAttributes",
                    "useUtf8Encoding",
                    "useZip64",
                    "includeHiddenFiles",
                    "includeSystemFiles",
                    "preserveUnixPermissions",
                    "createSeparateFolderForExtraction",
                    "optimizeToTargetSize",
                    "targetSizeKB",
                    "targetSizeUnit"
                },
                examples: new[]
                {
                    "Selmelia-CLI.exe convert --input \"folder\" --tool compress-zip --compress 82",
                    "Selmelia-CLI.exe convert --input \"backup\" --tool compress-7z --method lzma2 --solid-compression true --thread-count 8",
                    "Selmelia-CLI.exe convert --input \"archive.tar\" --output-format 7z --password \"secret\" --strong-encryption true"
                },
                aliasOverrides: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = nameof(ArchiveConversionOptions.CompressionLevelCustom)
                },
                hiddenPropertyNames: new[]
                {
                    nameof(ArchiveConversionOptions.FileName),
                    nameof(ArchiveConversionOptions.FilePath),
                    nameof(ArchiveConversionOptions.FileExtension),
                    nameof(ArchiveConversionOptions.FileSize),
                    nameof(ArchiveConversionOptions.OriginalSize),
                    nameof(ArchiveConversionOptions.NewSize),
                    nameof(ArchiveConversionOptions.IsProcessed),
                    nameof(ArchiveConversionOptions.ReplaceOriginal),
                    nameof(ArchiveConversionOptions.CustomSaveDirectory),
                    nameof(ArchiveConversionOptions.CompressionLevelCustom)
                },
                manualDescriptors: new Dictionary<string, CliOptionDescriptor>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compress"] = Descriptor("compress", "<0-100>", "Set custom compression strength as a percentage.", "Archive", "compression-level-custom")
                }),
            ["font"] = new CliOptionTopic(
                "font",
                "Font",
                "Web optimization and fonttools execution settings for font conversions.",
                typeof(FontConversionOptions),
                essentialOptionNames: new[]
                {
                    "optimizeForWeb",
                    "woff2Quality",
                    "threadCount",
                    "recursiveScan",
                    "enableVerboseLogging",
                    "emitJsonLog",
                    "minifyJsonLog"
                },
                examples: new[]
                {
                    "Selmelia-CLI.exe convert --input \"brand.otf\" --output-format woff2 --optimize-for-web true --woff2-quality 9",
                    "Selmelia-CLI.exe convert --input \"fonts\" --output-format ttf --recursive-scan true"
                },
                aliasOverrides: null,
                hiddenPropertyNames: new[]
                {
                    nameof(FontConversionOptions.TargetFormat),
                    nameof(FontConversionOptions.ReplaceOriginal),
                    nameof(FontConversionOptions.UseCustomSaveDirectory),
                    nameof(FontConversionOptions.CustomSaveDirectory)
                },
                manualDescriptors: null),
            ["model"] = new CliOptionTopic(
                "model",
                "Model",
                "Mesh cleanup, handedness, UV, texture, and scene normalization options for 3D model conversions.",
                typeof(ModelConversionOptions),
                essentialOptionNames: new[]
                {
                    "embedTextures",
                    "generateNormals",
                    "generateTangentSpace",
                    "triangulateMeshes",
                    "weldVertices",
                    "cleanInvalidData",
                    "centerScene",
                    "flipUVs",
                    "flipWindingOrder",
                    "optimizeMeshes",
                    "removeEmptyNodes",
                    "convertToLeftHanded",
                    "scaleMultiplier"
                },
                examples: new[]
                {
                    "Selmelia-CLI.exe convert --input \"scene.fbx\" --output-format glb --embed-textures true --triangulate-meshes true",
                    "Selmelia-CLI.exe convert --input \"asset.obj\" --output-format usdz --scale-multiplier 0.01 --generate-normals true"
                },
                aliasOverrides: null,
                hiddenPropertyNames: new[]
                {
                    nameof(ModelConversionOptions.TargetFormat),
                    nameof(ModelConversionOptions.ReplaceOriginal),
                    nameof(ModelConversionOptions.UseCustomSaveDirectory),
                    nameof(ModelConversionOptions.CustomSaveDirectory)
                },
                manualDescriptors: null),
            ["subtitle"] = new CliOptionTopic(
                "subtitle",
                "Subtitle",
                "Timing cleanup, formatting cleanup, encoding, and hearing-impaired text controls for subtitle conversions.",
                typeof(SubtitleConversionOptions),
                essentialOptionNames: new[]
                {
                    "outputEncoding",
                    "normalizeTimings",
                    "mergeOverlapping",
                    "stripFormatting",
                    "removeHearingImpairedText",
                    "capitalizeSentences",
                    "timeShiftSeconds"
                },
                examples: new[]
                {
                    "Selmelia-CLI.exe convert --input \"captions.ass\" --output-format srt --strip-formatting true --remove-hearing-impaired-text true",
                    "Selmelia-CLI.exe convert --input \"captions.srt\" --output-format vtt --time-shift-seconds 1.5 --normalize-timings true"
                },
                aliasOverrides: null,
                hiddenPropertyNames: new[]
                {
                    nameof(SubtitleConversionOptions.TargetFormat),
                    nameof(SubtitleConversionOptions.ReplaceOriginal),
                    nameof(SubtitleConversionOptions.UseCustomSaveDirectory),
                    nameof(SubtitleConversionOptions.CustomSaveDirectory)
                },
                manualDescriptors: null),
            ["tools"] = new CliOptionTopic(
                "tools",
                "Tools",
                "Options for AI and helper tool workflows such as upscaling, background removal, Demucs, and RIFE.",
                null,
                essentialOptionNames: new[]
                {
                    "scale",
                    "model",
                    "feathering",
                    "sharpening",
                    "edgeSmoothing",
                    "matteCleanup",
                    "autoRefinement",
                    "stems",
                    "comfortMode"
                },
                examples: new[]
                {
                    "Selmelia-CLI.exe convert --input \"photo.png\" --tool upscale --scale 4 --model quality",
                    "Selmelia-CLI.exe convert --input \"portrait.png\" --tool rembg --model u2netp --feathering 3 --sharpening 15",
                    "Selmelia-CLI.exe convert --input \"track.wav\" --tool demucs --stems vocals,bass,drums --comfort-mode true",
                    "Selmelia-CLI.exe convert --input \"clip.mp4\" --tool rife --output-format mp4"
                },
                aliasOverrides: null,
                hiddenPropertyNames: null,
                manualDescriptors: new Dictionary<string, CliOptionDescriptor>(StringComparer.OrdinalIgnoreCase)
                {
                    ["scale"] = Descriptor("scale", "<2|4>", "Upscaler scale factor.", "Tools"),
                    ["model"] = Descriptor("model", "<name>", "Model name for tool workflows such as upscaler or background removal.", "Tools"),
                    ["feathering"] = Descriptor("feathering", "<pixels>", "Edge feathering for background removal.", "Tools"),
                    ["sharpening"] = Descriptor("sharpening", "<percent>", "Edge sharpening for background removal.", "Tools"),
                    ["edgeSmoothing"] = Descriptor("edgeSmoothing", null, "Enable edge smoothing for background removal.", "Tools"),
                    ["matteCleanup"] = Descriptor("matteCleanup", null, "Enable matte cleanup for background removal.", "Tools"),
                    ["autoRefinement"] = Descriptor("autoRefinement", null, "Enable automatic edge refinement for background removal.", "Tools"),
                    ["stems"] = Descriptor("stems", "<list>", "Comma-separated Demucs stem names such as vocals,bass,drums,other.", "Tools"),
                    ["comfortMode"] = Descriptor("comfortMode", null, "Use Demucs comfort mode for easier defaults.", "Tools")
                })
        };

    /// <summary>
    /// Looks up each key of TopicOrder in turn, so the result follows that array's order rather
    /// than the dictionary's. A new array is materialised on each call, so callers cannot alter the
    /// catalog through it.
    /// </summary>
    public static IReadOnlyList<CliOptionTopic> GetTopics()
        => TopicOrder
            .Where(Topics.ContainsKey)
            .Select(key => Topics[key])
            .ToArray();

    /// <summary>
    /// Resolves a topic key that the user typed. It returns false for null, empty or whitespace
    /// keys and for unknown keys. Surrounding whitespace is ignored, and case is ignored by the
    /// dictionary's comparer, so " Audio " finds the audio topic.
    /// </summary>
    public static bool TryGetTopic(string key, out CliOptionTopic topic)
    {
        // The out parameter must be assigned on every path, including the early false return.
        // Callers have to check the returned bool before using the topic.
        topic = null!;
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        // Trimming happens here, after the blank check, so the dictionary never sees padded keys.
        // On a miss TryGetValue leaves topic at its default of null, matching the early-return
        // path.
        return Topics.TryGetValue(key.Trim(), out topic!);
    }

    /// <summary>
    /// Returns the chosen topic's alias map. An unknown or blank key gives a new empty
    /// case-insensitive dictionary instead of null, so callers can look up aliases without a null
    /// check.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetAliases(string key)
    {
        return TryGetTopic(key, out var topic)
            ? topic.Aliases
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces the full, ordered option list for one topic. It merges descriptors generated from
    /// properties with the topic's hand-written ones, and the hand-written ones win on a name
    /// clash. An unknown key yields an empty array rather than an exception. Reflection and
    /// default-instance construction run afresh on every call.
    /// </summary>
    public static IReadOnlyList<CliOptionDescriptor> GetDescriptors(string key)
    {
        if (!TryGetTopic(key, out var topic))
        {
            return Array.Empty<CliOptionDescriptor>();
        }

        // Keyed by canonical name ignoring case, so a later write for the same option replaces an
        // earlier one rather than adding a duplicate. That is what lets the manual overlay below
        // take precedence.
        var descriptors = new Dictionary<string, CliOptionDescriptor>(StringComparer.OrdinalIgnoreCase);
        // A single default instance is built up front and shared by every property's description.
        // It is null when the topic has no options type or construction throws, and then
        // descriptions carry no "Default:" suffix.
        var defaults = CreateDefaultInstance(topic.OptionsType);

        // The tools topic has no options type, so this block is skipped and its descriptors come
        // only from the manual overlay.
        if (topic.OptionsType != null)
        {
            // Public instance properties include inherited public ones, so options declared on a
            // base options class also show up unless they are hidden.
            var properties = topic.OptionsType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var property in properties)
            {
                // Read-only properties are skipped because the CLI could never set them. Hidden
                // names are matched against the CLR property name, not the flag form.
                if (!property.CanWrite || topic.HiddenPropertyNames.Contains(property.Name))
                {
                    continue;
                }

                // The canonical key comes from turning the property name into flag form and then
                // normalizing it. The same derivation happens again inside BuildDescription for
                // the label. A property whose name normalizes to blank is dropped entirely.
                var canonicalName = CliCommandRegistry.NormalizeOptionName(CliCommandRegistry.ToFlagName(property.Name));
                if (string.IsNullOrWhiteSpace(canonicalName))
                {
                    continue;
                }

                // When a manual descriptor already exists under this canonical name,
                // reflection-based building is skipped for the property. The overlay loop below
                // would replace the generated entry anyway, so this mainly avoids needless work.
                if (topic.ManualDescriptors.TryGetValue(canonicalName, out var manualDescriptor))
                {
                    descriptors[canonicalName] = manualDescriptor;
                    continue;
                }

                // Gathers every alias-override key whose target is this property, ignoring case.
                // For example, image maps "ddsResizePowerOfTwo" to DdsResizeToPowerOfTwo, so that
                // property's generated descriptor lists "ddsResizePowerOfTwo" as an alias. Aliases
                // are taken as written in the table, not passed through flag normalization.
                var aliases = topic.Aliases
                    .Where(kvp => string.Equals(kvp.Value, property.Name, StringComparison.OrdinalIgnoreCase))
                    .Select(kvp => kvp.Key)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // The topic's display name, such as "Image", becomes the descriptor's category,
                // matching the category strings the manual descriptors use.
                descriptors[canonicalName] = BuildPropertyDescriptor(topic.DisplayName, canonicalName, property, defaults, aliases);
            }
        }

        // Every manual descriptor is written last under its own CanonicalName. This adds options
        // that have no backing property, such as "compress" or all the tools entries, and
        // overrides any generated descriptor with the same name. The table's dictionary keys are
        // not used here, so a key that differs from its descriptor's CanonicalName would have no
        // effect on placement.
        foreach (var manualDescriptor in topic.ManualDescriptors.Values)
        {
            descriptors[manualDescriptor.CanonicalName] = manualDescriptor;
        }

        // Sorting puts names on the topic's essential list first and everything else after, each
        // group alphabetical ignoring case. Essential names with no matching descriptor simply
        // play no part. For tools, where all nine options are essential, the order becomes
        // autoRefinement, comfortMode, edgeSmoothing, feathering, matteCleanup, model, scale,
        // sharpening, stems.
        return descriptors.Values
            .OrderBy(descriptor => topic.EssentialOptionNames.Contains(descriptor.CanonicalName, StringComparer.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(descriptor => descriptor.CanonicalName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Maps each listed topic key to its descriptor array for a full advanced-options dump. Only
    /// topics named in TopicOrder appear, and each call re-runs GetDescriptors for every topic.
    /// </summary>
    public static IReadOnlyDictionary<string, CliOptionDescriptor[]> GetAdvancedOptionGroups()
    {
        return GetTopics().ToDictionary(
            topic => topic.Key,
            topic => GetDescriptors(topic.Key).ToArray(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces the instance whose property values serve as documented defaults. It uses the type's
    /// parameterless constructor.
    /// </summary>
    private static object? CreateDefaultInstance(Type? optionsType)
    {
        if (optionsType == null)
        {
            return null;
        }

        // Any construction failure, such as a missing parameterless constructor or a throwing
        // constructor, is swallowed. Help output then lacks defaults instead of failing.
        try
        {
            return Activator.CreateInstance(optionsType);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns one reflected property into a descriptor carrying the hint, description, category and
    /// aliases.
    /// </summary>
    private static CliOptionDescriptor BuildPropertyDescriptor(
        string category,
        string canonicalName,
        PropertyInfo property,
        object? defaults,
        string[] aliases)
    {
        // Unwrapping Nullable<T> makes an int? property get the same "<number>" hint and
        // description as int. Its default, when not null, is read as the boxed underlying value.
        var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        var description = BuildDescription(property, propertyType, defaults);
        var valueHint = GetValueHint(propertyType);

        return new CliOptionDescriptor(canonicalName, valueHint, description, category, aliases);
    }

    /// <summary>
    /// Composes the help sentence from a label derived from the property name, with wording chosen
    /// by type. Checks run in the order bool, enum, List&lt;T&gt;, Dictionary&lt;string,string&gt;,
    /// then anything else. Only the bool, enum and fallback branches append a default value.
    /// </summary>
    private static string BuildDescription(PropertyInfo property, Type propertyType, object? defaults)
    {
        var fallback = CliCommandRegistry.PrettifyOptionName(
            CliCommandRegistry.NormalizeOptionName(CliCommandRegistry.ToFlagName(property.Name)));

        // Reads this property's value from the shared default instance. With no instance the
        // default is treated as null, so AppendDefault leaves the text unchanged.
        var defaultValue = defaults == null ? null : property.GetValue(defaults);
        if (propertyType == typeof(bool))
        {
            // Boolean options read as switches, so a bool defaulting to true becomes "Enable or
            // disable <label>. Default: true."
            return AppendDefault($"Enable or disable {fallback}.", defaultValue);
        }

        if (propertyType.IsEnum)
        {
            // Lists every member name of the enum, in the order of the members' underlying values,
            // so users see the exact accepted spellings.
            var values = string.Join(", ", Enum.GetNames(propertyType));
            return AppendDefault($"Set {fallback}. Allowed: {values}.", defaultValue);
        }

        if (TryGetListElementType(propertyType, out var elementType))
        {
            // Lists of int are described as numbers and all other element types as values.
            // Example: a List<int> property gives "Comma-separated numbers for <label>." with no
            // default, even when the default list has items.
            var itemHint = elementType == typeof(int) ? "numbers" : "values";
            return $"Comma-separated {itemHint} for {fallback}.";
        }

        // Only the exact closed type Dictionary<string,string> matches. Other dictionary types or
        // dictionary interfaces fall through to the generic "Set <label>." text.
        if (propertyType == typeof(Dictionary<string, string>))
        {
            return $"Comma-separated key=value pairs for {fallback}.";
        }

        return AppendDefault($"Set {fallback}.", defaultValue);
    }

    /// <summary>
    /// Returns the placeholder shown after the flag. Bool returns null, meaning the flag is shown
    /// with no value placeholder, the same convention the manual descriptors use for switches such
    /// as gameReadyDds.
    /// </summary>
    private static string? GetValueHint(Type propertyType)
    {
        if (propertyType == typeof(bool))
        {
            return null;
        }

        if (propertyType.IsEnum)
        {
            return "<value>";
        }

        // Only these five numeric types count as numbers. Others, such as short, byte or TimeSpan,
        // fall through to "<text>".
        if (propertyType == typeof(int) || propertyType == typeof(long) || propertyType == typeof(float) || propertyType == typeof(double) || propertyType == typeof(decimal))
        {
            return "<number>";
        }

        // Uses the same List<T> test as BuildDescription, so the hint and the "Comma-separated"
        // wording always agree.
        if (TryGetListElementType(propertyType, out _))
        {
            return "<list>";
        }

        if (propertyType == typeof(Dictionary<string, string>))
        {
            return "<pairs>";
        }

        return "<text>";
    }

    /// <summary>
    /// Recognises only the closed generic List&lt;T&gt;. Arrays, IList&lt;T&gt; and
    /// IEnumerable&lt;T&gt; return false and are treated as plain text. elementType is set to
    /// object up front because the out parameter must be assigned even on the false paths.
    /// </summary>
    private static bool TryGetListElementType(Type propertyType, out Type elementType)
    {
        elementType = typeof(object);
        if (!propertyType.IsGenericType)
        {
            return false;
        }

        if (propertyType.GetGenericTypeDefinition() != typeof(List<>))
        {
            return false;
        }

        elementType = propertyType.GetGenericArguments()[0];
        return true;
    }

    /// <summary>
    /// Adds a "Default: ..." sentence when the default value can be shown usefully. Null, blank
    /// strings and types that are not IFormattable add nothing.
    /// </summary>
    private static string AppendDefault(string description, object? defaultValue)
    {
        if (defaultValue == null)
        {
            return description;
        }

        if (defaultValue is string text)
        {
            // Whitespace-only string defaults are skipped, so a property defaulting to "" prints
            // no misleading "Default: ." text.
            return string.IsNullOrWhiteSpace(text) ? description : $"{description} Default: {text}.";
        }

        if (defaultValue is bool flag)
        {
            // Bool is handled explicitly so that it prints as lowercase "true" or "false",
            // matching how users type the value on the command line.
            return $"{description} Default: {flag.ToString().ToLowerInvariant()}.";
        }

        if (defaultValue is Enum)
        {
            // Enums are printed with ToString, which gives the member name, so the default matches
            // one of the names listed in "Allowed:".
            return $"{description} Default: {defaultValue}.";
        }

        if (defaultValue is IFormattable formattable)
        {
            // Numbers are formatted with the invariant culture, so a double default of 1.5 prints
            // as "1.5" even on a machine whose locale uses a comma decimal separator.
            return $"{description} Default: {formattable.ToString(null, CultureInfo.InvariantCulture)}.";
        }

        return description;
    }

    /// <summary>
    /// Shorthand used by the topic table. The params array collects any trailing alias strings:
    /// video's "compress" entry gets "compression-level" and "compression-level-custom", and a call
    /// with none gets an empty array.
    /// </summary>
    private static CliOptionDescriptor Descriptor(string canonicalName, string? valueHint, string description, string category, params string[] aliases)
        => new(canonicalName, valueHint, description, category, aliases);
}
