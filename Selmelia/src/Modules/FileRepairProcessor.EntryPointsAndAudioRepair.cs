/*
 * Analyzes and repairs a file according to the category of its extension, and holds the audio
 * repair routines that run FFmpeg. AnalyzeFileAsync and RepairFileAsync both call DetectFileType
 * and switch on the returned category string. Analysis adds issues to a FileHealthReport, and
 * repair records its outcome in a FileRepairResult. Each audio repair method writes FFmpeg output
 * to a temp path and accepts it only on exit code 0 with a non-empty file, then moves it over the
 * output path. Where it can, it tries a stream-copy remux before a full re-encode. RepairFileAsync
 * re-judges the shared result after the category routine returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Modules
{
    public static partial class FileRepairProcessor
    {
        // -------------------- Audio-specific repair implementations --------------------

        /// <summary>Repairs a FLAC file using FFmpeg: fix corrupted frames, remux with proper STREAMINFO.</summary>
        private static async Task RepairFlacAsync(
            string inputPath,
            string outputPath,
            string tempOutput,
            List<FileHealthIssue> issues,
            FileRepairResult result,
            string ffmpegPath,
            IProgress<double>? progress,
            CancellationToken ct)
        {
            // Level 1: Remux only (fast)
            // Uses stream copy (-c:a copy) for FLAC which is already lossless
            bool needsFullReEncode = issues.Any(i => new[] { "flac_magic", "flac_streaminfo_missing", "flac_frame_sync_missing",
                "flac_streaminfo_size", "flac_frame_sync", "probe_failed", "corrupt_data", "audio_nan_samples",
                "audio_channel_layout_mismatch", "audio_extension_mismatch" }.Contains(i.Id));

            // Check for clipping - add alimiter filter
            bool hasClipping = issues.Any(i => i.Id == "audio_clipping");
            // Corrupt art is dropped with -vn on both the copy and the re-encode path. A channel
            // mismatch is also in the re-encode list above, so when it is set the copy pass is
            // skipped and -ac 2 is applied below.
            bool hasCorruptArt = issues.Any(i => i.Id == "audio_embedded_art_corrupt");
            bool hasChannelMismatch = issues.Any(i => i.Id == "audio_channel_layout_mismatch");

            // The copy pass runs only when no selected Id is in the re-encode list. For example,
            // {audio_clipping, audio_embedded_art_corrupt} takes this path, and a successful copy
            // returns without the limiter, because -c:a copy passes the audio through unfiltered.
            if (!needsFullReEncode)
            {
                // Level 1: Try stream copy first with error tolerance and timestamp fixing
                // -fflags +genpts+discardcorrupt: regenerate PTS and discard corrupt packets
                // -err_detect ignore_err: ignore decoding errors and continue
                string args = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\" -c:a copy";
                if (hasCorruptArt)
                    args += " -vn"; // Strip corrupt embedded art
                // The output path goes last, so every option added before it applies to that
                // output.
                args += $" \"{tempOutput}\"";
                progress?.Report(0.3);

                // The copy pass has a 600000 ms cap, which is ten minutes. Only the exit code of
                // the returned tuple is used; the other two parts are discarded.
                var (exitCode, _, _) = await RunProcessAsync(ffmpegPath, args, timeoutMs: 600000, ct);

                // Success needs all three conditions: exit code 0, the temp file present and a
                // length above zero. A run that exits cleanly but writes an empty file therefore
                // still falls through to the re-encode.
                if (exitCode == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
                {
                    // The file is moved, not copied, so after a success tempOutput no longer
                    // exists. Overwrite lets the move replace an existing output file.
                    File.Move(tempOutput, outputPath, overwrite: true);
                    result.Success = true;
                    result.FixesApplied.Add("FLAC repaired via stream copy with corrected metadata");
                    if (hasCorruptArt) result.FixesApplied.Add("Corrupt embedded artwork stripped");
                    progress?.Report(0.9);
                    // Returning here skips every later level. Progress stops at 0.9, and
                    // RepairFileAsync reports the final 1.0 when it finishes.
                    return;
                }
                else
                {
                    // Clean up failed temp file from stream copy attempt
                    try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
                }
            }

            // Level 2: Full re-encode — decodes all frames and re-encodes, fixing corrupted frames
            progress?.Report(0.4);
            // This point is reached directly when an issue needs a re-encode, or after a failed
            // copy pass. Options are appended in the order limiter, -vn, -ac, then codec and
            // output path.
            string reEncodeArgs = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\"";
            // alimiter caps peaks at 0.95 of full scale. It can only take effect in a re-encode,
            // because the copy passes do not filter.
            if (hasClipping)
                reEncodeArgs += " -af \"alimiter=limit=0.95\""; // Peak limiter for clipping
            if (hasCorruptArt)
                reEncodeArgs += " -vn"; // Strip corrupt embedded art
            // -ac 2 sets two output channels whatever the source count. For example, a 6-channel
            // stream is downmixed and a mono stream is upmixed.
            if (hasChannelMismatch)
                reEncodeArgs += " -ac 2"; // Fix channel layout
            // FLAC is lossless, so the output holds exactly the decoded samples, minus any packets
            // dropped as corrupt.
            reEncodeArgs += $" -c:a flac \"{tempOutput}\"";

            // The full decode and encode passes get 1800000 ms, which is thirty minutes, three
            // times the copy cap.
            var (reEncodeExit, _, _) = await RunProcessAsync(ffmpegPath, reEncodeArgs, timeoutMs: 1800000, ct);
            progress?.Report(0.7);

            // This uses the same three-part check as the copy pass. On failure, control falls to
            // the cleanup below, which must clear tempOutput before Level 3 writes to it again.
            if (reEncodeExit == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
            {
                File.Move(tempOutput, outputPath, overwrite: true);
                result.Success = true;
                result.FixesApplied.Add("FLAC re-encoded to repair corruption");
                return;
            }

            // Clean up failed temp file from first re-encode attempt
            try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }

            // Level 3: WAV intermediate — decode to PCM first (tolerates corrupt frames),
            // then re-encode WAV to FLAC
            progress?.Report(0.75);
            // The WAV file sits next to the temp output with .wav appended, e.g. out.flac becomes
            // out.flac.wav. The finally block deletes it on every exit from this try, the success
            // return included.
            string wavIntermediate = tempOutput + ".wav";
            try
            {
                // Step 3a: Decode to WAV
                string wavArgs = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\" -c:a pcm_s16le \"{wavIntermediate}\"";
                // This decode carries only the error-tolerance flags: the limiter, -vn and -ac
                // options of Level 2 are not added here. The output is 16-bit little-endian PCM.
                var (wavExit, _, _) = await RunProcessAsync(ffmpegPath, wavArgs, timeoutMs: 1800000, ct);

                // A failed or empty decode skips step 3b and goes straight to the failure fields
                // below.
                if (wavExit == 0 && File.Exists(wavIntermediate) && new FileInfo(wavIntermediate).Length > 0)
                {
                    // Step 3b: Re-encode the clean WAV to FLAC
                    string flacFromWavArgs = $"-y -i \"{wavIntermediate}\" -c:a flac \"{tempOutput}\"";
                    // This pass reads a WAV written by the previous step, so it is run without the
                    // tolerance flags.
                    var (flacExit, _, _) = await RunProcessAsync(ffmpegPath, flacFromWavArgs, timeoutMs: 1800000, ct);

                    if (flacExit == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
                    {
                        File.Move(tempOutput, outputPath, overwrite: true);
                        result.Success = true;
                        result.FixesApplied.Add("FLAC repaired via WAV intermediate re-encode");
                        return;
                    }
                }

                // This point is reached when either step of Level 3 fails. FixesFailed names the
                // whole chain, and RepairFileAsync later weighs it against FixesApplied.
                result.Success = false;
                result.ErrorMessage = "FLAC repair failed — file may be too severely corrupted.";
                result.FixesFailed.Add("FLAC re-encode repair (including WAV intermediate fallback)");
            }
            finally
            {
                // Clean up WAV intermediate
                try { if (File.Exists(wavIntermediate)) File.Delete(wavIntermediate); } catch { }
            }
        }

        /// <summary>Repairs an Ogg/Vorbis/Opus file using FFmpeg.</summary>
        private static async Task RepairOggAsync(
            string inputPath,
            string outputPath,
            string tempOutput,
            List<FileHealthIssue> issues,
            FileRepairResult result,
            string ffmpegPath,
            string codecLib,
            IProgress<double>? progress,
            CancellationToken ct)
        {
            // Ogg page, CRC and codec-detection problems force the re-encode, as do the shared
            // audio Ids. Any one match skips the remux.
            bool needsFullReEncode = issues.Any(i => new[] { "ogg_capture_pattern", "ogg_no_pages",
                "probe_failed", "corrupt_data", "ogg_crc_errors", "ogg_codec_unknown", "audio_nan_samples",
                "audio_channel_layout_mismatch", "audio_extension_mismatch" }.Contains(i.Id));

            // The limiter and channel flags are read only by the re-encode below. The art flag is
            // used on both paths.
            bool hasClipping = issues.Any(i => i.Id == "audio_clipping");
            bool hasCorruptArt = issues.Any(i => i.Id == "audio_embedded_art_corrupt");
            bool hasChannelMismatch = issues.Any(i => i.Id == "audio_channel_layout_mismatch");

            // The remux keeps the existing Vorbis or Opus packets and only rewrites the container
            // and its timestamps.
            if (!needsFullReEncode)
            {
                // Try remux first
                string args = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\" -c:a copy";
                if (hasCorruptArt)
                    args += " -vn";
                args += $" \"{tempOutput}\"";
                progress?.Report(0.3);

                var (exitCode, _, _) = await RunProcessAsync(ffmpegPath, args, timeoutMs: 600000, ct);

                // Acceptance uses the same exit-code, existence and non-zero-length check as the
                // other audio methods.
                if (exitCode == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
                {
                    File.Move(tempOutput, outputPath, overwrite: true);
                    result.Success = true;
                    result.FixesApplied.Add("Ogg container repaired via remux");
                    if (hasCorruptArt) result.FixesApplied.Add("Corrupt embedded artwork stripped");
                    progress?.Report(0.9);
                    return;
                }
                else
                {
                    // Clean up failed temp file from remux attempt before re-encoding
                    try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
                }
            }

            // Full re-encode — use the given codec library
            progress?.Report(0.4);
            // The library comes from the caller. "libopus" gets a fixed 128k bitrate, and any
            // other library, e.g. libvorbis, gets quality level 5.
            string codecArgs = codecLib == "libopus" ? "-b:a 128k" : "-q:a 5";
            string reEncodeArgs = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\"";
            if (hasClipping)
                reEncodeArgs += " -af \"alimiter=limit=0.95\"";
            if (hasChannelMismatch)
                reEncodeArgs += " -ac 2";
            // -vn is always added here, so every re-encoded Ogg drops picture streams whether or
            // not art was flagged.
            reEncodeArgs += $" -vn -c:a {codecLib} {codecArgs} \"{tempOutput}\"";

            var (reEncodeExit, _, _) = await RunProcessAsync(ffmpegPath, reEncodeArgs, timeoutMs: 1800000, ct);
            progress?.Report(0.8);

            // There is no further fallback, so a failed re-encode ends the method with Success
            // false and the failure recorded.
            if (reEncodeExit == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
            {
                File.Move(tempOutput, outputPath, overwrite: true);
                result.Success = true;
                result.FixesApplied.Add($"Ogg re-encoded with {codecLib} to repair corruption");
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "Ogg repair failed — file may be too severely corrupted.";
                result.FixesFailed.Add($"Ogg re-encode repair ({codecLib})");
            }
        }

        /// <summary>Repairs an MP3 file using FFmpeg: strip corrupt ID3 tags, fix frame sync, re-encode.</summary>
        private static async Task RepairMp3Async(
            string inputPath,
            string outputPath,
            string tempOutput,
            List<FileHealthIssue> issues,
            FileRepairResult result,
            string ffmpegPath,
            IProgress<double>? progress,
            CancellationToken ct)
        {
            // Problems in the ID3v2 header or the ID3v1 trailer set this flag. They do not force a
            // re-encode, because the metadata can be removed during a stream copy.
            bool hasIdIssues = issues.Any(i => i.Id == "mp3_id3_header" || i.Id == "mp3_id3v1_tag");
            // Frame, bitrate, VBR header, gap and truncation problems all need the audio decoded.
            // Any one of these Ids skips the copy pass.
            bool needsFullReEncode = issues.Any(i => new[] { "mp3_frame_headers", "audio_nan_samples",
                "mp3_bitrate_fields", "mp3_side_information", "mp3_audio_gap", "mp3_vbr_header",
                "mp3_vbr_size_mismatch", "mp3_frame_count_mismatch", "mp3_last_frame_truncated", "audio_extension_mismatch",
                "probe_failed", "corrupt_data", "truncated_stream", "audio_channel_layout_mismatch" }.Contains(i.Id));

            bool hasClipping = issues.Any(i => i.Id == "audio_clipping");
            bool hasCorruptArt = issues.Any(i => i.Id == "audio_embedded_art_corrupt");
            bool hasChannelMismatch = issues.Any(i => i.Id == "audio_channel_layout_mismatch");

            if (!needsFullReEncode)
            {
                // Try stream copy first — strips corrupt ID3 tags with -map_metadata -1
                var argList = new List<string> { "-y", "-fflags", "+genpts+discardcorrupt", "-err_detect", "ignore_err",
                    "-i", $"\"{inputPath}\"", "-c:a", "copy" };
                // -map_metadata -1 drops all global metadata, not only the damaged tags, so titles
                // and other fields are removed too.
                if (hasIdIssues)
                    argList.AddRange(new[] { "-map_metadata", "-1" }); // Strip all metadata
                if (hasCorruptArt)
                    argList.Add("-vn"); // Strip corrupt embedded art
                argList.Add($"\"{tempOutput}\"");

                progress?.Report(0.3);
                // The list is joined with single spaces. The paths were wrapped in quotes as they
                // were added, so spaces inside them survive the join.
                var (exitCode, _, _) = await RunProcessAsync(ffmpegPath, string.Join(" ", argList), timeoutMs: 600000, ct);

                // On success, each flag that was set adds its own FixesApplied entry, after the
                // main one.
                if (exitCode == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
                {
                    File.Move(tempOutput, outputPath, overwrite: true);
                    result.Success = true;
                    result.FixesApplied.Add("MP3 repaired via stream copy");
                    if (hasIdIssues) result.FixesApplied.Add("Corrupt ID3 tags stripped");
                    if (hasCorruptArt) result.FixesApplied.Add("Corrupt embedded artwork stripped");
                    progress?.Report(0.9);
                    return;
                }
                else
                {
                    // Clean up failed temp file from stream copy attempt
                    try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
                }
            }

            // Full re-encode — libmp3lame decodes and re-encodes all audio
            progress?.Report(0.4);
            string reEncodeArgs = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\"";
            if (hasClipping)
                reEncodeArgs += " -af \"alimiter=limit=0.95\"";
            if (hasChannelMismatch)
                reEncodeArgs += " -ac 2";
            // libmp3lame VBR quality 2 is on its 0 to 9 scale, where lower numbers mean higher
            // quality.
            reEncodeArgs += $" -vn -c:a libmp3lame -q:a 2 \"{tempOutput}\"";

            var (reEncodeExit, _, _) = await RunProcessAsync(ffmpegPath, reEncodeArgs, timeoutMs: 1800000, ct);
            progress?.Report(0.8);

            if (reEncodeExit == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
            {
                File.Move(tempOutput, outputPath, overwrite: true);
                result.Success = true;
                result.FixesApplied.Add("MP3 re-encoded via libmp3lame to repair corruption");
                // The ID3 entry is recorded after a re-encode as well, whenever ID3 issues were
                // selected.
                if (hasIdIssues) result.FixesApplied.Add("Corrupt ID3 tags stripped");
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "MP3 repair failed — file may be too severely corrupted.";
                result.FixesFailed.Add("MP3 re-encode repair");
            }
        }

        /// <summary>Repairs an AAC file using FFmpeg: stream copy, re-encode if needed.</summary>
        private static async Task RepairAacAsync(
            string inputPath,
            string outputPath,
            string tempOutput,
            List<FileHealthIssue> issues,
            FileRepairResult result,
            string ffmpegPath,
            IProgress<double>? progress,
            CancellationToken ct)
        {
            // ADTS sync and frame errors need a decode. Without any listed Id, the stream copy is
            // tried first.
            bool needsFullReEncode = issues.Any(i => new[] { "aac_no_sync",
                "aac_no_adts_frames", "aac_frame_errors", "probe_failed", "corrupt_data", "audio_nan_samples",
                "audio_channel_layout_mismatch", "audio_extension_mismatch" }.Contains(i.Id));

            bool hasClipping = issues.Any(i => i.Id == "audio_clipping");
            bool hasCorruptArt = issues.Any(i => i.Id == "audio_embedded_art_corrupt");
            bool hasChannelMismatch = issues.Any(i => i.Id == "audio_channel_layout_mismatch");

            string ext = System.IO.Path.GetExtension(outputPath).ToLowerInvariant();

            if (!needsFullReEncode)
            {
                // Try stream copy first
                string args = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\" -c:a copy";
                if (hasCorruptArt)
                    args += " -vn";
                args += $" \"{tempOutput}\"";
                progress?.Report(0.3);

                var (exitCode, _, _) = await RunProcessAsync(ffmpegPath, args, timeoutMs: 600000, ct);

                // The stream copy keeps the AAC packets as they are, so no bitrate is chosen on
                // this path.
                if (exitCode == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
                {
                    File.Move(tempOutput, outputPath, overwrite: true);
                    result.Success = true;
                    result.FixesApplied.Add("AAC container repaired via stream copy");
                    if (hasCorruptArt) result.FixesApplied.Add("Corrupt embedded artwork stripped");
                    progress?.Report(0.9);
                    return;
                }
                else
                {
                    // Clean up failed temp file from stream copy attempt
                    try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
                }
            }

            // Full re-encode with AAC
            progress?.Report(0.4);
            string reEncodeArgs = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\"";
            if (hasClipping)
                reEncodeArgs += " -af \"alimiter=limit=0.95\"";
            if (hasChannelMismatch)
                reEncodeArgs += " -ac 2";
            // The native aac encoder runs at a fixed 192 kb/s, matching the text recorded on
            // success.
            reEncodeArgs += $" -vn -c:a aac -b:a 192k \"{tempOutput}\"";

            var (reEncodeExit, _, _) = await RunProcessAsync(ffmpegPath, reEncodeArgs, timeoutMs: 1800000, ct);
            progress?.Report(0.8);

            if (reEncodeExit == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
            {
                File.Move(tempOutput, outputPath, overwrite: true);
                result.Success = true;
                result.FixesApplied.Add("AAC re-encoded at 192k to repair corruption");
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "AAC repair failed — file may be too severely corrupted.";
                result.FixesFailed.Add("AAC re-encode repair");
            }
        }

        /// <summary>Generic audio repair: stream copy first, then re-encode by output extension.</summary>
        private static async Task RepairGenericAudioAsync(
            string inputPath,
            string outputPath,
            string tempOutput,
            List<FileHealthIssue> issues,
            FileRepairResult result,
            string ffmpegPath,
            IProgress<double>? progress,
            CancellationToken ct)
        {
            // Check for clipping issues
            bool hasClipping = issues.Any(i => i.Id == "audio_clipping");
            // This method has no issue list that forces a re-encode, so the copy pass runs first
            // whatever was selected.
            bool hasCorruptArt = issues.Any(i => i.Id == "audio_embedded_art_corrupt");
            bool hasChannelMismatch = issues.Any(i => i.Id == "audio_channel_layout_mismatch");

            // Step 1: Remux only (fast path) - use stream copy with error tolerance
            string remuxArgs = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\" -c:a copy";
            if (hasCorruptArt)
                remuxArgs += " -vn"; // Strip corrupt embedded art
            remuxArgs += $" \"{tempOutput}\"";
            progress?.Report(0.3);

            var (remuxExitCode, _, _) = await RunProcessAsync(ffmpegPath, remuxArgs, timeoutMs: 600000, ct);

            // This is the same acceptance test as the format-specific methods. On failure, the
            // temp file is deleted before the re-encode writes to it.
            if (remuxExitCode == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
            {
                File.Move(tempOutput, outputPath, overwrite: true);
                result.Success = true;
                result.FixesApplied.Add("Audio container repaired via stream copy");
                if (hasCorruptArt) result.FixesApplied.Add("Corrupt embedded artwork stripped");
                progress?.Report(0.9);
                return;
            }

            // Clean up failed temp file from remux attempt
            try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }

            // Step 2: Full re-encode to safe format
            progress?.Report(0.4);
            // The codec follows the output path's extension, lowercased, not the input's. For
            // example, song.M4A gives .m4a, which matches no arm and falls to AAC at 192k; .oga
            // shares the Vorbis arm with .ogg.
            string ext = System.IO.Path.GetExtension(outputPath).ToLowerInvariant();
            string codecArgs = ext switch
            {
                ".mp3" => "-c:a libmp3lame -q:a 2",
                ".flac" => "-c:a flac",
                ".wav" => "-c:a pcm_s16le",
                ".ogg" or ".oga" => "-c:a libvorbis -q:a 5",
                ".opus" => "-c:a libopus -b:a 128k",
                ".wma" => "-c:a wmav2 -b:a 192k",
                _ => "-c:a aac -b:a 192k"
            };

            string reEncodeArgs = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\"";
            // Add clipping protection if needed
            if (hasClipping)
                reEncodeArgs += " -af \"alimiter=limit=0.95\"";
            // Fix channel layout mismatch
            if (hasChannelMismatch)
                reEncodeArgs += " -ac 2";
            // -vn is always present, so every generic re-encode drops picture streams.
            reEncodeArgs += $" -vn {codecArgs} \"{tempOutput}\"";

            var (reEncodeExit, _, _) = await RunProcessAsync(ffmpegPath, reEncodeArgs, timeoutMs: 1800000, ct);
            progress?.Report(0.8);

            // There is no third level here, so a failed re-encode ends the method with the failure
            // fields set.
            if (reEncodeExit == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
            {
                File.Move(tempOutput, outputPath, overwrite: true);
                result.Success = true;
                result.FixesApplied.Add("Audio re-encoded to repair corruption");
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "Audio repair failed — file may be too severely corrupted.";
                result.FixesFailed.Add("Audio re-encode repair");
            }
        }

        // -------------------- Supported type detection --------------------

        private static HashSet<string> BuildAllSupported()
        {
            // Merges the nine category sets into one set that ignores case, whatever comparers the
            // source sets use. An extension listed in two categories appears once.
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var set in new[] { VideoExtensions, AudioExtensions, ImageExtensions, ArchiveExtensions,
                DocumentExtensions, SubtitleExtensions, FontExtensions, EBookExtensions, ModelExtensions })
            {
                all.UnionWith(set);
            }
            return all;
        }

        /// <summary>Returns the file category for the given path based on its extension.</summary>
        public static string DetectFileType(string filePath)
        {
            // Path.GetExtension keeps the leading dot, e.g. "clip.MKV" gives ".MKV". A name
            // without a dot gives an empty string, which maps to Unknown.
            string ext = Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(ext)) return "Unknown";
            // The checks run in a fixed order, so an extension found in several sets gets the
            // earliest category: Video wins over Audio, Audio over Image, and so on.
            if (VideoExtensions.Contains(ext)) return "Video";
            if (AudioExtensions.Contains(ext)) return "Audio";
            if (ImageExtensions.Contains(ext)) return "Image";
            if (ArchiveExtensions.Contains(ext)) return "Archive";
            if (DocumentExtensions.Contains(ext)) return "Document";
            if (SubtitleExtensions.Contains(ext)) return "Subtitle";
            if (FontExtensions.Contains(ext)) return "Font";
            if (EBookExtensions.Contains(ext)) return "eBook";
            if (ModelExtensions.Contains(ext)) return "Model";
            return "Unknown";
        }

        // -------------------- Analysis --------------------

        /// <summary>Analyzes a file and returns a health report listing detected issues.</summary>
        public static async Task<FileHealthReport> AnalyzeFileAsync(
            string filePath,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The initializer reads the file length before the try. A missing or unreadable path
            // therefore throws to the caller instead of becoming an analysis_error issue.
            var report = new FileHealthReport
            {
                FilePath = filePath,
                FileSize = new FileInfo(filePath).Length,
                FileType = DetectFileType(filePath)
            };
            progress?.Report(0.1);

            try
            {
                var info = new FileInfo(filePath);
                // A zero-length file returns at once with one Critical, unfixable issue. No
                // analyzer or generic check runs, and the summary is set here instead of from the
                // counts below.
                if (info.Length == 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "empty_file",
                        Category = "Data",
                        Severity = IssueSeverity.Critical,
                        Description = "File is empty (0 bytes).",
                        FixDescription = "Cannot repair an empty file.",
                        IsFixable = false
                    });
                    report.Summary = "File is empty and cannot be repaired.";
                    progress?.Report(1.0);
                    return report;
                }

                // Cancellation is checked before dispatch and again after it. The outer catch
                // rethrows OperationCanceledException instead of recording it.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(0.2);

                // Each analyzer receives the shared report, progress and token, and adds its
                // findings to report.Issues.
                switch (report.FileType)
                {
                    case "Video":
                        await AnalyzeMediaFileAsync(filePath, report, progress, cancellationToken);
                        break;
                    case "Audio":
                        await AnalyzeAudioFileAsync(filePath, report, progress, cancellationToken);
                        break;
                    case "Image":
                        await AnalyzeImageFileAsync(filePath, report, progress, cancellationToken);
                        break;
                    case "Archive":
                        await AnalyzeArchiveFileAsync(filePath, report, progress, cancellationToken);
                        break;
                    case "Document":
                        await AnalyzeDocumentFileAsync(filePath, report, progress, cancellationToken);
                        break;
                    case "Subtitle":
                        await AnalyzeSubtitleFileAsync(filePath, report, progress, cancellationToken);
                        break;
                    case "Font":
                        await AnalyzeFontFileAsync(filePath, report, progress, cancellationToken);
                        break;
                    case "eBook":
                        await AnalyzeEBookFileAsync(filePath, report, progress, cancellationToken);
                        break;
                    case "Model":
                        await AnalyzeModelFileAsync(filePath, report, progress, cancellationToken);
                        break;
                    // An Unknown category records only an Info issue, which the issue count below
                    // leaves out because it counts severities above Info.
                    default:
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "unsupported_type",
                            Category = "General",
                            Severity = IssueSeverity.Info,
                            Description = "File type is not supported for analysis.",
                            IsFixable = false
                        });
                        break;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Generic corruption checks on head and tail bytes
                try
                {
                    // The generic head and tail checks run after the category analyzer for every
                    // category, Unknown included.
                    string ext = Path.GetExtension(filePath).ToLowerInvariant();
                    var (head, tail, length) = ReadHeadAndTail(filePath, 8192, 4096);
                    // The empty catch below swallows any exception from these checks, so a failure
                    // here keeps the earlier issues and adds none.
                    RunGenericCorruptionChecks(filePath, head, tail, length, ext, report, null);
                }
                catch (Exception)
                {
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes an unfixable issue carrying the exception message. The
                // summary below then counts it with the rest.
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "analysis_error",
                    Category = "General",
                    Severity = IssueSeverity.Error,
                    Description = "Error during analysis: " + ex.Message,
                    IsFixable = false
                });
            }

            // fixableCount includes fixable issues of any severity, while issueCount includes only
            // those above Info. For example, two issues above Info, one of them fixable, give "2
            // issues found (1 fixable)", and a lone Info issue gives the healthy message.
            int fixableCount = report.Issues.Count(i => i.IsFixable);
            int issueCount = report.Issues.Count(i => i.Severity > IssueSeverity.Info);

            if (issueCount == 0)
                report.Summary = "No issues found — file appears healthy!";
            else
                report.Summary = $"{issueCount} issue{(issueCount == 1 ? "" : "s")} found ({fixableCount} fixable)";

            progress?.Report(1.0);
            return report;
        }

        // -------------------- Repair --------------------

        /// <summary>Repairs the selected issues of a file and writes the result to the output path.</summary>
        public static async Task<FileRepairResult> RepairFileAsync(
            string filePath,
            string outputPath,
            List<FileHealthIssue> selectedIssues,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The result always records the requested output path, even when nothing ends up
            // written there.
            var result = new FileRepairResult { OutputPath = outputPath };
            string? duplicateAppendTempPath = null;

            // A null or empty selection returns before any file access, with Success false.
            if (selectedIssues == null || selectedIssues.Count == 0)
            {
                result.Success = false;
                result.ErrorMessage = "No issues selected for repair.";
                return result;
            }

            try
            {
                string sourcePath = filePath;
                List<FileHealthIssue> issuesToRepair = selectedIssues;
                string fileType = DetectFileType(filePath);
                progress?.Report(0.1);

                // TryPrepareDuplicateAppendRepair may replace sourcePath and hand back a temp path
                // to delete later. When it returns true with completed set, the result it filled
                // is returned as final.
                if (TryPrepareDuplicateAppendRepair(filePath, outputPath, selectedIssues, result,
                        out sourcePath, out duplicateAppendTempPath, out bool completed))
                {
                    if (completed)
                    {
                        progress?.Report(1.0);
                        return result;
                    }

                    // duplicate_append is removed, comparing without case, so the category repair
                    // does not see it. The category is then re-detected from the new source path,
                    // whose extension may differ.
                    issuesToRepair = selectedIssues
                        .Where(i => !string.Equals(i.Id, "duplicate_append", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    fileType = DetectFileType(sourcePath);
                }

                // Dispatch reads from the possibly substituted source path but always writes to
                // the original outputPath.
                switch (fileType)
                {
                    case "Video":
                        await RepairMediaFileAsync(sourcePath, outputPath, issuesToRepair, result, progress, cancellationToken);
                        break;
                    case "Audio":
                        await RepairAudioFileAsync(sourcePath, outputPath, issuesToRepair, result, progress, cancellationToken);
                        break;
                    case "Image":
                        await RepairImageFileAsync(sourcePath, outputPath, issuesToRepair, result, progress, cancellationToken);
                        break;
                    case "Archive":
                        await RepairArchiveFileAsync(sourcePath, outputPath, issuesToRepair, result, progress, cancellationToken);
                        break;
                    case "Document":
                        await RepairDocumentFileAsync(sourcePath, outputPath, issuesToRepair, result, progress, cancellationToken);
                        break;
                    case "Subtitle":
                        await RepairSubtitleFileAsync(sourcePath, outputPath, issuesToRepair, result, progress, cancellationToken);
                        break;
                    case "Font":
                        await RepairFontFileAsync(sourcePath, outputPath, issuesToRepair, result, progress, cancellationToken);
                        break;
                    case "eBook":
                        await RepairEBookFileAsync(sourcePath, outputPath, issuesToRepair, result, progress, cancellationToken);
                        break;
                    case "Model":
                        await RepairModelFileAsync(sourcePath, outputPath, issuesToRepair, result, progress, cancellationToken);
                        break;
                    // The Unknown category returns here without reporting 1.0. The finally still
                    // deletes any duplicate-append temp file, and the message quotes the original
                    // file's extension.
                    default:
                        result.Success = false;
                        result.ErrorMessage = "Unsupported file type for repair: " + Path.GetExtension(filePath);
                        return result;
                }

                // The verdict is recomputed whenever a non-empty output exists: success if no fix
                // failed or at least one was applied. For example, 1 failed and 0 applied gives
                // false, while 1 failed and 2 applied gives true.
                if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                {
                    result.Success = result.FixesFailed.Count == 0 || result.FixesApplied.Count > 0;
                }
                else if (!result.Success)
                {
                    // Without output, the callee's message is kept, and the generic text is used
                    // only when none was set. A result already marked successful is left
                    // untouched.
                    result.ErrorMessage = string.IsNullOrEmpty(result.ErrorMessage)
                        ? "Repair failed — no output file was produced."
                        : result.ErrorMessage;
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation, any output file is deleted and the exception is rethrown, so
                // the caller sees the cancellation rather than this result. The finally runs as
                // the exception leaves.
                result.Success = false;
                result.ErrorMessage = "Repair was cancelled.";
                try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is recorded on the result, which is still returned after the
                // temp cleanup and the final progress report.
                result.Success = false;
                result.ErrorMessage = "Repair failed: " + ex.Message;
            }
            finally
            {
                try
                {
                    // This deletes the duplicate-append temp file on every exit from the try:
                    // normal, early return, failure or cancellation.
                    if (!string.IsNullOrEmpty(duplicateAppendTempPath) && File.Exists(duplicateAppendTempPath))
                        File.Delete(duplicateAppendTempPath);
                }
                catch (Exception) { }
            }

            progress?.Report(1.0);
            return result;
        }
    }
}
