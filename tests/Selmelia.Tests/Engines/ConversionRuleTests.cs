/*
 * Pins the decision tables the retry flow relies on. ConversionErrorClassifier turns tool stderr
 * or exceptions into a category, a strategy, a reason code or a DRM-handler verdict.
 * ConversionRoutePlanner resolves a requested output into an operation, an extension and a path,
 * then re-buckets that plan after a first failure. FFmpegArgumentBuilder merges user extra
 * arguments with its defaults. Each case calls these directly, with no processes or files, and
 * compares against literal expectations; enum results are compared through ToString or Enum.Parse.
 */
using Selmelia.Modules;

namespace Selmelia.Tests.Engines;

// Enum values travel in InlineData as their names: xunit drops theory cases whose arguments are
// enums of Selmelia.dll (a Windows Desktop assembly) without a word when it discovers them here.

/// <summary>The rules the retry flow decides by: error categories, strategies and reason codes.</summary>
public class ConversionErrorClassifierTests
{
    /// <summary>
    /// A build banner whose configuration line mentions cuda and nvenc, put in front of stderr in
    /// the last two cases.
    /// </summary>
    private const string FfmpegBanner =
        "ffmpeg version 6.1 Copyright (c) 2000-2023 the FFmpeg developers\n" +
        "  built with gcc 12\n" +
        "  configuration: --enable-cuda --enable-nvenc --enable-libdrm\n" +
        "  libavcodec     60. 31.102 / 60. 31.102\n";

    /// <summary>
    /// A missing input file stays Unknown while a missing tool executable is ToolMissing. When
    /// corrupt-input text and an nvenc mention share one output, InputCorrupt wins, and an empty
    /// string gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("", nameof(ConversionErrorCategory.Unknown))]
    [InlineData("something odd happened", nameof(ConversionErrorCategory.Unknown))]
    [InlineData("Program 'ffmpeg.exe' failed: This program is blocked by group policy.", nameof(ConversionErrorCategory.ToolBlocked))]
    [InlineData("The process cannot access the file because it is being used by another process.", nameof(ConversionErrorCategory.PermissionDenied))]
    [InlineData("This stream is DRM protected (PlayReady).", nameof(ConversionErrorCategory.DRMProtected))]
    [InlineData("av_interleaved_write_frame(): No space left on device", nameof(ConversionErrorCategory.StorageExhausted))]
    [InlineData("Cannot allocate memory", nameof(ConversionErrorCategory.OutOfMemory))]
    [InlineData("ffprobe.exe was not found in the tools folder", nameof(ConversionErrorCategory.ToolMissing))]
    [InlineData("The system cannot find the file specified: C:\\tools\\7za.exe", nameof(ConversionErrorCategory.ToolMissing))]
    [InlineData("Error opening input file C:\\in.mp4: No such file or directory", nameof(ConversionErrorCategory.Unknown))]
    [InlineData("[mov,mp4] moov atom not found\nError while decoding stream: h264 nvenc error", nameof(ConversionErrorCategory.InputCorrupt))]
    [InlineData("End-of-central-directory signature not found", nameof(ConversionErrorCategory.InputCorrupt))]
    [InlineData("[h264_nvenc] OpenEncodeSessionEx failed: no capable devices found", nameof(ConversionErrorCategory.HardwareFailure))]
    [InlineData("Could not write header: muxer does not support codec hevc", nameof(ConversionErrorCategory.CodecIncompatible))]
    [InlineData("Unknown encoder 'libfdk_aac'", nameof(ConversionErrorCategory.CodecUnsupported))]
    [InlineData("Non-monotonous DTS; discarding packet with invalid timestamp", nameof(ConversionErrorCategory.AVSyncError))]
    [InlineData("Unexpected EOF while reading chunk", nameof(ConversionErrorCategory.InputTruncated))]
    [InlineData("Invalid data found when processing input", nameof(ConversionErrorCategory.InputCorrupt))]
    [InlineData("Segmentation fault (core dumped)", nameof(ConversionErrorCategory.CodecBug))]
    [InlineData("Requested output format does not support alpha: not supported", nameof(ConversionErrorCategory.FormatLimitation))]
    // The ffmpeg build banner names cuda/nvenc: it must not turn a plain failure into a hardware one.
    [InlineData(FfmpegBanner + "Error while decoding stream #0:0: Invalid data found when processing input", nameof(ConversionErrorCategory.InputCorrupt))]
    [InlineData(FfmpegBanner + "Conversion failed!", nameof(ConversionErrorCategory.Unknown))]
    public void Classify_maps_tool_output_to_a_category(string stderr, string expected)
    {
        // Only the stderr parameter is passed, by name, and the category is compared by its enum
        // name.
        Assert.Equal(expected, ConversionErrorClassifier.Classify(stderr: stderr).ToString());
    }

