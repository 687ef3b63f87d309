using System;

namespace EnergyHub
{
    /// <summary>
    /// Constants and level tables for the hub tower. Level runs from 1 to MaxPoolLevel, and the
    /// lookups below clamp out-of-range levels rather than throwing.
    /// </summary>
    internal static class C
    {
        public const string Guid = "com.energyhub.dsp";
        public const string Name = "星际能量枢纽塔";
        public const string Version = "1.19.0";
        public const int ModelId = 666;
        public const int ItemId = 8000;                        // 能量枢纽塔
        public const int RecipeId = 300;
        public const int TechFixedId = 1999;                   // 科技固定 ID
        public const string TechIconFallback = "Icons/Tech/1512";

        public const int TechColStep = 4;
        public const int TechRowStep = 4;

        public const int BuildIndex = 607;
        public const int GridIndex = 2114;

        // 本地化键名
        public const string LItemName = "EnergyHub.Item.Name";
        public const string LItemDesc = "EnergyHub.Item.Desc";
        public const string LRecipeName = "EnergyHub.Recipe.Name";
        public const string LRecipeDesc = "EnergyHub.Recipe.Desc";
        public const string LTechName = "EnergyHub.Tech.Name";
        public const string LTechDesc = "EnergyHub.Tech.Desc";
        public const string LTechConclusion = "EnergyHub.Tech.Conclusion";

        public const float Height = 32f;
        public const float BaseRadius = 4.3f;

        // ===================== 能量池 =====================
        public const long PoolBase = 100000000000L;            // Lv1 池容量 1e11
        public const long PoolMaxCap = 1000000000000000L;      // 满级池容量 1e15

        public const int MaxPoolLevel = 20;                    // 最大能量级数
        public const int UpgradeCost = 1000;                   // 蓄电器 ×1000
        public const int UpgradeItem = 2206;
        public const int UpgradeCost2 = 2000;
        public const int UpgradeItem2 = 6005;
        /// <summary>
        /// Every per-tick transfer or exchange rate below is capped at this value, divided by 60
        /// ticks per second.
        /// </summary>
        public const long MaxPowerWatt = 50000000000000; // 电表额定功率上限50T
        public const long MaxPowerPerTick = MaxPowerWatt / 60; // 50T/s 折合每帧

        public const double PoolFullChargeSec = 20;            // 充电用时 20 秒
        public const double PoolFullTransferSec = 100;         // 满池传输用时 100 秒

        public const int BoostItem = 1143;                     // 增产剂Mk.III
        public const float BoostRate = 2f;
        public const float BoostPerSec = 1f;

        public const double DemandSeconds = 5;
        public const float DemandTimeout = 3f;
        public const long PoolCapacity = 100000000000;
        public const long EnergyPerItem = 200000000;

        public const long WarperPerEnergy = 200000000;

        // ===================== 向下输送 =====================
        public const float NoItemRate = 0.5f;
        public const float FxRisePerSec = 0.85f;                // 能量闪烁曲线：起升速度(/s)
        public const float FxFallPerSec = 1.8f;                 // 能量闪烁曲线：下降速度(/s)
        public const float FxHoldSec = 1.5f;                    // 能量闪烁曲线：塔顶保持时长(秒)
        public const float PinAnimPower = 1f;

        // 引脚
        public const float PortOut = 0.55f;
        public const float PortHalfW = 0.97f;
        public const float PortInnerHalfW = 0.83f;
        public const float PortHeight = 0.94f;
        public const float PortInnerTop = 0.8f;

        // ===================== 物品格子 =====================
        public const int SlotCols = 6;                        // 槽位列数
        public const int SlotRows = 14;                       // 槽位行数
        public const int SlotCount = 84;                      // 总槽数

        public const float PowerConnectDistance = 12f;

        /// <summary>
        /// Starts at TechFixedId but is a mutable static, so the id actually registered at runtime
        /// is read from here.
        /// </summary>
        public static int TechId = TechFixedId;                    // 运行时实际使用的科技 ID

