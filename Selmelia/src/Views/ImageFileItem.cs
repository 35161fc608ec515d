/*
 * Holds one image file's name, path, extension, sizes as bytes and display text, and whether it
 * was processed.
 */
namespace Selmelia.Views
{
    public class ImageFileItem
    {
        public string FileName { get; set; }
        public string FileSize { get; set; }
        public string FilePath { get; set; }
        public string FileExtension { get; set; }
        public long OriginalSize { get; set; }
        public bool IsProcessed { get; set; }
        public string NewSize { get; set; }
    }
}
