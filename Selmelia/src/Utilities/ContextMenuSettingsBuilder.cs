/*
 * Turns a SettingsData object into a flat string-keyed dictionary of options for one context-menu
 * conversion. BuildParameters is the only entry point. It checks the tool name first, then picks
 * one private builder by lower-cased category. Each builder reads the settings, writes into a
 * dictionary it has just created and returns it, so no state is shared and calls may come in any
 * order. Keys are either always written (mostly booleans) or written only when the setting differs
 * from a neutral value such as empty, "Original", "Auto", "Default", "None" or zero. A missing key
 * therefore means the neutral value was chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmelia.Utilities;

/// <summary>
/// Builds individual parameter dictionaries from Settings for context menu conversions.
/// Each category gets its own builder method to prevent cross-category leakage.
/// </summary>
internal static class ContextMenuSettingsBuilder
{
    /// <summary>
    /// Build parameters dictionary from settings for the specified category and format.
    /// </summary>
    public static Dictionary<string, object> BuildParameters(SettingsData settings,
        string category, string formatOrTool)
    {
        // A null settings object gives an empty dictionary instead of an exception, so the caller
        // gets no parameters at all.
        if (settings == null)
            return new Dictionary<string, object>();

        // Tool names take precedence over the category. A call with category "image" and tool
        // "upscale" returns only the upscale keys, and none of the image builder's keys.
        if (!string.IsNullOrEmpty(formatOrTool))
        {
            // Ordinal, case-insensitive comparison, so "Upscale" and "UPSCALE" both select this
            // branch.
            if (string.Equals(formatOrTool, "upscale", StringComparison.OrdinalIgnoreCase))
                return BuildUpscaleParameters(settings);

            if (string.Equals(formatOrTool, "rembg", StringComparison.OrdinalIgnoreCase))
                return BuildRembgParameters(settings);

            // These three tool names return an empty dictionary before the category switch is
            // reached. A "compress-zip" call with category "archive" therefore gets none of the
            // archive builder's keys.
            if (string.Equals(formatOrTool, "compress-zip", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(formatOrTool, "compress-7z", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(formatOrTool, "compress-targz", StringComparison.OrdinalIgnoreCase))
                return new Dictionary<string, object>();
        }

        // A null category becomes an empty string, which falls through to the default arm.
        // Invariant lower-casing lets "Video" match "video".
        var cat = category?.ToLowerInvariant() ?? "";

        // An unrecognised category yields an empty dictionary. Every arm returns a new instance,
        // so a caller may change the result without affecting later calls.
        return cat switch
        {
            "image" => BuildImageParameters(settings),
            "video" => BuildVideoParameters(settings),
            "audio" => BuildAudioParameters(settings),
            "document" => BuildDocumentParameters(settings),
            "ebook" => BuildEBookParameters(settings),
            "archive" => BuildArchiveParameters(settings),
            "font" => BuildFontParameters(settings),
            "model" => BuildModelParameters(settings),
            "subtitle" => BuildSubtitleParameters(settings),
            _ => new Dictionary<string, object>()
        };
    }

    /// <summary>
    /// Returns at most one key. With an empty or null UpscaleModel the dictionary is empty.
    /// </summary>
    private static Dictionary<string, object> BuildUpscaleParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(s.UpscaleModel))
            p["model"] = s.UpscaleModel;
        return p;
    }

    /// <summary>
    /// The same "model" key as the upscale builder is used here, but filled from the
    /// background-removal model setting.
    /// </summary>
    private static Dictionary<string, object> BuildRembgParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(s.RemBgModel))
            p["model"] = s.RemBgModel;
        // autoRefinement, edgeSmoothing and matteCleanup are always written. Feathering and
        // sharpening are written only when positive, so zero or negative values leave those keys
        // out.
        p["autoRefinement"] = s.RemBgAutoEdgeRefinement;
        if (s.RemBgEdgeFeathering > 0)
            p["feathering"] = s.RemBgEdgeFeathering;
        if (s.RemBgEdgeSharpening > 0)
            p["sharpening"] = s.RemBgEdgeSharpening;
        p["edgeSmoothing"] = s.RemBgEdgeSmoothing;
        p["matteCleanup"] = s.RemBgMatteCleanup;
        return p;
    }

    /// <summary>
    /// Groups its keys by output feature. Values that are always written are sent even when the
    /// target format does not use them, for example GIF or DDS keys on a PNG conversion.
    /// </summary>
    private static Dictionary<string, object> BuildImageParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();

        // --- General encoding ---
        if (!string.IsNullOrEmpty(s.DefaultImageQuality))
            p["quality"] = s.DefaultImageQuality;
        p["preserveMetadata"] = s.PreserveImageMetadata; // always send
        p["applySharpen"] = s.ApplyImageSharpen; // always send
        p["enableTransparency"] = s.EnableImageTransparency; // always send
        p["highColorFidelity"] = s.ImageHighColorFidelity; // always send

        // Compression level is only sent when the user has turned on the custom compression override.
        if (s.UseCustomImageCompression)
            p["compressionLevel"] = s.ImageCompressionLevel;

        // --- Resize ---
        if (!string.IsNullOrEmpty(s.DefaultImageResizeMode) &&
            !s.DefaultImageResizeMode.Equals("Original", StringComparison.OrdinalIgnoreCase))
        {
            // Dimension keys are read only inside this branch. With mode "Original" a non-zero
            // custom width is ignored. Example: mode "Fit", width 800, height 0, max 0, percentage
            // 100 gives resize=Fit and customWidth=800 only.
            p["resize"] = s.DefaultImageResizeMode;
            if (s.ImageCustomWidth > 0) p["customWidth"] = s.ImageCustomWidth;
            if (s.ImageCustomHeight > 0) p["customHeight"] = s.ImageCustomHeight;
            if (s.ImageMaxDimension > 0) p["maxDimension"] = s.ImageMaxDimension;
            // 100 percent counts as unchanged and is left out, so 50 is sent but 100 is not.
            if (s.ImageResizePercentage != 100) p["resizePercentage"] = s.ImageResizePercentage;
        }
        // The filter check does not depend on the resize mode. The filter is sent even when the
        // mode is "Original", unless it is "Auto".
        if (!string.IsNullOrEmpty(s.ImageResizeFilter) &&
            !s.ImageResizeFilter.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            p["scaleFilter"] = s.ImageResizeFilter;

        // --- Color ---
        if (!string.IsNullOrEmpty(s.DefaultImageColorMode) &&
            !s.DefaultImageColorMode.Equals("KeepOriginal", StringComparison.OrdinalIgnoreCase))
            p["colorMode"] = s.DefaultImageColorMode;

        // --- GIF ---
        if (!string.IsNullOrEmpty(s.ImageGifDithering))
            p["gifDithering"] = s.ImageGifDithering;
        // Both GIF numbers are always sent, including zero, unlike the dithering string above,
        // which is skipped when empty.
        p["gifMaxColors"] = s.ImageGifMaxColors;
        p["gifLoopCount"] = s.ImageGifLoopCount;

        // --- APNG ---
        p["apngPlays"] = s.ImageApngPlays;

        // --- HDR ---
        p["enableHdrProcessing"] = s.ImageEnableHdrProcessing;
        if (!string.IsNullOrEmpty(s.ImageHdrToneMapping))
            p["hdrToneMapping"] = s.ImageHdrToneMapping;
        if (!string.IsNullOrEmpty(s.ImageHdrOutputIntent))
            p["hdrOutput"] = s.ImageHdrOutputIntent;
        // Exposure is left out only when it is exactly zero. Highlight compression, gamma and the
        // 16-bit flag are always sent.
        if (s.ImageHdrExposure != 0) p["hdrExposure"] = s.ImageHdrExposure;
        p["hdrHighlightCompression"] = s.ImageHdrHighlightCompression;
        p["hdrGamma"] = s.ImageHdrGamma;
        p["hdrPrefer16Bit"] = s.ImageHdrPrefer16Bit;

        // --- DDS ---
        if (!string.IsNullOrEmpty(s.ImageDdsCompressionFormat))
            p["ddsCompression"] = s.ImageDdsCompressionFormat;
        // Both DDS flags are sent even when no DDS compression format is set.
        p["ddsGenerateMipmaps"] = s.ImageDdsGenerateMipmaps;
        p["ddsResizeToPowerOfTwo"] = s.ImageDdsResizeToPowerOfTwo;

        // --- ICO ---
        var icoSizes = new System.Collections.Generic.List<string>();
        // Sizes are appended in ascending order, one for each ticked flag. Ticking 16, 32 and 256
        // builds the list "16", "32", "256".
        if (s.IcoSize16) icoSizes.Add("16");
        if (s.IcoSize20) icoSizes.Add("20");
        if (s.IcoSize24) icoSizes.Add("24");
        if (s.IcoSize32) icoSizes.Add("32");
        if (s.IcoSize40) icoSizes.Add("40");
        if (s.IcoSize48) icoSizes.Add("48");
        if (s.IcoSize64) icoSizes.Add("64");
        if (s.IcoSize128) icoSizes.Add("128");
        if (s.IcoSize256) icoSizes.Add("256");
        // The list is joined without spaces, for example "16,32,256". When no size is ticked the
        // key is left out rather than sent as an empty string.
        if (icoSizes.Count > 0) p["icoSizes"] = string.Join(",", icoSizes);
        p["icoUseBmpForSmallSizes"] = s.IcoUseBmpForSmallSizes;

        return p;
    }

    /// <summary>
    /// Mixes always-written flags with conditional overrides. Toggle-driven groups are
    /// all-or-nothing, so a switched-off toggle leaves its keys out instead of writing false.
    /// </summary>
    private static Dictionary<string, object> BuildVideoParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();

        if (!string.IsNullOrEmpty(s.VideoQuality))
            p["quality"] = s.VideoQuality;
        // The two bitrates travel together and only when the custom bitrate toggle is on.
        // Otherwise neither key appears.
        if (s.VideoUseCustomBitrate)
        {
            p["videoBitrate"] = s.VideoCustomVideoBitrate;
            p["audioBitrate"] = s.VideoCustomAudioBitrate;
        }
        // "Automatic" in any letter case counts as no codec override. The same test is applied to
        // the audio codec below.
        if (!string.IsNullOrEmpty(s.VideoCodec) && !s.VideoCodec.Equals("Automatic", StringComparison.OrdinalIgnoreCase))
            p["videoCodec"] = s.VideoCodec;
        if (!string.IsNullOrEmpty(s.AudioCodec) && !s.AudioCodec.Equals("Automatic", StringComparison.OrdinalIgnoreCase))
            p["audioCodec"] = s.AudioCodec;
        // The custom size and the resolution preset are checked separately. Both width/height and
        // resolution can appear in one result, and this builder does not choose between them.
        if (s.VideoCustomResolution)
        {
            p["width"] = s.VideoCustomWidth;
            p["height"] = s.VideoCustomHeight;
        }
        if (!string.IsNullOrEmpty(s.VideoResolutionPreset) &&
                 !s.VideoResolutionPreset.Equals("Original", StringComparison.OrdinalIgnoreCase))
            p["resolution"] = s.VideoResolutionPreset;
        // Frame rate, GOP size, audio channels and sample rate use zero or less to mean "keep
        // source", and in that case they are not written.
        if (s.VideoFrameRate > 0) p["frameRate"] = s.VideoFrameRate;
        p["optimizeForStreaming"] = s.VideoOptimizeForStreaming;
        p["preserveMetadata"] = s.VideoPreserveMetadata;
        p["useHardwareAcceleration"] = s.VideoUseHardwareAcceleration;
        p["useTwoPassEncoding"] = s.VideoUseTwoPassEncoding;
        p["deinterlace"] = s.VideoDeinterlace;
        p["denoise"] = s.VideoDenoise;
        // Brightness, contrast and saturation are left out only when exactly zero, so negative
        // adjustments are still sent.
        if (s.VideoBrightness != 0) p["brightness"] = s.VideoBrightness;
        if (s.VideoContrast != 0) p["contrast"] = s.VideoContrast;
        if (s.VideoSaturation != 0) p["saturation"] = s.VideoSaturation;
        p["copyVideo"] = s.VideoCopyVideo;
        p["copyAudio"] = s.VideoCopyAudio;
        if (!string.IsNullOrEmpty(s.VideoPixelFormat))
            p["pixelFormat"] = s.VideoPixelFormat;
        if (!string.IsNullOrEmpty(s.VideoNvencPreset))
            p["nvencPreset"] = s.VideoNvencPreset;
        if (!string.IsNullOrEmpty(s.VideoNvencTune))
            p["nvencTune"] = s.VideoNvencTune;
        // crf and cq are both always written, whatever codec or hardware setting is in use.
        p["crf"] = s.VideoCRF;
        p["cq"] = s.VideoCQ;
        if (s.VideoGopSize > 0) p["gopSize"] = s.VideoGopSize;
        if (s.VideoAudioChannels > 0) p["audioChannels"] = s.VideoAudioChannels;
        if (s.VideoAudioSampleRate > 0) p["audioSampleRate"] = s.VideoAudioSampleRate;
        // "None" in any letter case counts as no rotation. The mirror flags below are always sent
        // on their own.
        if (!string.IsNullOrEmpty(s.VideoRotation) &&
            !s.VideoRotation.Equals("None", StringComparison.OrdinalIgnoreCase))
            p["rotation"] = s.VideoRotation;
        p["mirrorH"] = s.VideoMirrorH;
        p["mirrorV"] = s.VideoMirrorV;
        // useCustomCompression is written as true only inside this branch. When the toggle is off
        // both keys are missing, not false.
        if (s.VideoUseCustomCompression)
        {
            p["useCustomCompression"] = true;
            p["compressionLevel"] = s.VideoCompressionLevel;
        }
        if (s.VideoOptimizeToTargetSize)
        {
            p["optimizeToTargetSize"] = true;
            // The size value and its unit are passed as separate keys. No conversion between units
            // happens here.
            p["targetSizeKB"] = s.VideoTargetSizeKB;
            p["targetSizeUnit"] = s.VideoTargetSizeUnit;
        }

        // --- GIF ---
        p["gifDithering"] = s.VideoGifDithering.ToString();
        p["gifMaxColors"] = s.VideoGifMaxColors;
        p["gifLoopCount"] = s.VideoGifLoopCount;
        // The GIF frame rate is sent only when positive. Colours and loop count are always sent.
        if (s.VideoGifFrameRate > 0)
            p["gifFrameRate"] = s.VideoGifFrameRate;

        // --- APNG ---
        p["apngLoopCount"] = s.VideoApngLoopCount;

        return p;
    }

    /// <summary>
    /// Each effect section (trim, fade, speed, pitch, equalizer, compression, widening) follows one
    /// pattern. When its toggle is on, the builder writes a true flag plus that effect's values;
    /// when off, it writes none of them.
    /// </summary>
    private static Dictionary<string, object> BuildAudioParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();

        if (!string.IsNullOrEmpty(s.AudioQuality))
            p["quality"] = s.AudioQuality;
        if (s.AudioUseCustomBitrate)
            p["bitrate"] = s.AudioBitrate;
        // Uses Contains rather than Equals, so any sample-rate text that includes "No Change" in
        // any letter case is skipped. Channels, below, must equal "Original" exactly, ignoring
        // case.
        if (!string.IsNullOrEmpty(s.AudioSampleRate) &&
            !s.AudioSampleRate.Contains("No Change", StringComparison.OrdinalIgnoreCase))
            p["sampleRate"] = s.AudioSampleRate;
        if (!string.IsNullOrEmpty(s.AudioChannels) &&
            !s.AudioChannels.Equals("Original", StringComparison.OrdinalIgnoreCase))
            p["channels"] = s.AudioChannels;
        p["preserveMetadata"] = s.AudioPreserveMetadata;
        p["embedAlbumArt"] = s.AudioEmbedAlbumArt;

        // MIDI / SoundFont
        if (!string.IsNullOrEmpty(s.SoundFontPath))
            p["soundFontPath"] = s.SoundFontPath;
        p["normalizeAudio"] = s.AudioNormalize;
        p["applyNoiseReduction"] = s.AudioNoiseReduction;
        // volumeLevel is sent only together with adjustVolume=true. A volume level set while the
        // toggle is off is ignored.
        if (s.AudioAdjustVolume)
        {
            p["adjustVolume"] = true;
            p["volumeLevel"] = s.AudioVolumeLevel;
        }

        // MP3 encoding type
        if (!string.IsNullOrEmpty(s.AudioMp3EncodingType))
            p["mp3EncodingType"] = s.AudioMp3EncodingType;

        // AAC encoding profile
        if (!string.IsNullOrEmpty(s.AudioAacProfile))
            p["aacProfile"] = s.AudioAacProfile;

        // --- Trim ---
        if (s.TrimAudio)
        {
            p["trimAudio"] = true;
            p["trimStart"] = s.TrimStart;
            p["trimEnd"] = s.TrimEnd;
        }

        // --- Fade ---
        if (s.ApplyFade)
        {
            p["applyFade"] = true;
            p["fadeInDuration"] = s.FadeInDuration;
            p["fadeOutDuration"] = s.FadeOutDuration;
        }

        // --- Speed ---
        if (s.AdjustSpeed)
        {
            p["adjustSpeed"] = true;
            p["speedFactor"] = s.SpeedFactor;
        }

        // --- Pitch ---
        if (s.AdjustPitch)
        {
            p["adjustPitch"] = true;
            p["pitchSemitones"] = s.PitchSemitones;
        }

        // --- Equalizer ---
        if (s.ApplyEqualizer)
        {
            p["applyEqualizer"] = true;
            p["bassLevel"] = s.BassLevel;
            p["midLevel"] = s.MidLevel;
            p["trebleLevel"] = s.TrebleLevel;
        }

        // --- Compression ---
        if (s.CompressAudio)
        {
            p["compressAudio"] = true;
            p["compressionRatio"] = s.CompressionRatio;
            p["compressionThreshold"] = s.CompressionThreshold;
        }

        // --- Stereo widening ---
        if (s.StereoWidening)
        {
            p["stereoWidening"] = true;
            p["stereoWidth"] = s.StereoWidth;
        }

        return p;
    }

    /// <summary>
    /// Only builds the option bag; the values are passed on as read. quality is skipped when empty,
    /// and layout and fonts are skipped when "Auto" and "KeepOriginal", ignoring case.
    /// </summary>
    private static Dictionary<string, object> BuildDocumentParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();

        if (!string.IsNullOrEmpty(s.ConversionQuality)) p["quality"] = s.ConversionQuality;
        if (!string.IsNullOrEmpty(s.ConversionLayout) &&
            !s.ConversionLayout.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            p["layout"] = s.ConversionLayout;
        if (!string.IsNullOrEmpty(s.ConversionFonts) &&
            !s.ConversionFonts.Equals("KeepOriginal", StringComparison.OrdinalIgnoreCase))
            p["fonts"] = s.ConversionFonts;
        p["preserveHyperlinks"] = s.PreserveHyperlinks;
        p["optimizeImages"] = s.OptimizeImages;
        p["preserveMetadata"] = s.ConversionPreserveMetadata;
        // The OCR language is sent only alongside useOCR=true, so a chosen language has no effect
        // while OCR is off.
        if (s.ConversionUseOCR)
        {
            p["useOCR"] = true;
            p["ocrLanguage"] = s.ConversionOCRLanguage;
        }
        // Three conditions must hold: the enable flag is set, the split mode is non-empty, and the
        // mode is not "None". pagesPerDocument is sent only together with splitDocument.
        if (s.ConversionSplitDocumentEnabled && !string.IsNullOrEmpty(s.ConversionSplitDocument) &&
            !s.ConversionSplitDocument.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            p["splitDocument"] = s.ConversionSplitDocument;
            p["pagesPerDocument"] = s.ConversionPagesPerDocument;
        }

        // --- PDF ---
        p["pdfLinearize"] = s.DocumentPdfLinearize;
        p["enablePdfBookmarks"] = s.DocumentEnablePdfBookmarks;
        p["detectPdfTables"] = s.DocumentDetectPdfTables;
        p["optimizeForWeb"] = s.DocumentOptimizeForWeb;
        p["generateTaggedPdf"] = s.DocumentGenerateTaggedPdf;

        // --- Excel ---
        p["excelPreserveFormulas"] = s.DocumentPreserveExcelFormulas;
        p["processAllSheets"] = s.DocumentProcessAllSheets;

        // --- CDA / DERF ---
        p["autoDetectCdaStylesheet"] = s.DocumentCdaAutoDetectStylesheet;
        // The preferred stylesheet id and the custom stylesheet path are tested separately, so
        // both can be present next to autoDetectCdaStylesheet.
        if (!string.IsNullOrEmpty(s.DocumentPreferredCdaStylesheetId))
            p["preferredCdaStylesheetId"] = s.DocumentPreferredCdaStylesheetId;
        if (!string.IsNullOrEmpty(s.DocumentCustomCdaStylesheetPath))
            p["customCdaStylesheetPath"] = s.DocumentCustomCdaStylesheetPath;
        p["forcePdfAForCda"] = s.DocumentForcePdfAForCda;

        return p;
    }

    /// <summary>
    /// Shares key names such as quality, layout, fonts and optimizeImages with the document
    /// builder, but fills them from the EBook-prefixed settings. Each category keeps its own
    /// values.
    /// </summary>
    private static Dictionary<string, object> BuildEBookParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();

        if (!string.IsNullOrEmpty(s.EBookConversionQuality)) p["quality"] = s.EBookConversionQuality;
        if (!string.IsNullOrEmpty(s.EBookConversionLayout) &&
            !s.EBookConversionLayout.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            p["layout"] = s.EBookConversionLayout;
        if (!string.IsNullOrEmpty(s.EBookConversionFonts) &&
            !s.EBookConversionFonts.Equals("KeepOriginal", StringComparison.OrdinalIgnoreCase))
            p["fonts"] = s.EBookConversionFonts;
        if (!string.IsNullOrEmpty(s.EBookJustification) &&
            !s.EBookJustification.Equals("Original", StringComparison.OrdinalIgnoreCase))
            p["justification"] = s.EBookJustification;
        if (!string.IsNullOrEmpty(s.EBookDeviceOutputProfile) &&
            !s.EBookDeviceOutputProfile.Equals("Default", StringComparison.OrdinalIgnoreCase))
            p["outputProfile"] = s.EBookDeviceOutputProfile;

        p["preserveHyperlinks"] = s.EBookPreserveHyperlinks;
        p["optimizeImages"] = s.EBookOptimizeImages;
        p["embedFonts"] = s.EBookEmbedFonts;
        p["addTOC"] = s.EBookAddTOC;
        p["includeMeta"] = s.EBookIncludeMeta;
        p["smartPunctuation"] = s.EBookSmartPunctuation;

        // The base font size is sent only when positive. Line height and all four margins are
        // always sent, including zero.
        if (s.EBookBaseFontSize > 0) p["baseFontSize"] = s.EBookBaseFontSize;
        p["lineHeight"] = s.EBookLineHeight;
        p["marginLeft"] = s.EBookMarginLeft;
        p["marginRight"] = s.EBookMarginRight;
        p["marginTop"] = s.EBookMarginTop;
        p["marginBottom"] = s.EBookMarginBottom;
        p["enableHeuristics"] = s.EBookEnableHeuristics;
        p["disableFontRescaling"] = s.EBookDisableFontRescaling;

        if (!string.IsNullOrEmpty(s.EBookEpubVersion)) p["epubVersion"] = s.EBookEpubVersion;

        if (!string.IsNullOrEmpty(s.EBookPdfPageSize)) p["pdfPageSize"] = s.EBookPdfPageSize;
        p["pdfAddPageNumbers"] = s.EBookPdfAddPageNumbers;
        // As with video, the compression pair appears only when the toggle is on, and the level is
        // never sent alone.
        if (s.EBookUseCustomCompression)
        {
            p["useCustomCompression"] = true;
            p["compressionLevel"] = s.EBookCompressionLevel;
        }

        return p;
    }

    /// <summary>
    /// Most archive flags are always written. Method, thread count, password and split are
    /// conditional.
    /// </summary>
    private static Dictionary<string, object> BuildArchiveParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();

        // The archive quality text is stored under the key "compressionLevel", not "quality".
        if (!string.IsNullOrEmpty(s.ArchiveQuality)) p["compressionLevel"] = s.ArchiveQuality;
        if (!string.IsNullOrEmpty(s.ArchiveMethod) && !s.ArchiveMethod.Equals("Default", StringComparison.OrdinalIgnoreCase))
            p["method"] = s.ArchiveMethod;
        p["solidCompression"] = s.ArchiveSolidCompression;
        if (s.ArchiveThreads > 0) p["threadCount"] = s.ArchiveThreads;
        p["preserveFolderStructure"] = s.ArchivePreserveFolderStructure;
        p["preserveAttributes"] = s.ArchivePreserveAttributes;
        p["useUtf8Encoding"] = s.ArchiveUseUtf8;
        p["useZip64"] = s.ArchiveUseZip64;
        p["includeHiddenFiles"] = s.ArchiveIncludeHiddenFiles;
        p["compressFilesIndividually"] = s.ArchiveCompressFilesIndividually;

        // A password is sent only when encryption is on and the password is non-empty.
        // strongEncryption is always true when it is sent, and there is no setting that chooses
        // it.
        if (s.ArchiveUseZipEncryption && !string.IsNullOrEmpty(s.ArchiveZipPassword))
        {
            p["password"] = s.ArchiveZipPassword;
            p["strongEncryption"] = true;
        }
        // A positive split size adds splitArchive=true plus the size. Zero or less sends neither
        // key.
        if (s.ArchiveSplitSize > 0)
        {
            p["splitArchive"] = true;
            p["splitSize"] = s.ArchiveSplitSize;
        }

        return p;
    }

    /// <summary>
    /// Every key except threadCount is always written. A thread count of zero or less is left out.
    /// </summary>
    private static Dictionary<string, object> BuildFontParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();
        p["optimizeForWeb"] = s.FontOptimizeForWeb;
        p["woff2Quality"] = s.FontWoff2Quality;
        p["enableVerboseLogging"] = s.FontEnableVerboseLogging;
        p["emitJsonLog"] = s.FontEmitJsonLog;
        p["minifyJsonLog"] = s.FontMinifyJsonLog;
        if (s.FontThreadCount > 0) p["threadCount"] = s.FontThreadCount;
        p["recursiveScan"] = s.FontRecursiveScan;
        return p;
    }

    /// <summary>
    /// All twelve mesh-processing flags are always written. Only the scale multiplier is
    /// conditional.
    /// </summary>
    private static Dictionary<string, object> BuildModelParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();
        p["embedTextures"] = s.ModelEmbedTextures;
        p["generateNormals"] = s.ModelGenerateNormals;
        p["generateTangentSpace"] = s.ModelGenerateTangentSpace;
        p["triangulateMeshes"] = s.ModelTriangulateMeshes;
        p["weldVertices"] = s.ModelWeldVertices;
        p["cleanInvalidData"] = s.ModelCleanInvalidData;
        p["centerScene"] = s.ModelCenterScene;
        p["flipUVs"] = s.ModelFlipUVs;
        p["flipWindingOrder"] = s.ModelFlipWindingOrder;
        p["optimizeMeshes"] = s.ModelOptimizeMeshes;
        p["removeEmptyNodes"] = s.ModelRemoveEmptyNodes;
        p["convertToLeftHanded"] = s.ModelConvertToLeftHanded;
        // The check allows for float rounding. A multiplier within 0.001 of 1.0 is treated as no
        // scaling: 1.0005 is left out, while 1.5 or 0.5 is sent.
        if (Math.Abs(s.ModelScaleMultiplier - 1.0f) > 0.001f)
            p["scaleMultiplier"] = s.ModelScaleMultiplier;
        return p;
    }

    /// <summary>
    /// The three clean-up flags plus normalize and merge are always written. Time shift and
    /// encoding are conditional.
    /// </summary>
    private static Dictionary<string, object> BuildSubtitleParameters(SettingsData s)
    {
        var p = new Dictionary<string, object>();
        p["stripFormatting"] = s.SubtitleStripFormatting;
        p["removeHearingImpairedText"] = s.SubtitleRemoveHearingImpairedText;
        // A shift within 0.001 seconds of zero is left out. -0.5 or 2.0 is sent with its sign, so
        // earlier and later shifts both pass through.
        if (Math.Abs(s.SubtitleTimeShiftSeconds) > 0.001)
            p["timeShiftSeconds"] = s.SubtitleTimeShiftSeconds;
        if (!string.IsNullOrEmpty(s.SubtitleOutputEncoding))
            p["outputEncoding"] = s.SubtitleOutputEncoding;
        p["normalizeTimings"] = s.SubtitleNormalizeTimings;
        p["mergeOverlapping"] = s.SubtitleMergeOverlapping;
        p["capitalizeSentences"] = s.SubtitleCapitalizeSentences;
        return p;
    }
}
