// Stand-in for the multiplayer library's API (NebulaAPI): packet registration, the session
// with its network and local player, the planet-load events, and the packet processor base.
// Join starts a session with one other game: packets leave as bytes on an outbox queue and
// arrive on an inbox queue (whoever runs the games carries them), and each frame the arrivals go
// to the registered processors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

        /// <summary>Starts a session with one other game: packets go out on outbox and arrive on inbox.</summary>
        public static void Join(bool isHost, Queue<byte[]> inbox, Queue<byte[]> outbox)
        {
            var session = new LoopbackSession(isHost, inbox, outbox);
            MultiplayerSession = session;
            new UnityEngine.GameObject("Nebula Network").AddComponent<PacketPump>().Session = session;
        }

        /// <summary>Host side: a player starts and finishes loading a planet.</summary>
        public static void RaisePlanetLoadRequest(int planetId) => OnPlanetLoadRequest?.Invoke(planetId);
        public static void RaisePlanetLoadFinished(int planetId) => OnPlanetLoadFinished?.Invoke(planetId);
    }
}

namespace NebulaAPI
{
    /// <summary>The library's frame: hands every packet that arrived to its processors.</summary>
    class PacketPump : UnityEngine.MonoBehaviour
    {
        public LoopbackSession Session;
        void Update() => Session.ProcessIncoming();
    }

    /// <summary>A session with one peer; a packet is its type's name, then each public read-write
    /// property in name order (byte, int, or length-prefixed byte[]).</summary>
    class LoopbackSession : IMultiplayerSession, INetworkProvider, ILocalPlayer, INebulaConnection
    {
        readonly Queue<byte[]> _inbox, _outbox;
        public LoopbackSession(bool isHost, Queue<byte[]> inbox, Queue<byte[]> outbox) { IsHost = isHost; _inbox = inbox; _outbox = outbox; }
        public INetworkProvider Network => this;
        public ILocalPlayer LocalPlayer => this;
        public bool IsHost { get; }
        public bool IsClient => !IsHost;

        static IEnumerable<PropertyInfo> Fields(Type t) =>
            t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).OrderBy(p => p.Name, StringComparer.Ordinal);

        public void SendPacket<T>(T packet) where T : class, new()
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(typeof(T).FullName);
                foreach (var p in Fields(typeof(T)))
                    switch (p.GetValue(packet))
                    {
                        case byte b: w.Write(b); break;
                        case int i: w.Write(i); break;
                        case byte[] a: w.Write(a.Length); w.Write(a); break;
                        case null: w.Write(-1); break;
                        default: throw new NotSupportedException(p.PropertyType.Name);
                    }
            }
            _outbox.Enqueue(ms.ToArray());
        }

        public void ProcessIncoming()
        {
            while (_inbox.Count > 0)
            {
                using (var r = new BinaryReader(new MemoryStream(_inbox.Dequeue())))
                {
                    string name = r.ReadString();
                    var entry = NebulaModAPI.Processors.FirstOrDefault(kv => kv.Key.FullName == name);
                    if (entry.Key == null) continue;
                    object packet = Activator.CreateInstance(entry.Key);
                    foreach (var p in Fields(entry.Key))
                    {
                        if (p.PropertyType == typeof(byte)) p.SetValue(packet, r.ReadByte());
                        else if (p.PropertyType == typeof(int)) p.SetValue(packet, r.ReadInt32());
                        else { int n = r.ReadInt32(); p.SetValue(packet, n < 0 ? null : r.ReadBytes(n)); }
                    }
                    foreach (var processor in entry.Value)
                        processor.GetType().GetMethod("ProcessPacket").Invoke(processor, new[] { packet, this });
                }
            }
        }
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
