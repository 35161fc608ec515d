using Selmelia.Utilities;

namespace Selmelia.Tests.Services;

[Collection(ServicesCollection.Name)]
public class ModuleAvailabilityTests(TempProfile profile)
{
    [Fact]
    public async Task AModelInTheChosenModuleFolderIsReadyWithoutADownload()
    {
        var module = ModuleManager.ModuleType.Upscaler;
        var moduleRoot = profile.NewFolder();
        var settings = UserSettings.LoadSettings();
        settings.CustomModuleInstallPath = moduleRoot;
        UserSettings.SaveSettings(settings);
        var moduleFolder = Directory.CreateDirectory(Path.Combine(moduleRoot, "models", ModuleManager.GetModuleFolderName(module))).FullName;
        File.WriteAllText(Path.Combine(moduleFolder, "quality.onnx"), "model");
        ModuleInstallService.InvalidateModuleCaches(module);

        var availability = ModuleInstallService.GetAvailability(module);
        var result = await ModuleInstallService.PrepareAsync(module);

        Assert.Equal(ModuleAvailabilityState.Ready, availability);
        Assert.True(result.Success && result.Installed, result.ErrorMessage);
        Assert.Equal(moduleFolder, result.InstallPath);
    }
}
