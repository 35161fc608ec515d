namespace Selmelia.Utilities
{
    /// <summary>
    /// Plain settings holder with no validation; every range noted below is a convention for
    /// callers, not something these setters enforce.
    /// </summary>
    public class VideoConversionOptions
    {
        public bool UseCustomBitrate { get; set; } = false;
        public bool CustomResolution { get; set; } = false;
        public ResolutionType ResolutionPreset { get; set; } = ResolutionType.Original;
        /// <summary>
        /// Zero is the unset value for the numeric options here, so consumers must treat 0 as "keep
        /// source or codec default" rather than a literal zero.
        /// </summary>
        public int FrameRate { get; set; } = 0;
        public bool UseTwoPassEncoding { get; set; } = false;
        public bool Deinterlace { get; set; } = false;
        public bool Denoise { get; set; } = false;
        public int Brightness { get; set; } = 0;
        public int Contrast { get; set; } = 0;
        public int Saturation { get; set; } = 0;
        public bool ReplaceOriginal { get; set; } = false;
        public bool UseCustomSaveDirectory { get; set; } = false;
        public bool CopyVideo { get; set; } = false;
        public bool CopyAudio { get; set; } = false;
        public int GopSize { get; set; } = 0;
        public int AudioChannels { get; set; } = 0;
        public int AudioSampleRate { get; set; } = 0;
        public bool MirrorH { get; set; } = false;
        public bool MirrorV { get; set; } = false;
        public bool UseCustomCompression { get; set; } = false;
        public bool OptimizeToTargetSize { get; set; } = false;
        /// <summary>
        /// Read together with TargetSizeUnit, which says whether this number is KB, MB or GB
        /// despite the KB in the name.
        /// </summary>
        public int TargetSizeKB { get; set; } = 0;
        public bool AllowResizeDuringTargetSize { get; set; } = false;
        /// <summary>
        /// Has no initializer, so it starts at the first enum member, None.
        /// </summary>
        public GifDitherMode GifDithering { get; set; }
        public int GifLoopCount { get; set; } = 0;
        public int GifFrameRate { get; set; } = 0;
        public int ApngLoopCount { get; set; } = 0;
        public bool ErrorTolerantMode { get; set; }

        public enum ResolutionType
        {
            Original,
            SD,        // 480p
            HD,        // 720p
            FullHD,    // 1080p
            QHD,       // 1440p
            UHD,       // 2160p (4K)
            Custom
        }

        public enum QualityLevel
        {
            Low,       // High compression, smaller file size
            Medium,    // Balanced compression and quality
            High       // Low compression, higher quality
        }

        public enum GifDitherMode { None, Bayer, Sierra2_4a, FloydSteinberg }

        public QualityLevel Quality { get; set; } = QualityLevel.Medium;
        /// <summary>
        /// In bits per second, so 2000000 is 2000k; an int caps it at about 2.1 Gbit/s.
        /// </summary>
        public int VideoBitrate { get; set; } = 2000000; // Default 2000k
        public int AudioBitrate { get; set; } = 128000;   // Default 128k
        /// <summary>
        /// These defaults describe 1080p but only matter when CustomResolution is set or the preset
        /// is Custom.
        /// </summary>
        public int Width { get; set; } = 1920;            // Default width
        public int Height { get; set; } = 1080;           // Default height
        public string VideoCodec { get; set; } = "Automatic";
        public string AudioCodec { get; set; } = "Automatic";
        public bool OptimizeForStreaming { get; set; } = true;
        public bool PreserveMetadata { get; set; } = true;
        public bool UseHardwareAcceleration { get; set; } = true;
        public string CustomSaveDirectory { get; set; } = string.Empty;
        
        // Pixel format
        public string PixelFormat { get; set; } = ""; // Empty means automatic/codec default
        
        // NVENC encoder-specific parameters
        public string NvencPreset { get; set; } = ""; // Empty means automatic
        public string NvencTune { get; set; } = ""; // Empty means automatic
        /// <summary>
        /// CRF applies to software encoders and CQ to NVENC; only the one matching the chosen
        /// encoder takes effect.
        /// </summary>
        public int CRF { get; set; } = 23; // Default CRF value (0-51 for H.264, lower is better quality)
        public int CQ { get; set; } = 22; // Default CQ value for NVENC (0-51, lower is better quality)
        
        // Rotation and flip options
        public string Rotation { get; set; } = "None"; // Options: None, 90, 180, 270, Horizontal, Vertical
        
        // Custom compression settings
        public int CompressionLevelCustom { get; set; } = 75; // 0-100, higher = more compression
        /// <summary>
        /// Compared as exact strings, so "mb" does not match "MB".
        /// </summary>
        public string TargetSizeUnit { get; set; } = "MB"; // Options: KB, MB, GB (case-sensitive)

        // GIF-specific settings
        public int GifMaxColors { get; set; } = 256; // Maximum number of colors for GIF

        // Upscale options
        public string UpscaleModel { get; set; } = "Fast"; // "Fast", "High Quality"
    }
}
