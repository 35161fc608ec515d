using System;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Decides whether ONNX sessions try the GPU (DirectML) before the CPU.
    /// </summary>
    public static class GpuHelper
    {
        /// <summary>
        /// The GPU is used only when the user enabled it in settings and the DirectML provider can
        /// exist, which is on Windows only.
        /// </summary>
        public static bool ShouldUseGpu(bool enabledInSettings)
        {
            return enabledInSettings && OperatingSystem.IsWindows();
        }
    }
}
