/*
 * Drives whole energy transfers between hubs on separate planets through the Host harness. Linked
 * builds a stocked sender and an unpowered receiver, sets their modes and connects them. Each test
 * then advances frames and reads the totals on the hub records, the grid's served energy and the
 * sender's storage. Together the tests cover which items each link pays, even sharing between
 * receivers, starvation, battery and idle modes, pruning, unloaded planets, and storage fed by
 * belts.
 */
using System.Linq;
using EnergyHub;
using UnityEngine;
using Xunit;

public class EnergyTransferTests
{
    const int Warper = 1210, Lens = 1209, Matrix = 6004;

    /// <summary>A sender on planets[0] linked to a receiver on planets[1] (no generators there).</summary>
    static (PlanetData[] planets, HubInfo send, HubInfo recv) Linked(int stars, int planetsPerStar, params int[] stock)
    {
        Started.Once();
        var planets = Host.OpenSave(stars, 2_000_000_000, 500_000_000, planetsPerStar);
        var far = planets[planets.Length - 1];
        // With the far grid's generation zeroed, any energy served there can only have come
        // through the hub.
        far.factory.powerSystem.netPool[1].generation = 0;
        int s = Host.BuildHub(planets[0], new Vector3(0, 200, 0));
        int r = Host.BuildHub(far, new Vector3(0, 200, 0));
        // stock is read as (item, count) pairs: (Warper, 100, Lens, 100) makes two Stock calls,
        // and an odd trailing value is ignored.
        for (int i = 0; i + 1 < stock.Length; i += 2) Host.Stock(planets[0], s, stock[i], stock[i + 1]);
        // Each planet takes a turn as the local planet for one frame, so both hubs get a record
        // before the Get calls. planets[0] is left local.
        GameMain.localPlanet = far; Host.Frame();
        GameMain.localPlanet = planets[0]; Host.Frame();
        var send = HubManager.Get(planets[0].id, s);
        var recv = HubManager.Get(far.id, r);
        send.mode = (int)HubMode.Send;
        recv.mode = (int)HubMode.Receive;
        Assert.True(HubManager.Connect(recv, planets[0].id, s));
        return (planets, send, recv);
    }

    /// <summary>
    /// Items are counted in the storage behind the hub's entity, which is the storage that
    /// transfers pay from.
    /// </summary>
    static int Count(PlanetData p, HubInfo h, int item) => HubManager.CountItem(p.factory, p.factory.entityPool[h.entityId].storageId, item);
    static void Frames(int n) { for (int i = 0; i < n; i++) Host.Frame(); }

    [Fact]
    public void SenderMovesItsGridsSpareEnergyToAReceiverOnAnotherStar()
    {
        var (planets, send, recv) = Linked(2, 1, Warper, 100, Lens, 100, Matrix, 100);
        long fed = 0;
        // energyServed is summed frame by frame on the receiver's grid, which has no generation of
        // its own.
        for (int i = 0; i < 300; i++) { Host.Frame(); fed += planets[1].factory.powerSystem.netPool[1].energyServed; }
        Assert.True(send.totalSent > 0);
        Assert.True(recv.totalReceived > 0);
        Assert.True(fed > 0);
        // Cross-star links pay a warper and a lens per item's worth of energy; matrices stay.
        Assert.True(Count(planets[0], send, Warper) < 100);
        // Equal warper and lens counts show each paid item's worth takes exactly one of each.
        Assert.Equal(Count(planets[0], send, Warper), Count(planets[0], send, Lens));
        Assert.Equal(100, Count(planets[0], send, Matrix));
    }

    [Fact]
    public void SameStarLinkPaysInformationMatricesOnly()
    {
        var (planets, send, recv) = Linked(1, 2, Warper, 100, Lens, 100, Matrix, 100);
        Frames(300);
        Assert.True(recv.totalReceived > 0);
        Assert.True(Count(planets[0], send, Matrix) < 100);
        Assert.Equal(100, Count(planets[0], send, Warper));
        Assert.Equal(100, Count(planets[0], send, Lens));
    }

