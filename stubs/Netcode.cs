// Stand-in for Unity Netcode for GameObjects (with Unity.Collections' Allocator and the Netcode samples'
// components): an in-process network, one NetworkManager at a time, started as the host or as a client. Named
// messages are written and read as bytes, and what is sent is kept with its target, so that the host part can
// hand it to the handler of the other role as the network would.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public readonly NetworkSpawnManager SpawnManager = new();
        /// <summary>Host and clients share one timeline, which follows the frame step.</summary>
        public NetworkTime ServerTime => new() { Time = UnityEngine.Time.realtimeSinceStartup };

        private void Awake() => Singleton = this;
        private void OnDestroy() { if (Singleton == this) Singleton = null; }
        public bool StartHost() { IsServer = true; return Start(ServerClientId); }
        /// <summary>The host gives its first client the id 1.</summary>
        public bool StartClient() => Start(1);
        private bool Start(ulong id)
        {
            LocalClientId = id;
            ConnectedClients[id] = new NetworkClient();
            CustomMessagingManager = new CustomMessagingManager();
            return IsListening = true;
        }
    }

    public sealed class NetworkClient { }
    public struct NetworkTime { public double Time; }
    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        internal ulong lastId;
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId, OwnerClientId;
        public bool IsSpawned;
        /// <summary>An object that arrives with an id, as the host's objects reach a client, keeps it.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var spawner = NetworkManager.Singleton.SpawnManager;
            if (NetworkObjectId == 0) NetworkObjectId = ++spawner.lastId;
            spawner.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }
        private void OnDestroy() { if (IsSpawned) NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId); }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsSpawned => NetworkObject.IsSpawned;
        public bool IsOwner => NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == NetworkObject.OwnerClientId;
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public sealed class CustomMessagingManager
    {
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        /// <summary>Every message sent, with its target client (null for all), in order.</summary>
        public readonly List<(string Name, ulong? Target, byte[] Data)> Sent = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream) => Sent.Add((messageName, clientId, messageStream.ToArray()));
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream) => Sent.Add((messageName, null, messageStream.ToArray()));
        /// <summary>Hands a message that arrived from a sender to the handler registered for its name.</summary>
        public void Receive(string name, ulong sender, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data, Collections.Allocator.Temp));
        }
    }

    public sealed class FastBufferWriter(int size, Collections.Allocator allocator) : IDisposable
    {
        private readonly byte[] buffer = new byte[size];
        private int position;

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            if (position + Unsafe.SizeOf<T>() > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            MemoryMarshal.Write(buffer.AsSpan(position), in value);
            position += Unsafe.SizeOf<T>();
        }
        public byte[] ToArray() => buffer[..position];
        public void Dispose() { }
    }

    public sealed class FastBufferReader(byte[] buffer, Collections.Allocator allocator)
    {
        private int position;

        public bool TryBeginRead(int bytes) => position + bytes <= buffer.Length;
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            if (position + Unsafe.SizeOf<T>() > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(buffer.AsSpan(position));
            position += Unsafe.SizeOf<T>();
        }
    }
}

namespace Unity.Netcode.Samples
{
    public sealed class ClientNetworkTransform : NetworkBehaviour { }
    public sealed class NetworkRigidbodyModifiable : NetworkBehaviour { public bool kinematicOnOwner; }
}
