/*
 * Hooks the build menu's static load: first the build index is recomputed for the item from
 * Protos.FindItem, then Protos.FinalizeBuildSlot places it; failures are only logged.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using CommonAPI.Systems;

namespace EnergyHub
{
    [HarmonyPatch(typeof(UIBuildMenu), "StaticLoad")]
    internal static class Patch_BuildMenuStaticLoad
    {
        private static void Prefix()
        {
            try { Protos.ResolveBuildIndex(Protos.FindItem()); }
            catch (Exception ex) { Plugin.Log.LogWarning("建造栏：末尾重算 BuildIndex 失败: " + ex.Message); }
        }

        private static void Postfix()
        {
            try { Protos.FinalizeBuildSlot(); }
            catch (Exception ex) { Plugin.Log.LogWarning("建造栏：落位失败: " + ex.Message); }
        }
    }
}
