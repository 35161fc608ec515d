using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>
    /// AI image upscaling with an ONNX super-resolution model (RGB in 0..1, NCHW; the output is
    /// the input times the model's scale). The Fast model ships with the app
    /// ({resource root}/models/upscale-fast/fast.cfm); the Quality model is the Upscaler module
    /// ({module root}/models/upscale/quality.cfm). Images are processed in overlapping tiles, the
    /// alpha channel is scaled conventionally, and GIF animations are upscaled frame by frame.
    /// </summary>
    public static class UpscalerUtility
    {
        private const string FastModelFolder = "upscale-fast";
        private const int TileSize = 192;
        private const int TilePadding = 16;
        private static readonly string[] FastModelFiles = { "fast.cfm", "fast.onnx" };
        private static readonly string[] QualityModelFiles = { "quality.cfm", "quality.onnx" };
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(30);

        private static string? _cachedQualityDirectory;
        private static string? _cachedFastModel;
        private static DateTime _cacheExpiry = DateTime.MinValue;

        public static void InvalidateCache()
        {
            _cachedQualityDirectory = null;
            _cachedFastModel = null;
            _cacheExpiry = DateTime.MinValue;
        }

        /// <summary>
        /// True when any upscale model (Fast or Quality) is available.
        /// </summary>
        public static bool IsUpscalerInstalled()
        {
            RefreshCache();
            return _cachedFastModel != null || _cachedQualityDirectory != null;
        }

        public static bool IsQualityModelInstalled()
        {
            RefreshCache();
            return _cachedQualityDirectory != null;
        }

        /// <summary>
        /// The Upscaler module folder holding the Quality model, or null.
        /// </summary>
        public static string? GetQualityModelDirectory()
        {
            RefreshCache();
            return _cachedQualityDirectory;
        }

        /// <summary>
        /// Only GIF keeps its animation through the image upscaler.
        /// </summary>
        public static bool IsAnimatedImageFormat(string? extension)
        {
            return string.Equals(extension?.Trim(), ".gif", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A session for the model the settings select ("Quality" when installed, else Fast). The
        /// GPU is tried first when enabled; otherwise, or when that fails, the CPU with half the
        /// cores in comfort mode.
        /// </summary>
        public static InferenceSession CreateSession(SettingsData settings)
        {
            RefreshCache();
            string? modelPath = null;
            if (string.Equals(settings?.UpscaleModel, "Quality", StringComparison.OrdinalIgnoreCase) && _cachedQualityDirectory != null)
            {
                modelPath = FindFile(_cachedQualityDirectory, QualityModelFiles);
            }

            modelPath ??= _cachedFastModel ?? (_cachedQualityDirectory != null ? FindFile(_cachedQualityDirectory, QualityModelFiles) : null);
            if (modelPath == null)
            {
                throw new FileNotFoundException("No upscale model is installed.");
            }

            byte[] model = ProtectedModelLoader.LoadModel(modelPath);
            if (GpuHelper.ShouldUseGpu(settings?.EnableGPUAcceleration ?? false))
            {
                try
                {
                    var gpuOptions = new SessionOptions { EnableMemoryPattern = false };
                    gpuOptions.AppendExecutionProvider_DML(0);
                    return new InferenceSession(model, gpuOptions);
                }
                catch (Exception)
                {
                    // Falls back to the CPU.
                }
            }

            int threads = settings?.ComfortMode ?? true ? Math.Max(2, Environment.ProcessorCount / 2) : Environment.ProcessorCount;
            var cpuOptions = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                InterOpNumThreads = threads,
                IntraOpNumThreads = threads
            };
            return new InferenceSession(model, cpuOptions);
        }

        /// <summary>
        /// Upscales the image by 2 or 4 into the output file (format from its extension).
        /// Progress is reported from 0 to 100. Failures give false; cancellation throws.
        /// </summary>
        public static async Task<bool> UpscaleImage(
            string inputPath,
            string outputPath,
            int scaleFactor,
            SettingsData settings,
            IProgress<double>? progress = null,
            InferenceSession? session = null,
            CancellationToken cancellationToken = default)
        {
            if (!File.Exists(inputPath) || scaleFactor < 1)
            {
                return false;
            }

            bool ownsSession = session == null;
            try
            {
                session ??= CreateSession(settings ?? new SettingsData());
                var activeSession = session;
                await Task.Run(() =>
                {
                    using var source = Image.Load<Rgba32>(inputPath);
                    int frameCount = source.Frames.Count;
                    Image<Rgba32>? result = null;
                    try
                    {
                        for (int i = 0; i < frameCount; i++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            using var frame = source.Frames.CloneFrame(i);
                            int frameIndex = i;
                            var upscaled = UpscaleFrame(activeSession, frame, scaleFactor, cancellationToken,
                                fraction => progress?.Report((frameIndex + fraction) * 100.0 / frameCount));

                            if (result == null)
                            {
                                result = upscaled;
                            }
                            else
                            {
                                result.Frames.AddFrame(upscaled.Frames.RootFrame);
                                upscaled.Dispose();
                            }

                            var sourceGif = source.Frames[i].Metadata.GetGifMetadata();
                            var targetGif = result.Frames[i].Metadata.GetGifMetadata();
                            targetGif.FrameDelay = sourceGif.FrameDelay;
                            targetGif.DisposalMethod = sourceGif.DisposalMethod;
                        }

                        result!.Metadata.GetGifMetadata().RepeatCount = source.Metadata.GetGifMetadata().RepeatCount;
                        string? directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
                        if (!string.IsNullOrEmpty(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        result.Save(outputPath);
                    }
                    finally
                    {
                        result?.Dispose();
                    }
                }, cancellationToken);

                progress?.Report(100);
                return File.Exists(outputPath);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogManager.Log($"Upscaling {inputPath} failed: {ex.Message}");
                return false;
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
        /// Runs the model over the frame in padded tiles and returns the frame at the requested
        /// scale. When the model's own scale differs, the result is resized to fit.
        /// </summary>
        private static Image<Rgba32> UpscaleFrame(
            InferenceSession session,
            Image<Rgba32> frame,
            int scaleFactor,
            CancellationToken cancellationToken,
            Action<double> reportFraction)
        {
            int width = frame.Width;
            int height = frame.Height;
            string inputName = session.InputMetadata.Keys.First();
            int tilesX = (width + TileSize - 1) / TileSize;
            int tilesY = (height + TileSize - 1) / TileSize;
            int modelScale = 0;
            Image<Rgba32>? upscaled = null;

            try
            {
                for (int ty = 0; ty < tilesY; ty++)
                {
                    for (int tx = 0; tx < tilesX; tx++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int innerX = tx * TileSize, innerY = ty * TileSize;
                        int innerW = Math.Min(TileSize, width - innerX), innerH = Math.Min(TileSize, height - innerY);
                        int x0 = Math.Max(0, innerX - TilePadding), y0 = Math.Max(0, innerY - TilePadding);
                        int x1 = Math.Min(width, innerX + innerW + TilePadding), y1 = Math.Min(height, innerY + innerH + TilePadding);
                        int tileW = x1 - x0, tileH = y1 - y0;

                        var input = new DenseTensor<float>(new[] { 1, 3, tileH, tileW });
                        for (int y = 0; y < tileH; y++)
                        {
                            for (int x = 0; x < tileW; x++)
                            {
                                var pixel = frame[x0 + x, y0 + y];
                                input[0, 0, y, x] = pixel.R / 255f;
                                input[0, 1, y, x] = pixel.G / 255f;
                                input[0, 2, y, x] = pixel.B / 255f;
                            }
                        }

                        using var outputs = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, input) });
                        var output = outputs.First().AsTensor<float>();
                        if (modelScale == 0)
                        {
                            modelScale = Math.Max(1, output.Dimensions[2] / tileH);
                            upscaled = new Image<Rgba32>(width * modelScale, height * modelScale);
                        }

                        // Only the tile's inner part is copied; the padding just gives the model
                        // context at the seams.
                        int offsetX = (innerX - x0) * modelScale, offsetY = (innerY - y0) * modelScale;
                        for (int y = 0; y < innerH * modelScale; y++)
                        {
                            for (int x = 0; x < innerW * modelScale; x++)
                            {
                                upscaled![innerX * modelScale + x, innerY * modelScale + y] = new Rgba32(
                                    ToByte(output[0, 0, offsetY + y, offsetX + x]),
                                    ToByte(output[0, 1, offsetY + y, offsetX + x]),
                                    ToByte(output[0, 2, offsetY + y, offsetX + x]),
                                    255);
                            }
                        }

                        reportFraction((ty * tilesX + tx + 1) / (double)(tilesX * tilesY));
                    }
                }

                int targetW = width * scaleFactor, targetH = height * scaleFactor;
                if (upscaled!.Width != targetW || upscaled.Height != targetH)
                {
                    upscaled.Mutate(ctx => ctx.Resize(targetW, targetH, KnownResamplers.Bicubic));
                }

                // The model sees RGB only; the alpha channel is scaled conventionally.
                using var alpha = frame.Clone(ctx => ctx.Resize(targetW, targetH, KnownResamplers.Bicubic));
                for (int y = 0; y < targetH; y++)
                {
                    for (int x = 0; x < targetW; x++)
                    {
                        var pixel = upscaled[x, y];
                        pixel.A = alpha[x, y].A;
                        upscaled[x, y] = pixel;
                    }
                }

                return upscaled;
            }
            catch
            {
                upscaled?.Dispose();
                throw;
            }
        }

        private static byte ToByte(float value)
        {
            return (byte)Math.Clamp((int)Math.Round(value * 255f), 0, 255);
        }

        private static void RefreshCache()
        {
            if (DateTime.Now < _cacheExpiry)
            {
                return;
            }

            _cachedQualityDirectory = ModuleInstallResolver.TryResolveModuleDirectory(
                ModuleManager.ModuleType.Upscaler,
                EnumerateModelDirectories(ModuleManager.GetModuleFolderName(ModuleManager.ModuleType.Upscaler)),
                directory => FindFile(directory, QualityModelFiles) != null,
                out string qualityDirectory)
                ? qualityDirectory
                : null;

            _cachedFastModel = EnumerateModelDirectories(FastModelFolder)
                .Select(directory => FindFile(directory, FastModelFiles))
                .FirstOrDefault(path => path != null);
            _cacheExpiry = DateTime.Now + CacheLifetime;
        }

        private static IEnumerable<string> EnumerateModelDirectories(string folder)
        {
            var settings = UserSettings.LoadSettings();
            if (!string.IsNullOrEmpty(settings?.CustomModuleInstallPath))
            {
                yield return Path.Combine(settings.CustomModuleInstallPath, "models", folder);
            }

            foreach (string root in ResourcePathResolver.GetResourceRoots())
            {
                yield return Path.Combine(root, "models", folder);
                yield return Path.Combine(root, folder);
            }
        }

        private static string? FindFile(string directory, IEnumerable<string> names)
        {
            return names.Select(name => Path.Combine(directory, name)).FirstOrDefault(File.Exists);
        }
    }
}
