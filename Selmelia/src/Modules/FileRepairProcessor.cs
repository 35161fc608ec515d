/*
 * Inspects audio files for structural and content problems and records each finding as a
 * FileHealthIssue in the caller's FileHealthReport. One path reads a probe JSON document's format
 * object and streams array. It checks container metadata, codecs, sample rates, channel layouts,
 * embedded artwork and whether the extension fits the detected format. Another runs FFmpeg's
 * astats filter and scans its stderr for peak, RMS and invalid-sample counts, while two byte-level
 * parsers walk WAV RIFF chunks and FLAC metadata blocks straight from the file. No method returns
 * a value; they share only the report, whose Issues list they append to, and the stats and
 * byte-level checks catch every exception so a failing step keeps earlier issues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Selmelia.Modules;

public static partial class FileRepairProcessor
{
    /// <summary>
    /// Reads a parsed probe document in two passes: first the format object, for DRM markers,
    /// extension fit, duration and stream count, then the streams array, for per-stream codec,
    /// sample-rate, channel and artwork checks. Each problem is appended to report.Issues. There is
    /// no catch here, so malformed JSON from JsonDocument.Parse, or a property of an unexpected
    /// JSON kind (for example a numeric duration handed to GetString), throws to the caller.
    /// </summary>
    private static void AnalyzeAudioProbeOutput(string probeJson, string filePath, FileHealthReport report)
    {
        // The JsonDocument is disposed when the method ends, so the JsonElement values taken from
        // it are used only inside this method.
        using var probe = JsonDocument.Parse(probeJson);
        var root = probe.RootElement;

        // A missing format object skips every format-level check, including the missing-duration
        // warning; the stream checks below still run.
        if (root.TryGetProperty("format", out var format))
        {
            // Lowercased so the substring tests below match regardless of case; a JSON null value
            // yields null and skips the DRM test.
            var formatName = format.TryGetProperty("format_name", out var fn) ? fn.GetString()?.ToLowerInvariant() : null;
            if (formatName != null)
            {
                // Substring test on the whole format_name string, so a comma-separated list of
                // names is flagged if any part contains either word.
                if (formatName.Contains("drm") || formatName.Contains("encrypted"))
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "audio_drm_detected",
                        Category = "DRM",
                        Severity = IssueSeverity.Critical,
                        Description = "File appears to be DRM-protected. Cannot be converted without removing protection.",
                        IsFixable = false,
                    });
                }
            }

            // The raw, un-lowercased name is passed on; CheckAudioExtensionMismatch lowercases it
            // itself and quotes this form in its issue text.
            var detectedFormat = format.TryGetProperty("format_name", out var fnFmt) ? fnFmt.GetString() : null;
            CheckAudioExtensionMismatch(filePath, detectedFormat, report);

            // A missing duration key is a Warning, while a present value of zero or less is an
            // Error; a value that fails to parse raises neither.
            if (format.TryGetProperty("duration", out var durEl))
            {
                // duration is expected as a JSON string; invariant culture keeps '12.5' parsing as
                // twelve and a half on locales that use a comma as decimal separator.
                if (double.TryParse(durEl.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dur))
                {
                    if (dur <= 0)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "zero_duration",
                            Category = "Container",
                            Severity = IssueSeverity.Error,
                            Description = "Audio file reports zero or negative duration.",
                            FixDescription = "Re-encode to rebuild duration metadata.",
                            IsFixable = true,
                        });
                    }
                }
            }
            else
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "missing_duration",
                    Category = "Metadata",
                    Severity = IssueSeverity.Warning,
                    Description = "Audio file duration metadata is missing.",
                    FixDescription = "Re-encode to generate duration metadata.",
                    IsFixable = true,
                });
            }

            // GetInt32 requires a numeric JSON value; only an exact count of zero is reported, and
            // a missing nb_streams raises nothing.
            if (format.TryGetProperty("nb_streams", out var nbStreams) && nbStreams.GetInt32() == 0)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "no_streams",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "No streams found in the audio container.",
                    FixDescription = "Cannot repair — no usable stream data.",
                    IsFixable = false,
                });
            }
        }

        // Stream checks run only when a streams array exists; with no streams property at all, the
        // missing-audio-stream check below is skipped too.
        if (root.TryGetProperty("streams", out var streamsEl))
        {
            // Set by any stream whose codec_type is audio; an empty array leaves it false and
            // yields missing_audio_stream.
            bool hasAudio = false;
            foreach (var stream in streamsEl.EnumerateArray())
            {
                // Streams without codec_type get no checks at all, not even the unknown-codec
                // test.
                if (stream.TryGetProperty("codec_type", out var ct))
                {
                    var codecType = ct.GetString();
                    if (codecType == "audio") hasAudio = true;

                    if (stream.TryGetProperty("codec_name", out var cn))
                    {
                        var codecName = cn.GetString();
                        // The issue Id embeds the stream type, so an unknown audio codec gives
                        // unknown_codec_audio and an unknown video codec unknown_codec_video;
                        // several unknown streams of one type add several issues with the same Id.
                        if (codecName == "unknown" || string.IsNullOrEmpty(codecName))
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "unknown_codec_" + codecType,
                                Category = "Codec",
                                Severity = IssueSeverity.Error,
                                Description = "Unknown " + codecType + " codec detected.",
                                FixDescription = "Attempt to re-encode the " + codecType + " stream.",
                                IsFixable = true,
                            });
                        }
                    }

                    // sample_rate is read as a JSON string; '44100' parses and passes, '0' is
                    // reported, and text that fails int.TryParse adds nothing.
                    if (codecType == "audio" && stream.TryGetProperty("sample_rate", out var sr))
                    {
                        if (int.TryParse(sr.GetString(), out var sampleRate) && sampleRate <= 0)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "audio_invalid_sample_rate",
                                Category = "Data",
                                Severity = IssueSeverity.Error,
                                Description = $"Audio stream has invalid sample rate ({sampleRate} Hz).",
                                FixDescription = "Re-encode with a valid sample rate.",
                                IsFixable = true,
                            });
                        }
                    }

                    // channels is read with GetInt32, so it must be a JSON number; the count is
                    // judged on its own and then against the declared layout.
                    if (codecType == "audio" && stream.TryGetProperty("channels", out var ch))
                    {
                        var channels = ch.GetInt32();
                        if (channels <= 0)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "audio_invalid_channels",
                                Category = "Data",
                                Severity = IssueSeverity.Error,
                                Description = "Audio stream reports zero or negative channel count.",
                                FixDescription = "Re-encode to fix channel configuration.",
                                IsFixable = true,
                            });
                        }
                        else if (channels > 8)
                        {
                            // More than eight channels is informational only and not fixable.
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "audio_unusual_channels",
                                Category = "Data",
                                Severity = IssueSeverity.Info,
                                Description = $"Audio stream has an unusually high channel count ({channels}).",
                                IsFixable = false,
                            });
                        }

                        // The layout comparison is skipped when no layout is declared or when the
                        // count is already invalid, so a zero-channel stream never gets a second,
                        // mismatch issue.
                        var channelLayout = stream.TryGetProperty("channel_layout", out var cl) ? cl.GetString() : null;
                        if (channelLayout != null && channels > 0)
                        {
                            // Known layout names map to their channel totals; any other name maps
                            // to -1 and disables the comparison. Example: layout 'stereo' with
                            // channels 1 gives expected 2, which differs from 1, so a mismatch
                            // warning is added; '5.1(side)' with 6 channels passes.
                            int expected = channelLayout switch
                            {
                                "mono" => 1,
                                "stereo" => 2,
                                "2.1" => 3,
                                "3.0" => 3,
                                "quad" or "4.0" => 4,
                                "5.0" => 5,
                                "5.1" or "5.1(side)" => 6,
                                "6.1" => 7,
                                "7.1" => 8,
                                _ => -1
                            };
                            if (expected > 0 && expected != channels)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "audio_channel_layout_mismatch",
                                    Category = "Audio",
                                    Severity = IssueSeverity.Warning,
                                    Description = $"Channel layout '{channelLayout}' expects {expected} channels but file has {channels}.",
                                    FixDescription = "Re-encode with corrected channel layout.",
                                    IsFixable = true,
                                });
                            }
                        }
                    }

                    // Video streams inside an audio file are examined only when their codec is a
                    // still-image type, treated as embedded artwork; other video codecs pass
                    // unchecked.
                    if (codecType == "video")
                    {
                        // A missing or non-integer width or height becomes 0, which the artwork
                        // test treats as corrupt dimensions.
                        var width = stream.TryGetProperty("width", out var w) && w.TryGetInt32(out var wi) ? wi : 0;
                        var height = stream.TryGetProperty("height", out var h) && h.TryGetInt32(out var hi) ? hi : 0;
                        var codecName = stream.TryGetProperty("codec_name", out var vcn) ? vcn.GetString() : null;
                        // Only mjpeg, png and bmp count as artwork, and the comparison is exact
                        // and case-sensitive.
                        var isArtwork = codecName == "mjpeg" || codecName == "png" || codecName == "bmp";

                        if (isArtwork)
                        {
                            if (width == 0 || height == 0)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "audio_embedded_art_corrupt",
                                    Category = "Metadata",
                                    Severity = IssueSeverity.Warning,
                                    Description = "Embedded album artwork appears corrupted (zero dimensions).",
                                    FixDescription = "Strip corrupt artwork during re-encode.",
                                    IsFixable = true,
                                });
                            }
                        }
                    }
                }
            }

            // Reported once after the whole array is scanned, so a file holding only artwork or
            // other non-audio streams is flagged Critical.
            if (!hasAudio)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "missing_audio_stream",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "Audio file does not contain an audio stream.",
                    FixDescription = "Cannot repair — no audio data present.",
                    IsFixable = false,
                });
            }
        }
    }

    /// <summary>
    /// Compares the file extension with the format name found by the probe. Only extensions listed
    /// in the table are checked; an unlisted extension, a path without extension, or a null or
    /// empty format name adds nothing.
    /// </summary>
    private static void CheckAudioExtensionMismatch(string filePath, string? formatName, FileHealthReport report)
    {
        if (string.IsNullOrEmpty(formatName)) return;
        // Lowercased so '.MP3' and '.mp3' look up the same entry.
        var ext = Path.GetExtension(filePath)?.ToLowerInvariant();
        if (string.IsNullOrEmpty(ext)) return;

        // Map extensions to expected format names
        var formatToExtensions = new Dictionary<string, string[]>
        {
            [".mp3"] = new[] { "mp3" },
            [".flac"] = new[] { "flac" },
            [".ogg"] = new[] { "ogg" },
            [".wav"] = new[] { "wav" },
            [".aac"] = new[] { "aac" },
            [".m4a"] = new[] { "mov", "mp4", "m4a" },
            [".wma"] = new[] { "asf" },
            [".opus"] = new[] { "ogg", "opus" },
            [".aiff"] = new[] { "aiff" },
            [".au"] = new[] { "au" },
        };

        // Walks the table for the one entry whose key equals the extension and then breaks, so at
        // most one mismatch issue is added per call.
        foreach (var kvp in formatToExtensions)
        {
            if (kvp.Key == ext)
            {
                var fmt = formatName.ToLowerInvariant();
                // Each accepted name is tested as a substring of the lowercased format name, so a
                // list like 'mov,mp4,m4a' satisfies '.m4a' through any of its members. Example: a
                // '.mp3' file whose format name is 'flac' contains no 'mp3', so the warning is
                // added.
                if (!kvp.Value.Any(e => fmt.Contains(e)))
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "audio_extension_mismatch",
                        Category = "Container",
                        Severity = IssueSeverity.Warning,
                        Description = $"File extension '{ext}' does not match detected format '{formatName}'. File may have wrong extension.",
                        FixDescription = "Re-encode to the correct codec for the target extension.",
                        IsFixable = true,
                    });
                }
                break;
            }
        }
    }

    /// <summary>
    /// Runs FFmpeg over the whole file with the astats filter, sending decoded output to the null
    /// muxer, and reads the statistics from stderr to add clipping, silence and invalid-sample
    /// issues. Without an FFmpeg path it returns at once. Any exception, including one raised
    /// through ct on cancellation, is caught and ends the check with the issues already added.
    /// </summary>
    private static async Task AnalyzeAudioStatsAsync(string filePath, FileHealthReport report, CancellationToken ct)
    {
        var ffmpegPath = FindFFmpegPath();
        if (ffmpegPath == null) return;

        try
        {
            // The quotes keep a path containing spaces as one argument, and '-f null -' decodes
            // the audio without writing an output file.
            var args = $"-i \"{filePath}\" -af astats=metadata=1:measure_overall=Peak_level+RMS_level -f null -";
            // Only the third element of the returned tuple, the stderr text, is used; the 60000
            // value is passed to RunProcessAsync together with the token.
            var (_, _, stderr) = await RunProcessAsync(ffmpegPath, args, 60000, ct);
            // Empty stderr leaves nothing to parse, so no stats issues are added.
            if (string.IsNullOrEmpty(stderr)) return;

            // Look for peak level in stderr output
            var peakMatch = System.Text.RegularExpressions.Regex.Match(stderr, @"Peak level dB:\s*([-\d.]+)");
            // Regex.Match returns the first occurrence only, so the first 'Peak level dB' line in
            // stderr is the one judged. If that line shows '-inf', the capture is just '-', which
            // fails to parse and adds nothing.
            if (peakMatch.Success && double.TryParse(peakMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var peakDb))
            {
                // The threshold sits just below full scale: a peak of 0.0 or -0.05 dB counts as
                // clipping, -0.3 dB does not.
                if (peakDb >= -0.1)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "audio_clipping",
                        Category = "Audio Quality",
                        Severity = IssueSeverity.Warning,
                        Description = $"Audio clipping detected (peak level: {peakDb:F1} dB). Audio may be distorted.",
                        FixDescription = "Apply limiter during re-encode to prevent clipping.",
                        IsFixable = true,
                    });
                }
            }

            // Check for silence (RMS extremely low)
            var rmsMatch = System.Text.RegularExpressions.Regex.Match(stderr, @"RMS level dB:\s*([-\d.]+)");
            // As with the peak, only the first RMS line in stderr is parsed.
            if (rmsMatch.Success && double.TryParse(rmsMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rmsDb))
            {
                // Below -60 dB RMS the file is called mostly silent; for example -72.4 dB adds an
                // Info issue that is marked not fixable.
                if (rmsDb < -60)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "audio_silence",
                        Category = "Audio Quality",
                        Severity = IssueSeverity.Info,
                        Description = $"File appears to be mostly silent (RMS level: {rmsDb:F1} dB).",
                        IsFixable = false,
                    });
                }
            }

            // Check for NaN/Inf in output
            if (stderr.Contains("nan") && stderr.Contains("inf") || stderr.Contains("Number of NaNs") || stderr.Contains("Number of Infs"))
            {
                // Counts come from the first matching line of each kind; a missing or unparsable
                // count is treated as zero.
                var nanMatch = System.Text.RegularExpressions.Regex.Match(stderr, @"Number of NaNs:\s*(\d+)");
                var infMatch = System.Text.RegularExpressions.Regex.Match(stderr, @"Number of Infs:\s*(\d+)");
                var nanCount = nanMatch.Success && int.TryParse(nanMatch.Groups[1].Value, out var nn) ? nn : 0;
                var infCount = infMatch.Success && int.TryParse(infMatch.Groups[1].Value, out var ii) ? ii : 0;

                // Either count above zero is enough, and the issue text reports both numbers.
                if (nanCount > 0 || infCount > 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "audio_nan_samples",
                        Category = "Audio Data",
                        Severity = IssueSeverity.Error,
                        Description = $"Invalid audio samples detected ({nanCount} NaN, {infCount} Inf). Audio data is corrupted.",
                        FixDescription = "Re-encode to replace invalid samples with silence.",
                        IsFixable = true,
                    });
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Looks up the target codec, lowercased, in ValidSampleRates and warns when the source rate is
    /// not in that codec's set. A rate of zero or less, an empty codec name, or a codec absent from
    /// the table adds nothing, so only listed codecs are judged.
    /// </summary>
    private static void CheckSampleRateCompat(int sampleRate, string targetCodec, FileHealthReport report)
    {
        if (sampleRate <= 0 || string.IsNullOrEmpty(targetCodec)) return;

        var codec = targetCodec.ToLowerInvariant();
        if (ValidSampleRates.TryGetValue(codec, out var validRates))
        {
            // Exact membership test: a rate counts as supported only if it appears verbatim in the
            // set, with no tolerance for nearby values.
            if (!validRates.Contains(sampleRate))
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "audio_sample_rate_incompat",
                    Category = "Encoding",
                    Severity = IssueSeverity.Warning,
                    Description = $"Source sample rate {sampleRate} Hz is not directly supported by codec '{targetCodec}'. Resampling will be needed.",
                    FixDescription = "Resample to nearest supported rate during conversion.",
                    IsFixable = true,
                });
            }
        }
    }

    /// <summary>
    /// Parses the RIFF/WAVE header and walks the chunk list straight from the file bytes. It checks
    /// the declared sizes against the real file length, validates the fmt chunk and records where
    /// the data chunk starts. All multi-byte fields are little-endian. Any exception, such as an
    /// unreadable file, is caught and ends the check with the issues already added.
    /// </summary>
    private static void AnalyzeWavStructure(string filePath, FileHealthReport report)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            long fileLength = fileInfo.Length;
            // Twelve bytes hold the RIFF marker, the RIFF size and the WAVE marker; a shorter file
            // is left without any WAV issue.
            if (fileLength < 12) return;

            // FileShare.ReadWrite lets the file be opened even while another handle has it open
            // for writing.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = new byte[12];
            // A short read returns without adding issues, the same as a file under 12 bytes.
            if (fs.Read(header, 0, 12) < 12) return;

            string riffMarker = System.Text.Encoding.ASCII.GetString(header, 0, 4);
            // The RIFF size counts every byte after the first eight, which is why 8 is added back
            // below.
            uint riffSize = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4, 4));
            string waveMarker = System.Text.Encoding.ASCII.GetString(header, 8, 4);

            // A bad RIFF marker ends the analysis here, so no chunk walk runs; the same holds for
            // a bad WAVE marker next.
            if (riffMarker != "RIFF")
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "wav_riff_header",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "WAV file does not start with RIFF header (found '" + riffMarker + "').",
                    FixDescription = "Rewrite RIFF header with corrected structure.",
                    IsFixable = true,
                });
                return;
            }

            if (waveMarker != "WAVE")
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "wav_wave_id",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "RIFF file is not WAVE format (found '" + waveMarker + "').",
                    FixDescription = "Re-encode to create a valid WAV file.",
                    IsFixable = true,
                });
                return;
            }

            // Check RIFF size vs actual file size
            long expectedTotalSize = riffSize + 8;
            // One byte of slack either way tolerates a single pad byte. Example: riffSize 36 gives
            // 44 expected bytes; a 43-, 44- or 45-byte file passes, a 40-byte file is reported as
            // truncated (Error), and a 50-byte file as having extra data (Warning).
            if (expectedTotalSize > fileLength + 1)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "wav_riff_size_mismatch",
                    Category = "Container",
                    Severity = IssueSeverity.Error,
                    Description = $"RIFF header claims {expectedTotalSize} bytes but file is only {fileLength} bytes — file appears truncated.",
                    FixDescription = "Rewrite RIFF header with corrected file size.",
                    IsFixable = true,
                });
            }
            else if (expectedTotalSize < fileLength - 1)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "wav_riff_size_mismatch",
                    Category = "Container",
                    Severity = IssueSeverity.Warning,
                    Description = $"RIFF header claims {expectedTotalSize} bytes but file is {fileLength} bytes — extra data after RIFF end.",
                    FixDescription = "Rewrite RIFF header with corrected file size.",
                    IsFixable = true,
                });
            }

            // Walk chunks to find fmt and data
            bool foundFmt = false;
            bool foundData = false;
            // Stays -1 until a data chunk is seen, then holds the file position of its first
            // sample byte, just after the 8-byte chunk header.
            long dataChunkOffset = -1;
            long dataChunkSize = 0;
            // The detected values keep whatever the last parsed fmt chunk held; they stay 0 when
            // no fmt chunk is parsed.
            int detectedSampleRate = 0;
            int detectedChannels = 0;
            int detectedBitsPerSample = 0;
            // Caps the walk, so a file with a long run of small chunks still ends after at most
            // 200 headers.
            int maxChunks = 200;

            // Chunk headers start right after the 12-byte RIFF/WAVE header.
            long offset = 12;
            byte[] chunkHeader = new byte[8];
            // A chunk header needs 8 bytes, so the walk stops once fewer than 8 remain before the
            // end of the file.
            while (offset + 8 <= fileLength && maxChunks-- > 0)
            {
                // The position is set on every pass because reading the fmt body moves the stream
                // past the header.
                fs.Position = offset;
                if (fs.Read(chunkHeader, 0, 8) < 8) break;

                string chunkId = System.Text.Encoding.ASCII.GetString(chunkHeader, 0, 4);
                // chunkSize is the length of the chunk body only, excluding its own 8-byte header.
                uint chunkSize = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader.AsSpan(4, 4));

                // Validate chunk ID is 4 printable ASCII chars
                bool validId = true;
                for (int i = 0; i < 4; i++)
                {
                    // A byte outside 32..126 means the offset has landed in non-header data, so
                    // the walk stops at the first such chunk instead of following a meaningless
                    // size.
                    if (chunkHeader[i] < 32 || chunkHeader[i] > 126) { validId = false; break; }
                }
                if (!validId)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "wav_chunk_corrupt",
                        Category = "Container",
                        Severity = IssueSeverity.Error,
                        Description = $"WAV chunk at offset {offset} has invalid chunk ID — chunk structure is corrupted.",
                        FixDescription = "Re-encode to rebuild WAV chunk structure.",
                        IsFixable = true,
                    });
                    break;
                }

                if (chunkId == "fmt ")
                {
                    foundFmt = true;
                    // A body under 16 bytes cannot hold the fixed fields read below and gets
                    // wav_fmt_too_small instead.
                    if (chunkSize >= 16)
                    {
                        // At most 40 bytes of the body are read, enough for the fields used here;
                        // the read must return at least 16 bytes before any field is decoded.
                        var fmtData = new byte[Math.Min((int)chunkSize, 40)];
                        if (fs.Read(fmtData, 0, fmtData.Length) >= 16)
                        {
                            // Fixed fmt layout: format tag at 0, channels at 2, sample rate at 4,
                            // byte rate at 8, block align at 12 and bits per sample at 14.
                            ushort audioFormat = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(fmtData.AsSpan(0, 2));
                            detectedChannels = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(fmtData.AsSpan(2, 2));
                            detectedSampleRate = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(fmtData.AsSpan(4, 4));
                            detectedBitsPerSample = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(fmtData.AsSpan(14, 2));

                            // Accepted sample rates run from 1 to 768000 Hz; the rate is read as
                            // unsigned and cast to int, so a stored value above int.MaxValue
                            // becomes negative and lands in this branch.
                            if (detectedSampleRate <= 0 || detectedSampleRate > 768000)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "wav_sample_rate",
                                    Category = "Data",
                                    Severity = IssueSeverity.Error,
                                    Description = $"WAV fmt chunk has invalid sample rate: {detectedSampleRate} Hz.",
                                    FixDescription = "Re-encode with a valid sample rate.",
                                    IsFixable = true,
                                });
                            }
                            // Channel counts from 1 to 64 are accepted.
                            if (detectedChannels <= 0 || detectedChannels > 64)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "wav_channels",
                                    Category = "Data",
                                    Severity = IssueSeverity.Error,
                                    Description = $"WAV fmt chunk has invalid channel count: {detectedChannels}.",
                                    FixDescription = "Re-encode with a valid channel configuration.",
                                    IsFixable = true,
                                });
                            }
                            // Only 8, 16, 24, 32 and 64 bits pass; any other depth, such as 12 or
                            // 20, gives a Warning.
                            if (detectedBitsPerSample != 8 && detectedBitsPerSample != 16 && detectedBitsPerSample != 24 && detectedBitsPerSample != 32 && detectedBitsPerSample != 64)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "wav_bits_per_sample",
                                    Category = "Data",
                                    Severity = IssueSeverity.Warning,
                                    Description = $"WAV fmt chunk has unusual bits per sample: {detectedBitsPerSample}.",
                                    FixDescription = "Re-encode with standard bit depth.",
                                    IsFixable = true,
                                });
                            }

                            // Check byte rate / block align consistency for PCM
                            int expectedByteRate = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(fmtData.AsSpan(8, 4));
                            int expectedBlockAlign = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(fmtData.AsSpan(12, 2));
                            // Integer division by 8 gives bytes per sample, so 24-bit counts as 3
                            // bytes and a 12-bit depth as 1. Example: 44100 Hz, 2 channels, 16-bit
                            // gives a byte rate of 44100 × 2 × 2 = 176400 and a block align of 2 ×
                            // 2 = 4.
                            int computedByteRate = detectedSampleRate * detectedChannels * (detectedBitsPerSample / 8);
                            int computedBlockAlign = detectedChannels * (detectedBitsPerSample / 8);

                            // Byte rate and block align are compared only for format tag 1 with a
                            // nonzero rate, channel count and depth; other format tags skip the
                            // comparison.
                            if (audioFormat == 1 && detectedSampleRate > 0 && detectedChannels > 0 && detectedBitsPerSample > 0)
                            {
                                if (expectedByteRate != computedByteRate)
                                {
                                    report.Issues.Add(new FileHealthIssue
                                    {
                                        Id = "wav_byte_rate",
                                        Category = "Metadata",
                                        Severity = IssueSeverity.Warning,
                                        Description = $"WAV byte rate ({expectedByteRate}) does not match expected value ({computedByteRate}) for {detectedSampleRate} Hz / {detectedChannels}ch / {detectedBitsPerSample}-bit.",
                                        FixDescription = "Rewrite WAV header with corrected byte rate.",
                                        IsFixable = true,
                                    });
                                }
                                if (expectedBlockAlign != computedBlockAlign)
                                {
                                    report.Issues.Add(new FileHealthIssue
                                    {
                                        Id = "wav_block_align",
                                        Category = "Metadata",
                                        Severity = IssueSeverity.Warning,
                                        Description = $"WAV block align ({expectedBlockAlign}) does not match expected value ({computedBlockAlign}).",
                                        FixDescription = "Rewrite WAV header with corrected block align.",
                                        IsFixable = true,
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        // A fmt chunk under 16 bytes still counts as found, so wav_missing_fmt is
                        // not added on top of this issue.
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "wav_fmt_too_small",
                            Category = "Container",
                            Severity = IssueSeverity.Error,
                            Description = $"WAV fmt chunk is too small ({chunkSize} bytes, minimum 16).",
                            FixDescription = "Re-encode to create a valid fmt chunk.",
                            IsFixable = true,
                        });
                    }
                }
                else if (chunkId == "data")
                {
                    // Only the position and declared size are kept; a later data chunk overwrites
                    // them, so the last one seen is the one checked for truncation.
                    foundData = true;
                    dataChunkOffset = offset + 8;
                    dataChunkSize = chunkSize;
                }

                // The next header follows the body, and an odd body size adds one pad byte.
                // Example: a chunk at offset 12 with size 15 moves the walk to 12 + 8 + 15 + 1 =
                // 36.
                long nextOffset = offset + 8 + chunkSize;
                // Chunks are 2-byte aligned
                if (chunkSize % 2 != 0) nextOffset += 1;

                // Stops the walk if the computed offset fails to move forward.
                if (nextOffset <= offset) break; // prevent infinite loop

                offset = nextOffset;
            }

            // Reported even when the walk stopped early at a corrupt chunk, so a fmt chunk placed
            // after the corruption counts as missing.
            if (!foundFmt)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "wav_missing_fmt",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "WAV file is missing the fmt chunk — audio format information is absent.",
                    FixDescription = "Re-encode to create a proper WAV structure.",
                    IsFixable = true,
                });
            }

            // This is the only WAV finding here marked not fixable.
            if (!foundData)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "wav_missing_data",
                    Category = "Data",
                    Severity = IssueSeverity.Critical,
                    Description = "WAV file is missing the data chunk — no audio samples present.",
                    FixDescription = "Cannot repair — no audio data in file.",
                    IsFixable = false,
                });
            }

            // data chunk truncation
            if (foundData && dataChunkOffset >= 0)
            {
                // Counts everything from the first sample byte to the end of the file, including
                // any chunks that follow the data chunk.
                long remainingBytes = fileLength - dataChunkOffset;
                // Two bytes of slack allow for padding. Example: a data chunk claiming 1000 bytes
                // with 400 left gives 600 / 1000 × 100 = 60% missing, above 50, so the issue is
                // Critical; with 700 left it is 30% and an Error.
                if (dataChunkSize > remainingBytes + 2)
                {
                    double truncPercent = (double)(dataChunkSize - remainingBytes) / dataChunkSize * 100;
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "wav_data_truncated",
                        Category = "Data",
                        Severity = truncPercent > 50 ? IssueSeverity.Critical : IssueSeverity.Error,
                        Description = $"WAV data chunk claims {dataChunkSize} bytes but only {remainingBytes} bytes remain — {truncPercent:F1}% of audio data is missing.",
                        FixDescription = "Rewrite RIFF/data headers to match actual data length.",
                        IsFixable = true,
                    });
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Checks the FLAC signature, walks the metadata blocks, decodes the STREAMINFO fields from the
    /// first block, and then samples the start of the audio frames for sync codes. Values are
    /// big-endian, and several STREAMINFO fields span byte boundaries, so they are put together
    /// with shifts and masks. Any exception ends the check, keeping the issues already added.
    /// </summary>
    private static void AnalyzeFlacStructure(string filePath, FileHealthReport report)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            long fileLength = fileInfo.Length;
            // 42 bytes is the smallest file that can hold the 4-byte signature, a 4-byte block
            // header and a 34-byte STREAMINFO body; anything shorter gets no FLAC issues.
            if (fileLength < 42) return;

            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var magic = new byte[4];
            if (fs.Read(magic, 0, 4) < 4) return;

            // The four bytes are compared with the signature named in the issue text below, and a
            // mismatch ends the analysis.
            if (magic[0] != 0x66 || magic[1] != 0x4C || magic[2] != 0x61 || magic[3] != 0x43)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "flac_magic",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "File does not start with fLaC magic bytes — not a valid FLAC file.",
                    FixDescription = "Re-encode as FLAC via FFmpeg.",
                    IsFixable = true,
                });
                return;
            }

            // Metadata blocks start right after the 4-byte signature.
            long offset = 4;
            int blockCount = 0;
            bool foundStreamInfo = false;
            bool isLastBlock = false;

            // The walk ends at the block marked last, after 200 blocks, or when fewer than 4
            // header bytes remain.
            while (offset + 4 <= fileLength && !isLastBlock && blockCount < 200)
            {
                fs.Position = offset;
                var blockHeader = new byte[4];
                // A short header read ends the walk without adding an issue.
                if (fs.Read(blockHeader, 0, 4) < 4) break;

                // Header byte 0 holds the last-block flag in its top bit and the block type in its
                // low seven bits; bytes 1 to 3 are a big-endian 24-bit body length. Example: 0x80
                // 0x00 0x00 0x22 is the last block, type 0, with a 34-byte body.
                isLastBlock = (blockHeader[0] & 0x80) != 0;
                int blockType = blockHeader[0] & 0x7F;
                int blockSize = (blockHeader[1] << 16) | (blockHeader[2] << 8) | blockHeader[3];

                // A body that reaches past the end of the file is reported and ends the walk.
                if (blockSize < 0 || offset + 4 + blockSize > fileLength)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "flac_metadata_corrupt",
                        Category = "Container",
                        Severity = IssueSeverity.Error,
                        Description = $"FLAC metadata block {blockCount} (type {blockType}) at offset {offset} has size {blockSize} exceeding file boundary.",
                        FixDescription = "Re-encode to rebuild FLAC metadata blocks.",
                        IsFixable = true,
                    });
                    break;
                }

                // Block type 127 means invalid
                if (blockType == 127)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "flac_invalid_block_type",
                        Category = "Container",
                        Severity = IssueSeverity.Warning,
                        Description = $"FLAC metadata block at offset {offset} has invalid block type 127.",
                        FixDescription = "Re-encode to remove invalid metadata blocks.",
                        IsFixable = true,
                    });
                }

                // Only the first block is checked as STREAMINFO; a type-0 block later in the list
                // is not decoded.
                if (blockCount == 0)
                {
                    if (blockType != 0)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "flac_streaminfo_missing",
                            Category = "Container",
                            Severity = IssueSeverity.Critical,
                            Description = "FLAC file's first metadata block is not STREAMINFO — stream information is missing.",
                            FixDescription = "Re-encode to create a valid FLAC file.",
                            IsFixable = true,
                        });
                    }
                    else if (blockSize == 34)
                    {
                        // Marked found before the read, so a short read below leaves no
                        // missing-STREAMINFO issue even though no field was checked.
                        foundStreamInfo = true;
                        var streamInfo = new byte[34];
                        // The stream already sits at offset + 4 after the header read, so these 34
                        // bytes are the block body.
                        if (fs.Read(streamInfo, 0, 34) == 34)
                        {
                            // Bytes 0-1 and 2-3 are the 16-bit minimum and maximum block sizes; a
                            // maximum of 0 is exempt from the ordering check below.
                            int minBlockSize = (streamInfo[0] << 8) | streamInfo[1];
                            int maxBlockSize = (streamInfo[2] << 8) | streamInfo[3];
                            if (minBlockSize == 0)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "flac_streaminfo_blocksize",
                                    Category = "Data",
                                    Severity = IssueSeverity.Warning,
                                    Description = "FLAC STREAMINFO has zero minimum block size.",
                                    FixDescription = "Re-encode to fix STREAMINFO values.",
                                    IsFixable = true,
                                });
                            }
                            if (maxBlockSize < minBlockSize && maxBlockSize != 0)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "flac_streaminfo_blocksize",
                                    Category = "Data",
                                    Severity = IssueSeverity.Error,
                                    Description = $"FLAC STREAMINFO max block size ({maxBlockSize}) is less than min block size ({minBlockSize}).",
                                    FixDescription = "Re-encode to fix STREAMINFO values.",
                                    IsFixable = true,
                                });
                            }

                            // Sample rate: 20 bits
                            int sampleRate = (streamInfo[10] << 12) | (streamInfo[11] << 4) | (streamInfo[12] >> 4);
                            // The 20 bits come from bytes 10 and 11 and the top nibble of byte 12.
                            // Example: bytes 0x0A and 0xC4 with a top nibble of 4 give 40960 +
                            // 3136 + 4 = 44100 Hz. Zero is an Error; above 655350 is only a
                            // non-fixable Warning.
                            if (sampleRate == 0)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "flac_sample_rate",
                                    Category = "Data",
                                    Severity = IssueSeverity.Error,
                                    Description = "FLAC STREAMINFO has zero sample rate.",
                                    FixDescription = "Re-encode to fix sample rate.",
                                    IsFixable = true,
                                });
                            }
                            else if (sampleRate > 655350)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "flac_sample_rate",
                                    Category = "Data",
                                    Severity = IssueSeverity.Warning,
                                    Description = $"FLAC STREAMINFO has unusually high sample rate: {sampleRate} Hz.",
                                    IsFixable = false,
                                });
                            }

                            // Channels: 3 bits at position 20-22
                            int channels = ((streamInfo[12] >> 1) & 0x07) + 1;
                            // The 3-bit field stores channels minus one, so a stored 1 means
                            // stereo; shifting byte 12 right by one and masking with 0x07 takes
                            // its bits 1 to 3.
                            if (channels > 8)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "flac_channels",
                                    Category = "Data",
                                    Severity = IssueSeverity.Warning,
                                    Description = $"FLAC STREAMINFO reports {channels} channels (FLAC maximum is 8).",
                                    FixDescription = "Re-encode to fix channel configuration.",
                                    IsFixable = true,
                                });
                            }

                            // Bits per sample: 5 bits
                            int bitsPerSample = ((streamInfo[12] & 0x01) << 4 | (streamInfo[13] >> 4)) + 1;
                            // The 5-bit field, bit 0 of byte 12 placed above the top nibble of
                            // byte 13, stores depth minus one, so 16-bit is stored as 15. Depths
                            // outside the listed five are informational only.
                            int[] validBitDepths = { 8, 16, 20, 24, 32 };
                            if (!validBitDepths.Contains(bitsPerSample))
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "flac_bits_per_sample",
                                    Category = "Data",
                                    Severity = IssueSeverity.Info,
                                    Description = $"FLAC STREAMINFO reports unusual bit depth: {bitsPerSample}-bit.",
                                    IsFixable = false,
                                });
                            }

                            // A 36-bit value: the low nibble of byte 13 followed by bytes 14 to
                            // 17, built in long so the shift by 32 keeps its bits. Zero means the
                            // count was not recorded.
                            long totalSamples = (((long)(streamInfo[13] & 0x0F) << 32) | ((long)streamInfo[14] << 24) | ((long)streamInfo[15] << 16) | ((long)streamInfo[16] << 8) | streamInfo[17]);
                            if (totalSamples == 0)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "flac_total_samples",
                                    Category = "Metadata",
                                    Severity = IssueSeverity.Warning,
                                    Description = "FLAC STREAMINFO reports zero total samples — duration will be unknown to players.",
                                    FixDescription = "Re-encode to calculate correct total samples.",
                                    IsFixable = true,
                                });
                            }

                            // MD5 signature
                            bool md5Zeroed = true;
                            // Bytes 18 to 33 hold the 16-byte MD5, and all zeros means no checksum
                            // was stored.
                            for (int i = 18; i < 34; i++) { if (streamInfo[i] != 0) { md5Zeroed = false; break; } }
                            if (md5Zeroed)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "flac_md5_missing",
                                    Category = "Metadata",
                                    Severity = IssueSeverity.Info,
                                    Description = "FLAC STREAMINFO MD5 checksum is not set — integrity verification is not available.",
                                    FixDescription = "Re-encode to generate MD5 checksum.",
                                    IsFixable = true,
                                });
                            }
                        }
                    }
                    else if (blockType == 0)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "flac_streaminfo_size",
                            Category = "Container",
                            Severity = IssueSeverity.Error,
                            Description = $"FLAC STREAMINFO block has unexpected size ({blockSize} bytes, expected 34).",
                            FixDescription = "Re-encode to create a valid STREAMINFO block.",
                            IsFixable = true,
                        });
                        foundStreamInfo = true; // assume it was found but malformed
                    }
                }

                // Advances past header and body; blockCount also supplies the block number in the
                // corrupt-block message.
                blockCount++;
                offset += 4 + blockSize;
            }

            if (!foundStreamInfo)
            {
                // Skipped when the first-block check already added this Id, so a file gets at most
                // one such issue from the two paths.
                if (!report.Issues.Any(i => i.Id == "flac_streaminfo_missing"))
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "flac_streaminfo_missing",
                        Category = "Container",
                        Severity = IssueSeverity.Critical,
                        Description = "FLAC STREAMINFO block was not found.",
                        FixDescription = "Re-encode to create a valid FLAC file.",
                        IsFixable = true,
                    });
                }
            }

            // Check data after metadata: frame sync pattern
            if (isLastBlock && offset < fileLength)
            {
                // Audio frames are examined only when the walk ended on a block flagged last;
                // after a break or the 200-block cap they are skipped. offset then points just
                // past that block's body.
                long dataStart = offset;
                // At most 8 KB is sampled from the start of the audio region.
                var remaining = (int)Math.Min(8192, fileLength - dataStart);
                if (remaining >= 2)
                {
                    var syncBuf = new byte[remaining];
                    fs.Position = dataStart;
                    fs.Read(syncBuf, 0, remaining);

                    // FLAC frame sync: 14-bit sync code 0xFFF8 or 0xFFF9 for variable blocksize
                    bool foundSync = false;
                    // Masking the second byte with 0xFC keeps its top six bits, so 0xF8 through
                    // 0xFB all pass when they follow a 0xFF.
                    if (syncBuf[0] == 0xFF && ((syncBuf[1] & 0xFC) == 0xF8))
                    {
                        foundSync = true;
                    }

                    // Only the first two bytes of the region decide this issue; the scan below
                    // looks further in.
                    if (!foundSync)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "flac_frame_sync",
                            Category = "Data",
                            Severity = IssueSeverity.Error,
                            Description = "First FLAC audio frame does not start with expected sync code (0xFFF8/0xFFF9).",
                            FixDescription = "Re-encode to rebuild FLAC frames.",
                            IsFixable = true,
                        });
                    }

                    // Check a few more sync patterns within the data region
                    int syncCount = 0;
                    int checks = 0;
                    // Scans for up to ten sync pairs; after each hit the index jumps 256 plus the
                    // loop's own increment, 257 bytes in all, before searching again.
                    for (int i = 0; i < remaining - 1 && checks < 10; i++)
                    {
                        if (syncBuf[i] == 0xFF && ((syncBuf[i + 1] & 0xFC) == 0xF8))
                        {
                            syncCount++;
                            checks++;
                            // Skip ahead before looking for the next sync code
                            i += 256;
                        }
                    }
                    if (checks > 0 && syncCount == 0)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "flac_frame_sync_missing",
                            Category = "Data",
                            Severity = IssueSeverity.Error,
                            Description = "No FLAC frame sync codes found in the audio data region.",
                            FixDescription = "Re-encode to create valid FLAC frames.",
                            IsFixable = true,
                        });
                    }
                }
            }
        }
        catch (Exception) { }
    }
}