    [Fact]
    public void Classify_reads_the_exception_type_and_its_inner_message()
    {
        // The exception type alone decides here, whatever its message says.
        Assert.Equal(ConversionErrorCategory.OutOfMemory, ConversionErrorClassifier.Classify(new OutOfMemoryException("x")));
        // The outer message is generic; the inner IOException's "Access is denied." text is what
        // yields PermissionDenied.
        var wrapped = new InvalidOperationException("Conversion failed", new IOException("Access is denied."));
        Assert.Equal(ConversionErrorCategory.PermissionDenied, ConversionErrorClassifier.Classify(wrapped));
    }

    /// <summary>
    /// Each of the fifteen rows maps one category to one strategy. PermissionDenied, ToolBlocked
    /// and DRMProtected abort outright, and Unknown shares ProgressiveSimplification with
    /// AVSyncError.
    /// </summary>
    [Theory]
    [InlineData(nameof(ConversionErrorCategory.CodecUnsupported), nameof(RetryStrategy.SkipToBridge))]
    [InlineData(nameof(ConversionErrorCategory.FormatLimitation), nameof(RetryStrategy.SkipToBridge))]
    [InlineData(nameof(ConversionErrorCategory.CodecBug), nameof(RetryStrategy.SimplifyThenBridge))]
    [InlineData(nameof(ConversionErrorCategory.InputCorrupt), nameof(RetryStrategy.SkipToRepair))]
    [InlineData(nameof(ConversionErrorCategory.InputTruncated), nameof(RetryStrategy.SkipToRepair))]
    [InlineData(nameof(ConversionErrorCategory.HardwareFailure), nameof(RetryStrategy.DisableHardwareThenRetry))]
    [InlineData(nameof(ConversionErrorCategory.OutOfMemory), nameof(RetryStrategy.SimplifyThenRetry))]
    [InlineData(nameof(ConversionErrorCategory.StorageExhausted), nameof(RetryStrategy.SimplifyThenRetry))]
    [InlineData(nameof(ConversionErrorCategory.ToolMissing), nameof(RetryStrategy.ExtractToolThenRetry))]
    [InlineData(nameof(ConversionErrorCategory.CodecIncompatible), nameof(RetryStrategy.AlternateCodecThenBridge))]
    [InlineData(nameof(ConversionErrorCategory.PermissionDenied), nameof(RetryStrategy.Abort))]
    [InlineData(nameof(ConversionErrorCategory.ToolBlocked), nameof(RetryStrategy.Abort))]
    [InlineData(nameof(ConversionErrorCategory.DRMProtected), nameof(RetryStrategy.Abort))]
    [InlineData(nameof(ConversionErrorCategory.AVSyncError), nameof(RetryStrategy.ProgressiveSimplification))]
    [InlineData(nameof(ConversionErrorCategory.Unknown), nameof(RetryStrategy.ProgressiveSimplification))]
    public void Each_category_has_its_retry_strategy(string category, string expected)
    {
        // Enum.Parse rebuilds the category inside the test body at run time, rather than carrying
        // the enum in InlineData.
        Assert.Equal(expected, ConversionErrorClassifier.GetRecommendedStrategy(Enum.Parse<ConversionErrorCategory>(category)).ToString());
    }

