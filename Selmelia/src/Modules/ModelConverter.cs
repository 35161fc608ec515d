/*
 * Converts 3D model files between formats with the Assimp library, and also sends archive-type
 * output paths to ArchiveProcessor and turns glTF/GLB input into indented JSON without Assimp.
 * ConvertAsync drives the whole path. It checks the paths and takes the archive or JSON shortcut
 * when one applies. Otherwise, on a worker thread, it stages non-ASCII paths into an ASCII-only
 * temp folder, flattens some 3MF packages, imports and edits the scene, resolves an Assimp export
 * format ID and exports natively, with retries for failed imports and FBX/OBJ exports. Temp
 * folders created along the way are handed back to ConvertAsync and deleted in its finally blocks.
 * The public query helpers load the native Assimp library from a list of candidate paths before
 * opening an Assimp context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Assimp;
using Assimp.Unmanaged;

namespace Selmelia.Modules
{
    /// <summary>
    /// Outcome record returned by ConvertAsync and its helpers. Callers should test Success first:
    /// on failure only ErrorMessage, and sometimes InputPath, is filled in.
    /// </summary>
    public class ModelConversionResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Defaults to empty, but the archive branch of ConvertAsync sets it to null on success, so
        /// callers cannot rely on it being non-null.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
        public string InputPath { get; set; } = string.Empty;
        /// <summary>
        /// Null when archive compression fails. Empty on the other failure paths, which never
        /// assign it.
        /// </summary>
        public string OutputPath { get; set; } = string.Empty;
        /// <summary>
        /// The format label is not uniform across paths. The glTF JSON shortcut sets "json" and the
        /// STL retry sets the deduced extension as given. The main export path sets the upper-cased
        /// output extension, and archive output leaves it empty.
        /// </summary>
        public string OutputFormat { get; set; } = string.Empty;
        /// <summary>
        /// Size is read from the file on disk after writing. The archive branch does not fill it
        /// in, so it stays 0 there.
        /// </summary>
        public long OutputSizeBytes { get; set; }
    }

    /// <summary>
    /// Provides 3D model format conversion using Assimp (Open Asset Import Library).
    /// Supports formats: OBJ, FBX, STL, PLY, GLTF, GLB, DAE, 3DS, 3MF, OFF, X, and many more.
    /// </summary>
    public static class ModelConverter
    {
        /// <summary>
        /// Set only inside EnsureAssimpNativeLibraryReady, under AssimpNativeLock, once a candidate
        /// assimp.dll loads. Its lock-free read is the fast path for every later call.
        /// </summary>
        private static bool _assimpNativeReady;

        // ── Supported 3D formats ────────────────────────────────────────────

        private static readonly Dictionary<string, string> FormatIdMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "obj", "obj" },
            { "objnomtl", "objnomtl" },
            { "fbx", "fbx" },
            { "fbxa", "fbxa" },
            { "dae", "collada" },
            { "stl", "stl" },
            { "stlb", "stlb" },
            { "ply", "ply" },
            { "plyb", "plyb" },
            { "3ds", "3ds" },
            { "x", "x" },
            { "gltf", "gltf2" },
            { "glb", "glb2" },
            { "assbin", "assbin" },
            { "assxml", "assxml" },
            { "assjson", "assjson" },
            { "json", "assjson" },
            { "stp", "stp" },
            { "step", "stp" },
            { "3mf", "3mf" },
            { "pbrt", "pbrt" },
            { "x3d", "x3d" },
        };

        private const string ProductionExtensionNamespace =
            "http://schemas.microsoft.com/3dmanufacturing/production/2015/06";
        /// <summary>
        /// Part path of the main model inside a 3MF package. TryFlatten3mfProductionExtension reads
        /// the original root part from it and writes the merged model back to it. Comparisons go
        /// through SameEntryPath, which ignores a leading slash and case.
        /// </summary>
        private const string RootModelPartPath = "3D/3dmodel.model";
        /// <summary>
        /// Written as [Content_Types].xml of the flattened package. It declares only the .rels and
        /// .model extensions, which are the only two kinds of part the flattened archive contains.
        /// </summary>
        private static readonly string FlattenedContentTypesXml =
@"<?xml version=""1.0"" encoding=""UTF-8""?>
<Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types"">
 <Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/>
 <Default Extension=""model"" ContentType=""application/vnd.ms-package.3dmanufacturing-3dmodel+xml""/>
</Types>";
        /// <summary>
        /// Written as _rels/.rels of the flattened package. Its single relationship targets the
        /// same part path as RootModelPartPath, so the two must be changed together.
        /// </summary>
        private static readonly string FlattenedRootRelsXml =
@"<?xml version=""1.0"" encoding=""UTF-8""?>
<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">
 <Relationship Target=""/3D/3dmodel.model"" Id=""rel-1"" Type=""http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel""/>
</Relationships>";

        /// <summary>
        /// Formats Assimp can import but not export. Excluded from export lists.
        /// </summary>
        private static readonly HashSet<string> ImportOnlyFormats = new(StringComparer.OrdinalIgnoreCase)
        {
            "usd", "usdz", "ms3d", "off", "lwo", "lws", "amf", "cob", "wrl"
        };

        /// <summary>
        /// Guards the one-time native library load so concurrent first calls do not scan and load
        /// candidates twice.
        /// </summary>
        private static readonly object AssimpNativeLock = new();
        private static string _assimpNativePath = string.Empty;

        /// <summary>
        /// Decides whether the output path names an archive, in which case the model is compressed
        /// as a file rather than converted. For example, "scene.tar.gz" gives "tgz", "scene.zst"
        /// gives "zstd", and an extension-less "scene" with target ".7Z" gives "7z". A model
        /// extension such as ".glb" gives false.
        /// </summary>
        private static bool TryGetArchiveCompressionFormat(string outputPath, string requestedTargetFormat, out string format)
        {
            format = null;
            if (string.IsNullOrWhiteSpace(outputPath)) return false;

            // Checked before the extension lookup because Path.GetExtension would report only
            // ".gz" for a .tar.gz name.
            if (Path.GetFileName(outputPath).EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
            {
                format = "tgz";
                return true;
            }

            // The requested target format is consulted only when the output path has no extension
            // at all. An output named "a.obj" with target "zip" is not treated as an archive.
            var extension = (Path.GetExtension(outputPath) ?? string.Empty).TrimStart('.').ToLowerInvariant();
            if (string.IsNullOrEmpty(extension) && !string.IsNullOrWhiteSpace(requestedTargetFormat))
                extension = requestedTargetFormat.Trim().TrimStart('.').ToLowerInvariant();

            // Aliases collapse to one name: "zst" and "zstd" both give "zstd", and "br" and
            // "brotli" both give "brotli". Any unlisted extension yields null, which the return
            // below turns into false.
            format = extension switch
            {
                "zip" => "zip",
                "7z" => "7z",
                "tar" => "tar",
                "gz" => "gz",
                "bz2" => "bz2",
                "xz" => "xz",
                "zst" or "zstd" => "zstd",
                "lz4" => "lz4",
                "br" or "brotli" => "brotli",
                "tgz" => "tgz",
                _ => null
            };
            return format != null;
        }

        /// <summary>
        /// Returns null instead of a failed result on any problem, such as a missing JSON chunk,
        /// invalid JSON or an I/O error. The caller then falls back to Assimp instead of reporting
        /// failure. InputPath is not filled in on this path.
        /// </summary>
        private static ModelConversionResult TryConvertGltfToJson(string inputPath, string outputPath, string inputExt)
        {
            try
            {
                string jsonContent;
                if (inputExt == ".glb")
                {
                    // A GLB whose first chunk is not JSON returns null here, so ConvertAsync
                    // continues with the Assimp route.
                    if (!TryExtractGlbJson(inputPath, out jsonContent)) return null;
                }
                else
                {
                    jsonContent = File.ReadAllText(inputPath);
                }

                // Validate and prettify
                using var doc = JsonDocument.Parse(jsonContent);
                // Parsing into JsonDocument first means malformed JSON throws and lands in the
                // catch below, so only well-formed JSON is written out.
                var prettified = JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(outputPath, prettified);

                return new ModelConversionResult
                {
                    Success = true,
                    OutputPath = outputPath,
                    OutputFormat = "json",
                    OutputSizeBytes = (new FileInfo(outputPath)).Length
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads only the binary glTF header and the first chunk: magic at byte 0, first chunk
        /// length at byte 12, chunk type at byte 16 and chunk data from byte 20. Any binary chunk
        /// after it is ignored.
        /// </summary>
        private static bool TryExtractGlbJson(string path, out string json)
        {
            json = null;
            byte[] bytes = File.ReadAllBytes(path);
            // Twenty bytes is the smallest file that holds the 12-byte header plus the 8-byte
            // chunk header read below.
            if (bytes.Length < 20) return false;

            uint magic = BitConverter.ToUInt32(bytes, 0);
            if (magic != 0x46546C67) return false; // 'glTF'

            uint length = BitConverter.ToUInt32(bytes, 12);
            uint chunkType = BitConverter.ToUInt32(bytes, 16);

            if (chunkType != 0x4E4F534A) return false; // 'JSON'

            // The int plus uint addition is done in long, so a huge declared length cannot wrap
            // around. A length of 1000 needs a file of at least 1020 bytes.
            long endOfChunk = 20 + length;
            if (length == 0 || endOfChunk > bytes.Length) return false;

            // The cast to int is in range because the check above keeps length at or below
            // bytes.Length minus 20.
            json = Encoding.UTF8.GetString(bytes, 20, (int)length);
            return true;
        }

        /// <summary>
        /// Converts a 3D model file to a different format.
        /// Output format is determined by the output file extension.
        /// </summary>
        public static async Task<ModelConversionResult> ConvertAsync(
            string inputPath,
            string outputPath,
            ModelConversionOptions options,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // These early failures leave InputPath empty, unlike the failures raised inside the
            // worker below.
            if (string.IsNullOrWhiteSpace(inputPath))
                return new ModelConversionResult { Success = false, ErrorMessage = "Input file path was not provided." };
            if (!File.Exists(inputPath))
                return new ModelConversionResult { Success = false, ErrorMessage = $"Input file was not found: {inputPath}" };
            if (string.IsNullOrWhiteSpace(outputPath))
                return new ModelConversionResult { Success = false, ErrorMessage = "Output file path was not provided." };

            // Archive routing is decided before any model handling and uses the raw options, which
            // may be null here. An output such as "model.zip" compresses the input file as-is
            // through ArchiveProcessor and returns that outcome.
            if (TryGetArchiveCompressionFormat(outputPath, options?.TargetFormat, out var archiveFormat))
            {
                var (archived, archiveError) = await ArchiveProcessor.CompressFileAsync(
                    inputPath,
                    outputPath,
                    archiveFormat,
                    progress: progress,
                    cancellationToken: cancellationToken);
                return new ModelConversionResult
                {
                    Success = archived,
                    OutputPath = archived ? outputPath : null,
                    ErrorMessage = archived ? null : $"Archive compression failed: {archiveError}"
                };
            }

            // Lower-cased so the comparisons below match ".GLB" and ".glb" alike.
            var inputExt = Path.GetExtension(inputPath)?.ToLowerInvariant();
            var outputExt = Path.GetExtension(outputPath)?.ToLowerInvariant();

            // Special-case: native JSON extraction for glTF/GLB
            if (outputExt == ".json" && (inputExt == ".gltf" || inputExt == ".glb"))
            {
                // Only glTF or GLB input with a .json output takes this shortcut. A null result
                // means the shortcut failed, and the Assimp path below runs instead.
                var jsonResult = TryConvertGltfToJson(inputPath, outputPath, inputExt);
                if (jsonResult != null) return jsonResult;
                // Fall through to Assimp serialization if native parse fails
            }

            // A missing options object gets defaults. A non-positive ScaleMultiplier is written
            // back as 1, which changes the options instance the caller passed in.
            options ??= new ModelConversionOptions();
            if (options.ScaleMultiplier <= 0f) options.ScaleMultiplier = 1.0f;

            // Progress goes 0, 50, 90 and 100 on the main path. The archive branch passes the
            // progress object to ArchiveProcessor instead.
            progress?.Report(0);

            try
            {
                // The token goes to Task.Run only, so it can stop the work before it starts. The
                // body itself never checks it once running.
                return await Task.Run(() =>
                {
                    // Declared outside the inner try so the finally block can delete whatever temp
                    // folders were created, even when a step throws.
                    string flattenedWorkingDir = null;
                    string assimpImportPath = inputPath;
                    string stageDirectory = null;

                    try
                    {
                        (assimpImportPath, stageDirectory) = PrepareAsciiSafeInputForAssimp(inputPath);

                        // Some exporters emit files in a shape that import layers reject while Assimp can
                        // still understand a flattened 3MF. Flatten known partially-packaged payloads into a temp
                        // file before Assimp sees them.
                        var flattened = TryFlatten3mfProductionExtension(inputPath, out flattenedWorkingDir);
                        // The flattened package replaces the staged path when it exists. It
                        // already lives under the ASCII-safe staging root, so the ASCII guarantee
                        // still holds.
                        if (!string.IsNullOrWhiteSpace(flattened) && File.Exists(flattened))
                            assimpImportPath = flattened;

                        // Validate glTF external resources
                        var (resourcesOk, missingResources) = ValidateGltfExternalResources(assimpImportPath);
                        if (!resourcesOk)
                        {
                            return new ModelConversionResult
                            {
                                Success = false,
                                InputPath = inputPath,
                                ErrorMessage = $"Missing external resources for {Path.GetFileNameWithoutExtension(inputPath)}.gltf: {missingResources}. Make sure all .bin and texture files are in the same folder."
                            };
                        }

                        // The context is disposed at the end of this block. The later native
                        // export and the STL retry both run inside it.
                        using (var importer = new AssimpContext())
                        {
                            // Either option alone turns on all three post-processing steps. Only
                            // both off gives None.
                            var importFlags = !options.TriangulateMeshes && !options.CleanInvalidData
                                ? PostProcessSteps.None
                                : PostProcessSteps.Triangulate
                                  | PostProcessSteps.ValidateDataStructure
                                  | PostProcessSteps.FindDegenerates;

                            // The default flags triangulate, validate and drop degenerate faces.
                            // With triangulation and cleanup both off, the import runs with no
                            // post-processing at all.
                            var scene = importer.ImportFile(assimpImportPath, importFlags);

                            // Retry with a minimal flag set for malformed files that crash Assimp's postprocess
                            if (scene == null && importFlags != PostProcessSteps.None &&
                                importer.GetErrorString() is var importErr &&
                                ShouldRetryMinimalAssimpImport(importErr, importFlags))
                            {
                                // The retry runs with no post-processing, which also means no
                                // triangulation. The edits below then run on the raw imported
                                // scene.
                                scene = importer.ImportFile(assimpImportPath, PostProcessSteps.None);
                            }

                            // Reached when both the first import and any retry returned null. The
                            // error string is from the last ImportFile call.
                            if (scene == null)
                            {
                                var errorMsg = importer.GetErrorString();
                                return new ModelConversionResult
                                {
                                    Success = false,
                                    InputPath = inputPath,
                                    ErrorMessage = $"Failed to import model: {errorMsg ?? "unknown error"}"
                                };
                            }

                            // Optional center-at-origin: translates the scene so its bounding box center sits at (0,0,0).
                            if (options.CenterScene)
                            {
                                // Runs before scaling, so the scene is centered in its original
                                // units and the scale below is then applied around the origin.
                                CenterSceneAtOrigin(scene);
                            }

                            // Remove zero-scale bones that cause fatal errors during native export on certain files
                            if (scene != null && scene.HasMeshes)
                            {
                                // Walks bones backwards so RemoveAt does not shift bones that have
                                // not been checked yet. A bone is dropped only when all three
                                // offset-matrix scale components are below 0.0001 in magnitude.
                                foreach (var mesh in scene.Meshes)
                                {
                                    if (mesh.Bones != null)
                                    {
                                        for (var bi = mesh.Bones.Count - 1; bi >= 0; bi--)
                                        {
                                            var boneScale = mesh.Bones[bi].OffsetMatrix.Scale;
                                            if (Math.Abs(boneScale.X) < 0.0001f && 
                                                Math.Abs(boneScale.Y) < 0.0001f && 
                                                Math.Abs(boneScale.Z) < 0.0001f)
                                            {
                                                mesh.Bones.RemoveAt(bi);
                                            }
                                        }
                                    }
                                }
                            }

                            // Apply scale multiplier
                            if (Math.Abs(options.ScaleMultiplier - 1.0f) > 0.001f)
                            {
                                // The uniform scale goes into the root transform, so every node
                                // below inherits it. A factor of 2 doubles every coordinate.
                                // Values within 0.001 of 1 are treated as 1 and skipped.
                                scene.RootNode.Transform *= Matrix4x4.FromScaling(new Vector3D(options.ScaleMultiplier, options.ScaleMultiplier, options.ScaleMultiplier));
                            }

                            if (options.RemoveEmptyNodes && scene.RootNode != null)
                            {
                                // Only child nodes can be removed. The root node itself is always
                                // kept.
                                PruneEmptyNodes(scene.RootNode);
                            }

                            progress?.Report(50);

                            // Determine the export format
                            if (!TryResolveExportFormat(outputPath, options.TargetFormat, importer, out var formatId, out var deducedExtension))
                            {
                                // STL export requires triangles only. If the requested export is STL,
                                // enforce triangulation during post-processing before native export.
                                if (string.Equals(deducedExtension, "stl", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(deducedExtension, "stlb", StringComparison.OrdinalIgnoreCase))
                                {
                                    // This branch re-imports the source file with triangulation
                                    // and validation. The new scene is a fresh import and carries
                                    // none of the edits made above to the earlier scene object.
                                    PostProcessSteps stlFlags = PostProcessSteps.Triangulate
                                        | PostProcessSteps.ValidateDataStructure;

                                    var stlScene = importer.ImportFile(assimpImportPath, stlFlags);
                                    if (stlScene != null)
                                    {
                                        scene = stlScene;
                                        if (TryResolveExportFormat(outputPath, options.TargetFormat, importer, out formatId, out _))
                                        {
                                            // Persist scale/empty-node pruning transforms.
                                            // Even in minimal-export mode, custom filter parameters must
                                            // be applied. We skip generator/fixup steps to prevent crashes.
                                            PostProcessSteps userFlags = 0;
                                            // Scale and pruning are requested again as export
                                            // post-processing flags: GlobalScale when the factor
                                            // differs from 1 by more than 0.001, and OptimizeGraph
                                            // when empty-node removal is on.
                                            if ((options.ScaleMultiplier > 0.001f && Math.Abs(options.ScaleMultiplier - 1.0f) > 0.001f) || options.RemoveEmptyNodes)
                                            {
                                                if ((options.ScaleMultiplier > 0.001f && Math.Abs(options.ScaleMultiplier - 1.0f) > 0.001f)) userFlags |= PostProcessSteps.GlobalScale;
                                                if (options.RemoveEmptyNodes) userFlags |= PostProcessSteps.OptimizeGraph;
                                            }

                                            importer.ExportFile(scene, outputPath, formatId, userFlags);
                                            return new ModelConversionResult
                                            {
                                                Success = true,
                                                InputPath = inputPath,
                                                OutputPath = outputPath,
                                                OutputFormat = deducedExtension,
                                                OutputSizeBytes = (new FileInfo(outputPath)).Length
                                            };
                                        }
                                    }
                                }

                                // Reached for import-only formats such as "usd", for extensions
                                // Assimp cannot export, and when the STL retry does not end in an
                                // export.
                                return new ModelConversionResult
                                {
                                    Success = false,
                                    InputPath = inputPath,
                                    ErrorMessage = $"Unsupported export format: {deducedExtension}"
                                };
                            }

                            // Ensure output directory exists
                            var outputDir = Path.GetDirectoryName(outputPath);
                            if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                                Directory.CreateDirectory(outputDir);

                            // When the output path has non-ASCII characters, Assimp writes into an
                            // ASCII temp folder instead. The file and its companions are copied to
                            // the real location after export.
                            var (finalOutputPath, outputStageDirectory) = PrepareAsciiSafeOutputForAssimp(outputPath);

                            // Add export hints for better compatibility
                            ApplyExportHints(importer, options, formatId);

                            try
                            {
                                // Export always adds triangulation and validation, whatever the
                                // import flags were. Scale and pruning flags follow the same
                                // thresholds as in the STL branch.
                                var exportFlags = PostProcessSteps.Triangulate
                                                  | PostProcessSteps.ValidateDataStructure;
                                if ((options.ScaleMultiplier > 0.001f && Math.Abs(options.ScaleMultiplier - 1.0f) > 0.001f))
                                    exportFlags |= PostProcessSteps.GlobalScale;
                                if (options.RemoveEmptyNodes)
                                    exportFlags |= PostProcessSteps.OptimizeGraph;
                                // The managed scene is marshalled to native memory so the native
                                // library can export it with these flags directly.
                                var nativeScene = scene.ToNativeScene(out var allocatedStructures);
                                var nativeLib = AssimpLibrary.Instance;
                                try
                                {
                                    // Writes to finalOutputPath, which is the staged path when
                                    // staging was needed and outputPath otherwise.
                                    var exportResult = nativeLib.ExportScene(nativeScene, formatId, finalOutputPath, exportFlags);

                                    if (exportResult != ReturnCode.Success)
                                    {
                                        var exportError = nativeLib.GetErrorString();
                                        // For FBX or OBJ output, the export is retried with the
                                        // sibling format, for example the ASCII FBX variant after
                                        // a binary FBX failure. Other formats go straight to the
                                        // error branches.
                                        if (TryExportWithAlternateNativeFormat(
                                            nativeLib,
                                            nativeScene,
                                            formatId,
                                            finalOutputPath,
                                            out var alternateFormat,
                                            out var alternateError))
                                        {
                                            formatId = alternateFormat;
                                        }
                                        else if (!string.IsNullOrWhiteSpace(exportError))
                                        {
                                            // Error precedence: the original native error string
                                            // wins, then the fallback's error, then the bare
                                            // return status.
                                            throw new InvalidOperationException($"Export failed: {exportError}");
                                        }
                                        else if (!string.IsNullOrWhiteSpace(alternateError))
                                        {
                                            throw new InvalidOperationException($"Export failed and fallback export also failed: {alternateError}");
                                        }
                                        else
                                        {
                                            throw new InvalidOperationException($"Export failed with status {exportResult}.");
                                        }
                                    }

                                    // Copies the staged main file to the requested path, then
                                    // every other file the exporter wrote beside it, such as
                                    // material or buffer files, into the output directory under
                                    // the same names.
                                    if (!string.IsNullOrWhiteSpace(outputStageDirectory) && File.Exists(finalOutputPath))
                                    {
                                        File.Copy(finalOutputPath, outputPath, true);
                                        foreach (var companion in Directory.GetFiles(outputStageDirectory))
                                        {
                                            if (!string.Equals(companion, finalOutputPath, StringComparison.OrdinalIgnoreCase))
                                                File.Copy(companion, Path.Combine(outputDir ?? string.Empty, Path.GetFileName(companion)), true);
                                        }
                                    }
                                }
                                finally
                                {
                                    // Runs even when export throws, so a staged output folder is
                                    // removed on both success and failure.
                                    CleanupAsciiSafeAssimpStaging(outputStageDirectory);
                                }
                            }
                            catch (Exception exp)
                            {
                                // Export exceptions, including the ones thrown above, become a
                                // failed result here, so the outer catch never sees them.
                                return new ModelConversionResult
                                {
                                    Success = false,
                                    InputPath = inputPath,
                                    ErrorMessage = exp.Message
                                };
                            }

                            progress?.Report(90);
                        }

                        // Verify output
                        long outputSize = File.Exists(outputPath) ? new FileInfo(outputPath).Length : 0;
                        if (outputSize == 0)
                        {
                            return new ModelConversionResult
                            {
                                Success = false,
                                InputPath = inputPath,
                                ErrorMessage = "Conversion produced an empty or missing output file."
                            };
                        }

                        progress?.Report(100);

                        return new ModelConversionResult
                        {
                            Success = true,
                            InputPath = inputPath,
                            OutputPath = outputPath,
                            OutputFormat = Path.GetExtension(outputPath)?.TrimStart('.')?.ToUpperInvariant() ?? "",
                            OutputSizeBytes = outputSize
                        };
                    }
                    finally
                    {
                        // Both cleanups accept null and swallow their own errors, so neither can
                        // hide the result being returned.
                        CleanupAsciiSafeAssimpStaging(stageDirectory);
                        CleanupFlattenedThreeMf(flattenedWorkingDir);
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled before Task.Run starts the work.
                return new ModelConversionResult { Success = false, ErrorMessage = "Conversion cancelled." };
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                // Adds one level of inner exception text. Deeper inner exceptions are not
                // included.
                if (ex.InnerException != null) msg += $" (Inner: {ex.InnerException.Message})";
                return new ModelConversionResult
                {
                    Success = false,
                    ErrorMessage = $"Conversion failed: {msg}"
                };
            }
        }

        /// <summary>
        /// Returns the path Assimp should import together with the staging folder to delete
        /// afterwards. The folder is null when no copy was made, for example for a missing file or
        /// an all-ASCII path.
        /// </summary>
        private static (string importPath, string stagingDirectory) PrepareAsciiSafeInputForAssimp(string inputPath)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return (inputPath, null);
            }

            var fileName = Path.GetFileName(inputPath) ?? string.Empty;
            // Any character above 127 anywhere in the full path, not only in the file name,
            // triggers staging.
            var hasNonAscii = inputPath.Any(ch => ch > 127) || fileName.Any(ch => ch > 127);
            if (!hasNonAscii)
            {
                return (inputPath, null);
            }

            var stagingRoot = GetAsciiSafeStagingRoot();
            // Each call gets its own GUID-named folder, so concurrent conversions never share
            // staged files.
            var stagingDirectory = Path.Combine(stagingRoot, "SelmeliaModelStage", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDirectory);

            // The staged copy is always named "model" plus the original extension. For example
            // "Modèle.obj" becomes "model.obj" inside the folder.
            var stagedPath = Path.Combine(stagingDirectory, $"model{Path.GetExtension(inputPath)}");
            File.Copy(inputPath, stagedPath, true);
            // Without this copy, relative references in the staged glTF or OBJ would point at
            // files that are not in the staging folder.
            CopyReferencedCompanions(inputPath, stagingDirectory);
            return (stagedPath, stagingDirectory);
        }

        /// <summary>
        /// Copies the files referenced by a glTF's "uri" values or an OBJ's mtllib lines into the
        /// staging folder, keeping their relative layout. Other formats are left alone. Files named
        /// inside a copied .mtl are not followed.
        /// </summary>
        private static void CopyReferencedCompanions(string inputPath, string stagingDirectory)
        {
            var ext = Path.GetExtension(inputPath)?.ToLowerInvariant();
            if (ext != ".gltf" && ext != ".obj") return;

            var dir = Path.GetDirectoryName(inputPath) ?? ".";
            var stagingFull = Path.GetFullPath(stagingDirectory) + Path.DirectorySeparatorChar;
            // The glTF pattern captures each quoted "uri" value. The OBJ pattern, matched line by
            // line through Multiline, captures the trimmed rest of each mtllib line.
            var pattern = ext == ".gltf" ? @"""uri""\s*:\s*""([^""]+)""" : @"^\s*mtllib\s+(.+?)\s*$";
            var matches = System.Text.RegularExpressions.Regex.Matches(
                File.ReadAllText(inputPath), pattern, System.Text.RegularExpressions.RegexOptions.Multiline);

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                var uri = match.Groups[1].Value;
                // Embedded data URIs and anything with a scheme separator are not local files, so
                // they are skipped.
                if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || uri.Contains("://")) continue;

                var relative = uri.Replace('/', Path.DirectorySeparatorChar);
                var source = Path.Combine(dir, relative);
                var target = Path.GetFullPath(Path.Combine(stagingDirectory, relative));
                // The full-path prefix test keeps copies inside the staging folder.
                // "textures/wood.png" is copied to <stage>/textures/wood.png, while
                // "../shared/a.bin" resolves outside and is skipped, as is any source that does
                // not exist.
                if (!File.Exists(source) || !target.StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase)) continue;

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, true);
            }
        }

        /// <summary>
        /// Picks a writable root folder whose path is all ASCII, trying the temp folder, then the
        /// common application data folder, then the root of the system drive. When none qualifies
        /// it still returns the temp path.
        /// </summary>
        private static string GetAsciiSafeStagingRoot()
        {
            static bool IsAscii(string value)
                => !string.IsNullOrEmpty(value) && value.All(ch => ch <= 127);

            // Being usable means the path is ASCII and the SelmeliaModelStage subfolder can be
            // created under it. That creation is the write test and also leaves the folder in
            // place.
            static bool IsUsable(string root)
            {
                if (!IsAscii(root)) return false;
                try
                {
                    Directory.CreateDirectory(Path.Combine(root, "SelmeliaModelStage"));
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            var tempPath = Path.GetTempPath();
            if (IsUsable(tempPath)) return tempPath;

            var candidates = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Path.GetPathRoot(Environment.SystemDirectory)
            };

            foreach (var candidate in candidates)
            {
                if (IsUsable(candidate)) return candidate;
            }

            return tempPath;
        }

        /// <summary>
        /// Deletes a staging folder with all its contents. Null, blank or already-deleted paths are
        /// a no-op, and delete errors are ignored, so callers can call it from finally blocks
        /// unconditionally.
        /// </summary>
        private static void CleanupAsciiSafeAssimpStaging(string stagingDirectory)
        {
            if (string.IsNullOrWhiteSpace(stagingDirectory) || !Directory.Exists(stagingDirectory))
            {
                return;
            }

            try
            {
                Directory.Delete(stagingDirectory, recursive: true);
            }
            catch
            {
                // Best-effort cleanup only.
            }
        }

        /// <summary>
        /// Only creates the folder and names the target "output" plus the original extension.
        /// Nothing is written yet; ConvertAsync copies the exported files back after export.
        /// </summary>
        private static (string stagedPath, string stagingDirectory) PrepareAsciiSafeOutputForAssimp(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return (outputPath, null);
            }

            // Unlike input staging, this does not check that the file exists, since the output
            // file does not exist yet.
            var hasNonAscii = outputPath.Any(ch => ch > 127);
            if (!hasNonAscii)
            {
                return (outputPath, null);
            }

            var stagingRoot = GetAsciiSafeStagingRoot();
            var stagingDirectory = Path.Combine(stagingRoot, "SelmeliaModelStage", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDirectory);

            var stagedPath = Path.Combine(stagingDirectory, $"output{Path.GetExtension(outputPath)}");
            return (stagedPath, stagingDirectory);
        }

        /// <summary>
        /// Only .gltf input is checked. Any other extension, or a read or regex failure, returns
        /// success so Assimp makes the final decision.
        /// </summary>
        private static (bool Success, string Missing) ValidateGltfExternalResources(string inputPath)
        {
            if (Path.GetExtension(inputPath)?.ToLowerInvariant() != ".gltf") return (true, null);

            try
            {
                var content = File.ReadAllText(inputPath);
                var dir = Path.GetDirectoryName(inputPath) ?? ".";

                // Simple regex-based URI check
                var uriPattern = @"""uri""\s*:\s*""([^""]+)""";
                // The raw text is scanned with a regex rather than parsed as JSON, so every quoted
                // "uri" value counts wherever it appears.
                var matches = System.Text.RegularExpressions.Regex.Matches(content, uriPattern);
                var missing = new List<string>();

                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    var uri = match.Groups[1].Value;
                    if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                        uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;

                    // Forward slashes are mapped to the platform separator before the path is
                    // joined to the glTF folder. Each missing URI is listed as written in the
                    // file.
                    var externalPath = Path.Combine(dir, uri.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(externalPath))
                        missing.Add(uri);
                }

                // Missing entries are joined with ", ", for example "scene.bin, tex/albedo.png",
                // and ConvertAsync puts that text into its error message.
                if (missing.Count > 0) return (false, string.Join(", ", missing));
            }
            catch { /* If we can't parse it, let Assimp try */ }

            return (true, null);
        }

        /// <summary>
        /// Decides whether a failed import is worth retrying without post-processing. It answers
        /// yes when the lower-cased error text contains any listed keyword, so "Bad Allocation" or
        /// "invalid mesh" both qualify. It always answers no when the first import already used no
        /// flags.
        /// </summary>
        private static bool ShouldRetryMinimalAssimpImport(string error, PostProcessSteps originalFlags)
        {
            if (originalFlags == PostProcessSteps.None)
                return false;

            var text = error?.ToLowerInvariant() ?? string.Empty;
            return text.Contains("bad allocation") ||
                   text.Contains("out of memory") ||
                   text.Contains("memory") ||
                   text.Contains("postprocess") ||
                   text.Contains("invalid");
        }

        /// <summary>
        /// Retries a failed export with the other member of the FBX or OBJ format pair, with no
        /// post-processing. When it returns true, alternateFormat is set. When it returns false,
        /// error describes only the last candidate tried, and it stays empty when the format has no
        /// alternative.
        /// </summary>
        private static bool TryExportWithAlternateNativeFormat(
            AssimpLibrary lib,
            IntPtr nativeScene,
            string originalFormatId,
            string finalOutputPath,
            out string alternateFormat,
            out string error)
        {
            alternateFormat = null;
            error = string.Empty;

            var extension = Path.GetExtension(finalOutputPath)?.ToLowerInvariant() ?? string.Empty;
            // The family is chosen from the output extension or the original format ID. Either one
            // alone is enough.
            var isFbx = extension == ".fbx" ||
                        string.Equals(originalFormatId, "fbx", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(originalFormatId, "fbxa", StringComparison.OrdinalIgnoreCase);
            var isObj = extension == ".obj" ||
                        string.Equals(originalFormatId, "obj", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(originalFormatId, "objnomtl", StringComparison.OrdinalIgnoreCase);

            // Each family lists both members and the original is skipped below. An original "fbx"
            // tries only "fbxa", and an original "objnomtl" tries only "obj".
            var alternatives = isFbx
                ? new[] { "fbxa", "fbx" }
                : isObj
                    ? new[] { "objnomtl", "obj" }
                    : Array.Empty<string>();

            foreach (var candidate in alternatives)
            {
                if (string.Equals(candidate, originalFormatId, StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    // Any partial file from the failed export is deleted first, so the size check
                    // below cannot pass on leftovers.
                    TryDeleteFile(finalOutputPath);

                    var status = lib.ExportScene(nativeScene, candidate, finalOutputPath, PostProcessSteps.None);
                    // Success needs all three conditions: a success status, a file on disk and a
                    // size above zero.
                    if (status == ReturnCode.Success && File.Exists(finalOutputPath) && new FileInfo(finalOutputPath).Length > 0)
                    {
                        alternateFormat = candidate;
                        return true;
                    }

                    var candidateError = lib.GetErrorString();
                    if (!string.IsNullOrWhiteSpace(candidateError))
                        error = $"Alternate {candidate} export failed: {candidateError}";
                    else
                        error = $"Alternate {candidate} export failed with status {status}.";
                }
                catch (Exception ex)
                {
                    error = $"Alternate {candidate} export threw an exception: {ex.Message}";
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes the file if present and ignores every failure. A file that cannot be deleted is
        /// simply overwritten by the next export attempt.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Best-effort cleanup for alternate export retries.
            }
        }

        /// <summary>
        /// Checks whether a file can likely be imported using Assimp.
        /// </summary>
        public static bool CanImport(string filePath)
        {
            // Missing files are rejected before the native library is touched.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
            try
            {
                EnsureAssimpNativeLibraryReady();
                using var importer = new AssimpContext();
                var ext = Path.GetExtension(filePath)?.TrimStart('.');
                if (string.IsNullOrWhiteSpace(ext)) return false;
                var formats = importer.GetSupportedImportFormats();
                foreach (var fmt in formats)
                {
                    // Matched by suffix against Assimp's import list, so a short extension such as
                    // "x" also matches any entry ending in x. Any exception, including a failed
                    // native load, gives false.
                    if (fmt.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch { return false; }
        }


        // ── Export format resolution ─────────────────────────────────────────

        private static bool TryResolveExportFormat(string outputPath, string requestedFormat, AssimpContext context,
            out string formatId, out string deducedExtension)
        {
            // Turns the output path and optional requested format into an Assimp export format ID
            // and the extension used for messages. An explicit requested format overrides the path
            // extension. When both are empty the extension becomes "glb".
            var outputExt = Path.GetExtension(outputPath)?.TrimStart('.') ?? "";

            // Requested format takes precedence
            var effectiveFormat = string.IsNullOrWhiteSpace(requestedFormat) ? outputExt : requestedFormat.TrimStart('.');
            deducedExtension = string.IsNullOrWhiteSpace(effectiveFormat) ? outputExt : effectiveFormat;
            if (string.IsNullOrWhiteSpace(deducedExtension))
                deducedExtension = "glb";

            // Import-only formats fail immediately with an empty ID, and ConvertAsync then reports
            // them as unsupported.
            if (ImportOnlyFormats.Contains(deducedExtension))
            {
                formatId = string.Empty;
                return false;
            }

            // Try explicit mapping first
            if (FormatIdMap.TryGetValue(deducedExtension, out var mapped))
            {
                // Verify Assimp actually supports this format ID before using it.
                foreach (var desc in context.GetSupportedExportFormats())
                {
                    if (string.Equals(desc.FormatId, mapped, StringComparison.OrdinalIgnoreCase))
                    {
                        formatId = mapped;
                        return true;
                    }
                }
            }

            // Search Assimp's export format list by extension
            foreach (var desc in context.GetSupportedExportFormats())
            {
                if (string.Equals(desc.FileExtension, deducedExtension, StringComparison.OrdinalIgnoreCase))
                {
                    formatId = desc.FormatId;
                    return true;
                }
            }

            formatId = string.Empty;
            return false;
        }

        /// <summary>
        /// Replaces the extension of the requested path with the deduced one, adding the leading
        /// dot when missing, and creates the folder. For example "out/model.fbx" with "glb" becomes
        /// "out/model.glb". Folder creation errors are rethrown as IOException wrapping the cause.
        /// </summary>
        private static string NormalizeOutputPath(string requestedPath, string deducedExtension)
        {
            if (string.IsNullOrWhiteSpace(requestedPath))
                throw new ArgumentException("Requested output path was empty.");

            string ext = string.IsNullOrWhiteSpace(deducedExtension) ? Path.GetExtension(requestedPath) : deducedExtension;
            if (!ext.StartsWith('.')) ext = "." + ext;

            var outputPath = Path.ChangeExtension(requestedPath, ext);
            var dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                try { Directory.CreateDirectory(dir); }
                catch (Exception ex) { throw new IOException($"Failed to create output directory '{dir}': {ex.Message}", ex); }
            }
            return outputPath;
        }

        // ── Export hints ──────────────────────────────────────────────────

        private static void ApplyExportHints(AssimpContext context, ModelConversionOptions options, string formatId)
        {
            try
            {
                // glTF export settings
                if (formatId.StartsWith("gltf", StringComparison.OrdinalIgnoreCase) ||
                    formatId.StartsWith("glb", StringComparison.OrdinalIgnoreCase))
                {
                }
            }
            catch { /* ignore hint errors */ }
        }

        // ── Helper methods ──────────────────────────────────────────────────

        /// <summary>
        /// Gets the list of export formats available.
        /// </summary>
        public static IReadOnlyList<string> GetSupportedExportFormats()
        {
            // Returns upper-cased file extensions straight from Assimp's export list, with no
            // de-duplication. BuildConversionTargets removes repeats.
            var formats = new List<string>();
            try
            {
                EnsureAssimpNativeLibraryReady();
                using var ctx = new AssimpContext();
                var exportFormats = ctx.GetSupportedExportFormats();
                foreach (var fmt in exportFormats)
                {
                    if (!string.IsNullOrWhiteSpace(fmt.FileExtension))
                        formats.Add(fmt.FileExtension.ToUpperInvariant());
                }
            }
            catch
            {
                // Fallback to hardcoded list
                formats.AddRange(new[] { "GLB", "GLTF", "OBJ", "FBX", "STL", "PLY", "DAE", "3DS", "X" });
            }
            return formats;
        }

        /// <summary>
        /// Checks if a specific file extension is exportable.
        /// </summary>
        public static bool CanExportFormat(string extension)
        {
            // Order matters here. Import-only formats are rejected first, then any FormatIdMap key
            // is accepted without asking Assimp, and only other extensions query the native list.
            if (string.IsNullOrWhiteSpace(extension)) return false;
            var ext = extension.TrimStart('.').ToLowerInvariant();

            if (ImportOnlyFormats.Contains(ext)) return false;
            if (FormatIdMap.ContainsKey(ext)) return true;

            try
            {
                EnsureAssimpNativeLibraryReady();
                using var ctx = new AssimpContext();
                foreach (var fmt in ctx.GetSupportedExportFormats())
                {
                    if (string.Equals(fmt.FileExtension, ext, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Builds the list of target formats to offer. The fixed canonical list comes first, in its
        /// order, followed by any extra export extensions that Assimp reports. Entries are
        /// de-duplicated case-insensitively.
        /// </summary>
        public static List<string> BuildConversionTargets()
        {
            var canonicalTargets = new[]
            {
                "GLB", "GLTF", "OBJ", "FBX", "STL", "PLY", "DAE", "3DS", "3MF", "X", "X3D", "STEP", "STP", "PBRT", "JSON"
            };

            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var canonical in canonicalTargets)
            {
                if (string.IsNullOrWhiteSpace(canonical)) continue;
                var normalized = canonical.Trim().Trim('.').ToUpperInvariant();
                // The canonical entries are upper case, but ImportOnlyFormats ignores case, so
                // "OFF" or "USD" would still be filtered out here.
                if (ImportOnlyFormats.Contains(normalized)) continue;

                if (seen.Add(normalized))
                    result.Add(normalized);
            }

            try
            {
                // GetSupportedExportFormats handles its own exceptions, so this catch only covers
                // errors raised inside this loop.
                foreach (var discovered in GetSupportedExportFormats())
                {
                    if (string.IsNullOrWhiteSpace(discovered)) continue;
                    var normalized = discovered.Trim().Trim('.').ToUpperInvariant();
                    // MD5MESH is dropped, and so is every ASS-prefixed Assimp format except
                    // ASSJSON, so the raw assbin and assxml formats are not offered.
                    if (string.Equals(normalized, "MD5MESH", StringComparison.OrdinalIgnoreCase)) continue;
                    if (normalized.StartsWith("ASS", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(normalized, "ASSJSON", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (ImportOnlyFormats.Contains(normalized)) continue;

                    if (seen.Add(normalized))
                        result.Add(normalized);
                }
            }
            catch
            {
                // Keep canonical list when native format discovery fails.
            }

            return result;
        }

        /// <summary>
        /// Input extensions the module accepts, leading dots included. It includes formats such as
        /// .usd and .off that are import-only. A new set is built on each call, so callers may
        /// change it freely.
        /// </summary>
        public static HashSet<string> BuildSupportedExtensions() => new(StringComparer.OrdinalIgnoreCase)
        {
            ".obj", ".fbx", ".stl", ".ply", ".glb", ".gltf", ".dae", ".3ds", ".3mf", ".off",
            ".x", ".usd", ".usdz", ".ms3d", ".x3d", ".wrl", ".lwo", ".lws", ".amf", ".step", ".stp", ".pbrt", ".assbin", ".cob"
        };

        // ── Model Repair ──
        private static void CenterSceneAtOrigin(Scene scene)
        {
            // Shifts the whole scene so the center of its vertex bounding box sits at the origin.
            // Bounds come from raw mesh vertices in mesh space, and node transforms are not
            // applied to them.
            if (scene == null || !scene.HasMeshes) return;

            try
            {
                // Get bounding box
                var (min, max, center) = CalculateBounds(scene);
                // Skips the translation when the bounds still hold their start values, meaning no
                // vertex was read.
                if (min.X == float.MaxValue || max.X == float.MinValue) return;

                // Move everything so center is at 0,0,0
                var translation = new Vector3D(-center.X, -center.Y, -center.Z);

                // Apply to root node
                if (scene.RootNode != null)
                {
                    scene.RootNode.Transform *= Matrix4x4.FromTranslation(translation);
                }
            }
            catch (Exception)
            {
                // If centering fails, continue with original data
            }
        }

        /// <summary>
        /// Returns the minimum and maximum corners and the midpoint over every vertex of every
        /// mesh. Null meshes and meshes without vertices are skipped.
        /// </summary>
        private static (Vector3D min, Vector3D max, Vector3D center) CalculateBounds(Scene scene)
        {
            // Start values are the extreme floats, so the first vertex read replaces them on every
            // axis.
            Vector3D min = new(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3D max = new(float.MinValue, float.MinValue, float.MinValue);

            // With no meshes list, the start values are returned unchanged, which
            // CenterSceneAtOrigin recognises and treats as nothing to do.
            if (scene?.Meshes == null) return (min, max, new Vector3D(0, 0, 0));

            foreach (var mesh in scene.Meshes)
            {
                if (mesh?.Vertices == null) continue;

                foreach (var vertex in mesh.Vertices)
                {
                    min.X = Math.Min(min.X, vertex.X);
                    min.Y = Math.Min(min.Y, vertex.Y);
                    min.Z = Math.Min(min.Z, vertex.Z);

                    max.X = Math.Max(max.X, vertex.X);
                    max.Y = Math.Max(max.Y, vertex.Y);
                    max.Z = Math.Max(max.Z, vertex.Z);
                }
            }

            // Meshes that exist but have no vertices yield all zeros, so centering then moves the
            // scene by zero.
            if (min.X == float.MaxValue) return (new(0, 0, 0), new(0, 0, 0), new(0, 0, 0));

            Vector3D center = new((min.X + max.X) / 2f, (min.Y + max.Y) / 2f, (min.Z + max.Z) / 2f);
            return (min, max, center);
        }

        /// <summary>
        /// Removes leaf child nodes that have no meshes and an identity transform. Children are
        /// handled before their parent, so a node whose children were all removed becomes a leaf in
        /// the same pass. For example, an empty group holding only empty leaves is removed with
        /// them.
        /// </summary>
        private static void PruneEmptyNodes(Node node)
        {
            if (node == null) return;

            try
            {
                // Walks backwards so RemoveAt does not skip the sibling after a removed child.
                for (var i = node.ChildCount - 1; i >= 0; i--)
                {
                    var child = node.Children[i];
                    if (child == null) continue;

                    PruneEmptyNodes(child);

                    var hasMeshes = child.HasMeshes;
                    var hasChildren = child.HasChildren;
                    // A non-identity transform keeps an empty leaf. Such nodes may still carry
                    // placement data, for example for cameras or lights, that other parts of the
                    // scene refer to by node.
                    var hasTransform = !IsIdentityTransform(child.Transform);

                    // Preserve nodes that have content or meaningful transforms
                    // Only remove truly empty nodes with no visual impact
                    if (!hasMeshes && !hasChildren && !hasTransform)
                    {
                        node.Children.RemoveAt(i);
                    }
                }
            }
            catch (Exception)
            {
                // If pruning fails, continue with current state
            }
        }

        /// <summary>
        /// Compares all sixteen elements against the identity matrix with a tolerance of 0.0001
        /// each. A translation of 0.00005 still counts as identity.
        /// </summary>
        private static bool IsIdentityTransform(Matrix4x4 matrix)
        {
            return Math.Abs(matrix.A1 - 1f) < 0.0001f &&
                   Math.Abs(matrix.A2) < 0.0001f &&
                   Math.Abs(matrix.A3) < 0.0001f &&
                   Math.Abs(matrix.A4) < 0.0001f &&
                   Math.Abs(matrix.B1) < 0.0001f &&
                   Math.Abs(matrix.B2 - 1f) < 0.0001f &&
                   Math.Abs(matrix.B3) < 0.0001f &&
                   Math.Abs(matrix.B4) < 0.0001f &&
                   Math.Abs(matrix.C1) < 0.0001f &&
                   Math.Abs(matrix.C2) < 0.0001f &&
                   Math.Abs(matrix.C3 - 1f) < 0.0001f &&
                   Math.Abs(matrix.C4) < 0.0001f &&
                   Math.Abs(matrix.D1) < 0.0001f &&
                   Math.Abs(matrix.D2) < 0.0001f &&
                   Math.Abs(matrix.D3) < 0.0001f &&
                   Math.Abs(matrix.D4 - 1f) < 0.0001f;
        }

        /// <summary>
        /// Loads the first candidate assimp.dll that exists and loads without error, using
        /// double-checked locking so it runs once. If every candidate fails, the flag stays false
        /// and the next call scans again.
        /// </summary>
        private static void EnsureAssimpNativeLibraryReady()
        {
            if (_assimpNativeReady) return;

            lock (AssimpNativeLock)
            {
                if (_assimpNativeReady) return;
                foreach (var candidate in EnumerateAssimpNativeCandidates())
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
                            continue;

                        // Load failures, such as the wrong architecture, are swallowed so the next
                        // candidate can be tried.
                        NativeLibrary.Load(candidate);
                        _assimpNativeReady = true;
                        _assimpNativePath = candidate;
                        return;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Yields possible assimp.dll locations lazily, so the scan stops at the first one that
        /// loads. The explicit paths under the app folder come first. Then, for the app folder and
        /// up to three parent folders, the typical build-output layouts are tried.
        /// </summary>
        private static IEnumerable<string> EnumerateAssimpNativeCandidates()
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The other architecture is tried only under runtimes in the explicit list, after the
            // matching one.
            var architecture = Environment.Is64BitProcess ? "win-x64" : "win-x86";
            var otherArch = Environment.Is64BitProcess ? "win-x86" : "win-x64";

            var explicitCandidates = new[]
            {
                Path.Combine(baseDirectory, "assimp.dll"),
                Path.Combine(baseDirectory, architecture, "assimp.dll"),
                Path.Combine(baseDirectory, "runtimes", architecture, "native", "assimp.dll"),
                Path.Combine(baseDirectory, "runtimes", otherArch, "native", "assimp.dll"),
                Path.Combine(baseDirectory, "Resources", "tools", architecture, "assimp.dll"),
                Path.Combine(baseDirectory, "Resources", "tools", "assimp", architecture, "assimp.dll"),
                Path.Combine(baseDirectory, "Resources", "tools", "assimp", "assimp.dll"),
            };

            foreach (var candidate in explicitCandidates.Where(path => !string.IsNullOrWhiteSpace(path)))
            {
                yield return candidate;
            }

            var current = new DirectoryInfo(baseDirectory);
            // Depth 0 is the base directory itself, so four levels are checked in all.
            for (var depth = 0; depth < 4 && current != null; depth++)
            {
                yield return Path.Combine(current.FullName, "runtimes", architecture, "native", "assimp.dll");
                yield return Path.Combine(current.FullName, "bin", "Release", "net6.0-windows", architecture, "assimp.dll");
                yield return Path.Combine(current.FullName, "bin", "Debug", "net6.0-windows", "runtimes", architecture, "native", "assimp.dll");
                current = current.Parent;
            }
        }

        /// <summary>
        /// Rebuilds a 3MF whose root model part has no geometry as a three-entry package. The
        /// geometry comes from another .model part, and the build section from the original root.
        /// It returns the new file path, or null when the input does not fit that shape or anything
        /// fails. On success the caller must later delete workingDirectory.
        /// </summary>
        private static string TryFlatten3mfProductionExtension(string inputPath, out string workingDirectory)
        {
            workingDirectory = null;

            try
            {
                if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
                    return null;

                if (!Path.GetExtension(inputPath).Equals(".3mf", StringComparison.OrdinalIgnoreCase))
                    return null;

                using var archive = ZipFile.OpenRead(inputPath);
                var rootEntry = FindEntry(archive, RootModelPartPath);
                if (rootEntry == null)
                    return null;

                var rootXml = ReadEntryText(rootEntry);
                if (string.IsNullOrEmpty(rootXml))
                    return null;

                // A root part that already holds geometry is left for Assimp to read directly.
                var rootHasGeometry = ContainsGeometry(rootXml);
                if (rootHasGeometry)
                    return null;

                // When several other model parts exist, the one with the largest uncompressed
                // length is picked.
                var meshEntry = archive.Entries
                    .Where(e => e.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase)
                             && !SameEntryPath(e.FullName, RootModelPartPath))
                    .OrderByDescending(e => e.Length)
                    .FirstOrDefault();

                if (meshEntry == null)
                    return null;

                var meshXml = ReadEntryText(meshEntry);
                if (string.IsNullOrEmpty(meshXml) || !ContainsGeometry(meshXml))
                    return null;

                // The root part's build section holds the items to print. Merging it into the
                // geometry part lets the single flattened part carry both the objects and their
                // placement.
                var flattenedModelXml = TransplantBuildSection(rootXml, meshXml);

                // Uses a separate subfolder of the ASCII-safe root from input staging. Its GUID
                // name keeps concurrent conversions apart.
                workingDirectory = Path.Combine(GetAsciiSafeStagingRoot(), "Selmelia3mfFlatten", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(workingDirectory);

                var flattenedPath = Path.Combine(workingDirectory, "model.3mf");
                using (var zipStream = new FileStream(flattenedPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
                {
                    WriteEntry(zip, "[Content_Types].xml", FlattenedContentTypesXml);
                    WriteEntry(zip, "_rels/.rels", FlattenedRootRelsXml);
                    WriteEntry(zip, RootModelPartPath, flattenedModelXml);
                }

                return flattenedPath;
            }
            catch (Exception)
            {
                // A partly written package is deleted, and workingDirectory is reset so the caller
                // has nothing left to clean up.
                CleanupFlattenedThreeMf(workingDirectory);
                workingDirectory = null;
                return null;
            }
        }

        /// <summary>
        /// Puts the root's build section into the geometry XML. A self-closing build is replaced, a
        /// build with no item children is replaced, and a build that already has items is kept.
        /// With no build element, the section is inserted before the last closing model tag. With
        /// no build in the root, the geometry XML is returned unchanged.
        /// </summary>
        private static string TransplantBuildSection(string rootXml, string meshXml)
        {
            var buildMatch = System.Text.RegularExpressions.Regex.Match(
                rootXml,
                @"<build\b[^>]*>.*?</build>",
                System.Text.RegularExpressions.RegexOptions.Singleline);

            if (!buildMatch.Success)
                return meshXml;

            var buildSection = buildMatch.Value;

            var selfClosingMatch = System.Text.RegularExpressions.Regex.Match(meshXml, @"<build\b[^>]*/>");
            if (selfClosingMatch.Success)
            {
                return meshXml.Remove(selfClosingMatch.Index, selfClosingMatch.Length)
                              .Insert(selfClosingMatch.Index, buildSection);
            }

            var emptyBuildMatch = System.Text.RegularExpressions.Regex.Match(
                meshXml,
                @"<build\b[^>]*>.*?</build>",
                System.Text.RegularExpressions.RegexOptions.Singleline);

            if (emptyBuildMatch.Success)
            {
                var content = emptyBuildMatch.Value;
                // An existing build with item children is kept as-is, and the root's build is
                // dropped.
                if (content.IndexOf("<item", StringComparison.OrdinalIgnoreCase) >= 0)
                    return meshXml;

                return meshXml.Remove(emptyBuildMatch.Index, emptyBuildMatch.Length)
                              .Insert(emptyBuildMatch.Index, buildSection);
            }

            var modelClose = meshXml.LastIndexOf("</model>", StringComparison.OrdinalIgnoreCase);
            if (modelClose >= 0)
            {
                // Inserted right before the closing tag, so the build ends up as the last child of
                // the model element.
                return meshXml.Insert(modelClose, buildSection + "\r\n");
            }

            return meshXml;
        }

        /// <summary>
        /// A plain substring test: the text must contain both a vertex tag and a triangle tag
        /// anywhere, ignoring case.
        /// </summary>
        private static bool ContainsGeometry(string modelXml)
        {
            return modelXml.IndexOf("<vertex", StringComparison.OrdinalIgnoreCase) >= 0
                && modelXml.IndexOf("<triangle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool SameEntryPath(string entryName, string partPath)
        {
            // Ignores a leading slash and letter case, so "/3D/3dmodel.model" matches
            // "3D/3dmodel.model".
            return entryName.TrimStart('/').Equals(partPath.TrimStart('/'), StringComparison.OrdinalIgnoreCase);
        }

        private static ZipArchiveEntry FindEntry(ZipArchive archive, string partPath)
        {
            // Returns the first matching entry, or null when none matches.
            return archive.Entries.FirstOrDefault(e => SameEntryPath(e.FullName, partPath));
        }

        private static string ReadEntryText(ZipArchiveEntry entry)
        {
            using var stream = entry.Open();
            // Decoded as UTF-8, and StreamReader still follows a byte order mark if the entry
            // starts with one.
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        private static void WriteEntry(ZipArchive zip, string path, string content)
        {
            var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
            using var stream = entry.Open();
            // UTF-8 without a byte order mark, matching the encoding declared in the XML headers
            // written here.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(content);
        }

        /// <summary>
        /// Deletes a flatten working folder with its contents. Null or missing paths are a no-op
        /// and errors are ignored, so it can run in both catch and finally blocks.
        /// </summary>
        private static void CleanupFlattenedThreeMf(string workingDirectory)
        {
            if (string.IsNullOrWhiteSpace(workingDirectory))
                return;

            try
            {
                if (Directory.Exists(workingDirectory))
                    Directory.Delete(workingDirectory, recursive: true);
            }
            catch (Exception)
            {
            }
        }
    }
}
