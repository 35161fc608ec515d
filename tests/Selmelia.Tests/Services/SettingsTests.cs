/*
 * Checks that UserSettings saves to settings.json in the profile and loads it back, and how
 * loading copes with unreadable or older files.
 */
using Selmelia.Utilities;

namespace Selmelia.Tests.Services;

[Collection(ServicesCollection.Name)]
public class SettingsTests(TempProfile profile)
{
    private string SettingsFile => Path.Combine(profile.AppData, "settings.json");

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var settings = UserSettings.LoadSettings();
        settings.Theme = "Light";
        settings.PreferredLanguage = "de-DE";
        settings.ConversionCompression = 7;
        settings.CustomModuleInstallPath = profile.NewFolder();

        UserSettings.SaveSettings(settings);
        var loaded = UserSettings.LoadSettings();

        Assert.True(File.Exists(SettingsFile));
        Assert.Equal(("Light", "de-DE", 7, settings.CustomModuleInstallPath),
            (loaded.Theme, loaded.PreferredLanguage, loaded.ConversionCompression, loaded.CustomModuleInstallPath));
    }

    [Theory]
    [InlineData("{ not json", "Automatic")]
    [InlineData("null", "Automatic")]
    [InlineData("""{"VideoCodec":"H.264"}""", "Automatic")]
    [InlineData("""{"VideoCodec":"H.264","ModuleMigrationVersion":4}""", "H.264")]
    public void LoadFallsBackToDefaultsAndMigratesOldDefaults(string json, string videoCodec)
    {
        Directory.CreateDirectory(profile.AppData);
        // Unreadable JSON and a literal null both give defaults; an H.264 codec without
        // ModuleMigrationVersion is reset to Automatic, while the same value beside version 4 is
        // kept.
        File.WriteAllText(SettingsFile, json);

        var loaded = UserSettings.LoadSettings();

        Assert.Equal(videoCodec, loaded.VideoCodec);
        // SidebarItems is filled even though none of these files sets it.
        Assert.NotEmpty(loaded.SidebarItems);
    }
}
