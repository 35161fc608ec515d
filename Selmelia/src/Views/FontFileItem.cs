namespace Selmelia.Views
{
    /// <summary>
    /// One queued font; FileSize is display text, OriginalSize the raw bytes.
    /// </summary>
    public class FontFileItem
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileSize { get; set; }
        public string Extension { get; set; }
        public long OriginalSize { get; set; }
    }
}
