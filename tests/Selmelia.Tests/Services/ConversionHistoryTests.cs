using System.Text.Json;

namespace Selmelia.Tests.Services;

[Collection(ServicesCollection.Name)]
public class ConversionHistoryTests(TempProfile profile)
{
    [Fact]
    public void CliConversionIsRecordedInHistory()
    {
        var folder = profile.NewFolder();
        var input = Path.Combine(folder, "table.csv");
        File.WriteAllText(input, "a,b\n1,2\n");

        var (code, _, stderr) = CliProcess.Run("convert", "--input", input, "--output-format", "json", "--output-dir", folder);

        Assert.True(code == 0, stderr);
        var historyFile = Path.Combine(profile.AppData, "conversion_history.json");
        Assert.True(File.Exists(historyFile), "the CLI left no history file");
        using var history = JsonDocument.Parse(File.ReadAllText(historyFile));
        var entry = Assert.Single(history.RootElement.EnumerateArray(), e => e.GetProperty("OriginalPath").GetString() == input);
        Assert.Equal(Path.Combine(folder, "table.json"), entry.GetProperty("OutputPath").GetString());
        Assert.Equal("Success", entry.GetProperty("Status").GetString());
    }
}
