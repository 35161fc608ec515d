namespace Selmelia.Utilities.Theming
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The frame-rate cap for animated web themes: "Automatic" or a fixed 30, 60 or 120 fps, as
    /// offered by the settings page.
    /// </summary>
    public static class AnimatedThemeFrameRate
    {
        public const string Automatic = "Automatic";

        private static readonly int[] FixedLimits = { 30, 60, 120 };

        /// <summary>
        /// Returns "Automatic" or one of the fixed limits as text; anything else becomes
        /// "Automatic".
        /// </summary>
        public static string NormalizeLimit(string? value)
        {
            if (!string.IsNullOrWhiteSpace(value) &&
                int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fps) &&
                Array.IndexOf(FixedLimits, fps) >= 0)
            {
                return fps.ToString(CultureInfo.InvariantCulture);
            }

            return Automatic;
        }

        /// <summary>
        /// The cap in frames per second for the saved setting.
        /// </summary>
        public static int ResolveLimit(SettingsData? settings)
        {
            string normalized = NormalizeLimit(settings?.AnimatedThemeFpsLimit);
            return normalized == Automatic
                ? ResolveAutomaticLimit(60)
                : int.Parse(normalized, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The automatic cap is the given default; a value of 0 or less gives 60.
        /// </summary>
        public static int ResolveAutomaticLimit(int defaultLimit)
        {
            return defaultLimit > 0 ? defaultLimit : 60;
        }
    }
}
