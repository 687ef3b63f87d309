/*
 * Defines the hub packet types and their processors. A HubStatePacket carries a kind byte and an
 * opaque payload: kind 0 is a full snapshot, other kinds are reports, and kind 2 is applied with
 * control off. The host applies a client report locally and then resends the same packet, while a
 * client applies every packet as coming from the host. A HubRequestPacket carries a planet id, and
 * the host answers on the requesting connection with a kind 0 snapshot from
 * HubManager.BuildSnapshot.
 */
using System;
using NebulaAPI.Networking;
using NebulaAPI.Packets;

namespace EnergyHub
{
    /// <summary>联机状态包。整体快照小而简单，比差量补发更容易保证主机与客户端对齐。</summary>
    public class HubStatePacket
    {
        public HubStatePacket() { }
        public HubStatePacket(byte kind, byte[] data) { Kind = kind; Data = data; }

        public byte Kind { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// 联机包处理器（由 Nebula 的反射扫描自动注册，继承 BasePacketProcessor&lt;T&gt;）。
    ///   · 客户端收到的必然来自主机 —— 应用；
    ///   · 主机收到的快照 —— 跳过；
    ///     主机收到的客户端申请上报 —— 融入主机本端状态，并广播出去。
    /// </summary>
    [RegisterPacketProcessor]
    public class HubStateProcessor : BasePacketProcessor<HubStatePacket>
    {
        public override void ProcessPacket(HubStatePacket packet, INebulaConnection conn)
        {
            // Packets with no payload are ignored on both host and client.
            if (packet == null || packet.Data == null || packet.Data.Length == 0) return;

            bool host = MP.IsHost;
            bool snapshot = (packet.Kind == 0);
            // Only kind 2 turns control off: kind 1 gives snapshot false and control true, kind 2
            // gives snapshot false and control false.
            bool control = packet.Kind != 2;
            if (host && !snapshot)
            {
                MP.Dispatch(packet.Data, fromHost: false, snapshot: false, control: control);
                // The resend happens after the local apply, and its failures are swallowed, so the
                // host keeps the applied state even when relaying fails.
                try { NebulaAPI.NebulaModAPI.MultiplayerSession.Network.SendPacket(packet); } catch { }
                return;
            }
            // The host is the authority, so snapshots arriving at it are discarded.
            if (host && snapshot) return;
            // On a client, every packet is treated as coming from the host; a relayed kind 2 report
            // is applied with control=false, as the host applied it.
            MP.Dispatch(packet.Data, fromHost: true, snapshot: snapshot, control: control);
        }
    }

    /// <summary>
    /// 星球加载时的快照请求（客户端 → 主机），由 Nebula 的官方钩子
    /// NebulaModAPI.OnPlanetLoadRequest 抛出。
    /// </summary>
    public class HubRequestPacket
    {
        public HubRequestPacket() { }
        public HubRequestPacket(int planetId) { PlanetId = planetId; }
        public int PlanetId { get; set; }
    }

    /// <summary>
    /// 星球加载请求处理器（仅主机响应）：导出该星球的枢纽快照，
    /// 作为全量（0）快照回发给请求方。
    /// </summary>
    [RegisterPacketProcessor]
    public class HubRequestProcessor : BasePacketProcessor<HubRequestPacket>
    {
        public override void ProcessPacket(HubRequestPacket packet, INebulaConnection conn)
        {
            if (packet == null || conn == null) return;
            // Clients ignore requests, so only the host ever builds a snapshot.
            if (!MP.IsHost) return;   // 只有主机应答
            byte[] snapPayload;
            try { snapPayload = HubManager.BuildSnapshot(packet.PlanetId); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[联机] 导出星球 " + packet.PlanetId + " 的枢纽状态失败: " + e.Message);
                return;
            }
            // A null or empty snapshot sends nothing, and the client gets no reply for that
            // planet.
            if (snapPayload == null || snapPayload.Length == 0) return;
            // Replying through conn sends the snapshot to the requester only.
            try { conn.SendPacket(new HubStatePacket(kind: 0, data: snapPayload)); }
            catch (Exception e) { Plugin.Log.LogWarning("[联机] 回发枢纽快照失败: " + e.Message); }
        }
    }

}
