// Stand-in for the multiplayer library's API (NebulaAPI): packet registration, the session
// with its network and local player, the planet-load events, and the packet processor base.
using System;
using System.Collections.Generic;
using System.Reflection;
using NebulaAPI.Networking;
using NebulaAPI.Packets;

namespace NebulaAPI
{
    public interface ILocalPlayer { bool IsHost { get; } }

    public interface INetworkProvider { void SendPacket<T>(T packet) where T : class, new(); }

    public interface IMultiplayerSession
    {
        INetworkProvider Network { get; }
        ILocalPlayer LocalPlayer { get; }
        bool IsClient { get; }
    }

    public static class NebulaModAPI
    {
        /// <summary>The running session; null in single player.</summary>
        public static IMultiplayerSession MultiplayerSession { get; set; }
        public static bool IsMultiplayerActive => MultiplayerSession != null;
        public static event Action<int> OnPlanetLoadRequest;
        public static event Action<int> OnPlanetLoadFinished;

        /// <summary>Processors by packet type, from every [RegisterPacketProcessor] class registered.</summary>
        public static readonly Dictionary<Type, List<object>> Processors = new Dictionary<Type, List<object>>();

        public static void RegisterPackets(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes())
            {
                if (t.IsAbstract || t.GetCustomAttribute<RegisterPacketProcessor>() == null) continue;
                for (var b = t.BaseType; b != null; b = b.BaseType)
                    if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(BasePacketProcessor<>))
                    {
                        var packetType = b.GetGenericArguments()[0];
                        if (!Processors.TryGetValue(packetType, out var list)) Processors[packetType] = list = new List<object>();
                        list.Add(Activator.CreateInstance(t));
                        break;
                    }
            }
        }

        /// <summary>Host side: a player starts and finishes loading a planet.</summary>
        public static void RaisePlanetLoadRequest(int planetId) => OnPlanetLoadRequest?.Invoke(planetId);
        public static void RaisePlanetLoadFinished(int planetId) => OnPlanetLoadFinished?.Invoke(planetId);
    }
}

namespace NebulaAPI.Networking
{
    public interface INebulaConnection { void SendPacket<T>(T packet) where T : class, new(); }
}

namespace NebulaAPI.Packets
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterPacketProcessor : Attribute { }

    public abstract class BasePacketProcessor<T>
    {
        public abstract void ProcessPacket(T packet, INebulaConnection conn);
    }
}
