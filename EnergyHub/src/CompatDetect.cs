/*
 * Detects whether either of two large recipe-overhauling mods is present, first through the
 * BepInEx Chainloader plugin registry and then by loaded assembly name, and caches each answer as
 * a tri-state int. Mode combines the two cached flags into a CompatMode, and ItemId, Describe and
 * the self-check all branch on it. Refresh re-probes both sides at once, while Tick retries only
 * the sides not yet found, at most once per RescanMs, until Seal stops it. Check runs once, after
 * the item table is filled, sealing the cache if needed and logging whether the expected item and
 * tech ids exist.
 */
using System;
using System.Reflection;

namespace EnergyHub
{
    public enum CompatMode
    {
        /// <summary>创世之书与星环都没有</summary>
        Vanilla,
        /// <summary>只有创世之书</summary>
        Genesis,
        /// <summary>只有星环</summary>
        OrbitalRing,
        /// <summary>两个同时在（理论上不会出现，按星环处理）</summary>
        Conflict,
    }

    public static class Compat
    {
        /// <summary>
        /// Probe uses the GUID and the assembly name, and NodeName uses the display name.
        /// </summary>
        const string GenesisGuid = "org.LoShin.GenesisBook";
        const string GenesisAsm = "ProjectGenesis";
        const string GenesisName = "创世之书";

        const string OrbitalGuid = "org.ProfessorCat305.OrbitalRing";
        const string OrbitalAsm = "ProjectOrbitalRing";
        const string OrbitalName = "星环";

        public static bool HasGenesis
        {
            get
            {
                // Lazy probe on the first read while the cache is -1. Later reads return the
                // cached value until Refresh or Tick writes it again, so a mod that loads after
                // the first read stays undetected until one of those runs.
                if (_genesis < 0) _genesis = Probe(GenesisGuid, GenesisAsm) ? 1 : 0;
                return _genesis == 1;
            }
        }

        public static bool HasOrbitalRing
        {
            get
            {
                if (_orbital < 0) _orbital = Probe(OrbitalGuid, OrbitalAsm) ? 1 : 0;
                return _orbital == 1;
            }
        }

        /// <summary>是否装了会大改配方/科技体系的大型 MOD</summary>
        public static bool BigMod { get { return HasGenesis || HasOrbitalRing; } }

        public static CompatMode Mode
        {
            get
            {
                // Both flags are tested together before the single cases, so g=true and o=true
                // gives Conflict rather than OrbitalRing.
                bool g = HasGenesis, o = HasOrbitalRing;
                if (g && o) return CompatMode.Conflict;
                if (o) return CompatMode.OrbitalRing;
                if (g) return CompatMode.Genesis;
                return CompatMode.Vanilla;
            }
        }

        /// <summary>
        /// 是否按「星环」这一套运作。
        /// 把「同时装了两者」也算进来——万一出现，命中率更高的那个分支比走原版残缺兜底更有机会成功。
        /// </summary>
        public static bool IsOrbitalRing { get { return Mode == CompatMode.OrbitalRing || Mode == CompatMode.Conflict; } }

        /// <summary>是否按「创世之书」这一套运作</summary>
        public static bool IsGenesis { get { return Mode == CompatMode.Genesis; } }

        /// <summary>
        /// _sealed only stops Tick; Refresh still rewrites the cache after Seal. _done makes Check
        /// report at most once.
        /// </summary>
        static bool _sealed;
        static bool _done;

        /// <summary>兼容判定是否已经锁死（缓存到 LoadPostTask 后就不再变）</summary>
        public static bool Sealed { get { return _sealed; } }

        /// <summary>
        /// 在 LoadPostTask 末尾调用：刷新一次并锁死缓存。
        /// </summary>
        public static void Seal()
        {
            // Refreshing first means the sealed cache reflects this moment rather than an earlier
            // lazy probe.
            Refresh();
            _sealed = true;
        }

        /// <summary>强制重新探测（不动锁死标志）。</summary>
        public static void Refresh()
        {
            _genesis = Probe(GenesisGuid, GenesisAsm) ? 1 : 0;
            _orbital = Probe(OrbitalGuid, OrbitalAsm) ? 1 : 0;
            // Stamping the time here makes the next Tick wait a full RescanMs.
            _lastScanTick = Environment.TickCount;
        }

        /// <summary>未锁死或两端都仍未明确命中时，按节流（≥1s）重探一次补位。</summary>
        public static void Tick()
        {
            if (_sealed) return;
            // Tick never resets a side that is already 1; it only retries the 0 or -1 sides.
            if (_genesis == 1 && _orbital == 1) return; // 已确定，无需扫

            int now = Environment.TickCount;
            // The unchecked subtraction keeps elapsed time right across the TickCount wrap:
            // last=2147483000 and now=-2147483000 give 1296 ms, so a scan runs.
            if (unchecked(now - _lastScanTick) < RescanMs) return;
            _lastScanTick = now;

            if (_genesis != 1) _genesis = Probe(GenesisGuid, GenesisAsm) ? 1 : 0;
            if (_orbital != 1) _orbital = Probe(OrbitalGuid, OrbitalAsm) ? 1 : 0;
        }

