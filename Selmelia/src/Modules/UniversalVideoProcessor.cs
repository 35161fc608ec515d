using System;
using System.IO;
using System.Threading.Tasks;
using Selmelia.Utilities;

namespace Selmelia.Modules
{
    /// <summary>
    /// Source probing and output finishing for the video tab's upscale flow, through VideoProcessor.
    /// </summary>
    internal static class UniversalVideoProcessor
    {
        /// <summary>Container format, duration in seconds, frame rate and video codec, from ffprobe.</summary>
        public static async Task<(string format, double duration, double fps, string codec)> GetSourceInfoAsync(string filePath)
        {
            var meta = await VideoProcessor.GetVideoMetadataAsync(filePath);
            return (meta?.Format ?? string.Empty, meta?.Duration ?? 0, meta?.FrameRate ?? 0, meta?.VideoCodec ?? string.Empty);
        }

        /// <summary>
        /// Moves an output written beside its own input over the original (replace original), and
        /// reports whether a non-empty output file is in place.
        /// </summary>
        public static Task<bool> FinalizeOutputFileAsync(string inputPath, string outputPath, VideoConversionOptions options)
        {
            try
            {
                string pending = UpscaleProcessor.GetPendingReplacementPath(outputPath);
                if (File.Exists(pending))
                {
                    File.Move(pending, outputPath, overwrite: true);
                }
                return Task.FromResult(File.Exists(outputPath) && new FileInfo(outputPath).Length > 0);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }
    }
}
