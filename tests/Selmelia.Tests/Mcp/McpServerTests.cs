/*
 * Drives the MCP host end to end through the shared fixture, running every test once per transport
 * so that stdio and loopback HTTP must give the same answers. Each test writes its inputs into a
 * fresh temporary folder, calls tools through the fixture's CallAsync, and reads the envelope's
 * success, data, exitCode and errors fields. Converted files are read back with ImageSharp or
 * ZipFile rather than trusting the envelope alone. Because CallAsync fails on a protocol-level
 * error, refusals show up only as success false with the CLI's exit code and message.
 */
using System.IO.Compression;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Selmelia.Tests.Mcp;

/// <summary>Each tool group as an MCP client sees it, over stdio and over loopback HTTP.</summary>
public sealed class McpServerTests : IClassFixture<McpServerFixture>, IDisposable
{
    private readonly McpServerFixture _server;
    /// <summary>
    /// xUnit builds a new instance for every test case, so each theory row gets its own folder, and
    /// Dispose removes it with anything the tools wrote there; the server processes stay shared
    /// through the class fixture.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelia-mcp-").FullName;

    public McpServerTests(McpServerFixture server) => _server = server;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task ListsEveryToolUnderItsSnakeCaseName(string transport)
    {
        var tools = await _server.Client(transport).ListToolsAsync();

        // Comparing the sorted names against the full list means a missing tool and an extra one
        // both fail the test, so a tool added to the host needs its name added here.
        Assert.Equal(
            new[]
            {
                "activate_license", "convert_batch", "convert_file", "copy_file", "find_files", "get_help", "get_license_status",
                "inspect_file", "install_modules", "interpolate_video", "list_formats", "list_modules", "prepare_modules",
                "remove_background", "run_pipeline", "split_audio_stems", "upscale_image", "upscale_video", "validate_license",
            },
            tools.Select(tool => tool.Name).Order());
    }

    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task FindsAndCopiesFilesInProcess(string transport)
    {
        Directory.CreateDirectory(Path.Combine(_dir, "sub"));
        // The PNG and JPG files hold a few arbitrary bytes, so finding them as images shows the
        // category is decided without decoding their content; notes.txt is the file the category
        // filter must drop.
        File.WriteAllBytes(Path.Combine(_dir, "pic.png"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "text");
        File.WriteAllBytes(Path.Combine(_dir, "sub", "deep.jpg"), [4]);

        // With recursive set, sub/deep.jpg is found as well, so the expected names are deep.jpg
        // and pic.png.
        var found = await _server.CallAsync(transport, "find_files", new() { ["path"] = _dir, ["recursive"] = true, ["category"] = "image" });

        Assert.True(found.GetProperty("success").GetBoolean());
        var items = found.GetProperty("data").GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(["deep.jpg", "pic.png"], items.Select(item => item.GetProperty("name").GetString()).Order());
        Assert.All(items, item => Assert.Equal("image", item.GetProperty("fileCategory").GetString()));

        // Neither out nor out/new exists yet, so the copy must create the parent folders, and with
        // no file already at the destination the reported disposition is new.
        var destination = Path.Combine(_dir, "out", "new", "pic.png");
        var copied = await _server.CallAsync(transport, "copy_file", new() { ["sourcePath"] = Path.Combine(_dir, "pic.png"), ["destinationPath"] = destination });

        Assert.True(copied.GetProperty("success").GetBoolean());
        Assert.Equal("new", copied.GetProperty("data").GetProperty("outputDisposition").GetString());
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(destination));
    }

    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task AnswersHelpFormatsModulesAndLicenceStatusFromTheCli(string transport)
    {
        var help = await _server.CallAsync(transport, "get_help", new() { ["topic"] = "convert" });
        Assert.True(help.GetProperty("success").GetBoolean());
        Assert.Contains("--output-format", help.GetProperty("data").GetProperty("text").GetString());

        var formats = await _server.CallAsync(transport, "list_formats", new() { ["category"] = "image" });
        Assert.True(formats.GetProperty("success").GetBoolean());
        // Filtering by image must leave a single property in data, named after the category, whose
        // input list includes png.
        var image = Assert.Single(formats.GetProperty("data").EnumerateObject());
        Assert.Equal("image", image.Name);
        Assert.Contains("png", image.Value.GetProperty("input").EnumerateArray().Select(format => format.GetString()));

        var modules = await _server.CallAsync(transport, "list_modules", new());
        Assert.True(modules.GetProperty("success").GetBoolean());
        Assert.NotEmpty(modules.GetProperty("data").GetProperty("modules").EnumerateArray());

        var licence = await _server.CallAsync(transport, "get_license_status", new());
        Assert.True(licence.GetProperty("success").GetBoolean());
        // The fixture's profile has no licence file, so the status call itself succeeds while
        // reporting the licence as not valid.
        Assert.False(licence.GetProperty("data").GetProperty("isValid").GetBoolean());
    }

    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task ConvertsAPngToBmpThroughTheCli(string transport)
    {
        var input = WriteRedPng("red.png");

        var converted = await _server.CallAsync(transport, "convert_file", new() { ["inputPath"] = input, ["outputFormat"] = "bmp", ["outputDir"] = Path.Combine(_dir, "out") });

        Assert.True(converted.GetProperty("success").GetBoolean(), converted.ToString());
        var result = Assert.Single(converted.GetProperty("data").GetProperty("results").EnumerateArray());
        // GetProperty throws when retry is absent, so the retry object must exist; only its
        // retryLog member must be missing.
        Assert.False(result.GetProperty("retry").TryGetProperty("retryLog", out _));
        var output = result.GetProperty("output").GetString()!;
        Assert.Equal(".bmp", Path.GetExtension(output));
        using var readBack = Image.Load<Rgba32>(output);
        // The 6 by 4 size and the red pixel at column 3, row 2 come from WriteRedPng; an Rgba32
        // built from three bytes has full alpha, matching the opaque source pixel.
        Assert.Equal((6, 4), (readBack.Width, readBack.Height));
        Assert.Equal(new Rgba32(255, 0, 0), readBack[3, 2]);
    }

    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task InspectsAFileThroughTheCli(string transport)
    {
        var input = WriteRedPng("red.png");

        var inspected = await _server.CallAsync(transport, "inspect_file", new() { ["inputPath"] = input });

        Assert.True(inspected.GetProperty("success").GetBoolean(), inspected.ToString());
        var data = inspected.GetProperty("data");
        Assert.Equal("image", data.GetProperty("fileCategory").GetString());
        Assert.Equal((6, 4), (data.GetProperty("metadata").GetProperty("width").GetInt32(), data.GetProperty("metadata").GetProperty("height").GetInt32()));
        Assert.Contains("bmp", data.GetProperty("supportedOutputFormats").EnumerateArray().Select(format => format.GetString()));
    }

    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task BatchConvertsTheFilesOfItsCategoryInAFolder(string transport)
    {
        WriteRedPng("in/red.png");
        // notes.txt sits in the same input folder, so finding only red.bmp in the output shows the
        // image category filter skipped it.
        File.WriteAllText(Path.Combine(_dir, "in", "notes.txt"), "text");
        var outDir = Path.Combine(_dir, "out");

        var batch = await _server.CallAsync(transport, "convert_batch", new() { ["inputDir"] = Path.Combine(_dir, "in"), ["category"] = "image", ["outputFormat"] = "bmp", ["outputDir"] = outDir });

        Assert.True(batch.GetProperty("success").GetBoolean(), batch.ToString());
        Assert.Equal(new[] { "red.bmp" }, Directory.GetFiles(outDir).Select(Path.GetFileName));
        using var readBack = Image.Load<Rgba32>(Path.Combine(outDir, "red.bmp"));
        Assert.Equal(new Rgba32(255, 0, 0), readBack[3, 2]);
    }

    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task PipelineHandsEachStepsOutputToTheNext(string transport)
    {
        var input = WriteRedPng("red.png");
        // The anonymous step objects are serialized as the steps argument; the convert step turns
        // red.png into red.bmp, and the tool step must then zip that file, not the original.
        var steps = new object[] { new { kind = "convert", outputFormat = "bmp" }, new { kind = "tool", tool = "compress-zip" } };

        var pipeline = await _server.CallAsync(transport, "run_pipeline", new() { ["inputPath"] = input, ["steps"] = steps, ["outputDir"] = Path.Combine(_dir, "out") });

        Assert.True(pipeline.GetProperty("success").GetBoolean(), pipeline.ToString());
        var result = Assert.Single(pipeline.GetProperty("data").GetProperty("results").EnumerateArray());
        // finalOutput is the last step's file; a single entry named red.bmp that decodes to red
        // shows the BMP, not the PNG, reached the second step.
        using var zip = ZipFile.OpenRead(result.GetProperty("finalOutput").GetString()!);
        var entry = Assert.Single(zip.Entries);
        Assert.Equal("red.bmp", entry.FullName);
        using var readBack = Image.Load<Rgba32>(entry.Open());
        Assert.Equal(new Rgba32(255, 0, 0), readBack[3, 2]);
    }

