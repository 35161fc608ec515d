/*
 * Forwards CLI arguments to ReleaseCliHandler and offers an async call and a blocking call, both
 * returning the exit code.
 */
using System.Threading.Tasks;
using Selmelia.CLI;

namespace Selmelia.CLI;

public static class CliEntrypoint
{
    public static Task<int> RunAsync(string[] args) => ReleaseCliHandler.RunAsync(args);

    public static int Run(string[] args) => RunAsync(args).GetAwaiter().GetResult();
}
