/*
 * Registers the mod with BepInEx, applies Harmony patches, queues prototype data with LDBTool, and
 * runs all per-frame upkeep from Unity's Update, while save data passes through the IModCanSave
 * hooks to HubManager. The second class owns one lab research node with at most 19 levels. PreAdd
 * submits a skeleton during Awake. Tick, called from Update, waits for Protos.IsPreloaded and then
 * runs Layout once, which claims or appends the node in the final tech table. After that it keeps
 * the node's TechState consistent, refreshes its level every 0.5 s and re-queues research after
 * each completed level.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using xiaoye97;
using CommonAPI;
using CommonAPI.Systems;
using BepInEx.Configuration;
using crecheng.DSPModSave;
using System.Collections.Generic;
using BepInEx.Logging;

namespace EnergyHub
{
    /// <summary>
    /// These are hard dependencies, so BepInEx will not load this plugin unless every listed plugin
    /// is present.
    /// </summary>
    [CommonAPISubmoduleDependency("ProtoRegistry")]
    [BepInPlugin("com.energyhub.dsp", "星际能量枢纽塔", "1.20.0")]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("dsp.nebula-multiplayer-api", BepInDependency.DependencyFlags.HardDependency)]
    [ModSaveSettings(LoadOrder = LoadOrder.Preload)]
    public class Plugin : BaseUnityPlugin, IModCanSave
    {
        /// <summary>
        /// Static so the other static classes can log through Plugin.Log; it is null until Awake
        /// runs.
        /// </summary>
        public static ManualLogSource Log;
        public static Plugin Instance;
        /// <summary>
        /// Stays null if constructing Harmony throws, which is why Awake and OnDestroy check it
        /// before use.
        /// </summary>
        static Harmony _harmony;
        /// <summary>
        /// One-shot flag, so Protos.EnsureIcon runs only on the first frame the item table holds
        /// data.
        /// </summary>
        static bool _iconApplied;

        void Awake()
        {
            // Assigned before anything else because every later step in Awake logs through
            // Plugin.Log.
            Instance = this;
            Log = Logger;
            Log.LogInfo("星际能量枢纽塔 v1.20.0 启动中…");
            // 缺料传输倍率：卡槽里没有该链路要用的消耗品时还允许送出多少（0 = 完全停机，默认；0.5 = 半速白传）
            try { C.NoItemRate = Mathf.Clamp01(Config.Bind("传输", "NoItemRate", C.NoItemRate,
                      "卡槽里没有该链路要用的消耗品时，还允许送出多少（0 = 完全停机，默认；0.5 = 半速白传）。").Value);
            Log.LogInfo("缺料传输倍率 NoItemRate = " + C.NoItemRate + (C.NoItemRate <= 0f ? "（硬停：没料不传能）" : "（缺料仍按此倍率白传）"));
            } catch (Exception ex) { Log.LogWarning("读取配置失败: " + ex.Message); }
            // Each startup step has its own try block, so one failure is logged and the remaining
            // steps still run.
            try { MP.Init(); } catch (Exception ex) { Log.LogWarning("联机兼容层初始化失败（按单机运行）: " + ex.Message); }
            try
            {
                _harmony = new Harmony("com.energyhub.dsp");
                _harmony.PatchAll(typeof(Plugin).Assembly);
                // Counts the patched targets by walking the enumeration; the count is used only in
                // the log line.
                int n = 0; foreach (var _ in _harmony.GetPatchedMethods()) n++;
                Log.LogInfo("Harmony patch 完成: " + n + " 个目标");
            }
            catch (Exception ex) { Log.LogError("Harmony patch 失败: " + ex); }
            if (_harmony != null)
            {
                // These two patches are applied by explicit calls after PatchAll, and only when a
                // Harmony instance exists.
                Patch_ExcBeltUpdate.Apply(_harmony);
                Patch_DeliveryPanelGuard.Apply(_harmony);
            }
            try
            {
                // Order matters: protos are registered first, then both tech nodes are queued with
                // PreAdd. PreloadAll is hooked to LDBTool's PostAddDataAction so it runs after
                // LDBTool has added its data.
                Protos.RegisterAll();
                Tech.PreAdd();
                PoolTech.PreAdd();
                LDBTool.PostAddDataAction += Protos.PreloadAll;
            }
            catch (Exception ex) { Log.LogError("proto 注册失败: " + ex); }
        }

        /// <summary>
        /// Steps run every frame in a fixed order. All but the first two are wrapped one by one, so
        /// a failing step is logged and the later steps still run.
        /// </summary>
        void Update()
        {
            Patch_Inspectee.Recover();
            if (!_iconApplied && LDB.items != null && LDB.items.dataArray != null && LDB.items.dataArray.Length > 0)
            {
                _iconApplied = true;
                Protos.EnsureIcon();
            }
            try { Items.Resolve(); } catch (Exception ex) { Log.LogWarning("解析消耗品失败: " + ex.Message); }
            try { Compat.Check(); } catch (Exception ex) { Log.LogWarning("兼容自检失败: " + ex.Message); }
            try { Tech.Tick(); } catch (Exception ex) { Log.LogWarning("科技节点维护失败: " + ex.Message); }
            try { Tech.EnsureState(); } catch (Exception ex) { Log.LogWarning("补建科技状态失败: " + ex.Message); }
            try { PoolTech.Tick(); } catch (Exception ex) { Log.LogWarning("能量池科技维护失败: " + ex.Message); }
            // Fallback that preloads once game data exists if the LDBTool hook has not done it;
            // PoolTech.Layout waits for this flag.
            if (!Protos.IsPreloaded && GameMain.data != null)
            {
                Protos.PreloadAll();
            }
            try { Protos.TickBuildSlot(); } catch (Exception ex) { Log.LogWarning("建造栏延时落位失败: " + ex.Message); }
            // Errors from the hub and effect ticks are logged only on frames whose count is
            // divisible by 600, so exceptions on other frames pass silently.
            try { HubManager.Tick(Time.deltaTime); }
            catch (Exception ex) { if (Time.frameCount % 600 == 0) Log.LogError("tick 异常: " + ex); }
            try { HubEffect.Animate(Time.deltaTime); }
            catch (Exception ex) { if (Time.frameCount % 600 == 0) Log.LogError("特效动画异常: " + ex); }
        }

        void OnDestroy()
        {
            // Removes only the patches made under this Harmony id.
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Save hooks forward to HubManager; IntoOtherSave clears its state instead of reading
        /// anything.
        /// </summary>
        public void Export(BinaryWriter w)
        {
            HubManager.Export(w);
        }

        public void Import(BinaryReader r)
        {
            HubManager.Import(r);
        }

        public void IntoOtherSave()
        {
            HubManager.Clear();
        }
    }

// =====================================================================
// 能量池科技：升级页上的一个实验室研究节点，材料为引力矩阵，最多研究 19 级。
// =====================================================================
internal static class PoolTech
{
    // 本模块自己持有的科技节点实例。
    static TechProto _ours;
    /// <summary>
    /// Kept in 1..20 by ReadLevel, where 20 means all 19 levels are done and the node is unlocked.
    /// </summary>
    static int _level = 1;          // 科技当前等级（1 = 没有加过）
    /// <summary>
    /// -1 means no reading yet, so the first AutoRequeue check can never count as a completed
    /// level.
    /// </summary>
    static int _lastCurLevel = -1;  // TechState.curLevel 的上一次读到的值（检测「刚完成一级」）
    static bool _wasResearching;    // 上一次检查时这个节点是不是正在研究
    static int _rescues;
    /// <summary>
    /// Counts down by frame time; it starts at 0, so the first Tick reads the level at once.
    /// </summary>
    static float _timer;             // 状态维护的节流计时器

    // TechProto._iconSprite 是 private 的，通过字段引用直接写入图标。
    static readonly AccessTools.FieldRef<TechProto, Sprite> _iconRef = AccessTools.FieldRefAccess<TechProto, Sprite>("_iconSprite");

    /// <summary>节点已落位、可以使用。</summary>
    public static bool Ok { get; private set; }

    /// <summary>已经拿到落位。</summary>
    public static bool LaidOut { get; private set; }

    /// <summary>实际使用的节点 proto，落位之前为 null。</summary>
    public static TechProto Proto { get; private set; }

    /// <summary>最近一次读到的科技等级（1 = 还没研究过）。</summary>
    public static int Level
    {
        get { return _level; }
    }

    /// <summary>已完成的研究次数。</summary>
    public static int ResearchCount
    {
        // Ranges 0..19 because Level stays within 1..20.
        get { return _level - 1; }
    }

    /// <summary>
    /// 构造节点并提交给 LDBTool 的添加队列。
    /// </summary>
    public static void PreAdd()
    {
        // Makes PreAdd idempotent, so repeated calls never submit a second proto.
        if (_ours != null)
        {
            return;
        }
        // Skeleton with the fixed ID 2999; Layout later overwrites most of these fields and picks
        // the real Position.
        var proto = new TechProto
        {
            ID = 2999,
            Name = "EnergyHub.PoolTech.Name", SID = "", sid = "",
            Desc = "EnergyHub.PoolTech.Desc", Conclusion = "EnergyHub.PoolTech.Conclusion",
            Published = true, IsHiddenTech = false, IsObsolete = false,
            PreItem = new int[0], PreTechs = new int[0], PreTechsImplicit = new int[0],
            PreTechsMax = false, PropertyOverrideItems = new int[0], PropertyItemCounts = new int[0],
            UnlockRecipes = new int[0], UnlockFunctions = new int[0], UnlockValues = new double[0],
            AddItems = new int[0], AddItemCounts = new int[0],
            Items = new[] { Items.GravitonMatrix }, ItemPoints = new[] { 1 },
            IsLabTech = true,      // 放进实验室研究
            Level = 0, MaxLevel = 19, HashNeeded = 0L, LevelCoef1 = 3240000, LevelCoef2 = 360000,
            IconPath = "Icons/Tech/1512", IconTag = "",
            Position = Vector2.zero,
        };
        // The reference is kept so Layout can recognise the node by identity in the built table.
        LDBTool.PreAddProto(proto);
        _ours = proto;

        Plugin.Log.LogInfo("能量池科技：已提交节点骨架 id=" + 2999
                 + "（升级页，共研究 " + 19 + " 次，材料 = 引力矩阵 "
                 + C.PoolTechCostOf(1) + " → " + C.PoolTechCostOf(19)
                 + "，合计 " + C.TotalPoolTechCost() + "）");
    }

    /// <summary>
    /// 在最终的科技表里认领或追加节点，补齐数据、设置图标并落位到升级页。
    /// </summary>
    public static void Layout()
    {
        // One-shot: LaidOut is also set when no id is free, so layout is never retried.
        if (LaidOut)
        {
            return;
        }
        TechProtoSet src = LDB.techs;
        // If the table is not built yet it returns; Tick tries again on the next frame.
        if (src == null || src.dataArray == null || src.dataArray.Length == 0)
        {
            return;
        }
        // 沿用 2999：持有引用相同，或本地化 key 相同，就认作自己的节点。
        TechProto existing = FindInArray(src.dataArray, 2999);
        // The node counts as ours if it is the same instance or carries the same Name key.
        // Example: LDBTool stores a copy with that key, so own is true but the reference differs,
        // and the next block adopts the copy.
        bool own = existing != null
            && (object.ReferenceEquals(existing, _ours)
            || string.Equals(existing.Name, "EnergyHub.PoolTech.Name", StringComparison.Ordinal));
        if (own && !object.ReferenceEquals(existing, _ours))
        {
            Plugin.Log.LogInfo("能量池科技：LDBTool 建表时换了对象实例，按本地化 key 认回 id=" + existing.ID);
            _ours = existing;
        }
        // A foreign node at 2999 is treated as absent, so a free id is picked below.
        if (existing != null && !own)
        {
            Plugin.Log.LogWarning("能量池科技：id " + 2999 + " 已被「" + existing.Name + "」占用，改用空闲 id");
            existing = null;
        }
        TechProto proto = existing;
        if (existing == null)
        {
            // A result of 0 sets LaidOut but leaves Ok false and Proto null, so EnsureState and
            // AutoRequeue return early and Level stays 1.
            int id = PickId(src.dataArray);
            if (id <= 0)
            {
                Plugin.Log.LogWarning("能量池科技：升级页没有空闲 id，等级固定为 1 级");
                LaidOut = true;
                return;
            }
            // Reuses the submitted skeleton when there is one; the node goes straight into the
            // table because LDBTool's result does not contain it.
            proto = _ours ?? new TechProto();
            proto.ID = id;
            // 直接插进 dataArray 与索引字典。
            Append(src, proto);
            Plugin.Log.LogInfo("能量池科技：节点不在 LDBTool 的建表结果里，已运行时追加 id=" + id);
        }


        // 用最终值覆盖节点数据。
        proto.Items = new[] { Items.GravitonMatrix };
        proto.ItemPoints = new[] { 1 };
        proto.IsLabTech = true;              // 放进实验室研究
        proto.Level = 0; proto.MaxLevel = 19; proto.HashNeeded = 0L;
        proto.LevelCoef1 = 3240000; proto.LevelCoef2 = 360000;
        proto.UnlockRecipes = new int[0]; proto.UnlockFunctions = new int[0]; proto.UnlockValues = new double[0];
        proto.AddItems = new int[0]; proto.AddItemCounts = new int[0];
        proto.Published = true; proto.IsHiddenTech = false; proto.IconTag = "";
        int ownLevel = 0;
        // Clears prerequisites, so the node is researchable without any other tech.
        proto.PreTechs = new int[0]; proto.PreTechsImplicit = new int[0]; proto.PreTechsMax = false;
        // Its own id is passed so an already appended node does not block its own grid spot.
        proto.Position = PickUpgradePos(src.dataArray, proto.ID);
        // Each preload call is wrapped, so a failure is only logged and the node is still marked
        // laid out below.
        try { proto.Preload(); }
        catch (Exception ex) { Plugin.Log.LogWarning("能量池科技：Preload 失败: " + ex.Message); }
        ApplyIcon(proto);
        try { proto.Preload2(); }
        catch (Exception ex) { Plugin.Log.LogWarning("能量池科技：Preload2 失败: " + ex.Message); }
        // C.PoolTechId is what ReadLevel uses to find this node's TechState.
        Proto = proto; C.PoolTechId = proto.ID;
        Ok = true; LaidOut = true;
        Plugin.Log.LogInfo("能量池科技节点已就位: id=" + proto.ID + "「" + proto.name + "」 页=" + proto.page
                 + "（1 = 升级页） 坐标=(" + proto.Position.x.ToString("0") + "," + proto.Position.y.ToString("0") + ")"
                 + " 可研究=" + proto.MaxLevel + " 次 材料=" + Items.Name(Items.GravitonMatrix) + "×" + C.PoolTechCostOf(1) + "→" + C.PoolTechCostOf(19)
                 + "（合计 " + C.TotalPoolTechCost() + "） 前置=" + (ownLevel > 0 ? "#" + ownLevel : "无"));
    }

    // ---- 内部：取图标 ------------------------------------------------------

    static void ApplyIcon(TechProto t)
    {
        // Uses the item icon first and falls back to the sprite at the node's IconPath; if both
        // are null the icon is left as it was.
        if (t == null || _iconRef == null) return;
        try
        {
            Sprite s = Items.Icon(Items.GravitonMatrix);
            if (s == null)
            {
                s = Resources.Load<Sprite>("Icons/Tech/1512");
            }
            if (s != null)
            {
                // Writes the private _iconSprite field through the field reference declared above.
                _iconRef(t) = s;
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("能量池科技：图标设置失败（不影响功能）: " + ex.Message); }
    }

    // ------------------------------------------------------------------
    //  状态维护（每帧 Update 里调用）
    // ------------------------------------------------------------------

    /// <summary>
    /// 每帧：尚未落位时尝试落位，并维护科技状态；每 0.5 秒刷新一次等级并检查续排队。
    /// </summary>
    public static void Tick()
    {
        // Until layout succeeds, Proto is null, so EnsureState below returns early.
        if (!LaidOut && Protos.IsPreloaded)
        {
            try { Layout(); }
            catch (Exception ex) { Plugin.Log.LogWarning("能量池科技：布局失败: " + ex.Message); }
        }
        // State upkeep runs every frame; only the level read and the re-queue check are throttled.
        EnsureState();
        _timer -= Time.deltaTime;
        if (_timer > 0f)
        {
            return;
        }
        // At 60 fps the 0.5 s timer drains in about 30 frames.
        _timer = 0.5f;
        _level = ReadLevel();
        AutoRequeue();
    }

    /// <summary>
    /// 读节点的真实等级（1 = 没有加过，20 = 满级且已解锁）。
    /// </summary>
    public static int ReadLevel()
    {
        // Stays 1 when history is missing, the id is unset, no state exists or reading throws.
        int level = 1;
        try
        {
            TechState st;
            if (GameMain.history != null && GameMain.history.techStates != null && C.PoolTechId > 0
                && GameMain.history.techStates.TryGetValue(C.PoolTechId, out st))
            {
                // Example: curLevel 5 and not unlocked gives 5; curLevel 19 and unlocked gives 20;
                // curLevel 0 gives 0, which is raised to 1 below.
                level = Mathf.Clamp(st.curLevel, 0, 19)
                        + (st.unlocked ? 1 : 0);
            }
        }
        catch { }
        if (level < 1) level = 1;
        if (level > 20) level = 20;
        return level;
    }

    /// <summary>
    /// 续排队：上一次检查时正在研究、curLevel 比上一次高、尚未解锁且未到最高级时，把节点重新加入研究队列。
    /// </summary>
    static void AutoRequeue()
    {
        try
        {
            var gh = GameMain.history;
            if (gh == null || Proto == null || gh.techStates == null)
            {
                return;
            }
            TechState st;
            if (!gh.techStates.TryGetValue(Proto.ID, out st))
            {
                return;
            }
            bool researching = gh.currentTech == Proto.ID;
            // Re-queues only if a previous reading exists, curLevel rose since then, the node was
            // the current tech at that reading, and it is neither unlocked nor at maxLevel.
            // Example: last 3, now 4, was researching, so it is enqueued. Two levels finished
            // within one 0.5 s window still cause a single enqueue.
            if (_lastCurLevel >= 0 && st.curLevel > _lastCurLevel && _wasResearching && !st.unlocked
                && st.curLevel < st.maxLevel)
            {
                gh.EnqueueTech(Proto.ID);
                Plugin.Log.LogInfo("能量池科技：第 " + st.curLevel + " 级完成，已自动重新排队（下一级 "
                         + C.PoolTechCostOf(st.curLevel) + " 引力矩阵）");
            }
            _lastCurLevel = st.curLevel;
            // Saved for the next check, which then knows whether this node was being researched.
            _wasResearching = researching || gh.currentTech == Proto.ID;
        }
        catch (Exception ex) { if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning("能量池科技：续排队失败: " + ex.Message); }
    }


    /// <summary>
    /// 维护科技状态：缺少时按旧存档迁移来的等级补建（沙盒直接满级）；
    /// 已解锁却未满级时校正为满级；旧口径的进度平移到「等级 = curLevel」，并修正 maxLevel / hashNeeded。
    /// </summary>
    public static void EnsureState()
    {
        if (Proto == null || GameMain.data == null || GameMain.history == null)
        {
            return;
        }
        try
        {
            var states = GameMain.history.techStates;
            if (states == null)
            {
                return;
            }
            // Every TechState built in this method uses 1 point per hash.
            int pointPerHash = 1;
            if (states.ContainsKey(Proto.ID))
            {
                TechState cur0 = states[Proto.ID];
                if (cur0.unlocked)
                {
                    // An unlocked node below level 19 is rewritten as unlocked at 19 with nothing
                    // uploaded.
                    if (cur0.curLevel < 19)
                    {
                        states[Proto.ID] = new TechState(true, 19, 19, 0L, Proto.GetHashNeeded(19), pointPerHash);
                        Plugin.Log.LogInfo("能量池科技：满级状态校正为 curLevel=" + 19);
                    }
                    return;
                }
                int level = cur0.curLevel;
                // Shifts old progress up one level when curLevel is 0 or hashNeeded matches the
                // legacy value. Example: curLevel 4 with the legacy hash becomes 5; curLevel 19
                // stays 19 because of the clamp.
                if (level <= 0 || (cur0.hashNeeded == C.LegacyPoolTechHashOf(level)))
                {
                    level = Mathf.Clamp(level + 1, 1, 19);
                    Plugin.Log.LogInfo("能量池科技：把旧进度平移到「等级 = curLevel」口径（curLevel → " + level + "）");
                }
                long need = Proto.GetHashNeeded(level);
                // Rewrites the state only if something differs. Uploaded hashes are kept unless
                // they are negative or at least need. Example: need 1000 and uploaded 1200 resets
                // uploaded to 0.
                if (cur0.maxLevel != 19 || cur0.hashNeeded != need || cur0.curLevel != level)
                {
                    long up = cur0.hashUploaded;
                    if (up < 0L || up >= need) up = 0L;
                    states[Proto.ID] = new TechState(false, level, 19, up, need, pointPerHash);
                    // Synced so AutoRequeue does not read this correction as a completed level and
                    // enqueue again.
                    _lastCurLevel = level;
                    Plugin.Log.LogInfo("能量池科技：修正科技状态 #" + Proto.ID
                             + "（level " + cur0.curLevel + "→" + level + "，maxLevel " + cur0.maxLevel + "→" + 19
                             + "，hashNeeded " + cur0.hashNeeded + "→" + need + " = " + C.PoolTechCostOf(level) + " 引力矩阵）");
                }
            }
            else
            {
                // No state yet, so one is built from the migrated level; sandbox forces level 19.
                // Example: migrated 7 gives level 8, not done. Migrated 19 gives level 19 with
                // done true and _level 20.
                int migrated = Mathf.Clamp(HubManager.TakeMigratedLevel(), 0, 19);
                if (HubManager.IsSandbox)
                {
                    migrated = 19;
                }
                bool done = migrated >= 19;
                int level2 = Mathf.Clamp(migrated + 1, 1, 19);
                long need2 = Proto.GetHashNeeded(level2);
                states[Proto.ID] = new TechState(done, level2, 19, 0L, need2, pointPerHash);
                if (migrated > 0)
                {
                    Plugin.Log.LogInfo("能量池科技：已为存档补建研究进度 #" + Proto.ID + "（" + level2 + " 级，迁移自旧存档里的塔）");
                }
                else
                {
                    Plugin.Log.LogInfo("能量池科技：已补建科技状态 #" + Proto.ID + "（1 级，下一级需要 hash=" + need2 + "）");
                }
                // Sets Level at once instead of waiting for the next throttled read.
                _level = Mathf.Clamp(done ? 20 : level2, 1, 20);
                _lastCurLevel = level2;
            }
        }
        catch (Exception ex) { if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning("能量池科技：补建状态失败: " + ex.Message); }
    }

    // ---- 内部：id / 落位 --------------------------------------------------

    static TechProto FindInArray(TechProto[] arr, int id)
    {
        // Linear scan that skips null slots; it returns the first match or null.
        for (int i = 0; i < arr.Length; i++)
        {
            if (arr[i] != null && arr[i].ID == id)
            {
                return arr[i];
            }
        }
        return null;
    }

    /// <summary>2999 被占时换一个：从 2999 往上找到 9999，找不到退回 2000~2998 里的空位；彻底没空位返回 0。</summary>
    static int PickId(TechProto[] techs)
    {
        // Collects every positive id in use. Example: 2999 and 3000 taken gives 3001. The
        // 2000..2998 range is searched only when 2999..9999 is full.
        var used = new HashSet<int>();
        for (int i = 0; i < techs.Length; i++)
        {
            if (techs[i] != null && techs[i].ID > 0)
            {
                used.Add(techs[i].ID);
            }
        }
        for (int id = 2999; id < 10000; id++)
        {
            if (!used.Contains(id))
            {
                return id;
            }
        }
        for (int id = 2000; id < 2999; id++)
        {
            if (!used.Contains(id))
            {
                return id;
            }
        }
        return 0;
    }

    /// <summary>
    /// 从升级页 (page == 1) 的已有节点反推网格步长（同行最小横向差 / 同列最小纵向差），
    /// 再找第一个不与任何已有节点重叠的网格点作为落位；都占满就落在最右列的最上一行。
    /// </summary>
    static Vector2 PickUpgradePos(TechProto[] all, int selfId)
    {
        // Only upgrade-page nodes count as obstacles; positions are rounded to whole grid units.
        var xs = new List<int>();
        var ys = new List<int>();
        for (int i = 0; i < all.Length; i++)
        {
            TechProto t = all[i];
            if (t == null || t.page != 1)
            {
                continue;
            }
            if (selfId > 0 && t.ID == selfId)
            {
                continue;   // 已放进表里的自己不算障碍
            }
            xs.Add(Mathf.RoundToInt(t.Position.x));
            ys.Add(Mathf.RoundToInt(t.Position.y));
        }
        if (xs.Count == 0)
        {
            // An empty page places the node at (1,0).
            return new Vector2(1f, 0f);
        }
        // 同一行、不同列之间的最小差 = 列距；同一列、不同行之间的最小差 = 行距。
        int dx = 0, dy = 0;
        // Pairwise O(n²) pass. dx is the smallest positive x gap between nodes in the same row,
        // and dy is the smallest positive y gap between nodes in the same column.
        for (int i = 0; i < xs.Count; i++)
        {
            for (int j = i + 1; j < xs.Count; j++)
            {
                if (ys[i] == ys[j])
                {
                    int d = Mathf.Abs(xs[i] - xs[j]);
                    if (d > 0 && (dx == 0 || d < dx)) dx = d;
                }
                if (xs[i] == xs[j])
                {
                    int d = Mathf.Abs(ys[i] - ys[j]);
                    if (d > 0 && (dy == 0 || d < dy)) dy = d;
                }
            }
        }
        // Lower bounds apply when no pair shares a row or column. Example: one node per row leaves
        // dx 0, which becomes 3.
        if (dx < 3) dx = 3;
        if (dy < 2) dy = 2;

        int minX = xs[0], minY = ys[0];
        for (int i = 1; i < xs.Count; i++)
        {
            if (xs[i] < minX) minX = xs[i];
            if (ys[i] < minY) minY = ys[i];
        }
        // 从最上一行开始找空位；同一行的空位从左往右取第一个。
        for (int row = 0; row <= 16; row++)
        {
            // Scans 17 rows by 14 columns from the top-left node. Example: minX 1 and dx 4 give
            // columns 1, 5, 9 and onward.
            int y = minY + row * dy;
            for (int col = 0; col < 14; col++)
            {
                int x = minX + col * dx;
                if (!Near(xs, ys, x, y, dx, dy))
                {
                    Plugin.Log.LogInfo("能量池科技：升级页共 " + xs.Count + " 个原版节点，反推网格 = 列距 "
                             + dx + " / 行距 " + dy + "（像素 " + (dx * 114) + "×" + (dy * 48)
                             + "），落位 = (" + x + "," + y + ")");
                    return new Vector2(x, y);
                }
            }
        }
        // Fallback one column step right of the rightmost node. Its x distance to every node is at
        // least dx, so Near would not flag it.
        int maxX = minX; for (int i = 0; i < xs.Count; i++) if (xs[i] > maxX) maxX = xs[i];
        return new Vector2(maxX + dx, minY);
    }

    // 横向距离小于列距、纵向距离又小于行距时才算碰撞。
    static bool Near(List<int> xs, List<int> ys, int x, int y, int dx, int dy)
    {
        for (int k = 0; k < xs.Count; k++)
        {
            // Strict comparisons mean a node exactly one step away is not a collision. Example:
            // with dx 4, a node at x 5 does not block candidate x 1.
            if (Mathf.Abs(xs[k] - x) < dx && Mathf.Abs(ys[k] - y) < dy)
            {
                return true;
            }
        }
        return false;
    }

    static long Pack(int x, int y)
    {
        // x fills the high 32 bits; casting y to uint stops a negative y from sign-extending over
        // x.
        return ((long)x << 32) | (uint)y;
    }

    /// <summary>把运行时节点追加进 LDBTool 的数据集（dataArray + 索引字典）。</summary>
    static void Append(TechProtoSet set, TechProto t)
    {
        // The array grows by one and the new node takes the last slot. Array.Resize swaps in a new
        // array, so anything still holding the old array will not see the node.
        int n = set.dataArray.Length;
        Array.Resize(ref set.dataArray, n + 1);
        set.dataArray[n] = t;
        try
        {
            // The id-to-index map is the base class's private dataIndices field, reached by
            // reflection. If the field is missing the node is only in the array, and a failure is
            // logged.
            var basetype = typeof(TechProtoSet).BaseType;
            var fi = basetype != null ? basetype.GetField("dataIndices", BindingFlags.NonPublic | BindingFlags.Instance) : null;
            var dict = fi != null ? fi.GetValue(set) as Dictionary<int, int> : null;
            if (dict != null)
            {
                dict[t.ID] = n;
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("能量池科技：补索引失败: " + ex.Message); }
    }
}
}
