/*
 * Makes the native assimp library loadable before it is needed. Register searches only once per
 * process: it tries the default loader first, then assimp.dll in the app folder and its
 * runtime-specific native subfolders, then each directory in the host's native search list, and
 * stops at the first successful load. Failure everywhere is silent.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Selmelia.Utilities
{
internal static class AssimpNetDllImportResolver
{
    /// <summary>
    /// Set before searching, so a failed search is not repeated on later calls.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        if (_registered)
            return;

        _registered = true;
        if (NativeLibrary.TryLoad("assimp", out _))
            return;

        var baseDir = AppContext.BaseDirectory;
        var runtimeFolder = Environment.Is64BitProcess ? "win-x64" : "win-x86";

        var candidates = new[]
        {
            Path.Combine(baseDir, "assimp.dll"),
            Path.Combine(baseDir, "runtimes", runtimeFolder, "native", "assimp.dll"),
            Path.Combine(baseDir, runtimeFolder, "native", "assimp.dll")
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out _))
                return;
        }

        var extraSearchDirs = AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string;
        if (!string.IsNullOrWhiteSpace(extraSearchDirs))
        {
            foreach (var dir in extraSearchDirs.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.IsNullOrWhiteSpace(dir))
                    continue;

                var candidate = Path.Combine(dir.Trim(), "assimp.dll");
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out _))
                    return;
            }
        }
    }
}
}
