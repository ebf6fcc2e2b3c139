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
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        const long Timeout = 10000, Beat = 1000;

        enum Kind : byte { Connect = 1, Accept, Clients, Message, Disconnect }

        Socket? socket;
        EndPoint? server;
        readonly Dictionary<ulong, (EndPoint End, long Seen)> peers = [];
        readonly Queue<(string Name, byte[] Payload)> loopback = [];
        List<ulong> connected = [];
        ulong nextId = 1;
        long hostSeen, lastBeat;

        public static NetworkManager? Singleton { get; private set; }

        /// <summary>The host binds this address; a client sends to it. A setting of the host program.</summary>
        public string Address { get; set; } = "127.0.0.1";
        public bool IsHost { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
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

        protected internal override void OnDestroy()
        {
            Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        public bool StartHost(int port)
        {
            if (socket != null || !Open(new IPEndPoint(Resolve(), port))) return false;
            IsHost = IsServer = IsClient = IsListening = true;
            connected = [ServerClientId];
            CustomMessagingManager = new(this);
            return true;
        }

        /// <summary>Connects to Address:port; IsListening and LocalClientId follow when the host answers (see Poll).</summary>
        public bool StartClient(int port)
        {
            IPAddress host = Resolve();
            if (socket != null || !Open(new IPEndPoint(host.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0))) return false;
            server = new IPEndPoint(host, port);
            IsClient = true;
            hostSeen = lastBeat = Environment.TickCount64;
            Send(server, Kind.Connect);
            return true;
        }

        /// <summary>Tells the other side (the host, or every client) and closes the session.</summary>
        public void Shutdown()
        {
            if (socket == null) return;
            if (server != null) Send(server, Kind.Disconnect);
            foreach ((EndPoint end, _) in peers.Values) Send(end, Kind.Disconnect);
            Close();
        }

        /// <summary>Reads every waiting datagram and hands named messages to their handlers, on this thread; sends the
        /// once-a-second keep-alive (a client also retries its connect) and drops a side silent for 10 s.</summary>
        public void Poll()
        {
            long now = Environment.TickCount64;
            byte[] buffer = new byte[65536];
            for (int count = 0; socket != null && count < 4096; count++)
            {
                EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int size;
                try
                {
                    size = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException error) when (error.SocketErrorCode != SocketError.WouldBlock)
                {
                    continue;
                }
                catch (SocketException)
                {
                    break;
                }
                try
                {
                    Receive(new BinaryReader(new MemoryStream(buffer, 0, size)), from, now);
                }
                catch (Exception error) when (error is EndOfStreamException or IOException or ArgumentException)
                {
                    // A malformed datagram is dropped.
                }
            }
            while (loopback.Count > 0 && CustomMessagingManager != null)
            {
                (string name, byte[] payload) = loopback.Dequeue();
                CustomMessagingManager.Deliver(name, LocalClientId, payload);
            }
            if (socket == null || now - lastBeat < Beat) return;
            lastBeat = now;
            if (IsHost)
            {
                foreach (ulong stale in peers.Where(p => now - p.Value.Seen > Timeout).Select(p => p.Key).ToArray()) peers.Remove(stale);
                Announce();
            }
            else if (now - hostSeen > Timeout)
            {
                Close();
            }
            else
            {
                Send(server!, Kind.Connect);
            }
        }

        void Receive(BinaryReader reader, EndPoint from, long now)
        {
            Kind kind = (Kind)reader.ReadByte();
            if (IsHost)
            {
                ulong id = peers.FirstOrDefault(p => p.Value.End.Equals(from)).Key;
                if (kind == Kind.Connect)
                {
                    bool joined = id == 0;
                    if (joined) id = nextId++;
                    peers[id] = (from, now);
                    Send(from, Kind.Accept, writer => writer.Write(id));
                    if (joined) Announce();
                }
                else if (id != 0 && kind == Kind.Disconnect)
                {
                    peers.Remove(id);
                    Announce();
                }
                else if (id != 0 && kind == Kind.Message)
                {
                    peers[id] = (from, now);
                    (string name, _, ulong target, byte[] payload) = ReadMessage(reader);
                    if (target == LocalClientId) CustomMessagingManager?.Deliver(name, id, payload);
                }
                return;
            }
            if (!from.Equals(server)) return;
            hostSeen = now;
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
                    (string name, ulong sender, ulong target, byte[] payload) = ReadMessage(reader);
                    if (target == LocalClientId) CustomMessagingManager?.Deliver(name, sender, payload);
                    break;
                case Kind.Disconnect:
                    Close();
                    break;
            }
        }

        static (string Name, ulong Sender, ulong Target, byte[] Payload) ReadMessage(BinaryReader reader) =>
            (reader.ReadString(), reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadBytes(reader.ReadInt32()));

        /// <summary>Host to a client, client to the host, or to itself (delivered at the next Poll); anything else is dropped.</summary>
        internal void SendMessage(string name, ulong target, byte[] payload)
        {
            if (!IsListening) return;
            if (target == LocalClientId)
            {
                loopback.Enqueue((name, payload));
                return;
            }
            EndPoint? to = IsHost ? peers.TryGetValue(target, out var peer) ? peer.End : null : target == ServerClientId ? server : null;
            if (to != null)
            {
                Send(to, Kind.Message, writer =>
                {
                    writer.Write(name);
                    writer.Write(LocalClientId);
                    writer.Write(target);
                    writer.Write(payload.Length);
                    writer.Write(payload);
                });
            }
        }

        void Announce()
        {
            connected = [ServerClientId, .. peers.Keys.OrderBy(id => id)];
            foreach ((EndPoint end, _) in peers.Values)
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

        IPAddress Resolve() => IPAddress.TryParse(Address, out IPAddress? address)
            ? address
            : Dns.GetHostAddresses(Address).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();

        bool Open(IPEndPoint local)
        {
            Socket candidate = new(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp) { Blocking = false, ReceiveBufferSize = 1 << 20 };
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
            loopback.Clear();
            connected = [];
            nextId = 1;
            IsHost = IsServer = IsClient = IsListening = false;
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

        /// <summary>Sends the writer's bytes now; a manager left over from an ended session sends nothing.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (ReferenceEquals(manager.CustomMessagingManager, this)) manager.SendMessage(messageName, clientId, messageStream.ToArray());
        }

        /// <summary>A handler's exception is logged, as the engine logs it, and the next message is still delivered.</summary>
        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (!handlers.TryGetValue(name, out HandleNamedMessageDelegate? handler)) return;
            try
            {
                handler.Invoke(sender, new FastBufferReader(payload, Allocator.Temp));
            }
            catch (Exception error)
            {
                Console.WriteLine($"[Netcode] [ERROR] The handler of {name} threw: {error}");
            }
        }
    }

    /// <summary>The bytes live in a shared store, so copies of the struct write to one buffer, as in Netcode.</summary>
    public struct FastBufferWriter : IDisposable
    {
        readonly Store store;

        sealed class Store(int size, int maxSize)
        {
            public byte[] Bytes = new byte[size];
            public int Position, Length, MaxSize = Math.Max(size, maxSize);
            public bool Disposed;
        }

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => store = new(size, maxSize);

        public int Length => store.Length;

        /// <summary>Copies size bytes from value + offset; writing past the capacity (or maxSize) throws.</summary>
        public unsafe void WriteBytesSafe(byte* value, int size, int offset = 0)
        {
            if (store.Disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
            int end = store.Position + size;
            if (size < 0 || end > store.MaxSize) throw new OverflowException("Writing past the end of the buffer");
            if (end > store.Bytes.Length) Array.Resize(ref store.Bytes, Math.Min(store.MaxSize, Math.Max(end, store.Bytes.Length * 2)));
            new ReadOnlySpan<byte>(value + offset, size).CopyTo(store.Bytes.AsSpan(store.Position));
            store.Position = end;
            store.Length = Math.Max(store.Length, end);
        }

        public byte[] ToArray() => store.Bytes[..store.Length];

        public void Dispose() => store.Disposed = true;
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] bytes;
        readonly int[] position = [0];

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0) =>
            bytes = buffer[offset..(length < 0 ? buffer.Length : offset + length)];

        public int Length => bytes.Length;
        public int Position => position[0];

        /// <summary>Reads size bytes into value at offset; reading past the end throws.</summary>
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (size < 0 || position[0] + size > bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            Buffer.BlockCopy(bytes, position[0], value, offset, size);
            position[0] += size;
        }

        public void Dispose() { }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>Host-facing: every process spawns the same objects with the same ids itself.</summary>
        public void Spawn(ulong objectId, ulong owner) => (NetworkObjectId, OwnerClientId, IsSpawned) = (objectId, owner, true);

        public void Despawn() => IsSpawned = false;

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
