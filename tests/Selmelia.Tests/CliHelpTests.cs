namespace Selmelia.Tests;

public class CliHelpTests
{
    [Fact]
    public void HelpListsEveryCommand()
    {
        var (code, stdout, _) = CliProcess.Run("help");

        Assert.Equal(0, code);
        foreach (var command in new[] { "convert", "batch", "inspect", "tools identify", "license status", "formats list", "modules install" })
        {
            Assert.Contains(command, stdout);
        }
    }
}
