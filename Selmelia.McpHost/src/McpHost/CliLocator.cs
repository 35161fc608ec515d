namespace Selmelia.McpHost;

/// <summary>
/// Resolves the Selmelia CLI executable path.
/// The MCP host expects the CLI to already be staged locally; it does not compile it on demand.
/// </summary>
public sealed class CliLocator
{
    /// <summary>
    /// SELMELIA_CLI_PATH takes precedence over the fixed candidates. If that variable points to a
    /// missing file, the search falls through to the relative candidates.
    /// </summary>
    public string? TryResolve()
    {
        if (TryResolvePath(Environment.GetEnvironmentVariable("SELMELIA_CLI_PATH"), out string? configuredCliPath))
        {
            return configuredCliPath;
        }

        // For each candidate, the app base directory is checked before the current directory.
        // Candidate order therefore outranks location.
        foreach (string relativeCandidate in RelativeCandidates)
        {
            string baseCandidate = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relativeCandidate));
            if (File.Exists(baseCandidate))
            {
                return baseCandidate;
            }

            string cwdCandidate = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, relativeCandidate));
            if (File.Exists(cwdCandidate))
            {
                return cwdCandidate;
            }
        }

        return null;
    }

    private static bool TryResolvePath(string? rawPath, out string? resolvedPath)
    {
        resolvedPath = null;
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return false;
        }

        // A relative variable value is resolved against the current directory, not the app base
        // directory.
        string absolutePath = Path.GetFullPath(rawPath);
        if (!File.Exists(absolutePath))
        {
            return false;
        }

        resolvedPath = absolutePath;
        return true;
    }

    private static readonly string[] RelativeCandidates =
    [
        "Selmelia-CLI.exe",
        Path.Combine("..", "Selmelia-CLI.exe"),
        Path.Combine("bin", "Debug", "net6.0-windows", "Selmelia-CLI.exe"),
        Path.Combine("bin", "Release", "net6.0-windows", "Selmelia-CLI.exe")
    ];
}
