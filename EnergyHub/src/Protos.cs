/*
 * Queues a new model (ID 700), item (ID 8000) and recipe (ID 300) with LDBTool and registers their
 * English and Chinese strings, then finishes them once the game's LDB tables exist. RegisterAll
 * must run first. PreloadAll returns quietly until LDB items, models and recipes are loaded and
 * model 700 can be found, and after that it runs once. It swaps the placeholder ingredients for
 * items found by name, preloads the three protos, re-runs the game's index builders and picks a
 * build-bar slot. TickBuildSlot repeats the slot placement twice on a timer, and ApplyIcon draws a
 * sprite for an item that lacks one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;
using xiaoye97;

namespace EnergyHub
{
    /// <summary>
    /// 向 LDBTool 注册模型 / 物品 / 配方，并在 LDB 建好后补做预加载与建造栏落位。
    /// 图标：ItemProto 的 _iconSprite 为 private 字段 —— 用反射读写，缺失时自生成。
    /// </summary>
    internal static partial class Protos
    {
        private static Sprite _icon;
        /// <summary>
        /// Set once PreloadAll gets past its readiness checks; it both blocks reruns of PreloadAll
        /// and starts the TickBuildSlot timer.
        /// </summary>
        private static bool _preloaded;
        /// <summary>
        /// Seconds accumulated toward the next delayed placement; reset to 0 each time one fires.
        /// </summary>
        private static float _slotTimer;
        /// <summary>
        /// Delayed placements already run; TickBuildSlot stops at 2.
        /// </summary>
        private static int _slotTries;

        /// <summary>
        /// True after RegisterAll has queued all three protos, so a second RegisterAll call queues
        /// nothing.
        /// </summary>
        public static bool Registered { get; private set; }
        /// <summary>
        /// The exact model instance queued by RegisterAll; FindModel and CheckModelIdRoom compare
        /// against it by reference, not by ID.
        /// </summary>
        public static ModelProto OurModel { get; private set; }

        public static void RegisterAll()
        {
            if (Registered) return;
            // Strings are registered first, so the keys used by the Name and Description fields
            // below are already known when the protos are queued.
            RegisterStrings();

            // -------- Model（700）--------
            var model = new ModelProto
            {
                ID = C.ModelId, Name = C.LModelName, SID = "", sid = "", OverrideName = "",
                ObjectType = EObjectType.Entity,
                RendererType = 0, RotSymmetry = 4,
                HpMax = 80000, HpUpgrade = 0, HpRecover = 0,
                RuinType = ERuinType.None, RuinId = 0, RuinCount = 0, RuinLifeTime = 0,
                PrefabPath = ""
            };
            // The model is only queued here; PreloadAll later has to locate it in LDB.models
            // before it does any work.
            LDBTool.PreAddProto(model);
            OurModel = model;

            // -------- 物品（8000）--------
            var item = new ItemProto
            {
                ID = C.ItemId, Name = C.LItemName, SID = "", Type = EItemType.Logistics, SubID = 0,
                StackSize = 20,
                Grade = 0, Upgrades = new int[0], IsEntity = true, CanBuild = true, BuildInGas = false,
                ModelIndex = C.ModelId, ModelCount = 1, HpMax = 3000, IconPath = "", Description = C.LItemDesc,
                GridIndex = C.GridIndex, BuildIndex = C.BuildIndex, BuildMode = 1, UnlockKey = 0, PreTechOverride = 0,
                DescFields = new int[0]
            };
            // The icon is drawn before the item is queued; ModelIndex 700 ties the item to the
            // model above, and BuildIndex 607 is only a starting value that ResolveBuildIndex and
            // FinalizeBuildSlot overwrite.
            ApplyIcon(item);
            LDBTool.PreAddProto(item);

            // -------- 配方（300）--------
            var recipe = new RecipeProto
            {
                ID = C.RecipeId, Name = C.LRecipeName, SID = "",
                Type = ERecipeType.Assemble,
                TimeSpend = 300, Items = new[] { 2206, 2206, 2206, 2206 }, ItemCounts = new[] { 5, 5, 100, 5 },
                Results = new[] { C.ItemId }, ResultCounts = new[] { 1 },
                GridIndex = C.GridIndex, Handcraft = true, Explicit = true, Description = C.LRecipeDesc,
                IconPath = "", IconTag = "", NonProductive = false
            };
            // All four ingredients start as item 2206 with counts 5, 5, 100 and 5;
            // ResolveRecipeItems later replaces them with name-matched IDs, keeping each count
            // with its row. Results 8000 links the recipe to the item.
            LDBTool.PreAddProto(recipe);

            Registered = true;
            Plugin.Log.LogInfo("proto 注册完成: model=700 item=8000 recipe=300 buildIndex=607");
        }

        public static bool IsPreloaded { get { return _preloaded; } }

        /// <summary>
        /// 把所有 mod proto 拉进 LDB 并补跑相关索引。LDB 未就绪时直接返回，之后可再次调用。
        /// 幂等。
        /// </summary>
        public static void PreloadAll()
        {
            if (_preloaded) return;
            // Returns without marking anything done while any LDB table is missing, so callers may
            // keep calling until the game data is ready.
            if (LDB.items == null || LDB.items.dataArray == null || LDB.models == null || LDB.models.dataArray == null ||
                LDB.recipes == null || LDB.recipes.dataArray == null) return;

            var resolvedModel = FindModel();
            // Model 700 must already be in LDB; until it is, nothing is marked done and the next
            // call tries again.
            if (resolvedModel == null) return;

            // Marked done before any loading, so a later call never repeats the preloads even if a
            // step below fails.
            _preloaded = true;
            // A failure here is logged as a warning and does not stop the preload.
            try { Compat.Seal(); }
            catch (Exception ex) { Plugin.Log.LogWarning("锁定环境探测失败: " + ex.Message); }
            Plugin.Log.LogInfo("环境: " + Compat.Describe() + " → 兼容模式 " + Compat.Mode);
            Plugin.Log.LogInfo("开始预加载 mod proto…");

            // Only logs: it reports another model with ID 700, or an ID beyond the array length
            // plus 64.
            CheckModelIdRoom(LDB.models);
            Patch_ModelArray.Ensure();
            try { resolvedModel.Preload(); }
            catch (Exception ex) { Plugin.Log.LogError("ModelProto.Preload 失败: " + ex); }
            Patch_ModelArray.Ensure();

            // Ingredients are resolved before the recipe is preloaded, so the preload sees the
            // final Items and ItemCounts arrays.
            var recipe = FindRecipe();
            ResolveRecipeItems(recipe);

            try { Tech.Layout(); }
            catch (Exception ex) { Plugin.Log.LogWarning("科技节点布置失败: " + ex); }
            try { PoolTech.Layout(); }
            catch (Exception ex) { Plugin.Log.LogWarning("能量池科技节点布置失败: " + ex); }
            // When Tech reports it was laid out but is not usable, the item's UnlockKey is set to
            // -1, which the log describes as making the tower always unlocked.
            if (Tech.LaidOut && !Tech.Ok)
            {
                var rollback = FindItem();
                if (rollback != null) rollback.UnlockKey = -1;
                Plugin.Log.LogWarning("科技节点不可用：已把星际能量枢纽塔改回「永远解锁」");
            }

            var item = FindItem();
            if (item != null)
            {
                // The icon and BuildIndex are settled before item.Preload runs, so the preload
                // sees both.
                ApplyIcon(item);
                ResolveBuildIndex(item);
                // IndexOf matches by reference and returns 0 when the item is absent, the same
                // value as a match in the first slot.
                int itemIndex = IndexOf(LDB.items.dataArray, item);
                try { item.Preload(itemIndex); Plugin.Log.LogInfo("ItemProto 预加载完成: index=" + item.index + " prefabDesc=" + (item.prefabDesc != null ? "ok" : "null")); }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("ItemProto.Preload 失败: " + ex);
                    // After a failure, Ensure runs and the preload is tried exactly once more; a
                    // second failure is only logged.
                    try
                    {
                        Patch_ModelArray.Ensure();
                        item.Preload(itemIndex);
                        Plugin.Log.LogInfo("ItemProto.Preload 重试成功: prefabDesc=" + (item.prefabDesc != null ? "ok" : "null") + " makes=" + (item.makes != null ? item.makes.Count.ToString() : "null"));
                    }
                    catch (Exception ex2) { Plugin.Log.LogError("ItemProto.Preload 重试仍失败: " + ex2); }
                }
            }

            if (recipe != null)
            {
                try { recipe.Preload(IndexOf(LDB.recipes.dataArray, recipe)); }
                catch (Exception ex) { Plugin.Log.LogError("RecipeProto.Preload 失败: " + ex); }
            }

            try
            {
                // Re-run after the preloads so the recipe execution data is rebuilt with the new
                // recipe; the log shows whether key 300 is present.
                RecipeProto.InitRecipeItems();
                Plugin.Log.LogInfo("已补跑 InitRecipeItems: 配方执行数据=" + (RecipeProto.recipeExecuteData != null ? RecipeProto.recipeExecuteData.Count : 0) +
                    " 含本mod=" + (RecipeProto.recipeExecuteData != null && RecipeProto.recipeExecuteData.ContainsKey(C.RecipeId)));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("补跑 InitRecipeItems 失败: " + ex.Message); }

            // The three model index builders are re-run in this order after the model preload; one
            // failing skips the ones after it.
            try { ModelProto.InitMaxModelIndex(); ModelProto.InitModelIndices(); ModelProto.InitModelOrders(); }
            catch (Exception ex) { Plugin.Log.LogWarning("补 InitModel* 失败: " + ex.Message); }
            try
            {
                // Re-run so the power facility index arrays are rebuilt with the new item; the
                // logged Array.IndexOf value is -1 when 8000 is not among the generator entries.
                ItemProto.InitPowerFacilityIndices();
                Plugin.Log.LogInfo("已补跑 InitPowerFacilityIndices: 发电索引=" + ItemProto.powerGenIndex2Id.Length +
                    " 耗电索引=" + ItemProto.powerConIndex2Id.Length + " 含本mod=" + Array.IndexOf(ItemProto.powerGenIndex2Id, C.ItemId));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("补 InitPowerFacilityIndices 失败: " + ex.Message); }

            Plugin.Log.LogInfo("mod proto 预加载完成");
        }

        /// <summary>以蓄电器所在的建造栏页为电力页，从 F10 附近找一个空槽；找不到时退回 607。</summary>
        internal static void ResolveBuildIndex(ItemProto item)
        {
            // A null item leaves everything unchanged, including the ResolvedBuildIndex value.
            if (item == null) return;
            ItemProto anchor = null;
            // An exception from Select counts as having no anchor.
            try { anchor = LDB.items != null ? LDB.items.Select(C.BuildIndexAnchor) : null; }
            catch { anchor = null; }
            // The page is the hundreds part of item 2206's BuildIndex, e.g. 604 gives page 6; a
            // missing or unplaced anchor gives 0 and the fixed 607 fallback.
            int page = anchor != null && anchor.BuildIndex > 0 ? anchor.BuildIndex / 100 : 0;
            if (page <= 0)
            {
                item.BuildIndex = C.BuildIndex;
                C.ResolvedBuildIndex = C.BuildIndex;
                Plugin.Log.LogWarning("建造栏：拿不到蓄电器锚点，退回写死的 BuildIndex=607");
                return;
            }

            int slot = -1;
            for (int i = 0; i < 18; i++)
            {
                // Candidates fan out from slot 10: i = 0 to 5 give 10, 9, 11, 8, 12, 7; even i
                // from 6 give 13 to 18, which the range check rejects; odd i from 7 give 6, 5, 4,
                // 3, 2 and 1, so all twelve slots are tried.
                int candidate = C.BuildIndexSlot + (i % 2 == 0 ? i / 2 : -(i + 1) / 2);
                // Occupied ignores item 8000, so a slot the tower itself already holds counts as
                // free.
                if (candidate >= 1 && candidate <= 12 && !Occupied(page * 100 + candidate))
                {
                    slot = candidate;
                    break;
                }
            }
            if (slot < 0)
            {
                item.BuildIndex = C.BuildIndex;
                C.ResolvedBuildIndex = C.BuildIndex;
                Plugin.Log.LogWarning("建造栏：电力页 1~12 槽全被占，退回写死的 BuildIndex=607");
                return;
            }

            // For example, page 6 with slot 9 as the first free candidate gives 609.
            item.BuildIndex = page * 100 + slot;
            C.ResolvedBuildIndex = item.BuildIndex;
            Plugin.Log.LogInfo("建造栏：电力页 = 第 " + page + " 页，槽位 = F" + slot + "（BuildIndex=" + item.BuildIndex + "，锚点蓄电器=" + anchor.BuildIndex + "）");
        }

        /// <summary>预加载后延时（2 秒、再 6 秒）各做一次建造栏落位，最多两次。</summary>
        internal static void TickBuildSlot()
        {
            // Nothing is timed until PreloadAll has marked itself done, and nothing happens after
            // two placements.
            if (!_preloaded || _slotTries >= 2) return;
            _slotTimer += Time.deltaTime;
            // The first placement fires once 2 s have accumulated after preload and the second 6 s
            // after the first, because the timer restarts each time.
            if (_slotTimer < (_slotTries == 0 ? 2f : 6f)) return;
            _slotTimer = 0f;
            _slotTries++;
            try { FinalizeBuildSlot(); }
            catch (Exception ex) { Plugin.Log.LogWarning("建造栏：延时落位失败: " + ex.Message); }
        }

        /// <summary>
        /// Picks the slot again from current LDB data and writes the item into the build menu's
        /// protos grid at [page, slot], clearing any cell that already holds item 8000. Unlike
        /// ResolveBuildIndex, it tries all twelve slots and always ends with one.
        /// </summary>
        internal static void FinalizeBuildSlot()
        {
            var item = FindItem();
            if (item == null) return;
            var items = LDB.items;
            if (items == null || items.dataArray == null) return;

            // The page comes from item 2206, then item 2209, then the tower's own BuildIndex;
            // anything outside 1 to 15 becomes page 6.
            int page = PageOf(C.BuildIndexAnchor);
            if (page <= 0) page = PageOf(2209);
            if (page <= 0) page = item.BuildIndex / 100;
            if (page <= 0 || page > 15) page = 6;

            // Indexed by slot number 0 to 12; other items whose BuildIndex % 100 is above 12 are
            // not recorded.
            var used = new bool[13];
            foreach (var other in items.dataArray)
            {
                if (other != null && other.ID != C.ItemId && other.BuildIndex > 0 && other.BuildIndex / 100 == page)
                {
                    int s = other.BuildIndex % 100;
                    if (s >= 0 && s < used.Length) used[s] = true;
                }
            }

            int slot = -1;
            // A fixed order: slots near 10 first, then downward from 6 to 1.
            foreach (int candidate in new[] { 10, 9, 11, 8, 12, 7, 6, 5, 4, 3, 2, 1 })
            {
                if (candidate < used.Length && !used[candidate])
                {
                    slot = candidate;
                    break;
                }
            }
            // When every slot is taken, slot 10 is used anyway and shared with another item.
            if (slot < 0) slot = C.BuildIndexSlot;

            int buildIndex = page * 100 + slot;
            bool changed = item.BuildIndex != buildIndex;
            item.BuildIndex = buildIndex;
            C.ResolvedBuildIndex = buildIndex;

            // If the grid can't be read, BuildIndex is still updated, but the menu placement and
            // the log are skipped.
            var table = ProtosTable();
            if (table == null) return;
            for (int row = 0; row < table.GetLength(0); row++)
            {
                for (int col = 0; col < table.GetLength(1); col++)
                {
                    var p = table[row, col];
                    // Every old cell holding the tower is cleared, so it shows up only once after
                    // it moves.
                    if (p != null && p.ID == C.ItemId) table[row, col] = null;
                }
            }
            // The item is placed only when both page and slot fall inside the grid's bounds.
            if (page < table.GetLength(0) && slot < table.GetLength(1)) table[page, slot] = item;

            // Logs only when BuildIndex changed or differs from the last logged placement, so
            // repeated calls stay quiet.
            if (!changed && _placed == buildIndex) return;
            _placed = buildIndex;
            Plugin.Log.LogInfo("建造栏落位：电力页 = 第 " + page + " 页，槽位 = F" + slot + "（BuildIndex=" + buildIndex + "，该页已用槽=" + UsedSlots(used) +
                "） 图标=" + (item.iconSprite != null ? "ok" : "缺失") + " 名称=" + (string.IsNullOrEmpty(item.name) ? "空" : item.name));
        }

        /// <summary>
        /// Returns the hundreds part of the item's BuildIndex; returns 0 when the item is missing,
        /// unplaced, or Select throws.
        /// </summary>
        private static int PageOf(int itemId)
        {
            try
            {
                var p = LDB.items != null ? LDB.items.Select(itemId) : null;
                if (p == null || p.BuildIndex <= 0) return 0;
                return p.BuildIndex / 100;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Joins the true slot numbers with commas, e.g. used[3] and used[10] give "3,10"; an
        /// all-false array gives "无".
        /// </summary>
        private static string UsedSlots(bool[] used)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < used.Length; i++)
            {
                if (!used[i]) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(i);
            }
            return sb.Length > 0 ? sb.ToString() : "无";
        }

        /// <summary>
        /// Reads the static protos field by reflection; returns null when there is no handle, when
        /// the value isn't an ItemProto[,], or when reading throws.
        /// </summary>
        private static ItemProto[,] ProtosTable()
        {
            try { return _protosField != null ? _protosField.GetValue(null) as ItemProto[,] : null; }
            catch { return null; }
        }

        /// <summary>
        /// True when any item other than 8000 has exactly this BuildIndex; false when LDB items are
        /// not loaded.
        /// </summary>
        private static bool Occupied(int buildIndex)
        {
            var items = LDB.items;
            if (items == null || items.dataArray == null) return false;
            foreach (var p in items.dataArray)
            {
                if (p != null && p.ID != C.ItemId && p.BuildIndex == buildIndex) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses reference identity, not Equals; an absent target yields 0.
        /// </summary>
        private static int IndexOf<T>(T[] arr, T target) where T : class
        {
            for (int i = 0; i < arr.Length; i++)
            {
                if (ReferenceEquals(arr[i], target)) return i;
            }
            return 0;
        }

        /// <summary>按游戏内名称解析配方原料；找不到的原料从配方里去掉，一个都找不到时保留占位配方。</summary>
        private static void ResolveRecipeItems(RecipeProto recipe)
        {
            if (recipe == null) return;
            // Rows are paired by position with preferred and counts; the processor row depends on
            // Compat.IsOrbitalRing.
            string[][] keys =
            {
                new[] { "能量枢纽", "Energy Exchanger" },
                new[] { "射线接收站", "Ray Receiver" },
                AccumulatorKeys(),
                ProcessorKeys()
            };
            // A preferred ID of 0 means name search only; the other two come from Compat.ItemId.
            int[] preferred = { 0, 0, Compat.ItemId(0, 6218), Compat.ItemId(0, 1303) };
            int[] counts = { 5, 5, 100, 5 };

            var ids = new List<int>(4);
            var amounts = new List<int>(4);
            var sb = new StringBuilder();
            for (int i = 0; i < keys.Length; i++)
            {
                // An unresolved row is dropped along with its count, e.g. a missing second row
                // leaves three ingredients with counts 5, 100 and 5.
                int id = FindItemByName(keys[i], preferred[i]);
                if (id > 0)
                {
                    ids.Add(id);
                    amounts.Add(counts[i]);
                    if (sb.Length > 0) sb.Append(" + ");
                    sb.Append(counts[i]).Append('×').Append(Items.Name(id)).Append('#').Append(id);
                }
                else
                {
                    Plugin.Log.LogWarning("配方：找不到原料「" + keys[i][0] + "」，已从配方里去掉这一项");
                }
            }
            // When no row resolves, the recipe keeps its four 2206 entries.
            if (ids.Count == 0)
            {
                Plugin.Log.LogWarning("配方：一种原料都没解析到，保留占位配方（仍可合成，但原料不对）");
                return;
            }
            recipe.Items = ids.ToArray();
            recipe.ItemCounts = amounts.ToArray();
            Plugin.Log.LogInfo("配方原料: " + sb + "（" + Compat.Describe() + "）");
        }

        private static string[] AccumulatorKeys()
        {
            return new[] { "蓄电器", "Accumulator" };
        }

        private static string[] ProcessorKeys()
        {
            // With Compat.IsOrbitalRing the processor row also accepts "芯片" and "Chip"; otherwise
            // it accepts "处理器组件" instead.
            if (Compat.IsOrbitalRing) return new[] { "处理器", "Processor", "芯片", "Chip" };
            return new[] { "处理器", "Processor", "处理器组件" };
        }

        /// <summary>先试 preferredId；否则全名精确匹配优先，其次取名字最短的包含匹配。</summary>
        private static int FindItemByName(string[] keys, int preferredId = 0)
        {
            var items = LDB.items;
            if (items == null || items.dataArray == null) return 0;

            // The preferred ID is returned only if Select yields an item with that same ID whose
            // names match a key exactly or by substring.
            if (preferredId > 0)
            {
                var preferred = items.Select(preferredId);
                if (preferred != null && preferred.ID == preferredId && Matches(preferred, keys)) return preferredId;
            }

            int best = 0;
            int bestLength = int.MaxValue;
            foreach (var p in items.dataArray)
            {
                // Skips empty IDs, the tower itself and IDs of 12000 or more.
                if (p == null || p.ID <= 0 || p.ID == C.ItemId || p.ID >= 12000) continue;
                string raw = p.Name;
                string translated = null;
                // If reading the translated name throws, only the raw Name is compared.
                try { translated = p.name; } catch { }

                for (int i = 0; i < keys.Length; i++)
                {
                    // An exact match returns at once, so it beats any substring candidate found on
                    // earlier items.
                    if (Eq(raw, keys[i]) || Eq(translated, keys[i])) return p.ID;
                }
                for (int i = 0; i < keys.Length; i++)
                {
                    if (Has(raw, keys[i]) || Has(translated, keys[i]))
                    {
                        // Substring candidates are ranked by raw Name length even when the hit was
                        // on the translated name, and a null raw name counts as 0. Ties keep the
                        // earlier item: a 16-character name replaces a 20-character candidate but
                        // not another 16-character one.
                        int length = raw != null ? raw.Length : 0;
                        if (length >= bestLength) break;
                        bestLength = length;
                        best = p.ID;
                        break;
                    }
                }
            }
            // Returns 0 when no item matched.
            return best;
        }

        /// <summary>
        /// Applies the same exact-then-substring test as FindItemByName, against one item's raw and
        /// translated names.
        /// </summary>
        private static bool Matches(ItemProto p, string[] keys)
        {
            string raw = p.Name;
            string translated = null;
            try { translated = p.name; } catch { }
            for (int i = 0; i < keys.Length; i++)
            {
                if (Eq(raw, keys[i]) || Eq(translated, keys[i])) return true;
            }
            for (int i = 0; i < keys.Length; i++)
            {
                if (Has(raw, keys[i]) || Has(translated, keys[i])) return true;
            }
            return false;
        }

        private static bool Eq(string s, string key)
        {
            // Trims only the name, not the key, and ignores case; a null or empty name never
            // matches.
            return !string.IsNullOrEmpty(s) && string.Equals(s.Trim(), key, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Has(string s, string key)
        {
            // Case-insensitive substring test; a null or empty name never matches.
            return !string.IsNullOrEmpty(s) && s.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void CheckModelIdRoom(ModelProtoSet models)
        {
            try
            {
                var arr = models.dataArray;
                // For example, 600 models give a capacity of 664, so ID 700 is at or above it and
                // the warning fires.
                int capacity = arr.Length + 64;
                int clashes = 0;
                for (int i = 0; i < arr.Length; i++)
                {
                    // Any other instance carrying ID 700 counts as a clash, even if the queued
                    // model is absent.
                    if (arr[i] != null && arr[i].ID == C.ModelId && arr[i] != OurModel) clashes++;
                }
                if (clashes > 0)
                {
                    Plugin.Log.LogError("模型 id 700 已被其它模型占用（共 " + clashes + " 条同 id）。本建筑外观/血量会错乱 —— 请把日志发给作者，需要换一个空闲 id。");
                }
                else if (C.ModelId >= capacity)
                {
                    Plugin.Log.LogWarning("模型 id 700 超出数组容量 " + capacity + "（原版模型变多了），正在扩容 modelArray 兜底");
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("模型 id 容量自检失败: " + ex.Message); }
        }

        /// <summary>
        /// Prefers the RegisterAll instance when it sits in LDB.models by reference; otherwise asks
        /// FindIn for a model with ID 700.
        /// </summary>
        public static ModelProto FindModel()
        {
            var ours = OurModel;
            if (ours != null)
            {
                var models = LDB.models != null ? LDB.models.dataArray : null;
                if (models != null)
                {
                    for (int i = 0; i < models.Length; i++)
                    {
                        if (models[i] == ours) return ours;
                    }
                }
            }
            return FindIn<ModelProto>(LDB.models, p => p.ID == C.ModelId);
        }

        public static RecipeProto FindRecipe()
        {
            return FindIn<RecipeProto>(LDB.recipes, p => p.ID == C.RecipeId);
        }

        /// <summary>First proto of the set's dataArray that matches, or null.</summary>
        private static T FindIn<T>(ProtoSet<T> set, Predicate<T> match) where T : Proto
        {
            var arr = set != null ? set.dataArray : null;
            if (arr == null) return null;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != null && match(arr[i])) return arr[i];
            }
            return null;
        }

        /// <summary>
        /// Draws the icon on the item found in LDB if it has none; does nothing when the item isn't
        /// found.
        /// </summary>
        public static void EnsureIcon()
        {
            ApplyIcon(FindItem());
        }

        /// <summary>
        /// Tries Select(8000) first; a null result or a throw falls back to a linear scan for ID
        /// 8000. Returns null when LDB items are not loaded.
        /// </summary>
        public static ItemProto FindItem()
        {
            var items = LDB.items;
            if (items == null || items.dataArray == null) return null;
            ItemProto found = null;
            try { found = items.Select(C.ItemId); }
            catch { found = null; }
            if (found != null) return found;
            var arr = items.dataArray;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != null && arr[i].ID == C.ItemId) return arr[i];
            }
            return null;
        }

        /// <summary>物品还没有图标时，画一张 80×80 的塔形图标写进 _iconSprite。</summary>
        private static void ApplyIcon(ItemProto item)
        {
            // Does nothing without an item or the field accessor.
            if (item == null || _iconRef == null) return;
            try
            {
                // An existing sprite is kept, so repeated calls never redraw or replace it.
                if (_iconRef(item) != null) return;

                const int size = 80;
                var tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
                tex.name = "energy-hub-icon";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                var bgDark = new Color(0.1f, 0.16f, 0.22f);
                var bgLight = new Color(0.2f, 0.32f, 0.42f);
                var glow = new Color(0.28f, 0.88f, 1f);
                var metal = new Color(0.82f, 0.88f, 0.94f);
                var pixels = new Color[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // u and v run from -0.49375 to 0.49375 across the 80 pixels, centred on 0,
                        // and dist is the distance from the centre.
                        float u = (x + 0.5f) / size - 0.5f;
                        float v = (y + 0.5f) / size - 0.5f;
                        float dist = Mathf.Sqrt(u * u + v * v);
                        // The background is bgLight at the centre and fades to pure bgDark from
                        // dist 0.625 outward, where 1 - dist * 1.6 clamps to 0.
                        var col = Color.Lerp(bgDark, bgLight, Mathf.Clamp01(1f - dist * 1.6f));
                        // Later shapes paint over earlier ones in this order: mast, base plate,
                        // ring arc, top glow, outer rim. Unity texture rows run bottom to top, so
                        // positive v is the top of the icon.
                        if (Mathf.Abs(u) < 0.055f && v > -0.34f && v < 0.3f) col = metal;
                        // Multiplying the colour by 0.86 also scales alpha, which is reset to 1
                        // below.
                        if (Mathf.Abs(u) < 0.26f && v > -0.44f && v <= -0.34f) col = metal * 0.86f;
                        // A ring of radius 0.26 and half-width 0.022, drawn only where v > -0.14.
                        if (Mathf.Abs(dist - 0.26f) < 0.022f && v > -0.14f) col = glow;
                        float top = Mathf.Sqrt(u * u + (v - 0.36f) * (v - 0.36f));
                        // At the glow centre top = 0, which gives white; at top = 0.05 the colour
                        // is halfway between glow and white.
                        if (top < 0.1f) col = Color.Lerp(glow, Color.white, 1f - top / 0.1f);
                        if (dist > 0.455f && dist < 0.48f) col = new Color(0.3f, 0.55f, 0.7f);
                        col.a = 1f;
                        pixels[y * size + x] = col;
                    }
                }
                tex.SetPixels(pixels);
                tex.Apply(false, false);

                // A full-rect sprite with a centre pivot and 100 pixels per unit.
                var sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                sprite.name = "energy-hub-icon";
                _icon = sprite;
                // Written through the field ref into ItemProto's private _iconSprite.
                _iconRef(item) = sprite;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("生成图标失败（不影响功能）: " + ex.Message); }
        }

        /// <summary>
        /// Each key gets the English text, then the Chinese text; the Item, Model and Recipe keys
        /// match the Name and Description values set in RegisterAll.
        /// </summary>
        private static void RegisterStrings()
        {
            ProtoRegistry.RegisterString(C.LItemName, "Interstellar Energy Hub Tower", "星际能量枢纽塔");
            ProtoRegistry.RegisterString(C.LModelName, "Interstellar Energy Hub Model", "星际能量枢纽塔模型");
            // Numbers are concatenated at registration; 10000.ToString("N0") uses the current
            // culture's group separator, e.g. "10,000".
            ProtoRegistry.RegisterString(C.LItemDesc,
                "A megastructure that moves power between planets, and a giant accumulator.\nLevel up with the repeatable \"Pool Expansion\" node on the tech tree's Upgrade page (Graviton Matrices only). The level is save-wide, so a rebuilt tower keeps it.\nModes: Off / Battery only / Send / Receive. The last three charge from grid surplus (at most 90% of it) and discharge into a deficit; Battery only never transfers or consumes items.\nSend / Receive: a receiver must \"Connect\" to a sender in its panel, otherwise it gets nothing.\nSame star system: 1 GJ per item (Information Matrix). Cross-system: also 1 Space Warper + 1 Graviton Lens. The sender pays.\n+5% energy per item per level, at most " + C.MaxItemsPerSec + " items/s per link. No items, no transfer; receivers need nothing.\nOne sender feeding several receivers splits output by demand; full pools get no share.\nPool: 100 GJ at level 1 up to 1 PJ, full charge / discharge in about 20 s, hard cap 50 TW.\nEight belt ports at the base feed the consumable slots, " + C.SlotStackMax.ToString("N0") + " per slot.",
                "可在星球之间输送能量的巨型建筑，同时是一台超大蓄电器。\n等级在「科技 → 升级」页研究「能量池扩容」提升（只耗引力矩阵）；等级是存档进度，拆建不丢。\n【模式】关机 / 仅蓄电 / 发送 / 接收。后三种会自动为电网充放（最多吃空闲电的 90%）；仅蓄电不传能、不耗料。\n【传能】接收端需在面板里「连接」一台发送端，没连上的收不到。\n同星系每个耗材换 1 GJ（信息矩阵）；跨星系再加 1 空间翘曲器 + 1 引力透镜，全由发送端提供。\n每级 +5%，每条链路每秒最多扣 " + C.MaxItemsPerSec + " 个；缺料即停发，接收端不放任何物品。\n【分配】一台发送端挂多台接收端时按各自缺口分配，池满的不占份额。\n【池子】1 级 100 GJ → 满级 1 PJ，满池约 20 秒充放完，功率硬顶 50 TW。\n【接口】底座前后 8 个传送带接口，耗材直接送入，每格 " + C.SlotStackMax.ToString("N0") + " 个。");
            ProtoRegistry.RegisterString(C.LRecipeName, "Interstellar Energy Hub Tower", "星际能量枢纽塔");
            ProtoRegistry.RegisterString(C.LRecipeDesc,
                "Assemble an Interstellar Energy Hub from power exchangers, ray receivers, accumulators and processors.",
                "用能量枢纽、射线接收站、蓄电器与处理器组件组装一台星际能量枢纽塔。");
            ProtoRegistry.RegisterString(C.LTechName, "Interstellar Energy Hub Tower", "星际能量枢纽塔");
            ProtoRegistry.RegisterString(C.LTechDesc,
                "Engineers finally worked out how to fold a power grid through a warper lane. Unlocks the Interstellar Energy Hub: a glass prism tower that stores energy like a giant accumulator, beams it to another planet, and receives it on the other side.\nResearched with Information Matrices.",
                "把整座电网折叠进翘曲通道的第一次成功尝试。\n\n解锁「星际能量枢纽塔」的建造与手工组装：\n· 池子是一台超大容量蓄电器，发送 / 接收时自动为电网充放电（1 级 100 GJ，满级 1 PJ，功率随等级提升、硬顶 50 TW）；\n· 可在恒星系内 / 跨恒星系点对点输送能量，速率由能量池等级决定；\n· 接收端接入本地电网，把远方的电直接喂进工厂。\n\n研究消耗：信息矩阵。\n建造材料：能量枢纽 ×5、射线接收站 ×5、蓄电器 ×100、处理器组件 ×5。\n\n能量池扩容在「升级」页的「能量池扩容」节点上研究（可重复 " + C.PoolTechSteps + " 次，只消耗引力矩阵）。");
            ProtoRegistry.RegisterString(C.LTechConclusion, "Unlocks the Interstellar Energy Hub.", "解锁「星际能量枢纽塔」的建造与手工组装。");
            ProtoRegistry.RegisterString(C.LPoolTechName, "Pool Expansion", "能量池扩容");
            // The cost figures are computed once, when the string is built here.
            ProtoRegistry.RegisterString(C.LPoolTechDesc,
                "Reinforce the shell of the energy pool with graviton lattices: every step raises the capacity and the charge / discharge power of every Interstellar Energy Hub in this save. Repeatable " + C.PoolTechSteps + " times (up to level " + C.MaxPoolLevel + "); each step costs " + C.PoolTechCostOf(1) + " → " + C.PoolTechCostOf(C.PoolTechSteps) + " Graviton Matrices.",
                "用引力晶格加固能量池的外壳：每研究一次，本存档里**所有**星际能量枢纽塔的容量与充放功率一起提升。\n\n· 共可研究 " + C.PoolTechSteps + " 次，能量池最高 " + C.MaxPoolLevel + " 级（100 GJ → 1 PJ，功率硬顶 50 TW）；\n· 每次消耗 " + C.PoolTechCostOf(1) + " → " + C.PoolTechCostOf(C.PoolTechSteps) + " 个引力矩阵，合计 " + C.TotalPoolTechCost() + " 个；\n· 等级是存档级研究进度：拆掉重建的塔自动就是当前等级，不用重新投入。");
            ProtoRegistry.RegisterString(C.LPoolTechConclusion, "All hubs gain one more pool level.", "本存档所有能量枢纽塔的能量池 +1 级。");
        }

        /// <summary>
        /// The last BuildIndex logged by FinalizeBuildSlot; -1 means nothing has been logged yet,
        /// so the first placement always logs.
        /// </summary>
        private static int _placed = -1;
        /// <summary>
        /// Reflection handle to UIBuildMenu's static protos grid; ProtosTable treats a null handle
        /// as having no grid.
        /// </summary>
        private static readonly FieldInfo _protosField = AccessTools.Field(typeof(UIBuildMenu), "protos");
        /// <summary>
        /// Field-ref delegate that reads and writes ItemProto's private _iconSprite in ApplyIcon.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemProto, Sprite> _iconRef = AccessTools.FieldRefAccess<ItemProto, Sprite>("_iconSprite");
    }
}