    [Fact]
    public void TwoReceiversOfEqualDemandShareTheSendersEnergyEvenly()
    {
        // With three planets on one star the linked receiver is planets[2]. planets[1] is zeroed
        // here and gets a second receiver on the same sender.
        var (planets, send, recv) = Linked(1, 3, Matrix, 1000);
        planets[1].factory.powerSystem.netPool[1].generation = 0;
        int r2 = Host.BuildHub(planets[1], new Vector3(0, 200, 0));
        GameMain.localPlanet = planets[1]; Host.Frame();
        GameMain.localPlanet = planets[0];
        var recv2 = HubManager.Get(planets[1].id, r2);
        recv2.mode = (int)HubMode.Receive;
        Assert.True(HubManager.Connect(recv2, planets[0].id, send.entityId));
        Frames(300);
        Assert.True(recv.totalReceived > 0);
        // A 0.9 to 1.1 ratio allows for rounding and for the first receiver's head start.
        Assert.InRange((double)recv2.totalReceived / recv.totalReceived, 0.9, 1.1);
    }

    [Fact]
    public void StarvedSenderStopsAtNoItemRateZeroAndSendsFreeAboveIt()
    {
        Started.Once();
        float rate = C.NoItemRate;
        try
        {
            // Only matrices are stocked but a cross-star link pays warpers and lenses, so at rate
            // 0 nothing may move.
            C.NoItemRate = 0f;
            var (_, send, _) = Linked(2, 1, Matrix, 100);
            Frames(200);
            Assert.Equal(0, send.totalSent);
            Assert.True(send.itemStarved);

            C.NoItemRate = 0.5f;
            var (planets, send2, recv2) = Linked(2, 1, Matrix, 100);
            Frames(200);
            Assert.True(recv2.totalReceived > 0);
            // At 0.5 the starved sender still delivers, and all 100 matrices are left untouched.
            Assert.Equal(100, Count(planets[0], send2, Matrix));
        }
        finally { C.NoItemRate = rate; }
    }

    [Fact]
    public void BatteryAndIdleHubsKeepTheirEnergyOnTheirPlanet()
    {
        var (planets, send, recv) = Linked(2, 1, Warper, 100, Lens, 100);
        send.mode = (int)HubMode.Battery;
        Frames(120);
        var f = planets[0].factory;
        var exc = f.powerSystem.excPool[f.entityPool[send.entityId].powerExcId];
        Assert.True(exc.currPoolEnergy > 0);
        Assert.Equal(0, send.totalSent);
        Assert.Equal(0, recv.totalReceived);
        // The level caps the pool and the exchange rate.
        Assert.Equal(C.PoolOf(send.level), exc.maxPoolEnergy);
        Assert.True(exc.currEnergyPerTick <= C.ExchangePerTickOf(send.level));

        send.mode = (int)HubMode.Idle;
        // One frame lets the mode change take effect before the baseline pool energy is read.
        Frames(1);
        long before = f.powerSystem.excPool[f.entityPool[send.entityId].powerExcId].currPoolEnergy;
        Frames(60);
        exc = f.powerSystem.excPool[f.entityPool[send.entityId].powerExcId];
        Assert.Equal(before, exc.currPoolEnergy);
    }

    [Fact]
    public void DismantledSenderIsPrunedAndAReusedEntityIdStartsOver()
    {
        var (planets, send, recv) = Linked(2, 1, Warper, 100, Lens, 100);
        Frames(60);
        var f = planets[0].factory;
        var old = f.entityPool[send.entityId];
        f.entityPool[send.entityId] = default;
        Frames(40);
        Assert.Null(HubManager.Get(planets[0].id, send.entityId));
        // Pruning the sender also unlinks its receiver, which shows as a peer planet id of -1.
        Assert.Equal(-1, recv.peerPlanetId);

        // The same id is built again somewhere else: a new hub, off and unlinked.
        old.pos = new Vector3(50, 200, 0);
        // Putting the old record back at a new position is treated as a fresh build on a reused
        // id.
        f.entityPool[old.id] = old;
        Frames(40);
        var again = HubManager.Get(planets[0].id, old.id);
        Assert.Equal((int)HubMode.Idle, again.mode);

        // A receiver whose record is reused in place (id kept, position moved) is reset too.
        var rf = planets[1].factory;
        rf.entityPool[recv.entityId].pos = new Vector3(0, -200, 0);
        GameMain.localPlanet = planets[1];
        Frames(40);
        Assert.Equal((int)HubMode.Idle, recv.mode);
    }

