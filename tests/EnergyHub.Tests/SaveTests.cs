/*
 * Checks that hub state survives saving and loading through DSPModSave, and that older or missing
 * data still loads. The first test fills two hubs on two planets with mode, level, totals, a link
 * and a pending value. It then saves, clears everything with IntoOtherSave, loads again and
 * compares each field. The second test feeds a hand-written version 2 stream, a truncated copy of
 * it and an empty file to the import path.
 */
using System.IO;
using EnergyHub;
using UnityEngine;
using Xunit;
using ModSave = crecheng.DSPModSave.DSPModSave;

public class SaveTests
{
    /// <summary>
    /// A random file name under the temp directory, so separate runs do not share a save file.
    /// </summary>
    static string TempFile() => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    [Fact]
    public void SaveAndLoadKeepEveryHub()
    {
        Started.Once();
        var planets = Host.OpenSave(2, 2_000_000_000, 500_000_000);
        int s = Host.BuildHub(planets[0], new Vector3(0, 200, 0));
        int r = Host.BuildHub(planets[1], new Vector3(10, 200, 0));
        // Each planet is made local for one frame before its hub is looked up, so both hubs exist
        // in HubManager.
        GameMain.localPlanet = planets[1]; Host.Frame();
        GameMain.localPlanet = planets[0]; Host.Frame();
        var send = HubManager.Get(planets[0].id, s);
        var recv = HubManager.Get(planets[1].id, r);
        send.mode = (int)HubMode.Send; send.level = 5; send.totalSent = 1234;
        recv.mode = (int)HubMode.Receive;
        HubManager.Connect(recv, planets[0].id, s);
        // The key holds the planet id in the high 32 bits and the entity id in the low 32; the
        // uint cast stops a negative id from filling the high bits.
        HubManager.Pending[((long)planets[1].id << 32) | (uint)r] = 777;

        string file = TempFile();
        ModSave.Save(file);
        ModSave.IntoOtherSave();
        // IntoOtherSave empties the hubs, so the checks after Load show restored data, not
        // leftover data.
        Assert.Null(HubManager.Get(planets[0].id, s));
        ModSave.Load(file);

        var send2 = HubManager.Get(planets[0].id, s);
        var recv2 = HubManager.Get(planets[1].id, r);
        Assert.Equal((int)HubMode.Send, send2.mode);
        Assert.Equal(5, send2.level);
        Assert.Equal(1234, send2.totalSent);
        Assert.Equal((int)HubMode.Receive, recv2.mode);
        Assert.Equal((planets[0].id, s), (recv2.peerPlanetId, recv2.peerEntityId));
        Assert.Equal(new Vector3(10, 200, 0), recv2.pos);
        Assert.Equal(777, HubManager.GetPending(planets[1].id, r));
        // The highest saved level is handed on once, for the research to take over.
        Assert.Equal(4, HubManager.TakeMigratedLevel());
        // Taking the level clears it, so a second call returns 0.
        Assert.Equal(0, HubManager.TakeMigratedLevel());
    }

    [Fact]
    public void OlderSavesAndSavesWithoutHubDataLoad()
    {
        Started.Once();
        Host.OpenSave(1, 0, 0);
        // Version 2: no positions or levels; mode 3 was the old battery-only mode.
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write(2); w.Write(1); w.Write(101); w.Write(1);
            // Entity 7 with old mode 3, peer planet -1, and totals 50 and 60; the import must map
            // mode 3 to Battery.
            w.Write(7); w.Write(3); w.Write(-1); w.Write(0); w.Write(50L); w.Write(60L);
            w.Write(0);
        }
        Host.Plugin.Import(new BinaryReader(new MemoryStream(ms.ToArray())));
        var old = HubManager.Get(101, 7);
        Assert.Equal((int)HubMode.Battery, old.mode);
        // Version 2 stores no level, so the hub starts at level 1.
        Assert.Equal(1, old.level);
        Assert.Equal(60, old.totalReceived);

        // Data cut short: the hubs read so far are dropped, not half kept.
        Host.Plugin.Import(new BinaryReader(new MemoryStream(ms.ToArray(), 0, 20)));
        // 20 bytes is five ints: the four header values and the entity id. The read stops inside
        // the first hub, and nothing is kept.
        Assert.Null(HubManager.Get(101, 7));

        // A save made without this plug-in: its hubs from the last game are gone.
        Host.Plugin.Import(new BinaryReader(new MemoryStream(ms.ToArray())));
        string empty = TempFile();
        File.WriteAllBytes(empty, new byte[0]);
        // A zero-byte file stands for a save without this plug-in's data, so the hubs imported
        // just before it are cleared.
        ModSave.Load(empty);
        Assert.Null(HubManager.Get(101, 7));
    }
}
