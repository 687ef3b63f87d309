namespace EnergyHub
{
    /// <summary>
    /// Shared ids, limits and pool formulas. Per-tick rates assume 60 ticks per second.
    /// </summary>
    internal static class C
    {
        public const string Guid = "com.energyhub.dsp";
        public const string Name = "星际能量枢纽塔";
        public const string Version = "1.20.0";

        public const int ModelId = 666;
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
        public const string LTechName = "EnergyHub.Tech.Name";
        public const string LTechDesc = "EnergyHub.Tech.Desc";
        public const string LTechConclusion = "EnergyHub.Tech.Conclusion";
        public const string LPoolTechName = "EnergyHub.PoolTech.Name";
        public const string LPoolTechDesc = "EnergyHub.PoolTech.Desc";
        public const string LPoolTechConclusion = "EnergyHub.PoolTech.Conclusion";

        public const float Height = 32f;
        public const float BaseRadius = 4.3f;

        public const long PoolBase = 1L * 100 * 1000 * 1000 * 1000L;
        public const long PoolMaxCap = 1000L * 1000L * 1000L * 1000L * 1000L;
        public const int MaxPoolLevel = 20;
        public const int PoolTechFixedId = 2999;
        public const int PoolTechSteps = 19;
        public const int PoolTechProtoMaxLevel = 19;
        public const int PoolTechItemPoints = 1;
        public const int PoolTechHashNeeded = 0;
        public const int PoolTechCoef1 = 3240000;
        public const int PoolTechCoef2 = 360000;
        public const int GravitonMatrixDefault = 6005;
        public const long MaxPowerWatt = 50000000000000L;
        /// <summary>
        /// 50 TW spread over 60 ticks is 833,333,333,333 per tick; integer division drops the
        /// remainder.
        /// </summary>
        public const long MaxPowerPerTick = 50000000000000L / 60;
        public const double PoolFullChargeSec = 20.0;
        public const double PoolFullTransferSec = 100.0;

        /// <summary>
        /// Levels below 1 cost as level 1, and levels at or past MaxPoolLevel cost nothing. Level 1
        /// costs 1000 and level 19 costs 53,200.
        /// </summary>
        public static int PoolTechCostOf(int level)
        {
            if (level >= MaxPoolLevel) return 0;
            if (level < 1) level = 1;
            return 900 * level + 100 * level * level;
        }

        public static long PoolTechHashOf(int level)
        {
            // The cost is at most 53,200, so it fits in int before being widened and multiplied by
            // 3600.
            return (long)PoolTechCostOf(level) * 3600L;
        }

        public static long LegacyPoolTechHashOf(int curLevel)
        {
            // Negative levels count as 0, so level 0 gives 500 × 3600 = 1,800,000.
            int L = curLevel < 0 ? 0 : curLevel;
            return (500L + 150L * L + 10L * L * L) * 3600L;
        }

        public static int TotalPoolTechCost()
        {
            int s = 0;
            // Sums levels 1 to 19 only, for a total of 418,000.
            for (int i = 1; i < MaxPoolLevel; i++) s += PoolTechCostOf(i);
            return s;
        }

        public const double DemandSeconds = 5.0;
        public const float DemandTimeout = 3f;
        public const long PoolCapacity = 1L * 100 * 1000 * 1000 * 1000L;
        public const long EnergyPerItem = 200L * 1000 * 1000L;
        public const int MaxItemsPerSec = 10;
        public const long WarperPerEnergy = 200L * 1000 * 1000L;
        public const float FxRisePerSec = 0.85f;
        public const float FxFallPerSec = 1.8f;
        public const float FxHoldSec = 1.5f;
        public const float PinAnimPower = 1f;

        public static long PoolOf(int level)
        {
            if (level < 1) level = 1;
            if (level > MaxPoolLevel) level = MaxPoolLevel;
            // The top level returns the exact cap instead of relying on Pow rounding.
            if (level == MaxPoolLevel) return PoolMaxCap;
            // Grows geometrically from 1e11 at level 1 toward 1e15. Level 10 is 1e11 × 1e4^(9/19),
            // about 7.85e12.
            double t = (double)(level - 1) / (MaxPoolLevel - 1);
            return (long)(1.0e11 * System.Math.Pow(1.0e4, t));
        }

        public static long PendingCapOf(int level)
        {
            long p = PoolOf(level);
            // Keeps p * 4 from overflowing long, so the result never exceeds 4e18.
            if (p >= 1000000000000000000L) return 4000000000000000000L;
            return System.Math.Min(p * 4L, 4000000000000000000L);
        }

        public static long ExchangePerTickOf(int level)
        {
            // A full pool charges in 1200 ticks. Level 1 gives 83,333,333 per tick, and at level
            // 20 the quotient reaches the MaxPowerPerTick cap.
            return System.Math.Min((long)(PoolOf(level) / (PoolFullChargeSec * 60.0)), MaxPowerPerTick);
        }

        public static long TransferPerTickOf(int level)
        {
            // A full pool drains in 6000 ticks, so level 1 gives 16,666,666 per tick.
            return System.Math.Min((long)(PoolOf(level) / (PoolFullTransferSec * 60.0)), MaxPowerPerTick);
        }

        public static long EnergyPerItemAt(int level)
        {
            if (level < 1) level = 1;
            if (level > MaxPoolLevel) level = MaxPoolLevel;
            // Each level adds 5%: 1e9 at level 1, about 2.53e9 at level 20.
            return (long)(1.0e9 * System.Math.Pow(1.05, level - 1));
        }

        /// <summary>
        /// These start at the fixed ids but are not const, so they can be reassigned at runtime.
        /// </summary>
        public static int TechId = TechFixedId;
        public static int ResolvedBuildIndex = BuildIndex;
        public static int PoolTechId = PoolTechFixedId;

        public const float PortOut = 0.55f;
        public const float PortHalfW = 0.97f;
        public const float PortInnerHalfW = 0.83f;
        public const float PortHeight = 0.94f;
        public const float PortInnerTop = 0.8f;

        public const int SlotCols = 6;
        public const int SlotRows = 14;
        /// <summary>
        /// 6 × 14 = 84 slots.
        /// </summary>
        public const int SlotCount = SlotCols * SlotRows;
        public const int SlotStackMax = 10000;

        public static float NoItemRate;

        public const float PowerConnectDistance = 12f;
    }
}
