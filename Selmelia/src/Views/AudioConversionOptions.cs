/*
 * Holds one audio conversion's choices as a mutable set of properties with defaults. Most optional
 * editing, enhancement and codec steps pair a bool switch with the values it uses. Every setter is
 * a plain auto-property, so ranges written in the trailing notes are not enforced by this class.
 */
namespace Selmelia.Views;

public class AudioConversionOptions
{
    public enum QualityLevel { Low, Medium, High }
    public enum ChannelMode { Original, Mono, Stereo, FivePointOne }

    public QualityLevel Quality { get; set; } = QualityLevel.Medium;
    /// <summary>
    /// The sample rate is kept as text rather than a number, with the literal "none" as its
    /// default.
    /// </summary>
    public string SampleRate { get; set; } = "none";
    public int Bitrate { get; set; } = 128;
    public bool PreserveMetadata { get; set; } = true;
    public bool EmbedAlbumArt { get; set; } = true;
    public ChannelMode Channels { get; set; } = ChannelMode.Original;
    public string Mp3EncodingType { get; set; } = "CBR";
    public string AacProfile { get; set; } = "AAC-LC";
    public bool UseCustomBitrate { get; set; } = false;
    public bool NormalizeAudio { get; set; } = false;
    public bool ApplyNoiseReduction { get; set; } = false;
    public bool AdjustVolume { get; set; } = false;
    /// <summary>
    /// Paired with AdjustVolume. It defaults to 100, and this class checks no bounds on it.
    /// </summary>
    public int VolumeLevel { get; set; } = 100;
    public bool ReplaceOriginal { get; set; } = false;
    public bool UseCustomSaveDirectory { get; set; } = false;
    public string CustomSaveDirectory { get; set; } = "";

    // ── Audio Editing ────────────────────────────────────────────
    public bool TrimAudio { get; set; } = false;
    /// <summary>
    /// Both trim points are plain text defaulting to the same zero time in hh:mm:ss form. Nothing
    /// here checks that TrimEnd falls after TrimStart.
    /// </summary>
    public string TrimStart { get; set; } = "00:00:00";
    public string TrimEnd { get; set; } = "00:00:00";
    public bool ApplyFade { get; set; } = false;
    public int FadeInDuration { get; set; } = 3;
    public int FadeOutDuration { get; set; } = 3;
    public bool AdjustSpeed { get; set; } = false;
    public double SpeedFactor { get; set; } = 1.0;
    public bool AdjustPitch { get; set; } = false;
    public int PitchSemitones { get; set; } = 0;
    public bool ApplyEqualizer { get; set; } = false;
    public int BassLevel { get; set; } = 0;
    public int MidLevel { get; set; } = 0;
    public int TrebleLevel { get; set; } = 0;
    public bool CompressAudio { get; set; } = false;
    public double CompressionRatio { get; set; } = 2.0;
    public int CompressionThreshold { get; set; } = -20;

    // ── Audio Enhancement ────────────────────────────────────────
    public bool StereoWidening { get; set; } = false;
    public double StereoWidth { get; set; } = 1.5;

    // ── Codec-specific settings ──────────────────────────────────
    // FLAC
    public int FlacCompressionLevel { get; set; } = 5; // 0-12
    // WAV
    public string WavBitDepth { get; set; } = "Auto";
    // OPUS
    public bool OpusVbr { get; set; } = true;
    /// <summary>
    /// The application mode is free text. The note lists the expected values, but any string is
    /// accepted.
    /// </summary>
    public string OpusApplication { get; set; } = "audio"; // voip/audio/lowdelay
    // OGG Vorbis
    public bool UseVorbisQuality { get; set; } = false;
    public int VorbisQuality { get; set; } = 5; // -1 to 10
    // Silence removal
    public bool TrimSilence { get; set; } = false;
    public int TrimSilenceThresholdDb { get; set; } = -50;
    // Advanced resampler
    public bool UseSoxResampler { get; set; } = false;
    // MP4/AAC fast start
    public bool EnableFastStart { get; set; } = true;
    // SoundFont (MIDI)
    public string SoundFontPath { get; set; } = "";

    // ── Compression & Target Size ────────────────────────────────
    public bool UseCustomCompression { get; set; } = false;
    public bool OptimizeToTargetSize { get; set; } = false;
    /// <summary>
    /// The target size is stored under a kilobyte name while TargetSizeUnit below defaults to MB.
    /// Nothing in this class converts between them.
    /// </summary>
    public int TargetSizeKB { get; set; } = 0;
    public bool AllowResizeDuringTargetSize { get; set; } = false;

    // ── Custom CLI arguments ──────────────────────────────────
    public string ExtraArgs { get; set; } = "";

    // ── Output format override (for MIDI rendering to WAV/MP3/AAC) ──
    public string OutputFormatOverride { get; set; } = "";

    /// <summary>
    /// These two defaults, 75 and "MB", sit outside the Compression &amp; Target Size block they
    /// relate to. They match the same-named properties of the image options.
    /// </summary>
    public int CompressionLevel { get; set; } = 75;
    public string TargetSizeUnit { get; set; } = "MB";
}