    /// <summary>
    /// Reason codes are lowercase snake_case strings, and empty input gives unknown.
    /// </summary>
    [Theory]
    [InlineData("", "unknown")]
    [InlineData("Could not open input: No such file or directory (ffmpeg.exe)", "path_failure")]
    [InlineData("Unknown encoder 'libfoo'", "unsupported_feature")]
    [InlineData("muxer does not support codec", "container_codec_mismatch")]
    [InlineData("Cannot allocate memory", "resource_exhausted")]
    [InlineData("file is truncated", "truncated_input")]
    public void Reason_codes_are_stable(string stderr, string expected)
    {
        Assert.Equal(expected, ConversionErrorClassifier.GetNormalizedReasonCode(stderr: stderr));
    }

    /// <summary>
    /// Both DRM cases mention a security handler; only the named EBX_HANDLER counts as
    /// non-standard, and a password request does not.
    /// </summary>
    [Theory]
    [InlineData("This PDF uses the EBX_HANDLER security handler", true)]
    [InlineData("Security handler: this document requires a password", false)]
    [InlineData("plain failure", false)]
    public void Non_standard_drm_handler_is_told_from_a_password_prompt(string stderr, bool expected)
    {
        Assert.Equal(expected, ConversionErrorClassifier.IsNonStandardDrmHandler(stderr: stderr));
    }
}

/// <summary>Which target a route resolves to, and how a first failure re-buckets it.</summary>
public class ConversionRoutePlannerTests
{
    /// <summary>
    /// Both the same-format and the container cases are pinned: wav to .ape resolves to .flac,
    /// while ape to ape stays a normalize. csv to mp4 keeps .mp4 but is marked unsupported.
    /// </summary>
    [Theory]
    // Same format under another name: normalize, no generic simplification.
    [InlineData("a.jpg", "b.jpeg", "Image", "normalize", ".jpeg", true, "b.jpeg")]
    [InlineData("a.mp4", "b.mp4", "Video", "normalize", ".mp4", true, "b.mp4")]
    [InlineData("a.png", "b.webp", "Image", "convert", ".webp", true, "b.webp")]
    // Audio codecs stored in another container.
    [InlineData("a.wav", "b.ape", "Audio", "convert", ".flac", true, "b.flac")]
    [InlineData("a.flac", "b.alac", "Audio", "convert", ".m4a", true, "b.m4a")]
    [InlineData("a.ape", "b.ape", "Audio", "normalize", ".ape", true, "b.ape")]
    // Document targets the document engine doesn't export: closest valid one, or none.
    [InlineData("a.xml", "b.xlsm", "Document", "convert", ".xlsx", false, "b.xlsx")]
    [InlineData("a.csv", "b.mp4", "Document", "convert", ".mp4", false, "b.mp4")]
    [InlineData("a.md", "b.html", "Document", "convert", ".html", true, "b.html")]
    public void Plan_resolves_the_target(string input, string output, string category,
        string operation, string resolvedExt, bool supported, string resolvedFile)
    {
        // Input and output sit under the in and out directories, so the resolved path must keep
        // the output directory while its extension changes.
        var plan = ConversionRoutePlanner.Plan(Path.Combine("in", input), Path.Combine("out", output), category);

        Assert.Equal(operation, plan.OperationLabel);
        Assert.Equal(resolvedExt, plan.ResolvedOutputExtension);
        Assert.Equal(supported, plan.RequestedRouteSupported);
        Assert.Equal(Path.Combine("out", resolvedFile), plan.ResolvedOutputPath);
        // Generic simplification retries are allowed exactly when the operation is Convert, so the
        // normalize cases never get them.
        Assert.Equal(plan.Operation == ConversionRouteOperation.Convert, plan.AllowGenericSimplificationRetries);
    }

