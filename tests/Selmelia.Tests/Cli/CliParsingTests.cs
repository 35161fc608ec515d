/*
 * Runs the built CLI in a throwaway sandbox and checks how it parses arguments. It covers legacy
 * prefixes and job files reaching their commands, unknown options and --set or --params becoming
 * one conversion setting, bad values rejected as usage errors, and the exit code for each failure.
 * Each test judges only the exit code, the output streams and the files left behind.
 */
using SixLabors.ImageSharp;

namespace Selmelia.Tests.Cli;

/// <summary>The parsing rules the commands rest on: legacy syntax, options, --set/--params and exit codes.</summary>
public class CliParsingTests
{
    /// <summary>
    /// Each row gives the command to report, whether a legacy warning is expected, and the
    /// arguments. Only the --dev-cli forms warn; the cli and --cli prefixes and a bare --input do
    /// not.
    /// </summary>
    [Theory]
    [InlineData("formats list", true, "--dev-cli", "--list-formats")]
    [InlineData("modules list", true, "--dev-cli", "--list-modules")]
    [InlineData("inspect", true, "--dev-cli", "--diagnose", "{png}")]
    [InlineData("convert", true, "--dev-cli", "--input", "{png}", "--output-format", "bmp")]
    [InlineData("convert", false, "--input", "{png}", "--output-format", "bmp")]
    [InlineData("formats list", false, "--cli", "formats")]
    [InlineData("formats list", false, "cli", "formats")]
    public void LegacySyntaxAndPrefixesReachTheirCommand(string command, bool legacyWarning, params string[] args)
    {
        using var sandbox = new CliSandbox();
        var png = sandbox.WritePng("in.png");

        // The {png} placeholder becomes the sandbox input path, and RunJson adds --json so the
        // result object can be read.
        var (code, json) = sandbox.RunJson(args.Select(a => a.Replace("{png}", png)).ToArray());

        Assert.Equal(0, code);
        Assert.Equal(command, (string?)json["command"]);
        // Comparing with true turns a missing warnings node into false.
        Assert.Equal(legacyWarning, json["warnings"]?.ToJsonString().Contains("Legacy CLI syntax") == true);
    }

    [Fact]
    public void LegacyJobFileRunsItsTasks()
    {
        using var sandbox = new CliSandbox();
        var png = sandbox.WritePng("in.png");
        // Serializing the path quotes and escapes it, so a Windows path with backslashes still
        // yields valid JSON.
        var job = sandbox.WriteText("job.json", "{\"tasks\":[{\"input\":" + System.Text.Json.JsonSerializer.Serialize(png) + ",\"outputFormat\":\"bmp\"}]}");

        var (code, json) = sandbox.RunJson("--dev-cli", "--job", job);

        Assert.Equal(0, code);
        Assert.Equal("batch", (string?)json["command"]);
        // The output lands beside the input with the new extension: in.png becomes in.bmp.
        Assert.True(File.Exists(sandbox.PathOf("in.bmp")));
    }

    /// <summary>An option the CLI does not know is a conversion setting: named, inline, --set and --params
    /// all reach the same setting, and one that no converter reads changes nothing.</summary>
    [Theory]
    [InlineData(16, "--custom-width", "16")]
    [InlineData(16, "--custom-width=16")]
    [InlineData(16, "--set", "custom-width=16")]
    [InlineData(16, "--params", "{\"customWidth\":16}")]
    [InlineData(64, "--no-such-option", "16")]
    public void AdvancedOptionsReachTheConverter(int expectedWidth, params string[] option)
    {
        using var sandbox = new CliSandbox();
        var output = sandbox.PathOf("out.png");

        var (code, _, stderr) = sandbox.Run(["convert", "--input", sandbox.WritePng("in.png"), "--output", output, "--custom-height", "12", .. option]);

        Assert.True(code == 0, stderr);
        using var image = Image.Load(output);
        // The source is 64x48. The four working rows expect 16x12, while the unknown option
        // expects the source size, so the height setting alone must not resize.
        Assert.Equal((expectedWidth, expectedWidth == 64 ? 48 : 12), (image.Width, image.Height));
    }

