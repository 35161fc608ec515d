using System;
using System.IO;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Reports ONNX Runtime availability. The runtime ships with the app, so no installation is needed.
    /// </summary>
    public static class OnnxRuntimeManager
    {
        /// <summary>No-op.</summary>
        public static void InvalidateCache() { }

        /// <summary>Always returns true — ONNX Runtime ships with the app.</summary>
        public static bool IsOnnxRuntimeInstalled(bool gpuVersion = false) => true;

        /// <summary>Always returns null — no separate installation directory needed.</summary>
        public static string? GetOnnxRuntimePath(bool gpuVersion = false) => null;

        /// <summary>Detects whether an NVIDIA CUDA or AMD GPU driver is present on this system.</summary>
        public static bool HasCudaAvailable()
        {
            try
            {
                string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                // A driver file in the system folder is taken as a sign of a GPU; the device
                // itself is not probed.
                if (File.Exists(Path.Combine(systemDir, "nvcuda.dll")))
                    return true;
                if (File.Exists(Path.Combine(systemDir, "amdxc64.dll")))
                    return true;
            }
            catch (Exception) { }
            return false;
        }
    }
}
