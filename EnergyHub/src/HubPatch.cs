/*
 * Harmony patches that wire the custom building into the game. Several load points call
 * Protos.PreloadAll, Patch_ModelArray.Ensure or Protos.EnsureIcon, so that model 700 sits at slot
 * 700 of modelArray with its prefab and the item icon exists. Inspecting an entity with protoId
 * 8000 opens HubWindow instead of the stock panels, and the stock exchanger window and belt update
 * are bypassed for such entities. Two patches are applied by hand through Apply: a delivery panel
 * index repair and the belt update takeover. After each PowerSystem tick HubManager.PinAnimPool
 * runs, and Escape closes an open hub window.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EnergyHub
{
    // 物流清单索引兜底
    internal static class Patch_DeliveryPanelGuard
    {
        /// <summary>
        /// Patched by hand rather than by attribute, so a missing target method only logs a warning
        /// and leaves the other patches in place.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            try
            {
                var m = AccessTools.Method(typeof(UIPlayerDeliveryPanel), nameof(UIPlayerDeliveryPanel.OnDeliveryPackageSizeChanged));
                if (m == null) { Plugin.Log.LogWarning("找不到 UIPlayerDeliveryPanel.OnDeliveryPackageSizeChanged，跳过物流清单兜底"); return; }
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(Patch_DeliveryPanelGuard), nameof(Prefix)));
                Plugin.Log.LogInfo("已挂上物流清单索引兜底（联机/槽位 mod 改尺寸后不再越界）");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("挂物流清单兜底失败（不影响其它功能）: " + ex.Message); }
        }

        /// <summary>
        /// One-shot flag shared by the failure path and the rebuild log: only the first of either
        /// gets written, and later ones stay silent.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// Private panel field that is compared with the package's _pos2index array after the maps
        /// are rebuilt and reset to it when they differ; it is null if the field isn't found, which
        /// skips that step.
        /// </summary>
        private static readonly FieldInfo FIndexBox2Player = AccessTools.Field(typeof(UIPlayerDeliveryPanel), "_index_box2player");

        /// <summary>
        /// Runs before every size-change handler call, so the handler reads index maps that match
        /// the clamped size.
        /// </summary>
        private static void Prefix(UIPlayerDeliveryPanel __instance)
        {
            try { Repair(__instance); }
            catch (Exception ex)
            {
                if (!_logged) { _logged = true; Plugin.Log.LogWarning("物流清单索引修复失败（不影响其它功能）: " + ex.Message); }
            }
        }

        /// <summary>
        /// Clamps the package to at most 20 rows and 5 columns, and never to more rows than grids
        /// can hold in rows of 5. It then recomputes the maps whenever the package and its arrays
        /// exist. The stale flag only decides whether anything is logged.
        /// </summary>
        private static void Repair(UIPlayerDeliveryPanel panel)
        {
            DeliveryPackage p = panel != null ? panel.deliveryPackage : null;
            if (p == null || p.grids == null || p._pos2index == null) { return; }
            int rows = p.rowCount;
            int cols = p.colCount;
            if (rows > 20) { rows = 20; }
            if (cols > 5) { cols = 5; }
            if (rows < 0) { rows = 0; }
            if (cols < 0) { cols = 0; }
            int gridsLen = p.grids.Length;
            // With fewer than 5 grids no row cap from grids applies. Example: 42 grids give
            // maxRows 8, so a rowCount of 12 becomes 8.
            if (gridsLen >= 5)
            {
                int maxRows = gridsLen / 5;
                if (rows > maxRows) { rows = maxRows; }
            }
            bool stale = rows != p.rowCount || cols != p.colCount;
            if (!stale && rows > 0 && cols > 0)
            {
                int total = rows * cols;
                // Bounded by the array length so a short map is never read past its end.
                if (total > p._pos2index.Length) { total = p._pos2index.Length; }
                for (int i = 0; i < total; i++)
                {
                    // Expected layout: position i is in row i/cols, right-aligned in a 5-wide row.
                    // Example with cols 3: i=0 gives 5-3=2, i=2 gives 5-1=4, and i=3 gives 10-3=7.
                    // Any mismatch marks the maps stale.
                    int mapped = (i / cols + 1) * 5 - (cols - i % cols);
                    if (p._pos2index[i] != mapped) { stale = true; break; }
                }
            }
            p.rowCount = rows;
            p.colCount = cols;
            p.RecalcIndexMaps();
            // Keeps the panel's cached map pointing at the array that _pos2index holds after
            // RecalcIndexMaps; the reference comparison skips the reflective write when they
            // already match.
            if (FIndexBox2Player != null && FIndexBox2Player.GetValue(panel) != p._pos2index)
            {
                FIndexBox2Player.SetValue(panel, p._pos2index);
            }
            if (stale && !_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("物流清单索引已重建（" + rows + "×" + cols + "）：这是联机 / 槽位 mod 改尺寸后未重算映射的兼容修复");
            }
        }
    }

    /// <summary>
    /// Runs Protos.PreloadAll just before the load-work-ended callbacks fire. HarmonyAfter orders
    /// this prefix after LDBTool's patches on the same method.
    /// </summary>
    [HarmonyPatch(typeof(VFPreload), nameof(VFPreload.InvokeOnLoadWorkEnded))]
    [HarmonyAfter("me.xiaoye97.plugin.Dyson.LDBTool")]
    internal static class Patch_PostProtoPreload
    {
        private static void Prefix()
        {
            try { Protos.PreloadAll(); }
            catch (Exception ex) { Plugin.Log.LogError("PreloadAll 异常: " + ex); }
        }
    }

    [HarmonyPatch(typeof(SkillSystem), MethodType.Constructor, new Type[] { typeof(SpaceSector) })]
    internal static class Patch_SkillSystemCtor
    {
        // Calls PreloadAll again before any SkillSystem is constructed; on this path a failure is
        // only a warning.
        private static void Prefix()
        {
            try { Protos.PreloadAll(); }
            catch (Exception ex) { Plugin.Log.LogWarning("SkillSystem 兜底预加载异常: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(ModelProto), nameof(ModelProto.Preload))]
    internal static class Patch_ModelPreload
    {
        /// <summary>
        /// Acts only on model id 700, and when Protos.OurModel is known, any other proto carrying
        /// id 700 is left alone. It attaches the hub prefab descriptor, copies the mesh bounds when
        /// there is a mesh, and then re-checks the model array.
        /// </summary>
        private static void Postfix(ModelProto __instance)
        {
            if (__instance == null || __instance.ID != C.ModelId) { return; }
            if (Protos.OurModel != null && __instance != Protos.OurModel) { return; }
            try
            {
                PrefabDesc desc = HubPrefab.GetDesc();
                __instance.prefabDesc = desc;
                if (desc != null && desc.mesh != null) { __instance.meshBounds = desc.mesh.bounds; }
                Patch_ModelArray.Ensure();
            }
            catch (Exception ex) { Plugin.Log.LogError("挂载 prefabDesc 失败: " + ex); }
        }
    }

    [HarmonyPatch(typeof(ModelProtoSet), "OnAfterDeserialize")]
    internal static class Patch_ModelArray
    {
        /// <summary>
        /// Low priority places this postfix after higher-priority postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix()
        {
            Ensure();
        }

        /// <summary>
        /// Finds our model in dataArray, sets its id back to 700 if it differs, and rebuilds
        /// modelArray when slot 700 is missing or holds anything else. A call with everything
        /// already in place changes nothing.
        /// </summary>
        public static void Ensure()
        {
            try
            {
                ModelProtoSet set = LDB.models;
                if (set == null || set.dataArray == null) { return; }
                ModelProto mine = FindOurs(set.dataArray);
                if (mine == null) { return; }
                if (mine.ID != C.ModelId) { RepairId(set, mine); }
                if (set.modelArray == null || set.modelArray.Length < C.ModelId + 1 || set.modelArray[C.ModelId] != mine) { Rebuild(set, mine); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("修正 modelArray 失败: " + ex.Message); }
        }

        /// <summary>
        /// Prefers the exact OurModel instance if dataArray contains it; otherwise it takes the
        /// first non-null entry with id 700, and returns null if neither exists.
        /// </summary>
        private static ModelProto FindOurs(ModelProto[] data)
        {
            ModelProto by = Protos.OurModel;
            if (by != null)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] == by) { return by; }
                }
            }
            for (int j = 0; j < data.Length; j++)
            {
                if (data[j] != null && data[j].ID == C.ModelId) { return data[j]; }
            }
            return null;
        }

        private static void RepairId(ModelProtoSet set, ModelProto mine)
        {
            int was = mine.ID;
            mine.ID = C.ModelId;
            Plugin.Log.LogWarning("模型 id 被 LDBTool 的自定义 ID 配置改成了 " + was + "（应为 " + C.ModelId + "），已在运行时纠正并重建 modelArray。 彻底解决：把 BepInEx/config/LDBTool/LDBTool.CustomID.cfg 里 [Model] 段名称为 " + mine.Name + " 的旧值删掉（或改成 " + C.ModelId + "）。");
            Rebuild(set, mine);
        }

        /// <summary>
        /// Builds a new lookup indexed by id, sized to at least 701 and to 64 beyond dataArray's
        /// length (at least 1024 with Compat.BigMod). Entries with ids outside 1 to size-1 are
        /// dropped, and our model is written last so it holds slot 700. Example: 300 protos give
        /// max(701, 364) = 701 slots.
        /// </summary>
        private static void Rebuild(ModelProtoSet set, ModelProto mine)
        {
            ModelProto[] data = set.dataArray;
            int size = Math.Max(C.ModelId + 1, data.Length + 64);
            if (Compat.BigMod)
            {
                size = Math.Max(size, 1024);
            }
            ModelProto[] array = new ModelProto[size];
            for (int i = 0; i < data.Length; i++)
            {
                ModelProto p = data[i];
                if (p != null && p.ID > 0 && p.ID < size) { array[p.ID] = p; }
            }
            if (mine != null && C.ModelId < size) { array[C.ModelId] = mine; }
            set.modelArray = array;
        }
    }

    [HarmonyPatch(typeof(ItemProto), nameof(ItemProto.Preload))]
    internal static class Patch_ItemPreload
    {
        /// <summary>
        /// Before item 8000 preloads, makes sure its model slot and icon exist. If slot 700 still
        /// has no prefab descriptor, the hub descriptor is attached here.
        /// </summary>
        private static void Prefix(ItemProto __instance)
        {
            if (__instance == null || __instance.ID != C.ItemId) { return; }
            Patch_ModelArray.Ensure();
            Protos.EnsureIcon();
            try
            {
                ModelProtoSet set = LDB.models;
                if (set != null && set.modelArray != null && C.ModelId < set.modelArray.Length)
                {
                    ModelProto mp = set.modelArray[C.ModelId];
                    if (mp != null && mp.prefabDesc == null) { mp.prefabDesc = HubPrefab.GetDesc(); }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("预置 prefabDesc 失败: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(IconSet), nameof(IconSet.Create))]
    internal static class Patch_IconSet
    {
        private static void Prefix()
        {
            // Makes sure the icon is registered before IconSet.Create runs.
            try { Protos.EnsureIcon(); }
            catch (Exception ex) { Plugin.Log.LogWarning("图标图集前挂图标失败: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(UIGame), "OnPlayerInspecteeChange")]
    internal static class Patch_Inspectee
    {
        /// <summary>
        /// Factory of the local player; null when there is no main player or the player has no
        /// factory.
        /// </summary>
        internal static PlanetFactory LocalFactory
        {
            get
            {
                Player p = GameMain.mainPlayer;
                return p != null ? p.factory : null;
            }
        }

        /// <summary>
        /// State of a single masking: the entity whose powerExcId and storageId were zeroed, and
        /// the saved values to put back.
        /// </summary>
        private static bool _masked;
        private static int _maskId;
        private static int _saveExc;
        private static int _saveStg;

        /// <summary>
        /// Restores a masking that Postfix did not undo. It skips the write if the slot now holds a
        /// different entity id, so a reused slot is not overwritten.
        /// </summary>
        internal static void Recover()
        {
            if (!_masked) { return; }
            _masked = false;
            try
            {
                PlanetFactory f = LocalFactory;
                if (f == null || f.entityPool == null || _maskId >= f.entityPool.Length) { return; }
                if (f.entityPool[_maskId].id != _maskId) { return; }
                f.entityPool[_maskId].powerExcId = _saveExc;
                f.entityPool[_maskId].storageId = _saveStg;
                Plugin.Log.LogWarning("inspect 屏蔽未正常还原，已强制恢复 entityId=" + _maskId);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("恢复 entityPool 失败: " + ex.Message); }
        }

        /// <summary>
        /// Before the game handles the inspect change, a protoId-8000 entity has its exchanger and
        /// storage ids zeroed in entityPool, so the stock handler sees neither on it. The values
        /// are saved first, and only non-zero ids are cleared.
        /// </summary>
        private static void Prefix(UIGame __instance, EObjectType objType, int objId)
        {
            Recover();
            try
            {
                if (objType != EObjectType.Entity || objId <= 0) { return; }
                PlanetFactory f = LocalFactory;
                if (f == null || f.entityPool == null || objId >= f.entityPool.Length) { return; }
                EntityData ed = f.entityPool[objId];
                if (ed.id != objId || ed.protoId != C.ItemId) { return; }
                _masked = true;
                _maskId = objId;
                _saveExc = ed.powerExcId;
                _saveStg = ed.storageId;
                if (_saveExc != 0) { f.entityPool[objId].powerExcId = 0; }
                if (_saveStg != 0) { f.entityPool[objId].storageId = 0; }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("inspect 前置屏蔽失败: " + ex.Message);
                _masked = false;
            }
        }

        /// <summary>
        /// Puts the masked ids back first, then picks the window. Anything other than a
        /// protoId-8000 entity closes HubWindow; for a hub, every stock function window is shut and
        /// HubWindow opens for that entity.
        /// </summary>
        private static void Postfix(UIGame __instance, EObjectType objType, int objId)
        {
            try
            {
                if (_masked)
                {
                    _masked = false;
                    PlanetFactory f = LocalFactory;
                    if (f != null && f.entityPool != null && _maskId < f.entityPool.Length && f.entityPool[_maskId].id == _maskId)
                    {
                        f.entityPool[_maskId].powerExcId = _saveExc;
                        f.entityPool[_maskId].storageId = _saveStg;
                    }
                }
                if (objType != EObjectType.Entity || objId <= 0) { HubWindow.CloseIfOpen(); return; }
                PlanetFactory ff = LocalFactory;
                if (ff == null || ff.entityPool == null || objId >= ff.entityPool.Length) { HubWindow.CloseIfOpen(); return; }
                EntityData ed = ff.entityPool[objId];
                if (ed.id != objId || ed.protoId != C.ItemId) { HubWindow.CloseIfOpen(); return; }
                __instance.ShutAllFunctionWindow();
                HubWindow.OpenWindow(ed.id);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("inspect hook 异常: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(UIGame), "OpenExchangerWindow")]
    internal static class Patch_NoVanillaExchangerWindow
    {
        /// <summary>
        /// Cancels the stock exchanger window only when its exchanger belongs to a protoId-8000
        /// entity; any missing data or exception lets the original run.
        /// </summary>
        private static bool Prefix(UIGame __instance)
        {
            try
            {
                UIPowerExchangerWindow w = __instance.exchangerWindow;
                if (w == null) { return true; }
                int exId = w.exchangerId;
                PlanetFactory f = Patch_Inspectee.LocalFactory;
                if (f == null || f.powerSystem == null || exId <= 0 || exId >= f.powerSystem.excPool.Length) { return true; }
                // Maps the exchanger id back to its entity through excPool so the entity's proto
                // can be checked.
                int entityId = f.powerSystem.excPool[exId].entityId;
                if (entityId <= 0 || entityId >= f.entityPool.Length) { return true; }
                if (f.entityPool[entityId].protoId != C.ItemId) { return true; }
                Plugin.Log.LogInfo("拦截原版能量枢纽窗口（本建筑由专用窗口接管）");
                return false;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("拦截原版窗口失败: " + ex.Message); return true; }
        }
    }

    internal static class Patch_ExcBeltUpdate
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                var m = AccessTools.Method(typeof(PowerExchangerComponent), nameof(PowerExchangerComponent.BeltUpdate));
                if (m == null) { Plugin.Log.LogWarning("找不到 PowerExchangerComponent.BeltUpdate，跳过接管"); return; }
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(Patch_ExcBeltUpdate), nameof(Prefix)));
                Plugin.Log.LogInfo("已接管能量交换机的传送带逻辑");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("接管传送带逻辑失败（翘曲器可能被原版逻辑吞掉）: " + ex.Message); }
        }

        /// <summary>
        /// Returning false skips the stock belt update for protoId-8000 exchangers only. Every
        /// other exchanger, and any case where the entity can't be checked, keeps the stock logic.
        /// </summary>
        private static bool Prefix(ref PowerExchangerComponent __instance, PlanetFactory planetFactory)
        {
            try
            {
                if (planetFactory == null || planetFactory.entityPool == null) { return true; }
                int entityId = __instance.entityId;
                if (entityId <= 0 || entityId >= planetFactory.entityPool.Length) { return true; }
                if (planetFactory.entityPool[entityId].protoId == C.ItemId)
                {
                    return false;
                }
                return true;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(PowerSystem), nameof(PowerSystem.GameTick))]
    internal static class Patch_PinAnimPool
    {
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(PowerSystem __instance)
        {
            try { HubManager.PinAnimPool(__instance); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(UIRoot), "_OnUpdate")]
    internal static class Patch_Escape
    {
        private static void Postfix()
        {
            try
            {
                // Checked on every UI update; Escape closes the hub window only while it is open.
                if (!HubWindow.IsOpen) { return; }
                if (UnityEngine.Input.GetKeyDown(KeyCode.Escape)) { HubWindow.CloseIfOpen(); }
            }
            catch { }
        }
    }
}
