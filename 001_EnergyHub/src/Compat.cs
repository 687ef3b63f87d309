using System;
using System.Linq;
using UnityEngine;

namespace EnergyHub
{
    public static class Compat
    {
        private static int _genesis = -1;
        private static bool _done;

        /// <summary>
        /// The assemblies are scanned on the first read only. -1 means not yet checked, and
        /// assemblies loaded later do not change the cached result.
        /// </summary>
        public static bool HasGenesis
        {
            get
            {
                if (_genesis < 0) _genesis = HasAssembly("ProjectGenesis") ? 1 : 0;
                return _genesis == 1;
            }
        }

        public static void Check()
        {
            // While the item table is missing, empty or throws, this returns without setting
            // _done, so a later call tries again.
            if (_done) return;
            try
            {
                if (LDB.items == null || LDB.items.dataArray == null || LDB.items.dataArray.Length == 0) return;
            }
            catch { return; }
            // Set before any logging, so the report runs at most once even if a step below throws.
            _done = true;

            try
            {
                bool g = HasGenesis;
                Plugin.Log.LogInfo("=== 兼容自检 ===");
                Plugin.Log.LogInfo("  创世之书（ProjectGenesis）: " + (g ? "已检测到，配方/科技按降级模式处理" : "未安装"));

                CheckItem("建筑物品", C.ItemId);
                CheckItem("配方原料-蓄电器", C.BuildIndexAnchor);
                CheckItem("研究材料-引力矩阵", Items.GravitonMatrix);
                CheckItem("传能耗材-信息矩阵", Items.InformationMatrix);

                // A tech that is not laid out yet is normal. Only a laid-out tech missing from LDB
                // counts as a failed registration.
                if (!Tech.LaidOut)
                    Plugin.Log.LogInfo("  科技节点: 已提交注册，等 LDB 建表后再定位置（属正常流程）");
                else if (!TechExists())
                    Plugin.Log.LogWarning("  科技节点注册失败（科技树里会找不到本 MOD），请把上面的日志发给作者");
                else if (!string.IsNullOrEmpty(Tech.AnchorNote))
                    Plugin.Log.LogInfo("  科技节点锚点: " + Tech.AnchorNote + (g ? "（创世之书模式）" : ""));

                Plugin.Log.LogInfo("================");
            }
            catch (Exception e) { Plugin.Log.LogWarning("兼容自检失败: " + e.Message); }
        }

        private static void CheckItem(string label, int id)
        {
            // Each item has its own catch, so one failing lookup does not cut the rest of the
            // report short.
            try
            {
                // Ids of 0 or less are reported missing without a lookup.
                ItemProto p = id > 0 ? LDB.items.Select(id) : null;
                if (p == null)
                    Plugin.Log.LogWarning("  " + label + "（id=" + id + "）在当前环境里不存在——相关功能会不可用，通常是配方体系被其它大型 MOD 改写过");
                else
                    Plugin.Log.LogInfo("  " + label + ": " + p.name + " (id=" + id + ")");
            }
            catch (Exception e) { Plugin.Log.LogWarning("  " + label + " 校验异常: " + e.Message); }
        }

        private static bool TechExists()
        {
            try { return C.TechId > 0 && LDB.techs != null && LDB.techs.Select(C.TechId) != null; }
            catch { return false; }
        }

        private static bool HasAssembly(string name)
        {
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                // An exact, case-sensitive match on the simple assembly name.
                if (asms[i] != null && asms[i].GetName().Name == name) return true;
            }
            return false;
        }
    }
}
