/*
 * Drives one conversion per family (image, audio, video, document, archive, subtitle, model)
 * through ConversionRetryOrchestrator's per-family methods. Inputs are built in a temp directory,
 * and each output is inspected with an independent reader. Media outputs are checked with the same
 * ffmpeg and ffprobe binaries that VideoProcessor locates, through Run and Probe, and Run fails
 * the test on a non-zero exit. xUnit creates a new instance for each test, so each test gets its
 * own directory, which Dispose deletes recursively.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json.Linq;
using Selmelia.Modules;
using Selmelia.Utilities;
using Selmelia.Views;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;

namespace Selmelia.Tests.Engines;

/// <summary>
/// One conversion per family through the entry the CLI calls (ConversionRetryOrchestrator with the
/// options the CLI builds by default, or the few a test names), on inputs made here, the output read back.
/// </summary>
public sealed class ConversionFamilyTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a unique suffix to this prefix, so instances running in parallel
    /// never share a directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelia-engines-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>Runs the ffmpeg/ffprobe that the engine itself finds; returns stdout.</summary>
    private static string Run(string exe, string args)
    {
        // Every call gets -hide_banner and -v error, so stderr carries only errors, which then
        // serve as the assertion message.
        var info = new ProcessStartInfo(exe, "-hide_banner -v error " + args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var process = Process.Start(info)!;
        // stdout is drained asynchronously while stderr is read to the end on this thread. Reading
        // both synchronously, one after the other, could block once the other pipe's buffer fills.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, stderr);
        // Trim drops the trailing newline, so single-value probes compare as bare strings.
        return stdout.Result.Trim();
    }

    /// <summary>
    /// csv=p=0 prints the requested fields comma-separated with no section prefix, one line per
    /// stream, for example jpegxl,40,30 for a single video stream.
    /// </summary>
    private static string Probe(string path, string entries) =>
        Run(VideoProcessor.FindFFprobePath(), $"-show_entries {entries} -of csv=p=0 \"{path}\"");

    [Fact]
    public async Task Image_png_to_webp_keeps_size_and_colour()
    {
        var input = PathOf("in.png");
        using (var image = new Image<Rgba32>(40, 30, new Rgba32(200, 10, 10)))
            image.SaveAsPng(input);
        var output = PathOf("out.webp");

        var result = await ConversionRetryOrchestrator.ConvertImageWithRetryAsync(input, output, new ImageConversionOptions());

        Assert.True(result.Success, result.FinalError);
        using var back = SixLabors.ImageSharp.Image.Load<Rgba32>(output, out var format);
        Assert.IsType<WebpFormat>(format);
        Assert.Equal((40, 30), (back.Width, back.Height));
        var pixel = back[20, 15];
        // Lossy WebP shifts colours slightly, so the centre pixel is tested against margins around
        // (200, 10, 10) rather than exact values.
        Assert.True(pixel.R > 150 && pixel.G < 60 && pixel.B < 60, pixel.ToString());
    }

    /// <summary>Under a culture with a decimal comma, lossy JPEG XL still gets a distance that FFmpeg reads.</summary>
    [Fact]
    public async Task Image_png_to_lossy_jxl_under_a_decimal_comma_culture()
    {
        var input = PathOf("in.png");
        using (var image = new Image<Rgba32>(40, 30, new Rgba32(200, 10, 10)))
            image.SaveAsPng(input);
        var output = PathOf("out.jxl");
        // Switches the thread culture to German, where the decimal separator is a comma, before
        // converting. Any number formatted with the current culture would then print as 1,5
        // instead of 1.5.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");

        var result = await ConversionRetryOrchestrator.ConvertImageWithRetryAsync(input, output, new ImageConversionOptions());

        Assert.True(result.Success, result.FinalError);
        // ffprobe reading the codec name, width and height back shows that FFmpeg accepted the
        // encoder arguments it was given.
        Assert.Equal("jpegxl,40,30", Probe(output, "stream=codec_name,width,height"));
    }

    [Fact]
    public async Task Audio_wav_tone_to_mp3()
    {
        var input = PathOf("tone.wav");
        // FFmpeg's lavfi sine source generates a one-second 440 Hz tone as the WAV input.
        Run(VideoProcessor.FindFFmpegPath(), $"-f lavfi -i sine=frequency=440:duration=1 \"{input}\"");
        var output = PathOf("tone.mp3");

        var result = await ConversionRetryOrchestrator.ConvertAudioWithRetryAsync(input, output, new AudioConversionOptions());

        Assert.True(result.Success, result.FinalError);
        Assert.Equal("mp3", Probe(output, "stream=codec_name"));
        var seconds = double.Parse(Probe(output, "format=duration"), System.Globalization.CultureInfo.InvariantCulture);
        // MP3 encoding adds padding frames, so the duration may run a little over one second.
        Assert.InRange(seconds, 0.9, 1.2);
    }

    /// <summary>An HE profile picked for M4A output still gives AAC that decodes.</summary>
    [Theory]
    [InlineData("HE-AAC")]
    [InlineData("HE-AACv2")]
    public async Task Audio_wav_tone_to_m4a_with_an_he_profile_decodes(string profile)
    {
        var input = PathOf("tone.wav");
        // -ac 2 makes the tone stereo, which HE-AACv2's parametric stereo needs.
        Run(VideoProcessor.FindFFmpegPath(), $"-f lavfi -i sine=frequency=440:duration=1 -ac 2 \"{input}\"");
        var output = PathOf("tone.m4a");

        var result = await ConversionRetryOrchestrator.ConvertAudioWithRetryAsync(input, output, new AudioConversionOptions { AacProfile = profile });

        Assert.True(result.Success, result.FinalError);
        // Decoding the whole file to the null muxer proves the AAC stream decodes, and Run asserts
        // the exit code.
        Run(VideoProcessor.FindFFmpegPath(), $"-i \"{output}\" -f null -");
        Assert.Equal("aac", Probe(output, "stream=codec_name"));
    }

    [Fact]
    public async Task Video_mp4_clip_to_webm()
    {
        var input = PathOf("clip.mp4");
        Run(VideoProcessor.FindFFmpegPath(),
            $"-f lavfi -i testsrc=size=64x48:rate=10:duration=1 -f lavfi -i sine=duration=1 -shortest -pix_fmt yuv420p \"{input}\"");
        var output = PathOf("clip.webm");

        var result = await ConversionRetryOrchestrator.ConvertVideoWithRetryAsync(input, output, new VideoConversionOptions());

        Assert.True(result.Success, result.FinalError);
        // Probe returns one CSV line per stream, and Trim removes a stray carriage return so
        // entries compare exactly.
        var streams = Probe(output, "stream=codec_type,width,height").Split('\n').Select(s => s.Trim()).ToArray();
        Assert.Contains("video,64,48", streams);
        Assert.Contains(streams, s => s.StartsWith("audio"));
    }

    /// <summary>A two-second 48 kHz tone comes out one second long: trimmed from zero to its end
    /// time, or shifted up an octave (the pitch shift changes speed with pitch).</summary>
    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 12)]
    public async Task Audio_trim_from_zero_and_octave_shift_halve_the_tone(bool trim, int semitones)
    {
        var input = PathOf("tone.wav");
        Run(VideoProcessor.FindFFmpegPath(), $"-f lavfi -i sine=sample_rate=48000:duration=2 \"{input}\"");
        var output = PathOf("short.wav");
        var options = new AudioConversionOptions
        {
            TrimAudio = trim, TrimStart = "00:00:00", TrimEnd = "00:00:01",
            AdjustPitch = semitones != 0, PitchSemitones = semitones,
        };

        var result = await ConversionRetryOrchestrator.ConvertAudioWithRetryAsync(input, output, options);

        Assert.True(result.Success, result.FinalError);
        var seconds = double.Parse(Probe(output, "format=duration"), System.Globalization.CultureInfo.InvariantCulture);
        // A window of 20 ms either side. Two seconds trimmed to end at 00:00:01, or sped up by a
        // factor of two through a 12-semitone shift, both give 1.0.
        Assert.InRange(seconds, 0.98, 1.02);
    }

    /// <summary>With dithering the GIF goes through a palette graph, which must keep the rotation.</summary>
    [Fact]
    public async Task Video_to_dithered_gif_keeps_the_rotation()
    {
        var input = PathOf("clip.mp4");
        Run(VideoProcessor.FindFFmpegPath(), $"-f lavfi -i testsrc=size=64x48:rate=10:duration=1 -pix_fmt yuv420p \"{input}\"");
        var output = PathOf("clip.gif");
        // Rotation 90CW turns the 64x48 source on its side, so the GIF must report 48 by 64. Bayer
        // dithering sends it through the palette path.
        var options = new VideoConversionOptions { Rotation = "90CW", GifDithering = VideoConversionOptions.GifDitherMode.Bayer };

        var result = await ConversionRetryOrchestrator.ConvertVideoWithRetryAsync(input, output, options);

        Assert.True(result.Success, result.FinalError);
        Assert.Equal("48,64", Probe(output, "stream=width,height"));
    }

    [Fact]
    public async Task Document_markdown_to_docx()
    {
        var input = PathOf("notes.md");
        File.WriteAllText(input, "# Title\n\nHello *reader*.\n");
        var output = PathOf("notes.docx");

        var result = await ConversionRetryOrchestrator.ConvertDocumentWithRetryAsync(input, output, new ConversionOptions());

        Assert.True(result.Success, result.FinalError);
        using var doc = WordprocessingDocument.Open(output, false);
        // InnerText joins all text runs, so the emphasised word shows up without asterisks, as
        // Hello reader.
        var text = doc.MainDocumentPart!.Document!.Body!.InnerText;
        Assert.Contains("Title", text);
        Assert.Contains("Hello reader.", text);
    }

    [Fact]
    public async Task Archive_zip_to_tar_gz_keeps_entries()
    {
        var input = PathOf("bundle.zip");
        using (var zip = ZipFile.Open(input, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(zip.CreateEntry("docs/a.txt").Open());
            writer.Write("alpha");
        }
        var output = PathOf("bundle.tar.gz");

        // Unlike the other families, the archive call also takes the target format as a separate
        // string.
        var result = await ConversionRetryOrchestrator.ConvertArchiveWithRetryAsync(input, output, "tar.gz", new ArchiveConversionOptions());

        Assert.True(result.Success, result.FinalError);
        using var gzip = new GZipStream(File.OpenRead(output), CompressionMode.Decompress);
        using var tar = new TarReader(gzip);
        var entries = new Dictionary<string, string>();
        while (tar.GetNextEntry() is { } entry)
        {
            // Directory entries carry no DataStream and are skipped.
            if (entry.DataStream != null)
                entries[entry.Name.TrimStart('.', '/')] = new StreamReader(entry.DataStream).ReadToEnd();
        }
        Assert.Equal("alpha", entries["docs/a.txt"]);
    }

    [Fact]
    public async Task Subtitle_srt_to_vtt()
    {
        var input = PathOf("talk.srt");
        File.WriteAllText(input, "1\n00:00:01,000 --> 00:00:02,500\nHello there\n\n2\n00:00:03,000 --> 00:00:04,000\nSecond line\n");
        var output = PathOf("talk.vtt");

        var result = await ConversionRetryOrchestrator.ConvertSubtitleWithRetryAsync(input, output, new SubtitleConversionOptions { TargetFormat = "vtt" });

        Assert.True(result.Success, result.FinalError);
        var text = File.ReadAllText(output);
        Assert.StartsWith("WEBVTT", text);
        // SRT puts a comma before the milliseconds and VTT a dot. CRLF is folded to LF, so the
        // check ignores the writer's line endings.
        Assert.Contains("00:00:01.000 --> 00:00:02.500\nHello there", text.Replace("\r\n", "\n"));
        Assert.Contains("00:00:03.000 --> 00:00:04.000\nSecond line", text.Replace("\r\n", "\n"));
    }

    /// <summary>ModelConverter's own path (no Assimp): the JSON chunk of a binary glTF.</summary>
    [Fact]
    public async Task Model_glb_to_json_extracts_the_json_chunk()
    {
        var json = System.Text.Encoding.UTF8.GetBytes("{\"asset\":{\"version\":\"2.0\"},\"nodes\":[{\"name\":\"Cube\"}]}");
        // GLB chunk payloads must be a multiple of four bytes, so the 53-byte JSON rounds up to
        // 56.
        var padded = (json.Length + 3) / 4 * 4;
        var input = PathOf("scene.glb");
        using (var writer = new BinaryWriter(File.Create(input)))
        {
            writer.Write(0x46546C67u); // glTF
            // Container version 2.
            writer.Write(2u);
            // Total length is the 12-byte header plus the 8-byte chunk header plus the padded
            // payload: 12 + 8 + 56 = 76.
            writer.Write((uint)(12 + 8 + padded));
            // The chunk length counts the padded payload, not the raw JSON.
            writer.Write((uint)padded);
            writer.Write(0x4E4F534Au); // JSON
            writer.Write(json);
            // Pads with spaces, which the GLB format allows in the JSON chunk; here there are 3 of
            // them.
            writer.Write(Enumerable.Repeat((byte)' ', padded - json.Length).ToArray());
        }
        var output = PathOf("scene.json");

        var result = await ConversionRetryOrchestrator.ConvertModelWithRetryAsync(input, output, new ModelConversionOptions { TargetFormat = "json" });

        Assert.True(result.Success, result.FinalError);
        var back = JObject.Parse(File.ReadAllText(output));
        // JObject.Parse tolerates the trailing spaces, so these checks test the extracted content
        // rather than the exact bytes.
        Assert.Equal("Cube", (string?)back["nodes"]![0]!["name"]);
        Assert.Equal("2.0", (string?)back["asset"]!["version"]);
    }
}
