/*
 * Turns an image into a PNG whose alpha comes from a segmentation model. RemoveBackgroundAsync
 * loads the image. PredictMask stretches it to the square model input and returns a mask scaled to
 * 0..1. BuildAlphaMask scales that mask back to the image size and refines its edges, and the
 * result is multiplied into each pixel's alpha. Model files are found through one static
 * CachedModuleLookup, so changes to the model files must go through InvalidateCache. Downloads are
 * staged in a temp file, and sessions try the GPU before falling back to CPU threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>
    /// AI background removal with U-2-Net segmentation models (ONNX, 320x320 input with ImageNet
    /// normalization, first output is the saliency mask). Models live in the RemBG module folder
    /// ({module root}/models/nobackground). The mask becomes the alpha channel, optionally refined
    /// at the edges, and the result is written as PNG.
    /// </summary>
    public static class RemoveBackgroundUtility
    {
        /// <summary>
        /// The segmentation models; the member order is the saved settings' fallback order.
        /// </summary>
        public enum RembgModel
        {
            U2Net,
            U2NetP,
            U2NetHumanSeg
        }

        /// <summary>
        /// Edge treatment for the alpha mask. Auto refinement applies a light smoothing and matte
        /// cleanup in place of the manual values.
        /// </summary>
        public sealed class EdgeRefinementSettings
        {
            /// <summary>
            /// Defaults to true, so a refinement object created with no settings (as
            /// RemoveBackgroundAsync does when none is passed) uses auto refinement.
            /// </summary>
            public bool UseAutoRefinement { get; set; } = true;

            /// <summary>Blur radius of the mask edge in pixels.</summary>
            public int FeatheringPixels { get; set; }

            /// <summary>Contrast boost of the mask edge, 0 to 100.</summary>
            public int SharpeningPercent { get; set; }

            public bool EdgeSmoothing { get; set; }

            /// <summary>Snaps nearly transparent and nearly opaque mask values to 0 and 1.</summary>
            public bool MatteCleanup { get; set; }

            public static EdgeRefinementSettings FromUserSettings()
            {
                // Missing saved settings fall back to the SettingsData defaults instead of
                // failing.
                var settings = UserSettings.LoadSettings() ?? new SettingsData();
                return new EdgeRefinementSettings
                {
                    UseAutoRefinement = settings.RemBgAutoEdgeRefinement,
                    FeatheringPixels = settings.RemBgEdgeFeathering,
                    SharpeningPercent = settings.RemBgEdgeSharpening,
                    EdgeSmoothing = settings.RemBgEdgeSmoothing,
                    MatteCleanup = settings.RemBgMatteCleanup
                };
            }
        }

        /// <summary>
        /// Outcome of one removal. It deconstructs as (Success, ActualOutputPath) or as
        /// (Success, ActualOutputPath, Error).
        /// </summary>
        public sealed record RemoveBackgroundResult(bool Success, string ActualOutputPath, string? Error)
        {
            public void Deconstruct(out bool success, out string actualOutputPath)
            {
                success = Success;
                actualOutputPath = ActualOutputPath;
            }
        }

        private const string ModelDownloadBaseUrl = "https://downloads.modulehost.example/nobackground/";
        private const int ModelInputSize = 320;
        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(15) };

        /// <summary>
        /// A folder counts as the module folder when it holds at least one known model file. Any
        /// single model is enough for the module to count as installed.
        /// </summary>
        private static readonly CachedModuleLookup Lookup = new(
            ModuleManager.ModuleType.RemoveBackground,
            directory => Enum.GetValues<RembgModel>().Any(model => File.Exists(Path.Combine(directory, GetModelFileName(model)))));

        public static void InvalidateCache()
        {
            Lookup.Invalidate();
        }

        /// <summary>
        /// Clears the saved model recommendation so it is worked out again from the installed
        /// models.
        /// </summary>
        public static void InvalidateModelRecommendation()
        {
            var settings = UserSettings.LoadSettings();
            // Nothing is saved when there is no recommendation and detection is not marked
            // complete, so an unchanged state causes no settings write.
            if (settings == null || (settings.RecommendedRemBgModel == null && !settings.RemBgModelDetectionComplete))
            {
                return;
            }

            settings.RecommendedRemBgModel = null;
            settings.RemBgModelDetectionComplete = false;
            UserSettings.SaveSettings(settings);
        }

        public static bool IsRemoveBackgroundInstalled()
        {
            return GetRemBgPath() != null;
        }

        /// <summary>
        /// The module folder holding at least one model, or null.
        /// </summary>
        public static string? GetRemBgPath()
        {
            return Lookup.GetPath();
        }

        public static bool IsModelInstalled(RembgModel model)
        {
            return GetModelPath(model) != null;
        }

        public static string GetModelDisplayName(RembgModel model)
        {
            return model switch
            {
                RembgModel.U2Net => "U-2-Net",
                RembgModel.U2NetP => "U-2-Net (Lite)",
                RembgModel.U2NetHumanSeg => "U-2-Net Human Seg",
                _ => model.ToString()
            };
        }

        /// <summary>
        /// Download size of a model in MB.
        /// </summary>
        public static long GetModelSizeMB(RembgModel model)
        {
            // A model without a size entry reports 0.
            return model switch
            {
                RembgModel.U2Net => 168,
                RembgModel.U2NetP => 5,
                RembgModel.U2NetHumanSeg => 168,
                _ => 0
            };
        }

        /// <summary>
        /// Downloads one model into the module folder. Progress is reported from 0 to 100.
        /// </summary>
        public static async Task<(bool Success, string ErrorMessage)> DownloadModelAsync(
            RembgModel model,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            string fileName = GetModelFileName(model);
            // When no folder holds a model yet, the first download goes to the default module
            // location under the effective module root.
            string directory = GetRemBgPath() ?? Path.Combine(
                ResourcePathResolver.GetEffectiveModuleRoot(),
                ModuleManager.GetModuleSubdirectory(ModuleManager.ModuleType.RemoveBackground),
                ModuleManager.GetModuleFolderName(ModuleManager.ModuleType.RemoveBackground));
            // The download lands in a uniquely named temp file first. A half-written file in the
            // module folder would already satisfy the lookup's check and count as installed.
            string tempFile = Path.Combine(Path.GetTempPath(), $"rembg_model_{Guid.NewGuid():N}.onnx");

            try
            {
                await HttpFileDownload.DownloadAsync(_httpClient, ModelDownloadBaseUrl + fileName, tempFile,
                    (read, total) => progress?.Report(read * 100.0 / total), cancellationToken);

                Directory.CreateDirectory(directory);
                // Overwrite replaces any existing copy of the same model.
                File.Move(tempFile, Path.Combine(directory, fileName), overwrite: true);
                // The lookup may have cached "not installed" for up to 30 minutes. Clearing it
                // lets the newly placed model be found at once.
                InvalidateCache();
                progress?.Report(100);
                return (true, string.Empty);
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller as an exception instead of a failed result. The
                // finally block still removes the temp file.
                throw;
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
            finally
            {
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static InferenceSession CreateSession(RembgModel model)
        {
            string modelPath = GetModelPath(model) ?? throw new FileNotFoundException($"The {GetModelDisplayName(model)} model is not installed.");
            var settings = UserSettings.LoadSettings() ?? new SettingsData();
            byte[] bytes = ProtectedModelLoader.LoadModel(modelPath);
            // The GPU session runs on DirectML device 0 with memory patterns off. Any failure
            // while creating it falls through to a CPU session.
            if (GpuHelper.ShouldUseGpu(settings.EnableGPUAcceleration))
            {
                try
                {
                    var gpuOptions = new SessionOptions { EnableMemoryPattern = false };
                    gpuOptions.AppendExecutionProvider_DML(0);
                    return new InferenceSession(bytes, gpuOptions);
                }
                catch (Exception)
                {
                    // Falls back to the CPU.
                }
            }

            // Comfort mode halves the thread count with a floor of 2. For example, 8 processors
            // give 4 threads and 2 processors give 2, while normal mode uses all processors.
            int threads = settings.ComfortMode ? Math.Max(2, Environment.ProcessorCount / 2) : Environment.ProcessorCount;
            return new InferenceSession(bytes, new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                InterOpNumThreads = threads,
                IntraOpNumThreads = threads
            });
        }

        /// <summary>
        /// Removes the background and writes a PNG with transparency, so the output path's
        /// extension becomes .png; the path really written is returned.
        /// </summary>
        public static async Task<RemoveBackgroundResult> RemoveBackgroundAsync(
            string inputPath,
            string outputPath,
            RembgModel model,
            EdgeRefinementSettings? refinement = null,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default,
            InferenceSession? session = null)
        {
            if (!File.Exists(inputPath))
            {
                return new RemoveBackgroundResult(false, outputPath, $"Input file not found: {inputPath}");
            }

            // The .png path is worked out before the try, so error results also name the path that
            // would have been written.
            string actualOutput = Path.ChangeExtension(outputPath, ".png");
            // Only a session created here is disposed. A session passed in stays open for the
            // caller.
            bool ownsSession = session == null;
            try
            {
                // Session creation sits inside the try, so a missing model becomes a failed result
                // instead of an exception.
                session ??= CreateSession(model);
                var activeSession = session;
                refinement ??= new EdgeRefinementSettings();
                progress?.Report(5);

                await Task.Run(() =>
                {
                    // Loading as Rgba32 converts any input format to a pixel type with an alpha
                    // channel.
                    using var image = Image.Load<Rgba32>(inputPath);
                    float[,] mask = PredictMask(activeSession, image, cancellationToken);
                    progress?.Report(70);
                    cancellationToken.ThrowIfCancellationRequested();

                    using var alpha = BuildAlphaMask(mask, image.Width, image.Height, refinement);
                    for (int y = 0; y < image.Height; y++)
                    {
                        for (int x = 0; x < image.Width; x++)
                        {
                            var pixel = image[x, y];
                            // The mask scales the existing alpha instead of replacing it, so parts
                            // that were already transparent stay transparent. For example, alpha
                            // 255 with mask 128 gives 128, and alpha 100 with mask 128 gives 50.
                            pixel.A = (byte)(pixel.A * alpha[x, y].PackedValue / 255);
                            image[x, y] = pixel;
                        }
                    }

                    // Resolving to a full path first means a bare file name still yields a
                    // directory to create.
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(actualOutput));
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    image.SaveAsPng(actualOutput);
                }, cancellationToken);

                progress?.Report(100);
                // Success is judged by whether the output file exists after saving.
                return new RemoveBackgroundResult(File.Exists(actualOutput), actualOutput, null);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return new RemoveBackgroundResult(false, actualOutput, "Background removal failed: " + ex.Message);
            }
            finally
            {
                if (ownsSession)
                {
                    session?.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs the model on the image scaled to 320x320 and returns the mask normalized to 0..1.
        /// </summary>
        private static float[,] PredictMask(InferenceSession session, Image<Rgba32> image, CancellationToken cancellationToken)
        {
            // The resize ignores aspect ratio. BuildAlphaMask later stretches the mask back to the
            // original width and height, which undoes the distortion.
            using var scaled = image.Clone(ctx => ctx.Resize(ModelInputSize, ModelInputSize, KnownResamplers.Bicubic));
            // The tensor is laid out as batch, channel, row, column ([1,3,320,320]), so each pixel
            // is written as input[0, channel, y, x].
            var input = new DenseTensor<float>(new[] { 1, 3, ModelInputSize, ModelInputSize });
            for (int y = 0; y < ModelInputSize; y++)
            {
                for (int x = 0; x < ModelInputSize; x++)
                {
                    var pixel = scaled[x, y];
                    input[0, 0, y, x] = (pixel.R / 255f - Mean[0]) / Std[0];
                    input[0, 1, y, x] = (pixel.G / 255f - Mean[1]) / Std[1];
                    input[0, 2, y, x] = (pixel.B / 255f - Mean[2]) / Std[2];
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The input name is read from the model's metadata, and the first output is used, so
            // models with different tensor names all work.
            string inputName = session.InputMetadata.Keys.First();
            using var outputs = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, input) });
            var output = outputs.First().AsTensor<float>();

            float min = float.MaxValue, max = float.MinValue;
            for (int y = 0; y < ModelInputSize; y++)
            {
                for (int x = 0; x < ModelInputSize; x++)
                {
                    float v = output[0, 0, y, x];
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
            }

            // When the output is nearly flat (max minus min at most 1e-6), dividing by 1 avoids
            // huge values or division by zero. Every value then maps to about 0.
            float range = max - min > 1e-6f ? max - min : 1f;
            var mask = new float[ModelInputSize, ModelInputSize];
            for (int y = 0; y < ModelInputSize; y++)
            {
                for (int x = 0; x < ModelInputSize; x++)
                {
                    mask[y, x] = (output[0, 0, y, x] - min) / range;
                }
            }

            return mask;
        }

        /// <summary>
        /// Scales the mask to the image size and applies the edge treatment.
        /// </summary>
        private static Image<L8> BuildAlphaMask(float[,] mask, int width, int height, EdgeRefinementSettings refinement)
        {
            // The mask array is indexed [y, x], while image pixels are indexed [x, y].
            var alpha = new Image<L8>(ModelInputSize, ModelInputSize);
            for (int y = 0; y < ModelInputSize; y++)
            {
                for (int x = 0; x < ModelInputSize; x++)
                {
                    alpha[x, y] = new L8((byte)Math.Clamp((int)Math.Round(mask[y, x] * 255f), 0, 255));
                }
            }

            alpha.Mutate(ctx => ctx.Resize(width, height, KnownResamplers.Bicubic));

            // Auto refinement forces smoothing and cleanup and turns off feathering and
            // sharpening, so the manual values are ignored.
            bool smoothing = refinement.UseAutoRefinement || refinement.EdgeSmoothing;
            bool cleanup = refinement.UseAutoRefinement || refinement.MatteCleanup;
            int feathering = refinement.UseAutoRefinement ? 0 : Math.Max(0, refinement.FeatheringPixels);
            int sharpening = refinement.UseAutoRefinement ? 0 : Math.Clamp(refinement.SharpeningPercent, 0, 100);

            if (smoothing)
            {
                alpha.Mutate(ctx => ctx.GaussianBlur(1.0f));
            }

            if (feathering > 0)
            {
                // The blur sigma is half the feathering width. For example, 6 pixels of feathering
                // blur with sigma 3.
                alpha.Mutate(ctx => ctx.GaussianBlur(feathering / 2f));
            }

            // Under auto refinement the gain is 1, so this pass only snaps the ends.
            if (sharpening > 0 || cleanup)
            {
                // Sharpening steepens the ramp around the middle; cleanup snaps the ends.
                float gain = 1f + sharpening / 25f;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        float v = alpha[x, y].PackedValue / 255f;
                        // The gain stretches values away from 0.5. For example, sharpening 50
                        // gives a gain of 3, so 0.6 becomes 0.8 and 0.4 becomes 0.2; results are
                        // clamped to 0..1.
                        v = Math.Clamp((v - 0.5f) * gain + 0.5f, 0f, 1f);
                        if (cleanup)
                        {
                            // Values below 0.05 become fully transparent and values above 0.95
                            // become fully opaque. For example, 0.03 becomes 0 and 0.97 becomes 1.
                            v = v < 0.05f ? 0f : v > 0.95f ? 1f : v;
                        }

                        alpha[x, y] = new L8((byte)Math.Round(v * 255f));
                    }
                }
            }

            return alpha;
        }

        /// <summary>
        /// Returns null when no module folder is found or when this model's file is absent from it.
        /// </summary>
        private static string? GetModelPath(RembgModel model)
        {
            string? directory = GetRemBgPath();
            if (directory == null)
            {
                return null;
            }

            string path = Path.Combine(directory, GetModelFileName(model));
            return File.Exists(path) ? path : null;
        }

        private static string GetModelFileName(RembgModel model)
        {
            // U2Net and any unlisted value map to the default file name.
            return model switch
            {
                RembgModel.U2NetP => "u2netp.onnx",
                RembgModel.U2NetHumanSeg => "u2net_human_seg.onnx",
                _ => "u2net.onnx"
            };
        }
    }
}