    /// <summary>
    /// Error text can outweigh the category: Unknown with "Invalid data found" becomes salvage, and
    /// a missing assimp DLL becomes NativeDependencyMissing. A PermissionDenied category keeps its
    /// bucket even when the text says corrupt, and a same-format route stays SameFormatNormalize.
    /// </summary>
    [Theory]
    [InlineData("a.png", "b.webp", nameof(ConversionErrorCategory.ToolMissing), "", nameof(ConversionFailureBucket.NativeDependencyMissing), "convert", false)]
    [InlineData("a.obj", "b.fbx", nameof(ConversionErrorCategory.Unknown), "Unable to load DLL 'assimp.dll'", nameof(ConversionFailureBucket.NativeDependencyMissing), "convert", false)]
    [InlineData("a.png", "b.webp", nameof(ConversionErrorCategory.PermissionDenied), "corrupt lock file", nameof(ConversionFailureBucket.PermissionOrEnvironment), "convert", true)]
    [InlineData("a.png", "b.webp", nameof(ConversionErrorCategory.Unknown), "Invalid data found when processing input", nameof(ConversionFailureBucket.CorruptedSourceSalvage), "salvage", false)]
    [InlineData("a.png", "b.webp", nameof(ConversionErrorCategory.OutOfMemory), "", nameof(ConversionFailureBucket.PermissionOrEnvironment), "convert", true)]
    [InlineData("a.mkv", "b.mp4", nameof(ConversionErrorCategory.CodecIncompatible), "", nameof(ConversionFailureBucket.InvalidCodecOrContainerPairing), "convert", false)]
    [InlineData("a.mkv", "b.mp4", nameof(ConversionErrorCategory.FormatLimitation), "", nameof(ConversionFailureBucket.UnsupportedFeature), "convert", true)]
    [InlineData("a.jpg", "b.jpeg", nameof(ConversionErrorCategory.InputCorrupt), "corrupt", nameof(ConversionFailureBucket.SameFormatNormalize), "normalize", false)]
    public void First_failure_rebuckets_the_route(string input, string output, string category, string error,
        string bucket, string operation, bool genericRetries)
    {
        // Every case is planned under the Image category whatever the extensions are, and with
        // bare file names.
        var plan = ConversionRoutePlanner.Plan(input, output, "Image");

        var updated = ConversionRoutePlanner.UpdateAfterFirstFailure(plan, Enum.Parse<ConversionErrorCategory>(category), error);

        Assert.Equal(bucket, updated.FirstFailureBucket.ToString());
        Assert.Equal(operation, updated.OperationLabel);
        Assert.Equal(genericRetries, updated.AllowGenericSimplificationRetries);
        // Re-bucketing never moves the output; the resolved path is carried over unchanged.
        Assert.Equal(plan.ResolvedOutputPath, updated.ResolvedOutputPath);
    }

    [Fact]
    public void Export_route_phrases_count_only_for_an_unsupported_route()
    {
        var unsupported = ConversionRoutePlanner.Plan("a.xml", "b.xlsm", "Document");
        var supported = ConversionRoutePlanner.Plan("a.md", "b.html", "Document");

        // The same category and message give InvalidExportRoute only on the route Plan marked
        // unsupported (xml to xlsm). On a supported route they fall to UnsupportedFeature.
        Assert.Equal(ConversionFailureBucket.InvalidExportRoute,
            ConversionRoutePlanner.UpdateAfterFirstFailure(unsupported, ConversionErrorCategory.FormatLimitation, "no export filter").FirstFailureBucket);
        Assert.Equal(ConversionFailureBucket.UnsupportedFeature,
            ConversionRoutePlanner.UpdateAfterFirstFailure(supported, ConversionErrorCategory.FormatLimitation, "no export filter").FirstFailureBucket);
    }
}

