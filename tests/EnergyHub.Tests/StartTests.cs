/*
 * Checks that starting the plug-in logs no warning or error, clamps the configured NoItemRate,
 * applies each listed Harmony patch and registers the hub item and its preload.
 */
using System.Linq;
using BepInEx.Logging;
using EnergyHub;
using HarmonyLib;
using Xunit;

public class StartTests
{
    [Fact]
    public void AwakeRunsEveryStepAndAppliesEveryPatch()
    {
        Started.Once();
        // BepInEx log levels grow as severity falls, so this catches Fatal, Error and Warning
        // events.
        Assert.DoesNotContain(Started.AtStart, e => e.Level <= LogLevel.Warning);
        // The configured 1.5 is clamped to 1.
        Assert.Equal(1f, C.NoItemRate);
        // Each patched method is named as type and method; constructors appear as
        // "SkillSystem..ctor".
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (var target in new[] { "VFPreload.InvokeOnLoadWorkEnded", "ModelProto.Preload", "ItemProto.Preload", "ModelProtoSet.OnAfterDeserialize",
            "IconSet.Create", "UIGame.OnPlayerInspecteeChange", "UIGame.OpenExchangerWindow", "PowerSystem.GameTick", "UIRoot._OnUpdate",
            "UIBuildMenu.StaticLoad", "EntityData.Import", "BlueprintBuilding.Import", "UIReplicatorWindow.OnSelectedRecipeChange",
            "SkillSystem..ctor", "PowerExchangerComponent.BeltUpdate", "UIPlayerDeliveryPanel.OnDeliveryPackageSizeChanged" })
            Assert.Contains(target, patched);
        Assert.NotNull(LDB.items.Select(Host.HubItemId));
        Assert.True(Protos.IsPreloaded);
    }
}
