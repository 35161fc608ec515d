/*
 * Sets the process culture and the shared LocalizationManager language for the CLI, and turns
 * resource keys into display strings. Initialize picks a language in this order: an explicit code,
 * the saved settings' PreferredLanguage, the current UI culture, the installed UI culture, then
 * en-US. Each candidate is normalized through CultureInfo, and any candidate that fails is
 * skipped. T looks up a key through LocalizationManager.Instance, falls back to the key itself,
 * and then formats any arguments with spacing cleanup. The Translate helpers map fixed tier,
 * yes/no and category values to keys for T, and CliLocalizationAnchor lists the CLI's resource
 * keys as literal T calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Selmelia.Utilities;

namespace Selmelia.CLI;

internal static class CliLocalization
{
    private const string DefaultLanguageCode = "en-US";
    private const string SettingsFolderName = "Selmelia";
    private const string SettingsFileName = "settings.json";
    private const string LegacySettingsFileName = "user.config";

    /// <summary>
    /// Holds en-US until Initialize runs, then the Name of the culture actually applied, which can
    /// differ from the requested code after normalization or fallback.
    /// </summary>
    public static string CurrentLanguageCode { get; private set; } = DefaultLanguageCode;

    /// <summary>
    /// Returns the applied code, so a caller passing "de-de" gets back "de-DE". T never reads
    /// CurrentLanguageCode; it depends only on the SetLanguage call made here.
    /// </summary>
    public static string Initialize(string? explicitLanguageCode = null)
    {
        // ResolvePreferredLanguage only returns names that CultureInfo has already accepted, or
        // en-US, so the catch in CreateCultureOrFallback is a second guard that still yields a
        // culture.
        var resolvedCulture = CreateCultureOrFallback(ResolvePreferredLanguage(explicitLanguageCode));
        CurrentLanguageCode = resolvedCulture.Name;

        // Makes the culture the process-wide default for threads, for both formatting and resource
        // lookup, before the current thread is also set explicitly below.
        CultureInfo.DefaultThreadCurrentCulture = resolvedCulture;
        CultureInfo.DefaultThreadCurrentUICulture = resolvedCulture;

        // Any exception from assigning the current thread's cultures is swallowed; the process
        // defaults above and the LocalizationManager call below still take effect.
        try
        {
            Thread.CurrentThread.CurrentCulture = resolvedCulture;
            Thread.CurrentThread.CurrentUICulture = resolvedCulture;
        }
        catch
        {
        }

        // Passes the normalized Name rather than the raw argument, so the manager sees the same
        // code that CurrentLanguageCode reports.
        LocalizationManager.Instance.SetLanguage(CurrentLanguageCode);
        return CurrentLanguageCode;
    }

    /// <summary>
    /// Translates key and, when args are given, formats the result. With no args the text is
    /// returned untouched, so braces in a resource are not treated as placeholders.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // A null manager or a null translation both fall back to the key text, so an untranslated
        // key still prints as written.
        var resource = LocalizationManager.Instance?.Translate(key) ?? key;
        if (args == null || args.Length == 0)
        {
            return resource;
        }

        // Pad each argument with spaces, then tighten formatting.
        var spaced = new object[args.Length];
        // Each argument becomes its string form wrapped in one space on each side, so a
        // placeholder glued to neighbouring text still comes out separated; a null argument
        // becomes two spaces.
        for (var i = 0; i < args.Length; i++)
        {
            spaced[i] = $" {args[i]} ";
        }

        // Example: "Converted: {0} -> {1}" with a and b formats to "Converted:  a  ->  b "; the
        // loop below collapses that to "Converted: a -> b ", and Trim removes the trailing space.
        var formatted = string.Format(resource, spaced);
        // Repeats until no double space remains, so runs of any length shrink to one; this also
        // rewrites spacing inside the arguments and the translated resource itself.
        while (formatted.Contains("  ", StringComparison.Ordinal))
        {
            formatted = formatted.Replace("  ", " ", StringComparison.Ordinal);
        }

        // Removes the padding left before punctuation, so "{0}." with x becomes " x ." then "x.";
        // only period, comma, colon and semicolon are handled this way.
        return formatted
            .Replace(" .", ".", StringComparison.Ordinal)
            .Replace(" ,", ",", StringComparison.Ordinal)
            .Replace(" :", ":", StringComparison.Ordinal)
            .Replace(" ;", ";", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Blank or null tiers display as Free. Matching trims and ignores case, so " PRO " maps to the
    /// Pro key; any other value is passed to T exactly as given, untrimmed.
    /// </summary>
    public static string TranslateTierName(string? tierName)
    {
        if (string.IsNullOrWhiteSpace(tierName))
        {
            return T("Free");
        }

        return tierName.Trim().ToLowerInvariant() switch
        {
            "free" => T("Free"),
            "basic" => T("Basic"),
            "pro" => T("Pro"),
            _ => T(tierName),
        };
    }

    public static string TranslateBoolean(bool value) => value ? T("Yes") : T("No");

    /// <summary>
    /// Maps known category keys, trimmed and compared case-insensitively, to their display keys,
    /// for example "ebook" to "eBook". Unknown keys come back unchanged without going through T,
    /// and null becomes an empty string.
    /// </summary>
    public static string TranslateAdvancedCategory(string? categoryKey)
    {
        // A null categoryKey makes this expression null, which only the discard arm matches.
        return categoryKey?.Trim().ToLowerInvariant() switch
        {
            "video" => T("Video"),
            "audio" => T("Audio"),
            "image" => T("Image"),
            "document" => T("Document"),
            "ebook" => T("eBook"),
            "archive" => T("Archive"),
            "font" => T("Font"),
            "model" => T("Model"),
            "subtitle" => T("Subtitle"),
            "tools" => T("Tools"),
            _ => categoryKey ?? string.Empty,
        };
    }

    /// <summary>
    /// Tries each source in priority order and returns the first that normalizes to a non-blank
    /// name. The invariant culture has an empty Name, so a process running under it falls through
    /// to the installed UI culture.
    /// </summary>
    private static string ResolvePreferredLanguage(string? explicitLanguageCode)
    {
        var normalizedExplicit = NormalizeLanguageCode(explicitLanguageCode);
        if (!string.IsNullOrWhiteSpace(normalizedExplicit))
        {
            return normalizedExplicit;
        }

        // The saved preference ranks below an explicit code but above the operating system's
        // cultures.
        var persisted = NormalizeLanguageCode(TryGetPersistedLanguageCode());
        if (!string.IsNullOrWhiteSpace(persisted))
        {
            return persisted;
        }

        var currentUiCulture = NormalizeLanguageCode(CultureInfo.CurrentUICulture?.Name);
        if (!string.IsNullOrWhiteSpace(currentUiCulture))
        {
            return currentUiCulture;
        }

        var installedUiCulture = NormalizeLanguageCode(CultureInfo.InstalledUICulture?.Name);
        return !string.IsNullOrWhiteSpace(installedUiCulture)
            ? installedUiCulture
            : DefaultLanguageCode;
    }

    /// <summary>
    /// Builds the culture for the resolved code; any construction failure yields en-US instead of
    /// throwing, so Initialize always has a culture to apply.
    /// </summary>
    private static CultureInfo CreateCultureOrFallback(string languageCode)
    {
        try
        {
            return new CultureInfo(languageCode);
        }
        catch
        {
            return new CultureInfo(DefaultLanguageCode);
        }
    }

    /// <summary>
    /// Returns CultureInfo's Name for a code, so " en-us " becomes "en-US", or null for blank input
    /// or any code the constructor rejects.
    /// </summary>
    private static string? NormalizeLanguageCode(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return null;
        }

        try
        {
            return new CultureInfo(languageCode.Trim()).Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null on any exception, including one thrown while loading settings, so a settings
    /// problem only skips this source during language selection.
    /// </summary>
    private static string? TryGetPersistedLanguageCode()
    {
        try
        {
            // Settings are loaded only when one of the two checked files exists; otherwise the
            // next language source is tried directly.
            if (!HasPersistedSettings())
            {
                return null;
            }

            return UserSettings.LoadSettings()?.PreferredLanguage;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks the settings.json path under LocalApplicationData first, then the legacy-named file
    /// in the application base directory; either one counts as persisted settings.
    /// </summary>
    private static bool HasPersistedSettings()
    {
        var canonicalPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            SettingsFolderName,
            SettingsFileName);

        if (File.Exists(canonicalPath))
        {
            return true;
        }

        var legacyPath = Path.Combine(AppContext.BaseDirectory, LegacySettingsFileName);
        return File.Exists(legacyPath);
    }
}

/// <summary>
/// Holds the CLI's resource keys as literal T calls in a static array, each evaluated through
/// CliLocalization.T when the class's static fields are initialized.
/// </summary>
internal static class CliLocalizationAnchor
{
    /// <summary>
    /// The local T forwards to CliLocalization.T, so the entries below read as plain T calls.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA1806:Do not ignore method results.", Justification = "The call only exists for source-level extraction into the CLI resource catalog.")]
    private static string T(string key, params object[] args) => CliLocalization.T(key, args);

    public static void Touch() { }

    /// <summary>
    /// With no arguments each T call returns the translated text or the key itself, so the array
    /// holds display strings rather than the raw keys.
    /// </summary>
    private static readonly string[] Keys =
    {
        T("Advanced conversion options:"),
        T("Activated"),
        T("Archive"),
        T("Archive encryption"),
        T("Archive encryption requires a Pro license."),
        T("Archive volume splitting"),
        T("Archive volume splitting requires a Pro license."),
        T("Audio"),
        T("Audio advanced encoder controls require a Basic or Pro license."),
        T("Audio DSP and EQ"),
        T("Audio DSP and EQ require a Basic or Pro license."),
        T("Background removal"),
        T("Background removal failed."),
        T("Background removal requires a Basic or Pro license."),
        T("Basic"),
        T("Batch behavior after an error. Default: stop."),
        T("Batch conversion"),
        T("Category"),
        T("Command"),
        T("Commands:"),
        T("Common conversion options:"),
        T("Converting to {0} requires a {1} license."),
        T("Convert one file or run one tool action."),
        T("Selmelia {0}"),
        T("Converted: {0} -> {1}"),
        T("Detected tab"),
        T("Disable progress reporting."),
        T("Dimensions"),
        T("Duration"),
        T("Document"),
        T("Document OCR and layout intelligence"),
        T("Document OCR and layout intelligence require a Basic or Pro license."),
        T("Document security and encryption"),
        T("Document security and encryption require a Pro license."),
        T("Document splitting"),
        T("Document splitting requires a Pro license."),
        T("eBook"),
        T("eBook module could not be installed. Please open Selmelia and try again."),
        T("eBook module is not installed. Install it from Settings > Modules in the app."),
        T("Emit JSON to stdout instead of human-readable output."),
        T("Enter license key: "),
        T("Examples:"),
        T("Expires"),
        T("Failed: {0}"),
        T("Failed to extract {0} module. Please install it from Settings > Modules."),
        T("Failed to parse job file: {0}"),
        T("Failed to prepare {0}."),
        T("Failed to save help: {0}"),
        T("File"),
        T("File name"),
        T("File not found: {0}"),
        T("File size"),
        T("Font"),
        T("Formats"),
        T("Frame rate"),
        T("Frame interpolation failed. Check that the RIFE model is installed and the input video is valid."),
        T("Frame interpolation failed. Insufficient disk space on {0} ({1}MB free). RIFE requires significant temp space for extracted frames."),
        T("Free"),
        T("Global options:"),
        T("HDR"),
        T("Help saved to: {0}"),
        T("Image"),
        T("Image metadata unavailable: {0}"),
        T("Image color and optimization controls"),
        T("Image color and optimization controls require a Basic or Pro license."),
        T("Image edge refinement"),
        T("Image edge refinement requires a Basic or Pro license."),
        T("Input"),
        T("Input file not found: {0}"),
        T("Inspect a file and report file details, output formats, and tool availability."),
        T("Job file contains no tasks."),
        T("Job file not found: {0}"),
        T("Known module names:"),
        T("Legacy batch job file."),
        T("Legacy CLI syntax is still supported, but `{0} ...` is the public syntax."),
        T("Legacy compatibility:"),
        T("Legacy inspect/diagnose alias."),
        T("Legacy JSON parameter object. Still supported for compatibility."),
        T("License activation"),
        T("License activation is available to all users."),
        T("License activation warning: {0}"),
        T("License validation warning: {0}"),
        T("List optional modules and whether they are installed or bundled."),
        T("List supported input and output formats."),
        T("Lifetime"),
        T("LZMA / BZip2 compression"),
        T("Last modified"),
        T("Machine ID"),
        T("Missing tools"),
        T("Model"),
        T("Module"),
        T("Modules"),
        T("No"),
        T("None"),
        T("new file"),
        T("No processor available for tab: {0}"),
        T("OCR text extraction"),
        T("OCR requires a Basic or Pro license."),
        T("Operation cancelled."),
        T("Operation cancelled by user."),
        T("Output"),
        T("Output path cannot be the same as the input file: {0}"),
        T("Output size"),
        T("Output status"),
        T("overwritten"),
        T("Replace the canonical target path if it already exists. Without it, derived outputs auto-rename."),
        T("Path"),
        T("Prepare bundled optional modules for first use."),
        T("Preparing {0} for first use..."),
        T("Pro"),
        T("Processing more than one file at once requires a Basic or Pro license."),
        T("Requested output"),
        T("Syntax:"),
        T("Reduce non-essential output."),
        T("Retry flow used: attempts {0}/{1}"),
        T("Retry flow used: attempts {0}/{1}, repaired input"),
        T("Retry flow used: attempts {0}/{1}, strategy `{2}`"),
        T("Retry flow used: attempts {0}/{1}, strategy `{2}`, repaired input"),
        T("RIFE model is not available. Ensure the RIFE model is installed."),
        T("Run a batch job or apply one conversion to multiple inputs."),
        T("Run a tool workflow such as upscale, rembg, demucs, or rife."),
        T("Set an advanced conversion option. Repeat as needed."),
        T("Set the CLI display language (for example: en-US, es-ES, de-DE)."),
        T("Show extra diagnostic detail in human mode."),
        T("Show general help or help for a command/topic."),
        T("Show help. Topics include convert, batch, inspect, license, formats, modules."),
        T("Show the current license status."),
        T("Source input file. Repeat for batch mode."),
        T("Stem separation failed."),
        T("Subtitle"),
        T("Succeeded: {0}"),
        T("Supported output formats"),
        T("Target output format."),
        T("The Fast upscale model is available on all tiers."),
        T("The Quality upscale model requires a Basic or Pro license."),
        T("Tier"),
        T("Tools"),
        T("Installed tools"),
        T("Unknown AI tool: {0}"),
        T("Unknown command."),
        T("Unknown command: {0}"),
        T("Unknown module: {0}"),
        T("Unknown"),
        T("Unsupported file type: {0}"),
        T("Upscaling failed."),
        T("Use automatic retry and fallback strategies. Default: auto."),
        T("Use automatic retry and fallback strategies. Default: auto."),
        T("Use the app's Settings > Modules installer."),
        T("Use the app's Settings > Modules installer."),
        T("Usage:"),
        T("Valid"),
        T("Value."),
        T("Video"),
        T("Video codec"),
        T("Video advanced encoding controls"),
        T("Video AI"),
        T("Video AI features require a Basic or Pro license."),
        T("Video filters"),
        T("Video filters require a Basic or Pro license."),
        T("Video output above 1080p"),
        T("Video output above 1080p requires a Basic or Pro license."),
        T("Warning: {0}"),
        T("Yes"),
        T("Audio codec"),
        T("auto-renamed"),
        T("Bitrate"),
        T("bytes"),
        T("Extension"),
        T("Pixel format"),
        T("`--repair off` currently disables the retry flow and uses direct conversion."),
        T("`convert` requires `--input <file>`."),
        T("`convert` requires `--output-format`, `--output`, or `--tool`."),
        T("`license activate` requires `--key` when stdin is redirected."),
    };
}
