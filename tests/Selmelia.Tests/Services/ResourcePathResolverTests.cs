/*
 * Checks where ResolveToolOrModelPath looks inside the custom module folder for tools and models.
 */
using Selmelia.Utilities;

namespace Selmelia.Tests.Services;

[Collection(ServicesCollection.Name)]
public class ResourcePathResolverTests(TempProfile profile)
{
    [Theory]
    [InlineData("tools/sample-tool/run.exe", "sample-tool/run.exe", "tools/sample-tool/run.exe")]
    [InlineData("models/sample-model/weights.bin", "sample-model/weights.bin", "models/sample-model/weights.bin")]
    [InlineData("sample-legacy/data.bin", "sample-legacy/data.bin", "sample-legacy/data.bin")]
    [InlineData(null, "sample-missing/run.exe", "tools/sample-missing/run.exe")]
    public void ToolAndModelPathsResolveUnderTheChosenModuleFolder(string? existing, string request, string expected)
    {
        var moduleRoot = profile.NewFolder();
        var settings = UserSettings.LoadSettings();
        settings.CustomModuleInstallPath = moduleRoot;
        UserSettings.SaveSettings(settings);
        // An existing file is found where it is, under tools, models or straight under the root; a
        // request for a file that exists nowhere resolves under tools, as the last row shows.
        if (existing != null)
        {
            var file = Path.Combine(moduleRoot, existing);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "x");
        }

        // The request is passed as path segments, for example sample-tool and run.exe.
        var resolved = ResourcePathResolver.ResolveToolOrModelPath(request.Split('/'));

        Assert.Equal(Path.Combine(moduleRoot, expected), resolved);
    }
}
