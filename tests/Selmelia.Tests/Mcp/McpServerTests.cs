using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Selmelia.Tests.Mcp;

/// <summary>Each tool group as an MCP client sees it, over stdio and over loopback HTTP.</summary>
public sealed class McpServerTests : IClassFixture<McpServerFixture>, IDisposable
{
    private readonly McpServerFixture _server;
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelia-mcp-").FullName;

    public McpServerTests(McpServerFixture server) => _server = server;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task ListsEveryToolUnderItsSnakeCaseName(string transport)
    {
        var tools = await _server.Client(transport).ListToolsAsync();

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
        File.WriteAllBytes(Path.Combine(_dir, "pic.png"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "text");
        File.WriteAllBytes(Path.Combine(_dir, "sub", "deep.jpg"), [4]);

        var found = await _server.CallAsync(transport, "find_files", new() { ["path"] = _dir, ["recursive"] = true, ["category"] = "image" });

        Assert.True(found.GetProperty("success").GetBoolean());
        var items = found.GetProperty("data").GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(["deep.jpg", "pic.png"], items.Select(item => item.GetProperty("name").GetString()).Order());
        Assert.All(items, item => Assert.Equal("image", item.GetProperty("fileCategory").GetString()));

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
        var image = Assert.Single(formats.GetProperty("data").EnumerateObject());
        Assert.Equal("image", image.Name);
        Assert.Contains("png", image.Value.GetProperty("input").EnumerateArray().Select(format => format.GetString()));

        var modules = await _server.CallAsync(transport, "list_modules", new());
        Assert.True(modules.GetProperty("success").GetBoolean());
        Assert.NotEmpty(modules.GetProperty("data").GetProperty("modules").EnumerateArray());

        var licence = await _server.CallAsync(transport, "get_license_status", new());
        Assert.True(licence.GetProperty("success").GetBoolean());
        Assert.False(licence.GetProperty("data").GetProperty("isValid").GetBoolean());
    }

    [Theory]
    [InlineData("stdio")]
    [InlineData("http")]
    public async Task ConvertsAPngToBmpThroughTheCli(string transport)
    {
        var input = Path.Combine(_dir, "red.png");
        using (var made = new Image<Rgba32>(6, 4, new Rgba32(255, 0, 0)))
        {
            made.SaveAsPng(input);
        }

        var converted = await _server.CallAsync(transport, "convert_file", new() { ["inputPath"] = input, ["outputFormat"] = "bmp", ["outputDir"] = Path.Combine(_dir, "out") });

        Assert.True(converted.GetProperty("success").GetBoolean(), converted.ToString());
        var result = Assert.Single(converted.GetProperty("data").GetProperty("results").EnumerateArray());
        Assert.False(result.GetProperty("retry").TryGetProperty("retryLog", out _));
        var output = result.GetProperty("output").GetString()!;
        Assert.Equal(".bmp", Path.GetExtension(output));
        using var readBack = Image.Load<Rgba32>(output);
        Assert.Equal((6, 4), (readBack.Width, readBack.Height));
        Assert.Equal(new Rgba32(255, 0, 0), readBack[3, 2]);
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
        Assert.DoesNotContain(key, activated.ToString());
    }
}
