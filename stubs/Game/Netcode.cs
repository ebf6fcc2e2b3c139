// Stand-in for Unity Netcode for GameObjects (NetworkManager, named messages, FastBuffer reader and writer,
// NetworkObject, NetworkBehaviour, NetworkRigidbody) and Unity.Collections' Allocator: not Netcode; written from the
// mod's calls. The transport is a protocol of its own over UDP (loopback by default): the host is client 0 and numbers
// joining endpoints 1, 2, ...; a client only talks to the host. Datagrams are read only in Poll(), on the caller's
// thread, because the mod is not thread-safe. Nothing is replicated: each process spawns its own objects.
using System.Net;
using System.Net.Sockets;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        enum Kind : byte { Connect = 1, Accept, Clients, Message, Disconnect }

        Socket? socket;
        EndPoint? server;
        readonly Dictionary<ulong, EndPoint> peers = [];
        List<ulong> connected = [];
        ulong nextId = 1;

        public static NetworkManager? Singleton { get; private set; }

        /// <summary>The host binds this address; a client sends to it. A setting of the host program.</summary>
        public string Address { get; set; } = "127.0.0.1";
        public bool IsHost { get; private set; }
        /// <summary>On a client, true only once the host has answered with its id.</summary>
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>On the host every connected client with itself (0); on a client the list the host last announced.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
#nullable disable annotations
        /// <summary>Null while not listening; a new one (a new Pointer) for every session.</summary>
        public CustomMessagingManager CustomMessagingManager { get; private set; }
