/*
 * Tracks every energy hub per planet in HubInfo records keyed by planet id and entity id, and
 * drives them once a frame from Tick. Tick rescans the local planet's entity pool into the
 * records, and rotates through one remote planet. It then rebuilds the sender-to-receiver target
 * lists and, for each hub whose factory is loaded, rewrites its power exchanger's pool size and
 * rate before running the Send, Receive, Battery or off logic. Senders turn pool energy into
 * entries of a pending-energy table keyed by receiver and pay for it with slot consumables;
 * receivers drain their entry into their own pool. In multiplayer the authoritative side simulates
 * and broadcasts versioned binary snapshots, while the other side replays those values and reports
 * demand and slot deltas back. Export and Import carry the records and pending table through the
 * save, and the shared static tables are reset by Clear and Import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace EnergyHub
{
    /// <summary>
    /// 运行时数据：每颗星球里每台枢纽建筑各一条 HubInfo（状态不能放进实体池，
    /// 因为枢纽的 EntityData 里实体 id 会被复用——必须用 planetId+entityId 来认人）。
    /// 每帧按枢纽等级（最高 20 级）改写能量交换器的 maxPoolEnergy / energyPerTick，并结算传能。
    /// </summary>
    public static class HubManager
    {
        // ---- 存储 ----

        private static readonly Dictionary<int, Dictionary<int, HubInfo>> _byPlanet = new Dictionary<int, Dictionary<int, HubInfo>>();
        /// <summary>
        /// Energy a sender has committed but its receiver has not absorbed yet, keyed by the
        /// receiver's Key(planetId, entityId). AddPending floors each entry at zero. An entry is
        /// removed when the receiver disconnects, is pruned, or loses its sender through
        /// DropPeersOf.
        /// </summary>
        private static readonly Dictionary<long, long> _pending = new Dictionary<long, long>();
        /// <summary>
        /// Scratch list that PullItemsFromBelts clears at the start of each call, so its contents
        /// only mean something inside a single call.
        /// </summary>
        private static readonly List<int> _beltBuf = new List<int>(16);
        /// <summary>
        /// Highest hub level found by Import, or -1 when no value is waiting; TakeMigratedLevel
        /// reads it once and resets it.
        /// </summary>
        private static int _migratedLevel = -1;
        private static float _levelSyncTimer;   // 跟随「能量枢纽」研究等级
        /// <summary>
        /// Scan compares this and _lastFactory with its arguments so that unforced calls for the
        /// same factory and planet return at once.
        /// </summary>
        private static int _lastPlanetId = -1;

        /// <summary>
        /// Item id counted, consumed and mirrored as the warper consumable in slot storage.
        /// </summary>
        private const int SpaceWarperId = 1210;
        /// <summary>
        /// Item id counted and mirrored as accumulators in slot storage.
        /// </summary>
        private const int AccumulatorId = 2206;

        // 客户端侧：收到的状态包若对应的星球我这边还没加载，暂存一份，
        // 等该星球加载后再补上施加。
        private static readonly Dictionary<int, byte[]> _pendingByPlanet = new Dictionary<int, byte[]>();

        // 发送终端目标表：发送端 Key → [接收端 Key…]
        private static readonly Dictionary<long, List<long>> _sendTargets = new Dictionary<long, List<long>>();
        /// <summary>
        /// DeliverToReceivers rebuilds this list on each call. SendTarget is a struct, so changes
        /// to room and grant are written back by index.
        /// </summary>
        private static readonly List<SendTarget> _sendBuf = new List<SendTarget>();   // 供电配额结算复用

        // 缓存：星球 id → 恒星 index（首次查找后不变；用于判跨星系）
        private static readonly Dictionary<int, int> _starOf = new Dictionary<int, int>();

        /// <summary>
        /// One eligible receiver inside a single DeliverToReceivers call. Weight stays fixed across
        /// allocation rounds, while room shrinks and grant grows as energy is handed out.
        /// </summary>
        private struct SendTarget
        {
            public long key;
            public int planet, entity;
            /// <summary>
            /// Set when the sender's star is unknown or differs from the receiver's, so this target
            /// pays with warpers plus lenses instead of matrices.
            /// </summary>
            public bool cross;
            public long weight;     // 本轮分配权重（接收端需求）
            public long room;       // 本轮还能接收的空间（随分配递减）
            public long grant;      // 实际供到的电量（结算报表用）
        }

        /// <summary>
        /// Raised at the end of Scan and after ApplyStates has applied a batch of network records.
        /// </summary>
        public static event Action OnHubsChanged;

        /// <summary>取出读档时迁移得到的等级（减 1 后返回），只取一次。</summary>
        public static int TakeMigratedLevel()
        {
            int level = _migratedLevel;
            _migratedLevel = -1;
            // Nothing waiting (-1) or level 1 both yield 0. For example, a saved maximum level of
            // 5 yields 4, and a second call yields 0 because the field was reset.
            if (level <= 1) return 0;
            return level - 1;
        }

        // ---- 面板读取使用的只读视图 ----

        public static Dictionary<long, long> Pending => _pending;

        /// <summary>
        /// These are the live dictionary keys, so the caller must not enumerate them across a call
        /// that adds a planet, such as Scan or GetOrCreate.
        /// </summary>
        public static IEnumerable<int> KnownPlanets => _byPlanet.Keys;

        /// <summary>
        /// Returns the stored record without checking whether the planet's factory is loaded.
        /// Records of unloaded planets and network-created records come back as well, and either
        /// missing level gives null.
        /// </summary>
        public static HubInfo Get(int planetId, int entityId)
        {
            if (!_byPlanet.TryGetValue(planetId, out var dict)) return null;
            return dict.TryGetValue(entityId, out var info) ? info : null;
        }

        public static Dictionary<int, HubInfo> GetPlanet(int planetId)
        {
            return _byPlanet.TryGetValue(planetId, out var d) ? d : null;
        }

        public static long GetPending(int planetId, int entityId)
        {
            // An unknown key reads as zero pending energy.
            return _pending.TryGetValue(Key(planetId, entityId), out var v) ? v : 0;
        }

        /// <summary>某颗星球上所有枢纽的在途能量之和（J）。</summary>
        public static long GetPlanetPending(int planetId)
        {
            long sum = 0;
            foreach (var kv in _pending)
            {
                // Key puts the planet id in the upper 32 bits. For example, Key(3, 7) is
                // 0x0000000300000007, and shifting right by 32 gives 3.
                var keyPlanetId = (int)(kv.Key >> 32);
                if (keyPlanetId == planetId) sum += kv.Value;
            }
            return sum;
        }

        /// <summary>
        /// 清掉一颗星球表里实体已经不是枢纽的条目（建筑拆了、但还记着的残留）。
        /// 所以每次扫描先清一遍。
        /// 判据是「实体 id 对得上 且 proto 是枢纽」。
        /// </summary>
        private static void PruneDead(int planetId, PlanetFactory factory)
        {
            // Nothing to prune when the planet has no table or an empty one. A missing factory
            // also stops it, because without the pool no entry can be judged dead.
            if (!_byPlanet.TryGetValue(planetId, out var dict) || dict == null || dict.Count == 0) return;
            if (factory == null) return;   // 工厂还没就绪别动

            var pool = factory.entityPool;
            // A cursor of 1 or less means the entity pool holds no live slots, so every entry
            // would wrongly look dead and pruning is skipped.
            if (pool == null || factory.entityCursor <= 1) return;

            List<int> dead = null;
            foreach (var kv in dict)
            {
                int eid = kv.Key;
                // An entry counts as dead when its id is past the pool, when the slot's id no
                // longer matches (freed or reused), or when the slot now holds a different
                // building type.
                if (eid >= pool.Length || pool[eid].id != eid || pool[eid].protoId != C.ItemId)
                {
                    // Dead ids are collected first and removed in a second loop, because removing
                    // from a Dictionary while enumerating it throws.
                    if (dead == null) dead = new List<int>();
                    dead.Add(eid);
                }
            }
            if (dead == null) return;

            foreach (var eid in dead)
            {
                dict.Remove(eid);
                DropPeersOf(planetId, eid);     // 以它为对端的接收端立即断开
                _pending.Remove(Key(planetId, eid));   // 它没来得及结算的在途能量也一并清掉
            }
        }

        /// <summary>本机的工厂指针会随星球切换而换，离开当前星球的不能再用。</summary>
        private static PlanetFactory _lastFactory;
        private static float _scanTimer;

        /// <summary>
        /// Registers every hub entity found in the factory into the planet's table, after pruning
        /// stale entries. Tick calls it forced every 0.5 s and unforced on other frames;
        /// ScanOneRemote calls it for remote planets.
        /// </summary>
        public static void Scan(PlanetFactory factory, int planetId, bool force = false)
        {
            if (factory == null) return;
            // An unforced call returns at once when both the factory and the planet match the
            // previous scan, so per-frame unforced calls stay cheap.
            if (!force && factory == _lastFactory && planetId == _lastPlanetId) return;
            _lastFactory = factory;
            _lastPlanetId = planetId;

            // The planet's table is created before the empty-pool check. The planet therefore
            // becomes known to KnownPlanets and ScanOneRemote even when it has no entities yet.
            if (!_byPlanet.TryGetValue(planetId, out var dict))
            {
                dict = new Dictionary<int, HubInfo>();
                _byPlanet[planetId] = dict;
            }

            var pool = factory.entityPool;
            int cursor = factory.entityCursor;
            if (pool == null || cursor <= 1) return;
            PruneDead(planetId, factory);

            // The loop is bounded by both the cursor and the pool length, so a cursor larger than
            // the array cannot index out of range.
            for (int eid = 1; eid < cursor && eid < pool.Length; eid++)
            {
                if (pool[eid].id != eid) continue;
                if (pool[eid].protoId != C.ItemId) continue;

                if (!dict.TryGetValue(eid, out var info))
                {
                    // A newly seen hub starts in the default mode, with the current research level
                    // clamped to 1..MaxPoolLevel and its position recorded to detect reused entity
                    // ids later.
                    info = new HubInfo
                    {
                        entityId = eid,
                        planetId = planetId,
                        pos = pool[eid].pos,
                        hasPos = true,
                        level = Mathf.Clamp(PoolTech.Level, 1, C.MaxPoolLevel),   // 新枢纽随当前枢纽池科技等级
                    };
                    dict[eid] = info;
                }
                else
                {
                    // Records created from a network packet by GetOrCreate carry remote = true;
                    // once the entity is seen in a loaded local pool, the record is treated as
                    // local.
                    if (info.remote) info.remote = false;     // 这里拿到的是本机实体，现在可写了
                    if (!info.hasPos)
                    {
                        // 老存档来的记录没有坐标，在这里补上。
                        info.pos = pool[eid].pos;
                        info.hasPos = true;
                    }
                    else if ((info.pos - pool[eid].pos).sqrMagnitude > 1f)
                    {
                        // 位置变了 ⇒ 这记录属于另一台已拆除的枢纽，entityId 被复用了。
                        // 把记录重置掉、停机、清对端并丢弃旧的在途值。
                        Plugin.Log.LogInfo($"枢纽 #{eid}（星球 {planetId}）位置变了，原记录来自另一台已拆除的建筑（实体 id 被复用）：已重置为关机、并清掉旧的对接关系");
                        info.mode = 0;
                        info.peerPlanetId = -1;
                        info.peerEntityId = 0;
                        info.linked = false;
                        info.peerValid = false;
                        info.peerUnloaded = false;
                        info.pos = pool[eid].pos;
                        _pending.Remove(Key(planetId, eid));
                    }
                }
            }

            // Subscribers are notified after every full scan, even when nothing was added or
            // reset.
            OnHubsChanged?.Invoke();
        }

        // ---- 每帧驱动 ----

        private static bool _menuCleared;

        /// <summary>
        /// Returns false with exc set to default when the planet has no loaded factory or power
        /// system, or when the entity id or its exchanger index is out of range or stale.
        /// </summary>
        private static bool TryGetExc(int planetId, int entityId, out PowerExchangerComponent exc)
        {
            exc = default;
            var factory = FactoryOf(planetId);
            if (factory == null || factory.entityPool == null || factory.powerSystem == null) return false;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return false;
            var entity = factory.entityPool[entityId];
            if (entity.id != entityId || entity.powerExcId <= 0 ||
                entity.powerExcId >= factory.powerSystem.excPool.Length) return false;
            exc = factory.powerSystem.excPool[entity.powerExcId];
            return true;
        }

        /// <summary>
        /// Per-frame driver. The networking steps run first and need only GameMain.data. Scanning,
        /// research sync, link rebuilding and the per-hub loop need a local planet with a factory.
        /// RebuildLinks must come before the loop, because the Send and Receive branches read the
        /// link fields and _sendTargets that it sets.
        /// </summary>
        public static void Tick(float dt)
        {
            // A null GameMain.data is treated as being at the main menu. Runtime data is cleared
            // only on the first such frame, and the flag is reset once a game is loaded again.
            if (GameMain.data == null)
            {
                // 回到主菜单：清一次运行时数据
                if (!_menuCleared)
                {
                    _menuCleared = true;
                    Clear();
                }
                return;
            }
            _menuCleared = false;
            // Broadcast and client reporting run before the local-planet check, so network traffic
            // continues while no planet factory is loaded locally.
            Broadcast(dt);
            ReportClientDemand(dt);

            var local = GameMain.localPlanet;
            if (local == null || local.factory == null) return;
            var localFactory = local.factory;
            int localId = local.id;

            // Every 0.5 s the local planet gets a forced rescan and one remote planet is visited.
            // On other frames the unforced Scan returns at once unless the local factory or planet
            // changed.
            _scanTimer += dt;
            if (_scanTimer >= 0.5f)
            {
                _scanTimer = 0f;
                Scan(localFactory, localId, true);
                ScanOneRemote(localId);
            }
            else
            {
                Scan(localFactory, localId, false);
            }

            // Research level is checked on its own 0.5 s countdown, raising hub levels that fall
            // behind PoolTech.Level.
            _levelSyncTimer -= dt;
            if (_levelSyncTimer <= 0f)
            {
                _levelSyncTimer = 0.5f;
                SyncResearchLevel();
            }

            try
            {
                HubEffect.Prune(localFactory, localId);
            }
            catch (Exception e)
            {
                // Only exceptions that happen on frames divisible by 600 are logged, which limits
                // log spam from a failure that repeats every frame.
                if (Time.frameCount % 600 == 0)
                    Plugin.Log.LogWarning("特效清理异常: " + e.Message);
            }

            // With no known planets there are no hubs to drive, so stale target lists are dropped
            // and the rest of the frame is skipped.
            if (_byPlanet.Count == 0)
            {
                _sendTargets.Clear();
                return;
            }

            // Must run before the per-hub loop; it resets and recomputes linked, peerValid,
            // peerUnloaded, sender and receiver counts, and the target lists read by the Send
            // branch.
            RebuildLinks(localId, localFactory, localFactory.powerSystem);
            var localRoot = local.gameObject?.transform;

            foreach (var planet in _byPlanet)
            {
                int pid = planet.Key;
                var hubs = planet.Value;
                if (hubs == null || hubs.Count == 0) continue;
                // Hubs on planets without a loaded factory are skipped. Their records and pending
                // entries stay as they are, so energy already committed to them waits in _pending.
                var factory = FactoryOf(pid);
                if (factory == null || factory.powerSystem == null || factory.entityPool == null) continue;
                var ps = factory.powerSystem;
                // Effects are only synced for hubs on the local planet, because only that planet
                // has a scene root to attach them to.
                var root = pid == localId ? localRoot : null;

                foreach (var kv in hubs)
                {
                    var info = kv.Value;
                    int eid = kv.Key;
                    if (eid >= factory.entityPool.Length) continue;
                    var entity = factory.entityPool[eid];
                    // Skips records whose entity slot was freed or reused since the last scan, or
                    // whose exchanger index is out of range.
                    if (entity.id != eid || entity.powerExcId <= 0 || entity.powerExcId >= ps.excPool.Length) continue;

                    var exc = ps.excPool[entity.powerExcId];
                    // Pool capacity and exchange rate are set from the level before any mode
                    // logic, so the later steps read limits that match the current level.
                    ApplyLevel(info, ref exc);

                    // The non-authoritative side does not simulate transfers or consume items. It
                    // copies the authoritative pool and grid state, recomputes local demand for
                    // reporting, and animates effects.
                    if (!MP.Authoritative)
                    {
                        // 客户端：按主机下发的数值重放
                        ReplayRemote(info, ref exc, ps, out var replayTarget, out var replayReason);
                        // Written back before ComputeDemand so that the demand sees the replayed
                        // pool value.
                        ps.excPool[entity.powerExcId] = exc;
                        ComputeDemand(info, exc, ps);
                        info.fxTarget = replayTarget;
                        info.fxReason = replayTarget > 0.5f ? "" : replayReason;
                        // The effect level eases toward its target at separate rise and fall
                        // speeds, scaled by frame time so the fade does not depend on frame rate.
                        float replayStep = (replayTarget > info.fxLevel ? C.FxRisePerSec : C.FxFallPerSec) * dt;
                        info.fxLevel = Mathf.MoveTowards(info.fxLevel, replayTarget, replayStep);
                        if (root != null)
                        {
                            try
                            {
                                // The effect stays visible while the exchanger is on a grid, while
                                // the hub is in any active mode, or while a fade-out is still
                                // running.
                                bool visible = exc.networkId > 0 || info.mode != 0 || info.fxLevel > 0.01f;
                                HubEffect.Sync(pid, root, eid, entity.pos, entity.rot, (HubMode)info.mode, visible, info.ratePerSecond, info.fxLevel);
                            }
                            catch (Exception e)
                            {
                                if (Time.frameCount % 600 == 0)
                                    Plugin.Log.LogWarning("特效同步异常: " + e.Message);
                            }
                        }
                        continue;
                    }

                    // Per-frame transfer cap, scaled by frame length measured in 60ths of a second
                    // and clamped to 0.2–3. For example, dt = 1/30 s gives a factor of 2, so twice
                    // TransferPerTickOf(level); a 0.1 s hitch still gives only 3×.
                    long tickCap = (long)(C.TransferPerTickOf(info.level) * Mathf.Clamp(dt * 60f, 0.2f, 3f));
                    // Slots are enlarged, accumulators drained and belts pulled before the mode
                    // logic, so consumables delivered this frame already count toward this frame's
                    // item budget.
                    EnsureSlotSize(GetStorage(factory, entity.storageId));
                    DrainExcAccumulators(factory, entity.storageId, ref exc);
                    PullItemsFromBelts(factory, entity.storageId, eid, exc, info);

                    long moved = 0;
                    // Pool energy or a nonzero current rate counts as activity; it refreshes the
                    // effect hold timer in the Send branch.
                    bool poolActive = exc.currEnergyPerTick > 0 || exc.currPoolEnergy > 0;
                    // gridHold counts down each frame and is refilled to FxHoldSec on activity.
                    // This keeps the effect target on for a short time after activity stops, so it
                    // does not flicker.
                    info.gridHold = Mathf.Max(0f, info.gridHold - dt);
                    float target = 0f;
                    string reason = "未接入电网";

                    switch ((HubMode)info.mode)
                    {
                        case HubMode.Send:
                        {
                            // The link state is only logged when it differs from the last logged
                            // value, so each connect or disconnect is logged once.
                            bool wasLinked = info.loggedLink;
                            info.loggedLink = info.linked;
                            if (wasLinked != info.linked)
                                Plugin.Log.LogInfo($"枢纽 #{eid}" + (info.linked
                                    ? $" 对接成功：接收端 ×{info.receiverCount}，开始发送"
                                    : " 对接断开：没有接收端连接，停止发送"));

                            // The exchanger state is snapped to the debounced battery direction: 1
                            // charges from the grid, -1 discharges into it, 0 idles.
                            int dir = BatteryDir(info, exc, ps, dt);
                            exc.state = dir > 0 ? 1f : dir < 0 ? -1f : 0f;
                            exc.targetState = exc.state;
                            // Must run after the state is set: when charging finds no usable
                            // surplus, it zeroes the state again along with the rate.
                            ApplyChargeCap(info, ref exc, dir, ps);
                            if (poolActive || dir != 0) info.gridHold = C.FxHoldSec;
                            target = poolActive || dir != 0 || info.gridHold > 0f ? 1f : 0f;
                            if (exc.networkId <= 0) reason = "没有接入电网";
                            else reason = !info.linked ? "没有接收端连接" : "本星球电网没有空闲能量";

                            long poolNow = exc.currPoolEnergy;
                            info.itemStarved = false;
                            info.starveNeed = null;
                            // Sender stock is pushed to receivers every 0.2 s rather than every
                            // frame.
                            info.stockTimer -= dt;
                            if (info.stockTimer <= 0f)
                            {
                                info.stockTimer = 0.2f;
                                PublishStock(factory, entity.storageId, info);
                            }

                            if (info.linked && poolNow > 0)
                            {
                                // Offers at most what the pool holds and the frame cap allows.
                                // DeliverToReceivers may grant less, limited by receiver room and
                                // consumables.
                                long offer = Math.Min(poolNow, tickCap);
                                long sent = DeliverToReceivers(factory, entity.storageId, info, offer, tickCap);
                                if (sent > 0)
                                {
                                    // Only the energy actually granted leaves the pool; the rest
                                    // stays for later frames.
                                    exc.currPoolEnergy -= sent;
                                    info.totalSent += sent;
                                    moved = sent;
                                }
                            }

                            // Logged once per starved spell; loggedStarve is cleared as soon as
                            // energy moves or the starved flag drops.
                            if (info.itemStarved && moved <= 0)
                            {
                                if (!info.loggedStarve)
                                {
                                    info.loggedStarve = true;
                                    Plugin.Log.LogInfo($"枢纽 #{eid} 停止发送：卡槽里没有" + (info.starveNeed ?? "传能耗材")
                                        + "（同星系每 " + (C.EnergyPerItemAt(info.level) / 1e9).ToString("0.00")
                                        + " GJ 吃 1 信息矩阵；跨星系吃 1 空间翘曲器 + 1 引力透镜） | 矩阵="
                                        + CountItem(factory, entity.storageId, Items.InformationMatrix)
                                        + " 翘曲器=" + CountItem(factory, entity.storageId, SpaceWarperId)
                                        + " " + LensDebug(factory, entity.storageId));
                                }
                            }
                            else
                            {
                                info.loggedStarve = false;
                            }

                            // Diagnostic dump every 2 s per sender. Pending energy is reported
                            // only for the first receiver in the target list.
                            info.diagTimer -= dt;
                            if (info.diagTimer <= 0f)
                            {
                                info.diagTimer = 2f;
                                long peerPending = -1;
                                string receivers = "无";
                                if (_sendTargets.TryGetValue(Key(info.planetId, info.entityId), out var targets) && targets != null && targets.Count > 0)
                                {
                                    long first = targets[0];
                                    // Splits a target key back into planet id (upper 32 bits) and
                                    // entity id (lower 32 bits).
                                    peerPending = GetPending((int)(first >> 32), (int)(first & 0xFFFFFFFFL));
                                    receivers = "";
                                    for (int k = 0; k < targets.Count; k++)
                                    {
                                        int rp = (int)(targets[k] >> 32);
                                        int re = (int)(targets[k] & 0xFFFFFFFFL);
                                        var rf = FactoryOf(rp);
                                        if (k > 0) receivers += ",";
                                        receivers = receivers + "#" + re + "@" + rp + (rf == null ? "(未加载)" : "(已加载)");
                                    }
                                }
                                long idle = GridIdleOf(ps, exc);
                                Plugin.Log.LogInfo($"[发送] #{eid} 星球={pid} 池={exc.currPoolEnergy} 单tick上限={tickCap} 实投={moved}"
                                    + " 矩阵=" + CountItem(factory, entity.storageId, Items.InformationMatrix)
                                    + " 翘曲器=" + CountItem(factory, entity.storageId, SpaceWarperId)
                                    + " 透镜=" + CountLens(factory, entity.storageId)
                                    + " 缺料=" + (info.itemStarved ? "是" : "否")
                                    + " 扣料/秒=" + info.chargedLastSec
                                    + " 单片=" + (C.EnergyPerItemAt(info.level) / 1e9).ToString("0.00")
                                    + "GJ 额度余=" + info.chargeQuota
                                    + " 蓄电器=" + (info.storageDir > 0 ? "充" : info.storageDir < 0 ? "放" : "停")
                                    + " 电网空闲=" + idle + "J/tick（" + (GridIdleOf(ps, exc) * 60L) + "W）"
                                    + " 接收端=" + receivers + " 对端在途=" + peerPending);
                            }
                            break;
                        }
                        case HubMode.Receive:
                        {
                            // A receiver has at most one sender, so its count is 1 when
                            // RebuildLinks found a valid link and 0 otherwise.
                            info.senderCount = info.linked ? 1 : 0;
                            info.receiverCount = 0;
                            int dir = BatteryDir(info, exc, ps, dt);
                            exc.state = dir > 0 ? 1f : dir < 0 ? -1f : 0f;
                            exc.targetState = exc.state;
                            ApplyChargeCap(info, ref exc, dir, ps);
                            // Demand is computed from the pool before this frame's intake; the
                            // sender reads it on its next allocation.
                            ComputeDemand(info, exc, ps);

                            long pending = GetPending(pid, eid);
                            long pendingBefore = pending;
                            if (info.linked && pending > 0)
                            {
                                // Intake is the smallest of pending, free pool space, and twice
                                // the frame cap. For example, pending 5,000,000, room 3,000,000
                                // and rate 4,000,000 give a take of 3,000,000, leaving 2,000,000
                                // pending.
                                long room = info.Capacity - exc.currPoolEnergy;
                                long rate = (long)(tickCap * 2f);
                                long take = Math.Min(Math.Min(pending, room), rate);
                                if (take > 0)
                                {
                                    exc.currPoolEnergy += take;
                                    AddPending(Key(pid, eid), -take);
                                    pending -= take;
                                    info.totalReceived += take;
                                    moved = take;
                                }
                            }
                            // Pending energy at the start of the frame counts as flowing even when
                            // nothing could be taken, for example because the pool was full.
                            bool flowing = moved > 0 || pendingBefore > 0 || exc.currPoolEnergy > 0;
                            if (flowing || dir != 0) info.gridHold = C.FxHoldSec;
                            // && binds tighter than ||, so a nonzero battery direction lights the
                            // effect even without a link, while link-based activity needs linked
                            // to be true.
                            target = info.linked && (flowing || info.gridHold > 0f) || dir != 0 ? 1f : 0f;
                            if (exc.networkId <= 0) reason = "没有接入电网";
                            else reason = !info.linked ? "未连接发送端" : "没有在途能量";

                            info.diagTimer -= dt;
                            if (info.diagTimer <= 0f)
                            {
                                info.diagTimer = 2f;
                                Plugin.Log.LogInfo($"[接收] #{eid} 池={exc.currPoolEnergy}/{info.Capacity} 在途={pending} 链路="
                                    + (info.linked ? "有效" : info.peerValid ? "对端已选但本机未通电" : "未连接")
                                    + $" 已收={info.totalReceived}");
                            }
                            break;
                        }
                        case HubMode.Battery:
                        {
                            // RebuildLinks only sets link fields for Send and Receive peers, so
                            // battery-only hubs clear them here to avoid showing stale links.
                            info.linked = false;
                            info.receiverCount = 0;
                            info.senderCount = 0;
                            info.itemStarved = false;
                            info.starveNeed = null;
                            int dir = BatteryDir(info, exc, ps, dt);
                            exc.state = dir > 0 ? 1f : dir < 0 ? -1f : 0f;
                            exc.targetState = exc.state;
                            ApplyChargeCap(info, ref exc, dir, ps);
                            if (dir != 0) info.gridHold = C.FxHoldSec;
                            target = dir != 0 || info.gridHold > 0f ? 1f : 0f;
                            if (exc.networkId <= 0) reason = "没有接入电网";
                            else if (dir > 0) reason = "仅蓄电：正在充电";
                            else if (dir < 0) reason = "仅蓄电：正在放电";
                            else reason = exc.currPoolEnergy >= info.Capacity ? "仅蓄电：池子已满" : "仅蓄电：电网没有余电";
                            break;
                        }
                        // Off mode: battery debounce state is reset, and ApplyChargeCap with
                        // direction 0 sets the exchange rate to zero, so the exchanger neither
                        // charges nor discharges.
                        default:
                            info.linked = false;
                            info.receiverCount = 0;
                            info.senderCount = 0;
                            info.storageDir = 0;
                            info.storageHold = 0f;
                            exc.state = 0f;
                            exc.targetState = 0f;
                            ApplyChargeCap(info, ref exc, 0, ps);
                            info.gridHold = 0f;
                            target = 0f;
                            reason = exc.networkId > 0 ? "关机，不参与电网充放" : "没有接入电网";
                            break;
                    }

                    // All branches changed a local copy of the exchanger, so it is written back to
                    // the pool here once.
                    ps.excPool[entity.powerExcId] = exc;
                    info.fxTarget = target;
                    // The reason text is kept only while the effect target is off; the panel reads
                    // it to explain why a hub is idle.
                    info.fxReason = target > 0.5f ? "" : reason;
                    float step = (target > info.fxLevel ? C.FxRisePerSec : C.FxFallPerSec) * dt;
                    info.fxLevel = Mathf.MoveTowards(info.fxLevel, target, step);
                    if (root != null)
                    {
                        try
                        {
                            bool visible = exc.networkId > 0 || info.mode != 0 || info.fxLevel > 0.01f;
                            HubEffect.Sync(pid, root, eid, entity.pos, entity.rot, (HubMode)info.mode, visible, info.ratePerSecond, info.fxLevel);
                        }
                        catch (Exception e)
                        {
                            if (Time.frameCount % 600 == 0)
                                Plugin.Log.LogWarning("特效同步异常: " + e.Message);
                        }
                    }

                    bool fxOn = info.fxTarget > 0.5f;
                    // Logs the first state of each hub and then only changes between on and off.
                    if (!info.fxLoggedOnce || fxOn != info.fxLoggedOn)
                    {
                        info.fxLoggedOnce = true;
                        info.fxLoggedOn = fxOn;
                        string modeName;
                        if (info.mode == (int)HubMode.Send) modeName = "发送";
                        else if (info.mode == (int)HubMode.Receive) modeName = "接收";
                        else if (info.mode == (int)HubMode.Battery) modeName = "仅蓄电";
                        else modeName = "关机";
                        Plugin.Log.LogInfo($"枢纽 #{eid}（{modeName}）特效" + (fxOn ? "启动" : "停止：" + info.fxReason));
                    }

                    // These snapshot fields are what WriteHub sends, so the broadcast carries this
                    // frame's authoritative values.
                    info.lastTickEnergy = moved;
                    info.cachedPool = exc.currPoolEnergy;
                    info.netFxLevel = info.fxLevel;
                    info.netExcState = exc.state;
                    info.netExcPerTick = exc.currEnergyPerTick;
                    // Smoothed per-second rate that moves 12% toward moved × 60 each frame. For
                    // example, starting at 0 with a steady 1,000 J per frame, the first frame
                    // reads 7,200 and later frames approach 60,000.
                    info.ratePerSecond = Mathf.Lerp(info.ratePerSecond, moved * 60f, 0.12f);
                }
            }
        }

        // ---- 联机 ----

        /// <summary>协议版本：两端不一致就别往下解（字段含义已经变过，硬解会把数值读成垃圾）。</summary>
        internal const int ProtocolVersion = 5;

        /// <summary>
        /// The field order here must match ReadHubFrom exactly. The planet and entity ids come
        /// first because ApplyStates reads them before calling ReadHubFrom.
        /// </summary>
        internal static void WriteHub(BinaryWriter w, HubInfo info)
        {
            w.Write(info.planetId);
            w.Write(info.entityId);
            w.Write(info.mode);
            w.Write(info.peerPlanetId);
            w.Write(info.peerEntityId);
            w.Write(info.level);
            w.Write(info.totalSent);
            w.Write(info.totalReceived);
            w.Write(info.cachedPool);
            w.Write(info.ratePerSecond);
            w.Write(info.peerStockMatrix);
            w.Write(info.peerStockWarper);
            w.Write(info.peerStockLens);
            // Bit layout: 1 linked, 2 itemStarved, 4 peerValid, 8 peerUnloaded, 16 peerStale;
            // ReadHubFrom decodes the same bits.
            byte flags = 0;
            if (info.linked) flags |= 1;
            if (info.itemStarved) flags |= 2;
            if (info.peerValid) flags |= 4;
            if (info.peerUnloaded) flags |= 8;
            if (info.peerStale) flags |= 16;
            w.Write(flags);
            // Only the two exact starvation texts are encoded (1 matrix, 2 warper plus lens); null
            // or any other text travels as 0 and is decoded as null.
            byte need = 0;
            if (info.starveNeed == "信息矩阵") need = 1;
            else if (info.starveNeed == "翘曲器+透镜") need = 2;
            w.Write(need);
            w.Write(info.slotMatrix);
            w.Write(info.slotWarper);
            w.Write(info.slotLens);
            w.Write(info.slotBoost);
            w.Write(info.slotAcc);
            w.Write(info.slotMat);
            w.Write(info.dMatrix);
            w.Write(info.dWarper);
            w.Write(info.dLens);
            w.Write(info.dBoost);
            w.Write(info.dAcc);
            w.Write(info.dMat);
            w.Write(info.netFxLevel);
            w.Write(info.netExcState);
            w.Write(info.netExcPerTick);
            w.Write(info.demand);
            w.Write(info.planetNeed);
        }

        /// <summary>
        /// Records created here come from network data: they are marked remote and have no position
        /// until a local Scan of the loaded entity fills one in.
        /// </summary>
        private static HubInfo GetOrCreate(int planetId, int entityId)
        {
            if (!_byPlanet.TryGetValue(planetId, out var dict))
            {
                dict = new Dictionary<int, HubInfo>();
                _byPlanet[planetId] = dict;
            }
            if (!dict.TryGetValue(entityId, out var info))
            {
                info = new HubInfo { entityId = entityId, planetId = planetId, remote = true };
                dict[entityId] = info;
            }
            return info;
        }

        /// <summary>打包枢纽状态；planetFilter &lt; 0 表示全部星球。</summary>
        internal static byte[] BuildSnapshot(int planetFilter)
        {
            // Packet layout: protocol version, record count, then one WriteHub record per hub, in
            // dictionary enumeration order.
            var list = new List<HubInfo>();
            foreach (var planet in _byPlanet)
            {
                if (planetFilter >= 0 && planet.Key != planetFilter) continue;
                foreach (var kv in planet.Value)
                    list.Add(kv.Value);
            }
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms))
                {
                    w.Write(ProtocolVersion);
                    w.Write(list.Count);
                    for (int i = 0; i < list.Count; i++)
                        WriteHub(w, list[i]);
                }
                // MemoryStream.ToArray still works after the writer has closed the stream, so the
                // bytes are read after the using block.
                return ms.ToArray();
            }
        }

        /// <summary>本机操作了一台枢纽（切模式/连接等）：立即上报它的状态。</summary>
        public static void ReportState(HubInfo info)
        {
            // localOpStamp makes ApplyStates ignore the host's control fields for this hub for 1.5
            // s, so a host packet sent before this change cannot undo it.
            if (info == null || !MP.CanReport) return;
            info.localOpStamp = Time.time;
            CaptureSlots(info);
            byte[] buf;
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms))
                {
                    w.Write(ProtocolVersion);
                    w.Write(1);
                    WriteHub(w, info);
                }
                buf = ms.ToArray();
            }
            // Slot deltas are cleared only after they have been written into the packet, so each
            // delta is sent once.
            info.dMatrix = info.dWarper = info.dLens = info.dBoost = info.dAcc = info.dMat = 0;
            // Kind 1 marks a single-hub report after a local action.
            MP.Send(new HubStatePacket(1, buf));
        }

        /// <summary>枢纽状态发生影响对方的变化时调用，避免等到下一次周期广播。</summary>
        internal static void MarkDirty() { _bcastTimer = 0f; }

        /// <summary>
        /// Countdown to the next host broadcast; MarkDirty sets it to 0 so the next Broadcast call
        /// sends at once.
        /// </summary>
        private static float _bcastTimer;

        /// <summary>主机：定期把全部枢纽的权威状态发给所有客户端。</summary>
        internal static void Broadcast(float dt)
        {
            // Only an active host broadcasts, at MP.BroadcastInterval.
            if (!MP.Active || !MP.IsHost) return;
            _bcastTimer -= dt;
            if (_bcastTimer > 0f) return;
            _bcastTimer = MP.BroadcastInterval;
            if (_byPlanet.Count == 0) return;
            // 客户端在主机未加载该星球时上报的卡槽记录，等主机端加载到该枢纽后对账一次。
            foreach (var inner in _byPlanet.Values)
                foreach (var info in inner.Values)
                    if (info.needReconcile
                        && StorageIdOf(FactoryOf(info.planetId), info.entityId) > 0)
                    {
                        // Slot counts recorded from a client while the host had this planet
                        // unloaded are written exactly into the now-loaded storage, and then the
                        // record is marked reconciled.
                        MirrorSlots(info);
                        info.needReconcile = false;
                        Plugin.Log.LogInfo($"[联机] 枢纽 #{info.entityId}（星球 {info.planetId}）已加载到主机端，按离线期间的记录对账：矩阵={info.slotMatrix} 翘曲器={info.slotWarper} 透镜={info.slotLens}");
                    }
            // 广播前把实际卡槽库存读入记录。
            foreach (var planet in _byPlanet)
                foreach (var f in planet.Value)
                    CaptureSlots(f.Value);
            // -1 selects every planet, so the broadcast carries all known hubs.
            var buf = BuildSnapshot(-1);
            if (buf == null || buf.Length <= 4) return;
            // Kind 0 marks the periodic full host broadcast.
            MP.Send(new HubStatePacket(0, buf));
        }

        /// <summary>客户端：定期上报本星球枢纽的状态与需求。</summary>
        private static float _reportTimer;
        /// <summary>
        /// Client-side: every 0.5 s, sends the local planet's hub records, with freshly captured
        /// slot counts, demand and pending slot deltas, as a kind 2 packet.
        /// </summary>
        private static void ReportClientDemand(float dt)
        {
            if (MP.Authoritative || !MP.CanReport) return;
            var planet = GameMain.localPlanet;
            if (planet == null) return;
            _reportTimer -= dt;
            if (_reportTimer > 0f) return;
            _reportTimer = 0.5f;
            var list = GetPlanet(planet.id);
            if (list == null || list.Count == 0) return;
            // 状态包（Kind=2）回传本星球所有枢纽的状态、需求与卡槽。
            foreach (var kv in list)
                CaptureSlots(kv.Value);
            var buf = BuildSnapshot(planet.id);
            if (buf == null || buf.Length <= 4) return;
            MP.Send(new HubStatePacket(2, buf));
            // 差分已随本次上报打包发出
            foreach (var kv in list)
            {
                var info = kv.Value;
                if (info == null) continue;
                // Deltas are cleared after sending so that the next report carries only new
                // changes.
                info.dMatrix = info.dWarper = info.dLens = info.dBoost = info.dAcc = info.dMat = 0;
            }
        }

        /// <summary>收到对端状态包。</summary>
        internal static void OnNetData(byte[] data, bool fromHost, bool snapshot, bool control = true)
        {
            // Before game data exists, the packet cannot be applied. Only the first record's
            // planet id is peeked, and the whole packet is stored under that id, so a multi-planet
            // packet is replayed when that one planet loads.
            if (GameMain.data == null)
            {
                // 游戏数据还没就绪：先解出包里打头那颗星球 id，暂存下来，等它加载后再施加。
                using (var ms = new MemoryStream(data))
                using (var r = new BinaryReader(ms))
                {
                    if (r.ReadInt32() != ProtocolVersion) return;   // 不同版本不传，避免把内容读错
                    if (r.ReadInt32() > 0)        // 枢纽个数：0 就不必记
                    {
                        int pid = r.ReadInt32();  // 打头那条记录的 planetId
                        // A later packet for the same planet replaces an earlier one, so only the
                        // newest is replayed.
                        _pendingByPlanet[pid] = data;  // 同一星球来多少份都只留最新一份
                    }
                }
                return;
            }
            using (var ms = new MemoryStream(data))
            using (var r = new BinaryReader(ms))
                ApplyStates(r, fromHost, snapshot, control);
        }

        /// <summary>刚加载到一颗星球：补施这颗星球暂存的状态包。</summary>
        internal static void FlushPendingPlanet(int planetId)
        {
            // The stored packet is removed before replay and treated as a host snapshot with
            // control fields applied.
            if (!_pendingByPlanet.TryGetValue(planetId, out var data)) return;
            _pendingByPlanet.Remove(planetId);
            OnNetData(data, true, true, true);
        }

        internal static void ApplyStates(BinaryReader r, bool fromHost, bool snapshot, bool control = true)
        {
            // The version is checked first, because any other layout would misread every following
            // field.
            int version = r.ReadInt32();
            if (version != ProtocolVersion)
            {
                if (Time.frameCount % 600 == 0)
                    Plugin.Log.LogWarning($"[联机] 对端状态包协议版本不一致（本端 v{ProtocolVersion}，收到 v{version}），已忽略 —— 两端请用同一个版本的模组");
                return;
            }
            int count = r.ReadInt32();
            // A negative or very large count is treated as a corrupt packet and dropped before any
            // record is read.
            if (count < 0 || count > 8192) return;
            float now = Time.time;
            for (int k = 0; k < count; k++)
            {
                int pid = r.ReadInt32();
                int eid = r.ReadInt32();
                var info = GetOrCreate(pid, eid);
                // 本机刚操作过的枢纽，短时间内不让主机的旧状态覆盖控制字段
                bool recentLocalOp = fromHost && now - info.localOpStamp < 1.5f;
                int oldLevel = info.level;
                // Link, stock and starvation fields are taken from host packets and from control
                // packets.
                bool applyDerived = fromHost || control;
                // Every field of the record is read even when only some are applied, which keeps
                // the stream aligned for the next record.
                if (!ReadHubFrom(r, info, pid, eid, control && !recentLocalOp, fromHost, applyDerived)) break;
                // When the host receives a level change from a client, it broadcasts at once
                // instead of waiting for the interval.
                if (!fromHost && info.level != oldLevel) MarkDirty();
                if (fromHost)
                {
                    // On the receiving client, the host's pool and grid state go straight into the
                    // exchanger. Slot counts are mirrored unless this client just changed them.
                    ApplyRemoteGrid(info, pid, eid);
                    if (!recentLocalOp) MirrorSlots(info);
                }
                else
                {
                    // On the host, the client's accumulated slot deltas are applied to the real
                    // storage, if it is loaded.
                    ApplySlotDeltas(info);
                }
            }
            OnHubsChanged?.Invoke();
        }

        private static float _gridDiagTime;

        /// <summary>客户端：把主机下发的池电量与电网状态写回本机交换器。</summary>
        private static void ApplyRemoteGrid(HubInfo info, int planetId, int entityId)
        {
            // Does nothing unless the planet's factory, entity and exchanger are loaded and
            // current. Otherwise the record keeps the values until the planet loads.
            if (info == null) return;
            var factory = FactoryOf(planetId);
            if (factory == null || factory.entityPool == null || factory.powerSystem == null) return;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return;
            var entity = factory.entityPool[entityId];
            if (entity.id != entityId || entity.powerExcId <= 0 ||
                entity.powerExcId >= factory.powerSystem.excPool.Length) return;
            var exc = factory.powerSystem.excPool[entity.powerExcId];
            // The reported pool is clamped to [0, PoolOf(level)], so a stale or larger value from
            // the host cannot overfill the local exchanger.
            long cap = C.PoolOf(info.level);
            long pool = info.cachedPool;
            if (pool < 0) pool = 0;
            if (pool > cap) pool = cap;
            exc.currPoolEnergy = pool;
            ApplyNetGridState(info, ref exc);
            factory.powerSystem.excPool[entity.powerExcId] = exc;

            // Grid diagnostics are logged at most once every 10 s across all hubs.
            if (Time.time - _gridDiagTime > 10f)
            {
                _gridDiagTime = Time.time;
                var ps = factory.powerSystem;
                var net = exc.networkId > 0 && exc.networkId < ps.netPool.Length ? ps.netPool[exc.networkId] : null;
                Plugin.Log.LogInfo($"[联机] 客户端电网 枢纽#{entityId}@{planetId} 网络=#{exc.networkId} state={exc.state} 功率={exc.energyPerTick}/tick"
                    + (net != null
                        ? $" | 发电={net.energyCapacity} 需求={net.energyRequired} 已供={net.energyServed} 供电率={net.consumerRatio.ToString("0.00")}"
                        : " | 未接入电网"));
            }
        }

        private static void ApplyNetGridState(HubInfo info, ref PowerExchangerComponent exc)
        {
            // Snaps the transmitted state to -1, 0 or 1 using ±0.5 thresholds; for example 0.7
            // becomes 1 and -0.3 becomes 0.
            float state = info.netExcState;
            if (state >= 0.5f)
            {
                exc.state = 1f;
                exc.targetState = 1f;
            }
            else if (state <= -0.5f)
            {
                exc.state = -1f;
                exc.targetState = -1f;
            }
            else
            {
                exc.state = 0f;
                exc.targetState = 0f;
            }
            // The rate is written as a magnitude; the direction is carried by state.
            exc.energyPerTick = info.netExcPerTick >= 0 ? info.netExcPerTick : -info.netExcPerTick;
        }

        /// <summary>
        /// Reads one record body and applies parts of it by source. Host data overwrites counters,
        /// slots and grid state. Client data sets demand and either adds slot deltas or, when the
        /// host has the planet unloaded, stores the client's snapshot for later reconciliation.
        /// Control fields change only when overwriteControl is set.
        /// </summary>
        private static bool ReadHubFrom(BinaryReader r, HubInfo info, int pid, int eid, bool overwriteControl, bool fromHost, bool applyDerived = true)
        {
            int mode = r.ReadInt32();
            int peerPlanet = r.ReadInt32();
            int peerEntity = r.ReadInt32();
            int level = r.ReadInt32();
            long totalSent = r.ReadInt64();
            long totalReceived = r.ReadInt64();
            long cachedPool = r.ReadInt64();
            float rate = r.ReadSingle();
            int stockMatrix = r.ReadInt32();
            int stockWarper = r.ReadInt32();
            int stockLens = r.ReadInt32();
            byte flags = r.ReadByte();
            byte need = r.ReadByte();
            int slotMatrix = r.ReadInt32();
            int slotWarper = r.ReadInt32();
            int slotLens = r.ReadInt32();
            int slotBoost = r.ReadInt32();
            int slotAcc = r.ReadInt32();
            int slotMat = r.ReadInt32();
            int dMatrix = r.ReadInt32();
            int dWarper = r.ReadInt32();
            int dLens = r.ReadInt32();
            int dBoost = r.ReadInt32();
            int dAcc = r.ReadInt32();
            int dMat = r.ReadInt32();
            float fxLevel = r.ReadSingle();
            float excState = r.ReadSingle();
            long excPerTick = r.ReadInt64();
            long demand = r.ReadInt64();
            long planetNeed = r.ReadInt64();

            int oldLevel = info.level;
            if (fromHost)
            {
                info.totalSent = totalSent;
                info.totalReceived = totalReceived;
                // Counts and pool values from the wire are floored at zero, so a negative number
                // does not enter local state.
                info.cachedPool = Math.Max(0L, cachedPool);
                info.ratePerSecond = rate;
                info.netFxLevel = Mathf.Clamp01(fxLevel);
                info.netExcState = excState;
                info.netExcPerTick = excPerTick;
                info.slotMatrix = Math.Max(0, slotMatrix);
                info.slotWarper = Math.Max(0, slotWarper);
                info.slotLens = Math.Max(0, slotLens);
                info.slotBoost = Math.Max(0, slotBoost);
                info.slotAcc = Math.Max(0, slotAcc);
                info.slotMat = Math.Max(0, slotMat);
                info.slotSynced = true;
            }
            if (applyDerived)
            {
                info.peerStockMatrix = stockMatrix;
                info.peerStockWarper = stockWarper;
                info.peerStockLens = stockLens;
                info.peerStockStamp = Time.time;
                info.linked = (flags & 1) != 0;
                info.itemStarved = (flags & 2) != 0;
                info.peerValid = (flags & 4) != 0;
                info.peerUnloaded = (flags & 8) != 0;
                info.peerStale = (flags & 16) != 0;
                info.starveNeed = need == 2 ? "翘曲器+透镜" : need == 1 ? "信息矩阵" : null;
            }
            // 等级只升不降
            int newLevel = Math.Max(1, Math.Min(C.MaxPoolLevel, level));
            if (newLevel > info.level) info.level = newLevel;
            // A level change alters capacity and rate, so the battery direction and its debounce
            // timer restart.
            if (oldLevel != info.level)
            {
                info.storageDir = 0;
                info.storageHold = 0f;
            }
            if (!fromHost)
            {
                info.demand = Math.Max(0L, demand);
                info.planetNeed = Math.Max(0L, planetNeed);
                info.demandStamp = Time.time;
                info.demandFresh = true;
                // A loaded storage takes the deltas additively; ApplySlotDeltas, called right
                // after in ApplyStates, applies and clears them.
                if (StorageIdOf(FactoryOf(pid), eid) > 0)
                {
                    info.dMatrix += dMatrix;
                    info.dWarper += dWarper;
                    info.dLens += dLens;
                    info.dBoost += dBoost;
                    info.dAcc += dAcc;
                    info.dMat += dMat;
                }
                else
                {
                    // 主机这边没加载该星球：先按客户端的记录保存，等加载后再对账
                    info.slotMatrix = Math.Max(0, slotMatrix);
                    info.slotWarper = Math.Max(0, slotWarper);
                    info.slotLens = Math.Max(0, slotLens);
                    info.slotBoost = Math.Max(0, slotBoost);
                    info.slotAcc = Math.Max(0, slotAcc);
                    info.slotMat = Math.Max(0, slotMat);
                    info.slotSynced = true;
                    info.cachedPool = Math.Max(0L, cachedPool);
                    info.ratePerSecond = rate;
                    info.totalSent = totalSent;
                    info.totalReceived = totalReceived;
                    info.netFxLevel = Mathf.Clamp01(fxLevel);
                    info.netExcState = excState;
                    info.netExcPerTick = excPerTick;
                    // Broadcast checks this flag and mirrors the stored slot counts once the host
                    // loads the hub.
                    info.needReconcile = true;
                }
            }
            if (overwriteControl)
            {
                info.mode = mode;
                info.peerPlanetId = peerPlanet;
                info.peerEntityId = peerEntity;
            }
            return true;
        }

        // —— 枢纽卡槽镜像 ——

        /// <summary>枢纽实体的卡槽库存 id（主机可能还没载入这颗星球 → 0）。</summary>
        private static int StorageIdOf(PlanetFactory f, int entityId)
        {
            // Returns 0 for a missing factory, an out-of-range id, or a slot whose entity id no
            // longer matches. Callers use 0 to mean "not loaded here".
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length)
                return 0;
            var e = f.entityPool[entityId];
            return e.id == entityId ? e.storageId : 0;
        }

        /// <summary>读出实际库存写入记录。</summary>
        internal static bool CaptureSlots(HubInfo info)
        {
            // Returns false and leaves the record unchanged when the hub's storage is not loaded.
            // Otherwise all slot counts are replaced by the live counts.
            if (info == null) return false;
            var f = FactoryOf(info.planetId);
            int stgId = StorageIdOf(f, info.entityId);
            if (stgId <= 0) return false;
            info.slotMatrix = CountItem(f, stgId, Items.InformationMatrix);
            info.slotWarper = CountItem(f, stgId, SpaceWarperId);
            info.slotLens = CountLens(f, stgId);
            // slotBoost is not counted from storage here, so a capture sets it to 0.
            info.slotBoost = 0;
            info.slotAcc = CountItem(f, stgId, AccumulatorId);
            info.slotMat = CountItem(f, stgId, Items.GravitonMatrix);
            info.slotSynced = true;
            return true;
        }

        /// <summary>把记录里的卡槽数量精确写到本机存储。</summary>
        internal static void MirrorSlots(HubInfo info)
        {
            // Does nothing until the record has received slot data (slotSynced) or while the
            // storage is unloaded.
            if (info == null || !info.slotSynced) return;
            var f = FactoryOf(info.planetId);
            int stgId = StorageIdOf(f, info.entityId);
            if (stgId <= 0) return;
            var stg = GetStorage(f, stgId);
            if (stg == null) return;
            EnsureSlotSize(stg);
            bool ch = false;
            // |= is used instead of ||, so every item is set even after an earlier one reports a
            // change.
            ch |= SetExactItem(f, stgId, Items.InformationMatrix, info.slotMatrix);
            ch |= SetExactItem(f, stgId, SpaceWarperId, info.slotWarper);
            ch |= SetExactItem(f, stgId, AccumulatorId, info.slotAcc);
            ch |= SetExactItem(f, stgId, Items.GravitonMatrix, info.slotMat);
            ch |= SetExactLens(f, stgId, info.slotLens);
            if (ch) { stg.changed = true; stg.NotifyStorageChange(); }
        }

        /// <summary>
        /// Adds or removes only the difference. For example, a count of 12 with a target of 8 takes
        /// 4; a count of 3 with a target of 8 adds 5. It reports whether a change was attempted.
        /// </summary>
        private static bool SetExactItem(PlanetFactory f, int storageId, int itemId, int want)
        {
            if (itemId <= 0) return false;
            if (want < 0) want = 0;
            var stg = GetStorage(f, storageId);
            if (stg == null) return false;
            int cur = CountItem(f, storageId, itemId);
            if (cur == want) return false;
            if (cur > want) stg.TakeItem(itemId, cur - want, out _);
            else stg.AddItem(itemId, want - cur, 0, out _, false);
            return true;
        }

        /// <summary>
        /// Lens counts are summed over every candidate lens type. Removal consumes in candidate
        /// order, and additions come from the player's bag through AddLens.
        /// </summary>
        private static bool SetExactLens(PlanetFactory f, int storageId, int want)
        {
            if (want < 0) want = 0;
            int cur = CountLens(f, storageId);
            if (cur == want) return false;
            if (cur > want) ConsumeLens(f, storageId, cur - want);
            else AddLens(f, storageId, want - cur);
            return true;
        }

        // ---- 枢纽卡槽库存差分 ----

        /// <summary>仅记录枢纽卡槽库存变化，随下一次上报发给主机。</summary>
        public static void NoteSlotDelta(HubInfo info, int itemId, bool isLens, int delta)
        {
            // Only item types the hub mirrors are tracked; any other item id is ignored, and
            // nothing is recorded when this side cannot report.
            if (info == null || delta == 0 || !MP.CanReport) return;
            if (isLens) info.dLens += delta;
            else if (itemId == Items.InformationMatrix) info.dMatrix += delta;
            else if (itemId == SpaceWarperId) info.dWarper += delta;
            else if (itemId == AccumulatorId) info.dAcc += delta;
            else if (itemId == Items.GravitonMatrix) info.dMat += delta;
        }

        /// <summary>主机把客户端累计的枢纽卡槽变化量施加到本机存储。</summary>
        internal static void ApplySlotDeltas(HubInfo info)
        {
            // HasSlotDelta lets records with no pending change skip the storage lookup.
            if (info == null || !info.HasSlotDelta) return;
            var f = FactoryOf(info.planetId);
            int stgId = StorageIdOf(f, info.entityId);
            // When the host has no loaded storage for this hub, the deltas are dropped rather than
            // kept.
            if (stgId <= 0) { info.dMatrix = info.dWarper = info.dLens = info.dBoost = info.dAcc = info.dMat = 0; return; }
            var stg = GetStorage(f, stgId);
            if (stg != null)
            {
                EnsureSlotSize(stg);
                bool ch = false;
                ch |= DeltaItem(f, stgId, Items.InformationMatrix, info.dMatrix);
                ch |= DeltaItem(f, stgId, SpaceWarperId, info.dWarper);
                ch |= DeltaItem(f, stgId, AccumulatorId, info.dAcc);
                ch |= DeltaItem(f, stgId, Items.GravitonMatrix, info.dMat);
                if (info.dLens != 0)
                {
                    if (info.dLens > 0) AddLens(f, stgId, info.dLens);
                    else ConsumeLens(f, stgId, -info.dLens);
                    ch = true;
                }
                if (ch) { stg.changed = true; stg.NotifyStorageChange(); }
            }
            info.dMatrix = info.dWarper = info.dLens = info.dBoost = info.dAcc = info.dMat = 0;
            // 施加后按主机实际库存刷新记录。
            CaptureSlots(info);
        }

        /// <summary>负 delta 按实际库存取，防越取越负。</summary>
        private static bool DeltaItem(PlanetFactory f, int storageId, int itemId, int delta)
        {
            // A positive delta adds items; a negative one removes at most the current stock. For
            // example, a stock of 3 with a delta of -5 takes 3.
            if (itemId <= 0 || delta == 0) return false;
            var stg = GetStorage(f, storageId);
            if (stg == null) return false;
            if (delta > 0) stg.AddItem(itemId, delta, 0, out _, false);
            else
            {
                int cnt = Math.Min(CountItem(f, storageId, itemId), -delta);   // 实际能取的量
                if (cnt > 0) { stg.TakeItem(itemId, cnt, out _); }
            }
            return true;
        }

        // ---- 客户端重放 ----

        /// <summary>
        /// 用主机上报的枢纽数值重放一帧客户端本地状态：电池池、网卡方向、特效目标。
        /// </summary>
        private static void ReplayRemote(HubInfo info, ref PowerExchangerComponent exc, PowerSystem ps,
            out float fxTarget, out string fxReason)
        {
            // Mirrors ApplyRemoteGrid for the per-frame replay, so the exchanger keeps the host's
            // pool value even if local simulation changed it.
            long cap = C.PoolOf(info.level);
            long pool = info.cachedPool;
            if (pool < 0) pool = 0;
            if (pool > cap) pool = cap;
            exc.currPoolEnergy = pool;
            ApplyNetGridState(info, ref exc);
            // The local battery debounce is idled, since direction comes only from the host's
            // state.
            info.storageDir = 0;   // 充放方向统一按主机下发的值处理
            bool powered = exc.networkId > 0 && NetHasPower(ps, exc.networkId);

            fxTarget = Mathf.Clamp01(info.netFxLevel);
            // For an off hub, the host's effect level is only trusted while the local grid
            // actually has power.
            if (info.mode == 0)
            {
                if (!powered) fxTarget = 0f;
                fxReason = fxTarget > 0.5f ? "" : (exc.networkId > 0 ? "电网里没有电" : "没有接入电网");
                return;
            }
            // Any visible effect from the host clears the reason. Otherwise the reason is derived
            // from the host's starvation flag and need text.
            if (fxTarget > 0.01f)
            {
                fxReason = "";
                return;
            }
            fxReason = info.itemStarved
                ? "发送端缺少" + (info.starveNeed ?? "传能耗材") + "（主机那边已停机）"
                : "主机那边没有能量在传输";
        }

        /// <summary>该 id 对应的网络是否真有电：有发电 / 储能 / 已供量。</summary>
        private static bool NetHasPower(PowerSystem ps, int networkId)
        {
            // A network counts as powered if it has generation capacity, stored energy, or served
            // energy; an unknown id or an empty slot counts as unpowered.
            if (ps == null || ps.netPool == null) return false;
            if (networkId <= 0 || networkId >= ps.netPool.Length) return false;
            var net = ps.netPool[networkId];
            if (net == null) return false;
            return net.energyCapacity > 0 || net.energyStored > 0 || net.energyServed > 0;
        }

        /// <summary>
        /// 按等级把能量池容量与交换功率写回交换器。
        /// </summary>
        public static void ApplyLevel(HubInfo info, ref PowerExchangerComponent exc)
        {
            // The level is clamped in place to 1..MaxPoolLevel. Exchanger fields are written only
            // when they differ.
            if (info == null) return;
            if (info.level < 1) info.level = 1;
            if (info.level > C.MaxPoolLevel) info.level = C.MaxPoolLevel;

            long pool = C.PoolOf(info.level);
            if (exc.maxPoolEnergy != pool) exc.maxPoolEnergy = pool;
            // If the pool size shrinks below the current charge, the charge is trimmed to fit.
            if (exc.currPoolEnergy > pool) exc.currPoolEnergy = pool;

            long perTick = C.ExchangePerTickOf(info.level);
            if (exc.energyPerTick != perTick) exc.energyPerTick = perTick;
        }

        /// <summary>跟随「能量枢纽」研究等级（最高 20 级）。</summary>
        private static void SyncResearchLevel()
        {
            // Levels never go below 1, so a research level of 1 or less cannot raise anything and
            // the scan is skipped.
            int to = Mathf.Clamp(PoolTech.Level, 1, C.MaxPoolLevel);
            if (to <= 1) return;
            foreach (var planet in _byPlanet.Values)
            {
                if (planet == null) continue;
                foreach (var info in planet.Values)
                {
                    // Hubs are only raised to the research level, never lowered. The battery
                    // debounce restarts because capacity and rate changed.
                    if (info == null || info.level >= to) continue;
                    info.level = to;
                    info.storageDir = 0;
                    info.storageHold = 0f;
                    Plugin.Log.LogInfo($"枢纽 #{info.entityId}（星球 {info.planetId}）能量池随研究提升到 {to} 级（容量 {info.Capacity} J）");
                }
            }
        }

        /// <summary>
        /// 测试模式：沙盘开局（isSandboxMode）或中途以「沙盘工具」开启。
        /// 两种必须同等生效——只看 isSandboxMode，中途开工具不算数。
        /// </summary>
        public static bool IsSandbox
        {
            get
            {
                // Any exception while reading game state is treated as not being in sandbox mode.
                try
                {
                    if (GameMain.data != null && GameMain.data.gameDesc != null && GameMain.data.gameDesc.isSandboxMode) return true;
                    return GameMain.sandboxToolsEnabled;
                }
                catch { return false; }
            }
        }

        /// <summary>返还背包。不经过 StorageComponent → 不触发库存通知。</summary>
        private static int AddToBag(int itemId, int n)
        {
            // Returns the number of items actually placed in the bag; invalid input, a missing
            // player, or an exception gives 0.
            if (n <= 0 || itemId <= 0) return 0;
            try
            {
                var player = GameMain.mainPlayer;
                if (player == null || player.package == null) return 0;
                return player.package.AddItem(itemId, n, 0, out _, false);
            }
            catch { return 0; }
        }

        /// <summary>从背包拿。不经过 StorageComponent → 不触发库存通知。</summary>
        private static int TakeBag(int itemId, int n)
        {
            // Returns the number actually taken from the bag, or 0 on invalid input, a missing
            // player, or an exception.
            if (n <= 0 || itemId <= 0) return 0;
            try
            {
                var player = GameMain.mainPlayer;
                if (player == null || player.package == null) return 0;
                return player.package.TakeItem(itemId, n, out _);
            }
            catch { return 0; }
        }

        /// <summary>背包里某物品的数量。</summary>
        public static int CountBag(int itemId)
        {
            // A missing player, a missing package, an invalid id, or an exception all read as
            // zero.
            try
            {
                var player = GameMain.mainPlayer;
                if (player == null || player.package == null || itemId <= 0) return 0;
                return player.package.GetItemCount(itemId);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Null means the planet has no factory loaded on this machine; most callers use this as
        /// the "loaded" test and skip work.
        /// </summary>
        private static PlanetFactory FactoryOf(int planetId)
        {
            try
            {
                if (GameMain.data == null || GameMain.data.galaxy == null) return null;
                var pd = GameMain.data.galaxy.PlanetById(planetId);
                return pd != null ? pd.factory : null;   // 星球没建立工厂时为 null
            }
            catch { return null; }
        }

        /// <summary>
        /// Round-robin index into the remote planet list built by ScanOneRemote.
        /// </summary>
        private static int _remoteScanCursor;

        /// <summary>每次轮流扫描一颗非本地的已知星球。</summary>
        private static void ScanOneRemote(int localPid)
        {
            // The list is rebuilt on each call in dictionary order and the cursor wraps. For
            // example, with remote planets [4, 9, 12] and the cursor at 3, it resets to 0 and
            // scans planet 4.
            List<int> remote = null;
            foreach (var planet in _byPlanet)
            {
                if (planet.Key == localPid) continue;
                if (remote == null) remote = new List<int>();
                remote.Add(planet.Key);
            }
            if (remote == null || remote.Count == 0) return;
            if (_remoteScanCursor >= remote.Count) _remoteScanCursor = 0;
            int pid = remote[_remoteScanCursor];
            _remoteScanCursor++;
            var factory = FactoryOf(pid);
            // Scan stores this factory as the last one, so on the next frame the unforced local
            // Scan sees a different factory and rescans the local planet.
            if (factory != null) Scan(factory, pid, false);
        }

        private static long Key(int planetId, int entityId)
        {
            // The entity id is cast to uint first so that a negative id cannot sign-extend into
            // the planet bits. For example, Key(2, 5) is 0x0000000200000005.
            return (long)planetId << 32 | (uint)entityId;
        }

        public static int PeekMode(int planetId, int entityId)
        {
            var info = Get(planetId, entityId);
            // -1 means no record exists for this planet and entity.
            return info == null ? -1 : info.mode;
        }

        // ---- 对接 ----

        public static bool Connect(HubInfo me, int sendPlanetId, int sendEntityId)
        {
            // Only a receiver can connect, and only to a record currently in Send mode. Any other
            // pairing returns false without changing anything.
            if (me == null || me.mode != (int)HubMode.Receive) return false;
            var sender = Get(sendPlanetId, sendEntityId);
            if (sender == null || sender.mode != (int)HubMode.Send) return false;
            if (sendPlanetId == me.planetId)
                Plugin.Log.LogInfo($"注意：枢纽 #{me.entityId} 连接的是同星球的发送终端 #{sendEntityId}（同一电网，仅适合测试，实际传能收益为 0）");
            me.peerPlanetId = sendPlanetId;
            me.peerEntityId = sendEntityId;
            me.peerStale = false;
            // The link now comes from a user action rather than from a save, so the restored mark
            // is dropped. A zero stock stamp makes old peer stock counts stale.
            me.restored = false;
            me.peerValid = true;
            me.peerStockStamp = 0f;
            Plugin.Log.LogInfo($"枢纽 #{me.entityId}（星球 {me.planetId}）已连接发送终端 {sendEntityId}@星球 {sendPlanetId}");
            return true;
        }

        public static bool Disconnect(HubInfo me)
        {
            // A hub with no peer reports false. Pending energy is only removed when positive, so a
            // zero entry may remain.
            if (me == null || me.peerPlanetId < 0) return false;
            long key = Key(me.planetId, me.entityId);
            if (_pending.TryGetValue(key, out var left) && left > 0)
            {
                _pending.Remove(key);
                Plugin.Log.LogInfo($"枢纽 #{me.entityId} 断开，清掉本机在途 {left} J");
            }
            Plugin.Log.LogInfo($"枢纽 #{me.entityId} 断开与终端 {me.peerEntityId}@星球 {me.peerPlanetId} 的连接");
            me.peerPlanetId = -1;
            me.peerEntityId = 0;
            me.restored = false;
            me.linked = false;
            me.peerValid = false;
            me.peerStockStamp = 0f;
            me.senderCount = 0;
            return true;
        }

        /// <summary>以该发送端为对端的接收端全部断开。</summary>
        public static void DropPeersOf(int sendPlanetId, int sendEntityId)
        {
            // Scans every planet's records, because receivers of this sender can be anywhere.
            // Their pending energy is discarded together with the link.
            foreach (var planet in _byPlanet)
            {
                foreach (var kv in planet.Value)
                {
                    var info = kv.Value;
                    if (info.peerPlanetId != sendPlanetId || info.peerEntityId != sendEntityId) continue;
                    info.peerPlanetId = -1;
                    info.peerEntityId = 0;
                    info.linked = false;
                    info.peerValid = false;
                    _pending.Remove(Key(info.planetId, info.entityId));
                }
            }
        }

        /// <summary>面板列表：接收端列出所有发送端；发送端列出连着自己的接收端。</summary>
        public static void FillPeers(HubInfo me, List<PeerRow> rows)
        {
            // Rows are rebuilt from scratch. A receiver sees every sender it could pick; a sender
            // sees only the receivers whose peer points at it.
            rows.Clear();
            if (me == null) return;
            var local = GameMain.localPlanet;
            int localId = local != null ? local.id : -1;
            var factory = local != null ? local.factory : null;
            var ps = factory != null ? factory.powerSystem : null;

            foreach (var planet in _byPlanet)
            {
                foreach (var kv in planet.Value)
                {
                    var other = kv.Value;
                    if (other.entityId == me.entityId && other.planetId == me.planetId) continue;
                    bool asSender = me.mode == (int)HubMode.Receive && other.mode == (int)HubMode.Send;
                    bool asReceiver = me.mode == (int)HubMode.Send && other.mode == (int)HubMode.Receive
                        && other.peerPlanetId == me.planetId && other.peerEntityId == me.entityId;
                    if (!asSender && !asReceiver) continue;

                    var row = new PeerRow
                    {
                        planetId = other.planetId,
                        entityId = other.entityId,
                        planetName = PlanetName(other.planetId),
                        samePlanet = other.planetId == localId,
                        selectable = asSender,
                        connected = me.peerPlanetId == other.planetId && me.peerEntityId == other.entityId,
                        peerLinks = other.receiverCount,
                        crossStar = IsCrossStar(me.planetId, other.planetId),
                    };
                    // Online state and pool energy are only known for hubs on the local planet,
                    // because only that factory is inspected here.
                    row.online = row.samePlanet && IsPowered(factory, ps, other.entityId);
                    if (row.samePlanet && ps != null && factory != null && factory.entityPool != null
                        && other.entityId > 0 && other.entityId < factory.entityPool.Length)
                    {
                        var entity = factory.entityPool[other.entityId];
                        if (entity.id == other.entityId && entity.powerExcId > 0 && entity.powerExcId < ps.excPool.Length)
                            row.peerPool = ps.excPool[entity.powerExcId].currPoolEnergy;
                    }
                    row.peerTotal = asSender ? other.totalSent : other.totalReceived;
                    if (asReceiver)
                    {
                        // A demand figure older than DemandTimeout is flagged invalid, so the
                        // panel does not show stale requests.
                        row.demandValid = other.demandFresh && Time.time - other.demandStamp <= C.DemandTimeout;
                        row.demand = other.demand;
                        row.granted = other.granted;
                    }
                    rows.Add(row);
                }
            }
            // Rows on the local planet come first, then rows are ordered by planet id and entity
            // id.
            rows.Sort((a, b) => a.samePlanet == b.samePlanet
                ? (a.planetId == b.planetId ? a.entityId.CompareTo(b.entityId) : a.planetId.CompareTo(b.planetId))
                : (a.samePlanet ? -1 : 1));
        }

        private static string PlanetName(int planetId)
        {
            try
            {
                if (GameMain.data != null && GameMain.data.galaxy != null)
                {
                    var pd = GameMain.data.galaxy.PlanetById(planetId);
                    if (pd != null && !string.IsNullOrEmpty(pd.displayName)) return pd.displayName;
                }
            }
            catch { }
            // Used when the planet lookup fails or has no display name.
            return "星球 #" + planetId;
        }

        // ---- 电网与蓄电 ----

        /// <summary>接收端需求：5 秒交换量 + 本星球 5 秒电力缺口，不超过池子剩余空间。</summary>
        private static void ComputeDemand(HubInfo info, PowerExchangerComponent exc, PowerSystem ps)
        {
            if (info == null || ps == null) return;
            // Room is free pool space floored at zero; the base need is five seconds of exchange
            // rate, capped by that room.
            long room = info.Capacity - exc.currPoolEnergy;
            if (room < 0) room = 0;
            long baseNeed = C.ExchangePerTickOf(info.level) * 60L * 5L;
            if (baseNeed > room) baseNeed = room;

            long planetNeed = 0;
            if (exc.networkId > 0 && exc.networkId < ps.netPool.Length)
            {
                var net = ps.netPool[exc.networkId];
                // Shortfall per tick between required and available power. Multiplying by 60 gives
                // a per-second figure, which is then scaled by DemandSeconds and capped by the
                // room left after the base need.
                long deficit = net.energyRequired - net.energyCapacity;
                if (deficit > 0) planetNeed = deficit * 60L;
            }
            info.planetNeed = planetNeed;
            long extra = (long)(planetNeed * C.DemandSeconds);
            long roomLeft = room - baseNeed;
            if (roomLeft < 0) roomLeft = 0;
            if (extra > roomLeft) extra = roomLeft;
            info.demand = baseNeed + extra;
            info.demandFresh = true;
            info.demandStamp = Time.time;
        }

        /// <summary>按电网余电决定充(1)/放(-1)/停(0)，带防抖。</summary>
        private static int BatteryDir(HubInfo info, PowerExchangerComponent exc, PowerSystem ps, float dt)
        {
            // Debounced battery direction. The target follows grid surplus with a deadband.
            // Starting from idle, a new direction must persist 0.25 s; reversing takes 0.75 s; a
            // target of 0 applies at once. The result is stored in storageDir.
            PowerNetwork net = null;
            if (exc.networkId > 0 && exc.networkId < ps.netPool.Length)
                net = ps.netPool[exc.networkId];

            long surplus = 0;
            bool active = false;
            if (net != null)
            {
                surplus = net.energyCapacity - net.energyRequired;
                active = net.energyCapacity > 0 || net.energyRequired > 0 || net.energyStored > 0;
            }
            long deadband = 1;
            if (net != null)
            {
                long scale = Math.Max(net.energyCapacity, net.energyRequired);
                // The deadband is a thousandth of the larger of capacity and demand, but at least
                // 1. For example, capacity 2,000,000 and demand 1,500,000 give a deadband of
                // 2,000, and a surplus of 500,000 means charge.
                deadband = Math.Max(1L, scale / 1000L);
            }
            long cap = info.Capacity;

            int want;
            // A full pool may only discharge and an empty pool may only charge. An inactive
            // network or an exactly balanced one idles.
            if (!active || surplus == 0) want = 0;
            else if (exc.currPoolEnergy >= cap) want = surplus < -deadband ? -1 : 0;
            else if (exc.currPoolEnergy <= 0) want = surplus > deadband ? 1 : 0;
            else want = surplus > deadband ? 1 : surplus < -deadband ? -1 : 0;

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

        /// <summary>充电时只用电网余电的九成。</summary>
        private static void ApplyChargeCap(HubInfo info, ref PowerExchangerComponent exc, int dir, PowerSystem ps)
        {
            // Charging takes at most nine tenths of the surplus. For example, a surplus of 1,000
            // gives 900 usable, capped by the level's exchange rate. Discharging uses the full
            // level rate, and direction 0 uses zero.
            long perTick = dir == 0 ? 0L : C.ExchangePerTickOf(info.level);
            if (dir > 0 && exc.networkId > 0 && exc.networkId < ps.netPool.Length)
            {
                var net = ps.netPool[exc.networkId];
                long surplus = net.energyCapacity - net.energyRequired;
                long usable = surplus - surplus / 10L;
                perTick = usable <= 0 ? 0L : Math.Min(usable, perTick);
                // With no usable surplus, the exchanger and the debounce are stopped here, so
                // BatteryDir starts again from idle.
                if (perTick <= 0)
                {
                    exc.state = 0f;
                    exc.targetState = 0f;
                    info.storageDir = 0;
                    info.storageHold = 0f;
                }
            }
            if (exc.energyPerTick != perTick) exc.energyPerTick = perTick;
        }

        private static long GridIdleOf(PowerSystem ps, PowerExchangerComponent exc)
        {
            // Returns spare grid power per tick, floored at zero; an exchanger that is off-grid
            // has none.
            if (exc.networkId <= 0 || exc.networkId >= ps.netPool.Length) return 0;
            var net = ps.netPool[exc.networkId];
            long idle = net.energyCapacity - net.energyRequired;
            return idle <= 0 ? 0 : idle;
        }

        // ---- 传能结算 ----

        /// <summary>
        /// 把发送端本 tick 的能量按各接收端需求分配成在途能量，同时扣耗材；
        /// 缺耗材时只按 NoItemRate 的比例发送。返回实际发出的量。
        /// </summary>
        private static long DeliverToReceivers(PlanetFactory factory, int storageId, HubInfo info, long amount, long freeBase)
        {
            // Allocation runs in up to six proportional rounds over eligible receivers. Each grant
            // is paid from matrix or warper-plus-lens budgets, or, when starved, from a reduced
            // free allowance. Every grant is added to the receiver's pending entry and returned as
            // the total.
            if (amount <= 0 || !_sendTargets.TryGetValue(Key(info.planetId, info.entityId), out var targets)
                || targets == null || targets.Count == 0) return 0;

            int myStar = StarOf(info.planetId);
            int matrix = CountItem(factory, storageId, Items.InformationMatrix);
            int warper = CountItem(factory, storageId, SpaceWarperId);
            int lens = CountLens(factory, storageId);
            long perItem = C.EnergyPerItemAt(info.level);
            // Item budgets convert stock to energy. For example, 3 matrices at perItem
            // 1,000,000,000 allow 3,000,000,000 J to same-system receivers this call; cross-system
            // budget is limited by the smaller of warper and lens counts.
            long sameBudget = matrix * perItem;
            long crossBudget = Math.Min(warper, lens) * perItem;
            bool sameStarved = matrix <= 0;
            bool crossStarved = warper <= 0 || lens <= 0;
            // A starved sender may still grant up to freeBase × NoItemRate in total this call,
            // shared across all starved targets.
            long freeLeft = (long)((double)freeBase * C.NoItemRate);

            _sendBuf.Clear();
            for (int t = 0; t < targets.Count; t++)
            {
                long key = targets[t];
                int rp = (int)(key >> 32);
                int re = (int)(uint)(key & 0xFFFFFFFFL);
                var recv = Get(rp, re);
                if (recv == null || recv.mode != (int)HubMode.Receive
                    || recv.peerPlanetId != info.planetId || recv.peerEntityId != info.entityId) continue;
                recv.granted = 0;
                recv.grantedPct = 0f;
                // A receiver's pending entry is capped by PendingCapOf(level), so a receiver that
                // cannot drain does not pile up energy without bound.
                long room = C.PendingCapOf(recv.level) - GetPending(rp, re);
                if (room <= 0) continue;
                long want;
                if (recv.demandFresh && Time.time - recv.demandStamp <= C.DemandTimeout)
                {
                    want = recv.demand;
                }
                else
                {
                    // Without fresh demand, a default of five seconds of the receiver's exchange
                    // rate is used, but never less than the energy of one item.
                    want = C.ExchangePerTickOf(recv.level) * 60L * 5L;
                    if (want < perItem) want = perItem;
                }
                if (want > room) want = room;
                if (want <= 0) continue;
                _sendBuf.Add(new SendTarget
                {
                    key = key,
                    planet = rp,
                    entity = re,
                    cross = myStar < 0 || StarOf(rp) != myStar,
                    weight = want,
                    room = room,
                });
            }

            int count = _sendBuf.Count;
            if (count == 0) return 0;

            long remaining = amount;
            long total = 0;
            // Later rounds hand out what earlier ones could not, when some targets hit their room
            // limits. A round that grants nothing ends the loop.
            for (int round = 0; round < 6 && remaining > 0; round++)
            {
                long weightSum = 0;
                for (int k = 0; k < count; k++)
                    if (_sendBuf[k].room > 0) weightSum += _sendBuf[k].weight;
                if (weightSum <= 0) break;

                long budget = remaining;
                long given = 0;
                for (int k = 0; k < count && budget > 0; k++)
                {
                    var tgt = _sendBuf[k];
                    if (tgt.room <= 0) continue;
                    // Shares are proportional to weight among targets with room. For example, 900
                    // J remaining and weights 200 and 100 give 600 and 300. A share that rounds to
                    // 0 becomes 1 so the round still moves energy.
                    long share = (long)((double)remaining * tgt.weight / weightSum);
                    if (share <= 0) share = 1;
                    if (share > tgt.room) share = tgt.room;
                    if (share > budget) share = budget;

                    bool starved = tgt.cross ? crossStarved : sameStarved;
                    long itemBudget = tgt.cross ? crossBudget : sameBudget;
                    string need = tgt.cross ? "翘曲器+透镜" : "信息矩阵";
                    long grant;
                    // The starved path grants only a NoItemRate fraction of the share, drawn from
                    // freeLeft, and flags the sender as starved even when something was sent.
                    if (starved)
                    {
                        if (freeLeft <= 0)
                        {
                            info.itemStarved = true;
                            info.starveNeed = need;
                            continue;
                        }
                        long free = (long)((double)share * C.NoItemRate);
                        if (free <= 0)
                        {
                            info.itemStarved = true;
                            info.starveNeed = need;
                            continue;
                        }
                        if (free > freeLeft) free = freeLeft;
                        grant = Math.Min(free, tgt.room);
                        if (grant <= 0) continue;
                        freeLeft -= grant;
                        info.itemStarved = true;
                        info.starveNeed = need;
                    }
                    else
                    {
                        // The paid path is limited by the remaining item budget for this route,
                        // and ChargeItems consumes the matching items.
                        long paid = Math.Min(share, itemBudget);
                        if (paid <= 0)
                        {
                            info.itemStarved = true;
                            info.starveNeed = need;
                            continue;
                        }
                        grant = Math.Min(paid, tgt.room);
                        if (grant <= 0) continue;
                        if (tgt.cross) crossBudget -= grant;
                        else sameBudget -= grant;
                        ChargeItems(factory, storageId, info, tgt.cross, grant, perItem);
                    }

                    AddPending(tgt.key, grant);
                    tgt.grant += grant;
                    tgt.room -= grant;
                    _sendBuf[k] = tgt;
                    total += grant;
                    given += grant;
                    budget -= grant;
                }
                if (given <= 0) break;
                remaining -= given;
            }

            // Grant and share of the total are written to each receiver for the panel, including
            // zero for receivers that got nothing this call.
            for (int k = 0; k < count; k++)
            {
                var tgt = _sendBuf[k];
                var recv = Get(tgt.planet, tgt.entity);
                if (recv == null) continue;
                recv.granted = tgt.grant;
                recv.grantedPct = total > 0 ? (float)((double)tgt.grant / total) : 0f;
            }
            return total;
        }

        /// <summary>把发送端卡槽存量告诉它的各接收端（面板显示用）。</summary>
        private static void PublishStock(PlanetFactory factory, int storageId, HubInfo send)
        {
            // Stock counts and a timestamp are copied into every receiver in this sender's target
            // list.
            if (factory == null || !_sendTargets.TryGetValue(Key(send.planetId, send.entityId), out var targets)
                || targets == null || targets.Count == 0) return;
            int matrix = CountItem(factory, storageId, Items.InformationMatrix);
            int warper = CountItem(factory, storageId, SpaceWarperId);
            int lens = CountLens(factory, storageId);
            float now = Time.time;
            for (int k = 0; k < targets.Count; k++)
            {
                var recv = Get((int)(targets[k] >> 32), (int)(uint)(targets[k] & 0xFFFFFFFFL));
                if (recv == null) continue;
                recv.peerStockMatrix = matrix;
                recv.peerStockWarper = warper;
                recv.peerStockLens = lens;
                recv.peerStockStamp = now;
            }
        }

        public static int StarOf(int planetId)
        {
            // Only found stars are cached; a failed lookup returns -1 and is retried on the next
            // call.
            if (_starOf.TryGetValue(planetId, out var star)) return star;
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
            int a = StarOf(planetA);
            int b = StarOf(planetB);
            // An unknown star on either side counts as cross-system, so the more expensive
            // consumables are charged.
            return a < 0 || b < 0 || a != b;
        }

        /// <summary>该枢纽当前有没有同星系 / 跨星系链路。</summary>
        public static void LinkUsage(HubInfo info, out bool sameStar, out bool crossStar, out bool hasLink)
        {
            sameStar = false;
            crossStar = false;
            hasLink = false;
            if (info == null) return;
            // A receiver's link comes from its stored peer; a sender's comes from the target list
            // built by the latest RebuildLinks.
            if (info.mode == (int)HubMode.Receive)
            {
                if (info.peerPlanetId < 0 || info.peerEntityId <= 0) return;
                if (info.peerPlanetId == info.planetId)
                {
                    sameStar = true;
                    hasLink = true;
                    return;
                }
                if (IsCrossStar(info.planetId, info.peerPlanetId)) crossStar = true;
                else sameStar = true;
                hasLink = true;
                return;
            }
            if (info.mode != (int)HubMode.Send) return;
            if (!_sendTargets.TryGetValue(Key(info.planetId, info.entityId), out var targets) || targets == null) return;
            for (int k = 0; k < targets.Count; k++)
            {
                int rp = (int)(targets[k] >> 32);
                hasLink = true;
                if (rp == info.planetId) sameStar = true;
                else if (IsCrossStar(info.planetId, rp)) crossStar = true;
                else sameStar = true;
            }
        }

        public static void LinkUsage(HubInfo info, out bool sameStar, out bool crossStar)
        {
            LinkUsage(info, out sameStar, out crossStar, out _);
        }

        private static bool IsPowered(PlanetFactory factory, PowerSystem ps, int entityId)
        {
            // Any missing or stale piece reads as unpowered; an exchanger counts as powered when
            // it belongs to a network.
            if (factory == null || ps == null || factory.entityPool == null) return false;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return false;
            var entity = factory.entityPool[entityId];
            if (entity.id != entityId || entity.powerExcId <= 0 || entity.powerExcId >= ps.excPool.Length) return false;
            return ps.excPool[entity.powerExcId].networkId > 0;
        }

        /// <summary>每帧重建发送端 → 接收端的目标表和各枢纽的链路状态。</summary>
        private static void RebuildLinks(int curPlanetId, PlanetFactory factory, PowerSystem ps)
        {
            // Runs every frame: all link fields are reset, then for each receiver whose peer is a
            // current sender, the receiver is counted, the sender is marked linked, and the
            // receiver key is appended to the sender's target list.
            foreach (var planet in _byPlanet)
            {
                foreach (var kv in planet.Value)
                {
                    var info = kv.Value;
                    info.receiverCount = 0;
                    info.senderCount = 0;
                    info.linked = false;
                    info.peerValid = false;
                    info.peerUnloaded = false;
                }
            }
            _sendTargets.Clear();

            foreach (var planet in _byPlanet)
            {
                int pid = planet.Key;
                foreach (var kv in planet.Value)
                {
                    var info = kv.Value;
                    if (info.mode != (int)HubMode.Receive || info.peerPlanetId < 0 || info.peerEntityId <= 0) continue;
                    var sender = Get(info.peerPlanetId, info.peerEntityId);
                    // The stale notice is logged once, when the peer leaves Send mode; peerStale
                    // clears as soon as it is valid again.
                    if (sender == null || sender.mode != (int)HubMode.Send)
                    {
                        if (!info.peerStale)
                        {
                            info.peerStale = true;
                            Plugin.Log.LogInfo($"枢纽 #{info.entityId}（星球 {info.planetId}）的发送终端 {info.peerEntityId}@{info.peerPlanetId} 当前不在「发送能量」状态，链路暂停（切回发送即恢复）");
                        }
                        continue;
                    }
                    info.peerStale = false;
                    info.peerValid = true;
                    // The already resolved local factory and power system are reused for the
                    // current planet; other planets are looked up.
                    var f = pid == curPlanetId ? factory : FactoryOf(pid);
                    var fps = pid == curPlanetId ? ps : (f != null ? f.powerSystem : null);
                    if (f == null || fps == null)
                    {
                        // A receiver on an unloaded planet still counts as linked, so the sender
                        // keeps filling its pending entry until it loads.
                        info.peerUnloaded = true;
                    }
                    else
                    {
                        info.peerUnloaded = false;
                        // A loaded receiver that is not on a network is left unlinked, so no
                        // energy is allocated to it.
                        if (!IsPowered(f, fps, info.entityId)) continue;
                    }
                    info.linked = true;
                    info.senderCount = 1;
                    sender.receiverCount++;
                    sender.linked = true;
                    long sendKey = Key(sender.planetId, sender.entityId);
                    if (!_sendTargets.TryGetValue(sendKey, out var list))
                    {
                        list = new List<long>(1);
                        _sendTargets[sendKey] = list;
                    }
                    list.Add(Key(pid, info.entityId));
                }
            }
        }

        // ---- 卡槽与传送带 ----

        /// <summary>交换器里积攒的空/满蓄电器转进卡槽。</summary>
        private static void DrainExcAccumulators(PlanetFactory factory, int storageId, ref PowerExchangerComponent exc)
        {
            // && binds tighter than ||, so this returns when storage is missing or when both
            // counts are zero.
            if (storageId <= 0 || exc.emptyCount <= 0 && exc.fullCount <= 0) return;
            var stg = GetStorage(factory, storageId);
            if (stg == null) return;
            bool changed = false;
            if (exc.emptyCount > 0 && exc.emptyId > 0)
            {
                int added = stg.AddItem(exc.emptyId, exc.emptyCount, exc.emptyInc, out int remainInc, false);
                if (added > 0)
                {
                    // Counts drop only by what the storage accepted; leftover accumulators stay in
                    // the exchanger for a later frame.
                    exc.emptyCount = (short)(exc.emptyCount - added);
                    exc.emptyInc = (short)remainInc;
                    changed = true;
                }
            }
            if (exc.fullCount > 0 && exc.fullId > 0)
            {
                int added = stg.AddItem(exc.fullId, exc.fullCount, exc.fullInc, out int remainInc, false);
                if (added > 0)
                {
                    exc.fullCount = (short)(exc.fullCount - added);
                    exc.fullInc = (short)remainInc;
                    changed = true;
                }
            }
            if (changed) stg.NotifyStorageChange();
        }

        /// <summary>从接在枢纽上的传送带尾部取传能耗材进卡槽。</summary>
        private static void PullItemsFromBelts(PlanetFactory factory, int storageId, int entityId, PowerExchangerComponent exc, HubInfo info)
        {
            // Candidate belts are the exchanger's four belt fields plus belts of entities on up to
            // 16 connection slots, without duplicates.
            var traffic = factory != null ? factory.cargoTraffic : null;
            if (traffic == null) return;
            var stg = GetStorage(factory, storageId);
            if (stg == null) return;

            _beltBuf.Clear();
            AddBeltCandidate(factory, exc.belt0);
            AddBeltCandidate(factory, exc.belt1);
            AddBeltCandidate(factory, exc.belt2);
            AddBeltCandidate(factory, exc.belt3);
            for (int slot = 0; slot < 16; slot++)
            {
                try
                {
                    factory.ReadObjectConn(entityId, slot, out bool isOutput, out int otherId, out int otherSlot);
                    if (otherId > 0 && otherId < factory.entityPool.Length)
                        AddBeltCandidate(factory, factory.entityPool[otherId].beltId);
                }
                catch { }
            }
            if (_beltBuf.Count == 0) return;

            bool changed = false;
            string blocked = null;
            for (int b = 0; b < _beltBuf.Count; b++)
            {
                int beltId = _beltBuf[b];
                // At most 30 items are taken per belt per call. The first rear item that is not a
                // consumable, is not accepted, or has no room blocks that belt.
                for (int n = 0; n < 30; n++)
                {
                    int itemId;
                    try { itemId = traffic.GetItemIdAtRear(beltId); }
                    catch { break; }
                    if (itemId <= 0) break;
                    if (!IsConsumable(itemId))
                    {
                        blocked = "带尾是「" + Items.Name(itemId) + "」#" + itemId + "，不是本建筑的耗材";
                        break;
                    }
                    if (!BeltMayStock(info, itemId))
                    {
                        blocked = "当前工作模式不收「" + Items.Name(itemId) + "」";
                        break;
                    }
                    if (RoomFor(stg, itemId) <= 0)
                    {
                        blocked = "卡槽放不下「" + Items.Name(itemId) + "」";
                        break;
                    }
                    byte stack, inc;
                    int picked;
                    try { picked = traffic.TryPickItemAtRear(beltId, itemId, null, out stack, out inc); }
                    catch { break; }
                    // If the pick returns a different item than the one checked, this belt is
                    // abandoned for this call.
                    if (picked != itemId) break;

                    int added = stg.AddItem(itemId, stack, inc, out int leftInc, false);
                    int left = stack - added;
                    if (added > 0)
                    {
                        changed = true;
                        BoostSlotStack(stg, itemId);
                    }
                    // Items that did not fit are put back at the belt head; if that also fails,
                    // the count is logged as lost.
                    if (left > 0)
                    {
                        if (traffic.TryInsertItemAtHead(beltId, itemId, (byte)left, (byte)leftInc)) break;
                        Plugin.Log.LogWarning("卡槽已满，传送带上的 " + Items.Name(itemId) + " 无法退回（丢弃 " + left + " 个）");
                        break;
                    }
                }
            }
            if (changed) stg.NotifyStorageChange();

            // Warnings are limited to one every 5 s per hub. The timer resets to 0 once nothing
            // blocks, so the next block is reported at once.
            info.beltWarnTimer -= Time.deltaTime;
            if (blocked != null && info.beltWarnTimer <= 0f)
            {
                info.beltWarnTimer = 5f;
                Plugin.Log.LogInfo($"[传送带] 枢纽 #{entityId}（星球 {info.planetId}）：{blocked}；接口带={_beltBuf.Count} 卡槽余量 信息矩阵={RoomFor(stg, Items.InformationMatrix)} 空间翘曲器={RoomFor(stg, SpaceWarperId)} 透镜={RoomFor(stg, Items.PrimaryLens)}");
                return;
            }
            if (blocked == null) info.beltWarnTimer = 0f;
        }

        private static void AddBeltCandidate(PlanetFactory factory, int beltId)
        {
            // A belt must be in range and on a valid path segment; each id is added once per call.
            if (beltId <= 0 || factory == null || factory.cargoTraffic == null) return;
            var traffic = factory.cargoTraffic;
            if (beltId >= traffic.beltPool.Length) return;
            if (traffic.beltPool[beltId].segPathId <= 0) return;
            if (_beltBuf.Contains(beltId)) return;
            _beltBuf.Add(beltId);
        }

        public static int SlotRoom(PlanetFactory factory, int storageId, int itemId)
        {
            return RoomFor(GetStorage(factory, storageId), itemId);
        }

        /// <summary>卡槽还能放多少该物品（每格按 10000 堆叠）。</summary>
        private static int RoomFor(StorageComponent stg, int itemId)
        {
            // Matching grids add their free space up to their stack size, or SlotStackMax when
            // unset. Empty grids whose filter is none or this item add SlotStackMax. Ids outside
            // 1..11999 give 0.
            if (stg == null || stg.grids == null || itemId <= 0 || itemId >= 12000) return 0;
            int room = 0;
            int n = Math.Min(stg.size, stg.grids.Length);
            for (int i = 0; i < n; i++)
            {
                if (stg.grids[i].itemId == itemId)
                {
                    int stack = stg.grids[i].stackSize > 0 ? stg.grids[i].stackSize : C.SlotStackMax;
                    if (stack > stg.grids[i].count) room += stack - stg.grids[i].count;
                }
                else if (stg.grids[i].itemId == 0)
                {
                    if (stg.grids[i].filter == 0 || stg.grids[i].filter == itemId) room += C.SlotStackMax;
                }
            }
            return room;
        }

        private static void BoostSlotStack(StorageComponent stg, int itemId)
        {
            if (stg == null || stg.grids == null) return;
            int n = Math.Min(stg.size, stg.grids.Length);
            for (int i = 0; i < n; i++)
            {
                // Only grids already holding the item get their stack size raised.
                if (stg.grids[i].itemId == itemId && stg.grids[i].stackSize < C.SlotStackMax)
                    stg.grids[i].stackSize = C.SlotStackMax;
            }
        }

        private static bool _slotSizeWarned;

        /// <summary>卡槽扩到 84 格、每格堆叠 10000。</summary>
        private static void EnsureSlotSize(StorageComponent stg)
        {
            // The size increase is attempted each call while the storage is short; a failure is
            // logged only once per session.
            if (stg == null || stg.grids == null) return;
            if (stg.size < C.SlotCount)
            {
                try
                {
                    stg.SetSize(C.SlotCount);
                }
                catch (Exception e)
                {
                    if (!_slotSizeWarned)
                    {
                        _slotSizeWarned = true;
                        Plugin.Log.LogWarning("卡槽扩容失败（仍可用，容量偏小）: " + e.Message);
                    }
                }
            }
            int n = Math.Min(stg.size, stg.grids.Length);
            for (int i = 0; i < n; i++)
            {
                if (stg.grids[i].stackSize < C.SlotStackMax) stg.grids[i].stackSize = C.SlotStackMax;
            }
        }

        private static bool BeltMayStock(HubInfo info, int itemId)
        {
            return true;
        }

        private static bool IsConsumable(int itemId)
        {
            // Warpers, information matrices, and any item accepted by Items.IsLens may be pulled
            // from belts.
            return itemId == SpaceWarperId || itemId == Items.InformationMatrix || Items.IsLens(itemId);
        }

        private static void AddPending(long key, long delta)
        {
            // A missing key starts at 0; the result is floored at 0 and written back even when it
            // is zero.
            _pending.TryGetValue(key, out var v);
            v += delta;
            if (v < 0) v = 0;
            _pending[key] = v;
        }

        public static int CountItem(PlanetFactory factory, int storageId, int itemId)
        {
            // Sums every grid of the storage array, not just the first size entries.
            if (storageId <= 0 || factory?.factoryStorage == null || itemId <= 0) return 0;
            var stg = factory.factoryStorage.storagePool[storageId];
            if (stg == null || stg.grids == null) return 0;
            int sum = 0;
            for (int i = 0; i < stg.grids.Length; i++)
                if (stg.grids[i].itemId == itemId) sum += stg.grids[i].count;
            return sum;
        }

        public static int CountLens(PlanetFactory factory, int storageId)
        {
            int sum = 0;
            var lenses = Items.Candidates;
            for (int i = 0; i < lenses.Count; i++)
                sum += CountItem(factory, storageId, lenses[i]);
            return sum;
        }

        /// <summary>从背包往卡槽放透镜，按候选顺序。</summary>
        public static int AddLens(PlanetFactory factory, int storageId, int want)
        {
            // Lens types are filled in candidate order until the wanted count is reached or the
            // bag runs out.
            if (want <= 0) return 0;
            int added = 0;
            var lenses = Items.Candidates;
            for (int i = 0; i < lenses.Count && added < want; i++)
                added += AddItem(factory, storageId, lenses[i], want - added);
            return added;
        }

        /// <summary>卡槽里的透镜全部取回背包。</summary>
        public static int TakeLens(PlanetFactory factory, int storageId)
        {
            int taken = 0;
            var lenses = Items.Candidates;
            for (int i = 0; i < lenses.Count; i++)
                taken += TakeItem(factory, storageId, lenses[i]);
            return taken;
        }

        /// <summary>
        /// Lenses are consumed in candidate order; the return value is how many were actually
        /// removed.
        /// </summary>
        private static int ConsumeLens(PlanetFactory factory, int storageId, int count)
        {
            if (count <= 0) return 0;
            int left = count;
            var lenses = Items.Candidates;
            for (int i = 0; i < lenses.Count && left > 0; i++)
            {
                int n = Math.Min(CountItem(factory, storageId, lenses[i]), left);
                if (n > 0) left -= ConsumeItem(factory, storageId, lenses[i], n);
            }
            return count - left;
        }

        public static int BagCount(int itemId)
        {
            if (itemId <= 0) return 0;
            try
            {
                var player = GameMain.mainPlayer;
                if (player != null && player.package != null) return player.package.GetItemCount(itemId);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Builds a text with bag count, slot count and slot room for every candidate lens type,
        /// for starvation logs.
        /// </summary>
        public static string LensDebug(PlanetFactory factory, int storageId)
        {
            var lenses = Items.Candidates;
            var sb = new StringBuilder();
            var player = GameMain.mainPlayer;
            for (int i = 0; i < lenses.Count; i++)
            {
                int bag = 0;
                try
                {
                    if (player != null && player.package != null) bag = player.package.GetItemCount(lenses[i]);
                }
                catch { }
                int slot = CountItem(factory, storageId, lenses[i]);
                if (i > 0) sb.Append(" | ");
                sb.Append(Items.Name(lenses[i])).Append('#').Append(lenses[i])
                  .Append(" 背包=").Append(bag)
                  .Append(" 卡槽=").Append(slot)
                  .Append(" 余量=").Append(SlotRoom(factory, storageId, lenses[i]));
            }
            return sb.ToString();
        }

        /// <summary>按发出的能量扣耗材：同星系扣信息矩阵，跨星系扣翘曲器 + 透镜；每秒最多 10 件。</summary>
        private static void ChargeItems(PlanetFactory factory, int storageId, HubInfo info, bool crossStar, long energy, long perItem)
        {
            // Charges whole items for fractional energy using a per-route accumulator, at most 10
            // items per second. For example, perItem 1,000,000,000, energy 2,500,000,000 and
            // accumulator 0.3 give 2.8, so 2 items are due and 0.8 is carried.
            if (energy <= 0 || info == null) return;
            if (perItem <= 0) perItem = C.EnergyPerItemAt(info.level);
            // The quota refills once at least a second has passed, and last second's count is kept
            // for diagnostics.
            if (Time.time - info.chargeQuotaStamp >= 1f)
            {
                info.chargeQuotaStamp = Time.time;
                info.chargeQuota = 10;
                info.chargedLastSec = info.chargedThisSec;
                info.chargedThisSec = 0;
            }

            double acc = crossStar ? info.costAccCross : info.costAccSame;
            acc += (double)energy / perItem;
            int due = (int)Math.Floor(acc);
            if (due > info.chargeQuota) due = info.chargeQuota;
            if (due <= 0)
            {
                // When nothing is due, the carried fraction is capped at 1, so energy sent beyond
                // the quota or item stock does not pile up as future charges.
                if (acc > 1d) acc = 1d;
                if (crossStar) info.costAccCross = acc;
                else info.costAccSame = acc;
                return;
            }

            int paid = 0;
            if (crossStar)
            {
                int warper = CountItem(factory, storageId, SpaceWarperId);
                int lens = CountLens(factory, storageId);
                int n = Math.Min(due, Math.Min(warper, lens));
                if (n > 0)
                {
                    int w = ConsumeItem(factory, storageId, SpaceWarperId, n);
                    int l = ConsumeLens(factory, storageId, n);
                    // A cross-system item needs one warper and one lens, so the paid count is the
                    // smaller of the two removals.
                    paid = Math.Min(w, l);
                }
            }
            else
            {
                int matrix = CountItem(factory, storageId, Items.InformationMatrix);
                int n = Math.Min(due, matrix);
                if (n > 0) paid = ConsumeItem(factory, storageId, Items.InformationMatrix, n);
            }

            acc -= paid;
            if (acc < 0d) acc = 0d;
            if (acc > 1d) acc = 1d;
            if (crossStar) info.costAccCross = acc;
            else info.costAccSame = acc;
            info.chargeQuota -= paid;
            if (info.chargeQuota < 0) info.chargeQuota = 0;
            info.chargedThisSec += paid;
        }

        public static StorageComponent GetStorage(PlanetFactory factory, int storageId)
        {
            // Returns null for an invalid id, a missing factory storage, or an index past the
            // pool.
            if (storageId <= 0 || factory?.factoryStorage == null) return null;
            var pool = factory.factoryStorage.storagePool;
            if (pool == null || storageId >= pool.Length) return null;
            return pool[storageId];
        }

        /// <summary>从背包往卡槽放物品，放不下的退回背包。</summary>
        public static int AddItem(PlanetFactory factory, int storageId, int itemId, int want)
        {
            // Items are taken from the bag first. What the storage refuses goes back to the bag
            // with its remaining inc, and the count actually stored is returned.
            if (want <= 0 || itemId <= 0) return 0;
            var stg = GetStorage(factory, storageId);
            var player = GameMain.mainPlayer;
            if (stg == null || player == null || player.package == null) return 0;
            int taken = player.package.TakeItem(itemId, want, out int inc);
            if (taken <= 0) return 0;
            int added = stg.AddItem(itemId, taken, inc, out int remainInc, false);
            if (added < taken)
                player.package.AddItem(itemId, taken - added, remainInc, out _, false);
            stg.NotifyStorageChange();
            return added;
        }

        /// <summary>把卡槽里的某物品逐个取回背包，背包满为止。</summary>
        public static int TakeItem(PlanetFactory factory, int storageId, int itemId)
        {
            // Moves one item at a time until the storage runs out or the bag refuses one; a
            // refused item is put back into the storage.
            var stg = GetStorage(factory, storageId);
            var player = GameMain.mainPlayer;
            if (stg == null || player == null || player.package == null || itemId <= 0) return 0;
            int total = 0;
            int taken, added;
            do
            {
                taken = stg.TakeItem(itemId, 1, out int inc);
                if (taken <= 0) break;
                added = player.package.AddItem(itemId, taken, inc, out _, false);
                total += added;
                if (added < taken)
                    stg.AddItem(itemId, taken - added, inc, out _, false);   // 背包满：放回卡槽
            } while (added >= taken);
            if (total > 0) stg.NotifyStorageChange();
            return total;
        }

        private static float _stgNotifyTime;

        /// <summary>消耗卡槽物品；库存通知按面板是否打开限频。</summary>
        private static int ConsumeItem(PlanetFactory factory, int storageId, int itemId, long count)
        {
            // The changed flag is set on every consumption, but the notification is throttled to
            // 0.25 s with HubWindow open and 1.5 s otherwise. The throttle timer is shared by all
            // storages.
            if (count <= 0 || storageId <= 0 || factory?.factoryStorage == null || itemId <= 0) return 0;
            var stg = factory.factoryStorage.storagePool[storageId];
            if (stg == null) return 0;
            int taken = stg.TakeItem(itemId, (int)Math.Min(count, int.MaxValue), out _);
            if (taken <= 0) return 0;
            stg.changed = true;
            float interval = HubWindow.IsOpen ? 0.25f : 1.5f;
            if (Time.time - _stgNotifyTime >= interval)
            {
                _stgNotifyTime = Time.time;
                stg.NotifyStorageChange();
            }
            return taken;
        }

        /// <summary>本地星球上的枢纽动画固定在静止姿态。</summary>
        public static void PinAnimPool(PowerSystem ps)
        {
            // Works only for the factory of the current local planet and only for tracked hubs
            // whose entity has an exchanger; their animation is reset to a fixed pose.
            var factory = ps != null ? ps.factory : null;
            if (factory == null || factory.entityPool == null || factory.entityAnimPool == null || factory.planet == null) return;
            if (GameMain.localPlanet == null || factory.planet != GameMain.localPlanet) return;
            if (!_byPlanet.TryGetValue(factory.planet.id, out var dict) || dict == null || dict.Count == 0) return;
            var anims = factory.entityAnimPool;
            var entities = factory.entityPool;
            foreach (var kv in dict)
            {
                int eid = kv.Key;
                if (eid <= 0 || eid >= anims.Length || eid >= entities.Length) continue;
                if (entities[eid].id != eid || entities[eid].powerExcId <= 0) continue;
                var anim = anims[eid];
                anim.state = 0u;
                anim.time = 0f;
                anim.prepare_length = 0f;
                anim.power = 1f;
                anims[eid] = anim;
            }
        }

        // ---- 存档 ----

        public static void Export(BinaryWriter w)
        {
            // Save format version 10: per-planet hub records, then the pending table as planet id,
            // entity id, and energy; Import must read the same order.
            w.Write(10);
            w.Write(_byPlanet.Count);
            foreach (var planet in _byPlanet)
            {
                w.Write(planet.Key);
                w.Write(planet.Value.Count);
                foreach (var kv in planet.Value)
                {
                    var info = kv.Value;
                    w.Write(info.entityId);
                    w.Write(info.mode);
                    w.Write(info.peerPlanetId);
                    w.Write(info.peerEntityId);
                    w.Write(info.totalSent);
                    w.Write(info.totalReceived);
                    w.Write(info.hasPos);
                    w.Write(info.pos.x);
                    w.Write(info.pos.y);
                    w.Write(info.pos.z);
                    w.Write(info.level);
                }
            }
            w.Write(_pending.Count);
            foreach (var kv in _pending)
            {
                w.Write((int)(kv.Key >> 32));
                w.Write((int)(uint)(kv.Key & 0xFFFFFFFFL));
                w.Write(kv.Value);
            }
        }

        public static void Clear()
        {
            // Effect cleanup exceptions are swallowed so that clearing data cannot fail.
            _byPlanet.Clear();
            _pending.Clear();
            _sendTargets.Clear();
            _starOf.Clear();
            _lastFactory = null;
            _lastPlanetId = -1;
            try { HubEffect.Clear(); }
            catch { }
        }

        public static void Import(BinaryReader r)
        {
            // All tables are reset before reading, so a failed read leaves empty state rather than
            // a mix of old and new data.
            _byPlanet.Clear();
            _pending.Clear();
            _sendTargets.Clear();
            _starOf.Clear();
            _lastFactory = null;
            _lastPlanetId = -1;
            _migratedLevel = -1;
            try
            {
                int version = r.ReadInt32();
                int restoredLinks = 0;
                int maxLevel = 1;

                int planetCount = r.ReadInt32();
                for (int p = 0; p < planetCount; p++)
                {
                    int pid = r.ReadInt32();
                    int hubCount = r.ReadInt32();
                    var dict = new Dictionary<int, HubInfo>();
                    for (int k = 0; k < hubCount; k++)
                    {
                        var info = new HubInfo { planetId = pid };
                        info.entityId = r.ReadInt32();
                        info.mode = r.ReadInt32();
                        // A stored mode of 3 becomes Battery; any other unknown mode becomes 0,
                        // which Tick handles as off.
                        if (info.mode == 3) info.mode = (int)HubMode.Battery;   // 旧版的仅蓄电
                        else if (info.mode != 0 && info.mode != (int)HubMode.Send
                                 && info.mode != (int)HubMode.Receive && info.mode != (int)HubMode.Battery)
                            info.mode = 0;
                        // Saves before version 2 stored a single peer int without a planet. A
                        // receiver with a non-negative value is switched off, since its sender
                        // cannot be found.
                        if (version >= 2)
                        {
                            info.peerPlanetId = r.ReadInt32();
                            info.peerEntityId = r.ReadInt32();
                        }
                        else if (r.ReadInt32() >= 0 && info.mode == (int)HubMode.Receive)
                        {
                            info.mode = 0;
                        }
                        info.totalSent = r.ReadInt64();
                        info.totalReceived = r.ReadInt64();
                        // Version 3 and later store positions. Older records leave hasPos false,
                        // and Scan fills in the position when the entity is first seen.
                        if (version >= 3)
                        {
                            info.hasPos = r.ReadBoolean();
                            float x = r.ReadSingle();
                            float y = r.ReadSingle();
                            float z = r.ReadSingle();
                            info.pos = new Vector3(x, y, z);
                        }
                        if (version >= 4) info.level = r.ReadInt32();
                        // Versions 5–9 carry two extra longs per hub and version 6 one extra bool;
                        // they are read only to keep the stream aligned.
                        if (version >= 5 && version < 10)
                        {
                            r.ReadInt64();
                            r.ReadInt64();
                        }
                        if (version == 6) r.ReadBoolean();
                        // A missing or out-of-range level is clamped to 1..MaxPoolLevel, and the
                        // highest value feeds _migratedLevel.
                        if (info.level < 1) info.level = 1;
                        if (info.level > C.MaxPoolLevel) info.level = C.MaxPoolLevel;
                        if (info.level > maxLevel) maxLevel = info.level;
                        dict[info.entityId] = info;
                        // Receivers with a saved peer are marked restored, so the link can be told
                        // apart from one made during this session.
                        if (info.mode == (int)HubMode.Receive && info.peerEntityId > 0)
                        {
                            info.restored = true;
                            restoredLinks++;
                        }
                    }
                    _byPlanet[pid] = dict;
                }

                int pendingCount = r.ReadInt32();
                for (int k = 0; k < pendingCount; k++)
                {
                    // Pending entries before version 3 have no planet id, so they are read and
                    // discarded.
                    if (version >= 3)
                    {
                        int pid = r.ReadInt32();
                        int eid = r.ReadInt32();
                        _pending[Key(pid, eid)] = r.ReadInt64();
                    }
                    else
                    {
                        r.ReadInt32();
                        r.ReadInt64();
                    }
                }

                // Versions 8 and 9 end with an extra list whose shape depends on the version; it
                // is read and dropped.
                if (version >= 8 && version < 10)
                {
                    // 旧版额外记录，读过即弃
                    int extra = r.ReadInt32();
                    for (int k = 0; k < extra; k++)
                    {
                        r.ReadString();
                        if (version >= 9)
                        {
                            r.ReadInt32();
                            r.ReadSingle();
                            r.ReadSingle();
                            r.ReadSingle();
                            r.ReadInt32();
                            r.ReadInt64();
                            r.ReadInt64();
                            r.ReadBoolean();
                        }
                        else
                        {
                            r.ReadInt32();
                            r.ReadInt64();
                            r.ReadInt64();
                        }
                    }
                }

                // Set only after a complete read, so a failed import leaves it at -1 and
                // TakeMigratedLevel returns 0.
                _migratedLevel = maxLevel;
                if (restoredLinks > 0)
                    Plugin.Log.LogInfo($"已从存档恢复 {restoredLinks} 条对接关系（这些是上次保存时的连接，不是刚点出来的；要断就在面板上点「断开」）");
            }
            catch (Exception e)
            {
                // On any read error, records and pending energy are emptied so that partly read
                // data is not used.
                Plugin.Log.LogWarning("读取存档数据失败，已重置: " + e.Message);
                _byPlanet.Clear();
                _pending.Clear();
            }
        }
    }
}
