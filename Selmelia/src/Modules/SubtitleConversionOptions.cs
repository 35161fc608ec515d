using System.IO;
using Path = System.IO.Path;

namespace Selmelia.Modules;

/// <summary>
/// Options for subtitle conversion.
/// </summary>
public class SubtitleConversionOptions
{
    /// <summary>
    /// Defaults to false, so output is written alongside the source unless this is set.
    /// </summary>
    public bool ReplaceOriginal { get; set; } = false;
    /// <summary>When true, the converter is expected to use CustomSaveDirectory, if provided.</summary>
    public bool UseCustomSaveDirectory { get; set; } = false;
    /// <summary>Preferred output format (srt, ass, vtt, sub, mpl2, stl, ...).</summary>
    public string TargetFormat { get; set; } = "srt";
    /// <summary>Optional override for where the output should be saved to, if UseCustomSaveDirectory is true.</summary>
    public string CustomSaveDirectory { get; set; } = string.Empty;
    /// <summary>Output character encoding hint, e.g. utf-8, utf-8-bom, utf-16, latin-1.</summary>
    public string OutputEncoding { get; set; } = "utf-8";
    /// <summary>Remove formatting tags.</summary>
    public bool StripFormatting { get; set; } = false;
    /// <summary>Remove hearing-impaired annotations like [sighs], [music plays].</summary>
    public bool RemoveHearingImpairedText { get; set; } = false;
    /// <summary>Sentence-case all cue text.</summary>
    public bool CapitalizeSentences { get; set; } = false;
    /// <summary>Start time offset in seconds.</summary>
    public double TimeShiftSeconds { get; set; } = 0.0;
    /// <summary>
    /// Defaults to true; a caller must clear it explicitly to keep source timings untouched.
    /// </summary>
    public bool NormalizeTimings { get; set; } = true;
    /// <summary>
    /// Defaults to true, like NormalizeTimings, so overlapping cues are merged unless turned off.
    /// </summary>
    public bool MergeOverlapping { get; set; } = true;
}
