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

    /// <summary>
    /// Text detection model generation. PPOCRv5 is the V5 model under its full name.
    /// </summary>
    public enum OcrDetectionVersion
    {
        V3,
        V5,
        PPOCRv5 = V5
    }

    /// <summary>
    /// Recognition model groups; each group has its own recognition model and dictionary.
    /// </summary>
    public enum OcrLanguageGroup
    {
        English,
        Latin,
        Chinese,
        ChineseTraditional,
        Japanese,
        Korean,
        Cyrillic,
        Arabic,
        Devanagari,
        Thai,
        Greek
    }

    /// <summary>
    /// Legacy model tier; the models are managed per language group, so only Lite remains.
    /// </summary>
    public enum OCRModelTier
    {
        Lite
    }
}