    /// <summary>
    /// Tools that need a model or module download (refused: the sandbox has no network) or a paid
    /// tier (refused on Free) pass the CLI's own exit code and message through.
    /// </summary>
    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task ToolsNeedingAModelADownloadOrAPaidTierAnswerWithTheCliError(string transport)
    {
        var image = WriteRedPng("red.png");
        // The audio and video inputs are a single zero byte, so these calls are expected to end at
        // the tier or download check rather than at decoding.
        var audio = Path.Combine(_dir, "song.wav");
        var video = Path.Combine(_dir, "clip.mp4");
        File.WriteAllBytes(audio, [0]);
        File.WriteAllBytes(video, [0]);
        // Each row pairs a tool and its arguments with the exit code and first error the CLI gives
        // in the fixture's offline Free profile; a null error checks the exit code only.
        var calls = new (string Tool, Dictionary<string, object?> Arguments, int ExitCode, string? Error)[]
        {
            ("upscale_image", new() { ["inputPath"] = image }, 3, "Failed to download Upscale (Quality)."),
            ("remove_background", new() { ["inputPath"] = image }, 2, "Background removal requires a Basic or Pro license."),
            ("split_audio_stems", new() { ["inputPath"] = audio }, 2, "Stem splitting requires a Basic or Pro license."),
            ("interpolate_video", new() { ["inputPath"] = video }, 2, "Video AI features require a Basic or Pro license."),
            ("upscale_video", new() { ["inputPath"] = video }, 3, "Failed to download Upscale (Quality)."),
            ("install_modules", new() { ["moduleNames"] = new[] { "upscaler" } }, 4, "Failed to download Upscale (Quality)."),
            ("prepare_modules", new() { ["moduleNames"] = new[] { "upscaler" } }, 4, "Upscale (Quality) is not bundled with this build. Use `modules install` for downloadable modules."),
            ("validate_license", new(), 5, null),
        };

        foreach (var (tool, arguments, exitCode, error) in calls)
        {
            var answer = await _server.CallAsync(transport, tool, arguments);

            Assert.False(answer.GetProperty("success").GetBoolean(), tool);
            // Putting the tool name in both tuples makes a failing row name its tool in the
            // assertion message.
            Assert.Equal((tool, exitCode), (tool, answer.GetProperty("exitCode").GetInt32()));
            if (error is not null)
            {
                Assert.Equal((tool, error), (tool, answer.GetProperty("errors")[0].GetString()));
            }
        }

        // After all the refused calls the folder holds only the three inputs, so none of the tools
        // left an output file behind.
        Assert.Equal(["clip.mp4", "red.png", "song.wav"], Directory.GetFiles(_dir).Select(Path.GetFileName).Order());
    }

    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task RefusesLicenceActivationWithoutEchoingTheKey(string transport)
    {
        const string key = "NOT-A-REAL-KEY-7Q2W";

        var activated = await _server.CallAsync(transport, "activate_license", new() { ["licenseKey"] = key });

        Assert.False(activated.GetProperty("success").GetBoolean());
        Assert.NotEqual(0, activated.GetProperty("exitCode").GetInt32());
        Assert.NotEmpty(activated.GetProperty("errors").EnumerateArray());
        // JsonElement.ToString gives the raw JSON of the whole envelope, so the key must appear in
        // no field, errors and data included.
        Assert.DoesNotContain(key, activated.ToString());
    }

    private string WriteRedPng(string name)
    {
        var path = Path.Combine(_dir, name);
        // Creating the parent folder lets callers pass a nested name such as in/red.png.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var made = new Image<Rgba32>(6, 4, new Rgba32(255, 0, 0));
        made.SaveAsPng(path);
        return path;
    }
}
