// Starts the plug-in as the host does and runs a few frames of a small world.
// Arguments: [frames] [sender mode] [receiver mode]   (modes: 0 idle, 1 send, 2 receive, 4 battery;
// the window has no button for 3, store)
using System;
using System.IO;
using System.Linq;
using EnergyHub;
using UnityEngine;

// Each argument is read with int.Parse, so a non-numeric one throws; missing ones fall back to 600
// frames, a sending first hub and a receiving second.
int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
int senderMode = args.Length > 1 ? int.Parse(args[1]) : (int)HubMode.Send;
int receiverMode = args.Length > 2 ? int.Parse(args[2]) : (int)HubMode.Receive;

// The tables come first and the plug-in second, because its config path must be set before
// BaseUnityPlugin's constructor builds the config file; the preload runs last, so
// LDBTool.AddQueued adds the protos queued by then.
Host.LoadGameTables();
Host.LoadPlugin(Path.Combine(Path.GetTempPath(), "energyhub-example", "config"));
Host.EndPreload();
var hubItem = LDB.items.Select(Host.HubItemId);
Console.WriteLine($"hub item #{hubItem.ID} \"{hubItem.name}\", model #{hubItem.ModelIndex} (prefab {(LDB.models.modelArray[hubItem.ModelIndex]?.prefabDesc != null ? "ok" : "missing")}), build slot {hubItem.BuildIndex}");
foreach (var r in LDB.recipes.dataArray) if (Array.IndexOf(r.Results, Host.HubItemId) >= 0) Console.WriteLine($"recipe #{r.ID} \"{r.name}\": items {string.Join(",", r.Items)} x {string.Join(",", r.ItemCounts)}");
foreach (var t in LDB.techs.dataArray) Console.WriteLine($"tech #{t.ID} \"{t.name}\" page {t.page}, levels {t.MaxLevel}");

// Planet ids are star * 100 + 1, so 101 and 201; each network starts with 2e9 generation against
// 5e8 demand per tick.
var planets = Host.OpenSave(2, generation: 2_000_000_000, demand: 500_000_000);
// The second grid then has no generation and 3e8 demand, so only a discharging exchanger on it can
// raise its energyServed above zero.
planets[1].factory.powerSystem.netPool[1].generation = 0;
planets[1].factory.powerSystem.netPool[1].demand = 300_000_000;
// Each factory's cursor and pools start at 1, so both hubs are entity 1 with exchanger 1 and
// storage 1; only the planet id tells them apart.
int sender = Host.BuildHub(planets[0], new Vector3(0, 200, 0));
int receiver = Host.BuildHub(planets[1], new Vector3(0, 200, 0));
Host.Stock(planets[0], sender, 1210, 1000);
Host.Stock(planets[0], sender, 1209, 1000);
Host.Stock(planets[0], sender, 6004, 1000);

// The player inspects each hub and sets it through the hub window: the sender on the first
// planet, then the receiver on the other star, linked to the sender.
string[] modeButtons = { "mIdle", "mSend", "mRecv", "mIdle", "mBat" };
// The inspect handler reads GameMain.localPlanet's factory, so the local planet is switched to
// each hub's planet before that hub is inspected.
GameMain.localPlanet = planets[0];
Host.Frame();
Host.Ui.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, sender);
// The mode indexes modeButtons, so 3 clicks the idle button and a mode outside 0 to 4 throws; a
// button that is not found only makes Click return false.
Host.Click(modeButtons[senderMode]);
GameMain.localPlanet = planets[1];
Host.Frame();
Host.Ui.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, receiver);
Host.Click(modeButtons[receiverMode]);
for (int i = 0; i < 20; i++) Host.Frame();
Console.WriteLine("link clicked: " + Host.Click("link"));
Host.Ui.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, 0);
GameMain.localPlanet = planets[0];
var send = HubManager.Get(planets[0].id, sender);
var recv = HubManager.Get(planets[1].id, receiver);
Console.WriteLine($"window set: sender {(HubMode)send.mode}, receiver {(HubMode)recv.mode} linked to #{recv.peerEntityId}@{recv.peerPlanetId}");

