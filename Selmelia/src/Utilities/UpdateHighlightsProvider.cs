/*
 * Builds the "what's new" content shown after an update, looking up every text in a dedicated
 * resource set with English text in code as the last resort. UpdateHighlightsProvider assembles
 * the release title, summaries, feature cards and fix list. It passes each resource key and its
 * English default through T, which asks UpdateHighlightsLocalization for the best string in the
 * language LocalizationManager reports.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace Selmelia.Utilities
{
    internal static class UpdateHighlightsLocalization
    {
        /// <summary>
        /// Reads the UpdateHighlights resources embedded in this assembly, separate from the main
        /// translation tables.
        /// </summary>
        private static readonly ResourceManager ResourceManager = new(
            "Selmelia.Resources.Language.UpdateHighlights",
            typeof(UpdateHighlightsLocalization).Assembly);

        /// <summary>
        /// Culture tried once the current language yields nothing.
        /// </summary>
        private static readonly CultureInfo FallbackCulture = new("en-US");

        /// <summary>
        /// Lookup order: the current language and its parent cultures ("pt-BR", then "pt"), then
        /// en-US, then the thread's current UI culture, then the fallback text, and finally the key
        /// itself when the fallback is blank. Blank resource values count as missing.
        /// </summary>
        public static string GetString(string key, string fallback)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return fallback ?? string.Empty;
            }

            try
            {
                var currentLanguage = LocalizationManager.Instance.GetCurrentLanguage();
                if (!string.IsNullOrWhiteSpace(currentLanguage))
                {
                    // An unknown language name makes CultureInfo throw, and the catch below turns
                    // that into the fallback text.
                    var currentCulture = new CultureInfo(currentLanguage);
                    var localized = GetForCulture(key, currentCulture);
                    if (!string.IsNullOrWhiteSpace(localized))
                    {
                        return localized;
                    }
                }

                var fallbackLocalized = ResourceManager.GetString(key, FallbackCulture)
                    ?? ResourceManager.GetString(key);
                if (!string.IsNullOrWhiteSpace(fallbackLocalized))
                {
                    return fallbackLocalized;
                }
            }
            catch
            {
                // Ignore localization failures for update highlight copy and fall back to the provided text.
            }

            return string.IsNullOrWhiteSpace(fallback) ? key : fallback;
        }

        /// <summary>
        /// Walks from the given culture up through its parents, stopping before the invariant
        /// culture, and returns the first non-blank value or null.
        /// </summary>
        private static string? GetForCulture(string key, CultureInfo culture)
        {
            for (var current = culture; !ReferenceEquals(current, CultureInfo.InvariantCulture); current = current.Parent)
            {
                var value = ResourceManager.GetString(key, current);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Plain container for the highlights screen; the two lists are get-only, so they are filled
    /// through collection initializers rather than replaced.
    /// </summary>
    public class UpdateHighlightsContent
    {
        public string Version { get; set; } = string.Empty;

        public string ReleaseName { get; set; } = "What's New";

        public string ReleaseDate { get; set; } = string.Empty;

        public string Summary { get; set; } = string.Empty;

        public string SecondarySummary { get; set; } = string.Empty;

        public List<UpdateHighlight> Highlights { get; } = new();

        public List<string> Fixes { get; } = new();
    }

    /// <summary>
    /// One feature card: a heading, body text and a short label.
    /// </summary>
    public class UpdateHighlight
    {
        public string Title { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Pill { get; set; } = string.Empty;
    }

    public static class UpdateHighlightsProvider
    {
        /// <summary>
        /// Returns a new object on each call, so every text is looked up in whatever language is
        /// current at that moment. Cards appear in list order, which is not the numeric order of
        /// their resource keys.
        /// </summary>
        public static UpdateHighlightsContent GetCurrentHighlights()
        {
            return new UpdateHighlightsContent
            {
                Version = "1.4.7",
                ReleaseName = T("UpdateHighlights_Summer_Title", "Summer Creator Update"),
                ReleaseDate = T("UpdateHighlights_Summer_Date", "Summer 2026"),
                Summary = T("UpdateHighlights_Summer_Summary", "This update brings a huge round of polish across Selmelia: smoother fades, refined interactions, cleaner details, and a livelier feel throughout the whole app."),
                SecondarySummary = T("UpdateHighlights_Summer_SecondarySummary", "There are also several brand-new tools to explore. Scroll the icon sidebar on the left to find the new tabs, and visit Settings to try the new themes."),
                Highlights =
                {
                    new UpdateHighlight
                    {
                        Title = T("UpdateHighlights_Summer_H2_Title", "40+ new themes"),
                        Pill = T("UpdateHighlights_Summer_H2_Pill", "Themes"),
                        Description = T("UpdateHighlights_Summer_H2_Body", "Add more color, motion, and personality to Selmelia! Open Settings and try a few.")
                    },
                    new UpdateHighlight
                    {
                        Title = T("UpdateHighlights_Summer_H5_Title", "Units, QR, and barcode tools"),
                        Pill = T("UpdateHighlights_Summer_H5_Pill", "Utilities"),
                        Description = T("UpdateHighlights_Summer_H5_Body", "Open the new Tools tab for measurement conversion, QR codes, and common barcode creation in larger dedicated tool windows.")
                    },
                    new UpdateHighlight
                    {
                        Title = T("UpdateHighlights_Summer_H3_Title", "Image to color palettes"),
                        Pill = T("UpdateHighlights_Summer_H3_Pill", "Image Tools"),
                        Description = T("UpdateHighlights_Summer_H3_Body", "The Image tab can now turn images into color palettes, making it easier to pull usable colors from artwork, photos, screenshots, and design references.")
                    },
                    new UpdateHighlight
                    {
                        Title = T("UpdateHighlights_Summer_H1_Title", "UI polish everywhere"),
                        Pill = T("UpdateHighlights_Summer_H1_Pill", "Refined"),
                        Description = T("UpdateHighlights_Summer_H1_Body", "A ton of small interface improvements landed across the program, including smoother fade animations, better transitions, and lots of little details that make Selmelia feel nicer to use.")
                    }
                },
                Fixes =
                {
                    T("UpdateHighlights_Summer_F1", "Tons of bug fixes and conversion engine improvements based on the bug reports we have received."),
                    T("UpdateHighlights_Summer_F2", "Improved conversion reliability, validation, and edge-case handling across the app."),
                    T("UpdateHighlights_Summer_F3", "More UI refinements throughout Selmelia, from smoother feedback to cleaner day-to-day interactions.")
                }
            };
        }

        /// <summary>
        /// Short alias that keeps the initializer above readable.
        /// </summary>
        private static string T(string key, string fallback)
        {
            return UpdateHighlightsLocalization.GetString(key, fallback);
        }
    }
}
