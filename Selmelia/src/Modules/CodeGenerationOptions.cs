/*
 * Holds the settings for code generation, each with a default, and can copy itself or tidy its own
 * values. Clone makes an independent copy that can be edited without touching the original.
 * Normalize fixes the values in place: blank text gets its default, sizes are clamped to a range,
 * and style and error-correction names are mapped to a fixed set through NormalizeChoice.
 */
using System;

namespace Selmelia.Modules
{
    public sealed class CodeGenerationOptions
    {
        public string DefaultFormat { get; set; } = "QR Code";
        public int PngSize { get; set; } = 512;
        public int QuietZone { get; set; } = 0;
        public string ForegroundColor { get; set; } = "#FF000000";
        public string BackgroundColor { get; set; } = "#FFFFFFFF";
        public bool TransparentBackground { get; set; } = true;
        public string QrErrorCorrection { get; set; } = "M";
        public string QrModuleStyle { get; set; } = "Square";
        public string QrEyeStyle { get; set; } = "Square";
        public bool QrUseLogo { get; set; } = false;
        public string QrLogoPath { get; set; } = string.Empty;
        public int QrLogoSizePercent { get; set; } = 18;
        public bool QrLogoBackground { get; set; } = false;
        public bool IncludeHumanReadableText { get; set; } = true;
        public string DefaultExportFormat { get; set; } = "PNG";
        public bool UseCustomSaveDirectory { get; set; } = false;
        public string CustomSaveDirectory { get; set; } = string.Empty;

        /// <summary>
        /// Copies each property one by one, and strings cannot be changed, so later edits to either
        /// object never show up in the other.
        /// </summary>
        public CodeGenerationOptions Clone() => new()
        {
            DefaultFormat = DefaultFormat,
            PngSize = PngSize,
            QuietZone = QuietZone,
            ForegroundColor = ForegroundColor,
            BackgroundColor = BackgroundColor,
            TransparentBackground = TransparentBackground,
            QrErrorCorrection = QrErrorCorrection,
            QrModuleStyle = QrModuleStyle,
            QrEyeStyle = QrEyeStyle,
            QrUseLogo = QrUseLogo,
            QrLogoPath = QrLogoPath,
            QrLogoSizePercent = QrLogoSizePercent,
            QrLogoBackground = QrLogoBackground,
            IncludeHumanReadableText = IncludeHumanReadableText,
            DefaultExportFormat = DefaultExportFormat,
            UseCustomSaveDirectory = UseCustomSaveDirectory,
            CustomSaveDirectory = CustomSaveDirectory
        };

        /// <summary>
        /// Changes this object in place, and a second call changes nothing, because every value it
        /// writes is already in final form.
        /// </summary>
        public void Normalize()
        {
            DefaultFormat = string.IsNullOrWhiteSpace(DefaultFormat) ? "QR Code" : DefaultFormat.Trim();
            // Keeps the size between 128 and 4096, so 100 becomes 128 and 5000 becomes 4096.
            PngSize = Math.Clamp(PngSize, 128, 4096);
            // The quiet zone is set to 0 whatever value was stored.
            QuietZone = 0;
            ForegroundColor = string.IsNullOrWhiteSpace(ForegroundColor) ? "#FF000000" : ForegroundColor.Trim();
            BackgroundColor = string.IsNullOrWhiteSpace(BackgroundColor) ? "#FFFFFFFF" : BackgroundColor.Trim();

            // A trimmed, upper-case value goes on to the check below, so " q " ends as "Q", while
            // "X" falls back to "M".
            QrErrorCorrection = string.IsNullOrWhiteSpace(QrErrorCorrection) ? "M" : QrErrorCorrection.Trim().ToUpperInvariant();
            QrErrorCorrection = NormalizeChoice(QrErrorCorrection, "M", "L", "M", "Q", "H");

            // "Extra Rounded" is renamed to "Rounded" before the check below, so it keeps a
            // rounded look; without this step it would fall back to "Square".
            if (string.Equals(QrModuleStyle?.Trim(), "Extra Rounded", StringComparison.OrdinalIgnoreCase))
                QrModuleStyle = "Rounded";

            if (string.Equals(QrModuleStyle?.Trim(), "Vertical Bars", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(QrModuleStyle?.Trim(), "Horizontal Bars", StringComparison.OrdinalIgnoreCase))
                QrModuleStyle = "Square";

            // Same idea for eyes: "Double Rounded" is kept as "Rounded" and does not fall back to
            // "Square".
            if (string.Equals(QrEyeStyle?.Trim(), "Double Rounded", StringComparison.OrdinalIgnoreCase))
                QrEyeStyle = "Rounded";

            // The first name after the value is the fallback and the rest are the allowed choices,
            // so "dots" gives "Dots" and "Star" gives "Square".
            QrModuleStyle = NormalizeChoice(QrModuleStyle, "Square", "Square", "Rounded", "Dots", "Small Dots", "Diamond");
            QrEyeStyle = NormalizeChoice(QrEyeStyle, "Square", "Square", "Rounded", "Circle", "Diamond", "Leaf");

            // A null path becomes empty; a path that is not empty is left as it is.
            QrLogoPath = QrLogoPath ?? string.Empty;
            // Keeps the logo size between 4 and 500 percent, so 2 becomes 4 and 600 becomes 500.
            QrLogoSizePercent = Math.Clamp(QrLogoSizePercent, 4, 500);

            // Only trims and upper-cases the text, so "png " becomes "PNG"; the name is not
            // checked against a list.
            DefaultExportFormat = string.IsNullOrWhiteSpace(DefaultExportFormat) ? "PNG" : DefaultExportFormat.Trim().ToUpperInvariant();
            CustomSaveDirectory = CustomSaveDirectory ?? string.Empty;
        }

        /// <summary>
        /// On a match that ignores case and outer spaces, it returns the spelling from the list, so
        /// the result's casing comes from the choices; null, blank or unknown input returns the
        /// fallback.
        /// </summary>
        private static string NormalizeChoice(string? value, string fallback, params string[] choices)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                foreach (var choice in choices)
                {
                    if (string.Equals(value.Trim(), choice, StringComparison.OrdinalIgnoreCase))
                        return choice;
                }
            }

            return fallback;
        }
    }
}
