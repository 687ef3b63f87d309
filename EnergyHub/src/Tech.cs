/*
 * Registers a research node for the mod's recipe in two phases. PreAdd queues a skeleton TechProto
 * with LDBTool before the tech table is built. Layout runs from Tick once Protos.IsPreloaded is
 * true: it finds that node, or appends a copy under a free id, hangs it after an anchor tech and
 * sets its position, prerequisite, cost and icon. Tick then re-checks every 300 frames that the
 * table still holds the same object at the expected position, re-running Layout at most three
 * times. When no free id or anchor exists, item 8000 is made always unlocked instead, and
 * EnsureState repairs the save's techStates entry for the node.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using xiaoye97;

namespace EnergyHub
{
    /// 星际能量枢纽的科技节点：先走 LDBTool.PreAddProto 交一个骨架，
    /// 建表后再挂到解锁能量枢纽的科技后面，定坐标与前置。
    internal static class Tech
    {
        /// PreAdd 时申请的科技 id
        private const int DefaultTechId = C.TechFixedId;

        /// <summary>
        /// The object submitted in PreAdd, later replaced by the table's own instance if LDBTool
        /// swapped it. PreAdd returns early while it is set, so the skeleton is queued only once.
        /// </summary>
        private static TechProto _ours;

        /// 定期校验：别的 MOD 有时会把整张科技表重建一份（ProtoSet 换新对象/新数组），
        /// 我们挂在旧表里的节点就不在表里了，Tick 发现后重新 Layout
        private static int _verifyFrame;
        /// <summary>
        /// Counts re-layouts started by Tick; after 3, Tick stops rebuilding even if the node goes
        /// missing again.
        /// </summary>
        private static int _rescues;

        /// <summary>
        /// Ok is set only by a successful Layout, while LaidOut is also set on the give-up paths,
        /// so LaidOut with !Ok means the item was switched to always unlocked.
        /// </summary>
        public static bool Ok { get; private set; }
        public static bool LaidOut { get; private set; }
        public static TechProto Proto { get; private set; }
        public static TechProto Source { get; private set; }
        /// <summary>
        /// Records which anchor strategy Layout used; it only feeds the log line.
        /// </summary>
        public static string AnchorNote = "";

        public static void PreAdd()
        {
            if (_ours != null) return;
            // Position, PreTechs, HashNeeded and IconPath given here are overwritten by Layout
            // once the anchor is known; the empty arrays keep later code from meeting null fields.
            var p = new TechProto
            {
                ID = DefaultTechId,
                Name = C.LTechName,
                SID = "",
                sid = "",
                Desc = C.LTechDesc,
                Conclusion = C.LTechConclusion,
                Published = true,
                IsHiddenTech = false,
                IsObsolete = false,
                PreItem = new int[0],
                PreTechs = new int[0],
                PreTechsImplicit = new int[0],
                PreTechsMax = false,
                PropertyOverrideItems = new int[0],
                PropertyItemCounts = new int[0],
                UnlockRecipes = new[] { C.RecipeId },
                UnlockFunctions = new int[0],
                UnlockValues = new double[0],
                AddItems = new int[0],
                AddItemCounts = new int[0],
                Items = new[] { Items.InformationMatrix },
                ItemPoints = new[] { 20 },
                IsLabTech = true,
                Level = 0,
                MaxLevel = 0,
                LevelCoef1 = 0,
                LevelCoef2 = 0,
                HashNeeded = 216_000,
                IconPath = C.TechIconFallback,
                IconTag = "",
                Position = Vector2.zero
            };
            // Must run before LDBTool builds the tech table; afterwards the node is only reachable
            // through Layout's lookup by id.
            LDBTool.PreAddProto(p);
            _ours = p;
            Plugin.Log.LogInfo($"科技：已提交节点骨架 id={DefaultTechId}（走 LDBTool PreAdd 队列，与创世之书同一套路），坐标与前置等建表后再定");
        }

        public static void Layout()
        {
            if (LaidOut) return;
            var set = LDB.techs;
            // Returns without setting LaidOut, so Tick calls Layout again on a later frame until
            // the table has entries.
            if (set == null || set.dataArray == null || set.dataArray.Length == 0) return;

            // 先看我们的 id 有没有被别人占了
            var ourId = FindInArray(set.dataArray, DefaultTechId);
            // The entry at our id counts as ours if it is the very object from PreAdd, or any
            // object whose Name equals C.LTechName with ordinal comparison.
            var ours = ourId != null && (ReferenceEquals(ourId, _ours)
                                         || string.Equals(ourId.Name, C.LTechName, StringComparison.Ordinal));
            if (ours)
            {
                // 建表时可能换成了内容相同的另一个对象，按本地化 key 认回来
                if (!ReferenceEquals(ourId, _ours))
                {
                    Plugin.Log.LogInfo($"科技：LDBTool 建表时换了对象实例，按本地化 key 认回本节点 id={ourId.ID}");
                    _ours = ourId;
                }
            }

            // Another tech already holds the id, so it is dropped and a free id is picked below
            // instead of overwriting that tech.
            if (ourId != null && !ours)
            {
                Plugin.Log.LogWarning($"科技：id {DefaultTechId} 已被「{ourId.Name}」占用，改用运行时分配的 id");
                ourId = null;
            }

            TechProto self = ourId;
            if (ourId == null)
            {
                // PickId returns 0 when ids 100 to 1999 are all taken, which ends here with the
                // always-unlocked path.
                var fid = PickId(set.dataArray);
                if (fid <= 0)
                {
                    Plugin.Log.LogWarning("科技：主科技树没有空闲 id，跳过注册");
                    AlwaysUnlocked("主科技树没有空闲 id");
                    LaidOut = true;
                    return;
                }
                // Reuses the PreAdd object when there is one; otherwise CloneOrNew copies the
                // exchanger tech. Append also writes the index entry so lookups by id can find the
                // node.
                self = _ours ?? CloneOrNew();
                self.ID = fid;
                Append(set, self);
                Plugin.Log.LogInfo($"科技：节点不在 LDBTool 的建表结果里，已运行时追加 id={fid}");
            }

            TechProto src = FindEnergyExchangerTech(set.dataArray);
            // The anchor must not be the node itself; if it is, or none is found, the
            // information-matrix tech is used instead.
            if (src != null && src.ID != self.ID) { AnchorNote = "能量枢纽科技"; }
            else
            {
                src = FindMatrixTech(set.dataArray);
                AnchorNote = "信息矩阵（未找到能量枢纽科技，兜底）";
                if (src != null) Plugin.Log.LogWarning("科技：没找到解锁能量枢纽的科技，退回「信息矩阵」锚点");
            }
            if (src == null)
            {
                Plugin.Log.LogWarning("科技：找不到任何可用的锚点科技，跳过注册");
                AlwaysUnlocked("找不到可用锚点科技");
                LaidOut = true;
                return;
            }

            // Passing self.ID keeps the node's own current spot out of the occupancy set, so a
            // re-layout may keep the same position.
            self.Position = PosAfter(src, set.dataArray, self.ID);
            self.PreTechs = new[] { src.ID };
            self.PreTechsImplicit = new int[0];
            self.PreTechsMax = false;
            // The cost follows the anchor's level-0 hash need rather than the 216000 set in
            // PreAdd.
            self.HashNeeded = src.GetHashNeeded(0);
            self.IconPath = string.IsNullOrEmpty(src.IconPath) ? C.TechIconFallback : src.IconPath;
            self.IconTag = "";
            self.Published = true;
            self.IsHiddenTech = false;
            // Each Preload call has its own try, so one failing does not skip the rest. Preload2
            // runs on both the node and the anchor; the log below checks src.postTechArray for the
            // node to report whether the link exists.
            try { self.Preload(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"科技：Preload 失败: {ex.Message}"); }
            try { self.Preload2(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"科技：本节点 Preload2 失败: {ex.Message}"); }
            try { src.Preload2(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"科技：母节点 Preload2 失败: {ex.Message}"); }

            Proto = self;
            Source = src;
            // Publishes the final id; Tick looks the node up by C.TechId, which may differ from
            // DefaultTechId.
            C.TechId = self.ID;
            Ok = true;
            LaidOut = true;
            // Restarts the verification timer so the first Tick check comes 300 frames after
            // layout.
            _verifyFrame = Time.frameCount;
            // The matrix count is hash × 20 / 3600, so a cost of 216000 hash logs 1200 matrices.
            Plugin.Log.LogInfo($"科技节点已就位: id={self.ID}「{self.name}」 前置=#{src.ID}「{src.name}」（{AnchorNote}） " +
                              $"坐标=({self.Position.x:0},{self.Position.y:0}) 锚点坐标=({src.Position.x:0},{src.Position.y:0}) " +
                              $"科技表={set.dataArray.Length} 条 连线=" +
                              $"{((src.postTechArray != null && ContainsProto(src.postTechArray, self)) ? "ok" : "无")} " +
                              $"研究需求={self.GetHashNeeded(0)} hash + 信息矩阵×{self.GetHashNeeded(0) * 20L / 3600L}");
        }

        public static void Tick()
        {
            // Until layout succeeds or gives up, Tick only retries Layout once prototypes are
            // preloaded.
            if (!LaidOut)
            {
                // 建表完成后再 Layout
                if (Protos.IsPreloaded) Layout();
                return;
            }
            // Throttles the check to once every 300 frames.
            if (Time.frameCount - _verifyFrame < 300) return;
            _verifyFrame = Time.frameCount;

            try
            {
                // A missing table returns without using up one of the three rebuilds.
                if (LDB.techs == null || LDB.techs.dataArray == null) return;   // 读档期间
                var cur = FindInArray(LDB.techs.dataArray, C.TechId);
                // Compared by reference: a rebuilt table holding an equal copy under the same id
                // still counts as lost and triggers a re-layout.
                if (cur == null || !ReferenceEquals(cur, Proto))
                {
                    if (_rescues >= 3) return;
                    _rescues++;
                    Plugin.Log.LogWarning($"科技：节点已不在科技表里（多半是别的 MOD 重建了 techs 表），重建第 {_rescues} 次");
                    // Clearing these lets Layout run its full path again; if the table is empty it
                    // returns early, LaidOut stays false and later Ticks retry it.
                    LaidOut = false;
                    Ok = false; Proto = null; Source = null;
                    Layout();
                    return;
                }

                // 坐标被别人改动时拉回锚点旁边
                var src = FindEnergyExchangerTech(LDB.techs.dataArray);
                if (src != null && src.ID != Proto.ID)
                {
                    var want = PosAfter(src, LDB.techs.dataArray, Proto.ID);
                    // A squared tolerance of 0.01 lets drift up to 0.1 units pass without moving
                    // the node.
                    if ((Proto.Position - want).sqrMagnitude > 0.01f)
                    {
                        Plugin.Log.LogWarning($"科技：坐标被改动 ({Proto.Position.x:0},{Proto.Position.y:0}) → ({want.x:0},{want.y:0})");
                        Proto.Position = want;
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"科技：校验失败: {ex.Message}"); }
        }

        /// 做法：枚举能产出「能量枢纽塔」的配方，
        /// 找出哪个科技节点把它列为 UnlockRecipes —— 解锁那条配方的科技，就是研究这个塔的科技；找不到再按科技名兜底
        private static TechProto FindEnergyExchangerTech(TechProto[] techs)
        {
            // The candidate item set starts with id 2209; the scan below adds items that match by
            // flag or name.
            var exchangers = new HashSet<int> { 2209 };
            try
            {
                var items = LDB.items != null ? LDB.items.dataArray : null;
                if (items != null)
                    for (int i = 0; i < items.Length; i++)
                    {
                        var it = items[i];
                        // Item 8000 is never added, so its own recipe cannot make a tech an anchor
                        // candidate.
                        if (it == null || it.ID == 8000) continue;      // 替身本身不算
                        // The prefabDesc flag or a case-insensitive substring in either Name or
                        // name qualifies an item.
                        if ((it.prefabDesc != null && it.prefabDesc.isPowerExchanger)   // 不依赖名字
                            || Contains(it.Name, "能量枢纽") || Contains(it.Name, "Energy Exchanger")
                            || Contains(it.name, "能量枢纽") || Contains(it.name, "Energy Exchanger"))
                            exchangers.Add(it.ID);
                    }
            }
            catch { }

            var recipeSet = new HashSet<int>();
            try
            {
                var recipes = LDB.recipes != null ? LDB.recipes.dataArray : null;
                if (recipes != null)
                    for (int i = 0; i < recipes.Length; i++)
                    {
                        var r = recipes[i];
                        // A recipe is kept if any one of its results is a candidate item.
                        if (r == null || r.Results == null) continue;
                        for (int k = 0; k < r.Results.Length; k++)
                            if (exchangers.Contains(r.Results[k])) { recipeSet.Add(r.ID); break; }
                    }
            }
            catch { }

            if (recipeSet.Count > 0)
            {
                // 多个候选时取 y 最大的，y 相同取 x 最小的
                TechProto pick = null;
                for (int i = 0; i < techs.Length; i++)
                {
                    var t = techs[i];
                    // Only ids 1 to 1999 are considered, the same range PickId allocates from.
                    if (t == null || t.ID <= 0 || t.ID >= 2000 || t.UnlockRecipes == null) continue;
                    if (t.ID == DefaultTechId) continue;          // 别自己栓自己
                    for (int k = 0; k < t.UnlockRecipes.Length; k++)
                        if (recipeSet.Contains(t.UnlockRecipes[k]))
                        {
                            // Among several matches the largest y wins, and on equal y the smaller
                            // x, e.g. (8,-4) beats (12,-4), and (20,0) beats both.
                            if (pick == null || t.Position.y > pick.Position.y
                                             || (t.Position.y == pick.Position.y && t.Position.x < pick.Position.x))
                                pick = t;
                            break;
                        }
                }
                if (pick != null) return pick;
            }

            // 退化兜底：没找到解锁配方的科技时，按科技名找
            var names = new[] { "能量枢纽", "星际电力运输", "Energy Exchanger", "Interstellar Power" };
            for (int i = 0; i < techs.Length; i++)
            {
                var t = techs[i];
                if (t == null || t.ID <= 0 || t.ID >= 2000 || t.ID == DefaultTechId) continue;
                if (Contains(t.Name, "EnergyHub.")) continue;
                for (int k = 0; k < names.Length; k++)
                    if (Contains(t.Name, names[k]) || Contains(t.name, names[k])) return t;
            }

            return null;
        }

        /// 兜底锚点：解锁信息矩阵配方的科技；没有就取消耗信息矩阵的科技里最靠右的那个。
        /// 只读 LDB 表，不改任何东西
        private static TechProto FindMatrixTech(TechProto[] techs)
        {
            // Only the first recipe found that yields InformationMatrix is used.
            int recipeId = 0;
            try
            {
                var recipes = LDB.recipes != null ? LDB.recipes.dataArray : null;
                if (recipes != null)
                    for (int i = 0; i < recipes.Length; i++)
                    {
                        if (recipes[i] == null || recipes[i].Results == null) continue;
                        for (int k = 0; k < recipes[i].Results.Length; k++)
                            if (recipes[i].Results[k] == Items.InformationMatrix) { recipeId = recipes[i].ID; break; }
                        if (recipeId > 0) break;
                    }
            }
            catch { }
            if (recipeId > 0)
            {
                for (int i = 0; i < techs.Length; i++)
                {
                    var t = techs[i];
                    if (t == null || t.UnlockRecipes == null) continue;
                    if (t.ID == DefaultTechId) continue;          // 别自己栓自己
                    for (int k = 0; k < t.UnlockRecipes.Length; k++)
                        if (t.UnlockRecipes[k] == recipeId) return t;
                }
            }
            // Second fallback: among techs below id 2000 that consume InformationMatrix, the one
            // with the largest x wins; null if none do.
            TechProto best = null;
            for (int i = 0; i < techs.Length; i++)
            {
                var t = techs[i];
                if (t == null || t.ID >= 2000 || t.ID == DefaultTechId || t.Items == null) continue;
                bool hit = false;
                for (int k = 0; k < t.Items.Length; k++) if (t.Items[k] == Items.InformationMatrix) { hit = true; break; }
                if (!hit) continue;
                if (best == null || t.Position.x > best.Position.x) best = t;
            }
            return best;
        }

        /// <summary>
        /// Null or empty text never matches; the search ignores case.
        /// </summary>
        private static bool Contains(string s, string key)
            => !string.IsNullOrEmpty(s) && s.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;

        private static TechProto FindInArray(TechProto[] arr, int id)
        {
            for (int i = 0; i < arr.Length; i++) if (arr[i] != null && arr[i].ID == id) return arr[i];
            return null;
        }

        private static bool ContainsProto(TechProto[] arr, TechProto target)
        {
            for (int i = 0; i < arr.Length; i++) if (ReferenceEquals(arr[i], target)) return true;
            return false;
        }

        /// 从 1999 往下找第一个空闲 id（到 100 为止）
        private static int PickId(TechProto[] techs)
        {
            // Indexed directly by id; ids outside 1 to 1999 are ignored.
            var taken = new bool[2000];
            for (int i = 0; i < techs.Length; i++)
            {
                var t = techs[i];
                if (t != null && t.ID > 0 && t.ID < 2000) taken[t.ID] = true;
            }
            // Searches downward from 1999 to 100 and returns 0 when all are taken, which Layout
            // treats as failure.
            for (int i = 1999; i >= 100; i--)
                if (!taken[i]) return i;
            return 0;
        }

        private static Vector2 PosAfter(TechProto src, TechProto[] all, int selfId)
        {
            // Occupied spots are the rounded positions of all techs except the node itself, packed
            // into one long key each.
            var occ = new HashSet<long>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && (selfId <= 0 || all[i].ID != selfId))
                    occ.Add(Pack(Mathf.RoundToInt(all[i].Position.x), Mathf.RoundToInt(all[i].Position.y)));

            int sx = Mathf.RoundToInt(src.Position.x), sy = Mathf.RoundToInt(src.Position.y);
            const int S = 4;
            // Offsets on a 4-unit grid tried in order, mostly to the right and downward: for an
            // anchor at (20,-8) the first try is (24,-12), then (24,-16).
            int[] dx = { S, S, S, 0, S, 2 * S, -S, S, S, 2 * S, 0, 3 * S, S, S };
            int[] dy = { -S, -2 * S, -3 * S, -S, 0, -S, -S, S, -4 * S, -2 * S, -2 * S, -S, -5 * S, -6 * S };
            for (int k = 0; k < dx.Length; k++)
            {
                int x = sx + dx[k], y = sy + dy[k];
                // Spots with |y| above 400 are never used.
                if (Mathf.Abs(y) > 400) continue;
                if (!occ.Contains(Pack(x, y))) return new Vector2(x, y);
            }
            // 兜底：扫一片格子，第一个没人占的位置直接用
            for (int col = 1; col <= 8; col++)
                for (int row = 1; row <= 10; row++)
                {
                    // Scans columns 1 to 8 to the right, each from row 1 to 10 downward, taking
                    // the first free spot.
                    int x = sx + col * S, y = sy - row * S;
                    if (Mathf.Abs(y) <= 400 && !occ.Contains(Pack(x, y))) return new Vector2(x, y);
                }
            // If every spot is occupied this returns (sx, sy-4) even though something is already
            // there.
            return new Vector2(sx, sy - S);
        }

        /// <summary>
        /// x fills the upper 32 bits and y is cast to uint so a negative y does not sign-extend
        /// over x; (1,-1) packs to 0x1_FFFFFFFF.
        /// </summary>
        private static long Pack(int x, int y) => ((long)x << 32) | (uint)y;

        /// 用 memberwise clone 出一份新 TechProto（浅拷贝）
        private static readonly MethodInfo _memberClone
            = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone keeps the template's Name,
        /// UnlockRecipes and Items arrays; Layout only replaces the fields it assigns.
        /// </summary>
        private static TechProto CloneOrNew()
        {
            TechProto template = null;
            try
            {
                var set = LDB.techs;
                var arr = set != null ? set.dataArray : null;
                if (arr != null) template = FindEnergyExchangerTech(arr);
            }
            catch { }
            if (template != null && _memberClone != null)
            {
                try { return (TechProto)_memberClone.Invoke(template, null); } catch { }
            }
            // Used when no template is found or the clone call throws.
            return _ours ?? new TechProto();
        }

        /// 追加到表尾，并补上 dataIndices 索引
        private static void Append(TechProtoSet set, TechProto t)
        {
            // Array.Resize allocates a new array and swaps it into set.dataArray; code still
            // holding the old array does not see the node.
            int n = set.dataArray.Length;
            Array.Resize(ref set.dataArray, n + 1);
            set.dataArray[n] = t;
            try
            {
                // dataIndices is a non-public field of the base class, read by reflection; if it
                // is not found, the array gains the node but the index is left unchanged without a
                // warning.
                var baseType = typeof(TechProtoSet).BaseType;
                var fi = baseType != null ? baseType.GetField("dataIndices", BindingFlags.Instance | BindingFlags.NonPublic) : null;
                var dict = fi != null ? fi.GetValue(set) as Dictionary<int, int> : null;
                if (dict != null) dict[t.ID] = n;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"科技：补索引失败: {ex.Message}"); }
        }

        /// 科技挂不上时，把星际能量枢纽塔改回「永远解锁」，塔本身保留
        private static void AlwaysUnlocked(string why)
        {
            try
            {
                var item = LDB.items != null ? LDB.items.Select(8000) : null;
                if (item == null) return;
                // Already -1 means it was switched before, so repeated calls do nothing and log
                // once.
                if (item.UnlockKey == -1) return;
                item.UnlockKey = -1;
                // Called after the key change so the item's prerequisite lookup is redone with the
                // new key.
                item.FindPreTech();
                Plugin.Log.LogWarning($"科技：{why} —— 已把星际能量枢纽塔改回「永远解锁」");
            }
            catch { }
        }

        public static void EnsureState()
        {
            // Needs a laid-out node and loaded game data; otherwise it is a no-op and can be
            // called again later.
            if (Proto == null || GameMain.data == null || GameMain.history == null) return;
            try
            {
                var states = GameMain.history.techStates;
                if (states == null) return;
                int hp = 0;
                // The item points are copied only when the first research item is 6006; otherwise
                // 0 is stored.
                if (Proto.Items != null && Proto.Items.Length > 0
                                        && Proto.ItemPoints != null && Proto.ItemPoints.Length > 0
                                        && Proto.Items[0] == 6006)
                    hp = Proto.ItemPoints[0];
                long hashNeeded = Proto.GetHashNeeded(Proto.Level);

                // Saves made before the node existed lack an entry; one is created locked, with
                // nothing uploaded.
                if (!states.ContainsKey(Proto.ID))
                {
                    states[Proto.ID] = new TechState(false, Proto.Level, Proto.MaxLevel, 0L, hashNeeded, hp);
                    Plugin.Log.LogInfo($"科技：已为老存档补建科技状态 #{Proto.ID}（需要 hash={hashNeeded}）");
                }
                else
                {
                    var st = states[Proto.ID];
                    // Replaced only while locked with no hash uploaded, so research progress is
                    // never discarded when the cost changes.
                    if (!st.unlocked && st.hashUploaded == 0L && st.hashNeeded != hashNeeded)
                    {
                        states[Proto.ID] = new TechState(false, Proto.Level, Proto.MaxLevel, 0L, hashNeeded, hp);
                        Plugin.Log.LogInfo($"科技：修正科技状态 #{Proto.ID}（hashNeeded {st.hashNeeded} → {hashNeeded}）");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs only on frames divisible by 600, so a repeating failure does not flood the
                // log.
                if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning($"补建科技状态失败: {ex.Message}");
            }
        }
    }
}
