/*
 * BepInEx entry point that wires the hub into the game. Awake applies the Harmony patches,
 * including the manual BeltUpdate patch, registers protos and tech, hooks PreloadAll to LDBTool's
 * PostAddDataAction, and initializes MP. Update then runs the per-frame work in a fixed order,
 * each step in its own try where one is present: mask recovery, the one-time icon, item, compat
 * and tech upkeep, a preload fallback, then MP.Poll, HubManager.Tick, MP.Broadcast and
 * HubEffect.Animate. Through IModCanSave, HubManager writes and reads the hub data with the save
 * and clears it for another save.
 */
using BepInEx;
using BepInEx.Logging;
using CommonAPI;
using crecheng.DSPModSave;
using HarmonyLib;
using System.IO;
using System.Reflection;
using UnityEngine;
using xiaoye97;

namespace EnergyHub {
    [BepInPlugin("com.energyhub.dsp", "星际能量枢纽塔", "1.19.0")]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    [CommonAPISubmoduleDependency("ProtoRegistry")]
    [ModSaveSettings(LoadOrder = LoadOrder.PreInitialize)]
    public class Plugin : BaseUnityPlugin, IModCanSave {
        public static ManualLogSource Log;
        public static Plugin Instance;
        private static Harmony _harmony;
        private static bool _iconApplied;

        private void Awake() {
            Instance = this;
            Log = Logger;
            Log.LogInfo("星际能量枢纽塔 v1.19.0 启动中…");

            // Harmony 补丁先于其余初始化
            try {
                // If the constructor succeeds but PatchAll throws, _harmony is still set, so the
                // manual BeltUpdate patch below is still tried. It is skipped only when _harmony
                // stayed null.
                _harmony = new Harmony("com.energyhub.dsp");
                _harmony.PatchAll(typeof(Plugin).Assembly);
                int n = 0;
                // Counts what GetPatchedMethods reports, used only for the log line.
                foreach (var m in _harmony.GetPatchedMethods()) n++;
                Log.LogInfo("Harmony patch 完成: " + n + " 个目标");
            } catch (System.Exception e) {
                Log.LogError("Harmony patch 失败: " + e);
            }

            if (_harmony != null) Patch_ExcBeltUpdate.Apply(_harmony);

            // 注册 proto 与科技，并在 LDBTool 加载数据后预加载
            try { Protos.RegisterAll(); Tech.PreAdd(); LDBTool.PostAddDataAction += Protos.PreloadAll; } catch (System.Exception e) { Log.LogError("proto 注册失败: " + e); }

            try { MP.Init(); }
            catch (System.Exception e) { Log.LogWarning("联机兼容层初始化失败: " + e.Message); }
        }

        private void Update() {
            // Patch_Inspectee 的 Postfix 未执行时屏蔽会残留，这里兜底还原
            Patch_Inspectee.Recover();

            // 物品表就绪后挂一次图标
            if (!_iconApplied && LDB.items != null && LDB.items.dataArray != null && LDB.items.dataArray.Length > 0) {
                // Set before the call, so the icon is applied at most once, on the first frame
                // where the item table has entries.
                _iconApplied = true;
                Protos.EnsureIcon();
            }
            try { Items.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("解析消耗品失败: " + e.Message); }
            try { Compat.Check(); }
            catch (System.Exception e) { Log.LogWarning("兼容自检失败: " + e.Message); }
            try { Tech.Tick(); }
            catch (System.Exception e) { Log.LogWarning("科技节点维护失败: " + e.Message); }
            try { Tech.EnsureState(); }
            catch (System.Exception e) { Log.LogWarning("补建科技状态失败: " + e.Message); }
            // 保底：游戏数据就绪后若尚未预加载则补做
            if (!Protos.IsPreloaded && GameMain.data != null) Protos.PreloadAll();

            // ① 联机状态采样必须在结算之前
            try { MP.Poll(UnityEngine.Time.deltaTime); }
            catch (System.Exception e) { Log.LogWarning("联机状态采样失败: " + e.Message); }

            // Errors from Tick and Animate are logged only on frames whose count is a multiple of
            // 600, about once every 10 seconds at 60 frames per second. Errors on other frames are
            // dropped.
            try { HubManager.Tick(UnityEngine.Time.deltaTime); }
            catch (System.Exception e) { if (UnityEngine.Time.frameCount % 600 == 0) Log.LogError("tick 异常: " + e); }

            // ② 联机状态广播（与结算严格分离）
            try { MP.Broadcast(UnityEngine.Time.deltaTime); }
            catch (System.Exception e) { Log.LogWarning("联机广播失败: " + e.Message); }

            try { HubEffect.Animate(UnityEngine.Time.deltaTime); }
            catch (System.Exception e) { if (UnityEngine.Time.frameCount % 600 == 0) Log.LogError("特效动画异常: " + e); }
        }

        private void OnDestroy() {
            // UnpatchSelf removes only the patches registered under this plugin's Harmony id,
            // including the manual BeltUpdate prefix.
            _harmony?.UnpatchSelf();
        }

        // ---- 存档 -----------------------------------------------------------
        // 经 DSPModSave 的 IModCanSave 接口随存档读写枢纽数据；
        // 载入其它存档时清空。
        public void Export(BinaryWriter w) {
            // Export and Import hand the whole save format to HubManager, so what Import reads
            // must match what Export wrote.
            HubManager.Export(w);
        }

        public void Import(BinaryReader r) {
            HubManager.Import(r);
        }

        public void IntoOtherSave() {
            HubManager.Clear();
        }
    }
}
