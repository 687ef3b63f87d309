/*
 * Registers this mod's model (666), item (8000) and recipe (300) with LDBTool, then finishes them
 * once the game's proto tables exist. Finishing means preloading them, replacing the placeholder
 * recipe inputs with items found by name, placing the item in the build bar and drawing a fallback
 * icon. RegisterAll must run first. PreloadAll returns early until the LDB tables and the mod
 * model are present, so it can be called repeatedly. After a successful preload, TickBuildSlot
 * runs FinalizeBuildSlot twice to settle the build-bar slot and write the item into UIBuildMenu's
 * protos table; every placement path that sets a BuildIndex also writes it to
 * C.ResolvedBuildIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using CommonAPI.Systems;
using crecheng.DSPModSave;
using HarmonyLib;
using UnityEngine;
using xiaoye97;

namespace EnergyHub {
    /// <summary>
    /// 本 mod 的原型：建筑(666)、物品(8000)、配方(300)。
    /// </summary>
    static partial class Protos {
        /// <summary>
        /// Set only at the end of RegisterAll, after all three protos were passed to LDBTool; once
        /// true, further RegisterAll calls do nothing.
        /// </summary>
        public static bool Registered { get; private set; }

        /// <summary>
        /// The three protos are linked by ID: the item points at model 666 through ModelIndex, and
        /// the recipe produces item 8000. Strings are registered first so the name and description
        /// keys used below exist.
        /// </summary>
        public static void RegisterAll() {
            if (Registered) return;
            RegisterStrings();

            var model = new ModelProto() {
                ID = 666, Name = 8000.ToString(), SID = "", sid = "", OverrideName = "",
                ObjectType = EObjectType.Entity, RendererType = 0, RotSymmetry = 4,
                HpMax = 80000, HpUpgrade = 0, HpRecover = 0,
                RuinType = ERuinType.None, RuinId = 0, RuinCount = 0, RuinLifeTime = 0,
                PrefabPath = ""
            };
            LDBTool.PreAddProto(model);

            // BuildIndex 607 is only a starting value; ResolveBuildIndex and FinalizeBuildSlot
            // replace it once the accumulator's page is known.
            var item = new ItemProto() {
                ID = 8000, Name = "EnergyHub.Item.Name", SID = "", Type = EItemType.Logistics, SubID = 0,
                StackSize = 20, Grade = 0, Upgrades = new int[0], IsEntity = true, CanBuild = true,
                BuildInGas = false, ModelIndex = 666, ModelCount = 1, HpMax = 3000,
                IconPath = "", Description = "EnergyHub.Item.Desc",
                GridIndex = 2114, BuildIndex = 607, BuildMode = 1, UnlockKey = 0,
                PreTechOverride = 0, DescFields = new int[0]
            };
            // Draws the fallback icon only if the item has none yet; PreloadAll calls it again in
            // case the sprite is still missing at that point.
            ApplyIcon(item);
            LDBTool.PreAddProto(item);

            var recipe = new RecipeProto() {
                ID = 300, Name = "EnergyHub.Recipe.Name", SID = "",
                Type = ERecipeType.Assemble, TimeSpend = 300,
                // 占位原料，预加载时由 ResolveRecipeItems 按名称解析替换。
                Items = new int[]{2206, 2206, 2206, 2206},
                ItemCounts = new int[]{5, 5, 100, 5},
                Results = new int[]{8000}, ResultCounts = new int[]{1},
                GridIndex = 2114, Handcraft = true, Explicit = true,
                Description = "EnergyHub.Recipe.Desc", IconPath = "", IconTag = "", NonProductive = false
            };
            LDBTool.PreAddProto(recipe);

            Registered = true;
            Plugin.Log.LogInfo("proto 注册完成: model=" + 666 + " item=" + 8000 +
                               " recipe=" + 300 + " buildIndex=" + 607);
        }

        /// <summary>
        /// Set before any preload work starts, so a failure partway through is logged but the
        /// preload is not attempted again.
        /// </summary>
        static bool _preloaded;

        public static bool IsPreloaded { get { return _preloaded; } }

        /// <summary>内部自带游戏就绪守卫，未就绪时直接返回。</summary>
        public static void PreloadAll() {
            if (_preloaded) return;
            var items = LDB.items;
            var models = LDB.models;
            var recipes = LDB.recipes;
            // Returns without setting _preloaded while any of the three LDB tables or the mod
            // model is missing, so a later call can try again.
            if (items == null || items.dataArray == null || models == null || models.dataArray == null || recipes == null || recipes.dataArray == null) return;
            var model = FindModel();
            if (model == null) return;
            _preloaded = true;
            Plugin.Log.LogInfo("开始预加载 mod proto…");

            Patch_ModelArray.Ensure();

            // Each stage has its own try/catch, so a failing model, tech, item or recipe preload
            // is logged and the later stages still run.
            try { model.Preload(); } catch (Exception e) { Plugin.Log.LogError("ModelProto.Preload 失败: " + e); }
            Patch_ModelArray.Ensure();

            RecipeProto recipe = FindRecipe();
            // Inputs are resolved before recipe.Preload below, so that preload sees the final
            // Items array.
            ResolveRecipeItems(recipe);

            try { Tech.Layout(); } catch (Exception e) { Plugin.Log.LogWarning("科技节点布置失败: " + e); }
            // 能量池科技节点：排在 Tech.Layout 之后。
            try { PoolTech.Layout(); } catch (Exception e) { Plugin.Log.LogWarning("能量池科技节点布置失败: " + e); }
            // 科技节点布置了但不可用时，把塔改回「永远解锁」。
            if (Tech.LaidOut && !Tech.Ok) {
                var lock0 = FindItem();
                if (lock0 != null) lock0.UnlockKey = -1;
                Plugin.Log.LogWarning("科技节点不可用：已把星际能量枢纽塔改回「永远解锁」");
            }

            var item = FindItem();
            if (item != null) {
                ApplyIcon(item);
                // BuildIndex is settled before item.Preload, so the preload uses the chosen slot.
                ResolveBuildIndex(item);
                try {
                    item.Preload(IndexOf(items.dataArray, item));
                    Plugin.Log.LogInfo("ItemProto 预加载完成: index=" + item.index + " prefabDesc=" + (item.prefabDesc != null ? "ok" : "null"));
                } catch (Exception e) { Plugin.Log.LogError("ItemProto.Preload 失败: " + e); }
            }
            // The recipe preload is skipped when FindRecipe finds nothing; ResolveRecipeItems also
            // returned early in that case.
            if (recipe != null) {
                try {
                    recipe.Preload(IndexOf(recipes.dataArray, recipe));
                } catch (Exception e) { Plugin.Log.LogError("RecipeProto.Preload 失败: " + e); }
            }
            // 补跑一遍：让配方执行数据、型号索引、发电索引里都有本 mod 的东西。
            try {
                RecipeProto.InitRecipeItems();
                Plugin.Log.LogInfo("已补跑 InitRecipeItems: 配方执行数据=" + (RecipeProto.recipeExecuteData != null ? RecipeProto.recipeExecuteData.Count : 0) + " 含本mod=" + (RecipeProto.recipeExecuteData != null && RecipeProto.recipeExecuteData.ContainsKey(300)));
            } catch (Exception e) { Plugin.Log.LogWarning("补跑 InitRecipeItems 失败: " + e.Message); }
            try {
                ModelProto.InitMaxModelIndex();
                ModelProto.InitModelIndices();
                ModelProto.InitModelOrders();
            } catch (Exception e) { Plugin.Log.LogWarning("补 InitModel* 失败: " + e.Message); }
            try {
                ItemProto.InitPowerFacilityIndices();
                // The logged position of 8000 in powerGenIndex2Id is -1 when the item is not in
                // that index.
                Plugin.Log.LogInfo("已补跑 InitPowerFacilityIndices: 发电索引=" + ItemProto.powerGenIndex2Id.Length + " 耗电索引=" + ItemProto.powerConIndex2Id.Length + " 含本mod=" + System.Array.IndexOf(ItemProto.powerGenIndex2Id, 8000));
            } catch (Exception e) { Plugin.Log.LogWarning("补 InitPowerFacilityIndices 失败: " + e.Message); }
            Plugin.Log.LogInfo("mod proto 预加载完成");
        }

        /// <summary>
        /// 以蓄电器(2206)所在页作为建造栏位区：在该页找空槽，找不到锚点或槽位全满时退回 607。
        /// </summary>
        internal static void ResolveBuildIndex(ItemProto item) {
            if (item == null) return;
            ItemProto anchor = null;
            try { anchor = LDB.items != null ? LDB.items.Select(2206) : null; } catch { anchor = null; }
            // 锚点取不到就保持 607
            int page = anchor != null && anchor.BuildIndex > 0 ? anchor.BuildIndex / 100 : 0;
            if (page <= 0) {
                item.BuildIndex = 607;
                C.ResolvedBuildIndex = 607;
                Plugin.Log.LogWarning("建造栏：拿不到蓄电器锚点，退回写死的 BuildIndex=" + 607);
                return;
            }
            // 先用 10，再向两侧发散到 9、11、8、12……，避开其它物品占用的格子。
            int slot = -1;
            for (int i = 0; i < 18; i++) {
                // For i = 0..17 this yields 10, 9, 11, 8, 12, 7, 13, 6, 14, 5, 15, 4, 16, 3, 17,
                // 2, 18, 1. The range check drops 13 to 18, so every slot 1 to 12 is tried.
                int s = 10 + (i % 2 == 0 ? i / 2 : -(i + 1) / 2);
                // 3*4 caps slots at 12. Occupied ignores item 8000 itself, so the slot this item
                // already holds counts as free.
                if (s >= 1 && s <= 3*4 && !Occupied(page * 100 + s)) { slot = s; break; }
            }
            // Both fallbacks write 607 to the item and to C.ResolvedBuildIndex alike.
            if (slot < 0) {
                item.BuildIndex = 607;
                C.ResolvedBuildIndex = 607;
                Plugin.Log.LogWarning("建造栏：电力页 1~12 槽全被占，退回写死的 BuildIndex=" + 607);
                return;
            }
            // Example: page 6 with slot 10 free gives BuildIndex 610.
            item.BuildIndex = page * 100 + slot;
            C.ResolvedBuildIndex = item.BuildIndex;
            Plugin.Log.LogInfo("建造栏：电力页 = 第 " + page + " 页，槽位 = F" + slot + "（BuildIndex=" + item.BuildIndex + "，锚点蓄电器=" + anchor.BuildIndex + "）");
        }

        /// <summary>
        /// Gives an item's build-bar page as BuildIndex / 100. It gives 0 when the item is missing,
        /// has no BuildIndex, or the lookup throws.
        /// </summary>
        static int PageOf(int itemId) {
            try {
                ItemProto i = LDB.items != null ? LDB.items.Select(itemId) : null;
                if (i == null || i.BuildIndex <= 0) return 0;
                return i.BuildIndex / 100;
            } catch { return 0; }
        }

        /// <summary>
        /// Joins the indices marked true with commas for the log, and gives 无 when none is set.
        /// </summary>
        static string UsedSlots(bool[] used) {
            var sb = new System.Text.StringBuilder();
            for (int s = 0; s < used.Length; s++) {
                if (!used[s]) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(s);
            }
            return sb.Length > 0 ? sb.ToString() : "无";
        }

        /// <summary>
        /// 建造栏落位：按 10 → 9/11/8/12 → 7~1 的顺序在本页找一个没被其它物品占用的槽，
        /// 并把本 mod 物品写进 UIBuildMenu.protos 表里对应的位置。
        /// </summary>
        internal static void FinalizeBuildSlot() {
            var self = FindItem();
            if (self == null) return;
            var items = LDB.items;
            if (items == null || items.dataArray == null) return;
            // The page is taken from the accumulator (2206) first, then from item 2209, then from
            // this item's own current BuildIndex.
            int page = PageOf(2206);
            if (page <= 0) page = PageOf(2209);
            if (page <= 0) page = self.BuildIndex / 100;         // 实在没有锚点就用写死的值
            // Pages are limited to 1 to 15 (1500 / 100). Outside that range the page becomes
            // Max(1, Min(15, 6)), which is 6, the page of the 607 fallback.
            if (page <= 0 || page > 1500 / 100) page = System.Math.Max(1, System.Math.Min(1500 / 100, 607 / 100));

            // 取本页已登记的格子
            var by = new bool[12 + 1];
            // by has indices 0 to 12, so slot numbers index it directly; slot 0 is recorded but
            // never chosen. Example: items at 610 and 609 on page 6 mark by[10] and by[9], so the
            // search below picks 11.
            foreach (var it in items.dataArray) {
                if (it == null) continue;
                if (it.ID == 8000) continue;                  // 跳过自己，免得旧格子被当成已占用
                if (it.BuildIndex <= 0 || it.BuildIndex / 100 != page) continue;
                int s = it.BuildIndex % 100;
                if (s >= 0 && s < by.Length) by[s] = true;
            }

            int want = -1;
            // This is the same order as the search in ResolveBuildIndex once that loop's
            // out-of-range slots are dropped.
            foreach (int s in new[] { 10, 9, 11, 8, 12, 7, 6, 5, 4, 3, 2, 1 })
                if (s < by.Length && !by[s]) { want = s; break; }
            if (want < 0) want = 10;                                      // 整页都占满时退到 10 槽

            int target = page * 100 + want;
            // changed records whether this call moved the item. Together with _placed, it keeps
            // repeated calls from logging the same placement twice.
            bool changed = self.BuildIndex != target;
            self.BuildIndex = target;
            C.ResolvedBuildIndex = target;

            var protos = ProtosTable();
            if (protos == null) return;
            // Every cell holding item 8000 is cleared first, so a slot left over from an earlier
            // placement does not show the item twice.
            for (int a = 0; a < protos.GetLength(0); a++)
                for (int b = 0; b < protos.GetLength(1); b++) {
                    var p = protos[a, b];
                    if (p != null && p.ID == 8000) protos[a, b] = null;
                }
            // The write is skipped when the page or slot lies outside the table's bounds;
            // BuildIndex and C.ResolvedBuildIndex were already updated above.
            if (page < protos.GetLength(0) && want < protos.GetLength(1))
                protos[page, want] = self;

            // The table is rewritten on every call; only the log line is skipped when nothing
            // changed.
            if (!changed && _placed == target) return;
            _placed = target;

            Plugin.Log.LogInfo("建造栏落位：电力页 = 第 " + page + " 页，槽位 = F" + want
                               + "（BuildIndex=" + target + "，该页已用槽=" + UsedSlots(by) + "） 图标="
                               + (self.iconSprite != null ? "ok" : "缺失") + " 名称="
                               + (string.IsNullOrEmpty(self.name) ? "空" : self.name));
        }

        /// <summary>进存档后的两次延后落位（约 2 秒、再 6 秒后）。</summary>
        internal static void TickBuildSlot() {
            // Does nothing before PreloadAll has succeeded or after two attempts. Time.deltaTime
            // is summed on each call, so the delays assume one call per frame: the first attempt
            // waits 2 seconds, and the second waits 6 more after the timer resets.
            if (!_preloaded || _slotTries >= 2) return;
            _slotTimer += Time.deltaTime;
            if (_slotTimer < (_slotTries == 0 ? 2.0f : 6.0f)) return;
            _slotTimer = 0;
            _slotTries++;
            try { FinalizeBuildSlot(); } catch (Exception e) { Plugin.Log.LogWarning("建造栏：延时落位失败: " + e.Message); }
        }
        /// <summary>
        /// Last logged BuildIndex; it stays -1 until the first placement is logged.
        /// </summary>
        static int _placed = -1;
        /// <summary>
        /// Seconds since the last attempt; reset to 0 when an attempt runs.
        /// </summary>
        static float _slotTimer;
        /// <summary>
        /// Number of delayed attempts made so far, capped at 2 by TickBuildSlot.
        /// </summary>
        static int _slotTries;

        /// <summary>UIBuildMenu.protos 静态表（[页, 槽]）；反射取字段，失败退回 null。</summary>
        static readonly FieldInfo _protosField = AccessTools.Field(typeof(UIBuildMenu), "protos");
        /// <summary>
        /// protos is read as a static field with a null instance. A missing field or a different
        /// type yields null, and FinalizeBuildSlot then stops after setting BuildIndex.
        /// </summary>
        static ItemProto[,] ProtosTable() { try { return _protosField != null ? _protosField.GetValue(null) as ItemProto[,] : null; } catch { return null; } }

        /// <summary>
        /// True when any item other than 8000 has exactly this BuildIndex. False while the item
        /// table is not loaded.
        /// </summary>
        static bool Occupied(int buildIndex) {
            var items = LDB.items;
            if (items == null || items.dataArray == null) return false;
            foreach (var it in items.dataArray) {
                if (it != null && it.ID != 8000 && it.BuildIndex == buildIndex) return true;
            }
            return false;
        }
        /// <summary>
        /// Matches by reference, not by Equals, and gives 0 when the target is absent.
        /// </summary>
        static int IndexOf<T>(T[] arr, T target) where T : class {
            for (int i = 0; i < arr.Length; i++) if (ReferenceEquals(arr[i], target)) return i;
            return 0;
        }

        // ---------------------------------------------------------------- 本地化 / 图标

        static void RegisterStrings() {
            // Each call registers one key with English and Chinese text. The item and recipe keys
            // match the Name and Description strings set in RegisterAll.
            ProtoRegistry.RegisterString("EnergyHub.Item.Name", "Interstellar Energy Hub Tower", "星际能量枢纽塔");
            // The numbers are joined into the text when this runs: 10 items per second per link
            // and 10000 per slot. N0 formats the latter with the current culture's group
            // separator, for example 10,000.
            ProtoRegistry.RegisterString("EnergyHub.Item.Desc", "A megastructure that moves power between planets, and a giant accumulator.\nLevel up with the repeatable \"Pool Expansion\" node on the tech tree's Upgrade page (Graviton Matrices only). The level is save-wide, so a rebuilt tower keeps it.\nModes: Off / Battery only / Send / Receive. The last three charge from grid surplus (at most 90% of it) and discharge into a deficit; Battery only never transfers or consumes items.\nSend / Receive: a receiver must \"Connect\" to a sender in its panel, otherwise it gets nothing.\nSame star system: 1 GJ per item (Information Matrix). Cross-system: also 1 Space Warper + 1 Graviton Lens. The sender pays.\n+5% energy per item per level, at most " + 10 + " items/s per link. No items, no transfer; receivers need nothing.\nOne sender feeding several receivers splits output by demand; full pools get no share.\nPool: 100 GJ at level 1 up to 1 PJ, full charge / discharge in about 20 s, hard cap 50 TW.\nEight belt ports at the base feed the consumable slots, " + 10000.ToString("N0") + " per slot.",
                "可在星球之间输送能量的巨型建筑，同时是一台超大蓄电器。\n等级在「科技 → 升级」页研究「能量池扩容」提升（只耗引力矩阵）；等级是存档进度，拆建不丢。\n【模式】关机 / 仅蓄电 / 发送 / 接收。后三种会自动为电网充放（最多吃空闲电的 90%）；仅蓄电不传能、不耗料。\n【传能】接收端需在面板里「连接」一台发送端，没连上的收不到。\n同星系每个耗材换 1 GJ（信息矩阵）；跨星系再加 1 空间翘曲器 + 1 引力透镜，全由发送端提供。\n每级 +5%，每条链路每秒最多扣 "
                + 10 + " 个；缺料即停发，接收端不放任何物品。\n【分配】一台发送端挂多台接收端时按各自缺口分配，池满的不占份额。\n【池子】1 级 100 GJ → 满级 1 PJ，满池约 20 秒充放完，功率硬顶 50 TW。\n【接口】底座前后 8 个传送带接口，耗材直接送入，每格 " + 10000.ToString("N0") + " 个。");
            // 配方名称与描述
            ProtoRegistry.RegisterString("EnergyHub.Recipe.Name", "Interstellar Energy Hub Tower", "星际能量枢纽塔");
            ProtoRegistry.RegisterString("EnergyHub.Recipe.Desc", "Assemble an Interstellar Energy Hub from power exchangers, ray receivers, accumulators and processors.",
                "用能量枢纽、射线接收站、蓄电器与处理器组件组装一台星际能量枢纽塔。");
            // 科技节点名称/描述
            ProtoRegistry.RegisterString("EnergyHub.Tech.Name", "Interstellar Energy Hub Tower", "星际能量枢纽塔");
            // The 19 repeatable steps written here match the count used in the pool-tech text
            // below.
            ProtoRegistry.RegisterString("EnergyHub.Tech.Desc", "Engineers finally worked out how to fold a power grid through a warper lane. Unlocks the Interstellar Energy Hub: a glass prism tower that stores energy like a giant accumulator, beams it to another planet, and receives it on the other side.\nResearched with Information Matrices.",
                "把整座电网折叠进翘曲通道的第一次成功尝试。\n\n解锁「星际能量枢纽塔」的建造与手工组装：\n· 池子是一台超大容量蓄电器，发送 / 接收时自动为电网充放电（1 级 100 GJ，满级 1 PJ，功率随等级提升、硬顶 50 TW）；\n· 可在恒星系内 / 跨恒星系点对点输送能量，速率由能量池等级决定；\n· 接收端接入本地电网，把远方的电直接喂进工厂。\n\n研究消耗：信息矩阵。\n建造材料：能量枢纽 ×5、射线接收站 ×5、蓄电器 ×100、处理器组件 ×5。\n\n能量池扩容在「升级」页的「能量池扩容」节点上研究（可重复 " + 19 + " 次，只消耗引力矩阵）。");
            ProtoRegistry.RegisterString("EnergyHub.Tech.Conclusion", "Unlocks the Interstellar Energy Hub.",
                "解锁「星际能量枢纽塔」的建造与手工组装。");
            // 能量池扩容科技节点
            ProtoRegistry.RegisterString("EnergyHub.PoolTech.Name", "Pool Expansion", "能量池扩容");
            // The cost range and total come from C.PoolTechCostOf and C.TotalPoolTechCost at
            // registration time, so the text holds the values they return at that moment.
            ProtoRegistry.RegisterString("EnergyHub.PoolTech.Desc", "Reinforce the shell of the energy pool with graviton lattices: every step raises the capacity and the charge / discharge power of every Interstellar Energy Hub in this save. Repeatable " + 19 + " times (up to level " + 20 + "); each step costs "
                + C.PoolTechCostOf(1) + " → " + C.PoolTechCostOf(19) + " Graviton Matrices.",
                "用引力晶格加固能量池的外壳：每研究一次，本存档里**所有**星际能量枢纽塔的容量与充放功率一起提升。\n\n· 共可研究 " + 19 + " 次，能量池最高 " + 20 + " 级（100 GJ → 1 PJ，功率硬顶 50 TW）；\n· 每次消耗 "
                + C.PoolTechCostOf(1) + " → " + C.PoolTechCostOf(19) + " 个引力矩阵，合计 " + C.TotalPoolTechCost() + " 个；"
                + "\n· 等级是存档级研究进度：拆掉重建的塔自动就是当前等级，不用重新投入。");
            ProtoRegistry.RegisterString("EnergyHub.PoolTech.Conclusion", "All hubs gain one more pool level.",
                "本存档所有能量枢纽塔的能量池 +1 级。");
        }

        // ---------------------------------------------------------------- 配方原料解析

        /// <summary>按「库里的名字」解析原料，消除对原版 itemId 表的依赖（找不到的原料只从配方里去掉这一项，配方不会整条失效）。</summary>
        static void ResolveRecipeItems(RecipeProto recipe) {
            if (recipe == null) return;
            // want and wantCounts line up by index: the names in row w are tried together, and a
            // match takes wantCounts[w].
            string[][] want = new string[][] {
                new[] { "能量枢纽", "Energy Exchanger" },
                new[] { "射线接收站", "Ray Receiver" },
                new[] { "蓄电器", "Accumulator" },
                new[] { "处理器", "Processor", "处理器组件" },
            };
            int[] wantCounts = new int[] { 5, 5, 100, 5 };
            var ids = new List<int>(4);
            var counts = new List<int>(4);
            var log = new StringBuilder();
            // A missing input is dropped together with its count, so the rest stay aligned.
            // Example: if no Ray Receiver is found, Items become the exchanger, accumulator and
            // processor IDs, with counts 5, 100 and 5.
            for (int w = 0; w < want.Length; w++) {
                int id = FindItemByName(want[w]);
                if (id > 0) { ids.Add(id); counts.Add(wantCounts[w]); if (log.Length > 0) log.Append(" + "); log.Append(wantCounts[w]).Append('×').Append(Items.Name(id)).Append('#').Append(id); }
                else Plugin.Log.LogWarning("配方：找不到原料「" + want[w][0] + "」，已从配方里去掉这一项");
            }
            // Items and ItemCounts keep their placeholder values in this case.
            if (ids.Count == 0) { Plugin.Log.LogWarning("配方：一种原料都没解析到，保留占位配方（仍可合成，但原料不对）"); return; }
            recipe.Items = ids.ToArray();
            recipe.ItemCounts = counts.ToArray();
            Plugin.Log.LogInfo("配方原料: " + log);
        }

        /// <summary>在现役物品里按名字查 id：先全等（trim + 忽略大小写），再取含名字的最短项。0=没有。</summary>
        static int FindItemByName(string[] keys) {
            var items = LDB.items;
            if (items == null || items.dataArray == null) return 0;
            int best = 0, bestLen = int.MaxValue;
            foreach (var p in items.dataArray) {
                // Skips empty entries, IDs of 0 or less, the mod's own 8000, and IDs of 12000 and
                // above.
                if (p == null || p.ID <= 0 || p.ID == 8000 || p.ID >= 12000) continue;
                string s = p.Name;
                string sp = null; try { sp = p.name; } catch { }
                // An exact match on Name or name, trimmed and case-insensitive, returns at once,
                // so it beats any earlier partial match.
                for (int i = 0; i < keys.Length; i++) if (Eq(s, keys[i]) || Eq(sp, keys[i])) return p.ID;
                // A partial match keeps the candidate with the shortest Name, counting a null Name
                // as length 0; an equal length keeps the earlier item. Example: partial hits with
                // Name lengths 12 and then 9 leave the second.
                for (int i = 0; i < keys.Length; i++) if (Has(s, keys[i]) || Has(sp, keys[i])) {
                    // 近似命中：取名字最短的一项
                    int l = s != null ? s.Length : 0;
                    if (l >= bestLen) break; bestLen = l; best = p.ID;
                    break;
                }
            }
            // 0 when no item matched.
            return best;
        }
        /// <summary>
        /// Null or empty strings never match. Eq trims only the item's name, while Has looks for
        /// the key anywhere in the untrimmed name.
        /// </summary>
        static bool Eq(string s, string key) { return !string.IsNullOrEmpty(s) && string.Equals(s.Trim(), key, System.StringComparison.OrdinalIgnoreCase); }
        static bool Has(string s, string key) { return !string.IsNullOrEmpty(s) && s.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>模型表里按 ID 查模型。</summary>
        public static ModelProto FindModel() { return FindIn(LDB.models, p => p.ID == 666); }
        /// <summary>配方表里按 ID 查配方。</summary>
        public static RecipeProto FindRecipe() { return FindIn(LDB.recipes, p => p.ID == 300); }

        /// <summary>给物品补上图标（已有图标不覆盖）。</summary>
        public static void EnsureIcon() { ApplyIcon(FindItem()); }

        /// <summary>索引器取 Select(ID)，取不到再按 ID 线性兜底。</summary>
        public static ItemProto FindItem() {
            var items = LDB.items;
            if (items == null || items.dataArray == null) return null;
            ItemProto item = null;
            // Select can return null or throw; both cases fall through to a linear scan by ID.
            try { item = items.Select(8000); } catch { item = null; }
            if (item != null) return item;
            var arr = items.dataArray;
            for (int i = 0; i < arr.Length; i++) if (arr[i] != null && arr[i].ID == 8000) return arr[i];
            return null;
        }

        /// <summary>
        /// Field reference to ItemProto's private _iconSprite, so the icon is read and set directly
        /// on that field.
        /// </summary>
        static readonly AccessTools.FieldRef<ItemProto, Sprite> _iconRef = AccessTools.FieldRefAccess<ItemProto, Sprite>("_iconSprite");

        static void ApplyIcon(ItemProto item) {
            if (item == null || _iconRef == null) return;
            try {
                // An existing icon is never replaced.
                if (_iconRef(item) != null) return;
                // 兜底：画一个辉光圆环徽标。
                var tex = new Texture2D(80, 80, TextureFormat.ARGB32, false) { name = "energy-hub-icon" };
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                var bg = new Color(0.1f, 0.16f, 0.22f);
                var plate = new Color(0.2f, 0.32f, 0.42f);
                var glow = new Color(0.28f, 0.88f, 1f);
                var steel = new Color(0.82f, 0.88f, 0.94f);
                var px = new Color[80 * 80];
                for (int y = 0; y < 80; y++) for (int x = 0; x < 80; x++) {
                    // u and v map the pixel centre to -0.5..0.5, and r is its distance from the
                    // image centre. Example: pixel (40, 40) gives u = v = 0.00625 and r ≈ 0.0088.
                    float u = (x + 0.5f) / 80f - 0.5f, v = (y + 0.5f) / 80f - 0.5f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // The background shades from plate at the centre to bg where r reaches 0.625
                    // (1 / 1.6). The tests below overwrite it in order, so the outer rim drawn
                    // last wins over anything under it.
                    var c = Color.Lerp(bg, plate, Mathf.Clamp01(1f - r * 1.6f));
                    if (Mathf.Abs(u) < 0.055f && v > -0.34f && v < 0.30f) c = steel;      // 中杆
                    if (Mathf.Abs(u) < 0.26f && v > -0.44f && v <= -0.34f) c = steel * 0.86f; // 底座
                    // Only the ring above v = -0.14 is drawn. v grows with row y, and Unity
                    // texture row 0 is the bottom, so this is the upper part of the ring.
                    if (Mathf.Abs(r - 0.26f) < 0.022f && v > -0.14f) c = glow;            // 外环
                    float turn = Mathf.Sqrt(u * u + (v - 0.36f) * (v - 0.36f));
                    // Brightness rises from glow at radius 0.10 to white at the point (0, 0.36).
                    if (turn < 0.10f) c = Color.Lerp(glow, Color.white, 1f - turn / 0.10f); // 顶端光晕
                    if (r > 0.455f && r < 0.48f) c = new Color(0.3f, 0.55f, 0.7f);        // 外缘描边
                    // Alpha is forced to 1, so every pixel is opaque.
                    c.a = 1f;
                    px[y * 80 + x] = c;
                }
                // Apply(false, false) uploads the pixels without mipmaps and keeps the texture
                // readable.
                tex.SetPixels(px); tex.Apply(false, false);
                // The sprite covers the whole 80×80 texture, with a centred pivot and 100 pixels
                // per unit.
                var sprite = Sprite.Create(tex, new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                sprite.name = "energy-hub-icon";
                _icon = sprite;
                _iconRef(item) = sprite;
            } catch (Exception e) { Plugin.Log.LogWarning("生成图标失败（不影响功能）: " + e.Message); }
        }
        /// <summary>自生成图标缓存。</summary>
        static Sprite _icon;
    }
}
