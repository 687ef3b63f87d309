/*
 * Adds a repeatable upgrade-page research node that costs graviton matrices; its tech state gives
 * the pool level, from 1 up to 20. PreAdd submits a skeleton prototype to LDBTool at start. Once
 * the prototypes are preloaded, Tick calls Layout, which finds or appends the node, rewrites its
 * fields, picks a free grid cell, preloads it, and publishes Proto and C.PoolTechId. After that,
 * Tick checks every frame that the save holds a matching tech state. Every half second it also
 * rereads the level and re-enqueues the node after each completed level.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using xiaoye97;

namespace EnergyHub
{
    // 升级页的「能量池科技」：材料为引力矩阵，最多研究 19 次，
    // 等级 = 1 + 已研究次数，即「能量池等级」。
    // 节点在 LDBTool 建表后由 Layout() 落位到升级页空位，并在存档里补建科技状态。
    internal static class PoolTech
    {
        /// <summary>
        /// This is the preferred id; Layout switches to another id when a different tech already
        /// holds this one.
        /// </summary>
        const int DefaultId = C.PoolTechFixedId;
        /// <summary>
        /// The number of researchable levels, so the pool level runs from 1 to LevelNodes + 1,
        /// which is 20.
        /// </summary>
        const int LevelNodes = C.PoolTechSteps;

        public static int Level => _level;
        public static int ResearchCount => _level - 1;
        /// <summary>
        /// Ok becomes true only when Layout placed a node; LaidOut also becomes true when Layout
        /// gave up for lack of an id.
        /// </summary>
        public static bool Ok { get; private set; }
        public static bool LaidOut { get; private set; }
        /// <summary>
        /// The object handed to LDBTool, kept so that Layout can recognise its own entry in the
        /// built table.
        /// </summary>
        static TechProto _ours;
        public static TechProto Proto { get; private set; }
        static int _level = 1;                  // = 1 + 已研究次数，即「能量池等级」

        // ---- 研究完成自动续排 ----------------------------------------------------
        static int _lastCurLevel = -1;        // 上次看到的 curLevel（-1 = 未初始化）
        static int _rescues;
        static float _timer;
        /// <summary>
        /// Whether the node was the current research at the previous check; AutoRequeue re-enqueues
        /// only when a level rose while this was true.
        /// </summary>
        static bool _wasResearching;


        // ---- ① 定义骨架 ----------------------------------------------------------
        public static void PreAdd()
        {
            // Stops the prototype from being submitted twice if PreAdd is called again.
            if (_ours != null) return;
            TechProto t = new TechProto
            {
                ID = DefaultId,
                Name = C.LPoolTechName,
                SID = "", sid = "",
                Desc = C.LPoolTechDesc,
                Conclusion = C.LPoolTechConclusion,
                Published = true,
                IsHiddenTech = false,
                IsObsolete = false,
                PreItem = new int[0], PreTechs = new int[0], PreTechsImplicit = new int[0],
                PreTechsMax = false,
                PropertyOverrideItems = new int[0], PropertyItemCounts = new int[0],
                UnlockRecipes = new int[0], UnlockFunctions = new int[0], UnlockValues = new double[0],
                AddItems = new int[0], AddItemCounts = new int[0],
                Items = new[] { Items.GravitonMatrix },
                ItemPoints = new[] { C.PoolTechItemPoints },
                IsLabTech = true,
                Level = 0, MaxLevel = LevelNodes,
                HashNeeded = C.PoolTechHashNeeded,
                LevelCoef1 = C.PoolTechCoef1, LevelCoef2 = C.PoolTechCoef2,
                IconPath = C.TechIconFallback,
                IconTag = "",
                // 先占位，下面 Layout() 会把它摆到升级页的空位上
                Position = Vector2.zero,
            };
            // This only queues the prototype; it enters LDB.techs when LDBTool builds its tables.
            LDBTool.PreAddProto(t);
            _ours = t;
            Plugin.Log.LogInfo(
                $"能量池科技：已提交节点骨架 id={DefaultId}"
                + $"（升级页，共研究 {LevelNodes} 次，材料 = 引力矩阵"
                + $" {C.PoolTechCostOf(1)} → {C.PoolTechCostOf(LevelNodes)}，合计 {C.TotalPoolTechCost()}）");
        }

        // ---- ③ 运行时布局 ------------------------------------------------------
        public static void Layout()
        {
            // An empty table returns with LaidOut still false, so Tick retries. The no-id path and
            // the success path both set LaidOut, so layout happens at most once.
            if (LaidOut) return;
            TechProtoSet techs = LDB.techs;
            if (techs == null || techs.dataArray == null || techs.dataArray.Length == 0)
                return;

            TechProto[] protos = techs.dataArray;
            TechProto mine = FindInArray(protos, DefaultId);
            // LDBTool 建表时可能换了对象实例：按本地化 key 认回自己的对象
            bool mineIsOurs = mine != null && (ReferenceEquals(mine, _ours)
                || string.Equals(mine.Name, C.LPoolTechName, System.StringComparison.Ordinal));
            if (mineIsOurs && !ReferenceEquals(mine, _ours))
            {
                Plugin.Log.LogInfo(
                    $"能量池科技：LDBTool 建表时换了对象实例，按本地化 key 认回 id={mine.ID}");
                _ours = mine;
            }
            // A node at the default id that is neither our instance nor carries our name key
            // belongs to something else, so it is left in place and we take another id.
            if (mine != null && !mineIsOurs)
            {
                Plugin.Log.LogWarning(
                    $"能量池科技：id {DefaultId} 已被「{mine.Name}」占用，改用空闲 id");
                mine = null;
            }

            int added;
            if (mine == null)
            {
                // Example: if 2999 is taken and 3000 is free, the node gets 3000.
                int newId = PickId(protos);
                if (newId <= 0)
                {
                    Plugin.Log.LogWarning("能量池科技：升级页没有空闲 id，等级固定为 1 级");
                    LaidOut = true;
                    return;
                }
                // Reuses the submitted skeleton when there is one; otherwise it uses an empty
                // prototype that the assignments below fill in.
                mine = _ours ?? new TechProto();
                mine.ID = newId;
                Append(techs, mine);
                Plugin.Log.LogInfo($"能量池科技：节点不在 LDBTool 的建表结果里，已运行时追加 id={newId}");
            }

            // Cost, level and unlock fields are all rewritten here. This gives a replaced instance
            // or the empty fallback the same definition that PreAdd set.
            mine.Items = new[] { Items.GravitonMatrix };              // 材料：引力矩阵
            mine.ItemPoints = new[] { C.PoolTechItemPoints };
            mine.IsLabTech = true;
            mine.Level = 0;
            mine.MaxLevel = LevelNodes;
            mine.HashNeeded = C.PoolTechHashNeeded;
            mine.LevelCoef1 = C.PoolTechCoef1;
            mine.LevelCoef2 = C.PoolTechCoef2;
            mine.UnlockRecipes = new int[0];
            mine.UnlockFunctions = new int[0];
            mine.UnlockValues = new double[0];
            mine.AddItems = new int[0];
            mine.AddItemCounts = new int[0];
            mine.Published = true;
            mine.IsHiddenTech = false;
            mine.IconTag = "";
            added = 0;
            mine.PreTechs = new int[0];
            mine.PreTechsImplicit = new int[0];
            mine.PreTechsMax = false;
            // The position is chosen after the ID is final, so the node's own entry is left out of
            // the occupancy scan.
            mine.Position = PickUpgradePos(protos, mine.ID);

            // Preload and Preload2 are each wrapped, so a failure in either still lets the node be
            // published below.
            try { mine.Preload(); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"能量池科技：Preload 失败: {e.Message}"); }
            ApplyIcon(mine);
            try { mine.Preload2(); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"能量池科技：Preload2 失败: {e.Message}"); }

            Proto    = mine;
            // ReadLevel looks up this id, so the pool level stays 1 until this assignment.
            C.PoolTechId = mine.ID;
            Ok       = true;
            LaidOut  = true;
            Plugin.Log.LogInfo(
                $"能量池科技节点已就位: id={mine.ID}「{mine.name}」"
                + $" 页={mine.page}（1 = 升级页） 坐标=({mine.Position.x:0},{mine.Position.y:0})"
                + $" 可研究={mine.MaxLevel} 次"
                + $" 材料={Items.Name(Items.GravitonMatrix)}×{C.PoolTechCostOf(1)}→{C.PoolTechCostOf(LevelNodes)}"
                + $"（合计 {C.TotalPoolTechCost()}）"
                + " 前置=" + (added > 0 ? "#" + added : "无"));
        }

        public static void Tick()
        {
            if (!LaidOut && Protos.IsPreloaded)                     // 等通用 proto 装好再排自己的位置
            {
                try { Layout(); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"能量池科技：布局失败: {e.Message}"); }
            }

            EnsureState();                                          // 每帧确保状态存在

            // Level reading and re-enqueueing run on a 0.5 s timer, so _level can lag the research
            // state by up to half a second.
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 0.5f;

            _level = ReadLevel();
            AutoRequeue();
        }

        /// <summary>
        /// The level is curLevel clamped to 0..19, plus 1 if the node is unlocked, then kept within
        /// 1..20. Examples: curLevel 5 not unlocked gives 5; curLevel 19 unlocked gives 20; a
        /// missing state gives 1.
        /// </summary>
        public static int ReadLevel()
        {
            int lv = 1;
            try
            {
                TechState ts;
                if (GameMain.history != null && GameMain.history.techStates != null
                    && C.PoolTechId > 0
                    && GameMain.history.techStates.TryGetValue(C.PoolTechId, out ts))
                    lv = Mathf.Clamp(ts.curLevel, 0, LevelNodes) + (ts.unlocked ? 1 : 0);
            }
            catch { }
            // curLevel 0 without unlock gives 0, which is raised to the minimum level 1.
            if (lv < 1) lv = 1;
            if (lv > LevelNodes + 1) lv = LevelNodes + 1;
            return lv;
        }

        // 研究中的本节点某一级完成后（curLevel 上升且未全部解锁），把本节点重新排进研究队列。
        static void AutoRequeue()
        {
            try
            {
                GameHistoryData gh = GameMain.history;
                if (gh == null || Proto == null || gh.techStates == null) return;
                TechState ts;
                if (!gh.techStates.TryGetValue(Proto.ID, out ts)) return;

                bool nowResearching = gh.currentTech == Proto.ID;
                // The first check only records curLevel, because _lastCurLevel starts at -1.
                // Example: at the last check curLevel was 3 with this node as the current
                // research; now it is 4, not unlocked, with maxLevel 19, so the node is enqueued
                // again.
                if (_lastCurLevel >= 0 && ts.curLevel > _lastCurLevel
                    && _wasResearching && !ts.unlocked
                    && ts.curLevel <= ts.maxLevel)
                {
                    gh.EnqueueTech(Proto.ID);
                    Plugin.Log.LogInfo(
                        $"能量池科技：第 {ts.curLevel} 级完成，已自动重新排队"
                        + $"（下一级 {C.PoolTechCostOf(ts.curLevel)} 引力矩阵）");
                }
                _lastCurLevel = ts.curLevel;
                _wasResearching = nowResearching || gh.currentTech == Proto.ID;
            }
            catch (System.Exception e)
            {
                if (Time.frameCount % 600 == 0)
                    Plugin.Log.LogWarning($"能量池科技：续排队失败: {e.Message}");
            }
        }

        // ---- 保证科技状态在档里 --------------------------------------------
        // 没有状态时补建（旧存档按迁移等级、沙盒按满级）；已有状态时校正旧口径的等级与 hashNeeded。
        public static void EnsureState()
        {
            if (Proto == null || GameMain.data == null || GameMain.history == null) return;
            try
            {
                var techStates = GameMain.history.techStates;
                if (techStates == null) return;
                int order = 1;

                // With no state yet, the level migrated from old towers decides the start.
                // Migrated 4 gives curLevel 5 and _level 5; 0 gives curLevel 1. Sandbox forces 19,
                // which marks the node done at curLevel 19 and sets _level to 20.
                if (!techStates.ContainsKey(Proto.ID))
                {
                    // 旧存档迁移：从旧塔读当时的等级
                    int migrated = Mathf.Clamp(HubManager.TakeMigratedLevel(), 0, LevelNodes);
                    if (HubManager.IsSandbox) migrated = LevelNodes;              // 沙盒一律按满给
                    bool done = migrated >= LevelNodes;
                    int curLevel = Mathf.Clamp(migrated + 1, 1, LevelNodes);
                    long need = Proto.GetHashNeeded(curLevel);
                    techStates[Proto.ID] = new TechState(done, curLevel, LevelNodes, 0, need, order);
                    if (migrated > 0)
                        Plugin.Log.LogInfo(
                            $"能量池科技：已为存档补建研究进度 #{Proto.ID}（{curLevel} 级，迁移自旧存档里的塔）");
                    else
                        Plugin.Log.LogInfo(
                            $"能量池科技：已补建科技状态 #{Proto.ID}（1 级，下一级需要 hash={need}）");
                    _level           = Mathf.Clamp(done ? LevelNodes + 1 : curLevel, 1, LevelNodes + 1);
                    // Recording curLevel here stops AutoRequeue from reading the newly created
                    // state as a completed level.
                    _lastCurLevel    = curLevel;
                    return;
                }

                var ts = techStates[Proto.ID];
                if (ts.unlocked)
                {
                    // 已研究完：curLevel 校正到满级
                    if (ts.curLevel < LevelNodes)
                    {
                        techStates[Proto.ID] = new TechState(true, LevelNodes, LevelNodes,
                            0, Proto.GetHashNeeded(LevelNodes), order);
                        Plugin.Log.LogInfo($"能量池科技：满级状态校正为 curLevel={LevelNodes}");
                    }
                    return;
                }

                // A. 旧档 curLevel 是「已研究几次」口径：平移到「等级 = curLevel」口径
                int cur = ts.curLevel;
                // A curLevel of 0 or below, or a hashNeeded equal to the legacy cost for that
                // curLevel, marks the old "times researched" meaning. Such a state is shifted up
                // one; for example, curLevel 3 becomes 4.
                if (cur <= 0 || ts.hashNeeded == C.LegacyPoolTechHashOf(cur))
                {
                    cur = Mathf.Clamp(cur + 1, 1, LevelNodes);
                    Plugin.Log.LogInfo($"能量池科技：把旧进度平移到「等级 = curLevel」口径（curLevel → {cur}）");
                }
                long actualNeeded = Proto.GetHashNeeded(cur);
                // B. maxLevel / hashNeeded 与当前定义不一致时重建状态
                if (ts.maxLevel != LevelNodes || ts.hashNeeded != actualNeeded || ts.curLevel != cur)
                {
                    long up = ts.hashUploaded;
                    // Uploaded progress is kept only if it lies in 0..actualNeeded-1; otherwise
                    // the new level starts from 0.
                    if (up < 0 || up >= actualNeeded) up = 0;
                    techStates[Proto.ID] = new TechState(false, cur, LevelNodes, up, actualNeeded, order);
                    // Resetting _lastCurLevel stops the shift from looking like a completed level
                    // to AutoRequeue.
                    _lastCurLevel = cur;
                    Plugin.Log.LogInfo(
                        $"能量池科技：修正科技状态 #{Proto.ID}"
                        + $"（level {ts.curLevel}→{cur}，maxLevel {ts.maxLevel}→{LevelNodes}"
                        + $"，hashNeeded {ts.hashNeeded}→{actualNeeded} = {C.PoolTechCostOf(cur)} 引力矩阵）");
                }
            }
            catch (System.Exception e)
            {
                if (Time.frameCount % 600 == 0)
                    Plugin.Log.LogWarning($"能量池科技：补建状态失败: {e.Message}");
            }
        }


        // ================= 小工具 =================
        static TechProto FindInArray(TechProto[] arr, int id)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                TechProto t = arr[i];
                if (t != null && t.ID == id) return t;
            }
            return null;
        }

        /// <summary>
        /// Searches DefaultId..9999 first, then 2000..2998. It returns 0 when every id is taken,
        /// which Layout treats as no free id.
        /// </summary>
        static int PickId(TechProto[] techs)
        {
            var used = new HashSet<int>();
            for (int i = 0; i < techs.Length; i++)
                if (techs[i] != null && techs[i].ID > 0) used.Add(techs[i].ID);
            for (int id = DefaultId; id < 10000; id++) if (!used.Contains(id)) return id;
            for (int id = 2000; id < DefaultId; id++) if (!used.Contains(id)) return id;
            return 0;
        }

        // 从升级页现有节点反推网格，按行优先找第一个不挨着已有节点的格子；
        // 找不到就放到最右一列再往右一列、最上一行。
        static Vector2 PickUpgradePos(TechProto[] all, int selfId)
        {
            // Collects the rounded positions of every upgrade-page node except this one.
            var xs = new List<int>();
            var ys = new List<int>();
            for (int i = 0; i < all.Length; i++)
            {
                TechProto t = all[i];
                if (t == null || t.page != 1) continue;
                if (selfId > 0 && t.ID == selfId) continue;
                xs.Add(Mathf.RoundToInt(t.Position.x));
                ys.Add(Mathf.RoundToInt(t.Position.y));
            }
            // An empty upgrade page puts the node at (1, 0).
            if (xs.Count == 0) return new Vector2(1f, 0f);

            // 反推格距：同行相邻列的最小差、同列相邻行的最小差
            int dx = 0, dy = 0;
            // Spacing is the smallest gap between nodes sharing a row or a column. Example: nodes
            // at (0,0), (3,0), (6,0) and (0,2) give dx 3 and dy 2.
            for (int i = 0; i < xs.Count; i++)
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
            // These floors keep the spacing at least 3 by 2 when no pair of nodes shares a row or
            // column.
            if (dx < 3) dx = 3;
            if (dy < 2) dy = 2;

            // 最左列 × 最顶行
            int minX = xs[0], minY = ys[0];
            for (int i = 1; i < xs.Count; i++)
            {
                if (xs[i] < minX) minX = xs[i];
                if (ys[i] < minY) minY = ys[i];
            }

            // Scans up to 17 rows and 14 columns from the top-left node and takes the first cell
            // with no node closer than one step on both axes.
            for (int row = 0; row <= 16; row++)
            {
                int y = minY + row * dy;
                for (int col = 0; col < 14; col++)
                {
                    int x = minX + col * dx;
                    if (!Near(xs, ys, x, y, dx, dy))
                    {
                        Plugin.Log.LogInfo(
                            $"能量池科技：升级页共 {xs.Count} 个原版节点，反推网格 = 列距 {dx} / 行距 {dy}"
                            + $"（像素 {dx * 114}×{dy * 48}），落位 = ({x},{y})");
                        return new Vector2(x, y);
                    }
                }
            }

            int maxX = minX;
            for (int i = 0; i < xs.Count; i++)
                if (xs[i] > maxX) maxX = xs[i];
            // If every scanned cell is taken, the node goes one column right of the rightmost
            // node, on the top row.
            return new Vector2(maxX + dx, minY);
        }

        static bool Near(List<int> xs, List<int> ys, int x, int y, int dx, int dy)
        {
            for (int i = 0; i < xs.Count; i++)
                if (Mathf.Abs(xs[i] - x) < dx && Mathf.Abs(ys[i] - y) < dy) return true;
            return false;
        }

        // ---- 图标：优先用引力矩阵的图标，取不到再从资源加载 -----------
        static readonly AccessTools.FieldRef<TechProto, UnityEngine.Sprite>
            _iconRef = AccessTools.FieldRefAccess<TechProto, UnityEngine.Sprite>("_iconSprite");

        /// <summary>
        /// Sets the private sprite field through a field reference. The graviton matrix icon is
        /// tried first, then the resource path.
        /// </summary>
        static void ApplyIcon(TechProto t)
        {
            if (t == null || _iconRef == null) return;
            try
            {
                UnityEngine.Sprite ic = Items.Icon(Items.GravitonMatrix);
                if (ic == null)
                    ic = UnityEngine.Resources.Load<UnityEngine.Sprite>(C.TechIconFallback);
                if (ic != null) _iconRef(t) = ic;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"能量池科技：图标设置失败（不影响功能）: {e.Message}");
            }
        }

        // 把节点追加进 dataArray，并补上 dataIndices 索引
        static void Append(TechProtoSet set, TechProto t)
        {
            // Grows the array by one, places the node at the end, and adds its ID to the base
            // class's private index map. If that field is not found, the node is in the array but
            // has no index entry.
            int oldLen = set.dataArray.Length;
            Array.Resize(ref set.dataArray, oldLen + 1);
            set.dataArray[oldLen] = t;
            try
            {
                var bt = typeof(TechProtoSet).BaseType;
                var fi = bt?.GetField("dataIndices", BindingFlags.Instance | BindingFlags.NonPublic);
                var dict = fi?.GetValue(set) as Dictionary<int, int>;
                if (dict != null) dict[t.ID] = oldLen;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"能量池科技：补索引失败: {e.Message}"); }
        }
    }
}
