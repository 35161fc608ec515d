/*
 * Plans how one conversion request should run and changes that plan after the first failure. Plan
 * normalizes both extensions, then ResolveTarget may redirect the output: some audio targets get a
 * fixed container, and an unsupported Document route is rerouted to the closest valid extension.
 * It then labels the job Normalize when input and resolved output share an extension or format
 * family, and Convert otherwise. UpdateAfterFirstFailure reads the error category and lower-cased
 * error text, sorts the failure into a bucket, and returns a copy of the plan with that bucket,
 * with Salvage chosen for corrupt sources and with generic simplification retries allowed or
 * blocked to match.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selmelia.Modules {
    /// <summary>
    /// An immutable snapshot, so changing a plan always means building a new instance. Plan sets
    /// OutputExtension and ResolvedOutputExtension to the same value.
    /// </summary>
    internal sealed class ConversionRoutePlan {
        public string FileCategory { get; init; } = string.Empty;
        public string InputExtension { get; init; } = string.Empty;
        public string RequestedOutputExtension { get; init; } = string.Empty;
        public string OutputExtension { get; init; } = string.Empty;
        public string ResolvedOutputExtension { get; init; } = string.Empty;
        public string ResolvedOutputPath { get; init; } = string.Empty;
        public bool RequestedRouteSupported { get; init; } = true;
        public string FallbackReason { get; init; } = string.Empty;
        public ConversionRouteOperation Operation { get; init; }
        public ConversionFailureBucket FirstFailureBucket { get; init; }
        public bool SameExtension { get; init; }
        public bool EquivalentFormatFamily { get; init; }
        public bool AllowGenericSimplificationRetries { get; init; } = true;
        /// <summary>
        /// This is true for any redirect, including an audio container substitution that still
        /// counts as supported. For example, a .wav input with a requested .ape output resolves to
        /// .flac, so it is true.
        /// </summary>
        public bool UsesClosestValidFallback => !string.Equals(RequestedOutputExtension, ResolvedOutputExtension, StringComparison.OrdinalIgnoreCase);
        public string OperationLabel => Operation.ToString().ToLowerInvariant();
        public string FailureBucketLabel => FirstFailureBucket.ToString().ToLowerInvariant();
    }

    internal static class ConversionRoutePlanner {
        /// <summary>
        /// Keyed by "input-&gt;requested" and checked before the category candidates. A hit is
        /// returned without asking DocumentProcessor.
        /// </summary>
        private static readonly Dictionary<string, string> ExplicitClosestValidMappings = new(StringComparer.OrdinalIgnoreCase) {
            [".kml->.log"] = ".txt",
            [".txt->.log"] = ".txt",
            [".xml->.xlsm"] = ".xlsx",
            [".pdf->.pages"] = ".docx"
        };

        /// <summary>
        /// Requested audio outputs that are saved under another container extension. The swap is
        /// skipped when the input already has the requested extension.
        /// </summary>
        private static readonly Dictionary<string, string> AudioContainerSubstitutions = new(StringComparer.OrdinalIgnoreCase) {
            [".alac"] = ".m4a",
            [".ape"] = ".flac",
            [".mpc"] = ".ogg"
        };

        /// <summary>
        /// Maps extensions that are spellings of one format to a shared family name. Only pairs
        /// within the same family make AreEquivalentFormats true.
        /// </summary>
        private static readonly Dictionary<string, string> EquivalentFormatFamilies = new(StringComparer.OrdinalIgnoreCase) {
            [".jpg"] = "jpeg",
            [".jpeg"] = "jpeg",
            [".tif"] = "tiff",
            [".tiff"] = "tiff",
            [".htm"] = "html",
            [".html"] = "html",
            [".yml"] = "yaml",
            [".yaml"] = "yaml",
            [".mpg"] = "mpeg",
            [".mpeg"] = "mpeg"
        };

        /// <summary>
        /// These sets pick a fallback by the requested extension's own kind. They are tested in the
        /// order written, so the first set that contains the extension wins.
        /// </summary>
        private static readonly HashSet<string> TextLikeExtensions = new(StringComparer.OrdinalIgnoreCase) { ".txt", ".text", ".log", ".md", ".markdown", ".rtf" };
        private static readonly HashSet<string> SpreadsheetExtensions = new(StringComparer.OrdinalIgnoreCase) { ".xlsx", ".xls", ".xlsm", ".xlsb", ".ods", ".csv", ".tsv" };
        private static readonly HashSet<string> WordProcessingExtensions = new(StringComparer.OrdinalIgnoreCase) { ".docx", ".doc", ".docm", ".odt", ".pages" };
        private static readonly HashSet<string> PresentationExtensions = new(StringComparer.OrdinalIgnoreCase) { ".pptx", ".pptm", ".ppt", ".ppsx", ".pps", ".potx", ".odp", ".key" };
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".ico", ".heic", ".heif", ".svg" };
        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase) { ".wav", ".mp3", ".aac", ".m4a", ".flac", ".ogg", ".opus", ".wma", ".amr" };
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mkv", ".mp4", ".mov", ".avi", ".wmv", ".webm", ".flv", ".ogv", ".mpeg", ".mpg", ".amv" };
        private static readonly HashSet<string> ModelExtensions = new(StringComparer.OrdinalIgnoreCase) { ".obj", ".fbx", ".stl", ".glb", ".gltf", ".ply", ".dae", ".3ds" };
        private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase) { ".zip", ".7z", ".rar", ".tar", ".gz", ".bz2", ".xz" };
        /// <summary>
        /// Both extensions come out lower-case with a leading dot. Equality and the format family
        /// are judged against the resolved output, not the requested one, so a redirected target
        /// can still become Normalize.
        /// </summary>
        public static ConversionRoutePlan Plan(string inputPath, string outputPath, string fileCategory) {
            string inputExt = NormalizeExtension(Path.GetExtension(inputPath));
            string requestedOutputExt = NormalizeExtension(Path.GetExtension(outputPath));
            (bool Supported, string ResolvedOutputExtension, string ResolvedOutputPath, string FallbackReason) resolved =
                ResolveTarget(fileCategory, inputExt, requestedOutputExt, outputPath);
            string outputExt = resolved.ResolvedOutputExtension;
            bool sameExt = string.Equals(inputExt, outputExt, StringComparison.OrdinalIgnoreCase);
            // For example, .jpg in and .jpeg out share the "jpeg" family, which gives Normalize,
            // SameFormatNormalize and no generic simplification retries.
            bool equivalentFormat = sameExt || AreEquivalentFormats(inputExt, outputExt);
            ConversionRouteOperation operation = equivalentFormat
                ? ConversionRouteOperation.Normalize
                : ConversionRouteOperation.Convert;

            return new ConversionRoutePlan {
                FileCategory = fileCategory ?? string.Empty,
                InputExtension = inputExt,
                RequestedOutputExtension = requestedOutputExt,
                OutputExtension = outputExt,
                ResolvedOutputExtension = outputExt,
                ResolvedOutputPath = resolved.ResolvedOutputPath,
                RequestedRouteSupported = resolved.Supported,
                FallbackReason = resolved.FallbackReason,
                Operation = operation,
                SameExtension = sameExt,
                EquivalentFormatFamily = equivalentFormat,
                FirstFailureBucket = equivalentFormat ? ConversionFailureBucket.SameFormatNormalize : ConversionFailureBucket.InvalidExportRoute,
                AllowGenericSimplificationRetries = !equivalentFormat
            };
        }

        /// <summary>
        /// A null plan is replaced by a default one, which has empty extensions, a supported route
        /// and Operation Convert. Every field is copied except the operation, the bucket and the
        /// retry flag, which are worked out again from the failure.
        /// </summary>
        public static ConversionRoutePlan UpdateAfterFirstFailure(ConversionRoutePlan plan, ConversionErrorCategory errorCategory, string errorText) {
            if (plan == null) plan = new ConversionRoutePlan();
            ConversionFailureBucket bucket = ClassifyFirstFailure(plan, errorCategory, errorText);
            ConversionRouteOperation operation = bucket == ConversionFailureBucket.CorruptedSourceSalvage
                ? ConversionRouteOperation.Salvage
                : plan.Operation;
            return new ConversionRoutePlan {
                FileCategory = plan.FileCategory,
                InputExtension = plan.InputExtension,
                RequestedOutputExtension = plan.RequestedOutputExtension,
                OutputExtension = plan.OutputExtension,
                ResolvedOutputExtension = plan.ResolvedOutputExtension,
                ResolvedOutputPath = plan.ResolvedOutputPath,
                RequestedRouteSupported = plan.RequestedRouteSupported,
                FallbackReason = plan.FallbackReason,
                Operation = operation,
                SameExtension = plan.SameExtension,
                EquivalentFormatFamily = plan.EquivalentFormatFamily,
                FirstFailureBucket = bucket,
                AllowGenericSimplificationRetries = ShouldAllowGenericSimplification(bucket)
            };
        }

        /// <summary>
        /// Plans with an empty category, so the Document support check never runs here. Only the
        /// audio container swap can change the output extension before the Normalize test.
        /// </summary>
        public static bool ShouldNormalize(string inputPath, string outputPath) {
            ConversionRoutePlan plan = Plan(inputPath, outputPath, string.Empty);
            return plan.Operation == ConversionRouteOperation.Normalize;
        }

        private static (bool Supported, string ResolvedOutputExtension, string ResolvedOutputPath, string FallbackReason) ResolveTarget(
            string fileCategory,
            string inputExt,
            string requestedOutputExt,
            string outputPath) {
            // The checks run in a fixed order: empty request, audio substitution, route support,
            // then closest fallback. The audio swap therefore applies even when the route itself
            // would be supported.
            string category = fileCategory?.Trim() ?? string.Empty;
            string requested = NormalizeExtension(requestedOutputExt);
            string currentOutputPath = outputPath ?? string.Empty;
            // With no output extension there is nothing to resolve, so the request passes through
            // unchanged and counts as supported.
            if (string.IsNullOrWhiteSpace(requested))
                return (true, requested, currentOutputPath, string.Empty);

            if (AudioContainerSubstitutions.TryGetValue(requested, out string? substitute) &&
                !string.Equals(inputExt, requested, StringComparison.OrdinalIgnoreCase)) {
                string redirectedPath = ReplaceExtension(currentOutputPath, substitute);
                string reason = $"{requested} audio is stored in a {substitute} container; saved as {substitute}.";
                return (true, substitute, redirectedPath, reason);
            }

            if (IsRequestedRouteSupported(category, inputExt, requested))
                return (true, requested, currentOutputPath, string.Empty);

            string fallback = ResolveClosestValidOutputExtension(category, inputExt, requested);
            // No candidate was found, so the route stays unsupported and the requested extension
            // and path are kept.
            if (string.IsNullOrWhiteSpace(fallback))
                return (false, requested, currentOutputPath, string.Empty);

            string replacedPath = ReplaceExtension(currentOutputPath, fallback);
            string rerouteReason = $"Requested target {requested} is not available for this route; emitted closest valid {fallback} instead.";
            // A rerouted target still reports Supported = false, which ClassifyFirstFailure uses
            // to recognise an invalid export route.
            return (false, fallback, replacedPath, rerouteReason);
        }

        private static ConversionFailureBucket ClassifyFirstFailure(
            ConversionRoutePlan plan,
            ConversionErrorCategory errorCategory,
            string errorText) {
            // Lower-casing once makes every substring test below case-insensitive. A null error
            // text behaves as empty.
            string text = (errorText ?? string.Empty).ToLowerInvariant();

            // The tests run in priority order and the first match wins. A same-family plan stays
            // SameFormatNormalize whatever the error says.
            if (plan.EquivalentFormatFamily) return ConversionFailureBucket.SameFormatNormalize;
            if (errorCategory == ConversionErrorCategory.ToolMissing
                || text.Contains("assimp.dll")
                || (text.Contains("magick") && text.Contains("dll"))
                || (text.Contains("could not load") && text.Contains("dll")))
                return ConversionFailureBucket.NativeDependencyMissing;

            // Any of these words marks the source as damaged, whatever the error category. For
            // example, a CodecIncompatible error whose text mentions "decoder" is bucketed as
            // corrupted-source salvage.
            bool corruptionSalvage = text.Contains("corrupt")
                || text.Contains("damaged")
                || text.Contains("truncated")
                || text.Contains("invalid data")
                || text.Contains("could not be identified")
                || text.Contains("decoder");
            // Permission problems are checked before corruption, so a permission error never
            // becomes a salvage.
            if (errorCategory == ConversionErrorCategory.PermissionDenied)
                return ConversionFailureBucket.PermissionOrEnvironment;
            if (errorCategory == ConversionErrorCategory.InputCorrupt
                || errorCategory == ConversionErrorCategory.InputTruncated
                || (errorCategory == ConversionErrorCategory.OutOfMemory && corruptionSalvage)
                || corruptionSalvage
                || text.Contains("no readable text"))
                return ConversionFailureBucket.CorruptedSourceSalvage;
            // Out of memory without any corruption wording is treated as an environment problem.
            if (errorCategory == ConversionErrorCategory.OutOfMemory)
                return ConversionFailureBucket.PermissionOrEnvironment;
            // The Unknown error category lands here. The Unknown bucket is reached only when the
            // category is neither Unknown nor any of the categories handled above.
            if (errorCategory == ConversionErrorCategory.CodecIncompatible
                || errorCategory == ConversionErrorCategory.Unknown
                || (text.Contains("codec") && text.Contains("container"))
                || text.Contains("filtergraph")
                || text.Contains("simple and complex filtering")
                || text.Contains("not yet implemented in ffmpeg"))
                return ConversionFailureBucket.InvalidCodecOrContainerPairing;
            // Export-route wording counts only when planning already marked the requested route
            // unsupported.
            if (!plan.RequestedRouteSupported
                && (text.Contains("does not export")
                    || text.Contains("unsupported direct route")
                    || text.Contains("cannot convert")
                    || text.Contains("not supported for this route")
                    || text.Contains("no export filter")))
                return ConversionFailureBucket.InvalidExportRoute;
            if (errorCategory == ConversionErrorCategory.FormatLimitation)
                return ConversionFailureBucket.UnsupportedFeature;
            return ConversionFailureBucket.Unknown;
        }

        /// <summary>
        /// Only the Unknown, PermissionOrEnvironment and UnsupportedFeature buckets leave generic
        /// simplification retries enabled.
        /// </summary>
        private static bool ShouldAllowGenericSimplification(ConversionFailureBucket bucket) => bucket switch {
            ConversionFailureBucket.NativeDependencyMissing => false,
            ConversionFailureBucket.InvalidExportRoute => false,
            ConversionFailureBucket.SameFormatNormalize => false,
            ConversionFailureBucket.CorruptedSourceSalvage => false,
            ConversionFailureBucket.InvalidCodecOrContainerPairing => false,
            _ => true
        };

        /// <summary>
        /// Both extensions must appear in the family table. For example, .png with .png returns
        /// false here, but Plan covers that case through sameExt.
        /// </summary>
        private static bool AreEquivalentFormats(string inputExt, string outputExt) {
            if (string.IsNullOrWhiteSpace(inputExt) || string.IsNullOrWhiteSpace(outputExt))
                return false;

            return EquivalentFormatFamilies.TryGetValue(inputExt, out string? inputFamily)
                && EquivalentFormatFamilies.TryGetValue(outputExt, out string? outputFamily)
                && string.Equals(inputFamily, outputFamily, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For example, "PDF" becomes ".pdf" and ".PDF" becomes ".pdf". Normalizing an extension
        /// that is already normalized returns it unchanged.
        /// </summary>
        private static string NormalizeExtension(string extension) {
            if (string.IsNullOrWhiteSpace(extension))
                return string.Empty;
            if (!extension.StartsWith("."))
                return "." + extension.ToLowerInvariant();
            return extension.ToLowerInvariant();
        }

        /// <summary>
        /// Only the "Document" category, matched case-insensitively, is checked against
        /// DocumentProcessor. Every other category is assumed to support any target.
        /// </summary>
        private static bool IsRequestedRouteSupported(string fileCategory, string inputExt, string requestedOutputExt) {
            if (string.IsNullOrWhiteSpace(requestedOutputExt)) return true;
            if (string.Equals(fileCategory, "Document", StringComparison.OrdinalIgnoreCase))
                return DocumentProcessor.IsConversionSupported(inputExt, requestedOutputExt);
            return true;
        }

        /// <summary>
        /// For example, ".pdf-&gt;.pages" maps straight to ".docx". Without a mapping, a Document
        /// route takes the first candidate DocumentProcessor accepts, any other category takes the
        /// first candidate, and the result is empty if none is found.
        /// </summary>
        private static string ResolveClosestValidOutputExtension(string fileCategory, string inputExt, string requestedOutputExt) {
            string key = inputExt + "->" + requestedOutputExt;
            if (ExplicitClosestValidMappings.TryGetValue(key, out string? mapped))
                return mapped;

            foreach (string candidate in EnumerateClosestValidCandidates(fileCategory, requestedOutputExt)) {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                if (!string.Equals(fileCategory, "Document", StringComparison.OrdinalIgnoreCase)
                    || DocumentProcessor.IsConversionSupported(inputExt, candidate))
                    return candidate;
            }

            return string.Empty;
        }

        /// <summary>
        /// A lazy sequence in preference order. For example, a requested .xls yields only .xlsx,
        /// and a requested .flac yields .wav and then .mp3.
        /// </summary>
        private static IEnumerable<string> EnumerateClosestValidCandidates(string fileCategory, string requestedOutputExt) {
            if (TextLikeExtensions.Contains(requestedOutputExt)) {
                yield return ".txt";
                yield break;
            }
            if (SpreadsheetExtensions.Contains(requestedOutputExt)) {
                yield return ".xlsx";
                yield break;
            }
            if (WordProcessingExtensions.Contains(requestedOutputExt)) {
                yield return ".docx";
                yield break;
            }
            if (PresentationExtensions.Contains(requestedOutputExt)) {
                yield return ".pptx";
                yield break;
            }
            if (ImageExtensions.Contains(requestedOutputExt)) {
                yield return ".png";
                yield break;
            }
            // The second candidate matters only for Document routes, where the first may be
            // rejected. Other categories always take the first.
            if (AudioExtensions.Contains(requestedOutputExt)) {
                yield return ".wav";
                yield return ".mp3";
                yield break;
            }
            if (VideoExtensions.Contains(requestedOutputExt)) {
                yield return ".mkv";
                yield return ".mp4";
                yield break;
            }
            if (ModelExtensions.Contains(requestedOutputExt)) {
                yield return ".obj";
                yield break;
            }
            if (ArchiveExtensions.Contains(requestedOutputExt)) {
                yield return ".zip";
                yield break;
            }

            // Reached only when the requested extension is in none of the sets. The category match
            // is exact and case-sensitive after trimming, and an unmatched category yields
            // nothing, which leaves the route unsupported.
            switch (fileCategory?.Trim()) {
                case "Document":
                    yield return ".txt";
                    break;
                case "Image":
                    yield return ".png";
                    break;
                case "Audio":
                    yield return ".wav";
                    yield return ".mp3";
                    break;
                case "Video":
                    yield return ".mkv";
                    yield return ".mp4";
                    break;
                case "Model":
                    yield return ".obj";
                    break;
                case "Archive":
                    yield return ".zip";
                    break;
            }
        }

        /// <summary>
        /// An empty path or extension returns the path unchanged (null becomes empty). Otherwise
        /// only the last extension is swapped, so "out.tar.ape" becomes "out.tar.flac".
        /// </summary>
        private static string ReplaceExtension(string outputPath, string extension) {
            if (string.IsNullOrWhiteSpace(outputPath) || string.IsNullOrWhiteSpace(extension))
                return outputPath ?? string.Empty;
            return Path.ChangeExtension(outputPath, extension);
        }
    }

    /// <summary>
    /// Convert is the default value, so a plan built without an operation counts as a conversion.
    /// </summary>
    internal enum ConversionRouteOperation {
        Convert,
        Normalize,
        Salvage
    }

    /// <summary>
    /// Unknown is the default value, so a new plan starts in the Unknown bucket until Plan or
    /// UpdateAfterFirstFailure sets one.
    /// </summary>
    internal enum ConversionFailureBucket {
        Unknown,
        SameFormatNormalize,
        InvalidExportRoute,
        NativeDependencyMissing,
        PermissionOrEnvironment,
        CorruptedSourceSalvage,
        InvalidCodecOrContainerPairing,
        UnsupportedFeature
    }
}
