/*
 * Each test runs one informational command in a new CliSandbox and reads its JSON answer. Results
 * mostly sit under "data", and failures carry an "errors" array. The tests expect exit code 5 from
 * the failing licence commands, 4 from the failing module commands and 0 otherwise. The licence
 * and module tests start with no licence and no installed modules, and check what is reported and
 * what is left on disk.
 */
namespace Selmelia.Tests.Cli;

/// <summary>inspect, license, formats and modules: what each reports, and what it leaves on disk.</summary>
public class CliInfoCommandTests
{
    [Fact]
    public void InspectReportsTheFileAndItsImageSize()
    {
        using var sandbox = new CliSandbox();
        // The test expects the reported width and height to equal these 40 x 30 pixels, and the
        // reported size to equal the written file's length in bytes.
        var input = sandbox.WritePng("photo.png", 40, 30);

        var (code, json) = sandbox.RunJson("inspect", "--input", input);

        var data = json["data"]!;
        Assert.Equal(0, code);
        Assert.Equal("image", (string?)data["fileCategory"]);
        Assert.Equal(new FileInfo(input).Length, (long)data["fileSizeBytes"]!);
        // Comparing the two sizes as one tuple makes a failure show width and height together.
        Assert.Equal((40, 30), ((int)data["metadata"]!["width"]!, (int)data["metadata"]!["height"]!));
        Assert.Contains(data["supportedOutputFormats"]!.AsArray(), f => (string?)f == "jpg");
    }

    [Fact]
    public void LicenseStatusIsFreeWithoutALicence()
    {
        using var sandbox = new CliSandbox();

        var (code, json) = sandbox.RunJson("license", "status");

        Assert.Equal(0, code);
        Assert.Equal("Free", (string?)json["data"]!["tier"]);
        // With no licence, the tier is reported as Free while isValid stays false, so a Free tier
        // alone does not mean a valid licence.
        Assert.False((bool)json["data"]!["isValid"]!);
    }

    [Fact]
    public void LicenseActivateRefusesWhenTheServerIsUnreachableAndStoresNoKey()
    {
        using var sandbox = new CliSandbox();

        var (code, json) = sandbox.RunJson("license", "activate", "--key", "ABCD-EFGH-1234-5678");

        Assert.Equal(5, code);
        // Unlike the other commands checked here, activate puts success and licenseType at the top
        // level of the JSON, not under "data".
        Assert.False((bool)json["success"]!);
        Assert.Equal("Free", (string?)json["licenseType"]);
        Assert.NotEmpty(json["errors"]!.AsArray());
        // The failed activation must not persist the key: no license.dat may appear under the
        // sandbox's LocalAppData/Selmelia folder.
        Assert.False(File.Exists(Path.Combine(sandbox.LocalAppData, "Selmelia", "license.dat")));
    }

    [Fact]
    public void LicenseValidateFailsWithoutALicence()
    {
        using var sandbox = new CliSandbox();

        var (code, json) = sandbox.RunJson("license", "validate");

        Assert.Equal(5, code);
        Assert.False((bool)json["data"]!["isValid"]!);
    }

    [Fact]
    public void FormatsListNamesInputsAndOutputsPerCategory()
    {
        using var sandbox = new CliSandbox();

        var (code, json) = sandbox.RunJson("formats", "list");

        Assert.Equal(0, code);
        Assert.Contains(json["data"]!["image"]!["input"]!.AsArray(), f => (string?)f == "png");
        Assert.Contains(json["data"]!["subtitle"]!["output"]!.AsArray(), f => (string?)f == "vtt");
    }

    [Fact]
    public void ModulesListShowsEachModuleNotInstalled()
    {
        using var sandbox = new CliSandbox();

        var (code, json) = sandbox.RunJson("modules", "list");

        var modules = json["data"]!["modules"]!.AsArray();
        Assert.Equal(0, code);
        Assert.Contains(modules, m => (string?)m!["id"] == "libreoffice");
        Assert.Contains(modules, m => (string?)m!["id"] == "ocr");
        // Assert.All fails if any listed module reports installed as true.
        Assert.All(modules, m => Assert.False((bool)m!["installed"]!));
    }

    [Fact]
    public void ModulesPrepareReportsAModuleThatIsNotBundled()
    {
        using var sandbox = new CliSandbox();

        var (code, json) = sandbox.RunJson("modules", "prepare", "libreoffice");

        Assert.Equal(4, code);
        // "data" is an array with one entry per requested module, so index 0 is libreoffice here.
        Assert.False((bool)json["data"]![0]!["bundled"]!);
        Assert.Contains("not bundled", (string?)json["errors"]![0]);
    }

    [Theory]
    [InlineData("libreoffice")]
    [InlineData("ocr")]
    [InlineData("rembg")]
    public void ModulesInstallReportsTheFailedDownload(string module)
    {
        using var sandbox = new CliSandbox();

        var (code, json) = sandbox.RunJson("modules", "install", module);

        // Each InlineData id runs as its own case, and each expects exit code 4 with data[0].id
        // echoing that id.
        Assert.Equal(4, code);
        Assert.Equal(module, (string?)json["data"]![0]!["id"]);
        Assert.False((bool)json["data"]![0]!["ready"]!);
        Assert.Contains("Failed to download", (string?)json["errors"]![0]);
    }
}
