/*
 * Runs the command-line tools for identifying a file, reading or stripping metadata, hashing,
 * batch renaming and generating a code image, each from a parsed CliInvocation. Every public
 * method calls the matching module, rejects a failed result with an InvalidOperationException, and
 * flattens the result into a Dictionary<string, object?> keyed by camelCase names. The metadata
 * and rename commands are read-only unless their flags ask for a change: metadata first inspects
 * and then strips only when StripMetadata is set, and rename always builds a preview and applies
 * it only with ApplyChanges. User-facing messages go through T.
 */
using System.Globalization;
using System.IO;
using Selmelia.Modules;
using Selmelia.Modules.FileInspection;
using Selmelia.Modules.FileRenaming;
using Selmelia.Modules.MetadataProcessing;
using Selmelia.Modules.TextTools;

namespace Selmelia.CLI
{
    internal static class CliToolRunner
    {
        /// <summary>
        /// Forwards a message key and its format arguments to CliLocalization.T, so every error and
        /// note in this class goes through the same lookup.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            return CliLocalization.T(key, args);
        }

        /// <summary>
        /// Inspects one file and copies the report field by field into a dictionary; an invalid
        /// report becomes an exception carrying the report's own message, or the localized fallback
        /// when that message is null.
        /// </summary>
        public static async Task<object> IdentifyAsync(string inputPath)
        {
            FileInspectionReport report = await FileInspector.InspectAsync(inputPath);
            if (!report.IsValid)
            {
                throw new InvalidOperationException(report.ErrorMessage ?? T("The file could not be inspected."));
            }

            // Modified is written in the "o" round-trip format under the invariant culture, so the
            // timestamp text does not depend on the machine's locale; entropy is rounded to three
            // decimals, e.g. 7.98412 becomes 7.984.
            return new Dictionary<string, object?>
            {
                ["file"] = report.FilePath,
                ["fileName"] = report.FileName,
                ["extension"] = report.Extension,
                ["sizeBytes"] = report.SizeBytes,
                ["size"] = report.SizeDisplay,
                ["modified"] = report.Modified.ToString("o", CultureInfo.InvariantCulture),
                ["detectedFormat"] = report.DetectedFormat,
                ["mimeType"] = report.MimeType,
                ["detectedExtensions"] = report.DetectedExtensions,
                ["extensionMatches"] = report.ExtensionMatches,
                ["entropy"] = Math.Round(report.Entropy, 3),
                ["entropyNote"] = report.EntropyNote,
                ["isText"] = report.IsText,
                ["textEncoding"] = report.TextEncoding,
                ["hexPreview"] = report.HexPreview
            };
        }

        /// <summary>
        /// Reads metadata and lists every entry with its sensitive flag; when StripMetadata is set
        /// it also strips, then re-inspects the written file so the payload shows how many
        /// strippable entries remain.
        /// </summary>
        public static async Task<object> MetadataAsync(CliInvocation invocation, string inputPath)
        {
            MetadataInspectionReport report = await MetadataProcessor.InspectAsync(inputPath);
            if (!report.IsValid)
            {
                throw new InvalidOperationException(report.ErrorMessage ?? T("The file's metadata could not be read."));
            }

            List<Dictionary<string, object?>> entries = report.Entries.Select(entry => new Dictionary<string, object?>
            {
                ["category"] = entry.Category,
                ["name"] = entry.Name,
                ["value"] = entry.Value,
                ["sensitive"] = entry.IsSensitive
            }).ToList();

            // entryCount is the length of the entry list, while strippableCount and sensitiveCount
            // come from the report's own counters, so the three numbers can differ.
            Dictionary<string, object?> payload = new()
            {
                ["file"] = report.FilePath,
                ["fileType"] = report.FileType.ToString(),
                ["entryCount"] = report.Entries.Count,
                ["strippableCount"] = report.MetadataEntryCount,
                ["sensitiveCount"] = report.SensitiveEntryCount,
                ["entries"] = entries
            };

            // Without the strip flag nothing is written and the payload ends with stripped=false.
            if (!invocation.StripMetadata)
            {
                payload["stripped"] = false;
                return payload;
            }

            // CreateCopy is the inverse of OverwriteOriginal, so by default a suffixed copy is
            // written; a null, empty or whitespace suffix falls back to "_clean" before Normalize
            // runs.
            MetadataStripOptions stripOptions = new()
            {
                CreateCopy = !invocation.OverwriteOriginal,
                CopySuffix = string.IsNullOrWhiteSpace(invocation.CopySuffix) ? "_clean" : invocation.CopySuffix!
            };
            stripOptions.Normalize();

            MetadataStripResult stripResult = await MetadataProcessor.StripMetadataAsync(inputPath, stripOptions);
            if (!stripResult.Success)
            {
                throw new InvalidOperationException(stripResult.ErrorMessage ?? T("Metadata could not be stripped."));
            }

            payload["stripped"] = true;
            payload["output"] = stripResult.OutputPath;

            // The file that was actually written (copy or original) is inspected again; if that
            // inspection is invalid, the remaining count is reported as 0 instead of failing a
            // strip that already succeeded.
            MetadataInspectionReport after = await MetadataProcessor.InspectAsync(stripResult.OutputPath!);
            payload["strippableCountAfter"] = after.IsValid ? after.MetadataEntryCount : 0;
            return payload;
        }

