/*
 * Defines, registers and late-loads a buildable item with ID 8000, its model (ID 666) and its
 * hand-craftable recipe (ID 300). RegisterAll queues the three protos with LDBTool and registers
 * their display strings. PreloadAll then runs once, after LDB's item, model and recipe tables
 * exist. It resolves the recipe's real ingredients by name, lays out the tech node, preloads the
 * protos by hand and reruns the static index builders that include them. An item icon is drawn in
 * code and written into ItemProto's private sprite field through a Harmony field reference.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using CommonAPI.Systems;
using UnityEngine;
using HarmonyLib;
using xiaoye97;

namespace EnergyHub
{
    internal static partial class Protos
    {
        /// <summary>
        /// Becomes true only at the end of RegisterAll, so a second call queues nothing.
        /// </summary>
        public static bool Registered { get; private set; }

        // ---------- 注册 ----------
        public static void RegisterAll()
        {
            // Guard against queuing the same IDs twice if RegisterAll is called again.
            if (Registered) return;

            // 字符串先登记
            RegisterStrings();

            // ① ModelProto 666
            var model = new ModelProto();
            model.ID = 666; model.Name = "8000"; model.SID = ""; model.sid = "";
            model.OverrideName = ""; model.ObjectType = EObjectType.Entity;
            model.RendererType = 0; model.RotSymmetry = 4;
            model.HpMax = 80000; model.HpUpgrade = 0; model.HpRecover = 0;
            model.RuinType = ERuinType.None; model.RuinId = 0; model.RuinCount = 0; model.RuinLifeTime = 0;
            model.PrefabPath = "";
            // PreAddProto only queues the proto for LDBTool; PreloadAll later finds it again by ID
            // 666 through FindModel.
            LDBTool.PreAddProto(model);

            // ② ItemProto 8000
            var item = new ItemProto();
            item.ID = 8000; item.Name = "EnergyHub.Item.Name"; item.SID = "";
            item.Type = EItemType.Logistics; item.SubID = 0;
            item.StackSize = 20; item.Grade = 0; item.Upgrades = new int[0];
            item.IsEntity = true; item.CanBuild = true; item.BuildInGas = false;
            // ModelIndex 666 ties this item to the ModelProto queued just above.
            item.ModelIndex = 666; item.ModelCount = 1; item.HpMax = 3000;
            item.IconPath = "";
            item.Description = "EnergyHub.Item.Desc";
            item.GridIndex = 2114;
            item.BuildIndex = 607;
            item.BuildMode = 1;
            // UnlockKey starts at 0; PreloadAll changes it to -1 if the tech node was laid out but
            // failed its check.
            item.UnlockKey = 0;
            item.PreTechOverride = 0;
            item.DescFields = new int[0];
            // Tries to attach the icon now. PreloadAll calls ApplyIcon again, which returns at
            // once if a sprite is already set.
            ApplyIcon(item);
            LDBTool.PreAddProto(item);

            // ③ Recipe 300，Handcraft=true 才能手工合成
            var recipe = new RecipeProto();
            recipe.ID = 300; recipe.Name = "EnergyHub.Recipe.Name"; recipe.SID = "";
            // 占位原料，PreloadAll 里再按名称解析成真正的原料
            recipe.Type = ERecipeType.Assemble; recipe.TimeSpend = 300;
            // Each position pairs with ItemCounts by index, and the counts 5, 5, 100, 5 match the
            // counts array in ResolveRecipeItems.
            recipe.Items = new[] { 2206, 2206, 2206, 2206 };
            recipe.ItemCounts = new[] { 5, 5, 100, 5 };
            // Results 8000 makes the recipe produce the item queued above, one per craft.
            recipe.Results = new[] { 8000 };
            recipe.ResultCounts = new[] { 1 };
            recipe.GridIndex = 2114;
            recipe.Handcraft = true; recipe.Explicit = true;
            recipe.Description = "EnergyHub.Recipe.Desc";
            recipe.IconPath = ""; recipe.IconTag = "";
            recipe.NonProductive = false;
            LDBTool.PreAddProto(recipe);

            Registered = true;
            Plugin.Log.LogInfo("proto 注册完成: model=" + 666 + " item=" + 8000 + " recipe=" + 300 + " buildIndex=" + 607);
        }

        // ---------- 预加载：只补做一次 ----------
        private static bool _preloaded;
        /// <summary>
        /// Lets callers check whether PreloadAll has already done its one-time work.
        /// </summary>
        public static bool IsPreloaded { get { return _preloaded; } }

        /// <summary>
        /// Call it repeatedly (for example, on each frame or load event) until the LDB tables are
        /// ready. Every step after the flag is set is wrapped separately, so one failing Preload or
        /// Init call is logged and the remaining steps still run.
        /// </summary>
        public static void PreloadAll()
        {
            if (_preloaded) return;
            var items = LDB.items;
            var models = LDB.models;
            var recipes = LDB.recipes;
            // Returns without setting _preloaded, so a later call can try again once all three
            // tables and their data arrays are populated.
            if (items == null || items.dataArray == null || models == null || models.dataArray == null ||
                recipes == null || recipes.dataArray == null) return;
            var model = FindModel();
            if (model == null) return;

            // Because the flag is set before the work starts, an exception in a later step is not
            // retried on the next call.
            _preloaded = true;                       // 先置位，保证只补做一次
            Plugin.Log.LogInfo("开始预加载 mod proto…");

            // Ensure is called both before and after model.Preload, bracketing the model's own
            // preload.
            Patch_ModelArray.Ensure();
            try { model.Preload(); } catch (Exception e) { Plugin.Log.LogError("ModelProto.Preload 失败: " + e); }
            Patch_ModelArray.Ensure();

            // 配方：按名称解析原料
            var recipe = FindRecipe();
            // The ingredients are resolved before recipe.Preload and InitRecipeItems below, so
            // those run on the final ingredient list; a null recipe is ignored inside.
            ResolveRecipeItems(recipe);

            // 科技节点：布置 + 校验
            try { Tech.Layout(); } catch (Exception e) { Plugin.Log.LogWarning("科技节点布置失败: " + e); }
            // Only acts when layout actually happened and reported not ok. The -1 key matches the
            // log message, which says the item falls back to always unlocked.
            if (Tech.LaidOut && !Tech.Ok)
            {
                var bad = FindItem();
                if (bad != null) bad.UnlockKey = -1;
                Plugin.Log.LogWarning("科技节点不可用：已把星际能量枢纽塔改回「永远解锁」");
            }

            // 道具：安装图标 + 手动补做 Preload
            var item = FindItem();
            if (item != null)
            {
                ApplyIcon(item);
                try
                {
                    // The index is the item's position in dataArray, found by reference; if it is
                    // not found, IndexOf returns 0.
                    item.Preload(IndexOf(items.dataArray, item));
                    Plugin.Log.LogInfo("ItemProto 预加载完成: index=" + item.index + " prefabDesc=" + (item.prefabDesc != null ? "ok" : "null"));
                }
                catch (Exception e) { Plugin.Log.LogError("ItemProto.Preload 失败: " + e); }
            }
            if (recipe != null)
            {
                try { recipe.Preload(IndexOf(recipes.dataArray, recipe)); }
                catch (Exception e) { Plugin.Log.LogError("RecipeProto.Preload 失败: " + e); }
            }
            // 补跑静态初始化：配方执行数据、模型索引表
            try { RecipeProto.InitRecipeItems(); Plugin.Log.LogInfo("已补跑 InitRecipeItems: 配方执行数据=" + (RecipeProto.recipeExecuteData != null ? RecipeProto.recipeExecuteData.Count : 0) + " 含本mod=" + (RecipeProto.recipeExecuteData != null && RecipeProto.recipeExecuteData.ContainsKey(300))); }
            catch (Exception e) { Plugin.Log.LogWarning("补跑 InitRecipeItems 失败: " + e.Message); }
            // These model tables are rebuilt after model 666 has been preloaded, so the rebuild
            // can include it.
            try { ModelProto.InitMaxModelIndex(); ModelProto.InitModelIndices(); ModelProto.InitModelOrders(); }
            catch (Exception e) { Plugin.Log.LogWarning("补 InitModel* 失败: " + e.Message); }

            // 补跑发电/耗电设施索引表
            try
            {
                // The log shows the table lengths and Array.IndexOf of 8000 in the generation
                // table. A value of -1 means this item is not among the power generators.
                ItemProto.InitPowerFacilityIndices();
                Plugin.Log.LogInfo("已补跑 InitPowerFacilityIndices: 发电索引="
                    + ItemProto.powerGenIndex2Id.Length
                    + " 耗电索引=" + ItemProto.powerConIndex2Id.Length
                    + " 含本mod=" + Array.IndexOf(ItemProto.powerGenIndex2Id, 8000));
            }
            catch (Exception e) { Plugin.Log.LogWarning("补 InitPowerFacilityIndices 失败: " + e.Message); }

            Plugin.Log.LogInfo("mod proto 预加载完成");
        }

        /// <summary>
        /// Matches by reference identity rather than by ID. It returns 0 rather than -1 when the
        /// target is absent, so callers always get a usable index.
        /// </summary>
        private static int IndexOf<T>(T[] arr, T target) where T : class
        {
            for (int i = 0; i < arr.Length; i++) if (object.ReferenceEquals(arr[i], target)) return i;
            return 0;
        }

        /// <summary>
        /// Replaces the placeholder ingredients with real item IDs found by name, keeping each
        /// ingredient's count. An ingredient that cannot be found is dropped with a warning, so
        /// missing one ray receiver entry yields three ingredients with counts 5, 100, 5. If all
        /// four are missing, the placeholder arrays stay untouched.
        /// </summary>
        private static void ResolveRecipeItems(RecipeProto recipe)
        {
            if (recipe == null) return;
            // 配方原料按名称解析成库里的原版物品
            var names = new[] { new[] { "能量枢纽", "Energy Exchanger" },
                                new[] { "射线接收站", "Ray Receiver" },
                                new[] { "蓄电器", "Accumulator" },
                                new[] { "处理器", "Processor", "处理器组件" } };
            var counts = new[] { 5, 5, 100, 5 };
            var ids = new List<int>(4);
            var cnts = new List<int>(4);
            var sb = new StringBuilder();
            // names[k] and counts[k] share an index, so dropping a name also drops its count; the
            // lists stay parallel.
            for (int k = 0; k < names.Length; k++)
            {
                int id = FindItemByName(names[k]);
                if (id <= 0)
                {
                    Plugin.Log.LogWarning("配方：找不到原料「" + names[k][0] + "」，已从配方里去掉这一项");
                    continue;
                }
                ids.Add(id); cnts.Add(counts[k]);
                if (sb.Length > 0) sb.Append(" + ");
                // Builds the log text, for example "5×<name>#<id> + 100×<name>#<id>".
                sb.Append(counts[k]).Append('×').Append(Items.Name(id)).Append('#').Append(id);
            }
            if (ids.Count == 0)
            {
                Plugin.Log.LogWarning("配方：一种原料都没解析到，保留占位配方（仍可合成，但原料不对）");
                return;
            }
            recipe.Items = ids.ToArray(); recipe.ItemCounts = cnts.ToArray();
            Plugin.Log.LogInfo("配方原料: " + sb);
        }

        /// <summary>
        /// Searches LDB items for any of the given keys, checked against both the display Name and
        /// the internal name. An exact case-insensitive match returns immediately. Otherwise the
        /// item whose display Name contains a key and is shortest wins, with ties kept by the
        /// earlier item. Returns 0 when nothing matches or the table is not loaded.
        /// </summary>
        private static int FindItemByName(string[] keys)
        {
            var items = LDB.items;
            if (items == null || items.dataArray == null) return 0;
            int bestId = 0, bestLen = int.MaxValue;
            foreach (var it in items.dataArray)
            {
                // Skips IDs that are zero or below, this item's own ID 8000, and everything from
                // 12000 up, so the search only sees items below that range.
                if (it == null || it.ID <= 0 || it.ID == 8000 || it.ID >= 12000) continue; // 跳过本 mod
                string nm = it.Name;
                // If reading the internal name throws, key stays null and only the display Name is
                // checked.
                string key = null; try { key = it.name; } catch { }
                for (int k = 0; k < keys.Length; k++)
                {
                    if (Eq(nm, keys[k]) || Eq(key, keys[k])) return it.ID; // 精确匹配当场返回
                }
                for (int k = 0; k < keys.Length; k++)
                {
                    if (Has(nm, keys[k]) || Has(key, keys[k]))
                    {
                        // Length is taken from the display Name even when the match came from the
                        // internal name; a null Name counts as length 0 and so beats any later
                        // candidate.
                        int len = nm != null ? nm.Length : 0;
                        // A candidate that is not strictly shorter is rejected. The break then
                        // moves on to the next item without trying its other keys.
                        if (len >= bestLen) break;
                        bestLen = len; bestId = it.ID;
                        break;
                    }
                }
            }
            return bestId;
        }

        /// <summary>
        /// Only the candidate is trimmed; keys are compared as given, ignoring case. Null or empty
        /// candidates never match.
        /// </summary>
        private static bool Eq(string s, string key) { return !string.IsNullOrEmpty(s) && string.Equals(s.Trim(), key, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Case-insensitive substring test, for example "Processor" is found in "processor
        /// component".
        /// </summary>
        private static bool Has(string s, string key) { return !string.IsNullOrEmpty(s) && s.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0; }

        public static ModelProto FindModel()
        {
            // Looks up the model queued in RegisterAll by its ID, 666.
            return FindIn(LDB.models, p => p.ID == 666);
        }
        public static RecipeProto FindRecipe()
        {
            // Looks up the recipe queued in RegisterAll by its ID, 300.
            return FindIn(LDB.recipes, p => p.ID == 300);
        }
        /// <summary>保底：把图标写到道具原型上，否则背包里只有文字没有图标</summary>
        public static void EnsureIcon()
        {
            // Safe to call repeatedly: ApplyIcon ignores a null item and never overwrites an
            // existing sprite.
            var item = FindItem();
            ApplyIcon(item);
        }
        public static ItemProto FindItem()
        {
            var t = LDB.items;
            if (t == null || t.dataArray == null) return null;
            ItemProto it = null;
            // Select is tried first; if it throws or returns null, a linear scan of dataArray by
            // ID is the fallback.
            try { it = t.Select(8000); } catch { it = null; }
            if (it != null) return it;
            var arr = t.dataArray;
            for (int i = 0; i < arr.Length; i++) if (arr[i] != null && arr[i].ID == 8000) return arr[i];
            return null;
        }

        // ---------- 代码绘制图标，不需要任何外部资产 ----------
        private static readonly AccessTools.FieldRef<ItemProto, Sprite> _iconRef =
            AccessTools.FieldRefAccess<ItemProto, Sprite>("_iconSprite");
        /// <summary>
        /// Holds the most recently generated sprite.
        /// </summary>
        private static Sprite _icon;

        /// <summary>
        /// Draws an 80×80 icon pixel by pixel, with no asset file needed, and stores it in the
        /// item's private _iconSprite field. Any exception is logged as a warning and the item
        /// keeps no icon.
        /// </summary>
        private static void ApplyIcon(ItemProto item)
        {
            if (item == null || _iconRef == null) return;
            try
            {
                // An icon already present, from an earlier call or from elsewhere, is kept.
                if (_iconRef(item) != null) return; // 已经有图标就不覆盖
                var tex = new Texture2D(80, 80, TextureFormat.ARGB32, false);
                tex.name = "energy-hub-icon";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                var body  = new Color(0.10f, 0.16f, 0.22f);
                var body2 = new Color(0.20f, 0.32f, 0.42f);
                var ring  = new Color(0.28f, 0.88f, 1.00f);
                var tower = new Color(0.82f, 0.88f, 0.94f);
                var cols = new Color[80 * 80];
                for (int y = 0; y < 80; y++)
                for (int x = 0; x < 80; x++)
                {
                    // Pixel centres map to coordinates from -0.5 to 0.5 around the middle. For
                    // example, x=40, y=40 gives nx = ny = 0.00625 and r ≈ 0.0088. Later rules
                    // overwrite earlier ones, so that centre pixel ends up in the tower colour.
                    float nx = (x + 0.5f) / 80f - 0.5f, ny = (y + 0.5f) / 80f - 0.5f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // The background shades from body at the edge toward body2 at the centre; the
                    // blend factor reaches 0 at r = 0.625, beyond the corners' 0.707... wait
                    Color c = Color.Lerp(body, body2, Mathf.Clamp01(1f - r * 1.6f));
                    // 天线柱
                    if (Mathf.Abs(nx) < 0.055f && ny > -0.34f && ny < 0.30f) c = tower;
                    // 底座
                    if (Mathf.Abs(nx) < 0.26f && ny > -0.44f && ny <= -0.34f) c = tower * 0.86f;
                    // 光环
                    if (Mathf.Abs(r - 0.26f) < 0.022f && ny > -0.14f) c = ring;
                    // 顶光
                    float hd = Mathf.Sqrt(nx * nx + (ny - 0.36f) * (ny - 0.36f));
                    // A glow disc of radius 0.10 centred at ny = 0.36, since Unity texture rows
                    // run bottom-up and ny > 0 is the top. It is white at its centre and fades to
                    // the ring colour at its rim.
                    if (hd < 0.10f) c = Color.Lerp(ring, Color.white, 1f - hd / 0.10f);
                    // 外缘描边
                    if (r > 0.455f && r < 0.48f) c = new Color(0.30f, 0.55f, 0.70f);
                    // Alpha is forced to 1 after all overrides, so the icon is fully opaque,
                    // including the corners outside the outline.
                    c.a = 1f; cols[y * 80 + x] = c;
                }
                // SetPixels reads the array row by row from the bottom, which matches the y * 80 +
                // x indexing.
                tex.SetPixels(cols);
                tex.Apply(false, false);
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                var sp = Sprite.Create(tex, new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                sp.name = "energy-hub-icon";
                _icon = sp;
                _iconRef(item) = sp;
            }
            catch (Exception e) { Plugin.Log.LogWarning("生成图标失败（不影响功能）: " + e.Message); }
        }

        // ---------- 字符串（CommonAPI ProtoRegistry，中/英各一份）----------
        private static void RegisterStrings()
        {
            ProtoRegistry.RegisterString("EnergyHub.Item.Name", "Interstellar Energy Hub Tower", "星际能量枢纽塔");
            // The C.UpgradeCostOf and C.UpgradeMatCostOf values for levels 1 and 17 are
            // concatenated into the text once, at registration time. A later change to them does
            // not update these strings.
            ProtoRegistry.RegisterString("EnergyHub.Item.Desc",
                "A megastructure that moves power between planets and doubles as a giant accumulator.\n" +
                "Unlocked by the Interstellar Energy Hub research node right after Information Matrix (researched with Information Matrices).\n" +
                "Modes: Idle, Send, Receive — in Send/Receive modes the pool also works as a large accumulator, charging on grid surplus and discharging on shortage automatically.\n" +
                "Receivers connect to a sending unit directly; transfers consume Information Matrices (Space Warpers + Graviton Lenses across star systems).\n" +
                "One sender can feed several receivers: output is split by what each receiver can actually absorb, so a full pool gets nothing and idle share is re-handed.\n" +
                "Drop Proliferator Mk.III into the boost slot to double the interstellar transfer rate.\n" +
                "The internal pool grows from 100 GJ to 1 PJ over 20 levels; the material cost steps up every 4 levels (" + C.UpgradeCostOf(1) + " Accumulators + " + C.UpgradeMatCostOf(1) + " Graviton Matrices at levels 1-4, up to " + C.UpgradeCostOf(17) + " + " + C.UpgradeMatCostOf(17) + " at the top tier, both required). Items fed by belt are accumulated into an upgrade pool, so no single delivery has to cover a whole level. Charge / discharge power grows with the level, capped at 50 TW.\n" +
                "Eight belt ports at the base (4 front + 4 back) feed the consumable slots.",
                "可在星球之间直接输送能量的巨型建筑，同时也能当一台超大容量的蓄电器使用。\n" +
                "在科技树「能量枢纽」科技（解锁能量枢纽建筑那条）右下方一格解锁「星际能量枢纽塔」，节点挂在卫星配电系统正下方（研究需消耗信息矩阵）；找不到该节点时退回「信息矩阵」后面。解锁后才能制造与建造。\n" +
                "\n" +
                "【三种工作模式】\n" +
                "· 待机：能量池保持当前电量，不参与电网充放，也不参与星际传输；\n" +
                "· 发送：从本地电网抽电存进池子，等接收端「连接」之后把能量发出去；\n" +
                "· 接收：连上一台发送终端后接收能量，并注入本星球电网。\n" +
                "\n" +
                "【内置蓄电器】发送 / 接收模式下，能量池同时是一台超大蓄电器：\n" +
                "电网有余电时自动充电，电网缺电时自动放电，全程自动切换、无需操作。\n" +
                "\n" +
                "【点对点传输】接收端在自己的面板里点「连接」选定一台发送终端，只有真正连上的接收端才会收到能量（不会串到同星球的别的枢纽上）。\n" +
                "同一恒星系内每 200 MJ 消耗 1 个「信息矩阵」；跨恒星系还要额外消耗「空间翘曲器 + 引力透镜」，都由发送端提供。\n" +
                "\n" +
                "【按需自动分配】一台发送端挂多台接收端时，按每台「现在能吃多少」分配：池子已满的端不再占份额，被在途账本或耗材卡住的份额会自动转给还有空间的端。\n" +
                "\n" +
                "【传输提速】卡槽里放「三级增产剂 Mk.III」，星际传输速率 ×2，提速期间每秒消耗 1 个，取完自动回到普通速率。\n" +
                "\n" +
                "【能量池升级】卡槽里放入「蓄电器」与「引力矩阵」，共 " + 20 +
                " 级，材料按阶梯递增：1~4 级每级 " + C.UpgradeCostOf(1) + " 蓄电器 + " + C.UpgradeMatCostOf(1) + " 引力矩阵，之后每 4 级抬高一次，最高一档 " + C.UpgradeCostOf(17) + " 蓄电器 + " + C.UpgradeMatCostOf(17) + " 引力矩阵（两种都要）。送进卡槽的材料会自动累积到升级进度池，不必一次凑齐，攒够再点升级。\n" +
                "1 级 100 GJ，容量逐级指数增长，满级 1 PJ；充/放功率随容量提升（满池约 20 秒充满），功率硬顶 50 TW。\n" +
                "\n" +
                "【传送带接口】底座前后各有 4 个接口（共 8 个进口），消耗品可以直接用传送带送进来。");
            // The recipe name reuses the item's display text in both languages.
            ProtoRegistry.RegisterString("EnergyHub.Recipe.Name", "Interstellar Energy Hub Tower", "星际能量枢纽塔");
            ProtoRegistry.RegisterString("EnergyHub.Recipe.Desc", "Assemble an Interstellar Energy Hub from power exchangers, ray receivers, accumulators and processors.",
                "用能量枢纽、射线接收站、蓄电器与处理器组件组装一台星际能量枢纽塔。");

            // 科技节点文案
            ProtoRegistry.RegisterString("EnergyHub.Tech.Name", "Interstellar Energy Hub Tower", "星际能量枢纽塔");
            // The tech name, description and conclusion are registered here, but this file never
            // reads those keys.
            ProtoRegistry.RegisterString("EnergyHub.Tech.Desc",
                "Engineers finally worked out how to fold a power grid through a warper lane. Unlocks the Interstellar Energy Hub: a glass prism tower that stores energy like a giant accumulator, beams it to another planet, and receives it on the other side.\n" +
                "Researched with Information Matrices.",
                // 详细描述
                "把整座电网折叠进翘曲通道的第一次成功尝试。\n" +
                "\n" +
                "解锁「星际能量枢纽塔」的建造与手工组装：\n" +
                "· 池子是一台超大容量蓄电器，发送 / 接收时自动为电网充放电（1 级 100 GJ，满级 1 PJ，功率随等级提升、硬顶 50 TW）；\n" +
                "· 可在恒星系内 / 跨恒星系点对点输送能量，卡槽放三级增产剂可再提速 ×2；\n" +
                "· 接收端接入本地电网，把远方的电直接喂进工厂。\n" +
                "\n" +
                "研究消耗：信息矩阵。\n" +
                "建造材料：能量枢纽 ×5、射线接收站 ×5、蓄电器 ×100、处理器组件 ×5。");
            ProtoRegistry.RegisterString("EnergyHub.Tech.Conclusion",
                "Unlocks the Interstellar Energy Hub.",
                "解锁「星际能量枢纽塔」的建造与手工组装。");
        }
    }
}
