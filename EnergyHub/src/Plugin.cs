/*
 * Plugin entry point: at start it reads the config, sets up the multiplayer layer, applies the
 * Harmony patches, and registers the prototypes and both research nodes. It also hooks the
 * prototype preload onto LDBTool's post-add event. Each frame, Update runs upkeep in a fixed
 * order: inspector recovery, a one-time icon injection, consumable resolution, environment checks,
 * research maintenance, a late prototype preload, build-bar placement, and finally the hub
 * simulation and effect animation. Each step has its own try, so one failing step does not skip
 * the rest. Saving and loading go to HubManager through the mod-save interface.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CommonAPI;
using crecheng.DSPModSave;
using HarmonyLib;
using UnityEngine;
using xiaoye97;

namespace EnergyHub
{
    // 星际能量枢纽塔：插件入口
    [BepInPlugin(C.Guid, C.Name, C.Version)]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("dsp.nebula-multiplayer-api", BepInDependency.DependencyFlags.HardDependency)]
    [CommonAPISubmoduleDependency("ProtoRegistry")]
    [ModSaveSettings(LoadOrder = LoadOrder.Preload)]
    public class Plugin : BaseUnityPlugin, IModCanSave
    {
        public static ManualLogSource Log;
        public static Plugin Instance;
        static Harmony _harmony;
        /// <summary>
        /// Set once the item table has data, so EnsureIcon runs a single time per session.
        /// </summary>
        static bool _iconApplied;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            Log.LogInfo("星际能量枢纽塔 v1.20.1 启动中…");

            // 配置绑定最先做
            try
            {
                // The configured rate is clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0. If
                // reading fails, C.NoItemRate keeps its prior value.
                C.NoItemRate = Mathf.Clamp01(Config.Bind(
                    "传输", "NoItemRate", C.NoItemRate,
                    "卡槽里没有该链路要用的消耗品时，还允许送出多少（0 = 完全停机，默认；0.5 = 半速白传）。"
                ).Value);
                Log.LogInfo($"缺料传输倍率 NoItemRate = {C.NoItemRate}"
                    + (C.NoItemRate <= 0f ? "（硬停：没料不传能）" : "（缺料仍按此倍率白传）"));
            }
            catch (System.Exception e) { Log.LogWarning("读取配置失败: " + e.Message); }

            // A failure here is only logged, and start-up continues as single-player.
            try { MP.Init(); }
            catch (System.Exception e) { Log.LogWarning($"联机兼容层初始化失败（按单机运行）: {e.Message}"); }

            try
            {
                _harmony = new Harmony(C.Guid);
                _harmony.PatchAll(typeof(Plugin).Assembly);
                // The patched methods are counted only for the log line.
                int n = 0; foreach (var _ in _harmony.GetPatchedMethods()) n++;
                Log.LogInfo($"Harmony patch 完成: {n} 个目标");
            }
            catch (System.Exception e) { Log.LogError($"Harmony patch 失败: {e}"); }

            // These two patches are applied by hand after PatchAll. They are skipped only if the
            // Harmony instance was never created.
            if (_harmony != null)
            {
                Patch_ExcBeltUpdate.Apply(_harmony);
                Patch_DeliveryPanelGuard.Apply(_harmony);
            }

            try { Log.LogInfo("环境探测: " + Compat.Describe() + "（插件全部加载后会再确认）"); }
            catch (System.Exception e) { Log.LogWarning("环境探测失败: " + e.Message); }

            // 注册 proto，并在 LDBTool 建表完成后预加载
            try
            {
                Protos.RegisterAll();
                Tech.PreAdd();
                PoolTech.PreAdd();                  // 升级页的「能量池科技」
                // PreloadAll runs once LDBTool finishes building its tables.
                xiaoye97.LDBTool.PostAddDataAction += Protos.PreloadAll;
            }
            catch (System.Exception e) { Log.LogError($"proto 注册失败: {e}"); }
        }

        void Update()
        {
            Patch_Inspectee.Recover();

            // 等游戏把物品表建好就补注入图标（只跑一次）
            if (!_iconApplied && LDB.items != null && LDB.items.dataArray != null
                && LDB.items.dataArray.Length > 0)
            {
                _iconApplied = true;
                Protos.EnsureIcon();
            }

            try { Items.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("解析消耗品失败: " + e.Message); }

            try { Compat.Tick(); }
            catch (System.Exception e) { Log.LogWarning("环境重探失败: " + e.Message); }
            try { Compat.Check(); }
            catch (System.Exception e) { Log.LogWarning("兼容自检失败: " + e.Message); }

            try { Tech.Tick(); }
            catch (System.Exception e) { Log.LogWarning("科技节点维护失败: " + e.Message); }
            try { Tech.EnsureState(); }
            catch (System.Exception e) { Log.LogWarning("补建科技状态失败: " + e.Message); }
            try { PoolTech.Tick(); }
            catch (System.Exception e) { Log.LogWarning("能量池科技维护失败: " + e.Message); }

            // 进存档后若 proto 还没装好，在这里补建
            if (!Protos.IsPreloaded && GameMain.data != null) Protos.PreloadAll();

            try { ModelMigrate.Report(); }
            catch (System.Exception e) { Log.LogWarning("模型 id 迁移统计失败: " + e.Message); }

            try { Protos.TickBuildSlot(); }
            catch (System.Exception e) { Log.LogWarning("建造栏延时落位失败: " + e.Message); }

            try
            {
                HubManager.Tick(Time.deltaTime);
            }
            catch (System.Exception e)
            {
                // Hub tick errors are logged only on frames divisible by 600, so a fault that
                // repeats every frame cannot flood the log; other frames drop the error.
                if (Time.frameCount % 600 == 0) Log.LogError($"tick 异常: {e}");
            }

            try
            {
                HubEffect.Animate(Time.deltaTime);
            }
            catch (System.Exception e)
            {
                if (Time.frameCount % 600 == 0) Log.LogError($"特效动画异常: {e}");
            }
        }

        /// <summary>
        /// Removes every patch applied under this Harmony id when the plugin object is destroyed.
        /// </summary>
        void OnDestroy() { _harmony?.UnpatchAll(_harmony.Id); }

        // MOD 存档系统：随存档保存 / 重进游戏前清空
        public void Export(System.IO.BinaryWriter w) => HubManager.Export(w);
        public void Import(System.IO.BinaryReader r) => HubManager.Import(r);
        /// <summary>
        /// Called when switching to another save, so hub state from the previous game does not
        /// carry over.
        /// </summary>
        public void IntoOtherSave() => HubManager.Clear();
    }
}
