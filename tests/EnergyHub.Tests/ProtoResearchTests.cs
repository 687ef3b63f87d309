/*
 * Checks that starting the plug-in adds the hub's item, recipe 300, model and two research entries
 * to the game's tables, and that the upgrade research sets the level of every hub. Every test
 * calls Started.Once, so the plug-in is started only once per run, and each test then opens a
 * fresh save through Host. The plug-in does its per-frame work only while the host frame loop
 * runs, so the tests call Frames before they check results. Other tests cover sandbox games, the
 * one-time move of a version 4 saved level into the research, the remapping of old model ids and
 * the replicator guard.
 */
using System.IO;
using System.Linq;
using EnergyHub;
using UnityEngine;
using Xunit;

public class ProtoResearchTests
{
    /// <summary>
    /// Each Host.Frame is one game tick, and tech states and hub levels are only updated during
    /// ticks, so tests wait several frames before asserting.
    /// </summary>
    static void Frames(int n) { for (int i = 0; i < n; i++) Host.Frame(); }

    [Fact]
    public void HubItemRecipeModelAndBothResearchNodesJoinTheTables()
    {
        Started.Once();
        var item = LDB.items.Select(Host.HubItemId);
        Assert.NotNull(item.iconSprite);
        Assert.NotNull(item.prefabDesc);
        // Same checks reference identity, so the model table entry at the item's ModelIndex must
        // hold the exact prefab object the item uses.
        Assert.Same(item.prefabDesc, LDB.models.modelArray[item.ModelIndex].prefabDesc);
        // The placeholder ingredients are resolved by name against the game's items.
        Assert.Equal(new[] { 2209, 2208, 2206, 1303 }, LDB.recipes.Select(300).Items);
        // Counts pair with Items by position, so 100 of the third ingredient is needed.
        Assert.Equal(new[] { 5, 5, 100, 5 }, LDB.recipes.Select(300).ItemCounts);
        // The build bar slot lands on the accumulator's page.
        Assert.Equal(5, item.BuildIndex / 100);
        var hubTech = LDB.techs.Select(C.TechId);
        Assert.Contains(300, hubTech.UnlockRecipes);
        // The hub tech must appear among tech 1512's successors, so it follows that tech in the
        // tree.
        Assert.Contains(hubTech, LDB.techs.Select(1512).postTechArray);
        var poolTech = LDB.techs.Select(C.PoolTechId);
        Assert.Equal(1, poolTech.page);
        Assert.Equal(19, poolTech.MaxLevel);
    }

    [Fact]
    public void ResearchStatesAreBuiltAndTheUpgradeLevelRaisesEveryHub()
    {
        Started.Once();
        var planets = Host.OpenSave(1, 2_000_000_000, 0);
        int a = Host.BuildHub(planets[0], new Vector3(0, 200, 0));
        Frames(40);
        var states = GameMain.history.techStates;
        // The hub tech's cost is copied from tech 1512's cost at level 0.
        Assert.Equal(LDB.techs.Select(1512).GetHashNeeded(0), states[C.TechId].hashNeeded);
        Assert.Equal(1, states[C.PoolTechId].curLevel);
        Assert.Equal(1, HubManager.Get(planets[0].id, a).level);

        // Sets level 6 directly in the state table, as if the research had been done; the plug-in
        // picks it up on the next frames.
        states[C.PoolTechId] = new TechState(false, 6, 19, 0, LDB.techs.Select(C.PoolTechId).GetHashNeeded(6), 1);
        Frames(40);
        Assert.Equal(6, PoolTech.Level);
        Assert.Equal(6, HubManager.Get(planets[0].id, a).level);
        var f = planets[0].factory;
        // The hub's exchanger is found through its entity's powerExcId, and its pool capacity must
        // match the pool size for level 6.
        Assert.Equal(C.PoolOf(6), f.powerSystem.excPool[f.entityPool[a].powerExcId].maxPoolEnergy);
        int b = Host.BuildHub(planets[0], new Vector3(40, 200, 0));
        Frames(40);
        // A hub built after the upgrade starts at the research level rather than at 1.
        Assert.Equal(6, HubManager.Get(planets[0].id, b).level);

        // A hub tech state with no progress follows a changed cost; one with progress is kept.
        states[C.TechId] = new TechState(false, 0, 0, 0, 5, 0);
        // One frame is enough for the state to be rebuilt with the current cost.
        Frames(1);
        Assert.NotEqual(5, states[C.TechId].hashNeeded);
        // The fourth argument is the progress; at 3 the state counts as started and keeps its
        // stored cost of 5.
        states[C.TechId] = new TechState(false, 0, 0, 3, 5, 0);
        Frames(1);
        Assert.Equal(5, states[C.TechId].hashNeeded);
    }

    [Fact]
    public void SandboxGivesTheTopLevelAndAnOldSavesLevelMigratesOnce()
    {
        Started.Once();
        Host.OpenSave(1, 0, 0);
        // The sandbox flag is set after the save opens and before any frame runs, so the first
        // ticks already see it.
        GameMain.data.gameDesc.isSandboxMode = true;
        Frames(40);
        Assert.Equal(C.MaxPoolLevel, PoolTech.Level);

        // Version 4 saved each hub's own level; the highest one becomes the research level.
        Host.OpenSave(1, 0, 0);
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            // A version 4 record for one hub on planet 101; its last value, 7, is the saved level
            // that the assertions read back.
            w.Write(4); w.Write(1); w.Write(101); w.Write(1);
            w.Write(7); w.Write(1); w.Write(-1); w.Write(0); w.Write(0L); w.Write(0L);
            w.Write(true); w.Write(0f); w.Write(200f); w.Write(0f); w.Write(7);
            w.Write(0);
        }
        // ToArray still works after the writer has closed the stream, so the bytes are read from a
        // new stream.
        Host.Plugin.Import(new BinaryReader(new MemoryStream(ms.ToArray())));
        Frames(40);
        Assert.Equal(7, GameMain.history.techStates[C.PoolTechId].curLevel);
        Assert.Equal(7, PoolTech.Level);
    }

    [Fact]
    public void OldModelIdsAreMovedAndTheReplicatorGuardFillsRecipeLists()
    {
        Started.Once();
        Host.OpenSave(1, 0, 0);
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            // A version 5 entity record that carries the hub's item id with model index 666, which
            // is not the hub's model.
            w.Write(5); w.Write((short)Host.HubItemId); w.Write((short)666); w.Write(0); w.Write(0);
            w.Write(0f); w.Write(0f); w.Write(0f);
        }
        var e = new EntityData();
        e.Import(null, new BinaryReader(new MemoryStream(ms.ToArray())));
        // The patched import replaces the old model index with 700.
        Assert.Equal(700, e.modelIndex);
        // The log count is noted first, so only messages from the next frame are searched for the
        // migration notice.
        int logged = Started.Log.Count;
        Frames(1);
        Assert.Contains(Started.Log.Skip(logged), l => l.Data.ToString().Contains("模型 id 迁移"));

        // An ingredient whose lists were never built would throw in the window without the guard.
        var processor = LDB.items.Select(1303);
        var exchanger = LDB.items.Select(2209);
        // Both lists are cleared, so the guard has to rebuild them when the recipe is selected.
        processor.makes = null;
        exchanger.recipes = null;
        new GameObject("replicator").AddComponent<UIReplicatorWindow>().SelectRecipe(LDB.recipes.Select(300));
        Assert.NotNull(processor.makes);
        // The rebuilt list for the exchanger holds exactly one recipe, with ID 70.
        Assert.Equal(70, exchanger.recipes.Single().ID);
    }
}
