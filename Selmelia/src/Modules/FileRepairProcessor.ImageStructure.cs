/*
 * Inspects image bytes, or the image file on disk, for structural defects in JPEG, GIF and TIFF
 * data, and also checks header signatures, EXIF orientation, ICC profiles and file tails,
 * recording each finding as a FileHealthIssue in the caller's FileHealthReport. Each check is a
 * private static method that returns nothing and only appends to report.Issues. All but the ICC
 * check discard any exception silently, so one broken check leaves the issues found so far and
 * does not stop the others. Some checks look at issue IDs already in the report before adding
 * their own: jpeg_remove_eoi and jpeg_truncated each suppress the other, so the order in which the
 * caller runs AnalyzeJpegStructure and CheckImageTruncation decides which of the two appears. The
 * GIF walker depends on SkipGifSubBlocks to move past length-prefixed data.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Selmelia.Modules
{
    /// <summary>
    /// Deep file structure analysis and repair for images.
    /// Detects structural issues (truncated data, missing markers, broken headers)
    /// and attempts repair.
    /// </summary>
    public static partial class FileRepairProcessor
    {
        // ---------------------------------------------------------------
        // JPEG structural analysis
        // ---------------------------------------------------------------

        private static void AnalyzeJpegStructure(byte[] data, FileHealthReport report)
        {
            // The catch at the end discards any exception thrown during the walk, so the analysis
            // ends quietly with only the issues added before the failure.
            try
            {
                // Input shorter than four bytes, or input whose first two bytes are not the SOI
                // pair FF D8, returns with no issue added at all.
                if (data.Length < 4) return;
                if (data[0] != 0xFF || data[1] != 0xD8) return; // Not JPEG

                // These flags record which required segments appeared before the scan. The
                // completeness checks after the loop read them.
                bool hasSof = false;
                bool hasSos = false;
                bool hasHuffman = false;
                bool hasQuantization = false;
                // This stays -1 unless an SOS marker is reached. When set, it holds the offset
                // just after the FF DA bytes, which is the SOS header's length field, not the
                // first byte of entropy-coded data.
                int scanDataStart = -1;

                // Parsing starts right after the two SOI bytes.
                int pos = 2;
                // The whole file is searched for markers, so large APP segments before SOS are
                // walked over rather than cutting the search short.
                int maxScan = data.Length; // Scan the whole file for markers

                // The bound maxScan - 1 keeps data[pos + 1] in range when the marker byte is read.
                while (pos < maxScan - 1)
                {
                    // Any byte that is not 0xFF is stepped over one at a time. This also lets the
                    // walk find the next marker again after a segment length that did not land
                    // exactly on one.
                    if (data[pos] != 0xFF)
                    {
                        pos++;
                        continue;
                    }

                    // Skip fill bytes (consecutive 0xFF)
                    while (pos < maxScan - 1 && data[pos + 1] == 0xFF) pos++;
                    // If fill bytes run to the end of the data, no marker byte is left to read.
                    if (pos >= maxScan - 1) break;

                    byte marker = data[pos + 1];
                    // From here on, pos points at the segment's two-byte length field, and every
                    // field offset below (pos + 2, pos + 3, ...) is measured from it.
                    pos += 2;

                    // EOI marker
                    if (marker == 0xD9) break;

                    // SOS - start of scan (image data)
                    if (marker == 0xDA)
                    {
                        hasSos = true;
                        // After this break, no further segments are examined, so tables that only
                        // appear after the first scan, as in progressive files, do not set
                        // hasHuffman or hasQuantization.
                        scanDataStart = pos;
                        break; // After SOS the rest is entropy-coded data
                    }

                    // Skip RST markers (no length)
                    if (marker >= 0xD0 && marker <= 0xD7) continue;

                    // TEM marker (no length)
                    if (marker == 0x01) continue;

                    // Read marker segment length
                    if (pos + 2 > maxScan) break;
                    // The big-endian length counts its own two bytes but not the marker. For
                    // example, bytes 00 11 give 17, so the segment covers pos to pos + 16 and the
                    // next marker is expected at pos + 17.
                    int segLen = (data[pos] << 8) | data[pos + 1];
                    // A length below 2 cannot even cover its own field and would not move pos
                    // forward, so the walk stops here.
                    if (segLen < 2) break;

                    // SOF markers (0xC0-0xCF excluding 0xC4, 0xC8, 0xCC)
                    if ((marker >= 0xC0 && marker <= 0xC3) ||
                        (marker >= 0xC5 && marker <= 0xCB) ||
                        (marker >= 0xCD && marker <= 0xCF))
                    {
                        hasSof = true;

                        // Check SOF for progressive JPEG (0xC2 = progressive)
                        if (marker == 0xC2)
                        {
                            // The progressive notice is added at most once per report, even if the
                            // method runs again on the same report.
                            if (!report.Issues.Any(i => i.Id == "jpeg_progressive"))
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "jpeg_progressive",
                                    Category = "Image Structure",
                                    Severity = IssueSeverity.Info,
                                    Description = "Image uses progressive JPEG encoding. Some decoders may have limited support.",
                                    FixDescription = "Re-encode as baseline JPEG.",
                                    IsFixable = true
                                });
                            }
                        }

                        // Validate SOF segment has reasonable dimensions
                        if (pos + 5 < data.Length)
                        {
                            // In an SOF segment, pos + 2 holds the sample precision, pos + 3..4
                            // the height and pos + 5..6 the width, all big-endian. The outer bound
                            // makes pos + 4 readable.
                            int h = (data[pos + 3] << 8) | data[pos + 4];
                            // The width needs pos + 6, so pos + 7 must not exceed the length. If
                            // only the height fits, no dimension issue can be raised.
                            if (pos + 7 <= data.Length)
                            {
                                int w = (data[pos + 5] << 8) | data[pos + 6];
                                // This check has no de-duplication, so every SOF segment that
                                // declares a zero width or height adds its own Critical issue.
                                if (w == 0 || h == 0)
                                {
                                    report.Issues.Add(new FileHealthIssue
                                    {
                                        Id = "jpeg_dimensions",
                                        Category = "Container",
                                        Severity = IssueSeverity.Critical,
                                        Description = $"JPEG SOF marker declares zero dimensions ({w}x{h}).",
                                        FixDescription = "Cannot recover — image has invalid dimensions.",
                                        IsFixable = false
                                    });
                                }
                            }
                        }
                    }

                    // DHT marker (0xC4)
                    if (marker == 0xC4)
                    {
                        hasHuffman = true;

                        // Validate Huffman table structure
                        if (pos + 3 < data.Length)
                        {
                            // The first byte after the length packs the table class in its high
                            // nibble (0 for DC, 1 for AC) and the destination ID in its low
                            // nibble.
                            byte tc_th = data[pos + 2]; // Table class and destination
                            int tableClass = (tc_th >> 4) & 0x0F;
                            int tableId = tc_th & 0x0F;
                            // Only the first table header in the segment is inspected. Later
                            // tables packed into the same DHT segment are not read.
                            if (tableClass > 1 || tableId > 3)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "jpeg_huffman_tables",
                                    Category = "Data",
                                    Severity = IssueSeverity.Error,
                                    Description = "JPEG Huffman table has invalid class or ID values.",
                                    FixDescription = "Re-encode the image to rebuild Huffman tables.",
                                    IsFixable = true
                                });
                            }
                        }
                    }

                    // DQT marker (0xDB)
                    if (marker == 0xDB)
                    {
                        hasQuantization = true;

                        // Check quantization table precision values
                        if (segLen >= 67 && pos + segLen <= data.Length)
                        {
                            // Check if quantization values are suspicious (all 0)
                            bool hasNonZero = false;
                            // pos + 2 is the precision and destination byte, so the 64 table
                            // values start at pos + 3. The minimum segLen of 67 is 2 length bytes
                            // plus 1 info byte plus 64 values.
                            int qStart = pos + 3;
                            // Only the first 64 bytes of the first table are tested. A single
                            // nonzero byte anywhere in them clears the issue.
                            for (int q = qStart; q < qStart + 64 && q < data.Length; q++)
                            {
                                if (data[q] != 0) { hasNonZero = true; break; }
                            }
                            if (!hasNonZero)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "jpeg_quantization",
                                    Category = "Data",
                                    Severity = IssueSeverity.Error,
                                    Description = "JPEG quantization table contains all zeros — image data will be undecodable.",
                                    FixDescription = "Re-encode the image to rebuild quantization tables.",
                                    IsFixable = true
                                });
                            }
                        }
                    }

                    // APP1 / EXIF marker validation
                    if (marker == 0xE1 && pos + 8 < data.Length && segLen > 8)
                    {
                        // The guard pos + 8 < data.Length leaves more than six bytes after pos +
                        // 2, so Math.Min always yields 4 here. The four bytes right after the
                        // length are then compared with "Exif".
                        string ident = Encoding.ASCII.GetString(data, pos + 2, Math.Min(4, data.Length - pos - 2));
                        if (ident.StartsWith("Exif"))
                        {
                            // Check TIFF header within EXIF
                            int tiffStart = pos + 8;
                            // The TIFF header starts at pos + 8: 2 length bytes, 4 identifier
                            // bytes, then 2 padding bytes. Four bytes from there must exist before
                            // the byte-order check runs.
                            if (tiffStart + 4 <= data.Length)
                            {
                                // Only the two byte-order bytes ("II" or "MM") are tested. The
                                // TIFF magic number that follows is not checked, so any other pair
                                // there makes the warning fire.
                                bool isLeAlign = data[tiffStart] == 0x49 && data[tiffStart + 1] == 0x49;
                                bool isBeAlign = data[tiffStart] == 0x4D && data[tiffStart + 1] == 0x4D;
                                if (!isLeAlign && !isBeAlign)
                                {
                                    report.Issues.Add(new FileHealthIssue
                                    {
                                        Id = "jpeg_exif",
                                        Category = "Metadata",
                                        Severity = IssueSeverity.Warning,
                                        Description = "JPEG EXIF data has a corrupt TIFF header.",
                                        FixDescription = "Strip the corrupt EXIF data and re-save.",
                                        IsFixable = true
                                    });
                                }
                            }
                        }
                    }

                    // This skips the whole segment. If segLen runs past the end of the data, pos
                    // passes maxScan, the loop ends without SOS, and the Critical jpeg_sos_marker
                    // issue is added.
                    pos += segLen;
                }

                // Structural completeness checks
                if (!hasSos)
                {
                    // This fires when the walk hit EOI, ran out of data or met a bad length before
                    // any SOS, so it also covers headers that were broken before the scan.
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "jpeg_sos_marker",
                        Category = "Container",
                        Severity = IssueSeverity.Critical,
                        Description = "JPEG file has no SOS (Start of Scan) marker — no image data present.",
                        FixDescription = "Cannot recover — no scan data in file.",
                        IsFixable = false
                    });
                }

                // Missing DHT and DQT segments are only reported when a scan exists. A file
                // without SOS gets just the Critical SOS issue, not three.
                if (!hasHuffman && hasSos)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "jpeg_huffman_tables",
                        Category = "Data",
                        Severity = IssueSeverity.Error,
                        Description = "JPEG file has no Huffman tables (DHT marker missing).",
                        FixDescription = "Re-encode the image to generate Huffman tables.",
                        IsFixable = true
                    });
                }

                if (!hasQuantization && hasSos)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "jpeg_quantization",
                        Category = "Data",
                        Severity = IssueSeverity.Error,
                        Description = "JPEG file has no quantization tables (DQT marker missing).",
                        FixDescription = "Re-encode the image to generate quantization tables.",
                        IsFixable = true
                    });
                }

                // Check for EOI marker at end
                if (data.Length >= 2)
                {
                    // Only the last two bytes are examined. A file with bytes after a valid EOI is
                    // treated the same as one with no EOI.
                    if (data[data.Length - 2] != 0xFF || data[data.Length - 1] != 0xD9)
                    {
                        // If CheckImageTruncation has already added jpeg_truncated to this report,
                        // this warning is skipped so the same defect is not reported twice.
                        if (!report.Issues.Any(i => i.Id == "jpeg_truncated"))
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "jpeg_remove_eoi",
                                Category = "Container",
                                Severity = IssueSeverity.Warning,
                                Description = "JPEG file is missing the EOI (End of Image) marker.",
                                FixDescription = "Append EOI marker and re-encode.",
                                IsFixable = true
                            });
                        }
                    }
                }

                // Truncation detection after SOS (if SOS is near end, data is likely truncated)
                if (hasSos && scanDataStart > 0 && hasSof)
                {
                    // afterSos counts from the SOS length field to the end of the file, so it
                    // includes the SOS header itself. For example, a 2000-byte file with
                    // scanDataStart 1950 gives 50, which is below 100, and the file is over 1024
                    // bytes, so the issue is added. Files of 1024 bytes or less are never flagged
                    // here.
                    int afterSos = data.Length - scanDataStart;
                    if (afterSos < 100 && data.Length > 1024)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "jpeg_truncate_scan",
                            Category = "Data",
                            Severity = IssueSeverity.Error,
                            Description = "JPEG scan data appears severely truncated.",
                            FixDescription = "Re-encode to recover any decodable pixel data.",
                            IsFixable = true
                        });
                    }
                }

                // Restart marker validation (check for proper RST sequence)
                if (hasSos && data.Length > 256)
                {
                    // Check if restart interval is defined
                    bool hasRestartInterval = false;
                    // Search for DRI marker (0xFFDD)
                    for (int i = 2; i < Math.Min(maxScan, scanDataStart > 0 ? scanDataStart : maxScan) - 3; i++)
                    {
                        // Only the header area before SOS is searched for DRI.
                        if (data[i] == 0xFF && data[i + 1] == 0xDD)
                        {
                            // The search runs from offset 2 up to scanDataStart - 3. Because
                            // hasSos guarantees scanDataStart > 0, the Math.Min always picks
                            // scanDataStart, so only the header area before the SOS marker is
                            // searched for FF DD.
                            hasRestartInterval = true;
                            break;
                        }
                        // Skip past markers
                        if (data[i] == 0xFF && data[i + 1] >= 0xC0 && data[i + 1] != 0xFF)
                        {
                            // Reaching the SOS marker ends the header search. In practice the loop
                            // bound usually stops it first.
                            if (data[i + 1] == 0xDA) break;
                            // When fewer than five bytes remain, the segment cannot be jumped
                            // over, and the search carries on byte by byte.
                            if (i + 4 < data.Length)
                            {
                                int segLen = (data[i + 2] << 8) | data[i + 3];
                                // A length below 2 would not move i forward past the segment, so
                                // the search stops instead.
                                if (segLen < 2) break;
                                // Adding segLen + 1, plus the loop's own i++, lands on the byte
                                // after the segment. For example, FF DB 00 43 at i = 20 gives 20 +
                                // 67 + 1 = 88, then i++ makes 89, the first byte after a segment
                                // that covers 20 through 88.
                                i += segLen + 1;
                                continue;
                            }
                        }
                    }

                    // Restart markers are only checked when a DRI segment was found, because
                    // without a restart interval none are expected.
                    if (hasRestartInterval && scanDataStart > 0)
                    {
                        // Count RST markers in scan data
                        int rstCount = 0;
                        bool outOfSequence = false;
                        int expectedRst = 0;

                        // The scan starts at the SOS length field and runs to the end, so it also
                        // passes over the SOS header bytes and any bytes after EOI.
                        for (int i = scanDataStart; i < data.Length - 1; i++)
                        {
                            if (data[i] == 0xFF && data[i + 1] >= 0xD0 && data[i + 1] <= 0xD7)
                            {
                                // The RST number is the low three bits of the marker, 0 for D0
                                // through 7 for D7.
                                int rstId = data[i + 1] - 0xD0;
                                // The first marker found sets the starting point without being
                                // judged, so a scan whose first marker is RST3 is not flagged.
                                if (rstCount > 0 && rstId != expectedRst) outOfSequence = true;
                                // The expected number wraps modulo 8. After RST7, (7 + 1) & 7 = 0,
                                // so RST0 must come next.
                                expectedRst = (rstId + 1) & 0x07;
                                rstCount++;
                                // This skips the marker byte so that it is not examined again as a
                                // possible 0xFF.
                                i++; // Skip the marker
                            }
                        }

                        // Both restart outcomes share the ID jpeg_restart_markers, and the else
                        // makes them exclusive, so at most one is added per call.
                        if (rstCount == 0)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "jpeg_restart_markers",
                                Category = "Data",
                                Severity = IssueSeverity.Warning,
                                Description = "JPEG defines restart intervals but no restart markers were found in scan data.",
                                FixDescription = "Re-encode the image to rebuild restart markers.",
                                IsFixable = true
                            });
                        }
                        else if (outOfSequence)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "jpeg_restart_markers",
                                Category = "Data",
                                Severity = IssueSeverity.Warning,
                                Description = "JPEG restart markers are out of sequence.",
                                FixDescription = "Re-encode the image to fix restart marker sequence.",
                                IsFixable = true
                            });
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------
        // GIF structural analysis
        // ---------------------------------------------------------------

        private static void AnalyzeGifStructure(byte[] data, FileHealthReport report)
        {
            // As in the JPEG walk, any exception ends the analysis silently and keeps the issues
            // already added.
            try
            {
                // Thirteen bytes are the 6-byte signature plus the 7-byte Logical Screen
                // Descriptor. Shorter input returns with no issue.
                if (data.Length < 13) return;

                string sig = Encoding.ASCII.GetString(data, 0, 6);
                // The comparison is exact and case-sensitive. A mismatch adds an Error and stops,
                // because none of the later offsets can be trusted.
                if (sig != "GIF87a" && sig != "GIF89a")
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "gif_header",
                        Category = "Container",
                        Severity = IssueSeverity.Error,
                        Description = $"GIF header is invalid: '{sig}' (expected GIF87a or GIF89a).",
                        FixDescription = "Attempt to re-encode the image.",
                        IsFixable = true
                    });
                    return;
                }

                // Screen width and height are little-endian 16-bit values at bytes 6–7 and 8–9.
                int logicalWidth = data[6] | (data[7] << 8);
                int logicalHeight = data[8] | (data[9] << 8);
                byte packed = data[10];
                bool hasGlobalColorTable = (packed & 0x80) != 0;
                // Bit 7 of the packed byte flags a global color table, and its low three bits N
                // give 2 << N entries. For example, N = 0 gives 2 entries and N = 7 gives 256.
                int globalColorTableSize = 2 << (packed & 0x07);

                // A zero screen width or height makes the frame-bounds check below meaningless, so
                // the walk stops here.
                if (logicalWidth == 0 || logicalHeight == 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "gif_lsd",
                        Category = "Container",
                        Severity = IssueSeverity.Critical,
                        Description = $"GIF Logical Screen Descriptor declares zero dimensions ({logicalWidth}x{logicalHeight}).",
                        FixDescription = "Cannot recover — image has no valid dimensions.",
                        IsFixable = false
                    });
                    return;
                }

                // Blocks begin after the 13-byte header plus any global table of 3 bytes per
                // entry. For example, N = 7 gives 256 × 3 = 768 bytes, so the first block starts
                // at offset 781.
                int pos = 13;
                if (hasGlobalColorTable)
                {
                    int gctBytes = globalColorTableSize * 3;
                    if (pos + gctBytes > data.Length)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "gif_color_table",
                            Category = "Container",
                            Severity = IssueSeverity.Error,
                            Description = "GIF Global Color Table extends beyond file end.",
                            FixDescription = "Attempt to re-encode the image.",
                            IsFixable = true
                        });
                        return;
                    }
                    pos += gctBytes;
                }

                // Walk GIF blocks
                bool foundTrailer = false;
                int frameCount = 0;
                // The counter caps the walk at 10000 blocks. Hitting the cap leaves foundTrailer
                // false, so a missing-trailer warning follows.
                int safetyCounter = 0;
                // This counts every Graphic Control Extension with a zero delay anywhere in the
                // file. The count is not matched to particular frames.
                int graphicControlZeroDelays = 0; // Frames with delay=0 (speed bug)

                while (pos < data.Length && safetyCounter < 10000)
                {
                    safetyCounter++;
                    // The first byte of each block selects its type: 0x3B trailer, 0x2C image
                    // descriptor, 0x21 extension.
                    byte blockType = data[pos];

                    if (blockType == 0x3B) // Trailer
                    {
                        foundTrailer = true;
                        break;
                    }
                    else if (blockType == 0x2C) // Image Descriptor
                    {
                        // The frame is counted before it is validated, so a truncated descriptor
                        // still raises frameCount.
                        frameCount++;
                        // Validate image descriptor
                        if (pos + 10 > data.Length)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "gif_frame_descriptor",
                                Category = "Data",
                                Severity = IssueSeverity.Error,
                                Description = "GIF image descriptor is truncated.",
                                FixDescription = "Attempt to re-encode with available frames.",
                                IsFixable = true
                            });
                            break;
                        }

                        int imgLeft = data[pos + 1] | (data[pos + 2] << 8);
                        int imgTop = data[pos + 3] | (data[pos + 4] << 8);
                        int imgWidth = data[pos + 5] | (data[pos + 6] << 8);
                        int imgHeight = data[pos + 7] | (data[pos + 8] << 8);

                        // The bound is twice the logical screen, so moderate overhang is accepted.
                        // On a 100x100 screen, a frame with left 50 and width 120 (170) passes,
                        // but left 90 and width 120 (210) is flagged.
                        if (imgLeft + imgWidth > logicalWidth * 2 || imgTop + imgHeight > logicalHeight * 2)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "gif_frame_descriptor",
                                Category = "Data",
                                Severity = IssueSeverity.Warning,
                                Description = $"GIF frame {frameCount} has dimensions ({imgWidth}x{imgHeight}) that exceed the logical screen.",
                                FixDescription = "Attempt to re-encode the image.",
                                IsFixable = true
                            });
                        }

                        byte imgPacked = data[pos + 9];
                        bool hasLocalCt = (imgPacked & 0x80) != 0;
                        pos += 10;
                        if (hasLocalCt)
                        {
                            // A local color table uses the same 2 << N entry formula as the global
                            // one. Its bytes are skipped without a bounds check, and a table that
                            // runs past the end is caught by the missing-LZW check below.
                            int localCtSize = 2 << (imgPacked & 0x07);
                            pos += localCtSize * 3;
                        }

                        // LZW compressed data block
                        if (pos >= data.Length)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "gif_lzw",
                                Category = "Data",
                                Severity = IssueSeverity.Error,
                                Description = "GIF LZW data is missing after image descriptor.",
                                FixDescription = "Attempt to re-encode with available data.",
                                IsFixable = true
                            });
                            break;
                        }

                        byte lzwMinCodeSize = data[pos];
                        // A minimum code size outside 2..11 is reported, but parsing continues
                        // past it so that later frames are still walked.
                        if (lzwMinCodeSize < 2 || lzwMinCodeSize > 11)
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "gif_lzw",
                                Category = "Data",
                                Severity = IssueSeverity.Error,
                                Description = $"GIF LZW minimum code size is out of valid range: {lzwMinCodeSize} (expected 2-11).",
                                FixDescription = "Attempt to re-encode the image.",
                                IsFixable = true
                            });
                        }
                        pos++;

                        // When the image data's sub-blocks run out before their terminator, the
                        // walk stops with no issue of its own. The missing trailer then yields the
                        // gif_remove_trailer warning.
                        if (!SkipGifSubBlocks(data, ref pos))
                        {
                            break; // Data truncated
                        }
                    }
                    else if (blockType == 0x21) // Extension
                    {
                        // An extension is laid out as the 0x21 introducer, a label byte, then
                        // sub-blocks starting at the new pos.
                        pos++;
                        if (pos >= data.Length) break;
                        byte extLabel = data[pos];
                        pos++;

                        // Graphics Control Extension with zero delay check
                        if (extLabel == 0xF9 && pos + 5 <= data.Length)
                        {
                            // Block size should be 4
                            if (data[pos] == 0x04 && pos + 5 <= data.Length)
                            {
                                int delayTime = data[pos + 2] | (data[pos + 3] << 8);
                                if (delayTime == 0) graphicControlZeroDelays++;
                            }
                        }

                        // Malformed extension sub-blocks add this warning and stop the walk, which
                        // also leaves the trailer unseen.
                        if (!SkipGifSubBlocks(data, ref pos))
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "gif_extension_block",
                                Category = "Data",
                                Severity = IssueSeverity.Warning,
                                Description = $"GIF extension block (label 0x{extLabel:X2}) has malformed sub-blocks.",
                                FixDescription = "Attempt to re-encode the image.",
                                IsFixable = true
                            });
                            break;
                        }
                    }
                    else
                    {
                        // Any unrecognised block byte ends the walk, so the file also gets the
                        // missing-trailer warning.
                        break; // Unknown block — force stop
                    }
                }

                if (!foundTrailer)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "gif_remove_trailer",
                        Category = "Container",
                        Severity = IssueSeverity.Warning,
                        Description = "GIF file is missing the trailer byte (0x3B).",
                        FixDescription = "Append trailer byte and re-encode.",
                        IsFixable = true
                    });
                }

                // Animated GIF timing check
                if (frameCount > 1)
                {
                    // This notice has an empty FixDescription and is added only when more than one
                    // image descriptor was seen.
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "gif_multiple_frames",
                        Category = "Container",
                        Severity = IssueSeverity.Info,
                        Description = $"GIF contains {frameCount} frames (animated).",
                        FixDescription = "",
                        IsFixable = false
                    });

                    // Integer division sets the threshold. With 5 frames, 5 / 2 = 2, so 3 or more
                    // zero-delay extensions trigger the warning. With 2 frames, both must be zero.
                    if (graphicControlZeroDelays > frameCount / 2)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "animated_frame_timing",
                            Category = "Image Structure",
                            Severity = IssueSeverity.Warning,
                            Description = $"Animated GIF has {graphicControlZeroDelays} frames with zero delay time out of {frameCount} total. Animation timing may be broken.",
                            FixDescription = "Re-encode with corrected frame timing.",
                            IsFixable = true
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Skip past GIF sub-blocks (recorded as length-prefixed chunks terminated by a zero-length block).
        /// Returns false if data is truncated.
        /// </summary>
        private static bool SkipGifSubBlocks(byte[] data, ref int offset)
        {
            // The cap of 10000 sub-blocks bounds the loop. Running out of the cap is reported as
            // truncation, the same as running off the end.
            int maxSubBlocks = 10000;
            while (offset < data.Length && maxSubBlocks-- > 0)
            {
                // Each sub-block is a size byte followed by that many data bytes. offset may jump
                // past the end, which makes the loop exit and return false.
                byte blockSize = data[offset];
                offset++;
                // On success, offset is left just past the zero terminator. For example, bytes 03
                // a b c 00 starting at offset 10 read size 3, move to 14, read 0 there and return
                // true with offset 15.
                if (blockSize == 0) return true; // Block terminator
                offset += blockSize;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // TIFF structural analysis (including BigTIFF)
        // ---------------------------------------------------------------

        private static void AnalyzeTiffStructure(byte[] data, FileHealthReport report)
        {
            // Eight bytes are the byte order, magic and first IFD offset. This check sits outside
            // the try, and shorter input returns with no issue.
            if (data.Length < 8) return;

            try
            {
                bool isLittleEndian;
                if (data[0] == 0x49 && data[1] == 0x49) isLittleEndian = true;       // "II"
                else if (data[0] == 0x4D && data[1] == 0x4D) isLittleEndian = false;   // "MM"
                else
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "tiff_byte_order",
                        Category = "Image Structure",
                        Severity = IssueSeverity.Error,
                        Description = "TIFF byte order marker is invalid (expected 'II' or 'MM').",
                        FixDescription = "Re-encode the image to rebuild TIFF structure.",
                        IsFixable = true
                    });
                    return;
                }

                // The magic number is read in the file's own byte order: 42 means classic TIFF and
                // 43 means BigTIFF.
                int magic = isLittleEndian ? (data[2] | (data[3] << 8)) : ((data[2] << 8) | data[3]);

                if (magic != 42 && magic != 43)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "tiff_magic",
                        Category = "Image Structure",
                        Severity = IssueSeverity.Error,
                        Description = $"TIFF magic number is {magic} (expected 42 for classic TIFF or 43 for BigTIFF).",
                        FixDescription = "Re-encode the image to rebuild TIFF structure.",
                        IsFixable = true
                    });
                    return;
                }

                // BigTIFF detection
                if (magic == 43)
                {
                    // A BigTIFF header is 16 bytes: byte order (2), magic (2), offset size (2),
                    // reserved (2) and first IFD offset (8).
                    if (data.Length < 16)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "tiff_bigtiff_header",
                            Category = "Image Structure",
                            Severity = IssueSeverity.Error,
                            Description = "BigTIFF header is truncated.",
                            FixDescription = "Re-encode the image to rebuild BigTIFF structure.",
                            IsFixable = true
                        });
                        return;
                    }

                    // BigTIFF has 8-byte offset size + 8-byte first IFD offset
                    ushort offsetSize = isLittleEndian
                        ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4, 2))
                        : BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(4, 2));
                    ushort reserved = isLittleEndian
                        ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6, 2))
                        : BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(6, 2));
                    ulong firstIfd = isLittleEndian
                        ? BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8, 8))
                        : BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(8, 8));

                    // The first IFD must lie at or after byte 16, past the header, and inside the
                    // file. The four header rules share a single issue.
                    if (offsetSize != 8 || reserved != 0 || firstIfd < 16 || firstIfd >= (ulong)data.Length)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "tiff_bigtiff_header",
                            Category = "Image Structure",
                            Severity = IssueSeverity.Error,
                            Description = $"BigTIFF header is invalid (offsetSize={offsetSize}, reserved={reserved}, firstIFD={firstIfd}).",
                            FixDescription = "Re-encode the image to rebuild BigTIFF structure.",
                            IsFixable = true
                        });
                    }
                    return; // BigTIFF uses different IFD parsing; skip standard IFD analysis
                }

                // Classic TIFF analysis
                uint ifdOffset = isLittleEndian
                    ? (uint)(data[4] | (data[5] << 8) | (data[6] << 16) | (data[7] << 24))
                    : (uint)((data[4] << 24) | (data[5] << 16) | (data[6] << 8) | data[7]);

                // A first IFD offset of 0 passes this check, but the loop below does not run for
                // it, so ifdCount stays 0 and no strip/tile issue is raised.
                if (ifdOffset >= data.Length)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "tiff_ifd_offset_invalid",
                        Category = "Image Structure",
                        Severity = IssueSeverity.Error,
                        Description = $"First IFD offset ({ifdOffset}) is beyond file size ({data.Length}).",
                        FixDescription = "Re-encode the image to rebuild TIFF structure.",
                        IsFixable = true
                    });
                    return;
                }

                // IFD chain loop detection
                var visitedOffsets = new HashSet<uint>();
                uint currentIfd = ifdOffset;
                int ifdCount = 0;
                // This is set if any IFD in the chain has a StripOffsets or TileOffsets tag, not
                // each one.
                bool foundImageData = false;

                // The walk continues while the next offset is nonzero and leaves room for the
                // 2-byte entry count, up to 100 IFDs. Stopping at the cap or at an out-of-range
                // offset adds no issue.
                while (currentIfd > 0 && currentIfd < data.Length - 2 && ifdCount < 100)
                {
                    // HashSet.Add returns false for an offset already visited, which means the
                    // chain has looped back on itself.
                    if (!visitedOffsets.Add(currentIfd))
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "tiff_ifd_loop",
                            Category = "Image Structure",
                            Severity = IssueSeverity.Error,
                            Description = "TIFF IFD chain contains a cycle (infinite loop).",
                            FixDescription = "Re-encode the image to rebuild TIFF structure.",
                            IsFixable = true
                        });
                        break;
                    }

                    int dirEntries = isLittleEndian
                        ? (data[(int)currentIfd] | (data[(int)currentIfd + 1] << 8))
                        : ((data[(int)currentIfd] << 8) | data[(int)currentIfd + 1]);

                    // Each entry is 12 bytes, and a 4-byte next-IFD offset follows them. For
                    // example, an IFD at 8 with 10 entries gives entryEnd = 8 + 2 + 120 = 130, so
                    // bytes 130..133 must exist and the file needs at least 134 bytes.
                    uint entryEnd = currentIfd + 2 + (uint)(dirEntries * 12);

                    if (entryEnd + 4 > data.Length)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "tiff_ifd_offset_invalid",
                            Category = "Image Structure",
                            Severity = IssueSeverity.Error,
                            Description = $"IFD at offset {currentIfd} with {dirEntries} entries extends beyond file.",
                            FixDescription = "Re-encode the image to rebuild TIFF structure.",
                            IsFixable = true
                        });
                        break;
                    }

                    for (int i = 0; i < dirEntries; i++)
                    {
                        uint entryOffset = currentIfd + 2 + (uint)(i * 12);
                        // Because the whole IFD was already bounds-checked, this per-entry guard
                        // only repeats that limit.
                        if (entryOffset + 12 > data.Length) break;

                        int tag = isLittleEndian
                            ? (data[(int)entryOffset] | (data[(int)entryOffset + 1] << 8))
                            : ((data[(int)entryOffset] << 8) | data[(int)entryOffset + 1]);

                        // Tags 0x0111 and 0x0144 are the StripOffsets and TileOffsets named in the
                        // missing-data issue.
                        if (tag == 0x0111 || tag == 0x0144) foundImageData = true;
                        if (tag == 0x0103)
                        {
                            // For tag 0x0103 the value is read from entry bytes 8–9, the start of
                            // the inline value field, which holds a 16-bit SHORT value.
                            int compType = isLittleEndian
                                ? (data[(int)entryOffset + 8] | (data[(int)entryOffset + 9] << 8))
                                : ((data[(int)entryOffset + 8] << 8) | data[(int)entryOffset + 9]);
                            // Codes 1 to 8 and 32773 are accepted. A new set is built for each
                            // compression entry.
                            if (!new HashSet<int> { 1, 2, 3, 4, 5, 6, 7, 8, 32773 }.Contains(compType))
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "tiff_compression_unsupported",
                                    Category = "Image Structure",
                                    Severity = IssueSeverity.Warning,
                                    Description = $"TIFF uses non-standard compression method ({compType}).",
                                    FixDescription = "Re-encode with a standard compression method.",
                                    IsFixable = true
                                });
                            }
                        }
                    }

                    // The 4 bytes after the entries give the next IFD. A value of 0 ends the chain
                    // through the loop condition.
                    currentIfd = isLittleEndian
                        ? (uint)(data[(int)entryEnd] | (data[(int)entryEnd + 1] << 8) | (data[(int)entryEnd + 2] << 16) | (data[(int)entryEnd + 3] << 24))
                        : (uint)((data[(int)entryEnd] << 24) | (data[(int)entryEnd + 1] << 16) | (data[(int)entryEnd + 2] << 8) | data[(int)entryEnd + 3]);
                    ifdCount++;
                }

                // The missing-data check only runs once at least one IFD has been read.
                if (ifdCount > 0 && !foundImageData)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "tiff_missing_stripoffsets",
                        Category = "Image Structure",
                        Severity = IssueSeverity.Error,
                        Description = "TIFF file is missing both StripOffsets and TileOffsets tags. Image data cannot be located.",
                        FixDescription = "Re-encode the image to rebuild TIFF structure.",
                        IsFixable = true
                    });
                }
            }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------
        // Shared image structure analysis (applies to all formats)
        // ---------------------------------------------------------------

        private static void CheckImageSignature(string filePath, string ext, FileHealthReport report)
        {
            try
            {
                // Only a single Read is made, so fewer than 12 bytes may arrive. Files yielding
                // under 2 bytes return with no issue, and any unread bytes stay zero for the
                // signature comparison.
                var headerBytes = new byte[12];
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (fs.Read(headerBytes, 0, headerBytes.Length) < 2) return;
                }

                // Extensions with no entry in ImageSignatures are not checked at all.
                if (ImageSignatures.TryGetValue(ext, out var signatures))
                {
                    if (!MatchesAnySignature(headerBytes, signatures))
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "signature_mismatch",
                            Category = "Container",
                            Severity = IssueSeverity.Warning,
                            Description = $"File extension is {ext} but the file header does not match the expected signature.",
                            FixDescription = "Re-encode the file to ensure header matches content.",
                            IsFixable = true
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        private static void CheckExifOrientation(SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image, FileHealthReport report)
        {
            try
            {
                // A missing metadata object or EXIF profile means there is nothing to check, and
                // no issue is added.
                var profile = image.Metadata?.ExifProfile;
                if (profile == null) return;

                if (profile.GetValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.Orientation) is { } orientationValue)
                {
                    // An orientation of 1 is upright. Any other value, including numbers outside
                    // the usual 1–8, is reported.
                    if (orientationValue != null && orientationValue.Value != 1)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "exif_orientation",
                            Category = "Metadata",
                            Severity = IssueSeverity.Warning,
                            Description = $"Image has EXIF orientation tag set to {orientationValue.Value} (not upright). Some viewers may display it rotated.",
                            FixDescription = "Apply the rotation physically and reset the orientation tag to 1.",
                            IsFixable = true
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        private static void CheckIccProfile(SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image, FileHealthReport report)
        {
            // Exceptions while reading Metadata or Entries reach the outer catch, which records
            // corrupt_icc_profile. Failures while converting the profile to bytes are caught
            // separately and add nothing.
            try
            {
                var iccProfile = image.Metadata?.IccProfile;
                if (iccProfile == null) return;

                var entries = iccProfile.Entries;
                // A profile object with no entries is treated as empty or corrupt.
                if (entries == null || entries.Length == 0)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "empty_icc_profile",
                        Category = "Metadata",
                        Severity = IssueSeverity.Warning,
                        Description = "Image has an empty or corrupt ICC color profile.",
                        FixDescription = "Strip the invalid ICC profile and save a clean copy.",
                        IsFixable = true
                    });
                }
                else
                {
                    // Try to get profile bytes to analyze
                    try
                    {
                        var bytes = iccProfile.ToByteArray();
                        if (bytes != null && bytes.Length != 0)
                        {
                            // Check for wide-gamut or CMYK profiles that may display incorrectly
                            string profileDesc = Encoding.ASCII.GetString(bytes).ToLowerInvariant();
                            // The whole profile byte array is decoded as ASCII, lowercased and
                            // searched, so a match can come from any text in the profile, not only
                            // its description.
                            if (profileDesc.Contains("adobe rgb") || profileDesc.Contains("prophoto") || profileDesc.Contains("display p3"))
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "color_profile_non_srgb",
                                    Category = "Color",
                                    Severity = IssueSeverity.Info,
                                    Description = "Image uses a wide-gamut color profile (not sRGB). Colors may shift on sRGB displays.",
                                    FixDescription = "Strip color profile and convert to sRGB during re-encode.",
                                    IsFixable = true
                                });
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
                // If we can't read the profile, it may be corrupt
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "corrupt_icc_profile",
                    Category = "Metadata",
                    Severity = IssueSeverity.Warning,
                    Description = "ICC color profile could not be read and may be corrupt.",
                    FixDescription = "Strip the corrupt ICC profile.",
                    IsFixable = true
                });
            }
        }

        private static void CheckImageTruncation(string filePath, string ext, FileHealthReport report)
        {
            try
            {
                // FileInfo supplies the length, so short files are skipped without opening them.
                var fi = new FileInfo(filePath);

                // JPEG: check for missing EOI
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".jfif" || ext == ".jpe")
                {
                    // Extensions are compared exactly, so upper-case ones such as ".JPG" skip this
                    // check.
                    if (fi.Length >= 2)
                    {
                        byte[] tail = new byte[2];
                        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // Only the last two bytes are read, and the count returned by Read is
                            // not checked.
                            fs.Seek(-2, SeekOrigin.End);
                            fs.Read(tail, 0, 2);
                        }
                        if (tail[0] != 0xFF || tail[1] != 0xD9)
                        {
                            // This issue is skipped if AnalyzeJpegStructure already added
                            // jpeg_remove_eoi or jpeg_truncate_scan, so running the structural
                            // walk first leaves those IDs and drops this one.
                            if (!report.Issues.Any(i => i.Id == "jpeg_remove_eoi" || i.Id == "jpeg_truncate_scan"))
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "jpeg_truncated",
                                    Category = "Data",
                                    Severity = IssueSeverity.Warning,
                                    Description = "JPEG file is missing the end-of-image marker — file may be truncated.",
                                    FixDescription = "Re-encode to save all recoverable pixel data.",
                                    IsFixable = true
                                });
                            }
                        }
                    }
                }

                // PNG: check for incomplete IEND
                if (ext == ".png")
                {
                    // A complete PNG ends with the 12-byte IEND chunk: a 4-byte length, the 4-byte
                    // type and a 4-byte CRC. Those last 12 bytes are read.
                    if (fi.Length >= 12)
                    {
                        byte[] tail = new byte[12];
                        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            fs.Seek(-12, SeekOrigin.End);
                            fs.Read(tail, 0, 12);
                        }
                        string tailStr = Encoding.ASCII.GetString(tail);
                        // The text "IEND" may sit anywhere in the last 12 bytes for the check to
                        // pass, so a file cut inside the CRC still passes.
                        if (!tailStr.Contains("IEND"))
                        {
                            // The warning is skipped when png_remove_iend is already in the
                            // report, so the same defect is not reported under two IDs.
                            if (!report.Issues.Any(i => i.Id == "png_remove_iend"))
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "png_truncated",
                                    Category = "Data",
                                    Severity = IssueSeverity.Warning,
                                    Description = "PNG file is missing the IEND chunk — file may be truncated.",
                                    FixDescription = "Re-encode to save all recoverable pixel data.",
                                    IsFixable = true
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
