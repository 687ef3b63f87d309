/*
 * Harmony patches that link the game's UI, power system and proto loading to the hub entity,
 * protoId 8000. Inspecting such an entity zeroes its powerExcId and storageId in a prefix so the
 * stock handler opens no exchanger or storage window, then restores them in the postfix and opens
 * HubWindow; Prefix, Postfix and Recover share static mask state. Other patches block the stock
 * exchanger window and BeltUpdate for these entities, run proto preload, place the build-menu
 * slot, pin the animation pool, close the window on Escape and rebuild delivery-panel index maps.
 * Patch_DeliveryPanelGuard and Patch_ExcBeltUpdate carry no HarmonyPatch attribute and take effect
 * only through their Apply methods.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EnergyHub
{
    // —— 建造栏落位 ——
    // Prefix：StaticLoad 前先重算一次 BuildIndex。
    [HarmonyPatch(typeof(UIBuildMenu), nameof(UIBuildMenu.StaticLoad))]
    internal static class Patch_BuildMenuStaticLoad
    {
        private static void Prefix()
        {
            // BuildIndex is recomputed from Protos.FindItem before StaticLoad reads the build-menu
            // data.
            try { Protos.ResolveBuildIndex(Protos.FindItem()); }
            catch (Exception e) { Plugin.Log.LogWarning("建造栏：末尾重算 BuildIndex 失败: " + e.Message); }
        }

        // StaticLoad 之后把本建筑落到建造栏位置上。
        private static void Postfix()
        {
            // Runs after StaticLoad has filled the menu, so the slot is placed on loaded data.
            try { Protos.FinalizeBuildSlot(); }
            catch (Exception e) { Plugin.Log.LogWarning("建造栏：落位失败: " + e.Message); }
        }
    }

    // ============================================================
    //  物流清单尺寸被其它 mod 改动后，原版 OnDeliveryPackageSizeChanged 可能用旧映射
    //  导致下标越界；这里在它之前把行列整形并重建索引映射。
    // ============================================================
    internal static class Patch_DeliveryPanelGuard
    {
        /// <summary>
        /// Can be null when the field is absent; the swap after RecalcIndexMaps checks for that.
        /// </summary>
        private static readonly FieldInfo FIndexBox2Player = AccessTools.Field(typeof(UIPlayerDeliveryPanel), "_index_box2player");
        /// <summary>
        /// One flag serves both the failure warning and the repair notice, so whichever logs first
        /// silences the other for the session.
        /// </summary>
        private static bool _logged;

        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(UIPlayerDeliveryPanel), "OnDeliveryPackageSizeChanged");
                if (m == null) { Plugin.Log.LogWarning("找不到 UIPlayerDeliveryPanel.OnDeliveryPackageSizeChanged，跳过物流清单兜底"); return; }
                // A prefix runs before the stock method, so the rebuilt maps are in place when it
                // indexes them.
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(Patch_DeliveryPanelGuard), nameof(Prefix)));
                Plugin.Log.LogInfo("已挂上物流清单索引兜底（联机/槽位 mod 改尺寸后不再越界）");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("挂物流清单兜底失败（不影响其它功能）: " + e.Message);
            }
        }

        private static void Prefix(UIPlayerDeliveryPanel __instance)
        {
            // Exceptions stay inside the prefix, so the stock handler still runs after a failed
            // repair.
            try { Repair(__instance); }
            catch (Exception e) { if (!_logged) { _logged = true; Plugin.Log.LogWarning("物流清单索引修复失败（不影响其它功能）: " + e.Message); } }
        }

        private static void Repair(UIPlayerDeliveryPanel panel)
        {
            DeliveryPackage pkg = panel != null ? panel.deliveryPackage : null;
            // With no package, grids or map, the panel is left untouched.
            if (pkg == null || pkg.grids == null || pkg._pos2index == null) return;

            // 行列整形：行数再被格子数卡住，让行×列乘积不超数组
            int rows = pkg.rowCount, cols = pkg.colCount;
            // Rows are clamped to 0..20 and columns to 0..5, then rows to grids/5; for example
            // rowCount 30, colCount 5 with 60 grids gives 20, then 12 rows.
            if (rows > 20) rows = 20;
            if (cols > 5) cols = 5;
            if (rows < 0) rows = 0;
            if (cols < 0) cols = 0;
            int g = pkg.grids.Length;
            // With fewer than 5 grids no row cap is applied.
            if (g >= 5) { int maxRows = g / 5; if (rows > maxRows) rows = maxRows; }

            bool fix = (rows != pkg.rowCount) || (cols != pkg.colCount);
            // Even when clamping changed nothing, the map is checked against the layout the
            // current rows and columns expect.
            if (!fix && rows > 0 && cols > 0)
            {
                // 映射表与当前行列不符时也要重建
                int posLen = pkg._pos2index.Length;
                int scan = rows * cols;
                // The scan stops at the map's length, so a short map is compared only as far as it
                // reaches.
                if (scan > posLen) scan = posLen;
                for (int p = 0; p < scan; p++)
                {
                    // Each row is 5 wide with columns packed to its right end: for cols 3, p 0
                    // gives 5 - 3 = 2, p 2 gives 4, and p 3 gives 10 - 3 = 7.
                    int want = (p / cols + 1) * 5 - (cols - p % cols);
                    if (pkg._pos2index[p] != want) { fix = true; break; }
                }
            }

            pkg.rowCount = rows;
            pkg.colCount = cols;
            // The maps are rebuilt on every call; fix decides only whether the notice is logged.
            pkg.RecalcIndexMaps();

            // 官方面板保留 _index_box2player 的本地引用；重建后必须换到新反查表
            if (FIndexBox2Player != null && FIndexBox2Player.GetValue(panel) != pkg._pos2index)
                FIndexBox2Player.SetValue(panel, pkg._pos2index);

            // The notice is logged once, the first time a repair was needed.
            if (fix && !_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("物流清单索引已重建（" + rows + "×" + cols + "）：这是联机 / 槽位 mod 改尺寸后未重算映射的兼容修复");
            }
        }
    }


    [HarmonyPatch(typeof(VFPreload), nameof(VFPreload.InvokeOnLoadWorkEnded))]
    [HarmonyAfter(new[] { "me.xiaoye97.plugin.Dyson.LDBTool" })]   // 在 LDBTool 之后再跑
    internal static class Patch_PostProtoPreload
    {
        // PreloadAll runs before the stock method; HarmonyAfter orders this prefix after the
        // patches of the owner named there.
        private static void Prefix()
        {
            try { Protos.PreloadAll(); }
            catch (Exception e) { Plugin.Log.LogError("PreloadAll 异常: " + e); }
        }
    }

    // 兜底：SkillSystem 构造时再预加载一次。
    [HarmonyPatch(typeof(SkillSystem), MethodType.Constructor, new[] { typeof(SpaceSector) })]
    internal static class Patch_SkillSystemCtor
    {
        // PreloadAll may therefore run again whenever a SkillSystem is constructed.
        private static void Prefix()
        {
            try { Protos.PreloadAll(); }
            catch (Exception e) { Plugin.Log.LogWarning("SkillSystem 兜底预加载异常: " + e.Message); }
        }
    }

    // ============================================================
    //  点本建筑 → 直接弹本 mod 的专用窗口。
    //
    //  Prefix 暂时屏蔽实体的 powerExcId / storageId，让原版不弹交换机窗口；
    //  Postfix 还原后打开专用窗口。不是本建筑时关掉专用窗口。任何错误都吞掉。
    // ============================================================
    [HarmonyPatch(typeof(UIGame), nameof(UIGame.OnPlayerInspecteeChange))]
    internal static class Patch_Inspectee
    {
        /// <summary>
        /// _masked is true only between a Prefix that masked an entity and the step that restores
        /// it; _maskId, _saveExc and _saveStg hold that entity and its original values.
        /// </summary>
        private static bool _masked;
        private static int _maskId, _saveExc, _saveStg;

        /// <summary>玩家当前所在的工厂。</summary>
        internal static PlanetFactory LocalFactory
        {
            get
            {
                var p = GameMain.mainPlayer;
                return p != null ? p.factory : null;
            }
        }

        /// <summary>兜底收口：屏蔽未被 Postfix 还原时，把 exc/stg 写回去。</summary>
        internal static void Recover()
        {
            // Acts only when an earlier Prefix masked an entity and no Postfix restored it.
            if (!_masked) return;
            _masked = false;
            try
            {
                PlanetFactory factory = LocalFactory;
                if (factory == null || factory.entityPool == null) return;
                if (_maskId >= factory.entityPool.Length) return;
                // 写回前确认编号还在
                if (factory.entityPool[_maskId].id != _maskId) return;
                factory.entityPool[_maskId].powerExcId = _saveExc;
                factory.entityPool[_maskId].storageId = _saveStg;
                Plugin.Log.LogWarning("inspect 屏蔽未正常还原，已强制恢复 entityId=" + _maskId);
            }
            catch (Exception e) { Plugin.Log.LogWarning("恢复 entityPool 失败: " + e.Message); }
        }

        private static void Prefix(UIGame __instance, EObjectType objType, int objId)
        {
            // Runs first so a leftover mask is undone before the saved values are overwritten by a
            // new one.
            Recover();
            try
            {
                if (objType != EObjectType.Entity || objId <= 0) return;
                PlanetFactory factory = LocalFactory;
                if (factory == null || factory.entityPool == null) return;
                if (objId >= factory.entityPool.Length) return;
                EntityData e = factory.entityPool[objId];
                // Only a live entity whose protoId is 8000 is masked; any other inspectee passes
                // through unchanged.
                if (e.id != objId || e.protoId != 8000) return;

                _masked = true; _maskId = objId;
                _saveExc = e.powerExcId; _saveStg = e.storageId;
                // Zero fields are left alone; the saved originals are written back in Postfix.
                if (_saveExc != 0) factory.entityPool[objId].powerExcId = 0;
                if (_saveStg != 0) factory.entityPool[objId].storageId = 0;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("inspect 前置屏蔽失败: " + e.Message);
                _masked = false;
            }
        }

        // Postfix 恢复屏蔽 + 弹窗口。
        private static void Postfix(UIGame __instance, EObjectType objType, int objId)
        {
            try
            {
                if (_masked)
                {
                    // The flag is cleared before restoring, so a throw here cannot trigger a
                    // second restore through Recover.
                    _masked = false;
                    PlanetFactory factory = LocalFactory;
                    if (factory != null && factory.entityPool != null && _maskId < factory.entityPool.Length
                        && factory.entityPool[_maskId].id == _maskId)
                    {
                        factory.entityPool[_maskId].powerExcId = _saveExc;
                        factory.entityPool[_maskId].storageId = _saveStg;
                    }
                }

                // Any inspectee that is not the hub entity closes the hub window.
                if (objType != EObjectType.Entity || objId <= 0) { HubWindow.CloseIfOpen(); return; }
                PlanetFactory f2 = LocalFactory;
                if (f2 == null || f2.entityPool == null || objId >= f2.entityPool.Length)
                { HubWindow.CloseIfOpen(); return; }
                EntityData e2 = f2.entityPool[objId];
                if (e2.id != objId || e2.protoId != 8000) { HubWindow.CloseIfOpen(); return; }

                // 先藏其它窗再弹自己的，避免叠在一起
                __instance.ShutAllFunctionWindow();
                // Opened after the stock handler has finished, so the stock handler cannot replace
                // it.
                HubWindow.OpenWindow(e2.id);
            }
            catch (Exception e2) { Plugin.Log.LogWarning("inspect hook 异常: " + e2.Message); }
        }
    }

    // ============================================================
    //  兜底：原版交换机窗口若要为本建筑打开，就拦住它，
    //  改由本 mod 自己的窗口接管。
    // ============================================================
    [HarmonyPatch(typeof(UIGame), nameof(UIGame.OpenExchangerWindow))]
    internal static class Patch_NoVanillaExchangerWindow
    {
        /// <summary>
        /// Returning false skips the stock OpenExchangerWindow; every failed lookup or exception
        /// returns true so the stock window opens as usual.
        /// </summary>
        private static bool Prefix(UIGame __instance)
        {
            try
            {
                UIPowerExchangerWindow win = __instance.exchangerWindow;
                if (win == null) return true;
                int excId = win.exchangerId;
                PlanetFactory factory = Patch_Inspectee.LocalFactory;
                if (factory == null || factory.powerSystem == null || excId <= 0 || excId >= factory.powerSystem.excPool.Length)
                    return true;
                // The exchanger id on the window is mapped through excPool to its entity to read
                // that entity's protoId.
                int entityId = factory.powerSystem.excPool[excId].entityId;
                if (entityId <= 0 || entityId >= factory.entityPool.Length) return true;
                if (factory.entityPool[entityId].protoId != 8000) return true;

                Plugin.Log.LogInfo("拦截原版能量枢纽窗口（本建筑由专用窗口接管）");
                return false;   // 不让原版窗口弹出
            }
            catch (Exception e) { Plugin.Log.LogWarning("拦截原版窗口失败: " + e.Message); return true; }
        }
    }

    // ============================================================
    //  接管传送带逻辑：本建筑跳过原版 PowerExchangerComponent.BeltUpdate，
    //  其它交换机照常运行。
    // ============================================================
    internal static class Patch_ExcBeltUpdate
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(PowerExchangerComponent), nameof(PowerExchangerComponent.BeltUpdate));
                if (m == null) { Plugin.Log.LogWarning("找不到 PowerExchangerComponent.BeltUpdate，跳过接管"); return; }
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(Patch_ExcBeltUpdate), nameof(Prefix)));
                Plugin.Log.LogInfo("已接管能量交换机的传送带逻辑");
            }
            catch (Exception e) { Plugin.Log.LogWarning("接管传送带逻辑失败（翘曲器可能被原版逻辑吞掉）: " + e.Message); }
        }

        /// <summary>
        /// Returns false to skip BeltUpdate for protoId 8000 entities; out-of-range ids, a missing
        /// factory or an exception return true and the stock logic runs.
        /// </summary>
        private static bool Prefix(ref PowerExchangerComponent __instance, PlanetFactory planetFactory)
        {
            try
            {
                if (planetFactory == null || planetFactory.entityPool == null) return true;
                int eid = __instance.entityId;
                if (eid <= 0 || eid >= planetFactory.entityPool.Length) return true;
                return planetFactory.entityPool[eid].protoId != 8000;
            }
            catch { }
            return true;
        }
    }

    // ============================================================
    //  PowerSystem.GameTick 之后钉住交换机动画池的容量。
    // ============================================================
    [HarmonyPatch(typeof(PowerSystem), nameof(PowerSystem.GameTick))]
    internal static class Patch_PinAnimPool
    {
        /// <summary>
        /// Low priority places this postfix after postfixes of higher priority on GameTick.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(PowerSystem __instance)
        {
            try { HubManager.PinAnimPool(__instance); }
            catch { }
        }
    }

    // —— Esc 关闭本 mod 窗口 ——
    // UI 刷新之后判 Esc：本窗口打开时按 Esc 关掉它。
    [HarmonyPatch(typeof(UIRoot), nameof(UIRoot._OnUpdate))]
    internal static class Patch_Escape
    {
        private static void Postfix()
        {
            try
            {
                if (!HubWindow.IsOpen) return;
                // GetKeyDown is true only on the frame the key goes down, so one press closes the
                // window once.
                if (Input.GetKeyDown(KeyCode.Escape)) HubWindow.CloseIfOpen();
            }
            catch { }
        }
    }
}