long Pool(PlanetData p, int eid) => p.factory.powerSystem.excPool[p.factory.entityPool[eid].powerExcId].currPoolEnergy;
int Count(PlanetData p, int eid, int item) => HubManager.CountItem(p.factory, p.factory.entityPool[eid].storageId, item);
long fed = 0;
for (int i = 0; i < frames; i++)
{
    Host.Frame();
    // energyServed is one tick's figure and each frame ticks each factory once, so 600 frames can
    // feed at most 600 * 3e8 = 1.8e11, which prints as 180.00 GJ.
    fed += planets[1].factory.powerSystem.netPool[1].energyServed;
}

Console.WriteLine($"frames: {frames}; the receiver's grid (no generators) was fed {fed / 1e9:0.00} GJ");
foreach (var (p, eid) in new[] { (planets[0], sender), (planets[1], receiver) })
{
    var h = HubManager.Get(p.id, eid);
    Console.WriteLine($"hub #{eid} on planet {p.id} (star {p.star.id}): mode {(HubMode)h.mode}, level {h.level}, pool {Pool(p, eid) / 1e9:0.00} GJ, "
        + $"sent {h.totalSent / 1e9:0.00} GJ, received {h.totalReceived / 1e9:0.00} GJ, pending {HubManager.GetPending(p.id, eid) / 1e9:0.00} GJ, "
        + $"warpers {Count(p, eid, 1210)}, lenses {Count(p, eid, 1209)}, matrices {Count(p, eid, 6004)}");
}

var fxRoot = planets[0].gameObject.transform;
for (int i = 0; i < fxRoot.childCount; i++)
    Console.WriteLine($"effect object on planet {planets[0].id}: {fxRoot.GetChild(i).gameObject.name} at {fxRoot.GetChild(i).localPosition}, {fxRoot.GetChild(i).childCount} parts");

// The player researches the upgrade to level 4: every hub follows.
var poolTech = LDB.techs.dataArray.First(t => t.Name == "EnergyHub.PoolTech.Name");
// The state is written straight in as level 4 with nothing uploaded, skipping research;
// GetHashNeeded(4) gives plain HashNeeded when the tech has no level coefficients.
GameMain.history.techStates[poolTech.ID] = new TechState(false, 4, poolTech.MaxLevel, 0, poolTech.GetHashNeeded(4), 1);
for (int i = 0; i < 40; i++) Host.Frame();
// excPool[1] is the sender's exchanger, as the first one added on planet 101.
Console.WriteLine($"after researching level 4: sender level {send.level}, receiver level {recv.level}, sender pool cap {planets[0].factory.powerSystem.excPool[1].maxPoolEnergy / 1e9:0} GJ");

// Save, switch away (the hubs are cleared), and load the save back, as the mod-save library does.
string save = Path.Combine(Path.GetTempPath(), "energyhub-example", "save.moddsv");
// Save writes one GUID-keyed block per saving plug-in; IntoOtherSave then clears their state, and
// Load hands each plug-in its own block back.
crecheng.DSPModSave.DSPModSave.Save(save);
crecheng.DSPModSave.DSPModSave.IntoOtherSave();
Console.WriteLine($"after switching saves: {HubManager.KnownPlanets.Count()} planets with hubs");
crecheng.DSPModSave.DSPModSave.Load(save);
foreach (var p in planets)
    foreach (var h in HubManager.GetPlanet(p.id).Values)
        Console.WriteLine($"loaded hub #{h.entityId} on planet {p.id}: mode {(HubMode)h.mode}, level {h.level}, peer #{h.peerEntityId}@{h.peerPlanetId}, "
            + $"sent {h.totalSent / 1e9:0.00} GJ, received {h.totalReceived / 1e9:0.00} GJ, pending {HubManager.GetPending(p.id, h.entityId) / 1e9:0.00} GJ");