/// <summary>How user extra arguments override or join the defaults the video engine sets.</summary>
public class FFmpegArgumentBuilderTests
{
    /// <summary>
    /// Applies each default in a fixed order through the TrySet methods, which yield to whatever
    /// the extra arguments already set, then renders the command line.
    /// </summary>
    private static string Build(string extraArgs, string videoCodec = "libx264", string audioCodec = "aac")
    {
        // -hwaccel auto is the input-side prefix and appears before -i in every expected line.
        var builder = new FFmpegArgumentBuilder("in.mkv", "out.mp4", "-hwaccel auto", extraArgs);
        builder.TrySetVideoCodec(videoCodec);
        // Two quality values are offered: the expected lines show -crf 23 with libx264 and -cq 19
        // with h264_nvenc.
        builder.TrySetVideoQuality("-cq 19", "-crf 23");
        // The p5 preset and hq tune appear only with the nvenc encoder.
        builder.TrySetNvencPreset("p5", "hq");
        builder.TrySetPixelFormat("yuv420p");
        builder.TrySetAudioCodec(audioCodec);
        builder.TrySetAudioBitrate("192k");
        // The default -map 0:v? -map 0:a? -map 0:s? -map 0:t? takes every stream type that is
        // present, and is dropped as soon as the user gives any -map.
        builder.EnsureMapAllStreams();
        builder.EnsureMovFlagsFastStart();
        return builder.Build();
    }

    /// <summary>
    /// Expected order is the input prefix, -i, default maps, video codec and quality, format filter
    /// or pixel format, audio codec and bitrate, pass-through flags, -movflags, and then the output
    /// path. Quoted values such as "title=My Song" keep their quotes.
    /// </summary>
    [Theory]
    [InlineData("",
        "-hwaccel auto -i \"in.mkv\" -map 0:v? -map 0:a? -map 0:s? -map 0:t? -c:v libx264 -crf 23 -vf \"format=yuv420p\" -c:a aac -b:a 192k -movflags +faststart \"out.mp4\"")]
    // User codec, quality and filter replace or join the defaults, each once; unknown flags pass through.
    [InlineData("-c:v libx265 -crf 28 -vf scale=320:-1 -metadata \"title=My Song\"",
        "-hwaccel auto -i \"in.mkv\" -map 0:v? -map 0:a? -map 0:s? -map 0:t? -c:v libx265 -crf 28 -vf \"format=yuv420p,scale=320:-1\" -c:a aac -b:a 192k -metadata \"title=My Song\" -movflags +faststart \"out.mp4\"")]
    // A user pixel format wins over the default format filter; user -map and -movflags drop the defaults.
    [InlineData("-pix_fmt yuv444p -map 0:v -movflags frag_keyframe",
        "-hwaccel auto -i \"in.mkv\" -c:v libx264 -crf 23 -pix_fmt yuv444p -c:a aac -b:a 192k -map 0:v -movflags frag_keyframe \"out.mp4\"")]
    // A flag given more than once passes through every time, in order.
    [InlineData("-map 0:v -map 0:a:1 -metadata title=A -metadata artist=B",
        "-hwaccel auto -i \"in.mkv\" -c:v libx264 -crf 23 -vf \"format=yuv420p\" -c:a aac -b:a 192k -map 0:v -map 0:a:1 -metadata title=A -metadata artist=B -movflags +faststart \"out.mp4\"")]
    // Audio stream copy takes no bitrate.
    [InlineData("-c:a copy",
        "-hwaccel auto -i \"in.mkv\" -map 0:v? -map 0:a? -map 0:s? -map 0:t? -c:v libx264 -crf 23 -vf \"format=yuv420p\" -c:a copy -movflags +faststart \"out.mp4\"")]
    public void Extra_arguments_merge_with_the_defaults(string extraArgs, string expected)
    {
        Assert.Equal(expected, Build(extraArgs));
    }

    [Fact]
    public void Hardware_encoder_takes_gpu_quality_and_nvenc_preset()
    {
        // The user's -preset p7 replaces the default p5, but the default -tune hq stays, and
        // quality switches to -cq 19.
        Assert.Equal(
            "-hwaccel auto -i \"in.mkv\" -map 0:v? -map 0:a? -map 0:s? -map 0:t? -c:v h264_nvenc -cq 19 -preset p7 -tune hq -vf \"format=yuv420p\" -c:a aac -b:a 192k -movflags +faststart \"out.mp4\"",
            Build("-preset p7", videoCodec: "h264_nvenc"));
    }
}
