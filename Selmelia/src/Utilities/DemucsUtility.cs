using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Modules;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using NAudio.Wave;
using Newtonsoft.Json;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Demucs stem separation: module path detection and an ONNX Runtime wrapper with segmented processing.
    ///
    /// Per-file processing flow with optional external session reuse:
    /// 1. Ensure the Demucs module is installed and the model file exists
    /// 2. Use the externally provided InferenceSession if available (batch processing),
    ///    otherwise create a CPU session (comfortMode controls thread count)
    /// 3. Convert non-WAV input to a temporary WAV with FFmpeg
    /// 4. Slice the waveform into 7.8 second segments (343,980 samples) with 25% overlap
    /// 5. For each segment: run ONNX inference and blend the output with linear crossfades
    /// 6. Normalize the overlapping regions by the accumulated weights
    /// 7. Save the selected stems as WAV files
    /// 8. Delete the temporary WAV if created
    /// </summary>
    public static class DemucsUtility
    {
        /// <summary>
        /// The numeric values follow the order callers select stems in. They are not the model's
        /// output channel order; the StemIndex constants map between the two.
        /// </summary>
        public enum StemType
        {
            Drums = 0,
            Bass = 1,
            Vocals = 2,
            Other = 3
        }

        private const string DemucsFolder = "stems";
        private const string ModelFileName = "stems.cfm";

        private const int SampleRate = 44100;
        private const double SegmentSeconds = 7.8;
        /// <summary>
        /// 7.8 s × 44100 Hz = 343,980 samples, the fixed input length the model's "mix" tensor is
        /// built with.
        /// </summary>
        private const int SegmentSamples = 343980;
        private const double Overlap = 0.25;
        /// <summary>
        /// Hop is 75% of a segment: 343,980 × 0.75 = 257,985. Consecutive segments therefore share
        /// OverlapSamples.
        /// </summary>
        private const int HopSize = 257985;
        /// <summary>
        /// 343,980 − 257,985 = 85,995 samples, about 1.95 s, which is the crossfade length. The
        /// three constants must stay consistent with Overlap and SegmentSamples.
        /// </summary>
        private const int OverlapSamples = 85995;
        private const int NumSources = 4;

        /// <summary>
        /// These are the model's output channel indices: drums, bass, other, vocals. Output buffer
        /// 2·idx holds the left channel of a stem and 2·idx+1 the right.
        /// </summary>
        private const int StemIndexDrums = 0;
        private const int StemIndexBass = 1;
        private const int StemIndexOther = 2;
        private const int StemIndexVocals = 3;

        // Cached path and validity state
        private static bool? _cachedInstalled = null;
        /// <summary>
        /// Caches both a positive and a negative result for CacheLifetime. A module installed after
        /// a failed check stays invisible until expiry or InvalidateCache.
        /// </summary>
        private static string _cachedPath = null;
        private static DateTime _cacheExpiry = DateTime.MinValue;
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Invalidates the demucs path cache, forcing re-detection on next access.
        /// </summary>
        public static void InvalidateCache()
        {
            _cachedInstalled = null;
            _cachedPath = null;
            _cacheExpiry = DateTime.MinValue;
        }

        /// <summary>
        /// Returns true when the Demucs module is installed and its contents are valid.
        /// </summary>
        public static bool IsDemucsInstalled()
        {
            // A cached "not installed" is returned here too, so callers do not rescan every
            // candidate directory on each call.
            if (_cachedInstalled.HasValue && DateTime.Now < _cacheExpiry)
                return _cachedInstalled.Value;

            // Directories are tried in EnumerateDemucsDirectories order, so the user's custom
            // install path takes precedence over resource roots and the app folder.
            if (ModuleInstallResolver.TryResolveModuleDirectory(
                    ModuleManager.ModuleType.Demucs,
                    EnumerateDemucsDirectories(),
                    IsValidDemucsDirectory,
                    out string resolvedPath))
            {
                _cachedInstalled = true;
                _cachedPath = resolvedPath;
                _cacheExpiry = DateTime.Now + CacheLifetime;
                return true;
            }

            _cachedInstalled = false;
            _cachedPath = null;
            _cacheExpiry = DateTime.Now + CacheLifetime;
            return false;
        }

        /// <summary>
        /// Returns the path to Demucs module directory if found, otherwise null
        /// </summary>
        public static string? GetDemucsPath()
        {
            // A cached null path is not returned directly. It falls through to IsDemucsInstalled,
            // which itself honours the cached negative result until expiry.
            if (!string.IsNullOrEmpty(_cachedPath) && DateTime.Now < _cacheExpiry)
                return _cachedPath;

            // Called for its side effect of refreshing _cachedPath.
            IsDemucsInstalled();
            return _cachedPath;
        }

        /// <summary>
        /// Returns the path to the ONNX model file if found, otherwise null.
        /// </summary>
        public static string? GetModelPath()
        {
            string? path = GetDemucsPath();
            if (string.IsNullOrEmpty(path))
                return null;
            return Path.Combine(path, ModelFileName);
        }

        public static string GetDemucsPackageDownloadUrl()
        {
            return "https://downloads.media-packages.example/stems.7z";
        }

        /// <summary>
        /// Creates an ONNX Runtime session for the model.
        /// </summary>
        /// <param name="modelPath">Path to the .onnx model file.</param>
        /// <param name="comfortMode">
        /// When true, limits threads to half the available cores to keep the UI responsive.
        /// When false, uses all cores for maximum throughput (recommended for batch processing).
        /// </param>
        private static InferenceSession CreateSession(string modelPath, bool comfortMode = true)
        {
            return CreateCpuSession(modelPath, comfortMode);
        }

        /// <summary>
        /// Creates an ONNX Runtime CPU session with configurable thread count.
        /// Attempts full optimization first. If session creation fails, retries with
        /// graph optimizations disabled. If that also fails, throws
        /// — the caller must handle the error since there is no viable inference path.
        /// </summary>
        /// <param name="modelPath">Path to the .onnx model file.</param>
        /// <param name="comfortMode">
        /// When true, limits threads to half the available cores to keep the UI responsive.
        /// When false, uses all cores for maximum throughput.
        /// </param>
        private static InferenceSession CreateCpuSession(string modelPath, bool comfortMode = true)
        {
            // Any failure here triggers one retry with optimizations off. That includes a failure
            // inside ProtectedModelLoader, so the model is loaded from disk twice in that case.
            try
            {
                // Keep at least 2 threads and yield at least 2
                // 2 threads is the minimum for meaningful parallelism
                // Without this, dual-core CPUs (ProcessorCount/2 = 1) get zero benefit
                int threads = comfortMode
                    ? Math.Max(2, Environment.ProcessorCount / 2)
                    : Environment.ProcessorCount;

                var opts = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    ExecutionMode = ExecutionMode.ORT_PARALLEL,
                    InterOpNumThreads = threads,
                    IntraOpNumThreads = threads,
                };

                // The session is built from bytes returned by ProtectedModelLoader rather than
                // from the path, so the file on disk is not what ONNX Runtime parses directly.
                byte[] modelBytes = ProtectedModelLoader.LoadModel(modelPath);
                return new InferenceSession(modelBytes, opts);
            }
            catch (Exception ex)
            {
                // Try again with DisableAll in case the failure came from the optimization
                // pass — at minimum it provides a useful error message.
                Debug.WriteLine($"ONNX Runtime session failed: {ex.Message}");
                Debug.WriteLine("Retrying with graph optimizations disabled...");

                try
                {
                    // The fallback keeps ONNX Runtime's default threading because only the
                    // optimization level is set.
                    var opts = new SessionOptions
                    {
                        GraphOptimizationLevel = GraphOptimizationLevel.ORT_DISABLE_ALL,
                    };
                    byte[] modelBytes = ProtectedModelLoader.LoadModel(modelPath);
                    return new InferenceSession(modelBytes, opts);
                }
                catch (Exception innerEx)
                {
                    // The exception is rethrown rather than returned. Callers of
                    // CreateBatchSession see it directly; SeparateStemsAsync turns it into a
                    // failure message.
                    throw new InvalidOperationException(
                        "Failed to load Demucs model on both GPU and CPU. " +
                        "The model file may be corrupted — try reinstalling the Stem Splitting module.", innerEx);
                }
            }
        }

        /// <summary>
        /// Runs inference on a single audio segment and overlap-blends the results.
        /// </summary>
        private static void RunSegmentInference(
            InferenceSession session,
            float[] paddedLeft,
            float[] paddedRight,
            int segIndex,
            int numSegments,
            int paddedLength,
            float[][] outputBuffers,
            float[] weightBuffer)
        {
            // Worked example: segment 1 starts at 257,985. With paddedLength 601,965, chunkLen =
            // 343,980.
            int startSample = segIndex * HopSize;
            int chunkLen = Math.Min(startSample + SegmentSamples, paddedLength) - startSample;

            // The tensor is always full segment length. When chunkLen is shorter, the tail stays
            // zero, because the model input shape is fixed at [1, 2, 343980].
            var inputData = new float[1 * 2 * SegmentSamples];
            Array.Copy(paddedLeft, startSample, inputData, 0, chunkLen);
            // The right channel is laid out after the whole left channel (planar), matching the
            // [batch, channel, sample] shape.
            Array.Copy(paddedRight, startSample, inputData, SegmentSamples, chunkLen);

            var inputTensor = new DenseTensor<float>(inputData.AsMemory(), new[] { 1, 2, SegmentSamples });
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("mix", inputTensor)
            };

            using (var results = session.Run(inputs))
            {
                var outputTensor = results.First().AsTensor<float>();

                for (int s = 0; s < chunkLen; s++)
                {
                    float w = 1.0f;
                    // Fade-in over the first OverlapSamples, skipped for the first segment, so the
                    // song start keeps full weight.
                    if (segIndex > 0 && s < OverlapSamples)
                    {
                        w = s / (float)OverlapSamples;
                    }
                    // Fade-out over the last OverlapSamples, skipped for the last segment. This
                    // check runs after the fade-in, so if a chunk were shorter than two overlaps
                    // the fade-out value would win.
                    if (segIndex < numSegments - 1 && s >= chunkLen - OverlapSamples)
                    {
                        // Across an overlap the previous segment's fade-out and this segment's
                        // fade-in sum to (O−1)/O, about 1. The weight buffer records the exact sum
                        // so normalization removes any residue.
                        w = (chunkLen - 1 - s) / (float)OverlapSamples;
                    }

                    int outIdx = startSample + s;
                    // outIdx cannot exceed paddedLength given how chunkLen is clipped; this guard
                    // only protects the buffers if the padding math changes.
                    if (outIdx < paddedLength)
                    {
                        weightBuffer[outIdx] += w;
                        for (int src = 0; src < NumSources; src++)
                        {
                            for (int ch = 0; ch < 2; ch++)
                            {
                                int bufIdx = src * 2 + ch;
                                // The tensor is indexed as [batch, source, channel, sample], and
                                // the source follows the model order given by the StemIndex
                                // constants.
                                outputBuffers[bufIdx][outIdx] += outputTensor[new[] { 0, src, ch, s }] * w;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a reusable ONNX inference session for batch processing.
        /// Call this ONCE before processing multiple files, then pass the returned
        /// session to <see cref="SeparateStemsAsync(string, string, HashSet{StemType}, bool, IProgress{double}, CancellationToken, InferenceSession?)"/>
        /// for each file, then dispose it when done.
        /// </summary>
        /// <param name="comfortMode">
        /// When false, uses all CPU cores for maximum batch throughput.
        /// </param>
        /// <returns>A new InferenceSession ready for inference.</returns>
        /// <exception cref="InvalidOperationException">Demucs not installed or model not found.</exception>
        public static InferenceSession CreateBatchSession(bool comfortMode = true)
        {
            // Throws instead of returning a result tuple. The batch caller must catch it before
            // queuing files.
            if (!IsDemucsInstalled())
                throw new InvalidOperationException("Demucs ONNX model is not installed.");

            string? modelPath = GetModelPath();
            if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
                throw new InvalidOperationException("Demucs ONNX model file not found.");

            // Create with full threads — this session is dedicated to batch queue work
            return CreateSession(modelPath, comfortMode);
        }

        /// <summary>
        /// Performs stem separation with overlapping segment processing to prevent hard cuts.
        /// Segments are blended with linear crossfades over the overlap regions.
        /// When a shared session is provided, it is used instead of creating a new session.
        /// The caller owns the session and is responsible for disposing it.
        /// </summary>
        public static Task<(bool Success, Dictionary<StemType, string> Stems, string Message)> SeparateStemsAsync(
            string inputPath,
            string outputDir,
            HashSet<StemType> selectedStems,
            bool comfortMode = true,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
            => SeparateStemsAsync(inputPath, outputDir, selectedStems, comfortMode, progress, cancellationToken, null);

        /// <param name="sharedSession">
        /// Optional externally-managed InferenceSession. When non-null, <paramref name="comfortMode"/> 
        /// is ignored (the session's thread settings are used), and the session is NOT disposed at the end
        /// of this method. Use <see cref="CreateBatchSession"/> to obtain one for batch processing.
        /// </param>
        public static async Task<(bool Success, Dictionary<StemType, string> Stems, string Message)> SeparateStemsAsync(
            string inputPath,
            string outputDir,
            HashSet<StemType> selectedStems,
            bool comfortMode,
            IProgress<double>? progress,
            CancellationToken cancellationToken,
            InferenceSession? sharedSession)
        {
            // Ensure FFmpeg is available for format conversion
            await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.FFmpeg);

            // Holds either the caller's own file or a temp file. createdTempWav decides whether
            // the finally block deletes it, so the user's input is never removed.
            string? wavPath = null;
            bool createdTempWav = false;

            try
            {
                progress?.Report(1);

                // The install check runs after the FFmpeg extraction await, so extraction happens
                // even when the model is missing.
                if (!IsDemucsInstalled())
                    return (false, null!, "Demucs ONNX model is not installed.");

                string modelPath = GetModelPath()!;
                if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
                    return (false, null!, "Demucs ONNX model file not found.");

                // Convert to WAV if needed
                if (Path.GetExtension(inputPath).ToLowerInvariant() != ".wav")
                {
                    // A GUID name keeps concurrent separations from overwriting each other's temp
                    // input.
                    wavPath = Path.Combine(Path.GetTempPath(), $"demucs_input_{Guid.NewGuid()}.wav");
                    createdTempWav = true;

                    string ffmpegPath = FindFFmpegPath();
                    // Input is decoded to 44.1 kHz, 16-bit stereo so the loader normally needs no
                    // resampling. Arguments go through ArgumentList so paths with spaces need no
                    // quoting.
                    string[] ffmpegArgs = { "-i", inputPath, "-ar", SampleRate.ToString(), "-ac", "2", "-sample_fmt", "s16", "-y", wavPath };

                    var convertProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = ffmpegPath,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            CreateNoWindow = true
                        }
                    };
                    // Each argument is added separately so the runtime handles quoting.
                    foreach (string arg in ffmpegArgs)
                        convertProcess.StartInfo.ArgumentList.Add(arg);

                    convertProcess.Start();
                    convertProcess.BeginOutputReadLine();
                    convertProcess.BeginErrorReadLine();
                    // Registered with ExternalProcessManager so the conversion process can be
                    // tracked while it runs.
                    ExternalProcessManager.Track(convertProcess, "FFmpeg Demucs input conversion");
                    // No cancellation token is passed, so a cancel request is only seen after
                    // conversion finishes.
                    await convertProcess.WaitForExitAsync();

                    // Only the exit code is checked; the redirected stderr text is not read into
                    // the message.
                    if (convertProcess.ExitCode != 0)
                        return (false, null!, "Failed to convert input to WAV format.");
                }
                else
                {
                    // A .wav input is read in place even if its rate or channel count differs;
                    // LoadWavAsFloat32Stereo resamples in that case.
                    wavPath = inputPath;
                }

                progress?.Report(2);

                // Load audio
                var (leftSamples, rightSamples, originalSampleCount) = await Task.Run(() => LoadWavAsFloat32Stereo(wavPath!));
                // Empty audio (0 samples) is treated as a load failure rather than producing
                // silent stems.
                if (leftSamples == null || rightSamples == null || originalSampleCount == 0)
                    return (false, null!, "Failed to load audio file.");

                progress?.Report(3);

                int minLen = originalSampleCount;
                int paddedLength = minLen;
                // Anything up to one segment is zero-padded to exactly one segment and processed
                // in a single pass.
                if (minLen <= SegmentSamples)
                {
                    paddedLength = SegmentSamples;
                }
                else
                {
                    // Worked example: 600,000 samples gives ceil((600,000 − 85,995) / 257,985) =
                    // ceil(1.99) = 2 segments. Padded length is 2 × 257,985 + 85,995 = 601,965, so
                    // the last segment ends exactly at the padded end.
                    int numSegments = (int)Math.Ceiling((minLen - OverlapSamples) / (double)HopSize);
                    paddedLength = numSegments * HopSize + OverlapSamples;
                }

                var paddedLeft = new float[paddedLength];
                var paddedRight = new float[paddedLength];
                Array.Copy(leftSamples, paddedLeft, Math.Min(minLen, paddedLength));
                Array.Copy(rightSamples, paddedRight, Math.Min(minLen, paddedLength));

                int numSegments2;
                if (paddedLength <= SegmentSamples)
                {
                    numSegments2 = 1;
                }
                else
                {
                    // Recomputed from the padded length. For the example above, (601,965 − 85,995)
                    // / 257,985 = 2 exactly, which agrees with the padding step.
                    numSegments2 = (int)Math.Ceiling((paddedLength - OverlapSamples) / (double)HopSize);
                }

                // 8 output buffers: Drums L,R | Bass L,R | Other L,R | Vocals L,R
                var outputBuffers = new float[8][];
                for (int i = 0; i < 8; i++)
                    outputBuffers[i] = new float[paddedLength];
                var weightBuffer = new float[paddedLength];

                // Report segment processing start
                double lastReportedProgress = 5;
                progress?.Report(5);

                bool wasCancelled = false;

                // Determine whether this method owns the session (and must dispose it).
                // When sharedSession is provided, the caller owns it — skip disposal.
                bool ownsSession = sharedSession == null;

                // Run the entire ONNX inference in a single background task
                bool success = await Task.Run(() =>
                {
                    // Use the externally-provided shared session, or create a new one
                    InferenceSession session = sharedSession ?? CreateSession(modelPath, comfortMode);
                    try
                    {
                        var sw = new Stopwatch();
                        long lastSegmentMs = 0;

                        for (int segIndex = 0; segIndex < numSegments2; segIndex++)
                        {
                            // Cancellation is only checked between segments, so a running segment
                            // always completes first.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                wasCancelled = true;
                                return false;
                            }

                            // Progress range for this segment: 5% base + 90% distributed range
                            // Each segment gets (90 / numSegments)% of the total progress bar, spanning [SegStart, SegEnd]
                            double segStartProgress = 5 + (segIndex / (double)numSegments2) * 90;
                            double segEndProgress = 5 + ((segIndex + 1) / (double)numSegments2) * 90;

                            // The first segment assumes 5 s. Later ones assume the previous
                            // segment's duration.
                            long estimatedMs = lastSegmentMs > 0 ? lastSegmentMs : 5000;

                            // Start a background ticker that smoothly interpolates progress
                            // while ONNX inference is running. The ticker reports every 250ms,
                            // and the real progress (segEndProgress) at the end.
                            var interpolationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            Task interpolationTask;
                            try
                            {
                                interpolationTask = Task.Run(async () =>
                                {
                                    try
                                    {
                                        var interpSw = Stopwatch.StartNew();
                                        // The ticker reads and writes lastReportedProgress from
                                        // another thread. It only moves forward because of the inc
                                        // > lastReportedProgress check.
                                        while (!interpolationCts.Token.IsCancellationRequested)
                                        {
                                            await Task.Delay(250, interpolationCts.Token);
                                            double elapsed = interpSw.ElapsedMilliseconds;
                                            // Capped at 90% of the segment's span, so the ticker
                                            // never reaches segEndProgress; the real end value is
                                            // reported after inference.
                                            double fraction = Math.Min(0.9, elapsed / estimatedMs);
                                            double inc = segStartProgress + fraction * (segEndProgress - segStartProgress);
                                            if (inc > lastReportedProgress)
                                            {
                                                lastReportedProgress = inc;
                                                progress?.Report(inc);
                                            }
                                        }
                                    }
                                    catch (OperationCanceledException) { }
                                });

                                // Run the actual inference
                                sw.Restart();
                                RunSegmentInference(session, paddedLeft, paddedRight, segIndex,
                                    numSegments2, paddedLength, outputBuffers, weightBuffer);
                                lastSegmentMs = sw.ElapsedMilliseconds;

                                // Stop the ticker and ensure final report
                                interpolationCts.Cancel();
                                // The ticker is awaited before the final report so a late tick
                                // cannot report after segEndProgress. Its exceptions are ignored.
                                try { interpolationTask.Wait(); } catch { }
                            }
                            finally
                            {
                                interpolationCts?.Dispose();
                            }

                            // Reported even if the ticker overshot nothing, so progress always
                            // lands on segment boundaries.
                            lastReportedProgress = segEndProgress;
                            progress?.Report(segEndProgress);
                        }
                        return true;
                    }
                    finally
                    {
                        // A shared session is never disposed here, even on cancellation or
                        // exception.
                        if (ownsSession)
                            session?.Dispose();
                    }
                });

                if (wasCancelled)
                    return (false, null!, "Cancelled");

                if (!success)
                    return (false, null!, "ONNX inference failed.");

                // Jump progress to 96% after inference (waveform normalization + encode)
                progress?.Report(96);

                // Normalize across segment overlaps
                await Task.Run(() =>
                {
                    for (int i = 0; i < paddedLength; i++)
                    {
                        // Positions with zero total weight are left unscaled to avoid division by
                        // zero.
                        if (weightBuffer[i] > 0)
                        {
                            // Dividing by the summed crossfade weight turns the weighted sum into
                            // a weighted average across overlaps.
                            float inv = 1.0f / weightBuffer[i];
                            for (int j = 0; j < 8; j++)
                                outputBuffers[j][i] *= inv;
                        }
                    }
                });

                progress?.Report(97);

                // Save selected stems
                var stemPaths = new Dictionary<StemType, string>();
                // Maps the caller's stem choice to the model output index. The file suffix becomes
                // "<input name>_<suffix>.wav", and an existing file with that name is overwritten.
                var stemMap = new Dictionary<StemType, (string FileSuffix, int StemIdx)>
                {
                    { StemType.Drums, ("drums", StemIndexDrums) },
                    { StemType.Bass, ("bass", StemIndexBass) },
                    { StemType.Other, ("other", StemIndexOther) },
                    { StemType.Vocals, ("vocals", StemIndexVocals) }
                };

                string inputBaseName = Path.GetFileNameWithoutExtension(inputPath);

                foreach (var kvp in stemMap)
                {
                    // An empty selection saves nothing and still returns success with an empty
                    // dictionary.
                    if (!selectedStems.Contains(kvp.Key))
                        continue;

                    var (fileSuffix, stemIdx) = kvp.Value;
                    string outputPath = Path.Combine(outputDir, $"{inputBaseName}_{fileSuffix}.wav");

                    int leftBufIdx = stemIdx * 2;
                    int rightBufIdx = stemIdx * 2 + 1;

                    await Task.Run(() => SaveStereoWav(outputPath, outputBuffers[leftBufIdx], outputBuffers[rightBufIdx],
                        originalSampleCount, SampleRate));

                    stemPaths[kvp.Key] = outputPath;
                }

                progress?.Report(100);
                return (true, stemPaths, string.Empty);
            }
            catch (OperationCanceledException)
            {
                return (false, null!, "Cancelled");
            }
            catch (Exception ex)
            {
                return (false, null!, $"Failed to separate stems: {ex.Message}");
            }
            finally
            {
                // The temp file is deleted on every exit path, including conversion failure,
                // cancel and exceptions.
                if (createdTempWav && !string.IsNullOrEmpty(wavPath) && File.Exists(wavPath))
                {
                    try { File.Delete(wavPath); }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Failed to delete temp WAV: {ex.Message}");
                    }
                }
            }
        }

        private static (float[]? left, float[]? right, int sampleCount) LoadWavAsFloat32Stereo(string wavPath)
        {
            try
            {
                // The input is always a WAV file here (other formats are converted first), so
                // the NAudio.Core reader serves.
                using var reader = new WaveFileReader(wavPath);
                var waveFormat = reader.WaveFormat;

                // Demucs requires 44100 Hz stereo float32 input.
                // Resample & ensure mono/stereo matches SampleRate and 2 channels.
                ISampleProvider sampleProvider;
                // Resampling is applied only when the rate or channel count differs.
                // ToSampleProvider yields float samples.
                if (waveFormat.SampleRate != SampleRate || waveFormat.Channels != 2)
                {
                    var outputFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2);
                    var resampler = new NAudio.Wave.MediaFoundationResampler(reader, outputFormat)
                    {
                        ResamplerQuality = 60
                    };
                    sampleProvider = resampler.ToSampleProvider();
                }
                else
                {
                    sampleProvider = reader.ToSampleProvider();
                }

                var samples = new List<float>();
                // Reads one second of interleaved stereo per call. The whole file is then held in
                // memory as a List<float> before it is split.
                var buffer = new float[SampleRate * 2];
                int read;
                while ((read = sampleProvider.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++) samples.Add(buffer[i]);
                }

                // Interleaved L,R pairs. An odd trailing sample is dropped.
                int sampleCount = samples.Count / 2;
                var left = new float[sampleCount];
                var right = new float[sampleCount];
                for (int i = 0; i < sampleCount; i++)
                {
                    left[i] = samples[i * 2];
                    right[i] = samples[i * 2 + 1];
                }

                return (left, right, sampleCount);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to load WAV as Float32 stereo: {ex.Message}");
                // A null/0 result signals failure; the caller checks for it rather than catching
                // an exception.
                return (null, null, 0);
            }
        }

        private static void SaveStereoWav(string outputPath, float[] left, float[] right, int sampleCount, int sampleRate)
        {
            // Writes the shorter of the requested count and the buffer lengths, so padded buffers
            // are trimmed safely.
            int length = Math.Min(sampleCount, Math.Min(left.Length, right.Length));
            using var writer = new WaveFileWriter(outputPath, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2));
            for (int i = 0; i < length; i++)
            {
                // Samples are clamped to [−1, 1] because the summed model output can exceed full
                // scale.
                float l = Math.Max(-1.0f, Math.Min(1.0f, left[i]));
                float r = Math.Max(-1.0f, Math.Min(1.0f, right[i]));
                writer.WriteSample(l);
                writer.WriteSample(r);
            }
        }

        private static IEnumerable<string> EnumerateDemucsDirectories()
        {
            var settings = UserSettings.LoadSettings();
            if (!string.IsNullOrEmpty(settings?.CustomModuleInstallPath))
            {
                // Each root is checked in a "models" subfolder first, then directly.
                yield return Path.Combine(settings.CustomModuleInstallPath, "models", DemucsFolder);
                yield return Path.Combine(settings.CustomModuleInstallPath, DemucsFolder);
            }

            foreach (var root in ResourcePathResolver.GetResourceRoots())
            {
                yield return Path.Combine(root, "models", DemucsFolder);
                yield return Path.Combine(root, DemucsFolder);
            }

            var appDir = AppContext.BaseDirectory;
            yield return Path.Combine(appDir, "resources", "models", DemucsFolder);
            yield return Path.Combine(appDir, "resources", DemucsFolder);
        }

        private static bool IsValidDemucsDirectory(string directory)
        {
            var modelPath = Path.Combine(directory, ModelFileName);

            if (!File.Exists(modelPath))
                return false;

            try
            {
                var modelInfo = new FileInfo(modelPath);
                // A model file under 50 MB is treated as incomplete and the directory is rejected.
                if (modelInfo.Length < 50 * 1024 * 1024)
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error validating Demucs directory '{directory}': {ex.Message}");
                return false;
            }
        }

        private static string FindFFmpegPath()
        {
            // Prefer the path resolved by the shared bundled-tool resolver (so the user's
            // module-install location and single-file extraction are honored).
            if (VideoProcessor.TryFindFFmpegPath(out string resolvedPath))
                return resolvedPath;

            // These fallbacks are used only when VideoProcessor cannot resolve FFmpeg. The first
            // existing path in list order wins.
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string exeName = "ffmpeg.exe";

            var possiblePaths = new List<string>();
            foreach (var root in ResourcePathResolver.GetResourceRoots())
            {
                possiblePaths.Add(Path.Combine(root, "tools", "ffmpeg", "bin", exeName));
                possiblePaths.Add(Path.Combine(root, "tools", "ffmpeg", exeName));
                possiblePaths.Add(Path.Combine(root, "ffmpeg", "bin", exeName));
                possiblePaths.Add(Path.Combine(root, "ffmpeg", exeName));
            }

            possiblePaths.AddRange(new[]
            {
                Path.Combine(appDir, "ffmpeg", "bin", exeName),
                Path.Combine(appDir, exeName),
                Path.Combine(appDir, "..", "..", "..", "Resources", "ffmpeg", "bin", exeName),
                Path.Combine(appDir, "..", "..", "..", "Resources", "ffmpeg", exeName)
            });

            foreach (string relativePath in possiblePaths)
            {
                string fullPath = Path.GetFullPath(relativePath);
                if (File.Exists(fullPath))
                    return fullPath;
            }

            // Throws with every searched path. SeparateStemsAsync reports this through its general
            // failure message.
            throw new FileNotFoundException($"FFmpeg executable ('{exeName}') not found relative to '{appDir}'.\nSearched:{Environment.NewLine}{string.Join(Environment.NewLine, possiblePaths.Select(Path.GetFullPath))}");
        }
    }
}
