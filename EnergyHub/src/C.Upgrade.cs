/*
 * Works out upgrade costs from two tier tables where every four levels share one tier, and sums
 * them over all levels below the cap. The per-level cost methods return zero at or above
 * MaxPoolLevel and treat levels below 1 as level 1.
 */
using System;

namespace EnergyHub
{
    internal static partial class C
    {
        public const int UpgradeCost = 1000;                   // 蓄电器 ×1000
        public const int UpgradeItem = 2206;
        public const int UpgradeMatCost = 2000;
        public const int UpgradeMatItem = 6005;

        public const int BoostItem = 1143;                     // 增产剂Mk.III
        public const float BoostRate = 2f;
        public const float BoostPerSec = 1f;

        // ===================== 等级与传输额度 =====================
        public static int UpgradeTierOf(int level)
        {
            // 每 4 级一档
            if (level < 1) level = 1;
            // For example, level 5 gives (5-1)/4 = 1, so tier 1, while levels 1 to 4 all fall in
            // tier 0.
            int t = (level - 1) / 4;
            if (t < 0) t = 0;
            // Levels past the table, such as level 21 giving tier 5, reuse the last tier's cost.
            if (t >= UpTierAcc.Length) t = UpTierAcc.Length - 1;
            return t;
        }

        public static int UpgradeCostOf(int level)
        {
            if (level >= MaxPoolLevel) return 0;             // 满级
            if (level < 1) level = 1;
            return UpTierAcc[UpgradeTierOf(level)];
        }

        public static int UpgradeMatCostOf(int level)
        {
            if (level >= MaxPoolLevel) return 0;
            if (level < 1) level = 1;
            return UpTierMat[UpgradeTierOf(level)];
        }
        public static int TotalUpgradeCost()
        {
            int sum = 0;
            // Adds the step costs for levels 1 to MaxPoolLevel-1; the sum is zero if MaxPoolLevel
            // is 1 or less.
            for (int lv = 1; lv < MaxPoolLevel; lv++) sum += UpgradeCostOf(lv);
            return sum;
        }
        public static int TotalUpgradeMatCost()
        {
            int sum = 0;
            for (int lv = 1; lv < MaxPoolLevel; lv++) sum += UpgradeMatCostOf(lv);
            return sum;
        }

        /// <summary>
        /// UpgradeTierOf clamps only against UpTierAcc.Length, so UpTierMat must be at least as
        /// long.
        /// </summary>
        private static readonly int[] UpTierAcc = new int[] { 1000, 1400, 1900, 2600, 3500 };
        private static readonly int[] UpTierMat = new int[] { 2000, 3200, 5000, 7800, 12000 };
    }
}