        /// <summary>
        /// Hashes either the literal Text value or the file at inputPath, and when VerifyHash is
        /// given, checks it against every computed digest.
        /// </summary>
        public static async Task<object> HashAsync(CliInvocation invocation, string inputPath)
        {
            // An empty algorithm list means every supported algorithm; otherwise the names are
            // mapped to their canonical spellings, which throws on an unknown name.
            string[] algorithms = invocation.HashAlgorithms.Count > 0
                ? NormalizeAlgorithms(invocation.HashAlgorithms)
                : HashCalculator.SupportedAlgorithms;

            List<HashResult> results;
            string sourceName;

            // A non-empty Text takes precedence, so inputPath is not read at all and the source is
            // reported as "text".
            if (!string.IsNullOrEmpty(invocation.Text))
            {
                results = HashCalculator.ComputeTextHashes(invocation.Text, algorithms);
                sourceName = "text";
            }
            else
            {
                results = await HashCalculator.ComputeFileHashesAsync(inputPath, algorithms);
                sourceName = inputPath;
            }

            Dictionary<string, object?> payload = new()
            {
                ["source"] = sourceName,
                ["hashes"] = results.ToDictionary(r => r.Algorithm, r => r.Hex, StringComparer.OrdinalIgnoreCase)
            };

            if (!string.IsNullOrWhiteSpace(invocation.VerifyHash))
            {
                // The expected digest loses surrounding whitespace, spaces and dashes, so "AB
                // CD-EF" is compared as "ABCDEF"; the comparison ignores case and runs across all
                // results, so the first matching algorithm is also reported.
                string expected = invocation.VerifyHash.Trim().Replace(" ", string.Empty).Replace("-", string.Empty);
                HashResult? match = results.FirstOrDefault(r => string.Equals(r.Hex, expected, StringComparison.OrdinalIgnoreCase));
                payload["verify"] = new Dictionary<string, object?>
                {
                    ["expected"] = expected,
                    ["matched"] = match is not null,
                    ["algorithm"] = match?.Algorithm
                };
            }

            return payload;
        }

