using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace Selmelia.Tests.Cli;

/// <summary>convert and batch, each read back from the files they write.</summary>
public class CliConversionTests
{
    [Fact]
    public void ConvertWritesADecodableImageInTheNewFormat()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WritePng("photo.png");

        var (code, json) = sandbox.RunJson("convert", "--input", input, "--output-format", "jpg");

        Assert.Equal(0, code);
        var output = (string)json["results"]![0]!["output"]!;
        Assert.Equal(sandbox.PathOf("photo.jpg"), output);
        using var image = Image.Load(output, out var format);
        Assert.IsType<JpegFormat>(format);
        Assert.Equal((64, 48), (image.Width, image.Height));
    }

    /// <summary>The desktop's history list reloads this file, so CLI conversions show there too.</summary>
    [Fact]
    public void ConvertRecordsItselfInTheConversionHistory()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WritePng("photo.png");

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "bmp");

        Assert.True(code == 0, stderr);
        var history = JsonNode.Parse(File.ReadAllText(Path.Combine(sandbox.LocalAppData, "Selmelia", "conversion_history.json")))!;
        var entry = Assert.Single(history.AsArray());
        Assert.Equal(input, (string?)entry!["OriginalPath"]);
        Assert.Equal(sandbox.PathOf("photo.bmp"), (string?)entry["TargetPath"]);
    }

    [Theory]
    [InlineData("talk.srt", "1\n00:00:01,000 --> 00:00:02,500\nHello there\n", "vtt", "00:00:01.000 --> 00:00:02.500\nHello there")]
    [InlineData("people.csv", "name,age\nAda,36\n", "json", "\"name\": \"Ada\"")]
    [InlineData("notes.md", "# Title\n\nSome *text*.\n", "html", "<h1 id=\"title\">Title</h1>")]
    public void ConvertRoutesTextFormatsToTheirEngine(string name, string content, string format, string expected)
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText(name, content);

        var (code, stdout, stderr) = sandbox.Run("convert", "--input", input, "--output-format", format);

        Assert.True(code == 0, stderr);
        var output = Path.ChangeExtension(input, format);
        Assert.Contains("Converted: " + input + " -> " + output, stdout);
        Assert.Contains(expected, File.ReadAllText(output).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void BatchConvertsOnlyTheFilesItsPatternMatches()
    {
        using var sandbox = new CliSandbox();
        sandbox.WritePng("in/keep.png");
        sandbox.WritePng("in/skip.png");
        var outDir = sandbox.PathOf("out");

        var (code, json) = sandbox.RunJson("batch", "--input-dir", sandbox.PathOf("in"), "--include-pattern", "keep*",
            "--output-format", "bmp", "--output-dir", outDir);

        Assert.Equal(0, code);
        Assert.Single(json["results"]!.AsArray());
        Assert.Equal(new[] { "keep.bmp" }, Directory.GetFiles(outDir).Select(Path.GetFileName));
        using var image = Image.Load(Path.Combine(outDir, "keep.bmp"));
        Assert.Equal(64, image.Width);
    }

    [Fact]
    public void BatchOfTwoInputsIsRefusedOnTheFreeTier()
    {
        using var sandbox = new CliSandbox();
        var outDir = sandbox.PathOf("out");

        var (code, json) = sandbox.RunJson("batch", "--input", sandbox.WritePng("a.png"), "--input", sandbox.WritePng("b.png"),
            "--output-format", "jpg", "--output-dir", outDir);

        Assert.Equal(2, code);
        Assert.Equal("Free", (string?)json["licenseType"]);
        Assert.Contains("requires a Basic or Pro license", (string?)json["errors"]![0]);
        Assert.False(Directory.Exists(outDir) && Directory.EnumerateFiles(outDir).Any());
    }
}
