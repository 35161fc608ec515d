/*
 * Converts a subtitle file to another format on a background task. It checks that the input
 * exists, guesses its text encoding, parses cues with SubParser, cleans them according to the
 * options, then renders them and writes the output in the requested encoding. ConvertAsync runs
 * DetectEncoding, Clean, Write and ResolveEncoding in that order and reports progress at 10, 50
 * and 100. Clean sorts the cues and builds new items, and Write joins them into one string, using
 * the clock helpers for timestamps. Any failure other than cancellation comes back as a result
 * with Success false, not as an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SubtitlesParser.Classes;
using SubtitlesParser.Classes.Parsers;

namespace Selmelia.Modules
{
    /// <summary>
    /// Result of one conversion. OutputPath is filled in even when the conversion fails, while
    /// OutputBytes is set only after a successful write.
    /// </summary>
    public sealed class SubtitleConversionResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Stays empty on success; on failure it holds either a fixed message or the caught
        /// exception's message.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
        public string OutputPath { get; set; } = string.Empty;
        public long OutputBytes { get; set; }
    }

    /// <summary>
    /// Converts subtitle files between SRT, WebVTT, ASS/SSA, SBV, MicroDVD (.sub), TTML/DFXP and plain text,
    /// applying the clean-up choices of SubtitleConversionOptions on the way.
    /// </summary>
    public static class SubtitleProcessor
    {
        /// <summary>
        /// Formats accepted as output, compared case-insensitively against the target name after a
        /// leading dot is removed, so ".SRT" and "srt" both pass.
        /// </summary>
        private static readonly HashSet<string> WritableFormats = new(StringComparer.OrdinalIgnoreCase)
        { "srt", "vtt", "webvtt", "ass", "ssa", "sbv", "sub", "ttml", "dfxp", "txt" };
        /// <summary>
        /// Matches HTML-style tags such as &lt;i&gt; and ASS override blocks such as {\i1}, so
        /// removing them leaves only the spoken text.
        /// </summary>
        private static readonly Regex FormattingTags = new(@"<[^>]+>|\{\\[^}]*\}", RegexOptions.Compiled);
        /// <summary>
        /// Matches bracketed or parenthesised text anywhere and an upper-case speaker label such as
        /// "NARRATOR: " at the start of a line; with Multiline, ^ also matches after each newline.
        /// </summary>
        private static readonly Regex HearingImpaired = new(@"\[[^\]]*\]|\([^)]*\)|^[A-Z][A-Z .'-]+:\s*", RegexOptions.Compiled | RegexOptions.Multiline);

        public static Task<SubtitleConversionResult> ConvertAsync(
            string inputPath,
            string outputPath,
            SubtitleConversionOptions? options = null,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The token is passed to Task.Run and also checked after parsing, so a cancellation
            // either stops the task before it starts or throws between parsing and cleaning.
            return Task.Run(() =>
            {
                options ??= new SubtitleConversionOptions();
                var result = new SubtitleConversionResult { OutputPath = outputPath };
                try
                {
                    if (!File.Exists(inputPath))
                        return Fail(result, $"Input file not found: {inputPath}");

                    progress?.Report(10);
                    List<SubtitleItem> items;
                    using (var stream = File.OpenRead(inputPath))
                        items = new SubParser().ParseStream(stream, DetectEncoding(inputPath), null);
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(50);

                    items = Clean(items, options);
                    if (items.Count == 0)
                        return Fail(result, "No subtitle cues were left to write.");

                    // An explicit TargetFormat overrides the output extension. If both are blank,
                    // the empty name is not in WritableFormats and the call fails before anything
                    // is written.
                    var target = string.IsNullOrWhiteSpace(options.TargetFormat)
                        ? Path.GetExtension(outputPath)
                        : options.TargetFormat;
                    if (!WritableFormats.Contains(target.Trim().TrimStart('.')))
                        return Fail(result, $"Subtitles cannot be written as {target}.");
                    var dir = Path.GetDirectoryName(outputPath);
                    // A bare file name has no directory part, so creating directories is skipped
                    // and the file goes to the current directory.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(outputPath, Write(items, target), ResolveEncoding(options.OutputEncoding));

                    result.OutputBytes = new FileInfo(outputPath).Length;
                    result.Success = true;
                    progress?.Report(100);
                    return result;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the returned task ends as cancelled and does not turn into a
                    // failed result like the other exceptions.
                    throw;
                }
                catch (Exception ex)
                {
                    return Fail(result, ex.Message);
                }
            }, cancellationToken);
        }

        private static SubtitleConversionResult Fail(SubtitleConversionResult result, string message)
        {
            result.Success = false;
            result.ErrorMessage = message;
            return result;
        }

        /// <summary>
        /// A byte order mark wins; otherwise valid UTF-8 stays UTF-8 and anything else is read as
        /// Windows-1252 (Latin-1 when that code page is not available).
        /// </summary>
        private static Encoding DetectEncoding(string path)
        {
            var bytes = File.ReadAllBytes(path);
            try
            {
                // A strict decoder (throwOnInvalid true) throws DecoderFallbackException on the
                // first invalid UTF-8 sequence, so a clean decode shows the bytes are valid UTF-8.
                new UTF8Encoding(false, true).GetString(bytes);
                return Encoding.UTF8;
            }
            catch (DecoderFallbackException)
            {
                try
                {
                    // On .NET Core, code page 1252 is available only after this provider is
                    // registered; registering it again is harmless.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    return Encoding.GetEncoding(1252);
                }
                catch (Exception)
                {
                    return Encoding.Latin1;
                }
            }
        }

        private static Encoding ResolveEncoding(string? name)
        {
            // A null or blank name, "utf-8" and "utf8" all give UTF-8 without a byte order mark;
            // only "utf-8-bom" adds one.
            if (string.IsNullOrWhiteSpace(name) || name.Equals("utf-8", StringComparison.OrdinalIgnoreCase) || name.Equals("utf8", StringComparison.OrdinalIgnoreCase))
                return new UTF8Encoding(false);
            if (name.Equals("utf-8-bom", StringComparison.OrdinalIgnoreCase))
                return new UTF8Encoding(true);
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(name);
            }
            catch (Exception)
            {
                // An unknown encoding name falls back to BOM-less UTF-8 so the write still goes
                // ahead.
                return new UTF8Encoding(false);
            }
        }

        private static List<SubtitleItem> Clean(List<SubtitleItem> items, SubtitleConversionOptions options)
        {
            // Seconds are rounded to whole milliseconds, so a shift of 1.5 becomes 1500 and a
            // shift of -0.25 becomes -250.
            int shiftMs = (int)Math.Round(options.TimeShiftSeconds * 1000);
            var cleaned = new List<SubtitleItem>();
            // Cues are processed in start order, so the previous cue in cleaned is always the one
            // that begins at or before the current cue.
            foreach (var item in items.OrderBy(i => i.StartTime))
            {
                var lines = item.Lines.Select(l => l ?? string.Empty);
                if (options.StripFormatting) lines = lines.Select(l => FormattingTags.Replace(l, string.Empty));
                if (options.RemoveHearingImpairedText) lines = lines.Select(l => HearingImpaired.Replace(l, string.Empty));
                if (options.CapitalizeSentences) lines = lines.Select(Capitalize);
                // Lines left empty after cleaning are dropped, and a cue with no lines left is
                // skipped entirely.
                var kept = lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
                if (kept.Count == 0) continue;

                var copy = new SubtitleItem
                {
                    StartTime = Math.Max(0, item.StartTime + shiftMs),
                    EndTime = Math.Max(0, item.EndTime + shiftMs),
                    Lines = kept
                };
                // A cue with no length gets one second, so 5000–5000 becomes 5000–6000.
                if (options.NormalizeTimings && copy.EndTime <= copy.StartTime)
                    copy.EndTime = copy.StartTime + 1000;

                var previous = cleaned.LastOrDefault();
                if (previous != null && copy.StartTime < previous.EndTime)
                {
                    // Two overlapping cues with the same start become one cue. For example,
                    // 1000–3000 and 1000–2500 merge into 1000–3000 with both cues' lines.
                    if (options.MergeOverlapping && copy.StartTime == previous.StartTime)
                    {
                        previous.Lines.AddRange(copy.Lines);
                        previous.EndTime = Math.Max(previous.EndTime, copy.EndTime);
                        continue;
                    }
                    // Other overlaps are cut back: a previous cue at 1000–4000 followed by one
                    // starting at 3000 ends at 3000.
                    if (options.NormalizeTimings)
                        previous.EndTime = copy.StartTime;
                }
                cleaned.Add(copy);
            }
            return cleaned;
        }

        private static string Capitalize(string line)
        {
            var chars = line.ToCharArray();
            bool start = true;
            for (int i = 0; i < chars.Length; i++)
            {
                // Capitalises the first letter of the line and the first letter after any '.', '!'
                // or '?', using the current culture. For example, "hi. ok?" becomes "Hi. Ok?".
                if (start && char.IsLetter(chars[i])) { chars[i] = char.ToUpper(chars[i], CultureInfo.CurrentCulture); start = false; }
                else if (chars[i] is '.' or '!' or '?') start = true;
            }
            return new string(chars);
        }

        /// <summary>
        /// Renders cues in the format named by the extension or format name (srt when unknown).
        /// </summary>
        internal static string Write(IList<SubtitleItem> items, string format)
        {
            // A null format means srt; ".VTT " normalises to "vtt". A name not matched by any case
            // below is written as SRT.
            var fmt = (format ?? "srt").Trim().TrimStart('.').ToLowerInvariant();
            var sb = new StringBuilder();
            switch (fmt)
            {
                case "vtt":
                case "webvtt":
                    sb.Append("WEBVTT\n\n");
                    foreach (var item in items)
                        sb.Append($"{Clock(item.StartTime, '.')} --> {Clock(item.EndTime, '.')}\n{string.Join("\n", item.Lines)}\n\n");
                    break;
                case "ass":
                case "ssa":
                    // The header declares a 1920×1080 script and a single Default style, which
                    // every Dialogue line refers to.
                    sb.Append("[Script Info]\nScriptType: v4.00+\nPlayResX: 1920\nPlayResY: 1080\n\n");
                    sb.Append("[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n");
                    sb.Append("Style: Default,Arial,48,&H00FFFFFF,&H000000FF,&H00000000,&H64000000,0,0,0,0,100,100,0,0,1,2,1,2,20,20,40,1\n\n");
                    sb.Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
                    foreach (var item in items)
                        sb.Append($"Dialogue: 0,{AssClock(item.StartTime)},{AssClock(item.EndTime)},Default,,0,0,0,,{string.Join("\\N", item.Lines)}\n");
                    break;
                case "sbv":
                    foreach (var item in items)
                        sb.Append($"{SbvClock(item.StartTime)},{SbvClock(item.EndTime)}\n{string.Join("\n", item.Lines)}\n\n");
                    break;
                case "sub":
                    const double fps = 25;
                    // The header line carries the same 25 used to turn milliseconds into frame
                    // numbers below. For example, 2000 ms becomes frame 50.
                    sb.Append("{1}{1}25\n");
                    foreach (var item in items)
                        sb.Append($"{{{Math.Round(item.StartTime * fps / 1000)}}}{{{Math.Round(item.EndTime * fps / 1000)}}}{string.Join("|", item.Lines)}\n");
                    break;
                case "ttml":
                case "dfxp":
                    XNamespace tt = "http://www.w3.org/ns/ttml";
                    var div = new XElement(tt + "div");
                    foreach (var item in items)
                        div.Add(new XElement(tt + "p", new XAttribute("begin", Clock(item.StartTime, '.')), new XAttribute("end", Clock(item.EndTime, '.')),
                            item.Lines.SelectMany((l, i) => i == 0 ? new object[] { l } : new object[] { new XElement(tt + "br"), l })));
                    sb.Append(new XElement(tt + "tt", new XElement(tt + "body", div))).Append('\n');
                    break;
                case "txt":
                    foreach (var item in items)
                        sb.Append(string.Join("\n", item.Lines)).Append("\n\n");
                    break;
                default:
                    for (int i = 0; i < items.Count; i++)
                        sb.Append($"{i + 1}\n{Clock(items[i].StartTime, ',')} --> {Clock(items[i].EndTime, ',')}\n{string.Join("\n", items[i].Lines)}\n\n");
                    break;
            }
            return sb.ToString();
        }

        private static string Clock(int ms, char fraction)
        {
            var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            // Hours come from TotalHours, so they do not wrap at 24. For example, 3723004 ms gives
            // "01:02:03.004", and 25 hours gives "25:00:00.000".
            return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}{fraction}{t.Milliseconds:000}";
        }

        private static string AssClock(int ms)
        {
            var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            // ASS uses centiseconds and truncates, so 1234 ms gives "0:00:01.23". Hours are not
            // zero-padded.
            return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds / 10:00}";
        }

        private static string SbvClock(int ms)
        {
            var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            // Like Clock, but with unpadded hours and always a dot, so 1234 ms gives
            // "0:00:01.234".
            return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds:000}";
        }
    }
}
