/*
 * Audio files are analysed and damaged media files are repaired by running the FFmpeg tools as
 * external processes. Findings go into a FileHealthReport as issues, and repair outcomes go into a
 * FileRepairResult. Analysis runs a structural check chosen by file extension, then ffprobe for
 * stream metadata, then a full ffmpeg decode whose warnings are scanned for errors and DRM
 * markers, and finally a statistics pass. Repair reads the issue Ids produced by analysis to
 * choose between a stream-copy remux and a full re-encode. Both methods call
 * EnsureFFmpegExtractedAsync before they look up any tool path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Modules
{
    /// <summary>
    /// Ordered from harmless to worst; anything above Info makes a file unhealthy.
    /// </summary>
    public enum IssueSeverity
    {
        Info,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// One finding about a file. Id is the key that RepairMediaFileAsync matches on, so renaming an
    /// Id changes which repair path the issue triggers.
    /// </summary>
    public class FileHealthIssue
    {
        public string Id { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public IssueSeverity Severity { get; set; }
        public string Description { get; set; } = string.Empty;
        public string FixDescription { get; set; } = string.Empty;
        public bool IsFixable { get; set; }
        public bool Selected { get; set; } = true;
    }

    public class FileHealthReport
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileType { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public List<FileHealthIssue> Issues { get; set; } = new();
        /// <summary>
        /// default(IssueSeverity) is Info, the first member, so a report with no issues or only
        /// Info issues is healthy, and a single Warning makes it unhealthy.
        /// </summary>
        public bool IsHealthy => !Issues.Any(i => i.Severity > default(IssueSeverity));
        public string Summary { get; set; } = string.Empty;
    }

    public class FileRepairResult
    {
        /// <summary>
        /// Success is set to false together with ErrorMessage on every failure path of the repair
        /// method, while the two lists hold notes meant to be shown to the user.
        /// </summary>
        public bool Success { get; set; }
        public string OutputPath { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public List<string> FixesApplied { get; set; } = new();
        public List<string> FixesFailed { get; set; } = new();
    }

    public static partial class FileRepairProcessor
    {
        /// <summary>
        /// Adds issues to the report in stages and reports progress from 0.3 to 0.8, stopping early
        /// only when ffprobe cannot be found.
        /// </summary>
        private static async Task AnalyzeAudioFileAsync(string filePath, FileHealthReport report,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The extension is lowercased so ".WAV" and ".wav" pick the same analyser, and any
            // extension not listed skips the structural stage and goes straight to ffprobe.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            // The bundled tools must be in place before FindFFprobePath and FindFFmpegPath look
            // them up.
            await EnsureFFmpegExtractedAsync();

            try
            {
                switch (ext)
                {
                    case ".wav" or ".w64":
                        AnalyzeWavStructure(filePath, report);
                        break;
                    case ".flac":
                        AnalyzeFlacStructure(filePath, report);
                        break;
                    case ".ogg" or ".oga" or ".opus":
                        AnalyzeOggStructure(filePath, report);
                        break;
                    case ".aac":
                        AnalyzeAacStructure(filePath, report);
                        break;
                    case ".mp3":
                        AnalyzeMp3StructureEnhanced(filePath, report);
                        break;
                }
            }
            catch { /* structural analysis may fail on severely corrupted files — continue with ffprobe */ }
            progress?.Report(0.3);

            // Cancellation is checked directly only here; later stages rely on the token passed
            // into RunProcessAsync.
            cancellationToken.ThrowIfCancellationRequested();

            var probePath = FindFFprobePath();
            int exitCode = -1;
            string? probeOutput = null;

            if (probePath != null)
            {
                // Requests the format duration, bitrate, name and stream count, plus per-stream
                // codec, rate, channel and frame-size fields, as JSON for AnalyzeAudioProbeOutput
                // to parse.
                var probeArgs = $"-v error -show_entries format=duration,bit_rate,format_name,format_long_name,nb_streams:stream=codec_type,codec_name,duration,bit_rate,sample_rate,channels,channel_layout,width,height -of json \"{filePath}\"";
                (exitCode, probeOutput, _) = await RunProcessAsync(probePath, probeArgs, 30000, cancellationToken);
                progress?.Report(0.5);

                // Decoding the whole file into the null muxer writes no output, but it makes
                // ffmpeg print decode problems to stderr at warning level, and that text is what
                // AnalyzeMediaErrors reads.
                var decodeArgs = $"-v warning -i \"{filePath}\" -f null -";
                // If the ffmpeg binary is not found, the ffprobe path is passed instead.
                var (decodeExit, _, decodeStderr) = await RunProcessAsync(FindFFmpegPath() ?? probePath, decodeArgs, 30000, cancellationToken);
                progress?.Report(0.65);

                // A nonzero exit code and an empty reply both count as a failed probe, and the
                // probe_failed Id later forces a re-encode in RepairMediaFileAsync.
                if (exitCode != 0 || string.IsNullOrWhiteSpace(probeOutput))
                {
                    // Checking the Id first keeps only one probe_failed entry in the report.
                    if (!report.Issues.Any(i => i.Id == "probe_failed"))
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "probe_failed", Category = "Container", Severity = IssueSeverity.Critical,
                            Description = "File could not be probed — container may be severely corrupted.",
                            FixDescription = "Attempt to rebuild container by re-encoding the file.",
                            IsFixable = true
                        });
                    }
                }
                else
                {
                    // Parse errors are swallowed so that malformed JSON does not stop the
                    // decode-error and DRM checks below.
                    try { AnalyzeAudioProbeOutput(probeOutput!, filePath, report); } catch { }
                }

                if (!string.IsNullOrWhiteSpace(decodeStderr))
                    AnalyzeMediaErrors(decodeStderr, report);

                // The match is a plain substring test on lowercase words in the decoder's stderr.
                // The resulting issue is marked not fixable.
                if (decodeStderr != null && (decodeStderr.Contains("drm") || decodeStderr.Contains("encrypted") ||
                    decodeStderr.Contains("fairplay") || decodeStderr.Contains("playready") ||
                    decodeStderr.Contains("widevine")))
                {
                    if (!report.Issues.Any(i => i.Id == "audio_drm_detected"))
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "audio_drm_detected", Category = "DRM", Severity = IssueSeverity.Critical,
                            Description = "DRM-protected content detected. Conversion is not possible.",
                            IsFixable = false
                        });
                    }
                }

                progress?.Report(0.8);
            }
            else
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "ffprobe_missing", Category = "Tool", Severity = IssueSeverity.Error,
                    Description = "FFprobe not found — cannot analyze audio files.",
                    IsFixable = false
                });
                // Returning here also skips the statistics pass, so a report made without ffprobe
                // holds only the structural findings and this tool issue.
                return;
            }

            // Run statistical analysis
            try
            {
                await AnalyzeAudioStatsAsync(filePath, report, cancellationToken);
            }
            catch { /* statistical analysis is supplementary — ignore failures */ }
        }

        /// <summary>
        /// Sorts the issue Ids into flags. A remux with "-c copy" is tried first when no re-encode
        /// Id is present, and the re-encode path runs either directly or as the fallback when that
        /// remux fails.
        /// </summary>
        private static async Task RepairMediaFileAsync(string inputPath, string outputPath,
            List<FileHealthIssue> issues,
            FileRepairResult result,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            await EnsureFFmpegExtractedAsync();

            var ffmpegPath = FindFFmpegPath();
            if (ffmpegPath == null)
            {
                result.Success = false;
                result.ErrorMessage = "FFmpeg not found — cannot repair media files.";
                return;
            }

            // These three Ids end the repair before any process starts, even if other issues are
            // fixable.
            if (issues.Any(i =>
                i.Id is "mp4_remove_moov" or "mp4_mdat" or "no_streams"))
            {
                result.Success = false;
                result.ErrorMessage = "File is missing critical structural data and cannot be recovered.";
                result.FixesFailed.Add("Unrecoverable structural damage detected");
                return;
            }

            // Any single Id from either list forces a full re-encode; the two Any calls are simply
            // joined with ||.
            bool needsReEncode = issues.Any(i =>
                i.Id is "bit_flip" or "byte_shift" or "xor_section" or "half_zeroed" or
                "chunk_shuffle" or "deleted_chunk" or "inserted_junk" or "footer_damage" or
                "header_damage" or "repeated_section" or "duplicate_append" or "reversed_chunk" or
                "zero_fill" or "multi_gap" or "fill_pattern" or "random_bytes" or "sparse_noise" or
                "interleaved_zeros" or "header_wrong_type" or "incrementing_overwrite" or "truncated_light") ||
                issues.Any(i => i.Id is "corrupt_data" or "probe_failed" or "missing_references" or
                "mp4_keyframe_index" or "mp3_bitrate_fields" or "unknown_codec_video" or "unknown_codec_audio" or
                "mp4_stbl" or "mp4_codec_info" or "mp3_vbr_header" or "mp3_frame_headers" or
                "mp3_side_information" or "mp3_audio_gap" or "truncated_stream" or "nalu_corruption" or
                "container_codec_mismatch" or "video_color_space_issue");

            bool needsTimestampFix = issues.Any(i => i.Id is "dts_errors" or "zero_duration" or "missing_duration" or "mp4_timestamps");
            bool needsFaststart = issues.Any(i => i.Id is "moov_not_faststart" or "missing_ftyp" or "mp4_ftyp");
            // This flag adds no ffmpeg argument. It only adds a note after a successful remux,
            // because box-size and moov problems are left to the remux writing fresh container
            // structures.
            bool needsContainerRebuild = issues.Any(i => i.Id is "mp4_box_sizes" or "mp4_moov") && !needsReEncode;
            bool needsMp3IdFix = issues.Any(i => i.Id is "mp3_id3_header" or "mp3_id3v1_tag");

            bool needsDeinterlace = issues.Any(i => i.Id == "video_interlaced");
            bool needsTelecinePatch = issues.Any(i => i.Id == "video_telecine");
            bool needsCfrSync = issues.Any(i => i.Id == "video_vfr");
            bool needsAvSyncFix = issues.Any(i => i.Id == "av_sync_drift");
            bool needsColorSpaceFix = issues.Any(i => i.Id == "video_color_space_issue");
            bool needsRotationFix = issues.Any(i => i.Id == "video_rotation_metadata");

            // For example, "out.mp4" becomes "out.mp4.tmp.mp4", so the temporary file keeps the
            // real extension that ffmpeg uses to choose the output muxer.
            var tempOutput = outputPath + ".tmp" + Path.GetExtension(outputPath);

            try
            {
                if (!needsReEncode)
                {
                    var remuxArgs = new List<string> { "-y" };

                    // +genpts regenerates missing presentation timestamps, and +discardcorrupt
                    // drops packets the demuxer flags as corrupt.
                    if (needsTimestampFix || needsMp3IdFix)
                        remuxArgs.AddRange(new[] { "-fflags", "+genpts+discardcorrupt" });

                    remuxArgs.AddRange(new[] { "-err_detect", "ignore_err" });
                    // Paths are wrapped in quotes because the arguments are later joined with
                    // spaces into one command string.
                    remuxArgs.AddRange(new[] { "-i", $"\"{inputPath}\"" });
                    remuxArgs.AddRange(new[] { "-c", "copy" });

                    // "-map_metadata -1" drops all input metadata, so damaged ID3 tag contents are
                    // not copied into the output.
                    if (needsMp3IdFix)
                        remuxArgs.AddRange(new[] { "-map_metadata", "-1" });

                    if (needsAvSyncFix)
                        remuxArgs.AddRange(new[] { "-async", "1" });

                    if (needsFaststart)
                        remuxArgs.AddRange(new[] { "-movflags", "faststart" });

                    remuxArgs.Add($"\"{tempOutput}\"");

                    progress?.Report(0.3);
                    var (exitCode, _, _) = await RunProcessAsync(ffmpegPath,
                        string.Join(" ", remuxArgs), 600000, cancellationToken);

                    // Success requires exit code 0 and a temporary file that exists and is
                    // non-empty; File.Move with overwrite true then replaces any existing output.
                    if (exitCode == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
                    {
                        File.Move(tempOutput, outputPath, true);
                        result.Success = true;
                        result.FixesApplied.Add("Container repaired via stream copy");
                        if (needsTimestampFix) result.FixesApplied.Add("Timestamps rebuilt");
                        if (needsFaststart) result.FixesApplied.Add("Faststart optimization applied");
                        if (needsMp3IdFix) result.FixesApplied.Add("Corrupted ID3 tags stripped");
                        if (needsContainerRebuild) result.FixesApplied.Add("Container atoms rebuilt via remux");
                        progress?.Report(0.9);
                        return;
                    }

                    // A failed remux deletes its partial output and falls through to the re-encode
                    // below, even though needsReEncode is false.
                    try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
                }

                progress?.Report(0.4);

                // Unlike the remux, the re-encode always regenerates timestamps and ignores decode
                // errors, whatever the issue list holds.
                var encodeArgs = new List<string> { "-y", "-fflags", "+genpts+discardcorrupt", "-err_detect", "ignore_err" };
                encodeArgs.AddRange(new[] { "-i", $"\"{inputPath}\"" });

                var outExt = Path.GetExtension(outputPath).ToLowerInvariant();
                // Video versus audio is decided by the output extension, not by what the input
                // contains.
                bool isVideo = VideoExtensions.Contains(outExt);

                if (isVideo)
                {
                    // Ogg and WebM take neither H.264 nor AAC, so an .ogv output gets Theora and
                    // Vorbis, and a .webm output VP9 and Opus.
                    if (outExt == ".ogv") encodeArgs.AddRange(new[] { "-c:v", "libtheora", "-q:v", "7", "-c:a", "libvorbis", "-q:a", "5" });
                    else if (outExt == ".webm") encodeArgs.AddRange(new[] { "-c:v", "libvpx-vp9", "-crf", "32", "-b:v", "0", "-c:a", "libopus", "-b:a", "128k" });
                    else encodeArgs.AddRange(new[] { "-c:v", "libx264", "-preset", "medium", "-crf", "23", "-c:a", "aac", "-b:a", "192k" });

                    // The filters are joined with commas into a single -vf chain and run in list
                    // order.
                    var filterComplex = new List<string>();
                    if (needsDeinterlace) filterComplex.Add("yadif=1");
                    if (needsTelecinePatch)
                    {
                        // Clear removes any yadif added above, so inverse telecine replaces
                        // deinterlacing when both issues are present; the colour and rotation
                        // filters are added after it.
                        filterComplex.Clear();
                        filterComplex.Add("fieldmatch");
                        filterComplex.Add("decimate");
                    }
                    // Converts the transfer, matrix and primaries to BT.709, then to 8-bit 4:2:0
                    // pixel format.
                    if (needsColorSpaceFix) filterComplex.Add("zscale=t=bt709:m=bt709:p=bt709,format=yuv420p");

                    if (needsRotationFix)
                    {
                        var rotationIssue = issues.FirstOrDefault(i => i.Id == "video_rotation_metadata");
                        // The angle is read from the issue's Description text, testing "90" first.
                        // For example, "Rotated 270 degrees" does not contain "90" or "180", so it
                        // gets transpose=2, a 90-degree counter-clockwise turn, while transpose=1
                        // turns 90 degrees clockwise.
                        if (rotationIssue?.Description?.Contains("90") == true) filterComplex.Add("transpose=1");
                        else if (rotationIssue?.Description?.Contains("180") == true) filterComplex.Add("hflip,vflip");
                        else if (rotationIssue?.Description?.Contains("270") == true) filterComplex.Add("transpose=2");
                    }

                    if (filterComplex.Count > 0)
                        encodeArgs.AddRange(new[] { "-vf", string.Join(",", filterComplex) });

                    if (needsCfrSync) encodeArgs.AddRange(new[] { "-vsync", "cfr" });
                    if (needsAvSyncFix) encodeArgs.AddRange(new[] { "-async", "1" });
                    // The rotate tag is cleared because the frames are now physically rotated,
                    // which stops players from rotating them a second time.
                    if (needsRotationFix) encodeArgs.AddRange(new[] { "-metadata:s:v", "rotate=0" });
                }
                else
                {
                    // -vn drops every video stream, including embedded cover images, from audio
                    // outputs.
                    encodeArgs.AddRange(new[] { "-vn" });
                    // "-q:a 2" selects LAME variable-bitrate quality level 2 instead of a fixed
                    // bitrate.
                    if (outExt == ".mp3") encodeArgs.AddRange(new[] { "-c:a", "libmp3lame", "-q:a", "2" });
                    else if (outExt == ".flac") encodeArgs.AddRange(new[] { "-c:a", "flac" });
                    else if (outExt == ".wav") encodeArgs.AddRange(new[] { "-c:a", "pcm_s16le" });
                    else if (outExt is ".ogg" or ".oga") encodeArgs.AddRange(new[] { "-c:a", "libvorbis", "-q:a", "5" });
                    else if (outExt == ".opus") encodeArgs.AddRange(new[] { "-c:a", "libopus", "-b:a", "128k" });
                    else encodeArgs.AddRange(new[] { "-c:a", "aac", "-b:a", "192k" });
                }

                if (needsFaststart) encodeArgs.AddRange(new[] { "-movflags", "faststart" });
                encodeArgs.Add($"\"{tempOutput}\"");

                // The timeout argument here is three times the remux timeout, leaving more room
                // for a full transcode.
                var (encodeExitCode, _, _) = await RunProcessAsync(ffmpegPath,
                    string.Join(" ", encodeArgs), 1800000, cancellationToken);

                progress?.Report(0.8);

                // The same exit-code, existence and non-empty checks as the remux decide success;
                // no fallback follows if this step fails.
                if (encodeExitCode == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
                {
                    File.Move(tempOutput, outputPath, true);
                    result.Success = true;
                    result.FixesApplied.Add("File re-encoded to repair corruption");
                    if (needsTimestampFix) result.FixesApplied.Add("Timestamps rebuilt");
                    if (needsFaststart) result.FixesApplied.Add("Faststart optimization applied");
                }
                else
                {
                    result.Success = false;
                    result.ErrorMessage = "Re-encode repair failed. File may be too severely corrupted.";
                    result.FixesFailed.Add("Re-encode repair");
                }
            }
            finally
            {
                // On success the temporary file has already been moved, so this is a no-op; after
                // a failure, an exception or cancellation, it removes leftover partial output.
                try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
            }
        }
    }
}
