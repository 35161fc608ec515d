/*
 * Decides which license tier each gated feature needs and checks requests against the level
 * LicenseGuard reports. A static table maps each SelmeliaFeature to a FeatureRequirement holding a
 * level of 0, 1 or 2 and English text keys, and every public lookup reads that table. Context-menu
 * formats are mapped to a single tier, while CLI conversions are inspected by category, output
 * format, tool and a loosely typed parameter bag. The result is a sorted list of the features the
 * current level lacks. The parameter helpers match keys without regard to case and judge values by
 * what they convert to, so strings, numbers and booleans can be mixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmelia.Utilities;

/// <summary>
/// Apart from the read-only table there is no state, so each result depends only on the arguments,
/// the table and the level LicenseGuard returns at the moment of the call.
/// </summary>
internal static class FeatureAccessPolicy
{
    /// <summary>
    /// Returns its argument unchanged, so the table stores English source text as keys and
    /// FeatureRequirement translates them each time DisplayName or Reason is read.
    /// </summary>
    private static string T(string key) => key;

    /// <summary>
    /// Levels are 0 for Free, 1 for Basic and 2 for Pro, matching GetTierName. Every
    /// SelmeliaFeature looked up must have an entry here.
    /// </summary>
    private static readonly IReadOnlyDictionary<SelmeliaFeature, FeatureRequirement> Requirements =
        new Dictionary<SelmeliaFeature, FeatureRequirement>
        {
            [SelmeliaFeature.BatchConversion] = Create(SelmeliaFeature.BatchConversion, 1, T("Batch conversion"), T("Processing more than one file at once requires a Basic or Pro license.")),
            [SelmeliaFeature.CliLicenseActivation] = Create(SelmeliaFeature.CliLicenseActivation, 0, T("License activation"), T("License activation is available to all users.")),
            [SelmeliaFeature.UpscaleFast] = Create(SelmeliaFeature.UpscaleFast, 0, T("AI upscaling (Fast)"), T("The Fast upscale model is available on all tiers.")),
            [SelmeliaFeature.UpscaleQuality] = Create(SelmeliaFeature.UpscaleQuality, 1, T("AI upscaling (Quality)"), T("The Quality upscale model requires a Basic or Pro license.")),
            [SelmeliaFeature.RemoveBackground] = Create(SelmeliaFeature.RemoveBackground, 1, T("Background removal"), T("Background removal requires a Basic or Pro license.")),
            [SelmeliaFeature.Ocr] = Create(SelmeliaFeature.Ocr, 1, T("OCR text extraction"), T("OCR requires a Basic or Pro license.")),
            [SelmeliaFeature.VideoAi] = Create(SelmeliaFeature.VideoAi, 1, T("Video AI"), T("Video AI features require a Basic or Pro license.")),
            [SelmeliaFeature.StemSplitting] = Create(SelmeliaFeature.StemSplitting, 1, T("AI stem splitting"), T("Stem splitting requires a Basic or Pro license.")),
            [SelmeliaFeature.ImageColorOptimization] = Create(SelmeliaFeature.ImageColorOptimization, 1, T("Image color and optimization controls"), T("Image color and optimization controls require a Basic or Pro license.")),
            [SelmeliaFeature.ImageEdgeRefinement] = Create(SelmeliaFeature.ImageEdgeRefinement, 1, T("Image edge refinement"), T("Image edge refinement requires a Basic or Pro license.")),
            [SelmeliaFeature.ImageHdr] = Create(SelmeliaFeature.ImageHdr, 2, T("HDR image processing"), T("HDR image processing requires a Pro license.")),
            [SelmeliaFeature.ImageTransparency] = Create(SelmeliaFeature.ImageTransparency, 2, T("Transparency control"), T("Transparency control requires a Pro license.")),
            [SelmeliaFeature.VideoHighResolution] = Create(SelmeliaFeature.VideoHighResolution, 1, T("Video output above 1080p"), T("Video output above 1080p requires a Basic or Pro license.")),
            [SelmeliaFeature.VideoAdvancedCodecs] = Create(SelmeliaFeature.VideoAdvancedCodecs, 1, T("H.265 / VP9 / AV1 codecs"), T("Advanced video codecs require a Basic or Pro license.")),
            [SelmeliaFeature.VideoProCodecs] = Create(SelmeliaFeature.VideoProCodecs, 2, T("ProRes / DNx codecs"), T("Professional video codecs require a Pro license.")),
            [SelmeliaFeature.VideoFilters] = Create(SelmeliaFeature.VideoFilters, 1, T("Video filters"), T("Video filters require a Basic or Pro license.")),
            [SelmeliaFeature.VideoAdvancedEncoding] = Create(SelmeliaFeature.VideoAdvancedEncoding, 2, T("Advanced video encoding controls"), T("Advanced encoding controls require a Pro license.")),
            [SelmeliaFeature.AudioDsp] = Create(SelmeliaFeature.AudioDsp, 1, T("Audio DSP and EQ"), T("Audio DSP and EQ require a Basic or Pro license.")),
            [SelmeliaFeature.AudioAdvancedEncoders] = Create(SelmeliaFeature.AudioAdvancedEncoders, 1, T("Advanced audio encoders"), T("Advanced audio encoder controls require a Basic or Pro license.")),
            [SelmeliaFeature.DocumentOcr] = Create(SelmeliaFeature.DocumentOcr, 1, T("Document OCR and layout intelligence"), T("Document OCR and layout intelligence require a Basic or Pro license.")),
            [SelmeliaFeature.DocumentSplit] = Create(SelmeliaFeature.DocumentSplit, 2, T("Document splitting"), T("Document splitting requires a Pro license.")),
            [SelmeliaFeature.DocumentSecurity] = Create(SelmeliaFeature.DocumentSecurity, 2, T("Document security and encryption"), T("Document security and encryption require a Pro license.")),
            [SelmeliaFeature.DocumentAccessibility] = Create(SelmeliaFeature.DocumentAccessibility, 2, T("Accessibility compliance"), T("Accessibility compliance controls require a Pro license.")),
            [SelmeliaFeature.ArchiveAdvancedCompression] = Create(SelmeliaFeature.ArchiveAdvancedCompression, 1, T("LZMA / BZip2 compression"), T("Advanced archive compression methods require a Basic or Pro license.")),
            [SelmeliaFeature.ArchiveEncryption] = Create(SelmeliaFeature.ArchiveEncryption, 2, T("Archive encryption"), T("Archive encryption requires a Pro license.")),
            [SelmeliaFeature.ArchiveVolumeSplit] = Create(SelmeliaFeature.ArchiveVolumeSplit, 2, T("Archive volume splitting"), T("Archive volume splitting requires a Pro license."))
        };

    /// <summary>
    /// Builds one table entry; each call site passes the same feature it uses as the dictionary
    /// key, so an entry's Feature always agrees with its key.
    /// </summary>
    private static FeatureRequirement Create(SelmeliaFeature feature, int level, string displayNameKey, string reasonKey) =>
        new()
        {
            Feature = feature,
            RequiredLevel = level,
            DisplayNameKey = displayNameKey,
            ReasonKey = reasonKey
        };

    /// <summary>
    /// Indexes the table directly, so a feature with no entry throws KeyNotFoundException instead
    /// of falling back to Free; VideoAiEnhancement needs no entry because it shares VideoAi's
    /// value.
    /// </summary>
    public static FeatureRequirement GetRequirement(SelmeliaFeature feature) =>
        Requirements[feature];

    public static int GetRequiredTier(SelmeliaFeature feature) =>
        GetRequirement(feature).RequiredLevel;

    /// <summary>
    /// Compares the given level, or LicenseGuard's current one when null, with the table: at level
    /// 1, ImageHdr (needs 2) is denied and Ocr (needs 1) is allowed.
    /// </summary>
    public static bool IsAllowed(SelmeliaFeature feature, int? currentLevel = null) =>
        (currentLevel ?? LicenseGuard.GetLevel()) >= GetRequiredTier(feature);

    /// <summary>
    /// Any value other than 1 or 2, including 0 and negatives, is named Free.
    /// </summary>
    public static string GetTierName(int requiredLevel) => requiredLevel switch
    {
        1 => LocalizationManager.Instance.Translate("Basic"),
        2 => LocalizationManager.Instance.Translate("Pro"),
        _ => LocalizationManager.Instance.Translate("Free")
    };

    /// <summary>
    /// Level 2 gives " (" plus the translated Pro name plus ")"; level 0 or anything unknown gives
    /// an empty string, so Free features get no suffix.
    /// </summary>
    public static string GetRequirementSuffix(int requiredLevel) => requiredLevel switch
    {
        1 => " (" + GetTierName(1) + ")",
        2 => " (" + GetTierName(2) + ")",
        _ => string.Empty
    };

    /// <summary>
    /// Returns only the translated reason; callers wanting the tier name combine it with
    /// GetTierName themselves.
    /// </summary>
    public static string BuildRequirementMessage(SelmeliaFeature feature) =>
        GetRequirement(feature).Reason;

    /// <summary>
    /// Returns a tier for a context-menu action, with 0 for anything not recognised, so unknown
    /// formats are never gated.
    /// </summary>
    public static int GetRequiredTierForContextMenuFormat(string? category, string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
            return 0;

        // A null category becomes empty, which skips the video-only codec checks below.
        var normalized = format.Trim().ToLowerInvariant();
        var normalizedCategory = category?.Trim().ToLowerInvariant() ?? string.Empty;

        // Archive actions are decided here and never fall through: "Compress-7Z" lowercases to
        // "compress-7z" and returns ArchiveAdvancedCompression's level 1, while "compress-zip" or
        // an unknown compress-* returns 0.
        if (normalized.StartsWith("compress-", StringComparison.OrdinalIgnoreCase))
        {
            return normalized switch
            {
                "compress-zip" => 0,
                "compress-7z" => GetRequiredTier(SelmeliaFeature.ArchiveAdvancedCompression),
                "compress-targz" => GetRequiredTier(SelmeliaFeature.ArchiveAdvancedCompression),
                _ => 0
            };
        }

        // A plain upscale action always takes the Fast tier; the Quality tier is only told apart
        // on the CLI path through its model parameter.
        if (normalized == "upscale") return GetRequiredTier(SelmeliaFeature.UpscaleFast);
        if (normalized == "rembg") return GetRequiredTier(SelmeliaFeature.RemoveBackground);
        if (normalized == "demucs") return GetRequiredTier(SelmeliaFeature.StemSplitting);
        if (normalized == "rife") return GetRequiredTier(SelmeliaFeature.VideoAi);

        // Codec names are gated only under the video category, so format "hevc" with any other
        // category falls through to 0.
        if (normalizedCategory == "video")
        {
            if (normalized is "hevc" or "h.265" or "vp9" or "av1")
                return GetRequiredTier(SelmeliaFeature.VideoAdvancedCodecs);

            if (normalized is "prores" or "dnxhd" or "dnxhr")
                return GetRequiredTier(SelmeliaFeature.VideoProCodecs);
        }

        return 0;
    }

    /// <summary>
    /// Builds the list of requirements a CLI conversion would use and the current license lacks.
    /// Each category block adds candidates from the parameters, then the final query removes
    /// duplicates and anything the level already covers; an empty list means the conversion may
    /// proceed.
    /// </summary>
    public static IEnumerable<FeatureRequirement> EvaluateCliConversionAccess(
        string? category,
        string? outputFormat,
        string? tool,
        IReadOnlyDictionary<string, object?>? parameters,
        int inputCount)
    {
        var violations = new List<FeatureRequirement>();
        var normalizedCategory = category?.Trim().ToLowerInvariant() ?? string.Empty;
        // Output formats are compared without a leading dot or case, so " .HEVC" becomes "hevc".
        var normalizedOutput = outputFormat?.Trim().TrimStart('.').ToLowerInvariant() ?? string.Empty;
        var normalizedTool = tool?.Trim().ToLowerInvariant() ?? string.Empty;

        // Zero or one input is not a batch; two or more add BatchConversion.
        if (inputCount > 1)
            AddViolation(violations, SelmeliaFeature.BatchConversion);

        if (!string.IsNullOrEmpty(normalizedTool))
        {
            // Unrecognised tools add nothing.
            switch (normalizedTool)
            {
                case "upscale":
                    // The model must equal "quality" apart from case; any other or missing model
                    // counts as Fast, which is added even when allowed and left for the final
                    // filter to drop.
                    if (ParameterEquals(parameters, "model", "quality"))
                        AddViolation(violations, SelmeliaFeature.UpscaleQuality);
                    else
                        AddViolation(violations, SelmeliaFeature.UpscaleFast, onlyIfDenied: false);
                    break;
                case "rembg":
                    AddViolation(violations, SelmeliaFeature.RemoveBackground);
                    break;
                case "demucs":
                    AddViolation(violations, SelmeliaFeature.StemSplitting);
                    break;
                case "rife":
                    AddViolation(violations, SelmeliaFeature.VideoAi);
                    break;
            }
        }

        if (normalizedCategory == "video")
        {
            // The output format must match exactly, but videoCodec is a case-insensitive substring
            // test, so a codec text such as "libx265 hevc" also counts.
            if (normalizedOutput is "hevc" or "h265" or "h.265" ||
                ParameterContainsAny(parameters, "videoCodec", "h.265", "hevc", "vp9", "av1"))
                AddViolation(violations, SelmeliaFeature.VideoAdvancedCodecs);

            if (ParameterContainsAny(parameters, "videoCodec", "prores", "dnxhd", "dnxhr"))
                AddViolation(violations, SelmeliaFeature.VideoProCodecs);

            // Resolution is read from width, height and resolution parameters in that order.
            if (RequiresHighResolution(parameters))
                AddViolation(violations, SelmeliaFeature.VideoHighResolution);

            // Filters count when a flag converts to true or a level is non-zero: brightness 0 adds
            // nothing, while brightness 0.1 adds VideoFilters.
            if (HasAnyTruthy(parameters, "deinterlace", "denoise") ||
                HasAnyNonZero(parameters, "brightness", "contrast", "saturation"))
                AddViolation(violations, SelmeliaFeature.VideoFilters);

            // Any non-zero crf, gopSize or cq, or a true useTwoPassEncoding flag, counts as
            // advanced encoding.
            if (HasAnyTruthy(parameters, "useTwoPassEncoding") ||
                HasAnyNonZero(parameters, "crf", "gopSize", "cq"))
                AddViolation(violations, SelmeliaFeature.VideoAdvancedEncoding);
        }

        if (normalizedCategory == "audio")
        {
            // Each DSP switch counts only when it converts to true, so false or unconvertible
            // values add nothing.
            if (HasAnyTruthy(parameters,
                "applyEqualizer",
                "compressAudio",
                "applyNoiseReduction",
                "adjustPitch",
                "adjustSpeed",
                "stereoWidening"))
            {
                AddViolation(violations, SelmeliaFeature.AudioDsp);
            }

            // Encoder settings count when they hold any value at all, so merely supplying
            // aacProfile with non-blank text is enough.
            if (HasAnyValue(parameters,
                "aacProfile",
                "opusApplication",
                "flacCompressionLevel",
                "wavBitDepth",
                "mp3EncodingType",
                "useVorbisQuality",
                "vorbisQuality"))
            {
                AddViolation(violations, SelmeliaFeature.AudioAdvancedEncoders);
            }
        }

        if (normalizedCategory == "image")
        {
            // The same presence test applies to image color and optimization settings.
            if (HasAnyValue(parameters,
                "colorMode",
                "optimization",
                "useCustomCompression",
                "compressionLevel",
                "highColorFidelity"))
            {
                AddViolation(violations, SelmeliaFeature.ImageColorOptimization);
            }

            if (HasAnyTruthy(parameters, "autoRefinement", "edgeSmoothing", "matteCleanup"))
                AddViolation(violations, SelmeliaFeature.ImageEdgeRefinement);

            // HDR is gated when either flag is true or any HDR tuning value is supplied.
            if (HasAnyTruthy(parameters, "enableHdrProcessing", "hdrPrefer16Bit") ||
                HasAnyValue(parameters,
                    "hdrToneMapping",
                    "hdrOutput",
                    "hdrExposure",
                    "hdrHighlightCompression",
                    "hdrGamma"))
            {
                AddViolation(violations, SelmeliaFeature.ImageHdr);
            }

            if (HasAnyTruthy(parameters, "enableTransparency"))
                AddViolation(violations, SelmeliaFeature.ImageTransparency);
        }

        if (normalizedCategory == "document")
        {
            // OCR is recognised either from its enabling flags or from any OCR setting being
            // supplied.
            if (HasAnyTruthy(parameters, "ocrEnabled", "useOCR", "detectPdfTables", "ocrPreprocessImage") ||
                HasAnyValue(parameters, "ocrLanguage", "ocrLanguageSettings", "ocrOutput", "ocrAccuracyLevel"))
            {
                AddViolation(violations, SelmeliaFeature.DocumentOcr);
            }

            if (HasAnyValue(parameters, "splitDocument", "pagesPerDocument"))
                AddViolation(violations, SelmeliaFeature.DocumentSplit);

            if (HasAnyValue(parameters, "accessibilityLevel"))
                AddViolation(violations, SelmeliaFeature.DocumentAccessibility);

            // Flattening layers, tagged PDF output or any pdfStandard value all map to the
            // DocumentSecurity requirement.
            if (HasAnyTruthy(parameters, "flattenPdfLayers", "generateTaggedPdf") ||
                HasAnyValue(parameters, "pdfStandard"))
            {
                AddViolation(violations, SelmeliaFeature.DocumentSecurity);
            }
        }

        if (normalizedCategory == "archive")
        {
            // The method test is a substring match, so any method text containing "lzma" or
            // "bzip2" is gated.
            if (ParameterContainsAny(parameters, "method", "lzma", "bzip2"))
                AddViolation(violations, SelmeliaFeature.ArchiveAdvancedCompression);

            // Supplying any non-blank password counts as encryption, even without
            // strongEncryption.
            if (HasAnyTruthy(parameters, "strongEncryption") || HasAnyValue(parameters, "password"))
                AddViolation(violations, SelmeliaFeature.ArchiveEncryption);

            if (HasAnyTruthy(parameters, "splitArchive") || HasAnyNonZero(parameters, "splitSize"))
                AddViolation(violations, SelmeliaFeature.ArchiveVolumeSplit);
        }

        // Keeps one entry per feature, drops those the current level covers, and sorts highest
        // tier first, then by translated display name, so the order among equal tiers can change
        // with the language.
        return violations
            .GroupBy(v => v.Feature)
            .Select(g => g.First())
            .Where(v => LicenseGuard.GetLevel() < v.RequiredLevel)
            .OrderByDescending(v => v.RequiredLevel)
            .ThenBy(v => v.DisplayName)
            .ToList();
    }

    /// <summary>
    /// By default adds the requirement only when the current level is below it; passing
    /// onlyIfDenied false adds it regardless.
    /// </summary>
    private static void AddViolation(List<FeatureRequirement> violations, SelmeliaFeature feature, bool onlyIfDenied = true)
    {
        var requirement = GetRequirement(feature);
        var allowed = LicenseGuard.GetLevel() >= requirement.RequiredLevel;
        if (!onlyIfDenied || !allowed)
            violations.Add(requirement);
    }

    /// <summary>
    /// Example: width 2560 returns true at once; width 1920 with height 1080 and resolution
    /// "1920x1080" returns false.
    /// </summary>
    private static bool RequiresHighResolution(IReadOnlyDictionary<string, object?>? parameters)
    {
        if (TryGetInt(parameters, "width", out var width) && width > 1920)
            return true;

        if (TryGetInt(parameters, "height", out var height) && height > 1080)
            return true;

        if (TryGetString(parameters, "resolution", out var resolution))
        {
            var normalized = resolution.ToLowerInvariant();
            // Matches on text fragments, so any resolution label containing 1440, 2160, 4k or
            // custom counts as above 1080p.
            if (normalized.Contains("1440") || normalized.Contains("2160") || normalized.Contains("4k") || normalized.Contains("custom"))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Compares the value's text with the expected string ignoring case; a missing or blank value
    /// never matches.
    /// </summary>
    private static bool ParameterEquals(IReadOnlyDictionary<string, object?>? parameters, string key, string expected)
    {
        return TryGetString(parameters, key, out var actual) &&
               string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the value's text contains any of the given fragments, ignoring case.
    /// </summary>
    private static bool ParameterContainsAny(IReadOnlyDictionary<string, object?>? parameters, string key, params string[] values)
    {
        return TryGetString(parameters, key, out var actual) &&
               values.Any(value => actual.Contains(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only values that convert to true count; a value that fails to convert is skipped, not
    /// treated as true.
    /// </summary>
    private static bool HasAnyTruthy(IReadOnlyDictionary<string, object?>? parameters, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (TryGetBool(parameters, key, out var value) && value)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The int test runs first, so 0.4 converts to int 0 and is passed over, then the double test
    /// sees 0.4 and returns true.
    /// </summary>
    private static bool HasAnyNonZero(IReadOnlyDictionary<string, object?>? parameters, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (TryGetInt(parameters, key, out var intValue) && intValue != 0)
                return true;
            if (TryGetDouble(parameters, key, out var doubleValue) && Math.Abs(doubleValue) > double.Epsilon)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Tries text, boolean, integer and double readings in that order and returns true at the first
    /// one that shows a value.
    /// </summary>
    private static bool HasAnyValue(IReadOnlyDictionary<string, object?>? parameters, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (TryGetString(parameters, key, out var value) && !string.IsNullOrWhiteSpace(value))
                return true;
            if (TryGetBool(parameters, key, out var boolValue) && boolValue)
                return true;
            if (TryGetInt(parameters, key, out var intValue) && intValue != 0)
                return true;
            if (TryGetDouble(parameters, key, out var doubleValue) && Math.Abs(doubleValue) > double.Epsilon)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Scans every entry and compares keys ignoring case, so the dictionary's own comparer does not
    /// matter.
    /// </summary>
    private static bool TryGetString(IReadOnlyDictionary<string, object?>? parameters, string key, out string value)
    {
        value = null!;
        if (parameters == null)
            return false;

        foreach (var kvp in parameters)
        {
            if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                continue;

            // A null value gives a null string, which the blank check reports as false;
            // whitespace-only text is also false.
            value = kvp.Value?.ToString() ?? null!;
            return !string.IsNullOrWhiteSpace(value);
        }

        return false;
    }

    private static bool TryGetBool(IReadOnlyDictionary<string, object?>? parameters, string key, out bool value)
    {
        value = default;
        // Convert.ToBoolean accepts bools, numbers and the texts "true" or "false"; other text
        // throws and so reads as absent.
        return TryConvert(parameters, key, Convert.ToBoolean, out value);
    }

    private static bool TryGetInt(IReadOnlyDictionary<string, object?>? parameters, string key, out int value)
    {
        value = default;
        // Convert.ToInt32 rounds doubles to the nearest even integer and parses numeric text;
        // overflow or non-numeric text reads as absent.
        return TryConvert(parameters, key, Convert.ToInt32, out value);
    }

    private static bool TryGetDouble(IReadOnlyDictionary<string, object?>? parameters, string key, out double value)
    {
        value = default;
        // Text is parsed with the current culture, so a decimal separator that the culture does
        // not use makes the value read as absent.
        return TryConvert(parameters, key, Convert.ToDouble, out value);
    }

    /// <summary>
    /// Shared lookup for the typed readers; it stops at the first key that matches ignoring case
    /// and does not try later entries.
    /// </summary>
    private static bool TryConvert<T>(
        IReadOnlyDictionary<string, object?>? parameters,
        string key,
        Func<object?, T> convert,
        out T value)
    {
        value = default!;
        if (parameters == null)
            return false;

        foreach (var kvp in parameters)
        {
            if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                // The Convert methods turn a null value into false or zero, so a key present with
                // null counts as found with that default.
                value = convert(kvp.Value);
                return true;
            }
            catch
            {
                // Any conversion exception, such as format, cast or overflow, is reported as not
                // found rather than thrown.
                return false;
            }
        }

        return false;
    }
}

/// <summary>
/// The licence-gated features; each has one entry in FeatureAccessPolicy's table.
/// </summary>
public enum SelmeliaFeature
{
    BatchConversion,
    CliLicenseActivation,
    UpscaleFast,
    UpscaleQuality,
    RemoveBackground,
    Ocr,
    VideoAi,
    /// <summary>
    /// The video tab's AI enhancement (upscaling, frame interpolation) is the VideoAi feature
    /// under the name that tab uses.
    /// </summary>
    VideoAiEnhancement = VideoAi,
    /// <summary>
    /// StemSplitting's implicit value continues from the alias, so it and every later member still
    /// count on from VideoAi plus one.
    /// </summary>
    StemSplitting,
    ImageColorOptimization,
    ImageEdgeRefinement,
    ImageHdr,
    ImageTransparency,
    VideoHighResolution,
    VideoAdvancedCodecs,
    VideoProCodecs,
    VideoFilters,
    VideoAdvancedEncoding,
    AudioDsp,
    AudioAdvancedEncoders,
    DocumentOcr,
    DocumentSplit,
    DocumentSecurity,
    DocumentAccessibility,
    ArchiveAdvancedCompression,
    ArchiveEncryption,
    ArchiveVolumeSplit
}

/// <summary>
/// The tier one feature needs (0 Free, 1 Basic, 2 Pro). The keys are English source text and
/// are translated when read.
/// </summary>
public sealed class FeatureRequirement
{
    public SelmeliaFeature Feature { get; init; }

    /// <summary>
    /// The table uses only 0, 1 and 2, matching GetTierName.
    /// </summary>
    public int RequiredLevel { get; init; }

    public string DisplayNameKey { get; init; } = string.Empty;

    public string ReasonKey { get; init; } = string.Empty;

    /// <summary>
    /// Translated on every read, so the text follows the language active at the time rather than at
    /// construction.
    /// </summary>
    public string DisplayName => LocalizationManager.Instance.Translate(DisplayNameKey);

    public string Reason => LocalizationManager.Instance.Translate(ReasonKey);
}
