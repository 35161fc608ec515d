using Selmelia.Utilities;

namespace Selmelia.Modules
{
    /// <summary>
    /// Options for Whisper transcription.
    /// </summary>
    public class WhisperTranscriptionOptions
    {
        /// <summary>Language code (e.g. "en", "fr").</summary>
        public string Language { get; set; }

        /// <summary>Output format: "txt", "srt", or "vtt".</summary>
        public string OutputFormat { get; set; } = "srt";

        /// <summary>Replace the original media file with a text-only file.</summary>
        public bool ReplaceOriginal { get; set; }

        /// <summary>Save output to a user-chosen directory instead of alongside input.</summary>
        public bool UseCustomSaveDirectory { get; set; }

        /// <summary>Custom save directory when UseCustomSaveDirectory is true.</summary>
        public string CustomSaveDirectory { get; set; } = string.Empty;

        /// <summary>Translate to English instead of transcribing in the source language.</summary>
        public bool TranslateToEnglish { get; set; }
    }
}
