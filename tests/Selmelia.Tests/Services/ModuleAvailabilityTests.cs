/*
 * Points the module folder at a fresh empty folder, lays out module files by hand, and checks that
 * availability, preparation and uninstall find them there. Module lookups are cached, so each test
 * clears the cache after changing files on disk.
 */
using Selmelia.Utilities;

namespace Selmelia.Tests.Services;

[Collection(ServicesCollection.Name)]
public class ModuleAvailabilityTests(TempProfile profile)
{
    /// <summary>A new empty folder, saved as the custom module folder.</summary>
    private string NewModuleRoot()
    {
        var moduleRoot = profile.NewFolder();
        // The setting goes to the shared profile's settings file, so it stays in force for later
        // tests in the collection until one overwrites it.
        var settings = UserSettings.LoadSettings();
        settings.CustomModuleInstallPath = moduleRoot;
        UserSettings.SaveSettings(settings);
        return moduleRoot;
    }

    [Fact]
    public async Task AModelInTheChosenModuleFolderIsReadyWithoutADownload()
    {
        var module = ModuleManager.ModuleType.Upscaler;
        var moduleRoot = NewModuleRoot();
        // A model is looked for under models and the module's folder name; a short text file there
        // is enough for it to count.
        var moduleFolder = Directory.CreateDirectory(Path.Combine(moduleRoot, "models", ModuleManager.GetModuleFolderName(module))).FullName;
        File.WriteAllText(Path.Combine(moduleFolder, "quality.onnx"), "model");
        ModuleInstallService.InvalidateModuleCaches(module);

        var availability = ModuleInstallService.GetAvailability(module);
        // With the model already in place, PrepareAsync reports it installed and returns that
        // folder as its path without downloading.
        var result = await ModuleInstallService.PrepareAsync(module);

        Assert.Equal(ModuleAvailabilityState.Ready, availability);
        Assert.True(result.Success && result.Installed, result.ErrorMessage);
        Assert.Equal(moduleFolder, result.InstallPath);
    }

    [Fact]
    public async Task UninstallRemovesTheWholeFolderOfAModuleFoundByItsExecutable()
    {
        var module = ModuleManager.ModuleType.Inkscape;
        var moduleRoot = NewModuleRoot();
        // Only bin holds the executable, so checking that share goes too shows uninstall deletes
        // the module's whole folder.
        var moduleFolder = Path.Combine(moduleRoot, "tools", ModuleManager.GetModuleFolderName(module));
        Directory.CreateDirectory(Path.Combine(moduleFolder, "bin"));
        Directory.CreateDirectory(Path.Combine(moduleFolder, "share"));
        File.WriteAllText(Path.Combine(moduleFolder, "bin", "inkscape.com"), "exe");
        File.WriteAllText(Path.Combine(moduleFolder, "share", "data.txt"), "data");
        ModuleInstallService.InvalidateModuleCaches(module);

        var (success, error) = await ModuleManager.UninstallModuleAsync(module);
        // Clearing the cache again makes IsModuleInstalled look at disk rather than at the state
        // cached before the uninstall.
        ModuleInstallService.InvalidateModuleCaches(module);

        Assert.True(success, error);
        Assert.False(Directory.Exists(moduleFolder));
        Assert.False(ModuleManager.IsModuleInstalled(module));
    }
}