    [Fact]
    public void ReceiverOnAnUnloadedPlanetKeepsItsPendingEnergy()
    {
        var (planets, send, recv) = Linked(2, 1, Warper, 100, Lens, 100);
        var factory = planets[1].factory;
        // Clearing the factory stands in for an unloaded planet. The sender keeps paying and the
        // energy waits as pending.
        planets[1].factory = null;
        Frames(120);
        Assert.True(send.totalSent > 0);
        Assert.Equal(0, recv.totalReceived);
        long pending = HubManager.GetPending(planets[1].id, recv.entityId);
        Assert.True(pending > 0);

        planets[1].factory = factory;
        Frames(60);
        Assert.True(recv.totalReceived > 0);
    }

    [Fact]
    public void BeltsAndExchangerSlotsFeedTheHubsStorage()
    {
        var (planets, send, _) = Linked(2, 1);
        var f = planets[0].factory;
        ref var exc = ref f.powerSystem.excPool[f.entityPool[send.entityId].powerExcId];
        // belt0 points the exchanger at belt 1, and fullId/fullCount fill the full slot with three
        // units of item 2206.
        exc.belt0 = 1;
        exc.fullId = 2206; exc.fullCount = 3;
        f.cargoTraffic.beltPool = new[] { default, new BeltComponent { id = 1, segPathId = 1 } };
        // Three stacks of 4 warpers: 3 × 4 = 12 should reach storage.
        for (int i = 0; i < 3; i++) f.cargoTraffic.TryInsertItemAtHead(1, Warper, 4, 0);
        f.cargoTraffic.TryInsertItemAtHead(1, 1303, 1, 0);
        f.cargoTraffic.TryInsertItemAtHead(1, Lens, 1, 0);
        Frames(2);
        Assert.Equal(12, Count(planets[0], send, Warper));
        // A processor is not a consumable: it stays at the belt's end and blocks what follows.
        Assert.Equal(1303, f.cargoTraffic.GetItemIdAtRear(1));
        Assert.Equal(0, Count(planets[0], send, Lens));
        // The full slot is emptied into storage: 3 units arrive and fullCount drops to 0.
        Assert.Equal(3, Count(planets[0], send, 2206));
        Assert.Equal(0, f.powerSystem.excPool[f.entityPool[send.entityId].powerExcId].fullCount);
    }

    [Fact]
    public void WhatASlotCannotHoldKeepsItsOwnProliferatorPoints()
    {
        // The warper stock is two short of 83_000. The assert at 258 shows only two of the four
        // belt warpers are taken in.
        var (planets, send, _) = Linked(2, 1, Warper, 83_000 - 2, Matrix, 995);
        var f = planets[0].factory;
        int stg = f.entityPool[send.entityId].storageId;
        f.powerSystem.excPool[f.entityPool[send.entityId].powerExcId].belt0 = 1;
        f.cargoTraffic.beltPool = new[] { default, new BeltComponent { id = 1, segPathId = 1 } };
        f.cargoTraffic.TryInsertItemAtHead(1, Warper, 4, 8);
        Frames(2);
        // The two warpers left behind keep half of the stack's 8 proliferator points: (Warper, 2,
        // 4).
        Assert.Equal((Warper, (byte)2, (byte)4), f.cargoTraffic.cargo[1].Single());

        var bag = GameMain.mainPlayer.package;
        bag.AddItem(Matrix, 20, 40, out _);
        // 20 matrices carrying 40 points sit in the package. With 995 stocked, AddItem is expected
        // to accept 5.
        Assert.Equal(5, HubManager.AddItem(f, stg, Matrix, 20));
        bag.TakeItem(Matrix, 15, out int inc);
        // Taking back 15 yields 30 points, 2 per item, so the 15 left over kept their own share.
        Assert.Equal(30, inc);
    }
}
