/*
 * Wraps the NebulaAPI session into role flags and the send and apply calls for hub state. Init
 * runs its body once and hooks planet loading: a client sends a HubRequestPacket when a planet
 * starts loading, then calls HubManager.FlushPendingPlanet for the same planet id once loading
 * finishes. When multiplayer is inactive, or a session query throws, IsHost reports true and
 * IsClient false, so single-player takes the authoritative path. Send and Dispatch catch and log
 * failures instead of throwing.
 */
using System;

namespace EnergyHub
{
    /// <summary>
    /// 联机层（通过 NebulaAPI 访问 Nebula 联机 mod）。
    ///
    ///   · 主机：权威执行方，汇总客户端上报的申请并广播枢纽状态；
    ///   · 客户端：收主机发来的快照来渲染，本端申请上报给主机。
    /// </summary>
    public static class MP
    {
        public const float BroadcastInterval = 0.5f;

        /// <summary>
        /// Set before any hook is added, so a second Init returns early and never subscribes the
        /// load handlers twice.
        /// </summary>
        private static bool _registered;

        /// <summary>注册 Nebula 包处理器与星球加载钩子（只执行一次）。</summary>
        public static void Init()
        {
            if (_registered) return;
            _registered = true;

            NebulaAPI.NebulaModAPI.RegisterPackets(typeof(MP).Assembly);
            // 客户端进星球时：抛一个请求包给主机，主机导出这颗星球的快照回传。
            NebulaAPI.NebulaModAPI.OnPlanetLoadRequest += planetId =>
            {
                // Hosts and single-player skip the request, because they already hold the
                // authoritative state.
                if (!IsClient) return;
                try { NebulaAPI.NebulaModAPI.MultiplayerSession.Network.SendPacket(new HubRequestPacket(planetId)); }
                catch (Exception e) { Plugin.Log.LogWarning("[联机] 请求星球 " + planetId + " 的枢纽状态失败: " + e.Message); }
            };
            NebulaAPI.NebulaModAPI.OnPlanetLoadFinished += planetId =>
            {
                if (!IsClient) return;
                // Runs only after loading has finished, so flushing for this planet id comes after
                // the request sent for it at load start.
                HubManager.FlushPendingPlanet(planetId);
            };
            Plugin.Log.LogInfo("联机层就绪（NebulaAPI 官方接口）：主机结算 + 客户端回放，状态 " + StatusText);
        }

        // —— 状态 ——
        public static bool HasNebula => true;
        public static bool Active
        {
            // Any exception from the API reads as inactive.
            get { try { return NebulaAPI.NebulaModAPI.IsMultiplayerActive; } catch { return false; } }
        }
        public static bool IsClient
        {
            get
            {
                if (!Active) return false;
                // On a query failure this reports false, so a broken session never takes the
                // client path.
                try { return !NebulaAPI.NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost; }
                catch { return false; }
            }
        }
        public static bool IsHost
        {
            get
            {
                // Inactive sessions count as host, which makes single-player authoritative through
                // Authoritative.
                if (!Active) return true;
                try { return NebulaAPI.NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost; }
                catch { return true; }
            }
        }
        /// <summary>单机 / 主机（权威执行方）。</summary>
        public static bool Authoritative => IsHost;
        /// <summary>仅客户端向主机上报申请。</summary>
        public static bool CanReport => IsClient;
        public static string StatusText =>
            !Active ? "单机" :
            (IsHost ? "联机 · 主机" : "联机 · 客户端");

        /// <summary>发一份整体快照给联机对象。</summary>
        public static bool Send(HubStatePacket packet)
        {
            // Returns false without sending when the packet is null or no session is active, so
            // callers can tell nothing went out.
            if (packet == null || !Active) return false;
            try
            {
                NebulaAPI.NebulaModAPI.MultiplayerSession.Network.SendPacket(packet);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[联机] 发送枢纽状态失败: " + e.Message);
                return false;
            }
        }

        /// <summary>快照应用（收包后调用）。</summary>
        internal static void Dispatch(byte[] data, bool fromHost, bool snapshot, bool control = true)
        {
            // An empty payload is dropped before it reaches HubManager.OnNetData.
            if (data == null || data.Length == 0) return;
            try { HubManager.OnNetData(data, fromHost, snapshot, control); }
            catch (Exception e) { Plugin.Log.LogWarning("[联机] 应用枢纽状态失败: " + e.Message); }
        }

    }
}
