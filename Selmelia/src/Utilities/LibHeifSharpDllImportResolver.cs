using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Points LibHeifSharp's native imports at the libheif library that ships next to the app,
    /// as AssimpNetDllImportResolver does for assimp.
    /// </summary>
    internal static class LibHeifSharpDllImportResolver
    {
        private const string LibraryName = "libheif";
        private static bool _registered;
        private static IntPtr _handle;

        public static void Register()
        {
            // Registering twice on the same assembly throws, so the flag is set first.
            if (_registered)
                return;

            _registered = true;
            NativeLibrary.SetDllImportResolver(typeof(LibHeifSharp.LibHeifInfo).Assembly, Resolve);
        }

        private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (!string.Equals(libraryName, LibraryName, StringComparison.OrdinalIgnoreCase))
                return IntPtr.Zero;

            if (_handle != IntPtr.Zero)
                return _handle;

            // The default probing is tried first, then the app's runtime folders.
            if (NativeLibrary.TryLoad(LibraryName, assembly, searchPath, out _handle))
                return _handle;

            var baseDir = AppContext.BaseDirectory;
            var runtimeFolder = Environment.Is64BitProcess ? "win-x64" : "win-x86";
            foreach (var candidate in new[]
            {
                Path.Combine(baseDir, "libheif.dll"),
                Path.Combine(baseDir, "runtimes", runtimeFolder, "native", "libheif.dll")
            })
            {
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out _handle))
                    return _handle;
            }

            // Zero lets the runtime fall back to its own search and report the missing library.
            return IntPtr.Zero;
        }
    }
}
