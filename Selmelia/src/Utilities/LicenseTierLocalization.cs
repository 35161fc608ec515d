using System;

namespace Selmelia.Utilities
{
    /// <summary>
    /// The licence-tier texts that option popups put on locked controls: the " (Pro)" style
    /// suffix from FeatureAccessPolicy, a tooltip, and removal of the suffix.
    /// </summary>
    public static class LicenseTierLocalization
    {
        public static string GetRequirementSuffix(int requiredLevel)
        {
            return FeatureAccessPolicy.GetRequirementSuffix(requiredLevel);
        }

        /// <summary>
        /// Null for a free feature, so no tooltip shows.
        /// </summary>
        public static string? GetRequirementTooltip(int requiredLevel)
        {
            return requiredLevel switch
            {
                1 => LocalizationManager.Instance.Translate("Requires a Basic or Pro license."),
                2 => LocalizationManager.Instance.Translate("Requires a Pro license."),
                _ => null
            };
        }

        /// <summary>
        /// Strips a trailing tier suffix, in the current language or in English, so it is not
        /// added twice.
        /// </summary>
        public static string RemoveRequirementSuffix(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            foreach (string suffix in new[]
            {
                GetRequirementSuffix(1), GetRequirementSuffix(2), " (Basic)", " (Pro)"
            })
            {
                if (!string.IsNullOrEmpty(suffix) && text.EndsWith(suffix, StringComparison.Ordinal))
                {
                    return text.Substring(0, text.Length - suffix.Length);
                }
            }

            return text;
        }
    }
}
