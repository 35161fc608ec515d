namespace Selmelia.CLI;

public static class Program
{
    /// <summary>
    /// The value returned by CliEntrypoint.Run becomes the process exit code.
    /// </summary>
    public static int Main(string[] args) => CliEntrypoint.Run(args);
}
