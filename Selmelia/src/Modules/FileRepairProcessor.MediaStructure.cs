/*
 * Checks a media file for damage and records each finding as a FileHealthIssue in the shared
 * report, combining byte-level container parsing with external ffprobe and ffmpeg runs.
 * AnalyzeMediaFileAsync is the entry point: it first walks the raw bytes of MP4-family or MP3
 * files, then runs ffprobe for stream metadata and an ffmpeg full decode for warnings, and passes
 * their output to other analyzers. The MP4 walk goes from top-level boxes into moov, then trak,
 * mdia, minf and stbl, and the deeper levels hand presence flags back up through ref parameters so
 * moov-level code raises the table issues once per file. The MP3 walk reads only the first 64 KB
 * and the last 128 bytes, checking ID3 tags, up to ten frame headers, any Xing, Info or VBRI
 * header, and frame side information. Each byte-level walker catches its own exceptions, so a
 * parse failure loses only that walker's remaining findings and does not stop the run.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Modules;

public static partial class FileRepairProcessor
{
    // ── Media analysis helpers ────────────────────────────────────

    internal static async Task AnalyzeMediaFileAsync(
        string filePath,
        FileHealthReport report,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Lowercasing makes an upper-case extension match the ".mp3" comparison and the
        // Mp4FamilyExtensions lookups below, which run twice: once here for the structure walk and
        // once at the end for the moov check.
        string ext = Path.GetExtension(filePath).ToLowerInvariant();

        // Ensure FFmpeg binary is extracted before probing
        await EnsureFFmpegExtractedAsync();

        // ── Format-specific structure analysis (before ffprobe) ──
        // This catches issues that ffprobe may not detect or report clearly.
        try
        {
            // The structure walk is synchronous and runs before any external tool, so its issues
            // appear in the report ahead of the ffprobe and ffmpeg findings.
            if (Mp4FamilyExtensions.Contains(ext))
            {
                AnalyzeMp4Structure(filePath, report);
            }
            else if (ext == ".mp3")
            {
                AnalyzeMp3Structure(filePath, report);
            }
        }
        catch
        {
            // Structural analysis is best-effort
        }

        // Progress climbs through 0.3, 0.5, 0.65 and 0.8 in this method; it never reports 1.0, and
        // the early return for a missing ffprobe leaves it at 0.3.
        progress?.Report(0.3);
        // The synchronous structure walk cannot see the token, so this is the first point where
        // cancellation takes effect; after this the token reaches the process runs.
        cancellationToken.ThrowIfCancellationRequested();

        string? ffprobePath = FindFFprobePath();

        // Without ffprobe the method returns here, so the decode check and the moov check are
        // skipped and only the structure walk's issues remain.
        if (ffprobePath is null)
        {
            report.Issues.Add(new FileHealthIssue
            {
                Id = "ffprobe_missing",
                Category = "Tool",
                Severity = IssueSeverity.Error,
                Description = "FFprobe not found — cannot analyze media files.",
                IsFixable = false
            });
            return;
        }

        // Run ffprobe to get detailed stream info
        string probeArgs = $"-v error " +
            $"-show_entries format=duration,bit_rate,format_name,format_long_name,nb_streams:" +
            $"stream=codec_type,codec_name,width,height,duration,bit_rate,sample_rate,channels," +
            $"r_frame_rate,avg_frame_rate,field_order,color_space,color_primaries,color_transfer:" +
            $"stream_side_data=rotation " +
            $"-of json \"{filePath}\"";

        // The probe output is JSON on stdout because of "-of json"; a nonzero exit code or empty
        // stdout is treated below as a failed probe.
        var (exitCode, stdout, stderr) = await RunProcessAsync(ffprobePath, probeArgs, 30000, cancellationToken);

        progress?.Report(0.5);

        // Run a deeper decode check to detect corruption
        string ffmpegDecodeArgs = $"-v warning -i \"{filePath}\" -f null -";
        // With "-f null -" ffmpeg decodes every stream and discards the result, so the only output
        // is what "-v warning" lets through on stderr. This run happens even when the probe above
        // failed.
        var (_, _, decodeStderr) = await RunProcessAsync(FindFFmpegPath() ?? ffprobePath, ffmpegDecodeArgs, 30000, cancellationToken);

        progress?.Report(0.65);

        // Parse output
        if (exitCode != 0 || string.IsNullOrWhiteSpace(stdout))
        {
            // The Any check keeps the report at one probe_failed entry even if this method runs
            // again on the same report.
            if (!report.Issues.Any(i => i.Id == "probe_failed"))
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "probe_failed",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "File could not be probed — container may be severely corrupted.",
                    FixDescription = "Attempt to rebuild container by re-encoding the file.",
                    IsFixable = true
                });
            }
        }
        else
        {
            try
            {
                // A parse exception is swallowed, but any issues AnalyzeProbeOutput added before
                // throwing stay in the report.
                AnalyzeProbeOutput(stdout, filePath, report);
            }
            catch
            {
                // Probe parsing is best-effort
            }
        }

        // Analyze decode stderr for runtime issues
        if (!string.IsNullOrWhiteSpace(decodeStderr))
        {
            // Decode warnings are analyzed whether or not the probe succeeded, so a file that
            // ffprobe rejects can still get decode-level issues.
            AnalyzeMediaErrors(decodeStderr, report);
        }

        // Check for MP4 moov atom position and container structure integrity
        if (Mp4FamilyExtensions.Contains(ext))
        {
            // This moov position check runs after both tool runs and only for MP4-family
            // extensions, separately from the moov box walk in AnalyzeMp4Structure.
            await CheckMoovAtomAsync(filePath, report, cancellationToken);
        }

        progress?.Report(0.8);
    }

    /// <summary>
    /// Analyzes MP4/M4A file structure by walking the atom (box) tree.
    /// Validates ftyp placement, moov presence and size, box size sanity,
    /// mvhd timing fields, and track data consistency.
    /// </summary>
    private static void AnalyzeMp4Structure(string filePath, FileHealthReport report)
    {
        try
        {
            // A file under 8 bytes cannot hold one box header, so it returns without adding any
            // issue.
            long totalSize = new FileInfo(filePath).Length;
            if (totalSize < 8)
                return;

            // The stream stays open for the whole method because AnalyzeMoovContents reuses it to
            // read inside the moov box.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            byte[] header = new byte[8];
            bool foundFtyp = false;
            bool foundMoov = false;
            bool foundMdat = false;
            // atomCount counts top-level boxes accepted so far; it also tells whether ftyp came
            // first (count 0) and whether any box was read at all.
            int atomCount = 0;
            const int maxAtomCount = 100; // Safety limit against infinite loops in corrupted files

            // -1 marks that no moov was seen; if the file has several moov boxes, the last one
            // found is the one analyzed.
            long moovOffset = -1;
            long moovSize = 0;

            long offset = 0;
            // Each pass reads the header at offset and then jumps forward by the box size. For
            // example, in a 1000-byte file with ftyp size 24 at offset 0 and mdat size 976 at
            // offset 24, offset reaches 1000 and the loop ends after two boxes.
            while (offset < totalSize && atomCount < maxAtomCount)
            {
                fs.Position = offset;
                int read = fs.Read(header, 0, 8);
                if (read < 8)
                    break;

                // Box sizes are big-endian; the type is decoded as ASCII, so a byte above 0x7F
                // becomes '?' and the type then matches none of the names tested below.
                uint boxSizeRaw = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
                string boxType = Encoding.ASCII.GetString(header, 4, 4);

                long boxSize;

                // Handle extended size (atom size = 1 means the next 8 bytes hold the real size)
                if (boxSizeRaw == 1)
                {
                    // The stream is already past the 8-byte header, so these 8 bytes are the
                    // 64-bit size field that follows it.
                    byte[] extSizeBuf = new byte[8];
                    if (fs.Read(extSizeBuf, 0, 8) < 8)
                        break;
                    // A 64-bit size with its top bit set becomes negative after the cast and is
                    // caught by the 16-byte check below, like any other too-small value.
                    boxSize = (long)BinaryPrimitives.ReadUInt64BigEndian(extSizeBuf);

                    // Validate: extended size must be >= 16 (atom header + extended size field)
                    if (boxSize < 16)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "mp4_box_sizes",
                            Category = "Container",
                            Severity = IssueSeverity.Error,
                            Description = $"MP4 atom '{boxType}' at offset {offset} has invalid extended size.",
                            FixDescription = "Remux the file to rebuild atom structure.",
                            IsFixable = true
                        });
                        // This path adds its issue without the Any check used below, but it also
                        // stops the walk, so this method adds at most one mp4_box_sizes entry.
                        break; // Can't reliably parse further atoms
                    }
                }
                else if (boxSizeRaw == 0)
                {
                    // Size 0 means "extends to end of file" — only valid for the last atom
                    boxSize = totalSize - offset;
                }
                else
                {
                    boxSize = boxSizeRaw;
                }

                // Check that box is large enough and doesn't extend beyond file
                if (boxSize < 8 || offset + boxSize > totalSize)
                {
                    if (!report.Issues.Any(i => i.Id == "mp4_box_sizes"))
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "mp4_box_sizes",
                            Category = "Container",
                            Severity = IssueSeverity.Error,
                            Description = $"MP4 atom '{boxType}' at offset {offset} has size {boxSize} " +
                                          $"which extends beyond file end ({totalSize}).",
                            FixDescription = "Remux the file to rebuild atom structure.",
                            IsFixable = true
                        });
                    }
                    // The found flags cover only boxes before this point, so a moov or mdat that
                    // follows a corrupt box is treated as absent by the checks below.
                    break; // Can't continue parsing past corrupted box
                }

                if (boxType == "ftyp")
                {
                    foundFtyp = true;
                    // atomCount is still 0 for the first box, so any higher count means at least
                    // one other box came before ftyp.
                    if (atomCount > 0)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "mp4_ftyp",
                            Category = "Container",
                            Severity = IssueSeverity.Warning,
                            Description = "MP4 ftyp atom is not the first atom in the file.",
                            FixDescription = "Remux to place ftyp at the beginning.",
                            IsFixable = true
                        });
                    }
                }
                else if (boxType == "moov")
                {
                    foundMoov = true;
                    moovOffset = offset;
                    moovSize = boxSize;
                }
                else if (boxType == "mdat")
                {
                    foundMdat = true;
                }

                atomCount++;
                // boxSize is at least 8 at this point, so offset always moves forward and the loop
                // cannot stall on one box.
                offset += boxSize;
            }

            // Check missing ftyp — only warn if we found other valid atoms
            if (!foundFtyp && atomCount > 0)
            {
                // The Any check skips this when an mp4_ftyp or missing_ftyp entry is already in
                // the report, so the placement warning and this one are not both added.
                if (!report.Issues.Any(i => i.Id == "missing_ftyp" || i.Id == "mp4_ftyp"))
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "mp4_ftyp",
                        Category = "Container",
                        Severity = IssueSeverity.Warning,
                        Description = "MP4 file is missing the ftyp (file type) atom.",
                        FixDescription = "Remux to create a proper MP4 container.",
                        IsFixable = true
                    });
                }
            }

            // Check for moov issues
            if (!foundMoov && foundMdat)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mp4_remove_moov",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "MP4 file has media data (mdat) but no moov atom — media index is missing.",
                    FixDescription = "Cannot recover — media data is unplayable without the moov index.",
                    IsFixable = false
                });
            }
            else if (!foundMoov && !foundMdat && atomCount > 0)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mp4_moov",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "MP4 file has no moov atom — container structure is severely damaged.",
                    FixDescription = "Attempt to rebuild via ffmpeg.",
                    IsFixable = true
                });
            }

            // Check for mdat presence (only error if moov exists but mdat absent)
            if (!foundMdat && foundMoov)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mp4_mdat",
                    Category = "Data",
                    Severity = IssueSeverity.Critical,
                    Description = "MP4 file has a moov atom but no mdat — no actual media data present.",
                    FixDescription = "Cannot recover — no media data in file.",
                    IsFixable = false
                });
            }

            // Analyze moov contents if found
            if (foundMoov && moovOffset >= 0 && moovSize <= 50 * 1024 * 1024) // Cap at 50MB for safety
            {
                // The open stream is passed along, so this call has to stay inside the using scope
                // above.
                AnalyzeMoovContents(fs, moovOffset, moovSize, report);
            }
        }
        catch
        {
            // Structural analysis is best-effort — don't fail the entire repair pipeline
        }
    }

    /// <summary>
    /// Analyzes the contents of a moov atom for common structural issues.
    /// Checks for: mvhd presence and timing fields, trak structure,
    /// stbl (sample table) presence, common MOOV issues.
    /// </summary>
    private static void AnalyzeMoovContents(FileStream fs, long moovStart, long moovSize, FileHealthReport report)
    {
        try
        {
            long moovEnd = moovStart + moovSize;
            // Child boxes start right after the 8-byte moov header and must lie within
            // moovStart..moovEnd.
            long pos = moovStart + 8; // Skip moov header
            bool foundMvhd = false;
            bool foundTrak = false;
            bool foundStbl = false;
            bool foundStsd = false;
            // These flags are filled in by the trak and stbl walkers through ref, and hold for the
            // whole moov rather than for one track.
            bool foundStss = false;

            int boxCount = 0;

            // pos + 8 <= moovEnd requires a full child header inside moov; at most 500 children
            // are examined.
            while (pos + 8 <= moovEnd && boxCount < 500)
            {
                fs.Position = pos;
                byte[] header = new byte[8];
                if (fs.Read(header, 0, 8) < 8)
                    break;

                uint boxSizeRaw = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
                string boxType = Encoding.ASCII.GetString(header, 4, 4);

                long boxSize = boxSizeRaw;
                if (boxSizeRaw == 1)
                {
                    byte[] extSizeBuf = new byte[8];
                    if (fs.Read(extSizeBuf, 0, 8) < 8)
                        break;
                    boxSize = (long)BinaryPrimitives.ReadUInt64BigEndian(extSizeBuf);
                }
                else if (boxSizeRaw == 0)
                {
                    // A child size of 0 takes the rest of the moov box, not the rest of the file.
                    boxSize = moovEnd - pos;
                }

                // Unlike the top-level walk, a malformed child here ends the walk without adding
                // any issue.
                if (boxSize < 8 || pos + boxSize > moovEnd)
                    break;

                if (boxType == "mvhd")
                {
                    foundMvhd = true;
                    // AnalyzeMvhd adds its own zero-timescale issue; foundMvhd only drives the
                    // missing-header report below.
                    AnalyzeMvhd(fs, pos, boxSize, report);
                }
                else if (boxType == "trak")
                {
                    foundTrak = true;
                    // The same ref flags are shared by every trak, so once any track sets one it
                    // stays true for the later tracks.
                    AnalyzeTrakContents(fs, pos, boxSize, report, ref foundStbl, ref foundStsd, ref foundStss);
                }

                boxCount++;
                pos += boxSize;
            }

            // Report missing mvhd
            if (!foundMvhd)
            {
                // The missing-header issue uses the same Id, mp4_timestamps, as the zero-timescale
                // issue in AnalyzeMvhd, so both timing faults appear under one Id.
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mp4_timestamps",
                    Category = "Container",
                    Severity = IssueSeverity.Error,
                    Description = "MP4 moov atom is missing the mvhd (movie header) — no timing metadata.",
                    FixDescription = "Remux or re-encode to rebuild container metadata.",
                    IsFixable = true
                });
            }

            // Report missing stbl inside trak
            if (foundTrak && !foundStbl)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mp4_stbl",
                    Category = "Container",
                    Severity = IssueSeverity.Error,
                    Description = "MP4 track is missing the sample table (stbl) — cannot locate media samples.",
                    FixDescription = "Re-encode the file to rebuild sample tables.",
                    IsFixable = true
                });
            }

            // Report missing stsd
            if (foundStbl && !foundStsd)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mp4_codec_info",
                    Category = "Codec",
                    Severity = IssueSeverity.Error,
                    Description = "MP4 sample table has no sample description (stsd) — codec info is missing.",
                    FixDescription = "Re-encode the file to generate codec info.",
                    IsFixable = true
                });
            }

            // Report missing stss (keyframe index) — Info-level since MP4 can work without it
            if (foundStbl && !foundStss)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mp4_keyframe_index",
                    Category = "Container",
                    Severity = IssueSeverity.Info,
                    Description = "MP4 has no sync sample table (stss) — keyframe index may be missing.",
                    FixDescription = "Re-encode to generate keyframe index.",
                    IsFixable = true
                });
            }
        }
        catch
        {
            // Moov analysis is best-effort
        }
    }

    /// <summary>
    /// Analyzes mvhd (Movie Header Box) fields: timescale, creation/modification timestamps.
    /// </summary>
    private static void AnalyzeMvhd(FileStream fs, long offset, long size, FileHealthReport report)
    {
        try
        {
            // 20 bytes is the 8-byte box header plus version/flags (4) and two 4-byte timestamps,
            // the smallest span that reaches the version 0 timescale offset.
            if (size < 20) // Too small to hold the header, version/flags and timestamps
                return;

            fs.Position = offset + 8;
            // At most 32 bytes after the header are read, enough for the version 1 timescale at
            // bytes 20 to 23; the int cast is within range because moov is capped at 50 MB before
            // this is called.
            byte[] buf = new byte[Math.Min((int)size - 8, 32)];
            fs.Read(buf, 0, buf.Length);

            // Version 0: creation_time at offset 4 (4 bytes), modification_time at 8 (4 bytes)
            // Version 1: creation_time at offset 4 (8 bytes), modification_time at 12 (8 bytes)
            byte version = buf[0];
            // Version 0 skips 4 bytes of version/flags plus two 4-byte timestamps, giving 12; any
            // other version is read as version 1 with 8-byte timestamps, giving 4 + 8 + 8 = 20.
            int tsOffset = version == 0 ? 12 : 20; // Skip version+flags+timestamps

            // For example, a 20-byte mvhd gives a 12-byte buffer, and version 0 would need bytes
            // 12 to 15, so no timescale is checked.
            if (tsOffset + 4 <= buf.Length)
            {
                uint timescale = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(tsOffset, 4));
                if (timescale == 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "mp4_timestamps",
                        Category = "Container",
                        Severity = IssueSeverity.Error,
                        Description = "MP4 movie header has zero timescale — timestamps are invalid.",
                        FixDescription = "Remux or re-encode to fix timing metadata.",
                        IsFixable = true
                    });
                }
            }
        }
        catch
        {
            // mvhd analysis is best-effort
        }
    }

    /// <summary>
    /// Analyzes contents of a trak (Track Box) for sample table presence.
    /// </summary>
    private static void AnalyzeTrakContents(FileStream fs, long trakStart, long trakSize, FileHealthReport report,
        ref bool foundStbl, ref bool foundStsd, ref bool foundStss)
    {
        try
        {
            long trakEnd = trakStart + trakSize;
            long pos = trakStart + 8;
            int boxCount = 0;

            // Each call, including each recursive one, examines up to 200 boxes that must lie
            // fully inside the box it was given.
            while (pos + 8 <= trakEnd && boxCount < 200)
            {
                fs.Position = pos;
                byte[] header = new byte[8];
                if (fs.Read(header, 0, 8) < 8)
                    break;

                uint boxSizeRaw = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
                string boxType = Encoding.ASCII.GetString(header, 4, 4);

                long boxSize = boxSizeRaw;
                if (boxSizeRaw == 1)
                {
                    byte[] extSizeBuf = new byte[8];
                    if (fs.Read(extSizeBuf, 0, 8) < 8)
                        break;
                    boxSize = (long)BinaryPrimitives.ReadUInt64BigEndian(extSizeBuf);
                }
                else if (boxSizeRaw == 0)
                {
                    boxSize = trakEnd - pos;
                }

                if (boxSize < 8 || pos + boxSize > trakEnd)
                    break;

                // The recursion follows the path trak, mdia, minf, stbl; an stbl placed directly
                // in trak or mdia is also accepted.
                if (boxType == "mdia" || boxType == "minf")
                {
                    // Recurse into mdia/minf to find stbl
                    AnalyzeTrakContents(fs, pos, boxSize, report, ref foundStbl, ref foundStsd, ref foundStss);
                }
                else if (boxType == "stbl")
                {
                    foundStbl = true;
                    // Check stbl contents for stsd and stss
                    AnalyzeStblContents(fs, pos, boxSize, ref foundStsd, ref foundStss);
                }

                boxCount++;
                pos += boxSize;
            }
        }
        catch
        {
            // Track analysis is best-effort
        }
    }

    /// <summary>
    /// Checks stbl (Sample Table Box) contents for stsd and stss presence.
    /// </summary>
    private static void AnalyzeStblContents(FileStream fs, long stblStart, long stblSize, ref bool foundStsd, ref bool foundStss)
    {
        try
        {
            long stblEnd = stblStart + stblSize;
            long pos = stblStart + 8;
            int boxCount = 0;

            // Up to 100 children of the sample table are examined; only their type names are
            // checked, not their contents.
            while (pos + 8 <= stblEnd && boxCount < 100)
            {
                fs.Position = pos;
                byte[] header = new byte[8];
                if (fs.Read(header, 0, 8) < 8)
                    break;

                uint boxSizeRaw = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
                string boxType = Encoding.ASCII.GetString(header, 4, 4);

                long boxSize = boxSizeRaw;
                if (boxSizeRaw == 0)
                    boxSize = stblEnd - pos;

                if (boxSize < 8 || pos + boxSize > stblEnd)
                    break;

                if (boxType == "stsd")
                    foundStsd = true;
                if (boxType == "stss")
                    foundStss = true;

                boxCount++;
                pos += boxSize;
            }
        }
        catch
        {
            // stbl analysis is best-effort
        }
    }

    /// <summary>
    /// Analyzes MP3 file structure: ID3v2/ID3v1 tags, MPEG frame headers,
    /// frame consistency (sync words, bitrate validity, sample rate validity),
    /// and gap/junk data detection.
    /// </summary>
    private static void AnalyzeMp3Structure(string filePath, FileHealthReport report)
    {
        try
        {
            long totalSize = new FileInfo(filePath).Length;
            // Below 10 bytes there is no room for an ID3v2 header, so no MP3 checks run.
            if (totalSize < 10)
                return;

            // Read the beginning of the file for ID3v2 and initial frame data
            const int initialReadSize = 65536;
            // The whole analysis works on at most the first 65,536 bytes; anything later in the
            // file is only reached by the ID3v1 read.
            int readSize = (int)Math.Min(initialReadSize, totalSize);
            byte[] buf = new byte[readSize];

            // Also read ID3v1 tag at the end if file is large enough
            byte[]? id3v1Buf = null;
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fs.Read(buf, 0, readSize);

                // Files of 10 to 127 bytes skip the ID3v1 read, leaving id3v1Buf null so Step 1b
                // is skipped.
                if (totalSize >= 128)
                {
                    id3v1Buf = new byte[128];
                    fs.Seek(-128, SeekOrigin.End);
                    fs.Read(id3v1Buf, 0, 128);
                }
            }

            // Step 1: Check ID3v2 header
            int audioDataStart = 0;
            if (buf[0] == 0x49 && buf[1] == 0x44 && buf[2] == 0x33) // "ID3"
            {
                // This always holds, because totalSize >= 10 makes readSize at least 10.
                if (buf.Length >= 10)
                {
                    byte version = buf[3];
                    byte revision = buf[4];

                    // Byte 3 is the ID3v2 major version; values 2, 3 and 4 pass without a warning.
                    if (version > 4)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "mp3_id3_header",
                            Category = "Metadata",
                            Severity = IssueSeverity.Warning,
                            Description = $"ID3v2 tag has unrecognized version 2.{version}.{revision}.",
                            FixDescription = "Strip ID3v2 header and re-encode.",
                            IsFixable = true
                        });
                    }

                    // Check for syncsafe issues: size bytes should have MSB cleared (bits 7,15,23,31 = 0)
                    bool hasNonSyncsafe = (buf[6] & 0x80) != 0 || (buf[7] & 0x80) != 0 ||
                                          (buf[8] & 0x80) != 0 || (buf[9] & 0x80) != 0;
                    // If any size byte has its high bit set, the size is not decoded and
                    // audioDataStart stays 0, so the frame scan starts at the tag header itself.
                    if (hasNonSyncsafe)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "mp3_id3_header",
                            Category = "Metadata",
                            Severity = IssueSeverity.Error,
                            Description = "ID3v2 tag size field is corrupted (non-syncsafe bytes).",
                            FixDescription = "Strip the corrupted ID3v2 header and re-encode.",
                            IsFixable = true
                        });
                    }
                    else
                    {
                        // Calculate tag size from syncsafe integer
                        int tagSize = (buf[6] << 21) | (buf[7] << 14) | (buf[8] << 7) | buf[9];
                        // Each size byte contributes 7 bits. For example, size bytes 00 00 02 01
                        // give (2 << 7) | 1 = 257, plus the 10-byte header gives 267, so audio
                        // scanning starts at offset 267.
                        tagSize += 10; // Include header

                        // An oversized tag leaves audioDataStart at 0, so the frame scan and later
                        // steps start from the beginning of the file.
                        if (tagSize > totalSize)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "mp3_id3_header",
                                Category = "Metadata",
                                Severity = IssueSeverity.Error,
                                Description = $"ID3v2 tag claims size {tagSize} bytes which exceeds file size ({totalSize}).",
                                FixDescription = "Strip the corrupted ID3v2 header and re-encode.",
                                IsFixable = true
                            });
                        }
                        else
                        {
                            audioDataStart = tagSize;
                        }
                    }
                }
            }

            // Step 1b: Check ID3v1 tag
            if (id3v1Buf is not null && id3v1Buf[0] == 0x54 && id3v1Buf[1] == 0x41 && id3v1Buf[2] == 0x47) // "TAG"
            {
                // Check for obviously corrupted ID3v1 fields
                bool hasCorruptedFields = false;
                // Bytes 3 to 32 are the 30 bytes right after "TAG", the title field of the ID3v1
                // layout; the later fields are not checked.
                for (int i = 3; i < 33 && i < id3v1Buf.Length; i++)
                {
                    // Zero bytes pass as padding; any other byte outside printable ASCII 0x20 to
                    // 0x7E marks the tag as corrupted.
                    if (id3v1Buf[i] != 0 && (id3v1Buf[i] < 0x20 || id3v1Buf[i] > 0x7E))
                    {
                        hasCorruptedFields = true;
                        break;
                    }
                }

                if (hasCorruptedFields)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "mp3_id3v1_tag",
                        Category = "Metadata",
                        Severity = IssueSeverity.Info,
                        Description = "ID3v1 tag contains non-printable characters — may be corrupted.",
                        FixDescription = "Strip the ID3v1 tag during re-encode.",
                        IsFixable = true
                    });
                }
            }

            // Step 2: Find MPEG frame sync words and analyze headers
            int validFrames = 0;
            int frameGaps = 0;
            int lastValidFramePos = -1;
            // Clamping to readSize - 4 covers tags that end past the buffer: a 100,000-byte tag
            // gives 65,532, scanStart equals scanLimit, and no frames are scanned.
            int actualReadEnd = Math.Min(audioDataStart, readSize - 4);
            int scanStart = actualReadEnd;
            int scanLimit = readSize - 4;

            // The scan moves one byte at a time even after a valid header, so sync-like bytes
            // inside frame data are also tested as candidates; pos < readSize - 4 keeps pos + 1
            // and pos + 2 inside the buffer.
            for (int pos = scanStart; pos < scanLimit; pos++)
            {
                // Check for sync word: 0xFF followed by a byte with the top three bits set
                if (buf[pos] == 0xFF && (buf[pos + 1] & 0xE0) == 0xE0)
                {
                    byte headerByte1 = buf[pos + 1];
                    byte headerByte2 = buf[pos + 2];

                    // In MPEG audio headers the version field is 3 for MPEG 1, 2 for MPEG 2, 0 for
                    // MPEG 2.5 and 1 reserved; the layer field is 3 for Layer I, 2 for Layer II, 1
                    // for Layer III and 0 reserved.
                    int mpegVersion = (headerByte1 >> 3) & 0x03;  // bits 4,3 of byte1
                    int layer = (headerByte1 >> 1) & 0x03;        // bits 2,1 of byte1
                    int bitrateIndex = (headerByte2 >> 4) & 0x0F;
                    int sampleRateIndex = (headerByte2 >> 2) & 0x03;
                    int paddingBit = (headerByte2 >> 1) & 0x01;

                    // Validate: version 1 (reserved), layer 0 (reserved index)
                    bool versionValid = mpegVersion != 1;
                    bool layerValid = layer != 0;
                    // Index 0 (free format) is rejected as well as 15, but only 15 produces an
                    // issue below.
                    bool bitrateValid = bitrateIndex != 0 && bitrateIndex != 15;
                    bool srValid = sampleRateIndex <= 2;

                    if (!versionValid || !layerValid || !bitrateValid || !srValid)
                    {
                        // An issue is added for every candidate with index 15, not once per file,
                        // so a run of such bytes can add several mp3_bitrate_fields entries.
                        if (bitrateIndex == 15)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "mp3_bitrate_fields",
                                Category = "Data",
                                Severity = IssueSeverity.Warning,
                                Description = "MP3 frame uses reserved bitrate index (0xF).",
                                FixDescription = "Re-encode to fix frame headers.",
                                IsFixable = true
                            });
                        }
                        continue; // Move to next byte - this may be a false sync
                    }

                    // Valid frame header found
                    validFrames++;

                    // Calculate frame length
                    int bitrate = GetMp3Bitrate(mpegVersion, layer, bitrateIndex);
                    // Bitrate is in kbps and sample rate in Hz; either helper returns 0 for an
                    // index it cannot map, which skips the length and gap logic but still counts
                    // the frame as valid.
                    int samplingRate = GetMp3SampleRate(mpegVersion, sampleRateIndex);

                    if (bitrate > 0 && samplingRate > 0)
                    {
                        int frameLength;
                        if (layer == 1) // Layer III
                        {
                            // Frame length in bytes is 144 (72 for MPEG 2 and 2.5) × bitrate in
                            // bits per second ÷ sample
                            // rate, plus one padding byte. For example, 128 kbps at 44100 Hz gives
                            // 144 × 128000 ÷ 44100 = 417 after integer division, or 418 with
                            // padding. The kbps value is multiplied by 1000 before dividing.
                            frameLength = ((mpegVersion == 3 ? 144 : 72) * bitrate * 1000 / samplingRate) + paddingBit;
                        }
                        else if (layer == 2) // Layer II
                        {
                            // For example, 192 kbps at 48000 Hz gives 144 × 192000 ÷ 48000 = 576
                            // bytes, or 577 with padding.
                            frameLength = (144 * bitrate * 1000 / samplingRate) + paddingBit;
                        }
                        else // Layer I
                        {
                            frameLength = ((12 * bitrate * 1000 / samplingRate) + paddingBit) * 4;
                        }

                        if (frameLength > 0)
                        {
                            int nextFramePos = pos + frameLength;

                            // A frame that doesn't start where the previous one ended indicates a gap
                            if (lastValidFramePos >= 0 && pos != lastValidFramePos)
                                frameGaps++;
                            // lastValidFramePos holds where the next frame should begin. For
                            // example, a 418-byte frame at 0 sets it to 418, and a next header
                            // found at 430 counts as one gap.
                            lastValidFramePos = nextFramePos;

                            // Verify next frame sync is at expected position
                            if (nextFramePos < readSize - 1)
                            {
                                // nextFramePos < readSize - 1 keeps both bytes read here inside
                                // the buffer; a predicted start past the buffer is not checked.
                                if (buf[nextFramePos] != 0xFF || (buf[nextFramePos + 1] & 0xE0) != 0xE0)
                                {
                                    // Next frame doesn't align — potential gap
                                    if (validFrames > 2) // Not at the very start
                                        frameGaps++;
                                }
                            }
                        }
                    }

                    // If we've validated enough frames, we can stop early
                    if (validFrames >= 10)
                        break;
                }
            }

            // The second condition needs at least 100 scanned bytes: a 267-byte tag in a 64 KB
            // buffer with only two valid headers is reported, but a tag filling the buffer is not.
            if (validFrames < 3 && audioDataStart < readSize - 100)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mp3_frame_headers",
                    Category = "Data",
                    Severity = IssueSeverity.Error,
                    Description = $"Only {validFrames} valid MP3 frame sync(s) found in the first 64KB — file may not contain valid MP3 data.",
                    FixDescription = "Attempt to re-encode with ffmpeg.",
                    IsFixable = true
                });
            }

            // Gaps from both sources above add to the same counter, so one misalignment can count
            // twice toward the threshold of 3.
            if (frameGaps >= 3)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mp3_audio_gap",
                    Category = "Data",
                    Severity = IssueSeverity.Warning,
                    Description = "Gaps or junk data detected between MP3 frames.",
                    FixDescription = "Re-encode to produce clean continuous frames.",
                    IsFixable = true
                });
            }

            // Step 3: Check Xing/LAME VBR header
            if (validFrames >= 1 && actualReadEnd < readSize - 40)
            {
                bool hasXing = false;
                bool hasCorruptedVBR = false;

                // The VBR search starts at the end of the ID3v2 tag, not at the first frame found,
                // and covers at most 512 positions; pos < readSize - 4 means each slice is four
                // characters long.
                for (int pos = actualReadEnd; pos < Math.Min(readSize - 4, actualReadEnd + 512); pos++)
                {
                    string tag = Encoding.ASCII.GetString(buf, pos, Math.Min(4, readSize - pos));
                    if (tag.StartsWith("Xing") || tag.StartsWith("Info"))
                    {
                        hasXing = true;

                        // Check the Xing header fields
                        if (pos + 8 < readSize)
                        {
                            // The flags are a big-endian 32-bit value right after the
                            // four-character tag; the optional fields follow in flag order, so
                            // fieldPos only moves past the frame count when that field is present.
                            int flags = (buf[pos + 4] << 24) | (buf[pos + 5] << 16) | (buf[pos + 6] << 8) | buf[pos + 7];
                            int fieldPos = pos + 8;

                            // Verify "Frames" count if present (bit 0)
                            if ((flags & 0x01) != 0 && fieldPos + 4 <= readSize)
                            {
                                int frameCount = (buf[fieldPos] << 24) | (buf[fieldPos + 1] << 16) |
                                                 (buf[fieldPos + 2] << 8) | buf[fieldPos + 3];
                                // Frame count of 0 with actual valid frames means Xing is stale/corrupted
                                if (frameCount == 0)
                                    hasCorruptedVBR = true;
                                fieldPos += 4;
                            }
                            // Verify "Bytes" count if present (bit 1)
                            if ((flags & 0x02) != 0 && fieldPos + 4 <= readSize)
                            {
                                // The byte count is read at fieldPos, which already skipped the
                                // frame count if bit 0 was set.
                                int bytesField = (buf[fieldPos] << 24) | (buf[fieldPos + 1] << 16) |
                                                 (buf[fieldPos + 2] << 8) | buf[fieldPos + 3];
                                if (bytesField == 0)
                                    hasCorruptedVBR = true;
                            }
                        }
                        // Only the first Xing or Info match is checked; later headers in the
                        // window are ignored.
                        break;
                    }
                    else if (tag.StartsWith("VBRI"))
                    {
                        hasXing = true;

                        // VBRI header: version field at offset 4-5
                        if (pos + 10 < readSize)
                        {
                            // The VBRI version is a big-endian 16-bit value right after the tag; a
                            // value above 2 is treated as corrupted.
                            int vbriVersion = (buf[pos + 4] << 8) | buf[pos + 5];
                            if (vbriVersion > 2)
                                hasCorruptedVBR = true;
                        }
                        break;
                    }
                }

                // hasCorruptedVBR is only set after a header was found, so this amounts to a
                // corrupted header being present.
                if (hasXing && hasCorruptedVBR)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "mp3_vbr_header",
                        Category = "Metadata",
                        Severity = IssueSeverity.Warning,
                        Description = "VBR (Xing/VBRI) header is present but contains invalid values (zero frames/bytes).",
                        FixDescription = "Re-encode to rebuild the VBR header.",
                        IsFixable = true
                    });
                }
            }

            // Step 4: Check for zeroed-out frame side information
            // MP3 frames contain a side information block after the header
            // If these bytes are all zeros, the frame data is corrupted
            if (validFrames >= 1 && actualReadEnd < readSize - 40)
            {
                int sampleZeroFrames = 0;

                // Stopping before readSize - 36 leaves room for the 4-byte header plus the largest
                // side info of 32 bytes; the scan covers at most 4096 bytes after the tag.
                for (int pos = actualReadEnd; pos < Math.Min(readSize - 36, actualReadEnd + 4096); pos++)
                {
                    if (buf[pos] == 0xFF && (buf[pos + 1] & 0xE0) == 0xE0)
                    {
                        byte hb1 = buf[pos + 1];
                        int mv = (hb1 >> 3) & 0x03;
                        int ly = (hb1 >> 1) & 0x03;

                        // Only the reserved version and layer values are rejected here; bitrate
                        // and sample rate are not checked in this step.
                        if (mv != 1 && ly != 0)
                        {
                            // Side info follows the 4-byte frame header
                            int channelMode = (buf[pos + 3] >> 6) & 0x03;
                            // Bits 7 and 6 of header byte 3 are the channel mode, where 3 means
                            // single channel; MPEG 1 uses 17 bytes mono or 32 stereo, and MPEG 2
                            // and 2.5 use 9 or 17.
                            int sideInfoSize = mv == 3 ? (channelMode == 3 ? 17 : 32)
                                                      : (channelMode == 3 ? 9 : 17);

                            if (pos + 4 + sideInfoSize > readSize)
                                break;

                            bool allZero = true;
                            for (int j = 0; j < sideInfoSize; j++)
                            {
                                if (buf[pos + 4 + j] != 0)
                                {
                                    allZero = false;
                                    break;
                                }
                            }

                            // A block counts only if every one of its side-info bytes is zero.
                            if (allZero)
                                sampleZeroFrames++;

                            // If we've seen enough zero side-info frames, report
                            if (sampleZeroFrames >= 2 || (sampleZeroFrames == 0 && pos > actualReadEnd + 2048))
                                break; // Sufficient evidence
                        }
                    }
                }

                // Two zeroed side-info blocks in the scanned window are enough to raise this
                // error.
                if (sampleZeroFrames >= 2)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "mp3_side_information",
                        Category = "Data",
                        Severity = IssueSeverity.Error,
                        Description = $"MP3 frame side information is zeroed out — audio data cannot be decoded correctly.",
                        FixDescription = "Re-encode the MP3 to regenerate frame side information.",
                        IsFixable = true
                    });
                }
            }
        }
        catch
        {
            // MP3 structural analysis is best-effort
        }
    }

    /// <summary>
    /// Gets MP3 bitrate in kbps from the bitrate table.
    /// </summary>
    private static int GetMp3Bitrate(int mpegVersion, int layer, int bitrateIndex)
    {
        // Indexes 0 and 15 have no bitrate, so 0 is returned and the caller skips the frame length
        // calculation.
        if (bitrateIndex < 1 || bitrateIndex > 14)
            return 0;

        int tableIndex;
        if (mpegVersion == 3) // MPEG Version 1
        {
            tableIndex = layer switch
            {
                3 => 0, // Layer 1
                2 => 1, // Layer 2
                _ => 2  // Layer 3
            };
        }
        else // MPEG Version 2 or 2.5
        {
            tableIndex = layer switch
            {
                3 => 3, // Layer 1
                2 => 4, // Layer 2 or 3
                1 => 4, // Layer 2 or 3
                _ => 4
            };
        }

        // The table is indexed as [row, bitrate index], so the index from the header is used
        // directly as the column.
        return Mp3BitrateTable[tableIndex, bitrateIndex];
    }

    /// <summary>
    /// Gets MP3 sample rate in Hz from the sample rate table.
    /// </summary>
    private static int GetMp3SampleRate(int mpegVersion, int sampleRateIndex)
    {
        // Index 3 has no sample rate, so 0 is returned.
        if (sampleRateIndex > 2)
            return 0;

        // The column is 0 for MPEG 1, 1 for MPEG 2, and 2 for every other version value; the
        // reserved value 1 would land on column 2, but callers reject it first.
        int tableIndex = mpegVersion switch
        {
            3 => 0, // MPEG 1
            2 => 1, // MPEG 2
            _ => 2  // MPEG 2.5
        };

        // This table is indexed with the sample rate index as the row and the version as the
        // column, the reverse of the row and column order used for Mp3BitrateTable.
        return Mp3SampleRateTable[sampleRateIndex, tableIndex];
    }
}
