/*
 * Maps a plan-tier string to a numeric level from 0 to 2 and answers permission checks from that
 * level. The string comes from a delegate supplied through Initialize. Each check calls the
 * delegate again, so a tier change applies on the next query. Before Initialize runs, every check
 * sees "Free", which is level 0.
 */
using System;

namespace Selmelia.Utilities
{
    /// <summary>
    /// 統一許可證守衛 — 透過初始化時傳入的委派取得當前方案等級
    /// </summary>
    public static class LicenseGuard
    {
        /// <summary>
        /// This is null until Initialize runs, and a later call to Initialize replaces the earlier
        /// delegate.
        /// </summary>
        private static Func<string>? _tierAccessor;

        /// <summary>方案等級數字，與 GetLevel 相同</summary>
        public static class Levels
        {
            public const int Basic = 1;
            public const int Pro = 2;
        }

        /// <summary>
        /// 初始化守衛 — 傳入方案等級取得委派
        /// </summary>
        public static void Initialize(Func<string> tierAccessor)
        {
            _tierAccessor = tierAccessor ?? throw new ArgumentNullException(nameof(tierAccessor));
        }

        /// <summary>
        /// 取得當前方案等級字串
        /// </summary>
        public static string GetCurrentTier()
        {
            // If the accessor is missing or returns null, the tier falls back to "Free".
            return _tierAccessor?.Invoke() ?? "Free";
        }

        /// <summary>取得方案等級數字：0=Free, 1=Basic, 2=Pro / Enterprise</summary>
        public static int GetLevel()
        {
            var tier = GetCurrentTier();
            // Matching ignores case, so "pro" gives 2, and an unrecognised string such as "Trial"
            // falls through to 0.
            if (tier.Equals("Pro", StringComparison.OrdinalIgnoreCase)) return 2;
            if (tier.Equals("Enterprise", StringComparison.OrdinalIgnoreCase)) return 2;
            if (tier.Equals("Basic", StringComparison.OrdinalIgnoreCase)) return 1;
            return 0;
        }

        /// <summary>
        /// 檢查是否可執行指定數量的批次檔案
        /// </summary>
        /// <param name="fileCount">檔案數量</param>
        /// <returns>(allowed, maxAllowed)</returns>
        public static (bool allowed, int maxAllowed) IsBatchAllowed(int fileCount)
        {
            // Paid levels report int.MaxValue as the cap; at level 0, 3 files gives (false, 1)
            // while 0 or 1 file gives (true, 1).
            int level = GetLevel();

            // Basic / Pro / Enterprise 都可批次
            if (level >= 1)
                return (true, int.MaxValue);

            // Free 只允許 1 個檔案
            return (fileCount <= 1, 1);
        }

        /// <summary>
        /// 檢查功能是否可用
        /// </summary>
        public static bool IsFeatureAllowed(string featureName, string requiredTier)
        {
            int currentLevel = GetLevel();
            // For example, a current Basic (1) against a required "Pro" (2) returns false.
            int requiredLevel = TierToLevel(requiredTier);
            return currentLevel >= requiredLevel;
        }

        /// <summary>
        /// 是否允許批次/備份執行
        /// </summary>
        public static bool CanBatch => GetLevel() >= 1;

        /// <summary>
        /// 是否是付費用戶（Basic 以上）
        /// </summary>
        public static bool IsBasicOrHigher => GetLevel() >= 1;

        /// <summary>
        /// 是否是 Pro 用戶
        /// </summary>
        public static bool IsProOrHigher => GetLevel() >= 2;

        /// <summary>
        /// 是否是免費版
        /// </summary>
        public static bool IsFree => GetLevel() == 0;

        private static int TierToLevel(string tier)
        {
            // A null or empty required tier maps to 0, so it is met at every level.
            if (string.IsNullOrEmpty(tier)) return 0;
            if (tier.Equals("Pro", StringComparison.OrdinalIgnoreCase)) return 2;
            if (tier.Equals("Enterprise", StringComparison.OrdinalIgnoreCase)) return 2;
            if (tier.Equals("Basic", StringComparison.OrdinalIgnoreCase)) return 1;
            return 0;
        }
    }
}
