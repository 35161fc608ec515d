using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Type-to-find for the language lists, whose items show each language's own name: typed
    /// letters match the start of the shown name, the language code (Tag) or the English name, so
    /// "alb" finds "Shqip". The typed text resets after a short pause.
    /// </summary>
    public static class LanguageComboBoxSearch
    {
        private static readonly TimeSpan ResetAfter = TimeSpan.FromSeconds(1);

        public static void Enable(ComboBox comboBox)
        {
            if (comboBox == null)
            {
                return;
            }

            // The built-in search only knows the shown name and would fight this one.
            comboBox.IsTextSearchEnabled = false;
            string typed = string.Empty;
            DateTime lastInput = DateTime.MinValue;

            comboBox.PreviewTextInput += (_, e) =>
            {
                if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
                {
                    return;
                }

                typed = DateTime.UtcNow - lastInput > ResetAfter ? e.Text : typed + e.Text;
                lastInput = DateTime.UtcNow;

                foreach (var entry in comboBox.Items)
                {
                    if (entry is ComboBoxItem item && Matches(item, typed))
                    {
                        comboBox.SelectedItem = item;
                        item.BringIntoView();
                        e.Handled = true;
                        return;
                    }
                }
            };
        }

        private static bool Matches(ComboBoxItem item, string typed)
        {
            string shown = item.Content?.ToString() ?? string.Empty;
            string code = item.Tag?.ToString() ?? string.Empty;
            if (shown.StartsWith(typed, StringComparison.CurrentCultureIgnoreCase) ||
                code.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                return !string.IsNullOrEmpty(code) &&
                       CultureInfo.GetCultureInfo(code).EnglishName.StartsWith(typed, StringComparison.OrdinalIgnoreCase);
            }
            catch (CultureNotFoundException)
            {
                return false;
            }
        }
    }
}
