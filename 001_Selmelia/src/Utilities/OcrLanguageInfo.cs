namespace Selmelia.Utilities
{
    /// <summary>
    /// One OCR language pack. FolderName identifies it on disk, and ApproxSize is text meant for
    /// display.
    /// </summary>
    public class OcrLanguageInfo
    {
        public OcrLanguageGroup Group { get; set; }

        public string FolderName { get; set; }

        public string DisplayName { get; set; }

        public string Languages { get; set; }

        public OcrDetectionVersion DetectionVersion { get; set; }

        public string ApproxSize { get; set; }
    }
}
