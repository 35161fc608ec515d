/*
 * Doubles a video's frame rate by placing one ONNX-model-generated frame between each pair of
 * neighbouring frames. FFmpeg first probes the frame rate and extracts every frame as a BMP into a
 * temp folder. Each frame is converted once into a reused Float16 NCHW tensor buffer, where the
 * current and next frame sit side by side. The model output for each pair is written between the
 * two source frames in a second temp folder. FFmpeg then re-encodes that sequence at twice the
 * rate and copies the input's audio. The model file is located by GetRifeModelPath after the
 * bundled archives are extracted.
 */
using System.Buffers;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Utilities;

namespace Selmelia.Modules
{
    public static partial class RifeProcessor
    {
        private const string RifeModelFileName = "fast.cfm";
        private const string RifeFolderName = "rife";
        /// <summary>
        /// Tensor height and width are rounded up to a multiple of this value, so 1080 becomes 1088
        /// while 1920 stays 1920.
        /// </summary>
        private const int PadMultiple = 32;

        /// <summary>
        /// Returns true when the model already sits in one of the searched locations; otherwise it
        /// checks the bundled archive.
        /// </summary>
        public static bool IsRifeAvailable()
        {
            var modelPath = GetRifeModelPath();
            if (!string.IsNullOrEmpty(modelPath) && File.Exists(modelPath))
                return true;

            // The bundled archive is enough: it is extracted on first use.
            return ToolExtractionService.HasBundledArchive(ToolExtractionService.BundledTool.Rife);
        }

        /// <summary>
        /// InterpolateVideoAsync awaits this before calling GetRifeModelPath, so an extracted model
        /// can be found on the first run.
        /// </summary>
        public static async Task EnsureRifeAsync()
        {
            await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.Rife);
        }

        /// <summary>
        /// Candidates are tried in order: for each resource root, the models subfolder and then the
        /// flat layout, followed by fixed base-directory layouts and finally three levels above the
        /// base directory. Returns null when none exists.
        /// </summary>
        public static string GetRifeModelPath()
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var candidatePaths = new List<string>();

            foreach (var root in ResourcePathResolver.GetResourceRoots())
            {
                candidatePaths.Add(Path.Combine(root, "models", RifeFolderName, RifeModelFileName));
                candidatePaths.Add(Path.Combine(root, RifeFolderName, RifeModelFileName));
            }

            candidatePaths.AddRange(new[]
            {
                // lower-case folder, models subfolder
                Path.Combine(baseDirectory, "resources", "models", RifeFolderName, RifeModelFileName),
                // lower-case folder flat layout
                Path.Combine(baseDirectory, "resources", RifeFolderName, RifeModelFileName),
                // capital R for case-sensitive filesystems
                Path.Combine(baseDirectory, "Resources", RifeFolderName, RifeModelFileName),
                Path.Combine(baseDirectory, RifeFolderName, RifeModelFileName),
                Path.Combine(baseDirectory, "..", "..", "..", "resources", RifeFolderName, RifeModelFileName),
                Path.Combine(baseDirectory, "..", "..", "..", "Resources", RifeFolderName, RifeModelFileName)
            });

            foreach (var p in candidatePaths)
            {
                // GetFullPath folds the ".." segments, so the returned path is absolute. The first
                // existing candidate wins, so resource roots take priority over the base-directory
                // fallbacks.
                var full = Path.GetFullPath(p);
                if (File.Exists(full))
                    return full;
            }

