/*
 * Checks two things. A hub draws a child effect object on its planet's root object that is named
 * after its current mode. That object goes away once the hub's entity slot is cleared. Separately,
 * Compat picks up a plug-in registered in the chainloader only after Refresh, and drops it again
 * after another Refresh.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using EnergyHub;
using UnityEngine;
using Xunit;

public class EffectsCompatTests
{
    static List<string> Effects(PlanetData p)
    {
        var names = new List<string>();
        // Effects lists every direct child of the planet's root object, so the exact-array asserts
        // below also prove no stale effect from an earlier mode is left behind.
        var root = p.gameObject.transform;
        for (int i = 0; i < root.childCount; i++) names.Add(root.GetChild(i).gameObject.name);
        return names;
    }

    [Fact]
    public void EffectsFollowTheHubsModeAndGoWhenItIsDismantled()
    {
        Started.Once();
        var planets = Host.OpenSave(1, 2_000_000_000, 500_000_000);
        int eid = Host.BuildHub(planets[0], new Vector3(0, 200, 0));
        // Frames pass before the hub is fetched, so HubManager has a record for the new entity.
        for (int i = 0; i < 40; i++) Host.Frame();
        var hub = HubManager.Get(planets[0].id, eid);
        hub.mode = (int)HubMode.Battery;
        for (int i = 0; i < 40; i++) Host.Frame();
        Assert.Equal(new[] { "energy-hub-fx-" + HubMode.Battery }, Effects(planets[0]));
        // The effect object is placed at the hub's local build position, (0, 200, 0).
        Assert.Equal(new Vector3(0, 200, 0), planets[0].gameObject.transform.GetChild(0).localPosition);

        hub.mode = (int)HubMode.Send;
        for (int i = 0; i < 5; i++) Host.Frame();
        Assert.Equal(new[] { "energy-hub-fx-" + HubMode.Send }, Effects(planets[0]));

        // Writing a default entity into the slot is how these tests stand in for dismantling the
        // hub.
        planets[0].factory.entityPool[eid] = default;
        for (int i = 0; i < 40; i++) Host.Frame();
        Assert.Empty(Effects(planets[0]));
    }

    [Fact]
    public void CompatReportsAPlugInThatIsLoadedAndOneThatIsNot()
    {
        Started.Once();
        Assert.Equal(CompatMode.Vanilla, Compat.Mode);
        // A bare PluginInfo under this key is enough for Compat to see the plug-in once Refresh
        // runs.
        Chainloader.PluginInfos["org.LoShin.GenesisBook"] = new PluginInfo();
        try
        {
            Compat.Refresh();
            Assert.True(Compat.HasGenesis);
            Assert.False(Compat.HasOrbitalRing);
            Assert.Equal(CompatMode.Genesis, Compat.Mode);
            Assert.Contains("org.LoShin.GenesisBook", Compat.Describe());
        }
        finally
        {
            // The finally removes the fake entry and refreshes even if an assert fails, so later
            // tests start from Vanilla again.
            Chainloader.PluginInfos.Remove("org.LoShin.GenesisBook");
            Compat.Refresh();
        }
        Assert.Equal(CompatMode.Vanilla, Compat.Mode);
    }
}
