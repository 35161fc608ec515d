// Stand-in for the SubtitlesParser library (SubtitlesParser.Classes.Parsers), which no package registry serves here.
// Reads the formats Selmelia passes (SubRip, WebVTT, SSA/ASS, SubViewer, YouTube SBV, MicroDVD, TTML/DFXP) into cues.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SubtitlesParser.Classes.Parsers
{
    public class SubParser
    {
        private static readonly SubtitlesFormat[] Formats =
        {
            new("SubRip/WebVTT", ParseArrowTimed),
            new("SubStationAlpha", ParseSsa),
            new("SubViewer/SBV", ParseCommaTimed),
            new("MicroDVD", ParseMicroDvd),
            new("TTML", ParseTtml),
        };

        private static readonly Regex CommaTimed = new(@"^(\d+:\d{1,2}:\d{1,2}[.,]\d+)\s*,\s*(\d+:\d{1,2}:\d{1,2}[.,]\d+)$");
        private static readonly Regex MicroDvdLine = new(@"^\{(\d+)\}\{(\d*)\}(.*)$");
        private static readonly Regex SsaTags = new(@"\{[^}]*\}");

        /// <summary>
        /// Reads the text with the given encoding (UTF-8 by default; a byte order mark wins) and returns the cues
        /// of the first format that finds any, or of desiredFormat alone. Throws FormatException when none does.
        /// </summary>
        public List<SubtitleItem> ParseStream(Stream stream, Encoding? encoding = null, SubtitlesFormat? desiredFormat = null)
        {
            string text;
            // Any readable stream is taken here; SubtitlesParser throws ArgumentException for a
            // stream that cannot seek.
            using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, true, 4096, leaveOpen: true))
                text = reader.ReadToEnd().Replace("\r\n", "\n").Replace('\r', '\n');

            foreach (var format in desiredFormat != null ? new[] { desiredFormat } : Formats)
            {
                List<SubtitleItem> items;
                try { items = format.Parse(text); }
                catch (Exception) { continue; } // text this format cannot read
                if (items.Count > 0)
                    return items;
            }

            // SubtitlesParser throws ArgumentException, not FormatException, when every parser
            // fails.
            throw new FormatException("No subtitle format recognised in the stream.");
        }

        // SubRip and WebVTT: blocks split by blank lines, timed by a "start --> end" line, the text below it.
        private static List<SubtitleItem> ParseArrowTimed(string text)
        {
            var items = new List<SubtitleItem>();
            foreach (var block in Blocks(text))
            {
                int timing = block.FindIndex(l => l.Contains("-->"));
                if (timing < 0)
                    continue; // header, NOTE or STYLE block
                var times = block[timing].Split("-->");
                var end = times[1].Trim().Split(' ', '\t')[0];
                items.Add(Item(ParseClock(times[0].Trim()), ParseClock(end), block.Skip(timing + 1)));
            }
            return items;
        }

        // SSA/ASS: the Dialogue lines of [Events], fields in the order of its Format line, Text last.
        private static List<SubtitleItem> ParseSsa(string text)
        {
            var items = new List<SubtitleItem>();
            string[] fields = { "Layer", "Start", "End", "Style", "Name", "MarginL", "MarginR", "MarginV", "Effect", "Text" };
            bool inEvents = false;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith('['))
                    inEvents = line.Equals("[Events]", StringComparison.OrdinalIgnoreCase);
                else if (inEvents && line.StartsWith("Format:", StringComparison.OrdinalIgnoreCase))
                    fields = line[7..].Split(',').Select(f => f.Trim()).ToArray();
                else if (inEvents && line.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase))
                {
                    var values = line[9..].Split(',', fields.Length);
                    string Field(string name) => values[Array.FindIndex(fields, f => f.Equals(name, StringComparison.OrdinalIgnoreCase))].Trim();
                    var body = SsaTags.Replace(Field("Text"), string.Empty);
                    items.Add(Item(ParseClock(Field("Start")), ParseClock(Field("End")), body.Split(new[] { "\\N", "\\n" }, StringSplitOptions.None)));
                }
            }
            return items;
        }

        // SubViewer and YouTube SBV: a "start,end" line, then the text up to a blank line ([br] breaks a line).
        private static List<SubtitleItem> ParseCommaTimed(string text)
        {
            var items = new List<SubtitleItem>();
            foreach (var block in Blocks(text))
            {
                int timing = block.FindIndex(l => CommaTimed.IsMatch(l.Trim()));
                if (timing < 0)
                    continue; // [INFORMATION] header and the like
                var match = CommaTimed.Match(block[timing].Trim());
                var lines = block.Skip(timing + 1).SelectMany(l => l.Split("[br]", StringSplitOptions.None));
                items.Add(Item(ParseClock(match.Groups[1].Value), ParseClock(match.Groups[2].Value), lines));
            }
            return items;
        }

        // MicroDVD: "{startFrame}{endFrame}text|text"; a first cue {1}{1}rate gives the frame rate, else 25.
        private static List<SubtitleItem> ParseMicroDvd(string text)
        {
            var items = new List<SubtitleItem>();
            double fps = 25;
            foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var match = MicroDvdLine.Match(line);
                if (!match.Success)
                    return new List<SubtitleItem>(); // not MicroDVD
                var body = match.Groups[3].Value;
                if (items.Count == 0 && match.Groups[1].Value == "1" && match.Groups[2].Value == "1"
                    && double.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) && rate > 0)
                {
                    fps = rate;
                    continue;
                }
                int start = (int)Math.Round(long.Parse(match.Groups[1].Value) * 1000 / fps);
                int end = match.Groups[2].Value.Length > 0 ? (int)Math.Round(long.Parse(match.Groups[2].Value) * 1000 / fps) : start;
                items.Add(Item(start, end, Regex.Replace(body, @"\{[^}]*\}", string.Empty).Split('|')));
            }
            return items;
        }

        // TTML/DFXP: each <p begin end|dur> is a cue; <br/> breaks its lines.
        private static List<SubtitleItem> ParseTtml(string text)
        {
            var items = new List<SubtitleItem>();
            if (!text.TrimStart().StartsWith('<'))
                return items;
            var root = XDocument.Parse(text).Root!;
            double frameRate = double.TryParse(root.Attributes().FirstOrDefault(a => a.Name.LocalName == "frameRate")?.Value,
                NumberStyles.Float, CultureInfo.InvariantCulture, out var r) && r > 0 ? r : 30;
            foreach (var p in root.Descendants().Where(e => e.Name.LocalName == "p"))
            {
                string? Attr(string name) => p.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;
                if (Attr("begin") is not { } begin)
                    continue;
                int start = ParseTtmlTime(begin, frameRate);
                int end = Attr("end") is { } e ? ParseTtmlTime(e, frameRate) : Attr("dur") is { } d ? start + ParseTtmlTime(d, frameRate) : start;
                var body = new StringBuilder();
                foreach (var node in p.DescendantNodes())
                {
                    if (node is XText t)
                        body.Append(t.Value);
                    else if (node is XElement { Name.LocalName: "br" })
                        body.Append('\n');
                }
                items.Add(Item(start, end, body.ToString().Split('\n')));
            }
            return items;
        }

        // Clock time ("hh:mm:ss.fff", "hh:mm:ss:frames") or offset time ("1.5s", "1500ms", "2m", "1h", "30f").
        private static int ParseTtmlTime(string value, double frameRate)
        {
            value = value.Trim();
            var offset = Regex.Match(value, @"^([\d.]+)(h|ms|m|s|f)$");
            if (!offset.Success)
            {
                var parts = value.Split(':');
                return parts.Length == 4
                    ? ParseClock(string.Join(':', parts.Take(3))) + (int)Math.Round(double.Parse(parts[3], CultureInfo.InvariantCulture) * 1000 / frameRate)
                    : ParseClock(value);
            }
            double number = double.Parse(offset.Groups[1].Value, CultureInfo.InvariantCulture);
            double ms = offset.Groups[2].Value switch { "h" => number * 3600000, "m" => number * 60000, "s" => number * 1000, "f" => number * 1000 / frameRate, _ => number };
            return (int)Math.Round(ms);
        }

        // "h:mm:ss,fff", "hh:mm:ss.fff", "mm:ss.fff" or "h:mm:ss.cc": the last field holds the seconds and their fraction.
        private static int ParseClock(string value)
        {
            var parts = value.Trim().Split(':');
            if (parts.Length < 2 || parts.Length > 3)
                throw new FormatException($"Not a subtitle time: '{value}'.");
            double seconds = double.Parse(parts[^1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
            int minutes = int.Parse(parts[^2], CultureInfo.InvariantCulture);
            int hours = parts.Length == 3 ? int.Parse(parts[0], CultureInfo.InvariantCulture) : 0;
            return (int)Math.Round(((hours * 60 + minutes) * 60 + seconds) * 1000);
        }

        private static SubtitleItem Item(int start, int end, IEnumerable<string> lines) => new()
        {
            StartTime = start,
            EndTime = end,
            Lines = lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList()
        };

        private static IEnumerable<List<string>> Blocks(string text)
        {
            var block = new List<string>();
            foreach (var line in text.Split('\n'))
            {
                if (line.Trim().Length == 0)
                {
                    if (block.Count > 0)
                        yield return block;
                    block = new List<string>();
                }
                else
                    block.Add(line.TrimEnd());
            }
            if (block.Count > 0)
                yield return block;
        }
    }
}
