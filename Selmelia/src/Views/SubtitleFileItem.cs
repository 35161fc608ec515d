namespace Selmelia.Views
{
    /// <summary>
    /// One queued subtitle file; FileSize is display text, OriginalSize the raw bytes, LineCount
    /// the parsed cue count ("---" when unknown).
    /// </summary>
    public class SubtitleFileItem
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileSize { get; set; }
        public string Extension { get; set; }
        public long OriginalSize { get; set; }
        public string LineCount { get; set; }
    }
}
