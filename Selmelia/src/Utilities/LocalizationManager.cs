using System;
using System.Globalization;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Holds the display language and translates UI text. Keys are the English source text. No
    /// translation tables ship in this source tree, so every key translates to itself; the
    /// language choice and the change notification still work.
    /// </summary>
    public sealed class LocalizationManager
    {
        private const string DefaultLanguage = "en-US";

        private static readonly Lazy<LocalizationManager> _instance = new(() => new LocalizationManager());

        private string _currentLanguage = DefaultLanguage;

        public static LocalizationManager Instance => _instance.Value;

        /// <summary>
        /// Raised after the display language changed.
        /// </summary>
        public static event Action LanguageChanged;

        private LocalizationManager()
        {
        }

        public string GetCurrentLanguage() => _currentLanguage;

        /// <summary>
        /// A blank or unknown code falls back to en-US. Listeners are told only when the language
        /// actually changes.
        /// </summary>
        public void SetLanguage(string languageCode)
        {
            string normalized = NormalizeLanguage(languageCode);
            if (string.Equals(normalized, _currentLanguage, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _currentLanguage = normalized;
            LanguageChanged?.Invoke();
        }

        public string Translate(string key) => TranslateForLanguage(key, _currentLanguage);

        public string TranslateForLanguage(string key, string languageCode)
        {
            return key ?? string.Empty;
        }

        private static string NormalizeLanguage(string languageCode)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
            {
                return DefaultLanguage;
            }

            try
            {
                return CultureInfo.GetCultureInfo(languageCode.Trim()).Name is { Length: > 0 } name ? name : DefaultLanguage;
            }
            catch (CultureNotFoundException)
            {
                return DefaultLanguage;
            }
        }
    }
}