        /// <summary>
        /// Maps each requested name to an entry of SupportedAlgorithms, matching either directly
        /// ignoring case or with dashes removed from both, so "sha256" matches a supported
        /// "SHA-256". Order of request is kept and repeats are dropped: "sha256, SHA-256" yields
        /// one entry. An unknown name throws with the supported list.
        /// </summary>
        private static string[] NormalizeAlgorithms(IEnumerable<string> requested)
        {
            List<string> normalized = new();
            foreach (string name in requested)
            {
                string? match = HashCalculator.SupportedAlgorithms.FirstOrDefault(
                    supported => string.Equals(supported, name, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(supported.Replace("-", string.Empty), name.Replace("-", string.Empty), StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    throw new InvalidOperationException($"{T("Unknown hash algorithm")}: '{name}'. {T("Supported")}: {string.Join(", ", HashCalculator.SupportedAlgorithms)}");
                }

                if (!normalized.Contains(match))
                {
                    normalized.Add(match);
                }
            }

            return normalized.ToArray();
        }

        /// <summary>
        /// Resolves the input files, builds a rename preview for them, and renames only when
        /// ApplyChanges is set and no item has a conflict.
        /// </summary>
        public static async Task<object> RenameAsync(CliInvocation invocation)
        {
            List<string> inputs = ResolveRenameInputs(invocation);
            if (inputs.Count == 0)
            {
                throw new InvalidOperationException(T("No input files were found to rename."));
            }

            // Missing options fall back to pattern "{name}", numbering from 1 in steps of 1 padded
            // to 2 digits, and case transform "None"; Normalize runs on the result before the
            // preview is built.
            BatchRenameOptions options = new()
            {
                Pattern = string.IsNullOrWhiteSpace(invocation.RenamePattern) ? "{name}" : invocation.RenamePattern!,
                FindText = invocation.FindText ?? string.Empty,
                ReplaceText = invocation.ReplaceText ?? string.Empty,
                UseRegex = invocation.UseRegex,
                CaseSensitiveFind = invocation.CaseSensitive,
                NumberStart = invocation.NumberStart ?? 1,
                NumberStep = invocation.NumberStep ?? 1,
                NumberPadding = invocation.NumberPadding ?? 2,
                CaseTransform = string.IsNullOrWhiteSpace(invocation.CaseTransform) ? "None" : invocation.CaseTransform!,
                LowercaseExtension = invocation.LowercaseExtension
            };
            options.Normalize();

            var preview = BatchRenamer.BuildPreview(inputs, options);
            // The conflict count is computed once and used both in the payload and as the guard
            // before applying.
            int conflictCount = preview.Count(item => item.HasConflict);

            List<Dictionary<string, object?>> previewPayload = preview.Select(item => new Dictionary<string, object?>
            {
                ["original"] = item.OriginalName,
                ["new"] = item.NewName,
                ["unchanged"] = item.IsUnchanged,
                ["conflict"] = item.HasConflict,
                ["conflictReason"] = item.ConflictReason
            }).ToList();

            Dictionary<string, object?> payload = new()
            {
                ["fileCount"] = preview.Count,
                ["conflictCount"] = conflictCount,
                ["items"] = previewPayload
            };

            if (!invocation.ApplyChanges)
            {
                payload["applied"] = false;
                payload["note"] = T("Preview only. Re-run with --apply to rename these files.");
                return payload;
            }

            // One conflict blocks the whole batch, so either the full preview is applied or no
            // file is renamed.
            if (conflictCount > 0)
            {
                throw new InvalidOperationException(T("{0} of {1} files have naming conflicts. Resolve them before using --apply.", conflictCount, preview.Count));
            }

            // The errors key is added only when ApplyAsync reported errors, so its absence means
            // none were reported.
            BatchRenameResult result = await BatchRenamer.ApplyAsync(preview);
            payload["applied"] = true;
            payload["renamedCount"] = result.RenamedCount;
            if (result.Errors.Count > 0)
            {
                payload["errors"] = result.Errors;
            }

            return payload;
        }

        /// <summary>
        /// Explicit Inputs take priority over InputDirectory, and paths among them that do not
        /// exist are dropped. With no folder given the result is empty, and a missing folder
        /// throws. Folder files are sorted case-insensitively, so MaxFiles keeps the first N in
        /// that order: with MaxFiles 2 and a.txt, B.txt, c.txt, it keeps a.txt and B.txt. MaxFiles
        /// is not applied to explicit Inputs.
        /// </summary>
        private static List<string> ResolveRenameInputs(CliInvocation invocation)
        {
            if (invocation.Inputs.Count > 0)
            {
                return invocation.Inputs.Where(File.Exists).ToList();
            }

            if (string.IsNullOrWhiteSpace(invocation.InputDirectory))
            {
                return new List<string>();
            }

            if (!Directory.Exists(invocation.InputDirectory))
            {
                throw new DirectoryNotFoundException(T("Input folder not found: {0}", invocation.InputDirectory!));
            }

            SearchOption option = invocation.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            List<string> files = Directory.GetFiles(invocation.InputDirectory, "*", option)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (invocation.MaxFiles.HasValue && files.Count > invocation.MaxFiles.Value)
            {
                files = files.Take(invocation.MaxFiles.Value).ToList();
            }

            return files;
        }

        /// <summary>
        /// Renders Text as a code image and writes it to disk. Defaults are format "QR Code", 512
        /// pixels, an opaque black foreground on an opaque white background, and no transparency.
        /// </summary>
        public static object GenerateCode(CliInvocation invocation)
        {
            if (string.IsNullOrWhiteSpace(invocation.Text))
            {
                throw new InvalidOperationException(T("`tools qr` requires `--content \"<text>\"`."));
            }

            string formatName = string.IsNullOrWhiteSpace(invocation.CodeFormat) ? "QR Code" : invocation.CodeFormat!;
            CodeGenerationOptions options = new()
            {
                DefaultFormat = formatName,
                PngSize = invocation.CodeSize ?? 512,
                ForegroundColor = string.IsNullOrWhiteSpace(invocation.ForegroundColor) ? "#FF000000" : invocation.ForegroundColor!,
                BackgroundColor = string.IsNullOrWhiteSpace(invocation.BackgroundColor) ? "#FFFFFFFF" : invocation.BackgroundColor!,
                TransparentBackground = invocation.TransparentBackground ?? false
            };
            options.Normalize();

            string outputPath = ResolveCodeOutputPath(invocation, formatName);
            // Only the output extension decides the output kind: ".svg" in any case gives SVG
            // text, and every other extension gives PNG bytes.
            bool wantsSvg = string.Equals(Path.GetExtension(outputPath), ".svg", StringComparison.OrdinalIgnoreCase);

            // Generation runs before any folder is created, so a failed generation leaves nothing
            // on disk.
            CodeGenerationResult result = CodeGenerator.Generate(formatName, invocation.Text!, options, wantsSvg);
            if (!result.Success)
            {
                throw new InvalidOperationException(result.ErrorMessage);
            }

            // The parent folder is created when it is missing; a root path yields a null directory
            // and is skipped.
            string? directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (wantsSvg)
            {
                File.WriteAllText(outputPath, result.SvgText!);
            }
            else
            {
                File.WriteAllBytes(outputPath, result.PngBytes!);
            }

            // sizeBytes is read back from the file just written, not taken from the generated
            // data.
            return new Dictionary<string, object?>
            {
                ["format"] = CodeGenerator.NormalizeFormatName(formatName),
                ["content"] = result.NormalizedContent,
                ["output"] = outputPath,
                ["width"] = result.Width,
                ["height"] = result.Height,
                ["sizeBytes"] = new FileInfo(outputPath).Length
            };
        }

        /// <summary>
        /// An explicit OutputPath wins and is made absolute against the current directory.
        /// Otherwise the file name is the normalized format name with spaces turned into dashes,
        /// lowercased, plus ".png"; a normalized "QR Code" would give "qr-code.png" under OutputDir
        /// or the current directory. The default path is therefore always a PNG.
        /// </summary>
        private static string ResolveCodeOutputPath(CliInvocation invocation, string formatName)
        {
            if (!string.IsNullOrWhiteSpace(invocation.OutputPath))
            {
                return Path.GetFullPath(invocation.OutputPath!);
            }

            string extension = CodeGenerator.NormalizeFormatName(formatName).Replace(" ", "-").ToLowerInvariant() + ".png";
            string baseDir = string.IsNullOrWhiteSpace(invocation.OutputDir) ? Directory.GetCurrentDirectory() : invocation.OutputDir!;
            return Path.GetFullPath(Path.Combine(baseDir, extension));
        }
    }
}
