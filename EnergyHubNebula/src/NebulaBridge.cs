/*
 * On the host, Broadcast accumulates frame time and every Interval seconds sends a HubManager
 * snapshot as a HubStatePacket. On clients, HubStateProcessor wraps the packet bytes in a
 * BinaryReader and passes them to HubManager.ApplyStates. Init must run first so the assembly's
 * packet types and processor get registered.
 */
using System;
using System.IO;
using NebulaAPI;
using NebulaAPI.Packets;

namespace EnergyHub.Nebula
{
    /// <summary>
    /// 能量枢纽联机子模块：把主机上的枢纽状态每 0.5 秒
    /// 通过自定义联机包同步到所有客户端。客户端只应用主机发来的状态。
    /// </summary>
    public static class NebulaBridge
    {
        private const float Interval = 0.5f;
        private static float _timer;
        private static bool _registered;

        public static void Init()
        {
            // Repeated Init calls return here, so registration happens once.
            if (_registered) return;
            NebulaModAPI.RegisterPackets(typeof(NebulaBridge).Assembly);
            _registered = true;
            Plugin.Log.LogInfo("联机子模块已注册：HubStatePacket（主机 → 客户端，0.5 秒/次）");
        }

        public static bool IsActive()
        {
            return NebulaModAPI.IsMultiplayerActive;
        }

        public static bool IsClient()
        {
            var session = NebulaModAPI.MultiplayerSession;
            return session != null && session.IsClient;
        }

        /// <summary>仅主机：打包全部枢纽状态并向全体客户端广播。</summary>
        public static void Broadcast(float dt)
        {
            _timer += dt;
            if (_timer < Interval) return;
            // Resetting to zero drops leftover time: with 0.3 s frames, sends happen at 0.6, 1.2,
            // 1.8 s.
            _timer = 0f;

            var session = NebulaModAPI.MultiplayerSession;
            if (session == null || session.Network == null) return;

            // A null snapshot becomes an empty array, so the length check below also rejects it.
            byte[] data = HubManager.BuildSnapshot(-1) ?? new byte[0];
            if (data.Length <= 4) return; // 没有可广播的枢纽状态
            session.Network.SendPacket(new HubStatePacket { Data = data });
        }
    }

    /// <summary>主机 → 客户端：枢纽状态快照。</summary>
    public class HubStatePacket
    {
        public byte[] Data { get; set; }
    }

    [RegisterPacketProcessor]
    public class HubStateProcessor : BasePacketProcessor<HubStatePacket>
    {
        public override void ProcessPacket(HubStatePacket packet, NebulaAPI.Networking.INebulaConnection conn)
        {
            // Data shorter than 4 bytes is ignored before any reading starts.
            if (packet == null || packet.Data == null || packet.Data.Length < 4) return;
            try
            {
                using (var ms = new MemoryStream(packet.Data))
                using (var br = new BinaryReader(ms))
                {
                    HubManager.ApplyStates(br, true, true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from applying state are logged and swallowed, so they do not escape
                // the packet handler.
                Plugin.Log.LogWarning("应用主机状态失败: " + ex.Message);
            }
        }
    }
}
