/*
 * Builds and animates a procedural glow effect for each powered hub entity on the current planet:
 * a ground disc, a billboard glow, a laser beam, three orbiting orbs with arcing bolts, six
 * wobbling rings and, for non-idle hubs, two spinning rings. Callers report each hub through Sync,
 * which creates or rebuilds its instance and refreshes its speed, level and pose, while Animate
 * runs every frame to pulse the shared materials and move each instance's parts. Prune drops
 * instances whose entity has left the factory, and any change of planet id clears everything.
 * Meshes and materials are built once by EnsureAssets and shared; each instance owns its
 * GameObject tree and its bolt mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace EnergyHub
{
    internal static class HubEffect
    {
        /// <summary>
        /// Live effect instances keyed by entity id, all belonging to the planet in _planetId;
        /// Remove is where their objects are destroyed.
        /// </summary>
        private static readonly Dictionary<int, Inst> _insts = new Dictionary<int, Inst>();
        /// <summary>
        /// -1 makes the first Sync or Prune with any other id count as a planet change, which
        /// clears the then empty table and records the id.
        /// </summary>
        private static int _planetId = -1;

        /// <summary>
        /// Base tints; Animate multiplies several of them by a sine pulse each frame, and the
        /// dimmed idle materials are built from them scaled by 0.55 or 0.5.
        /// </summary>
        private static readonly Color SendTint = new Color(0.62f, 0.42f, 1.00f);
        private static readonly Color RecvTint = new Color(1.00f, 0.62f, 0.28f);
        private static readonly Color IdleTint = new Color(0.72f, 0.62f, 1.00f);
        private static readonly Color LaserSendTint = new Color(0.72f, 0.52f, 1.00f);
        private static readonly Color LaserRecvTint = new Color(1.00f, 0.66f, 0.30f);
        private static readonly Color CoreSendTint = new Color(1.00f, 0.92f, 1.00f);
        private static readonly Color CoreRecvTint = new Color(1.00f, 0.94f, 0.78f);
        private static readonly Color OrbGold = new Color(1.00f, 0.80f, 0.44f);
        private static readonly Color OrbJade = new Color(0.36f, 0.95f, 0.78f);
        private static readonly Color WormCoreTint = new Color(0.32f, 0.78f, 1f);
        private static readonly Color WormEdgeTint = new Color(0.58f, 0.66f, 1f);
        private static readonly Color BoltTint = new Color(0.86f, 0.74f, 1f);

        /// <summary>
        /// Shared by every instance and built once by EnsureAssets; since each material is retinted
        /// globally, all hubs using it pulse in step.
        /// </summary>
        private static Mesh _ringMesh, _discMesh, _laserMesh, _coreMesh, _quadMesh;
        private static Mesh _wormMain, _wormMid, _wormOuter, _wormFar, _wormThinA, _wormThinB;
        private static Mesh _orbMesh;
        private static Material _orbMat;
        private static Material _sendMat, _recvMat, _idleMat, _spotSend, _spotRecv, _spotIdle;
        private static Material _coreMatSend, _coreMatRecv;
        private static Material _wormCore, _wormEdge, _wormCoreDim, _wormEdgeDim;
        private static Material _boltMat, _boltMatDim;
        private static Texture2D _white;
        private static Texture2D _glowTex;
        private static bool _logged;

        /// <summary>
        /// Orb cluster geometry in root-local units: three orbs of radius 0.9 circling at radius 2
        /// around the axis at height 29.8, where the nozzle glow, laser base and worm rings also
        /// sit.
        /// </summary>
        private const float OrbY = 29.8f;
        private const float OrbR = 0.9f;
        private const float OrbRingR = 2f;
        private const int OrbCount = 3;
        private const float OrbSpinDeg = 26f;
        /// <summary>
        /// Four bolts per orb, twelve in all; RebuildBolt assigns bolt b to orb b % 3.
        /// </summary>
        private const int BoltPerOrb = 4;
        private const int BoltCount = OrbCount * BoltPerOrb;
        /// <summary>
        /// Length of the beam meshes; the laser's Y scale multiplies it, so an idle hub with
        /// laserLen 0.05 gets a beam 4.5 long.
        /// </summary>
        private const float LaserLen = 90f;

        /// <summary>
        /// Per-hub state: the effect's transform tree, per-part animation parameters, and the frame
        /// of its last Sync, which Animate uses to drop hubs that stopped reporting.
        /// </summary>
        private class Inst
        {
            public GameObject root;
            public Transform ringA, ringB, glow, nozzle, laser;
            public Transform[] worm;
            public float[] wormTilt, wormSpin, wormScale;
            public Transform[] orbs;
            public float orbAngle;
            public Transform bolt;
            public Mesh boltMesh;
            public float boltTimer;
            /// <summary>
            /// HubMode stored as int; a Sync with a different mode rebuilds the whole instance
            /// instead of swapping materials.
            /// </summary>
            public int mode;
            public int lastFrame;
            public float phase, spinA, spinB, spinW;
            public Renderer[] rends;
            /// <summary>
            /// level runs 0..1 and scales spin speeds and part sizes; these defaults are replaced
            /// in Create, Bind and Sync.
            /// </summary>
            public float nozzleScale = 3.6f, laserScale = 1f, laserLen = 1f, level = 1f;
            public bool visible = true;
        }

        public static int Count { get { return _insts.Count; } }

        /// <summary>
        /// Removes instances whose entity is gone. An id survives only if it indexes the factory's
        /// entity pool, that slot still carries the same id, and its proto id equals C.ItemId; a
        /// null factory drops every instance. A planet change clears everything and returns without
        /// checking.
        /// </summary>
        public static void Prune(PlanetFactory factory, int planetId)
        {
            if (planetId != _planetId) { Clear(); _planetId = planetId; return; }
            if (_insts.Count == 0) return;

            // Ids are collected first because Remove edits the dictionary, which would break the
            // running foreach.
            List<int> rm = null;
            EntityData[] pool = (factory != null) ? factory.entityPool : null;
            foreach (KeyValuePair<int, Inst> kv in _insts)
            {
                int id = kv.Key;
                if (pool != null && id > 0 && id < pool.Length && pool[id].id == id && pool[id].protoId == C.ItemId) continue;
                if (rm == null) rm = new List<int>();
                rm.Add(id);
            }
            if (rm != null)
                for (int i = 0; i < rm.Count; i++) { Plugin.Log.LogInfo("枢纽 #" + rm[i] + " 已拆除，特效立即销毁"); Remove(rm[i]); }
        }

        /// <summary>
        /// Called per hub to bring its effect up to date. An unpowered hub loses its effect; a
        /// missing, destroyed or mode-changed instance is rebuilt; then spin speeds, level and pose
        /// are refreshed and lastFrame marks the hub as reported this frame.
        /// </summary>
        public static void Sync(int planetId, Transform planetRoot, int entityId, Vector3 pos, Quaternion rot,
                                HubMode mode, bool powered, float rate, float level)
        {
            if (planetRoot == null) return;
            if (planetId != _planetId) { Clear(); _planetId = planetId; }

            Inst it;
            _insts.TryGetValue(entityId, out it);

            if (!powered)
            {
                if (it != null) Remove(entityId);
                return;
            }

            if (it == null || it.root == null || it.mode != (int)mode)
            {
                if (it != null) Remove(entityId);
                it = Create(planetRoot, mode);
                // Create returns null when no shader was found, leaving the hub without an effect
                // and out of the table.
                if (it == null) return;
                _insts[entityId] = it;
            }
            it.lastFrame = Time.frameCount;

            // Speed factor floored at 0.2 and clamped to 1 inside the lerps: rate 2,000,000 gives
            // f 0.5, so ringA spins at 33°/s and ringB at -25°/s; rate 0 gives 21.6°/s and -16°/s.
            float f = Mathf.Max(0.2f, rate / 4000000f);
            it.spinA = Mathf.Lerp(14f, 52f, Mathf.Clamp01(f));
            it.spinB = -Mathf.Lerp(10f, 40f, Mathf.Clamp01(f));
            it.spinW = Mathf.Lerp(OrbSpinDeg, 96f, Mathf.Clamp01(f));
            it.level = Mathf.Clamp01(level);
            // Below 0.015 the renderers are switched off; Animate skips the same range, so a
            // near-zero level leaves the hub invisible and frozen.
            SetVisible(it, it.level > 0.015f);

            // pos and rot are in planetRoot's local space, since the root was parented without
            // keeping world position.
            Transform t = it.root.transform;
            t.localPosition = pos;
            t.localRotation = rot;
        }

        /// <summary>
        /// Toggles every MeshRenderer under the root, caching the list on first use; a call with
        /// the current state returns at once, so Sync can call it every time.
        /// </summary>
        private static void SetVisible(Inst it, bool on)
        {
            if (it == null || it.root == null || it.visible == on) return;
            it.visible = on;
            if (it.rends == null) it.rends = it.root.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < it.rends.Length; i++)
                if (it.rends[i] != null) it.rends[i].enabled = on;
        }

        /// <summary>
        /// Per-frame step. It first retints the shared materials with slow sine pulses (pA, for
        /// example, swings SendTint between 0.6 and 1.0), then moves each instance's parts by dt
        /// scaled by its level, and finally removes instances that were destroyed or not synced for
        /// more than 20 frames.
        /// </summary>
        public static void Animate(float dt)
        {
            float now = Time.time;
            float pA = 0.8f + 0.2f * Mathf.Sin(now * 2.6f);
            float pB = 0.82f + 0.18f * Mathf.Sin(now * 1.9f + 1.1f);
            float pI = 0.88f + 0.12f * Mathf.Sin(now * 1.2f);
            if (_sendMat != null) SetTint(_sendMat, SendTint * pA);
            if (_recvMat != null) SetTint(_recvMat, RecvTint * pB);
            if (_idleMat != null) SetTint(_idleMat, IdleTint * pI);
            if (_spotSend != null) SetTint(_spotSend, SendTint * (0.92f + 0.08f * Mathf.Sin(now * 3.3f)));
            if (_spotRecv != null) SetTint(_spotRecv, RecvTint * (0.92f + 0.08f * Mathf.Sin(now * 2.9f + 1.0f)));
            if (_spotIdle != null) SetTint(_spotIdle, IdleTint * (0.94f + 0.06f * Mathf.Sin(now * 1.2f)));
            // Core tints are reapplied without a pulse.
            if (_coreMatSend != null) SetTint(_coreMatSend, CoreSendTint);
            if (_coreMatRecv != null) SetTint(_coreMatRecv, CoreRecvTint);
            if (_wormCore != null) SetTint(_wormCore, WormCoreTint * (0.9f + 0.1f * Mathf.Sin(now * 3.9f)));
            if (_wormEdge != null) SetTint(_wormEdge, WormEdgeTint * (0.9f + 0.1f * Mathf.Sin(now * 3.1f + 1.7f)));
            if (_orbMat != null) SetTint(_orbMat, Color.white * (0.94f + 0.06f * Mathf.Sin(now * 2.2f)));

            if (_insts.Count == 0) return;
            int frame = Time.frameCount;
            List<int> dead = null;
            foreach (KeyValuePair<int, Inst> kv in _insts)
            {
                Inst it = kv.Value;
                // More than 20 frames since the last Sync counts as gone, so each powered hub must
                // be synced at least that often to keep its effect.
                if (it == null || it.root == null || frame - it.lastFrame > 20)
                { if (dead == null) dead = new List<int>(); dead.Add(kv.Key); continue; }
                float lv = it.level;
                if (lv <= 0.015f) continue;

                if (it.ringA != null) it.ringA.Rotate(0f, it.spinA * lv * dt, 0f, Space.Self);
                if (it.ringB != null) it.ringB.Rotate(0f, it.spinB * lv * dt, 0f, Space.Self);
                if (it.nozzle != null)
                {
                    // The nozzle quad copies the main camera's rotation so it faces the viewer;
                    // its size follows level, down to 22% at zero, with a 7% throb.
                    Camera cam = Camera.main;
                    if (cam != null) it.nozzle.rotation = cam.transform.rotation;
                    float ns = it.nozzleScale * (0.22f + 0.78f * lv) * (1f + 0.07f * Mathf.Sin(now * 4.1f + it.phase));
                    it.nozzle.localScale = new Vector3(ns, ns, ns);
                }
                if (it.laser != null)
                {
                    // Two fast sines give about ±7.7% flicker; width falls to 28% of laserScale at
                    // zero level while length is laserLen times level.
                    float flick = 1f + 0.055f * Mathf.Sin(now * 12.7f + it.phase) + 0.022f * Mathf.Sin(now * 29.3f + it.phase * 2.1f);
                    float ls = it.laserScale * (0.28f + 0.72f * lv) * flick;
                    it.laser.localScale = new Vector3(ls, it.laserLen * lv, ls);
                    it.laser.Rotate(0f, 40f * lv * dt, 0f, Space.Self);
                }
                if (it.orbs != null)
                {
                    // orbAngle is in degrees and advances at 26°/s times level; orbit radius
                    // shrinks with level, for example 2 at level 1 and 1.45 at level 0.5.
                    it.orbAngle += dt * OrbSpinDeg * lv;
                    float orr = OrbRingR * (0.45f + 0.55f * lv);
                    for (int oi = 0; oi < it.orbs.Length; oi++)
                    {
                        Transform ot = it.orbs[oi];
                        if (ot == null) continue;
                        // Orbs are spaced 360/3 = 120° apart, with the instance phase added as an
                        // offset in radians.
                        float oa = (it.orbAngle + 360f / it.orbs.Length * oi) * Mathf.Deg2Rad + it.phase;
                        float oy = OrbY + 0.1f * Mathf.Sin(now * 1.6f + oi * 2.1f);
                        ot.localPosition = new Vector3(Mathf.Cos(oa) * orr, oy, Mathf.Sin(oa) * orr);
                        ot.Rotate(0f, (34f + oi * 21f) * lv * dt, 0f, Space.Self);
                    }
                }
                if (it.worm != null)
                {
                    float ws = 1f + 0.045f * Mathf.Sin(now * 1.9f + it.phase);
                    for (int wi = 0; wi < it.worm.Length; wi++)
                    {
                        Transform wt = it.worm[wi];
                        if (wt == null) continue;
                        // tw drives each strip's wobble: its sine and cosine tilt the strip by up
                        // to wormTilt degrees on X and Z while the yaw grows as 6·tw degrees;
                        // strip index and phase keep the strips out of step.
                        float tw = now * it.wormSpin[wi] * lv + it.phase * 2f + wi * 1.3f;
                        float amp = it.wormTilt[wi];
                        wt.localRotation = Quaternion.Euler(Mathf.Sin(tw) * amp, tw * 6f, Mathf.Cos(tw) * amp);
                        // Only X and Z are scaled because the ring meshes lie flat in the XZ
                        // plane.
                        float s2 = it.wormScale[wi] * ws * (0.32f + 0.68f * lv);
                        wt.localScale = new Vector3(s2, 1f, s2);
                    }
                }
                if (it.bolt != null && it.boltMesh != null)
                {
                    // Bolts show only above level 0.35 and are regenerated with a fresh seed every
                    // 0.08 to 0.15 s from the orbs' current positions, so the arcs follow the
                    // moving orbs.
                    bool boltOn = lv > 0.35f;
                    if (it.bolt.gameObject.activeSelf != boltOn) it.bolt.gameObject.SetActive(boltOn);
                    if (boltOn)
                    {
                        it.boltTimer -= dt;
                        if (it.boltTimer <= 0f)
                        {
                            it.boltTimer = 0.08f + UnityEngine.Random.value * 0.07f;
                            RebuildBolt(it.boltMesh, UnityEngine.Random.Range(1, 999999), OrbCenters(it));
                        }
                    }
                }
                if (it.glow != null)
                {
                    // The ground disc scales radially from 30% at zero level to 100%, with a 2.5%
                    // breathe.
                    float gs = (1f + 0.025f * Mathf.Sin(now * 2.2f + it.phase)) * (0.3f + 0.7f * lv);
                    it.glow.localScale = new Vector3(gs, 1f, gs);
                }
            }
            // Dead instances are removed after the loop for the same reason as in Prune.
            if (dead != null)
                for (int i = 0; i < dead.Count; i++) Remove(dead[i]);
        }

        /// <summary>
        /// Copies the keys before removing, because Remove edits the dictionary being read.
        /// </summary>
        public static void Clear()
        {
            List<int> ids = new List<int>(_insts.Keys);
            for (int i = 0; i < ids.Count; i++) Remove(ids[i]);
            _insts.Clear();
        }

        /// <summary>
        /// Unknown ids are ignored, so removing twice is harmless. Object.Destroy takes effect at
        /// the end of the frame, so the objects may still be seen for the rest of this frame.
        /// </summary>
        private static void Remove(int entityId)
        {
            Inst it;
            if (!_insts.TryGetValue(entityId, out it)) return;
            _insts.Remove(entityId);
            if (it != null && it.root != null) UnityEngine.Object.Destroy(it.root);
            // The bolt mesh is this instance's own, so it goes with it.
            if (it != null && it.boltMesh != null) UnityEngine.Object.Destroy(it.boltMesh);
        }

        /// <summary>
        /// Shaders without a _TintColor property are left untouched, so the pulse has no visible
        /// effect on them.
        /// </summary>
        private static void SetTint(Material m, Color c) { if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c); }

        /// <summary>
        /// Builds one hub's tree under parent and returns it ready for Sync. Any mode other than
        /// Receive or Send gets the idle materials and sizes. It returns null only when the shared
        /// ring mesh or send material is missing.
        /// </summary>
        private static Inst Create(Transform parent, HubMode mode)
        {
            EnsureAssets();
            // EnsureAssets builds the meshes before looking for a shader and returns early on
            // later calls once _ringMesh exists, so after a failed shader lookup _sendMat stays
            // null and every Create stops here.
            if (_ringMesh == null || _sendMat == null) return null;

            bool idle = mode == HubMode.Idle;
            Material mat = mode == HubMode.Receive ? _recvMat : (mode == HubMode.Send ? _sendMat : _idleMat);

            GameObject root = new GameObject("energy-hub-fx-" + mode);
            root.transform.SetParent(parent, false);

            Inst it = new Inst();
            it.root = root;
            it.mode = (int)mode;
            // The random phase, about 2π, desynchronises pulses and orbit start angles between
            // hubs. Mathf.Rad2Deg below converts it to degrees.
            it.phase = UnityEngine.Random.value * 6.283f;

            it.glow = AddPart(root.transform, "glow", _discMesh, mat, new Vector3(0f, 0.12f, 0f), 1f);
            Material nozzleMat = mode == HubMode.Receive ? _spotRecv : (mode == HubMode.Send ? _spotSend : _spotIdle);
            it.nozzleScale = idle ? 1.9f : 2.5f;
            it.nozzle = AddPart(root.transform, "orb-glow", _quadMesh, nozzleMat, new Vector3(0f, OrbY, 0f), it.nozzleScale);
            // AddPart scales only X and Z, but the quad lies in the XY plane, so it is rescaled
            // uniformly here.
            if (it.nozzle != null) it.nozzle.localScale = new Vector3(it.nozzleScale, it.nozzleScale, it.nozzleScale);

            // Beam width is 2.4 for Receive, 1.0 for Send and 0.55 for idle; idle also cuts the
            // length to 0.05 of LaserLen.
            it.laserScale = idle ? 0.55f : (mode == HubMode.Receive ? 2.4f : 1.0f);
            it.laserLen = idle ? 0.05f : 1f;
            it.laser = AddPart(root.transform, "laser", _laserMesh, mat, new Vector3(0f, OrbY, 0f), it.laserScale);
            if (it.laser != null) it.laser.localScale = new Vector3(it.laserScale, it.laserLen, it.laserScale);
            // The thin core beam exists only for Send and is not kept in Inst, so Animate never
            // scales it; it is destroyed along with the root.
            if (mode == HubMode.Send)
            {
                Transform c = AddPart(root.transform, "laser-core", _coreMesh, _coreMatSend, new Vector3(0f, OrbY, 0f), 1f);
                if (c != null) c.localScale = Vector3.one;
            }
            it.orbAngle = it.phase * Mathf.Rad2Deg;
            CreateOrbs(root.transform, it);
            // Each instance needs its own bolt mesh because RebuildBolt rewrites its vertices. The
            // bolt sits at the root origin with identity rotation, so orb local positions serve
            // directly as bolt centres.
            it.boltMesh = new Mesh();
            it.boltMesh.name = "hub-fx-bolt";
            it.bolt = AddPart(root.transform, "bolt", it.boltMesh, idle ? _boltMatDim : _boltMat, Vector3.zero, 1f);
            if (it.bolt != null)
            {
                it.bolt.localScale = Vector3.one;
                RebuildBolt(it.boltMesh, UnityEngine.Random.Range(1, 999999), OrbCenters(it));
            }

            bool dimS = idle;
            Material cMain = (idle ? _wormCoreDim : _wormCore);
            Material eMid = (dimS ? _wormEdgeDim : _wormEdge);
            // The strip arrays are parallel and indexed together; strips 1, 4 and 5 take the edge
            // material and the rest the core material, each dimmed for idle hubs.
            Mesh[] stripMesh = { _wormMain, _wormMid, _wormThinA, _wormOuter, _wormThinB, _wormFar };
            float[] stripTilt = { 2.5f, -3.2f, 3.6f, 3.8f, -2.2f, -2.6f };
            float[] stripSpin = { 0.16f, -0.21f, 0.24f, 0.13f, -0.26f, -0.18f };
            float[] stripScale = { 1f, 1f, 1f, 1f, 1f, 1f };
            float[] stripYOff = { 0f, 0.06f, -0.04f, -0.05f, 0.09f, 0.1f };
            it.worm = new Transform[stripMesh.Length];
            it.wormTilt = new float[stripMesh.Length];
            it.wormSpin = new float[stripMesh.Length];
            it.wormScale = new float[stripMesh.Length];
            for (int wi = 0; wi < stripMesh.Length; wi++)
            {
                Material m = (wi == 1 || wi == 4 || wi == 5) ? eMid : cMain;
                it.worm[wi] = AddPart(root.transform, "ring" + wi, stripMesh[wi], m, new Vector3(0f, OrbY + stripYOff[wi], 0f), stripScale[wi]);
                it.wormTilt[wi] = stripTilt[wi];
                it.wormSpin[wi] = stripSpin[wi];
                it.wormScale[wi] = stripScale[wi];
            }

            // Idle hubs stop here without ringA and ringB; Animate skips those null fields.
            if (idle)
            {
                return Bind(root, it);
            }

            it.ringA = AddPart(root.transform, "ringA", _ringMesh, mat, new Vector3(0f, 10.6f, 0f), 1f);
            it.ringB = AddPart(root.transform, "ringB", _ringMesh, mat, new Vector3(0f, 18.2f, 0f), 0.76f);

            // The configuration is logged once, on the first non-idle hub created.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("通电特效已启用: 环/激光/发射口光斑/" + (mat != null && mat.shader != null ? mat.shader.name : "null") + " 尺寸=环10.6m/18.2m 发射口28.7m 激光" + LaserLen + "m");
            }
            return Bind(root, it);
        }

        /// <summary>
        /// Places the three orbs evenly at 0°, 120° and 240° on the orbit radius with distinct
        /// start yaws; Animate overwrites their positions every frame.
        /// </summary>
        private static void CreateOrbs(Transform parent, Inst it)
        {
            it.orbs = new Transform[OrbCount];
            for (int oi = 0; oi < OrbCount; oi++)
            {
                float ang = Mathf.PI * 2f * oi / OrbCount;
                Vector3 lp = new Vector3(Mathf.Cos(ang) * OrbRingR, OrbY, Mathf.Sin(ang) * OrbRingR);
                Transform ot = AddPart(parent, "orb" + oi, _orbMesh, _orbMat, lp, 1f);
                if (ot != null)
                {
                    ot.localScale = Vector3.one * OrbR;
                    ot.localRotation = Quaternion.Euler(0f, 47f * oi, 0f);
                }
                it.orbs[oi] = ot;
            }
        }

        /// <summary>
        /// Returns each orb's root-local position, falling back to the axis point at OrbY for a
        /// missing orb, so RebuildBolt always gets three centres.
        /// </summary>
        private static Vector3[] OrbCenters(Inst it)
        {
            Vector3[] c = new Vector3[OrbCount];
            for (int oi = 0; oi < OrbCount; oi++)
            {
                Transform ot = (it.orbs != null && oi < it.orbs.Length) ? it.orbs[oi] : null;
                c[oi] = ot != null ? ot.localPosition : new Vector3(0f, OrbY, 0f);
            }
            return c;
        }

        /// <summary>
        /// Builds a unit UV sphere, sized to OrbR by the orb transform, with (rings+1)·(seg+1)
        /// vertices, 805 for 22 by 34; the seam column and pole rows are duplicated so each grid
        /// cell is a quad of two triangles.
        /// </summary>
        private static Mesh BuildOrbMesh(int rings, int seg)
        {
            List<Vector3> v = new List<Vector3>((rings + 1) * (seg + 1));
            List<Color> c = new List<Color>((rings + 1) * (seg + 1));
            List<int> t = new List<int>(rings * seg * 6);
            for (int ri = 0; ri <= rings; ri++)
            {
                float th = Mathf.PI * ri / rings;
                float y = Mathf.Cos(th);
                float r = Mathf.Sin(th);
                for (int si = 0; si <= seg; si++)
                {
                    float ph = Mathf.PI * 2f * si / seg;
                    v.Add(new Vector3(r * Mathf.Cos(ph), y, r * Mathf.Sin(ph)));
                    // Vertex colour blends jade to gold along a tanh-sharpened wave around the
                    // sphere, then dims toward the poles: lim is 1 at the equator and 0.46 at a
                    // pole.
                    float wave = Mathf.Sin(ph + 0.7f * Mathf.Sin(y * 1.6f));
                    float gold = 0.5f + 0.5f * (float)Math.Tanh(wave * 2.4f);
                    Color cc = Color.Lerp(OrbJade, OrbGold, gold);
                    float lim = 0.46f + 0.54f * Mathf.Pow(1f - Mathf.Abs(y), 0.75f);
                    c.Add(new Color(cc.r * lim, cc.g * lim, cc.b * lim, 1f));
                }
            }
            for (int ri = 0; ri < rings; ri++)
            {
                for (int si = 0; si < seg; si++)
                {
                    // cI is the vertex at this ring and segment and n the one at the same segment
                    // on the next ring; each cell emits two triangles.
                    int cI = ri * (seg + 1) + si;
                    int n = cI + seg + 1;
                    t.Add(cI);
                    t.Add(cI + 1);
                    t.Add(n);
                    t.Add(cI + 1);
                    t.Add(n + 1);
                    t.Add(n);
                }
            }
            Mesh m = new Mesh();
            m.name = "hub-fx-orb";
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Caches the renderers and marks the new instance visible at level 1, matching
        /// SetVisible's cached state; Sync then sets the real level.
        /// </summary>
        private static Inst Bind(GameObject go, Inst it) { it.rends = go.GetComponentsInChildren<MeshRenderer>(true); it.level = 1f; it.visible = true; return it; }

        /// <summary>
        /// Creates a child object with its own MeshFilter and MeshRenderer sharing the given mesh
        /// and material, scaled on X and Z only, with shadows and light and reflection probes
        /// turned off.
        /// </summary>
        private static Transform AddPart(Transform parent, string name, Mesh mesh, Material mat, Vector3 localPos, float scale)
        {
            GameObject go = new GameObject(name);
            Transform tr = go.transform;
            tr.SetParent(parent, false);
            tr.localPosition = localPos;
            tr.localRotation = Quaternion.identity;
            tr.localScale = new Vector3(scale, 1f, scale);
            MeshFilter f = go.AddComponent<MeshFilter>();
            f.sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return tr;
        }

        /// <summary>
        /// Builds every shared mesh, then tries the shader names in order and keeps the first one
        /// Shader.Find returns; without any, it logs a warning and leaves all materials null. The
        /// ring-mesh check at the top makes the build run only once.
        /// </summary>
        private static void EnsureAssets()
        {
            if (_ringMesh != null) return;
            // Sizes in local units: ring bands 2.05 to 2.75, ground disc radius 5.1, laser
            // widening from 0.26 to 1.15, core narrowing from 0.085 to 0.055, and six worm bands
            // between radius 3.06 and 5.48.
            _ringMesh = BuildRing(2.05f, 2.75f, 64);
            _discMesh = BuildDisc(5.1f, 64);
            _laserMesh = BuildBeam(0.26f, 1.15f, LaserLen, 20, 14, 1.7f);
            _coreMesh = BuildBeam(0.085f, 0.055f, LaserLen, 10, 6, 0.35f);
            _quadMesh = BuildQuad();
            _wormMain = BuildRing(3.06f, 3.22f, 96);
            _wormMid = BuildRing(3.70f, 3.86f, 96);
            _wormThinA = BuildRing(4.10f, 4.15f, 96);
            _wormOuter = BuildRing(4.48f, 4.68f, 96);
            _wormThinB = BuildRing(4.92f, 4.97f, 96);
            _wormFar = BuildRing(5.22f, 5.48f, 96);

            _orbMesh = BuildOrbMesh(22, 34);

            Shader sh = null;
            string[] cands = { "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended", "Sprites/Default" };
            string shName = null;
            for (int i = 0; i < cands.Length && sh == null; i++)
            {
                sh = Shader.Find(cands[i]);
                if (sh != null) shName = cands[i];
            }
            if (sh == null)
            {
                Plugin.Log.LogWarning("找不到可用的特效 shader，通电特效将不显示");
                return;
            }

            _white = SolidWhite();
            _glowTex = BuildGlowTexture(128);
            _sendMat = NewMat(sh, SendTint);
            _recvMat = NewMat(sh, RecvTint);
            _idleMat = NewMat(sh, IdleTint);
            _spotSend = NewMat(sh, SendTint, _glowTex);
            _spotRecv = NewMat(sh, RecvTint, _glowTex);
            _spotIdle = NewMat(sh, IdleTint, _glowTex);
            _coreMatSend = NewMat(sh, CoreSendTint);
            _coreMatRecv = NewMat(sh, CoreRecvTint);
            _wormCore = NewMat(sh, WormCoreTint);
            _wormEdge = NewMat(sh, WormEdgeTint);
            _wormCoreDim = NewMat(sh, WormCoreTint * 0.55f);
            _wormEdgeDim = NewMat(sh, WormEdgeTint * 0.55f);
            _boltMat = NewMat(sh, BoltTint);
            _boltMatDim = NewMat(sh, BoltTint * 0.5f);
            _orbMat = NewMat(sh, Color.white);

            Plugin.Log.LogInfo("特效 shader=" + shName + "（塔顶三球：" + OrbCount + " 颗 r" + OrbR + " 公转 R" + OrbRingR + " + 球面电弧 " + BoltCount + " 道 + 6 圈同轴光环 + " + LaserLen + "m 激光束）");
        }

        private static Material NewMat(Shader sh, Color tint) { return NewMat(sh, tint, null); }
        /// <summary>
        /// If the shader has a _MainTex, it gets the given texture or the solid white one, so
        /// sampling leaves vertex colour and tint unchanged; render queue 3100 draws these after
        /// the default transparent queue of 3000.
        /// </summary>
        private static Material NewMat(Shader sh, Color tint, Texture2D tex)
        {
            Material m = new Material(sh);
            m.name = "energy-hub-fx";
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tint);
            if (m.HasProperty("_MainTex")) m.mainTexture = tex != null ? tex : _white;
            m.renderQueue = 3100;
            return m;
        }

        /// <summary>
        /// A 4×4 opaque white texture used as the default main texture.
        /// </summary>
        private static Texture2D SolidWhite()
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            t.SetPixels32(px);
            t.Apply();
            t.name = "hub-fx-white";
            return t;
        }

        /// <summary>
        /// A 2×2 quad centred on the origin in the XY plane, with full UVs so the glow texture
        /// spans it, and white vertex colours.
        /// </summary>
        private static Mesh BuildQuad()
        {
            Mesh m = new Mesh();
            m.name = "hub-fx-quad";
            m.vertices = new[] {
                new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f)
            };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Radial alpha sprite of white n×n pixels, with coordinates from -1 to 1 taken at pixel
        /// centres. Alpha is a soft falloff 0.8·(1-r)² plus a bright eye inside r 0.3: the centre
        /// clamps to 1, r 0.5 gives 0.2, and corners beyond r 1 are transparent.
        /// </summary>
        private static Texture2D BuildGlowTexture(int n)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.name = "hub-fx-glow";
            // Clamp keeps the transparent border from wrapping into the opposite edge under
            // bilinear filtering.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                float yy = (y + 0.5f) / n * 2f - 1f;
                for (int x = 0; x < n; x++)
                {
                    float xx = (x + 0.5f) / n * 2f - 1f;
                    float rad = Mathf.Sqrt(xx * xx + yy * yy);
                    float outer = Mathf.Clamp01(1f - rad);
                    float core = outer * outer * 0.8f;
                    float eye = Mathf.Clamp01(1f - rad / 0.3f);
                    eye = eye * eye;
                    float a = Mathf.Clamp01(core + eye);
                    px[y * n + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Regenerates all twelve arcs into m, and the same seed and centres give the same shape.
        /// Each bolt takes a random direction from its orb's centre, with elevation within ±0.7
        /// rad, and walks 6 to 9 jittered segments outward from just inside the surface (0.92·OrbR)
        /// over a length of 1.5 to 3.7.
        /// </summary>
        private static void RebuildBolt(Mesh m, int seed, Vector3[] centers)
        {
            System.Random rng = new System.Random(seed);
            List<Vector3> v = new List<Vector3>(BoltCount * 64);
            List<Color> c = new List<Color>(BoltCount * 64);
            List<int> t = new List<int>(BoltCount * 48);
            for (int b = 0; b < BoltCount; b++)
            {
                Vector3 C = (centers != null && centers.Length > 0) ? centers[b % centers.Length] : Vector3.zero;
                double a1 = rng.NextDouble() * Math.PI * 2.0;
                double a2 = (rng.NextDouble() - 0.5) * 1.4;
                float sy = (float)Math.Cos(a2);
                Vector3 dir = new Vector3((float)Math.Cos(a1) * sy, (float)Math.Sin(a2), (float)Math.Sin(a1) * sy).normalized;
                // rt and rt2 are perpendicular to dir and to each other, and carry the sideways
                // jitter and the two crossed quads; the right-vector fallback covers a dir too
                // close to vertical for a cross product with up.
                Vector3 rt = Vector3.Cross(dir, Vector3.up);
                if (rt.sqrMagnitude < 0.01f) rt = Vector3.Cross(dir, Vector3.right);
                rt.Normalize();
                Vector3 rt2 = Vector3.Cross(dir, rt).normalized;
                int seg = 6 + rng.Next(4);
                float len = 1.5f + (float)rng.NextDouble() * 2.2f;
                float R = OrbR * 0.92f;
                Vector3 P = C + dir * R;
                for (int i = 1; i <= seg; i++)
                {
                    float u = (float)i / seg;
                    float u0 = (float)(i - 1) / seg;
                    Vector3 Q = C + dir * (R + len * u);
                    // Jitter shrinks along the bolt from nearly 0.35 at the base to 0.05 at the
                    // tip, while width tapers from 0.06 to 0.012.
                    float amp = 0.3f * (1f - u) + 0.05f;
                    Q += rt * ((float)rng.NextDouble() * 2f - 1f) * amp;
                    Q += rt2 * ((float)rng.NextDouble() * 2f - 1f) * amp;
                    float w0 = Mathf.Lerp(0.06f, 0.012f, u0);
                    float w1 = Mathf.Lerp(0.06f, 0.012f, u);
                    Color ca = BoltFade(u0), cb = BoltFade(u);
                    // Two quads crossed along rt and rt2 keep each flat segment visible from any
                    // side.
                    BoltQuad(v, c, t, P + rt * w0, P - rt * w0, Q - rt * w1, Q + rt * w1, ca, cb);
                    BoltQuad(v, c, t, P + rt2 * w0, P - rt2 * w0, Q - rt2 * w1, Q + rt2 * w1, ca, cb);
                    P = Q;
                }
            }
            // Clearing first keeps the old index buffer from referring past the new vertex list,
            // whose length changes with the random segment counts.
            m.Clear();
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
        }

        /// <summary>
        /// Colour along a bolt for k from 0 to 1: k 0 gives (1, 0.9, 1) at alpha 1, and k 1 gives
        /// about (0.28, 0.20, 1) at alpha 0.2, so arcs fade from near white to dim blue.
        /// </summary>
        private static Color BoltFade(float k)
        {
            float ww = 1f - k * 0.72f;
            return new Color(ww, ww * (0.9f - 0.18f * k), 1f, Mathf.Clamp01(1.05f - k * 0.85f));
        }

        /// <summary>
        /// Appends one quad: a and b take the start colour, cc and d the end colour, split into
        /// triangles (a, b, cc) and (a, cc, d).
        /// </summary>
        private static void BoltQuad(List<Vector3> v, List<Color> c, List<int> t,
                                     Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Color ca, Color cb)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(cc); v.Add(d);
            c.Add(ca); c.Add(ca); c.Add(cb); c.Add(cb);
            t.Add(i); t.Add(i + 1); t.Add(i + 2);
            t.Add(i); t.Add(i + 2); t.Add(i + 3);
        }

        /// <summary>
        /// Flat annulus in XZ with three vertices per step (inner, middle, outer). The middle is
        /// white and the edges nearly black, so additive shading shows a bright line fading to both
        /// edges. seg+1 steps duplicate the seam, and each step adds four triangles between columns
        /// e and e+3.
        /// </summary>
        private static Mesh BuildRing(float inner, float outer, int seg)
        {
            float mid = (inner + outer) * 0.5f;
            List<Vector3> v = new List<Vector3>((seg + 1) * 3);
            List<Color> c = new List<Color>((seg + 1) * 3);
            List<int> t = new List<int>(seg * 12);
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.PI * 2f * i / seg;
                float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                v.Add(new Vector3(cs * inner, 0f, sn * inner)); c.Add(new Color(0.05f, 0.05f, 0.05f, 1f));
                v.Add(new Vector3(cs * mid, 0f, sn * mid)); c.Add(Color.white);
                v.Add(new Vector3(cs * outer, 0f, sn * outer)); c.Add(new Color(0.05f, 0.05f, 0.05f, 1f));
            }
            for (int i = 0; i < seg; i++)
            {
                int e = i * 3;
                t.Add(e); t.Add(e + 3); t.Add(e + 1);
                t.Add(e + 1); t.Add(e + 3); t.Add(e + 4);
                t.Add(e + 1); t.Add(e + 4); t.Add(e + 2);
                t.Add(e + 2); t.Add(e + 4); t.Add(e + 5);
            }
            Mesh m = new Mesh();
            m.name = "hub-fx-ring";
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Triangle fan in XZ from a grey centre of 0.7 to a nearly black rim; the rim has seg+1
        /// vertices so the last triangle closes on the duplicated start point.
        /// </summary>
        private static Mesh BuildDisc(float radius, int seg)
        {
            List<Vector3> v = new List<Vector3>(seg + 2);
            List<Color> c = new List<Color>(seg + 2);
            List<int> t = new List<int>(seg * 3);
            v.Add(Vector3.zero); c.Add(new Color(0.7f, 0.7f, 0.7f, 1f));
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.PI * 2f * i / seg;
                v.Add(new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
                c.Add(new Color(0.02f, 0.02f, 0.02f, 1f));
            }
            for (int i = 1; i <= seg; i++) { t.Add(0); t.Add(i); t.Add(i + 1); }
            Mesh m = new Mesh();
            m.name = "hub-fx-disc";
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// UV sphere of the given radius whose grey shade rises from 0.35 at the poles to 1 at the
        /// equator.
        /// </summary>
        private static Mesh BuildSphere(float radius, int rings, int seg)
        {
            List<Vector3> v = new List<Vector3>((rings + 1) * (seg + 1));
            List<Color> c = new List<Color>((rings + 1) * (seg + 1));
            List<int> t = new List<int>(rings * seg * 6);
            for (int ri = 0; ri <= rings; ri++)
            {
                float th = Mathf.PI * ri / rings;
                float y = Mathf.Cos(th) * radius;
                float r = Mathf.Sin(th) * radius;
                float g = 0.35f + 0.65f * Mathf.Sin(th);
                for (int si = 0; si <= seg; si++)
                {
                    float ph = Mathf.PI * 2f * si / seg;
                    v.Add(new Vector3(Mathf.Cos(ph) * r, y, Mathf.Sin(ph) * r));
                    c.Add(new Color(g, g, g, 1f));
                }
            }
            int stride = seg + 1;
            for (int ri = 0; ri < rings; ri++)
            {
                for (int si = 0; si < seg; si++)
                {
                    int cI = ri * stride + si, n = cI + stride;
                    t.Add(cI); t.Add(n); t.Add(cI + 1);
                    t.Add(cI + 1); t.Add(n); t.Add(n + 1);
                }
            }
            Mesh m = new Mesh();
            m.name = "hub-fx-core";
            m.SetVertices(v); m.SetColors(c); m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Open tapered tube along +Y from radius r0 at the base to r1 at the top, with rings+1
        /// circles of seg+1 vertices. Brightness is 0.62·(1-fz)^power, falling to 0 at the tip; for
        /// the laser's power of 1.7 it is about 0.19 halfway up. Every UV points at the texture
        /// centre, so a texture contributes one value.
        /// </summary>
        private static Mesh BuildBeam(float r0, float r1, float height, int seg, int rings, float power)
        {
            List<Vector3> v = new List<Vector3>((rings + 1) * (seg + 1));
            List<Color> c = new List<Color>((rings + 1) * (seg + 1));
            List<Vector2> uv = new List<Vector2>((rings + 1) * (seg + 1));
            List<int> t = new List<int>(rings * seg * 6);
            for (int ri = 0; ri <= rings; ri++)
            {
                float fz = (float)ri / rings;
                float y = height * fz;
                float r = Mathf.Lerp(r0, r1, fz);
                float g = 0.62f * Mathf.Pow(1f - fz, power);
                for (int si = 0; si <= seg; si++)
                {
                    float ph = Mathf.PI * 2f * si / seg;
                    v.Add(new Vector3(Mathf.Cos(ph) * r, y, Mathf.Sin(ph) * r));
                    c.Add(new Color(g, g, g, 1f));
                    uv.Add(new Vector2(0.5f, 0.5f));
                }
            }
            int stride = seg + 1;
            for (int ri = 0; ri < rings; ri++)
            {
                for (int si = 0; si < seg; si++)
                {
                    int cI = ri * stride + si, n = cI + stride;
                    t.Add(cI); t.Add(n); t.Add(cI + 1);
                    t.Add(cI + 1); t.Add(n); t.Add(n + 1);
                }
            }
            Mesh m = new Mesh();
            m.name = "hub-fx-beam";
            m.SetVertices(v); m.SetColors(c); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}
