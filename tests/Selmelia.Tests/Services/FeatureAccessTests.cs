/*
 * Checks which conversion requests the Free tier blocks and how tier names map to levels.
 * LicenseGuard keeps its tier source in static state, so every test sets it first and the level
 * test sets it back to Free.
 */
using Selmelia.Utilities;

namespace Selmelia.Tests.Services;

public class FeatureAccessTests
{
    [Theory]
    [InlineData("video", "hevc", null, null, null, nameof(SelmeliaFeature.VideoAdvancedCodecs))]
    [InlineData("video", "mp4", null, "videoCodec", "prores_ks", nameof(SelmeliaFeature.VideoProCodecs))]
    [InlineData("video", "mp4", null, "width", "2560", nameof(SelmeliaFeature.VideoHighResolution))]
    [InlineData("image", "png", "rembg", null, null, nameof(SelmeliaFeature.RemoveBackground))]
    [InlineData("image", "png", "upscale", "model", "Quality", nameof(SelmeliaFeature.UpscaleQuality))]
    [InlineData("archive", "zip", null, "password", "secret", nameof(SelmeliaFeature.ArchiveEncryption))]
    [InlineData("document", "pdf", null, "useOCR", "true", nameof(SelmeliaFeature.DocumentOcr))]
    public void FreeTierRefusesPaidFeatures(string category, string output, string? tool, string? key, string? value, string expected)
    {
        LicenseGuard.Initialize(() => "Free");
        // A null key means the request carries no parameters at all rather than an empty
        // dictionary.
        var parameters = key == null ? null : new Dictionary<string, object?> { [key] = value };

        var violations = FeatureAccessPolicy.EvaluateCliConversionAccess(category, output, tool, parameters, 1);

        // Single requires exactly one violation, so each request must trip only the feature named
        // in its row.
        Assert.Equal(expected, Assert.Single(violations).Feature.ToString());
    }

    [Theory]
    [InlineData("image", "jpg", null, null, null)]
    [InlineData("image", "png", "upscale", null, null)]
    [InlineData("video", "mp4", null, "width", "1920")]
    [InlineData("archive", "zip", null, "method", "deflate")]
    public void FreeTierRunsFreeConversions(string category, string output, string? tool, string? key, string? value)
    {
        LicenseGuard.Initialize(() => "Free");
        var parameters = key == null ? null : new Dictionary<string, object?> { [key] = value };

        // These rows are the free counterparts: upscale without a Quality model, width 1920
        // against 2560 above, and zip without a password.
        Assert.Empty(FeatureAccessPolicy.EvaluateCliConversionAccess(category, output, tool, parameters, 1));
    }

    [Theory]
    [InlineData(null, 0)]
    [InlineData("", 0)]
    [InlineData("Trial", 0)]
    [InlineData("basic", 1)]
    [InlineData("Enterprise", 2)]
    public void TierNamesMapToLevels(string? tier, int level)
    {
        LicenseGuard.Initialize(() => tier!);

        // Null, empty and Trial all give level 0, while basic in lower case still gives 1.
        Assert.Equal(level, LicenseGuard.GetLevel());
        // A batch of 2 is allowed exactly when the level is above 0; the next line restores Free
        // because the tier source is shared.
        Assert.Equal(level > 0, LicenseGuard.IsBatchAllowed(2).allowed);
        LicenseGuard.Initialize(() => "Free");
    }
}
