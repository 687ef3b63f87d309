/*
 * Tracks every energy hub per planet, keyed by planet id and entity id, and moves energy between
 * linked hubs each game tick. Scan keeps the per-planet records in step with the factory's entity
 * pool. On the host, Tick then rebuilds sender-to-receiver links from the peers that receivers
 * chose, and runs each hub's exchanger as sender, receiver or standby. Energy passes through the
 * shared _pending table: a sender adds energy owed to a receiver, and the receiver later draws it
 * into its own pool. Sending is paid for with items pulled from belts into the hub's storage slot,
 * and upgrades are paid for from two per-hub investment pools. CollectStates and ApplyStates copy
 * the host's state to clients, and Export and Import carry the records and pending table through
 * the save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using crecheng.DSPModSave;                 // 存档 ======

namespace EnergyHub
{
    /// <summary>
    /// All state is static, so one set of records serves every planet at once; Clear or Import must
    /// reset it before a different game's data is used.
    /// </summary>
    public static class HubManager
    {
        /// <summary>
        /// Outer key is planet id, inner key is entity id. A planet gets an entry the first time
        /// Scan sees it and keeps that entry even after its last hub is removed, which is why Tick
        /// skips empty inner maps.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, HubInfo>> _byPlanet = new Dictionary<int, Dictionary<int, HubInfo>>();
        /// <summary>
        /// Keyed by the receiving hub's packed Key. AddPending keeps values at zero or above.
        /// Disconnect, DropPeersOf and Scan remove an entry when its receiver loses its link or its
        /// entity.
        /// </summary>
        private static readonly Dictionary<long, long> _pending = new Dictionary<long, long>(); // 发送端正在向该接收端传送的能量
        /// <summary>
        /// Together with _lastPlanetId, this lets an unforced Scan return at once when it is asked
        /// about the same factory and planet as the previous call; Clear and Import reset both so
        /// the next scan runs in full.
        /// </summary>
        private static PlanetFactory _lastFactory;
        private static int _lastPlanetId = -1;
        /// <summary>
        /// Seconds accumulated toward the next forced scan, which Tick performs every 0.5 s.
        /// </summary>
        private static float _scanTimer;
        private static float _acc;
        /// <summary>
        /// Index into the list of non-local planets that ScanOneRemote rebuilds on each call; it
        /// wraps to 0 when it runs past the end.
        /// </summary>
        private static int _remoteScanCursor;

        // 发送端→它的接收端（运行时缓存，每 tick 从链路重建）
        private static readonly Dictionary<long, List<long>> _sendTargets = new Dictionary<long, List<long>>();

        // 发送端本 tick 的配送菜单（复用，避免每帧分配）
        private struct SendTarget { public long key; public int planet, entity; public bool cross; public long weight, room, grant; }
        /// <summary>
        /// DeliverToReceivers fills this with one entry per eligible receiver: weight is the amount
        /// the receiver wants, room is the space left under its pending cap, grant is what it has
        /// been given so far, and cross says whether the transfer leaves the sender's star system.
        /// Entries are structs, so the code copies one out, changes it and stores it back.
        /// </summary>
        private static readonly List<SendTarget> _sendBuf = new List<SendTarget>();

        // 星球→恒星缓存（跨星判断每 tick 都要用）
        private static readonly Dictionary<int, int> _starOf = new Dictionary<int, int>();

        /// <summary>
        /// Raised at the end of every Scan that gets past the empty-pool check, whether or not any
        /// record changed.
        /// </summary>
        public static event Action OnHubsChanged;

        /// <summary>
        /// Returns the live table itself, the same one Tick reads and writes.
        /// </summary>
        public static Dictionary<long, long> Pending { get { return _pending; } }
        /// <summary>
        /// Includes every planet scanned or loaded since the last Clear or Import, even planets
        /// that no longer have hubs.
        /// </summary>
        public static IEnumerable<int> KnownPlanets { get { return _byPlanet.Keys; } }

        /// <summary>
        /// Returns null when either the planet or the entity is unknown; ApplyStates, Connect and
        /// RebuildLinks rely on that null to skip hubs not scanned yet.
        /// </summary>
        public static HubInfo Get(int planetId, int entityId)
        {
            Dictionary<int, HubInfo> m;
            if (!_byPlanet.TryGetValue(planetId, out m)) return null;
            HubInfo info;
            return m.TryGetValue(entityId, out info) ? info : null;
        }

        public static Dictionary<int, HubInfo> GetPlanet(int planetId)
        {
            Dictionary<int, HubInfo> m;
            return _byPlanet.TryGetValue(planetId, out m) ? m : null;
        }

        /// <summary>
        /// Looks up the receiver's packed key; 0 means nothing is owed, whether the entry is
        /// missing or already drained.
        /// </summary>
        public static long GetPending(int planetId, int entityId)
        {
            long v;
            return _pending.TryGetValue(Key(planetId, entityId), out v) ? v : 0L;
        }

        /// <summary>
        /// Adds every pending entry whose upper 32 key bits equal planetId, which is all energy
        /// still owed to that planet's receivers. It walks the whole table, so its cost grows with
        /// the number of receivers.
        /// </summary>
        public static long GetPlanetPending(int planetId)
        {
            long sum = 0L;
            foreach (var kv in _pending)
                if ((int)(kv.Key >> 32) == planetId) sum += kv.Value;
            return sum;
        }

        // —— 扫描 ——
        public static void Scan(PlanetFactory factory, int planetId, bool force = false)
        {
            if (factory == null) return;
            // Without force, a repeat call for the same factory and planet does nothing. Tick
            // passes force every 0.5 s so that removed or reused entities are still noticed on the
            // local planet.
            if (!force && factory == _lastFactory && planetId == _lastPlanetId) return;
            _lastFactory = factory;
            _lastPlanetId = planetId;

            Dictionary<int, HubInfo> map;
            if (!_byPlanet.TryGetValue(planetId, out map))
            {
                map = new Dictionary<int, HubInfo>();
                _byPlanet[planetId] = map;
            }

            // Entity ids run from 1 up to entityCursor, so a cursor of 0 or 1 means there are no
            // entities. In that case the method returns before the removal step and before the
            // change event.
            var pool = factory.entityPool;
            int cursor = factory.entityCursor;
            if (pool == null || cursor <= 1) return;

            // 刷新位置（实体 id 可能被复用：位置突变 = 另一台建筑）
            for (int i = 1; i < cursor && i < pool.Length; i++)
            {
                var ed = pool[i];
                // A slot counts as a hub only when it is live (its stored id matches its index)
                // and its prototype id is 8000; all other entities are ignored.
                if (ed.id != i || ed.protoId != 8000) continue;
                HubInfo info;
                if (!map.TryGetValue(i, out info))
                {
                    // A new hub starts from HubInfo's defaults plus its current position.
                    map[i] = new HubInfo { entityId = i, planetId = planetId, pos = ed.pos, hasPos = true };
                }
                else if (!info.hasPos)
                {
                    // Records loaded from a save older than v3 have no position, so they adopt the
                    // current one instead of being treated as moved.
                    info.pos = ed.pos;
                    info.hasPos = true;
                }
                else if ((info.pos - ed.pos).sqrMagnitude > 1f)
                {
                    // 实体已复用为新建筑：原记录属于另一台已拆除的枢纽，必须重置。
                    Plugin.Log.LogInfo("枢纽 #" + i + "（星球 " + planetId + "）位置变了，原记录来自另一台已拆除的建筑（实体 id 被复用）：已重置为待机、并清掉旧的对接关系");
                    // A squared distance above 1 means the entity at this id is more than 1 unit
                    // from where it was. Mode, peer and link state go back to standby defaults,
                    // and any energy owed to this id is dropped. Totals, level and the investment
                    // pools are kept.
                    info.mode = (int)HubMode.Store;
                    info.peerPlanetId = -1;
                    info.peerEntityId = 0;
                    info.linked = false;
                    info.peerValid = false;
                    info.peerUnloaded = false;
                    info.pos = ed.pos;
                    _pending.Remove(Key(planetId, i));
                }
            }
            // 删除已拆除的
            List<int> dead = null;
            // Ids are gathered first and removed afterwards, since a Dictionary cannot change
            // while foreach walks it. An id is dead when it lies past the pool, when its slot is
            // free or reused, or when its prototype is no longer 8000.
            foreach (var kv in map)
            {
                int id = kv.Key;
                if (id >= pool.Length || pool[id].id != id || pool[id].protoId != 8000)
                {
                    if (dead == null) dead = new List<int>();
                    dead.Add(id);
                }
            }
            if (dead != null)
            {
                foreach (var id in dead)
                {
                    map.Remove(id);
                    // Receivers that chose this hub as their sender lose that link, and any energy
                    // owed to this id is discarded.
                    DropPeersOf(planetId, id);
                    _pending.Remove(Key(planetId, id));
                }
            }
            if (OnHubsChanged != null) OnHubsChanged();
        }

        // —— 跨机状态同步（由 StateSync 调用）——
        public static void CollectStates(System.IO.BinaryWriter w)
        {
            // 两遍遍历：先收集再写，避免在 foreach 中改结构
            List<HubInfo> all = new List<HubInfo>(32);
            // Collects every non-null record across all planets, loaded or not, so clients also
            // get state for remote hubs.
            foreach (var kv in _byPlanet)
            {
                if (kv.Value == null) continue;
                foreach (var p in kv.Value)
                    if (p.Value != null) all.Add(p.Value);
            }
            // Per-hub layout, which ApplyStates reads back in the same order: planet and entity as
            // int, mode and level as byte (level clamped to 1..20), then pool energy, capacity,
            // upAcc and upMat as long, peer planet and entity as int, totals sent and received as
            // long, and one flag byte. That is 67 bytes per hub after the leading count.
            w.Write(all.Count);
            for (int i = 0; i < all.Count; i++)
            {
                var info = all[i];
                w.Write(info.planetId);
                w.Write(info.entityId);
                w.Write((byte)info.mode);
                w.Write((byte)Mathf.Clamp(info.level, 1, 20));
                long pool = 0;
                PowerExchangerComponent exc;
                // Pool energy is written as 0 when the planet's factory or the exchanger cannot be
                // reached, for example when that planet is not loaded.
                if (TryGetExc(info.planetId, info.entityId, out exc)) pool = exc.currPoolEnergy;
                w.Write(pool);
                w.Write(info.Capacity);
                w.Write(info.upAcc);
                w.Write(info.upMat);
                w.Write(info.peerPlanetId);
                w.Write(info.peerEntityId);
                w.Write(info.totalSent);
                w.Write(info.totalReceived);
                // Flag bits: 1 linked, 2 boost active, 4 item starved, 8 effect target on
                // (fxTarget above 0.5).
                byte flags = 0;
                if (info.linked) flags |= 1;
                if (info.boostActive) flags |= 2;
                if (info.itemStarved) flags |= 4;
                if (info.fxTarget > 0.5f) flags |= 8;
                w.Write(flags);
            }
        }

        public static void ApplyStates(System.IO.BinaryReader r)
        {
            int n = r.ReadInt32();
            // A count below 0 or above 4096 makes the method return without reading any records.
            if (n < 0 || n > 4096) return;
            for (int i = 0; i < n; i++)
            {
                int planetId = r.ReadInt32();
                int entityId = r.ReadInt32();
                int mode = r.ReadByte();
                int level = r.ReadByte();
                long pool = r.ReadInt64();
                long cap = r.ReadInt64();
                long upAcc = r.ReadInt64();
                long upMat = r.ReadInt64();
                int peerPid = r.ReadInt32();
                int peerEid = r.ReadInt32();
                long sent = r.ReadInt64();
                long recv = r.ReadInt64();
                int flags = r.ReadByte();

                // Every field of the record has been read before this lookup, so skipping an
                // unknown hub still leaves the reader at the start of the next record.
                HubInfo info = Get(planetId, entityId);
                if (info == null) continue; // 本机该星球尚未扫描到
                // Mode and level change only when the received value is in range; otherwise the
                // local value stays. Capacity is not stored here; it serves only to bound the pool
                // below.
                if (mode >= (int)HubMode.Store && mode <= (int)HubMode.Max) info.mode = mode;
                if (level >= 1 && level <= 20) info.level = level;
                info.upAcc = upAcc;
                info.upMat = upMat;
                info.peerPlanetId = peerPid;
                info.peerEntityId = peerEid;
                info.totalSent = sent;
                info.totalReceived = recv;
                info.linked = (flags & 1) != 0;
                info.boostActive = (flags & 2) != 0;
                info.itemStarved = (flags & 4) != 0;
                info.fxTarget = (flags & 8) != 0 ? 1f : 0f;
                // Clients do not run RebuildLinks, so the counts shown come from the link flag
                // alone. A linked sender therefore shows one receiver, however many it has on the
                // host.
                if (info.mode == (int)HubMode.Send) info.receiverCount = info.linked ? 1 : 0;
                else if (info.mode == (int)HubMode.Receive) info.senderCount = info.linked ? 1 : 0;

                PowerExchangerComponent exc;
                // TryGetExc returns a copy of the struct, so the changed copy is written back to
                // excPool.
                if (TryGetExc(planetId, entityId, out exc))
                {
                    // 客户端的池以主机为准，钳到 [0, 容量]
                    long v = Math.Min(pool, Math.Max(cap, 0L));
                    // The pool follows the host but is held within [0, capacity]. Example: pool
                    // 500 with capacity 300 gives 300; a negative capacity or a negative pool
                    // gives 0.
                    exc.currPoolEnergy = Math.Max(0L, v);
                    PlanetFactory f = FactoryOf(planetId);
                    f.powerSystem.excPool[f.entityPool[entityId].powerExcId] = exc;
                }
            }
        }

        private static bool TryGetExc(int planetId, int entityId, out PowerExchangerComponent exc)
        {
            // Fails and leaves a default struct when the planet's factory, entity pool or power
            // system is missing, when the entity slot is not live, or when the exchanger index is
            // outside excPool. Index 0 counts as no exchanger.
            exc = default(PowerExchangerComponent);
            PlanetFactory factory = FactoryOf(planetId);
            if (factory == null || factory.entityPool == null || factory.powerSystem == null) return false;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return false;
            EntityData ed = factory.entityPool[entityId];
            if (ed.id != entityId || ed.powerExcId <= 0 || ed.powerExcId >= factory.powerSystem.excPool.Length) return false;
            exc = factory.powerSystem.excPool[ed.powerExcId];
            return true;
        }

        // —— 客户端的能量池显示（不真正搬运，只让面板/特效活起来）——
        private static void ClientVisualTick()
        {
            // Runs on clients in place of the host loop. For each hub whose exchanger can be
            // reached, it applies the level's capacity and rate so pool size and limits match the
            // level received by ApplyStates. No energy moves and _pending is left alone.
            foreach (var kv in _byPlanet)
            {
                PlanetFactory factory = FactoryOf(kv.Key);
                if (factory == null || factory.entityPool == null || factory.powerSystem == null) continue;
                foreach (var kv2 in kv.Value)
                {
                    HubInfo info = kv2.Value;
                    if (info == null) continue;
                    PowerExchangerComponent exc;
                    // ApplyLevel works on a local copy from TryGetExc, which is then written
                    // back to the power system's pool.
                    if (!TryGetExc(kv.Key, kv2.Key, out exc)) continue;
                    ApplyLevel(info, ref exc);
                    factory.powerSystem.excPool[factory.entityPool[kv2.Key].powerExcId] = exc;
                }
            }
        }

        // —— 核心 tick ——
        public static void Tick(float dt)
        {
            // Needs a loaded game and a local planet with a factory; otherwise nothing runs,
            // including transfers on remote planets.
            if (GameMain.data == null) return;
            PlanetData curPlanet = GameMain.localPlanet;
            if (curPlanet == null || curPlanet.factory == null) return;
            PlanetFactory curFactory = curPlanet.factory;
            int curPlanetId = curPlanet.id;

            _scanTimer += dt;
            // Every 0.5 s the local planet is rescanned with force and one remote planet is
            // scanned in turn. Between those, the unforced Scan returns at once unless the factory
            // differs from the one last scanned.
            if (_scanTimer >= 0.5f)
            {
                _scanTimer = 0f;
                Scan(curFactory, curPlanetId, true);
                ScanOneRemote(curPlanetId);
            }
            else
            {
                Scan(curFactory, curPlanetId, false);
            }

            // 清理无主特效：必须在客户端分支之前，否则客户端上永远不跑
            try { HubEffect.Prune(curFactory, curPlanetId); }
            catch (Exception fe) { if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning("特效清理异常: " + fe.Message); }

            // With no known planets the link cache is emptied, so LinkUsage and DeliverToReceivers
            // find no targets.
            if (_byPlanet.Count == 0) { _sendTargets.Clear(); return; }
            // Clients stop here, so only the host moves energy and consumes items.
            if (!MP.IsHost) { ClientVisualTick(); return; }

            // Links are rebuilt from scratch every host tick before any hub runs. This way each
            // sender sees this tick's receivers in _sendTargets, and every linked flag is current.
            RebuildLinks(curPlanetId, curFactory, curFactory.powerSystem);

            // Effects are synced only for hubs on the local planet; hubs elsewhere still transfer,
            // but they get a null parent.
            Transform curHubParent = curPlanet.gameObject != null ? curPlanet.gameObject.transform : null;

            foreach (var planetEntry in _byPlanet)
            {
                int planetId = planetEntry.Key;
                Dictionary<int, HubInfo> byEntity = planetEntry.Value;
                if (byEntity == null || byEntity.Count == 0) continue;
                PlanetFactory factory = FactoryOf(planetId);
                // Hubs on planets whose factory is not loaded are skipped and neither send nor
                // receive, but energy already pending for them stays in the table.
                if (factory == null || factory.powerSystem == null || factory.entityPool == null) continue;
                PowerSystem ps = factory.powerSystem;

                Transform hubParent = (planetId == curPlanetId) ? curHubParent : null;
                foreach (var e in byEntity)
                {
                    HubInfo info = e.Value;
                    int entityId = e.Key;
                    if (entityId >= factory.entityPool.Length) continue;
                    EntityData ed = factory.entityPool[entityId];
                    if (ed.id != entityId || ed.powerExcId <= 0 || ed.powerExcId >= ps.excPool.Length) continue;
                    // exc is a copy of the exchanger struct; every change below reaches excPool
                    // only through the write-back after the switch.
                    PowerExchangerComponent exc = ps.excPool[ed.powerExcId];
                    ApplyLevel(info, ref exc);

                    // Per-tick transfer cap, scaled by frame time relative to 60 ticks per second
                    // and clamped to 0.2..3 times. Example: dt = 1/30 s gives a factor of 2; dt =
                    // 0.1 s would give 6 and is held at 3.
                    long cap = (long)(C.TransferPerTickOf(info.level) * Mathf.Clamp(dt * 60f, 0.2f, 3f));
                    // The slot is grown before belts are read, so new item kinds have cells to go
                    // into.
                    EnsureSlotSize(GetStorage(factory, ed.storageId));

                    PullItemsFromBelts(factory, ed.storageId, entityId, exc);

                    // Upgrade materials in the slot move into the investment pools at most once
                    // every 0.25 s per hub.
                    info.absorbTimer -= dt;
                    if (info.absorbTimer <= 0f)
                    {
                        info.absorbTimer = 0.25f;
                        AbsorbUpgradeItems(info, factory, ed.storageId);
                    }

                    long moved = 0;
                    info.boostActive = false;
                    // hadOutput captures the exchanger's activity before this tick's changes; for
                    // senders it keeps the effect lit.
                    bool hadOutput = exc.currEnergyPerTick > 0 || exc.currPoolEnergy > 0;
                    bool gridLive = exc.networkId > 0 && NetHasPower(ps, exc.networkId);
                    // gridHold counts down in seconds. The branches reset it to 1.5 after any
                    // activity, so the effect stays on briefly after activity stops.
                    info.gridHold = Mathf.Max(0f, info.gridHold - dt);
                    float energyTarget = 0f;
                    string idleReason = "未接入电网";

                    // Resetting the battery hold here means a later switch to Send or Receive
                    // starts with the battery at rest.
                    if (info.mode == (int)HubMode.Store)
                    {
                        info.storageDir = 0;
                        info.storageHold = 0f;
                    }

                    switch ((HubMode)info.mode)
                    {
                        case HubMode.Send:
                        {
                            // loggedLink remembers the previous tick's link state, so the message
                            // is logged only when the state changes.
                            bool lastLink = info.loggedLink;
                            info.loggedLink = info.linked;
                            if (lastLink != info.linked)
                                Plugin.Log.LogInfo("枢纽 #" + entityId + (info.linked ? " 对接成功：接收端 ×" + info.receiverCount + "，开始发送"
                                                                                       : " 对接断开：没有接收端连接，停止发送（蓄电器照常工作）"));
                            // The battery direction sets the exchanger state: -1 while discharging
                            // and 1 otherwise. Unless it is discharging, ApplyChargeCap limits the
                            // rate to the grid's idle energy.
                            int batDir = BatteryDir(info, exc, ps, dt);
                            exc.state = batDir < 0 ? -1f : 1f;
                            exc.targetState = exc.state;
                            ApplyChargeCap(info, ref exc, batDir >= 0 ? 1 : 0, ps);
                            if (hadOutput || batDir != 0) info.gridHold = 1.5f;
                            energyTarget = hadOutput || batDir != 0 || info.gridHold > 0f ? 1f : 0f;
                            idleReason = exc.networkId > 0 ? (info.linked ? "本星球电网没有空闲能量" : "没有接收端连接（蓄电器照常工作）") : "没有接入电网";
                            long pool = exc.currPoolEnergy;
                            info.itemStarved = false;
                            // Item 1143 in the slot doubles the per-tick move limit; it is used up
                            // only on ticks where something was actually sent.
                            int have = CountItem(factory, ed.storageId, 1143);
                            bool boost = have > 0;
                            long maxMove = boost ? (long)(cap * 2f) : cap;
                            if (info.linked && pool > 0)
                            {
                                // Example: cap 1000 with boost gives maxMove 2000, so with 1500 in
                                // the pool the offer is 1500. Only what DeliverToReceivers
                                // actually grants leaves the pool.
                                long offer = Math.Min(pool, maxMove);
                                long sent = DeliverToReceivers(factory, ed.storageId, info, offer);
                                if (sent > 0)
                                {
                                    exc.currPoolEnergy -= sent;
                                    info.totalSent += sent;
                                    moved = sent;
                                    if (boost) ConsumeBoost(factory, ed.storageId, info, have, dt);
                                }
                            }
                            info.boostActive = boost && moved > 0;
                            // Without the boost item, the fractional consumption counter is reset,
                            // so a partial second is not carried into the next boosted period.
                            if (!boost) info.boostAcc = 0f;
                            info.diagTimer -= dt;
                            if (info.diagTimer <= 0f)
                            {
                                // Diagnostics are logged every 2 s. expectRx is the pending amount
                                // of the first target only; -1 means this sender has no targets.
                                info.diagTimer = 2f;
                                long expectRx = -1; string rxList = "无";
                                List<long> tgt;
                                if (_sendTargets.TryGetValue(Key(info.planetId, info.entityId), out tgt) && tgt != null && tgt.Count > 0)
                                {
                                    long t0 = tgt[0]; expectRx = GetPending((int)(t0 >> 32), (int)(t0 & 0xffffffffL));
                                    rxList = "";
                                    for (int ti = 0; ti < tgt.Count; ti++)
                                    {
                                        int tp = (int)(tgt[ti] >> 32), te = (int)(tgt[ti] & 0xffffffffL);
                                        PlanetFactory f0 = FactoryOf(tp);
                                        if (ti > 0) rxList += ",";
                                        rxList += "#" + te + "@" + tp + (f0 == null ? "(未加载)" : "(已加载)");
                                    }
                                }
                                Plugin.Log.LogInfo("[发送] #" + entityId + " 星球=" + planetId + " 池=" + exc.currPoolEnergy + " 单tick上限=" + cap + " 实投=" + moved + " 矩阵=" + CountItem(factory, ed.storageId, Items.InformationMatrix) + " 提速剂=" + CountItem(factory, ed.storageId, 1143) + (info.boostActive ? "（提速中 ×2）" : "") + " 缺料=" + (info.itemStarved ? "是" : "否") + " 蓄电器=" + (info.storageDir > 0 ? "充" : info.storageDir < 0 ? "放" : "停") + " 电网空闲=" + GridIdleOf(ps, exc) + "J/tick（" + (GridIdleOf(ps, exc) * 60) + "W） 接收端=" + rxList + " 对端在途=" + expectRx);
                            }
                            break;
                        }
                        case HubMode.Receive:
                        {
                            // A linked receiver always has exactly one sender and never counts
                            // receivers of its own.
                            info.senderCount = info.linked ? 1 : 0;
                            info.receiverCount = 0;
                            int batDir = BatteryDir(info, exc, ps, dt);
                            // Receivers sit at -1 unless the battery logic wants to charge, and
                            // the charge cap applies only in that case.
                            exc.state = batDir > 0 ? 1f : -1f;
                            exc.targetState = exc.state;
                            ApplyChargeCap(info, ref exc, batDir > 0 ? 1 : 0, ps);

                            long freeRoom = info.Capacity - exc.currPoolEnergy;
                            if (freeRoom < 0) freeRoom = 0;
                            // Demand published to the sender is up to 5 seconds of this hub's own
                            // exchange rate, plus the grid's per-second shortfall out of the room
                            // left. Example: capacity 10000 and pool 2000 give room 8000; a rate
                            // of 10 J/tick gives myRate 600 and myWant 3000; a shortfall of 20
                            // J/tick gives gridWant 1200; demand is 3000 + min(5000, 1200) = 4200.
                            long myRate = C.ExchangePerTickOf(info.level) * 60;
                            long myWant = Math.Min(freeRoom, myRate * 5);
                            long gridWant = 0;
                            if (exc.networkId > 0 && exc.networkId < ps.netPool.Length)
                            {
                                PowerNetwork net = ps.netPool[exc.networkId];
                                long x = net.energyRequired - net.energyCapacity;
                                if (x > 0) gridWant = x * 60;
                            }
                            long rest = freeRoom - myWant;
                            info.demand = myWant + (rest > 0 ? Math.Min(rest, gridWant) : 0);
                            // The stamp lets DeliverToReceivers and FillPeers treat this demand as
                            // fresh for 3 s.
                            info.demandFresh = true;
                            info.demandStamp = Time.time;

                            // consumed keeps the pending amount from before this tick's draw,
                            // while pend is reduced as energy is taken so the log shows what is
                            // still owed.
                            long pend = GetPending(planetId, entityId);
                            long consumed = pend;
                            if (info.linked && pend > 0)
                            {
                                long room = info.Capacity - exc.currPoolEnergy;
                                long cap2 = (long)(cap * 2f);
                                // Pending energy moves into the pool, limited by the amount owed,
                                // the free room and twice the per-tick cap. Example: 5000 pending,
                                // room 800, cap 1000 gives take 800; the remaining 4200 waits for
                                // later ticks.
                                long take = Math.Min(Math.Min(pend, room), cap2);
                                if (take > 0)
                                {
                                    exc.currPoolEnergy += take;
                                    AddPending(Key(planetId, entityId), -take);
                                    pend -= take;
                                    info.totalReceived += take;
                                    moved = take;
                                }
                            }
                            bool hadStorage = moved > 0 || consumed > 0 || exc.currPoolEnergy > 0;
                            if (hadStorage || batDir != 0) info.gridHold = 1.5f;
                            energyTarget = ((info.linked && (hadStorage || info.gridHold > 0f)) || batDir != 0) ? 1f : 0f;
                            idleReason = exc.networkId > 0 ? (info.linked ? "没有在途能量" : "未连接发送端（蓄电器照常工作）") : "没有接入电网";
                            info.diagTimer -= dt;
                            if (info.diagTimer <= 0f)
                            {
                                info.diagTimer = 2f;
                                Plugin.Log.LogInfo("[接收] #" + entityId + " 池=" + exc.currPoolEnergy + "/" + info.Capacity + " 在途=" + pend + " 链路=" + (info.linked ? "有效" : (info.peerValid ? "对端已选但本机未通电" : "未连接")) + " 已收=" + info.totalReceived);
                            }
                            break;
                        }
                        case HubMode.Store:
                        default:
                            // Standby zeroes the exchanger state, clears link flags and counts,
                            // and lights the effect only while the grid has power.
                            exc.state = 0f;
                            exc.targetState = 0f;
                            info.linked = false;
                            info.receiverCount = 0;
                            info.senderCount = 0;
                            info.storageDir = 0;
                            info.storageHold = 0f;
                            info.gridHold = 0f;
                            energyTarget = gridLive ? 1f : 0f;
                            idleReason = exc.networkId > 0 ? "电网里没有电" : "没有接入电网";
                            break;
                    }

                    // Writes the modified copy back; without this the exchanger would keep its old
                    // state, rate and pool.
                    ps.excPool[ed.powerExcId] = exc;

                    info.fxTarget = energyTarget;
                    if (energyTarget > 0.5f)
                        info.fxReason = "";
                    else
                        info.fxReason = idleReason;
                    // The effect level rises at 0.85 per second and falls at 1.8 per second, so
                    // going from 0 to 1 takes about 1.2 s and from 1 to 0 about 0.56 s.
                    float step = (energyTarget > info.fxLevel ? 0.85f : 1.8f) * dt;
                    info.fxLevel = Mathf.MoveTowards(info.fxLevel, energyTarget, step);

                    if (hubParent != null)
                    {
                        try
                        {
                            // The effect is shown while the hub is on a network, not in standby,
                            // or still fading out.
                            bool active = exc.networkId > 0 || info.mode != (int)HubMode.Store || info.fxLevel > 0.01f;
                            HubEffect.Sync(planetId, hubParent, entityId, ed.pos, ed.rot, (HubMode)info.mode, active, info.ratePerSecond, info.fxLevel);
                        }
                        catch (Exception ex) { if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning("特效同步异常: " + ex.Message); }
                    }

                    bool editorOn = info.fxTarget > 0.5f;
                    // A line is logged on the first tick of each record and again whenever the
                    // effect target flips between on and off.
                    if (!info.fxLoggedOnce || editorOn != info.fxLoggedOn)
                    {
                        info.fxLoggedOnce = true;
                        info.fxLoggedOn = editorOn;
                        string m = info.mode == (int)HubMode.Send ? "发送" : info.mode == (int)HubMode.Receive ? "接收" : "待机";
                        Plugin.Log.LogInfo("枢纽 #" + entityId + "（" + m + "）特效" + (editorOn ? "启动" : "停止：" + info.fxReason));
                    }

                    info.lastTickEnergy = moved;
                    float rate = (float)moved * 60f;
                    // ratePerSecond is a smoothed J/s figure. Each tick it moves 12% of the way
                    // toward this tick's moved × 60, so after 20 steady ticks less than 8% of the
                    // old gap remains.
                    info.ratePerSecond = Mathf.Lerp(info.ratePerSecond, rate, 0.12f);
                }
            }
        }

        private static bool NetHasPower(PowerSystem ps, int networkId)
        {
            // A network counts as live when it has generating capacity, stored energy or energy
            // served. Id 0 and ids outside netPool mean no network.
            if (ps == null || ps.netPool == null) return false;
            if (networkId <= 0 || networkId >= ps.netPool.Length) return false;
            var net = ps.netPool[networkId];
            return net != null && (net.energyCapacity > 0 || net.energyStored > 0 || net.energyServed > 0);
        }

        public static void ApplyLevel(HubInfo info, ref PowerExchangerComponent exc)
        {
            // Clamps the stored level to 1..20, then sets the exchanger's pool capacity and rate
            // to C's values for that level. Energy above a lowered capacity is cut off. In the
            // host's Send and Receive branches, ApplyChargeCap replaces the rate later in the same
            // tick.
            if (info == null) return;
            if (info.level < 1) info.level = 1;
            if (info.level > 20) info.level = 20;
            long cap = C.PoolOf(info.level);
            if (exc.maxPoolEnergy != cap) exc.maxPoolEnergy = cap;
            if (exc.currPoolEnergy > cap) exc.currPoolEnergy = cap;
            long rate = C.ExchangePerTickOf(info.level);
            if (exc.energyPerTick != rate) exc.energyPerTick = rate;
        }

        // —— 升级 ——
        public static bool Upgrade(HubInfo info, PlanetFactory factory, int storageId, out string msg)
        {
            // Returns false with msg set on every refusal. Slot items are absorbed into the pools
            // before the material checks, so that move stays in place even when the upgrade is
            // then refused.
            msg = "";
            if (info == null) return false;
            if (info.level >= 20)
            {
                msg = "已经是满级（" + 20 + " 级）";
                return false;
            }
            StorageComponent stg = GetStorage(factory, storageId);
            if (stg == null)
            {
                msg = "读不到卡槽";
                return false;
            }
            // 两种材料：任一不足就拒绝，都够才升级
            const int accId = 2206;
            int accNeed = info.UpgradeNeed;
            int matId = Items.GravitonMatrix;
            int matNeed = info.UpgradeMatNeed;
            // 先把卡槽里已有的升级材料吸进各自的投入池——已投 + 背包一起核
            AbsorbUpgradeItems(info, factory, storageId);
            // Each material's budget is its pool plus the bag. Example: 30 invested and 25 in the
            // bag against a need of 50 passes. The slot is not counted here because absorption has
            // already moved what was missing from it.
            long budgetAcc = info.upAcc + CountBag(accId);
            long budgetMat = info.upMat + CountBag(matId);
            if (budgetAcc < accNeed)
            {
                msg = "缺少" + Items.Name(accId) + "：" + budgetAcc + " / " + accNeed
                    + "（已投 " + info.upAcc + " + 背包 " + CountBag(accId) + "）";
                return false;
            }
            if (budgetMat < matNeed)
            {
                msg = "缺少" + Items.Name(matId) + "：" + budgetMat + " / " + matNeed
                    + "（已投 " + info.upMat + " + 背包 " + CountBag(matId) + "）";
                return false;
            }
            // 扣除：各自投入池优先，背包兜底
            ConsumeUpgradePool(info, factory, accId, accNeed);
            ConsumeUpgradePool(info, factory, matId, matNeed);
            int newLevel = info.level + 1;
            info.level = newLevel;
            // Battery direction and hold are reset, so the new level's rate starts from rest.
            info.storageDir = 0;
            info.storageHold = 0f;
            Plugin.Log.LogInfo("枢纽 #" + info.entityId + "（星球 " + info.planetId + "）能量池升级到 " + info.level + " 级："
                + "容量 " + info.Capacity + " J，功率 " + C.ExchangePerTickOf(info.level) + " J/tick，"
                + "消耗 " + Items.Name(accId) + " ×" + accNeed + " + " + Items.Name(matId) + " ×" + matNeed
                + "（下一级需 " + C.UpgradeCostOf(info.level) + " + " + C.UpgradeMatCostOf(info.level) + "）");
            msg = "升级成功：能量池 " + info.level + " 级，" + UI.FmtEnergy(info.Capacity);
            return true;
        }

        // 把卡槽里的升级材料吸进投入池（只取缺的那部分），两种材料各自一个投入池
        public static void AbsorbUpgradeItems(HubInfo info, PlanetFactory factory, int storageId)
        {
            if (info == null || factory == null || storageId <= 0) return;
            // At level 20 nothing is absorbed, and materials stay in the slot.
            if (info.level >= 20) return;
            // Item 2206 fills upAcc and Items.GravitonMatrix fills upMat, each up to its own need
            // for the current level.
            AbsorbUpgradeOne(info, factory, storageId, 2206, info.UpgradeNeed, true);
            AbsorbUpgradeOne(info, factory, storageId, Items.GravitonMatrix, info.UpgradeMatNeed, false);
        }

        private static void AbsorbUpgradeOne(HubInfo info, PlanetFactory factory, int storageId, int itemId, int need, bool isAcc)
        {
            // Moves from the slot only the part still missing. Example: need 50, 30 already
            // invested, 40 in the slot gives take 20, and the pool reaches 50.
            if (itemId <= 0 || need <= 0) return;
            long have = isAcc ? info.upAcc : info.upMat;
            long left = need - have;
            if (left <= 0) return;
            int inSlot = CountItem(factory, storageId, itemId);
            if (inSlot <= 0) return;
            int take = (int)Math.Min(inSlot, left);
            if (take <= 0) return;
            ConsumeItem(factory, storageId, itemId, take);
            if (isAcc) info.upAcc += take; else info.upMat += take;
        }

        // 扣升级材料：优先投入池里的，不足再扣背包
        private static void ConsumeUpgradePool(HubInfo info, PlanetFactory factory, int itemId, int need)
        {
            if (need <= 0 || itemId <= 0) return;
            // The pool is chosen by item id: 2206 maps to upAcc and any other id maps to upMat.
            bool isAcc = itemId == 2206;
            // 只减本物品自己那一池
            long ownHave = isAcc ? info.upAcc : info.upMat;
            // Example: need 50 with 30 pooled empties the pool and takes the other 20 from the
            // bag.
            int fromPool = (int)Math.Min(ownHave, need);
            if (fromPool > 0)
            {
                if (isAcc) info.upAcc -= fromPool; else info.upMat -= fromPool;
            }
            int fromBag = need - fromPool;
            if (fromBag <= 0) return;
            TakeBag(itemId, fromBag);
        }

        // 主动往投入框里加：先吸一轮，再算本物品池还差多少，从背包扣（只扣缺的部分）
        public static int InvestUpgrade(HubInfo info, PlanetFactory factory, int storageId, int itemId, int n)
        {
            // Moves items from the bag into the pool for itemId, never beyond what the current
            // level still needs, and returns how many were taken. Example: need 50, 45 pooled, n
            // 10 asks the bag for 5.
            if (info == null || itemId <= 0 || n <= 0) return 0;
            if (info.level >= 20) return 0;
            // Absorbing slot items first means the bag is only asked for what the slot could not
            // supply.
            AbsorbUpgradeItems(info, factory, storageId);
            bool isAcc = itemId == 2206;
            int need = isAcc ? info.UpgradeNeed : info.UpgradeMatNeed;
            long have = isAcc ? info.upAcc : info.upMat;
            long left = need - have;
            if (left <= 0) return 0;
            int want = (int)Math.Min(n, left);
            int taken = TakeBag(itemId, want);
            if (taken > 0)
            {
                if (isAcc) info.upAcc += taken; else info.upMat += taken;
            }
            return taken;
        }

        // 撤回投入：只从投入池退，背包装不下的就回卡槽
        public static int RefundUpgrade(HubInfo info, PlanetFactory factory, int storageId, int itemId)
        {
            // Returns the whole pool for one material: to the bag first, then to the storage slot
            // for whatever the bag refuses. The pool drops only by what one of them accepted, so
            // anything neither could take stays invested.
            if (info == null || factory == null || itemId <= 0) return 0;
            bool isAcc = itemId == 2206;
            // 只退本物品自己的池
            long have = isAcc ? info.upAcc : info.upMat;
            if (have <= 0) return 0;
            // The pool is a long while the item calls take an int, so the amount is held to int
            // range.
            int maxBack = (int)Math.Min(have, int.MaxValue);
            int backed = AddToBag(itemId, maxBack);
            if (backed < maxBack)
            {
                int rest = maxBack - backed;
                StorageComponent stg = GetStorage(factory, storageId);
                int restInc;
                if (stg != null) { backed += stg.AddItem(itemId, rest, 0, out restInc, false); stg.NotifyStorageChange(); }
            }
            if (backed > 0)
            {
                if (isAcc) info.upAcc -= backed; else info.upMat -= backed;
            }
            return backed;
        }

        private static int AddToBag(int itemId, int n)
        {
            // Returns how many the player's package accepted; returns 0 when there is no player or
            // the call throws.
            if (n <= 0 || itemId <= 0) return 0;
            try
            {
                Player player = GameMain.mainPlayer;
                if (player == null || player.package == null) return 0;
                int inc;
                return player.package.AddItem(itemId, n, 0, out inc, false);
            }
            catch { return 0; }
        }

        private static int TakeBag(int itemId, int n)
        {
            // Returns how many were actually removed, which can be fewer than n; returns 0 with no
            // player or on an exception.
            if (n <= 0 || itemId <= 0) return 0;
            try
            {
                Player player = GameMain.mainPlayer;
                if (player == null || player.package == null) return 0;
                int inc;
                return player.package.TakeItem(itemId, n, out inc);
            }
            catch { return 0; }
        }

        public static int CountBag(int itemId)
        {
            try
            {
                Player player = GameMain.mainPlayer;
                if (player == null || player.package == null || itemId <= 0) return 0;
                return player.package.GetItemCount(itemId);
            }
            catch { return 0; }
        }

        private static PlanetFactory FactoryOf(int planetId)
        {
            // Returns null for unknown planets and for planets whose factory is not loaded;
            // callers treat null as an unloaded planet.
            try
            {
                if (GameMain.data == null || GameMain.data.galaxy == null) return null;
                PlanetData p = GameMain.data.galaxy.PlanetById(planetId);
                return p != null ? p.factory : null;
            }
            catch { return null; }
        }

        private static void ScanOneRemote(int localPid)
        {
            // Rebuilds the list of non-local planets on each call and scans the one at the cursor.
            // Each remote planet is therefore refreshed once per count × 0.5 s; with three remote
            // planets, that is every 1.5 s. A planet that is not loaded still uses up its turn.
            List<int> remote = null;
            foreach (var kv in _byPlanet)
            {
                if (kv.Key == localPid) continue;
                if (remote == null) remote = new List<int>();
                remote.Add(kv.Key);
            }
            if (remote == null || remote.Count == 0) return;
            if (_remoteScanCursor >= remote.Count) _remoteScanCursor = 0;
            int pid = remote[_remoteScanCursor];
            _remoteScanCursor++;
            PlanetFactory f = FactoryOf(pid);
            // Scan then records this factory as the last one scanned, so the local planet's next
            // unforced Scan also runs in full.
            if (f != null) Scan(f, pid, false);
        }

        /// <summary>
        /// Packs the planet id into the upper 32 bits and the entity id, taken as unsigned, into
        /// the lower 32. Example: planet 103 and entity 5 give 103 × 4294967296 + 5 = 442381631493.
        /// Callers split a key back with key &gt;&gt; 32 and key &amp; 0xffffffff.
        /// </summary>
        private static long Key(int planetId, int entityId) { return ((long)planetId << 32) | (uint)entityId; }

        public static int PeekMode(int planetId, int entityId)
        {
            // Returns -1 for an unknown hub, otherwise the stored mode value.
            HubInfo info = Get(planetId, entityId);
            return info == null ? -1 : info.mode;
        }

        public static bool Connect(HubInfo me, int sendPlanetId, int sendEntityId)
        {
            // Only a receiver can pick a peer, and only a hub currently in Send mode; the link
            // itself is created later by RebuildLinks on the host.
            if (me == null || me.mode != (int)HubMode.Receive) return false;
            HubInfo send = Get(sendPlanetId, sendEntityId);
            if (send == null || send.mode != (int)HubMode.Send) return false;
            if (sendPlanetId == me.planetId)
                Plugin.Log.LogInfo("注意：枢纽 #" + me.entityId + " 连接的是同星球的发送终端 #" + sendEntityId + "（同一电网，仅适合测试，实际传能收益为 0）");
            me.peerPlanetId = sendPlanetId;
            me.peerEntityId = sendEntityId;
            // Clearing the stale and restored markers means neither carries over from the previous
            // peer.
            me.peerStale = false;
            me.restored = false;
            me.peerValid = true;
            Plugin.Log.LogInfo("枢纽 #" + me.entityId + "（星球 " + me.planetId + "）已连接发送终端 " + sendEntityId + "@星球 " + sendPlanetId);
            return true;
        }

        public static bool Disconnect(HubInfo me)
        {
            // Returns false when no peer is set. Energy already owed to this receiver is dropped,
            // not returned to the sender.
            if (me == null || me.peerPlanetId < 0) return false;
            long k = Key(me.planetId, me.entityId);
            long left;
            if (_pending.TryGetValue(k, out left) && left > 0)
            {
                _pending.Remove(k);
                Plugin.Log.LogInfo("枢纽 #" + me.entityId + " 断开，清掉本机在途 " + left + " J");
            }
            Plugin.Log.LogInfo("枢纽 #" + me.entityId + " 断开与终端 " + me.peerEntityId + "@星球 " + me.peerPlanetId + " 的连接");
            me.peerPlanetId = -1;
            me.peerEntityId = 0;
            me.restored = false;
            me.linked = false;
            me.peerValid = false;
            me.senderCount = 0;
            return true;
        }

        public static void DropPeersOf(int sendPlanetId, int sendEntityId)
        {
            // Clears the peer of every receiver, on any planet, that chose the given sender, and
            // discards energy owed to those receivers.
            foreach (var byPlanet in _byPlanet)
                foreach (var entry in byPlanet.Value)
                {
                    HubInfo r = entry.Value;
                    if (r.peerPlanetId == sendPlanetId && r.peerEntityId == sendEntityId)
                    {
                        r.peerPlanetId = -1;
                        r.peerEntityId = 0;
                        r.linked = false;
                        r.peerValid = false;
                        _pending.Remove(Key(r.planetId, r.entityId)); // 孤儿清理（同 Disconnect 的逻辑）
                    }
                }
        }

        public static void FillPeers(HubInfo me, List<PeerRow> rows)
        {
            // Fills rows for the panel. A receiver sees every Send hub as a selectable choice,
            // while a sender sees only the receivers pointing at it, which are not selectable.
            // Hubs in other modes and the hub itself are left out.
            rows.Clear();
            if (me == null) return;
            PlanetData planet = GameMain.localPlanet;
            int curPlanetId = planet != null ? planet.id : -1;
            PlanetFactory factory = planet != null ? planet.factory : null;
            PowerSystem ps = factory != null ? factory.powerSystem : null;
            foreach (var byPlanet in _byPlanet)
            {
                foreach (var entry in byPlanet.Value)
                {
                    HubInfo p = entry.Value;
                    if (p.entityId == me.entityId && p.planetId == me.planetId) continue;
                    bool wanted = me.mode == (int)HubMode.Receive && p.mode == (int)HubMode.Send;
                    bool linkedToMine = me.mode == (int)HubMode.Send && p.mode == (int)HubMode.Receive &&
                                        p.peerPlanetId == me.planetId && p.peerEntityId == me.entityId;
                    if (!wanted && !linkedToMine) continue;
                    var row = new PeerRow
                    {
                        planetId = p.planetId, entityId = p.entityId,
                        planetName = PlanetName(p.planetId),
                        samePlanet = p.planetId == curPlanetId,
                        selectable = wanted,
                        connected = me.peerPlanetId == p.planetId && me.peerEntityId == p.entityId,
                        peerLinks = p.receiverCount,
                        crossStar = IsCrossStar(me.planetId, p.planetId)
                    };
                    // Online state and pool energy are read only for hubs on the local planet;
                    // remote rows stay offline with a zero pool.
                    row.online = row.samePlanet && IsPowered(factory, ps, p.entityId);
                    if (row.samePlanet && ps != null && factory != null && factory.entityPool != null
                        && p.entityId > 0 && p.entityId < factory.entityPool.Length)
                    {
                        EntityData ed = factory.entityPool[p.entityId];
                        if (ed.id == p.entityId && ed.powerExcId > 0 && ed.powerExcId < ps.excPool.Length)
                            row.peerPool = ps.excPool[ed.powerExcId].currPoolEnergy;
                    }
                    // peerTotal shows what the peer has sent when it is a candidate sender, and
                    // what it has received when it is a linked receiver.
                    row.peerTotal = wanted ? p.totalSent : p.totalReceived;
                    if (linkedToMine)
                    {
                        // Demand counts as valid only when the receiver stamped it within the last
                        // 3 s.
                        row.demandValid = p.demandFresh && (Time.time - p.demandStamp) <= 3f;
                        row.demand = p.demand;
                        row.granted = p.granted;
                    }
                    rows.Add(row);
                }
            }
            // Rows on the local planet come first, then the rest, ordered by planet id and then
            // entity id.
            rows.Sort(delegate (PeerRow a, PeerRow b)
            {
                if (a.samePlanet != b.samePlanet) return a.samePlanet ? -1 : 1;
                return a.planetId == b.planetId ? a.entityId.CompareTo(b.entityId) : a.planetId.CompareTo(b.planetId);
            });
        }

        private static string PlanetName(int planetId)
        {
            // Falls back to a label with the numeric id when the galaxy, the planet or its display
            // name is missing.
            try
            {
                if (GameMain.data != null && GameMain.data.galaxy != null)
                {
                    PlanetData p = GameMain.data.galaxy.PlanetById(planetId);
                    if (p != null && !string.IsNullOrEmpty(p.displayName)) return p.displayName;
                }
            }
            catch { }
            return "星球 #" + planetId;
        }

        // 蓄电器方向：电网有富余就充、缺电就放；换向要持续一小段时间才生效
        private static int BatteryDir(HubInfo info, PowerExchangerComponent exc, PowerSystem ps, float dt)
        {
            // Returns 1 to charge, -1 to discharge or 0 to idle. The settled direction is kept in
            // storageDir, and storageHold times how long a different direction has been wanted.
            PowerNetwork net = null;
            if (exc.networkId > 0 && exc.networkId < ps.netPool.Length) net = ps.netPool[exc.networkId];
            long surplus = 0;
            bool live = false;
            if (net != null)
            {
                // surplus is the network's capacity minus its demand per tick, and margin is 1% of
                // the larger of the two, at least 1. Example: capacity 5000 and required 4000 give
                // surplus 1000 and margin 50, so the wish is to charge unless the pool is full.
                surplus = net.energyCapacity - net.energyRequired;
                live = net.energyCapacity > 0 || net.energyRequired > 0 || net.energyStored > 0;
            }
            long margin = 1;
            if (net != null)
            {
                long scale = Math.Max(net.energyCapacity, net.energyRequired);
                margin = Math.Max(1L, scale / 100);
            }
            long full = info.Capacity;
            int want;
            // Without a live network or with an exact balance the wish is idle. A full pool may
            // only discharge, an empty one may only charge, and within the margin the hub idles.
            if (!live || surplus == 0) want = 0;
            else if (exc.currPoolEnergy >= full) want = surplus < -margin ? -1 : 0;
            else if (exc.currPoolEnergy <= 0) want = surplus > margin ? 1 : 0;
            else want = surplus > margin ? 1 : surplus < -margin ? -1 : 0;

            // The same direction clears the hold, and a wish to idle applies at once. A new
            // direction must persist 0.25 s from rest, or 0.75 s when reversing, before storageDir
            // changes.
            if (want == info.storageDir)
            {
                info.storageHold = 0f;
            }
            else if (want == 0)
            {
                info.storageDir = 0;
                info.storageHold = 0f;
            }
            else
            {
                info.storageHold += dt;
                float delay = info.storageDir == 0 ? 0.25f : 0.75f;
                if (info.storageHold >= delay)
                {
                    info.storageDir = want;
                    info.storageHold = 0f;
                }
            }
            return info.storageDir;
        }

        // 充电时功率不超过电网的空闲能量
        private static void ApplyChargeCap(HubInfo info, ref PowerExchangerComponent exc, int dir, PowerSystem ps)
        {
            // With dir 1 and a valid network, the level's rate is cut to the grid's idle energy
            // per tick, and no idle energy gives rate 0. Example: level rate 1000 and idle 300
            // give 300. With dir 0 the level's full rate is set.
            long rate = C.ExchangePerTickOf(info.level);
            if (dir > 0 && exc.networkId > 0 && exc.networkId < ps.netPool.Length)
            {
                PowerNetwork net = ps.netPool[exc.networkId];
                long idle = net.energyCapacity - net.energyRequired;
                rate = idle <= 0 ? 0 : Math.Min(idle, rate);
            }
            if (exc.energyPerTick != rate) exc.energyPerTick = rate;
        }

        private static long GridIdleOf(PowerSystem ps, PowerExchangerComponent exc)
        {
            // Idle energy per tick on the exchanger's network, never negative; Tick multiplies it
            // by 60 for the watt figure in its log.
            if (exc.networkId <= 0 || exc.networkId >= ps.netPool.Length) return 0;
            PowerNetwork net = ps.netPool[exc.networkId];
            long idle = net.energyCapacity - net.energyRequired;
            return idle <= 0 ? 0 : idle;
        }

        // 发送端把本 tick 的能量按接收端需求加权分配，最多分 6 轮；没有物品时只送一半
        private static long DeliverToReceivers(PlanetFactory factory, int storageId, HubInfo info, long amount)
        {
            List<long> targets;
            // Returns the total granted, which the caller removes from the sender's pool. Only
            // receivers in _sendTargets for this sender are considered, so RebuildLinks must have
            // run earlier in the tick.
            if (amount <= 0 || !_sendTargets.TryGetValue(Key(info.planetId, info.entityId), out targets) || targets == null || targets.Count == 0) return 0;
            // Budgets are computed once per call from the slot contents, one for receivers in the
            // sender's star system and one for receivers outside it.
            int myStar = StarOf(info.planetId);
            long localBudget = ItemBudget(factory, storageId, false);
            long crossBudget = ItemBudget(factory, storageId, true);
            _sendBuf.Clear();
            for (int i = 0; i < targets.Count; i++)
            {
                long key = targets[i];
                int tp = (int)(key >> 32), te = (int)(key & 0xffffffffL);
                HubInfo r = Get(tp, te);
                // A target that has since changed mode or peer is skipped. Each remaining
                // receiver's grant figures are zeroed first, so one that gets nothing this tick
                // shows 0.
                if (r == null || r.mode != (int)HubMode.Receive || r.peerPlanetId != info.planetId || r.peerEntityId != info.entityId) continue;
                r.granted = 0;
                r.grantedPct = 0f;
                // room is the receiver's pending cap minus what it is already owed; receivers with
                // no room are left out.
                long room = C.PendingCapOf(r.level) - GetPending(tp, te);
                if (room <= 0) continue;
                long want;
                // A demand published within 3 s is used. Otherwise the estimate is 5 seconds of
                // the receiver's rate, but at least 200,000,000 J; either way it is held to room.
                if (r.demandFresh && Time.time - r.demandStamp <= 3f)
                {
                    want = r.demand;
                }
                else
                {
                    want = C.ExchangePerTickOf(r.level) * 60 * 5;
                    if (want < 200000000L) want = 200000000L;
                }
                if (want > room) want = room;
                if (want <= 0) continue;
                // cross is true when the sender's own star is unknown or differs from the
                // receiver's star.
                _sendBuf.Add(new SendTarget
                {
                    key = key, planet = tp, entity = te,
                    cross = myStar < 0 || StarOf(tp) != myStar,
                    weight = want, room = room
                });
            }
            int count = _sendBuf.Count;
            if (count == 0) return 0;

            long left = amount;
            long total = 0;
            // Up to 6 passes, each sharing what is left by weight among receivers that still have
            // room, so energy a capped receiver could not take goes to the others. Example: amount
            // 1000; A has weight 300 and room 100, B has weight 100 and room 1000. Pass 1 gives A
            // 100 (share 750, capped) and B 250. Pass 2 gives B the remaining 650.
            for (int pass = 0; pass < 6 && left > 0; pass++)
            {
                long weightSum = 0;
                for (int i = 0; i < count; i++)
                    if (_sendBuf[i].room > 0) weightSum += _sendBuf[i].weight;
                if (weightSum <= 0) break;
                long rest = left;
                long given = 0;
                for (int i = 0; i < count && rest > 0; i++)
                {
                    SendTarget t = _sendBuf[i];
                    if (t.room <= 0) continue;
                    // Shares are in proportion to weight. Example: left 100, weights 3 and 1 gives
                    // 75 and 25. Any nonzero share is at least 1.
                    long share = (long)((double)left * t.weight / weightSum);
                    if (share <= 0) share = 1;
                    if (share > t.room) share = t.room;
                    if (share > rest) share = rest;
                    long budget = t.cross ? crossBudget : localBudget;
                    bool paid = budget > 0;
                    // While item budget remains, the give is limited by it and paid for with
                    // items. Without budget, half the share is sent unpaid and the sender is
                    // flagged as starved. Example: share 400 with no budget gives 200.
                    long give = paid ? Math.Min(share, budget) : (long)(share * 0.5f);
                    if (give <= 0) continue;
                    if (!paid) info.itemStarved = true;
                    give = Math.Min(give, t.room);
                    if (give <= 0) continue;
                    if (paid)
                    {
                        if (t.cross) crossBudget -= give; else localBudget -= give;
                    }
                    // Energy goes onto the receiver's pending total, not straight into its pool;
                    // the receiver draws it in during its own part of the tick.
                    AddPending(t.key, give);
                    if (paid) ChargeItems(factory, storageId, info, t.cross, give);
                    t.grant += give;
                    t.room -= give;
                    _sendBuf[i] = t;
                    total += give;
                    given += give;
                    rest -= give;
                }
                // A pass that gives nothing ends the loop, for example once every room or budget
                // is used up.
                if (given <= 0) break;
                left -= given;
            }
            // Publishes each receiver's grant and its fraction of the total. Example: grants 100
            // and 900 give 0.1 and 0.9.
            for (int i = 0; i < count; i++)
            {
                SendTarget t = _sendBuf[i];
                HubInfo r = Get(t.planet, t.entity);
                if (r == null) continue;
                r.granted = t.grant;
                r.grantedPct = total > 0 ? (float)((double)t.grant / total) : 0f;
            }
            return total;
        }

        // 星球→恒星，缓存
        public static int StarOf(int planetId)
        {
            int star;
            // Only found stars are cached, so a planet that cannot be resolved returns -1 now and
            // is looked up again on the next call.
            if (_starOf.TryGetValue(planetId, out star)) return star;
            star = -1;
            try
            {
                if (GameMain.data != null && GameMain.data.galaxy != null)
                {
                    var pd = GameMain.data.galaxy.PlanetById(planetId);
                    if (pd != null && pd.star != null) star = pd.star.index;
                }
            }
            catch { }
            if (star >= 0) _starOf[planetId] = star;
            return star;
        }

        public static bool IsCrossStar(int planetA, int planetB)
        {
            // An unknown star on either side counts as cross-star, so the cross-star item budget
            // applies in that case.
            int a = StarOf(planetA), b = StarOf(planetB);
            return a < 0 || b < 0 || a != b;
        }

        // 供 HUD/探测器展示用：这台枢纽到底是同星系还是跨星链接（发送=指向的接收端，接收=指向的发送端）
        public static void LinkUsage(HubInfo info, out bool sameStar, out bool crossStar, out bool hasLink)
        {
            // For a receiver, its one chosen peer decides, and hasLink is set as soon as a peer is
            // chosen, linked or not. For a sender, every target in this tick's _sendTargets is
            // checked, so both flags can be true at once.
            sameStar = false; crossStar = false; hasLink = false;
            if (info == null) return;
            if (info.mode == (int)HubMode.Receive)
            {
                if (info.peerPlanetId < 0 || info.peerEntityId <= 0) return;
                if (info.peerPlanetId == info.planetId) { sameStar = true; hasLink = true; return; }
                if (IsCrossStar(info.planetId, info.peerPlanetId)) crossStar = true; else sameStar = true;
                hasLink = true;
            }
            else if (info.mode == (int)HubMode.Send)
            {
                System.Collections.Generic.List<long> list;
                if (!_sendTargets.TryGetValue(Key(info.planetId, info.entityId), out list) || list == null) return;
                for (int i = 0; i < list.Count; i++)
                {
                    int rp = (int)(list[i] >> 32);
                    hasLink = true;
                    if (rp == info.planetId) sameStar = true; else if (IsCrossStar(info.planetId, rp)) crossStar = true; else sameStar = true;
                }
            }
        }

        public static void LinkUsage(HubInfo info, out bool sameStar, out bool crossStar)
        {
            // Same result with hasLink discarded.
            bool h;
            LinkUsage(info, out sameStar, out crossStar, out h);
        }

        private static bool IsPowered(PlanetFactory factory, PowerSystem ps, int entityId)
        {
            // True when the hub's exchanger is attached to a power network (networkId above 0); it
            // does not check whether that network has any energy.
            if (factory == null || ps == null || factory.entityPool == null) return false;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return false;
            EntityData ed = factory.entityPool[entityId];
            if (ed.id != entityId || ed.powerExcId <= 0 || ed.powerExcId >= ps.excPool.Length) return false;
            return ps.excPool[ed.powerExcId].networkId > 0;
        }

        // 按接收端选的对端重建链路：一个发送端可有多个接收端，接收端只连一个发送端。
        private static void RebuildLinks(int curPlanetId, PlanetFactory factory, PowerSystem ps)
        {
            // The first pass clears link counts and flags on every hub, so links that no longer
            // hold disappear before the second pass adds the valid ones.
            foreach (var byPlanet in _byPlanet)
                foreach (var entry in byPlanet.Value)
                {
                    HubInfo r = entry.Value;
                    r.receiverCount = 0;
                    r.senderCount = 0;
                    r.linked = false;
                    r.peerValid = false;
                    r.peerUnloaded = false;
                }
            _sendTargets.Clear();

            foreach (var byPlanet in _byPlanet)
            {
                int planetId = byPlanet.Key;
                foreach (var entry in byPlanet.Value)
                {
                    HubInfo info = entry.Value;
                    // Only receivers create links; a sender becomes linked only through receivers
                    // that name it.
                    if (info.mode != (int)HubMode.Receive) continue;
                    if (info.peerPlanetId < 0 || info.peerEntityId <= 0) continue; // ==0 未选
                    HubInfo sender = Get(info.peerPlanetId, info.peerEntityId);
                    if (sender == null || sender.mode != (int)HubMode.Send)
                    {
                        // 对端选得有、但它已不在「发送」态：显式标记而不是静默「连不上」
                        if (!info.peerStale)
                        {
                            // peerStale makes this notice log once while the peer stays out of
                            // Send mode, and it is cleared as soon as the peer is a sender again.
                            info.peerStale = true;
                            Plugin.Log.LogInfo("枢纽 #" + info.entityId + "（星球 " + info.planetId + "）的发送终端 "
                                + info.peerEntityId + "@" + info.peerPlanetId + " 当前不在「发送能量」状态，链路暂停（切回发送即恢复）");
                        }
                        continue;
                    }
                    info.peerStale = false;

                    info.peerValid = true;
                    // The receiver's own planet decides here. If its factory is not loaded, the
                    // link is still made and flagged as unloaded. If it is loaded, the receiver
                    // must be on a power network.
                    PlanetFactory recvFactory = (planetId == curPlanetId) ? factory : FactoryOf(planetId);
                    PowerSystem recvPs = (planetId == curPlanetId) ? ps : (recvFactory != null ? recvFactory.powerSystem : null);
                    if (recvFactory == null || recvPs == null) info.peerUnloaded = true;
                    else
                    {
                        info.peerUnloaded = false;
                        // 本机未通电则不组网
                        if (!IsPowered(recvFactory, recvPs, info.entityId)) continue;
                    }
                    info.linked = true;
                    info.senderCount = 1;
                    // Each accepted receiver is listed under the sender's packed key, and
                    // DeliverToReceivers reads that list later in the same tick.
                    sender.receiverCount++;
                    sender.linked = true;
                    long k = Key(sender.planetId, sender.entityId);
                    List<long> list;
                    if (!_sendTargets.TryGetValue(k, out list)) { list = new List<long>(1); _sendTargets[k] = list; }
                    list.Add(Key(planetId, info.entityId));
                }
            }
        }

        private static void PullItemsFromBelts(PlanetFactory factory, int storageId, int entityId, PowerExchangerComponent exc)
        {
            // Checks 8 connection slots: slots 0–3 come from the exchanger's own belt fields, and
            // slots 4–7 come through ReadObjectConn, which keeps only belts flowing into the hub.
            CargoTraffic cargo = factory == null ? null : factory.cargoTraffic;
            if (cargo == null) return;
            var stg = GetStorage(factory, storageId);
            if (stg == null) return;
            bool pulled = false;
            for (int slot = 0; slot < 8; slot++)
            {
                int beltId = 0; bool isOutput = false;
                if (slot < 4)
                {
                    switch (slot)
                    {
                        case 0: beltId = exc.belt0; isOutput = exc.isOutput0; break;
                        case 1: beltId = exc.belt1; isOutput = exc.isOutput1; break;
                        case 2: beltId = exc.belt2; isOutput = exc.isOutput2; break;
                        default: beltId = exc.belt3; isOutput = exc.isOutput3; break;
                    }
                }
                else
                {
                    try
                    {
                        bool connOutput; int bs; int otherSlot;
                        factory.ReadObjectConn(entityId, slot, out connOutput, out bs, out otherSlot);
                        // bs is the connected entity, and it counts only when the connection is
                        // not an output and the entity is a belt.
                        if (bs > 0 && bs < factory.entityPool.Length && !connOutput && factory.entityPool[bs].beltId > 0)
                        {
                            beltId = factory.entityPool[bs].beltId;
                            isOutput = false;
                        }
                    }
                    catch { beltId = 0; }
                }
                if (beltId <= 0 || isOutput) continue;
                // Belts outside beltPool or without a path are skipped.
                if (beltId >= cargo.beltPool.Length || cargo.beltPool[beltId].segPathId <= 0) continue;

                // At most two items per belt per tick are taken from the belt's rear.
                for (int k = 0; k < 2; k++)
                {
                    int itemId;
                    try { itemId = cargo.GetItemIdAtRear(beltId); }
                    catch { break; }
                    if (itemId <= 0) break;
                    // 只取本枢纽用得上的物品
                    if (!IsConsumable(itemId)) break;
                    int room = RoomFor(stg, itemId);
                    if (room <= 0) break;
                    byte stack; byte inc;
                    // The pick counts only when it returns the same item id that was seen at the
                    // rear.
                    if (cargo.TryPickItemAtRear(beltId, itemId, null, out stack, out inc) != itemId) break;
                    int addInc;
                    int added = stg.AddItem(itemId, stack, inc, out addInc, false);
                    if (added > 0) pulled = true;
                    // When the slot takes only part of the stack, the rest goes back onto the
                    // belt's head and this belt is done for the tick; if that insert fails too, a
                    // warning logs the count.
                    if (added < stack)
                    {
                        if (!cargo.TryInsertItemAtHead(beltId, itemId, (byte)(stack - added), (byte)addInc))
                        {
                            Plugin.Log.LogWarning("卡槽已满，传送带上的 " + Items.Name(itemId)
                                + " 无法退回（丢弃 " + (stack - added) + " 个）");
                            break;
                        }
                        break;
                    }
                }
            }
            // One storage notification covers all items pulled during this call.
            if (pulled) stg.NotifyStorageChange();
        }

        public static int SlotRoom(PlanetFactory factory, int storageId, int itemId)
        {
            // Room for itemId in the hub's storage slot, computed by RoomFor.
            return RoomFor(GetStorage(factory, storageId), itemId);
        }

        private static int RoomFor(StorageComponent stg, int itemId)
        {
            // Counts how many of itemId the slot can still take: free space in cells already
            // holding it, plus a full stack for each empty cell whose filter is 0 or itemId. Ids
            // of 12000 and up give 0, and an unknown stack size counts as 100. Example: stack 100,
            // one cell holding 70 and two empty unfiltered cells give 30 + 200 = 230.
            if (stg == null || stg.grids == null || itemId <= 0 || itemId >= 12000) return 0;
            int stack = StorageComponent.itemStackCount != null && itemId < StorageComponent.itemStackCount.Length
                        ? StorageComponent.itemStackCount[itemId] : 0;
            if (stack <= 0) stack = 100;
            int roomInSlot = 0;
            int len = Math.Min(stg.size, stg.grids.Length);
            for (int i = 0; i < len; i++)
            {
                if (stg.grids[i].itemId == itemId)
                {
                    // stackSize 为 0 时按物品的堆叠上限算
                    int cap = stg.grids[i].stackSize > 0 ? stg.grids[i].stackSize : stack;
                    if (cap > stg.grids[i].count) roomInSlot += cap - stg.grids[i].count;
                }
                else if (stg.grids[i].itemId == 0)
                {
                    if (stg.grids[i].filter == 0 || stg.grids[i].filter == itemId) roomInSlot += stack;
                }
            }
            return roomInSlot;
        }

        // 卡槽不足 84 格时扩容，否则新种类的材料放不进去
        private static bool _slotSizeWarned;
        private static void EnsureSlotSize(StorageComponent stg)
        {
            // Storage smaller than 84 cells is grown to 84. A failure is logged only the first
            // time and the smaller slot stays in use.
            if (stg == null || stg.size >= 84) return;
            try { stg.SetSize(84); }
            catch (Exception e)
            {
                if (!_slotSizeWarned) { _slotSizeWarned = true; Plugin.Log.LogWarning("卡槽扩容失败（仍可用，容量偏小）: " + e.Message); }
            }
        }

        // 提速剂每秒消耗 1 个
        private static void ConsumeBoost(PlanetFactory factory, int storageId, HubInfo info, int have, float dt)
        {
            // Uses up item 1143 at one per second of sending by adding dt to a counter. Example:
            // at 60 ticks per second the counter reaches 1 after 60 sending ticks and one item is
            // taken. An amount owed that the slot cannot cover is cut to just under 1.
            info.boostAcc += dt * 1f;
            int want = (int)info.boostAcc;
            if (want <= 0) return;
            int take = Math.Min(want, have);
            if (take > 0) ConsumeItem(factory, storageId, 1143, take);
            info.boostAcc -= take;
            if (info.boostAcc > 0.999f) info.boostAcc = 0.999f;
        }

        private static bool IsConsumable(int itemId)
        {
            // Items the hub accepts from belts: 1210, Items.InformationMatrix, 2206,
            // Items.GravitonMatrix, 1143 and any item Items.IsLens accepts.
            return itemId == 1210 || itemId == Items.InformationMatrix || itemId == 2206
                || itemId == Items.GravitonMatrix || itemId == 1143 || Items.IsLens(itemId);
        }

        private static void AddPending(long key, long delta)
        {
            // A missing key starts from 0. The result is kept at 0 or above, and the entry is
            // written even when it becomes 0.
            long v;
            _pending.TryGetValue(key, out v);
            v += delta;
            if (v < 0) v = 0;
            _pending[key] = v;
        }

        public static int CountItem(PlanetFactory factory, int storageId, int itemId)
        {
            // Sums the counts of every cell holding itemId; returns 0 when the factory, the
            // storage entry or its grids are missing.
            if (storageId <= 0 || factory == null || factory.factoryStorage == null || itemId <= 0) return 0;
            StorageComponent stg = factory.factoryStorage.storagePool[storageId];
            if (stg == null || stg.grids == null) return 0;
            int n = 0;
            for (int i = 0; i < stg.grids.Length; i++)
                if (stg.grids[i].itemId == itemId) n += stg.grids[i].count;
            return n;
        }

        // —— 透镜：候选集里任一物品都算 ——
        public static int CountLens(PlanetFactory factory, int storageId)
        {
            // Lens items are any of Items.Candidates, and the count is summed over all of them.
            int n = 0;
            System.Collections.Generic.List<int> ids = Items.Candidates;
            for (int i = 0; i < ids.Count; i++) n += CountItem(factory, storageId, ids[i]);
            return n;
        }

        public static int AddLens(PlanetFactory factory, int storageId, int want)
        {
            // Moves up to want lens items from the bag to the slot, going through Candidates in
            // order and stopping once want is reached; returns how many reached the slot.
            if (want <= 0) return 0;
            int n = 0;
            System.Collections.Generic.List<int> ids = Items.Candidates;
            for (int i = 0; i < ids.Count && n < want; i++) n += AddItem(factory, storageId, ids[i], want - n);
            return n;
        }

        public static int TakeLens(PlanetFactory factory, int storageId)
        {
            // Moves every lens item of each candidate from the slot back to the bag, as far as the
            // bag accepts them.
            int n = 0;
            System.Collections.Generic.List<int> ids = Items.Candidates;
            for (int i = 0; i < ids.Count; i++) n += TakeItem(factory, storageId, ids[i]);
            return n;
        }

        private static void ConsumeLens(PlanetFactory factory, int storageId, int count)
        {
            // Removes count lens items, taking from candidates in list order; if the slot holds
            // fewer, everything it has is removed.
            if (count <= 0) return;
            int left = count;
            System.Collections.Generic.List<int> ids = Items.Candidates;
            for (int i = 0; i < ids.Count && left > 0; i++)
            {
                int c = Math.Min(CountItem(factory, storageId, ids[i]), left);
                if (c > 0)
                {
                    ConsumeItem(factory, storageId, ids[i], c);
                    left -= c;
                }
            }
        }

        public static int BagCount(int itemId)
        {
            // Returns 0 when itemId is not positive, when there is no player package, or when the
            // call throws.
            if (itemId <= 0) return 0;
            try
            {
                Player player = GameMain.mainPlayer;
                if (player != null && player.package != null) return player.package.GetItemCount(itemId);
            }
            catch { }
            return 0;
        }

        public static string LensDebug(PlanetFactory factory, int storageId)
        {
            // Builds one line for inspection: each lens candidate's name and id with its bag
            // count, slot count and slot room, joined by " | ".
            System.Collections.Generic.List<int> ids = Items.Candidates;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Player player = GameMain.mainPlayer;
            for (int i = 0; i < ids.Count; i++)
            {
                int bag = 0;
                try
                {
                    if (player != null && player.package != null) bag = player.package.GetItemCount(ids[i]);
                }
                catch { }
                int slot = CountItem(factory, storageId, ids[i]);
                if (i > 0) sb.Append(" | ");
                sb.Append(Items.Name(ids[i])).Append('#').Append(ids[i])
                    .Append(" 背包=").Append(bag)
                    .Append(" 卡槽=").Append(slot)
                    .Append(" 余量=").Append(SlotRoom(factory, storageId, ids[i]));
            }
            return sb.ToString();
        }

        // 按卡槽里的物品算可传的能量预算，必须与 ChargeItems 的扣法一致。
        // 跨星 = 物品 1210 与透镜成对；星内 = 信息矩阵。每件对应 200,000,000 J。
        private static long ItemBudget(PlanetFactory factory, int storageId, bool crossStar)
        {
            if (crossStar)
            {
                int ifm = CountItem(factory, storageId, 1210);
                int lensN = CountLens(factory, storageId);
                int pairs = Math.Min(ifm, lensN);
                if (pairs <= 0) return 0;
                // Example: 3 of item 1210 and 2 lenses make 2 pairs, a budget of 400,000,000 J.
                return pairs * 200000000L;
            }
            int inf = CountItem(factory, storageId, Items.InformationMatrix);
            if (inf <= 0) return 0;
            return inf * 200000000L;
        }

        // 按本次实际传输的能量(J)累加并批量扣物品：累积 2e8 J 扣 1 件。
        // 跨星扣 1210 与透镜各 1 件，星内扣信息矩阵 1 件。
        private static void ChargeItems(PlanetFactory factory, int storageId, HubInfo info, bool crossStar, long energy)
        {
            if (energy <= 0) return;
            // costAcc carries fractions between calls. Example: 500,000,000 J adds 2.5, so 2 items
            // are due and 0.5 carries over.
            info.costAcc += energy / 200000000.0;          // 累计欠的件数
            int due = (int)Math.Floor(info.costAcc);       // 现在该扣几件
            if (due <= 0) return;

            if (crossStar)
            {
                int ifmN = CountItem(factory, storageId, 1210);
                int lensN = CountLens(factory, storageId);
                // due is cut to what the slot holds. When that leaves 0, the carry is zeroed
                // instead, so energy that could not be paid for is not charged on later calls.
                due = Math.Min(due, Math.Min(ifmN, lensN));
                if (due > 0) { ConsumeItem(factory, storageId, 1210, due); ConsumeLens(factory, storageId, due); info.costAcc -= due; }
                else info.costAcc = 0;
            }
            else
            {
                int infN = CountItem(factory, storageId, Items.InformationMatrix);
                due = Math.Min(due, infN);
                if (due > 0) { ConsumeItem(factory, storageId, Items.InformationMatrix, due); info.costAcc -= due; }
                else info.costAcc = 0;
            }
            // The carry is held below 1, so any single call leaves at most one item's worth owed.
            if (info.costAcc > 0.999) info.costAcc = 0.999;
        }

        public static StorageComponent GetStorage(PlanetFactory factory, int storageId)
        {
            // Null when the id is not positive, when the factory or its storage is missing, or
            // when the id lies outside storagePool.
            if (storageId <= 0 || factory == null || factory.factoryStorage == null) return null;
            var pool = factory.factoryStorage.storagePool;
            if (pool == null || storageId >= pool.Length) return null;
            return pool[storageId];
        }

        // 上次通知卡槽刷新的时间（限频用）
        private static float _stgNotifyTime;

        // 从背包往卡槽放物品，返回实际放入的数量（可能不足 want）
        public static int AddItem(PlanetFactory factory, int storageId, int itemId, int want)
        {
            // Takes from the bag first, then puts the items into the slot; what the slot cannot
            // hold goes back to the bag with its remaining inc. Returns how many ended up in the
            // slot.
            if (want <= 0 || itemId <= 0) return 0;
            StorageComponent stg = GetStorage(factory, storageId);
            Player player = GameMain.mainPlayer;
            if (stg == null || player == null || player.package == null) return 0;

            int inc;
            int taken = player.package.TakeItem(itemId, want, out inc);
            if (taken <= 0) return 0;
            int restInc;
            int added = stg.AddItem(itemId, taken, inc, out restInc, false);
            if (added < taken)
            {
                int inc2;
                player.package.AddItem(itemId, taken - added, restInc, out inc2, false);
            }
            stg.NotifyStorageChange();
            return added;
        }

        // 从卡槽退到背包
        public static int TakeItem(PlanetFactory factory, int storageId, int itemId)
        {
            // Returns how many reached the bag, and stops once the slot is empty of itemId or the
            // bag is full.
            StorageComponent stg = GetStorage(factory, storageId);
            Player player = GameMain.mainPlayer;
            if (stg == null || player == null || player.package == null || itemId <= 0) return 0;
            int n = 0;
            while (true)
                {
                    int c;
                    // Takes one at a time so it can stop as soon as the bag is full. A unit the
                    // bag rejects goes back to the slot.
                    int t = stg.TakeItem(itemId, 1, out c);
                    if (t <= 0) break;
                    int inc;
                    int added = player.package.AddItem(itemId, t, c, out inc, false);
                    n += added;
                    if (added < t) { stg.AddItem(itemId, t - added, inc, out c, false); break; }      // 背包放不下了
                }
                if (n > 0) stg.NotifyStorageChange();
                return n;
            }

        // 从卡槽里直接扣除指定物品
        private static void ConsumeItem(PlanetFactory factory, int storageId, int itemId, long count)
        {
            // Removes up to count from the slot. The slot is marked changed on every removal, but
            // the notify call is throttled through one shared timestamp across all slots.
            if (count <= 0 || storageId <= 0 || factory == null || factory.factoryStorage == null || itemId <= 0) return;
            StorageComponent stg = factory.factoryStorage.storagePool[storageId];
            if (stg == null) return;
            int inc;
            int avail = stg.TakeItem(itemId, (int)Math.Min(count, int.MaxValue), out inc);
            if (avail > 0)
            {
                stg.changed = true;
                // 限制刷新频率：窗口打开时 0.25 秒一次，否则 1.5 秒一次
                float intervalNow = HubWindow.IsOpen ? 0.25f : 1.5f;
                if (Time.time - _stgNotifyTime >= intervalNow)
                {
                    _stgNotifyTime = Time.time;
                    stg.NotifyStorageChange();
                }
            }
        }

        // 让本星球枢纽实体的动画保持静止：state=0 / time=0 / prepare_length=0 / power=1
        public static void PinAnimPool(PowerSystem ps)
        {
            // Acts only when the power system belongs to the local planet, and only on known hubs
            // that have an exchanger.
            PlanetFactory factory = ps == null ? null : ps.factory;
            if (factory == null || factory.entityPool == null || factory.entityAnimPool == null || factory.planet == null) return;
            if (GameMain.localPlanet == null || factory.planet != GameMain.localPlanet) return;
            Dictionary<int, HubInfo> byEntity;
            if (!_byPlanet.TryGetValue(factory.planet.id, out byEntity) || byEntity == null || byEntity.Count == 0) return;
            AnimData[] anim = factory.entityAnimPool;
            EntityData[] ents = factory.entityPool;
            foreach (var kv in byEntity)
            {
                int entityId = kv.Key;
                if (entityId <= 0 || entityId >= anim.Length || entityId >= ents.Length) continue;
                if (ents[entityId].id != entityId || ents[entityId].powerExcId <= 0) continue;
                // AnimData is a struct, so it is copied out, set and stored back; this is repeated
                // on every call.
                AnimData a = anim[entityId];
                a.state = 0u;
                a.time = 0f;
                a.prepare_length = 0f;
                a.power = 1f;
                anim[entityId] = a;
            }
        }

        // —— 数据存档 ——
        // 存档：写进游戏存档的模组数据里。
        private const int SaveVersion = 5;

        public static void Export(System.IO.BinaryWriter w)
        {
            // Layout: version, planet count, then for each planet its id, its hub count, and per
            // hub the entity id, mode, peer planet and entity (ints), totals sent and received
            // (longs), hasPos with x, y and z, level, upAcc and upMat. The pending table follows
            // as planet id, entity id and amount. Import reads fields in this order.
            w.Write(SaveVersion);
            w.Write(_byPlanet.Count);
            foreach (var byPlanet in _byPlanet)
            {
                w.Write(byPlanet.Key);
                w.Write(byPlanet.Value.Count);
                foreach (var entry in byPlanet.Value)
                {
                    HubInfo info = entry.Value;
                    w.Write(info.entityId);
                    w.Write(info.mode);
                    w.Write(info.peerPlanetId);
                    w.Write(info.peerEntityId);
                    w.Write(info.totalSent);
                    w.Write(info.totalReceived);
                    // v3：位置
                    w.Write(info.hasPos);
                    w.Write(info.pos.x); w.Write(info.pos.y); w.Write(info.pos.z);
                    // v4：能量池级别
                    w.Write(info.level);
                    // v5：两种升级材料的投入池
                    w.Write(info.upAcc);
                    w.Write(info.upMat);
                }
            }
            w.Write(_pending.Count);
            foreach (var kv in _pending)
            {
                w.Write((int)(kv.Key >> 32));
                w.Write((int)(kv.Key & 0xffffffffL));
                w.Write(kv.Value);
            }
        }

        // 载入前清空运行时数据（防止串档/残留缓存）
        public static void Clear()
        {
            // Also resets the scan cache, so the next Scan runs fully for whatever factory it is
            // given.
            _byPlanet.Clear();
            _pending.Clear();
            _sendTargets.Clear();
            _starOf.Clear();
            _lastFactory = null;
            _lastPlanetId = -1;
            // 残留的特效在返回主界面后会继续显示，必须清掉
            try { HubEffect.Clear(); } catch { }
        }

        public static void Import(System.IO.BinaryReader r)
        {
            // All state is reset before reading, so nothing from an earlier game is mixed into the
            // loaded data.
            _byPlanet.Clear();
            _pending.Clear();
            _sendTargets.Clear();
            _starOf.Clear();
            _lastFactory = null;
            _lastPlanetId = -1;
            try
            {
                // Fields are read by saved version: peers as two ints from v2, position and the
                // keyed pending format from v3, level from v4, and investment pools from v5.
                int version = r.ReadInt32();
                int byPlanetCount = r.ReadInt32();
                int restoredLinks = 0;
                for (int j = 0; j < byPlanetCount; j++)
                {
                    int planetId = r.ReadInt32();
                    int entryCount = r.ReadInt32();
                    var entries = new Dictionary<int, HubInfo>();
                    for (int i = 0; i < entryCount; i++)
                    {
                        HubInfo info = new HubInfo { planetId = planetId };
                        info.entityId = r.ReadInt32();
                        info.mode = r.ReadInt32();
                        // Records saved in mode Max come back in standby.
                        if (info.mode == (int)HubMode.Max) info.mode = (int)HubMode.Store; // 旧存档里的这一模式归为待机
                        // Before v2 a single peer int was stored; it is read and dropped, and a
                        // receiver that had one is put into standby.
                        if (version >= 2) { info.peerPlanetId = r.ReadInt32(); info.peerEntityId = r.ReadInt32(); }
                        else { int oldPeer = r.ReadInt32(); if (oldPeer >= 0 && info.mode == (int)HubMode.Receive) info.mode = (int)HubMode.Store; /* v1 旧唯一对端，不可再用 */ }
                        info.totalSent = r.ReadInt64();
                        info.totalReceived = r.ReadInt64();
                        if (version >= 3)
                        {
                            info.hasPos = r.ReadBoolean();
                            float px = r.ReadSingle(), py = r.ReadSingle(), pz = r.ReadSingle();
                            info.pos = new Vector3(px, py, pz);
                        }
                        if (version >= 4) info.level = r.ReadInt32();
                        if (version >= 5) { info.upAcc = r.ReadInt64(); info.upMat = r.ReadInt64(); }
                        // The level is clamped to 1..20 whatever was read or defaulted.
                        if (info.level < 1) info.level = 1;
                        if (info.level > 20) info.level = 20;
                        entries[info.entityId] = info;    // 同一实体再次写入时以最后者为准
                        // Receivers with a saved peer are marked restored and counted for the log
                        // below; Connect and Disconnect clear the mark.
                        if (info.mode == (int)HubMode.Receive && info.peerEntityId > 0) { info.restored = true; restoredLinks++; }
                    }
                    _byPlanet[planetId] = entries;
                }
                int pendingCount = r.ReadInt32();
                for (int i = 0; i < pendingCount; i++)
                {
                    if (version >= 3)
                    {
                        int p1 = r.ReadInt32(), e1 = r.ReadInt32();
                        long v1 = r.ReadInt64();
                        _pending[Key(p1, e1)] = v1;
                    }
                    else
                    {
                        // Pending entries in the older layout are read and dropped only to keep
                        // the reader aligned.
                        r.ReadInt32(); r.ReadInt64(); // v1/v2 旧格式：已无法判定对应哪台枢纽，丢弃
                    }
                }
                if (restoredLinks > 0)
                    Plugin.Log.LogInfo("已从存档恢复 " + restoredLinks + " 条对接关系（这些是上次保存时的连接，不是刚点出来的；要断就在面板上点「断开」）");
            }
            catch (Exception e)
            {
                // On a read error, hubs and pending energy are cleared; Scan later recreates the
                // hubs with default settings.
                Plugin.Log.LogWarning("读取存档数据失败，已重置: " + e.Message);
                _byPlanet.Clear();
                _pending.Clear();
            }
        }
    }
}
