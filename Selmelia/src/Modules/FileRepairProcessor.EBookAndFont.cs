/*
 * Checks EPUB, MOBI/AZW and TrueType/OpenType files for structural damage and repairs eBooks,
 * recording each finding in a FileHealthReport as a FileHealthIssue with a fixed Id string. The
 * analysers read only headers and directories: the ZIP container, mimetype and container.xml for
 * EPUB; the PalmDB header, record list and MOBI magic for MOBI; and the offset table and table
 * directory for sfnt fonts. Repair receives the issues found earlier and keys its actions on their
 * Ids, so the Id strings written by analysis and tested by repair must stay identical. EPUB repair
 * extracts to a temporary folder, patches files and repackages them; MOBI repair runs Calibre's
 * ebook-convert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;                           
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Selmelia.Utilities;


namespace Selmelia.Modules
{
    public static partial class FileRepairProcessor
    {
        /// <summary>
        /// Runs the cheapest checks first and returns at the first container-level failure: file
        /// size, then the raw signature bytes, then opening as a ZIP. Only a readable archive goes
        /// on to the mimetype and container.xml checks, which add issues independently of each
        /// other.
        /// </summary>
        private static void AnalyzeEpubFile(string filePath, FileHealthReport report)
        {
            var fileInfo = new FileInfo(filePath);
            // 22 bytes is the size of a ZIP end-of-central-directory record, the smallest a valid
            // ZIP can be; anything shorter cannot be opened, so the issue is marked unfixable.
            if (fileInfo.Length < 22)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "epub_too_small",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "EPUB file is too small to be a valid ZIP container.",
                    IsFixable = false
                });
                return;
            }

            // Phase 1: Read raw ZIP local file header signature (first 4 bytes)
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The signature stream is closed before ZipFile.OpenRead opens the file again;
                // FileShare.ReadWrite lets the check run while another process has the file open
                // for writing.
                var buffer = new byte[4];
                // The byte count returned is not examined; the 22-byte minimum above ensures four
                // bytes exist.
                stream.Read(buffer, 0, 4);
                // Accepts the local file header signature, which starts an archive with entries,
                // or the end-of-central-directory signature, which is all an archive with no
                // entries holds. Any other start means not a ZIP at all and is unfixable, unlike
                // the later open failure.
                bool isPkSignature = (buffer[0] == 0x50 && buffer[1] == 0x4B && buffer[2] == 0x03 && buffer[3] == 0x04) ||
                                    (buffer[0] == 0x50 && buffer[1] == 0x4B && buffer[2] == 0x05 && buffer[3] == 0x06);
                if (!isPkSignature)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "epub_not_zip",
                        Category = "Container",
                        Severity = IssueSeverity.Critical,
                        Description = "EPUB file does not have a valid ZIP signature. The container may be severely corrupted.",
                        FixDescription = "Cannot repair — file is not a valid ZIP container.",
                        IsFixable = false
                    });
                    return;
                }
            }

            // Phase 2: Try to open as ZIP
            ZipArchive archive;
            // Only InvalidDataException, which ZipArchive throws for a malformed archive, is
            // marked fixable because repair can try to extract what remains; any other failure,
            // such as an I/O or access error, is reported as unfixable with its message.
            try
            {
                archive = ZipFile.OpenRead(filePath);
            }
            catch (InvalidDataException)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "epub_zip_corrupt",
                    Category = "Container",
                    Severity = IssueSeverity.Error,
                    Description = "EPUB ZIP container is corrupted and cannot be opened.",
                    FixDescription = "Extract recoverable contents and rebuild the EPUB.",
                    IsFixable = true
                });
                return;
            }
            catch (Exception ex)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "epub_zip_error",
                    Category = "Container",
                    Severity = IssueSeverity.Error,
                    Description = "Error opening EPUB as ZIP: " + ex.Message,
                    IsFixable = false
                });
                return;
            }

            // Owning the archive in a using block disposes it on every path out of the checks
            // below.
            using (archive)
            {
                // Materialised once in the order ZipArchive reports them (central directory
                // order), so index 0 is the first stored entry and every lookup below searches the
                // same list.
                var entries = archive.Entries.ToList();

                // Check for mimetype entry (must be first and stored uncompressed)
                var mimetypeEntry = entries.FirstOrDefault(e => string.Equals(e.FullName, "mimetype", StringComparison.Ordinal));
                // The mimetype name is matched case-sensitively, while container.xml and the OPF
                // path below are matched ignoring case; an entry named 'MIMETYPE' therefore counts
                // as missing.
                if (mimetypeEntry == null)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "epub_missing_mimetype",
                        Category = "Container",
                        Severity = IssueSeverity.Error,
                        Description = "EPUB is missing the required 'mimetype' entry.",
                        FixDescription = "Add the mimetype entry as the first uncompressed entry.",
                        IsFixable = true
                    });
                }
                else
                {
                    // Check if mimetype is the first entry
                    if (entries.Count > 0 && entries[0].FullName != "mimetype")
                    {
                        // Entries.Count is at least one here because the mimetype entry was found,
                        // so index 0 is always valid.
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "epub_mimetype_not_first",
                            Category = "Container",
                            Severity = IssueSeverity.Warning,
                            Description = "EPUB 'mimetype' entry is not the first entry in the ZIP (required by EPUB spec).",
                            FixDescription = "Repackage EPUB with mimetype as the first entry.",
                            IsFixable = true
                        });
                    }

                    // Check if mimetype is compressed (must be stored uncompressed)
                    if (mimetypeEntry.CompressedLength != mimetypeEntry.Length)
                    {
                        // A stored entry has equal compressed and uncompressed lengths; any
                        // difference means a compression method was applied.
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "epub_mimetype_compressed",
                            Category = "Container",
                            Severity = IssueSeverity.Warning,
                            Description = "EPUB 'mimetype' entry is compressed but should be stored uncompressed.",
                            FixDescription = "Repackage EPUB with mimetype stored uncompressed.",
                            IsFixable = true
                        });
                    }

                    // Check mimetype content value
                    try
                    {
                        // Read as ASCII and trimmed, so a trailing newline or spaces around the
                        // value raise no issue, while the comparison stays case-sensitive. Any
                        // read failure is swallowed and adds no issue.
                        using var reader = new StreamReader(mimetypeEntry.Open(), System.Text.Encoding.ASCII);
                        string mimeValue = reader.ReadToEnd().Trim();
                        if (mimeValue != "application/epub+zip")
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "epub_mimetype_content",
                                Category = "Container",
                                Severity = IssueSeverity.Warning,
                                Description = $"EPUB mimetype value is '{mimeValue}', expected 'application/epub+zip'.",
                                FixDescription = "Correct the mimetype value.",
                                IsFixable = true
                            });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Runs whether or not the mimetype checks found problems, so one analysis can
                // report issues from both.
                var containerXmlEntry = entries.FirstOrDefault(e => string.Equals(e.FullName, "META-INF/container.xml", StringComparison.OrdinalIgnoreCase));
                if (containerXmlEntry == null)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "epub_missing_container",
                        Category = "Container",
                        Severity = IssueSeverity.Error,
                        Description = "EPUB is missing META-INF/container.xml (required by EPUB spec).",
                        FixDescription = "Attempt to locate OPF file and regenerate container.xml.",
                        IsFixable = true
                    });
                }
                else
                {
                    // Verify container.xml references an existing OPF file
                    try
                    {
                        string containerXml;
                        using (var reader = new StreamReader(containerXmlEntry.Open(), System.Text.Encoding.UTF8))
                        {
                            containerXml = reader.ReadToEnd();
                        }

                        // The helper returns null both when no rootfile with a full-path attribute
                        // exists and when the XML cannot be parsed, so either case is reported
                        // here as a missing rootfile.
                        string opfPath = ExtractOpfPathFromContainer(containerXml);
                        if (string.IsNullOrEmpty(opfPath))
                        {
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "epub_container_no_rootfile",
                                Category = "Data",
                                Severity = IssueSeverity.Error,
                                Description = "container.xml does not specify a rootfile (OPF file path).",
                                FixDescription = "Search for OPF file in archive and regenerate container.xml.",
                                IsFixable = true
                            });
                        }
                        else
                        {
                            // full-path is compared with entry names as written, ignoring only
                            // case; a value with a leading slash or backslashes matches no entry.
                            bool opfExists = entries.FirstOrDefault(e => string.Equals(e.FullName, opfPath, StringComparison.OrdinalIgnoreCase)) != null;
                            if (!opfExists)
                            {
                                report.Issues.Add(new FileHealthIssue
                                {
                                    Id = "epub_missing_opf",
                                    Category = "Data",
                                    Severity = IssueSeverity.Error,
                                    Description = $"OPF file '{opfPath}' referenced in container.xml does not exist in the archive.",
                                    FixDescription = "Search for OPF file and update container.xml reference.",
                                    IsFixable = true
                                });
                            }
                        }
                    }
                    catch (System.Xml.XmlException)
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = "epub_container_invalid_xml",
                            Category = "Data",
                            Severity = IssueSeverity.Error,
                            Description = "container.xml contains invalid XML.",
                            FixDescription = "Attempt to regenerate container.xml from archive contents.",
                            IsFixable = true
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Looks for the first rootfile element that carries a full-path attribute, first in the
        /// OCF container namespace and, if none is found, as an element with no namespace, so files
        /// that omit the xmlns declaration still resolve. Any parse or XPath error yields null
        /// instead of an exception.
        /// </summary>
        private static string? ExtractOpfPathFromContainer(string containerXml)
        {
            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(containerXml);
                var ns = new System.Xml.XmlNamespaceManager(doc.NameTable);
                // The 'ocf' prefix exists only for the XPath query; it need not match any prefix
                // used in the document, since XPath matches by namespace URI.
                ns.AddNamespace("ocf", "urn:oasis:names:tc:opendocument:xmlns:container");
                var rootfileNode = doc.SelectSingleNode("//ocf:rootfile[@full-path]", ns);
                if (rootfileNode != null)
                {
                    // The attribute value is returned untrimmed and may be empty; the caller
                    // treats empty and null alike.
                    return rootfileNode.Attributes?["full-path"]?.Value;
                }
                // Fallback: try without namespace
                rootfileNode = doc.SelectSingleNode("//rootfile[@full-path]");
                return rootfileNode?.Attributes?["full-path"]?.Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Validates the PalmDB header, then the record list size, then the first record offset,
        /// then the MOBI magic inside record 0. Each failure that makes the next step meaningless
        /// returns early, while an unrecognised type/creator only adds a warning and analysis
        /// continues.
        /// </summary>
        private static void AnalyzeMobiFile(string filePath, FileHealthReport report)
        {
            var fileInfo = new FileInfo(filePath);
            long fileSize = fileInfo.Length;

            // PalmDB header is at least 78 bytes
            if (fileSize < 78)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mobi_too_small",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = $"MOBI/AZW file is too small to contain a valid PalmDB header.",
                    IsFixable = false
                });
                return;
            }

            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = new byte[78];
            // All PalmDB numbers are big-endian; the read count is not checked, relying on the
            // 78-byte size check above.
            stream.Read(header, 0, 78);

            string name = System.Text.Encoding.ASCII.GetString(header, 0, 32).TrimEnd('\0');
            // byte 32-35 are attributes/version
            byte attr = header[32];
            byte version = header[33];
            // byte 36-39 creationDate, byte 40-43 modificationDate
            // byte 44-47 lastBackupDate
            string typeStr = System.Text.Encoding.ASCII.GetString(header, 60, 4);
            // Type and creator are the four ASCII bytes at offsets 60 and 64; the record count is
            // the big-endian 16-bit value at bytes 76-77, so bytes 01 2C give 300.
            string creatorStr = System.Text.Encoding.ASCII.GetString(header, 64, 4);
            // byte 68-75 uniqueIDseed, byte 76-77 recordCount
            ushort recordCount = (ushort)((header[76] << 8) | header[77]);

            // Check type/creator
            if (typeStr != "BOOK" || creatorStr != "MOBI")
            {
                // Also accept TEXt/REAd (older PalmDOC)
                if (typeStr != "BOOK" && typeStr != "TEXt" && creatorStr != "MOBI" && creatorStr != "REAd")
                {
                    // The outer test lets the exact BOOK/MOBI pair through; the inner one raises
                    // the warning only when the type is neither BOOK nor TEXt and the creator is
                    // neither MOBI nor REAd, so a file with one recognised field passes, e.g.
                    // 'TEXt/MOBI' or 'XXXX/REAd'.
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "mobi_type_creator",
                        Category = "Metadata",
                        Severity = IssueSeverity.Warning,
                        Description = $"PalmDB type/creator is '{typeStr}/{creatorStr}', expected 'BOOK/MOBI' or 'TEXt/REAd'.",
                        FixDescription = "Round-trip convert with Calibre to fix metadata.",
                        IsFixable = true
                    });
                }
            }

            // Check record count
            if (recordCount == 0)
            {
                // With no records there is no record 0 to hold a MOBI header, so the later checks
                // are skipped.
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mobi_no_records",
                    Category = "Data",
                    Severity = IssueSeverity.Error,
                    Description = "PalmDB header reports 0 records.",
                    FixDescription = "Round-trip convert with Calibre to rebuild records.",
                    IsFixable = true
                });
                return;
            }

            // Check that the record list fits in the file
            long expectedListEnd = 78L + (recordCount * 8L);
            // Each record list entry is 8 bytes, directly after the 78-byte header: with 300
            // records the list ends at 78 + 300 × 8 = 2478, so a 2000-byte file is reported as
            // truncated. The 8L keeps the multiplication in long.
            if (expectedListEnd > fileSize)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mobi_records_truncated",
                    Category = "Data",
                    Severity = IssueSeverity.Error,
                    Description = $"File is too small to hold {recordCount} record entries (need {expectedListEnd} bytes, file is {fileSize}).",
                    FixDescription = "File may be truncated. Round-trip convert with Calibre if possible.",
                    IsFixable = true
                });
                return;
            }

            // Read the first record entry offset and check it points somewhere sane
            byte[] firstRecord = new byte[8];
            // Only the first 4 bytes of entry 0 are decoded, as the big-endian file offset of
            // record 0; bytes 00 00 01 00 give 256.
            stream.Seek(78, SeekOrigin.Begin);
            stream.Read(firstRecord, 0, 8);
            uint firstRecordOffset = (uint)((firstRecord[0] << 24) | (firstRecord[1] << 16) | (firstRecord[2] << 8) | firstRecord[3]);

            // An offset at or past the end of the file cannot start a record, so the header check
            // that follows would read nothing.
            if (firstRecordOffset >= (uint)fileSize)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mobi_first_record_offset",
                    Category = "Data",
                    Severity = IssueSeverity.Error,
                    Description = $"First record offset ({firstRecordOffset}) is beyond file boundary.",
                    FixDescription = "Round-trip convert with Calibre to rebuild.",
                    IsFixable = true
                });
                return;
            }

            // Check MOBI header magic inside the first record (record 0 = MOBI header)
            long mobiHeaderStart = firstRecordOffset + 16; // PalmDOC header (16 bytes) before MOBI header
            // Record 0 begins with a 16-byte PalmDOC header, so the magic is read 16 bytes in:
            // with record 0 at offset 256, bytes 272-275 must read 'MOBI'. If those four bytes
            // would run past the end of the file, a truncated-header issue is reported instead.
            if (mobiHeaderStart + 4 <= fileSize)
            {
                byte[] magic = new byte[4];
                stream.Seek(mobiHeaderStart, SeekOrigin.Begin);
                stream.Read(magic, 0, 4);
                string mobiMagic = System.Text.Encoding.ASCII.GetString(magic, 0, 4);
                if (mobiMagic != "MOBI")
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "mobi_header_magic",
                        Category = "Data",
                        Severity = IssueSeverity.Error,
                        Description = $"MOBI header magic not found at expected position (found '{mobiMagic}', expected 'MOBI').",
                        FixDescription = "MOBI header may be damaged. Round-trip convert with Calibre.",
                        IsFixable = true
                    });
                }
            }
            else
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "mobi_header_truncated",
                    Category = "Data",
                    Severity = IssueSeverity.Error,
                    Description = "First record is too small to contain a MOBI header.",
                    FixDescription = "File may be truncated. Round-trip convert with Calibre if possible.",
                    IsFixable = true
                });
            }
        }

        /// <summary>
        /// Dispatches on the lowercased extension of the input path, not on file content; .azw and
        /// .azw3 share the MOBI path. Unknown extensions set a failure on the result without
        /// throwing.
        /// </summary>
        internal static async Task RepairEBookFileAsync(string inputPath, string outputPath, List<FileHealthIssue> issues, FileRepairResult result, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            string ext = Path.GetExtension(inputPath).ToLowerInvariant();
            // Progress values are fractions of the whole repair; the format-specific methods
            // continue from 0.3 upward.
            progress?.Report(0.2);

            switch (ext)
            {
                case ".epub":
                    await RepairEpubFileAsync(inputPath, outputPath, issues, result, progress, cancellationToken);
                    break;
                case ".mobi":
                case ".azw":
                case ".azw3":
                    await RepairMobiFileAsync(inputPath, outputPath, issues, result, progress, cancellationToken);
                    break;
                default:
                    result.Success = false;
                    result.ErrorMessage = $"eBook format '{ext}' is not supported for repair.";
                    break;
            }
        }

        /// <summary>
        /// Extracts the EPUB into a new temporary folder, patches mimetype and container.xml on
        /// disk according to which issue Ids were reported, then writes a new archive with mimetype
        /// first and stored, followed by every other extracted file compressed. Patches depend only
        /// on the Ids passed in, so with an empty issue list the EPUB is repackaged without
        /// patching.
        /// </summary>
        private static async Task RepairEpubFileAsync(string inputPath, string outputPath, List<FileHealthIssue> issues, FileRepairResult result, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            // Ids are matched ignoring case.
            var issueIds = new HashSet<string>(issues.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            // A GUID in 'N' format (32 hex digits, no hyphens) keeps concurrent repairs from
            // sharing a folder; the finally block below removes it.
            string tempDir = Path.Combine(Path.GetTempPath(), $"selmelia_epubrepair_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDir);

            try
            {
                progress?.Report(0.3);

                // Extract EPUB contents (handles corrupted containers by trying multiple methods)
                try
                {
                    // ExtractToDirectory throws if the archive is unreadable or a target file
                    // already exists, and a failure can leave some files already extracted in the
                    // folder.
                    ZipFile.ExtractToDirectory(inputPath, tempDir);
                }
                catch (Exception ex)
                {
                    // Try 7-Zip fallback for corrupted ZIPs
                    string? sevenZip = Find7ZipPath();
                    // 7-Zip is tried only when a path to it can be found; without it the original
                    // extraction error is reported.
                    if (sevenZip != null)
                    {
                        // 'x' extracts with folder structure, -o sets the output folder, -y
                        // answers prompts with yes and -aoa overwrites existing files, which
                        // covers anything the failed first attempt already wrote.
                        var (exitCode, _, err) = await RunProcessAsync(sevenZip, $"x \"{inputPath}\" -o\"{tempDir}\" -y -aoa", 120000, cancellationToken);
                        // Only the exit code decides; the error text, if any, becomes the message.
                        if (exitCode != 0)
                        {
                            result.Success = false;
                            result.ErrorMessage = "Failed to extract EPUB contents: " + err?.Trim();
                            result.FixesFailed.Add("EPUB extraction");
                            return;
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.ErrorMessage = "Failed to extract EPUB contents: " + ex.Message;
                        result.FixesFailed.Add("EPUB extraction");
                        return;
                    }
                }
                // Cancellation is observed here between phases; throwing still runs the finally
                // block, so the temporary folder is removed.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(0.5);

                // Fix mimetype file
                string mimetypePath = Path.Combine(tempDir, "mimetype");
                // Any of the four mimetype issues triggers the rewrite. The text written here
                // mainly ensures the file exists, because the archive entry below is always filled
                // with the literal string rather than this file's bytes.
                if (issueIds.Contains("epub_missing_mimetype") || issueIds.Contains("epub_mimetype_content") ||
                    issueIds.Contains("epub_mimetype_not_first") || issueIds.Contains("epub_mimetype_compressed"))
                {
                    // UTF8Encoding(false) omits a byte-order mark, so the file holds exactly the
                    // 20 ASCII characters.
                    File.WriteAllText(mimetypePath, "application/epub+zip", new System.Text.UTF8Encoding(false));
                    result.FixesApplied.Add("Fixed mimetype entry (content set to 'application/epub+zip')");
                }

                // Fix container.xml
                string metaInfDir = Path.Combine(tempDir, "META-INF");
                string containerXmlPath = Path.Combine(metaInfDir, "container.xml");
                // Any of the four container issues leads to a regenerated container.xml with a
                // single rootfile, replacing the extracted one if present.
                if (issueIds.Contains("epub_missing_container") || issueIds.Contains("epub_container_invalid_xml") ||
                    issueIds.Contains("epub_container_no_rootfile") || issueIds.Contains("epub_missing_opf"))
                {
                    // Find an OPF file in the extracted archive
                    string? opfPath = FindOpfFile(tempDir);
                    // FindOpfFile returns a full path under tempDir, which is turned into an
                    // archive-relative path below.
                    if (opfPath != null)
                    {
                        // Strips the temp folder prefix and leading separators, then switches to
                        // the forward slashes that ZIP entry names use: '<temp>\OEBPS\content.opf'
                        // becomes 'OEBPS/content.opf'.
                        string relativeOpf = opfPath.Substring(tempDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        relativeOpf = relativeOpf.Replace('\\', '/');
                        // META-INF may be absent when container.xml was missing; CreateDirectory
                        // does nothing if it already exists.
                        Directory.CreateDirectory(metaInfDir);
                        string containerContent = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                            $"<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n" +
                            $"  <rootfiles>\n" +
                            $"    <rootfile full-path=\"{relativeOpf}\" media-type=\"application/oebps-package+xml\"/>\n" +
                            $"  </rootfiles>\n" +
                            $"</container>";
                        File.WriteAllText(containerXmlPath, containerContent, new System.Text.UTF8Encoding(false));
                        result.FixesApplied.Add($"Rebuilt container.xml pointing to '{relativeOpf}'");
                    }
                    else
                    {
                        // Failing to find an OPF is recorded but does not stop repackaging, and
                        // the result can still end as successful.
                        result.FixesFailed.Add("Could not locate an OPF file to reference in container.xml");
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(0.7);

                // Repackage EPUB with correct entry order and compression
                if (File.Exists(outputPath)) File.Delete(outputPath);

                // Any existing output is removed first. The ZipArchive is disposed before the
                // FileStream, which writes the central directory, so the size check below runs
                // only on a finished file. AddDirectoryToZipRecursive then adds every extracted
                // file except mimetype.
                using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                using (var archive = new ZipArchive(fs, ZipArchiveMode.Create, false))
                {
                    // Write mimetype first, uncompressed
                    if (File.Exists(mimetypePath))
                    {
                        // NoCompression stores the entry, and being created first makes it the
                        // first entry in the archive. If no mimetype file exists (none extracted
                        // and no mimetype issue reported), the archive is written without one.
                        var entry = archive.CreateEntry("mimetype", CompressionLevel.NoCompression);
                        // The literal value is written, not the extracted file's content, so a
                        // wrong value is replaced even when the file was not rewritten above.
                        using var entryStream = entry.Open();
                        byte[] mimeBytes = System.Text.Encoding.ASCII.GetBytes("application/epub+zip");
                        entryStream.Write(mimeBytes, 0, mimeBytes.Length);
                    }

                    // Write remaining files
                    AddDirectoryToZipRecursive(archive, tempDir, tempDir, "mimetype");
                }

                progress?.Report(0.9);

                // Success means only that a non-empty file was produced; the repackaged EPUB is
                // not analysed again.
                if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                {
                    result.Success = true;
                    result.FixesApplied.Add("Repackaged EPUB with correct entry order and compression");
                }
                else
                {
                    result.Success = false;
                    result.ErrorMessage = "Failed to create repaired EPUB file.";
                    result.FixesFailed.Add("EPUB repackaging");
                }
            }
            finally
            {
                // Cleanup errors, such as a file still locked, are ignored so they do not replace
                // the outcome of the repair.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Adds every file under sourceDir in one pass (GetFiles with AllDirectories does the
        /// recursion), naming each entry by its path relative to baseDir with forward slashes. Only
        /// files are added, so empty folders are not stored, and entry order follows the order
        /// GetFiles returns.
        /// </summary>
        private static void AddDirectoryToZipRecursive(ZipArchive archive, string sourceDir, string baseDir, string excludeEntry)
        {
            foreach (string filePath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string relPath = filePath.Substring(baseDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                relPath = relPath.Replace('\\', '/');
                // The exclusion ignores case, so a file named 'MIMETYPE' is skipped as well; this
                // keeps the mimetype written first from being added a second time.
                if (string.Equals(relPath, excludeEntry, StringComparison.OrdinalIgnoreCase)) continue;

                // Optimal compression is used for everything except mimetype; each entry stream is
                // closed at the end of its iteration, before the next entry is created.
                var entry = archive.CreateEntry(relPath, CompressionLevel.Optimal);
                using var entryStream = entry.Open();
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                fileStream.CopyTo(entryStream);
            }
        }

        /// <summary>
        /// Prefers OEBPS/content.opf; otherwise returns the first .opf found anywhere under
        /// baseDir, where the file system's enumeration order decides between several. Returns null
        /// if none exists or the search throws.
        /// </summary>
        private static string? FindOpfFile(string baseDir)
        {
            // Common locations: OEBPS/content.opf, or any .opf file in root
            string defaultOpf = Path.Combine(baseDir, "OEBPS", "content.opf");
            if (File.Exists(defaultOpf)) return defaultOpf;

            try
            {
                var opfFiles = Directory.GetFiles(baseDir, "*.opf", SearchOption.AllDirectories);
                if (opfFiles.Length > 0) return opfFiles[0];
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Repairs by converting the input into outputPath with ebook-convert, which chooses the
        /// output format from the output file's extension, so the result is a fresh conversion
        /// rather than a patched copy. The reported issues only decide which extra fix descriptions
        /// are listed.
        /// </summary>
        private static async Task RepairMobiFileAsync(string inputPath, string outputPath, List<FileHealthIssue> issues, FileRepairResult result, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            string? ebookConvertPath = FindEBookConvertPath();
            // There is no fallback without the converter; the method fails before reporting any
            // progress.
            if (ebookConvertPath == null)
            {
                result.Success = false;
                result.ErrorMessage = "Calibre (ebook-convert) is not available — cannot repair MOBI/AZW files. Install the eBook module to enable MOBI repair.";
                return;
            }

            progress?.Report(0.3);

            // Round-trip through Calibre to rebuild the PalmDB and MOBI headers
            string inputExt = Path.GetExtension(inputPath).ToLowerInvariant();
            string outputExt = Path.GetExtension(outputPath).ToLowerInvariant();

            // Both paths are wrapped in double quotes so paths containing spaces stay single
            // arguments.
            string arguments = $"\"{inputPath}\" \"{outputPath}\"";
            var (exitCode, _, stderr) = await RunProcessAsync(ebookConvertPath, arguments, 300000, cancellationToken);
            progress?.Report(0.8);

            // Success requires a zero exit code and a non-empty output file; either alone is not
            // enough.
            if (exitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
            {
                result.Success = true;
                result.FixesApplied.Add("Round-trip converted through Calibre (PalmDB and MOBI headers rebuilt)");
                // These entries are added because the issues were reported before conversion, not
                // because the converted file was checked for them.
                var idSet = new HashSet<string>(issues.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
                if (idSet.Contains("mobi_type_creator")) result.FixesApplied.Add("Corrected PalmDB type/creator fields");
                if (idSet.Contains("mobi_header_magic")) result.FixesApplied.Add("Rebuilt MOBI header");
                if (idSet.Contains("mobi_records_truncated") || idSet.Contains("mobi_no_records")) result.FixesApplied.Add("Rebuilt PalmDB record list");
            }
            else
            {
                result.Success = false;
                // Falls back to 'Unknown error' when the tool wrote nothing to stderr.
                string err = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : "Unknown error";
                result.ErrorMessage = $"Calibre ebook-convert failed (exit code {exitCode}): {err}";
                result.FixesFailed.Add("Calibre round-trip conversion");
            }
        }

        /// <summary>
        /// Asks EbookConverterUtility first, treating any exception like a failed lookup, then
        /// tries three fixed paths under the application's base directory in order and returns the
        /// first that exists, or null.
        /// </summary>
        private static string? FindEBookConvertPath()
        {
            try
            {
                if (EbookConverterUtility.TryResolveEbookConvertExecutable(out var resolvedPath, out _))
                    return resolvedPath;
            }
            catch (Exception) { }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var candidate in new[]
            {
                Path.Combine(baseDir, "resources", "tools", "calibre", "ebook-convert.exe"),
                Path.Combine(baseDir, "resources", "calibre", "ebook-convert.exe"),
                Path.Combine(baseDir, "Resources", "tools", "calibre", "ebook-convert.exe")
            })
            {
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Font files (.ttf, .otf, .woff, .woff2)
        // ------------------------------------------------------------------

        internal static async Task AnalyzeFontFileAsync(string filePath, FileHealthReport report, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            // Runs the synchronous analysers on a thread-pool task. The token given to Task.Run
            // only cancels the task if cancellation is requested before it starts; the analysers
            // do not observe it. Any exception from an analyser is caught and recorded as
            // font_analysis_error, so once started the task completes normally.
            string ext = Path.GetExtension(filePath).ToLowerInvariant();

            await Task.Run(() =>
            {
                progress?.Report(0.2);

                try
                {
                    // Dispatch uses the lowercased extension; .ttf and .otf share the sfnt
                    // analyser, which compares the outline version with the extension.
                    switch (ext)
                    {
                        case ".ttf":
                        case ".otf":
                            AnalyzeSfntFont(filePath, ext, report);
                            break;
                        case ".woff":
                            AnalyzeWoffFont(filePath, report);
                            break;
                        case ".woff2":
                            AnalyzeWoff2Font(filePath, report);
                            break;
                        default:
                            report.Issues.Add(new FileHealthIssue
                            {
                                Id = "font_unsupported_format",
                                Category = "Format",
                                Severity = IssueSeverity.Info,
                                Description = $"Font format '{ext}' is not supported for detailed structural analysis.",
                                IsFixable = false
                            });
                            break;
                    }
                }
                catch (Exception ex)
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "font_analysis_error",
                        Category = "Data",
                        Severity = IssueSeverity.Error,
                        Description = "Font analysis encountered an error: " + ex.Message,
                        IsFixable = false
                    });
                }

                progress?.Report(0.8);
            }, cancellationToken);
        }

        /// <summary>
        /// Reads the 12-byte offset table, then the 16-byte table records after it, checking the
        /// version, table count, binary-search field, record bounds and required tables. Failures
        /// that make the directory unreadable return early; the version and searchRange checks only
        /// add issues and analysis goes on.
        /// </summary>
        private static void AnalyzeSfntFont(string filePath, string ext, FileHealthReport report)
        {
            long fileSize = new FileInfo(filePath).Length;
            // 28 bytes is the 12-byte offset table plus one 16-byte table record, the least a font
            // with a single table needs.
            if (fileSize < 28)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "font_too_small",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "Font file is too small to contain a valid offset table.",
                    FixDescription = "File may be truncated. Try re-saving with fonttools.",
                    IsFixable = true
                });
                return;
            }

            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = new byte[12];
            // Unlike the other header reads in this file, this one checks the count returned.
            int read = stream.Read(header, 0, 12);
            if (read < 12)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "font_header_unreadable",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "Could not read font offset table header.",
                    IsFixable = false
                });
                return;
            }

            // Big-endian, like all sfnt fields; 0x00010000 marks TrueType outlines and the ASCII
            // tag 'OTTO' marks CFF outlines.
            uint sfVersion = ReadUInt32BE(header, 0);
            bool isTrueTypeOutline = sfVersion == 0x00010000; // version 1.0 for TrueType outlines
            bool isOpenTypeOutline = sfVersion == 0x4F54544F; // 'OTTO'

            // Verify with extension: either sfVersion is accepted for both TTF and OTF
            if (ext == ".ttf" && !isTrueTypeOutline && !isOpenTypeOutline)
            {
                // Either extension accepts either version value, so only an unknown version is
                // reported, and analysis continues afterwards.
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "font_sfversion_mismatch",
                    Category = "Container",
                    Severity = IssueSeverity.Error,
                    Description = $"TTF offset table has unexpected sfVersion 0x{sfVersion:X8} (expected 0x00010000 or 'OTTO').",
                    FixDescription = "Re-save font with fonttools to rebuild the offset table.",
                    IsFixable = true
                });
            }
            else if (ext == ".otf" && !isOpenTypeOutline && !isTrueTypeOutline)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "font_sfversion_mismatch",
                    Category = "Container",
                    Severity = IssueSeverity.Error,
                    Description = $"OTF offset table has unexpected sfVersion 0x{sfVersion:X8} (expected 'OTTO' or 0x00010000).",
                    FixDescription = "Re-save font with fonttools to rebuild the offset table.",
                    IsFixable = true
                });
            }

            // Read numTables from offset table (bytes 4-5)
            ushort numTables = ReadUInt16BE(header, 4);
            // searchRange follows numTables (bytes 6-7)
            ushort searchRange = ReadUInt16BE(header, 6);

            // Sanity check: numTables should be reasonable (typically 8-30)
            if (numTables == 0 || numTables > 500)
            {
                // numTables comes from bytes 4-5 and searchRange from bytes 6-7. Zero or more than
                // 500 tables stops the analysis, since the directory size derived from the count
                // would be meaningless.
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "font_table_count",
                    Category = "Container",
                    Severity = IssueSeverity.Error,
                    Description = $"Font reports {numTables} tables, which is implausible.",
                    FixDescription = "Re-save font with fonttools to rebuild the table directory.",
                    IsFixable = true
                });
                return;
            }

            // Calculate expected searchRange
            int entryPow = 1;
            while (entryPow * 2 <= numTables) entryPow *= 2;
            // searchRange is 16 times the largest power of two not above numTables: 12 tables give
            // 8 × 16 = 128, 1 table gives 16, 16 tables give 256. The 500-table cap keeps the
            // value at most 256 × 16 = 4096, well within ushort.
            ushort expectedSearchRange = (ushort)(entryPow * 16);
            if (searchRange != expectedSearchRange)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "font_search_range",
                    Category = "Metadata",
                    Severity = IssueSeverity.Warning,
                    Description = $"Offset table searchRange is {searchRange}, expected {expectedSearchRange} for {numTables} tables.",
                    FixDescription = "Recalculate offset table binary search fields with fonttools.",
                    IsFixable = true
                });
            }

            // Check whether the table directory fits in the file
            long expectedDirSize = 12L + (numTables * 16);
            // The directory ends at 12 + 16 × numTables bytes; 20 tables need 332 bytes.
            if (expectedDirSize > fileSize)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "font_table_directory_truncated",
                    Category = "Container",
                    Severity = IssueSeverity.Critical,
                    Description = "File is too small to contain the full table directory.",
                    FixDescription = "File appears truncated. Attempt rebuild with fonttools.",
                    IsFixable = true
                });
                return;
            }

            // Read table directory
            var dirBuf = new byte[numTables * 16];
            stream.Seek(12, SeekOrigin.Begin);
            // The read count is not checked; the size check above ensures the file holds that many
            // bytes.
            stream.Read(dirBuf, 0, dirBuf.Length);

            // Duplicate tags collapse into one set entry; comparison is exact, including the
            // trailing spaces of short four-character tags.
            var foundTables = new HashSet<string>(StringComparer.Ordinal);
            int outOfBoundsCount = 0;
            for (int i = 0; i < numTables; i++)
            {
                // Each record holds tag (bytes 0-3), checksum (4-7, not read), offset (8-11) and
                // length (12-15), all big-endian.
                int offs = i * 16;
                string tag = System.Text.Encoding.ASCII.GetString(dirBuf, offs, 4);
                uint tableOffset = ReadUInt32BE(dirBuf, offs + 8);
                uint tableLength = ReadUInt32BE(dirBuf, offs + 12);
                foundTables.Add(tag);

                // Adding in long avoids uint wraparound: offset 0xFFFFFF00 plus length 0x200 would
                // wrap to a small uint but as long correctly exceeds the file size. Offset 1000
                // with length 200 in a 1100-byte file also counts as out of bounds.
                if (tableOffset > fileSize || ((long)tableOffset + tableLength) > fileSize)
                {
                    outOfBoundsCount++;
                }
            }

            // All out-of-bounds tables are summarised in one issue carrying their count.
            if (outOfBoundsCount > 0)
            {
                report.Issues.Add(new FileHealthIssue
                {
                    Id = "font_table_bounds",
                    Category = "Data",
                    Severity = IssueSeverity.Error,
                    Description = $"{outOfBoundsCount} table(s) have offset+length extending beyond the file boundary.",
                    FixDescription = "Re-save font with fonttools to rebuild table data.",
                    IsFixable = true
                });
            }

            // Check required tables
            if (isOpenTypeOutline)
            {
                // Only fonts with the 'OTTO' version are held to the CFF requirement; a .otf with
                // the TrueType version takes the else branch and is checked like a TrueType font.
                if (!foundTables.Contains(CffTableTag) && !foundTables.Contains("CFF2"))
                {
                    report.Issues.Add(new FileHealthIssue
                    {
                        Id = "font_missing_cff",
                        Category = "Data",
                        Severity = IssueSeverity.Error,
                        Description = "OTF font is missing the required CFF or CFF2 table.",
                        FixDescription = "Font data may be severely damaged. Attempt rebuild with fonttools.",
                        IsFixable = true
                    });
                }
                // Missing common tables are only warnings for CFF-outline fonts; none is raised to
                // an error here.
                foreach (var reqTag in RequiredTtfTables)
                {
                    if (!foundTables.Contains(reqTag))
                    {
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = $"font_missing_table_{reqTag}",
                            Category = "Data",
                            Severity = IssueSeverity.Warning,
                            Description = $"Font is missing the required '{reqTag}' table.",
                            FixDescription = $"Rebuild the '{reqTag}' table with fonttools.",
                            IsFixable = true
                        });
                    }
                }
            }
            else
            {
                foreach (var reqTag in RequiredTtfTables)
                {
                    if (!foundTables.Contains(reqTag))
                    {
                        // For TrueType-version and unrecognised-version fonts, a missing cmap or
                        // head is an Error and any other missing table a Warning; each missing tag
                        // gets its own Id ending in the tag.
                        report.Issues.Add(new FileHealthIssue
                        {
                            Id = $"font_missing_table_{reqTag}",
                            Category = "Data",
                            Severity = reqTag == "cmap" || reqTag == "head" ? IssueSeverity.Error : IssueSeverity.Warning,
                            Description = $"Font is missing the required '{reqTag}' table.",
                            FixDescription = $"Rebuild the '{reqTag}' table with fonttools.",
                            IsFixable = true
                        });
                    }
                }
            }
        }
    }
}
