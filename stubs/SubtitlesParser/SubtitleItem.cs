// Stand-in for the SubtitlesParser library (SubtitlesParser.Classes), which no package registry serves here.
// Holds only what Selmelia reads: one cue with its times in milliseconds and its text lines.

namespace SubtitlesParser.Classes
{
    public class SubtitleItem
    {
        public int StartTime { get; set; }
        public int EndTime { get; set; }
        public List<string> Lines { get; set; } = new();
    }

    /// <summary>One subtitle format that SubParser reads: its name and the parser that turns its text into cues.</summary>
    public class SubtitlesFormat
    {
        internal SubtitlesFormat(string name, Func<string, List<SubtitleItem>> parse)
        {
            Name = name;
            Parse = parse;
        }

        public string Name { get; }

        internal Func<string, List<SubtitleItem>> Parse { get; }
    }
}
