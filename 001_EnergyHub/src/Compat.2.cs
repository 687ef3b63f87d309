using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace EnergyHub
{
    public static class Compat
    {
        private static bool _done;
        /// <summary>
        /// Cached lazily, with -1 meaning not yet checked, so the assembly scan runs only once.
        /// Assemblies loaded after the first read are not seen.
        /// </summary>
        public static bool HasGenesis { get { if (_genesis < 0) _genesis = HasAssembly("ProjectGenesis") ? 1 : 0; return _genesis == 1; } }

        /// <summary>启动期兼容自检：物品解析体检 + 科技节点状态；做成一次性日志，出问题就看这里。</summary>
        public static void Check()
        {
            // This runs at most once, but only after the item table has data, so calls made too
            // early return without using up the single run.
            if (_done) return;
            // LDB 建表前不碰（LDB.items 尚为空表时直接返回）
            try { if (LDB.items == null || LDB.items.dataArray == null || LDB.items.dataArray.Length == 0) return; } catch { return; }
            // Marked done before the checks run, so a failure partway through still logs only once
            // and never retries.
            _done = true;
            try
            {
                bool genesis = HasGenesis;
                Plugin.Log.LogInfo("=== 兼容自检 ===");
                Plugin.Log.LogInfo("  创世之书（ProjectGenesis）: " + (genesis
                    ? "已检测到，配方/科技按降级模式处理"
                    : "未安装"));
                Plugin.Log.LogInfo("  Nebula 联机框架: " + (MP.HasNebula ? "已安装" : "未安装")
                    + (MP.Active ? (MP.IsClient ? "（当前是客户端，只读显示）" : "（当前是主机，负责结算）") : ""));

                CheckItem("建筑物品", C.ItemId);
                CheckItem("配方原料-蓄电器", C.UpgradeItem);
                CheckItem("升级材料-蓄电器", C.UpgradeItem);
                CheckItem("升级材料-引力矩阵", Items.GravitonMatrix);
                CheckItem("传能耗材-信息矩阵", Items.InformationMatrix);
                CheckItem("提速耗材-增产剂Mk.III", C.BoostItem);

                // The order matters. Before the tech is laid out, a missing tech entry is expected
                // and must not be reported as a failure.
                if (!Tech.LaidOut)
                    Plugin.Log.LogInfo("  科技节点: 已提交注册，等 LDB 建表后再定位置（属正常流程）");
                else if (!TechExists())
                    Plugin.Log.LogWarning("  科技节点注册失败（科技树里会找不到本 MOD），请把上面的日志发给作者");
                else if (!string.IsNullOrEmpty(Tech.AnchorNote))
                    Plugin.Log.LogInfo("  科技节点锚点: " + Tech.AnchorNote + (genesis ? "（创世之书模式）" : ""));
                Plugin.Log.LogInfo("================");
            }
            catch (Exception e) { Plugin.Log.LogWarning("兼容自检失败: " + e.Message); }
        }

        private static void CheckItem(string label, int id)
        {
            try
            {
                // Non-positive ids skip the lookup and are logged as missing.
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
            // Any exception during lookup is treated as "not present", so the self-check never
            // throws.
            try { return C.TechId > 0 && LDB.techs != null && LDB.techs.Select(C.TechId) != null; }
            catch { return false; }
        }

        private static bool HasAssembly(string name)
        {
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
                if (asms[i] != null && asms[i].GetName().Name == name) return true;
            return false;
        }
        private static int _genesis = -1;
    }
}
