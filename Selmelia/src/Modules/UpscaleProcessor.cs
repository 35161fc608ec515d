using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Selmelia.Utilities;

namespace Selmelia.Modules
{
    /// <summary>
    /// The video upscaler under the names the video tab's "Upscale to ..." flow calls: hands on to
    /// UpscalerUtility (models, sessions) and VideoUpscaleService (the frame pipeline). The model
    /// named "esrgan-real" in a label is the Quality model; any other is the Fast model.
    /// </summary>
    internal static class UpscaleProcessor
    {
        public static bool IsUpscaleAvailable() => UpscalerUtility.IsUpscalerInstalled();

        /// <summary>
        /// Reads the model and tier out of a label such as "Upscale to 4K (esrgan-real 4x)".
        /// </summary>
        public static (string model, string tier) ParseModelSelection(string label)
        {
            string model = label.Contains("esrgan-real", StringComparison.OrdinalIgnoreCase) ? "esrgan-real" : "realesrgan";
            string tier = label.Contains("4x", StringComparison.OrdinalIgnoreCase) ? "4x" : "2x";
            return (model, tier);
        }

        /// <summary>A Quality-model session for the batch, keyed by its tier; the caller disposes it.</summary>
        public static (string, InferenceSession) GetOrCreateEsrganRealWithTierSession(string tier) =>
            (tier, UpscalerUtility.CreateSession(SettingsFor("Quality")));

        /// <summary>An empty per-tier cache of Fast-model sessions, filled by UpscaleVideoAsync; the caller disposes them.</summary>
        public static ConcurrentDictionary<string, InferenceSession?> GetOrCreateRealesrganSession() => new();

        /// <summary>
        /// Upscales the video by the tier (2x or 4x). Percent goes to 0..100, phases to phaseProgress.
        /// When the output is the input itself (replace original), the result is written beside it and
        /// UniversalVideoProcessor.FinalizeOutputFileAsync moves it over the original. scale,
        /// targetWidth and targetResolution are taken but not handed on: the service sizes by the tier.
        /// </summary>
        public static async Task<bool> UpscaleVideoAsync(
            string inputPath,
            string outputPath,
            string? scale,
            int targetWidth,
            int targetResolution,
            string tier,
            IProgress<double> progress,
            CancellationToken cancellationToken,
            IProgress<string>? phaseProgress = null,
            (string, InferenceSession)? esrganCacheEntry = null,
            ConcurrentDictionary<string, InferenceSession?>? realesrganCache = null)
        {
            int scaleFactor = tier == "4x" ? 4 : 2;
            string model = esrganCacheEntry != null ? "Quality" : "Fast";
            InferenceSession? session = esrganCacheEntry?.Item2
                ?? realesrganCache?.GetOrAdd(tier, _ => UpscalerUtility.CreateSession(SettingsFor("Fast")));

            string target = string.Equals(Path.GetFullPath(inputPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase)
                ? GetPendingReplacementPath(outputPath)
                : outputPath;

            var reporter = new Progress<(double percent, string status)>(update =>
            {
                progress?.Report(update.percent * 100);
                phaseProgress?.Report(update.status);
            });
            var result = await VideoUpscaleService.UpscaleAsync(inputPath, target, scaleFactor, model, reporter, cancellationToken, session);
            return result.Success;
        }

        /// <summary>Where an upscale that replaces its own input is written until it is finalized.</summary>
        internal static string GetPendingReplacementPath(string outputPath) =>
            Path.Combine(Path.GetDirectoryName(outputPath) ?? string.Empty,
                Path.GetFileNameWithoutExtension(outputPath) + ".upscaling" + Path.GetExtension(outputPath));

        private static SettingsData SettingsFor(string model)
        {
            var settings = UserSettings.LoadSettings() ?? new SettingsData();
            settings.UpscaleModel = model;
            return settings;
        }
    }
}
