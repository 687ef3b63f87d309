/*
 * Attaches the mod's prefab desc to model 666 and keeps modelArray large enough to index slot 666,
 * plus icon setup for item 8000. Ensure is the shared step: it runs after ModelProtoSet
 * deserialization, after model 666 preloads and before item 8000 preloads. The item prefix also
 * fills prefabDesc if it is still null, so the item sees it whichever preload ran first. The icon
 * is attached both before item 8000 preloads and before IconSet.Create.
 */
using System;
using HarmonyLib;

namespace EnergyHub
{
    /// <summary>ModelProto.Preload 之后给模型 666 挂上本 mod 的 prefabDesc，
    /// 并确保 modelArray 能容纳它。</summary>
    [HarmonyPatch(typeof(ModelProto), nameof(ModelProto.Preload))]
    internal static class Patch_ModelPreload
    {
        private static void Postfix(ModelProto __instance)
        {
            // Every other model preloads unchanged.
            if (__instance == null || __instance.ID != 666) return;
            try
            {
                PrefabDesc desc = HubPrefab.GetDesc();
                __instance.prefabDesc = desc;
                // meshBounds is copied only when the desc has a mesh; otherwise the old bounds
                // stay.
                if (desc != null && desc.mesh != null)
                    __instance.meshBounds = desc.mesh.bounds;
                Patch_ModelArray.Ensure();
            }
            catch (Exception e) { Plugin.Log.LogError("挂载 prefabDesc 失败: " + e); }
        }
    }

    /// <summary>兜底：modelArray 须容纳座次 666。</summary>
    [HarmonyPatch(typeof(ModelProtoSet), nameof(ModelProtoSet.OnAfterDeserialize))]
    internal static class Patch_ModelArray
    {
        /// <summary>
        /// Low priority runs this after higher-priority postfixes, so the array is checked after
        /// their changes.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix() => Ensure();

        public static void Ensure()
        {
            try
            {
                ModelProtoSet ms = LDB.models;
                if (ms == null || ms.dataArray == null) return;

                ModelProto model = null;
                ModelProto[] snapshot = ms.dataArray;
                // The model is found by ID in dataArray, because modelArray may not reach slot 666
                // yet.
                for (int i = 0; i < snapshot.Length; i++)
                {
                    if (snapshot[i] != null && snapshot[i].ID == 666) { model = snapshot[i]; break; }
                }
                // When no model 666 exists, the array is left as it is.
                if (model == null) return;

                ModelProto[] src = ms.modelArray;
                if (src == null || src.Length <= 666)
                {
                    // The new size is the larger of 667 and the old length plus 64: null gives
                    // 667, length 500 gives 667, and length 620 gives 684.
                    ModelProto[] na = new ModelProto[Math.Max(667, (src != null ? src.Length : 0) + 64)];
                    if (src != null) Array.Copy(src, na, src.Length);
                    ms.modelArray = na;
                    src = na;
                }
                // An entry already in slot 666 is never overwritten.
                if (src[666] == null) src[666] = model;
            }
            catch (Exception e) { Plugin.Log.LogWarning("修正 modelArray 失败: " + e.Message); return; }
        }
    }

    /// <summary>物品前置：撑 modelArray + 挂图标 + 预置 prefabDesc。</summary>
    [HarmonyPatch(typeof(ItemProto), nameof(ItemProto.Preload))]
    internal static class Patch_ItemPreload
    {
        private static void Prefix(ItemProto __instance)
        {
            if (__instance == null || __instance.ID != 8000) return;
            // Runs first so modelArray reaches slot 666 before the lookup below.
            Patch_ModelArray.Ensure();
            Protos.EnsureIcon();
            try
            {
                ModelProtoSet ms = LDB.models;
                if (ms != null && ms.modelArray != null && 666 < ms.modelArray.Length)
                {
                    ModelProto m = ms.modelArray[666];
                    // The desc is filled only when missing, keeping one that was already attached.
                    if (m != null && m.prefabDesc == null) m.prefabDesc = HubPrefab.GetDesc();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("预置 prefabDesc 失败: " + e.Message); }
        }
    }

    /// <summary>图标集构建前再挂一次图标。</summary>
    [HarmonyPatch(typeof(IconSet), nameof(IconSet.Create))]
    internal static class Patch_IconSet
    {
        /// <summary>
        /// Exceptions are logged and swallowed so IconSet.Create still runs.
        /// </summary>
        private static void Prefix() { try { Protos.EnsureIcon(); } catch (Exception e) { Plugin.Log.LogWarning("图标图集前挂图标失败: " + e.Message); } }
    }
}
