/*
 * Builds small inputs in a temporary directory, often with FFmpeg, then runs them through
 * ConversionRetryOrchestrator or FileRepairProcessor and checks the returned result and which
 * files are left on disk. xUnit creates a new class instance for each test, so each test gets its
 * own directory, and Dispose deletes it afterwards. The cases cover empty, random and truncated
 * inputs that stop with a reason code, valid files the repair analysis must pass, Ogg re-encode
 * repairs into four containers, a truncated zip that is rebuilt, and targets swapped for the
 * closest valid format.
 */
using System.Diagnostics;
using Selmelia.Modules;
using Selmelia.Utilities;
using Selmelia.Views;

namespace Selmelia.Tests.Engines;

/// <summary>
/// What the retry flow decides for inputs it cannot or need not convert as asked: where it stops
/// early, what it reports, and when it writes another target than the one requested.
/// </summary>
public sealed class RetryDecisionTests : IDisposable
{
    /// <summary>
    /// Each instance creates a fresh, uniquely named directory under the system temp path, and
    /// every file a test writes goes here.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelia-retry-").FullName;

    /// <summary>
    /// The recursive delete also removes outputs that the converters wrote under other names, such
    /// as the resolved .flac or .xlsx files.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Runs the FFmpeg that VideoProcessor finds, with the banner off and only errors logged, so
    /// stderr holds just error text; a nonzero exit fails the test with that text as the message.
    /// </summary>
    private static void Ffmpeg(string args)
    {
        using var process = Process.Start(new ProcessStartInfo(VideoProcessor.FindFFmpegPath(), "-hide_banner -v error " + args)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
        })!;
        // Stderr is read to the end before WaitForExit, so FFmpeg never blocks on a full pipe
        // while the test waits for it to exit.
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, stderr);
    }

    [Fact]
    public async Task Empty_input_stops_before_any_attempt()
    {
        var input = PathOf("empty.png");
        File.WriteAllBytes(input, Array.Empty<byte>());

        var result = await ConversionRetryOrchestrator.ConvertImageWithRetryAsync(input, PathOf("empty.jpg"), new ImageConversionOptions());

        Assert.False(result.Success);
        Assert.Equal(ConversionErrorCategory.InputCorrupt, result.ErrorCategory);
        Assert.Equal("empty_input", result.ReasonCode);
        // With no "Attempt 1" entry in the retry log, the empty-input check must have run before
        // any conversion attempt.
        Assert.DoesNotContain("Attempt 1", result.RetryLog);
    }

    [Fact]
    public async Task Random_bytes_under_an_image_name_are_reported_as_a_container_mismatch()
    {
        var input = PathOf("noise.png");
        var bytes = new byte[4096];
        // The fixed seed 7 yields the same 4096 bytes on every run, so the result is reproducible.
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(input, bytes);

        var result = await ConversionRetryOrchestrator.ConvertImageWithRetryAsync(input, PathOf("noise.jpg"), new ImageConversionOptions());

        Assert.False(result.Success);
        Assert.Equal("container_mismatch", result.ReasonCode);
        Assert.Contains("does not contain a PNG", result.FinalError);
        // A failed conversion must not leave a partial output file behind.
        Assert.False(File.Exists(PathOf("noise.jpg")));
    }

    [Fact]
    public async Task Mp4_cut_before_its_moov_atom_is_damaged_input_with_the_moov_message()
    {
        var input = PathOf("cut.mp4");
        Ffmpeg($"-f lavfi -i testsrc=size=64x48:rate=10:duration=2 -pix_fmt yuv420p \"{input}\"");
        var bytes = File.ReadAllBytes(input);
        // FFmpeg writes the MP4 moov atom after the media data by default, so keeping only the
        // first half drops it.
        File.WriteAllBytes(input, bytes[..(bytes.Length / 2)]);

        var result = await ConversionRetryOrchestrator.ConvertVideoWithRetryAsync(input, PathOf("cut.mkv"), new VideoConversionOptions());

        Assert.False(result.Success);
        Assert.Equal(ConversionErrorCategory.InputCorrupt, result.ErrorCategory);
        Assert.Equal("damaged_input", result.ReasonCode);
        Assert.Contains("moov", result.FinalError);
        Assert.False(File.Exists(PathOf("cut.mkv")));
    }

    /// <summary>Valid files that the repair analysis must leave alone: an MPEG-2 Layer III MP3 (its
    /// frames are half the MPEG-1 size), H.264 in Matroska, and a JPEG whose header segments pass 64 KB.</summary>
    [Theory]
    [InlineData("low.mp3", "-f lavfi -i sine=sample_rate=24000:duration=10 -c:a libmp3lame -b:a 48k")]
    [InlineData("clip.mkv", "-f lavfi -i testsrc=size=64x48:rate=10:duration=1 -c:v libx264 -pix_fmt yuv420p")]
    [InlineData("photo.jpg", "-f lavfi -i testsrc=size=64x48 -frames:v 1")]
    public async Task Valid_files_get_no_issue_from_the_repair_analysis(string name, string ffmpegArgs)
    {
        var input = PathOf(name);
        Ffmpeg($"{ffmpegArgs} \"{input}\"");
        if (name.EndsWith(".jpg"))
        {
            // Two 40 KB comment segments right after the start marker.
            var comment = new byte[40004];
            comment[0] = 0xFF;
            comment[1] = 0xFE;
            // The length field is big-endian and counts itself but not the marker: 40002 is
            // 0x9C42, giving bytes 156 and 66. That is 40000 zero payload bytes, and 2 + 40002
            // makes the 40004-byte array.
            comment[2] = 40002 >> 8;
            comment[3] = 40002 & 0xFF;
            var bytes = File.ReadAllBytes(input);
            // Both segments go right after the two-byte start-of-image marker. Together they add
            // 80008 bytes, which is past 64 KB (65536).
            File.WriteAllBytes(input, [.. bytes[..2], .. comment, .. comment, .. bytes[2..]]);
        }

        var report = await FileRepairProcessor.AnalyzeFileAsync(input);

        // Projecting to Id makes a failure print which issue ids were raised.
        Assert.Empty(report.Issues.Select(i => i.Id));
    }

    /// <summary>A re-encode repair of a Theora/Vorbis Ogg video, written as Ogg or WebM video or as Ogg or Opus audio.</summary>
    [Theory]
    [InlineData("out.ogv")]
    [InlineData("out.webm")]
    [InlineData("out.ogg")]
    [InlineData("out.opus")]
    public async Task Ogg_video_re_encode_repair_writes_codecs_that_the_output_container_takes(string outputName)
    {
        var input = PathOf("clip.ogv");
        // -shortest ends the file at the shorter stream, and both streams are 1 s here.
        Ffmpeg($"-f lavfi -i testsrc=size=64x48:rate=10:duration=1 -f lavfi -i sine=duration=1 -shortest -c:v libtheora -c:a libvorbis \"{input}\"");
        // The test passes one fixable corrupt_data issue directly instead of analysing the file,
        // so the repair runs on a valid Ogg input.
        var issues = new List<FileHealthIssue> { new() { Id = "corrupt_data", IsFixable = true } };

        var result = await FileRepairProcessor.RepairFileAsync(input, PathOf(outputName), issues);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(new FileInfo(PathOf(outputName)).Length > 0);
    }

    [Fact]
    public async Task Zip_cut_before_its_central_directory_is_repaired_from_the_local_headers()
    {
        var input = PathOf("cut.zip");
        using (var zip = System.IO.Compression.ZipFile.Open(input, System.IO.Compression.ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "a.txt", "docs/b.txt" })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write("text of " + name);
            }
        }
        var bytes = File.ReadAllBytes(input);
        // Cutting 30 bytes removes the 22-byte end-of-central-directory record and the tail of the
        // central directory, so the entries can only be found through their local headers.
        File.WriteAllBytes(input, bytes[..(bytes.Length - 30)]);

        var result = await ConversionRetryOrchestrator.ConvertArchiveWithRetryAsync(input, PathOf("cut.tar"), "tar", new ArchiveConversionOptions());

        Assert.True(result.Success, result.FinalError);
        Assert.True(result.InputWasRepaired, result.RetryLog);
        using var tar = SharpCompress.Archives.ArchiveFactory.OpenArchive(PathOf("cut.tar"));
        // Directory entries are filtered out and the keys sorted, so the check does not depend on
        // entry order or on whether the tar holds a docs/ directory entry.
        Assert.Equal(["a.txt", "docs/b.txt"], tar.Entries.Where(e => !e.IsDirectory).Select(e => e.Key).Order());
    }

    [Fact]
    public async Task Ape_target_is_written_as_flac_and_reported_as_closest_valid()
    {
        var input = PathOf("tone.wav");
        Ffmpeg($"-f lavfi -i sine=duration=1 \"{input}\"");

        var result = await ConversionRetryOrchestrator.ConvertAudioWithRetryAsync(input, PathOf("tone.ape"), new AudioConversionOptions());

        Assert.True(result.Success, result.FinalError);
        Assert.Equal(RetryOutcomeKind.ClosestValid, result.OutcomeKind);
        Assert.Equal((".ape", ".flac"), (result.RequestedTargetExtension, result.ResolvedTargetExtension));
        Assert.Equal(PathOf("tone.flac"), result.ResolvedOutputPath);
        // The first four bytes are "fLaC", the FLAC stream marker, so the output really is FLAC
        // and not just a file with a renamed extension.
        Assert.Equal("fLaC", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(PathOf("tone.flac")), 0, 4));
        Assert.False(File.Exists(PathOf("tone.ape")));
    }

    [Fact]
    public async Task Document_target_without_an_export_falls_back_to_the_closest_valid_one()
    {
        var input = PathOf("rows.xml");
        File.WriteAllText(input, "<rows><row><name>Ada</name></row></rows>");

        // The .xlsm target is asked for, but the asserts show .xlsx is written instead and .xlsm
        // is never created.
        var result = await ConversionRetryOrchestrator.ConvertDocumentWithRetryAsync(input, PathOf("rows.xlsm"), new ConversionOptions());

        Assert.True(result.Success, result.FinalError);
        Assert.Equal(RetryOutcomeKind.ClosestValid, result.OutcomeKind);
        Assert.Equal(PathOf("rows.xlsx"), result.ResolvedOutputPath);
        Assert.True(File.Exists(PathOf("rows.xlsx")));
        Assert.False(File.Exists(PathOf("rows.xlsm")));
    }
}
