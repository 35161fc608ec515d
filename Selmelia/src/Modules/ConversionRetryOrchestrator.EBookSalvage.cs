/*
 * Decides whether a failed eBook conversion can be rescued by a native route, and runs that route
 * when it can. Comic archives (.cbz, .cbr, .cb7) bound for PDF go to a native archive-to-PDF
 * conversion, and EPUB input bound for text, HTML, PDF or Word goes to an EPUB content salvage.
 * Each route is gated on the wording or classification of the first failure, and a failure that
 * doesn't match returns Attempted = false before any conversion runs. The result records which
 * strategy ran, whether it worked, and whether the output came through an HTML intermediate.
 * NaturalPathComparer gives a case-insensitive ordering for path strings that reads digit runs as
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Modules {
    public static partial class ConversionRetryOrchestrator {
        private sealed partial class NaturalPathComparer : IComparer<string> {
            /// <summary>
            /// Two references to the same string, or two nulls, compare equal. A null sorts before
            /// any string, so the comparer can order collections that hold nulls.
            /// </summary>
            public int Compare(string? x, string? y) {
                if (ReferenceEquals(x, y)) return 0;
                if (x == null) return -1;
                if (y == null) return 1;
                return CompareNatural(x, y);
            }

            /// <summary>
            /// Walks both strings at once: a digit run on both sides is compared as a number, and
            /// any other pair of characters is compared one by one after upper-casing. For example,
            /// "page2" vs "page10" matches "page", then reads 2 and 10, so it returns a negative
            /// value and page2 sorts first.
            /// </summary>
            private static int CompareNatural(string left, string right) {
                int i = 0, j = 0;
                while (i < left.Length && j < right.Length) {
                    if (char.IsDigit(left[i]) && char.IsDigit(right[j])) {
                        long valueLeft = 0;
                        while (i < left.Length && char.IsDigit(left[i])) valueLeft = valueLeft * 10 + (left[i++] - '0');
                        long valueRight = 0;
                        while (j < right.Length && char.IsDigit(right[j])) valueRight = valueRight * 10 + (right[j++] - '0');
                        int number = valueLeft.CompareTo(valueRight);
                        // Equal numbers don't decide the order, so the loop goes on with the text
                        // after the digit runs.
                        if (number != 0) return number;
                    } else {
                        // Folding both characters to upper case makes "Chapter" and "chapter"
                        // compare equal here.
                        int cmp = char.ToUpperInvariant(left[i]).CompareTo(char.ToUpperInvariant(right[j]));
                        if (cmp != 0) return cmp;
                        i++; j++;
                    }
                }
                // When every compared part is equal, the shorter whole string comes first. For
                // example, "a01" vs "a1" both read 1 and end together, so "a1" (length 2) sorts
                // before "a01" (length 3).
                return left.Length.CompareTo(right.Length);
            }
            /// <summary>
            /// The comparer holds no state, so one shared instance serves every caller.
            /// </summary>
            public static readonly NaturalPathComparer Instance = new();
        }

        /// <summary>
        /// Outcome of TrySalvageEBookAttemptAsync; the flags are handed on to SuccessRepaired.
        /// </summary>
        public sealed class EBookNativeSalvageResult {
            public bool Attempted { get; init; }
            public bool Success { get; init; }
            public string Strategy { get; init; } = string.Empty;
            public string ErrorMessage { get; init; } = string.Empty;
            public bool InputWasRepaired { get; init; }
            public bool UsedBridgeConversion { get; init; }
            public string? BridgeFormat { get; init; }
        }
        /// <summary>
        /// Chooses a route by the lower-cased input and output extensions and returns as soon as
        /// one route applies. The log, cancellation token and progress are passed only to the
        /// salvage helper that takes them.
        /// </summary>
        public static async Task<EBookNativeSalvageResult> TrySalvageEBookAttemptAsync(string inputPath, string outputPath, string initialFailure, StringBuilder log, CancellationToken ct, IProgress<double>? progress) {
            string inputExt = Path.GetExtension(inputPath)?.ToLowerInvariant() ?? string.Empty;
            string outputExt = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? string.Empty;
            // Only the comic route uses this. A storage-exhausted first failure qualifies for
            // native streaming even when the message never mentions comics.
            bool lowSpace = ConversionErrorClassifier.Classify(null, initialFailure) == ConversionErrorCategory.StorageExhausted;
            if (outputExt == ".pdf" && inputExt is ".cbz" or ".cbr" or ".cb7") {
                // Without low space or one of the two comic phrases, nothing runs and the caller
                // receives Attempted = false with a reason.
                if (!lowSpace && !ContainsIgnoreCase(initialFailure, "failed to process comic") && !ContainsIgnoreCase(initialFailure, "comic input"))
                    return new EBookNativeSalvageResult { Attempted = false, ErrorMessage = "comic archive did not fail in a way that calls for native PDF streaming" };

                // The comic route is a synchronous call, and its bool is the only success signal
                // that gets reported.
                bool ok = TryConvertComicArchiveToPdf(inputPath, outputPath, log, ct, progress);
                return new EBookNativeSalvageResult {
                    Attempted = true,
                    Success = ok,
                    Strategy = "comic-pdf-streaming",
                    ErrorMessage = ok ? string.Empty : "native comic archive streaming could not produce a valid PDF"
                };
            }

            if (inputExt == ".epub" && outputExt is ".txt" or ".html" or ".htm" or ".pdf" or ".docx") {
                // EPUB salvage runs when the repair check favours it or when the failure text
                // contains "traceback" or "epub input". Otherwise the result is not attempted.
                if (!ShouldPrioritizeEpubRepair(inputPath, initialFailure) && !ContainsIgnoreCase(initialFailure, "traceback") && !ContainsIgnoreCase(initialFailure, "epub input")) {
                    return new EBookNativeSalvageResult { Attempted = false, ErrorMessage = "EPUB failure did not indicate recoverable container/content damage" };
                }

                bool repaired = await TrySalvageEpubContentToOutputAsync(inputPath, outputPath, log, ct);
                // A bridge is reported only for PDF and Word targets. BridgeFormat is still
                // ".html" for any successful salvage, including .txt and .html targets.
                bool bridgePdfDocx = repaired && outputExt is ".pdf" or ".docx";
                return new EBookNativeSalvageResult {
                    Attempted = true,
                    Success = repaired,
                    Strategy = "epub-content-salvage",
                    InputWasRepaired = repaired,
                    UsedBridgeConversion = bridgePdfDocx,
                    BridgeFormat = repaired ? ".html" : null,
                    ErrorMessage = repaired ? string.Empty : "EPUB content salvage could not recover readable XHTML/HTML content"
                };
            }

            // Every other pairing, including a comic archive to a non-PDF target, ends here as not
            // attempted.
            return new EBookNativeSalvageResult { Attempted = false, ErrorMessage = "no native eBook salvage route is available for this input/output pair" };
        }
    }
}