            return null;
        }

        /// <summary>
        /// Builds a standalone session using the same GPU/CPU rules as InterpolateVideoAsync. It
        /// does not extract anything and throws if the model cannot be found. A session made here
        /// can be passed as sharedSession, and the interpolation then leaves it undisposed.
        /// </summary>
        public static InferenceSession CreateSession()
        {
            var modelPath = GetRifeModelPath();
            if (string.IsNullOrEmpty(modelPath))
                throw new InvalidOperationException("RIFE model not found");

            var settings = UserSettings.LoadSettings();
            bool useGpu = GpuHelper.ShouldUseGpu(settings.EnableGPUAcceleration);
            bool comfortMode = settings.ComfortMode;

            var options = new SessionOptions();
            bool gpuSucceeded = false;

            if (useGpu)
            {
                try
                {
                    // Disable memory patterns and the CPU arena for the DirectML provider.
                    options.EnableMemoryPattern = false;
                    options.EnableCpuMemArena = false;

                    // Index 0 selects the first DirectML adapter. If appending the provider
                    // throws, the catch replaces the options with fresh ones, so no
                    // DirectML-specific settings leak into the CPU path.
                    options.AppendExecutionProvider_DML(0);
                    gpuSucceeded = true;
                }
                catch
                {
                    // GPU failed, fall back to CPU
                    options = new SessionOptions();
                }
            }

            if (!gpuSucceeded)
            {
                // Comfort mode halves the thread count but keeps at least two threads: 8 logical
                // cores give 4, and 2 cores give max(2, 1) = 2.
                int threadCap = comfortMode
                    ? Math.Max(2, Environment.ProcessorCount / 2)
                    : Environment.ProcessorCount;

                // These optimisation and threading settings are applied only on the CPU path and
                // are never set for DirectML.
                options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                options.ExecutionMode = ExecutionMode.ORT_PARALLEL;
                options.InterOpNumThreads = threadCap;
                options.IntraOpNumThreads = threadCap;
            }

            return new InferenceSession(ProtectedModelLoader.LoadModel(modelPath), options);
        }

        public static async Task<bool> InterpolateVideoAsync(
            string inputPath,
            string outputPath,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default,
            IProgress<string>? statusProgress = null)
        {
            // A null sharedSession makes the other overload create its own session and dispose it
            // after the frames are processed.
            return await InterpolateVideoAsync(inputPath, outputPath, progress, cancellationToken, statusProgress, sharedSession: null);
        }

        /// <summary>
        /// Returns false when the model is missing, frame extraction or reassembly fails, fewer
        /// than two frames come out, or a non-cancellation exception is thrown. Cancellation
        /// checked between phases and pairs is rethrown.
        /// </summary>
        public static async Task<bool> InterpolateVideoAsync(
            string inputPath,
            string outputPath,
            IProgress<double>? progress,
            CancellationToken cancellationToken,
            IProgress<string>? statusProgress,
            InferenceSession? sharedSession)
        {
            // Lazily extract the bundled model and FFmpeg on first use.
            await EnsureRifeAsync();
            await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.FFmpeg);

            var modelPath = GetRifeModelPath();
            if (string.IsNullOrEmpty(modelPath))
                return false;

            // GUID-suffixed folders keep concurrent runs from sharing or deleting each other's
            // frames.
            var tempDir = Path.Combine(Path.GetTempPath(), $"rife_frames_{Guid.NewGuid()}");
            var tempOutputDir = Path.Combine(Path.GetTempPath(), $"rife_output_{Guid.NewGuid()}");
            try
            {
                Directory.CreateDirectory(tempDir);
                Directory.CreateDirectory(tempOutputDir);

                progress?.Report(0);

                var ffmpegPath = FindFFmpegPath();

                // A failed probe returns -1, so the check below falls back to 30 fps and the
                // output is built at 60.
                double originalFps = await GetVideoFpsAsync(ffmpegPath, inputPath, cancellationToken);
                if (originalFps <= 0)
                    originalFps = 30;

                progress?.Report(0);

                // Phase 1: Extract frames with FFmpeg
                statusProgress?.Report("Extracting");
                // "-vsync 0" passes frames through without duplicating or dropping any. The
                // six-digit counter keeps the ordinal file-name sort below in frame order.
                var extractArgs = $"-i \"{inputPath}\" -vsync 0 \"{Path.Combine(tempDir, "frame_%06d.bmp")}\"";
                var extractResult = await RunFFmpegAsync(ffmpegPath, extractArgs, cancellationToken);
                if (!extractResult.Success)
                    return false;
                cancellationToken.ThrowIfCancellationRequested();

                progress?.Report(0);

                var frameFiles = Directory.GetFiles(tempDir, "frame_*.bmp")
                    .OrderBy(f => f)
                    .ToArray();

                // At least two frames are needed to form one pair to interpolate.
                if (frameFiles.Length < 2)
                    return false;

                // Phase 2: Interpolation (0% → 95%)
                statusProgress?.Report("Smoothing");
                int outputFrameIndex = 1;
                int totalPairs = frameFiles.Length - 1;

                // Tracks whether this call created the session, so a caller's shared session is
                // never disposed in the finally below.
                bool ownsSession = sharedSession == null;
                InferenceSession? session = sharedSession;
                // Builds its own session with the same DirectML-first, CPU-fallback settings as
                // CreateSession.
                if (session == null)
                {
                    var settings = UserSettings.LoadSettings();
                    bool useGpu = GpuHelper.ShouldUseGpu(settings.EnableGPUAcceleration);
                    bool comfortMode = settings.ComfortMode;

                    var options = new SessionOptions();
                    bool gpuSucceeded = false;

                    if (useGpu)
                    {
                        try
                        {
                            // Disable memory patterns and the CPU arena for the DirectML provider.
                            options.EnableMemoryPattern = false;
                            options.EnableCpuMemArena = false;

                            options.AppendExecutionProvider_DML(0);
                            gpuSucceeded = true;
                        }
                        catch
                        {
                            // GPU failed, fall back to CPU
                            options = new SessionOptions();
                        }
                    }

                    if (!gpuSucceeded)
                    {
                        int threadCap = comfortMode
                            ? Math.Max(2, Environment.ProcessorCount / 2)
                            : Environment.ProcessorCount;

                        options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                        options.ExecutionMode = ExecutionMode.ORT_PARALLEL;
                        options.InterOpNumThreads = threadCap;
                        options.IntraOpNumThreads = threadCap;
                    }

                    var modelBytes = ProtectedModelLoader.LoadModel(modelPath);
                    session = new InferenceSession(modelBytes, options);
                }

                try
                {
                    using var firstBmp = new Bitmap(frameFiles[0]);
                    int origW = firstBmp.Width;
                    int origH = firstBmp.Height;
                    // Rounds each side up to the next multiple of 32: a 1920x1080 video gives padW
                    // 1920 and padH (1080+31)/32*32 = 1088.
                    int padW = ((origW + PadMultiple - 1) / PadMultiple) * PadMultiple;
                    int padH = ((origH + PadMultiple - 1) / PadMultiple) * PadMultiple;
                    int tensorSize = padH * padW;

                    // Channels 0-2 hold the current frame's RGB and channels 3-5 the next frame's
                    // RGB. For 1920x1088 each plane is 2,088,960 values, so the buffer holds
                    // 16,711,680.
                    var tensorBuffer = new Float16[8 * tensorSize]; // NCHW: 8 channels x padH x padW
                    var reusableTensor = new DenseTensor<Float16>(tensorBuffer, new[] { 1, 8, padH, padW });

                    var halfVal = (Float16)0.5f;
                    int timestepOffset = 6 * tensorSize;
                    int timestepEnd = 7 * tensorSize;
                    // Channels 6 and 7 are filled with 0.5 only once, because FillTensorChannels
                    // and CopyTensorChannels only ever write channels 0-5.
                    for (int i = 0; i < tensorSize; i++)
                    {
                        tensorBuffer[timestepOffset + i] = halfVal;
                        tensorBuffer[timestepEnd + i] = halfVal;
                    }

                    Bitmap currentBmp = firstBmp;
                    // The first frame is converted only here; afterwards each frame enters at
                    // channels 3-5 and is shifted down rather than decoded twice.
                    FillTensorChannels(tensorBuffer, currentBmp, 0, padW, padH);

                    // With N source frames the output holds 2N-1 frames. For N = 3: 000001 =
                    // source 0, 000002 = blend(0,1), 000003 = source 1, 000004 = blend(1,2),
                    // 000005 = source 2.
                    for (int i = 0; i < totalPairs; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var outputPath0 = Path.Combine(tempOutputDir, $"frame_{outputFrameIndex:D6}.bmp");
                        File.Copy(frameFiles[i], outputPath0, true);
                        outputFrameIndex++;

                        var nextBmp = new Bitmap(frameFiles[i + 1]);
                        FillTensorChannels(tensorBuffer, nextBmp, 3, padW, padH);

                        var interpolatedPath = Path.Combine(tempOutputDir, $"frame_{outputFrameIndex:D6}.bmp");
                        try
                        {
                            // Awaiting inference before the next fill or shift matters because the
                            // tensor wraps the same buffer. Changing channels during Run would mix
                            // two frame pairs.
                            await Task.Run(() =>
                            {
                                var inputs = new List<NamedOnnxValue>
                                {
                                    NamedOnnxValue.CreateFromTensor("input", reusableTensor)
                                };
                                using var results = session.Run(inputs);
                                // Only the first origW x origH pixels are converted, which crops
                                // away the padding added on input.
                                using var outputBmp = Float16TensorToBitmap(results.First().AsTensor<Float16>(), origW, origH);
                                outputBmp.Save(interpolatedPath, ImageFormat.Bmp);
                            }, cancellationToken);
                        }
                        catch (Exception)
                        {
                            // If inference or saving fails, the earlier source frame is copied
                            // into the slot, so numbering stays continuous and that frame simply
                            // repeats.
                            File.Copy(frameFiles[i], interpolatedPath, true);
                        }
                        outputFrameIndex++;

                        // Shift: next frame's data becomes current frame's data for the next iteration
                        if (!ReferenceEquals(currentBmp, firstBmp))
                            currentBmp.Dispose();
                        currentBmp = nextBmp;
                        // Moves the next frame's planes into channels 0-2, so the next iteration
                        // only needs to fill channels 3-5.
                        CopyTensorChannels(tensorBuffer, srcOffset: 3, dstOffset: 0, padW, padH);

                        // Interpolation covers 0-95%: with 4 pairs, finishing the first reports
                        // 1/4 * 95 = 23.75.
                        var pairProgress = (double)(i + 1) / totalPairs * 95.0;
                        progress?.Report(pairProgress);
                    }

                    if (!ReferenceEquals(currentBmp, firstBmp))
                        currentBmp.Dispose();

                    // outputFrameIndex already points past the last blended frame, so the final
                    // source frame closes the sequence.
                    var lastFramePath = Path.Combine(tempOutputDir, $"frame_{outputFrameIndex:D6}.bmp");
                    File.Copy(frameFiles[frameFiles.Length - 1], lastFramePath, true);
                }
                finally
                {
                    if (ownsSession)
                        session?.Dispose();
                }

                progress?.Report(95);

                // Phase 3: Reassemble with FFmpeg
                statusProgress?.Report("Reassembling");
                // Doubling the input rate keeps the duration unchanged, since the frame count is
                // roughly doubled: 29.97 fps becomes 59.94.
                var newFps = originalFps * 2;
                // "-map 1:a?" takes the input's audio if any exists and copies it unchanged.
                // "-shortest" ends the file with the shorter of the video and audio streams.
                var reassembleArgs =
                    $"-framerate {newFps:F4} -i \"{Path.Combine(tempOutputDir, "frame_%06d.bmp")}\" " +
                    $"-i \"{inputPath}\" -map 0:v -map 1:a? " +
                    $"-c:v libx264 -preset medium -crf 18 -pix_fmt yuv420p -c:a copy " +
                    $"-shortest \"{outputPath}\"";

                var reassembleResult = await RunFFmpegAsync(ffmpegPath, reassembleArgs, cancellationToken);
                if (!reassembleResult.Success)
                    return false;

                progress?.Report(100);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Rethrown before the general catch, so callers see cancellation rather than a
                // false result.
                throw;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                var tempDirCopy = tempDir;
                var tempOutputDirCopy = tempOutputDir;
                // Deletion runs on a background task that is not awaited, so the method returns
                // without waiting, and deletion errors are ignored.
                Task.Run(() =>
                {
                    try
                    {
                        if (Directory.Exists(tempDirCopy))
                            Directory.Delete(tempDirCopy, true);
                        if (Directory.Exists(tempOutputDirCopy))
                            Directory.Delete(tempOutputDirCopy, true);
                    }
                    catch (Exception)
                    {
                        // Temp cleanup failed, not critical
                    }
                });
            }
        }

        /// <summary>
        /// Writes a bitmap's pixels into three consecutive planes starting at channelOffset, as R,
        /// G and B values in 0-1. Areas beyond the image are filled by repeating its last row and
        /// column.
        /// </summary>
        private static unsafe void FillTensorChannels(Float16[] buffer, Bitmap bmp, int channelOffset, int targetW, int targetH)
        {
            int tensorSize = targetH * targetW;
            int rOffset = channelOffset * tensorSize;
            int gOffset = (channelOffset + 1) * tensorSize;
            int bOffset = (channelOffset + 2) * tensorSize;

            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // Requesting Format24bppRgb gives three bytes per pixel whatever the source format.
            // Stride is used for rows because each row may end in padding bytes.
            var bmpData = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte* ptr = (byte*)bmpData.Scan0;
                int stride = bmpData.Stride;

                for (int y = 0; y < targetH; y++)
                {
                    // Clamping the source coordinates copies edge pixels into the padding and
                    // keeps pointer reads inside the locked bitmap.
                    int srcY = Math.Min(y, bmp.Height - 1);
                    int rowTensorOffset = y * targetW;

                    for (int x = 0; x < targetW; x++)
                    {
                        int srcX = Math.Min(x, bmp.Width - 1);
                        byte* pixel = ptr + (srcY * stride) + (srcX * 3);

                        int ti = rowTensorOffset + x;
                        // 24bpp data is stored blue, green, red in memory, so byte 2 is red. A
                        // byte of 255 becomes 1.0, and 128 becomes about 0.502.
                        buffer[rOffset + ti] = (Float16)(pixel[2] / 255f);
                        buffer[gOffset + ti] = (Float16)(pixel[1] / 255f);
                        buffer[bOffset + ti] = (Float16)(pixel[0] / 255f);
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(bmpData);
            }
        }

        /// <summary>
        /// The reverse of FillTensorChannels: reads the first three NCHW channels (R, G, B in
        /// 0.0-1.0) of the model output and writes the top-left width x height pixels, dropping
        /// the padding.
        /// </summary>
        private static unsafe Bitmap Float16TensorToBitmap(Tensor<Float16> tensor, int width, int height)
        {
            // The output tensor's own height and width are read, so the loops below never index
            // past it even if it is smaller than the requested size.
            int tensorH = tensor.Dimensions[2];
            int tensorW = tensor.Dimensions[3];
            var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte* ptr = (byte*)bmpData.Scan0;
                for (int y = 0; y < Math.Min(height, tensorH); y++)
                {
                    for (int x = 0; x < Math.Min(width, tensorW); x++)
                    {
                        byte* pixel = ptr + (y * bmpData.Stride) + (x * 3);
                        pixel[2] = ToByte((float)tensor[0, 0, y, x]);
                        pixel[1] = ToByte((float)tensor[0, 1, y, x]);
                        pixel[0] = ToByte((float)tensor[0, 2, y, x]);
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(bmpData);
            }
            return bmp;

            // Scales to 0-255 with MathF.Round's round-half-to-even, then clamps: 0.5 gives 127.5,
            // which rounds to 128, and 1.02 gives 260, which clamps to 255.
            static byte ToByte(float value) => (byte)Math.Clamp((int)MathF.Round(value * 255f), 0, 255);
        }

        /// <summary>
        /// Copies three whole planes from channel srcOffset to dstOffset. Planes 3-5 moving to 0-2
        /// do not overlap.
        /// </summary>
        private static void CopyTensorChannels(Float16[] buffer, int srcOffset, int dstOffset, int width, int height)
        {
            int tensorSize = height * width;
            for (int c = 0; c < 3; c++)
            {
                Array.Copy(buffer, (srcOffset + c) * tensorSize, buffer, (dstOffset + c) * tensorSize, tensorSize);
            }
        }

        /// <summary>
        /// Runs FFmpeg with only an input, which makes it print the stream details to stderr.
        /// Returns the first video "fps" value, then the "tbr" value, or -1 if neither can be
        /// parsed.
        /// </summary>
        private static async Task<double> GetVideoFpsAsync(string ffmpegPath, string inputPath, CancellationToken cancellationToken)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-i \"{inputPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                var process = new Process { StartInfo = psi };
                process.Start();
                ExternalProcessManager.Track(process, "FFmpeg RIFE frame extraction");

                // Stderr is read to the end before waiting, so a full pipe cannot block FFmpeg
                // from exiting.
                var stderr = await process.StandardError.ReadToEndAsync();

                // A cancelled wait is swallowed, and parsing still runs on whatever stderr was
                // already read.
                try { await process.WaitForExitAsync(cancellationToken); } catch { }

                // A line such as "Stream #0:0: Video: h264, 1920x1080, 29.97 fps, 29.97 tbr"
                // yields 29.97. The invariant culture keeps "." as the decimal separator.
                var fpsMatch = System.Text.RegularExpressions.Regex.Match(
                    stderr, @"Stream\s+#\d+:\d+.*Video:.*?(\d+(?:\.\d+)?)\s+fps");

                if (fpsMatch.Success && double.TryParse(fpsMatch.Groups[1].Value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var fps))
                {
                    return fps;
                }

                var tbrMatch = System.Text.RegularExpressions.Regex.Match(
                    stderr, @"Stream\s+#\d+:\d+.*Video:.*?(\d+(?:\.\d+)?)\s+tbr");

                if (tbrMatch.Success && double.TryParse(tbrMatch.Groups[1].Value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var tbr))
                {
                    return tbr;
                }
            }
            catch (Exception)
            {
                // FPS detection failed
            }

            return -1;
        }

        /// <summary>
        /// Succeeds only on exit code 0. Every exception, including the one thrown when a cancelled
        /// wait ends, becomes (false, message) instead of propagating.
        /// </summary>
        private static async Task<(bool Success, string StdErr)> RunFFmpegAsync(string ffmpegPath, string arguments, CancellationToken cancellationToken)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                var process = new Process { StartInfo = psi };
                process.Start();
                ExternalProcessManager.Track(process, "FFmpeg RIFE video assembly");

                // Cancelling kills FFmpeg and any child processes, which ends the stderr read so
                // the method can return.
                using var registration = cancellationToken.Register(() =>
                {
                    try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                    catch { }
                });

                var stderrOutput = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync(cancellationToken);

                var exitCode = process.ExitCode;
                return (exitCode == 0, stderrOutput);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Uses the same FFmpeg lookup as VideoProcessor.
        /// </summary>
        private static string FindFFmpegPath()
        {
            return VideoProcessor.FindFFmpegPath();
        }
    }
}