#nullable restore annotations

        protected internal override void Awake() => Singleton = this;

        public bool StartHost(int port)
        {
            if (!Open(new IPEndPoint(IPAddress.Parse(Address), port))) return false;
            IsHost = IsListening = true;
            connected = [ServerClientId];
            CustomMessagingManager = new(this);
            return true;
        }

        /// <summary>Connects to Address:port; IsListening and LocalClientId follow when the host answers (see Poll).</summary>
        public bool StartClient(int port)
        {
            IPAddress host = IPAddress.Parse(Address);
            if (!Open(new IPEndPoint(host.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0))) return false;
            server = new IPEndPoint(host, port);
            Send(server, Kind.Connect);
            return true;
        }

        /// <summary>Tells the other side (the host, or every client) and closes the session.</summary>
        public void Shutdown()
        {
            if (server != null) Send(server, Kind.Disconnect);
            foreach (EndPoint end in peers.Values) Send(end, Kind.Disconnect);
            Close();
        }

        /// <summary>Reads every waiting datagram and hands named messages to their handlers, on this thread; a client
        /// repeats its connect until the host answers, since the host may not be up yet.</summary>
        public void Poll()
        {
            byte[] buffer = new byte[65536];
            while (socket != null)
            {
                EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int size;
                try
                {
                    size = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException)
                {
                    break;
                }
                Receive(new BinaryReader(new MemoryStream(buffer, 0, size)), from);
            }
            if (server != null && !IsListening) Send(server, Kind.Connect);
        }

        void Receive(BinaryReader reader, EndPoint from)
        {
            Kind kind = (Kind)reader.ReadByte();
            if (IsHost)
            {
                ulong id = peers.FirstOrDefault(p => p.Value.Equals(from)).Key;
                if (kind == Kind.Connect)
                {
                    bool joined = id == 0;
                    if (joined) peers[id = nextId++] = from;
                    Send(from, Kind.Accept, writer => writer.Write(id));
                    if (joined) Announce();
                }
                else if (kind == Kind.Disconnect)
                {
                    peers.Remove(id);
                    Announce();
                }
                else if (kind == Kind.Message)
                {
                    CustomMessagingManager.Deliver(reader.ReadString(), id, reader.ReadBytes(reader.ReadInt32()));
                }
                return;
            }
            switch (kind)
            {
                case Kind.Accept when !IsListening:
                    LocalClientId = reader.ReadUInt64();
                    IsListening = true;
                    CustomMessagingManager = new(this);
                    break;
                case Kind.Clients:
                    connected = [.. Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadUInt64())];
                    break;
                case Kind.Message when IsListening:
                    CustomMessagingManager.Deliver(reader.ReadString(), ServerClientId, reader.ReadBytes(reader.ReadInt32()));
                    break;
                case Kind.Disconnect:
                    Close();
                    break;
            }
        }

        /// <summary>Host to a connected client, or client to the host; anything else is dropped.</summary>
        internal void SendMessage(string name, ulong target, byte[] payload)
        {
            EndPoint? to = IsHost ? peers.GetValueOrDefault(target) : server;
            if (to != null)
            {
                Send(to, Kind.Message, writer =>
                {
                    writer.Write(name);
                    writer.Write(payload.Length);
                    writer.Write(payload);
                });
            }
        }

        void Announce()
        {
            connected = [ServerClientId, .. peers.Keys.OrderBy(id => id)];
            foreach (EndPoint end in peers.Values)
            {
                Send(end, Kind.Clients, writer =>
                {
                    writer.Write(connected.Count);
                    foreach (ulong id in connected) writer.Write(id);
                });
            }
        }

        void Send(EndPoint to, Kind kind, Action<BinaryWriter>? body = null)
        {
            MemoryStream stream = new();
            using (BinaryWriter writer = new(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write((byte)kind);
                body?.Invoke(writer);
            }
            try
            {
                socket?.SendTo(stream.GetBuffer(), 0, (int)stream.Length, SocketFlags.None, to);
            }
            catch (SocketException)
            {
                // UDP: a datagram that cannot go out is lost.
            }
        }

        bool Open(IPEndPoint local)
        {
            Socket candidate = new(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
            try
            {
                candidate.Bind(local);
            }
            catch (SocketException)
            {
                candidate.Dispose();
                return false;
            }
            socket = candidate;
            return true;
        }

        void Close()
        {
            socket?.Dispose();
            socket = null;
            server = null;
            peers.Clear();
            connected = [];
            IsHost = IsListening = false;
            LocalClientId = 0;
            CustomMessagingManager = null;
        }
    }

    public sealed class CustomMessagingManager : Il2CppObjectBase
    {
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = [];

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        /// <summary>Stands in for the IL2CPP delegate type: made from an Action by a cast, called through Invoke.</summary>
        public sealed class HandleNamedMessageDelegate(Action<ulong, FastBufferReader> action)
        {
            public static implicit operator HandleNamedMessageDelegate(Action<ulong, FastBufferReader> action) => new(action);

            public void Invoke(ulong senderClientId, FastBufferReader messagePayload) => action(senderClientId, messagePayload);
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>Sends the writer's bytes now; after the session has ended nothing goes out.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.SendMessage(messageName, clientId, messageStream.ToArray());

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate? handler)) handler.Invoke(sender, new FastBufferReader(payload, Allocator.Temp));
        }
    }

    /// <summary>The bytes live in a shared buffer, so copies of the struct write to one buffer, as in Netcode.</summary>
    public struct FastBufferWriter : IDisposable
    {
        readonly byte[] bytes;
        readonly int[] position = [0];

        public FastBufferWriter(int size, Allocator allocator) => bytes = new byte[size];

        /// <summary>Copies size bytes from value; writing past the capacity throws.</summary>
        public unsafe void WriteBytesSafe(byte* value, int size)
        {
            new ReadOnlySpan<byte>(value, size).CopyTo(bytes.AsSpan(position[0]));
            position[0] += size;
        }

        public byte[] ToArray() => bytes[..position[0]];

        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        readonly byte[] bytes;

        public FastBufferReader(byte[] buffer, Allocator allocator) => bytes = buffer;

        public int Length => bytes.Length;
        public int Position { get; private set; }

        /// <summary>Reads size bytes into value; reading past the end throws.</summary>
        public void ReadBytesSafe(ref byte[] value, int size)
        {
            Buffer.BlockCopy(bytes, Position, value, 0, size);
            Position += size;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>Host-facing: every process spawns the same objects with the same ids itself.</summary>
        public void Spawn(ulong objectId, ulong owner) => (NetworkObjectId, OwnerClientId, IsSpawned) = (objectId, owner, true);

        /// <summary>Local only: nothing is replicated.</summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsSpawned => GetComponent<NetworkObject>() is { IsSpawned: true };
        public ulong NetworkObjectId => GetComponent<NetworkObject>() is NetworkObject o ? o.NetworkObjectId : 0;
        public ulong OwnerClientId => GetComponent<NetworkObject>() is NetworkObject o ? o.OwnerClientId : 0;
        public bool IsOwner => OwnerClientId == (NetworkManager.Singleton?.LocalClientId ?? NetworkManager.ServerClientId);
        public bool HasAuthority => IsOwner;
    }
}

namespace Unity.Netcode.Components
{
    public class NetworkRigidbody : NetworkBehaviour
    {
        public bool AutoUpdateKinematicState = true;
        public bool AutoSetKinematicOnDespawn = true;
    }
}