        /// <summary>
        /// 先按 GUID 注册表查（大小写不敏感、允许前缀匹配）。
        /// 没查到再退到程序集名。
        /// </summary>
        static bool Probe(string guid, string asmName)
        {
            // The assembly-name fallback also covers the case where reading the registry threw,
            // because that path returns false rather than propagating.
            if (PluginRegistered(guid)) return true;
            if (AssemblyLoaded(asmName)) return true;
            return false;
        }

        static bool PluginRegistered(string guid)
        {
            try
            {
                var infos = BepInEx.Bootstrap.Chainloader.PluginInfos;
                // A null or empty registry counts as not registered; any exception while reading
                // it also ends in false.
                if (infos == null || infos.Count == 0) return false;

                // The exact key lookup comes first. The loop then matches any key that begins with
                // the GUID, ignoring case, so a longer key that starts with it also counts.
                if (infos.ContainsKey(guid)) return true;

                foreach (var kv in infos)
                {
                    string key = kv.Key;
                    if (key != null && key.StartsWith(guid, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        static bool AssemblyLoaded(string name)
        {
            try
            {
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < asms.Length; i++)
                {
                    Assembly a = asms[i];
                    // Compares the simple assembly name exactly, with case.
                    if (a != null && a.GetName().Name == name) return true;
                }
            }
            catch { }
            return false;
        }

        public static string Describe()
        {
            switch (Mode)
            {
                case CompatMode.Genesis: return "创世之书（org.LoShin.GenesisBook）";
                case CompatMode.OrbitalRing: return "星环（org.ProfessorCat305.OrbitalRing）";
                case CompatMode.Conflict: return "【异常】创世之书 与 星环 同时被加载（二者互斥，正常不会共存）→ 按星环模式处理";
                default: return "原版（未检测到创世之书 / 星环）";
            }
        }

        /// <summary>按当前模式从 (vanilla, orbitalRing) 里挑一个物品 id 用，未启用星环时退回原版 id</summary>
        public static int ItemId(int vanillaId, int orbitalRingId)
        {
            // Falls back to the vanilla id unless OrbitalRing or Conflict mode is active and the
            // mapped id is positive. For example, ItemId(2206, 6218) gives 6218 in those modes and
            // 2206 in Vanilla or Genesis.
            return IsOrbitalRing && orbitalRingId > 0 ? orbitalRingId : vanillaId;
        }

        /// <summary>
        /// 游戏表建立后的一次性自检。
        /// <para>只读 ID 字段并校验表内物品是否真的存在。</para>
        /// </summary>
        public static void Check()
        {
            if (_done) return;
            try
            {
                // Returning here leaves _done false, so a later call retries once the table is
                // built.
                if (LDB.items == null || LDB.items.dataArray == null || LDB.items.dataArray.Length == 0) return;
            }
            catch { return; }

            // Set before the report runs, so an exception inside the report still prevents another
            // pass.
            _done = true;

            // 兜底：理应已经在 LoadPostTask 末尾 Seal 过；万一被跳过，用现在这一刻补一次。
            if (!_sealed) Seal();

            // The whole report sits in one try, so any failure becomes a single warning instead of
            // leaving Check.
            try
            {
                Plugin.Log.LogInfo("=== 兼容自检 ===");
                Plugin.Log.LogInfo("  环境: " + Describe());

                CheckItem("", C.ItemId);
                CheckItem("配方原料-蓄电器", ItemId(2206, 6218));
                CheckItem("研究材料-引力矩阵", Items.GravitonMatrix);
                CheckItem("传能耗材-信息矩阵", Items.InformationMatrix);

                switch (Mode)
                {
                    case CompatMode.Genesis:
                        CheckGenesis();
                        break;

                    case CompatMode.OrbitalRing:
                        CheckOrbitalRing();
                        break;

                    case CompatMode.Conflict:
                        Plugin.Log.LogWarning("  创世之书与星环同时被加载：二者是同一套框架的两个分支，互斥，正常环境不会出现。本次按星环模式继续，若游戏行为异常请只保留其中一个。");
                        CheckOrbitalRing();
                        break;

                    default:
                        Plugin.Log.LogInfo("  创世之书 / 星环: 均未加载 → 跳过两者的专属适配（按原版逻辑运行）");
                        break;
                }

                // —— 科技节点的落点情况 ——
                if (!Tech.LaidOut)
                {
                    // These are exclusive outcomes: not yet laid out; laid out but C.TechId
                    // missing from LDB.techs; or present with an anchor note. When the node is
                    // present and the note is empty, nothing extra is logged.
                    Plugin.Log.LogInfo("  科技节点: 已提交注册，等 LDB 建表后再定位置（属正常流程）");
                }
                else if (!TechExists())
                {
                    Plugin.Log.LogWarning("  科技节点注册失败（科技树里会找不到本 MOD），请把上面的日志发给作者");
                }
                else if (!string.IsNullOrEmpty(Tech.AnchorNote))
                {
                    Plugin.Log.LogInfo("  科技节点锚点: " + Tech.AnchorNote + "（" + NodeName() + "环境）");
                }
                Plugin.Log.LogInfo("================");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("兼容自检失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives the environment label appended to the anchor log line.
        /// </summary>
        static string NodeName()
        {
            switch (Mode)
            {
                case CompatMode.Genesis: return GenesisName;
                case CompatMode.OrbitalRing: return OrbitalName;
                case CompatMode.Conflict: return "星环+创世之书";
                default: return "原版";
            }
        }

        static void CheckGenesis()
        {
            Plugin.Log.LogInfo("  创世之书: 已加载 → 启用【创世模式】适配（保留原版物品 id 2206/2209/6004/6005；科技树用它自己的负坐标布局）");

            CheckItem("", 2208);
            CheckItem("创世专区蓄电器 (旧模式A产城，参考)", 2209);

            // If Tech.Source is set, its ID, name and position rounded to whole numbers are logged
            // and the missing-anchor warning is skipped. That warning appears only once layout has
            // already happened.
            TechProto anchor = Tech.Source;
            if (anchor != null)
            {
                Plugin.Log.LogInfo("  创世之书: 锚点科技 #" + ((Proto)anchor).ID + "「" + ((Proto)anchor).name
                                 + "」坐标=(" + anchor.Position.x.ToString("0") + "," + anchor.Position.y.ToString("0")
                                 + ")，本节点按它的右下格摆放");
                return;
            }

            if (Tech.LaidOut)
                Plugin.Log.LogWarning("  创世之书: 没认出锚点科技，本节点可能挂错分支");
        }

        static void CheckOrbitalRing()
        {
            Plugin.Log.LogInfo("  星环: 已加载 → 启用【星环模式】适配（蓄电器 2206→6218、信息矩阵 6004→6278、配方「处理器」→「芯片」1303）");

            CheckItemMapped("蓄电器", 2206, 6218);
            CheckItemMapped("信息矩阵", 6004, 6278);

            CheckItem("", 1303);
            CheckItem("创世二代蓄电器 (旧模式C产物，参考)", 2209);
            CheckItem("", 2208);
        }

        /// <summary>按当前模式核对一条「映射过」的物品</summary>
        static void CheckItemMapped(string label, int vanillaId, int orbitalRingId)
        {
            // Resolving through ItemId means Vanilla and Genesis check the vanilla id, while
            // OrbitalRing and Conflict check the mapped one.
            int id = ItemId(vanillaId, orbitalRingId);
            CheckItem(label, id);
        }

        static void CheckItem(string label, int id)
        {
            try
            {
                // A zero or negative id skips the table lookup and is reported as missing, exactly
                // like an id absent from the table.
                ItemProto p = id > 0 ? LDB.items.Select(id) : null;
                if (p == null)
                {
                    Plugin.Log.LogWarning("  " + label + "（id=" + id + "）在当前环境里不存在——相关功能会不可用，通常是配方体系被其它大型 MOD 改写过");
                    return;
                }
                Plugin.Log.LogInfo("  " + label + ": " + p.name + " (id=" + id + ")");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("  " + label + " 校验异常: " + ex.Message);
            }
        }

        static bool TechExists()
        {
            try
            {
                // The node counts as present only if C.TechId is positive, LDB.techs exists and
                // the lookup returns a proto; any exception means missing.
                return C.TechId > 0 && LDB.techs != null && LDB.techs.Select(C.TechId) != null;
            }
            catch { return false; }
        }

        // 环境判定结果缓存（-1 表示未探测）
        static int _genesis = -1;
        /// <summary>
        /// Both caches use -1 for not probed, 0 for not found and 1 for found; the properties
        /// compare against 1.
        /// </summary>
        static int _orbital = -1;

        // 节流重扫时间戳（毫秒，Environment.TickCount 单位），1 秒节流。
        const int RescanMs = 1000;
        /// <summary>
        /// Starts far behind a small TickCount, so until Refresh stamps a real time, the first Tick
        /// normally passes the throttle at once.
        /// </summary>
        static int _lastScanTick = -100000;
    }
}