        // ===================== 等级与传输额度 =====================
        public static int UpgradeTierOf(int level)
        {
            // 每 4 级一档
            if (level < 1) level = 1;
            // Four levels share one cost tier, so levels 1-4 give tier 0 and 5-8 give tier 1.
            // Level 20 would give tier 4, and anything higher is clamped to the last table entry.
            int t = (level - 1) / 4;
            if (t < 0) t = 0;
            if (t >= UpTierAcc.Length) t = UpTierAcc.Length - 1;
            return t;
        }

        public static int UpgradeCostOf(int level)
        {
            // Upgrading stops at the cap, so max level and above cost nothing. This also makes the
            // totals below stop at level 19.
            if (level >= MaxPoolLevel) return 0;             // 满级
            if (level < 1) level = 1;
            return UpTierAcc[UpgradeTierOf(level)];
        }

        public static int UpgradeCost2Of(int level)
        {
            if (level >= MaxPoolLevel) return 0;
            if (level < 1) level = 1;
            return UpTierMat[UpgradeTierOf(level)];
        }
        public static int TotalUpgradeCost()
        {
            int sum = 0;
            // This sums the upgrades from level 1 to 19, which is four levels in each of tiers 0-3
            // plus three in tier 4: 4×(1000+1400+1900+2600)+3×3500 = 38100.
            for (int lv = 1; lv < MaxPoolLevel; lv++) sum += UpgradeCostOf(lv);
            return sum;
        }
        public static int TotalUpgradeCost2()
        {
            int sum = 0;
            // The same sum over the material table: 4×(2000+3200+5000+7800)+3×12000 = 108000.
            for (int lv = 1; lv < MaxPoolLevel; lv++) sum += UpgradeCost2Of(lv);
            return sum;
        }

        public static long PoolOf(int level)                        // 每级池容量 = 1e11 × 10000^((级-1)/19)，满级 1e15
        {
            if (level < 1) level = 1;
            if (level > MaxPoolLevel) level = MaxPoolLevel;
            // Max level returns the exact constant so floating-point rounding cannot leave it just
            // short of 1e15.
            if (level == MaxPoolLevel) return PoolMaxCap;
            // The exponent runs from 0 at level 1 to 1 at level 20. For example, level 10 gives
            // 1e11×10000^(9/19) ≈ 7.8e12.
            double t = (level - 1) / 19.0;
            return (long)(1.0e11 * Math.Pow(10000.0, t));
        }
        public static long PendingCapOf(int level)                 // 传能存储上限 = 4×池
        {
            long pool = PoolOf(level);
            // Guards pool*4 against long overflow. With the current pool range the value reaches
            // only 4e15, so this limit is not hit.
            if (pool >= 1000000000000000000L) return 4000000000000000000L;
            return Math.Min(pool * 4, 4000000000000000000L);
        }
        public static long ExchangePerTickOf(int level)             // 交易速率：池 / 1200 每帧
        {
            // At level 1 this gives 1e11/1200 ≈ 83.3M per tick, while the cap is about 833.3G per
            // tick. Since 1e15/1200 ≈ 833.3G, only the top levels come near the cap.
            return Math.Min((long)(PoolOf(level) / 1200.0), MaxPowerPerTick);
        }
        public static long TransferPerTickOf(int level)            // 传输额度：池 / 6000 每帧
        {
            // At level 1 this gives 1e11/6000 ≈ 16.7M per tick, and at level 20 about 166.7G per
            // tick, which stays below the cap.
            return Math.Min((long)(PoolOf(level) / 6000.0), MaxPowerPerTick);
        }

        /// <summary>
        /// Indexed by UpgradeTierOf. Both arrays must have the same length, because tier clamping
        /// uses UpTierAcc.Length for both.
        /// </summary>
        private static readonly int[] UpTierAcc = new int[] { 1000, 1400, 1900, 2600, 3500 };
        private static readonly int[] UpTierMat = new int[] { 2000, 3200, 5000, 7800, 12000 };
    }
}