    [Theory]
    [InlineData("--set", "nokey", "Invalid --set value")]
    [InlineData("--set", "=5", "Invalid --set value")]
    [InlineData("--params", "{bad", "Unexpected end")]
    [InlineData("--params", "[1,2]", "JSON object")]
    public void BadSetOrParamsIsAUsageErrorInBothOutputModes(string option, string value, string message)
    {
        using var sandbox = new CliSandbox();
        string[] args = ["convert", "--input", sandbox.WritePng("in.png"), "--output-format", "jpg", option, value];

        var (code, stdout, stderr) = sandbox.Run(args);
        var (jsonCode, json) = sandbox.RunJson(args);

        // Plain mode must exit 1 with an empty stdout and the message on stderr. JSON mode must
        // report the same code and message, and neither run may create in.jpg.
        Assert.Equal(1, code);
        Assert.Equal("", stdout);
        Assert.Contains(message, stderr);
        Assert.Equal(1, jsonCode);
        Assert.Equal(1, (int)json["exitCode"]!);
        Assert.Contains(message, (string?)json["errors"]![0]);
        Assert.False(File.Exists(sandbox.PathOf("in.jpg")));
    }

    [Theory]
    [InlineData(1, "bogus")]
    [InlineData(1, "convert")]
    [InlineData(1, "convert", "--input", "{png}")]
    [InlineData(1, "convert", "--input", "{png}", "--output", "{png}")]
    [InlineData(1, "batch", "--output-format", "jpg")]
    [InlineData(1, "batch", "--input", "{png}", "--input-dir", "{dir}", "--output-format", "jpg")]
    [InlineData(1, "batch", "--input-dir", "{dir}", "--output-format", "jpg")]
    [InlineData(1, "batch", "--input-dir", "{dir}", "--category", "bogus", "--output-format", "jpg", "--output-dir", "{dir}")]
    [InlineData(1, "inspect", "--input", "{png}", "--mode", "deep")]
    [InlineData(1, "tools", "identify")]
    [InlineData(1, "modules", "install")]
    [InlineData(3, "convert", "--input", "{missing}", "--output-format", "jpg")]
    [InlineData(3, "batch", "--input-dir", "{missing}", "--output-format", "jpg", "--output-dir", "{dir}")]
    [InlineData(3, "batch", "--input-dir", "{dir}", "--include-pattern", "zz*", "--output-format", "jpg", "--output-dir", "{dir}")]
    [InlineData(3, "batch", "--job", "{missing}")]
    [InlineData(3, "inspect", "--input", "{missing}")]
    [InlineData(3, "tools", "hash", "--input", "{missing}")]
    [InlineData(4, "convert", "--input", "{png}", "--output-format", "zzz")]
    public void ExitCodesForUsageErrorsMissingInputsAndFailedConversions(int expected, params string[] args)
    {
        using var sandbox = new CliSandbox();
        // The PNG sits in the in subfolder, so {dir} holds exactly one image, and zz* matches
        // nothing in it.
        var png = sandbox.WritePng("in/in.png");
        var values = new Dictionary<string, string> { ["{png}"] = png, ["{dir}"] = sandbox.PathOf("in"), ["{missing}"] = sandbox.PathOf("missing.png") };

        // Arguments other than the three placeholders pass through unchanged.
        var (code, stdout, stderr) = sandbox.Run(args.Select(a => values.GetValueOrDefault(a, a)).ToArray());

        Assert.True(expected == code, $"exit {code}: {stderr}");
        // Splitting on both \r and \n leaves empty entries for CRLF, which the length check skips.
        // At least one line must be a message rather than progress.
        Assert.Contains(stderr.Split('\r', '\n'), line => line.Length > 0 && !line.StartsWith("Progress:"));
        Assert.DoesNotContain("Converted:", stdout);
    }
}
