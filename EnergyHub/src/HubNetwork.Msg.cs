/*
 * Carries hub state between multiplayer peers through NebulaAPI. Init registers this assembly's
 * packet types and hooks planet loading. When a client starts loading a planet, it asks the host
 * for that planet's state with a HubRequestPacket, and it calls HubManager.FlushPendingPlanet once
 * loading finishes. The host answers with a Kind 0 snapshot sent only to the asking connection.
 * Non-snapshot packets from clients are applied on the host and then sent out again through the
 * session network, and clients apply whatever arrives as host data.
 */
using System;
using HarmonyLib;
using NebulaAPI;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using UnityEngine;

namespace EnergyHub
{
    // 联机组队通信协议
    public static class MP
    {
        public const float BroadcastInterval = 0.5f;

        /// <summary>
        /// Guards Init so the packet types and the two planet-load handlers are registered once; a
        /// second call would otherwise add duplicate event handlers.
        /// </summary>
        private static bool _registered;

        public static void Init()
        {
            if (_registered) { return; }
            _registered = true;
            NebulaModAPI.RegisterPackets(typeof(MP).Assembly);
            // Only clients ask for state; on the host or in single player the handler returns at
            // once. A send failure is logged and not retried.
            NebulaModAPI.OnPlanetLoadRequest += delegate(int planetId)
            {
                if (!IsClient) { return; }
                try
                {
                    NebulaModAPI.MultiplayerSession.Network.SendPacket(new HubRequestPacket(planetId));
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(string.Format("[联机] 请求星球 {0} 的枢纽状态失败: {1}", planetId, ex.Message));
                }
            };
            NebulaModAPI.OnPlanetLoadFinished += delegate(int planetId)
            {
                if (!IsClient) { return; }
                HubManager.FlushPendingPlanet(planetId);
            };
            Plugin.Log.LogInfo("联机层就绪（NebulaAPI 官方接口）：主机结算 + 客户端回放，状态 " + StatusText);
        }

        public static bool HasNebula
        {
            get { return true; }
        }

        /// 联机是否激活
        public static bool Active
        {
            get
            {
                // Any exception from the API counts as not being in a multiplayer session.
                try { return NebulaModAPI.IsMultiplayerActive; }
                catch { return false; }
            }
        }

        /// <summary>
        /// True only in an active session where the local player is not the host; a failure to read
        /// the player gives false.
        /// </summary>
        public static bool IsClient
        {
            get
            {
                if (!Active) { return false; }
                try { return !NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Defaults to true outside multiplayer and when the host flag can't be read, so
        /// single-player code paths act as the authority.
        /// </summary>
        public static bool IsHost
        {
            get
            {
                if (!Active) { return true; }
                try { return NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost; }
                catch { return true; }
            }
        }

        /// <summary>
        /// Authoritative and CanReport are plain aliases of IsHost and IsClient.
        /// </summary>
        public static bool Authoritative
        {
            get { return IsHost; }
        }

        public static bool CanReport
        {
            get { return IsClient; }
        }

        public static string StatusText
        {
            get
            {
                if (!Active) { return "单机"; }
                return IsHost ? "联机 · 主机" : "联机 · 客户端";
            }
        }

        /// <summary>
        /// Returns false without sending when the packet is null or no session is active; a send
        /// exception is logged and also returns false.
        /// </summary>
        public static bool Send(HubStatePacket packet)
        {
            if (packet == null || !Active) { return false; }
            try
            {
                NebulaModAPI.MultiplayerSession.Network.SendPacket(packet);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[联机] 发送枢纽状态失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Empty payloads are dropped, and any exception from HubManager.OnNetData is logged rather
        /// than escaping the packet processor. The control flag defaults to true.
        /// </summary>
        internal static void Dispatch(byte[] data, bool fromHost, bool snapshot, bool control = true)
        {
            if (data == null || data.Length == 0) { return; }
            try
            {
                HubManager.OnNetData(data, fromHost, snapshot, control);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[联机] 应用枢纽状态失败: " + ex.Message);
            }
        }
    }

    // 联机消息
    public class HubStatePacket
    {
        public HubStatePacket() { }
        public HubStatePacket(byte kind, byte[] data)
        {
            Kind = kind;
            Data = data;
        }

        /// <summary>
        /// Kind 0 marks a full host snapshot and Kind 2 a non-control update; every other value is
        /// treated as a control update.
        /// </summary>
        public byte Kind { get; set; }
        public byte[] Data { get; set; }
    }

    [RegisterPacketProcessor]
    public class HubStateProcessor : BasePacketProcessor<HubStatePacket>
    {
        /// <summary>
        /// On the host, a client update (any Kind but 0) is applied as non-host data and then
        /// relayed, while a snapshot reaching the host is ignored. On a client, every packet is
        /// applied as host data with the same control flag, so Kind 2 changes no control there.
        /// </summary>
        public override void ProcessPacket(HubStatePacket packet, INebulaConnection conn)
        {
            if (packet == null || packet.Data == null || packet.Data.Length == 0) { return; }
            bool host = MP.IsHost;
            bool snapshot = packet.Kind == 0;
            bool control = packet.Kind != 2;
            if (host && !snapshot)
            {
                MP.Dispatch(packet.Data, false, false, control);
                // Relay failures are swallowed because the host has already applied the update
                // locally.
                try { NebulaModAPI.MultiplayerSession.Network.SendPacket(packet); }
                catch { }
                return;
            }
            if (host && snapshot) { return; }
            MP.Dispatch(packet.Data, true, snapshot, control);
        }
    }

    // 枢纽状态请求
    public class HubRequestPacket
    {
        public HubRequestPacket() { }
        public HubRequestPacket(int planetId)
        {
            PlanetId = planetId;
        }

        public int PlanetId { get; set; }
    }

    [RegisterPacketProcessor]
    public class HubRequestProcessor : BasePacketProcessor<HubRequestPacket>
    {
        /// <summary>
        /// Only the host answers. The snapshot goes straight back to the requesting connection, and
        /// a failed or empty export sends nothing.
        /// </summary>
        public override void ProcessPacket(HubRequestPacket packet, INebulaConnection conn)
        {
            if (packet == null || conn == null) { return; }
            if (!MP.IsHost) { return; }
            byte[] data;
            try { data = HubManager.BuildSnapshot(packet.PlanetId); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format("[联机] 导出星球 {0} 的枢纽状态失败: {1}", packet.PlanetId, ex.Message));
                return;
            }
            if (data == null || data.Length == 0) { return; }
            try { conn.SendPacket(new HubStatePacket(0, data)); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[联机] 回发枢纽快照失败: " + ex.Message);
            }
        }
    }
}
