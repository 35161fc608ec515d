namespace Selmelia.Tests.Services;

/// <summary>
/// Folder discovery as `batch --input-dir` uses it (the desktop's copy of WorkflowFileDiscovery;
/// the MCP host builds its own, so the type is reached through the CLI). Each case leaves one
/// file, which the Free tier converts.
/// </summary>
[Collection(ServicesCollection.Name)]
public class WorkflowFileDiscoveryTests(TempProfile profile)
{
    [Theory]
    [InlineData("b.json", "--recursive", "--include-pattern", "sub/*.csv")]
    [InlineData("a.json", "--category", "document", "--exclude-pattern", "*.txt")]
    [InlineData(null, "--recursive", "--include-pattern", "*.csv", "--max-files", "1")]
    public void BatchFolderDiscoveryKeepsOnlyMatchingFiles(string? expected, params string[] filters)
    {
        var folder = profile.NewFolder();
        var input = Directory.CreateDirectory(Path.Combine(folder, "in")).FullName;
        Directory.CreateDirectory(Path.Combine(input, "sub"));
        File.WriteAllText(Path.Combine(input, "a.csv"), "x,y\n1,2\n");
        File.WriteAllText(Path.Combine(input, "sub", "b.csv"), "x,y\n3,4\n");
        File.WriteAllText(Path.Combine(input, "notes.txt"), "text");
        File.WriteAllBytes(Path.Combine(input, "photo.png"), [0x89, 0x50, 0x4E, 0x47]);
        var output = Path.Combine(folder, "out");

        var (code, stdout, stderr) = CliProcess.Run(["batch", "--input-dir", input, "--output-dir", output, "--output-format", "json", .. filters]);

        Assert.True(code == 0, stdout + stderr);
        var written = Assert.Single(Directory.GetFiles(output, "*", SearchOption.AllDirectories));
        Assert.True(expected == null || Path.GetFileName(written) == expected, written);
    }
}
