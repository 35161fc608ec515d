namespace Selmelia.Utilities.Theming
{
    using System;
    using WpfColor = System.Windows.Media.Color;

    /// <summary>Reads theme colour tokens ("#AARRGGBB", "#RRGGBB", named colours) as WPF colours.</summary>
    public static class ThemeColorParser
    {
        public static bool TryParse(string value, out WpfColor color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            try
            {
                if (System.Windows.Media.ColorConverter.ConvertFromString(value.Trim()) is WpfColor parsed)
                {
                    color = parsed;
                    return true;
                }
            }
            catch (FormatException)
            {
            }
            catch (NotSupportedException)
            {
            }

            return false;
        }

        /// <summary>Returns the fallback when the token is blank or not a colour.</summary>
        public static WpfColor Parse(string value, WpfColor fallback)
        {
            return TryParse(value, out WpfColor color) ? color : fallback;
        }
    }
}
