/*
 * Checks audio files for damage in their container and frame structure, and repairs audio files
 * with FFmpeg. Each analyzer opens the file read-only with sharing and parses raw bytes: Ogg
 * pages, ADTS frames, or MP3 frame headers with any Xing/Info or VBRI header. Each adds
 * FileHealthIssue entries with fixed Ids to the shared report and swallows every exception, so a
 * failed probe adds nothing instead of aborting. The repair entry point takes an issue list and
 * picks a format routine from the output extension. That routine writes through a temporary file,
 * which the entry point deletes afterwards. Repair routines choose FFmpeg arguments by matching
 * issue Ids as literal strings, so an Id must be spelled the same where it is produced and where
 * it is matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Modules
{
    public static partial class FileRepairProcessor
    {
        /// <summary>
        /// Analyzes Ogg container structure for page-level issues
        /// including capture patterns, CRC errors, page sequence, and codec identification.
        /// </summary>
        private static void AnalyzeOggStructure(string filePath, FileHealthReport report)
        {
            // Walks the file page by page from offset 0 using the Ogg page layout: 27 fixed header
            // bytes, a segment table of buf[26] lacing values, then a payload whose length is the
            // sum of those values. Findings are kept in counters and reported after the loop, so a
            // page that breaks the walk still lets the CRC and sequence totals be reported.
            try
            {
                var fileInfo = new FileInfo(filePath);
                long fileSize = fileInfo.Length;
                // 27 bytes is one bare page header, so a shorter file cannot hold a page and
                // nothing is reported.
                if (fileSize < 27) return;

                // FileShare.ReadWrite lets the analysis open a file that another process still
                // holds open for writing.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var buf = new byte[27];
                if (fs.Read(buf, 0, 27) < 27) return;

                // The decoded text is used only for the comparison and for quoting the bytes found
                // in the message.
                string firstBytes = System.Text.Encoding.ASCII.GetString(buf, 0, 4);
                if (firstBytes != "OggS")
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "ogg_capture_pattern",
                        Category = "Container",
                        Severity = IssueSeverity.Critical,
                        Description = $"File does not start with OggS capture pattern (found '{firstBytes}').",
                        FixDescription = "Re-encode to create a valid Ogg container.",
                        IsFixable = true
                    });
                    // Without the capture pattern at offset 0 the page walk has no starting point,
                    // so this critical issue is the only finding.
                    return;
                }

                // pageOffset always holds the start of the page being parsed. lastSeq and
                // firstPage let each page's sequence number be compared with that of the page
                // before it.
                long pageOffset = 0;
                int pageCount = 0;
                int seqGaps = 0;
                int crcErrors = 0;
                uint lastSeq = 0;
                bool firstPage = true;
                bool hasCodecHeader = false;

                // The 10000-page cap bounds the work on long files. Pages after that go unchecked.
                while (pageOffset + 27 <= fileSize && pageCount < 10000)
                {
                    // An explicit seek is needed because the CRC and codec steps below move the
                    // stream position inside the page.
                    fs.Position = pageOffset;
                    if (fs.Read(buf, 0, 27) < 27) break;

                    if (buf[0] != 'O' || buf[1] != 'g' || buf[2] != 'g' || buf[3] != 'S')
                    {
                        // Lost sync is reported only after at least one page has been accepted.
                        // The loop stops either way, because the next page boundary cannot be
                        // found.
                        if (pageCount > 0)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "ogg_page_sync_lost",
                                Category = "Data",
                                Severity = IssueSeverity.Error,
                                Description = $"Ogg page sync lost at offset {pageOffset} after {pageCount} valid pages.",
                                FixDescription = "Remux via FFmpeg to rebuild Ogg pages.",
                                IsFixable = true
                            });
                        }
                        break;
                    }

                    byte version = buf[4];
                    // Byte 4 is the stream structure version, which is 0 in valid Ogg pages. A
                    // non-zero value is flagged for each such page, but parsing continues.
                    if (version != 0)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "ogg_version",
                            Category = "Container",
                            Severity = IssueSeverity.Warning,
                            Description = $"Ogg page at offset {pageOffset} has unsupported version ({version}).",
                            FixDescription = "Remux to correct Ogg version.",
                            IsFixable = true
                        });
                    }

                    // Bytes 18–21 hold the page sequence number and bytes 22–25 the stored CRC,
                    // both little-endian. The header type, granule position and serial number in
                    // bytes 5–17 are not examined.
                    uint sequenceNumber = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(18, 4));
                    uint checksum = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(22, 4));
                    byte numSegments = buf[26];

                    // Example: after page 4, a page numbered 6 counts one gap. A page numbered 0
                    // is never counted, and it resets lastSeq, so the next page is expected to be
                    // 1.
                    if (!firstPage && sequenceNumber != lastSeq + 1)
                    {
                        if (sequenceNumber != 0)
                            seqGaps++;
                    }
                    lastSeq = sequenceNumber;
                    firstPage = false;

                    // Stops silently when even the segment table runs past the end of the file.
                    if (pageOffset + 27 + numSegments > fileSize) break;

                    var segTable = new byte[numSegments];
                    // The stream already sits just after the 27-byte header, so this read returns
                    // the segment table directly.
                    fs.Read(segTable, 0, numSegments);
                    int payloadLen = 0;
                    // Each lacing value is 0–255, so a payload is at most 65025 bytes. Example:
                    // the table [255, 255, 10] gives 520 bytes, and the next page starts 27 + 3 +
                    // 520 = 550 bytes later.
                    for (int s = 0; s < numSegments; s++) payloadLen += segTable[s];

                    long nextPageOffset = pageOffset + 27 + numSegments + payloadLen;
                    if (nextPageOffset > fileSize)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "ogg_page_truncated",
                            Category = "Data",
                            Severity = IssueSeverity.Error,
                            Description = $"Ogg page {pageCount} at offset {pageOffset} extends beyond file end (page end {nextPageOffset} > file size {fileSize}).",
                            FixDescription = "Remux to rebuild Ogg pages, discarding truncated data.",
                            IsFixable = true
                        });
                        // A truncated page ends the walk, because no later page boundary can be
                        // computed.
                        break;
                    }

                    // CRC validation only on first few pages (performance)
                    if (pageCount < 5)
                    {
                        // The CRC covers the whole page (header, segment table and payload), so
                        // the page is read again from its start.
                        int headerPayloadSize = 27 + numSegments + payloadLen;
                        var pageBuffer = new byte[headerPayloadSize];
                        fs.Position = pageOffset;
                        if (fs.Read(pageBuffer, 0, headerPayloadSize) == headerPayloadSize)
                        {
                            // Ogg computes the checksum with its own field set to zero, so bytes
                            // 22–25 are cleared in the copy before hashing. checksum already holds
                            // the stored value for the comparison.
                            pageBuffer[22] = 0; pageBuffer[23] = 0; pageBuffer[24] = 0; pageBuffer[25] = 0;
                            uint computed = OggCrc32(pageBuffer, headerPayloadSize);
                            if (computed != checksum) crcErrors++;
                        }
                    }

                    // Codec identification
                    if (pageCount == 0 && payloadLen >= 8)
                    {
                        // Only the first page's payload is inspected, because the codec
                        // identification packet begins the first page of a logical stream. At most
                        // 64 bytes are read.
                        long payloadOffset = pageOffset + 27 + numSegments;
                        var sig = new byte[Math.Min(payloadLen, 64)];
                        fs.Position = payloadOffset;
                        fs.Read(sig, 0, sig.Length);

                        // Vorbis identification header
                        if (sig.Length >= 7 && sig[0] == 0x01 &&
                            System.Text.Encoding.ASCII.GetString(sig, 1, 6) == "vorbis")
                            hasCodecHeader = true;
                        // Opus identification header
                        else if (sig.Length >= 8 &&
                                 System.Text.Encoding.ASCII.GetString(sig, 0, 8) == "OpusHead")
                            hasCodecHeader = true;
                        // FLAC in Ogg
                        else if (sig.Length >= 5 && sig[0] == 0x7F &&
                                 System.Text.Encoding.ASCII.GetString(sig, 1, 4) == "FLAC")
                            hasCodecHeader = true;

                        // A first payload of 8 or more bytes without one of the three signatures
                        // gives a warning. A first payload shorter than 8 bytes skips this check
                        // entirely.
                        if (!hasCodecHeader)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "ogg_codec_unknown",
                                Category = "Codec",
                                Severity = IssueSeverity.Warning,
                                Description = "Could not identify audio codec from Ogg identification header.",
                                FixDescription = "Re-encode to create a valid Ogg file.",
                                IsFixable = true
                            });
                        }
                    }

                    // The walk advances by the computed page length instead of searching for the
                    // next OggS. A wrong segment table therefore shows up as lost sync on the next
                    // pass.
                    pageOffset = nextPageOffset;
                    pageCount++;
                }

                // Three or more mismatches make this an Error. Only pages 0–4 are checked, so
                // crcErrors is at most 5, and the message divides by min(pageCount, 5).
                if (crcErrors > 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "ogg_crc_errors",
                        Category = "Data",
                        Severity = crcErrors > 2 ? IssueSeverity.Error : IssueSeverity.Warning,
                        Description = $"CRC32 checksum mismatch on {crcErrors} of the first {Math.Min(pageCount, 5)} Ogg pages — data may be corrupted.",
                        FixDescription = "Re-encode to rebuild all Ogg pages with correct checksums.",
                        IsFixable = true
                    });
                }

                // One to three gaps stay a Warning; four or more are an Error.
                if (seqGaps > 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "ogg_sequence_gaps",
                        Category = "Container",
                        Severity = seqGaps > 3 ? IssueSeverity.Error : IssueSeverity.Warning,
                        Description = $"Detected {seqGaps} page sequence number gap(s) — Ogg pages may have been lost or reordered.",
                        FixDescription = "Remux to rebuild Ogg page sequence.",
                        IsFixable = true
                    });
                }

                // This happens when the first page's segment table or payload runs past the end of
                // the file. A truncated first page then reports both ogg_page_truncated and this
                // issue.
                if (pageCount == 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "ogg_no_pages",
                        Category = "Container",
                        Severity = IssueSeverity.Critical,
                        Description = "No valid Ogg pages found in the file.",
                        FixDescription = "Re-encode from scratch.",
                        IsFixable = true
                    });
                }
            }
            catch (Exception)
            {
                // Non-critical diagnostic
            }
        }

        /// <summary>
        /// Builds the 256-entry lookup table for the MSB-first CRC-32 with polynomial 0x04C11DB7
        /// that Ogg uses. Each entry starts as the byte value shifted into the top 8 bits, then
        /// goes through eight rounds of shift-left with a conditional XOR. This lets OggCrc32
        /// handle a whole byte per step, with no bit reflection.
        /// </summary>
        private static uint[] BuildOggCrcTable()
        {
            const uint poly = 0x04C11DB7;
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint r = i << 24;
                for (int j = 0; j < 8; j++)
                {
                    if ((r & 0x80000000) != 0)
                        r = (r << 1) ^ poly;
                    else
                        r <<= 1;
                }
                table[i] = r;
            }
            return table;
        }

        /// <summary>
        /// Computes the Ogg page CRC over the first length bytes of data, starting from 0 with no
        /// final XOR. Each step XORs the incoming byte with the top byte of the running CRC to pick
        /// a table entry, then shifts the CRC left by 8 and XORs that entry in. It reads
        /// OggCrcTable, and the caller must zero the page's checksum field first.
        /// </summary>
        private static uint OggCrc32(byte[] data, int length)
        {
            uint crc = 0;
            for (int i = 0; i < length; i++)
            {
                var idx = unchecked((int)((crc >> 24) & 0xFF) ^ data[i]);
                crc = unchecked((crc << 8) ^ OggCrcTable[idx]);
            }
            return crc;
        }

        /// <summary>
        /// Analyzes ADTS raw AAC stream structure — sync words,
        /// frame lengths, profile consistency, and frame count validation.
        /// </summary>
        private static void AnalyzeAacStructure(string filePath, FileHealthReport report)
        {
            // Reads at most the first 64 KB into memory and scans it for ADTS frames, jumping from
            // each header to the next by the frame's declared length. Scanning stops after 50
            // valid frames, so the counts describe the start of the file only.
            try
            {
                var fileInfo = new FileInfo(filePath);
                long fileSize = fileInfo.Length;
                if (fileSize < 7) return;

                // Example: a 10 MB file gives a 65536-byte sample, while a 3000-byte file is read
                // whole.
                int sampleSize = (int)Math.Min(65536, fileSize);
                var sample = new byte[sampleSize];
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Read(sample, 0, sampleSize);
                }

                int offset = 0;

                // Check for ID3 tag at start
                if (sampleSize >= 10 && sample[0] == 'I' && sample[1] == 'D' && sample[2] == '3')
                {
                    // ID3 v2.x tag—skip it
                    if ((sample[6] & 0x80) == 0 && (sample[7] & 0x80) == 0 &&
                        (sample[8] & 0x80) == 0 && (sample[9] & 0x80) == 0)
                    {
                        // The ID3v2 size is a syncsafe integer of four 7-bit bytes and excludes
                        // the 10-byte tag header. Example: bytes 00 00 02 01 give (2 << 7) | 1 =
                        // 257, so audio starts at offset 267.
                        int sz = (sample[6] & 0x7F) << 21 | (sample[7] & 0x7F) << 14 |
                                 (sample[8] & 0x7F) << 7 | (sample[9] & 0x7F);
                        offset = 10 + sz;
                        // A tag that reaches past the 64 KB sample leaves no audio to scan, so the
                        // method ends with no findings.
                        if (offset >= sampleSize) return;
                    }
                }

                int validFrames = 0;
                int invalidFrames = 0;
                int inconsistentFrameLengths = 0;
                // i always points at a candidate header. Once validFrames reaches 50, the loop
                // ends.
                int i = offset;
                while (i + 7 <= sampleSize && validFrames < 50)
                {
                    // The ADTS sync word is 12 set bits: 0xFF, then a byte whose high nibble is
                    // 0xF.
                    if (sample[i] != 0xFF || (sample[i + 1] & 0xF0) != 0xF0)
                    {
                        // Before the first valid frame, junk is skipped one byte at a time and not
                        // counted as invalid. After more than 4096 bytes past the tag, the search
                        // gives up with aac_no_sync.
                        if (validFrames == 0)
                        {
                            i++;
                            if (i - offset > 4096)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "aac_no_sync",
                                    Category = "Data",
                                    Severity = IssueSeverity.Error,
                                    Description = "No ADTS sync word found in the first 4KB of audio data.",
                                    FixDescription = "Re-encode to create valid ADTS frames.",
                                    IsFixable = true
                                });
                                break;
                            }
                            continue;
                        }
                        // After frames have been found, each non-sync byte counts as one invalid
                        // frame. A damaged region of N bytes can therefore add up to N to
                        // invalidFrames.
                        invalidFrames++;
                        i++;
                        continue;
                    }

                    // Reads the four bits at positions 2–5 of the third header byte. Values 13–15
                    // reject the candidate header.
                    int profile = (sample[i + 2] >> 2) & 0x0F;
                    if (profile > 12)
                    {
                        invalidFrames++;
                        i++;
                        continue;
                    }

                    // The 13-bit frame length, header included, spans the low 2 bits of byte 3,
                    // all of byte 4 and the top 3 bits of byte 5. Example: bytes 0x00, 0x2E, 0x80
                    // give (46 << 3) | 4 = 372 bytes.
                    int frameLen = ((sample[i + 3] & 0x03) << 11) | (sample[i + 4] << 3) | ((sample[i + 5] >> 5) & 0x07);
                    // Seven bytes is the smallest ADTS header, so a shorter length cannot describe
                    // a frame.
                    if (frameLen < 7)
                    {
                        invalidFrames++;
                        i++;
                        continue;
                    }

                    validFrames++;

                    int frameEnd = i + frameLen;
                    // The next header is checked only when both of its sync bytes lie inside the
                    // sample. A frame that runs past the sample end is accepted without this
                    // check.
                    if (frameEnd + 2 <= sampleSize)
                    {
                        if (sample[frameEnd] != 0xFF || (sample[frameEnd + 1] & 0xF0) != 0xF0)
                        {
                            inconsistentFrameLengths++;
                        }
                    }
                    // Jumps to the declared end even when no sync was found there. A wrong length
                    // then lands inside data, and the byte-by-byte resync counts invalid frames.
                    i = frameEnd;
                }

                // aac_no_adts_frames also covers a scan that ran out of sample before 4096 bytes
                // had been skipped, so no aac_no_sync was added.
                if (validFrames == 0)
                {
                    // Already reported above if sync not found in first 4KB
                    if (!report.Issues.Any(i => i.Id == "aac_no_sync"))
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "aac_no_adts_frames",
                            Category = "Data",
                            Severity = IssueSeverity.Error,
                            Description = "No valid ADTS frames found — file may not contain raw AAC audio or may use a non-ADTS container.",
                            FixDescription = "Re-encode to create valid AAC ADTS frames.",
                            IsFixable = true
                        });
                    }
                }

                // More invalid than valid frames is an Error, and any smaller non-zero count is a
                // Warning. Both branches use the same Id, so at most one aac_frame_errors entry is
                // added. Example: 10 invalid against 8 valid is an Error; 3 against 8 is a
                // Warning.
                if (invalidFrames > validFrames && validFrames > 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "aac_frame_errors",
                        Category = "Data",
                        Severity = IssueSeverity.Error,
                        Description = $"Found {invalidFrames} invalid ADTS frames vs {validFrames} valid — significant corruption detected.",
                        FixDescription = "Re-encode to rebuild AAC frames.",
                        IsFixable = true
                    });
                }
                else if (invalidFrames > 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "aac_frame_errors",
                        Category = "Data",
                        Severity = IssueSeverity.Warning,
                        Description = $"Found {invalidFrames} invalid ADTS frame(s) among {validFrames} valid frames.",
                        FixDescription = "Re-encode to fix corrupt frames.",
                        IsFixable = true
                    });
                }

                // One or two frames whose end has no following sync are tolerated. Three or more
                // among the followed frames raise a warning.
                if (inconsistentFrameLengths >= 3)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "aac_frame_continuity",
                        Category = "Data",
                        Severity = IssueSeverity.Warning,
                        Description = $"ADTS frame length mismatch detected at {inconsistentFrameLengths} positions — frame boundaries may be inconsistent.",
                        FixDescription = "Re-encode to produce clean ADTS frames.",
                        IsFixable = true
                    });
                }
            }
            catch (Exception)
            {
                // Non-critical diagnostic
            }
        }

        /// <summary>
        /// Comprehensive MP3 frame analysis — Xing/Info VBR header validation,
        /// frame sync detection, frame count accuracy, and detection of truncated last frame.
        /// </summary>
        private static void AnalyzeMp3StructureEnhanced(string filePath, FileHealthReport report)
        {
            // Works in two phases on one stream. First, the 64 KB sample is searched for a
            // confirmed frame and any Xing/Info or VBRI header after it. Then the file itself is
            // walked frame by frame from that frame. The walk's frame count and end position are
            // compared with what the header claims.
            try
            {
                var fileInfo = new FileInfo(filePath);
                long fileSize = fileInfo.Length;
                if (fileSize < 10) return;

                int sampleSize = (int)Math.Min(65536, fileSize);
                var sample = new byte[sampleSize];

                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Read(sample, 0, sampleSize);

                    // Skip ID3v2 tag at start
                    int offset = 0;
                    // 0x49 0x44 0x33 is "ID3". The syncsafe size excludes the 10-byte tag header,
                    // which is added back to get the audio offset.
                    if (sample[0] == 0x49 && sample[1] == 0x44 && sample[2] == 0x33 && sampleSize >= 10)
                    {
                        if ((sample[6] & 0x80) == 0 && (sample[7] & 0x80) == 0 &&
                            (sample[8] & 0x80) == 0 && (sample[9] & 0x80) == 0)
                        {
                            offset = ((sample[6] & 0x7F) << 21 | (sample[7] & 0x7F) << 14 |
                                      (sample[8] & 0x7F) << 7 | (sample[9] & 0x7F)) + 10;
                        }
                    }
                    // Ends with no findings when the tag leaves fewer than 10 sampled bytes to
                    // search.
                    if (offset >= sampleSize - 10) return;

                    // Find first valid MP3 frame sync
                    int firstFrame = -1;
                    // mpegVersion and channelModeIs keep the first frame's fields, because the VBR
                    // header's position depends on them.
                    int mpegVersion = 0;
                    int channelModeIs = 0;
                    // Scans byte by byte for the 11-bit MPEG sync (0xFF, then the top three bits
                    // set). A hit counts as a frame only if its fields are usable and, where the
                    // sample allows, another sync appears exactly one frame length later.
                    for (int i = offset; i < sampleSize - 4; i++)
                    {
                        if (sample[i] == 0xFF && (sample[i + 1] & 0xE0) == 0xE0)
                        {
                            byte b1 = sample[i + 1];
                            byte b2 = sample[i + 2];
                            byte b3 = sample[i + 3];

                            // Version bits 3, 2 and 0 mean MPEG-1, MPEG-2 and MPEG-2.5. Layer bits
                            // 3, 2 and 1 mean Layer I, II and III. A channel mode of 3 means mono.
                            int versionBits = (b1 >> 3) & 0x03;
                            int layerBits = (b1 >> 1) & 0x03;
                            int bitrateIdx = (b2 >> 4) & 0x0F;
                            int sampleRateIdx = (b2 >> 2) & 0x03;
                            int padding = (b2 >> 1) & 0x01;
                            int channelMode = (b3 >> 6) & 0x03;

                            if (versionBits == 0x01) continue; // reserved
                            if (layerBits == 0x00) continue;   // reserved
                            // Index 0 (free format) and index 15 give no usable bitrate, so such
                            // headers are skipped.
                            if (bitrateIdx == 0x00 || bitrateIdx == 0x0F) continue;
                            if (sampleRateIdx == 0x03) continue; // reserved

                            // Compute expected frame length and verify
                            int bitrate = GetMp3Bitrate(versionBits, layerBits, bitrateIdx);
                            int sampleRate = GetMp3SampleRate(versionBits, sampleRateIdx);
                            // The bitrate is multiplied by 1000 below, so it is treated as
                            // kilobits per second. A non-positive result from either lookup
                            // rejects the header.
                            if (bitrate <= 0 || sampleRate <= 0) continue;

                            int frameLen;
                            if (layerBits == 3) // Layer I
                                frameLen = (12 * bitrate * 1000 / sampleRate + padding) * 4;
                            else if (layerBits == 2) // Layer II
                                frameLen = 144 * bitrate * 1000 / sampleRate + padding;
                            else // Layer III
                                frameLen = (versionBits == 3 ? 144 : 72) * bitrate * 1000 / sampleRate + padding;

                            if (frameLen <= 0) continue;

                            // Quick validation: next frame sync at expected offset
                            int nextSync = i + frameLen;
                            // Requiring a second sync one frame later filters out 0xFF bytes that
                            // occur inside tag or audio data.
                            if (nextSync + 1 < sampleSize)
                            {
                                if (sample[nextSync] != 0xFF || (sample[nextSync + 1] & 0xE0) != 0xE0)
                                    continue; // false sync
                                firstFrame = i;
                                mpegVersion = versionBits;
                                channelModeIs = channelMode;
                                break;
                            }

                            // This is reached only when nextSync is sampleSize − 1 or sampleSize,
                            // meaning the frame ends right at the sample's end. A candidate whose
                            // next frame would start further out is skipped as unconfirmed.
                            if (nextSync <= sampleSize)
                            {
                                // At or near file end — accept
                                firstFrame = i;
                                mpegVersion = versionBits;
                                channelModeIs = channelMode;
                                break;
                            }
                        }
                    }

                    // Without a confirmed first frame nothing else can be located, so the method
                    // ends with no findings.
                    if (firstFrame < 0) return;

                    // Calculate side info size to find Xing/Info header
                    int sideInfoSize;
                    // The Xing/Info tag follows the 4-byte header and the side information, whose
                    // size depends on version and mono versus stereo. Example: MPEG-1 stereo gives
                    // 4 + 32, so the tag is expected at firstFrame + 36. MPEG-2 mono gives
                    // firstFrame + 13.
                    if (mpegVersion == 3) // MPEG 1
                        sideInfoSize = channelModeIs == 3 ? 17 : 32;
                    else // MPEG 2/2.5
                        sideInfoSize = channelModeIs == 3 ? 9 : 17;

                    int xingOffset = firstFrame + 4 + sideInfoSize;
                    // -1 marks a value that was not read. The later checks act only on positive
                    // values.
                    int xingFrames = -1;
                    int xingBytes = -1;
                    int vbriFrames = -1;

                    // The sample must hold the 4-byte tag, the 4 flag bytes and at least one
                    // 4-byte field.
                    if (xingOffset + 12 <= sampleSize)
                    {
                        string xingTag = System.Text.Encoding.ASCII.GetString(sample, xingOffset, 4);
                        if (xingTag == "Xing" || xingTag == "Info")
                        {
                            // Xing fields are big-endian. Flag bit 0 announces the frame count and
                            // bit 1 the byte count, and p moves past each field that is present,
                            // so the byte count is read from the right place.
                            int xingFlags = (sample[xingOffset + 4] << 24) | (sample[xingOffset + 5] << 16) |
                                            (sample[xingOffset + 6] << 8) | sample[xingOffset + 7];
                            int p = xingOffset + 8;

                            if ((xingFlags & 0x01) != 0 && p + 4 <= sampleSize) // frames flag
                            {
                                xingFrames = (sample[p] << 24) | (sample[p + 1] << 16) | (sample[p + 2] << 8) | sample[p + 3];
                                p += 4;
                                // mp3_vbr_header is added at most once, for whichever problem is
                                // found first. The Any check also sees issues added to the report
                                // before this method ran.
                                if (xingFrames == 0)
                                {
                                    if (!report.Issues.Any(i => i.Id == "mp3_vbr_header"))
                                    {
                                        report.Issues.Add(new FileHealthIssue
                                        {
                                            Id = "mp3_vbr_header",
                                            Category = "Metadata",
                                            Severity = IssueSeverity.Warning,
                                            Description = "Xing/Info VBR header reports zero total frames.",
                                            FixDescription = "Re-encode to rebuild VBR header with correct frame count.",
                                            IsFixable = true
                                        });
                                    }
                                }
                            }
                            if ((xingFlags & 0x02) != 0 && p + 4 <= sampleSize) // bytes flag
                            {
                                xingBytes = (sample[p] << 24) | (sample[p + 1] << 16) | (sample[p + 2] << 8) | sample[p + 3];
                                p += 4;
                                if (xingBytes == 0)
                                {
                                    if (!report.Issues.Any(i => i.Id == "mp3_vbr_header"))
                                    {
                                        report.Issues.Add(new FileHealthIssue
                                        {
                                            Id = "mp3_vbr_header",
                                            Category = "Metadata",
                                            Severity = IssueSeverity.Warning,
                                            Description = "Xing/Info VBR header reports zero total bytes.",
                                            FixDescription = "Re-encode to rebuild VBR header with correct byte count.",
                                            IsFixable = true
                                        });
                                    }
                                }
                            }

                            if (xingBytes > 0)
                            {
                                // Audio is taken to run from the first frame to the end of the
                                // file. Example: with firstFrame 1000 and a 5,000,000-byte file
                                // this is 4,999,000. A claim above 5,000,024 is an Error, and a
                                // claim below 4,994,904 is a Warning.
                                long actualAudioSize = fileSize - firstFrame;
                                if (xingBytes > actualAudioSize + 1024)
                                {
                                    report.Issues.Add(new FileHealthIssue
                                    {
                                        Id = "mp3_vbr_size_mismatch",
                                        Category = "Metadata",
                                        Severity = IssueSeverity.Error,
                                        Description = $"Xing header claims {xingBytes} audio bytes but only {actualAudioSize} bytes available — file may be truncated.",
                                        FixDescription = "Re-encode to rebuild VBR header matching actual data.",
                                        IsFixable = true
                                    });
                                }
                                else if (xingBytes < actualAudioSize - 4096)
                                {
                                    // Significant trailing data — may just be ID3v1 tag at end, but still worth flagging
                                    report.Issues.Add(new FileHealthIssue
                                    {
                                        Id = "mp3_vbr_size_mismatch",
                                        Category = "Metadata",
                                        Severity = IssueSeverity.Warning,
                                        Description = $"Xing header claims {xingBytes} audio bytes but file has {actualAudioSize} bytes of audio data — extra data appended.",
                                        FixDescription = "Re-encode to rebuild VBR header.",
                                        IsFixable = true
                                    });
                                }
                            }
                        }
                        else if (xingOffset + 26 <= sampleSize)
                        {
                            // Check for VBRI header (Fraunhofer encoders)
                            int vbriOffset = firstFrame + 36;
                            // The VBRI header is looked for at firstFrame + 36, which does not
                            // depend on channel mode. Its version is bytes 4–5, and its big-endian
                            // frame count is bytes 14–17.
                            if (vbriOffset + 26 <= sampleSize)
                            {
                                string vbriTag = System.Text.Encoding.ASCII.GetString(sample, vbriOffset, 4);
                                if (vbriTag == "VBRI")
                                {
                                    int vbriVersion = (sample[vbriOffset + 4] << 8) | sample[vbriOffset + 5];
                                    vbriFrames = (sample[vbriOffset + 14] << 24) | (sample[vbriOffset + 15] << 16) |
                                                 (sample[vbriOffset + 16] << 8) | sample[vbriOffset + 17];
                                    // A version above 2 gets a warning, but the frame count read
                                    // here is still used in the comparison further down.
                                    if (vbriVersion > 2)
                                    {
                                        if (!report.Issues.Any(i => i.Id == "mp3_vbr_header"))
                                        {
                                            report.Issues.Add(new FileHealthIssue
                                            {
                                                Id = "mp3_vbr_header",
                                                Category = "Metadata",
                                                Severity = IssueSeverity.Warning,
                                                Description = $"VBRI header has unsupported version ({vbriVersion}).",
                                                FixDescription = "Re-encode to rebuild VBR header.",
                                                IsFixable = true
                                            });
                                        }
                                    }
                                    if (vbriFrames == 0)
                                    {
                                        if (!report.Issues.Any(i => i.Id == "mp3_vbr_header"))
                                        {
                                            report.Issues.Add(new FileHealthIssue
                                            {
                                                Id = "mp3_vbr_header",
                                                Category = "Metadata",
                                                Severity = IssueSeverity.Warning,
                                                Description = "VBRI header reports zero total frames.",
                                                FixDescription = "Re-encode to rebuild VBR header with correct frame count.",
                                                IsFixable = true
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Count actual frames by walking the frame chain
                    int actualFrames = 0;
                    // This walk reads through fs using long positions, so it is not limited to the
                    // 64 KB sample. It stops after 50000 frames or at the first position that does
                    // not hold a valid header.
                    long framePos = firstFrame;
                    long lastFrameEnd = firstFrame;
                    int maxFrames = 50000;

                    fs.Position = firstFrame;
                    var frameHeaderBuf = new byte[4];

                    while (framePos + 4 <= fileSize && actualFrames < maxFrames)
                    {
                        fs.Position = framePos;
                        if (fs.Read(frameHeaderBuf, 0, 4) < 4) break;

                        // Must have frame sync
                        if (frameHeaderBuf[0] != 0xFF || (frameHeaderBuf[1] & 0xE0) != 0xE0)
                            break;

                        int fv = (frameHeaderBuf[1] >> 3) & 0x03;
                        int fl = (frameHeaderBuf[1] >> 1) & 0x03;
                        int fb = (frameHeaderBuf[2] >> 4) & 0x0F;
                        int fs2 = (frameHeaderBuf[2] >> 2) & 0x03;
                        int fp = (frameHeaderBuf[2] >> 1) & 0x01;

                        // A reserved or unusable field ends the walk instead of resyncing, so
                        // actualFrames counts only the unbroken chain of frames from firstFrame.
                        if (fv == 0x01 || fl == 0x00 || fb == 0x00 || fb == 0x0F || fs2 == 0x03)
                            break;

                        int fBitrate = GetMp3Bitrate(fv, fl, fb);
                        int fRate = GetMp3SampleRate(fv, fs2);
                        if (fBitrate <= 0 || fRate <= 0) break;

                        int frameLength;
                        if (fl == 3) // Layer I
                            frameLength = (12 * fBitrate * 1000 / fRate + fp) * 4;
                        else if (fl == 2) // Layer II
                            frameLength = 144 * fBitrate * 1000 / fRate + fp;
                        else // Layer III
                            frameLength = (fv == 3 ? 144 : 72) * fBitrate * 1000 / fRate + fp;

                        if (frameLength <= 0) break;

                        actualFrames++;
                        // Only the last accepted frame can end beyond fileSize, because each pass
                        // requires a full 4-byte header inside the file.
                        lastFrameEnd = framePos + frameLength;
                        framePos += frameLength;
                    }

                    // Detect truncated last frame
                    if (actualFrames > 0 && lastFrameEnd > fileSize)
                    {
                        // Example: a last frame that starts 300 bytes before the end with a length
                        // of 418 gives overByte 118.
                        long overByte = lastFrameEnd - fileSize;
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "mp3_last_frame_truncated",
                            Category = "Data",
                            Severity = IssueSeverity.Warning,
                            Description = $"Last MP3 frame is truncated by {overByte} bytes — file was likely cut short during recording or transfer.",
                            FixDescription = "Re-encode to produce a clean file without truncated frames.",
                            IsFixable = true
                        });
                    }

                    // Verify frame count against headers
                    int headerFrames = xingFrames > 0 ? xingFrames : vbriFrames;
                    // The Xing frame count is used first, and the VBRI count only when Xing gave
                    // none. Nothing is checked unless more than 100 frames were walked, so short
                    // files and walks that broke early add no issue here.
                    if (headerFrames > 0 && actualFrames > 100)
                    {
                        // The tolerance is ±10%. Example: 8500 walked against 10000 claimed gives
                        // 0.85, an Error reporting 15.0% missing. 11500 against 10000 gives 1.15,
                        // a Warning.
                        double ratio = (double)actualFrames / headerFrames;
                        if (ratio < 0.9)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "mp3_frame_count_mismatch",
                                Category = "Metadata",
                                Severity = IssueSeverity.Error,
                                Description = $"VBR header claims {headerFrames} frames but only {actualFrames} frames found — file is likely truncated ({((1.0 - ratio) * 100):F1}% missing).",
                                FixDescription = "Re-encode to rebuild VBR header with correct frame count.",
                                IsFixable = true
                            });
                        }
                        else if (ratio > 1.1)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "mp3_frame_count_mismatch",
                                Category = "Metadata",
                                Severity = IssueSeverity.Warning,
                                Description = $"VBR header claims {headerFrames} frames but {actualFrames} frames found — VBR header is outdated or extra data was appended.",
                                FixDescription = "Re-encode to rebuild VBR header with correct frame count.",
                                IsFixable = true
                            });
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Non-critical diagnostic
            }
        }

        /// <summary>
        /// Format-specific audio repair dispatcher with Ogg/AAC-aware repair paths.
        /// </summary>
        internal static async Task RepairAudioFileAsync(
            string inputPath, string outputPath,
            List<FileHealthIssue> issues, FileRepairResult result,
            IProgress<double>? progress, CancellationToken cancellationToken)
        {
            // Both FFmpeg helpers run before any issue is examined. A null path marks the result
            // as failed, and no file is written.
            await EnsureFFmpegExtractedAsync(); // Ensure FFmpeg is available for repair
            string? ffmpeg = FindFFmpegPath();
            if (ffmpeg == null)
            {
                result.Success = false;
                result.ErrorMessage = "FFmpeg not found — cannot repair audio files.";
                return;
            }

            // Check for unrepairable issues
            if (issues.Any(i => i.Id is "no_streams" or "missing_audio_stream" or "wav_missing_data" or "audio_drm_detected"))
            {
                // Any one of these four Ids stops the repair before FFmpeg runs. The result
                // records a single failure entry, and outputPath is left untouched.
                result.Success = false;
                result.ErrorMessage = "File is missing critical audio data and cannot be recovered.";
                result.FixesFailed.Add("Unrecoverable structural damage detected");
                return;
            }

            // The output extension, lowercased, chooses the repair routine; the input's extension
            // plays no part.
            string outputExt = Path.GetExtension(outputPath).ToLowerInvariant();
            // The temp name keeps the real extension last, so song.mp3 becomes song.mp3.tmp.mp3
            // and FFmpeg can infer the output format from it.
            string tempOutput = outputPath + ".tmp" + outputExt;

            try
            {
                // .ogg/.oga and .opus share one routine and differ only in the encoder name
                // passed, libvorbis or libopus. Unlisted extensions go to the generic routine.
                switch (outputExt)
                {
                    case ".wav":
                        await RepairWavAsync(inputPath, outputPath, tempOutput, issues, result, ffmpeg, progress, cancellationToken);
                        break;
                    case ".flac":
                        await RepairFlacAsync(inputPath, outputPath, tempOutput, issues, result, ffmpeg, progress, cancellationToken);
                        break;
                    case ".ogg":
                    case ".oga":
                        await RepairOggAsync(inputPath, outputPath, tempOutput, issues, result, ffmpeg, "libvorbis", progress, cancellationToken);
                        break;
                    case ".opus":
                        await RepairOggAsync(inputPath, outputPath, tempOutput, issues, result, ffmpeg, "libopus", progress, cancellationToken);
                        break;
                    case ".mp3":
                        await RepairMp3Async(inputPath, outputPath, tempOutput, issues, result, ffmpeg, progress, cancellationToken);
                        break;
                    case ".m4a":
                    case ".aac":
                    case ".m4b":
                        await RepairAacAsync(inputPath, outputPath, tempOutput, issues, result, ffmpeg, progress, cancellationToken);
                        break;
                    default:
                        await RepairGenericAudioAsync(inputPath, outputPath, tempOutput, issues, result, ffmpeg, progress, cancellationToken);
                        break;
                }
            }
            finally
            {
                // Removes any leftover temp file after success, failure, cancellation or
                // exception. Deletion errors are ignored so they cannot replace the routine's own
                // outcome or exception.
                try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
            }
        }

        /// <summary>
        /// WAV/RIFF repair — stream copy with header rewrite, falls back to PCM re-encode.
        /// </summary>
        private static async Task RepairWavAsync(
            string inputPath, string outputPath, string tempOutput,
            List<FileHealthIssue> issues, FileRepairResult result,
            string ffmpegPath,
            IProgress<double>? progress, CancellationToken ct)
        {
            // Header issues alone still allow the lossless stream copy, while data issues force a
            // re-encode. audio_channel_layout_mismatch is also in the data list, so it always
            // skips the copy and reaches the -ac 2 step.
            bool hasHeaderIssues = issues.Any(i => i.Id is "wav_riff_header" or "wav_block_align"
                or "wav_riff_size_mismatch" or "wav_byte_rate" or "wav_data_truncated"
                or "wav_wave_id" or "wav_fmt_too_small" or "wav_chunk_corrupt");
            bool hasDataIssues = issues.Any(i => i.Id is "wav_missing_fmt" or "wav_sample_rate"
                or "wav_channels" or "probe_failed" or "corrupt_data" or "audio_nan_samples"
                or "audio_channel_layout_mismatch" or "audio_extension_mismatch");
            bool hasClipping = issues.Any(i => i.Id == "audio_clipping");
            bool hasCorruptArt = issues.Any(i => i.Id == "audio_embedded_art_corrupt");
            bool hasChannelMismatch = issues.Any(i => i.Id == "audio_channel_layout_mismatch");

            // Attempt 1: Stream copy with header rewrite (fast, lossless)
            if (!hasDataIssues)
            {
                // -fflags +genpts regenerates timestamps and +discardcorrupt drops packets flagged
                // as corrupt. -err_detect ignore_err keeps reading past errors, and -c:a copy
                // rewrites the container without decoding samples.
                string copyArgs = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\" -c:a copy";
                if (hasCorruptArt) copyArgs += " -vn"; // Strip corrupt embedded art
                copyArgs += $" \"{tempOutput}\"";
                progress?.Report(0.3);
                // 600000 ms is a ten-minute limit for the copy. Only the exit code is used to
                // judge it.
                var (copyExit, copyStdout, copyStderr) = await RunProcessAsync(ffmpegPath, copyArgs, timeoutMs: 600000, cancellationToken: ct);

                // Success needs exit code 0 and a non-empty temp file. Only then is the temp file
                // moved over outputPath, replacing any existing file.
                if (copyExit == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
                {
                    File.Move(tempOutput, outputPath, overwrite: true);
                    result.Success = true;
                    result.FixesApplied.Add("WAV container repaired via stream copy");
                    // These entries come from the detected issue flags, not from inspecting the
                    // new file.
                    if (hasHeaderIssues) result.FixesApplied.Add("RIFF header rewritten with corrected sizes");
                    if (hasCorruptArt) result.FixesApplied.Add("Corrupt embedded artwork stripped");
                    progress?.Report(0.9);
                    return;
                }
                // Clean up failed copy attempt
                try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
            }

            // Attempt 2: Full decode and re-encode to PCM 16-bit (data repair)
            progress?.Report(0.4);
            // Reached when the copy was skipped or failed. The 1800000 ms limit allows thirty
            // minutes for a full decode and encode.
            string reencodeArgs = $"-y -fflags +genpts+discardcorrupt -err_detect ignore_err -i \"{inputPath}\"";
            // alimiter caps peaks at 0.95 of full scale, and -ac 2 sets two output channels.
            // pcm_s16le writes 16-bit little-endian PCM whatever the input's bit depth.
            if (hasClipping) reencodeArgs += " -af \"alimiter=limit=0.95\"";
            if (hasCorruptArt) reencodeArgs += " -vn";
            if (hasChannelMismatch) reencodeArgs += " -ac 2";
            reencodeArgs += $" -c:a pcm_s16le \"{tempOutput}\"";
            var (reencodeExit, _, _) = await RunProcessAsync(ffmpegPath, reencodeArgs, timeoutMs: 1800000, cancellationToken: ct);
            progress?.Report(0.8);

            // On failure outputPath is left unchanged, and any temp file is removed by the finally
            // clause in RepairAudioFileAsync.
            if (reencodeExit == 0 && File.Exists(tempOutput) && new FileInfo(tempOutput).Length > 0)
            {
                File.Move(tempOutput, outputPath, overwrite: true);
                result.Success = true;
                result.FixesApplied.Add("WAV re-encoded with corrected PCM data and headers");
            }
            else
            {
                // An error message is set only here. A failed copy attempt sets none, because the
                // re-encode then decides the outcome.
                result.Success = false;
                result.ErrorMessage = "WAV repair failed — file may be too severely corrupted.";
                result.FixesFailed.Add("WAV re-encode repair");
            }
        }
    }
}
