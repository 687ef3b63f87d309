/*
 * Harmony patches that keep the hub's model (ID 666) and item (ID 8000) usable and send the
 * player's interaction with the hub building to HubWindow. Several hooks at different load points
 * call Protos.PreloadAll, Protos.EnsureIcon and Patch_ModelArray.Ensure, so the model's prefabDesc
 * and its modelArray slot get set up whichever of these points runs first. When an entity of proto
 * 8000 is inspected, its powerExcId and storageId are zeroed around the original method, and then
 * HubWindow opens. The exchanger-window and belt-update hooks skip the original code only for this
 * building's exchanger. The remaining patches reattach the hub's animation pool after each power
 * tick and close the window on Escape.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace EnergyHub {
    // 模型/物品 proto 注册 + prefabDesc 挂载 + 图标已全部前置到
    // Protos.RegisterAll()。下面的补丁只作兜底。
    [HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
    [HarmonyAfter("me.xiaoye97.plugin.Dyson.LDBTool")]
    internal static class Patch_PostProtoPreload {
        /// <summary>
        /// Runs before the original method and after LDBTool's patches on it. Errors are logged and
        /// the original still runs.
        /// </summary>
        static void Prefix() { try { Protos.PreloadAll(); } catch (Exception e) { Plugin.Log.LogError("PreloadAll 异常: " + e); } }
    }

    /// <summary>
    /// A second preload point, run before a SkillSystem is constructed from a SpaceSector. It only
    /// logs a warning on failure.
    /// </summary>
    [HarmonyPatch(typeof(SkillSystem), MethodType.Constructor, new Type[] { typeof(SpaceSector) })]
    internal static class Patch_SkillSystemCtor {
        static void Prefix() { try { Protos.PreloadAll(); } catch (Exception e) { Plugin.Log.LogWarning("SkillSystem 兜底预加载异常: " + e.Message); } }
    }

    // 模型 666：modelArray 按 ID 索引，长度须覆盖 666 且该槽不能为 null。
    [HarmonyPatch(typeof(ModelProto), "Preload")]
    internal static class Patch_ModelPreload {
        static void Postfix(ModelProto __instance) {
            // Only the model with ID 666 is touched. Every other model leaves this postfix
            // unchanged.
            if (__instance == null || __instance.ID != 666) return;
            try {
                var desc = HubPrefab.GetDesc();
                __instance.prefabDesc = desc;
                // meshBounds is copied only when the descriptor has a mesh. Otherwise the proto
                // keeps whatever bounds it already had.
                if (desc != null && desc.mesh != null) __instance.meshBounds = desc.mesh.bounds;
                Patch_ModelArray.Ensure();
            } catch (Exception e) { Plugin.Log.LogError("挂载 prefabDesc 失败: " + e); }
        }
    }

    [HarmonyPatch(typeof(ModelProtoSet), "OnAfterDeserialize")]
    internal static class Patch_ModelArray {
        /// <summary>
        /// Low priority places this postfix after other postfixes on OnAfterDeserialize, so it sees
        /// modelArray as they left it.
        /// </summary>
        [HarmonyPriority(Priority.Low)]   // 靠后执行
        static void Postfix() { Ensure(); }

        /// <summary>
        /// Finds the model with ID 666 in dataArray and places it at modelArray[666], an array
        /// indexed by ID, growing the array first if it is too short.
        /// </summary>
        public static void Ensure() {
            try {
                var set = LDB.models;
                if (set == null || set.dataArray == null) return;

                ModelProto mine = null;
                var data = set.dataArray;
                for (int i = 0; i < data.Length; i++)
                    if (data[i] != null && data[i].ID == 666) { mine = data[i]; break; }
                if (mine == null) return;                   // dataArray 里没有 ID=666 的模型 → 不介入

                var arr = set.modelArray;                   // 原版数组，下标即 ID
                int fix = 667;
                if (arr == null || arr.Length < fix) {
                    // The new length is the larger of 667 and the old length plus 64. A 500-slot
                    // array becomes 667, a 620-slot array becomes 684, and a null array becomes
                    // 667.
                    var bigger = new ModelProto[Math.Max(fix, (arr != null ? arr.Length : 0) + 64)];
                    if (arr != null) Array.Copy(arr, bigger, arr.Length);
                    set.modelArray = bigger; arr = bigger;
                }
                // An occupied slot is left as it is, so a model already sitting at index 666 is
                // not replaced.
                if (arr[666] == null) arr[666] = mine;
            } catch (Exception e) { Plugin.Log.LogWarning("修正 modelArray 失败: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ItemProto), "Preload")]
    internal static class Patch_ItemPreload {
        static void Prefix(ItemProto __instance) {
            // Runs only for the item with ID 8000, before that item's original Preload, so the
            // model slot, icon and prefabDesc are set up first.
            if (__instance == null || __instance.ID != 8000) return;
            Patch_ModelArray.Ensure();
            Protos.EnsureIcon();
            try {
                // 模型槽缺 prefabDesc 时补上
                var set = LDB.models;
                // The bound check covers arrays that Ensure did not grow, such as when dataArray
                // holds no model with ID 666.
                if (set != null && set.modelArray != null && 666 < set.modelArray.Length) {
                    var m = set.modelArray[666];
                    if (m != null && m.prefabDesc == null) m.prefabDesc = HubPrefab.GetDesc();
                }
            } catch (Exception e) { Plugin.Log.LogWarning("预置 prefabDesc 失败: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(IconSet), "Create")]
    internal static class Patch_IconSet {
        // 赶在图标图集构建前挂上图标
        static void Prefix() { try { Protos.EnsureIcon(); } catch (Exception e) { Plugin.Log.LogWarning("图标图集前挂图标失败: " + e.Message); } }
    }

    [HarmonyPatch(typeof(UIGame), "OnPlayerInspecteeChange")]
    internal static class Patch_Inspectee {
        /// <summary>
        /// Mask state shared by Prefix, Postfix and Recover: the masked entity id and its saved
        /// powerExcId and storageId. _masked is true only between a successful mask and its
        /// restore.
        /// </summary>
        private static bool _masked;
        private static int _maskId, _saveExc, _saveStg;

        internal static PlanetFactory LocalFactory {
            get { var p = GameMain.mainPlayer; return p == null ? null : p.factory; }
        }

        /// <summary>
        /// Puts back a mask that Postfix did not undo. Called at the start of each Prefix and by
        /// Plugin.Update every frame. The flag is cleared first, so a failed restore is not
        /// retried, and nothing is written if the slot now holds a different entity.
        /// </summary>
        internal static void Recover() {
            if (!_masked) return;
            _masked = false;
            try {
                var factory = LocalFactory;
                if (factory == null || factory.entityPool == null || _maskId >= factory.entityPool.Length) return;
                if (factory.entityPool[_maskId].id != _maskId) return;   // 槽位被复用
                factory.entityPool[_maskId].powerExcId = _saveExc;
                factory.entityPool[_maskId].storageId = _saveStg;
                Plugin.Log.LogWarning("inspect 屏蔽未正常还原，已强制恢复 entityId=" + _maskId);
            } catch (Exception e) { Plugin.Log.LogWarning("恢复 entityPool 失败: " + e.Message); }
        }

        static void Prefix(UIGame __instance, EObjectType objType, int objId) {
            // A previous mask left unrestored (the original threw) is put back before a new one.
            Recover();
            try {
                // Only entities of proto 8000 in the local player's factory are masked. Any other
                // target reaches the original method unchanged.
                if (objType != EObjectType.Entity || objId <= 0) return;
                var factory = LocalFactory;
                if (factory == null || factory.entityPool == null || objId >= factory.entityPool.Length) return;
                var ed = factory.entityPool[objId];
                if (ed.id != objId || ed.protoId != 8000) return;
                _masked = true; _maskId = objId;
                _saveExc = ed.powerExcId; _saveStg = ed.storageId;
                // Zeroing both ids on the pool entry means the original method sees this entity
                // with a powerExcId and storageId of 0. Postfix writes the saved values back.
                if (_saveExc != 0) factory.entityPool[objId].powerExcId = 0;
                if (_saveStg != 0) factory.entityPool[objId].storageId = 0;
            } catch (Exception e) { Plugin.Log.LogWarning("inspect 前置屏蔽失败: " + e.Message); _masked = false; }
        }

        static void Postfix(UIGame __instance, EObjectType objType, int objId) {
            try {
                // ① 精确还原屏蔽
                if (_masked) {
                    // Cleared before restoring, so Recover will not write the same values a second
                    // time.
                    _masked = false;
                    var factory = LocalFactory;
                    if (factory != null && factory.entityPool != null
                        && _maskId < factory.entityPool.Length && factory.entityPool[_maskId].id == _maskId) {
                        factory.entityPool[_maskId].powerExcId = _saveExc;
                        factory.entityPool[_maskId].storageId = _saveStg;
                    }
                }
                // ② 正常打开我们自己的窗口
                if (objType != EObjectType.Entity || objId <= 0) { HubWindow.CloseIfOpen(); return; }
                var f = LocalFactory;
                if (f == null || f.entityPool == null || objId >= f.entityPool.Length) { HubWindow.CloseIfOpen(); return; }
                var ed = f.entityPool[objId];
                // For any target that is not a hub entity, in this check and the two before it,
                // HubWindow is closed if open, so it does not stay up while something else is
                // inspected.
                if (ed.id != objId || ed.protoId != 8000) { HubWindow.CloseIfOpen(); return; }
                // Vanilla function windows are shut before HubWindow opens for this entity id.
                __instance.ShutAllFunctionWindow();
                HubWindow.OpenWindow(ed.id);
            } catch (Exception e) { Plugin.Log.LogWarning("inspect hook 异常: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(UIGame), "OpenExchangerWindow")]
    internal static class Patch_NoVanillaExchangerWindow {
        /// <summary>
        /// Returning false skips the original OpenExchangerWindow only when the window's exchanger
        /// belongs to an entity of proto 8000. Every failed lookup and any exception return true,
        /// so the original runs.
        /// </summary>
        static bool Prefix(UIGame __instance) {
            try {
                var win = __instance.exchangerWindow;
                if (win == null) return true;
                int exId = win.exchangerId;
                var f = Patch_Inspectee.LocalFactory;
                // Follows exchangerId to its excPool entry, then to that entry's entityId, then to
                // the entity's protoId, checking each index against the range used here first.
                if (f == null || f.powerSystem == null || exId <= 0 || exId >= f.powerSystem.excPool.Length) return true;
                int ent = f.powerSystem.excPool[exId].entityId;
                if (ent <= 0 || ent >= f.entityPool.Length) return true;
                if (f.entityPool[ent].protoId != 8000) return true;
                Plugin.Log.LogInfo("拦截原版能量枢纽窗口（本建筑由专用窗口接管）");
                return false;
            } catch (Exception e) { Plugin.Log.LogWarning("拦截原版窗口失败: " + e.Message); return true; }
        }
    }

    // 本枢纽的能量交换机跳过原版传送带逻辑；其它交换机不受影响
    internal static class Patch_ExcBeltUpdate {
        /// <summary>
        /// This class has no HarmonyPatch attribute, so PatchAll does not pick it up. It is patched
        /// by hand from Plugin.Awake, and skipped with a warning if BeltUpdate cannot be found.
        /// </summary>
        public static void Apply(Harmony harmony) {
            try {
                MethodInfo bu = AccessTools.Method(typeof(PowerExchangerComponent), "BeltUpdate");
                if (bu == null) { Plugin.Log.LogWarning("找不到 PowerExchangerComponent.BeltUpdate，跳过接管"); return; }
                // Prefix 返回 false 时跳过原方法
                harmony.Patch(bu, prefix: new HarmonyMethod(typeof(Patch_ExcBeltUpdate), "Prefix"));
                Plugin.Log.LogInfo("已接管能量交换机的传送带逻辑");
            } catch (Exception e) { Plugin.Log.LogWarning("接管传送带逻辑失败（翘曲器可能被原版逻辑吞掉）: " + e.Message); }
        }

        // 只当 exc 主人是本枢纽时拦截；其它 exc 原样走原版逻辑
        static bool Prefix(ref PowerExchangerComponent __instance, PlanetFactory planetFactory) {
            // __instance is taken by ref to match the component struct. Returns false only when
            // the owning entity has proto 8000. A missing factory, an id out of range or any
            // exception returns true and runs the original.
            try {
                if (planetFactory == null || planetFactory.entityPool == null) return true;
                int ent = __instance.entityId;
                if (ent <= 0 || ent >= planetFactory.entityPool.Length) return true;
                if (planetFactory.entityPool[ent].protoId == 8000) return false;   // 跳过原版
            } catch { }
            return true;
        }
    }

    // 每个 GameTick 之后重新挂上本模组的动画池；优先级靠后，排在其它补丁之后。
    [HarmonyPatch(typeof(PowerSystem), "GameTick")]
    internal static class Patch_PinAnimPool {
        /// <summary>
        /// Low priority makes this run after other postfixes on GameTick. Exceptions are caught and
        /// dropped, so none escape from the power tick.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(PowerSystem __instance) { try { HubManager.PinAnimPool(__instance); } catch { } }
    }

    [HarmonyPatch(typeof(UIRoot), "_OnUpdate")]
    internal static class Patch_Escape {
        /// <summary>
        /// Checked after each UIRoot update. Escape closes HubWindow only while it is open, and
        /// errors are ignored.
        /// </summary>
        static void Postfix() {
            try {
                if (!HubWindow.IsOpen) return;
                if (Input.GetKeyDown(KeyCode.Escape)) HubWindow.CloseIfOpen();
            } catch { }
        }
    }
}
