/*
 * Turns ffprobe JSON, FFmpeg error text and the first bytes of an MP4 file into FileHealthIssue
 * entries added to a shared FileHealthReport. AnalyzeProbeOutput first walks the format node and
 * then each stream. It collects video and audio codec names for CheckContainerCodecCompat, which
 * reports through ReportContainerMismatch, and uses ParseFrameRate to turn ffprobe's rate
 * fractions into numbers. AnalyzeMediaErrors matches keywords in lowercased error output, and
 * CheckMoovAtomAsync reads the file header for ftyp and moov markers. Some checks skip adding when
 * an issue with the same Id already exists, while others add one every time they match, so a
 * report can hold repeated Ids.
 */
using System.IO;
using System.Text.Json;

namespace Selmelia.Modules;

/// <summary>
/// Scans video and audio files for common corruption and structural issues,
/// then repairs them using FFmpeg remux and re-encode operations.
/// </summary>
public static partial class FileRepairProcessor
{
    /// <summary>
    /// Parses ffprobe JSON output and extracts issues: zero duration, missing duration,
    /// missing bitrate, zero streams, unknown codecs, interlacing, VFR, telecine, color space,
    /// rotation, missing video stream, container/codec mismatches.
    /// </summary>
    private static void AnalyzeProbeOutput(string probeJson, string filePath, FileHealthReport report)
    {
        // JsonDocument rents pooled buffers, so the using declaration returns them when the method
        // ends, and every JsonElement read below is valid only until then. Malformed JSON makes
        // Parse throw before any issue is added.
        using var doc = JsonDocument.Parse(probeJson);
        var root = doc.RootElement;

        // ── Format-level checks ──────────────────────────────────────────
        if (root.TryGetProperty("format", out var formatNode))
        {
            // A present duration that parses to a positive number adds nothing. Only a value at or
            // below zero is reported, and a value that fails to parse is ignored rather than
            // treated as missing.
            if (formatNode.TryGetProperty("duration", out var durationNode))
            {
                // InvariantCulture keeps the period as the decimal separator whatever the machine
                // locale, so "12.480000" reads as 12.48. NumberStyles.Any also accepts a sign, so
                // "-1" parses and raises zero_duration.
                if (double.TryParse(durationNode.GetString(), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var duration) && duration <= 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "zero_duration",
                        Category = "Container",
                        Severity = IssueSeverity.Error,
                        Description = "File reports zero or negative duration.",
                        FixDescription = "Rebuild container with corrected timestamps.",
                        IsFixable = true
                    });
                }
            }
            else
            {
                // Only the absence of the duration key leads here, which makes this a Warning
                // rather than the Error given for a bad value.
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "missing_duration",
                    Category = "Metadata",
                    Severity = IssueSeverity.Warning,
                    Description = "File duration metadata is missing.",
                    FixDescription = "Rebuild container to generate duration metadata.",
                    IsFixable = true
                });
            }

            // Only the presence of the key is tested; its value is never read.
            if (!formatNode.TryGetProperty("bit_rate", out _))
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "missing_bitrate",
                    Category = "Metadata",
                    Severity = IssueSeverity.Info,
                    Description = "Bitrate metadata is missing from the container.",
                    FixDescription = "Remux the file to regenerate bitrate metadata.",
                    IsFixable = true
                });
            }

            // GetInt32 expects nb_streams to be a JSON number. Only an explicit count of 0 is
            // reported, and it is the one format-level issue marked not fixable.
            if (formatNode.TryGetProperty("nb_streams", out var nbStreams) && nbStreams.GetInt32() == 0)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "no_streams",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "No streams found in the container.",
                    FixDescription = "Cannot repair — no usable stream data.",
                    IsFixable = false
                });
            }
        }

        // ── Container format name ────────────────────────────────────────
        string? formatName = null;
        // The format node is looked up again here. formatName stays null when either format or
        // format_name is absent, and CheckContainerCodecCompat then returns without checking
        // anything.
        if (root.TryGetProperty("format", out var fmtNode))
        {
            formatName = fmtNode.TryGetProperty("format_name", out var fn) ? fn.GetString() : null;
        }

        // ── Stream-level checks ──────────────────────────────────────────
        if (root.TryGetProperty("streams", out var streams))
        {
            // These locals live inside the streams branch, so the codec checks, the compatibility
            // check and the missing-video check below run only when the JSON has a "streams"
            // property.
            bool hasVideo = false;
            var videoCodecs = new List<string>();
            var audioCodecs = new List<string>();

            foreach (var stream in streams.EnumerateArray())
            {
                // A stream without codec_type is skipped entirely: it is neither counted as video
                // nor codec-checked.
                if (!stream.TryGetProperty("codec_type", out var typeNode))
                    continue;

                var codecType = typeNode.GetString();

                if (codecType == "video") hasVideo = true;

                // Collect and validate codec names
                if (stream.TryGetProperty("codec_name", out var codecNameNode))
                {
                    var codecName = codecNameNode.GetString();

                    // Names are grouped by type for the container compatibility check. The codec
                    // of a subtitle or data stream is still validated below, but it joins neither
                    // list. A JSON null name enters the list as null and is later skipped by
                    // IsNullOrEmpty.
                    if (codecType == "video") videoCodecs.Add(codecName!);
                    else if (codecType == "audio") audioCodecs.Add(codecName!);

                    // The Id embeds the codec type, for example "unknown_codec_audio". Nothing
                    // deduplicates it, so two audio streams with unknown codecs add two issues
                    // with the same Id.
                    if (codecName == "unknown" || string.IsNullOrEmpty(codecName))
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = $"unknown_codec_{codecType}",
                            Category = "Codec",
                            Severity = IssueSeverity.Error,
                            Description = $"Unknown {codecType} codec detected.",
                            FixDescription = $"Attempt to re-encode the {codecType} stream.",
                            IsFixable = true
                        });
                    }
                }

                // Video stream checks
                if (codecType == "video")
                {
                    // Interlaced detection
                    var fieldOrder = stream.TryGetProperty("field_order", out var foNode) ? foNode.GetString() : null;
                    // The four field orders tt, bb, tb and bt are the interlaced values.
                    // "progressive", "unknown" or an absent field adds nothing.
                    if (fieldOrder is "tt" or "bb" or "tb" or "bt")
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "video_interlaced",
                            Category = "Encoding",
                            Severity = IssueSeverity.Info,
                            Description = $"Video is interlaced (field order: {fieldOrder}). Deinterlacing may improve quality.",
                            FixDescription = "Apply yadif deinterlace filter during re-encode.",
                            IsFixable = true
                        });
                    }

                    // Variable frame rate detection
                    var rFrameRate = stream.TryGetProperty("r_frame_rate", out var rfrNode) ? rfrNode.GetString() : null;
                    var avgFrameRate = stream.TryGetProperty("avg_frame_rate", out var afrNode) ? afrNode.GetString() : null;
                    // Both rates must be present and parse above zero. A rate of "0/0" parses as 0
                    // and skips both the VFR and telecine checks.
                    if (rFrameRate != null && avgFrameRate != null)
                    {
                        var nominal = ParseFrameRate(rFrameRate);
                        var average = ParseFrameRate(avgFrameRate);
                        if (nominal > 0 && average > 0)
                        {
                            // The gap is measured against the larger rate. For 30 vs 25, 5/30 ≈
                            // 0.167 exceeds 0.1 and is reported. For 25 vs 24, 1/25 = 0.04 and
                            // nothing is added.
                            double diffRatio = Math.Abs(nominal - average) / Math.Max(nominal, average);
                            if (diffRatio > 0.1) // >10% difference indicates VFR
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "video_vfr",
                                    Category = "Encoding",
                                    Severity = IssueSeverity.Warning,
                                    Description = $"Variable frame rate detected (nominal {nominal:F2} vs average {average:F2} fps). May cause playback issues.",
                                    FixDescription = "Re-encode with constant frame rate (-vsync cfr).",
                                    IsFixable = true
                                });
                            }

                            // Telecine detection (29.97 nominal vs 23.976 average)
                            if (Math.Abs(nominal - 29.97) < 0.1 && Math.Abs(average - 23.976) < 0.1)
                            {
                                // A telecine pattern always passes the VFR threshold as well:
                                // 29.97 vs 23.976 gives 5.994/29.97 ≈ 0.2, so such a stream gets
                                // both video_vfr and video_telecine.
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "video_telecine",
                                    Category = "Encoding",
                                    Severity = IssueSeverity.Info,
                                    Description = "Telecine (3:2 pulldown) detected. Inverse telecine can recover original 24fps content.",
                                    FixDescription = "Apply fieldmatch,decimate filters for inverse telecine.",
                                    IsFixable = true
                                });
                            }
                        }
                    }

                    // Color space / HDR detection
                    var colorPrimaries = stream.TryGetProperty("color_primaries", out var cpNode) ? cpNode.GetString() : null;
                    var colorTransfer = stream.TryGetProperty("color_transfer", out var ctNode) ? ctNode.GetString() : null;
                    // Any one of the three values marks HDR. For example, bt709 primaries with an
                    // arib-std-b67 transfer still count. Despite its Id, the issue below is raised
                    // only for this HDR case.
                    bool isHdr = colorPrimaries is "bt2020" || colorTransfer is "smpte2084" or "arib-std-b67";
                    if (isHdr)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "video_color_space_issue",
                            Category = "Encoding",
                            Severity = IssueSeverity.Info,
                            Description = $"HDR content detected (primaries: {colorPrimaries ?? "unknown"}, transfer: {colorTransfer ?? "unknown"}). Tone mapping may be needed for SDR displays.",
                            FixDescription = "Apply HDR to SDR tone mapping during re-encode.",
                            IsFixable = true
                        });
                    }

                    // Rotation metadata
                    if (stream.TryGetProperty("side_data_list", out var sideDataList) &&
                        sideDataList.ValueKind == JsonValueKind.Array)
                    {
                        // Every side data entry is examined, so two entries with non-zero rotation
                        // add two issues.
                        foreach (var sideData in sideDataList.EnumerateArray())
                        {
                            if (sideData.TryGetProperty("rotation", out var rotNode))
                            {
                                // A numeric rotation that doesn't fit an Int32 exactly, such as
                                // 90.5, counts as 0 and is skipped. Negative values such as -90
                                // are reported as they are.
                                int rotation = rotNode.TryGetInt32(out var rv) ? rv : 0;
                                if (rotation != 0)
                                {
                                    report.Issues.Add(new FileHealthIssue
                                    {
                                        Id = "video_rotation_metadata",
                                        Category = "Metadata",
                                        Severity = IssueSeverity.Info,
                                        Description = $"Video has rotation metadata ({rotation}°). May need correction during conversion.",
                                        FixDescription = "Apply rotation and clear metadata during re-encode.",
                                        IsFixable = true
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // Container/codec compatibility checks
            CheckContainerCodecCompat(formatName, videoCodecs, audioCodecs, report);

            // Video-only check: missing video stream in a video container
            var ext = Path.GetExtension(report.FilePath).ToLowerInvariant();
            // The extension is taken from report.FilePath and lowercased before the
            // VideoExtensions lookup, so ".MP4" and ".mp4" behave alike. hasVideo reflects only
            // streams that had a codec_type of "video".
            if (VideoExtensions.Contains(ext) && !hasVideo)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "missing_video_stream",
                    Category = "Container",
                    Severity = IssueSeverity.Error,
                    Description = "Video file does not contain a video stream.",
                    FixDescription = "Cannot add a video stream — file may be audio-only.",
                    IsFixable = false
                });
            }
        }
    }

    /// <summary>
    /// Parses FFmpeg stderr for decode error keywords and adds corresponding issues:
    /// invalid data / corrupt, DTS out of order, missing reference / concealing,
    /// overread / truncated, NALU corruption (h264/hevc), A/V sync drift.
    /// </summary>
    private static void AnalyzeMediaErrors(string errorOutput, FileHealthReport report)
    {
        // Lowercasing once lets every keyword below match regardless of case. All tests are plain
        // substring matches anywhere in the text unless noted.
        var lower = errorOutput.ToLowerInvariant();

        if (lower.Contains("invalid data") || lower.Contains("corrupt"))
        {
            // corrupt_data is added at most once per report, however many times this method runs.
            if (!report.Issues.Any(i => i.Id == "corrupt_data"))
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "corrupt_data",
                    Category = "Data",
                    Severity = IssueSeverity.Error,
                    Description = "Corrupt or invalid data detected in the file.",
                    FixDescription = "Re-encode the file, discarding corrupt packets.",
                    IsFixable = true
                });
            }
        }

        if (lower.Contains("non monotonically increasing dts") ||
            lower.Contains("dts out of order"))
        {
            // Unlike corrupt_data, this issue and the missing_references and truncated_stream
            // issues below have no Id check, so a second call with matching text adds them again.
            report.Issues.Add(new FileHealthIssue
            {
                Id = "dts_errors",
                Category = "Container",
                Severity = IssueSeverity.Warning,
                Description = "Timestamp ordering errors detected (DTS out of order).",
                FixDescription = "Rebuild timestamps using genpts.",
                IsFixable = true
            });
        }

        if (lower.Contains("missing reference") || lower.Contains("concealing"))
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "missing_references",
                Category = "Codec",
                Severity = IssueSeverity.Warning,
                Description = "Missing frame references detected — some frames may show artifacts.",
                FixDescription = "Re-encode the file to rebuild all frame references.",
                IsFixable = true
            });
        }

        // These words can appear anywhere, including inside longer words or unrelated messages.
        if (lower.Contains("overread") || lower.Contains("truncated"))
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "truncated_stream",
                Category = "Data",
                Severity = IssueSeverity.Error,
                Description = "File appears to be truncated or has incomplete data.",
                FixDescription = "Recover available data and save to a clean file.",
                IsFixable = true
            });
        }

        // H.264/H.265 NALU corruption indicators
        foreach (var line in lower.Split('\n'))
        {
            // Each line is tested on its own, so the words paired with && must appear on the same
            // line. For example, "slice" and "idr" on different lines don't match.
            if (line.Contains("invalid nal unit size") ||
                line.Contains("sps missing") ||
                line.Contains("pps missing") ||
                line.Contains("no start code") ||
                (line.Contains("cabac decode") && line.Contains("overflow")) ||
                (line.Contains("cavlc") && line.Contains("impossible")) ||
                (line.Contains("error while decoding mb")) ||
                (line.Contains("slice") && line.Contains("without") && line.Contains("idr")))
            {
                if (!report.Issues.Any(i => i.Id == "nalu_corruption"))
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "nalu_corruption",
                        Category = "Codec",
                        Severity = IssueSeverity.Error,
                        Description = "H.264/H.265 NAL unit corruption detected. Frame data may be undecodable.",
                        FixDescription = "Full re-encode with error recovery flags.",
                        IsFixable = true
                    });
                }
                // One matching line is enough; the break stops scanning the rest of the output.
                break;
            }
        }

        // A/V sync drift
        if (lower.Contains("discarding") && lower.Contains("timestamp") ||
            lower.Contains("av_interleaved_write_frame") ||
            lower.Contains("discarding mismatched reference"))
        {
            // Because && binds tighter than ||, the condition above is ("discarding" and
            // "timestamp" anywhere in the whole text) or "av_interleaved_write_frame" or
            // "discarding mismatched reference". The first two words need not share a line.
            if (!report.Issues.Any(i => i.Id == "av_sync_drift"))
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "av_sync_drift",
                    Category = "Timing",
                    Severity = IssueSeverity.Warning,
                    Description = "Audio/video synchronization issues detected. Playback may show A/V desync.",
                    FixDescription = "Re-encode with timestamp generation and sync correction.",
                    IsFixable = true
                });
            }
        }
    }

    /// <summary>
    /// Checks the first 8KB of the file for MP4 atom headers (ftyp, moov) to detect
    /// structural issues like missing ftyp or moov not at the file start.
    /// </summary>
    private static async Task CheckMoovAtomAsync(string filePath, FileHealthReport report,
        CancellationToken ct)
    {
        // Everything below sits in this try, so any exception, including an I/O error or
        // cancellation through ct, ends the check and keeps whatever issues were already added.
        try
        {
            // Skip if an MP4 header issue has already been reported
            if (report.Issues.Any(i => i.Id is "mp4_ftyp" or "mp4_moov" or "mp4_remove_moov"))
            {
                // The early return checks the Ids mp4_ftyp, mp4_moov and mp4_remove_moov. This
                // method itself adds missing_ftyp and moov_not_faststart, which it deduplicates
                // separately below.
                return;
            }

            var fileInfo = new FileInfo(filePath);
            // The buffer is the file length capped at 8192 bytes, so a 100-byte file gets a
            // 100-byte buffer. An empty file gives an empty buffer: neither marker is found and
            // missing_ftyp is reported.
            byte[] buffer = new byte[Math.Min(8192, fileInfo.Length)];
            // FileShare.Read lets other readers keep the file open while this read runs.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                await fs.ReadAsync(buffer, 0, buffer.Length, ct);
            }

            // ASCII decoding turns the four-letter atom types into searchable text. The search
            // finds "moov" or "ftyp" anywhere in the window, not only at atom boundaries.
            string headerStr = System.Text.Encoding.ASCII.GetString(buffer);
            bool hasMoov = headerStr.Contains("moov");
            bool hasFtyp = headerStr.Contains("ftyp");

            if (!hasFtyp)
            {
                // The Id check keeps repeated scans of the same report from adding missing_ftyp
                // twice.
                if (!report.Issues.Any(i => i.Id == "missing_ftyp"))
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "missing_ftyp",
                        Category = "Container",
                        Severity = IssueSeverity.Warning,
                        Description = "MP4 file is missing the ftyp atom in the header.",
                        FixDescription = "Remux the file to create a proper MP4 container.",
                        IsFixable = true
                    });
                }
            }

            // Moov should ideally be near the start for streaming.
            if (!hasMoov && hasFtyp)
            {
                // file has ftyp but no moov in the header — non-streamable but still valid
                if (!report.Issues.Any(i => i.Id == "moov_not_faststart"))
                {
                    // This fires only when ftyp is found but moov is not within the first 8 KB.
                    // When ftyp is also missing, only missing_ftyp is reported.
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "moov_not_faststart",
                        Category = "Container",
                        Severity = IssueSeverity.Info,
                        Description = "The moov atom is not at the start of the file (not optimized for streaming).",
                        FixDescription = "Move moov atom to the beginning of the file (faststart).",
                        IsFixable = true
                    });
                }
            }
        }
        catch (Exception)
        {
            // Header check is best-effort; don't fail the scan for this
        }
    }

    /// <summary>Parses a frame rate fraction string (e.g., "30000/1001") into a double.</summary>
    private static double ParseFrameRate(string frac)
    {
        // A null or empty string yields 0, which the frame-rate checks treat as unknown.
        if (string.IsNullOrEmpty(frac)) return 0;

        int slashIndex = frac.IndexOf('/');
        // slashIndex must be above 0, so a numerator is required. "/1001" falls through to the
        // whole-string parse, which fails and returns 0.
        if (slashIndex > 0)
        {
            // "30000/1001" gives 30000 / 1001 ≈ 29.97. A zero or negative denominator skips the
            // division, and "30/0" then fails the whole-string parse and returns 0. These TryParse
            // calls use the current culture.
            if (double.TryParse(frac.Substring(0, slashIndex), out double num) &&
                double.TryParse(frac.Substring(slashIndex + 1), out double den) && den > 0)
            {
                return num / den;
            }
        }

        // A plain number such as "25" returns 25. Anything unparsable returns 0.
        return double.TryParse(frac, out double result) ? result : 0;
    }

    /// <summary>
    /// Checks whether the detected codecs are compatible with the container format
    /// (e.g., WebM with h264, FLV with aac, AVI with HEVC). Adds a mismatch issue if not.
    /// </summary>
    private static void CheckContainerCodecCompat(string? formatName, List<string> videoCodecs,
        List<string> audioCodecs, FileHealthReport report)
    {
        // With no format name there is nothing to compare codecs against.
        if (formatName is null) return;

        // WebM should not have h264 or hevc
        if (formatName.Contains("webm") && (!formatName.Contains("matroska") ||
            Path.GetExtension(report.FilePath).Equals(".webm", StringComparison.OrdinalIgnoreCase)))
        {
            // ffprobe names both Matroska and WebM as "matroska,webm". A name containing matroska
            // is therefore treated as WebM only when the file ends in .webm, so movie.mkv skips
            // this branch while clip.webm is checked. Codec names must match these allow lists
            // exactly, including case.
            var allowedVideo = new HashSet<string> { "vp8", "vp9", "av1" };
            var allowedAudio = new HashSet<string> { "vorbis", "opus" };

            foreach (var vc in videoCodecs)
            {
                if (!string.IsNullOrEmpty(vc) && !allowedVideo.Contains(vc))
                    ReportContainerMismatch(report, "WebM", vc);
            }
            foreach (var ac in audioCodecs)
            {
                if (!string.IsNullOrEmpty(ac) && !allowedAudio.Contains(ac))
                    ReportContainerMismatch(report, "WebM", ac);
            }
        }

        // FLV should not have hevc or av1
        if (formatName.Contains("flv"))
        {
            // FLV also uses allow lists. For example, an hevc video or opus audio stream falls
            // outside them and raises a mismatch.
            var allowedVideo = new HashSet<string> { "h264", "flv1", "vp6f", "vp6a" };
            var allowedAudio = new HashSet<string> { "aac", "mp3", "pcm_s16le", "adpcm_swf" };

            foreach (var vc in videoCodecs)
            {
                if (!string.IsNullOrEmpty(vc) && !allowedVideo.Contains(vc))
                    ReportContainerMismatch(report, "FLV", vc);
            }
            foreach (var ac in audioCodecs)
            {
                if (!string.IsNullOrEmpty(ac) && !allowedAudio.Contains(ac))
                    ReportContainerMismatch(report, "FLV", ac);
            }
        }

        // AVI should generally not have hevc, av1
        if (formatName.Contains("avi"))
        {
            // AVI uses a block list instead: any video codec not listed passes, and audio codecs
            // are not checked at all.
            var problematic = new HashSet<string> { "hevc", "av1", "vp9" };
            foreach (var vc in videoCodecs)
            {
                if (!string.IsNullOrEmpty(vc) && problematic.Contains(vc))
                    ReportContainerMismatch(report, "AVI", vc);
            }
        }
    }

    /// <summary>
    /// Only the first mismatch is recorded. Later offending codecs, even in another container
    /// branch, are dropped, so the description names only the first codec found.
    /// </summary>
    private static void ReportContainerMismatch(FileHealthReport report, string container, string codec)
    {
        if (report.Issues.Any(i => i.Id == "container_codec_mismatch"))
            return;

        report.Issues.Add(new FileHealthIssue
        {
            Id = "container_codec_mismatch",
            Category = "Container",
            Severity = IssueSeverity.Warning,
            Description = $"Codec '{codec}' is not well-supported in {container} container. May cause playback issues.",
            FixDescription = "Re-encode with a container-compatible codec.",
            IsFixable = true
        });
    }
}
