/*
 * Rewrites the model index of loaded hub records to 700. After an EntityData is read from a save,
 * or a BlueprintBuilding from a blueprint, any record with proto or item id 8000 and a different
 * model index is set to 700, and the matching counter goes up. Report logs each non-zero count and
 * resets both, so every report covers only the fixes since the last one.
 */
using System;
using HarmonyLib;

namespace EnergyHub
{
    // 模型id迁移
    internal static class ModelMigrate
    {
        private static int _entityFixed;
        private static int _blueprintFixed;

        internal static void Report()
        {
            if (_entityFixed > 0)
            {
                Plugin.Log.LogInfo("模型 id 迁移：存档里 " + _entityFixed + " 台旧枢纽（模型 " + C.LegacyModelId + " → " + C.ModelId + "）已修正");
            }
            if (_blueprintFixed > 0)
            {
                Plugin.Log.LogInfo("模型 id 迁移：蓝图里 " + _blueprintFixed + " 个旧枢纽（模型 " + C.LegacyModelId + " → " + C.ModelId + "）已修正");
            }
            _entityFixed = 0;
            _blueprintFixed = 0;
        }

        [HarmonyPatch(typeof(EntityData), nameof(EntityData.Import), new Type[] { typeof(System.IO.Stream), typeof(System.IO.BinaryReader) })]
        internal static class Patch_EntityModelMigrate
        {
            // The ref parameter lets the postfix write to the imported record itself rather than
            // to a copy.
            private static void Postfix(ref EntityData __instance)
            {
                try
                {
                    if (__instance.protoId != C.ItemId) { return; }
                    if (__instance.modelIndex == C.ModelId) { return; }
                    __instance.modelIndex = C.ModelId;
                    _entityFixed++;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("模型 id 迁移（实体）失败: " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(BlueprintBuilding), nameof(BlueprintBuilding.Import))]
        internal static class Patch_BlueprintModelMigrate
        {
            private static void Postfix(BlueprintBuilding __instance)
            {
                try
                {
                    if (__instance == null || __instance.itemId != C.ItemId) { return; }
                    // Records already at 700 are left alone and not counted.
                    if (__instance.modelIndex == C.ModelId) { return; }
                    __instance.modelIndex = C.ModelId;
                    _blueprintFixed++;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("模型 id 迁移（蓝图）失败: " + ex.Message); }
            }
        }
    }
}
