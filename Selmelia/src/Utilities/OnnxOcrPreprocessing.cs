/*
 * Runs three optional ONNX models over ImageSharp RGB images: a four-way page orientation
 * classifier, a displacement-field unwarper and a two-class text line classifier. Each public
 * method reloads user settings and resolves its model path through OcrModelManager. If the model
 * file is absent, it returns a neutral result of 0, a clone or false. Otherwise it resizes, fills
 * a tensor and runs inference on a thread-pool task. Sessions are built lazily, once each, under
 * one shared lock, trying DirectML first and CPU second. Dispose releases whichever sessions
 * exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Selmelia.Utilities; // For OcrModelManager, GpuHelper, SettingsData, UserSettings

namespace Selmelia.Utilities
{
    /// <summary>
    /// ONNX-based OCR preprocessing: document orientation classification (0/90/180/270),
    /// document unwarping, and text line upside-down detection.
    /// </summary>
    public class OnnxOcrPreprocessing : IDisposable
    {
        /// <summary>
        /// Each session stays null until its Ensure method first runs and is then reused, so GPU or
        /// comfort settings changed later do not affect a session already built.
        /// </summary>
        private InferenceSession? _orientationSession;
        private InferenceSession? _unwarpSession;
        private InferenceSession? _textlineSession;
        private bool _disposed;
        /// <summary>
        /// Overwritten by every public call before its Task.Run and read inside the task by the
        /// Ensure methods, so concurrent calls share these two flags.
        /// </summary>
        private bool _useGpu = true;
        private bool _comfortMode = true;
        private readonly object _initLock = new();

        // ImageNet normalization
        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        /// <summary>
        /// Applied per channel as (value/255 - mean)/std, so a red value of 255 becomes (1 -
        /// 0.485)/0.229 ≈ 2.25; the orientation and text line models use this, the unwarper does
        /// not.
        /// </summary>
        private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

        // Document orientation input size (224x224)
        private const int OrientationInputSize = 224;

        // Orientation label mapping
        private static readonly int[] OrientationDegrees = { 0, 90, 180, 270 };

        /// <summary>
        /// Detect document orientation: 0 / 90 / 180 / 270 degrees.
        /// </summary>
        public async Task<int> DetectDocumentOrientationAsync(Image<Rgb24> image)
        {
            var settings = UserSettings.LoadSettings();
            _useGpu = GpuHelper.ShouldUseGpu(settings.EnableGPUAcceleration);
            _comfortMode = settings.ComfortMode;
            var modelManager = OcrModelManager.Instance;
            string modelPath = modelManager.GetPreprocessingModelPath("doc-orientation");

            // Without a model the image is left untouched and reported as upright.
            if (!File.Exists(modelPath))
                return 0; // Default: assume upright

            return await Task.Run(() =>
            {
                EnsureOrientationInitialized(modelPath);

                // Resizing ignores aspect ratio and squashes any page to 224x224; working on a
                // clone keeps the caller's image unchanged.
                using var cloned = image.Clone(ctx => ctx.Resize(OrientationInputSize, OrientationInputSize));

                // NCHW layout: batch of one, then channels R, G, B, then rows and columns;
                // ImageSharp indexes [x, y] while the tensor takes [.., y, x].
                var tensor = new DenseTensor<float>(new[] { 1, 3, OrientationInputSize, OrientationInputSize });
                for (int y = 0; y < OrientationInputSize; y++)
                {
                    for (int x = 0; x < OrientationInputSize; x++)
                    {
                        var pixel = cloned[x, y];
                        tensor[0, 0, y, x] = (pixel.R / 255.0f - Mean[0]) / Std[0]; // R
                        tensor[0, 1, y, x] = (pixel.G / 255.0f - Mean[1]) / Std[1]; // G
                        tensor[0, 2, y, x] = (pixel.B / 255.0f - Mean[2]) / Std[2]; // B
                    }
                }

                // Only the model's first input is fed; the null-forgiving operator relies on
                // EnsureOrientationInitialized having just set the session.
                string inputName = _orientationSession!.InputNames[0];
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(inputName, tensor)
                };

                using var results = _orientationSession.Run(inputs);
                var output = results.First().AsTensor<float>();

                // Output: logits over 4 classes [0°, 90°, 180°, 270°]
                int numClasses = Math.Min(output.Dimensions[1], OrientationDegrees.Length);
                int bestClass = 0;
                float bestScore = output[0, 0];
                for (int i = 1; i < numClasses; i++)
                {
                    if (output[0, i] > bestScore)
                    {
                        bestScore = output[0, i];
                        bestClass = i;
                    }
                }

                return OrientationDegrees[bestClass];
            });
        }

        /// <summary>
        /// Apply 90/180/270 degree rotation to the image in-place.
        /// </summary>
        public async Task<int> CorrectDocumentOrientationAsync(Image<Rgb24> image)
        {
            // Detection works on a resized clone, so the image is only mutated by the switch
            // below.
            int angle = await DetectDocumentOrientationAsync(image);
            if (angle == 0) return 0;

            // Each detected angle gets the rotation that sums with it to 360, so 90 gets Rotate270
            // and 270 gets Rotate90. Those two swap the image's width and height in place.
            switch (angle)
            {
                case 90:
                    image.Mutate(ctx => ctx.Rotate(RotateMode.Rotate270));
                    break;
                case 180:
                    image.Mutate(ctx => ctx.Rotate(RotateMode.Rotate180));
                    break;
                case 270:
                    image.Mutate(ctx => ctx.Rotate(RotateMode.Rotate90));
                    break;
            }

            // Returns the detected angle, not the rotation that was applied.
            return angle;
        }

        /// <summary>
        /// Unwarp a warped document image using a displacement field (UVDoc model).
        /// Output is at input resolution. Returns clone of input on failure or missing model.
        /// </summary>
        public async Task<Image<Rgb24>> UnwarpDocumentAsync(Image<Rgb24> image)
        {
            var settings = UserSettings.LoadSettings();
            _useGpu = GpuHelper.ShouldUseGpu(settings.EnableGPUAcceleration);
            _comfortMode = settings.ComfortMode;
            var modelManager = OcrModelManager.Instance;
            string modelPath = modelManager.GetPreprocessingModelPath("doc-unwarping");

            // Even the fallback returns a new image, so the caller always owns and must dispose
            // the result separately from the input.
            if (!File.Exists(modelPath))
                return image.Clone();

            return await Task.Run(() =>
            {
                try
                {
                    EnsureUnwarpInitialized(modelPath);
                    // The original size is captured before resizing because the output is rebuilt
                    // at that size.
                    int origW = image.Width;
                    int origH = image.Height;

                    const int inputSize = 288; // Process at 288x288 then resize output up
                    using var cloned = image.Clone(ctx => ctx.Resize(inputSize, inputSize));

                    var tensor = new DenseTensor<float>(new[] { 1, 3, inputSize, inputSize });
                    for (int y = 0; y < inputSize; y++)
                    {
                        for (int x = 0; x < inputSize; x++)
                        {
                            var pixel = cloned[x, y];
                            // The unwarper takes plain 0–1 values with no mean/std normalization.
                            tensor[0, 0, y, x] = pixel.R / 255.0f; // R
                            tensor[0, 1, y, x] = pixel.G / 255.0f; // G
                            tensor[0, 2, y, x] = pixel.B / 255.0f; // B
                        }
                    }

                    string inputName = _unwarpSession!.InputNames[0];
                    var inputs = new List<NamedOnnxValue>
                    {
                        NamedOnnxValue.CreateFromTensor(inputName, tensor)
                    };

                    using var results = _unwarpSession.Run(inputs);
                    var output = results.First().AsTensor<float>();

                    // The output is read as [batch, channel, height, width]. Channel 0 holds the
                    // horizontal and channel 1 the vertical source position, each as a 0–1
                    // fraction of the original size.
                    int outH = output.Dimensions[2];
                    int outW = output.Dimensions[3];
                    var unwarped = new Image<Rgb24>(origW, origH);
                    for (int y = 0; y < origH; y++)
                    {
                        for (int x = 0; x < origW; x++)
                        {
                            // Nearest-neighbour lookup into the output grid: with origW 1000 and
                            // outW 288, x = 500 gives srcX 144.0 and ox 144.
                            float srcX = (float)x / origW * outW;
                            float srcY = (float)y / origH * outH;
                            int ox = Math.Clamp((int)srcX, 0, outW - 1);
                            int oy = Math.Clamp((int)srcY, 0, outH - 1);
                            // Read displacement values (scale to normalized 0-1)
                            float dx = output[0, 0, oy, ox];
                            float dy = output[0, 1, oy, ox];
                            // Positions are scaled to full resolution and clamped, so dx 0.25 with
                            // origW 1000 picks column 250 and values outside 0–1 stick to the
                            // edge. Pixels come from the original image, not the 288 clone.
                            int finalX = Math.Clamp((int)(dx * origW), 0, origW - 1);
                            int finalY = Math.Clamp((int)(dy * origH), 0, origH - 1);
                            unwarped[x, y] = image[finalX, finalY];
                        }
                    }

                    return unwarped;
                }
                catch (Exception)
                {
                    // Any exception here, from model loading through sampling, yields an unchanged
                    // copy instead of propagating.
                    return image.Clone(); // Fallback: return original on failure
                }
            });
        }

        /// <summary>
        /// Detect if a text line crop is upside-down (for recognition preprocessing).
        /// Uses the text line orientation classifier; returns false when the model is missing.
        /// </summary>
        public async Task<bool> IsTextLineUpsideDownAsync(Image<Rgb24> crop)
        {
            var settings = UserSettings.LoadSettings();
            _useGpu = GpuHelper.ShouldUseGpu(settings.EnableGPUAcceleration);
            _comfortMode = settings.ComfortMode;
            var modelManager = OcrModelManager.Instance;
            string modelPath = modelManager.GetPreprocessingModelPath("textline-orientation");

            // Without a model every crop is treated as upright.
            if (!File.Exists(modelPath))
                return false;

            return await Task.Run(() =>
            {
                try
                {
                    EnsureTextlineInitialized(modelPath);

                    const int inputH = 48;
                    const int inputW = 192;
                    // ImageSharp's Resize takes width first, so crops are stretched to 192 wide by
                    // 48 high regardless of their shape.
                    using var cloned = crop.Clone(ctx => ctx.Resize(inputW, inputH));

                    var tensor = new DenseTensor<float>(new[] { 1, 3, inputH, inputW });
                    for (int y = 0; y < inputH; y++)
                    {
                        for (int x = 0; x < inputW; x++)
                        {
                            var pixel = cloned[x, y];
                            tensor[0, 0, y, x] = (pixel.R / 255.0f - Mean[0]) / Std[0];
                            tensor[0, 1, y, x] = (pixel.G / 255.0f - Mean[1]) / Std[1];
                            tensor[0, 2, y, x] = (pixel.B / 255.0f - Mean[2]) / Std[2];
                        }
                    }

                    string inputName = _textlineSession!.InputNames[0];
                    var inputs = new List<NamedOnnxValue>
                    {
                        NamedOnnxValue.CreateFromTensor(inputName, tensor)
                    };

                    using var results = _textlineSession.Run(inputs);
                    var output = results.First().AsTensor<float>();

                    // Needs at least two class scores; class 1 beating class 0 means upside-down,
                    // e.g. [0.2, 1.7] returns true.
                    if (output.Dimensions.Length >= 2 && output.Dimensions[1] >= 2)
                    {
                        return output[0, 1] > output[0, 0]; // Class 1 = upside-down
                    }

                    return false;
                }
                catch (Exception)
                {
                    // Failures are reported as not upside-down so recognition proceeds on the crop
                    // as is.
                    return false;
                }
            });
        }

        /// <summary>
        /// Check and create happen under the lock, so two concurrent first calls build only one
        /// session. The lock is shared, so loading one model blocks initialization of the others.
        /// </summary>
        private void EnsureOrientationInitialized(string modelPath)
        {
            lock (_initLock)
            {
                if (_orientationSession != null) return;
                _orientationSession = CreateSession(modelPath, _useGpu, _comfortMode);
            }
        }

        private void EnsureUnwarpInitialized(string modelPath)
        {
            lock (_initLock)
            {
                if (_unwarpSession != null) return;
                _unwarpSession = CreateSession(modelPath, _useGpu, _comfortMode);
            }
        }

        private void EnsureTextlineInitialized(string modelPath)
        {
            lock (_initLock)
            {
                if (_textlineSession != null) return;
                _textlineSession = CreateSession(modelPath, _useGpu, _comfortMode);
            }
        }

        private static InferenceSession CreateSession(string modelPath, bool useGpu, bool comfortMode)
        {
            InferenceSession? session = null;

            // DirectML on adapter 0 is tried first with memory pattern and the CPU arena turned
            // off. Any exception from option setup or session construction silently falls back to
            // CPU.
            if (useGpu)
            {
                try
                {
                    var gpuOpts = new SessionOptions();
                    gpuOpts.EnableMemoryPattern = false;
                    gpuOpts.EnableCpuMemArena = false;
                    gpuOpts.AppendExecutionProvider_DML(0);
                    session = new InferenceSession(modelPath, gpuOpts);
                }
                catch (Exception)
                {
                    // GPU failed — fall through to CPU
                }
            }

            if (session == null)
            {
                // Comfort mode halves the thread count with a floor of 2: 8 cores give 4, 2 cores
                // give 2, and even 1 core gives 2. Otherwise every logical processor is used.
                int intraThreads = comfortMode
                    ? Math.Max(2, Environment.ProcessorCount / 2)
                    : Environment.ProcessorCount;

                var cpuOpts = new SessionOptions();
                cpuOpts.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                // Parallel execution mode is set, and inter-op and intra-op pools get the same
                // count.
                cpuOpts.ExecutionMode = ExecutionMode.ORT_PARALLEL;
                cpuOpts.InterOpNumThreads = intraThreads;
                cpuOpts.IntraOpNumThreads = intraThreads;
                // A CPU load failure propagates. DetectDocumentOrientationAsync has no catch, so
                // its task faults, while the other two methods turn it into their fallback.
                session = new InferenceSession(modelPath, cpuOpts);
            }

            return session;
        }

        public void Dispose()
        {
            // The _disposed flag makes repeated Dispose calls do nothing after the first.
            if (_disposed) return;
            _orientationSession?.Dispose();
            _orientationSession = null;
            _unwarpSession?.Dispose();
            _unwarpSession = null;
            _textlineSession?.Dispose();
            _textlineSession = null;
            _disposed = true;
        }
    }
}
