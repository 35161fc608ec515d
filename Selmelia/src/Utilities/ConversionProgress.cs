/*
 * Turns progress values given either as ratios or as percentages into a clamped 0–100 scale and
 * maps sub-step progress into a slice of overall progress.
 */
using System;

namespace Selmelia.Utilities
{
    internal static class ConversionProgress
    {
        /// <summary>
        /// NaN and infinities give 0. Values from 0 to 1.000001 count as ratios, so 0.5 gives 50
        /// and 1 gives 100, while 1.5 stays 1.5; 250 clamps to 100 and negatives to 0.
        /// </summary>
        public static double NormalizePercent(double rawValue)
        {
            if (double.IsNaN(rawValue) || double.IsInfinity(rawValue))
            {
                return 0d;
            }

            // Accept either 0..1 ratio values or 0..100 percentage values.
            var normalized = rawValue >= 0d && rawValue <= 1.000001d
                ? rawValue * 100d
                : rawValue;

            return Math.Clamp(normalized, 0d, 100d);
        }

        public static int NormalizeRoundedPercent(double rawValue)
        {
            // Midpoints round away from zero, so 49.5 gives 50.
            return (int)Math.Round(NormalizePercent(rawValue), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Maps a normalized or raw sub-progress value into an overall progress band.
        /// </summary>
        public static double MapIntoBand(double rawValue, double bandStart, double bandEnd)
        {
            // Example: raw 0.5 with band 20 to 60 gives 20 + 40 × 0.5 = 40; reversed bounds are
            // swapped, and equal bounds return the start.
            var normalized = NormalizePercent(rawValue);
            var safeStart = Math.Clamp(Math.Min(bandStart, bandEnd), 0d, 100d);
            var safeEnd = Math.Clamp(Math.Max(bandStart, bandEnd), 0d, 100d);

            if (safeEnd <= safeStart)
            {
                return safeStart;
            }

            return safeStart + ((safeEnd - safeStart) * (normalized / 100d));
        }
    }
}
