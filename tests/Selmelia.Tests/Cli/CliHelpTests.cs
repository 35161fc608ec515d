/*
 * Each test runs the CLI in a new CliSandbox and expects exit code 0. One test checks that the
 * general help names each command, and the other checks that "help convert" and "convert --help"
 * both print the convert usage line.
 */
namespace Selmelia.Tests.Cli;

public class CliHelpTests
{
    [Fact]
    public void HelpListsEveryCommand()
    {
        using var sandbox = new CliSandbox();
        var (code, stdout, _) = sandbox.Run("help");

        Assert.Equal(0, code);
        // The two-word entries such as "license status" and "modules install" check that
        // subcommands are listed, not only the command groups.
        foreach (var command in new[] { "convert", "batch", "inspect", "tools identify", "license status", "formats list", "modules install" })
        {
            Assert.Contains(command, stdout);
        }
    }

    [Theory]
    [InlineData("help", "convert")]
    [InlineData("convert", "--help")]
    public void HelpForACommandShowsItsUsage(params string[] args)
    {
        using var sandbox = new CliSandbox();
        var (code, stdout, _) = sandbox.Run(args);

        Assert.Equal(0, code);
        Assert.Contains("convert --input \"<file>\" --output-format <format>", stdout);
    }
}
