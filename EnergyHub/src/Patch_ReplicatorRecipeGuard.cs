/*
 * Before the replicator window handles a newly selected recipe, this code fills in missing recipe
 * data on the items that recipe uses, so the window does not hit null lists. The Harmony prefix
 * reads the private selected recipe through reflection. It passes the first two result ids and
 * every ingredient id to Ensure. Ensure rebuilds a null recipes list with the game's FindRecipes,
 * or swaps a null makes list for an empty one.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace EnergyHub
{
    // ---- 配方面板被 NRE 卡死兜底 ----
    //
    // UIReplicatorWindow.OnSelectedRecipeChange 在配方相关物品的 recipes / makes 为空时会抛 NRE。
    //
    // 兜底做两点，都不替游戏算，只补空壳：
    //  1) 配方产物（Results[0..1]）缺 recipes 时调用 FindRecipes 补建，缺 makes 时补成空表；
    //  2) 配方原料（Items）同样处理。
    [HarmonyPatch(typeof(UIReplicatorWindow), "OnSelectedRecipeChange")]
    internal static class Patch_ReplicatorRecipeGuard
    {
        static readonly FieldInfo SelectedField = AccessTools.Field(typeof(UIReplicatorWindow), "selectedRecipe");

        // 通过反射调用 ItemProto.FindRecipes 补建 recipes
        static readonly MethodInfo FindRecipes = AccessTools.Method(typeof(ItemProto), "FindRecipes");

        /// <summary>
        /// Prefix and Ensure share this flag, so after the first warning from either path, neither
        /// one logs again this session.
        /// </summary>
        static bool _warned;

        static void Prefix(UIReplicatorWindow __instance)
        {
            try
            {
                // If either reflection lookup failed when the class loaded, the guard does
                // nothing.
                if (SelectedField == null || FindRecipes == null) return;
                RecipeProto r = SelectedField.GetValue(__instance) as RecipeProto;
                if (r == null) return;

                int[] res = r.Results;
                // Only Results[0] and Results[1] are checked; a recipe with a single result checks
                // just that one.
                if (res != null)
                    for (int i = 0; i < res.Length && i < 2; i++)
                        Ensure(res[i]);

                int[] its = r.Items;
                if (its != null)
                    for (int i = 0; i < its.Length; i++)
                        Ensure(its[i]);
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("配方树兜底失败: " + e.Message);
                }
            }
        }

        static void Ensure(int itemId)
        {
            // Ids of zero or below count as empty slots.
            if (itemId <= 0) return;
            ItemProto it = LDB.items != null ? LDB.items.Select(itemId) : null;
            if (it == null) return;
            if (it.recipes == null)
            {
                // This call returns without looking at makes, so an item missing both lists only
                // gets its makes checked on a later selection.
                try { FindRecipes.Invoke(it, null); } catch { }
                return;
            }
            if (it.makes != null) return;
            it.makes = new System.Collections.Generic.List<RecipeProto>(4);
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning(
                    "物品「" + it.name + "#" + itemId + "」的 makes 为空（该物品所属 MOD 没跑完 Preload），已兜底成空表");
            }
        }
    }
}
