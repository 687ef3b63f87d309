/*
 * Holds the hub's fixed ids, localization keys, geometry, slot and power figures, and the level
 * formulas built on them. PoolOf turns a level into a pool size, and PendingCapOf,
 * ExchangePerTickOf and TransferPerTickOf all derive from that size, so changing PoolBase or
 * PoolMaxCap moves every rate. The level lookups clamp out-of-range input instead of throwing. The
 * four static fields at the end start from the fixed constants but can be reassigned at run time.
 */
using System;

namespace EnergyHub
{
    internal static partial class C
    {
        public const string Guid = "com.energyhub.dsp";
        public const string Name = "星际能量枢纽塔";
        public const string Version = "1.20.1";

        public const int ModelId = 700;
        public const int LegacyModelId = 666;
        public const int ItemId = 8000;
        public const int RecipeId = 300;
        public const int TechFixedId = 1999;
        public const string TechIconFallback = "Icons/Tech/1512";
        public const int TechColStep = 4;
        public const int TechRowStep = 4;
        public const int BuildIndex = 607;
        public const int BuildIndexSlot = 10;
        public const int BuildIndexAnchor = 2206;
        public const int GridIndex = 2114;

        public const string LItemName = "EnergyHub.Item.Name";
        public const string LItemDesc = "EnergyHub.Item.Desc";
        public const string LRecipeName = "EnergyHub.Recipe.Name";
        public const string LRecipeDesc = "EnergyHub.Recipe.Desc";
        public const string LModelName = "EnergyHub.Model.Name";
        public const string LTechName = "EnergyHub.Tech.Name";
        public const string LTechDesc = "EnergyHub.Tech.Desc";
        public const string LTechConclusion = "EnergyHub.Tech.Conclusion";
        public const string LPoolTechName = "EnergyHub.PoolTech.Name";
        public const string LPoolTechDesc = "EnergyHub.PoolTech.Desc";
        public const string LPoolTechConclusion = "EnergyHub.PoolTech.Conclusion";

        public const float Height = 32f;
        public const float BaseRadius = 4.3f;

        public const long PoolBase = 100000000000L;
        public const long PoolMaxCap = 1000000000000000L;
        public const int MaxPoolLevel = 20;
        public const int PoolTechFixedId = 2999;
        public const int PoolTechSteps = 19;
        public const int PoolTechProtoMaxLevel = 19;
        public const int PoolTechItemPoints = 1;
        public const int PoolTechHashNeeded = 0;
        public const int PoolTechCoef1 = 3240000;
        public const int PoolTechCoef2 = 360000;
        public const int GravitonMatrixDefault = 6005;

        /// <summary>
        /// MaxPowerPerTick is MaxPowerWatt spread over 60 ticks and rounded down: 5e13 / 60 ≈
        /// 833,333,333,333.
        /// </summary>
        public const long MaxPowerWatt = 50000000000000L;
        public const long MaxPowerPerTick = 833333333333L;
        public const double PoolFullChargeSec = 20d;
        public const double PoolFullTransferSec = 100d;
        public const double DemandSeconds = 5d;
        public const float DemandTimeout = 3f;
        public const long PoolCapacity = 100000000000L;
        public const long EnergyPerItem = 200000000L;
        public const int MaxItemsPerSec = 10;
        public const long WarperPerEnergy = 200000000L;

        public const float FxRisePerSec = 0.85f;
        public const float FxFallPerSec = 1.8f;
        public const float FxHoldSec = 1.5f;
        public const float PinAnimPower = 1f;

        public const float PortOut = 0.55f;
        public const float PortHalfW = 0.97f;
        public const float PortInnerHalfW = 0.83f;
        public const float PortHeight = 0.94f;
        public const float PortInnerTop = 0.8f;

        /// <summary>
        /// SlotCount must equal SlotCols × SlotRows, 6 × 14 = 84.
        /// </summary>
        public const int SlotCols = 6;
        public const int SlotRows = 14;
        public const int SlotCount = 84;
        public const int SlotStackMax = 10000;

        public const float PowerConnectDistance = 12f;

        /// <summary>
        /// With no access modifier this is private to C, and it bounds PendingCapOf.
        /// </summary>
        const long PendingCapLimit = 4000000000000000000L;

        /// <summary>
        /// The cost rises quadratically. Level 1 costs 900 + 100 = 1000, level 19 costs 17100 +
        /// 36100 = 53200, and level 20 and above cost 0. TotalPoolTechCost therefore sums levels
        /// 1–19 to 418000.
        /// </summary>
        public static int PoolTechCostOf(int level)
        {
            if (level >= MaxPoolLevel) return 0;
            if (level < 1) level = 1;
            return 900 * level + 100 * level * level;
        }

        public static long PoolTechHashOf(int level)
        {
            return PoolTechCostOf(level) * 3600L;
        }

        /// <summary>
        /// Unlike PoolTechHashOf, this clamps only below, at 0, and has no upper cap. Example:
        /// level 0 gives 500 × 3600 = 1,800,000.
        /// </summary>
        public static long LegacyPoolTechHashOf(int curLevel)
        {
            int lv = curLevel < 0 ? 0 : curLevel;
            return (500L + 150L * lv + 10L * lv * lv) * 3600L;
        }

        public static int TotalPoolTechCost()
        {
            int total = 0;
            for (int level = 1; level < MaxPoolLevel; level++)
                total += PoolTechCostOf(level);
            return total;
        }

        /// <summary>
        /// The pool grows geometrically from PoolBase at level 1, by a factor of 10000^(1/19) per
        /// level. The formula would reach 1e15 at level 20, and that level returns the exact
        /// PoolMaxCap constant instead.
        /// </summary>
        public static long PoolOf(int level)
        {
            if (level < 1) level = 1;
            if (level > MaxPoolLevel) level = MaxPoolLevel;
            if (level == MaxPoolLevel) return PoolMaxCap;

            double t = (level - 1) / 19d;
            return (long)(PoolBase * Math.Pow(10000d, t));
        }

        /// <summary>
        /// The cap is four times the pool, limited to PendingCapLimit. Pools of 1e18 or more return
        /// the limit before any multiplication. Example: level 1 gives 4e11.
        /// </summary>
        public static long PendingCapOf(int level)
        {
            long pool = PoolOf(level);
            if (pool >= 1000000000000000000L) return PendingCapLimit;
            return Math.Min(pool * 4L, PendingCapLimit);
        }

        /// <summary>
        /// Dividing by 1200 means a full pool moves in 1200 ticks. Level 1 gives 83,333,333 J per
        /// tick, and level 20 gives 1e15 / 1200, which equals MaxPowerPerTick.
        /// </summary>
        public static long ExchangePerTickOf(int level)
        {
            return Math.Min((long)(PoolOf(level) / 1200d), MaxPowerPerTick);
        }

        public static long TransferPerTickOf(int level)
        {
            // This is five times slower than the exchange rate. Example: level 1 gives 1e11 / 6000
            // = 16,666,666.
            return Math.Min((long)(PoolOf(level) / 6000d), MaxPowerPerTick);
        }

        public static long EnergyPerItemAt(int level)
        {
            if (level < 1) level = 1;
            if (level > MaxPoolLevel) level = MaxPoolLevel;
            // Example: level 1 gives 1e9 J and level 2 gives 1.05e9 J.
            return (long)(1e+09 * Math.Pow(1.05, level - 1));
        }

        public static int TechId = TechFixedId;
        public static int ResolvedBuildIndex = BuildIndex;
        public static int PoolTechId = PoolTechFixedId;
        public static float NoItemRate = 0f;
    }
}
