/*
 * Decides whether to show an upgrade prompt after a conversion: paid users never see one, free
 * users get about a one-in-ten chance, and a shown prompt makes the next call return false.
 */
using System;

namespace Selmelia.Utilities
{
    public static class UpgradePromptManager
    {
        private const int ShowChancePercent = 10;
        private static readonly object Gate = new();
        private static bool _shownLastConversion;

        public static bool ShouldShowAfterConversion(bool isFreeTier)
        {
            if (!isFreeTier)
                return false;

            lock (Gate)
            {
                // Guaranteed silence at least one conversion after a prompt.
                if (_shownLastConversion)
                {
                    _shownLastConversion = false;
                    return false;
                }

                // Next(100) yields 0–99, so 0–9 means show: 10 percent.
                bool show = Random.Shared.Next(100) < ShowChancePercent;
                if (show)
                    _shownLastConversion = true;
                return show;
            }
        }
    }
}
