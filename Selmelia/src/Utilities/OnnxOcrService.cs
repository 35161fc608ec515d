/*
 * Reads text from an image with two ONNX models. A detection model produces a probability map,
 * which is thresholded, dilated and split into connected boxes. A recognition model then reads
 * each cropped box, and its output is decoded greedily against a character dictionary. Both public
 * entry points decode the image and hand it to RunOcrOnImageAsync, which reads user settings and
 * (re)creates both sessions under a shared lock. It then runs detection, recognition and line
 * assembly, each on the thread pool. Sessions and dictionary stay in fields across calls and are
 * replaced only when the detection version or language group changes.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Modular ONNX OCR service supporting versioned detection + per-language-group recognition.
    /// </summary>
    public class OnnxOcrService : IDisposable
    {
        /// <summary>
        /// Kept until the detection version changes or Dispose runs; RunDetection dereferences it
        /// without a check, so EnsureDetectionInitialized must run first.
        /// </summary>
        private InferenceSession? _detSession;
        /// <summary>
        /// Replaced together with _dictionary by EnsureRecognitionInitialized, which must run
        /// before RunRecognition uses it.
        /// </summary>
        private InferenceSession? _recSession;
        /// <summary>
        /// Non-blank dictionary lines; entry i corresponds to CTC class i + 1 in CtcGreedyDecode.
        /// </summary>
        private string[]? _dictionary;
        private OcrDetectionVersion _currentDetVersion;
        private OcrLanguageGroup _currentLangGroup;
        /// <summary>
        /// The two flags, with the stored version and group, decide whether the Ensure methods can
        /// reuse the current sessions.
        /// </summary>
        private bool _detInitialized;
        private bool _recInitialized;
        private bool _disposed;
        /// <summary>
        /// Both values are overwritten from user settings on each run, but they only affect
        /// sessions created afterwards; an existing session keeps its provider until its version or
        /// group changes.
        /// </summary>
        private bool _useGpu = true;
        private bool _comfortMode = true;
        /// <summary>
        /// Serialises session replacement in both Ensure methods; the detection and recognition
        /// passes themselves run outside it.
        /// </summary>
        private readonly object _initLock = new();

        // Detection parameters
        private const float DetectionThreshold = 0.3f;
        private const float BoxScoreThreshold = 0.5f;
        /// <summary>
        /// Counted in detection-map cells, before scaling back to image pixels.
        /// </summary>
        private const int MinBoxArea = 100;
        private const float BoxExpandRatio = 1.5f;

        // Normalization (ImageNet)
        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        /// <summary>
        /// Each channel value v in 0–255 becomes (v/255 − Mean)/Std; for example red 255 gives (1 −
        /// 0.485)/0.229 ≈ 2.249, and red 0 gives ≈ −2.118.
        /// </summary>
        private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

        /// <summary>
        /// Main OCR entry point. Runs detection + recognition on an image.
        /// </summary>
        public async Task<OcrResult> RunOcrAsync(string imagePath, OcrLanguageGroup langGroup, OcrOptions? options = null)
        {
            // A null options falls back to defaults, so MaxSideLength is 960.
            options ??= new OcrOptions();
            var totalSw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // Load image
                using var image = await Task.Run(() => Image.Load<Rgb24>(imagePath));

                // Decoding failures throw and end in the catch block; this check only covers a
                // decoded image with a zero dimension, and that early result carries no processing
                // time.
                if (image.Width == 0 || image.Height == 0)
                    return new OcrResult { Success = false, Error = "Failed to load image file." };

                var result = await RunOcrOnImageAsync(image, langGroup, options);
                totalSw.Stop();
                // The reported time covers decoding, settings, session setup, detection,
                // recognition and assembly.
                result.ProcessingTimeMs = totalSw.ElapsedMilliseconds;
                return result;
            }
            catch (Exception ex)
            {
                totalSw.Stop();
                // Every exception, including OcrNotInstalledException from session setup, becomes
                // a failed result here, so callers see only its message text.
                return new OcrResult { Success = false, Error = "OCR processing failed: " + ex.Message, ProcessingTimeMs = totalSw.ElapsedMilliseconds };
            }
        }

        /// <summary>Run OCR from raw bytes (for clipboard images).</summary>
        public async Task<OcrResult> RunOcrAsync(byte[] imageBytes, OcrLanguageGroup langGroup, OcrOptions? options = null)
        {
            options ??= new OcrOptions();
            var totalSw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // Same flow as the path overload, decoding from memory instead of a file.
                using var image = await Task.Run(() => Image.Load<Rgb24>(imageBytes));

                if (image.Width == 0 || image.Height == 0)
                    return new OcrResult { Success = false, Error = "Failed to decode image data." };

                var result = await RunOcrOnImageAsync(image, langGroup, options);
                totalSw.Stop();
                result.ProcessingTimeMs = totalSw.ElapsedMilliseconds;
                return result;
            }
            catch (Exception ex)
            {
                totalSw.Stop();
                return new OcrResult { Success = false, Error = "OCR processing failed: " + ex.Message, ProcessingTimeMs = totalSw.ElapsedMilliseconds };
            }
        }

        /// <summary>Core OCR pipeline on a loaded image.</summary>
        private async Task<OcrResult> RunOcrOnImageAsync(Image<Rgb24> image, OcrLanguageGroup langGroup, OcrOptions options)
        {
            // Check settings
            var settings = UserSettings.LoadSettings();
            _useGpu = GpuHelper.ShouldUseGpu(settings.EnableGPUAcceleration);
            _comfortMode = settings.ComfortMode;

            _ = OcrModelManager.Instance; // Ensure instance exists
            // The detection version is chosen per language group; RunRecognition asks for the same
            // value again to pick its input height.
            var detVersion = OcrModelManager.GetDetectionVersionForGroup(langGroup);

            // Initialize sessions
            await Task.Run(() =>
            {
                // Detection is set up first, so a missing detection model throws before
                // recognition setup starts, and the caller's catch reports it.
                EnsureDetectionInitialized(detVersion);
                EnsureRecognitionInitialized(langGroup);
            });

            // Detection
            var boxes = await Task.Run(() => RunDetection(image, options.MaxSideLength));

            // An image with no boxes still counts as success, with empty text and zero confidence,
            // and recognition is skipped.
            if (boxes.Count == 0)
            {
                return new OcrResult { Success = true, Text = "", Regions = new List<OcrTextRegion>(), AverageConfidence = 0 };
            }

            // Recognition
            var regions = await Task.Run(() => RunRecognition(image, boxes, langGroup));

            // Assemble
            return AssembleResult(regions);
        }

        // ─── DETECTION ──────────────────────────────────────────────

        private class DetectedBox
        {
            /// <summary>
            /// Coordinates are in original-image pixels, already expanded around the detected
            /// component.
            /// </summary>
            public int X { get; set; }
            public int Y { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// Resizes the image so the longer side fits maxSideLength, normalises it into a 1×3×H×W
        /// tensor, runs the detection model and turns the thresholded map into boxes.
        /// </summary>
        private List<DetectedBox> RunDetection(Image<Rgb24> image, int maxSideLength)
        {
            int origW = image.Width, origH = image.Height;

            // Resize for detection (max side constraint)
            float scale = Math.Min((float)maxSideLength / origW, (float)maxSideLength / origH);
            // No upscaling: with 960, a 1920×1080 image gets scale 0.5 (960×540), while a 500×300
            // image keeps scale 1.
            scale = Math.Min(scale, 1.0f); // Don't upscale
            int newW = (int)(origW * scale);
            int newH = (int)(origH * scale);

            // Pad to multiple of 32
            newW = ((newW + 31) / 32) * 32;
            // Rounding up to a multiple of 32 gives 960×544 and 512×320 for those examples; the
            // rounded size is reached by resizing, so the image is stretched slightly rather than
            // padded.
            newH = ((newH + 31) / 32) * 32;

            using var resized = image.Clone(ctx => ctx.Resize(newW, newH));

            // Convert to tensor [1, 3, H, W]
            var inputTensor = new DenseTensor<float>(new[] { 1, 3, newH, newW });
            for (int y = 0; y < newH; y++)
            {
                for (int x = 0; x < newW; x++)
                {
                    // The image indexer takes [x, y], while the tensor order is [batch, channel,
                    // y, x].
                    var pixel = resized[x, y];
                    inputTensor[0, 0, y, x] = (pixel.R / 255f - Mean[0]) / Std[0];
                    inputTensor[0, 1, y, x] = (pixel.G / 255f - Mean[1]) / Std[1];
                    inputTensor[0, 2, y, x] = (pixel.B / 255f - Mean[2]) / Std[2];
                }
            }

            // Only the first input and first output are used; the output is read as 1×1×H×W
            // scores.
            string inputName = _detSession!.InputNames[0];
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
            };

            // Run detection
            using var results = _detSession!.Run(inputs);
            var outputTensor = results.First().AsTensor<float>();

            // Parse detection map → find text boxes
            int mapH = outputTensor.Dimensions[2];
            int mapW = outputTensor.Dimensions[3];

            // Build binary map
            var binaryMap = new bool[mapH, mapW];
            // A cell is text only when its score is strictly above DetectionThreshold (0.3).
            for (int y = 0; y < mapH; y++)
                for (int x = 0; x < mapW; x++)
                    binaryMap[y, x] = outputTensor[0, 0, y, x] > DetectionThreshold;

            // Dilate slightly to connect nearby characters
            binaryMap = DilateBinaryMap(binaryMap, mapH, mapW, 2);

            // Scale back to original image coordinates
            float scaleX = (float)origW / mapW;
            // Scaling uses the map size, so the ratio also undoes the multiple-of-32 stretch; for
            // example a 1920-wide image over a 960-wide map gives scaleX 2.
            float scaleY = (float)origH / mapH;

            // Find connected components (simple flood fill)
            return FindConnectedComponentBoxes(binaryMap, mapH, mapW, scaleX, scaleY);
        }

        /// <summary>
        /// Marks every cell inside the (2·radius+1)-square around each set cell, 5×5 for radius 2,
        /// and writes into a fresh array so growth does not cascade within one pass.
        /// </summary>
        private static bool[,] DilateBinaryMap(bool[,] map, int height, int width, int radius)
        {
            var result = new bool[height, width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (map[y, x])
                    {
                        for (int dy = -radius; dy <= radius; dy++)
                        {
                            for (int dx = -radius; dx <= radius; dx++)
                            {
                                int ny = y + dy, nx = x + dx;
                                if (ny >= 0 && ny < height && nx >= 0 && nx < width)
                                    result[ny, nx] = true;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Iterative flood fill with an explicit stack and 4-neighbour connectivity yields each
        /// component's bounding rectangle in map cells. Components are filtered by area and side
        /// length, then scaled to image pixels and expanded.
        /// </summary>
        private static List<DetectedBox> FindConnectedComponentBoxes(
            bool[,] binaryMap, int height, int width, float scaleX, float scaleY)
        {
            var visited = new bool[height, width];
            var boxes = new List<DetectedBox>();

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (binaryMap[y, x] && !visited[y, x])
                    {
                        // Flood fill to find connected component
                        int minX = x, maxX = x, minY = y, maxY = y;
                        // Counts the set cells in the component, not the area of its rectangle.
                        int area = 0;
                        var stack = new Stack<(int, int)>();
                        stack.Push((y, x));

                        while (stack.Count > 0)
                        {
                            var (cy, cx) = stack.Pop();
                            // Bounds and visited checks happen on pop, so pushing out-of-range or
                            // already-seen neighbours is harmless.
                            if (cy < 0 || cy >= height || cx < 0 || cx >= width) continue;
                            if (visited[cy, cx] || !binaryMap[cy, cx]) continue;

                            visited[cy, cx] = true;
                            area++;
                            minX = Math.Min(minX, cx);
                            maxX = Math.Max(maxX, cx);
                            minY = Math.Min(minY, cy);
                            maxY = Math.Max(maxY, cy);

                            stack.Push((cy - 1, cx));
                            stack.Push((cy + 1, cx));
                            stack.Push((cy, cx - 1));
                            stack.Push((cy, cx + 1));
                        }

                        int boxW = maxX - minX + 1;
                        int boxH = maxY - minY + 1;

                        // Filter small boxes
                        if (area >= MinBoxArea && boxW >= 3 && boxH >= 3)
                        {
                            // Scaling truncates toward zero, so boxes can lose up to one pixel on
                            // each coordinate.
                            var box = new DetectedBox
                            {
                                X = (int)(minX * scaleX),
                                Y = (int)(minY * scaleY),
                                Width = (int)(boxW * scaleX),
                                Height = (int)(boxH * scaleY)
                            };

                            // Expand box to account for detection under-segmentation
                            int expandX = (int)(box.Width * 0.5f / 2);
                            // Each side grows by a quarter of the box size, so width and height
                            // end up ×1.5; for example width 100 gives expandX 25, X moves left 25
                            // and width becomes 150.
                            int expandY = (int)(box.Height * 0.5f / 2);
                            // Clamping X and Y at 0 does not reduce the added size, so a box can
                            // reach past any image edge; RunRecognition clips it.
                            box.X = Math.Max(0, box.X - expandX);
                            box.Y = Math.Max(0, box.Y - expandY);
                            box.Width += expandX * 2;
                            box.Height += expandY * 2;

                            boxes.Add(box);
                        }
                    }
                }
            }

            // Sort boxes top-to-bottom, left-to-right (reading order)
            boxes.Sort((a, b) =>
            {
                // Only exactly equal Y values fall back to X, so boxes on one visual line can
                // still be ordered by their top edge.
                int dy = a.Y.CompareTo(b.Y);
                return dy != 0 ? dy : a.X.CompareTo(b.X);
            });

            return boxes;
        }

        // ─── RECOGNITION ────────────────────────────────────────────

        private List<OcrTextRegion> RunRecognition(
            Image<Rgb24> image, List<DetectedBox> boxes, OcrLanguageGroup langGroup)
        {
            // Input height follows the group's detection version: 48 for PPOCRv5, 32 otherwise;
            // width is capped at 320.
            var version = OcrModelManager.GetDetectionVersionForGroup(langGroup);
            int targetHeight = version == OcrDetectionVersion.PPOCRv5 ? 48 : 32;
            int maxWidth = 320;

            var regions = new List<OcrTextRegion>();

            foreach (var box in boxes)
            {
                try
                {
                    // Crop text region
                    int cropX = Math.Max(0, box.X);
                    int cropY = Math.Max(0, box.Y);
                    // Clips the expanded box to the image so the crop rectangle is always valid.
                    int cropW = Math.Min(box.Width, image.Width - cropX);
                    int cropH = Math.Min(box.Height, image.Height - cropY);

                    // Boxes lying entirely outside the image produce no region.
                    if (cropW <= 0 || cropH <= 0) continue;

                    using var cropped = image.Clone(ctx => ctx.Crop(new Rectangle(cropX, cropY, cropW, cropH)));

                    // Resize to target height, maintain aspect ratio
                    float aspectRatio = (float)cropped.Width / cropped.Height;
                    // A 200×50 crop at height 48 gives aspect 4 and width 192; an 800×40 crop
                    // gives 960, which is capped to 320 and squeezes the text.
                    int targetW = (int)(targetHeight * aspectRatio);
                    targetW = Math.Max(1, Math.Min(targetW, maxWidth));

                    using var resized = cropped.Clone(ctx => ctx.Resize(targetW, targetHeight));

                    // Convert to tensor [1, 3, H, W]
                    var inputTensor = new DenseTensor<float>(new[] { 1, 3, targetHeight, maxWidth });
                    // The tensor is always maxWidth wide; columns from targetW onward are not
                    // written and stay 0.
                    for (int y = 0; y < targetHeight; y++)
                    {
                        for (int x = 0; x < targetW; x++)
                        {
                            var pixel = resized[x, y];
                            inputTensor[0, 0, y, x] = (pixel.R / 255f - Mean[0]) / Std[0];
                            inputTensor[0, 1, y, x] = (pixel.G / 255f - Mean[1]) / Std[1];
                            inputTensor[0, 2, y, x] = (pixel.B / 255f - Mean[2]) / Std[2];
                        }
                    }

                    // The output is read as [1, time steps, classes] by CtcGreedyDecode.
                    string inputName = _recSession!.InputNames[0];
                    var inputs = new List<NamedOnnxValue>
                    {
                        NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
                    };

                    // Run recognition
                    using var results = _recSession!.Run(inputs);
                    var outputTensor = results.First().AsTensor<float>();

                    // CTC greedy decode
                    var (text, confidence) = CtcGreedyDecode(outputTensor);

                    // Empty or whitespace-only readings are dropped, so there can be fewer regions
                    // than boxes.
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        regions.Add(new OcrTextRegion
                        {
                            Text = text,
                            Confidence = confidence,
                            BoundingBox = new System.Drawing.PointF[]
                            {
                                new(cropX, cropY),
                                new(cropX + cropW, cropY),
                                new(cropX + cropW, cropY + cropH),
                                new(cropX, cropY + cropH)
                            }
                        });
                    }
                }
                catch (Exception)
                {
                    // Any exception in one crop, including a failed session run, drops only that
                    // box; the other boxes continue.
                    continue; // Skip failed crops
                }
            }

            return regions;
        }

        /// <summary>
        /// Takes the argmax class at each time step, drops blank class 0 and repeats of the
        /// previous step's class, and maps class c to dictionary entry c − 1. For example, argmaxes
        /// 0,5,5,0,5,3 produce dict[4], dict[4], dict[2]: the blank between the 5s lets the repeat
        /// through.
        /// </summary>
        private (string text, float confidence) CtcGreedyDecode(Tensor<float> output)
        {
            int timeSteps = output.Dimensions[1];
            int numClasses = output.Dimensions[2];

            var chars = new List<char>();
            var confidences = new List<float>();
            int prevIdx = -1;

            for (int t = 0; t < timeSteps; t++)
            {
                // Find argmax
                int maxIdx = 0;
                float maxVal = output[0, t, 0];
                for (int c = 1; c < numClasses; c++)
                {
                    float val = output[0, t, c];
                    if (val > maxVal)
                    {
                        maxVal = val;
                        maxIdx = c;
                    }
                }

                // Blank token is 0
                if (maxIdx != 0 && maxIdx != prevIdx)
                {
                    // Map index to character (dictionary is 0-indexed, CTC class 1 = dict[0])
                    int dictIdx = maxIdx - 1;
                    // Classes beyond the dictionary's length are ignored rather than failing.
                    if (dictIdx >= 0 && dictIdx < _dictionary!.Length)
                    {
                        string ch = _dictionary[dictIdx];
                        if (!string.IsNullOrEmpty(ch))
                        {
                            // Only the first character of a dictionary entry is kept, so
                            // multi-character entries are shortened.
                            chars.Add(ch[0]);
                            // The values are taken as probabilities from the model's softmax
                            // output.
                            float conf = maxVal;
                            confidences.Add(conf);
                        }
                    }
                }

                // Blanks also update prevIdx, which is what separates two genuine repeats.
                prevIdx = maxIdx;
            }

            string text = new string(chars.ToArray());
            // Averages over the characters kept, so an empty decode gives 0.
            float avgConf = confidences.Count > 0 ? confidences.Average() : 0;

            // Clamp confidence to at most 1
            avgConf = Math.Min(avgConf, 1.0f);

            return (text, avgConf);
        }

        // ─── RESULT ASSEMBLY ────────────────────────────────────────

        private OcrResult AssembleResult(List<OcrTextRegion> regions)
        {
            // Regions keep recognition order (detection-box order); only the joined Text uses the
            // center-sorted order below.
            var result = new OcrResult
            {
                Success = true,
                Regions = regions
            };

            if (regions.Count == 0)
            {
                result.Text = "";
                result.AverageConfidence = 0;
                return result;
            }

            // Sort by reading order (top-to-bottom, left-to-right)
            var sorted = regions
                .OrderBy(r => GetCenterY(r))
                .ThenBy(r => GetCenterX(r))
                .ToList();

            // Group into lines by vertical proximity
            var lines = new List<string>();
            var currentLine = new List<string>();
            // The MinValue sentinel marks that no region has been seen yet, so the first region
            // never starts a line break.
            float lastY = float.MinValue;

            foreach (var region in sorted)
            {
                float cy = GetCenterY(region);

                // Compares against the previous region's center, not the line's first region; for
                // example centers 10, 22 and 34 stay on one line even though 10 and 34 are 24
                // pixels apart.
                if (lastY > float.MinValue && Math.Abs(cy - lastY) > 15)
                {
                    // New line
                    if (currentLine.Count > 0)
                        lines.Add(string.Join(" ", currentLine));
                    currentLine.Clear();
                }

                // Text is non-null here because RunRecognition adds only regions with non-blank
                // text.
                currentLine.Add(region.Text!);
                lastY = cy;
            }

            if (currentLine.Count > 0)
                lines.Add(string.Join(" ", currentLine));

            // Words within a line are joined by a space, lines by the platform newline.
            result.Text = string.Join(Environment.NewLine, lines);
            // A plain mean over regions, not weighted by text length.
            result.AverageConfidence = (float)regions.Average(r => r.Confidence);

            return result;
        }

        private static float GetCenterY(OcrTextRegion region)
        {
            if (region.BoundingBox == null || region.BoundingBox.Length < 4)
                return 0;
            // Uses corners 0 and 2 (top-left and bottom-right as RunRecognition builds them); a
            // missing box gives 0 and sorts first.
            return (region.BoundingBox[0].Y + region.BoundingBox[2].Y) / 2;
        }

        private static float GetCenterX(OcrTextRegion region)
        {
            if (region.BoundingBox == null || region.BoundingBox.Length < 4)
                return 0;
            // Uses corners 0 and 1, the top edge's two ends.
            return (region.BoundingBox[0].X + region.BoundingBox[1].X) / 2;
        }

        // ─── SESSION MANAGEMENT ─────────────────────────────────────

        private void EnsureDetectionInitialized(OcrDetectionVersion version)
        {
            lock (_initLock)
            {
                // Reuses the session only when it loaded successfully for the same version.
                if (_detInitialized && _currentDetVersion == version)
                    return;

                // Dispose old
                _detSession?.Dispose();
                // The field and flag are cleared before loading, so if loading throws, the next
                // call loads again.
                _detSession = null;
                _detInitialized = false;

                // A missing detection model is reported with runtimeMissing set, which selects the
                // "detection model not installed" message.
                string modelPath = OcrModelManager.Instance.GetDetectionModelPath(version);
                if (!System.IO.File.Exists(modelPath))
                    throw new OcrNotInstalledException(runtimeMissing: true, modelMissing: false, version.ToString());

                _detSession = CreateSession(modelPath, _useGpu, _comfortMode);
                _currentDetVersion = version;
                _detInitialized = true;
            }
        }

        private void EnsureRecognitionInitialized(OcrLanguageGroup langGroup)
        {
            lock (_initLock)
            {
                if (_recInitialized && _currentLangGroup == langGroup)
                    return;

                // Dispose old
                _recSession?.Dispose();
                _recSession = null;
                _recInitialized = false;

                var mgr = OcrModelManager.Instance;
                string modelPath = mgr.GetRecognitionModelPath(langGroup);
                string dictPath = mgr.GetDictionaryPath(langGroup);

                // Either a missing model or a missing dictionary stops setup with modelMissing
                // set.
                if (!System.IO.File.Exists(modelPath) || !System.IO.File.Exists(dictPath))
                    throw new OcrNotInstalledException(runtimeMissing: false, modelMissing: true, langGroup.ToString());

                _recSession = CreateSession(modelPath, _useGpu, _comfortMode);
                // Blank and whitespace-only lines are removed before indexing, so positions count
                // only non-blank lines.
                _dictionary = System.IO.File.ReadAllLines(dictPath)
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .ToArray();

                // The group and flag are set only after both the session and the dictionary load,
                // so a failed dictionary read makes the next call dispose the session and reload
                // both.
                _currentLangGroup = langGroup;
                _recInitialized = true;
            }
        }

        /// <summary>
        /// Tries DirectML device 0 with memory pattern and CPU arena disabled; any failure there
        /// falls back to a CPU session with full graph optimisation and parallel execution. In
        /// comfort mode 16 logical processors give 8 threads and 2 give 2; otherwise all processors
        /// are used.
        /// </summary>
        private static InferenceSession CreateSession(string modelPath, bool useGpu, bool comfortMode)
        {
            InferenceSession? session = null;

            // Try GPU first
            if (useGpu)
            {
                try
                {
                    var opts = new SessionOptions();
                    opts.EnableMemoryPattern = false;
                    opts.EnableCpuMemArena = false;
                    opts.AppendExecutionProvider_DML(0);
                    session = new InferenceSession(modelPath, opts);
                }
                catch (Exception)
                {
                    // GPU failed, fall through to CPU
                }
            }

            // CPU fallback
            if (session == null)
            {
                int cpus = comfortMode ? Math.Max(2, Environment.ProcessorCount / 2) : Environment.ProcessorCount;
                var opts = new SessionOptions();
                opts.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                opts.ExecutionMode = ExecutionMode.ORT_PARALLEL;
                opts.InterOpNumThreads = cpus;
                opts.IntraOpNumThreads = cpus;
                // A failure creating the CPU session is not caught and reaches the caller.
                session = new InferenceSession(modelPath, opts);
            }

            return session;
        }

        public void Dispose()
        {
            // Later calls return at once; only the two sessions are released.
            if (_disposed) return;
            _detSession?.Dispose();
            _detSession = null;
            _recSession?.Dispose();
            _recSession = null;
            _disposed = true;
        }
    }

    // ─── OCR TYPES ──────────────────────────────────────────────────

    public class OcrOptions
    {
        /// <summary>Maximum side length for detection image resize (larger = slower but better for small text/handwriting).</summary>
        public int MaxSideLength { get; set; } = 960;

        /// <summary>Enable angle classification for rotated text.</summary>
        public bool EnableAngleClassification { get; set; } = true;
    }

    public class OcrResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? Text { get; set; }
        public List<OcrTextRegion> Regions { get; set; } = new();
        public float AverageConfidence { get; set; }
        public long ProcessingTimeMs { get; set; }
    }

    public class OcrTextRegion
    {
        public string? Text { get; set; }
        public float Confidence { get; set; }
        /// <summary>
        /// Four corners clockwise from top-left, as RunRecognition builds them; the center helpers
        /// return 0 when fewer than four are present.
        /// </summary>
        public System.Drawing.PointF[]? BoundingBox { get; set; }
    }

    /// <summary>Thrown when OCR cannot proceed because models aren't installed.</summary>
    public class OcrNotInstalledException : Exception
    {
        public bool RuntimeMissing { get; }
        public bool ModelMissing { get; }
        public string RequestedModel { get; }

        /// <summary>
        /// The two flags choose the message; the service always passes exactly one of them as true.
        /// </summary>
        public OcrNotInstalledException(bool runtimeMissing, bool modelMissing, string requestedModel)
            : base(GetMessage(runtimeMissing, modelMissing, requestedModel))
        {
            RuntimeMissing = runtimeMissing;
            ModelMissing = modelMissing;
            RequestedModel = requestedModel;
        }

        private static string GetMessage(bool runtimeMissing, bool modelMissing, string model)
        {
            // Both flags name both models; runtimeMissing alone names the detection model; every
            // other case, including both false, gives the recognition message.
            if (runtimeMissing && modelMissing)
                return $"OCR detection model and {model} recognition model are not installed.";
            if (runtimeMissing)
                return $"OCR detection model ({model}) is not installed.";
            return $"OCR recognition model ({model}) is not installed.";
        }
    }

    /// <summary>Thrown when the GPU differs from the one the installed runtime was chosen for.</summary>
    public class HardwareChangedException : Exception
    {
        public string CurrentGpu { get; }
        public string InstalledFor { get; }
        public string RecommendedRuntime { get; }

        /// <summary>
        /// Stores all three strings, but the message uses only installedFor and currentGpu;
        /// recommendedRuntime is available only through its property.
        /// </summary>
        public HardwareChangedException(string currentGpu, string installedFor, string recommendedRuntime)
            : base($"GPU hardware has changed. Installed runtime is for {installedFor}, but current GPU is {currentGpu}.")
        {
            CurrentGpu = currentGpu;
            InstalledFor = installedFor;
            RecommendedRuntime = recommendedRuntime;
        }
    }
}
